using System.Diagnostics;
using Inventor;

namespace ADI2012
{
    public partial class GatewayAddInServer
    {
        #region ApplicationAddInServer Members

        /// <summary>
        /// Called by the host when it loads the add-in: adds the environment and its window, and
        /// starts the Gateway's command loop.
        /// </summary>
        public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            this.inventorApplication = addInSiteObject.Application;
            this.mUIM = this.inventorApplication.UserInterfaceManager;

            // Must be set before ADIHostController.Instance is first read.
            ADIHostController.host = this.inventorApplication;

            this.gatewayEnvironment = new GatewayEnvironment(this.inventorApplication, AddInGuid(GetType()));
            MakeEnvironment(addInSiteObject);
            this.mUIM.UserInterfaceEvents.OnEnvironmentChange += OnEnvironmentChangeHandler;

            // The first read of Instance builds the Gateway.
            ADIHostController.Instance.Start();
            Trace.TraceInformation("GatewayAddInServer.Activate done");
        }

        /// <summary>
        /// Called by the host when it unloads the add-in.
        /// </summary>
        public void Deactivate()
        {
            Trace.TraceInformation("GatewayAddInServer.Deactivate");
            this.mUIM.UserInterfaceEvents.OnEnvironmentChange -= OnEnvironmentChangeHandler;
            ADIHostController.Instance.Stop();
            this.gatewayEnvironment.Deactivate();
            ADIHostController.Clear();
        }

        #endregion
    }
}
