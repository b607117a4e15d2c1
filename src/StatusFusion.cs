/*
 * Merges live sensor readings with alarm and test records downloaded from a device's log into one
 * event history for a single device. Live readings open and close Alarm and BatteryLow events,
 * downloaded starts and ends, each known only to a time window, become DownloadAlarm and Test
 * events, and link status becomes CommunicationLost events. A DownloadAlarm that could be the same
 * event as a live Alarm on its port and channel is linked as a candidate and hidden from the alarm
 * list until it is matched or loses every candidate. Public entry points hold _sync, and every
 * change is pushed to DeviceStatusWindow.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// Keeps one device's events in per-type lists and reports each addition or change to the
    /// status window; events the user removes while still open go to matching zombie lists so a
    /// later end can bring them back.
    /// </summary>
    public class StatusFusion
    {
        /// <summary>
        /// Live alarms indexed by port, then channel, each inner list in creation order; AddAlarm
        /// grows the outer lists on demand, so a missing index means no alarm has ever been seen
        /// there.
        /// </summary>
        private List<List<List<Alarm>>> _alarm;
        /// <summary>
        /// Downloaded alarms indexed by port, then channel, grown on demand by AddDownloadAlarm the
        /// same way as _alarm.
        /// </summary>
        private List<List<List<DownloadAlarm>>> _download_alarm;
        /// <summary>
        /// Merged alarm list shown to the user: every live Alarm plus each DownloadAlarm that has
        /// no candidate live alarm and no match, kept in start order where the start is known.
        /// </summary>
        private List<CommonAlarm> _all_alarm;
        private List<Test> _test;
        private List<BatteryLow> _battery_low;
        private List<CommunicationLost> _communication_lost;
        /// <summary>
        /// Alarms the user removed before they ended; UpdateAlarm moves them back into _all_alarm
        /// when they change again.
        /// </summary>
        private List<CommonAlarm> _all_alarm_zombie;
        private List<Test> _test_zombie;
        private List<BatteryLow> _battery_low_zombie;
        private List<CommunicationLost> _communication_lost_zombie;
        /// <summary>
        /// Lock object taken by every public method so reader-thread updates and UI reads of the
        /// lists do not interleave.
        /// </summary>
        private object _sync;
        /// <summary>
        /// Device clock of the latest reading, or local time when the reading carried no clock; it
        /// decides when a downloaded end is old enough to be matched for good.
        /// </summary>
        private DateTime _last_current_update;
        private int _device_id;
        private ChartData _chart;
        private TViewEventLog _event_log;

        public StatusFusion(int tvid, ChartData chart, TViewEventLog event_log)
        {
            _alarm = new List<List<List<Alarm>>>();
            _download_alarm = new List<List<List<DownloadAlarm>>>();
            _all_alarm = new List<CommonAlarm>();
            _test = new List<Test>();
            _battery_low = new List<BatteryLow>();
            _communication_lost = new List<CommunicationLost>();
            _all_alarm_zombie = new List<CommonAlarm>();
            _test_zombie = new List<Test>();
            _battery_low_zombie = new List<BatteryLow>();
            _communication_lost_zombie = new List<CommunicationLost>();
            _sync = new object();
            // Year 1 marks that no reading has arrived yet; AddNewCurrent tests the year to
            // recognise its first call.
            _last_current_update = new DateTime(1, 1, 1, 0, 0, 0);
            _device_id = tvid;
            _chart = chart;
            _event_log = event_log;
        }

        public int DeviceDataID { get { return _device_id; } private set { _device_id = value; } }
        public ChartData Chart { get { return _chart; } private set { _chart = value; } }
        public TViewEventLog EventLog { get { return _event_log; } private set { _event_log = value; } }

        /// <summary>
        /// Returns false as soon as the two alarms' times cannot overlap, true otherwise. Port and
        /// channel must agree, a known live start must sit inside the logged start window, a live
        /// end may not precede the logged start window, a known live start may not follow the
        /// logged end window, and an ended logged alarm needs the live end inside its end window.
        /// For example, with a logged start window of 9:55 to 10:00, a live start at 9:58 passes
        /// and one at 10:01 fails.
        /// </summary>
        private bool PossibleMatch(DownloadAlarm download_alarm, Alarm alarm)
        {
            if (download_alarm.Port != alarm.Port || download_alarm.Channel != alarm.Channel) return false;

            if (download_alarm.StartKnown)
            {
                if (alarm.StartKnown)
                {
                    if (download_alarm.EarliestStart > alarm.Start || download_alarm.LatestStart < alarm.Start) return false;
                }
                if (alarm.IsEnded)
                {
                    if (alarm.End < download_alarm.EarliestStart) return false;
                }
            }
            if (alarm.StartKnown)
            {
                if (download_alarm.IsEnded)
                {
                    if (alarm.Start > download_alarm.LatestEnd) return false;
                }
            }
            if (download_alarm.IsEnded)
            {
                if (alarm.IsEnded)
                {
                    // The live end must fall inside the logged end window, or the pair is
                    // rejected.
                    if (alarm.End < download_alarm.EarliestEnd || alarm.End > download_alarm.LatestEnd) return false;
                }
                else
                {
                    // The live alarm is still open, yet the newest reading is already past the
                    // logged end window, so the two cannot be the same event.
                    if (_last_current_update > download_alarm.LatestEnd) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Inserts into _all_alarm, shows the alarm in the status window and queues its alert, so
        /// each call is one user-visible notification. With starts [10:00, 10:05, 10:20] and a new
        /// 10:10 start, the walk passes 10:20, stops at 10:05 and inserts at index 2.
        /// </summary>
        private void AddAllAlarm(CommonAlarm common_alarm)
        {
            // An alarm with no known start keeps this value and is appended at the end of the
            // list.
            int i = _all_alarm.Count - 1;
            if (common_alarm.StartKnown)
            /* alarms are sorted by start time, so if we know start time, we can sort it in where it belongs */
            {
                i = _all_alarm.Count - 1;
                while (i >= 0)
                {
                    // An entry with an unknown start also stops the walk, so a known-start alarm
                    // never moves in front of one.
                    if (!_all_alarm[i].StartKnown || _all_alarm[i].StartForSorting() <= common_alarm.StartForSorting()) break;
                    i--;
                }
            }

            _all_alarm.Insert(i + 1, common_alarm);
            DeviceStatusWindow.Instance.AddAlarm(this, common_alarm);
            common_alarm.AddAlert(_device_id);
        }
        /// <summary>
        /// Only open events go to the zombie list; an ended event removed by the user is dropped
        /// for good, since it can no longer change.
        /// </summary>
        private void RemoveAllAlarm(CommonAlarm common_alarm, bool can_zombie)
        {
            if (can_zombie && !common_alarm.IsEnded) _all_alarm_zombie.Add(common_alarm);
            _all_alarm.Remove(common_alarm);
        }
        /// <summary>
        /// A zombie alarm that changes is put back at the end of _all_alarm and added to the window
        /// again rather than updated, because the window no longer holds it.
        /// </summary>
        private void UpdateAlarm(CommonAlarm common_alarm)
        {
            if (_all_alarm_zombie.Contains(common_alarm))
            {
                _all_alarm_zombie.Remove(common_alarm);
                _all_alarm.Add(common_alarm);
                DeviceStatusWindow.Instance.AddAlarm(this, common_alarm);
            }
            else DeviceStatusWindow.Instance.UpdateAlarm(this, common_alarm);
        }

        /// <summary>
        /// Same insertion scheme as AddAllAlarm, ordered by EarliestStart; tests with no known
        /// start are appended at the end, and no alert is queued here.
        /// </summary>
        private void AddTest(Test test)
        {
            int i = _test.Count - 1;
            if (test.StartKnown)
            /* tests are sorted by start time, so if we know start time, we can sort it in where it belongs */
            {
                i = _test.Count - 1;
                while (i >= 0)
                {
                    if (!_test[i].StartKnown || _test[i].EarliestStart <= test.EarliestStart) break;
                    i--;
                }
            }
            _test.Insert(i + 1, test);
            DeviceStatusWindow.Instance.AddTest(this, test);
        }
        private void RemoveTest(Test test, bool can_zombie)
        {
            if (can_zombie && !test.IsEnded) _test_zombie.Add(test);
            _test.Remove(test);
        }
        private void UpdateTest(Test test)
        {
            if (_test_zombie.Contains(test))
            {
                _test_zombie.Remove(test);
                _test.Add(test);
                DeviceStatusWindow.Instance.AddTest(this, test);
            }
            else DeviceStatusWindow.Instance.UpdateTest(this, test);
        }

        /// <summary>
        /// Every CommunicationLost here has a start, so the insertion walk always runs and stops at
        /// the last entry starting no later than the new one.
        /// </summary>
        private void AddCommunicationLost(CommunicationLost communication_lost)
        {
            int i = _communication_lost.Count - 1;
            i = _communication_lost.Count - 1;
            while (i >= 0)
            {
                if (_communication_lost[i].Start <= communication_lost.Start) break;
                i--;
            }
            _communication_lost.Insert(i + 1, communication_lost);
            DeviceStatusWindow.Instance.AddCommuncationLost(this, communication_lost);
        }
        private void RemoveCommunicationLost(CommunicationLost communication_lost, bool can_zombie)
        {
            if (can_zombie && !communication_lost.IsEnded) _communication_lost_zombie.Add(communication_lost);
            _communication_lost.Remove(communication_lost);
        }
        private void UpdateCommunicationLost(CommunicationLost communication_lost)
        {
            if (_communication_lost_zombie.Contains(communication_lost))
            {
                _communication_lost_zombie.Remove(communication_lost);
                _communication_lost.Add(communication_lost);
                DeviceStatusWindow.Instance.AddCommuncationLost(this, communication_lost);
            }
            else DeviceStatusWindow.Instance.UpdateCommunicationLost(this, communication_lost);
        }

        /// <summary>
        /// Inserts in start order; every BatteryLow is created with a start in AddNewCurrent, so no
        /// unknown-start case arises.
        /// </summary>
        private void AddBatteryLow(BatteryLow battery_low)
        {
            int i = _battery_low.Count - 1;
            while (i >= 0)
            {
                if (_battery_low[i].Start <= battery_low.Start) break;
                i--;
            }
            _battery_low.Insert(i + 1, battery_low);
            DeviceStatusWindow.Instance.AddBatteryLow(this, battery_low);
        }
        private void RemoveBatteryLow(BatteryLow battery_low, bool can_zombie)
        {
            if (can_zombie && !battery_low.IsEnded) _battery_low_zombie.Add(battery_low);
            _battery_low.Remove(battery_low);
        }
        private void UpdateBatteryLow(BatteryLow battery_low)
        {
            if (_battery_low_zombie.Contains(battery_low))
            {
                _battery_low_zombie.Remove(battery_low);
                _battery_low.Add(battery_low);
                DeviceStatusWindow.Instance.AddBatteryLow(this, battery_low);
            }
            else DeviceStatusWindow.Instance.UpdateBatteryLow(this, battery_low);
        }

        /// <summary>
        /// The first candidate hides the download alarm from _all_alarm, because the live alarm
        /// already shown there is presumed to be the same event. The link is kept both ways so
        /// either side can later drop it.
        /// </summary>
        private void AddPossibleMatch(DownloadAlarm download_alarm, Alarm alarm)
        {
            // When called before AddDownloadAlarm has stored a new download alarm, it is not in
            // _all_alarm yet and the removal does nothing; AddDownloadAlarm then skips adding it
            // because it already has a candidate.
            if (download_alarm.PossibleMatchingAlarms.Count() == 0) RemoveAllAlarm(download_alarm, false);
            download_alarm.PossibleMatchingAlarms.Add(alarm);
            alarm.PossibleMatchingDownloadAlarms.Add(download_alarm);
        }
        /// <summary>
        /// Unlinks both directions; once the last candidate is gone and no match was made, the
        /// download alarm is shown on its own again, which also queues its alert anew.
        /// </summary>
        private void RemovePossibleMatch(DownloadAlarm download_alarm, Alarm alarm)
        {
            download_alarm.PossibleMatchingAlarms.Remove(alarm);
            alarm.PossibleMatchingDownloadAlarms.Remove(download_alarm);
            if (download_alarm.PossibleMatchingAlarms.Count() == 0 && download_alarm.MatchingAlarm == null) AddAllAlarm(download_alarm);
        }
        /// <summary>
        /// Links the pair for good and drops every other candidate on both sides.
        /// </summary>
        private void MakeMatch(Alarm alarm, DownloadAlarm download_alarm)
        {
            /* assumes download_alarm already ended */
            download_alarm.MatchingAlarm = alarm;
            // MatchingAlarm is set before the candidate lists are cleared, so RemovePossibleMatch
            // sees a match and leaves this download alarm hidden. Other download alarms that lose
            // their last candidate here are shown again.
            alarm.MatchingDownloadAlarm = download_alarm;

            while (download_alarm.PossibleMatchingAlarms.Count() > 0) RemovePossibleMatch(download_alarm, download_alarm.PossibleMatchingAlarms[0]);
            while (alarm.PossibleMatchingDownloadAlarms.Count() > 0) RemovePossibleMatch(alarm.PossibleMatchingDownloadAlarms[0], alarm);
        }

        /// <summary>
        /// Files the download alarm under its port and channel and shows it only if no candidate
        /// live alarm was found before this call.
        /// </summary>
        private void AddDownloadAlarm(DownloadAlarm download_alarm)
        {
            while (download_alarm.Port >= _download_alarm.Count()) _download_alarm.Add(new List<List<DownloadAlarm>>());
            while (download_alarm.Channel >= _download_alarm[download_alarm.Port].Count()) _download_alarm[download_alarm.Port].Add(new List<DownloadAlarm>());

            _download_alarm[download_alarm.Port][download_alarm.Channel].Add(download_alarm);

            if (download_alarm.PossibleMatchingAlarms.Count() == 0) AddAllAlarm(download_alarm);
        }

        /// <summary>
        /// Files the live alarm under its port and channel and always shows it, queuing its alert
        /// through AddAllAlarm.
        /// </summary>
        private void AddAlarm(Alarm alarm)
        {
            while (alarm.Port >= _alarm.Count()) _alarm.Add(new List<List<Alarm>>());
            while (alarm.Channel >= _alarm[alarm.Port].Count()) _alarm[alarm.Port].Add(new List<Alarm>());

            _alarm[alarm.Port][alarm.Channel].Add(alarm);

            AddAllAlarm(alarm);
        }

        /// <summary>
        /// Handles one logged alarm edge whose time is known only to lie between earliest and
        /// latest. A start creates a new DownloadAlarm and collects candidates among unmatched live
        /// alarms on the same port and channel. An end closes the newest open download alarm with
        /// the same limit, or creates an end-only alarm if there is none, and then matches it once
        /// the live clock has passed its end window.
        /// </summary>
        protected void AddDownloadAlarm(DateTime earliest, DateTime latest, int port, int channel, AlarmLimit limit, bool is_start)
        {
            DownloadAlarm download_alarm = null;
            if (is_start)
            {
                download_alarm = new DownloadAlarm(port, channel, limit);
                download_alarm.StartKnown = true;
                download_alarm.EarliestStart = earliest;
                download_alarm.LatestStart = latest;

                // The bounds checks guard the on-demand index lists, since this port or channel
                // may never have had a live alarm.
                if (_alarm.Count() > port && _alarm[port].Count() > channel)
                {
                    foreach (Alarm al in _alarm[port][channel])
                    {
                        if (al.MatchingDownloadAlarm == null && PossibleMatch(download_alarm, al))
                        {
                            AddPossibleMatch(download_alarm, al);
                        }
                    }
                }

                AddDownloadAlarm(download_alarm);
                return;
            }
            //is not a start then must be an end
            if (_download_alarm.Count() > port && _download_alarm[port].Count() > channel)
            {
                // Walks from newest to oldest so an end closes the most recent open start with the
                // same limit.
                for (int i = _download_alarm[port][channel].Count() - 1; i >= 0; i--)
                {
                    DownloadAlarm da = _download_alarm[port][channel][i];
                    // The start window must not lie after the end window, and an alarm with no
                    // known start accepts any end.
                    if (
                        da.Port == port &&
                        da.Channel == channel &&
                        da.Limit == limit &&
                        !da.IsEnded &&
                        (!da.StartKnown || (da.EarliestStart <= earliest && da.LatestStart <= latest))
                        )
                    {
                        da.IsEnded = true;
                        da.EarliestEnd = earliest;
                        da.LatestEnd = latest;
                        // A matched download alarm is represented to the user by its live alarm,
                        // so that one is refreshed instead.
                        if (da.MatchingAlarm != null) UpdateAlarm(da.MatchingAlarm);
                        else UpdateAlarm(da);

                        download_alarm = da;

                        // Candidates are checked again now that the end window is known; j steps
                        // back after each removal because the list shrinks under the index.
                        for (int j = 0; j < download_alarm.PossibleMatchingAlarms.Count; j++)
                        {
                            if (!PossibleMatch(download_alarm, download_alarm.PossibleMatchingAlarms[j]))
                            {
                                RemovePossibleMatch(download_alarm, download_alarm.PossibleMatchingAlarms[j]);
                                j--;
                            }
                        }
                        break;
                    }
                }
            }

            //if no matching start was found, create one
            if (download_alarm == null)
            {
                download_alarm = new DownloadAlarm(port, channel, limit);
                download_alarm.IsEnded = true;
                download_alarm.EarliestEnd = earliest;
                download_alarm.LatestEnd = latest;

                if (_alarm.Count() > port && _alarm[port].Count() > channel)
                {
                    foreach (Alarm al in _alarm[port][channel])
                    {
                        if (al.MatchingDownloadAlarm == null && PossibleMatch(download_alarm, al))
                        {
                            AddPossibleMatch(download_alarm, al);
                        }
                    }
                }
                AddDownloadAlarm(download_alarm);
            }

            // If the live clock has already passed the end window, the last-added candidate is
            // taken as the match now instead of waiting for AddNewCurrent.
            if (download_alarm.PossibleMatchingAlarms.Count() > 0 && _last_current_update >= download_alarm.LatestEnd)
            {
                Alarm alarm = download_alarm.PossibleMatchingAlarms[download_alarm.PossibleMatchingAlarms.Count() - 1];
                MakeMatch(alarm, download_alarm);
            }
        }

        /// <summary>
        /// Records a logged test edge known only to the window from earliest to latest; a start
        /// always creates a new test, while an end closes the newest open test whose start window
        /// does not lie after the end window, or else becomes an end-only test.
        /// </summary>
        protected void AddDownloadTest(DateTime earliest, DateTime latest, int port, bool is_start)
        {
            Test test = null;
            if (is_start)
            {
                test = new Test(port);
                test.StartKnown = true;
                test.EarliestStart = earliest;
                test.LatestStart = latest;

                AddTest(test);
            }
            else
            {
                for (int i = _test.Count() - 1; i >= 0; i--)
                {
                    Test t = _test[i];
                    if (
                        !t.IsEnded &&
                        (!t.StartKnown || (t.EarliestStart <= earliest && t.LatestStart <= latest))
                        )
                    {
                        t.IsEnded = true;
                        t.EarliestEnd = earliest;
                        t.LatestEnd = latest;
                        UpdateTest(t);

                        test = t;
                        break;
                    }
                }
                if (test == null)
                {
                    test = new Test(port);
                    test.IsEnded = true;
                    test.EarliestEnd = earliest;
                    test.LatestEnd = latest;
                    AddTest(test);
                }
            }
        }

        /// <summary>
        /// Applies one live reading. It first finalizes download alarms whose end window the clock
        /// has passed, then for each port and channel closes the open live alarm if the reading no
        /// longer shows its limit and opens a new one if the reading is in alarm, and finally
        /// tracks the low-battery state. Closing and opening in one pass means a change from HIGH
        /// to LOW ends the HIGH alarm and starts a LOW one at the same time.
        /// </summary>
        protected void AddNewCurrent(DeviceCurrent current)
        {
            bool new_data = false;
            if (_last_current_update.Year == 1) new_data = true;

            // Set before any matching below, so every PossibleMatch and end-window test in this
            // call compares against this reading's time.
            if (current.ClockKnown) _last_current_update = current.Clock;
            else _last_current_update = DateTime.Now;

            for (int i = 0; i < _download_alarm.Count(); i++)
            {
                /* check to see if download alarms should be made actual matches */
                for (int j = 0; j < _download_alarm[i].Count(); j++)
                {
                    for (int k = 0; k < _download_alarm[i][j].Count(); k++)
                    {
                        DownloadAlarm da = _download_alarm[i][j][k];
                        // Matched download alarms have empty candidate lists after MakeMatch, so
                        // they are skipped here; the last-added candidate is chosen.
                        if (da.IsEnded && da.PossibleMatchingAlarms.Count() > 0 && _last_current_update >= da.LatestEnd)
                        {
                            Alarm alarm = da.PossibleMatchingAlarms[da.PossibleMatchingAlarms.Count() - 1];
                            MakeMatch(alarm, da);
                        }
                    }
                }
            }

            for (int i = 0; i < current.NumPorts(); i++)
            {
                for (int j = 0; j < current.NumChannels(i); j++)
                {
                    DeviceCurrentValue cur_val = current.GetValue(i, j);

                    Alarm cur_alarm = null;
                    if (_alarm.Count() > i && _alarm[i].Count() > j)
                    {
                        // Searches from the newest alarm back, so the most recent open alarm on
                        // this port and channel is the one that may be closed.
                        for (int index = _alarm[i][j].Count() - 1; index >= 0; index--)
                        {
                            if (_alarm[i][j][index].Port == i && _alarm[i][j][index].Channel == j && !_alarm[i][j][index].IsEnded)
                            {
                                cur_alarm = _alarm[i][j][index];
                                break;
                            }
                        }
                    }

                    // A channel that has vanished from the reading (null value) also ends its open
                    // alarm.
                    if (cur_alarm != null && (cur_val == null || cur_val.Alarm != cur_alarm.Limit))
                    {
                        cur_alarm.IsEnded = true;
                        cur_alarm.End = _last_current_update;
                        UpdateAlarm(cur_alarm);
                        // With the live end now known, candidates whose windows no longer fit are
                        // dropped; k steps back after each removal.
                        for (int k = 0; k < cur_alarm.PossibleMatchingDownloadAlarms.Count(); k++)
                        /* figure out which old alarms should be removed */
                        {
                            DownloadAlarm da = cur_alarm.PossibleMatchingDownloadAlarms[k];
                            if (!PossibleMatch(da, cur_alarm))
                            {
                                RemovePossibleMatch(da, cur_alarm);
                                k--;
                            }
                        }
                        // Unlike the newest-candidate choice elsewhere, this takes the first ended
                        // download alarm in list order and stops there.
                        for (int k = 0; k < cur_alarm.PossibleMatchingDownloadAlarms.Count(); k++)
                        /* figure out if an alarm turned off while the device was unplugged, add it in */
                        {
                            DownloadAlarm da = cur_alarm.PossibleMatchingDownloadAlarms[k];
                            if (da.IsEnded)
                            {
                                MakeMatch(cur_alarm, da);
                                break;
                            }
                        }

                        // Cleared so the next block may open a new alarm on this channel in the
                        // same reading, e.g. when the limit changed.
                        cur_alarm = null;
                    }

                    if (cur_val != null && cur_alarm == null && cur_val.Alarm != AlarmLimit.NEITHER)
                    {
                        cur_alarm = new Alarm(i, j, cur_val.Alarm);
                        if (!new_data)
                        /* not a great heuristic, but if it's not the first update we get, we can assume we know when alarm started */
                        {
                            cur_alarm.StartKnown = true;
                            cur_alarm.Start = _last_current_update;
                        }
                        // Stored before the download alarms are scanned, so any candidate link
                        // refers to an alarm already in _alarm and _all_alarm.
                        AddAlarm(cur_alarm);
                        if (_download_alarm.Count() > i && _download_alarm[i].Count() > j)
                        {
                            foreach (DownloadAlarm alarm in _download_alarm[i][j])
                            {
                                if (alarm.MatchingAlarm == null && PossibleMatch(alarm, cur_alarm))
                                {
                                    AddPossibleMatch(alarm, cur_alarm);
                                }
                            }
                        }
                    }
                }
            }

            // Only the newest battery record is looked at: it is closed when the reading is no
            // longer LOW, and a new record opens only when no open one remains.
            BatteryLow batlow = null;
            if (_battery_low.Count() > 0)
            {
                batlow = _battery_low[_battery_low.Count() - 1];
                if (!batlow.IsEnded && current.Battery != DeviceCurrent.BatteryState.LOW)
                {
                    batlow.IsEnded = true;
                    batlow.End = _last_current_update;
                    UpdateBatteryLow(batlow);
                }
                if (batlow.IsEnded) batlow = null;
            }
            if (batlow == null && current.Battery == DeviceCurrent.BatteryState.LOW)
            {
                batlow = new BatteryLow();
                batlow.Start = _last_current_update;
                batlow.StartKnown = true;
                AddBatteryLow(batlow);
            }
        }

        /// <summary>
        /// A restored link closes the newest open record with the local time; if none is open a
        /// zero-length record is stored instead. Each report of a lost link opens a new record,
        /// whether or not one is already open.
        /// </summary>
        protected void AddCommunicationStatus(bool okay)
        {
            CommunicationLost com = null;
            if (okay)
            {
                for (int i = _communication_lost.Count() - 1; i >= 0; i--)
                {
                    CommunicationLost c = _communication_lost[i];
                    if (!c.IsEnded)
                    {
                        c.IsEnded = true;
                        c.End = DateTime.Now;
                        UpdateCommunicationLost(c);

                        com = c;
                        break;
                    }
                }
                if (com == null)
                {
                    com = new CommunicationLost();
                    com.Start = DateTime.Now;
                    com.StartKnown = true;
                    com.IsEnded = true;
                    com.End = DateTime.Now;
                    AddCommunicationLost(com);
                }
            }
            else
            {
                com = new CommunicationLost();
                com.Start = DateTime.Now;
                com.StartKnown = true;
                AddCommunicationLost(com);
            }
        }

        /// <summary>
        /// Public entry points take _sync and hand on to the protected methods, which assume the
        /// lock is already held.
        /// </summary>
        public void AddCurrentUpdate(CurrentReadingThread sender)
        {
            lock (_sync)
            {
                AddNewCurrent(sender.Current);
            }
        }
        public void AddDownloadAlarm(CurrentReadingThread sender, DateTime when, int port, int channel, AlarmLimit limit, bool is_start)
        {
            lock (_sync)
            {
                // The logged time marks the end of a storage period, so the edge lies in the
                // window from when minus StorePeriod seconds to when; e.g. StorePeriod 60 and when
                // 10:00:00 give 9:59:00 to 10:00:00. The port must be a valid index into
                // sender.SensorInfoList.
                AddDownloadAlarm(when.AddSeconds(-sender.SensorInfoList[port].StorePeriod), when, port, channel, limit, is_start);
            }
        }
        public void AddDownloadTest(CurrentReadingThread sender, DateTime when, int port, bool is_start)
        {
            lock (_sync)
            {
                AddDownloadTest(when.AddSeconds(-sender.SensorInfoList[port].StorePeriod), when, port, is_start);
            }
        }
        public void AddCommunicationStatusChanged(CurrentReadingThread sender, bool okay)
        {
            lock (_sync)
            {
                AddCommunicationStatus(okay);
            }
        }

        /// <summary>
        /// Builds a new list of the event references under the lock, so callers can walk it freely
        /// while the events themselves stay shared and may still change.
        /// </summary>
        public List<CommonEvent> GetEvents(List<EventType> types)
        {
            List<CommonEvent> events = new List<CommonEvent>();
            lock (_sync)
            {
                if (types.Contains(EventType.ALARM)) events.AddRange(_all_alarm);
                if (types.Contains(EventType.TEST)) events.AddRange(_test);
                if (types.Contains(EventType.COMMUNICATION_LOST)) events.AddRange(_communication_lost);
                if (types.Contains(EventType.BATTERY_LOW)) events.AddRange(_battery_low);
            }
            return events;
        }
        /// <summary>
        /// Picks the remove method by exact runtime type; anything that is not a Test,
        /// CommunicationLost or BatteryLow is taken as an alarm in _all_alarm.
        /// </summary>
        public void RemoveEvent(CommonEvent ev)
        {
            lock (_sync)
            {
                if (typeof(Test) == ev.GetType()) RemoveTest((Test)ev, true);
                else if (typeof(CommunicationLost) == ev.GetType()) RemoveCommunicationLost((CommunicationLost)ev, true);
                else if (typeof(BatteryLow) == ev.GetType()) RemoveBatteryLow((BatteryLow)ev, true);
                else RemoveAllAlarm((CommonAlarm)ev, true);
            }
        }

        /// <summary>
        /// Base of every event. IsNew starts true and is not read in this class, while StartKnown
        /// and IsEnded say which of the sorting times are set.
        /// </summary>
        public abstract class CommonEvent : IComparable<CommonEvent>
        {
            public bool IsNew;
            public bool StartKnown;
            public bool IsEnded;
            public CommonEvent()
            {
                IsNew = true;
                StartKnown = false;
                IsEnded = false;
            }
            public abstract string EventString();
            public abstract void AddAlert(int device_id);
            public abstract DateTime StartForSorting();
            public abstract DateTime EndForSorting();

            /// <summary>
            /// Compares by start when both starts are known, else by end when both have ended, else
            /// one event's start against the other's end; two events with neither time known
            /// compare equal. For example, an end-only event ending 9:00 sorts before one starting
            /// 10:00.
            /// </summary>
            public int CompareTo(CommonEvent other)
            {
                if (other == null) return 1;

                if (StartKnown && other.StartKnown)
                {
                    return StartForSorting().CompareTo(other.StartForSorting());
                }
                else if (IsEnded && other.IsEnded)
                {
                    return EndForSorting().CompareTo(other.EndForSorting());
                }
                else if (StartKnown && other.IsEnded)
                {
                    return StartForSorting().CompareTo(other.EndForSorting());
                }
                else if (IsEnded && other.StartKnown)
                {
                    return EndForSorting().CompareTo(other.StartForSorting());
                }
                else return 0;
            }
        }
        /// <summary>
        /// Common alarm data, so live and downloaded alarms can share the merged list and be
        /// matched by port, channel and limit.
        /// </summary>
        abstract class CommonAlarm : CommonEvent
        {
            public int Port;
            public int Channel;
            public AlarmLimit Limit;
            public CommonAlarm(int port, int channel, AlarmLimit limit)
            {
                Port = port;
                Channel = channel;
                Limit = limit;
            }
        }
        /// <summary>
        /// Alarm seen in live readings, with exact start and end times; Start stays unset when the
        /// first reading already showed the alarm.
        /// </summary>
        class Alarm : CommonAlarm
        {
            public DateTime Start;
            public DateTime End;
            /// <summary>
            /// Set once by MakeMatch; PossibleMatchingDownloadAlarms is empty from then on.
            /// </summary>
            public DownloadAlarm MatchingDownloadAlarm;
            public List<DownloadAlarm> PossibleMatchingDownloadAlarms;

            public Alarm(int port, int channel, AlarmLimit limit)
                : base(port, channel, limit)
            {
                MatchingDownloadAlarm = null;
                PossibleMatchingDownloadAlarms = new List<DownloadAlarm>();
            }
            public override string EventString()
            {
                // Ports are shown one-based to the user, and the limit word is put in front of the
                // text.
                string s = "alarm on sensor " + (Port + 1) + ", ";
                if (Limit == AlarmLimit.HIGH) s = "High " + s;
                else if (Limit == AlarmLimit.LOW) s = "Low " + s;
                if (StartKnown) s += "started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                else s += " start unknown";

                if (IsEnded) s += ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();
                return s;
            }
            public override void AddAlert(int device_id)
            {
                DeviceData device = DeviceDatabase.Instance.Get(device_id);
                string msg = "TView detected a new alarm during auto-download: ";
                if (device != null) msg += device.Name + ".";

                EmailAlertAlarmQueue.TimeType start_time_type = EmailAlertAlarmQueue.TimeType.UNKNOWN;
                if (StartKnown) start_time_type = EmailAlertAlarmQueue.TimeType.EXACT;
                EmailAlertAlarmQueue.TimeType end_time_type = EmailAlertAlarmQueue.TimeType.UNKNOWN;
                if (IsEnded) end_time_type = EmailAlertAlarmQueue.TimeType.EXACT;

                string subject = "Alarm";
                if (device != null) subject += " on " + device.Name;
                subject += " on port " + Port;

                // Live times are exact, so each is passed as both ends of its range.
                EmailAlertAlarmQueue.AddMessage(subject, msg, device_id, Port, Channel, Limit, start_time_type, Start, Start, end_time_type, End, End);
            }
            public override DateTime StartForSorting()
            {
                return Start;
            }
            public override DateTime EndForSorting()
            {
                return End;
            }
        }
        /// <summary>
        /// Alarm read from the device log; each edge is known only to a window from earliest to
        /// latest time.
        /// </summary>
        class DownloadAlarm : CommonAlarm
        {
            public DateTime EarliestStart;
            public DateTime LatestStart;
            public DateTime EarliestEnd;
            public DateTime LatestEnd;
            /// <summary>
            /// Set once by MakeMatch; while it is null and PossibleMatchingAlarms is empty, the
            /// alarm is shown on its own in _all_alarm.
            /// </summary>
            public Alarm MatchingAlarm;
            public List<Alarm> PossibleMatchingAlarms;
            public DownloadAlarm(int port, int channel, AlarmLimit limit)
                : base(port, channel, limit)
            {
                MatchingAlarm = null;
                PossibleMatchingAlarms = new List<Alarm>();
            }
            public override string EventString()
            {
                string s = "Alarm on sensor " + (Port + 1) + ", ";
                if (Limit == AlarmLimit.HIGH) s += "High limit violated, ";
                else if (Limit == AlarmLimit.LOW) s += "Low limit violated, ";
                if (StartKnown)
                {
                    s += "started between " + EarliestStart.ToShortDateString() + " " + EarliestStart.ToShortTimeString() +
                        " and " + LatestStart.ToShortDateString() + " " + LatestStart.ToShortTimeString();
                }
                else s += " start unknown";
                if (IsEnded)
                {
                    s += ", ended between " + EarliestEnd.ToShortDateString() + " " + EarliestEnd.ToShortTimeString() +
                        " and " + LatestEnd.ToShortDateString() + " " + LatestEnd.ToShortTimeString();
                }
                return s;
            }
            public override void AddAlert(int device_id)
            {
                DeviceData device = DeviceDatabase.Instance.Get(device_id);
                string msg = "TView detected a new alarm during auto-download: ";
                if (device != null) msg += device.Name + ".";

                EmailAlertAlarmQueue.TimeType start_time_type = EmailAlertAlarmQueue.TimeType.UNKNOWN;
                if (StartKnown) start_time_type = EmailAlertAlarmQueue.TimeType.RANGE;
                EmailAlertAlarmQueue.TimeType end_time_type = EmailAlertAlarmQueue.TimeType.UNKNOWN;
                if (IsEnded) end_time_type = EmailAlertAlarmQueue.TimeType.RANGE;

                string subject = "Alarm";
                if (device != null) subject += " on " + device.Name;
                subject += " on port " + Port;

                // Both windows are passed through with RANGE time types, or UNKNOWN for an edge
                // not yet seen.
                EmailAlertAlarmQueue.AddMessage(subject, msg, device_id, Port, Channel, Limit, start_time_type, EarliestStart, LatestStart, end_time_type, EarliestEnd, LatestEnd);
            }
            /// <summary>
            /// Sorting uses the earliest start and the latest end, the widest extent the window
            /// allows.
            /// </summary>
            public override DateTime StartForSorting()
            {
                return EarliestStart;
            }
            public override DateTime EndForSorting()
            {
                return LatestEnd;
            }
        }
        /// <summary>
        /// Logged test on one port, with start and end known only to time windows; it has no
        /// channel and is never matched with live data.
        /// </summary>
        class Test : CommonEvent
        {
            public int Port;
            public DateTime EarliestStart;
            public DateTime LatestStart;
            public DateTime EarliestEnd;
            public DateTime LatestEnd;
            public Test(int port)
            {
                Port = port;
            }
            public override string EventString()
            {
                string s = "Test on sensor " + (Port + 1) + ", ";
                if (StartKnown) s +=
                    "started between " + EarliestStart.ToShortDateString() + " " + EarliestStart.ToShortTimeString() +
                    " and " + LatestStart.ToShortDateString() + " " + LatestStart.ToShortTimeString() + ", ";
                else s += " start unknown";
                if (IsEnded) s +=
                    ", ended between " + EarliestEnd.ToShortDateString() + " " + EarliestEnd.ToShortTimeString() +
                    " and " + LatestEnd.ToShortDateString() + " " + LatestEnd.ToShortTimeString();
                return s;
            }
            /// <summary>
            /// The subject and body are composed here and sent to the general alert queue, not the
            /// alarm queue.
            /// </summary>
            public override void AddAlert(int device_id)
            {
                string subject = "Test on ";
                DeviceData device = DeviceDatabase.Instance.Get(device_id);
                if (device != null) subject += device.Name;
                else subject += "unknown device";
                subject += " on sensor " + (Port + 1);

                string msg = "Test on ";
                if (device != null) msg += device.Name;
                else msg += "unknown device";
                msg += " on sensor " + (Port + 1) + ", ";
                if (StartKnown) msg +=
                    "started between " + EarliestStart.ToShortDateString() + " " + EarliestStart.ToShortTimeString() +
                    " and " + LatestStart.ToShortDateString() + " " + LatestStart.ToShortTimeString() + ", ";
                else msg += " start unknown";
                if (IsEnded) msg +=
                    ", ended between " + EarliestEnd.ToShortDateString() + " " + EarliestEnd.ToShortTimeString() +
                    " and " + LatestEnd.ToShortDateString() + " " + LatestEnd.ToShortTimeString();

                EmailAlertQueue.AddMessage(subject, msg);
            }
            public override DateTime StartForSorting()
            {
                return EarliestStart;
            }
            public override DateTime EndForSorting()
            {
                return LatestEnd;
            }
        }
        /// <summary>
        /// Low-battery period from live readings; the start is always set when one is created, so
        /// EventString prints it without checking.
        /// </summary>
        class BatteryLow : CommonEvent
        {
            public DateTime Start;
            public DateTime End;
            public BatteryLow()
            {
            }
            public override string EventString()
            {
                string s = "Battery low, ";
                s += "started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                if (IsEnded) s += ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();
                return s;
            }
            public override void AddAlert(int device_id)
            {
                string s = "Battery low on ";
                DeviceData device = DeviceDatabase.Instance.Get(device_id);
                if (device != null) s += device.Name;
                else s += "unknown device";

                string msg = "Battery low on ";
                if (device != null) msg += device.Name;
                else msg += "unknown device";
                msg += ", started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                if (IsEnded) msg += ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();

                EmailAlertQueue.AddMessage(s, msg);
            }
            public override DateTime StartForSorting()
            {
                return Start;
            }
            public override DateTime EndForSorting()
            {
                return End;
            }
        }
        /// <summary>
        /// Lost-link period; its times come from the local clock when the status report arrives,
        /// not from the device.
        /// </summary>
        class CommunicationLost : CommonEvent
        {
            public DateTime Start;
            public DateTime End;
            public CommunicationLost()
            {
            }
            public override string EventString()
            {
                string s = "Communication lost, ";
                s += "started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                if (IsEnded) s += ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();
                return s;
            }
            public override void AddAlert(int device_id)
            {
                string s = "Communication lost with ";
                DeviceData device = DeviceDatabase.Instance.Get(device_id);
                if (device != null) s += device.Name;
                else s += "unknown device";

                string msg = "Communication lost with ";
                if (device != null) msg += device.Name;
                else msg += "unknown device";
                msg += ", started " + Start.ToShortDateString() + " " + Start.ToShortTimeString();
                if (IsEnded) msg += ", ended " + End.ToShortDateString() + " " + End.ToShortTimeString();

                EmailAlertQueue.AddMessage(s, msg);
            }
            public override DateTime StartForSorting()
            {
                return Start;
            }
            public override DateTime EndForSorting()
            {
                return End;
            }
        }

        /// <summary>
        /// Kinds of event GetEvents can return; ALARM covers both live and downloaded alarms.
        /// </summary>
        public enum EventType { ALARM, TEST, COMMUNICATION_LOST, BATTERY_LOW }
    }
}
