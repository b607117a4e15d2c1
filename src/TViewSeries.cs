/*
 * Stores chart curve data as segments and vertical marker lines, each able to write itself to XML
 * and rebuild itself from it. A CurveSegment keeps two point lists: NewPoints, filled from any
 * thread under NewPointsMutex, and Points, the list handed to the chart. PushNewPoints moves
 * pending points into Points. Chart-touching methods first re-invoke themselves on the chart's UI
 * thread when InvokeRequired and take the mutex only there. VerticalLine keeps an x position and a
 * name whose label text also selects a download item type, and PointPairBinder limits binary
 * deserialization of saved points to PointPair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading;
using ZedGraph;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.IO;

namespace TView
{
    /// <summary>
    /// Resolves only PointPair, by full type name whatever the assembly; any other type in the
    /// stream raises SerializationException, which fails the segment load.
    /// </summary>
    sealed class PointPairBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(PointPair).FullName) return typeof(PointPair);
            throw new SerializationException("Unexpected type " + typeName);
        }
    }

    public class CurveSegment
    {
        private delegate void PushNewPointsDelegate(ChartData chart);
        /// <summary>
        /// Points already published; AddToGraph hands this same list object to the chart, and it is
        /// changed through PushNewPoints and RemoveFirst.
        /// </summary>
        PointPairList _points;
        /// <summary>
        /// Points staged by AddNewPoint, possibly from other threads; every access in this class
        /// goes through _new_points_mutex.
        /// </summary>
        PointPairList _new_points;
        /// <summary>
        /// Guards NewPoints; also held while the line is added to or removed from the chart.
        /// </summary>
        Mutex _new_points_mutex;
        /// <summary>
        /// True when the segment marks a gap of missing samples rather than measured data.
        /// </summary>
        bool _is_missing;
        /// <summary>
        /// Chart item returned by the last AddToGraph; null when the segment is not on a chart.
        /// </summary>
        LineItem _line;

        public CurveSegment(bool is_missing)
        {
            this.Points = new PointPairList();
            this.NewPoints = new PointPairList();
            this.NewPointsMutex = new Mutex(false);
            this.MissingSamples = is_missing;
            this.Line = null;
        }

        /// <summary>
        /// Reads child elements until the first end tag met between them, which is taken as the
        /// segment's closing tag, so the reader must be positioned inside the segment's element.
        /// Count has to come before Points: points_length stays 0 until Count is read, so a Points
        /// element seen first loads no points. Any failure is rethrown as a plain Exception
        /// carrying only the inner message.
        /// </summary>
        public CurveSegment(XmlReader reader, int version)
        {
            this.Points = new PointPairList();
            this.NewPoints = new PointPairList();
            this.NewPointsMutex = new Mutex(false);
            this.MissingSamples = false;
            this.Line = null;

            int points_length = 0;
            try
            {
                bool finished = false;
                while (!finished && reader.Read())
                {
                    // Handle each element
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element
                            {
                                if (reader.Name == "IsMissing")
                                {
                                    bool f = false;
                                    while (!f && reader.Read())
                                    {
                                        switch (reader.NodeType)
                                        {
                                            case XmlNodeType.Text:
                                                // XML boolean text, the form WriteValue(bool)
                                                // produces in Write.
                                                MissingSamples = reader.ReadContentAsBoolean();
                                                f = true;
                                                break;
                                            case XmlNodeType.EndElement:
                                                f = true;
                                                break;
                                        }
                                    }
                                }
                                else if (reader.Name == "Count")
                                {
                                    bool f = false;
                                    while (!f && reader.Read())
                                    {
                                        switch (reader.NodeType)
                                        {
                                            case XmlNodeType.Text:
                                                // Number of serialized PointPair objects the Points
                                                // text is expected to hold.
                                                points_length = reader.ReadContentAsInt();
                                                f = true;
                                                break;
                                            case XmlNodeType.EndElement:
                                                f = true;
                                                break;
                                        }
                                    }
                                }
                                else if (reader.Name == "Points")
                                {
                                    bool f = false;
                                    while (!f && reader.Read())
                                    {
                                        switch (reader.NodeType)
                                        {
                                            case XmlNodeType.Text:
                                                // The mutex is released on both paths: in the catch
                                                // before rethrowing, and after the try on success.
                                                NewPointsMutex.WaitOne();
                                                try
                                                {
                                                    String str = reader.ReadContentAsString();
                                                    // Text has the form "byte length:base64" as written
                                                    // by Write; the length bounds the stream over the
                                                    // decoded bytes, then points_length objects are
                                                    // deserialized back to back.
                                                    int colon = str.IndexOf(':');
                                                    int size = System.Convert.ToInt32(str.Substring(0, colon));
                                                    byte[] bytes = System.Convert.FromBase64String(str.Substring(colon + 1));
                                                    MemoryStream ms = new MemoryStream(bytes, 0, size);
                                                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                                                    bf.Binder = new PointPairBinder();
                                                    for (int i = 0; i < points_length; i++)
                                                    {
                                                        PointPair pp = (PointPair)bf.Deserialize(ms);
                                                        NewPoints.Add(pp);
                                                    }
                                                    ms.Close();
                                                }
                                                catch (Exception ex)
                                                {
                                                    NewPointsMutex.ReleaseMutex();
                                                    throw new Exception("Curve segment parse failed." + Environment.NewLine + ex.Message);
                                                }
                                                NewPointsMutex.ReleaseMutex();
                                                // Moves the loaded points straight into Points;
                                                // passing null skips the UI-thread check since no
                                                // chart holds this segment yet.
                                                PushNewPoints(null);
                                                f = true;
                                                break;
                                            case XmlNodeType.EndElement:
                                                f = true;
                                                break;
                                        }
                                    }
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // An end tag at the outer level ends parsing.
                            finished = true;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to parse CurveSegment\n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes IsMissing, Count and Points as sibling elements inside the caller's current
        /// element, the layout the XmlReader constructor reads back. Only Points is saved, not
        /// pending NewPoints. Every point is serialized in turn into one stream, and the byte
        /// length is prefixed so the reader can bound the stream.
        /// </summary>
        public void Write(XmlWriter writer, int version)
        {
            // Read once so the Count element and the number of serialized points agree.
            int count = PointCount;
            writer.WriteStartElement("IsMissing");
            writer.WriteValue(MissingSamples);
            writer.WriteEndElement();
            writer.WriteStartElement("Count");
            writer.WriteValue(count);
            writer.WriteEndElement();
            writer.WriteStartElement("Points");
            MemoryStream ms = new MemoryStream();
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            for (int i = 0; i < count; i++) bf.Serialize(ms, Points[i]);
            byte[] bytes = ms.ToArray();
            writer.WriteString(bytes.Length + ":" + System.Convert.ToBase64String(bytes, 0, bytes.Length));
            writer.WriteEndElement();
            ms.Close();
        }

        public PointPairList Points
        {
            get { return _points; }
            private set { _points = value; }
        }

        public int PointCount
        {
            // Read without the mutex, unlike NewPointCount.
            get { return Points.Count<PointPair>(); }
        }

        public int NewPointCount
        {
            get
            {
                NewPointsMutex.WaitOne();
                int n = NewPoints.Count<PointPair>();
                NewPointsMutex.ReleaseMutex();
                return n;
            }
        }

        /// <summary>
        /// The two counts are taken at different moments, so staged points may be added or pushed
        /// between them.
        /// </summary>
        public int AllPointCount { get { return PointCount + NewPointCount; } }

        public PointPairList NewPoints
        {
            get { return _new_points; }
            private set { _new_points = value; }
        }

        public Mutex NewPointsMutex
        {
            get { return _new_points_mutex; }
            private set { _new_points_mutex = value; }
        }

        public bool MissingSamples
        {
            get { return _is_missing; }
            private set { _is_missing = value; }
        }

        public LineItem Line
        {
            get { return _line; }
            private set { _line = value; }
        }

        /// <summary>
        /// Staged under the mutex; the point reaches Points only at the next PushNewPoints.
        /// </summary>
        public void AddNewPoint(double x, double y) 
        {
            NewPointsMutex.WaitOne();
            NewPoints.Add(x, y);
            NewPointsMutex.ReleaseMutex();
        }

        /// <summary>
        /// index is a position within NewPoints only, not counting points already in Points.
        /// </summary>
        public void AddNewPoint(double x, double y, int index)
        {
            NewPointsMutex.WaitOne();
            NewPoints.Insert(index, new PointPair(x, y));
            NewPointsMutex.ReleaseMutex();
        }

        /// <summary>
        /// When the chart's thread differs, calls itself through chart.Invoke and blocks until the
        /// UI thread has moved the points. Appending keeps order, so staged points follow the
        /// existing ones. The copy and the clear happen under one lock, so a concurrent AddNewPoint
        /// is neither lost nor copied twice.
        /// </summary>
        public void PushNewPoints(ChartData chart)
        {
            if (chart != null && chart.InvokeRequired) {
                PushNewPointsDelegate d = new PushNewPointsDelegate(this.PushNewPoints);
                chart.Invoke(d, new object[] { chart });
            }
            else {
                NewPointsMutex.WaitOne();
                Points.AddRange(NewPoints);
                NewPoints.Clear();
                NewPointsMutex.ReleaseMutex();
            }
        }

        private delegate void RemoveFirstDelegate(ChartData chart, int length);
        /// <summary>
        /// Drops the oldest length points across both lists: from Points first, and when Points
        /// holds fewer, it empties Points and takes the rest from the start of NewPoints. E.g. 3 in
        /// Points, 5 pending, length 4: Points is cleared, 1 pending point is removed, 4 stay
        /// pending.
        /// </summary>
        public void RemoveFirst(ChartData chart, int length)
        {
            if (chart != null && chart.InvokeRequired)
            {
                RemoveFirstDelegate d = new RemoveFirstDelegate(RemoveFirst);
                chart.Invoke(d, new object[] { chart, length });
            }
            else
            {
                // When length equals Points.Count, the else branch empties Points and NewPoints is
                // untouched.
                if (Points.Count < length)
                {
                    length -= Points.Count;
                    Points.Clear();
                    NewPointsMutex.WaitOne();
                    // finally releases the mutex even when RemoveRange throws.
                    try
                    {
                        NewPoints.RemoveRange(0, length);
                    }
                    finally
                    {
                        NewPointsMutex.ReleaseMutex();
                    }
                }
                else Points.RemoveRange(0, length);
            }
        }

        private delegate void AddToGraphDelegate(ChartData chart, Color color, string name, bool IsY2Axis, int YAxisIndex);
        /// <summary>
        /// Like PushNewPoints, a call from another thread runs on the chart's UI thread, so the
        /// mutex is never held while waiting for that thread (which may itself wait for the mutex,
        /// as saving the chart does).
        /// </summary>
        public void AddToGraph(ChartData chart, Color color, string name, bool IsY2Axis, int YAxisIndex)
        {
            if (chart.InvokeRequired)
            {
                chart.Invoke(new AddToGraphDelegate(AddToGraph), new object[] { chart, color, name, IsY2Axis, YAxisIndex });
                return;
            }
            // Line is overwritten with the new item, so RemoveFromChart only removes the most
            // recently added one.
            NewPointsMutex.WaitOne();
            Line = chart.AddCurveSegment(
                name,
                Points,
                color,
                SymbolType.None,
                IsY2Axis,
                YAxisIndex);
            NewPointsMutex.ReleaseMutex();
        }

        private delegate void RemoveFromChartDelegate(ChartData chart);
        /// <summary>
        /// Marshals to the chart's thread like AddToGraph, then detaches Line from the chart under
        /// the mutex and clears it, so the segment can be added again later.
        /// </summary>
        public void RemoveFromChart(ChartData chart)
        {
            if (chart != null && chart.InvokeRequired)
            {
                chart.Invoke(new RemoveFromChartDelegate(RemoveFromChart), new object[] { chart });
                return;
            }
            NewPointsMutex.WaitOne();
            chart.RemoveCurveSegment(Line);
            Line = null;
            NewPointsMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// A named vertical marker at one x position; its name also records which kind of event the
    /// marker stands for.
    /// </summary>
    public class VerticalLine
    {
        private string _name;
        private CurveItem _line;
        private double _x;

        /// <summary>
        /// Maps the name to a download item type by substring search in a fixed order, so the first
        /// label found wins: a name containing "alarm end" yields TViewAlarmEnd. A name containing
        /// none of the labels throws.
        /// </summary>
        public Type GetItemType()
        {
            if (Name.IndexOf(alarm_start_label) >= 0) return typeof(TViewAlarmStart);
            if (Name.IndexOf(alarm_end_label) >= 0) return typeof(TViewAlarmEnd);
            if (Name.IndexOf(test_start_label) >= 0) return typeof(TViewTestStart);
            if (Name.IndexOf(test_end_label) >= 0) return typeof(TViewTestEnd);
            if (Name.IndexOf(new_sensor_label) >= 0) return typeof(TViewSensorChange);
            throw new Exception("Unable to determine download item type from name " + Name);
        }
        
        /// <summary>
        /// Labels searched for by GetItemType; IndexOf(string) is case-sensitive, so the name must
        /// contain them in exactly this case.
        /// </summary>
        public const string alarm_start_label = "alarm start";
        public const string alarm_end_label = "alarm end";
        public const string test_start_label = "test start";
        public const string test_end_label = "test end";
        public const string new_sensor_label = "new sensor";

        /// <summary>
        /// Line stays null until AddToGraph.
        /// </summary>
        public VerticalLine(double x, String name)
        {
            this.X = x;
            this._name = name;
         }

        /// <summary>
        /// Uses the same child-element loop as CurveSegment's reader. X starts at -1 and Name at
        /// null as sentinels, so a missing X or Name, or a negative X, fails the parse.
        /// </summary>
        public VerticalLine(XmlReader reader, int version)
        {
            this.X = -1.0;
            this._name = null;
            this.Line = null;

            try
            {
                bool finished = false;
                while (!finished && reader.Read())
                {
                    // Handle each element
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element
                            {
                                if (reader.Name == "X")
                                {
                                    bool f = false;
                                    while (!f && reader.Read())
                                    {
                                        switch (reader.NodeType)
                                        {
                                            case XmlNodeType.Text:
                                                X = reader.ReadContentAsDouble();
                                                f = true;
                                                break;
                                            case XmlNodeType.EndElement:
                                                f = true;
                                                break;
                                        }
                                    }
                                }
                                else if (reader.Name == "Name")
                                {
                                    bool f = false;
                                    while (!f && reader.Read())
                                    {
                                        switch (reader.NodeType)
                                        {
                                            case XmlNodeType.Text:
                                                Name = reader.ReadContentAsString();
                                                f = true;
                                                break;
                                            case XmlNodeType.EndElement:
                                                f = true;
                                                break;
                                        }
                                    }
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            finished = true;
                            break;
                    }
                }
                // Both checks run inside the try, so these messages also reach the caller wrapped
                // in the "Unable to parse VerticalLine" exception.
                if (X < 0.0) throw new Exception("Didn't find X");
                if (_name == null) throw new Exception("Didn't find Name");
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to parse VerticalLine\n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes the X and Name elements the reader requires; Line is not saved.
        /// </summary>
        public void Write(XmlWriter writer, int version)
        {
            writer.WriteStartElement("X");
            writer.WriteValue(X);
            writer.WriteEndElement();
            writer.WriteStartElement("Name");
            writer.WriteString(Name);
            writer.WriteEndElement();
        }

        public double X
        {
            get { return _x; }
            private set { _x = value; }
        }
        
        public CurveItem Line
        {
            get { return _line; }
            private set { _line = value; }
        }

        public String Name
        {
            get { return _name; }
            private set { _name = value; }
        }

        /// <summary>
        /// The name argument, not the Name property, is what goes to the chart; the returned item
        /// is kept for RemoveFromChart.
        /// </summary>
        public void AddToGraph(ChartData chart, Color color, string name)
        {
            Line = chart.AddVerticalLine(name, X, color);
        }

        /// <summary>
        /// No thread marshaling here, unlike CurveSegment's version, so call it on the chart's
        /// thread.
        /// </summary>
        public void RemoveFromChart(ChartData chart)
        {
            chart.RemoveCurveSegment(Line);
            Line = null;
        }
    }

    /// <summary>
    /// Points at a chart item by kind, a curve segment or a label, together with an integer index.
    /// </summary>
    public class CurveItemReference
    {
        public enum Type { Segment = 0, Label = 1 };

        public Type type;
        public int index;

        public CurveItemReference()
        {
        }
    }
}
