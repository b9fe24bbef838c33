/*
 * Watches on-screen UI text for a player uid and, when no head is registered for it, writes a JSON
 * generation request into hh2_requests under the game root. Later ticks look for the generated
 * files under heads and register them. Appearance fields for the request come from
 * hh2_appearance.json, parsed line by line with two small string scanners and reloaded on a timer.
 * Sets of requested, timed-out and errored uids carry state between ticks for the session. The
 * rest is diagnostics: a UI-text and mesh dump, and a once-per-match roster log that
 * RosterProbeReset re-arms.
 */
using BepInEx;
using HarmonyLib;
using SI.Match;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace HeadHunter2
{
    public partial class HeadHunter2Behaviour : MonoBehaviour
    {
        // ---- player-profile detector ---------------------------------------
        // Opening a player's details shows his uid somewhere in the UI text.
        // The detector picks it up and, if no head is registered for that uid,
        // requests one from the external watcher and adopts it once generated.

        void ProfileTick()
        {
            // Any exception is logged and ends this tick only; the next attempt comes after the
            // normal throttle.
            try
            {
                if (!Plugin.ProfileHeads.Value) return;
                // Unscaled time keeps the poll running when the game's timeScale is zero or
                // changed.
                if (Time.unscaledTime < _profNextAt) return;
                // The next slot is set before scanning, so even a tick that fails or finds nothing
                // waits the full 2 seconds.
                _profNextAt = Time.unscaledTime + 2.0f;
                long uid = FindProfileUidInUi();
                // FindProfileUidInUi returns -1 when no uid is found or the scan fails; zero is
                // rejected too.
                if (uid <= 0) return;
                if (_registry.ContainsKey(uid)) return;
                // Generation is gated on the id range unless every player is
                // enabled; registry hits above stay unconditional.
                if (uid < 2000000000L && !Plugin.GenerateAllPlayers.Value) return;

                // Adoption is checked before any request, so heads already on disk are registered
                // without writing a request. Removing the timestamp stops the watchdog, and the
                // next tick exits at the registry check.
                if (TryAdoptGeneratedHead(uid)) { _profRequestedAt.Remove(uid); Plugin.Log.LogInfo($"[hh2/profile] uid={uid}: head ready — will appear in match"); return; }

                // Watchdog: if a request sat pending past the timeout, surface a
                // richer warning once per uid.
                if (_profRequestedAt.TryGetValue(uid, out var reqAt))
                {
                    float elapsed = Time.unscaledTime - reqAt;
                    // HashSet.Add is false for a uid already present, so this warning fires at
                    // most once per uid per session.
                    if (elapsed > ProfileRequestTimeoutSeconds && _profTimeoutLogged.Add(uid))
                    {
                        Plugin.Log.LogWarning($"[hh2] uid {uid}: generation request pending {elapsed:F0}s "
                            + "with no response — is the watcher running? (python3 -m newgen.service in the FMHeads folder)");
                    }
                }
                // Safe to call every tick: EnsureRequest returns at once for a uid already in
                // _profRequested.
                EnsureRequest(uid);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hh2/profile] tick: {e.GetType().Name} {e.Message}"); }
        }

        // Find a plausible player-UID among visible UI text.
        long FindProfileUidInUi()
        {
            try
            {
                // Disabled panels must be included — a details overlay may be
                // built ahead of time and only activated on open.
                UnityEngine.UIElements.UIDocument[] docs = null;
                // The includeInactive overload may throw; docs stays null in that case and the
                // active-only overload is tried next.
                try { docs = UnityEngine.Object.FindObjectsOfType<UnityEngine.UIElements.UIDocument>(true); }
                catch { }
                if (docs == null) { try { docs = UnityEngine.Object.FindObjectsOfType<UnityEngine.UIElements.UIDocument>(); } catch { } }
                if (docs == null) return -1;
                // Text from every document is gathered into one buffer, one node per line, before
                // any matching.
                var sb = new System.Text.StringBuilder();
                for (int d = 0; d < docs.Length; d++)
                {
                    var doc = docs[d]; if (doc == null) continue;
                    UnityEngine.UIElements.VisualElement root = null;
                    try { root = doc.rootVisualElement; } catch { continue; }
                    if (root != null) WalkText(root, sb, 0);
                }
                string dump = sb.ToString();
                // Matches are taken in document order, then tree order; the first positive number
                // that parses wins, and later candidates are ignored.
                foreach (System.Text.RegularExpressions.Match m in ProfUidRx.Matches(dump))
                {
                    long n;
                    // Invariant parsing; a value too large for long fails TryParse and the loop
                    // moves to the next match.
                    if (long.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) && n > 0)
                        return n;
                }
            }
            catch { }
            // Reached when no match qualifies or anything above throws.
            return -1;
        }

        // Write a generation request if one isn't already present and the
        // watcher hasn't already errored on this uid.
        void EnsureRequest(long uid)
        {
            try
            {
                // _profRequested lives only in memory, so a new session writes the request file
                // again.
                if (_profRequested.Contains(uid)) return;
                string req = Path.Combine(BepInEx.Paths.GameRootPath, "hh2_requests");
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(req);
                string ep = Path.Combine(req, uid + ".err");
                // Generation errored for this uid earlier — don't re-request.
                if (File.Exists(ep))
                {
                    if (_profLoggedOnce.Add(uid)) Plugin.Log.LogWarning($"[hh2/profile] uid={uid}: generator errored earlier ({ep}) — not retrying this session");
                    // Marking the uid requested stops further writes, and since no timestamp is
                    // stored the watchdog never fires for it.
                    _profRequested.Add(uid); return; // mark handled; skip further writes
                }
                // Include cached appearance, if available. Missing uid → write
                // without extra fields and let the generator use neutral defaults.
                string[] ap = AppearanceFor(uid);
                // Without cached appearance the payload is only the uid, for example {"uid": 123}.
                // The hair values are already decimal strings from the cache and go in as bare
                // JSON numbers.
                string payload = ap == null
                    ? "{\"uid\": " + uid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}\n"
                    : "{\"uid\": " + uid.ToString(System.Globalization.CultureInfo.InvariantCulture)
                      + ", \"ethnicity\": \"" + ap[0] + "\", \"skinTone\": \"" + ap[1] + "\""
                      + ", \"hairR\": " + ap[2] + ", \"hairG\": " + ap[3] + ", \"hairB\": " + ap[4] + ", \"hairA\": " + ap[5] + "}\n";
                // Overwrites any earlier request file for the same uid.
                File.WriteAllText(Path.Combine(req, uid + ".json"), payload);
                _profRequested.Add(uid);
                // Start time read by the watchdog in ProfileTick.
                _profRequestedAt[uid] = Time.unscaledTime;
                Plugin.Log.LogInfo($"[hh2/profile] uid={uid}: generation requested" + (ap != null ? $" ({ap[0]}/{ap[1]})" : " (no cached appearance — neutral defaults)") + " — waiting for watcher");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hh2/profile] request: {e.GetType().Name} {e.Message}"); }
        }

        // Loads the appearance cache when missing or older than the timeout,
        // returns {eth, skin, r, g, b, a} (decimal-formatted for direct use in
        // the request json) or null.
        string[] AppearanceFor(long uid)
        {
            // Reloads when never loaded or when the last load is older than
            // ProfileRequestTimeoutSeconds, so edits to the file are picked up on that interval.
            if (_profAppearance == null || Time.unscaledTime - _profCacheLoadedAt > ProfileRequestTimeoutSeconds) LoadAppearanceCache();
            string[] a;
            return (_profAppearance != null && _profAppearance.TryGetValue(uid, out a)) ? a : null;
        }
        void LoadAppearanceCache()
        {
            // Timestamp and empty dictionary are set first, so a missing file or failed read
            // leaves an empty cache that is not retried until the interval passes.
            _profCacheLoadedAt = Time.unscaledTime;
            _profAppearance = new Dictionary<long, string[]>();
            try
            {
                string p = Path.Combine(BepInEx.Paths.GameRootPath, "hh2_appearance.json");
                if (!File.Exists(p)) return;
                // One entry per line. Parsed by hand to stay IL2CPP-AOT friendly.
                foreach (string raw in File.ReadAllLines(p))
                {
                    // Handles lines like  "42": {"eth":"x","skin":"y","hairR":0.3}, → after
                    // trimming, q is 3 and the key parses as 42.
                    string ln = raw.Trim().TrimEnd(',');
                    // Braces, blank lines and anything not starting with a quoted key are skipped.
                    if (!ln.StartsWith("\"")) continue;
                    int q = ln.IndexOf('"', 1);
                    if (q < 0) continue;
                    long uid;
                    if (!long.TryParse(ln.Substring(1, q - 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uid)) continue;
                    // Missing fields get defaults: "?" for the two strings and fixed decimal
                    // strings for hair. A later line with the same uid replaces the earlier entry.
                    string eth = JsonStr(ln, "eth") ?? "?";
                    string skin = JsonStr(ln, "skin") ?? "?";
                    string hR = JsonNum(ln, "hairR") ?? "0.2";
                    string hG = JsonNum(ln, "hairG") ?? "0.145";
                    string hB = JsonNum(ln, "hairB") ?? "0.106";
                    string hA = JsonNum(ln, "hairA") ?? "1";
                    _profAppearance[uid] = new string[] { eth, skin, hR, hG, hB, hA };
                }
                if (_profAppearance.Count > 0) Plugin.Log.LogInfo($"[hh2/profile] appearance cache: {_profAppearance.Count} newgen(s)");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hh2/profile] cache load: {e.GetType().Name}"); }
        }
        static string JsonStr(string ln, string key)
        {
            // Only the compact form "key":" with no space after the colon matches.
            int i = ln.IndexOf("\"" + key + "\":\"", StringComparison.Ordinal); if (i < 0) return null;
            // The offset of key length plus 4 skips both key quotes, the colon and the opening
            // value quote: for eth that is 7 characters. An empty or unterminated value returns
            // null.
            i += key.Length + 4; int e = ln.IndexOf('"', i); if (e <= i) return null;
            return ln.Substring(i, e - i);
        }
        static string JsonNum(string ln, string key)
        {
            // Key length plus 3 skips the two quotes and the colon, so "hairR":0.25, yields 0.25.
            int i = ln.IndexOf("\"" + key + "\":", StringComparison.Ordinal); if (i < 0) return null;
            i += key.Length + 3; int e = i;
            while (e < ln.Length && (char.IsDigit(ln[e]) || ln[e] == '.' || ln[e] == '-')) e++;
            // An empty run returns null, so the caller falls back to its default.
            if (e <= i) return null;
            return ln.Substring(i, e - i);
        }

        // If the watcher generated a head for this uid, register it from the
        // generator's output files.
        bool TryAdoptGeneratedHead(long uid)
        {
            try
            {
                // Only the .skin and .png files are required here; the other paths are built
                // without checking they exist.
                string heads = Path.Combine(BepInEx.Paths.GameRootPath, "heads");
                string skin = Path.Combine(heads, uid + ".skin");
                string face = Path.Combine(heads, uid + ".png");
                if (!File.Exists(skin) || !File.Exists(face)) return false;

                // Prefer the "_hair2" planes when present; otherwise fall back to
                // the classic "_hair" planes.
                string hair2Nrm = Path.Combine(heads, uid + "_hair2_nrm.png");
                // Each of the three hair planes falls back on its own, so a mix of _hair2 and
                // _hair files can be passed.
                string hair2Srm = Path.Combine(heads, uid + "_hair2_srm.png");
                string hair2Spec = Path.Combine(heads, uid + "_hair2_srm_spec.png");
                RegisterHead(uid,
                    face, skin, Path.Combine(heads, uid + ".cfg2"),
                    Path.Combine(heads, uid + "_hair.skin"), Path.Combine(heads, uid + "_hair2.png"),
                    File.Exists(hair2Nrm) ? hair2Nrm : Path.Combine(heads, uid + "_hair_nrm.png"),
                    File.Exists(hair2Srm) ? hair2Srm : Path.Combine(heads, uid + "_hair_srm.png"),
                    File.Exists(hair2Spec) ? hair2Spec : Path.Combine(heads, uid + "_hair_srm_spec.png"),
                    null);
                // Success is judged by the registry holding the uid after RegisterHead, not by a
                // return value.
                return _registry.ContainsKey(uid);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hh2/profile] adopt: {e.GetType().Name} {e.Message}"); return false; }
        }

        // Development probe: dump every visible TextElement text in every
        // UIDocument so we can see the player-card uid in the log.
        void DumpUiText()
        {
            // Writes hh2_uidump.txt, overwriting it on each call, then runs the mesh probe.
            try
            {
                UnityEngine.UIElements.UIDocument[] docs = null;
                try { docs = UnityEngine.Object.FindObjectsOfType<UnityEngine.UIElements.UIDocument>(true); }
                catch { }
                // Unlike FindProfileUidInUi, an empty result from the inactive-inclusive search
                // also triggers the fallback.
                if (docs == null || docs.Length == 0)
                {
                    try { docs = UnityEngine.Object.FindObjectsOfType<UnityEngine.UIElements.UIDocument>(); }
                    catch { }
                }
                if (docs == null || docs.Length == 0) { Plugin.Log.LogInfo("[hh2] uidump: no UIDocument in scene"); return; }
                var sb = new System.Text.StringBuilder();
                int total = 0;
                for (int d = 0; d < docs.Length; d++)
                {
                    var doc = docs[d]; if (doc == null) continue;
                    UnityEngine.UIElements.VisualElement root = null;
                    try { root = doc.rootVisualElement; } catch { }
                    // Each property is read in its own try, so one failing read keeps its default
                    // and the header is still written.
                    string nm = "?"; try { nm = doc.name; } catch { }
                    bool ae = false; try { ae = doc.gameObject.activeInHierarchy; } catch { }
                    bool ap = false; try { ap = root != null && root.panel != null; } catch { }
                    int rk = -1;
                    try { rk = root != null ? root.hierarchy.childCount : -1; } catch { }
                    sb.Append("=== UIDocument: ").Append(nm).Append(" active=").Append(ae)
                      .Append(" panel=").Append(ap).Append(" rootKids=").Append(rk).Append(" ===\n");
                    // total counts text nodes across every document for the summary line.
                    if (root != null) total += WalkText(root, sb, 0);
                }
                string path = Path.Combine(BepInEx.Paths.GameRootPath, "hh2_uidump.txt");
                try { File.WriteAllText(path, sb.ToString()); }
                catch (Exception we) { Plugin.Log.LogWarning("[hh2] uidump write: " + we.Message); }
                Plugin.Log.LogInfo("[hh2] ===== UI TEXT DUMP: " + total.ToString() + " text nodes across " + docs.Length.ToString() + " document(s) -> " + path + " =====");
                DumpProfileMeshes();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[hh2] uidump: " + e.GetType().Name + " " + e.Message); }
        }
        // Bounded mesh probe: logs every SkinnedMeshRenderer outside a match rig
        // with up to six parents and their components, then any PlayerVisuals3D
        // found out of match.
        void DumpProfileMeshes()
        {
            try
            {
                UnityEngine.SkinnedMeshRenderer[] smrs = null;
                // Only active renderers are returned by this overload.
                try { smrs = UnityEngine.Object.FindObjectsOfType<UnityEngine.SkinnedMeshRenderer>(); } catch { return; }
                if (smrs == null) return;
                int dumped = 0;
                foreach (var smr in smrs)
                {
                    if (smr == null) continue;
                    bool inMatch = false;
                    // Renderers under an AnimatorCharacterVisuals3D are skipped as match rigs.
                    try { inMatch = smr.GetComponentInParent<FM.Match.AnimatorCharacterVisuals3D>() != null; } catch { }
                    if (inMatch) continue;
                    string sn = "?"; try { sn = smr.name; } catch { }
                    // -1 marks a renderer with no shared mesh or an unreadable one.
                    int bs = -1; try { bs = smr.sharedMesh != null ? smr.sharedMesh.blendShapeCount : -1; } catch { }
                    Plugin.Log.LogInfo($"[hh2/profile-probe] smr '{sn}' blendShapes={bs}");
                    UnityEngine.Transform t = null; try { t = smr.transform; } catch { }
                    int depth = 0;
                    // Logs the renderer's own transform as parent[0] and at most five ancestors
                    // above it, six levels in total.
                    while (t != null && depth < 6)
                    {
                        string cs = "";
                        // GetIl2CppType gives the runtime type name; a component whose name can't
                        // be read is left out instead of ending the line.
                        try { foreach (var c in t.GetComponents<UnityEngine.Component>()) { try { cs += c.GetIl2CppType().Name + " "; } catch { } } } catch { }
                        string tn = "?"; try { tn = t.name; } catch { }
                        Plugin.Log.LogInfo($"[hh2/profile-probe]   parent[{depth}] '{tn}': {cs}");
                        try { t = t.parent; } catch { break; }
                        depth++;
                    }
                    dumped++;
                }
                try
                {
                    // Logs how many PlayerVisuals3D are found and each one's character setup
                    // fields; an unreadable setup is logged and the loop continues.
                    var pvs = UnityEngine.Object.FindObjectsOfType<FM.Match.PlayerVisuals3D>();
                    Plugin.Log.LogInfo("[hh2/profile-probe] PlayerVisuals3D out-of-match: " + (pvs != null ? pvs.Length : 0));
                    if (pvs != null) foreach (var pv in pvs)
                    {
                        if (pv == null) continue;
                        try
                        {
                            var set = pv.m_characterSetup;
                            Plugin.Log.LogInfo($"[hh2/profile-probe]   pv uid={set.uniqueID} eth={set.ethnicity} skin={set.skinTone} hair={set.hairColour}");
                        }
                        catch (Exception ex) { Plugin.Log.LogInfo("[hh2/profile-probe]   pv setup unreadable: " + ex.GetType().Name); }
                    }
                }
                catch { }
                // Counts renderers logged, not the parent lines.
                Plugin.Log.LogInfo($"[hh2/profile-probe] {dumped} non-match SMR(s) dumped");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hh2/profile-probe] {e.GetType().Name} {e.Message}"); }
        }
        /// <summary>
        /// Depth-first walk over hierarchy children, appending each non-empty TextElement text
        /// indented two spaces per level (depth 3 gives six spaces). Returns the count of text
        /// nodes appended; recursion stops past depth 100.
        /// </summary>
        int WalkText(UnityEngine.UIElements.VisualElement ve, System.Text.StringBuilder sb, int depth)
        {
            if (ve == null || depth > 100) return 0;
            int count = 0;
            try
            {
                // TryCast yields null for elements that aren't TextElements; their children are
                // still walked.
                var te = ve.TryCast<UnityEngine.UIElements.TextElement>();
                if (te != null)
                {
                    string t = null;
                    try { t = te.text; } catch { }
                    // Null or empty text is neither written nor counted.
                    if (!string.IsNullOrEmpty(t)) { sb.Append(' ', depth * 2).Append(t).Append('\n'); count++; }
                }
                int childCount = 0;
                try { childCount = ve.hierarchy.childCount; } catch { }
                for (int i = 0; i < childCount; i++)
                {
                    UnityEngine.UIElements.VisualElement child = null;
                    try { child = ve.hierarchy.ElementAt(i); } catch { }
                    // Children that can't be read are skipped; siblings are still walked.
                    if (child != null) count += WalkText(child, sb, depth + 1);
                }
            }
            catch { }
            return count;
        }

        // ---- MATCH ROSTER READ (diagnostic) ---------------------------------
        // Logs the match's players once the match setup is readable, and how
        // many of them already have a head. It feeds nothing back into the build.
        void RosterProbeTick()
        {
            // After one successful dump polling stops until RosterProbeReset.
            if (_rosterDumped) return;
            if (Time.unscaledTime < _rosterNextAt) return;
            // Polls every half second of unscaled time until the match setup is readable.
            _rosterNextAt = Time.unscaledTime + 0.5f;
            TryDumpRoster();
        }

        void TryDumpRoster()
        {
            try
            {
                // GameObject.Find only returns active objects, so an inactive controller reads as
                // not ready.
                var go = GameObject.Find("MatchPlaybackController");
                var pc = go != null ? go.GetComponent<FM.Match.MatchPlaybackController>() : null;
                if (pc == null) return;
                int n = 0;
                try { n = pc.EntityCount; } catch { }
                // Any missing piece returns without setting _rosterDumped, so the next poll tries
                // again.
                if (n <= 0) return;             // setup not bound yet: keep polling
                FM.Match.MatchSetup setup = null;
                try { setup = pc.Setup; } catch { }
                if (setup == null) return;
                var ents = setup.Entities;
                if (ents == null) return;

                var rows = new List<(int team, int shirt, string name, long uid, bool gk)>();
                // Bounded by both EntityCount and the array length, whichever is smaller.
                for (int i = 0; i < n && i < ents.Length; i++)
                {
                    MatchEntitySetup e = ents[i];
                    string kind = "";
                    // Kind is compared by its enum name; an entity whose kind can't be read is
                    // skipped.
                    try { kind = e.kind.ToString(); } catch { continue; }
                    if (kind != "Player") continue;      // ball/ref/official out
                    // An unreadable uid drops the entity; other fields fall back to -1, 0, "?" and
                    // false.
                    long uid; try { uid = e.uniqueID; } catch { continue; }
                    int team = -1; try { team = e.teamIndex; } catch { }
                    int shirt = 0; try { shirt = e.shirtNumber; } catch { }
                    string name = null; try { name = e.shirtName; } catch { }
                    bool gk = false; try { gk = e.isWearingGoalKeeperKit; } catch { }
                    rows.Add((team, shirt, string.IsNullOrEmpty(name) ? "?" : name, uid, gk));
                }
                // With no player rows the probe keeps polling; only a non-empty roster marks it
                // done and records the ready time.
                if (rows.Count == 0) return;
                _rosterDumped = true;
                _rosterReadyAt = Time.unscaledTime;

                // Sorted by team index, then shirt number, both ascending.
                rows.Sort((a, b) => a.team != b.team ? a.team.CompareTo(b.team) : a.shirt.CompareTo(b.shirt));
                int haveHead = 0;
                // Head counts reflect the registry at this moment; heads adopted later are not
                // reflected.
                foreach (var r in rows) if (_registry.ContainsKey(r.uid)) haveHead++;
                Plugin.Log.LogInfo($"[hh2/roster] readable — {rows.Count} player(s), {haveHead} with a head in the pack, {rows.Count - haveHead} without");

                // The summary above is always logged; per-player lines only when RosterLog is on.
                bool rosterOn = false;
                try { rosterOn = Plugin.RosterLog.Value; } catch { }
                if (!rosterOn) return;
                foreach (var r in rows)
                    Plugin.Log.LogInfo($"[hh2/roster] team={r.team} shirt={r.shirt.ToString().PadLeft(2)} {r.name.PadRight(16)} uid={r.uid}{(r.gk ? " GK" : "")}" + (_registry.ContainsKey(r.uid) ? "  [head in pack]" : "  [no head]"));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[hh2/roster] {e.GetType().Name} {e.Message}"); }
        }

        // Runway marker, diagnostic only. Notes when the first players'-view rig
        // binds, measured against when the roster was readable.
        void RosterNoteFirstRigs(int visuals)
        {
            // Fires once per reset; a call with zero visuals does not use up the flag.
            if (_rosterRunwayLogged || visuals <= 0) return;
            // The flag is set before the setting is checked, so turning RosterLog on later in the
            // same match gives no marker.
            _rosterRunwayLogged = true;
            bool rosterOn = false;
            try { rosterOn = Plugin.RosterLog.Value; } catch { }
            if (!rosterOn) return;
            // _rosterReadyAt stays -1 after RosterProbeReset until TryDumpRoster finds players.
            if (_rosterReadyAt < 0f)
            {
                // Roster was never readable before the rig binds: there is no
                // pre-build runway on this path at all.
                Plugin.Log.LogInfo($"[hh2/roster] first rig(s) seen ({visuals}) — roster was NOT readable " +
                    "beforehand, so there is no pre-build runway on this path");
                return;
            }
            // Example: roster readable at 10.0 s and first rig at 13.5 s gives +3.5s.
            float gap = Time.unscaledTime - _rosterReadyAt;
            Plugin.Log.LogInfo($"[hh2/roster] first rig(s) seen ({visuals}) at +{gap:F1}s after the roster became readable " +
                "— that gap is free head-build time");
        }

        /// <summary>
        /// Re-arms the roster probe and runway marker; a next-poll time of zero lets the first tick
        /// after reset poll at once.
        /// </summary>
        void RosterProbeReset()
        {
            _rosterDumped = false;
            _rosterReadyAt = -1f;
            _rosterRunwayLogged = false;
            _rosterNextAt = 0f;
        }
    }
}
