/*
 * Polls every known device on a timer and queues an email whenever a channel newly goes into alarm
 * or changes alarm limit. One shared instance, created lazily through Instance or Instantiate,
 * starts a thread-pool timer that runs DoDeviceSearch at once and then every 5 seconds. Each tick,
 * under a lock on the instance, skips devices that are already downloading, are scheduled or being
 * read elsewhere, or have no link handle, and starts one task for each remaining device. Each task
 * downloads current readings, compares them with the last readings kept in _last_known and queues
 * alerts through SendEmail. AbortDownloading, registered as an exit callback, makes later ticks
 * return at once and aborts running downloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Security;
using System.Security.Cryptography;


namespace TView
{
  public class EmailAlertThread
  {
    //static memebers
    private static volatile EmailAlertThread instance;
    private static object syncRoot = new Object();

    /// <summary>
    /// Double-checked locking: the outer check skips the lock once the instance exists, and the
    /// volatile field makes the finished instance visible to other threads.
    /// </summary>
    public static void Instantiate()
    {
      if (instance == null)
      {
        lock (syncRoot)
        {
          if (instance == null)
          {
            if (!IsInitialized)
              instance = new EmailAlertThread();
          }
        }
      }
    }

    public static bool IsInitialized
    {
      get { return instance != null; }
    }

    public static EmailAlertThread Instance
    {
      // The first read constructs the object, which starts the polling timer as a side effect.
      get { Instantiate(); return instance; }
    }
    //--instance members--
    private bool _aborted;
    public bool Aborted { get { return _aborted; } private set { _aborted = value; } }

    private Action<object> _action;
    /// <summary>
    /// Maps device ID to its DeviceStatus; entries are added by GetDeviceStatus and never removed,
    /// so the last readings survive between ticks.
    /// </summary>
    private Hashtable _last_known;
    private System.Threading.Timer _timer;
    private bool _search_running;


    /// <summary>
    /// Callers hold the instance lock, so this insert cannot run while AbortDownloading enumerates
    /// the same Hashtable.
    /// </summary>
    private DeviceStatus GetDeviceStatus(int device_id)
    {
      if (_last_known.ContainsKey(device_id))
        return (DeviceStatus)_last_known[device_id];

      DeviceStatus device_status = new DeviceStatus(device_id);
      _last_known.Add(device_id, device_status);
      return device_status;
    }

    /// <summary>
    /// Sends one email for each channel whose known alarm is not NEITHER and differs from the
    /// previous reading's alarm, then stores the new reading as the baseline. An unchanged alarm
    /// sends nothing; NEITHER followed by any limit sends one. A return to NEITHER sends nothing
    /// but is stored, so a later alarm is reported again. A null reading leaves the baseline
    /// unchanged.
    /// </summary>
    private void AddCurrent(DeviceStatus device_status, DeviceCurrent current)
    {
      if (current != null)
      {
        DeviceCurrent previous_current = device_status.Current;

        for (int p = 0; p < current.NumPorts(); p++)
          for (int c = 0; c < current.NumChannels(p); c++)
          {
            DeviceCurrentValue new_v = current.GetValue(p, c);
            DeviceCurrentValue prev_v = null;
            if (previous_current != null)
              prev_v = previous_current.GetValue(p, c);

            if ((current != null) &&
              (new_v.ValueKnown) &&
              (new_v.Alarm != AlarmLimit.NEITHER))
            {
              if ((prev_v == null) || (prev_v.Alarm != new_v.Alarm))
              {
                SendEmail(device_status.DeviceID, p, c, new_v.Alarm, current.Clock);
              }
            }
          }
        device_status.Current = current;
      }
    }

    /// <summary>
    /// The subject reads like "Alarm on Boiler on port 2", or "Alarm on port 2" when the lookup
    /// returns null. Channel and limit go to the queue as separate arguments, with the alarm time
    /// as exact start and end and the second time pair marked unknown.
    /// </summary>
    private void SendEmail(int device_id, int port, int channel, AlarmLimit limit, DateTime when)
    {
      string subject = "Alarm";
      DeviceData device = DeviceDatabase.Instance.Get(device_id);
      if (device != null)
        subject += " on " + device.Name;
      subject += " on port " + port.ToString();
      EmailAlertAlarmQueue.AddMessage(subject, "TView detected a new alarm",
                                      device_id, port, channel, limit,
                                      EmailAlertAlarmQueue.TimeType.EXACT, when, when,
                                      EmailAlertAlarmQueue.TimeType.UNKNOWN, when, when);
    }


    /// <summary>
    /// Callbacks can overlap, because the lock is released before WaitAll. The Downloading check
    /// below stops an overlapping tick from starting a second download for the same device.
    /// </summary>
    private void DoDeviceSearch(object obj)
    {
      List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();

      lock (this)
      {
        // Once AbortDownloading has run, every later tick ends here, so no new download starts
        // during exit.
        if (Aborted)
          return;

        //if currently doing a search, return now. The new search will be done during next timer
        //callback
        if (_search_running)
          return;

        _search_running = true;
        try
        {
          //iterate through all known devices
          for (int i = 0; i < DeviceDatabase.Instance.Devices.Count; i++)
          {
            try
            {
              DeviceData device = DeviceDatabase.Instance.Devices[i];
              if (device != null)
              {
                DeviceStatus device_status = GetDeviceStatus(device.ID);

                //if we are already doing a download, skip this device. It will be checked again during next timer
                //callback
                if (device_status.Downloading)
                {
                  continue;
                }

                // Reset on each tick so that a device whose schedule was removed, or whose window
                // download ended, is polled again.
                device_status.DownloadedElsewhere = false;

                try
                {

                  // An exception while scanning the schedules is swallowed, and the device then
                  // counts as not scheduled.
                  foreach (DownloadSchedule sched in DownloadDatabase.Instance.Schedules)
                  {
                    if (sched.DeviceDataID == device.ID)
                    {
                      device_status.DownloadedElsewhere = true;
                      break;
                    }
                  }
                }
                catch (Exception)
                {
                }
                if (device_status.DownloadedElsewhere)
                {
                  continue;
                }
                try
                {
                  // Instance would create the window on this timer thread when none is open.
                  if (CurrentReadingWindow.IsInitialized && CurrentReadingWindow.Instance.IsDownloadRunning(device.ID))
                    device_status.DownloadedElsewhere = true;
                }
                catch (Exception)
                {
                }
                if (device_status.DownloadedElsewhere)
                {
                  continue;
                }

                DeviceLinkHandle dev_handle = null;

                try
                {
                  dev_handle = DeviceLinkDatabase.Instance.Get(device.ID);
                }
                catch (Exception)
                {
                  dev_handle = null;
                }
                //if we couldn't find the device, skip it. It will be checked again during next timer
                //callback
                if (dev_handle == null)
                {
                  // Logged once per outage; LossLogged is cleared below when a handle is found
                  // again, so a later outage is logged anew.
                  if (device_status != null)
                    if (!device_status.LossLogged)
                    {
                      Debug.log("EmailAlert: Lost communication with device " + device.Name);
                      device_status.LossLogged = true;
                    }
                  continue;
                }

                device_status.LossLogged = false;

                try
                {
                  TViewDownloadAction action = new TViewDownloadAction(device_status.DeviceID, null);
                  action.DownloadDeviceInfo = true;
                  action.DownloadCurrent = true;
                  // Setting Action before the task starts marks the device as Downloading, so
                  // later ticks skip it until the task's finally clears it.
                  device_status.Action = action;
                  tasks.Add(System.Threading.Tasks.Task.Factory.StartNew(_action, device_status));
                }
                catch (Exception e)
                {
                  Debug.log("Unable to add task to download from device " + device.Name + ".  " + e.Message + Environment.NewLine + e.StackTrace);
                  try
                  {
                    // Without this, a device whose task failed to start would stay marked as
                    // Downloading on every later tick.
                    device_status.Action = null;
                  }
                  catch
                  {
                  }
                }
              }
            }
            catch (Exception) { }
          }
        }
        catch (Exception e)
        {
          Debug.log("Exception " + e.ToString() + Environment.NewLine + e.StackTrace);
        }
        _search_running = false;
      }
      // Waiting happens outside the lock, so AbortDownloading can take it and abort the running
      // actions while these tasks are still going.
      if (tasks.Count > 0)
      {
        var tasks_array = tasks.ToArray();
        try
        {
          System.Threading.Tasks.Task.WaitAll(tasks_array);
        }
        catch (AggregateException e)
        {
          // Exceptions from Execute or AddCurrent surface here, one per failed task; each is
          // logged and marked handled, so the timer callback does not throw.
          e.Handle(x =>
          {
            Debug.log("Exception " + x.ToString() + Environment.NewLine + x.StackTrace);
            return true;
          });
        }
      }
    }



    public EmailAlertThread()
    {
      _aborted = false;
      _last_known = new Hashtable();

      // Runs on a pool thread for one device: it downloads, then compares and stores the readings.
      // The finally clears Action even when Execute throws, so the device is polled again next
      // tick.
      _action = obj =>
      {
        DeviceStatus device_status = (TView.EmailAlertThread.DeviceStatus)obj;
        try
        {
          device_status.Action.Execute();
          AddCurrent(device_status, device_status.Action.Current);
        }
        finally
        {
          device_status.Action = null;
        }
      };

      _search_running = false;

      // Due time 0 runs the first search at once; the period is 5000 ms.
      _timer = new System.Threading.Timer(DoDeviceSearch, null,
        0, 5000);
      TViewExit.AddCallback(AbortDownloading);
    }

    /// <summary>
    /// Takes the same lock as DoDeviceSearch, so once Aborted is set no tick can start new tasks; a
    /// second call returns at once.
    /// </summary>
    public void AbortDownloading()
    {
      lock (this)
      {
        if (Aborted)
          return;
        Aborted = true;
        foreach (DictionaryEntry hte in _last_known)
        {
          DeviceStatus device_status = (DeviceStatus)hte.Value;
          //abort any download that is still in progress
          if (device_status.Action != null)
            device_status.Action.AbortActions(true);
        }
      }
    }

    /// <summary>
    /// Per-device state kept across ticks; Downloading is derived from Action being non-null rather
    /// than stored.
    /// </summary>
    private class DeviceStatus
    {
      private int _device_id;
      private bool _loss_logged;
      private bool _downloaded_elsewhere;
      private DeviceCurrent _current;
      private TViewDownloadAction _action;

      public DeviceStatus(int device_id)
      {
        _device_id = device_id;
        _loss_logged = false;
        _downloaded_elsewhere = false;
        _current = new DeviceCurrent();
        _action = null;
      }

      public int DeviceID { get { return _device_id; } }

      public bool Downloading
      {
        get
        {
          if (_action != null)
            return true;
          return false;
        }
      }

      public bool LossLogged { get { return _loss_logged; } set { _loss_logged = value; } }
      public bool DownloadedElsewhere { get { return _downloaded_elsewhere; } set { _downloaded_elsewhere = value; } }
      public DeviceCurrent Current { get { return _current; } set { _current = value; } }
      public TViewDownloadAction Action { get { return _action; } set { _action = value; } }
    }
  }
}
