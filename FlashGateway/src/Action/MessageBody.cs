namespace FlashGateway.Action
{
	using System;

    /// <summary>
	/// The MessageBody is the AMF container that holds information about a
	/// request or response.  It has the target URI, response URI, and data
	/// for the request.  It also has a spot to hold the adapter name.
	/// </summary>
	public class MessageBody 
	{
		public String TargetURI;
		public String ResponseURI;
		public Object Data;

		private String m_adapter;

		/// <summary>
		/// Default constructor that is used to create a blank MessageBody.
		/// </summary>
		public MessageBody()
		{
		}

		/// <summary>
		/// Constructor to initialize a MessageBody with the passed in values.
		/// </summary>
		/// <param name="targetURI">
		/// The target method that should be called.
		/// </param>
		/// <param name="responseURI">
		/// The target that the server's response should be sent to.
		/// </param>
		/// <param name="data">
		/// The data for the AMF body.
		/// </param>
		public MessageBody(String targetURI, String responseURI, Object data)
		{
			TargetURI = targetURI;
			ResponseURI = responseURI;
			Data = data;
		}

		/// <summary>
		/// Use this method to assign a response target method that should
		/// be invoked when the server has finished processing a request.
		/// Response targets (i.e. onResult or onSatus) are callbacks that
		/// must be handled on the client.
		/// </summary>
		/// <params name="methodName">
		/// The response method for handling the requested service (onStatus or onResult).
		/// </params>
		public void SetReplyMethod(String methodName)
		{
			// Only a trailing onStatus or onResult segment is removed, so calling this repeatedly
			// replaces the reply method instead of stacking it. A null TargetURI throws here.
			if (TargetURI.EndsWith("/onStatus") || TargetURI.EndsWith("/onResult")) 
			{
				TargetURI = TargetURI.Substring(0, TargetURI.LastIndexOf("/"));
			}
			// No slash is added, so methodName must carry its own leading "/": "3/onResult" with
			// "/onStatus" becomes "3/onStatus".
			TargetURI = TargetURI + methodName;
		}

		/// <summary>
		/// Returns the response method (i.e. onStatus or onResult).
		/// </summary>
		/// <returns>
		/// The requested response method.
		/// </returns>
		public String GetReplyMethod()
		{
			// With no "/" present, LastIndexOf gives -1, so the whole TargetURI is returned;
			// "3/onResult" gives "onResult".
			return TargetURI.Substring(
				TargetURI.LastIndexOf("/") + 1);
		}

		public void SetAdapterName(String n)
		{
			m_adapter = n;
		}

		public String GetAdapterName()
		{
			return m_adapter;
		}
	}
}
