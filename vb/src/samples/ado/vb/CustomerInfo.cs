/*
 * Serves one page request by opening an OLE DB connection to a Jet database file, filling a grid
 * with every customer, and then answering a Flash gateway call. With no Flash parameters it
 * returns the sorted list of distinct countries, and otherwise it returns the contacts for one
 * country. Page_Load calls GetConnection first, and its finally block closes the connection the
 * two share.
 */
using FlashGateway;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Data;
using System.Data.OleDb;

namespace samples.ado.vb
{
	public class CustomerInfo : System.Web.UI.Page
	{
		protected FlashGateway.Flash Flash;
		protected System.Web.UI.WebControls.DataGrid CustomerDataGrid;

		/// <summary>
		/// Init and Load are wired here so the page lifecycle raises Page_Init before Page_Load.
		/// </summary>
		public CustomerInfo()
		{
			this.Load += new System.EventHandler(this.Page_Load);
			this.Init += new System.EventHandler(this.Page_Init);
		}
		
		#region Web Form Designer generated code
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{    
		}

		private void Page_Init(object sender, System.EventArgs e)
		{
			//CODEGEN: This method call is required by the Web Form Designer
			//Do not modify it using the code editor.
			InitializeComponent();
		}
		#endregion
		protected OleDbConnection sqlConnection;
        
		private void Page_Load(object sender, System.EventArgs e)
		{        
			// Set up data and data binding
			GetConnection();
			try
			{
            
				// DataGrid binding
				string sqlDefault = "SELECT ContactName, City, Phone, Country FROM Customers";
            
				OleDbDataAdapter myCommandDefault = new OleDbDataAdapter(sqlDefault, sqlConnection);
            
				DataSet myDataSetDefault = new DataSet();
				myCommandDefault.Fill(myDataSetDefault,"Customers");
				this.CustomerDataGrid.DataSource = myDataSetDefault.Tables["Customers"];
				this.CustomerDataGrid.DataBind();

				// Flash Binding
				DataSet myDataSet = new DataSet();

				string sqlQuery;
				string myCountry = null;

				// Sample Paramater
				if (Flash.Params.Count == 0) {
					sqlQuery = "SELECT DISTINCT Country FROM Customers ORDER BY Country ASC";
				}
				else {
					myCountry = Flash.Params[0].ToString();
					sqlQuery = "SELECT ContactName, City, Phone FROM Customers WHERE Country = ?";
				}

				OleDbDataAdapter myCommand = new OleDbDataAdapter(sqlQuery, sqlConnection);
				if (myCountry != null) {
					// OLE DB binds ? placeholders by position, so the parameter name is ignored,
					// and the country value stays out of the SQL text.
					myCommand.SelectCommand.Parameters.AddWithValue("?", myCountry);
				}
				myCommand.Fill(myDataSet,"Customers");
            
				// Bind Data From dataset tables
				Flash.DataSource = myDataSet.Tables["Customers"];
				Flash.DataBind();         
			}
			finally
			{
				// closed whether or not a step above throws
				sqlConnection.Close();
			}
		}
		/// <summary>
		/// Builds the file path from the site root and stores the opened connection in
		/// sqlConnection for Page_Load.
		/// </summary>
		private void GetConnection()
		{
			// ConnectionString
			string myConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Server.MapPath("samples/db/Northwind.mdb") + ";";
			sqlConnection = new OleDbConnection();
            
			try
			{
				sqlConnection.ConnectionString = myConnectionString;
				sqlConnection.Open();
			}
			catch (Exception Excep)
			{
			}
		}
	}
}
