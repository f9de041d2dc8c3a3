/*
 * Builds an OAuth Authorization header by HMAC-SHA1 signing a newline-separated string. That
 * string holds the method, the x_share and x_state header values, a literal body line, the oauth_
 * headers as key=value, and a resource string. The resource string holds an optional tail from a
 * RawRequest, the query, the normalized resource and the listed subresource parameters. Entries
 * follow the sorted dictionaries' key order, so the same inputs always give the same signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class OAuthSigner
{

	/// <summary>
	/// Copies the map with lowercased keys in ordinal order; ToDictionary throws ArgumentException
	/// if two keys differ only in case.
	/// </summary>
	private static SortedDictionary<string, string> LowercaseKeys(SortedDictionary<string, string> source)
	{
		return new SortedDictionary<string, string>(source.ToDictionary((KeyValuePair<string, string> k) => k.Key.ToLowerInvariant(), (KeyValuePair<string, string> v) => v.Value), StringComparer.Ordinal);
	}

	public static string BuildOAuthHeader(ClientCredentials credentials, string query, string resource, string method, SortedDictionary<string, string> headers, SortedDictionary<string, string> parameters)
	{
		SortedDictionary<string, string> sortedDictionary = OAuthSigner.LowercaseKeys(headers);
		// Filtering runs after lowercasing, so a header named OAuth_Foo is signed as oauth_foo;
		// each pair ends in a newline that is trimmed later.
		string signedHeaders = string.Join("", sortedDictionary.Where<KeyValuePair<string, string>>((KeyValuePair<string, string> k) => k.Key.StartsWith("oauth_")).Select<KeyValuePair<string, string>, string>((KeyValuePair<string, string> k) => k.Key + "=" + k.Value + "\n"));
		StringBuilder stringBuilder = new StringBuilder();
		if (credentials is RawRequest)
		{
			string value = ((RawRequest)credentials).t;
			int num = value.IndexOf(PathNormalizer.wb);
			string text = null;
			// A match at index 0, or no match (-1), leaves text null, so nothing is appended.
			if (num > 0)
			{
				text = value.Substring(num + 1);
			}
			if (!string.IsNullOrEmpty(text))
			{
				stringBuilder.AppendFormat("&{0}", text);
			}
		}
		if (!string.IsNullOrEmpty(query))
		{
			stringBuilder.AppendFormat("&{0}", query);
		}
		// The resource is always appended with a leading '&', so the resource string starts with
		// '&' even when the earlier pieces are empty.
		stringBuilder.AppendFormat("&{0}", PathNormalizer.g(resource));
		StringBuilder stringBuilder2 = new StringBuilder();
		string[] subresources = new string[]
		{
			StringTable.bi(12597),
			StringTable.bi(12617),
			StringTable.bi(12625),
			StringTable.bi(12649),
			StringTable.bi(12646),
			StringTable.bi(12657),
			StringTable.bi(12455),
			StringTable.bi(12509),
			StringTable.bi(12392),
			StringTable.bi(12385),
			StringTable.bi(12409),
			StringTable.bi(12403),
			StringTable.bi(12284),
			StringTable.bi(12277),
			StringTable.bi(12076),
			StringTable.bi(12067),
			StringTable.bi(12093),
			StringTable.bi(12085),
			StringTable.bi(9856),
			StringTable.bi(7442),
			StringTable.bi(7512),
			StringTable.bi(7526),
			StringTable.bi(7309),
			StringTable.bi(7320)
		};
		foreach (string current in parameters.Keys)
		{
			if (subresources.Contains(current))
			{
				// The first listed key gets '?' and later ones '&'; for example, listed keys a
				// with value 1 and b with an empty value give ?a=1&b.
				stringBuilder2.AppendFormat("{0}{1}", (stringBuilder2.Length > 0) ? '&' : '?', current);
				if (!string.IsNullOrEmpty(parameters[current]))
				{
					stringBuilder2.AppendFormat("={0}", parameters[current]);
				}
			}
		}
		stringBuilder.Append(stringBuilder2);
		string stateValue = null;
		// These lookups use the original, case-sensitive keys; a missing header leaves null, which
		// AppendFormat writes as an empty line.
		if (headers.ContainsKey("x_state"))
		{
			stateValue = headers["x_state"];
		}
		string shareValue = null;
		if (headers.ContainsKey("x_share"))
		{
			shareValue = headers["x_share"];
		}
		StringBuilder stringBuilder3 = new StringBuilder();
		stringBuilder3.AppendFormat("{0}\n", method);
		stringBuilder3.AppendFormat("{0}\n", shareValue);
		stringBuilder3.AppendFormat("{0}\n", stateValue);
		stringBuilder3.Append("body\n");
		// Trimming the trailing newline lets the format add exactly one; with no oauth_ headers
		// this line is empty.
		stringBuilder3.AppendFormat("{0}\n", signedHeaders.ToString().Trim(new char[]
		{
			'\n'
		}));
		stringBuilder3.Append(stringBuilder);
		UTF8Encoding uTF8Encoding = new UTF8Encoding();
		string result;
		// The HMAC key is the UTF-8 bytes of credentials.SecretKey; the header carries
		// credentials.AccessKey as the nonce and the Base64 digest.
		using (HMACSHA1 hmac = new HMACSHA1(uTF8Encoding.GetBytes(credentials.SecretKey)))
		{
			string text2 = Convert.ToBase64String(hmac.ComputeHash(uTF8Encoding.GetBytes(stringBuilder3.ToString().ToCharArray())));
			result = "OAuth oauth_nonce=\"" + credentials.AccessKey + "\", oauth_signature=\"" + text2 + "\"";
		}
		return result;
	}
}
