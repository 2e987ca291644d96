/*
 * Drives the running web application over HTTP through the shared Site fixture. AMF requests are
 * posted to the gateway page and the decoded replies are checked, along with plain HTTP answers,
 * the error log, the ADO sample pages, the page copied into web/t and the example web service.
 * Each reply body is addressed to the request's response URI plus /onResult on success or
 * /onStatus on failure, and the tests tell outcomes apart by that suffix. All tests share one site
 * process, so anything left on disk, such as the log or generated proxies, is seen by later tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FlashGateway.Action;
using FlashGateway.IO;
using Xunit;

namespace FlashGateway.Tests
{
	/// <summary>
	/// Joins the collection whose fixture starts the site once; xUnit passes that Site to the
	/// constructor.
	/// </summary>
	[Collection("site")]
	public class GatewayTests
	{
		private readonly Site m_site;
		/// <summary>
		/// The text that the example web service's GetMessage returns, checked both through the
		/// gateway and directly.
		/// </summary>
		private const string Message = "Wow, Flash Knows Web Services!";

		public GatewayTests(Site site)
		{
			m_site = site;
		}

		/// <summary>
		/// Builds one body per target, in target order, with response URIs /1, /2 and so on and an
		/// empty parameter list.
		/// </summary>
		private static ActionMessage Request(params string[] targets)
		{
			ActionMessage request = new ActionMessage();
			for (int i = 0; i < targets.Length; i++)
				request.AddBody(new MessageBody(targets[i], "/" + (i + 1), new ArrayList()));
			return request;
		}

		[Fact]
		public void OneMessageCallsEachBodyAndReportsAMissingService()
		{
			ActionMessage request = Request("ExampleWebService.GetMessage", "ExampleWebService.VerifyCreditCard", "NoSuchPlace.Nothing");
			// Only the second body gets an argument; the others keep their empty lists.
			request.GetBody(1).Data = new ArrayList { "1234-5678-9012" };
			ActionMessage answer = m_site.Call(request);

			Assert.Equal(3, answer.GetBodyCount());
			Assert.Equal("/1/onResult", answer.GetBody(0).TargetURI);
			Assert.Equal(Message, answer.GetBody(0).Data);
			Assert.Equal("/2/onResult", answer.GetBody(1).TargetURI);
			Assert.IsType<bool>(answer.GetBody(1).Data);
			// A missing service fails only its own body. The third reply is an onStatus whose
			// description is the NoSuchService text with the service and function names, while the
			// first two bodies still succeed.
			Assert.Equal("/3/onStatus", answer.GetBody(2).TargetURI);
			Assert.Equal(Site.Text("NoSuchService", "NoSuchPlace", "Nothing"), ((IDictionary)answer.GetBody(2).Data)["description"]);
		}

		[Fact]
		public void DebugHeaderAddsDebugEvents()
		{
			ActionMessage request = Request("ExampleWebService.GetMessage");
			ASObject debug = new ASObject();
			debug["m_debug"] = true;
			debug["amf"] = true;
			debug["error"] = true;
			// The debug header's flags make the gateway add an onDebugEvents body alongside the
			// normal result.
			request.AddHeader(new MessageHeader("amf_server_debug", false, debug));
			ActionMessage answer = m_site.Call(request);

			MessageBody[] bodies = answer.GetBodies().Cast<MessageBody>().ToArray();
			// Contains is used because the order of the result and debug bodies is not fixed by
			// this test.
			Assert.Contains(bodies, b => b.TargetURI == "/1/onResult");
			Assert.Contains(bodies, b => b.TargetURI == "/1/onDebugEvents");
		}

		[Fact]
		public void EmptyAmfPostIsRedirectedAndGetServesThePage()
		{
			// An AMF post with no body is answered with a 302 to the site root. The host prefix is
			// stripped so that an absolute Location matches as well as a relative one.
			string redirect = m_site.Send("POST", "application/x-amf", new byte[0]);
			Assert.StartsWith("HTTP/1.1 302", redirect);
			Assert.Contains("\r\nLocation: /\r\n", redirect.Replace("http://127.0.0.1:" + m_site.Port, ""));
			string page = m_site.Send("GET", null, null);
			Assert.StartsWith("HTTP/1.1 200", page);
			Assert.Contains("Content-Type: text/html", page);
		}

		[Fact]
		public void EvaluationEditionServesOnlyTheLocalHost()
		{
			ActionMessage request = Request("ExampleWebService.GetMessage");
			Assert.Equal("/1/onResult", m_site.Call(request).GetBody(0).TargetURI);
			string denied = m_site.Send("POST", "application/x-amf", Site.Amf(request), "127.0.0.2");
			// From another loopback address the gateway still answers 200 but with headers only,
			// so the answer ends right after the blank line.
			Assert.StartsWith("HTTP/1.1 200", denied);
			Assert.EndsWith("\r\n\r\n", denied);
		}

		[Fact]
		public void FailedCallsStayInTheLogAcrossApplicationInstances()
		{
			// concurrent requests make ASP.NET create more than one application instance
			Task.WaitAll(Enumerable.Range(0, 6).Select(i => Task.Run(() => m_site.Call("Concurrent" + i + ".Nothing"))).ToArray());
			// After the concurrent calls, each of three rounds calls a fresh service name and
			// expects its failure in the log. The check therefore fails if any of these later
			// failures does not reach the file.
			for (int i = 0; i < 3; i++)
			{
				// A GUID in N format gives a name no earlier call used, so finding it proves this
				// very call was logged.
				string service = "Missing" + Guid.NewGuid().ToString("N");
				m_site.Call(service + ".Nothing");
				string log;
				// FileShare.ReadWrite lets the log be opened while the site may still hold it open
				// for writing.
				using (StreamReader reader = new StreamReader(new FileStream(m_site.Web("bin/log/flash.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
					log = reader.ReadToEnd();
				Assert.Contains("\"Error\",", log);
				Assert.Contains(Site.Text("NoSuchService", service, "Nothing"), log);
			}
		}

		/// <summary>
		/// Asserts that the first reply body is a RecordSet result and returns its serverInfo, the
		/// part holding the column names and rows.
		/// </summary>
		private static ASObject ServerInfo(ActionMessage answer)
		{
			MessageBody body = answer.GetBody(0);
			Assert.Equal("/1/onResult", body.TargetURI);
			Assert.Equal("RecordSet", ((ASObject)body.Data).ASType);
			return (ASObject)((ASObject)body.Data)["serverInfo"];
		}

		[Theory]
		[InlineData("samples.ado.csharp.CustomerInfo")]
		[InlineData("samples.ado.vb.CustomerInfo")]
		public void CustomerInfoPagesAnswerFromTheNorthwindData(string target)
		{
			// With no arguments the page answers with the country list; given a country, it
			// answers with that country's contacts.
			ASObject countries = ServerInfo(m_site.Call(target));
			Assert.Equal(new ArrayList { "Country" }, countries["columnNames"]);
			string[] names = ((ArrayList)countries["initialData"]).Cast<ArrayList>().Select(row => (string)row[0]).ToArray();
			// The C# and VB pages must both give these seven countries in this order.
			Assert.Equal(new[] { "Canada", "France", "Germany", "Mexico", "Spain", "Sweden", "UK" }, names);

			ASObject germans = ServerInfo(m_site.Call(target, "Germany"));
			Assert.Equal(new ArrayList { "ContactName", "City", "Phone" }, germans["columnNames"]);
			ArrayList rows = (ArrayList)germans["initialData"];
			Assert.Equal(3, rows.Count);
			Assert.Contains(rows.Cast<ArrayList>(), row => (string)row[0] == "Maria Anders" && (string)row[1] == "Berlin");
		}

		[Fact]
		public void FlashMapPathMapsUnderThePagesFolder()
		{
			// The target splits into service t and function MapPath, which names the page that
			// Site copies into web/t.
			MessageBody body = m_site.Call("t.MapPath").GetBody(0);
			Assert.Equal("/1/onResult", body.TargetURI);
			// The page maps db/x.mdb relative to its own folder, so the result lies under web/t.
			Assert.Equal(m_site.Web("t/db/x.mdb"), body.Data);
		}

		[Fact]
		public void ExampleWebServiceIsServedAndCalledByItsWsdlAddress()
		{
			// Posts form data straight to the asmx page, bypassing the gateway, and returns the
			// raw HTTP answer.
			Func<string, string, string> post = (method, form) => m_site.Send("POST", "application/x-www-form-urlencoded",
				System.Text.Encoding.ASCII.GetBytes(form), "127.0.0.1", "/ExampleWebService.asmx/" + method);
			Assert.Contains(">true</boolean>", post("VerifyCreditCard", "cardNumber=123456789012"));
			Assert.Contains(">false</boolean>", post("VerifyCreditCard", "cardNumber=12345"));
			Assert.Contains(">" + Message + "</string>", post("GetMessage", ""));

			string wsdl = "http://127.0.0.1:" + m_site.Port + "/ExampleWebService.asmx?wsdl";
			// A WSDL address works as a service name: everything before the last dot is the
			// address, and GetMessage is the function.
			MessageBody message = m_site.Call(wsdl + ".GetMessage").GetBody(0);
			Assert.Equal("/1/onResult", message.TargetURI);
			Assert.Equal(Message, message.Data);
			Assert.Equal(true, m_site.Call(wsdl + ".VerifyCreditCard", "1234-5678-90").GetBody(0).Data);

			// another address whose WSDL declares the same service name gets its own proxy
			Assert.Equal("other", m_site.Call("http://127.0.0.1:" + m_site.Port + "/t/Other.asmx?wsdl.GetMessage").GetBody(0).Data);

			// only web addresses are fetched, not a WSDL named by a file address
			File.WriteAllText(m_site.Web("t/Example.wsdl"), m_site.Send("GET", null, null, "127.0.0.1", "/ExampleWebService.asmx?wsdl").Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None)[1]);
			// The WSDL saved from the site is named here by a file URL, and the gateway must
			// answer NoSuchService for it.
			string file = "file://" + m_site.Web("t/Example.wsdl");
			MessageBody refused = m_site.Call(file + ".GetMessage").GetBody(0);
			Assert.Equal("/1/onStatus", refused.TargetURI);
			Assert.Equal(Site.Text("NoSuchService", file, "GetMessage"), ((IDictionary)refused.Data)["description"]);
		}
	}
}
