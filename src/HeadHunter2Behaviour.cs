/*
 * Runs the per-frame loop of the head replacement. Start hands each uid-named .skin in the heads
 * folder to TryAdoptGeneratedHead. Update runs a full scan every 2 seconds, plus settle re-scans
 * after visuals first appear or after a substitution, and also keeps active heads up, handles
 * hotkeys and drives the profile, roster probe and drawer HUD. TryAttachOne decides per player
 * whether a registered head is spawned, injected onto the game face or skipped. LateUpdate then
 * copies the animated chest, neck and head poses onto chain-skinned heads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using FM.Match;
using UnityEngine;

namespace HeadHunter2;

// The frame loop, the pack registry and the attach step.
public partial class HeadHunter2Behaviour : MonoBehaviour
{
    /// <summary>One pack head and its live state in the match.</summary>
    public class Head
    {
        public long uid;
        /// <summary>
        /// The optional companion paths are null when their files do not exist, because
        /// RegisterHead filters each one through Existing.
        /// </summary>
        public string png, skinPath, cfgPath, hairSkin, hairPng, hairNrmPng, hairSrmPng, hairSrmSpecPng, hairDetPng, faceNrmPng, faceSrmPng, skullSkin;
        public Mesh mesh, hairMesh, skullMesh;
        public Material mat, hairMat, hairEdgeMat;
        public Renderer hairEdgeR;
        public GameObject go;
        public SkinnedMeshRenderer smr, srcFace;
        public PlayerVisuals3D srcPv;
        public Transform[] bones;
        public Texture2DArray arr;
        public readonly List<GameObject> childGos = new List<GameObject>();
        public readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        public readonly List<Material> injected = new List<Material>();
        public readonly List<Renderer> hiddenR = new List<Renderer>();
        /// <summary>
        /// hasEyes is set only by an eye_l line with three values, while fmEyes is set by either
        /// eye_fm key.
        /// </summary>
        public bool skinned, boneBound, hasEyes, fmEyes, hairGlossBound, hairDetBound;
        public Vector3 eyeL, eyeR, fmEyeOff;
        /// <summary>
        /// These defaults stay in effect unless the .cfg2 overrides them.
        /// </summary>
        public float eyeS = 1f, fmEyeScale = 1f;
        public Color hairColor = Color.white;
        public float hairEmis = 0.5f, hairSmooth = 0.3f, hairTile = 5f;
    }

    internal enum Attach { NoPack, Active, Off, Capped, Failed, Spawned }

    private const float SquadParkedTeardownSeconds = 20f;
    /// <summary>Indices into the game face's bones of the chain: chest, neck, upper neck, head.</summary>
    internal static readonly int[] CHAIN = { 1, 2, 3, 4 };

    private int _tick, _settleScansLeft, _emptyStableScans, _spawnBacklog, _lastVisualCount, _bakeDone, _fpsFrames;
    private float _nextScanAt, _nextSettleAt, _lastAnyVisibleAt, _fpsSince;
    private bool _matWarnedThisMatch, _appearanceDumped, _bonesDumped, _sceneHarvestDone, _chainWindowWarned;
    private List<(string, int, bool, bool)> _bakeQueue;
    private Mesh _eyeMesh;
    private Material _eyeMat, _urpLitKeeper;
    private Texture2D _eyeTex;
    /// <summary>The kept FM eyes' own local position and scale, before a head's eye offset/scale moved them.</summary>
    private readonly Dictionary<Transform, (Vector3 pos, Vector3 scale)> _fmEyeBase = new Dictionary<Transform, (Vector3 pos, Vector3 scale)>();
    private Shader _urpLit;

    private void Start() => LoadHeads();

    private void Update()
    {
        // _tick drives the every-30-ticks throttle in DrawerPollRegen.
        _tick++;
        float now = Time.unscaledTime;
        // Shift+F8 reloads everything, F7 toggles the drawer and F9 dumps UI text.
        if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && Input.GetKeyDown(KeyCode.F8)) ReloadAll();
        if (Input.GetKeyDown(KeyCode.F7)) ToggleDrawer();
        if (Input.GetKeyDown(KeyCode.F9)) DumpUiText();

        // A false result from ScanAndActivate zeroes _lastVisualCount. A true result right after a
        // zero count arms two settle scans, and those scans run only on frames where no full scan
        // is due.
        if (now >= _nextScanAt)
        {
            _nextScanAt = now + 2f;
            int before = _lastVisualCount;
            if (!ScanAndActivate()) _lastVisualCount = 0;
            else if (before == 0) { _settleScansLeft = 2; _nextSettleAt = now + SettleIntervalSeconds; }
        }
        else if (_settleScansLeft > 0 && now >= _nextSettleAt)
        {
            _settleScansLeft--;
            _nextSettleAt = now + SettleIntervalSeconds;
            ScanAndActivate();
        }
        // Idle baking happens only when no head is active and the last scan saw no visuals.
        if (_active.Count > 0) MaintainActives();
        else if (_lastVisualCount == 0) IdleBakeTick();

        ProfileTick();
        if (Plugin.RosterLog.Value) RosterProbeTick();
        // Rendering runs every frame, while regen polling and click handling run only when the
        // Drawer setting is on.
        DrawerRender();
        if (Plugin.Drawer.Value)
        {
            DrawerPollRegen();
            if (Input.GetMouseButtonDown(0)) DrawerHandleClick(Input.mousePosition);
        }

        _fpsFrames++;
        // The frame rate is averaged over each window of at least 10 seconds; for example, 600
        // frames over 10.0 s logs 60.0 fps.
        if (now - _fpsSince >= 10f)
        {
            if (Plugin.FpsLog.Value) Plugin.Log.LogMessage($"[hh2/fps] {_fpsFrames / (now - _fpsSince):F1} fps, {_active.Count} head(s) live");
            _fpsFrames = 0; _fpsSince = now;
        }
    }

    // After the animator has posed the rig.
    private void LateUpdate()
    {
        // Only skinned heads that are not bound to bones are posed this way.
        for (int i = 0; i < _active.Count; i++)
            if (_active[i].skinned && !_active[i].boneBound) DriveChain(_active[i]);
    }

    private void OnGUI() => HairTuner.Draw(_active, ReloadAll);

    /// <summary>The game substituted a player: re-scan once the new rig has settled.</summary>
    internal void OnPlayerSubstituted(PlayerVisuals3D pv)
    {
        // The uid is read only for the log line and stays 0 if reading it throws.
        long uid = 0;
        try { uid = pv.m_characterSetup.uniqueID; } catch { }
        _settleScansLeft = 2;
        _nextSettleAt = Time.unscaledTime + SettleIntervalSeconds;
        Plugin.Log.LogInfo($"[hh2] substitution uid={uid} — settle re-scans armed");
    }

    private void LoadHeads()
    {
        string dir = Path.Combine(Paths.GameRootPath, "heads");
        if (!Directory.Exists(dir)) { Plugin.Log.LogWarning("[hh2] no heads folder at " + dir); return; }
        int skipped = 0;
        foreach (var skin in Directory.GetFiles(dir, "*.skin"))
        {
            string name = Path.GetFileNameWithoutExtension(skin);
            // _hair and _skull skins are companions of a head, not heads themselves.
            if (name.EndsWith("_hair") || name.EndsWith("_skull")) continue;
            // NumberStyles.None accepts digits only, so "-5", " 12" and "12a" are rejected, and
            // "0" fails the uid <= 0 test.
            if (!long.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out long uid) || uid <= 0)
            {
                Plugin.Log.LogWarning($"[hh2] heads/{name}.skin: name is not a uid — skipped");
                skipped++;
            }
            else if (!TryAdoptGeneratedHead(uid))
            {
                Plugin.Log.LogWarning($"[hh2] pack {uid}: not loaded (needs {uid}.png and a valid {uid}.skin) — skipped");
                skipped++;
            }
        }
        Plugin.Log.LogInfo($"[hh2] {_registry.Count} head(s) registered from {dir}" + (skipped > 0 ? $", {skipped} skipped" : ""));
    }

    private static string Existing(string path) => path != null && File.Exists(path) ? path : null;

    private void RegisterHead(long uid, string png, string skin, string cfg2, string hairSkin, string hairPng,
        string hairNrm, string hairSrm, string hairSrmSpec, string hairDet)
    {
        // An early return leaves _registry untouched, so the uid is not registered.
        if (!File.Exists(png)) { Plugin.Log.LogWarning($"[hh2] pack {uid}: {png} missing"); return; }
        var mesh = BuildChainMesh(skin, out var bind);
        if (mesh == null) return;
        mesh.bindposes = bind;
        string dir = Path.GetDirectoryName(png);
        // Face maps and the skull skin are looked up beside the .png under uid-based names.
        var hd = new Head
        {
            uid = uid, png = png, skinPath = skin, mesh = mesh, cfgPath = Existing(cfg2),
            hairSkin = Existing(hairSkin), hairPng = Existing(hairPng), hairNrmPng = Existing(hairNrm),
            hairSrmPng = Existing(hairSrm), hairSrmSpecPng = Existing(hairSrmSpec), hairDetPng = Existing(hairDet),
            faceNrmPng = Existing(Path.Combine(dir, uid + "_nrm.png")), faceSrmPng = Existing(Path.Combine(dir, uid + "_srm.png")),
            skullSkin = Existing(Path.Combine(dir, uid + "_skull.skin")),
        };
        if (hd.cfgPath != null) ReadHeadCfg(hd);
        // Replaces any earlier entry for the same uid.
        _registry[uid] = hd;
    }

    // The eye_* and hair_* keys of the .cfg2; ApplyMatCfg puts the others on the materials.
    private static void ReadHeadCfg(Head hd)
    {
        // Lines have the form key=comma list, for example "eye_l = 0.1, 0.2, 0.3". Every part must
        // parse as a float or the whole line is skipped, and unknown keys are ignored.
        foreach (var line in File.ReadAllLines(hd.cfgPath))
        {
            int eq = line.IndexOf('=');
            // eq <= 0 skips lines that have no '=' or that start with one; '#' lines are comments.
            if (eq <= 0 || line.TrimStart().StartsWith("#")) continue;
            string key = line.Substring(0, eq).Trim();
            string[] p = line.Substring(eq + 1).Split(',');
            var f = new float[p.Length];
            bool ok = true;
            for (int i = 0; i < p.Length; i++) ok &= Parse.F(p[i].Trim(), out f[i]);
            if (!ok) continue;
            // Fewer than three values give a zero vector; for example, "eye_l=1,2" sets eyeL to
            // zero and hasEyes to false.
            var v3 = p.Length >= 3 ? new Vector3(f[0], f[1], f[2]) : Vector3.zero;
            switch (key)
            {
                case "eye_l": hd.eyeL = v3; hd.hasEyes = p.Length >= 3; break;
                case "eye_r": hd.eyeR = v3; break;
                case "eye_s": hd.eyeS = f[0]; break;
                case "eye_fm_off": hd.fmEyeOff = v3; hd.fmEyes = true; break;
                case "eye_fm_scale": hd.fmEyeScale = f[0]; hd.fmEyes = true; break;
                // Alpha is optional and defaults to 1.
                case "hair_color": if (p.Length >= 3) hd.hairColor = new Color(f[0], f[1], f[2], p.Length > 3 ? f[3] : 1f); break;
                case "hair_emis": hd.hairEmis = f[0]; break;
                case "hair_smooth": hd.hairSmooth = f[0]; break;
                case "hair_tile": hd.hairTile = f[0]; break;
            }
        }
    }

    /// <summary>
    /// Checks run in order: a pack must exist, the head must not already be active, the feature
    /// must be enabled and the per-match cap must not be reached. Only then is a chain spawned.
    /// Missing-pack and failure messages are logged once per uid.
    /// </summary>
    private Attach TryAttachOne(long uid, PlayerVisuals3D pv, SkinnedMeshRenderer face)
    {
        if (!_registry.TryGetValue(uid, out var hd))
        {
            if (_missingLogged.Add(uid)) Plugin.Log.LogInfo($"[hh2] uid={uid}: no pack — FM head kept");
            return Attach.NoPack;
        }
        if (_active.Contains(hd)) return Attach.Active;
        if (!Plugin.Enabled.Value) return Attach.Off;
        if (_active.Count >= Plugin.MaxHeadsPerMatch.Value) return Attach.Capped;
        SpawnChain(hd, pv, face);
        // Injection is used only when spawning left the head unskinned with no material but with a
        // mesh. It counts as attached only if at least one material was injected.
        if (!hd.skinned && hd.mat == null && hd.mesh != null)
        {
            // no lit material for a pack head: put the pack texture on the game's own face instead
            Inject(hd, face);
            if (hd.injected.Count > 0) { hd.srcFace = face; hd.srcPv = pv; _active.Add(hd); return Attach.Spawned; }
        }
        if (!hd.skinned)
        {
            if (_failLogged.Add(uid)) Plugin.Log.LogWarning($"[hh2] uid={uid}: head could not be attached — FM head kept");
            return Attach.Failed;
        }
        _active.Add(hd);
        return Attach.Spawned;
    }

    private static SkinnedMeshRenderer FindFaceSmr(PlayerVisuals3D pv)
    {
        // Returns the first renderer, inactive ones included, whose name contains "face_male" in
        // any letter case.
        foreach (var smr in pv.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (smr != null && smr.gameObject.name.ToLower().Contains("face_male")) return smr;
        return null;
    }

    private void DumpAppearance(PlayerVisuals3D[] pvs)
    {
        foreach (var pv in pvs)
        {
            // A player whose setup cannot be read is skipped silently.
            try
            {
                var s = pv.m_characterSetup;
                Plugin.Log.LogInfo($"[hh2/appearance] uid={s.uniqueID} eth={s.ethnicity} skin={s.skinTone} hair={s.hairColour}");
            }
            catch { }
        }
    }

    /// <summary>A fresh URP Lit material; the shader is found once (or taken from a scene material)
    /// and kept alive by a keeper material.</summary>
    private Material BaseHeadMaterial(SkinnedMeshRenderer face)
    {
        const string lit = "Universal Render Pipeline/Lit";
        if (_urpLit == null) _urpLit = Shader.Find(lit);
        // When Shader.Find fails, the shader is taken from the first scene renderer already using
        // it. This search runs only once, while _sceneHarvestDone is false.
        if (_urpLit == null && !_sceneHarvestDone)
        {
            _sceneHarvestDone = true;
            foreach (var r in FindObjectsOfType<Renderer>(true))
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null && r.sharedMaterial.shader.name == lit) { _urpLit = r.sharedMaterial.shader; break; }
        }
        if (_urpLit == null)
        {
            // The warning is logged once while _matWarnedThisMatch stays set.
            if (!_matWarnedThisMatch) Plugin.Log.LogWarning("[hh2] no URP Lit shader found — pack heads cannot get a material");
            _matWarnedThisMatch = true;
            return null;
        }
        if (_urpLitKeeper == null) _urpLitKeeper = new Material(_urpLit);
        return new Material(_urpLit) { name = "HH2Head" };
    }

    /// <summary>Scales a texture down so its longer side is at most cap (0 = no cap).</summary>
    private static Texture2D CapTexture(Texture2D tex, int cap)
    {
        // Downscaling is nearest-neighbour; for example, 2048×1024 with cap 512 becomes 512×256,
        // each output pixel sampling the source at (4x, 4y). The source texture is destroyed, so
        // callers must use the returned texture; an unscaled texture comes back as the same
        // object.
        int big = Mathf.Max(tex.width, tex.height);
        if (cap <= 0 || big <= cap) return tex;
        int w = Mathf.Max(1, tex.width * cap / big), h = Mathf.Max(1, tex.height * cap / big);
        var src = tex.GetPixels32();
        var dst = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) dst[y * w + x] = src[(y * tex.height / h) * tex.width + x * tex.width / w];
        var outTex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        outTex.SetPixels32(dst);
        Destroy(tex);
        return outTex;
    }

    /// <summary>Mips and compression for upload; stored in the bake cache when it came from a file.</summary>
    private static void FinalizeTex(Texture2D t, string path, int cap, bool linear)
    {
        // Mipmaps are generated and the texture stays readable before compressing; the cache copy
        // is stored only when a source path is given.
        t.Apply(true, false);
        t.Compress(true);
        if (path != null) Bake.Store(path, cap, t);
    }

    private void FinalizeHairTex(Texture2D t, float hairAt, string path, int cap, long uid)
    {
        // The alpha bake runs before Apply so it reaches the uploaded mips. Compression can be
        // skipped per uid through HairTuner.
        BakeHairAlpha(t, hairAt);
        t.Apply(true, false);
        if (!HairTuner.SkipCompressFor(uid)) t.Compress(true);
        HairTuner.NoteAtlas(t);
        if (path != null) Bake.Store(path, cap, t);
    }

    /// <summary>Moves a chain-skinned head's four bones onto the rig's chest/neck/head pose.</summary>
    private static void DriveChain(Head hd)
    {
        // World positions and rotations are copied. The pose source is null when the face has too
        // few bones, and null entries on either side are skipped.
        var src = PoseCache.For(hd.srcFace);
        if (src == null || hd.bones == null) return;
        for (int i = 0; i < 4; i++)
        {
            if (hd.bones[i] == null || src[i] == null) continue;
            hd.bones[i].position = src[i].position;
            hd.bones[i].rotation = src[i].rotation;
        }
    }

    /// <summary>The rig bones each game face drives its chain from, looked up once per face.</summary>
    private static class PoseCache
    {
        /// <summary>
        /// Results are cached per face renderer, and a null result is cached as well, so faces with
        /// too few bones are not re-examined until Clear.
        /// </summary>
        private static readonly Dictionary<SkinnedMeshRenderer, Transform[]> _byFace = new Dictionary<SkinnedMeshRenderer, Transform[]>();

        public static Transform[] For(SkinnedMeshRenderer face)
        {
            if (face == null) return null;
            if (_byFace.TryGetValue(face, out var t)) return t;
            var bs = face.bones;
            // At least five bones are required, because CHAIN[3] is index 4.
            t = bs != null && bs.Length > CHAIN[3] ? new[] { bs[CHAIN[0]], bs[CHAIN[1]], bs[CHAIN[2]], bs[CHAIN[3]] } : null;
            _byFace[face] = t;
            return t;
        }

        public static void Clear() => _byFace.Clear();
    }
}
