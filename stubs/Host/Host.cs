// Host program: a stand-in for the plug-in loader and the football game. It starts the real Plugin the way
// the loader does, then reads a command script that builds match scenes and drives frames and input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FM.Match;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Match;
using UnityEngine;
using UnityEngine.UIElements;

internal static class Host
{
    /// <summary>
    /// Each frame is stepped with a fixed 1/60 s, whereas in Unity the frame time follows the real
    /// clock.
    /// </summary>
    private const float Dt = 1f / 60f;
    private static readonly List<GameObject> Scene = new List<GameObject>();
    private static GameObject _profile;

    private static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Host <game folder> [script file, default stdin]"); return 2; }
        Paths.GameRootPath = Path.GetFullPath(args[0]);
        Paths.BepInExRootPath = Path.Combine(Paths.GameRootPath, "BepInEx");
        Directory.CreateDirectory(Paths.BepInExRootPath);

        // The BepInEx chainloader scans the plugins folder and orders plug-ins by their declared
        // dependencies. Here only HeadHunter2.dll beside the host is loaded, and the first
        // BepInPlugin type deriving from BasePlugin is constructed and its Load called.
        var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "HeadHunter2.dll"));
        var type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BasePlugin).IsAssignableFrom(t));
        ((BasePlugin)Activator.CreateInstance(type)).Load();

        var script = args.Length > 1 ? File.ReadAllLines(args[1]) : ReadStdin();
        foreach (var raw in script)
        {
            var a = raw.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) continue;
            Console.WriteLine("> " + raw.Trim());
            switch (a[0])
            {
                case "match": Match(a.Skip(1).Select(long.Parse).ToArray()); Frames(1); break;
                case "sub": Rig(long.Parse(a[1])).UpdateSubstitute(true, false, 0); Frames(1); break;
                case "park": foreach (var go in Scene) go.SetActive(false); Frames(1); break;
                case "endmatch": foreach (var go in Scene) UnityEngine.Object.Destroy(go); Scene.Clear(); Frames(1); break;
                case "key":
                    var key = Enum.Parse<KeyCode>(a[1], true);
                    if (a.Length > 2 && a[2] == "shift") Input.Held.Add(KeyCode.LeftShift);
                    Input.Down.Add(key);
                    Frames(1);
                    Input.Held.Clear();
                    break;
                case "click": Click(float.Parse(a[1]), float.Parse(a[2])); break;
                case "profile": Profile(string.Join(' ', a.Skip(1))); Frames(1); break;
                case "frames": Frames(int.Parse(a[1])); break;
                case "sleep": Thread.Sleep((int)(float.Parse(a[1]) * 1000)); break;
                case "scene": PrintScene(); break;
                case "hud": PrintHud(); break;
                case "objects":
                    var alive = UnityEngine.Object.Alive;
                    Console.WriteLine($"  objects meshes={alive.OfType<Mesh>().Count()} materials={alive.OfType<Material>().Count()} textures={alive.OfType<Texture>().Count()}");
                    break;
                case "gui": foreach (var l in GUI.Drawn) Console.WriteLine("  gui " + l); break;
                case "otherlog": BepInEx.Logging.Logger.CreateLogSource("OtherPlugin").LogWarning(string.Join(' ', a.Skip(1))); break;
                case "quit": return 0;
                default: Console.WriteLine("  unknown command " + a[0]); break;
            }
        }
        return 0;
    }

    private static IEnumerable<string> ReadStdin() { string l; while ((l = Console.ReadLine()) != null) yield return l; }

    private static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            GUI.Drawn.Clear();
            EngineLoop.Frame(Dt, new[] { new UnityEngine.Event { type = UnityEngine.EventType.Repaint } });
        }
    }

    /// <summary>A left click at screen pixel (x, y), bottom-left origin: uGUI sees the mouse, IMGUI gets down and up.</summary>
    private static void Click(float x, float y)
    {
        Input.mousePosition = new Vector3(x, y, 0f);
        Input.Down.Add(KeyCode.Mouse0);
        var gui = new Vector2(x, Screen.height - y);
        EngineLoop.Frame(Dt, new[] { UnityEngine.EventType.MouseDown, UnityEngine.EventType.MouseUp, UnityEngine.EventType.Repaint }
            .Select(t => new UnityEngine.Event { type = t, mousePosition = gui }));
    }

    private static PlayerVisuals3D Rig(long uid) =>
        UnityEngine.Object.FindObjectsOfType<PlayerVisuals3D>(true).First(p => p.m_characterSetup.uniqueID == uid);

    private static T Part<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    /// <summary>One rig per uid as the game builds it, plus the playback controller with the roster.</summary>
    private static void Match(long[] uids)
    {
        var faceShader = Shader.Find("Universal Render Pipeline/Lit");
        var ents = new List<MatchEntitySetup> { new MatchEntitySetup { kind = MatchEntityKind.Ball } };
        for (int i = 0; i < uids.Length; i++)
        {
            var root = new GameObject("PlayerVisuals3D_" + uids[i]);
            root.transform.localPosition = new Vector3(i * 2f, 0f, 0f);
            var pv = root.AddComponent<PlayerVisuals3D>();
            pv.m_characterSetup = new CharacterSetup { uniqueID = uids[i], ethnicity = i % 4, skinTone = 5 + i, hairColour = new Color(0.2f, 0.15f, 0.1f) };
            var anim = Part<AnimatorCharacterVisuals3D>(root.transform, "Animator");
            var bones = new List<Transform>();
            var parent = anim.transform;
            foreach (var (bone, y) in new[] { ("Hips", 1f), ("Spine2", 0.35f), ("Neck", 0.12f), ("Neck1", 0.05f), ("Head", 0.08f), ("Jaw", 0.05f) })
            {
                var t = new GameObject(bone).transform;
                t.SetParent(parent, false);
                t.localPosition = new Vector3(0f, y, 0f);
                bones.Add(t);
                parent = t;
            }
            var face = Part<SkinnedMeshRenderer>(root.transform, "face_male_01");
            face.bones = new Il2CppReferenceArray<Transform>(bones.ToArray());
            face.rootBone = bones[4];
            face.sharedMaterial = new Material(faceShader) { name = "FM_Face" };
            foreach (var n in new[] { "hair_short_03", "eyebrows_01", "eyelashes_01", "eye_L", "eye_R", "body_kit" })
                Part<MeshRenderer>(root.transform, n).sharedMaterial = new Material(faceShader) { name = "FM_" + n };
            Scene.Add(root);
            ents.Add(new MatchEntitySetup { kind = MatchEntityKind.Player, uniqueID = uids[i], teamIndex = i % 2, shirtNumber = i / 2 + 1,
                shirtName = "PLAYER" + i, isWearingGoalKeeperKit = i < 2 });
        }
        var ctl = new GameObject("MatchPlaybackController").AddComponent<MatchPlaybackController>();
        ctl.Setup = new MatchSetup { Entities = ents.ToArray() };
        ctl.EntityCount = ents.Count;
        Scene.Add(ctl.gameObject);
    }

    private static void Profile(string text)
    {
        if (_profile != null) UnityEngine.Object.Destroy(_profile);
        _profile = null;
        if (text.Length == 0) return;
        _profile = new GameObject("PlayerProfileScreen");
        var doc = _profile.AddComponent<UIDocument>();
        var panel = new VisualElement();
        doc.rootVisualElement.Add(panel);
        foreach (var part in text.Split('|')) panel.Add(new TextElement { text = part.Trim() });
    }

    private static void PrintScene()
    {
        foreach (var pv in UnityEngine.Object.FindObjectsOfType<PlayerVisuals3D>(true))
        {
            Console.WriteLine($"  rig uid={pv.m_characterSetup.uniqueID} active={pv.gameObject.activeInHierarchy}");
            foreach (var r in pv.GetComponentsInChildren<Renderer>(true))
            {
                var m = r.sharedMaterial;
                string props = m == null ? "no material" : $"mat={m.name} shader={m.shader?.name} queue={m.renderQueue}"
                    + string.Concat(m.Colors.Select(c => $" {c.Key}={c.Value}"))
                    + string.Concat(m.Floats.Select(f => $" {f.Key}={f.Value:0.###}"))
                    + string.Concat(m.Textures.Select(t => $" {t.Key}={t.Value?.width}x{t.Value?.height}"))
                    + " kw=" + string.Join(",", m.Keywords.OrderBy(k => k));
                Console.WriteLine($"    {r.gameObject.name} enabled={r.enabled} hidden={r.forceRenderingOff} at={r.transform.position} {props}");
            }
        }
    }

    /// <summary>The live uGUI texts with their centres in screen pixels (bottom-left origin): where to click.</summary>
    private static void PrintHud()
    {
        foreach (var t in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>())
        {
            var r = t.rectTransform.CanvasRect;
            Console.WriteLine($"  hud \"{t.text}\" at {r.x + r.width / 2:F0} {r.y + r.height / 2:F0}");
        }
    }
}
