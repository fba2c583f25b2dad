using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// The "Name This Ship" affordance.
    ///
    /// The name lives on the Ship's ZDO as a plain string (key "NjordShipName") and
    /// nowhere else, so it follows the ship from client to client.
    /// </summary>
    public static class NjordShipName
    {
        public const string ZdoKey = "NjordShipName";
        public const string RpcName = "Njord_SetShipName";
        public const int MaxLength = 24;

        /// <summary>
        /// Registers the name-change RPC once the ship's network view is valid. A repeated
        /// registration is ignored.
        /// </summary>
        public static void RegisterRpc(Ship ship)
        {
            if (ship == null) return;
            ZNetView nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // The handler closes over this nview, so a second registration on the same view would
            // be redundant.
            try { nview.Register<string>(RpcName, (long sender, string name) => RPC_SetShipName(nview, name)); }
            catch (System.Exception) { } // Already registered this instance - keep the first handler.
        }

        // Applied by the owner for clients that cannot write the ZDO directly.
        private static void RPC_SetShipName(ZNetView nview, string name)
        {
            // Only the owner writes the ZDO; a non-owner that receives the RPC ignores it. The
            // name is sanitized again on this side.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;
            zdo.Set(ZdoKey, Sanitize(name));
        }

        public static string Get(Ship ship)
        {
            if (ship == null) return null;
            ZNetView nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return null;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return null;
            string name = zdo.GetString(ZdoKey, "");
            // An empty stored string counts as no name, so clearing a name sets it back to
            // unnamed.
            return string.IsNullOrEmpty(name) ? null : name;
        }

        public static void Set(Ship ship, string name)
        {
            Set(ship, name, true);
        }

        /// <summary>
        /// Sets the ship's name. A boat is christened when it first acquires a non-empty name; a
        /// rename is not counted. Callers that only reapply a known name pass countChristening false.
        /// </summary>
        public static void Set(Ship ship, string name, bool countChristening)
        {
            if (ship == null) return;
            ZNetView nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            string clean = Sanitize(name);

            // Checked before writing, so the first name counts as a christening and a rename does
            // not.
            bool wasUnnamed = string.IsNullOrEmpty(Get(ship));

            // A non-owner sends the RPC instead of writing, so Get may still show the old name
            // until the owner applies it.
            if (nview.IsOwner()) { ZDO zdo = nview.GetZDO(); if (zdo == null) return; zdo.Set(ZdoKey, clean); }
            else nview.InvokeRPC(RpcName, clean);

            // The christening is attributed to the local player.
            if (countChristening && wasUnnamed && clean.Length > 0)
            {
                Player christener = Player.m_localPlayer;
                if (christener != null)
                    NjordAltetecExport.ReportChristening(christener.GetPlayerID(), christener.GetPlayerName());
            }

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[ShipName] {ship.name} christened \"{clean}\" (owner={nview.IsOwner()}).");
        }

        /// <summary>
        /// Strips angle brackets, so the name cannot carry rich-text tags, and strips control
        /// chars. Stops at 24 chars, then trims; the result can be shorter than 24.
        /// </summary>
        public static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (c == '<' || c == '>') continue;
                if (char.IsControl(c)) continue;
                sb.Append(c);
                if (sb.Length >= MaxLength) break;
            }
            return sb.ToString().Trim();
        }

        public static string GetHullName(Ship ship)
        {
            if (ship == null) return "Unknown";
            // Removes the "(Clone)" suffix so the result is the prefab name.
            return ship.gameObject.name.Replace("(Clone)", "").Trim();
        }
    }

    /// <summary>
    /// guiutils TextReceiver that reads and writes a ship's name.
    /// </summary>
    public class NjordShipNameReceiver : TextReceiver
    {
        private readonly Ship _ship;

        public NjordShipNameReceiver(Ship ship) { _ship = ship; }

        public string GetText() => NjordShipName.Get(_ship) ?? "";

        public void SetText(string text) { NjordShipName.Set(_ship, text); }
    }
}
