/*
 * Lists the download schedules stored in DownloadDatabase.Instance and lets the user open, add or
 * delete one. setupDeviceList rebuilds the list box and the parallel _dsids list together, so list
 * index i names schedule ID _dsids[i]. Opening a schedule window disables this form until the
 * child's FormClosed event calls childWindowClosed, which reloads the list and re-enables the
 * form. validate_selection enables Delete only while a row is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TView
{
    public class DownloadScheduleManager : Form
    {
        private DownloadScheduleWindow _usw;
        /// <summary>
        /// Schedule IDs in list-box order; only valid right after setupDeviceList, so every
        /// database change must be followed by a rebuild.
        /// </summary>
        private List<int> _dsids;

        private Button cancelButton;
        private ListBox deviceListBox;
        private Label label1;
        private Button newButton;
        private Button deleteButton;

        private IContainer components = null;

        private void setupDeviceList()
        {
            // A fresh list is made, not appended to, so each rebuild keeps list-box rows and IDs
            // aligned one to one.
            _dsids = new List<int>();
            DownloadScheduleElementCollection downloadschedules;
            DownloadSchedule download_schedule;
            downloadschedules = DownloadDatabase.Instance.Schedules;

            deviceListBox.Items.Clear();

            string s;

            for (int i = 0; i < downloadschedules.Count; i++)
            {
                download_schedule = downloadschedules[i];
                // Each row reads "device name: filename base".
                s = DeviceDatabase.Instance.DeviceName(download_schedule.DeviceDataID) + ": " + download_schedule.FilenameBase;
                deviceListBox.Items.Add(s);
                _dsids.Add(download_schedule.ID);
            }
        }

        public DownloadScheduleManager()
        {
            InitializeComponent();
            _usw = null;

            // InitializeComponent must run first because the list box and Delete button are
            // created there.
            setupDeviceList();
            validate_selection();
        }

        /// <summary>
        /// Reloads the list because the child window may have added or changed schedules, then
        /// undoes the Enabled = false set when the child opened.
        /// </summary>
        private void childWindowClosed(object sender, FormClosedEventArgs e)
        {
            setupDeviceList();
            validate_selection();
            Enabled = true;
        }

        private void newButton_Click(object sender, EventArgs e)
        {
            // Passes -1 instead of an existing schedule ID, unlike the double-click path.
            _usw = new DownloadScheduleWindow(DownloadDatabase.Instance, -1);
            _usw.Visible = true;
            _usw.Owner = this;
            _usw.FormClosed += new FormClosedEventHandler(childWindowClosed);
            // Disabling this form keeps the user from opening a second child or deleting rows
            // while one is open.
            Enabled = false;
        }


        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void deviceListBox_DoubleClick(object sender, EventArgs e)
        {
            if ((deviceListBox.SelectedIndex >= 0) && (deviceListBox.SelectedIndex < deviceListBox.Items.Count))
            { 
                _usw = new DownloadScheduleWindow(DownloadDatabase.Instance, _dsids[deviceListBox.SelectedIndex]);
                _usw.Visible = true;
                _usw.Owner = this;
                _usw.FormClosed += new FormClosedEventHandler(childWindowClosed);
                Enabled = false;
            }
        }

        private void deleteButton_Click(object sender, EventArgs e)
        {
            if (deviceListBox.SelectedIndex == -1) return;

            DialogResult result;
            result = MessageBox.Show("Are you sure you want to delete this scheduled download?", "Confirm scheduled download deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
            if (result == DialogResult.Yes) {
                // The selected row index is turned into a schedule ID through _dsids, then the
                // list is rebuilt so the indexes line up again.
                DownloadDatabase.Instance.Remove(_dsids[deviceListBox.SelectedIndex]);
                setupDeviceList();
            }
        }

        private void validate_selection()
        {
            if ((deviceListBox.SelectedIndex >= 0) && (deviceListBox.SelectedIndex < deviceListBox.Items.Count))
            {
                deleteButton.Enabled = true;
            } else
            {
                deleteButton.Enabled = false;
            }
        }

        private void deviceListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            validate_selection();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cancelButton = new System.Windows.Forms.Button();
            this.deviceListBox = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.newButton = new System.Windows.Forms.Button();
            this.deleteButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cancelButton.Location = new System.Drawing.Point(395, 423);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 29);
            this.cancelButton.TabIndex = 14;
            this.cancelButton.Text = "Close";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // deviceListBox
            // 
            this.deviceListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.deviceListBox.FormattingEnabled = true;
            this.deviceListBox.ItemHeight = 20;
            this.deviceListBox.Location = new System.Drawing.Point(12, 48);
            this.deviceListBox.Name = "deviceListBox";
            this.deviceListBox.Size = new System.Drawing.Size(688, 364);
            this.deviceListBox.TabIndex = 15;
            this.deviceListBox.SelectedIndexChanged += new System.EventHandler(this.deviceListBox_SelectedIndexChanged);
            this.deviceListBox.DoubleClick += new System.EventHandler(this.deviceListBox_DoubleClick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(241, 20);
            this.label1.TabIndex = 16;
            this.label1.Text = "Double-click for more information";
            // 
            // newButton
            // 
            this.newButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.newButton.Location = new System.Drawing.Point(233, 423);
            this.newButton.Name = "newButton";
            this.newButton.Size = new System.Drawing.Size(75, 29);
            this.newButton.TabIndex = 17;
            this.newButton.Text = "New";
            this.newButton.UseVisualStyleBackColor = true;
            this.newButton.Click += new System.EventHandler(this.newButton_Click);
            // 
            // deleteButton
            // 
            this.deleteButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.deleteButton.Location = new System.Drawing.Point(314, 423);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new System.Drawing.Size(75, 29);
            this.deleteButton.TabIndex = 18;
            this.deleteButton.Text = "Delete";
            this.deleteButton.UseVisualStyleBackColor = true;
            this.deleteButton.Click += new System.EventHandler(this.deleteButton_Click);
            // 
            // DownloadScheduleManager
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(712, 464);
            this.Controls.Add(this.deleteButton);
            this.Controls.Add(this.newButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.deviceListBox);
            this.Controls.Add(this.cancelButton);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DownloadScheduleManager";
            this.ShowInTaskbar = false;
            this.Text = "Download Schedule Manager";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
