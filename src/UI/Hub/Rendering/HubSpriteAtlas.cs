/*
 * Builds and caches the hub's UI sprites from three sources: a white pixel and five icons drawn in
 * code into small textures, nine-slice sprites whose borders come from an embedded JSON manifest,
 * and icon sprites loaded lazily from embedded PNGs. EnsureInitialized does the drawing and the
 * manifest load, and every getter calls it first, so callers need no setup step. Each texture and
 * sprite created here is recorded in an owned-asset list. DisposeAll destroys those assets and
 * resets all state, so the next getter call rebuilds everything. Sprites registered by mods take
 * precedence over embedded icons in GetIcon.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace VikingLib.UI.Hub.Rendering;

/// <summary>
/// Runtime atlas that assembles UI sprites from individual PNGs embedded in the VikingLib DLL.
/// All sprites are generated on first use and cached for the session.
/// </summary>
public static class HubSpriteAtlas
{
    // ──────────────────────────────── Solid white (colour multiply base) ────────────────────────────────

    public static Sprite WhitePixel { get; private set; } = null!;

    // ──────────────────────────────── Procedural icons ───────────────────────────────────────────────────

    public static Sprite ChevronRight { get; private set; } = null!;
    public static Sprite ChevronDown { get; private set; } = null!;
    public static Sprite ArrowLeft { get; private set; } = null!;
    public static Sprite ArrowRight { get; private set; } = null!;
    public static Sprite CloseX { get; private set; } = null!;

    // ──────────────────────────────── Convenience accessors ──────────────────────────────────────────────

    public static Sprite? PanelOuter => GetNineSlice("panel_outer");
    public static Sprite? CardBg => GetNineSlice("card_bg");
    public static Sprite? CardSelected => GetNineSlice("card_selected");
    public static Sprite? TabActive => GetNineSlice("tab_active");
    public static Sprite? TabInactive => GetNineSlice("tab_inactive");
    public static Sprite? ButtonBg => GetNineSlice("button_bg");
    public static Sprite? BarTrack => GetNineSlice("bar_track");
    public static Sprite? BarFill => GetNineSlice("bar_fill");
    public static Sprite? BadgeBg => GetNineSlice("badge_bg");
    public static Sprite? SearchBg => GetNineSlice("search_bg");
    public static Sprite? Divider => GetNineSlice("divider");

    // ──────────────────────────────── Sprite cache internals ─────────────────────────────────────────────

    private static bool _initialized;
    /// <summary>
    /// Keys are manifest file names with ".png" removed. The case-insensitive comparer lets
    /// "Panel_Outer" find "panel_outer".
    /// </summary>
    private static readonly Dictionary<string, Sprite> _nineSliceSprites = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the trimmed key exactly as the caller passed it. "icon_heal" and "icon_heal.png"
    /// therefore get separate entries, although both load the same resource.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _iconSprites = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Sprite> _externalSprites = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every texture and sprite this class creates, so DisposeAll can destroy them. Sprites
    /// passed to RegisterExternalSprite are not added here and are not destroyed.
    /// </summary>
    private static readonly List<UnityEngine.Object>   _ownedAssets     = new();

    // ──────────────────────────────── Public API ─────────────────────────────────────────────────────────

    public static void EnsureInitialized()
    {
        // Unity's overloaded equality treats a destroyed Sprite as null. If WhitePixel was
        // destroyed outside DisposeAll, initialization therefore runs again.
        if (_initialized && WhitePixel != null) return;
        _initialized = true;

        var asm = typeof(HubSpriteAtlas).Assembly;

        WhitePixel    = CreateWhitePixel();
        ChevronRight  = CreateChevronSprite(isDown: false);
        ChevronDown   = CreateChevronSprite(isDown: true);
        ArrowLeft     = CreateArrowSprite(pointingRight: false);
        ArrowRight    = CreateArrowSprite(pointingRight: true);
        CloseX        = CreateCloseXSprite();

        LoadNineSlices(asm);
    }

    /// <summary>Returns a named nine-slice sprite (e.g. "panel_outer", "panel_outer.png"), or null if not found.</summary>
    public static Sprite? GetNineSlice(string key)
    {
        EnsureInitialized();
        if (string.IsNullOrWhiteSpace(key)) return null;
        // Strips the extension, so "panel_outer.png" becomes "panel_outer", the same form
        // LoadNineSlices uses for its keys. Unlike GetIcon, the key is not trimmed.
        var normalized = key.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? key[..^4]
            : key;
        return _nineSliceSprites.TryGetValue(normalized, out var s) && s != null ? s : null;
    }

    /// <summary>Registers a mod-provided sprite under the given key.</summary>
    public static void RegisterExternalSprite(string key, Sprite sprite)
    {
        // A blank key or a null sprite is ignored without any message.
        if (string.IsNullOrWhiteSpace(key) || sprite == null) return;
        var normalized = key.Trim();
        // A later registration under the same trimmed key, compared case-insensitively, replaces
        // the earlier one.
        _externalSprites[normalized] = sprite;
    }

    /// <summary>
    /// Returns an icon sprite by key, e.g. "type_melee", "icon_power", "icon_heal".
    /// Tries: external sprites → cache → loading from embedded PNGs → null.
    /// </summary>
    public static Sprite? GetIcon(string iconKey)
    {
        if (string.IsNullOrWhiteSpace(iconKey)) return null;
        EnsureInitialized();
        var normalized = iconKey.Trim();

        // Check external registrations first
        if (_externalSprites.TryGetValue(normalized, out var ext) && ext != null) return ext;

        if (_iconSprites.TryGetValue(normalized, out var cached) && cached != null) return cached;

        // For example, "icon_heal" becomes "icon_heal.png", while "icon_heal.png" stays as it is.
        var fileName = normalized.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : $"{normalized}.png";
        var asm       = typeof(HubSpriteAtlas).Assembly;
        // The first pattern matches a resource under an icons folder. The bare file name is a
        // broader fallback and matches the first resource of any folder whose name ends with it.
        var iconPaths = new[] { $".assets.icons.{fileName}", fileName };
        Sprite? sprite = null;
        foreach (var suffix in iconPaths)
        {
            // A zero border means the sprite is not sliced.
            sprite = LoadEmbeddedPng(asm, suffix, Vector4.zero);
            if (sprite != null) break;
        }

        if (sprite == null)
        {
            // These three keys fall back to "elem_physical". The recursive call caches that icon
            // under its own key, and the line below caches it under the alias too. The recursion
            // cannot loop, because "elem_physical" is not an alias.
            var isPhysicalAlias = string.Equals(normalized, "elem_blunt", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(normalized, "elem_slash", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(normalized, "elem_pierce", StringComparison.OrdinalIgnoreCase);
            if (isPhysicalAlias)
                sprite = GetIcon("elem_physical");
        }

        // Misses are not cached, so a missing icon rescans the resource names on every call.
        if (sprite != null) _iconSprites[normalized] = sprite;
        return sprite;
    }

    /// <summary>Destroys all runtime-created sprites and textures.</summary>
    public static void DisposeAll()
    {
        // Object.Destroy takes effect at the end of the current frame, not immediately.
        foreach (var asset in _ownedAssets)
            if (asset != null) UnityEngine.Object.Destroy(asset);

        _ownedAssets.Clear();
        _nineSliceSprites.Clear();
        _iconSprites.Clear();
        // External registrations are cleared as well, so mods must register their sprites again
        // after a dispose.
        _externalSprites.Clear();
        _initialized = false;

        // With these reset, EnsureInitialized's WhitePixel check fails and a full rebuild happens
        // on the next access.
        WhitePixel   = null!;
        ChevronRight = null!;
        ChevronDown  = null!;
        ArrowLeft    = null!;
        ArrowRight   = null!;
        CloseX       = null!;
    }

    // ──────────────────────────────── Manifest loading ───────────────────────────────────────────────────

    private static readonly Regex ManifestEntryRegex = new(
        @"""([^""]+\.png)""\s*:\s*\{[^}]*""border""\s*:\s*\[\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\]",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// The regex matches entries shaped like "card_bg.png": { ... "border": [8, 8, 8, 8] }, where
    /// the border array must come before any closing brace in the entry and hold non-negative
    /// integers. The four numbers are read as left, bottom, right, top, which matches the x, y, z,
    /// w order Unity's Sprite.Create expects for borders.
    /// </summary>
    private static void LoadNineSlices(Assembly asm)
    {
        var json = ReadEmbeddedText(asm, "nine_slice_manifest.json");
        if (string.IsNullOrWhiteSpace(json))
        {
            // Without a manifest the nine-slice table stays empty, and every GetNineSlice call
            // returns null.
            VikingLibPlugin.Log?.LogWarning("[VikingHub] nine_slice_manifest.json not found in embedded resources.");
            return;
        }

        var entries = ManifestEntryRegex.Matches(json);
        foreach (Match entry in entries)
        {
            var fileName = entry.Groups[1].Value;
            // Groups 2 to 5 contain only digits, so the fallback to 0 applies only if parsing
            // fails anyway.
            var left = float.TryParse(entry.Groups[2].Value, out var l) ? l : 0f;
            var bottom = float.TryParse(entry.Groups[3].Value, out var b) ? b : 0f;
            var right = float.TryParse(entry.Groups[4].Value, out var r) ? r : 0f;
            var top = float.TryParse(entry.Groups[5].Value, out var t) ? t : 0f;
            var border = new Vector4(left, bottom, right, top);

            // Looks first under the ".assets.ui." path, then for any resource ending with the bare
            // file name.
            var sprite = LoadEmbeddedPng(asm, $".assets.ui.{fileName}", border)
                ?? LoadEmbeddedPng(asm, fileName, border);
            // An entry whose PNG cannot be found or decoded is skipped without a log message.
            if (sprite != null)
            {
                var key = fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    ? fileName[..^4]
                    : fileName;
                _nineSliceSprites[key] = sprite;
            }
        }
    }

    // ──────────────────────────────── Embedded PNG loading ───────────────────────────────────────────────

    private static string? ReadEmbeddedText(Assembly asm, string suffix)
    {
        var name = FindResourceName(asm, suffix);
        if (name == null) return null;
        using var stream = asm.GetManifestResourceStream(name);
        if (stream == null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Copies the resource into a byte array and lets LoadImage resize the placeholder 2x2 texture
    /// to the PNG's real size. The non-readable flag frees the CPU-side copy of the pixels after
    /// upload. Icons pass a zero border, and nine-slices pass their manifest values.
    /// </summary>
    private static Sprite? LoadEmbeddedPng(Assembly asm, string suffix, Vector4 border)
    {
        var name = FindResourceName(asm, suffix);
        if (name == null) return null;
        try
        {
            using var stream = asm.GetManifestResourceStream(name);
            if (stream == null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            if (bytes.Length == 0) return null;

            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // A failed decode destroys the texture right away, because it is not yet recorded in
            // _ownedAssets.
            if (!ImageConversion.LoadImage(tex, bytes, markNonReadable: true)) { UnityEngine.Object.Destroy(tex); return null; }

            var sprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: 100f,
                extrude: 0u,
                meshType: SpriteMeshType.FullRect,
                border: border);
            _ownedAssets.Add(tex);
            _ownedAssets.Add(sprite);
            return sprite;
        }
        catch
        {
            // Any exception gives the same null result as a missing resource.
            return null;
        }
    }

    /// <summary>
    /// Returns the first name, in the order the assembly lists them, that ends with the suffix,
    /// compared case-insensitively. Each call scans the full list again.
    /// </summary>
    private static string? FindResourceName(Assembly asm, string suffix)
    {
        var names = asm.GetManifestResourceNames();
        for (var i = 0; i < names.Length; i++)
        {
            if (names[i].EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return names[i];
        }
        return null;
    }

    // ──────────────────────────────── Procedural sprite generation ──────────────────────────────────────

    private static Sprite CreateWhitePixel()
    {
        // A 2x2 all-white texture with point filtering, to be tinted by an Image's colour as a
        // solid fill.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels([Color.white, Color.white, Color.white, Color.white]);
        // Once marked non-readable, the texture's pixels can no longer be read or changed from
        // script.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f), 100f);
        _ownedAssets.Add(texture);
        _ownedAssets.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// Maps each pixel centre into the range -1 to 1. At size 24, x=0 gives 0.5/24*2-1 ≈ -0.958 and
    /// x=23 gives ≈ 0.958.
    /// </summary>
    private static Sprite CreateChevronSprite(bool isDown)
    {
        const int size = 24;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var nx = (x + 0.5f) / size * 2f - 1f;
                var ny = (y + 0.5f) / size * 2f - 1f;
                // The right-pointing shape is a hard-edged triangle. At nx=-0.35 it spans |ny| ≤
                // 0.76, and it narrows to nothing at nx=0.45. The down version swaps the axes: it
                // is widest at ny=0.35 and reaches its apex at ny=-0.45, which is the bottom,
                // because texture row 0 is the bottom row.
                var filled = !isDown
                    ? nx >= -0.35f && nx <= 0.45f && Mathf.Abs(ny) <= (0.45f - nx) * 0.95f   // ›
                    : ny <= 0.35f && ny >= -0.45f && Mathf.Abs(nx) <= (ny + 0.45f) * 0.95f;   // ˅
                pixels[y * size + x] = filled ? Color.white : Color.clear;
            }
        }

        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        _ownedAssets.Add(texture);
        _ownedAssets.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// Draws two strokes along |ny| = mirrorX + 0.35, which meet at mirrorX=-0.35. Without
    /// mirroring the apex sits on the left, giving "&lt;". Negating nx turns it into "&gt;".
    /// </summary>
    private static Sprite CreateArrowSprite(bool pointingRight)
    {
        const int size = 24;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var nx = (x + 0.5f) / size * 2f - 1f;
                var ny = (y + 0.5f) / size * 2f - 1f;
                var mirrorX = pointingRight ? -nx : nx;
                // Distance is measured vertically from the pixel to the nearest stroke.
                var dist = Mathf.Abs(Mathf.Abs(ny) - (mirrorX + 0.35f));
                // Alpha is full within 0.1 of a stroke and falls by 6 per unit beyond that. A
                // distance of 0.2 gives 1-0.1*6 = 0.4, and alpha reaches 0 at about 0.267.
                var alpha = mirrorX >= -0.35f && mirrorX <= 0.35f && Mathf.Abs(ny) <= 0.65f
                    ? Mathf.Clamp01(1f - Mathf.Max(0f, dist - 0.1f) * 6f)
                    : 0f;
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        _ownedAssets.Add(texture);
        _ownedAssets.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// Draws the two diagonals nx=ny and nx=-ny, clipped to the square |nx|,|ny| ≤ 0.55.
    /// </summary>
    private static Sprite CreateCloseXSprite()
    {
        const int size = 24;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var nx = (x + 0.5f) / size * 2f - 1f;
                var ny = (y + 0.5f) / size * 2f - 1f;
                var inside = Mathf.Abs(nx) <= 0.55f && Mathf.Abs(ny) <= 0.55f;
                var d1 = Mathf.Abs(nx - ny);
                var d2 = Mathf.Abs(nx + ny);
                var dist = Mathf.Min(d1, d2);
                // Alpha is full within 0.11 of a diagonal and drops by 7 per unit beyond that. A
                // distance of 0.2 gives 1-0.09*7 = 0.37, and alpha reaches 0 at about 0.253.
                var alpha = inside ? Mathf.Clamp01(1f - Mathf.Max(0f, dist - 0.11f) * 7f) : 0f;
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        _ownedAssets.Add(texture);
        _ownedAssets.Add(sprite);
        return sprite;
    }
}
