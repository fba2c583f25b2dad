/*
 * A postfix on Tameable.GetHoverText that appends one boarding hint line to a tamed creature's
 * hover, with the configured key shown in yellow bold. The hint is picked in order: a marked
 * creature gets the marked text, one with a ship under it gets the ashore text, and any other gets
 * the board text. Nothing is added when tames are disabled, the hover is empty, or the creature is
 * untamed or a player.
 */
using HarmonyLib;
using Njord.Core;

namespace Njord.Patches
{
    /// <summary>
    /// The boarding key hint on a tamed creature's own hover, appended to its
    /// taming line. Players get none.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    public static class Njord_Tameable_GetHoverText_Board
    {
        static void Postfix(Tameable __instance, ref string __result)
        {
            // A failure leaves the hover text as the game built it.
            try
            {
                if (!NjordTames.Enabled || __instance == null) return;
                // An empty hover stays empty, so the hint never appears without a taming line
                // above it.
                if (string.IsNullOrEmpty(__result) || !__instance.IsTamed()) return;

                Character c = __instance.GetComponent<Character>();
                if (c == null || c.IsPlayer()) return;

                string key = NjordTames.KeyText();

                string hint;
                // The mark is checked before the deck, so a marked creature standing on a ship
                // still shows the marked hint.
                if (NjordTames.IsMarked(c))
                {
                    hint = NjordText.L("njord_tame_hint_marked", Key(key));
                }
                else if (NjordTameDeck.ShipUnder(c) != null)
                {
                    hint = NjordText.L("njord_tame_hint_ashore", Key(key));
                }
                else
                {
                    hint = NjordText.L("njord_tame_hint_board", Key(key));
                }

                __result = __result + "\n" + hint;
            }
            catch { }
        }

        /// <summary>
        /// Wraps only the key text, and every hint variant passes it in as the localisation
        /// argument.
        /// </summary>
        static string Key(string k) => "<color=yellow><b>" + k + "</b></color>";
    }
}
