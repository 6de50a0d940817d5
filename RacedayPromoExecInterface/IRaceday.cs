/*
 * Declares the promotion's service contract. It covers querying the current or a given event and a
 * player's ticket entitlement, recording table points, and taking up and cancelling tickets. It
 * also covers marking claim receipts printed, marking tickets redeemed, and querying results and
 * ticket lists by player or by event. The first three query operations declare no fault contract
 * and every other operation declares a FaultException fault. The enums that follow list numeric
 * fault codes per kind of operation, each with 0 for OK and 99 for an unknown error.
 */
using System;
using System.ServiceModel;

namespace RacedayPromoExecInterface
{
	[ServiceContract]
	public interface IRaceday
	{
		#region Current Event Queries

		[OperationContract]
		EventDetails GetCurrentEventDetails();

		[OperationContract]
		EventDetails GetEventDetailsByEventID(int eventID);

		[OperationContract]
		PlayerTicketsDue GetPlayerTicketsDue(string accountNumber);

		#endregion Current Event Queries

		#region Marker Card Entry

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		void SetPlayerTablesPoints(string accountNumber, string playerName, string cardType, int tablesPoints);

		#endregion Marker Card Entry

		#region Ticket Taken Report

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		TicketTakeupResponse TicketTakeup(string accountNumber, int eventID, int[] ticketSelections, string terminalID, TicketSource source);

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		void TicketCancel(string accountNumber, int eventID, int ticketID);

		#endregion Ticket Taken Report

		#region Terminal Claimed and Redeemed Reports

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		void SetClaimReceiptPrinted(string accountNumber, int ticketID, DateTime dateTimePrinted, string terminalID, string user);

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		void SetTicketRedeemed(string accountNumber, int ticketID, DateTime dateTimeRedeemed, string terminalID, string user);

		#endregion Terminal Claimed and Redeemed Reports

		#region Results and Claimed/Redeemed Queries

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		PlayerResults GetPlayerResults(string accountNumber, int eventID);

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		PlayerResults[] GetPlayerAllResults(string accountNumber);

		/// <summary>
		/// Filters by event time between the two bounds and returns summaries only, without
		/// participants, prize pools or status.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(FaultException))]
		EventSummary[] GetEvents(DateTime fromEventTime, DateTime toEventTime);

		#endregion Results and Claimed/Redeemed Queries

		#region Reporting

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		PlayerResults[] GetEventWinningPlayerResults(int eventID);

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		PlayerResults[] GetEventClaimedTickets(int eventID);

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		PlayerResults[] GetEventRedeemedTickets(int eventID);

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		PlayerResults[] GetEventAllTickets(int eventID);

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		PlayerResults[] GetPlayerUnClaimedTickets(string accountNumber);

		[OperationContract]
		[FaultContract(typeof(FaultException))]
		PlayerResults[] GetPlayerUnRedeemedTickets(string accountNumber);

		#endregion Reporting
	}

	#region SetTicketTakenRedeemed
	/// <summary>
	/// Each code is numbered explicitly, so adding or reordering members keeps existing values
	/// stable, and 99 sits well clear of the sequential codes.
	/// </summary>
	public enum TicketTakeupFaultCode
	{
		OK = 0,
		InvalidAccountNumber = 1,
		RaceHasStarted = 2,
		InvalidEventID = 3,
		InvalidSelectionsForEvent = 4,
		QualifyPeriodNotStarted = 5,
		MissingTerminalID = 6,
		ExceedsTicketsDue = 7,
		InvalidTicketSource = 8,
		UnknownError = 99
	}

	/// <summary>
	/// The numbering differs from the takeup codes, for example InvalidAccountNumber is 4 here but
	/// 1 there, so a code must be read against the enum of the operation that produced it.
	/// </summary>
	public enum TicketCancelFaultCode
	{
		OK = 0,
		RaceHasStarted = 1,
		InvalidTicketNumber = 2,
		InvalidEventID = 3,
		InvalidAccountNumber = 4,
		UnknownError = 99
	}

	public enum SetPlayerTablesPointsFaultCode
	{
		OK = 0,
		InvalidCardType = 1,
		NoCurrentOpenEvent = 2,
		UnknownError = 99
	}

	public enum SetClaimReceiptPrintedFaultCode
	{
		OK = 0,
		EventNotFound = 1,
		TicketNotFound = 2,
		NotAWinningTicket = 3,
		IsTransfer = 4,
		AlreadyClaimed = 5,
		AlreadyRedeemed = 6,
		UnknownError = 99
	}

	public enum SetTicketRedeemedFaultCode
	{
		OK = 0,
		EventNotFound = 1,
		TicketNotFound = 2,
		HasNotBeenClaimed = 3,
		AlreadyRedeemed = 4,
		UnknownError = 99
	}

	public enum QueryFaultCode
	{
		OK = 0,
		EventNotFound = 1,
		PlayerNotFound = 2,
		UnknownError = 99
	}

	#endregion SetTicketTakenRedeemed
}
