/*
 * Records one ticket's selections and payout, whether it was transferred, claim-printed or
 * redeemed, and the terminals and times involved.
 */
using System;
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public class ResultTicket
	{
		[DataMember]
		public int TicketID;

		[DataMember]
		public TicketSelection[] TicketSelections;

		[DataMember]
		public decimal PayoutAmount;

		[DataMember]
		public bool IsTransferredToCard;

		[DataMember]
		public bool IsClaimPrinted;

		/// <summary>
		/// DateTime is non-nullable, so an unset time holds its default value rather than null.
		/// </summary>
		[DataMember]
		public DateTime ClaimedPrintedDateTime;

		[DataMember]
		public bool IsRedeemed;

		[DataMember]
		public DateTime RedeemedDateTime;

		[DataMember]
		public string TerminalIssued;

		[DataMember]
		public DateTime DateTimeIssued;

		[DataMember]
		public string TerminalClaimed;

		[DataMember]
		public string TerminalRedeemed;
	}
}
