/*
 * Keeps tamed animals from leaving the ship deck they stand on. HoldStill, RefuseGoal and
 * RefuseJump return true when they stopped or refused something. All three go through KeptDeck,
 * which skips players, untamed or ridden animals, and animals whose network object isn't owned
 * here. Per-animal notes sit in weak tables keyed by Character and by BaseAI, which share one Info
 * per animal, and they cache the ship below and the last goal check so raycasts stay rare.
 * Counters on NjordTames record how often each rule fired.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Njord.Core;

// Keeps tamed animals on the ship deck they stand on: they hold still while
// following nobody, goals off the deck are refused, and they don't jump.
public static class NjordTameDeck
{
    // The layer mask, built once.
    private static int _mask;

    /// <summary>
    /// Swaps both tables for empty ones, dropping every cached note; the layer mask is kept.
    /// </summary>
    internal static void Clear()
    {
        _byChar = new ConditionalWeakTable<Character, Info>();
        _byAi = new ConditionalWeakTable<BaseAI, Info>();
    }

    // The layers the deck raycasts hit.
    private static int Mask => _mask != 0 ? _mask : _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    // The tame deck's notes on one animal, kept in its own weak tables so
    // nothing is stored on the creature's ZDO or components.
    private static ConditionalWeakTable<Character, Info> _byChar = new ConditionalWeakTable<Character, Info>();
    /// <summary>
    /// The AI table holds the same Info object as the Character table (see Of(BaseAI)); entries
    /// vanish when their key is collected.
    /// </summary>
    private static ConditionalWeakTable<BaseAI, Info> _byAi = new ConditionalWeakTable<BaseAI, Info>();

    private sealed class Info
    {
        public Character? C;
        public ZNetView? Nv;
        public Tameable? T;
        public MonsterAI? M;      // null: no MonsterAI
        public bool Animal;       // has an AnimalAI
        public Ship? Ship;        // the deck below
        public float ShipUntil;   // ...cached until this time
        public float NextRay;     // ...next raycast allowed at
        public Vector3 LastGoal;  // the last goal checked
        public bool LastGoalOk;
        /// <summary>
        /// Starting at -99 makes the first goal check always raycast.
        /// </summary>
        public float LastGoalAt = -99f;
    }

    /// <summary>
    /// Returns the animal's notes, or creates them; Make reads the components only once.
    /// </summary>
    private static Info Of(Character c)
    {
        Info i;
        if (_byChar.TryGetValue(c, out i)) return i;
        i = Make(c);
        _byChar.Add(c, i);
        return i;
    }

    private static Info Of(BaseAI ai)
    {
        Info i;
        if (_byAi.TryGetValue(ai, out i)) return i;
        var c = ai.GetComponent<Character>();
        // Reuses the Character's Info, so both tables share one; an AI without a Character gets an
        // Info with no character, which every check below treats as not kept.
        i = c != null ? Of(c) : Make(null);
        _byAi.Add(ai, i);
        return i;
    }

    private static Info Make(Character? c)
    {
        return new Info
        {
            C = c,
            Nv = c != null ? c.GetComponent<ZNetView>() : null,
            T = c != null ? c.GetComponent<Tameable>() : null,
            M = c != null ? c.GetComponent<MonsterAI>() : null,
            Animal = c != null && c.GetComponent<AnimalAI>() != null,
        };
    }

    // The ship under a character, cached: the one it stands on, else a short
    // raycast down, at most four times a second.
    public static Ship? ShipUnder(Character? c)
    {
        return c == null ? null : ShipUnder(Of(c), Time.time);
    }

    private static Ship? ShipUnder(Info i, float now)
    {
        var c = i.C;
        if (c == null) return null;
        // Leaving all ship volumes clears the cache at once.
        if (c.InNumShipVolumes <= 0) { i.Ship = null; return null; }

        var ship = c.GetStandingOnShip();
        // A ship the character stands on is trusted for 1 s.
        if (ship != null) { i.Ship = ship; i.ShipUntil = now + 1f; return ship; }
        if (i.Ship != null && now < i.ShipUntil) return i.Ship;

        // Otherwise at most one ray every 0.25 s, from 0.5 m above the feet down 2 m, triggers
        // included; a hit is kept for 0.5 s, and between rays the cached ship is dropped once its
        // time runs out.
        if (now >= i.NextRay)
        {
            i.NextRay = now + 0.25f;
            RaycastHit hit;
            ship = Physics.Raycast(c.transform.position + Vector3.up * 0.5f, Vector3.down, out hit, 2f, Mask, QueryTriggerInteraction.Collide)
                ? hit.collider.GetComponentInParent<Ship>()
                : null;
            i.Ship = ship;
            if (ship != null) i.ShipUntil = now + 0.5f;
        }
        else if (now >= i.ShipUntil) i.Ship = null;
        return i.Ship;
    }

    // The deck this animal is kept on, or null to leave it alone: not in a
    // ship volume, a player, not tamed, not owned here, ridden, or not on a ship.
    private static Ship? KeptDeck(Info i)
    {
        var c = i.C;
        if (c == null || c.InNumShipVolumes <= 0 || c.IsPlayer() || !c.IsTamed()) return null;
        var nv = i.Nv;
        // Only the owner of the network object acts on it, so one client keeps each animal.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return null;

        // A ridden animal is its rider's to steer.
        var tam = i.T;
        if (tam != null && tam.HaveRider()) return null;

        return ShipUnder(i, Time.time);
    }

    // Stops a kept animal that follows nobody (a MonsterAI without a follow
    // target, or an AnimalAI).
    internal static bool HoldStill(BaseAI ai)
    {
        if (!NjordTames.DeckKeeping) return false;
        var info = Of(ai);
        var c = info.C;
        if (c == null || c.InNumShipVolumes <= 0) return false;
        // A MonsterAI animal is held only while it follows nobody; without a MonsterAI, only an
        // AnimalAI animal is held.
        if (!(info.M != null ? info.M.GetFollowTarget() == null : info.Animal)) return false;
        if (KeptDeck(info) == null) return false;

        ai.StopMoving();
        NjordTames.StayHeld++;
        return true;
    }

    // Refuses a movement goal that would take a kept animal off its deck.
    internal static bool RefuseGoal(BaseAI ai, Vector3 goal)
    {
        if (!NjordTames.DeckKeeping) return false;
        var info = Of(ai);
        var c = info.C;
        if (c == null || c.InNumShipVolumes <= 0) return false;
        var ship = KeptDeck(info);
        if (ship == null) return false;

        // The answer for the same goal (within 0.5 m) is reused for half a second.
        var now = Time.time;
        bool over;
        if (now - info.LastGoalAt < 0.5f && (goal - info.LastGoal).sqrMagnitude < 0.25f) over = info.LastGoalOk;
        else
        {
            over = OverDeck(goal, ship);
            info.LastGoal = goal; info.LastGoalAt = now; info.LastGoalOk = over;
        }
        // A goal over the deck passes (false); any other goal stops the animal and counts as a
        // refusal.
        if (over) return false;

        ai.StopMoving();
        NjordTames.MoveToRefused++;
        return true;
    }

    // Refuses the jump of a kept animal.
    internal static bool RefuseJump(Character? c)
    {
        // True means the jump is refused.
        if (!NjordTames.DeckKeeping || c == null || c.InNumShipVolumes <= 0 || c.IsPlayer()) return false;
        if (KeptDeck(Of(c)) == null) return false;
        NjordTames.JumpRefused++;
        return true;
    }

    // Whether the goal lies over this ship's deck: a ray straight down from
    // 4 m above the goal (or the ship, if higher) hits this ship within 12 m.
    internal static bool OverDeck(Vector3 goal, Ship deck)
    {
        var origin = goal;
        // E.g. a goal at y 30 on a ship at y 32: the ray starts at 36 and reaches down to 24.
        origin.y = Mathf.Max(goal.y, deck.transform.position.y) + 4f;

        RaycastHit hit;
        return Physics.Raycast(origin, Vector3.down, out hit, 12f, Mask, QueryTriggerInteraction.Collide)
            && hit.collider.GetComponentInParent<Ship>() == deck;
    }
}
