// Stand-in for QiHe.CodeLib.Net.EmailSender, an outside library that cannot be had here.
// Direct delivery: the recipient domain's mail exchangers are looked up through DnsClient and
// the message is handed to the first one that takes it over SMTP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using DnsClient;

namespace QiHe.CodeLib.Net
{
    public static class EmailSender
    {
        /// <summary>
        /// The port that mail exchangers are reached on.
        /// </summary>
        public static int SmtpPort = 25;

        /// <summary>
        /// The part after the last '@', brackets kept: user@[127.0.0.1] gives [127.0.0.1].
        /// </summary>
        public static string GetDomainName(string address)
        {
            return address.Substring(address.LastIndexOf('@') + 1).Trim();
        }

        /// <summary>
        /// Sends straight to the recipient domain's mail exchanger, in order of preference, or to
        /// the domain itself when it has none. Returns false when no host took the message.
        /// </summary>
        public static bool Send(string from, string to, string subject, string body)
        {
            try
            {
                string domain = GetDomainName(to);
                List<string> hosts = new LookupClient().Query(domain, QueryType.MX).Answers.MxRecords()
                    .OrderBy(mx => mx.Preference).Select(mx => mx.Exchange.Value.TrimEnd('.')).ToList();
                if (hosts.Count == 0)
                    hosts.Add(domain);
                foreach (string host in hosts)
                {
                    try
                    {
                        using (SmtpClient client = new SmtpClient(host, SmtpPort))
                            client.Send(from, to, subject, body);
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
