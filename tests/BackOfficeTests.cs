/*
 * Checks the service's start-up against the back-office: the host file's defaults, terminals added
 * to Settings.xml, cashiers and discounts loaded, metadata and login tried again after failing,
 * and Settings.xml reread on the terminal timer. Files the service reads at start are written
 * before Start. Each log line is awaited with ServiceHost.WaitFor before anything that depends on
 * it is asserted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using iTrassir.Class;
using Xunit;

namespace Tests
{
    public class BackOfficeTests
    {
        [Fact]
        public void IikoHostXmlIsWrittenWithDefaultsThenItsHostLoginAndPasswordAreUsed()
        {
            using (StandIns standIns = new StandIns("manager", "s3cret"))
            using (ServiceHost service = new ServiceHost(null))
            {
                // Only InitHost runs here, so the host file read next holds just what it writes,
                // before any login.
                service.Call("InitHost");
                string host = File.ReadAllText(Path.Combine(ServiceHost.Dir, "iikoHost.xml"));
                Assert.Contains("<serviceHost>127.0.0.1:8080</serviceHost>", host);
                Assert.Contains("<login>admin</login>", host);
                Assert.Contains("<passw>resto#test</passw>", host);

                // The file is rewritten with the name and password StandIns was built with,
                // because the back-office gives a token only to that pair.
                ServiceHost.WriteHost(standIns.Host, "manager", "s3cret");
                service.Start();
                ServiceHost.WaitFor("Load record Group = 1");
                // Both terminals are in Settings.xml once the first group has loaded, so login,
                // metadata and terminal writing all went through the rewritten host.
                Assert.Equal(2, ServiceHost.ReadSettings().Count);
            }
        }

        [Fact]
        public void TerminalsMissingFromSettingsAreWrittenAndCashiersAndDiscountsLoaded()
        {
            using (StandIns standIns = new StandIns())
            using (ServiceHost service = new ServiceHost(standIns.Host).Start())
            {
                ServiceHost.WaitFor("Load record Group = 1");
                List<terminal_item> terminals = ServiceHost.ReadSettings();
                Assert.Equal(new[] { "Bar till", "Hall till" }, terminals.Select(t => t.name));
                Assert.Equal(new[] { StandIns.BarTill, StandIns.HallTill }, terminals.Select(t => t.id));
                // The service writes each terminal it adds as fastfood with no server, so nothing
                // for it is sent until TServer and TPort are filled in.
                Assert.All(terminals, t => Assert.True(t.fastfood && t.TServer == "" && t.TPort == ""));
                Assert.Equal(new[] { "Anna Smith", "Boris Brown" }, ServiceHost.Values(service.Field("UserList"), "name"));
                Assert.Equal(new[] { "STAFF", "HAPPY" }, ServiceHost.Values(service.Field("DiscountList"), "shname"));
            }
        }

        [Fact]
        public void TerminalsAlreadyInSettingsAreKeptLoadedAndReloaded()
        {
            using (StandIns standIns = new StandIns())
            using (ServiceHost service = new ServiceHost(standIns.Host))
            {
                ServiceHost.WriteSettings(new terminal_item { id = StandIns.BarTill, name = "Bar", TServer = "127.0.0.1", TPort = "9100" });
                File.AppendAllText(Path.Combine(ServiceHost.Dir, "Settings.xml"), "\n<!-- " + new string('.', 300) + " -->");
                service.Start();
                Assert.Contains("Init Terminal", ServiceHost.WaitFor("Load record Group = 1"));
                List<terminal_item> terminals = ServiceHost.ReadSettings();
                Assert.Equal(new[] { StandIns.BarTill, StandIns.HallTill }, terminals.Select(t => t.id));
                // The Bar till keeps the port it had, and the Hall till, added at start, gets an
                // empty one.
                Assert.Equal(new[] { "9100", "" }, terminals.Select(t => t.TPort));
                // TerminalList holds only the terminal that was in Settings.xml before start.
                Assert.Equal(new[] { "Bar" }, ServiceHost.Values(service.Field("TerminalList"), "name"));

                terminals[0].TPort = "9200";
                ServiceHost.WriteSettings(terminals.ToArray());
                // The timer handler is called directly with a null sender and null arguments, so
                // Settings.xml is reread at once; the new port and the Hall till then show in
                // TerminalList.
                service.Call("timerT_Elapsed", null, null);
                Assert.Equal(new[] { "9200", "" }, ServiceHost.Values(service.Field("TerminalList"), "TPort"));
                Assert.Contains("Update Terminal", File.ReadAllText(ServiceHost.Log));
            }
        }

        [Fact]
        public void LoginLoadsMetadataOnceItIsServedAndSkipsTheEventsAlreadyHeld()
        {
            using (StandIns standIns = new StandIns())
            using (ServiceHost service = new ServiceHost(standIns.Host))
            {
                ServiceHost.WriteSettings(new terminal_item { id = StandIns.BarTill, name = "Bar till", TServer = "", TPort = "" });
                standIns.Append("sessionOpened", "terminal", StandIns.BarTill, "user", StandIns.Anna);
                XElement data = XElement.Load(standIns.Data);
                // With groupsList removed, the back-office's metadata answer fails. The service
                // logs that no server is connected and keeps trying until the element is saved
                // back.
                XElement groups = data.Element("groupsList");
                groups.Remove();
                data.Save(standIns.Data);
                service.Start();
                ServiceHost.WaitFor("*** No server Connected ****");
                data.Add(groups);
                data.Save(standIns.Data);
                Assert.Contains("Load record Group = 1", ServiceHost.WaitFor("InitEvent = 1"));
                standIns.Append("pinAuthorization", "terminal", StandIns.BarTill, "user", StandIns.Anna);
                // The sessionOpened event appended before start is counted by InitEvent but yields
                // no work-session-start transaction, while the later pinAuthorization yields a
                // cashier registration.
                Assert.DoesNotContain("pos_work_session_start", ServiceHost.WaitFor("pos_cashier_registration"));
            }
        }

        [Fact]
        public void WrongPasswordGetsNoTokenAndIsTriedAgain()
        {
            using (StandIns standIns = new StandIns())
            using (new ServiceHost(standIns.Host, "admin", "wrong").Start())
            {
                // No group has loaded by the time the refusal line appears, so without a token the
                // service goes no further.
                Assert.DoesNotContain("Load record Group", ServiceHost.WaitFor("*** No get token ****", 2));
            }
        }
    }
}
