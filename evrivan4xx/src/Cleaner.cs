/// <summary>
/// Same steps as Synchronizer, but the key is used without normalizing.
/// </summary>
internal sealed class Cleaner : ChangeEventArgs
{
	protected override string Describe()
	{
		return StringTable.Get(15299) + Bucket + StringTable.Get(15336) + Key;
	}

	public Cleaner(ClientCredentials credentials, StorageOptions options, string bucket, string key) : base(credentials, options, bucket, key)
	{
	}

	public override void Execute()
	{
		if (IsCancelled)
		{
			return;
		}
		Prepare();
		// Marked done before the request, as in Synchronizer.
		IsDone = true;
		OpenSource();
		UpdateSpeed();
		SetOffset(0L);
		ExecuteForText();
		LogDebug(string.Concat(StringTable.Get(15338), Bucket, StringTable.Get(15344), Key));
	}
}
