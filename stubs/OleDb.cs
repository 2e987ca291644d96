// Stand-in for the Jet OLE DB provider, which Mono's System.Data.OleDb does not implement: only the
// members that the CustomerInfo pages call, handing the work on to SQLite through Mono.Data.Sqlite.
// The connection string's Data Source names the SQLite database file. Mono.Data.Sqlite binds ?
// markers by position whatever name a parameter is given, as OLE DB does.
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		private string m_connectionString;
		internal SqliteConnection Connection = new SqliteConnection();

		public OleDbConnection() { }

		public OleDbConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString
		{
			get { return m_connectionString; }
			set
			{
				m_connectionString = value;
				Common.DbConnectionStringBuilder oleDb = new Common.DbConnectionStringBuilder();
				oleDb.ConnectionString = value;
				Connection.ConnectionString = "Data Source=" + oleDb["Data Source"];
			}
		}

		public void Open()
		{
			Connection.Open();
		}

		public void Close()
		{
			Connection.Close();
		}
	}

	public class OleDbDataAdapter
	{
		public SqliteCommand SelectCommand;

		public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
		{
			SelectCommand = new SqliteCommand(selectCommandText, selectConnection.Connection);
		}

		public int Fill(DataSet dataSet, string srcTable)
		{
			return new SqliteDataAdapter(SelectCommand).Fill(dataSet, srcTable);
		}
	}
}
