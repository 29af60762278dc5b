// Plays the host program's part for the example and the tests: builds the host API stand-in's
// Application from a model file, loads the add-in with Activate, and carries out the user's
// commands, each answered in text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ADI2012;
using Inventor;

namespace InventorHost
{
    public class Host
    {
        /// <summary>
        /// The host commands the stand-in knows; the add-in disables some of them.
        /// </summary>
        private static readonly string[] HostCommands =
        {
            "AssemblyOpenComponentCmd", "AssemblyPlaceComponentCmd", "AssemblyCreateComponentCmd",
            "AssemblyReplaceComponentCmd", "AssemblyPatternComponentCmd", "AssemblyMirrorComponentCmd",
            "AssemblyCopyComponentCmd", "AppDeleteCmd", "AppZoomAllCmd", "AppMeasureDistanceCmd"
        };

        private readonly List<_Document> documents = new List<_Document>();
        private ApplicationAddInServer addIn;
        private int notifications;

        [DllImport("CBridgeCpp", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GatewayWindow_Command(string line);

        public Inventor.Application Application { get; private set; }

        private Host()
        {
            Application = new Inventor.Application();
            foreach (string command in HostCommands)
            {
                Application.CommandManager.ControlDefinitions.Add(command);
            }
        }

        /// <summary>
        /// Reads the model file (syntax in README); its first document becomes the active one.
        /// </summary>
        public static Host Open(string modelPath)
        {
            var host = new Host();
            string folder = Path.GetDirectoryName(Path.GetFullPath(modelPath));
            var placements = new List<Tuple<AssemblyDocument, string, string, bool>>();
            _Document document = null;
            foreach (string raw in System.IO.File.ReadAllLines(modelPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string keyword = line.Split(' ')[0];
                string rest = line.Substring(keyword.Length).Trim();
                string name = rest.Split('=')[0].Trim();
                string value = rest.Contains("=") ? rest.Substring(rest.IndexOf('=') + 1).Trim() : "";
                switch (keyword)
                {
                    case "assembly":
                        document = new AssemblyDocument(host.Application, Path.Combine(folder, rest));
                        host.documents.Add(document);
                        break;
                    case "part":
                        document = new PartDocument(host.Application, Path.Combine(folder, rest));
                        host.documents.Add(document);
                        break;
                    case "occurrence":
                        string[] placed = value.Split(' ');
                        placements.Add(Tuple.Create((AssemblyDocument)document, name, placed[0], placed.Contains("suppressed")));
                        break;
                    case "volume":
                        ((PartDocument)document).ComponentDefinition.MassProperties.Volume = Number(rest);
                        break;
                    case "property":
                        int integer;
                        object propertyValue = int.TryParse(value, out integer) ? (object)integer : value;
                        document.PropertySets["Inventor User Defined Properties"].Add(propertyValue, name, null);
                        break;
                    case "material":
                        string[] parts = value.Split(';').Select(p => p.Trim()).ToArray();
                        var part = (PartDocument)document;
                        Material material = part.Materials.Add(name, Number(parts[2]));
                        material.StyleLocation = (StyleLocationEnum)Enum.Parse(typeof(StyleLocationEnum), "k" + parts[0] + "StyleLocation", true);
                        material.ExternalMaterialId = parts[1];
                        part.ComponentDefinition.Material = material;
                        break;
                    default:
                        throw new FormatException("Unknown line in the model: " + raw);
                }
            }
            foreach (var placement in placements)
            {
                _Document placedDocument = host.documents.First(d => d.DisplayName == placement.Item3);
                placement.Item1.ComponentDefinition.Occurrences.Add(placement.Item2, placedDocument, placement.Item4);
            }
            host.Application.ActiveDocument = host.documents[0];
            return host;
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates the add-in as the host does, and activates it.
        /// </summary>
        public string Start()
        {
            addIn = new GatewayAddInServer();
            addIn.Activate(new ApplicationAddInSite(Application), true);
            ADIHostController.Instance.Notify += model => Interlocked.Increment(ref notifications);
            return "add-in loaded; active document " + Application.ActiveDocument.DisplayName;
        }

        public string Stop()
        {
            addIn.Deactivate();
            return "add-in unloaded";
        }

        public static string Gateway(string command)
        {
            return Marshal.PtrToStringAnsi(GatewayWindow_Command(command));
        }

        public string Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                return Run(words, rest);
            }
            catch (Exception e)
            {
                return "error: " + e.Message + "\n";
            }
        }

        private string Run(string[] words, string rest)
        {
            UserInterfaceManager ui = Application.UserInterfaceManager;
            switch (words[0])
            {
                case "enter":
                    ui.ActiveEnvironment = ui.Environments["EcoMaterialsAdviser"];
                    // As a user waits for the Gateway's window to fill.
                    return "entered the environment\n" + Gateway("view");
                case "leave":
                    ui.ActiveEnvironment = null;
                    return "left the environment\n";
                case "select":
                    return Select(words.Skip(1).ToList());
                case "edit":
                    return Edit(rest);
                case "close":
                    _Document closing = Application.ActiveDocument;
                    if (closing == null)
                    {
                        return "error: no document is open\n";
                    }
                    closing.Close();
                    return "closed " + closing.DisplayName + "\n";
                case "show":
                    return Show();
                case "gateway":
                    int before = notifications;
                    string answer = Gateway(rest);
                    if (rest == "notify")
                    {
                        answer += WaitFor(() => notifications > before) ? "host: notification received\n" : "host: no notification\n";
                    }
                    return answer;
                default:
                    return "error: unknown command '" + words[0] + "'\n";
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// Finds an occurrence by its path in the active assembly, such as "Housing:1/Cover:1".
        /// </summary>
        private ComponentOccurrence Find(string path)
        {
            var assembly = Application.ActiveDocument as AssemblyDocument;
            return assembly == null ? null : assembly.ComponentDefinition.Occurrences.Find(path);
        }

        private string Select(List<string> paths)
        {
            var wanted = new List<ComponentOccurrence>();
            foreach (string path in paths)
            {
                ComponentOccurrence occurrence = Find(path);
                if (occurrence == null)
                {
                    return "error: no occurrence " + path + "\n";
                }
                wanted.Add(occurrence);
            }
            SelectSet selectSet = Application.ActiveDocument.SelectSet;
            foreach (object selected in selectSet.Cast<object>().Where(s => !wanted.Contains(s)))
            {
                selectSet.Remove(selected);
            }
            foreach (ComponentOccurrence occurrence in wanted)
            {
                selectSet.Select(occurrence);
            }
            return "host selection: " + string.Join(", ", paths) + "\n";
        }

        private string Edit(string path)
        {
            if (path.Length == 0)
            {
                var editing = Application.ActiveEditObject as ComponentOccurrence;
                if (editing != null)
                {
                    editing.ExitEdit();
                }
                return "editing the top\n";
            }
            ComponentOccurrence occurrence = Find(path);
            if (occurrence == null)
            {
                return "error: no occurrence " + path + "\n";
            }
            occurrence.Edit();
            return "editing " + occurrence.Path + "\n";
        }

        private string Show()
        {
            var text = new StringBuilder();
            UserInterfaceManager ui = Application.UserInterfaceManager;
            Inventor.Environment environment = ui.Environments["EcoMaterialsAdviser"];
            text.AppendFormat("environment: {0} ({1}); disabled: {2}\n", environment.DisplayName,
                ui.ActiveEnvironment == environment ? "active" : "inactive",
                string.Join(", ", environment.DisabledCommandList.Cast<ControlDefinition>().Select(c => c.InternalName)));
            try
            {
                DockableWindow window = ui.DockableWindows["EcoMaterialsAdviserWindow"];
                text.AppendFormat("window: {0}; child: {1}\n", window.Visible ? "visible" : "hidden", string.Join(", ", window.Children));
            }
            catch (KeyNotFoundException)
            {
                text.Append("window: none\n");
            }
            _Document active = Application.ActiveDocument;
            text.AppendFormat("document: {0}\n", active == null ? "none" : active.DisplayName);
            if (active != null)
            {
                text.AppendFormat("selection: {0}\n", string.Join(", ", active.SelectSet.Cast<object>().Select(s => s is ComponentOccurrence ? ((ComponentOccurrence)s).Path : ((_Document)s).DisplayName)));
            }
            var edited = Application.ActiveEditObject as ComponentOccurrence;
            text.AppendFormat("edit: {0}\n", edited == null ? "top" : edited.Path);
            foreach (_Document document in documents)
            {
                text.AppendFormat("{0}:", document.DisplayName);
                var part = document as PartDocument;
                Material m = part == null ? null : part.ComponentDefinition.Material;
                if (m != null)
                {
                    text.AppendFormat(CultureInfo.InvariantCulture,
                        " material {0} ({1}; density {2}, E {3}, nu {4}, yield {5}, tensile {6}, k {7}, alpha {8}, cp {9}; link {10});",
                        m.Name, m.StyleLocation, m.Density, m.YoungsModulus, m.PoissonsRatio, m.YieldStrength,
                        m.UltimateTensileStrength, m.ThermalConductivity, m.LinearExpansion, m.SpecificHeat, m.ExternalMaterialId);
                }
                foreach (Property p in document.PropertySets["Inventor User Defined Properties"])
                {
                    text.AppendFormat(CultureInfo.InvariantCulture, " {0}={1} ({2});", p.Name, p.Value, p.Value == null ? "null" : p.Value.GetType().Name);
                }
                text.Append("\n");
            }
            return text.ToString();
        }
    }
}
