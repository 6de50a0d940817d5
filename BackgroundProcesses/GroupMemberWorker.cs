/*
 * Once a day, clears the members of groups whose expiry lies a configured number of weeks in the
 * past. Start arms an hourly timer and runs the worker immediately, and ticks restart the worker
 * only when it is idle. The worker returns unless the current hour equals the configured hour,
 * then logs each group it clears.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using DataAccess.Context;
using DataAccess.DataSource;
using log4net;

namespace BackgroundProcesses
{
    public class GroupMemberWorker
    {
        private static readonly ILog eLog = LogManager.GetLogger("group_worker");

        private BackgroundWorker _worker;
        private System.Timers.Timer _tTimer;

        public GroupMemberWorker()
        {
        }

        public void Start()
        {
            _tTimer = new System.Timers.Timer();
            _tTimer.Interval = 1000 * 60 * 60;
            _tTimer.Enabled = true;
            _tTimer.Elapsed += _tTimer_Elapsed;
            _tTimer.Start();

            _worker = new BackgroundWorker();
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerAsync();
        }

        private void _tTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Drops the tick while a run is still in progress, since RunWorkerAsync throws when
            // busy.
            if (!_worker.IsBusy)
            {
                _worker.RunWorkerAsync();
            }
        }

        private void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var now = DateTime.Now;
                var refreshHour = 23;
                int configuredHour;
                // A missing or non-numeric setting keeps hour 23; a value outside 0–23 never
                // matches, so nothing runs.
                if (int.TryParse(ConfigurationManager.AppSettings["GroupMemberRemoveHour"], out configuredHour))
                {
                    refreshHour = configuredHour;
                }

                if (now.Hour != refreshHour)
                {
                    return;
                }

                var weeksBack = 4;
                int configuredWeeks;
                // Without the setting, the default of 4 weeks (28 days) applies.
                if (int.TryParse(ConfigurationManager.AppSettings["GroupMemberWeeksBack"], out configuredWeeks))
                {
                    weeksBack = configuredWeeks;
                }

                eLog.Info("Starting Process");

                using (var ds = new DataService(new DbContext()))
                {
                    // The cutoff is weeksBack × 7 days before now, so the default of 4 selects
                    // groups that expired at least 28 days ago.
                    var groups = ds.Group.Find(m => m.ExpiryDate <= DateTime.Now.AddDays((-7) * weeksBack));
                    eLog.Info($"Found {groups.Count()} Expired Group(s)");

                    if (groups != null)
                    {
                        foreach (var group in groups)
                        {
                            // Counted before the collection is cleared, because afterwards it is
                            // null and this number is all that is left for the log.
                            var removedMembers = group.GroupMembers.Count();

                            group.GroupMembers = null;

                            // The group is saved with the cleared collection. A false result is
                            // logged as an error and the loop moves on to the next group.
                            if (ds.Group.Update(group, true))
                            {
                                eLog.Info($"Updated {group.Name}. Removed {removedMembers} Member(s)");
                            }
                            else
                            {
                                eLog.Error($"Failed to update group {group.Name}. Check database logs for more details");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                eLog.Error("Failed to update group members", ex);
            }
        }
    }
}
