/*
 * Carries one player's outcome for a single event: total payout, per-ticket results, and event
 * fields repeated alongside them such as type, name, timing windows and base prize pools.
 */
using System;
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public class PlayerResults
	{
		[DataMember]
		public string AccountNumber;

		[DataMember]
		public string GuestName;

		[DataMember]
		public int EventID;

		/// <summary>
		/// The payout is decimal, while the prize pools are integers.
		/// </summary>
		[DataMember]
		public decimal TotalPayoutAmount;

		[DataMember]
		public ResultTicket[] ResultTickets;

		[DataMember]
		public int[] BasePrizePools;

		[DataMember]
		public EventType EventType;

		[DataMember]
		public string Name;

		[DataMember]
		public DateTime CollectPrizesTime;

		[DataMember]
		public DateTime EventTime;

		[DataMember]
		public DateTime PointsOpenTime;

		[DataMember]
		public DateTime TicketSalesOpenTime;

		[DataMember]
		public DateTime TicketSalesCloseTime;
	}
}
