/*
 * Makes posed 3D player portraits: a glb file and a JSON manifest under the model store, both
 * named by an eight-hex-digit key hashed from the player's look and gear. Id records the spec and
 * queues its key, and Json either serves a finished manifest or queues the key again and answers
 * pending. Pump is a never-ending Unity coroutine that takes one key per pass and calls Make. Make
 * dresses, poses and walks a Player copy, writes both files, and notes per key the textures,
 * meshes and materials it could not resolve. Pump then starts extractor rounds for those
 * (materials first, then meshes, then textures), and when a round reports done it deletes affected
 * manifests and queues their keys again. Shared collections are guarded by sync; the done flags
 * are set from the completion callbacks handed to the extractors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using MuninMap.Live;
using MuninMap.Tiles;
using MuninMap.Util;
using UnityEngine;

namespace MuninMap.Models
{
    // Posed 3D portraits of the players, written as glb files with a JSON manifest.
    //
    // The spec is built from the appearance and gear each player shows. The portrait pass
    // creates its own Player instance far below the world with network init disabled, dresses
    // it the same way, lets it take the stance its held items want, and walks its meshes.
    // Meshes, materials and textures the install does not have yet are asked for from the game,
    // and the portrait is made again once they arrive.
    internal static class Portraits
    {
        /// <summary>
        /// What a portrait is made from: model index, skin and hair colours, hair and beard item
        /// names, and per-slot item names and variants. Id puts only slots with a non-empty item
        /// into gear, and only variants above 0 into variants.
        /// </summary>
        private sealed class Spec
        {
            public int model;
            public Vector3 skin, hair;
            public string hairItem, beardItem;
            public Dictionary<string, string> gear = new Dictionary<string, string>();
            public Dictionary<string, int> variants = new Dictionary<string, int>();
        }

        /// <summary>
        /// Specs by key. Entries are added only by Id and never removed here, so Json and Pump can
        /// re-queue any key Id has seen this session.
        /// </summary>
        private static readonly Dictionary<string, Spec> specs = new Dictionary<string, Spec>();
        /// <summary>
        /// Keys waiting for Make, in arrival order; the lock on sync covers every access.
        /// </summary>
        private static readonly Queue<string> queue = new Queue<string>();
        /// <summary>
        /// Mirrors the queue plus the key being made, so HashSet.Add doubles as the test that stops
        /// a key being queued twice. Pump removes a key only after its Make returns.
        /// </summary>
        private static readonly HashSet<string> queued = new HashSet<string>();
        /// <summary>
        /// Per portrait key, the texture names still without an hd copy; the next two hold mesh
        /// cache keys and material names. Make replaces or clears a key's entries each time it
        /// finishes, and Pump drops them when it re-queues the key.
        /// </summary>
        private static readonly Dictionary<string, List<string>> missingTex = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, List<string>> missingMesh = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, List<string>> missingMat = new Dictionary<string, List<string>>();
        private static readonly object sync = new object();
        /// <summary>
        /// Each is set to true by the callback passed to its extractor's Start and set back to
        /// false by Pump when it handles that round.
        /// </summary>
        private static volatile bool meshDone, matDone, texDone;
        /// <summary>
        /// Size handed to TextureExtractor.Start for every hd sheet it fetches.
        /// </summary>
        private const int HdSize = 1024;
        /// <summary>
        /// The order in which gear names are appended to the key string, so changing it changes
        /// every key and leaves existing portrait files under names nothing asks for.
        /// </summary>
        private static readonly string[] Slots =
        {
            "helmet", "chest", "legs", "shoulder", "utility", "trinket",
            "right", "left", "rightBack", "leftBack"
        };
        private static readonly int hairShader = Shader.PropertyToID("_SkinColor");

        /// <summary>
        /// Picks the animation state the held items want, as the number Make feeds to the
        /// Animator's statef and statei parameters.
        /// </summary>
        private static int StanceOf(Spec spec)
        {
            // Looks a slot's item up through ObjectDB; a missing name, prefab, ItemDrop or item
            // data, or any exception, gives null, which counts as an empty hand.
            ItemDrop.ItemData.SharedData Shared(string slot)
            {
                string name;
                if (!spec.gear.TryGetValue(slot, out name) || string.IsNullOrEmpty(name)) return null;
                try
                {
                    return ObjectDB.instance.GetItemPrefab(name)
                        ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                }
                catch { return null; }
            }

            var left = Shared("left");
            // The left hand decides first: a torch there gives the left-torch stance, any other left
            // item its own animation state. With neither hand filled the stance is 0.
            if (left != null) return left.m_itemType == ItemDrop.ItemData.ItemType.Torch
                ? (int)ItemDrop.ItemData.AnimationState.LeftTorch : (int)left.m_animationState;
            // Reached only with an empty or unknown left hand; a right-hand item then sets the
            // stance by its own animation state.
            var right = Shared("right");
            return right == null ? 0 : (int)right.m_animationState;
        }

        // Cheap - builds the spec and returns its key, queueing the portrait when it has not
        // been made yet.
        public static string Id(Players.Look look, Func<string, string> gearOf, Func<string, int> variantOf)
        {
            // The key string starts with a fixed tag, then model, both colours as hex, and hair
            // and beard names, each after a '|'. Every slot then adds '|' and its name even when
            // empty, so each slot keeps its position; a variant above 0 is added as ':' and its
            // number, e.g. "|Club:2".
            var sb = new StringBuilder("p13|");
            sb.Append(look.model).Append('|').Append(Players.Hex(look.skin))
              .Append('|').Append(Players.Hex(look.hair))
              .Append('|').Append(look.hairItem).Append('|').Append(look.beardItem);
            var spec = new Spec
            {
                model = look.model, skin = look.skin, hair = look.hair,
                hairItem = look.hairItem, beardItem = look.beardItem
            };
            foreach (var slot in Slots)
            {
                var name = gearOf(slot) ?? "";
                sb.Append('|').Append(name);
                if (name.Length == 0) continue;
                spec.gear[slot] = name;
                // With no variant callback every variant is 0, so nothing is appended and no
                // variant is stored.
                var v = variantOf != null ? variantOf(slot) : 0;
                if (v > 0) { sb.Append(':').Append(v); spec.variants[slot] = v; }
            }
            // The key is the string's stable hash as an unsigned 32-bit value in eight lowercase
            // hex digits, exactly the form Json accepts.
            var key = ((uint)sb.ToString().GetStableHashCode()).ToString("x8");
            lock (sync)
            {
                // The first spec stored under a key is kept; later calls with the same key change
                // nothing. It is queued only when the model store exists and no manifest is on
                // disk for it yet.
                if (!specs.ContainsKey(key))
                {
                    specs[key] = spec;
                    if (Dir != null && !File.Exists(InfoPath(key)) && queued.Add(key)) queue.Enqueue(key);
                }
            }
            return key;
        }

        /// <summary>
        /// Null when ModelStore has no root; Id then queues nothing, Json answers null and Make
        /// returns at once.
        /// </summary>
        private static string Dir { get { return ModelStore.Root; } }

        /// <summary>
        /// Creates the hd folder on every read, so callers and extractors can write into it
        /// straight away.
        /// </summary>
        private static string HdDir
        {
            get { var d = Path.Combine(Dir, "hd"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary>
        /// Whether the full-size copy of a texture is on disk, under the file name PrefabExporter
        /// gives that texture name.
        /// </summary>
        private static bool HasHd(string tex)
        {
            return File.Exists(Path.Combine(HdDir, PrefabExporter.TextureFileName(tex)));
        }

        // A relative URI: the full sheet under hd/ where one has been fetched, otherwise the
        // copy from the model cache, or null when there is neither.
        private static string Tex(string tex)
        {
            // With textures turned off in config every lookup gives null, so parts are written
            // without texture URIs.
            if (string.IsNullOrEmpty(tex) || !MuninConfig.USE_TEXTURES) return null;
            var f = PrefabExporter.TextureFileName(tex);
            if (!HasHd(tex)) return File.Exists(Path.Combine(Dir, f)) ? f : null;
            return "hd/" + f;
        }

        /// <summary>
        /// The glb and manifest of a key sit side by side in the model store; the manifest's glb
        /// field names the glb relative to it.
        /// </summary>
        private static string GlbName(string id) { return "portrait_" + id + ".glb"; }
        private static string InfoPath(string id) { return Path.Combine(Dir, "portrait_" + id + ".json"); }

        // The manifest for an id - the posed mesh, its texture URIs and what the parts were -
        // or a pending note while it is still being made.
        public static string Json(string id)
        {
            // Only an eight-character hex key, the form Id produces, is accepted, so any other
            // text never reaches a file path.
            if (Dir == null || string.IsNullOrEmpty(id) || id.Length != 8) return null;
            foreach (var c in id) if (!Uri.IsHexDigit(c)) return null;
            var path = InfoPath(id);
            // A manifest counts only when its glb is present too; a manifest that cannot be read
            // falls through to the pending answer.
            if (File.Exists(path) && File.Exists(Path.Combine(Dir, GlbName(id))))
            {
                try { return File.ReadAllText(path); } catch { }
            }
            lock (sync)
            {
                // A key with no spec this session cannot be made, so the answer is null. Otherwise
                // it is queued unless already waiting, which makes a portrait again when its files
                // are gone.
                if (!specs.ContainsKey(id)) return null;
                if (queued.Add(id)) queue.Enqueue(id);
            }
            return "{\"pending\":true}";
        }

        /// <summary>
        /// Runs forever: each pass either makes one queued portrait and yields a single frame, or
        /// takes at most one fetch step and waits a second. Queued portraits always go first, so a
        /// burst of new keys is made before any extractor round starts.
        /// </summary>
        public static System.Collections.IEnumerator Pump()
        {
            while (true)
            {
                string id = null;
                // The lock covers only the dequeue and the spec lookup; Make runs outside it, so
                // Id and Json can add keys while a portrait is being made.
                lock (sync) { if (queue.Count > 0) id = queue.Dequeue(); }
                if (id != null)
                {
                    Spec spec;
                    lock (sync) specs.TryGetValue(id, out spec);
                    // A failing Make is logged and the key is still released from queued, so a
                    // later Json call can queue it again.
                    try { if (spec != null) Make(id, spec); }
                    catch (Exception e) { ZLog.LogWarning("MuninMap: portrait " + id + " failed: " + e.Message); }
                    lock (sync) queued.Remove(id);
                    yield return null;
                    continue;
                }
                // The material round finished. Each portrait with at least one of its wanted
                // materials now known is picked; portraits whose materials are all still unknown
                // keep waiting.
                if (matDone)
                {
                    matDone = false;
                    // Portraits that waited on a material can be made again now.
                    var ready = new List<string>();
                    lock (sync)
                        foreach (var kv in missingMat)
                            foreach (var m in kv.Value)
                                if (MaterialExtractor.Known(Dir, m)) { ready.Add(kv.Key); break; }
                    foreach (var k in ready)
                    {
                        // Deleting the manifest first makes Json answer pending instead of serving
                        // the old one, and keeps Id's existence check from treating it as
                        // finished.
                        try { File.Delete(InfoPath(k)); } catch { }
                        lock (sync) { missingMat.Remove(k); if (specs.ContainsKey(k) && queued.Add(k)) queue.Enqueue(k); }
                    }
                }
                else if (!MaterialExtractor.Running && !MeshExtractor.Running && !TextureExtractor.Running && TryFetchMaterials()) { }
                else if (meshDone)
                {
                    // Same re-make as for materials, for portraits with at least one wanted mesh
                    // now in the cache.
                    meshDone = false;
                    var ready = new List<string>();
                    lock (sync)
                        foreach (var kv in missingMesh)
                            foreach (var m in kv.Value)
                                if (MeshCache.Exists(Dir, m)) { ready.Add(kv.Key); break; }
                    foreach (var k in ready)
                    {
                        try { File.Delete(InfoPath(k)); } catch { }
                        lock (sync) { missingMesh.Remove(k); if (specs.ContainsKey(k) && queued.Add(k)) queue.Enqueue(k); }
                    }
                }
                else if (!MeshExtractor.Running && !TextureExtractor.Running && TryFetchMeshes()) { }
                // Textures come last: asked for only when no material or mesh fetch is due.
                else if (texDone)
                {
                    // Same re-make, for portraits with at least one wanted texture now having its
                    // hd copy.
                    texDone = false;
                    var ready = new List<string>();
                    lock (sync)
                        foreach (var kv in missingTex)
                            foreach (var t in kv.Value)
                                if (HasHd(t)) { ready.Add(kv.Key); break; }
                    foreach (var k in ready)
                    {
                        try { File.Delete(InfoPath(k)); } catch { }
                        lock (sync) { missingTex.Remove(k); if (specs.ContainsKey(k) && queued.Add(k)) queue.Enqueue(k); }
                    }
                }
                else
                {
                    // Otherwise every missing hd texture across all portraits is gathered into one
                    // round of HdSize sheets, started only when neither textures nor meshes are
                    // being extracted; if Start declines, a later pass tries again.
                    if (MuninConfig.USE_TEXTURES && !TextureExtractor.Running && !MeshExtractor.Running)
                    {
                        var want = new HashSet<string>();
                        lock (sync)
                            foreach (var list in missingTex.Values)
                                foreach (var t in list)
                                    if (!HasHd(t)) want.Add(t);
                        if (want.Count > 0 && TextureExtractor.Start(want, HdDir, HdSize, () => texDone = true))
                            ZLog.Log($"MuninMap: fetching {want.Count} textures for player portraits");
                    }
                }
                // The one-second pause applies only to passes that made no portrait.
                yield return new WaitForSeconds(1f);
            }
        }

        // A material's emission colour and map, carried on the primitive, with a line about
        // it for the manifest.
        private static void Glow(GlbWriter.Primitive prim, Material mat,
            PrefabExporter.Result res, List<string> glowReport, List<string> wantMats)
        {
            // A null material leaves the primitive untouched; any later exception is swallowed and
            // keeps whatever was already set.
            if (mat == null) return;
            try
            {
                var map = TexName(mat, "_EmissionMap");
                string[] kw = null; try { kw = mat.shaderKeywords; } catch { }
                var keyword = kw != null && Array.IndexOf(kw, "_EMISSION") >= 0;
                // Neither an emission map nor the _EMISSION keyword means no glow and no report
                // line.
                if (map == null && !keyword) return;

                var col = Color.black;
                // A colour saved by MaterialExtractor wins over the live material's; when neither
                // can be read the colour stays black, which the checks below treat as no glow.
                var saved = Saved(mat, "_EmissionColor", wantMats);
                if (saved.HasValue) col = saved.Value; else { try { col = mat.GetColor("_EmissionColor"); } catch { } }
                var sh = ""; try { sh = mat.shader != null ? mat.shader.name : ""; } catch { }
                var peak = Mathf.Max(col.r, Mathf.Max(col.g, col.b));
                // The report line is written before the thresholds below, so a material listed
                // under glow can still end up dark. Its tail reads "on" with the keyword set, or
                // "off" followed by whatever keywords the material does have.
                if (peak >= 0.02f || map != null) glowReport.Add(mat.name + " [" + sh + "] colour " +
                    col.r.ToString("0.##") + "," + col.g.ToString("0.##") + "," + col.b.ToString("0.##") +
                    (map != null ? " map " + map : "") + (keyword ? " on" : kw != null && kw.Length > 0 ? " off(" + string.Join(" ", kw) + ")" : ""));
                // All three channels under 0.02 count as no emission, whatever the map.
                if (col.r < 0.02f && col.g < 0.02f && col.b < 0.02f) return;
                // A Standard material with its emission keyword off does not glow.
                if (sh == "Standard" && kw != null && !keyword) return;

                // HDR colours are scaled so the brightest channel is 1 and the hue is kept: 2.0,
                // 1.0, 0.5 becomes 1, 0.5, 0.25.
                if (peak > 1f) { col.r /= peak; col.g /= peak; col.b /= peak; }
                if (map != null)
                {
                    // The map is recorded as wanted even without a URI, so Make lists it for
                    // download; with no URI the colour is not set either and the part stays dark
                    // until the portrait is made again.
                    if (!res.wants.Contains(map)) res.wants.Add(map);
                    prim.emissiveUri = Tex(map);
                    if (prim.emissiveUri == null) return;
                }
                prim.er = col.r; prim.eg = col.g; prim.eb = col.b;
            }
            catch { }
        }

        // What the equipment contributes beyond its meshes: its particle systems and its
        // lights, written out in the character's own space.
        private static void Effects(GameObject go, Matrix4x4 toRoot, List<string> outList,
            PrefabExporter.Result res, List<string> wantMats, List<string> meshes)
        {
            // V3 negates z, the same flip Make applies to glTF positions; C writes RGBA;
            // FlickerAxis takes an axis in the light's parent space into character space and
            // scales it by the flicker's movement.
            Func<Vector3, string> V3 = v =>
                "[" + F(v.x) + "," + F(v.y) + "," + F(-v.z) + "]";
            Func<Color, string> C = c =>
                "[" + F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a) + "]";
            Func<Vector3, Light, LightFlicker, Vector3> FlickerAxis = (axis, l, flicker) =>
                toRoot.MultiplyVector(l.transform.parent != null ? l.transform.parent.TransformVector(axis) : axis) * flicker.m_movement;

            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(false))
            {
                // Only active systems are exported. ParticleExport.System gets three callbacks: a
                // texture URI for a material, a saved material value, and vertex data for mesh
                // particles.
                if (ps == null || !ps.gameObject.activeInHierarchy) continue;
                var one = ParticleExport.System(ps, toRoot,
                    m =>
                    {
                        var t = PrefabExporter.ColorTextureName(m); if (t == null) return null;
                        // Recorded as wanted so Make lists the sheet for download even when Tex
                        // gives no URI yet.
                        if (!res.wants.Contains(t)) res.wants.Add(t);
                        return Tex(t);
                    },
                    (m, prop) => Saved(m, prop, wantMats),
                    mesh =>
                    {
                        try
                        {
                            // A readable mesh is copied straight into MeshCache.Data: positions,
                            // uvs only when there is one per vertex, and all its triangles as a
                            // single sub-mesh.
                            if (mesh.isReadable)
                            {
                                var vs = mesh.vertices; var us = mesh.uv; var ix = mesh.triangles;
                                var md = new MeshCache.Data { positions = new float[vs.Length * 3] };
                                for (var i = 0; i < vs.Length; i++) { md.positions[i * 3] = vs[i].x; md.positions[i * 3 + 1] = vs[i].y; md.positions[i * 3 + 2] = vs[i].z; }
                                if (us != null && us.Length == vs.Length)
                                {
                                    md.uvs = new float[us.Length * 2];
                                    for (var i = 0; i < us.Length; i++) { md.uvs[i * 2] = us[i].x; md.uvs[i * 2 + 1] = us[i].y; }
                                }
                                var sub = new uint[ix.Length];
                                for (var t = 0; t < ix.Length; t++) sub[t] = (uint)ix[t];
                                md.subMeshes.Add(sub);
                                return md;
                            }
                            // An unreadable mesh is looked up in the cache by name, vertex count,
                            // sub-mesh count and the first sub-mesh's index count. A missing entry
                            // joins the mesh wants, so Pump fetches it, and the particle system
                            // gets null for now.
                            int vc = mesh.vertexCount, ic = 0;
                            try { ic = (int)mesh.GetIndexCount(0); } catch { }
                            var k = string.IsNullOrEmpty(mesh.name) || vc <= 0 ? null : MeshCache.Key(mesh.name, vc, mesh.subMeshCount, ic);
                            if (k == null) return null;
                            var data = MeshCache.Load(Dir, k);
                            if (data == null && !meshes.Contains(k)) meshes.Add(k);
                            return data;
                        }
                        catch { return null; }
                    });
                // A system the exporter gives no text for adds nothing.
                if (one != null) outList.Add(one);
            }

            foreach (var light in go.GetComponentsInChildren<Light>(false))
            {
                // Disabled or inactive lights are left out, as are lights with no base intensity
                // further down.
                if (light == null || !light.enabled || !light.gameObject.activeInHierarchy) continue;
                var fl = light.GetComponent<LightFlicker>();
                // With a LightFlicker its base intensity is used, and, when the light has a
                // parent, its base position mapped through that parent, instead of the values the
                // flicker has set at this moment.
                var baseI = fl != null ? fl.m_baseIntensity : light.intensity;
                if (baseI <= 0f) continue;
                var pos = fl != null && light.transform.parent != null
                    ? light.transform.parent.TransformPoint(fl.m_basePosition)
                    : light.transform.position;
                // Each light becomes one JSON object; Make puts these objects raw into the
                // manifest's effects array.
                var j = new JsonWriter(200).BeginObject()
                    .Prop("kind", "light")
                    .Key("pos").Raw(V3(toRoot.MultiplyPoint3x4(pos)))
                    .Key("color").Raw(C(light.color))
                    .Prop("intensity", baseI, 2)
                    .Prop("range", light.range, 2)
                    .Prop("name", light.name);
                if (fl != null && fl.enabled)
                {
                    // The flicker's strength and speed, and how far it moves the light along
                    // each axis, in the character's space.
                    j.Key("flicker").BeginObject()
                     .Prop("amount", fl.m_flickerIntensity, 3)
                     .Prop("speed", fl.m_flickerSpeed, 3)
                     .Key("axes").BeginArray()
                     .Raw(V3(FlickerAxis(Vector3.right, light, fl)))
                     .Raw(V3(FlickerAxis(Vector3.up, light, fl)))
                     .Raw(V3(FlickerAxis(Vector3.forward, light, fl)))
                     .End().End();
                }
                outList.Add(j.End().ToString());
            }
        }

        /// <summary>
        /// Invariant culture so decimals in the JSON always use a dot, with at most four places.
        /// </summary>
        private static string F(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        // The variant of the item a renderer belongs to, or 0 when it belongs to none of the
        // items that have variants.
        private static int StyleOf(VisEquipment ve, Renderer r, Func<string, int> variantOf)
        {
            // A renderer belongs to an item when its transform sits under one of that item's
            // instances. Only shoulder, left and leftBack are checked, the slots Make passes
            // variants for, and shoulder wins over left, which wins over leftBack.
            Func<GameObject, bool> In = g => g != null && r.transform.IsChildOf(g.transform);
            Func<List<GameObject>, bool> InAny = l => { if (l != null) foreach (var g in l) if (In(g)) return true; return false; };
            if (InAny(ve.m_shoulderItemInstances)) return variantOf("shoulder");
            if (In(ve.m_leftItemInstance)) return variantOf("left");
            if (In(ve.m_leftBackItemInstance)) return variantOf("leftBack");
            return 0;
        }

        // Asks the game for the materials portraits are still missing. Returns false when
        // there was nothing to fetch right now.
        private static bool TryFetchMaterials()
        {
            // Material names from every portrait's list that MaterialExtractor does not know yet;
            // the set keeps a name shared by several portraits only once.
            var want = new HashSet<string>();
            lock (sync)
                foreach (var list in missingMat.Values)
                    foreach (var m in list)
                        if (!MaterialExtractor.Known(Dir, m)) want.Add(m);
            // False both when nothing is wanted and when Start declines, so Pump moves on to its
            // next step.
            if (want.Count == 0 || !MaterialExtractor.Start(want, Dir, () => matDone = true))
                return false;
            ZLog.Log($"MuninMap: reading {want.Count} materials for player portraits");
            return true;
        }

        // A colour or value saved for the material. Null when there is none, in which case
        // a material not yet read is noted to be fetched.
        private static Color? Saved(Material mat, string prop, List<string> wantMats)
        {
            // Instance copies carry " (Instance)" in their names; it is stripped so the name
            // matches the saved material. Callers pass '#'-prefixed properties for single numbers
            // and read the red channel.
            var name = mat.name.Replace(" (Instance)", "");
            Color saved;
            bool tried;
            if (MaterialExtractor.TryColor(Dir, name, prop, out saved, out tried)) return saved;
            // A material is added to the wants at most once, and only when no lookup was tried and
            // it is not known; a known material without the property just gives null.
            if (!tried && !MaterialExtractor.Known(Dir, name) && !wantMats.Contains(name)) wantMats.Add(name);
            return null;
        }

        /// <summary>
        /// Mesh counterpart of TryFetchMaterials: cache keys still missing across all portraits
        /// form one MeshExtractor round, and false means nothing was started.
        /// </summary>
        private static bool TryFetchMeshes()
        {
            var ask = new HashSet<string>();
            lock (sync)
                foreach (var list in missingMesh.Values)
                    foreach (var m in list)
                        if (!MeshCache.Exists(Dir, m)) ask.Add(m);
            if (ask.Count == 0 || !MeshExtractor.Start(ask, Dir, () => meshDone = true)) return false;
            ZLog.Log($"MuninMap: fetching {ask.Count} meshes for player portraits");
            return true;
        }

        /// <summary>
        /// Builds one portrait from its spec and writes its glb and manifest. It returns without
        /// files when the Player prefab, the model store or VisEquipment is absent, or when no
        /// primitive came out.
        /// </summary>
        private static void Make(string id, Spec spec)
        {
            // For the manifest: a texture name's URI, or "" when there is none.
            string UriOf(string tex) { return Tex(tex) ?? ""; }
            // VisEquipment takes items as the stable hash of their name; 0 means the slot is
            // empty.
            int ItemIndex(string slot)
            {
                string item;
                return spec.gear.TryGetValue(slot, out item) && item.Length > 0 ? item.GetStableHashCode() : 0;
            }
            // 0 when the slot has no stored variant.
            int Variant(string slot)
            {
                int variant;
                return spec.variants.TryGetValue(slot, out variant) ? variant : 0;
            }
            var player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            if (player == null || Dir == null) return;

            // Timed only for the debug log at the end.
            var sw = Stopwatch.StartNew();
            GameObject go = null;
            // The meshes baked from skinned renderers, destroyed with the copy.
            var baked = new List<Mesh>();
            try
            {
                var writer = new GlbWriter();
                var res = new PrefabExporter.Result();
                // Which sheet a body piece was textured from, so the viewer tints it per player.
                // A sheet that is not known is given as nothing rather than guessed at.
                string bodyTex = null, chestTex = null, legsTex = null;
                var parts = 0;
                var skipped = new List<string>();
                var untextured = new List<string>();
                var wantMeshes = new List<string>();
                var wantMats = new List<string>();
                var glowReport = new List<string>();
                var effects = new List<string>();
                var weaponGlows = new List<string>();
                var partList = new List<string>();
                var resized = new List<string>();
                // The flag is up only around Instantiate, and the finally lowers it even if
                // Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                try { go = UnityEngine.Object.Instantiate(player, new Vector3(0f, -10000f, 0f), Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = false; }

                var ve = go.GetComponent<VisEquipment>();
                if (ve == null) return;
                // Clamped into the prefab's models, so an index out of range picks the nearest
                // valid model instead of failing.
                ve.m_modelIndex = Mathf.Clamp(spec.model, 0, Math.Max(0, ve.m_models.Length - 1));
                ve.m_skinColor = spec.skin;
                ve.m_hairColor = spec.hair;
                // An empty hair or beard name becomes 0, the same empty value ItemIndex uses.
                ve.SetHairItem(string.IsNullOrEmpty(spec.hairItem) ? 0 : spec.hairItem.GetStableHashCode());
                ve.SetBeardItem(string.IsNullOrEmpty(spec.beardItem) ? 0 : spec.beardItem.GetStableHashCode());
                ve.SetHelmetItem(ItemIndex("helmet"));
                ve.SetChestItem(ItemIndex("chest"));
                ve.SetLegItem(ItemIndex("legs"));
                // Only shoulder, left and leftBack are given a variant, matching the slots StyleOf
                // checks.
                ve.SetShoulderItem(ItemIndex("shoulder"), Variant("shoulder"), 1);
                ve.SetUtilityItem(ItemIndex("utility"));
                ve.SetRightItem(ItemIndex("right"), 1);
                ve.SetLeftItem(ItemIndex("left"), Variant("left"), 1);
                ve.SetRightBackItem(ItemIndex("rightBack"), 1);
                ve.SetLeftBackItem(ItemIndex("leftBack"), Variant("leftBack"), 1);
                string trinket;
                // The trinket goes in by name rather than by hash, and only when the spec has one.
                if (spec.gear.TryGetValue("trinket", out trinket)) ve.SetTrinketItem(trinket);
                // Called once after every setter, so the item instances exist before posing and
                // before the renderers are walked.
                ve.UpdateVisuals();

                // Posed by driving the Animator: the stance the held items ask for, then thirty
                // ticks of fifty milliseconds. Reflection rather than a reference so nothing here
                // needs the animation module at compile time.
                try
                {
                    var animType = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
                    var animator = animType != null ? go.GetComponentInChildren(animType) : null;
                    if (animator != null)
                    {
                        // Value 0 of AnimatorCullingMode is AlwaysAnimate, so the Animator updates
                        // even though no camera sees the copy.
                        animType.GetProperty("cullingMode")?.SetValue(animator,
                            Enum.ToObject(animType.GetProperty("cullingMode").PropertyType, 0));
                        var stance = StanceOf(spec);
                        // The stance goes in as both the float and the int parameter; the Update
                        // of 0 applies it, and the thirty ticks add up to 1.5 seconds in that
                        // state.
                        animType.GetMethod("SetFloat", new[] { typeof(string), typeof(float) })?.Invoke(animator, new object[] { "statef", (float)stance });
                        animType.GetMethod("SetInteger", new[] { typeof(string), typeof(int) })?.Invoke(animator, new object[] { "statei", stance });
                        var upd = animType.GetMethod("Update", new[] { typeof(float) });
                        upd?.Invoke(animator, new object[] { 0f });
                        for (var s = 0; s < 30; s++) upd?.Invoke(animator, new object[] { 0.05f });
                    }
                }
                catch { }

                // The body's centre in the character's space, to judge where the other parts sit.
                var toRoot = go.transform.worldToLocalMatrix;
                var body = ve.m_bodyModel;
                var centre = Vector3.zero;
                var haveCentre = false;
                // Without a body model there is no centre: the far-from-body check is skipped, and
                // Fit scores only the size.
                if (body != null)
                {
                    var b = body.bounds;
                    centre = toRoot.MultiplyPoint3x4(b.center);
                    haveCentre = true;
                }

                // Every enabled skinned or plain mesh renderer below the character is a part.
                foreach (var rend in go.GetComponentsInChildren<Renderer>(false))
                {
                    // Only skinned and plain mesh renderers are parts; other renderers, such as
                    // those of particle systems, are left to Effects.
                    if (!(rend is SkinnedMeshRenderer || rend is MeshRenderer)) continue;
                    var name = rend.name;
                    if (!rend.enabled) continue;

                    Matrix4x4 rootFromLocal;
                    List<int[]> filesSub = null;
                    Vector3[] filesV = null, filesN = null;
                    Vector2[] filesUv = null;
                    Mesh mesh;

                    // A baked skinned mesh is in the renderer's space without its scale. One
                    // without bones may need the full transform instead; whichever of the two
                    // puts it on the body is taken.
                    SkinnedMeshRenderer skinned;
                    // Each baked mesh goes into baked before BakeMesh runs, so the finally
                    // destroys it even when baking throws.
                    if ((skinned = rend as SkinnedMeshRenderer) != null)
                    {
                        if (skinned.sharedMesh == null) { skipped.Add(name + ": no mesh"); continue; }
                        mesh = new Mesh();
                        baked.Add(mesh);
                        try { skinned.BakeMesh(mesh); }
                        catch (Exception ex) { skipped.Add(name + ": " + ex.Message); continue; }
                        var hasBind = false;
                        try { hasBind = skinned.bones != null && skinned.bones.Length > 0; } catch { }
                        // The renderer's position and rotation with unit scale, the space a baked
                        // mesh comes out in.
                        rootFromLocal = toRoot * Matrix4x4.TRS(rend.transform.position, rend.transform.rotation, Vector3.one);
                        if (!hasBind)
                        {
                            var alt = toRoot * rend.transform.localToWorldMatrix;
                            // Example: a default placement 2 m across scores 100 plus its offset,
                            // while an alternative 0.5 m across centred 0.3 m from the body scores
                            // 0.3, so the alternative is taken.
                            try { if (Fit(alt) < Fit(rootFromLocal)) rootFromLocal = alt; } catch { }
                        }

                        // How badly a matrix places the mesh: 100 for an implausible size, plus
                        // the distance of its middle from the body's centre.
                        float Fit(Matrix4x4 m)
                        {
                            var v0 = mesh.vertices;
                            if (v0 == null || v0.Length == 0) return float.MaxValue;
                            var min = m.MultiplyPoint3x4(v0[0]);
                            var max = min;
                            // About 200 vertices are sampled: the step is the count over 200, at
                            // least 1, so 5000 vertices give a step of 25.
                            for (var i = 1; i < v0.Length; i += Math.Max(1, v0.Length / 200))
                            {
                                var w = m.MultiplyPoint3x4(v0[i]);
                                min = Vector3.Min(min, w);
                                max = Vector3.Max(max, w);
                            }
                            var size = (max - min).magnitude;
                            var off = haveCentre ? ((min + max) * 0.5f - centre).magnitude : 0f;
                            return (size < 0.03f || size > 1.5f ? 100f : 0f) + off;
                        }
                    }
                    else
                    {
                        // A plain renderer needs a MeshFilter with a shared mesh; its full
                        // transform places it.
                        var mf = rend.GetComponent<MeshFilter>();
                        var smesh = mf != null ? mf.sharedMesh : null;
                        if (smesh == null) { skipped.Add(name + ": no mesh"); continue; }
                        mesh = smesh;
                        rootFromLocal = toRoot * rend.transform.localToWorldMatrix;
                        // Reading isReadable can throw; a failure counts as not readable.
                        bool readable = false; try { readable = smesh.isReadable; } catch { }
                        if (!readable)
                        {
                            // A mesh the game has not kept readable is taken from the cache, and
                            // asked for from the game when it is not there yet.
                            int vc = 0, sc = 0, ic = 0;
                            try { vc = smesh.vertexCount; sc = smesh.subMeshCount; } catch { }
                            try { ic = (int)smesh.GetIndexCount(0); } catch { }
                            // No name or no vertices means no cache key; such a mesh is skipped
                            // without being asked for.
                            var mk = string.IsNullOrEmpty(smesh.name) || vc <= 0
                                ? null : MeshCache.Key(smesh.name, vc, sc, ic);
                            var r = mk != null ? MeshCache.Load(Dir, mk) : null;
                            if (r == null)
                            {
                                if (mk != null && !wantMeshes.Contains(mk)) wantMeshes.Add(mk);
                                skipped.Add(name + ": locked mesh" + (mk != null ? " (fetching)" : ""));
                                continue;
                            }
                            // A cached mesh whose extent or middle disagrees with the mesh's own
                            // bounds is fitted to them.
                            var n = r.positions.Length / 3;
                            var lv = new Vector3[n];
                            for (var i = 0; i < n; i++) lv[i] = new Vector3(r.positions[i * 3], r.positions[i * 3 + 1], r.positions[i * 3 + 2]);
                            filesV = lv;
                            try
                            {
                                var b = smesh.bounds;
                                var rmin = lv[0]; var rmax = lv[0];
                                for (var i = 1; i < n; i++) { rmin = Vector3.Min(rmin, lv[i]); rmax = Vector3.Max(rmax, lv[i]); }
                                var rsize = rmax - rmin;
                                var rc = (rmin + rmax) * 0.5f;
                                var mLen = rsize.magnitude;
                                var aLen = b.size.magnitude;
                                // Refitted when the diagonals differ by more than 5%, or the
                                // middles lie further apart than 5% of the bounds' diagonal.
                                // Example: a cached diagonal of 2.0 against bounds of 0.02 gives f
                                // = 0.01 and the report reads "resized 100x".
                                if (mLen > 1e-5f && aLen > 1e-5f &&
                                    (Mathf.Abs(mLen / aLen - 1f) > 0.05f || (rc - b.center).magnitude > aLen * 0.05f))
                                {
                                    var f = aLen / mLen;
                                    // Each vertex is scaled about the cached middle and moved onto
                                    // the bounds' centre; normals are left as read.
                                    for (var i = 0; i < n; i++) lv[i] = b.center + (lv[i] - rc) * f;
                                    resized.Add(name + " resized " + (1f / f).ToString("0.##") + "x");
                                }
                            }
                            catch { }
                            // Normals and uvs are copied only when the cache entry has them.
                            if (r.normals != null) { filesN = new Vector3[n]; for (var i = 0; i < n; i++) filesN[i] = new Vector3(r.normals[i * 3], r.normals[i * 3 + 1], r.normals[i * 3 + 2]); }
                            if (r.uvs != null) { filesUv = new Vector2[n]; for (var i = 0; i < n; i++) filesUv[i] = new Vector2(r.uvs[i * 2], r.uvs[i * 2 + 1]); }
                            filesSub = new List<int[]>();
                            // Cached sub-meshes hold unsigned indices; they become int arrays like
                            // those GetTriangles returns.
                            foreach (var sb in r.subMeshes) { var one = new int[sb.Length]; for (var t = 0; t < sb.Length; t++) one[t] = (int)sb[t]; filesSub.Add(one); }
                        }
                    }

                    Vector3[] v = filesV;
                    Vector3[] nrm = filesN;
                    Vector2[] uv = filesUv;
                    // Parts not read from the cache take their arrays from the mesh itself, the
                    // baked copy for skinned renderers.
                    if (v == null)
                    {
                        try { v = mesh.vertices; nrm = mesh.normals; uv = mesh.uv; }
                        catch (Exception ex) { skipped.Add(name + ": " + ex.Message); continue; }
                    }
                    if (v == null || v.Length == 0) { skipped.Add(name + ": empty"); continue; }

                    // A part whose middle lies more than three metres from the body is left out.
                    if (haveCentre)
                    {
                        // Every vertex counts here; 9 is three metres squared, so the test avoids
                        // a square root.
                        var mn = v[0]; var mx = v[0];
                        for (var i = 1; i < v.Length; i++) { mn = Vector3.Min(mn, v[i]); mx = Vector3.Max(mx, v[i]); }
                        var at = rootFromLocal.MultiplyPoint3x4((mn + mx) * 0.5f);
                        if ((at - centre).sqrMagnitude > 9f)
                        {
                            skipped.Add(name + ": far from the body (" + (at - centre).magnitude.ToString("0.0") + " m)");
                            continue;
                        }
                    }

                    // The part's extent in the character's space, for the report.
                    var p0 = rootFromLocal.MultiplyPoint3x4(v[0]);
                    var lo = p0; var hi = p0;
                    // About 300 vertices are sampled, so the reported size can fall a little short
                    // of the true extent.
                    for (var i = 1; i < v.Length; i += Math.Max(1, v.Length / 300))
                    {
                        var w = rootFromLocal.MultiplyPoint3x4(v[i]);
                        lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w);
                    }
                    // The report's label: skinned with bones, unbound without, "from files" for a
                    // cache read, otherwise "mesh".
                    var how = skinned != null
                        ? ((skinned.bones?.Length ?? 0) > 0 ? "skinned" : "unbound")
                        : (filesSub != null ? "from files" : "mesh");
                    var rscale = rend.transform.lossyScale;
                    parts++;
                    partList.Add(name + " (" + how + ", " + (hi - lo).magnitude.ToString("0.00") + " m, scale " + rscale.x.ToString("0.###") + ")");

                    // Normals go through the inverse transpose and are renormalised. Z is negated
                    // for glTF, so the winding is reversed unless the matrix mirrors already.
                    // The inverse transpose keeps normals perpendicular to the surface under
                    // non-uniform scale.
                    var nmat = rootFromLocal.inverse.transpose;
                    // A negative determinant means the matrix mirrors; the z negation is a second
                    // mirror, so the two cancel and triangles keep their order. Otherwise each
                    // triangle is written third index first.
                    var flip = rootFromLocal.determinant < 0f;
                    var ec = v.Length;
                    var pos = new float[ec * 3];
                    // Normals and uvs are kept only when there is exactly one per vertex;
                    // otherwise the primitive goes without them.
                    var nrms = nrm != null && nrm.Length == ec ? new float[ec * 3] : null;
                    var tex = uv != null && uv.Length == ec ? new float[ec * 2] : null;
                    for (var i = 0; i < ec; i++)
                    {
                        var w = rootFromLocal.MultiplyPoint3x4(v[i]);
                        pos[i * 3] = w.x; pos[i * 3 + 1] = w.y; pos[i * 3 + 2] = -w.z;
                        if (nrms != null)
                        {
                            var n0 = nmat.MultiplyVector(nrm[i]).normalized;
                            nrms[i * 3] = n0.x; nrms[i * 3 + 1] = n0.y; nrms[i * 3 + 2] = -n0.z;
                        }
                        // V is flipped because glTF puts the texture origin at the top left, where
                        // Unity has it at the bottom left.
                        if (tex != null) { tex[i * 2] = uv[i].x; tex[i * 2 + 1] = 1f - uv[i].y; }
                    }

                    var mats = rend.sharedMaterials;
                    // The sub-mesh count comes from the cache entry when the part was read from
                    // files.
                    var nsub = filesSub != null ? filesSub.Count : mesh.subMeshCount;
                    for (var s = 0; s < nsub; s++)
                    {
                        int[] tri;
                        if (filesSub != null) tri = filesSub[s];
                        else { try { tri = mesh.GetTriangles(s); } catch { continue; } }
                        // A sub-mesh that cannot be read or has fewer than three indices adds no
                        // primitive.
                        if (tri == null || tri.Length < 3) continue;
                            var idx = new uint[tri.Length];
                            for (var t = 0; t + 2 < tri.Length; t += 3)
                            {
                                if (flip) { idx[t] = (uint)tri[t]; idx[t + 1] = (uint)tri[t + 1]; idx[t + 2] = (uint)tri[t + 2]; }
                                else { idx[t] = (uint)tri[t + 2]; idx[t + 1] = (uint)tri[t + 1]; idx[t + 2] = (uint)tri[t]; }
                            }

                        // More sub-meshes than materials reuse the last material; an empty
                        // material list gives null.
                        var mat = mats != null && mats.Length > 0 ? mats[Math.Min(s, mats.Length - 1)] : null;
                        var prim = new GlbWriter.Primitive
                        {
                            positions = pos, normals = nrms, uvs = tex, indices = idx,
                            roughness = 0.85f
                        };
                        // ApplyMaterial fills in what it takes from the material, and is passed
                        // the Palette colour 150, 130, 110.
                        PrefabExporter.ApplyMaterial(prim, mat, Dir,
                            new Palette.Rgb(150, 130, 110), res);
                        // The colour sheet is wanted whether or not it is on disk; Tex prefers the
                        // hd copy, and when there is neither, the URI ApplyMaterial set stays.
                        var sheet = PrefabExporter.ColorTextureName(mat);
                        if (sheet != null && !res.wants.Contains(sheet)) res.wants.Add(sheet);
                        if (sheet != null) prim.textureUri = Tex(sheet) ?? prim.textureUri;
                        // Whether the part is cut out: as the material was applied, or from a
                        // saved cut-off value on a shader other than Standard.
                        var mask = prim.alphaMask;
                        // A saved cut-off above 0.01 on a shader not named Standard marks the part
                        // cut out even when ApplyMaterial did not.
                        if (mat != null && !mask)
                        {
                            var sn = ""; try { sn = mat.shader != null ? mat.shader.name.ToLowerInvariant() : ""; } catch { }
                            var ct = Saved(mat, "#_Cutoff", wantMats);
                            if (ct.HasValue && ct.Value.r > 0.01f && !sn.Contains("standard")) mask = true;
                        }
                        // Both flags are cleared here; alphaMask is set again below only for hair,
                        // or from mask for parts that end up with a texture URI.
                        prim.foliage = false;
                        prim.alphaMask = false;

                        // The body's first sub-mesh is the skin, tinted per player in the page.
                        if (rend == body && s == 0 && mat != null)
                        {
                            // The page finds the skin by this name to tint it.
                            prim.name = "munin_body";
                            // The skin sheet is the model's base material's; the chest and leg
                            // sheets come off the body material.
                            bodyTex = PrefabExporter.ColorTextureName(
                                ve.m_models != null && ve.m_modelIndex < ve.m_models.Length
                                    ? ve.m_models[ve.m_modelIndex].m_baseMaterial : null) ?? sheet;
                            chestTex = TexName(mat, "_ChestTex");
                            legsTex = TexName(mat, "_LegsTex");
                            // The three sheets are wanted so their hd copies get fetched for the
                            // page's tinting.
                            foreach (var t in new[] { bodyTex, chestTex, legsTex })
                                if (t != null && !res.wants.Contains(t)) res.wants.Add(t);
                            // A body with no skin sheet is reported untextured.
                            if (bodyTex == null) untextured.Add(name + " (skin)");
                        }
                        // A part with no colour sheet of its own that reads the chest and leg
                        // sheets is tinted like the body.
                        else if (sheet == null && mat != null && rend != body && PrefabExporter.Has(mat, "_ChestTex") && PrefabExporter.Has(mat, "_LegsTex"))
                        {
                            prim.name = "munin_body";
                            var ct = TexName(mat, "_ChestTex");
                            var lt = TexName(mat, "_LegsTex");
                            // The first chest and leg sheets found are kept; a later body-like
                            // part does not replace them.
                            if (chestTex == null) chestTex = ct;
                            if (legsTex == null) legsTex = lt;
                            foreach (var t in new[] { ct, lt })
                                if (t != null && !res.wants.Contains(t)) res.wants.Add(t);
                        }
                        else
                        {
                        // Hair and beards are always cut out; other textured parts follow the
                        // material.
                        if (mat != null && (mat.name.StartsWith("PlayerHair", StringComparison.Ordinal)
                            || rend.name.StartsWith("hair", StringComparison.OrdinalIgnoreCase)
                            || rend.name.StartsWith("beard", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Hair and beards are found by material name prefix, or by renderer
                            // name prefix ignoring case, and named for the page.
                            prim.name = "munin_hair";
                            prim.alphaMask = true;
                        }
                        else if (prim.textureUri != null) prim.alphaMask = mask;

                        // A part with no colour sheet: drawn from its style sheet where it has
                        // one, otherwise in its plain colour.
                        if (sheet == null && mat != null)
                        {
                            var st = TexName(mat, "_StyleTex");
                            if (st != null)
                            {
                                if (!res.wants.Contains(st)) res.wants.Add(st);
                                prim.textureUri = Tex(st);
                                if (prim.textureUri == null || uv == null || uv.Length != ec)
                                    untextured.Add(name + "/" + mat.name + " (style sheet " + st + ")");
                                else
                                {
                                    // Example: style 5 picks column 1, row 1, offsets 0.25, 0.25,
                                    // so a UV of 0.5, 0.5 maps to 0.25 + 0.004 + 0.121 = 0.375
                                    // across and 1 − 0.375 = 0.625 up. Styles wrap at 16, and a
                                    // negative style is taken as 0.
                                    var style = Math.Max(0, StyleOf(ve, rend, Variant));
                                    var ix = style % 4; var iy = style / 4 % 4;
                                    var ox = ix * 0.25f; var oy = iy * 0.25f;
                                    const float size = 0.242f, halfPixel = 0.004f;
                                    // The style picks one of 4x4 cells of the sheet; each UV is
                                    // wrapped into its cell, inset a little from the edges.
                                    var fu = new float[ec * 2];
                                    for (var i = 0; i < ec; i++)
                                    {
                                        var u = uv[i].x - Mathf.Floor(uv[i].x);
                                        var t = uv[i].y - Mathf.Floor(uv[i].y);
                                        fu[i * 2] = ox + halfPixel + u * size;
                                        fu[i * 2 + 1] = 1f - (oy + halfPixel + t * size);
                                    }
                                    prim.uvs = fu;
                                    // White tint so the sheet's colours show unchanged.
                                    prim.r = prim.g = prim.b = 1f;
                                }
                            }
                            else if (HasAnyColourMap(mat)) untextured.Add(name + "/" + mat.name + TexSlots(mat));
                            else
                            {
                                // The saved _Color when there is one; otherwise the primitive
                                // keeps the colour ApplyMaterial gave it.
                                var c = Saved(mat, "_Color", wantMats);
                                if (c.HasValue) { prim.r = c.Value.r; prim.g = c.Value.g; prim.b = c.Value.b; }
                                prim.name = "munin_plain";
                            }
                        }
                        else if (sheet == null) untextured.Add(name + "/no material");}
                        // Both glow passes run for every primitive, body and hair included.
                        Glow(prim, mat, res, glowReport, wantMats);
                        WeaponGlow(prim, mat, weaponGlows, wantMats);
                        writer.Add(prim);
                    }
                }

                // Particle systems and lights, laid out the same way in the character's space.
                try { Effects(go, toRoot, effects, res, wantMats, wantMeshes); }
                catch (Exception ex) { skipped.Add("effects: " + ex.Message); }

                // With no primitive no files are written, so Json keeps answering pending and
                // queues the key again each time it is asked.
                if (writer.Count == 0) return;
                float[] bounds;
                // Bounds of the whole portrait, copied into the manifest with three decimals.
                var glb = writer.Write("portrait", out bounds);
                File.WriteAllBytes(Path.Combine(Dir, GlbName(id)), glb);

                // The sheets a portrait wanted that are not on disk yet.
                var downloads = new List<string>();
                // Every wanted sheet without an hd copy goes into the download list, including
                // sheets the model cache already supplied.
                foreach (var t in res.wants)
                    if (!HasHd(t)) downloads.Add(t);
                // Each list replaces the key's previous entry, or removes it when empty, so the
                // missing tables always match the latest make.
                lock (sync) { if (downloads.Count > 0) missingTex[id] = downloads; else missingTex.Remove(id);
                    if (wantMeshes.Count > 0) missingMesh[id] = wantMeshes; else missingMesh.Remove(id);
                    if (wantMats.Count > 0) missingMat[id] = wantMats; else missingMat.Remove(id); }

                var j = new JsonWriter(512);
                j.BeginObject().Prop("glb", GlbName(id))
                 .Prop("skinColor", Players.Hex(spec.skin))
                 .Prop("hairColor", Players.Hex(spec.hair));
                j.Key("body").BeginObject().Prop("skin", UriOf(bodyTex)).Prop("chest", UriOf(chestTex)).Prop("legs", UriOf(legsTex)).End();
                j.Key("bounds").BeginArray();
                foreach (var f in bounds) j.Value(f, 3);
                j.End();
                // True only when nothing of any kind is still to be fetched.
                j.Prop("textures", downloads.Count == 0 && wantMeshes.Count == 0 && wantMats.Count == 0).Prop("parts", parts);
                j.Key("skipped").BeginArray(); foreach (var s in skipped) j.Value(s); j.End();
                j.Key("untextured").BeginArray(); foreach (var s in untextured) j.Value(s); j.End();
                j.Key("glow").BeginArray(); foreach (var s in glowReport) j.Value(s); j.End();
                j.Key("partList").BeginArray(); foreach (var s in partList) j.Value(s); j.End();
                j.Key("resized").BeginArray(); foreach (var s in resized) j.Value(s); j.End();
                // Effects and weapon glows are already JSON objects, so they go in raw.
                j.Key("effects").BeginArray(); foreach (var s in effects) j.Raw(s); j.End();
                j.Key("weaponGlow").BeginArray(); foreach (var s in weaponGlows) j.Raw(s); j.End();
                j.End();
                // Written after the glb; Json serves a manifest only when its glb exists as well.
                File.WriteAllText(InfoPath(id), j.ToString());
                if (MuninConfig.DEBUG) ZLog.Log("MuninMap: portrait " + id + ": " + parts + " parts in " + sw.ElapsedMilliseconds + " ms, " +
                    downloads.Count + " textures and " + wantMeshes.Count + " meshes to fetch, " + skipped.Count + " left out, " + untextured.Count + " untextured");
            }
            finally { if (go != null) UnityEngine.Object.DestroyImmediate(go); foreach (var m in baked) UnityEngine.Object.DestroyImmediate(m); }
        }

        // A weapon-glow material, described for the page to draw: colour, scrolling, curl
        // noise and edge fading, each read off the material, with a default where it has none.
        private static void WeaponGlow(GlbWriter.Primitive prim, Material mat, List<string> outList, List<string> wantMats)
        {
            // Only materials with a shader or properties of the kind below are described; the rest
            // add nothing.
            if (mat == null) return;
            var sh = "";
            try { sh = mat.shader != null ? mat.shader.name : ""; } catch { }
            // Recognised by its shader name, or by a material that has both _ScrollSpeed and
            // _CurlTex.
            if (sh != "Unlit/WeaponGlow" && !(PrefabExporter.Has(mat, "_ScrollSpeed") && PrefabExporter.Has(mat, "_CurlTex"))) return;

            // A single saved value, read through a '#'-prefixed property and its red channel, or
            // the default when none is saved.
            Func<string, float, float> num = (prop, dflt) =>
            {
                var v = Saved(mat, "#" + prop, wantMats);
                return v.HasValue ? v.Value.r : dflt;
            };
            var col = Saved(mat, "_Color", wantMats) ?? new Color(0.5f, 0.8f, 1f, 1f);
            // Numbered by its position in the list, so the page can match each primitive to its
            // description.
            prim.name = "munin_weaponglow" + outList.Count;
            var edge = Saved(mat, "_EdgeFading", wantMats) ?? new Color(0f, 1f, 0f, 1f);

            // Called with the game's data path and the hd folder before the description names
            // hd/curlnoise.png as its noise texture.
            NoiseExtractor.Ensure(Application.dataPath, HdDir);
            var j = new JsonWriter(320).BeginObject()
                .Prop("name", prim.name)
                .Key("color").BeginArray().Value(col.r, 4).Value(col.g, 4).Value(col.b, 4).Value(col.a, 4).End()
                .Prop("scroll", num("_ScrollSpeed", 0.25f), 4).Prop("scrollX", num("_ScrollSpeedX", 0.05f), 4)
                .Prop("scale", num("_TexScale", 1f), 4).Prop("push", num("_VertPush", 0.05f), 5)
                .Prop("pixel", num("_PixelSize", 64f), 3).Prop("curlSize", num("_CurlSize", 1f), 4)
                .Prop("curlStrength", num("_CurlStrength", 0.05f), 4)
                .Prop("warp", num("_DomainWarp", 0f) > 0.5f)
                .Key("edge").BeginArray().Value(edge.r, 4).Value(edge.g, 4).Value(edge.b, 4).Value(edge.a, 4).End()
                .Prop("noise", "hd/curlnoise.png")
                .Prop("mat", mat.name)
                .End();
            // Any saved _DomainWarp above 0.5 counts as warp on.
            outList.Add(j.ToString());
        }

        /// <summary>
        /// Whether any texture property whose lower-cased name mentions none of the listed map
        /// kinds holds a texture; "_BumpMap" and "_EmissionMap", for instance, are skipped. Any
        /// error gives false.
        /// </summary>
        private static bool HasAnyColourMap(Material m)
        {
            try
            {
                foreach (var name in m.GetTexturePropertyNames())
                {
                    var low = name.ToLowerInvariant();
                    if (low.Contains("bump") || low.Contains("normal") || low.Contains("nrm")
                        || low.Contains("style") || low.Contains("noise") || low.Contains("mask")
                        || low.Contains("detail") || low.Contains("metal") || low.Contains("emis")
                        || low.Contains("occl") || low.Contains("parallax")) continue;
                    if (m.GetTexture(name) != null) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A report suffix listing the shader and each texture property with its texture's name, or
        /// "-" when unset; empty when anything throws.
        /// </summary>
        private static string TexSlots(Material m)
        {
            try
            {
                var sl = new List<string>();
                foreach (var n in m.GetTexturePropertyNames())
                {
                    var t = m.GetTexture(n);
                    sl.Add(n + "=" + (t != null ? t.name : "-"));
                }
                return " [" + (m.shader != null ? m.shader.name : "?") + ": " + string.Join(", ", sl) + "]";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The texture's name under a property the material has, or null when the property is
        /// missing, unset or unnamed, or when reading it throws.
        /// </summary>
        private static string TexName(Material m, string prop)
        {
            try
            {
                if (PrefabExporter.Has(m, prop))
                {
                    var t = m.GetTexture(prop);
                    if (t != null && !string.IsNullOrEmpty(t.name)) return t.name;
                }
            }
            catch { }
            return null;
        }
    }
}
