/*
 * Starts the shared world by running one host command, then checks three results of plugin
 * start-up. Each Harmony patch attribute in the plugin assembly must resolve to a patched method
 * that the mod's Harmony id owns. The config file must hold the expected sections. The command's
 * answer must show role and verdict lines.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Njord.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_plugin_starts_patches_writes_its_config_and_answers_commands()
        {
            // Run boots the world on first use, so this one call also starts the plugin before the
            // patch and config checks below.
            string output = TestWorld.Run("njord.whoami");

            // Every [HarmonyPatch] class of the mod applied to an existing target.
            var patched = Harmony.GetAllPatchedMethods().ToList();
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
                foreach (var attr in type.GetCustomAttributes<HarmonyPatch>())
                {
                    var info = attr.info;
                    // An attribute without both a declaring type and a method name cannot identify
                    // one target, so it is skipped.
                    if (info.declaringType == null || info.methodName == null) continue;
                    // Matching is by declaring type and name only, so for overloaded targets any
                    // patched overload satisfies the check.
                    var target = patched.FirstOrDefault(m => m.DeclaringType == info.declaringType && m.Name == info.methodName);
                    Assert.True(target != null, $"{type.Name}: {info.declaringType.Name}.{info.methodName} is not patched");
                    Assert.Contains(Harmony.GetPatchInfo(target).Owners, o => o == "weldevex.njord");
                }

            string cfg = File.ReadAllText(Path.Combine(TestWorld.ConfigFolder, "weldevex.njord.cfg"));
            Assert.Contains("[HUD]", cfg);
            // Carriage returns are stripped so the section check holds under either line-ending
            // style.
            Assert.Contains("[1 - General]", cfg.Replace("\r", ""));
            Assert.DoesNotContain("OdinShip Speed Limits", cfg);

            Assert.Contains("role:", output);
            Assert.Contains("verdict:", output);
        }
    }
}
