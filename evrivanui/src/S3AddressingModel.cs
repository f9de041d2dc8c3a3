/// <summary>
/// How a bucket is addressed: in the path or as a virtual host; Unknown is S3AddressingStyle's
/// fallback.
/// </summary>
public enum S3AddressingModel
{
    Path,
    VirtualHost,
    Unknown
}
