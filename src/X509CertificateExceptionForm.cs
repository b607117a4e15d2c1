/*
 * Modal dialog that shows an error message and the full text of an X509 certificate, and asks the
 * user to answer Yes or No. The two buttons set a result flag and close the form, and the hiding
 * ShowDialog turns that flag into the returned DialogResult.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

namespace TView
{
    public class X509CertificateExceptionForm : Form
    {
        private Label errorLabel;
        private TextBox certificateTextBox;
        private Button yesButton;
        private Button noButton;
        private bool closed;
        private object sync;
        private bool result;

        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.errorLabel = new System.Windows.Forms.Label();
            this.certificateTextBox = new System.Windows.Forms.TextBox();
            this.yesButton = new System.Windows.Forms.Button();
            this.noButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // errorLabel
            // 
            this.errorLabel.AutoSize = true;
            this.errorLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F );
            this.errorLabel.Location = new System.Drawing.Point( 12, 9 );
            this.errorLabel.Name = "errorLabel";
            this.errorLabel.Size = new System.Drawing.Size( 0, 20 );
            this.errorLabel.TabIndex = 0;
            // 
            // certificateTextBox
            // 
            this.certificateTextBox.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                        | System.Windows.Forms.AnchorStyles.Left )
                        | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.certificateTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.certificateTextBox.Location = new System.Drawing.Point( 12, 32 );
            this.certificateTextBox.Multiline = true;
            this.certificateTextBox.Name = "certificateTextBox";
            this.certificateTextBox.ReadOnly = true;
            this.certificateTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.certificateTextBox.Size = new System.Drawing.Size( 797, 185 );
            this.certificateTextBox.TabIndex = 1;
            // 
            // yesButton
            // 
            this.yesButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
            this.yesButton.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F );
            this.yesButton.Location = new System.Drawing.Point( 318, 223 );
            this.yesButton.Name = "yesButton";
            this.yesButton.Size = new System.Drawing.Size( 75, 27 );
            this.yesButton.TabIndex = 2;
            this.yesButton.Text = "Yes";
            this.yesButton.UseVisualStyleBackColor = true;
            this.yesButton.Click += new System.EventHandler( this.yesButton_Click );
            // 
            // noButton
            // 
            this.noButton.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
            this.noButton.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F );
            this.noButton.Location = new System.Drawing.Point( 399, 223 );
            this.noButton.Name = "noButton";
            this.noButton.Size = new System.Drawing.Size( 75, 27 );
            this.noButton.TabIndex = 3;
            this.noButton.Text = "No";
            this.noButton.UseVisualStyleBackColor = true;
            this.noButton.Click += new System.EventHandler( this.noButton_Click );
            // 
            // X509CertificateExceptionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 821, 262 );
            this.ControlBox = false;
            this.Controls.Add( this.noButton );
            this.Controls.Add( this.yesButton );
            this.Controls.Add( this.certificateTextBox );
            this.Controls.Add( this.errorLabel );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "X509CertificateExceptionForm";
            this.Text = "X509 Certificate Error";
            this.ResumeLayout( false );
            this.PerformLayout();
        }

        private IContainer components = null;

        private X509CertificateExceptionForm( string errorMessage, X509Certificate certificate )
        {
            this.result = false;
            this.sync = new object();
            this.closed = false;

            InitializeComponent();

            errorLabel.Text = errorMessage;
            // Passing true asks for the verbose certificate text, and clearing the selection keeps
            // it from showing highlighted.
            certificateTextBox.Text = certificate.ToString( true );
            certificateTextBox.SelectionStart = 0;
            certificateTextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Declared with new, not override, so a call through a Form reference runs the base method
        /// instead and doesn't map the flag.
        /// </summary>
        public new DialogResult ShowDialog( IWin32Window owner )
        {
            base.ShowDialog( owner );
            // The flag starts false, so any close other than the Yes button yields No.
            if ( result ) 
                return DialogResult.Yes;
            else 
                return DialogResult.No;
        }

        public static DialogResult Show( IWin32Window owner, string errorMessage, X509Certificate certificate ) 
        {
            X509CertificateExceptionForm form = new X509CertificateExceptionForm( errorMessage, certificate );
            return form.ShowDialog( owner );
        }

        private void yesButton_Click( object sender, EventArgs e )
        {
            result = true;
            this.Close();
        }

        private void noButton_Click( object sender, EventArgs e )
        {
            result = false;
            this.Close();
        }
    }
}
