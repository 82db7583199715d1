using System;
using System.Linq;
using MqCenCore;
using Xunit;
using static MqMailCheck.Tests.Mailboxes;

namespace MqMailCheck.Tests
{
    public class ImapIntakeTests
    {
        static readonly DateTimeOffset Today = DateTimeOffset.UtcNow.AddMinutes(-5);

        [Fact]
        public void NewMessagesInTheInboxBecomeTicketsOnce()
        {
            using (var helpdesk = new Helpdesk())
            {
                int[] uids = Put("support", true, Message("Printer broken", Today), Message("VPN down", Today));
                helpdesk.Pass();
                Assert.Equal(new[] { "Printer broken", "VPN down" }, helpdesk.Tickets.Select(ticket => (string)ticket.Attribute("Subject")));
                Assert.All(helpdesk.Tickets, ticket => Assert.Equal("alice@customer.test", (string)ticket.Attribute("From")));
                Assert.EndsWith("@customer.test", (string)helpdesk.Tickets[0].Attribute("CreatedFromExtEntity"));
                Assert.Equal(uids[1].ToString(), (string)helpdesk.Integration.Attribute("LastProcessedEmailUID"));

                helpdesk.Pass();
                Assert.Equal(2, helpdesk.Tickets.Length);

                Put("support", false, Message("Mail full", Today));
                helpdesk.Pass();
                Assert.Equal(3, helpdesk.Tickets.Length);
            }
        }
    }
}
