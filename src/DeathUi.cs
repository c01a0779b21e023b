/*
 * Builds and runs a screen-space overlay for the local player's death: a card near the bottom with
 * a summary toggle and a respawn button, and a larger panel that breaks a DeathRec down by damage
 * category, attacker and status effect. Tick is the per-frame entry point. It scales or hides the
 * canvas, handles the reopen key, builds the card once the configured delay has passed, respawns
 * when Holding meets its timing rule, and leaves the death state once the player is alive.
 * Everything hangs off one root canvas built on first use and shared by the card, the panel and a
 * single tooltip. Builders register hover areas in Zones and ring data in parallel lists, and
 * UpdateHover scans these every frame. Closing destroys the objects, and every open rebuilds from
 * the record.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace QuanoNia;

/// <summary>
/// The whole UI under one canvas: the death screen, and the summary panel you can reopen any
/// time with the reopen key. Tooltips are plain UI text, never the game's Hud.ShowHint.
/// </summary>
internal static class DeathUi
{
    /// <summary>
    /// Reference height for the canvas scale, computed as Screen.height / 1080 * PanelSize and
    /// floored at 0.3. At 1440 pixels with PanelSize 1 this gives 1.333; at 540 pixels with
    /// PanelSize 0.5 it gives 0.25, which is raised to 0.3.
    /// </summary>
    const float RefHeight = 1080f;

    /// <summary>
    /// Root of every object built here, created by EnsureRoot and kept across scene loads; null
    /// means nothing has been built yet.
    /// </summary>
    static GameObject _root;
    static RectTransform _rootRt;
    static Canvas _canvas;
    static CanvasScaler _scaler;
    /// <summary>
    /// The vignette and the death card exist only between ShowDeathScreen and HideDeathScreen, and
    /// a non-null _screen is how the rest of the code knows the card is up.
    /// </summary>
    static GameObject _vignette;
    static GameObject _screen;
    /// <summary>
    /// The summary panel, non-null exactly while it is open; ClosePanel destroys it and sets it
    /// back to null.
    /// </summary>
    static GameObject _panel;
    /// <summary>
    /// One shared tooltip object; every hover area writes into it rather than owning its own.
    /// </summary>
    static GameObject _tip;
    static RectTransform _tipRt;
    static TextMeshProUGUI _tipText;
    /// <summary>
    /// Label of the respawn button as returned by Btn, rewritten each frame by UpdateRespawnLabel
    /// and dropped together with the card.
    /// </summary>
    static TextMeshProUGUI _respawnText;
    /// <summary>
    /// The record the panel was last built from, kept so ToggleAttacks can rebuild the same panel.
    /// </summary>
    static DeathRec _panelRec;
    /// <summary>
    /// Each fade pairs a CanvasGroup with the unscaled time it started; a null group means Fade
    /// does nothing for it.
    /// </summary>
    static CanvasGroup _panelFade;
    static float _panelAt;
    static CanvasGroup _screenFade;
    static float _screenAt;
    /// <summary>
    /// _dead runs from OnDeath to EndDeath, and _screenShown makes the card build only once per
    /// death; _deadAt uses scaled time, unlike the fades.
    /// </summary>
    static bool _dead;
    static bool _screenShown;
    static float _deadAt;
    static DeathRec _death;
    /// <summary>
    /// Holding is only cleared in this class; Tick respawns when it is true and a timing rule
    /// holds. Released is set by Respawn and cleared on each new death and by EndDeath.
    /// </summary>
    internal static bool Holding;
    internal static bool Released;

    /// <summary>
    /// Hover areas in build order. They are not cleared on close; entries whose objects were
    /// destroyed are dropped while UpdateHover scans, and a later entry wins over an earlier one.
    /// </summary>
    static readonly List<Zone> Zones = new List<Zone>();
    /// <summary>
    /// RingStart and RingTips hold one entry per attacker (start fraction around the ring and
    /// tooltip) and are reset in AttackerBox. RingSegs and RingCols hold each segment image and its
    /// base colour so highlighting can restore it, and are reset in ClosePanel.
    /// </summary>
    static readonly List<float> RingStart = new List<float>();
    static readonly List<string> RingTips = new List<string>();
    static readonly List<Image> RingSegs = new List<Image>();
    static readonly List<Color> RingCols = new List<Color>();
    /// <summary>
    /// Last highlighted segment. -1 means none is hovered, and -2 matches nothing, so the first
    /// HighlightRing call after a rebuild always repaints.
    /// </summary>
    static int _ringHot = -2;
    /// <summary>
    /// Looked up once by reflection; when it is null, Respawn skips the call and only tears the UI
    /// down.
    /// </summary>
    static readonly MethodInfo RequestRespawn = AccessTools.Method(typeof(Game), "RequestRespawn");
    /// <summary>
    /// Attacker colours, taken by attacker index and wrapping around, so attacker 7 gets the second
    /// colour.
    /// </summary>
    static readonly Color[] Palette = {
        new Color(0.86f, 0.69f, 0.38f), new Color(0.80f, 0.29f, 0.24f), new Color(0.38f, 0.68f, 0.63f),
        new Color(0.60f, 0.47f, 0.80f), new Color(0.91f, 0.54f, 0.26f), new Color(0.46f, 0.63f, 0.88f),
    };

    /// <summary>
    /// Hashes of fixed effect names, built once at type initialisation and checked first by
    /// IsDebuff.
    /// </summary>
    static readonly HashSet<int> DebuffHashes = MakeDebuffHashes();
    static readonly string[] DebuffWords = { "debuff", "curse", "bleed", "poison", "burn", "frost",
        "chill", "freez", "shock", "weak", "stun", "blight", "slime", "harpoon" };

    /// <summary>
    /// One hover area. TipFn, when set, is called on every hover and takes precedence over Tip.
    /// Ring marks the chart square, where the segment is found by angle. Seg is the attacker whose
    /// ring segment lights up, and -1 lights none.
    /// </summary>
    sealed class Zone
    {
        public RectTransform Rt;
        public string Tip;
        public Func<string> TipFn;
        public bool Ring;
        public int Seg = -1;
    }

    internal static bool IsDead => _dead;

    internal static bool PanelOpen => _panel != null;

    /// <summary>
    /// True while the card or the panel exists and the canvas is showing; the canvas is turned off
    /// while the game menu is open.
    /// </summary>
    internal static bool WantsCursor => (_screen != null || _panel != null) && _canvas != null && _canvas.enabled;

    /// <summary>
    /// Resets the per-death state and closes any open panel. The card itself is built later by
    /// Tick, once ScreenDelay has passed.
    /// </summary>
    internal static void OnDeath(DeathRec r)
    {
        _death = r;
        _dead = true;
        _deadAt = Time.time;
        _screenShown = false;
        Holding = false;
        Released = false;
        ClosePanel();
    }

    /// <summary>
    /// Appends a zone; callers that need TipFn or Seg patch the last entry right after this call.
    /// </summary>
    static void AddZone(RectTransform rt, string tip, bool ring)
    { Zone z = new Zone(); z.Rt = rt; z.Tip = tip; z.Ring = ring; Zones.Add(z); }

    // ---------------------------------------------------------------- per frame

    internal static void Tick()
    {
        // With no game or network instance, any leftover death, panel or card state is torn down
        // and nothing else runs this frame.
        if (Game.instance == null || ZNet.instance == null) { if (_dead || _panel != null || _screen != null) Reset(); return; }

        if (_root != null)
        {
            // Recomputed every frame, so resolution changes and PanelSize edits apply while the UI
            // is open.
            _scaler.scaleFactor = Mathf.Max(0.3f, Screen.height / RefHeight * Plugin.PanelSize.Value);
            bool menu = false;
            // A failing Menu.IsVisible counts as no menu. Hiding the canvas also stops hover
            // handling and turns WantsCursor off.
            try { menu = Menu.IsVisible(); } catch { }
            _canvas.enabled = !menu;
        }

        // reopen / close the summary panel
        if (KeyDown(Plugin.ReopenKey.Value) && !Typing())
        {
            // The same key opens and closes the panel.
            if (_panel != null) ClosePanel();
            else
            {
                // While dead, the current record is preferred; otherwise Store.Latest is used, and
                // with neither a message is shown instead.
                DeathRec r = _dead && _death != null ? _death : Store.Latest;
                if (r != null) OpenPanel(r);
                else if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, Text.G("noData"), 0, null);
            }
        }

        if (_dead)
        {
            // Seconds since death in scaled time, the clock used by every timing check below.
            float t = Time.time - _deadAt;

            // only a beat later, so the numbers settle before they move
            if (!_screenShown && t >= Plugin.ScreenDelay.Value)
            {
                // Set before building, so a build that throws is logged once and not retried every
                // frame.
                _screenShown = true;
                try
                {
                    ShowDeathScreen();
                    if (Plugin.OpenOnDeath.Value && _death != null) OpenPanel(_death);
                }
                catch (Exception e) { Plugin.LogOnce("Death screen", e); }
            }
            // The countdown runs only once the card has been attempted.
            if (_screenShown) UpdateRespawnLabel(t);

            // && binds tighter than ||, so this needs Holding plus either no card more than 3
            // seconds past ScreenDelay, or a positive AutoRespawn that has been reached. With
            // ScreenDelay 1 and AutoRespawn 0, only the first path applies, from t > 4.
            if (Holding && (_screen == null && t > Plugin.ScreenDelay.Value + 3f
                            || Plugin.AutoRespawn.Value > 0f && t >= Plugin.AutoRespawn.Value))
                Respawn();

            // back to life without pressing anything: leave the screen
            Player lp = Player.m_localPlayer;
            // For the first second the death state is kept even if the player already reads as
            // alive.
            if (lp != null && !lp.IsDead() && t > 1f) EndDeath();
        }

        // The panel fades and grows; the card only fades.
        Fade(_panelFade, _panelAt, _panel);
        Fade(_screenFade, _screenAt, null);

        // Tooltips and ring highlighting run only while the canvas is visible and something is
        // open; otherwise a visible tooltip is hidden.
        if (_root != null && _canvas.enabled && (_panel != null || _screen != null)) UpdateHover();
        else if (_tip != null && _tip.activeSelf) _tip.SetActive(false);
    }

    // ---------------------------------------------------------------- fade-in

    // A short fade-in, with a small scale settle for the panel.
    const float FadeTime = 0.18f;

    /// <summary>
    /// Returns as soon as alpha reaches 1, so a finished fade costs nothing per frame. The start
    /// times are taken from unscaledTime as well.
    /// </summary>
    static void Fade(CanvasGroup g, float at, GameObject grow)
    {
        if (g == null || g.alpha >= 1f) return;
        // unscaledTime: independent of Time.timeScale
        float t = Mathf.Clamp01((Time.unscaledTime - at) / FadeTime);
        g.alpha = t;
        if (grow != null)
        {
            // Quadratic ease-out on the scale: at t = 0.5, e = 0.75 and the scale is 0.99.
            float e = 1f - (1f - t) * (1f - t);
            float s = Mathf.Lerp(0.96f, 1f, e);
            grow.transform.localScale = new Vector3(s, s, 1f);
        }
    }

    /// <summary>
    /// Starts fully transparent; the caller must record the start time right after for Fade to run.
    /// </summary>
    static CanvasGroup AddFade(GameObject go)
    {
        CanvasGroup g = go.AddComponent<CanvasGroup>();
        g.alpha = 0f;
        return g;
    }

    // ---------------------------------------------------------------- small helpers

    static bool KeyDown(KeyboardShortcut k)
    {
        // A main key of None disables the shortcut. Otherwise the main key must go down this frame
        // while every listed modifier is held; extra keys that are held are not checked.
        if (k.MainKey == KeyCode.None || !Input.GetKeyDown(k.MainKey)) return false;
        foreach (KeyCode m in k.Modifiers) if (!Input.GetKey(m)) return false;
        return true;
    }

    static bool Typing()
    {
        // Chat focus, the console or a text input counts as typing; any exception counts as not
        // typing, so the key keeps working.
        try
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible()) return true;
            return TextInput.IsVisible();
        }
        catch { return false; }
    }

    /// <summary>
    /// Without hold-to-respawn the label counts down from 10 seconds; with hold and a positive
    /// AutoRespawn it counts to that. At t = 6.2 without hold, left is 3.8 and the label shows 4.
    /// </summary>
    static void UpdateRespawnLabel(float t)
    {
        if (_respawnText == null) return;
        float left = -1f;
        if (!Plugin.HoldRespawn.Value) left = 10f - t;
        else if (Plugin.AutoRespawn.Value > 0f) left = Plugin.AutoRespawn.Value - t;
        // Once left is zero or below, or no countdown applies, the plain label shows.
        _respawnText.text = left > 0f ? Text.F("respawnIn", Mathf.CeilToInt(left)) : Text.G("respawn");
    }

    // ---------------------------------------------------------------- actions

    static void Respawn()
    {
        if (!_dead) return;                       // never fires while alive, whatever else changed
        // Released is raised before the teardown. _dead stays true here and is cleared by EndDeath
        // once Tick sees the player alive.
        Released = true;
        Holding = false;
        HideDeathScreen();
        ClosePanel();
        try
        {
            // Called by reflection with the arguments 0 and true; any exception is logged once.
            if (Game.instance != null && RequestRespawn != null) RequestRespawn.Invoke(Game.instance, new object[] { 0f, true });
        }
        catch (Exception e) { Plugin.LogOnce("Respawn", e); }
    }

    /// <summary>
    /// Leaves the death state and removes the card and the panel.
    /// </summary>
    static void EndDeath()
    {
        _dead = false;
        Holding = false;
        Released = false;
        HideDeathScreen();
        ClosePanel();
    }

    /// <summary>
    /// Also hides the tooltip, since no UpdateHover will run after this to hide it.
    /// </summary>
    static void Reset()
    {
        EndDeath();
        if (_tip != null) _tip.SetActive(false);
    }

    /// <summary>
    /// Safe with nothing open; it then only resets the ring state.
    /// </summary>
    internal static void ClosePanel()
    {
        if (_panel != null) UnityEngine.Object.Destroy(_panel);
        _panel = null;
        _panelFade = null;
        // RingStart and RingTips are left here and reset in AttackerBox on the next build.
        RingSegs.Clear();
        RingCols.Clear();
        // Forces the next HighlightRing call to repaint.
        _ringHot = -2;
    }

    /// <summary>
    /// Unlike the reopen key, this only uses the current death's record.
    /// </summary>
    static void ToggleSummary()
    {
        if (_panel != null) { ClosePanel(); return; }
        if (_death != null) OpenPanel(_death);
    }

    /// <summary>
    /// Safe to call with nothing shown; the respawn label and fade go with the card.
    /// </summary>
    static void HideDeathScreen()
    {
        if (_screen != null) UnityEngine.Object.Destroy(_screen);
        if (_vignette != null) UnityEngine.Object.Destroy(_vignette);
        _screen = null;
        _vignette = null;
        _respawnText = null;
        _screenFade = null;
    }

    // ---------------------------------------------------------------- canvas

    static void EnsureRoot()
    {
        // Builds once; later calls return straight away.
        if (_root != null) return;
        _root = new GameObject("QuanoNia UI", typeof(RectTransform));
        UnityEngine.Object.DontDestroyOnLoad(_root);
        // Layer 5 is Unity's built-in UI layer, also used by Rt for every child.
        _root.layer = 5;
        _canvas = _root.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above overlay canvases with a lower order.
        _canvas.sortingOrder = 1000;
        _scaler = _root.AddComponent<CanvasScaler>();
        // A constant pixel size with a hand-set scale factor, updated in Tick.
        _scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        _scaler.scaleFactor = Mathf.Max(0.3f, Screen.height / RefHeight * Plugin.PanelSize.Value);
        _root.AddComponent<GraphicRaycaster>();
        _rootRt = (RectTransform)_root.transform;

        // The tooltip is anchored at the centre so that the root-local point ShowTip computes can
        // go straight into anchoredPosition, with the top-left pivot putting its corner there.
        RectTransform tipRt = Rt("Tooltip", _rootRt);
        tipRt.anchorMin = tipRt.anchorMax = new Vector2(0.5f, 0.5f);
        tipRt.pivot = new Vector2(0f, 1f);
        Image tback = tipRt.gameObject.AddComponent<Image>();
        tback.sprite = Theme.Part("Window");
        tback.type = Image.Type.Sliced;
        tback.raycastTarget = false;
        // Text is inset 10 across and 8 down; wrapping with overflow lets ShowTip size the box
        // from the preferred height.
        _tipText = Txt(tipRt, "", "Body", 15f, Theme.Col("Text"), TextAlignmentOptions.TopLeft, 10f, 8f, 300f, 20f);
        _tipText.textWrappingMode = TextWrappingModes.Normal;
        _tipText.overflowMode = TextOverflowModes.Overflow;
        _tipRt = tipRt;
        _tip = tipRt.gameObject;
        // Hidden until something is hovered.
        _tip.SetActive(false);
    }

    /// <summary>
    /// Parents without keeping the world position, so the local layout values set later apply as
    /// given.
    /// </summary>
    static RectTransform Rt(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.layer = 5;
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        return rt;
    }

    /// <summary>
    /// Anchors and pivots at the parent's top-left, with y measured downward: At(rt, 12, 44, ...)
    /// sits 12 right of and 44 below that corner.
    /// </summary>
    static RectTransform At(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>
    /// Fills the parent exactly, with a centred pivot so rotation and scale act about the middle.
    /// </summary>
    static RectTransform Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    /// <summary>
    /// Images are sliced only when the sprite has borders.
    /// </summary>
    static Image Img(Transform parent, string name, Sprite s, Color c, float x, float y, float w, float h)
    {
        RectTransform rt = At(Rt(name, parent), x, y, w, h);
        Image im = rt.gameObject.AddComponent<Image>();
        im.sprite = s;
        im.color = c;
        im.type = s != null && s.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        // Not a raycast target by default, so only the objects that opt in (buttons, card, panel)
        // catch clicks.
        im.raycastTarget = false;
        return im;
    }

    // A glyph, if the icon font has it; null otherwise, and the caller keeps its text.
    static Image Pic(Transform parent, Sprite s, Color c, float x, float y, float w, float h)
    {
        // Returns null without building anything, so the caller can fall back to text.
        if (s == null) return null;
        Image im = Img(parent, "Icon", s, c, x, y, w, h);
        im.type = Image.Type.Simple;
        // Forced to Simple with the aspect kept, even for bordered sprites.
        im.preserveAspect = true;
        return im;
    }

    /// <summary>
    /// Single-line text that trims with an ellipsis; rich text is on so callers can embed colour
    /// tags.
    /// </summary>
    static TextMeshProUGUI Txt(Transform parent, string s, string font, float size, Color c,
                               TextAlignmentOptions al, float x, float y, float w, float h)
    {
        RectTransform rt = At(Rt("Text", parent), x, y, w, h);
        TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        TMP_FontAsset f = Theme.Font(font);
        if (f != null) t.font = f;
        t.fontSize = size;
        t.color = c;
        t.alignment = al;
        // Callers that need wrapping change this after the call, as the tooltip does.
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        t.richText = true;
        t.text = s;
        return t;
    }

    // A button with nothing of its own to draw, built from the shared set. Primary reads as the one
    // main action; the X looks like the game's exit buttons rather than another panel inside the panel.
    static TextMeshProUGUI Btn(Transform parent, float x, float y, float w, float h,
                               bool primary, string label, string glyph, UnityEngine.Events.UnityAction click,
                               string tip, Func<string> tipFn = null)
    {
        // The image is both the click target and the sprite-swap graphic, and hover and press
        // share one sprite.
        Image im = Img(parent, "Button", Theme.Part(primary ? "Primary" : "Button"), Color.white, x, y, w, h);
        im.raycastTarget = true;
        Button b = im.gameObject.AddComponent<Button>();
        b.targetGraphic = im;
        b.transition = Selectable.Transition.SpriteSwap;
        {
            SpriteState ss = new SpriteState();
            Sprite hi = Theme.Part(primary ? "PrimaryHover" : "ButtonHover");
            ss.highlightedSprite = hi;
            ss.pressedSprite = hi;
            b.spriteState = ss;
        }
        // Navigation is off, so the button takes no part in directional UI navigation.
        b.navigation = new Navigation { mode = Navigation.Mode.None };
        b.onClick.AddListener(click);

        Color on = primary ? Theme.Col("OnPrimary") : Theme.Col("Text");
        // an icon replaces the label when there is one, the way a close button is a symbol rather than
        // the word; a glyph font without it falls back to the words, so nothing button-shaped goes bare
        Sprite ic = Theme.Icon(glyph);
        TextMeshProUGUI t = null;
        // An empty label gives an icon-only button. The icon is inset 22% on each side (0.22 +
        // 0.56 + 0.22 = 1); without an icon, a × drawn at 70% of the height stands in. The
        // returned text is null when the icon is drawn.
        if (string.IsNullOrEmpty(label))
        {
            if (ic != null) Pic(im.transform, ic, on, w * 0.22f, h * 0.22f, w * 0.56f, h * 0.56f);
            else            t = Txt(im.transform, "×", "Strong", h * 0.7f, on, TextAlignmentOptions.Center, 0f, 0f, w, h);
        }
        else if (ic != null)
        {
            // The icon is 22 square at x 14 and centred vertically, and the label starts at x 40
            // to its right.
            Pic(im.transform, ic, on, 14f, (h - 22f) * 0.5f, 22f, 22f);
            t = Txt(im.transform, label, "Strong", 18f, on, TextAlignmentOptions.Center, 40f, 0f, w - 50f, h);
        }
        else t = Txt(im.transform, label, "Strong", 18f, on, TextAlignmentOptions.Center, 6f, 0f, w - 12f, h);

        // A tooltip function wins over the fixed tip; without either, no hover zone is added.
        if (tipFn != null) { AddZone(im.rectTransform, null, false); Zones[Zones.Count - 1].TipFn = tipFn; }
        else if (!string.IsNullOrEmpty(tip)) AddZone(im.rectTransform, tip, false);
        return t;
    }

    /// <summary>
    /// A card with a title and a separator at y 37, so content placed from about y 44 sits below
    /// the header.
    /// </summary>
    static RectTransform Section(Transform p, string title, float x, float y, float w, float h)
    {
        Image sec = Img(p, "Section", Theme.Part("Inner"), Color.white, x, y, w, h);
        Txt(sec.transform, title, "Strong", 17f, Theme.Col("Accent"), TextAlignmentOptions.Left, 16f, 8f, w - 32f, 24f);
        Img(sec.transform, "Line", Theme.Part("Separator"), Color.white, 12f, 37f, w - 24f, 1.5f);
        return sec.rectTransform;
    }

    /// <summary>
    /// Alpha is dropped; only RGB goes into the colour tag.
    /// </summary>
    static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

    static Color AttackerColor(DeathRec r, int a)
    {
        // Attackers of Kind 2 all get one fixed grey instead of a palette colour.
        if (r.Attackers[a].Kind == 2) return new Color(0.58f, 0.56f, 0.54f);
        return Palette[a % Palette.Length];
    }

    /// <summary>
    /// Returns null for an empty name, no ObjectDB, an unknown prefab or any exception; callers
    /// then fall back to a glyph.
    /// </summary>
    static Sprite ItemIcon(string prefab)
    {
        if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
        try
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop it = go != null ? go.GetComponent<ItemDrop>() : null;
            return it != null ? it.m_itemData.GetIcon() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Same fallback rules as ItemIcon, looking up a status effect by hash.
    /// </summary>
    static Sprite EffectIcon(int hash)
    {
        if (ObjectDB.instance == null) return null;
        try
        {
            StatusEffect s = ObjectDB.instance.GetStatusEffect(hash);
            return s != null ? s.m_icon : null;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------- death screen

    static void ShowDeathScreen()
    {
        // EnsureRoot comes first, and HideDeathScreen makes this a rebuild rather than a second
        // card.
        EnsureRoot();
        HideDeathScreen();

        Color text = Theme.Col("Text");
        Color mark = Theme.Col("Bad");

        if (Plugin.RedEdges.Value)
        {
            // The vignette is the first child, so everything else draws over it.
            RectTransform vr = Stretch(Rt("RedEdges", _rootRt));
            Image vi = vr.gameObject.AddComponent<Image>();
            vi.sprite = Theme.Vignette;
            vi.raycastTarget = false;
            vr.SetAsFirstSibling();
            _vignette = vr.gameObject;
        }

        // a floating card near the bottom rather than a bar bolted to the screen edge; the card and
        // the panel both draw from the one Theme
        RectTransform screen = Rt("DeathScreen", _rootRt);
        // Anchored at the bottom centre, 56 units up, 660 by 158.
        screen.anchorMin = screen.anchorMax = new Vector2(0.5f, 0f);
        screen.pivot = new Vector2(0.5f, 0f);
        screen.anchoredPosition = new Vector2(0f, 56f);
        screen.sizeDelta = new Vector2(660f, 158f);
        Image card = screen.gameObject.AddComponent<Image>();
        card.sprite = Theme.Part("Window");
        card.type = Image.Type.Sliced;
        card.raycastTarget = true;                 // catch the clicks that would hit the world
        _screen = screen.gameObject;

        Txt(screen, Text.G("youDied"), "Title", 44f, mark, TextAlignmentOptions.Center, 20f, 8f, 620f, 54f);
        Txt(screen, _death != null ? _death.Headline() : "", "Body", 18f, text, TextAlignmentOptions.Center, 20f, 62f, 620f, 26f);

        // Centres the two buttons, 160 + 12 + 290 = 462 wide, in the 660 card: bx = 99.
        float bx = (660f - (160f + 12f + 290f)) * 0.5f;
        // The tooltip is a function so it reads show or hide according to whether the panel is
        // open at hover time.
        Btn(screen, bx, 100f, 160f, 44f, false,
            Text.Turkish ? "ÖZET" : "SUMMARY", "chart-bar",
            ToggleSummary, null,
            () => Text.G(_panel != null ? "hideSummary" : "showSummary"));
        // The returned label is kept for the countdown in UpdateRespawnLabel.
        _respawnText = Btn(screen, bx + 160f + 12f, 100f, 290f, 44f, true, Text.G("respawn"), null, Respawn, null);

        _screenFade = AddFade(_screen);
        _screenAt = Time.unscaledTime;
        // Moves the tooltip to the end of the root's children so it draws over the new card.
        _tip.transform.SetAsLastSibling();
    }

    // ---------------------------------------------------------------- summary panel

    static void OpenPanel(DeathRec r)
    {
        // ClosePanel first, so only one panel ever exists.
        EnsureRoot();
        ClosePanel();
        Color text = Theme.Col("Text");
        Color accent = Theme.Col("Accent");
        Color mark = Theme.Col("Bad");
        Color warn = Theme.Col("Warn");

        RectTransform panel = Rt("DeathSummary", _rootRt);
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(960f, 660f);
        // Lifted 80 units while the death card is up.
        panel.anchoredPosition = new Vector2(0f, _screen != null ? 80f : 0f);
        Image pim = panel.gameObject.AddComponent<Image>();
        pim.sprite = Theme.Part("Window");
        pim.type = Image.Type.Sliced;
        pim.raycastTarget = true;                  // eat the world's clicks
        _panel = panel.gameObject;
        _panelRec = r;
        _panelFade = AddFade(_panel);
        _panelAt = Time.unscaledTime;

        Txt(panel, Text.G("title"), "Title", 30f, accent, TextAlignmentOptions.Center, 70f, 12f, 820f, 40f);
        Btn(panel, 908f, 12f, 38f, 38f, false, "", "x", ClosePanel, Text.G("close"));
        Img(panel, "Line", Theme.Part("Separator"), Color.white, 24f, 58f, 912f, 1.5f);

        // Both lines come from the record; the streak is added only above 1 and when the Streak
        // setting is on.
        Txt(panel, r.TakenLine(), "Strong", 20f, text, TextAlignmentOptions.Center, 24f, 66f, 912f, 26f);
        string head = r.Headline();
        if (Plugin.Streak.Value && r.Streak > 1)
            head += "  <color=" + Hex(warn) + ">· " + Text.F("streak", r.Streak) + "</color>";
        Txt(panel, head, "Body", 18f, mark, TextAlignmentOptions.Center, 24f, 94f, 912f, 26f);

        // Left column 450 wide at x 20. Right column at x 486, 454 wide: attackers take 408 of the
        // 508 height, and the buffs take 90 starting at y 550, leaving a 10-unit gap.
        const float colTop = 132f;
        const float colH = 508f;
        DamageBox(panel, r, 20f, colTop, 450f, colH);
        const float rx = 20f + 450f + 16f;
        float rw = 960f - rx - 20f;
        AttackerBox(panel, r, rx, colTop, rw, colH - 100f);
        BuffBox(panel, r, rx, colTop + colH - 90f, rw, 90f);

        _tip.transform.SetAsLastSibling();
    }

    // Flips the attack detail and rebuilds the open panel without fading it in again.
    static void ToggleAttacks()
    {
        // The setting is flipped, then the panel is rebuilt from the same record.
        Plugin.ShowAttacks.Value = !Plugin.ShowAttacks.Value;
        DeathRec r = _panelRec;
        if (r != null && _panel != null)
        {
            OpenPanel(r);
            // The rebuild started a fresh fade; snapping alpha and scale to their end values keeps
            // it from flashing.
            if (_panelFade != null) { _panelFade.alpha = 1f; _panel.transform.localScale = Vector3.one; }
        }
    }

    /// <summary>
    /// Lays out one row per damage category, each with an icon, amount, share of the total and a
    /// bar. With mitigation, the bars share one scale so the taken part and the hatched mitigated
    /// part both fit.
    /// </summary>
    static void DamageBox(RectTransform p, DeathRec r, float x, float y, float w, float h)
    {
        RectTransform box = Section(p, Text.G("damageTaken"), x, y, w, h);
        Color text = Theme.Col("Text");
        Color muted = Theme.Col("Muted");
        float[] cats = r.Cats();
        // The floor of 1 keeps shares finite when the total is 0.
        float denom = Mathf.Max(1f, r.Total);
        bool mit = r.HasMit;
        float[] mcats = r.MitCats();
        // Without mitigation the bars scale to the total. With it they scale to the largest
        // taken-plus-mitigated row: for taken {30, 10} and mitigated {50, 0} the scale is 80, so
        // row 0 shows 30/80 filled and 50/80 hatched.
        float scale = denom;
        if (mit)
        {
            scale = 1f;
            for (int c = 0; c < Dmg.Cats; c++) scale = Mathf.Max(scale, cats[c] + mcats[c]);
        }

        // the mitigated legend, right above the rows; the swatches are the two segment
        // treatments, so the legend reads straight off them
        if (mit)
        {
            float mt = r.MitTotal;
            // The legend shows only above 0.5 mitigated, which also keeps its share's denominator
            // above zero: mitigated 40 against taken 60 gives 40%.
            if (mt >= 0.5f)
            {
                string s = Text.G("mitigated") + " " + Text.Num(mt)
                     + "  <color=" + Hex(muted) + ">" + Text.Pct(mt / (mt + r.Total)) + "</color>";
                TextMeshProUGUI lt = Txt(box, s, "Body", 15f, text,
                                          TextAlignmentOptions.Right, w * 0.42f, 9f, w * 0.58f - 16f, 22f);
                // right edge of the painted text, so the swatches sit just left of the number
                float lw = Mathf.Min(lt.GetPreferredValues(s).x, w * 0.58f - 16f);
                // The swatch is 16 wide and sits 22 left of the text's painted left edge, which is
                // found from the right margin of 16 and the measured width.
                float sx = w - 16f - lw - 22f;
                Img(box, "MitSwatch", Theme.Round, new Color(muted.r, muted.g, muted.b, 0.2f),
                     sx, 15f, 16f, 10f);
                Image hs = Img(box, "MitSwatchHatch", Theme.Hatch, new Color(muted.r, muted.g, muted.b, 0.8f),
                                sx, 15f, 16f, 10f);
                hs.type = Image.Type.Tiled;
                // One hover area spans both swatches and the legend.
                RectTransform mh = At(Rt("MitHover", box), sx - 4f, 6f, w - sx - 12f, 28f);
                AddZone(mh, MitTip(r), false);
            }
        }

        // seven damage categories, one row each
        // 46 is left for the section header. With the 508-high column, each row is 66 tall.
        float rowH = (h - 46f) / Dmg.Cats;
        float barW = w - 24f;
        for (int c = 0; c < Dmg.Cats; c++)
        {
            // Values under 0.5 count as nothing; a row with neither taken nor mitigated damage
            // dims its icon to 35% alpha.
            bool any = cats[c] >= 0.5f;
            bool hatched = mit && mcats[c] >= 0.5f;
            Color cc = Dmg.CatColor[c];
            Color icc = any || hatched ? cc : new Color(cc.r, cc.g, cc.b, 0.35f);
            // Each row is inset 4 from the next, starting at y 44 below the section header.
            RectTransform row = At(Rt("Row", box), 12f, 44f + c * rowH, barW, rowH - 4f);

            Image iconBox = Img(row, "IconBox", Theme.Part("Card"), Color.white, 0f, 2f, 48f, 48f);
            Pic(iconBox.transform, Theme.Icon(Dmg.CatGlyph[c]), icc, 9f, 9f, 30f, 30f);
            Txt(row, Text.Num(cats[c]) + " " + Text.G("cat" + c), "Strong", 18f,
                any ? text : muted, TextAlignmentOptions.Left, 60f, 2f, barW - 140f, 24f);
            // Rows with nothing taken show no percentage.
            if (any)
                Txt(row, Text.Pct(cats[c] / denom), "Body", 15f, muted, TextAlignmentOptions.Right, barW - 80f, 3f, 76f, 22f);

            // what got through first, then what the mitigation took, against the larger row's scale, so
            // an ogre's swings read as mostly hatched rather than as a blank bar
            const float bx = 60f;
            const float bh = 12f;
            const float by = 32f;
            // With w = 450, barW is 426, the track is 362 and the fill area is 360, inset 1 on
            // each side.
            float trackW = barW - 64f;
            float innerW = trackW - 2f;
            Img(row, "Track", Theme.Part("Track"), Color.white, bx, by, trackW, bh);
            float w1 = 0f;
            if (any)
            {
                // At least 6 wide so tiny amounts stay visible, and never wider than the track: 30
                // taken against a scale of 80 gives 135.
                w1 = Mathf.Min(innerW, Mathf.Max(6f, innerW * cats[c] / scale));
                Img(row, "Fill", Theme.Round, cc, bx + 1f, by + 1f, w1, bh - 2f);
            }
            if (hatched)
            {
                // The hatched part starts where the fill ends, is at least 4 wide, and is capped
                // by the room left.
                float w2 = Mathf.Min(innerW - w1, Mathf.Max(4f, innerW * mcats[c] / scale));
                // Skipped when the fill has left almost no room.
                if (w2 > 1f)
                {
                    Img(row, "MitigatedBack", Theme.Round, new Color(cc.r, cc.g, cc.b, 0.16f),
                         bx + 1f + w1, by + 1f, w2, bh - 2f);
                    Image ht = Img(row, "Mitigated", Theme.Hatch, new Color(cc.r, cc.g, cc.b, 0.75f),
                                   bx + 1f + w1, by + 1f, w2, bh - 2f);
                    ht.type = Image.Type.Tiled;
                }
            }
            // The tooltip text is built now and stored as a string, not rebuilt on hover.
            AddZone(row, CategoryTip(r, c), false);
        }
    }

    /// <summary>
    /// Lists the total mitigated with its share of mitigated plus taken, then each source at 0.5 or
    /// more, then the Stopped count when positive.
    /// </summary>
    static string MitTip(DeathRec r)
    {
        StringBuilder sb = new StringBuilder();
        float mit = r.MitTotal;
        sb.Append("<color=").Append(Hex(Theme.Col("Accent"))).Append('>').Append(Text.G("mitTitle")).Append("</color>\n")
          .Append(Text.G("mitigated")).Append(": ").Append(Text.Num(mit))
          .Append(" (").Append(Text.Pct(mit / Mathf.Max(1f, mit + r.Total))).Append(')');
        // Source indices run up to Mit.Sources, and each label is looked up by its index.
        float[] src = r.MitSources();
        for (int k = 0; k < Mit.Sources; k++)
            if (src[k] >= 0.5f)
                sb.Append("\n<color=").Append(Text.MitHex).Append('>').Append(Text.G("mitSrc" + k))
                  .Append(": ").Append(Text.Num(src[k])).Append("</color>");
        if (r.Stopped > 0)
            sb.Append('\n').Append(Text.G("mitStopped")).Append(": ").Append(r.Stopped);
        return sb.ToString();
    }

    /// <summary>
    /// Lists, for one category, the amount taken and its share of the total, the mitigation with
    /// its share of this row's taken plus mitigated, each damage slot mapped to this category, and
    /// each attacker's part.
    /// </summary>
    static string CategoryTip(DeathRec r, int c)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("<color=").Append(Hex(Dmg.CatColor[c])).Append('>').Append(Text.G("cat" + c)).Append("</color>");
        float got = r.Cats()[c];
        sb.Append('\n').Append(Text.G("takenRow")).Append(": ").Append(Text.Num(got))
          .Append(" (").Append(Text.Pct(got / Mathf.Max(1f, r.Total))).Append(')');
        if (r.HasMit)
        {
            float mit = r.MitCats()[c];
            // With 30 taken and 10 mitigated the share is 25%; when both are under 0.5 it shows 0.
            sb.Append("\n<color=").Append(Text.MitHex).Append('>').Append(Text.G("mitigated"))
              .Append(": ").Append(Text.Num(mit))
              .Append(" (").Append(Text.Pct(got + mit >= 0.5f ? mit / (got + mit) : 0f)).Append(")</color>");
        }
        else
            sb.Append("\n<color=").Append(Hex(Theme.Col("Muted"))).Append('>')
              .Append(Text.G("mitNone")).Append("</color>");
        // Only slots whose category matches and that reach 0.5 are listed.
        float[] slots = r.Slots();
        for (int d = 0; d < Dmg.Slots; d++)
            if (Dmg.CatOf(d) == c && slots[d] >= 0.5f) sb.Append('\n').Append(Text.G("type" + d)).Append(": ").Append(Text.Num(slots[d]));
        // Each attacker's part is summed from the hits whose A matches it, over the slots of this
        // category; attackers under 0.5 are left out.
        for (int a = 0; a < r.Attackers.Count; a++)
        {
            float v = 0f;
            foreach (HitRec h in r.Hits)
                if (h.A == a) for (int d = 0; d < Dmg.Slots; d++) if (Dmg.CatOf(d) == c) v += h.D[d];
            if (v >= 0.5f)
                sb.Append("\n<color=").Append(Hex(Theme.Col("Muted"))).Append(">")
                  .Append(Text.Starred(r.Attackers[a].Name, r.Attackers[a].Stars))
                  .Append(": ").Append(Text.Num(v)).Append("</color>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Draws the ring chart with one segment per attacker, the stat lines beside it, and the list
    /// of attackers by damage, with optional attack chips under each row.
    /// </summary>
    static void AttackerBox(RectTransform p, DeathRec r, float x, float y, float w, float h)
    {
        RectTransform box = Section(p, Text.G("attackers"), x, y, w, h);
        Color text = Theme.Col("Text");
        Color muted = Theme.Col("Muted");
        Color accent = Theme.Col("Accent");
        Color mark = Theme.Col("Bad");
        float denom = Mathf.Max(1f, r.Total);
        string mutedHex = Hex(muted);

        bool show = Plugin.ShowAttacks.Value;
        // If the eye-slash glyph is missing, the plain eye is used; with neither, the button shows
        // a text + or -.
        string eyeGlyph = show ? "eye" : "eye-slash";
        if (Theme.Icon(eyeGlyph) == null) eyeGlyph = Theme.Icon("eye") != null ? "eye" : null;
        Btn(box, w - 44f, 5f, 30f, 30f, false,
            eyeGlyph == null ? (show ? "-" : "+") : "",      // the glyph carries it when the font has one
            eyeGlyph, ToggleAttacks,
            Text.G(show ? "hideAttacks" : "showAttacks"));

        // rows are taller when the attack lines show under them
        float rowH = show ? 56f : 32f;
        // The ring is a 126-unit square at (18, 50), with a darkened full ring behind the
        // segments.
        float size = 126f;
        RectTransform chart = At(Rt("Ring", box), 18f, 50f, size, size);
        Image back = Stretch(Rt("Back", chart)).gameObject.AddComponent<Image>();
        back.sprite = Theme.Ring;
        back.color = new Color(0f, 0f, 0f, 0.45f);
        back.raycastTarget = false;

        // one segment per attacker, clockwise from twelve, hovering shows how much they dealt;
        // each starts where the last ended, rotated to match, so no two overlap
        RingStart.Clear();
        // RingStart and RingTips gain one entry per attacker in index order, so list index equals
        // attacker index in RingIndex and HighlightRing.
        RingTips.Clear();
        float acc = 0f;
        // Each segment is a top-origin clockwise radial fill of its share, rotated by -acc * 360
        // so it starts where the previous one ended. Shares 0.5, 0.3 and 0.2 give rotations 0,
        // -180 and -288.
        for (int a = 0; a < r.Attackers.Count; a++)
        {
            float frac = r.AttackerTotal(a) / denom;
            RectTransform sr = Stretch(Rt("Segment", chart));
            Image seg = sr.gameObject.AddComponent<Image>();
            seg.sprite = Theme.Ring;
            seg.color = AttackerColor(r, a);
            seg.type = Image.Type.Filled;
            seg.fillMethod = Image.FillMethod.Radial360;
            seg.fillOrigin = (int)Image.Origin360.Top;
            seg.fillClockwise = true;
            const float gap = 0.006f;      // a small seam between neighbours, so they do not read as one slice
            // With more than one attacker, each fill is cut by the seam; the floor at 0 keeps a
            // tiny share from going negative.
            seg.fillAmount = Mathf.Max(0f, frac - (r.Attackers.Count > 1 ? gap : 0f));
            seg.raycastTarget = false;
            sr.localEulerAngles = new Vector3(0f, 0f, -acc * 360f);
            RingSegs.Add(seg);
            RingCols.Add(seg.color);
            RingStart.Add(acc);
            RingTips.Add(AttackerTip(r, a, frac));
            acc += frac;
        }

        // The total sits in the centre, and the chart's zone is a ring zone resolved by angle in
        // UpdateHover.
        Txt(chart, Text.Num(r.Total), "Title", 22f, text, TextAlignmentOptions.Center, 0f, 0f, size, size);
        AddZone(chart, null, true);

        float maxHit = 0f;
        // Largest single hit, 0 when there are no hits.
        foreach (HitRec hit in r.Hits) if (hit.Total > maxHit) maxHit = hit.Total;

        // the stat lines beside the ring
        List<string> rows = new List<string>();
        // Labels are muted through colour tags and the values keep the default text colour.
        rows.Add("<color=" + mutedHex + ">" + Text.G("hits") + ":</color> " + r.Hits.Count);
        rows.Add("<color=" + mutedHex + ">" + Text.G("biggest") + ":</color> " + Text.Num(maxHit));
        rows.Add("<color=" + mutedHex + ">" + Text.G("time") + ":</color> " + Text.Sec(r.Duration) + " " + Text.G("sec"));
        rows.Add("<color=" + mutedHex + ">" + Text.G("attackerCount") + ":</color> " + r.Attackers.Count);
        if (r.ShieldTotal >= 0.5f)
            rows.Add("<color=" + mutedHex + ">" + Text.G("shieldLabel") + ":</color> <color=" + Text.ShieldHex + ">"
                       + Text.Num(r.ShieldTotal) + "</color>");
        // Five lines take 5 × 25 = 125 against 4 × 29 = 116 for four, so the block stays about the
        // same height.
        float lstep = rows.Count > 4 ? 25f : 29f;
        for (int i = 0; i < rows.Count; i++)
            Txt(box, rows[i], "Body", 17f, text, TextAlignmentOptions.Left, 164f, 56f + i * lstep, w - 178f, 26f);

        // biggest first; when they will not all fit, the last row becomes the "+N more" line
        List<int> order = new List<int>();
        // Attackers are sorted by total, largest first; List.Sort is not stable, so ties may come
        // in either order.
        for (int a = 0; a < r.Attackers.Count; a++) order.Add(a);
        order.Sort((a1, a2) => r.AttackerTotal(a2).CompareTo(r.AttackerTotal(a1)));
        // The attacker of r.Last gets the Bad colour and a skull; -1 when there is no Last.
        int lastIdx = r.Last != null ? r.Last.A : -1;
        const int listTop = 190;
        // Rows that fit below y 190, at least one. With h = 408: (408 - 196) / 32 gives 6 rows
        // collapsed, and / 56 gives 3 expanded.
        int visible = Mathf.Max(1, (int)((h - listTop - 6f) / rowH));
        // On overflow, one row is given up for the "+N more" line.
        int shown = order.Count > visible ? visible - 1 : order.Count;
        for (int k = 0; k < shown; k++)
        {
            int a = order[k];
            AttackerRec ar = r.Attackers[a];
            float ty = listTop + k * rowH;
            float amt = r.AttackerTotal(a);
            // A hover strip for the row; its Seg lights the matching ring segment.
            RectTransform hover = At(Rt("Hover", box), 12f, ty, w - 24f, 26f);
            AddZone(hover, AttackerTip(r, a, amt / denom), false);
            Zones[Zones.Count - 1].Seg = a;

            Img(box, "Dot", Theme.Round, AttackerColor(r, a), 16f, ty + 8f, 10f, 10f);
            // An item icon when one exists, otherwise the attacker's glyph.
            Sprite icon = ItemIcon(ar.IconItem);
            if (icon != null) Pic(box, icon, Color.white, 32f, ty, 26f, 26f);
            else Pic(box, Theme.Icon(ar.Glyph), text, 34f, ty + 2f, 22f, 22f);

            // stars follow the name; a font without them keeps the starred text
            Sprite star = Theme.Icon("star");
            // Without a star icon the stars stay in the name text; a count above 1 adds ×N.
            string label = star == null ? Text.Starred(ar.Name, ar.Stars) : ar.Name;
            if (ar.Count > 1) label += " ×" + ar.Count;
            float nameW = w - 64f - 150f;
            TextMeshProUGUI nm = Txt(box, label, "Strong", 17f,
                                     (a == lastIdx) ? mark : text,
                                     TextAlignmentOptions.Left, 64f, ty + 1f, nameW, 24f);
            // Stars start 5 after the painted name, whose width is capped by the column.
            float starX = 64f + Mathf.Min(nm.GetPreferredValues(label).x, nameW) + 5f;
            if (star != null)
                for (int st = 0; st < Mathf.Min(ar.Stars, 5); st++)
                    Pic(box, star, accent, starX + st * 14f, ty + 6f, 13f, 13f);
            if (a == lastIdx)
            {
                // The skull goes after the drawn stars, or right after the name when stars are
                // text.
                float sx = starX + (star != null ? Mathf.Min(ar.Stars, 5) * 14f + 4f : 0f);
                Pic(box, Theme.Icon("skull"), mark, sx, ty + 4f, 17f, 17f);
            }

            // Amount and share share a right-aligned 150-unit column.
            Txt(box, Text.Num(amt) + "  <color=" + mutedHex + ">" + Text.Pct(amt / denom) + "</color>",
                "Strong", 17f, text, TextAlignmentOptions.Right, w - 164f, ty + 1f, 150f, 24f);

            // what this attacker did, as chips under its row, one per attack, with the numbers
            // they are made of in the tooltip on each one; only while the toggle is on
            if (show)
            {
                // One chip per attack group from AttackGroup.Of, laid left to right from x 64.
                List<AttackGroup> groups = AttackGroup.Of(r, a);
                float cx = 64f;
                for (int g = 0; g < groups.Count; g++)
                {
                    AttackGroup gp = groups[g];
                    string chip = gp.Chip();
                    Image cim = Img(box, "Chip", Theme.Part("Chip"), Color.white, cx, ty + 29f, 100f, 23f);
                    TextMeshProUGUI ct = Txt(cim.transform, chip, "Body", 14f, text,
                                             TextAlignmentOptions.Center, 0f, 0f, 100f, 23f);
                    // sized to its text; a chip that would run past the edge becomes a "+N" count
                    float cw = ct.GetPreferredValues(chip).x + 20f;
                    // A chip that would pass the right edge less 14 is destroyed and replaced by a
                    // count of it and the rest: with 5 groups and the 4th too wide, "+2" shows.
                    if (cx + cw > w - 14f)
                    {
                        UnityEngine.Object.Destroy(cim.gameObject);
                        Txt(box, "+" + (groups.Count - g), "Body", 14f, muted,
                            TextAlignmentOptions.Left, cx, ty + 29f, 40f, 23f);
                        break;
                    }
                    // Chip and text are resized to the measured width.
                    cim.rectTransform.sizeDelta = new Vector2(cw, 23f);
                    ct.rectTransform.sizeDelta = new Vector2(cw, 23f);
                    if (gp.Killing)
                    {
                        // a highlight behind the chip that landed it
                        Image kb = Img(box, "KillingBlow", Theme.Round, mark,
                                       cx - 2f, ty + 27f, cw + 4f, 27f);
                        // Put at the chip's index, the highlight pushes the chip one place later,
                        // so it draws behind the chip.
                        kb.transform.SetSiblingIndex(cim.transform.GetSiblingIndex());
                    }
                    // Attack name (in the Bad colour when it killed), hit count, total and
                    // breakdown.
                    string tt = "<color=" + Hex(gp.Killing ? mark : accent) + ">" + gp.Attack
                              + (gp.Killing ? " — " + Text.G("killingBlow") : "") + "</color>\n"
                              + Text.F("hitsN", gp.Count) + " · " + Text.Num(gp.Total) + "\n" + gp.Breakdown();
                    AddZone(cim.rectTransform, tt, false);
                    cx += cw + 6f;
                }
            }
        }
        if (shown < order.Count)
            Txt(box, Text.F("more", order.Count - shown), "Body", 15f, muted, TextAlignmentOptions.Left,
                64f, listTop + shown * rowH + 4f, w - 80f, 24f);
    }

    /// <summary>
    /// share arrives as a fraction of the total. Hit count and per-slot sums come from the hits
    /// whose A equals a; the shield and mitigation lines show only at 0.5 or more.
    /// </summary>
    static string AttackerTip(DeathRec r, int a, float share)
    {
        AttackerRec ar = r.Attackers[a];
        StringBuilder sb = new StringBuilder();
        sb.Append("<color=").Append(Hex(AttackerColor(r, a))).Append('>').Append(Text.Starred(ar.Name, ar.Stars));
        if (ar.Count > 1) sb.Append(" ×").Append(ar.Count);
        sb.Append("</color>\n").Append(Text.Num(r.AttackerTotal(a))).Append(" (").Append(Text.Pct(share)).Append(')');
        float[] slots = new float[Dmg.Slots];
        int hits = 0;
        foreach (HitRec h in r.Hits)
            if (h.A == a) { hits++; for (int d = 0; d < Dmg.Slots; d++) slots[d] += h.D[d]; }
        sb.Append(" · ").Append(Text.F("hitsN", hits));
        float sh = r.AttackerShield(a);
        if (sh >= 0.5f)
            sb.Append("\n<color=").Append(Text.ShieldHex).Append('>')
              .Append(Text.F("shieldAte", Text.Num(sh))).Append("</color>");
        float mt = r.AttackerMit(a);
        if (mt >= 0.5f)
            sb.Append("\n<color=").Append(Text.MitHex).Append('>')
              .Append(Text.F("mitShort", Text.Num(mt))).Append("</color>");
        for (int d = 0; d < Dmg.Slots; d++)
            if (slots[d] >= 0.5f) sb.Append('\n').Append(Text.G("type" + d)).Append(": ").Append(Text.Num(slots[d]));
        return sb.ToString();
    }

    static void BuffBox(RectTransform p, DeathRec r, float x, float y, float w, float h)
    {
        // every status effect held at death, split into two cards drawn the same way:
        // the debuffs, tinted for what they did to you, and the rest
        List<BuffRec> debuffs = new List<BuffRec>();
        // The two halves each get (w - 8) / 2: 223 for the 454-wide column.
        List<BuffRec> good = new List<BuffRec>();
        foreach (BuffRec b in r.Buffs)
            (IsDebuff(b) ? debuffs : good).Add(b);

        float gap = 8f;
        float cw = (w - gap) * 0.5f;
        EffectBox(p, Text.G("debuffs"), Text.G("noDebuffs"), debuffs, true, x, y, cw, h);
        EffectBox(p, Text.G("goodBuffs"), Text.G("noGoodBuffs"), good, false, x + cw + gap, y, cw, h);
    }

    /// <summary>
    /// Draws one card of effect icons, or the none text when the list is empty.
    /// </summary>
    static void EffectBox(RectTransform p, string title, string none, List<BuffRec> list, bool debuff,
                          float x, float y, float w, float h)
    {
        RectTransform box = Section(p, title, x, y, w, h);
        Color muted = Theme.Col("Muted");
        if (list.Count == 0)
        {
            Txt(box, none, "Body", 15f, muted, TextAlignmentOptions.Left, 16f, 48f, w - 32f, 26f);
            return;
        }
        string mutedHex = Hex(muted);
        string accHex = Hex(debuff ? Theme.Col("Bad") : Theme.Col("Accent"));
        const float sz = 38f, step = 44f, top = 44f;
        // Icons are 38 wide every 44: fit = (w - 24 + 6) / 44, so w = 223 gives 4.
        int fit = Mathf.Max(1, (int)((w - 24f + (step - sz)) / step));
        // On overflow, one fewer icon and a "+N" card take the last place.
        int shown = list.Count > fit ? fit - 1 : list.Count;
        for (int i = 0; i < shown; i++)
        {
            float bx = 14f + i * step;
            BuffRec b = list[i];
            Image card = Img(box, "Buff", Theme.Part("Card"), Color.white, bx, top, sz, sz);
            if (debuff)
                Img(card.transform, "DebuffMark", Theme.Round, new Color(0.85f, 0.25f, 0.2f, 0.85f),
                     5f, sz - 5f, sz - 10f, 3f);
            // The effect's own icon, else a warning or sparkle glyph in the card's colour.
            Sprite icon = EffectIcon(b.Hash);
            if (icon != null) Pic(card.transform, icon, Color.white, 4f, 4f, sz - 8f, sz - 8f);
            else Pic(card.transform, Theme.Icon(debuff ? "warning" : "sparkle"),
                      debuff ? Theme.Col("Bad") : Theme.Col("Accent"),
                      8f, 8f, sz - 16f, sz - 16f);
            // Name in the card's accent colour, with the effect's own tip muted below it when
            // present.
            string tip = "<color=" + accHex + ">" + b.Name + "</color>";
            if (!string.IsNullOrEmpty(b.Tip)) tip += "\n<color=" + mutedHex + ">" + b.Tip + "</color>";
            AddZone(card.rectTransform, tip, false);
        }
        if (shown < list.Count)
        {
            // the count of the rest, with their names in its tip
            float bx = 14f + shown * step;
            Image card = Img(box, "More", Theme.Part("Card"), Color.white, bx, top, sz, sz);
            Txt(card.transform, "+" + (list.Count - shown), "Strong", 16f, Theme.Col("Text"),
                TextAlignmentOptions.Center, 0f, 0f, sz, sz);
            // The hidden effects' names go in the "+N" card's tooltip.
            StringBuilder sb = new StringBuilder();
            for (int i = shown; i < list.Count; i++)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("<color=").Append(accHex).Append('>').Append(list[i].Name).Append("</color>");
            }
            AddZone(card.rectTransform, sb.ToString(), false);
        }
    }

    static HashSet<int> MakeDebuffHashes()
    {
        // Fixed names hashed once, for the first check in IsDebuff.
        HashSet<int> h = new HashSet<int>();
        foreach (string n in new[] { "Encumbered", "Wet", "Cold", "Freezing", "Burning", "Frost", "Lightning",
                                     "Poison", "Smoked", "Spirit", "Tared", "Harpooned", "Puke",
                                     "Immobilized", "Slimed" })
            h.Add(n.GetStableHashCode());
        return h;
    }

    // A few of the vanilla ones by name, then by their class, then a guess from the name,
    // where "resist" and "immun" never count as one of them.
    static bool IsDebuff(BuffRec b)
    {
        // Order matters: the name hashes, then the effect's class, then the first word from
        // DebuffWords found in the lower-cased name.
        if (DebuffHashes.Contains(b.Hash)) return true;
        try
        {
            StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(b.Hash) : null;
            if (se != null)
            {
                string cls = se.GetType().Name;
                if (cls == "SE_Burning" || cls == "SE_Poison" || cls == "SE_Frost" || cls == "SE_Harpooned" ||
                    cls == "SE_Puke" || cls == "SE_Smoke" || cls == "SE_Wet")
                    return true;
                string n = se.name.ToLowerInvariant();
                foreach (string w in DebuffWords)
                    if (n.Contains(w))
                        return !n.Contains("resist") && !n.Contains("immun");
            }
        }
        catch { }
        // No lookup, an unknown effect, no matching word, or an exception all count as not a
        // debuff.
        return false;
    }

    // ---------------------------------------------------------------- hover tooltips

    // Your own window rather than the game's Hud.ShowHint: it sits where you are looking, wraps
    // lines on their own, and reads as the rest of the recap.
    static void UpdateHover()
    {
        // Scans from the newest zone down; the first with a tooltip under the cursor wins. The
        // camera argument is null because the canvas is a screen-space overlay.
        Vector2 mouse = Input.mousePosition;
        string tip = null;
        int seg = -1;
        for (int i = Zones.Count - 1; i >= 0; i--)
        {
            Zone z = Zones[i];
            if (z.Rt == null) { Zones.RemoveAt(i); continue; }
            // Zones under inactive objects are skipped.
            if (!z.Rt.gameObject.activeInHierarchy) continue;
            if (!RectTransformUtility.RectangleContainsScreenPoint(z.Rt, mouse, null)) continue;
            if (z.Ring)
            {
                // the square is bigger than the annulus, so the corners ask what is under the point
                int s = RingIndex(z.Rt, mouse);
                // A point in the ring's hole or corner gives no tip, so the scan goes on to older
                // zones.
                if (s >= 0 && s < RingTips.Count) { tip = RingTips[s]; seg = s; }
            }
            else { tip = z.TipFn != null ? z.TipFn() : z.Tip; seg = z.Seg; }
            if (tip != null) break;
        }
        // Both run every frame; HighlightRing returns early when nothing changed.
        HighlightRing(seg);
        ShowTip(tip, mouse);
    }

    // Dims every segment but the hovered one and scales that one up a little.
    static void HighlightRing(int seg)
    {
        // Repaints only when the hovered segment changes.
        if (seg == _ringHot) return;
        _ringHot = seg;
        for (int i = 0; i < RingSegs.Count; i++)
        {
            Image im = RingSegs[i];
            if (im == null) continue;
            Color c = RingCols[i];
            // With nothing hovered, every segment returns to its base colour and size.
            bool on = seg < 0 || i == seg;
            im.color = on ? c : new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f, c.a * 0.6f);
            // The hovered segment grows to 1.06 about the chart centre; segments fill the chart,
            // and Stretch gave them a centred pivot.
            float sc = seg >= 0 && i == seg ? 1.06f : 1f;
            im.rectTransform.localScale = new Vector3(sc, sc, 1f);
        }
    }

    // which ring segment is under the cursor, from where around the centre it points; -1 in the
    // hole or outside the outer edge
    static int RingIndex(RectTransform rt, Vector2 mouse)
    {
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mouse, null, out Vector2 local)) return -1;
        Vector2 d = local - rt.rect.center;
        // The radius is relative to half the width; 0.5888 to 1.04 is the band counted as the
        // ring, reaching slightly past the outer edge.
        float rr = d.magnitude / (rt.rect.width * 0.5f);
        if (rr < 0.5888f || rr > 1.04f) return -1;
        // Swapping the Atan2 arguments measures clockwise from straight up, matching the fill
        // origin: a point to the right gives 90°, a fraction of 0.25.
        float deg = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
        if (deg < 0f) deg += 360f;
        float frac = deg / 360f;
        // Returns the last segment starting at or before the angle. With starts 0, 0.5 and 0.8, a
        // fraction of 0.6 gives 1, and points in a seam fall to the segment before it.
        for (int i = RingStart.Count - 1; i >= 0; i--)
            if (frac >= RingStart[i]) return i;
        // Reached only when no segments exist.
        return -1;
    }

    static void ShowTip(string tip, Vector2 mouse)
    {
        if (_tip == null) return;
        if (string.IsNullOrEmpty(tip)) { if (_tip.activeSelf) _tip.SetActive(false); return; }
        if (!_tip.activeSelf) _tip.SetActive(true);
        // The text is assigned only when it differs.
        if (_tipText.text != tip) _tipText.text = tip;

        // Width is the preferred width capped at 300, plus 2; height is measured at that width. A
        // 120-wide one-liner gives a box of 142 by its height plus 16.
        float maxW = Mathf.Min(300f, _tipText.GetPreferredValues(tip, 300f, 0f).x + 2f);
        Vector2 pref = _tipText.GetPreferredValues(tip, maxW, 0f);
        _tipText.rectTransform.sizeDelta = new Vector2(maxW, pref.y);
        float w = maxW + 20f;
        float h = pref.y + 16f;
        _tipRt.sizeDelta = new Vector2(w, h);

        RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRt, mouse, null, out Vector2 local);
        Rect area = _rootRt.rect;
        // Placed 18 right of and below the cursor; it flips left past the right edge and above the
        // cursor past the bottom, with root-local y pointing up.
        Vector2 pos = local + new Vector2(18f, -18f);
        if (pos.x + w > area.xMax) pos.x = local.x - 18f - w;
        if (pos.y - h < area.yMin) pos.y = local.y + 18f + h;
        _tipRt.anchoredPosition = pos;
    }
}
