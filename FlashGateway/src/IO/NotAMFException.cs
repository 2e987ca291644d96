/*
 * Exception type for failures that are not AMF: either empty or wrapping a message and root cause.
 */
using System;

namespace FlashGateway.IO
{
	public class NotAMFException : ApplicationException
	{
		public NotAMFException() {
		}
		public NotAMFException(string message, Exception rootException) : base(message, rootException) {
		}

	}
}
