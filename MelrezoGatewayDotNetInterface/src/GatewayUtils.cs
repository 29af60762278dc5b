/*
 * Sets up process-wide tracing to a delimited log file under the user's local application data
 * folder, once per process. A lock and a static flag make later or concurrent calls return without
 * adding another listener.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Melrezo.Gateway.DotNetInterface
{
    public static class GatewayUtils
    {
        /// <summary>
        /// Set only after every step succeeds. If an exception occurs earlier, the flag stays false
        /// and the next call tries again.
        /// </summary>
        static bool isLoggingStarted = false;

        public static void InitializeLogging()
        {
            lock (typeof(GatewayUtils))
            {
                if (isLoggingStarted)
                {
                    //Logging has been initialized with the same create parameters. do nothing and return.
                    return;
                }

                //Force flush rather than buffered to better use logs during a crash
                Trace.AutoFlush = true;

                string localos_logfile;
                // The logs folder is created if it is missing, and CreateDirectory also creates
                // any missing parent folders.
                localos_logfile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\MelrezoGateway\logs";
                if (!Directory.Exists(localos_logfile))
                {
                    Directory.CreateDirectory(localos_logfile);
                }

                localos_logfile = localos_logfile + @"\GatewayDotNet.log";

                // Each trace record also carries its date-time and thread id as extra delimited
                // fields.
                var trace = new DelimitedListTraceListener(localos_logfile)
                {
                    TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId
                };
                // Trace.Listeners is global, so a second listener would duplicate every line. The
                // flag prevents that.
                Trace.Listeners.Add(trace);

                // The separator and banner mark where this process's entries begin in the file.
                Trace.TraceInformation("================================================================");

                Trace.TraceInformation("MELREZO MI:Materials Gateway .NET Interface 1.32.0.0/RELEASE/1.32 (WSDL 10/06)");

                Trace.TraceInformation("Log file is: {0}", localos_logfile);

                isLoggingStarted = true;
            }
        }

    }
}
