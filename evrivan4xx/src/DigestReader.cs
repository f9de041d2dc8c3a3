using System;
using System.Collections.Generic;

/// <summary>
/// The object's checksum from S3's x-amz-checksum-* response headers (base64), with the
/// algorithm ids of HashDigest.CreateAlgorithm; empty when the response carries none.
/// </summary>
internal static class DigestReader
{
    private static readonly KeyValuePair<string, int>[] ChecksumHeaders =
    {
        new KeyValuePair<string, int>("x-amz-checksum-crc32", 0),
        new KeyValuePair<string, int>("x-amz-checksum-crc32c", 1),
        new KeyValuePair<string, int>("x-amz-checksum-crc64nvme", 2),
        new KeyValuePair<string, int>("x-amz-checksum-sha1", 3),
        new KeyValuePair<string, int>("x-amz-checksum-sha256", 4)
    };

    public static HashDigest FromHeaders(Dictionary<string, string> headers)
    {
        foreach (KeyValuePair<string, int> checksum in ChecksumHeaders)
        {
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (string.Equals(header.Key, checksum.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return HashDigest.FromBase64(checksum.Value, header.Value);
                }
            }
        }
        return HashDigest.Empty;
    }
}
