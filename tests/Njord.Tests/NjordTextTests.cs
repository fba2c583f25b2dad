/*
 * Checks NjordText. L looks a key up in the game's localization first, then in its English table,
 * and finally returns the key itself, filling in any arguments. Count chooses between one and many
 * forms. FromWire turns an English text received from a peer back into the local word for it. Two
 * tests boot the shared world because they add words to Localization.instance, and each clears its
 * word again in finally.
 */
using Njord.Core;
using Xunit;

namespace Njord.Tests
{
    public class NjordTextTests
    {
        [Fact]
        public void L_prefers_the_games_word_then_the_English_table_then_the_key()
        {
            TestWorld.Boot();
            Assert.Equal("Bought 5 crates of trade goods for 300 coins.", NjordText.L("njord_trade_bought", 5, 300));
            Assert.Equal("njord_no_such_key", NjordText.L("njord_no_such_key"));
            Assert.Equal("Knarr", NjordText.L("njord_knarr", new object[0]));

            // The game's word wins over the English table, while En still gives the English text.
            Localization.instance.AddWord("njord_ui_buy", "Kaupa");
            try
            {
                Assert.Equal("Kaupa", NjordText.L("njord_ui_buy"));
                Assert.Equal("Buy", NjordText.En("njord_ui_buy"));
            }
            finally { Localization.instance.AddWord("njord_ui_buy", ""); }
            // Once the word is set back to an empty string, L falls back to the English table
            // again.
            Assert.Equal("Buy", NjordText.L("njord_ui_buy"));
        }

        [Fact]
        public void Count_picks_the_one_form_for_one_and_the_many_form_otherwise()
        {
            Assert.Equal("Bought 1 crate of trade goods for 60 coins.", NjordText.Count("njord_trade_bought", 1, 60));
            Assert.Equal("Bought 3 crates of trade goods for 180 coins.", NjordText.Count("njord_trade_bought", 3, 180));
            // A key with no one form uses its only form for one too.
            Assert.Equal(NjordText.L("njord_hud_vessel", 1), NjordText.Count("njord_hud_vessel", 1));
        }

        [Fact]
        public void FromWire_reads_a_known_English_text_back_and_passes_an_unknown_one_through()
        {
            TestWorld.Boot();
            // The wire carries the English text. FromWire finds which key it belongs to and
            // returns the local word when one is set.
            string wire = NjordText.En("njord_wire_first_had");
            Localization.instance.AddWord("njord_wire_first_had", "Þú hefur fengið skipið.");
            try { Assert.Equal("Þú hefur fengið skipið.", NjordText.FromWire(wire)); }
            finally { Localization.instance.AddWord("njord_wire_first_had", ""); }
            // With the local word cleared, the English text comes back unchanged, and text
            // matching no key passes through as it is.
            Assert.Equal(wire, NjordText.FromWire(wire));
            Assert.Equal("An older peer's plain words.", NjordText.FromWire("An older peer's plain words."));
        }
    }
}
