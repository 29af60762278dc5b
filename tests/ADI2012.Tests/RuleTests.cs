/*
 * Pins down the rules the jobs rest on: the material link format and its parser, byte comparison,
 * how the production volume and process links are read from user properties, how an assigned
 * material and a new selection are merged into what the host already holds, and how Gateway
 * property values keep their types. Some tests call static members of ADIHostController and its
 * nested serializer directly, and the others drive a Session as the job tests do.
 */
using System;
using System.Linq;
using System.Reflection;
using Inventor;
using Melrezo.Gateway.DotNetInterface;
using Xunit;
using Serializer = ADI2012.ADIHostController.MaterialInfoSerializer;

namespace ADI2012.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SerializeMaterialLinkNeedsKeyGuidsAndAModelId()
        {
            var material = new MIMaterial { DbKey = "db", RecordHistoryGuid = "hist", RecordVersionGuid = "ver" };
            // The link joins version 2, MATERIAL, the key, the history GUID, the version GUID and
            // the model identity with colons, so model 3 gives 2:MATERIAL:db:hist:ver:3; a null
            // material, a negative model identity or an empty version GUID each give null.
            Assert.Equal("2:MATERIAL:db:hist:ver:3", Serializer.SerializeMaterialLink(material, 3));
            Assert.Null(Serializer.SerializeMaterialLink(null, 0));
            Assert.Null(Serializer.SerializeMaterialLink(material, -1));
            material.RecordVersionGuid = "";
            Assert.Null(Serializer.SerializeMaterialLink(material, 0));
        }

        [Fact]
        public void DeserializeMaterialLinkReadsOnlyVersionTwoLinksOfSixParts()
        {
            // The server address is not part of the link and comes back as an empty string; the
            // last field is read as the int 7.
            Serializer.MaterialInfo info = Serializer.DeserializeMaterialLink("2:MATERIAL:db:hist:ver:7");
            Assert.Equal(new object[] { "", "db", "hist", "ver", 7 },
                new object[] { info.ServerAddress, info.DatabaseKey, info.RecordHistoryGuid, info.RecordVersionGuid, info.ModelIdentity });
            Assert.Null(Serializer.DeserializeMaterialLink(null));
            Assert.Null(Serializer.DeserializeMaterialLink(""));
            // Two fields, five fields, or a first field of 1 or x all give null rather than an
            // exception.
            Assert.Null(Serializer.DeserializeMaterialLink("2:MATERIAL"));
            Assert.Null(Serializer.DeserializeMaterialLink("1:MATERIAL:db:hist:ver:7"));
            Assert.Null(Serializer.DeserializeMaterialLink("2:MATERIAL:db:hist:ver"));
            Assert.Null(Serializer.DeserializeMaterialLink("x:MATERIAL:db"));
        }

        [Fact]
        public void ValueCompareComparesLengthThenEveryByte()
        {
            // Equal lengths and equal bytes give true; a length difference (2 against 3) or one
            // differing byte gives false.
            Assert.True(ADIHostController.ValueCompare(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            Assert.False(ADIHostController.ValueCompare(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }));
            Assert.False(ADIHostController.ValueCompare(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            // A null first array makes the call throw NullReferenceException rather than return
            // false.
            Assert.Throws<NullReferenceException>(() => ADIHostController.ValueCompare(null, new byte[0]));
        }

        [Fact]
        public void ProductionVolumeCountsOnlyABoxedInt()
        {
            using (var s = new Session("assembly.model"))
            {
                // The host stores a model value that parses as an int as a boxed int; replacing it
                // with the double 500.0 makes the add-in report 0.
                Session.UserPropertySet(s.App.ActiveDocument)["Production Volume"].Value = 500.0;
                Assert.Contains("production volume: 0\n", s.Do("enter"));
            }
        }

        [Fact]
        public void ProcessLinkOfOtherThanFivePartsIsLeftOut()
        {
            using (var s = new Session("assembly.model"))
            {
                // The test expects the Shaft:1 line to end right after its volume, with no
                // process= part, as the test name ties to a link that does not have five fields.
                Assert.Contains("  Shaft:1 [part] 42.25 cm^3\n", s.Do("enter"));
            }
        }

        [Fact]
        public void ExistingBothStyleMaterialIsConvertedOnlyWhenItsLinkDiffers()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                s.Do("gateway select Cover:1 Plate:1 Pin:1");
                s.Do("gateway assign Steel AISI 1020");
                // The assertions expect three outcomes: Cover's both-style material, whose link
                // matches, is kept as it was, density 1 included; Plate's, whose link differs,
                // becomes a local material with density 7850 and the same link as Cover; and Pin's
                // library material keeps its location but takes density 7850.
                Material same = s.Part("Cover.ipt").ComponentDefinition.Material;
                Material differing = s.Part("Plate.ipt").ComponentDefinition.Material;
                Material library = s.Part("Pin.ipt").ComponentDefinition.Material;
                Assert.Equal(StyleLocationEnum.kBothStyleLocation, same.StyleLocation);
                Assert.Equal(1, same.Density);
                Assert.Equal(StyleLocationEnum.kLocalStyleLocation, differing.StyleLocation);
                Assert.Equal(7850, differing.Density);
                Assert.Equal(same.ExternalMaterialId, differing.ExternalMaterialId);
                Assert.Equal(StyleLocationEnum.kLibraryStyleLocation, library.StyleLocation);
                Assert.Equal(7850, library.Density);
            }
        }

        [Fact]
        public void GatewaySelectionChangesOnlyTheDifferenceInTheHost()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                s.Do("select Shaft:1 Plate:1");
                object plate = s.App.ActiveDocument.SelectSet.Cast<object>().Last();
                int changes = 0;
                // Only the after-phase of each selection change is counted, so one change counts
                // once.
                s.App.ActiveDocument.DocumentEvents.OnChangeSelectSet += (EventTimingEnum timing, NameValueMap context, out HandlingCodeEnum code) =>
                {
                    code = HandlingCodeEnum.kEventNotHandled;
                    if (timing == EventTimingEnum.kAfter)
                    {
                        changes++;
                    }
                };
                // Going from Shaft and Plate to Plate and Pin needs one removal and one addition,
                // hence two changes; Plate is never removed, so the same object stays first in the
                // set.
                s.Do("gateway select Plate:1 Pin:1");
                Assert.Equal(2, changes);
                Assert.Same(plate, s.App.ActiveDocument.SelectSet.Cast<object>().First());
                Assert.Equal(new[] { "Pin:1", "Plate:1" }, s.App.ActiveDocument.SelectSet.Cast<ComponentOccurrence>().Select(o => o.Path).OrderBy(p => p));
            }
        }

        [Fact]
        public void GatewayPropertiesKeepTheirType()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                s.Do("gateway select Shaft:1");
                s.Do("gateway property Mass=2.5");
                s.Do("gateway property Coated=true");
                // The text 2.5 is stored as a double and true as a bool, not as strings.
                Assert.Equal(2.5, Session.UserProperty(s.Part("Shaft.ipt"), "Mass"));
                Assert.Equal(true, Session.UserProperty(s.Part("Shaft.ipt"), "Coated"));
            }
        }

        [Fact]
        public void ProcessLinkOfANodeWithoutProcessIsError()
        {
            using (var s = new Session("assembly.model"))
            {
                s.Do("enter");
                // Reads the non-public Gateway field declared on BridgeWrapper from the controller
                // instance, which GetValue accepts only because the controller is a BridgeWrapper.
                var gateway = (GatewayController)typeof(BridgeWrapper).GetField("Gateway", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ADIHostController.Instance);
                BomNode root = gateway.BillOfMaterials.RootNodes.Single();
                // The single root, the assembly, has no process and answers the literal text
                // error, while the second child of its first child carries a real process link.
                Assert.Equal("error", root.GetProcessLink());
                Assert.StartsWith("MelrezoProcess::ProcessesDb:", root.Children[0].Children[1].GetProcessLink());
            }
        }
    }
}
