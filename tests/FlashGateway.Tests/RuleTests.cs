/*
 * Tests gateway pieces in process, without the site: AMFBinder's argument coercion and method
 * choice, ActionContext's target splitting, DebugConfig and DebugContext, RecordSet table naming,
 * FR1Decoder key checks and the Flash control's binding. Person and Service are targets for the
 * binder. The Invoke, Context, Debug and Bind helpers each set up the state the code under test
 * reads before calling it.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using FlashGateway.Action;
using FlashGateway.Debug;
using FlashGateway.Delegates;
using FlashGateway.IO;
using Xunit;

namespace FlashGateway.Tests
{
	/// <summary>
	/// Target type for ASObject conversion: members are matched by field name, and Rank checks that
	/// a double can fill an int field.
	/// </summary>
	public class Person
	{
		public string Name;
		public double Age;
		public int Rank;
	}

	/// <summary>
	/// Methods the binder is pointed at; each return value shows which argument was received or
	/// which overload was chosen.
	/// </summary>
	public class Service
	{
		public int Int(int v) { return v; }
		public short Short(short v) { return v; }
		public byte Byte(byte v) { return v; }
		public decimal Decimal(decimal v) { return v; }
		public string Describe(Person p) { return p.Name + " " + p.Age; }
		/// <summary>
		/// Takes two reference parameters so that two nulls can be matched to them.
		/// </summary>
		public string Either(string s, Person p) { return s == null ? "null" : s; }
		public int Count(object[] items) { return items.Length; }
		public string Pick(int v) { return "int"; }
		/// <summary>
		/// Both Pick overloads accept a double, which lets SelectMethod's choice be checked by
		/// order.
		/// </summary>
		public string Pick(double v) { return "double"; }
		public string Kind(object o) { return o.GetType().Name; }
		public int Size(IDictionary d) { return d.Count; }
		public int RankOf(Person p) { return p.Rank; }
		public string Name { get { return "service"; } }
	}

	public class RuleTests
	{
		/// <summary>Binds and invokes a Service method the way LibraryServiceAdapter does.</summary>
		private static object Invoke(string name, params object[] args)
		{
			// A null argument has no runtime type to offer GetMethod, so it is given the type
			// NullType.
			Type[] types = args.Select(a => a == null ? typeof(NullType) : a.GetType()).ToArray();
			AMFBinder binder = new AMFBinder();
			// Passing the binder to both GetMethod and Invoke lets it choose the overload from the
			// client's types and then convert each argument to its parameter type.
			MethodInfo m = typeof(Service).GetMethod(name, BindingFlags.Instance | BindingFlags.Public, binder, types, null);
			return m.Invoke(new Service(), BindingFlags.Instance | BindingFlags.Public, binder, args, null);
		}

		[Fact]
		public void BinderCoercesClientValues()
		{
			// Numbers arrive from the client as doubles, so each integral and decimal parameter is
			// reached only by conversion.
			Assert.Equal(42, Invoke("Int", 42.0));
			Assert.Equal((short)7, Invoke("Short", 7.0));
			// 255.0 is the largest value that still fits a byte.
			Assert.Equal((byte)255, Invoke("Byte", 255.0));
			Assert.Equal(1.5m, Invoke("Decimal", 1.5));
			// Both nulls bind to Either's string and Person parameters.
			Assert.Equal("null", Invoke("Either", null, null));
			ASObject aso = new ASObject();
			aso["Name"] = "Ann";
			aso["Age"] = 30.0;
			// A member with no matching field is skipped without failing the conversion.
			aso["Unknown"] = "skipped";
			Assert.Equal("Ann 30", Invoke("Describe", aso));
			aso["Rank"] = 3.0;
			Assert.Equal(3, Invoke("RankOf", aso));
			Assert.Equal("String", Invoke("Kind", "s"));
			// An IDictionary parameter takes the ASObject itself; Name, Age, Unknown and Rank make
			// 4 keys.
			Assert.Equal(4, Invoke("Size", aso));
			// The ArrayList is converted to the object[] parameter, whose length is then 2.
			Assert.Equal(2, Invoke("Count", new ArrayList { 1.0, "b" }));
			// A string cannot become a Person, so GetMethod finds no match and returns null.
			Assert.Null(typeof(Service).GetMethod("Describe", BindingFlags.Instance | BindingFlags.Public, new AMFBinder(), new[] { typeof(string) }, null));
		}

		[Fact]
		public void BinderReportsOverflowAndPicksTheFirstMatch()
		{
			// 300.0 is beyond byte's range and is reported as DowncastFailed. Only the start of
			// the message is compared, formatted with an empty argument.
			ApplicationException e = Assert.Throws<ApplicationException>(() => new AMFBinder().ChangeType(300.0, typeof(byte), null));
			Assert.StartsWith(Site.Text("DowncastFailed", ""), e.Message);

			// Both overloads accept a double. Passing the array in both orders shows that the
			// first acceptable method in the given order wins, whatever order GetMethods returned.
			MethodInfo[] picks = typeof(Service).GetMethods().Where(m => m.Name == "Pick").ToArray();
			Assert.Same(picks[0], new AMFBinder().SelectMethod(BindingFlags.Default, picks, new[] { typeof(double) }, null));
			Assert.Same(picks[1], new AMFBinder().SelectMethod(BindingFlags.Default, picks.Reverse().ToArray(), new[] { typeof(double) }, null));

			PropertyInfo[] names = { typeof(Service).GetProperty("Name") };
			// The property is chosen whether the return type asked for is string or left null.
			Assert.Same(names[0], new AMFBinder().SelectProperty(BindingFlags.Default, names, typeof(string), Type.EmptyTypes, null));
			Assert.Same(names[0], new AMFBinder().SelectProperty(BindingFlags.Default, names, null, Type.EmptyTypes, null));
		}

		/// <summary>
		/// Every body gets the same data and a response URI of /1, /2 and so on. The response
		/// message starts empty so that replies can be added to it.
		/// </summary>
		private static ActionContext Context(object data, params string[] targets)
		{
			ActionContext context = new ActionContext();
			context.RequestMessage = new ActionMessage();
			context.ResponseMessage = new ActionMessage();
			for (int i = 0; i < targets.Length; i++)
				context.RequestMessage.AddBody(new MessageBody(targets[i], "/" + (i + 1), data));
			return context;
		}

		[Fact]
		public void ContextSplitsTargetsAndWrapsParameters()
		{
			ActionContext context = Context("one", "samples.ado.Customer.find");
			// The service name is everything before the last dot, so a dotted package path stays
			// part of it.
			Assert.Equal("samples.ado.Customer", context.GetCurrentServiceName());
			Assert.Equal("find", context.GetCurrentFunctionName());
			// A single non-list value is wrapped in a one-element list, null gives an empty list,
			// and an ArrayList comes back as the same instance.
			Assert.Equal(new ArrayList { "one" }, context.GetCurrentParameters());
			Assert.Empty(Context(null, "a.b").GetCurrentParameters());
			ArrayList list = new ArrayList { 1.0, 2.0 };
			Assert.Same(list, Context(list, "a.b").GetCurrentParameters());

			MessageBody body = new MessageBody("/1", "null", null);
			// SetReplyMethod appends the method to the body's URI /1. A second call replaces the
			// earlier suffix rather than adding to it, and GetReplyMethod returns the name without
			// its slash.
			body.SetReplyMethod("/onResult");
			Assert.Equal("/1/onResult", body.TargetURI);
			body.SetReplyMethod("/onStatus");
			Assert.Equal("/1/onStatus", body.TargetURI);
			Assert.Equal("onStatus", body.GetReplyMethod());
		}

		[Fact]
		public void DebugConfigReadsNestedFlagsAndLimits()
		{
			Hashtable amf = new Hashtable { { "m_debug", false } };
			Hashtable trace = new Hashtable { { "m_debug", true }, { "deep", false } };
			// Each flag section is a nested table with its own m_debug, and limits arrive as
			// doubles like every client number.
			DebugConfig config = new DebugConfig(new Hashtable { { "m_debug", true }, { "amf", amf }, { "trace", trace }, { "m_maxevents", 5.0 } });
			// An empty path reads the top-level m_debug.
			Assert.True(config.Show(""));
			Assert.False(config.ShowAmf());
			Assert.True(config.ShowTrace());
			Assert.False(config.Show("trace.deep"));
			// error is absent from the table and so reads as false.
			Assert.False(config.ShowError());
			Assert.Equal(5, config.MaxEvents);
			// MaxArray was not given and falls back to 10.
			Assert.Equal(10, config.MaxArray);
		}

		/// <summary>Runs the debug context over every body as GatewayController does and returns the debug events added.</summary>
		private static IList[] Debug(ActionContext context, object header)
		{
			context.RequestMessage.AddHeader(new MessageHeader("amf_server_debug", false, header));
			context.DebugContext = new DebugContext();
			context.DebugContext.StartRequest(context);
			// MessageIndex steps through every body as the gateway does, and each body gets a
			// reply before its method-call events.
			for (context.MessageIndex = 0; context.MessageIndex < context.RequestMessage.GetBodyCount(); context.MessageIndex++)
			{
				context.ResponseMessage.AddBody(new MessageBody("/" + (context.MessageIndex + 1) + "/onResult", "null", "done"));
				context.DebugContext.StartMethodCall();
				context.DebugContext.EndMethodCall();
			}
			context.DebugContext.EndRequest();
			// Each onDebugEvents body's data is a list whose first element is the list of events;
			// those lists are returned.
			return context.ResponseMessage.GetBodies().Cast<MessageBody>()
				.Where(b => b.TargetURI.EndsWith("/onDebugEvents")).Select(b => (IList)((IList)b.Data)[0]).ToArray();
		}

		[Fact]
		public void DebugContextLimitsEventsAndArrays()
		{
			// A limit of 3 events and 2 array elements, against two bodies that each have four
			// parameters.
			Hashtable header = new Hashtable { { "m_debug", true }, { "amf", true }, { "m_maxevents", 3.0 }, { "m_maxarray", 2.0 } };
			IList[] events = Debug(Context(new object[] { 1, 2, 3, 4 }, "a.b", "a.c"), header);
			IList all = events.SelectMany(e => e.Cast<object>()).ToList();
			// Three events plus one OVER_EVENT_LIMIT marker make four in total.
			Assert.Equal(4, all.Count);
			Assert.Single(all.Cast<IDictionary>(), e => "OVER_EVENT_LIMIT".Equals(e["Message"]));
			IDictionary call = all.Cast<IDictionary>().First(e => "AmfMethodCall".Equals(e["EventType"]));
			// Parameter arrays are cut to maxarray elements and end with an OVER_ARRAY_LIMIT
			// marker.
			Assert.Equal(new ArrayList { 1, 2, "OVER_ARRAY_LIMIT" }, call["Parameters"]);

			// a dictionary or array that holds itself is cleaned into a copy that holds itself
			Hashtable loop = new Hashtable();
			object[] array = new object[1];
			loop["self"] = loop;
			loop["array"] = array;
			array[0] = array;
			events = Debug(Context(loop, "a.b"), header);
			IDictionary cleaned = (IDictionary)events.SelectMany(e => e.Cast<IDictionary>()).First(e => "AmfMethodCall".Equals(e["EventType"]))["Parameters"];
			// The cleaned dictionary refers to itself and its array holds itself, so cycles are
			// copied as cycles.
			Assert.Same(cleaned, cleaned["self"]);
			Assert.Same(cleaned["array"], ((IList)cleaned["array"])[0]);
		}

		[Fact]
		public void DebugContextSkipsBadHeadersAndRecordSetCalls()
		{
			// A header that is not a map yields no debug events.
			Assert.Empty(Debug(Context(null, "a.b"), "not a map"));
			Hashtable header = new Hashtable { { "m_debug", true }, { "amf", true } };
			// Calls to PageableRecordSet.getRecords get no debug events unless the header sets
			// recordset.
			Assert.Empty(Debug(Context(null, "PageableRecordSet.getRecords"), header));
			header["recordset"] = true;
			Assert.NotEmpty(Debug(Context(null, "PageableRecordSet.getRecords"), header));
		}

		[Fact]
		public void RecordSetRenamesDuplicateTables()
		{
			DataSet set = new DataSet();
			// The second argument is the table namespace, which is what lets one DataSet hold
			// three tables all named T.
			set.Tables.Add(new DataTable("T", "first"));
			set.Tables.Add(new DataTable("T", "second"));
			// a DataSet refuses an empty table name, so only duplicates can reach the renaming
			set.Tables.Add(new DataTable("T", "third"));
			Hashtable tables = RecordSet.SerializeDataSet(set);
			// The first T keeps its name, and the later duplicates become Table0 and Table1.
			Assert.Equal(new[] { "T", "Table0", "Table1" }, tables.Keys.Cast<string>().OrderBy(k => k));
		}

		[Theory]
		[InlineData("FRD100-000000-000000-0000")]
		[InlineData("FRD100000000000000000000")]
		[InlineData("FRD100-0A0000-000000-000")]
		[InlineData("XXD100-000000-000000-000")]
		[InlineData("FRD100-123456-789012-345")]
		public void DecoderRefusesMalformedKeys(string key)
		{
			// parse returns false for each of these keys rather than throwing.
			Assert.False(new FR1Decoder().parse(key));
		}

		private static Flash Bind(object source)
		{
			// Each bind gets a new HttpContext.Current for the local root, with its output sent to
			// TextWriter.Null.
			HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
			Flash flash = new Flash();
			flash.DataSource = source;
			flash.DataBind();
			return flash;
		}

		[Fact]
		public void FlashBindsTablesViewsAndLists()
		{
			DataTable table = new DataTable("T");
			table.Columns.Add("A");
			Assert.Equal("RecordSet", ((ASObject)Bind(table).Result).ASType);
			Assert.Equal("RecordSet", ((ASObject)Bind(new DataView(table)).Result).ASType);
			// An array of several items binds as an ArrayList, but an array of one item binds as
			// that item.
			Assert.Equal(new ArrayList { "x", "y" }, Bind(new[] { "x", "y" }).Result);
			Assert.Equal("x", Bind(new[] { "x" }).Result);

			Flash twice = Bind(table);
			// A second DataBind turns Result into a list of two entries.
			twice.DataBind();
			Assert.Equal(2, ((IList)twice.Result).Count);

			// A null source, and a value that is neither a table, a view nor a list, each throw
			// with these messages.
			Assert.Equal("No DataSource Set", Assert.Throws<ApplicationException>(() => Bind(null)).Message);
			Assert.Equal("Not Bindable", Assert.Throws<ApplicationException>(() => Bind(5)).Message);
		}
	}
}
