/// <summary>
/// BLAKE2b with a 16-byte digest (HashDigest id 99), unkeyed.
/// </summary>
internal sealed class Blake2bHash : Konscious.Security.Cryptography.HMACBlake2B
{
    public Blake2bHash() : base(128)
    {
    }
}
