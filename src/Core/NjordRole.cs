using System;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Who this machine is in the session, and whether an operator is a server admin.
    /// </summary>
    public static class NjordRole
    {
        /// <summary>
        /// Null means the device type has not been read yet; it is read once per process.
        /// </summary>
        private static bool? _headless;
        private static NjordNetRole _role;

        /// <summary>
        /// True when the process has no graphics device.
        /// </summary>
        public static bool IsHeadless
        {
            get
            {
                if (_headless == null)
                {
                    try
                    {
                        _headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
                    }
                    catch { _headless = false; } // cannot tell: assume a display
                }
                return _headless.Value;
            }
        }

        /// <summary>
        /// This machine's network role, decided once ZNet exists: a server is a dedicated server
        /// when headless and a player host otherwise; anything else is a client.
        /// </summary>
        public static NjordNetRole Role
        {
            get
            {
                // Cached once known; stays Unknown and is re-checked on every read until ZNet
                // exists.
                if (_role == NjordNetRole.Unknown && ZNet.instance != null)
                    _role = ZNet.instance.IsServer()
                        ? (IsHeadless ? NjordNetRole.DedicatedServer : NjordNetRole.PlayerHost)
                        : NjordNetRole.Client;
                return _role;
            }
        }

        public static bool IsAuthority =>
            Role == NjordNetRole.DedicatedServer || Role == NjordNetRole.PlayerHost;

        /// <summary>
        /// Whether this machine loads the world's zones and so can measure its ground:
        /// a player host or a client.
        /// </summary>
        public static bool CanMeasureGround =>
            Role == NjordNetRole.PlayerHost || Role == NjordNetRole.Client;

        /// <summary>Drop the cached role.</summary>
        public static void Forget() => _role = NjordNetRole.Unknown;

        /// <summary>Three-state: "I do not know" is not "no".</summary>
        public enum AdminVerdict { Admin, NotAdmin, Unknown }

        /// <summary>
        /// Is THIS machine's operator a server admin?
        /// </summary>
        public static AdminVerdict LocalAdminVerdict()
        {
            try
            {
                // Checks run from strongest to weakest; any exception along the way counts as
                // Unknown.
                if (ZNet.instance == null) return AdminVerdict.Unknown;

                // The server's own machine.
                if (ZNet.instance.IsServer()) return AdminVerdict.Admin;

                // Vanilla's own opinion.
                if (ZNet.instance.LocalPlayerIsAdminOrHost()) return AdminVerdict.Admin;

                string ours = LocalUserId();
                if (string.IsNullOrEmpty(ours)) return AdminVerdict.Unknown;

                System.Collections.Generic.List<string> admins = ZNet.instance.GetAdminList();
                // An empty list is read as "not synced here", not as "nobody is admin".
                if (admins == null || admins.Count == 0) return AdminVerdict.Unknown;

                return AdminListContains(ours) ? AdminVerdict.Admin : AdminVerdict.NotAdmin;
            }
            catch { return AdminVerdict.Unknown; }
        }

        /// <summary>
        /// Only a definite NotAdmin denies; Unknown is let through on this local check.
        /// </summary>
        public static bool LocalIsAdmin() => LocalAdminVerdict() != AdminVerdict.NotAdmin;

        /// <summary>A readable account of how the local admin verdict was reached.</summary>
        public static string DescribeLocalAdmin()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"  role:            {Role} (headless={IsHeadless})");
            sb.AppendLine("  local user id:   " + (LocalUserId() ?? "<could not resolve>"));
            sb.AppendLine("  normalised:      " + (Bare(LocalUserId()) ?? "<none>"));
            try
            {
                sb.AppendLine($"  vanilla says:    LocalPlayerIsAdminOrHost={ZNet.instance?.LocalPlayerIsAdminOrHost()}");
            }
            catch (Exception e)
            {
                sb.AppendLine("  vanilla says:    threw (" + e.Message + ")");
            }

            System.Collections.Generic.List<string> admins = null;
            try
            {
                admins = ZNet.instance?.GetAdminList();
            }
            catch { }

            if (admins == null)
                sb.AppendLine("  admin list:      <null - not synced to this machine>");
            else if (admins.Count == 0)
                sb.AppendLine("  admin list:      <empty - not synced to this machine>");
            else
            {
                sb.AppendLine($"  admin list:      {admins.Count} entr(y/ies) as this machine sees them:");
                foreach (string a in admins)
                    sb.AppendLine("      \"" + a + "\"  -> normalised \"" + Bare(a) + "\"");
            }
            sb.Append($"  verdict:         {LocalAdminVerdict()}");
            return sb.ToString();
        }

        private static bool AdminListContains(string id)
        {
            System.Collections.Generic.List<string> entries = ZNet.instance?.GetAdminList();
            if (entries == null || string.IsNullOrEmpty(id)) return false;

            // Exact match first; the normalised comparison below only runs when that fails.
            if (entries.Contains(id)) return true;

            // Entries written with a list prefix still name the same person; and the id
            // may itself arrive decorated on some platform paths.
            string bare = Bare(id);
            foreach (string a in entries)
                if (!string.IsNullOrEmpty(a) && !a.StartsWith("//")
                    && (Bare(a) == bare)) return true;

            return false;
        }

        /// <summary>The part after the last slash, then after the last underscore, trimmed of whitespace.</summary>
        private static string Bare(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            int cut = s.LastIndexOf('/');
            if (cut >= 0 && cut + 1 < s.Length) s = s.Substring(cut + 1);
            cut = s.LastIndexOf('_');
            if (cut >= 0 && cut + 1 < s.Length) s = s.Substring(cut + 1);
            return s.Trim();
        }

        /// <summary>
        /// The user id this machine reports for itself (UserInfo.GetLocalUser().UserId), looked up
        /// by reflection; null where it cannot be resolved.
        /// </summary>
        private static string LocalUserId()
        {
            try
            {
                System.Type t = HarmonyLib.AccessTools.TypeByName("UserInfo");
                if (t == null) return null;
                object me = HarmonyLib.AccessTools.Method(t, "GetLocalUser")?.Invoke(null, null);
                if (me == null) return null;
                object v = t.GetField("UserId", System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Static)?.GetValue(me)
                    ?? t.GetProperty("UserId", System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Static)?.GetValue(me);
                return v?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Is the peer that sent an RPC a server admin? The server's own session is; any other
        /// peer is looked up by its socket's host name in the admin list.
        /// </summary>
        public static AdminVerdict SenderAdminVerdict(long sender)
        {
            try
            {
                if (ZNet.instance == null) return AdminVerdict.Unknown;

                // The server's own session id is always admin, needing no admin list.
                if (sender == ZDOMan.GetSessionID()) return AdminVerdict.Admin;

                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                string host = peer?.m_socket?.GetHostName();
                if (string.IsNullOrEmpty(host)) return AdminVerdict.Unknown;

                System.Collections.Generic.List<string> admins = ZNet.instance.GetAdminList();
                // Unlike the local check, an empty list here yields NotAdmin rather than Unknown.
                if (admins == null) return AdminVerdict.Unknown;

                return AdminListContains(host) ? AdminVerdict.Admin : AdminVerdict.NotAdmin;
            }
            catch { return AdminVerdict.Unknown; }
        }

        /// <summary>
        /// Strict: an Unknown verdict is not admin for an RPC sender.
        /// </summary>
        public static bool SenderIsAdmin(long sender) => SenderAdminVerdict(sender) == AdminVerdict.Admin;
    }
}
