/*
 * Covers two calls made outside the ticket pass: IncomingMailMonitor.QueryEmails, which reads a
 * UID range from one mailbox and logs what it finds, and MailboxProcessor.TestOutgoing, which
 * sends a test mail with the data file's SMTP settings. Sent mail is read back from the maildir
 * that MQ_TEST_SMTP_MAILDIR names, filtered by recipient.
 */
using System;
using System.IO;
using System.Linq;
using MimeKit;
using MqCenCore;
using MqRulesNET;
using Xunit;
using static MqMailCheck.Tests.Mailboxes;

namespace MqMailCheck.Tests
{
    public class QueryAndOutgoingTests
    {
        /// <summary>
        /// Uses the first project of a fresh session; OnlyProcessMailbox picks the integration to
        /// query.
        /// </summary>
        static void Query(Helpdesk helpdesk, string mailbox, string fromUID, string toUID)
        {
            VNProject project = new MqCensusSessionCore().Projects.First();
            new IncomingMailMonitor().QueryEmails(project, new MailIntegrationParameters { OnlyProcessMailbox = mailbox }, fromUID, toUID);
        }

        /// <summary>
        /// Five messages: querying the first to third UID finds three and marks just those seen,
        /// and from the fourth to '*' finds the last two. The data file is unchanged, so querying
        /// writes no ticket or mark.
        /// </summary>
        [Fact]
        public void QueryEmailsReadsAUidRangeAndMakesNoTicket()
        {
            using (var helpdesk = new Helpdesk())
            {
                int[] uids = Put("support", true, Enumerable.Range(1, 5).Select(n => Message("Message " + n, DateTimeOffset.UtcNow)).ToArray());
                string before = File.ReadAllText(helpdesk.DataFile);
                Query(helpdesk, "support@helpdesk.test", uids[0].ToString(), uids[2].ToString());
                Assert.Contains("Found 3 emails in the range", helpdesk.Log);
                Assert.Equal(new[] { true, true, true, false, false }, uids.Select(uid => IsSeen("support", uid)));

                Query(helpdesk, "support@helpdesk.test", uids[3].ToString(), "*");
                Assert.Contains("Found 2 emails in the range", helpdesk.Log);
                Assert.True(IsSeen("support", uids[4]));
                Assert.Equal(before, File.ReadAllText(helpdesk.DataFile));
            }
        }

        /// <summary>
        /// An address with no integration logs nothing at all; a fromUID that is not a number logs
        /// a FormatException before any search, and the message stays unread.
        /// </summary>
        [Fact]
        public void QueryEmailsDoesNothingForAnUnknownAddressOrAFromUidThatIsNoNumber()
        {
            using (var helpdesk = new Helpdesk())
            {
                int[] uids = Put("support", true, Message("Unread", DateTimeOffset.UtcNow));
                Query(helpdesk, "nobody@helpdesk.test", "1", "*");
                Assert.Equal("", helpdesk.Log);

                Query(helpdesk, "support@helpdesk.test", "first", "*");
                Assert.Contains("System.FormatException", helpdesk.Log);
                Assert.DoesNotContain("Searching for emails", helpdesk.Log);
                Assert.False(IsSeen("support", uids[0]));
            }
        }

        /// <summary>
        /// The maildir keeps mail from earlier calls and tests, hence the filter on recipient.
        /// </summary>
        static MimeMessage[] Outgoing(Helpdesk helpdesk, string sendToEmail, string to)
        {
            var session = new MqCensusSessionCore();
            VNProject project = session.Projects.First();
            MqMailIntegration integration = new MqMailIntegrationManager(session, project).GetMailIntegration("support@helpdesk.test");
            new MailboxProcessor(integration, project, new MailIntegrationParameters()).TestOutgoing(sendToEmail, new SMTPSettings());
            string received = Path.Combine(Environment.GetEnvironmentVariable("MQ_TEST_SMTP_MAILDIR"), "new");
            return Directory.GetFiles(received).Select(file => MimeMessage.Load(file)).Where(message => message.To.Mailboxes.Any(mailbox => mailbox.Address == to)).ToArray();
        }

        /// <summary>
        /// A unique agent address keeps this run's mail apart. A null sendToEmail sends to
        /// TEST_EMAIL_ADDRESS, shown by that count growing by one after the call; SMTPPort 9 makes
        /// the send fail, and the failure is logged.
        /// </summary>
        [Fact]
        public void TestOutgoingSendsTheTestMailThroughTheSmtpServer()
        {
            using (var helpdesk = new Helpdesk())
            {
                string agent = "agent-" + Guid.NewGuid().ToString("N") + "@helpdesk.test";
                MimeMessage sent = Assert.Single(Outgoing(helpdesk, agent, agent));
                Assert.Equal("Test Email via SMTP", sent.Subject);
                Assert.Equal("alerts@helpdesk.test", sent.From.Mailboxes.Single().Address);
                Assert.Contains("was accepted by the email server 127.0.0.1", helpdesk.Log);

                int tests = Outgoing(helpdesk, "", MailboxProcessor.TEST_EMAIL_ADDRESS).Length;
                Assert.Equal(tests + 1, Outgoing(helpdesk, null, MailboxProcessor.TEST_EMAIL_ADDRESS).Length);

                helpdesk.Setting("SMTPPort", "9");
                Outgoing(helpdesk, agent, agent);
                Assert.Contains("The email to " + agent + " was NOT SENT successfuly.", helpdesk.Log);
            }
        }

        /// <summary>
        /// With SMTPSettingsUsesNet 0, no mail arrives and the log says the test is not supported
        /// by the other sender.
        /// </summary>
        [Fact]
        public void TestOutgoingSendsNothingUnlessSmtpSettingsUsesNet()
        {
            using (var helpdesk = new Helpdesk())
            {
                helpdesk.Setting("SMTPSettingsUsesNet", "0");
                string agent = "agent-" + Guid.NewGuid().ToString("N") + "@helpdesk.test";
                Assert.Empty(Outgoing(helpdesk, agent, agent));
                Assert.Contains("Test not supported via SMTP Chilkat", helpdesk.Log);
            }
        }
    }
}
