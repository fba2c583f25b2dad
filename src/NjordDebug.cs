/*
 * Routes mod messages through Plugin.Log with a "[Njord] " prefix. Info, Debug and Warn are gated
 * on Debug_Enable, Auth also needs Debug_AuthControl, and Log and Error always write.
 */
using BepInEx.Logging;
using Njord.Core;

namespace Njord
{
    public static class NjordDebug
    {
        private static bool _startupPrinted;

        /// <summary>
        /// Any exception while reading the config entry counts as disabled, so logging during
        /// startup or teardown cannot throw.
        /// </summary>
        private static bool IsEnabled()
        {
            try { return NjordConfig.Debug_Enable != null && NjordConfig.Debug_Enable.Value; }
            catch { return false; }
        }

        /// <summary>
        /// Prints once per session, since the flag is set before the log call.
        /// </summary>
        public static void Startup()
        {
            if (_startupPrinted) return;
            _startupPrinted = true;
            if (Plugin.Log != null)
                Plugin.Log.LogInfo("⚓ [Njord] The longship wakes. The sea remembers your hand.");
        }

        public static void Info(string msg)
        {
            if (!IsEnabled()) return;
            Plugin.Log?.LogInfo("[Njord] " + msg);
        }

        public static void Debug(string msg)
        {
            if (!IsEnabled()) return;
            Plugin.Log?.LogInfo("[Njord] " + msg);
        }

        /// <summary>
        /// Authority-control diagnostics. Silent unless <see cref="NjordConfig.Debug_AuthControl"/>
        /// is also enabled.
        /// </summary>
        public static void Auth(string msg)
        {
            if (!IsEnabled()) return;
            // The second gate is checked after IsEnabled, so Debug_AuthControl alone never
            // produces output.
            try { if (NjordConfig.Debug_AuthControl == null || !NjordConfig.Debug_AuthControl.Value) return; }
            catch { return; }
            Plugin.Log?.LogInfo("[Njord] " + msg);
        }

        /// <summary>
        /// Warning, logged only when debug output is enabled.
        /// </summary>
        public static void Warn(string msg)
        {
            if (!IsEnabled()) return;
            Plugin.Log?.LogWarning("[Njord] " + msg);
        }

        /// <summary>
        /// Ungated, unlike Info: writes whenever Plugin.Log exists.
        /// </summary>
        public static void Log(string msg)
        {
            Plugin.Log?.LogInfo("[Njord] " + msg);
        }

        public static void Error(string msg)
        {
            Plugin.Log?.LogError("[Njord] " + msg);
        }
    }
}
