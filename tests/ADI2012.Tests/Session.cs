/*
 * Opens a host on a model file from the Models folder beside the test binaries, lets a test adjust
 * the Inventor application before the add-in starts, then exposes commands, the "view" gateway and
 * lookups of part documents and user-defined properties. Dispose stops the host only if Stop was
 * not already called.
 */
using System;
using System.IO;
using System.Linq;
using Inventor;
using InventorHost;
using Xunit;

// The add-in is one instance per process (ADIHostController.Instance).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADI2012.Tests
{
    /// <summary>
    /// The add-in loaded by the host example on a model of Models/, unloaded on Dispose.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public readonly Host Host;
        private bool stopped;

        public Session(string model, Action<Inventor.Application> beforeStart = null)
        {
            Host = Host.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", model));
            // The callback runs between Open and Start, so its changes are in place when the
            // add-in loads.
            if (beforeStart != null)
            {
                beforeStart(Host.Application);
            }
            Host.Start();
        }

        public Inventor.Application App
        {
            get { return Host.Application; }
        }

        public string Do(string command)
        {
            return Host.Execute(command);
        }

        public string View()
        {
            return Host.Gateway("view");
        }

        public PartDocument Part(string name)
        {
            // Assumes the active document is an assembly; the cast throws otherwise.
            var top = (AssemblyDocument)App.ActiveDocument;
            // Searches every nesting level, and First throws if no part has that display name.
            return Occurrences(top.ComponentDefinition.Occurrences)
                .Select(o => o.Definition.Document).OfType<PartDocument>().First(d => d.DisplayName == name);
        }

        private static System.Collections.Generic.IEnumerable<ComponentOccurrence> Occurrences(ComponentOccurrences occurrences)
        {
            // Pre-order walk: each occurrence comes just before all its sub-occurrences,
            // recursively.
            return occurrences.Cast<ComponentOccurrence>().SelectMany(o => new[] { o }.Concat(Occurrences(o.SubOccurrences)));
        }

        public static PropertySet UserPropertySet(_Document document)
        {
            return document.PropertySets["Inventor User Defined Properties"];
        }

        public static object UserProperty(_Document document, string name)
        {
            return UserPropertySet(document)[name].Value;
        }

        public void Stop()
        {
            // Set before Host.Stop, so if stopping throws, Dispose does not try again.
            stopped = true;
            Host.Stop();
        }

        public void Dispose()
        {
            if (!stopped)
            {
                Stop();
            }
        }
    }
}
