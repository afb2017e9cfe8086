using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Targets;

namespace TorneLia
{
    /// <summary>
    /// Name used as the target type in NLog configuration.
    /// </summary>
    [Target("ValviZoLogTcpTarget")]
    public sealed class ValviZoLogTcpTarget : TargetWithLayout
    {
        /// <summary>
        /// Consecutive send failures after which the server counts as unreachable.
        /// </summary>
        private const int MAX_CONNECTION_FAILS = 100;

        /// <summary>
        /// Entries are accepted while the count is at most 50000, so the queue can reach 50001.
        /// Further entries are dropped without notice.
        /// </summary>
        private const int MAX_QUEUE_COUNT = 50000;

        //----------------------> LibraryTarget <----------------------//
        #region LibraryTarget

        // Log target name.
        private static string targetName;

        // Thread that sends log messages to the log server.
        private Thread sendMessagesThread;

        // Log target flags.
        private bool isSendMessagesThreadRunning, isSendMessagesThreadStopped;

        // Log connection server flags.
        private bool isServerConnected, isServerReachable, isClientAuthorized, isClientRequestCorrect;

        // Queue FIFO with log messages to be sent to the log server.
        private Queue<LogEventInfo> logMessages;

        // Synchronization log objects between add and remove.
        private object lockObject;

        // Data communication object.
        private TcpClient tcpClient;

        // Network stream used for data communication.
        private NetworkStream communicationStream;

        // Log target host name.
        public string Host { get; set; }

        // Log target port number e.g. 25000.
        public int Port { get; set; }

        // Log user name.
        public string UserName { get; set; }

        // Log user password.
        public string Password { get; set; }

        // Log application id.
        public string AppId { get; set; }

        // Log instance id e.g. production.
        public string InstanceId { get; set; }

        // Log user id.
        public string UserId { get; set; }

        // Log version number e.g. 2.0.1.
        public string VersionNumber { get; set; }

        // Log file category e.g. Exchange.
        public string Category { get; set; }

        // Log file language e.g. CSharp or JAVA.
        public string Language { get; set; }

        // Log thread identification e.g. 100.
        public string ThreadId { get; set; }

        // Get or set the log target name.
        public string InternalName
        {
            // The backing field is static, so every instance shares one name and the last one set
            // decides which target SetProperty finds.
            get { return targetName; }
            set { targetName = value; }
        }

        // Log method prefix.
        private string logMessageMethod;

        // Number of connection fails to log server.
        private int connectionFailCount;

        // Default ValviZoLogTcpTarget constructor.
        public ValviZoLogTcpTarget()
        {
            logMessages = new Queue<LogEventInfo>();
            lockObject = new object();
            logMessageMethod = "log:";

            isSendMessagesThreadStopped = false;

            isServerConnected = false;
            // Starts out optimistic so Write accepts entries before any server reply.
            isServerReachable = true;
            isClientAuthorized = true;
            isClientRequestCorrect = true;
            connectionFailCount = 0;
        }

        // Set the log property according to the property name.
        // Should be called after attribute was already set at initialisation time.
        // The purpose is to change an attribute at runtime.
        public static void SetProperty(string propertyName, object propertyValue)
        {
            LoggingConfiguration loggingConfiguration = LogManager.Configuration;

            if (loggingConfiguration != null)
            {
                // Looks up whatever name InternalName last stored, across all instances.
                Target target = loggingConfiguration.FindTargetByName(targetName);

                if (target != null)
                {
                    ValviZoLogTcpTarget valvizoLogTcpTarget = target as ValviZoLogTcpTarget;

                    if (valvizoLogTcpTarget != null)
                    {
                        // Invoke the set property log method.
                        setProperty(valvizoLogTcpTarget, propertyName, propertyValue);
                    }
                }
            }
        }

        // Set the log property according to the property name.
        private static void setProperty(ValviZoLogTcpTarget target, string propertyName, object propertyValue)
        {
            // Only these five names change anything, and other names are ignored. A null value
            // becomes an empty string through Convert.ToString.
            switch (propertyName)
            {
                case "AppId":
                {
                    target.AppId = Convert.ToString(propertyValue);
                    break;
                }

                case "Category":
                {
                    target.Category = Convert.ToString(propertyValue);
                    break;
                }

                case "InstanceId":
                {
                    target.InstanceId = Convert.ToString(propertyValue);
                    break;
                }

                case "UserId":
                {
                    target.UserId = Convert.ToString(propertyValue);
                    break;
                }

                case "VersionNumber":
                {
                    target.VersionNumber = Convert.ToString(propertyValue);
                    break;
                }
            }
        }

        // Invoked asynchronously to add a log message in FIFO.
        protected override void Write(AsyncLogEventInfo logEvent)
        {
            // Server and client respond good to requests.
            if (isClientAuthorized && isClientRequestCorrect)
            {
                // FIFO queue is not overloaded.
                if (logMessages.Count <= MAX_QUEUE_COUNT)
                {
                    // Synchronize entering log object.
                    lock (lockObject)
                    {
                        // Append a log message in FIFO.
                        logMessages.Enqueue(logEvent.LogEvent);
                    }
                }

                // Check if the sending log message thread is not running.
                if (!isSendMessagesThreadRunning)
                {
                    // Start the thread with log messages.
                    isSendMessagesThreadStopped = false;
                    isSendMessagesThreadRunning = true;
                    // A new thread is created each time Write finds no sender running. It is a
                    // background thread, so it does not keep the process alive.
                    sendMessagesThread = new Thread(this.doWork);
                    sendMessagesThread.Name = "SendLogMessagesThread";
                    sendMessagesThread.IsBackground = true;
                    sendMessagesThread.Start();
                }
            }

            // Tell NLog the entry is handled; the sender thread delivers it later.
            logEvent.Continuation(null);
        }

        // Sending log messages thread method body.
        private void doWork()
        {
            try
            {
                while (!isSendMessagesThreadStopped)
                {
                    try
                    {
                        // Attempt to connect.
                        connectClient();

                        // If successfully connected.
                        if (isServerConnected)
                        {
                            // Retrieve all the available log messages in FIFO order.
                            while (logMessages.Count > 0)
                            {
                                LogEventInfo logEventInfo;

                                // Synchronize entering log object.
                                lock (lockObject)
                                {
                                    // Get a log message from FIFO.
                                    logEventInfo = logMessages.Peek();
                                }

                                try
                                {
                                    // Send log message to the server.
                                    HttpStatusCode statusCode = sendMessage(logEventInfo);

                                    // Check status code of the HTTP response.
                                    if ((statusCode == HttpStatusCode.OK) || (statusCode == HttpStatusCode.BadRequest))
                                    {
                                        // Remove a message from the queue.
                                        lock (lockObject)
                                        {
                                            // A message leaves the queue only after the server
                                            // replied, so a dropped connection resends it.
                                            // BadRequest removes it too, so a message the server
                                            // refused is not resent.
                                            logMessages.Dequeue();
                                        }

                                        // Reset the connection fail counter and mark the server reachable.
                                        connectionFailCount = 0;
                                        isServerReachable = true;
                                    }

                                    // Server does not accept client.
                                    else if ((statusCode == HttpStatusCode.Unauthorized) ||
                                             (statusCode == HttpStatusCode.PaymentRequired) ||
                                             (statusCode == HttpStatusCode.Forbidden))
                                    {
                                        // Once this is false, Write drops every new entry and
                                        // never starts the sender, and nothing shown sets it back.
                                        isClientAuthorized = false;
                                        break;
                                    }

                                    // Server does not accept the correctness of the request.
                                    else if ((statusCode == HttpStatusCode.NotFound) ||
                                             (statusCode == HttpStatusCode.MethodNotAllowed) ||
                                             (statusCode == HttpStatusCode.NotImplemented) ||
                                             (statusCode == HttpStatusCode.InternalServerError))
                                    {
                                        // Same effect as an unauthorized client: no new entries
                                        // are queued and no sender is started.
                                        isClientRequestCorrect = false;
                                        break;
                                    }

                                    // Service not available or reply not understood, can not process this time.
                                    else
                                    {
                                        // Increment number of fails to connect to log server.
                                        connectionFailCount++;
                                    }
                                }

                                // Something wrong with the connection to server.
                                catch (IOException)
                                {
                                    // Increment number of fails to connect.
                                    connectionFailCount++;
                                }

                                // If server is disconnected and fail count has reached the limit.
                                if (connectionFailCount >= MAX_CONNECTION_FAILS)
                                {
                                    // The counter is reset only by a successful or BadRequest
                                    // reply, so 100 failures in a row mark the server unreachable.
                                    // The thread waits 5 s, then disconnects and reconnects, and
                                    // does so again after each further failure.
                                    isServerReachable = false;
                                    Thread.Sleep(5000);
                                    break;
                                }
                            }

                            // Disconnect client.
                            disconnectClient();

                            // Keep this logging thread running only while the log server is unreachable and the client is still accepted.
                            if (!(!isServerReachable && isClientAuthorized && isClientRequestCorrect))
                            {
                                // The thread ends unless the server became unreachable while the
                                // client is still accepted. A fully drained queue therefore ends
                                // it, and the next Write starts a new one.
                                isSendMessagesThreadStopped = true;
                            }
                        }

                        // Connection can not be established.
                        else
                        {
                            // Queued entries are kept; the next pass tries to connect again after
                            // 5 s.
                            Thread.Sleep(5000);
                        }
                    }
                    // In case anything fails, close the connection and try again.
                    catch (Exception)
                    {
                        // Any other failure drops the connection. The peeked message is still
                        // queued, so the next pass resends it.
                        disconnectClient();
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // The runtime raises the abort again after this block.
                disconnectClient();
            }

            isSendMessagesThreadRunning = false;
        }

        // Attempts to connect to the log server.
        private void connectClient()
        {
            // If client is not connected.
            if (!isServerConnected)
            {
                // Set before trying so it stays true only when every step below succeeds. The
                // catch clears it again.
                isServerConnected = true;

                try
                {
                    // Get all IP v4 and v6 addresses for the log server.
                    IPAddress[] addresses = Dns.GetHostAddresses(Host);

                    // Choose the first IP v4 address from the list.
                    IPAddress ipv4Address = null;
                    foreach (IPAddress address in addresses)
                    {
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipv4Address = address;
                            break;
                        }
                    }
                    // IPv4 is preferred, else the first address. An empty address list throws here
                    // and leaves the client disconnected.
                    string ipAddress = (ipv4Address ?? addresses[0]).ToString();

                    // Connect to the log server and port.
                    tcpClient = new TcpClient(ipAddress, Port);

                    // Set to 1 sec reading timeout for log responses.
                    tcpClient.ReceiveTimeout = 1000;

                    // Create network stream.
                    communicationStream = tcpClient.GetStream();
                }

                catch (Exception)
                {
                    isServerConnected = false;
                }
            }
        }

        // Disconnect from the log server.
        private void disconnectClient()
        {
            // Close the socket, stream and client if they exist.
            if (tcpClient != null)
            {
                // tcpClient is null until the first successful connect, and then nothing is
                // closed.
                tcpClient.Close();
                communicationStream.Close();
            }

            // Reset flags.
            isServerConnected = false;
        }

        // Send log message to log server.
        private HttpStatusCode sendMessage(LogEventInfo logEventInfo)
        {
            HttpStatusCode statusCode;

            try
            {
                // Render log message in set format.
                string logMessage = renderLayout(logEventInfo);

                // Convert log message in bytes.
                byte[] byteMessage = Encoding.UTF8.GetBytes(logMessage);

                // Write bytes to server.
                communicationStream.Write(byteMessage, 0, byteMessage.Length);

                // Read bytes from server by 256.
                var responseData = new byte[256];
                // Up to 256 bytes are read, and unread bytes stay zero. Only the first three
                // characters of the decoded text are used.
                communicationStream.Read(responseData, 0, responseData.Length);

                // Convert byte response from server to string.
                string responseMessage = Encoding.UTF8.GetString(responseData);

                // Get HTTP status code from response.
                statusCode = getStatusCode(responseMessage);
            }

            // Something wrong with the log server connection.
            catch (IOException exception)
            {
                // The wrapper stays an IOException so doWork counts it as a connection failure. A
                // read that passes the 1 second receive timeout also lands here.
                throw new IOException("Server not reachable!", exception);
            }

            // Any other failure yields a not acceptable status code.
            catch (Exception)
            {
                // doWork counts NotAcceptable as a failure, and the message stays at the head of
                // the queue.
                statusCode = HttpStatusCode.NotAcceptable;
            }

            return statusCode;
        }

        // Render current log event with passed properties to have a rich detailed log message.
        private string renderLayout(LogEventInfo logEventInfo)
        {
            // Merge app id and version number to send them in one field.
            this.setProperty(logEventInfo, "appId", this.AppId + this.VersionNumber);

            // The merged appId has no separator, e.g. AppId "Sales" and VersionNumber "2.0.1" give
            // "Sales2.0.1". All values go into the event's own properties so the layout can render
            // them.
            this.setProperty(logEventInfo, "instanceId", this.InstanceId);
            this.setProperty(logEventInfo, "userId", this.UserId);
            this.setProperty(logEventInfo, "category", this.Category);
            this.setProperty(logEventInfo, "language", this.Language);

            string className = string.Empty;
            if (logEventInfo.Exception != null)
            {
                // Full type name of the exception, e.g. "System.IO.IOException", and empty when
                // the event has none.
                className = logEventInfo.Exception.GetType().ToString();
            }

            this.setProperty(logEventInfo, "className", className);

            // Render log message in set format.
            string message = Layout.Render(logEventInfo);
            string normalizedMessage = this.normalizeMessage(message);

            // Normalizing first leaves the final CRLF as the only line break, e.g. " a\r\nb "
            // becomes "log:a,b\r\n".
            return this.logMessageMethod + normalizedMessage + "\r\n";
        }

        // Get HTTP status code from log server response.
        private HttpStatusCode getStatusCode(string response)
        {
            // A three-digit reply gives its own status code, e.g. "503" gives ServiceUnavailable. A
            // reply under three characters or not numeric gives NotAcceptable.
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;

            try
            {
                // Status code is in the first three characters.
                string statusCodeString = response.Substring(0, 3);

                // Parse status code to int.
                int statusCodeInt = int.Parse(statusCodeString);

                // Convert to the HTTP status code.
                statusCode = (HttpStatusCode)statusCodeInt;
            }

            // If anything fails then return not acceptable status code.
            catch (Exception)
            {
                statusCode = HttpStatusCode.NotAcceptable;
            }

            return statusCode;
        }

        // Normalizes NLog layout message.
        private string normalizeMessage(string message)
        {
            // Replace return-new line with comma.
            string normalizedMessage = message.Replace("\r\n", ",");

            // Remove first and last whitespaces.
            normalizedMessage = normalizedMessage.Trim();

            return normalizedMessage;
        }

        // Sets the log event with the key or value property.
        private void setProperty(LogEventInfo logEventInfo, string key, object value)
        {
            if (logEventInfo != null)
            {
                // renderLayout runs again on every send attempt for the same peeked event, so keys
                // already added by an earlier attempt are overwritten here instead of added twice.
                if (logEventInfo.Properties.ContainsKey(key))
                {
                    logEventInfo.Properties[key] = value;
                }
                else
                {
                    logEventInfo.Properties.Add(key, value);
                }
            }
        }

        #endregion
        //----------------------> LibraryTarget <----------------------//

    } // ValviZoLogTcpTarget
}
