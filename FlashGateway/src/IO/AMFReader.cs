using System;
using System.IO;
using System.Collections;
using System.Resources;
using System.Threading;
using System.Text;

namespace FlashGateway.IO
{
	/// <summary>
	/// This class is used to read an AMF encoded stream into a .NET runtime object. Currently
	///	RecordSet and some other types are not handled.
	/// </summary>
	public class AMFReader : System.IO.BinaryReader
	{
		
		/// <summary>
		/// Constructs the AMFReader using the provided byte stream.
		/// </summary>
		/// <param name="s"></param>
		public AMFReader(System.IO.Stream s) : base(s)
		{
		}

		/// <summary>
		/// Reads an AMF encoded object from the stream.
		/// </summary>
		/// <returns></returns>
		public object ReadObject() {
			int type = BaseStream.ReadByte();

			return ReadObjectValue(type);
		}

		private object ReadObjectValue(int type) {
			object value=null;
			ResourceManager resManager =
							 new ResourceManager("FlashGateway",
							 this.GetType().Assembly);
			// The type marker is the AMF0 type byte; null and undefined both map to null. A typed
			// object is read like a plain object and keeps its type name in ASType.
			switch (type) {
				case DataConstants.kNumberType:
					value = ReadDouble();
					break;
				case DataConstants.kBooleanType:
					value = ReadBoolean();
					break;
				case DataConstants.kStringType:
					value = ReadString();
					break;
				case DataConstants.kNullType:
					value = null;
					break;
				case DataConstants.kUndefinedType:
					value = null;
					break;
				case DataConstants.kLongStringType:
					value = ReadLongString();
					break;
				case DataConstants.kStrictArrayType:
					value = ReadArrayValue();
					break;
				case DataConstants.kECMAArrayType:
					value = ReadECMAArrayValue();
					break;
				case DataConstants.kObjectType:
					value = ReadObjectValue();
					break;
				case DataConstants.kDateType:
					value = ReadDateValue();
					break;
				case DataConstants.kTypedObjectType:
					string asType = ReadString();
					ASObject aso = ReadObjectValue();
					aso.ASType = asType;
					value = aso;
					break;
				case DataConstants.kXMLObjectType:
					value = ReadDocumentValue();
					break;
				case DataConstants.kUnsupportedType:
					throw new ApplicationException(resManager.GetString("UnsupportedType", Thread.CurrentThread.CurrentUICulture));
				case DataConstants.kObjectEndType:
					throw new ApplicationException(resManager.GetString("UnexpectedEnd", Thread.CurrentThread.CurrentUICulture));
				case DataConstants.kRecordsetType:
					throw new ApplicationException(resManager.GetString("RecordsetDisallowed", Thread.CurrentThread.CurrentUICulture));
				default:
					throw new ApplicationException(string.Format(resManager.GetString("UnknownType", Thread.CurrentThread.CurrentUICulture), type));
			}
			return value;
		}

		/// <summary>
		/// Reads the next unsigned short value from the stream.
		/// </summary>
		/// <returns>The value of the next unsigned short in the byte stream</returns>
		public int ReadUnsignedShort() {
			int first = BaseStream.ReadByte();
			int second = BaseStream.ReadByte();
			// Big-endian, as in AMF. Past the end ReadByte gives -1 and the masks turn that into
			// 0xFF instead of an error.
			return ((first & 0xFF) << 8) | (second & 0xFF);
		}

		/// <summary>
		/// Reads the next 16 bit integer value from the stream.
		/// </summary>
		/// <returns>The value of the next 16 bit integer in the byte stream</returns>
		public int ReadInt16() {
			int first = BaseStream.ReadByte();
			int second = BaseStream.ReadByte();

			// No masking here, so 0xFF 0xFF gives 65535 rather than -1.
			return (first << 8) + second;
		}

		/// <summary>
		/// Reads the next 32 bit integer value from the stream.
		/// </summary>
		/// <returns>The value of the next 32 bit integer in the byte stream</returns>
		public int ReadInt32() {
			int first = BaseStream.ReadByte();
			int second = BaseStream.ReadByte();
			int third = BaseStream.ReadByte();
			int fourth = BaseStream.ReadByte();
			return ((first & 0xFF) << 24) | ((second & 0xFF) << 16) | ((third & 0xFF) << 8) | (fourth & 0xFF);
		}

		/// <summary>
		/// Reads the next 64 bit long value from the stream.
		/// </summary>
		/// <returns>The value of the next 64 bit long value in the byte stream</returns>
		public long ReadInt64() {
			// The low word is masked so that its sign does not subtract from the high word.
			return (((long)ReadInt32()) << 32) + (ReadInt32() & 0xFFFFFFFFL);
		}

		/// <summary>
		/// Reads the next 64 bit double value from the stream.
		/// </summary>
		/// <returns>The value of the next 64 bit double value in the byte stream</returns>
		public double ReadDouble() {
			return BitConverter.Int64BitsToDouble(ReadInt64());
		}

		/// <summary>
		/// Reads the next boolean value from the stream.
		/// </summary>
		/// <returns>The value of the next boolean value in the byte stream</returns>
		public bool ReadBoolean() {
			int first = BaseStream.ReadByte();
			if (first < 0) throw new EndOfStreamException();
			return first != 0;
		}

		/// <summary>
		/// Reads the next AMF string from the stream.
		/// </summary>
		/// <returns>The value of the next string in the byte stream</returns>
		public string ReadString() {
			int utflen = ReadUnsignedShort();
			return readBytesAsUTFString(utflen);
		}

		/// <summary>
		/// Reads the next AMF long string from the stream (a string of length > 65535).
		/// </summary>
		/// <returns>The value of the next long string in the byte stream</returns>
		public string ReadLongString() {
			int utflen = ReadInt32();
			return readBytesAsUTFString(utflen);
		}

		private byte[] readBytesFromStream(int length) {
			if (length < 0)
				throw new ApplicationException("UTFDataFormatException");
			MemoryStream ms = new MemoryStream();
			// Reading in chunks of at most 8192 bytes means a forged huge length fails at end of
			// stream instead of allocating it all up front.
			byte[] buffer = new byte[Math.Min(length, 8192)];
			int remaining = length;
			while (remaining > 0) {
				int n = BaseStream.Read(buffer, 0, Math.Min(remaining, buffer.Length));
				if (n <= 0)
					throw new EndOfStreamException();
				ms.Write(buffer, 0, n);
				remaining -= n;
			}
			return ms.ToArray();
		}

		private string readBytesAsUTFString(int utflen) {

			int c, char2, char3;

			// utflen indicated the number of bytes total in the string but doesn't indicate chars
			// we read all the bytes, then loop through them converting to unicode.
			int count = 0;
			byte[] bytearr = readBytesFromStream(utflen);
			StringBuilder sb = new StringBuilder(utflen);

			// A modified UTF-8 decode of one to three byte sequences. Four-byte sequences are
			// rejected, so characters outside the BMP cannot be decoded. For example, C3 A9 gives
			// é.
			while (count < utflen) {
				c = bytearr[count] & 0xff;
				switch (c >> 4) {
					case 0:
					case 1:
					case 2:
					case 3:
					case 4:
					case 5:
					case 6:
					case 7:
						/* 0xxxxxxx*/
						count++;
						sb.Append((char)c);
						break;
					case 12:
					case 13:
						count += 2;
						if (count > utflen)
							throw new ApplicationException("UTFDataFormatException");
						char2 = bytearr[count - 1];
						if ((char2 & 0xC0) != 0x80)
							throw new ApplicationException("UTFDataFormatException");
						sb.Append((char)(((c & 0x1F) << 6) |
							(char2 & 0x3F)));
						break;
					case 14:
						count += 3;
						if (count > utflen)
							throw new ApplicationException("UTFDataFormatException");
						char2 = bytearr[count - 2];
						char3 = bytearr[count - 1];
						if (((char2 & 0xC0) != 0x80) || ((char3 & 0xC0) != 0x80))
							throw new ApplicationException("UTFDataFormatException");
						sb.Append((char)(((c & 0x0F) << 12) |
							((char2 & 0x3F) << 6) | ((char3 & 0x3F) << 0)));
						break;
					default:
						/* 10xxxxxx, 1111xxxx */
						throw new ApplicationException("UTFDataFormatException");
				}
			}
			// The number of chars produced may be less than utflen
			return sb.ToString();
		}


		private object ReadArrayValue() {
			int count = ReadInt32();
			if (count < 0)
				throw new ApplicationException("UTFDataFormatException");
			ArrayList ret = new ArrayList();
			for (int i=0;i<count;i++) {
				int type = BaseStream.ReadByte();
				ret.Add(ReadObjectValue(type));
			}
			return ret;
		}

		/// <summary>
		/// Reads and ECMAArray type from the stream.
		/// </summary>
		/// <returns>The ECMAArray in the stream converted to a Hashtable</returns>
		public Hashtable ReadECMAArrayValue() {
			int length = ReadInt32();
			Hashtable ht;
			if (length < 0)
				throw new ApplicationException("UTFDataFormatException");
			ht = new Hashtable();
			int type=999;
			// The 9 that ends the array follows an empty name. The declared length is checked only
			// for sign and is not used otherwise, and a repeated name makes Hashtable.Add throw.
			while (type != DataConstants.kObjectEndType) {
				string name = ReadString();
				type = BaseStream.ReadByte();
				if (type != DataConstants.kObjectEndType) {
					object value = ReadObjectValue(type);
					ht.Add(name,value);
				}
			}
			return ht;
		}

		private DateTime ReadDateValue() {
			double date = ReadDouble();
			long ticks = (long) date;
			DateTime d = new DateTime(1970, 1, 1);
			DateTime result = d.AddMilliseconds(ticks);
			// The time-zone offset must still be consumed to stay aligned with the stream, but the
			// date is kept as UTC milliseconds since 1970.
			int tz = ReadInt16() / 60;
			return result;
		}

		/// <summary>
		/// Reads an object from the stream.
		/// </summary>
		/// <returns>an ASObject representing an Actionscript object type</returns>
		public ASObject ReadObjectValue() {
			ASObject result = new ASObject();
			string propertyName = ReadString();

			// The end marker 9 follows an empty property name, which is read before the type byte
			// is checked.
			for (int type = BaseStream.ReadByte();
					type != DataConstants.kObjectEndType; type = BaseStream.ReadByte()) {

				result.Add(propertyName, ReadObjectValue(type));
				propertyName = ReadString();
			}
			return result;
		}

		/// <summary>
		/// Reads an XML Document object from the stream.
		/// </summary>
		/// <returns>an XMLDocument of the AMF XMLDocument</returns>
		public object ReadDocumentValue() {
			string s = ReadLongString();
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			// A null resolver keeps LoadXml from fetching external entities or DTDs.
			doc.XmlResolver = null;
			doc.LoadXml(s);
			return doc;
		}
	}

	/// <summary>
	/// This is essentially a Hashtable that represents an ActionScript Object. The difference is that when 
	/// an ASObject is returned into AMF encoded data, the custom type name is sent along as much as the properties
	/// of the object.
	/// </summary>
	public class ASObject : Hashtable {
		
		private string m_astype = null;

		/// <summary>
		/// Gets and sets the type of object
		/// </summary>
		public string ASType {
			get {return m_astype;}
			set {m_astype = value;}
		}
	}

	/// <summary>
	/// An error in the shape the client expects, with inner exceptions nested under rootcause.
	/// </summary>
	public class ErrorObject : ASObject {
		public ErrorObject(System.Exception e) {
			this.Add("level","error");
			this.Add("details",(e==null ? "" : e.StackTrace));
			this.Add("description", (e==null ? "" : e.Message));
			this.Add("code","SERVER.PROCESSING");
			this.Add("type",(e==null ? "" : e.GetType().FullName));
			if (e!=null && e.InnerException!=null)
				this.Add("rootcause", new ErrorObject(e.InnerException));
		}
	}
}
