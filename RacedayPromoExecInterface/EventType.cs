/*
 * Distinguishes the kinds of event; Null is serialized like any other member.
 */
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public enum EventType
	{
		[EnumMember]
		Null,

		[EnumMember]
		Horse,

		[EnumMember]
		Motor
	}
}
