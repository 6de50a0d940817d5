/*
 * Describes one entrant in an event, with its draw number and ticket count.
 */
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public class Participant
	{
		[DataMember]
		public int DrawNumber;

		[DataMember]
		public int ID;

		[DataMember]
		public string Name;

		[DataMember]
		public int NumberOfTickets;
	}
}
