internal abstract class DefaultRequest : HttpRequestBase
{
	protected override string RequestUrl
	{
		get
		{
			// Query string from wr is appended after the slash, so an empty wr leaves a trailing
			// slash.
			return "https://storage.googleapis.com/" + ww.ab + "/" + SigV4Signer.ToQueryString(wr);
		}
	}

	protected override string RequestPath
	{
		get
		{
			return "GET";
		}
	}

	public DefaultRequest(ClientCredentials credentials, string partId)
		: base(credentials, partId, "")
	{
	}
}
