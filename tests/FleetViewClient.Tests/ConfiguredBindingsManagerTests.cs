/*
 * Tests ConfiguredBindingsManager: loading from a file, adding, renaming and removing bindings,
 * and saving. The saved json/fms.json must read back through ConfigService. A missing file must
 * give a default config. Name and namespace checks must answer as the asserts fix them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FleetViewClient.Services;
using FMSLib.Bindings;
using FMSLib.Models;
using Newtonsoft.Json;
using Xunit;

namespace FleetViewClient.Tests
{
    public class ConfiguredBindingsManagerTests
    {
        /// <summary>
        /// Every test binding is a Control on channel 101, and its Namespace is the part of the
        /// name before the first dot.
        /// </summary>
        private static ConfiguredBinding Binding(string name)
        {
            return new ConfiguredBinding { BindingType = BindingType.Control, DataTagName = name, Namespace = name.Split('.')[0], Settings = new Dictionary<string, string> { ["Channel"] = "101" } };
        }

        private static ConfiguredBindingsManager Load(params string[] names)
        {
            // Writes a Config with one server, MGPC01, and the given bindings to edit.json, then
            // loads it, so each test starts from just those names.
            var config = new Config { Servers = new[] { new IOServerConnection.DcomConnectionInfo { PcName = "MGPC01" } }, Bindings = names.Select(Binding).ToList() };
            File.WriteAllText("edit.json", JsonConvert.SerializeObject(config));
            var manager = new ConfiguredBindingsManager();
            manager.LoadBindingsFromFile("edit.json");
            return manager;
        }

        [Fact]
        public void LoadEditAndSaveGiveTheFileConfigServiceReads()
        {
            using (new Workspace())
            {
                var manager = Load("Engine.Speed", "Engine.Load", "Navigation.Heading");

                // Trace: Speed, Load and Heading get Temperature added. Engine.Speed is added
                // again, but no second copy results. Load is renamed to Power, Navigation to
                // Bridge, and Speed is removed. That leaves three bindings, with renamed ones in
                // place and the added one last.
                manager.AddBinding(Binding("Engine.Temperature"));
                manager.AddBinding(Binding("Engine.Speed"));
                manager.RenameBinding("Engine.Load", "Power", false);
                manager.RenameType("Navigation", "Bridge");
                manager.RemoveBinding(manager.GetBinding("Engine.Speed"));
                // The answer is the number of bindings saved. ConfigService then reads the written
                // json/fms.json back.
                Assert.Equal(3, manager.SaveBindingsToFile("json/fms.json", true));

                var names = new ConfigService().GetBindings().Select(b => b.DataTagName).ToArray();
                Assert.Equal(new[] { "Engine.Power", "Bridge.Heading", "Engine.Temperature" }, names);
            }
        }

        [Fact]
        public void RenamesTouchOnlyWholeTypesAndNamespaces()
        {
            using (new Workspace())
            {
                // Renaming the type Engine touches only names whose first segment is exactly
                // Engine; EngineRoom and EngineSpeed stay. Renaming Propulsion.Main changes Main
                // but not MainPump, and the renamed binding's Namespace becomes Primary.
                var manager = Load("Engine.Main.Speed", "EngineRoom.Main.Temperature", "Engine.MainPump.Flow", "EngineSpeed");

                manager.RenameType("Engine", "Propulsion");
                manager.RenameBinding("Propulsion.Main", "Primary", true);

                var names = manager.GetBindings().Select(b => b.DataTagName).ToArray();
                Assert.Equal(new[] { "Propulsion.Primary.Speed", "EngineRoom.Main.Temperature", "Propulsion.MainPump.Flow", "EngineSpeed" }, names);
                Assert.Equal("Primary", manager.GetBinding("Propulsion.Primary.Speed").Namespace);
                Assert.Equal("EngineRoom", manager.GetBinding("EngineRoom.Main.Temperature").Namespace);
            }
        }

        [Fact]
        public void MissingFileGivesDefaultConfig()
        {
            using (new Workspace())
            {
                var manager = new ConfiguredBindingsManager();

                // Without the file, the manager has no bindings and vessel id "0", and one server
                // with ProgramId MegaGuardEs.IOServer.
                manager.LoadBindingsFromFile("missing.json");

                Assert.Empty(manager.GetBindings());
                Assert.Equal("0", manager.GetVesselId());
                Assert.Equal("MegaGuardEs.IOServer", manager.config.Servers.Single().ProgramId);
            }
        }

        [Fact]
        public void NameChecks()
        {
            using (new Workspace())
            {
                // The expected answers are fixed case by case here. A lower-case "engine" is not
                // taken as the existing "Engine" namespace, and a name with a dot, such as A.B,
                // answers true.
                var manager = Load("Engine.Speed", "Navigation.Heading");

                Assert.True(manager.IsExistBindingName("Engine.Speed", "Speed2", "Speed"));
                Assert.False(manager.IsExistBindingName("Engine.Rpm", "Rpm", "Speed"));
                Assert.False(manager.IsExistBindingName("Engine.Speed", "speed", "Speed"));
                Assert.True(manager.IsExistBindingName("Engine.Rpm", "Engine.Rpm", "Speed"));
                Assert.True(manager.IsExistBindingNamespace("Navigation", "Navigation", "Engine"));
                Assert.False(manager.IsExistBindingNamespace("Bridge", "Bridge", "Engine"));
                Assert.False(manager.IsExistBindingNamespace("engine", "engine", "Engine"));
                Assert.True(manager.IsExistBindingNamespace("A.B", "A.B", "Engine"));
            }
        }
    }
}
