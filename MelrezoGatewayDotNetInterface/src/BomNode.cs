/*
 * Wraps one native BOM node and keeps a managed list of the child wrappers attached through it. A
 * node is either wrapped around an existing pointer or allocated natively from a name, a unit
 * string, its owning bill of materials and a type. It joins the tree only when passed to
 * BillOfMaterials.AddNode or to another node's AddChildren. Material and process records are built
 * natively from a server address, a database key and two record GUIDs, and are then assigned to
 * the node. Reading properties is delegated to BomNodeProperty, which iterates over the same node
 * pointer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Melrezo.Gateway.DotNetInterface
{

    public class BomNode
    {
        /// <summary>
        /// The owning bill of materials, reused so that copies belong to the same one.
        /// </summary>
        BillOfMaterials Root;

        internal readonly IntPtr BackingPtr;

        /// <summary>
        /// Managed mirror of the children added through AddChildren only. Nodes linked natively in
        /// other ways are not listed.
        /// </summary>
        public List<BomNode> Children;

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNode_GetHiddenData(IntPtr pNode);

        /// <summary>
        /// The caller-supplied StringBuilder is marshaled as the output buffer, and its capacity
        /// sets the space the native code can write into.
        /// </summary>
        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNode_GetNameString(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BOMNode_SetHiddenData(IntPtr pNode, IntPtr pData);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr AllocateNewBOMNode(string pNodeName, string pNodeUnits, IntPtr pBom, Int32 pNodeType);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void AddNodeToBOMNode(IntPtr pParent, IntPtr pChild);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr MIMaterial_Construct(IntPtr pNode, string pServerAddress, string pDatabaseKey, string pRecordHistoryGUID, string pRecordVersionGuid);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr MIProcess_Construct(IntPtr pNode, string pServerAddress, string pDatabaseKey, string pRecordHistoryGUID, string pRecordVersionGuid);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNode_GetMaterialAssignment(IntPtr pNode);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNode_SetSelection(IntPtr pNode, bool isSelected);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern Int32 BOMNode_GetSelection(IntPtr pNode);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNode_GetProcess(IntPtr pNode);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNode_SetProcess(IntPtr pNode, IntPtr pProcess);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNode_SetMaterial(IntPtr pNode, IntPtr pMaterial, Int32 pModelIdentity);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern IntPtr BOMNode_CopyNode(IntPtr pNode, string pNewNodeName);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BOMNode_SetValue(IntPtr pNode, double pValue, string pVolumeUnit);

        /// <summary>
        /// Wraps an existing native node without allocating anything. Children starts empty.
        /// </summary>
        public BomNode(BillOfMaterials myRoot, IntPtr backingPtr)
        {
            BackingPtr = backingPtr;
            Root = myRoot;
            Children = new List<BomNode>();
        }

        /// <summary>
        /// Allocates the native node inside myRoot before the chained constructor stores the
        /// pointer. myRoot must not be null, because its BackingPtr is read first. The node type is
        /// passed as its integer value.
        /// </summary>
        public BomNode(string nodeName, string unitSystem, BillOfMaterials myRoot, Constants.BomNodeTypeEnum pType) : this(myRoot, AllocateNewBOMNode(nodeName, unitSystem, myRoot.BackingPtr, (int)pType))
        {
        }

        /// <summary>
        /// Appends the children to the managed list first, then links them natively one by one in
        /// list order. An empty list does nothing.
        /// </summary>
        public void AddChildren(List<BomNode> children)
        {
            Children.AddRange(children);
            foreach (BomNode child in children)
            {
                AddNodeToBOMNode(this.BackingPtr, child.BackingPtr);
            }
        }

        /// <summary>
        /// The pointer returned by the native call is discarded, so the name arrives only through
        /// s.
        /// </summary>
        public void GetName(StringBuilder s)
        {
            BOMNode_GetNameString(BackingPtr, s);
        }

        /// <summary>
        /// An opaque pointer stored on the native node for the caller. The getter returns whatever
        /// the native side currently holds.
        /// </summary>
        public IntPtr HiddenData
        {
            get { return BOMNode_GetHiddenData(BackingPtr); }
            set { BOMNode_SetHiddenData(BackingPtr, value); }
        }

        public BomNode Copy(string pNewNodeName)
        {
            // The copy shares this node's Root, but it is not added to Children or RootNodes, so
            // it must be attached explicitly.
            return new BomNode(Root, BOMNode_CopyNode(BackingPtr, pNewNodeName));
        }

        public void SetMaterial(string pServerAddress, string pDatabaseKey, string pRecordHistoryGuid, string pRecordVersionGuid, int pModelId)
        {
            // Builds the material record for this node and then assigns it with pModelId. The
            // order cannot change, because the second call needs pMat.
            IntPtr pMat = MIMaterial_Construct(BackingPtr, pServerAddress, pDatabaseKey, pRecordHistoryGuid, pRecordVersionGuid);
            BOMNode_SetMaterial(BackingPtr, pMat, pModelId);
        }

        public void SetProcess(string pServerAddress, string pDatabaseKey, string pRecordHistoryGuid, string pRecordVersionGuid)
        {
            // Follows the same two-step construct-then-assign order as SetMaterial, without a
            // model id.
            IntPtr pProc = MIProcess_Construct(BackingPtr, pServerAddress, pDatabaseKey, pRecordHistoryGuid, pRecordVersionGuid);

            BOMNode_SetProcess(BackingPtr, pProc);
        }

        public bool Selected
        {
            get
            {
                // Any nonzero native value counts as selected.
                return BOMNode_GetSelection(BackingPtr) != 0;
            }

            set
            {
                BOMNode_SetSelection(BackingPtr, value);
            }
        }

        /// <summary>
        /// Returns the raw native material pointer without building a wrapper around it.
        /// </summary>
        public IntPtr GetMaterial()
        {
            return BOMNode_GetMaterialAssignment(BackingPtr);
        }

        public void SetVolume(double vol, string unit)
        {
            BOMNode_SetValue(BackingPtr, vol, unit);
        }

        public string GetProcessLink()
        {
            IntPtr pProc = BOMNode_GetProcess(BackingPtr);

            // A node with no process yields the literal string "error" rather than null, so
            // callers must test for that string.
            if (pProc == IntPtr.Zero)
            {
                return "error";
            }

            // The record's server address, database key and two GUIDs fill the four link fields,
            // in that order.
            MIRecord mir = MIMaterialFactory.MakeMIRecord(pProc);

            // Four colon-separated fields, e.g. "MelrezoProcess:srv:db:hist:ver".
            return string.Format("MelrezoProcess:{0}:{1}:{2}:{3}", mir.ServerAddress, mir.DbKey, mir.RecordHistoryGuid, mir.RecordVersionGuid);
        }

        /// <summary>
        /// Each call returns a fresh property cursor positioned before the first property.
        /// </summary>
        public BomNodeProperty GetProperties()
        {
            return new BomNodeProperty(BackingPtr);
        }
    }
}
