/*
 * Groups the names and defaults of the debug feature as compile-time constants: setting keys and
 * flag strings, the property names of a debug event, its event type names, the keys of the message
 * objects it describes, and the commands of a data adapter. Every member is const, so C# copies
 * each value into the callers when they compile, and changing one means rebuilding them.
 */
using System;

namespace FlashGateway.Debug
{
	public struct DebugConstants
	{
		// --- AMF debug editor constants:
		public const String SERVERDEBUG_FLAG = "amf_server_debug";

		// Application variables for the DebugAdapter
		public const String ERROR_INVALIDHEADER = "INVALID_HEADER";
		public const String ERROR_CLEANINGOBJECTS = "ERROR_CLEANING_OBJECT";
		public const String MESSAGE_OVEREVENTLIMIT = "OVER_EVENT_LIMIT";
		public const String MESSAGE_OVERARRAYLIMIT = "OVER_ARRAY_LIMIT";
		/// <summary>
		/// This is the only value here that begins with a slash.
		/// </summary>
		public const String RESPONSE_METHOD = "/onDebugEvents";
		public const String MAX_EVENTS_NAME = "m_maxevents";
		/// <summary>
		/// This is one of three integer members, along with DEFAULT_MAX_ARRAY and HUGE_PAGE_SIZE;
		/// all the others are strings.
		/// </summary>
		public const Int32  DEFAULT_MAX_EVENTS = 25;
		public const String MAX_ARRAY_NAME = "m_maxarray";
		public const Int32 DEFAULT_MAX_ARRAY = 10;
		public const String DEFAULT_FLAG = "m_debug";
		public const String TRACE_FLAG = "trace";
		public const String ERROR_FLAG = "error";
		public const String HTTPHEADERS_FLAG = "httpheaders";
		public const String AMF_FLAG = "amf";
		public const String AMFHEADERS_FLAG = "amfheaders";
		public const String RECORDSET_FLAG = "recordset";
		public const String COLDFUSION_FLAG = "coldfusion";

		// DebugEvent properties
		public const String SOURCE = "Source";
		public const String EVENTTYPE = "EventType";
		public const String DATE = "Date";
		public const String TIME = "Time";
		public const String DATA = "Data";

		// EventType types
		public const String MESSAGE = "Message";
		/// <summary>
		/// "Error" and "Trace" here are event type names and differ in case from ERROR_FLAG and
		/// TRACE_FLAG, and .NET string comparison is case-sensitive by default.
		/// </summary>
		public const String DEBUGERROR = "Error";
		public const String DEBUGINFORMATION = "Information";
		public const String METHOD = "Method";
		public const String LINENO = "LineNo";
		public const String TRACE = "Trace";

		//object properties
		public const String METHODNAME = "MethodName";
		public const String RESPONSEURI = "ResponseURI";
		public const String PARAMETERS = "Parameters";

		public const String HTTPHEADERS = "HttpHeaders";// Http headers
		public const String HEADERS = "AmfHeaders"; // AMF headers

		public const String DEBUGEVENT = "DebugEvent";// eventtype

		public const String HTTPREQUESTHEADERS = "HttpRequestHeaders";
		public const String REQUESTHEADERS = "AmfRequestHeaders";
		public const String RESPONSEHEADERS = "AmfResponseHeaders";

		public const String METHODCALL = "AmfMethodCall";
		public const String RESPONSECALL = "AmfResponseCall";
		public const String STATUSCALL = "AmfStatusCall";

		// Server info
		public const String SERVER = "Server"; // Server information
		public const String EMPTY = "";
		public const String NOTALLOWED = "HEADER_ENUMERATION_NOT_ALLOWED";

		// DataAdapter commands
		public const int HUGE_PAGE_SIZE = System.Int32.MaxValue;
		public const String TOTAL_COUNT = "totalCount";
		public const String COLUMN_NAMES = "columnNames";
		public const String INITIAL_DATA = "initialData";
		public const String SERVICE_NAME = "serviceName";
		public const String SERVER_INFO = "serverInfo";
		public const String VERSION = "version";
		public const String CURSOR = "cursor";
		public const String PAGE = "page";
		public const String ID = "id";
	}
}
