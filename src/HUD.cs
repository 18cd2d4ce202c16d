/*
 * Builds two code-made panels on a caller-supplied canvas. Both lean on SemiUI for their slide,
 * spring and flash effects. RustyCorrosionHud.Create places a top-left panel under the energy bar.
 * Each frame its Update reads the local player's RustState from the plugin's network manager and
 * hides the panel while a menu is open or there is nothing to report. Otherwise it colours the
 * panel by the worst limb and rewrites the badge, the per-limb rows and the penalty footer.
 * RustyPromptHud.Create builds a bottom-centre strip that callers drive through SetPrompt, which
 * re-styles and pops only when the text or tone changes, while its Update scoots the strip before
 * the base animation runs.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RustyBots;

/// <summary>
/// Rusty Robot Corrosion HUD panel.
///
/// Rendered as a native in-game semi-UI panel (top-left, anchored under the
/// player Energy bar): dark translucent slab + amber/cyan left accent bar +
/// uppercase title + per-slot readouts. Spring anims come from SemiUI.Update.
/// </summary>
internal sealed class RustyCorrosionHud : SemiUI
{
    /// <summary>
    /// Only Create assigns these, and Update uses the bar and text fields without null checks, so
    /// the panel must be built through Create rather than added as a bare component.
    /// </summary>
    private Image _bgImage = null!;
    private Image _accentBar = null!;
    private TextMeshProUGUI _headerTmp = null!;
    private TextMeshProUGUI _badgeTmp = null!;
    private TextMeshProUGUI _bodyTmp = null!;
    private TextMeshProUGUI _footerTmp = null!;

    /// <summary>
    /// These keep the previous frame's limb count and total rust so Update can react to changes.
    /// The -1 start values mark that nothing has been observed yet.
    /// </summary>
    private int _prevDetached = -1;
    private float _prevTotalRust = -1f;
    /// <summary>
    /// ForceHide sets this, and Update clears it on the next frame that finds content to show.
    /// </summary>
    private bool _forceHidden;
    /// <summary>
    /// One builder is reused for both the body and the footer text, and it is cleared before each,
    /// so no new builder is made per frame.
    /// </summary>
    private readonly System.Text.StringBuilder _sb = new(220);

    /// <summary>
    /// Accent palette picked by severity in Update. Severed outranks heavy, heavy outranks mild,
    /// and coat is the calm default.
    /// </summary>
    private static readonly Color AccentCoat = new(0.32f, 0.94f, 1f, 0.95f);
    private static readonly Color AccentMild = new(1f, 0.78f, 0.24f, 0.95f);
    private static readonly Color AccentHeavy = new(1f, 0.42f, 0.14f, 0.95f);
    private static readonly Color AccentSevered = new(1f, 0.22f, 0.18f, 1f);

    internal static RustyCorrosionHud Create(RectTransform canvasRect, TextMeshProUGUI refTmp)
    {
        GameObject go = new GameObject("RustyBots_CorrosionHUD", typeof(RectTransform));
        go.transform.SetParent(canvasRect, false);

        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        // Vertical layout: meter header + LA/RA row + LL/RL row + Head row +
        // footer status.
        rt.sizeDelta = new Vector2(168f, 74f);

        // Energy bar sits at the top-left. Park the panel just under it;
        // if energy UI isn't found, fall back to a fixed top-left inset.
        float topPx = -106f;
        float leftPx = 14f;
        // If the energy bar is missing, the fixed inset (14, -106) is kept.
        if (EnergyUI.instance)
        {
            RectTransform? er = EnergyUI.instance.transform as RectTransform;
            if (er != null)
            {
                // The energy bar's world position is turned into canvas-local space, its offset
                // from the canvas top is measured, and 52 more pixels are dropped to clear the
                // bar. For example, a bar 40 below the top gives -92, which is used.
                Vector3 local = canvasRect.InverseTransformPoint(er.position);
                float canvasTopLocalY = canvasRect.rect.yMax;
                float candidate = local.y - canvasTopLocalY - 52f;
                // Only results between -80 and -185 are accepted. A bar 150 below the top gives
                // -202, which is rejected, so the fixed -106 stays.
                if (candidate < -80f && candidate > -185f) topPx = candidate;
            }
        }
        rt.anchoredPosition = new Vector2(leftPx, topPx);

        var hud = go.AddComponent<RustyCorrosionHud>();
        // The hide offset of -210 exceeds the 14 px inset plus the 168 px width, so the hidden
        // panel slides fully off the left edge.
        hud.animateTheEntireObject = true;
        hud.hidePosition = new Vector2(-210f, 0f);
        // An empty list is given here so the base class has a list to read.
        hud.doNotDisable = new System.Collections.Generic.List<GameObject>();

        // Dim backdrop — translucent panel bg.
        GameObject bg = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
        bg.transform.SetParent(go.transform, false);
        RectTransform bgRt = bg.GetComponent<RectTransform>();
        bgRt.anchorMin = Vector2.zero;
        bgRt.anchorMax = Vector2.one;
        bgRt.offsetMin = Vector2.zero;
        bgRt.offsetMax = Vector2.zero;
        // Zero offsets with full-span anchors make the backdrop fill the panel at every size.
        hud._bgImage = bg.GetComponent<Image>();
        hud._bgImage.color = new Color(0.02f, 0.03f, 0.04f, 0.76f);
        hud._bgImage.raycastTarget = false;

        // CRT scanline overlay (full HUD backdrop, low alpha).
        Sprite? scanSprite = RustyHud.TryGetScanlineSprite();
        // The scanline sprite is optional. It is parented to the backdrop, so it draws over the
        // dark slab but under the accent bar and texts, which are added to the root afterwards.
        if (scanSprite)
        {
            GameObject scanLayer = new GameObject("Scanlines",
                typeof(RectTransform), typeof(Image));
            scanLayer.transform.SetParent(bg.transform, false);
            RectTransform srt = scanLayer.GetComponent<RectTransform>();
            srt.anchorMin = Vector2.zero;
            srt.anchorMax = Vector2.one;
            srt.offsetMin = Vector2.zero;
            srt.offsetMax = Vector2.zero;
            Image scanImg = scanLayer.GetComponent<Image>();
            scanImg.sprite = scanSprite;
            // Tiled mode repeats the sprite across the panel instead of stretching one copy.
            scanImg.type = Image.Type.Tiled;
            scanImg.color = new Color(1f, 0.72f, 0.35f, 0.08f);
            scanImg.raycastTarget = false;
        }

        // Left amber/cyan accent bar (3px, full height).
        GameObject bar = new GameObject("AccentBar", typeof(RectTransform), typeof(Image));
        bar.transform.SetParent(go.transform, false);
        RectTransform barRt = bar.GetComponent<RectTransform>();
        barRt.anchorMin = new Vector2(0f, 0f);
        barRt.anchorMax = new Vector2(0f, 1f);
        barRt.pivot = new Vector2(0f, 0.5f);
        // The anchors span the full height, so a height delta of 0 gives a full-height strip 3 px
        // wide at the left edge.
        barRt.sizeDelta = new Vector2(3f, 0f);
        barRt.anchoredPosition = Vector2.zero;
        hud._accentBar = bar.GetComponent<Image>();
        hud._accentBar.color = AccentMild;
        hud._accentBar.raycastTarget = false;

        // The header and the badge share the same rect offsets and differ only in alignment and
        // pivot, so they sit on one line, with the title on the left and the badge on the right.
        hud._headerTmp = RustyHud.CreateStyledTmp(go.transform, "Header", refTmp,
            11.5f, TextAlignmentOptions.TopLeft,
            new Color(1f, 0.78f, 0.32f, 1f), bold: true);
        RectTransform hRt = hud._headerTmp.rectTransform;
        hRt.anchorMin = new Vector2(0f, 1f);
        hRt.anchorMax = new Vector2(1f, 1f);
        hRt.pivot = new Vector2(0f, 1f);
        hRt.offsetMin = new Vector2(8f, -18f);
        hRt.offsetMax = new Vector2(-6f, -3f);
        hud._headerTmp.text = "SEMIBOT";

        hud._badgeTmp = RustyHud.CreateStyledTmp(go.transform, "Badge", refTmp,
            10.5f, TextAlignmentOptions.TopRight, AccentCoat, bold: true);
        RectTransform bhRt = hud._badgeTmp.rectTransform;
        bhRt.anchorMin = new Vector2(0f, 1f);
        bhRt.anchorMax = new Vector2(1f, 1f);
        bhRt.pivot = new Vector2(1f, 1f);
        bhRt.offsetMin = new Vector2(8f, -18f);
        bhRt.offsetMax = new Vector2(-6f, -3f);

        hud._bodyTmp = RustyHud.CreateStyledTmp(go.transform, "Body", refTmp,
            10.5f, TextAlignmentOptions.TopLeft,
            new Color(0.95f, 0.95f, 0.93f, 1f), bold: false);
        // Negative line spacing packs the three slot rows into the 74 px panel.
        hud._bodyTmp.lineSpacing = -6f;
        RectTransform bdRt = hud._bodyTmp.rectTransform;
        bdRt.anchorMin = new Vector2(0f, 0f);
        bdRt.anchorMax = new Vector2(1f, 1f);
        bdRt.pivot = new Vector2(0f, 1f);
        // The body fills the space between the footer band (bottom 15 px) and the header band (top
        // 18 px).
        bdRt.offsetMin = new Vector2(8f, 15f);
        bdRt.offsetMax = new Vector2(-6f, -18f);

        hud._footerTmp = RustyHud.CreateStyledTmp(go.transform, "Footer", refTmp,
            9.2f, TextAlignmentOptions.BottomLeft,
            new Color(1f, 0.64f, 0.3f, 1f), bold: true);
        RectTransform fRt = hud._footerTmp.rectTransform;
        fRt.anchorMin = new Vector2(0f, 0f);
        fRt.anchorMax = new Vector2(1f, 0f);
        fRt.pivot = new Vector2(0f, 0f);
        fRt.offsetMin = new Vector2(8f, 3f);
        fRt.offsetMax = new Vector2(-6f, 16f);

        // Setting uiText to the header makes the base class's text flashes hit the header title.
        hud.uiText = hud._headerTmp;
        return hud;
    }

    /// <summary>Force-hide the panel (e.g. on menu-visit) regardless of state.</summary>
    internal void ForceHide()
    {
        _forceHidden = true;
        Hide();
    }

    public override void Update()
    {
        // The base update runs first so spring and slide animations keep advancing on frames that
        // return early with Hide.
        base.Update();
        
        // The panel hides when the plugin is gone, the status HUD is turned off in the config, the
        // add-on's own menu is open, or any game menu page is showing.
        if (Plugin.Instance == null ||
            !Plugin.Instance.ConfigData.ShowStatusHud.Value ||
            RustyMenu.IsOpen ||
            MenuManager.instance && MenuManager.instance.currentMenuPage != null)
        {
            Hide();
            return;
        }

        // The local steamID is the key for the rust state lookup, so an avatar without one is
        // treated like no avatar.
        PlayerAvatar? local = SemiFunc.PlayerAvatarLocal();
        if (!local || string.IsNullOrEmpty(local.steamID) ||
            SemiFunc.MenuLevel() || SemiFunc.RunIsLobbyMenu())
        {
            Hide();
            return;
        }

        RustState st = Plugin.Instance.Network.GetOrCreateState(local.steamID);
        // The panel counts as having content when total rust is at least 0.5, a limb is lost, or
        // the whole-body cleaner is above 0.1.
        bool hasContent = st.TotalRust >= 0.5f || st.DetachedCount > 0 ||
            st.WholeBodyCleaner > 0.1f;
        if (!hasContent)
        {
            // Only when nothing else qualifies does this check per-limb cleaner. The indices 0 to
            // 4 are cast to Part, which assumes the enum's first five values are the limbs.
            for (int i = 0; i < PartInfo.Count; i++)
            {
                if (st.PartCleaner((Part)i) > 0.1f)
                {
                    hasContent = true;
                    break;
                }
            }
        }

        // Rust reached 0%: the panel disappears (no permanent gray "0%" readout).
        if (!hasContent)
        {
            // The change trackers are updated even while hidden, so the first visible frame
            // compares against fresh values and does not replay old changes as a pop.
            _prevDetached = st.DetachedCount;
            _prevTotalRust = st.TotalRust;
            Hide();
            return;
        }
        _forceHidden = false;
        Show();

        // Severity feedback. First observed frame stays quiet (no spurious pop).
        if (_prevDetached >= 0)
        {
            // A newly lost limb takes priority over the cleaning pop because of the else-if.
            if (st.DetachedCount > _prevDetached)
            {
                SemiUISpringShakeY(16f, 10f, 0.35f);
                SemiUISpringScale(0.22f, 5f, 0.25f);
                SemiUITextFlashColor(AccentSevered, 0.28f);
            }
            else if (st.DetachedCount < _prevDetached || (_prevTotalRust - st.TotalRust) >= 12f)
            {
                // Rust cleared or an active cleaner processed a chunk.
                SemiUISpringScale(0.16f, 5f, 0.22f);
                SemiUITextFlashColor(AccentCoat, 0.25f);
            }
        }
        _prevDetached = st.DetachedCount;
        _prevTotalRust = st.TotalRust;

        float maxRust = 0f;
        // Detached limbs are skipped, so the worst value reflects only attached limbs.
        foreach (Part p in PartInfo.All)
        {
            if (!st.Detached(p)) maxRust = Mathf.Max(maxRust, st.Rust(p));
        }

        // Any lost limb turns the panel red no matter the rust. Otherwise a worst limb of 70 gives
        // heavy, 30 gives mild, and 10 gives coat.
        Color accent = st.DetachedCount > 0 ? AccentSevered
            : maxRust >= 65f ? AccentHeavy
            : maxRust >= 20f ? AccentMild
            : AccentCoat;
        _accentBar.color = accent;
        _headerTmp.color = accent;

        // Badge priority: lost limbs with coat, then lost limbs, then coat, then the worst rust
        // percent.
        if (st.DetachedCount > 0 && st.WholeBodyCleaner > 0.1f)
            _badgeTmp.text = $"<color=#FF4433>{st.DetachedCount} OFF</color> <color=#66F2FF>C:{st.WholeBodyCleaner:0}</color>";
        else if (st.DetachedCount > 0)
            _badgeTmp.text = $"<color=#FF4433>{st.DetachedCount} SEVERED</color>";
        else if (st.WholeBodyCleaner > 0.1f)
            _badgeTmp.text = $"<color=#66F2FF>COAT {st.WholeBodyCleaner:0}</color>";
        else
            _badgeTmp.text = $"<color=#FFB84D>{maxRust:0}% MAX</color>";

        _sb.Clear();
        // Two slot-pair rows: LA+RA top, LL+RL mid, HD bottom (footer keeps
        // the single-line status). Slot code is a muted column tag; readout
        // color follows severity (rust-to-orange). Detached override = red OFF.
        AppendSlot(_sb, st, Part.LeftArm, "LA");
        // TextMeshPro's pos tag starts the right column at 52% of the body width, which keeps the
        // two limbs in a row aligned whatever the left readout's length.
        _sb.Append("<pos=52%>");
        AppendSlot(_sb, st, Part.RightArm, "RA");
        _sb.AppendLine();
        AppendSlot(_sb, st, Part.LeftLeg, "LL");
        _sb.Append("<pos=52%>");
        AppendSlot(_sb, st, Part.RightLeg, "RL");
        _sb.AppendLine();
        AppendSlot(_sb, st, Part.Head, "HD");
        _bodyTmp.text = _sb.ToString();

        // Mechanic penalty summary, colored by severity.
        RustNetworkManager net = Plugin.Instance.Network;
        // Multipliers are turned into reduction percents. A multiplier of 0.85 gives 15, shown as
        // "SPD -15%".
        float speedReduction = (1f - RustMechanics.LegSpeedMultiplier(st, net.LegPenalty)) * 100f;
        float grabReduction = (1f - RustMechanics.ArmGrabMultiplier(st, net.ArmPenalty)) * 100f;
        _sb.Clear();
        // A leg state (rolling or hopping) replaces the speed figure. Reductions under 2% are left
        // out so small rust does not clutter the footer.
        if (st.MustRollWithoutLegs)
            _sb.Append("<color=#FF4433>0 LEGS · ROLL</color>  ");
        else if (st.CanHopOnOneLeg)
            _sb.Append("<color=#FF8833>1 LEG · HOP</color>  ");
        else if (speedReduction >= 2f)
            _sb.Append($"SPD -{speedReduction:0}%  ");
        // A lost right arm means NO GRAB and a lost left arm means NO LIGHT, and each replaces its
        // grab readout.
        if (st.Detached(Part.RightArm))
            _sb.Append("<color=#FF4433>NO GRAB</color>  ");
        else if (grabReduction >= 2f)
            _sb.Append($"GRAB -{grabReduction:0}%  ");
        if (st.Detached(Part.LeftArm))
            _sb.Append("<color=#FF8833>NO LIGHT</color>");
        // TrimEnd strips the two-space separators left after the last item. When no item applies,
        // the footer is empty.
        _footerTmp.text = _sb.ToString().TrimEnd();

        if (_forceHidden) Hide();
    }

    /// <summary>
    /// Appends a muted limb code, then either a red OFF or the rounded rust value, plus any active
    /// cleaner as a cyan "+n".
    /// </summary>
    private static void AppendSlot(System.Text.StringBuilder sb, RustState st, Part part, string code)
    {
        sb.Append("<color=#9AA6B2>").Append(code).Append("</color> ");
        if (st.Detached(part))
        {
            sb.Append("<b><color=#FF4433>OFF</color></b>");
            return;
        }

        float rust = st.Rust(part);
        // These slot colour thresholds (25 and 65) differ from the accent's mild cutoff of 20. A
        // limb at 22 therefore shows green while the accent turns amber.
        string color = rust >= 65f ? "#FF6A22" : rust >= 25f ? "#FFCC44" : "#7CF09A";
        sb.Append($"<b><color={color}>{rust:0}</color></b>");

        float cleaner = st.PartCleaner(part);
        // A limb at rust 30 with cleaner 12 renders as a yellow "30" followed by "+12".
        if (cleaner > 0.1f) sb.Append($"<color=#66F2FF>+{cleaner:0}</color>");
    }
}

/// <summary>
/// Single-line status HUD for host-radio feedback ("RustyBots: Released +18
/// rust", "MISSING, need 50 money"), anchored at the bottom center. Presented
/// semi-UI flair (spring pop/shake) with tone colors by event class.
/// </summary>
internal sealed class RustyPromptHud : SemiUI
{
    private Image _bgImage = null!;
    private Image _topRule = null!;
    private TextMeshProUGUI _textTmp = null!;
    /// <summary>
    /// Together with the last tone, this lets SetPrompt restyle and pop only when the message
    /// actually changes.
    /// </summary>
    private string _lastText = "";
    private RustyHud.PromptTone _lastTone;

    internal static RustyPromptHud Create(RectTransform canvasRect, TextMeshProUGUI refTmp)
    {
        GameObject go = new GameObject("RustyBots_PromptHUD", typeof(RectTransform));
        go.transform.SetParent(canvasRect, false);

        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0f);
        rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        // A 440×22 strip sits 58 px above the bottom centre. Its hide offset of -40 slides it down
        // and out of view.
        rt.sizeDelta = new Vector2(440f, 22f);
        rt.anchoredPosition = new Vector2(0f, 58f);

        var hud = go.AddComponent<RustyPromptHud>();
        hud.animateTheEntireObject = true;
        hud.hidePosition = new Vector2(0f, -40f);
        hud.doNotDisable = new System.Collections.Generic.List<GameObject>();

        // Dim backdrop.
        GameObject bg = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
        bg.transform.SetParent(go.transform, false);
        RectTransform bgRt = bg.GetComponent<RectTransform>();
        bgRt.anchorMin = Vector2.zero;
        bgRt.anchorMax = Vector2.one;
        bgRt.offsetMin = Vector2.zero;
        bgRt.offsetMax = Vector2.zero;
        hud._bgImage = bg.GetComponent<Image>();
        hud._bgImage.color = new Color(0.02f, 0.03f, 0.04f, 0.72f);
        hud._bgImage.raycastTarget = false;

        // 1.5px amber top rule.
        GameObject topRule = new GameObject("TopRule", typeof(RectTransform), typeof(Image));
        topRule.transform.SetParent(go.transform, false);
        RectTransform tr = topRule.GetComponent<RectTransform>();
        tr.anchorMin = new Vector2(0f, 1f);
        tr.anchorMax = new Vector2(1f, 1f);
        tr.pivot = new Vector2(0.5f, 1f);
        tr.sizeDelta = new Vector2(0f, 1.5f);
        tr.anchoredPosition = Vector2.zero;
        hud._topRule = topRule.GetComponent<Image>();
        hud._topRule.color = new Color(1f, 0.78f, 0.28f, 0.95f);
        hud._topRule.raycastTarget = false;

        hud._textTmp = RustyHud.CreateStyledTmp(go.transform, "PromptText", refTmp,
            11.5f, TextAlignmentOptions.Center,
            new Color(1f, 0.9f, 0.56f, 1f), bold: true);
        RectTransform tRt = hud._textTmp.rectTransform;
        tRt.anchorMin = Vector2.zero;
        tRt.anchorMax = Vector2.one;
        tRt.offsetMin = new Vector2(10f, 2f);
        tRt.offsetMax = new Vector2(-10f, -2f);
        // Auto sizing between 8.5 and 12 shrinks long messages to fit the 420 px left after the 10
        // px side margins.
        hud._textTmp.enableAutoSizing = true;
        hud._textTmp.fontSizeMin = 8.5f;
        hud._textTmp.fontSizeMax = 12f;

        hud.uiText = hud._textTmp;
        return hud;
    }

    /// <summary>Hide immediately and forget the last shown text.</summary>
    internal void ForceHide()
    {
        // Clearing the remembered text makes the next prompt count as new, so it pops even if it
        // is identical to the last one.
        _lastText = "";
        Hide();
    }

    /// <summary>Show a status line; empty text hides. Changes get a presented pop.</summary>
    internal void SetPrompt(string text, RustyHud.PromptTone tone)
    {
        if (string.IsNullOrEmpty(text))
        {
            _lastText = "";
            Hide();
            return;
        }
        // Show runs on every call, so a caller that resends the same prompt each frame keeps the
        // strip visible without re-triggering animations.
        Show();
        if (text != _lastText || tone != _lastTone)
        {
            _lastText = text;
            _lastTone = tone;
            _textTmp.text = text;
            ApplyTone(tone);
            // New text pops in.
            SemiUISpringShakeY(6f, 6f, 0.24f);
            SemiUISpringScale(0.08f, 4f, 0.18f);
        }
    }

    private void ApplyTone(RustyHud.PromptTone tone)
    {
        // Any tone not listed falls back to a pale cream.
        Color c = tone switch
        {
            RustyHud.PromptTone.Station => new Color(1f, 0.84f, 0.34f, 1f),
            RustyHud.PromptTone.Sandpaper => new Color(1f, 0.62f, 0.24f, 1f),
            RustyHud.PromptTone.Positive => new Color(0.42f, 0.98f, 0.84f, 1f),
            RustyHud.PromptTone.Danger => new Color(1f, 0.34f, 0.28f, 1f),
            _ => new Color(0.95f, 0.92f, 0.8f, 1f),
        };
        // The text and the top rule share the tone colour.
        _textTmp.color = c;
        _topRule.color = c;
        // The glow is tinted only when the font material exists and its shader has a glow colour
        // property, at reduced alpha so it stays softer than the text.
        if (_textTmp.fontMaterial &&
            _textTmp.fontMaterial.HasProperty(ShaderUtilities.ID_GlowColor))
        {
            _textTmp.fontMaterial.SetColor(
                ShaderUtilities.ID_GlowColor, new Color(c.r, c.g, c.b, 0.55f));
        }
    }

    public override void Update()
    {
        // Radio toasts scoot instead of stacking: down in the shop, up when
        // the inventory has occupied spots.
        if (SemiFunc.RunIsShop()) SemiUIScoot(new Vector2(0f, -6f), 0.2f);
        else if (Inventory.instance && Inventory.instance.InventorySpotsOccupied() > 0)
            SemiUIScoot(new Vector2(0f, 16f), 0.2f);
        else SemiUIScoot(Vector2.zero, 0.2f);

        base.Update();
    }
}
