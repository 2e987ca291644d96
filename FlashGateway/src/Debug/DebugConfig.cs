namespace FlashGateway.Debug
{
	using System;
	using System.Collections;

	public class DebugConfig
	{
		private IDictionary m_ConfigFlagMap;

		public DebugConfig(IDictionary serverConfig)
		{
			ConfigMap = serverConfig;
		}

		public DebugConfig()
		{
			m_ConfigFlagMap = null;
		}

		public IDictionary ConfigMap
		{
			get {
				return m_ConfigFlagMap;
			}

			set {
				m_ConfigFlagMap = value;
			}
		}

		public bool Show(String showName)
		{
			return Show(m_ConfigFlagMap, showName);
		}

		public bool ShowTrace()
		{
			return Show(DebugConstants.TRACE_FLAG);
		}

		public bool ShowError()
		{
			return Show(DebugConstants.ERROR_FLAG);
		}

		public bool ShowHttpHeaders()
		{
			return Show(DebugConstants.HTTPHEADERS_FLAG);
		}

		public bool ShowAmf()
		{
			return Show(DebugConstants.AMF_FLAG);
		}

		public bool ShowAmfHeaders()
		{
			return Show(DebugConstants.AMFHEADERS_FLAG);
		}

		public bool ShowRecordset()
		{
			return Show(DebugConstants.RECORDSET_FLAG);
		}

		public int MaxEvents
		{
			get {
				return GetInt(m_ConfigFlagMap, DebugConstants.MAX_EVENTS_NAME, DebugConstants.DEFAULT_MAX_EVENTS);
			}
		}

		public int MaxArray
		{
			get {
				return GetInt(m_ConfigFlagMap, DebugConstants.MAX_ARRAY_NAME, DebugConstants.DEFAULT_MAX_ARRAY);
			}
		}

		private bool Show(IDictionary map, String showName) 
		{
			bool show = false;

			if (map != null && showName != null) 
			{
				if (showName.Length == 0) showName = DebugConstants.DEFAULT_FLAG;

				int dot = showName.IndexOf(".");
				if (dot == -1) {
					Object obj = map[showName];
					if (obj is Boolean) {
						show = (bool)obj;
					}
					else if (obj is IDictionary) {
						show = Show((IDictionary)obj, "");
					}
				}
				else {
					String first = showName.Substring(0, dot);
					String rest = showName.Substring(dot + 1);
					Object obj = map[first];
					if (obj is IDictionary) {
						show = Show((IDictionary)obj, rest);
					}
				}
			}
			return show;
		}

		private int GetInt(IDictionary map, String valName, int defaultVal) 
		{
			Object obj = m_ConfigFlagMap[valName];
			if (obj is double && !Double.IsNaN((double)obj)) {
				int v = Int32.Parse(obj.ToString());
				return v;
			} 
			else
			{
				return defaultVal;
			} 
		}
	}
}
