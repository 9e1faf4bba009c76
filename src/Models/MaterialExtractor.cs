using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MuninMap.Models
{
    // Saved colours and floats of materials, read from the game's data into one text file a
    // material under <store>/materials/: lines "prop r g b a" and "#prop v".
    internal static class MaterialExtractor
    {
        public static volatile bool Running;
        // Guards all three: parsed files by path, names asked for and names the game lacked
        // (both as dir + "\n" + name).
        private static readonly Dictionary<string, Dictionary<string, Color>> cache = new Dictionary<string, Dictionary<string, Color>>();
        private static readonly HashSet<string> asked = new HashSet<string>();
        private static readonly HashSet<string> missing = new HashSet<string>();

        private static string PathOf(string dir, string name)
        {
            return Path.Combine(dir, "materials", PrefabExporter.FileSafe(name) + ".txt");
        }

        public static bool Known(string dir, string name) { return File.Exists(PathOf(dir, name)); }

        public static bool Start(IEnumerable<string> names, string dir, Action done)
        {
            if (Running) return false;
            var want = new HashSet<string>();
            lock (cache)
                foreach (var n in names)
                    if (!Known(dir, n) && asked.Add(dir + "\n" + n)) want.Add(n);
            if (want.Count == 0) return false;
            Running = true;
            TextureExtractor.InBackground("materials", data =>
            {
                foreach (var m in data.materials)
                {
                    if (!want.Remove(m.name)) continue;
                    var lines = new List<string>();
                    foreach (var kv in m.colors)
                        lines.Add(kv.Key + " " + string.Join(" ", Array.ConvertAll(kv.Value, F)));
                    foreach (var kv in m.floats) lines.Add("#" + kv.Key + " " + F(kv.Value));
                    var path = PathOf(dir, m.name);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Written under the lock, so TryColor never parses half a file.
                    lock (cache) { File.WriteAllLines(path, lines); cache.Remove(path); }
                }
                lock (cache) foreach (var n in want) missing.Add(dir + "\n" + n);
            }, () => Running = false, done);
            return true;
        }

        // A '#' prop is a float, given as (v, 0, 0, 1). tried: the game was asked and had none.
        public static bool TryColor(string dir, string name, string prop, out Color colour, out bool tried)
        {
            colour = default(Color);
            var path = PathOf(dir, name);
            lock (cache)
            {
                tried = missing.Contains(dir + "\n" + name);
                Dictionary<string, Color> props;
                if (!cache.TryGetValue(path, out props))
                {
                    if (!File.Exists(path)) return false;
                    props = new Dictionary<string, Color>();
                    try
                    {
                        foreach (var line in File.ReadAllLines(path))
                        {
                            var p = line.Split(' ');
                            var v = new float[p.Length];
                            for (var i = 1; i < p.Length; i++) v[i] = float.Parse(p[i], CultureInfo.InvariantCulture);
                            if (p.Length == 2) props[p[0]] = new Color(v[1], 0f, 0f, 1f);
                            else if (p.Length >= 4) props[p[0]] = new Color(v[1], v[2], v[3], p.Length > 4 ? v[4] : 1f);
                        }
                    }
                    catch { }
                    cache[path] = props;
                }
                return props.TryGetValue(prop, out colour);
            }
        }

        private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    }
}
