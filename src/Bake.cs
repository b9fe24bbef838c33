/*
 * Lets a converted texture be reloaded without decoding its source again. Store and TryLoad both
 * name their file through CachePath, so a cache entry is shared only when the full path, byte
 * length and cap are all equal. TryLoad reads only after Has accepts the entry. Neither method
 * throws: each turns an exception into a logged warning, and TryLoad then returns null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;

namespace HeadHunter2;

/// <summary>
/// Cache of converted textures under BepInEx/cache/hh2, one file per source path, file size and cap:
/// a header (width, height, format, mip count) and the raw texture bytes. A cache file older than its
/// source is stale.
/// </summary>
internal static class Bake
{
    private static string CachePath(string src, int cap)
    {
        // FileInfo.Length throws FileNotFoundException when src is missing, so Has throws too;
        // TryLoad and Store catch it.
        var fi = new FileInfo(src);
        using var sha = SHA1.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes(fi.FullName + "|" + fi.Length + "|" + cap));
        return Path.Combine(Paths.BepInExRootPath, "cache", "hh2", BitConverter.ToString(h).Replace("-", "") + ".tex");
    }

    public static bool Has(string src, int cap)
    {
        string p = CachePath(src, cap);
        // The comparison is >=, so a cache file stamped at exactly the source's time still counts
        // as fresh.
        return File.Exists(p) && File.GetLastWriteTimeUtc(p) >= File.GetLastWriteTimeUtc(src);
    }

    public static Texture2D TryLoad(string src, int cap, bool linear)
    {
        try
        {
            if (!Has(src, cap)) return null;
            using var r = new BinaryReader(File.OpenRead(CachePath(src, cap)));
            int w = r.ReadInt32(), h = r.ReadInt32(), fmt = r.ReadInt32(), mips = r.ReadInt32();
            var t = new Texture2D(w, h, (TextureFormat)fmt, mips > 1, linear);
            // The header is four Int32 values, 16 bytes, so everything after it is the raw pixel
            // data.
            t.LoadRawTextureData(r.ReadBytes((int)(r.BaseStream.Length - 16)));
            // The mip levels come from the file, so Apply is told not to recompute them.
            t.Apply(false, false);
            return t;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[hh2/bake] {src}: cache unreadable ({e.GetType().Name}) — decoding the PNG"); return null; }
    }

    public static void Store(string src, int cap, Texture2D t)
    {
        try
        {
            string p = CachePath(src, cap);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            using var w = new BinaryWriter(File.Create(p));
            w.Write(t.width); w.Write(t.height); w.Write((int)t.format); w.Write(t.mipmapCount);
            w.Write(t.GetRawTextureData());
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[hh2/bake] store {src}: {e.GetType().Name} {e.Message}"); }
    }
}
