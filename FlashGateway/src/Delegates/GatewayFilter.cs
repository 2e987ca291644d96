namespace FlashGateway.Delegates
{
	using FlashGateway.Action;

	public class GatewayFilter
	{
		/// <summary>
		/// These methods are not virtual, so a call through a GatewayFilter reference runs these
		/// pass-through versions, not a subclass's.
		/// </summary>
		public ActionContext preInvoke(ActionContext flashContext)
		{
			return flashContext;
		}

		public ActionContext postInvoke(ActionContext flashContext)
		{
			return flashContext;
		}
	}
}
