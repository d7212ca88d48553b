// Stand-in for the video server that takes POS transactions over TCP, which can't be had here:
// a plain listener that prints each transaction it receives, as it arrives.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class VideoServer
    {
        private readonly TcpListener listener;
        public readonly List<string> Received = new List<string>();

        public VideoServer(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(state => Read(client));
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        /// <summary>
        /// The service sends one transaction a connection: read up to the transaction's end,
        /// print it, and close.
        /// </summary>
        private void Read(TcpClient client)
        {
            using (client)
            {
                StringBuilder text = new StringBuilder();
                byte[] buffer = new byte[4096];
                int read;
                while (!text.ToString().Contains("</transaction>") && (read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    text.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }
                lock (Received) { Received.Add(text.ToString()); }
                Console.WriteLine("transaction from " + client.Client.RemoteEndPoint + ":" + Environment.NewLine + text);
            }
        }
    }
}
