// Stand-in for the host CAD program's API (namespace Inventor): documents, occurrences, properties,
// selection, reference keys and materials, kept in memory. Only the members that the add-in and
// the host example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Inventor
{
    public enum StyleLocationEnum { kLocalStyleLocation, kLibraryStyleLocation, kBothStyleLocation }

    public abstract class _Document
    {
        protected _Document(Application application, string fullDocumentName, DocumentTypeEnum documentType)
        {
            Application = application;
            FullDocumentName = fullDocumentName;
            DisplayName = System.IO.Path.GetFileName(fullDocumentName);
            InternalName = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            DocumentType = documentType;
            // The property sets in this stub hold only "Inventor User Defined Properties", so any
            // other set name throws. Inventor documents also carry built-in sets such as the
            // summary information and design tracking properties.
            PropertySets = new PropertySets();
            DocumentEvents = new DocumentEvents();
            SelectSet = new SelectSet(this);
            ReferenceKeyManager = new ReferenceKeyManager(this);
        }

        public Application Application { get; private set; }
        public DocumentTypeEnum DocumentType { get; private set; }
        public string FullDocumentName { get; private set; }
        public string DisplayName { get; private set; }
        public string InternalName { get; private set; }
        public PropertySets PropertySets { get; private set; }
        public DocumentEvents DocumentEvents { get; private set; }
        public SelectSet SelectSet { get; private set; }
        public ReferenceKeyManager ReferenceKeyManager { get; private set; }

        /// <summary>
        /// Raises OnClose before and after; the document stops being the active one.
        /// </summary>
        public void Close()
        {
            DocumentEvents.RaiseOnClose(EventTimingEnum.kBefore);
            if (Application.ActiveDocument == this)
            {
                Application.ActiveDocument = null;
            }
            DocumentEvents.RaiseOnClose(EventTimingEnum.kAfter);
        }
    }

    public class AssemblyDocument : _Document
    {
        public AssemblyDocument(Application application, string fullDocumentName)
            : base(application, fullDocumentName, DocumentTypeEnum.kAssemblyDocumentObject)
        {
            ComponentDefinition = new AssemblyComponentDefinition(this);
        }

        public AssemblyComponentDefinition ComponentDefinition { get; private set; }
    }

    public class PartDocument : _Document
    {
        public PartDocument(Application application, string fullDocumentName)
            : base(application, fullDocumentName, DocumentTypeEnum.kPartDocumentObject)
        {
            ComponentDefinition = new PartComponentDefinition(this);
            Materials = new Materials();
        }

        public PartComponentDefinition ComponentDefinition { get; private set; }
        public Materials Materials { get; private set; }
    }

    public class DocumentEvents
    {
        public event DocumentEventHandler OnChangeSelectSet;
        public event DocumentEventHandler OnClose;

        internal void RaiseOnChangeSelectSet(EventTimingEnum timing)
        {
            Raise(OnChangeSelectSet, timing);
        }

        internal void RaiseOnClose(EventTimingEnum timing)
        {
            Raise(OnClose, timing);
        }

        private static void Raise(DocumentEventHandler handler, EventTimingEnum timing)
        {
            HandlingCodeEnum code;
            if (handler != null)
            {
                handler(timing, new NameValueMap(), out code);
            }
        }
    }

    public abstract class ComponentDefinition
    {
        protected ComponentDefinition(_Document document)
        {
            Document = document;
        }

        public object Document { get; private set; }
    }

    public class AssemblyComponentDefinition : ComponentDefinition
    {
        internal AssemblyComponentDefinition(AssemblyDocument document) : base(document)
        {
            Occurrences = new ComponentOccurrences(document, null);
        }

        public ComponentOccurrences Occurrences { get; private set; }
    }

    public class PartComponentDefinition : ComponentDefinition
    {
        internal PartComponentDefinition(PartDocument document) : base(document)
        {
            // In this stub Volume is a plain number that starts at zero and holds only what
            // callers set. Inventor computes a part's mass properties from its geometry.
            MassProperties = new MassProperties();
        }

        public MassProperties MassProperties { get; private set; }
        public Material Material { get; set; }
    }

    public class MassProperties
    {
        /// <summary>
        /// In cubic centimetres.
        /// </summary>
        public double Volume { get; set; }
    }

    /// <summary>
    /// The occurrences placed in an assembly; those reached through SubOccurrences stand for
    /// their placement inside the top document (one object per path).
    /// </summary>
    public class ComponentOccurrences : IEnumerable
    {
        private readonly List<ComponentOccurrence> occurrences = new List<ComponentOccurrence>();
        private readonly AssemblyDocument owner;
        private readonly ComponentOccurrence parent;

        internal ComponentOccurrences(AssemblyDocument owner, ComponentOccurrence parent)
        {
            this.owner = owner;
            this.parent = parent;
        }

        public int Count
        {
            get { return occurrences.Count; }
        }

        public ComponentOccurrence Add(string name, _Document document, bool suppressed)
        {
            var occurrence = new ComponentOccurrence(owner, parent, name, document, suppressed);
            occurrences.Add(occurrence);
            return occurrence;
        }

        /// <summary>
        /// Finds an occurrence by its path from here, such as "Housing:1/Cover:1"; null when none.
        /// </summary>
        public ComponentOccurrence Find(string path)
        {
            string[] names = path.Split(new[] { '/' }, 2);
            ComponentOccurrence occurrence = occurrences.FirstOrDefault(o => o.Name == names[0]);
            return occurrence == null || names.Length == 1 ? occurrence : occurrence.SubOccurrences.Find(names[1]);
        }

        public IEnumerator GetEnumerator()
        {
            return occurrences.GetEnumerator();
        }
    }

    public class ComponentOccurrence
    {
        private readonly AssemblyDocument topDocument;
        private readonly ComponentOccurrence parent;
        private readonly _Document document;
        private ComponentOccurrences subOccurrences;

        internal ComponentOccurrence(AssemblyDocument topDocument, ComponentOccurrence parent, string name, _Document document, bool suppressed)
        {
            this.topDocument = topDocument;
            this.parent = parent;
            this.document = document;
            Name = name;
            Suppressed = suppressed;
        }

        public string Name { get; private set; }
        public bool Suppressed { get; private set; }

        public DocumentTypeEnum DefinitionDocumentType
        {
            get { return document.DocumentType; }
        }

        public ComponentDefinition Definition
        {
            get
            {
                var assembly = document as AssemblyDocument;
                return assembly != null ? (ComponentDefinition)assembly.ComponentDefinition : ((PartDocument)document).ComponentDefinition;
            }
        }

        /// <summary>
        /// Names the occurrence within the top document, such as "Housing:1/Cover:1".
        /// </summary>
        public string Path
        {
            get { return parent == null ? Name : parent.Path + "/" + Name; }
        }

        /// <summary>
        /// The placed assembly's occurrences as they stand at this placement.
        /// </summary>
        public ComponentOccurrences SubOccurrences
        {
            get
            {
                // In this stub the placed assembly's occurrences are copied on the first read and
                // then kept. Occurrences added to that assembly afterwards never appear here,
                // unlike in Inventor, where the sub-occurrences follow the assembly.
                if (subOccurrences == null)
                {
                    subOccurrences = new ComponentOccurrences(topDocument, this);
                    var assembly = document as AssemblyDocument;
                    if (assembly != null)
                    {
                        foreach (ComponentOccurrence placed in assembly.ComponentDefinition.Occurrences)
                        {
                            subOccurrences.Add(placed.Name, placed.document, placed.Suppressed);
                        }
                    }
                }
                return subOccurrences;
            }
        }

        public void GetReferenceKey(ref byte[] referenceKey, int keyContext)
        {
            // In this stub keyContext is ignored, and the key is just the UTF-8 bytes of Path. In
            // Inventor a reference key is an opaque byte array that depends on the key context.
            referenceKey = Encoding.UTF8.GetBytes(Path);
        }

        /// <summary>
        /// Puts this occurrence into in-place edit.
        /// </summary>
        public void Edit()
        {
            topDocument.Application.ChangeEditObject(this);
        }

        /// <summary>
        /// Ends the in-place edit: the top document is edited again.
        /// </summary>
        public void ExitEdit()
        {
            topDocument.Application.ChangeEditObject(topDocument);
        }
    }

    public class ReferenceKeyManager
    {
        private readonly _Document document;
        private int lastContext;

        internal ReferenceKeyManager(_Document document)
        {
            this.document = document;
        }

        public int CreateKeyContext()
        {
            return ++lastContext;
        }

        public void SaveContextToArray(int keyContext, ref byte[] contextData)
        {
            // In this stub the saved context data is only the context number's four bytes.
            // LoadContextFromArray returns that number, instead of rebuilding a context from
            // stored data as Inventor does.
            contextData = BitConverter.GetBytes(keyContext);
        }

        public int LoadContextFromArray(ref byte[] contextData)
        {
            return BitConverter.ToInt32(contextData, 0);
        }

        public string KeyToString(ref byte[] referenceKey)
        {
            return Convert.ToBase64String(referenceKey);
        }

        public void StringToKey(string keyString, ref byte[] referenceKey)
        {
            referenceKey = Convert.FromBase64String(keyString);
        }

        /// <summary>
        /// Finds the occurrence that the key names in this document; false when it is gone.
        /// </summary>
        public bool CanBindKeyToObject(ref byte[] referenceKey, int keyContext, out object result, out object matchType)
        {
            // In this stub only occurrences in an assembly can be bound, and only by path;
            // keyContext is ignored and matchType stays null. Inventor also binds keys of other
            // entities, including those in part documents.
            matchType = null;
            result = null;
            var assembly = document as AssemblyDocument;
            if (assembly == null)
            {
                return false;
            }
            result = assembly.ComponentDefinition.Occurrences.Find(Encoding.UTF8.GetString(referenceKey));
            return result != null;
        }
    }

    /// <summary>
    /// Raises the document's OnChangeSelectSet before and after each change.
    /// </summary>
    public class SelectSet : IEnumerable
    {
        private readonly _Document document;
        private readonly List<object> selected = new List<object>();

        internal SelectSet(_Document document)
        {
            this.document = document;
        }

        public int Count
        {
            get { lock (selected) { return selected.Count; } }
        }

        public void Select(object entity)
        {
            Change(entity, true);
        }

        public void Remove(object entity)
        {
            Change(entity, false);
        }

        private void Change(object entity, bool select)
        {
            lock (selected)
            {
                if (selected.Contains(entity) == select)
                {
                    return;
                }
            }
            document.DocumentEvents.RaiseOnChangeSelectSet(EventTimingEnum.kBefore);
            lock (selected)
            {
                if (select)
                {
                    selected.Add(entity);
                }
                else
                {
                    selected.Remove(entity);
                }
            }
            document.DocumentEvents.RaiseOnChangeSelectSet(EventTimingEnum.kAfter);
        }

        /// <summary>
        /// Enumerates a snapshot, so the set may change meanwhile.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            lock (selected)
            {
                return selected.ToList().GetEnumerator();
            }
        }
    }

    public class PropertySets
    {
        private readonly Dictionary<string, PropertySet> sets = new Dictionary<string, PropertySet>();

        internal PropertySets()
        {
            sets.Add("Inventor User Defined Properties", new PropertySet());
        }

        /// <summary>
        /// Throws when no set has this name.
        /// </summary>
        public PropertySet this[string name]
        {
            get { return sets[name]; }
        }
    }

    public class PropertySet : IEnumerable
    {
        private readonly List<Property> properties = new List<Property>();

        /// <summary>
        /// Throws when no property has this name.
        /// </summary>
        public Property this[string name]
        {
            get
            {
                Property property = properties.FirstOrDefault(p => p.Name == name);
                if (property == null)
                {
                    throw new ArgumentException("No property named " + name);
                }
                return property;
            }
        }

        /// <summary>
        /// Throws when a property of this name exists already.
        /// </summary>
        public Property Add(object propValue, string name, object propId)
        {
            // In this stub propId is ignored, and a property is identified by name alone. Inventor
            // keeps the given property id.
            if (properties.Any(p => p.Name == name))
            {
                throw new ArgumentException("A property named " + name + " exists already");
            }
            var property = new Property { Name = name, Value = propValue };
            properties.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    public class Property
    {
        public string Name { get; internal set; }
        public object Value { get; set; }
    }

    public class Materials
    {
        private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// Throws when the document has no material of this name.
        /// </summary>
        public Material this[string name]
        {
            get { return materials[name]; }
        }

        /// <summary>
        /// Adds a material stored in the document alone.
        /// </summary>
        public Material Add(string name, double density)
        {
            var material = new Material { Name = name, Density = density, StyleLocation = StyleLocationEnum.kLocalStyleLocation };
            materials.Add(name, material);
            return material;
        }
    }

    public class Material
    {
        public string Name { get; internal set; }
        public double Density { get; set; }
        public double YoungsModulus { get; set; }
        public double PoissonsRatio { get; set; }
        public double YieldStrength { get; set; }
        public double UltimateTensileStrength { get; set; }
        public double ThermalConductivity { get; set; }
        public double LinearExpansion { get; set; }
        public double SpecificHeat { get; set; }
        public string ExternalMaterialId { get; set; }
        public StyleLocationEnum StyleLocation { get; set; }

        /// <summary>
        /// Detaches the document's copy from the library: it becomes a local style.
        /// </summary>
        public Material ConvertToLocal()
        {
            StyleLocation = StyleLocationEnum.kLocalStyleLocation;
            return this;
        }
    }
}
