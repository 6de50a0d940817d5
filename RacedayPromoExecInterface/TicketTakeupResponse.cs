/*
 * Returns the ticket ID and the selected participant names after a ticket takeup.
 */
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public class TicketTakeupResponse
	{
		[DataMember]
		public string AccountNumber;

		[DataMember]
		public int TicketID;

		[DataMember]
		public string[] ParticipantNamesSelected;
	}
}
