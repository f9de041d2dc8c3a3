/*
 * Signs requests in the AWS Signature Version 4 style. ComputeSignature builds a canonical request
 * from the method, path, query, headers and payload hash. It hashes that with SHA-256 into a
 * string-to-sign that also carries a timestamp and the credential scope. It then signs the result
 * with HMAC-SHA256 under a key derived from the secret. CreateAuthorizationHeader calls
 * ComputeSignature and formats the header from the same date, region, service and headers, so the
 * scope and signed-header list match what was signed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class SigV4Signer
{

	/// <summary>
	/// A null or empty value adds only the key; any '&amp;' at either end of the joined result is
	/// trimmed.
	/// </summary>
	public static string ToQueryString(SortedDictionary<string, string> parameters)
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (string current in parameters.Keys)
		{
			stringBuilder.AppendFormat(StringTable.bi(12740), current);
			if (!string.IsNullOrEmpty(parameters[current]))
			{
				stringBuilder.AppendFormat("={0}", parameters[current]);
			}
		}
		return stringBuilder.ToString().Trim(new char[]
		{
			'&'
		});
	}

	private static SortedDictionary<string, string> LowercaseKeys(SortedDictionary<string, string> source)
	{
		// Keys are lowercased and reordered ordinally; two keys that differ only in case make
		// ToDictionary throw ArgumentException.
		return new SortedDictionary<string, string>(source.ToDictionary((KeyValuePair<string, string> k) => k.Key.ToLowerInvariant(), (KeyValuePair<string, string> v) => v.Value), StringComparer.Ordinal);
	}

	private static string CanonicalHeaders(SortedDictionary<string, string> headers)
	{
		SortedDictionary<string, string> lowered = SigV4Signer.LowercaseKeys(headers);
		// Each pair ends in '&', the last one included, because nothing trims the joined string.
		return string.Join("", from k in lowered
		select k.Key + "=" + k.Value + "&");
	}

	private static string SignedHeaders(SortedDictionary<string, string> headers)
	{
		// For example, Host and X-Date give host;x-date, which is the same order CanonicalHeaders
		// uses.
		return string.Join(";", from k in SigV4Signer.LowercaseKeys(headers)
		select k.Key);
	}

	private static string CredentialScope(DateTime date, string region, string service)
	{
		// Uses the same FormatUtcAlt date text as DeriveSigningKey and BuildAuthorizationHeader;
		// changing it in one place breaks agreement with the others.
		return ClockOffset.FormatUtcAlt(date) + "/" + region + "/" + service + "/aws4_request";
	}

	private static byte[] DeriveSigningKey(DateTime date, string secret, string region, string service)
	{
		ASCIIEncoding ascii = new ASCIIEncoding();
		// The chain starts from the secret prefixed with AWS4, then passes each result as the
		// second argument of the next HMAC over the region, the service and aws4_request.
		byte[] dateKey = HashUtil.ComputeHmacSha256(ascii.GetBytes(ClockOffset.FormatUtcAlt(date)), ascii.GetBytes("AWS4" + secret));
		byte[] regionKey = HashUtil.ComputeHmacSha256(ascii.GetBytes(region), dateKey);
		byte[] serviceKey = HashUtil.ComputeHmacSha256(ascii.GetBytes(service), regionKey);
		return HashUtil.ComputeHmacSha256(ascii.GetBytes("aws4_request"), serviceKey);
	}

	private static string BuildAuthorizationHeader(DateTime date, string signature, string accessKey, string region, string service, SortedDictionary<string, string> headers)
	{
		string dateText = ClockOffset.FormatUtcAlt(date);
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("AWS4-HMAC-SHA256 ");
		// These segments repeat CredentialScope, so the two must change together.
		stringBuilder.Append("Credential=" + accessKey + "/" + dateText + "/" + region + "/" + service + "/aws4_request, ");
		stringBuilder.Append("SignedHeaders=" + SigV4Signer.SignedHeaders(headers) + ", ");
		stringBuilder.Append("Signature=" + signature);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// credentials.AccessKey goes into the header, and credentials.SecretKey derives the signing
	/// key.
	/// </summary>
	public static string CreateAuthorizationHeader(ClientCredentials credentials, string region, string service, string method, Uri uri, SortedDictionary<string, string> parameters, DateTime date, SortedDictionary<string, string> headers, string payloadHash)
	{
		string signature = SigV4Signer.ComputeSignature(credentials, region, service, method, uri, parameters, date, headers, payloadHash);
		return SigV4Signer.BuildAuthorizationHeader(date, signature, credentials.AccessKey, region, service, headers);
	}

	public static string ComputeSignature(ClientCredentials credentials, string region, string service, string method, Uri uri, SortedDictionary<string, string> parameters, DateTime date, SortedDictionary<string, string> headers, string payloadHash)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(method + "\n");
		// A null uri signs PathNormalizer.Separator as the path.
		stringBuilder.Append(((uri == null) ? PathNormalizer.Separator : uri.AbsolutePath) + "\n");
		stringBuilder.Append(SigV4Signer.ToQueryString(parameters) + "\n");
		stringBuilder.Append(SigV4Signer.CanonicalHeaders(headers) + "\n");
		stringBuilder.Append(SigV4Signer.SignedHeaders(headers) + "\n");
		stringBuilder.Append(payloadHash);
		StringBuilder stringToSign = new StringBuilder();
		stringToSign.Append(StringTable.bi(5906));
		// The timestamp line uses FormatUtcPrecise, a different format from the date in the scope.
		stringToSign.Append(ClockOffset.FormatUtcPrecise(date) + "\n");
		stringToSign.Append(SigV4Signer.CredentialScope(date, region, service) + "\n");
		stringToSign.Append(HashUtil.ComputeSha256Hex(stringBuilder.ToString()));
		byte[] key = SigV4Signer.DeriveSigningKey(date, credentials.SecretKey, region, service);
		// The final HMAC over the ASCII string-to-sign is hex-encoded by HexConverter.
		return HexConverter.ToHexString(HashUtil.ComputeHmacSha256(Encoding.ASCII.GetBytes(stringToSign.ToString()), key));
	}
}
