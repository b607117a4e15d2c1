/*
 * Holds alert email settings as a configuration element and sends alert messages with them.
 * EmailAlertConfiguration stores the fields, keeps the SMTP password in the protected
 * _SmtpPassword string, and splits the SendTo text into recipients. EmailAlert adds a SecureString
 * view of that password, encrypted and decrypted through StringEncrypt. Send either delivers to
 * each recipient separately, straight to a bracketed host or through EmailSender, or hands one
 * message for all recipients to the configured SMTP server. On the server path, a certificate
 * callback can ask event handlers to accept unknown certificates and store them. Failures are
 * gathered into one text and thrown as a single Exception after all attempts.
 */
using QiHe.CodeLib.Net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Threading;

namespace TView
{
    public class EmailAlertConfiguration : ConfigurationElement
    {
        /// <summary>
        /// The defaults are alerts off, no SMTP server so that Send delivers per recipient, port
        /// 25, default credentials, no SSL, and empty strings elsewhere.
        /// </summary>
        public EmailAlertConfiguration()
        {
            AlertsEnabled = false;
            // SMTP Server Settings
            SmtpServer = "";
            SmtpPort = 25;
            UseSmtpServer = false;
            SmtpUseDefaultCredentials = true;
            SmtpUsername = "";
            _SmtpPassword = "";
            SmtpUseSSL = false;
            // Email Message Settings
            ReplyToAddress = "";
            Subject = "";
            Body = "";
            SendTo = "";
        }
        /// <summary>
        /// Copies every field, including _SmtpPassword in its stored form; nothing is decrypted
        /// here.
        /// </summary>
        public EmailAlertConfiguration(EmailAlertConfiguration source)
        {
            AlertsEnabled = source.AlertsEnabled;
            // SMTP Server Settings
            SmtpServer = source.SmtpServer;
            SmtpPort = source.SmtpPort;
            UseSmtpServer = source.UseSmtpServer;
            SmtpUseDefaultCredentials = source.SmtpUseDefaultCredentials;
            SmtpUsername = source.SmtpUsername;
            _SmtpPassword = source._SmtpPassword;
            SmtpUseSSL = source.SmtpUseSSL;
            // Email Message Settings
            ReplyToAddress = source.ReplyToAddress;
            Subject = source.Subject;
            Body = source.Body;
            SendTo = source.SendTo;
        }

        [ConfigurationProperty("AlertsEnabled", IsRequired=false)]
        public bool AlertsEnabled
        {
            get { return (bool)this["AlertsEnabled"]; }
            // Each setter in this class follows this pattern. If Properties lacks the name, it
            // registers the property with the given value as its default; otherwise it writes
            // through the indexer.
            set { if (!Properties.Contains("AlertsEnabled"))
                Properties.Add(new ConfigurationProperty("AlertsEnabled", typeof(bool), value));
            else
                this["AlertsEnabled"] = value;
            }
        }

        #region SMTP Server Settings
        [ConfigurationProperty("UseSmtpServer", IsRequired=false)]
        public bool UseSmtpServer
        {
            get { return (bool)this["UseSmtpServer"]; }
            set
            {
                if (!Properties.Contains("UseSmtpServer"))
                    Properties.Add(new ConfigurationProperty("UseSmtpServer", typeof(bool), value));
                else
                    this["UseSmtpServer"] = value;
            }
        }

        [ConfigurationProperty("SmtpServer", IsRequired=false)]
        public string SmtpServer
        {
            get { return (string)this["SmtpServer"]; }
            set {
                if (!Properties.Contains("SmtpServer"))
                    Properties.Add(new ConfigurationProperty("SmtpServer", typeof(string), value));
                else
                    this["SmtpServer"] = value;
            }
        }
        [ConfigurationProperty("SmtpPort", IsRequired=false)]
        public int SmtpPort
        {
            get { return (int)this["SmtpPort"]; }
            set {
                if (!Properties.Contains("SmtpPort"))
                    Properties.Add(new ConfigurationProperty("SmtpPort", typeof(int), value));
                else
                    this["SmtpPort"] = value;
            }
        }
        [ConfigurationProperty("SmtpUseDefaultCredentials", IsRequired=false)]
        public bool SmtpUseDefaultCredentials
        {
            get { return (bool)this["SmtpUseDefaultCredentials"]; }
            set {
                if (!Properties.Contains("SmtpUseDefaultCredentials"))
                    Properties.Add(new ConfigurationProperty("SmtpUseDefaultCredentials", typeof(bool), value));
                else
                    this["SmtpUseDefaultCredentials"] = value;
            }
        }
        [ConfigurationProperty("SmtpUsername", IsRequired=false)]
        public string SmtpUsername
        {
            get { return (string)this["SmtpUsername"]; }
            set {
                if (!Properties.Contains("SmtpUsername"))
                    Properties.Add(new ConfigurationProperty("SmtpUsername", typeof(string), value));
                else
                    this["SmtpUsername"] = value;
            }
        }

        /// <summary>
        /// Being protected, the stored text can't be read outside this class and its subclasses;
        /// EmailAlert exposes it through SmtpPassword.
        /// </summary>
        [ConfigurationProperty("_SmtpPassword", IsRequired=false)]
        protected string _SmtpPassword  // To trick .NET into saving the value
        {
            get { return (string)this["_SmtpPassword"]; }
            set {
                if (!Properties.Contains("_SmtpPassword"))
                    Properties.Add(new ConfigurationProperty("_SmtpPassword", typeof(string), value));
                else
                    this["_SmtpPassword"] = value;
            }
        }

        [ConfigurationProperty("SmtpUseSSL", IsRequired=false)]
        public bool SmtpUseSSL
        {
            get { return (bool)this["SmtpUseSSL"]; }
            set {
                if (!Properties.Contains("SmtpUseSSL"))
                    Properties.Add(new ConfigurationProperty("SmtpUseSSL", typeof(bool), value));
                else
                    this["SmtpUseSSL"] = value;
            }
        }
        #endregion

        #region Email Message Settings
        /// <summary>
        /// This is used as the sender address in both send paths.
        /// </summary>
        [ConfigurationProperty("ReplyToAddress", IsRequired=true)]
        public string ReplyToAddress
        {
            get { return (string)this["ReplyToAddress"]; }
            set {
                if (!Properties.Contains("ReplyToAddress"))
                    Properties.Add(new ConfigurationProperty("ReplyToAddress", typeof(string), value));
                else
                    this["ReplyToAddress"] = value;
            }
        }
        [ConfigurationProperty("Subject", IsRequired=true)]
        public string Subject
        {
            get { return (string)this["Subject"]; }
            set {
                if (!Properties.Contains("Subject"))
                    Properties.Add(new ConfigurationProperty("Subject", typeof(string), value));
                else
                    this["Subject"] = value;
            }
        }
        /// <summary>
        /// Send appends this text as a footer to every message; it is not the main text.
        /// </summary>
        [ConfigurationProperty("Body", IsRequired=true)]
        public string Body
        {
            get { return (string)this["Body"]; }
            set {
                if (!Properties.Contains("Body"))
                    Properties.Add(new ConfigurationProperty("Body", typeof(string), value));
                else
                    this["Body"] = value;
            }
        }
        /// <summary>
        /// Holds comma-separated recipients, parsed by getSendToList.
        /// </summary>
        [ConfigurationProperty("SendTo", IsRequired=true)]
        public string SendTo
        {
            get { return (string)this["SendTo"]; }
            set {
                if (!Properties.Contains("SendTo"))
                    Properties.Add(new ConfigurationProperty("SendTo", typeof(string), value));
                else
                    this["SendTo"] = value;
            }
        }

        /// <summary>
        /// Splits on commas that lie outside double quotes, trims each piece and drops empty ones.
        /// Trace for a, "b, c" d, : the quote at index 3 opens a quoted part, so the comma at 5 is
        /// ignored, and the quote at 8 closes it. The commas at 1 and 11 split, giving a and "b, c"
        /// d, with the quotes kept. The empty tail after the last comma is dropped.
        /// </summary>
        public static List<string> getSendToList(string SendTo)
        {
            List<string> ret = new List<string>();
            int start = 0;
            bool inQuotes = false;
            bool escaped = false;
            for (int i = 0; i < SendTo.Length; ++i)
            {
                // A backslash counts only inside quotes, where it toggles the flag, so two
                // backslashes cancel each other.
                if (SendTo[i] == '\\')
                {
                    if (inQuotes)
                    {
                        escaped = !escaped;
                    }
                }
                else if (SendTo[i] == '"')
                {
                    // An escaped quote clears the flag instead of ending the quoted part.
                    // Otherwise the flag stays set across ordinary characters until the next quote
                    // or a splitting comma.
                    if (escaped)
                    {
                        escaped = !escaped;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (SendTo[i] == ',' && !inQuotes)
                {
                    string to;
                    to = SendTo.Substring(start, i - start).Trim();
                    if (to.Length > 0)
                    {
                        ret.Add(to);
                    }
                    start = i+1;
                    escaped = false;
                }
            }
            // Whatever follows the last splitting comma becomes the final entry. With an unclosed
            // quote, everything after that quote lands here unsplit.
            string to2;
            to2 = SendTo.Substring(start, SendTo.Length - start).Trim();
            if (to2.Length > 0)
            {
                ret.Add(to2);
            }
            return ret;
        }
        #endregion
    }

    public class EmailAlert : EmailAlertConfiguration
    {
        /// <summary>
        /// A handler receives a server certificate not yet in the store and returns true to have it
        /// stored and accepted. With several handlers, the event yields the last handler's return
        /// value.
        /// </summary>
        public delegate bool StoreX509CertificateExceptionDelegate(object sender, X509Certificate certificate, X509Chain chain);
        public event StoreX509CertificateExceptionDelegate StoreX509CertificateException;
        /// <summary>
        /// Each read decrypts _SmtpPassword into a new SecureString, and each write stores the
        /// encrypted form. So _SmtpPassword, which is persisted with the other settings, holds
        /// encrypted text when set through here.
        /// </summary>
        public SecureString SmtpPassword
        {
            get { return StringEncrypt.DecryptString(_SmtpPassword); }
            set { _SmtpPassword = StringEncrypt.EncryptString(value); }
        }

        public EmailAlert()
        {
            // Replaces the raw empty string left by the base constructor with its encrypted form.
            SmtpPassword = StringEncrypt.ToSecureString("");
            StoreX509CertificateException = null;
        }
        public EmailAlert(EmailAlertConfiguration email_alert_configuration) :
            base(email_alert_configuration)
        {
            // Sends the copied stored password through decryption and then the encrypting setter,
            // so this object re-encrypts it.
            SmtpPassword = StringEncrypt.DecryptString(_SmtpPassword);
        }

        public void Send(string message)
        {
            // Error text from every recipient accumulates here and is thrown once at the end, so
            // one failure doesn't stop delivery to the others.
            string exceptions = "";
            // Append global footer to message
            string modified_message = message + Environment.NewLine +
                                                Environment.NewLine +
                                                Environment.NewLine +
                                                Body;
            if (!UseSmtpServer)
            {
                foreach (string to in EmailAlertConfiguration.getSendToList(this.SendTo))
                {
                    string email_address = to;
                    bool done = false;
                    try
                    {
                        string domain = EmailSender.GetDomainName(email_address);
                        // A domain in brackets names the mail host directly: [mailhost] becomes
                        // mailhost, contacted on EmailSender.SmtpPort. The length test above 2
                        // rules out an empty [].
                        if (domain.Length > 2 && domain[0] == '[' && domain[domain.Length-1] == ']')
                        {
                            string server_name = domain.Substring(1, domain.Length-2);
                            SmtpClient mySmtpClient = new SmtpClient(server_name, EmailSender.SmtpPort);
                            mySmtpClient.Send(this.ReplyToAddress, email_address, this.Subject, modified_message);
                            mySmtpClient.Dispose();
                            done = true;
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown ahead of the general handler so that a thread abort isn't
                        // recorded as a delivery failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        exceptions =
                            exceptions +
                            "Unable to send email to " + email_address + ": " +
                            ex.ToString() + Environment.NewLine + ex.StackTrace +
                            Environment.NewLine;
                        // Marking a failed recipient as done keeps a failed lookup or direct send
                        // from being retried through EmailSender.
                        done = true;
                    }
                    // Domains without brackets go through EmailSender.Send, and a false return is
                    // recorded as a failure.
                    if (!done && !EmailSender.Send(this.ReplyToAddress, email_address, this.Subject, modified_message))
                    {
                        exceptions = exceptions +
                            "Send of email to address " + email_address + " failed." +
                            Environment.NewLine;
                    }
                }
            }
            else
            {
                // This callback is a static, process-wide setting, so while it is set it judges
                // certificates for any connection in the process. The outer finally resets it to
                // null.
                ServicePointManager.ServerCertificateValidationCallback = MyCertValidationCb;
                try
                {
                    // Recipients are joined with ", " so that the server receives a single message
                    // addressed to all of them.
                    string to_list = "";
                    foreach (string to in EmailAlertConfiguration.getSendToList(this.SendTo))
                    {
                        string email_address = to;
                        if (to_list.Length > 0) to_list += ", ";
                        to_list += email_address;
                    }
                    SmtpClient mySmtpClient = new SmtpClient(this.SmtpServer, this.SmtpPort);
                    mySmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    mySmtpClient.UseDefaultCredentials = this.SmtpUseDefaultCredentials;
                    mySmtpClient.EnableSsl = this.SmtpUseSSL;
                    // Explicit credentials are set only when default credentials are off and a
                    // username or password is present. If both are empty, no credentials are
                    // assigned.
                    if (!this.SmtpUseDefaultCredentials &&
                        (this.SmtpUsername.Length > 0 || this.SmtpPassword.Length > 0))
                    {
                        mySmtpClient.Credentials = new NetworkCredential(this.SmtpUsername, this.SmtpPassword);
                    }
                    MailMessage message1 = null;
                    try
                    {
                        message1 = new MailMessage
                            (this.ReplyToAddress,
                            to_list,
                            this.Subject,
                            modified_message);
                        mySmtpClient.Send(message1);
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch (System.Security.Authentication.AuthenticationException ex)
                    {
                        // An authentication failure gets a certificate note and no stack trace,
                        // while other exceptions below are recorded with their stack trace.
                        exceptions =
                            exceptions +
                            "Unable to send email: " + ex.ToString() +
                            Environment.NewLine +
                            "The SMTP server's certificate is invalid";
                    }
                    catch (Exception ex)
                    {
                        exceptions =
                            exceptions +
                            "Unable to send email: " + ex.ToString() +
                            Environment.NewLine + ex.StackTrace +
                            Environment.NewLine;
                    }
                    finally
                    {
                        if (message1 != null) message1.Dispose();
                        // Errors while disposing the client are swallowed so they don't replace
                        // the failure already recorded.
                        try
                        {
                            mySmtpClient.Dispose();
                        }
                        catch { }
                    }
                }
                finally
                {
                    ServicePointManager.ServerCertificateValidationCallback = null;
                }
            }
            // Throws only when some recipient or the server send failed, with every collected
            // entry in the message.
            if (exceptions.Length > 0)
            {
                throw new Exception(exceptions);
            }
        }

        #region Certificate Handling
        /// <summary>
        /// Accepts a certificate with no policy errors. Otherwise, chain errors require the
        /// certificate to be in the current user's personal store or approved by an event handler.
        /// A name mismatch requires the server to be in the Intranet or MyComputer zone.
        /// </summary>
        private bool MyCertValidationCb(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None) return true;
            // When chain errors are present, this branch decides them; a name mismatch is then
            // still checked below.
            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                // The store is opened read-write because an approved certificate is added to it.
                // On a later connection that certificate is found there and accepted without
                // asking again.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                if (store.Certificates.Contains(certificate))
                {
                    // we already have this certificate
                }
                else if (StoreX509CertificateException != null &&
                    StoreX509CertificateException(this, certificate, chain))
                {
                    store.Add(new X509Certificate2(certificate)); // treat this certificate like any other
                }
                else
                {
                    return false;
                }
                if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
                    return true;
            }
            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                // X509 name does not match that of the website. In many cases this can be
                // overlooked if this computer is within a corporate intranet.

                // Get the security zone for this request
                Zone z = Zone.CreateFromUrl(sender is WebRequest ? ((WebRequest)sender).RequestUri.ToString() : "http://" + this.SmtpServer);
                if (z.SecurityZone == SecurityZone.Intranet || z.SecurityZone == SecurityZone.MyComputer)
                    // Allow names on the local intranet, or this computer
                    return true;
                return false;
            }
            // All other errors are serious
            return false;
        }
        #endregion
    }
}
