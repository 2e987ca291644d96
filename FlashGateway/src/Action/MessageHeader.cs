namespace FlashGateway.Action
{
	using System;

    /// <summary>
	/// A MessageHeader is a container in the AMF message for a user-defined
	/// packet of serializable data - the name and data are generally
	/// strings, but data can be anything the client and server are designed
	/// to use (i.e. a header might include a debug configuration object).
	/// The mustUnderstand flag is used for processing support.
	/// </summary>
	public class MessageHeader 
	{
		/// <summary>
		/// The constructor stores all three values without checks; the fields stay public and
		/// writable afterwards.
		/// </summary>
		public String Name;
		public bool MustUnderstand;
		public Object Data;

		/// <summary>
		/// A constructor to quickly populate a MessageHeader object
		/// with all the appropriate values.
		/// </summary>
		public MessageHeader(String name, bool mustUnderstand, Object data)
		{
			Name = name;
			MustUnderstand = mustUnderstand;
			Data = data;
		}
	}
}
