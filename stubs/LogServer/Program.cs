// Stand-in for the log server that ValviZoLogTcpTarget sends to: it prints each request line it
// receives and answers 200 to a log: request, 405 to any other. No authentication, no storage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace TorneLia.Stubs
{
    public static class LogServer
    {
        public static void Main(string[] args)
        {
            // Listen on loopback at the port given, 25000 when none is.
            int port = args.Length > 0 ? int.Parse(args[0]) : 25000;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Log server listening on 127.0.0.1:" + port);

            while (true)
            {
                // Serve each connection on its own task, so several can be open at once.
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => serveClient(client));
            }
        }

        // Answers each CRLF-terminated request of one connection until the client closes it.
        private static void serveClient(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string request;

                    while ((request = readRequest(stream)) != null)
                    {
                        // Print the request line as it comes.
                        Console.WriteLine(request);

                        // Answer 200 to a log request and 405 to any other.
                        string reply = request.StartsWith("log:") ? "200\r\n" : "405\r\n";
                        byte[] replyBytes = Encoding.ASCII.GetBytes(reply);
                        stream.Write(replyBytes, 0, replyBytes.Length);
                    }
                }
                catch (IOException)
                {
                    // The client dropped the connection.
                }
            }
        }

        // Reads one request up to its CRLF, or returns null when the connection ends first.
        private static string readRequest(NetworkStream stream)
        {
            List<byte> bytes = new List<byte>();
            int value;

            while ((value = stream.ReadByte()) != -1)
            {
                bytes.Add((byte)value);

                // A CRLF ends the request; a lone CR or LF stays part of it.
                int count = bytes.Count;
                if ((count >= 2) && (bytes[count - 2] == '\r') && (bytes[count - 1] == '\n'))
                {
                    return Encoding.UTF8.GetString(bytes.ToArray(), 0, count - 2);
                }
            }

            return null;
        }
    }
}
