using System;
using System.IO;
using System.Net;
using System.Text;

namespace Atom.Web
{
	/// <summary>
	/// The ResponseInfo object stores the response returned from a request via the HttpBrowser object.
	/// </summary>
	public class ResponseInfo
	{
		private string characterSet;
		private string contentEncoding;
		private long contentLength;
		private string contentType;
		private CookieCollection cookies;
		private WebHeaderCollection headers;
		private bool isFromCache;
		private bool isMutuallyAuthenticated;
		private DateTime lastModified;
		private string method;
		private WebPage page;
		private Version protocolVersion;
		private Uri responseUri;
		private string server;
		private HttpStatusCode statusCode;
		private string statusDescription;

		/// <exclude/>
		internal ResponseInfo(HttpWebResponse response, HttpBrowser browser) : this(response, browser, null)
		{
		}

		/// <exclude/>
		internal ResponseInfo(HttpWebResponse response, HttpBrowser browser, string html)
		{
			// With a null response every field keeps its default and Page stays null.
			if (response == null)
			{
				return;
			}
			characterSet = response.CharacterSet;
			contentEncoding = response.ContentEncoding;
			contentLength = response.ContentLength;
			contentType = response.ContentType;
			cookies = response.Cookies;
			headers = response.Headers;
			isFromCache = response.IsFromCache;
			isMutuallyAuthenticated = response.IsMutuallyAuthenticated;
			// LastModified can throw ProtocolViolationException. In that case lastModified stays
			// DateTime.MinValue.
			try
			{
				lastModified = response.LastModified;
			}
			catch (ProtocolViolationException)
			{
			}
			method = response.Method;
			protocolVersion = response.ProtocolVersion;
			responseUri = response.ResponseUri;
			server = response.Server;
			statusCode = response.StatusCode;
			statusDescription = response.StatusDescription;

			// Supplied HTML is used as is. Only when it is null or empty is the body read from the
			// response stream.
			if (string.IsNullOrEmpty(html))
			{
				using (Stream stream = response.GetResponseStream())
				{
					using (var reader = new StreamReader(stream, GetTextEncoding(response)))
					{
						page = new WebPage(reader.ReadToEnd(), browser, responseUri);
					}
				}
			}
			else
				page = new WebPage(html, browser, responseUri);
			// The response is closed here in both branches. Callers must not read from it
			// afterwards.
			response.Close();
		}

		/// <summary>
		/// The charset of the Content-Type header chooses the text encoding; no charset means UTF-8.
		/// Code pages such as windows-1252 come from CodePagesEncodingProvider.
		/// </summary>
		internal static Encoding GetTextEncoding(HttpWebResponse response)
		{
			string encoding = response.ContentType.IndexOf("charset", StringComparison.OrdinalIgnoreCase) >= 0 ? response.CharacterSet.Trim() : string.Empty;
			if (encoding.Length == 0)
			{
				encoding = "utf-8";
			}
			return CodePagesEncodingProvider.Instance.GetEncoding(encoding) ?? Encoding.GetEncoding(encoding);
		}

		/// <summary>
		/// The character set of the response.
		/// </summary>
		/// <value>String</value>
		public string CharacterSet
		{
			get { return characterSet; }
		}

		/// <summary>
		/// The method that is used to encode the body of the response.
		/// </summary>
		/// <value>String</value>
		public string ContentEncoding
		{
			get { return contentEncoding; }
		}

		/// <summary>
		/// The length of the content returned by the request.
		/// </summary>
		/// <value>Int64</value>
		public long ContentLength
		{
			get { return contentLength; }
		}

		/// <summary>
		/// Gets the content type of the response.
		/// </summary>
		/// <value>String</value>
		public string ContentType
		{
			get { return contentType; }
		}

		/// <summary>
		/// Gets the cookies that are associated with this response.
		/// </summary>
		/// <value>CookieCollection</value>
		public CookieCollection Cookies
		{
			get { return cookies; }
		}

		/// <summary>
		/// Gets the headers that are associated with this response.
		/// </summary>
		/// <value>WebHeaderCollection</value>
		public WebHeaderCollection Headers
		{
			get { return headers; }
		}

		/// <summary>
		/// Gets a value that indicates if the response was fulfilled by the cache.
		/// </summary>
		/// <value>Boolean</value>
		public bool IsFromCache
		{
			get { return isFromCache; }
		}

		/// <summary>
		/// Gets a value that indicates whether mutual authentication occurred.
		/// </summary>
		/// <value>Boolean</value>
		public bool IsMutuallyAuthenticated
		{
			get { return isMutuallyAuthenticated; }
		}

		/// <summary>
		/// Gets the last date and time that the contents of the response were modified.
		/// </summary>
		/// <value>DateTime</value>
		public DateTime LastModified
		{
			get { return lastModified; }
		}

		/// <summary>
		/// Gets the method that is used to return the response.
		/// </summary>
		/// <value>String</value>
		public string Method
		{
			get { return method; }
		}

		/// <summary>
		/// The WebPage returned from HttpBrowser.
		/// </summary>
		/// <value>WebPage</value>
		public WebPage Page
		{
			get { return page; }
		}

		/// <summary>
		/// Gets the version of the HTTP protocol that is used in the response.
		/// </summary>
		/// <value>Version</value>
		public Version ProtocolVersion
		{
			get { return protocolVersion; }
		}

		/// <summary>
		/// The URI of the response after a redirect.
		/// </summary>
		/// <value>Uri</value>
		public Uri ResponseUri
		{
			get { return responseUri; }
		}

		/// <summary>
		/// The value of the Server header in the response.
		/// </summary>
		/// <value>String</value>
		public string Server
		{
			get { return server; }
		}

		/// <summary>
		/// The HTTP status code for the response.
		/// </summary>
		/// <value>HttpStatusCode</value>
		public HttpStatusCode StatusCode
		{
			get { return statusCode; }
		}


		/// <summary>
		/// The status description returned with the response.
		/// </summary>
		/// <value>String</value>
		public string StatusDescription
		{
			get { return statusDescription; }
		}
	}
}
