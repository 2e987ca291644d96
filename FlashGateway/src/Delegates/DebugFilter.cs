namespace FlashGateway.Delegates 
{
	using FlashGateway.Debug;
	using FlashGateway.Action;

	public class DebugFilter : GatewayFilter 
	{
		public ActionContext preInvoke(ActionContext flashContext) 
		{
			// A fresh DebugContext is created for every request, replacing any earlier one on the
			// context.
			flashContext.DebugContext = new DebugContext();
			flashContext.DebugContext.StartRequest(flashContext);
			return flashContext;
		}

		public ActionContext postInvoke(ActionContext flashContext) 
		{
			// This relies on preInvoke having run first, since otherwise DebugContext is unset.
			flashContext.DebugContext.EndRequest();
			return flashContext;
		}
    }
}
