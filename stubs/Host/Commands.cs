// The stand-in host (not the game's code): the player input lines that start with "/": what the player (or the
// world: waves, damage, another player) would do in the game, done through the game types' own members.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace NjordHost
{
    public static class Commands
    {
        const string Usage =
            "/wait <seconds> | /key <KeyCode> | /goto <x> <y> <z> | /give <item> <n> | /spawn <prefab> [tamed] | /look <name> | " +
            "/hover | /use [alt] | /sail <stop|slow|half|full|back> | /steer <-1..1> | /screen | /click [#N] <button text> | /type [#N] <text> | " +
            "/find <name> | /player <id> <name> | /roll <degrees> | /damage <amount> | /quit";

        // Each person's pack while someone else is the local player (/player).
        static readonly Dictionary<long, List<ItemDrop.ItemData>> s_packs = new Dictionary<long, List<ItemDrop.ItemData>>();

        static void Say(string line) => World.Say(line);

        public static void Run(string line)
        {
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Player player = World.Player;
            if (player == null && verb != "/wait" && verb != "/screen" && verb != "/click" && verb != "/type" && verb != "/key" && verb != "/find")
            {
                Say("There is no local player.");
                return;
            }
            switch (verb)
            {
                case "/wait":
                    if (args.Length != 1 || !TryFloat(args[0], out float seconds) || seconds < 0f) { Say("Usage: /wait <seconds>"); return; }
                    World.Wait(seconds);
                    return;
                case "/key":
                    if (args.Length != 1 || !Enum.TryParse(args[0], true, out KeyCode key) || int.TryParse(args[0], out _)) { Say("Usage: /key <KeyCode>, e.g. /key F7"); return; }
                    StubEngine.PressKey(key);
                    return;
                case "/goto":
                    if (args.Length != 3 || !TryFloat(args[0], out float x) || !TryFloat(args[1], out float y) || !TryFloat(args[2], out float z))
                    { Say("Usage: /goto <x> <y> <z>"); return; }
                    player.transform.position = new Vector3(x, y, z);
                    return;
                case "/give":
                    Give(player, args);
                    return;
                case "/spawn":
                    Spawn(player, args);
                    return;
                case "/look":
                    Look(player, rest);
                    return;
                case "/hover":
                    Hover(player);
                    return;
                case "/use":
                    if (args.Length > 1 || (args.Length == 1 && args[0] != "alt")) { Say("Usage: /use [alt]"); return; }
                    if (Hovered(player) == null) return;
                    if (Find<Interactable>(player.GetHoverObject()) == null) { Say($"{player.GetHoverObject().name} cannot be used."); return; }
                    StubActors.Use(player, args.Length == 1);
                    return;
                case "/sail":
                    if (args.Length != 1 || !Enum.TryParse(args[0], true, out Ship.Speed speed) || int.TryParse(args[0], out _))
                    { Say("Usage: /sail <stop|slow|half|full|back>"); return; }
                    if (!StubActors.Sail(player, speed)) Say("You are not steering a ship.");
                    return;
                case "/steer":
                    if (args.Length != 1 || !TryFloat(args[0], out float rudder)) { Say("Usage: /steer <rudder -1 port .. 1 starboard>"); return; }
                    if (player.GetControlledShip() == null) { Say("You are not steering a ship."); return; }
                    StubActors.Steer(player, rudder);
                    return;
                case "/screen":
                    string screen = StubEngine.DescribeScreen();
                    Say(screen.Length > 0 ? screen : "(nothing is drawn)");
                    return;
                case "/click":
                    // #N: the N-th matching button (from 1), as when two buttons read alike.
                    int nth = 1;
                    if (rest.StartsWith("#") && (rest.IndexOf(' ') < 0 || !int.TryParse(rest.Substring(1, rest.IndexOf(' ') - 1), out nth) || nth < 1))
                    { Say("Usage: /click [#N] <button text>"); return; }
                    if (rest.StartsWith("#")) rest = rest.Substring(rest.IndexOf(' ') + 1).Trim();
                    if (rest.Length == 0) { Say("Usage: /click [#N] <button text>"); return; }
                    StubEngine.Click(rest, nth);
                    return;
                case "/type":
                    Type(rest);
                    return;
                case "/find":
                    FindObjects(rest);
                    return;
                case "/player":
                    if (args.Length < 2 || !long.TryParse(args[0], out long id) || id == 0L) { Say("Usage: /player <id> <name>"); return; }
                    BecomePlayer(player, id, rest.Substring(rest.IndexOf(' ') + 1).Trim());
                    return;
                case "/roll":
                    if (args.Length != 1 || !TryFloat(args[0], out float degrees)) { Say("Usage: /roll <degrees>"); return; }
                    if (Hovered(player) == null) return;
                    StubActors.Roll(player.GetHoverObject(), degrees);
                    return;
                case "/damage":
                    if (args.Length != 1 || !TryFloat(args[0], out float amount) || amount < 0f) { Say("Usage: /damage <amount>"); return; }
                    if (Hovered(player) == null) return;
                    if (!StubActors.Damage(player.GetHoverObject(), amount)) Say($"{player.GetHoverObject().name} cannot be damaged.");
                    return;
                default:
                    Say($"Unknown input {verb}. Inputs: {Usage}");
                    return;
            }
        }

        static bool TryFloat(string s, out float f) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        static void Give(Player player, string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[1], out int n) || n <= 0) { Say("Usage: /give <item> <n>"); return; }
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[0]) : null;
            if (item == null || item.GetComponent<ItemDrop>() == null) { Say($"No item named {args[0]}."); return; }
            if (!player.GetInventory().AddItem(item, n)) { Say($"{n} {args[0]} do not fit in the pack."); return; }
            Say($"Given {n} {args[0]}; the pack holds {player.GetInventory().CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}.");
        }

        // In front of the player: a hull clear of him, a creature or item a few metres off; on the ground, or at the
        // water level where the point is over water.
        static void Spawn(Player player, string[] args)
        {
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && args[1] != "tamed")) { Say("Usage: /spawn <prefab> [tamed]"); return; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[0]) : null;
            if (prefab == null) { Say($"No prefab named {args[0]}."); return; }
            bool tamed = args.Length == 2;
            if (tamed && (prefab.GetComponent<Tameable>() == null || prefab.GetComponent<Character>() == null)) { Say($"{args[0]} cannot be tamed."); return; }

            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            Ship ship = prefab.GetComponent<Ship>();
            float distance = ship != null && ship.m_floatCollider != null ? ship.m_floatCollider.size.z * 0.5f + 3f : 3f;
            Vector3 at = player.transform.position + forward * distance;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : World.WaterLevel;
            at.y = Mathf.Max(water, StubEngine.TerrainHeight != null ? StubEngine.TerrainHeight(at.x, at.z) : water);

            GameObject go = tamed
                ? StubActors.SpawnTamed(args[0], at, player)?.gameObject
                : UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(forward));
            // A piece (a hull) is the player's build, as if placed with the Hammer.
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null) piece.SetCreator(player.GetPlayerID());
            Say(go != null ? $"Spawned {go.name} at {V(at)}{(tamed ? ", tamed" : "")}." : $"Could not spawn {args[0]}.");
        }

        static IEnumerable<GameObject> Live(string part) =>
            UnityEngine.Object.FindObjectsOfType<GameObject>()
                .Where(g => g.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);

        static void Look(Player player, string part)
        {
            if (part.Length == 0) { Say("Usage: /look <name>"); return; }
            Vector3 eye = player.transform.position;
            GameObject target = Live(part)
                .Where(g => !g.transform.IsChildOf(player.transform))
                .OrderBy(g => Vector3.Distance(g.transform.position, eye))
                .FirstOrDefault();
            if (target == null) { Say($"Nothing named like {part} is near."); return; }
            StubActors.Hover(player, target);
            Say($"Looking at {Path(target.transform)} {Vector3.Distance(target.transform.position, eye):0.0} m away.");
        }

        static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

        static GameObject Hovered(Player player)
        {
            GameObject go = player.GetHoverObject();
            if (go == null) Say("Nothing is hovered (use /look <name>).");
            return go;
        }

        // The first component of that kind on the object or its parents, as the game finds a hovered object's.
        static T Find<T>(GameObject go) where T : class
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                foreach (Component c in t.GetComponents<Component>())
                    if (c is T found) return found;
            return null;
        }

        static void Hover(Player player)
        {
            GameObject go = Hovered(player);
            if (go == null) return;
            Hoverable hoverable = Find<Hoverable>(go);
            if (hoverable == null) { Say($"{go.name} shows no hover text."); return; }
            Say("Hover name: " + hoverable.GetHoverName());
            Say("Hover text:");
            foreach (string line in (hoverable.GetHoverText() ?? "").Split('\n')) Say("  " + line);
        }

        // The game's text input when it asks, else a text field of the screen (#N: the N-th, from 1).
        static void Type(string text)
        {
            int field = 0;
            if (text.StartsWith("#"))
            {
                int space = text.IndexOf(' ');
                if (space < 0 || !int.TryParse(text.Substring(1, space - 1), out field) || field < 1) { Say("Usage: /type [#N] <text>"); return; }
                text = text.Substring(space + 1);
                field--;
            }
            else if (TextInput.IsVisible())
            {
                TextInput.instance.Submit(text);
                return;
            }
            StubEngine.TypeField(field, text);
        }

        static void FindObjects(string part)
        {
            if (part.Length == 0) { Say("Usage: /find <name>"); return; }
            var found = Live(part).ToList();
            if (found.Count == 0 && HammerPieces(part) == 0) { Say($"No live object is named like {part}."); return; }
            foreach (GameObject go in found.Take(50))
            {
                string line = $"{Path(go.transform)} at {V(go.transform.position)}";
                var wear = go.GetComponent<WearNTear>();
                if (wear != null) line += $" health {wear.GetHealth():0.#}/{wear.m_health:0.#}";
                var body = go.GetComponent<Rigidbody>();
                if (body != null && go.GetComponent<Ship>() != null) line += $" mass {body.mass:0.#}";
                var view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) line += $" rotation {V(go.transform.eulerAngles)} owner {view.GetZDO().GetOwner()}";
                Say(line);
            }
            if (found.Count > 50) Say($"... and {found.Count - 50} more.");
        }

        // The Hammer's pieces named like it (when no live object is), as its build menu lists them: place, name, word, cost.
        static int HammerPieces(string part)
        {
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table == null) return 0;
            int listed = 0;
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                Piece piece = table.m_pieces[i] != null ? table.m_pieces[i].GetComponent<Piece>() : null;
                if (piece == null) continue;
                string word = Localization.instance.Localize(piece.m_name);
                if (piece.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0 && word.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string cost = string.Join(", ", piece.m_resources.Where(r => r.m_resItem != null).Select(r => $"{r.m_resItem.name} {r.m_amount}"));
                Say($"Hammer piece {i + 1} of {table.m_pieces.Count}: {piece.name} \"{word}\" after {(i > 0 && table.m_pieces[i - 1] != null ? table.m_pieces[i - 1].name : "nothing")}, cost {(cost.Length > 0 ? cost : "nothing")}");
                listed++;
            }
            return listed;
        }

        // The local player becomes another person in the same world: another id and name, and that person's pack.
        static void BecomePlayer(Player player, long id, string name)
        {
            player.StopDoodadControl();
            Inventory pack = player.GetInventory();
            s_packs[player.GetPlayerID()] = pack.GetAllItems().ToList();
            foreach (ItemDrop.ItemData item in s_packs[player.GetPlayerID()]) pack.RemoveItem(item);
            if (s_packs.TryGetValue(id, out var items))
                foreach (ItemDrop.ItemData item in items) pack.AddItem(item, item.m_gridPos);
            player.SetPlayerID(id, name);
            Say($"You are now {name} ({id}).");
        }
    }
}
