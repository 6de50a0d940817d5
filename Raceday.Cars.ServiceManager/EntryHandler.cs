/*
 * Validates a ticket issue request and takes up tickets through RacedayInterface.TicketTakeup, one
 * call per selected draw, tables first and then slots. The result comes back as a Base. A failed
 * check returns at once with Success false and an ErrorHint. A failed takeup sets the same fields
 * but goes on with the remaining draws. Any exception is caught and turned into the hint.
 */
using log4net;
using Models.System.DTO.Engine;
using Models.System.DTO.Engine.Standalone.RacedayCars;
using RacedayPromoExecInterface;
using System;
using System.Linq;
namespace Raceday.Cars.ServiceManager
{
    public class EntryHandler
    {
        private static readonly ILog pLog = LogManager.GetLogger("raceday");

        /// <summary>
        /// Checks run in a fixed order, and the first that fails decides the hint. A null request
        /// throws on the GuestInfo access and lands in the catch block.
        /// </summary>
        public Base IssueTickets(IssueRequest request)
        {
            Base lBase = new Base();
            string lMessage = "";
            try
            {
                if (request.GuestInfo == null)
                {
                    lBase.Success = false;
                    pLog.Warn("[[RACEDAY CARS] Issue - Guest info is null");
                    lMessage = "Guest info is null";
                    lBase.ErrorHint = lMessage;
                    return lBase;
                }

                if (request.GuestInfo.Success == false)
                {
                    lBase.Success = false;
                    pLog.Warn("[[RACEDAY CARS] Issue - Guest info contains errors.");
                    lMessage = "Guest info contains errors";
                    lBase.ErrorHint = lMessage;
                    return lBase;
                }

                if (string.IsNullOrEmpty(request.TerminalID))
                {
                    lBase.Success = false;
                    pLog.Warn("[[RACEDAY CARS] Issue - Terminal ID cannot be empty.");
                    lMessage = "Terminal ID cannot be empty";
                    lBase.ErrorHint = lMessage;
                    return lBase;
                }

                if (request.Selections == null || request.Selections.Count == 0)
                {
                    lBase.Success = false;
                    pLog.Warn("[[RACEDAY CARS] Issue - No selections.");
                    lMessage = "No selections";
                    lBase.ErrorHint = lMessage;
                    return lBase;
                }

                // Source is matched case-insensitively, so "t" and "T" both mean tables.
                // Selections with any other source are skipped, and a null Source throws into the
                // catch block. A draw listed twice gets two takeup calls.
                var lTablesDraws = request.Selections.Where(m => m.Source.ToUpper() == "T").Select(t => t.Draw).ToList();
                var lSlotsDraws = request.Selections.Where(m => m.Source.ToUpper() == "S").Select(t => t.Draw).ToList();

                if (lTablesDraws != null && lTablesDraws.Count > 0)
                {
                    foreach (int draw in lTablesDraws)
                    {
                        // A null result counts as failure. Each call overwrites lMessage through
                        // its out parameter, so when several draws fail, for example 3 and then 7,
                        // ErrorHint holds only the message for draw 7.
                        if(RacedayInterface.TicketTakeup(request.GuestInfo.AccountNumber, request.RacedayCars.EventID, new int[] { draw }, request.TerminalID, TicketSource.Tables, out lMessage) == null)
                        {
                            lMessage = "Failed to take up tickets for tables : " + lMessage;
                            lBase.Success = false;
                            lBase.ErrorHint = lMessage;
                        }

                    }
                }

                if (lSlotsDraws != null && lSlotsDraws.Count > 0)
                {
                    foreach (int draw in lSlotsDraws)
                    {
                        // Slots get the same handling, so a slot failure replaces any earlier
                        // table failure in ErrorHint.
                        if (RacedayInterface.TicketTakeup(request.GuestInfo.AccountNumber, request.RacedayCars.EventID, new int[] { draw }, request.TerminalID, TicketSource.Slots, out lMessage) == null)
                        {
                            lMessage = "Failed to take up tickets for slots : " + lMessage;
                            lBase.Success = false;
                            lBase.ErrorHint = lMessage;
                        }
                    }
                }


            }
            catch (Exception e)
            {
                lBase.Success = false;
                lBase.ErrorHint = e.Message;
                pLog.Error("[RACEDAY CARS] Failed to issue tickets", e);
                if(e.InnerException != null)
                {
                    pLog.Error("[RACEDAY CARS] Failed to issue tickets --> INNER", e.InnerException);
                    // The inner message is appended directly after the outer one, with no
                    // separator.
                    lBase.ErrorHint = lBase.ErrorHint + "INNER --> " + e.InnerException.Message;
                }
            }

            return lBase;
            
        }


    }




}
