using System;
using System.Text;
using UnityEngine;

namespace Njord.Core
{
    public static class NjordShipName
    {
        public const string ZdoKey    = "NjordShipName";
        public const string RpcName   = "Njord_SetShipName";
        /// <summary>Longest name a player can give a ship.</summary>
        public const int    MaxLength = 24;

        public static void RegisterRpc(Ship ship)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            try
            {
                nview.Register<string>(RpcName, (long sender, string name) => RPC_SetShipName(nview, name));
            }
            catch (Exception) { }
        }

        static void RPC_SetShipName(ZNetView nview, string name)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;
            zdo.Set(ZdoKey, Sanitize(name));
        }

        public static string Get(Ship ship)
        {
            if (ship == null) return null;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return null;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return null;
            var stored = zdo.GetString(ZdoKey, string.Empty);
            return string.IsNullOrEmpty(stored) ? null : stored;
        }

        public static void Set(Ship ship, string name)
        {
            Set(ship, name, true);
        }

        /// <param name="countChristening">
        ///   When true, naming a ship that had no name yet counts as a christening and is
        ///   reported. False is for renames.
        /// </param>
        public static void Set(Ship ship, string name, bool countChristening)
        {
            if (ship == null) return;
            var nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            string clean   = Sanitize(name);
            bool   wasFresh = string.IsNullOrEmpty(Get(ship));   // before the write

            if (nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();
                if (zdo == null) return;
                zdo.Set(ZdoKey, clean);
            }
            else
            {
                nview.InvokeRPC(RpcName, clean);
            }

            // Only a first christening is reported, and never when the caller says this is a rename.
            if (countChristening && wasFresh && clean.Length > 0)
            {
                Player local = Player.m_localPlayer;
                if (local != null)
                    NjordAltetecExport.ReportChristening(local.GetPlayerID(), local.GetPlayerName());
            }

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[ShipName] {ship.name} christened \"{clean}\" (owner={nview.IsOwner()}).");
        }

        /// <summary>
        /// Keeps a name safe to store and display: angle brackets and control characters are
        /// stripped, the result is cut to <see cref="MaxLength"/> and trimmed.
        /// </summary>
        public static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;

            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                switch (c)
                {
                    case '<': case '>':       // rich-text tags could blank or corrupt the nameplate
                        continue;
                }
                if (char.IsControl(c)) continue;   // carriage returns, tabs, and other control characters

                sb.Append(c);
                if (sb.Length >= MaxLength) break;
            }

            return sb.ToString().Trim();
        }

        /// <summary>Base prefab name with Unity's clone suffix removed, or "Unknown".</summary>
        public static string GetHullName(Ship ship)
        {
            if (ship == null) return "Unknown";
            return ship.gameObject.name.Replace("(Clone)", "").Trim();
        }
    }
}
