/// <summary>
/// Moves an object: copies the source to the target (S3 PUT with x-amz-copy-source), then deletes
/// the source.
/// </summary>
internal sealed class MoveRequest : ClientBase
{
    private readonly string sourceBucket;

    private readonly string sourceKey;

    private readonly string targetBucket;

    private readonly string targetKey;

    public MoveRequest(ClientCredentials credentials, StorageOptions options, string sourceBucket, string sourceKey, string targetBucket, string targetKey) : base(credentials, options)
    {
        this.sourceBucket = sourceBucket;
        this.sourceKey = sourceKey;
        this.targetBucket = targetBucket;
        this.targetKey = targetKey;
    }

    public override void Execute()
    {
        if (IsCancelled)
        {
            return;
        }
        Prepare();
        Bucket = targetBucket;
        Key = targetKey;
        AddHeader("x-amz-copy-source", "/" + sourceBucket + "/" + EscapeKey(sourceKey));
        GetResponse(CreateRequest("PUT", null)).Close();
        ResetHeaders();
        Bucket = sourceBucket;
        Key = sourceKey;
        GetResponse(CreateRequest("DELETE", null)).Close();
        LogDebug("Moved " + sourceBucket + "/" + sourceKey + " to " + targetBucket + "/" + targetKey);
    }
}
