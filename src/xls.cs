/*
 * Exports chart samples to an Excel workbook, one worksheet per curve set, through the static
 * write entry point. That entry point builds an instance, and the instance write walks every
 * device, port and curve set in the chart, calling write_sheet for each one. write_sheet writes a
 * header block, then one row per sample or missing sample, with the timestamp in column 0. Alarm,
 * test and sensor-change events are counted in trailing columns of the most recent row. The
 * instance fields time, sheet, curve_set and header_lines hold the state of the sheet being
 * written and are reset at the start of each write_sheet call.
 */
using System;
using System.IO;
using NPOI.POIFS.FileSystem;
using NPOI.HSSF.UserModel;
using NPOI.HPSF;
using NPOI.HSSF.Util;
using System.Security.Cryptography;
using NPOI.SS.UserModel;

namespace TView {
	/// <summary>
	/// This class handles exporting sample to XLS format.  This format is used to that the
	/// values can be imported into Microsoft Excel.
	/// </summary>
	public class xls {
		private const bool WRITE_FAHRENHEIGHT = true;

		private NPOI.HSSF.UserModel.HSSFWorkbook hssfworkbook;
		private NPOI.SS.UserModel.ICellStyle dateTimeCellStyle;
		private NPOI.SS.UserModel.ICellStyle dataCellStyle;
		private NPOI.SS.UserModel.ICellStyle temperatureCellStyle;

		#region Data members
		private ChartData chart;
		private String filename;
		/// <summary>
		/// Timestamp for the next new data row; it starts at curve_set.Start and advances one
		/// StorePeriod each time a row gets its column 0 cell.
		/// </summary>
		private DateTime time;
		private NPOI.SS.UserModel.ISheet sheet;
		private ChartDataCurveSetEnumerator curve_set;
		private string tv_name;
		private string sensor_name;
		/// <summary>
		/// Count of rows above the data; events seen before any data row exist go to the first row
		/// below them.
		/// </summary>
		private int header_lines;
		#endregion

		/// <summary>
		/// Builds one workbook and three shared styles: date/time, plain right-aligned, and
		/// right-aligned with two decimals for temperatures.
		/// </summary>
		private xls(ChartData chart, string filename) {
			this.header_lines = 0;
			this.chart = chart;
			this.filename = filename;

			this.hssfworkbook = new NPOI.HSSF.UserModel.HSSFWorkbook ();
			this.dateTimeCellStyle = this.hssfworkbook.CreateCellStyle();
			this.dateTimeCellStyle.DataFormat = this.hssfworkbook.CreateDataFormat().GetFormat("yyyy/mm/dd hh:mm:ss;@");
			this.dateTimeCellStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Right;
			this.dataCellStyle = this.hssfworkbook.CreateCellStyle();
			this.dataCellStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Right;

			this.temperatureCellStyle = this.hssfworkbook.CreateCellStyle();
			this.temperatureCellStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Right;
			this.temperatureCellStyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0.00");
		}
		#region helpers
		private NPOI.SS.UserModel.IRow get_row(int row_index) {
			NPOI.SS.UserModel.IRow row = sheet.GetRow(row_index);
			if (null == row)
				return sheet.CreateRow(row_index);

			return row;
		}

		/// <summary>
		/// Only a row whose column 0 is still empty gets a timestamp and advances time, so repeated
		/// lookups of the same row never skip a period.
		/// </summary>
		private NPOI.SS.UserModel.IRow get_timestamped_row(int row_index) {
			NPOI.SS.UserModel.IRow row = this.get_row(row_index);
			NPOI.SS.UserModel.ICell c = row.GetCell(0);
			if (null == c) {
				c = row.CreateCell(0);
				c.SetCellValue(this.time);
				c.CellStyle = this.dateTimeCellStyle;
				this.time = this.time.AddSeconds(this.curve_set.StorePeriod);
			}
			return row;
		}

		/// <summary>
		/// Picks the first data row while only header rows exist, otherwise the current last row.
		/// With 5 header rows (indices 0 to 4), LastRowNum is 4, so row 5 is returned.
		/// </summary>
		private NPOI.SS.UserModel.IRow get_timestamped_row() {
			if (this.sheet.LastRowNum < this.header_lines)
				return this.get_timestamped_row(this.sheet.LastRowNum + 1);
			else
				return this.get_timestamped_row(this.sheet.LastRowNum);
		}

		private NPOI.SS.UserModel.ICell get_cell(int row_index, int column_index) {
			NPOI.SS.UserModel.IRow row = this.get_row(row_index);
			NPOI.SS.UserModel.ICell cell = row.GetCell(column_index);
			if (null == cell)
				cell = row.CreateCell(column_index);

			return cell;
		}

		private NPOI.SS.UserModel.ICell get_timestamped_cell(int row_index, int column_index) {
			NPOI.SS.UserModel.IRow row = this.get_timestamped_row(row_index);
			NPOI.SS.UserModel.ICell cell = row.GetCell(column_index);
			if (null == cell)
				cell = row.CreateCell(column_index);

			return cell;
		}

		private NPOI.SS.UserModel.ICell get_timestamped_cell(int column_index) {
			NPOI.SS.UserModel.IRow row = this.get_timestamped_row();
			NPOI.SS.UserModel.ICell cell = row.GetCell(column_index);
			if (null == cell)
				cell = row.CreateCell(column_index);

			return cell;
		}

		/// <summary>
		/// num_data_cells is the count of value columns after Date/Time, with temperatures counting
		/// twice. For one temperature and one humidity curve it is 3, so values fill columns 1 to 3
		/// and Alarm Start lands in column 4.
		/// </summary>
		private int get_column_index(TViewItem item, int num_data_cells) {
			if (item.GetType() == typeof(TViewSample))
				return 1;
			else if (item.GetType() == typeof(TViewMissingSample))
				return 1;
			else if (item.GetType() == typeof(TViewAlarmStart)) 
				return num_data_cells + 1;
			else if (item.GetType() == typeof(TViewAlarmEnd)) 
				return num_data_cells + 2;
			else if (item.GetType() == typeof(TViewTestStart)) 
				return num_data_cells + 3;
			else if (item.GetType() == typeof(TViewTestEnd)) 
				return num_data_cells + 4;
			else if (item.GetType() == typeof(TViewSensorChange)) 
				return num_data_cells + 5;
			else
				throw new Exception("Unknown item in sensor " + item.GetType().ToString() + ".  Please tell ELVORA about this problem.");
		}

		/// <summary>
		/// Adds one to the event count in the given column of the latest row, so several events of
		/// one kind between samples add up in a single cell.
		/// </summary>
		private void add_asynchronous(int column) {
			NPOI.SS.UserModel.ICell cell = this.get_timestamped_cell(column);
			cell.SetCellValue(cell.NumericCellValue + 1);
			cell.CellStyle = this.dataCellStyle;
		}
		#endregion
		#region Write curve parameters
		private System.Collections.Generic.List<string> write_sheet(ChartDataCurveSetEnumerator curve_set) {
			System.Collections.Generic.List<string> warnings = new System.Collections.Generic.List<string>();
			this.curve_set = curve_set;
			this.time = curve_set.Start;

			// Sheet names must be unique in the workbook, so a clash gets a numeric suffix. If the
			// plain name exists, "_0", "_1" and so on are tried until a free name is found.
			string sql_data = this.tv_name + " " + this.sensor_name;
			if (null != this.hssfworkbook.GetSheet(sql_data)) {
				int num = 0;
				while (null != this.hssfworkbook.GetSheet(sql_data + "_" + num.ToString()))
					++num;
				sql_data = sql_data + "_" + num.ToString();
			}
			this.sheet = hssfworkbook.CreateSheet(sql_data);

			this.header_lines = 0;
			// Each header_lines++ claims the next header row, so after the column titles are
			// written the count is 5.
			get_cell(this.header_lines++, 0).SetCellValue(this.tv_name + " " + this.sensor_name);

			string name, id;
			UserInfo.Instance.GetUserInfo(out name, out id);
			if ("" != name)
				get_cell(this.header_lines++, 0).SetCellValue("User: " + name);
			else
				get_cell(this.header_lines++, 0).SetCellValue("Unspecified User");

			Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			get_cell(this.header_lines++, 0).SetCellValue("TView version: " + string.Format("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Revision, v.Build));
			get_cell(this.header_lines++, 0).SetCellValue("");

			//write headers
			NPOI.SS.UserModel.ICellStyle[] styles = new NPOI.SS.UserModel.ICellStyle[2 * curve_set.NumCurves];

			get_cell(this.header_lines, 0).SetCellValue("Date/Time");
			get_cell(this.header_lines, 0).CellStyle = this.dataCellStyle;

			int j = 0;
			// j counts value columns and runs ahead of i by one for each temperature curve,
			// because that curve takes a second column.
			for(int i=0;i<curve_set.NumCurves;i++, j++) {
				styles[j] = this.dataCellStyle;
				string type;
				switch(curve_set.CurveType(i)) {
					case DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE : 
						type = "° Celsius";
						styles[j] = this.temperatureCellStyle;
						break;
					case DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY : 
						type = "% RH";
						break;
					case DeviceChannelType.DEVICE_CHANNEL_TYPE_NONE : 
						type = "Unitless";
						break;
					case DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN :
					default :
						type = "Unknown";
						break;
				}
				get_cell(this.header_lines, j + 1).SetCellValue(type);
				get_cell(this.header_lines, j + 1).CellStyle = this.dataCellStyle;
				// kind of a hack to do this here -- but I'm converting to and from a real variable type, input to graph
				// and cannot change it's curve settings: the data is good though
				if(curve_set.CurveType(i) == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE) {
					j++;
					get_cell(this.header_lines, j + 1).SetCellValue("° Fahrenheit");
					get_cell(this.header_lines, j + 1).CellStyle = this.dataCellStyle;
					styles[j] = this.temperatureCellStyle;
				}
			}
			get_cell(this.header_lines, j + 1).SetCellValue("Alarm Start");
			get_cell(this.header_lines, j + 1).CellStyle = this.dataCellStyle;
			get_cell(this.header_lines, j + 2).SetCellValue("Alarm End");
			get_cell(this.header_lines, j + 2).CellStyle = this.dataCellStyle;
			get_cell(this.header_lines, j + 3).SetCellValue("Test Start");
			get_cell(this.header_lines, j + 3).CellStyle = this.dataCellStyle;
			get_cell(this.header_lines, j + 4).SetCellValue("Test End");
			get_cell(this.header_lines, j + 4).CellStyle = this.dataCellStyle;
			get_cell(this.header_lines, j + 5).SetCellValue("Sensor Change");
			get_cell(this.header_lines, j + 5).CellStyle = this.dataCellStyle;

			++this.header_lines;

			// The row cap is checked against samples plus header rows. With 70000 points and 5
			// header rows, 4470 leading samples are dropped.
			int num_ignored = 0;
			if (curve_set.NumPoints + this.header_lines > 65535) {
				num_ignored = curve_set.NumPoints + this.header_lines - 65535;
				// Skipping the dropped samples' periods keeps each written row's timestamp matched
				// to its sample.
				this.time = this.time.AddSeconds(num_ignored * curve_set.StorePeriod);
				warnings.Add("Warning: XLS only supports " + 65535.ToString() + " rows, but " + (curve_set.NumPoints + this.header_lines).ToString() + " rows would be needed to save worksheet " + this.tv_name + " " + sensor_name + ".  Saving last " + (curve_set.NumPoints - num_ignored).ToString() +  " samples only");
			}

			int k = 0;
			// k counts only samples and missing samples, so events that fall before the first kept
			// sample are skipped as well.
			foreach(TViewItem item in curve_set) {
				if (item.GetType() == typeof(TViewSample) || item.GetType() == typeof(TViewMissingSample))
					k++;
				if (k <= num_ignored)
					continue;
				if(item.GetType() == typeof(TViewSample)) {
					TViewSample tview_sample = (TViewSample) item;
					// Each sample starts a fresh row below the last one; that first value cell
					// gets the row its timestamp.
					int row = this.sheet.LastRowNum + 1;
					int curve = 0;
					int i = 0;

					// Values map to columns in order. curve walks the curve types in parallel, so
					// a temperature value is followed by its Fahrenheit copy, for example 25
					// becomes 77.
					foreach(TViewValue val in tview_sample) {
						NPOI.SS.UserModel.ICell cell = this.get_timestamped_cell(row, this.get_column_index(item, j) + i);
						cell.SetCellValue(val.Value);
						cell.CellStyle = styles[i++];
						if(curve_set.CurveType(curve++) == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE) {
							cell = this.get_timestamped_cell(row, this.get_column_index(item, j) + i);
							cell.SetCellValue(val.Value * 1.8 + 32);
							cell.CellStyle = styles[i++];
						}
					}
				}
				else if (item.GetType() == typeof(TViewMissingSample)) {
					// A missing sample writes only a timestamp row, leaving its value cells blank
					// so later rows keep correct times.
					int row = this.sheet.LastRowNum + 1;
					this.get_timestamped_row(row);
				}
				else {
					if (k > num_ignored)
						this.add_asynchronous(this.get_column_index(item, j));
				}
			}
			// Column 0 gets a fixed width for the timestamps; the rest are sized to their content,
			// up to the last cell of the column title row.
			this.sheet.SetColumnWidth(0, 5000);
			for(int column = 1; column <= this.get_row(this.header_lines - 1).LastCellNum; ++column)
				this.sheet.AutoSizeColumn(column);
			return warnings;
		}
		#endregion
		#region Write XLS file
		private System.Collections.Generic.List<string> write() {
			System.Collections.Generic.List<string> warnings = new System.Collections.Generic.List<string>();
			NPOI.HPSF.DocumentSummaryInformation dsi = NPOI.HPSF.PropertySetFactory.CreateDocumentSummaryInformation();
			dsi.Company = "TView XLS Export";
			this.hssfworkbook.DocumentSummaryInformation = dsi;
			NPOI.HPSF.SummaryInformation si = NPOI.HPSF.PropertySetFactory.CreateSummaryInformation();
			si.Subject = chart.Title;
			this.hssfworkbook.SummaryInformation = si;

			// With no curves, an empty sheet is added so the workbook still has at least one sheet
			// to write.
			if (chart.CurveCount == 0)
				this.hssfworkbook.CreateSheet("Sheet 1");

			string t;
			foreach (ChartDataSensorEnumerator tvs in chart.TVs) {
				// The database name is used when it is not empty, otherwise "TV " plus the id.
				t = DeviceDatabase.Instance.DeviceName(tvs.TVID);
				this.tv_name = "TV " + tvs.TVID.ToString();
				if (t != "")
					this.tv_name = DeviceDatabase.Instance.DeviceName(tvs.TVID);
				foreach (ChartDataCurveEnumerator port in tvs) {
					// Ports are shown counting from 1, so port 0 is named Port 1.
					this.sensor_name = " Port " + (port.Port + 1).ToString();
					foreach (ChartDataCurveSetEnumerator curve in port) {
						// Every curve set becomes its own sheet, and the row-limit warnings from
						// all sheets are gathered into one list.
						warnings.AddRange(this.write_sheet(curve));
					}
				}
			}
			// FileMode.Create overwrites any file that already exists at this path.
			FileStream fs = new FileStream(this.filename, FileMode.Create);
			this.hssfworkbook.Write(fs);
			fs.Close();
			return warnings;
		}
		#endregion
		#region Public interface
		/// <summary>
		/// Write the XLS file.
		/// </summary>
		/// <param name="chart">The chart object holding the samples.  This may be seen on the GUI to be
		/// viewed, exported to text, or exported to XLS.</param>
		/// <param name="filename">The name of the file to write</param>
		public static System.Collections.Generic.List<string> write(ChartData chart, string filename) {
			// A new instance per call gives each export its own workbook and styles. The returned
			// list holds the row-limit warnings and is empty when no sheet was truncated.
			xls xls_export = new xls(chart, filename);
			return xls_export.write();
		}
		#endregion
	}
}
