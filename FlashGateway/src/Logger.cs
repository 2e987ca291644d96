/*
 * Writes leveled lines to bin\log\flash.log under the application's mapped path, with level and
 * size limit read from PropertyManager settings during construction. Each Log method compares the
 * configured level with its own and hands a quoted line from FormatMessage to write. Before each
 * line, write checks the file's length against the limit; at the limit, rollOver copies the file
 * to a timestamped name and starts an empty one. m_rollAttempted stops a failed roll from being
 * retried, so later lines are dropped. Failures are caught inside each method rather than reaching
 * callers.
 */
using System;
using System.IO;
using System.Web;
using System.Collections;
using System.Text;

namespace FlashGateway
{

	namespace Delegates {
		
		/** This is a logger class, initialized with a user-defined log level (error, info, debug) and a log-file size. 
      * The logs are located in a file called flash.log in the <application path>/bin/log directory.
	    */
		    
		public class Logger
		{
			/// <summary>
			/// A message is written when the configured level is at or above the message's level;
			/// NONE at -1 lets nothing through.
			/// </summary>
			public const int LOG_LEVEL_ERROR = 0;
			public const int LOG_LEVEL_WARNING = 1;
			public const int LOG_LEVEL_INFO = 2;
			public const int LOG_LEVEL_DEBUG = 3;
			public const int LOG_LEVEL_NONE = -1;

			/// <summary>
			/// Smallest size limit in bytes; a smaller configured value is raised to this.
			/// </summary>
			private const long LOG_LIMIT_MIN = 1048576;

			/// <summary>
			/// Synchronized so concurrent calls on one Logger serialize their writes; rollOver
			/// replaces it.
			/// </summary>
			private	TextWriter m_logWriter = null;
			private long m_logLimit = LOG_LIMIT_MIN;
			private string m_logPath = null;
			private int m_logLevel = LOG_LEVEL_ERROR;
			/// <summary>
			/// Set once a roll starts, so writes over the limit are dropped rather than rolling
			/// again.
			/// </summary>
			private Boolean m_rollAttempted = false;

			public Logger(HttpContext context) {
				Init(context);
			}

			private void Init(HttpContext context) {
				// Set before the try so any failure below leaves the ERROR level in place.
				m_logLevel = LOG_LEVEL_ERROR;
				try{
					string appPath=context.Request.ApplicationPath;
					// For example, "/app" mapped to C:\site\app gives C:\site\app\bin, so the log
					// becomes C:\site\app\bin\log\flash.log.
					appPath=context.Server.MapPath(appPath)+ @"\bin";
					m_logPath = appPath + @"\log";
					if (!System.IO.Directory.Exists(m_logPath)) {
						System.IO.Directory.SetCurrentDirectory(appPath);
						System.IO.Directory.CreateDirectory(m_logPath);
					}

					m_logPath = m_logPath + @"\flash.log";
					m_logWriter = System.IO.TextWriter.Synchronized(System.IO.File.AppendText(m_logPath));
					
					//Retrieve settings from Property Manager
					PropertyManager pm = new PropertyManager(context);
					// A missing or unreadable bin/frconfig.txt throws here and is caught below,
					// keeping the open writer with default level and limit.
					Hashtable settings = pm.getSettings();
					object logLevel = settings["Log Level"];
					object logFileSize = settings["Log File Size"];
					if (logFileSize!=null)
					{
						// A non-numeric size throws into the catch, so the level setting below is
						// then not read either.
						long l = System.Int64.Parse(logFileSize.ToString());
						// For example, a setting of 500000 becomes 1048576.
						if (l < LOG_LIMIT_MIN) l = LOG_LIMIT_MIN;
						m_logLimit = l;
					}
					if (logLevel != null) {
						String s=logLevel.ToString().Trim().ToLower();
						// Only the first letter counts: "Warnings" and "warn" both give WARNING;
						// an unrecognized letter keeps ERROR, and an empty value throws and is
						// caught.
						char c=s.ToCharArray()[0];
						switch (c) 
						{
							case 'e': // "error"
								m_logLevel = LOG_LEVEL_ERROR;
								break;
							case 'i': // "info"
								m_logLevel = LOG_LEVEL_INFO;
								break;
							case 'd': // "debug"
								m_logLevel = LOG_LEVEL_DEBUG;
								break;
							case 'w': // "warnings"
								m_logLevel = LOG_LEVEL_WARNING;
								break;
							case 'n': // "none"
								m_logLevel = LOG_LEVEL_NONE;
								break;
							default:
								break;
						}
					}
				}
				catch (Exception) {
					// ignore
				}
			}

			private void write(string line) {
				if (m_logPath != null) {
					try {
						System.IO.FileInfo fi = new System.IO.FileInfo(m_logPath);
						// The length is read from disk each time; the flush after every line keeps
						// it current.
						if (fi.Length < m_logLimit) {
							m_logWriter.WriteLine(line);
							m_logWriter.Flush();
							m_rollAttempted = false;
						}
						else if (!m_rollAttempted) {
							// Roll the log file
							m_rollAttempted = true;
							rollOver(line);
						}
					}
					catch (Exception) {
					}
				}
			}


			/// <summary>
			/// 7 becomes "07" and 12 stays "12"; the year passes through unchanged.
			/// </summary>
			private string Pad(int n)
			{
				string s="";
				if (n < 10) s = "0";
				return s + n;
			}


			private void rollOver(string line) {
				DateTime dt = DateTime.Now;
				StringBuilder sb = new StringBuilder(100);
				sb.Append('-')
					.Append(Pad(dt.Year))
					.Append(Pad(dt.Month))
					.Append(Pad(dt.Day))
					.Append(Pad(dt.Hour))
					.Append(Pad(dt.Minute))
					.Append(Pad(dt.Second))
					.Append(".log");
				// flash.log becomes flash-YYYYMMDDhhmmss.log in the same directory.
				String rollOverPath = m_logPath.Replace(".log", sb.ToString());
				try {
					// Overwrites a rolled file from the same second; CreateText then truncates
					// flash.log so logging restarts empty.
					System.IO.File.Copy(m_logPath, rollOverPath, true);
					m_logWriter.Close();
					m_logWriter = System.IO.TextWriter.Synchronized(System.IO.File.CreateText(m_logPath));
					m_rollAttempted = false;
				}
				catch (Exception) {
					// Ignore; no further roll is attempted for now.
					m_rollAttempted = true;
				}
			}
		
			public void LogInfo(/* not string */ object message) {
					try {
					if (m_logLevel >= LOG_LEVEL_INFO) {
						write(FormatMessage(LOG_LEVEL_INFO, message, null));
					}
				} catch (Exception) {
					// ignore
				}
			}

			public void LogDebug(/* not string */ object message) {
					try {
					if (m_logLevel >= LOG_LEVEL_DEBUG) {
						write(FormatMessage(LOG_LEVEL_DEBUG, message, null));
					}
				} catch (Exception) {
					// ignore
				}
			}

			public void LogError(/* not string */ object message, /* exception */ object exception) {
					try {
					if (m_logLevel >= LOG_LEVEL_ERROR) {
						write(FormatMessage(LOG_LEVEL_ERROR, message, exception));
					}
				} catch (Exception) {
					// ignore
				}
			}
			
			public void LogWarning(/* not string */ object message) {
					try {
					if (m_logLevel >= LOG_LEVEL_WARNING) {
						write(FormatMessage(LOG_LEVEL_WARNING, message, null));
					}
				} catch (Exception) {
					// ignore
				}
			}

			public string FormatMessage(int l, /* not string */ object message, object stacktrace)
			{
				string log = "";
				try
				{
					DateTime dt = DateTime.Now;
					string level = "";
					switch (l)
					{
						case LOG_LEVEL_ERROR:
							level = "Error";
							break;
						case LOG_LEVEL_WARNING:
							level = "Warning";
							break;
						case LOG_LEVEL_INFO:
							level = "Info";
							break;
						case LOG_LEVEL_DEBUG:
							level = "Debug";
							break;
					}
				
					String tmp = message == null ? "" : message.ToString();
					object[] tmpArray = {level, dt, tmp, stacktrace == null ? "" : stacktrace.ToString()};
					// A message "hello" at INFO yields "Info","<time>","hello",""; and an unknown
					// level number leaves the first field empty.
					log = string.Format(@"""{0}"",""{1}"",""{2}"",""{3}"";",tmpArray);
				}
				catch (Exception)
				{
					//ignore
				}
				return log;
			}

			public void Dispose()
			{
				try
				{
					m_logWriter.Close();
				}
				catch (Exception)
				{
				}
			}
			
		}
	}
}
