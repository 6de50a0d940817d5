/*
 * Carries the identifying subset of an event's details, as returned when listing events by time
 * range.
 */
using System;
using System.Runtime.Serialization;

namespace RacedayPromoExecInterface
{
	[DataContract]
	public class EventSummary
	{
		[DataMember]
		public EventType EventType;

		[DataMember]
		public int EventID;

		[DataMember]
		public string Name;

		[DataMember]
		public DateTime EventTime;
	}
}
