/*
 * Writes the curl noise texture to hdDir/curlnoise.png at most once per path per run. The
 * check-and-add on tried happens under a lock, the game data is scanned for the texture by name,
 * and a failed write is only logged.
 */
using System.Collections.Generic;
using System.IO;

namespace MuninMap.Models
{
    // The curl noise the weapon glow scrolls through, written once as <hd>/curlnoise.png from
    // the game's texture "curlnoise".
    internal static class NoiseExtractor
    {
        public const string TextureName = "curlnoise";
        private static readonly HashSet<string> tried = new HashSet<string>();

        public static void Ensure(string dataPath, string hdDir)
        {
            var path = Path.Combine(hdDir, "curlnoise.png");
            // A path is tried only once, even when the texture is absent or the write fails.
            lock (tried) if (File.Exists(path) || !tried.Add(path)) return;
            foreach (var t in TextureExtractor.Open(dataPath).textures)
            {
                if (t.name != TextureName) continue;
                try { TextureExtractor.Write(t, path, 1024); }
                catch (System.Exception e) { ZLog.LogWarning("MuninMap: writing the curl noise failed: " + e.Message); }
                return;
            }
        }
    }
}
