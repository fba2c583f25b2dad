// Stand-in for the game's Localization (not the real game code): the word table of the player's language
// (m_translations, keys without the "$"), set up by SetupLanguage; Localize replaces each $word in a text with its
// word, and a word the table lacks shows as [word]. This stand-in has one language, English, holding the game's
// own words that the world and the mod's texts use.
using System.Collections.Generic;
using System.Text;

public partial class Localization
{
    static Localization m_instance;
    public static Localization instance
    {
        get
        {
            if (m_instance == null) Initialize();
            return m_instance;
        }
    }

    // The game's English words (stand-in: the few this world names; the host may add more before the world starts).
    public static readonly Dictionary<string, string> StandInEnglish = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "KEY_AltPlace", "Shift" }, { "hud_rename", "Rename" },
        { "item_coins", "Coins" }, { "item_wood", "Wood" }, { "item_finewood", "Fine wood" },
        { "item_deerhide", "Deer hide" }, { "item_bronzenails", "Bronze nails" }, { "item_resin", "Resin" },
        { "item_leatherscraps", "Leather scraps" }, { "item_elderbark", "Ancient bark" }, { "item_ironnails", "Iron nails" },
        { "item_blackmetal", "Black metal" }, { "item_linenthread", "Linen thread" }, { "item_hammer", "Hammer" },
        { "ship_raft", "Raft" }, { "ship_karve", "Karve" }, { "ship_longship", "Longship" },
        { "ship_drakkar", "Drakkar" }, { "ship_trailership", "Trader's ship" }, { "npc_haldor", "Haldor" },
        { "piece_chest", "Chest" }, { "piece_chestwood", "Wood chest" }, { "enemy_wolf", "Wolf" },
    };

    Dictionary<string, string> m_translations = new Dictionary<string, string>();

    static void Initialize()
    {
        m_instance = new Localization();
        m_instance.SetupLanguage(m_instance.GetSelectedLanguage());
    }

    public string GetSelectedLanguage() => "English";

    // Loads a language's words in place of the current ones; a language this stand-in lacks loads English.
    public bool SetupLanguage(string language)
    {
        m_translations.Clear();
        foreach (KeyValuePair<string, string> word in StandInEnglish) m_translations[word.Key] = word.Value;
        return language == "English";
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$') { sb.Append(text[i]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            if (end == i + 1) { sb.Append('$'); continue; }
            string key = text.Substring(i + 1, end - i - 1);
            sb.Append(m_translations.TryGetValue(key, out string word) ? word : "[" + key + "]");
            i = end - 1;
        }
        return sb.ToString();
    }
}
