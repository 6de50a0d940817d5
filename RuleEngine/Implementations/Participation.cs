/*
 * Decides whether a guest may take part in a promotion item, either through their tier or through
 * group membership, and whether the item's special filters let the guest through. The filters
 * cover birthday, anniversary, age, gender and signup date. Participation checks read the item's
 * participant list and count the guest's group memberships over the Dapper connection they are
 * given. Special-filter checks come in pairs: a Does...Apply method reports whether the item has a
 * filter with the matching flag, and the matching Determine... method tests the guest against that
 * filter. The date-based Determine methods fetch the guest's special dates from the provider
 * wrapper on each call, while the gender check reads the gender already on guestInfo. Every public
 * method starts one stopwatch field that the instance shares, and the elapsed time goes to the
 * timings log when that watch is stopped.
 */
using DataAccess.DataSource;
using Dapper;
using Models.System;
using Enumerations = Models.System.Enumerations;
using Models.System.DTO.Provider;
using log4net;
using System.Data.SqlClient;
using System;
using System.Diagnostics;
using RuleEngine.Interfaces;
using System.Linq;
using System.Text;

namespace RuleEngine.Implementations
{
    /// <summary>
    /// Holds no state apart from the stopwatch field, so one instance can serve many checks as long
    /// as they run one after another.
    /// </summary>
    public class Participation : IParticipation
    {
        /// <summary>
        /// Receives the "[PARTICIPANTS...]" and "[GENDER CHECK]" messages: errors when an item has
        /// no participants, and debug lines explaining why a special filter turned a guest away.
        /// </summary>
        private static readonly ILog pLog = LogManager.GetLogger("rule-engine");
        private static readonly ILog vLog = LogManager.GetLogger("verbose");
        /// <summary>
        /// Receives one "[SECTION TIMING]" line per timed method, written by
        /// Stop_DebugSectionTimings.
        /// </summary>
        private static readonly ILog tLog = LogManager.GetLogger("timings");

        /// <summary>
        /// A per-instance watch that every timed method uses. Start_DebugSectionTimings replaces it
        /// and Stop_DebugSectionTimings reads it, so timed calls on one instance must not overlap:
        /// a later start would swap out the watch that the earlier call then stops.
        /// </summary>
        private Stopwatch _sectionStopWatch;

        #region Contructors

        /// <summary>
        /// Needs no setup; the stopwatch field stays null until the first timed method runs.
        /// </summary>
        public Participation() { }


        #endregion

        #region IParticipation Implementions


        // DETERMINE PARTICIPATION

        public bool DetermineParticipation(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            // Timing starts before the guard checks, so the early returns below are timed as well.
            Start_DebugSectionTimings();

            // A null participant list and an empty one both count as having no participants.
            // Either is logged as an error and answered false before any query runs.
            if (promotionItem.PromotionItemParticipants == null)
            {
                pLog.Error("[PARTICIPANTS] There are no participants for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineParticipation");
                return false;
            }

            if (promotionItem.PromotionItemParticipants.Count == 0)
            {
                pLog.Error("[PARTICIPANTS] There are no participants for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DetermineParticipation");
                return false;
            }

            // Determine meta participant....
            string sql = String.Format(@"SELECT COUNT(PromotionItemParticipant.GroupID) FROM PromotionItem
                                        INNER JOIN 
                                        PromotionItemParticipant ON PromotionItem.ID = PromotionItemParticipant.PromotionItemID
                                        INNER JOIN 
                                        GroupMember ON PromotionItemParticipant.GroupID = GroupMember.GroupID
                                        WHERE 
                                        GroupMember.AccountNumber = @AccountNumber AND
                                        PromotionItem.ID = {0}
                                        GROUP BY PromotionItemParticipant.GroupID", promotionItem.ID);
            // The query joins the item's participants to the group memberships of this account and
            // groups by GroupID, so it yields one row per matching group. Each row's count is at
            // least 1, because the join keeps only rows whose GroupID equals one of the member's
            // GroupIDs. FirstOrDefault takes the first row's count, or 0 when no row comes back,
            // so metaCount > 0 exactly when the guest belongs to at least one participating group.
            int metaCount = dapperCon.Query<int>(sql, new { AccountNumber = guestInfo.AccountNumber }).FirstOrDefault();


            // Determine primary participant
            if (promotionItem.PromotionItemParticipants.Where(m => m.TierID == guestInfo.Tier.ID).FirstOrDefault() != null || metaCount > 0)
            {
                // Reached when a participant row names the guest's tier or the group query found a
                // membership; either one alone is enough. guestInfo.Tier must be set, since its ID
                // is read in the test.
                Stop_DebugSectionTimings("DetermineParticipation");
                return true;
            }

            // With no tier match and no group membership, the guest does not participate.
            Stop_DebugSectionTimings("DetermineParticipation");
            return false;
        }

        /// <summary>
        /// Returns the Group record of a participating group the guest belongs to. It returns null
        /// when the item has no participants, when none of its GroupIDs holds this account, or when
        /// the Group row itself is not found.
        /// </summary>
        public Models.System.Group GetGroupApplied(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();

            // Applies the same null-or-empty guard as DetermineParticipation, but answers null
            // instead of false.
            if (promotionItem.PromotionItemParticipants == null)
            {
                pLog.Error("[PARTICIPANTS] There are no participants for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("GetGroupApplied");
                return null;
            }

            if (promotionItem.PromotionItemParticipants.Count == 0)
            {
                pLog.Error("[PARTICIPANTS] There are no participants for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("GetGroupApplied");
                return null;
            }

            // Determine the group.....
            string sql = @"SELECT TOP(1) GroupID FROM GroupMember 
                                        WHERE AccountNumber = @AccountNumber 
                                        AND GroupID IN @GroupIDs";

            // Participants with a null GroupID are left out of the IN list, which may then be
            // empty and match nothing. With TOP(1) and no ORDER BY, the database picks the row
            // when the guest is in several of the listed groups.
            int? groupID = dapperCon.Query<int?>(sql, new { AccountNumber = guestInfo.AccountNumber, GroupIDs = promotionItem.PromotionItemParticipants.Where(x => x.GroupID != null).Select(t => t.GroupID).ToList() }).FirstOrDefault();

            // Querying as a nullable int lets FirstOrDefault give null when no membership row
            // matched; that case falls through to the null return below.
            if (groupID != null)
            {
                // The found ID is put into a second query that loads the whole Group row. Dapper
                // maps its columns to Group properties by name, and FirstOrDefault yields null if
                // no row is returned.
                string groupSql = String.Format(@"SELECT * FROM [Group] WHERE ID = {0}", groupID.Value);
                Models.System.Group group = dapperCon.Query<Models.System.Group>(groupSql).FirstOrDefault();
                Stop_DebugSectionTimings("GetGroupApplied");
                return group;
            }

            Stop_DebugSectionTimings("GetGroupApplied");
            return null;

        }


        /// <summary>
        /// Runs the same membership count as DetermineParticipation but leaves out the tier test,
        /// so it answers true only through group membership. A guest who qualifies by tier alone
        /// gets false here.
        /// </summary>
        public bool FormsPartOfGroup(DataService db, SqlConnection dapperCon, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();


            if (promotionItem.PromotionItemParticipants == null)
            {
                pLog.Error("[PARTICIPANTS] There are no participants for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("FormsPartOfGroup");
                return false;
            }

            if (promotionItem.PromotionItemParticipants.Count == 0)
            {
                pLog.Error("[PARTICIPANTS] There are no participants for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("FormsPartOfGroup");
                return false;
            }

            // Determine meta participant....
            string sql = String.Format(@"SELECT COUNT(PromotionItemParticipant.GroupID) FROM PromotionItem
                                        INNER JOIN 
                                        PromotionItemParticipant ON PromotionItem.ID = PromotionItemParticipant.PromotionItemID
                                        INNER JOIN 
                                        GroupMember ON PromotionItemParticipant.GroupID = GroupMember.GroupID
                                        WHERE 
                                        GroupMember.AccountNumber = @AccountNumber AND
                                        PromotionItem.ID = {0}
                                        GROUP BY PromotionItemParticipant.GroupID", promotionItem.ID);
            // As in DetermineParticipation, this is the first group's count or 0, so any value
            // above 0 means at least one membership.
            int metaCount = dapperCon.Query<int>(sql, new { AccountNumber = guestInfo.AccountNumber }).FirstOrDefault();


            if (metaCount > 0)
            {
                Stop_DebugSectionTimings("FormsPartOfGroup");
                return true;
            }

            Stop_DebugSectionTimings("FormsPartOfGroup");
            return false;
        }



        /// <summary>
        /// Looks only at the item's filters, never at the guest. A true result means some filter is
        /// switched on; it says nothing yet about whether the guest passes it.
        /// </summary>
        public bool ApplySpecialFilterParticipation(DataService db, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();

            // A missing or empty filter list is logged at debug level, unlike the error logged for
            // missing participants, and is answered false.
            if (promotionItem.PromotionItemSpecialFilters == null)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("ApplySpecialFilterParticipation");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Count == 0)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("ApplySpecialFilterParticipation");
                return false;
            }

            // One filter with any of the five flags set is enough; filters with every flag off add
            // nothing. For example, with one filter that has no flags and another with only
            // UseGender set, the count is 1 and the result is true.
            if (promotionItem.PromotionItemSpecialFilters.Where(m => m.UseAge || m.UseBirthday || m.UseGender || m.useSignup || m.UseAniversary).Count() > 0)
            {
                Stop_DebugSectionTimings("ApplySpecialFilterParticipation");
                return true;
            }

            Stop_DebugSectionTimings("ApplySpecialFilterParticipation");
            return false;
        }



        /// <summary>
        /// Reports whether some filter has UseBirthday set. DetermineBirthdaySpecialFilter reads
        /// that filter without a null check, so this should return true before that method is
        /// called.
        /// </summary>
        public bool DoesBirthdaySpecialFilterApply(PromotionItem promotionItem)
        {
            Start_DebugSectionTimings();

            if (promotionItem.PromotionItemSpecialFilters == null)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesBirthdaySpecialFilterApply");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Count == 0)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesBirthdaySpecialFilterApply");
                return false;
            }

            // List.Find returns the first matching filter or null, so any filter with the flag set
            // makes this true.
            if (promotionItem.PromotionItemSpecialFilters.Find(m => m.UseBirthday) != null)
            {
                Stop_DebugSectionTimings("DoesBirthdaySpecialFilterApply");
                return true;
            }

            Stop_DebugSectionTimings("DoesBirthdaySpecialFilterApply");
            return false;
        }

        /// <summary>
        /// Checks the guest's birth date from the provider against today, using the BirthDayType of
        /// the first filter with UseBirthday. A missing site row, a failed provider call or a
        /// missing birth date all give false.
        /// </summary>
        public bool DetermineBirthdaySpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();

            // Reads the server's local clock once; the day, week and month tests below all compare
            // against this one reading.
            DateTime cDt = DateTime.Now;

            // The site row is only tested for existence here; the birthday rule uses none of its
            // fields.
            Site site = db.Site.GetAll().FirstOrDefault();
            if (site == null)
            {
                Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                return false;
            }

            // A new provider wrapper is created on each call and disposed when the using block
            // ends, so each Determine method makes its own GetSpecialDates request.
            using (var wrapper = new Provider.Wrapper.Wrapper())
            {
                var res = wrapper.GetSpecialDates(guestInfo.AccountNumber);


                // A failed call is logged with its errors joined by commas and answered false, so
                // a provider error never lets a guest through.
                if (!res.Success)
                {
                    StringBuilder errorTemp = new StringBuilder();
                    errorTemp.Append("The provider returned an error : " + String.Join(",", res.Errors));
                    errorTemp.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                    pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + errorTemp.ToString());
                    Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                    return false;
                }
                // A guest with no birth date on record cannot match any of the day, week or month
                // rules.
                if (!res.BirthDate.HasValue)
                {
                    StringBuilder errorTemp = new StringBuilder();
                    errorTemp.Append("The customer has not defined a DOB in the Provider system: ");
                    errorTemp.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                    pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + errorTemp.ToString());
                    Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                    return false;
                }


                // Only the first filter with UseBirthday is read. Find gives null if there is
                // none, and reading BirthDayType from null would throw, which is why
                // DoesBirthdaySpecialFilterApply must return true first.
                Enumerations.SpecialDayType sd = promotionItem.PromotionItemSpecialFilters.Find(m => m.UseBirthday).BirthDayType;

                switch (sd)
                {
                    case Enumerations.SpecialDayType.Day:
                        // The day and the month are compared, not the year. A birth date on 15
                        // March matches 15 March of any year.
                        if (res.BirthDate.Value.Day == cDt.Day && res.BirthDate.Value.Month == cDt.Month)
                        {
                            Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                            return true;
                        }

                        // The rejection log records today's day number and the birth day number,
                        // not the months.
                        StringBuilder dayError = new StringBuilder();
                        dayError.Append("The customer birthdate does not fall on this day: " + cDt.Day.ToString());
                        dayError.Append("Customer DOB: " + res.BirthDate.Value.Day.ToString());
                        dayError.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                        pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + dayError.ToString());

                        Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                        return false;
                    case Enumerations.SpecialDayType.Weekly:
                        System.Globalization.CultureInfo cul = System.Globalization.CultureInfo.CurrentCulture;
                        // Week numbers use a Monday start and the FirstDay rule: week 1 is the
                        // week that holds 1 January. The birthday is moved to the current year
                        // first (29 February to 28 February), so both dates are numbered within
                        // the same year.
                        int weekNow = cul.Calendar.GetWeekOfYear(cDt, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);
                        int weekDate = cul.Calendar.GetWeekOfYear(res.BirthDate.Value.AddYears(cDt.Year - res.BirthDate.Value.Year), System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);

                        // Worked example: if 1 January falls on a Wednesday, week 1 runs Wednesday
                        // to Sunday and week 2 starts on the following Monday, the 6th. A birthday
                        // on the 6th and a current date on the 8th then both number as week 2, so
                        // they match.
                        if (weekNow == weekDate)
                        {
                            Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                            return true;
                        }
                        StringBuilder weekError = new StringBuilder();
                        weekError.Append("The customer birthdate does not fall within this week: " + weekNow.ToString());
                        weekError.Append("Customer DOB: " + res.BirthDate.Value.Day.ToString());
                        weekError.Append("Customer DOB Week: " + weekDate.ToString());
                        weekError.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                        pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + weekError.ToString());
                        Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                        return false;
                    case Enumerations.SpecialDayType.Monthly:
                        // Matches any birth date in the current calendar month, whatever its day
                        // or year.
                        if (res.BirthDate.Value.Month == cDt.Month)
                        {
                            Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                            return true;
                        }
                        StringBuilder monthError = new StringBuilder();
                        monthError.Append("The customer birthdate does not fall within month: " + cDt.Month.ToString());
                        monthError.Append("Customer DOB Month: " + res.BirthDate.Value.Month.ToString());
                        monthError.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                        pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + monthError.ToString());
                        Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                        return false;
                    // Any other SpecialDayType value turns the guest away.
                    default:
                        Stop_DebugSectionTimings("DetermineBirthdaySpecialFilter");
                        return false;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the birthday check, but for UseAge.
        /// DetermineAgeSpecialFilter reads AgeStart and AgeEnd from the filter it finds without a
        /// null check.
        /// </summary>
        public bool DoesAgeSpecialFilterApply(PromotionItem promotionItem)
        {
            Start_DebugSectionTimings();

            if (promotionItem.PromotionItemSpecialFilters == null)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesAgeSpecialFilterApply");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Count == 0)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesAgeSpecialFilterApply");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Find(m => m.UseAge) != null)
            {
                Stop_DebugSectionTimings("DoesAgeSpecialFilterApply");
                return true;
            }
            Stop_DebugSectionTimings("DoesAgeSpecialFilterApply");
            return false;
        }

        /// <summary>
        /// Works out the guest's age in whole years from the provider's birth date and accepts it
        /// when it falls inside the first UseAge filter's AgeStart to AgeEnd range. A provider
        /// failure or a missing birth date gives false without any log line.
        /// </summary>
        public bool DetermineAgeSpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();
            DateTime cDt = DateTime.Now;

            Site site = db.Site.GetAll().FirstOrDefault();
            if (site == null)
            {
                Stop_DebugSectionTimings("DetermineAgeSpecialFilter");
                return false;
            }

            using (var wrapper = new Provider.Wrapper.Wrapper())
            {
                var res = wrapper.GetSpecialDates(guestInfo.AccountNumber);
                if (!res.Success)
                {
                    Stop_DebugSectionTimings("DetermineAgeSpecialFilter");
                    return false;
                }
                if (!res.BirthDate.HasValue)
                {
                    Stop_DebugSectionTimings("DetermineAgeSpecialFilter");
                    return false;
                }

                PromotionItemSpecialFilter psf = promotionItem.PromotionItemSpecialFilters.Find(m => m.UseAge);

                // The plain year difference is one too high until this year's birthday is reached.
                // Example: a guest born on day 161 of a year 30 years ago and checked on day 60
                // gets 30 here, then 29 after the decrement.
                int age = cDt.Year - res.BirthDate.Value.Year;
                if (DateTime.Now.DayOfYear < res.BirthDate.Value.DayOfYear)
                {
                    age--;
                }
                // Both ends are inclusive: with AgeStart 18 and AgeEnd 25, ages 18 through 25 pass
                // and 26 does not.
                if (age >= psf.AgeStart && age <= psf.AgeEnd)
                {
                    Stop_DebugSectionTimings("DetermineAgeSpecialFilter");
                    return true;
                }

                StringBuilder errorStr = new StringBuilder();
                errorStr.Append("The customer does not fall between the age filters provided : ");
                errorStr.Append("Customer Age : " + age.ToString());
                errorStr.Append("Customer DOB : " + res.BirthDate.Value.ToString("yyyy/MM/dd"));
                errorStr.Append("Promotion Item ID: " + promotionItem.ID.ToString());

                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + errorStr.ToString());

                Stop_DebugSectionTimings("DetermineAgeSpecialFilter");
                return false;
            }
        }

        /// <summary>
        /// Reports whether some filter has UseGender set, using the same null-or-empty guards as
        /// the other Does methods.
        /// </summary>
        public bool DoesGenderSpecialFilterApply(PromotionItem promotionItem)
        {
            Start_DebugSectionTimings();

            if (promotionItem.PromotionItemSpecialFilters == null)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesGenderSpecialFilterApply");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Count == 0)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesGenderSpecialFilterApply");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Find(m => m.UseGender) != null)
            {
                Stop_DebugSectionTimings("DoesGenderSpecialFilterApply");
                return true;
            }
            Stop_DebugSectionTimings("DoesGenderSpecialFilterApply");

            return false;
        }

        /// <summary>
        /// Unlike the date filters, this uses the gender already on guestInfo instead of calling
        /// the provider. It reads that value under the code set that belongs to the site's provider
        /// type.
        /// </summary>
        public bool DetermineGenderSpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();

            // get the site...

            Site site = db.Site.First(m => m.ID > 0);
            // Without a site the provider type is unknown, so the guest is turned away.
            if (site == null)
            {
                Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                return false;
            }

            // Each provider type spells gender differently; the cases repeat the same steps and
            // differ only in the strings they compare.
            switch (site.ProviderType)
            {
                case Enumerations.ProviderType.Miles:
                    // Null, empty and "0" all count as unknown gender and turn the guest away,
                    // even when the filter accepts both genders.
                    if (String.IsNullOrEmpty(guestInfo.Gender))
                    {
                        pLog.Debug("[GENDER CHECK] Gender was returned as unknown --> NULL, therefore returning as not qualified");
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return false;
                    }
                    if (guestInfo.Gender == "0")
                    {
                        pLog.Debug("[GENDER CHECK] Gender was returned as unknown --> 0, therefore returning as not qualified");
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return false;
                    }

                    PromotionItemSpecialFilter milesFilter = promotionItem.PromotionItemSpecialFilters.Find(m => m.UseGender);
                    // With no UseGender filter the guest passes. Among the Determine methods, this
                    // is the only one that checks the found filter for null before using it.
                    if (milesFilter == null)
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }

                    // Male is base 2
                    if (milesFilter.Male && guestInfo.Gender == "2")
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }
                    // Female is base 1
                    if (milesFilter.Female && guestInfo.Gender == "1")
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }
                    // Male and Female are separate flags, so a filter with both set admits either
                    // known gender and one with neither admits nobody. A known gender whose flag
                    // is off, or any code other than "1" or "2", ends here as not qualified.
                    Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                    return false;
                // Velocity_RCI uses the same codes as Miles: "2" for male and "1" for female.
                case Enumerations.ProviderType.Velocity_RCI:
                    if (String.IsNullOrEmpty(guestInfo.Gender))
                    {
                        pLog.Debug("[GENDER CHECK] Gender was returned as unknown --> NULL, therefore returning as not qualified");
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return false;
                    }
                    if (guestInfo.Gender == "0")
                    {
                        pLog.Debug("[GENDER CHECK] Gender was returned as unknown --> 0, therefore returning as not qualified");
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return false;
                    }

                    PromotionItemSpecialFilter velocityFilter = promotionItem.PromotionItemSpecialFilters.Find(m => m.UseGender);
                    if (velocityFilter == null)
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }

                    // Male is base 2
                    if (velocityFilter.Male && guestInfo.Gender == "2")
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }
                    // Female is base 1
                    if (velocityFilter.Female && guestInfo.Gender == "1")
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }
                    Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                    return false;
                // NRMA sends words rather than digits. The == comparison is ordinal and
                // case-sensitive, so "Male" would not match "male".
                case Enumerations.ProviderType.NRMA:
                    if (String.IsNullOrEmpty(guestInfo.Gender))
                    {
                        pLog.Debug("[GENDER CHECK] Gender was returned as unknown --> NULL, therefore returning as not qualified");
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return false;
                    }
                    if (guestInfo.Gender == "0")
                    {
                        pLog.Debug("[GENDER CHECK] Gender was returned as unknown --> 0, therefore returning as not qualified");
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return false;
                    }

                    PromotionItemSpecialFilter nrmaFilter = promotionItem.PromotionItemSpecialFilters.Find(m => m.UseGender);
                    if (nrmaFilter == null)
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }

                    if (nrmaFilter.Male && guestInfo.Gender == "male")
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }

                    if (nrmaFilter.Female && guestInfo.Gender == "female")
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }
                    Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                    return false;
                // RedPlanet reverses the Miles digit codes, with "1" for male and "2" for female,
                // so merging this case with the Miles one would swap the result.
                case Enumerations.ProviderType.RedPlanet:
                    if (String.IsNullOrEmpty(guestInfo.Gender))
                    {
                        pLog.Debug("[GENDER CHECK] Gender was returned as unknown --> NULL, therefore returning as not qualified");
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return false;
                    }
                    if (guestInfo.Gender == "0")
                    {
                        pLog.Debug("[GENDER CHECK] Gender was returned as unknown --> 0, therefore returning as not qualified");
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return false;
                    }

                    PromotionItemSpecialFilter redPlanetFilter = promotionItem.PromotionItemSpecialFilters.Find(m => m.UseGender);
                    if (redPlanetFilter == null)
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }

                    // Male is base 1
                    if (redPlanetFilter.Male && guestInfo.Gender == "1")
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }

                    // Female is base 2
                    if (redPlanetFilter.Female && guestInfo.Gender == "2")
                    {
                        Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                        return true;
                    }
                    Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                    return false;
                // A site with no provider has no gender codes to check, so the guest is turned
                // away, as for any type not listed.
                case Enumerations.ProviderType.None:
                    Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                    return false;
                default:
                    Stop_DebugSectionTimings("DetermineGenderSpecialFilter");
                    return false;
            }
        }

        /// <summary>
        /// Reports whether some filter has UseAniversary set; DetermineAniversarySpecialFilter
        /// depends on this, because it reads the found filter without a null check.
        /// </summary>
        public bool DoesAniversarySpecialFilterApply(PromotionItem promotionItem)
        {
            Start_DebugSectionTimings();

            if (promotionItem.PromotionItemSpecialFilters == null)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesAniversarySpecialFilterApply");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Count == 0)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesAniversarySpecialFilterApply");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Find(m => m.UseAniversary) != null)
            {
                Stop_DebugSectionTimings("DoesAniversarySpecialFilterApply");
                return true;
            }

            Stop_DebugSectionTimings("DoesAniversarySpecialFilterApply");
            return false;
        }

        /// <summary>
        /// Same scheme as DetermineBirthdaySpecialFilter, applied to the provider's anniversary
        /// date and the first filter with UseAniversary. The same day, week-number and
        /// month rules apply.
        /// </summary>
        public bool DetermineAniversarySpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();

            DateTime cDt = DateTime.Now;

            Site site = db.Site.GetAll().FirstOrDefault();
            if (site == null)
            {
                Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                return false;
            }

            // As in the birthday check, a new wrapper makes one GetSpecialDates request and is
            // disposed when the using block ends.
            using (var wrapper = new Provider.Wrapper.Wrapper())
            {
                var res = wrapper.GetSpecialDates(guestInfo.AccountNumber);


                if (!res.Success)
                {
                    StringBuilder errorTemp = new StringBuilder();
                    errorTemp.Append("The provider returned an error : " + String.Join(",", res.Errors));
                    errorTemp.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                    pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + errorTemp.ToString());
                    Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                    return false;
                }
                // The anniversary date comes from the same GetSpecialDates result as the birth
                // date; if it is missing, the guest is turned away.
                if (!res.AniversaryDate.HasValue)
                {
                    StringBuilder errorTemp = new StringBuilder();
                    errorTemp.Append("The customer has not defined a Aniversary Date in the Provider system: ");
                    errorTemp.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                    pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + errorTemp.ToString());
                    Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                    return false;
                }


                // AniversaryDayType is read from the first UseAniversary filter. Find gives null
                // when there is none, so DoesAniversarySpecialFilterApply must return true first.
                Enumerations.SpecialDayType sd = promotionItem.PromotionItemSpecialFilters.Find(m => m.UseAniversary).AniversaryDayType;

                switch (sd)
                {
                    case Enumerations.SpecialDayType.Day:
                        // The day and the month are compared, as for the birthday.
                        if (res.AniversaryDate.Value.Day == cDt.Day && res.AniversaryDate.Value.Month == cDt.Month)
                        {
                            Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                            return true;
                        }

                        StringBuilder dayError = new StringBuilder();
                        dayError.Append("The customer aniversary date does not fall on this day: " + cDt.Day.ToString());
                        dayError.Append("Customer aniversary date: " + res.AniversaryDate.Value.Day.ToString());
                        dayError.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                        pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + dayError.ToString());

                        Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                        return false;
                    case Enumerations.SpecialDayType.Weekly:
                        System.Globalization.CultureInfo cul = System.Globalization.CultureInfo.CurrentCulture;
                        int weekNow = cul.Calendar.GetWeekOfYear(cDt, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);
                        // The anniversary is moved into the current year before its week is
                        // numbered, so both dates are numbered within the same year's weeks;
                        // AddYears turns 29 February into 28 February in a common year.
                        int weekDate = cul.Calendar.GetWeekOfYear(res.AniversaryDate.Value.AddYears(cDt.Year - res.AniversaryDate.Value.Year), System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Monday);

                        if (weekNow == weekDate)
                        {
                            Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                            return true;
                        }
                        StringBuilder weekError = new StringBuilder();
                        weekError.Append("The customer aniversary week does not fall within this week: " + weekNow.ToString());
                        weekError.Append("Customer aniversary: " + res.AniversaryDate.Value);
                        weekError.Append("Customer aniversary week: " + weekDate.ToString());
                        weekError.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                        pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + weekError.ToString());
                        Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                        return false;
                    case Enumerations.SpecialDayType.Monthly:
                        // Matches any anniversary in the current calendar month, whatever its day
                        // or year.
                        if (res.AniversaryDate.Value.Month == cDt.Month)
                        {
                            Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                            return true;
                        }
                        StringBuilder monthError = new StringBuilder();
                        monthError.Append("The customer aniversary does not fall within month: " + cDt.Month.ToString());
                        monthError.Append("Customer aniversary Month: " + res.AniversaryDate.Value.Month.ToString());
                        monthError.Append("Promotion Item ID: " + promotionItem.ID.ToString());
                        pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + monthError.ToString());

                        Stop_DebugSectionTimings("DetermineAniversarySpecialFilter");
                        return false;
                    // Any other SpecialDayType value turns the guest away.
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Reports whether some filter has useSignup set; DetermineSignupSpecialFilter reads that
        /// filter's dates without a null check, so this should return true first.
        /// </summary>
        public bool DoesSignupSpecialFilterApply(PromotionItem promotionItem)
        {
            Start_DebugSectionTimings();

            if (promotionItem.PromotionItemSpecialFilters == null)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesSignupSpecialFilterApply");
                return false;
            }

            if (promotionItem.PromotionItemSpecialFilters.Count == 0)
            {
                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] There are no special filters for the promotion item ID: " + promotionItem.ID.ToString());
                Stop_DebugSectionTimings("DoesSignupSpecialFilterApply");
                return false;
            }


            if (promotionItem.PromotionItemSpecialFilters.Find(m => m.useSignup) != null)
            {
                Stop_DebugSectionTimings("DoesSignupSpecialFilterApply");
                return true;
            }

            Stop_DebugSectionTimings("DoesSignupSpecialFilterApply");
            return false;
        }

        /// <summary>
        /// Accepts the guest when the provider's signup date lies between the first useSignup
        /// filter's SignupStartDate and SignupEndDate, with both ends included.
        /// </summary>
        public bool DetermineSignupSpecialFilter(DataService db, PromotionItem promotionItem, GuestInfo guestInfo)
        {
            Start_DebugSectionTimings();

            DateTime cDt = DateTime.Now;

            Site site = db.Site.GetAll().FirstOrDefault();
            if (site == null)
            {
                Stop_DebugSectionTimings("DetermineSignupSpecialFilter");
                return false;
            }

            using (var wrapper = new Provider.Wrapper.Wrapper())
            {
                var res = wrapper.GetSpecialDates(guestInfo.AccountNumber);
                if (!res.Success)
                {
                    Stop_DebugSectionTimings("DetermineSignupSpecialFilter");
                    return false;
                }
                // A missing signup date turns the guest away without a log line; only the
                // out-of-range case below is logged.
                if (!res.SignupDate.HasValue)
                {
                    Stop_DebugSectionTimings("DetermineSignupSpecialFilter");
                    return false;
                }

                PromotionItemSpecialFilter psf = promotionItem.PromotionItemSpecialFilters.Find(m => m.useSignup);

                // Both bounds are nullable and read with .Value, which throws when either is
                // empty, so a signup filter needs both dates set. Any time of day stored with them
                // takes part in the comparison: an end bound at 00:00 leaves out a signup later
                // that same day.
                if (res.SignupDate.Value >= psf.SignupStartDate.Value && res.SignupDate.Value <= psf.SignupEndDate.Value)
                {
                    Stop_DebugSectionTimings("DetermineSignupSpecialFilter");
                    return true;
                }

                StringBuilder errorStr = new StringBuilder();
                errorStr.Append("The customer has not signed up within the period supplied : ");
                errorStr.Append("Customer signup date : " + res.SignupDate.Value.ToString("yyyy/MM/dd"));
                errorStr.Append("Promotion Item ID: " + promotionItem.ID.ToString());

                pLog.Debug("[PARTICIPANTS-SPECIAL-FILTER] --> " + errorStr.ToString());

                Stop_DebugSectionTimings("DetermineSignupSpecialFilter");
                return false;
            }
        }

        #endregion


        /// <summary>
        /// Stops any watch left from an earlier call and starts a fresh one, so each timed method
        /// measures only its own run.
        /// </summary>
        private void Start_DebugSectionTimings()
        {
            if (_sectionStopWatch != null)
            {
                _sectionStopWatch.Stop();
            }
            _sectionStopWatch = new Stopwatch();
            _sectionStopWatch.Start();
        }

        /// <summary>
        /// Must come after Start_DebugSectionTimings: it reads the field without a null check, so
        /// calling it first on a new instance throws.
        /// </summary>
        private void Stop_DebugSectionTimings(String section)
        {

            _sectionStopWatch.Stop();

            // Formats the time as hours:minutes:seconds.hundredths. For 1,234 ms elapsed,
            // Milliseconds is 234 and 234 / 10 is 23, giving 00:00:01.23. Whole days are dropped,
            // since Hours only runs from 0 to 23.
            string sectionTimeSpan = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                _sectionStopWatch.Elapsed.Hours,
               _sectionStopWatch.Elapsed.Minutes,
                    _sectionStopWatch.Elapsed.Seconds,
                _sectionStopWatch.Elapsed.Milliseconds / 10);
            // Written at Debug level, so the line appears only when the timings logger is enabled
            // at that level.
            tLog.Debug("[SECTION TIMING] - " + section + " --> " + sectionTimeSpan);


        }
    }
}
