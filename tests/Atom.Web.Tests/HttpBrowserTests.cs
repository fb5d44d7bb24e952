/*
 * Tests HttpBrowser against the shared stub server: redirects, charsets, cookies, query and post
 * data, asynchronous navigation, multipart posts, downloads and request settings. Most tests read
 * what /echo recorded in Page.HtmlDecoded. The echo puts method, raw url, content type, Cookie,
 * user agent, Accept and body each on its own line. Files are written into the fixture root before
 * being fetched.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Atom.Web.Tests
{
	[Collection("stub server")]
	public class HttpBrowserTests
	{
		private readonly StubServer server;

		public HttpBrowserTests(StubServer server)
		{
			this.server = server;
		}

		/// <summary>
		/// The handler is attached before start runs, so a completion raised at once is still
		/// caught. TrySetResult ignores later raises. Each call adds a handler that stays attached,
		/// but the earlier sources are already complete. The wait gives up after 10 seconds.
		/// </summary>
		private static NavigateCompletedEventArgs Await(HttpBrowser browser, Action start)
		{
			var done = new TaskCompletionSource<NavigateCompletedEventArgs>();
			browser.NavigateCompleted += (sender, e) => done.TrySetResult(e);
			start();
			Assert.True(done.Task.Wait(TimeSpan.FromSeconds(10)), "NavigateCompleted was not raised");
			return done.Task.Result;
		}

		[Fact]
		public void NavigateFollowsRedirectsAndSendsCookiesBack()
		{
			server.Serve("hello.html", "<p>caf&eacute;</p>");
			var browser = new HttpBrowser();

			// After the redirect, Url reports the final address and not the one asked for.
			browser.Navigate(server.Url("/redirect?to=/hello.html").AbsoluteUri);

			Assert.Equal(server.Url("/hello.html"), browser.Url);
			// Html keeps the entity, while HtmlDecoded turns &eacute; into é.
			Assert.Equal("<p>caf&eacute;</p>", browser.Page.Html);
			Assert.Equal("<p>café</p>", browser.Page.HtmlDecoded);
			Assert.Equal(browser.Page.Html, browser.Page.ToString());
			Assert.Equal(HttpStatusCode.OK, browser.ResponseInfo.StatusCode);
			Assert.Equal("text/html; charset=utf-8", browser.ResponseInfo.ContentType);

			// Code page 1252 comes from CodePagesEncodingProvider. The ?type= parameter makes the
			// server declare windows-1252, so the text must be decoded by that header and not as
			// UTF-8.
			File.WriteAllBytes(Path.Combine(server.Root, "cp1252.html"), CodePagesEncodingProvider.Instance.GetEncoding(1252).GetBytes("café €"));
			browser.Navigate(server.Url("/cp1252.html?type=text/html;%20charset=windows-1252"));
			Assert.Equal("café €", browser.Page.Html);
			// Without a charset, the UTF-8 file still reads as café.
			browser.Navigate(server.Serve("utf8.html", "café") + "?type=text/html");
			Assert.Equal("café", browser.Page.Html);

			// Each /echo answer sets cookie echo to a rising count. The second request must send
			// it back on the Cookie line, which follows the empty content-type line of a GET.
			browser.Navigate(server.Url("/echo/first"));
			string cookie = browser.ResponseInfo.Cookies["echo"].Value;
			browser.Navigate(server.Url("/echo/second"));
			Assert.Contains("GET\n/echo/second\n\necho=" + cookie + "\n", browser.Page.HtmlDecoded);
		}

		[Fact]
		public void NavigateWithDataAppendsTheQueryOrPostsIt()
		{
			var query = new NameValueCollection { { "b", "2" }, { "c", "x y" } };
			var browser = new HttpBrowser();

			// The data is appended to the existing a=1 with &, and the space in c becomes +.
			browser.Navigate(server.Url("/echo?a=1").AbsoluteUri, query, FormMethod.Get);
			Assert.Contains("GET\n/echo?a=1&b=2&c=x+y\n", browser.Page.HtmlDecoded);

			browser.Navigate(server.Url("/echo"), query, FormMethod.Post);
			// Posting sends the same pairs as a url-encoded body with that content type.
			Assert.Contains("POST\n/echo\napplication/x-www-form-urlencoded\n", browser.Page.HtmlDecoded);
			Assert.EndsWith("\nb=2&c=x+y\n</pre></body></html>", browser.Page.HtmlDecoded);
		}

		[Fact]
		public void NavigateAsyncRaisesNavigateCompletedWithPageOrErrorAndUserState()
		{
			var browser = new HttpBrowser();

			var get = Await(browser, () => browser.NavigateAsync(server.Url("/echo/async").AbsoluteUri, "get state"));
			Assert.Null(get.Error);
			Assert.Equal("get state", get.UserState);
			// The echoed raw url ends in ? even though no data was given.
			Assert.Contains("GET\n/echo/async?\n", get.ResponseInfo.Page.HtmlDecoded);

			var post = Await(browser, () => browser.NavigateAsync(server.Url("/echo/async"), new NameValueCollection { { "k", "é" } }, FormMethod.Post, 42));
			Assert.Equal(42, post.UserState);
			// é is sent as its UTF-8 bytes in lowercase hex: %c3%a9.
			Assert.EndsWith("\nk=%c3%a9\n</pre></body></html>", post.ResponseInfo.Page.HtmlDecoded);

			// The first two-byte é sits at bytes 1023 and 1024 and so straddles a 1024-byte
			// boundary. The page must still come back whole.
			string split = new string('a', 1023) + new string('é', 10);
			var whole = Await(browser, () => browser.NavigateAsync(server.Serve("split.html", split)));
			Assert.Equal(split, whole.ResponseInfo.Page.Html);

			File.WriteAllBytes(Path.Combine(server.Root, "cp1252.html"), CodePagesEncodingProvider.Instance.GetEncoding(1252).GetBytes("café €"));
			var latin = Await(browser, () => browser.NavigateAsync(server.Url("/cp1252.html?type=text/html;%20charset=windows-1252")));
			Assert.Equal("café €", latin.ResponseInfo.Page.Html);

			var missing = Await(browser, () => browser.NavigateAsync(server.Url("/missing.html"), "lost"));
			// A 404 arrives as an Error holding a WebException whose response has NotFound.
			// UserState is still passed, and ResponseInfo is null.
			Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)Assert.IsType<WebException>(missing.Error).Response).StatusCode);
			Assert.Equal("lost", missing.UserState);
			Assert.Null(missing.ResponseInfo);
		}

		[Fact]
		public void MultipartPostSendsFieldsAndFiles()
		{
			// A file named .jpg is expected to go out as image/jpeg.
			string photo = Path.Combine(server.Root, "photo.jpg");
			File.WriteAllText(photo, "JPEG bytes");
			var browser = new HttpBrowser();

			browser.MultipartPost(server.Url("/echo/upload"), new NameValueCollection { { "title", "Holiday" } },
				new List<FormFile> { new FormFile("file", photo) });

			string echo = browser.Page.HtmlDecoded;
			Assert.Contains("POST\n/echo/upload\nmultipart/form-data; boundary=", echo);
			Assert.Contains("Content-Disposition: form-data; name=\"title\"\r\n\r\nHoliday\r\n", echo);
			// The trailing -- shows that the next boundary line follows the file content.
			Assert.Contains("Content-Disposition: form-data; name=\"file\"; filename=\"photo.jpg\"\r\nContent-Type: image/jpeg\r\n\r\nJPEG bytes\r\n--", echo);
		}

		[Fact]
		public void DownloadsBytesFileAndStream()
		{
			// The values cycle through 0 to 255, so any change from a text round trip would show.
			byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
			File.WriteAllBytes(Path.Combine(server.Root, "data.bin"), data);
			Uri url = server.Url("/data.bin");
			var browser = new HttpBrowser();

			Assert.Equal(data, browser.DownloadBytes(url));

			string target = Path.Combine(server.Root, "copy.bin");
			browser.DownloadFile(url, target);
			Assert.Equal(data, File.ReadAllBytes(target));

			// The caller owns the returned stream and disposes it.
			using (var stream = browser.DownloadStream(url))
			using (var copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				Assert.Equal(data, copy.ToArray());
			}
		}

		[Fact]
		public void RequestSettingsApplyToEveryRequest()
		{
			// Both settings go out with every request and show up as the echoed user-agent and
			// Accept lines.
			var browser = new HttpBrowser { UserAgent = "AtomTest/1.0", AcceptedFormats = "text/html" };

			browser.Navigate(server.Url("/echo/settings"));
			Assert.Contains("\nAtomTest/1.0\ntext/html\n", browser.Page.HtmlDecoded);

			// With the server itself as the proxy, the request line carries the absolute url, and
			// the echo shows it as the raw url.
			browser.Proxy = new WebProxy(server.BaseUrl);
			browser.UseProxy = true;
			browser.Navigate(server.Url("/echo/proxied"));
			Assert.Contains("GET\n" + server.Url("/echo/proxied") + "\n", browser.Page.HtmlDecoded);
		}
	}
}
