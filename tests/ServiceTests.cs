/*
 * Runs the scheduled start while the licence refuses its user: no project is processed, the
 * integrity checker still starts, and the data file is left as it was.
 */
using System.IO;
using Xunit;

namespace MqMailCheck.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ScheduledPassProcessesNoProjectWhileTheLicenceIsRefused()
        {
            using (var helpdesk = new Helpdesk())
            {
                string before = File.ReadAllText(helpdesk.DataFile);
                new IncomingMailMonitor().Start();
                Assert.Contains("licence connection for user mqservice is refused", helpdesk.Log);
                Assert.DoesNotContain("Processing project", helpdesk.Log);
                Assert.Contains("starting IncomingEmailIntegrityChecker", helpdesk.Log);
                Assert.Equal(before, File.ReadAllText(helpdesk.DataFile));
            }
        }
    }
}
