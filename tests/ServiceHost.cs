using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using iTrassir.Class;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the service as its host does (OnStart), with the iikoHost.xml a test writes beside
    /// the exe, and reads the log the service writes there.
    /// </summary>
    class ServiceHost : IDisposable
    {
        public static readonly Type Service = Type.GetType("WindowsService.WindowsService, WindowsService", true);
        public static readonly string Dir = Path.GetDirectoryName(Service.Assembly.Location);
        public static readonly string Log = Path.Combine(Dir, "WindowsService.log");
        public readonly object Instance = Activator.CreateInstance(Service, true);

        public ServiceHost(string backOffice, string login = "admin", string password = "resto#test")
        {
            FieldOf("Revision").SetValue(null, 0);
            foreach (string name in new[] { "WindowsService.log", "Settings.xml", "iikoHost.xml" })
            {
                File.Delete(Path.Combine(Dir, name));
            }
            if (backOffice != null)
            {
                WriteHost(backOffice, login, password);
            }
        }

        public static void WriteHost(string backOffice, string login, string password)
        {
            File.WriteAllText(Path.Combine(Dir, "iikoHost.xml"), "<iikohost><serviceHost>" + backOffice
                + "</serviceHost><login>" + login + "</login><passw>" + password + "</passw></iikohost>");
        }

        /// <summary>
        /// A port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            Random random = new Random();
            while (true)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, random.Next(10000, 32000));
                try
                {
                    listener.Start();
                    listener.Stop();
                    return ((IPEndPoint)listener.LocalEndpoint).Port;
                }
                catch (SocketException)
                {
                }
            }
        }

        public static void WriteSettings(params terminal_item[] terminals)
        {
            using (FileStream stream = File.Create(Path.Combine(Dir, "Settings.xml")))
            {
                new XmlSerializer(typeof(List<terminal_item>)).Serialize(stream, new List<terminal_item>(terminals));
            }
        }

        public static List<terminal_item> ReadSettings()
        {
            using (FileStream stream = File.OpenRead(Path.Combine(Dir, "Settings.xml")))
            {
                return (List<terminal_item>)new XmlSerializer(typeof(List<terminal_item>)).Deserialize(stream);
            }
        }

        private static FieldInfo FieldOf(string name)
        {
            return Service.GetField(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// A field of the service, static or of this instance.
        /// </summary>
        public object Field(string name)
        {
            return FieldOf(name).GetValue(Instance);
        }

        /// <summary>
        /// Sets the service's lic: a test that sends begins behind the licence check, which the
        /// stand-in refuses.
        /// </summary>
        public ServiceHost BehindLicence()
        {
            FieldOf("lic").SetValue(Instance, true);
            return this;
        }

        /// <summary>
        /// The transactions that the log shows, in the order they were handled.
        /// </summary>
        public static List<XElement> Transactions(string log)
        {
            return Regex.Matches(log, @"xml Event = (<\?xml.*?</transaction>)", RegexOptions.Singleline).Cast<Match>()
                .Select(m => XElement.Parse(m.Groups[1].Value)).ToList();
        }

        /// <summary>
        /// The values of one property of each item of a list.
        /// </summary>
        public static List<string> Values(object list, string property)
        {
            List<string> values = new List<string>();
            foreach (object item in (IEnumerable)list)
            {
                values.Add((string)item.GetType().GetProperty(property).GetValue(item));
            }
            return values;
        }

        public object Call(string method, params object[] args)
        {
            return Service.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Instance, args);
        }

        public ServiceHost Start()
        {
            Call("OnStart", new object[] { new string[0] });
            return this;
        }

        /// <summary>
        /// The log once it holds the text as many times as asked, within 20 seconds; fails the
        /// test otherwise.
        /// </summary>
        public static string WaitFor(string text, int times = 1)
        {
            string log = "";
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(100))
            {
                log = File.Exists(Log) ? File.ReadAllText(Log) : "";
                if (log.Split(new[] { text }, StringSplitOptions.None).Length > times) { return log; }
            }
            Assert.Fail(times + " times \"" + text + "\" wanted in the log:\n" + log);
            return log;
        }

        public void Dispose()
        {
            Call("OnShutdown");
        }
    }
}
