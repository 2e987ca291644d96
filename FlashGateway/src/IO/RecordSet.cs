using System;
using System.Collections;
using System.Data;

namespace FlashGateway.IO
{

	/// <summary>
	/// Serializes a DataSet or Datatable to RecordSet format for
	/// return via remoting. Utility class so all methods are static
	/// </summary>
	public class RecordSet
	{

		/// <summary>
		/// Serializes a .NET DataSet as a hashtable of RecordSets
		/// </summary>
		/// <param name="ds">The .NET DataSet</param>
		/// <returns>A Hashtable containing serialized RecordSets</returns>
		public static Hashtable SerializeDataSet(DataSet ds) {
			if (ds != null) {
				DataTableCollection c = ds.Tables;
				if (c != null && c.Count > 0) {
					Hashtable rsht = new Hashtable();
					int tc = 0;
					foreach (DataTable t in c) {
						if (t == null) continue;
						string n = t.TableName;
						// Unnamed or duplicate table names become Table0, Table1 and so on,
						// counted only among the renamed tables. Such a generated name could still
						// collide with a real one and make Add throw.
						if (n == null || n.Equals(string.Empty) || rsht.ContainsKey(n)) {
							n = "Table" + tc;
							tc++;
						}
						rsht.Add(n, SerializeDataTable(t));
					}
					return rsht;
				}
			}
			return null;
		}


		/// <summary>
		/// Serializes a .NET DataTable as a RecordSet
		/// </summary>
		/// <param name="table">The .NET DataTable</param>
		/// <returns>A Hashtable containing a serialized RecordSet</returns>
		public static ASObject SerializeDataTable(DataTable table) {
			// Builds the RecordSet layout the client expects, with every row sent at once in
			// initialData. A null table throws.
			ASObject result = new ASObject();
			result["totalCount"] = table.Rows.Count;
			result["serviceName"] = "PageableResultSet";
			result["version"] = 1;
			result["cursor"] = 1;
			result["ID"] = null;
			string[] cns = new string[table.Columns.Count];
			int cnc = 0;
			foreach (DataColumn c in table.Columns) {
				cns[cnc] = c.ColumnName;
				cnc++;
			}
			result["columnNames"] = cns;
			object[] data = new object[table.Rows.Count];
			int rwc=0;
			foreach (DataRow r in table.Rows) {
				data[rwc] = r.ItemArray;
				rwc++;
			}
			result["initialData"] = data;
			ASObject rs = new ASObject();
			rs.ASType = "RecordSet";
			rs["serverInfo"] = result;
			return rs;
		}

	}
}
