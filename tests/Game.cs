/*
 * Each test builds a Game, which copies samples/game into a fresh temp folder with the given
 * plug-in config, runs the host program on that folder with a script fed to standard input, and
 * returns everything it printed. StartGenerator runs the Python generator beside it. Dispose stops
 * that process and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace HeadHunter2.Tests;

/// <summary>A copy of the sample game folder, and runs of the host program (the loader and game) on it.</summary>
public sealed class Game : IDisposable
{
    public static readonly string Repo = FindRepo();
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "hh2test_" + Guid.NewGuid().ToString("N"));
    private Process _generator;

    public Game(string cfg = "")
    {
        Copy(Path.Combine(Repo, "samples", "game"), Dir);
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        File.WriteAllText(CfgPath, cfg);
    }

    public string CfgPath => Path.Combine(Dir, "BepInEx", "config", "com.ixrara.headhunter2.cfg");
    public string Heads(string name) => Path.Combine(Dir, "heads", name);
    public static int Count(string text, string part) => System.Text.RegularExpressions.Regex.Matches(text, System.Text.RegularExpressions.Regex.Escape(part)).Count;
    public string Log => File.ReadAllText(Path.Combine(Dir, "BepInEx", "HeadHunter2.log"));

    private static string FindRepo()
    {
        var d = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "samples"))) d = Path.GetDirectoryName(d);
        return d;
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    private ProcessStartInfo Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Both the host and the generator see the test folder as HOME and load Python modules from
        // the stubs folder.
        psi.Environment["HOME"] = Dir;
        psi.Environment["PYTHONPATH"] = Path.Combine(Repo, "stubs");
        return psi;
    }

    /// <summary>Runs the host on a script; each "~" line pauses the script, runs the next action, then goes on.</summary>
    public string Host(string script, params Action[] pauses)
    {
        // The test assembly runs from bin/<config>/<tfm>, so the parent folder's name (Debug, say)
        // picks the matching Host build.
        string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var host = Path.Combine(Repo, "stubs", "Host", "bin", config, "net10.0", "Host.dll");
        using var p = Process.Start(Start("dotnet", host, Dir));
        var output = new StringBuilder();
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        // Each line goes both to the full transcript and to a queue that the sync wait below
        // reads.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (output) output.AppendLine(e.Data); lines.Add(e.Data); } };
        p.BeginOutputReadLine();
        int pause = 0;
        foreach (var line in script.Split('\n').Select(l => l.Trim()))
        {
            if (line != "~") { p.StandardInput.WriteLine(line); continue; }
            // A sync command is sent and lines are consumed until its echo, so the host has
            // handled every earlier command before the action runs; actions are used one per ~
            // line, in order.
            p.StandardInput.WriteLine("sync");
            while (!lines.Take().StartsWith("> sync")) { }
            pauses[pause++]();
        }
        p.StandardInput.Close();
        // Closing stdin ends the script; the host gets two minutes and is then killed along with
        // its child processes.
        if (!p.WaitForExit(120000)) p.Kill(true);
        // The parameterless wait returns only after the redirected output has been fully read, so
        // the transcript is complete.
        p.WaitForExit();
        lock (output) return output.ToString() + p.StandardError.ReadToEnd();
    }

    public void StartGenerator() => _generator = Process.Start(Start("python3", "-m", "newgen.service", Dir));

    public void Dispose()
    {
        if (_generator != null) { _generator.Kill(); _generator.WaitForExit(); }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
