/*
 * Wraps a native bridge library for a managed host. Builder turns the subclass's abstract
 * callbacks into native function pointers and hands them to the native side, which builds the
 * bridge. It then lets the subclass set itself up around a GatewayController. After
 * RegisterWithCommandQueue stores a subscriber id, ProcessNextCommand pops commands from the
 * gateway's queue and hands each back to native code to dispatch, while SendCommand pushes command
 * ids onto that queue. Native notifications reach managed listeners through the Notify event.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Melrezo.Gateway.DotNetInterface
{
    public abstract class BridgeWrapper
    {
        /// <summary>
        /// Handle returned by BuildHostBridge. It stays IntPtr.Zero until Builder runs, and Start,
        /// RegisterWithCommandQueue and ProcessNextCommand all pass it to native code, so Builder
        /// must come first.
        /// </summary>
        protected IntPtr CBridge = IntPtr.Zero;
        /// <summary>
        /// Id returned by RegisterWithQueue. It is 0 until RegisterWithCommandQueue runs, and every
        /// pop in ProcessNextCommand sends it.
        /// </summary>
        private int subscriberId;
        public readonly string ApplicationName;
        public readonly string ApplicationIdentifier;

        protected GatewayController Gateway;
        // Set this to stop the host thread loop.
        protected bool StopNow;

        /// <summary>
        /// The callback table and delegates below are held in fields because native code keeps only
        /// raw function pointers to them. The fields keep the delegates reachable for as long as
        /// this object lives, so the garbage collector cannot free them while the native side may
        /// still call back.
        /// </summary>
        private HostCallbacks1 callbacks;
        private RunnableFunctionDelegate runner;
        private AssignMaterialDelegate assignmentDelegate;
        private AssignProcessDelegate assignProcessDelegate;
        private ActivateNodeDelegate activateNodeDelegate;
        /// <summary>
        /// Typed as ActivateNodeDelegate because UpdatePartProperties has the same int(IntPtr)
        /// shape.
        /// </summary>
        private ActivateNodeDelegate updatePartPropertiesDelegate;
        private VoidFunctionDelegate syncDelegate;
        private SelectPartsDelegate selectPartsDelegate;
        private HandleNotificationDelegate notifyDelegate;


        // .NET version callbacks
        protected abstract void Runner();

        protected abstract void BuildHost(GatewayController gc);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern void RedrawGatewayWindow(long handle);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void HandleCommandOnHost(IntPtr command, IntPtr bridge);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr PushCommandOntoQueue(IntPtr commandQueue, int commandId, int waitTime);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr PopCommandOffQueue(IntPtr commandQueue, int subscriberId, int waitTime);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern int RegisterWithQueue(IntPtr cBridge, IntPtr commandQueue);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void StartBridge(IntPtr pHost);

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I8)]
        public static extern Int64 GetWebkitHwnd();

        [DllImport(Constants.CBridgeCppPath,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr BuildHostBridge(
            ref HostCallbacks1 callbacks,
            string appName,
            RunnableFunctionDelegate runner,
            IntPtr GatewayController);

        protected abstract int Assign(IntPtr miMaterialPtr, IntPtr nodeVectorPtr);
        protected abstract int AssignProcess(IntPtr nodeVectorPtr);
        protected abstract int ActivateNode(IntPtr node);
        protected abstract int UpdatePartProperties(IntPtr nodeVectorPtr);
        protected abstract void Sync();
        protected abstract void Select(IntPtr gatewayModel);



        protected BridgeWrapper(string appName, string appIdentifier)
        {
            this.ApplicationName = appName;
            this.ApplicationIdentifier = appIdentifier;
        }

        /// <summary>
        /// The order matters. All delegates must be created and converted before BuildHostBridge
        /// receives the callback table. Gateway must be set before BuildHost runs, because
        /// subclasses and the queue methods read Gateway.CommandQueue. The return value is the same
        /// handle now stored in CBridge.
        /// </summary>
        internal IntPtr Builder(IntPtr gatewayController)
        {
            runner = Runner;

            callbacks = new HostCallbacks1();

            assignmentDelegate = Assign;
            syncDelegate = Sync;
            selectPartsDelegate = Select;
            notifyDelegate = HandleNotify;
            assignProcessDelegate = AssignProcess;
            activateNodeDelegate = ActivateNode;
            updatePartPropertiesDelegate = UpdatePartProperties;

            // Convert the delegate references to native function pointers.
            callbacks.Assign = Marshal.GetFunctionPointerForDelegate(assignmentDelegate);
            callbacks.Sync = Marshal.GetFunctionPointerForDelegate(syncDelegate);
            callbacks.Select = Marshal.GetFunctionPointerForDelegate(selectPartsDelegate);
            callbacks.HandleNotification = Marshal.GetFunctionPointerForDelegate(notifyDelegate);
            callbacks.AssignProcess = Marshal.GetFunctionPointerForDelegate(assignProcessDelegate);
            callbacks.ActivateNode = Marshal.GetFunctionPointerForDelegate(activateNodeDelegate);
            callbacks.UpdatePartProperties = Marshal.GetFunctionPointerForDelegate(updatePartPropertiesDelegate);

            // Get the pointer to the bridge object.
            this.CBridge = BuildHostBridge(ref callbacks, ApplicationName, runner, gatewayController);
            // Wraps the same native controller pointer that was just passed to BuildHostBridge.
            Gateway = new GatewayController(gatewayController);

            BuildHost(Gateway);

            return CBridge;
        }

        /// <summary>
        /// Yields with Sleep(0) between steps and checks StopNow both before and after the pop,
        /// which may wait up to pWaitTime. A stop requested during that wait therefore skips
        /// handling the popped command.
        /// </summary>
        protected void ProcessNextCommand(int pWaitTime)
        {
            Thread.Sleep(0);
            if(StopNow)return;
            var command = PopCommandOffQueue(Gateway.CommandQueue.BackingPtr, subscriberId, pWaitTime);
            Thread.Sleep(0);
            if(StopNow)return;
            Thread.Sleep(0);
            HandleCommandOnHost(command, CBridge);
        }

        /// <summary>
        /// Pushes with a wait time of 0 and returns whatever pointer the native push gives back.
        /// </summary>
        protected IntPtr SendCommand(int commandId)
        {
            Thread.Sleep(0);
            return PushCommandOntoQueue(Gateway.CommandQueue.BackingPtr, commandId, 0);
        }
        public void RegisterWithCommandQueue(CommandQueue commandQueue)
        {
            subscriberId = RegisterWithQueue(CBridge, commandQueue.BackingPtr);
        }

        public void Start()
        {
            StartBridge(CBridge);
        }

        public event HandleNotificationDelegate Notify;

        /// <summary>
        /// Private target of notifyDelegate. When no handler is attached to Notify, the
        /// notification is dropped.
        /// </summary>
        private void HandleNotify(IntPtr gatewayModel)
        {
            if (Notify != null)
            {
                Notify(gatewayModel);
            }
        }
    }

}
