namespace ADI2012
{
    /// <summary>
    /// Strongly typed access to Resource1.resx.
    /// </summary>
    internal class Resource1
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("ADI2012.Resource1", typeof(Resource1).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Host command names, one a line (CRLF), disabled while the environment is active.
        /// </summary>
        internal static string DisabledCommandList
        {
            get { return ResourceManager.GetString("DisabledCommandList"); }
        }

        internal static global::System.Drawing.Bitmap gateway16
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("gateway16"); }
        }

        internal static global::System.Drawing.Bitmap gateway32
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("gateway32"); }
        }
    }
}
