/*
 * Scans the scene for player rigs, maps each rig's unique id to its face renderer, and attaches
 * head packs to those ids, with a limit on how many spawn per scan. MaintainActives walks the
 * active heads on each call: it releases heads whose rig now reports another id or whose object is
 * gone, re-injects unskinned heads whose face is visible, and tears everything down once no face
 * has been visible for longer than the parked timeout. While idle, pack textures are pre-baked one
 * per call from a lazily built queue. Reload, teardown and OnDestroy release Unity objects and
 * reset the per-match state that scanning and maintenance share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using FM.Match;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace HeadHunter2
{
    /// <summary>
    /// Scan logic: maps match rigs to head packs and manages their lifecycle.
    /// </summary>
    public partial class HeadHunter2Behaviour : MonoBehaviour
    {
        #region scan
        /// <summary>
        /// Scan PVs → map uid→face → activate/deactivate. Returns false when
        /// the scene has no PVs. Throws/loads nothing on its own.
        /// </summary>
        private bool ScanAndActivate()
        {
            // Any exception is logged and reported as true, so the caller treats the scene as
            // having rigs and tries again on the next scan.
            try
            {
                var pvs = FindObjectsOfType<PlayerVisuals3D>();
                // On an empty scene this returns before touching the maps, so the previous mapping
                // survives.
                if (pvs == null || pvs.Length == 0) return false;
                _matWarnedThisMatch = false;

                // uid → observed face renderer for this scan
                _faceByUid.Clear();
                // Both maps are rebuilt on every scan; _pvByUid only gets an entry when a face
                // renderer was found for that uid.
                _pvByUid.Clear();
                int benchPvs = 0;
                for (int i = 0; i < pvs.Length; i++)
                {
                    var pv = pvs[i];
                    if (pv == null) continue;
                    long uid;
                    // Reading the id can throw on a half-built rig; such rigs are skipped rather
                    // than failing the scan.
                    try { uid = pv.m_characterSetup.uniqueID; } catch { continue; }
                    // The first rig with a mapped face wins a uid; because only mapped uids are
                    // checked, a later duplicate can still claim a uid whose earlier rig had no
                    // face.
                    if (uid <= 0 || _faceByUid.ContainsKey(uid)) continue;
                    // Inactive rigs are still mapped; this count only feeds the log line.
                    try { if (!pv.gameObject.activeInHierarchy) benchPvs++; } catch { }
                    var smr = FindFaceSmr(pv);
                    if (smr != null) { _faceByUid[uid] = smr; _pvByUid[uid] = pv; }
                }
                int mapped = _faceByUid.Count;
                _lastVisualCount = pvs.Length;
                RosterNoteFirstRigs(pvs.Length);

                // diagnostics: dumped once per match
                if (!_appearanceDumped)
                {
                    _appearanceDumped = true;
                    DumpAppearance(pvs);
                }

                int budget;
                try { budget = Plugin.SpawnsPerScan.Value; } catch { budget = 6; }
                // A setting of zero or less means unlimited. Example: budget 6 with 10 mapped uids
                // tries 6 spawns, and each of the other 4 counts as backlog when it has a pack and
                // no active head.
                if (budget <= 0) budget = int.MaxValue;
                int spawned = 0;
                _spawnBacklog = 0;

                foreach (var kv in _faceByUid)
                {
                    // Once the budget is spent, the remaining uids are not attempted this scan;
                    // they are only counted and picked up on a later scan.
                    if (spawned >= budget)
                    {
                        // spent-budget overflow is steady state, not news — count it only
                        if (_active.FindIndex(h => h.uid == kv.Key) < 0 && _registry.ContainsKey(kv.Key)) _spawnBacklog++;
                        continue;
                    }
                    _pvByUid.TryGetValue(kv.Key, out var pvForUid);
                    // Only a result of Attach.Spawned uses budget, so uids that are already active
                    // or have no pack cost nothing.
                    if (TryAttachOne(kv.Key, pvForUid, kv.Value) == Attach.Spawned) spawned++;
                }

                // budgeted spawning — log only when there IS a backlog,
                // so a normal startup (where every head spawns) stays silent
                if (_spawnBacklog > 0)
                    Plugin.Log.LogInfo($"[hh2/scan] spawn budget {budget}/tick spent — {_spawnBacklog} head(s) deferred to next tick");

                // After attaching, _faceByUid keeps only uids that ended up with an active head;
                // mapped was taken before this trim so the log still shows the raw mapping.
                _trimUids.Clear();
                foreach (var kv in _faceByUid)
                {
                    bool has = false;
                    for (int i = 0; i < _active.Count; i++)
                        if (_active[i].uid == kv.Key) { has = true; break; }
                    if (!has) _trimUids.Add(kv.Key);
                }
                // Removal happens in a second pass because removing from a Dictionary while
                // enumerating it throws.
                for (int i = 0; i < _trimUids.Count; i++) _faceByUid.Remove(_trimUids[i]);

                // Log the scan only when something changed (spawns happened, or
                // visuals / uids-mapped shifted). Steady-state ticks with the same
                // counts and 0 spawned would just repeat.
                if (spawned > 0 || pvs.Length != _lastScanLogVis || mapped != _lastScanLogMapped)
                {
                    // Remembering the logged counts keeps steady-state scans silent until visuals
                    // or the mapping change.
                    _lastScanLogVis = pvs.Length; _lastScanLogMapped = mapped;
                    Plugin.Log.LogInfo(
                        $"[hh2/scan] visuals={pvs.Length} (inactive/bench={benchPvs}), " +
                        $"uids mapped={mapped}, pack matches={spawned}");
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[hh2] scan: {e.GetType().Name} {e.Message}");
                return true; // retry next scan
            }
        }
        #endregion

        #region actives maintenance
        private void MaintainActives()
        {
            bool anyVisible = false;
            // Iterating backwards lets RemoveAt drop the current head without skipping the next
            // one.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var hd = _active[i];
                // identity guard first: if this head's rig now belongs to a DIFFERENT
                // player, the uid is stale and adopting the rig would re-anchor the
                // skin onto somebody else with the wrong pack — release it.
                long actualUid = 0;
                bool gotUid = false;
                if (hd.srcPv != null)
                {
                    try { actualUid = hd.srcPv.m_characterSetup.uniqueID; gotUid = true; }
                    catch { gotUid = false; }
                }
                // The identity check only applies when the rig's id could be read; a null rig or a
                // throwing read leaves the head in place.
                if (gotUid && actualUid != hd.uid)
                {
                    if (Plugin.ChainDiag.Value) Plugin.Log.LogInfo($"[hh2] uid {hd.uid}: rig now belongs to {actualUid} — releasing");
                    TeardownHead(hd);
                    _active.RemoveAt(i);
                    continue;
                }

                bool visible = false;
                // Visibility is the face renderer's activeInHierarchy; any head with a visible
                // face refreshes the parked timer below.
                try { visible = hd.srcFace != null && hd.srcFace.gameObject.activeInHierarchy; } catch { }
                if (visible) anyVisible = true;

                if (hd.skinned)
                {
                    bool ok = false;
                    try { ok = hd.go != null; } catch { }
                    // A skinned head whose object has been destroyed is torn down and dropped; a
                    // live one has its hidden game parts hidden again.
                    if (!ok) { TeardownHead(hd); _active.RemoveAt(i); }
                    else ReHideFmParts(hd); // started chains re-show mane/ahoge/beard
                }
                else
                {
                    // Unskinned heads are injected only while their face is visible and
                    // HoldingInject does not hold them back.
                    if (!HoldingInject(hd) && visible) Inject(hd, hd.srcFace);
                }
            }
            // The parked timeout only runs while heads exist and none is visible; any visible face
            // resets it.
            if (anyVisible) _lastAnyVisibleAt = Time.unscaledTime;
            else if (_active.Count > 0 && Time.unscaledTime - _lastAnyVisibleAt > SquadParkedTeardownSeconds)
            {
                Plugin.Log.LogInfo($"[hh2] squad parked >{SquadParkedTeardownSeconds:F0} s (match over) — releasing {_active.Count} head(s)");
                TeardownAll();
            }

            // This runs on every call that ends with no active heads, so each such call resets
            // per-match state and moves the next scan to 10 s from now.
            if (_active.Count == 0)
            {
                _faceByUid.Clear();
                _pvByUid.Clear();
                _missingLogged.Clear();
                _failLogged.Clear();
                _appearanceDumped = false;
                _settleScansLeft = 0;
                _spawnBacklog = 0;
                _sceneHarvestDone = false;
                _chainWindowWarned = false;
                _prevEmptyScanVisuals = -1;
                _emptyStableScans = 0;
                RosterProbeReset();
                _nextScanAt = Time.unscaledTime + 10f;
                _teardownAt = Time.unscaledTime;
                Plugin.Log.LogInfo("[hh2] all actives despawned — rescan armed (10 s)");
            }
        }
        #endregion

        #region idle pre-bake
        /// <summary>
        /// Queue entries are (path, size cap, normal map, hair). A face texture is queued with the
        /// MaxFaceSize cap under LowMemory and 1024 otherwise; hair and hair normal textures use
        /// cap 0. A file is queued only when it exists and Bake.Has reports no bake at that cap.
        /// </summary>
        private void BuildBakeQueue()
        {
            _bakeQueue = new List<(string, int, bool, bool)>();
            int cap = 1024;
            try { cap = Plugin.LowMemory.Value ? Plugin.MaxFaceSize.Value : 1024; } catch { }
            foreach (var kv in _registry)
            {
                var hd = kv.Value;
                try
                {
                    if (hd.png != null && File.Exists(hd.png) && !Bake.Has(hd.png, cap)) _bakeQueue.Add((hd.png, cap, false, false));
                    if (hd.hairPng != null && File.Exists(hd.hairPng) && !Bake.Has(hd.hairPng, 0)) _bakeQueue.Add((hd.hairPng, 0, false, true));
                    if (hd.hairNrmPng != null && File.Exists(hd.hairNrmPng) && !Bake.Has(hd.hairNrmPng, 0)) _bakeQueue.Add((hd.hairNrmPng, 0, true, false));
                }
                catch { }
            }
            _bakeDone = 0;
            if (_bakeQueue.Count > 0)
                Plugin.Log.LogInfo($"[hh2/bake] {_bakeQueue.Count} texture(s) queued for idle pre-bake");
        }

        // One texture per tick, strictly sequential, so the main thread finds a
        // pack already converted the moment a scan needs it. Pops from the END
        // of the queue.
        private void IdleBakeTick()
        {
            // A null queue means it needs building; ReloadAll nulls it so packs added or edited on
            // disk are queued again.
            if (_bakeQueue == null) BuildBakeQueue();
            if (_bakeQueue.Count == 0) return;
            // Taking from the end makes removal cheap, so textures bake in reverse queue order.
            var (path, cap, nrm, hair) = _bakeQueue[_bakeQueue.Count - 1];
            _bakeQueue.RemoveAt(_bakeQueue.Count - 1);
            Texture2D tex = null;
            try
            {
                // The 2x2 size is replaced by LoadImage; normal maps are created linear so their
                // data is not colour-converted.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: nrm);
                if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                {
                    // Only face textures carry a cap above zero, so hair textures keep their
                    // loaded size.
                    if (cap > 0) tex = CapTexture(tex, cap);
                    if (hair) FinalizeHairTex(tex, 0.5f, path, 0, HairTuner.UidFromPath(path));
                    else FinalizeTex(tex, path, cap, nrm);
                }
                // The temporary texture is destroyed after finalizing, whether or not the load
                // succeeded.
                try { UnityEngine.Object.Destroy(tex); } catch { }
            }
            catch { }
            // The counter also advances for failed loads, so it counts attempts rather than
            // successes.
            _bakeDone++;
            if (_bakeQueue.Count == 0)
                Plugin.Log.LogInfo($"[hh2/bake] idle pre-bake complete ({_bakeDone} texture(s)) — match loads use GPU-ready bytes");
            else if (_bakeDone % 50 == 0)
                Plugin.Log.LogInfo($"[hh2/bake] {_bakeDone} baked, {_bakeQueue.Count} to go");
        }
        #endregion

        #region reload
        private void ReloadAll()
        {
            try
            {
                // Active heads are released first, then each pack's meshes are destroyed before
                // the registry is emptied and LoadHeads fills it again.
                TeardownAll();
                _bakeQueue = null; // re-scan after reload — any newly added/edited pack gets warmed
                foreach (var kv in _registry)
                {
                    var hd = kv.Value;
                    try { if (hd.mesh != null) UnityEngine.Object.Destroy(hd.mesh); } catch { }
                    try { if (hd.hairMesh != null) UnityEngine.Object.Destroy(hd.hairMesh); } catch { }
                    try { if (hd.skullMesh != null) UnityEngine.Object.Destroy(hd.skullMesh); } catch { }
                }
                _registry.Clear();
                LoadHeads();
                // rescan now instead of after the next match teardown
                _nextScanAt = 0f;
                Plugin.Log.LogInfo($"[hh2] Shift+F8 reload: {_registry.Count} head(s), rescan armed");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[hh2] reload: {e.GetType().Name} {e.Message}");
            }
        }
        #endregion

        #region teardown
        /// <summary>
        /// Releases every Unity object a head created and clears its references and flags, so the
        /// head no longer points at any rig. Callers remove it from _active themselves.
        /// </summary>
        private void TeardownHead(Head hd)
        {
            try { if (hd.go != null) Destroy(hd.go); } catch { }
            for (int c = 0; c < hd.childGos.Count; c++)
            {
                try { if (hd.childGos[c] != null) Destroy(hd.childGos[c]); } catch { }
            }
            hd.childGos.Clear();
            // Bone objects are destroyed only when boneBound is false; bound bones are left alone.
            if (hd.bones != null && !hd.boneBound)
            {
                for (int i = 0; i < hd.bones.Length; i++)
                {
                    try { if (hd.bones[i] != null) Destroy(hd.bones[i].gameObject); } catch { }
                }
            }
            try { if (hd.mat != null) Destroy(hd.mat); } catch { }
            try { if (hd.hairMat != null) Destroy(hd.hairMat); } catch { }
            try { if (hd.hairEdgeMat != null) Destroy(hd.hairEdgeMat); } catch { }
            hd.mat = hd.hairMat = hd.hairEdgeMat = null; hd.hairEdgeR = null;
            // Textures listed in ownedTextures are destroyed here; other textures the head used
            // are not touched.
            for (int i = 0; i < hd.ownedTextures.Count; i++)
            {
                try { if (hd.ownedTextures[i] != null) Destroy(hd.ownedTextures[i]); } catch { }
            }
            hd.ownedTextures.Clear();
            try { if (hd.arr != null) Destroy(hd.arr); } catch { }
            hd.arr = null;
            hd.injected.Clear();
            hd.hiddenR.Clear();
            hd.go = null; hd.smr = null; hd.srcFace = null; hd.bones = null;
            // Clearing skinned and srcPv leaves the head in the same state as one that was never
            // attached.
            hd.srcPv = null; hd.boneBound = false; hd.skinned = false;
        }

        /// <summary>
        /// Resets the same per-match state as the empty branch of MaintainActives, but does not set
        /// the next scan time or _teardownAt.
        /// </summary>
        private void TeardownAll()
        {
            for (int i = 0; i < _active.Count; i++) TeardownHead(_active[i]);
            _active.Clear();
            _faceByUid.Clear();
            _pvByUid.Clear();
            _missingLogged.Clear();
            _failLogged.Clear();
            _appearanceDumped = false;
            _settleScansLeft = 0;
            _spawnBacklog = 0;
            _sceneHarvestDone = false;
            _chainWindowWarned = false;
            _prevEmptyScanVisuals = -1;
            _emptyStableScans = 0;
            RosterProbeReset();
        }
        #endregion

        /// <summary>
        /// Each release has its own try so one failure does not skip the rest; the shared eye mesh,
        /// material and texture and the pose cache are released here.
        /// </summary>
        private void OnDestroy()
        {
            try { TeardownAll(); } catch { }
            try { if (_urpLitKeeper != null) { UnityEngine.Object.Destroy(_urpLitKeeper); _urpLitKeeper = null; } }
            catch { }
            _urpLit = null;
            try { if (_eyeMesh != null) { UnityEngine.Object.Destroy(_eyeMesh); _eyeMesh = null; } } catch { }
            try { if (_eyeMat != null) { UnityEngine.Object.Destroy(_eyeMat); _eyeMat = null; } } catch { }
            try { if (_eyeTex != null) { UnityEngine.Object.Destroy(_eyeTex); _eyeTex = null; } } catch { }
            try { PoseCache.Clear(); } catch { }
        }
    }
}
