using System;
using System.Collections;
using System.Data;
using System.Resources;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.IO;
using System.Reflection;

using FlashGateway.Controller;

namespace FlashGateway.IO
{
	/// <summary>
	/// An AMF-aware Writer to serialize objects into an AMF format.
	/// NOTE: all ushorts are stored in Big Endian byte order.  In other
	/// words, the most significant byte is stored first.
	/// </summary>
	public class AMFWriter : BinaryWriter
	{
		/// <summary>
		/// Three bytes closing every object and ECMA array: a zero-length key (two zero bytes)
		/// followed by the object-end type marker.
		/// </summary>
		private static byte[] ObjectEndMarker = new byte[] {0x0, 0x0, (byte)DataConstants.kObjectEndType};
		/// <summary>
		/// Construct an AMFWriter to write to the specified writer and write strings
		/// in the specified encoding.
		/// </summary>
		public AMFWriter(Stream s) : base(s, Encoding.BigEndianUnicode)
		{
		}

		/// <summary>
		/// Base Method to write a generic object.  Checks for supported types
		/// and then delegates to other more appropriate, strongly-typed
		/// methods.  A null reference is written as null; an unsupported
		/// object type is logged and written as the unsupported type.
		/// </summary>
		/// <param name="obj"></param>
		public void WriteObject(Object obj)
		{
			// Check resource bundle for exception text
			ResourceManager resourceManager = new ResourceManager(
				"FlashGateway",
				this.GetType().Assembly);

			// NOTE: The Object Writing Syntax goes through a pretty logical set of steps, which are ordered by proximity

			// 1) IS IT EVEN AN OBJECT??
			if (obj != null)
			{
				// 2) IS IT AN ARRAY???
				if (obj is Object[])
					WriteObjectArray((Object[]) obj);

				#region // 3) Check the PRIMITIVES First cuz they're easy!
				else if (obj is Boolean)
				{
					// Boolean is one type byte then one value byte, 1 for true and 0 for false.
					BaseStream.WriteByte(DataConstants.kBooleanType);
					WriteBoolean((Boolean) obj);
				}
				else if (obj is sbyte || obj is short || obj is int || obj is long || obj is byte || obj is ushort || obj is uint || obj is ulong || obj is float|| obj is double)
				{
					// Every integral and floating type is widened to a double and sent as its 8
					// raw IEEE bits, most significant byte first; 64-bit values beyond 2^53 lose
					// precision.
					BaseStream.WriteByte(DataConstants.kNumberType);
					Double d = Convert.ToDouble(obj);
					Int64 l = BitConverter.DoubleToInt64Bits(d);
					WriteLong(l);
				}
				else if (obj is decimal)
				{
					// The type marker is written before conversion, so if the conversion throws,
					// the unsupported marker follows it and the stream carries both bytes for this
					// value.
					BaseStream.WriteByte(DataConstants.kNumberType);
					Decimal dec = (Decimal) obj;
					try
					{
						Double d = Decimal.ToDouble(dec);
						Int64 l = BitConverter.DoubleToInt64Bits(d);
						WriteLong(l);
					}
					catch (OverflowException)
					{
						// The message joins two resource strings: the unserializable-type text
						// with the type name, then the downcast text with the decimal value.
						GatewayController.Log.LogError (
							String.Format(
							resourceManager.GetString(
							"UnserializableType",
							Thread.CurrentThread.CurrentUICulture),
							obj.GetType().FullName) +
							String.Format(
							resourceManager.GetString(
							"DowncastFailed",
							Thread.CurrentThread.CurrentUICulture),
							dec),
							null);
						BaseStream.WriteByte(DataConstants.kUnsupportedType);
					}
				}
				#endregion

				#region  // 4) Stray cases for TEXT stuff
				else if (obj is Char)
				{
					// A char is sent as a one-character string with a 16-bit length prefix.
					BaseStream.WriteByte(DataConstants.kStringType);
					WriteUTF(((Char) obj).ToString());
				}
				else if (obj is String)
				{
					BaseStream.WriteByte(DataConstants.kStringType);
					// Calls the Write(String) override below, so strings get the 16-bit
					// length-prefixed form rather than BinaryWriter's own prefix and encoding.
					Write((String) obj);
				}
				#endregion

				#region // 5) Check Remaining Non-ASObjects as special types (but could be serialized as ASObjects)
				else if (obj is DateTime)
                    WriteDateTime((DateTime)obj);
                             
				else if (obj is DataSet)
					WriteDictionaryAsECMAArray(RecordSet.SerializeDataSet((DataSet) obj));

				else if (obj is DataTable)
					WriteASObject(RecordSet.SerializeDataTable((DataTable) obj));
				
				else if (obj is XmlDocument)
					WriteDocument((XmlDocument) obj);
				#endregion

				#region // 6) Check for a standard ASObject {all else depend on it}
				// Otherwise we will get weird errors on object deserialization
				else if (obj is ASObject)
				{
					// This allows the caller to override normal XmlSerializer behavior
					// and specify a type name, maintains any additional data
					// then Write as a normal ASObject
					ASObject data = (ASObject) obj;
					// A null ASType is written as an anonymous object; a non-null one is written
					// as a typed object carrying that name.
					WriteASObject(data);
				}
				#endregion
				
				#region // 7) Dictionaries as ECMAArrays

				else if (obj is IDictionary)
					WriteDictionaryAsECMAArray((IDictionary) obj);

				#endregion

				#region // 8) Collections as Objects

				else if (obj is ICollection)
					WriteObjectArray(((ICollection) obj));

				#endregion

				#region // 9) Wrap-up cleanup (exceptions and database nulls)

				else if (obj is Exception)
					WriteASObject(
						new ErrorObject((Exception) obj)
						);

				else if (obj is DBNull)
					WriteNull();

				#endregion
				
				#region // Strong-Typed Objects = final set of items to write 

				else
				{

					// Fallback for any other type: only classes marked with SoapType or XmlType
					// are sent, as typed objects named by their full type name.
					Type t = obj.GetType();

					// We don't write as a Strongly Typed Object unless it is explicitly specified as
					//		soap parsable, in which case we don't use properties, but instance variables
					//		instead
					
					Object[] customSoapAttribs = t.GetCustomAttributes(
						typeof(SoapTypeAttribute), false
						);

					Object[] customXmlAttribs =	t.GetCustomAttributes(
						typeof(XmlTypeAttribute), false
						);
					
					
					if ((customSoapAttribs != null && customSoapAttribs.Length > 0) || (customXmlAttribs != null && customXmlAttribs.Length > 0))
					{
						ASObject strongType = new ASObject();
						strongType.ASType = t.FullName;

						// Load the variables and stuff them in the Object
						FieldInfo[] m = obj.GetType().GetFields(
							BindingFlags.Instance | 
							BindingFlags.Public
							);
						
						// Only public instance fields are copied; properties are never read here.
						if (m != null)
						{
							for (int i = 0; i < m.Length; i++)
							{
								FieldInfo fi = m[i];
								String name = fi.Name;
								strongType.Add(name, fi.GetValue(obj));
							}
						}
						
						// Move along...
						WriteASObject(strongType);

					}
					else // Not Serializable or Not Supported
					{
						// Types without either attribute are logged and sent as the unsupported
						// marker, with no payload after it.
						GatewayController.Log.LogError(						
							String.Format(
							resourceManager.GetString("UnserializableType", Thread.CurrentThread.CurrentUICulture),
							obj.GetType().FullName), 
							null);
						BaseStream.WriteByte(DataConstants.kUnsupportedType);
					}
				}

				#endregion
			}
			else
			{
				WriteNull();
			}
		}

		public void WriteBoolean(bool b) 
		{
			BaseStream.WriteByte((byte)(b?1:0));
		}

		/// <summary>
		/// Writes the low 16 bits of n, high byte first; higher bits are dropped, so 70000
		/// (0x11170) is sent as 0x1170.
		/// </summary>
		public void WriteShort(int n)
		{
			Write((byte)((n >> 8) & 0xff));
			Write((byte)((n) & 0xff));
		}

		/// <summary>
		/// Big-endian 32-bit write; for example 258 becomes 00 00 01 02.
		/// </summary>
		public void WriteInt32(int n)
		{
			Write((byte)((n >> 24) & 0xff));
			Write((byte)((n >> 16) & 0xff));
			Write((byte)((n >> 8) & 0xff));
			Write((byte)(n & 0xff));
		}

		public void WriteLong(Int64 l)
		{
			Write((byte)((l >> 56) & 0xff));
			Write((byte)((l >> 48) & 0xff));
			Write((byte)((l >> 40) & 0xff));
			Write((byte)((l >> 32) & 0xff));
			Write((byte)((l >> 24) & 0xff));
			Write((byte)((l >> 16) & 0xff));
			Write((byte)((l >> 8) & 0xff));
			Write((byte)(l & 0xff));
		}

		public void Write(String str) 
		{
			WriteUTF(str);
		}

		/// <summary>
		/// Modified UTF-8 with a 16-bit byte-count prefix. Char 0 takes two bytes (C0 80) rather
		/// than one. Each UTF-16 surrogate is encoded alone in three bytes. Counts above 65535 wrap
		/// the prefix while all bytes are still written, so the length no longer matches.
		/// </summary>
		public void WriteUTF(String str) 
		{
			int length = str.Length;
			uint utfLength = 0;
			char [] data = str.ToCharArray(0, length);
			int c;
			int count = 0;
			
			for (int i = 0; i < length; i++) 
			{
				c = data[i];
				// Both loops must classify characters identically, or count runs past or short of
				// the buffer sized from utfLength.
				if ((c >= 0x0001) && (c <= 0x007F)) 
					utfLength++;
				else if (c > 0x07FF) 
					utfLength += 3;
				else
					utfLength += 2;
			}

			// Two extra bytes hold the length; for example "é" gives utfLength 2 and the buffer C3
			// A9 preceded by 00 02.
			byte[] writeBuffer = new byte[utfLength + 2];
			writeBuffer[count++] = (byte)((utfLength >> 8) & 0xFF);
			writeBuffer[count++] = (byte)((utfLength >> 0) & 0xFF);
			
			for (int i = 0; i < length; i++) 
			{
				c = data[i];
				if ((c >= 0x0001) && (c <= 0x007F)) 
				{
					writeBuffer[count++] = (byte) c;
				} 
				else if (c > 0x07FF) 
				{
					writeBuffer[count++] = (byte) (0xE0 | ((c >> 12) & 0x0F));
					writeBuffer[count++] = (byte) (0x80 | ((c >>  6) & 0x3F));
					writeBuffer[count++] = (byte) (0x80 | ((c >>  0) & 0x3F));
				} 
				else 
				{
					writeBuffer[count++] = (byte) (0xC0 | ((c >>  6) & 0x1F));
					writeBuffer[count++] = (byte) (0x80 | ((c >>  0) & 0x3F));
				}
			}
			BaseStream.Write(writeBuffer, 0, writeBuffer.Length);
		}

		/// <summary>
		/// Same encoding as WriteUTF but with a 32-bit length prefix, used for XML text that may
		/// exceed 65535 bytes.
		/// </summary>
		public void WriteLongUTF(String str) 
		{
			int length = str.Length;
			uint utfLength = 0;
			char [] data = str.ToCharArray(0, length);
			int c;
			int count = 0;
			
			for (int i = 0; i < length; i++) 
			{
				c = data[i];
				if ((c >= 0x0001) && (c <= 0x007F)) 
					utfLength++;
				else if (c > 0x07FF) 
					utfLength += 3;
				else
					utfLength += 2;
			}

			byte[] writeBuffer = new byte[utfLength + 4];
			writeBuffer[count++] = (byte)((utfLength >> 24) & 0xFF);
			writeBuffer[count++] = (byte)((utfLength >> 16) & 0xFF);
			writeBuffer[count++] = (byte)((utfLength >> 8) & 0xFF);
			writeBuffer[count++] = (byte)((utfLength >> 0) & 0xFF);
			
			for (int i = 0; i < length; i++) 
			{
				c = data[i];
				if ((c >= 0x0001) && (c <= 0x007F)) 
				{
					writeBuffer[count++] = (byte) c;
				} 
				else if (c > 0x07FF) 
				{
					writeBuffer[count++] = (byte) (0xE0 | ((c >> 12) & 0x0F));
					writeBuffer[count++] = (byte) (0x80 | ((c >>  6) & 0x3F));
					writeBuffer[count++] = (byte) (0x80 | ((c >>  0) & 0x3F));
				} 
				else 
				{
					writeBuffer[count++] = (byte) (0xC0 | ((c >>  6) & 0x1F));
					writeBuffer[count++] = (byte) (0x80 | ((c >>  0) & 0x3F));
				}
			}
			BaseStream.Write(writeBuffer, 0, writeBuffer.Length);
		}

		/// <summary>
		/// Dates are a type byte, a double of whole milliseconds since 1970-01-01, then a 16-bit
		/// zone offset.
		/// </summary>
		public void WriteDateTime(DateTime d) 
		{
			// marker
			BaseStream.WriteByte(DataConstants.kDateType);

			// Date as ms since epoch (represent as a "number")
			DateTime epochDate = new DateTime(1970, 1, 1);
			// The epoch has unspecified kind and the input's kind is ignored, so the value is
			// relative to whatever clock d was taken on.
			TimeSpan ts = d.Subtract(epochDate);
			Int64 dateTime = (Int64) ts.TotalMilliseconds;
			Int64 l = BitConverter.DoubleToInt64Bits((double) dateTime);
			WriteLong(l);

			// Local time zone offset in whole hours
			int z = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Today).Hours;
			WriteShort(z);
		}

		public void WriteObjectArray(Object[] obj)
		{
			if (obj == null) 
			{
				WriteNull();
			}
			else 
			{
				BaseStream.WriteByte(DataConstants.kStrictArrayType);
				WriteInt32(obj.Length);
				for (int i = 0; i < obj.Length; i++)
					WriteObject(obj[i]);
			}
		}

		public void WriteObjectArray(ICollection col) 
		{
			if (col == null)
			{
				WriteNull();
			}
			else 
			{
				BaseStream.WriteByte(DataConstants.kStrictArrayType);
				WriteInt32(col.Count);
				foreach (Object o in col)
					WriteObject(o);
			}
		}

		public void WriteDictionaryAsECMAArray(IDictionary d)
		{
			if (d == null) 
			{
				WriteNull();
			}
			else 
			{
				// The count field is always written as 0; the client reads key/value pairs until
				// the end marker instead.
				BaseStream.WriteByte(DataConstants.kECMAArrayType);
				WriteInt32(0);
				foreach (DictionaryEntry de in d)
				{
					// Keys are sent as their ToString text, so distinct keys with the same text
					// arrive as duplicates.
					WriteUTF(de.Key.ToString());
					WriteObject(de.Value);
				}
				WriteObjectEnd();
			}
		}

		/// <summary>
		/// Writes an XmlDocument as a Document AMF Object 
		/// </summary>
		/// <param name="doc">XmlDocument to be written.</param>
		public void WriteDocument(XmlDocument doc) 
		{
			if (doc != null) 
			{
				BaseStream.WriteByte(DataConstants.kXMLObjectType);
			
				// Only the root element's outer XML is sent; the declaration and nodes outside the
				// root are dropped. A document with no root element throws here.
				String asXml = doc.DocumentElement.OuterXml;
				WriteLongUTF(asXml);
			}
			else WriteNull();
		}

		/// <summary>
		/// Writes an ASObject.  Used for Typed objects and Arbitrary objects (Hashtable).
		/// </summary>
		/// <param name="o"></param>
		public void WriteASObject(ASObject o) 
		{
			if (o != null) 
			{
				if (o.ASType == null) 
				{
					BaseStream.WriteByte(DataConstants.kObjectType);
				}
				else 
				{
					BaseStream.WriteByte(DataConstants.kTypedObjectType);
					WriteUTF(o.ASType);
				}
				
				IDictionaryEnumerator iter = o.GetEnumerator();
				while (iter.MoveNext()) 
				{
					WriteUTF(iter.Key.ToString());
					WriteObject(iter.Value);
				}

				WriteObjectEnd();
			}
			else WriteNull();
		}

		public void WriteNull() 
		{
			BaseStream.WriteByte(DataConstants.kNullType);
		}

		/// <summary>
		/// Every object and ECMA array must be closed with this marker or the client misreads
		/// everything after it.
		/// </summary>
		private void WriteObjectEnd() 
		{
			BaseStream.Write(ObjectEndMarker, 0, ObjectEndMarker.Length);
		}


	}
}
