namespace FlashGateway.Action
{
	using System;
	using System.Collections;
	using System.Web;
	using FlashGateway.IO;
	using FlashGateway.Debug;

	/// <summary>
	/// The ActionContext class holds all the information about the
	/// AMF messages being processed.  It also contains references to
	/// Debug and Error information.
	/// </summary>
	public class ActionContext : Hashtable
	{
		private HttpContext		m_context;
		private ActionMessage	m_requestMessage;
		private ActionMessage	m_responseMessage;
		private int				m_msgIndex;

		// Error information if an exception occured
		private Exception		m_error;  

		// Debug context holds Debug event handling
		private DebugContext	m_debugContext;

		public HttpContext HttpContext
		{
			get { return m_context; }
			set { m_context = value; }
		}

		public ActionMessage RequestMessage
		{
			get { return m_requestMessage; }
			set { m_requestMessage = value; }
		}

		public ActionMessage ResponseMessage
		{
			get { return m_responseMessage; }
			set { m_responseMessage = value; }
		}

		public int MessageIndex
		{
			get { return m_msgIndex; }
			set { m_msgIndex = value; }
		}

		public Exception Error
		{
			get { return m_error; }
			set { m_error = value; }
		}

		public DebugContext DebugContext
		{
			get { return m_debugContext; }
			set { m_debugContext = value; }
		}

		/// <summary>
		/// Get the current AMF body being processed in this context.  Remember that each AMF
		/// message may contain multiple service requests, these ActionMessages contain a list
		/// of function calls and each one is processed separately.  Here we lookup and return
		/// the current body being processed.
		/// </summary>
		/// <returns>
		/// A <c>MessageBody</c> contains information on the currently processed request.
		/// </returns>
		public MessageBody GetCurrentRequestBody()
		{
			return RequestMessage.GetBody(MessageIndex);
		}

		public MessageBody GetCurrentResponseBody()
		{
			return ResponseMessage.GetBody(MessageIndex);
		}

		/// <summary>
		/// Helper method to return the service name of the current
		/// function being processed.  It just picks the request
		/// AMF body's TargetURI and takes all of the text up
		/// to the last '.' (the last is the function name).
		/// </summary>
		/// <returns>
		/// The String service name for the AMF body's TargetURI.
		/// </returns>
		public String GetCurrentServiceName()
		{
			String targetUri = GetCurrentRequestBody().TargetURI;
			int index = targetUri.LastIndexOf(".");
			// a target without a '.' names no service
			if (index < 0)
				return null;
			return targetUri.Substring(0, index);
		}

		/// <summary>
		/// Helper method to return the function name of the current
		/// function being processed.  It just picks the request
		/// AMF body's TargetURI and takes all of the text after
		/// the last '.' (the last is the function name).
		/// </summary>
		/// <returns>
		/// A String function name.
		/// </returns>
		public String GetCurrentFunctionName()
		{
			String functionName = null;
			String targetUri = GetCurrentRequestBody().TargetURI;
			int index = targetUri.LastIndexOf(".");
			if (targetUri.Length > index) 
			{
				functionName = targetUri.Substring(index + 1);
			}
			return functionName;
		}

		/// <summary>
		/// Helper method that returns an IList of all the parameters
		/// for the current function being processed.  Basically pulls
		/// them from the Current AMF bodies TargetURI.
		/// </summary>
		/// <returns>
		/// The method returns an IList even if the actual parameter is
		/// not an IList.  In that case it simply wraps the paramter in an
		/// ArrayList.
		/// </returns>
		public IList GetCurrentParameters()
		{
			IList parameters = null;
			Object obj = GetCurrentRequestBody().Data;
			if (obj == null)
			{
				parameters = new ArrayList();
			} 
			else if (!(obj is IList))
			{
				parameters = new ArrayList();
				parameters.Add(obj);
			} 
			else
			{
				parameters = (IList)obj;
			}
			return parameters;
		}
	}
}
