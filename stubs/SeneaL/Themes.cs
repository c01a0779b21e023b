// Stand-in for SeneaL UI's theme: a BepInEx plug-in that serves its own sprites, fonts, colours
// and icons, each named after the theme, once it has loaded.
using System;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;

namespace SeneaL
{
    [BepInPlugin("seneal.ui", "SeneaL UI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() { API.Themes.HasProvider = true; }
    }
}

namespace SeneaL.API
{
    public enum ThemePart { Window, Inner, Card, Track, Chip, Button, ButtonHover, Primary, PrimaryHover, Separator }
    public enum ThemeFont { Body, Strong, Title }
    public enum ThemeColor { Text, Muted, Accent, Good, Bad, Warn, OnPrimary }

    public static class Themes
    {
        static readonly Dictionary<string, UnityEngine.Object> Made = new Dictionary<string, UnityEngine.Object>();
        static readonly Color[] Colors =
        {
            new Color(0.9f, 0.93f, 0.97f), new Color(0.55f, 0.6f, 0.68f), new Color(0.4f, 0.7f, 0.95f),
            new Color(0.4f, 0.8f, 0.55f), new Color(0.95f, 0.35f, 0.4f), new Color(0.95f, 0.75f, 0.3f),
            new Color(1f, 1f, 1f),
        };

        public static bool HasProvider { get; internal set; }

        public static UnityEngine.Sprite Sprite(ThemePart part) => Make("SeneaL " + part, name => Plain(name, 4f));
        public static UnityEngine.Sprite Icon(string name) => Make("SeneaL icon " + name, n => Plain(n, 0f));
        public static TMP_FontAsset Font(ThemeFont font) => Make("SeneaL " + font, name => new TMP_FontAsset { name = name });

        public static bool TryColor(ThemeColor color, out Color value)
        {
            value = Colors[(int)color];
            return true;
        }

        // Each piece is made once, and again only when its world is gone.
        static T Make<T>(string name, Func<string, T> make) where T : UnityEngine.Object
        {
            if (!Made.TryGetValue(name, out var made) || made == null) Made[name] = made = make(name);
            return (T)made;
        }

        static UnityEngine.Sprite Plain(string name, float border)
        {
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = name };
            var pix = new Color[256];
            Array.Fill(pix, Color.white);
            tex.SetPixels(pix);
            tex.Apply();
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }
    }
}
