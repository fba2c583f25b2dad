// The stand-in host (not the game's code): the world's prefabs, built under an inactive holder so none of them
// wakes as a live object: the items (ObjectDB), the Hammer with its piece table, and the networked prefabs
// (ZNetScene): the hulls, the trader Haldor, the Wolf and the Player. Each holds only the components, fields and
// child names that the mod reads (the Knarr is built from VikingShip and the Trailership's deck, the trade goods
// from Wood and the Trailership's crate, the Harbourmaster from Haldor).
using System.Collections.Generic;
using UnityEngine;

namespace NjordHost
{
    public static class Prefabs
    {
        public static GameObject Holder;
        public static readonly List<GameObject> Items = new List<GameObject>();
        public static readonly List<GameObject> Net = new List<GameObject>();
        public static GameObject Player;

        public static void Build()
        {
            if (Holder != null) return;
            Holder = new GameObject("_Prefabs");
            Holder.SetActive(false);

            // name, word, weight, stack size
            foreach (var (name, word, weight, stack) in new[]
            {
                ("Wood", "$item_wood", 2f, 50), ("FineWood", "$item_finewood", 2f, 50), ("DeerHide", "$item_deerhide", 1f, 50),
                ("BronzeNails", "$item_bronzenails", 0.5f, 100), ("Resin", "$item_resin", 0.3f, 100),
                ("LeatherScraps", "$item_leatherscraps", 0.5f, 50), ("ElderBark", "$item_elderbark", 2f, 50),
                ("IronNails", "$item_ironnails", 0.5f, 100), ("BlackMetal", "$item_blackmetal", 1f, 30),
                ("LinenThread", "$item_linenthread", 0.2f, 50), ("Coins", "$item_coins", 0.1f, 999),
            })
                Item(name, word, weight, stack, ItemDrop.ItemData.ItemType.Material);

            var hammer = Item("Hammer", "$item_hammer", 2f, 1, ItemDrop.ItemData.ItemType.None);
            var table = ScriptableObject.CreateInstance<PieceTable>();
            table.name = "_HammerPieceTable";
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

            var chest = Part("piece_chest_wood", Holder.transform, Vector3.zero);
            chest.AddComponent<ZNetView>();
            var chestPiece = chest.AddComponent<Piece>();
            chestPiece.m_name = "$piece_chestwood";
            chestPiece.m_icon = Icon("chest_wood_icon");
            chest.AddComponent<Container>().m_name = "$piece_chestwood";
            Net.Add(chest);
            table.m_pieces.Add(chest);

            // name, word, length, beam, mass, health, hold width x height
            foreach (var (name, word, length, beam, mass, health, w, h) in new[]
            {
                ("Raft", "$ship_raft", 5f, 3f, 300f, 300f, 2, 1), ("Karve", "$ship_karve", 10f, 3f, 1000f, 500f, 2, 2),
                ("VikingShip", "$ship_longship", 20f, 5f, 3000f, 1000f, 6, 3),
                ("VikingShip_Ashlands", "$ship_drakkar", 22f, 5.5f, 3500f, 2000f, 7, 3),
                ("Trailership", "$ship_trailership", 22f, 6f, 4000f, 1500f, 8, 4),
            })
            {
                var ship = StubActors.MakeShipPrefab(Holder.transform, name, length, beam, mass, health, w, h);
                ship.GetComponent<Piece>().m_name = word;
                ship.GetComponent<Piece>().m_icon = Icon(name.ToLowerInvariant() + "_icon");
                Hull(ship, length, beam);
                Net.Add(ship);
                table.m_pieces.Add(ship);
            }
            Longship(Find("VikingShip"));
            TraderDeck(Find("Trailership"));
            var shields = Part("shields", Find("VikingShip_Ashlands").transform.Find("ship/visual"), new Vector3(0f, 1f, 0f));
            Model(shields, new Vector3(5.6f, 0.8f, 14f), Vector3.zero, "shieldwood");

            var haldor = StubActors.MakeTraderPrefab(Holder.transform, "Haldor");
            var trader = haldor.GetComponent<Trader>();
            trader.m_name = "$npc_haldor";
            trader.m_items.Add(new Trader.TradeItem { m_prefab = Find("Resin").GetComponent<ItemDrop>(), m_stack = 20, m_price = 50 });
            trader.m_randomTalk.Add("Trade is what keeps me warm.");
            Net.Add(haldor);

            var wolf = StubActors.MakeCreaturePrefab(Holder.transform, "Wolf", 80f);
            wolf.GetComponent<Character>().m_name = "$enemy_wolf";
            Net.Add(wolf);

            Player = StubActors.MakePlayerPrefab(Holder.transform);
            Net.Add(Player);
        }

        public static GameObject Find(string name) => Net.Find(p => p.name == name) ?? Items.Find(p => p.name == name);

        static GameObject Item(string name, string word, float weight, int stack, ItemDrop.ItemData.ItemType type)
        {
            var go = Part(name, Holder.transform, Vector3.zero);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = word;
            shared.m_weight = weight;
            shared.m_maxStackSize = stack;
            shared.m_value = name == "Coins" ? 1 : 0;
            shared.m_itemType = type;
            shared.m_icons = new[] { Icon(name.ToLowerInvariant()) };
            var model = Part("model", go.transform, Vector3.zero);
            model.AddComponent<MeshCollider>().sharedMesh = Model(model, new Vector3(0.3f, 0.3f, 0.3f), Vector3.zero, name.ToLowerInvariant());
            Items.Add(go);
            Net.Add(go);
            return go;
        }

        // The sailing hull's mesh (what the Knarr measures her beam on) and the ship's level-of-detail list.
        static void Hull(GameObject ship, float length, float beam)
        {
            var hull = Part("hull", Part("hull_new", ship.transform.Find("ship/visual"), Vector3.zero).transform, Vector3.zero);
            Model(hull, new Vector3(beam, 1.5f, length), new Vector3(0f, -0.3f, 0f), "hull");
            ship.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { hull.GetComponent<MeshRenderer>() }) });
        }

        // The Longship's own deck (which the Knarr replaces) and her rowing benches.
        static void Longship(GameObject ship)
        {
            Part("Customize", ship.transform.Find("ship/visual"), Vector3.zero);
            var benches = Part("interactive", ship.transform, Vector3.zero);
            foreach (var (bench, z) in new[] { ("bench_fore", 5f), ("bench_mid", 0f), ("bench_aft", -5f) })
            {
                var chair = Part(bench, benches.transform, new Vector3(0f, 0.8f, z)).AddComponent<Chair>();
                chair.m_attachPoint = Part("attach", chair.transform, new Vector3(0f, 0.4f, 0f)).transform;
            }
        }

        // The Trailership's merchant deck: the cargo (a crate among it), the shields and an awning.
        static void TraderDeck(GameObject ship)
        {
            var deck = Part("Customize", ship.transform.Find("ship/visual"), new Vector3(0f, 0.6f, 0f));
            var storage = Part("storage", deck.transform, Vector3.zero);
            storage.layer = LayerMask.NameToLayer("vehicle");
            var cargo = storage.AddComponent<BoxCollider>();
            cargo.center = new Vector3(0f, 0.75f, -1f);
            cargo.size = new Vector3(2.5f, 1.5f, 5f);
            Model(Part("default (4)", storage.transform, new Vector3(0.6f, 1.9f, -1f)), new Vector3(0.8f, 0.8f, 0.8f), Vector3.zero, "crate");
            Model(Part("Shield1", storage.transform, new Vector3(-2.9f, 0.6f, 2f)), new Vector3(0.1f, 0.8f, 0.8f), Vector3.zero, "shield");
            Model(Part("Shield2", storage.transform, new Vector3(2.9f, 0.6f, 2f)), new Vector3(0.1f, 0.8f, 0.8f), Vector3.zero, "shield");
            var awning = Part("ShipTen1", deck.transform, new Vector3(0f, 2.4f, 4f));
            Model(Part("tent", awning.transform, Vector3.zero), new Vector3(3f, 0.2f, 4f), Vector3.zero, "tent");
        }

        static GameObject Part(string name, Transform parent, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        // A box mesh with its renderer and one material.
        static Mesh Model(GameObject go, Vector3 size, Vector3 center, string material)
        {
            // The mesh gets only these eight corner vertices and no triangles, so it has bounds
            // and a material name to match on but no surface to draw, unlike the game's models.
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            var mesh = new Mesh { name = go.name + "_mesh", vertices = corners };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
            return mesh;
        }

        static Sprite Icon(string name)
        {
            // Each icon is a blank 4 by 4 texture that carries only its name, not the game's
            // artwork.
            var sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }
}
