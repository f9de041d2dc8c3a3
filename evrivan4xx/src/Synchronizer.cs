/// <summary>
/// Puts an empty object under the folder form of the key, the marker of a folder; a cancelled job
/// sends nothing.
/// </summary>
internal sealed class Synchronizer : ChangeEventArgs
{
	protected override string Describe()
	{
		return StringTable.Get(19583) + Bucket + StringTable.Get(19333) + Key;
	}

	public Synchronizer(ClientCredentials credentials, StorageOptions options, string bucket, string key) : base(credentials, options, bucket, PathNormalizer.ToFolderKey(key))
	{
	}

	public override void Execute()
	{
		if (IsCancelled)
		{
			return;
		}
		Prepare();
		// The job is marked done before the request, so it counts as done even if the request
		// throws.
		IsDone = true;
		OpenSource();
		UpdateSpeed();
		SetOffset(0L);
		ExecuteForText();
		LogDebug(string.Concat(StringTable.Get(19399), Bucket, StringTable.Get(15242), Key));
	}
}
