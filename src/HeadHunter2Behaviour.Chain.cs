/*
 * Builds and attaches a replacement head to a player model: it finds the body transform, loads a
 * four-bone skinned mesh from a binary file, and gives it a material. The renderer's four bones
 * are either taken from the source face renderer's bone list or created as empty transforms under
 * the body. Skull, hair, hair-edge and eye objects are then parented under the last bone so they
 * follow it rigidly. Mesh and materials are cached on the Head object and reused on later spawns,
 * while the GameObjects are made fresh each time. Any exception during spawning tears the head
 * down and logs a warning.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using FM.Match;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace HeadHunter2;
public partial class HeadHunter2Behaviour : MonoBehaviour
{
    /// <summary>
    /// The body comes from pv, or else from the nearest PlayerVisuals3D above face; if neither is
    /// found nothing is built. Mesh and material are loaded only when hd has none cached, so a
    /// respawn reuses them.
    /// </summary>
    private void SpawnChain(Head hd,
        PlayerVisuals3D pv,
        SkinnedMeshRenderer face)
    {
        try
        {
            Transform body = null;
            try { if (pv != null) body = pv.transform; } catch { }
            if (body == null)
            {
                try
                {
                    pv = face.GetComponentInParent<PlayerVisuals3D>();
                    if (pv != null) body = pv.transform;
                } catch { }
            }
            if (body == null) return;
            hd.srcPv = pv;
            // The bind poses are read from the same file as the mesh and must be set before the
            // mesh is given to the renderer.
            if (hd.mesh == null)
            {
                Il2CppStructArray<Matrix4x4> bind;
                hd.mesh = BuildChainMesh(hd.skinPath, out bind);
                if (hd.mesh == null) return;
                hd.mesh.bindposes = bind;
            }
            if (hd.mat == null)
            {
                hd.mat = LoadV1Material(hd, face);
                if (hd.mat != null) ApplyMatCfg(hd, hd.mat);
            }
            // Returning here, before any GameObject exists, leaves nothing behind to clean up.
            if (hd.mat == null) return;
            hd.go = new GameObject($"Head22_{hd.uid}");
            // Each spawned object copies the face's layer so cameras and culling treat it the same
            // as the face it replaces.
            try { hd.go.layer = face.gameObject.layer; } catch { }
            hd.go.transform.SetParent(body, false);
            hd.bones = new Transform[4];
            hd.boneBound = false;
            // With BoneBind on, the renderer reuses the face's own bones at the indices held in
            // CHAIN. Then DriveChain is not called at spawn, as the logged "set-and-forget"
            // suggests.
            if (Plugin.BoneBind.Value)
            {
                try
                {
                    var bs = face.bones;
                    int bn = bs != null ? bs.Length : 0;
                    // The first 12 bone names are logged once, the first time any face with bones
                    // is seen, as _bonesDumped is never reset here.
                    if (!_bonesDumped && bn > 0)
                    {
                        _bonesDumped = true;
                        var sb = new System.Text.StringBuilder($"[hh2] srcFace bones ({bn}):");
                        for (int i = 0; i < bn && i < 12; i++)
                        {
                            string on = "?";
                            try { on = bs[i] != null ? bs[i].name : "null"; } catch { }
                            sb.Append($" {i}={on}");
                        }
                        Plugin.Log.LogInfo(sb.ToString());
                    }
                    // All four CHAIN entries must index a non-null bone, or binding falls back to
                    // created bones; a partial match leaves boneBound false.
                    if (bn > CHAIN[3])
                    {
                        bool ok = true;
                        for (int i = 0; i < 4; i++)
                        {
                            var t = bs[CHAIN[i]];
                            if (t == null) { ok = false; break; }
                            hd.bones[i] = t;
                        }
                        hd.boneBound = ok;
                    }
                    if (!hd.boneBound) Plugin.Log.LogInfo($"[hh2] uid={hd.uid}: bone-bind unavailable (bones={bn}) — pose-texture drive");
                }
                catch { hd.boneBound = false; }
            }
            // Fallback: four empty transforms under the body stand in for the bones, and
            // DriveChain is called for them once the spawn finishes.
            if (!hd.boneBound)
                for (int i = 0; i < 4; i++)
                {
                    var bgo = new GameObject($"HH2Bone{i}_{hd.uid}");
                    bgo.transform.SetParent(body, false);
                    hd.bones[i] = bgo.transform;
                }

            var smr = hd.go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = hd.mesh;
            // Bone order matters: entry i here matches boneIndex i in the mesh's vertex weights
            // and bind pose i.
            var bonesArr = new Il2CppReferenceArray<Transform>(4);
            for (int i = 0; i < 4; i++) bonesArr[i] = hd.bones[i];
            smr.bones = bonesArr;
            smr.rootBone = hd.bones[3];
            // Skinned bounds then follow the bones each frame, so the head is not culled when the
            // bones carry it away from its original bounds.
            smr.updateWhenOffscreen = true;
            smr.sharedMaterial = hd.mat;
            hd.smr = smr;
            hd.srcFace = face;
            // Skull, hair and eye objects are plain MeshRenderers under bones[3], the root bone,
            // and they move with it. Each one is added to hd.childGos.
            if (hd.skullSkin != null && hd.mat != null)
            {
                if (hd.skullMesh == null) hd.skullMesh = BuildRigidMesh(hd.skullSkin);
                if (hd.skullMesh != null)
                {
                    var sgo = new GameObject($"HH2Skull_{hd.uid}");
                    try { sgo.layer = face.gameObject.layer; } catch { }
                    sgo.transform.SetParent(hd.bones[3], false);
                    hd.childGos.Add(sgo);
                    sgo.AddComponent<MeshFilter>().mesh = hd.skullMesh;
                    sgo.AddComponent<MeshRenderer>().sharedMaterial = hd.mat;
                }
            }
            // Hair: its own rigid mesh with a separate hair material.
            if (hd.hairSkin != null)
            {
                if (hd.hairMesh == null)
                {
                    // BuildRigidMesh runs once per Head; the result is reused by both the hair
                    // renderer and the edge renderer.
                    hd.hairMesh = BuildRigidMesh(hd.hairSkin);
                    // Static mesh, so tangents are recalculated once.
                    if (hd.hairMesh != null && HairTuner.Tangents)
                    {
                        try { hd.hairMesh.RecalculateTangents(); } catch { }
                    }
                }
                if (hd.hairMesh != null)
                {
                    var hgo = new GameObject($"HH2Hair_{hd.uid}");
                    try { hgo.layer = face.gameObject.layer; } catch { }
                    hgo.transform.SetParent(hd.bones[3], false);
                    hd.childGos.Add(hgo);
                    hgo.AddComponent<MeshFilter>().mesh = hd.hairMesh;
                    var hr = hgo.AddComponent<MeshRenderer>();
                    // If no hair material loads, the hair renderer keeps its default material and
                    // no edge pass is built.
                    if (hd.hairMat == null) hd.hairMat = LoadHairMaterial(hd, face);
                    if (hd.hairMat != null) hr.sharedMaterial = hd.hairMat;
                    // Edge pass: a second renderer on the same mesh with an
                    // edge material made from the hair material.
                    if (hd.hairMat != null)
                    {
                        var e2 = new GameObject($"HH2HairEdge_{hd.uid}");
                        try { e2.layer = face.gameObject.layer; } catch { }
                        e2.transform.SetParent(hd.bones[3], false);
                        hd.childGos.Add(e2);
                        e2.AddComponent<MeshFilter>().mesh = hd.hairMesh;
                        var er = e2.AddComponent<MeshRenderer>();
                        if (hd.hairEdgeMat == null) hd.hairEdgeMat = MakeHairEdgeMaterial(hd.hairMat);
                        if (hd.hairEdgeMat != null) er.sharedMaterial = hd.hairEdgeMat;
                        // Start honoring the tuner's EdgePass switch.
                        try { er.enabled = HairTuner.EdgePass; } catch { }
                        hd.hairEdgeR = er;
                    }
                }
            }
            // Eyes are placed only when the config gives eye sockets and the shared eye asset is
            // ready. The two eyes share one mesh and one material.
            if (!hd.hasEyes)
                Plugin.Log.LogInfo($"[hh2] uid={hd.uid}: no eye sockets in cfg — FM eyes kept");
            else if (!EnsureEyeAsset(face))
                Plugin.Log.LogWarning($"[hh2] uid={hd.uid}: EYE ASSET FAILED (mesh={_eyeMesh != null}, mat={_eyeMat != null}) — no eyes will show");
            else
                foreach (var (lp, side) in new[] {
                    (hd.eyeL, "L"), (hd.eyeR, "R") })
                {
                    var ego = new GameObject($"HH2Eye{side}_{hd.uid}");
                    try { ego.layer = face.gameObject.layer; } catch { }
                    ego.transform.SetParent(hd.bones[3], false);
                    hd.childGos.Add(ego);
                    ego.transform.localPosition = lp;
                    ego.transform.localScale = Vector3.one * hd.eyeS;
                    ego.AddComponent<MeshFilter>().mesh = _eyeMesh;
                    var er = ego.AddComponent<MeshRenderer>();
                    if (_eyeMat != null) er.sharedMaterial = _eyeMat;
                    Plugin.Log.LogInfo($"[hh2] uid={hd.uid}: eye{side} spawned at local ({lp.x:F4},{lp.y:F4},{lp.z:F4}) world=({ego.transform.position.x:F2},{ego.transform.position.y:F2},{ego.transform.position.z:F2})");
                }
            // The face's own parts are hidden only after every replacement object exists. An
            // exception before this point leaves the original parts in place.
            HideFmParts(hd, face);
            hd.skinned = true;
            // Created bones have no pose yet, so they are driven once right away so the first
            // frame does not show the head at its bind position.
            if (!hd.boneBound) DriveChain(hd);
            Plugin.Log.LogInfo($"[hh2] {(hd.boneBound ? "BONE-BOUND (set-and-forget)" : "CHAIN-SKINNED")} spawn uid={hd.uid} verts={hd.mesh.vertexCount} bones=4 mat={hd.mat != null}{(hd.hairSkin != null ? " +hair" : "")}{(hd.hasEyes ? " +eyes" : "")}");
        }
        catch (Exception ex)
        {
            // Whatever was created before the failure is removed through TeardownHead, which
            // receives the partly filled Head.
            TeardownHead(hd);
            Plugin.Log.LogWarning($"[hh2] SpawnChain uid={hd.uid}: {ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>
    /// Reads a little-endian binary mesh: a 16-byte header (vertex count, index count, weights per
    /// vertex, bone count), then 64-byte vertices, then 32-bit indices, then 64-byte bind matrices.
    /// It returns null and leaves bind null on any read error or unexpected header.
    /// </summary>
    private Mesh BuildChainMesh(string path, out Il2CppStructArray<Matrix4x4> bind)
    {
        bind = null;
        try
        {
            var b = File.ReadAllBytes(path);
            int v = BitConverter.ToInt32(b, 0), t = BitConverter.ToInt32(b, 4);
            int wpv = BitConverter.ToInt32(b, 8), bn = BitConverter.ToInt32(b, 12);
            // Only four weights per vertex and four bones are accepted, which the fixed 64-byte
            // vertex and BoneWeight layout below depend on.
            if (bn != 4 || wpv != 4) { Plugin.Log.LogWarning($"[hh2] {path}: bad magic/B ({bn}/{wpv})"); return null; }
            int off = 16;
            int iOff = off + v * 64;
            // Example: v=100, t=300 gives iOff=16+6400=6416 and bmOff=6416+1200=7616, so the four
            // matrices end at byte 7872.
            int bmOff = iOff + t * 4;
            var vr = new Vector3[v]; var vn = new Vector3[v];
            var uv = new Vector2[v]; var bw = new BoneWeight[v];
            for (int i = 0; i < v; i++)
            {
                // Vertex layout: position at +0, normal at +12, uv at +24, four int bone indices
                // at +32..+44, and their four float weights at +48..+60.
                int o = off + i * 64;
                vr[i] = new Vector3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8));
                vn[i] = new Vector3(BitConverter.ToSingle(b, o + 12), BitConverter.ToSingle(b, o + 16), BitConverter.ToSingle(b, o + 20));
                uv[i] = new Vector2(BitConverter.ToSingle(b, o + 24), BitConverter.ToSingle(b, o + 28));
                var w = new BoneWeight();
                w.boneIndex0 = BitConverter.ToInt32(b, o + 32); w.weight0 = BitConverter.ToSingle(b, o + 48);
                w.boneIndex1 = BitConverter.ToInt32(b, o + 36); w.weight1 = BitConverter.ToSingle(b, o + 52);
                w.boneIndex2 = BitConverter.ToInt32(b, o + 40); w.weight2 = BitConverter.ToSingle(b, o + 56);
                w.boneIndex3 = BitConverter.ToInt32(b, o + 44); w.weight3 = BitConverter.ToSingle(b, o + 60);
                bw[i] = w;
            }
            var tris = new int[t];
            // t is a count of indices, not triangles, so it should be a multiple of three for
            // Mesh.triangles to accept it.
            for (int i = 0; i < t; i++) tris[i] = BitConverter.ToInt32(b, iOff + i * 4);
            bind = new Il2CppStructArray<Matrix4x4>(bn);
            for (int k = 0; k < bn; k++)
            {
                // Each matrix is stored row by row: m00, m01, m02, m03, then m10 and so on.
                int o = bmOff + k * 64;
                var m = new Matrix4x4();
                m.m00 = BitConverter.ToSingle(b, o); m.m01 = BitConverter.ToSingle(b, o + 4); m.m02 = BitConverter.ToSingle(b, o + 8); m.m03 = BitConverter.ToSingle(b, o + 12);
                m.m10 = BitConverter.ToSingle(b, o + 16); m.m11 = BitConverter.ToSingle(b, o + 20); m.m12 = BitConverter.ToSingle(b, o + 24); m.m13 = BitConverter.ToSingle(b, o + 28);
                m.m20 = BitConverter.ToSingle(b, o + 32); m.m21 = BitConverter.ToSingle(b, o + 36); m.m22 = BitConverter.ToSingle(b, o + 40); m.m23 = BitConverter.ToSingle(b, o + 44);
                m.m30 = BitConverter.ToSingle(b, o + 48); m.m31 = BitConverter.ToSingle(b, o + 52); m.m32 = BitConverter.ToSingle(b, o + 56); m.m33 = BitConverter.ToSingle(b, o + 60);
                bind[k] = m;
            }
            // A vertex count above 65535 cannot be indexed with 16-bit indices, so 32-bit indices
            // are used in that case.
            var mesh = new Mesh {
                indexFormat = v > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = vr, normals = vn, uv = uv, triangles = tris, boneWeights = bw };
            // Bounds are computed from the bind-pose vertices.
            mesh.RecalculateBounds();
            return mesh;
        }
        catch (Exception ex)
        {
            // A short or truncated file makes BitConverter throw, which lands here along with
            // missing-file errors.
            Plugin.Log.LogWarning($"[hh2] BuildChainMesh {path}: {ex.GetType().Name} {ex.Message}");
            return null;
        }
    }
}
