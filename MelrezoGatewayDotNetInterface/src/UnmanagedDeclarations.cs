using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melrezo.Gateway.DotNetInterface
{
    // The declarations in this file declare binary/memory-level contracts between our code
    // and the native CBridge and its callers.  If you change any of the signatures in
    // this file, you will very likely cause major system failure and cannot expect any
    // help from support until you revert your changes.

    // Also, take into account the BuildConfiguration when comparing functions, since they may need manual modification to work between Debug and Release


    public delegate int BuildBillOfMaterialsDelegate(IDictionary<MicMaterialReference, int> materialCount, IntPtr bomNode);

    /// <summary>
    /// Cdecl must match the native caller; a mismatch corrupts the stack.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int AssignMaterialDelegate(IntPtr miMaterialPtr, IntPtr nodeVectorPtr);
    /// <summary>
    /// Lacks the Cdecl attribute, so its pointer uses the default Stdcall convention although the
    /// native side sees it next to Cdecl callbacks.
    /// </summary>
    public delegate int AssignProcessDelegate(IntPtr nodeVectorPtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RunnableFunctionDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr HostFactoryDelegate(IntPtr gatewayController);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ActivateNodeDelegate(IntPtr nodePtr);

    /// <summary>
    /// Field order and count are the binary layout native code reads; reordering or inserting
    /// fields makes native code call the wrong callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct HostCallbacks1
    {
        /// <summary>
        /// Every field must be set before the struct goes to BuildHostBridge; an unset field is a
        /// null pointer.
        /// </summary>
        public IntPtr Sync;
        public IntPtr Select;
        public IntPtr Assign;
        public IntPtr HandleNotification;
        public IntPtr AssignProcess;
        public IntPtr ActivateNode;
        public IntPtr UpdatePartProperties;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VoidFunctionDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void SelectPartsDelegate(IntPtr gatewayModel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void HandleNotificationDelegate(IntPtr gatewayModel);

}
