/*
 * The mod's words, looked up by key. L gives a text in the player's language: a word the game's
 * Localization holds under the key wins (NjordKnarr.AddWords puts the Knarr's name and the trade
 * words there, and a translation can add the rest), else the English table in NjordTextEnglish,
 * else the key itself. Count picks the one or many form for a number. En always gives the English
 * text; it is what goes over the wire and into logs, and FromWire turns such a text from a peer
 * back into the player's language. No method returns null for a key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace Njord.Core
{
    public static class NjordText
    {
        /// <summary>The text of the key in the player's language, {0}, {1}... filled from args.</summary>
        public static string L(string key, params object[] args)
        {
            if (key == null) return string.Empty;
            return Fill(Localized(key) ?? English(key) ?? key, args, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The form for n: key + "_one" when n is 1 and that form exists, else the key. n is {0}
        /// and args follow it as {1}, {2}...
        /// </summary>
        public static string Count(string key, int n, params object[] args)
        {
            if (key == null) return string.Empty;
            object[] all = new object[1 + (args?.Length ?? 0)];
            all[0] = n;
            if (args != null) Array.Copy(args, 0, all, 1, args.Length);
            string one = key + "_one";
            return L(n == 1 && (Localized(one) != null || English(one) != null) ? one : key, all);
        }

        /// <summary>
        /// Always the English text, filled with the invariant culture, so every peer reads and
        /// compares the same words.
        /// </summary>
        public static string En(string key, params object[] args)
        {
            if (key == null) return string.Empty;
            return Fill(English(key) ?? key, args, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A peer's English text in the player's language. A text that matches no English text of
        /// the table, such as the plain English of an older peer, comes back unchanged.
        /// </summary>
        public static string FromWire(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            foreach (WireForm form in WireForms)
            {
                Match match = form.Pattern.Match(text);
                if (!match.Success) continue;
                object[] args = new object[form.Arity];
                for (int i = 0; i < args.Length; i++)
                {
                    Group g = match.Groups["a" + i];
                    args[i] = g.Success ? g.Value : string.Empty;
                }
                return L(form.Key, args);
            }
            return text;
        }

        // ------------------------------------------------------------------ lookups

        private static string English(string key)
        {
            return NjordTextEnglish.Texts.TryGetValue(key, out string text) ? text : null;
        }

        /// <summary>
        /// The word the game's Localization holds under the key, read from the same translation
        /// table NjordKnarr.AddWords writes; null when there is none or no Localization yet.
        /// </summary>
        private static string Localized(string key)
        {
            try
            {
                Localization loc = Localization.instance;
                if (loc == null) return null;
                // Looked up once; a game without the table leaves every word to the English one.
                if (!_translationsLooked)
                {
                    _translationsLooked = true;
                    _translations = AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");
                }
                Dictionary<string, string> words = _translations?.Invoke(loc);
                return words != null && words.TryGetValue(key, out string word) && !string.IsNullOrEmpty(word) ? word : null;
            }
            catch { return null; }
        }

        private static bool _translationsLooked;
        private static AccessTools.FieldRef<Localization, Dictionary<string, string>> _translations;

        /// <summary>
        /// A text with no arguments is returned as it stands. A text whose placeholders do not
        /// fit the arguments (a translation gone wrong) is shown unfilled rather than thrown.
        /// </summary>
        private static string Fill(string text, object[] args, IFormatProvider culture)
        {
            if (args == null || args.Length == 0) return text;
            try { return string.Format(culture, text, args); }
            catch (FormatException) { return text; }
        }

        // ------------------------------------------------------------------ reading the wire

        private sealed class WireForm
        {
            public string Key;
            public Regex Pattern;
            public int Arity;
            public int Literal;
        }

        private static List<WireForm> _wireForms;

        /// <summary>
        /// One pattern per English text, built on first use: the text with each {n} (and {n:format})
        /// open to any words. The njord_wire_ texts are tried first, then the ones with the most
        /// fixed words, so a plain text is not read as a looser one.
        /// </summary>
        private static List<WireForm> WireForms
        {
            get
            {
                if (_wireForms != null) return _wireForms;
                var forms = new List<WireForm>();
                var placeholder = new Regex(@"\{(\d+)(?:[,:][^}]*)?\}");
                foreach (KeyValuePair<string, string> entry in NjordTextEnglish.Texts)
                {
                    var pattern = new StringBuilder("^");
                    var seen = new HashSet<int>();
                    int at = 0, arity = 0, literal = 0;
                    foreach (Match m in placeholder.Matches(entry.Value))
                    {
                        string words = entry.Value.Substring(at, m.Index - at);
                        literal += words.Length;
                        pattern.Append(Regex.Escape(words));
                        int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        // A placeholder used twice must read the same words both times.
                        pattern.Append(seen.Add(n) ? "(?<a" + n + ">.*?)" : @"\k<a" + n + ">");
                        arity = Math.Max(arity, n + 1);
                        at = m.Index + m.Length;
                    }
                    literal += entry.Value.Length - at;
                    // A text made of placeholders alone would read every text as itself.
                    if (literal == 0) continue;
                    pattern.Append(Regex.Escape(entry.Value.Substring(at))).Append('$');
                    forms.Add(new WireForm { Key = entry.Key, Pattern = new Regex(pattern.ToString(), RegexOptions.Singleline), Arity = arity, Literal = literal });
                }
                _wireForms = forms.OrderByDescending(f => f.Key.StartsWith("njord_wire_", StringComparison.Ordinal))
                                  .ThenBy(f => f.Arity > 0)
                                  .ThenByDescending(f => f.Literal)
                                  .ToList();
                return _wireForms;
            }
        }
    }
}
