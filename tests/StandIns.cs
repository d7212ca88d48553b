using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The back-office and video stand-ins on free ports of this machine, with a copy of the
    /// sample data that a test may add events to.
    /// </summary>
    class StandIns : IDisposable
    {
        public const string BarTill = "5b1e6c1a-0001-4c1f-9a0e-7d3b2f000001";
        public const string HallTill = "5b1e6c1a-0002-4c1f-9a0e-7d3b2f000002";
        public const string Anna = "7c2f8d2b-0001-4e2a-8b1f-6e4c3a000001";
        public const string Carl = "7c2f8d2b-0003-4e2a-8b1f-6e4c3a000003";
        public const string Staff = "9d3a0e3c-0001-4f3b-9c2a-5f5d4b000001";
        public readonly string Data = Path.Combine(ServiceHost.Dir, "data.xml");
        public readonly int HttpPort = ServiceHost.FreePort();
        public readonly int TcpPort = ServiceHost.FreePort();
        public readonly BackOffice BackOffice;
        public readonly VideoServer Video;

        public StandIns(string login = "admin", string password = "resto#test")
        {
            XElement data = XElement.Load(Path.Combine(ServiceHost.Dir, "backoffice.xml"));
            data.Element("login").SetAttributeValue("name", login);
            data.Element("login").SetAttributeValue("password", password);
            data.Save(Data);
            BackOffice = new BackOffice(Data, HttpPort);
            BackOffice.Start();
            Video = new VideoServer(TcpPort);
            Video.Start();
        }

        public string Host
        {
            get { return "127.0.0.1:" + HttpPort; }
        }

        /// <summary>
        /// Appends an event of the type, with attribute names and values in pairs.
        /// </summary>
        public void Append(string type, params string[] attributes)
        {
            XElement data = XElement.Load(Data);
            data.Element("events").Add(new XElement("event", new XElement("id", Guid.NewGuid()), new XElement("date", DateTime.Now),
                new XElement("type", type), Enumerable.Range(0, attributes.Length / 2).Select(i =>
                    new XElement("attribute", new XElement("name", attributes[2 * i]), new XElement("value", attributes[2 * i + 1])))));
            data.Save(Data);
        }

        /// <summary>
        /// The transactions that the video stand-in received, once there are as many as asked,
        /// within 20 seconds; fails the test otherwise.
        /// </summary>
        public List<XElement> WaitForTransactions(int count)
        {
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(100))
            {
                lock (Video.Received)
                {
                    if (Video.Received.Count >= count) { return Video.Received.Select(XElement.Parse).ToList(); }
                }
            }
            Assert.Fail(count + " transactions wanted, " + Video.Received.Count + " received");
            return null;
        }

        public void Dispose()
        {
            BackOffice.Stop();
            Video.Stop();
        }
    }
}
