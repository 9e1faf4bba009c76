/*
 * Stores mesh data as one small binary file per key under dir/meshes and reads it back. A file
 * holds positions, normals and uvs as length-prefixed float arrays, then the submesh count, with
 * each submesh as a length-prefixed list of uint indices; Save and Load must keep this order. A
 * key joins a file-safe name with the vertex count, the submesh count and the first submesh's
 * index count, so meshes that share a name but differ in shape get different files.
 */
using System.Collections.Generic;
using System.IO;

namespace MuninMap.Models
{
    // Meshes read from the game's data, one binary file a mesh under <store>/meshes/.
    internal static class MeshCache
    {
        public sealed class Data
        {
            public float[] positions, normals, uvs;
            public List<uint[]> subMeshes = new List<uint[]>();
        }

        /// <summary>
        /// Example: 120 vertices, 2 submeshes and 300 indices give FileSafe(name) + "_120_2_300".
        /// </summary>
        public static string Key(string name, int vertexCount, int subMeshCount, int indexCount)
        {
            return PrefabExporter.FileSafe(name) + "_" + vertexCount + "_" + subMeshCount + "_" + indexCount;
        }

        private static string PathOf(string dir, string key) { return Path.Combine(dir, "meshes", key + ".mesh"); }

        public static bool Exists(string dir, string key) { return File.Exists(PathOf(dir, key)); }

        public static Data Load(string dir, string key)
        {
            // Any read error, such as a truncated file, gives null just as a missing file does, so
            // callers treat the mesh as not cached.
            try
            {
                var path = PathOf(dir, key);
                if (!File.Exists(path)) return null;
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    var d = new Data { positions = Floats(r), normals = Floats(r), uvs = Floats(r) };
                    // Positions are required; normals and uvs may be null.
                    if (d.positions == null) return null;
                    for (int s = 0, n = r.ReadInt32(); s < n; s++)
                    {
                        var ix = new uint[r.ReadInt32()];
                        for (var i = 0; i < ix.Length; i++) ix[i] = r.ReadUInt32();
                        d.subMeshes.Add(ix);
                    }
                    return d;
                }
            }
            catch { return null; }
        }

        public static void Save(string dir, string key, Data data)
        {
            // Unlike Load, Save lets exceptions through; File.Create overwrites an existing entry.
            Directory.CreateDirectory(Path.Combine(dir, "meshes"));
            using (var w = new BinaryWriter(File.Create(PathOf(dir, key))))
            {
                Floats(w, data.positions); Floats(w, data.normals); Floats(w, data.uvs);
                w.Write(data.subMeshes.Count);
                foreach (var ix in data.subMeshes) { w.Write(ix.Length); foreach (var i in ix) w.Write(i); }
            }
        }

        // A null array is stored as length -1.
        private static float[] Floats(BinaryReader r)
        {
            var n = r.ReadInt32();
            // Any negative length reads back as null.
            if (n < 0) return null;
            var a = new float[n];
            for (var i = 0; i < n; i++) a[i] = r.ReadSingle();
            return a;
        }

        private static void Floats(BinaryWriter w, float[] a)
        {
            w.Write(a == null ? -1 : a.Length);
            if (a != null) foreach (var f in a) w.Write(f);
        }
    }
}
