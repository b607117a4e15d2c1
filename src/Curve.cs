/*
 * Stores one sensor channel's recorded readings as a time series and keeps it in step with a
 * chart, an XML file and repeated device downloads. Points have DateTime ticks as X and readings
 * as Y, and are split into segments that are either real samples or missing samples. Timed events
 * are kept as separate vertical-line labels. AddDownloadItems merges or appends downloaded items,
 * filling gaps between real segments. RemoveFirst trims the oldest data, and the enumerator turns
 * segments and labels back into one time-ordered stream of download items. Chart lines are mapped
 * back to segment or label indices through two tables that are kept in step with the lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using ZedGraph;

namespace TView
{
public class Curve : IEnumerable
{
	/// <summary>
	/// Builds a new CurveEnumerator on every call, so each pass starts again from the first segment
	/// and the first label.
	/// </summary>
	public IEnumerator GetEnumerator()
	{
		CurveEnumerator c_enumerator = new CurveEnumerator(this);
		foreach (object item in c_enumerator)
			yield return item;
	}
	/// <summary>
	/// Walks the segments and the labels side by side and yields download items in time order. It
	/// keeps its position in fields rather than locals, so a second pass over the same instance
	/// continues from where the first one stopped.
	/// </summary>
	public class CurveEnumerator : IEnumerable
	{
		Curve curve;

		/// <summary>
		/// Position within the segment list, and the point index inside the current segment.
		/// </summary>
		int segment_index;
		int sample_index;

		/// <summary>
		/// Index of the next label that has not been yielded yet.
		/// </summary>
		int label_index;

		public CurveEnumerator(Curve curve)
		{
			(this.curve) = (curve);
			segment_index = 0;
			sample_index = 0;
			label_index = 0;
		}
		public System.Collections.IEnumerator GetEnumerator()
		{
			while (true)
			{
				CurveSegment seg = null;
				PointPair point = null;
				VerticalLine label = null;
				while (segment_index < curve.Segments.Count)
				{
					seg = curve.Segments[segment_index];
					// When a segment with more than one point is followed by a segment of the
					// other kind, its last point duplicates the next segment's first point. That
					// point is skipped so each time step is yielded once. For example, real points
					// at t0..t4 followed by missing points from t4 yield t4 only as a missing
					// sample.
					if (sample_index == seg.AllPointCount-1 &&
						curve.Segments[segment_index].AllPointCount > 1 &&
						segment_index < curve.Segments.Count-1 &&
						curve.Segments[segment_index].MissingSamples != curve.Segments[segment_index + 1].MissingSamples)
					{
						//skip end if it overlaps next segment
					}
					else
					{
						// A segment whose points are used up falls through, and the cursor moves
						// to the start of the next segment.
						if (sample_index < seg.PointCount)
						{
							point = seg.Points[sample_index];
							break;
						}
					}
					sample_index = 0;
					segment_index++;
				}
				if (label_index < curve.Labels.Count)
				{
					label = curve.Labels[label_index];
				}

				if (point == null && label == null)
					break;
				// A label goes first only when it is strictly earlier than the pending point, so
				// on equal X the sample is yielded before the event.
				if (label != null && (point == null || point.X > label.X))
				{
					// The label's item type picks the event that is rebuilt. Labels of any other
					// type are still advanced past, but nothing is yielded for them.
					if (label.GetItemType() == typeof(TViewSensorChange))
					{
						yield return new TViewSensorChange(new DateTime((long)label.X));
					}
					else if (label.GetItemType() == typeof(TViewAlarmStart))
					{
						yield return new TViewAlarmStart(new DateTime((long)label.X), curve.Channel);
					}
					else if (label.GetItemType() == typeof(TViewAlarmEnd))
					{
						yield return new TViewAlarmEnd(new DateTime((long)label.X), curve.Channel);
					}
					else if (label.GetItemType() == typeof(TViewTestStart))
					{
						yield return new TViewTestStart(new DateTime((long)label.X));
					}
					else if (label.GetItemType() == typeof(TViewTestEnd))
					{
						yield return new TViewTestEnd(new DateTime((long)label.X));
					}
					label_index++;
				}
				else if (point != null)
				{
					// Missing points carry a filler Y value used for drawing, so only a
					// TViewMissingSample is yielded and the value is dropped.
					if (seg.MissingSamples == true)
					{
						yield return new TViewMissingSample(0);
					}
					else
					{
						yield return new TViewValue(point.Y);
					}
					sample_index++;
				}
			}
		}
	}

	public int NumPoints
	{
		get
		{
			// Adds up the points and removes one for each overlap between a real segment and a
			// missing segment. For example, real 5 points followed by missing 3 points gives 5 + 3
			// - 1 = 7.
			int tot = 0;
			if (Segments == null) return tot;

			for (int i=0; i<Segments.Count;i++)
			{
				tot += (int)Segments[i].AllPointCount;
				if (Segments[i].AllPointCount > 1 &&
					i < Segments.Count-1 &&
					Segments[i].MissingSamples != Segments[i+1].MissingSamples)
				{
					tot--;	//count the overlap as a single point
				}
			}
			return tot;
		}
	}
	/// <summary>
	/// Creates an empty curve for live downloads. StartSet stays false until the first
	/// AddDownloadItems call fixes Start and End.
	/// </summary>
	public Curve(int tvid, int port, int channel, DeviceSensorInfo sensor_info, string name)
	{
		_chart_data = null;
		_segments = new List<CurveSegment>();
		_segment_table = new Hashtable();
		_labels = new List<VerticalLine>();
		_label_table = new Hashtable();
		_active_color = Color.Red;
		_missing_color = Color.Red;
		_labeled_curve = null;
		
		_device_data_id = tvid;
		Name = name;
		_port = port;
		_channel = channel;
		_sensor_info = sensor_info;
		_start = DateTime.Now;
		_start_set = false;
		_end = _start;
		_IsY2Axis = false;
		_YAxisIndex = 0;
		_last_good_sample = 0;
		_building = true;
	}

	/// <summary>
	/// Reads the curve's child elements until the end tag that closes the curve. A failure anywhere
	/// is wrapped into a single "Unable to parse Curve" exception.
	/// </summary>
	public Curve(XmlReader reader, int version)
	{
		_chart_data = null;
		_segments = new List<CurveSegment>();
		_segment_table = new Hashtable();
		_labels = new List<VerticalLine>();
		_label_table = new Hashtable();
		_active_color = Color.Red;
		_missing_color = Color.Red;
		_labeled_curve = null;
		_device_data_id = -1;
		Name = "";
		_port = -1;
		_channel = -1;
		_sensor_info = null;
		_start = DateTime.Now;
		_start_set = false;
		_end = _start;
		_IsY2Axis = false;
		_YAxisIndex = 0;

		_last_good_sample = 0;
		_building = true;

		try
		{
			bool done = false;
			// The first end tag read at this level is the curve's own end tag. Each value reader
			// below stops at its child's end tag, and the next Read here steps past it.
			while (!done && reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						{
							// _last_good_sample ends up holding the last Y of the last real
							// segment read, so later missing samples continue from that value.
							if (reader.Name == "CurveSegment")
							{
								try
								{
									CurveSegment seg = new CurveSegment(reader, version);
									_segments.Add(seg);
									if (seg.MissingSamples == false)
										_last_good_sample = seg.Points[seg.Points.Count-1].Y;
								}
								catch (Exception ex)
								{
									throw new Exception("Unable to parse curve segment\n" + ex.Message);
								}
							}
							else if (reader.Name == "VerticalLine")
							{
								try
								{
									// A label that fails to parse is dropped without stopping the
									// load. A bad segment, by contrast, aborts the load.
									VerticalLine vl = new VerticalLine(reader, version);
									_labels.Add(vl);
								}
								catch { }
							}
							else if (reader.Name == "ActiveColor")
							{
								// Same pattern as the other simple values: read up to the text
								// node and convert it. An end tag with no text before it leaves
								// the default value in place.
								bool _done = false;
								while (!_done && reader.Read())
								{
									switch (reader.NodeType)
									{
										case XmlNodeType.Text:
											_active_color = Color.FromName(reader.ReadContentAsString());
											_done = true;
											break;
										case XmlNodeType.EndElement:
											_done = true;
											break;
									}
								}
							}
							else if (reader.Name == "MissingColor")
							{
								bool _done = false;
								while (!_done && reader.Read())
								{
									switch (reader.NodeType)
									{
										case XmlNodeType.Text:
											_missing_color = Color.FromName(reader.ReadContentAsString());
											_done = true;
											break;
										case XmlNodeType.EndElement:
											_done = true;
											break;
									}
								}
							}
							else if (reader.Name == "TVID" || reader.Name == "DeviceID")
							{
								bool _done = false;
								while (!_done && reader.Read())
								{
									switch (reader.NodeType)
									{
										case XmlNodeType.Text:
											_device_data_id = reader.ReadContentAsInt();
											_done = true;
											break;
										case XmlNodeType.EndElement:
											_done = true;
											break;
									}
								}
							}
							else if (reader.Name == "Name")
							{
								bool _done = false;
								while (!_done && reader.Read())
								{
									switch (reader.NodeType)
									{
										case XmlNodeType.Text:
											Name = reader.ReadContentAsString();
											_done = true;
											break;
										case XmlNodeType.EndElement:
											_done = true;
											break;
									}
								}
							}
							else if (reader.Name == "Port")
							{
								bool _done = false;
								while (!_done && reader.Read())
								{
									switch (reader.NodeType)
									{
										case XmlNodeType.Text:
											Port = reader.ReadContentAsInt();
											_done = true;
											break;
										case XmlNodeType.EndElement:
											_done = true;
											break;
									}
								}
							}
							else if (reader.Name == "Channel")
							{
								bool _done = false;
								while (!_done && reader.Read())
								{
									switch (reader.NodeType)
									{
										case XmlNodeType.Text:
											Channel = reader.ReadContentAsInt();
											_done = true;
											break;
										case XmlNodeType.EndElement:
											_done = true;
											break;
									}
								}
							}
							else if (reader.Name == "SensorInfo")
							{
								try
								{
									_sensor_info = new DeviceSensorInfo(reader,version);
								}
								catch (Exception ex)
								{
									throw new Exception("Unable to parse sensor info.\n" + ex.Message);
								}
							}
							else if (reader.Name == "Start")
							{
								bool _done = false;
								while (!_done && reader.Read())
								{
									switch (reader.NodeType)
									{
										case XmlNodeType.Text:
											try
											{
												// Only a start time that parses successfully marks
												// the curve as started, so later downloads go
												// through the overlap path.
												_start = reader.ReadContentAsDateTime();
												_start_set = true;
											}
											catch (Exception ex)
											{
												throw new Exception("Unable to parse start time " + reader.Value + "\n" + ex.Message);
											}
											_done = true;
											break;
										case XmlNodeType.EndElement:
											_done = true;
											break;
									}
								}
							}
							else if (reader.Name == "End")
							{
								bool _done = false;
								while (!_done && reader.Read())
								{
									switch (reader.NodeType)
									{
										case XmlNodeType.Text:
											_end = reader.ReadContentAsDateTime();
											_done = true;
											break;
										case XmlNodeType.EndElement:
											_done = true;
											break;
									}
								}
							}
							break;
						}
					case XmlNodeType.EndElement:
						done = true;
						break;
				}
			}
			// The legend name goes on the first real segment. If every segment is missing, it goes
			// on the first segment, and an empty curve gets none.
			for (int i = 0; i < Segments.Count; i++)
			{
				if (Segments[i].MissingSamples == false)
				{
					_labeled_curve = _segments[i];
					break;
				}
			}
			if (_labeled_curve == null)
			{
				if (_segments.Count > 0)
					_labeled_curve = _segments[0];
			}
			_building = false;
		}
		catch (Exception ex)
		{
			throw new Exception("Unable to parse Curve\n" + ex.Message);
		}
	}

	/// <summary>
	/// Writes the child elements in the fixed order below; the reader accepts them in any order.
	/// The caller writes the enclosing element.
	/// </summary>
	public void Write(XmlWriter writer, int version)
	{
		for (int i = 0; i < _segments.Count; i++)
		{
			writer.WriteStartElement("CurveSegment");
			_segments[i].Write(writer,version);
			writer.WriteEndElement();
		}
		for (int i = 0; i < _labels.Count; i++)
		{
			writer.WriteStartElement("VerticalLine");
			_labels[i].Write(writer,version);
			writer.WriteEndElement();
		}
		writer.WriteStartElement("ActiveColor");
		writer.WriteString(_active_color.ToString());
		writer.WriteEndElement();
		writer.WriteStartElement("MissingColor");
		writer.WriteString(_missing_color.ToString());
		writer.WriteEndElement();
		writer.WriteStartElement("DeviceID");
		writer.WriteValue(DeviceDataID);
		writer.WriteEndElement();
		writer.WriteStartElement("Name");
		writer.WriteString(Name);
		writer.WriteEndElement();
		writer.WriteStartElement("Port");
		writer.WriteValue(Port);
		writer.WriteEndElement();
		writer.WriteStartElement("Channel");
		writer.WriteValue(Channel);
		writer.WriteEndElement();
		writer.WriteStartElement("SensorInfo");
		// Requires sensor info to be present; a curve built without it cannot be written.
		_sensor_info.Write(writer,version);
		writer.WriteEndElement();
		writer.WriteStartElement("Start");
		writer.WriteValue(Start);
		writer.WriteEndElement();
		writer.WriteStartElement("End");
		writer.WriteValue(End);
		writer.WriteEndElement();
	}

	/// <summary>
	/// Null while the curve is not attached to a chart. Most of the chart-related steps below check
	/// this before touching the display.
	/// </summary>
	ChartData _chart_data;

	List<CurveSegment> _segments;
	/// <summary>
	/// Maps each drawn segment line to a mutable Integer holding that segment's list index, so a
	/// chart hit can be traced back to its segment.
	/// </summary>
	Hashtable _segment_table;
	List<VerticalLine> _labels;
	/// <summary>
	/// Same mapping for label lines and their indices in _labels.
	/// </summary>
	Hashtable _label_table;
	Color _active_color;
	Color _missing_color;
	/// <summary>
	/// The segment whose line carries the curve's name in the legend.
	/// </summary>
	CurveSegment _labeled_curve;

	int _device_data_id;
	string _name;
	int _port;
	int _channel;
	DeviceSensorInfo _sensor_info;
	bool _start_set;
	DateTime _start;
	DateTime _end;

	bool _IsY2Axis; //This says what Y axis this curve is on when plotted in PlotDataLib
	int _YAxisIndex; //This says what Y axis this curve is on when plotted using other dll

	private List<CurveSegment> Segments
	{
		get { return _segments; }
		set { _segments = value; }
	}
	public List<VerticalLine> Labels
	{
		get { return _labels; }
		set { _labels = value; }
	}
	public ChartData Chart
	{
		get { return _chart_data; }
		private set { _chart_data = value; }
	}
	public DeviceSensorInfo SensorInfo
	{
		get { return _sensor_info; }
		set { _sensor_info = value; }
	}
	public DateTime Start
	{
		get { return _start; }
		private set { _start = value; }
	}
	public bool StartSet
	{
		get { return _start_set; }
		private set { _start_set = value; }
	}
	public DateTime End
	{
		get { return _end; }
		private set { _end = value; }
	}

	private delegate void FixupMissingSegmentDelegate(int segment_index);
	/// <summary>
	/// Redraws a missing-sample segment as a line between the nearest real, non-empty segments on
	/// either side. The same line is applied to every segment between those two.
	/// </summary>
	private void FixupMissingSegment(int segment_index)
	{
		if (Segments[segment_index].MissingSamples == false) return;
		// Chart updates must run on the chart's thread, so the call is sent there through Invoke
		// and the current call returns.
		if (Chart != null && Chart.InvokeRequired)
		{
			FixupMissingSegmentDelegate d = new FixupMissingSegmentDelegate(FixupMissingSegment);
			Chart.Invoke(d, new object[] { segment_index });
			return;
		}
		// seg_before ends at -1 and seg_after ends at Segments.Count when no usable real segment
		// exists on that side.
		int seg_before = segment_index - 1;
		for (; seg_before >= 0; seg_before--)
		{
			if (Segments[seg_before].MissingSamples == false &&
				Segments[seg_before].AllPointCount > 0)
			{
				break;
			}
		}
		int seg_after = segment_index + 1;
		for (; seg_after < Segments.Count; seg_after++)
		{
			if (Segments[seg_after].MissingSamples == false &&
				Segments[seg_after].AllPointCount > 0)
			{
				break;
			}
		}

		double slope = 0;
		double offset = 0;
		// With only one side found, the gap is drawn flat at that side's nearest value. With
		// neither side found, nothing changes.
		if (seg_before == -1)
		{
			if (seg_after < Segments.Count)
			{
				Segments[seg_after].PushNewPoints(Chart);
				offset = Segments[seg_after].Points[0].Y;
				slope = 0;
			}
		}
		else
		{
			if (seg_after >= Segments.Count)
			{
				Segments[seg_before].PushNewPoints(Chart);
				PointPairList seg_ppl = Segments[seg_before].Points;
				offset = seg_ppl[seg_ppl.Count - 1].Y;
				slope = 0;
			}
			else
			{
				Segments[seg_before].PushNewPoints(Chart);
				PointPairList seg_ppl = Segments[seg_before].Points;
				double x1 = seg_ppl[seg_ppl.Count - 1].X;
				double y1 = seg_ppl[seg_ppl.Count - 1].Y;

				Segments[seg_after].PushNewPoints(Chart);
				PointPairList seg_ppl2 = Segments[seg_after].Points;
				double x2 = seg_ppl2[0].X;
				double y2 = seg_ppl2[0].Y;

				// Straight line through the last point before the gap and the first point after
				// it. For example, (100, 20) and (200, 30) give a slope of 0.1 and an offset of
				// 10, so x = 150 maps to 25.
				slope = (y2 - y1) / (x2 - x1);
				offset = (-slope) * x2 + y2;
			}
		}
		if (seg_before >= 0 || seg_after < Segments.Count)
		{
			for (int val = seg_before + 1; val < seg_after; val++)
			{
				// PushNewPoints is called on each segment before its Points are read or rewritten,
				// just as it is for the two neighbours above.
				Segments[val].PushNewPoints(Chart);
				for (int i = 0; i < Segments[val].PointCount; i++)
				{
					PointPair p = Segments[val].Points[i];
					p.Y = slope * p.X + offset;
				}
			}
			if (Chart != null)
				Chart.Redraw(false);
		}
	}

	//these hide the indices
	public CurveItemReference CurveItemSegment(CurveItem curve)
	{
		// A Hashtable lookup for an unknown key yields null, and reading Value from it then
		// throws. The catch moves on to the label table, and null is returned when neither table
		// knows the item.
		try
		{
			CurveItemReference cis = new CurveItemReference();
			cis.index = ((Integer)_segment_table[curve]).Value;
			cis.type = CurveItemReference.Type.Segment;
			return cis;
		}
		catch { }
		try
		{
			CurveItemReference cis = new CurveItemReference();
			cis.index = ((Integer)_label_table[curve]).Value;
			cis.type = CurveItemReference.Type.Label;
			return cis;
		}
		catch { }
		return null;
	}
	public string GetPointLabel(CurveItemReference s, int point_index, Temperature.Units temp_units)
	{
		//one is looking for a label for a point in a segment of a curve
		if (s.type == CurveItemReference.Type.Segment)
		{
			CurveSegment seg = Segments[s.index];
			//beware of a "overlap" at the ends of segments.  These occur when there is a temp report.  they are markers that mean the
			//temp logger started storing changed on the temp report (1 minutes in the case of the dmon)

			//the end of the segments overlap, we dont want to return labels for these points
			if (point_index == seg.PointCount - 1 &&
				s.index < Segments.Count - 1 &&
				Segments[s.index + 1].PointCount>0 &&
				seg.Points[point_index].X == Segments[s.index + 1].Points[0].X)
			{
				// The shared end point is reported as the next segment's first point. This changes
				// the index stored in the caller's reference object.
				s.index++;
				return GetPointLabel(s, 0, temp_units);
			}

			PointPair p = seg.Points[point_index];
			DateTime d = new DateTime((long)p.X);
			// Needs SensorInfo with an entry for this curve's channel.
			DeviceChannelType channel_type = SensorInfo.Channels[Channel].ChannelType;
			string units = DeviceChannelTypeConvert.Units(channel_type);
			double val = p.Y;
			// Stored temperatures are in Celsius and are converted only for display.
			if (channel_type == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE && temp_units == Temperature.Units.FAHRENHEIGHT)
				val = Temperature.CelsiusToFahrenheit(val);
			if (seg.MissingSamples == true)
				return Name + " is missing sample for " + d.ToString();
			else
				return Name + " is " + val.ToString("f2") + " " + units + " at " + d.ToString();
		}
		//one is looking for the label of a label
		else if (s.type == CurveItemReference.Type.Label)
		{
			// Label text uses the label's own name and time and has no value in it.
			VerticalLine label = Labels[s.index];
			DateTime d = new DateTime((long)label.X);
			DeviceChannelType channel_type = SensorInfo.Channels[Channel].ChannelType;		
			return Name + " " + label.Name + " at " + d.ToString();
		}
		return "";
	}

	/// <summary>
	/// Draws every segment and label on the given chart and registers their lines in the lookup
	/// tables, so the tables start from the current list order.
	/// </summary>
	public void AddToChart(ChartData chart)
	{
		Chart = chart;
		for (int i = 0; i < Segments.Count; i++)
		{
			Color c = ActiveColor;
			if (Segments[i].MissingSamples == true)
				c = MissingColor;

			string label = "";
			if (_labeled_curve == Segments[i])
				label = Name;
			Segments[i].AddToGraph(Chart, c, label, IsY2Axis, YAxisIndex);
			_segment_table.Add(Segments[i].Line, new Integer(i));
		}
		for (int i = 0; i < Labels.Count; i++)
		{
			// Labels are always drawn in the missing-sample colour.
			Color c = MissingColor;
			Labels[i].AddToGraph(Chart, c, "");
			_label_table.Add(Labels[i].Line, new Integer(i));
		}
	}
	/// <summary>
	/// Does nothing when no chart is attached. Each removal is guarded on its own, so one failure
	/// does not leave the other items on the chart.
	/// </summary>
	public void RemoveFromChart()
	{
		if (Chart == null)
			return;
		try
		{
			_segment_table.Clear();
		}
		catch { }
		for (int i = 0; i < Segments.Count; i++)
		{
			try
			{
				Segments[i].RemoveFromChart(Chart);
			}
			catch { }
		}
		try
		{
			_label_table.Clear();
		}
		catch { }
		for (int i = 0; i < Labels.Count; i++)
		{
			try
			{
				Labels[i].RemoveFromChart(Chart);
			}
			catch { }
		}
		Chart = null;
	}
	/// <summary>
	/// Starts a new segment at the end of the list. Chart work is done only when a chart is
	/// attached.
	/// </summary>
	private CurveSegment AddSegment(bool is_missing, double x, double y)
	{
		//I need to create a new segment in this case
		Segments.Add(new CurveSegment(is_missing));
		CurveSegment seg = Segments[Segments.Count - 1];

		if (Chart != null)
		{
			Color c = ActiveColor;
			if (is_missing == true)
				c = MissingColor;

			string l = "";
			// Only the first real segment created while drawn gets the legend name.
			if (is_missing == false && _labeled_curve == null)
			{
				_labeled_curve = seg;
				l = Name;
			}
			seg.AddToGraph(Chart, c, l, IsY2Axis, YAxisIndex);
			_segment_table.Add(seg.Line, new Integer(Segments.Count - 1));
			
			// When the kind changes, the new segment's first point is also added to the end of the
			// previous segment. This is the overlap point that NumPoints, the enumerator and
			// RemoveFirst count once.
			if (Segments.Count > 1)
			{
				CurveSegment prev_seg = Segments[Segments.Count - 2];
				if (prev_seg.MissingSamples != is_missing)
					prev_seg.AddNewPoint(x, y);
				prev_seg.PushNewPoints(Chart);
			}
		}
		return seg;
	}
	/// <summary>
	/// Search position kept between calls, so merging time-ordered items resumes the scan instead
	/// of starting again from the beginning.
	/// </summary>
	private class PointIndex
	{
		public int segment;
		public int point;
	};
	/// <summary>
	/// Merges one overlapping item into the existing data. An item at a time already present is
	/// kept as stored, and a new time is inserted before the first later point. This relies on x
	/// increasing between calls that share the same index.
	/// </summary>
	private void AddPointIfMissing(bool is_missing, double x, double y, PointIndex index)
	{
		for (; index.segment < Segments.Count; index.segment++)
		{
			// Segments that end before x cannot hold it and are skipped.
			if (Segments[index.segment].Points.Count > 0 && 
				Segments[index.segment].Points[Segments[index.segment].Points.Count-1].X >= x)
			{
				for (; index.point < Segments[index.segment].Points.Count; index.point++)
				{
					if (Segments[index.segment].Points[index.point].X == x)
					{
						// Existing data wins. A changed kind or value is only logged, and the
						// stored value becomes the running last good sample.
						if (is_missing != Segments[index.segment].MissingSamples ||
							(is_missing == false && Segments[index.segment].Points[index.point].Y != y))
						{
							Debug.log("WARNING: Device data has changed at time " + new DateTime((long)x).ToString());
						}
						_last_good_sample = Segments[index.segment].Points[index.point].Y;
						return;
					}
					else if (Segments[index.segment].Points[index.point].X > x)
					{
						// An inserted missing point takes the last good value so the line stays
						// flat.
						if (is_missing == true)
							y = _last_good_sample;
						Segments[index.segment].AddNewPoint(x, y, index.point);
						return;
					}
				}
			}
			// The point cursor restarts for each new segment.
			index.point = 0;
		}
		// Reached when x lies beyond every stored point, which the overlap loop's End check is
		// meant to rule out.
		throw new Exception("Download data overlap error occurred.");
	}

	/// <summary>
	/// Appends a label and, when a chart is attached, draws it and registers its index.
	/// </summary>
	private VerticalLine AddLabel(double x, string name)
	{
		Labels.Add(new VerticalLine(x, name));
		VerticalLine label = Labels[Labels.Count - 1];
		if (Chart != null)
		{
			Color c = MissingColor;
			label.AddToGraph(Chart, c, "");
			_label_table.Add(label.Line, new Integer(Labels.Count - 1));
		}
		return label;
	}
	/// <summary>
	/// Adds a label unless one with the same name already sits at exactly x. Returns the advanced
	/// start index so the next call resumes from there.
	/// </summary>
	private int AddLabelIfMissing(double x, string name, int start_label_index)
	{
		bool found_it = false;
		// Moves the cursor to the first label at or after x. This assumes labels are in time
		// order.
		for (; start_label_index < Labels.Count; start_label_index++)
			if (Labels[start_label_index].X >= x) break;
		for (int i = start_label_index; i < Labels.Count; i++)
		{
			if (Labels[i].X > x) break;
			if (Labels[i].X == x && Labels[i].Name == name)
			{
				found_it = true;
				break;
			}
		}
		if (found_it == false) AddLabel(x, name);
		return start_label_index;
	}

	/// <summary>
	/// Adds downloaded items starting at the given time, with each sample or missing sample
	/// advancing the clock by StorePeriod seconds. The part before End is merged into existing data
	/// and the rest is appended. When start is at or after End, nothing is merged.
	/// </summary>
	public void AddDownloadItems(DateTime start, List<TViewItem> items)
	{
		int i = 0;

		// The first download fixes the curve's start time.
		if (StartSet == false)
		{
			Start = start;
			StartSet = true;
			End = start;
		}
		else if (End > start)//there is overlap, but not all of it
		{
			int label_index = 0;
			PointIndex pi = new PointIndex();
			pi.segment = 0;
			pi.point = 0;
			// Overlap phase: runs until the running clock reaches the old End.
			for (; End > start; i++)
			{
				// If the items run out before End is reached, the method returns without changing
				// End or redrawing.
				if (items.Count <= i)
				{
					Debug.log("Downloaded onto curve without adding any new items.  This might be a bug!");
					return;
				}

				// Events are stamped one period before the running clock, which is the time of the
				// last sample consumed. For example, a start of 10:00 with a 60 s period puts an
				// alarm after two samples at 10:01.
				if (items[i].GetType() == typeof(TViewAlarmEnd))
				{
					if (((TViewAlarmEnd)items[i]).Channel == Channel)
						label_index = AddLabelIfMissing(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "alarm end", label_index);
				}
				else if (items[i].GetType() == typeof(TViewAlarmStart))
				{
					if (((TViewAlarmStart)items[i]).Channel == Channel)
						label_index = AddLabelIfMissing(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "alarm start", label_index);
				}
				else if (items[i].GetType() == typeof(TViewSample))
				{
					TViewSample ts = (TViewSample)items[i];
					AddPointIfMissing(false, start.Ticks, ts[Channel].Value, pi);
					_last_good_sample = ts[Channel].Value;
					start = start.AddSeconds(SensorInfo.StorePeriod);
					// A real sample that opened a new segment after missing data triggers
					// interpolation of the gap.
					if (Segments.Count > 1 && Segments[pi.segment].AllPointCount == 1)
					{
						if (Segments[Segments.Count - 2].MissingSamples)
							FixupMissingSegment(Segments.Count - 2);
					}
				}
				else if (items[i].GetType() == typeof(TViewMissingSample))
				{
					AddPointIfMissing(true, start.Ticks, 0, pi);
					start = start.AddSeconds(SensorInfo.StorePeriod);
				}
				else if (items[i].GetType() == typeof(TViewSensorChange))
					label_index = AddLabelIfMissing(start.Ticks, "new sensor", label_index);
				else if (items[i].GetType() == typeof(TViewTestEnd))
					label_index = AddLabelIfMissing(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "test end", label_index);
				else if (items[i].GetType() == typeof(TViewTestStart))
					label_index = AddLabelIfMissing(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "test start", label_index);
				else if (items[i].GetType() == typeof(TViewChecksum) ||
						items[i].GetType() == typeof(TViewChecksumMismatch) ||
						items[i].GetType() == typeof(TViewEndOfBlock) ||
						items[i].GetType() == typeof(TViewStartOfBlock) ||
						items[i].GetType() == typeof(TViewGarbageByte) ||
						items[i].GetType() == typeof(TViewChecksum))
				{
				}
				else
					throw new NotImplementedException("Unknown download type");
			}
		}

		// Append phase: real samples extend the last real segment, and a segment of the other kind
		// opens a new one.
		for (; i < items.Count; i++)
		{
			if (items[i].GetType() == typeof(TViewAlarmEnd))
			{
				if (((TViewAlarmEnd)items[i]).Channel == Channel)
					AddLabel(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "alarm end");
			}
			else if (items[i].GetType() == typeof(TViewAlarmStart))
			{
				if (((TViewAlarmStart)items[i]).Channel == Channel)
					AddLabel(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "alarm start");
			}
			else if (items[i].GetType() == typeof(TViewTestEnd))
				AddLabel(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "test end");
			else if (items[i].GetType() == typeof(TViewTestStart))
				AddLabel(start.AddSeconds(-SensorInfo.StorePeriod).Ticks, "test start");
			else if (items[i].GetType() == typeof(TViewSample))
			{
				TViewSample ts = (TViewSample)items[i];
				CurveSegment seg;
				if (Segments.Count == 0)
					seg = AddSegment(false, start.Ticks, ts[Channel].Value);
				else if (Segments[Segments.Count - 1].MissingSamples == true)
					seg = AddSegment(false, start.Ticks, ts[Channel].Value);
				else
					seg = Segments[Segments.Count - 1];

				seg.AddNewPoint((double)start.Ticks, ts[Channel].Value);
				_last_good_sample = ts[Channel].Value;
				start = start.AddSeconds(SensorInfo.StorePeriod);
				
				// When a real segment has just been started after a missing segment, the gap is
				// now bounded on both sides and can be interpolated.
				if (Segments.Count > 1 && seg.AllPointCount == 1)
				{
					if (Segments[Segments.Count - 2].MissingSamples)
						FixupMissingSegment(Segments.Count - 2);
				}
			}
			else if (items[i].GetType() == typeof(TViewMissingSample))
			{
				TViewMissingSample tms = (TViewMissingSample)items[i];
				CurveSegment seg;
				if (Segments.Count == 0)
					seg = AddSegment(true, start.Ticks, _last_good_sample);
				else if (Segments[Segments.Count - 1].MissingSamples == false)
					seg = AddSegment(true, start.Ticks, _last_good_sample);
				else
					seg = Segments[Segments.Count - 1];

				int ec = tms.ErrorCode;
				// Missing samples repeat the last good value until interpolation replaces it.
				seg.AddNewPoint((double)start.Ticks, _last_good_sample);
				start = start.AddSeconds(SensorInfo.StorePeriod);
			}
			else if (items[i].GetType() == typeof(TViewSensorChange))
				AddLabel(start.Ticks, "new sensor");
			else if (items[i].GetType() == typeof(TViewChecksum) ||
					items[i].GetType() == typeof(TViewChecksumMismatch) ||
					items[i].GetType() == typeof(TViewEndOfBlock) ||
					items[i].GetType() == typeof(TViewStartOfBlock) ||
					items[i].GetType() == typeof(TViewGarbageByte))
			{
			}
			else
				throw new NotImplementedException("Unknown download type");
		}
		// End is left one period after the last sample or missing sample, ready for the next
		// download to compare against.
		End = start;
		if (Segments.Count > 0)
			Segments[Segments.Count - 1].PushNewPoints(Chart);
		if (Chart != null)
			Chart.Redraw(true);
	}

	/// <summary>
	/// Drops the oldest length time steps, removing whole segments where the count covers them and
	/// trimming the rest. Start moves forward to match, and labels before the new Start are
	/// deleted.
	/// </summary>
	public void RemoveFirst(int length)
	{
		DateTime prev_start = Start;

		while (length > 0)
		{
			if (Segments.Count == 0)
				throw new Exception("There's aren't enough points in the curve to remove.");
			int s_length = length;
			int s_point_count = Segments[0].AllPointCount;
			// The overlap point is shared with the next segment and is not counted here. For
			// example, real 5 points followed by missing points count as 4 steps, and length 6
			// drops that segment and then trims 2 from the next.
			if (Segments.Count > 1 && Segments[0].MissingSamples != Segments[1].MissingSamples)
				s_point_count--;
			if (s_length >= s_point_count)
			{
				s_length = s_point_count;
				try
				{
					_segment_table.Remove(Segments[0].Line);
					// The indices are shifted down through the shared Integer objects. Only their
					// values change, so the table itself is not modified while its keys are
					// enumerated.
					foreach (object key in _segment_table.Keys)
					{
						((Integer)_segment_table[key]).Value -= 1;
					}
				}
				catch (Exception e)
				{
					Debug.log(e.Message  + Environment.NewLine + e.StackTrace);
				}
				Segments[0].RemoveFromChart(Chart);
				Segments.RemoveAt(0);
			}
			else
			{
				Segments[0].RemoveFirst(Chart, s_length);
			}
			// The start time advances by one store period per removed step.
			Start = Start.AddSeconds(SensorInfo.StorePeriod * s_length);
			length -= s_length;
		}
		// The index never grows, so this always examines the current first label and stops at the
		// first one at or after the new Start.
		for (int i = 0; i < Labels.Count; i--, i++)
		{
			if (Labels[i].X >= Start.Ticks)
				break;
			try
			{
				_label_table.Remove(Labels[i].Line);
				foreach (object key in _label_table.Keys)
				{
					// Labels after the removed one move down by one position, so their stored
					// indices follow.
					if (((Integer)_label_table[key]).Value >= i)
						((Integer)_label_table[key]).Value -= 1;
				}
			}
			catch (Exception e)
			{
				Debug.log(e.Message + Environment.NewLine + e.StackTrace);
			}
			Labels[i].RemoveFromChart(Chart);
			Labels.RemoveAt(i);
		}
		if (Chart != null)
			Chart.Redraw(true);
	}
	/// <summary>
	/// Setting the colour recolours the lines of real segments already drawn and redraws the chart.
	/// </summary>
	public Color ActiveColor
	{
		get { return _active_color; }
		set
		{
			_active_color = value;
			for (int i = 0; i < Segments.Count; i++)
			{
				if (Segments[i].MissingSamples == false)
					if (Segments[i].Line != null)
						Segments[i].Line.Color = _active_color;
			}
			if (Chart != null)
				Chart.Redraw(false);
		}
	}
	/// <summary>
	/// Setting the colour recolours the lines of missing-sample segments already drawn; drawn
	/// labels keep their colour.
	/// </summary>
	public Color MissingColor
	{
		get { return _missing_color; }
		set
		{
			_missing_color = value;
			for (int i = 0; i < Segments.Count; i++)
			{
				if (Segments[i].MissingSamples == true)
					if (Segments[i].Line != null)
						Segments[i].Line.Color = _missing_color;
			}
			if (Chart != null)
				Chart.Redraw(false);
		}
	}
	public int DeviceDataID
	{
		get { return _device_data_id; }
		set { _device_data_id = value; }
	}
	public string Name
	{
		get { return _name; }
		set { _name = value; }
	}
	public int Port
	{
		get { return _port; }
		private set { _port = value; }
	}
	public int Channel
	{
		get { return _channel; }
		private set { _channel = value; }
	}
	public bool IsY2Axis
	{
		get { return _IsY2Axis; }
		set { _IsY2Axis = value; }
	}
	public int YAxisIndex
	{
		get { return _YAxisIndex; }
		set {_YAxisIndex = value;}
	}
	/// <summary>
	/// Running value used as the Y of missing points and of inserted filler points.
	/// </summary>
	private double _last_good_sample;
	bool _building;

	/// <summary>
	/// Cleared when an XML load completes; the download constructor leaves it set.
	/// </summary>
	public bool Building
	{
		get { return _building; }
		set { _building = value; }
	}

	/// <summary>
	/// Mutable integer box, so lookup-table entries can be renumbered in place without replacing
	/// the keys.
	/// </summary>
	private class Integer
	{
		private int _value;
		public Integer(int i)
		{
			Value = i;
		}
		public int Value
		{
			get { return _value; }
			set { _value = value; }
		}
	}
}
}
