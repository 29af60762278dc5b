/*
 * Starts the native gateway for a host application. Logging is set up first, and then MakeGateway
 * receives the host's factory delegate, name and identifier from a BridgeWrapper, with trace lines
 * written before and after the call.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Melrezo.Gateway.DotNetInterface
{
    public class GatewayFactory
    {
        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern Int32 MakeGateway(HostFactoryDelegate factory, string pAppName, string pAppIdentifier);

        public void BuildGateway(BridgeWrapper bw)
        {
            // After the first call, repeated calls return early, so building more than once adds
            // no further log listeners.
            GatewayUtils.InitializeLogging();

            Trace.TraceInformation("GatewayFactory.BuildGateway - Start");
            // The integer result is ignored. In the log, the call's duration shows between the
            // Start and End lines.
            MakeGateway(bw.Builder, bw.ApplicationName, bw.ApplicationIdentifier);
            Trace.TraceInformation("GatewayFactory.BuildGateway - End");
        }
    }
}
