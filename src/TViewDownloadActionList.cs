/*
 * Keeps one process-wide list of running download actions, guarded by a lock on the list itself.
 * An action matches a request when both its DeviceDataID and its ChartData equal the given ones.
 * AddAction raises Started and RemoveAction raises Complete, while other threads query or stop
 * matching actions. At exit, Shutdown aborts every action and then loops until the list is empty.
 */
using System;
using System.Collections.Generic;

namespace TView
{
    /// <summary>
    /// A class to hold a list of currently in-progress download actions.
    /// Can be used by other threads to abort running actions.
    /// </summary>
    public class TViewDownloadActionList
    {
        /// <summary>
        /// Marked volatile so the unlocked null check in Instance reads the latest published
        /// reference.
        /// </summary>
        private static volatile TViewDownloadActionList instance;
        private static Object syncRoot = new Object();

        private List<TViewDownloadAction> _action_list;

        public delegate void StartedDelegate(TViewDownloadAction action);
        public delegate void CompleteDelegate(TViewDownloadAction action);
        
        public event StartedDelegate Started;
        public event CompleteDelegate Complete;

        private TViewDownloadActionList()
        {
            this.Started = null;
            this.Complete = null;

            _action_list = new List<TViewDownloadAction>();
            // Shutdown is registered only when the singleton is first built, so it becomes an exit
            // callback only after Instance has been read once.
            TViewExit.AddCallback(Shutdown);
        }

        public static TViewDownloadActionList Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The second check inside the lock stops two racing threads from each
                        // building an instance and each registering a Shutdown callback.
                        if (instance == null)
                            instance = new TViewDownloadActionList();
                    }
                }

                return instance;
            }
        }

        private List<TViewDownloadAction> ActionList
        {
            get
            {
                return _action_list;
            }
        }

        public void AddAction(TViewDownloadAction action)
        {
            lock (ActionList)
            {
                ActionList.Add(action);
                // Started handlers run while the list lock is held. Because the lock is reentrant,
                // a handler on the same thread may call back into this list.
                if (Started != null)
                    Started(action);
            }
        }

        public void RemoveAction(TViewDownloadAction action)
        {
            lock (ActionList)
            {
                for (int i = 0; i < ActionList.Count; i++)
                    if (ActionList[i] == action)
                    {
                        ActionList.RemoveAt(i);
                        // RemoveAt shifts the later items down, so stepping back re-examines that
                        // index. This way every duplicate reference is removed.
                        i--;
                    }
            }

            // Complete is raised outside the lock, and it is raised even when the action was not
            // in the list.
            if (Complete != null)
                Complete(action);
        }

        public bool DownloadInProgress(int device_data_id, ChartData cd)
        {
            lock (ActionList)
            {
                for (int i = 0; i < ActionList.Count; i++)
                {
                    if (ActionList[i].DeviceDataID == device_data_id &&
                        ActionList[i].ChartData == cd)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool DownloadAborted(int device_data_id, ChartData cd)
        {
            lock (ActionList)
            {
                for (int i = 0; i < ActionList.Count; i++)
                {
                    if (ActionList[i].DeviceDataID == device_data_id &&
                        ActionList[i].ChartData == cd &&
                        ActionList[i].Aborted)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void AbortDownloads(int device_data_id, ChartData cd, bool return_immediate)
        {
            lock (ActionList)
            {
                for (int i = 0; i < ActionList.Count; i++)
                    if (ActionList[i].DeviceDataID == device_data_id &&
                        ActionList[i].ChartData == cd)
                        ActionList[i].AbortActions(return_immediate);
            }
        }

        public void Shutdown()
        {
            // If we are exiting, make sure all actions return immediately
            lock (ActionList)
            {
                for (int i = 0; i < ActionList.Count; i++)
                {
                    // Every action is aborted with true before waiting, matching the comment
                    // above.
                    ActionList[i].AbortActions(true);
                }
            }

            int nRemaining = 0;
            int prevRemaining = -1;
            int nCycle = 0;
            // Try to wait for all downloads to complete
            while (true)
            {
                TViewDownloadAction action = null;
                lock (ActionList)
                {
                    nRemaining = ActionList.Count;
                    // If the count has not changed since the last pass, the code moves on to the
                    // next action in the list, so a stuck action does not hold the loop. For
                    // example, with 3 actions remaining on each pass, nCycle goes 0, 1, 2, 0. The
                    // modulo never divides by zero, because a previous count of 0 would already
                    // have returned.
                    if (prevRemaining >= 0 && nRemaining == prevRemaining)
                        nCycle = (nCycle + 1) % nRemaining;
                    else
                        nCycle = 0;

                    prevRemaining = nRemaining;

                    if (nRemaining <= 0)
                        return;
                    else
                        action = ActionList[nCycle];
                }

                // Called outside the lock, so other threads can still call RemoveAction while this
                // call runs.
                action.AbortActions();
            }
        }
    }
}
