/*
 * Wraps a native bill of materials that is reached through a pointer, and forwards each operation
 * to an exported Cdecl function of the bridge library. The constructor supplies the pointer, and
 * every method passes it as the first argument. RootNodes is a managed mirror that only AddNode
 * fills and only Clear empties. Nodes attached natively by any other route never appear in it.
 * SyncState turns the native integer into the SyncStates enum. The observer methods let a
 * caller-supplied bridge pointer register, report that its sync is complete, and unregister.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Melrezo.Gateway.DotNetInterface
{
    public class BillOfMaterials
    {
        /// <summary>
        /// Holds the root node wrappers in the order AddNode received them. It is a public field,
        /// so callers can change it without touching the native tree.
        /// </summary>
        public List<BomNode> RootNodes;

        /// <summary>
        /// The native bill of materials handed in by GatewayController. It is passed as the first
        /// argument to every native call in this class.
        /// </summary>
        internal readonly IntPtr BackingPtr;

        /// <summary>
        /// Every import here uses Cdecl. The Unicode setting has no effect in this class, because
        /// none of these functions take string arguments.
        /// </summary>
        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void AddNodeToBOM(IntPtr pBom, IntPtr pNode);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_ClearHighlights(IntPtr pBom);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_SetFreezeUpdates(IntPtr pBom, Boolean pFreeze);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern Int32 BillOfMaterials_GetSyncState(IntPtr pBom);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_SetActiveBomNode(IntPtr billOfMaterials, IntPtr bomNode);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_SetProductionVolume(IntPtr billOfMaterials, Int32 salesVolume);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_SetBOMAvailable(IntPtr billOfMaterials);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_SetBOMUnavailable(IntPtr billOfMaterials);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void SetHighlightedNodesInBOM(IntPtr pBom, IntPtr pNodeList);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BOMNodeList_AddNodeToOpaqueList(IntPtr pOpaqueList, IntPtr pNode);

        /// <summary>
        /// Returns a new native list handle. SetHighlights fills it node by node and then passes it
        /// to SetHighlightedNodesInBOM.
        /// </summary>
        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNodeList_CreateNewOpaqueBomNodeList();
        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void ClearBomNodes(IntPtr pBom);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_AddObserver(IntPtr pBom, IntPtr observer);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_SetObserverSyncCompleted(IntPtr pBom, IntPtr pBridge);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BillOfMaterials_RemoveObserver(IntPtr pBom, IntPtr observer);

        /// <summary>
        /// Internal, so only this assembly, such as GatewayController, can wrap a native pointer.
        /// RootNodes starts empty even if the native tree already holds nodes.
        /// </summary>
        internal BillOfMaterials(IntPtr backingPtr)
        {
            RootNodes = new List<BomNode>();
            BackingPtr = backingPtr;
        }

        public void SignalStartupComplete()
        {
            BillOfMaterials_SetBOMAvailable(BackingPtr);
        }

        public void ResetStartupSignal()
        {
            BillOfMaterials_SetBOMUnavailable(BackingPtr);
        }

        public void SetActiveBomNode(BomNode node)
        {
            BillOfMaterials_SetActiveBomNode(BackingPtr, node.BackingPtr);
        }

        public void SetSalesVolume(Int32 salesVolume)
        {
            BillOfMaterials_SetProductionVolume(BackingPtr, salesVolume);
        }

        /// <summary>
        /// Values mirror the native integers: UpdateInProgress 0, WaitingForObservers 1, UpToDate
        /// 2. The last two are numbered implicitly, so reordering the members changes the mapping
        /// that SyncState relies on.
        /// </summary>
        public enum SyncStates : int
        {
            UpdateInProgress = 0,
            WaitingForObservers,
            UpToDate
        }

        /// <summary>
        /// Links the node natively first and then records it in RootNodes. Adding the same node
        /// twice lists it twice in the managed list.
        /// </summary>
        public void AddNode(BomNode node)
        {
            AddNodeToBOM(BackingPtr, node.BackingPtr);
            RootNodes.Add(node);
        }

        public void ClearSelections()
        {
            BillOfMaterials_ClearHighlights(BackingPtr);
        }

        public SyncStates SyncState
        {
            get
            {
                // For example, a native 1 gives WaitingForObservers, while 3 or -1 reaches the
                // default case and throws instead of producing an undefined enum value.
                Int32 state = BillOfMaterials_GetSyncState(BackingPtr);
                switch (state)
                {
                    case (int)SyncStates.UpdateInProgress:
                        return SyncStates.UpdateInProgress;
                    case (int)SyncStates.WaitingForObservers:
                        return SyncStates.WaitingForObservers;
                    case (int)SyncStates.UpToDate:
                        return SyncStates.UpToDate;
                    default:
                        throw new Exception("P/Invoke call to BillOfMaterials returned a Sync state that should never exist");
                }

            }
        }

        public void SetFreezeUpdates(Boolean freeze)
        {
            BillOfMaterials_SetFreezeUpdates(BackingPtr, freeze);
        }

        public void SetHighlights(IEnumerable<BomNode> pNodes)
        {
            // The list is built fresh on each call, so it holds exactly the given nodes in
            // enumeration order. An empty sequence passes an empty list.
            IntPtr opaqueList = BOMNodeList_CreateNewOpaqueBomNodeList();

            foreach (var pNode in pNodes)
            {
                BOMNodeList_AddNodeToOpaqueList(opaqueList, pNode.BackingPtr);
            }

            SetHighlightedNodesInBOM(BackingPtr, opaqueList);
        }

        public void Clear()    // clear all root nodes
        {
            // Empties the managed mirror before asking the native side to drop its nodes.
            RootNodes.Clear();
            ClearBomNodes(BackingPtr);
        }

        /// <summary>
        /// The observer is a raw pointer supplied by the caller. Pass the same pointer to
        /// SetObserverSyncCompleted and RemoveObserver.
        /// </summary>
        public void RegisterObserver(IntPtr bridgeAsObserver)
        {
            BillOfMaterials_AddObserver(BackingPtr, bridgeAsObserver);
        }

        public void SetObserverSyncCompleted(IntPtr bridgeAsObserver)
        {
            BillOfMaterials_SetObserverSyncCompleted(BackingPtr, bridgeAsObserver);
        }

        public void RemoveObserver(IntPtr bridgeAsObserver)
        {
            BillOfMaterials_RemoveObserver(BackingPtr, bridgeAsObserver);
        }

    }
}
