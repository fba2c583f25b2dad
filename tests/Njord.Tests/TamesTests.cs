/*
 * Tests moving tames to and from a ship end to end in the shared host world. A key press marks the
 * hovered tame, and moving the player aboard or ashore carries marked tames with him. The server
 * refuses a move it cannot make and gives its reason. Helpers spawn a Karve and wolves on the
 * coast band, send a raw move request, and remove what a test spawned. The world and the mark
 * count are shared across tests, so each test restores in finally any config, input or health it
 * changed.
 */
using System;
using System.Collections.Generic;
using Njord.Core;
using NjordHost;
using UnityEngine;
using Xunit;

namespace Njord.Tests
{
    // Tames marked with the key, carried aboard and ashore, kept to the deck; on this class's coast band, z between
    // 540 and 660, where the shore is at x = 40 (the ground at x is 40 - x/4) and the sea at 30.
    public class TamesTests
    {
        private static Player Me => World.Player;

        // A Karve at the water's edge, spawned from the beach at (34, z) facing the sea: she lies from x 37 to 47.
        private static Ship Karve(float z)
        {
            TestWorld.Run($"/goto 34 31.5 {z}", "/wait 1.1");
            Me.transform.rotation = Quaternion.LookRotation(Vector3.right);
            TestWorld.Run("/spawn Karve", "/look Karve", "/wait 0.5");
            // The ship is found through what the player hovers after /look Karve, climbing from
            // the hovered collider up to its Ship component.
            return Me.GetHoverObject().GetComponentInParent<Ship>();
        }

        /// <summary>
        /// Aboard stands the player at x 44, inside her x 37 to 47; Ashore puts him at x 34, where
        /// the ground is 40 - 34/4 = 31.5. Each test appends its own z.
        /// </summary>
        private const string Aboard = "/goto 44 31.8 ";
        private const string Ashore = "/goto 34 31.5 ";

        // A wolf at that point: tamed (following the player, or staying) or wild.
        private static Character Wolf(Vector3 at, bool tamed = true, bool follow = false)
        {
            // Boot is needed because a test may spawn a wolf before any Run call has started the
            // world.
            TestWorld.Boot();
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), at, Quaternion.identity);
            Character wolf = go.GetComponent<Character>();
            wolf.SetTamed(tamed);
            if (follow) go.GetComponent<MonsterAI>().SetFollowTarget(Me.gameObject);
            // One frame lets the new character start before a test acts on it.
            World.Frame();
            return wolf;
        }

        private static void Remove(params Component[] things)
        {
            // Marks are static state, so they are cleared here to keep a leftover mark from
            // changing MarkCount in the next test.
            NjordTames.ClearMarks();
            TestWorld.Remove(things);
            TestWorld.Run("/wait 1.1");
        }

        /// <summary>
        /// Builds the exact refusal line for a wire reason key: the key's English text is turned
        /// back from wire form, then slotted into the wolf's refusal message.
        /// </summary>
        private static string Refused(string wire) => NjordText.L("njord_tame_refused", "Wolf", NjordText.FromWire(NjordText.En(wire)));

        /// <summary>
        /// Horizontal distance only, so deck height is ignored; for example, (3, 5, 4) against (0,
        /// 0, 0) gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // A request as a client sends it, for one creature; returns what the answer printed.
        private static string Ask(Ship ship, Character tame, Vector3 spot)
        {
            // Each entry is the creature's id, the spot it should go to, and a rotation.
            var entry = new ZPackage();
            entry.Write(tame.GetZDOID());
            entry.Write(spot);
            entry.Write(Quaternion.identity);
            // Packet order is wire version, board mode, ship id, an entry count of 1, then the
            // entry as a nested package; the server reads the fields in this order.
            var pkg = new ZPackage();
            pkg.Write(NjordTames.WireVersion);
            pkg.Write(NjordTames.ModeBoard);
            pkg.Write(ship.m_nview.GetZDO().m_uid);
            pkg.Write(1);
            pkg.Write(entry);
            var said = new List<string>();
            // Output is swapped only around the call, so just the lines printed before the invoke
            // returns are collected, and they are still passed on. finally restores the output
            // even if the RPC throws.
            Action<string> output = World.Output;
            World.Output = line => { said.Add(line); output(line); };
            try { ZRoutedRpc.instance.InvokeRoutedRPC(NjordTames.RpcMove, pkg); }
            finally { World.Output = output; }
            return string.Join("\n", said);
        }

        [Fact]
        public void The_key_marks_a_tame_with_a_burst_and_clears_the_mark_again()
        {
            Character wolf = Wolf(new Vector3(30f, 32.5f, 545f));
            try
            {
                // From (28, 33, 545) the wolf at x 30 is 2 m away, within reach.
                string hover = TestWorld.Run("/goto 28 33 545", "/look Wolf", "/hover");
                Assert.Contains("<b>U</b></color>] Take aboard with you", hover);

                // /find NjordRune confirms that the burst's rune object was created.
                string marked = TestWorld.Run("/key U", "/find NjordRune", "/hover");
                Assert.Contains(NjordText.L("njord_tame_marked_board", "Wolf"), marked);
                Assert.Contains("NjordRune at", marked);
                Assert.Contains("<b>U</b></color>] Clear the mark", marked);
                Assert.Equal(1, NjordTames.MarkCount);

                // A second press on the same tame clears its mark instead of adding another.
                Assert.Contains(NjordText.L("njord_tame_unmarked", "Wolf"), TestWorld.Run("/key U"));
                Assert.Equal(0, NjordTames.MarkCount);
            }
            finally { Remove(wolf); }
        }

        [Fact]
        public void The_key_passes_over_a_wild_creature_a_far_tame_and_a_player_who_types_or_is_dead()
        {
            Character wild = Wolf(new Vector3(30f, 32.5f, 550f), tamed: false);
            Character tame = Wolf(new Vector3(30f, 32.5f, 560f));
            try
            {
                TestWorld.Run("/goto 28 33 550", "/look Wolf");
                Assert.Same(wild.gameObject, Me.GetHoverObject());
                // A wild wolf gets no key handling, so no line tagged [Center] is printed.
                Assert.DoesNotContain("[Center]", TestWorld.Run("/key U"));

                // From z 600 the tame at z 560 is about 40 m off, so the press is refused as too
                // far and nothing is marked.
                TestWorld.Run("/goto 28 33 600", "/look Wolf");
                Assert.Same(tame.gameObject, Me.GetHoverObject());
                Assert.Contains(NjordText.L("njord_tame_too_far", "Wolf"), TestWorld.Run("/key U"));
                Assert.Equal(0, NjordTames.MarkCount);

                TestWorld.Run("/goto 28 33 562", "/look Wolf");
                // Each press below comes while the key must be ignored: chat focused, console
                // open, Shift held, then the player dead. None of these presses may add a mark.
                Chat.instance.m_inputFocused = true;
                TestWorld.Run("/key U");
                Chat.instance.m_inputFocused = false;
                global::Console.instance.m_open = true;
                TestWorld.Run("/key U");
                global::Console.instance.m_open = false;
                StubEngine.HoldKey(KeyCode.LeftShift, true);
                TestWorld.Run("/key U");
                StubEngine.HoldKey(KeyCode.LeftShift, false);
                Me.SetHealth(0f);
                TestWorld.Run("/key U");
                Me.SetHealth(Me.GetMaxHealth());
                Assert.Equal(0, NjordTames.MarkCount);

                // With every one of those states undone, the same press marks, which shows that
                // each earlier press was skipped because of its state.
                TestWorld.Run("/key U");
                Assert.Equal(1, NjordTames.MarkCount);
            }
            finally
            {
                // These are reset again here so that a failed assert cannot leave input blocked or
                // the player dead for later tests.
                Chat.instance.m_inputFocused = false;
                global::Console.instance.m_open = false;
                StubEngine.HoldKey(KeyCode.LeftShift, false);
                Me.SetHealth(Me.GetMaxHealth());
                Remove(wild, tame);
            }
        }

        [Fact]
        public void A_marked_tame_comes_aboard_with_the_player_and_ashore_with_him()
        {
            Ship ship = Karve(575f);
            Character wolf = Wolf(new Vector3(30f, 32.5f, 575f), follow: true);
            try
            {
                Assert.Contains(NjordText.L("njord_tame_marked_board", "Wolf"), TestWorld.Run("/look Wolf", "/key U"));
                // The two-second wait lets the marked wolf be carried aboard after the player.
                string boarded = TestWorld.Run(Aboard + "575", "/wait 2");
                Assert.Contains(NjordText.Count("njord_tame_boarded", 1), boarded);
                Assert.Same(ship, NjordTameDeck.ShipUnder(wolf));
                // The wolf is placed at least 1 m from the player horizontally, not on his spot.
                Assert.True(Flat(wolf.transform.position, Me.transform.position) >= 1f);
                // Boarding uses up the mark.
                Assert.Equal(0, NjordTames.MarkCount);

                Assert.Contains(NjordText.L("njord_tame_marked_ashore", "Wolf"), TestWorld.Run("/look Wolf", "/key U"));
                string landed = TestWorld.Run(Ashore + "575", "/wait 2");
                Assert.Contains(NjordText.Count("njord_tame_ashore", 1), landed);
                Assert.Null(NjordTameDeck.ShipUnder(wolf));
                // x below 40 is landward of the shoreline, and y above 30.2 is clear of the sea at
                // 30, so the wolf stands on the beach.
                Assert.True(wolf.transform.position.x < 40f && wolf.transform.position.y > 30.2f, $"{wolf.transform.position}");
                Assert.True(Flat(wolf.transform.position, Me.transform.position) <= 4.1f);
            }
            finally { Remove(wolf, ship); }
        }

        [Fact]
        public void Boarding_a_capsized_ship_is_refused_and_the_mark_kept()
        {
            Ship ship = Karve(595f);
            Character wolf = Wolf(new Vector3(31f, 32.5f, 595f));
            try
            {
                // The wolf is marked, then the ship is rolled 170 degrees, nearly upside down.
                TestWorld.Run("/look Wolf", "/key U", "/look Karve", "/roll 170", "/wait 1");
                // By her bow on the beach, inside her boarding volume.
                string output = TestWorld.Run("/goto 39 30.25 595", "/wait 1.5");
                Assert.Contains(Refused("njord_wire_tame_capsized"), output);
                // The refused move keeps its mark, and the wolf stays shoreward of her hull at x
                // 37.
                Assert.Equal(1, NjordTames.MarkCount);
                Assert.True(wolf.transform.position.x < 37f);
            }
            finally { Remove(wolf, ship); }
        }

        // The server checks what the client asks: a tame, in range, to a spot in the hull, from a player aboard,
        // with the feature on; one request a second from each sender.
        [Fact]
        public void The_server_refuses_each_move_it_cannot_make_with_its_reason()
        {
            Ship ship = Karve(615f);
            Character wild = Wolf(new Vector3(31f, 32.5f, 615f), tamed: false);
            Character far = Wolf(new Vector3(30f, 32.5f, 645f));
            Character near = Wolf(new Vector3(36f, 31.5f, 612f));
            // A deck point 0.65 m up and 2 m aft of her origin, taken in her own axes, so it holds
            // for any heading.
            Vector3 deck = ship.transform.position + ship.transform.up * 0.65f - ship.transform.forward * 2f;
            try
            {
                TestWorld.Run(Aboard + "615", "/wait 1.1");
                Assert.Contains(Refused("njord_wire_tame_not_tamed"), Ask(ship, wild, deck));
                // Each 1.1 s wait clears the one-request-a-second limit, so the next request is
                // answered with its own reason.
                TestWorld.Run("/wait 1.1");
                Assert.Contains(Refused("njord_wire_tame_too_far"), Ask(ship, far, deck));
                TestWorld.Run("/wait 1.1");
                // Ten metres forward is off the hull, so a near tame in range is still refused for
                // a bad spot.
                Assert.Contains(Refused("njord_wire_tame_bad_spot"), Ask(ship, near, deck + ship.transform.forward * 10f));
                // Sent straight after with no wait, this request is limited, so the not-tamed
                // refusal does not appear.
                Assert.DoesNotContain(Refused("njord_wire_tame_not_tamed"), Ask(ship, wild, deck));

                TestWorld.Run(Ashore + "615", "/wait 1.1");
                // Back ashore, the same request fails because the sender is not aboard.
                Assert.Contains(Refused("njord_wire_tame_not_aboard"), Ask(ship, near, deck));
                TestWorld.Run("/wait 1.1");
                NjordConfig.Tames_Enable.Value = false;
                Assert.Contains(Refused("njord_wire_tame_off"), Ask(ship, near, deck));
                // The wolf was never moved by any of these requests.
                Assert.True(near.transform.position.x < 37f);
            }
            finally
            {
                NjordConfig.Tames_Enable.Value = true;
                Remove(wild, far, near, ship);
            }
        }

        // Deck spots are found by rays down onto her deck, clear of the player, each with room for the creature:
        // something standing over the whole deck leaves none, over her fore half leaves the after half.
        [Fact]
        public void Deck_spots_need_room_for_the_creature()
        {
            Ship ship = Karve(630f);
            Character wolf = Wolf(new Vector3(31f, 32.5f, 630f));
            // A box on the character layer fills the space over her deck, so the downward rays
            // find no room for the wolf.
            var crowd = new GameObject("Crowd") { layer = LayerMask.NameToLayer("character") };
            BoxCollider box = crowd.AddComponent<BoxCollider>();
            // At 1.6 m up and 10.2 m long along her axis, the box covers the whole deck.
            crowd.transform.SetPositionAndRotation(ship.transform.position + ship.transform.up * 1.6f, ship.transform.rotation);
            box.size = new Vector3(3.2f, 1.8f, 10.2f);
            try
            {
                TestWorld.Run("/look Wolf", "/key U");
                Assert.Contains(NjordText.L("njord_tame_no_room", "Wolf"), TestWorld.Run(Aboard + "630", "/wait 1.5"));
                Assert.Equal(1, NjordTames.MarkCount);

                // Centred 2.5 m forward and 5 m long, the box spans local z 0 to 5, her fore half,
                // and leaves the after half free.
                box.center = new Vector3(0f, 0f, 2.5f);
                box.size = new Vector3(3.2f, 1.8f, 5f);
                // Going ashore and back aboard retries the boarding with the mark still held.
                Assert.Contains(NjordText.Count("njord_tame_boarded", 1), TestWorld.Run(Ashore + "630", "/wait 1.1", Aboard + "630", "/wait 1.5"));
                Assert.Same(ship, NjordTameDeck.ShipUnder(wolf));
                // Local z below -0.3 puts the wolf in the after half, clear of the box.
                Assert.True(ship.transform.InverseTransformPoint(wolf.transform.position).z < -0.3f);
            }
            finally { Remove(wolf, box, ship); }
        }

        [Fact]
        public void A_tame_on_deck_keeps_to_it_while_its_player_walks_off_unless_deck_keeping_is_off()
        {
            Ship ship = Karve(645f);
            Character wolf = Wolf(new Vector3(40f, 32.5f, 645f), follow: true);
            try
            {
                // The player boards, then walks to the beach at x 28; the following wolf stays
                // aboard through the 3 s.
                TestWorld.Run(Aboard + "645", "/wait 1", "/goto 28 33 645", "/wait 3");
                Assert.Same(ship, NjordTameDeck.ShipUnder(wolf));
                // A jump on deck leaves the wolf still grounded.
                wolf.Jump();
                Assert.True(wolf.IsOnGround());

                // With deck keeping off, the following wolf leaves the ship toward the player; x
                // below 36 is beyond her hull edge at 37.
                NjordConfig.Tames_DeckKeeping.Value = false;
                TestWorld.Run("/wait 3");
                Assert.Null(NjordTameDeck.ShipUnder(wolf));
                Assert.True(wolf.transform.position.x < 36f, $"{wolf.transform.position}");
            }
            finally
            {
                NjordConfig.Tames_DeckKeeping.Value = true;
                Remove(wolf, ship);
            }
        }

        // A tame owned by another machine is taken over, held to her deck and kept from other owners for a moment,
        // then handed back to that machine.
        [Fact]
        public void A_tame_owned_elsewhere_is_held_aboard_then_handed_back()
        {
            Ship ship = Karve(656f);
            Character wolf = Wolf(new Vector3(31f, 32.5f, 656f));
            ZDO zdo = wolf.m_nview.GetZDO();
            // A second connected peer, session 777, so the wolf can be owned by another machine.
            ZNetPeer peer = ZNet.instance.StandInConnect(777L, "Sigrid", wolf.transform.position);
            try
            {
                TestWorld.Run("/look Wolf", "/key U");
                // Ownership passes to that peer after marking, so boarding has to take the wolf
                // over.
                zdo.SetOwner(777L);
                TestWorld.Run(Aboard + "656", "/wait 0.8");
                Assert.True(NjordTameHold.IsHeld(zdo.m_uid));
                // While the wolf is held, handing it to 888 leaves this session as owner.
                zdo.SetOwner(888L);
                Assert.Equal(ZDOMan.GetSessionID(), zdo.GetOwner());

                // After another second the hold lapses, ownership returns to 777, and the wolf
                // stays aboard.
                TestWorld.Run("/wait 1");
                Assert.False(NjordTameHold.IsHeld(zdo.m_uid));
                Assert.Equal(777L, zdo.GetOwner());
                Assert.Same(ship, NjordTameDeck.ShipUnder(wolf));
            }
            finally
            {
                ZNet.instance.Disconnect(peer);
                // This session reclaims ownership after the peer leaves, before the wolf is
                // removed.
                wolf.m_nview.ClaimOwnership();
                Remove(wolf, ship);
            }
        }

        [Fact]
        public void A_mark_expires_after_ten_minutes()
        {
            Character wolf = Wolf(new Vector3(30f, 32.5f, 541f));
            try
            {
                TestWorld.Run("/goto 28 33 541", "/look Wolf", "/key U");
                // After 590 s, just under ten minutes, the mark remains; 15 s more makes 605 s,
                // past 600, and it has expired. A frame follows each clock step so the new time is
                // seen.
                StubEngine.Frame(590f);
                World.Frame();
                Assert.Equal(1, NjordTames.MarkCount);
                StubEngine.Frame(15f);
                World.Frame();
                Assert.Equal(0, NjordTames.MarkCount);
            }
            finally { Remove(wolf); }
        }
    }
}
