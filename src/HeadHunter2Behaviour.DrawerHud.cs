/*
 * Runs the in-game head editor HUD: a uGUI overlay canvas with a small toggle chip and a tray,
 * whose contents are rebuilt for the chosen layout. Each clickable rect is stored with its action
 * in _hudClicks instead of being wired through uGUI events. Current option choices are held as
 * indices (_ix*) and compared against baseline indices (_bx*). DirtyCount and DrawerMarkDirty turn
 * those comparisons into _phase 0 (no changes) or 1 (changes pending), and _phase 2 is treated as
 * busy, which disables most clicks. After an apply request, DrawerPollRegen watches the heads and
 * hh2_requests folders for a regenerated .skin or an .err file and reloads the head when the new
 * files arrive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace HeadHunter2;

public partial class HeadHunter2Behaviour : MonoBehaviour
{
    /// <summary>
    /// Called every frame from Update while the drawer is enabled. It only acts while a
    /// regeneration is awaited (_drawerWaitUid &gt; 0), and it touches the disk only on every 30th
    /// tick.
    /// </summary>
    private void DrawerPollRegen()
    {
        try
        {
            // A value of zero or less means nothing is pending; every exit path below that
            // resolves the wait sets it back to -1.
            if (_drawerWaitUid <= 0) return;
            // _tick rises by one per Update, so the file checks run on ticks 30, 60, 90 and so on,
            // keeping disk access off most frames.
            if ((_tick % 30) != 0) return;
            long uid = _drawerWaitUid;
            // Both files are named after the uid; for example, uid 12345 is checked as
            // heads/12345.skin and hh2_requests/12345.err.
            string skin = Path.Combine(BepInEx.Paths.GameRootPath, "heads", uid + ".skin");
            string err = Path.Combine(BepInEx.Paths.GameRootPath, "hh2_requests", uid + ".err");

            // A .err file means the watcher refused this request.
            if (File.Exists(err))
            {
                Plugin.Log.LogWarning($"[hh2/drawer] uid={uid}: regen FAILED — see watcher log / {err}");
                // A failure ends the wait and moves to phase 4 without reloading anything, so the
                // old head stays in place.
                _drawerWaitUid = -1L; _phase = 4; _hudDirty = true; return;
            }

            // The skin is not written yet, so the check is repeated 30 ticks later.
            if (!File.Exists(skin)) return;
            // Equal timestamps also count as stale, so the skin must be strictly newer than
            // _drawerReqStamp to be accepted.
            if (File.GetLastWriteTimeUtc(skin) <= _drawerReqStamp) return; // stale from a prior send
            // The wait is cleared before reloading, so an exception further down ends the wait
            // instead of retrying the same reload every 30 ticks.
            _drawerWaitUid = -1L;
            ReloadHead(uid);
            LoadDrawerOptions(uid);
            _pvKey = null;
            // Phase 3 marks a finished apply, and _appliedAt records when it happened in unscaled
            // time.
            _phase = 3; _appliedAt = Time.unscaledTime; _hudDirty = true;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[hh2/drawer] poll: " + e.GetType().Name + " " + e.Message); }
    }

    /// <summary>Re-register a head whose files were replaced by the watcher's
    /// regeneration, then force a fresh settle scan.</summary>
    private void ReloadHead(long uid)
    {
        try
        {
            // Tear down the old instances first, then free what we tracked for it.
            for (int i = _active.Count - 1; i >= 0; i--)
                if (_active[i].uid == uid) { TeardownHead(_active[i]); _active.RemoveAt(i); }
            // Each mesh is destroyed in its own try block, so a throw on one still lets the other
            // destroys and the Remove run.
            if (_registry.TryGetValue(uid, out var old))
            {
                try { if (old.mesh != null) Destroy(old.mesh); } catch { }
                try { if (old.hairMesh != null) Destroy(old.hairMesh); } catch { }
                try { if (old.skullMesh != null) Destroy(old.skullMesh); } catch { }
                _registry.Remove(uid);
            }
            // Regenerated files follow the uid naming in heads. The hair normal, srm and spec maps
            // prefer the _hair2_ files when present and fall back to the _hair_ names; the detail
            // map is passed as null.
            string dir = Path.Combine(BepInEx.Paths.GameRootPath, "heads");
            string hn2 = Path.Combine(dir, uid + "_hair2_nrm.png");
            string hs2 = Path.Combine(dir, uid + "_hair2_srm.png");
            string hsp2 = Path.Combine(dir, uid + "_hair2_srm_spec.png");
            // RegisterHead returns early when the .png is missing or the mesh fails to build,
            // which leaves the uid out of _registry after the removal above.
            RegisterHead(uid,
                Path.Combine(dir, uid + ".png"),
                Path.Combine(dir, uid + ".skin"),
                Path.Combine(dir, uid + ".cfg2"),
                Path.Combine(dir, uid + "_hair.skin"),
                Path.Combine(dir, uid + "_hair2.png"),
                File.Exists(hn2) ? hn2 : Path.Combine(dir, uid + "_hair_nrm.png"),
                File.Exists(hs2) ? hs2 : Path.Combine(dir, uid + "_hair_srm.png"),
                File.Exists(hsp2) ? hsp2 : Path.Combine(dir, uid + "_hair_srm_spec.png"),
                null);
            // Two settle scans are armed. Because _nextSettleAt is 0, the first one runs on the
            // next Update that has no full scan due, and that scan re-attaches the reloaded head
            // to its player.
            _settleScansLeft = 2; _nextSettleAt = 0f;
            Plugin.Log.LogInfo($"[hh2/drawer] uid={uid}: reloaded — respawning");
            // A 256-sized portrait is exported only when the PortraitExport config entry exists
            // and is switched on.
            if (Plugin.PortraitExport != null && Plugin.PortraitExport.Value) PortraitExport(uid, 256);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[hh2/drawer] reload: " + e.GetType().Name + " " + e.Message); }
    }

    // ── drawer: edit session ───────────────────────────────────────────
    private void DrawerMarkDirty()
    {
        // Only phases 0, 1, 3 and 4 are recomputed. An edit after an apply or a failure therefore
        // returns to 1 (changes pending) or 0 (back at the baseline), while phase 2 is left
        // untouched.
        int d = DirtyCount();
        if (_phase == 0 || _phase == 1 || _phase == 3 || _phase == 4) _phase = d > 0 ? 1 : 0;
        _hudDirty = true;
    }

    /// <summary>
    /// Counts the option kinds whose current index differs from the baseline index, giving 0 to 6;
    /// for example, changing only the face and the hair colour gives 2.
    /// </summary>
    private int DirtyCount()
    {
        int d = 0;
        if (_ixFace != _bxFace) d++;
        if (_ixHair != _bxHair) d++;
        if (_ixColor != _bxColor) d++;
        if (_ixSkin != _bxSkin) d++;
        if (_ixBeard != _bxBeard) d++;
        if (_ixEye != _bxEye) d++;
        return d;
    }

    /// <summary>One request payload for the head being edited, with no-change defaults
    /// for empty option lists. `refresh` is always true.</summary>
    private string BuildApplyPayload()
    {
        // Each value falls back when its list is empty: ids become -1, skin becomes 10, colour
        // becomes white, and eye and beard become empty strings. For non-empty lists the indices
        // are used directly, so they must lie within range.
        long face = _optFaces.Count > 0 ? _optFaces[_ixFace] : -1L;
        long hair = _optHairs.Count > 0 ? _optHairs[_ixHair] : -1L;
        int skin = _optSkins.Count > 0 ? _optSkins[_ixSkin] : 10;
        Color c = _optColors.Count > 0 ? _optColors[_ixColor] : Color.white;
        string eye = _optEyes.Count > 0 ? _optEyes[_ixEye] : "";
        string beard = _optBeards.Count > 0 ? _optBeards[_ixBeard] : "";
        // Returns the JSON members without enclosing braces. Numbers are formatted in the
        // invariant culture so decimals keep a dot, and colour channels get at most three
        // decimals; for example, 0.25 gives "0.25" and 1/3 gives "0.333". Alpha is fixed at 1.
        return "\"face\": " + face.ToString(CultureInfo.InvariantCulture)
             + ", \"hair_donor\": " + hair.ToString(CultureInfo.InvariantCulture)
             + ", \"skin\": " + skin.ToString(CultureInfo.InvariantCulture)
             + ", \"beard\": \"" + beard + "\", \"eye\": \"" + eye + "\""
             + ", \"hairR\": " + c.r.ToString("0.###", CultureInfo.InvariantCulture)
             + ", \"hairG\": " + c.g.ToString("0.###", CultureInfo.InvariantCulture)
             + ", \"hairB\": " + c.b.ToString("0.###", CultureInfo.InvariantCulture)
             + ", \"hairA\": 1, \"refresh\": true";
    }

    // ────────────────────────────────────────────────────────────────
    //  HUD construction + input (uGUI)
    // ────────────────────────────────────────────────────────────────

    private Image HudImage(Transform parent, Color c)
    {
        // Passing false to SetParent keeps the new object's local layout instead of preserving its
        // world position.
        var go = new GameObject("img"); go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>(); img.color = c; return img;
    }
    private Text HudText(Transform parent, string s, int size, TextAnchor anchor, bool bold, Color c)
    {
        var go = new GameObject("txt"); go.transform.SetParent(parent, false);
        var t = go.AddComponent<Text>();
        t.font = _hudFont; t.fontSize = size; t.color = c; t.alignment = anchor;
        t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        // Overflow on both axes means a label is neither wrapped nor clipped by its rect.
        t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
        t.text = s; return t;
    }
    /// <summary>
    /// Anchor and pivot both sit at the parent's top-left, so x grows rightward and y grows
    /// downward, which is why y is negated. For example, (12, 4) places the element 12 right of and
    /// 4 below that corner.
    /// </summary>
    private static void HudPlace(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
    }
    /// <summary>
    /// The tray rebuild later removes entries by comparing this rect, which is how the chip's entry
    /// survives.
    /// </summary>
    private void HudClick(RectTransform rt, Action act) { _hudClicks.Add((rt, act)); }

    /// <summary>Builds the HUD canvas: a closed chip at the bottom-right and a hidden
    /// tray along the bottom edge.</summary>
    private void DrawerBuildHud()
    {
        // The flag is set before the try block, so it stays true even when the build throws and
        // _hudFailed is set instead.
        _hudBuilt = true;
        try
        {
            // An OS Arial is tried first, and the built-in Arial resource is the fallback.
            _hudFont = Font.CreateDynamicFontFromOSFont("Arial", 14);
            if (_hudFont == null) _hudFont = Resources.GetBuiltinResource<Font>("Arial.ttf");

            _hudRoot = new GameObject("HH2_DrawerHUD");
            // Keeps the HUD across scene loads.
            DontDestroyOnLoad(_hudRoot);
            var canvas = _hudRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A canvas with a higher sorting order draws over overlay canvases with lower ones.
            canvas.sortingOrder = 32762;
            var scaler = _hudRoot.AddComponent<CanvasScaler>();
            // Layout units are scaled against 1920×1080, weighting width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            // ── closed chip ──
            _chipBg = HudImage(_hudRoot.transform, TokHeader);
            _chipRt = _chipBg.rectTransform;
            // The chip is pinned to the bottom-right corner, 16 units in from each edge, at a size
            // of 140×30.
            _chipRt.anchorMin = _chipRt.anchorMax = new Vector2(1f, 0f);
            _chipRt.pivot = new Vector2(1f, 0f); _chipRt.anchoredPosition = new Vector2(-16f, 16f);
            _chipRt.sizeDelta = new Vector2(140f, 30f);
            _chipDot = HudImage(_chipBg.transform, TokAccent);
            HudPlace(_chipDot.rectTransform, 12f, 11f, 8f, 8f);
            _chipLabel = HudText(_chipBg.transform, "HEADS ▲", 12, TextAnchor.MiddleLeft, true, TokText2);
            HudPlace(_chipLabel.rectTransform, 30f, 0f, 100f, 30f);
            // This registration is the one that DrawerRebuildTray keeps when it clears the tray's
            // clicks.
            HudClick(_chipRt, ToggleDrawer);

            // ── open tray ──
            var trayPlate = HudImage(_hudRoot.transform, TokBgWindow);
            var trayPlateRt = trayPlate.rectTransform;
            // The tray stretches across the canvas bottom at height TrayH. A sizeDelta x of -48
            // makes it 48 narrower than the canvas, 24 per side, so at the 1920 reference width it
            // is 1872 wide.
            trayPlateRt.anchorMin = new Vector2(0f, 0f); trayPlateRt.anchorMax = new Vector2(1f, 0f);
            trayPlateRt.pivot = new Vector2(0.5f, 0f); trayPlateRt.anchoredPosition = new Vector2(0f, TrayY);
            trayPlateRt.sizeDelta = new Vector2(-48f, TrayH);
            _hudTray = trayPlate.gameObject;
            _trayRt = trayPlateRt;
            // The tray starts hidden, showing only the chip.
            _hudTray.SetActive(false);
            Plugin.Log.LogInfo("[hh2/drawer] uGUI HUD built (canvas sortingOrder 32762)");
        }
        catch (Exception e)
        {
            _hudFailed = true;
            Plugin.Log.LogWarning("[hh2/drawer] HUD build failed: " + e.GetType().Name + " " + e.Message);
        }
    }

    /// <summary>Tears down the tray content (not the chip) and rebuilds it for the
    /// current layout.</summary>
    private void DrawerRebuildTray()
    {
        try
        {
            var t = _hudTray.transform;
            // Unity's Destroy takes effect at the end of the frame, so the childCount logged below
            // still includes these old children.
            for (int i = t.childCount - 1; i >= 0; i--) Destroy(t.GetChild(i).gameObject);
            // Without this, clicks for destroyed cells would stay registered next to the new ones.
            _hudClicks.RemoveAll(c => c.Item1 != _chipRt); // drop the tray's, keep the chip's
            float W = 0f;
            // The width can be unreadable or still too small before layout. Anything under 100
            // falls back to 1872, which is the 1920 reference width minus the 48 inset.
            try { W = _hudTray.GetComponent<RectTransform>().rect.width; } catch { }
            if (W < 100f) W = 1872f;
            // In phase 2 the builders skip most click registrations, so options cannot change
            // while a request is pending.
            bool busy = _phase == 2;
            string layout = DrawerLayoutName();
            // Any name other than rail, card or full uses the tray layout.
            if (layout == "rail") BuildRail(t, busy);
            else if (layout == "card") BuildCard(t, busy);
            else if (layout == "full") BuildFull(t, busy);
            else BuildTrayBody(t, W, busy);
            Plugin.Log.LogInfo($"[hh2/drawer] tray rebuilt ({layout}): {t.childCount} children, uid={_drawerUid}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[hh2/drawer] tray rebuild FAILED: " + e.GetType().Name + " " + e.Message);
        }
    }

    // ── TRAY layout: a horizontal action bar ──
    private void BuildTrayBody(Transform pt, float W, bool busy)
    {
        // Identity strip: target label, match navigation and layout picker.
        var stripBg = HudImage(pt, TokPanel);
        // The strip is a TrayH×TrayH square at the tray's left edge, and the preview, caption and
        // picker are placed inside it.
        HudPlace(stripBg.rectTransform, 0f, 0f, TrayH, TrayH);
        var targets = DrawerTargets();
        bool none = targets.Count == 0;
        // With no targets, the label reads "LOCKED ON PROFILE" if a uid is set and otherwise
        // prompts to open a profile. With targets, it shows a 1-based position; for example, index
        // 0 of 3 gives "MATCH [1/3]".
        string who = none ? (_drawerUid > 0 ? "LOCKED ON PROFILE" : "OPEN A NEWGEN'S PROFILE")
            : $"MATCH [{_drawerTargetIx + 1}/{targets.Count}]";
        _targetLabel = HudText(stripBg.transform, who, 11, TextAnchor.MiddleLeft, false, none ? TokPurple : TokText2);
        HudPlace(_targetLabel.rectTransform, 12f, 4f, 200f, 22f);
        HudPlace(HudText(stripBg.transform, _drawerUid > 0 ? "uid " + _drawerUid : "", 10, TextAnchor.MiddleRight, false, TokFaint).rectTransform, 170f, 4f, 120f, 22f);
        // The arrows only step _drawerTargetIx and leave it to DrawerRetarget to act on the new
        // index.
        if (!none && !busy)
        {
            var prev = HudImage(stripBg.transform, TokInertBtn);
            HudPlace(prev.rectTransform, 12f, 30f, 26f, 22f); HudText(prev.transform, "<", 12, TextAnchor.MiddleCenter, true, TokText2);
            HudClick(prev.rectTransform, () => { _drawerTargetIx--; DrawerRetarget(); });
            var next = HudImage(stripBg.transform, TokInertBtn);
            HudPlace(next.rectTransform, 44f, 30f, 26f, 22f); HudText(next.transform, ">", 12, TextAnchor.MiddleCenter, true, TokText2);
            HudClick(next.rectTransform, () => { _drawerTargetIx++; DrawerRetarget(); });
        }
        // The picker moves left to x = 12 when the arrows are absent; otherwise it starts at 80,
        // just past the 26-wide buttons at 12 and 44.
        BuildLayoutPicker(stripBg.transform, none ? 12f : 80f, 30f, 52f, 22f, 9, true);
        // A read-only head gets only this notice, with no preview, tabs, grid, ramps or commit
        // panel.
        if (_drawerReadOnly)
        {
            HudPlace(HudText(pt, "FACEPACK HEAD — NOT EDITABLE", 11, TextAnchor.MiddleLeft, false, TokMuted).rectTransform, 12f, 60f, 400f, 22f);
            return;
        }

        // Preview: a dark well holding the head's render texture.
        var well = HudImage(stripBg.transform, Hex("#120F1C"));
        HudPlace(well.rectTransform, 8f, 56f, 284f, 212f);
        var pgo = new GameObject("pv"); pgo.transform.SetParent(well.transform, false);
        _pvImage = pgo.AddComponent<RawImage>();
        HudPlace(_pvImage.rectTransform, 0f, 0f, 284f, 212f);
        // The preview texture size is kept in step with the 284×212 well.
        PreviewEnsureSize(284, 212);
        _capLabel = HudText(stripBg.transform, "", 10, TextAnchor.MiddleLeft, false, TokText2);
        HudPlace(_capLabel.rectTransform, 12f, 272f, 280f, 20f);

        // The grid starts right of the strip and leaves 240 units on the right for the commit
        // panel; for example, W = 1872 gives gridW = 1632 - TrayH, split into four equal tabs.
        float gridX = TrayH;
        float gridW = W - TrayH - 240f;
        var tabNames = new[] { "FACES", "HAIR", "BEARD", "EYES" };
        var tabCounts = new[] { _optFaces.Count, _optHairs.Count, _optBeards.Count, _optEyes.Count };
        float tabW = gridW / 4f;
        for (int i = 0; i < 4; i++)
        {
            // A per-iteration copy is needed so each tab's click captures its own index.
            int slot = i;
            bool on = slot == _activeTab;
            var tb = HudImage(pt, on ? TokTabActive : TokPanel);
            HudPlace(tb.rectTransform, gridX + i * tabW, 0f, tabW - 2f, 34f);
            // Counts use two digits, for example "FACES  07".
            HudPlace(HudText(tb.transform, tabNames[i] + $"  {tabCounts[i]:00}", 11, TextAnchor.MiddleLeft, on, on ? TokText : TokMuted).rectTransform,
                     12f, 0f, tabW - 20f, 34f);
            if (on) HudPlace(HudImage(tb.transform, TokAccent).rectTransform, 0f, 32f, tabW - 2f, 2f);
            // Switching tabs only changes which list is shown and marks the HUD for a refresh; no
            // option changes.
            if (!busy) HudClick(tb.rectTransform, () => { _activeTab = slot; _hudDirty = true; });
        }

        BuildGrid(pt, gridX, 40f, gridW, 208f, busy);
        BuildHairRamp(pt, gridX + 12f, 254f, busy);
        BuildSkinRamp(pt, gridX + 300f, 254f, busy);
        BuildCommit(pt, W - 240f, 0f, 240f, TrayH);
    }

    /// <summary>The option grid for the active tab: thumbnails for faces, "NN NAME"
    /// captions, an accent edge on the selected cell and ▲▼ row paging.</summary>
    private void BuildGrid(Transform pt, float gx, float gy, float gw, float gh, bool busy)
    {
        // Cells sit on a 96-unit horizontal pitch (88 cell plus 8 gap), with 60 units reserved for
        // the paging buttons and a minimum of 2 columns; for example, gw = 1000 gives 948/96 = 9.
        // Rows use a 92 pitch, so gh = 208 gives 216/92 = 2 visible rows.
        int cols = Mathf.Max(2, (int)((gw - 60f + 8f) / 96f));
        int rowsVis = Mathf.Max(1, (int)((gh + 8f) / 92f));
        int count;
        Func<int, string> cap;
        List<long> ids = null;
        // Only the face and hair tabs set ids. Captions fall back to "" past the end of the
        // caption lists, and an empty beard or eye entry reads "(none)" or "(default)".
        switch (_activeTab)
        {
            case 0: count = _optFaces.Count; ids = _optFaces; cap = i => i < _capFaces.Count ? _capFaces[i] : ""; break;
            case 1: count = _optHairs.Count; ids = _optHairs; cap = i => i < _capHairs.Count ? _capHairs[i] : ""; break;
            case 2: count = _optBeards.Count; cap = i => _optBeards[i] == "" ? "(none)" : _optBeards[i]; break;
            default: count = _optEyes.Count; cap = i => _optEyes[i] == "" ? "(default)" : _optEyes[i]; break;
        }
        // This is a ceiling division; for example, 20 options over 9 columns gives 3 rows and a
        // maxRow of 1.
        int rowsTotal = (count + cols - 1) / cols;
        int maxRow = Mathf.Max(0, rowsTotal - rowsVis);
        // The stored row is clamped on every build, because the ▲▼ clicks only increment or
        // decrement it. A row pushed past either end, or left too high after a list shrinks, is
        // corrected here.
        _tabRow[_activeTab] = Mathf.Clamp(_tabRow[_activeTab], 0, maxRow);
        int r0 = _tabRow[_activeTab];

        // Only the visible window is built, covering indices r0·cols up to (r0 + rowsVis)·cols;
        // for example, r0 = 1, cols = 9 and 2 rows give indices 9 through 26.
        for (int i = r0 * cols; i < count && i < (r0 + rowsVis) * cols; i++)
        {
            int ii = i;
            // rr is relative to the first visible row, so the window always draws from the top of
            // the grid.
            int rr = i / cols - r0, cc = i % cols;
            bool sel = i == CurrentIx();
            var cell = HudImage(pt, TokPanel);
            HudPlace(cell.rectTransform, gx + cc * 96f, gy + rr * 92f, 88f, 84f);
            // Only faces get thumbnails, and a face without a texture gets just its caption.
            if (_activeTab == 0 && ids != null)
            {
                var thumb = DrawerFaceTex(ids[i]);
                if (thumb != null)
                {
                    var tgo = new GameObject("thumb");
                    tgo.transform.SetParent(cell.transform, false);
                    var tr = tgo.AddComponent<RawImage>();
                    tr.texture = thumb;
                    tr.uvRect = FaceCropUv;
                    HudPlace(tr.rectTransform, 1f, 1f, 86f, 64f);
                }
            }
            // Captions are 1-based with two digits, for example "03 name".
            var lbl = HudText(cell.transform, $"{ii + 1:00} {cap(ii)}", 9, TextAnchor.MiddleLeft, false, TokText2);
            HudPlace(lbl.rectTransform, 4f, 66f, 80f, 16f);
            var edge = HudImage(cell.transform, sel ? TokAccent : TokCellBorder);
            HudPlace(edge.rectTransform, 0f, 82f, 88f, 2f);
            // A cell click changes the active tab's current index and recomputes the phase.
            if (!busy) HudClick(cell.rectTransform, () => { SetCurrentIx(ii); DrawerMarkDirty(); });
        }
        // The arrows appear only when rows are hidden. At either end an arrow is dimmed but still
        // clickable, and the clamp on the next build undoes any overshoot.
        if (maxRow > 0)
        {
            var up = HudImage(pt, TokInertBtn);
            HudPlace(up.rectTransform, gx + gw - 40f, gy, 32f, 30f);
            HudText(up.transform, "▲", 12, TextAnchor.MiddleCenter, false, r0 > 0 ? TokText2 : TokFaint);
            if (!busy) HudClick(up.rectTransform, () => { _tabRow[_activeTab]--; _hudDirty = true; });
            var dn = HudImage(pt, TokInertBtn);
            HudPlace(dn.rectTransform, gx + gw - 40f, gy + 36f, 32f, 30f);
            HudText(dn.transform, "▼", 12, TextAnchor.MiddleCenter, false, r0 < maxRow ? TokText2 : TokFaint);
            if (!busy) HudClick(dn.rectTransform, () => { _tabRow[_activeTab]++; _hudDirty = true; });
        }
    }

    /// <summary>Colour ramps: up to 6 hair colours and the skin steps, with an accent
    /// mark under the current choice.</summary>
    private void BuildHairRamp(Transform pt, float x, float y, bool busy)
    {
        HudPlace(HudText(pt, "HAIR", 10, TextAnchor.MiddleLeft, false, TokMuted).rectTransform, x, y, 40f, 24f);
        // Only the first 6 colours get swatches, so an _ixColor of 6 or more shows no accent mark.
        for (int i = 0; i < _optColors.Count && i < 6; i++)
        {
            int ii = i;
            var sw = HudImage(pt, _optColors[i]);
            HudPlace(sw.rectTransform, x + 44f + i * 36f, y + 2f, 30f, 20f);
            if (i == _ixColor) HudPlace(HudImage(sw.transform, TokAccent).rectTransform, 0f, 18f, 30f, 2f);
            if (!busy) HudClick(sw.rectTransform, () => { _ixColor = ii; DrawerMarkDirty(); });
        }
    }

    /// <summary>
    /// Draws one swatch per skin option with no count cap; options past the end of SkinRampHex
    /// reuse its last colour.
    /// </summary>
    private void BuildSkinRamp(Transform pt, float x, float y, bool busy)
    {
        HudPlace(HudText(pt, "SKIN", 10, TextAnchor.MiddleLeft, false, TokMuted).rectTransform, x, y, 40f, 24f);
        for (int i = 0; i < _optSkins.Count; i++)
        {
            int ii = i;
            var sw = HudImage(pt, Hex(SkinRampHex[Mathf.Min(i, SkinRampHex.Length - 1)]));
            HudPlace(sw.rectTransform, x + 44f + i * 34f, y + 2f, 32f, 20f);
            if (i == _ixSkin) HudPlace(HudImage(sw.transform, TokAccent).rectTransform, 0f, 18f, 32f, 2f);
            if (!busy) HudClick(sw.rectTransform, () => { _ixSkin = ii; DrawerMarkDirty(); });
        }
    }

    // ── LAYOUT picker ──

    /// <summary>The layout picker: one segment per layout; clicking an inactive one
    /// switches to it.</summary>
    private void BuildLayoutPicker(Transform pt, float x, float y, float segW, float segH, int font, bool underline)
    {
        string cur = DrawerLayoutName();
        string[] order = { "tray", "rail", "card", "full" };
        for (int i = 0; i < order.Length; i++)
        {
            string nm = order[i];
            bool on = nm == cur;
            var seg = HudImage(pt, on ? TokTabActive : TokPanel);
            HudPlace(seg.rectTransform, x + i * (segW + 2f), y, segW, segH);
            HudPlace(HudText(seg.transform, nm.ToUpperInvariant(), font, TextAnchor.MiddleCenter, on, on ? TokText : TokMuted).rectTransform,
                     0f, 0f, segW, segH);
            if (underline && on)
                HudPlace(HudImage(seg.transform, TokAccent).rectTransform, 0f, segH - 2f, segW, 2f);
            // The active segment registers no click. nm is declared inside the loop, so each
            // closure gets its own layout name.
            if (!on) HudClick(seg.rectTransform, () => { DrawerSetLayout(nm); });
        }
    }

    /// <summary>
    /// Builds the commit panel and keeps its dot, labels and buttons in fields so other code can
    /// restyle them; the status texts start empty. Reset sits at h-96 and Apply at h-54, leaving a
    /// 16-unit bottom margin, and both clicks are registered even when busy.
    /// </summary>
    private void BuildCommit(Transform pt, float x, float y, float w, float h)
    {
        _commitBg = HudImage(pt, TokPanel);
        HudPlace(_commitBg.rectTransform, x, y, w, h);
        _statusDot = HudImage(_commitBg.transform, TokMuted);
        HudPlace(_statusDot.rectTransform, 16f, 20f, 8f, 8f);
        _statusLabel = HudText(_commitBg.transform, "", 11, TextAnchor.MiddleLeft, false, TokMuted);
        HudPlace(_statusLabel.rectTransform, 34f, 12f, w - 44f, 22f);
        _statusSub = HudText(_commitBg.transform, "", 10, TextAnchor.MiddleLeft, false, TokFaint);
        HudPlace(_statusSub.rectTransform, 34f, 36f, w - 44f, 18f);

        // Reset / Apply pair.
        _resetBg = HudImage(_commitBg.transform, TokInertBtn);
        _resetRt = _resetBg.rectTransform;
        HudPlace(_resetRt, 16f, h - 96f, w - 32f, 34f);
        _resetLabel = HudText(_resetBg.transform, "Reset", 12, TextAnchor.MiddleCenter, true, TokText2);
        HudClick(_resetRt, DrawerReset);
        _applyBg = HudImage(_commitBg.transform, TokInertBtn);
        _applyRt = _applyBg.rectTransform;
        HudPlace(_applyRt, 16f, h - 54f, w - 32f, 38f);
        _applyLabel = HudText(_applyBg.transform, "Apply", 12, TextAnchor.MiddleCenter, true, TokFaint);
        HudClick(_applyRt, DrawerApply);
    }

}
