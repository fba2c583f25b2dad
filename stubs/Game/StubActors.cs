// Stand-in helper (not the game's code): the actor stand-ins' work after each physics step (characters move,
// ships' trigger volumes are checked, owned transforms are written to their ZDOs), the host's entry points for
// player input on actors, and builders for the actor prefabs as these stand-ins read them.
using UnityEngine;

public static partial class StubActors
{
    static bool s_hooked;

    public static void Hook()
    {
        if (s_hooked) return;
        s_hooked = true;
        StubEngine.PhysicsStepped += AfterPhysicsStep;
    }

    static void AfterPhysicsStep()
    {
        Character.StubStepAll(Time.fixedDeltaTime);
        Ship.StubCheckTriggersAll();
        ZSyncTransform.StubSyncAll();
    }

    // ---- Host entry points: input the game would take from the player or the world ----

    // The object the player looks at, and the creature it belongs to (the game's crosshair).
    public static void Hover(Player player, GameObject go)
    {
        player.m_hovering = go;
        player.m_hoveringCreature = go != null ? go.GetComponentInParent<Character>() : null;
    }

    static T Find<T>(GameObject go) where T : class
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            foreach (var c in t.GetComponents<Component>())
                if (c is T found) return found;
        return null;
    }

    // Use (or alt-use) the hovered object; false when it cannot be used.
    public static bool Use(Player player, bool alt)
    {
        var target = Find<Interactable>(player.GetHoverObject());
        return target != null && target.Interact(player, false, alt);
    }

    // Sets the sail of the ship the player steers, by pressing forward/back as a helmsman does (one press per
    // physics step); false when the player is not at a helm.
    public static bool Sail(Player player, Ship.Speed speed) => player.StubSail(speed);

    // Holds the rudder (-1 port .. 1 starboard) while the player steers.
    public static void Steer(Player player, float rudder) => player.StubSteer(rudder);

    // A wave rolls the object (its body's root) about its forward axis.
    public static bool Roll(GameObject go, float degrees)
    {
        if (go == null) return false;
        Rigidbody body = go.GetComponentInParent<Rigidbody>();
        Transform t = body != null ? body.transform : go.transform;
        t.rotation = Quaternion.AngleAxis(degrees, t.forward) * t.rotation;
        if (body != null) body.angularVelocity = Vector3.zero;
        return true;
    }

    // Damage dealt to the object's WearNTear; false when it has none.
    public static bool Damage(GameObject go, float amount)
    {
        var wear = go != null ? go.GetComponentInParent<WearNTear>() : null;
        if (wear == null) return false;
        var hit = new HitData { m_point = wear.transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = amount;
        wear.Damage(hit);
        return true;
    }

    // Spawns a scene prefab as a tamed creature that follows the given player (null: it stays).
    public static Character SpawnTamed(string prefab, Vector3 position, Player follow)
    {
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (source == null || source.GetComponent<Character>() == null) return null;
        GameObject go = Object.Instantiate(source, position, Quaternion.identity);
        go.GetComponent<Character>().SetTamed(true);
        var ai = go.GetComponent<MonsterAI>();
        if (ai != null && follow != null) ai.SetFollowTarget(follow.gameObject);
        return go.GetComponent<Character>();
    }

    // ---- Prefab builders: the parts these stand-ins read, made under an inactive holder ----

    static GameObject Part(string name, Transform parent, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go;
    }

    static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = center; box.size = size; box.isTrigger = trigger;
        return box;
    }

    // A hull: root at her waterline (ZNetView, Rigidbody, Ship, WearNTear, Piece, ZSyncTransform), her deck
    // (ship/colliders/hullcullider, top 0.6 m above the water), the float collider, two overlapping boarding
    // volumes (fore and aft), the hold, the helm at the stern with its attach point, and the mast with the sail's
    // furl points. Meshes under ship/visual are the host's to add.
    public static GameObject MakeShipPrefab(Transform holder, string name, float length, float beam, float mass, float health, int holdWidth, int holdHeight)
    {
        int vehicle = LayerMask.NameToLayer("vehicle");
        var root = Part(name, holder, Vector3.zero);
        root.layer = vehicle;
        root.AddComponent<ZNetView>();
        root.AddComponent<Rigidbody>().mass = mass;
        var ship = root.AddComponent<Ship>();
        root.AddComponent<WearNTear>().m_health = health;
        root.AddComponent<Piece>().m_name = name;
        root.AddComponent<ZSyncTransform>();

        var hull = Part("ship", root.transform, Vector3.zero);
        Part("visual", hull.transform, Vector3.zero);
        var deck = Part("hullcullider", Part("colliders", hull.transform, Vector3.zero).transform, Vector3.zero);
        deck.layer = vehicle;
        Box(deck, new Vector3(0f, 0.1f, 0f), new Vector3(beam, 1f, length), false);
        var floater = Part("FloatCollider", root.transform, Vector3.zero);
        ship.m_floatCollider = Box(floater, Vector3.zero, new Vector3(beam, 1.2f, length), true);
        var fore = Part("OnboardTrigger", root.transform, new Vector3(0f, 1.5f, length * 0.2f));
        Box(fore, Vector3.zero, new Vector3(beam + 1f, 4f, length * 0.6f + 1f), true);
        var aft = Part("OnboardTrigger (1)", root.transform, new Vector3(0f, 1.5f, -length * 0.2f));
        Box(aft, Vector3.zero, new Vector3(beam + 1f, 4f, length * 0.6f + 1f), true);

        var hold = Part("piece_chest", root.transform, new Vector3(0f, 0.6f, -length * 0.15f)).AddComponent<Container>();
        hold.m_name = "Hold"; hold.m_width = holdWidth; hold.m_height = holdHeight;

        var helm = Part("rudder", root.transform, new Vector3(0f, 0.6f, -length * 0.5f + 1f));
        var controls = helm.AddComponent<ShipControlls>();
        controls.m_ship = ship;
        controls.m_attachPoint = Part("attachpoint", helm.transform, Vector3.zero).transform;
        ship.m_shipControlls = controls;

        var mast = Part("mast", root.transform, new Vector3(0f, 0.6f, length * 0.1f));
        ship.m_mastObject = mast;
        var sail = Part("Sail", mast.transform, Vector3.zero);
        ship.m_sailUnfurledPosition = Part("sail_full", sail.transform, new Vector3(0f, 2f, 0f)).transform;
        ship.m_sailMidfurledPosition = Part("sail_mid", sail.transform, new Vector3(0f, 4f, 0f)).transform;
        ship.m_sailFurledPosition = Part("sail_furled", sail.transform, new Vector3(0f, 6f, 0f)).transform;
        var bottom = Part("sail_bottom", sail.transform, new Vector3(0f, 2f, 0f));
        ship.m_sailBottomTransform = bottom.transform;
        Part("left_bottom", bottom.transform, new Vector3(-beam * 0.4f, -0.2f, 0f));
        Part("right_bottom", bottom.transform, new Vector3(beam * 0.4f, -0.2f, 0f));
        return root;
    }

    // A creature that can be tamed (ZNetView, Character, Tameable, MonsterAI, ZSyncTransform, its capsule).
    public static GameObject MakeCreaturePrefab(Transform holder, string name, float health)
    {
        var go = Part(name, holder, Vector3.zero);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f; capsule.height = 1.1f; capsule.center = new Vector3(0f, 0.55f, 0f);
        var c = go.AddComponent<Character>();
        c.m_name = name; c.m_health = health; c.m_runSpeed = 7f;
        go.AddComponent<Tameable>();
        go.AddComponent<MonsterAI>();
        go.AddComponent<ZSyncTransform>();
        return go;
    }

    // The player (ZNetView, Player, ZSyncTransform, its capsule).
    public static GameObject MakePlayerPrefab(Transform holder)
    {
        var go = Part("Player", holder, Vector3.zero);
        go.layer = LayerMask.NameToLayer("player");
        go.AddComponent<ZNetView>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f; capsule.height = 1.8f; capsule.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<Player>();
        go.AddComponent<ZSyncTransform>();
        return go;
    }

    // A trader (ZNetView, Trader, SnapToGround, her capsule); her wares are the host's to add.
    public static GameObject MakeTraderPrefab(Transform holder, string name)
    {
        var go = Part(name, holder, Vector3.zero);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.5f; capsule.height = 2f; capsule.center = new Vector3(0f, 1f, 0f);
        var trader = go.AddComponent<Trader>();
        trader.m_name = name;
        trader.m_randomGreets.Add("Welcome, traveller.");
        trader.m_randomGoodbye.Add("Safe travels.");
        trader.m_randomStartTrade.Add("Have a look.");
        go.AddComponent<SnapToGround>();
        return go;
    }
}
