/*
 * Runs each of the add-in's jobs end to end through a Session built on a model file. Commands go
 * in as the host example's text lines through Do, and the assertions read either the returned text
 * or the host objects reached through App. A view is indented text, two spaces a level, with
 * markers such as (active) and (selected) at the end of a node's line. The two helpers therefore
 * filter lines by substring and sort selection paths, so that the order of selection does not
 * matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Inventor;
using Melrezo.Gateway.DotNetInterface;
using Xunit;

namespace ADI2012.Tests
{
    /// <summary>
    /// One test a job of the add-in, run from Activate through the host example.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Splits on '\n' only and returns, in view order, every line that contains the text
        /// anywhere; if no line contains it, the result is an empty array.
        /// </summary>
        private static string[] Lines(string view, string containing)
        {
            return view.Split('\n').Where(l => l.Contains(containing)).ToArray();
        }

        /// <summary>
        /// Casts every selected object to ComponentOccurrence, so a selected document throws
        /// InvalidCastException; sorting makes the result independent of the order of selection.
        /// </summary>
        private static string[] SelectionPaths(_Document document)
        {
            return document.SelectSet.Cast<ComponentOccurrence>().Select(o => o.Path).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void LoadAddsEnvironmentWindowAndGateway()
        {
            // The callback registers an environment under the add-in's internal name with
            // AppZoomAllCmd disabled, and the empty disabled list asserted below expects the
            // add-in's own environment to hold none of those earlier disabled commands.
            using (var s = new Session("assembly.model", app =>
                app.UserInterfaceManager.Environments.Add("Old", "EcoMaterialsAdviser", "", null, null)
                    .DisabledCommandList.Add(app.CommandManager.ControlDefinitions["AppZoomAllCmd"])))
            {
                UserInterfaceManager ui = s.App.UserInterfaceManager;
                Inventor.Environment environment = ui.Environments["EcoMaterialsAdviser"];
                Assert.Equal(0, environment.DisabledCommandList.Count);
                // Only the relative sizes of the two icons are checked, not their values.
                Assert.True(environment.LargeIcon.Width > environment.StandardIcon.Width);
                Assert.Contains(environment, ui.ParallelEnvironments.Cast<Inventor.Environment>());
                Assert.False(ui.DockableWindows["EcoMaterialsAdviserWindow"].Visible);
                // A nonzero handle means the Gateway's browser window exists right after loading,
                // before the environment is entered.
                Assert.NotEqual(0, BridgeWrapper.GetWebkitHwnd());
                Assert.True(System.IO.File.Exists(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\MelrezoGateway\logs\GatewayDotNet.log"));
                // The environment-change event is hooked and the command loop answers the view.
                Assert.Contains("Gearbox.iam [assembly] (active)", s.Do("enter"));
            }
        }

        [Fact]
        public void EnterWithAssemblySyncsTheBom()
        {
            using (var s = new Session("assembly.model"))
            {
                string view = s.Do("enter");
                // Cover:1 must sit two levels deep, four spaces in, under Housing.iam, with its
                // volume in cm^3 and its material; the count of two below expects one such line
                // under each of the two Housing occurrences.
                Assert.Contains("\n  Housing.iam [assembly]\n    Cover:1 [part] 120.5 cm^3 material=Steel AISI 1020\n", view);
                Assert.Equal(2, Lines(view, "Cover:1 [part] 120.5 cm^3 material=Steel AISI 1020").Length);
                Assert.Contains("Base:1 [part] 310 cm^3 process=Sand casting", view);
                // Nothing named Spacer may appear anywhere in the view.
                Assert.DoesNotContain("Spacer", view);
                // The production volume line must be followed directly by the window line.
                Assert.Contains("production volume: 500\nwindow: shown", view);
                DockableWindow window = s.App.UserInterfaceManager.DockableWindows["EcoMaterialsAdviserWindow"];
                Assert.True(window.Visible);
                // The browser handle is the window's only child, so the Gateway view is docked
                // inside the add-in's window.
                Assert.Equal(new[] { BridgeWrapper.GetWebkitHwnd() }, window.Children);
                var disabled = s.App.UserInterfaceManager.Environments["EcoMaterialsAdviser"].DisabledCommandList
                    .Cast<ControlDefinition>().Select(c => c.InternalName).ToList();
                Assert.Contains("AssemblyOpenComponentCmd", disabled);
                Assert.Contains("AssemblyPlaceComponentCmd", disabled);
                // Eight of the ten commands that the host registers end up disabled; the two named
                // here are only a sample.
                Assert.Equal(8, disabled.Count);
            }
        }

        [Fact]
        public void EnterWithPartMakesOneRootNodeForTheDocument()
        {
            using (var s = new Session("part.model"))
            {
                // With a part open, the view has one root line for the document itself, with no
                // indented children, and that line is marked active.
                Assert.Contains("entered the environment\nBracket.ipt [part] 8 cm^3 (active)\nproduction volume", s.Do("enter"));
                // Zero HiddenData stands for the open document itself.
                s.Do("gateway select Bracket.ipt");
                // Selecting the root node puts the document object itself into the host's
                // selection, not an occurrence, and nothing else.
                Assert.Same(s.App.ActiveDocument, s.App.ActiveDocument.SelectSet.Cast<object>().Single());
            }
        }

        [Fact]
        public void HostSelectionHighlightsBomNodes()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                // Housing:2/Cover:1 is a path through two levels, so only one of the two Cover:1
                // occurrences is selected.
                s.Do("select Housing:2/Cover:1 Shaft:1");
                string view = s.View();
                // Lines keeps view order, so {false, true} means that the first Cover:1 line stays
                // plain and only the second is marked.
                Assert.Equal(new[] { false, true }, Lines(view, "Cover:1").Select(l => l.EndsWith("(selected)")));
                Assert.EndsWith("(selected)", Lines(view, "Shaft:1").Single());
                Assert.Equal(2, Lines(view, "(selected)").Length);
            }
        }

        [Fact]
        public void GatewaySelectionSelectsOccurrences()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                // A bare name matches every occurrence of that name at any depth: Base:1 picks up
                // the copy under each Housing, while Shaft:1 is a top-level occurrence.
                s.Do("gateway select Base:1 Shaft:1");
                Assert.Equal(new[] { "Housing:1/Base:1", "Housing:2/Base:1", "Shaft:1" }, SelectionPaths(s.App.ActiveDocument));
            }
        }

        [Fact]
        public void HostEditMakesItsNodeActive()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                s.Do("edit Housing:2/Cover:1");
                string view = s.View();
                // Only the nested Cover:1 line is marked; the root loses its mark, so exactly one
                // line in the view carries (active).
                Assert.Equal(new[] { false, true }, Lines(view, "Cover:1").Select(l => l.EndsWith("(active)")));
                Assert.Single(Lines(view, "(active)"));
                // An edit command with no path leaves in-place edit, and the root line, first in
                // the view, becomes active again.
                s.Do("edit");
                Assert.StartsWith("Gearbox.iam [assembly] (active)", s.View());
            }
        }

        [Fact]
        public void GatewayActiveNodeIsEditedInTheHost()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                s.Do("gateway activate Plate:1");
                // Activating a node in the Gateway must put the host into in-place edit of that
                // occurrence; the cast fails if ActiveEditObject is anything other than an
                // occurrence.
                Assert.Equal("Plate:1", ((ComponentOccurrence)s.App.ActiveEditObject).Path);
                Assert.EndsWith("(active)", Lines(s.View(), "Plate:1").Single());
            }
        }

        [Fact]
        public void AssignedMaterialIsStoredOnThePartAndReadBack()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                s.Do("gateway select Shaft:1");
                s.Do("gateway assign Aluminium 6061-T6");
                Material material = s.Part("Shaft.ipt").ComponentDefinition.Material;
                Assert.Equal("Aluminium 6061-T6", material.Name);
                // The expected values are in SI units: kg/m^3 for density, Pa for the moduli and
                // strengths, W/(m·K) for conductivity, 1/K for expansion and J/(kg·K) for specific
                // heat.
                Assert.Equal(new[] { 2700, 6.9e10, 0.33, 2.76e8, 3.1e8, 167, 2.36e-5, 896 },
                    new[] { material.Density, material.YoungsModulus, material.PoissonsRatio, material.YieldStrength,
                            material.UltimateTensileStrength, material.ThermalConductivity, material.LinearExpansion, material.SpecificHeat });
                // The link has six colon-separated fields: version 2, the word MATERIAL, the
                // database key, two 36-character GUIDs and the model identity 0.
                Assert.Matches("^2:MATERIAL:MaterialsDb:[0-9a-f-]{36}:[0-9a-f-]{36}:0$", material.ExternalMaterialId);
                // Leaving and entering again rebuilds the view, so the material line is read back
                // from what was stored on the part.
                s.Do("leave");
                Assert.Contains("Shaft:1 [part] 42.25 cm^3 material=Aluminium 6061-T6", s.Do("enter"));
            }
        }

        [Fact]
        public void AssignedProcessIsStoredOnThePartAndReadBack()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                s.Do("gateway select Shaft:1");
                s.Do("gateway process Machining");
                // Split on colons, this link has five fields, the second of them empty:
                // MelrezoProcess, nothing, ProcessesDb and two GUIDs; it is stored as a
                // user-defined property of the part.
                Assert.Matches("^MelrezoProcess::ProcessesDb:[0-9a-f-]{36}:[0-9a-f-]{36}$", (string)Session.UserProperty(s.Part("Shaft.ipt"), "Melrezo Process Link"));
                s.Do("leave");
                Assert.Contains("Shaft:1 [part] 42.25 cm^3 process=Machining", s.Do("enter"));
            }
        }

        [Fact]
        public void AssignedProcessOnAPartDocumentIsStoredAndReadBack()
        {
            using (var s = new Session("part.model"))
            {
                s.Do("enter");
                s.Do("gateway select Bracket.ipt");
                s.Do("gateway process Injection moulding");
                // With a part open, the link is stored on the active document itself.
                Assert.StartsWith("MelrezoProcess::ProcessesDb:", (string)Session.UserProperty((_Document)s.App.ActiveDocument, "Melrezo Process Link"));
                s.Do("leave");
                Assert.Contains("Bracket.ipt [part] 8 cm^3 process=Injection moulding (active)", s.Do("enter"));
            }
        }

        [Fact]
        public void GatewayPropertiesAreWrittenToParts()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                s.Do("gateway select Base:1");
                s.Do("gateway property Finish=matte");
                s.Do("gateway property Supplier=Acme");
                // Both Base:1 occurrences share Base.ipt, so both values are read from that one
                // part.
                PartDocument part = s.Part("Base.ipt");
                Assert.Equal("matte", Session.UserProperty(part, "Finish"));
                Assert.Equal("Acme", Session.UserProperty(part, "Supplier"));
            }
        }

        [Fact]
        public void GatewayNotificationReachesSubscribers()
        {
            using (var s = new Session("assembly.model"))
            using (var notified = new ManualResetEventSlim())
            {
                s.Do("enter");
                // The handler is subscribed after enter, and Wait gives the notification up to
                // five seconds to arrive on whatever thread raises it.
                ADIHostController.Instance.Notify += model => notified.Set();
                s.Do("gateway notify");
                Assert.True(notified.Wait(5000));
            }
        }

        [Fact]
        public void LeaveAndCloseHideTheWindowAndClearTheBom()
        {
            using (var s = new Session("assembly.model"))
            {
                DockableWindow window = s.App.UserInterfaceManager.DockableWindows["EcoMaterialsAdviserWindow"];
                s.Do("enter");
                s.Do("leave");
                // After leave, the window is hidden and emptied, and the view starts with the
                // production volume line, so no BOM lines remain.
                Assert.False(window.Visible);
                Assert.Empty(window.Children);
                Assert.StartsWith("production volume", s.View());
                s.Do("enter");
                // Closing the active document hides the window and clears the BOM, without a leave
                // command first.
                s.Do("close");
                Assert.False(window.Visible);
                Assert.StartsWith("production volume", s.View());
            }
        }

        [Fact]
        public void UnloadStopsAndDestroysTheGateway()
        {
            // The session is not in a using block because Stop is called here and the checks run
            // after it.
            var s = new Session("assembly.model");
            s.Do("enter");
            s.Stop();
            // After unloading, the browser handle is zero, the controller singleton is null, the
            // window is removed so its lookup throws, and the native command gateway answers that
            // there is no Gateway.
            Assert.Equal(0, BridgeWrapper.GetWebkitHwnd());
            Assert.Null(ADIHostController.Instance);
            Assert.Throws<KeyNotFoundException>(() => s.App.UserInterfaceManager.DockableWindows["EcoMaterialsAdviserWindow"]);
            Assert.Contains("no Gateway", InventorHost.Host.Gateway("view"));
        }
    }
}
