using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using FlashGateway;
using FlashGateway.IO;
using System.Collections;
using System.Data;

namespace FlashGateway
{
	/// <summary>
	/// FlashGateway FlashControl Integration.
	/// This control collects result data while rendering, so it can be propigated to flash.
	/// It's a very simple control, inheriting from 'Control'.
	/// </summary>
	[
	DefaultProperty("Result"),
	ToolboxData("<{0}:Flash id=varName runat=server></{0}:Flash>"),
	ToolboxItem(true)
	]
	public class Flash : Control, INamingContainer
	{
		/// <summary>
		/// Fixed text for the ActionScript undefined value; not referenced elsewhere in this class.
		/// </summary>
		const String UNDEFINED = "ActionScript value 'undefined'";
		
		public Flash() { }
		 
		public object DataSource {
			get { return m_datasource; }
			set { m_datasource = value; }
		}

		/// <summary>
		/// Replaces child controls and child view state, then turns the data source into results.
		/// Tables and views become record sets, and any other enumerable adds one result per item.
		/// </summary>
		public override void DataBind()  
		{
			base.OnDataBinding(EventArgs.Empty);

			Controls.Clear();
			// Ensure that the DataSourceView is tracked so changes
			// to it can be monitored.
			if (HasChildViewState)
			{
				ClearChildViewState();
			}

			ChildControlsCreated = true;
			if (!IsTrackingViewState)
			{
				// Save data so that changes can be persisted across round trips
				// from an asp.net POV
				TrackViewState();
			}

			// Binding with no data source, or one that is not enumerable, throws instead of
			// producing an empty result.
			if (DataSource == null)
				throw new ApplicationException("No DataSource Set");

			if (DataSource is DataTable)
			{
				DataTable table = (DataTable)DataSource;
				AddResult(
					RecordSet.SerializeDataTable(
					table
					)
					);
			}
			else if (DataSource is DataView)
			{
				DataView view = (DataView)DataSource;
				AddResult(
					RecordSet.SerializeDataTable(
					view.Table
					)
					);
			}
			else if (DataSource is IEnumerable)
			{
				IEnumerator iter = ((IEnumerable)DataSource).GetEnumerator();
				while (iter.MoveNext())
				{
					AddResult(iter.Current);
				}
			}
			else throw new ApplicationException("Not Bindable");
		}
 
		[
			Browsable(false),
			Bindable(false),
			ReadOnly(true)
		]
		public IList Params
		{
			get 
			{
				// The list is created lazily and kept per request in Context.Items, so every
				// control in the request shares the same parameters.
				if (Context.Items["flash.parameters"] == null) 
				{
					Context.Items["flash.parameters"] = new ArrayList();
				}
				return (IList) Context.Items["flash.parameters"];
			}
		}

		[
			Category("NetServices Result"),
			Bindable(true)
		]
		public object Result
		{
			get
			{
				return ViewState["_flash.result"];
			}

			set
			{
				// The value is stored in view state and also published in Context.Items where the
				// gateway collects it.
				ViewState["_flash.result"] = value;
				Context.Items["flash.result"] = value;
			}
		}

		/// <summary>
		/// Render the control by rebuilding the result and adding result vars to context.
		/// </summary>
		/// <param name="output"></param>
		protected override void Render(HtmlTextWriter output)  
		{
			// Maintain backwards compatibility here: 
			//		this version of FlashGateway allows any literal to be added
			//		as variables to the output...
			if (HasControls())
			{
				// Non-blank literal text inside the control's markup is added as extra results.
				foreach(Control c in Controls)
				{
					if (c is LiteralControl)
					{
						String text = ((LiteralControl)c).Text.Trim();
						if (text.Length > 0)
							AddResult(text);
					}
				}
			}
			// Publishes the final result again, since AddResult may have built a list after the
			// last setter call.
			Context.Items["flash.result"] = Result;
		}

		/// <summary>
		/// Helper to adjust a path according to the current context 
		/// </summary>
		/// <param name="path">Path to adjust</param>
		/// <returns>Absolute path</returns>
		public String MapPath(String path)
		{
			return Context.Request.MapPath(CorrectPath(path));
		}

		/// <summary>
		/// Helper to adjust a path according to the current context 
		/// </summary>
		/// <param name="path">Path to adjust</param>
		/// <param name="baseVirtualDir">The Base Dir from which to calculate 
		/// relative paths</param>
		/// <param name="allowCrossApp">Whether relatives are allowed 
		/// across applications</param>
		/// <returns>Absolute path</returns>
		public String MapPath (String path, 
							   String baseVirtualDir, 
							   bool   allowCrossApp) 
		{
			return Context.Request.MapPath(
								CorrectPath(path), 
								baseVirtualDir, 
								allowCrossApp);
		}


		/// <summary>
		/// Return a corrected version of the specified 
		/// path relative to the current request if it lacks a leading "/..."
		/// </summary>
		/// <param name="path">Path to amend</param>
		/// <returns>The path amended as necessary</returns>
		private String CorrectPath(String path)
		{
			try 
            {            
                if (path != null)
                {
	                path = path.Trim().Replace("/", "\\");
					// Paths that do not start with a separator are treated as relative to the
					// folder of the executing gateway file.
					if (path.IndexOf("\\") != 0)
					{
						// lets rebuild it based on the gateway's root path
						// example:  /flashservices/gateway/flashservices.gateway
						// ApplicationPath:  /flashservices
						// CurrentExecutionFilePath: /flashservices/gateway/flashservices.gateway
						// if a "dll" folder existed in /flashservices in would evaluate
						// this path as: /dll/yourdllfoo.dll and correct it to /flashservices/dll/yourdllfoo.dll
						String sExecutionDir = "";
						String sExecutionFilePath =
							Context.Request.CurrentExecutionFilePath.Trim().Replace("/", "\\");
						String sExecutionPath = 
							Context.Request.ApplicationPath.Trim().Replace("/", "\\");

						// IndexOf returns -1 when the application path is absent, making Substring
						// throw; the catch then returns the trimmed, backslashed path.
						sExecutionDir = 
							sExecutionFilePath.Substring(
							sExecutionFilePath.IndexOf(sExecutionPath)
							);
				
						// remove the filename; we only want the folder
						int index = sExecutionDir.LastIndexOf("\\");
						if (index > 0)
							sExecutionDir = sExecutionDir.Substring(0, index);            
            
						// add the application root path
						if (sExecutionDir.Length > 0 && path.IndexOf("\\") != 0)
							path = "\\" + path;
            
						// lets rebuild the fully qualified path
						path = sExecutionDir + path;
					}
                }                    
            }
            catch(Exception) 
            {
                // path unchanged, do nothing
            }
            // On any failure the path comes back with whatever changes were made before the
            // exception.
            // Request.MapPath takes '/' separators on every platform.
            if (path != null)
                path = path.Replace("\\", "/");
            return path;
		}

		private void AddResult(object content) 
		{
			// The first result is stored as is; a second one wraps both in an ArrayList. A single
			// IList result therefore has later results appended straight into it.
			if (Result == null) 
			{
				Result = content;
			}
			else 
			{
				if (! (Result is IList)) 
				{
					object o = Result;
					IList a = new ArrayList();
					a.Add(o);
					Result = a;
				}
				((IList)Result).Add(content);
			}
		}

		private object m_datasource = null;
	}
}
