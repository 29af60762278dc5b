/*
 * Part of an Inventor add-in server that gives the add-in its own UI environment, keeps that
 * environment's disabled-command list, and reacts when Inventor switches environments.
 * MakeEnvironment looks up the environment by internal name or creates it with this class's GUID,
 * clears its disabled list and joins it to the parallel environments; it reads mUIM, so that field
 * must be set first. On activation and suspension of that environment, the change handler forwards
 * to the gateway object, syncs the host controller with the active document and disables commands.
 * The ribbon helpers walk ribbons, tabs, panels and nested controls, sharing one hashtable of
 * names so each command is added once per walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Inventor;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections;


namespace ADI2012
    {
    // Add-In implementation
    [GuidAttribute("520f713d-74d9-4b47-8194-aaec79c38aaa")]
    public partial class GatewayAddInServer : ApplicationAddInServer
        {

        /// <summary>
        /// Receives the enter and leave calls from the environment change handler, so it must be
        /// assigned before that handler fires.
        /// </summary>
        private GatewayEnvironment gatewayEnvironment;
        /// <summary>
        /// Set by MakeEnvironment; the change handler ignores events for any other environment, and
        /// DisableCommandByName adds to this environment's list.
        /// </summary>
        private Inventor.Environment environment;
        private Inventor.Application inventorApplication;
        /// <summary>
        /// Keeps the open-component command from being re-added on every activation; it is set only
        /// after the first post-activation event.
        /// </summary>
        private bool disabledOpenComponentCmd;


        private UserInterfaceManager mUIM;

        //Get the Guid connect to the class
        private static string AddInGuid(Type t)
            {
            // Stays empty when the type has no GuidAttribute, because indexing the empty array
            // throws and the catch swallows it; otherwise the attribute value is returned wrapped
            // in braces.
            string guid = "";
            try
                {
                object[] attribs = t.GetCustomAttributes(typeof(GuidAttribute), false);
                GuidAttribute gAttrib = (GuidAttribute)attribs[0];
                guid = "{" + gAttrib.Value + "}";
                }
            catch
                {
                }
            return guid;
            }

        //Add the Gateway Environment to the Inventor UI
        private void MakeEnvironment(ApplicationAddInSite addInSiteObject)
            {
            // Converted to IPictureDisp because the environment API takes COM pictures, not .NET
            // bitmaps.
            stdole.IPictureDisp gateway16 = PictureDispConverter.ToIPictureDisp(Resource1.gateway16);
            stdole.IPictureDisp gateway32 = PictureDispConverter.ToIPictureDisp(Resource1.gateway32);

            Trace.TraceInformation("Create new environment");

            try
                {
                // Try to access an existing environment and add it to the UI
                try
                    {
                    // The indexer throws when no environment has this internal name, which sends
                    // control to the catch that creates one; a reused environment gets its icons
                    // applied again.
                    this.environment = mUIM.Environments[GatewayEnvironment.InternalName];
                    this.environment.LargeIcon = gateway32;
                    this.environment.StandardIcon = gateway16;
                    }
                // Try to create a new environment for the CustomEnvironmentAddIn & add it to the UI
                catch (Exception)
                    {
                    // Passing the class GUID ties the new environment to this add-in.
                    this.environment = mUIM.Environments.Add(GatewayEnvironment.Name, GatewayEnvironment.InternalName, AddInGuid(GetType()), gateway16, gateway32);
                    }

                // Remove all commands from the disabled command list for the new environment
                while (this.environment.DisabledCommandList.Count != 0)
                    {
                      // Count is re-read on every pass, so the loop ends only once the list is
                      // empty and the environment starts with no disabled commands.
                      this.environment.DisabledCommandList.Remove(0);
                    }

                Trace.TraceInformation("Add environment to the parallel environment group");
                // Add new environent to the Parallel Environment group that is currently active
                mUIM.ParallelEnvironments.Add(this.environment);

                Trace.TraceInformation("Gateway Environment was created");
                }
            catch (Exception)
                {
                // Any failure, including joining the parallel group, is only logged; the
                // environment field may already be set even though setup did not finish.
                Trace.TraceError("Failed to create a new Gateway environment");
                }
            }

            //Disable a command
            private void DisableCommandByName(string cmdName)
            {
                try
                {
                    // Unknown names, including empty strings, make the lookup throw, and that is
                    // silently ignored.
                    this.environment.DisabledCommandList.Add(this.environment.Application.CommandManager.ControlDefinitions[cmdName]);
                }
                catch (Exception)
                {

                }
            }

        /// <summary>
        /// Case-sensitive linear match on InternalName; callers must handle the null returned when
        /// nothing matches.
        /// </summary>
        private static Ribbon GetRibbonByName(string name, UserInterfaceManager userInterfaceManager)
        {
            foreach (Ribbon ribbon in userInterfaceManager.Ribbons)
            {
                if (ribbon.InternalName.Equals(name))
                    return ribbon;
            }
            Trace.TraceError("Couldn't find ribbon with name '{0}'", name);
            return null;
        }

        /// <summary>
        /// The same table is passed to every tab, so a command appearing on several tabs is
        /// disabled only once.
        /// </summary>
        private static void DisableAllCommandsInRibbon(string ribbonName, Inventor.Environment environment, Inventor.Application inventorApplication, ref Hashtable commandsThatWereAlreadyAdded)
        {

            Ribbon ribbon = GetRibbonByName(ribbonName, inventorApplication.UserInterfaceManager);
            if (ribbon != null)
            {
                foreach (RibbonTab ribbonTab in ribbon.RibbonTabs)
                {
                    DisableAllCommandsInRibbonTab(ribbonTab, environment, inventorApplication, ref commandsThatWereAlreadyAdded);
                }
            }
        }
        private static void DisableAllCommandsInRibbonTab(Inventor.RibbonTab ribbonTab, Inventor.Environment environment, Inventor.Application inventorApplication, ref Hashtable commandsThatWereAlreadyAdded)
        {
            // An exception stops the rest of this tab but is logged, so remaining tabs are still
            // processed by the caller.
            try
            {
                foreach (RibbonPanel ribbonPanel in ribbonTab.RibbonPanels)
                {
                    foreach (CommandControl commandControl in ribbonPanel.CommandControls)
                    {
                        
                        AddCommandControlToDisabledList(commandControl, environment, commandsThatWereAlreadyAdded, inventorApplication);
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error while trying to add to the environment's disabled command list: {0}", ex.Message);
            }
        }
        private static void AddCommandControlToDisabledList(CommandControl commandControl, Inventor.Environment environment, Hashtable commandsThatWereAlreadyAdded, Inventor.Application inventorApplication)
        {
            try
            {
                string commandName = commandControl.InternalName;
                // A name already in the table is skipped together with its child controls, so
                // nested controls under a repeated control are not revisited.
                if (!String.IsNullOrEmpty(commandName)
                    && !commandsThatWereAlreadyAdded.Contains(commandName))
                {
                    ControlDefinition controlDefinition = null;
                    try
                    {
                        
                        // The name is recorded only after a successful add, so a failed lookup
                        // leaves it free to be tried again if it appears elsewhere.
                        controlDefinition = inventorApplication.CommandManager.ControlDefinitions[commandName];
                        if (controlDefinition != null)
                        {
                            environment.DisabledCommandList.Add(controlDefinition);
                            commandsThatWereAlreadyAdded.Add(commandName, "");
                            Trace.TraceInformation("Command='{0}' was added to the diabled commands list", commandName);
                        }
                    }
                    catch { }

                    // Children are walked even when this control's own definition could not be
                    // found.
                    if (commandControl.ChildControls != null)
                    {
                        foreach (CommandControl childControl in commandControl.ChildControls)
                            AddCommandControlToDisabledList(childControl, environment, commandsThatWereAlreadyAdded, inventorApplication);
                    }
                }
            }
            catch (Exception)
            {
                Trace.TraceError("Failed to add command '{0}' to the diabled command list", commandControl.InternalName);
            }
        }
        // This function is executed to manage the environment in Inventor.
        public void OnEnvironmentChangeHandler(Inventor.Environment currEnvironment, Inventor.EnvironmentStateEnum environmentstate, Inventor.EventTimingEnum beforeorafter, Inventor.NameValueMap context, out Inventor.HandlingCodeEnum handlingcode)
        {

            // OnEnvironmentChange in Inventor
            handlingcode = HandlingCodeEnum.kEventNotHandled;

            // Only events for this add-in's own environment are handled.
            if (this.environment != currEnvironment)
                return;

            // Leave the environment
            if (beforeorafter == EventTimingEnum.kBefore && environmentstate == EnvironmentStateEnum.kSuspendEnvironmentState)
            {
                // Runs before suspension, while this environment is still the active one.
                this.gatewayEnvironment.LeaveEnvironment();   
            }
            // Enter the environment
            else if (beforeorafter == EventTimingEnum.kBefore && environmentstate == EnvironmentStateEnum.kActivateEnvironmentState)
            {
                
                this.gatewayEnvironment.EnterEnvironment();
            }
            else if (beforeorafter == EventTimingEnum.kAfter && environmentstate == EnvironmentStateEnum.kActivateEnvironmentState)
            {
                // The open-component command is disabled only on the first completed activation
                // handled by this instance.
                if (!disabledOpenComponentCmd)
                {
                    DisableCommandByName("AssemblyOpenComponentCmd");
                    disabledOpenComponentCmd = true;
                }
                // Context is set before the BOM sync, and both use the document active at the
                // moment the activation finishes.
                ADIHostController.Instance.SetContext(inventorApplication.ActiveDocument);
                ADIHostController.Instance.SyncBom(inventorApplication.ActiveDocument);
                // Runs on every activation, adding the resource list again each time.
                DisableCommands();
            }
        }
        private void DisableCommands()
        {
            string disabledList = Resource1.DisabledCommandList;
            // Splitting on newline and trimming each entry also strips a trailing carriage return
            // from CRLF text; blank lines become empty names that fail lookup and are ignored.
            string[] commands = disabledList.Split('\n');
            foreach(string s in commands)
            {
               DisableCommandByName(s.Trim());
            }
        }

        #region ApplicationAddInServer Members

        /// <summary>
        /// Commands are not routed through this entry point; the body does nothing.
        /// </summary>
        public void ExecuteCommand(int CommandID)
            {
            }

        public object Automation
            {
            get
                {
                // Returning null means no automation object is offered to other callers.
                return null;
                }
            }

        #endregion
        }
    }
