using UnityEngine;
using BepInEx;

namespace Njord.Core
{
    public static class NjordSync
    {
        private const string RPC_CONFIG = "Njord_Config";
        private const string RPC_CONFIG_UPDATE = "Njord_ConfigUpdate";

        private static bool _initialized;

        public static NjordRuntimeConfig RuntimeConfig { get; private set; }

        public static void Initialize()
        {
            // A second call is ignored, so handlers are registered only once. A call made before
            // ZNet exists returns without setting the flag, so it can be retried later.
            if (_initialized)
                return;

            if (ZNet.instance == null)
                return;

            // Load local config into runtime settings
            RuntimeConfig = NjordRuntimeConfig.FromConfig();

            // Handlers are registered before the first broadcast so that the server's own
            // broadcast is received too.
            RegisterRpcs();

            // If we are the server right now, broadcast to clients
            if (ZNet.instance.IsServer())
            {
                BroadcastConfig();
            }

            _initialized = true;

            NjordDebug.Info(
                "[Sync] RuntimeConfig loaded at init: " +
                $"BaseForward={RuntimeConfig.BaseForwardForce}, " +
                $"Accel={RuntimeConfig.AccelerationMultiplier}, " +
                $"Full={RuntimeConfig.FullSailForce}");
        }


        // ===========================
        //  RELOAD LOGIC
        // ===========================

        public static void ReloadRuntimeConfig()
        {
            // On a client this replaces the server's settings with the local file until the server
            // broadcasts again.
            RuntimeConfig = NjordRuntimeConfig.FromConfig();

            // If we are the server, broadcast to clients
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                BroadcastConfig();
            }

            NjordDebug.Info("[Sync] RuntimeConfig reloaded (client or server).");
        }


        // ===========================
        //  REGISTER NET COMMANDS
        // ===========================

        private static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null)
                return;

            ZRoutedRpc.instance.Register<ZPackage>(
                RPC_CONFIG,
                RPC_ReceiveConfig
            );

            ZRoutedRpc.instance.Register<ZPackage>(
                RPC_CONFIG_UPDATE,
                RPC_ReceiveConfigUpdate
            );
        }


        // ===========================
        //  SEND CONFIG TO ALL CLIENTS
        // ===========================

        private static void BroadcastConfig()
        {
            if (ZRoutedRpc.instance == null)
                return;

            // Build a package
            var pkg = new ZPackage();
            RuntimeConfig.WriteToPackage(pkg);

            // Send to every peer
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody,
                RPC_CONFIG,
                pkg
            );

            NjordDebug.Info("[Sync] Broadcasted runtime config to all clients.");
        }


        // ===========================
        //  CLIENT RECEIVES CONFIG
        // ===========================

        private static void RPC_ReceiveConfig(long sender, ZPackage pkg)
        {
            // Only the server's own UID is accepted, so a peer cannot push settings to other
            // clients by sending this RPC directly.
            if (!IsFromServer(sender))
                return;

            // Settings are read into a fresh instance and then swapped in, so readers never see a
            // partly filled config.
            var cfg = new NjordRuntimeConfig();
            cfg.ReadFromPackage(pkg);

            RuntimeConfig = cfg;
            NjordDebug.Info("[Sync] Received runtime config from server.");
        }

        private static bool IsFromServer(long sender)
        {
            if (ZNet.instance == null)
                return false;

            // On the hosting server a routed broadcast also reaches itself, and the sender is then
            // the local UID.
            if (ZNet.instance.IsServer())
                return sender == ZNet.GetUID();

            var serverPeer = ZNet.instance.GetServerPeer();
            return serverPeer != null && sender == serverPeer.m_uid;
        }

        // ===========================
        //  CLIENT ASKS SERVER TO CHANGE CONFIG
        // ===========================

        public static void Client_RequestConfigUpdate()
        {
            if (ZRoutedRpc.instance == null)
                return;

            var pkg = new ZPackage();
            // The request carries the whole local RuntimeConfig, so callers must edit
            // RuntimeConfig before calling this. It throws if Initialize has not yet set
            // RuntimeConfig.
            RuntimeConfig.WriteToPackage(pkg);

            // Client sends the request to the server
            ZRoutedRpc.instance.InvokeRoutedRPC(
                RPC_CONFIG_UPDATE,
                pkg
            );

            NjordDebug.Info("[Sync] Client requested config update.");
        }


        // ===========================
        //  SERVER RECEIVES ADMIN CONFIG UPDATE
        // ===========================

        private static void RPC_ReceiveConfigUpdate(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            // The admin list holds platform ids, so the sender is looked up by its peer's host name;
            // the server's own session is admin.
            if (!NjordRole.SenderIsAdmin(sender))
            {
                // Non-admin tried to change config
                BroadcastConfig(); // Reset them to server’s authoritative settings
                return;
            }

            // Admin: accept the new config
            var cfg = new NjordRuntimeConfig();
            cfg.ReadFromPackage(pkg);

            // The admin's package replaces the server's settings in memory only; a later reload
            // from disk discards it.
            RuntimeConfig = cfg;
            BroadcastConfig();

            NjordDebug.Info("[Sync] Admin updated config; broadcasted to clients.");
        }


        // ===========================
        //  FORCE SERVER RELOAD (NOT PLAYER)
        // ===========================

        public static void ServerReloadAndBroadcast()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            // Reload from disk
            RuntimeConfig = NjordRuntimeConfig.FromConfig();

            // Broadcast updated config
            BroadcastConfig();

            NjordDebug.Info("[Sync] Server reloaded config from disk and broadcast.");
        }
    }    
}
