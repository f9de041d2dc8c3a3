internal sealed class EncodedListing : Listing
{
	/// <summary>
	/// Same as Listing but the key is normalized first.
	/// </summary>
	public EncodedListing(ClientCredentials credentials, StorageOptions options, string bucket, string key) : base(credentials, options, bucket, PathNormalizer.Normalize(key))
	{
	}
}
