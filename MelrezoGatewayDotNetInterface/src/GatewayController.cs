/*
 * Wraps a native gateway pointer. On construction it asks the bridge for the gateway's command
 * queue and bill of materials and wraps each in its managed class. DestroyGatewayController passes
 * the same pointer to the native destroy call.
 */
using System;
using System.Runtime.InteropServices;

namespace Melrezo.Gateway.DotNetInterface
{
    public class GatewayController
    {
        /// <summary>
        /// Used by the constructor to fetch the sub-objects and by DestroyGatewayController to
        /// destroy the gateway.
        /// </summary>
        private readonly IntPtr backingPtr;

        #region Portions of the gateway exposed to .NET
        public CommandQueue CommandQueue;
        public BillOfMaterials BillOfMaterials;
        public IntPtr Favorites;
        public IntPtr SystemOptions;
        #endregion

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetBillOfMaterialsFromGateway(IntPtr pGateway);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetCommandQueueFromGateway(IntPtr pGateway);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern void DestroyGateway(IntPtr GatewayPtr);

        internal GatewayController(IntPtr BackingPtr)
        {
            backingPtr = BackingPtr;

            // Each sub-object pointer is fetched once and wrapped here. Other parts of the program
            // reach the queue and the bill of materials through these fields.
            CommandQueue = new CommandQueue(GetCommandQueueFromGateway(backingPtr));
            BillOfMaterials = new BillOfMaterials(GetBillOfMaterialsFromGateway(backingPtr));
        }

        public void DestroyGatewayController()
        {
            // The managed fields are left in place, so the wrappers still hold their earlier
            // pointers after this call.
            DestroyGateway(backingPtr);
        }
    }

}
