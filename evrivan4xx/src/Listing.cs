/// <summary>
/// Sends a single request for a bucket and key and logs the result; a cancelled job sends nothing.
/// </summary>
internal class Listing : ClientBase
{
	protected override string Describe()
	{
		return StringTable.Get(19776) + Bucket + StringTable.Get(19817) + Key;
	}

	protected override string Method
	{
		get
		{
			return StringTable.Get(19667);
		}
	}

	public Listing(ClientCredentials credentials, StorageOptions options, string bucket, string key) : base(credentials, options)
	{
		Bucket = bucket;
		Key = key;
	}

	public override void Execute()
	{
		if (IsCancelled)
		{
			return;
		}
		Prepare();
		ExecuteRequest();
		LogDebug(string.Concat(StringTable.Get(19690), Bucket, StringTable.Get(19227), Key));
	}
}
