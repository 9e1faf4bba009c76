/*
 * Fills the mesh cache in the background for keys that have no file yet. Start drops keys that are
 * already cached or already requested for the same dir, then gives TextureExtractor.InBackground a
 * callback. The callback rebuilds each mesh's key from its counts and saves the meshes still
 * wanted, and Running is cleared when it finishes.
 */
using System;
using System.Collections.Generic;

namespace MuninMap.Models
{
    // Meshes the game keeps unreadable, read from its data into the mesh cache by key.
    internal static class MeshExtractor
    {
        /// <summary>
        /// Set here and cleared by the finish callback; volatile, so other threads see the write.
        /// </summary>
        public static volatile bool Running;
        /// <summary>
        /// Entries are dir, a newline, then key; never cleared, so a key that extraction did not
        /// find is not requested again.
        /// </summary>
        private static readonly HashSet<string> asked = new HashSet<string>();

        public static bool Start(IEnumerable<string> keys, string dir, Action done)
        {
            if (Running) return false;
            var want = new HashSet<string>();
            foreach (var k in keys)
                if (!MeshCache.Exists(dir, k) && asked.Add(dir + "\n" + k)) want.Add(k);
            if (want.Count == 0) return false;
            Running = true;
            TextureExtractor.InBackground("meshes", data =>
            {
                foreach (var m in data.meshes)
                {
                    if (m.positions == null) continue;
                    var key = MeshCache.Key(m.name, m.positions.Length / 3, m.subMeshes.Count,
                        m.subMeshes.Count > 0 ? m.subMeshes[0].Length : 0);
                    // Removing the key both filters out unwanted meshes and stops a second mesh
                    // with the same key from being saved.
                    if (!want.Remove(key)) continue;
                    var d = new MeshCache.Data { positions = m.positions, normals = m.normals, uvs = m.uvs };
                    foreach (var ix in m.subMeshes) d.subMeshes.Add(Array.ConvertAll(ix, i => (uint)i));
                    MeshCache.Save(dir, key, d);
                }
            }, () => Running = false, done);
            return true;
        }
    }
}
