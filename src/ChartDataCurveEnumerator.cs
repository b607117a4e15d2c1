/*
 * Breaks a ChartData's curves into four nested levels for enumeration: devices, then the ports of
 * one device, then sets of curves that share timing, then the merged items of one set. Each level
 * holds only the ChartData and the keys chosen so far. It does its grouping lazily when its
 * GetEnumerator is first advanced, scanning the whole Curves list again each time. Devices and
 * ports come out in the order of their first curve. At the last level the items of every curve in
 * a set are interleaved into one list, with values at the same position combined into one
 * TViewSample.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TView {
    /// <summary>
    /// Enumerate over the devices in the ChartData, in the order their first curves appear
    /// </summary>
    public class ChartDataTVEnumerator {
        /// <summary>
        /// Set once in the constructor; the device IDs are found fresh on every enumeration, so
        /// changes to the ChartData between enumerations are seen.
        /// </summary>
        private ChartData _cd;

        public ChartDataTVEnumerator(ChartData cd) {
            this._cd = cd;
        }

        public IEnumerator GetEnumerator() {
            // Collects distinct device IDs in order of first appearance, e.g. curves on devices 5,
            // 3, 5 give the list 5, 3.
            List<int> tvids = new List<int>();
            foreach (Curve c in this._cd.Curves)
                if (!tvids.Contains(c.DeviceDataID))
                    tvids.Add(c.DeviceDataID);

            // Each yielded enumerator gets only the ChartData and the ID, so it rescans the curves
            // itself when it is enumerated.
            foreach (int tvid in tvids)
                yield return new ChartDataSensorEnumerator(this._cd, tvid);
        }
    }

    /// <summary>
    /// Enumerate over the ports of one device in the ChartData
    /// </summary>
    public class ChartDataSensorEnumerator {
        private ChartData _cd;
        private int _tvid;

        public ChartDataSensorEnumerator(ChartData cd, int tvid) {
            this._cd = cd;
            this._tvid = tvid;
        }

        public int TVID {
            get { return this._tvid; }
        }

        public IEnumerator GetEnumerator() {
            // Uses the same first-appearance deduplication as the device level, limited to curves
            // of this device.
            List<int> ports = new List<int>();
            foreach (Curve c in this._cd.Curves)
                if (c.DeviceDataID == this._tvid && !ports.Contains(c.Port))
                    ports.Add(c.Port);

            foreach (int port in ports)
                yield return new ChartDataCurveEnumerator(this._cd, this._tvid, port);
        }
    }

    /// <summary>
    /// Enumerate over a key group in the ChartData
    /// </summary>
    public class ChartDataCurveEnumerator {
        /// <summary>
        /// The device ID and port together select which curves are grouped into sets.
        /// </summary>
        private ChartData _cd;
        private int _tvid;
        private int _port;

        public ChartDataCurveEnumerator(ChartData cd, int tvid, int port) {
            this._cd = cd;
            this._tvid = tvid;
            this._port = port;
        }

        public int Port {
            get { return this._port; }
        }

        public IEnumerator GetEnumerator() {
            List<List<Curve>> sets = new List<List<Curve>>(); // list of curve channels that can be grouped in a curveset

            // Curves are visited in ChartData order, so a set's first member is its earliest curve
            // and is the reference that later curves are compared against.
            for (int ci=0;ci<this._cd.CurveCount;ci++) {
                Curve c = this._cd.Curves[ci];

                if (c.DeviceDataID == this._tvid && c.Port == this._port) {
                    bool found = false;

                    // Searches from the newest set backwards and stops at the first set whose
                    // timing matches. Older sets are never tried, so a duplicate channel starts a
                    // new set. E.g. channels A, B, A, B with equal timing give sets {A, B} and {A,
                    // B}.
                    for (int si=sets.Count-1;si>=0;si--) {
                        // A curve is compared only with the set's first curve. The channel count
                        // must match, but the channel lists themselves are not compared.
                        if (c.Start == sets[si][0].Start &&
                            c.End == sets[si][0].End &&
                            c.SensorInfo.Channels.Count == sets[si][0].SensorInfo.Channels.Count &&
                            c.SensorInfo.StorePeriod == sets[si][0].SensorInfo.StorePeriod &&
                            c.SensorInfo.StartTime == sets[si][0].SensorInfo.StartTime &&
                            c.SensorInfo.LastTime == sets[si][0].SensorInfo.LastTime) {
                            found = true;

                            // make sure this curve doesn't already have this channel
                            for (int sci=0;sci<sets[si].Count;sci++) {
                                // A channel already present in the set disqualifies that set, so
                                // each set holds every channel at most once.
                                if (sets[si][sci].Channel == c.Channel) {
                                    found = false;
                                    break;
                                }
                            }

                            if (found)
                                sets[si].Add(c);

                            // Breaks whether or not the curve was added; found then decides
                            // between joining this set and starting a new one.
                            break;
                        }
                    }

                    if (!found) {
                        // no acceptable curve set found, so start another
                        List<Curve> curves = new List<Curve>();
                        curves.Add(c);
                        sets.Add(curves);
                    }
                }
            }

            // yield return new set enumerators
            foreach (List<Curve> curves in sets) {
                // Sets are yielded in the order they were created, each enumerator holding the
                // same Curve list instance built above.
                yield return new ChartDataCurveSetEnumerator(this._cd, curves);
            }
        }
    }

    /// <summary>
    /// enumerate over a curve set
    /// Each iteration of this will yield a set of samples and alarms which will
    ///  contain the combined samples of each of the curves in the curve set
    /// </summary>
    public class ChartDataCurveSetEnumerator {
        private ChartData _cd;
        /// <summary>
        /// The curves share timing because of how ChartDataCurveEnumerator grouped them. Index 0
        /// supplies Start and StorePeriod and forms the skeleton of the merged output.
        /// </summary>
        private List<Curve> _curves;

        /// <summary>
        /// constructor for class which will yield the combination of curves
        /// 
        /// It's going to build up a list of all samples, alarm start, alarm end from each curve, and combine
        ///  corresponding samples into TViewSamples which will have all the samples from the source curves.
        /// 
        /// It'll insert alarm starts and alarm ends into the list appropriately.
        /// 
        /// It then returns each of these entries in the list in order.
        /// </summary>
        public ChartDataCurveSetEnumerator(ChartData cd, List<Curve> curves) {
            this._cd = cd;
            this._curves = curves;
        }

        public DateTime Start {
            get { return this._curves[0].Start; }
        }

        public int StorePeriod {
            get { return this._curves[0].SensorInfo.StorePeriod; }
        }

        public int NumCurves {
            get { return _curves.Count; }
        }

        public int NumPoints {
            get {
                // Null and empty are guarded here, unlike Start and StorePeriod, which read
                // element 0 directly.
                if (this._curves == null || this._curves.Count < 1)
                    return 0;

                // Only the first curve's count is read; the other curves' counts are not
                // consulted.
                return _curves[0].NumPoints;
            }
        }

        public DeviceChannelType CurveType(int curve_index) {
            // The curve's Channel selects an entry from its own SensorInfo channel list.
            return this._curves[curve_index].SensorInfo.Channels[this._curves[curve_index].Channel].ChannelType;
        }

        public IEnumerator GetEnumerator() {

            // The whole merged list is built before the first item is yielded, so the first
            // MoveNext does all the work and any interleaving exception is thrown there.
            List<TViewItem> output = new List<TViewItem>();

            DateTime curStart = this._curves[0].Start;
            
            // Start first Curve first, since these values will be incorporated into each relevant value from a subsequent curve
            foreach (object o in this._curves[0]) {
                
                // Exact type checks: a subclass of TViewValue would not match and would instead be
                // added through the cast to TViewItem.
                if (o.GetType() == typeof(TViewValue)) {
                    // One slot per curve. The slots for later curves start at 0.0 until the loop
                    // below fills them.
                    double[] vals=new double[this._curves.Count];
                    vals[0] = ((TViewValue)o).Value;
                    output.Add(new TViewSample(vals));
                } else
                    output.Add((TViewItem)o);
            }

            // now add in the rest of the curves
            for (int ci = 1; ci < this._curves.Count; ci++) {

                // li is a single cursor into output shared by every item kind of this curve. Each
                // curve's items must therefore come in the same relative order as the first
                // curve's, with alarm markers as the only exception.
                int li = 0;
                // E.g. curve 0 yields V1, AlarmStart, V2 and curve 1 yields W1, AlarmEnd, W2.
                // Output starts as S(V1), AlarmStart, S(V2). W1 fills slot 1 of output[0]. The
                // AlarmEnd steps over the AlarmStart and is inserted at index 2. W2 fills
                // output[3], giving S, AlarmStart, AlarmEnd, S.
                foreach (object o in this._curves[ci]) {
                    if (o.GetType() == typeof(TViewValue)) {
                        while (true) {
                            if (li >= output.Count)
                                throw new Exception("Error while interleaving samples from channel.  Samples ended early.  Please tell ELVORA about this problem.");

                            // Alarm markers are stepped over. Any other kind at the cursor means
                            // this curve is out of step with the first, and the merge is aborted.
                            if (output[li].GetType() == typeof(TViewAlarmStart) ||
                                output[li].GetType() == typeof(TViewAlarmEnd))
                                li++;
                            else if (output[li].GetType() == typeof(TViewSample))
                                break;
                            else {
                                throw new Exception("Error while interleaving samples from channel.  Expected sample, got " + output[li].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                            }

                        }
                        ((TViewSample)output[li++])[ci] = (TViewValue)o;
                    } else if (o.GetType() == typeof(TViewMissingSample)) {
                        // A missing sample carries no value. It only has to land on a
                        // TViewMissingSample from the first curve, which the cursor then passes.
                        while (true) {
                            if (li >= output.Count) {
                                throw new Exception("Error while searching for missing sample.  Samples ended early.  Please tell ELVORA about this problem.");
                            }

                            if (output[li].GetType() == typeof(TViewAlarmStart) ||
                                output[li].GetType() == typeof(TViewAlarmEnd))
                                li++;
                            else if (output[li].GetType() == typeof(TViewMissingSample))
                                break;
                            else {
                                throw new Exception("Error while searching for missing sample.  Expected missing sample, got " + output[li].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                            }
                        }

                        li++;
                    } else if (o.GetType() == typeof(TViewAlarmStart)) {
                        // Alarm starts are inserted rather than matched: after any run of alarm
                        // markers at the cursor, or appended when the cursor is at the end. The
                        // cursor then moves past the insert so later items keep their order.
                        while (true) {
                            if (li >= output.Count)
                                break;

                            if (output[li].GetType() == typeof(TViewAlarmStart) ||
                                output[li].GetType() == typeof(TViewAlarmEnd))
                                li++;
                            else
                                break;
                        }
                        output.Insert(li++, (TViewAlarmStart)o);
                    } else if (o.GetType() == typeof(TViewAlarmEnd)) {
                        // Placed the same way as alarm starts, so alarm markers from different
                        // curves stay in arrival order within a run.
                        while (true) {
                            if (li >= output.Count)
                                break;

                            if (output[li].GetType() == typeof(TViewAlarmStart) ||
                                output[li].GetType() == typeof(TViewAlarmEnd))
                                li++;
                            else
                                break;
                        }
                        output.Insert(li++, (TViewAlarmEnd)o);
                    } else if (o.GetType() == typeof(TViewTestStart)) {
                        // Test starts, test ends and sensor changes must meet the same kind in the
                        // first curve's sequence. They add nothing to output and are only
                        // consumed.
                        while (true) {
                            if (li >= output.Count)
                                throw new Exception("Error while adding test start.  Samples ended early.  Please tell ELVORA about this problem.");

                            if (output[li].GetType() == typeof(TViewAlarmStart) ||
                                output[li].GetType() == typeof(TViewAlarmEnd))
                                li++;
                            else if (output[li].GetType() == typeof(TViewTestStart))
                                break;
                            else {
                                throw new Exception("Error while adding test start.  Expected test start, got " + output[li].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                            }
                        }

                        li++;
                    } else if (o.GetType() == typeof(TViewTestEnd)) {
                        // Matched and consumed the same way as a test start.
                        while (true) {
                            if (li >= output.Count)
                                throw new Exception("Error while adding test end.  Samples ended early.  Please tell ELVORA about this problem.");

                            if (output[li].GetType() == typeof(TViewAlarmStart) ||
                                output[li].GetType() == typeof(TViewAlarmEnd))
                                li++;
                            else if (output[li].GetType() == typeof(TViewTestEnd))
                                break;
                            else {
                                throw new Exception("Error while adding test end.  Expected test end, got " + output[li].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                            }
                        }

                        li++;
                    } else if (o.GetType() == typeof(TViewSensorChange)) {
                        // Matched and consumed the same way as test markers.
                        while (true) {
                            if (li >= output.Count)
                                throw new Exception("Error while adding sensor change.  Samples ended early.  Please tell ELVORA about this problem.");

                            if (output[li].GetType() == typeof(TViewAlarmStart) ||
                                output[li].GetType() == typeof(TViewAlarmEnd))
                                li++;
                            else if (output[li].GetType() == typeof(TViewSensorChange))
                                break;
                            else {
                                throw new Exception("Error while sensor change end.  Expected sensor change, got " + output[li].GetType().ToString() + ".  Please tell ELVORA about this problem.");
                            }

                        }

                        li++;
                    } else {
                        // Any other item kind from a later curve aborts the merge, including kinds
                        // the first curve would have passed straight into output.
                        throw new Exception("Can't deal with curve item " + o.ToString());
                    }
                }
            }

            // Yields the merged list in order. Apart from the new TViewSamples, these are the same
            // item instances the curves produced.
            foreach(object o in output)
                yield return o;
        }
    }
}
