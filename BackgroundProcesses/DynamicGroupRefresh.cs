/*
 * Rebuilds the membership of dynamic groups from their stored player search, once a day. Start
 * arms an hourly timer and also runs the worker at once. Each tick reruns the worker unless a run
 * is still going. The worker returns unless the current hour equals the configured hour. For each
 * unexpired dynamic group whose saved JSON criteria parse, it calls the player search, deletes the
 * group's members, inserts one member per returned player and stamps the group's last update time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using DataAccess.Context;
using DataAccess.DataSource;
using Models.System;
using Models.System.DTO.Provider;
using Newtonsoft.Json;
using Provider.Wrapper;



namespace BackgroundProcesses
{
    public class DynamicGroupRefresh
    {
        private BackgroundWorker _worker;

        private System.Timers.Timer _tTimer;

        public void Start()
        {

            _tTimer = new System.Timers.Timer();
            // 60 minutes in milliseconds (3,600,000), so the worker's hour check sees each hour of
            // the day about once.
            _tTimer.Interval = 1000 * 60 * 60;
            _tTimer.Enabled = true;
            _tTimer.Elapsed += _tTimer_Elapsed;
            _tTimer.Start();

            _worker = new BackgroundWorker();
            _worker.DoWork += _worker_DoWork;
            // Runs one pass straight away, so a service started within the refresh hour does not
            // wait for the first tick.
            _worker.RunWorkerAsync();

        }

        private void _tTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // RunWorkerAsync throws while a run is in progress, so a tick that arrives during a
            // long refresh is dropped.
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
                // The default 23 means the 23:00–23:59 hour. A non-integer setting keeps it, and a
                // value outside 0–23 never matches DateTime.Hour, so no refresh runs.
                var refreshHour = 23;
                int configuredHour;
                if (int.TryParse(ConfigurationManager.AppSettings["DynamicGroupRefreshHour"], out configuredHour))
                {
                    refreshHour = configuredHour;
                }

                if (now.Hour != refreshHour)
                {
                    return;
                }

                using (var ds = new DataService(new DbContext()))
                {
                    // Only groups flagged as dynamic are rebuilt; other groups keep their members.
                    var dynamicGroups = ds.Group.Find(m => m.DynamicGroup);
                    if (dynamicGroups != null)
                    {
                        foreach (var group in dynamicGroups)
                        {
                            if (!String.IsNullOrEmpty(group.SearchCriteria))
                            {
                                // An error for one group, such as criteria that fail to
                                // deserialize or a failing search, is swallowed here so the
                                // remaining groups are still processed.
                                try
                                {
                                    var searchCriteria = JsonConvert.DeserializeObject<SegmentationSearchDTO>(group.SearchCriteria);
                                    // Once a group's expiry has passed it keeps its last
                                    // membership and is no longer refreshed.
                                    if (group.ExpiryDate >= DateTime.Now)
                                    {
                                        // Skips a group already stamped on the same day of the
                                        // month, so a second pass on the same day, such as after a
                                        // restart within the refresh hour, does not rebuild it
                                        // again.
                                        if (!group.LastUpdatedDateTime.HasValue || ((group.LastUpdatedDateTime.Value.Day) != now.Day))
                                        {
                                                using (var wrapper = new Wrapper())
                                                {
                                                    var result = wrapper.GetPlayerSearch(searchCriteria);
                                                    // On an unsuccessful search nothing is changed and
                                                    // the timestamp stays as it was, so the group is
                                                    // tried again on the next qualifying pass.
                                                    if (result.Success)
                                                    {

                                                        // Get current members
                                                        var groupMembers = ds.GroupMember.Find(m => m.GroupID == group.ID).ToList();
                                                        // Remove current members
                                                        ds.GroupMember.DeleteRange(groupMembers, true);

                                                        // With no players returned the group is left empty
                                                        // but is still stamped as updated.
                                                        if ((result.Players != null) && (result.Players.Count > 0))
                                                        {
                                                            // Add updated members
                                                            var newGrpMembers = new List<GroupMember>();
                                                            foreach (Player player in result.Players)
                                                            {
                                                                var groupMember = new GroupMember
                                                                {
                                                                    AccountNumber = player.AcctNo,
                                                                    GroupID = group.ID,
                                                                    UID = Guid.NewGuid()
                                                                };
                                                                newGrpMembers.Add(groupMember);
                                                            }
                                                            ds.GroupMember.AddRange(newGrpMembers, true);
                                                        }

                                                        //Update last updated date
                                                        group.LastUpdatedDateTime = DateTime.Now;
                                                        ds.Group.Update(group, true);
                                                    }
                                                }
                                            
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }

                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
            }



        }

    }
}
