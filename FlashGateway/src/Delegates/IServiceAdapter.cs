/*
 * Adapter contract: checks whether a context's service is supported, and invokes it.
 */
using System;

using FlashGateway.Action;

namespace FlashGateway.Delegates
{
	public interface IServiceAdapter
	{
		bool SupportsService(ActionContext flashContext);
		Object InvokeService(ActionContext flashContext);
	}
}
