/*
 * Decides whether a promotion item can be issued now by checking the current local time against
 * each of its periods. Every exit of DetermineValidIssuePeriod stops the stopwatch it started, so
 * each call logs one timing entry.
 */
using Models.System;
using RuleEngine.Interfaces;
using System;
using System.Diagnostics;

namespace RuleEngine.Implementations
{
    public class Period : IPeriod
    {
        private static readonly log4net.ILog pLog = log4net.LogManager.GetLogger("rule-engine"); 
        private static readonly log4net.ILog vLog = log4net.LogManager.GetLogger("verbose");
        private static readonly log4net.ILog tLog = log4net.LogManager.GetLogger("timings");

        /// <summary>
        /// Returns true if any period contains the current time, bounds inclusive. The loop never
        /// breaks, so message ends up describing the last inactive period. It can be set even when
        /// the result is true, and it keeps the caller's value if all periods are active.
        /// </summary>
        public bool DetermineValidIssuePeriod(PromotionItem promotionItem, ref string message)
        {
            bool isValidPeriod = false;

            Start_DebugSectionTimings();

            // A null list and an empty list both return false with the same message.
            if (promotionItem.PromotionItemPeriods == null)
            {
                pLog.Error("[PARTICIPANTS] There are no periods for the promotion item ID: "+ promotionItem.ID);
                message = "No periods set";
                Stop_DebugSectionTimings("DetermineValidIssuePeriod");
                return isValidPeriod;
            }

            if (promotionItem.PromotionItemPeriods.Count == 0)
            {
                pLog.Error("[PERIOD] There are no periods for the promotion item ID: " + promotionItem.ID);
                message = "No periods set";
                Stop_DebugSectionTimings("DetermineValidIssuePeriod");
                return isValidPeriod;
            }

            foreach (PromotionItemPeriod period in promotionItem.PromotionItemPeriods)
            {

                // DateTime.Now is read separately for each bound.
                if (DateTime.Now >= period.StartDateTime && DateTime.Now <= period.EndDateTime)
                {
                    isValidPeriod = true;
                }
                else
                {
                    message = "Active period : " + period.StartDateTime.ToString("yyyy/MM/dd HH:mm") + " - " + period.EndDateTime.ToString("yyyy/MM/dd HH:mm");
                    pLog.Warn("[PERIODS] This promotion item is not within an active period : ID: " + promotionItem.ID + " : " + message);
                }
            }

            Stop_DebugSectionTimings("DetermineValidIssuePeriod");

            return isValidPeriod;
        }

        #region "Debug Section Timings"

        /// <summary>
        /// This is shared per instance, so Stop_DebugSectionTimings needs Start_DebugSectionTimings
        /// to run first on the same object.
        /// </summary>
        private Stopwatch _sectionStopWatch;

        private void Start_DebugSectionTimings()
        {
            _sectionStopWatch?.Stop();
            _sectionStopWatch = new Stopwatch();
            _sectionStopWatch.Start();
        }

        private void Stop_DebugSectionTimings(string section)
        {
            _sectionStopWatch.Stop();
            TimeSpan ts = _sectionStopWatch.Elapsed;
            // Shows hundredths of a second, so 1 s 234 ms prints as 00:00:01.23.
            string elapsedTime = $"{ts.Hours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 10:00}";
            tLog.Debug("[SECTION TIMING] - " + section + " --> " + elapsedTime);
        }

        #endregion

    }
}
