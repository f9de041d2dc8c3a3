/*
 * Enumerates account kinds with explicit integer values, using -1 for Unknown.
 */
namespace evrivan_4xx
{
	public enum OldAccountType
	{
		Unknown = -1,
		AmazonS3 = 0,
		S3Compatible = 1,
		AmazonChina = 2,
		AmazonGovCloud = 3,
		/// <summary>
		/// Its value is 33, so the values are not sequential here.
		/// </summary>
		AmazonGovCloudFips = 33,
		AmazonS3ViaIAMRole = 4,
		AmazonS3ViaEnvironmentVariables = 5,
		AmazonS3ViaConfigFile = 6
	}
}
