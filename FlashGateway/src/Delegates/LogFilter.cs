namespace FlashGateway.Delegates
{
	using System;
	using FlashGateway.Action;
	using FlashGateway.Controller;
	using FlashGateway.IO;
	using System.Resources;

	public class LogFilter : GatewayFilter
	{
		ResourceManager rm;

		public LogFilter() 
		{
			rm = new ResourceManager("FlashGateway", this.GetType().Assembly);
		}

		public ActionContext preInvoke(ActionContext flashContext)
		{
			// A request that already carries an error gets no pre-invocation entry.
			if (flashContext.Error == null)
			{
				// The resource string receives the target URI as {0}.
				String msg = String.Format(
					rm.GetString("MethodPreInvocation"), 
					flashContext.GetCurrentRequestBody().TargetURI);
				 
				GatewayController.Log.LogDebug(msg);
			}
			return flashContext;
		}

		public ActionContext postInvoke(ActionContext flashContext)
		{
			// An exception on the context takes precedence over any ErrorObject returned in the
			// response body.
			if (flashContext.Error != null)
			{
				// log errors
				GatewayController.Log.LogError(flashContext.Error.ToString(), flashContext.Error);
			}
			else if (flashContext.GetCurrentResponseBody().Data != null
				&& flashContext.GetCurrentResponseBody().Data is ErrorObject)
			{
				// or log returned error objects
				ErrorObject eo = (ErrorObject)flashContext.GetCurrentResponseBody().Data;
				GatewayController.Log.LogError(eo["description"], eo["details"]);
			}
			else
			{
				// or log just a standard message
				MessageBody request = flashContext.GetCurrentRequestBody();
				MessageBody response = flashContext.GetCurrentResponseBody();

				// The literal "null" keeps {1} filled when the response has no data.
				String responseData = "null";
				if (response.Data != null) responseData = response.Data.ToString();

				// The resource string receives the target URI as {0} and the response text as {1}.
				String msg = String.Format(
					rm.GetString("MethodPostInvocation"), 
					request.TargetURI, responseData);
				GatewayController.Log.LogDebug(msg);
			}
			return flashContext;
		}
	}
}
