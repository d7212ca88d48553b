using System;
using System.IO;
using System.Reflection;

namespace DocLoader
{
    /// <summary>
    /// The service's log: dated lines with their level, in WindowsService.log beside the exe.
    /// </summary>
    public class Logger
    {
        private static Logger instance;
        private static readonly object sync = new object();
        private string location;

        public static Logger getInstance()
        {
            lock (sync)
            {
                if (instance == null) { instance = new Logger(); }
                return instance;
            }
        }

        /// <summary>
        /// Sets the log file going; append keeps what an earlier run wrote, else it starts empty.
        /// </summary>
        public void initialize(bool append)
        {
            lock (sync)
            {
                location = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log");
                if (!append) { File.WriteAllText(location, ""); }
            }
        }

        public void info(string message)
        {
            write("INFO", message);
        }

        public void error(string message)
        {
            write("ERROR", message);
        }

        private void write(string level, string message)
        {
            lock (sync)
            {
                File.AppendAllText(location, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
