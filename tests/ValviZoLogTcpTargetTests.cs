using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog;
using Xunit;

namespace TorneLia.Tests
{
    // The tests share LogManager.Configuration and the target's static name, so they stay in one
    // class, which xunit runs one test at a time.
    public sealed class ValviZoLogTcpTargetTests : IDisposable
    {
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(5);

        public void Dispose()
        {
            LogManager.Configuration = null;
        }

        [Fact]
        public void EntriesArriveOnceInOrderWithTheirProperties()
        {
            using (RecordingListener listener = new RecordingListener(0, "200"))
            {
                Logger logger = configure(listener.Port);
                List<string> expected = new List<string>();

                // Log a dozen entries in one quick loop, one with an exception and one with a CRLF.
                for (int i = 1; i <= 12; i++)
                {
                    string message = "entry" + i.ToString("00");
                    if (i == 5)
                    {
                        logger.Error(new InvalidOperationException("failed"), message);
                        expected.Add(expectedLine("Error", message, "alice", "System.InvalidOperationException"));
                    }
                    else if (i == 8)
                    {
                        logger.Info(message + "\r\nsecond line");
                        expected.Add(expectedLine("Info", message + ",second line", "alice", ""));
                    }
                    else
                    {
                        logger.Info(message);
                        expected.Add(expectedLine("Info", message, "alice", ""));
                    }
                }

                Assert.Equal(expected, listener.WaitForLines(12, timeout));
            }
        }

        [Fact]
        public void SetPropertyChangesEntriesSentAfterwards()
        {
            using (RecordingListener listener = new RecordingListener(0, "200"))
            {
                Logger logger = configure(listener.Port);
                logger.Info("before");
                listener.WaitForLines(1, timeout);

                // Let the sender end its batch: an entry queued while it ends waits for the next Write.
                Thread.Sleep(500);

                // UserId is one of the five names; Language is not, so it stays as configured.
                ValviZoLogTcpTarget.SetProperty("UserId", "bob");
                ValviZoLogTcpTarget.SetProperty("Language", "Java");
                logger.Info("after");

                List<string> expected = new List<string>
                {
                    expectedLine("Info", "before", "alice", ""),
                    expectedLine("Info", "after", "bob", "")
                };
                Assert.Equal(expected, listener.WaitForLines(2, timeout));
            }
        }

        [Fact]
        public void EntryLoggedWhileServerIsDownArrivesWhenItStarts()
        {
            // Find a loopback port that nothing listens on.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Logger logger = configure(port);
            logger.Info("while down");
            Thread.Sleep(1000);

            // The target retries every 5 s.
            using (RecordingListener listener = new RecordingListener(port, "200"))
            {
                List<string> expected = new List<string> { expectedLine("Info", "while down", "alice", "") };
                Assert.Equal(expected, listener.WaitForLines(1, TimeSpan.FromSeconds(15)));
            }
        }

        [Fact]
        public void FailedRepliesAreRetriedWithA5sPauseAfter100InARow()
        {
            // A busy reply, then unreadable ones, then acceptance.
            List<string> replies = new List<string> { "503" };
            replies.AddRange(Enumerable.Repeat("abc", 100));
            replies.Add("200");

            using (RecordingListener listener = new RecordingListener(0, replies.ToArray()))
            {
                Logger logger = configure(listener.Port);
                logger.Info("retried");

                // The first 100 tries come at once, then each further one after 5 s.
                Assert.Equal(100, listener.WaitForLines(100, timeout).Count);
                Thread.Sleep(1000);
                Assert.Equal(100, listener.Lines.Count);
                Assert.Equal(101, listener.WaitForLines(101, TimeSpan.FromSeconds(10)).Count);
                Thread.Sleep(1000);
                Assert.Equal(101, listener.Lines.Count);
                Assert.Equal(102, listener.WaitForLines(102, TimeSpan.FromSeconds(10)).Count);
                Assert.All(listener.Lines, line => Assert.Equal(expectedLine("Info", "retried", "alice", ""), line));

                // Once the entry is accepted, the sender ends instead of reconnecting again and again.
                Thread.Sleep(1000);
                Assert.Equal(3, listener.Connections);
            }
        }

        [Fact]
        public void RefusedRequestStopsSending()
        {
            using (RecordingListener listener = new RecordingListener(0, "500"))
            {
                Logger logger = configure(listener.Port);
                logger.Info("refused");
                listener.WaitForLines(1, timeout);
                Thread.Sleep(500);

                logger.Info("dropped");
                Thread.Sleep(2000);

                Assert.Equal(new List<string> { expectedLine("Info", "refused", "alice", "") }, listener.Lines);
            }
        }

        // Loads an NLog XML configuration that adds the target as the example does.
        private static Logger configure(int port)
        {
            // The layout's spaces at both ends are trimmed by the target.
            string xml =
                "<nlog xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" +
                "<extensions><add assembly='ValviZoLogTcpTarget' /></extensions>" +
                "<targets><target xsi:type='ValviZoLogTcpTarget' name='valvizo' InternalName='valvizo'" +
                " Host='localhost' Port='" + port + "' AppId='Sales' VersionNumber='2.0.1'" +
                " InstanceId='production' UserId='alice' Category='Exchange' Language='CSharp'" +
                " layout=' ${level}|${message}|${event-properties:appId}|${event-properties:instanceId}" +
                "|${event-properties:userId}|${event-properties:category}|${event-properties:language}" +
                "|${event-properties:className} ' /></targets>" +
                "<rules><logger name='*' minlevel='Trace' writeTo='valvizo' /></rules>" +
                "</nlog>";
            LogManager.Setup().LoadConfigurationFromXml(xml);
            return LogManager.GetLogger("test");
        }

        // The request the target sends for an entry rendered with the configured properties.
        private static string expectedLine(string level, string message, string userId, string className)
        {
            return "log:" + level + "|" + message + "|Sales2.0.1|production|" + userId + "|Exchange|CSharp|" + className;
        }
    }
}
