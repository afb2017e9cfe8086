using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TorneLia.Tests
{
    // Loopback listener that records each request line and answers them with the given replies in
    // turn, the last one repeated.
    public sealed class RecordingListener : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string[] replies;
        private readonly List<string> lines = new List<string>();
        private int connections;

        public RecordingListener(int port, params string[] replies)
        {
            this.replies = replies;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(acceptClients);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        // Waits until at least count lines arrived or the timeout passed, and returns a copy.
        public List<string> WaitForLines(int count, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while ((Lines.Count < count) && (DateTime.UtcNow < end))
            {
                Thread.Sleep(50);
            }

            return Lines;
        }

        public List<string> Lines
        {
            get
            {
                lock (lines)
                {
                    return new List<string>(lines);
                }
            }
        }

        // Number of connections accepted so far.
        public int Connections
        {
            get { return Volatile.Read(ref connections); }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        // Serves every connection the target opens until the listener stops.
        private async Task acceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    Interlocked.Increment(ref connections);
                    _ = Task.Run(() => serveClient(client));
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        // Records each request line and answers it.
        private void serveClient(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream()))
            using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string reply;
                        lock (lines)
                        {
                            lines.Add(line);
                            reply = replies[Math.Min(lines.Count, replies.Length) - 1];
                        }

                        writer.Write(reply + "\r\n");
                    }
                }
                catch (IOException)
                {
                    // The target dropped the connection.
                }
            }
        }
    }
}
