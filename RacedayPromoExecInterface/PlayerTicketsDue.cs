/*
 * Reports a player's ticket entitlement for the current event, split between slots and tables. It
 * covers tickets due and taken, points earned, points still needed for the next ticket, activity
 * and bet amount per point, and current selections and participants. ToString formats only a
 * subset of these fields.
 */
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public class PlayerTicketsDue
	{
		[DataMember]
		public string AccountNumber;

		[DataMember]
		public int NumberOfSlotsTicketsDue;

		[DataMember]
		public int NumberOfTablesTicketsDue;

		[DataMember]
		public int PointsRequiredForNextSlotsTicket;

		[DataMember]
		public int PointsRequiredForNextTablesTicket;

		[DataMember]
		public int NumberOfSlotsTicketsTaken;

		[DataMember]
		public int NumberOfTablesTicketsTaken;

		[DataMember]
		public decimal TotalSlotsActivity;

		[DataMember]
		public int SlotsPointsEarned;

		[DataMember]
		public int TablesPointsEarned;

		[DataMember]
		public decimal BetAmountPerSlotsPoint;

		[DataMember]
		public decimal BetAmountPerTablesPoint;

		/// <summary>
		/// This is a jagged array, so each inner selection array can have its own length.
		/// </summary>
		[DataMember]
		public int[][] CurrentSelections;

		[DataMember]
		public Participant[] CurrentEventParticipants;

		#region Overrides
		public override string ToString()
		{
			// A null AccountNumber concatenates as an empty string, and earned points, activity,
			// bet amounts, selections and participants are left out.
			return "[PlayerTicketsDue: AccountNumber=" + AccountNumber + " NumberOfSlotsTicketsTaken=" + NumberOfSlotsTicketsTaken
				 + " NumberOfSlotsTicketsDue=" + NumberOfSlotsTicketsDue + " PointsRequiredForNextSlotsTicket=" + PointsRequiredForNextSlotsTicket
				 + " NumberOfTablesTicketsTaken=" + NumberOfTablesTicketsTaken + " NumberOfTablesTicketsDue=" + NumberOfTablesTicketsDue
				 + " PointsRequiredForNextTablesTicket=" + PointsRequiredForNextTablesTicket + "]";
		}
		#endregion
	}
}
