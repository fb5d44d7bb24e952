using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Atom.Web.Stubs;
using Xunit;

namespace Atom.Web.Tests
{
	/// <summary>
	/// Runs the stub web server on a free 127.0.0.1 port over a temporary root folder.
	/// </summary>
	public sealed class StubServer : IDisposable
	{
		public readonly string Root = Directory.CreateTempSubdirectory("atom-web-").FullName;
		public readonly Uri BaseUrl;
		private readonly StubWebServer server;

		public StubServer()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			BaseUrl = new Uri("http://127.0.0.1:" + port + "/");
			server = new StubWebServer(port, Root);
			server.Start();
		}

		public Uri Url(string path)
		{
			return new Uri(BaseUrl, path);
		}

		/// <summary>
		/// Writes a file under the root and returns its url.
		/// </summary>
		public Uri Serve(string name, string content)
		{
			File.WriteAllText(Path.Combine(Root, name), content);
			return Url(name);
		}

		public void Dispose()
		{
			server.Stop();
			Directory.Delete(Root, true);
		}
	}

	[CollectionDefinition("stub server")]
	public class StubServerCollection : ICollectionFixture<StubServer>
	{
	}
}
