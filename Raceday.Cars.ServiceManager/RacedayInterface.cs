/*
 * Gives the rest of the program static access to the raceday promotion service. Each method builds
 * an IRaceday channel through ChannelManager with the same unsecured BasicHttpBinding and
 * ConfigManager.RacedayServiceUri, forwards its arguments unchanged, and hands the channel to
 * ChannelManager.CloseChannel in finally. The only state shared between methods is the log4net
 * logger. The read methods turn any exception from channel creation or the call into a logged
 * null. The write methods report failure in different ways: through an out string, through an out
 * string plus a null return, through a returned message, or by rethrowing. Three of them decode
 * the service's outcome from the upper-cased exception message.
 */
using log4net;
using Newtonsoft.Json;
using RacedayPromoExecInterface;
using Raceday.Cars.ServiceManager.Utils;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace Raceday.Cars.ServiceManager
{
    /// <summary>
    /// Static wrapper over the raceday promotion service. Every call builds its own channel, makes
    /// one service call and closes the channel in finally, so no channel is shared between calls or
    /// threads.
    /// </summary>
    public static class RacedayInterface
    {
        /// <summary>
        /// Get Current Event Details
        /// </summary>
        [OperationContract]
        public static EventDetails GetCurrentEventDetails()
        {
            // The variable is declared outside try so that finally can close it. Creation failures
            // inside the channel manager leave it null or default.
            IRaceday racedayClient = null;
            // The try covers channel creation as well as the service call, so exceptions raised
            // while building the channel are caught and logged by the same catch.
            try
            {
                // Each method repeats this binding: no transport security, a 5 second open timeout
                // and every size and reader quota raised to int.MaxValue so large result arrays
                // are not rejected. Change all copies together, because ConfigManager.BindingType
                // is not used here.
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // If the channel manager handed back null, this call throws
                // NullReferenceException, and the catch below turns it into a null result like any
                // other failure.
                EventDetails details = racedayClient.GetCurrentEventDetails();

                // The whole response is serialised to JSON only for the info log. A large event
                // payload produces a log line of the same size.
                string lJSON = JsonConvert.SerializeObject(details);
                // JsonConvert.SerializeObject writes a null result as the text null, so a service
                // that returns no event ends the log line with null, and the caller gets null, the
                // same value as a failure. Serialisation sits inside the try, so if it throws, the
                // method returns null even though the service answered.
                pLog.Info("[RacedayInterface] GetCurrentEventDetails" + lJSON);

                // The finally block still runs after this return, so CloseChannel is called only
                // after the result is already in hand.
                return details;
            }
            catch (Exception lExc)
            {
                // This failure line is tagged [Raceday], while the success line above uses
                // [RacedayInterface], so a log search for this method's entries needs both tags.
                pLog.Error("[Raceday] Failed to get current event details.", lExc);
                // Any failure, including channel creation, is reported to the caller only as null,
                // and the cause goes only to the log.
                return null;
            }
            finally
            {
                // This runs on the success, null and exception paths alike. racedayClient is
                // passed whether or not the assignment in try completed, so it can be null here.
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Same shape as GetCurrentEventDetails without the JSON logging. A null return covers both
        /// a failed call and a service that answered null, and the caller cannot tell the two
        /// apart.
        /// </summary>
        [OperationContract]
        public static EventDetails GetEventDetailsByEventID(Int32 eventID)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // Unlike GetCurrentEventDetails, this result is not logged.
                return racedayClient.GetEventDetailsByEventID(eventID);
            }
            catch (Exception lExc)
            {
                // eventID is appended to the log text so the failing ID can be found later; for
                // example, an eventID of 42 produces a line ending "by event ID : 42".
                pLog.Error("[Raceday] Failed to get event details by event ID : " + eventID, lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Get Player Tickets Due
        /// </summary>
        [OperationContract]
        public static PlayerTicketsDue GetPlayerTicketsDue(string accountNumber)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // Null means the call failed, whatever the account number was.
                return racedayClient.GetPlayerTicketsDue(accountNumber);
            }
            catch (Exception lExc)
            {
                // String concatenation turns a null accountNumber into nothing, so the log line
                // then ends with "Account Number : " and no value. The exception is passed
                // separately, so its stack trace is logged as well.
                pLog.Error("[Raceday] Failed to get player tickets due. Account Number : " + accountNumber, lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Failures are reported only through strError. On success it is an empty string and on any
        /// failure it holds one fixed message.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static void SetPlayerTablesPoints(string accountNumber, string playerName, string cardType, Int32 tablesPoints, out string strError)
        {
            // Every path assigns strError before the method leaves, as C# requires for an out
            // parameter: empty after a completed call, and the fixed text in catch.
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // The service call returns nothing, so success is inferred only from the absence
                // of an exception.
                racedayClient.SetPlayerTablesPoints(accountNumber, playerName, cardType, tablesPoints);
                // This line runs only after the call returns, so a throw skips it and the catch
                // supplies the error text instead.
                strError = "";
            }
            catch (Exception lExc)
            {
                // The exception and its stack trace go only to the log. strError carries only the
                // fixed text, so the cause cannot be seen by the caller.
                pLog.Error("[Raceday] Failed to set player tables points.", lExc);
                // The service error code is not inspected here, so all failures produce the same
                // text.
                strError = "[Raceday] Failed to set player tables points.";
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Ticket Takeup
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static TicketTakeupResponse TicketTakeup(string accountNumber, Int32 eventID, Int32[] ticketSelections, string terminalID, TicketSource source, out string strError)
        {
            // Takes up tickets for the selected entries. Success returns the response with an
            // empty strError, and failure returns null with a message starting with a bracketed
            // code.
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // ticketSelections is forwarded as is. A null or empty array, and the number of
                // selections compared with the tickets due, are not checked here, so the service
                // decides what happens with them.
                TicketTakeupResponse response = racedayClient.TicketTakeup(accountNumber, eventID, ticketSelections, terminalID, source);
                // strError is cleared only after the service call has returned, so a non-null
                // response always comes with an empty message.
                strError = "";
                return response;
            }
            catch (Exception lExc)
            {
                // The service reports its outcome codes as exception messages, so the message text
                // is upper-cased and matched against known codes. Renaming a code on the service
                // side drops it into the default branch.
                switch (lExc.Message.ToUpper())
                {
                    // An "OK" message is treated as success, but the method still returns null, so
                    // callers must look at strError rather than the returned value to tell the
                    // cases apart.
                    case "OK":
                        strError = ""; break;
                    // Matching uses the upper-cased message, so a service message of
                    // InvalidAccountNumber or invalidaccountnumber selects this branch. With an
                    // account number of 12345, the text becomes "[INVALIDACCOUNTNUMBER] Ticket
                    // takeup failed. Invalid account number : 12345".
                    case "INVALIDACCOUNTNUMBER":
                        strError = "[INVALIDACCOUNTNUMBER] Ticket takeup failed. Invalid account number : " + accountNumber;
                        pLog.Error(strError, lExc);
                        break;
                    case "RACEHASSTARTED":
                        strError = "[RACEHASSTARTED] Ticket takeup failed. Race has already started.";
                        pLog.Error(strError, lExc);
                        break;
                    case "INVALIDEVENTID":
                        // This branch and the account branch are the only ones that embed the
                        // caller's input. An eventID of 7 gives text ending "Invalid event ID :
                        // 7".
                        strError = "[INVALIDEVENTID] Ticket takeup failed. Invalid event ID : " + eventID;
                        pLog.Error(strError, lExc);
                        break;
                    case "INVALIDSELECTIONSFOREVENT":
                        // Which selections are valid for the event is not checked here, and the
                        // message does not say which selections were rejected.
                        strError = "[INVALIDSELECTIONSFOREVENT] Ticket takeup failed. Invalid Selections for event.";
                        pLog.Error(strError, lExc);
                        break;
                    case "QUALIFYPERIODNOTSTARTED":
                        strError = "[QUALIFYPERIODNOTSTARTED] Ticket takeup failed. Qualify period has not started yet";
                        pLog.Error(strError, lExc);
                        break;
                    // terminalID is forwarded without a check, so this branch applies only when
                    // the service itself answers with this code.
                    case "MISSINGTERMINALID":
                        strError = "[MISSINGTERMINALID] Ticket takeup failed. Terminal ID not supplied.";
                        pLog.Error(strError, lExc);
                        break;
                    // Selections are not compared with GetPlayerTicketsDue before the call, so
                    // this branch is reached only when the service rejects the count.
                    case "EXCEEDSTICKETSDUE":
                        strError = "[EXCEEDSTICKETSDUE] Ticket takeup failed. Selections exceeds tickets due.";
                        pLog.Error(strError, lExc);
                        break;
                    // A service-reported UNKNOWNERROR and an unmatched message both start with
                    // [UNKNOWNERROR]. Only the trailing text, "Unknown error." versus "Please try
                    // again.", tells them apart.
                    case "UNKNOWNERROR":
                        strError = "[UNKNOWNERROR] Ticket takeup failed. Unknown error.";
                        pLog.Error(strError, lExc);
                        break;
                    // Any message that matches no known code, including transport failures and
                    // timeouts, ends up here with a generic retry message.
                    default:
                        // lExc.Message is not copied into strError, so the caller sees only this
                        // text and the real message stays in the log.
                        strError = "[UNKNOWNERROR] Ticket takeup failed. Please try again.";
                        pLog.Error(strError, lExc);
                        break;
                }
                // Every failure path returns null with strError filled in, and success returns the
                // response with strError empty.
                return null;
            }
            finally
            {
                // This runs after the switch for every branch and after the return on success, so
                // CloseChannel is called whatever outcome strError reports.
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Failures are logged and thrown on, so the caller knows the cancel did not happen.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static void TicketCancel(string accountNumber, Int32 eventID, Int32 ticketID)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // Nothing is returned. Reaching the end of try without an exception is the only
                // sign that the cancel succeeded.
                racedayClient.TicketCancel(accountNumber, eventID, ticketID);
            }
            catch (Exception lExc)
            {
                pLog.Error("[Raceday] Failed to cancel ticket.", lExc);
                // The bare throw rethrows the same exception with its original stack trace. The
                // finally block calls CloseChannel before the exception reaches the caller.
                throw;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Records that a claim receipt was printed. An empty strError means success.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static void SetClaimReceiptPrinted(string accountNumber, Int32 ticketID, DateTime dateTimePrinted, string terminalID, string user,
            out string strError)
        {
            IRaceday racedayClient = null;
            // Assigned before try because not every catch branch sets the out parameter.
            strError = "";
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // On success nothing after this touches strError, so it keeps the empty string set
                // before try.
                racedayClient.SetClaimReceiptPrinted(accountNumber, ticketID, dateTimePrinted, terminalID, user);
            }
            catch (Exception lExc)
            {
                // Same message-to-code matching as in TicketTakeup.
                switch (lExc.Message.ToUpper())
                {
                    // An exception whose message reads OK, in any letter case, counts as success
                    // and leaves strError empty, just like a call that returned normally.
                    case "OK":
                        strError = ""; break;
                    // Unlike in TicketTakeup, these messages carry no bracketed code, so callers
                    // can match only on the full text.
                    case "EVENTNOTFOUND":
                        strError = "Failed to claim Ticket. Event could not be found.";
                        pLog.Error(strError, lExc); break;
                    case "TICKETNOTFOUND":
                        strError = "Failed to claim Ticket. Ticket could not be found.";
                        pLog.Error(strError, lExc); break;
                    case "NOTAWINNINGTICKET":
                        strError = "Failed to claim Ticket. The Ticket ID was found but has no payout.";
                        pLog.Error(strError, lExc); break;
                    case "ISTRANSFER":
                        strError = "Failed to claim Ticket. The payout was or is being made through EBS.";
                        pLog.Error(strError, lExc); break;
                    case "ALREADYCLAIMED":
                        strError = "Failed to claim Ticket. Ticket has already been claimed.";
                        pLog.Error(strError, lExc); break;
                    case "ALREADYREDEEMED":
                        strError = "Failed to claim Ticket. Ticket has already been redeemed.";
                        pLog.Error(strError, lExc); break;
                    // UNKNOWNERROR and default give the caller the same strError. They differ only
                    // in what is logged: the display text here, and a fixed [Raceday] line in
                    // default.
                    case "UNKNOWNERROR":
                        strError = "Failed to claim Ticket. Please try again.";
                        pLog.Error(strError, lExc); break;
                    // Unrecognised messages, including transport failures and timeouts, get a
                    // generic retry message.
                    default:
                        strError = "Failed to claim Ticket. Please try again.";
                        pLog.Error("[Raceday] Failed to set claim receipt printed.", lExc);
                        break;
                }
            }
            finally
            {
                // CloseChannel runs after the switch, so a failed claim still hands the channel
                // over for closing.
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Returns an empty string on success, otherwise a message for display.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static string SetTicketRedeemed(string accountNumber, Int32 ticketID, DateTime dateTimeRedeemed
            , string terminalID, string user)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // The service call has no result. Success is signalled to the caller only by the
                // empty string on the next line.
                racedayClient.SetTicketRedeemed(accountNumber, ticketID, dateTimeRedeemed, terminalID, user);
                return "";
            }
            catch (Exception lExc)
            {
                // Errors come back as the return value here instead of through an out parameter.
                // An empty string means success or "OK".
                switch (lExc.Message.ToUpper())
                {
                    // An exception reading OK, in any letter case, returns the same empty string
                    // as a normal completion, so the caller sees success.
                    case "OK":
                        return "";
                    case "EVENTNOTFOUND":
                        string strEventNotFoundErrMsg = "Failed to redeem Ticket. Event could not be found.";
                        pLog.Error(strEventNotFoundErrMsg, lExc);
                        return strEventNotFoundErrMsg;
                    case "TICKETNOTFOUND":
                        string strTicketNotFoundErrMsg = "Failed to redeem Ticket. Ticket could not be found.";
                        pLog.Error(strTicketNotFoundErrMsg, lExc);
                        return strTicketNotFoundErrMsg;
                    // Returned when the service reports the ticket as not yet claimed. Claim
                    // failures are reported by SetClaimReceiptPrinted, whose messages start with
                    // "Failed to claim Ticket".
                    case "HASNOTBEENCLAIMED":
                        string strHasNotBeenClaimedErrMsg = "Failed to redeem Ticket. Ticket has not been claimed.";
                        pLog.Error(strHasNotBeenClaimedErrMsg, lExc);
                        return strHasNotBeenClaimedErrMsg;
                    // The same code also appears in SetClaimReceiptPrinted, where it is worded as
                    // a claim failure; here it is worded as a redeem failure.
                    case "ALREADYREDEEMED":
                        string strAlreadyRedeemedErrMsg = "Failed to redeem Ticket. Ticket has already been redeemed.";
                        pLog.Error(strAlreadyRedeemedErrMsg, lExc);
                        return strAlreadyRedeemedErrMsg;
                    case "UNKNOWNERROR":
                        string strUnknownErrMsg = "Failed to redeem Ticket. Please try again.";
                        pLog.Error(strUnknownErrMsg, lExc);
                        return strUnknownErrMsg;
                    // Unmatched messages are returned as they are and are not logged, so raw
                    // transport or service text can reach the caller.
                    default:
                        // The original message is returned, not the upper-cased copy used for
                        // matching, so a service message of Timeout comes back as Timeout.
                        return lExc.Message;
                }
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// The remaining read methods follow one pattern: they return the service result, or null
        /// on any failure after logging it. An empty array from the service is passed through
        /// unchanged.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static PlayerResults GetPlayerResults(string accountNumber, Int32 eventID)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                return racedayClient.GetPlayerResults(accountNumber, eventID);
            }
            catch (Exception lExc)
            {
                // This log text, like that of the read methods below it, names neither
                // accountNumber nor eventID. GetEventDetailsByEventID and GetPlayerTicketsDue do
                // include their argument.
                pLog.Error("[Raceday] Failed to get player results.", lExc);
                // A null here can also come from a service that answered null, because the try
                // returns the service value unchanged.
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// A null array signals failure, while an empty array comes straight from the service, so
        /// callers must check for null before reading Length.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static PlayerResults[] GetPlayerAllResults(string accountNumber)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                return racedayClient.GetPlayerAllResults(accountNumber);
            }
            catch (Exception lExc)
            {
                pLog.Error("[Raceday] Failed to get player all results.", lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Both bounds are passed straight to the service, and no order or kind check is done here.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static EventSummary[] GetEvents(DateTime fromEventTime, DateTime toEventTime)
        {
            // The two DateTime values are forwarded exactly as received, and no conversion between
            // local and UTC time is done here.
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                return racedayClient.GetEvents(fromEventTime, toEventTime);
            }
            catch (Exception lExc)
            {
                // The two bounds are not included in the log text, so a failing range cannot be
                // read back from the log.
                pLog.Error("[Raceday] Failed to get events.", lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// This method and the claimed, redeemed and all-ticket queries below take only eventID and
        /// return PlayerResults arrays, and they all handle failure the same way.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static PlayerResults[] GetEventWinningPlayerResults(Int32 eventID)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                return racedayClient.GetEventWinningPlayerResults(eventID);
            }
            catch (Exception lExc)
            {
                pLog.Error("[Raceday] Failed to get event winning player results.", lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static PlayerResults[] GetEventClaimedTickets(Int32 eventID)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                return racedayClient.GetEventClaimedTickets(eventID);
            }
            catch (Exception lExc)
            {
                // The catch ignores the exception's message, so, unlike SetClaimReceiptPrinted, no
                // outcome code is decoded here and every failure becomes null.
                pLog.Error("[Raceday] Failed to get event claimed tickets.", lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static PlayerResults[] GetEventRedeemedTickets(Int32 eventID)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                return racedayClient.GetEventRedeemedTickets(eventID);
            }
            catch (Exception lExc)
            {
                pLog.Error("[Raceday] Failed to get event redeemed tickets.", lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static PlayerResults[] GetEventAllTickets(Int32 eventID)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                return racedayClient.GetEventAllTickets(eventID);
            }
            catch (Exception lExc)
            {
                pLog.Error("[Raceday] Failed to get event all tickets.", lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static PlayerResults[] GetPlayerUnClaimedTickets(string accountNumber)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                // accountNumber is forwarded without a null or empty check, so the service decides
                // how such values are handled.
                return racedayClient.GetPlayerUnClaimedTickets(accountNumber);
            }
            catch (Exception lExc)
            {
                pLog.Error("[Raceday] Failed to get player unclaimed tickets.", lExc);
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        [OperationContract]
        [FaultContract(typeof(FaultException))]
        public static PlayerResults[] GetPlayerUnRedeemedTickets(string accountNumber)
        {
            IRaceday racedayClient = null;
            try
            {
                racedayClient = ChannelManager.CreateChannel<IRaceday>(
                    new BasicHttpBinding(BasicHttpSecurityMode.None)
                    {
                        OpenTimeout = new TimeSpan(0, 0, 0, 5, 0),
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue,
                        ReaderQuotas = new XmlDictionaryReaderQuotas()
                        {
                            MaxArrayLength = int.MaxValue,
                            MaxBytesPerRead = int.MaxValue,
                            MaxDepth = int.MaxValue,
                            MaxNameTableCharCount = int.MaxValue,
                            MaxStringContentLength = int.MaxValue
                        }
                    }, ConfigManager.RacedayServiceUri);

                return racedayClient.GetPlayerUnRedeemedTickets(accountNumber);
            }
            catch (Exception lExc)
            {
                pLog.Error("[Raceday] Failed to get player unredeemed tickets.", lExc);
                // Failure returns null, as in GetPlayerUnClaimedTickets, so callers that iterate
                // the result have to test for null first.
                return null;
            }
            finally
            {
                ChannelManager.CloseChannel<IRaceday>(racedayClient);
            }
        }

        /// <summary>
        /// Shares the "raceday" logger name with ChannelFactory, so both write to the same log
        /// output.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("raceday");
    }
}
