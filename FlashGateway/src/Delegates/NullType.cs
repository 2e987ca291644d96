/*
 * Marker object that AMFBinder.ChangeType returns for null values.
 */
namespace FlashGateway.Delegates
{
	public class NullType
	{
		public NullType() {}
	}
}
