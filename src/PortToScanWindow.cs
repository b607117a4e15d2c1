/*
 * Shows one dialog for choosing which serial ports and network addresses get scanned, and converts
 * in both directions between that choice and DevicePortRangesToScanDatabase. When the form is
 * built, the list is filled with this machine's COMn ports. Ports outside every stored serial
 * range stay highlighted, and each stored IP range's start address becomes a line of text. OK
 * clears the database and refills it with the unhighlighted stretches of COM1 to COM255 plus each
 * typed address token; Cancel only closes. Creating, closing and the OK rebuild all take the same
 * static lock.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Ports;

namespace TView
{
    public class PortToScanWindow : Form
    {
        /// <summary>
        /// The current form or null. CloseWindow clears it, and so does OpenWindow once the form is
        /// disposed, so the next Instance read rebuilds the form from the current database.
        /// </summary>
        private static volatile PortToScanWindow instance = null;
        /// <summary>
        /// Guards creating, replacing and closing the form, and the rebuild of the database in
        /// okButton_Click.
        /// </summary>
        private static object syncRoot = new Object ();
        private System.Windows.Forms.TextBox instructionsTextBox;
        private System.Windows.Forms.Label serialLabel;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        /// <summary>
        /// Holds COMn strings; a highlighted (selected) item marks a port to leave out of scanning.
        /// </summary>
        private System.Windows.Forms.ListBox serialPortListBox;
        private System.Windows.Forms.Label serialExplainLabel;
        private System.Windows.Forms.Label ipLabel;
        private System.Windows.Forms.Label ipExplainLabel;
        private System.Windows.Forms.TextBox instructionsLabel2;
        /// <summary>
        /// Addresses or hostnames separated by spaces or line breaks; okButton_Click turns each
        /// token into one IP range.
        /// </summary>
        private System.Windows.Forms.TextBox ipv4TextBox;
        /// <summary>
        /// Designer container for components; Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The constructor is private, so only Instance builds the form, and it replaces the
        /// designer's items before the form is shown. Each construction registers its own Shutdown
        /// callback with TViewExit, and that callback closes whatever form is current.
        /// </summary>
        private PortToScanWindow ()
        {
            TViewExit.AddCallback (new TViewExit.ShutdownCallbackDelegate (Shutdown));
            this.InitializeComponent ();
        }

        /// <summary>
        /// Runs at program exit. Any exception from closing is written to the console instead of
        /// reaching the shutdown caller.
        /// </summary>
        private void Shutdown ()
        {
            try
            {
                CloseWindow ();
            }
            catch (Exception e)
            {
                Console.WriteLine (e.Message + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Builds the form on first use and loads it from the database. All listed ports start
        /// highlighted, then every port whose number falls inside a stored serial range is
        /// unhighlighted. Example: stored ranges COM1-COM3 and COM5-COM255, with COM1, COM4 and
        /// COM7 present, leave only COM4 highlighted, which means COM4 is excluded.
        /// </summary>
        private static PortToScanWindow Instance
        {
            get
            {
                int i;
                int low;
                int high;
                int n;

                // it's not illegal to cross reference static variables
                // in the constructor function.  It will not cause a loop.
                if (PortToScanWindow.instance == null)
                {
                    lock (PortToScanWindow.syncRoot)
                    {
                        if (PortToScanWindow.instance == null)
                        {
                            // The field is assigned before the list is filled, so the nested
                            // Instance reads below take the non-null path and return this form
                            // instead of building another one.
                            PortToScanWindow.instance = new PortToScanWindow ();
                            PortToScanWindow.Instance.serialPortListBox.Items.Clear ();
                            // This replaces the designer's placeholder list with the COMn ports present
                            // on this machine; other names (/dev/ttyS0 on Linux) have no COM number.
                            // Ports missing from this list cannot be highlighted, so OK always leaves
                            // them inside the scan ranges.
                            PortToScanWindow.Instance.serialPortListBox.Items.AddRange ((object[])Array.FindAll (SerialPort.GetPortNames (), name => System.Text.RegularExpressions.Regex.IsMatch (name, "^[Cc][Oo][Mm][0-9]+$")));

                            // erase ipv4 window...
                            PortToScanWindow.Instance.ipv4TextBox.Clear ();

                            // highlight all ports in the serial port listbox
                            for (i = 0; i < instance.serialPortListBox.Items.Count; i++)
                                instance.serialPortListBox.SetSelected (i, true);

                            // unhighlight the serial ports to be scanned
                            // and list the network addresses to be scanned
                            foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                            {
                                // Serial ranges are inclusive from start to end address. Both ends
                                // go through AddressToNumber, so a stored address that is not COM
                                // followed by an integer throws here.
                                if (range.Connection == DevicePort.ConnectionType.Serial)
                                {
                                    low = DeviceSerialPort.AddressToNumber (range.StartAddress);
                                    high = DeviceSerialPort.AddressToNumber (range.EndAddress);
                                    for (i = 0; i < instance.serialPortListBox.Items.Count; i++)
                                    {
                                        // The COMn filter applied when the list was filled
                                        // guarantees that each item parses. A port matching
                                        // several stored ranges is simply unhighlighted more than
                                        // once.
                                        n = DeviceSerialPort.AddressToNumber (instance.serialPortListBox.Items[i].ToString ());
                                        if ((n >= low) && (n <= high))
                                            instance.serialPortListBox.SetSelected (i, false);
                                    }
                                }
                                else if (range.Connection == DevicePort.ConnectionType.IP)
                                {
                                    // Only the StartAddress of an IP range is shown, one per line.
                                    // okButton_Click reads back the same format and builds each IP
                                    // range from a single token.
                                    instance.ipv4TextBox.AppendText (range.StartAddress + Environment.NewLine);
                                }
                            }
                        }
                    }
                }
                return PortToScanWindow.instance;
            }
        }

        /// <summary>
        /// Reports whether a form exists right now without creating one, reading the field under
        /// the lock.
        /// </summary>
        private static bool IsInitialized
        {
            get
            {
                bool isloaded;
                lock (PortToScanWindow.syncRoot)
                {
                    isloaded = PortToScanWindow.instance != null;
                }
                return isloaded;
            }
        }

        /// <summary>
        /// Releases the designer container only on an explicit Dispose, not from a finalizer, then
        /// lets Form release the controls.
        /// </summary>
        protected override void Dispose (bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose ();
            }
            base.Dispose (disposing);
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent ()
        {
            this.instructionsTextBox = new System.Windows.Forms.TextBox();
            this.serialLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.serialPortListBox = new System.Windows.Forms.ListBox();
            this.serialExplainLabel = new System.Windows.Forms.Label();
            this.ipLabel = new System.Windows.Forms.Label();
            this.ipExplainLabel = new System.Windows.Forms.Label();
            this.instructionsLabel2 = new System.Windows.Forms.TextBox();
            this.ipv4TextBox = new System.Windows.Forms.TextBox();
            // Layout is suspended while the controls are configured and resumed at the end, so the
            // form lays out once.
            this.SuspendLayout();
            // 
            // instructionsTextBox
            // 
            this.instructionsTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            // Read-only, borderless and out of the tab order, so the text box reads as static
            // instructions.
            this.instructionsTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.instructionsTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.instructionsTextBox.Location = new System.Drawing.Point(13, 12);
            this.instructionsTextBox.Multiline = true;
            this.instructionsTextBox.Name = "instructionsTextBox";
            this.instructionsTextBox.ReadOnly = true;
            this.instructionsTextBox.Size = new System.Drawing.Size(370, 81);
            this.instructionsTextBox.TabIndex = 0;
            this.instructionsTextBox.TabStop = false;
            this.instructionsTextBox.Text = "Highlight serial ports TView is NOT allowed to scan.\r\nAll other ports will be sc" +
                "anned.\r\nPlease see the users guide for more information.\r\n";
            // 
            // serialLabel
            // 
            this.serialLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.serialLabel.AutoSize = true;
            this.serialLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.serialLabel.Location = new System.Drawing.Point(91, 149);
            this.serialLabel.Name = "serialLabel";
            this.serialLabel.Size = new System.Drawing.Size(94, 20);
            this.serialLabel.TabIndex = 1;
            this.serialLabel.Text = "Serial Ports:";
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.okButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.okButton.Location = new System.Drawing.Point(100, 404);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(81, 26);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // OK and Cancel are the only handlers wired here; the other controls are read when OK
            // is clicked.
            this.okButton.Click += new System.EventHandler (this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cancelButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cancelButton.Location = new System.Drawing.Point(210, 404);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(81, 26);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler (this.cancelButton_Click);
            // 
            // serialPortListBox
            // 
            this.serialPortListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.serialPortListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.serialPortListBox.FormattingEnabled = true;
            this.serialPortListBox.ItemHeight = 20;
            // These are placeholder entries. Because the constructor is called only from Instance,
            // the list is always cleared and refilled before the form is shown.
            this.serialPortListBox.Items.AddRange(new object[] {
            "COM 1",
            "COM 2",
            "COM 3",
            "COM 4",
            "COM 5",
            "COM 6",
            "COM 7",
            "COM 8",
            "COM 9",
            "COM 10",
            "COM 11",
            "COM 12",
            "COM 13",
            "COM 14",
            "COM 15",
            "COM 16",
            "COM 17",
            "COM 18",
            "COM 19",
            "COM 20",
            "COM 21",
            "COM 22",
            "COM 23",
            "COM 24",
            "COM 25",
            "COM 26",
            "COM 27",
            "COM 28",
            "COM 29",
            "COM 30",
            "COM 31",
            "COM 32",
            "COM 33",
            "COM 34",
            "COM 35",
            "COM 36",
            "COM 37",
            "COM 38",
            "COM 39",
            "COM 40",
            "COM 41",
            "COM 42",
            "COM 43",
            "COM 44",
            "COM 45",
            "COM 46",
            "COM 47",
            "COM 48",
            "COM 49",
            "COM 50",
            "COM 51",
            "COM 52",
            "COM 53",
            "COM 54",
            "COM 55",
            "COM 56",
            "COM 57",
            "COM 58",
            "COM 59",
            "COM 60",
            "COM 61",
            "COM 62",
            "COM 63",
            "COM 64",
            "COM 65",
            "COM 66",
            "COM 67",
            "COM 68",
            "COM 69",
            "COM 70",
            "COM 71",
            "COM 72",
            "COM 73",
            "COM 74",
            "COM 75",
            "COM 76",
            "COM 77",
            "COM 78",
            "COM 79",
            "COM 80",
            "COM 81",
            "COM 82",
            "COM 83",
            "COM 84",
            "COM 85",
            "COM 86",
            "COM 87",
            "COM 88",
            "COM 89",
            "COM 90",
            "COM 91",
            "COM 92",
            "COM 93",
            "COM 94",
            "COM 95",
            "COM 96",
            "COM 97",
            "COM 98",
            "COM 99",
            "COM 100",
            "COM 101",
            "COM 102",
            "COM 103",
            "COM 104",
            "COM 105",
            "COM 106",
            "COM 107",
            "COM 108",
            "COM 109",
            "COM 110",
            "COM 111",
            "COM 112",
            "COM 113",
            "COM 114",
            "COM 115",
            "COM 116",
            "COM 117",
            "COM 118",
            "COM 119",
            "COM 120",
            "COM 121",
            "COM 122",
            "COM 123",
            "COM 124",
            "COM 125",
            "COM 126",
            "COM 127",
            "COM 128",
            "COM 129",
            "COM 130",
            "COM 131",
            "COM 132",
            "COM 133",
            "COM 134",
            "COM 135",
            "COM 136",
            "COM 137",
            "COM 138",
            "COM 139",
            "COM 140",
            "COM 141",
            "COM 142",
            "COM 143",
            "COM 144",
            "COM 145",
            "COM 146",
            "COM 147",
            "COM 148",
            "COM 149",
            "COM 150",
            "COM 151",
            "COM 152",
            "COM 153",
            "COM 154",
            "COM 155",
            "COM 156",
            "COM 157",
            "COM 158",
            "COM 159",
            "COM 160",
            "COM 161",
            "COM 162",
            "COM 163",
            "COM 164",
            "COM 165",
            "COM 166",
            "COM 167",
            "COM 168",
            "COM 169",
            "COM 170",
            "COM 171",
            "COM 172",
            "COM 173",
            "COM 174",
            "COM 175",
            "COM 176",
            "COM 177",
            "COM 178",
            "COM 179",
            "COM 180",
            "COM 181",
            "COM 182",
            "COM 183",
            "COM 184",
            "COM 185",
            "COM 186",
            "COM 187",
            "COM 188",
            "COM 189",
            "COM 190",
            "COM 191",
            "COM 192",
            "COM 193",
            "COM 194",
            "COM 195",
            "COM 196",
            "COM 197",
            "COM 198",
            "COM 199",
            "COM 200",
            "COM 201",
            "COM 202",
            "COM 203",
            "COM 204",
            "COM 205",
            "COM 206",
            "COM 207",
            "COM 208",
            "COM 209",
            "COM 210",
            "COM 211",
            "COM 212",
            "COM 213",
            "COM 214",
            "COM 215",
            "COM 216",
            "COM 217",
            "COM 218",
            "COM 219",
            "COM 220",
            "COM 221",
            "COM 222",
            "COM 223",
            "COM 224",
            "COM 225",
            "COM 226",
            "COM 227",
            "COM 228",
            "COM 229",
            "COM 230",
            "COM 231",
            "COM 232",
            "COM 233",
            "COM 234",
            "COM 235",
            "COM 236",
            "COM 237",
            "COM 238",
            "COM 239",
            "COM 240",
            "COM 241",
            "COM 242",
            "COM 243",
            "COM 244",
            "COM 245",
            "COM 246",
            "COM 247",
            "COM 248",
            "COM 249",
            "COM 250",
            "COM 251",
            "COM 252",
            "COM 253",
            "COM 254",
            "COM 255"});
            this.serialPortListBox.Location = new System.Drawing.Point(191, 90);
            this.serialPortListBox.Name = "serialPortListBox";
            // MultiSimple lets each click toggle one item, so several ports can be highlighted for
            // exclusion without modifier keys.
            this.serialPortListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
            this.serialPortListBox.Size = new System.Drawing.Size(120, 124);
            this.serialPortListBox.TabIndex = 3;
            // 
            // serialExplainLabel
            // 
            this.serialExplainLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.serialExplainLabel.AutoSize = true;
            this.serialExplainLabel.Location = new System.Drawing.Point(53, 169);
            this.serialExplainLabel.Name = "serialExplainLabel";
            this.serialExplainLabel.Size = new System.Drawing.Size(132, 13);
            this.serialExplainLabel.TabIndex = 4;
            this.serialExplainLabel.Text = "(Highlight ports to exclude)";
            // 
            // ipLabel
            // 
            this.ipLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.ipLabel.AutoSize = true;
            this.ipLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ipLabel.Location = new System.Drawing.Point(18, 322);
            this.ipLabel.Name = "ipLabel";
            this.ipLabel.Size = new System.Drawing.Size(167, 20);
            this.ipLabel.TabIndex = 5;
            this.ipLabel.Text = "IP address/Hostname:";
            // 
            // ipExplainLabel
            // 
            this.ipExplainLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.ipExplainLabel.AutoSize = true;
            this.ipExplainLabel.Location = new System.Drawing.Point(28, 342);
            this.ipExplainLabel.Name = "ipExplainLabel";
            this.ipExplainLabel.Size = new System.Drawing.Size(157, 13);
            this.ipExplainLabel.TabIndex = 7;
            this.ipExplainLabel.Text = "(Enter IP address or hostnames)";
            // 
            // instructionsLabel2
            // 
            this.instructionsLabel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.instructionsLabel2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.instructionsLabel2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.instructionsLabel2.Location = new System.Drawing.Point(12, 217);
            this.instructionsLabel2.Multiline = true;
            this.instructionsLabel2.Name = "instructionsLabel2";
            this.instructionsLabel2.ReadOnly = true;
            this.instructionsLabel2.Size = new System.Drawing.Size(370, 46);
            this.instructionsLabel2.TabIndex = 8;
            this.instructionsLabel2.TabStop = false;
            this.instructionsLabel2.Text = "Enter IP addresses or hostnames to scan.\r\nIPv4 wildcards permitted (example: 192" +
                ".168.1.*)\r\n";
            // 
            // ipv4TextBox
            // 
            this.ipv4TextBox.Location = new System.Drawing.Point(191, 270);
            // Multiline so that addresses can be entered one per line; okButton_Click reads them
            // back through Lines.
            this.ipv4TextBox.Multiline = true;
            this.ipv4TextBox.Name = "ipv4TextBox";
            this.ipv4TextBox.Size = new System.Drawing.Size(120, 118);
            this.ipv4TextBox.TabIndex = 9;
            // 
            // PortToScanWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(395, 442);
            // With no control box and the minimize and maximize boxes off, OK and Cancel are the
            // on-screen ways to close the form.
            this.ControlBox = false;
            this.Controls.Add(this.ipv4TextBox);
            this.Controls.Add(this.instructionsLabel2);
            this.Controls.Add(this.ipExplainLabel);
            this.Controls.Add(this.ipLabel);
            this.Controls.Add(this.serialExplainLabel);
            this.Controls.Add(this.serialPortListBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.serialLabel);
            this.Controls.Add(this.instructionsTextBox);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PortToScanWindow";
            this.Text = "Ports to Scan";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// A form that was disposed, for instance by Close, is dropped under the lock, so the
        /// following Instance read rebuilds it and reloads the current database. A live form is
        /// reused as it is, keeping any edits not yet confirmed.
        /// </summary>
        public static void OpenWindow ()
        {
            lock (PortToScanWindow.syncRoot)
            {
                if ((PortToScanWindow.instance != null) && PortToScanWindow.instance.IsDisposed)
                    PortToScanWindow.instance = null;
            }
            // Setting Visible shows the form without blocking, so this returns at once. The
            // restore from Minimized and BringToFront raise a window that is already open.
            PortToScanWindow.Instance.Visible = true;
            PortToScanWindow.Instance.Activate ();
            if (PortToScanWindow.Instance.WindowState == FormWindowState.Minimized)
                PortToScanWindow.Instance.WindowState = FormWindowState.Normal;
            PortToScanWindow.Instance.BringToFront ();
        }

        /// <summary>
        /// Close disposes a form shown this way. Clearing the field makes the next OpenWindow build
        /// a fresh one, and calling this with no form open does nothing.
        /// </summary>
        public static void CloseWindow ()
        {
            lock (PortToScanWindow.syncRoot)
            {
                if (PortToScanWindow.instance != null)
                {
                    PortToScanWindow.instance.Close ();
                    PortToScanWindow.instance = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds the serial ranges as the stretches between highlighted ports. Each highlighted
        /// port p is stored as p-1, the last port before it. A range from nextport to p-1 is added
        /// when it is not empty, and nextport then moves to p+1. Example: COM4 and COM5 highlighted
        /// give the list [3, 4]. The loop adds COM1-COM3, adds nothing for 4 because nextport is
        /// already 5, and the tail step adds COM6-COM255.
        /// </summary>
        private void okButton_Click (object sender, EventArgs e)
        {
            int nextport;
            int endport;
            List<int> scanList;
            char[] szDelimiters = { ' ' };

            lock (PortToScanWindow.syncRoot)
            {
                // Nothing happens if the form was already closed. Clearing first means OK replaces
                // every stored range, serial and IP, while Cancel leaves the database untouched.
                if  (PortToScanWindow.instance != null)
                {
                    // reset ranges
                    DevicePortRangesToScanDatabase.Instance.Clear ();

                    // nextport starts at 1, the number of FirstSerialPort.
                    nextport = DeviceSerialPort.AddressToNumber (DeviceSerialPort.FirstSerialPort.Address);

                    // put selected items into a sorted list
                    scanList = new List<int> ();
                    // SelectedItems holds only highlighted entries, all strings of the form COMn,
                    // so the string cast and each parse succeed.
                    foreach (string item in PortToScanWindow.Instance.serialPortListBox.SelectedItems)
                        scanList.Add (DeviceSerialPort.AddressToNumber (item) - 1);
                    // The loop relies on ascending order, since nextport only moves forward.
                    scanList.Sort ();

                    // iterate the sorted list.
                    // Make DevicePorts only for the Serial Ports the operator wishes to include...
                    // Handle cases like:
                    //      only include COM1, COM2
                    //      user wants to scan ports : 1-3, 5, 7-10, 13
                    //      nonconsecutive included ports : 1, 3, 5, 7, 9

                    for (int i = 0; i < scanList.Count; i++)
                    {
                        endport = scanList[i];
                        // Skips an empty stretch, such as when COM1 or two neighbouring ports are
                        // highlighted. For COM1 the stored value 0 is below nextport 1, so no
                        // range is added.
                        if (endport >= nextport)
                        {
                            DevicePortRangesToScanDatabase.Instance.Add (new DeviceSerialPortRange (new DeviceSerialPort (DeviceSerialPort.NumberToAddress (nextport)), new DeviceSerialPort (DeviceSerialPort.NumberToAddress (endport))));
                        }
                        // endport + 2 is the number of the port just after the highlighted one.
                        nextport = endport + 2;
                    }

                    // final range of selected items
                    endport = DeviceSerialPort.AddressToNumber (DeviceSerialPort.LastSerialPort.Address);
                    // The tail runs up to COM255. If COM255 itself is highlighted, nextport is 256
                    // and this check skips the range, so NumberToAddress never sees 256. With
                    // nothing highlighted, the only range added is COM1-COM255.
                    if (endport >= nextport)
                    {
                        DevicePortRangesToScanDatabase.Instance.Add (new DeviceSerialPortRange (new DeviceSerialPort (DeviceSerialPort.NumberToAddress (nextport)), new DeviceSerialPort (DeviceSerialPort.NumberToAddress (endport))));
                    }

                    // get the contents of ipv4TextBox
                    foreach (string line in ipv4TextBox.Lines)
                    {
                        // Only the space character splits tokens. Runs of spaces produce empty
                        // strings, which are skipped, and a tab stays inside a token.
                        foreach (string str in line.Split (szDelimiters))
                        {
                            if (str.Length > 0)
                                DevicePortRangesToScanDatabase.Instance.Add (new DeviceIPPortRange (str.ToString ()));
                        }
                    }
                }
            }
            // The form is closed after the lock is released; CloseWindow takes the lock again to
            // clear the field.
            PortToScanWindow.CloseWindow ();
        }

        private void cancelButton_Click (object sender, EventArgs e)
        {
            PortToScanWindow.CloseWindow ();
        }
    }
}
