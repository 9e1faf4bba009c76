// Stand-in for a reader of the game's asset files: meshes, saved material values and RGBA textures, in its own binary file.
using System.Collections.Generic;
using System.IO;

namespace AssetFiles
{
    public sealed class MeshAsset
    {
        public string name;
        public float[] positions, normals, uvs;
        public List<int[]> subMeshes = new List<int[]>();
    }

    public sealed class MaterialAsset
    {
        public string name;
        public Dictionary<string, float[]> colors = new Dictionary<string, float[]>();
        public Dictionary<string, float> floats = new Dictionary<string, float>();
    }

    public sealed class TextureAsset
    {
        public string name;
        public int width, height;
        public byte[] rgba;
    }

    public sealed class GameData
    {
        private const int Magic = 0x31444641; // "AFD1"

        public List<MeshAsset> meshes = new List<MeshAsset>();
        public List<MaterialAsset> materials = new List<MaterialAsset>();
        public List<TextureAsset> textures = new List<TextureAsset>();

        // Reads dataPath/assets.dat; an empty GameData when the folder or file is missing.
        public static GameData Open(string dataPath)
        {
            var d = new GameData();
            var path = Path.Combine(dataPath ?? "", "assets.dat");
            if (string.IsNullOrEmpty(dataPath) || !File.Exists(path)) return d;
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (r.ReadInt32() != Magic) throw new InvalidDataException("not an asset file: " + path);
                for (int i = 0, n = r.ReadInt32(); i < n; i++)
                {
                    var m = new MeshAsset { name = r.ReadString(), positions = Floats(r), normals = Floats(r), uvs = Floats(r) };
                    for (int s = 0, ns = r.ReadInt32(); s < ns; s++)
                    {
                        var ix = new int[r.ReadInt32()];
                        for (var k = 0; k < ix.Length; k++) ix[k] = r.ReadInt32();
                        m.subMeshes.Add(ix);
                    }
                    d.meshes.Add(m);
                }
                for (int i = 0, n = r.ReadInt32(); i < n; i++)
                {
                    var m = new MaterialAsset { name = r.ReadString() };
                    for (int k = 0, nc = r.ReadInt32(); k < nc; k++) m.colors[r.ReadString()] = Floats(r);
                    for (int k = 0, nf = r.ReadInt32(); k < nf; k++) m.floats[r.ReadString()] = r.ReadSingle();
                    d.materials.Add(m);
                }
                for (int i = 0, n = r.ReadInt32(); i < n; i++)
                {
                    var t = new TextureAsset { name = r.ReadString(), width = r.ReadInt32(), height = r.ReadInt32() };
                    t.rgba = r.ReadBytes(r.ReadInt32());
                    d.textures.Add(t);
                }
            }
            return d;
        }

        // Writes dataPath/assets.dat, creating the folder; the host lays out the game's data with it.
        public void Save(string dataPath)
        {
            Directory.CreateDirectory(dataPath);
            using (var w = new BinaryWriter(File.Create(Path.Combine(dataPath, "assets.dat"))))
            {
                w.Write(Magic);
                w.Write(meshes.Count);
                foreach (var m in meshes)
                {
                    w.Write(m.name ?? ""); Floats(w, m.positions); Floats(w, m.normals); Floats(w, m.uvs);
                    w.Write(m.subMeshes.Count);
                    foreach (var ix in m.subMeshes) { w.Write(ix.Length); foreach (var i in ix) w.Write(i); }
                }
                w.Write(materials.Count);
                foreach (var m in materials)
                {
                    w.Write(m.name ?? "");
                    w.Write(m.colors.Count);
                    foreach (var kv in m.colors) { w.Write(kv.Key); Floats(w, kv.Value); }
                    w.Write(m.floats.Count);
                    foreach (var kv in m.floats) { w.Write(kv.Key); w.Write(kv.Value); }
                }
                w.Write(textures.Count);
                foreach (var t in textures)
                {
                    w.Write(t.name ?? ""); w.Write(t.width); w.Write(t.height);
                    w.Write(t.rgba.Length); w.Write(t.rgba);
                }
            }
        }

        // A null array is stored as length -1.
        private static float[] Floats(BinaryReader r)
        {
            var n = r.ReadInt32();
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
