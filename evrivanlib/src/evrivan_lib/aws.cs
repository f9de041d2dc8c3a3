/*
 * Declares two integer-backed enums, one for account and credential variants and one for proxy
 * handling.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace evrivan_lib {
    /// <summary>
    /// The values do not follow declaration order, since the GovCloud variants use 33 to 37 and
    /// AssumeRole uses 44, so casts to or from stored integers depend on these exact numbers.
    /// </summary>
    public enum AccountType {
        Default = 0,
        Compatible = 1,
        China = 2,
        GovCloud = 3,
        GovCloudFips = 33,                      // Explicit FIPS for GovCloud
        GovCloudEc2Role = 34,
        GovCloudAssumeRole = 35,
        GovCloudEnvironmentVariables = 36,
        GovCloudConfigFile = 37,
        Ec2Role = 4,
        AssumeRole = 44,
        EnvironmentVariables = 5,
        ConfigFile = 6,
        Fips = 7,
        EuropeanSovereignCloud = 8,
        /// <summary>
        /// This is the only negative member.
        /// </summary>
        Unknown = -1,
    };

    public enum ProxyType {
        DoNotUseProxy = 0,
        AutoDetect = 1,
        UserDefined = 2,
        /// <summary>
        /// The value 99 leaves a gap after UserDefined.
        /// </summary>
        Unknown = 99,
    };
}
