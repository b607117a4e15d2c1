/*
 * Holds the settings for one message box and shows it with the fullest MessageBox.Show overload
 * whose parts are set. It then stores the dialog result and calls the completion callback. Each
 * constructor first resets the fields through CommonInit, then sets the parts it was given and
 * their flags.
 */
using System;
using System.Windows.Forms;

namespace TView
{
    public class Message
    {
        public delegate void CompleteCallback(Message sender);

        public string Text;
        public string Caption;

        public bool HasButtons;
        public MessageBoxButtons Buttons;

        public bool HasIcon;
        public MessageBoxIcon Icon;

        public DialogResult Result;

        public CompleteCallback Callback;

        /// <summary>
        /// Buttons and Icon are not reset here; the HasButtons and HasIcon flags decide whether
        /// they are used.
        /// </summary>
        private void CommonInit(CompleteCallback callback)
        {
            Callback = callback;
            Text = null;
            Caption = null;
            HasButtons = false;
            HasIcon = false;
            Result = DialogResult.None;
        }

        public Message(CompleteCallback callback, string text)
        {
            CommonInit(callback);
            Text = text;
        }
        
        public Message(CompleteCallback callback, string text, string caption)
        {
            CommonInit(callback);
            Text = text;
            Caption = caption;
        }
        
        public Message(CompleteCallback callback, string text, string caption, MessageBoxButtons buttons)
        {
            CommonInit(callback);
            Text = text;
            Caption = caption;
            Buttons = buttons;
            HasButtons = true;
        }

        public Message(CompleteCallback callback, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            CommonInit(callback);
            Text = text;
            Caption = caption;
            Buttons = buttons;
            HasButtons = true;
            Icon = icon;
            HasIcon = true;
        }

        /// <summary>
        /// Overloads are tried from fullest to plainest. An icon is used only when buttons, caption
        /// and text are also set, and buttons only with a caption. With Text null it throws before
        /// the callback runs.
        /// </summary>
        public void Show()
        {
            if (HasIcon && HasButtons && Caption != null && Text != null)
            {
                Result = MessageBox.Show(Text, Caption, Buttons, Icon);
            }
            else if (HasButtons && Caption != null && Text != null)
            {
                Result = MessageBox.Show(Text, Caption, Buttons);
            }
            else if (Caption != null && Text != null)
            {
                Result = MessageBox.Show(Text, Caption);
            }
            else if (Text != null)
            {
                Result = MessageBox.Show(Text);
            }
            else
            {
                throw new Exception("Invalid message configuration.");
            }

            // The callback runs after the dialog closes, on the thread that called Show, with
            // Result already set.
            if (Callback != null)
                Callback(this);
        }
    }
}
