/*
 * Holds static tuning values for hair materials and the hair texture pipeline, and draws an
 * immediate-mode panel that edits them. Draw uses GUI.Label and Event.current, so it must run
 * inside a Unity OnGUI pass; it takes the live heads and a reload callback. Material controls
 * (cutoff, alpha clip, specular, emission, detail scale, cull) are pushed at once into each head's
 * hair and edge materials through Apply. Texture-pipeline switches only change static fields,
 * which matter once the reload callback rebuilds heads. SkipCompressFor combines the global skip
 * switch with a comma-separated uid list from the plugin config, and NoteAtlas records a one-line
 * atlas description shown in the panel.
 */
using System.Collections.Generic;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HeadHunter2;

/// <summary>Live hair-display controls.</summary>
internal static class HairTuner
{
    public static bool SkipCompress = false;  // test: don't compress the atlas at all
    public static bool SkipCoverage = false;  // set true to disable the mip coverage gain
    public static bool Tangents = true;       // feed the hair mesh tangents for the normal map
    public static float CoverageGainCap = 4f; // max coverage gain

    // ---- heads whose atlas is not compressed ---------------------------------
    private static string _uidsRaw = null;
    /// <summary>
    /// Parsed ids are cached here; _uidsRaw is the config text they came from and starts null, so
    /// the first call always parses, even when the config is an empty string.
    /// </summary>
    private static readonly HashSet<long> _uids = new HashSet<long>();

    /// <summary>
    /// Re-parses only when the config text differs from the last parsed text, so calling this on
    /// every lookup is cheap. A missing entry or null value counts as an empty list; entries are
    /// split on commas and trimmed, and blanks or non-integers are dropped, so "123, abc,,456"
    /// yields {123, 456}.
    /// </summary>
    private static void RefreshUids()
    {
        string raw = Plugin.HairNoCompressUids != null ? Plugin.HairNoCompressUids.Value ?? "" : "";
        if (raw == _uidsRaw) return;
        _uidsRaw = raw;
        // Clearing before refilling means ids removed from the config stop being spared.
        _uids.Clear();
        foreach (string p in raw.Split(','))
        {
            string s = p.Trim();
            long v;
            if (s.Length > 0 && long.TryParse(s, out v)) _uids.Add(v);
        }
    }

    /// <summary>Spare this uid's head atlas Compress(). 0 (unknown) is never spared, plus the global test switch.</summary>
    public static bool SkipCompressFor(long uid)
    {
        RefreshUids();
        // A uid of 0 never matches the list, even if "0" is configured, but the global
        // SkipCompress switch still applies to it.
        return SkipCompress || (uid != 0 && _uids.Contains(uid));
    }

    /// The longest run of digits in the path (at most 18 digits kept), or 0 if it is shorter than 5 digits.
    public static long UidFromPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return 0;
        long best = 0, cand = 0;
        int len = 0, bestLen = 0;
        // The loop runs one step past the end with a non-digit sentinel, so a digit run at the
        // very end of the string is still scored.
        for (int i = 0; i <= path.Length; i++)
        {
            char ch = i < path.Length ? path[i] : 'x';
            if (ch >= '0' && ch <= '9')
            {
                // Digits after the 18th in a run are ignored, which keeps cand below
                // long.MaxValue, which has 19 digits.
                if (len < 18) { cand = cand * 10 + (ch - '0'); len++; }
            }
            else
            {
                // Only a strictly longer run replaces best, so the first of several equal-length
                // runs wins.
                if (len > bestLen) { bestLen = len; best = cand; }
                len = 0;
                cand = 0;
            }
        }
        // Example: "heads/abc1234567_v12.png" has runs of 7 and 2 digits and returns 1234567;
        // "face_1234" has a longest run of 4 and returns 0.
        return bestLen >= 5 ? best : 0;
    }

    // ---- diagnostics: whether the atlas is arriving with alpha -------------
    private static string _diag = "";
    private static string _err = "";

    public static void NoteAtlas(Texture2D t)
    {
        if (t == null) { _diag = "atlas: (null)"; return; }
        try
        {
            TextureFormat fmt = t.format;
            // Only these three formats count as lacking alpha; every other format, including any
            // not listed, is reported as having it.
            bool hasAlpha = fmt != TextureFormat.DXT1 && fmt != TextureFormat.RGB24 && fmt != TextureFormat.RGB565;
            _diag = $"atlas {t.width}x{t.height} {fmt} mips {t.mipmapCount}" + (hasAlpha ? "  (has alpha)" : "   << NO ALPHA - cannot clip");
        }
        catch
        {
            // Reached if reading the texture's properties throws, so the panel still shows a line.
            _diag = "atlas: (unreadable)";
        }
    }

    // ---- live material controls ---------------------------------------
    public static float Cutoff = 0.5f;
    public static bool AlphaClip = true;
    public static bool Specular = true;
    public static bool SpecNeedsGloss = true;
    public static float EmisScale = 1f;
    public static bool EdgePass = true;
    public static float EdgeEmisScale = 0f;
    public static bool DetailLayer = true;    // a tiled detail layer (Base_Tex_2)
    public static float DetailScale = 1f;
    public static bool SpecWorkflow = true;   // specular workflow (R = detail) instead of metallic (A only)
    public static int CullMode = 0;           // 0 = off, 1 = front, 2 = back

    /// <summary>
    /// Pushes the current static values into every live head. Specular stays off for a head whose
    /// gloss map is not bound unless SpecNeedsGloss is cleared. Emission is the head's hairEmis
    /// times EmisScale, and the edge material gets that times EdgeEmisScale. With the defaults of 1
    /// and 0, a hairEmis of 0.8 gives 0.8 on the body and 0 on the edge. Null heads are skipped.
    /// </summary>
    private static void Apply(List<HeadHunter2Behaviour.Head> active)
    {
        if (active == null) return;
        for (int i = 0; i < active.Count; i++)
        {
            HeadHunter2Behaviour.Head h = active[i];
            if (h == null) continue;
            bool specOn = Specular && (h.hairGlossBound || !SpecNeedsGloss);
            ApplyTo(h.hairMat, specOn);
            ApplyTo(h.hairEdgeMat, specOn);
            try
            {
                float e = h.hairEmis * EmisScale;
                if (h.hairMat != null) h.hairMat.SetColor("_EmissionColor", new Color(e, e, e));
                float e2 = e * EdgeEmisScale;
                if (h.hairEdgeMat != null) h.hairEdgeMat.SetColor("_EmissionColor", new Color(e2, e2, e2));
            }
            catch { }
            // The edge renderer is shown or hidden with EdgePass.
            try { if (h.hairEdgeR != null) h.hairEdgeR.enabled = EdgePass; } catch { }
        }
    }

    /// <summary>
    /// Each write has its own try, so one failing write does not skip the rest. Alpha test and
    /// specular are each set both as a float and as a keyword; specular uses an _OFF keyword, so
    /// that keyword is enabled when specOn is false. CullMode goes in as a float, with 0 meaning
    /// off, 1 front and 2 back.
    /// </summary>
    private static void ApplyTo(Material m, bool specOn)
    {
        if (m == null) return;
        try { m.SetFloat("_Cutoff", Cutoff); } catch { }
        try { m.SetFloat("_AlphaClip", AlphaClip ? 1f : 0f); } catch { }
        try { if (AlphaClip) m.EnableKeyword("_ALPHATEST_ON"); else m.DisableKeyword("_ALPHATEST_ON"); } catch { }
        try { m.SetFloat("_SpecularHighlights", specOn ? 1f : 0f); if (specOn) m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
              else m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); } catch { }
        try { m.SetFloat("_DetailAlbedoMapScale", DetailScale); } catch { }
        try { m.SetFloat("_Cull", CullMode); } catch { }
    }

    // ---- draggable meters: press, drag, immediate ----
    private static bool _collapsed = false;
    /// <summary>
    /// Each slider has its own drag flag, so a drag that began on one bar keeps updating only that
    /// bar while the mouse is held, even after the cursor leaves it.
    /// </summary>
    private static bool _dragCutoff, _dragGain, _dragEmis, _dragEdgeEmis, _dragDetail;
    private static bool _loggedScreen;

    // The palette lives in EnsureStyles.
    private static Texture2D _bgTex, _barTex, _hiTex, _fillTex, _edgeTex;
    private static GUIStyle _panel, _text, _textOn, _bar, _hi, _fill, _edge;

    /// <summary>
    /// Builds a 1x1 flat-colour texture to use as a GUIStyle background. HideAndDontSave hides it
    /// and keeps Unity from saving it or unloading it as unused. Point filtering and clamping keep
    /// its single colour exact.
    /// </summary>
    private static Texture2D Solid(Color c)
    {
        Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        t.hideFlags = HideFlags.HideAndDontSave;
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        t.SetPixels32(new Il2CppStructArray<Color32>(new Color32[] { c }));
        t.Apply(false, false);
        return t;
    }

    private static void EnsureStyles()
    {
        // Styles are built once. _panel is assigned only after every Solid call, so if one throws,
        // the next call rebuilds them all.
        if (_panel != null) return;
        _bgTex = Solid(new Color(0.03f, 0.03f, 0.04f, 1f));
        _edgeTex = Solid(new Color(0.729f, 1f, 0.161f, 1f));
        _barTex = Solid(new Color(0.20f, 0.20f, 0.23f, 0.98f));
        _hiTex = Solid(new Color(0.18f, 0.30f, 0.14f, 0.98f));
        _fillTex = Solid(new Color(0.33f, 0.50f, 0.19f, 0.95f));
        _panel = new GUIStyle();
        _panel.normal.background = _bgTex;
        _edge = new GUIStyle();
        _edge.normal.background = _edgeTex;
        _bar = new GUIStyle();
        _bar.normal.background = _barTex;
        _hi = new GUIStyle();
        _hi.normal.background = _hiTex;
        _fill = new GUIStyle();
        _fill.normal.background = _fillTex;
        _text = new GUIStyle { fontSize = 18 };
        _text.normal.textColor = new Color(0.86f, 0.90f, 0.86f);
        _textOn = new GUIStyle { fontSize = 18 };
        _textOn.normal.textColor = new Color(0.729f, 1f, 0.161f);
    }

    private static void Fill(Rect r, GUIStyle s) { GUI.Label(r, GUIContent.none, s); }
    private static void Text(Rect r, string s) { GUI.Label(r, s, _text); }

    /// <summary>
    /// Draws a bar-shaped button and reports a click when a MouseUp lands inside it. The event is
    /// not consumed.
    /// </summary>
    private static bool Hit(Rect r, string label, bool on)
    {
        Fill(r, on ? _hi : _bar);
        GUI.Label(new Rect(r.x + 4, r.y + 1, r.width - 8, r.height), label, on ? _textOn : _text);
        Event e = Event.current;
        return e != null && e.type == EventType.MouseUp && r.Contains(e.mousePosition);
    }

    /// <summary>A meter you grab and drag — value under the cursor, live. Returns the new value.</summary>
    private static float Slider(Rect r, float v, float lo, float hi, ref bool dragging)
    {
        // The fill width is v's fraction of lo..hi. A MouseDown inside the bar starts a drag and
        // any MouseUp ends it. While dragging, MouseDown and MouseDrag events return the value
        // under the cursor. Example: a 200-wide bar at x=100 with lo 0, hi 2 and the cursor at 150
        // gives u=0.25 and a value of 0.5. Max(1, width) avoids dividing by zero.
        Fill(r, _bar);
        float t = Mathf.Clamp01((v - lo) / (hi - lo));
        Fill(new Rect(r.x, r.y, r.width * t, r.height), _fill);
        Event e = Event.current;
        if (e != null)
        {
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition)) dragging = true;
            if (e.type == EventType.MouseUp) dragging = false;
            if (dragging && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown))
            {
                float u = Mathf.Clamp01((e.mousePosition.x - r.x) / Mathf.Max(1f, r.width));
                return lo + u * (hi - lo);
            }
        }
        return v;
    }

    /// <summary>
    /// Panel width, inner padding, row pitch and control height in GUI pixels.
    /// </summary>
    private const float W = 470f, PAD = 12f, ROW = 30f, CH = 26f;

    public static void Draw(List<HeadHunter2Behaviour.Head> active, System.Action reload)
    {
        // The panel is drawn only when the HairTuner config entry exists and is on. GUI.color is
        // saved here and restored in finally, so the forced white tint does not leak to other GUI
        // code.
        if (Plugin.HairTuner == null || !Plugin.HairTuner.Value) return;
        Color prev = GUI.color;
        try
        {
            GUI.color = Color.white;
            EnsureStyles();
            // When expanded, the height is fixed at 612 plus one row if an error line is shown;
            // when collapsed, only the header row is drawn.
            float h = _collapsed ? CH : 612f + (_err.Length > 0 ? ROW : 0f);
            float x = 8f, y = 34f;
            // Logs the screen size once, the first time the panel is drawn.
            if (!_loggedScreen) { _loggedScreen = true; try { Debug.Log($"[hh2/hairtuner] visible, Screen {Screen.width}x{Screen.height}"); } catch { } }
            Fill(new Rect(x, y, W, h), _panel);
            Fill(new Rect(x, y, W, 2), _edge);
            Fill(new Rect(x, y + h - 2, W, 2), _edge);
            Fill(new Rect(x, y, 2, h), _edge);
            Fill(new Rect(x + W - 2, y, 2, h), _edge);
            float X = x + PAD, rw = W - PAD * 2;
            float cy = y + 4;
            if (Hit(new Rect(X, cy, 100, CH), _collapsed ? "+ hair tuner" : "- hair tuner", false)) _collapsed = !_collapsed;
            Text(new Rect(X + 108, cy, rw - 108, CH), (active == null) ? "" : active.Count + " head(s) live");
            cy += ROW + 2;
            if (!_collapsed)
            {
                Text(new Rect(X, cy, rw, CH), (_diag.Length > 0) ? _diag : "atlas: (none spawned yet)");
                cy += ROW;
                if (_err.Length > 0) { Text(new Rect(X, cy, rw, CH), "ERR " + _err); cy += ROW; }

                Text(new Rect(X, cy, rw, CH), "- material (live) -");
                cy += ROW;

                Text(new Rect(X, cy, 92, CH), "cutoff " + Cutoff.ToString("F2"));
                float v1 = Slider(new Rect(X + 96, cy + 4, rw - 96, 10f), Cutoff, 0f, 1f, ref _dragCutoff);
                // Apply runs only when the value moves past a small threshold, so a held but still
                // mouse does not re-push every material on each event.
                if (Mathf.Abs(v1 - Cutoff) > 0.0005f) { Cutoff = v1; Apply(active); }
                cy += ROW;
                if (Hit(new Rect(X, cy, rw, CH), "_AlphaClip (alpha test)", AlphaClip)) { AlphaClip = !AlphaClip; Apply(active); }
                cy += ROW;
                if (Hit(new Rect(X, cy, rw, CH), "specular highlights", Specular)) { Specular = !Specular; Apply(active); }
                cy += ROW;
                if (Hit(new Rect(X, cy, rw, CH), "  ^ only w/ gloss map", SpecNeedsGloss)) { SpecNeedsGloss = !SpecNeedsGloss; Apply(active); }
                cy += ROW;
                if (Hit(new Rect(X, cy, rw, CH), "edge pass (blended 2nd draw)", EdgePass)) { EdgePass = !EdgePass; Apply(active); }
                cy += ROW;

                Text(new Rect(X, cy, 130, CH), "emission " + EmisScale.ToString("F2") + "x");
                float v2 = Slider(new Rect(X + 134, cy + 8, rw - 134, 10f), EmisScale, 0f, 1f, ref _dragEmis);
                if (Mathf.Abs(v2 - EmisScale) > 0.005f) { EmisScale = v2; Apply(active); }
                cy += ROW;
                Text(new Rect(X, cy, 130, CH), "edge emis " + EdgeEmisScale.ToString("F2") + "x");
                float v3 = Slider(new Rect(X + 134, cy + 8, rw - 134, 10f), EdgeEmisScale, 0f, 1f, ref _dragEdgeEmis);
                if (Mathf.Abs(v3 - EdgeEmisScale) > 0.005f) { EdgeEmisScale = v3; Apply(active); }
                cy += ROW;
                Text(new Rect(X, cy, 150, CH), "detail amt " + DetailScale.ToString("F2"));
                float v4 = Slider(new Rect(X + 154, cy + 8, rw - 154, 10f), DetailScale, 0f, 2f, ref _dragDetail);
                if (Mathf.Abs(v4 - DetailScale) > 0.005f) { DetailScale = v4; Apply(active); }
                cy += ROW;

                Text(new Rect(X, cy, 40, CH), "cull");
                for (int i = 0; i < 3; i++)
                {
                    Rect r = new Rect(X + 44 + i * 60, cy, 56, CH);
                    string lab = (i == 0) ? "Off" : (i == 1) ? "Front" : "Back";
                    if (Hit(r, lab, CullMode == i)) { CullMode = i; Apply(active); }
                }
                cy += 36;

                Text(new Rect(X, cy, rw, CH), "- texture pipeline (needs reload) -");
                cy += ROW;
                // These toggles only flip fields and do not call Apply, because they affect how
                // heads are built and need the reload below.
                if (Hit(new Rect(X, cy, rw, CH), "skip Compress()  << test first", SkipCompress)) SkipCompress = !SkipCompress;
                cy += ROW;
                if (Hit(new Rect(X, cy, rw, CH), "skip mip coverage gain", SkipCoverage)) SkipCoverage = !SkipCoverage;
                cy += ROW;
                if (Hit(new Rect(X, cy, rw, CH), "detail layer (Base_Tex_2, tiled)", DetailLayer)) DetailLayer = !DetailLayer;
                cy += ROW;
                if (Hit(new Rect(X, cy, rw, CH), "hair normal map (tangents)", Tangents)) Tangents = !Tangents;
                cy += ROW;
                if (Hit(new Rect(X, cy, rw, CH), SpecWorkflow ? "gloss: SPECULAR workflow (R=detail)" : "gloss: metallic workflow (A only)", SpecWorkflow)) SpecWorkflow = !SpecWorkflow;
                cy += ROW;
                Text(new Rect(X, cy, 92, CH), "gain " + CoverageGainCap.ToString("F1") + "x");
                // The gain slider writes straight back over a range of 1 to 4, with no threshold
                // and no Apply.
                CoverageGainCap = Slider(new Rect(X + 96, cy + 4, rw - 96, 10f), CoverageGainCap, 1f, 4f, ref _dragGain);
                cy += ROW;

                if (Hit(new Rect(X, cy, rw, CH), "RELOAD heads (apply pipeline)", false))
                {
                    // An exception from reload is shown as the ERR line instead of escaping the
                    // panel.
                    try { reload?.Invoke(); } catch (System.Exception e) { _err = e.Message; }
                }
            }
        }
        catch (System.Exception e)
        {
            // Never let a GUI exception escape the frame; report the first one only.
            if (_err.Length == 0) { _err = e.GetType().Name + ": " + e.Message; try { Debug.LogWarning("[hh2/hairtuner] " + _err); } catch { } }
        }
        finally
        {
            // Restoring the tint is guarded too, so the finally block cannot throw.
            try { GUI.color = prev; } catch { }
        }
    }
}
