namespace FlashGateway.Delegates
{
	using System.IO;
	using FlashGateway.Action;
	using FlashGateway.IO;

	/// <summary>
	/// The SerializationFilter serializes and objectifies an incoming AMF
	/// request and re-serializes an AMF response to return back to the client.
	/// </summary>
	public class SerializationFilter : GatewayFilter
	{
		/// <summary>
		/// preInvoke decodes the Flash Remoting request
		/// from a byte array to ActionMessage.
		/// </summary>
		/// <param name="flashContext">
		/// The entry object for requests.  FlashContext
		/// contains all of the fields of the Flash Remoting Request.
		/// </param>
		/// <returns>
		/// ActionContext contains the native Flash Remoting objects
		/// that were deserialized from the AMF bytes.
		/// </returns>
		public ActionContext preInvoke(ActionContext flashContext) 
		{
			// Create the output/response structure
			flashContext.ResponseMessage = new ActionMessage();

			// Get the client data
			Stream bin = flashContext.HttpContext.Request.InputStream;

			// Parse the client data
			MessageDeserializer dInput = new MessageDeserializer(bin);

			// The response message is created before parsing, so it already exists if reading the
			// request fails.
			try {
				flashContext.RequestMessage = dInput.readMessage();
			}
			catch (EndOfStreamException) 
			{
				// An empty or truncated body is reported as non-AMF input; every other exception
				// from readMessage propagates unchanged.
				throw new NotAMFException();
			}

			return flashContext;
		}

		/// <summary>
		/// postInvoke serializes the response: iterates
		/// over the context and creates the data stream that is
		/// sent back to the Flash client.
		/// </summary>
		/// <param name="flashContext">
		/// Our ActionContext used for all incoming requests
		/// contains the fields for the those requests read into
		/// memory and ready to be serialized with the appropriate
		/// data filled in during the cycle of processing the 
		/// service requests.
		/// </param>
		/// 
		/// <returns>
		/// ActionContext is returned again containing the object data
		/// to be serialized back into an AMF message to be
		/// returned to the Flash client.
		/// </returns>
		/// 
		/// <remarks>
		/// The context passed back had better have the objectified
		/// data otherwise any operation that is attempted on the Flash
		/// client is going to fail . . .
		/// </remarks>
		public ActionContext postInvoke(ActionContext flashContext) 
		{
			// Buffering is switched on before the stream is written, so the whole AMF response is
			// held and sent together.
			flashContext.HttpContext.Response.BufferOutput = true;
			Stream bout = flashContext.HttpContext.Response.OutputStream;
			MessageSerializer dout = new MessageSerializer(bout);
			
			ActionMessage responseMessage = flashContext.ResponseMessage;
			// The message is written as built; one made with the default constructor has version
			// 0.
			dout.WriteMessage(responseMessage);

			// Pushes any bytes the serializer still holds onto the response stream before the
			// context is returned.
			dout.Flush();

			return flashContext;
		}
	}
}
