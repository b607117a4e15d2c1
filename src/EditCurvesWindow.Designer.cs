namespace TView
{
    partial class EditCurvesWindow
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.curveListBox = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.chartComboBox = new System.Windows.Forms.ComboBox();
            this.moveButton = new System.Windows.Forms.Button();
            this.moveToNewChartButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // curveListBox
            // 
            this.curveListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.curveListBox.FormattingEnabled = true;
            this.curveListBox.ItemHeight = 20;
            this.curveListBox.Location = new System.Drawing.Point(13, 13);
            this.curveListBox.Name = "curveListBox";
            this.curveListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
            this.curveListBox.Size = new System.Drawing.Size(685, 244);
            this.curveListBox.TabIndex = 0;
            this.curveListBox.SelectedIndexChanged += new System.EventHandler(this.curveListBox_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(9, 265);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(224, 20);
            this.label1.TabIndex = 1;
            this.label1.Text = "Move Curves to Existing Chart:";
            // 
            // chartComboBox
            // 
            this.chartComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chartComboBox.FormattingEnabled = true;
            this.chartComboBox.Location = new System.Drawing.Point(239, 262);
            this.chartComboBox.Name = "chartComboBox";
            this.chartComboBox.Size = new System.Drawing.Size(353, 28);
            this.chartComboBox.TabIndex = 2;
            // 
            // moveButton
            // 
            this.moveButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.moveButton.Location = new System.Drawing.Point(598, 260);
            this.moveButton.Name = "moveButton";
            this.moveButton.Size = new System.Drawing.Size(100, 30);
            this.moveButton.TabIndex = 3;
            this.moveButton.Text = "Move";
            this.moveButton.UseVisualStyleBackColor = true;
            this.moveButton.Click += new System.EventHandler(this.moveButton_Click);
            // 
            // moveToNewChartButton
            // 
            this.moveToNewChartButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.moveToNewChartButton.Location = new System.Drawing.Point(191, 316);
            this.moveToNewChartButton.Name = "moveToNewChartButton";
            this.moveToNewChartButton.Size = new System.Drawing.Size(207, 32);
            this.moveToNewChartButton.TabIndex = 4;
            this.moveToNewChartButton.Text = "Move Curves to New Chart";
            this.moveToNewChartButton.UseVisualStyleBackColor = true;
            this.moveToNewChartButton.Click += new System.EventHandler(this.moveToNewChartButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cancelButton.Location = new System.Drawing.Point(404, 316);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(89, 32);
            this.cancelButton.TabIndex = 5;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // EditCurvesWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(710, 360);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.moveToNewChartButton);
            this.Controls.Add(this.moveButton);
            this.Controls.Add(this.chartComboBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.curveListBox);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditCurvesWindow";
            this.ShowInTaskbar = false;
            this.Text = "Edit Curves";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListBox curveListBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox chartComboBox;
        private System.Windows.Forms.Button moveButton;
        private System.Windows.Forms.Button moveToNewChartButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
