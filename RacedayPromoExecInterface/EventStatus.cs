/*
 * Lists the status values an event can carry over the service contract.
 */
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public enum EventStatus
	{
		[EnumMember]
		Open,

		[EnumMember]
		Closed,

		[EnumMember]
		Running,

		[EnumMember]
		Complete,

		[EnumMember]
		None
	}

}
