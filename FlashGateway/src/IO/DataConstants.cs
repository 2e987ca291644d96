/*
 * Holds the AMF type marker bytes, numbered 0 through 16. AMFWriter writes one before each value
 * it emits, and it ends objects with two zero bytes followed by kObjectEndType.
 */
namespace FlashGateway.IO
{
	public struct DataConstants
	{
		public const int kNumberType		= 0;
		public const int kBooleanType	= 1; 
		public const int kStringType		= 2;
		public const int kObjectType		= 3;
		public const int kMovieClipType	= 4;
		public const int kNullType		= 5;
		public const int kUndefinedType	= 6;
		public const int kReferenceType	= 7;
		public const int kECMAArrayType	= 8;
		public const int kObjectEndType	= 9;
		public const int kStrictArrayType= 10;
		public const int kDateType		= 11;
		public const int kLongStringType	= 12;
		public const int kUnsupportedType= 13;
		public const int kRecordsetType	= 14;
		public const int kXMLObjectType	= 15;
		public const int kTypedObjectType= 16;
	}
}
