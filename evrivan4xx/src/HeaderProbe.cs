using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

/// <summary>
/// Sends a header-only request for an object and keeps its size, tag, modification date and storage
/// class.
/// </summary>
internal sealed class HeaderProbe : ClientBase
{
	public Dictionary<string, string> Headers;

	protected override string Describe()
	{
		return StringTable.Get(13494) + Bucket + StringTable.Get(13535) + Key;
	}

	protected override string Method
	{
		get
		{
			return StringTable.Get(13324);
		}
	}

	public HashDigest ETag = HashDigest.Empty;

	public DateTime LastModified = DateTime.MinValue;

	public evrivan_lib.StorageClass StorageTier = evrivan_lib.StorageClass.UNKNOWN;

	public HeaderProbe(ClientCredentials credentials, StorageOptions options, string bucket, string key) : base(credentials, options)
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
		if (Credentials.UseExtraHeader)
		{
			AddHeader(StringTable.Get(13342), StringTable.Get(13346));
		}
		HttpWebResponse response = GetResponse(CreateRequest(StringTable.Get(13370), null));
		try
		{
			ContentLength = response.ContentLength;
			// The headers are copied into a dictionary before the response is disposed, because
			// they are read after it.
			this.Headers = response.Headers.AllKeys
				.Select(name => new KeyValuePair<string, string>(name, response.Headers[name]))
				.ToDictionary(pair => pair.Key, pair => pair.Value);
		}
		finally
		{
			if (response != null)
			{
				response.Dispose();
			}
		}
		// The digest is read from the copied headers.
		this.ETag = DigestReader.FromHeaders(this.Headers);
		if (this.Headers.ContainsKey(StringTable.Get(13375)))
		{
			try
			{
				// A date that cannot be parsed is logged and LastModified stays at
				// DateTime.MinValue.
				this.LastModified = DateTime.Parse(this.Headers[StringTable.Get(13375)], CultureInfo.InvariantCulture);
			}
			catch
			{
				AppLogger.LogWarning(string.Concat(StringTable.Get(13389), this.Headers[StringTable.Get(13375)], StringTable.Get(13430)));
			}
		}
		if (this.Headers.ContainsKey(StringTable.Get(13222)))
		{
			try
			{
				// An unknown storage class makes the lookup throw; it is logged and StorageTier
				// stays UNKNOWN.
				this.StorageTier = FileInfoLabels.StorageClasses[this.Headers[StringTable.Get(13222)]];
			}
			catch
			{
				AppLogger.LogWarning(string.Concat(StringTable.Get(13306), this.Headers[StringTable.Get(13222)], StringTable.Get(13430)));
			}
		}
		LogDebug(string.Concat(StringTable.Get(13091), Bucket, StringTable.Get(13146), Key));
	}
}
