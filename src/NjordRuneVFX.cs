/*
 * Builds a shared rune texture, an additive material and an inactive particle template once, then
 * keeps per-ship particle emitters in dictionaries keyed by the ship object.
 * DiscoverShaderIfNeeded must run first. It fills the static fields that the emitter factory
 * reads, spawns a stopped burst system and creates a manager object that survives scene loads.
 * Trail start and stop, bursts and emitter removal are forwarded to NjordRunePiggyback, and any
 * exception from it is swallowed. RemoveEmitterForShip also destroys the emitter held here.
 * NjordRuneVFX_Manager checks every five seconds and destroys emitters whose stamp in _lastActive
 * is more than fifteen seconds old.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Njord
{
    using Njord.Core;

    /// <summary>
    /// Static hub holding one shared rune texture, material and particle template, plus per-ship
    /// emitters keyed by the ship object. Trails and bursts are forwarded to NjordRunePiggyback.
    /// </summary>
    public static class NjordRuneVFX
    {
        /// <summary>
        /// Set to true at the very start of initialization, before any step that can fail. An
        /// initialization that returns early is therefore not attempted again on later calls.
        /// </summary>
        private static bool _initialized;

        private static GameObject _prefab;
        private static Material _material;
        private static Texture2D _runeTex;
        /// <summary>
        /// A clone of the template with its emission rate at zero, left stopped. It is internal so
        /// other classes in the assembly can reach it.
        /// </summary>
        internal static ParticleSystem _burstSystem;

        /// <summary>
        /// Per-ship emitters keyed by the ship object as passed in. An entry may hold a system that
        /// was destroyed elsewhere, so readers compare it with null (Unity's overloaded equality)
        /// before use.
        /// </summary>
        internal static readonly Dictionary<object, ParticleSystem> _emitters = new Dictionary<object, ParticleSystem>();
        /// <summary>
        /// Time.time stamp per ship, written when its emitter is created; the manager compares it
        /// against the idle limit. Every removal path removes the ship from both this and _emitters
        /// together.
        /// </summary>
        internal static readonly Dictionary<object, float> _lastActive = new Dictionary<object, float>();

        private const float DefaultTrailRate = 30f;
        /// <summary>
        /// Particle cap applied to the template and again to each per-ship emitter.
        /// </summary>
        private const int DefaultMaxParticles = 400;

        public static void DiscoverShaderIfNeeded()
        {
            if (_initialized)
                return;

            _initialized = true;

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug("[VFX] Initializing NjordRuneVFX…");

            var cfg = NjordRuntimeConfig.Instance;

            // 1) Generate rune texture (defaults to 'blend')
            var style = "blend";
            Texture2D texture;
            // With style set to "blend", no named case matches and the default branch builds the
            // texture with GenerateBlend. Every branch tints with the configured VFX color.
            switch (style.ToLowerInvariant())
            {
                case "soft":
                    texture = NjordRuneTextureGenerator.GenerateSoftTrail(cfg.VFX_Color);
                    break;
                case "rune":
                    texture = NjordRuneTextureGenerator.GenerateRune(cfg.VFX_Color);
                    break;
                case "streak":
                    texture = NjordRuneTextureGenerator.GenerateStreak(cfg.VFX_Color);
                    break;
                default:
                    texture = NjordRuneTextureGenerator.GenerateBlend(cfg.VFX_Color);
                    break;
            }

            // Returning here leaves _prefab null, so emitter creation returns null for every ship
            // from then on.
            if (texture == null)
            {
                NjordDebug.Error("[VFX] Rune texture generation failed.");
                return;
            }

            _runeTex = texture;

            // 2) Obtain or create a material (prefers Sprites/Default)
            _material = NjordRuneVFX_Helper.GetOrCreateRuneMaterial(texture, cfg.VFX_Color);
            // A missing material stops initialization before the template is built, with the same
            // effect as a failed texture.
            if (_material == null)
            {
                NjordDebug.Error("[VFX] Failed to create rune material (no suitable shader).");
                return;
            }

            // Extra hardening: set emission and blend props defensively
            if (_material.HasProperty("_EmissionColor"))
            {
                var em = cfg.VFX_Color;
                // Unity's Color times a float scales every channel, alpha included, so (0.2, 0.4,
                // 1.0, 1.0) becomes (0.6, 1.2, 3.0, 3.0), with values above 1.
                _material.SetColor("_EmissionColor", em * 3f);
            }
            // Ensure additive blend for particle visibility
            _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _material.SetInt("_ZWrite", 0);
            _material.DisableKeyword("_ALPHATEST_ON");
            _material.EnableKeyword("_ALPHABLEND_ON");
            _material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            _material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            // 3) Build template particles
            _prefab = BuildPrefab(_material);
            if (_prefab == null)
            {
                NjordDebug.Error("[VFX] Failed to build rune prefab.");
                return;
            }

            // Spawn a burst system
            var burst = UnityEngine.Object.Instantiate(_prefab);
            burst.name = "NjordRuneVFX_BurstSystem";
            burst.SetActive(true);

            var ps = burst.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                var emission = ps.emission;
                emission.rateOverTime = 0f;
                ps.Stop();
                _burstSystem = ps;
            }

            // Manager object to keep VFX alive / manage lifespan
            var mgr = new GameObject("NjordRuneVFX_Manager");
            mgr.AddComponent<NjordRuneVFX_Manager>();
            UnityEngine.Object.DontDestroyOnLoad(mgr);

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug("[VFX] NjordRuneVFX initialized successfully.");
        }

        /// <summary>
        /// Spawn a small burst at position (world-space).
        /// </summary>
        public static void Spawn(Vector3 pos, Color color)
        {
            // Uses a fixed count of 6. SpawnBurst returns without effect when VFX are disabled in
            // the runtime config.
            SpawnBurst(pos, color, 6);
        }

        // Back-compat helper used by other parts of the code
        public static void Spawn(Vector3 pos)
        {
            // Takes the color from the runtime config at call time, so config changes apply to
            // later bursts.
            var cfg = NjordRuntimeConfig.Instance;
            Spawn(pos, cfg.VFX_Color);
        }

        /// <summary>
        /// Creates the inactive template that the burst system and every emitter are cloned from.
        /// The emission rate is zero, so clones emit nothing until their rate is raised or they are
        /// told to emit. World-space simulation leaves particles behind as the parent moves.
        /// </summary>
        private static GameObject BuildPrefab(Material mat)
        {
            var go = new GameObject("NjordRuneVFX_Particle");

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Slightly longer lifetime and smaller sizes so the emitted dots are clearly visible
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            main.startSpeed = 0.6f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
            main.startColor = Color.white;
            main.maxParticles = DefaultMaxParticles;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 10f;
            shape.radius = 0.15f;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Velocity is in the emitter's local space, so the negative z range pushes particles
            // backward relative to the stern's facing. This adds to the 0.6 start speed along the
            // narrow cone.
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            vel.z = new ParticleSystem.MinMaxCurve(-1.6f, -0.6f); // backward drift (more noticeable)

            var colorOverLife = ps.colorOverLifetime;
            colorOverLife.enabled = true;
            var key1 = new GradientColorKey(Color.white, 0f);
            var key2 = new GradientColorKey(Color.white, 1f);
            var alpha1 = new GradientAlphaKey(1f, 0f);
            // Alpha fades linearly from 1 at birth to 0 at death while the color stays white. The
            // visible tint therefore comes from startColor and the material.
            var alpha2 = new GradientAlphaKey(0f, 1f);
            var grad = new Gradient();
            grad.SetKeys(new[] { key1, key2 }, new[] { alpha1, alpha2 });
            colorOverLife.color = new ParticleSystem.MinMaxGradient(grad);

            var sizeLife = ps.sizeOverLifetime;
            sizeLife.enabled = true;
            // The size multiplier eases from 1 down to 0.2 over the lifetime, so a particle born
            // at size 0.3 ends near 0.06.
            sizeLife.size = new ParticleSystem.MinMaxCurve(1.0f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.2f));

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.material = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            // The template is left inactive so it never simulates. Instantiate copies that state,
            // which is why each clone calls SetActive(true).
            go.SetActive(false);

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug("[VFX] Rune particle prefab constructed.");

            return go;
        }

        /// <summary>
        /// Returns the cached emitter for the ship, or clones the template under the stern and
        /// triggers initialization lazily. Returns null for null arguments, a failed initialization
        /// or a clone without a ParticleSystem. A new emitter starts stopped, and its stamp in
        /// _lastActive is set to now.
        /// </summary>
        private static ParticleSystem GetOrCreateEmitterForShip(object ship, Transform stern, Color color)
        {
            if (ship == null || stern == null)
                return null;
            if (!_initialized)
                DiscoverShaderIfNeeded();

            if (_prefab == null)
                return null;

            // A cached system that has been destroyed compares equal to null and falls through, so
            // a new emitter replaces it.
            if (_emitters.TryGetValue(ship, out var ps) && ps != null)
                return ps;

            var go = UnityEngine.Object.Instantiate(_prefab, stern.position, stern.rotation);
            go.name = $"NjordRuneVFX_Emitter_{ship.GetHashCode()}";
            // The offset is in the stern's local axes, 0.6 down and 0.6 back. For example, an
            // unscaled stern at the origin facing +z places the emitter at (0, -0.6, -0.6).
            // SetParent with worldPositionStays true keeps that spot while the emitter follows the
            // ship.
            var worldSternPos = stern.TransformPoint(new Vector3(0f, -0.6f, -0.6f));
            go.transform.position = worldSternPos;
            go.transform.rotation = stern.rotation;
            go.transform.SetParent(stern, true);
            go.SetActive(true);

            ps = go.GetComponent<ParticleSystem>();
            if (ps == null)
                return null;

            // Prefer a new material built from prefab material instance to customize per-ship
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend != null && _material != null)
            {
                // Each emitter gets its own copy of the shared material, so per-ship tinting
                // leaves the shared one unchanged.
                rend.material = new Material(_material);
                // Set color / emission on the instanced material
                var m = rend.material;
                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", color);
                if (m.HasProperty("_TintColor"))
                    m.SetColor("_TintColor", color * 2f);
                if (m.HasProperty("_EmissionColor"))
                    m.SetColor("_EmissionColor", color * 3f);

                // Also ensure the emitter material uses a robust particle/blend shader
                try
                {
                    // If any of these shaders is found, a new material on it replaces the copy
                    // above; if none is found, the copy stays. Any exception in this block is
                    // swallowed, leaving the last assigned material in place.
                    var prefer = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Alpha Blended");
                    if (prefer != null)
                    {
                        var mm = new Material(prefer);
                        // ensure texture present: prefer the rune texture, fallback to the base material's texture
                        Texture2D texToUse = _runeTex;
                        if (texToUse == null)
                        {
                            try
                            {
                                texToUse = _material?.GetTexture("_MainTex") as Texture2D;
                            }
                            catch { }
                        }
                        try
                        {
                            if (texToUse == null)
                                texToUse = _material?.mainTexture as Texture2D;
                        }
                        catch { }
                        if (texToUse != null)
                        {
                            if (mm.HasProperty("_MainTex"))
                                mm.SetTexture("_MainTex", texToUse);
                            if (mm.HasProperty("_BaseMap"))
                                mm.SetTexture("_BaseMap", texToUse);
                            try { mm.mainTexture = texToUse; } catch { }
                        }

                        // set some common props if present
                        if (mm.HasProperty("_Color"))
                            mm.SetColor("_Color", color);
                        if (mm.HasProperty("_EmissionColor"))
                            mm.SetColor("_EmissionColor", color * 3f);

                        // set blend mode hints
                        try
                        {
                            // Unlike the shared additive material, this one uses standard alpha
                            // blending (SrcAlpha, OneMinusSrcAlpha) with premultiplication turned
                            // off.
                            mm.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                            mm.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                            mm.SetInt("_ZWrite", 0);
                            mm.DisableKeyword("_ALPHATEST_ON");
                            mm.EnableKeyword("_ALPHABLEND_ON");
                            mm.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                            mm.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                        }
                        catch { }

                        rend.material = mm;
                        m = rend.material;
                    }
                }
                catch { }
            }

            var main = ps.main;
            main.startColor = color;
            // Make emitted particles slightly more visible while moving
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 1.0f);
            main.maxParticles = DefaultMaxParticles;

            // StopEmitting only halts new particles and clears nothing, so the emitter is
            // registered in a stopped state.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);

            // Index assignment overwrites any stale entry for the same ship.
            _emitters[ship] = ps;
            _lastActive[ship] = Time.time;

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[VFX] Created emitter for ship {ship}.");

            return ps;
        }

        public static void StartTrailForShip(object ship, Transform stern, Color color, float rateMultiplier = 1f)
        {
            // Trails are driven by NjordRunePiggyback, and exceptions from it are swallowed so
            // callers never see them.
            try { NjordRunePiggyback.StartTrailForShip(ship, stern, color, rateMultiplier); } catch { }
        }

        public static void StopTrailForShip(object ship)
        {
            try { NjordRunePiggyback.StopTrailForShip(ship); } catch { }
        }

        public static void SpawnBurst(Vector3 pos, Color color, int count)
        {
            var cfg = NjordRuntimeConfig.Instance;
            // The VFX switch in the runtime config is checked before forwarding.
            if (!cfg.VFX_Enable) return;
            try { NjordRunePiggyback.SpawnBurst(pos, color, count); } catch { }
        }

        public static void RemoveEmitterForShip(object ship)
        {
            if (ship == null)
                return;
            // Forwards first, then destroys the emitter held here. Both dictionary entries are
            // removed even when none existed.
            try { NjordRunePiggyback.RemoveEmitterForShip(ship); } catch { }

            if (_emitters.TryGetValue(ship, out var ps) && ps != null)
            {
                try { if (ps.gameObject != null) UnityEngine.Object.Destroy(ps.gameObject); } catch { }
            }
            _emitters.Remove(ship);
            _lastActive.Remove(ship);

            if (NjordConfig.Debug_Enable.Value)
                NjordDebug.Debug($"[VFX] Removed emitter for ship {ship} (destroy hook).");
        }
    }

    public class NjordRuneVFX_Manager : MonoBehaviour
    {
        // small bookkeeping MonoBehaviour to keep VFX alive and die-off emitters
        private float _timer;
        /// <summary>
        /// Cleanup runs at most once per 5 seconds of summed frame time. The timer is reset to zero
        /// rather than reduced, so any time past 5 s is dropped.
        /// </summary>
        private const float CHECK_INTERVAL = 5f;

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_timer < CHECK_INTERVAL) return;
            _timer = 0f;

            var cfg = NjordRuntimeConfig.Instance;
            // An emitter is removed once its stamp is more than 15 s old at a check. With checks
            // every 5 s this happens 15 to 20 s after the stamp; for example, a stamp at 100 s is
            // removed at the first check after 115 s.
            float MAX_IDLE_SECONDS = 15f;

            // cleanup emitters that have been idle too long
            var ships = new List<object>(NjordRuneVFX._emitters.Keys);
            foreach (var ship in ships)
            {
                // Entries whose system was destroyed elsewhere are dropped from both dictionaries.
                if (!NjordRuneVFX._emitters.TryGetValue(ship, out var ps) || ps == null)
                {
                    NjordRuneVFX._emitters.Remove(ship);
                    NjordRuneVFX._lastActive.Remove(ship);
                    continue;
                }
                // A missing stamp counts as active now, so that emitter survives this check.
                if (!NjordRuneVFX._lastActive.TryGetValue(ship, out var last))
                    last = Time.time;
                if (Time.time - last > MAX_IDLE_SECONDS)
                {
                    try { if (ps.gameObject != null) UnityEngine.Object.Destroy(ps.gameObject); } catch { }
                    NjordRuneVFX._emitters.Remove(ship);
                    NjordRuneVFX._lastActive.Remove(ship);

                    if (NjordConfig.Debug_Enable.Value)
                        NjordDebug.Debug($"[VFX] Cleaned up emitter for ship {ship} after timeout.");
                }
            }
        }
    }
}
