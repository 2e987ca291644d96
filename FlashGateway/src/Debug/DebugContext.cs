namespace FlashGateway.Debug
{
	using System;
	using System.Collections;
	using FlashGateway.IO;
	using FlashGateway.Action;
	using System.Web;

	public class DebugContext
	{
		private bool m_Debug = false;
		private bool m_DebugThisCall = true;
		private DebugConfig m_Config = null;
		private int m_MaxEvents = 0;
		private int m_EventCount = 0;
		private int m_MaxArray = 0;

		private String m_ResponseURI = null;

		
		private ActionContext m_Context = null;
		private IList m_Events = null;
		private IList m_Bodies = null;
		private IDictionary m_CleanReferences = null;

		public void StartRequest(ActionContext flashContext)
		{
			// get the message
			ActionMessage inputMessage = flashContext.RequestMessage;

			// get the debug context from the message
			MessageHeader header = GetDebugHeader(inputMessage);
			
			if (header != null) 
			{
				m_Context = flashContext;
				InitDebug(header);

				checkForRecordSetBodies (inputMessage);
				if (m_Debug) 
				{
					if (m_Config.ShowHttpHeaders())
					{
						AddEvent(new HttpRequestHeaderEvent(
							m_Context.HttpContext.Request));
					}
					if (m_Config.ShowAmfHeaders()) 
					{
						AddEvent(new AmfRequestHeaderEvent(inputMessage));
					}
				}
			}
		}

		public void StartMethodCall() 
		{
			if (m_Debug) 
			{
				MessageBody body = m_Context.GetCurrentRequestBody();
				if (ShowCallEvents(body)) 
				{
					if (m_Config.ShowAmf()) 
					{
						AddEvent (new AmfMethodCallEvent(body));
					}
					m_ResponseURI = body.ResponseURI;
				}
			}
		}

		public void EndMethodCall() 
		{
			if (m_Debug) 
			{
				MessageBody body = m_Context.GetCurrentResponseBody();
				if (body.Data is ErrorObject) 
				{
					if (m_Config.ShowError()) 
					{	
						AddEvent(new AmfMethodStatusEvent(body));
					}
					AddMethodEvents();
				} 
				else if (ShowCallEvents(null))
				{
					if (m_Config.ShowAmf()) 
					{
						AddEvent(new AmfMethodResponseCallEvent(body));
					}
					AddMethodEvents();
				}
			}
		}

		public void EndRequest() 
		{
			if (m_Debug) 
			{
				if (m_Config.ShowAmfHeaders()) 
				{
					AddEvent(new AmfResponseHeaderEvent(m_Context.ResponseMessage));
				}
				AddEventsToMessage();
				m_Context = null;
			}
		}
		
		public void AddEventRaw(DebugEvent e) 
		{
			if (m_Debug) {
				AddEvent(e);
			}
		}

		/// <summary>
		/// Returns a debug object out of the AMF request.  The debug object is
		/// the first header in the AMF message with the header name amf_server_debug
		/// </summary>
		/// 
		/// <param name="inputMessage">
		/// The request message we are going to review for debug data.
		/// </param>
		/// 
		/// <returns>
		/// The message header that contains the debug data.  Or null if the Debug header is
		/// not found.
		/// </returns>
		private MessageHeader GetDebugHeader(ActionMessage inputMessage) 
		{
			foreach (MessageHeader header in inputMessage.GetHeaders()) 
			{
				if (header != null && header.Name.Equals(DebugConstants.SERVERDEBUG_FLAG)) 
				{
					return header;
				}
			}
			return null;
		}

		private void InitDebug(MessageHeader debugHeader) 
		{
			m_Events = new ArrayList();
			m_Bodies = new ArrayList();
			m_CleanReferences = new Hashtable();
			m_Config = new DebugConfig();
			if (debugHeader.Data is IDictionary) 
			{
				m_Config.ConfigMap = (IDictionary)debugHeader.Data;
				m_Debug = m_Config.Show("");
				m_MaxEvents = m_Config.MaxEvents;
				m_MaxArray = m_Config.MaxArray;
				m_EventCount = 0;
			}
			else
			{
				Error (DebugConstants.ERROR_INVALIDHEADER);
			} 
		}

		public void Error(String message) 
		{
			if (m_Debug && m_Config.ShowError() ) 
			{
				AddEvent(new DebugError(message));
			}
		}

		private void AddEvent(DebugEvent e)
		{
			m_EventCount++;
			if (m_EventCount <= MaxEvents) 
			{
				m_Events.Add (CleanObject(e));
			} 
			else if (m_EventCount == MaxEvents + 1) 
			{
				m_Events.Add (new DebugInformation(DebugConstants.MESSAGE_OVEREVENTLIMIT));
			}
		}

		private void AddEventsToMessage() 
		{
			AddMethodEvents();
			if (m_Bodies.Count > 0) 
			{
				try 
				{
					ActionMessage msg = m_Context.ResponseMessage;
					for (int i = 0; i < m_Bodies.Count; i++) 
					{
						NumberedEntry obj = (NumberedEntry) m_Bodies[i];
						msg.InsertBody(obj.Number + i, (MessageBody) obj.Object);
                    }
				}
				catch (Exception) 
				{
				}
				finally 
				{
					m_Bodies = null;
				}
			}
		}

		public void AddMethodEvents()	
		{
			if (m_Events.Count > 0) 
			{
				ArrayList args = new ArrayList();
				args.Add(m_Events);
				m_Bodies.Add(new NumberedEntry(m_Context.MessageIndex,
					new MessageBody(m_ResponseURI + DebugConstants.RESPONSE_METHOD, "", args)));
				m_Events = new ArrayList();
			}
		}

		public int MaxEvents
		{ 
			get {
				return m_MaxEvents;
			}
			set {
				m_MaxEvents = value;
			}
		}

		public int MaxArray
		{
			get { 
				return m_MaxArray;
			}
			set {
				m_MaxArray = value;
			}
		}

		private bool ShowCallEvents(MessageBody inputCallBody)
		{ 
			if (inputCallBody != null)
			{
				bool isRecordSetCall = IsRecordSetCall(inputCallBody);
				return m_DebugThisCall = !isRecordSetCall ||
					(isRecordSetCall && m_Config.ShowRecordset());
			}
			else 
			{
				return m_DebugThisCall;
			}
		}

		private void checkForRecordSetBodies(ActionMessage inputMessage) 
		{
			bool allRecordSetCalls = true;
			for (int i = 0; i < inputMessage.GetBodyCount(); i++) 
			{
				allRecordSetCalls &= IsRecordSetCall(inputMessage.GetBody(i));
			}
			if (allRecordSetCalls && !m_Config.ShowRecordset()) 
			{
				m_Debug = false;
			}
		}

		private bool IsRecordSetCall(MessageBody body) 
		{
			return !(body.TargetURI.LastIndexOf("PageableRecordSet") == -1);
		}

		private Object CleanObject(Object obj) 
		{
			Object result = obj;
			if (obj != null) 
			{
			    if (m_CleanReferences.Contains(obj)) result = m_CleanReferences[obj];
			    else 
				{
    				try 
					{
					    if (obj.GetType().IsArray) result = CleanObjectArray((Object[])obj);
					    else if (obj is System.Data.DataTable) result = CleanDataSource(RecordSet.SerializeDataTable((System.Data.DataTable)obj));
					    else if (obj is ASObject || obj is IDictionary) 
						{
						    if (obj is ASObject && ((ASObject)obj).ASType!=null
						        && ((ASObject)obj).ASType.Equals("RecordSet")) result = CleanDataSource((ASObject)obj);
						    else result = CleanDictionary((IDictionary) obj);
						}
					    else if (obj is CollectionBase) result = CleanCollection((CollectionBase)obj);
					}
				    catch (Exception e) 
					{
						Hashtable error = new Hashtable();
						error[DebugConstants.ERROR_CLEANINGOBJECTS] = e;
						result = error;
					}
					// This is to handle "loops" in the object graph: a dictionary, array or collection
					// registers its copy before its items are cleaned, so an item that refers back finds it
					if (result != obj) m_CleanReferences[obj] = result;
				}
			}
			return result;
		}
    
		private Object CleanObjectArray(Object[] values) 
		{
			ArrayList list = new ArrayList();
			m_CleanReferences[values] = list;
			for (int i=0;i<values.Length && i < MaxArray;i++) list.Add(CleanObject(values[i]));
			if (values.Length > MaxArray) list.Add(DebugConstants.MESSAGE_OVERARRAYLIMIT);
			return list;
		}
    
		private Object CleanDataSource(ASObject ds) 
		{
			ASObject cinfo = new ASObject();
			ASObject info = (ASObject) ds[DebugConstants.SERVER_INFO];
			cinfo[DebugConstants.TOTAL_COUNT] = info[DebugConstants.TOTAL_COUNT];
			Object[] initialData = (Object[])info[DebugConstants.INITIAL_DATA];
			if (initialData.Length > MaxArray) 
			{
				Object [] ints = new Object[MaxArray];
				for (int i=0;i<ints.Length;i++) ints[i] = initialData[i];
				initialData = ints;
			}
			cinfo[DebugConstants.INITIAL_DATA] = initialData;
			cinfo[DebugConstants.CURSOR] = info[DebugConstants.CURSOR];
			cinfo[DebugConstants.SERVICE_NAME] = info[DebugConstants.SERVICE_NAME];
			cinfo[DebugConstants.COLUMN_NAMES] = info[DebugConstants.COLUMN_NAMES];
			cinfo[DebugConstants.VERSION] = 1;
			ASObject result = new ASObject();
			result[DebugConstants.SERVER_INFO] = cinfo;
			return result;
		}
    
		private Object CleanDictionary(IDictionary m) 
		{
			Hashtable result = new Hashtable();
			m_CleanReferences[m] = result;
			foreach (DictionaryEntry entry in m) 
				result[entry.Key] = CleanObject(m[entry.Key]);
			return result;
		}
    
		private Object CleanCollection(CollectionBase coll) 
		{
			ArrayList list = new ArrayList();
			m_CleanReferences[coll] = list;
			int i = 0;
			foreach (Object obj in coll) 
			{
				i++;
				if (i > MaxArray) break;
				list.Add(CleanObject(obj));
			}
			if (i > MaxArray) list.Add(DebugConstants.MESSAGE_OVERARRAYLIMIT);
			return list;
		}
	}
}
