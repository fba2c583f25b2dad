/*
 * Plugin entry point for a BepInEx mod. Awake stores the instance and logger, checks for two other
 * plugins by GUID, binds the config and its entries, seeds the Knarr vocabulary, creates Harmony
 * and applies patches, starts the HUD manager and registers console commands, in that order.
 * Update creates the HUD once a network session exists, flips HUD visibility on F7 and advances
 * the per-frame subsystems, and OnGUI draws the HUD and the two shop panels. The find, remove,
 * forget and revoke commands ask RouteToServer whether to run locally on a server or forward with
 * RemoteCommand from a client. Every command message goes through Say to both the log and the
 * in-game console.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Njord.Core;
using Njord.HUD;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Njord
{
    /// <summary>
    /// The GUID here is the same string given to the Harmony instance in Awake, and the version
    /// string matches ModVersion below.
    /// </summary>
    [BepInPlugin("weldevex.njord", "Njord", "2.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        // The version the mod reports, and the lowest version it syncs with.
        public const string ModVersion = "2.1.0";
        public const string SyncFloor = "2.1.0";

        /// <summary>
        /// Set in Awake and not before, so nothing may use these static fields until Awake has run.
        /// Say in particular writes through Log.
        /// </summary>
        internal static Plugin Instance;
        internal static Harmony Harmony;
        internal static ManualLogSource Log;
        // Backing config entries (existing Position X/Y)
        public static ConfigEntry<float> HudPositionX;
        public static ConfigEntry<float> HudPositionY;

        // User toggle, persisted
        public static ConfigEntry<bool> HudEnabledByUser;

        // Saved positions of the Shipwright and Knarr shop windows; a value below 0 centres the window.
        public static ConfigEntry<float> ShipwrightWindowX;
        public static ConfigEntry<float> ShipwrightWindowY;
        public static ConfigEntry<float> KnarrShopWindowX;
        public static ConfigEntry<float> KnarrShopWindowY;

        // The key that marks a tame to go aboard or ashore with the player.
        public static ConfigEntry<KeyboardShortcut> TameBoardKey;

        /// <summary>
        /// A one-shot latch: CreateHud runs on the first frame where ZNet.instance exists and never
        /// again for this plugin's life. The latch is never reset, so leaving a world and joining
        /// another does not create the HUD a second time.
        /// </summary>
        private bool _hudCreated;
        //  DETECTION STATE
        /// <summary>
        /// True if OdinShip or OdinShipPlus is installed.
        /// </summary>
        public static bool OdinShipDetected { get; private set; } = false;

        /// <summary>
        /// True if specifically OdinShipPlus is installed (not plain OdinShip).
        /// </summary>
        public static bool OdinShipPlusDetected { get; private set; } = false;

        /// <summary>
        /// Order matters here. Instance and Log are set first because every later step logs.
        /// NjordConfig.Bind must come before Knarr_Name and Debug_Enable are read. The HUD entries
        /// are bound before NjordHudManager.Initialize, and Harmony is created before ApplyPatches.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = base.Logger;
            NjordDebug.Startup();
            Log.LogInfo("The sea stirs. The runes awaken.");
            //  DETECT OdinShip / OdinShipPlus
            OdinShipDetected = PluginLookup.IsLoaded("example.OdinShip");
            OdinShipPlusDetected = PluginLookup.IsLoaded("example.OdinShipPlus");
            // The log line appends "Plus" only when the second GUID was found.
            if (OdinShipDetected || OdinShipPlusDetected)
                Log.LogInfo($"Njord smiles upon the shipwrights: OdinShip{(OdinShipPlusDetected ? "Plus" : "")} detected! Taking the helm.");
            else
                Log.LogInfo("Njord watches the waves: OdinShip not detected. We sail on.");
            //  CONFIG + PATCHES
            NjordConfig.Bind();

            // Seed the game vocabulary now, for the very first name this player
            // reads. See NjordKnarr.AddWords.
            try { if (Localization.instance != null) NjordKnarr.AddWords(Localization.instance); }
            catch { }

            // Re-seeds the vocabulary whenever the Knarr name setting changes, so a renamed Knarr
            // is read with the new words without a restart. Any exception is swallowed so that a
            // failure inside AddWords cannot break the setting change itself. The handler is never
            // unsubscribed.
            NjordConfig.Knarr_Name.SourceConfig.SettingChanged += (_, __) =>
            {
                try { if (Localization.instance != null) NjordKnarr.AddWords(Localization.instance); }
                catch { }
            };
            // The defaults 40 and 200 are screen offsets for the HUD. These entries live in this
            // plugin's own Config file, separate from the entries bound by NjordConfig.Bind.
            HudPositionX = Config.Bind("HUD", "HudPositionX", 40f, "Njord HUD X position.");
            HudPositionY = Config.Bind("HUD", "HudPositionY", 200f, "Njord HUD Y position.");
            // User enabled toggle (defaults true)
            HudEnabledByUser = Config.Bind("HUD", "HudEnabled", true, "If false, Njord HUD is hidden (F7 toggles).");
            // A default of -1 falls under the below-0 rule, so both shop windows open centred
            // until a position is saved.
            ShipwrightWindowX = Config.Bind("HUD", "ShipwrightWindowX", -1f, "Shipwright window X position (below 0 centres it).");
            ShipwrightWindowY = Config.Bind("HUD", "ShipwrightWindowY", -1f, "Shipwright window Y position (below 0 centres it).");
            KnarrShopWindowX = Config.Bind("HUD", "KnarrShopWindowX", -1f, "Knarr shop window X position (below 0 centres it).");
            KnarrShopWindowY = Config.Bind("HUD", "KnarrShopWindowY", -1f, "Knarr shop window Y position (below 0 centres it).");
            // KeyboardShortcut(KeyCode.U) has no modifier keys, so a bare U press matches the
            // default.
            TameBoardKey = Config.Bind("HUD", "TameBoardKey", new KeyboardShortcut(KeyCode.U), "Marks the tame you look at to go aboard or ashore with you; press it again to clear the mark.");
            Harmony = new Harmony("weldevex.njord");
            NjordPatchCaller.ApplyPatches();
            NjordHudManager.Initialize();
            // Register console commands (immediately or after Terminal becomes available)
            RegisterConsoleCommands();

            // This message says commands are registered even when some registrations were deferred
            // to the WaitAndRegister coroutine and have not completed yet.
            if (NjordConfig.Debug_Enable.Value)
            {
                Log.LogInfo("Njord console commands registered (including njord.dumpvfx).");
                try
                {
                    // This reports the assembly version, which is read separately from the
                    // ModVersion constant and need not equal it.
                    var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    Log.LogInfo($"Njord DLL version: {v}");
                }
                catch { }

            }
            Log.LogInfo("Njord, god of the sea, obeys your command.");
        }

        /// <summary>
        /// Runs every frame. HUD creation waits for ZNet.instance because the HUD is only built
        /// once a network session exists. The tick calls run in a fixed order each frame, and the
        /// last three receive the frame's scaled delta time.
        /// </summary>
        private void Update()
        {
            if (!_hudCreated && ZNet.instance != null)
            {
                _hudCreated = true;
                NjordHudManager.CreateHud();
            }
            if (Input.GetKeyDown(KeyCode.F7))
            {
                // Writing Value raises the entry's change event and persists the flip through the
                // config file. The hide itself happens wherever HudEnabledByUser is read, not
                // here.
                HudEnabledByUser.Value = !HudEnabledByUser.Value;
            }
            NjordShipwrightPanel.Tick();
            NjordKnarrShopPanel.Tick();
            NjordCapsize.Tick(Time.deltaTime);
            NjordBoatUpkeep.Tick(Time.deltaTime);
            NjordTames.Tick(Time.deltaTime);
        }
        /// <summary>
        /// Immediate-mode GUI paints in call order, so a later call draws over an earlier one. The
        /// Knarr shop panel lands on top of the shipwright panel, which in turn lands on top of the
        /// HUD and the release indicator.
        /// </summary>
        private void OnGUI()
        {
            NjordHudManager.OnGUI();
            NjordReleaseIndicator.Draw();
            NjordShipwrightPanel.OnGUI();
            NjordKnarrShopPanel.OnGUI();
        }
        private void RegisterConsoleCommands()
        {
            // The inner try isolates the on-screen message, so a failure in MessageHud is not
            // reported as a failed dump. The dump itself only goes to the log.
            ConsoleCommand("njord.dumpvfx", "Dump Njord VFX emitter state to the log.", args =>
            {
                try
                {
                    NjordRunePiggyback.DumpEmitters();
                    Say("Njord: dumped VFX emitter state to the log.");
                    try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Njord: VFX dump written to log.", 0, null, false, true); } catch { }
                }
                catch (Exception ex)
                {
                    Say("njord.dumpvfx failed: " + ex.Message);
                }
            });

            // Allow runtime change of spawn orientation: flat | flatinv | upright | camera
            ConsoleCommand("njord.vfx.orientation", "njord.vfx.orientation <flat|flatinv|upright|camera> - set rune spawn orientation.", args =>
            {
                try
                {
                    // Unlike the harbour commands, this handler reads the raw argument array,
                    // where args[0] is the command name. The first user parameter is therefore
                    // args[1].
                    if (args.Length < 2)
                    {
                        Say("Usage: njord.vfx.orientation <flat|flatinv|upright|camera>");
                        return;
                    }
                    // Lower-casing with the invariant culture lets "FLAT" or "Camera" match the
                    // same case under any locale.
                    var choice = args[1].ToLowerInvariant();
                    switch (choice)
                    {
                        case "flat":
                            // Each choice maps to an enum member name that is parsed by
                            // reflection. The helper swallows its own errors, so the success
                            // message below follows whether or not the field actually changed.
                            NjordRunePiggyback_SetOrientation("Flat"); break;
                        case "flatinv":
                            NjordRunePiggyback_SetOrientation("FlatInverted"); break;
                        case "upright":
                            NjordRunePiggyback_SetOrientation("Upright"); break;
                        case "camera":
                            NjordRunePiggyback_SetOrientation("CameraFacing"); break;
                        default:
                            Say("Unknown orientation. Valid: flat, flatinv, upright, camera");
                            return;
                    }
                    Say("Njord: set VFX spawn orientation -> " + choice);
                }
                catch (Exception ex)
                {
                    Say("njord.vfx.orientation failed: " + ex.Message);
                }
            });

            // Small sanity-test: spawn some runes behind the player
            ConsoleCommand("njord.testtrail", "Spawn a short test trail of runes behind you.", args =>
            {
                try
                {
                    // With no local player (for example on a headless machine) the command reports
                    // this and stops before touching the spawner.
                    var p = Player.m_localPlayer;
                    if (p == null) { Say("njord.testtrail: there is no local player, so there is nothing to trail behind."); return; }
                    var pt = p.transform;

                    // Use runtime color
                    var runtimeColor = NjordRuntimeConfig.Instance.VFX_Color;

                    // Spawn a strip of 8 runes trailing behind the player.
                    // Rune spacing
                    float runeSpacingMeters = 0.6f;
                    // The first rune sits 1 m behind the player and 0.5 m above the feet. Each
                    // rune i is placed 1 + 0.6·i m behind, so the eighth (i = 7) lands 5.2 m back.
                    var firstRunePos = pt.position - pt.forward * 1.0f + Vector3.up * 0.5f;
                    for (int i = 0; i < 8; i++)
                    {
                        NjordRunePiggyback.SpawnAtWorldPosition(firstRunePos - pt.forward * (i * runeSpacingMeters), runtimeColor);
                    }
                    Say("njord.testtrail: spawned a test trail behind you.");
                }
                catch (Exception ex)
                {
                    Say("njord.testtrail failed: " + ex.Message);
                }
            });

            // The harbour commands are registered through the same ConsoleCommand helper, so they
            // share its fallback path when Terminal is not ready.
            RegisterHarbourCommands();

            // Only this one command is named in the log line, although several commands were
            // registered above.
            if (NjordConfig.Debug_Enable.Value)
                Log.LogInfo("Registered console command 'njord.dumpvfx'.");
        }

        //  HARBOURMASTER CONSOLE COMMANDS

        /// <summary>
        /// The Harbourmaster's console commands: place, placeat, find, remove
        /// and forget, plus whoami and the first-hull revoke. Commands that
        /// change the world are forwarded to the server when this machine is
        /// a client.
        /// </summary>
        private void RegisterHarbourCommands()
        {
            // This command is never forwarded to a server. It runs on the machine that typed it,
            // which must be able to measure ground.
            ConsoleCommand("njord.harbour.place",
                "Post the Harbourmaster where you are standing. Admin only, run from your own game.",
                args =>
                {
                    var p = Player.m_localPlayer;
                    if (p == null)
                    {
                        Say("njord.harbour.place: you are not in a world, so there is nowhere to put her.");
                        return;
                    }
                    // IsAdmin never returns false, so in practice only the player check and
                    // CanSiteHere can stop placement here. IsAdmin only adds advice when the local
                    // verdict is NotAdmin.
                    if (!CanSiteHere() || !IsAdmin()) return;

                    // The player's display name is passed as the placer label, the PlacedBy that
                    // find prints.
                    NjordHarbour.PlaceAt(p.transform.position, p.GetPlayerName());
                    Say($"Posting the Harbourmaster at {p.transform.position}.");
                });

            ConsoleCommand("njord.harbour.placeat",
                "njord.harbour.placeat <x> <y> <z> - post the Harbourmaster at world coordinates. Admin only.",
                args =>
                {
                    // Params drops the command name, so a[0..2] are x, y and z. TryCoord uses the
                    // invariant culture, so "1.5" parses on every locale while "1,5" does not.
                    var a = Params(args);
                    if (a.Length < 3
                        || !TryCoord(a[0], out float x) || !TryCoord(a[1], out float y) || !TryCoord(a[2], out float z))
                    { Say("Usage: njord.harbour.placeat <x> <y> <z>"); return; }

                    var p = new Vector3(x, y, z);
                    // Coordinates are parsed first, so a malformed call gets the usage line before
                    // any siting or admin message.
                    if (!CanSiteHere() || !IsAdmin()) return;

                    // Refuse rather than guess: an unloaded zone cannot be measured.
                    if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(p))
                    {
                        Say($"njord.harbour.placeat: the zone at {p} is not loaded here, so her ground " +
                            $"cannot be measured. Stand near the spot and use njord.harbour.place.");
                        return;
                    }
                    // A coordinate placement records "admin" as the placer rather than a player
                    // name.
                    NjordHarbour.PlaceAt(p, "admin");
                    Say($"Posting the Harbourmaster at {p}.");
                });

            ConsoleCommand("njord.harbour.find",
                "Report where Harbourmasters are posted.",
                args =>
                {
                    // The site search is always reported from this machine first. On a client the
                    // command is then forwarded, and the listing below only runs on the server or
                    // when no forwarding happened.
                    ReportSiteSearch();
                    if (RouteToServer("njord.harbour.find")) return;

                    // With no world loaded, RouteToServer has already returned true, so this check
                    // is only reached on the machine that owns the record.
                    if (!NjordHarbour.IsPlaced) { Say("No harbour is recorded in this world."); return; }

                    var me = Player.m_localPlayer;
                    var all = NjordHarbour.AllHarbours;

                    // The common case: one Harbourmaster.
                    if (all.Count <= 1)
                    {
                        // With zero or one record this uses the single Stand and Launch rather
                        // than the list. The distance is formatted with "0", so 123.6 m prints as
                        // "124m", and it is omitted when there is no local player.
                        string away = me != null
                            ? $" ({Vector3.Distance(me.transform.position, NjordHarbour.Stand):0}m away)"
                            : "";
                        Say($"Harbour at {NjordHarbour.Stand}, slipway at {NjordHarbour.Launch}{away}.");
                        return;
                    }

                    // More than one: list them all.
                    Say($"Found {all.Count} Harbourmaster(s) recorded in this world:");
                    // Entries are shown numbered from 1, in AllHarbours order.
                    for (int i = 0; i < all.Count; i++)
                    {
                        var r = all[i];
                        string away = me != null
                            ? $" ({Vector3.Distance(me.transform.position, r.Stand):0}m away)"
                            : "";
                        Say($"  [{i + 1}] Harbour at {r.Stand}, slipway at {r.Launch}{away} (placed by {r.PlacedBy}).");
                    }
                });

            // Unlike forget, removal happens locally before routing: a client destroys any
            // Harbourmaster loaded near it, then forwards a forget so that the server's record is
            // cleared too.
            ConsoleCommand("njord.harbour.remove",
                "Destroy the Harbourmaster near you and forget the site. Pass 'all' to dismiss all. Admin only.",
                args =>
                {
                    if (!IsAdmin()) return;
                    var me = Player.m_localPlayer;
                    var a = Params(args);
                    // Only the first parameter is checked, case-insensitively, and anything after
                    // "all" is ignored.
                    bool every = a.Length > 0 && a[0].Equals("all", StringComparison.OrdinalIgnoreCase);

                    // "all" measures nothing, so a machine with no player may still
                    // use it; the nearby form needs a player to measure from.
                    if (!every && me == null)
                    {
                        Say("This machine has no player to measure from: use 'njord.harbour.remove all' to dismiss " +
                            "every Harbourmaster, or run it from a player's game, standing near the one to dismiss.");
                        return;
                    }

                    // Measured from the player; "all" passes no point.
                    Vector3? near = every ? (Vector3?)null : me.transform.position;

                    // The 30 m radius here matches the forget command's default, and the forwarded
                    // forget below carries no radius, so both sides measure the same circle.
                    int dismissed = every
                        ? NjordHarbour.RemoveExisting()
                        : NjordHarbour.RemoveExisting(near, 30f);

                    Say(dismissed > 0
                        ? $"Dismissed {dismissed} Harbourmaster(s)."
                        : every ? "No Harbourmaster is loaded here to dismiss."
                                : "No Harbourmaster is near you to dismiss (must be in loaded zone).");

                    // The world's record is the server's, so forward the forget
                    // with the coordinates it should match against.
                    if (RouteToServer(every ? "njord.harbour.forget all"
                                            : string.Format(CultureInfo.InvariantCulture,
                                                "njord.harbour.forget {0} {1} {2}", near.Value.x, near.Value.y, near.Value.z)))
                        return;

                    // Reached only when RouteToServer returned false, that is, on the server
                    // itself.
                    if (every)
                    {
                        NjordHarbour.Forget();
                        Say("All harbour sites forgotten.");
                        return;
                    }

                    // Clear the recorded site so 'find' no longer reports her and a
                    // zone reload cannot bring her back.
                    NjordHarbour.ForgetNear(near.Value, 30f);
                    // Unlike the forget command, this reply does not count how many records
                    // ForgetNear cleared.
                    Say("The nearby harbour site is forgotten.");
                });

            // Grammar by argument count: "all" must be the only argument; one number means metres
            // around the local player; three numbers are a point with a 30 m radius; a fourth
            // number sets the radius. For example, "forget 10 20 30 5000" clamps to 1000 m, and
            // "forget 0.2" clamps to 1 m.
            ConsoleCommand("njord.harbour.forget",
                "Forget recorded harbour sites without destroying her. 'forget <metres>': the sites within that " +
                "many metres of you (1 to 1000). 'forget <x> <y> <z> [metres]': those near a point (30 m unless " +
                "given). 'forget all': every site. A bare 'forget' does nothing. Admin only.",
                args =>
                {
                    var a = Params(args);
                    var inv = CultureInfo.InvariantCulture;

                    // "all" counts only as a lone argument, so "all 5" falls through to the usage
                    // message.
                    bool every = a.Length == 1 && a[0].Equals("all", StringComparison.OrdinalIgnoreCase);
                    Vector3 at = Vector3.zero;
                    float radius = 30f;

                    if (!every)
                    {
                        // A lone numeric argument is read as a radius, not a coordinate. A lone
                        // non-numeric word other than "all" reaches the usage branch.
                        if (a.Length == 1 && TryCoord(a[0], out float metres))
                        {
                            var me = Player.m_localPlayer;
                            if (me == null)
                            { Say("This machine has no player to measure from: give a point, 'njord.harbour.forget <x> <y> <z> [metres]', or 'all'."); return; }
                            at = me.transform.position;
                            radius = metres;
                        }
                        else if ((a.Length == 3 || a.Length == 4)
                            && TryCoord(a[0], out float x) && TryCoord(a[1], out float y) && TryCoord(a[2], out float z))
                        {
                            at = new Vector3(x, y, z);
                            // A fourth argument that does not parse aborts with usage rather than
                            // falling back to 30 m.
                            if (a.Length == 4 && !TryCoord(a[3], out radius))
                            { Say("Say what to forget: 'njord.harbour.forget <metres>' (sites within that many metres " +
                                  "of you), 'njord.harbour.forget <x> <y> <z> [metres]', or 'njord.harbour.forget all'. " +
                                  "A bare command forgets nothing."); return; }
                        }
                        else
                        { Say("Say what to forget: 'njord.harbour.forget <metres>' (sites within that many metres of you), " +
                              "'njord.harbour.forget <x> <y> <z> [metres]', or 'njord.harbour.forget all'. A bare command " +
                              "forgets nothing."); return; }

                        // NaN and infinity would slip through the clamp, so refuse them first.
                        if (float.IsNaN(radius) || float.IsInfinity(radius))
                        { Say("Say what to forget: 'njord.harbour.forget <metres>' (sites within that many metres " +
                              "of you), 'njord.harbour.forget <x> <y> <z> [metres]', or 'njord.harbour.forget all'. " +
                              "A bare command forgets nothing."); return; }

                        // The clamp keeps the radius within the range the help text promises, for
                        // example 0 becomes 1 and 2500 becomes 1000.
                        radius = Mathf.Clamp(radius, 1f, 1000f);
                    }

                    // Route BEFORE the admin gate, and forward the resolved
                    // coordinates rather than a descriptor; the server decides.
                    if (RouteToServer(every ? "njord.harbour.forget all"
                                            : string.Format(inv, "njord.harbour.forget {0} {1} {2} {3}",
                                                at.x, at.y, at.z, radius)))
                        return;

                    // Because routing happens first, a client never reaches this line: the admin
                    // advice prints only on the machine that runs the forget.
                    if (!IsAdmin()) return;

                    if (every)
                    {
                        NjordHarbour.Forget();
                        Say("All harbour sites forgotten.");
                        return;
                    }

                    // Report how many sites were actually forgotten.
                    int before = NjordHarbour.AllHarbours.Count;
                    NjordHarbour.ForgetNear(at, radius);
                    // The count of forgotten sites is the drop in AllHarbours across ForgetNear,
                    // for example 3 before and 1 after gives 2.
                    int forgotten = before - NjordHarbour.AllHarbours.Count;

                    Say(forgotten > 0
                        ? $"{forgotten} harbour site(s) within {radius:0} m of ({at.x:0}, {at.y:0}, {at.z:0}) forgotten."
                        : $"No harbour site is within {radius:0} m of ({at.x:0}, {at.y:0}, {at.z:0}).");
                });

            // The description arrives as one string. Splitting on '\n' and trimming trailing
            // whitespace, such as a stray '\r', prints each part as its own console line.
            ConsoleCommand("njord.whoami",
                "Print what Njord thinks your identity and admin status are, and why.",
                args =>
                {
                    Say("Njord identity on this machine:");
                    foreach (var line in NjordRole.DescribeLocalAdmin().Split('\n'))
                        Say(line.TrimEnd());
                });

            // Wipe a player's first-hull record so the next hull they finish
            // counts as their first again.
            ConsoleCommand("njord.firstboat.revoke",
                "njord.firstboat.revoke <playerID> - let a player claim a first hull again. Admin only.",
                args =>
                {
                    var a = Params(args);
                    // NumberStyles.Integer accepts a leading sign and surrounding whitespace but
                    // no decimal point or thousands separator, so "12.0" is rejected.
                    if (a.Length < 1 || !long.TryParse(a[0],
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out long pid))
                    { Say("Usage: njord.firstboat.revoke <playerID>  (the s_playerID from altetec_sailors.json)"); return; }

                    // The parsed id is forwarded rather than the raw text, so the server receives
                    // a normalised number.
                    if (RouteToServer($"njord.firstboat.revoke {pid}")) return;
                    if (!IsAdmin()) return;

                    // The reply depends only on whether Revoke reported an existing claim.
                    Say(NjordFirstBoat.Revoke(pid)
                        ? $"Player {pid} may claim a first hull again."
                        : $"Player {pid} has no claim on record.");
                });
        }

        // -- shared console helpers -----------------------------------------

        /// <summary>Command arguments with the command name itself removed.</summary>
        private static string[] Params(string[] args)
        {
            // A null array, or one holding only the command name, gives an empty array, so callers
            // can test Length alone. For example, ["njord.harbour.placeat","1","2","3"] becomes
            // ["1","2","3"].
            if (args == null || args.Length <= 1) return Array.Empty<string>();
            var rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            return rest;
        }

        /// <summary>
        /// Siting needs ground to measure, which a headless server does not
        /// have: say so instead of attempting it.
        /// </summary>
        private static bool CanSiteHere()
        {
            // When this returns false, the refusal message has already been printed, so callers
            // simply return.
            if (NjordRole.CanMeasureGround) return true;

            Say("This is a headless server: it has no ground to measure, so it cannot place her. " +
                "Run this from your own game, standing where you want her.");
            return false;
        }

        /// <summary>
        /// Forwards a console command to the server this machine is joined to.
        /// Returns true when it did (or when no world is loaded), so the local
        /// half of a command stands down; returns false on the server itself.
        /// </summary>
        private static bool RouteToServer(string commandText)
        {
            // Returning true with no world makes the caller stop, since there is neither a server
            // to ask nor a local record to change.
            if (ZNet.instance == null) { Say("No world is loaded, so there is no server to ask."); return true; }
            // On the server the caller's local half runs, which is where the world's record is
            // changed.
            if (ZNet.instance.IsServer()) return false;

            try
            {
                // Only the command text is forwarded; any decision about permission is left to the
                // server's own handling.
                ZNet.instance.RemoteCommand(commandText);
                Say($"Asked the server to run '{commandText}'. The server checks its adminlist, and that " +
                    "half of the answer appears in the SERVER log.");
            }
            catch (Exception e)
            {
                Say($"Could not reach the server to run '{commandText}': {e.Message}");
            }
            // True is returned even when the call threw, so a client whose request failed still
            // does not fall through to the local half.
            return true;
        }

        /// <summary>
        /// Explains whether this machine can search for a harbour site near the
        /// world spawn, and what that search finds.
        /// </summary>
        private static void ReportSiteSearch()
        {
            // Each line is indented by two spaces so it reads as a sub-report under the find
            // command's output.
            if (!NjordRole.CanMeasureGround)
            {
                Say("  This machine is headless: it has no colliders or heightmaps, so it cannot " +
                    "measure a site. Ask this from a player's game instead.");
                return;
            }

            // Without a known spawn point no zone can be checked, so the search stops here.
            if (!NjordHarbourSite.TryGetSpawnPoint(out var spawn))
            { Say("  The world spawn is not known yet, so no site can be chosen."); return; }

            Say($"  World spawn is {spawn}.");
            // An unloaded spawn zone cannot be measured, so the search is only run when that zone
            // is loaded on this machine.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(spawn))
            {
                Say("  That zone is not loaded on THIS machine, so the shoreline cannot be measured from here. " +
                    "Travel to the world spawn and ask again - she is sited by whoever loads it, so arriving " +
                    "there is itself the trigger.");
                return;
            }

            Say("  That zone is loaded here, so siting should have been attempted.");
            // The search is run again here purely to report on it; its result is not stored or
            // claimed.
            var site = NjordHarbourSite.FindNearSpawn();
            Say(site.Found
                ? $"  The search DOES find a site: stand {site.Stand}, slipway {site.Launch}. " +
                  "If she is still absent, the server refused the claim - see the server log."
                : "  The search finds NO acceptable site near spawn - no shoreline in the beach band " +
                  "with deep enough water off it. That is the beach filter, and njord.harbour.place " +
                  "is the answer.");
        }

        private static string Coord(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// NumberStyles.Float allows a sign, a decimal point and an exponent. The invariant culture
        /// also accepts "NaN" and "Infinity", which is why the forget command screens those out
        /// itself.
        /// </summary>
        private static bool TryCoord(string s, out float f) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        /// <summary>
        /// Describes the standing the command ran with, and always lets it
        /// through: the server decides. The local answer is advice, shown so
        /// a refused command has a visible reason instead of failing in silence.
        /// </summary>
        private static bool IsAdmin()
        {
            // Every path through this method returns true, so a caller's !IsAdmin() never stops a
            // command. Only the NotAdmin verdict prints advice.
            var verdict = NjordRole.LocalAdminVerdict();
            if (verdict != NjordRole.AdminVerdict.NotAdmin) return true;

            Say("Njord: this machine does not think you are an admin, but the server decides, " +
                "so the command is being sent anyway. Run njord.whoami to see why it thinks that, " +
                "and watch the server log for what it makes of the request.");
            return true;
        }

        /// <summary>
        /// Writes to the log first. The console print is guarded, so a missing or failing Console
        /// does not stop the log entry or the command.
        /// </summary>
        private static void Say(string text)
        {
            Log.LogInfo(text);
            try { Console.instance?.Print(text); } catch { }
        }

        // Sets the piggyback spawner's private orientation field via reflection
        public static void NjordRunePiggyback_SetOrientation(string name)
        {
            // This looks up the nested type OrientationMode and the static non-public field
            // _spawnOrientation. Enum.Parse here is case-sensitive, so the name must match a
            // member exactly. A missing type or field returns quietly, and a bad name throws into
            // the empty catch, so either way nothing changes.
            try
            {
                var t = typeof(NjordRunePiggyback);
                var enumT = t.GetNestedType("OrientationMode", BindingFlags.Public | BindingFlags.NonPublic);
                if (enumT == null) return;
                var mode = Enum.Parse(enumT, name);
                var field = t.GetField("_spawnOrientation", BindingFlags.Static | BindingFlags.NonPublic);
                if (field != null) field.SetValue(null, mode);
            }
            catch { }
        }

        /// <summary>
        /// Registers a command with an empty description.
        /// </summary>
        private void ConsoleCommand(string name, Action<string[]> action)
        {
            ConsoleCommand(name, "", action);
        }

        /// <summary>
        /// Registration falls back in three steps: construct the command now; if that throws, look
        /// up Terminal's instance by reflection and try once more; if no instance is found, poll
        /// from a coroutine. The constructed object is never stored, so registration rests on the
        /// constructor's own side effects.
        /// </summary>
        private void ConsoleCommand(string name, string description, Action<string[]> action)
        {
            // Attempt to register immediately (may throw if Terminal isn't initialized yet)
            try
            {
                new Terminal.ConsoleCommand(name, description, args =>
                {
                    // The handler passes the full Args array, including the command name at index
                    // 0. That is why handlers either skip args[0] or call Params.
                    action.Invoke(args.Args);
                });
                if (NjordConfig.Debug_Enable.Value) Log.LogInfo($"Registered console command '{name}' (immediate).");
                return;
            }
            catch (Exception ex)
            {
                if (NjordConfig.Debug_Enable.Value)
                    Log.LogInfo($"Immediate registration of console command '{name}' failed, will wait for Terminal: {ex.Message}");
            }

            // If immediate registration failed, check for a Terminal instance via reflection and try to register once it's available.
            var tType = typeof(Terminal);
            object termInstance = null;
            // The instance is looked up as a field first and as a property only if no field
            // exists, covering either member shape.
            var instField = tType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (instField != null) termInstance = instField.GetValue(null);
            else
            {
                var instProp = tType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (instProp != null) termInstance = instProp.GetValue(null);
            }

            // If an instance exists but the second attempt throws, the method logs a warning and
            // gives up without starting the coroutine.
            if (termInstance != null)
            {
                try
                {
                    new Terminal.ConsoleCommand(name, description, args =>
                    {
                        action.Invoke(args.Args);
                    });
                    if (NjordConfig.Debug_Enable.Value) Log.LogInfo($"Registered console command '{name}' after Terminal detected via reflection.");
                    return;
                }
                catch (Exception ex)
                {
                    Log.LogWarning($"Failed to register console command '{name}' after reflection detect: {ex.Message}");
                }
                return;
            }

            // As a last resort, wait for Terminal to exist (coroutine)
            StartCoroutine(WaitAndRegister(name, description, action));
        }

        /// <summary>
        /// Polls once per frame, via yield return null, for up to 10 seconds of scaled game time
        /// since the coroutine started.
        /// </summary>
        private IEnumerator WaitAndRegister(string name, string description, Action<string[]> action)
        {
            var timeout = 10f;
            var start = UnityEngine.Time.time;
            while (UnityEngine.Time.time - start < timeout)
            {
                // Look for Terminal.instance via reflection
                var tType = typeof(Terminal);
                var instField = tType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object termInstance = null;
                if (instField != null) termInstance = instField.GetValue(null);
                else
                {
                    var instProp = tType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (instProp != null) termInstance = instProp.GetValue(null);
                }

                if (termInstance != null)
                {
                    try
                    {
                        new Terminal.ConsoleCommand(name, description, args =>
                        {
                            action.Invoke(args.Args);
                        });
                        if (NjordConfig.Debug_Enable.Value) Log.LogInfo($"Registered console command '{name}' after Terminal became available.");
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning($"Failed to register console command '{name}' after wait: {ex.Message}");
                    }
                    // The coroutine ends after a single attempt once an instance appears, whether
                    // or not registration succeeded.
                    yield break;
                }
                yield return null;
            }

            // Only reached when no instance appeared within the timeout, so the command stays
            // unregistered for this session.
            Log.LogWarning($"Timed out waiting for Terminal to register console command '{name}'.");
        }
    }
}
