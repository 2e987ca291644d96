namespace FlashGateway.Debug
{
	using System;

	public class NumberedEntry 
	{
		private int m_Number;
		private Object m_Object;

		public NumberedEntry(int entryNumber, Object obj)
		{
			m_Number = entryNumber;
			m_Object = obj;
		}

		public int Number	
		{
			get { 
				return m_Number;
			}
			set	{
				m_Number = value;
			}
		}

		public Object Object 
		{
			get {
				return m_Object;
			}

			set {
				m_Object = value;
			}
		}
	}
}
