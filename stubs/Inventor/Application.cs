// Stand-in for the host CAD program's API (namespace Inventor): the host program itself cannot be
// had here. It holds only the types and members that the add-in and the host example call, and
// keeps the host's model in memory.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Inventor
{
    public enum EventTimingEnum { kBefore, kAfter }

    /// <summary>
    /// This stub has only two handling codes; Inventor's HandlingCodeEnum also has kEventCanceled.
    /// </summary>
    public enum HandlingCodeEnum { kEventNotHandled, kEventHandled }

    public enum EnvironmentStateEnum { kActivateEnvironmentState, kSuspendEnvironmentState }

    public enum DocumentTypeEnum { kAssemblyDocumentObject, kPartDocumentObject }

    public delegate void EnvironmentChangeHandler(Environment environment, EnvironmentStateEnum environmentState, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);

    public delegate void NewEditObjectHandler(object editObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);

    public delegate void DocumentEventHandler(EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);

    /// <summary>
    /// The interface the host calls on an add-in it loads.
    /// </summary>
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite addInSiteObject, bool firstTime);
        void Deactivate();
        void ExecuteCommand(int commandID);
        object Automation { get; }
    }

    public class ApplicationAddInSite
    {
        public ApplicationAddInSite(Application application)
        {
            Application = application;
        }

        public Application Application { get; private set; }
    }

    public class NameValueMap
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Add(string name, object value)
        {
            values[name] = value;
        }

        public object get_Value(string name)
        {
            return values[name];
        }
    }

    public class Application
    {
        /// <summary>
        /// In this stub the host object is built with new and starts with no active document; in
        /// Inventor the Application object comes from the running program.
        /// </summary>
        public Application()
        {
            UserInterfaceManager = new UserInterfaceManager(this);
            ApplicationEvents = new ApplicationEvents();
            CommandManager = new CommandManager();
        }

        public UserInterfaceManager UserInterfaceManager { get; private set; }
        public ApplicationEvents ApplicationEvents { get; private set; }
        public CommandManager CommandManager { get; private set; }
        public _Document ActiveDocument { get; set; }

        /// <summary>
        /// The occurrence in in-place edit, or the active document at the top.
        /// </summary>
        public object ActiveEditObject { get; private set; }

        internal void ChangeEditObject(object editObject)
        {
            var context = new NameValueMap();
            context.Add("ActiveDocument", ActiveDocument);
            context.Add("ActiveEditObject", editObject);
            ApplicationEvents.Raise(editObject, EventTimingEnum.kBefore, context);
            ActiveEditObject = editObject;
            ApplicationEvents.Raise(editObject, EventTimingEnum.kAfter, context);
        }
    }

    public class ApplicationEvents
    {
        public event NewEditObjectHandler OnNewEditObject;

        internal void Raise(object editObject, EventTimingEnum timing, NameValueMap context)
        {
            HandlingCodeEnum code;
            var handler = OnNewEditObject;
            if (handler != null)
            {
                handler(editObject, timing, context, out code);
            }
        }
    }

    public class ControlDefinition
    {
        internal ControlDefinition(string internalName)
        {
            InternalName = internalName;
        }

        public string InternalName { get; private set; }
    }

    public class CommandManager
    {
        public CommandManager()
        {
            ControlDefinitions = new ControlDefinitions();
        }

        public ControlDefinitions ControlDefinitions { get; private set; }
    }

    public class ControlDefinitions
    {
        private readonly Dictionary<string, ControlDefinition> definitions = new Dictionary<string, ControlDefinition>();

        /// <summary>
        /// Throws when no command has this name.
        /// </summary>
        public ControlDefinition this[string internalName]
        {
            get { return definitions[internalName]; }
        }

        public ControlDefinition Add(string internalName)
        {
            var definition = new ControlDefinition(internalName);
            definitions.Add(internalName, definition);
            return definition;
        }
    }
}
