/*
 * Keeps one device status window that lists alarms, tests, low-battery and lost-communication
 * events from devices, and lets the user filter, select, review and delete them. Reading Instance
 * creates the window on first use, either on its own UI thread or, under Mono, on the main thread,
 * and blocks callers until it has been shown. Other threads report events through the Add, Remove
 * and Update methods, which marshal onto the form's thread. There each event becomes a StatusItem
 * kept in all_events in CommonEvent.CompareTo order; the items the current filter covers are also
 * kept in events and shown on the panel as stacked labels. After each change the per-type counts
 * in the filter box and one overall status level are recomputed, and listeners are told through
 * the StatusUpdate, StatusItemAdded and StatusItemDeleted events. A close by the user only hides
 * the window; the shutdown callback registered with TViewExit closes it and clears the singleton.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace TView
{
    /// <summary>
    /// A singleton form: the constructor is private and all outside access goes through Instance.
    /// The list state (all_events, events, type_counts) is changed on the form's thread, because
    /// the Add, Remove and Update methods first marshal there.
    /// </summary>
    public class DeviceStatusWindow : Form
    {
        /// <summary>
        /// Guards creation and teardown of the singleton. It is also the monitor the creating
        /// thread waits on until the UI thread pulses it from the Shown handler.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// volatile so that the unlocked null checks in CreateDeviceStatusForm see a value written
        /// under the lock by another thread.
        /// </summary>
        private volatile static DeviceStatusWindow instance;

        /// <summary>
        /// Background colour of an unselected row, copied from eventPanel by the constructor. A row
        /// counts as selected only while its BackColor equals highlight_color, so these two colours
        /// are the whole selection state.
        /// </summary>
        private static Color normal_color;
        private static Color highlight_color = Color.LightBlue;

        /// <summary>
        /// Raised from the StatusAll setter with the new level, and only when the level changes.
        /// </summary>
        public delegate void StatusUpdateDelegate( DeviceStatusWindow window, StatusAllEnum new_status );
        /// <summary>
        /// Backing field for StatusUpdate. The custom add and remove accessors swap it with
        /// CompareExchange rather than taking a lock.
        /// </summary>
        private StatusUpdateDelegate _status_update;
        /// <summary>
        /// Raised by AddEvent on the form's thread, after the new item has been inserted into
        /// all_events.
        /// </summary>
        public delegate void StatusItemAddedDelegate( DeviceStatusWindow window, StatusFusion.CommonEvent item );
        private StatusItemAddedDelegate _status_item_added;
        /// <summary>
        /// Raised by RemoveEvent after the item has left all_events and its type count has dropped.
        /// </summary>
        public delegate void StatusItemDeletedDelegate( DeviceStatusWindow window, StatusFusion.CommonEvent item );
        private StatusItemDeletedDelegate _status_item_deleted;

        /// <summary>
        /// The overall level StatusAllCheck derives: ALARM if any unreviewed alarm exists, else
        /// LOW_BATTERY if any unreviewed low battery exists, else OK.
        /// </summary>
        public enum StatusAllEnum
        {
            OK,
            LOW_BATTERY,
            ALARM
        }

        private StatusAllEnum _status_all;

        /// <summary>
        /// Set only by Close. While it is false, FormClosing cancels the close and hides the form
        /// instead.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// The thread whose message loop runs the form. This is either the dedicated thread started
        /// in CreateDeviceStatusForm or, under Mono, the main thread. Threads other than this one
        /// wait on _form_shown.
        /// </summary>
        private static Thread _form_thread = null;
        // Set once the form is shown; until then other threads that find it wait.
        private static ManualResetEvent _form_shown = new ManualResetEvent(false);

        private DeviceDetailStatusWindow detail;

        /// <summary>
        /// Items the current filter covers, in the same order as all_events. Exactly these have
        /// labels on eventPanel with handlers attached, and row positions are computed from this
        /// list.
        /// </summary>
        List<StatusItem> events;
        /// <summary>
        /// Every item received, sorted by CommonEvent.CompareTo. type_counts and StatusAllCheck
        /// work from this list whatever the filter.
        /// </summary>
        List<StatusItem> all_events;
        /// <summary>
        /// Number of items in all_events per type. The constructor gives every type a 0 entry so
        /// that lookups never miss. markReviewed and markNew move one count between a new type and
        /// its reviewed type.
        /// </summary>
        Dictionary<StatusItem.EventType, int> type_counts;
        /// <summary>
        /// Combo index the list was last drawn for. It starts at -1 so that the first selection
        /// always redraws.
        /// </summary>
        int last_selected_filter;

        /// <summary>
        /// Runs on the dedicated UI thread, where Application.Run makes the window handle. The
        /// pulse releases the caller that is waiting in CreateDeviceStatusForm once the form has
        /// been shown and hidden again: under Mono, text laid out on two UI threads at once
        /// corrupts the text renderer's memory, so the caller's window waits for this one.
        /// </summary>
        private static void DeviceStatusThread()
        {
            // The creating thread holds syncRoot until it reaches Monitor.Wait, so this thread
            // gets the lock only once that thread is waiting. The Pulse from the Shown handler
            // therefore cannot come before the wait.
            lock (syncRoot)
            {
                // Here instance was already set by the creating thread and this thread is
                // _form_thread, so the call neither builds a form nor waits on _form_shown.
                CreateDeviceStatusForm();
                instance.Shown += delegate { lock (syncRoot) { _form_shown.Set(); Monitor.Pulse(syncRoot); } };
            }

            // Reading Instance from this thread returns the existing form without blocking.
            // Application.Run shows it and runs this thread's message loop until the form closes.
            System.Windows.Forms.Application.Run(Instance);
        }

        /// <summary>
        /// Brings the singleton into being and returns once the calling thread may use it. There
        /// are two paths. Under Mono with a known main thread, the form is built and shown
        /// synchronously on that thread. Otherwise a double-checked lock builds it here, hands it
        /// to a new thread, and waits for the Shown pulse.
        /// </summary>
        private static void CreateDeviceStatusForm()
        {
            // Under Mono every thread with a message loop reads the X server's events for every
            // window, and a text box that scrolls waits for one of them. There the window is made
            // on the main thread and runs on its loop.
            if (instance == null && Environment.OSVersion.Platform == PlatformID.Unix && Program.MainThread != null)
            {
                // Invoke is synchronous. By the time it returns, the main thread has built and
                // shown the form and set _form_shown; the re-entered call there takes the else
                // branch because it no longer needs invoking.
                if (Program.MainThread.InvokeRequired)
                    Program.MainThread.Invoke(new MethodInvoker(CreateDeviceStatusForm));
                else
                {
                    // Recording the main thread as the form's thread lets calls made on it skip
                    // the wait at the end of this method.
                    _form_thread = Thread.CurrentThread;
                    instance = new DeviceStatusWindow();
                    instance.Show();
                    _form_shown.Set();
                }
            }
            // Taken first on Windows, or on Unix without a main thread. After the Mono branch
            // instance is set, so this block is skipped.
            if (instance == null)
            {
                lock (syncRoot)
                {
                    // Checked again under the lock because two threads may both have seen null
                    // above. Only the first one in builds the form.
                    if (instance == null)
                    {
                        // Built on the calling thread and set before the new thread starts, which
                        // DeviceStatusThread relies on.
                        instance = new DeviceStatusWindow();

                        // _form_thread is assigned before Start. The new thread compares itself
                        // against it and so does not wait on _form_shown.
                        _form_thread = new Thread(new ThreadStart(DeviceStatusThread));
                        _form_thread.Name = "Device Status Window Thread";
                        _form_thread.Start();

                        // Releases syncRoot so that DeviceStatusThread can enter it, then blocks
                        // until the Shown handler pulses.
                        Monitor.Wait(syncRoot);
                    }
                }
            }
            // instance is set before the form is shown, so that the thread making it finds it.
            // Any other thread waits until it is shown: before that it has no window, and a call
            // from there would touch its controls while the form's own thread makes them.
            if (instance != null && Thread.CurrentThread != _form_thread)
                _form_shown.WaitOne();
        }

        /// <summary>
        /// Any thread may read Instance. The first read starts the UI thread and blocks until the
        /// form is shown, as does a read from another thread while it is being made.
        /// </summary>
        public static DeviceStatusWindow Instance
        {
            get
            {
                CreateDeviceStatusForm();
                return instance;
            }

            private set
            {
                instance = value;
            }
        }

        public event StatusUpdateDelegate StatusUpdate
        {
            // Lock-free add. The handler is combined with a snapshot of the field, and the result
            // is published only if the field still holds that snapshot. If another thread changed
            // it in between, CompareExchange returns the newer value and the loop retries with it.
            add
            {
                StatusUpdateDelegate prev, updated;
                do
                {
                    prev = _status_update;
                    updated = (StatusUpdateDelegate)Delegate.Combine(prev, value);
                }
                while (prev != System.Threading.Interlocked.CompareExchange<StatusUpdateDelegate>(ref _status_update, updated, prev));
            }

            // Same retry loop for removal. Removing a handler that is not in the list leaves the
            // delegate unchanged.
            remove
            {
                StatusUpdateDelegate prev, updated;
                do
                {
                    prev = _status_update;
                    updated = (StatusUpdateDelegate)Delegate.Remove(prev, value);
                }
                while (prev != System.Threading.Interlocked.CompareExchange<StatusUpdateDelegate>(ref _status_update, updated, prev));
            }
        }

        public StatusAllEnum StatusAll
        {
            get
            {
                return _status_all;
            }

            private set
            {
                // Listeners hear only changes. StatusAllCheck runs after every add, remove, update
                // and review, but an unchanged level stops here.
                if (value != _status_all)
                {
                    _status_all = value;

                    // Runs on the thread that set StatusAll, which is the form's thread for every
                    // call in this class.
                    if (_status_update != null)
                        _status_update(this, _status_all);
                }
            }
        }

        public event StatusItemAddedDelegate StatusItemAdded
        {
            // Same CompareExchange retry pattern as StatusUpdate.
            add
            {
                StatusItemAddedDelegate prev, updated;
                do
                {
                    prev = _status_item_added;
                    updated = (StatusItemAddedDelegate)Delegate.Combine(prev, value);
                }
                while (prev != System.Threading.Interlocked.CompareExchange<StatusItemAddedDelegate>(ref _status_item_added, updated, prev));
            }

            remove
            {
                StatusItemAddedDelegate prev, updated;
                do
                {
                    prev = _status_item_added;
                    updated = (StatusItemAddedDelegate)Delegate.Remove(prev, value);
                }
                while (prev != System.Threading.Interlocked.CompareExchange<StatusItemAddedDelegate>(ref _status_item_added, updated, prev));
            }
        }

        public event StatusItemDeletedDelegate StatusItemDeleted
        {
            // Same CompareExchange retry pattern as StatusUpdate.
            add
            {
                StatusItemDeletedDelegate prev, updated;
                do
                {
                    prev = _status_item_deleted;
                    updated = (StatusItemDeletedDelegate)Delegate.Combine(prev, value);
                }
                while (prev != System.Threading.Interlocked.CompareExchange<StatusItemDeletedDelegate>(ref _status_item_deleted, updated, prev));
            }

            remove
            {
                StatusItemDeletedDelegate prev, updated;
                do
                {
                    prev = _status_item_deleted;
                    updated = (StatusItemDeletedDelegate)Delegate.Remove(prev, value);
                }
                while (prev != System.Threading.Interlocked.CompareExchange<StatusItemDeletedDelegate>(ref _status_item_deleted, updated, prev));
            }
        }

        /// <summary>
        /// Declared in the same order as the combo box entries. FilterToIndex and IndexToFilter map
        /// the Nth member to index N, and FilterName[N] holds its text.
        /// </summary>
        public enum Filter
        {
            ALL_NEW,
            NEW_ALARMS,
            NEW_LOW_BATTERIES,
            NEW_LOST_COMMUNICATIONS,
            ALL,
            ALARMS,
            LOW_BATTERIES,
            LOST_COMMUNICATIONS
        };

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Registers Shutdown first. Then it builds the controls, an empty item store, and a filter
        /// box of FilterName entries with All selected.
        /// </summary>
        private DeviceStatusWindow()
        {
            TViewExit.AddCallback(Shutdown);

            InitializeComponent();
            // Read after InitializeComponent so that it is the panel's real colour. Every
            // StatusItem label starts with this colour.
            normal_color = eventPanel.BackColor;
            _status_all = TView.DeviceStatusWindow.StatusAllEnum.OK;
            _status_update = null;
            _status_item_added = null;
            _status_item_deleted = null;
            _closing = false;
            detail = null;
            events = new List<StatusItem>();
            all_events = new List<StatusItem>();
            type_counts = new Dictionary<StatusItem.EventType, int>();
            last_selected_filter = -1;

            // Seeding every type with 0 lets UpdateFilters and the mark methods index type_counts
            // directly.
            foreach (StatusItem.EventType t in Enum.GetValues(typeof(StatusItem.EventType)))
                type_counts.Add(t, 0);

            // The designer's entries are replaced by FilterName so that combo index N and
            // FilterName[N] always agree. SetFilterCount rewrites entries by that index.
            filterComboBox.Items.Clear();

            for (int i = 0; i < FilterName.Length; i++)
                filterComboBox.Items.Add(FilterName[i]);

            // Selects All. last_selected_filter is already -1, so this fires
            // filterComboBox_SelectedIndexChanged and a RedrawEvents over the still empty lists.
            filterComboBox.SelectedIndex = 4;

            FormClosing += new FormClosingEventHandler(DeviceStatusWindow_FormClosing);

            // This is the class's own Visible, so it goes through SetVisible, which on hiding also
            // sets Opacity to 0. The Shown handler below tests that value.
            Visible = false;
            // Application.Run (under Mono, Show) shows the form. Opacity 0 keeps it out of sight on
            // Windows but not on an X display without a compositor, so a form meant hidden is
            // hidden once shown.
            Shown += delegate { if (Opacity == 0) base.Visible = false; };

            // Writes the initial zero counts into the eight combo entries, for example "All (0)".
            UpdateFilters();
        }

        /// <summary>
        /// A close request that did not come through Close only hides the window, so its items
        /// survive. Only Close, which sets _closing, lets the form really close.
        /// </summary>
        void DeviceStatusWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_closing)
            {
                e.Cancel = true;
                Visible = false;
            }
        }

        private delegate void SetVisibleDelegate(bool value);

        /// <summary>
        /// From another thread it marshals with BeginInvoke, so the caller returns before the
        /// window has changed.
        /// </summary>
        private void SetVisible(bool value)
        {
            if (this.InvokeRequired == true)
            {
                SetVisibleDelegate method = new SetVisibleDelegate(SetVisible);
                this.BeginInvoke(method, new object[] { value });
            }
            else
            {
                base.Visible = value;

                // Under Mono a change of ShowInTaskbar makes the window again: shown, at a new
                // place, and with the old window's rows left on top. There the designer's setting
                // stays.
                if (value)
                {
                    if (Environment.OSVersion.Platform != PlatformID.Unix) ShowInTaskbar = true;
                    // Makes the form opaque again after a hide set Opacity to 0. The Shown handler
                    // hides the form only while Opacity is 0.
                    Opacity = 100;

                    // A minimized window is restored so that BringToFront and Activate leave it in
                    // view.
                    if (WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        WindowState = System.Windows.Forms.FormWindowState.Normal;

                    BringToFront();
                    Activate();
                }
                else
                {
                    if (Environment.OSVersion.Platform != PlatformID.Unix) ShowInTaskbar = false;
                    // Opacity 0 marks the form as meant to be hidden; the Shown handler in the
                    // constructor checks for it.
                    Opacity = 0;
                }
            }
        }

        /// <summary>
        /// Hides Form.Visible. Code holding a DeviceStatusWindow reference gets the thread
        /// marshalling and opacity handling of SetVisible. Code holding a Form or Control reference
        /// sets base.Visible directly.
        /// </summary>
        public bool Visible
        {
            get
            {
                return base.Visible;
            }

            set
            {
                SetVisible(value);
            }
        }

        /// <summary>
        /// Also hides Form.Close. It marshals with BeginInvoke, then sets _closing so that
        /// DeviceStatusWindow_FormClosing lets the close go through instead of hiding the window.
        /// </summary>
        public void Close()
        {
            if (this.InvokeRequired == true)
            {
                CloseDelegate method = new CloseDelegate(Close);
                this.BeginInvoke(method);
            }
            else
            {
                _closing = true;
                base.Close();
            }
        }

        /// <summary>
        /// Inverse of IndexToFilter. A value outside the enum gives -1.
        /// </summary>
        private int FilterToIndex(Filter filter)
        {
            switch (filter)
            {
                case Filter.ALL_NEW:
                    return 0;
                case Filter.NEW_ALARMS:
                    return 1;
                case Filter.NEW_LOW_BATTERIES:
                    return 2;
                case Filter.NEW_LOST_COMMUNICATIONS:
                    return 3;
                case Filter.ALL:
                    return 4;
                case Filter.ALARMS:
                    return 5;
                case Filter.LOW_BATTERIES:
                    return 6;
                case Filter.LOST_COMMUNICATIONS:
                    return 7;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Any index outside 0 to 7, including the -1 of an empty selection, is read as ALL.
        /// </summary>
        private Filter IndexToFilter(int index)
        {
            switch (index)
            {
                case 0:
                    return Filter.ALL_NEW;
                case 1:
                    return Filter.NEW_ALARMS;
                case 2:
                    return Filter.NEW_LOW_BATTERIES;
                case 3:
                    return Filter.NEW_LOST_COMMUNICATIONS;
                case 4:
                    return Filter.ALL;
                case 5:
                    return Filter.ALARMS;
                case 6:
                    return Filter.LOW_BATTERIES;
                case 7:
                    return Filter.LOST_COMMUNICATIONS;
                default:
                    return TView.DeviceStatusWindow.Filter.ALL;
            }
        }

        private delegate void SetFilterDelegate( Filter filter );

        /// <summary>
        /// Setting SelectedIndex fires filterComboBox_SelectedIndexChanged, which redraws the list
        /// only when the index really changed. From another thread the change is queued and this
        /// method returns at once.
        /// </summary>
        public void SetFilter( Filter filter )
        {
            if ( filterComboBox.InvokeRequired == true )
            {
                SetFilterDelegate method = new SetFilterDelegate( SetFilter );
                filterComboBox.BeginInvoke( method, new object[] { filter } );
            }
            else
                filterComboBox.SelectedIndex = FilterToIndex( filter );
        }

        /// <summary>
        /// Tells whether an item of the given type belongs on the panel under the current filter.
        /// AddEvent and RemoveEvent use it for single changes, while RedrawEvents rebuilds from its
        /// own type lists, so the two must agree. A new alarm, low battery or lost communication is
        /// covered by its own new filter, its kind's filter, All New and All; the reviewed form
        /// only by its kind's filter and All. A new test shows only under All New and All, and a
        /// reviewed test only under All.
        /// </summary>
        private bool TypeIsActive( StatusItem.EventType type )
        {
            Filter filter = IndexToFilter( filterComboBox.SelectedIndex );

            switch ( type )
            {
                case StatusItem.EventType.ALARM:

                    if ( filter == Filter.ALARMS || filter == Filter.ALL )
                        return true;
                    else
                        return false;

                case StatusItem.EventType.BATTERY_LOW:

                    if ( filter == Filter.LOW_BATTERIES || filter == Filter.ALL )
                        return true;
                    else
                        return false;

                case StatusItem.EventType.COMMUNICATION_LOST:

                    if ( filter == Filter.LOST_COMMUNICATIONS || filter == Filter.ALL )
                        return true;
                    else
                        return false;

                case StatusItem.EventType.NEW_ALARM:

                    if ( filter == Filter.NEW_ALARMS || filter == Filter.ALARMS || filter == Filter.ALL_NEW || filter == Filter.ALL )
                        return true;
                    else
                        return false;

                case StatusItem.EventType.NEW_BATTERY_LOW:

                    if ( filter == Filter.NEW_LOW_BATTERIES || filter == Filter.LOW_BATTERIES || filter == Filter.ALL_NEW || filter == Filter.ALL )
                        return true;
                    else
                        return false;

                case StatusItem.EventType.NEW_COMMUNICATION_LOST:

                    if ( filter == Filter.NEW_LOST_COMMUNICATIONS || filter == Filter.LOST_COMMUNICATIONS || filter == Filter.ALL_NEW || filter == Filter.ALL )
                        return true;
                    else
                        return false;

                case StatusItem.EventType.NEW_TEST:

                    if ( filter == Filter.ALL || filter == Filter.ALL_NEW )
                        return true;
                    else
                        return false;

                case StatusItem.EventType.TEST:

                    if ( filter == Filter.ALL )
                        return true;
                    else
                        return false;
            }

            return false;
        }

        //----------------------

        private void CopyToTextBox()
        {
            // Called after Add has rebuilt events. It stacks every listed label from y = 0 down,
            // each at the bottom of the one before. For example, heights 40, 20 and 40 give
            // positions 0, 40 and 60.
            eventPanel.SuspendLayout();

            int y = 0;
            for ( int i = 0; i < events.Count; i++ )
            {
                StatusItem item = events[i];

                string s = item.ToString();

                item.Label.Location = new Point( 0, y );
                y += item.Label.Height;

                eventPanel.Controls.Add( item.Label );
            }

            eventPanel.ResumeLayout();
        }

        /// <summary>
        /// Keeps labels stacked without gaps from index down. It checks the label at index against
        /// the bottom of the one above, and the label below against this one's bottom. Only if
        /// either is off does it reposition index and every label after it. Example: labels of
        /// height 20 at 0, 20 and 40; a new label inserted at index 1 still sits at 0, so new_y =
        /// 20 differs and the rows from index 1 on become 20, 40 and 60.
        /// </summary>
        private void LayoutLabels( int index )
        {
            // Nothing to do at or past the end, for example after removing or resizing the last
            // row.
            if ( index >= events.Count )
                return;

            int new_y;

            if ( index > 0 )
                new_y = events[index - 1].Label.Location.Y + events[index - 1].Label.Height;
            else
                new_y = 0;

            bool do_layout = false;

            if ( new_y != events[index].Label.Location.Y )
                do_layout = true;

            // The second check catches a label that sits in the right place but whose height
            // changed, leaving the next label out of place.
            if ( index < events.Count - 1 && new_y + events[index].Label.Height != events[index + 1].Label.Location.Y )
                do_layout = true;

            if ( do_layout == true )
            {
                eventPanel.SuspendLayout();

                for ( ; index < events.Count; index++ )
                {
                    events[index].Label.Location = new Point( 0, new_y );
                    new_y += events[index].Label.Height;
                }

                eventPanel.ResumeLayout();
            }
        }

        private delegate void EventAddDelegate( StatusFusion status_fusion, StatusFusion.CommonEvent e, StatusItem.EventType type );

        /// <summary>
        /// Inserts a new item into all_events and, if the filter covers its type, into events and
        /// onto the panel, then refreshes the counts and the overall level. From another thread it
        /// is marshalled with Invoke, so the caller blocks until the form's thread has done the
        /// insert.
        /// </summary>
        private void AddEvent( StatusFusion status_fusion, StatusFusion.CommonEvent e, StatusItem.EventType type )
        {
            // The form and the panel must share one thread; otherwise the single InvokeRequired
            // test below would leave panel work on the wrong thread.
            if ( this.InvokeRequired != eventPanel.InvokeRequired )
                throw new Exception( "Invoke required mismatch" );

            if ( this.InvokeRequired == true )
            {
                EventAddDelegate method = new EventAddDelegate( AddEvent );
                this.Invoke( method, new object[] { status_fusion, e, type } );
            }

            else
            {
                StatusItem new_item = new StatusItem( status_fusion, e, type );

                int all_i;

                // Scans back from the end to the last item that sorts before e, and inserts just
                // after it, so the new item lands after earlier items and ahead of any equal ones.
                // Example: with order values 1, 3 and 5 and e equal to 3, neither 5 nor 3 breaks
                // the loop; 1 does at index 0, so the item lands at index 1, ahead of the existing
                // 3. An empty list leaves all_i at -1 and inserts at 0.
                for ( all_i = (int)all_events.Count - 1; all_i >= 0; all_i-- )
                {
                    if ( all_events[all_i].Event.CompareTo( e ) < 0 )
                        break;
                }

                all_events.Insert( all_i + 1, new_item );

                type_counts[type] = type_counts[type] + 1;

                // all_events[all_i + 1] is the item just inserted.
                if ( _status_item_added != null )
                    _status_item_added( this, all_events[all_i + 1].Event );

                if ( TypeIsActive( type ) == true )
                {
                    int i;

                    // Same backward search, but within events alone: it holds only a subset, so
                    // its indices differ from those in all_events.
                    for ( i = (int)events.Count - 1; i >= 0; i-- )
                    {
                        if ( events[i].Event.CompareTo( e ) < 0 )
                            break;
                    }

                    i++;

                    events.Insert( i, new_item );
                    // The label goes onto the panel before layout and gets its handlers after, so
                    // it takes part in selection and resize layout like the rows that Add lists.
                    eventPanel.Controls.Add( events[i].Label );
                    LayoutLabels( i );

                    AddLabelEventHandlers( new_item.Label );
                }

                // The combo counts and the overall level are refreshed even when the filter hides
                // the new item.
                UpdateFilters();
                StatusAllCheck();
            }
        }

        private delegate void EventUpdateDelegate( StatusFusion status_fusion, StatusFusion.CommonEvent e );

        /// <summary>
        /// Finds the item by reference to its CommonEvent, not by comparison, and removes it from
        /// all_events together with its count. It then takes the label off the panel if the item is
        /// listed. Like AddEvent, it is marshalled synchronously with Invoke.
        /// </summary>
        private void RemoveEvent( StatusFusion status_fusion, StatusFusion.CommonEvent e )
        {
            if ( this.InvokeRequired == true )
            {
                EventUpdateDelegate method = new EventUpdateDelegate( RemoveEvent );
                this.Invoke( method, new object[] { status_fusion, e } );
            }
            else
            {
                StatusItem si = null;
                
                // Only the first item holding e is removed. A second call for the same event finds
                // nothing and returns early below.
                for ( int all_i = 0; all_i < all_events.Count; all_i++ )
                    if ( ReferenceEquals( all_events[all_i].Event, e ) )
                    {
                        si = all_events[all_i];
                        all_events.RemoveAt( all_i );
                        type_counts[si.Type] = type_counts[si.Type] - 1;

                        if ( _status_item_deleted != null )
                            _status_item_deleted( this, si.Event );

                        break;
                    }

                if ( si == null )
                    return;

                // The item is looked for in events if its type is shown now, or if it is still
                // listed: marking a row reviewed or not reviewed keeps it on the panel until the
                // next redraw, even where the filter no longer covers its new type. A hidden item
                // has no label on the panel.
                if ( TypeIsActive( si.Type ) == true || events.Contains( si ) )
                {
                    for ( int i = 0; i < events.Count; i++ )
                        if ( ReferenceEquals( events[i].Event, e ) )
                        {
                            eventPanel.SuspendLayout();
                            eventPanel.Controls.Remove( events[i].Label );
                            eventPanel.ResumeLayout();

                            RemoveLabelEventHandlers( events[i].Label );

                            // The StatusFusion's own RemoveEvent is called only on this path, that
                            // is, only for an item that was listed on the panel.
                            events[i].Status.RemoveEvent( events[i].Event );
                            events.RemoveAt( i );
                            // The row that moved up into index i is pulled up to close the gap.
                            LayoutLabels( i );
                            break;
                        }
                }

                UpdateFilters();
                StatusAllCheck();
            }
        }

        /// <summary>
        /// Refreshes the text and font of a listed item whose event has changed. A hidden item is
        /// not in events and is left as it is. The overall level is rechecked in both cases.
        /// </summary>
        private void UpdateEvent( StatusFusion status_fusion, StatusFusion.CommonEvent e )
        {
            if ( this.InvokeRequired == true )
            {
                EventUpdateDelegate method = new EventUpdateDelegate( UpdateEvent );
                this.Invoke( method, new object[] { status_fusion, e } );
            }
            else
            {
                for ( int i = 0; i < events.Count; i++ )
                    if ( ReferenceEquals( events[i].Event, e ) )
                    {
                        events[i].UpdateString();
                        break;
                    }

                StatusAllCheck();
            }
        }

        /// <summary>
        /// One NEW_ALARM anywhere decides ALARM at once, even if a NEW_BATTERY_LOW comes earlier in
        /// the list. New lost-communication and test items, and every reviewed item, leave the
        /// level at OK. Example: types NEW_BATTERY_LOW, ALARM and TEST give LOW_BATTERY.
        /// </summary>
        private void StatusAllCheck()
        {
            bool low_battery = false;

            foreach ( StatusItem si in all_events )
            {
                if ( si.Type == StatusItem.EventType.NEW_ALARM )
                {
                    StatusAll = StatusAllEnum.ALARM;
                    return;
                }
                else if ( si.Type == StatusItem.EventType.NEW_BATTERY_LOW )
                    low_battery = true;
            }

            if ( low_battery == true )
                StatusAll = StatusAllEnum.LOW_BATTERY;
            else
                StatusAll = StatusAllEnum.OK;
        }

        //----------------------

        public void AddAlarm( StatusFusion status_fusion, StatusFusion.CommonEvent alarm )
        {
            // Every event arrives unreviewed, as a NEW_ type. Only markReviewed, reached from the
            // menu or the Mark All button, turns it into its reviewed type.
            AddEvent( status_fusion, alarm, StatusItem.EventType.NEW_ALARM );
        }

        public void RemoveAlarm( StatusFusion status_fusion, StatusFusion.CommonEvent alarm )
        {
            // Removal ignores the kind. RemoveEvent finds the item by reference, so any of the
            // Remove methods removes any kind of event.
            RemoveEvent( status_fusion, alarm );
        }

        public void UpdateAlarm( StatusFusion status_fusion, StatusFusion.CommonEvent alarm )
        {
            // Updating likewise finds the item by reference, whatever its kind.
            UpdateEvent( status_fusion, alarm );
        }

        public void AddTest( StatusFusion status_fusion, StatusFusion.CommonEvent test )
        {
            AddEvent( status_fusion, test, StatusItem.EventType.NEW_TEST );
        }

        public void RemoveTest( StatusFusion status_fusion, StatusFusion.CommonEvent test )
        {
            RemoveEvent( status_fusion, test );
        }

        public void UpdateTest( StatusFusion status_fusion, StatusFusion.CommonEvent test )
        {
            UpdateEvent( status_fusion, test );
        }

        public void AddCommuncationLost( StatusFusion status_fusion, StatusFusion.CommonEvent communication_lost )
        {
            AddEvent( status_fusion, communication_lost, StatusItem.EventType.NEW_COMMUNICATION_LOST );
        }

        public void RemoveCommuncationLost( StatusFusion status_fusion, StatusFusion.CommonEvent communication_lost )
        {
            RemoveEvent( status_fusion, communication_lost );
        }

        public void UpdateCommunicationLost( StatusFusion status_fusion, StatusFusion.CommonEvent communication_lost )
        {
            UpdateEvent( status_fusion, communication_lost );
        }

        public void AddBatteryLow( StatusFusion status_fusion, StatusFusion.CommonEvent battery_low )
        {
            AddEvent( status_fusion, battery_low, StatusItem.EventType.NEW_BATTERY_LOW );
        }

        public void RemoveBatteryLow( StatusFusion status_fusion, StatusFusion.CommonEvent battery_low )
        {
            RemoveEvent( status_fusion, battery_low );
        }

        public void UpdateBatteryLow( StatusFusion status_fusion, StatusFusion.CommonEvent battery_low )
        {
            UpdateEvent( status_fusion, battery_low );
        }

        //----------------------

        private void Add( StatusItem.EventType[] type )
        {
            // Appends, in all_events order, every item whose type is in the given list, and
            // attaches its handlers. Callers clear events first through ClearAll, and
            // CopyToTextBox then places all the labels. The break stops at the first matching
            // type, so each item is added once.
            for ( int i = 0; i < all_events.Count; i++ )
            {
                for ( int j = 0; j < type.Length; j++ )
                {
                    if ( all_events[i].Type == type[j] )
                    {
                        events.Add( all_events[i] );

                        AddLabelEventHandlers( all_events[i].Label );

                        break;
                    }
                }
            }

            CopyToTextBox();
        }

        private void AddAllNew()
        {
            // t[0] keeps the enum's zero value, which is NEW_ALARM, so all four new types are
            // listed.
            StatusItem.EventType[] t = new StatusItem.EventType[4];
            t[1] = StatusItem.EventType.NEW_BATTERY_LOW;
            t[2] = StatusItem.EventType.NEW_COMMUNICATION_LOST;
            t[3] = StatusItem.EventType.NEW_TEST;
            Add( t );
        }

        private void AddAll()
        {
            // t[4] keeps the zero value NEW_ALARM, so together with the seven set here all eight
            // types are listed.
            StatusItem.EventType[] t = new StatusItem.EventType[8];
            t[0] = StatusItem.EventType.ALARM;
            t[1] = StatusItem.EventType.BATTERY_LOW;
            t[2] = StatusItem.EventType.COMMUNICATION_LOST;
            t[3] = StatusItem.EventType.TEST;
            t[5] = StatusItem.EventType.NEW_BATTERY_LOW;
            t[6] = StatusItem.EventType.NEW_COMMUNICATION_LOST;
            t[7] = StatusItem.EventType.NEW_TEST;
            Add( t );
        }

        private delegate void ClearAllDelegate();

        /// <summary>
        /// Takes every label off the panel and empties the listing, detaching the handlers that Add
        /// or AddEvent attached. all_events and type_counts are left untouched.
        /// </summary>
        private void ClearAll()
        {
            if ( eventPanel.InvokeRequired == true )
            {
                ClearAllDelegate method = new ClearAllDelegate( ClearAll );
                eventPanel.Invoke( method );
            }
            else
            {
                eventPanel.Controls.Clear();

                for ( int i = 0; i < events.Count; i++ )
                    RemoveLabelEventHandlers( events[i].Label );

                events.Clear();
            }
        }

        /// <summary>
        /// Attached each time a label enters events, and removed by RemoveEvent or ClearAll when it
        /// leaves, so each listed label carries one set of handlers.
        /// </summary>
        private void AddLabelEventHandlers( Label label )
        {
            label.SizeChanged += new EventHandler( Label_SizeChanged );
            label.MouseClick += new MouseEventHandler( label_MouseClick );
            label.MouseDoubleClick += new MouseEventHandler( label_MouseDoubleClick );
        }

        private void RemoveLabelEventHandlers( Label label )
        {
            try
            {
                label.SizeChanged -= new EventHandler( Label_SizeChanged );
                label.MouseClick -= new MouseEventHandler( label_MouseClick );
                label.MouseDoubleClick -= new MouseEventHandler( label_MouseDoubleClick );
            }
            catch
            {
            }
        }

        /// <summary>
        /// A label's own position does not change with its size, so layout restarts at the label
        /// below it. For example, if a label at 0 grows from 20 to 40, the next one moves from 20
        /// to 40.
        /// </summary>
        private void Label_SizeChanged( object sender, EventArgs e )
        {
            eventPanel.SuspendLayout();

            for ( int i = 0; i < events.Count; i++ )
                if ( ReferenceEquals( events[i].Label, sender ) )
                {
                    LayoutLabels( i + 1 );
                    break;
                }

            eventPanel.ResumeLayout();
        }

        /// <summary>
        /// Selection is kept only as the label's BackColor.
        /// </summary>
        private static bool IsHighlighted( Label label )
        {
            if ( label.BackColor == highlight_color )
                return true;
            else
                return false;
        }

        private static void Unhighlight( Label label )
        {
            label.BackColor = normal_color;
        }

        private static void Highlight( Label label )
        {
            label.BackColor = highlight_color;
        }

        /// <summary>
        /// A left click selects: with Shift it toggles a range, with Control it toggles one row,
        /// and a plain click selects only this row. Any other button opens the context menu for the
        /// current selection without changing it.
        /// </summary>
        private void label_MouseClick( object sender, MouseEventArgs e )
        {
            // Exact type test: only Label itself passes, not a subclass.
            if ( sender.GetType() != typeof( Label ) )
                return;

            Label label = (Label)sender;

            if ( e.Button == MouseButtons.Left )
            {
                if ( ( Control.ModifierKeys & Keys.Shift ) != 0 )
                {
                    // Shift key was down - range select

                    int highlighted_index = -1;
                    int click_index = -1;

                    // Stops at the clicked row, so highlighted_index ends as the last highlighted
                    // row above it. Highlighted rows below the click are ignored.
                    for ( int i = 0; i < events.Count && click_index == -1; i++ )
                    {
                        if ( ReferenceEquals( label, events[i].Label ) )
                            click_index = i;
                        else if ( IsHighlighted( events[i].Label ) == true )
                            highlighted_index = i;
                    }

                    if ( click_index != -1 )
                    {
                        if ( highlighted_index != -1 )
                        {
                            // Toggles each row after the anchor, up to and including the clicked
                            // one. For example, with row 1 highlighted, a Shift-click on row 4
                            // flips rows 2, 3 and 4.
                            for ( int i = highlighted_index + 1; i <= click_index; i++ )
                            {
                                if ( IsHighlighted( events[i].Label ) == true )
                                    Unhighlight( events[i].Label );
                                else
                                    Highlight( events[i].Label );
                            }
                        }

                        else
                        {
                            // With no highlighted row above, a Shift-click toggles just the
                            // clicked row.
                            if ( IsHighlighted( events[click_index].Label ) == true )
                                Unhighlight( events[click_index].Label );
                            else
                                Highlight( events[click_index].Label );
                        }
                    }
                }

                else if ( ( Control.ModifierKeys & Keys.Control ) != 0 )
                {
                    // Control key was down - multi-select

                    if ( IsHighlighted( label ) == true )
                        Unhighlight( label );
                    else
                        Highlight( label );
                }

                else
                {
                    // No key was dowm - only hightlight this

                    for ( int i = 0; i < events.Count; i++ )
                    {
                        if ( IsHighlighted( events[i].Label ) == true )
                            Unhighlight( events[i].Label );
                    }

                    Highlight( label );
                }
            }
            else
            {
                ShowContextMenu( (Control)sender, e );
            }
        }

        /// <summary>
        /// Builds a new menu each time from the current selection. It offers Mark as Reviewed if
        /// any selected row is new, Mark as not Reviewed if any is reviewed, Show details only for
        /// exactly one row, and Delete always. Example: three selected rows, two of them new, give
        /// both mark entries and Delete. With nothing selected, no menu appears.
        /// </summary>
        private void ShowContextMenu( Control sender, MouseEventArgs e )
        {
            int items = 0;
            int unreviewed = 0;

            for ( int i = 0; i < events.Count; i++ )
            {
                if ( IsHighlighted( events[i].Label ) == true )
                {
                    items++;

                    if ( events[i].Type == StatusItem.EventType.NEW_ALARM ||
                        events[i].Type == StatusItem.EventType.NEW_BATTERY_LOW ||
                        events[i].Type == StatusItem.EventType.NEW_COMMUNICATION_LOST ||
                        events[i].Type == StatusItem.EventType.NEW_TEST )
                        unreviewed++;
                }
            }

            if ( items == 0 )
                return;

            // Replaces the contextMenuStrip field, so the click handlers close this newest menu.
            // The menu is owned by components and is disposed with the form.
            this.contextMenuStrip = new ContextMenuStrip( this.components );
            this.contextMenuStrip.SuspendLayout();

            if ( unreviewed > 0 )
            {
                ToolStripMenuItem reviewed = new ToolStripMenuItem();
                reviewed.Name = "reviewedToolStripMenuItem";
                reviewed.AutoSize = true;
                reviewed.Text = "Mark as Reviewed";
                reviewed.Click += new EventHandler( reviewed_Click );
                contextMenuStrip.Items.Add( reviewed );
            }

            if ( items - unreviewed > 0 )
            {
                ToolStripMenuItem unreviewed_menu_item = new ToolStripMenuItem();
                unreviewed_menu_item.Name = "unreviewedToolStripMenuItem";
                unreviewed_menu_item.AutoSize = true;
                unreviewed_menu_item.Text = "Mark as not Reviewed";
                unreviewed_menu_item.Click += new EventHandler( unreviewed_Click );
                contextMenuStrip.Items.Add( unreviewed_menu_item );
            }

            if ( items == 1 )
            {
                ToolStripMenuItem details = new ToolStripMenuItem();
                details.Name = "detailsToolStripMenuItem";
                details.AutoSize = true;
                details.Text = "Show details";
                details.Click += new EventHandler( details_Click );
                contextMenuStrip.Items.Add( details );
            }

            ToolStripMenuItem delete = new ToolStripMenuItem();
            delete.Name = "detailsToolStripMenuItem";
            delete.AutoSize = true;
            delete.Text = "Delete";
            delete.Click += new EventHandler( delete_Click );
            contextMenuStrip.Items.Add( delete );

            contextMenuStrip.ResumeLayout();
            // The coordinates are relative to sender, which is a label or the panel itself.
            contextMenuStrip.Show( sender, e.X, e.Y );
        }

        /// <summary>
        /// Opens a detail window for every highlighted row. After a plain double-click this is the
        /// clicked row alone, because the first click selected only it.
        /// </summary>
        void label_MouseDoubleClick( object sender, MouseEventArgs e )
        {
            if ( e.Button == MouseButtons.Left )
            {
                for ( int i = 0; i < events.Count; i++ )
                    if ( IsHighlighted( events[i].Label ) == true )
                        DeviceDetailStatusWindow.Create( events[i].Status.DeviceDataID, events[i].Status.Chart, events[i].Status.EventLog );
            }
        }

        /// <summary>
        /// A right-click on the panel's empty area also opens the menu for the current selection.
        /// </summary>
        private void eventPanel_MouseClick( object sender, MouseEventArgs e )
        {
            if ( e.Button == MouseButtons.Right )
            {
                ShowContextMenu( (Control)sender, e );
            }
        }

        /// <summary>
        /// Marks each selected row as reviewed and clears the selection; through the Type setter,
        /// this also switches the row to the regular font. The rows stay listed until the next
        /// redraw, even where the filter covers only new items.
        /// </summary>
        void reviewed_Click( object sender, EventArgs e )
        {
            eventPanel.SuspendLayout();

            for ( int i = 0; i < events.Count; i++ )
                if ( IsHighlighted( events[i].Label ) == true )
                {
                    Unhighlight( events[i].Label );
                    markReviewed( events[i] );
                    events[i].UpdateString();
                }

            eventPanel.ResumeLayout();

            contextMenuStrip.Close();
            StatusAllCheck();
        }

        /// <summary>
        /// Reverse of reviewed_Click: selected reviewed rows become new again and bold.
        /// </summary>
        void unreviewed_Click( object sender, EventArgs e )
        {
            eventPanel.SuspendLayout();

            for ( int i = 0; i < events.Count; i++ )
                if ( IsHighlighted( events[i].Label ) == true )
                {
                    Unhighlight( events[i].Label );
                    markNew( events[i] );
                    events[i].UpdateString();
                }

            eventPanel.ResumeLayout();

            contextMenuStrip.Close();
            StatusAllCheck();
        }

        void details_Click( object sender, EventArgs e )
        {
            for ( int i = 0; i < events.Count; i++ )
                if ( IsHighlighted( events[i].Label ) == true )
                    DeviceDetailStatusWindow.Create( events[i].Status.DeviceDataID, events[i].Status.Chart, events[i].Status.EventLog );
        }

        /// <summary>
        /// RemoveEvent drops the row from events, so the next row slides into index i, and i--
        /// makes the loop look at it.
        /// </summary>
        void delete_Click( object sender, EventArgs e )
        {
            eventPanel.SuspendLayout();
            
            for ( int i = 0; i < events.Count; i++ )
                if ( IsHighlighted( events[i].Label ) == true )
                {
                    RemoveEvent( events[i].Status, events[i].Event );
                    i--;
                }

            eventPanel.ResumeLayout();

            contextMenuStrip.Close();
        }

        /// <summary>
        /// Rewrites all eight entry texts from type_counts. A kind's filter counts both new and
        /// reviewed items. For example, 2 new and 3 reviewed alarms give "New Alarms (2)" and
        /// "Alarms (5)".
        /// </summary>
        private void UpdateFilters()
        {
            // Pads the list to eight entries so that the indexed writes below never fall outside
            // it.
            while ( filterComboBox.Items.Count < 8 )
                filterComboBox.Items.Add( "" );

            int new_alarms = type_counts[StatusItem.EventType.NEW_ALARM];
            int new_low_batteries = type_counts[StatusItem.EventType.NEW_BATTERY_LOW];
            int new_lost_communications = type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST];
            int new_tests = type_counts[StatusItem.EventType.NEW_TEST];
            int alarms = type_counts[StatusItem.EventType.ALARM];
            int low_batteries = type_counts[StatusItem.EventType.BATTERY_LOW];
            int lost_communications = type_counts[StatusItem.EventType.COMMUNICATION_LOST];
            int tests = type_counts[StatusItem.EventType.TEST];

            int all_new = new_alarms + new_low_batteries + new_lost_communications + new_tests;
            int all = all_new + alarms + low_batteries + lost_communications + tests;

            SetFilterCount( Filter.ALL_NEW, all_new );
            SetFilterCount( Filter.NEW_ALARMS, new_alarms );
            SetFilterCount( Filter.NEW_LOW_BATTERIES, new_low_batteries );
            SetFilterCount( Filter.NEW_LOST_COMMUNICATIONS, new_lost_communications );
            SetFilterCount( Filter.ALL, all );
            SetFilterCount( Filter.ALARMS, new_alarms + alarms );
            SetFilterCount( Filter.LOW_BATTERIES, new_low_batteries + low_batteries );
            SetFilterCount( Filter.LOST_COMMUNICATIONS, new_lost_communications + lost_communications );
        }

        private void SetFilterCount( Filter filter, int count )
        {
            int index = FilterToIndex( filter );
            filterComboBox.Items[index] = FilterName[index] + " (" + count.ToString() + ")";
        }

        private delegate void CloseDelegate();

        /// <summary>
        /// Handler for a child form's FormClosed: re-enables this form and gives it focus.
        /// </summary>
        private void childWindowClosed( object sender, FormClosedEventArgs e )
        {
            this.Enabled = true;
            this.Select();
        }

        /// <summary>
        /// Hides instead of closing. The designer also sets this button as CancelButton, so Escape
        /// does the same.
        /// </summary>
        private void closeButton_Click( object sender, EventArgs e )
        {
            Visible = false;
        }

        /// <summary>
        /// Rebuilds the listing for the selected filter. ClearAll runs first, then exactly one case
        /// of the two switches adds the matching types. An index of -1 matches neither switch and
        /// leaves the panel empty.
        /// </summary>
        private void RedrawEvents()
        {
            ClearAll();

            switch ( filterComboBox.SelectedIndex )
            {
                case 0:
                    AddAllNew();
                    break;
                case 1:
                    Add( new StatusItem.EventType[] { StatusItem.EventType.NEW_ALARM } );
                    break;
                case 2:
                    Add( new StatusItem.EventType[] { StatusItem.EventType.NEW_BATTERY_LOW } );
                    break;
                case 3:
                    Add( new StatusItem.EventType[] { StatusItem.EventType.NEW_COMMUNICATION_LOST } );
                    break;
            }

            switch ( filterComboBox.SelectedIndex )
            {
                case 4:
                    AddAll();
                    break;
                case 5:
                    Add( new StatusItem.EventType[] { StatusItem.EventType.NEW_ALARM, StatusItem.EventType.ALARM } );
                    break;
                case 6:
                    Add( new StatusItem.EventType[] { StatusItem.EventType.NEW_BATTERY_LOW, StatusItem.EventType.BATTERY_LOW } );
                    break;
                case 7:
                    Add( new StatusItem.EventType[] { StatusItem.EventType.NEW_COMMUNICATION_LOST, StatusItem.EventType.COMMUNICATION_LOST } );
                    break;
            }
        }

        private void filterComboBox_SelectedIndexChanged( object sender, EventArgs e )
        {
            // Redraws only when the index really changes.
            if ( filterComboBox.SelectedIndex != last_selected_filter )
            {
                last_selected_filter = filterComboBox.SelectedIndex;
                RedrawEvents();
            }
        }

        /// <summary>
        /// Moves one item from a new type to its reviewed type and shifts one count with it. A
        /// reviewed item is left alone, so calling this twice changes nothing.
        /// </summary>
        private void markReviewed(StatusItem status_item)
        {
            switch ( status_item.Type )
            {
                case StatusItem.EventType.NEW_ALARM:
                    type_counts[StatusItem.EventType.NEW_ALARM] = type_counts[StatusItem.EventType.NEW_ALARM] - 1;
                    type_counts[StatusItem.EventType.ALARM] = type_counts[StatusItem.EventType.ALARM] + 1;
                    status_item.Type = StatusItem.EventType.ALARM;
                    break;
                case StatusItem.EventType.NEW_BATTERY_LOW:
                    type_counts[StatusItem.EventType.NEW_BATTERY_LOW] = type_counts[StatusItem.EventType.NEW_BATTERY_LOW] - 1;
                    type_counts[StatusItem.EventType.BATTERY_LOW] = type_counts[StatusItem.EventType.BATTERY_LOW] + 1;
                    status_item.Type = StatusItem.EventType.BATTERY_LOW;
                    break;
                case StatusItem.EventType.NEW_COMMUNICATION_LOST:
                    type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST] = type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST] - 1;
                    type_counts[StatusItem.EventType.COMMUNICATION_LOST] = type_counts[StatusItem.EventType.COMMUNICATION_LOST] + 1;
                    status_item.Type = StatusItem.EventType.COMMUNICATION_LOST;
                    break;
                case StatusItem.EventType.NEW_TEST:
                    type_counts[StatusItem.EventType.NEW_TEST] = type_counts[StatusItem.EventType.NEW_TEST] - 1;
                    type_counts[StatusItem.EventType.TEST] = type_counts[StatusItem.EventType.TEST] + 1;
                    status_item.Type = StatusItem.EventType.TEST;
                    break;
            }
        }

        /// <summary>
        /// Reverse of markReviewed: moves a reviewed item and one count back to the new type.
        /// </summary>
        private void markNew(StatusItem status_item)
        {
            switch ( status_item.Type )
            {
                case StatusItem.EventType.ALARM:
                    type_counts[StatusItem.EventType.ALARM] = type_counts[StatusItem.EventType.ALARM] - 1;
                    type_counts[StatusItem.EventType.NEW_ALARM] = type_counts[StatusItem.EventType.NEW_ALARM] + 1;
                    status_item.Type = StatusItem.EventType.NEW_ALARM;
                    break;
                case StatusItem.EventType.BATTERY_LOW:
                    type_counts[StatusItem.EventType.BATTERY_LOW] = type_counts[StatusItem.EventType.BATTERY_LOW] - 1;
                    type_counts[StatusItem.EventType.NEW_BATTERY_LOW] = type_counts[StatusItem.EventType.NEW_BATTERY_LOW] + 1;
                    status_item.Type = StatusItem.EventType.NEW_BATTERY_LOW;
                    break;
                case StatusItem.EventType.COMMUNICATION_LOST:
                    type_counts[StatusItem.EventType.COMMUNICATION_LOST] = type_counts[StatusItem.EventType.COMMUNICATION_LOST] - 1;
                    type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST] = type_counts[StatusItem.EventType.NEW_COMMUNICATION_LOST] + 1;
                    status_item.Type = StatusItem.EventType.NEW_COMMUNICATION_LOST;
                    break;
                case StatusItem.EventType.TEST:
                    type_counts[StatusItem.EventType.TEST] = type_counts[StatusItem.EventType.TEST] - 1;
                    type_counts[StatusItem.EventType.NEW_TEST] = type_counts[StatusItem.EventType.NEW_TEST] + 1;
                    status_item.Type = StatusItem.EventType.NEW_TEST;
                    break;
            }
        }

        /// <summary>
        /// Marks every item as reviewed, listed or not, then relists under the current filter, so a
        /// new-only filter ends up empty. With no new alarm or low battery left, the overall level
        /// becomes OK.
        /// </summary>
        private void markAllReviewed_Click( object sender, EventArgs e )
        {
            ClearAll();

            for ( int i = 0; i < all_events.Count; i++ )
                markReviewed( all_events[i] );

            RedrawEvents();
            UpdateFilters();
            StatusAllCheck();
        }

        /// <summary>
        /// Exit callback registered in the constructor. Close may only be queued here, but the
        /// statics are cleared at once, so a later read of Instance builds a fresh window and
        /// callers wait again on the reset _form_shown.
        /// </summary>
        private void Shutdown()
        {
            try
            {
                Close();

                lock ( syncRoot )
                {
                    instance = null;
                    _form_thread = null;
                    _form_shown.Reset();
                }
            }
            catch ( Exception e )
            {
                // Failures are written to the console and not rethrown.
                Console.WriteLine( e.Message + Environment.NewLine + e.StackTrace );
            }

        }

        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Base texts of the filter entries, in Filter order. SetFilterCount adds the count in
        /// brackets.
        /// </summary>
        static string[] FilterName =
        {
            "All New",
            "New Alarms",
            "New Low Batteries",
            "New Lost Communications",
            "All",
            "Alarms",
            "Low Batteries",
            "Lost Communications"
        };

        /// <summary>
        /// One received event: its CommonEvent, the StatusFusion that reported it, its type, and
        /// the Label that shows it. The label is made once and reused across redraws.
        /// </summary>
        private class StatusItem
        {
            /// <summary>
            /// Each new (unreviewed) type has a reviewed twin, and markReviewed and markNew swap
            /// between them.
            /// </summary>
            public enum EventType
            {
                NEW_ALARM,
                NEW_TEST,
                NEW_BATTERY_LOW,
                NEW_COMMUNICATION_LOST,
                ALARM,
                TEST,
                BATTERY_LOW,
                COMMUNICATION_LOST
            }

            public StatusFusion.CommonEvent Event;
            public StatusFusion Status;
            public Label Label;
            EventType type;

            /// <summary>
            /// Every set repaints the label through SetFont, so its colour and weight follow the
            /// type.
            /// </summary>
            public EventType Type
            {
                get
                {
                    return type;
                }

                set
                {
                    type = value;
                    SetFont();
                }
            }

            /// <summary>
            /// Colour gives the kind (red for alarm, orange for low battery, blue for lost
            /// communication, green for test), and bold marks an unreviewed item.
            /// </summary>
            void SetFont()
            {
                switch ( Type )
                {
                    case EventType.ALARM:
                        Label.ForeColor = Color.Red;
                        Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                        break;
                    case EventType.BATTERY_LOW:
                        Label.ForeColor = Color.Orange;
                        Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                        break;
                    case EventType.COMMUNICATION_LOST:
                        Label.ForeColor = Color.Blue;
                        Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                        break;
                    case EventType.NEW_ALARM:
                        Label.ForeColor = Color.Red;
                        Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                        break;
                    case EventType.NEW_BATTERY_LOW:
                        Label.ForeColor = Color.Orange;
                        Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                        break;
                    case EventType.NEW_COMMUNICATION_LOST:
                        Label.ForeColor = Color.Blue;
                        Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                        break;
                    case EventType.NEW_TEST:
                        Label.ForeColor = Color.Green;
                        Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                        break;
                    case EventType.TEST:
                        Label.ForeColor = Color.Green;
                        Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                        break;
                }
            }

            public StatusItem( StatusFusion status, StatusFusion.CommonEvent e, EventType type )
            {
                Status = status;
                Event = e;

                String s = ToString();

                Label = new Label();
                Label.Name = "Label for " + s;
                Label.Font = new Font( "Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ( (byte)( 0 ) ) );
                Label.AutoSize = true;
                Label.Text = s;
                // The label starts unselected.
                Label.BackColor = normal_color;

                // Set last, because the setter's SetFont needs Label.
                Type = type;
            }

            /// <summary>
            /// Rebuilds the text from the current device name and event, and reapplies the type's
            /// font.
            /// </summary>
            public void UpdateString()
            {
                String s = ToString();
                Label.Text = s;
                SetFont();
            }

            /// <summary>
            /// Builds the text as the device name, then ": " only when the name is not empty, then
            /// the event's text and a newline.
            /// </summary>
            public override String ToString()
            {
                String str = DeviceDatabase.Instance.DeviceName( Status.DeviceDataID );

                if ( str != "" )
                    str += ": ";

                str += Event.EventString() + "\n";

                return str;
            }
        }

        private System.Windows.Forms.Label clickDeviceLabel;
        private System.Windows.Forms.Button closeButton;
        private System.Windows.Forms.ComboBox filterComboBox;
        private System.Windows.Forms.Label showLabel;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem reviewedToolStripMenuItem;
        private System.Windows.Forms.Button markAllReviewedButton;
        private System.Windows.Forms.Panel eventPanel;
        private System.Windows.Forms.Label eventLabel;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.clickDeviceLabel = new System.Windows.Forms.Label();
            this.closeButton = new System.Windows.Forms.Button();
            this.filterComboBox = new System.Windows.Forms.ComboBox();
            this.showLabel = new System.Windows.Forms.Label();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip( this.components );
            this.reviewedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.markAllReviewedButton = new System.Windows.Forms.Button();
            this.eventPanel = new System.Windows.Forms.Panel();
            this.eventLabel = new System.Windows.Forms.Label();
            this.contextMenuStrip.SuspendLayout();
            this.eventPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // clickDeviceLabel
            // 
            this.clickDeviceLabel.AutoSize = true;
            this.clickDeviceLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.clickDeviceLabel.Location = new System.Drawing.Point( 13, 13 );
            this.clickDeviceLabel.Name = "clickDeviceLabel";
            this.clickDeviceLabel.Size = new System.Drawing.Size( 498, 20 );
            this.clickDeviceLabel.TabIndex = 1;
            this.clickDeviceLabel.Text = "Double-click for more device information.  Right-click for more options.";
            // 
            // closeButton
            // 
            this.closeButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.closeButton.Location = new System.Drawing.Point( 601, 405 );
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size( 75, 26 );
            this.closeButton.TabIndex = 2;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler( this.closeButton_Click );
            // 
            // filterComboBox
            // 
            this.filterComboBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
            this.filterComboBox.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.filterComboBox.FormattingEnabled = true;
            this.filterComboBox.Items.AddRange( new object[] {
            "All New",
            "New Alarms",
            "New Low Batteries",
            "New Lost Communications",
            "All",
            "Alarms",
            "Low Batteries",
            "Lost Communcations"} );
            this.filterComboBox.Location = new System.Drawing.Point( 75, 406 );
            this.filterComboBox.Name = "filterComboBox";
            this.filterComboBox.Size = new System.Drawing.Size( 228, 28 );
            this.filterComboBox.TabIndex = 3;
            this.filterComboBox.SelectedIndexChanged += new System.EventHandler( this.filterComboBox_SelectedIndexChanged );
            // 
            // showLabel
            // 
            this.showLabel.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
            this.showLabel.AutoSize = true;
            this.showLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.showLabel.Location = new System.Drawing.Point( 16, 412 );
            this.showLabel.Name = "showLabel";
            this.showLabel.Size = new System.Drawing.Size( 53, 20 );
            this.showLabel.TabIndex = 4;
            this.showLabel.Text = "Show:";
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange( new System.Windows.Forms.ToolStripItem[] {
            this.reviewedToolStripMenuItem} );
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size( 169, 26 );
            // 
            // reviewedToolStripMenuItem
            // 
            this.reviewedToolStripMenuItem.Name = "reviewedToolStripMenuItem";
            this.reviewedToolStripMenuItem.Size = new System.Drawing.Size( 168, 22 );
            this.reviewedToolStripMenuItem.Text = "Mark as Reviewed";
            // 
            // markAllReviewedButton
            // 
            this.markAllReviewedButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
            this.markAllReviewedButton.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.markAllReviewedButton.Location = new System.Drawing.Point( 355, 406 );
            this.markAllReviewedButton.Name = "markAllReviewedButton";
            this.markAllReviewedButton.Size = new System.Drawing.Size( 169, 27 );
            this.markAllReviewedButton.TabIndex = 5;
            this.markAllReviewedButton.Text = "Mark All as Reviewed";
            this.markAllReviewedButton.UseVisualStyleBackColor = true;
            this.markAllReviewedButton.Click += new System.EventHandler( this.markAllReviewed_Click );
            // 
            // eventPanel
            // 
            this.eventPanel.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
            | System.Windows.Forms.AnchorStyles.Left )
            | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.eventPanel.AutoScroll = true;
            this.eventPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.eventPanel.Controls.Add( this.eventLabel );
            this.eventPanel.Location = new System.Drawing.Point( 13, 37 );
            this.eventPanel.Name = "eventPanel";
            this.eventPanel.Size = new System.Drawing.Size( 738, 362 );
            this.eventPanel.TabIndex = 6;
            this.eventPanel.MouseClick += new System.Windows.Forms.MouseEventHandler( this.eventPanel_MouseClick );
            // 
            // eventLabel
            // 
            this.eventLabel.AutoSize = true;
            this.eventLabel.BackColor = System.Drawing.Color.Blue;
            this.eventLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.eventLabel.ForeColor = System.Drawing.Color.Red;
            this.eventLabel.Location = new System.Drawing.Point( 0, 0 );
            this.eventLabel.Name = "eventLabel";
            this.eventLabel.Size = new System.Drawing.Size( 104, 20 );
            this.eventLabel.TabIndex = 0;
            this.eventLabel.Text = "Event Label";
            this.eventLabel.Visible = false;
            // 
            // DeviceStatusWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size( 763, 446 );
            this.Controls.Add( this.eventPanel );
            this.Controls.Add( this.markAllReviewedButton );
            this.Controls.Add( this.showLabel );
            this.Controls.Add( this.filterComboBox );
            this.Controls.Add( this.closeButton );
            this.Controls.Add( this.clickDeviceLabel );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeviceStatusWindow";
            this.ShowInTaskbar = false;
            this.Text = "Device Status";
            this.contextMenuStrip.ResumeLayout( false );
            this.eventPanel.ResumeLayout( false );
            this.eventPanel.PerformLayout();
            this.ResumeLayout( false );
            this.PerformLayout();
        }
    }
}
