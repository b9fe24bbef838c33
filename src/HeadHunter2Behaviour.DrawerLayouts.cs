/*
 * Builds and runs an in-game drawer HUD for choosing a player's face, hair, beard, eyes, hair
 * colour and skin, with a live preview and an apply step. DrawerRender runs each frame. It shows
 * or hides the HUD, re-anchors the tray when the layout setting changes, and rebuilds the tray
 * whenever _hudDirty is set. It also feeds the selected options to the preview and colours the
 * status area from _phase. The rail, card and full builders create widgets and register click
 * regions, which DrawerHandleClick hit-tests. _phase moves 0 (in sync) → 1 (unapplied) → 2
 * (forging) → 3 (live) or 4 (failed), through DrawerReset, DrawerApply and DrawerRender.
 */
using System;
using System.Collections.Generic;
using FM.Match;
using UnityEngine;
using UnityEngine.UI;

namespace HeadHunter2;

public partial class HeadHunter2Behaviour : MonoBehaviour
{
    private readonly List<Behaviour> _disabledCamBehaviours = new List<Behaviour>();
    /// <summary>
    /// Target player uid for the drawer; only values above zero count as a target, so -1 means
    /// none.
    /// </summary>
    private long _drawerUid = -1L;
    /// <summary>
    /// Option lists for each category; the matching _ix* index selects one entry from each, and
    /// DrawerRender reads them only when the list is non-empty.
    /// </summary>
    private readonly List<long> _optFaces = new List<long>();
    private readonly List<long> _optHairs = new List<long>();
    private readonly List<Color> _optColors = new List<Color>();
    private readonly List<int> _optSkins = new List<int>();
    private readonly List<string> _optBeards = new List<string>();
    private readonly List<string> _optEyes = new List<string>();
    /// <summary>
    /// Caption names shown beside the face and hair counters; these may be shorter than the option
    /// lists, and DrawerRender checks bounds before reading.
    /// </summary>
    private readonly List<string> _capFaces = new List<string>();
    private readonly List<string> _capHairs = new List<string>();
    private readonly int[] _tabRow = new int[4];
    private long _drawerWaitUid = -1L;
    private readonly Dictionary<long, Texture2D> _thumbCache = new Dictionary<long, Texture2D>();
    /// <summary>
    /// Starts as a value DrawerLayoutName never returns, so the first open render always applies
    /// the layout rect.
    /// </summary>
    private string _lastLayout = "";
    /// <summary>
    /// Click regions registered while building the tray; DrawerHandleClick scans them newest first,
    /// so where regions overlap the last registered wins.
    /// </summary>
    private readonly List<(RectTransform, Action)> _hudClicks = new List<(RectTransform, Action)>();
    private readonly List<GameObject> _hudDynamic = new List<GameObject>();
    private readonly Dictionary<long, Head> _registry = new Dictionary<long, Head>();
    private readonly List<Head> _active = new List<Head>();
    private readonly Dictionary<long, SkinnedMeshRenderer> _faceByUid = new Dictionary<long, SkinnedMeshRenderer>();
    private readonly Dictionary<long, PlayerVisuals3D> _pvByUid = new Dictionary<long, PlayerVisuals3D>();
    private readonly HashSet<long> _failLogged = new HashSet<long>();
    private readonly List<long> _trimUids = new List<long>();
    private int _prevEmptyScanVisuals = -1;
    private int _lastScanLogVis = -1;
    private int _lastScanLogMapped = -1;
    private readonly HashSet<long> _missingLogged = new HashSet<long>();
    private readonly Vector3[] _chainPos = new Vector3[4];
    private readonly Quaternion[] _chainRot = new Quaternion[4];
    private float _teardownAt = -1f;
    private readonly HashSet<long> _profRequested = new HashSet<long>();
    private readonly HashSet<long> _profLoggedOnce = new HashSet<long>();
    private readonly Dictionary<long, float> _profRequestedAt = new Dictionary<long, float>();
    private readonly HashSet<long> _profTimeoutLogged = new HashSet<long>();
    private float _profCacheLoadedAt = -1f;
    private float _rosterReadyAt = -1f;

    public HeadHunter2Behaviour(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Reads the settle interval from config with a floor of 0.1s, so 0.05 becomes 0.1. If reading
    /// the setting throws, it falls back to 1s.
    /// </summary>
    static float SettleIntervalSeconds
    {
        get {
            try { return Mathf.Max(0.1f, Plugin.SettleSeconds.Value); }
            catch { return 1f; }
        }
    }

    /// <summary>
    /// Stacks the rail vertically: header at 0, layout picker at 36, preview at 64–304, caption at
    /// 306, tabs at 328 and grid from 364. Ramps and commit are pinned to the bottom.
    /// </summary>
    void BuildRail(Transform pt, bool busy)
    {
        // Uses the live tray height when it looks laid out (over 100), otherwise 900, so the
        // bottom-pinned parts still land inside the rail.
        float trayH = 900f;
        try {
            float rh = _hudTray.GetComponent<RectTransform>().rect.height;
            if (rh > 100f) trayH = rh;
        } catch { }
        var tgts = DrawerTargets();
        bool none = tgts.Count == 0;

        var head = HudImage(pt, TokPanel);
        HudPlace(head.rectTransform, 0f, 0f, 400f, 32f);
        // With no match targets, the label tells whether a profile uid is already locked;
        // otherwise it shows the 1-based position, e.g. index 0 of 3 gives "MATCH [1/3]".
        _targetLabel = HudText(head.transform,
            none ? (_drawerUid > 0 ? "LOCKED ON PROFILE" : "OPEN A NEWGEN'S PROFILE") : $"MATCH [{_drawerTargetIx + 1}/{tgts.Count}]",
            11, TextAnchor.MiddleLeft, false, none ? TokPurple : TokText2);
        HudPlace(_targetLabel.rectTransform, 12f, 0f, 200f, 32f);
        HudPlace(HudText(head.transform, _drawerUid > 0 ? "uid " + _drawerUid : "", 10, TextAnchor.MiddleRight, false, TokFaint).rectTransform, 220f, 0f, 120f, 32f);
        // Stepping buttons only exist when there is more than nothing to step through and no apply
        // is in progress; each click moves the index and lets DrawerRetarget react.
        if (!none && !busy) {
            var prev = HudImage(head.transform, TokInertBtn);
            HudPlace(prev.rectTransform, 344f, 5f, 22f, 22f);
            HudText(prev.transform, "<", 11, TextAnchor.MiddleCenter, true, TokText2);
            HudClick(prev.rectTransform, () => { _drawerTargetIx--; DrawerRetarget(); });
            var next = HudImage(head.transform, TokInertBtn);
            HudPlace(next.rectTransform, 370f, 5f, 22f, 22f);
            HudText(next.transform, ">", 11, TextAnchor.MiddleCenter, true, TokText2);
            HudClick(next.rectTransform, () => { _drawerTargetIx++; DrawerRetarget(); });
        }
        BuildLayoutPicker(pt, 8f, 36f, 94f, 24f, 10, true);
        // Without any target there is nothing to edit, so only the header and layout picker are
        // drawn.
        if (none && _drawerUid <= 0) return;
        // Read-only heads get a notice instead of the preview and editors.
        if (_drawerReadOnly) {
            HudPlace(HudText(pt, "FACEPACK HEAD — NOT EDITABLE", 11, TextAnchor.MiddleLeft, false, TokMuted).rectTransform, 12f, 68f, 380f, 22f);
            return;
        }

        var frame = HudImage(pt, Hex("#120F1C"));
        HudPlace(frame.rectTransform, 8f, 64f, 384f, 240f);
        var pv = new GameObject("pv");
        pv.transform.SetParent(frame.transform, false);
        _pvImage = pv.AddComponent<RawImage>();
        HudPlace(_pvImage.rectTransform, 0f, 0f, 384f, 240f);
        // Keeps the preview render size matched to the on-screen frame.
        PreviewEnsureSize(384, 240);
        _capLabel = HudText(pt, "", 10, TextAnchor.MiddleLeft, false, TokText2);
        HudPlace(_capLabel.rectTransform, 12f, 306f, 380f, 18f);

        string[] names = { "FACES", "HAIR", "BEARD", "EYES" };
        int[] counts = { _optFaces.Count, _optHairs.Count, _optBeards.Count, _optEyes.Count };
        for (int t = 0; t < 4; t++) {
            // Copies the loop variable because a C# for-loop variable is shared across iterations;
            // capturing t directly would make every tab click set 4.
            int tab = t;
            bool on = t == _activeTab;
            var bg = HudImage(pt, on ? TokTabActive : TokPanel);
            HudPlace(bg.rectTransform, t * 100f, 328f, 98f, 30f);
            // Counts are padded to two digits, e.g. 7 faces shows "FACES 07".
            HudPlace(HudText(bg.transform, names[t] + $" {counts[t]:00}", 10, TextAnchor.MiddleCenter, on, on ? TokText : TokMuted).rectTransform, 0f, 0f, 98f, 30f);
            if (on) HudPlace(HudImage(bg.transform, TokAccent).rectTransform, 0f, 28f, 98f, 2f);
            // Switching tab marks the HUD dirty so the next render rebuilds the tray with the new
            // highlight and grid.
            if (!busy) HudClick(bg.rectTransform, () => { _activeTab = tab; _hudDirty = true; });
        }

        // With trayH 900 the grid gets 900−364−68−118 = 350 high, the hair ramp sits at 718, the
        // skin ramp at 750 and the commit block at 782.
        float commitH = 118f, rampsH = 68f;
        BuildGrid(pt, 8f, 364f, 392f, trayH - 364f - rampsH - commitH, busy);
        BuildHairRamp(pt, 12f, trayH - commitH - rampsH + 4f, busy);
        BuildSkinRamp(pt, 12f, trayH - commitH - rampsH + 36f, busy);
        BuildCommit(pt, 0f, trayH - commitH, 400f, commitH);
    }

    /// <summary>
    /// Compact card layout at fixed coordinates: label, picker, a 116×116 preview, caption and
    /// commit block, with no tabs, grid or ramps.
    /// </summary>
    void BuildCard(Transform pt, bool busy)
    {
        var tgts = DrawerTargets();
        bool none = tgts.Count == 0;
        _targetLabel = HudText(pt,
            none ? (_drawerUid > 0 ? "LOCKED ON PROFILE" : "OPEN A NEWGEN'S PROFILE") : $"MATCH [{_drawerTargetIx + 1}/{tgts.Count}]",
            10, TextAnchor.MiddleLeft, false, none ? TokPurple : TokText2);
        HudPlace(_targetLabel.rectTransform, 12f, 6f, 296f, 18f);
        BuildLayoutPicker(pt, 8f, 178f, 74f, 20f, 9, false);
        if (none && _drawerUid <= 0) return;
        if (_drawerReadOnly) {
            HudPlace(HudText(pt, "FACEPACK HEAD — NOT EDITABLE", 10, TextAnchor.MiddleLeft, false, TokMuted).rectTransform, 12f, 34f, 300f, 20f);
            return;
        }
        var frame = HudImage(pt, Hex("#120F1C"));
        HudPlace(frame.rectTransform, 8f, 28f, 116f, 116f);
        var pv = new GameObject("pv");
        pv.transform.SetParent(frame.transform, false);
        _pvImage = pv.AddComponent<RawImage>();
        HudPlace(_pvImage.rectTransform, 0f, 0f, 116f, 116f);
        PreviewEnsureSize(116, 116);
        _capLabel = HudText(pt, "", 9, TextAnchor.MiddleLeft, false, TokText2);
        HudPlace(_capLabel.rectTransform, 8f, 148f, 300f, 16f);
        BuildCommit(pt, 132f, 28f, 180f, 140f);
    }

    /// <summary>
    /// Full-screen layout with the header across the top, preview and commit on the left, and tabs,
    /// grid and ramps on the right.
    /// </summary>
    void BuildFull(Transform pt, bool busy)
    {
        float fullW = 1800f, fullH = 940f;
        // Uses the live tray size only once it is plausibly laid out, otherwise 1800×940.
        try {
            var rc = _hudTray.GetComponent<RectTransform>().rect;
            if (rc.width > 400f) fullW = rc.width;
            if (rc.height > 300f) fullH = rc.height;
        } catch { }
        var tgts = DrawerTargets();
        bool none = tgts.Count == 0;

        var head = HudImage(pt, TokPanel);
        HudPlace(head.rectTransform, 0f, 0f, fullW, 44f);
        _targetLabel = HudText(head.transform,
            none ? (_drawerUid > 0 ? "LOCKED ON PROFILE" : "OPEN A NEWGEN'S PROFILE") : $"MATCH [{_drawerTargetIx + 1}/{tgts.Count}]",
            13, TextAnchor.MiddleLeft, false, none ? TokPurple : TokText2);
        HudPlace(_targetLabel.rectTransform, 16f, 0f, 320f, 44f);
        HudPlace(HudText(head.transform, _drawerUid > 0 ? "uid " + _drawerUid : "", 11, TextAnchor.MiddleLeft, false, TokFaint).rectTransform, 344f, 0f, 160f, 44f);
        if (!none && !busy) {
            var prev = HudImage(head.transform, TokInertBtn);
            HudPlace(prev.rectTransform, 512f, 10f, 26f, 24f);
            HudPlace(HudText(prev.transform, "<", 12, TextAnchor.MiddleCenter, true, TokText2).rectTransform, 0f, 0f, 26f, 24f);
            HudClick(prev.rectTransform, () => { _drawerTargetIx--; DrawerRetarget(); });
            var next = HudImage(head.transform, TokInertBtn);
            HudPlace(next.rectTransform, 544f, 10f, 26f, 24f);
            HudPlace(HudText(next.transform, ">", 12, TextAnchor.MiddleCenter, true, TokText2).rectTransform, 0f, 0f, 26f, 24f);
            HudClick(next.rectTransform, () => { _drawerTargetIx++; DrawerRetarget(); });
        }
        // The picker is right-aligned, starting 352 units from the tray's right edge.
        BuildLayoutPicker(pt, fullW - 336f - 16f, 10f, 82f, 24f, 11, true);
        if (none && _drawerUid <= 0) return;
        if (_drawerReadOnly) {
            HudPlace(HudText(pt, "FACEPACK HEAD — NOT EDITABLE", 12, TextAnchor.MiddleLeft, false, TokMuted).rectTransform, 16f, 60f, 400f, 24f);
            return;
        }

        // The preview takes 36% of the width, kept within 320–720. At 1800×940 that gives pvW 648
        // and pvH 940−248 = 692, with a 200 minimum height.
        float pvW = Mathf.Clamp(fullW * 0.36f, 320f, 720f);
        float pvH = Mathf.Max(200f, fullH - 56f - 26f - 150f - 16f);
        var frame = HudImage(pt, Hex("#120F1C"));
        HudPlace(frame.rectTransform, 0f, 56f, pvW, pvH);
        var pv = new GameObject("pv");
        pv.transform.SetParent(frame.transform, false);
        _pvImage = pv.AddComponent<RawImage>();
        HudPlace(_pvImage.rectTransform, 0f, 0f, pvW, pvH);
        // Casting truncates fractional sizes for the render target.
        PreviewEnsureSize((int)pvW, (int)pvH);
        _capLabel = HudText(pt, "", 12, TextAnchor.MiddleLeft, false, TokText2);
        HudPlace(_capLabel.rectTransform, 8f, 56f + pvH + 4f, pvW - 8f, 26f);
        BuildCommit(pt, 0f, fullH - 150f, pvW, 150f);

        // The right column starts 20 units after the preview and is at least 300 wide; the four
        // tabs split it evenly.
        float left = pvW + 20f;
        float rightW = Mathf.Max(300f, fullW - left);
        string[] names = { "FACES", "HAIR", "BEARD", "EYES" };
        int[] counts = { _optFaces.Count, _optHairs.Count, _optBeards.Count, _optEyes.Count };
        float tabW = rightW / 4f;
        for (int t = 0; t < 4; t++) {
            int tab = t;
            bool on = t == _activeTab;
            var bg = HudImage(pt, on ? TokTabActive : TokPanel);
            HudPlace(bg.rectTransform, left + t * tabW, 56f, tabW - 2f, 36f);
            HudPlace(HudText(bg.transform, names[t] + $"  {counts[t]:00}", 12, TextAnchor.MiddleCenter, on, on ? TokText : TokMuted).rectTransform, 0f, 0f, tabW - 2f, 36f);
            if (on) HudPlace(HudImage(bg.transform, TokAccent).rectTransform, 0f, 34f, tabW - 2f, 2f);
            if (!busy) HudClick(bg.rectTransform, () => { _activeTab = tab; _hudDirty = true; });
        }

        // Both ramps share one row 52 units above the bottom; the grid fills from y 100 down to 8
        // units above that row.
        float rampY = fullH - 52f;
        BuildGrid(pt, left, 100f, rightW, rampY - 100f - 8f, busy);
        BuildHairRamp(pt, left + 12f, rampY, busy);
        BuildSkinRamp(pt, left + 300f, rampY, busy);
    }

    /// <summary>
    /// Any value other than rail, card or full, including a failed config read, resolves to "tray".
    /// </summary>
    string DrawerLayoutName()
    {
        try {
            string name = Plugin.DrawerLayout.Value;
            if (name == "rail" || name == "card" || name == "full") return name;
        } catch { }
        return "tray";
    }

    /// <summary>
    /// Ignores unknown names and no-op changes. A real change only writes config and marks the HUD
    /// dirty; DrawerRender notices the new name via _lastLayout and re-anchors the tray.
    /// </summary>
    void DrawerSetLayout(string name)
    {
        if (name != "tray" && name != "rail" && name != "card" && name != "full") return;
        if (DrawerLayoutName() == name) return;
        try { Plugin.DrawerLayout.Value = name; } catch { }
        _hudDirty = true;
        Plugin.Log.LogInfo("[hh2/drawer] layout -> " + name);
    }

    void ApplyLayoutRect(string layout)
    {
        // Layouts can only be applied once the tray RectTransform exists.
        if (_trayRt == null) return;
        // Rail is pinned to the right edge at full height. It is 400 wide and its height is the
        // parent's minus 120, because sizeDelta on stretched axes is relative.
        if (layout == "rail") {
            _trayRt.anchorMin = new Vector2(1f, 0f);
            _trayRt.anchorMax = new Vector2(1f, 1f);
            _trayRt.pivot = new Vector2(1f, 0.5f);
            _trayRt.anchoredPosition = new Vector2(-16f, 14f);
            _trayRt.sizeDelta = new Vector2(400f, -120f);
            return;
        }
        // Card is anchored to the bottom-right corner at a fixed 320×204.
        if (layout == "card") {
            _trayRt.anchorMin = _trayRt.anchorMax = new Vector2(1f, 0f);
            _trayRt.pivot = new Vector2(1f, 0f);
            _trayRt.anchoredPosition = new Vector2(-16f, TrayY);
            _trayRt.sizeDelta = new Vector2(320f, 204f);
            return;
        }
        // Full stretches on both axes, 64 narrower and 72 shorter than the parent.
        if (layout == "full") {
            _trayRt.anchorMin = new Vector2(0f, 0f);
            _trayRt.anchorMax = new Vector2(1f, 1f);
            _trayRt.pivot = new Vector2(0.5f, 0.5f);
            _trayRt.anchoredPosition = new Vector2(0f, 16f);
            _trayRt.sizeDelta = new Vector2(-64f, -72f);
            return;
        }
        // Default tray stretches along the bottom, 48 narrower than the parent and TrayH tall.
        _trayRt.anchorMin = new Vector2(0f, 0f);
        _trayRt.anchorMax = new Vector2(1f, 0f);
        _trayRt.pivot = new Vector2(0.5f, 0f);
        _trayRt.anchoredPosition = new Vector2(0f, TrayY);
        _trayRt.sizeDelta = new Vector2(-48f, TrayH);
    }

    void DrawerReset()
    {
        // Only unapplied or failed states can be reset. Indices are restored from the _bx* values,
        // and _phase returns to 0.
        if (_phase != 1 && _phase != 4) return;
        _ixFace = _bxFace; _ixHair = _bxHair; _ixColor = _bxColor;
        _ixSkin = _bxSkin; _ixBeard = _bxBeard; _ixEye = _bxEye;
        _phase = 0;
        _hudDirty = true;
    }

    void DrawerApply()
    {
        // Does nothing while a request is in flight or with no target uid.
        if (_phase == 2 || _drawerUid <= 0) return;
        bool retry = _phase == 4;
        if (_phase != 1 && !retry) return;
        // Retry resends the payload that FAILED, verbatim.
        if (!retry || _lastApplyPayload == null) _lastApplyPayload = BuildApplyPayload();
        // Phase 1 always rebuilds the payload from the current selection; a retry with no stored
        // payload builds a fresh one too.
        WriteEditRequest(_drawerUid, _lastApplyPayload);
        // Entering phase 2 makes later calls return early until _phase is changed elsewhere.
        _phase = 2;
        _hudDirty = true;
    }

    /// <summary>
    /// Maps the active tab to its selection index. Any tab value outside 0–2 is treated as eyes,
    /// and colour and skin have no tab here.
    /// </summary>
    int CurrentIx()
    {
        switch (_activeTab) {
            case 0: return _ixFace;
            case 1: return _ixHair;
            case 2: return _ixBeard;
            default: return _ixEye;
        }
    }

    void SetCurrentIx(int i)
    {
        switch (_activeTab) {
            case 0: _ixFace = i; break;
            case 1: _ixHair = i; break;
            case 2: _ixBeard = i; break;
            default: _ixEye = i; break;
        }
    }

    void DrawerRender()
    {
        // Once HUD building has failed, rendering stops for good.
        if (_hudFailed) return;
        // When the drawer setting is off, the HUD is hidden but left built, so turning it back on
        // is cheap.
        if (!Plugin.Drawer.Value) {
            if (_hudRoot != null) _hudRoot.SetActive(false);
            return;
        }
        // The HUD is built lazily on first use.
        if (!_hudBuilt) DrawerBuildHud();
        if (_hudFailed || _hudRoot == null) return;
        if (!_hudRoot.activeSelf) _hudRoot.SetActive(true);
        if (_chipLabel != null) _chipLabel.text = _drawerOpen ? "HEADS ▼" : "HEADS ▲";
        if (_hudTray.activeSelf != _drawerOpen) _hudTray.SetActive(_drawerOpen);
        if (!_drawerOpen) return;

        string lay = DrawerLayoutName();
        // A layout change re-anchors the tray and forces a rebuild within the same frame.
        if (lay != _lastLayout) {
            _lastLayout = lay;
            ApplyLayoutRect(lay);
            _hudDirty = true;
        }
        if (_hudDirty) {
            DrawerRebuildTray();
            _hudDirty = false;
        }

        // While there are no match targets, the UI is polled for an open profile every 120 ticks;
        // options reload only when the uid changes.
        if (DrawerTargets().Count == 0 && _tick % 120 == 0) {
            long uid = FindProfileUidInUi();
            if (uid > 0 && uid != _drawerUid) {
                _drawerUid = uid;
                LoadDrawerOptions(uid);
            }
        }

        // Each index must be valid for its list. Empty lists fall back to no face or hair (-1), no
        // beard, skin 10 and white hair.
        long face = _optFaces.Count > 0 ? _optFaces[_ixFace] : -1L;
        long hair = _optHairs.Count > 0 ? _optHairs[_ixHair] : -1L;
        string beard = _optBeards.Count > 0 ? PreviewSlug(_optBeards[_ixBeard]) : "";
        int skin = _optSkins.Count > 0 ? _optSkins[_ixSkin] : 10;
        Color hairCol = _optColors.Count > 0 ? _optColors[_ixColor] : Color.white;
        // The preview is driven only when a real face uid is selected.
        if (face > 0) {
            PreviewShow(face, hair, beard, skin, hairCol);
            PreviewTick();
            if (_pvImage != null) _pvImage.texture = PreviewTexture();
        }

        if (_capLabel != null) {
            string cap;
            // The face and hair captions append a name only when the caption list has an entry at
            // that index.
            if (_activeTab == 0)
                cap = $"FACE {_ixFace + 1:00}/{_optFaces.Count:00} · {(_ixFace < _capFaces.Count ? _capFaces[_ixFace] : "")}";
            else if (_activeTab == 1)
                cap = $"HAIR {_ixHair + 1:00}/{_optHairs.Count:00} · {(_ixHair < _capHairs.Count ? _capHairs[_ixHair] : "")}";
            else if (_activeTab == 2)
                cap = $"BEARD {_ixBeard + 1:00}/{_optBeards.Count:00}";
            else
                cap = $"EYES {_ixEye + 1:00}/{_optEyes.Count:00}";
            _capLabel.text = cap;
        }

        Color col;
        string status, sub = "";
        bool dirty = false, failed = false;
        switch (_phase) {
            case 1:
                col = TokAmber;
                // Pluralises the count, e.g. 1 gives "1 UNAPPLIED CHANGE" and 3 gives "3 UNAPPLIED
                // CHANGES".
                status = DirtyCount() + " UNAPPLIED CHANGE" + (DirtyCount() == 1 ? "" : "S");
                dirty = true;
                break;
            case 2:
                col = TokAccent;
                status = "FORGING HEAD…";
                sub = "5-10s · background service";
                break;
            case 3:
                col = TokGreen;
                status = "HEAD LIVE ON PITCH";
                break;
            case 4:
                col = TokRed;
                status = "FORGE FAILED";
                failed = true;
                break;
            default:
                col = TokMuted;
                status = "IN SYNC WITH PITCH";
                break;
        }
        if (_statusLabel != null) {
            _statusLabel.text = status;
            _statusLabel.color = col;
        }
        if (_statusSub != null) _statusSub.text = sub;
        if (_statusDot != null) {
            // While forging, the dot pulses once per second, with alpha swinging 0–1 via 0.5 +
            // 0.5·sin; otherwise it is opaque.
            float alpha = _phase == 2 ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f) : 1f;
            _statusDot.color = new Color(col.r, col.g, col.b, alpha);
        }
        bool canReset = _phase == 1 || _phase == 4;
        if (_resetLabel != null) _resetLabel.color = canReset ? TokText2 : Hex("#4D4763");
        if (_applyBg != null) {
            // Apply is red with "Retry" after a failure, accented when there are changes, and
            // inert otherwise.
            _applyBg.color = failed ? TokRed : dirty ? TokAccent : TokInertBtn;
            _applyLabel.text = failed ? "Retry" : _phase == 2 ? "Working" : "Apply";
            _applyLabel.color = dirty || failed ? Hex("#0C0810") : TokFaint;
        }
        // The "live" state is shown for 3.2s after _appliedAt, then drops back to in-sync and
        // rebuilds the tray.
        if (_phase == 3 && Time.unscaledTime - _appliedAt > 3.2f) {
            _phase = 0;
            _hudDirty = true;
        }
    }

    /// <summary>
    /// Returns true when a registered region took the click, so the caller can treat it as
    /// consumed. The scan stops at the first hit, even if its action throws; the exception is
    /// logged.
    /// </summary>
    bool DrawerHandleClick(Vector2 screenPos)
    {
        if (_hudFailed || _hudRoot == null || !_hudRoot.activeSelf) return false;
        for (int i = _hudClicks.Count - 1; i >= 0; i--) {
            var (rt, action) = _hudClicks[i];
            // Skips entries whose RectTransform has been destroyed by a tray rebuild.
            if (rt == null) continue;
            bool hit = false;
            // A null camera is what RectangleContainsScreenPoint expects for screen-space overlay
            // canvases.
            try { hit = RectTransformUtility.RectangleContainsScreenPoint(rt, screenPos, null); } catch { }
            if (!hit) continue;
            try { action?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning("[hh2/drawer] click: " + e.Message); }
            return true;
        }
        return false;
    }
}
