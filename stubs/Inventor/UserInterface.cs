// Stand-in for the host CAD program's API (namespace Inventor): its user interface, environments
// and dockable windows, kept in memory. Only the members that the add-in and the host example call.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Inventor
{
    public enum DockingStateEnum { kFloat, kDockBottom }

    public class UserInterfaceManager
    {
        private Environment activeEnvironment;

        internal UserInterfaceManager(Application application)
        {
            Environments = new Environments(application);
            ParallelEnvironments = new EnvironmentList();
            DockableWindows = new DockableWindows();
            UserInterfaceEvents = new UserInterfaceEvents();
            // In this stub the ribbon list starts empty and stays empty until callers fill it.
            // Inventor supplies its own ribbons.
            Ribbons = new List<Ribbon>();
        }

        public Environments Environments { get; private set; }
        public EnvironmentList ParallelEnvironments { get; private set; }
        public DockableWindows DockableWindows { get; private set; }
        public UserInterfaceEvents UserInterfaceEvents { get; private set; }
        public IList<Ribbon> Ribbons { get; private set; }
        /// <summary>
        /// In this stub this is a plain flag that blocks nothing, whereas in Inventor setting it
        /// disables user input.
        /// </summary>
        public bool UserInteractionDisabled { get; set; }

        /// <summary>
        /// Switching suspends the old environment and activates the new one, each raising
        /// OnEnvironmentChange before and after; null leaves every environment.
        /// </summary>
        public Environment ActiveEnvironment
        {
            get { return activeEnvironment; }
            set
            {
                Environment old = activeEnvironment;
                if (old == value)
                {
                    return;
                }
                UserInterfaceEvents.Raise(old, EnvironmentStateEnum.kSuspendEnvironmentState, EventTimingEnum.kBefore);
                UserInterfaceEvents.Raise(value, EnvironmentStateEnum.kActivateEnvironmentState, EventTimingEnum.kBefore);
                activeEnvironment = value;
                UserInterfaceEvents.Raise(old, EnvironmentStateEnum.kSuspendEnvironmentState, EventTimingEnum.kAfter);
                UserInterfaceEvents.Raise(value, EnvironmentStateEnum.kActivateEnvironmentState, EventTimingEnum.kAfter);
            }
        }
    }

    public class UserInterfaceEvents
    {
        public event EnvironmentChangeHandler OnEnvironmentChange;

        internal void Raise(Environment environment, EnvironmentStateEnum state, EventTimingEnum timing)
        {
            HandlingCodeEnum code;
            var handler = OnEnvironmentChange;
            if (environment != null && handler != null)
            {
                handler(environment, state, timing, new NameValueMap(), out code);
            }
        }
    }

    public class Environment
    {
        internal Environment(Application application, string displayName, string internalName)
        {
            Application = application;
            DisplayName = displayName;
            InternalName = internalName;
            DisabledCommandList = new CommandList();
        }

        public Application Application { get; private set; }
        public string DisplayName { get; private set; }
        public string InternalName { get; private set; }
        public stdole.IPictureDisp StandardIcon { get; set; }
        public stdole.IPictureDisp LargeIcon { get; set; }
        public CommandList DisabledCommandList { get; private set; }
    }

    public class Environments
    {
        private readonly Application application;
        private readonly Dictionary<string, Environment> environments = new Dictionary<string, Environment>();

        internal Environments(Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Throws when no environment has this internal name.
        /// </summary>
        public Environment this[string internalName]
        {
            get { return environments[internalName]; }
        }

        public Environment Add(string displayName, string internalName, string clientId, stdole.IPictureDisp standardIcon, stdole.IPictureDisp largeIcon)
        {
            var environment = new Environment(application, displayName, internalName)
            {
                StandardIcon = standardIcon,
                LargeIcon = largeIcon
            };
            environments.Add(internalName, environment);
            return environment;
        }
    }

    public class EnvironmentList : IEnumerable
    {
        private readonly List<Environment> environments = new List<Environment>();

        public void Add(Environment environment)
        {
            environments.Add(environment);
        }

        public IEnumerator GetEnumerator()
        {
            return environments.GetEnumerator();
        }
    }

    public class CommandList : IEnumerable
    {
        private readonly List<ControlDefinition> commands = new List<ControlDefinition>();

        public int Count
        {
            get { return commands.Count; }
        }

        /// <summary>
        /// Throws when the command is on the list already.
        /// </summary>
        public void Add(ControlDefinition command)
        {
            if (commands.Contains(command))
            {
                throw new ArgumentException(command.InternalName + " is on the list already");
            }
            commands.Add(command);
        }

        public void Remove(int index)
        {
            // In this stub the index counts from zero, as List.RemoveAt does, whereas Inventor's
            // collections count from one.
            commands.RemoveAt(index);
        }

        public IEnumerator GetEnumerator()
        {
            return commands.GetEnumerator();
        }
    }

    public class DockableWindows
    {
        private readonly Dictionary<string, DockableWindow> windows = new Dictionary<string, DockableWindow>();

        /// <summary>
        /// Throws when no window has this internal name.
        /// </summary>
        public DockableWindow this[string internalName]
        {
            get { return windows[internalName]; }
        }

        public DockableWindow Add(string clientId, string internalName, string title)
        {
            var window = new DockableWindow(this, internalName, title);
            windows.Add(internalName, window);
            return window;
        }

        internal void Remove(string internalName)
        {
            windows.Remove(internalName);
        }
    }

    public class DockableWindow
    {
        private readonly DockableWindows owner;

        internal DockableWindow(DockableWindows owner, string internalName, string title)
        {
            this.owner = owner;
            InternalName = internalName;
            Title = title;
            Children = new List<long>();
        }

        public string InternalName { get; private set; }
        public string Title { get; private set; }
        public bool Visible { get; set; }
        public DockingStateEnum DockingState { get; set; }
        public DockingStateEnum DisabledDockingStates { get; set; }
        public int MinimumHeight { get; private set; }
        public int MinimumWidth { get; private set; }

        /// <summary>
        /// Handles of the windows shown inside this one.
        /// </summary>
        public IList<long> Children { get; private set; }

        public void SetMinimumSize(int height, int width)
        {
            MinimumHeight = height;
            MinimumWidth = width;
        }

        public void AddChild(long handle)
        {
            // In this stub the handle is only recorded, and no window is reparented or shown. In
            // Inventor, AddChild places the given window inside the dockable window.
            Children.Add(handle);
        }

        public void Clear()
        {
            Children.Clear();
        }

        public void Delete()
        {
            owner.Remove(InternalName);
        }
    }

    public class Ribbon
    {
        public string InternalName { get; set; }
        public IList<RibbonTab> RibbonTabs { get; set; }
    }

    public class RibbonTab
    {
        public IList<RibbonPanel> RibbonPanels { get; set; }
    }

    public class RibbonPanel
    {
        public IList<CommandControl> CommandControls { get; set; }
    }

    public class CommandControl
    {
        public string InternalName { get; set; }
        public IList<CommandControl> ChildControls { get; set; }
    }
}
