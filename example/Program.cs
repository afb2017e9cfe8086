using System;
using System.Threading;
using NLog;

namespace TorneLia.Example
{
    // Does the host's part: logs through the nlog.config beside it and changes target properties.
    public static class Program
    {
        public static void Main(string[] args)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            string line;

            while ((line = Console.ReadLine()) != null)
            {
                // A line Name=Value changes a target property, any other line is logged at Info.
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    ValviZoLogTcpTarget.SetProperty(line.Substring(0, separator), line.Substring(separator + 1));
                }
                else
                {
                    logger.Info(line);
                }
            }

            // The target sends from a background thread and has no flush, so give it time.
            Thread.Sleep(2000);
        }
    }
}
