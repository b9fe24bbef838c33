/*
 * Runs the host with a chosen config to check start-up and the frame-loop switches: settings
 * written with defaults while a user's value is kept, what the plug-in's own log holds, the
 * substitution hook, Enabled and MaxHeadsPerMatch, the periodic fps line and the hair tuner panel.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace HeadHunter2.Tests;

// The start (Plugin.Load), its settings and log, and the frame loop's switches.
public class PluginTests
{

    [Fact]
    public void Settings_are_bound_with_defaults_and_a_users_value_is_kept()
    {
        using var g = new Game("[Drawer]\nDrawerLayout = card\n");
        g.Host("frames 1");
        var cfg = File.ReadAllText(g.CfgPath);
        // After one frame, every listed key must start a line of the config file, whether or not
        // the test set it.
        foreach (var key in new[] { "Enabled", "FaceSafeMaterial", "LowMemory", "MaxFaceSize", "MaxHeadsPerMatch", "SpawnsPerScan", "Drawer",
                     "DrawerLayout", "FpsLog", "HeadLogEnabled", "HeadLogLevel", "HairNoCompressUids", "HairTuner", "SettleSeconds",
                     "PortraitExport", "ChainDiag", "BoneBind", "ProfileHeads", "GenerateAllPlayers", "RosterLog" })
            Assert.Matches("(?m)^" + key + " = ", cfg);
        Assert.Contains("DrawerLayout = card", cfg);
        // MaxHeadsPerMatch was not set, so 40 is its written default.
        Assert.Contains("MaxHeadsPerMatch = 40", cfg);
    }

    [Fact]
    public void Own_log_has_the_header_and_only_this_plugins_warnings_unless_verbose()
    {
        using var g = new Game();
        // otherlog emits a line from another log source, which must stay out of this plug-in's
        // log; the head count is an info line and is absent until HeadLogLevel is on.
        g.Host("otherlog foreign line\nframes 3\nmatch 555555\nframes 3");
        var log = g.Log;
        Assert.StartsWith("=== HeadHunter2 2.3.2 ===", log);
        Assert.Contains("plugin GUID  : com.ixrara.headhunter2", log);
        Assert.Contains("  Enabled              True", log);
        Assert.DoesNotContain("foreign line", log);
        Assert.DoesNotContain("head(s) registered", log);

        using var v = new Game("[Logging]\nHeadLogLevel = true\n");
        v.Host("otherlog foreign line\nframes 3");
        Assert.Contains("[Info] [hh2] 3 head(s) registered", v.Log);
        Assert.DoesNotContain("foreign line", v.Log);
    }

    [Fact]
    public void Substitution_in_the_game_reaches_the_behaviour_through_the_harmony_patch()
    {
        using var g = new Game();
        var output = g.Host("match 10001001\nframes 3\nsub 10001001\nframes 3");
        Assert.Contains("[hh2] substitution uid=10001001 — settle re-scans armed", output);
    }

    [Fact]
    public void Enabled_false_attaches_no_head()
    {
        using var g = new Game("[General]\nEnabled = false\n");
        var output = g.Host("match 10001001 10001002\nframes 300\nscene");
        Assert.DoesNotContain("Head22_", output);
        Assert.DoesNotContain("hidden=True", output);
    }

    [Fact]
    public void MaxHeadsPerMatch_caps_the_heads_in_a_match()
    {
        using var g = new Game("[General]\nMaxHeadsPerMatch = 1\n");
        // Three uids are in the match, yet only one head node may appear.
        var output = g.Host("match 10001001 10001002 2000000001\nframes 300\nscene");
        Assert.Equal(1, Game.Count(output, "    Head22_"));
    }

    [Fact]
    public void FpsLog_writes_a_frame_rate_line_every_ten_seconds()
    {
        using var g = new Game("[Logging]\nFpsLog = true\n");
        // At the host's 60 fps, 1300 frames are about 21.7 s, enough for lines at 10 and 20 s;
        // with FpsLog off, 700 frames give none.
        g.Host("frames 1300");
        Assert.Equal(2, Game.Count(g.Log, "[hh2/fps] 60.0 fps"));
        using var off = new Game();
        off.Host("frames 700");
        Assert.DoesNotContain("[hh2/fps]", off.Log);
    }

    [Fact]
    public void Hair_tuner_panel_toggles_the_edge_pass_of_live_heads()
    {
        using var g = new Game("[Materials]\nHairTuner = true\n");
        // The click at 200 817 in the tuner panel switches the edge pass off, which disables the
        // head's edge renderer.
        var output = g.Host("match 10001001\nframes 130\nframes 1\ngui\nclick 200 817\nframes 1\nscene");
        Assert.Contains("gui edge pass (blended 2nd draw)", output);
        Assert.Contains("HH2HairEdge_10001001 enabled=False", output);
    }
}
