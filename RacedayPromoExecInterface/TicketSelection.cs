/*
 * Describes one selection on a ticket with its participant and finishing position.
 */
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public class TicketSelection
	{
		[DataMember]
		public int DrawNumber;

		[DataMember]
		public string ParticipantName;

		[DataMember]
		public int FinishPosition;
	}
}
