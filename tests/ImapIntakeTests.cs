/*
 * Drives the helpdesk's IMAP intake end to end: each test fills the support Inbox on the local
 * test mail server through Mailboxes, runs one or more passes through Helpdesk.Pass, then reads
 * tickets and integration attributes back from the data file and the captured log. State carries
 * from pass to pass within a test through the integration's stored UID, Failed list and the
 * server's seen flags, so the order of Put, Edit and Pass calls matters. The Inbox is shared by
 * every test, which is why most tests empty it on their first Put and why the assembly turns
 * parallel runs off.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using MqCenCore;
using Xunit;
using static MqMailCheck.Tests.Mailboxes;

namespace MqMailCheck.Tests
{
    public class ImapIntakeTests
    {
        /// <summary>
        /// Shared date for the messages these tests append, set once for the class, five minutes
        /// before it is first used.
        /// </summary>
        static readonly DateTimeOffset Today = DateTimeOffset.UtcNow.AddMinutes(-5);

        /// <summary>
        /// Ticket subjects in data-file order, so a test can check both which tickets a pass
        /// created and their order; a ticket without a Subject attribute gives null.
        /// </summary>
        static string[] Subjects(Helpdesk helpdesk)
        {
            return helpdesk.Tickets.Select(ticket => (string)ticket.Attribute("Subject")).ToArray();
        }

        /// <summary>
        /// Two messages in an emptied Inbox give two tickets and store the second UID; a second
        /// pass with no new mail adds none, so the stored UID marks where the next pass starts; a
        /// third message appended without emptying is the only one taken by the third pass.
        /// </summary>
        [Fact]
        public void NewMessagesInTheInboxBecomeTicketsOnce()
        {
            using (var helpdesk = new Helpdesk())
            {
                int[] uids = Put("support", true, Message("Printer broken", Today), Message("VPN down", Today));
                helpdesk.Pass();
                Assert.Equal(new[] { "Printer broken", "VPN down" }, Subjects(helpdesk));
                Assert.All(helpdesk.Tickets, ticket => Assert.Equal("alice@customer.test", (string)ticket.Attribute("From")));
                // CreatedFromExtEntity holds the message's Message-ID, which Mailboxes.Message
                // generates under the sender's domain, hence the suffix check.
                Assert.EndsWith("@customer.test", (string)helpdesk.Tickets[0].Attribute("CreatedFromExtEntity"));
                Assert.Equal(uids[1].ToString(), (string)helpdesk.Integration.Attribute("LastProcessedEmailUID"));

                helpdesk.Pass();
                Assert.Equal(2, helpdesk.Tickets.Length);

                Put("support", false, Message("Mail full", Today));
                helpdesk.Pass();
                Assert.Equal(3, helpdesk.Tickets.Length);
            }
        }

        /// <summary>
        /// Again reuses First's Message-ID, so it is a duplicate, and the last two lack To or From.
        /// All three fail, so Failed lists the second to fourth UIDs, space separated, and the log
        /// reports those three as marked unprocessed.
        /// </summary>
        [Fact]
        public void DuplicatesAndMessagesWithoutToOrFromFailAndAreListedForReprocessing()
        {
            using (var helpdesk = new Helpdesk())
            {
                var first = Message("First", Today);
                var again = Message("Again", Today);
                again.MessageId = first.MessageId;
                int[] uids = Put("support", true, first, again, Message("No To", Today, to: null), Message("No From", Today, from: null));
                helpdesk.Pass();
                Assert.Equal(new[] { "First" }, Subjects(helpdesk));
                Assert.Equal(string.Join(" ", uids.Skip(1)), (string)helpdesk.Integration.Attribute("Failed"));
                Assert.Contains("Integrating '3' e-mail(s) that were marked as 'unprocessed'", helpdesk.Log);
                // The last message, the one without From, is named by its UID in an error logged
                // from ProcessIntegration.
                Assert.Contains("with UID '" + uids[3] + "'. (ProcessIntegration", helpdesk.Log);
            }
        }

        /// <summary>
        /// The timestamp lies after the first message and before the other two. With only the
        /// integration's TimeStamp the earlier message is skipped; a TimestampFirstEmailToProcess
        /// four hours before overrides it and all three are taken.
        /// </summary>
        [Fact]
        public void FirstRunStartsAtTheIntegrationTimestampUnlessTheParametersGiveOne()
        {
            var timestamp = new DateTimeOffset(2026, 6, 10, 12, 0, 0, TimeSpan.Zero);
            // Appended once before either Helpdesk exists and never emptied, so both fresh data
            // files make a first run over the same three messages.
            Put("support", true, Message("Morning", timestamp.AddHours(-3)), Message("Afternoon", timestamp.AddHours(1)), Message("Next day", timestamp.AddHours(20)));
            using (var helpdesk = new Helpdesk("TimeStamp=2026-06-10T12:00:00Z"))
            {
                helpdesk.Pass();
                Assert.Equal(new[] { "Afternoon", "Next day" }, Subjects(helpdesk));
            }
            using (var helpdesk = new Helpdesk("TimeStamp=2026-06-10T12:00:00Z"))
            {
                helpdesk.Pass(new MailIntegrationParameters { TimestampFirstEmailToProcess = timestamp.AddHours(-4).UtcDateTime });
                Assert.Equal(new[] { "Morning", "Afternoon", "Next day" }, Subjects(helpdesk));
            }
        }

        /// <summary>
        /// One Inbox of three messages and three passes: the disabled integration only logs; a
        /// filter naming another mailbox processes nothing; the right mailbox with BundleSize 2
        /// takes just the first two.
        /// </summary>
        [Fact]
        public void BundleSizeDisabledIntegrationsAndOnlyProcessMailboxLimitThePass()
        {
            using (var helpdesk = new Helpdesk("Enabled=false"))
            {
                Put("support", true, Message("One", Today), Message("Two", Today), Message("Three", Today));
                helpdesk.Pass();
                Assert.Contains("Integration for email support@helpdesk.test is not enabled", helpdesk.Log);

                // Edit rewrites the data file directly, turning the integration back on as a user
                // would.
                helpdesk.Edit(data => data.Descendants("integration").Single().SetAttributeValue("Enabled", "true"));
                helpdesk.Pass(new MailIntegrationParameters { OnlyProcessMailbox = "other@helpdesk.test" });
                Assert.Empty(helpdesk.Tickets);

                helpdesk.Pass(new MailIntegrationParameters { OnlyProcessMailbox = "support@helpdesk.test", BundleSize = 2 });
                Assert.Equal(new[] { "One", "Two" }, Subjects(helpdesk));
            }
        }

        /// <summary>
        /// A plain pass sets the seen flag on the fetched message; CensusMailPeekEmails YES leaves
        /// it unread; Debug leaves it unread and every integration attribute unchanged, yet each of
        /// the three passes still creates its ticket.
        /// </summary>
        [Fact]
        public void FetchedMessagesAreMarkedSeenUnlessPeekingOrDebugging()
        {
            using (var helpdesk = new Helpdesk())
            {
                int[] uids = Put("support", true, Message("Seen", Today));
                helpdesk.Pass();
                Assert.True(IsSeen("support", uids[0]));

                helpdesk.Setting("CensusMailPeekEmails", "YES");
                uids = Put("support", false, Message("Peeked", Today));
                helpdesk.Pass();
                Assert.False(IsSeen("support", uids[0]));

                helpdesk.Setting("CensusMailPeekEmails", "NO");
                // The whole integration element before the debug pass, so the comparison below
                // proves the pass wrote no mark such as the last UID.
                string marks = helpdesk.Integration.ToString();
                uids = Put("support", false, Message("Debugged", Today));
                helpdesk.Pass(new MailIntegrationParameters { Debug = true });
                Assert.False(IsSeen("support", uids[0]));
                Assert.Equal(marks, helpdesk.Integration.ToString());
                Assert.Equal(new[] { "Seen", "Peeked", "Debugged" }, Subjects(helpdesk));
            }
        }

        /// <summary>
        /// Port 993 on the host connects with implicit TLS and port 143 in plain text, both on the
        /// first try; port 993 on the second address fails first and the log shows the retry with
        /// StartTls.
        /// </summary>
        [Theory]
        [InlineData(Helpdesk.Host, 993, false)]
        [InlineData(Helpdesk.Host, 143, false)]
        [InlineData("127.0.0.2", 993, true)]
        public void ConnectsOverImplicitTlsOrPlainTextOrRetriesWithStartTls(string host, int port, bool retried)
        {
            using (var helpdesk = new Helpdesk("Hostname=" + host, "Port=" + port))
            {
                Put("support", true, Message("Secure", Today));
                // Server log length before the pass, so the TLS check below reads only what was
                // logged during it.
                int logged = ServerLog.Length;
                helpdesk.Pass();
                Assert.Single(helpdesk.Tickets);
                Assert.Equal(retried, helpdesk.Log.Contains("Failed connecting, trying with StartTls = true"));
                Assert.Equal(port == 993, ServerLog.Substring(logged).Contains(", TLS, "));
            }
        }

        /// <summary>
        /// The data file's first item is rewritten as the proxy. Port 8888 carries the pass; Basic
        /// on port 9 fails, so no ticket is added; an empty Method makes the pass ignore the proxy,
        /// and the waiting message becomes the second ticket.
        /// </summary>
        [Fact]
        public void TheCensusMailProxyCarriesTheConnectionWhenItsMethodIsSet()
        {
            using (var helpdesk = new Helpdesk())
            {
                Action<string, int> proxy = (method, port) => helpdesk.Edit(data => data.Element("item").ReplaceAttributes(
                    new XAttribute("type", "Proxy"), new XAttribute("ID", 0), new XAttribute("Method", method),
                    new XAttribute("HostName", Helpdesk.Host), new XAttribute("Port", port)));
                Put("support", true, Message("Through the proxy", Today));
                proxy("Basic", 8888);
                helpdesk.Pass();
                Assert.Single(helpdesk.Tickets);

                Put("support", false, Message("Proxy closed", Today));
                proxy("Basic", 9);
                helpdesk.Pass();
                Assert.Single(helpdesk.Tickets);

                proxy("", 9);
                helpdesk.Pass();
                Assert.Equal(2, helpdesk.Tickets.Length);
            }
        }

        /// <summary>
        /// The integration's Password is deliberately not the token; the helper record's
        /// AccessToken is used instead, and the user's test password serves as a token the server
        /// accepts. A good token shows an XOAUTH2 login in the server log and no AUTHENTICATE in
        /// ours; a wrong one adds no ticket and logs an imap error.
        /// </summary>
        [Fact]
        public void AnIntegrationHelperRecordLogsInWithItsAccessTokenThroughXoauth2()
        {
            using (var helpdesk = new Helpdesk("Mailbox=oauth", "Password=not-the-token"))
            {
                // Replaces every node of the last project with one helper record, ID 10, that
                // carries the token.
                Action<string> token = accessToken => helpdesk.Edit(data => data.Elements("project").Last().ReplaceNodes(
                    new XElement("record", new XAttribute("ID", 10), new XAttribute("AccessToken", accessToken))));
                Put("oauth", true, Message("Token", Today));
                token("oauth-password");
                helpdesk.Pass();
                Assert.Single(helpdesk.Tickets);
                Assert.Contains("user=<oauth>, method=XOAUTH2", ServerLog);
                Assert.DoesNotContain("AUTHENTICATE", helpdesk.Log);

                Put("oauth", false, Message("Wrong token", Today));
                token("wrong-token");
                helpdesk.Pass();
                Assert.Single(helpdesk.Tickets);
                Assert.Contains("Error from imap:", helpdesk.Log);
            }
        }

        [Fact]
        public void AnAuthorizationFlowThatFailsToStartGivesNoFlow()
        {
            // Flow is reached by reflection; GetFlow, given a new OAuth2 object, is expected to
            // return null rather than throw.
            object flow = Activator.CreateInstance(typeof(IncomingMailMonitor).Assembly.GetType("MqMailCheck.Flow"));
            Assert.Null(flow.GetType().GetMethod("GetFlow").Invoke(flow, new object[] { new Chilkat.OAuth2() }));
        }

        /// <summary>
        /// Two copies of the integration with other ConfigurationItemIDs go first in the project,
        /// one with a wrong password and one on an address where the connection is refused. Both
        /// errors are logged, and the original integration after them still takes the message in.
        /// </summary>
        [Fact]
        public void AWrongPasswordOrAnUnreachableHostIsLoggedAndThePassGoesOn()
        {
            using (var helpdesk = new Helpdesk())
            {
                Func<int, string, string, XElement> broken = (id, name, value) =>
                {
                    // The XElement copy constructor copies the element, so the changes below leave
                    // the file's integration untouched until the copies are added.
                    var integration = new XElement(helpdesk.Integration);
                    integration.SetAttributeValue("ConfigurationItemID", id);
                    integration.SetAttributeValue(name, value);
                    return integration;
                };
                helpdesk.Edit(data => data.Element("project").AddFirst(broken(8, "Password", "wrong"), broken(9, "Hostname", "127.0.0.3")));
                Put("support", true, Message("Still taken in", Today));
                helpdesk.Pass();
                Assert.Equal(new[] { "Still taken in" }, Subjects(helpdesk));
                Assert.Contains("Error from imap:Authentication failed.", helpdesk.Log);
                Assert.Contains("Error on Iniatilize:Connection refused", helpdesk.Log);
            }
        }
    }
}
