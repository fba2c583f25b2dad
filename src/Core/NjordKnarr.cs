using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// A trading ship: the Trailership's merchant deck carried on the Longship's hull,
    /// sail and helm.
    /// </summary>
    public static class NjordKnarr
    {
        /// <summary>
        /// The Knarr is registered under the Trailership's own name, so it takes that ship's place
        /// in the prefab list, in the name map and on the Hammer, instead of appearing beside it.
        /// </summary>
        public const string PrefabName = "Trailership";
        private const string DonorName = "VikingShip";
        public const string NameToken = "njord_knarr";
        public const string DescriptionToken = "njord_knarr_description";

        private static GameObject _prefab;
        private static GameObject _holder;
        private static bool _buildFailed;

        /// <summary>How far each side of the hull is brought in, in metres.</summary>
        public const float RailInset = 0.025f;
        /// <summary>Headroom kept between the awnings and the sail's foot, and around the cargo.</summary>
        public const float AwningClearance = 0.3f;

        public static GameObject Prefab => _prefab;
        /// <summary>
        /// The Knarr counts as enabled until the config entry exists.
        /// </summary>
        public static bool Enabled => NjordConfig.Knarr_Enable == null || NjordConfig.Knarr_Enable.Value;

        /// <summary>True for a ship that carries the Knarr mark.</summary>
        public static bool IsKnarr(Component c) =>
            c != null && c.GetComponentInParent<NjordKnarrMark>() != null;
        /// <summary>
        /// This overload checks only the ship's own object.
        /// </summary>
        public static bool IsKnarr(Ship ship) =>
            ship != null && ship.GetComponent<NjordKnarrMark>() != null;

        /// <summary>Call whenever the prefab list is known: builds the prefab from the
        /// world's own Trailership and Longship and puts it in the list and the name map.</summary>
        public static void EnsureRegistered(ZNetScene scene)
        {
            if (scene == null || !Enabled) return;
            try
            {
                // Built once; a failed build is not tried again.
                if (_prefab == null && !_buildFailed)
                {
                    _prefab = Build(scene);
                    // A null result sets the flag, so later calls return early instead of retrying
                    // and warning each time.
                    _buildFailed = _prefab == null;
                }
                if (_prefab == null) return;
                Swap(scene, _prefab);
                AddToHammer();
            }
            catch (Exception e) { NjordDebug.Warn($"[Knarr] Could not register the Knarr: {e}"); }
        }

        // The prefab list and the name map both have to point at the Knarr, so it is
        // stitched into both.
        private static void Swap(ZNetScene scene, GameObject prefab)
        {
            // m_namedPrefabs is keyed by the stable hash of the prefab name.
            int hash = StringExtensionMethods.GetStableHashCode(PrefabName);
            int at = scene.m_prefabs.FindIndex(p => p != null && p.name == PrefabName);
            // The Knarr replaces the entry in place, so the list keeps its order.
            if (at >= 0) scene.m_prefabs[at] = prefab;
            else scene.m_prefabs.Add(prefab);
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            named[hash] = prefab;
        }

        /// <summary>Lists the Knarr on the Hammer next to the Longship.</summary>
        public static void AddToHammer()
        {
            if (_prefab == null || ObjectDB.instance == null) return;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            var pieces = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (pieces == null) return;
            // Drops any other piece with the Knarr's name, such as the Trailership or a Knarr from
            // an earlier build, so the Hammer lists exactly one.
            pieces.m_pieces.RemoveAll(p => p != null && p.name == PrefabName && p != _prefab);
            if (!pieces.m_pieces.Contains(_prefab))
            {
                int donor = pieces.m_pieces.FindIndex(p => p != null && p.name == DonorName);
                // The Knarr goes right after the Longship, or at the end if the Longship is not
                // listed.
                if (donor >= 0) pieces.m_pieces.Insert(donor + 1, _prefab);
                else pieces.m_pieces.Add(_prefab);
            }
            ApplyRecipe();
        }

        /// <summary>Writes Knarr_Recipe to the piece's requirements. Called at registration
        /// and again if the config changes afterwards.</summary>
        public static void ApplyRecipe()
        {
            if (_prefab == null || ObjectDB.instance == null) return;
            var piece = _prefab.GetComponent<Piece>();
            if (piece == null) return;

            string text = NjordConfig.Knarr_Recipe != null ? NjordConfig.Knarr_Recipe.Value : "";
            NjordShipyardCosts.Cost cost = NjordShipyardCosts.Parse(text);
            var reqs = new List<Piece.Requirement>();
            if (cost.IsValid)
                foreach (var f in cost.Lines)
                {
                    var p = ObjectDB.instance.GetItemPrefab(f.Prefab);
                    var drop = p != null ? p.GetComponent<ItemDrop>() : null;
                    if (drop == null) continue;
                    // Each level adds one of every item, and the materials come back when the ship
                    // is dismantled.
                    reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = f.Amount, m_amountPerLevel = 1, m_recover = true });
                }

            // A recipe that parses but names no known item also ends up here. The piece keeps its
            // current resources, which are the Longship's until a recipe first applies.
            if (reqs.Count == 0)
            {
                NjordDebug.Warn($"[Knarr] Knarr_Recipe \"{text}\" names nothing this world has ({cost.Error}); the hammer keeps the last good recipe.");
                return;
            }
            piece.m_resources = reqs.ToArray();
        }

        private static GameObject Build(ZNetScene scene)
        {
            var donorShip = scene.GetPrefab(DonorName);
            var deckShip = scene.GetPrefab(PrefabName);
            if (deckShip == null || donorShip == null)
            {
                NjordDebug.Warn($"[Knarr] {(deckShip == null ? PrefabName : DonorName)} is not in this world's prefab list; the Knarr cannot be built.");
                return null;
            }

            // Already built against this world's prefabs (a second EnsureRegistered)
            if (deckShip.GetComponent<NjordKnarrMark>() != null) return deckShip;

            // The copy is made inside an inactive holder, so it never wakes up as a live ship.
            _holder = new GameObject("Njord_KnarrHolder");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            // The false argument places the copy at the holder's origin with its local pose. The
            // holder is kept across scene loads, so the prefab survives as long as _prefab refers
            // to it.
            var knarr = UnityEngine.Object.Instantiate(donorShip, _holder.transform, false);
            knarr.name = PrefabName;
            knarr.AddComponent<NjordKnarrMark>();
            knarr.AddComponent<NjordKnarrNet>();

            var sourceDeck = deckShip.transform.Find("ship/visual/Customize");
            var knarrHull = knarr.transform.Find("ship/visual");
            if (sourceDeck == null || knarrHull == null)
            {
                NjordDebug.Warn("[Knarr] The Trailership's deck (ship/visual/Customize) or the Longship's ship/visual is missing; the Knarr is not built.");
                UnityEngine.Object.Destroy(knarr);
                return null;
            }

            // The deck from the Trailership, hull from the Longship.
            var stale = knarrHull.Find("Customize");
            // This is removed at once, not at the end of the frame, so the ship never has two
            // children named Customize, and its renderers are already gone when the LOD list is
            // rebuilt.
            if (stale != null) UnityEngine.Object.DestroyImmediate(stale.gameObject);
            var deck = UnityEngine.Object.Instantiate(sourceDeck.gameObject, knarrHull, false);
            deck.name = "Customize";
            // The deck keeps the same pose relative to the Knarr's root that it had relative to
            // the Trailership's root. Only the offset is carried over, not the Trailership's world
            // position.
            deck.transform.position = knarr.transform.TransformPoint(deckShip.transform.InverseTransformPoint(sourceDeck.position));
            deck.transform.rotation = knarr.transform.rotation * (Quaternion.Inverse(deckShip.transform.rotation) * sourceDeck.rotation);
            // The hull is brought in a little on each side.
            NarrowHull(knarr, RailInset);
            // The sail's foot is lifted clear of the deck's awnings.
            ReefOverAwnings(knarr, deck);
            FillShields(scene, deck);
            // The Longship's benches that sit inside the cargo go
            ClearDeckForCargo(knarr, deck);
            // The deck's renderers join the ship's first LOD.
            AddToLod(knarr, deck);

            var piece = knarr.GetComponent<Piece>();
            if (piece != null) { piece.m_name = "$njord_knarr"; piece.m_description = "$njord_knarr_description"; }
            var rb = knarr.GetComponent<Rigidbody>();
            if (rb != null && NjordConfig.Knarr_Mass != null) rb.mass = NjordConfig.Knarr_Mass.Value;
            // Stronger hull, and a hold with the Knarr's name.
            var wear = knarr.GetComponent<WearNTear>();
            // Max keeps a tougher donor hull as it is, and raises a weaker one to 1500.
            if (wear != null) wear.m_health = Mathf.Max(wear.m_health, 1500f);
            var chest = knarr.GetComponentInChildren<Container>(true);
            if (chest != null) chest.m_name = "$njord_knarr";

            NjordDebug.Log($"[Knarr] Built the Knarr: the Longship hull, sail and helm carrying the Trailership's merchant deck " +
                           $"({deck.GetComponentsInChildren<Renderer>(true).Length} renderers).");
            return knarr;
        }

        // --- Hull fineness ---

        /// <summary>Half the hull's beam before the narrowing, in the ship root's space.</summary>
        public static float HalfBeamBefore { get; private set; }
        public static float HalfBeamAfter { get; private set; }

        /// <summary>
        /// Brings the hull, its colliders, the ladders and the float collider in by
        /// <paramref name="inset"/> on each side.
        /// </summary>
        private static void NarrowHull(GameObject knarr, float inset)
        {
            var root = knarr.transform;
            float beam = HalfWidth(root, root.Find("ship/visual/hull_new/hull"));
            HalfBeamBefore = beam;
            HalfBeamAfter = beam;
            // HalfWidth returns 0 when the mesh is missing, which also lands here. The margin
            // keeps the width factor well above zero.
            if (beam <= inset + 0.10f)
            {
                NjordDebug.Warn($"[Knarr] Could not measure the hull's beam ({beam:0.000} m); it keeps the Longship's.");
                return;
            }
            // With a half beam of 2.000 m and an inset of 0.025 m, w = 1.975 / 2.000 = 0.9875.
            float w = (beam - inset) / beam;
            foreach (string rel in new[]
            {
                // The sailing hull, and the worn and broken ones
                "ship/visual/hull_new", "ship/visual/hull_worn", "ship/visual/hull_broken",
                "ship/visual/watermask",
                // The hull colliders
                "ship/colliders/front_collider", "ship/colliders/head_collider", "ship/colliders/hullcullider",
                "ship/colliders/aft_collider", "ship/colliders/left_side", "ship/colliders/left_side (1)"
            })
            {
                Transform t = root.Find(rel);
                if (t != null) ScaleAcrossBeam(root, t, w);
            }
            // Where the ladders stand on the wall
            foreach (string rel in new[] { "interactive/ladder_left", "interactive/ladder_right" })
            {
                Transform t = root.Find(rel);
                if (t != null) MoveAcrossBeam(root, t, w);
            }
            // The float collider spans the beam
            var ship = knarr.GetComponent<Ship>();
            if (ship != null && ship.m_floatCollider != null)
            {
                Vector3 s = ship.m_floatCollider.size;
                // Across the beam is taken to be the collider's x.
                ship.m_floatCollider.size = new Vector3(s.x * w, s.y, s.z);
            }
            // The beam is measured again, so the logged width reflects what the scaling actually
            // did.
            HalfBeamAfter = HalfWidth(root, root.Find("ship/visual/hull_new/hull"));

            NjordDebug.Log($"[Knarr] Hull brought in {inset * 1000f:0} mm a side: beam {HalfBeamBefore * 2f:0.000} m -> {HalfBeamAfter * 2f:0.000} m.");
        }

        // --- The rig over the awnings ---

        /// <summary>The top of the awnings, in the root's space.</summary>
        public static float AwningTop { get; private set; }
        public static float SailFootBefore { get; private set; }
        public static float SailFootAfter { get; private set; }

        /// <summary>
        /// Lifts the unfurled sail so its foot clears the Trailership's awnings by
        /// AwningClearance, and puts the half-furled pose midway.
        /// </summary>
        private static void ReefOverAwnings(GameObject knarr, GameObject deck)
        {
            var ship = knarr.GetComponent<Ship>();
            var root = knarr.transform;
            if (ship == null || ship.m_sailUnfurledPosition == null || ship.m_sailFurledPosition == null || ship.m_sailBottomTransform == null)
            {
                NjordDebug.Warn("[Knarr] The sail has no furl points; it is not reefed.");
                return;
            }
            // With no awnings found, this is 0, so only a foot below the root's origin plus
            // AwningClearance is raised.
            AwningTop = Awnings(root, deck).Select(b => b.max.y).DefaultIfEmpty(0f).Max();
            float below = FootBelowBottom(ship, root);
            // The unfurled point sits at the sail's bottom transform. Subtracting how far the
            // corners hang below it gives the foot's height when fully open.
            float foot = root.InverseTransformPoint(ship.m_sailUnfurledPosition.position).y - below;
            SailFootBefore = foot;
            float wanted = AwningTop + AwningClearance;
            // The sail is only ever raised, never lowered.
            if (foot >= wanted)
            {
                SailFootAfter = foot;
                return;
            }
            Transform unfurled = ship.m_sailUnfurledPosition;
            Transform furled = ship.m_sailFurledPosition;
            Vector3 open = root.InverseTransformPoint(unfurled.position);
            // With awnings topping out at 2.10 m, wanted is 2.40 m. A foot at 2.00 m lifts the
            // open pose by 0.40 m.
            open.y += wanted - foot;
            unfurled.position = root.TransformPoint(open);
            if (ship.m_sailMidfurledPosition != null)
            {
                Vector3 closed = root.InverseTransformPoint(furled.position);
                Vector3 mid = root.InverseTransformPoint(ship.m_sailMidfurledPosition.position);
                // Only the height changes. The half-furled pose sits halfway between the furled
                // height and the new open height.
                mid.y = Mathf.Lerp(closed.y, open.y, 0.5f);
                ship.m_sailMidfurledPosition.position = root.TransformPoint(mid);
            }
            SailFootAfter = wanted;
            NjordDebug.Log($"[Knarr] Sail reefed over the awnings: foot {foot:0.00} m -> {wanted:0.00} m (awnings top out at {AwningTop:0.00} m).");
        }

        /// <summary>The bounds of every active awning mesh on the deck, in the root's space.</summary>
        public static List<Bounds> Awnings(Transform root, GameObject deck)
        {
            var list = new List<Bounds>();
            foreach (MeshFilter mf in deck.GetComponentsInChildren<MeshFilter>(true))
            {
                // A mesh's parent is treated as the awning piece, except when that parent is the
                // deck root itself. The name and active tests apply to that piece.
                Transform owner = mf.transform.parent != null && mf.transform.parent != deck.transform ? mf.transform.parent : mf.transform;
                if (!owner.gameObject.activeSelf || !mf.gameObject.activeSelf || mf.sharedMesh == null
                    || !owner.name.StartsWith("ShipTen", StringComparison.Ordinal)) continue;
                // Starting from the centre with zero size and taking in all eight transformed
                // corners gives a root-aligned box around a mesh that may be rotated.
                var bounds = new Bounds(root.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center)), Vector3.zero);
                foreach (Vector3 corner in Corners(mf.sharedMesh.bounds))
                    bounds.Encapsulate(root.InverseTransformPoint(mf.transform.TransformPoint(corner)));
                list.Add(bounds);
            }
            return list;
        }

        /// <summary>How far the sail's lowest corner hangs below its bottom transform, with a margin.</summary>
        public static float FootBelowBottom(Ship ship, Transform root)
        {
            Transform bottom = ship.m_sailBottomTransform;
            float bottomY = root.InverseTransformPoint(bottom.position).y;
            float lowest = bottomY;
            foreach (Transform t in ship.m_mastObject.GetComponentsInChildren<Transform>(true))
                if (t.name == "left_bottom" || t.name == "right_bottom")
                    lowest = Mathf.Min(lowest, root.InverseTransformPoint(t.position).y);
            // The result is never below 0.15, because the lowest point starts at the bottom
            // transform's height.
            return bottomY - lowest + 0.15f;
        }

        /// <summary>The height of the sail's foot in the ship's own space.</summary>
        public static float SailFoot(Ship ship)
        {
            Transform root = ship.transform;
            return root.InverseTransformPoint(ship.m_sailBottomTransform.position).y - FootBelowBottom(ship, root);
        }

        /// <summary>Gives the deck's shields the Ashlands longship's shield wood, or an opaque
        /// copy of their own material where that ship is missing.</summary>
        private static void FillShields(ZNetScene scene, GameObject deck)
        {
            Material wood = null;
            var ashlands = scene.GetPrefab("VikingShip_Ashlands");
            if (ashlands != null)
                wood = ashlands.GetComponentsInChildren<MeshRenderer>(true)
                    .SelectMany(r => r.sharedMaterials)
                    .FirstOrDefault(m => m != null && m.name == "shieldwood");
            var storage = deck.transform.Find("storage");
            if (storage == null) return;
            int filled = 0;
            foreach (MeshRenderer r in storage.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!r.name.StartsWith("Shield", StringComparison.Ordinal)) continue;
                Material mat = wood;
                if (mat == null && r.sharedMaterial != null)
                {
                    // Only the first shield without Ashlands wood makes this copy. Setting wood
                    // means every later shield shares it.
                    mat = new Material(r.sharedMaterial) { name = "shieldwood_knarr" };
                    // A cutoff of 0 keeps every texel, so the shield draws solid.
                    mat.SetFloat("_Cutoff", 0f);
                    mat.SetFloat("_Glossiness", 0.2f);
                    wood = mat;
                }
                if (mat == null) continue;
                r.sharedMaterial = mat;
                filled++;
            }
            NjordDebug.Log($"[Knarr] Filled {filled} shields with {(wood != null ? wood.name : "nothing")}.");
        }

        /// <summary>Scales whichever local axis lies across the beam by w, and moves the
        /// transform in by the same factor.</summary>
        public static void ScaleAcrossBeam(Transform root, Transform t, float w)
        {
            // This finds which of the transform's local axes points most nearly along the root's
            // x, the beam. That axis gets the scale, whatever the part's rotation.
            Quaternion rel = Quaternion.Inverse(root.rotation) * t.rotation;
            float ax = Mathf.Abs((rel * Vector3.right).x);
            float ay = Mathf.Abs((rel * Vector3.up).x);
            float az = Mathf.Abs((rel * Vector3.forward).x);
            Vector3 scale = t.localScale;
            if (ax >= ay && ax >= az) scale.x *= w;
            else if (ay >= az) scale.y *= w;
            else scale.z *= w;
            t.localScale = scale;
            // The part's position is pulled toward the centreline by the same factor, so
            // off-centre pieces stay flush with the narrowed hull.
            MoveAcrossBeam(root, t, w);
        }

        public static void MoveAcrossBeam(Transform root, Transform t, float w)
        {
            Vector3 p = root.InverseTransformPoint(t.position);
            // A part 1.000 m out with w = 0.9875 ends up 0.9875 m out. Height and length are
            // unchanged.
            p.x *= w;
            t.position = root.TransformPoint(p);
        }

        /// <summary>The farthest a mesh's bounds reach from the centreline, in the root's space.</summary>
        public static float HalfWidth(Transform root, Transform t)
        {
            Mesh mesh = t != null ? t.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh == null) return 0f;
            float half = 0f;
            foreach (Vector3 corner in Corners(mesh.bounds))
                half = Mathf.Max(half, Mathf.Abs(root.InverseTransformPoint(t.TransformPoint(corner)).x));
            return half;
        }

        /// <summary>The nearest a mesh's bounds come to the centreline, in the root's space.</summary>
        public static float InnerEdge(Transform root, Transform t)
        {
            Mesh mesh = t.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return 0f;
            // A mesh always yields eight corners, so MaxValue never survives.
            float inner = float.MaxValue;
            foreach (Vector3 corner in Corners(mesh.bounds))
                inner = Mathf.Min(inner, Mathf.Abs(root.InverseTransformPoint(t.TransformPoint(corner)).x));
            return inner;
        }

        public static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bit 0 of i picks min or max x, bit 1 picks y and bit 2 picks z. For example, i = 5
            // is (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
                yield return new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
        }

        /// <summary>Removes every bench whose seat lies inside the cargo's box colliders.</summary>
        private static void ClearDeckForCargo(GameObject knarr, GameObject deck)
        {
            var storage = deck.transform.Find("storage");
            if (storage == null) return;
            var cargo = new List<Bounds>();
            foreach (Collider col in storage.GetComponentsInChildren<Collider>(true))
            {
                var box = col as BoxCollider;
                if (box == null) continue;
                Vector3 center = box.transform.TransformPoint(box.center);
                Vector3 size = Vector3.Scale(box.size, box.transform.lossyScale);
                // These boxes are aligned to the world axes and sized with the absolute lossy
                // scale, so a negative scale still gives a positive size. The clearance pads each
                // axis by 0.15 m on either side.
                cargo.Add(new Bounds(center, new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) + Vector3.one * AwningClearance));
            }
            foreach (Chair chair in knarr.GetComponentsInChildren<Chair>(true).ToList())
            {
                // A bench without an attach point is tested at its own position.
                Vector3 seat = chair.m_attachPoint != null ? chair.m_attachPoint.position : chair.transform.position;
                if (!cargo.Any(b => b.Contains(seat))) continue;
                NjordDebug.Log($"[Knarr] Removed the bench '{chair.name}': it sits inside the cargo.");
                // The bench goes at once, so its renderers are already null when the LOD list is
                // rebuilt.
                UnityEngine.Object.DestroyImmediate(chair.gameObject);
            }
        }

        private static void AddToLod(GameObject knarr, GameObject deck)
        {
            var group = knarr.GetComponent<LODGroup>();
            if (group == null) return;
            LOD[] lods = group.GetLODs();
            if (lods.Length == 0) return;
            // Null entries are dropped here, which removes renderers destroyed with the old
            // Customize and the cleared benches.
            var renderers = new List<Renderer>(lods[0].renderers.Where(r => r != null));
            // Particle renderers are left out of the LOD.
            renderers.AddRange(deck.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)));
            lods[0].renderers = renderers.ToArray();
            group.SetLODs(lods);
        }

        // --- The hold ---

        /// <summary>Sizes a Knarr's hold from Knarr_HoldWidth and Knarr_HoldHeight.</summary>
        public static void SizeHold(Container container)
        {
            if (!Enabled || container == null || !IsKnarr(container)) return;
            int width = NjordConfig.Knarr_HoldWidth != null ? NjordConfig.Knarr_HoldWidth.Value : 8;
            int height = NjordConfig.Knarr_HoldHeight != null ? NjordConfig.Knarr_HoldHeight.Value : 5;
            // Whatever the config says, each side of the grid is held between 1 and 8 cells.
            container.m_width = Mathf.Clamp(width, 1, 8);
            container.m_height = Mathf.Clamp(height, 1, 8);
        }

        /// <summary>The weight in the ship's hold, read at most once a second.</summary>
        public static float HoldWeight(Ship ship)
        {
            if (ship == null) return 0f;
            // Each ship's weight is read at most once a second. Within that second the stored
            // value is returned, even if the hold changes.
            if (_weights.TryGetValue(ship, out var cached) && Time.time - cached.Item1 < 1f) return cached.Item2;
            float weight = 0f;
            // Only an active container is found here, unlike the build step, which includes
            // inactive ones.
            var container = ship.GetComponentInChildren<Container>();
            Inventory inventory = container != null ? container.GetInventory() : null;
            if (inventory != null) weight = inventory.GetTotalWeight();
            // Past 64 ships, the whole cache is dropped, so ships that no longer exist do not pile
            // up. Every ship is then read fresh.
            if (_weights.Count > 64) _weights.Clear();
            _weights[ship] = (Time.time, weight);
            return weight;
        }

        /// <summary>The speed factor the cargo leaves a Knarr; 1 for every other ship.</summary>
        public static float CargoSpeedFactor(Ship ship)
        {
            if (!IsKnarr(ship)) return 1f;
            float light = NjordConfig.Knarr_CargoLightKg != null ? NjordConfig.Knarr_CargoLightKg.Value : 300f;
            float heavy = NjordConfig.Knarr_CargoHeavyKg != null ? NjordConfig.Knarr_CargoHeavyKg.Value : 1500f;
            float floor = NjordConfig.Knarr_CargoHeavySpeed != null ? NjordConfig.Knarr_CargoHeavySpeed.Value : 0.7f;
            return CargoFactor(HoldWeight(ship), light, heavy, floor);
        }

        /// <summary>1 up to the light weight, falling to the floor at the heavy weight.</summary>
        public static float CargoFactor(float kg, float light, float heavy, float floor)
        {
            // A floor outside 0 to 1 is clamped, so cargo can neither speed the ship up nor stop
            // it completely.
            floor = Mathf.Clamp01(floor);
            // With heavy at or below light, there is no ramp. The factor jumps straight to the
            // floor once the weight passes light.
            if (heavy <= light) return kg > light ? floor : 1f;
            // With light 300, heavy 1500, floor 0.7 and 900 kg aboard, t = 0.5 and the factor is
            // 0.85.
            float t = Mathf.Clamp01((kg - light) / (heavy - light));
            return Mathf.Lerp(1f, floor, t);
        }

        // --- Words ---

        /// <summary>Adds the Knarr's name, description and the trade words to the translations.</summary>
        public static void AddWords(Localization loc)
        {
            if (loc == null) return;
            try
            {
                Dictionary<string, string> words = Translations(loc);
                // A blank or unset name falls back to "Knarr". Surrounding spaces are trimmed.
                string name = NjordConfig.Knarr_Name != null && !string.IsNullOrWhiteSpace(NjordConfig.Knarr_Name.Value)
                    ? NjordConfig.Knarr_Name.Value.Trim() : "Knarr";
                words[NameToken] = name;
                words[DescriptionToken] = "A broad-beamed merchant ship: slower than a longship, with a hold twice the size. Her builder can sell from the hold while she is moored, and trade goods carried far in her hold fetch a better price.";
                foreach (KeyValuePair<string, string> w in NjordTrade.Words())
                    words[w.Key] = w.Value;
                // Evicting the cache makes already-translated strings pick up the new words. If
                // the field or method is absent, this step is skipped without error.
                object cache = AccessTools.Field(typeof(Localization), "m_cache")?.GetValue(loc);
                cache?.GetType().GetMethod("EvictAll")?.Invoke(cache, null);
            }
            catch (Exception e) { NjordDebug.Warn("[Knarr] Could not add the Knarr's words: " + e.Message); }
        }

        /// <summary>
        /// Each entry holds the time of the reading and the weight read at that time.
        /// </summary>
        private static readonly Dictionary<Ship, (float, float)> _weights = new Dictionary<Ship, (float, float)>();
        private static readonly AccessTools.FieldRef<Localization, Dictionary<string, string>> Translations =
            AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");
    }
}
