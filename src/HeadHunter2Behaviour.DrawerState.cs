/*
 * ToggleDrawer opens or closes the HEADS drawer. On opening, DrawerRetarget picks a live head by
 * _drawerTargetIx, and LoadDrawerOptions then rebuilds the option lists from the game's heads
 * folder. It also sets both the baseline picks (_bx*) and the current picks (_ix*) from that
 * head's .gen record. DrawerFaceTex loads a head's PNG for thumbnails and remembers the result.
 * WriteEditRequest hands an edit to the generator as a JSON file under hh2_requests, and records
 * which uid to wait for and when it asked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace HeadHunter2;

// The HEADS drawer's state, design tokens and options; the profile and roster probe state.
public partial class HeadHunter2Behaviour : MonoBehaviour
{
    // ── design tokens ──
    private static readonly Color TokHeader = Hex("#1B1726"), TokAccent = Hex("#B98CFF"), TokText = Hex("#F2EEFF"),
        TokText2 = Hex("#C9C2DE"), TokBgWindow = Hex("#0E0B16F2"), TokPanel = Hex("#1F1A2E"), TokPurple = Hex("#9D7BEA"),
        TokFaint = Hex("#6E6788"), TokMuted = Hex("#8E87A6"), TokInertBtn = Hex("#2A2440"), TokTabActive = Hex("#2E2647"),
        TokCellBorder = Hex("#3A3352"), TokAmber = Hex("#F2B84B"), TokGreen = Hex("#5FD38D"), TokRed = Hex("#F2626B");
    /// <summary>Skin swatches, light to dark, one per skin step.</summary>
    private static readonly string[] SkinRampHex = { "#F3D5C0", "#E2B594", "#C98E66", "#A86B45", "#7D4B2E", "#4E2E1C" };
    /// <summary>
    /// Pairs index by index with SkinRampHex. A recorded skin snaps to the nearest step: skin 12
    /// lies 8, 5, 2, 1, 4 and 7 away from the steps, so index 3 (13) is chosen.
    /// </summary>
    private static readonly int[] SkinSteps = { 4, 7, 10, 13, 16, 19 };
    private static readonly Color[] HairRamp =
    {
        new Color(0.05f, 0.04f, 0.035f), new Color(0.2f, 0.145f, 0.106f), new Color(0.42f, 0.28f, 0.16f),
        new Color(0.55f, 0.22f, 0.1f), new Color(0.85f, 0.7f, 0.45f), new Color(0.62f, 0.62f, 0.6f),
    };
    /// <summary>The face region of a head albedo, for the grid thumbnails.</summary>
    private static readonly Rect FaceCropUv = new Rect(0.25f, 0.5f, 0.5f, 0.5f);
    private const float TrayY = 52f, TrayH = 300f;

    /// <summary>
    /// Accepts "#RRGGBB" or "#RRGGBBAA", and alpha is 1 when the last pair is absent. "#0E0B16F2"
    /// gives alpha 242/255, about 0.95. A string shorter than seven characters throws from
    /// Substring.
    /// </summary>
    private static Color Hex(string hex) =>
        new Color(HexByte(hex, 1) / 255f, HexByte(hex, 3) / 255f, HexByte(hex, 5) / 255f, hex.Length >= 9 ? HexByte(hex, 7) / 255f : 1f);
    private static int HexByte(string hex, int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    // ── drawer state: _phase 0 in sync, 1 dirty, 2 working, 3 applied, 4 failed ──
    private int _phase, _activeTab, _drawerTargetIx;
    private int _ixFace, _ixHair, _ixColor, _ixSkin, _ixBeard, _ixEye, _bxFace, _bxHair, _bxColor, _bxSkin, _bxBeard, _bxEye;
    private bool _hudDirty, _drawerOpen, _drawerReadOnly, _hudBuilt, _hudFailed;
    private float _appliedAt;
    private string _lastApplyPayload;
    private DateTime _drawerReqStamp;
    private GameObject _hudRoot, _hudTray;
    private RectTransform _trayRt, _chipRt, _resetRt, _applyRt;
    private Image _chipBg, _chipDot, _statusDot, _commitBg, _resetBg, _applyBg;
    private Text _chipLabel, _statusLabel, _statusSub, _resetLabel, _applyLabel, _targetLabel, _capLabel;
    private Font _hudFont;

    // ── preview ──
    private const int PREVIEW_LAYER = 31;
    private static readonly Vector3 PREVIEW_POS = new Vector3(0f, -1000f, 0f);
    private string _pvKey;
    private GameObject _pvRoot, _pvHead;
    private readonly List<UnityEngine.Object> _pvOwned = new List<UnityEngine.Object>();
    private RenderTexture _pvRt;
    private Camera _pvCam;
    private float _pvYaw;
    private RawImage _pvImage;

    // ── profile / roster ──
    private static readonly Regex ProfUidRx = new Regex(@"\bUID:?\s*(\d{5,12})\b", RegexOptions.IgnoreCase);
    private const float ProfileRequestTimeoutSeconds = 60f;
    private float _profNextAt, _rosterNextAt;
    private Dictionary<long, string[]> _profAppearance;
    private bool _rosterDumped, _rosterRunwayLogged;

    private void ToggleDrawer()
    {
        _drawerOpen = !_drawerOpen;
        _hudDirty = true;
        if (_drawerOpen) DrawerRetarget();
        else PreviewHide();
        Plugin.Log.LogInfo("[hh2/drawer] " + (_drawerOpen ? "opened" : "closed"));
    }

    /// <summary>The uids of the heads live in the match, in spawn order.</summary>
    private List<long> DrawerTargets() => _active.ConvertAll(h => h.uid);

    private void DrawerRetarget()
    {
        var t = DrawerTargets();
        if (t.Count == 0) return;
        // Wraps the index into range even when it is negative, so callers can step it by ±1. With
        // three heads, -1 becomes ((-1 % 3) + 3) % 3 = 2, and 3 becomes 0.
        _drawerTargetIx = ((_drawerTargetIx % t.Count) + t.Count) % t.Count;
        _drawerUid = t[_drawerTargetIx];
        LoadDrawerOptions(_drawerUid);
    }

    /// <summary>The choices the heads folder offers, and this head's baseline from what the generator recorded
    /// in heads/&lt;uid&gt;.gen; a head without one is a face-pack head and read-only.</summary>
    private void LoadDrawerOptions(long uid)
    {
        foreach (var l in new System.Collections.IList[] { _optFaces, _optHairs, _optBeards, _optEyes, _optColors, _optSkins, _capFaces, _capHairs }) l.Clear();
        string dir = Path.Combine(Paths.GameRootPath, "heads");
        // Index 0 of beards and eyes is the empty choice, meaning none, which is why the log below
        // counts one less of each.
        _optBeards.Add(""); _optEyes.Add("");
        var bins = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.bin") : new string[0];
        Array.Sort(bins, StringComparer.Ordinal);
        // The file name decides the kind. bl_abc.bin gives beard "abc", and 12345_hair.bin gives
        // hair donor 12345. 12345.bin counts as face 12345 only when 12345.png sits beside it. Any
        // other .bin is ignored.
        foreach (var f in bins)
        {
            string n = Path.GetFileNameWithoutExtension(f);
            if (n.StartsWith("bl_")) _optBeards.Add(n.Substring(3));
            else if (n.EndsWith("_hair") && long.TryParse(n.Substring(0, n.Length - 5), out long h)) { _optHairs.Add(h); _capHairs.Add(h.ToString()); }
            else if (long.TryParse(n, out long fc) && File.Exists(Path.Combine(dir, n + ".png"))) { _optFaces.Add(fc); _capFaces.Add(fc.ToString()); }
        }
        if (Directory.Exists(dir))
            foreach (var f in Directory.GetFiles(dir, "eye_*.png")) _optEyes.Add(Path.GetFileNameWithoutExtension(f).Substring(4));
        _optColors.AddRange(HairRamp);
        _optSkins.AddRange(SkinSteps);

        var gen = new Dictionary<string, string>();
        string genPath = Path.Combine(dir, uid + ".gen");
        _drawerReadOnly = !File.Exists(genPath);
        if (!_drawerReadOnly)
            foreach (var line in File.ReadAllLines(genPath))
            {
                int eq = line.IndexOf('=');
                // Each line is split at its first '=', so a value may itself contain '='. Lines
                // with no '=', or starting with one, are skipped, and a repeated key keeps its
                // last value.
                if (eq > 0) gen[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        string G(string k) => gen.TryGetValue(k, out var v) ? v : "";
        // FindIndex and IndexOf give -1 for a value that is unknown or missing. Math.Max turns
        // that into the first option, which for beards and eyes is the empty choice.
        _bxFace = Math.Max(0, _optFaces.FindIndex(x => x.ToString() == G("face")));
        _bxHair = Math.Max(0, _optHairs.FindIndex(x => x.ToString() == G("hair_donor")));
        _bxBeard = Math.Max(0, _optBeards.IndexOf(G("beard")));
        _bxEye = Math.Max(0, _optEyes.IndexOf(G("eye")));
        // A skin value that does not parse falls back to index 2, the step 10.
        _bxSkin = Parse.I(G("skin"), out int skin) ? Nearest(SkinSteps.Length, i => Math.Abs(SkinSteps[i] - skin)) : 2;
        Parse.F(G("hairR"), out float r); Parse.F(G("hairG"), out float g); Parse.F(G("hairB"), out float b);
        // For r 0.4, g 0.3, b 0.15, the distance to entry 2 is 0.02 + 0.02 + 0.01 = 0.05. That is
        // the smallest, so the third swatch is chosen.
        _bxColor = Nearest(HairRamp.Length, i => Math.Abs(HairRamp[i].r - r) + Math.Abs(HairRamp[i].g - g) + Math.Abs(HairRamp[i].b - b));
        _ixFace = _bxFace; _ixHair = _bxHair; _ixColor = _bxColor; _ixSkin = _bxSkin; _ixBeard = _bxBeard; _ixEye = _bxEye;
        _phase = 0; _lastApplyPayload = null; _pvKey = null; _hudDirty = true;
        Plugin.Log.LogInfo($"[hh2/drawer] uid={uid}: {_optFaces.Count} faces, {_optHairs.Count} hairs, {_optBeards.Count - 1} beards, {_optEyes.Count - 1} eyes" + (_drawerReadOnly ? " (face-pack head, read-only)" : ""));
    }

    /// <summary>
    /// Returns the first index with the smallest distance. On a tie the lower index wins, and n of
    /// 0 or 1 gives 0.
    /// </summary>
    private static int Nearest(int n, Func<int, float> distance)
    {
        int best = 0;
        for (int i = 1; i < n; i++) if (distance(i) < distance(best)) best = i;
        return best;
    }

    private Texture2D DrawerFaceTex(long uid)
    {
        // A failure is cached as null as well, so a missing or undecodable PNG is not read again.
        if (_thumbCache.TryGetValue(uid, out var t)) return t;
        string png = Path.Combine(Paths.GameRootPath, "heads", uid + ".png");
        t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!File.Exists(png) || !ImageConversion.LoadImage(t, File.ReadAllBytes(png))) { Destroy(t); t = null; }
        _thumbCache[uid] = t;
        return t;
    }

    /// <summary>Sends an edit request to the generator and waits for a .skin newer than it.</summary>
    private void WriteEditRequest(long uid, string payload)
    {
        try
        {
            string req = Path.Combine(Paths.GameRootPath, "hh2_requests");
            Directory.CreateDirectory(req);
            // Any .err left from an earlier request is removed first, so it is not mistaken for
            // this request's failure. File.Delete does nothing when the file is absent.
            File.Delete(Path.Combine(req, uid + ".err"));
            _drawerReqStamp = DateTime.UtcNow;
            // payload must be bare JSON members without braces. For uid 555 and payload "face":
            // 123, the file holds {"uid": 555, "face": 123}.
            File.WriteAllText(Path.Combine(req, uid + ".json"), "{\"uid\": " + uid.ToString(CultureInfo.InvariantCulture) + ", " + payload + "}\n");
            _drawerWaitUid = uid;
            Plugin.Log.LogInfo($"[hh2/drawer] uid={uid}: edit request sent — waiting for watcher");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[hh2/drawer] request: " + e.GetType().Name + " " + e.Message); }
    }
}
