// The stand-in host (not the game's code): boots the stand-in world with the mod as the game does, once per
// process, and drives it: frames at 1/60 s, input lines (Commands), and everything the world prints (log lines,
// console replies, on-screen messages) passed to Output as it happens. The tests boot the same world through it.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace NjordHost
{
    public static class World
    {
        /// <summary>Where every printed line goes; a test may replace it to capture the output.</summary>
        public static Action<string> Output = line => System.Console.WriteLine(line);

        public const float WaterLevel = 30f;
        public const long FirstPlayerID = 1001L;
        public const string FirstPlayerName = "Thorvald";

        public static string RunFolder { get; private set; }
        public static bool Booted { get; private set; }
        public static GameObject PluginHost { get; private set; }
        public static Player Player => global::Player.m_localPlayer;

        /// <summary>The fixed terrain: land at the spawn (40 m at the origin) sloping down toward +x into the sea
        /// (the shore at x = 40 with the water at 30), never below 10.</summary>
        public static float TerrainHeight(float x, float z) => Mathf.Max(10f, 40f - 0.25f * x);

        public static void Say(string line) => Output?.Invoke(line);

        /// <summary>Boots the world (once per process): the run folder, the log sinks, the terrain, the plugin
        /// through the chainloader, then the game's objects in the game's order and the local player at the spawn.</summary>
        public static void Boot(string runFolder)
        {
            if (Booted) return;
            Booted = true;
            RunFolder = Path.GetFullPath(runFolder);
            Paths.ConfigPath = Path.Combine(RunFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            BepInEx.Logging.Logger.LogWritten += Say;
            StubEngine.Log = Say;
            Terminal.Printed += (terminal, text) => Say(text);
            MessageHud.Shown += (type, text) => Say($"[{type}] {text}");
            StubEngine.TerrainHeight = TerrainHeight;

            PluginHost = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(PluginHost);
            Chainloader.LoadPlugins(typeof(Njord.Plugin).Assembly, PluginHost);

            Prefabs.Build();
            Prefabs.Player.GetComponent<Player>().m_playerID = FirstPlayerID;
            Prefabs.Player.GetComponent<Player>().m_playerName = FirstPlayerName;
            GameBoot.Start(Prefabs.Items, Prefabs.Net);
            ZoneSystem.instance.m_waterLevel = WaterLevel;
            Game.instance.m_playerPrefab = Prefabs.Player;
            if (!ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 spawn))
                spawn = new Vector3(0f, TerrainHeight(0f, 0f), 0f);
            Player player = Game.instance.SpawnPlayer(spawn);
            player.SetPlayerID(FirstPlayerID, FirstPlayerName);
            player.transform.rotation = Quaternion.LookRotation(Vector3.right);   // facing the sea
            for (int i = 0; i < 10; i++) Frame();
        }

        public static void Frame() => StubEngine.Frame(1f / 60f);

        public static void Wait(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f));
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>Runs one input line: a line starting with / is player input (Commands), any other is typed
        /// into the game console. One frame is stepped after it so its effects show.</summary>
        public static void Run(string line)
        {
            line = line?.Trim() ?? "";
            if (line.Length == 0 || line.StartsWith("#")) return;
            if (line == "/quit") { Shutdown(); return; }
            try
            {
                if (line.StartsWith("/")) Commands.Run(line);
                else if (global::Console.instance == null) Say("There is no console.");
                else global::Console.instance.TryRunCommand(line);
            }
            catch (Exception e) { Say("Error: " + e.Message); }
            Frame();
        }

        /// <summary>Closes the world as the game does: ZNet is destroyed first (its OnDestroy), then the rest, at
        /// the end of the frame.</summary>
        public static void Shutdown()
        {
            if (!Booted || ZNet.instance == null) return;
            GameBoot.Quit();
            Frame();
        }
    }
}
