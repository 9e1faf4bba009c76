using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AssetFiles;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace MuninMap.Models
{
    // Texture sheets read from the game's data, halved to size and written as PNG.
    internal static class TextureExtractor
    {
        public static volatile bool Running;
        private static readonly HashSet<string> asked = new HashSet<string>();

        public static bool Start(IEnumerable<string> names, string dir, int size, Action done)
        {
            if (Running) return false;
            var want = new HashSet<string>();
            foreach (var n in names)
                if (!File.Exists(Path.Combine(dir, PrefabExporter.TextureFileName(n))) && asked.Add(dir + "\n" + n)) want.Add(n);
            if (want.Count == 0) return false;
            Running = true;
            InBackground("textures", data =>
            {
                foreach (var t in data.textures)
                    if (want.Remove(t.name)) Write(t, Path.Combine(dir, PrefabExporter.TextureFileName(t.name)), size);
            }, () => Running = false, done);
            return true;
        }

        // The game's data at dataPath; empty when it cannot be read.
        internal static GameData Open(string dataPath)
        {
            try { return GameData.Open(dataPath); }
            catch (Exception e) { ZLog.LogWarning("MuninMap: reading the game's data failed: " + e.Message); return new GameData(); }
        }

        // Runs work on the game's data on a background thread, then finish and done there; errors are
        // logged. Application.dataPath is taken here, on the calling thread; the data is read in the background.
        internal static void InBackground(string what, Action<GameData> work, Action finish, Action done)
        {
            var dataPath = Application.dataPath;
            new Thread(() =>
            {
                try { work(Open(dataPath)); }
                catch (Exception e) { ZLog.LogWarning("MuninMap: fetching " + what + " failed: " + e.Message); }
                finish();
                try { done?.Invoke(); }
                catch (Exception e) { ZLog.LogWarning("MuninMap: after fetching " + what + ": " + e.Message); }
            }) { IsBackground = true }.Start();
        }

        // Halves the sheet (2x2 box average) until no side exceeds size, then writes it as PNG.
        internal static void Write(TextureAsset t, string path, int size)
        {
            int w = t.width, h = t.height;
            var px = t.rgba;
            while (w > size || h > size)
            {
                int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
                var o = new byte[nw * nh * 4];
                for (var y = 0; y < nh; y++)
                    for (var x = 0; x < nw; x++)
                    {
                        int x0 = Math.Min(x * 2, w - 1), x1 = Math.Min(x * 2 + 1, w - 1);
                        int y0 = Math.Min(y * 2, h - 1), y1 = Math.Min(y * 2 + 1, h - 1);
                        for (var c = 0; c < 4; c++)
                            o[(y * nw + x) * 4 + c] = (byte)((px[(y0 * w + x0) * 4 + c] + px[(y0 * w + x1) * 4 + c]
                                + px[(y1 * w + x0) * 4 + c] + px[(y1 * w + x1) * 4 + c] + 2) / 4);
                    }
                px = o; w = nw; h = nh;
            }
            var png = ImageConversion.EncodeArrayToPNG(px, GraphicsFormat.R8G8B8A8_UNorm, (uint)w, (uint)h);
            // Written aside and moved in, so no one sees half a file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path + ".tmp", png);
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }
    }
}
