using System;
using System.IO;

using FlashGateway.Action;

namespace FlashGateway.IO
{
	/// <summary>
	///	Deserializes an input stream into an ActionMessage clasas
	/// </summary>
	/// <remarks>
	/// NOTE: all shorts and ints are stored in Big Endian
	/// byte order.  In other words, the most significant byte is stored first.
	/// </remarks>
	public class MessageDeserializer : AMFReader
	{
		public MessageDeserializer(Stream s) : base(s)
		{
		}
      
		/// <summary>
		/// Wire layout: version, header count, headers, body count, bodies, with every count an
		/// unsigned 16-bit value.
		/// </summary>
		public ActionMessage readMessage()
		{
			int version = ReadUnsignedShort();
			ActionMessage mesg = new ActionMessage(version);
			int hlen = ReadUnsignedShort();
			for (int i=0; i<hlen; i++)
			{
				mesg.AddHeader(readHeader());
			}

			int blen = ReadUnsignedShort();
			for (int i=0; i<blen; i++)
			{
				mesg.AddBody(readBody());
			}
         
			return mesg;
		}

		private MessageHeader readHeader()
		{
			String     name = ReadString();      
			Boolean    mustread = ReadBoolean(); 
			// The declared byte length is read and not used; the value is parsed from the object
			// stream itself.
			int        len = ReadInt32();        
			Object     data = ReadObject();		
         
			return new MessageHeader(name, mustread, data);
		}

		private MessageBody readBody()
		{
			String  targetURI = ReadString();
			String  responseURI = ReadString();
			int     len = ReadInt32();   
			Object  data = ReadObject();
			return new MessageBody(targetURI, responseURI, data);		
		}
	}
}
