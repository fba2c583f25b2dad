/*
 * Gives the rune VFX its material: the first sprite or particle shader this game has, with the
 * rune texture and the colour set on it. One material is kept per texture and colour, so asking
 * again returns the same one; with no usable shader there is none, and the answer is null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Njord
{
    public static class NjordRuneVFX_Helper
    {
        private static readonly Dictionary<(Texture2D, Color), Material> _materials = new Dictionary<(Texture2D, Color), Material>();

        /// <summary>
        /// Prefers Sprites/Default, then the particle shaders NjordRuneVFX also looks for.
        /// </summary>
        public static Material GetOrCreateRuneMaterial(Texture2D texture, Color color)
        {
            // A cached material destroyed with its scene compares equal to null and is made again.
            if (_materials.TryGetValue((texture, color), out Material cached) && cached != null)
                return cached;

            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Alpha Blended");
            if (shader == null) return null;

            Material material = new Material(shader) { name = "NjordRuneMaterial" };
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            _materials[(texture, color)] = material;
            return material;
        }
    }
}
