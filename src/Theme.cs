/*
 * Supplies the sprites, fonts and colours for the recap window. When the SeneaL UI theme API is
 * found by reflection, the plugin setting allows it and its provider reports present, Part, Icon,
 * Font and Col take their results from it. Otherwise they fall back to procedurally drawn textures
 * and a fixed colour table. The reflection lookup runs lazily, once, from the SeneaL property,
 * which each of those four methods checks first. Generated sprites are built on first access and
 * cached in static fields or OwnBoxes, so later calls reuse the same textures.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QuanoNia
{
    internal enum RecapWindow { SinceFullHealth, LastSeconds }

    internal enum PanelLanguage { Auto, Turkish, English }

    // The recap window's look: taken from SeneaL UI when it is present and
    // enabled, otherwise its own built-in sprites, fonts and colours.
    static class Theme
    {
        /// <summary>
        /// Inner radius of Ring as a fraction of its 96-pixel half width: 96 × 0.64 = 61.44 pixels,
        /// so the visible band runs from about 61 to 94.5 pixels from the centre.
        /// </summary>
        internal const float RingInner = 0.64f;

        static bool _init;
        /// <summary>
        /// Reflected SeneaL types and members; they stay null when the API or a member is not
        /// found, which makes SeneaL report false.
        /// </summary>
        static Type _part, _font, _color;
        static MethodInfo _sprite, _icon, _fontM, _tryColor;
        static PropertyInfo _has;
        static Sprite _ring, _round;

        internal static bool SeneaL
        {
            get
            {
                Init();
                // HasProvider is read on every call rather than cached, so a provider appearing
                // later is picked up; a throwing getter counts as no provider.
                if (!Plugin.UseSeneaL.Value || _has == null || _sprite == null) return false;
                try { return (bool)_has.GetValue(null, null); }
                catch { return false; }
            }
        }

        // A white round rect, baked once and tinted per use.
        internal static Sprite Round
        {
            get
            {
                // Radius 4 gives a 12-pixel texture with 5-pixel nine-slice borders; border width
                // 0 and a border colour equal to the fill leave a plain white box.
                if (_round == null) _round = RoundBox(Color.white, Color.white, 4, 0f);
                return _round;
            }
        }

        // The built-in boxes, cached by name.
        static readonly Dictionary<string, Sprite> OwnBoxes =
            new Dictionary<string, Sprite>();

        // One reusable soft ring (anti-aliased) — circular and tinted per use.
        internal static Sprite Ring
        {
            get
            {
                if (_ring != null) return _ring;
                Texture2D tex = new Texture2D(192, 192, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                Color[] pix = new Color[192 * 192];
                // The centre is 96, and the outer edge sits 1.5 pixels inside the texture so the
                // fade is never clipped.
                float c = 96f, outer = c - 1.5f, inner = c * RingInner;
                for (int y = 0; y < 192; y++)
                {
                    for (int x = 0; x < 192; x++)
                    {
                        float dx = x + 0.5f - c, dy = y + 0.5f - c;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // Product of two one-pixel ramps: full alpha inside the band, half at each
                        // exact radius. For example, r = 94.5 gives an outer factor of 0.5.
                        float a = Mathf.Clamp01(outer - r + 0.5f) * Mathf.Clamp01(r - inner + 0.5f);
                        pix[y * 192 + x] = new Color(1f, 1f, 1f, a);
                    }
                }
                tex.SetPixels(pix);
                tex.Apply();
                _ring = Sprite.Create(tex, new Rect(0, 0, 192, 192),
                    new Vector2(0.5f, 0.5f), 100f);
                return _ring;
            }
        }

        static Sprite _hatch;

        // An 8x8 diagonal-stripe tile that repeats seamlessly.
        internal static Sprite Hatch
        {
            get
            {
                if (_hatch != null) return _hatch;
                Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                Color[] pix = new Color[64];
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        // (x + y) % 8 is constant along each diagonal, and because the tile is 8
                        // wide the stripes line up across tile edges under Repeat wrapping.
                        int p = (x + y) % 8;
                        // Values 0 to 2 form the solid stripe, 3 and 7 its soft edges, and 4 to 6
                        // the faint gap.
                        float a = p < 3 ? 0.95f : (p == 3 || p == 7 ? 0.45f : 0.12f);
                        pix[y * 8 + x] = new Color(1f, 1f, 1f, a);
                    }
                tex.SetPixels(pix);
                tex.Apply();
                _hatch = Sprite.Create(tex, new Rect(0, 0, 8, 8),
                    new Vector2(0.5f, 0.5f), 100f);
                return _hatch;
            }
        }

        // A soft dark-red border glow.
        static Sprite _vignette;
        internal static Sprite Vignette
        {
            get
            {
                if (_vignette != null) return _vignette;
                Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                Color[] pix = new Color[128 * 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        // Maps pixel centres into the range -1 to 1 on each axis.
                        float dx = (x + 0.5f) / 128f * 2f - 1f;
                        float dy = (y + 0.5f) / 128f * 2f - 1f;
                        // The interior stays clear; the ellipse is wider than tall.
                        float e = Mathf.Sqrt(dx * dx * 0.8f + dy * dy * 1.1f);
                        // Alpha is zero for e up to 0.55 and full from 1.25. Corners (e ≈ 1.38)
                        // are fully tinted, while the middle of a side edge (e ≈ 0.89) gets about
                        // half, before the 0.85 cap below.
                        float edge = Mathf.SmoothStep(0f, 1f,
                            Mathf.InverseLerp(0.55f, 1.25f, e));
                        pix[y * 128 + x] = new Color(0.32f, 0.02f, 0.01f, edge * 0.85f);
                    }
                tex.SetPixels(pix);
                tex.Apply();
                _vignette = Sprite.Create(tex, new Rect(0, 0, 128, 128),
                    new Vector2(0.5f, 0.5f), 100f);
                return _vignette;
            }
        }

        static void Init()
        {
            if (_init) return;
            // Set before the lookup so a failed or partial lookup is never retried and its error
            // is logged only once.
            _init = true;
            try
            {
                Type t = AccessTools.TypeByName("SeneaL.API.Themes");
                _part = AccessTools.TypeByName("SeneaL.API.ThemePart");
                _font = AccessTools.TypeByName("SeneaL.API.ThemeFont");
                _color = AccessTools.TypeByName("SeneaL.API.ThemeColor");
                // All four types are required. Returning here leaves the method fields null, so
                // SeneaL stays false.
                if (t == null || _part == null || _font == null || _color == null) return;
                _sprite = t.GetMethod("Sprite", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { _part }, null);
                _icon = t.GetMethod("Icon", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string) }, null);
                _fontM = t.GetMethod("Font", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { _font }, null);
                // Found by name alone, unlike the members above, which are matched by their
                // parameter types.
                _tryColor = t.GetMethod("TryColor",
                    BindingFlags.Public | BindingFlags.Static);
                _has = t.GetProperty("HasProvider",
                    BindingFlags.Public | BindingFlags.Static);
                Plugin.Log.LogInfo("SeneaL UI theme found");
            }
            catch (Exception ex) { Plugin.LogOnce("SeneaL theme", ex); }
        }

        internal static Sprite Part(string name)
        {
            if (SeneaL)
            {
                try
                {
                    // The name must match a ThemePart member. An unknown name makes Enum.Parse
                    // throw, which is logged, and both that and a null sprite fall through to the
                    // built-in box.
                    Sprite s = _sprite.Invoke(null, new object[] { Enum.Parse(_part, name) }) as Sprite;
                    if (s != null) return s;
                }
                catch (Exception ex) { Plugin.LogOnce("Theme part " + name, ex); }
            }
            return OwnBox(name);
        }

        // SeneaL's own icon by its key, or null.
        internal static Sprite Icon(string name)
        {
            // Returns null when there is no key, no provider or no Icon method, and also when the
            // call throws.
            if (string.IsNullOrEmpty(name) || !SeneaL || _icon == null) return null;
            try { return _icon.Invoke(null, new object[] { name }) as Sprite; }
            catch { return null; }
        }

        internal static TMP_FontAsset Font(string which)
        {
            if (SeneaL && _fontM != null)
            {
                try
                {
                    // Same pattern as Part, but failures are swallowed silently before falling
                    // back.
                    TMP_FontAsset fa = _fontM.Invoke(null, new object[] { Enum.Parse(_font, which) })
                        as TMP_FontAsset;
                    if (fa != null) return fa;
                }
                catch { }
            }
            // The fallback is searched for among loaded TMP fonts, preferring one whose name
            // contains "Averia" in any case, then the TMP default. It is cached only if non-null,
            // so a null default means the search repeats on the next call.
            if (_fallbackFont == null)
            {
                TMP_FontAsset[] loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i] == null) continue;
                    if (loaded[i].name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
                    { _fallbackFont = loaded[i]; break; }
                }
                if (_fallbackFont == null) _fallbackFont = TMP_Settings.defaultFontAsset;
            }
            return _fallbackFont;
        }

        internal static Color Col(string name)
        {
            if (SeneaL && _tryColor != null)
            {
                try
                {
                    // The second slot is the out argument: Invoke writes the produced colour back
                    // into args[1].
                    object[] args = { Enum.Parse(_color, name), null };
                    if ((bool)_tryColor.Invoke(null, args) && args[1] is Color color)
                        return color;
                }
                catch { }
            }
            // Built-in palette. Any unrecognised name gets translucent black at 0.6 alpha.
            switch (name)
            {
                case "Text": return new Color(0.93f, 0.89f, 0.8f);
                case "Muted": return new Color(0.62f, 0.6f, 0.55f);
                case "Accent": return new Color(0.85f, 0.7f, 0.42f);
                case "Good": return new Color(0.52f, 0.72f, 0.4f);
                case "Bad": return new Color(0.82f, 0.3f, 0.25f);
                case "Warn": return new Color(0.92f, 0.66f, 0.3f);
                case "OnPrimary": return new Color(0.98f, 0.95f, 0.88f);
                default: return new Color(0, 0, 0, 0.6f);
            }
        }

        // The recap window's own boxes when SeneaL is not there.
        static Sprite OwnBox(string name)
        {
            Sprite cached;
            // A destroyed Unity sprite compares equal to null, so such an entry is rebuilt rather
            // than returned.
            if (OwnBoxes.TryGetValue(name, out cached) && cached != null) return cached;
            Color fill, border;
            // Default corner radius. Window uses 8, Chip 5, Track 4 and Separator 1.
            int radius = 6;
            switch (name)
            {
                case "Window":
                    fill = new Color(0.07f, 0.065f, 0.055f, 0.97f);
                    border = new Color(0.55f, 0.45f, 0.28f);
                    radius = 8;
                    break;
                case "Inner":
                    fill = new Color(0.11f, 0.1f, 0.085f, 0.92f);
                    border = new Color(0.30f, 0.26f, 0.19f);
                    break;
                case "Card":
                    fill = new Color(0.16f, 0.15f, 0.13f, 1f);
                    border = new Color(0.33f, 0.29f, 0.22f);
                    break;
                case "Track":
                    fill = new Color(0.04f, 0.04f, 0.035f, 0.95f);
                    border = new Color(0.22f, 0.20f, 0.16f);
                    radius = 4;
                    break;
                case "Chip":
                    fill = new Color(0.19f, 0.17f, 0.14f, 1f);
                    border = new Color(0.36f, 0.31f, 0.23f);
                    radius = 5;
                    break;
                case "Button":
                    fill = new Color(0.19f, 0.17f, 0.14f, 1f);
                    border = new Color(0.50f, 0.42f, 0.28f);
                    break;
                case "ButtonHover":
                    fill = new Color(0.27f, 0.24f, 0.19f, 1f);
                    border = new Color(0.70f, 0.58f, 0.36f);
                    break;
                case "Primary":
                    fill = new Color(0.42f, 0.14f, 0.11f, 1f);
                    border = new Color(0.80f, 0.60f, 0.35f);
                    break;
                case "PrimaryHover":
                    fill = new Color(0.55f, 0.19f, 0.14f, 1f);
                    border = new Color(0.95f, 0.75f, 0.45f);
                    break;
                case "Separator":
                    fill = new Color(0.55f, 0.45f, 0.28f, 0.55f);
                    // With the border equal to the fill, the separator draws as a flat bar with no
                    // outline.
                    border = fill;
                    radius = 1;
                    break;
                // Unknown names get a generic dark panel, which is still cached under that name.
                default:
                    fill = new Color(0.12f, 0.11f, 0.09f, 0.95f);
                    border = new Color(0.35f, 0.30f, 0.22f);
                    break;
            }
            Sprite s = RoundBox(fill, border, radius, 1.2f);
            OwnBoxes[name] = s;
            return s;
        }

        static TMP_FontAsset _fallbackFont;

        static Sprite RoundBox(Color fill, Color border, int radius, float borderW)
        {
            // Two pixels of margin beyond the corners on each side, e.g. radius 6 gives a 16-pixel
            // texture.
            int size = radius * 2 + 4;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] pix = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Signed distance from the pixel centre to the rounded outline, negative
                    // inside.
                    float d = RoundDist(x + 0.5f, y + 0.5f, size, radius);
                    // Alpha fades over one pixel across the outline.
                    float aa = Mathf.Clamp01(0.5f - d);
                    // Weight 1 in a band borderW wide just inside the outline, falling to 0 a
                    // further half pixel in. With width 1.2, d = 0 gives 0.5 and d = -1.7 gives
                    // pure fill.
                    float edge = Mathf.Clamp01(0.5f - Mathf.Abs(d + borderW * 0.5f) + borderW * 0.5f);
                    Color c = Color.Lerp(fill, border, edge);
                    c.a *= aa;
                    pix[y * size + x] = c;
                }
            tex.SetPixels(pix);
            tex.Apply();
            // Nine-slice borders of radius + 1 keep the corners from stretching; a 16-pixel
            // texture with radius 6 leaves 2 central pixels to stretch.
            float b = radius + 1;
            return Sprite.Create(tex, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(b, b, b, b));
        }

        /// <summary>
        /// dx and dy measure how far the point lies beyond the box shrunk by r. Outside, the
        /// Euclidean part rounds the corners; inside, the Min/Max term gives the negative depth.
        /// Example: size 16, r 6 and point (0.5, 8) give dx = 5.5, dy = -2, result 5.5 - 6 = -0.5.
        /// </summary>
        static float RoundDist(float x, float y, int size, int r)
        {
            float m = size * 0.5f;
            float dx = Mathf.Abs(x - m) - (m - r);
            float dy = Mathf.Abs(y - m) - (m - r);
            float ax = Mathf.Max(dx, 0f), ay = Mathf.Max(dy, 0f);
            return Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }
    }
}
