using System;
using System.IO;
using System.Collections;
using System.Web;

namespace FlashGateway
{
	/// <summary>
	/// Read custom Configuration Settings
	/// 	# Log Level = {ERROR | WARNING | INFO | DEBUG | NONE} (default is ERROR)
	///		# Log File Size = size in bytes (default and minimum is 1048576)
	/// </summary>

	namespace Delegates {
		/// <summary>
		/// Reads name=value lines from bin/frconfig.txt. Lines whose trimmed text starts with # are
		/// comments; a missing file throws from the constructor.
		/// </summary>
		public class PropertyManager
		{
			private Hashtable settings;
			private char m_propertyDelimiter = '=';

			public PropertyManager(HttpContext context) {
				load(context);
			}

			public Hashtable getSettings() {
				return settings;
			}

			private void load(HttpContext context) {
				settings = new Hashtable();
				string appPath=context.Request.ApplicationPath;
				appPath=context.Server.MapPath(appPath)+ @"/bin";
				FileInfo fi = new FileInfo(appPath+"/frconfig.txt");
				StreamReader sr = fi.OpenText();
				while (sr.Peek() > -1) {
					try{
						string s=sr.ReadLine();
						//if line does not start with # then assume it is a name-value pair
						// and is parsible.
						if (!s.Trim().StartsWith(@"#")) {
							// Anything after a second '=' is dropped, because only st[1] is kept.
							// A later duplicate name overwrites an earlier one.
							string[] st=s.Split(m_propertyDelimiter);
							if (st != null && st.Length > 1) {
								string name = st[0].Trim();
								if (name.Length > 0) settings[name]=st[1].Trim();
							}
						}
					}
					catch (Exception) {
						// A read failure stops loading but keeps the settings already read.
						break;
					}
				}
				try {
					sr.Close();
				} catch (Exception) {
				}
			}
		}
	}
	
}
