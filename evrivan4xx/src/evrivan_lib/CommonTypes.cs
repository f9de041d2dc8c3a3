namespace evrivan_lib
{
    /// <summary>
    /// Specifies type of Amazon account
    /// </summary>
    public enum AccountType
    {
        /// <summary>
        /// Explicit numeric values let stored or persisted settings map back to the same member;
        /// renumbering would change existing saved accounts.
        /// </summary>
        Unknown = -1,
        AmazonS3 = 0,
        S3Compatible = 1,
        AmazonChina = 2,
        AmazonGovCloud = 3,
        /// <summary>
        /// Value 33 breaks the sequence, so code must not assume account types are contiguous.
        /// </summary>
        AmazonGovCloudFips = 33,        // Amazon GovCloud (with FIPS Endpoints)
        AmazonS3ViaIAMRole = 4,
        AmazonS3ViaEnvironmentVariables = 5,
        AmazonS3ViaConfigFile = 6
    }

    /// <summary>
    /// Specifies AWS signature version
    /// </summary>
    public enum SignatureVersion
    {
        /// <summary>
        /// Values equal the signature version number.
        /// </summary>
        V2 = 2,
        V4 = 4,
        Unknown = -1
    }
}
