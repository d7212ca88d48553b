/*
 * Checks which back-office events become transactions, what each one carries and where it goes.
 * The Start helper writes Settings.xml, starts the service and waits for InitEvent = 0, so every
 * event a test appends afterwards is new to the service. Transactions are read either from what
 * StandIns' video server received or from the service's log through ServiceHost.Transactions. The
 * log also shows transactions that reach no server. Event attributes are passed to StandIns.Append
 * as name and value pairs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using iTrassir.Class;
using Xunit;

namespace Tests
{
    public class EventTests
    {
        private static terminal_item Till(StandIns standIns, string id, bool fastfood)
        {
            return new terminal_item { id = id, name = "till", TServer = "127.0.0.1", TPort = standIns.TcpPort.ToString(), fastfood = fastfood };
        }

        /// <summary>
        /// The service polling the stand-ins, with these terminals in Settings.xml, behind the
        /// licence check.
        /// </summary>
        private static ServiceHost Start(StandIns standIns, params terminal_item[] terminals)
        {
            ServiceHost service = new ServiceHost(standIns.Host);
            // Settings.xml must be written before Start, and InitEvent = 0 awaited after it, so
            // that none of the test's events counts as already held.
            ServiceHost.WriteSettings(terminals);
            service.Start();
            ServiceHost.WaitFor("InitEvent = 0");
            return service.BehindLicence();
        }

        private static string[] Types(IEnumerable<XElement> transactions)
        {
            return transactions.Select(t => (string)t.Element("event_type")).ToArray();
        }

        private static string Value(XElement transaction, string element)
        {
            // Commas become dots, so a number the service writes with a comma as its decimal
            // separator still compares equal to a value such as 3.50.
            return ((string)transaction.Element(element)).Replace(",", ".");
        }

        [Fact]
        public void RefusedLicenceIsLoggedAtStartAndEachCheckAndNothingIsSent()
        {
            using (StandIns standIns = new StandIns())
            using (ServiceHost service = new ServiceHost(standIns.Host))
            {
                ServiceHost.WriteSettings(Till(standIns, StandIns.BarTill, true));
                service.Start();
                ServiceHost.WaitFor("InitEvent = 0");
                // The licence check handler runs once more here, so the refusal line is expected
                // from the start and again from this call.
                service.Call("timerLic_Elapsed", null, null);
                ServiceHost.WaitFor("************* Trassir Connector No Lisence *****************", 2);
                standIns.Append("sessionOpened", "terminal", StandIns.BarTill, "user", StandIns.Anna);
                string log = ServiceHost.WaitFor("<event_type>pos_work_session_start</event_type>");
                Assert.Contains("*** Trassir Connector No Lisence ****", log);
                // The transaction is still built and logged, but with the licence refused none
                // reaches the video server.
                Assert.Empty(standIns.Video.Received);
            }
        }

        [Fact]
        public void CashierEventsAreSentOnceEachToTheTerminalsVideoServer()
        {
            using (StandIns standIns = new StandIns())
            using (ServiceHost service = Start(standIns, Till(standIns, StandIns.BarTill, true)))
            {
                standIns.BackOffice.EventsDelay = 1500;
                foreach (string type in new[] { "sessionOpened", "pinAuthorization", "frontLogout", "xReportPrinted", "sessionClosed", "persSessionClosed" })
                {
                    standIns.Append(type, "terminal", StandIns.BarTill, "user", StandIns.Anna, "session", "s-1");
                }
                standIns.Append("pinAuthorization", "terminal", StandIns.BarTill, "user", StandIns.Carl);
                standIns.WaitForTransactions(7);
                // Every events answer now takes 1.5 s. The count is still 7 after three more
                // seconds, which shows no event was sent twice while answers were slow.
                Thread.Sleep(3000);
                List<XElement> sent = standIns.WaitForTransactions(7);
                // Six events for one cashier plus one for another give seven transactions,
                // compared sorted because their order is not asserted.
                Assert.Equal(new[] { "pos_cashier_registration", "pos_cashier_registration", "pos_exit_from_the_system", "pos_work_session_end", "pos_work_session_start",
                    "pos_x_report", "pos_z_report" }, Types(sent).OrderBy(t => t));
                // The only cashier other than Anna Smith comes from Carl's event, and its value is
                // StandIns.Carl itself rather than a name.
                Assert.Equal(new[] { StandIns.Carl }, sent.Select(t => (string)t.Element("cashier")).Where(c => c != "Anna Smith"));
                // The socket is closed once sending ends, and the video server reads one
                // transaction per connection.
                Assert.False(((Socket)service.Field("m_socClient")).Connected);
            }
        }

        [Fact]
        public void ReceiptEventsAreSentToTheTerminalsVideoServer()
        {
            using (StandIns standIns = new StandIns())
            using (Start(standIns, Till(standIns, StandIns.HallTill, false)))
            {
                // The order number 17.000000000 is expected as the receipt name 17.
                string[] order = { "terminal", StandIns.HallTill, "user", StandIns.Anna, "orderId", "o-1", "orderNum", "17.000000000" };
                standIns.Append("orderOpened", order);
                // Dishes 2 x Latte with a sum of 7.00 is expected as quantity 2 and price 3.50,
                // that is 7.00 / 2.
                standIns.Append("addItemToOrder", order.Concat(new[] { "dishes", "2 x Latte", "sum", "7.00", "orderSumAfterDiscount", "7.00" }).ToArray());
                standIns.Append("deletedNewItems", order.Concat(new[] { "dishes", "Latte", "rowCount", "1", "sum", "3.50" }).ToArray());
                standIns.Append("deletedPrintedItems", order.Concat(new[] { "dishes", "Tea", "rowCount", "2", "sum", "3.00" }).ToArray());
                // The discount type id is sent as the discount's short name, STAFF, taken from the
                // loaded discount list.
                standIns.Append("orderDiscounted", order.Concat(new[] { "discountTypeId", StandIns.Staff, "orderSumAfterDiscount", "0.80" }).ToArray());
                standIns.Append("orderPrechequed", order.Concat(new[] { "orderSumAfterDiscount", "0.80" }).ToArray());
                // A card sum of 0E-9 is zero, so this payment gives a cash payment and a cash
                // change but no card payment.
                standIns.Append("orderPaid", order.Concat(new[] { "sumCash", "1.00", "sumCard", "0E-9", "changeSum", "0.20" }).ToArray());
                standIns.Append("orderReturned", order.Concat(new[] { "comment", "wrong order" }).ToArray());
                // Eight events give nine transactions because the paid order yields two.
                List<XElement> sent = standIns.WaitForTransactions(9);
                Assert.Equal(new[] { "POSNG_POSITION_REMOVE", "POSNG_POSITION_REMOVE", "pos_applying_discount_for_receipt", "pos_cash_change", "pos_cash_payment",
                    "pos_final_result", "pos_new_receipt_return", "pos_new_receipt_sell", "pos_position_add" }, Types(sent).OrderBy(t => t, System.StringComparer.Ordinal));
                Assert.All(sent, t => Assert.Equal("Anna Smith", (string)t.Element("cashier")));
                XElement added = sent.Single(t => (string)t.Element("event_type") == "pos_position_add");
                Assert.Equal(new[] { "2 x Latte", "2", "3.50" }, new[] { Value(added, "name"), Value(added, "quantity"), Value(added, "price") });
                Assert.Equal("STAFF", Value(sent.Single(t => (string)t.Element("event_type") == "pos_applying_discount_for_receipt"), "name"));
                Assert.Equal("17", Value(sent.Single(t => (string)t.Element("event_type") == "pos_new_receipt_sell"), "name"));
            }
        }

        [Fact]
        public void EventsOfATerminalNotInSettingsOrWithNoTServerAreNotSent()
        {
            using (StandIns standIns = new StandIns())
            using (Start(standIns, new terminal_item { id = StandIns.BarTill, TServer = "", TPort = "" }, Till(standIns, StandIns.HallTill, false)))
            {
                // This terminal id is in no Settings.xml entry.
                standIns.Append("sessionOpened", "terminal", "5b1e6c1a-0003-4c1f-9a0e-7d3b2f000003", "user", StandIns.Anna);
                // The Bar till is in Settings.xml but with empty TServer and TPort.
                standIns.Append("sessionOpened", "terminal", StandIns.BarTill, "user", StandIns.Anna);
                standIns.Append("orderPrechequed", "terminal", StandIns.BarTill, "user", StandIns.Anna, "orderId", "o-1", "orderSumAfterDiscount", "1.00");
                standIns.Append("pinAuthorization", "terminal", StandIns.HallTill, "user", StandIns.Anna);
                // Only one transaction is logged up to the Hall till's cashier registration, so
                // the earlier events made no transaction at all.
                Assert.Equal(new[] { "pos_cashier_registration" }, Types(ServiceHost.Transactions(ServiceHost.WaitFor("pos_cashier_registration"))));
                Assert.Equal(new[] { "pos_cashier_registration" }, Types(standIns.WaitForTransactions(1)));
            }
        }

        [Fact]
        public void OnAFastfoodTerminalOnlyTheFirstItemOpensTheReceipt()
        {
            using (StandIns standIns = new StandIns())
            using (Start(standIns, Till(standIns, StandIns.BarTill, true), Till(standIns, StandIns.HallTill, false)))
            {
                // The Bar till is fastfood and the Hall till is not; both orders add Tea for 1.00.
                string[] bar = { "terminal", StandIns.BarTill, "user", StandIns.Anna, "orderId", "o-1", "orderNum", "1", "dishes", "Tea", "sum", "1.00", "orderSumAfterDiscount", "1.00" };
                string[] hall = { "terminal", StandIns.HallTill, "user", StandIns.Anna, "orderId", "o-2", "orderNum", "2", "dishes", "Tea", "sum", "1.00", "orderSumAfterDiscount", "1.00" };
                standIns.Append("addItemToOrder", bar);
                standIns.Append("addItemToOrder", bar);
                standIns.Append("orderPrechequed", bar);
                standIns.Append("addItemToOrder", bar);
                standIns.Append("orderOpened", bar);
                standIns.Append("addItemToOrder", hall);
                standIns.Append("orderOpened", hall);
                standIns.Append("xReportPrinted", hall);
                string log = ServiceHost.WaitFor("pos_x_report");
                // Traced on the Bar till: the first item opens a receipt and adds itself, the
                // second only adds, the prechequed order gives the final result, the next item
                // opens a new receipt, and orderOpened gives nothing. On the Hall till the item
                // only adds, orderOpened opens the receipt, and the X report follows.
                Assert.Equal(new[] { "pos_new_receipt_sell", "pos_position_add", "pos_position_add", "pos_final_result", "pos_new_receipt_sell", "pos_position_add",
                    "pos_position_add", "pos_new_receipt_sell", "pos_x_report" }, Types(ServiceHost.Transactions(log)));
            }
        }

        [Fact]
        public void PaymentByCardAgainstPaymentInCashWithChange()
        {
            using (StandIns standIns = new StandIns())
            using (Start(standIns, Till(standIns, StandIns.HallTill, false)))
            {
                string[] order = { "terminal", StandIns.HallTill, "user", StandIns.Anna, "orderId", "o-1", "orderNum", "1" };
                // With cash at 0E-9, the 12.50 is a card payment. With 20.00 cash and 7.50 change,
                // both a cash payment and a change are sent, in event order.
                standIns.Append("orderPaid", order.Concat(new[] { "sumCash", "0E-9", "sumCard", "12.50", "changeSum", "0E-9" }).ToArray());
                standIns.Append("orderPaid", order.Concat(new[] { "sumCash", "20.00", "sumCard", "0E-9", "changeSum", "7.50" }).ToArray());
                List<XElement> sent = ServiceHost.Transactions(ServiceHost.WaitFor("pos_cash_change"));
                Assert.Equal(new[] { "pos_credit_card_payment", "pos_cash_payment", "pos_cash_change" }, Types(sent));
                Assert.Equal(new[] { "12.50", "20.00", "7.50" }, sent.Select(t => Value(t, "price")));
            }
        }

        [Fact]
        public void ControlsAreLoggedAndShutdownStopsPollingAndSending()
        {
            using (StandIns standIns = new StandIns())
            using (ServiceHost service = Start(standIns, Till(standIns, StandIns.BarTill, true)))
            {
                // The terminal timer is running before the controls are called, so a disabled
                // timer afterwards is their doing.
                Assert.True(((System.Timers.Timer)service.Field("timerT")).Enabled);
                foreach (string control in new[] { "OnPause", "OnContinue", "OnStop", "OnShutdown" })
                {
                    service.Call(control);
                }
                string log = ServiceHost.WaitFor("*** Shutdown****");
                Assert.True(log.IndexOf("*** OnPause****") < log.IndexOf("*** OnContinue****") && log.IndexOf("*** OnContinue****") < log.IndexOf("*** OnStop****"), log);
                Assert.All(new[] { "timerLic", "timeri", "timerT", "timer" }, name => Assert.False(((System.Timers.Timer)service.Field(name)).Enabled));
                standIns.Append("sessionOpened", "terminal", StandIns.BarTill, "user", StandIns.Anna);
                // Two seconds after an event is appended, the log shows no event read and the
                // video server has received nothing, so polling has stopped.
                Thread.Sleep(2000);
                Assert.DoesNotContain("xml Event", File.ReadAllText(ServiceHost.Log));
                Assert.Empty(standIns.Video.Received);
            }
        }
    }
}
