/*
 * Starts two local SMTP servers and sends alarm e-mails through them, once relayed through a
 * configured server and once delivered straight to a host. SmtpServer starts one python3 process
 * per port and gathers their standard output into one shared buffer under a lock. WaitFor polls
 * that buffer for the expected text. The last test checks that SMTP settings, including the
 * encrypted password, are written to the store and read back.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace TView.Tests
{
    /// <summary>
    /// An SMTP server on loopback (Debian's python3-aiosmtpd) that prints what it receives.
    /// </summary>
    public class SmtpServer : IDisposable
    {
        /// <summary>
        /// The relay test sends to this port as its configured SMTP server; direct delivery uses
        /// DirectPort.
        /// </summary>
        public const int Port = 2525;
        public const int DirectPort = 2526;
        private Process[] _servers;
        private StringBuilder _received = new StringBuilder();

        public SmtpServer()
        {
            _servers = new Process[] { Start(Port), Start(DirectPort) };
            // A fixed wait for both servers to start listening; nothing checks that they are
            // ready.
            Thread.Sleep(1500);
        }

        private Process Start(int port)
        {
            // -u keeps Python's output unbuffered so received mail shows up at once; -l sets the
            // listen address and port.
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + port);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            // Handlers for both processes run on pool threads and share one buffer, so each append
            // takes the lock.
            process.OutputDataReceived += (sender, e) => { lock (_received) _received.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// What the servers have received, once it holds the text or after 20 seconds.
        /// </summary>
        public string WaitFor(string text)
        {
            // 200 polls 100 ms apart give the 20-second limit.
            for (int i = 0; i < 200; i++)
            {
                lock (_received)
                    if (_received.ToString().Contains(text))
                        break;
                Thread.Sleep(100);
            }
            lock (_received)
                return _received.ToString();
        }

        public void Dispose()
        {
            foreach (Process p in _servers)
            {
                // Kill throws if the process has already exited; that error is ignored so the
                // other server still gets stopped.
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }
    }

    public class EmailTests : IClassFixture<SmtpServer>
    {
        private SmtpServer smtp;

        public EmailTests(SmtpServer smtp)
        {
            this.smtp = smtp;
        }

        /// <summary>
        /// Body must appear in every received mail, which the tests check with "Footer from the
        /// settings".
        /// </summary>
        private static EmailAlert Alert(string send_to)
        {
            EmailAlert alert = new EmailAlert();
            alert.ReplyToAddress = "tview@localhost";
            alert.SendTo = send_to;
            alert.Subject = "TView alarm";
            alert.Body = "Footer from the settings";
            return alert;
        }

        [Fact]
        public void AlertGoesThroughTheSmtpServer()
        {
            EmailAlert alert = Alert("ops@example.com");
            alert.UseSmtpServer = true;
            alert.SmtpServer = "127.0.0.1";
            alert.SmtpPort = SmtpServer.Port;
            // Mono has no default credentials for an SMTP client.
            alert.SmtpUseDefaultCredentials = false;
            alert.Send("Relay: high alarm on Lab sensor 2");
            string received = smtp.WaitFor("Relay: high alarm");
            Assert.Contains("Relay: high alarm on Lab sensor 2", received);
            Assert.Contains("Footer from the settings", received);
            Assert.Contains("ops@example.com", received);
        }

        [Fact]
        public void AlertIsDeliveredDirectlyToABracketedHost()
        {
            // A static setting, so it stays in force for later direct sends in the same process.
            QiHe.CodeLib.Net.EmailSender.SmtpPort = SmtpServer.DirectPort;
            // The bracketed address literal makes the recipient's host loopback itself, so direct
            // delivery reaches the local server.
            EmailAlert alert = Alert("ops@[127.0.0.1]");
            alert.UseSmtpServer = false;
            alert.Send("Direct: battery low on Lab");
            string received = smtp.WaitFor("Direct: battery low");
            Assert.Contains("Direct: battery low on Lab", received);
            Assert.Contains("Footer from the settings", received);
        }

        [Fact]
        public void SettingsAreStoredWithTheirPassword()
        {
            EmailAlertSingleton settings = EmailAlertSingleton.Instance;
            settings.SmtpServer = "mail.example.com";
            settings.SmtpPort = 587;
            settings.SmtpUsername = "ops";
            settings.SmtpPassword = StringEncrypt.ToSecureString("s3cret");

            // Nothing is saved explicitly, so the setters on the singleton must write the store
            // themselves.
            EmailAlertConfiguration stored = StoreTests.ReadStore<EmailAlertConfigurationSection>("_alert", "EmailAlert").EmailAlertConfiguration;
            Assert.Equal("mail.example.com", stored.SmtpServer);
            Assert.Equal(587, stored.SmtpPort);
            Assert.Equal("ops", stored.SmtpUsername);
            // SecureStringToBSTR copies the plain text into unmanaged memory; ZeroFreeBSTR in
            // finally wipes and frees it.
            IntPtr p = Marshal.SecureStringToBSTR(new EmailAlert(stored).SmtpPassword);
            try
            {
                Assert.Equal("s3cret", Marshal.PtrToStringBSTR(p));
            }
            finally
            {
                Marshal.ZeroFreeBSTR(p);
            }
        }
    }
}
