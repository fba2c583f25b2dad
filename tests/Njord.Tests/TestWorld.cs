// The one world the tests share: booted once per test process through the host's own code, with its
// output captured so a test can read what a step printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NjordHost;
using UnityEngine;

namespace Njord.Tests
{
    public static class TestWorld
    {
        private static readonly List<string> Lines = new List<string>();

        public static string RunFolder { get; private set; }

        public static void Boot()
        {
            if (World.Booted) return;
            RunFolder = Path.Combine(Path.GetTempPath(), "njord-tests-" + Guid.NewGuid().ToString("N"));
            World.Output = line => { lock (Lines) Lines.Add(line); };
            World.Boot(RunFolder);
        }

        /// <summary>Runs host input lines and returns everything printed while they ran, one string.</summary>
        public static string Run(params string[] lines)
        {
            Boot();
            int from;
            lock (Lines) from = Lines.Count;
            foreach (var line in lines) World.Run(line);
            lock (Lines) return string.Join("\n", Lines.GetRange(from, Lines.Count - from));
        }

        public static string ConfigFolder => Path.Combine(RunFolder, "BepInEx", "config");

        /// <summary>The host's /goto to a point, in the invariant culture.</summary>
        public static string Goto(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "/goto {0} {1} {2}", p.x, p.y, p.z);

        /// <summary>Takes what a test spawned out of the world as the game destroys a networked object, then steps a frame.</summary>
        public static void Remove(params Component[] things)
        {
            foreach (Component thing in things) if (thing != null) ZNetScene.instance.Destroy(thing.gameObject);
            World.Frame();
        }
    }
}
