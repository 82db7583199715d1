using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using MqCenCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MqMailCheck.Tests
{
    /// <summary>
    /// A copy of the sample data file in a folder of its own, named by the logon info file that the
    /// service reads, and the log written while it lives.
    /// </summary>
    sealed class Helpdesk : IDisposable
    {
        public const string Host = "127.0.0.1";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "mqmailcheck-test-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter _log = new StringWriter();
        readonly TextWriter _console = Console.Out;

        /// <summary>
        /// The sample data; attributes given as name=value replace those of its integration.
        /// </summary>
        public Helpdesk(params string[] integration)
        {
            Directory.CreateDirectory(_dir);
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            File.Copy(Path.Combine(sample, "MqMailCheck.logon"), Path.Combine(_dir, "MqMailCheck.logon"));
            XDocument data = XDocument.Load(Path.Combine(sample, "data.xml"));
            foreach (string attribute in integration)
                data.Descendants("integration").Single().SetAttributeValue(attribute.Split('=')[0], attribute.Substring(attribute.IndexOf('=') + 1));
            data.Save(DataFile);
            Environment.SetEnvironmentVariable(VNLogonInfoFile.PathVariable, Path.Combine(_dir, "MqMailCheck.logon"));
            Console.SetOut(_log);
        }

        public string DataFile => Path.Combine(_dir, "data.xml");
        public string Log => _log.ToString();
        public XElement Data => XDocument.Load(DataFile).Root;
        public XElement Integration => Data.Descendants("integration").Last();
        public XElement[] Tickets => Data.Elements("project").First().Elements("record").ToArray();

        /// <summary>
        /// Changes the data file as the helpdesk's users would.
        /// </summary>
        public void Edit(Action<XElement> change)
        {
            XDocument data = XDocument.Load(DataFile);
            change(data.Root);
            data.Save(DataFile);
        }

        public void Setting(string name, string value)
        {
            Edit(data => data.Elements("setting").Single(setting => (string)setting.Attribute("name") == name).Value = value);
        }

        /// <summary>
        /// One pass over the helpdesk project, as the service runs it behind the licence.
        /// </summary>
        public void Pass(MailIntegrationParameters parameters = null)
        {
            var session = new MqCensusSessionCore();
            new IncomingMailMonitor().ProcessIntegrationsForProject(session.Projects.First(), session, parameters ?? new MailIntegrationParameters());
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Environment.SetEnvironmentVariable(VNLogonInfoFile.PathVariable, null);
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// The mailboxes of the dovecot that .ci/run starts; users and passwords are in tests/mail/passwd.
    /// </summary>
    static class Mailboxes
    {
        public static MimeMessage Message(string subject, DateTimeOffset date, string to = "support@helpdesk.test", string from = "alice@customer.test")
        {
            var message = new MimeMessage { Subject = subject, Date = date, MessageId = MimeUtils.GenerateMessageId("customer.test") };
            if (from != null)
                message.From.Add(MailboxAddress.Parse(from));
            if (to != null)
                message.To.Add(MailboxAddress.Parse(to));
            message.Body = new TextPart("plain") { Text = "Body of " + subject };
            return message;
        }

        /// <summary>
        /// Empties the user's Inbox when asked, then appends the messages; gives their UIDs.
        /// </summary>
        public static int[] Put(string user, bool empty, params MimeMessage[] messages)
        {
            return Inbox(user, inbox =>
            {
                if (empty && inbox.Count > 0)
                {
                    inbox.AddFlags(UniqueIdRange.All, MessageFlags.Deleted, true);
                    inbox.Expunge();
                }
                return messages.Select(message => (int)inbox.Append(message, MessageFlags.None, message.Date).Value.Id).ToArray();
            });
        }

        public static bool IsSeen(string user, int uid)
        {
            return Inbox(user, inbox => inbox.Fetch(new[] { new UniqueId((uint)uid) }, MessageSummaryItems.Flags).Single().Flags.Value.HasFlag(MessageFlags.Seen));
        }

        /// <summary>
        /// What dovecot has logged so far, in the file that .ci/run names.
        /// </summary>
        public static string ServerLog => File.ReadAllText(Environment.GetEnvironmentVariable("MQ_TEST_DOVECOT_LOG"));

        static T Inbox<T>(string user, Func<IMailFolder, T> work)
        {
            using (var client = new ImapClient())
            {
                client.Connect(Helpdesk.Host, 143, SecureSocketOptions.None);
                client.Authenticate(user, user + "-password");
                client.Inbox.Open(FolderAccess.ReadWrite);
                return work(client.Inbox);
            }
        }
    }
}
