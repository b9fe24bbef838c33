/*
 * Drives the host with text scripts and checks the head drawer, newgen profile requests, the F9
 * text dump and the roster log through the printed output and the files in the game folder. Hud
 * checks split the output on the echoed "> hud", so part n holds what followed the n-th hud
 * command. Tests that need the generator start it first, and Game.Dispose stops it.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace HeadHunter2.Tests;

// The HEADS drawer, the profile detector with the generator, and the diagnostic probes.
public class DrawerProfileTests
{
    /// <summary>
    /// Opens a match with uids 2000000001 and 10001001 and runs 130 frames, then presses F7 and
    /// runs two more so that later clicks land on an open drawer.
    /// </summary>
    private const string OpenDrawer = "match 2000000001 10001001\nframes 130\nkey F7\nframes 2\n";
    /// <summary>
    /// Clicks at fixed screen pixels, each followed by frames so the host handles it; Wait pairs a
    /// 1.5 sleep with 70 frames so the generator has time to answer.
    /// </summary>
    private const string Face1 = "click 360 270\nframes 1\n", Face2 = "click 460 270\nframes 1\n", Apply = "click 1776 87\nframes 2\n", Wait = "sleep 1.5\nframes 70\n";

    [Fact]
    public void Drawer_edit_is_applied_by_the_generator_reloaded_on_the_pitch_and_exported_as_a_portrait()
    {
        using var g = new Game("[Drawer]\nPortraitExport = true\n");
        // The portrait and config.xml checked at the end go under Documents inside the game
        // folder, so that folder is made first.
        Directory.CreateDirectory(Path.Combine(g.Dir, "Documents"));
        g.StartGenerator();
        // Snapshots come after one face pick, after the click at 1776 131, after a second pick
        // plus Apply, and after the wait; the last click then exports the portrait.
        var output = g.Host(OpenDrawer + Face1 + "hud\nclick 1776 131\nframes 1\nhud\n" + Face1 + Apply + "hud\n" + Wait + "hud\nclick 184 311\nframes 2");
        var huds = Regex.Split(output, "> hud");
        Assert.Contains("\"1 UNAPPLIED CHANGE\"", huds[1]);
        Assert.Contains("\"IN SYNC WITH PITCH\"", huds[2]);
        Assert.Contains("\"Working\"", huds[3]);
        Assert.Contains("\"HEAD LIVE ON PITCH\"", huds[4]);
        Assert.Contains("\"FACE 01/03 · 10001001\"", huds[4]);
        Assert.Contains("uid=2000000001: reloaded — respawning", output);
        Assert.Contains("face=10001001\n", File.ReadAllText(g.Heads("2000000001.gen")));
        // Searching only after the reload message shows that the spawn belongs to the respawn and
        // not to the match start.
        Assert.Contains("spawn uid=2000000001", output.Substring(output.IndexOf("reloaded — respawning")));
        var person = Path.Combine(g.Dir, "Documents", "Sports Interactive", "Football Manager 26", "graphics", "pictures", "person");
        Assert.True(File.Exists(Path.Combine(person, "2000000001.png")));
        Assert.Contains("<record from=\"2000000001\" to=\"graphics/pictures/person/2000000001\"/>", File.ReadAllText(Path.Combine(person, "config.xml")));
        // The test never set DrawerLayout, so the rail value found here was written as its
        // default.
        Assert.Contains("DrawerLayout = rail", File.ReadAllText(g.CfgPath));
    }

    [Fact]
    public void A_refused_edit_shows_the_failure_and_retry_resends_it()
    {
        using var g = new Game();
        g.StartGenerator();
        string skin = File.ReadAllText(g.Heads("10001002.skin"));
        // With the skin moved away the first Apply fails; the action run at ~ moves it back before
        // the second click at the Apply position.
        File.Move(g.Heads("10001002.skin"), Path.Combine(g.Dir, "away.skin"));
        var output = g.Host(OpenDrawer + Face2 + Apply + Wait + "hud\n~\n" + Apply + Wait + "hud",
            () => File.Move(Path.Combine(g.Dir, "away.skin"), g.Heads("10001002.skin")));
        var huds = Regex.Split(output, "> hud");
        Assert.Contains("regen FAILED", output);
        Assert.Contains("\"FORGE FAILED\"", huds[1]);
        Assert.Contains("\"Retry\"", huds[1]);
        Assert.Contains("\"HEAD LIVE ON PITCH\"", huds[2]);
        Assert.Contains("face=10001002\n", File.ReadAllText(g.Heads("2000000001.gen")));
    }

    [Fact]
    public void Preview_rebuilds_and_closing_the_drawer_free_the_meshes_materials_and_textures_of_the_old_head()
    {
        using var g = new Game();
        // Object counts are printed at drawer open, after two preview rebuilds, and after F7
        // closes and reopens the drawer; equal lines mean nothing from the replaced heads was left
        // behind.
        var output = g.Host(OpenDrawer + "objects\n" + Face1 + Face2 + "objects\nkey F7\nframes 1\nkey F7\nframes 2\nobjects");
        var counts = Regex.Matches(output, "  objects .*").Select(m => m.Value).ToArray();
        Assert.Equal(3, counts.Length);
        Assert.Equal(counts[0], counts[1]);
        Assert.Equal(counts[0], counts[2]);
    }

    [Fact]
    public void A_face_pack_head_is_shown_read_only()
    {
        using var g = new Game();
        var output = g.Host("match 10001001\nframes 130\nkey F7\nframes 2\nhud");
        Assert.Contains("\"FACEPACK HEAD — NOT EDITABLE\"", output);
        Assert.DoesNotContain("\"Apply\"", output);
    }

    [Fact]
    public void A_newgen_profile_requests_a_head_with_its_cached_look_and_adopts_the_generated_one()
    {
        using var g = new Game();
        File.WriteAllText(Path.Combine(g.Dir, "hh2_appearance.json"),
            "{\n\"2000000005\": {\"eth\":\"African\",\"skin\":\"14\",\"hairR\":0.05,\"hairG\":0.04,\"hairB\":0.03,\"hairA\":1}\n}\n");
        g.StartGenerator();
        var output = g.Host("profile Name: Newgen Five | UID: 2000000005\nframes 10\nsleep 1.5\nframes 130\nprofile\nmatch 2000000005\nframes 130\nscene");
        Assert.Contains("uid=2000000005: generation requested (African/14)", output);
        Assert.Contains("uid=2000000005: head ready — will appear in match", output);
        Assert.Contains("_BaseColor = 0.800,0.800,0.800\nhair_color = 0.050,0.040,0.030", File.ReadAllText(g.Heads("2000000005.cfg2")));
        Assert.Contains("    Head22_2000000005", output);
    }

    [Fact]
    public void Profile_requests_skip_old_players_and_errored_uids_and_warn_once_on_timeout()
    {
        using var g = new Game();
        var req = Path.Combine(g.Dir, "hh2_requests");
        Directory.CreateDirectory(req);
        File.WriteAllText(Path.Combine(req, "2000000006.err"), "unknown face donor\n");
        // 12345678 is an old player's uid, 2000000006 already has an .err file, and 2000000007 is
        // written without a colon; the 4000 frames let its request time out.
        var output = g.Host("profile UID: 12345678\nframes 300\nprofile UID: 2000000006\nframes 300\nprofile UID 2000000007\nframes 4000");
        // Only the earlier .err file and one new request exist, so neither the old uid nor the
        // errored one got a request.
        Assert.Equal(new[] { "2000000006.err", "2000000007.json" }, Directory.GetFiles(req).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(1, Game.Count(output, "uid=2000000006: generator errored earlier"));
        Assert.Equal(1, Game.Count(output, "uid 2000000007: generation request pending"));
        Assert.Contains("{\"uid\": 2000000007}", File.ReadAllText(Path.Combine(req, "2000000007.json")));
    }

    [Fact]
    public void The_dump_key_writes_every_ui_text_and_probes_the_profile_meshes()
    {
        using var g = new Game();
        var output = g.Host("profile Name: Newgen Five | UID: 2000000005\nkey F9");
        Assert.Contains("UI TEXT DUMP: 2 text nodes across 1 document(s)", output);
        Assert.Contains("[hh2/profile-probe] PlayerVisuals3D out-of-match: 0", output);
        var dump = File.ReadAllText(Path.Combine(g.Dir, "hh2_uidump.txt"));
        Assert.Contains("=== UIDocument: PlayerProfileScreen active=True panel=True rootKids=1 ===", dump);
        // The two text nodes hold the two halves of the profile line split at " | ", each indented
        // four spaces.
        Assert.Contains("    Name: Newgen Five\n    UID: 2000000005\n", dump);
    }

    [Fact]
    public void RosterLog_logs_the_match_roster_once_per_match()
    {
        using var g = new Game("[Logging]\nRosterLog = true\n");
        var output = g.Host("match 10001001 555555 10001002\nframes 600");
        Assert.Equal(1, Game.Count(output, "[hh2/roster] readable — 3 player(s), 2 with a head in the pack, 1 without"));
        Assert.Contains("team=0 shirt= 1 PLAYER0          uid=10001001 GK  [head in pack]", output);
        Assert.Contains("team=1 shirt= 1 PLAYER1          uid=555555 GK  [no head]", output);
        Assert.Contains("team=0 shirt= 2 PLAYER2          uid=10001002  [head in pack]", output);
    }
}
