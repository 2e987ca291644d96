namespace samples.ado.csharp
{
	using System;
	using System.ComponentModel;
	using System.Data;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using FlashGateway;
	using System.Data.OleDb;

	/// <summary>
	///		Summary description for CustomerInfo.
	/// </summary>
	public class CustomerInfo : System.Web.UI.Page
	{
		protected FlashGateway.Flash Flash;
		protected System.Web.UI.WebControls.DataGrid CustomerDataGrid;
		protected System.Data.OleDb.OleDbConnection sqlConnection;

		public CustomerInfo() {}


		private void Page_Load(object sender, System.EventArgs e) 
		{

				// Demonstrate Returning Resultset via HTML
				GetConnection();
				try
				{

					String sSql = "SELECT ContactName, City, Phone, Country FROM Customers";
					OleDbDataAdapter da = new OleDbDataAdapter(sSql, sqlConnection);
					DataSet ds = new DataSet();
					da.Fill(ds, "Customers");

					CustomerDataGrid.DataSource = ds.Tables[0];
					CustomerDataGrid.DataBind();

					// Demonstrate Returning Resultset to Flash
			
					DataSet ds2 = new DataSet();
					String sCountry = null;
				
					// With no arguments from Flash, the sorted country list is returned; otherwise the
					// first argument is the country filter.
					if(Flash.Params.Count == 0) sSql = "SELECT DISTINCT Country FROM Customers ORDER BY Country ASC";
					else 
					{
						sCountry = Flash.Params[0].ToString();
						sSql = "SELECT ContactName, City, Phone FROM Customers WHERE Country = ?";
					}

					da = new OleDbDataAdapter(sSql, sqlConnection);
					// OLE DB binds "?" markers by position, not name; the country-list query has no
					// marker, so nothing is added for it.
					if(sCountry != null) da.SelectCommand.Parameters.AddWithValue("Country", sCountry);
					da.Fill(ds2,"Customers");
					Flash.DataSource = ds2.Tables["Customers"];
					Flash.DataBind();
				}
				finally
				{
					// Fill leaves an already open connection open, so both queries share it and it is
					// closed here, whether or not a step above throws.
					sqlConnection.Close();
				}
			
		}

		/// <summary>
		/// Opens the Jet database that both queries in Page_Load use.
		/// </summary>
		private void GetConnection() 
		{
			string strConnect = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Server.MapPath("samples/db/Northwind.mdb") + ";";
		
			sqlConnection = new System.Data.OleDb.OleDbConnection(strConnect);
			try 
			{
				sqlConnection.Open();
				}
			catch (Exception e) 
			{ 
			}
		}
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
	}
}
