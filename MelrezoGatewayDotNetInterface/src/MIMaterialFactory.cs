/*
 * Builds managed snapshots of native material and record objects by calling exported getters one
 * field at a time. Strings are copied through fresh 256-character StringBuilder buffers. Material
 * numbers are fetched as doubles, with the unit system name passed in. If any call throws, the
 * error is traced and the partly filled object is still returned.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Melrezo.Gateway.DotNetInterface
{
    /// <summary>
    /// Plain data holder. MakeMIRecord fills its fields from a native record pointer, and
    /// MakeMIMaterial fills them from a native material pointer.
    /// </summary>
    public class MIRecord
    {
        public string Name;
        public string ServerAddress;
        public string DbKey;
        public string RecordHistoryGuid;
        public string RecordVersionGuid;
    }

    /// <summary>
    /// Adds eight numeric properties, which MakeMIMaterial reads with Constants.UnitSystem passed
    /// to each getter.
    /// </summary>
    public class MIMaterial : MIRecord
    {
        public double Density;
        public double YoungsModulus;
        public double PoissonsRatio;
        public double YieldStrength;
        public double TensileStrength;
        public double ThermalConductivity;
        public double ThermalExpansionCoefficient;
        public double SpecificHeatCapacity;
    }
    
    public class MIMaterialFactory
    {

        /// <summary>
        /// With CharSet.Unicode, each StringBuilder is marshalled as a wide-character buffer that
        /// native code writes into. The native side must stay within the builder's capacity, which
        /// is 256 in both factory methods.
        /// </summary>
        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MIRecord_GetName(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MIRecord_GetDatabaseKey(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MIRecord_GetRecordHistoryIdentity(IntPtr pNode);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MIRecord_GetRecordHistoryGuid(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MIRecord_GetRecordVersionGuid(IntPtr pNode, StringBuilder s);



        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MIMaterial_GetName(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void MIMaterial_GetDatabaseKey(IntPtr pNode, StringBuilder s);

        /// <summary>
        /// In MakeMIMaterial the StringBuilder here is pre-filled with Constants.UnitSystem, so it
        /// carries the unit system name into the call rather than receiving text.
        /// </summary>
        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern double MIMaterial_GetDensity(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern double MIMaterial_GetYoungsModulus(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern double MIMaterial_GetPoissonsRatio(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern double MIMaterial_GetYieldStrength(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern double MIMaterial_GetTensileStrength(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern double MIMaterial_GetThermalConductivity(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern double MIMaterial_GetThermalExpansionCoefficient(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern double MIMaterial_GetSpecificHeatCapacity(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MIMaterial_GetRecordHistoryIdentity(IntPtr pNode);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MIMaterial_GetRecordHistoryGuid(IntPtr pNode, StringBuilder s);

        [DllImport(Constants.CBridgeCppPath,
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MIMaterial_GetRecordVersionGuid(IntPtr pNode, StringBuilder s);


        /// <summary>
        /// Each string field gets a new builder. If the native getter writes nothing, the field
        /// then holds empty text instead of the previous field's value; for example, DbKey does not
        /// repeat Name. One unitsSystemBuilder is shared by all eight numeric calls, so each call
        /// receives whatever that builder holds after the previous call.
        /// </summary>
        public static MIMaterial MakeMIMaterial(IntPtr cPtr)
        {
            var material = new MIMaterial();

            // Failures such as a missing library or entry point surface as exceptions here. Fields
            // after the failing call keep their defaults: null for strings and 0.0 for doubles.
            try 
            {
                const int MAX_STRING_LENGTH = 256;
                var stringReader = new StringBuilder(MAX_STRING_LENGTH);
                var unitsSystemBuilder = new StringBuilder(MAX_STRING_LENGTH);
                unitsSystemBuilder.Append(Constants.UnitSystem);

                MIMaterial_GetName(cPtr, stringReader);
                material.Name = stringReader.ToString();

                stringReader = new StringBuilder(MAX_STRING_LENGTH);
                MIMaterial_GetDatabaseKey(cPtr, stringReader);
                material.DbKey = stringReader.ToString();

                // These eight calls run in the order the fields are declared, so a throw part-way
                // through leaves the later properties at 0.0.
                material.Density = MIMaterial_GetDensity(cPtr, unitsSystemBuilder);
                material.YoungsModulus = MIMaterial_GetYoungsModulus(cPtr, unitsSystemBuilder);
                material.PoissonsRatio = MIMaterial_GetPoissonsRatio(cPtr, unitsSystemBuilder);
                material.YieldStrength = MIMaterial_GetYieldStrength(cPtr, unitsSystemBuilder);
                material.TensileStrength = MIMaterial_GetTensileStrength(cPtr, unitsSystemBuilder);
                material.ThermalConductivity = MIMaterial_GetThermalConductivity(cPtr, unitsSystemBuilder);
                material.ThermalExpansionCoefficient = MIMaterial_GetThermalExpansionCoefficient(cPtr, unitsSystemBuilder);
                material.SpecificHeatCapacity = MIMaterial_GetSpecificHeatCapacity(cPtr, unitsSystemBuilder);

                stringReader = new StringBuilder(MAX_STRING_LENGTH);
                MIMaterial_GetRecordHistoryGuid(cPtr, stringReader);
                material.RecordHistoryGuid = stringReader.ToString();

                stringReader = new StringBuilder(MAX_STRING_LENGTH);
                MIMaterial_GetRecordVersionGuid(cPtr, stringReader);
                material.RecordVersionGuid = stringReader.ToString();
            }
            catch (Exception ex)
            {
                // Only the message is traced, and the caller still receives the partly filled
                // material with no failure signal.
                Trace.TraceError("Failed to make MIMaterial: {0}", ex.Message);
            }

            return material;
        }

        /// <summary>
        /// Same pattern as MakeMIMaterial with only the four string fields. A failure is traced and
        /// the partly filled record is returned.
        /// </summary>
        public static MIRecord MakeMIRecord(IntPtr cPtr)
        {
            var record = new MIRecord();

            try
            {
                const int MAX_STRING_LENGTH = 256;
                var stringReader = new StringBuilder(MAX_STRING_LENGTH);

                MIRecord_GetName(cPtr, stringReader);
                record.Name = stringReader.ToString();

                // Each field gets a new buffer, so text from an earlier getter cannot carry into a
                // field the native code leaves unwritten.
                stringReader = new StringBuilder(MAX_STRING_LENGTH);
                MIRecord_GetDatabaseKey(cPtr, stringReader);
                record.DbKey = stringReader.ToString();

                stringReader = new StringBuilder(MAX_STRING_LENGTH);
                MIRecord_GetRecordHistoryGuid(cPtr, stringReader);
                record.RecordHistoryGuid = stringReader.ToString();

                stringReader = new StringBuilder(MAX_STRING_LENGTH);
                MIRecord_GetRecordVersionGuid(cPtr, stringReader);
                record.RecordVersionGuid = stringReader.ToString();
            }
            catch (Exception ex)
            {
                // As in MakeMIMaterial, the caller gets the record back whether or not every
                // getter succeeded.
                Trace.TraceError("Failed to make MIRecord: {0}", ex.Message);
            }

            return record;
        }
    }
}
