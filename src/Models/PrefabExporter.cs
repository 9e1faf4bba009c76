using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MuninMap.Tiles;
using UnityEngine;

namespace MuninMap.Models
{
    // Turns a Unity material into a glb primitive's colour, colour sheet and cut-out flag.
    internal static class PrefabExporter
    {
        public sealed class Result
        {
            // Names of the texture sheets the exported parts would like, each once.
            public readonly List<string> wants = new List<string>();
        }

        // The file a sheet is stored under.
        public static string TextureFileName(string name) { return FileSafe(name) + ".png"; }

        // A name fit for a file of the store: characters outside [A-Za-z0-9_.-] become '_'.
        internal static string FileSafe(string name)
        {
            var sb = new StringBuilder(name ?? "");
            for (var i = 0; i < sb.Length; i++)
            {
                var c = sb[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-')) sb[i] = '_';
            }
            return sb.ToString();
        }

        // The name of the material's _MainTex, or null when there is no named one.
        public static string ColorTextureName(Material m)
        {
            try
            {
                if (!Has(m, "_MainTex")) return null;
                var t = m.GetTexture("_MainTex");
                return t != null && !string.IsNullOrEmpty(t.name) ? t.name : null;
            }
            catch { return null; }
        }

        public static bool Has(Material m, string property)
        {
            try { return m != null && m.HasProperty(property); }
            catch { return false; }
        }

        public static void ApplyMaterial(GlbWriter.Primitive prim, Material mat, string dir, Palette.Rgb fallback, Result res)
        {
            prim.r = fallback.r / 255f; prim.g = fallback.g / 255f; prim.b = fallback.b / 255f;
            if (mat == null) return;
            try
            {
                if (Has(mat, "_Color")) { var c = mat.GetColor("_Color"); prim.r = c.r; prim.g = c.g; prim.b = c.b; }
            }
            catch { }
            prim.alphaMask = CutOut(mat);
            var sheet = ColorTextureName(mat);
            if (sheet == null) return;
            if (!res.wants.Contains(sheet)) res.wants.Add(sheet);
            var file = TextureFileName(sheet);
            if (dir != null && File.Exists(Path.Combine(dir, file))) prim.textureUri = file;
        }

        // Cut out: alpha testing switched on with a cut-off above 0, or a shader named as cutout.
        private static bool CutOut(Material m)
        {
            try
            {
                var kw = m.shaderKeywords;
                if (Has(m, "_Cutoff") && m.GetFloat("_Cutoff") > 0f && kw != null && Array.IndexOf(kw, "_ALPHATEST_ON") >= 0)
                    return true;
                var sh = m.shader != null ? m.shader.name : null;
                return sh != null && sh.IndexOf("cutout", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
    }
}
