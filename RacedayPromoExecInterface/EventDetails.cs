/*
 * Carries the full description of one event across the service boundary: its timing windows,
 * ticket pricing in points, eligible card types, status, prize pools and participants. Only public
 * fields marked as data members are serialized, so a new field needs the attribute before clients
 * receive it.
 */
using System;
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public class EventDetails
	{
		[DataMember]
		public EventType EventType;

		[DataMember]
		public int EventID;

		[DataMember]
		public string Name;

		[DataMember]
		public DateTime EventTime;

		[DataMember]
		public DateTime PointsOpenTime;

		[DataMember]
		public DateTime TicketSalesOpenTime;

		[DataMember]
		public DateTime TicketSalesCloseTime;

		[DataMember]
		public int MaximumSlotsTickets;

		[DataMember]
		public int PointsPerTicketSlots;

		[DataMember]
		public int PointsPerTicketTables;

		[DataMember]
		public string[] EligibleCardTypes;

		[DataMember]
		public DateTime CollectPrizesTime;

		[DataMember]
		public EventStatus EventStatus;

		[DataMember]
		public int[] BasePrizePools;

		[DataMember]
		public int[] CurrentPrizePools;

		[DataMember]
		public int FieldSize;

		[DataMember]
		public Participant[] Participants;
	}
}
