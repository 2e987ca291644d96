/*
 * Checks the gateway's AMF encoding in memory, with no web site. Hand-built byte sequences are fed
 * to AMFReader, values are written by AMFWriter and read back, and whole messages pass through
 * MessageSerializer and MessageDeserializer. Bytes builds the raw input and Read decodes one value
 * from it. RoundTrip pairs the writer and the reader over one stream, so each writer test also
 * depends on the reader.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using FlashGateway.Action;
using FlashGateway.IO;
using Xunit;

namespace FlashGateway.Tests
{
	/// <summary>
	/// Written by WriterSendsObjectsMapsListsAndErrors, which expects its full CLR type name as the
	/// ASType and both public fields, with these starting values, as members.
	/// </summary>
	[XmlType]
	public class Point
	{
		public double X = 1;
		public string Label = "p";
	}

	public class AmfTests
	{
		/// <summary>AMF bytes: an int is a byte, a string its 16-bit length and its ASCII bytes.</summary>
		private static byte[] Bytes(params object[] parts)
		{
			MemoryStream ms = new MemoryStream();
			foreach (object part in parts)
			{
				// An int part becomes a single byte, so raw payload bytes such as 0x3F or 0xC3 are
				// passed as ints.
				if (part is int) ms.WriteByte((byte)(int)part);
				else
				{
					// A string part becomes a big-endian 16-bit length and then its bytes. So "hi"
					// gives 0, 2, 'h', 'i', and "" gives 0, 0, which together with a following 9
					// forms the end marker of an object or mixed array.
					byte[] s = Encoding.ASCII.GetBytes((string)part);
					ms.WriteByte((byte)(s.Length >> 8));
					ms.WriteByte((byte)s.Length);
					ms.Write(s, 0, s.Length);
				}
			}
			return ms.ToArray();
		}

		private static object Read(params object[] parts)
		{
			return new AMFReader(new MemoryStream(Bytes(parts))).ReadObject();
		}

		private static object RoundTrip(object value)
		{
			MemoryStream ms = new MemoryStream();
			new AMFWriter(ms).WriteObject(value);
			// Rewinds so the reader starts at the first byte the writer put down.
			ms.Position = 0;
			return new AMFReader(ms).ReadObject();
		}

		[Fact]
		public void MessageKeepsHeadersBodiesAndValues()
		{
			ActionMessage message = new ActionMessage(3);
			message.AddHeader(new MessageHeader("Credentials", true, "secret"));
			ASObject anonymous = new ASObject();
			anonymous["name"] = "x";
			message.AddBody(new MessageBody("svc.one", "/1", new ArrayList { "text", 2.5, true, null }));
			message.AddBody(new MessageBody("svc.two", "/2", anonymous));

			// The message goes through the same serializer that the gateway tests post with, then
			// back through MessageDeserializer.
			ActionMessage read = new MessageDeserializer(new MemoryStream(Site.Amf(message))).readMessage();

			Assert.Equal(3, read.Version);
			Assert.Equal("Credentials", read.GetHeader(0).Name);
			Assert.True(read.GetHeader(0).MustUnderstand);
			Assert.Equal("secret", read.GetHeader(0).Data);
			Assert.Equal(new[] { "svc.one", "svc.two" }, read.GetBodies().Cast<MessageBody>().Select(b => b.TargetURI));
			Assert.Equal(new[] { "/1", "/2" }, read.GetBodies().Cast<MessageBody>().Select(b => b.ResponseURI));
			// Body data comes back as an ArrayList in the same order, with the null kept as an
			// element.
			Assert.Equal(new ArrayList { "text", 2.5, true, null }, read.GetBody(0).Data);
			ASObject obj = (ASObject)read.GetBody(1).Data;
			// An object written with no class name reads back with a null ASType.
			Assert.Null(obj.ASType);
			Assert.Equal("x", obj["name"]);
		}

		[Fact]
		public void ReaderReadsEachTypeByte()
		{
			// Type 0 is followed by the eight big-endian bytes of a double.
			Assert.Equal(1.5, Read(0, 0x3F, 0xF8, 0, 0, 0, 0, 0, 0));
			Assert.Equal(true, Read(1, 1));
			Assert.Equal("hi", Read(2, "hi"));
			// Types 5 and 6 carry no payload, and both read as null.
			Assert.Null(Read(5));
			Assert.Null(Read(6));
			// Types 12, 10 and 8 take a 32-bit big-endian count: 3 characters of a long string, 2
			// elements of a strict array and 1 entry of a mixed array.
			Assert.Equal("abc", Read(12, 0, 0, 0, 3, 0x61, 0x62, 0x63));
			Assert.Equal(new ArrayList { true, "a" }, Read(10, 0, 0, 0, 2, 1, 1, 2, "a"));
			// The mixed array's entries are key and value pairs, ended by an empty key and type
			// byte 9. It reads as a Hashtable holding only the k entry.
			Hashtable mixed = (Hashtable)Read(8, 0, 0, 0, 1, "k", 2, "v", "", 9);
			Assert.Equal("v", mixed["k"]);
			Assert.Single(mixed);
			ASObject plain = (ASObject)Read(3, "k", 1, 0, "", 9);
			Assert.Null(plain.ASType);
			Assert.Equal(false, plain["k"]);
			// Type 16 carries a class name before its members. A member read as null is still kept
			// as a key.
			ASObject typed = (ASObject)Read(16, "Point", "k", 5, "", 9);
			Assert.Equal("Point", typed.ASType);
			Assert.True(typed.ContainsKey("k"));
			// A date is a double of milliseconds followed by two more bytes; these bytes read as
			// one day after the start of 1970.
			Assert.Equal(new DateTime(1970, 1, 2), Read(11, 0x41, 0x94, 0x99, 0x70, 0, 0, 0, 0, 0, 0));
			Assert.Equal("a", ((XmlDocument)Read(15, 0, 0, 0, 4, 0x3C, 0x61, 0x2F, 0x3E)).DocumentElement.Name);
			// String bytes are decoded as UTF-8, so these five bytes give two characters.
			Assert.Equal("\u00e9\u20ac", Read(2, 0, 5, 0xC3, 0xA9, 0xE2, 0x82, 0xAC));
		}

		[Theory]
		[InlineData(13, "UnsupportedType")]
		[InlineData(9, "UnexpectedEnd")]
		[InlineData(14, "RecordsetDisallowed")]
		[InlineData(99, "UnknownType")]
		public void ReaderRefusesTypeBytes(int type, string text)
		{
			// Each refused type byte raises an ApplicationException whose message is the gateway's
			// resource text for that case, formatted with the byte.
			Assert.Equal(Site.Text(text, type), Assert.Throws<ApplicationException>(() => Read(type)).Message);
		}

		[Fact]
		public void ReaderRefusesBadUtf8AndShortStrings()
		{
			// A lone 0x80 is not valid UTF-8 and is reported by message. A declared length of 5
			// with only one byte left ends the stream instead.
			Assert.Equal("UTFDataFormatException", Assert.Throws<ApplicationException>(() => Read(2, 0, 1, 0x80)).Message);
			Assert.Throws<EndOfStreamException>(() => Read(2, 0, 5, 0x61));
		}

		[Fact]
		public void WriterSendsNumbersTextAndDatesAsTheirAmfTypes()
		{
			// Every CLR numeric type, decimal included, reads back as a double of the same value.
			foreach (object number in new object[] { (byte)1, (short)2, 3, 4L, 5f, 6.5, 7.25m })
				Assert.Equal(Convert.ToDouble(number), RoundTrip(number));
			Assert.Equal("c", RoundTrip('c'));
			Assert.Equal("\u00e9\u20ac", RoundTrip("\u00e9\u20ac"));
			DateTime date = new DateTime(2001, 2, 3, 4, 5, 6, 7);
			Assert.Equal(date, RoundTrip(date));
			// DBNull is written as null.
			Assert.Null(RoundTrip(DBNull.Value));
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<a><b/></a>");
			// The read document's OuterXml writes the empty element as <b />, so the expected text
			// differs from the input.
			Assert.Equal("<a><b /></a>", ((XmlDocument)RoundTrip(doc)).DocumentElement.OuterXml);
		}

		[Fact]
		public void WriterSendsTablesAsRecordSets()
		{
			DataTable table = new DataTable("People");
			table.Columns.Add("Name");
			table.Rows.Add("Ann");
			// A DataTable is written as an object of class RecordSet whose serverInfo holds the
			// column names and the rows as nested lists.
			ASObject rs = (ASObject)RoundTrip(table);
			Assert.Equal("RecordSet", rs.ASType);
			ASObject info = (ASObject)rs["serverInfo"];
			Assert.Equal(new ArrayList { "Name" }, info["columnNames"]);
			Assert.Equal(new ArrayList { new ArrayList { "Ann" } }, info["initialData"]);

			DataSet set = new DataSet();
			set.Tables.Add(table);
			// A DataSet becomes a Hashtable of RecordSets keyed by table name.
			Hashtable tables = (Hashtable)RoundTrip(set);
			Assert.Equal("RecordSet", ((ASObject)tables["People"]).ASType);
		}

		[Fact]
		public void WriterSendsObjectsMapsListsAndErrors()
		{
			ASObject typed = new ASObject();
			typed.ASType = "Shape";
			typed["sides"] = 3;
			ASObject read = (ASObject)RoundTrip(typed);
			Assert.Equal("Shape", read.ASType);
			// The int member comes back as 3.0 because numbers are read as doubles.
			Assert.Equal(3.0, read["sides"]);

			Hashtable map = new Hashtable { { "k", "v" } };
			object readMap = RoundTrip(map);
			// A Hashtable stays a Hashtable rather than becoming an ASObject.
			Assert.IsType<Hashtable>(readMap);
			Assert.Equal("v", ((Hashtable)readMap)["k"]);

			// A Queue is sent as an array and read back as an ArrayList in dequeue order.
			Assert.Equal(new ArrayList { "a", "b" }, RoundTrip(new Queue(new[] { "a", "b" })));

			// An exception becomes an object holding its message as description and its full type
			// name as type. Its inner exception, converted the same way, becomes rootcause.
			ASObject error = (ASObject)RoundTrip(new ApplicationException("outer", new InvalidOperationException("inner")));
			Assert.Equal("outer", error["description"]);
			Assert.Equal("System.ApplicationException", error["type"]);
			Assert.Equal("inner", ((ASObject)error["rootcause"])["description"]);

			ASObject point = (ASObject)RoundTrip(new Point());
			Assert.Equal(typeof(Point).FullName, point.ASType);
			Assert.Equal(1.0, point["X"]);
			Assert.Equal("p", point["Label"]);
		}
	}
}
