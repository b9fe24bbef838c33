/*
 * Writes this plugin's log messages to a separate file under the BepInEx root, acting as a BepInEx
 * log listener. Attach creates one instance: it rotates any existing file to a ".prev" copy, opens
 * an auto-flushing writer, writes a header with environment details and current setting values,
 * then registers with Logger.Listeners. LogEvent filters each message by source name and level and
 * appends it under a lock. Dispose writes a closing line, releases the writer and clears the
 * instance so Attach can run again.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace HeadHunter2;

/// <summary>
/// Our own log file, holding only this plugin's messages.
///
/// The listener callback runs on whatever thread logged, so writes to the StreamWriter are locked.
/// </summary>
public sealed class HeadLog : ILogListener, IDisposable
{
    private static HeadLog _instance;
    private StreamWriter _w;
    private readonly object _gate = new object();

    /// <summary>
    /// The listener asks for every level; level filtering happens in LogEvent.
    /// </summary>
    public LogLevel LogLevelFilter => LogLevel.All;

    public static void Attach()
    {
        try
        {
            // A second Attach does nothing while an instance exists.
            if (_instance != null) return;
            bool enabled = true;
            // Logging defaults to on when the setting is unbound or reading it throws.
            try { enabled = Plugin.HeadLogEnabled == null || Plugin.HeadLogEnabled.Value; } catch { }
            if (!enabled) return;
            string path = Path.Combine(Paths.BepInExRootPath, "HeadHunter2.log");
            try
            {
                // Keeps one previous run: the old .prev is deleted, then the current file becomes
                // .prev. If that fails, FileMode.Create below simply overwrites the file.
                if (File.Exists(path))
                {
                    string prev = path + ".prev";
                    if (File.Exists(prev)) File.Delete(prev);
                    File.Move(path, prev);
                }
            }
            catch { }

            HeadLog l = new HeadLog();
            // FileShare.ReadWrite lets other programs open the file while it is being written;
            // AutoFlush sends each line to disk at once.
            l._w = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
            l._w.AutoFlush = true;
            _instance = l;
            l.WriteHeader();
            // Registration comes after the header is written, so no messages arrive while the
            // header is being written.
            Logger.Listeners.Add(l);
            Plugin.Log.LogInfo("[hh2] log file: " + path);
        }
        catch (Exception e)
        {
            try { Plugin.Log.LogWarning("[hh2] HeadLog.Attach failed: " + e.GetType().Name + " " + e.Message); } catch { }
        }
    }

    private void WriteHeader()
    {
        try
        {
            _w.WriteLine("=== HeadHunter2 2.3.2 ===");
            _w.WriteLine("started      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            _w.WriteLine("plugin GUID  : com.ixrara.headhunter2");
            try { _w.WriteLine("game root    : " + Paths.GameRootPath); } catch { }
            try { _w.WriteLine("OS / CLR     : " + Environment.OSVersion + " / " + Environment.Version); } catch { }
            _w.WriteLine();
            _w.WriteLine("--- settings (what this run is actually using) ---");
            Setting("Enabled", Plugin.Enabled);
            Setting("FaceSafeMaterial", Plugin.FaceSafeMaterial);
            Setting("LowMemory", Plugin.LowMemory);
            Setting("MaxFaceSize", Plugin.MaxFaceSize);
            Setting("MaxHeadsPerMatch", Plugin.MaxHeadsPerMatch);
            Setting("SpawnsPerScan", Plugin.SpawnsPerScan);
            Setting("Drawer", Plugin.Drawer);
            Setting("FpsLog", Plugin.FpsLog);
            _w.WriteLine();
            _w.WriteLine("--- log ---");
        }
        catch { }
    }

    /// <summary>
    /// Reads the config entry's Value property by reflection so any entry type can be printed. A
    /// null entry prints "(not bound)", and an entry without a Value property prints an empty
    /// value.
    /// </summary>
    private void Setting(string name, object entry)
    {
        try
        {
            if (entry == null) { _w.WriteLine($"  {name,-20} (not bound)"); return; }
            System.Reflection.PropertyInfo p = entry.GetType().GetProperty("Value");
            object v = p != null ? p.GetValue(entry, null) : null;
            _w.WriteLine($"  {name,-20} {v}");
        }
        catch { }
    }

    /// <summary>
    /// Matches source names by case-insensitive prefix; a null or empty source never matches.
    /// </summary>
    private static bool Ours(string src)
    {
        if (string.IsNullOrEmpty(src)) return false;
        return src.StartsWith("HeadHunter", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("HH2", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("HH3", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("ManagerHeads", StringComparison.OrdinalIgnoreCase);
    }

    public void LogEvent(object sender, LogEventArgs e)
    {
        try
        {
            if (e == null || _w == null) return;

            // Every message reaches every listener, so keep only our own sources.
            string src = null;
            try { src = e.Source != null ? e.Source.SourceName : null; } catch { }
            if (!Ours(src)) return;

            // Info and Debug are skipped unless the verbose setting is on.
            try { if (Plugin.HeadLogLevel != null && !Plugin.HeadLogLevel.Value && e.Level > LogLevel.Message) return; } catch { }

            // The lock serialises writes from different logging threads onto the one writer.
            lock (_gate)
                _w.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{e.Level}] {e.Data}");
        }
        catch { }
    }

    public void Dispose()
    {
        try
        {
            lock (_gate)
            {
                if (_w != null)
                {
                    _w.WriteLine();
                    _w.WriteLine("=== closed " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
                    _w.Flush();
                    _w.Dispose();
                    _w = null;
                }
            }
        }
        catch { }
        // Clearing the instance lets a later Attach open a new file.
        _instance = null;
    }
}
