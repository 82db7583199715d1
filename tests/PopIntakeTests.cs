/*
 * Checks POP3 intake against the same test server through the Helpdesk and Mailboxes helpers; the
 * Pop3 attributes point the sample integration at the pop user on port 1110.
 */
using System;
using System.Linq;
using Xunit;
using static MqMailCheck.Tests.Mailboxes;

namespace MqMailCheck.Tests
{
    public class PopIntakeTests
    {
        static readonly string[] Pop3 = { "Mailbox=pop", "Password=pop-password", "Port=1110" };

        /// <summary>
        /// Each message taken adds one space-separated entry to Seen, and a second pass over the
        /// same mailbox adds no ticket.
        /// </summary>
        [Fact]
        public void NewMessagesInAPop3MailboxBecomeTicketsOnce()
        {
            using (var helpdesk = new Helpdesk(Pop3))
            {
                Put("pop", true, Message("Laptop slow", DateTimeOffset.UtcNow), Message("New account", DateTimeOffset.UtcNow));
                helpdesk.Pass();
                Assert.Equal(new[] { "Laptop slow", "New account" }, helpdesk.Tickets.Select(ticket => (string)ticket.Attribute("Subject")));
                Assert.Equal(2, ((string)helpdesk.Integration.Attribute("Seen")).Split(' ').Length);

                helpdesk.Pass();
                Assert.Equal(2, helpdesk.Tickets.Length);
            }
        }

        /// <summary>
        /// A message dated before the integration's timestamp makes no ticket, yet it is recorded
        /// in both Seen and Failed with the same non-empty value.
        /// </summary>
        [Fact]
        public void AMessageOlderThanTheIntegrationTimestampFails()
        {
            using (var helpdesk = new Helpdesk(Pop3))
            {
                Put("pop", true, Message("Last year", new DateTimeOffset(2025, 12, 1, 9, 0, 0, TimeSpan.Zero)));
                helpdesk.Pass();
                Assert.Empty(helpdesk.Tickets);
                Assert.Equal((string)helpdesk.Integration.Attribute("Seen"), (string)helpdesk.Integration.Attribute("Failed"));
                Assert.NotEmpty((string)helpdesk.Integration.Attribute("Failed"));
            }
        }
    }
}
