/*
 * Loads custom head assets from the game folder and applies them to the game's own face materials.
 * It also rebuilds a chosen face, hair and beard as a detached preview head, renders it into a
 * RenderTexture and can export that render as a portrait PNG. Per-head state lives on each Head:
 * the texture array, the list of injected materials and the renderers kept hidden. The preview
 * shares _pvRoot, _pvCam, _pvRt, _pvHead, _pvOwned, _pvKey and _pvYaw. PreviewShow builds the rig
 * and head, PreviewTick spins it, and PortraitExport needs a head already shown. PreviewHide
 * removes the head and the objects it owns.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;
using FM.Match;

namespace HeadHunter2 {
    // Asset methods: EnsureEyeAsset, ReHideFmParts, HoldingInject, Inject, ApplyMatCfg,
    // the in-game preview rig, and the portrait exporter.
    public partial class HeadHunter2Behaviour {

        // Load the custom eye asset once (_eye.bin + optional _eye.png).
        private bool EnsureEyeAsset(SkinnedMeshRenderer face) {
            // Both fields must be set to skip loading. If the mesh loaded but the material failed,
            // the next call keeps the cached mesh and only retries the material.
            if (_eyeMesh != null && _eyeMat != null) return true;
            try {
                // "heads2" first, falling back to the shared "heads" folder
                var dir = Path.Combine(Paths.GameRootPath, "heads2");
                var bin = Path.Combine(dir, "_eye.bin");
                // The fallback to "heads" only happens when "heads2" has no _eye.bin, and the PNG
                // is then read from that same folder.
                if (!File.Exists(bin)) { dir = Path.Combine(Paths.GameRootPath, "heads"); bin = Path.Combine(dir, "_eye.bin"); }
                if (!File.Exists(bin)) return false;
                if (_eyeMesh == null) _eyeMesh = BuildRigidMesh(bin);
                if (_eyeMesh == null) return false;
                // A false return here leaves _eyeMesh cached, so a later call only needs
                // BaseHeadMaterial to succeed.
                _eyeMat = BaseHeadMaterial(face); if (_eyeMat == null) return false;
                var png = Path.Combine(dir, "_eye.png");
                if (File.Exists(png)) {
                    // The 2x2 size is a placeholder because LoadImage resizes the texture to the
                    // PNG's own dimensions. The true flag gives it a mip chain.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (ImageConversion.LoadImage(t, File.ReadAllBytes(png))) {
                        FinalizeTex(t, null, 0, false); _eyeTex = t;
                        // Each property sits in its own try, so a shader lacking one name still
                        // receives the others.
                        try { _eyeMat.SetTexture("_BaseMap", t); } catch { }
                        try { _eyeMat.SetTexture("_MainTex", t); } catch { }
                        try { _eyeMat.mainTexture = t; } catch { }
                        // a faint emission keeps the eyes legible under dark lighting
                        try { _eyeMat.EnableKeyword("_EMISSION"); _eyeMat.SetTexture("_EmissionMap", t); _eyeMat.SetColor("_EmissionColor", new Color(0.04f, 0.04f, 0.04f)); } catch { }
                    }
                }
                // These run whether or not a PNG was found. _Cull 0 turns back-face culling off on
                // shaders that expose it.
                try { _eyeMat.SetFloat("_Smoothness", 0.4f); } catch { }
                try { _eyeMat.SetFloat("_Metallic", 0f); } catch { }
                try { _eyeMat.SetFloat("_Cull", 0f); } catch { }
                return true;
            } catch { return false; }
        }

        // Put the hide back on FM's own renderers for this head.
        private void ReHideFmParts(Head hd) {
            // Null entries are skipped, and the flag is written only when it is not already on.
            // The per-renderer try keeps one failing renderer from stopping the rest.
            for (int i = 0; i < hd.hiddenR.Count; i++) {
                var r = hd.hiddenR[i];
                try { if (r != null && !r.forceRenderingOff) r.forceRenderingOff = true; } catch { }
            }
        }

        // Does this head still hold its injection? Re-binds our texture array where it was
        // replaced; a destroyed material clears the list so the head is injected again.
        private bool HoldingInject(Head hd) {
            // An empty list means the head was never injected or was cleared below, so the caller
            // should inject it.
            if (hd.injected.Count == 0) return false;
            try {
                for (int i = 0; i < hd.injected.Count; i++) {
                    var m = hd.injected[i];
                    // A single destroyed material clears the whole list, so the next Inject
                    // revisits every matching renderer, not just the lost one.
                    if (m == null) { hd.injected.Clear(); return false; }
                    // The texture is re-bound only when the material's current texture is not the
                    // same object as hd.arr.
                    if (!Il2CppSystem.Object.ReferenceEquals(m.GetTexture("_BaseColourArray"), hd.arr)) m.SetTexture("_BaseColourArray", hd.arr);
                }
                return true;
            } catch { hd.injected.Clear(); return false; }
        }

        /// <summary>
        /// Builds the head's texture array once, then finds renderers under the face's
        /// PlayerVisuals3D ancestor whose object name contains "face_male", case-insensitively. It
        /// binds the array on their shared material, so every renderer using that material changes
        /// too.
        /// </summary>
        private void Inject(Head hd, SkinnedMeshRenderer face) {
            try {
                // hd.arr is built only once per head. If the PNG fails to decode, it stays null
                // and a later call retries.
                if (hd.arr == null) {
                    var src = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!ImageConversion.LoadImage(src, File.ReadAllBytes(hd.png))) { UnityEngine.Object.Destroy(src); return; }
                    // Mipmaps are generated on the source so the copy below has a full chain to
                    // match the array's mip chain of the same size and format.
                    src.Apply(true, false);
                    var ta = new Texture2DArray(src.width, src.height, 1, TextureFormat.RGBA32, true, false);
                    // This copies the whole element 0 of the source, with all its mip levels, into
                    // slice 0 of the array.
                    Graphics.CopyTexture(src, 0, ta, 0);
                    UnityEngine.Object.Destroy(src);
                    ta.Apply(false, true);
                    ta.wrapMode = TextureWrapMode.Repeat;
                    hd.arr = ta;
                }
                var v3 = face.GetComponentInParent<PlayerVisuals3D>();
                if (v3 == null) return;
                var renderers = v3.GetComponentsInChildren<Renderer>(true);
                // Counts only materials newly injected in this call and is used for the log line
                // alone.
                int count = 0;
                for (int i = 0; i < renderers.Length; i++) {
                    var r = renderers[i]; if (r == null) continue;
                    string nm = null; try { nm = r.gameObject.name; } catch { }
                    // Renderers whose name can't be read are skipped like non-matching ones.
                    if (nm == null || nm.ToLower().Contains("face_male") == false) continue;
                    Material mat = null; try { mat = r.sharedMaterial; } catch { }
                    // Materials already in hd.injected are skipped, so repeat calls only handle
                    // new ones and don't reapply the config.
                    if (mat == null) continue; if (hd.injected.Contains(mat)) continue;
                    try {
                        mat.SetTexture("_BaseColourArray", hd.arr);
                        // index 0 = this pack's single slice
                        try { mat.SetFloat("_ArrayIndex", 0f); } catch { }
                        // ApplyMatCfg rereads the config file for each newly injected material.
                        ApplyMatCfg(hd, mat); hd.injected.Add(mat); count++;
                    } catch { }
                }
                if (count > 0) Plugin.Log.LogInfo($"[hh2] INJECTED uid={hd.uid} into {count} material(s)");
            } catch (Exception e) { Plugin.Log.LogWarning($"[hh2] Inject uid={hd.uid}: {e.GetType().Name} {e.Message}"); }
        }

        // Per-head Color/float material properties from the head's config file (key = r,g,b[,a] | key = v).
        // "eye_"/"hair_" keys are skipped here.
        private void ApplyMatCfg(Head hd, Material mat) {
            // A head without a config file keeps the material's defaults.
            if (hd.cfgPath == null) return;
            try {
                foreach (var line in File.ReadAllLines(hd.cfgPath)) {
                    // Lines are trimmed, and blank lines and lines starting with # are ignored.
                    var s = line.Trim(); if (s.Length == 0 || s.StartsWith("#")) continue;
                    // eq <= 0 drops lines with no '=' and lines whose key would be empty.
                    int eq = s.IndexOf('='); if (eq <= 0) continue;
                    string key = s.Substring(0, eq).Trim(), v = s.Substring(eq + 1).Trim();
                    if (key.StartsWith("eye_") || key.StartsWith("hair_")) continue;
                    try {
                        // The key is used verbatim as the shader property name. "_BaseColor = 1,
                        // 0.8, 0.7" gives Color(1, 0.8, 0.7, 1), and a fourth part sets alpha.
                        // "_Smoothness = 0.3" becomes a float. A value with commas but fewer than
                        // three parsable parts is dropped, not read as a float. Each line has its
                        // own try, so one bad property doesn't stop the rest.
                        if (v.Contains(",")) { var p = v.Split(','); if (p.Length >= 3 && Parse.F(p[0], out float rr) && Parse.F(p[1], out float gg) && Parse.F(p[2], out float bb)) { float aa = (p.Length > 3 && Parse.F(p[3], out float ax)) ? ax : 1f; mat.SetColor(key, new Color(rr, gg, bb, aa)); Plugin.Log.LogInfo($"[hh2] cfg uid={hd.uid}: {key} = {v}"); } }
                        else { if (Parse.F(v, out float f)) { mat.SetFloat(key, f); Plugin.Log.LogInfo($"[hh2] cfg uid={hd.uid}: {key} = {v}"); } }
                    } catch { }
                }
            } catch { }
        }

        // Lowercase a slot name to a slug: every non-alphanumeric run becomes '_', trimmed at both ends.
        private static string PreviewSlug(string slot) {
            // Example: "Full Beard (Long)" lowercases to "full beard (long)", becomes
            // "full_beard_long_", then trims to "full_beard_long". Null or empty gives "".
            if (string.IsNullOrEmpty(slot)) return "";
            return System.Text.RegularExpressions.Regex.Replace(slot.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        }

        // ====== In-game preview: the chosen face+hair+beard rebuilt as a detached GO on a dedicated
        // render layer, captured by a camera into a RenderTexture the UI shows. Cached by combination key. ======

        // Scene rig: camera + key light on PREVIEW_LAYER, RenderTexture target.
        private void PreviewEnsureRig() {
            // _pvRoot is the only guard, so if setup throws partway the rig is not rebuilt. That
            // is why callers also check _pvCam.
            if (_pvRoot != null) return;
            try {
                _pvRoot = new GameObject("HH2Preview");
                _pvRoot.transform.position = PREVIEW_POS;
                // This is the 256x256 default target with a 16-bit depth buffer. PreviewEnsureSize
                // replaces it when the UI asks for another size.
                _pvRt = new RenderTexture(256, 256, 16);
                var camGo = new GameObject("HH2PreviewCam");
                camGo.transform.SetParent(_pvRoot.transform, false);
                _pvCam = camGo.AddComponent<Camera>();
                // The camera sees only PREVIEW_LAYER, so the match scene stays out of the preview.
                // Every preview part must be put on that layer.
                _pvCam.cullingMask = 1 << PREVIEW_LAYER;
                _pvCam.clearFlags = CameraClearFlags.SolidColor;
                _pvCam.backgroundColor = new Color(0.12f, 0.12f, 0.14f, 1f);
                _pvCam.targetTexture = _pvRt;
                _pvCam.nearClipPlane = 0.05f; _pvCam.farClipPlane = 10f; _pvCam.fieldOfView = 28f;
                // The camera stays off until PreviewShow. PortraitExport renders explicitly with
                // Render().
                _pvCam.enabled = false;
                var lgo = new GameObject("HH2PreviewLight");
                lgo.transform.SetParent(_pvRoot.transform, false);
                lgo.transform.localRotation = Quaternion.Euler(35f, 200f, 0f);
                var l = lgo.AddComponent<Light>(); l.type = LightType.Directional; l.intensity = 1.4f;
                // The light reaches only preview-layer objects. It mainly matters when PreviewMat
                // falls back to the lit shader.
                l.cullingMask = 1 << PREVIEW_LAYER;
                lgo.layer = PREVIEW_LAYER;
            } catch (Exception e) { Plugin.Log.LogWarning($"[hh2/preview] rig: {e.GetType().Name} {e.Message}"); }
        }
        // Resize the preview RenderTexture on demand (clamped to 64..1024).
        public void PreviewEnsureSize(int w, int h) {
            // This builds the rig on first use and gives up if the camera could not be created.
            PreviewEnsureRig();
            if (_pvCam == null) return;
            // Example: a request of 2000x30 becomes 1024x64.
            w = Mathf.Clamp(w, 64, 1024); h = Mathf.Clamp(h, 64, 1024);
            // An unchanged size reuses the current target without reallocating.
            if (_pvRt != null && _pvRt.width == w && _pvRt.height == h) return;
            try {
                var old = _pvRt;
                _pvRt = new RenderTexture(w, h, 16);
                _pvCam.targetTexture = _pvRt;
                // The old target is released only after the camera points at the new one.
                if (old != null) { old.Release(); UnityEngine.Object.Destroy(old); }
                Plugin.Log.LogInfo($"[hh2/preview] target {w}x{h}");
            } catch (Exception e) { Plugin.Log.LogWarning($"[hh2/preview] resize: {e.GetType().Name} {e.Message}"); }
        }

        // Unlit texture material for a preview part.
        private Material PreviewMat(string pngPath, Color tint) { return PreviewMat(pngPath, tint, false); }
        /// <summary>
        /// Shader choice falls back from URP Unlit to _urpLit to the legacy Unlit/Texture. With
        /// none available it returns null and the part is skipped.
        /// </summary>
        private Material PreviewMat(string pngPath, Color tint, bool cutout) {
            Material mat = null;
            try {
                var sh = Shader.Find("Universal Render Pipeline/Unlit");
                if (sh == null) sh = _urpLit;
                if (sh == null) sh = Shader.Find("Unlit/Texture");
                if (sh == null) return null;
                // Every material, texture and mesh made for the preview goes into _pvOwned so
                // PreviewFreeParts can destroy it with the head.
                mat = new Material(sh); _pvOwned.Add(mat);
                if (File.Exists(pngPath)) {
                    // The texture is registered before loading, so it is freed even if decoding
                    // fails. A missing PNG leaves the material tinted but untextured.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, true); _pvOwned.Add(t);
                    ImageConversion.LoadImage(t, File.ReadAllBytes(pngPath));
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", t);
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", t);
                    mat.mainTexture = t;
                }
                // URP shaders take the tint through _BaseColor, and others use mat.color.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint); else mat.color = tint;
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
                // For URP, _Surface 0 selects the opaque surface type.
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f); // opaque
                // cut-out parts (hair + beard) use alpha clipping
                if (cutout) {
                    // Hair and beard drop pixels with alpha below 0.4. Non-cutout parts explicitly
                    // turn clipping off.
                    if (mat.HasProperty("_AlphaClip")) { mat.SetFloat("_AlphaClip", 1f); mat.EnableKeyword("_ALPHATEST_ON"); }
                    if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.4f);
                } else if (mat.HasProperty("_AlphaClip")) { mat.SetFloat("_AlphaClip", 0f); mat.DisableKeyword("_ALPHATEST_ON"); }
            } catch { }
            // If an exception occurs after the material is created, it is still returned even
            // though it is partly set up.
            return mat;
        }

        // One preview piece: a rigid mesh child of the head root on the preview layer.
        private void PreviewAddPart(string binPath, Material mat) {
            // A part without a material or a .bin file is skipped, so the head can lack any piece.
            if (mat == null || !File.Exists(binPath)) return;
            Mesh m = null; try { m = BuildRigidMesh(binPath); } catch { }
            if (m == null) return;
            _pvOwned.Add(m);
            var go = new GameObject("HH2PreviewPart"); go.layer = PREVIEW_LAYER;
            // The part is parented to _pvHead, so PreviewShow must create the head before adding
            // parts.
            go.transform.SetParent(_pvHead.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // Build (or refresh) the head for the current choice; hairColor tints hair and beard.
        public void PreviewShow(long faceUid, long hairUid, string beardSlug, int skin, Color hairColor) {
            try {
                PreviewEnsureRig();
                if (_pvRoot == null) return;
                // The key holds every input, with hairColor included through its string form. If
                // the key is unchanged and the head still exists, the call only re-enables the
                // camera.
                var key = $"{faceUid}|{hairUid}|{beardSlug}|{skin}|{hairColor}";
                if (key == _pvKey && _pvHead != null) { if (_pvCam != null) _pvCam.enabled = true; return; }
                _pvKey = key;
                if (_pvHead != null) { try { UnityEngine.Object.Destroy(_pvHead); } catch { } }
                // This frees the previous head's meshes, materials and textures before building
                // new ones.
                PreviewFreeParts();
                _pvHead = new GameObject("HH2PreviewHead");
                _pvHead.layer = PREVIEW_LAYER;
                _pvHead.transform.SetParent(_pvRoot.transform, false);
                // The current turntable yaw is reused, so rebuilding doesn't snap the rotation.
                _pvHead.transform.localRotation = Quaternion.Euler(0f, _pvYaw, 0f);
                // The preview always reads from the "heads" folder, never "heads2".
                var dir = Path.Combine(Paths.GameRootPath, "heads");
                // Example: skin 10 gives v = 1, skin 20 gives 0.5, and skin 30 or more gives 0.
                // Values below 10 clamp to full brightness.
                float v = Mathf.Clamp01(1f - (skin - 10) * 0.05f);   // skin tone: higher value = darker
                var tone = new Color(v, v, v, 1f);
                var faceMat = PreviewMat(Path.Combine(dir, $"{faceUid}.png"), tone);
                PreviewAddPart(Path.Combine(dir, $"{faceUid}.bin"), faceMat);
                if (hairUid > 0) {
                    // Alpha is forced to 1 so the hair colour never changes which pixels the
                    // cutout removes.
                    var hairMat = PreviewMat(Path.Combine(dir, $"{hairUid}_hair.png"), new Color(hairColor.r, hairColor.g, hairColor.b, 1f), true);
                    PreviewAddPart(Path.Combine(dir, $"{hairUid}_hair.bin"), hairMat);
                }
                if (!string.IsNullOrEmpty(beardSlug)) {
                    var beardMat = PreviewMat(Path.Combine(dir, $"bl_{beardSlug}.png"), new Color(hairColor.r, hairColor.g, hairColor.b, 1f), true);
                    PreviewAddPart(Path.Combine(dir, $"bl_{beardSlug}.bin"), beardMat);
                }
                // Auto-frame: centre on the head geometry, pull back along +z until ~2.2x radius fits.
                var mrs = _pvHead.GetComponentInChildren<MeshRenderer>();
                if (mrs != null && _pvCam != null) {
                    var b = mrs.bounds;
                    // The bounds centre is in world space, so it is converted to head-local space.
                    // Shifting each child by it centres the geometry on the head's pivot, so the
                    // turntable spins around the head itself.
                    var localC = _pvHead.transform.InverseTransformPoint(b.center);
                    for (int c = 0; c < _pvHead.transform.childCount; c++)
                        _pvHead.transform.GetChild(c).localPosition -= localC;
                    // Example: an extents magnitude of 0.15 puts the camera 0.33 away, and very
                    // small heads stay at least 0.25 away. The camera sits on world +z from the
                    // root and looks back at it.
                    float dist = Mathf.Max(0.25f, b.extents.magnitude * 2.2f);
                    _pvCam.transform.position = _pvRoot.transform.position + new Vector3(0f, 0f, dist);
                    _pvCam.transform.LookAt(_pvRoot.transform.position);
                }
                if (_pvCam != null) _pvCam.enabled = true;
            } catch (Exception e) { Plugin.Log.LogWarning($"[hh2/preview] show: {e.GetType().Name} {e.Message}"); }
        }

        // The render target for the UI overlay to display.
        public Texture PreviewTexture() { return _pvRt; }

        // Where FM looks for person portraits.
        private static string PortraitRoot() {
            try {
                var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // A null return means no portrait location is available, so export gives up.
                if (string.IsNullOrEmpty(docs)) return null;
                return Path.Combine(docs, "Sports Interactive", "Football Manager 26", "graphics", "pictures", "person");
            } catch { return null; }
        }

        // Export the currently previewed head as a portrait: re-shot facing the camera on a
        // transparent background. Returns the written .png path or null.
        public string PortraitExport(long uid, int size) {
            // Export needs a positive uid and a head already built by PreviewShow.
            if (uid <= 0 || _pvRoot == null || _pvCam == null || _pvHead == null) return null;
            var root = PortraitRoot();
            if (root == null) return null;
            // Rotation, camera target, background and the active RenderTexture are saved so the
            // finally block can restore them on every exit, including an empty encode.
            var savedRot = _pvHead.transform.localRotation;
            var savedTarget = _pvCam.targetTexture; var savedBg = _pvCam.backgroundColor;
            var savedActive = RenderTexture.active;
            RenderTexture snap = null; Texture2D png = null;
            try {
                Directory.CreateDirectory(root);
                // A fixed yaw replaces the turntable angle, so portraits don't depend on when they
                // are taken.
                _pvHead.transform.localRotation = Quaternion.Euler(0f, 180f, 0f); // faces the camera
                // A zero-alpha clear, with the rig's SolidColor clear flags, leaves everything
                // outside the head transparent in the PNG.
                _pvCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // size is used as given, without the 64..1024 clamp of the on-screen target.
                snap = new RenderTexture(size, size, 16, RenderTextureFormat.ARGB32);
                _pvCam.targetTexture = snap;
                // Render() draws one frame even though the camera is disabled. ReadPixels then
                // reads from whichever RenderTexture is active.
                _pvCam.Render();
                RenderTexture.active = snap;
                png = new Texture2D(size, size, TextureFormat.ARGB32, false);
                png.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                png.Apply();
                var bytes = ImageConversion.EncodeToPNG(png);
                if (bytes == null || bytes.Length == 0) return null;
                // The file is named after the uid, so exporting again overwrites it.
                var path = Path.Combine(root, uid + ".png");
                File.WriteAllBytes(path, bytes);
                // The config is regenerated only after the PNG is written, so the new file is
                // listed.
                PortraitWriteConfig(root);
                Plugin.Log.LogInfo($"[hh2/portrait] uid={uid} -> {path} ({bytes.Length / 1024} KB)");
                return path;
            } catch (Exception e) { Plugin.Log.LogWarning($"[hh2/portrait] export: {e.GetType().Name} {e.Message}"); return null; }
            finally {
                RenderTexture.active = savedActive;
                if (_pvCam != null) { _pvCam.targetTexture = savedTarget; _pvCam.backgroundColor = savedBg; }
                if (_pvHead != null) _pvHead.transform.localRotation = savedRot;
                // The temporary texture and RenderTexture are freed after the camera's own target
                // has been restored.
                if (png != null) { try { UnityEngine.Object.Destroy(png); } catch { } }
                if (snap != null) { try { snap.Release(); UnityEngine.Object.Destroy(snap); } catch { } }
            }
        }

        // config.xml mapping every portrait in the folder; rewritten on each export so new
        // portraits are picked up
        private static void PortraitWriteConfig(string root) {
            try {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("<record>");
                sb.AppendLine("  <boolean id=\"preload\" value=\"false\"/>");
                sb.AppendLine("  <boolean id=\"amap\" value=\"false\"/>");
                sb.AppendLine("  <list id=\"maps\">");
                // Every PNG in the folder is listed, including ones not written by this code.
                // Sorting keeps the file's order stable between rewrites.
                var files = Directory.GetFiles(root, "*.png"); Array.Sort(files);
                foreach (var f in files) {
                    var id = Path.GetFileNameWithoutExtension(f);
                    // Each entry maps a file's base name, usually a uid, to its path under
                    // graphics/pictures/person.
                    sb.AppendLine($"    <record from=\"{id}\" to=\"graphics/pictures/person/{id}\"/>");
                }
                sb.AppendLine("  </list>");
                sb.AppendLine("</record>");
                File.WriteAllText(Path.Combine(root, "config.xml"), sb.ToString());
            } catch (Exception e) { Plugin.Log.LogWarning($"[hh2/portrait] config: {e.GetType().Name} {e.Message}"); }
        }

        // Slow turntable while visible.
        public void PreviewTick() {
            try {
                if (_pvHead == null) return;
                // It turns at 30 degrees per second on unscaled time, so pausing or time scale
                // doesn't stop it. The yaw carries over into the next PreviewShow.
                _pvYaw += Time.unscaledDeltaTime * 30f;
                _pvHead.transform.localRotation = Quaternion.Euler(0f, _pvYaw, 0f);
            } catch { }
        }

        // The meshes, materials and textures built for the destroyed preview head.
        private void PreviewFreeParts() {
            // Each owned object is destroyed separately, so one failure doesn't leave the rest
            // alive. The list is then emptied for the next head.
            foreach (var o in _pvOwned) { try { UnityEngine.Object.Destroy(o); } catch { } }
            _pvOwned.Clear();
        }

        // Park the preview: camera off, head and its parts removed (RT can stay).
        public void PreviewHide() {
            try {
                // The RenderTexture is kept for reuse. Clearing _pvKey forces the next PreviewShow
                // to rebuild even for the same choice.
                if (_pvCam != null) _pvCam.enabled = false;
                if (_pvHead != null) { UnityEngine.Object.Destroy(_pvHead); _pvHead = null; }
                PreviewFreeParts();
                _pvKey = null;
            } catch { }
        }
    }
}
