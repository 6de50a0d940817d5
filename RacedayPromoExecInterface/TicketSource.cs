/*
 * Tags a ticket as slots or tables, each backed by a character value.
 */
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public enum TicketSource
	{
		[EnumMember]
		Slots = 'S',

		[EnumMember]
		Tables = 'T'
	}
}
