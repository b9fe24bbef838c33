/*
 * Builds the replacement head's face and hair materials, rigid meshes and hair alpha, and hides
 * the game's own head parts on a player model. LoadV1Material and LoadHairMaterial both start from
 * BaseHeadMaterial of the face renderer. They then load each texture named on the Head record,
 * trying the Bake.TryLoad cache before decoding the PNG, and bind it under several shader property
 * names. Every texture they load is added to hd.ownedTextures. HideFmParts switches off the game's
 * face, hair, brow and lash renderers, records them in hd.hiddenR, and moves kept eyes relative to
 * a base pose cached in _fmEyeBase. MakeHairEdgeMaterial derives a transparent layer from the
 * finished hair material, and most failures are swallowed per step or logged with a null result.
 */
using System;
using System.IO;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using FM.Match;   // PlayerVisuals3D

namespace HeadHunter2;

public partial class HeadHunter2Behaviour : MonoBehaviour {
    // build the face material from the base head material plus the exported
    // albedo (with baked emission), normal and gloss maps
    private Material LoadV1Material(Head hd, SkinnedMeshRenderer face) {
        // Any exception escaping the steps below is logged with the head uid and yields null, so
        // the caller gets either a fully configured material or nothing.
        try {
            // Nothing else is attempted without a base material, so every later SetTexture or
            // SetFloat acts on this object.
            var faceMat = BaseHeadMaterial(face);
            if (faceMat == null) return null;
            var lowMem = false; int maxF = 1024;
            // Config is read inside a try so that an unreadable setting leaves the defaults: full
            // quality with a 1024 cap. Low-memory mode swaps in MaxFaceSize as the cap and skips
            // the normal and gloss maps below.
            try { lowMem = Plugin.LowMemory.Value; maxF = lowMem ? Plugin.MaxFaceSize.Value : 1024; } catch { }
            {
                if (File.Exists(hd.png)) {
                    // cached texture first, else decode the PNG here
                    Texture2D bt = Bake.TryLoad(hd.png, maxF, false);
                    // The 2x2 RGBA32 texture with mipmaps is only a placeholder, because LoadImage
                    // replaces its size with the PNG's. On a failed decode it is destroyed and set
                    // to null, so the face simply gets no albedo.
                    if (bt == null) { bt = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (!ImageConversion.LoadImage(bt, File.ReadAllBytes(hd.png))) { try { Destroy(bt); } catch { } bt = null; }
                        else { bt = CapTexture(bt, maxF); FinalizeTex(bt, hd.png, maxF, false); } }
                    if (bt != null) {
                        // Recorded on the head along with every other texture this file creates,
                        // so the head record keeps a reference to all of them.
                        hd.ownedTextures.Add(bt);
                        // The same texture is bound as _BaseMap, _MainTex and mainTexture, each in
                        // its own try, so one failing assignment does not skip the others.
                        try { faceMat.SetTexture("_BaseMap", bt); } catch { }
                        try { faceMat.SetTexture("_MainTex", bt); } catch { }
                        try { faceMat.mainTexture = bt; } catch { }
                        try {
                            faceMat.EnableKeyword("_EMISSION");
                            faceMat.SetTexture("_EmissionMap", bt);
                            // The albedo doubles as the emission map at a 0.55 grey, so its baked
                            // lighting still shows through scene lighting.
                            faceMat.SetColor("_EmissionColor", new Color(0.55f, 0.55f, 0.55f));
                        } catch { }
                    }
                }
                // scanned normal map keeps raised detail
                if (!lowMem && hd.faceNrmPng != null && File.Exists(hd.faceNrmPng)) {
                    Texture2D nt = Bake.TryLoad(hd.faceNrmPng, maxF, true);
                    // The fifth constructor argument makes this texture linear, because normal
                    // data must not be treated as sRGB colour; the gloss and detail loaders below
                    // do the same.
                    if (nt == null) { nt = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
                        if (!ImageConversion.LoadImage(nt, File.ReadAllBytes(hd.faceNrmPng))) { try { Destroy(nt); } catch { } nt = null; }
                        else { nt = CapTexture(nt, maxF); FinalizeTex(nt, hd.faceNrmPng, maxF, true); } }
                    if (nt != null) {
                        hd.ownedTextures.Add(nt);
                        try { faceMat.SetTexture("_BumpMap", nt); } catch { }
                        try { faceMat.SetFloat("_BumpScale", 1f); } catch { }
                        try { faceMat.EnableKeyword("_NORMALMAP"); } catch { }
                    }
                }
                // These are the defaults when no gloss map binds. A bound map raises _Smoothness
                // to 1 so the map alone sets the per-pixel value.
                try { faceMat.SetFloat("_Smoothness", 0.3f); } catch { }
                try { faceMat.SetFloat("_Metallic", 0f); } catch { }
                // scanned smoothness map drives specular
                if (!lowMem && hd.faceSrmPng != null && File.Exists(hd.faceSrmPng)) {
                    Texture2D st = Bake.TryLoad(hd.faceSrmPng, maxF, true);
                    if (st == null) { st = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
                        if (!ImageConversion.LoadImage(st, File.ReadAllBytes(hd.faceSrmPng))) { try { Destroy(st); } catch { } st = null; }
                        else { st = CapTexture(st, maxF); FinalizeTex(st, hd.faceSrmPng, maxF, true); } }
                    if (st != null) {
                        hd.ownedTextures.Add(st);
                        try { faceMat.SetTexture("_MetallicGlossMap", st); } catch { }
                        try { faceMat.SetTexture("_MetallicSpecGlossMap", st); } catch { }
                        try { faceMat.EnableKeyword("_METALLICSPECGLOSSMAP"); } catch { }
                        try { faceMat.SetFloat("_Smoothness", 1f); } catch { }
                        try { faceMat.SetFloat("_GlossMapScale", 1f); } catch { }
                    }
                }
                // glossy-metal safety (default on)
                if (Plugin.FaceSafeMaterial == null || Plugin.FaceSafeMaterial.Value) {
                    try { faceMat.DisableKeyword("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A"); } catch { }
                    try { faceMat.SetFloat("_WorkflowMode", 1f); } catch { }
                    try { faceMat.DisableKeyword("_SPECULAR_SETUP"); } catch { }
                    try { faceMat.SetFloat("_Metallic", 0f); } catch { }
                    try {
                        faceMat.SetFloat("_EnvironmentReflections", 0f);
                        faceMat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                    } catch { }
                }
                // _Cull 0 turns culling off, so back faces of the face mesh are drawn too.
                try { faceMat.SetFloat("_Cull", 0f); } catch { }   // double-sided
                return faceMat;
            }
        } catch (Exception e) { Plugin.Log.LogWarning($"[hh2] LoadV1Material uid={hd.uid}: {e.GetType().Name} {e.Message}"); return null; }
    }
    // hide the FM's face part, hair, brows and lashes, plus the base eyes when
    // our head has its own eyes -- toggled via forceRenderingOff, nothing
    // destroyed. Otherwise kept FM eyes get the head's eye offset/scale.
    private void HideFmParts(Head hd, SkinnedMeshRenderer face) {
        try {
            // Only renderers under the same PlayerVisuals3D ancestor as the face are touched;
            // without one the method does nothing.
            var pv = face.GetComponentInParent<PlayerVisuals3D>();
            if (pv == null) return;
            // The true argument includes inactive children, so parts that are currently disabled
            // are hidden as well.
            foreach (var rr in pv.GetComponentsInChildren<Renderer>(true)) {
                if (rr == null) continue;
                string gn = null;
                try { gn = rr.gameObject.name; } catch { }
                if (gn != null && gn.StartsWith("HH2")) continue;  // our own objects
                // A null name becomes an empty string, which matches none of the tests and leaves
                // the renderer alone.
                string lo = gn?.ToLower() ?? "";
                // Names such as "eyebrow" or "eyelash" contain "eye" but are excluded here; they
                // are still hidden by the brow and lash tests.
                bool isEye = lo.Contains("eye") && !lo.Contains("brow") && !lo.Contains("lash");
                // Face, hair, brow and lash renderers are always hidden. Eye renderers are hidden
                // only when the replacement head brings its own eyes.
                if ((lo.Contains("face_male") || lo.Contains("hair") || lo.Contains("brow") || lo.Contains("lash")
                     || (hd.hasEyes && isEye))) {
                    // forceRenderingOff keeps the renderer and its object alive, and hiddenR
                    // records which ones were switched off.
                    try { rr.forceRenderingOff = true; hd.hiddenR.Add(rr); } catch { }
                } else if (isEye && hd.fmEyes) {
                    // keep the FM eyes, moved/scaled to fit our head
                    if (hd.fmEyeOff != Vector3.zero || hd.fmEyeScale != 1f)
                        try {
                            var et = rr.transform;
                            // The first visit stores the eye's original local position and scale
                            // per transform. Later calls rebuild from that base, so offsets never
                            // accumulate: a base of (0,1,0) with offset (0,0.01,0) gives
                            // (0,1.01,0) on every call.
                            if (!_fmEyeBase.TryGetValue(et, out var b)) _fmEyeBase[et] = b = (et.localPosition, et.localScale);
                            et.localPosition = b.pos + hd.fmEyeOff;
                            if (hd.fmEyeScale != 1f) et.localScale = b.scale * hd.fmEyeScale;
                        } catch { }
                }
            }
        } catch {}
    }

    // parse our rigid export: 12-byte header ([int vertCount][int idxCount]...)
    // then 32B/vert (pos,normal,uv) then int32 indices -> rigid Mesh
    private Mesh BuildRigidMesh(string path) {
        try {
            var bytes = File.ReadAllBytes(path);
            // The header holds the vertex count at byte 0 and the index count at byte 4; bytes 8
            // to 11 are not read.
            int vc = BitConverter.ToInt32(bytes, 0), ic = BitConverter.ToInt32(bytes, 4);
            // Each vertex takes 32 bytes: three floats of position, three of normal and two of UV.
            // For example, 100 vertices put the indices at 12 + 3200 = 3212.
            int vbase = 12, ibase = vbase + vc * 32;
            // The 4L makes the length check use long arithmetic. With 100 vertices and 300
            // indices, the file needs at least 3212 + 1200 = 4412 bytes or null is returned.
            if (vc <= 0 || ic <= 0 || bytes.Length < ibase + ic * 4L) return null;
            var verts = new Il2CppStructArray<Vector3>(vc);
            var norms = new Il2CppStructArray<Vector3>(vc);
            var uvs = new Il2CppStructArray<Vector2>(vc);
            for (int i = 0; i < vc; i++) {
                int o = vbase + i * 32;
                verts[i] = new Vector3(BitConverter.ToSingle(bytes, o), BitConverter.ToSingle(bytes, o + 4), BitConverter.ToSingle(bytes, o + 8));
                norms[i] = new Vector3(BitConverter.ToSingle(bytes, o + 12), BitConverter.ToSingle(bytes, o + 16), BitConverter.ToSingle(bytes, o + 20));
                uvs[i] = new Vector2(BitConverter.ToSingle(bytes, o + 24), BitConverter.ToSingle(bytes, o + 28));
            }
            var tris = new Il2CppStructArray<int>(ic);
            for (int i = 0; i < ic; i++) tris[i] = BitConverter.ToInt32(bytes, ibase + i * 4);
            // More than 65535 vertices need 32-bit indices. indexFormat is set first in the
            // initializer because Unity rejects triangle indices that the current format cannot
            // hold.
            var m = new Mesh { indexFormat = vc > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16, vertices = verts, normals = norms, uv = uvs, triangles = tris };
            // Bounds are recomputed from the loaded vertices so culling uses the mesh's real
            // extent.
            m.RecalculateBounds();
            return m;
        } catch (Exception e) { Plugin.Log.LogWarning($"[hh2] BuildRigidMesh {path}: {e.GetType().Name} {e.Message}"); return null; }
    }
    // hair card material: a copy of the base head material with the exported
    // albedo (+ baked emission), normal, gloss and detail maps, alpha-tested
    // cutout and double-sided.
    private Material LoadHairMaterial(Head hd, SkinnedMeshRenderer face) {
        try {
            var hmat = BaseHeadMaterial(face);
            if (hmat == null) return null;
            bool tiled = false;
            {
                // When the tuner flags this hair uid with SkipCompressFor, the cache is bypassed
                // and the PNG is decoded directly.
                if (hd.hairPng != null && File.Exists(hd.hairPng)) {
                    // per-hair skip-compress decodes the PNG directly
                    Texture2D bt = HairTuner.SkipCompressFor(hd.uid)
                                    ? null : Bake.TryLoad(hd.hairPng, 0, false);
                    if (bt == null) { bt = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (!ImageConversion.LoadImage(bt, File.ReadAllBytes(hd.hairPng))) { try { Destroy(bt); } catch { } bt = null; }
                        else FinalizeHairTex(bt, 0.5f, hd.hairPng, 0, hd.uid); }
                    if (bt != null) {
                        // only CARD textures (short side <512) get repeat tiling;
                        // full-size hair bakes stay as exported
                        tiled = Mathf.Min(bt.width, bt.height) < 512;
                        if (tiled) {
                            bt.wrapMode = TextureWrapMode.Repeat;
                            var ts = new Vector2(hd.hairTile, hd.hairTile);
                            try { hmat.SetTextureScale("_BaseMap", ts); } catch { }
                            try { hmat.SetTextureScale("_MainTex", ts); } catch { }
                            try { hmat.mainTextureScale = ts; } catch { }
                        }
                        hd.ownedTextures.Add(bt);
                        try { hmat.SetTexture("_BaseMap", bt); } catch { }
                        try { hmat.SetTexture("_MainTex", bt); } catch { }
                        try { hmat.mainTexture = bt; } catch { }
                        try {   // baked lighting as emission
                            hmat.EnableKeyword("_EMISSION");
                            hmat.SetTexture("_EmissionMap", bt);
                            // Emission strength is the head's hairEmis times the global tuner
                            // scale; 0.8 times 0.5 gives a 0.4 grey.
                            float v = hd.hairEmis * HairTuner.EmisScale;
                            hmat.SetColor("_EmissionColor", new Color(v, v, v));
                        } catch { }
                    }
                }
                if (hd.hairNrmPng != null && File.Exists(hd.hairNrmPng)) {
                    Texture2D nt = Bake.TryLoad(hd.hairNrmPng, 0, true);
                    if (nt == null) { nt = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
                        if (!ImageConversion.LoadImage(nt, File.ReadAllBytes(hd.hairNrmPng))) { try { Destroy(nt); } catch { } nt = null; }
                        else FinalizeTex(nt, hd.hairNrmPng, 0, true); }
                    if (nt != null) {
                        // The normal map repeats only when the albedo was tiled. Its scale is
                        // copied from _BaseMap so normals line up with the albedo.
                        if (tiled) nt.wrapMode = TextureWrapMode.Repeat;
                        hd.ownedTextures.Add(nt);
                        try { hmat.SetTexture("_BumpMap", nt); } catch { }
                        try { hmat.SetTextureScale("_BumpMap", hmat.GetTextureScale("_BaseMap")); } catch { }
                        try { hmat.SetFloat("_BumpScale", 1f); } catch { }
                        try { hmat.EnableKeyword("_NORMALMAP"); } catch { }
                    }
                }
                bool lowm = false; int maxHi = 1024;
                try { lowm = Plugin.LowMemory.Value; maxHi = lowm ? Plugin.MaxFaceSize.Value : 1024; } catch { }
                // The specular workflow is chosen only outside low-memory mode, with the tuner's
                // SpecWorkflow on and a specular map path set. Otherwise the metallic map is used,
                // and low memory uses no gloss map at all.
                bool spec = !lowm && HairTuner.SpecWorkflow && hd.hairSrmSpecPng != null;
                string gloss = lowm ? null : (spec ? hd.hairSrmSpecPng : hd.hairSrmPng);
                // If the chosen map file is missing, the other workflow's map is tried and the
                // workflow flips with it. For example, a missing spec file with an existing
                // hairSrmPng gives gloss = hairSrmPng and spec = false.
                if (!lowm && (gloss == null || !File.Exists(gloss))) {   // the other workflow's map on a miss
                    string alt = spec ? hd.hairSrmPng : hd.hairSrmSpecPng;
                    if (alt != null && File.Exists(alt)) { gloss = alt; spec = !spec; }
                }
                bool hasGloss = false;
                if (gloss != null && File.Exists(gloss)) {
                    Texture2D st = Bake.TryLoad(gloss, maxHi, true);
                    if (st == null) { st = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
                        if (!ImageConversion.LoadImage(st, File.ReadAllBytes(gloss))) { try { Destroy(st); } catch { } st = null; }
                        else { st = CapTexture(st, maxHi); FinalizeTex(st, gloss, maxHi, true); } }
                    if (st != null) {
                        hasGloss = true;
                        if (tiled) st.wrapMode = TextureWrapMode.Repeat;
                        hd.ownedTextures.Add(st);
                        // _WorkflowMode 0 plus _SPECULAR_SETUP selects specular; the else branch
                        // sets 1 and clears the keyword. Both enable _METALLICSPECGLOSSMAP so the
                        // bound map is sampled.
                        if (spec) {   // SPECULAR WORKFLOW
                            try { hmat.SetFloat("_WorkflowMode", 0f); } catch { }
                            try { hmat.EnableKeyword("_SPECULAR_SETUP"); } catch { }
                            try { hmat.SetTexture("_SpecGlossMap", st); } catch { }
                            try { hmat.SetTextureScale("_SpecGlossMap", hmat.GetTextureScale("_BaseMap")); } catch { }
                            try {
                                hmat.EnableKeyword("_METALLICSPECGLOSSMAP");
                            } catch { }
                        } else {   // METALLIC WORKFLOW (default)
                            try { hmat.SetFloat("_WorkflowMode", 1f); } catch { }
                            try { hmat.DisableKeyword("_SPECULAR_SETUP"); } catch { }
                            try { hmat.SetTexture("_MetallicGlossMap", st); } catch { }
                            try { hmat.SetTexture("_MetallicSpecGlossMap", st); } catch { }
                            try { hmat.SetTextureScale("_MetallicGlossMap", hmat.GetTextureScale("_BaseMap")); } catch { }
                            try {
                                hmat.EnableKeyword("_METALLICSPECGLOSSMAP");
                            } catch { }
                        }
                        try { hmat.SetFloat("_GlossMapScale", 1f); } catch { }   // map-driven smoothness
                    }
                }
                // These flags record on the head whether a gloss map and a detail map actually
                // bound. The detail flag is cleared before the attempt, so a failed load leaves it
                // false.
                hd.hairGlossBound = hasGloss;
                hd.hairDetBound = false;
                if (!lowm && HairTuner.DetailLayer && hd.hairDetPng != null && File.Exists(hd.hairDetPng)) {   // detail layer
                    Texture2D dt = Bake.TryLoad(hd.hairDetPng, maxHi, true);
                    if (dt == null) { dt = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
                        if (!ImageConversion.LoadImage(dt, File.ReadAllBytes(hd.hairDetPng))) { try { Destroy(dt); } catch { } dt = null; }
                        else { dt = CapTexture(dt, maxHi); FinalizeTex(dt, hd.hairDetPng, maxHi, true); } }
                    if (dt != null) {
                        hd.hairDetBound = true;
                        // The detail map always repeats, whether or not the albedo was tiled.
                        dt.wrapMode = TextureWrapMode.Repeat;
                        hd.ownedTextures.Add(dt);
                        try { hmat.SetTexture("_DetailAlbedoMap", dt); } catch { }
                        try {   // explicit tile like BaseMap (5 when unset)
                            // A hairTile of zero or less falls back to 5 for the detail scale.
                            float tt = hd.hairTile <= 0f ? 5f : hd.hairTile;
                            hmat.SetTextureScale("_DetailAlbedoMap", new Vector2(tt, tt));
                            hmat.SetTextureOffset("_DetailAlbedoMap", Vector2.zero);
                        } catch { }
                        try { hmat.SetFloat("_DetailAlbedoMapScale", HairTuner.DetailScale); } catch { }
                        try { hmat.EnableKeyword("_DETAIL_MULX2"); } catch { }
                    }
                }
                // Alpha test with a 0.5 cutoff makes the material a cutout: pixels below half
                // alpha are discarded. _Surface 0 keeps it opaque.
                try { hmat.EnableKeyword("_ALPHATEST_ON"); } catch {}
                try { hmat.SetFloat("_AlphaClip", 1f); } catch {}
                try { hmat.SetFloat("_Cutoff", 0.5f); } catch {}
                try { hmat.SetColor("_BaseColor", hd.hairColor); } catch {}
                try { hmat.SetColor("_Color", hd.hairColor); } catch {}
                try { hmat.SetFloat("_Surface", 0f); } catch {}
                try { hmat.SetFloat("_Cull", 0f); } catch {}
                try {   // gloss map present -> full smoothness scaled by the map
                    // With a gloss map, smoothness is 1 and the map scales it per pixel; without
                    // one, the head's own hairSmooth value applies.
                    hmat.SetFloat("_Smoothness", hasGloss ? 1f : hd.hairSmooth);
                } catch {}
                try { hmat.SetFloat("_Metallic", 0f); } catch {}   // hair isn't metal
                // specular highlights only with a gloss map, unless the tuner allows them without one
                bool wantSpecMats = HairTuner.Specular && (hasGloss || !HairTuner.SpecNeedsGloss);
                try { hmat.SetFloat("_SpecularHighlights", wantSpecMats ? 1f : 0f);
                    if (wantSpecMats) hmat.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
                    else hmat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                } catch {}
                try { hmat.SetFloat("_EnvironmentReflections", 0f); hmat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF"); } catch {}
                // 2450 is Unity's AlphaTest queue, so the cutout hair draws after ordinary opaque
                // geometry.
                try { hmat.renderQueue = 2450; } catch {}
                return hmat;
            }
        } catch (Exception e) { Plugin.Log.LogWarning($"[hh2] LoadHairMaterial uid={hd.uid}: {e.GetType().Name} {e.Message}"); return null; }

    }
    // edge layer: a transparent copy of the hair core material with scaled
    // emission, drawn after the opaque core. Fail -> null (nothing attached).
    private Material MakeHairEdgeMaterial(Material core) {
        try {
            // The Material copy constructor takes all of the core's textures, keywords and values,
            // so only the transparency settings and emission differ.
            var m = new Material(core);
            try {
                // Edge emission is the core's emission colour times EdgeEmisScale; a failed read
                // keeps the copied colour.
                var ec = core.GetColor("_EmissionColor") * HairTuner.EdgeEmisScale;
                m.SetColor("_EmissionColor", ec);
            } catch {}
            // transparent override: keywords plus explicit blend/ZWrite
            try { m.DisableKeyword("_ALPHATEST_ON"); } catch {}
            // Clearing alpha clip keeps soft, partially transparent edge pixels instead of
            // discarding them.
            try { m.SetFloat("_AlphaClip", 0f); } catch {}
            try { m.SetFloat("_Surface", 1f); } catch {}
            try { m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); } catch {}
            try { m.SetFloat("_SrcBlend", 5f); } catch {}                // SrcAlpha
            try { m.SetFloat("_DstBlend", 10f); } catch {}               // OneMinusSrcAlpha
            // With depth writes off, the translucent edge does not hide hair behind it.
            try { m.SetFloat("_ZWrite", 0f); } catch {}
            try { m.SetOverrideTag("RenderType", "Transparent"); } catch {}
            // Queue 3000 is Unity's Transparent queue, later than the core's 2450.
            try { m.renderQueue = 3000; } catch {}
            return m;                                                  // draws AFTER the opaque core
        } catch (Exception e) { Plugin.Log.LogWarning($"[hh2] MakeHairEdgeMaterial: {e.GetType().Name} {e.Message}"); return null; }
    }
    // bake alpha remap around threshold T (clamped to 0.02..0.98):
    // A >= T -> 0.5+0.5*(A-T)/(1-T), below the threshold -> 0.5*A/T.
    private void BakeHairAlpha(Texture2D t, float hairAt) {
        try {
            // Clamping keeps both A/thr and (1 - thr) away from zero, so neither division can blow
            // up.
            float thr = Mathf.Clamp(hairAt, 0.02f, 0.98f);
            var px = t.GetPixels32();
            for (int i = 0; i < px.Length; i++) {
                var c = px[i];
                float A = c.a / 255f;
                // The threshold always maps to 0.5, which is the cutoff LoadHairMaterial uses.
                // With thr 0.2, an A of 0.1 becomes 0.25 and an A of 0.6 becomes 0.5 + 0.5*0.4/0.8
                // = 0.75; with thr 0.5 the mapping is the identity.
                float mapped = A < thr ? 0.5f * (A / thr) : 0.5f + 0.5f * (A - thr) / (1f - thr);
                // For example, 0.75 * 255 = 191.25 rounds to 191, and the clamp keeps the byte
                // within 0..255.
                c.a = (byte)Mathf.Clamp(Mathf.RoundToInt(mapped * 255f), 0, 255);
                px[i] = c;
            }
            t.SetPixels32(px);
            // Apply(false, false) uploads the pixels without regenerating mipmaps and keeps the
            // texture readable on the CPU.
            t.Apply(false, false);
        } catch (Exception e) { Plugin.Log.LogWarning($"[hh2] BakeHairAlpha: {e.GetType().Name} {e.Message}"); }
    }
}
