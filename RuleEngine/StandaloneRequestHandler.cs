/*
 * Builds the Raceday Cars items a kiosk shows a guest. StartOverall decides from kiosk-group
 * settings and the UseRacedayCars app setting whether to run at all. It then collects one entry
 * item for the current event and zero or more prize-claim items for events with unclaimed
 * winnings. The entry helpers query the raceday service for an event, check the guest's
 * eligibility, push table points, and shape tickets-due and unclaimed tickets into a StandaloneDTO
 * through MapResult and MapResultTickets. Timings are recorded through LogServiceTiming against
 * one DataService and one session Guid shared by the whole call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;

using DataAccess;
using DataAccess.DataSource;
using Models.System;
using Models.System.DTO;
using Models.System.DTO.Engine.Standalone;
using Models.System.DTO.Engine.Standalone.RacedayCars;
using Models.System.DTO.Provider;
using Models.System.Enumerations;

using Provider.Wrapper;
using log4net;
using RacedayPromoExecInterface;
using ServiceManager = Raceday.Cars.ServiceManager;
using DataAccess.Context;

namespace RuleEngine
{
    /// <summary>
    /// Instance state is only the module label used for timing rows; everything else is passed in
    /// or created per call.
    /// </summary>
    public class StandaloneRequestHandler
    {
        #region Variables

        /// <summary>
        /// Module label written into every ServiceTiming row this class records.
        /// </summary>
        string _module = "STANDALONE";
        /// <summary>
        /// One static logger shared by all instances, under the rule-engine logger name.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("rule-engine");
        #endregion

        /// <summary>
        /// Returns the guest's Raceday Cars DTOs, possibly an empty list. Null results from the
        /// helpers are dropped, so a failed or ineligible step leaves its item out.
        /// lsKioskGroupsSettings is read only when useKioskGroup is true. diagnose is passed
        /// through so the entry helper returns failure DTOs instead of null.
        /// </summary>
        public List<StandaloneDTO> StartOverall(GuestInfo guestInfo, List<KioskGroupSettingsDTO> lsKioskGroupsSettings,
                                                    bool useKioskGroup = false, bool diagnose = false)
        {

            var lsOverallStandaloneDTO = new List<StandaloneDTO>();
            // One Guid per call ties together all timing rows written by this call and the helpers
            // it invokes.
            var sessionGroup = Guid.NewGuid();
            var sw = new Stopwatch();
            // Defaults to showing Raceday Cars; only a kiosk-group setting can turn it off.
            var raceday = true;



            #region KioskGroupSettings

                if (useKioskGroup)
                {
                   // Find returns null when no RacedayCars setting exists, in which case raceday
                   // stays true.
                   var raceDayCarsKioskGroupSetting = lsKioskGroupsSettings.Find(m => m.StandAloneType == StandaloneItemType.RacedayCars);
                   if (raceDayCarsKioskGroupSetting != null)
                   {
                       raceday = raceDayCarsKioskGroupSetting.Show;
                   }
                }

            #endregion


            #region PlayerSpecific
            // The DataService lives only for this call. Helpers use it just for timing rows, and
            // it is disposed after the final timing record.
            using (var db = new DataService(new DbContext()))
            {
                sw.Start();
                     
                #region RacedayCars
                    // Only the exact string 1 enables the feature; a missing key reads as null and
                    // falls to the disabled branch.
                    if (ConfigurationManager.AppSettings["UseRacedayCars"] == "1")
                    {
                        if (raceday)
                        {
                           // Entry item for the currently open event. It is null when there is no
                           // open event, the guest is ineligible, a service step failed without
                           // diagnose, or an exception was logged.
                           var racedayCars = StartRacedayCars(db, sessionGroup, guestInfo, diagnose);
                           if (racedayCars != null)
                           {
                                lsOverallStandaloneDTO.Add(racedayCars);
                           }

                           // Claim items are gathered independently of the entry item, so a guest
                           // may get claims even when no event is open.
                           var racedayCars_payouts = StartRaceDayCars_Payouts(db, sessionGroup,guestInfo, diagnose);
                           if (racedayCars_payouts != null)
                           {
                                // A null return means no unclaimed tickets or a logged exception,
                                // and is skipped before AddRange.
                                lsOverallStandaloneDTO.AddRange(racedayCars_payouts);
                           }

                        }
                    }
                    else
                    {
                        pLog.Info("[RACEDAY CARS] Disabled in configuration file");
                    }
                #endregion

                sw.Stop();
                // Milliseconds are divided by 10 to show hundredths, so an elapsed 1.234 s prints
                // as 00:00:01.23. Whole days are not shown, since only the Hours component is
                // used.
                var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                                    sw.Elapsed.Hours,
                                    sw.Elapsed.Minutes,
                                    sw.Elapsed.Seconds,
                                    sw.Elapsed.Milliseconds / 10);
                pLog.Debug("[STANDALONE-QUALIFICATIONS] StartOverall Time : " + elapsedTime);

                // The stopwatch is already stopped, so the recorded time covers both helpers but
                // not this write.
                LogServiceTiming(db, sessionGroup, _module, "OVERALL-STANDALONE-QUALIFICATION-ENQUIRY", sw);
            }
                #endregion

            return lsOverallStandaloneDTO;
        }

     

        /// <summary>
        /// Builds the entry item for the current event. Each rejection returns a DTO with Success
        /// false and an ErrorHint when diagnose is true, and null otherwise. Any exception is
        /// logged and yields null, even in diagnose mode.
        /// </summary>
        private StandaloneDTO StartRacedayCars(DataService db, Guid sessionGroup, GuestInfo guestInfo, bool diagnose)
        {
            // This instance is only returned on the diagnose failure paths; the success path
            // replaces it with the output of MapResult.
            var result = new StandaloneDTO();
            result.RacedayCars = new RacedayCarsDTO();
            var resultMessage = string.Empty;
            try
            {
                //SETUP
                    var sw = new Stopwatch();
                    sw.Start();
                    var currentEvent = ServiceManager.RacedayInterface.GetCurrentEventDetails();
                    // An event counts as active only if it exists, has a positive EventID, and its
                    // ticket sales close time has not yet passed.
                    if (currentEvent == null || currentEvent.EventID <= 0 || currentEvent.TicketSalesCloseTime < DateTime.Now)
                    {
                        if (diagnose)
                        {
                            result.Success = false;
                            result.ErrorHint = "Raceday Cars : No active events.";
                            return result;
                        }
                        return null;
                    }
                    // Case-insensitive tier match: a guest tier code of gold matches an eligible
                    // card type of GOLD. Find yields null when none of the types match.
                    if (currentEvent.EligibleCardTypes.ToList<string>().Find(m => m.ToUpper() == guestInfo.Tier.Code.ToUpper()) == null)
                    {
                        if (diagnose)
                        {
                            result.Success = false;
                            result.ErrorHint = "Raceday Cars : Player not eligible by card tier";
                            return result;
                        }
                        return null;
                    }

                    using (var wrapper = new Wrapper())
                    {
                        // Points are summed over the window from the event's points opening to its
                        // ticket sales closing.
                        var racedayPoints = wrapper.GetGuestPlayByAccountNumber(false, guestInfo.AccountNumber,
                                     currentEvent.PointsOpenTime, currentEvent.TicketSalesCloseTime);

                        var slotsDelta = currentEvent.PointsPerTicketSlots;
                        var tablesDelta = currentEvent.PointsPerTicketTables;

                        // Table points are pushed only when the event sets a positive
                        // points-per-ticket for tables and the guest has at least that many. For
                        // example, with 500 per ticket, 499 points skips the push and 1200 points
                        // sends 1200.
                        if (tablesDelta > 0)
                        {
                            if (racedayPoints.TablesPoints >= tablesDelta)
                            {
                                // Sends the first and last name joined by a space, the card tier
                                // lower-cased, and the table points truncated to int. Any text
                                // returned in resultMessage is treated as a failure.
                                ServiceManager.RacedayInterface.SetPlayerTablesPoints(guestInfo.AccountNumber, guestInfo.FirstName + ' ' + guestInfo.LastName, guestInfo.CardTier.ToLower()
                                              , (int)racedayPoints.TablesPoints, out resultMessage);
                            }

                            // resultMessage stays empty when the push was skipped, so that case
                            // falls through to the ticket lookup.
                            if (!string.IsNullOrEmpty(resultMessage))
                            {
                                if (diagnose)
                                {
                                    result.Success = false;
                                    result.ErrorHint = "Raceday Cars : " + resultMessage;
                                    return result;
                                }
                                return null;
                            }

                        }
                        //GET RacedayCars Items;
                        {
                            var ticketsDue = ServiceManager.RacedayInterface.GetPlayerTicketsDue(guestInfo.AccountNumber);
                            // A tickets-due record without an account number is treated the same
                            // as no record.
                            if (ticketsDue == null || string.IsNullOrEmpty(ticketsDue.AccountNumber))
                            {
                                if (diagnose)
                                {
                                    result.Success = false;
                                    result.ErrorHint = "Raceday Cars : Failed to retrieve tickets due for account number: " + guestInfo.AccountNumber;
                                    return result;
                                }
                                return null;
                            }

                            // MapResult gets the event and no result ticket, so it fills totals,
                            // selection history, event fields, prize pools and participants from
                            // the current event.
                            result = MapResult(ticketsDue, currentEvent, null);
                            var lsPlayerResults = ServiceManager.RacedayInterface.GetPlayerUnClaimedTickets(guestInfo.AccountNumber);
                            // includePayout false keeps zero-payout tickets, but transferred or
                            // redeemed tickets are still dropped. If the service returns null,
                            // ToList throws and the catch returns null.
                            result.RacedayCars.Entries = MapResultTickets(lsPlayerResults.ToList<PlayerResults>(), currentEvent.EventID, includePayout: false);

                            result.StandaloneItemType = StandaloneItemType.RacedayCars;

                            result.ProviderEnquiryHeader = new ProviderEnquiryHeader();
                            // The points fetched above travel with the DTO in its enquiry header.
                            result.ProviderEnquiryHeader.Points = racedayPoints;
                        }


                    }
                
                sw.Stop();
                var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                                                    sw.Elapsed.Hours,
                                                    sw.Elapsed.Minutes,
                                                    sw.Elapsed.Seconds,
                                                    sw.Elapsed.Milliseconds / 10);
                pLog.Debug("[STANDALONE-QUALIFICATIONS] StartOverall Time : " + elapsedTime);

                // Recorded with the same module and section labels as StartOverall's row within
                // the shared session group.
                LogServiceTiming(db, sessionGroup, _module, "OVERALL-STANDALONE-QUALIFICATION-ENQUIRY", sw);
            }
            catch (Exception expn)
            {
                // Both the exception and, if present, its inner exception are logged before
                // returning null.
                pLog.Error("[STANDALONE] Raceday Cars failed", expn);
                if (expn.InnerException != null)
                    pLog.Error("[STANDALONE] Raceday Cars failed --> INNER", expn.InnerException);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Same steps as StartRacedayCars, but the event is looked up by eventID instead of being
        /// the current one. The ticket sales close check still applies, so an event whose sales
        /// have closed produces null or a No active events hint. Unlike the other helpers, it is
        /// public and takes its DataService from the caller.
        /// </summary>
        public StandaloneDTO StartRacedayCars_ByEventID(DataService db, Guid sessionGroup, GuestInfo guestInfo, int eventID, bool diagnose)
        {
            var result = new StandaloneDTO();
            result.RacedayCars = new RacedayCarsDTO();
            var resultMessage = string.Empty;
            try
            {
                //SETUP
                var sw = new Stopwatch();
                sw.Start();
                // eventID picks the event; the validation that follows matches the current-event
                // path.
                var currentEvent = ServiceManager.RacedayInterface.GetEventDetailsByEventID(eventID);
                if (currentEvent == null || currentEvent.EventID <= 0 || currentEvent.TicketSalesCloseTime < DateTime.Now)
                {
                    if (diagnose)
                    {
                        result.Success = false;
                        result.ErrorHint = "Raceday Cars : No active events.";
                        return result;
                    }
                    return null;
                }
                if (currentEvent.EligibleCardTypes.ToList<string>().Find(m => m.ToUpper() == guestInfo.Tier.Code.ToUpper()) == null)
                {
                    if (diagnose)
                    {
                        result.Success = false;
                        result.ErrorHint = "Raceday Cars : Player not eligible by card tier";
                        return result;
                    }
                    return null;
                }

                using (var wrapper = new Wrapper())
                {
                    var racedayPoints = wrapper.GetGuestPlayByAccountNumber(false, guestInfo.AccountNumber,
                                 currentEvent.PointsOpenTime, currentEvent.TicketSalesCloseTime);

                    var slotsDelta = currentEvent.PointsPerTicketSlots;
                    var tablesDelta = currentEvent.PointsPerTicketTables;

                    if (tablesDelta > 0)
                    {
                        if (racedayPoints.TablesPoints >= tablesDelta)
                        {
                            // Same push as in StartRacedayCars: full name, lower-cased card tier,
                            // and table points truncated to int.
                            ServiceManager.RacedayInterface.SetPlayerTablesPoints(guestInfo.AccountNumber, guestInfo.FirstName + ' ' + guestInfo.LastName, guestInfo.CardTier.ToLower()
                                          , (int)racedayPoints.TablesPoints, out resultMessage);
                        }

                        if (!string.IsNullOrEmpty(resultMessage))
                        {
                            if (diagnose)
                            {
                                result.Success = false;
                                result.ErrorHint = "Raceday Cars : " + resultMessage;
                                return result;
                            }
                            return null;
                        }

                    }
                    //GET RacedayCars Items;
                    {
                        var ticketsDue = ServiceManager.RacedayInterface.GetPlayerTicketsDue(guestInfo.AccountNumber);
                        if (ticketsDue == null || string.IsNullOrEmpty(ticketsDue.AccountNumber))
                        {
                            if (diagnose)
                            {
                                result.Success = false;
                                result.ErrorHint = "Raceday Cars : Failed to retrieve tickets due for account number: " + guestInfo.AccountNumber;
                                return result;
                            }
                            return null;
                        }

                        result = MapResult(ticketsDue, currentEvent, null);
                        var lsPlayerResults = ServiceManager.RacedayInterface.GetPlayerUnClaimedTickets(guestInfo.AccountNumber);
                        result.RacedayCars.Entries = MapResultTickets(lsPlayerResults.ToList<PlayerResults>(), currentEvent.EventID, includePayout: false);

                        result.StandaloneItemType = StandaloneItemType.RacedayCars;

                        result.ProviderEnquiryHeader = new ProviderEnquiryHeader();
                        result.ProviderEnquiryHeader.Points = racedayPoints;
                    }


                }

                sw.Stop();
                var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                                                    sw.Elapsed.Hours,
                                                    sw.Elapsed.Minutes,
                                                    sw.Elapsed.Seconds,
                                                    sw.Elapsed.Milliseconds / 10);
                pLog.Debug("[STANDALONE-QUALIFICATIONS] StartOverall Time : " + elapsedTime);

                // Uses the same section label as the current-event path, so by-ID enquiries share
                // that label in the timing rows.
                LogServiceTiming(db, sessionGroup, _module, "OVERALL-STANDALONE-QUALIFICATION-ENQUIRY", sw);
            }
            catch (Exception expn)
            {
                pLog.Error("[STANDALONE] Raceday Cars failed", expn);
                if (expn.InnerException != null)
                    pLog.Error("[STANDALONE] Raceday Cars failed --> INNER", expn.InnerException);
                return null;
            }
            return result;
        }


        /// <summary>
        /// Builds one claim DTO per event that still has a payout to collect. Returns null when the
        /// guest has no unclaimed tickets or an exception occurs. Otherwise it returns a possibly
        /// empty list with at most one item per EventID.
        /// </summary>
        private List<StandaloneDTO> StartRaceDayCars_Payouts(DataService db, Guid sessionGroup, GuestInfo guestInfo, bool diagnose)
        {
            var result = new List<StandaloneDTO>();
            try
            {
                // Each element is a per-event record of the guest's unclaimed tickets; the loop
                // below walks these.
                var lsPlayerResults = ServiceManager.RacedayInterface.GetPlayerUnClaimedTickets(guestInfo.AccountNumber);
                var lsPlayerPayoutResults = ServiceManager.RacedayInterface.GetPlayerUnRedeemedTickets(guestInfo.AccountNumber);
                if (lsPlayerResults == null || lsPlayerResults.Length == 0)
                {
                    // Returns null rather than an empty list; StartOverall skips null before
                    // AddRange.
                    return null;
                }

                foreach (var payoutEvent in lsPlayerResults)
                {
                    // Events with a zero total payout have nothing to claim.
                    if (payoutEvent.TotalPayoutAmount == 0)
                    {
                        continue;
                    }

                    // Keeps at most one claim item per EventID when the service returns several
                    // records for the same event.
                    if (result.Where(m => m.RacedayCars.EventID == payoutEvent.EventID).FirstOrDefault() != null)
                    {
                        continue;
                    }

                    // Skips events whose prize collection deadline has already passed.
                    if (payoutEvent.CollectPrizesTime < DateTime.Now)
                    {
                        continue;
                    }

                    var claimPayout = new StandaloneDTO();
                    claimPayout.StandaloneItemType = StandaloneItemType.RacedayCars;
                    // With only a result ticket, MapResult takes its payout branch: event fields
                    // and prize pools come from payoutEvent, with no totals, selection history or
                    // participants. It returns a new DTO, so the item type set above is set again
                    // below.
                    claimPayout = MapResult(null, null, payoutEvent);
                    claimPayout.StandaloneItemType = StandaloneItemType.RacedayCars;
                    claimPayout.RacedayCars.Claim = true;
                    // Payout is the event total, while Entries below lists the individual winning
                    // tickets.
                    claimPayout.RacedayCars.Payout = payoutEvent.TotalPayoutAmount;
                    // includePayout true keeps only tickets with a nonzero payout that are neither
                    // transferred nor redeemed. Because payoutEvent comes from lsPlayerResults,
                    // the event filter always keeps at least one record, so Entries is a list here
                    // rather than null.
                    claimPayout.RacedayCars.Entries = MapResultTickets(lsPlayerResults.ToList<PlayerResults>(), payoutEvent.EventID, includePayout: true);


                    // An event with a total payout but no open winning ticket yields no claim
                    // item.
                    if (claimPayout.RacedayCars.Entries.Count == 0)
                    {
                        continue;
                    }

                    if (result.Where(m => m.RacedayCars.EventID == payoutEvent.EventID).FirstOrDefault() != null)
                    {
                        continue;
                    }

                    result.Add(claimPayout);
                }

            }
            catch (Exception expn)
            {
                pLog.Error("[STANDALONE] Raceday Cars failed to retreive claim items", expn);
                if (expn.InnerException != null)
                {
                    pLog.Error("[STANDALONE] Raceday Cars failed to retreive claim items--> INNER", expn.InnerException);
                }
                return null;
            }
            return result;
        }


        #region Mapping


        /// <summary>
        /// Builds a StandaloneDTO from either the current event (resultTicket null) or a result
        /// record (resultTicket set). Totals and selection history are filled only when
        /// playerTicketsDue is given. They read currentEvent.Participants, so that case needs
        /// currentEvent as well.
        /// </summary>
        private StandaloneDTO MapResult(PlayerTicketsDue playerTicketsDue, EventDetails currentEvent, PlayerResults resultTicket)
        {
            var result = new StandaloneDTO();
            result.RacedayCars = new RacedayCarsDTO();


            if (playerTicketsDue != null)
            {
                // For example, 3 slots and 2 tables tickets due with 4 slots and 1 tables taken
                // give TotalAvailable 5, TotalIssued 5 and Total 10. The slots and tables totals
                // below are then 7 and 3.
                result.TotalAvailable = playerTicketsDue.NumberOfSlotsTicketsDue + playerTicketsDue.NumberOfTablesTicketsDue;
                result.TotalIssued = playerTicketsDue.NumberOfSlotsTicketsTaken + playerTicketsDue.NumberOfTablesTicketsTaken;
                result.Total = result.TotalAvailable + result.TotalIssued;

                result.TotalAvailableSlots = playerTicketsDue.NumberOfSlotsTicketsDue;
                result.TotalIssuedSlots = playerTicketsDue.NumberOfSlotsTicketsTaken;
                result.TotalSlots = result.TotalIssuedSlots + result.TotalAvailableSlots;

                result.TotalAvailableTables = playerTicketsDue.NumberOfTablesTicketsDue;
                result.TotalIssuedTables = playerTicketsDue.NumberOfTablesTicketsTaken;
                result.TotalTables = result.TotalIssuedTables + result.TotalAvailableTables;


                result.RacedayCars.SelectionHistoryList = new List<SelectionHistoryResult>();
                // One history row per participant: its overall ticket count plus how many of this
                // guest's current selections name its draw.
                for (Int32 i = 0; i <= currentEvent.Participants.Count() - 1; i++)
                {
                    SelectionHistoryResult timesSelected = new SelectionHistoryResult();
                    timesSelected.RunnerID = currentEvent.Participants.ElementAt(i).ID;
                    timesSelected.Draw = currentEvent.Participants.ElementAt(i).DrawNumber;
                    timesSelected.TotalSelections = currentEvent.Participants.ElementAt(i).NumberOfTickets;
                    timesSelected.CustomerSpecificSelections = 0;

                    for (Int32 x = 0; x <= playerTicketsDue.CurrentSelections.Count() - 1; x++)
                    {
                        // A selection counts for a participant when its first element equals the
                        // participant's draw number. For example, current selections starting with
                        // 4, 4 and 7 give draw 4 a count of 2 and draw 7 a count of 1.
                        if (playerTicketsDue.CurrentSelections.ElementAt(x)[0] == timesSelected.Draw)
                        {
                            timesSelected.CustomerSpecificSelections = timesSelected.CustomerSpecificSelections + 1;
                        }
                    }

                    result.RacedayCars.SelectionHistoryList.Add(timesSelected);
                }
            }




            if (resultTicket == null)
            {
                // BatchSelection comes from the RacedayCarsBatchSelection app setting; only the
                // exact string 1 turns it on.
                result.RacedayCars.BatchSelection = ConfigurationManager.AppSettings["RacedayCarsBatchSelection"] == "1" ? true : false;
                result.RacedayCars.EventID = currentEvent.EventID;
                result.RacedayCars.GameType = (int)currentEvent.EventType;
                result.RacedayCars.Name = currentEvent.Name;
                result.RacedayCars.EventTime = currentEvent.EventTime;
                result.RacedayCars.CollectPrizesUntilDateTime = currentEvent.CollectPrizesTime;
                result.RacedayCars.PointsOpenTime = currentEvent.PointsOpenTime;
                // Selections is set to 1 in both branches.
                result.RacedayCars.Selections = 1;
                result.RacedayCars.TicketSalesOpenTime = currentEvent.TicketSalesOpenTime;
                result.RacedayCars.TicketSalesCloseTime = currentEvent.TicketSalesCloseTime;

                var prizePools = new List<PrizePool>();
                // Pools are numbered by finish position from 1: base pools of 500, 200 and 100
                // become finishes 1, 2 and 3 with those payouts, converted to long.
                for (Int32 i = 0; i <= currentEvent.BasePrizePools.Count() - 1; i++)
                {
                    prizePools.Add(new PrizePool
                    {
                        Finish = i + 1,
                        Payout = Convert.ToInt64(currentEvent.BasePrizePools.ElementAt(i))
                    });
                }
                result.RacedayCars.PrizePools = prizePools;

                // Participants are mapped only in this branch and only when the event has a
                // participant list; otherwise the list is left unset.
                if (currentEvent.Participants != null)
                {
                    result.RacedayCars.Participants = new List<ParticipantSimple>();
                    foreach (var participant in currentEvent.Participants)
                    {
                        var mappedParticipant = new ParticipantSimple
                        {
                            Runner = participant.Name,
                            Runner_ID = participant.ID,
                            Draw = participant.DrawNumber
                        };

                        result.RacedayCars.Participants.Add(mappedParticipant);
                    }
                }
            }
            //MAP PAYOUT TICKETS
            else
            {
                // Payout branch: the same event fields are read from the result record instead of
                // the event details, and participants are not mapped.
                result.RacedayCars.BatchSelection = ConfigurationManager.AppSettings["RacedayCarsBatchSelection"] == "1" ? true : false;
                result.RacedayCars.EventID = resultTicket.EventID;
                result.RacedayCars.GameType = (int)resultTicket.EventType;
                result.RacedayCars.Name = resultTicket.Name;
                result.RacedayCars.EventTime = resultTicket.EventTime;
                result.RacedayCars.CollectPrizesUntilDateTime = resultTicket.CollectPrizesTime;
                result.RacedayCars.PointsOpenTime = resultTicket.PointsOpenTime;
                result.RacedayCars.Selections = 1;
                result.RacedayCars.TicketSalesOpenTime = resultTicket.TicketSalesOpenTime;
                result.RacedayCars.TicketSalesCloseTime = resultTicket.TicketSalesCloseTime;

                var prizePools = new List<PrizePool>();
                for (Int32 i = 0; i <= resultTicket.BasePrizePools.Count() - 1; i++)
                {
                    prizePools.Add(new PrizePool
                    {
                        Finish = i + 1,
                        Payout = Convert.ToInt64(resultTicket.BasePrizePools.ElementAt(i))
                    });
                }
                result.RacedayCars.PrizePools = prizePools;
            }

            return result;
        }

        /// <summary>
        /// Turns the ticket records of one event into ResultTicketResult items. Returns null when
        /// the input is null or empty, or has no record for eventID. Otherwise it returns a list
        /// that may be empty after filtering.
        /// </summary>
        private List<ResultTicketResult> MapResultTickets(List<PlayerResults> lsPlayerResults, Int32 eventID, bool includePayout = false)
        {
            var results = new List<ResultTicketResult>();

            if (lsPlayerResults == null || lsPlayerResults.Count == 0)
            {
                return null;
            }

            // Narrows the records to the requested event before reading tickets.
            lsPlayerResults = lsPlayerResults.Where(m => m.EventID == eventID).ToList();

            if (lsPlayerResults == null && lsPlayerResults.Count == 0)
            {
                return null;
            }
            if (lsPlayerResults.Count == 0)
            {
                return null;
            }

            // Only the first record for the event is expanded; tickets of any later record with
            // the same EventID are not read.
            foreach (var ticket in lsPlayerResults[0].ResultTickets)
            {
                // Tickets already moved to the card or redeemed are never listed.
                if (ticket.IsTransferredToCard || ticket.IsRedeemed)
                {
                    continue;
                }
                // In payout mode only winning tickets are kept: a ticket with PayoutAmount 0 is
                // skipped, while one with 250 is listed.
                if (includePayout)
                {
                    if (ticket.PayoutAmount == 0)
                    {
                        continue;
                    }
                }

                var mappedItem = new ResultTicketResult
                {
                    ClaimedPrintedDateTime = ticket.ClaimedPrintedDateTime,
                    DateTimeIssued = ticket.DateTimeIssued,
                    IsClaimPrinted = ticket.IsClaimPrinted,
                    IsRedeemed = ticket.IsRedeemed,
                    IsTransferredToCard = ticket.IsTransferredToCard,
                    PayoutAmount = ticket.PayoutAmount,
                    RedeemedDateTime = ticket.RedeemedDateTime,
                    TerminalClaimed = ticket.TerminalClaimed,
                    TerminalIssued = ticket.TerminalIssued,
                    TerminalRedeemed = ticket.TerminalRedeemed,
                    TicketID = ticket.TicketID
                };

                // TicketSelections is created only when the ticket has selections; otherwise it is
                // left unset on the mapped item.
                if (ticket.TicketSelections != null && ticket.TicketSelections.Length > 0)
                {
                    mappedItem.TicketSelections = new List<TicketSelectionResult>();
                    foreach (var selection in ticket.TicketSelections)
                    {
                        var mappedTicketSelection = new TicketSelectionResult
                        {
                            DrawNumber = selection.DrawNumber,
                            FinishPosition = selection.FinishPosition,
                            ParticipantName = selection.ParticipantName
                        };

                        mappedItem.TicketSelections.Add(mappedTicketSelection);
                    }
                }

                results.Add(mappedItem);
            }
            return results;
        }

        #endregion



        #region Logging

        /// <summary>
        /// Writes one ServiceTiming row only when LogServiceTimingsToDatabase is exactly 1.
        /// Otherwise it does nothing, and the time appears only in the caller's debug log.
        /// </summary>
        private void LogServiceTiming(DataService db, Guid gSessionGroup, string module, string section, Stopwatch sw)
        {
            if (ConfigurationManager.AppSettings["LogServiceTimingsToDatabase"] == "1")
            {
                var timeTrackingDTO = new ServiceTiming();
                timeTrackingDTO.SessionGroup = gSessionGroup;
                timeTrackingDTO.Module = module;
                timeTrackingDTO.Section = section;
                // Records when the row is written, not when timing started.
                timeTrackingDTO.DateTime = DateTime.Now;
                // Elapsed is stored as separate components: 1.234 s becomes Hours 0, Minutes 0,
                // Seconds 1 and Milliseconds 234. This keeps full millisecond precision, unlike
                // the hundredths in the log, but whole days are not stored.
                timeTrackingDTO.Hours = sw.Elapsed.Hours;
                timeTrackingDTO.Minutes = sw.Elapsed.Minutes;
                timeTrackingDTO.Seconds = sw.Elapsed.Seconds;
                timeTrackingDTO.Milliseconds = sw.Elapsed.Milliseconds;
                db.ServiceTiming.Add(timeTrackingDTO, true);
            }
        }

        #endregion
    }
}
