using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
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

        public ServiceHost(string backOffice, string password = "resto#test")
        {
            foreach (string name in new[] { "WindowsService.log", "Settings.xml", "iikoHost.xml" })
            {
                File.Delete(Path.Combine(Dir, name));
            }
            if (backOffice != null)
            {
                File.WriteAllText(Path.Combine(Dir, "iikoHost.xml"), "<iikohost><serviceHost>" + backOffice
                    + "</serviceHost><login>admin</login><passw>" + password + "</passw></iikohost>");
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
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
        /// The log once it holds the text, within the seconds given; fails the test otherwise.
        /// </summary>
        public static string WaitFor(string text, int seconds = 20)
        {
            string log = "";
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                log = File.Exists(Log) ? File.ReadAllText(Log) : "";
                if (log.Contains(text)) { return log; }
            }
            Assert.Fail("no \"" + text + "\" in the log:\n" + log);
            return log;
        }

        public void Dispose()
        {
            Call("OnShutdown");
        }
    }
}
