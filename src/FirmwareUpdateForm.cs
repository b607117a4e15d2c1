using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace TView
{
	/// <summary>
	/// pop-up that processes firmware update by invoking external console application
	/// </summary>
	public class FirmwareUpdateForm : Form
	{
		#region class instance variables
		/// <summary>
		/// true when update is cancelled
		/// </summary>
		private bool				update_cancel;

		/// <summary>
		/// firmware updater object
		/// </summary>
		private FirmwareUpdater		_firmware_updater;

		/// <summary>
		/// thread for updating firmware, so we can do a time-out join right from FirmareUpdateForm_FormClosed
		/// </summary>
		private Thread				_thread;

		/// <summary>
		/// device link handle
		/// </summary>
		private DeviceLinkHandle	_device_link_handle;
		#endregion

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button cancelButton;

		/// <summary>
		/// required designer variable
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// firmware update pop-up constructor
		/// </summary>
		public FirmwareUpdateForm()
		{
			update_cancel		= false;
			_firmware_updater	= null;
			_thread				= null;
			_device_link_handle	= null;
			InitializeComponent();
			this.FormClosed += FirmwareUpdateForm_FormClosed;
			this.UpdateCancel	= false;
		}

		#region DeviceList GUI management
		/// <summary>
		/// delegate for cross-thread closure of this form
		/// </summary>
		delegate void SafeCloseDelegate();

		/// <summary>
		/// cross-thread close function for Asks dialog generation
		/// </summary>
		void SafeClose()
		{
			// The updater and reboot callbacks arrive off the UI thread, so Close is marshalled
			// with BeginInvoke; BeginInvoke does not wait, so the calling thread is never blocked
			// on the UI.
			if ( this.InvokeRequired == true )
			{
				SafeCloseDelegate d =
					new SafeCloseDelegate( SafeClose );
				this.BeginInvoke( d );
			}
			else
				this.Close();
		}
		#endregion

		/// <summary>
		/// on first load
		/// 1. issue reboot command
		/// 2. upon reboot complete, start firmware update
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void FirmwareUpdateForm_Load( object sender, EventArgs e )
		{
			OpenFileDialog	ofd	= new OpenFileDialog();
			ofd.Filter			= "Firmware files (*.hex)|*.hex|All files (*.*)|*.*";
			ofd.RestoreDirectory	= true;
			ofd.InitialDirectory	= Environment.GetFolderPath( Environment.SpecialFolder.Personal );
			if ( ofd.ShowDialog() != DialogResult.OK )
			{
				SafeClose();
				return;
			}
			String firmware_filename= ofd.FileName;

			// get serial number and device type from firmware file
			String sn				= SniffFileForSerialNumber( firmware_filename );
			if ( sn == null )
			{
				Debug.log( "No serial number found in file " + firmware_filename );
				MessageQueue.AddMessage(
					new Message(
						null,
						firmware_filename + " is not a valid firmware file (missing serial number.",
						"Unable to open firmware file", MessageBoxButtons.OK, MessageBoxIcon.Error ) );
				SafeClose();
				return;
			}
			try
			{
				// The hex serial is converted to its decimal string here because device lookup
				// matches the decimal form; a value above 0xFFFFFFFF or with non-hex digits throws
				// and is reported below.
				_device_link_handle = GetDeviceLinkHandle( DeviceType.TV2a, Convert.ToUInt32( sn, 16 ).ToString() );
			}
			catch ( Exception ex )
			{
				Debug.log( "Error finding device, serial number " + sn + ": " + ex.Message + Environment.NewLine + ex.StackTrace );
				MessageQueue.AddMessage(
					new Message(
						null,
						"Error: " + ex.Message,
						"Error finding device", MessageBoxButtons.OK, MessageBoxIcon.Error ) );
				SafeClose();
				return;
			}

			bool usb_port				= false;
			// Lists attached devices by USB vendor ID 0x04d8; the port the device link uses must
			// appear in this list, otherwise the link is a serial port that is not USB.
			List<SerialPortDeviceInfo> l= SerialPortSearch.FindDevice( 0x04d8, 10 );
			// Port names are compared case-insensitively, so COM3 and com3 count as the same port.
			String found_address		= _device_link_handle.DeviceLink.DevicePort.Address.ToLower();
			foreach ( SerialPortDeviceInfo si in l )
				if ( si.DeviceID.ToLower().CompareTo( found_address ) == 0 )
				{
					usb_port = true;
					break;
				}
			if ( usb_port == false )
			{
				Debug.log( "TV2a device " + sn + " is connected to " + found_address.ToUpper() + " but that's not a USB connection." );
				MessageQueue.AddMessage(
					new Message(
						null,
						"The device " + _device_link_handle.DeviceData.Type + " is connected to this PC on serial port " + found_address +
						", but that is not a direct USB connection." +
						Environment.NewLine + "Please connect the device to this PC via USB and try again." +
						Environment.NewLine + "Contact ELVORA for assistance if this problem persists.",
						"Device not connected through USB", MessageBoxButtons.OK, MessageBoxIcon.Error ) );
				SafeClose();
			}
			else
			{
				// TV1 devices cannot be rebooted by command, so the user must put them into update
				// mode by hand before the updater starts.
				if ( _device_link_handle.DeviceData.Type == TView.DeviceType.TV1 )
				{
					DialogResult dr	= MessageBox.Show( "On your ThermaViewer device, open the system menu, then select 'Update firmware'.  Once confirmed, the screen will go blank and the LEDs will flash." + Environment.NewLine + "Hit OK when this is done.", "User action required.", MessageBoxButtons.OKCancel, MessageBoxIcon.Information );
					if ( dr == DialogResult.Cancel )
					{
						// user canceled firmware update
						SafeClose();
						return;
					}
				}

				// The updater executable is looked up in these folders, covering an installed copy
				// next to the application and build output folders relative to it.
				_firmware_updater			= new FirmwareUpdater( firmware_filename, "TV2FirmwareUpdate.exe", new String[] { ".", AppDomain.CurrentDomain.BaseDirectory, "..\\TV2FirmwareUpdateExecutable\\Debug", "..\\..\\TV2FirmwareUpdateExecutable\\Debug", "..\\TV2FirmwareUpdateExecutable\\Release", "..\\..\\TV2FirmwareUpdateExecutable\\Release" } );
				// The form starts fully transparent, set by InitializeComponent, and becomes
				// visible only once an update is about to run.
				this.Opacity				= 1.0;	// in case debugging we want to see the console

				// reboot the device before updating it
				if ( _device_link_handle.DeviceData.Type != TView.DeviceType.TV1 )
				{
					try
					{
						TViewDownloadAction rebootAction= new TViewDownloadAction( _device_link_handle.DeviceData.ID, null );
						rebootAction.RebootToBootloader	= true;
						// reboot_complete runs when the reboot finishes, with a non-null exception
						// on failure; it may arrive on another thread, which is why closing goes
						// through SafeClose.
						rebootAction.BeginExecute( reboot_complete );
					}
					catch ( Exception ex )
					{
						Debug.log( "Reboot command failed to TV " + _device_link_handle.DeviceData.Type + " serial number " + _device_link_handle.DeviceData.SerialNumber + ":" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace );
						MessageQueue.AddMessage(
							new Message(
								null,
								"Error occurred while trying to run firmware update:   Unable to reboot device..",
								"Error updating firmware", MessageBoxButtons.OK, MessageBoxIcon.Error ) );
						SafeClose();
					}
				}
				else
				{
					// TV1 is already in update mode by user action, so the updater starts at once
					// without waiting for a reboot.
					reboot_complete( null, null );
				}
			}
		}

		/// <summary>
		/// check firmware file for serial number, to match device
		/// </summary>
		/// <param name="filename"></param>
		/// <returns>string of serial number</returns>
		private String SniffFileForSerialNumber( String filename )
		{
			StreamReader sr;

			// wrap everything in exception handler
			try
			{
				// open firmware file
				sr					= new StreamReader( filename );
			}
			catch ( Exception ) { return null; }
			try
			{
				String line;
				// ReadLine returns null at end of file, so Trim throws there and the outer catch
				// returns null; a file with no serial number record therefore ends in that catch,
				// not in the null test.
				while ( ( line = sr.ReadLine().Trim() ) != null )
				{
					// all lines must have a leading colon
					if ( line.Length > 0 && line[0] == ':' )
					{
						line			= line.Substring( 1 );
						// try block because many files are not formatted properly
						try
						{
							// Intel HEX record layout after the colon: two hex digits of byte
							// count, four of address, two of record type, then count bytes of data
							// and one checksum byte.
							Int32 length		= Convert.ToInt32( line.Substring( 0, 2 ), 16 );
							Int32 address		= Convert.ToInt32( line.Substring( 2, 4 ), 16 );
							Int32 record_type	= Convert.ToInt32( line.Substring( 6, 2 ), 16 );
							String data			= line.Substring( 8, length * 2 );
							Int32 parsed_sum	= Convert.ToInt32( line.Substring( 8 + length * 2, 2 ), 16 );
							Int32 computed_sum	= 0;
							// The sum covers count, both address bytes, type and every data byte,
							// which is length + 4 bytes; for length 4 that is 8 bytes read as 16
							// hex digits.
							for ( int a = 0; a < length + 4; a++ )
								computed_sum	+= Convert.ToInt32( line.Substring( a * 2, 2 ), 16 );
							// Two's complement of the low byte; a record whose bytes sum to 0x1C6
							// needs checksum 0x3A, so the bytes plus the checksum total zero
							// modulo 256.
							computed_sum		= ( ~computed_sum + 1 ) & 0xff;
							if ( parsed_sum != computed_sum )
								throw new Exception( "Checksum mismatch: " + line + " (expected " + String.Format( "{0:X}", computed_sum ) );
							// Only a type 0x80 record at address 0x0000 holds the serial number;
							// the data is returned as raw hex text, and the caller converts it
							// with Convert.ToUInt32 base 16.
							if ( record_type == 0x80 && address == 0x0000 )
							{
								// this record contains the serial number
								return data;
							}
						}
						catch {}
					}
				}
			}
			catch ( Exception )
			{
				return null;
			}
			finally
			{
				// Runs on every exit path, including the early return of the serial number, so the
				// file is never left open.
				sr.Close();
			}
			return null;
		}

		/// <summary>
		/// support method for getting a device link by serial number
		/// </summary>
		/// <param name="serial_number"></param>
		/// <returns></returns>
		private DeviceLinkHandle GetDeviceLinkHandle( DeviceType device_type, String serial_number )
		{
			DeviceInfo di	= new DeviceInfo();
			di.DeviceType	= device_type;
			// Round-trips through UInt32 so a string with leading zeros or surrounding whitespace
			// becomes the same canonical decimal text the database stores.
			di.SerialNumber	= Convert.ToUInt32( serial_number ).ToString();
			DeviceData dd	= DeviceDatabase.Instance.Get( di, false );
			if ( dd == null )
				throw new Exception( "This firmware update is not formatted for any known device." );
			DeviceLinkHandle device_link_handle	= DeviceLinkDatabase.Instance.Get( dd.ID );
			if ( device_link_handle == null )
				throw new Exception( "Device \"" + dd.Name + "\", serial number " + di.SerialNumber + ", is not connected to your PC.  Please connect it to a USB port." );
			try
			{
				// Any failure reading the port, such as a null link or port, lands in the catch
				// below and is reported as the device not being connected.
				if ( device_link_handle.DeviceLink.DevicePort.Connection != DevicePort.ConnectionType.Serial )
					throw new Exception( "Device \"" + dd.Name + "\", serial number " + di.SerialNumber + ", is not connected to your PC on a USB port.  Please connect it to a USB port to do a firmware update." );
			}
			catch
			{
				throw new Exception( "Device \"" + dd.Name + "\", serial number " + di.SerialNumber + ", is not connected to your PC.  Please connect it to a USB port." );
			}
			return device_link_handle;
		}


		/// <summary>
		/// reboot complete so request was made for upload
		/// </summary>
		/// <param name="action"> </param>
		/// <param name="e"></param>
		private void reboot_complete( TViewDownloadAction action, Exception e )
		{
			if ( e != null )
			{
				Debug.log( "Reboot command failed to TV " + _device_link_handle.DeviceData.Type + " serial number " + _device_link_handle.DeviceData.SerialNumber + ":" + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace );
				MessageQueue.AddMessage(
					new Message(
						null,
						"Failure occurred while trying to reboot the device for firmware update." +
						Environment.NewLine + "Please ensure your device is connected to your PC over USB." +
						Environment.NewLine + "If this problem persists, please contact ELVORA for assistance.",
						"Unable to update firmware.", MessageBoxButtons.OK, MessageBoxIcon.Error ) );
				SafeClose();
				return;
			}
			try
			{
				// Exited must be subscribed before the thread starts, or an updater that exits at
				// once would never close this form.
				_firmware_updater.Exited += _firmware_updater_Exited;
				_thread					= new Thread( _firmware_updater.Run );
				_thread.Start();
			}
			catch ( Exception ex )
			{
				Debug.log( "Update thread for " + _device_link_handle.DeviceData.Type + " serial number " + _device_link_handle.DeviceData.SerialNumber + "failed to start:" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace );
				MessageQueue.AddMessage(
					new Message(
						null,
						"Failure occurred while trying to update the device." +
						Environment.NewLine + "Please ensure your device is connected to your PC over USB." +
						Environment.NewLine + "If this problem persists, please contact ELVORA for assistance.",
						"Unable to update firmware.", MessageBoxButtons.OK, MessageBoxIcon.Error ) );
				SafeClose();
			}
		}

		/// <summary>
		/// on closing this form, abort the firmware updater if it was cancelled
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void FirmwareUpdateForm_FormClosed( object sender, FormClosedEventArgs e )
		{
			// The external updater is killed only after the user confirmed cancelling; any other
			// close leaves a running update alone.
			if ( UpdateCancel && _firmware_updater != null )
			{
				try
				{
					_firmware_updater.Kill();
				}
				catch ( Exception ex ) { Debug.log( "Caught exception while killing firmware updater: " + ex.Message + Environment.NewLine + ex.StackTrace ); }
			}
		}

		/// <summary>
		/// on cancel button click, close this form and abort the firmware update
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void cancelButton_Click( object sender, EventArgs e )
		{
			// Closing happens in CompleteCallback for either answer; only Yes marks the update as
			// cancelled, and only then is the updater killed on close.
			MessageQueue.AddMessage(
				new Message(
					CompleteCallback,
					"Canceling firmware updates may damage your device!  Are you sure?",
					"Are you sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning ) );
		}

		/// <summary>
		/// Message complete callback, to set update_cancel true if needed
		/// </summary>
		/// <param name="sender"></param>
		private void CompleteCallback( Message sender )
		{
			if ( sender.Result == DialogResult.Yes )
				update_cancel		= true;
			SafeClose();
		}

		/// <summary>
		/// cancel firmware update and close form
		/// </summary>
		public bool UpdateCancel
		{
			get { return update_cancel; }
			private set { update_cancel = value; }
		}

		/// <summary>
		/// delegate for _firmware_updater_Exited
		/// </summary>
		/// <param name="sender"></param>
		delegate void FirwareUpdaterExitedDelegate( FirmwareUpdater sender );

		/// <summary>
		/// fires when the firmware updater exits
		/// </summary>
		/// <param name="sender"></param>
		private void _firmware_updater_Exited( FirmwareUpdater sender )
		{
			// release the updater thread and object as soon as the external updater exits
			try
			{
				// Bounded wait so the UI is not held if the updater thread does not finish; Abort
				// is attempted only when Join itself throws.
				_thread.Join( 1000 );
			}
			catch
			{
				try
				{
					_thread.Abort();
				}
				catch {}
			}
			_thread					= null;
			try
			{
				_firmware_updater.Exited -= _firmware_updater_Exited;	// probably already done by the issuer of this event call, but just in case we're explicit
			}
			catch {}
			_firmware_updater		= null;

			SafeClose();
		}

		/// <summary>
		/// cleanup any resources being used
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// InitializeComponent
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
			this.label1.Location = new System.Drawing.Point( 12, 9 );
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(214, 20);
			this.label1.TabIndex = 0;
			this.label1.Text = "Firmware Update in Progress";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
			this.label2.Location = new System.Drawing.Point( 27, 39 );
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(183, 20);
			this.label2.TabIndex = 1;
			this.label2.Text = "Do not unplug device!";
			// 
			// cancelButton
			// 
			this.cancelButton.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
			this.cancelButton.Location = new System.Drawing.Point( 75, 72 );
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(89, 32);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// FirmwareUpdateForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.ClientSize = new System.Drawing.Size(236, 116);
			this.ControlBox = false;
			this.Controls.Add( this.cancelButton );
			this.Controls.Add( this.label2 );
			this.Controls.Add( this.label1 );
			this.Name = "FirmwareUpdateForm";
			this.Opacity = 0;
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "Firmware Update";
			this.Load += new System.EventHandler(this.FirmwareUpdateForm_Load);
			this.ResumeLayout( false );
			this.PerformLayout();

		}
	}
}
