/*
 * Writes an ActionMessage as AMF in a fixed order: a version short, a header count and each
 * header, then a body count and each body. Each entry ends with its data, written through
 * WriteObject.
 */
using System;
using System.IO;

using FlashGateway;
using FlashGateway.Action;

namespace FlashGateway.IO
{
	public class MessageSerializer : AMFWriter
	{
		public MessageSerializer(Stream s) : base(s)
		{
		}

		public void WriteMessage(ActionMessage mesg)
		{
			WriteShort(mesg.Version);

			int headerCount = mesg.GetHeaderCount();
			WriteShort(headerCount);
			for (int i=0; i<headerCount; i++)
				writeHeader(mesg.GetHeader(i));

			int bodyCount = mesg.GetBodyCount();
			WriteShort(bodyCount);
			for (int i=0; i<bodyCount; i++)
				writeBody(mesg.GetBody(i));
		}

		private void writeHeader(MessageHeader h)
		{
			WriteUTF(h.Name);
			WriteBoolean(h.MustUnderstand);
			// The length field is always -1, so the data's size is never measured.
			WriteInt32(-1);           
			WriteObject(h.Data);
		}

		private void writeBody(MessageBody b)
		{
			// A null URI goes out as the text "null", because WriteUTF reads str.Length and would
			// throw on null.
			if (b.TargetURI == null)
			{
				WriteUTF("null");
			}
			else
			{
				WriteUTF(b.TargetURI);
			}
			if (b.ResponseURI == null)
			{
				WriteUTF("null");
			}
			else
			{
				WriteUTF(b.ResponseURI);
			}
			WriteInt32(-1);
			WriteObject(b.Data);
		}
	}
}
