/*
 * Forward-only cursor over the properties of one native BOM node. The native side hands out an
 * iterator index: next() passes the current index and stores the one returned, and -1 ends the
 * walk. Label and Value read whichever property the current index points at. Typical use is while
 * (p.next()), reading p.Label and p.Value on each pass. Value chooses the native getter from a
 * type code and boxes the result as a bool, double or string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

namespace Melrezo.Gateway.DotNetInterface
{
    public class BomNodeProperty
    {
        /// <summary>
        /// Native node pointer taken from BomNode.BackingPtr, fixed for the life of the cursor.
        /// </summary>
        private IntPtr nodePtr;
        /// <summary>
        /// The native iterator index; -1 means before the first property or past the last.
        /// </summary>
        private int iterIndex;

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern Int32 BOMNode_GetNextPropertyIter(IntPtr pNode, Int32 pIter);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BOMNode_GetPropertyName(IntPtr pNode, Int32 pIter, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern Int32 BOMNode_GetPropertyType(IntPtr pNode, Int32 pIter);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern double BOMNode_GetPropertyDouble(IntPtr pNode, Int32 pIter);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool BOMNode_GetPropertyBoolean(IntPtr pNode, Int32 pIter);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void BOMNode_GetPropertyText(IntPtr pNode, Int32 pIter, StringBuilder s);

        /// <summary>
        /// Starting at -1 makes the first next() ask for the first property.
        /// </summary>
        public BomNodeProperty(IntPtr nodePtr)
        {
            this.nodePtr = nodePtr;
            iterIndex = -1;
        }

        public bool next()
        {
            // For example, if native returns 5 and then -1, next() gives true and then false,
            // leaving iterIndex back at -1.
            iterIndex = BOMNode_GetNextPropertyIter(nodePtr, iterIndex);
            return iterIndex != -1;
        }

        public string Label
        {
            get
            {
                // Hands a 256-character buffer to native code for the name. Calling this before
                // next() passes -1 as the index.
                StringBuilder s = new StringBuilder(256);
                BOMNode_GetPropertyName(nodePtr, iterIndex, s);
                return s.ToString();
            }
        }

        public Object Value
        {
            get
            {
                // The type is read on every access, so the boxed type follows the current
                // property: 0 gives bool, 1 or 2 gives double, and 3 or 4 gives string.
                Int32 type = BOMNode_GetPropertyType(nodePtr, iterIndex);
                switch (type)
                {
                    case 0:
                        return BOMNode_GetPropertyBoolean(nodePtr, iterIndex);
                    case 1:
                    case 2:
                        return BOMNode_GetPropertyDouble(nodePtr, iterIndex);
                    case 3:
                    case 4:
                        StringBuilder s = new StringBuilder(256);
                        BOMNode_GetPropertyText(nodePtr, iterIndex, s);
                        return s.ToString();
                    default:
                        // Unknown codes are logged and then fall through to return null, so
                        // callers must handle null.
                        Trace.TraceError("Unknown BomNode property type: {0}", type);
                        break;
                }
                return null;
            }
        }
    }
}
