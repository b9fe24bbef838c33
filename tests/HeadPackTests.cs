/*
 * Checks head packs through host runs: which pack files register and which are refused with a
 * logged reason, how match heads attach and hide the game head's parts, reuse and refresh of the
 * baked texture cache, Shift+F8 reload, release of a parked squad, and placement with bone binding
 * off. Assertions read the printed scene tree, and Line picks one node's line out of it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace HeadHunter2.Tests;

// Head packs: loading, attaching in a match, the bake cache, reload and release.
public class HeadPackTests
{
    /// <summary>
    /// Returns the first line that starts with the prefix once leading spaces are ignored; if none
    /// does, First throws and the test fails.
    /// </summary>
    private static string Line(string output, string start) => output.Split('\n').First(l => l.TrimStart().StartsWith(start));

    [Fact]
    public void Packs_load_and_broken_ones_are_skipped_with_a_warning()
    {
        using var g = new Game();
        // A short hand-made skin with a real png beside it must be refused with the bad magic
        // message asserted below.
        File.WriteAllBytes(g.Heads("30000001.skin"), new byte[] { 8, 0, 0, 0, 36, 0, 0, 0, 4, 0, 0, 0, 3, 0, 0, 0 });
        File.Copy(g.Heads("10001002.png"), g.Heads("30000001.png"));
        // 30000003 gets a skin but no png, and notauid.skin has a name that is not a uid; both are
        // refused.
        File.Copy(g.Heads("10001002.skin"), g.Heads("30000003.skin"));
        File.Copy(g.Heads("10001002.skin"), g.Heads("notauid.skin"));
        var output = g.Host("frames 2\nmatch 10001001 30000001 30000003\nframes 300\nscene");
        Assert.Contains("[hh2] 3 head(s) registered", output);
        Assert.Contains("30000001.skin: bad magic/B (3/4)", output);
        Assert.Contains("pack 30000003: not loaded (needs 30000003.png", output);
        Assert.Contains("heads/notauid.skin: name is not a uid — skipped", output);
        Assert.Contains("    Head22_10001001", output);
        // Of the three match uids, only 10001001 gets a head node.
        Assert.Equal(1, Game.Count(output, "    Head22_"));
    }

    [Fact]
    public void Match_heads_attach_to_their_players_hide_the_game_head_and_carry_the_cfg2_values()
    {
        using var g = new Game();
        var output = g.Host("match 10001001 10001002 555555\nframes 700\nscene");
        // rig1 runs from the 10001001 rig line to the 10001002 one and rig3 from 555555 to the
        // end, so each check sees one player's parts.
        var rig1 = output.Substring(output.IndexOf("rig uid=10001001"), output.IndexOf("rig uid=10001002") - output.IndexOf("rig uid=10001001"));
        var rig3 = output.Substring(output.IndexOf("rig uid=555555"));
        foreach (var part in new[] { "face_male_01", "hair_short_03", "eyebrows_01", "eyelashes_01" })
        {
            // The parts the pack head replaces are hidden on the player with a pack and left
            // showing on the player without one.
            Assert.Contains(part + " enabled=True hidden=True", rig1);
            Assert.Contains(part + " enabled=True hidden=False", rig3);
        }
        Assert.Contains("eye_L enabled=True hidden=False", rig1);
        Assert.Contains("body_kit enabled=True hidden=False", rig1);
        var head = Line(rig1, "Head22_10001001");
        Assert.Contains("_BaseColor=RGBA(0.900, 0.850, 0.800, 1.000)", head);
        Assert.Contains("_Smoothness=0.25", head);
        Assert.Contains("_BaseMap=64x64", head);
        var hair = Line(rig1, "HH2Hair_10001001");
        Assert.Contains("_BaseColor=RGBA(0.200, 0.145, 0.106, 1.000)", hair);
        Assert.Contains("_EmissionColor=RGBA(0.400, 0.400, 0.400, 1.000)", hair);
        Assert.Contains("queue=2450", hair);
        Assert.Contains("Head22_10001002", output);
        Assert.DoesNotContain("Head22_555555", output);
        Assert.Equal(1, Game.Count(output, "uid=555555: no pack"));
    }

    [Fact]
    public void Idle_pre_bake_fills_the_cache_the_next_match_reuses_it_and_a_newer_png_makes_it_stale()
    {
        using var g = new Game();
        var cache = Path.Combine(g.Dir, "BepInEx", "cache", "hh2");
        Assert.Contains("idle pre-bake complete (7 texture(s))", g.Host("frames 20"));
        var stamps = Directory.GetFiles(cache).ToDictionary(f => f, File.GetLastWriteTimeUtc);
        // The first run has no match and bakes all seven textures into the cache folder.
        Assert.Equal(7, stamps.Count);

        var second = g.Host("match 10001001 10001002\nframes 300\nscene");
        Assert.DoesNotContain("queued for idle pre-bake", second);
        Assert.Contains("Head22_10001001", second);
        // Unchanged write times show that the second run read the cache instead of baking again.
        Assert.All(stamps, kv => Assert.Equal(kv.Value, File.GetLastWriteTimeUtc(kv.Key)));

        // A png newer than its baked copy makes only that entry stale, so one texture is queued
        // and one cache file is rewritten.
        File.SetLastWriteTimeUtc(g.Heads("10001002.png"), DateTime.UtcNow.AddMinutes(1));
        Assert.Contains("1 texture(s) queued for idle pre-bake", g.Host("frames 20"));
        Assert.Single(stamps, kv => File.GetLastWriteTimeUtc(kv.Key) != kv.Value);
    }

    [Fact]
    public void Shift_F8_reloads_the_packs_and_attaches_a_newly_added_one()
    {
        using var g = new Game();
        File.AppendAllText(g.Heads("10001001.cfg2"), "eye_fm_off = 0,0.01,0\n");
        // Mid-run, the ~ action copies the 10001002 pack files in as 40000001; only the shifted F8
        // reloads, and 10001001 respawns once more.
        var output = g.Host("match 10001001 40000001\nframes 300\n~\nkey F8\nkey F8 shift\nframes 300\nscene", () =>
        {
            foreach (var ext in new[] { ".skin", ".png" }) File.Copy(g.Heads("10001002" + ext), g.Heads("40000001" + ext));
        });
        Assert.Equal(1, Game.Count(output, "Shift+F8 reload"));
        Assert.Contains("[hh2] Shift+F8 reload: 4 head(s), rescan armed", output);
        Assert.Equal(2, Game.Count(output, "spawn uid=10001001"));
        Assert.Contains("    Head22_40000001", output);
        // This eye_L offset comes from the line appended to 10001001.cfg2 before the run.
        Assert.Contains("eye_L enabled=True hidden=False at=(0.00, 0.01, 0.00)", output);
    }

    [Fact]
    public void Heads_are_released_when_the_squad_stays_parked()
    {
        using var g = new Game();
        var output = g.Host("match 10001001\nframes 300\npark\nframes 600\nscene\nframes 900\nscene");
        int parked = output.IndexOf("squad parked >20 s (match over) — releasing 1 head(s)");
        // The release message follows the first scene dump, which still lists the hair; the later
        // dump has no head node.
        Assert.True(parked > output.IndexOf("> scene"));
        Assert.Contains("HH2Hair_10001001", output.Substring(0, parked));
        Assert.DoesNotContain("Head22_", output.Substring(parked));
        Assert.Contains("all actives despawned — rescan armed (10 s)", output);
    }

    [Fact]
    public void Chain_skinned_heads_follow_the_rigs_head_bone_when_bone_binding_is_off()
    {
        using var g = new Game("[General]\nBoneBind = false\n");
        var output = g.Host("match 10001001 10001002\nframes 300\nscene");
        Assert.Contains("CHAIN-SKINNED spawn uid=10001002", output);
        // With BoneBind off, 10001002 is chain-skinned and the hair sits at height 1.60.
        Assert.Contains("HH2Hair_10001001 enabled=True hidden=False at=(0.00, 1.60, 0.00)", output);
    }
}
