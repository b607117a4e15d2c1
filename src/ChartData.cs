/*
 * Wraps a ZedGraph control as a time chart of sensor curves and keeps it in step with its XML
 * form, its axes and the UI thread. Each curve is placed on a Y axis named after its channel type,
 * and later curves of the same type share that axis. Temperature axes go on the left and other
 * types on the right, and an axis is deleted when its last curve goes. Methods that touch the
 * control from another thread forward themselves to the thread of the control's parent (or the
 * control) through Invoke or BeginInvoke, and one mutex guards the pane and curve list. Read
 * clears the chart and rebuilds it from the elements Write emits, and both leave Modified false;
 * setters and curve changes set it, and locked axis limits are stored per channel type and
 * reapplied on every invalidation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using ZedGraph;
using System.Linq;
using System.Threading;

namespace TView
{
    public class ChartData
    {
        /// <summary>
        /// The chart control this instance owns; every pane, axis and curve item is reached through
        /// the private ZedGraph property that returns it.
        /// </summary>
        private ZedGraphControl _zgc;
        /// <summary>
        /// Guards the pane, its axis lists and _curves across threads. Each WaitOne in this class
        /// is paired with a ReleaseMutex in a finally block. A Mutex is re-entrant for its owning
        /// thread, so nested acquisitions such as GetAxis calling GetYAxisIndex do not block, but
        /// each one must still be released.
        /// </summary>
        private Mutex _zgc_mutex;

        private String _title;
        private String _username;
        private DateTime _time_saved;
        /// <summary>
        /// -1 marks a chart with no version read or set. Read passes the current value to each
        /// Curve it parses, so FileVersion has to come before the Curve elements in the XML, which
        /// is the order Write emits.
        /// </summary>
        private int _file_version;
        /// <summary>
        /// Null until a caller assigns it; SetGraphTitle and Print treat a non-null value as
        /// meaning the chart belongs to a file.
        /// </summary>
        private String _filename;
        private bool _is_file_encrypted;
        private bool _is_file_signed;
        /// <summary>
        /// Starts true and is read by Print only together with IsFileSigned to choose its signature
        /// line.
        /// </summary>
        private bool _is_signature_valid;

        public enum ReadReturnCode {
            SUCCESS = 0,
            SUCCESS_WITH_WARNING,
            FAILURE
        };

        /// <summary>
        /// Ordered list of the chart's curves; a curve's position decides its colors, which are
        /// reassigned after every removal.
        /// </summary>
        private List<Curve> _curves;
        /// <summary>
        /// Per channel type limits that override any value passed to SetMax or SetMin; the presence
        /// of a key is the lock. _zgc_Invalidated writes them back each time the control is
        /// invalidated.
        /// </summary>
        private Dictionary<DeviceChannelType, double> _max_locked;
        private Dictionary<DeviceChannelType, double> _min_locked;
        /// <summary>
        /// Earliest start among the curves, recomputed by Redraw; assigning it through the property
        /// also raises _start_set.
        /// </summary>
        private DateTime _start;
        private bool _start_set;

        /// <summary>
        /// Signatures used to re-enter AddCurve and RemoveCurve on the parent's thread through
        /// Invoke.
        /// </summary>
        private delegate void AddCurveDelegate(Curve curve);
        private delegate void RemoveCurveDelegate(Curve curve);

        /// <summary>
        /// Parallel palettes indexed by curve position modulo their length of eight, so a curve's
        /// active and missing colors stay paired: Red with Pink, Blue with LightBlue, and so on.
        /// </summary>
        private static Color[] _active_colors = { Color.Red, Color.Blue, Color.Green, Color.DarkViolet, Color.Magenta, Color.Cyan, Color.Brown, Color.Purple };
        private static Color[] _missing_colors = { Color.Pink, Color.LightBlue, Color.LightGreen, Color.Violet, Color.LightPink, Color.LightCyan, Color.Orange, Color.MediumPurple };
        private Random _random;

        /// <summary>
        /// Set by curve changes and most metadata setters; cleared by the constructor and by Read
        /// and Write once they finish.
        /// </summary>
        private bool _modified;

        #region Events

        public delegate void CurveAddedHandler(ChartData sender);
        /// <summary>
        /// Raised after a curve has been appended, drawn and the axes rescaled.
        /// </summary>
        public event CurveAddedHandler CurveAdded;

        public delegate void CurveRemovedHandler(ChartData sender);
        public event CurveRemovedHandler CurveRemoved;

        public delegate void GraphContextMenuHandler(ChartData sender, ContextMenuStrip menuStrip);
        /// <summary>
        /// Raised when ZedGraph builds its right-click menu, so subscribers can change the same
        /// strip before it is shown.
        /// </summary>
        public event GraphContextMenuHandler GraphContextMenu;

        /// <summary>
        /// Marshalling signatures for AddCurveSegment and RemoveCurveSegment, which return and take
        /// the pane items themselves.
        /// </summary>
        private delegate ZedGraph.LineItem AddCurveSegmentDelegate(String name, PointPairList points, Color color, SymbolType symbol_type, bool IsY2Axis, int YAxisIndex);
        private delegate void RemoveCurveSegmentDelegate(ZedGraph.CurveItem curve);
        #endregion

        /// <summary>
        /// Builds the control with a time X axis, a hidden default left axis fixed to 0..1, a
        /// hidden default right axis, a horizontal scroll bar and handlers for tooltips, zoom, the
        /// context menu and invalidation. The mutex is created already owned by this thread and
        /// released only once setup, including the empty curve list, is done.
        /// </summary>
        public ChartData(string title, int x, int y, int width, int height, bool show_legend, ZedGraph.LegendPos position, Color backColor) {
            _max_locked = new Dictionary<DeviceChannelType, double>();
            _min_locked = new Dictionary<DeviceChannelType, double>();
            _random = new Random();
            // Created owned by the constructing thread; the matching release comes after the curve
            // list exists, before SetGraphTitle takes the mutex again.
            _zgc_mutex = new Mutex(true);

            Modified = false;

            _zgc = new ZedGraphControl();

            this.ZedGraph.IsZoomOnMouseCenter = true;
            this.ZedGraph.Location = new Point(x, y);
            this.ZedGraph.Name = title;
            this.ZedGraph.ScrollGrace = 0;
            this.ZedGraph.ScrollMaxX = 0;
            this.ZedGraph.ScrollMaxY = 0;
            this.ZedGraph.ScrollMaxY2 = 0;
            this.ZedGraph.ScrollMinX = 0;
            this.ZedGraph.ScrollMinY = 0;
            this.ZedGraph.ScrollMinY2 = 0;
            this.ZedGraph.Size = new Size(width, height);
            this.ZedGraph.BackColor = backColor;

            GraphPane pane = this.ZedGraph.GraphPane;

            pane.Title.Text = "";
            pane.XAxis.Title.Text = "Time";
            pane.XAxis.Title.IsOmitMag = true;
            // X values are DateTime ticks, so tic labels come from myXScaleFormatHandler rather
            // than ZedGraph's numeric format.
            pane.XAxis.ScaleFormatEvent += new Axis.ScaleFormatHandler(myXScaleFormatHandler);

            // The Start setter also raises StartSet, so it is cleared right after; the first curve
            // that has a start then supplies the real value in AddCurve.
            this.Start = DateTime.Now;
            this.StartSet = false;
            pane.XAxis.MajorGrid.IsVisible = true;

            pane.YAxis.IsVisible = false; // Initially turned off

            // Left axis 0 stays hidden and fixed to 0..1; AddVerticalLine draws its markers from 0
            // to 1 on it, so they span the full chart height. _zgc_Invalidated restores these
            // bounds on every repaint.
            pane.YAxisList[0].Scale.Min = 0;
            pane.YAxisList[0].Scale.Max = 1;

            pane.Y2Axis.IsVisible = false;  // Initially turned off

            // Fill the axis background with a gradient
            pane.Chart.Fill = new Fill(Color.White, Color.LightGray, 45.0f);

            pane.Legend.Position = position;
            pane.Legend.IsVisible = show_legend;
            pane.Legend.IsHStack = true;

            this.ZedGraph.IsShowHScrollBar = true;

            this.ZedGraph.IsShowVScrollBar = false;

            this.ZedGraph.IsAutoScrollRange = true;
            this.ZedGraph.IsScrollY2 = false;
            this.ZedGraph.IsZoomOnMouseCenter = true;

            // Size the control to fit the window
            this.ZedGraph.Size = new Size(width, height);

            this.ZedGraph.IsShowPointValues = true;
            // Tooltips go through MyPointValueHandler, which finds the owning Curve to build the
            // label.
            this.ZedGraph.PointValueEvent += new ZedGraphControl.PointValueHandler(MyPointValueHandler);
            this.ZedGraph.ZoomEvent += new ZedGraphControl.ZoomEventHandler(MyZoomEvent);

            // Computes scales once so the first paint has valid axes before any curve exists.
            this.ZedGraph.AxisChange();
            this.ZedGraph.Invalidate();

            this.ZedGraph.ContextMenuBuilder += new ZedGraphControl.ContextMenuBuilderEventHandler(MyContextMenuBuilder);
            // Hooked so that every invalidation reapplies locked limits and resets left axis 0.
            this.ZedGraph.Invalidated += new InvalidateEventHandler(_zgc_Invalidated);

            _title = title;
            _time_saved = DateTime.Now;
            _username = "";
            _file_version = -1;
            _filename = null;
            _is_file_encrypted = false;
            _is_file_signed = false;
            _is_signature_valid = true;

            // Assigned before the mutex is released, since AddCurve, Redraw and the name getters
            // read the list under the mutex.
            Curves = new List<Curve>();

            // Matches the ownership taken when the mutex was created; without this release every
            // later WaitOne from another thread would block.
            _zgc_mutex.ReleaseMutex();

            SetGraphTitle();
            // Repaints when the temperature unit setting changes so temperature axis labels,
            // formatted at paint time, follow the new unit.
            Temperature.Instance.SettingChanged += new Temperature.SettingChangedDelegate(TemperatureChanged);
        }

        /// <summary>
        /// Changes legend placement and visibility, then repaints through InvalidateGraph, which
        /// forwards the repaint to the parent's thread when called from elsewhere.
        /// </summary>
        public void UpdateLegend(bool show_legend, ZedGraph.LegendPos position) {
            GraphPane pane = this.ZedGraph.GraphPane;

            pane.Legend.Position = position;
            pane.Legend.IsVisible = show_legend;
            pane.Legend.IsHStack = true;
            
            InvalidateGraph();
        }

        private void TemperatureChanged(Temperature sender, Temperature.Units new_setting) {
            InvalidateGraph();
        }

        /// <summary>
        /// Replaces the chart with a saved chart element: metadata is reset, every curve removed,
        /// then child elements are read until the first end tag met between them, taken as the end
        /// of the enclosing element. Title, Username, TimeSaved and FileVersion fill the matching
        /// properties; each Curve element is handed to the Curve constructor and kept only if it
        /// has points or labels. Any exception is rethrown as a plain Exception whose message
        /// starts with "Unable to parse ChartData", dropping the original type.
        /// </summary>
        public ReadReturnCode Read(System.Xml.XmlReader reader)
        {
            ReadReturnCode retval = ReadReturnCode.SUCCESS;

            // These setters mark the chart modified and refresh the title; Modified is cleared
            // again once parsing completes.
            Title = "";
            Username = "";
            TimeSaved = DateTime.Now;
            FileVersion = -1;

            while (Curves.Count > 0) RemoveCurve(Curves[0]); // clear out old curves
            // With no curves the chart has no start; the first curve added that has one sets it
            // again.
            this.StartSet = false;

            try
            {
                // Despite its name this flag turns true to stop the loop, on the first EndElement
                // reached between child elements.
                bool stillParsing = false;

                while (!stillParsing && reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element: // The node is an element.

                            if (reader.Name == "Title") {
                                // An empty element has no Text or EndElement node, like Username below.
                                bool done = reader.IsEmptyElement;
                                if (done) Title = "";
                                while (!done && reader.Read()) {
                                    switch (reader.NodeType) {
                                        case XmlNodeType.Text:
                                            // ReadContentAsString leaves the reader on the Title
                                            // end tag, so the outer loop's next Read moves past it
                                            // instead of taking it as the chart's own end tag.
                                            Title = reader.ReadContentAsString();
                                            done = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            done = true;
                                            break;
                                    }
                                }
                            } else if (reader.Name == "Username") {
                                // An empty Username element leaves the property at the empty
                                // string assigned above.
                                if (!reader.IsEmptyElement) {
                                    bool done = false;
                                    while (!done && reader.Read()) {
                                        switch (reader.NodeType) {
                                            case XmlNodeType.Text:
                                                Username = reader.ReadContentAsString();
                                                done = true;
                                                break;
                                            case XmlNodeType.EndElement:
                                                done = true;
                                                break;
                                        }
                                    }
                                }
                            } else if (reader.Name == "TimeSaved") {
                                bool done = false;
                                while (!done && reader.Read()) {
                                    switch (reader.NodeType) {
                                        case XmlNodeType.Text:
                                            // Parsed as an XML dateTime, the form
                                            // WriteValue(DateTime) produces in Write.
                                            TimeSaved = reader.ReadContentAsDateTime();
                                            done = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            done = true;
                                            break;
                                    }
                                }
                            } else if (reader.Name == "FileVersion") {
                                bool done = false;
                                while (!done && reader.Read()) {
                                    switch (reader.NodeType) {
                                        case XmlNodeType.Text:
                                            // Read before any Curve element, since each Curve is
                                            // parsed with the FileVersion current at that point.
                                            FileVersion = reader.ReadContentAsInt();
                                            done = true;
                                            break;
                                        case XmlNodeType.EndElement:
                                            done = true;
                                            break;
                                    }
                                }
                            } else if (reader.Name == "Curve") {
                                // The Curve constructor reads the Curve element from reader; a
                                // curve with neither points nor labels is dropped, so it never
                                // gets an axis or a color.
                                Curve curve = new Curve(reader, this.FileVersion);
                                if (curve.NumPoints > 0 || curve.Labels.Count > 0)
                                    this.AddCurve(curve);
                            }

                            break;

                        case System.Xml.XmlNodeType.EndElement:

                            stillParsing = true;

                            break;
                    }
                }

                // Undoes the Modified flags raised by the property setters and AddCurve during
                // loading, so a freshly read chart counts as unchanged.
                this.Modified = false;
            }
            catch (Exception ex) {
                throw new Exception("Unable to parse ChartData\n" + ex.Message);
            }

            return retval;
        }

        /// <summary>
        /// Writes the chart's child elements in the order Read expects, with FileVersion ahead of
        /// every Curve. TimeSaved is stamped with the current time first, which also refreshes the
        /// X axis title. Curves with neither points nor labels are skipped, matching Read's filter;
        /// version goes only to each Curve's own writer, while the FileVersion element carries the
        /// property value.
        /// </summary>
        public void Write(XmlWriter writer, int version)
        {
            TimeSaved = DateTime.Now;

            writer.WriteStartElement("Title");
            writer.WriteString(Title);
            writer.WriteEndElement();

            writer.WriteStartElement("Username");
            writer.WriteString(Username);
            writer.WriteEndElement();

            writer.WriteStartElement("TimeSaved");
            writer.WriteValue(TimeSaved);
            writer.WriteEndElement();

            writer.WriteStartElement("FileVersion");
            writer.WriteValue(FileVersion);
            writer.WriteEndElement();

            for (int j = 0; j < this.Curves.Count; j++)
            {
                if (this.Curves[j].NumPoints > 0 || this.Curves[j].Labels.Count > 0) {
                    writer.WriteStartElement("Curve");
                    this.Curves[j].Write(writer, version);
                    writer.WriteEndElement();
                }
            }

            // The chart now matches what was written, so it counts as saved.
            this.Modified = false;
        }

        /// <summary>
        /// Runs on every invalidation of the control. For each channel type with a locked limit it
        /// writes that limit back onto the type's axis and switches autoscale off for it, so a
        /// locked limit holds after a zoom, scroll or autoscale moved it. The NoInvalidate variants
        /// are used here because invalidating inside this handler would raise it again. Left axis 0
        /// is then reset to 0..1 so vertical markers keep spanning the full height.
        /// </summary>
        void _zgc_Invalidated(object sender, InvalidateEventArgs e) {
            // Enum.GetValues covers every channel type, including ones with no axis; for those the
            // setters find no axis and change nothing.
            foreach (DeviceChannelType channel_type in Enum.GetValues(typeof(DeviceChannelType))) {
                if (IsMinLocked(channel_type))
                    SetMinNoInvalidate(channel_type, _min_locked[channel_type]);
                if (IsMaxLocked(channel_type))
                    SetMaxNoInvalidate(channel_type, _max_locked[channel_type]);
            }

            _zgc_mutex.WaitOne();
            try {
                ZedGraph.GraphPane pane = this.ZedGraph.GraphPane;
                pane.YAxisList[0].Scale.Min = 0;
                pane.YAxisList[0].Scale.Max = 1;
            } finally {
                _zgc_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Passes ZedGraph's menu strip to GraphContextMenu subscribers; with none attached the
        /// default menu is shown unchanged.
        /// </summary>
        private void MyContextMenuBuilder(ZedGraphControl control, ContextMenuStrip menuStrip, Point mousePt, ZedGraphControl.ContextMenuObjectState objState) {
            if (GraphContextMenu != null)
                GraphContextMenu(this, menuStrip);
        }

        private delegate void InvalidateGraphDelegate();
        /// <summary>
        /// Repaints the control. From a worker thread the call is forwarded to the parent's thread
        /// with Invoke, so the caller waits for it; without a parent the control is invalidated
        /// directly.
        /// </summary>
        private void InvalidateGraph() { 
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired) {
                InvalidateGraphDelegate callback = new InvalidateGraphDelegate(InvalidateGraph);
                this.ZedGraph.Parent.Invoke(callback);
            } else {
                _zgc_mutex.WaitOne();
                try {
                    this.ZedGraph.Invalidate();
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }
            }
        }

        private delegate void SetGraphTitleDelegate();
        private void SetGraphTitle() {
            // Unlike InvalidateGraph this forwards with BeginInvoke, so the caller does not wait
            // for the UI thread.
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired) {
                SetGraphTitleDelegate callback = new SetGraphTitleDelegate(SetGraphTitle);
                this.ZedGraph.Parent.BeginInvoke(callback);
            } else {
                _zgc_mutex.WaitOne();
                try {
                    this.ZedGraph.GraphPane.Title.Text = Title;
                    // Examples: empty Username with null Filename keeps "Time"; Username "op" with
                    // no file gives "Username: op  "; a file with no username gives "Time Saved: "
                    // followed by TimeSaved in the current culture's default format.
                    if (Username == "" && Filename == null)
                        this.ZedGraph.GraphPane.XAxis.Title.Text = "Time";
                    else {
                        this.ZedGraph.GraphPane.XAxis.Title.Text = "";

                        if (Username != "")
                            this.ZedGraph.GraphPane.XAxis.Title.Text += "Username: " + this.Username + "  ";

                        if (Filename != null)
                            this.ZedGraph.GraphPane.XAxis.Title.Text += "Time Saved: " + this.TimeSaved.ToString();
                    }
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }
            }
        }
        #region properties

        /// <summary>
        /// Each read builds a fresh enumerator over this chart, so callers never share iteration
        /// state.
        /// </summary>
        public ChartDataTVEnumerator TVs {
            get {
                return new ChartDataTVEnumerator(this);
            }
        }

        /// <summary>
        /// Setting the title marks the chart modified even when the value is unchanged, unlike
        /// Username and TimeSaved, and refreshes the pane title.
        /// </summary>
        public String Title {
            get { return _title; }
            set {
                _title = value;
                SetGraphTitle();
                Redraw(false);
                this.Modified = true;
            }
        }

        public bool Modified {
            get { return _modified; }
            set { _modified = value; }
        }

        #endregion properties

        public delegate void RedrawDelegate(bool rescale_axis);
        /// <summary>
        /// Recomputes Start as the earliest start among the curves and repaints. When rescale_axis
        /// is true, the axes are also recalculated. Nothing happens while the control has no
        /// parent. A call from another thread is queued to the UI thread and does not wait for it,
        /// as SetGraphTitle's is: saving a schedule's chart calls both while holding its file
        /// lock, which the UI thread may be waiting for when it stops the schedule.
        /// </summary>
        public void Redraw(bool rescale_axis) {
            if (this.ZedGraph.Parent == null)
                return;

            if (this.ZedGraph.Parent.InvokeRequired) {
                RedrawDelegate callback = new RedrawDelegate(Redraw);
                this.ZedGraph.Parent.BeginInvoke(callback, rescale_axis);
            } else {
                // With no curves there is no start to find; a rescale also pops every saved zoom
                // state and clears StartSet so the next curve's start is taken.
                if (this.Curves.Count == 0) {
                    _zgc_mutex.WaitOne();
                    try {
                        if (rescale_axis) {
                            this.ZedGraph.GraphPane.ZoomStack.PopAll(this.ZedGraph.GraphPane);
                            this.StartSet = false;
                            this.ZedGraph.AxisChange();
                        }

                        this.ZedGraph.Invalidate();
                    } finally {
                        _zgc_mutex.ReleaseMutex();
                    }
                    return;
                }

                // Provisional value used when no curve has a start; the setter raises StartSet
                // even then.
                this.Start = DateTime.Now;

                _zgc_mutex.WaitOne();
                try {
                    //find earliest start
                    int i = 0;
                    // Example: starts unset, 9:00 and 8:30 give Start 9:00 from this loop at i =
                    // 1; i then becomes 2 and 8:30 replaces it. If no curve has a start this loop
                    // ends at Count and the second loop never runs, leaving Start at now.
                    for (; i < this.Curves.Count; i++) {
                        if (this.Curves[i].StartSet) {
                            this.Start = this.Curves[i].Start;
                            break;
                        }
                    }

                    // Skips the curve already taken so the second loop compares only the later
                    // ones.
                    i++;
                    for (; i < this.Curves.Count; i++) {
                        if ((this.Curves[i].StartSet && this.Curves[i].Start < this.Start)) {
                            this.Start = Curves[i].Start;
                            this.StartSet = true;
                        }
                    }

                    if (rescale_axis)
                        this.ZedGraph.AxisChange();

                    this.ZedGraph.Invalidate();
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Axes are titled with the channel type name, so the name is also the key that finds a
        /// type's axis in either list.
        /// </summary>
        private String GetAxisName(DeviceChannelType type)
        {
            return DeviceChannelTypeConvert.Name(type);
        }

        /// <summary>
        /// Returns the left-list position of the axis titled with the type's name, or -1 when none
        /// matches or the lookup throws. The position is found by comparing references, because the
        /// list can only be searched by title.
        /// </summary>
        private int GetYAxisIndex(DeviceChannelType type)
        {
            string name = this.GetAxisName(type);

            _zgc_mutex.WaitOne();
            ZedGraph.GraphPane pane = this.ZedGraph.GraphPane;
            try
            {
                ZedGraph.Axis axis = pane.YAxisList[name];

                for(int i = 0; i < pane.YAxisList.Count; i++) {
                    if(axis == pane.YAxisList[i]) {
                        return i;
                    }
                }
            }
            catch
            {
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }

            return -1;
        }

        /// <summary>
        /// Same search over the right-hand list; AddCurve tries it only after the left list found
        /// nothing.
        /// </summary>
        private int GetY2AxisIndex(DeviceChannelType type) {
            string name = this.GetAxisName(type);

            _zgc_mutex.WaitOne();
            try {
                ZedGraph.GraphPane pane = this.ZedGraph.GraphPane;
                ZedGraph.Y2Axis axis = pane.Y2AxisList[name];

                for (int i = 0; i < pane.Y2AxisList.Count; i++) {
                    if (axis == pane.Y2AxisList[i])
                        return i;
                }
            } catch {
            } finally {
                _zgc_mutex.ReleaseMutex();
            }

            return -1;
        }

        /// <summary>
        /// The left list wins when both lists hold the type's name, and null means neither does.
        /// The index helpers take the mutex again inside this one, which the owning thread may do.
        /// </summary>
        public Axis GetAxis(DeviceChannelType type) {
            _zgc_mutex.WaitOne();
            try {
                GraphPane pane = this.ZedGraph.GraphPane;
                int i;

                if ((i = GetYAxisIndex(type)) >= 0)
                    return pane.YAxisList[i];
                if ((i = GetY2AxisIndex(type)) >= 0)
                    return pane.Y2AxisList[i];
                return null;
            } finally {
                _zgc_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Adds a curve to the list and the pane, giving it colors from its position and an axis
        /// shared with earlier curves of the same channel type. From a worker thread the whole call
        /// runs through the parent's Invoke, so the caller waits for it to finish.
        /// </summary>
        public void AddCurve(Curve curve)
        {
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired) {
                AddCurveDelegate callback = new AddCurveDelegate(AddCurve);
                this.ZedGraph.Parent.Invoke(callback, curve);
            } else {

                this.Modified = true;

                // Only the first curve carrying a start seeds Start; Redraw later replaces it with
                // the earliest start of all curves.
                if (!this.StartSet && curve.StartSet)
                    this.Start = curve.Start;

                // Colors cycle by the count before adding: the fifth curve (Count 4) gets Magenta
                // and LightPink, and the ninth (Count 8) wraps back to Red and Pink.
                curve.ActiveColor = _active_colors[_curves.Count % _active_colors.Count()];
                curve.MissingColor = _missing_colors[_curves.Count % _missing_colors.Count()];

                // The channel type picks the axis, so curves of one type share a single axis while
                // it exists.
                DeviceChannelType ct = curve.SensorInfo.Channels[curve.Channel].ChannelType;
                // Determine if we should plot the curve on the left or right axis

                GraphPane pane = this.ZedGraph.GraphPane;

                // see if the curve is plotted on an existing axis
                curve.YAxisIndex = GetYAxisIndex(ct);

                // the axis was not found on the left, check for one on the right
                if (curve.YAxisIndex >= 0) {
                    curve.IsY2Axis = false;
                } else {
                    curve.YAxisIndex = GetY2AxisIndex(ct);

                    if (curve.YAxisIndex >= 0) {
                        curve.IsY2Axis = true;
                        // if not, see what direction to put the axis
                    } else {
                        // No axis exists for this type yet. Temperature gets a new red left axis
                        // whose labels follow the unit setting; every other type gets a new blue
                        // right axis with its own major grid. Position 0 of each list holds the
                        // hidden default axis, so a new axis is appended after it.
                        string axis_name = this.GetAxisName(ct);

                        _zgc_mutex.WaitOne();
                        try {
                            ZedGraph.Axis axis;

                            if (curve.SensorInfo.Channels[curve.Channel].ChannelType == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE) {
                                // Add returns the new axis's position in the list, which becomes
                                // the curve's axis index.
                                curve.YAxisIndex = pane.YAxisList.Add(axis_name);
                                axis = pane.YAxisList[curve.YAxisIndex];
                                axis.Scale.FontSpec.FontColor = Color.Red;
                                axis.Title.FontSpec.FontColor = Color.Red;
                                curve.IsY2Axis = false;
                                axis.ScaleFormatEvent += new Axis.ScaleFormatHandler(myTemperatureScaleFormatHandler);
                            } else {
                                curve.YAxisIndex = pane.Y2AxisList.Add(axis_name);
                                axis = pane.Y2AxisList[curve.YAxisIndex];
                                axis.Scale.FontSpec.FontColor = Color.Blue;
                                axis.Title.FontSpec.FontColor = Color.Blue;
                                axis.MajorGrid.IsVisible = true;
                                curve.IsY2Axis = true;
                            }

                            axis.IsVisible = true;
                            axis.MajorTic.IsOpposite = false;
                            axis.MinorTic.IsOpposite = false;
                            axis.MajorGrid.IsZeroLine = false;
                            axis.Scale.Align = AlignP.Inside;
                            curve.YAxisIndex = curve.YAxisIndex;
                        } finally {
                            _zgc_mutex.ReleaseMutex();
                        }
                    }
                }

                _zgc_mutex.WaitOne();
                try {
                    // Appended only after its axis is settled, so every curve in the list has a
                    // valid axis index for RemoveCurve's renumbering.
                    _curves.Add(curve);
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }

                // add plot to chart
                curve.AddToChart(this);

                this.Redraw(true); // rescale axes

                // Raised after drawing and rescaling, so handlers already see the new curve in
                // Curves.
                if(CurveAdded != null)
                    CurveAdded(this);
            }
        }


        private delegate ZedGraph.CurveItem AddVerticalLineDelegate(String name, double x, Color color);
        /// <summary>
        /// Draws a vertical marker at X position x, in DateTime ticks, as a two-point error bar
        /// from 0 to 1 on left axis 0, which _zgc_Invalidated keeps fixed at 0..1 so the marker
        /// spans the chart height. The marker is a pane item and not a Curve, so Write does not
        /// save it.
        /// </summary>
        public ZedGraph.CurveItem AddVerticalLine(String name, double x, Color color) {
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired) {
                AddVerticalLineDelegate callback = new AddVerticalLineDelegate(AddVerticalLine);
                return (ZedGraph.CurveItem)this.ZedGraph.Parent.Invoke(callback, name, x, color);
            } else {
                _zgc_mutex.WaitOne();
                ZedGraph.CurveItem curve = null;
                try {
                    CurveList localCrv = this.ZedGraph.GraphPane.CurveList;
                    for (int i = 0; i < localCrv.Count; i++) {
                        // If an existing marker already sits at x, x moves 2,500,000 ticks (0.25
                        // s) later and the scan restarts from the first item: with markers at t
                        // and t+0.25 s, a new one at t ends up at t+0.5 s.
                        if (localCrv[i] is ZedGraph.ErrorBarItem)
                            if (localCrv[i].Points[0].X == x) {
                                x += 2500000;
                                i = -1;
                            }

                    }

                    double[] x1 = { x, x };
                    double[] y1 = { 0, 1 };
                    PointPairList pairlist = new PointPairList(x1, y1);
                    curve = this.ZedGraph.GraphPane.AddErrorBar(name, pairlist, color);
                    curve.IsY2Axis = false;
                    curve.YAxisIndex = 0;
                    this.Modified = true;
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }

                return curve;
            }
        }

        /// <summary>
        /// Adds one ZedGraph line to the pane on the given axis and returns it; that returned item
        /// is what RemoveCurveSegment expects. A worker-thread call runs through the parent's
        /// Invoke and the result is passed back from there.
        /// </summary>
        public ZedGraph.LineItem AddCurveSegment(String name, PointPairList points, Color color, SymbolType symbol_type, bool IsY2Axis, int YAxisIndex) {
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired) {
                AddCurveSegmentDelegate d = new AddCurveSegmentDelegate(AddCurveSegment);
                
                return (ZedGraph.LineItem)this.ZedGraph.Parent.Invoke(d, name, points, color, symbol_type, IsY2Axis, YAxisIndex);
            } else {
                LineItem curve = null;
                _zgc_mutex.WaitOne();
                try {
                    curve = this.ZedGraph.GraphPane.AddCurve(name, points, color, symbol_type);
                    curve.IsY2Axis = IsY2Axis;
                    curve.YAxisIndex = YAxisIndex;
                    this.Modified = true;
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }

                return curve;
            }
        }

        /// <summary>
        /// Removes only the first pane item that is the same object as curve; if none matches
        /// nothing is removed, but the chart is still marked modified.
        /// </summary>
        public void RemoveCurveSegment(ZedGraph.CurveItem curve) {
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired) {
                RemoveCurveSegmentDelegate callback = new RemoveCurveSegmentDelegate(RemoveCurveSegment);
                this.ZedGraph.Parent.Invoke(callback, curve);
            } else {
                _zgc_mutex.WaitOne();
                try {
                    CurveList localCrv = this.ZedGraph.GraphPane.CurveList;
                    // The list is also locked as an object, so code locking the same CurveList
                    // cannot see the removal half done.
                    lock (localCrv) {
                        for (int j = 0; j < localCrv.Count; j++) {
                            ZedGraph.CurveItem crv = localCrv[j];
                            if (crv == curve) {
                                localCrv.RemoveAt(j);
                                break;
                            }
                        }
                    }
                    this.Modified = true;
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Exposes the live list; changes made through this reference skip the mutex and the axis
        /// and color bookkeeping that AddCurve and RemoveCurve do.
        /// </summary>
        public List<Curve> Curves {
            get { return _curves; }
            private set { _curves = value; }
        }

        public int CurveCount {
            get { return this.Curves.Count; }
        }

        /// <summary>
        /// Takes a curve off the chart. When it was the last curve on its axis, that axis is
        /// deleted and each later curve on the same side has its axis index lowered, so the indexes
        /// keep matching list positions. Remaining curves are then recolored by their new
        /// positions, listeners are notified and the axes rescaled.
        /// </summary>
        public void RemoveCurve(Curve curve)
        {
            if (this.ZedGraph.Parent != null && this.ZedGraph.Parent.InvokeRequired) {
                RemoveCurveDelegate callback = new RemoveCurveDelegate(RemoveCurve);
                this.ZedGraph.Parent.Invoke(callback, curve);
            } else {
                _zgc_mutex.WaitOne();
                GraphPane pane;

                try {
                    pane = this.ZedGraph.GraphPane;
                    bool axis_in_use_by_other_curve = false;
                    bool curve_exists = false;

                    // check for other curves in the same axis
                    for (int i = 0; i < this.Curves.Count; i++) {
                        if (this.Curves[i] == curve)
                            curve_exists = true;
                        else if (this.Curves[i].IsY2Axis == curve.IsY2Axis && this.Curves[i].YAxisIndex == curve.YAxisIndex)
                            axis_in_use_by_other_curve = true;
                    }

                    if (curve_exists) {
                        // Example: left list [default, A, B] with curve 1 on A and curve 2 on B;
                        // removing curve 1 deletes A, B moves to position 1, and curve 2's index
                        // drops from 2 to 1.
                        if (!axis_in_use_by_other_curve) {
                            for (int i = 0; i < this.Curves.Count; i++) {
                                if (this.Curves[i] == curve) {
                                    // do nothing
                                } else if (this.Curves[i].IsY2Axis == curve.IsY2Axis && this.Curves[i].YAxisIndex > curve.YAxisIndex) {
                                    this.Curves[i].YAxisIndex -= 1;
                                }
                            }
                            if (curve.IsY2Axis)
                                pane.Y2AxisList.RemoveAt(curve.YAxisIndex);
                            else
                                pane.YAxisList.RemoveAt(curve.YAxisIndex);
                        }

                        this.Curves.Remove(curve);
                    }
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }

                // Runs after the mutex is released, whether or not the curve was found in the
                // list.
                curve.RemoveFromChart();

                _zgc_mutex.WaitOne();
                try {
                    // Colors follow the new positions so the palette stays consecutive: removing
                    // the first of three curves turns the former Blue and Green curves into Red
                    // and Blue.
                    for (int i = 0; i < this.Curves.Count; i++) {
                        Curve c = this.Curves[i];
                        c.ActiveColor = _active_colors[i % _active_colors.Count()];
                        c.MissingColor = _missing_colors[i % _missing_colors.Count()];
                    }
                } finally {
                    _zgc_mutex.ReleaseMutex();
                }

                if (CurveRemoved != null)
                    CurveRemoved(this);

                // Rescales after an axis may have been removed; Modified is set even when the
                // curve was not in the list.
                this.Redraw(true);
                this.Modified = true;
            }
        }

        /// <summary>
        /// A bad index throws from the list indexer before anything changes.
        /// </summary>
        public Curve RemoveCurve(int index)
        {
            Curve curve = this.Curves[index];
            this.RemoveCurve(curve);
            return curve;
        }

        /// <summary>
        /// Checks the parent when one exists, because this class forwards its own calls to the
        /// parent; with no control it reports false.
        /// </summary>
        public bool InvokeRequired {
            get {
                if (this.ZedGraph == null)
                    return false;
                else if (this.ZedGraph.Parent == null)
                    return this.ZedGraph.InvokeRequired;
                else
                    return this.ZedGraph.Parent.InvokeRequired;
            }
        }

        /// <summary>
        /// Runs the delegate on the parent's thread when there is a parent, otherwise on the
        /// control's; the Invoke overloads wait for the result, while the BeginInvoke overloads
        /// return at once.
        /// </summary>
        public object Invoke(Delegate method, params object[] args) {
            if (this.ZedGraph.Parent == null)
                return this.ZedGraph.Invoke(method, args);
            else
                return this.ZedGraph.Parent.Invoke(method, args);
        }

        public object Invoke(Delegate method) {
            if (this.ZedGraph.Parent == null)
                return this.ZedGraph.Invoke(method);
            else
                return this.ZedGraph.Parent.Invoke(method);
        }

        public object BeginInvoke(Delegate method, params object[] args) {
            if (this.ZedGraph.Parent == null)
                return this.ZedGraph.BeginInvoke(method, args);
            else
                return this.ZedGraph.Parent.BeginInvoke(method, args);
        }

        public object BeginInvoke(Delegate method) {
            if (this.ZedGraph.Parent == null)
                return this.ZedGraph.BeginInvoke(method);
            else
                return this.ZedGraph.Parent.BeginInvoke(method);
        }

        private ZedGraph.ZedGraphControl ZedGraph {
            get { return _zgc; }
        }

        /// <summary>
        /// Marks the chart modified only on a real change, then refreshes the X axis title and
        /// queues a repaint.
        /// </summary>
        public String Username {
            get { return _username; }
            set
            {
                if (this.Username != value)
                    this.Modified = true;

                _username = value;
                SetGraphTitle();
                Redraw(false);
            }
        }

        /// <summary>
        /// Marks modified only on a real change; the value shows in the X axis title only while
        /// Filename is set.
        /// </summary>
        public DateTime TimeSaved {
            get { return _time_saved; }
            set
            {
                if (_time_saved != value)
                    this.Modified = true;

                _time_saved = value;
                SetGraphTitle();
                Redraw(false);
            }
        }

        /// <summary>
        /// Unlike the other metadata setters this one does not touch the title or repaint.
        /// </summary>
        public int FileVersion {
            get { return _file_version; }
            set
            {
                if (_file_version != value)
                    this.Modified = true;

                _file_version = value;
            }
        }

        /// <summary>
        /// Does not mark the chart modified; switching between null and a name changes the X axis
        /// title layout and Print's file line.
        /// </summary>
        public String Filename {
            get { return _filename; }
            set {
                _filename = value;
                SetGraphTitle();
                Redraw(false);
            }
        }

        public bool IsFileEncrypted {
            get { return _is_file_encrypted; }
            set { _is_file_encrypted = value; }
        }

        public bool IsFileSigned {
            get { return _is_file_signed; }
            set { _is_file_signed = value; }
        }

        public bool IsSignatureValid {
            get { return _is_signature_valid; }
            set { _is_signature_valid = value; }
        }

        /// <summary>
        /// Assigning also raises StartSet, so code that wants Start set but flagged unset must
        /// clear StartSet afterwards, as the constructor does.
        /// </summary>
        public DateTime Start {
            get { return _start; }
            private set {
                _start = value;
                this._start_set = true;
            }
        }

        public bool StartSet {
            get { return _start_set; }
            private set { _start_set = value; }
        }

        private delegate void SetSizeDelegate(int x, int y, int width, int height);
        /// <summary>
        /// Checks the control's own thread rather than the parent's; after moving and resizing it
        /// recomputes the axes so scales fit the new size.
        /// </summary>
        public void SetSize(int x, int y, int width, int height) {
            if (this.ZedGraph.InvokeRequired) {
                SetSizeDelegate callback = new SetSizeDelegate(SetSize);
                this.ZedGraph.Invoke(callback, x, y, width, height);
            } else {
                this.ZedGraph.Location = new Point(x, y);
                this.ZedGraph.Size = new Size(width, height);

                this.ZedGraph.AxisChange();
                this.ZedGraph.Invalidate();
            }
        }


        #region Min/Max stuff


        public bool IsMaxLocked(DeviceChannelType type) {
            if (_max_locked.ContainsKey(type))
                return true;
            else 
                return false;
        }

        /// <summary>
        /// Records the limit and applies it at once. From then on _zgc_Invalidated writes it back
        /// on each repaint and SetMax ignores its argument for this type. A lock on a type with no
        /// axis yet applies once an axis with that name exists.
        /// </summary>
        public void LockMax(DeviceChannelType type, double value) {
            if (_max_locked.ContainsKey(type))
                _max_locked[type] = value;
            else
                _max_locked.Add(type, value);

            SetMax(type, value);
        }

        /// <summary>
        /// Only forgets the value: the axis keeps its current maximum, and autoscale stays off
        /// until SetMaxAuto turns it back on.
        /// </summary>
        public void UnlockMax(DeviceChannelType type) {
            if (_max_locked.ContainsKey(type))
                _max_locked.Remove(type);
        }

        public bool IsMinLocked(DeviceChannelType type) {
            if (_min_locked.ContainsKey(type))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Same rule as LockMax for the minimum.
        /// </summary>
        public void LockMin(DeviceChannelType type, double value) {
            if (_min_locked.ContainsKey(type))
                _min_locked[type] = value;
            else
                _min_locked.Add(type, value);

            SetMin(type, value);
        }

        public void UnlockMin(DeviceChannelType type) {
            if (_min_locked.ContainsKey(type))
                _min_locked.Remove(type);
        }

        /// <summary>
        /// Looks up the type's axis on the left first, then on the right, and returns 1 when
        /// neither list has it. GetMin, GetMinAuto and GetMaxAuto use the same search, with
        /// defaults 1, false and false.
        /// </summary>
        public double GetMax(DeviceChannelType type)
        {
            String axis_name = this.GetAxisName(type);

            double retval = 1;
            _zgc_mutex.WaitOne();
            try
            {
                ZedGraph.YAxis axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                retval = axis.Scale.Max;
            }
            catch
            {
                try
                {
                    ZedGraph.Y2Axis axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                    retval = axis.Scale.Max;
                }
                catch
                {
                }
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }
            return retval;
        }

        public double GetMin(DeviceChannelType type)
        {
            String axis_name = this.GetAxisName(type);

            _zgc_mutex.WaitOne();
            double retval = 1;
            try
            {
                ZedGraph.YAxis axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                retval = axis.Scale.Min;
            }
            catch
            {
                try
                {
                    ZedGraph.Y2Axis axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                    retval = axis.Scale.Min;
                }
                catch
                {
                }
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }

            return retval; 
        }


        public bool GetMinAuto(DeviceChannelType type)
        {
            String axis_name = this.GetAxisName(type);

            _zgc_mutex.WaitOne();
            bool retval = false;
            try
            {
                ZedGraph.YAxis axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                retval = axis.Scale.MinAuto;
            }
            catch
            {
                try
                {
                    ZedGraph.Y2Axis axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                    retval = axis.Scale.MinAuto;
                }
                catch
                {
                }
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }

            return retval; 
        } // GetMinAuto

        
        public bool GetMaxAuto(DeviceChannelType type)
        {
            String axis_name = this.GetAxisName(type);

            bool retval = false;
            _zgc_mutex.WaitOne();
            try
            {
                ZedGraph.YAxis axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                retval = axis.Scale.MaxAuto;
            }
            catch
            {
                try
                {
                    ZedGraph.Y2Axis axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                    retval = axis.Scale.MaxAuto;
                }
                catch
                {
                }
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }

            return retval; 
        } // GetMaxAuto


        /// <summary>
        /// A locked value wins over max. The limit goes to the left axis of that name or, failing
        /// that, the right one; if neither exists nothing changes. Autoscale for the maximum is
        /// then switched off so ZedGraph keeps the value, which also recomputes the axes.
        /// </summary>
        private void SetMaxNoInvalidate(DeviceChannelType type, double max) {
            if (IsMaxLocked(type))
                max = _max_locked[type];

            String axis_name = this.GetAxisName(type);

            _zgc_mutex.WaitOne();
            try
            {
                ZedGraph.Axis axis;

                try
                {
                    axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    axis.Scale.Max = max;
                }
                catch
                {
                    try
                    {
                        axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        axis.Scale.Max = max;
                    }
                    catch
                    {
                    }
                }
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }
            // Called after the release, since it takes the mutex itself.
            SetMaxAutoNoInvalidate(type, false);
        }
        /// <summary>
        /// The added repaint runs _zgc_Invalidated, which writes any locks back again.
        /// </summary>
        public void SetMax(DeviceChannelType type, double max)
        {
            this.SetMaxNoInvalidate(type, max);
            this.ZedGraph.Invalidate();
        }

        private void SetMinNoInvalidate(DeviceChannelType type, double min) {
            if (IsMinLocked(type))
                min = _min_locked[type];

            String axis_name = this.GetAxisName(type);

            _zgc_mutex.WaitOne();
            try
            {
                ZedGraph.Axis axis;

                try
                {
                    axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    axis.Scale.Min = min;
                }
                catch
                {
                    try
                    {
                        axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        axis.Scale.Min = min;
                    }
                    catch
                    {
                    }
                }
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }
            SetMinAutoNoInvalidate(type, false);
        }
        public void SetMin(DeviceChannelType type, double min)
        {
            SetMinNoInvalidate(type, min);
            this.ZedGraph.Invalidate();
        }


        /// <summary>
        /// A locked minimum forces auto off, so SetMinAuto(type, true) cannot undo a lock; only
        /// UnlockMin can. AxisChange then recomputes scales under the mutex so the new setting
        /// takes effect.
        /// </summary>
        private void SetMinAutoNoInvalidate(DeviceChannelType type, bool auto) {
            if (IsMinLocked(type))
                auto = false;

            String axis_name = this.GetAxisName(type);

            _zgc_mutex.WaitOne();
            try
            {
                ZedGraph.Axis axis;

                try
                {
                    axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    axis.Scale.MinAuto = auto;
                }
                catch
                {
                    try
                    {
                        axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        axis.Scale.MinAuto = auto;
                    }
                    catch
                    {
                    }
                }

                this.ZedGraph.AxisChange();
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }
        }

        public void SetMinAuto(DeviceChannelType type, bool auto)
        {
            this.SetMinAutoNoInvalidate(type, auto);
            this.ZedGraph.Invalidate();
        }

        /// <summary>
        /// Mirrors SetMinAutoNoInvalidate for the maximum and its lock.
        /// </summary>
        private void SetMaxAutoNoInvalidate(DeviceChannelType type, bool auto)
        {
            if (IsMaxLocked(type))
                auto = false;

            String axis_name = this.GetAxisName(type);

            _zgc_mutex.WaitOne();
            try
            {
                ZedGraph.Axis axis;

                try
                {
                    axis = this.ZedGraph.GraphPane.YAxisList[axis_name];
                    axis.Scale.MaxAuto = auto;
                }
                catch
                {
                    try
                    {
                        axis = this.ZedGraph.GraphPane.Y2AxisList[axis_name];
                        axis.Scale.MaxAuto = auto;
                    }
                    catch
                    {
                    }
                }

                this.ZedGraph.AxisChange();
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }
        } 
        public void SetMaxAuto(DeviceChannelType type, bool auto)
        {
            this.SetMaxAutoNoInvalidate(type, auto);
            this.ZedGraph.Invalidate();
        } 


        #endregion  Min/Max stuff


        #region ZedGraph stuff

        /// <summary>
        /// Treats val as DateTime ticks and formats month/day/year, a line break, then the long
        /// time in the current culture; ticks 0 give "1/1/1" over midnight. Values the DateTime
        /// constructor rejects show "?".
        /// </summary>
        private string myXScaleFormatHandler(GraphPane pane, Axis axis, double val, int index)
        {
            try
            {
                DateTime dt = new DateTime((long)val);
                return dt.Month.ToString() + "/" + dt.Day.ToString() + "/" + dt.Year.ToString() + "\n" + dt.ToLongTimeString();
            }
            catch (Exception)
            {
                return "?";
            }
        }

        /// <summary>
        /// Axis values are kept in Celsius and converted only for the Fahrenheit setting, so a unit
        /// change needs only the repaint that TemperatureChanged requests.
        /// </summary>
        private string myTemperatureScaleFormatHandler(GraphPane pane, Axis axis, double val, int index) {
            if (Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                return Temperature.CelsiusToFahrenheit(val).ToString();
            else
                return val.ToString();
        }

        /// <summary>
        /// Builds the tooltip for point iPt of the pane item under the mouse by finding which Curve
        /// owns that item and asking it for a label in the current temperature unit; an item no
        /// Curve claims yields an empty string.
        /// </summary>
        private string MyPointValueHandler(ZedGraphControl control, GraphPane pane, CurveItem curve, int iPt)
        {
            // Get the PointPair that is under the mouse
            PointPair pt = curve[iPt];
            DateTime dt = new DateTime((long)pt.X);
            String retval = "";
            
            _zgc_mutex.WaitOne();
            try
            {

                for (int j = 0; j < Curves.Count; j++)
                {
                    CurveItemReference ref1;
                    if ((ref1 = this.Curves[j].CurveItemSegment(curve)) != null)
                    {
                        retval = this.Curves[j].GetPointLabel(ref1, iPt, Temperature.Instance.Setting);
                        break;
                    }
                }

            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }
            return retval;
        }

        private void MyZoomEvent(ZedGraphControl control, ZoomState oldState, ZoomState newState)
        {
        }
        #endregion ZedGraph stuff

        /// <summary>
        /// Returns the live list without taking the mutex, unlike the name getters below.
        /// </summary>
        public List<Curve> GetCurves()
        {
            return _curves;
        }

        /// <summary>
        /// Copies the names under the mutex, so the result is a snapshot unaffected by later adds
        /// or removals.
        /// </summary>
        public List<String> GetCurveNames()
        {
            List<String> names = new List<string>();
            _zgc_mutex.WaitOne();
            try
            {
                for (int i = 0; i < this.Curves.Count; i++)
                    names.Add( this.Curves[i].Name );
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }

            return names;
        }

        /// <summary>
        /// Leaves out curves whose Building flag is set.
        /// </summary>
        public List<String> GetCompleteCurveNames()
        {
            List<String> names = new List<string>();
            _zgc_mutex.WaitOne();
            try
            {
                for (int i = 0; i < this.Curves.Count; i++)
                    if (!this.Curves[i].Building)
                        names.Add(this.Curves[i].Name);
            }
            finally {
                _zgc_mutex.ReleaseMutex();
            }

            return names;
        }

        /// <summary>
        /// Until the control sits in a collection it has no parent, Redraw returns early and calls
        /// are not forwarded to a parent's thread.
        /// </summary>
        public void AddToControlCollection(Control.ControlCollection controls) {
            controls.Add(this.ZedGraph);
        }

        public void RemoveFromControlCollection(Control.ControlCollection controls) {
            controls.Remove(this.ZedGraph);
        }

        /// <summary>
        /// Prints the chart with up to three small text lines stacked in the top-left corner in
        /// pane fractions, each 0.025 below the last, and removes them afterwards. With all three
        /// enabled they sit at 0, 0.025 and 0.05; a disabled line leaves no gap.
        /// </summary>
        public void Print() {
            double spacing = 0.025;
            double pos = 0;
            const float font_size = 8;

            TextObj file_info = null;
            string file_info_text;
            if (Filename != null && Properties.Settings.Default.ChartPrintDrawFilename) {
                file_info_text = Filename;
                if (Modified)
                    file_info_text += ", with unsaved changes";
                file_info = new TextObj(file_info_text, 0, pos, CoordType.PaneFraction, AlignH.Left, AlignV.Top);
                pos += spacing;
                file_info.FontSpec.Size = font_size;
                this.ZedGraph.MasterPane.GraphObjList.Add(file_info);
            }

            TextObj signature_text = null;
            // The signature line appears only for a named file that is signed and has no unsaved
            // changes.
            if (Filename != null && !Modified && IsFileSigned && Properties.Settings.Default.ChartPrintDrawSignature) {
                if (IsSignatureValid) {
                    string username, name;
                    // The name shown comes from UserInfo.Instance, not from the chart's Username
                    // property.
                    UserInfo.Instance.GetUserInfo(out username, out name);
                    file_info_text = "Signature from user '" + username + "' verified";
                } else
                    file_info_text = "Signature not verified";

                signature_text = new TextObj(file_info_text, 0, pos, CoordType.PaneFraction, AlignH.Left, AlignV.Top);
                pos += spacing;
                signature_text.FontSpec.Size = font_size;
                this.ZedGraph.MasterPane.GraphObjList.Add(signature_text);
            }

            TextObj timestamp = null;
            if (Properties.Settings.Default.ChartPrintDrawTimestamp) {
                timestamp = new TextObj("Printed on " + DateTime.Now.ToString(), 0, pos, CoordType.PaneFraction, AlignH.Left, AlignV.Top);
                pos += spacing;
                timestamp.FontSpec.Size = font_size;
                this.ZedGraph.MasterPane.GraphObjList.Add(timestamp);
            }

            // Repaints first so the overlays are part of what gets printed.
            this.ZedGraph.Invalidate();
            this.ZedGraph.DoPrint();

            // The overlays are removed after printing so the on-screen chart does not keep them;
            // the final Invalidate repaints without them.
            if (timestamp != null)
                this.ZedGraph.MasterPane.GraphObjList.Remove(timestamp);

            if (signature_text != null)
                this.ZedGraph.MasterPane.GraphObjList.Remove(signature_text);

            if (file_info != null)
                this.ZedGraph.MasterPane.GraphObjList.Remove(file_info);

            this.ZedGraph.Invalidate();
        }
    }
}
