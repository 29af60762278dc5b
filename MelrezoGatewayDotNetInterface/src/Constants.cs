/*
 * Compile-time names shared by the interop layer: the native library path, a unit system name,
 * property-set labels and a node-type enum.
 */
namespace Melrezo.Gateway.DotNetInterface
{
    public static class Constants
    {
        /// <summary>
        /// Every DllImport in these files names this path, so changing it redirects all native
        /// calls.
        /// </summary>
        public const string CBridgeCppPath = @"MelrezoGateway\bin\CBridgeCpp.dll";

        // Used by MIMaterialFactory.MakeMIMaterial
        public const string UnitSystem = "Metric (Consistent)";

        public const string VolumeUnit = "cm^3";

        public enum BomNodeTypeEnum
        {
            Assembly,
            Part
        };

        public const string InventorUserDefinedProperties = "Inventor User Defined Properties";

        public const string ProductionVolume = "Production Volume";
    }
}
