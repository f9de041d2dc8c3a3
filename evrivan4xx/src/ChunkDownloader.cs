using System.Net;
using System.Reflection;

/// <summary>
/// Reads up to count bytes from a given object offset into a caller-supplied buffer, reusing an
/// open response when one is given.
/// </summary>
internal sealed class ChunkDownloader : FileTransferBase
{
	private readonly long position;
	private readonly int count;
	private readonly byte[] buffer;
	private int bytesRead;
	private ResponseSession session;

	protected override string Method
	{
		get
		{
			return StringTable.Get(20011);
		}
	}

	protected override string Describe()
	{
		return string.Format(StringTable.Get(19870), new object[]
		{
			this.count,
			this.position,
			Bucket,
			Key
		});
	}

	public ChunkDownloader(ClientCredentials credentials, StorageOptions options, string bucket, string key, long position, int count, byte[] buffer, ResponseSession session) : base(credentials, options, bucket, key)
	{
		this.position = position;
		this.count = count;
		this.buffer = buffer;
		this.session = session;
	}

	public int BytesRead
	{
		get
		{
			return this.bytesRead;
		}
		private set
		{
			this.bytesRead = value;
		}
	}

	public ResponseSession Response
	{
		get
		{
			// A session whose stream is gone is released and replaced by a new request from the
			// same position.
			if (this.session != null)
			{
				if (this.session.ResponseStream != null)
				{
					return this.session;
				}
				this.session.Release();
				this.session = null;
			}
			HttpWebRequest request = CreateRequest(StringTable.Get(19930), null);
			SetRangeHeader(request, this.position);
			HttpWebResponse response = null;
			try
			{
				response = GetResponse(request);
				this.session = ResponseSession.Create(response, base.ByteLimit);
				// Ownership passes to the session here, so the finally block closes the response
				// only if creating the session failed.
				response = null;
			}
			finally
			{
				if (response != null)
				{
					response.Close();
				}
			}
			return this.session;
		}
	}

	private static void SetRangeHeader(HttpWebRequest request, long start)
	{
		// The range header is set through a non-public method of WebHeaderCollection found by
		// reflection, since HttpWebRequest restricts setting it directly.
		MethodInfo method = typeof(WebHeaderCollection).GetMethod(StringTable.Get(18278), BindingFlags.Instance | BindingFlags.NonPublic);
		string name = StringTable.Get(17949);
		string value = string.Format(StringTable.Get(17939), start);
		method.Invoke(request.Headers, new object[]
		{
			name,
			value
		});
	}

	public override void Execute()
	{
		if (IsCancelled)
		{
			return;
		}
		BytesRead = 0;
		try
		{
			int read;
			// A stream read may return fewer bytes than asked, so reading repeats until count is
			// filled or the stream ends; BytesRead may be less than count at end of object.
			do
			{
				int remaining = this.count - BytesRead;
				lock (Response.syncRoot)
				{
					read = Response.ResponseStream.Read(this.buffer, BytesRead, remaining);
				}
				BytesRead += read;
			}
			while (read > 0 && BytesRead < this.count);
		}
		catch
		{
			// After a failed read the response position is unknown, so the session is dropped and
			// the next access starts a fresh request.
			this.ReleaseSession();
			throw;
		}
	}

	public void ReleaseSession()
	{
		ResponseSession current = this.session;
		if (current != null)
		{
			current.Release();
		}
		this.session = null;
	}

	public override void Pause()
	{
		this.ReleaseSession();
		base.Pause();
	}

	public override void Stop()
	{
		this.ReleaseSession();
		base.Stop();
	}
}
