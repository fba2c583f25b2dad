/*
 * Draws the rune VFX textures in code, so the mod ships no image files. Each generator fills a
 * square RGBA texture: the colour's RGB everywhere, brightened toward white where the shape is
 * strongest, and the shape itself in the alpha channel, scaled by the colour's alpha. The texture
 * stays readable, and every shape fades out toward the border, so none is cut off at the edge.
 */
using UnityEngine;

namespace Njord
{
    public static class NjordRuneTextureGenerator
    {
        private const int Size = 64;

        // The rune is Laguz, the water rune: a stave and one branch falling from its head.
        // Strokes run between points in a -1..1 square, y up.
        private static readonly Vector2[][] Strokes =
        {
            new[] { new Vector2(-0.2f, -0.75f), new Vector2(-0.2f, 0.75f) },
            new[] { new Vector2(-0.2f, 0.75f), new Vector2(0.4f, 0.25f) },
        };
        private const float StrokeHalfWidth = 0.09f;
        private const float StrokeFeather = 0.06f;

        /// <summary>The rune alone, with a faint glow around its strokes.</summary>
        public static Texture2D GenerateRune(Color color) => Draw("NjordRune", color, Rune);

        /// <summary>A soft round glow for trails.</summary>
        public static Texture2D GenerateSoftTrail(Color color) => Draw("NjordSoftTrail", color, Soft);

        /// <summary>A horizontal streak, brightest in the middle.</summary>
        public static Texture2D GenerateStreak(Color color) => Draw("NjordStreak", color, Streak);

        /// <summary>The rune over a soft glow.</summary>
        public static Texture2D GenerateBlend(Color color) =>
            Draw("NjordRuneBlend", color, (x, y) => Mathf.Max(Rune(x, y), Soft(x, y) * 0.45f));

        private static Texture2D Draw(string name, Color color, System.Func<float, float, float> shape)
        {
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = name };
            Color[] pixels = new Color[Size * Size];
            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    // Pixel centres mapped to -1..1.
                    float x = (px + 0.5f) / Size * 2f - 1f;
                    float y = (py + 0.5f) / Size * 2f - 1f;
                    float a = Mathf.Clamp01(shape(x, y)) * EdgeFade(x, y);
                    // The strongest parts run a third of the way to white, so the core reads
                    // brighter than its tinted glow.
                    float w = a * 0.35f;
                    pixels[py * Size + px] = new Color(
                        color.r + (1f - color.r) * w,
                        color.g + (1f - color.g) * w,
                        color.b + (1f - color.b) * w,
                        color.a * a);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>1 inside, falling to 0 over the outermost tenth, so no shape is cut at the border.</summary>
        private static float EdgeFade(float x, float y)
        {
            float edge = 1f - Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));
            return Mathf.Clamp01(edge / 0.1f);
        }

        private static float Rune(float x, float y)
        {
            float d = float.MaxValue;
            foreach (Vector2[] s in Strokes)
                d = Mathf.Min(d, DistanceToSegment(x, y, s[0], s[1]));
            float stroke = Mathf.Clamp01(1f - (d - StrokeHalfWidth) / StrokeFeather);
            float glow = Mathf.Exp(-d * d / 0.03f) * 0.35f;
            return Mathf.Max(stroke, glow);
        }

        private static float Soft(float x, float y)
        {
            float r2 = x * x + y * y;
            return Mathf.Exp(-r2 / 0.18f);
        }

        private static float Streak(float x, float y)
        {
            float along = Mathf.Clamp01(1f - Mathf.Abs(x));
            return Mathf.Exp(-y * y / 0.02f) * along * along;
        }

        private static float DistanceToSegment(float x, float y, Vector2 a, Vector2 b)
        {
            float dx = b.x - a.x, dy = b.y - a.y;
            float t = Mathf.Clamp01(((x - a.x) * dx + (y - a.y) * dy) / (dx * dx + dy * dy));
            float ex = a.x + dx * t - x, ey = a.y + dy * t - y;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }
    }
}
