/*
 * Starts the service against a back-office address where nothing listens, waits for the token
 * failure in the log, then checks that the banner, licence and terminal-error lines appear in that
 * order.
 */
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLogsBannerThenLicenceSettingsAndKeepsTryingTheBackOffice()
        {
            // A just-freed port gives a back-office address that refuses connections.
            using (new ServiceHost("127.0.0.1:" + ServiceHost.FreePort()).Start())
            {
                string log = ServiceHost.WaitFor("*** No get token ****");
                int banner = log.IndexOf("Current version  is: 1.0.0.0");
                Assert.True(banner >= 0, log);
                // IndexOf gives -1 for missing text, so comparing with a found position checks
                // both presence and order.
                Assert.True(log.IndexOf("No Lisence") > banner, log);
                Assert.True(log.IndexOf("ReturnTerminal error") > log.IndexOf("No Lisence"), log);
            }
        }
    }
}
