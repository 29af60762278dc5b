/*
 * Holds the native command queue pointer that GatewayController gets from the gateway. It exposes
 * no operations of its own.
 */
using System;

namespace Melrezo.Gateway.DotNetInterface
{
    public class CommandQueue
    {
        internal readonly IntPtr BackingPtr;

        internal CommandQueue(IntPtr backingPtr)
        {
            BackingPtr = backingPtr;
        }
    }
}
