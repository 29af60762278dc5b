using System.Diagnostics;
using Inventor;

namespace ADI2012
{
    internal partial class GatewayEnvironment
    {
        public const string Name = "Eco Materials Adviser";
        public const string InternalName = "EcoMaterialsAdviser";

        // minumum window size that seems to look ok
        private const int MinumumWindowSizeWidth = 335;
        private const int MinumumWindowSizeHeight = 400;

        private Inventor.Application inventorApplication;
        
        /// <summary>
        /// Window to be displayed when this environment is active.
        /// </summary>
        private DockableWindow dockableWindow;

        /// <summary>
        /// Events sink for cleaning up existing bom browser pane if it exists
        /// on a new document to allow the pane to be added.
        /// </summary>
        private DocumentEvents documentEvents;


        /// <summary>
        /// Set by LeaveEnvironment and cleared by EnterEnvironment; while true, further leaves are
        /// no-ops.
        /// </summary>
        public bool deactivated; // if true, dockablewindow is hidden 

        /// <summary>
        /// Indicates if this environment if the current active environment in Inventor.
        /// </summary>
        private bool inEnvironment;
        private string mClientId;

        internal GatewayEnvironment(Inventor.Application inventorApplication, string clientId)
        {
            this.inventorApplication = inventorApplication;
            this.mClientId = clientId;

            // This can be null if creation failed, and EnterEnvironment retries it.
            this.dockableWindow = this.MakeDockableWindow(clientId);
        }

        private DockableWindow MakeDockableWindow(string clientId)
        {
            Trace.TraceInformation("Before MakeDockableWindow clientID: {0}", clientId);
            DockableWindow window = null;
            try
            {
                // The indexer throws when no window has this internal name, and the catch then
                // creates it. This reuses a window that already exists under the same name instead
                // of adding a duplicate.
                window =
                    this.inventorApplication.UserInterfaceManager
                                            .DockableWindows["EcoMaterialsAdviserWindow"];
            }
            catch (System.Exception )
            {
                window =
                    this.inventorApplication.UserInterfaceManager
                                            .DockableWindows
                                                .Add(clientId,
                                                    "EcoMaterialsAdviserWindow",
                                                    Name);
            }

            Trace.TraceInformation("After MakeDockableWindow");
            if (window == null)
            {
                Trace.TraceError("Failed to create Gateway window1");
                return null;
            }

            try
            {
                window.Visible = false;
                window.DockingState = Inventor.DockingStateEnum.kFloat;
                window.DisabledDockingStates = Inventor.DockingStateEnum.kDockBottom;
                // Height is passed before width, so the floating window cannot shrink below 335
                // wide by 400 tall.
                window.SetMinimumSize(MinumumWindowSizeHeight, MinumumWindowSizeWidth);
            }
            catch (System.Exception)
            {
                Trace.TraceInformation("Inventor Api thew an exception while setting "
                        + "properties on dockable window");
                // The window may already exist in Inventor at this point. Returning null lets
                // EnterEnvironment retry, and the retry finds the window by name instead of
                // creating it again.
                return null;
            }


            return window;
        }

        /// <summary>
        /// This is the event called whenever we change the edited object.  This will need 
        /// to syncronize with the current list of matrials selected and change that 
        /// on the javascript interface side
        /// </summary>
        /// <param name="editobject"></param>
        /// <param name="beforeorafter"></param>
        /// <param name="context"></param>
        /// <param name="handlingcode"></param>
        public void OnNewEditObjectHandler(object editobject,
            EventTimingEnum beforeorafter, NameValueMap context,
            out HandlingCodeEnum handlingcode)
        {
            // Set a default HandlingCode value.
            handlingcode = HandlingCodeEnum.kEventNotHandled;
            // Only the after timing is handled, because only then does the context describe the
            // new edit object.
            if (beforeorafter != EventTimingEnum.kAfter)
            {
                return;
            }
            try
            {
                // Edit changes are not forwarded while the host controller is syncing the BOM.
                if (ADIHostController.Instance.SyncingBom)
                {
                    return;
                }

                ComponentOccurrence objCompOcc = null;
                // Any failure here is swallowed on purpose. If the active document is not an
                // assembly, or the edit object is not a ComponentOccurrence, objCompOcc stays
                // null.
                try
                {
                    Trace.TraceInformation("OnNewEditObjectHandler: Trying to get Active Document from context");
                    AssemblyDocument activeDocumentAssembly = (AssemblyDocument)context.get_Value("ActiveDocument");
                    Trace.TraceInformation("OnNewEditObjectHandler: " +
                        "Assembly Document was found: {0}",
                        activeDocumentAssembly.InternalName);

                    Trace.TraceInformation("OnNewEditObjectHandler: " +
                        "Trying to get edit object from context");
                    object objActiveEditObject = context.get_Value("ActiveEditObject");

                    if (objActiveEditObject != null)
                    {
                        Trace.TraceInformation("OnNewEditObjectHandler: "
                            + "ActiveEditObject was not null");
                        objCompOcc = (ComponentOccurrence)objActiveEditObject;

                        Trace.TraceInformation("OnNewEditObjectHandler: "
                           + "ComponentOccurenceFound {0}", objCompOcc.Name);
                    }
                }
                catch (System.Exception)
                {
                }
                // This is reached with null whenever no occurrence was found in the context, so
                // SetActiveBomeNode must accept null.
                ADIHostController.Instance.SetActiveBomeNode(objCompOcc);
            }
            catch (System.Exception ex)
            {
                Trace.TraceInformation("Failed to set active BomNode: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Function that is called when the selection is changed on current document
        /// </summary>
        /// <param name="beforeorafter"></param>
        /// <param name="context"></param>
        /// <param name="handlingcode"></param>
        public void OnChangeSelectSetHandler(EventTimingEnum beforeorafter,
            NameValueMap context, out HandlingCodeEnum handlingcode)
        {
            // Set a default HandlingCode value.
            handlingcode = HandlingCodeEnum.kEventNotHandled;
            try
            {
                if (beforeorafter == EventTimingEnum.kAfter)
                {
                    // Selection changes are ignored during a BOM sync, as in
                    // OnNewEditObjectHandler.
                    if (ADIHostController.Instance.SyncingBom)
                    {
                        return;
                    }
                    //this function will send a javascript message to the host controller
                    //that says to update the selected items in gui
                    ADIHostController.Instance.UpdateSelectedItemsInGui();
              }
            }
            catch (System.Exception ex)
            {
                Trace.TraceInformation("Exception in GatewayEnvironment.OnChangeSelectSetHandler: {0}", ex.Message);
            }
        }



        /// <summary>
        /// This is called for any document close event including if there there is no current document
        /// and Apprentice window is open.  Need to leave the gateway environment any time there is not a
        /// 3D document open (ipt, iam, ipn).  This can occur in ADU if the user opens all other non supported 
        /// document then Apprentice and then go to Gateway tab not realizing one window is a placeholder.
        /// </summary>
        /// <param name="beforeorafter"></param>
        /// <param name="context"></param>
        /// <param name="handlingcode"></param>
        private void OnCloseDocumentHandler(EventTimingEnum beforeorafter, NameValueMap context,
            out HandlingCodeEnum handlingcode)
        {
            // Set a default HandlingCode value.
            handlingcode = HandlingCodeEnum.kEventNotHandled;
            Trace.TraceInformation("OnCloseDocumentHandler Was Called beforeorafter={0}",
                beforeorafter);

            // Only respond to before OnClose event.
            if (beforeorafter != EventTimingEnum.kBefore)
            {
                return;
            }

            this.LeaveEnvironment();
        }

        /// <summary>
        /// Deactivate this environment and hide our dockable window
        /// </summary>
        /// <returns></returns>
        public bool LeaveEnvironment()
        {
            Trace.TraceInformation("GatewayEnvironment.LeaveEnvironment(), deactivated={0}",
                deactivated);

            // A false result means the environment was not entered, and nothing is torn down.
            if (!this.inEnvironment)
            {
                return false;
            }

            // ADU can activate/deactive/activate..., let each deactivation happen, and ignore consecutive deactivations.
            if (!this.deactivated)
            {
                try
                {
                    this.HideGatewayWindow();
                    this.UnregisterEvents(inventorApplication.ActiveDocument);
                    ADIHostController.Instance.ClearBom();
                }
                catch (System.Exception ex)
                {
                    Trace.TraceError("OnCloseDocumentHandler: {0}",ex.Message);
                }

                // This is set even if teardown threw, so a failed hide or unregister is not
                // retried until the next enter.
                this.deactivated = true;
            }

            return true;
        }

        public void EnterEnvironment()
        {
            this.inEnvironment = true;
            // Clearing the flag lets the next LeaveEnvironment run the teardown again.
            this.deactivated = false;

            // The startup event is reset before events are registered, so handlers that fire on
            // registration see the reset state.
            ADIHostController.Instance.ResetBomStartupEvent();
            this.RegisterEvents(this.inventorApplication.ActiveDocument);

            // if the dockable window got destroyed, create it again.
            if (this.dockableWindow == null)
            {
                this.dockableWindow = this.MakeDockableWindow(this.mClientId);
                if (this.dockableWindow == null)
                {
                    Trace.TraceError("Failed to create Gateway window2");
                    // Unlike the constructor, entering fails hard when no window can be made,
                    // because ShowGatewayWindow dereferences it.
                    throw new System.Exception("Failed to create Gateway window2");
                }
                // MakeDockableWindow already leaves the window hidden, and ShowGatewayWindow makes
                // it visible only after the web view is attached.
                this.dockableWindow.Visible = false;
            }

            this.ShowGatewayWindow();
        }

        public void HideGatewayWindow()
        {
            this.dockableWindow.Visible = false;
            // Clear removes the attached web view, so the next ShowGatewayWindow can add it again
            // as a child.
            this.dockableWindow.Clear();
            ADIHostController.Instance.RemoveObserver();

            Trace.TraceInformation("GatewayEnvironment.HideGatewayWindow");
        }

        public void ShowGatewayWindow()
        {
            Trace.TraceInformation("GatewayEnvironment.ShowGatewayWindow Start");
            // The window stays hidden until the child is attached and Show succeeds, so a failure
            // leaves it hidden rather than showing it empty.
            this.dockableWindow.Visible = false;

            try
            {
                long webkitWindowHandle = ADIHostController.Instance.GetWebKitWindowHandle();
                Trace.TraceInformation("   GetWebKitWindowHandle(), at {0}", webkitWindowHandle);
                // A zero handle is only logged, and AddChild is still attempted; any exception it
                // throws is logged and does not stop Show.
                if (webkitWindowHandle == 0)
                {
                    Trace.TraceInformation("   GetWebKitWindowHandle(), appears to have returned NULL");
                }

                try
                {
                    Trace.TraceInformation("   AddChild1: webkitWindowHandle={0}",
                        webkitWindowHandle);
                    this.dockableWindow.AddChild(webkitWindowHandle);
                    Trace.TraceInformation("   AddChild2: webkitWindowHandle={0}",
                        webkitWindowHandle);
                }
                catch (System.Exception ex)
                {
                    Trace.TraceInformation("   AddChild: webkitWindowHandle={0}, " +
                        "exception: {1}, innerException: {2}",
                        webkitWindowHandle, ex.ToString(),
                        ex.InnerException != null ? ex.InnerException.ToString() : null);
                }

                Trace.TraceInformation("   AddChild3: webkitWindowHandle={0}",
                        webkitWindowHandle);

                try
                {
                    ADIHostController.Instance.Show();
                    Trace.TraceInformation("Returned from ADIHostController.Instance.Show()");
                    // Visible is set only if Show returned without throwing.
                    this.dockableWindow.Visible = true;
                }
                catch (System.Exception ex)
                {
                    Trace.TraceInformation("   ShowGatewayWindow: ADIHostController.Show(): " +
                        "exception: {0}, innerException: {1}",
                       ex.ToString(),
                       ex.InnerException != null ? ex.InnerException.ToString() : null);
                }
            }
            catch (System.Exception ex)
            {
                Trace.TraceInformation("   GetWebKitWindowHandle: exception: {0}, " +
                    "innerException: {1}",
                    ex.ToString(),
                    ex.InnerException != null ? ex.InnerException.ToString() : null);
            }

            Trace.TraceInformation("GatewayEnvironment.ShowGatewayWindow End");
        }

        public void Deactivate()
        {
            // The window is null when the constructor failed to make it and no enter made it since.
            if (this.dockableWindow == null)
            {
                return;
            }
            this.dockableWindow.Visible = false;
            this.dockableWindow.Clear();
            // The window is hidden and emptied before it is deleted from Inventor.
            this.dockableWindow.Delete();
        }


    }
}
