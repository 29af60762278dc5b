/*
 * Compile-time constant strings for the build configuration, version numbers, company details and
 * product names and identifiers. Because they are const, their values are copied into each
 * assembly that reads them at compile time, so changing one takes effect only after those
 * assemblies are rebuilt.
 */
namespace Melrezo.Gateway
{
    public static class VersionInfo
    {
        public const string BuildConfiguration = "RELEASE";

        public const string VcsFullVersionString = "1.32 (WSDL 10/06)";

        /// <summary>
        /// Four-part dotted versions, one per host product. They are kept as separate constants so
        /// each can change on its own, though all five now hold the same value.
        /// </summary>
        public const string GATEWAY_VERSION = "1.32.0.0";
        public const string PROE_VERSION = "1.32.0.0";
        public const string AUTODESK_VERSION = "1.32.0.0";
        public const string ABAQUS_VERSION = "1.32.0.0";
        public const string CSI_VERSION = "1.32.0.0";

        public const string MELREZO_COPYRIGHT = "Copyright (c) Melrezo Design Limited";
        public const string MELREZO_COMPANY_NAME = "Melrezo Design Limited";
        public const string MELREZO_CONTACT = "support@grantadesign.example";
        public const string MELREZO_SUPPORT_URL = "http://www.grantadesign.example/userarea/MI_support/";
        public const string MELREZO_COMPANY_URL = "http://www.grantadesign.example/";

        public const string IMPLANTABLE_CLIENT_SHORT_NAME = "MI:Materials Gateway";

        /// <summary>
        /// Each PRODUCT_NAME below is paired with a PRODUCT_IDENTIFIER of the same prefix.
        /// </summary>
        public const string PROE_PRODUCT_NAME = "MELREZO MI:Materials Gateway for Pro/ENGINEER";
        public const string PROE_PRODUCT_IDENTIFIER = "MIMaterialsGateway_ProENGINEER";
        public const string AUTODESK_PRODUCT_NAME = "Eco Materials Adviser";
        public const string AUTODESK_PRODUCT_IDENTIFIER = "MelrezoAddIn";
        public const string ABAQUS_PRODUCT_NAME = "MELREZO MI:Materials Gateway for Abaqus";
        public const string ABAQUS_PRODUCT_IDENTIFIER = "MIMaterialsGateway_Abaqus";
        public const string AUTODESK64_PRODUCT_NAME = "Eco Materials Adviser (x64)";
        public const string AUTODESK64_PRODUCT_IDENTIFIER = "MIMaterialsGateway_AutodeskInventor_64";
    }
}
