using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace Njord.Tests
{
    public class OdinShipTests
    {
        /// <summary>Loads the host, the stand-ins and the mod afresh, so a second world starts beside the shared one.</summary>
        private sealed class Fresh : AssemblyLoadContext
        {
            /// <summary>
            /// The folder holding the test assembly, where the Host, Stubs and mod DLLs are looked
            /// up.
            /// </summary>
            private readonly string _dir;
            public Fresh(string dir) : base("fresh") { _dir = dir; }
            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(_dir, name.Name + ".dll");
                // When no matching DLL is in the folder, returning null leaves the load to the
                // default context.
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        [Fact]
        public void OdinShipPlus_loaded_before_the_start_binds_sections_7_and_8()
        {
            string dir = Path.GetDirectoryName(typeof(OdinShipTests).Assembly.Location);
            var ctx = new Fresh(dir);
            Assembly host = ctx.LoadFromAssemblyName(new AssemblyName("Host"));
            Assembly stubs = ctx.LoadFromAssemblyName(new AssemblyName("Stubs"));

            // The types belong to the fresh context, so they are reached by name through
            // reflection and not through the types this assembly was compiled against.
            var infoType = stubs.GetType("BepInEx.PluginInfo");
            var info = Activator.CreateInstance(infoType);
            infoType.GetProperty("Metadata").SetValue(info, Activator.CreateInstance(
                stubs.GetType("BepInEx.BepInPlugin"), "example.OdinShipPlus", "OdinShipPlus", "1.0.0"));
            var infos = (System.Collections.IDictionary)stubs.GetType("BepInEx.Bootstrap.Chainloader")
                .GetProperty("PluginInfos").GetValue(null);
            // The entry goes in before Boot, so the plugin counts as loaded before the start.
            infos["example.OdinShipPlus"] = info;

            var world = host.GetType("NjordHost.World");
            // The world's output is silenced for this run.
            world.GetField("Output").SetValue(null, (Action<string>)(_ => { }));
            // A new GUID folder keeps this run's files apart from any earlier run.
            string run = Path.Combine(Path.GetTempPath(), "njord-odinship-" + Guid.NewGuid().ToString("N"));
            world.GetMethod("Boot").Invoke(null, new object[] { run });

            // The boot writes its config under BepInEx/config in the run folder.
            string cfg = File.ReadAllText(Path.Combine(run, "BepInEx", "config", "weldevex.njord.cfg"));
            Assert.Contains("[7 - OdinShip Speed Limits]", cfg);
            Assert.Contains("[8 - OdinShipPlus Speed Limits]", cfg);
            Assert.Contains("MaxSpeed_FastShipSkuldelev", cfg);
        }
    }
}
