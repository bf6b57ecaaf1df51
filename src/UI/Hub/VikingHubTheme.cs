/*
 * Holds the hub's shared look: color constants, procedurally drawn sprites, an embedded-image
 * loader, a font lookup and a sound helper. EnsureSpritesInitialized builds the four sprites, and
 * it must run before the sprite properties are read, which are null until then. Each sprite is
 * drawn pixel by pixel into a texture and given nine-slice borders, so it stretches without
 * distorting its edges or corners. Embedded sprites and the chosen font are cached in static
 * fields. Failures in loading, font search or sound playback are swallowed and yield null or
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingLib.UI.Hub
{
    public static class VikingHubTheme
    {
        public const string HexAmber = "#E5A93C";
        public const string HexGold = "#F5C251";
        public const string HexParchment = "#F2EBE0";
        public const string HexMuted = "#B8A99A";
        public const string HexSubtle = "#9A8D80";

        public static readonly Color PeatBackdrop = new Color(0.059f, 0.051f, 0.039f, 0.96f);

        public static readonly Color DarkWood = new Color(0.08f, 0.06f, 0.05f, 0.98f);

        public static readonly Color PanelWood = new Color(0.12f, 0.09f, 0.07f, 0.98f);

        public static readonly Color CardWood = new Color(0.14f, 0.11f, 0.08f, 0.96f);

        public static readonly Color ButtonNormal = new Color(0.16f, 0.12f, 0.09f, 0.96f);
        public static readonly Color ButtonHover = new Color(0.26f, 0.2f, 0.14f, 1f);
        public static readonly Color ButtonPressed = new Color(0.12f, 0.09f, 0.07f, 1f);
        public static readonly Color BronzeBorder = new Color(0.42f, 0.32f, 0.2f, 0.65f);
        public static readonly Color BronzeRule = new Color(0.48f, 0.36f, 0.22f, 0.85f);

        public static readonly Color NorseAmber = new Color(0.898f, 0.663f, 0.235f, 1f);

        public static readonly Color AmberConduit = new Color(0.96f, 0.68f, 0.2f, 1f);

        public static readonly Color NorseGoldText = new Color(0.96f, 0.76f, 0.32f, 1f);

        public static readonly Color ParchmentText = new Color(0.95f, 0.92f, 0.88f, 1f);

        public static readonly Color MutedParchment = new Color(0.72f, 0.66f, 0.58f, 0.92f);

        public static readonly Color SubtleText = new Color(0.6f, 0.55f, 0.49f, 0.9f);

        public static Sprite WhitePixel { get; private set; }

        public static Sprite HeaderBanner { get; private set; }

        public static Sprite GlassPanel { get; private set; }

        public static Sprite GlassCard { get; private set; }

        /// <summary>
        /// Filled by the first GetValheimFont call that finds a font; ResetCachedFont clears it so
        /// the next call searches again.
        /// </summary>
        private static TMP_FontAsset _cachedFont;
        private static bool _spritesInitialized;
        /// <summary>
        /// Keyed by the assembly's full name plus the suffix; the suffix part of the key is
        /// compared ignoring case.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _embeddedSpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        public static void EnsureSpritesInitialized()
        {
            // All four sprites are rebuilt if any of them has become null, not only on the first
            // call.
            if (_spritesInitialized && WhitePixel != null && HeaderBanner != null && GlassPanel != null && GlassCard != null)
            {
                return;
            }

            _spritesInitialized = true;

            WhitePixel = CreateWhitePixel();
            // A 256 by 96 banner with a 3-pixel bottom border. Panel and card below differ in
            // corner radius (18 and 16's source, 12) and colors, and both use a 1.5-pixel border
            // on a 256-pixel texture.
            HeaderBanner = CreateHeaderBanner(256, 96,
                new Color(0.11f, 0.085f, 0.065f, 0.98f),
                new Color(0.15f, 0.11f, 0.08f, 0.98f),
                new Color(0.48f, 0.36f, 0.22f, 0.92f),
                3);
            GlassPanel = CreateRoundedPanel(256, 18f, 1.5f, PanelWood, BronzeBorder);
            GlassCard = CreateRoundedPanel(256, 12f, 1.5f, CardWood, new Color(0.4f, 0.3f, 0.2f, 0.58f));
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with the suffix, in the order
        /// GetManifestResourceNames returns them, so a suffix "icon.png" can match either
        /// "A.icon.png" or "A.bigicon.png". The image is decoded into a sprite and cached.
        /// </summary>
        public static Sprite LoadEmbeddedSprite(Assembly assembly, string resourceSuffix)
        {
            if (assembly == null || string.IsNullOrWhiteSpace(resourceSuffix))
            {
                return null;
            }

            string cacheKey = assembly.FullName + "|" + resourceSuffix;
            // A cached sprite whose texture was destroyed compares equal to null under Unity's
            // overloaded operator, so it is loaded again instead of returned.
            if (_embeddedSpriteCache.TryGetValue(cacheKey, out var cached) && cached != null)
            {
                return cached;
            }

            try
            {
                string[] names = assembly.GetManifestResourceNames();
                string selected = null;
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        selected = names[i];
                        break;
                    }
                }

                if (selected == null)
                {
                    return null;
                }

                using (Stream stream = assembly.GetManifestResourceStream(selected))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        byte[] data = ms.ToArray();
                        if (data.Length == 0)
                        {
                            return null;
                        }

                        // LoadImage replaces the 2x2 size with the decoded image's own size.
                        // Passing true makes the texture non-readable after upload.
                        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            filterMode = FilterMode.Bilinear,
                            wrapMode = TextureWrapMode.Clamp
                        };

                        if (!ImageConversion.LoadImage(texture, data, true))
                        {
                            // On a failed decode the texture is destroyed and nothing is cached,
                            // so the next call tries again.
                            UnityEngine.Object.Destroy(texture);
                            return null;
                        }

                        var sprite = Sprite.Create(
                            texture,
                            new Rect(0, 0, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f),
                            100f);
                        _embeddedSpriteCache[cacheKey] = sprite;
                        return sprite;
                    }
                }
            }
            catch
            {
                // Theme integrations should fail gracefully if a resource is missing.
            }

            return null;
        }

        /// <summary>
        /// Skips every font whose name contains "Norse". It then prefers the first name containing
        /// AveriaSansLibre, then the first containing AveriaSerifLibre, then the first containing
        /// Averia, and finally the TextMeshPro default font. If none is found, the result stays
        /// null and the search repeats on the next call.
        /// </summary>
        public static TMP_FontAsset GetValheimFont()
        {
            if (_cachedFont != null)
            {
                return _cachedFont;
            }

            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in any scene, so
                // fonts used only by the game's own UI are found as well.
                var assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                TMP_FontAsset averiaSerif = null;
                TMP_FontAsset anyAveria = null;

                for (int i = 0; i < assets.Length; i++)
                {
                    var asset = assets[i];
                    if (asset == null || string.IsNullOrEmpty(asset.name))
                    {
                        continue;
                    }

                    if (asset.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    if (asset.name.IndexOf("AveriaSansLibre", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _cachedFont = asset;
                        break;
                    }

                    if (averiaSerif == null && asset.name.IndexOf("AveriaSerifLibre", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        averiaSerif = asset;
                        continue;
                    }

                    if (anyAveria == null && asset.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        anyAveria = asset;
                    }
                }

                if (_cachedFont == null)
                {
                    _cachedFont = averiaSerif ?? anyAveria;
                }

                if (_cachedFont == null && TMP_Settings.defaultFontAsset != null)
                {
                    _cachedFont = TMP_Settings.defaultFontAsset;
                }
            }
            catch
            {
            }

            return _cachedFont;
        }

        internal static void ResetCachedFont()
        {
            _cachedFont = null;
        }

        /// <summary>
        /// Spawns the named prefab from ZNetScene at the local player's position. Nothing plays
        /// when there is no scene or player, when the name is unknown, or when the player's
        /// position is exactly zero.
        /// </summary>
        public static void PlaySfx(string sfxName)
        {
            try
            {
                if (ZNetScene.instance == null || Player.m_localPlayer == null)
                {
                    return;
                }

                var pos = Player.m_localPlayer.transform.position;
                if (pos == Vector3.zero)
                {
                    return;
                }

                var prefab = ZNetScene.instance.GetPrefab(sfxName);
                if (prefab == null)
                {
                    return;
                }

                var obj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                // Objects without their own TimedDestruction component are destroyed after 5
                // seconds, so spawned sound objects do not stay in the scene.
                if (obj != null && obj.GetComponent<TimedDestruction>() == null)
                {
                    UnityEngine.Object.Destroy(obj, 5f);
                }
            }
            catch
            {
                // Audio is optional in UI-only flows.
            }
        }

        /// <summary>
        /// A plain white sprite that any Image color can tint to a solid fill.
        /// </summary>
        private static Sprite CreateWhitePixel()
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Row y = 0 is the texture bottom. The first borderWidth rows shade from 85% of the border
        /// color toward it; with border 3, rows 0 to 2 use t = 0, 1/3 and 2/3, so none reaches the
        /// full border color. Above them the fill blends from bottomColor to topColor. With height
        /// 96, row 3 has t = 0 and row 95 has t = 92/92 = 1. Multiplying by 0.85 scales alpha too.
        /// </summary>
        private static Sprite CreateHeaderBanner(int width, int height, Color topColor, Color bottomColor, Color bottomBorderColor, int borderWidth)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear
            };

            for (int y = 0; y < height; y++)
            {
                Color c;
                if (y < borderWidth)
                {
                    float t = (float)y / Mathf.Max(1, borderWidth);
                    c = Color.Lerp(bottomBorderColor * 0.85f, bottomBorderColor, t);
                }
                else
                {
                    float t = (float)(y - borderWidth) / Mathf.Max(1, height - borderWidth - 1);
                    c = Color.Lerp(bottomColor, topColor, t);
                }

                for (int x = 0; x < width; x++)
                {
                    tex.SetPixel(x, y, c);
                }
            }

            tex.Apply();
            return Sprite.Create(
                tex,
                new Rect(0, 0, width, height),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect,
                new Vector4(16, borderWidth + 4, 16, 4));
        }

        /// <summary>
        /// Each pixel center gets a signed distance to a rounded rectangle filling the texture.
        /// Pixels more than half a pixel outside are clear. Pixels within borderWidth inside the
        /// edge take borderColor. The rest take the fill scaled from 0.9 at the bottom toward 1.12
        /// at the top.
        /// </summary>
        private static Sprite CreateRoundedPanel(int size, float cornerRadius, float borderWidth, Color fillColor, Color borderColor)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear
            };

            for (int y = 0; y < size; y++)
            {
                float verticalGradient = Mathf.Lerp(0.9f, 1.12f, (float)y / size);

                for (int x = 0; x < size; x++)
                {
                    float distance = DistanceToRoundedRect(x + 0.5f, y + 0.5f, size, size, cornerRadius);
                    if (distance > 0.5f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }

                    // This half-pixel ramp antialiases the edge: a distance of -0.5 or less gives
                    // alpha 1, 0 gives 0.5, and 0.5 gives 0.
                    float alpha = Mathf.Clamp01(0.5f - distance);
                    Color color;

                    if (distance > -borderWidth)
                    {
                        color = borderColor;
                    }
                    else
                    {
                        color = fillColor * verticalGradient;
                        // Multiplying a Color also scales its alpha, so the fill's own alpha is
                        // put back before the edge alpha is applied.
                        color.a = fillColor.a;
                    }

                    color.a *= alpha;
                    tex.SetPixel(x, y, color);
                }
            }

            tex.Apply();

            // Radius 18 gives ceil(22) = 22 pixels per side, and radius 12 gives 16, so the
            // corners stay unscaled when the sprite stretches.
            int slice = Mathf.CeilToInt(cornerRadius + 4f);
            return Sprite.Create(
                tex,
                new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect,
                new Vector4(slice, slice, slice, slice));
        }

        /// <summary>
        /// Negative inside, zero on the edge, positive outside; dx and dy measure how far the point
        /// lies beyond the rectangle shrunk by radius. For size 256 and radius 18, point (0.5,
        /// 128.5) gives dx 17.5 and dy -109.5, so distance -0.5, which is border color at full
        /// alpha. Corner point (0.5, 0.5) gives sqrt(612.5) - 18 ≈ 6.75, which is clear.
        /// </summary>
        private static float DistanceToRoundedRect(float x, float y, float width, float height, float radius)
        {
            float halfWidth = width * 0.5f;
            float halfHeight = height * 0.5f;

            float dx = Mathf.Abs(x - halfWidth) - (halfWidth - radius);
            float dy = Mathf.Abs(y - halfHeight) - (halfHeight - radius);

            if (dx <= 0f && dy <= 0f)
            {
                // Inside the shrunk rectangle the larger of dx and dy marks the nearest side, and
                // subtracting the radius makes the distance negative.
                return Mathf.Max(dx, dy) - radius;
            }

            if (dx > 0f && dy <= 0f)
            {
                return dx - radius;
            }

            if (dx <= 0f && dy > 0f)
            {
                return dy - radius;
            }

            return Mathf.Sqrt(dx * dx + dy * dy) - radius;
        }
    }
}
