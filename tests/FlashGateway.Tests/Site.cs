/*
 * Runs the web application as a shared xUnit fixture and talks to it over raw sockets. The
 * constructor finds the repository root, copies the test pages into web/t, removes old proxies,
 * picks a free port and runs start.sh on it, then polls until the gateway page answers 200.
 * Dispose stops the process and undoes those disk changes. Send is the only network path: Call
 * builds AMF with Amf, posts it and decodes the body of the answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FlashGateway.Action;
using FlashGateway.IO;
using Xunit;

namespace FlashGateway.Tests
{
	/// <summary>The web application, started the way the README starts it, on a free port.</summary>
	public class Site : IDisposable
	{
		public readonly string Root;
		public readonly int Port;
		private readonly Process m_process;

		public Site()
		{
			Root = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries until a folder holds start.sh. TrimEnd makes
			// GetDirectoryName return the parent, since for a/b/ it would return a/b.
			while (!File.Exists(Path.Combine(Root, "start.sh")))
				Root = Path.GetDirectoryName(Root.TrimEnd('/'));
			Directory.CreateDirectory(Web("t"));
			foreach (string page in new[] { "MapPath.aspx", "Other.asmx" })
				File.Copy(Path.Combine(Root, "tests/FlashGateway.Tests", page), Web("t/" + page), true);
			DeleteProxies();

			// Listening on port 0 lets the system pick a free port, which is read and then
			// released for the site to take.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();

			ProcessStartInfo start = new ProcessStartInfo("bash", "start.sh " + Port);
			start.WorkingDirectory = Root;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = start.RedirectStandardError = true;
			m_process = Process.Start(start);
			// Both output streams are read and thrown away so the child process does not stall on
			// a full pipe.
			m_process.OutputDataReceived += delegate { };
			m_process.ErrorDataReceived += delegate { };
			m_process.BeginOutputReadLine();
			m_process.BeginErrorReadLine();
			// Polls every 500 ms for up to 240 tries, about two minutes, ignoring refused
			// connections while the site starts.
			for (int i = 0; i < 240; i++)
			{
				try { if (Send("GET", null, null).StartsWith("HTTP/1.1 200")) return; }
				catch (SocketException) { }
				Thread.Sleep(500);
			}
			throw new Exception("the site did not start");
		}

		public string Web(string path)
		{
			return Path.Combine(Root, "web", path);
		}

		/// <summary>Sends one HTTP/1.0 request to the gateway page, from the given loopback address.</summary>
		public string Send(string method, string contentType, byte[] body, string from = "127.0.0.1", string path = "/gateway.aspx")
		{
			using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				// Binding the local end to from makes the request come from that address, which is
				// how a test calls from 127.0.0.2.
				s.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
				s.Connect(IPAddress.Loopback, Port);
				// HTTP/1.0 makes the server close the connection after the answer, so the receive
				// loop ends when Receive returns 0.
				StringBuilder head = new StringBuilder(method + " " + path + " HTTP/1.0\r\nHost: 127.0.0.1:" + Port + "\r\n");
				if (contentType != null) head.Append("Content-Type: " + contentType + "\r\n");
				if (body != null) head.Append("Content-Length: " + body.Length + "\r\n");
				s.Send(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
				if (body != null) s.Send(body);
				MemoryStream answer = new MemoryStream();
				byte[] buffer = new byte[8192];
				for (int n; (n = s.Receive(buffer)) > 0; ) answer.Write(buffer, 0, n);
				// ISO-8859-1 maps each byte to one character, so binary AMF in the answer can be
				// turned back into the same bytes.
				return Encoding.GetEncoding("iso-8859-1").GetString(answer.ToArray());
			}
		}

		public static byte[] Amf(ActionMessage message)
		{
			MemoryStream body = new MemoryStream();
			new MessageSerializer(body).WriteMessage(message);
			return body.ToArray();
		}

		/// <summary>Posts an AMF message to the gateway and reads the answer.</summary>
		public ActionMessage Call(ActionMessage request)
		{
			string answer = Send("POST", "application/x-amf", Amf(request));
			Assert.StartsWith("HTTP/1.1 200", answer);
			// The AMF body starts after the blank line that ends the headers and is turned back
			// into bytes with the same encoding Send used.
			byte[] amf = Encoding.GetEncoding("iso-8859-1").GetBytes(answer.Substring(answer.IndexOf("\r\n\r\n") + 4));
			return new MessageDeserializer(new MemoryStream(amf)).readMessage();
		}

		public ActionMessage Call(string target, params object[] args)
		{
			ActionMessage request = new ActionMessage();
			// The arguments become the body's parameter list, under response URI /1.
			request.AddBody(new MessageBody(target, "/1", new System.Collections.ArrayList(args)));
			return Call(request);
		}

		/// <summary>The gateway's own text for a resource name.</summary>
		public static string Text(string name, params object[] args)
		{
			// Fills in the named string from the gateway assembly's FlashGateway resources, so
			// tests compare against the gateway's own wording.
			return string.Format(new System.Resources.ResourceManager("FlashGateway", typeof(AMFReader).Assembly).GetString(name), args);
		}

		public void Dispose()
		{
			// kill -TERM asks start.sh to stop, and the wait for it is capped at 30 seconds.
			Process.Start("kill", "-TERM " + m_process.Id).WaitForExit();
			m_process.WaitForExit(30000);
			DeleteProxies();
			Directory.Delete(Web("t"), true);
		}

		/// <summary>Deletes the web service proxies that the gateway made in bin/.</summary>
		private void DeleteProxies()
		{
			// Proxies are removed before and after the run so that each run has the gateway build
			// them anew.
			foreach (string proxy in Directory.GetFiles(Web("bin"), "ExampleWebService*"))
				File.Delete(proxy);
		}
	}

	/// <summary>
	/// Names the collection that GatewayTests joins, so all of its tests share one Site.
	/// </summary>
	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<Site> { }
}
