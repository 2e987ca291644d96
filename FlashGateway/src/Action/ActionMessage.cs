namespace FlashGateway.Action
{
	using System;
	using System.Collections;

	/// <summary>
	/// ActionMessage contains the contents of an Flash AMF message.  It
	/// includes information on the version number of the AMF message being
	/// returned, any headers associated with the message, and a list of
	/// bodies (functions and return values).
	/// </summary>
	public class ActionMessage 
	{
		private int m_version;
		private ArrayList m_headers;
		private ArrayList m_bodies;

		public ActionMessage() : this(0)
		{
		}

		public ActionMessage(int ver)
		{
			m_version = ver;
			m_headers = new ArrayList();
			m_bodies = new ArrayList();
		}

		public int Version
		{
			get { return m_version; }
		}

		public int GetHeaderCount()
		{
			// Counts only what AddHeader has added; a new message starts with zero headers, never
			// null.
			return m_headers.Count;
		}

		public MessageHeader GetHeader(int pos)
		{
			// An index outside 0 to GetHeaderCount() - 1 throws ArgumentOutOfRangeException.
			return (MessageHeader)m_headers[pos];
		}

		public ArrayList GetHeaders()
		{
			// Returns the live list, so changes made by the caller change this message.
			return m_headers;
		}

		public void AddHeader(MessageHeader h)
		{
			m_headers.Add(h);
		}

		public int GetBodyCount()
		{
			return m_bodies.Count;
		}

		public MessageBody GetBody(int pos)
		{
			return (MessageBody)m_bodies[pos];
		}

		public ArrayList GetBodies()
		{
			// Returns the live list; InsertBody and AddBody on the message and edits to this list
			// affect the same bodies.
			return m_bodies;
		}

		public void AddBody(MessageBody b)
		{
			m_bodies.Add(b);
		}

		public void InsertBody(int i, MessageBody b)
		{
			// Positions run from 0 to GetBodyCount(); inserting shifts later bodies up by one.
			m_bodies.Insert(i, b);
		}
	}
}
