namespace FlashGateway.Controller
{
    using System;
	using System.Web;
	using FlashGateway.Action;
	using FlashGateway.Delegates;
	
	/// <summary>
	/// The GatewayController is the main controller for the Flash Remoting
	/// service - it runs through the filters calling each when necessary.
	/// Filters are a basic Chain of Command desgin pattern and are invoked
	/// using a basic loop over all of the AMF function calls contained in
	/// the request message.
	///
	/// The filters manage the Flash Remoting services by deserializing the
	/// AMF request message into Actions.  The Actions are passed to the
	/// LicenseFilter for authentication, and then to the ServiceFilter.
	/// In the ServiceFilter, the Action is passed to the correct service.
	/// After the function is called on the service, a response body is
	/// filled in containing the return value or fault from the function call.
	/// Finally the response is serialized into an AMF message and sent back
	/// to the client, together with any debug information.
	/// </summary>
	public class GatewayController : IHttpModule 
	{
		public static Logger Log;

		// the number of module instances that share Log
		private static int Instances = 0;

		// -----------------------------------------------------------
		// Module Methods
		// -----------------------------------------------------------

		/// <summary>
		/// Init called on module creation.
		/// </summary>
		public void Init(HttpApplication application) 
		{
			lock (typeof(GatewayController))
			{
				// one Logger for all application instances: a second one cannot open the log file
				if (Log == null)
					Log = new Logger(application.Context);
				Instances++;
					
				application.Context.Application["SerializationFilter"] 
					= new SerializationFilter();
				application.Context.Application["DebugFilter"] = new DebugFilter();
				application.Context.Application["LogFilter"] = new LogFilter();
				application.Context.Application["LicenseFilter"] = 
					new LicenseFilter(application.Context);
				application.Context.Application["ServiceFilter"] = new ServiceFilter();

				application.PreRequestHandlerExecute 
					+= new EventHandler(Application_PreRequestHandlerExecute);
				application.EndRequest
					+= new EventHandler(Application_EndRequest);
			}
		}

		/// <summary>
		/// Clean up all resources
		/// </summary>
		public void Dispose() 
		{
			// the last instance closes the shared Logger; a later Init opens it again
			lock (typeof(GatewayController))
			{
				if (--Instances == 0)
				{
					Log.Dispose();
					Log = null;
				}
			}
		}

		// -----------------------------------------------------------
		// Async Event Handlers
		// -----------------------------------------------------------
		public void Application_PreRequestHandlerExecute(Object source, EventArgs e) 
		{
			HttpApplication application = (HttpApplication)source;
			HttpContext context = application.Context;

			// If this is a Flash Remoting service request, we
			// need to process it
			if (context.Request.ContentType.Equals(ContentType))
			{
				ActionContext flashContext = CreateActionContext(context);
				context.Response.ContentType = ContentType;
        
				flashContext = InvokeService(flashContext);

				// Clear the context
				context.Items.Clear();
			}
		}

		public void Application_EndRequest(Object source, EventArgs e) 
		{
			HttpApplication app = (HttpApplication)source;
			HttpContext context = app.Context;
			context.Response.End();
		}

		// -----------------------------------------------------------
		// Filter Helper Methods
		// -----------------------------------------------------------

		private ActionContext CreateActionContext(HttpContext context)
		{
			ActionContext flashContext = new ActionContext();
			flashContext.HttpContext = context;
			return flashContext;
		}

		private ActionContext InvokeService(ActionContext flashContext)
		{
			try
			{
				flashContext = FilterInvocation(flashContext);
			} 
			catch (FlashGateway.IO.NotAMFException) 
			{
				// the request did not contain an AMF message
				flashContext.HttpContext.Response.Redirect("/");
			}
			catch (Exception e) 
			{
				if (flashContext.Error == null)
				{	
					flashContext.Error = e;
					Log.LogError(e.ToString(), e);
				}
			}
			return flashContext;
		}

		private ActionContext FilterInvocation(ActionContext flashContext)
		{
			HttpApplicationState application = flashContext.HttpContext.Application;
			
			// Objectify the Actions,
			SerializationFilter serializer = 
				(SerializationFilter)application["SerializationFilter"];
			flashContext = serializer.preInvoke(flashContext); 
			
			// Initialize the Debugging context
			DebugFilter debugFilter = (DebugFilter)application["DebugFilter"];
			flashContext = debugFilter.preInvoke(flashContext);
			
			int bodyCount = flashContext.RequestMessage.GetBodyCount();
			flashContext.MessageIndex = 0;

			while (flashContext.MessageIndex < bodyCount) 
			{
				CreateResponseBody(flashContext);
				
				// prepare for debug output
				flashContext.DebugContext.StartMethodCall();
				
				try
				{
					// log the call
					LogFilter logFilter = 
						(LogFilter)application["LogFilter"];
					flashContext = logFilter.preInvoke(flashContext);

					// check the user's authentication status
					LicenseFilter licenseFilter = 
						(LicenseFilter)application["LicenseFilter"];
					flashContext = licenseFilter.preInvoke(flashContext);

					// invoke the service
					ServiceFilter serviceFilter = 
						(ServiceFilter)application["ServiceFilter"];
					flashContext = serviceFilter.preInvoke(flashContext);

					// log the result
					flashContext = logFilter.postInvoke(flashContext);
				}
				finally
				{
					flashContext.DebugContext.EndMethodCall();
				}
				flashContext.MessageIndex++;
			}

			// add debug to messages
			flashContext = debugFilter.postInvoke(flashContext);
			
			// send the response message
			flashContext = serializer.postInvoke(flashContext);
			
			return flashContext;
		}

		/// <summary>
		/// Copies any necassary data from the request MessageBody to the new
		/// response MessageBody via the response URI.  If the flashContext is
		/// not corectly formatted this will throw a null reference exception.
		/// </summary>
		private void CreateResponseBody(ActionContext flashContext)
		{
			MessageBody responseBody = new MessageBody();

			// set the response targetURI using the request response URI
			MessageBody requestBody = flashContext.GetCurrentRequestBody();
			responseBody.TargetURI = requestBody.ResponseURI;
			
			// set it into the context
			flashContext.ResponseMessage.AddBody(responseBody);
		}

		public bool IsReusable 
		{
			get {	return true;	} 
		}

		public const String ContentType = "application/x-amf";
	}
}
