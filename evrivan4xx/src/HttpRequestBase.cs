using System;
using System.Collections.Generic;
using System.Net;
/// <summary>
/// Base for bodiless signed requests: headers are staged in ws, signed, then copied onto a fresh
/// HttpWebRequest.
/// </summary>
internal abstract class HttpRequestBase : ClientBase
{
	protected abstract string RequestPath { get; }

	protected abstract string RequestUrl { get; }

	protected override string DefaultUserAgent
	{
		get
		{
			return string.Empty;
		}
	}

	protected HttpRequestBase(ClientCredentials credentials, string partId, string md5)
		: base(credentials, null)
	{
		f("partId", partId);
		f("md5", md5);
	}

	protected override HttpWebRequest CreateRequest(string method, string resource)
	{
		m("Authorization");
		DateTime dateTime = ClockOffset.ApplyOffset(DateTime.Now);
		j("X-Goog-Date", ClockOffset.FormatUtcPrecise(dateTime));
		string region = ww.Region;
		k("url", CollectionExtensions.HostWithPort(new Uri(RequestUrl)));
		k("headers", ClientConstants.AgentVendor);
		if (!string.IsNullOrEmpty(ww.q))
		{
			j("Referer", ww.q);
		}
		// The signature is computed while "url" and "headers" are still in the collection, so they
		// count toward it.
		j("Authorization", SigV4Signer.CreateAuthorizationHeader(ww, region, RequestPath, method, null, wr, dateTime, ws, ClientBase.wt));
		// These two entries are removed after signing, so they are never sent as request headers.
		m("url");
		m("headers");
		HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(RequestUrl);
		httpWebRequest.Method = method;
		httpWebRequest.UserAgent = ClientConstants.AgentVendor;
		// No body is sent, so the length is fixed at zero.
		httpWebRequest.ContentLength = 0L;
		httpWebRequest.Proxy = ProxyResolver.GetProxy();
		SortedDictionary<string, string>.KeyCollection.Enumerator enumerator = ws.Keys.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				string current = enumerator.Current;
				try
				{
					httpWebRequest.Headers.Add(current, ws[current]);
				}
				catch
				{
					// Logs the failing header name and value, then rethrows so the request is not
					// returned half-built.
					@as("failed to set " + current + " -> " + ws[current]);
					throw;
				}
			}
			return httpWebRequest;
		}
		finally
		{
			enumerator.Dispose();
		}
	}
}
