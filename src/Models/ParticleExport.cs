/*
 * Turns one ParticleSystem into a JSON object string for a web viewer. System reads each module
 * into a JsonWriter and relies on several helpers: Curve and Colour flatten MinMaxCurve and
 * MinMaxGradient values into constants, pairs or nine-sample arrays, Material and Blend describe
 * materials, and MeshPoints and the pmesh block write mesh data. At the end System calls Bake,
 * which runs the simulation itself and appends base64 per-frame particle records folded onto a
 * loop. Root-space positions and directions are written with z negated, while shape-local values
 * are written as they are. Many property reads sit in try blocks, so a failing read leaves out or
 * zeroes that entry instead of ending the export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MuninMap.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MuninMap.Models
{
    /// <summary>
    /// Reads a ParticleSystem into a JSON record for the web viewer: its module settings
    /// sampled as curves and gradients, its materials with their blend modes, and a baked
    /// loop of the particles as the game simulated them.
    /// </summary>
    internal static class ParticleExport
    {
        /// <summary>
        /// Number of evenly spaced samples taken from each curve and gradient, at t = i/8 for i =
        /// 0..8, so 0, 0.125, … 1.
        /// </summary>
        private const int Samples = 9;

        private static string F(float v)
        {
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the key, then the curve in a form that depends on its mode: a bare number for
        /// Constant, a [min,max] pair for TwoConstants, or an object with sampled arrays k (plus k2
        /// for the max curve) otherwise. Every written value is multiplied by scale, and curve
        /// modes also fold in the curve multiplier, so multiplier 2 with scale 0.5 writes the raw
        /// samples unchanged.
        /// </summary>
        private static void Curve(JsonWriter j, string key, ParticleSystem.MinMaxCurve c,
            float scale = 1f)
        {
            j.Key(key);
            // If reading the mode or its values throws, the catch writes 0 so the key still gets a
            // value.
            try
            {
                switch (c.mode)
                {
                case ParticleSystemCurveMode.Constant:
                    j.Value(c.constant * scale, 4);
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    j.BeginArray().Value(c.constantMin * scale, 4).Value(c.constantMax * scale, 4).End();
                    break;
                case ParticleSystemCurveMode.Curve:
                    j.BeginObject();
                    Keys(j, "k", c.curve, c.curveMultiplier * scale);
                    j.End();
                    break;
                default: // two curves
                    j.BeginObject();
                    Keys(j, "k", c.curveMin, c.curveMultiplier * scale);
                    Keys(j, "k2", c.curveMax, c.curveMultiplier * scale);
                    j.End();
                    break;
                }
            }
            catch { j.Value(0f, 1); }
        }

        /// <summary>
        /// Writes nine samples of the curve across [0,1], each multiplied by m; a null curve writes
        /// nine zeros.
        /// </summary>
        private static void Keys(JsonWriter j, string key, AnimationCurve a, float m)
        {
            j.Key(key).BeginArray();
            for (int i = 0; i < Samples; i++)
            {
                j.Value((a != null ? a.Evaluate(i / (float)(Samples - 1)) : 0f) * m, 4);
            }
            j.End();
        }

        /// <summary>
        /// Returns true for any non-constant mode, even one whose values are all zero, and for a
        /// constant whose magnitude is 1e-5 or more; returns false if the read throws. Used to
        /// leave out orbital and radial velocity that would have no effect.
        /// </summary>
        private static bool Varies(ParticleSystem.MinMaxCurve c)
        {
            try { return c.mode != ParticleSystemCurveMode.Constant || !(Mathf.Abs(c.constant) < 1e-5f); }
            catch { return false; }
        }

        /// <summary>
        /// Gradient counterpart of Curve: a single colour as [r,g,b,a], two colours as {a,b}, one
        /// or two gradients as objects with nine-sample arrays g and g2, and the remaining mode as
        /// gradient g plus rnd:true. A throwing read writes white.
        /// </summary>
        private static void Colour(JsonWriter j, string key, ParticleSystem.MinMaxGradient g)
        {
            j.Key(key);
            try
            {
                switch (g.mode)
                {
                case ParticleSystemGradientMode.Color:
                    C(j, g.color);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    j.BeginObject().Key("a"); C(j, g.colorMin); j.Key("b"); C(j, g.colorMax); j.End();
                    break;
                case ParticleSystemGradientMode.Gradient:
                    j.BeginObject(); Stops(j, "g", g.gradient); j.End();
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    j.BeginObject(); Stops(j, "g", g.gradientMin); Stops(j, "g2", g.gradientMax); j.End();
                    break;
                default: // random colour picked from the gradient
                    j.BeginObject(); Stops(j, "g", g.gradient); j.Prop("rnd", true); j.End();
                    break;
                }
            }
            catch { C(j, Color.white); }
        }

        /// <summary>
        /// Writes nine colour samples across [0,1]; a null gradient gives nine whites.
        /// </summary>
        private static void Stops(JsonWriter j, string key, Gradient g)
        {
            j.Key(key).BeginArray();
            for (int i = 0; i < Samples; i++)
            {
                C(j, g != null ? g.Evaluate(i / (float)(Samples - 1)) : Color.white);
            }
            j.End();
        }

        /// <summary>
        /// Writes the float channels of Color to four decimals each.
        /// </summary>
        private static void C(JsonWriter j, Color c)
        {
            j.BeginArray().Value(c.r, 4).Value(c.g, 4).Value(c.b, 4).Value(c.a, 4).End();
        }

        /// <summary>
        /// Writes a root-space point or direction with z negated, the same flip used for the basis
        /// and for baked positions and velocities.
        /// </summary>
        private static void V(JsonWriter j, string key, Vector3 v)
        {
            j.Key(key).BeginArray().Value(v.x, 4).Value(v.y, 4).Value(-v.z, 4).End();
        }

        /// <summary>
        /// Writes a vector unchanged, for shape-module values that stay in the emitter's own frame.
        /// </summary>
        private static void V3(JsonWriter j, string key, Vector3 v)
        {
            j.Key(key).BeginArray().Value(v.x, 4).Value(v.y, 4).Value(v.z, 4).End();
        }

        /// <summary>Blend mode for a material, in priority order: the standard particle
        /// shader's saved _Mode, then the saved _SrcBlend/_DstBlend factors (not for Lux
        /// shaders), then the shader name, then keywords in the shader and effect names.</summary>
        internal static string Blend(Material mat, Func<Material, string, Color?> saved, string names)
        {
            // Reads a saved material value looked up under '#' plus the property name, taking the
            // red channel of the returned colour; gives null when there is no material or no saved
            // value.
            float? Num(string p) { var c = mat != null ? saved(mat, "#" + p) : null; return c.HasValue ? c.Value.r : (float?)null; }
            string shader = "";
            // Lower-cased so every Contains test below ignores case; a failing shader read leaves
            // the string empty.
            try { shader = mat != null && mat.shader != null ? mat.shader.name.ToLowerInvariant() : ""; }
            catch { }
            // particle-standard shaders carry _Mode: 4 = additive, 6 and up = multiply
            if (shader.Contains("particles/standard"))
            {
                float? md = Num("_Mode");
                if (md.HasValue)
                {
                    // Example: _Mode 4 gives add, 6 or 7 give mul, and 0 to 3 or 5 give alpha.
                    return md.Value > 3.5f && md.Value < 4.5f ? "add" :
                        md.Value > 5.5f ? "mul" : "alpha";
                }
            }
            float? src = Num("_SrcBlend"), dst = Num("_DstBlend");
            // UnityEngine.Rendering.BlendMode values; Lux shaders are skipped
            if (src.HasValue && dst.HasValue && !shader.Contains("lux"))
            {
                // A destination factor of One means add, whatever the source is. OneMinusSrcAlpha
                // with a source of One means premul, and with any other source means alpha. A
                // source of 2 or 4 with any other destination means mul. Anything else falls
                // through to the name checks.
                if (Mathf.Approximately(dst.Value, 1f)) return "add"; // One
                if (Mathf.Approximately(dst.Value, 10f)) // OneMinusSrcAlpha
                    return (Mathf.Approximately(src.Value, 1f) ? "premul" : "alpha");
                if (Mathf.Approximately(src.Value, 2f) || Mathf.Approximately(src.Value, 4f)) return "mul";
            }
            // Once the saved factors give no answer, any shader name containing 'add' is treated
            // as additive.
            if (shader.Contains("additive") || shader.Contains("add")) return "add";
            // fall back to names: smoke, dust and liquids blend normally, the rest glows
            string words = (shader + " " + names).ToLowerInvariant();
            // The effect names are appended so a generic shader can still be classed by its
            // effect: names containing 'dust' give alpha, while a name such as 'spark' with none
            // of these words gives add.
            return words.Contains("smoke") || words.Contains("dust") || words.Contains("cloud") ||
                   words.Contains("blood") || words.Contains("poison") || words.Contains("ooz") ||
                   words.Contains("drip") || words.Contains("splat") || words.Contains("steam") ||
                   words.Contains("lux") ? "alpha" : "add";
        }

        /// <summary>One particle system as a JSON object, or null if it has no visible
        /// renderer or never emits anything.</summary>
        internal static string System(ParticleSystem ps, Matrix4x4 toRoot,
            Func<Material, string> tex, Func<Material, string, Color?> saved,
            Func<Mesh, MeshCache.Data> meshOf = null)
        {
            var m = ps.main; var em = ps.emission; var sh = ps.shape;
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            // A null return tells the caller to leave the system out. That happens when there is
            // no enabled renderer here, when the render mode is None without trails, or when there
            // is no emission further down.
            if (rend == null || !rend.enabled) return null;
            ParticleSystem.TrailModule trails = ps.trails;
            bool trail = false;
            try { trail = trails.enabled; }
            catch { }
            // Render mode None with trails enabled means only trail ribbons are drawn; the
            // particle material is then skipped and only the trail material is written.
            bool ribbon = rend.renderMode == ParticleSystemRenderMode.None && trail;
            if (rend.renderMode == ParticleSystemRenderMode.None && !trail) return null;

            float rate = 0f;
            try
            {
                // Peak steady rate: the max of a TwoConstants range, otherwise the constant field.
                rate = em.enabled ? (em.rateOverTime.mode == ParticleSystemCurveMode.TwoConstants
                    ? em.rateOverTime.constantMax : em.rateOverTime.constant) : 0f;
            }
            catch { }
            int bursts = 0;
            try { bursts = em.enabled ? em.burstCount : 0; }
            catch { }
            // With no positive rate and no bursts, the system is dropped only when emission is off
            // or the rate is a plain constant; curve-driven rates are kept even then.
            if (rate <= 0f && bursts == 0)
            {
                if (!em.enabled || em.rateOverTime.mode == ParticleSystemCurveMode.Constant)
                {
                    return null;
                }
            }

            // uniform scale applied to sizes/speeds/ranges — ps localScale, or its
            // lossyScale when scalingMode is Hierarchy
            float scale = 1f;
            // Hierarchy uses the world x scale, Local uses the local x scale, and any other
            // scaling mode keeps 1. Only x is read, so a non-uniform scale becomes one factor.
            try
            {
                if (m.scalingMode == ParticleSystemScalingMode.Hierarchy)
                {
                    scale = Mathf.Abs(ps.transform.lossyScale.x);
                }
                else if (m.scalingMode == ParticleSystemScalingMode.Local)
                {
                    scale = Mathf.Abs(ps.transform.localScale.x);
                }
            }
            catch { }
            // The negated test also resets NaN, zero and tiny scales to 1, so the noise frequency
            // division below never divides by zero.
            if (!(scale > 1e-4f)) scale = 1f;
            // The origin and normalized axes are taken into root space by toRoot, which maps the
            // transform's world-space values.
            Vector3 pos = toRoot.MultiplyPoint3x4(ps.transform.position);
            Vector3 right = toRoot.MultiplyVector(ps.transform.right).normalized;
            Vector3 up = toRoot.MultiplyVector(ps.transform.up).normalized;
            Vector3 fwd = toRoot.MultiplyVector(ps.transform.forward).normalized;

            // Keys follow a fixed order: header, start values, emission, shape, over-lifetime
            // modules, sheet, trail, renderer, materials, particle mesh, ramp, then bake.
            var j = new JsonWriter(2048).BeginObject().Prop("kind", "ps").Prop("name", ps.name);
            V(j, "pos", pos);
            // The basis rows are right, up and forward, each with z negated like pos.
            j.Key("basis").BeginArray();
            foreach (var v in new[] { right, up, fwd })
            {
                j.BeginArray().Value(v.x, 4).Value(v.y, 4).Value(-v.z, 4).End();
            }
            j.End(); // basis

            // max is capped at 400, the same cap Bake uses for its particle buffer and per-frame
            // limit.
            j.Prop("scale", scale, 4).Prop("loop", m.loop).Prop("duration", m.duration, 3)
                .Prop("max", Math.Min(m.maxParticles, 400)).Prop("world", m.simulationSpace == ParticleSystemSimulationSpace.World);
            // Speed and size are multiplied by scale; lifetime, rotation, colour and gravity are
            // not.
            Curve(j, "life", m.startLifetime);
            Curve(j, "speed", m.startSpeed, scale);
            Curve(j, "size", m.startSize, scale);
            Curve(j, "rot", m.startRotation);
            Colour(j, "color", m.startColor);
            Curve(j, "gravity", m.gravityModifier);
            try
            {
                // flip is written only when it is non-zero, and it is left out if the read throws.
                if (m.flipRotation != 0f) j.Prop("flip", m.flipRotation, 2);
            }
            catch { }
            // When emission is disabled, a zero rate is written instead of the module's curve.
            Curve(j, "rate", em.enabled ? em.rateOverTime : new ParticleSystem.MinMaxCurve(0f));
            if (bursts > 0)
            {
                j.Key("bursts").BeginArray();
                for (int i = 0; i < bursts; i++)
                {
                    var b = em.GetBurst(i);
                    // Each burst is written as [time, count, cycles, interval, probability]. A
                    // TwoConstants count becomes its midpoint, so 2..6 writes 4; any other mode
                    // uses its constant field.
                    float count = b.count.mode == ParticleSystemCurveMode.TwoConstants
                        ? (b.count.constantMin + b.count.constantMax) * 0.5f : b.count.constant;
                    j.BeginArray().Value(b.time, 3).Value(count, 2).Value(b.cycleCount)
                        .Value(b.repeatInterval, 3).Value(b.probability, 2).End();
                }

                j.End();
            }

            if (sh.enabled)
            {
                // Lengths (radius, length, donut, offset, box) are multiplied by scale; angles,
                // fractions and rotation are not.
                j.Key("shape").BeginObject().Prop("type", sh.shapeType.ToString())
                    .Prop("radius", sh.radius * scale, 4).Prop("thick", sh.radiusThickness, 3)
                    .Prop("angle", sh.angle, 2).Prop("arc", sh.arc, 1)
                    .Prop("length", sh.length * scale, 4).Prop("donut", sh.donutRadius * scale, 4)
                    .Prop("randomDir", sh.randomDirectionAmount, 3).Prop("spherize", sh.sphericalDirectionAmount, 3)
                    .Prop("align", sh.alignToDirection);
                V3(j, "offset", sh.position * scale);
                V3(j, "rotation", sh.rotation);
                V3(j, "box", sh.scale * scale);
                try
                {
                    // boxThick is written without scaling; if the read throws, a zero vector is
                    // written after the key instead.
                    j.Key("boxThick"); V3Raw(j, sh.boxThickness);
                }
                catch
                {
                    j.Raw("[0,0,0]");
                }

                // The emitting surface for Mesh, MeshRenderer and SkinnedMeshRenderer shapes. Any
                // other shape type, a missing MeshFilter or a failing read leaves it null, and
                // then no points key is written.
                Mesh emit = null;
                try
                {
                    if (sh.shapeType == ParticleSystemShapeType.Mesh)
                    {
                        emit = sh.mesh;
                    }
                    else if (sh.shapeType == ParticleSystemShapeType.MeshRenderer && sh.meshRenderer != null)
                    {
                        emit = sh.meshRenderer.GetComponent<MeshFilter>()?.sharedMesh;
                    }
                    else if (sh.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer &&
                             sh.skinnedMeshRenderer != null)
                    {
                        emit = sh.skinnedMeshRenderer.sharedMesh;
                    }
                }
                catch { }

                // verts + normals through the shape's own offset/rotation/scale, so the
                // viewer samples the surface the emitter does
                if (emit != null)
                {
                    MeshPoints(j, emit, sh, ps.transform);
                }

                j.End();
            }

            // Velocity axes are written as curves scaled by scale. Orbital and radial entries are
            // added only when Varies finds them non-zero, and a throw partway leaves out the rest
            // of the block's entries.
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            if (vel.enabled)
            {
                j.Key("vel").BeginObject().Prop("world", vel.space == ParticleSystemSimulationSpace.World);
                Curve(j, "x", vel.x, scale);
                Curve(j, "y", vel.y, scale);
                Curve(j, "z", vel.z, scale);
                try
                {
                    if (Varies(vel.orbitalX) || Varies(vel.orbitalY) || Varies(vel.orbitalZ))
                    {
                        Curve(j, "ox", vel.orbitalX);
                        Curve(j, "oy", vel.orbitalY);
                        Curve(j, "oz", vel.orbitalZ);
                        // The orbital offset uses only the constant field of each axis, multiplied
                        // by scale.
                        V3(j, "oOffset",
                            new Vector3(vel.orbitalOffsetX.constant, vel.orbitalOffsetY.constant,
                                vel.orbitalOffsetZ.constant) * scale);
                    }

                    if (Varies(vel.radial))
                    {
                        Curve(j, "radial", vel.radial, scale);
                    }

                    Curve(j, "speedMod", vel.speedModifier);
                }
                catch { }
                j.End();
            }

            ParticleSystem.LimitVelocityOverLifetimeModule lim = ps.limitVelocityOverLifetime;
            try
            {
                // Inside this block, speed is multiplied by scale while dampen and drag are not;
                // any throw skips the block.
                if (lim.enabled)
                {
                    j.Key("limit").BeginObject();
                    Curve(j, "speed", lim.limit, scale);
                    j.Prop("dampen", lim.dampen, 3);
                    Curve(j, "drag", lim.drag);
                    j.End();
                }
            }
            catch { }

            ParticleSystem.ForceOverLifetimeModule frc = ps.forceOverLifetime;
            if (frc.enabled)
            {
                j.Key("force").BeginObject().Prop("world", frc.space == ParticleSystemSimulationSpace.World);
                Curve(j, "x", frc.x, scale);
                Curve(j, "y", frc.y, scale);
                Curve(j, "z", frc.z, scale);
                j.End();
            }

            ParticleSystem.NoiseModule nz = ps.noise;
            if (nz.enabled)
            {
                j.Key("noise").BeginObject();
                Curve(j, "strength", nz.strength, scale);
                // Frequency is divided by scale while strength is multiplied, so at scale 2 a
                // frequency of 0.5 writes 0.25.
                j.Prop("freq", nz.frequency / scale, 3).Prop("damping", nz.damping)
                    .Prop("octaves", nz.octaveCount).Prop("octMul", nz.octaveMultiplier, 3)
                    .Prop("octScale", nz.octaveScale, 3);
                Curve(j, "scroll", nz.scrollSpeed);
                Curve(j, "pos", nz.positionAmount);
                j.End();
            }

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            if (col.enabled)
            {
                Colour(j, "colOL", col.color);
            }

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            if (sol.enabled)
            {
                Curve(j, "sizeOL", sol.size);
            }

            ParticleSystem.RotationOverLifetimeModule rol = ps.rotationOverLifetime;
            if (rol.enabled)
            {
                Curve(j, "rotOL", rol.z); // z is the screen-plane spin
            }

            // flipbook animation over each particle's life
            ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
            try
            {
                // Only grid sheets are exported. row holds the fixed row index for single-row
                // animation, -1 when that row is random, and -2 when the whole sheet is played.
                if (sheet.enabled && sheet.mode == ParticleSystemAnimationMode.Grid)
                {
                    j.Key("sheet").BeginObject().Prop("x", sheet.numTilesX).Prop("y", sheet.numTilesY)
                        .Prop("cycles", sheet.cycleCount)
                        .Prop("row", sheet.animation == ParticleSystemAnimationType.SingleRow
                            ? (sheet.rowMode == ParticleSystemAnimationRowMode.Random ? -1 : sheet.rowIndex)
                            : -2);
                    Curve(j, "frame", sheet.frameOverTime);
                    Curve(j, "start", sheet.startFrame);
                    j.End();
                }
            }
            catch { }

            if (trail)
            {
                // ribbons is at least 1 even when the setting is 0. minDist is a distance and so
                // is multiplied by scale; the flags are copied unchanged.
                j.Key("trail").BeginObject().Prop("ribbon", trails.mode == ParticleSystemTrailMode.Ribbon)
                    .Prop("ribbons", Math.Max(1, trails.ribbonCount)).Prop("ratio", trails.ratio, 3)
                    .Prop("minDist", trails.minVertexDistance * scale, 4)
                    .Prop("stretch", trails.textureMode == ParticleSystemTrailTextureMode.Stretch)
                    .Prop("sizeWidth", trails.sizeAffectsWidth).Prop("sizeLife", trails.sizeAffectsLifetime)
                    .Prop("inherit", trails.inheritParticleColor).Prop("die", trails.dieWithParticles);
                Curve(j, "life", trails.lifetime);
                Curve(j, "width", trails.widthOverTrail);
                Colour(j, "colOT", trails.colorOverTrail);
                Colour(j, "colOL", trails.colorOverLifetime);
                // The trail material is written under tmat inside the trail object.
                Material ribbonMat = rend.trailMaterial;
                if (ribbonMat != null)
                {
                    Material(j, "tmat", ribbonMat, tex, saved, ps.name);
                }

                j.End();
            }

            j.Key("render").BeginObject().Prop("mode", rend.renderMode.ToString())
                .Prop("lengthScale", rend.lengthScale, 3).Prop("velScale", rend.velocityScale, 3)
                .Prop("minSize", rend.minParticleSize, 3).Prop("maxSize", rend.maxParticleSize, 3)
                .Prop("align", rend.alignment.ToString())
                .End();
            // When only ribbons are drawn, the particle material is not written.
            if (!ribbon && rend.sharedMaterial != null)
            {
                Material(j, "mat", rend.sharedMaterial, tex, saved, ps.name);
            }

            if (rend.renderMode == ParticleSystemRenderMode.Mesh && rend.mesh != null && meshOf != null)
            {
                // mesh-rendered particles ship their own small mesh for the viewer
                MeshCache.Data pm = meshOf(rend.mesh);
                // The mesh is embedded only when the cache returns one with at least one submesh
                // and no more than 2000 vertices, counting three floats per vertex in positions.
                if (pm != null && pm.subMeshes.Count > 0 && pm.positions.Length / 3 <= 2000)
                {
                    j.Key("pmesh").BeginObject().Key("p").BeginArray();
                    foreach (float f in pm.positions)
                    {
                        j.Value(f, 4);
                    }

                    j.End();
                    if (pm.uvs != null)
                    {
                        j.Key("uv").BeginArray();
                        foreach (float f in pm.uvs)
                        {
                            j.Value(f, 4);
                        }

                        j.End();
                    }

                    // The indices of every submesh are concatenated into one flat list i.
                    j.Key("i").BeginArray();
                    foreach (uint[] sm in pm.subMeshes)
                    {
                        foreach (uint x in sm)
                        {
                            j.Value((int)x);
                        }
                    }

                    j.End();
                    j.End();
                }
            }

            // colour ramp carried in the two custom data streams
            try
            {
                ParticleSystem.CustomDataModule cdm = ps.customData;
                // ramp is written only when both custom data streams are in Color mode, with
                // Custom1 as hi and Custom2 as lo.
                if (cdm.enabled &&
                    cdm.GetMode(ParticleSystemCustomData.Custom1) == ParticleSystemCustomDataMode.Color &&
                    cdm.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color)
                {
                    j.Key("ramp").BeginObject();
                    Colour(j, "hi", cdm.GetColor(ParticleSystemCustomData.Custom1));
                    Colour(j, "lo", cdm.GetColor(ParticleSystemCustomData.Custom2));
                    j.End();
                }
            }
            catch { }

            // Bake writes either a bake object or a bakeError string into this same object before
            // it is closed.
            Bake(ps, toRoot, j);

            j.End();
            return j.ToString();
        }

        #region Simulation bake

        // 24 bytes per particle per frame: seed (u16), x y z (mm), size (×1e4), angle (mrad),
        // rgba, vel xyz (cm/s), ageFrac (×255), seed low byte
        internal const int BakeFps = 30;
        /// <summary>
        /// Bake builds 22 bytes per frame and the folding step adds the 2-byte seed in front,
        /// giving these 24: 2 seed, 6 position, 2 size, 2 angle, 4 rgba, 6 velocity, 1 age, 1 seed
        /// low byte.
        /// </summary>
        internal const int BakeBytes = 24;
        internal const int SeedStep = 40503; // per-loop seed offset (65536 / golden ratio)

        /// <summary>
        /// A particle tracked by its randomSeed. Born is its first frame taken modulo the loop
        /// length, and Frames holds one 22-byte record for each simulated frame it was seen,
        /// starting from that first frame.
        /// </summary>
        private sealed class Track
        {
            public int Born;
            public uint Seed;
            public readonly List<byte[]> Frames = new List<byte[]>();
        }

        /// <summary>
        /// Capture one loop of this system into j under "bake": after a warm-up, every
        /// newly spawned particle is tracked frame by frame in root space, then the tracks
        /// are folded onto a loop of the emitter's duration, oldest first and capped at the
        /// particle limit, with each wrap advancing the seed by SeedStep.
        /// </summary>
        private static void Bake(ParticleSystem ps, Matrix4x4 toRoot, JsonWriter j)
        {
            // These quantizers round and clamp into the target range, so values outside it
            // saturate: a position of 40 m becomes 32767 mm.
            short S16(float v) { return (short)Mathf.Clamp(Mathf.Round(v), -32768f, 32767f); }
            ushort U16(float v) { return (ushort)Mathf.Clamp(Mathf.Round(v), 0f, 65535f); }
            byte U8(float v) { return (byte)Mathf.Clamp(Mathf.Round(v), 0f, 255f); }

            try
            {
                ParticleSystem.MainModule main = ps.main;
                int maxP = Math.Min(main.maxParticles, 400);
                var particles = new ParticleSystem.Particle[maxP];
                float lt = 1f;
                try
                {
                    ParticleSystem.MinMaxCurve c = main.startLifetime;
                    // Longest start lifetime: the constant, the max of a TwoConstants range, or
                    // the lifetime multiplier for curve modes; it stays 1 if the read throws.
                    lt = c.mode == ParticleSystemCurveMode.Constant ? c.constant :
                        c.mode == ParticleSystemCurveMode.TwoConstants ? c.constantMax :
                        main.startLifetimeMultiplier;
                }
                catch { }
                float baseDur = main.duration;
                // Loop length in frames. Durations from 0.25 to 4 s are repeated a whole number of
                // times to come near 2 s, other durations use 2 s, and the result is clamped to
                // 15..150. Examples: 0.3 s repeats Round(6.67) = 7 times for 2.1 s and 63 frames;
                // 3 s repeats once for 90 frames; 10 s gives 60 frames.
                int baseLoopFrames = Mathf.Clamp(
                    Mathf.RoundToInt((baseDur >= 0.25f && baseDur <= 4f
                        ? baseDur * Mathf.Max(1f, Mathf.Round(2f / baseDur))
                        : 2f) * BakeFps), 15, 150);
                // Extra frames past the loop let particles born near its end be followed through
                // their whole life. A 1 s lifetime adds 30 + 2 = 32, so a 60-frame loop simulates
                // 92 frames.
                int loopFrames = baseLoopFrames + Mathf.Clamp(Mathf.CeilToInt(lt * BakeFps) + 2, 2, 240);
                // The warm-up lasts the longer of duration and lifetime plus 1 s, clamped to 1..12
                // s, and restarts the system so emission is under way before recording begins.
                float warm = Mathf.Clamp(Mathf.Max(baseDur, lt) + 1f, 1f, 12f);
                ps.Simulate(warm, false, true, false);
                bool local = main.simulationSpace == ParticleSystemSimulationSpace.Local;
                Transform emitTf = ps.transform;

                // particles alive right after the warm-up are left out; only fresh spawns are tracked
                var ownSeeds = new HashSet<uint>();
                var seedOf = new Dictionary<uint, Track>();
                for (int i = 0; i <= loopFrames; i++)
                {
                    // Each step advances 1/30 s without restarting.
                    ps.Simulate(1f / BakeFps, false, false, false);
                    int n = ps.GetParticles(particles);
                    for (int p = 0; p < n; p++)
                    {
                        var pt = particles[p];
                        // Frame 0 only records which seeds are alive; those particles are never
                        // tracked.
                        if (i == 0)
                        {
                            ownSeeds.Add(pt.randomSeed);
                        }
                        else
                        {
                            if (!ownSeeds.Contains(pt.randomSeed))
                            {
                                Track t;
                                if (!seedOf.TryGetValue(pt.randomSeed, out t))
                                {
                                    // New tracks start only within the first baseLoopFrames
                                    // frames; later frames only extend tracks that already exist.
                                    if (i > baseLoopFrames) continue;
                                    // Born = i % baseLoopFrames, so a particle first seen at frame
                                    // baseLoopFrames gets slot 0.
                                    seedOf[pt.randomSeed] = t = new Track
                                    {
                                        Born = i % baseLoopFrames,
                                        Seed = pt.randomSeed
                                    };
                                }

                                // Local-space particles are taken to world space through the
                                // emitter transform, then into root space like everything else.
                                Vector3 pw = toRoot.MultiplyPoint3x4(local ? emitTf.TransformPoint(pt.position) : pt.position);
                                Vector3 vw = toRoot.MultiplyVector(local ? emitTf.TransformVector(pt.totalVelocity) : pt.totalVelocity);
                                Color32 c = pt.GetCurrentColor(ps);
                                // The age fraction runs from 0 at birth to 1 at death; a zero
                                // start lifetime gives 0.
                                float age = pt.startLifetime > 0f
                                    ? Mathf.Clamp01(1f - pt.remainingLifetime / pt.startLifetime) : 0f;
                                // Rotation is wrapped to 0..360 degrees before conversion, so its
                                // milliradian value stays within 0..6283.
                                float rotR = Mathf.Repeat(pt.rotation, 360f) * Mathf.Deg2Rad;
                                // A new stream for each frame, sized for the 22 bytes written
                                // here; BinaryWriter writes little-endian.
                                var ms = new MemoryStream(BakeBytes - 2);
                                var w = new BinaryWriter(ms);
                                // Position is stored in millimetres with z negated; the short
                                // range limits it to about ±32.7 m from the root.
                                w.Write(S16(pw.x * 1000f));
                                w.Write(S16(pw.y * 1000f));
                                w.Write(S16(-pw.z * 1000f));
                                // Size multiplied by 10000 fits values up to 6.5535 units.
                                w.Write(U16(pt.GetCurrentSize(ps) * 10000f));
                                w.Write(S16(rotR * 1000f));
                                w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a);
                                // Velocity is stored in cm/s with z negated, limited to about ±327
                                // m/s.
                                w.Write(S16(vw.x * 100f));
                                w.Write(S16(vw.y * 100f));
                                w.Write(S16(-vw.z * 100f));
                                w.Write(U8(age * 255f));
                                w.Write((byte)(pt.randomSeed & 255u));
                                w.Flush();
                                t.Frames.Add(ms.ToArray());
                            }
                        }
                    }
                }

                // When there are no fresh spawns in the window, no bake key is written at all.
                if (seedOf.Count == 0) return;

                // each loop frame: every track whose age fits this slot (and its later
                // wraps), oldest first, capped at the particle limit
                var counts = new int[baseLoopFrames];
                var ms2 = new MemoryStream();
                var bw = new BinaryWriter(ms2);
                var staged = new List<KeyValuePair<int, Track>>();
                for (int loop = 0; loop < baseLoopFrames; loop++)
                {
                    staged.Clear();
                    foreach (Track t in seedOf.Values)
                    {
                        // The age in this slot is the distance from Born modulo the loop, made
                        // non-negative; ages a, a+L, a+2L and so on are all added while the track
                        // still has frames. Example with L = 60, Born 50, loop 10: age 20, and
                        // also 80 if the track lived past 80 frames.
                        int age = ((loop - t.Born) % baseLoopFrames + baseLoopFrames) % baseLoopFrames;
                        while (age < t.Frames.Count)
                        {
                            staged.Add(new KeyValuePair<int, Track>(age, t));
                            age += baseLoopFrames;
                        }
                    }

                    // Sorting by descending age puts the oldest particles first, so the cap below
                    // drops the youngest.
                    staged.Sort((x, y) => y.Key.CompareTo(x.Key));
                    if (staged.Count > maxP) staged.RemoveRange(maxP, staged.Count - maxP);
                    counts[loop] = staged.Count;
                    foreach (KeyValuePair<int, Track> kv in staged)
                    {
                        // wraps counts how many loops back this copy was born, giving each
                        // overlapping copy its own seed. In the example above, age 20 gives
                        // floor(-10/60) = -1 and age 80 gives floor(-70/60) = -2. The mask keeps
                        // the low 16 bits even when the offset is negative.
                        int wraps = (int)Math.Floor((loop - kv.Key) / (double)baseLoopFrames);
                        bw.Write((ushort)((kv.Value.Seed + wraps * SeedStep) & 0xFFFF));
                        bw.Write(kv.Value.Frames[kv.Key]);
                    }
                }

                bw.Flush();
                // Header for the folded data: the frame rate, a seamless flag and the seed step
                // used above.
                j.Key("bake").BeginObject().Prop("fps", BakeFps).Prop("seamless", 1)
                    .Prop("seedStep", SeedStep);
                j.Key("counts").BeginArray();
                foreach (int x in counts) j.Value(x);
                j.End();
                j.Prop("data", Convert.ToBase64String(ms2.ToArray())).End();
            }
            catch (Exception e)
            {
                // Any exception in the bake writes its message under bakeError.
                j.Prop("bakeError", e.Message);
            }
        }

        /// <summary>
        /// Same as V3 but without a key, for places where the key is written separately.
        /// </summary>
        private static void V3Raw(JsonWriter j, Vector3 v)
        {
            j.BeginArray().Value(v.x, 4).Value(v.y, 4).Value(v.z, 4).End();
        }

        /// <summary>
        /// Writes the key as an object holding the material name and blend class, plus optional
        /// texture, gradient settings, tint and non-default UV tiling.
        /// </summary>
        private static void Material(JsonWriter j, string key, Material m, Func<Material, string> tex,
            Func<Material, string, Color?> saved, string names)
        {
            // Blend receives the effect name plus the material name for its name-keyword fallback.
            j.Key(key).BeginObject().Prop("name", m.name).Prop("blend", Blend(m, saved, names + " " + m.name));
            string t = tex(m);
            if (t != null) j.Prop("tex", t);
            // Both values are looked up with a '#' prefix and read from the red channel: the
            // channel is written as an integer, and the alpha flag is true above 0.5.
            Color? gchan = saved(m, "#_GradientChannel"), galpha = saved(m, "#_GradientAsAlpha");
            if (gchan.HasValue) j.Prop("gradChannel", (int)gchan.Value.r);
            if (galpha.HasValue) j.Prop("gradAlpha", galpha.Value.r > 0.5f);
            // _TintColor wins over _Color when both are saved.
            Color? tint = saved(m, "_TintColor") ?? saved(m, "_Color");
            if (tint.HasValue)
            {
                j.Key("tint"); C(j, tint.Value);
            }
            try
            {
                Vector2 s = m.mainTextureScale, o = m.mainTextureOffset;
                // uv is [scaleX, scaleY, offsetX, offsetY] and is written only when tiling or
                // offset differ from their defaults.
                if (s != Vector2.one || o != Vector2.zero)
                {
                    j.Key("uv").BeginArray().Value(s.x, 3).Value(s.y, 3).Value(o.x, 3).Value(o.y, 3).End();
                }
            }
            catch { }
            j.End();
        }

        /// <summary>Emit points + normals for Mesh / MeshRenderer / SkinnedMeshRenderer shapes,
        /// transformed through the shape's own position, rotation and scale.</summary>
        private static void MeshPoints(JsonWriter j, Mesh mesh, ParticleSystem.ShapeModule sh,
            Transform t)
        {
            Vector3[] verts = null;
            Vector3[] norms = null;
            try
            {
                // Only readable meshes supply vertices; otherwise, or on a throw, the bounds
                // fallback below is used.
                if (mesh.isReadable)
                {
                    verts = mesh.vertices;
                    norms = mesh.normals;
                }
            }
            catch { }

            j.Key("points").BeginArray();
            if (verts != null && verts.Length > 0)
            {
                // Points and normals go through the shape's own position, rotation and scale only,
                // so they stay in the emitter's frame, unlike the root-space pos.
                var basis = Matrix4x4.TRS(sh.position, Quaternion.Euler(sh.rotation), sh.scale);
                // The stride keeps at most about 191 points: 500 vertices give stride 5 and 100
                // points, while 95 give stride 1 and all 95.
                int stride = Math.Max(1, verts.Length / 96);
                for (int i = 0; i < verts.Length; i += stride)
                {
                    Vector3 p = basis.MultiplyPoint3x4(verts[i]);
                    // Normals are used only when there is one per vertex; otherwise each point
                    // gets up.
                    Vector3 n = norms != null && norms.Length == verts.Length
                        ? basis.MultiplyVector(norms[i]).normalized : Vector3.up;
                    j.BeginArray().Value(p.x, 4).Value(p.y, 4).Value(p.z, 4)
                        .Value(n.x, 3).Value(n.y, 3).Value(n.z, 3).End();
                }
            }
            else
            {
                // Fallback: the eight corners of the mesh bounds, each with an up normal. Bit 0 of
                // i picks the x side, bit 1 the y side, and i < 4 the negative z side, so i = 5 is
                // (+x, -y, +z).
                var bounds = mesh.bounds;
                var basisCorners = Matrix4x4.TRS(sh.position, Quaternion.Euler(sh.rotation), sh.scale);
                for (int i = 0; i < 8; i++)
                {
                    var c = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3(i % 2 == 0 ? -1 : 1, (i / 2) % 2 == 0 ? -1 : 1, i < 4 ? -1 : 1));
                    var p = basisCorners.MultiplyPoint3x4(c);
                    j.BeginArray().Value(p.x, 4).Value(p.y, 4).Value(p.z, 4).Value(0f, 1).Value(1f, 1).Value(0f, 1).End();
                }
            }

            j.End();
        }

        #endregion
    }
}
