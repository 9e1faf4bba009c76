// Stand-in for the game's server and its content: lays out a small world (environments per biome, the player prefab,
// a few items, their data files and two players online) and loads the plugin as BepInEx would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AssetFiles;
using BepInEx;
using UnityEngine;

namespace Host
{
    public static class World
    {
        private static readonly GameData data = new GameData();

        /// <summary>Lays the world out in folder: the game's data under game_Data, BepInEx's config under BepInEx/config.</summary>
        public static void Build(string folder)
        {
            folder = Path.GetFullPath(folder);
            Application.dataPath = Path.Combine(folder, "game_Data");
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            var game = new GameObject("_GameMain", typeof(ZNet), typeof(EnvMan), typeof(ObjectDB), typeof(ZNetScene),
                typeof(RandEventSystem), typeof(PersistentEventSystem));
            new ZDOMan();
            new WorldGenerator();
            ZNet.instance.SetNetTime(2000.0);
            Environments(EnvMan.instance);
            Items(ObjectDB.instance.m_items);
            ZNetScene.instance.m_prefabs.Add(PlayerPrefab());
            Sheet("curlnoise", 64, 64);
            data.Save(Application.dataPath);

            Online("Ragnhild", new Vector3(300f, 30f, 200f), 1, new Vector3(0.9f, 0.7f, 0.6f), new Vector3(0.8f, 0.6f, 0.2f),
                ("HairItem", "Hair3"), ("BeardItem", "Beard2"), ("HelmetItem", "HelmetBronze"), ("ChestItem", "ArmorLeatherChest"),
                ("LegItem", "ArmorLeatherLegs"), ("RightItem", "SwordIron"), ("LeftItem", "Torch"));
            Online("Bjorn", new Vector3(1200f, 40f, -600f), 0, new Vector3(0.6f, 0.45f, 0.35f), new Vector3(0.2f, 0.15f, 0.1f),
                ("HairItem", "Hair1"), ("BeardItem", "Beard2"), ("ChestItem", "ArmorLeatherChest"), ("LegItem", "ArmorLeatherLegs"),
                ("LeftItem", "ShieldWood"), ("LeftItemVariant", 2));
        }

        /// <summary>Finds the BepInPlugin class in the plugin's assembly and adds it to a new game object, as BepInEx does.</summary>
        public static MonoBehaviour LoadPlugin()
        {
            // BepInEx's chainloader scans the plugins folder, orders plugins by their dependencies
            // and loads every BepInPlugin type it finds. This loads only the assembly named
            // MuninMap and takes just the first type that carries the attribute, with no
            // dependency or version checks; First throws if no type has it.
            var type = Assembly.Load("MuninMap").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // BepInEx adds every plugin as a component of one shared BepInEx_Manager object. Here
            // each call creates a new object with that name.
            return (MonoBehaviour)new GameObject("BepInEx_Manager").AddComponent(type);
        }

        private static void Online(string name, Vector3 pos, int model, Vector3 skin, Vector3 hair, params (string key, object value)[] gear)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(pos);
            zdo.Set("ModelIndex", model);
            zdo.Set("SkinColor", skin);
            zdo.Set("HairColor", hair);
            foreach (var (key, value) in gear)
                zdo.Set(key, value is int i ? i : ((string)value).GetStableHashCode());
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_characterID = zdo.m_uid, m_position = pos });
        }

        private static void Environments(EnvMan m)
        {
            var rnd = new System.Random(7);
            Color C() => new Color((float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)rnd.NextDouble());
            foreach (var n in new[] { "Clear", "Misty", "LightRain", "Rain", "ThunderStorm", "DeepForest_Mist", "SwampRain", "Snow",
                "SnowStorm", "Heath clear", "Mistlands_clear", "Mistlands_rain", "Ashlands_ashrain", "Twilight_SnowStorm" })
                m.AppendEnvironment(new EnvSetup
                {
                    m_name = n, m_alwaysDark = n.StartsWith("Mistlands"), m_lightIntensityDay = 1.2f, m_lightIntensityNight = 0.2f,
                    m_sunAngle = 60f, m_ambColorDay = C(), m_ambColorNight = C(), m_sunColorNight = C(), m_sunColorMorning = C(),
                    m_sunColorDay = C(), m_sunColorEvening = C(), m_fogColorNight = C(), m_fogColorMorning = C(), m_fogColorDay = C(),
                    m_fogColorEvening = C(), m_fogColorSunNight = C(), m_fogColorSunMorning = C(), m_fogColorSunDay = C(),
                    m_fogColorSunEvening = C(), m_fogDensityNight = 0.02f, m_fogDensityMorning = 0.01f, m_fogDensityDay = 0.005f,
                    m_fogDensityEvening = 0.01f, m_windMin = n.Contains("Storm") ? 0.6f : 0.1f, m_windMax = n.Contains("Storm") ? 1f : 0.5f
                });
            void Biome(Heightmap.Biome b, params (string env, float weight)[] list)
            {
                var s = new BiomeEnvSetup { m_name = b.ToString(), m_biome = b };
                foreach (var (env, weight) in list)
                    s.m_environments.Add(new EnvEntry
                    {
                        m_environment = env, m_weight = weight,
                        m_ashlandsOverride = env == "Ashlands_ashrain", m_deepnorthOverride = env == "Twilight_SnowStorm"
                    });
                m.AppendBiomeSetup(s);
            }
            Biome(Heightmap.Biome.Meadows, ("Clear", 5f), ("Misty", 1f), ("LightRain", 1f));
            Biome(Heightmap.Biome.BlackForest, ("DeepForest_Mist", 3f), ("Rain", 1f), ("Clear", 2f));
            Biome(Heightmap.Biome.Swamp, ("SwampRain", 1f));
            Biome(Heightmap.Biome.Mountain, ("Snow", 2f), ("SnowStorm", 1f));
            Biome(Heightmap.Biome.Plains, ("Heath clear", 3f), ("Misty", 1f), ("LightRain", 1f));
            Biome(Heightmap.Biome.Mistlands, ("Mistlands_clear", 1f), ("Mistlands_rain", 1f));
            Biome(Heightmap.Biome.AshLands, ("Clear", 1f), ("Ashlands_ashrain", 1f));
            Biome(Heightmap.Biome.DeepNorth, ("Snow", 1f), ("Twilight_SnowStorm", 1f), ("ThunderStorm", 1f));
        }

        // A box of the given size around centre, with normals and UVs, one sub-mesh.
        public static Mesh Box(string name, Vector3 size, Vector3 centre)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            foreach (var f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 a = new Vector3(f.y, f.z, f.x), b = Vector3.Cross(f, a);
                var i = v.Count;
                for (var k = 0; k < 4; k++)
                {
                    var c = f + (k == 1 || k == 2 ? a : -a) + (k >= 2 ? b : -b);
                    v.Add(centre + Vector3.Scale(c * 0.5f, size)); n.Add(f); uv.Add(new Vector2(k == 1 || k == 2 ? 1f : 0f, k >= 2 ? 1f : 0f));
                }
                t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            var m = new Mesh { name = name, vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray() };
            m.SetTriangles(t.ToArray(), 0);
            return m;
        }

        // The game's data gets a copy of the mesh, then the scene's mesh stops being readable.
        private static Mesh Locked(Mesh m)
        {
            data.meshes.Add(new MeshAsset
            {
                name = m.name, positions = m.vertices.SelectMany(p => new[] { p.x, p.y, p.z }).ToArray(),
                normals = m.normals.SelectMany(p => new[] { p.x, p.y, p.z }).ToArray(),
                uvs = m.uv.SelectMany(p => new[] { p.x, p.y }).ToArray(), subMeshes = { m.GetTriangles(0) }
            });
            m.UploadMeshData(true);
            return m;
        }

        // A named sheet for a material, its pixels laid out in the game's data.
        private static Texture Sheet(string name, int w, int h)
        {
            var px = new byte[w * h * 4];
            for (var i = 0; i < w * h; i++)
            {
                px[i * 4] = (byte)(name.GetStableHashCode() + i % w); px[i * 4 + 1] = (byte)(i / w * 255 / h);
                px[i * 4 + 2] = (byte)((i % w / 8 + i / w / 8) % 2 * 200); px[i * 4 + 3] = 255;
            }
            data.textures.Add(new TextureAsset { name = name, width = w, height = h, rgba = px });
            return new Texture2D(w, h) { name = name };
        }

        private static Material Mat(string name, string shader, params (string prop, object value)[] props)
        {
            var m = new Material(Shader.Find(shader)) { name = name };
            foreach (var (prop, value) in props)
                if (value == null || value is Texture) m.SetTexture(prop, (Texture)value);
                else if (value is Color c) m.SetColor(prop, c);
                else if (value is float f) m.SetFloat(prop, f);
                else if (value is string kw) m.EnableKeyword(kw);
            return m;
        }

        // Colours and floats the game keeps for a material, which the plugin can only read from its data.
        private static void Saved(string material, params (string prop, object value)[] values)
        {
            var a = new MaterialAsset { name = material };
            foreach (var (prop, value) in values)
                if (value is Color c) a.colors[prop] = new[] { c.r, c.g, c.b, c.a };
                else a.floats[prop] = (float)value;
            data.materials.Add(a);
        }

        private static GameObject Child(GameObject parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        private static GameObject Part(GameObject parent, string name, Mesh mesh, Material mat, bool skinned = false)
        {
            var go = Child(parent, name, Vector3.zero);
            if (skinned) { var s = go.AddComponent<SkinnedMeshRenderer>(); s.sharedMesh = mesh; s.sharedMaterial = mat; return go; }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        private static GameObject Item(List<GameObject> items, string name, ItemDrop.ItemData.ItemType type,
            ItemDrop.ItemData.AnimationState anim, Material armour = null)
        {
            // Prefabs are not in the scene: their behaviours don't run, only the copies' do.
            var go = new GameObject(name);
            go.SetActive(false);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name; shared.m_itemType = type; shared.m_animationState = anim; shared.m_armorMaterial = armour;
            items.Add(go);
            return Child(go, type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs ? "attach_skin" : "attach", Vector3.zero);
        }

        private static void Items(List<GameObject> items)
        {
            var T = ItemDrop.ItemData.ItemType.Customization;
            var A = ItemDrop.ItemData.AnimationState.Unarmed;
            var hairMat = Mat("PlayerHair_mat", "Custom/Hair", ("_MainTex", Sheet("hair_d", 64, 64)), ("_SkinColor", Color.white));
            Saved("PlayerHair_mat", ("_Cutoff", 0.5f));
            Part(Item(items, "Hair1", T, A), "hair", Box("hair_short", new Vector3(0.3f, 0.12f, 0.3f), new Vector3(0f, 0.12f, 0f)), hairMat);
            Part(Item(items, "Hair3", T, A), "hair", Box("hair_long", new Vector3(0.32f, 0.35f, 0.32f), new Vector3(0f, 0f, -0.05f)), hairMat);
            Part(Item(items, "Beard2", T, A), "beard", Box("beard_full", new Vector3(0.2f, 0.15f, 0.1f), new Vector3(0f, -0.12f, 0.12f)), hairMat);

            var helmet = Item(items, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, A);
            Part(helmet, "helmet", Locked(Box("helmet_bronze", new Vector3(0.34f, 0.3f, 0.34f), new Vector3(0f, 0.1f, 0f))),
                Mat("HelmetBronze_mat", "Custom/Creature", ("_MainTex", Sheet("HelmetBronze_d", 64, 64))));

            foreach (var (name, slot, sheet, centre) in new[] { ("ArmorLeatherChest", "_ChestTex", "LeatherChest_d", 1.3f), ("ArmorLeatherLegs", "_LegsTex", "LeatherLegs_d", 0.5f) })
            {
                var tex = Sheet(sheet, 128, 128);
                var skin = Item(items, name, slot == "_ChestTex" ? ItemDrop.ItemData.ItemType.Chest : ItemDrop.ItemData.ItemType.Legs, A,
                    Mat(name + "_armor", "Custom/Player", (slot, tex)));
                Part(skin, name == "ArmorLeatherChest" ? "chest_leather" : "legs_leather",
                    Box(sheet + "_mesh", new Vector3(0.56f, 0.6f, 0.36f), new Vector3(0f, centre, 0f)),
                    Mat(name + "_mat", "Custom/Player", ("_MainTex", tex)), true);
            }

            var sword = Item(items, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.AnimationState.OneHanded);
            Part(sword, "blade", Box("sword_iron", new Vector3(0.06f, 0.9f, 0.02f), new Vector3(0f, 0.45f, 0f)),
                Mat("SwordIron_mat", "Standard", ("_MainTex", Sheet("SwordIron_d", 64, 64)), ("_Color", Color.white)));
            Part(sword, "glow", Box("sword_iron_glow", new Vector3(0.07f, 0.8f, 0.03f), new Vector3(0f, 0.5f, 0f)),
                Mat("SwordIron_glow", "Unlit/WeaponGlow", ("_Color", Color.white), ("_ScrollSpeed", 0.25f), ("_CurlTex", new Texture2D(64, 64) { name = "curlnoise" })));
            Saved("SwordIron_glow", ("_Color", new Color(0.3f, 0.7f, 1f, 0.8f)), ("_ScrollSpeed", 0.4f), ("_CurlStrength", 0.08f),
                ("_EdgeFading", new Color(0.1f, 0.9f, 0f, 1f)));

            var torch = Item(items, "Torch", ItemDrop.ItemData.ItemType.Torch, ItemDrop.ItemData.AnimationState.Torch);
            Part(torch, "torch", Box("torch_wood", new Vector3(0.05f, 0.5f, 0.05f), new Vector3(0f, 0.25f, 0f)),
                Mat("torch_mat", "Standard", ("_MainTex", Sheet("torch_d", 64, 64)), ("_EmissionColor", new Color(1f, 0.5f, 0.1f)), ("keyword", "_EMISSION")));
            Saved("torch_mat", ("_EmissionColor", new Color(1f, 0.45f, 0.1f, 1f)));
            Flame(Child(torch, "fire", new Vector3(0f, 0.55f, 0f)));
            var lightGo = Child(torch, "light", new Vector3(0f, 0.6f, 0f));
            var light = lightGo.AddComponent<Light>();
            light.color = new Color(1f, 0.6f, 0.3f); light.intensity = 1.5f; light.range = 6f;
            var flicker = lightGo.AddComponent<LightFlicker>();
            flicker.m_flickerIntensity = 0.2f; flicker.m_flickerSpeed = 8f; flicker.m_movement = 0.05f;

            var shield = Item(items, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.AnimationState.Shield);
            Part(shield, "shield", Box("shield_wood", new Vector3(0.5f, 0.6f, 0.05f), new Vector3(0f, 0f, 0.05f)),
                Mat("ShieldWood_mat", "Custom/Creature", ("_StyleTex", Sheet("ShieldWood_style", 2048, 256))));
        }

        // A looping flame: a rate, a cone, colour over lifetime and an additive material.
        private static void Flame(GameObject go)
        {
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.duration = 1f; main.loop = true; main.startLifetime = 0.6f; main.startSpeed = 0.8f; main.startSize = 0.12f;
            main.maxParticles = 50; main.simulationSpace = ParticleSystemSimulationSpace.World; main.gravityModifier = -0.1f;
            var em = ps.emission;
            em.enabled = true; em.rateOverTime = 25f;
            var sh = ps.shape;
            sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 12f; sh.radius = 0.04f;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.8f, 0.3f), 0f), new GradientColorKey(new Color(1f, 0.2f, 0f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            var col = ps.colorOverLifetime;
            col.enabled = true; col.color = grad;
            var r = go.AddComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = Mat("flame_mat", "Particles/Standard Unlit", ("_MainTex", Sheet("flame_d", 64, 64)), ("_TintColor", Color.white));
            Saved("flame_mat", ("_Mode", 4f), ("_TintColor", new Color(1f, 0.7f, 0.4f, 1f)));
        }

        private static GameObject PlayerPrefab()
        {
            var player = new GameObject("Player", typeof(ZNetView));
            var visual = Child(player, "Visual", Vector3.zero);
            visual.AddComponent<Animator>();
            var hips = Child(visual, "Hips", new Vector3(0f, 1f, 0f));
            var head = Child(hips, "Head", new Vector3(0f, 0.7f, 0f));
            var body = Part(visual, "body", null, null, true).GetComponent<SkinnedMeshRenderer>();
            body.bones = new[] { hips.transform, head.transform };
            var ve = player.AddComponent<VisEquipment>();
            ve.m_bodyModel = body;
            ve.m_helmet = head.transform;
            ve.m_rightHand = Child(hips, "RightHand", new Vector3(-0.35f, 0f, 0.1f)).transform;
            ve.m_leftHand = Child(hips, "LeftHand", new Vector3(0.35f, 0f, 0.1f)).transform;
            ve.m_backShield = Child(hips, "BackShield", new Vector3(0f, 0.4f, -0.2f)).transform;
            ve.m_backMelee = Child(hips, "BackMelee", new Vector3(0.1f, 0.4f, -0.2f)).transform;
            ve.m_models = new[]
            {
                new VisEquipment.PlayerModel { m_mesh = Box("body_male", new Vector3(0.5f, 1.8f, 0.3f), new Vector3(0f, 0.9f, 0f)),
                    m_baseMaterial = Mat("PlayerBody_m", "Custom/Player", ("_MainTex", Sheet("body_m_d", 256, 256)), ("_ChestTex", null), ("_LegsTex", null), ("_SkinColor", Color.white)) },
                new VisEquipment.PlayerModel { m_mesh = Box("body_female", new Vector3(0.45f, 1.7f, 0.28f), new Vector3(0f, 0.85f, 0f)),
                    m_baseMaterial = Mat("PlayerBody_f", "Custom/Player", ("_MainTex", Sheet("body_f_d", 256, 256)), ("_ChestTex", null), ("_LegsTex", null), ("_SkinColor", Color.white)) }
            };
            return player;
        }
    }
}
