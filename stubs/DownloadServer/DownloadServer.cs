// Stand-in for the assembly browser's download server (it can't be reached from here): an HTTP proxy
// on 127.0.0.1 that answers every request itself. A URL ending in Reflector.version gets the version
// file (version, version, download URL with {Client}/{Version}); the download URL gets a zip holding
// the stand-in Reflector.exe, zipped at start.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace DownloadServer
{
	public class Server : IDisposable
	{
		private TcpListener listener;
		private byte[] zip;
		private string version;

		/// <summary>Listens on 127.0.0.1:port (0 picks a free one, see Port).</summary>
		public Server(int port)
		{
			string exe = typeof(global::Reflector.RemoteController).Assembly.Location;
			version = AssemblyName.GetAssemblyName(exe).Version.ToString();
			using(MemoryStream stream = new MemoryStream())
			{
				using(ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
				using(Stream entry = archive.CreateEntry("Reflector.exe").Open())
				{
					byte[] data = File.ReadAllBytes(exe);
					entry.Write(data, 0, data.Length);
				}
				zip = stream.ToArray();
			}
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread thread = new Thread(serve);
			thread.IsBackground = true;
			thread.Start();
		}

		public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

		public void Dispose()
		{
			listener.Stop();
		}

		private void serve()
		{
			try
			{
				while(true)
				{
					using(TcpClient client = listener.AcceptTcpClient())
						answer(client.GetStream());
				}
			}
			catch(SocketException)
			{
				// Dispose stopped the listener.
			}
			catch(ObjectDisposedException)
			{
			}
		}

		private void answer(NetworkStream stream)
		{
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string[] request = reader.ReadLine().Split(' ');
			while(reader.ReadLine().Length > 0)
				;
			Uri url = new Uri(request[1]);
			string status = "200 OK";
			byte[] body;
			if(url.AbsolutePath.EndsWith("/Reflector.version"))
				body = Encoding.ASCII.GetBytes(version + "\r\n" + version + "\r\n" + new Uri(url, "Reflector.zip?client={Client}&version={Version}") + "\r\n");
			else if(url.AbsolutePath.EndsWith("/Reflector.zip"))
				body = zip;
			else
			{
				status = "404 Not Found";
				body = new byte[0];
			}
			Console.WriteLine(request[0] + " " + url + " " + status);
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
			stream.Write(head, 0, head.Length);
			stream.Write(body, 0, body.Length);
		}

		/// <summary>DownloadServer [port]: serves until stopped (default port 8642).</summary>
		static void Main(string[] args)
		{
			Server server = new Server(args.Length > 0 ? int.Parse(args[0]) : 8642);
			Console.WriteLine("Download server on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
