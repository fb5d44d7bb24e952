// A stand-in for the web sites that Atom.Web browses, not part of the library: a small web
// server over HttpListener for the tests (run in-process) and the README's example. It serves
// the files under a root folder (with the Content-Type given by ?type=, if any), echoes each
// request to /echo... and redirects /redirect?to=PATH.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Atom.Web.Stubs
{
	/// <summary>
	/// A stub web server on 127.0.0.1 that serves files, echoes requests and redirects.
	/// </summary>
	public class StubWebServer
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly string root;
		private int echoCount;

		/// <summary>
		/// Prepares a server for the given port that serves the files under the root folder.
		/// </summary>
		public StubWebServer(int port, string root)
		{
			this.root = Path.GetFullPath(root);
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		/// <summary>
		/// Starts listening and answers requests, one at a time, on a background thread.
		/// </summary>
		public void Start()
		{
			listener.Start();
			var thread = new Thread(Serve) { IsBackground = true };
			thread.Start();
		}

		/// <summary>
		/// Stops listening.
		/// </summary>
		public void Stop()
		{
			listener.Close();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					Answer(context.Request, context.Response);
				}
				catch (Exception exception)
				{
					Console.Error.WriteLine(exception);
				}
				finally
				{
					context.Response.Close();
				}
			}
		}

		private void Answer(HttpListenerRequest request, HttpListenerResponse response)
		{
			string path = request.Url.AbsolutePath;
			if (path.StartsWith("/echo"))
			{
				string body;
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				{
					body = reader.ReadToEnd();
				}
				var echo = new StringBuilder();
				foreach (string line in new[] { request.HttpMethod, request.RawUrl, request.ContentType, request.Headers["Cookie"], request.UserAgent, request.Headers["Accept"], body })
				{
					echo.Append(WebUtility.HtmlEncode(line)).Append('\n');
				}
				response.AppendHeader("Set-Cookie", "echo=" + Interlocked.Increment(ref echoCount) + "; path=/");
				Write(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body><pre>" + echo + "</pre></body></html>"));
			}
			else if (path == "/redirect")
			{
				response.Redirect(request.QueryString["to"]);
			}
			else
			{
				string file = Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/'));
				if (request.HttpMethod != "GET" || !File.Exists(file))
				{
					response.StatusCode = 404;
					return;
				}
				// ?type=... sets the Content-Type, so a test can serve a page in another charset.
				Write(response, request.QueryString["type"] ?? (file.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream"), File.ReadAllBytes(file));
			}
		}

		private static void Write(HttpListenerResponse response, string contentType, byte[] content)
		{
			response.ContentType = contentType;
			response.ContentLength64 = content.Length;
			response.OutputStream.Write(content, 0, content.Length);
		}

		/// <summary>
		/// Runs the server until the process is stopped: <c>dotnet run --project stubs/WebServer -- PORT ROOT</c>.
		/// </summary>
		public static void Main(string[] args)
		{
			var server = new StubWebServer(int.Parse(args[0]), args[1]);
			server.Start();
			Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
