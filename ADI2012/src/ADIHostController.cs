/*
 * Links a running Inventor session to a bill-of-materials gateway, running as one lazily created
 * instance that is built once the static host is set. SyncBom starts a background thread that
 * walks the active part or assembly and builds BomNode trees. Each part node keeps its occurrence
 * reference key as a BSTR in HiddenData, and the same string keys the bomNodes lookup. Gateway
 * callbacks turn those keys back into Inventor objects through the key context saved by
 * SetContext, then write process links, properties, materials, selection or edit state. Each
 * callback then acknowledges with SetObserverSyncCompleted, except UpdatePartProperties when it
 * returns early. Selection and activation that start in Inventor go the other way through
 * SetHighlights and SetActiveBomeNode, which raise the selfUpdate and activatingNode flags so that
 * Select and ActivateNode can tell those round trips apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Melrezo.Gateway.DotNetInterface;
using Inventor;
using System.Runtime.InteropServices;

namespace ADI2012
{
    using Application = Inventor.Application;

    /// <summary>
    /// Holds all per-session state for the bridge: the saved reference-key context, three node
    /// dictionaries, and the flags that Select and ActivateNode read. Every method that resolves a
    /// key calls LoadContextFromArray on currentDocument, so SetContext must succeed before any of
    /// them runs.
    /// </summary>
    public class ADIHostController : BridgeWrapper
    {
        #region Properties

        /// <summary>
        /// Instance reads this only while no instance exists yet, so changing it later has no
        /// effect until Clear runs.
        /// </summary>
        public static Application host;    // Static property value should be set only once, and before Instance is referenced.

        /// <summary>
        /// Stays null until Instance first runs with host set, and returns to null after Clear.
        /// </summary>
        private static ADIHostController instance;

        /// <summary>
        /// Gives back the cached controller, or builds it on first use and passes it to
        /// GatewayFactory.BuildGateway before returning it. While host is null every call returns
        /// null and nothing is created.
        /// </summary>
        public static ADIHostController Instance
        {
            get
            {
                if (instance != null)
                {
                    return instance; // return the existing instance
                }

                if (host == null)
                {
                    return null;    // If our host application hasn't been set, then we are not supported yet
                }

                Trace.TraceInformation("instance of ADIHostController not yet available, creating....");
                // The instance is stored before BuildGateway runs, so a later call returns this
                // same object even if the gateway build throws partway.
                instance = new ADIHostController(host);

                GatewayFactory factory = new GatewayFactory();
                factory.BuildGateway(instance);

                return instance; // return the newly created instance
            }
        }

        /// <summary>
        /// Drops both the controller and the host, so Instance returns null until host is assigned
        /// again, then builds a fresh controller with empty dictionaries.
        /// </summary>
        public static void Clear()
        {
            instance = null;
            host = null;
        }

        #endregion Properties

        #region Member Fields

        /// <summary>
        /// Name of the user-defined document property that AssignProcess writes and BuildPart reads
        /// back.
        /// </summary>
        private const string MelrezoProcessLinkString = "Melrezo Process Link";
#pragma warning disable 0649
        /// <summary>
        /// Guards selfUpdate, activatingNode, mUpdateHighlightsNeeded and Syncing, which gateway
        /// callbacks and the Inventor side both change.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Serializes SyncBom and ClearBom. It covers only the dictionary clears and the start of
        /// the sync thread, not the sync work itself.
        /// </summary>
        private object SyncLock = new object();
#pragma warning restore 0649

        /// <summary>
        /// Part nodes keyed by the occurrence reference-key string. FetchSelectionSet and
        /// SetActiveBomeNode look nodes up here, and the first node stored for a key stays until
        /// ClearBom.
        /// </summary>
        private IDictionary<string, BomNode> bomNodes;
        /// <summary>
        /// Sub-assembly nodes keyed by occurrence reference-key string. SetActiveBomeNode falls
        /// back to this when bomNodes has no match.
        /// </summary>
        private IDictionary<string, BomNode> assemblyNodes;
        /// <summary>
        /// Nodes keyed by full document file name, for a single sync only. A document met a second
        /// time is copied from its first node rather than built afresh.
        /// </summary>
        private IDictionary<string, BomNode> documentNodes;

        #endregion Member Fields

        #region Member Fields
        private readonly Application mInventorApplication;
        /// <summary>
        /// Document whose ReferenceKeyManager decodes every stored key. It is set only by
        /// SetContext.
        /// </summary>
        private _Document currentDocument;
        /// <summary>
        /// Key context number from CreateKeyContext. The serialized form in mContextData is what
        /// other methods reload.
        /// </summary>
        private int keyContext;
        /// <summary>
        /// Serialized key context, an empty array until SetContext fills it. Each method turns it
        /// back into a context number with LoadContextFromArray before binding or creating keys.
        /// </summary>
        private byte[] mContextData;
        /// <summary>
        /// Starts true, so SyncingBom reports a sync in progress until the first SyncThreaded
        /// finishes.
        /// </summary>
        private bool Syncing = true;

        /// <summary>
        /// Raised by SetHighlights and SetActiveBomeNode. While it is true, Select and ActivateNode
        /// do not push BOM state back into Inventor. Select or ActivateNode clears it once the sync
        /// state is UpdateInProgress.
        /// </summary>
        private bool selfUpdate;
        /// <summary>
        /// Raised together with selfUpdate by SetActiveBomeNode. Only ActivateNode clears it,
        /// during UpdateInProgress.
        /// </summary>
        private bool activatingNode;
        /// <summary>
        /// Set by UpdateSelectedItemsInGui when the gateway is not mid-update. The next Select that
        /// does not take its first branch then runs SetHighlights, which clears the flag.
        /// </summary>
        private bool mUpdateHighlightsNeeded;

        #endregion Member Fields

        /// <summary>
        /// Private so that only Instance creates the controller. The base receives the product
        /// display name and identifier, and the three dictionaries start empty.
        /// </summary>
        private ADIHostController(Application hostingApplication)
            : base("Autodesk Inventor 2012", Melrezo.Gateway.VersionInfo.AUTODESK_PRODUCT_IDENTIFIER)
        {
            // An empty array instead of null keeps the ref argument valid if a load runs before
            // SetContext has saved a context.
            mContextData = new byte[0];
            mInventorApplication = hostingApplication;

            bomNodes = new Dictionary<string, BomNode>();
            assemblyNodes = new Dictionary<string, BomNode>();
            documentNodes = new Dictionary<string, BomNode>();
        }
        /// <summary>
        /// Creates a new key context on the document and saves it into mContextData, then makes the
        /// document current. On failure the error is logged, and currentDocument and mContextData
        /// keep their earlier values.
        /// </summary>
        internal void SetContext(_Document documentObject)
        {
            try
            {
                keyContext = documentObject.ReferenceKeyManager.CreateKeyContext();
                documentObject.ReferenceKeyManager.SaveContextToArray(keyContext, ref mContextData);
                // currentDocument is assigned only after both key calls succeed, so the document
                // and the saved context stay a matching pair.
                currentDocument = documentObject;
            }
            catch (Exception e)
            {
                Trace.TraceError("In ADIHostController.SetContext(...): {0}", e.Message);
            }
        }
        /// <summary>
        /// Command loop for the bridge. It keeps calling ProcessNextCommand until Stop sets
        /// StopNow.
        /// </summary>
        protected override void Runner()
        {
            Trace.TraceInformation("In MainThreadRunner: starting the message loop");
            while (!StopNow)
            {
                try
                {
                    // Exceptions are logged and swallowed, so one failing command does not end the
                    // loop.
                    this.ProcessNextCommand(-1);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("In MainThreadRunner:  Exception while trying to process a command - {0}", ex.Message);
                }
            }
        }
        /// <summary>
        /// Called with the gateway controller so that this object joins its command queue and
        /// receives host commands.
        /// </summary>
        protected override void BuildHost(GatewayController gc)
        {
            Trace.TraceInformation("ADIHostController.BuildHost");
            CommandQueue commandQueue = gc.CommandQueue;

            RegisterWithCommandQueue(commandQueue);
        }
        /// <summary>
        /// Writes each node's process link into the "Melrezo Process Link" user property of the part
        /// behind that node. BuildPart later reads the property back. The sync acknowledgement is
        /// sent even when the loop throws.
        /// </summary>
        protected override int AssignProcess(IntPtr nodeVectorPtr)
        {
            try
            {
                Trace.TraceInformation("ADIHostController.AssignProcess");
                // The saved context is needed for CanBindKeyToObject below. It must be the one in
                // which BuildAssembly created the keys.
                int context = this.currentDocument.ReferenceKeyManager.LoadContextFromArray(ref mContextData);
                int i = 0;
                IntPtr bomNode;

                // The native enumerator returns IntPtr.Zero past the last node. The post-increment
                // fetches index 0, 1, 2 and so on until then.
                while ((bomNode = BOMNodeList_EnumerateBomNodes(nodeVectorPtr, i++)) != IntPtr.Zero)
                {
                    // HiddenData holds the occurrence reference key as a BSTR, as BuildAssembly
                    // stores it. A zero HiddenData marks the root node of a part-only BOM, as
                    // Sync sets it. That node maps to the open document itself.
                    BomNode node = new BomNode(null, bomNode);
                    string process = node.GetProcessLink();

                    var hiddenPointer = node.HiddenData;

                    _Document doc = null;
                    if (hiddenPointer == IntPtr.Zero)
                    {
                        doc = this.currentDocument;
                    }
                    else
                    {
                        // Reverses what BuildAssembly stored: the BSTR is read back into the key
                        // string, StringToKey turns it into key bytes, and CanBindKeyToObject
                        // resolves those bytes in the saved context.
                        string idToString = Marshal.PtrToStringBSTR(hiddenPointer);
                        object someRef;
                        object reserved;
                        byte[] hiddenKey = new byte[0];
                        this.currentDocument.ReferenceKeyManager.StringToKey(idToString, ref hiddenKey);
                        // When the key no longer binds, for example because the occurrence was
                        // deleted, doc stays null and the node is skipped.
                        bool bindable = this.currentDocument.ReferenceKeyManager.CanBindKeyToObject(ref hiddenKey, context, out someRef, out reserved);
                        if (bindable)
                        {
                            ComponentOccurrence compOccurr = someRef as ComponentOccurrence;  // someRef is whatever the user selected in inventor
                            if (compOccurr != null)
                            {
                                // Part and sub-assembly occurrences both resolve here, and the
                                // property goes on the definition document, so every occurrence of
                                // that file shares the value.
                                doc = compOccurr.Definition.Document as _Document;
                            }
                        }
                    }

                    if (doc != null)
                    {
                        // The process link is written into the document's user-defined property
                        // set, where BuildPart reads it on the next sync.
                        PropertySet userProperties = doc.PropertySets[Constants.InventorUserDefinedProperties];
                        Property p = null;
                        try
                        {
                            // The indexer throws when the property does not exist, which leaves p
                            // null. The catch then creates the property with the value already
                            // set. If p was found but setting Value threw, p is not null and
                            // nothing more happens.
                            p = userProperties[MelrezoProcessLinkString];
                            p.Value = process;
                        }
                        catch (Exception)
                        {
                            if (p == null)
                            {
                                // The design here: I can assign a value with the Add method, but only 
                                // at the time the property is created.
                                userProperties.Add(process, MelrezoProcessLinkString, null);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed to assign process links: {0}", e.Message);
            }

            // Runs after the try, so the gateway gets its acknowledgement even when the loop
            // failed partway.
            Gateway.BillOfMaterials.SetObserverSyncCompleted(this.CBridge);
            return 0;
        }
        /// <summary>
        /// Copies each node's label and value pairs into user-defined properties of the document
        /// behind the node. It uses the same key resolution and the same set-or-add pattern as
        /// AssignProcess. UI interaction is blocked while it writes.
        /// </summary>
        protected override int UpdatePartProperties(IntPtr nodeVectorPtr)
        {
            // count is static and counts every call, including those skipped below. It only
            // appears in the trace.
            count++;

            // only update properties when we are not syncing, to avoid re-entrance issues
            if (Gateway.BillOfMaterials.SyncState == BillOfMaterials.SyncStates.UpdateInProgress)
            {
                // Returns before the acknowledgement. Only this early exit skips
                // SetObserverSyncCompleted.
                return 0;
            }

            Trace.TraceInformation("ADIHostController.UpdatePartProperties: {0}", count);
            try
            {
                // Turned back on in the finally block, even if key loading or a write throws.
                mInventorApplication.UserInterfaceManager.UserInteractionDisabled = true;

                int context = this.currentDocument.ReferenceKeyManager.LoadContextFromArray(ref mContextData);
                int i = 0;
                IntPtr bomNode;

                while ((bomNode = BOMNodeList_EnumerateBomNodes(nodeVectorPtr, i++)) != IntPtr.Zero)
                {
                    BomNode node = new BomNode(null, bomNode);

                    _Document document = null;
                    if (node.HiddenData == IntPtr.Zero)
                    {
                        document = currentDocument;
                    }
                    else
                    {
                        string idToString = Marshal.PtrToStringBSTR(node.HiddenData);
                        object someRef;
                        object reserved;
                        byte[] hiddenKey = new byte[0];
                        currentDocument.ReferenceKeyManager.StringToKey(idToString, ref hiddenKey);
                        bool bindable = currentDocument.ReferenceKeyManager.CanBindKeyToObject(ref hiddenKey, context, out someRef, out reserved);
                        if (bindable)
                        {
                            ComponentOccurrence compOccurr = someRef as ComponentOccurrence;
                            if (compOccurr != null)
                            {
                                document = compOccurr.Definition.Document as _Document;
                            }
                        }
                    }

                    if (document != null)
                    {
                        PropertySet userProperties = document.PropertySets[Constants.InventorUserDefinedProperties];
                        // Iterated with next() until it returns false. Each label becomes a
                        // property name in the user-defined set.
                        BomNodeProperty property = node.GetProperties();

                        while (property.next())
                        {
                            Property p = null;
                            try
                            {
                                // A missing label makes the indexer throw while p is still null,
                                // so the catch adds the property with this value. A failed
                                // assignment to an existing property is dropped silently.
                                p = userProperties[property.Label];
                                p.Value = property.Value;
                            }
                            catch (Exception)
                            {
                                if (p == null)
                                {
                                    // The design here: I can assign a value with the Add method, but only 
                                    // at the time the property is created.
                                    userProperties.Add(property.Value, property.Label, null);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("ADIHostController.UpdatePartProperties exception: " + e.ToString());
            }
            finally
            {
                // The finally keeps Inventor from being left with user interaction disabled after
                // any exception.
                mInventorApplication.UserInterfaceManager.UserInteractionDisabled = false;
            }

            // acknowledge the host's request to sync/update properties by setting the gate-keeping function
            Gateway.BillOfMaterials.SetObserverSyncCompleted(this.CBridge);
            return 0;
        }
        /// <summary>
        /// Delegates to AssignSelection, logs anything it throws, and always acknowledges the
        /// gateway afterwards.
        /// </summary>
        protected override int Assign(IntPtr miMaterialPtr, IntPtr nodeVectorPtr)
        {
            try
            {
                Trace.TraceInformation("ADIHostController.Assign");
                AssignSelection(nodeVectorPtr);
            }
            catch (Exception ex)
            {
                Trace.TraceError("In Assign:  Exception while trying to store material - {0}", ex.Message);
            }

            // acknowledge the host's request to sync/update properties by setting the gate-keeping function
            Gateway.BillOfMaterials.SetObserverSyncCompleted(this.CBridge);
            return 0;
        }

        /// <summary>
        /// For each node that resolves to a part document, fetches the node's material and makes
        /// sure the part has a matching material, then assigns that material to the part's
        /// component definition. Errors in key loading or enumeration reach Assign, while errors
        /// for one node's material are logged and the loop moves on.
        /// </summary>
        private void AssignSelection(IntPtr nodeVectorPtr)
        {
            Trace.TraceInformation("ADIHostController.AssignSelection Start");
            int i = 0;
            try
            {
                mInventorApplication.UserInterfaceManager.UserInteractionDisabled = true;

                // Runs inside the try so that a failure here still turns user interaction back on.
                int context = this.currentDocument.ReferenceKeyManager.LoadContextFromArray(ref mContextData);

                IntPtr bomNode;
                while ((bomNode = BOMNodeList_EnumerateBomNodes(nodeVectorPtr, i++)) != IntPtr.Zero)
                {
                    BomNode node = new BomNode(null, bomNode);

                    PartDocument partDocument = null;
                    if (node.HiddenData == IntPtr.Zero)
                    {
                        // The root node of a part-only BOM maps to the open document. If that
                        // document is an assembly, the cast gives null and the node is skipped.
                        partDocument = currentDocument as PartDocument;
                    }
                    else
                    {
                        string idToString = Marshal.PtrToStringBSTR(node.HiddenData);
                        object someRef;
                        object reserved;
                        byte[] hiddenKey = new byte[0];
                        currentDocument.ReferenceKeyManager.StringToKey(idToString, ref hiddenKey);
                        bool bindable = currentDocument.ReferenceKeyManager.CanBindKeyToObject(ref hiddenKey, context, out someRef, out reserved);
                        if (bindable)
                        {
                            ComponentOccurrence compOccurr = someRef as ComponentOccurrence;
                            if (compOccurr != null)
                            {
                                // A sub-assembly occurrence does not cast to PartDocument and
                                // leaves partDocument null, so only parts get materials.
                                partDocument = compOccurr.Definition.Document as Inventor.PartDocument;
                            }
                        }
                    }

                    if (partDocument != null)
                    {
                        MIMaterial miMaterial = null;
                        try
                        {
                            // Any failure building the material is logged with the node's name.
                            // miMaterial then stays null and this node is skipped.
                            miMaterial = MIMaterialFactory.MakeMIMaterial(node.GetMaterial());
                        }
                        catch (Exception ex)
                        {
                            // 256 characters is the buffer capacity handed to GetName for the node
                            // name.
                            System.Text.StringBuilder nodename = new System.Text.StringBuilder(256); 
                            node.GetName(nodename);
                            Trace.TraceError("In AssignSelection:  Exception while trying to fetch material for node {1} - {0}", ex.Message, nodename);
                        }
                        if (miMaterial != null)
                        {
                            string materialName = miMaterial.Name;
                            try
                            {
                                Inventor.Materials unitMaterials = partDocument.Materials;
                                Inventor.Material unitMaterial = null;
                                try
                                {
                                    // Test if there is already a material with this name in the document
                                    unitMaterial = unitMaterials[materialName];
                                }
                                catch (Exception)
                                {
                                    unitMaterial = null;
                                }
                                // Built with model id 0. The same string is stored on the material
                                // and later compared against an existing material's id to decide
                                // whether to overwrite it.
                                string externalMaterialId = MaterialInfoSerializer.SerializeMaterialLink(miMaterial, 0);
                                if (unitMaterial == null)
                                {
                                    // A new material starts from the name and density, and
                                    // UpdateMaterial then fills in the link id and the remaining
                                    // properties.
                                    unitMaterial = partDocument.Materials.Add(materialName, miMaterial.Density);
                                    UpdateMaterial(unitMaterial, miMaterial, externalMaterialId);
                                }
                                else
                                {
                                    // the material already exists on the document.  If its style is also in the library
                                    // we only write over it when the material guids don't match
                                    if (unitMaterial.StyleLocation == Inventor.StyleLocationEnum.kBothStyleLocation)
                                    {
                                        try
                                        {
                                            // Matching ids mean the same record is already in
                                            // place, so the shared style is left untouched.
                                            // Different ids first make a local copy, so the change
                                            // stays in this document.
                                            if (!unitMaterial.ExternalMaterialId.Equals(externalMaterialId))
                                            {
                                                unitMaterial = unitMaterial.ConvertToLocal();
                                                System.Diagnostics.Trace.TraceInformation("Material was converted to local style");
                                                UpdateMaterial(unitMaterial, miMaterial, externalMaterialId);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            System.Diagnostics.Trace.TraceError("Failed to convert to local style: {0}", ex.Message);
                                            // A failed conversion skips the assignment for this
                                            // node and moves on to the next node.
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // any other material style - always update these regardless
                                        UpdateMaterial(unitMaterial, miMaterial, externalMaterialId);
                                    }
                                }

                                // Assign the new/updated material to the part
                                Inventor.PartComponentDefinition definition = partDocument.ComponentDefinition;
                                // With no definition the material may already have been created or
                                // updated in the document, but it is not assigned to the part.
                                if (definition == null)
                                {
                                    Trace.TraceError("In AssignSelection:  Could not retrieve PartComponentDefinition");
                                }
                                else
                                {
                                    // Assigning the material makes it the part's active material,
                                    // which is what BuildPart reads back on the next sync.
                                    definition.Material = unitMaterial;
                                }
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Trace.TraceError("In AssignSelection:  Exception while trying to store material - {0}", e.Message);
                            }
                        }
                    }
                }
            }
            finally
            {
                mInventorApplication.UserInterfaceManager.UserInteractionDisabled = false;
            }
            Trace.TraceInformation("ADIHostController.AssignSelection End");
        }

        /// <summary>
        /// Writes the link id first and then copies the physical values. A failure writing the id
        /// returns early, so no physical value is copied. The eight values share one try, so the
        /// first failing setter stops the ones after it.
        /// </summary>
        private static void UpdateMaterial(Inventor.Material material, MIMaterial pMIMaterial, string externalMaterialId)
        {
            try
            {
                // SerializeMaterialLink returns null for incomplete materials. In that case the id
                // is left as it was, but the physical values are still copied.
                if (!string.IsNullOrEmpty(externalMaterialId))
                {
                    material.ExternalMaterialId = externalMaterialId;
                }
                else
                {
                    System.Diagnostics.Trace.TraceError("UpdateMaterial was called with null or empty externalMaterialId", material.Name);
                }
            }
            catch (Exception)
            {
                Trace.TraceError("Couldn't set externalMaterialId on material '{0}'", material.Name);
                return;
            }

            try
            {
                // The MI values map one to one, except TensileStrength, which goes to
                // UltimateTensileStrength, ThermalExpansionCoefficient, which goes to
                // LinearExpansion, and SpecificHeatCapacity, which goes to SpecificHeat.
                material.Density = pMIMaterial.Density;
                material.YoungsModulus = pMIMaterial.YoungsModulus;
                material.PoissonsRatio = pMIMaterial.PoissonsRatio;
                material.YieldStrength = pMIMaterial.YieldStrength;
                material.UltimateTensileStrength = pMIMaterial.TensileStrength;
                material.ThermalConductivity = pMIMaterial.ThermalConductivity;
                material.LinearExpansion = pMIMaterial.ThermalExpansionCoefficient;
                material.SpecificHeat = pMIMaterial.SpecificHeatCapacity;
            }
            catch (Exception)
            {
                Trace.TraceError("Couldn't set density on material '{0}'", material.Name);
            }
        }

        /// <summary>
        /// Empties the per-sync document cache and starts a new thread for the sync, so the caller
        /// does not wait while the tree is built.
        /// </summary>
        internal void SyncBom(_Document document)
        {
            lock (SyncLock)
            {
                // Clearing here means each sync builds fresh nodes per document, while bomNodes
                // and assemblyNodes are only emptied by ClearBom.
                documentNodes.Clear();
                Thread regenThread = new Thread(new ParameterizedThreadStart(SyncThreaded));
                regenThread.Start(document);
            }
        }

        /// <summary>
        /// The parameterless override only logs. Real syncs go through Sync(_Document), started
        /// from SyncBom.
        /// </summary>
        protected override void Sync()
        {
            Trace.TraceError("Sync() shouldn't be called");
        }

        /// <summary>
        /// Runs on the thread that SyncBom starts. SyncingBom is true for the whole Sync call, and
        /// Sync catches its own exceptions, so the flag is reset afterwards.
        /// </summary>
        protected void SyncThreaded(object activeDocument)
        {
            SyncingBom = true;
            this.Sync((_Document)activeDocument);
            SyncingBom = false;
        }

        /// <summary>
        /// Builds the root node for the active document while gateway updates are frozen, then adds
        /// it, marks it active, unfreezes, resets selection and registers this bridge as observer.
        /// SignalStartupComplete runs in the finally block, whether or not the build succeeds.
        /// </summary>
        protected void Sync(_Document activeDocument)
        {
            Trace.TraceInformation("Sync(_Document activeDocument) Start");

            try
            {
                // Freezing holds gateway update messages while the tree is built, and
                // SetFreezeUpdates(false) further down releases them.
                Gateway.BillOfMaterials.SetFreezeUpdates(true);
                BomNode root = null;
                switch (activeDocument.DocumentType)
                {
                    case Inventor.DocumentTypeEnum.kAssemblyDocumentObject:
                        AssemblyDocument assemblyDocument = activeDocument as AssemblyDocument;
                        if (assemblyDocument != null)
                        {
                            // The context comes from currentDocument, the document that SetContext
                            // registered, and not from activeDocument. The keys created here only
                            // bind back through that document.
                            int context = currentDocument.ReferenceKeyManager.LoadContextFromArray(ref mContextData);
                            Trace.TraceInformation("Loaded Context={0}, currentDocument={1}", context, currentDocument.DisplayName);
                            // The recursion starts at the top-level occurrences, and every nested
                            // level reuses this same context.
                            root = BuildAssembly(assemblyDocument, assemblyDocument.ComponentDefinition.Occurrences.GetEnumerator(), Gateway.BillOfMaterials, context);
                        }

                        // Read the "Production Volume" property from the document
                        try
                        {
                            int productionVolume = ReadProductionVolume(activeDocument);
                            // ReadProductionVolume returns -1 when the property is missing or not
                            // an integer, so only positive values reach the gateway.
                            if (productionVolume > 0)
                            {
                                Gateway.BillOfMaterials.SetSalesVolume(productionVolume);
                                Trace.TraceInformation("Set {0} to: {1}", Constants.ProductionVolume, productionVolume);
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.TraceError("Failed to set {0}: {1}", Constants.ProductionVolume, e.Message);
                        }
                        break;
                    case Inventor.DocumentTypeEnum.kPartDocumentObject:
                        PartDocument partDocument = activeDocument as PartDocument;
                        if (partDocument != null)
                        {
                            root = BuildPart(partDocument.DisplayName, partDocument, Gateway.BillOfMaterials);
                            // A zero HiddenData is how later methods recognise the root of a
                            // part-only BOM and map it to currentDocument.
                            root.HiddenData = IntPtr.Zero;
                        }
                        break;
                }

                Gateway.BillOfMaterials.AddNode(root);
                Trace.TraceInformation("Sync(_Document activeDocument) Set root node");
                // The new root becomes the active node, so the gateway starts with the whole model
                // in focus.
                Gateway.BillOfMaterials.SetActiveBomNode(root);
                Trace.TraceInformation("Sync(_Document activeDocument) Mark active node");
                Gateway.BillOfMaterials.SetFreezeUpdates(false);
                Trace.TraceInformation("Sync(_Document activeDocument) Thaw bom messages");

                // Select with a zero pointer lets the normal Select logic run once, which either
                // reconciles the selection or clears a pending flag, and then acknowledges.
                Select(IntPtr.Zero);   // Reset selection state
                Trace.TraceInformation("Sync(_Document activeDocument) Reset selection state");
                // The observer is registered only after the tree is in place, so gateway callbacks
                // cannot reach a half-built BOM.
                Gateway.BillOfMaterials.RegisterObserver(this.CBridge);
                Trace.TraceInformation("Sync(_Document activeDocument) Registered observers");
            }
            catch (System.Exception ex)
            {
                Trace.TraceError("Exception was thrown while Syncing BOM: {0}", ex.Message);
            }
            finally
            {
                // Signals startup completion even after a failed sync, so anything waiting on the
                // startup signal is released. ResetBomStartupEvent arms the signal again.
                Gateway.BillOfMaterials.SignalStartupComplete();
            }
            Trace.TraceInformation("Sync(_Document activeDocument) End");
        }

        /// <summary>
        /// Returns the integer value of the production-volume user property, or -1 when the set or
        /// the property is missing or the value is not a boxed int.
        /// </summary>
        private static int ReadProductionVolume(_Document activeDocument)
        {
            try
            {
                // Read the project volume property from the document
                PropertySet propertySet = activeDocument.PropertySets[Constants.InventorUserDefinedProperties];
                if (propertySet != null)
                {
                    Inventor.Property property = null;
                    try
                    {
                        property = propertySet[Constants.ProductionVolume];
                        try
                        {
                            // An unboxing cast succeeds only when the stored value is a boxed int.
                            // A double such as 500.0 or the text "500" throws, which is logged,
                            // and the method returns -1.
                            return (int)property.Value;
                        }
                        catch (Exception e)
                        {
                            Trace.TraceInformation("Couldn't convert '{0}' Property to a number: {1}", Constants.ProductionVolume, e.Message);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.TraceInformation("Couldn't find '{0}' Property: {1}", Constants.ProductionVolume, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed to get '{0}' PropertySet: {1}", Constants.InventorUserDefinedProperties, e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Builds one assembly node and its children by walking the occurrence enumerator.
        /// Unsuppressed parts become part nodes, and sub-assemblies recurse with their
        /// SubOccurrences and the same context. Each occurrence runs in its own try, so one bad
        /// occurrence is logged and the rest are still added.
        /// </summary>
        private BomNode BuildAssembly(AssemblyDocument assemblyDocument, IEnumerator componentsEnumerator, BillOfMaterials billOfMaterials, int context)
        {
            Trace.TraceInformation("ADIHostController.BuildAssembly(...)");
            BomNode root = null;

            // When the same assembly file appears again in this sync, its first node is copied,
            // with the full document name as the copy's name.
            if (documentNodes.ContainsKey(assemblyDocument.FullDocumentName))
            {
                root = documentNodes[assemblyDocument.FullDocumentName].Copy(assemblyDocument.FullDocumentName);
            }
            else
            {
                root = new BomNode(assemblyDocument.DisplayName, Constants.UnitSystem, billOfMaterials, Constants.BomNodeTypeEnum.Assembly);
                documentNodes.Add(assemblyDocument.FullDocumentName, root);
            }
            // Children are collected first and attached in one AddChildren call once the loop
            // ends.
            List<BomNode> childList = new List<BomNode>();
            while (componentsEnumerator.MoveNext())
            {
                try
                {
                    ComponentOccurrence compOccurrence = componentsEnumerator.Current as ComponentOccurrence;
                    if (compOccurrence == null)
                    {
                        Trace.TraceInformation("NULL data found");
                    }
                    else
                    {
                        // The key is created in the saved context and turned into a string. That
                        // string keys the dictionaries and, as a BSTR, is what the resolving
                        // methods read from HiddenData.
                        byte[] referenceKey = new byte[0];
                        compOccurrence.GetReferenceKey(ref referenceKey, context);
                        string combinedReferenceKey = assemblyDocument.ReferenceKeyManager.KeyToString(ref referenceKey);

                        switch (compOccurrence.DefinitionDocumentType)
                        {
                            case Inventor.DocumentTypeEnum.kPartDocumentObject:
                                // Suppressed parts are left out. The sub-assembly case below has
                                // no such check.
                                if (!compOccurrence.Suppressed)     // Only include part in the BOM if it is not suppressed
                                {
                                    Inventor.PartComponentDefinition partCompDef = compOccurrence.Definition as Inventor.PartComponentDefinition;
                                    if (partCompDef != null)
                                    {
                                        BomNode child = BuildPart(compOccurrence.Name, partCompDef.Document as Inventor.PartDocument, billOfMaterials);
                                        // If the key is already present, the older node stays in
                                        // the dictionary and the new node is still added as a
                                        // child.
                                        if (!bomNodes.ContainsKey(combinedReferenceKey))
                                        {
                                            bomNodes.Add(combinedReferenceKey, child);
                                        }
                                        else
                                        {
                                            Trace.TraceError("Error while trying to add new BomNode to dictionary: bom node with referenceKey {0} was already present", combinedReferenceKey);
                                        }

                                        // The reference key is stored on the node as an unmanaged BSTR
                                        child.HiddenData = Marshal.StringToBSTR(combinedReferenceKey);
                                        // The child carries its reference key in HiddenData before
                                        // it is attached.
                                        childList.Add(child);
                                    }
                                }
                                break;
                            case Inventor.DocumentTypeEnum.kAssemblyDocumentObject:
                                BomNode childAssembly = BuildAssembly(compOccurrence.Definition.Document as AssemblyDocument, compOccurrence.SubOccurrences.GetEnumerator(), billOfMaterials, context);
                                childList.Add(childAssembly);
                                // The child is added to childList before this Add, so if the key
                                // is already present the throw is caught below and the child stays
                                // in the tree.
                                assemblyNodes.Add(combinedReferenceKey, childAssembly);
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("Exception was thrown while trying to BuildBom: {0}", e.Message);
                }
            }

            // An assembly with no usable occurrences still returns its node, with an empty child
            // list.
            root.AddChildren(childList);
            return root;
        }

        /// <summary>
        /// Builds the BOM for a single part document.
        /// </summary>
        /// <param name="name">The name of the node to create for this part</param>
        /// <param name="partDocument">The part to reflect into the BOM</param>
        /// <param name="billOfMaterials">The bill of materials object to use to create new BOM nodes for the part</param>
        /// <returns>The BOM node for the part</returns>
        private BomNode BuildPart(string name, PartDocument partDocument, BillOfMaterials billOfMaterials)
        {
            BomNode node = null;
            // The cache is keyed by file, so a second occurrence of the same part copies the first
            // node under its own name. For example, Bolt:1 builds and caches a node for bolt.ipt,
            // and Bolt:2 becomes a copy named Bolt:2.
            if (documentNodes.ContainsKey(partDocument.FullDocumentName))
            {
                Trace.TraceInformation("Copying an old part with new name: {0}, from: {1}", name, partDocument.FullDocumentName);
                node = documentNodes[partDocument.FullDocumentName].Copy(name);
            }
            else
            {
                node = new BomNode(name, Constants.UnitSystem, billOfMaterials, Constants.BomNodeTypeEnum.Part);
                Trace.TraceInformation("Creating a new part named: {0}, from: {1}", name, partDocument.FullDocumentName);
                documentNodes.Add(partDocument.FullDocumentName, node);
            }

            PartComponentDefinition partCompDef = partDocument.ComponentDefinition;
            // Every build, including a copy, sets the volume from the part's current mass
            // properties.
            node.SetVolume(partCompDef.MassProperties.Volume, Constants.VolumeUnit);

            // Retrieve the material from the PartDocument and set it on the node
            Inventor.Material unitMaterial = partCompDef.Material;
            if (unitMaterial != null)
            {
                string externalMaterialId = unitMaterial.ExternalMaterialId;
                if (!string.IsNullOrEmpty(externalMaterialId))
                {
                    // Only links that DeserializeMaterialLink can read set a material. A missing,
                    // malformed or unsupported id leaves the node without one.
                    MaterialInfoSerializer.MaterialInfo materialInfo = MaterialInfoSerializer.DeserializeMaterialLink(externalMaterialId);
                    if (materialInfo != null)
                    {
                        try
                        {
                            // ServerAddress is always empty in version 2 links, and the model
                            // identity is passed as 0, not taken from the link.
                            node.SetMaterial(materialInfo.ServerAddress, materialInfo.DatabaseKey, materialInfo.RecordHistoryGuid, materialInfo.RecordVersionGuid, 0);
                        }
                        catch (Exception e)
                        {
                            Trace.TraceError("Failed to set a material on BomNode '{0}': {1}", name, e.Message);
                        }
                    }
                }
            }

            // Retrieve the process from the PartDocument and set it on the node
            try
            {
                Inventor.PropertySet userProperties = partDocument.PropertySets[Constants.InventorUserDefinedProperties];
                if (userProperties != null)
                {
                    Inventor.Property p = null;
                    try
                    {
                        // A missing property makes the indexer throw. The error is swallowed, p
                        // stays null, and the node simply has no process.
                        p = userProperties[MelrezoProcessLinkString];
                    }
                    catch (Exception)
                    { }
                    if (p != null)
                    {
                        string processLink = (string)p.Value;
                        if (!string.IsNullOrEmpty(processLink))
                        {
                            // Fetch the database and guid from the value of the property:
                            string[] dbIdentities = processLink.Split(':');
                            // Only a value with exactly five colon-separated parts is used. The
                            // first part is skipped, so "a:b:c:d:e" gives SetProcess("b", "c",
                            // "d", "e").
                            if (dbIdentities.Length == 5)
                            {
                                node.SetProcess(dbIdentities[1], dbIdentities[2], dbIdentities[3], dbIdentities[4]);
                            }
                            else
                            {
                                Trace.TraceError("{0} property has invalid value: {1}", MelrezoProcessLinkString, processLink);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error while trying to read process information: {0}", ex.Message);
            }

            return node;
        }

        /// <summary>
        /// Copies the Inventor selection into the BOM. It clears every BOM selection, then marks
        /// the nodes whose occurrence keys are selected in the document. Updates are frozen while
        /// it works, and it raises selfUpdate so that Select does not push the result straight
        /// back.
        /// </summary>
        internal void SetHighlights(_Document doc)
        {
            Trace.TraceInformation("SetHighlights Start");
            try
            {
                IDictionary<string, BomNode> newSelectedBomNodes = new Dictionary<string, BomNode>();

                Gateway.BillOfMaterials.SetFreezeUpdates(true);

                Trace.TraceInformation("SetHighlights: Clear mUpdateHighlightsNeeded and loop");
                // Clearing the pending flag here, under the lock, means a request made after this
                // point sets it again and is not lost.
                lock (lockObject)
                {
                    mUpdateHighlightsNeeded = false;
                    selfUpdate = true;
                }

                FetchSelectionSet(doc, newSelectedBomNodes);

                int selectedCount = newSelectedBomNodes.Count;

                // Clearing before marking means occurrences that were deselected in Inventor also
                // lose their BOM highlight.
                Gateway.BillOfMaterials.ClearSelections();

                Trace.TraceInformation("SetHighlights: newSelectedNodes.Count:{0}", selectedCount);

                if (selectedCount > 0)
                {
                    foreach (BomNode node in newSelectedBomNodes.Values)
                    {
                        Trace.TraceInformation("SetHighlights: BomNode was selected");
                        node.Selected = true;
                    }
                }

                // An exception before this line is logged by the catch, and updates are not
                // unfrozen on that path.
                Gateway.BillOfMaterials.SetFreezeUpdates(false);
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception in SetHighlights: {0}", e.Message);
            }

            Trace.TraceInformation("SetHighlights End");
        }



        /// <summary>
        /// Collects the BOM nodes for the selected occurrences, keyed by reference-key string. Only
        /// occurrences present in bomNodes are found, so selected sub-assemblies and other entity
        /// types are skipped.
        /// </summary>
        private void FetchSelectionSet(_Document doc, IDictionary<string, BomNode> newSelectedBomNodes)
        {
            SelectSet selectSet = doc.SelectSet;
            System.Collections.IEnumerator selectSetEnumerator = selectSet.GetEnumerator();
            
            // The context is loaded through doc, but KeyToString below runs on currentDocument.
            // Callers pass currentDocument, so the two match.
            int context = doc.ReferenceKeyManager.LoadContextFromArray(ref mContextData);

            Trace.TraceInformation("SetHighlights: {0} items are selected in Inventor", selectSet.Count);

            while (selectSetEnumerator.MoveNext())
            {
                // Faces, edges and other non-occurrence items in the select set fail the cast and
                // are ignored.
                ComponentOccurrence componentOccurrence = selectSetEnumerator.Current as ComponentOccurrence;

                if (componentOccurrence != null)
                {
                    byte[] referenceKey = new byte[0];
                    componentOccurrence.GetReferenceKey(ref referenceKey, context);
                    string combinedReferenceKey = currentDocument.ReferenceKeyManager.KeyToString(ref referenceKey);

                    BomNode node = null;
                    if (bomNodes.ContainsKey(combinedReferenceKey))
                    {
                        node = bomNodes[combinedReferenceKey];
                        newSelectedBomNodes.Add(combinedReferenceKey, node);
                    }
                    else
                    {
                        Trace.TraceInformation("SetHighlights: Bom Node with reference key={0} couldn't be found", combinedReferenceKey);
                    }
                }
            }
        }

        /// <summary>
        /// Makes Inventor's select set match the selected BOM nodes while changing as little as
        /// possible. Occurrences that should stay selected are left alone, extra ones are removed,
        /// and missing ones are added. For example, wanted {A, B} and current {B, C} removes C,
        /// adds A and leaves B.
        /// </summary>
        protected void SelectNodes(List<BomNode> nodes)
        {
            IDictionary<string, object> componentsToAdd = new Dictionary<string, object>();
            IDictionary<string, object> componentsToRemove = new Dictionary<string, object>();
            
            // Fills componentsToAdd with the wanted occurrences, keyed by reference-key string,
            // from the whole node tree.
            SelectNodesImpl(nodes, ref componentsToAdd);

            SelectSet selectSet = currentDocument.SelectSet;
            System.Collections.IEnumerator selectSetEnumerator = selectSet.GetEnumerator();
            
            int context = currentDocument.ReferenceKeyManager.LoadContextFromArray(ref mContextData);
            
            while (selectSetEnumerator.MoveNext())
            {
                ComponentOccurrence componentOccurrence = selectSetEnumerator.Current as ComponentOccurrence;
                if (componentOccurrence != null)
                {
                    byte[] referenceKey = new byte[0];
                    componentOccurrence.GetReferenceKey(ref referenceKey, context);
                    string combinedReferenceKey = currentDocument.ReferenceKeyManager.KeyToString(ref referenceKey);

                    // An occurrence that is wanted and already selected is taken off the add list,
                    // so it is not selected a second time.
                    if (!componentsToAdd.ContainsKey(combinedReferenceKey))
                    {
                        componentsToRemove.Add(combinedReferenceKey, componentOccurrence);
                    }
                    else
                    {
                        componentsToAdd.Remove(combinedReferenceKey);
                    }
                }
            }
            // Removals are collected first and applied after the loop, so the select set is not
            // changed while it is being enumerated.
            foreach (object componentToRemove in componentsToRemove.Values)
            {
                selectSet.Remove(componentToRemove);
            }

            foreach (object componentToAdd in componentsToAdd.Values)
            {
                currentDocument.SelectSet.Select(componentToAdd);
            }
        }



        /// <summary>
        /// Walks the node tree depth first and records a bound Inventor object for each selected
        /// node. Each node has its own try, so a failure skips that node and its subtree but not
        /// its siblings.
        /// </summary>
        protected void SelectNodesImpl(List<BomNode> nodes, ref IDictionary<string, object> componentsToAdd)
        {
            int context = currentDocument.ReferenceKeyManager.LoadContextFromArray(ref mContextData);
            foreach (BomNode node in nodes)
            {
                try
                {
                    if (node.Selected)
                    {
                        if (node.HiddenData == IntPtr.Zero)  // This means the node is the top-most part in the BOM
                        {
                            PartDocument partDocument = currentDocument as PartDocument;
                            if (partDocument != null)
                            {
                                // The part-only root is selected directly on the document instead
                                // of going through componentsToAdd.
                                partDocument.SelectSet.Select(partDocument);
                            }
                        }
                        else
                        {
                            string idToString = Marshal.PtrToStringBSTR(node.HiddenData);
                            object someRef;
                            object reserved;
                            byte[] hiddenKey = new byte[0];
                            currentDocument.ReferenceKeyManager.StringToKey(idToString, ref hiddenKey);
                            bool bindable = currentDocument.ReferenceKeyManager.CanBindKeyToObject(ref hiddenKey, context, out someRef, out reserved);
                            if (bindable)
                            {
                                // A key listed twice would make Add throw, which is caught for
                                // this node and skips its children.
                                componentsToAdd.Add(idToString, someRef);
                            }
                        }
                    }

                    // The recursion passes the same dictionary, so wanted nodes from every depth
                    // end up in one collection.
                    if (node.Children != null && node.Children.Count > 0)
                    {
                        SelectNodesImpl(node.Children, ref componentsToAdd);
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("Exception in SelectNodesImpl: " + e.Message + " , " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Gateway selection callback. When the BOM is up to date and the change did not come from
        /// this side, BOM selection is copied into Inventor. Otherwise a pending highlight request
        /// is served, or selfUpdate is cleared during UpdateInProgress. Every path ends by
        /// acknowledging.
        /// </summary>
        protected override void Select(IntPtr gatewayModel)
        {
            Trace.TraceInformation("ADIHostController.Select(IntPtr gatewayModel): Gateway.BillOfMaterials.SyncState == {0}, selfUpdate={1}, mUpdateHighlightsNeeded={2}", Gateway.BillOfMaterials.SyncState, selfUpdate, mUpdateHighlightsNeeded);
            // selfUpdate keeps a selection that SetHighlights just made from being sent back into
            // Inventor as if the user had made it in the BOM.
            if (Gateway.BillOfMaterials.SyncState == BillOfMaterials.SyncStates.UpToDate && !selfUpdate)
            {
                SelectNodes(Gateway.BillOfMaterials.RootNodes);
            }
            else if (mUpdateHighlightsNeeded)
            {
                // Reached only when the first branch fails, meaning the BOM is not up to date or
                // selfUpdate is set, and a highlight was requested earlier.
                SetHighlights(currentDocument);
            }
            else if (Gateway.BillOfMaterials.SyncState == BillOfMaterials.SyncStates.UpdateInProgress
                     && selfUpdate == true)
            {
                // Resets the round-trip marker once the gateway reports the update in progress, so
                // a later BOM selection reaches Inventor again.
                lock (lockObject)
                {
                    selfUpdate = false;
                }
            }

            Gateway.BillOfMaterials.SetObserverSyncCompleted(this.CBridge);
        }


        /// <summary>
        /// Sends a fixed command code through the base class SendCommand.
        /// </summary>
        public void Show()
        {
            Trace.TraceInformation("ADIHostController.Show");
            base.SendCommand(2304);
        }
        /// <summary>
        /// Compares two byte arrays element by element after checking lengths. For example, {1,2}
        /// and {1,2} match, while {1,2} and {1,2,3} fail at the length check. A null argument
        /// throws on .Length.
        /// </summary>
        public static bool ValueCompare(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            EqualityComparer<byte> comparer = EqualityComparer<byte>.Default;

            for (int i = 0; i < a.Length; i++)
            {
                if (!comparer.Equals(a[i], b[i])) { return false; }
            }
            return true;
        }

        /// <summary>
        /// During an update in progress it copies the Inventor selection at once. Otherwise it only
        /// sets a flag that a later Select serves.
        /// </summary>
        public void UpdateSelectedItemsInGui()
        {
            Trace.TraceInformation("UpdateSelectedItemsInGui: Gateway.BillOfMaterials.SyncState is {0}", Gateway.BillOfMaterials.SyncState);
            if (Gateway.BillOfMaterials.SyncState == BillOfMaterials.SyncStates.UpdateInProgress)
            {
                SetHighlights(currentDocument);
            }
            else
            {
                lock (lockObject)
                {
                    Trace.TraceInformation("UpdateSelectedItemsInGui: Gateway.BillOfMaterials.SyncState is {0} and mUpdateHighlights is being set to true", Gateway.BillOfMaterials.SyncState);
                    mUpdateHighlightsNeeded = true;
                }
            }
        }

        /// <summary>
        /// Removes only leading spaces, so "  Steel " becomes "Steel ". Tabs and trailing spaces
        /// stay.
        /// </summary>
        internal static string GetValidMaterialName(string miMaterialName)
        {
            return miMaterialName.TrimStart(new char[] { ' ' });
        }

        public long GetWebKitWindowHandle()
        {
            return BridgeWrapper.GetWebkitHwnd();
        }

        /// <summary>
        /// Empties both key dictionaries and the gateway BOM under SyncLock, so it cannot run in
        /// the middle of SyncBom's clear and thread start. documentNodes is cleared by SyncBom
        /// instead.
        /// </summary>
        public void ClearBom()   // to be called when a new file is opened
        {
            lock (SyncLock)
            {
                Trace.TraceInformation("ADIHostController.ClearBom - Start");

                bomNodes.Clear();
                assemblyNodes.Clear();
                Gateway.BillOfMaterials.Clear();

                Trace.TraceInformation("ADIHostController.ClearBom - End");
            }
        }

        /// <summary>
        /// Turns material identity into the string stored as a material's ExternalMaterialId, and
        /// back again. Only version 2 links are produced and read.
        /// </summary>
        public static class MaterialInfoSerializer
        {
            /// <summary>
            /// Written as the first field of every link. DeserializeMaterialLink reads only links
            /// whose first field equals this value.
            /// </summary>
            private const int Version = 2;

            /// <summary>
            /// Fields read from a link. ServerAddress is always empty for version 2.
            /// </summary>
            public class MaterialInfo
            {
                public string ServerAddress;
                public string DatabaseKey;
                public string RecordHistoryGuid;
                public string RecordVersionGuid;
                public int ModelIdentity;
            }

            /// <summary>
            /// Splits the link on colons and maps the fields by position. For example,
            /// "2:MATERIAL:K:H:V:0" gives DatabaseKey K, RecordHistoryGuid H, RecordVersionGuid V
            /// and ModelIdentity 0. Links from other versions give null, with a warning for version
            /// 1.
            /// </summary>
            public static MaterialInfo DeserializeMaterialLink(string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return null;
                }

                string[] tokens = s.Split(':');
                // Shorter strings cannot carry a version and fields, so they give null without
                // logging.
                if (tokens.Length < 3)
                {
                    return null;
                }

                // A first part that is not a number leaves the version 0, an unknown version.
                int serializeVersion;
                int.TryParse(tokens[0], out serializeVersion);

                MaterialInfo materialInfo = null;

                if (Version == serializeVersion)
                {
                    switch (tokens.Length)
                    {
                        // Exactly six parts are needed. A database key or guid that contains a
                        // colon adds parts, and the link is rejected with a logged error.
                        case 6:
                            // int.Parse throws on a non-numeric last part, and that exception goes
                            // on to the caller.
                            materialInfo = new MaterialInfo
                            {
                                ServerAddress = "",
                                DatabaseKey = tokens[2],
                                RecordHistoryGuid = tokens[3],
                                RecordVersionGuid = tokens[4],
                                ModelIdentity = int.Parse(tokens[5]),
                            };
                            break;
                        default:
                            Trace.TraceError("Failed to read material link info. {0} tokens parsed from: {1}", tokens.Length, s);
                            break;
                    }
                }
                else if (serializeVersion == 1)
                {
                    // Any version other than 1 or 2 gives null without logging.
                    Trace.TraceWarning("Version 1 material links are no longer supported");
                }

                return materialInfo;
            }

            /// <summary>
            /// Builds a version 2 link from the material's key, history guid, version guid and
            /// model id. It returns null when the material is null, the id is negative, or any of
            /// the three fields is empty.
            /// </summary>
            public static string SerializeMaterialLink(MIMaterial pMaterial, int pMaterialModelId)
            {
                if (pMaterial == null || pMaterialModelId < 0)
                {
                    return null;
                }

                if (String.IsNullOrEmpty(pMaterial.DbKey) || String.IsNullOrEmpty(pMaterial.RecordHistoryGuid) || String.IsNullOrEmpty(pMaterial.RecordVersionGuid))
                {
                    Trace.TraceInformation("Couldn't serialize material link with materialDbKey={0} materialGuid={1}", pMaterial.DbKey, pMaterial.RecordHistoryGuid);
                    return null;
                }

                // For example, DbKey K, history H, version V and id 0 give "2:MATERIAL:K:H:V:0",
                // which splits into the six parts that DeserializeMaterialLink expects.
                return String.Format("{0}:MATERIAL:{1}:{2}:{3}:{4}", Version, pMaterial.DbKey, pMaterial.RecordHistoryGuid, pMaterial.RecordVersionGuid, pMaterialModelId);
            }
        }

        /// <summary>
        /// Shuts down in this order: ending the command loop, stopping the native bridge, then
        /// destroying the gateway controller.
        /// </summary>
        internal void Stop()
        {
            Trace.TraceInformation("ADIHostController.Stop");
            // Runner checks StopNow only between commands, so the loop ends once the current
            // ProcessNextCommand returns.
            StopNow = true;
            StopBridge(this.CBridge);

            Gateway.DestroyGatewayController();
        }

        internal void RemoveObserver()
        {
            Gateway.BillOfMaterials.RemoveObserver(this.CBridge);
        }

        /// <summary>
        /// Returns the node at the given index of a native node list, or IntPtr.Zero past the end.
        /// Every loop over a node list depends on that zero.
        /// </summary>
        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr BOMNodeList_EnumerateBomNodes(IntPtr bomNodeList, int index);

        [DllImport(Constants.CBridgeCppPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern void StopBridge(IntPtr BridgePtr);

        /// <summary>
        /// Makes the BOM node for an occurrence active from the Inventor side, or the first root
        /// when the occurrence is null. Updates are frozen throughout, and both round-trip flags
        /// are raised so that ActivateNode does not act on the change.
        /// </summary>
        internal void SetActiveBomeNode(ComponentOccurrence componentOccurrence)
        {
            Gateway.BillOfMaterials.SetFreezeUpdates(true);
            // Set this internal flag to true so that we skip the ActivateNode that happens in the Gateway framework
            lock (lockObject)
            {
                // Both flags stay raised until ActivateNode sees UpdateInProgress. Until then it
                // does not put occurrences into edit.
                selfUpdate = true;
                activatingNode = true;
            }

            // Find the corresponding BomNode, and set it as the new Activenode
            if (componentOccurrence != null)
            {
                try
                {
                    int context = currentDocument.ReferenceKeyManager.LoadContextFromArray(ref mContextData);

                    byte[] referenceKey = new byte[0];
                    Trace.TraceInformation("SetActiveBomeNode: trying to get reference key");
                    componentOccurrence.GetReferenceKey(ref referenceKey, context);
                    string combinedReferenceKey = currentDocument.ReferenceKeyManager.KeyToString(ref referenceKey);
                    Trace.TraceInformation("SetActiveBomeNode:found reference key = {0}", combinedReferenceKey);
                    BomNode bomNode;
                    // Parts are looked up first, then sub-assemblies. A key in neither dictionary
                    // is logged and nothing is activated.
                    bomNodes.TryGetValue(combinedReferenceKey, out bomNode);
                    if (bomNode == null)
                    {
                        assemblyNodes.TryGetValue(combinedReferenceKey, out bomNode);
                    }

                    if (bomNode != null)
                    {
                        try
                        {
                            Trace.TraceInformation("Trying to activate part {0}", componentOccurrence.Name);
                            Gateway.BillOfMaterials.SetActiveBomNode(bomNode);
                            Trace.TraceInformation("Part {0} was activated", componentOccurrence.Name);
                            // Redraws the gateway's window so that the new active node is shown.
                            BridgeWrapper.RedrawGatewayWindow(BridgeWrapper.GetWebkitHwnd());
                        }
                        catch (System.Exception except)
                        {
                            Trace.TraceError("SetActiveBomeNode: Failed to on Gateway.BillOfMaterials.SetActiveBomNode(node): {0};", except.Message);
                        }
                    }
                    else
                    {
                        Trace.TraceError("SetActiveBomeNode: Couldn't find bomNode with reference key={0}", combinedReferenceKey);
                    }
                }
                catch(System.Exception e)
                {
                    Trace.TraceError("SetActiveBomeNode: failed to set active node: {0}",e.Message);
                }
            }
            // With no root node, for example before the first sync, there is nothing to activate.
            else if (Gateway.BillOfMaterials.RootNodes.Count > 0)
            {
                // Only the first root is used.
                Gateway.BillOfMaterials.SetActiveBomNode(Gateway.BillOfMaterials.RootNodes[0]);
                Trace.TraceInformation("ADIHostController: Set Active node to root node");
            }

            // Runs after every branch because all exceptions above are caught, so updates never
            // stay frozen here.
            Gateway.BillOfMaterials.SetFreezeUpdates(false);
        }

        /// <summary>
        /// Gateway activation callback. When the BOM is up to date and the request did not come
        /// from SetActiveBomeNode, the node's occurrence is resolved through its key and put into
        /// edit. Otherwise, during UpdateInProgress, both round-trip flags are cleared. Every path
        /// acknowledges.
        /// </summary>
        protected override int ActivateNode(IntPtr nodePtr)
        {
            Trace.TraceInformation("ADIHostController.ActivateNode(IntPtr nodePtr): Gateway.BillOfMaterials.SyncState == {0}, selfUpdate={1}",Gateway.BillOfMaterials.SyncState,selfUpdate);
            // Loaded before any check and outside any try, so currentDocument and a saved context
            // must exist whenever the gateway calls this.
            int context = currentDocument.ReferenceKeyManager.LoadContextFromArray(ref mContextData);

            if (Gateway.BillOfMaterials.SyncState == BillOfMaterials.SyncStates.UpToDate
                  && !selfUpdate)
            {
                BomNode node = new BomNode(Gateway.BillOfMaterials, nodePtr);

                // The part-only root, with a zero HiddenData, has no occurrence, so activating it
                // changes nothing in Inventor.
                if (node.HiddenData != IntPtr.Zero)
                {
                    string idToString = Marshal.PtrToStringBSTR(node.HiddenData);
                    object someRef;
                    object reserved;
                    byte[] hiddenKey = new byte[0];
                    currentDocument.ReferenceKeyManager.StringToKey(idToString, ref hiddenKey);
                    bool bindable = currentDocument.ReferenceKeyManager.CanBindKeyToObject(ref hiddenKey, context, out someRef, out reserved);
                    if (bindable)
                    {
                        try
                        {
                            ComponentOccurrence compOccurr = someRef as ComponentOccurrence;
                            if (compOccurr != null)
                            {
                                // Edit is called only on occurrences. A key that binds to anything
                                // else is ignored.
                                compOccurr.Edit();
                            }
                        }
                        catch (System.Exception except)
                        {
                            Trace.TraceInformation("ADIHostController.ActivateNode(IntPtr nodePtr): Exception while trying to activate node == {0}", except.ToString());
                        }
                    }
                }
            }
            else if (Gateway.BillOfMaterials.SyncState == BillOfMaterials.SyncStates.UpdateInProgress
                     && activatingNode == true)
            {
                // This is the only place activatingNode is cleared. Clearing selfUpdate here also
                // re-enables Select's first branch.
                lock (lockObject)
                {
                    activatingNode = false;
                    selfUpdate = false;
                }
            }

            // Sent on every path, including when nothing was done.
            Gateway.BillOfMaterials.SetObserverSyncCompleted(this.CBridge);
            return 0;
        }

        /// <summary>
        /// Arms the startup signal again, so the next Sync's finally block can signal completion
        /// once more.
        /// </summary>
        internal void ResetBomStartupEvent()
        {
            Gateway.BillOfMaterials.ResetStartupSignal();
        }

        /// <summary>
        /// Shared by all instances and only incremented and traced by UpdatePartProperties.
        /// </summary>
        static int count = 0;

        /// <summary>
        /// Reports whether a background sync is running, with reads and writes under lockObject. It
        /// is true from construction until the first SyncThreaded finishes.
        /// </summary>
        public bool SyncingBom
        {
            get
            {
                lock (lockObject)
                {
                    return Syncing;
                }
            }
            set
            {
                lock (lockObject)
                {
                    Syncing = value;
                }
            }
        }
    }
}
