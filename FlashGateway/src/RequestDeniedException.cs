/*
 * Exception carrying only a message, built from the text given.
 */
using System;

namespace FlashGateway {
	namespace Delegates {

		public class RequestDeniedException : System.Exception {

			public RequestDeniedException(string msg) : base(msg) {}
		}
	}	
}
