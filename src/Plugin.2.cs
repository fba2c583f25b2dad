/*
 * Boots the mod under BepInEx and connects it to the game. Awake runs a fixed startup sequence,
 * while Update and OnGUI hand per-frame work to the HUD classes. A set of njord.* console commands
 * covers VFX debugging and Harbourmaster administration. The commands share a few helpers: Params
 * drops the command word, Say writes to both the log and the in-game console, and RouteToServer
 * forwards state changes from a client to the server while letting the server or a host run them
 * locally. Command registration falls back from an immediate attempt, to a reflection check for
 * Terminal, to a coroutine that polls for up to ten seconds.
 */
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using System;
using System.Collections;

namespace Njord
{
    // The mod's entry point. BepInEx creates it once when the game loads the mod.
    // It reads config, detects OdinShip before any patch is applied, applies the patches,
    // sets up the HUD and console commands, and polls the HUD toggle key.
    [BepInPlugin("weldevex.njord", "Njord", "2.0.7")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Holds the same version string as the BepInPlugin attribute above.
        /// </summary>
        public const string ModVersion = "2.0.7";

        public const string SyncFloor = "2.0.5";

        /// <summary>
        /// Instance, Harmony and Log are all assigned in Awake and stay null before it runs.
        /// </summary>
        internal static Plugin Instance;
        internal static Harmony Harmony;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// The three HUD entries are bound in Awake, with defaults of 40, 200 and true.
        /// HudEnabledByUser is also flipped by F7 in Update.
        /// </summary>
        public static ConfigEntry<float> HudPositionX;
        public static ConfigEntry<float> HudPositionY;
        public static ConfigEntry<bool> HudEnabledByUser;

        // Whether OdinShip / OdinShipPlus is loaded.
        public static bool OdinShipDetected    { get; private set; }
        public static bool OdinShipPlusDetected { get; private set; }

        /// <summary>
        /// Set once a world is up, so the HUD is created a single time rather than on every frame.
        /// </summary>
        private bool _hudCreated;

        private void Awake()
        {
            // Log must be assigned before NjordDebug.Startup and before the other startup calls,
            // because everything after this point logs through it.
            Instance = this;
            Log      = Logger;
            NjordDebug.Startup();

            Log.LogInfo("The sea stirs. The runes awaken.");

            // Detect OdinShip / OdinShipPlus BEFORE any patch runs.
            OdinShipDetected     = PluginLookup.IsLoaded("marlthon.OdinShip");
            // The Plus build is checked separately, so either GUID alone counts as detection, and
            // the log line adds "Plus" only when that build is present.
            OdinShipPlusDetected = PluginLookup.IsLoaded("marlthon.OdinShipPlus");
            if (OdinShipDetected || OdinShipPlusDetected)
            {
                Log.LogInfo("Njord smiles upon the shipwrights: OdinShip"
                    + (OdinShipPlusDetected ? "Plus" : "") + " detected! Taking the helm.");
            }
            else
            {
                Log.LogInfo("Njord watches the waves: OdinShip not detected. We sail on.");
            }

            // Njord's own settings are bound before patches are applied and before the
            // Debug_Enable checks further down read them.
            Core.NjordConfig.Bind();

            HudPositionX     = Config.Bind("HUD", "HudPositionX", 40f, "Njord HUD X position.");
            HudPositionY     = Config.Bind("HUD", "HudPositionY", 200f, "Njord HUD Y position.");
            HudEnabledByUser = Config.Bind("HUD", "HudEnabled", true, "If false, Njord HUD is hidden (F7 toggles).");

            // The static Harmony instance is created before ApplyPatches is called.
            Harmony = new Harmony("weldevex.njord");
            Core.NjordPatchCaller.ApplyPatches();

            HUD.NjordHudManager.Initialize();
            RegisterConsoleCommands();

            // The console commands are registered whatever this flag says; the flag only controls
            // these extra log lines.
            if (Core.NjordConfig.Debug_Enable.Value)
            {
                Log.LogInfo("Njord console commands registered (including njord.dumpvfx).");
                // A failure while reading the assembly version is swallowed, so this logging can
                // never stop Awake from finishing.
                try
                {
                    // Build-provenance line for the log (informational, developer).
                    System.Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    Log.LogInfo(string.Format("Njord DLL version: {0}", v));
                }
                catch { }
            }

            Log.LogInfo("Njord, god of the sea, obeys your command.");
        }

        private void Update()
        {
            // ZNet.instance becomes non-null once a world or server session exists. The flag is
            // set before CreateHud, so creation is attempted at most once, even if CreateHud
            // throws.
            if (!_hudCreated && ZNet.instance != null)
            {
                _hudCreated = true;
                HUD.NjordHudManager.CreateHud();
            }
            // Writing through ConfigEntry.Value keeps F7 and the config file's HudEnabled setting
            // in step.
            if (Input.GetKeyDown(KeyCode.F7))
                HudEnabledByUser.Value = !HudEnabledByUser.Value;

            HUD.NjordShipwrightPanel.Tick();
        }

        private void OnGUI()
        {
            // The shipwright panel is drawn after the main HUD on each GUI pass.
            HUD.NjordHudManager.OnGUI();
            HUD.NjordShipwrightPanel.OnGUI();
        }

        private void RegisterConsoleCommands()
        {
            // njord.dumpvfx: write the VFX emitter state to the log.
            ConsoleCommand("njord.dumpvfx", "Dump Njord VFX emitter state to the log.", args =>
            {
                try
                {
                    // A failure in the sprite-trail dump reaches the outer catch and skips the
                    // piggyback dump. A failure in the piggyback dump is ignored, so the
                    // confirmation still prints.
                    NjordRuneSpriteTrail.DumpEmitters();
                    try { NjordRunePiggyback.DumpEmitters(); } catch { }
                    Say("Njord: dumped VFX emitter state to the log.");
                    try
                    {
                        if (MessageHud.instance != null)
                            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Njord: VFX dump written to log.");
                    }
                    catch { }
                }
                catch (System.Exception ex) { Say("njord.dumpvfx failed: " + ex.Message); }
            });

            // njord.vfx.orientation <flat|flatinv|upright|camera>: switch the rune spawn
            // orientation live, without a config round trip. Values mirror the OrientationMode
            // enum used by NjordRunePiggyback.
            ConsoleCommand("njord.vfx.orientation", "njord.vfx.orientation <flat|flatinv|upright|camera> - set rune spawn orientation.", args =>
            {
                try
                {
                    // args[0] holds the command word itself, as Params also assumes, so the
                    // orientation value is args[1].
                    if (args.Length < 2) { Say("Usage: njord.vfx.orientation <flat|flatinv|upright|camera>"); return; }
                    string choice = args[1].ToLowerInvariant();
                    switch (choice)
                    {
                        // Each lowercase console word maps to an OrientationMode member name,
                        // which is passed as a string because the setter parses it by reflection.
                        // The confirmation prints once the switch matches; the setter sends no
                        // result back.
                        case "flat": NjordRunePiggyback_SetOrientation("Flat"); break;
                        case "flatinv": NjordRunePiggyback_SetOrientation("FlatInverted"); break;
                        case "upright": NjordRunePiggyback_SetOrientation("Upright"); break;
                        case "camera": NjordRunePiggyback_SetOrientation("CameraFacing"); break;
                        default: Say("Unknown orientation. Valid: flat, flatinv, upright, camera"); return;
                    }
                    Say("Njord: set VFX spawn orientation -> " + choice);
                }
                catch (System.Exception ex) { Say("njord.vfx.orientation failed: " + ex.Message); }
            });

            // njord.testtrail: spawn a line of 8 runes behind the local player.
            ConsoleCommand("njord.testtrail", "Spawn a short test trail of runes behind you.", args =>
            {
                try
                {
                    var lp = Player.m_localPlayer;
                    if (lp == null) { Say("njord.testtrail: there is no local player, so there is nothing to trail behind."); return; }
                    var t = lp.transform;
                    var cfg = Core.NjordRuntimeConfig.Instance;
                    var color = cfg.VFX_Color;
                    float spacing = 0.6f;
                    // Start one metre behind the player, half a metre up.
                    Vector3 baseTrailPos = t.position - (t.forward * 1f) + (Vector3.up * 0.5f);
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 spot = baseTrailPos - (t.forward * (i * spacing));
                        // The runes use the colour currently in the runtime config, so the trail
                        // previews the live VFX_Color setting.
                        NjordRunePiggyback.SpawnAtWorldPosition(spot, color);
                    }
                    Say("njord.testtrail: spawned a test trail behind you.");
                }
                catch (System.Exception ex) { Say("njord.testtrail failed: " + ex.Message); }
            });

            // ---- The Harbourmaster ----
            RegisterHarbourCommands();

            // This message names only njord.dumpvfx, although every command above has already been
            // through ConsoleCommand.
            if (Core.NjordConfig.Debug_Enable.Value)
                Log.LogInfo("Registered console command 'njord.dumpvfx'.");
        }

        // ------------------------------------------------------------------ HARBOURMASTER

        /// <summary>
        /// njord.harbour.* and related admin commands. State-changing commands are sent to
        /// the server when this machine is a client.
        /// </summary>
        private void RegisterHarbourCommands()
        {
            // Placement is never routed to the server. It runs on this machine, which must pass
            // CanSiteHere because the site is measured from locally loaded ground.
            ConsoleCommand("njord.harbour.place", "Post the Harbourmaster where you are standing. Admin only, run from your own game.", args =>
            {
                var lp = Player.m_localPlayer;
                if (lp == null) { Say("njord.harbour.place: you are not in a world, so there is nowhere to put her."); return; }
                if (!CanSiteHere()) return;
                if (!IsAdmin()) return;

                // The player's name is passed along with the position; placeat passes "admin"
                // instead.
                Core.NjordHarbour.PlaceAt(lp.transform.position, lp.GetPlayerName());
                Say("Posting the Harbourmaster at " + lp.transform.position + ".");
            });

            ConsoleCommand("njord.harbour.placeat", "njord.harbour.placeat <x> <y> <z> - post the Harbourmaster at world coordinates. Admin only.", args =>
            {
                var a = Params(args);
                // All three coordinates must parse before any role or zone check runs. For
                // example, "njord.harbour.placeat 10 35 -20" gives a = ["10", "35", "-20"].
                if (a.Length < 3 || !TryCoord(a[0], out float x) || !TryCoord(a[1], out float y) || !TryCoord(a[2], out float z))
                { Say("Usage: njord.harbour.placeat <x> <y> <z>"); return; }

                Vector3 p = new Vector3(x, y, z);
                if (!CanSiteHere()) return;
                if (!IsAdmin()) return;
                // Even with a valid machine and admin status, the target zone must be loaded on
                // this machine, so far-off coordinates are rejected rather than measured.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(p))
                { Say("njord.harbour.placeat: the zone at " + p + " is not loaded here, so her ground " +
                      "cannot be measured. Stand near the spot and use njord.harbour.place."); return; }

                Core.NjordHarbour.PlaceAt(p, "admin");
                Say("Posting the Harbourmaster at " + p + ".");
            });

            ConsoleCommand("njord.harbour.find", "Report where the Harbourmaster is posted, or diagnose why she is nowhere.", args =>
            {
                // The diagnostic always runs locally first, even on a client. The recorded-site
                // answer then comes from the server when this machine is a client.
                ReportSiteSearch();
                if (RouteToServer("njord.harbour.find")) return;

                if (!Core.NjordHarbour.IsPlaced)
                { Say("No harbour is recorded in this world."); return; }

                var lp = Player.m_localPlayer;
                // The distance part is left out when there is no local player, for example when
                // the command runs on a dedicated server.
                string dist = lp != null ? string.Format(" ({0:0}m away)", Vector3.Distance(lp.transform.position, Core.NjordHarbour.Stand)) : "";
                Say("Harbour at " + Core.NjordHarbour.Stand + ", slipway at " + Core.NjordHarbour.Launch + dist + ".");
            });

            ConsoleCommand("njord.harbour.remove", "Destroy the Harbourmaster near you and forget the site. Admin only.", args =>
            {
                if (!IsAdmin()) return;

                // Destruction happens locally and counts only Harbourmasters in zones loaded here.
                // Forgetting the site is a separate step, sent to the server from a client or run
                // directly on a server or host.
                int found = Core.NjordHarbour.RemoveExisting();
                Say(found > 0 ? "Dismissed " + found + " Harbourmaster(s) loaded here."
                              : "No Harbourmaster is loaded here, so none was destroyed. She is only destroyable " +
                                "while her zone is loaded - njord.harbour.find will say where she is posted.");

                if (RouteToServer("njord.harbour.forget")) return;
                Core.NjordHarbour.Forget();
                Say("The site is forgotten.");
            });

            ConsoleCommand("njord.harbour.forget", "Forget the recorded harbour site without destroying her. Admin only.", args =>
            {
                // Routing comes before the local admin check, so a client sends the request
                // without seeing the warning that IsAdmin would print.
                if (RouteToServer("njord.harbour.forget")) return;
                if (!IsAdmin()) return;

                Core.NjordHarbour.Forget();
                Say("The harbour site is forgotten.");
            });

            // Prints why Njord thinks you are or are not an admin, one line at a time.
            ConsoleCommand("njord.whoami", "Print what Njord thinks your identity and admin status are, and why.", args =>
            {
                Say("Njord identity on this machine:");
                // DescribeLocalAdmin returns one multi-line string. TrimEnd removes trailing
                // spaces and any '\r' that would remain from "\r\n" line endings.
                foreach (string line in Core.NjordRole.DescribeLocalAdmin().Split('\n'))
                    Say(line.TrimEnd());
            });

            // Lets a player claim a first hull again.
            ConsoleCommand("njord.firstboat.revoke", "njord.firstboat.revoke <playerID> - let a player claim a first hull again. Admin only.", args =>
            {
                var a = Params(args);
                // The ID must be a plain invariant-culture integer, so a thousands separator such
                // as "1,234" is rejected.
                if (a.Length < 1 || !long.TryParse(a[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long id))
                { Say("Usage: njord.firstboat.revoke <playerID>  (the s_playerID from altetec_sailors.json)"); return; }

                // Sent to the server when this machine is a client.
                if (RouteToServer("njord.firstboat.revoke " + id)) return;
                if (!IsAdmin()) return;

                Say(Core.NjordFirstBoat.Revoke(id)
                    ? "Player " + id + " may claim a first hull again."
                    : "Player " + id + " has no claim on record.");
            });
        }

        /// <summary>
        /// Returns the arguments without the leading command word, and an empty array when there
        /// are none or args is null. Callers can therefore index a[0] once they have checked the
        /// length.
        /// </summary>
        private static string[] Params(string[] args)
        {
            if (args == null || args.Length <= 1) return new string[0];
            var rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            return rest;
        }

        private static bool CanSiteHere()
        {
            // On a machine that cannot measure ground, the reason is printed before false is
            // returned, so callers simply return.
            if (Core.NjordRole.CanMeasureGround) return true;
            Say("This is a headless server: it has no ground to measure, so it cannot place her. " +
                "Run this from your own game, standing where you want her.");
            return false;
        }

        /// <summary>
        /// Sends a command to the server. True when it went away (or there is no world),
        /// so the caller stops; false on the server itself.
        /// </summary>
        private static bool RouteToServer(string commandText)
        {
            // True here means the caller stops. There is no server to ask and nothing should run
            // locally.
            if (ZNet.instance == null) { Say("No world is loaded, so there is no server to ask."); return true; }
            // On a server, or a host that is also the server, the caller goes on to run the
            // command itself.
            if (ZNet.instance.IsServer()) return false;

            try
            {
                // The request is sent and its result is not awaited. An exception is reported, and
                // true is still returned, so the caller does not fall back to running the command
                // locally.
                ZNet.instance.RemoteCommand(commandText);
                Say("Asked the server to run '" + commandText + "'. The server checks its adminlist, " +
                    "and that half of the answer appears in the SERVER log.");
            }
            catch (Exception e) { Say("Could not reach the server to run '" + commandText + "': " + e.Message); }
            return true;
        }

        /// <summary>What Njord actually found, before a verdict.</summary>
        private static void ReportSiteSearch()
        {
            // Each check returns on failure, so only the first unmet condition is reported: a
            // headless machine, an unknown spawn, an unloaded spawn zone, and finally the outcome
            // of the search itself.
            if (!Core.NjordRole.CanMeasureGround)
            {
                Say("  This machine is headless: it has no colliders or heightmaps, so it cannot measure a site. Ask this from a player's game instead.");
                return;
            }

            if (!Core.NjordHarbourSite.TryGetSpawnPoint(out Vector3 spawn))
            {
                Say("  The world spawn is not known yet, so no site can be chosen.");
                return;
            }
            Say("  World spawn is " + spawn + ".");

            bool zoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(spawn);
            if (!zoneLoaded)
            {
                Say("  That zone is not loaded on THIS machine, so the shoreline cannot be measured from here. " +
                    "Travel to the world spawn and ask again - she is sited by whoever loads it, so arriving " +
                    "there is itself the trigger.");
                return;
            }
            Say("  That zone is loaded here, so siting should have been attempted.");

            // The search is run again here purely for the report. This method records nothing and
            // places nothing.
            Core.NjordHarbourSite.Site found = Core.NjordHarbourSite.FindNearSpawn();
            Say(found.Found
                ? "  The search DOES find a site: stand " + found.Stand + ", slipway " + found.Launch +
                  ". If she is still absent, the server refused the claim - see the server log."
                : "  The search finds NO acceptable site near spawn - no shoreline in the beach band with " +
                  "deep enough water off it. That is the beach filter, and njord.harbour.place is the answer.");
        }

        /// <summary>
        /// Formats with at most three decimals and a '.' separator whatever the locale; for
        /// example, 12.34567 becomes "12.346".
        /// </summary>
        private static string Coord(float f) => f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        private static bool TryCoord(string s, out float f) =>
            float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f);

        /// <summary>
        /// The server decides, so this always lets the command go on; it only warns when
        /// this machine does not think the user is an admin.
        /// </summary>
        private static bool IsAdmin()
        {
            // Any verdict other than NotAdmin passes silently. NotAdmin only adds the warning
            // below.
            if (Core.NjordRole.LocalAdminVerdict() != Core.NjordRole.AdminVerdict.NotAdmin) return true;
            Say("Njord: this machine does not think you are an admin, but the server decides, so the " +
                "command is being sent anyway. Run njord.whoami to see why it thinks that, and watch the " +
                "server log for what it makes of the request.");
            return true;
        }

        private static void Say(string text)
        {
            Log.LogInfo(text);
            // Console output is best effort: a missing console or a failing Print is ignored, and
            // the log line above is written regardless.
            try { global::Console.instance?.Print(text); } catch { }
        }

        // Setter for the static runtime orientation value, used by the njord.vfx.orientation
        // console command. Uses reflection because _spawnOrientation is a private static and
        // its enum type is nested inside NjordRunePiggyback.
        public static void NjordRunePiggyback_SetOrientation(string name)
        {
            try
            {
                var t = typeof(NjordRunePiggyback);
                // Enum.Parse is case-sensitive, so name must match the member spelling exactly,
                // for example "FlatInverted". A missing nested type, a bad name or a missing field
                // leaves the current orientation unchanged without any message.
                var enumType = t.GetNestedType("OrientationMode", BindingFlags.NonPublic | BindingFlags.Public);
                if (enumType == null) return;
                object mode = Enum.Parse(enumType, name);
                var field = t.GetField("_spawnOrientation", BindingFlags.NonPublic | BindingFlags.Static);
                // SetValue with a null target works because the field is static.
                if (field != null) field.SetValue(null, mode);
            }
            catch { }
        }

        /// <summary>
        /// Registers a console command. Tries at once; if that fails, looks for the
        /// Terminal instance via reflection, and otherwise waits for it in a coroutine.
        /// </summary>
        private void ConsoleCommand(string name, System.Action<string[]> action)
        {
            ConsoleCommand(name, "", action);
        }

        // Overload that retains a human-readable description so console help/auto-
        // complete works properly.
        private void ConsoleCommand(string name, string description, System.Action<string[]> action)
        {
            // Try immediately - Terminal might already exist.
            try
            {
                // Constructing the ConsoleCommand is the registration; no reference to it is kept.
                // The wrapper passes only the argument array on to the action.
                new Terminal.ConsoleCommand(name, description,
                    args => action(args.Args), false, false, false, false);
                if (Core.NjordConfig.Debug_Enable.Value)
                    Log.LogInfo(string.Format("Registered console command '{0}' (immediate).", name));
                return;
            }
            catch (Exception e)
            {
                if (Core.NjordConfig.Debug_Enable.Value)
                    Log.LogInfo(string.Format("Immediate registration of console command '{0}' failed, will wait for Terminal: {1}", name, e.Message));
            }

            // Detect Terminal via reflection when lazy init didn't happen.
            var terminalType = typeof(Terminal);
            object terminalInstance = null;
            // The field "instance" is tried first and the property of the same name second, so
            // either form of Terminal's static instance is found.
            var instField = terminalType.GetField("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            if (instField != null) terminalInstance = instField.GetValue(null);
            else
            {
                var instProp = terminalType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (instProp != null) terminalInstance = instProp.GetValue(null);
            }

            // If the instance is still null here, registration is handed to the coroutine. That is
            // the only path that returns before a command has been attempted.
            if (terminalInstance != null)
            {
                try
                {
                    new Terminal.ConsoleCommand(name, description,
                        args => action(args.Args), false, false, false, false);
                    if (Core.NjordConfig.Debug_Enable.Value)
                        Log.LogInfo(string.Format("Registered console command '{0}' after Terminal detected via reflection.", name));
                }
                catch (Exception e)
                {
                    Log.LogWarning(string.Format("Failed to register console command '{0}' after reflection detect: {1}", name, e.Message));
                }
                return;
            }

            StartCoroutine(WaitAndRegister(name, description, action));
        }

        private IEnumerator WaitAndRegister(string name, string description, System.Action<string[]> action)
        {
            // The limit is measured in Time.time, so ten seconds of game time. The loop checks
            // once per frame through the yield at the bottom.
            const float timeout = 10f;
            float start = Time.time;

            while (Time.time - start < timeout)
            {
                var terminalType = typeof(Terminal);
                var instField = terminalType.GetField("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                object terminalInstance = null;
                if (instField != null) terminalInstance = instField.GetValue(null);
                else
                {
                    var instProp = terminalType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (instProp != null) terminalInstance = instProp.GetValue(null);
                }

                if (terminalInstance != null)
                {
                    try
                    {
                        new Terminal.ConsoleCommand(name, description,
                            args => action(args.Args), false, false, false, false);
                        if (Core.NjordConfig.Debug_Enable.Value)
                            Log.LogInfo(string.Format("Registered console command '{0}' after Terminal became available.", name));
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning(string.Format("Failed to register console command '{0}' after wait: {1}", name, e.Message));
                    }
                    // Registration is attempted once after Terminal appears. A failure at that
                    // point is logged and not retried.
                    yield break;
                }

                yield return null;
            }

            // After the timeout, the command stays unregistered for the session.
            Log.LogWarning(string.Format("Timed out waiting for Terminal to register console command '{0}'.", name));
        }

    }

}
