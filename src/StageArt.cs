/*
 * Builds the stage's authored visuals and its content registration. StageArt lazily opens one
 * asset bundle from the plugin folder and turns its shaders and textures into palette materials, a
 * wind material and a cloud texture, adding each created material to a caller-supplied list.
 * StageContent hands the scene definition and two unlockables from Plugin to the content manager.
 * SeraphStormFront drives seeded rain, cloud fragments and periodic lightning with a matching
 * light flash and canopy tint, and SeraphValidationInput overwrites a character's inputs late in
 * each frame while Plugin.Testing is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace SeraphicAscent
{
    internal static class StageArt
    {
        /// <summary>
        /// Cached bundle, opened by the first ArtShader call; CreateMaterials and CloudPanorama
        /// read it directly, so ArtShader must have run before CloudPanorama is called on its own.
        /// </summary>
        private static AssetBundle art;

        /// <summary>
        /// Opens the bundle on first use and reuses it afterwards; a missing bundle or a missing
        /// shader at path throws, the latter with the path as its message.
        /// </summary>
        internal static Shader ArtShader(string path)
        {
            if (!art)
            {
                art = AssetBundle.LoadFromFile(Path.Combine(Plugin.Folder, "seraphicascent.art"));
                if (!art) throw new Exception("Original art bundle missing");
            }
            var shader = art.LoadAsset<Shader>(path);
            if (!shader) throw new Exception(path);
            return shader;
        }

        /// <summary>
        /// Produces one material per palette entry in the same order, so a material index matches
        /// its swatch index. Every material gets the shared defaults first and then the per-index
        /// overrides below, which therefore must stay after the defaults. Indexes past 12 keep cell
        /// 2 and the defaults.
        /// </summary>
        internal static Material[] CreateMaterials(Swatch[] palette, List<UnityEngine.Object> owned)
        {
            var shader = ArtShader("Assets/SeraphSurface.shader");
            var atlas = art.LoadAsset<Texture2D>("Assets/SeraphAtlas.png");
            var materials = new Material[palette.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                var material = new Material(shader);
                material.name = "Choir | material " + i;
                var color = palette[i];
                material.color = new Color(color.r, color.g, color.b);
                material.SetTexture("_MainTex", atlas);
                // Picks an atlas cell from the index: 0 to 2 give 0, 3, 4 and 12 give 1, 8 gives
                // 3, all others give 2.
                var cell = i <= 2 ? 0 : (i == 3 || i == 4 || i == 12 ? 1 : (i == 8 ? 3 : 2));
                // The cell sets the first two components: 0 gives (0, .5), 1 gives (.5, .5), 2
                // gives (0, 0), 3 gives (.5, 0); the last two are .5 here.
                material.SetVector("_Cell", new Vector4(cell % 2 * .5f, cell < 2 ? .5f : 0, .5f, .5f));
                material.SetFloat("_Metallic", 0); material.SetFloat("_Glossiness", .36f); material.SetFloat("_Relief", .055f);
                material.SetFloat("_Transmission", 0); material.SetFloat("_RimGlow", 0); material.SetFloat("_Radiance", 0); material.SetFloat("_PulseWeight", 0);
                material.SetColor("_EmissionColor", Color.black);
                material.SetColor("_RimColor", new Color(1f, .79f, .5f));
                if (i == 0 || i == 1) { material.SetFloat("_Relief", .12f); material.SetFloat("_Glossiness", .46f); material.SetFloat("_Transmission", i == 0 ? .58f : .42f); material.SetFloat("_RimGlow", i == 0 ? .42f : .29f); }
                if (i == 2) { material.SetFloat("_Transmission", .12f); material.SetFloat("_Glossiness", .43f); material.SetFloat("_RimGlow", .07f); }
                if (i == 3 || i == 12) { material.SetFloat("_Glossiness", i == 12 ? .61f : .42f); material.SetFloat("_Relief", i == 12 ? .022f : .06f); material.SetFloat("_RimGlow", i == 12 ? .09f : 0); }
                if (i == 4) material.SetFloat("_Glossiness", .32f);
                if (i == 5) { material.SetFloat("_Metallic", .9f); material.SetFloat("_Glossiness", .68f); material.SetFloat("_Relief", .085f); material.SetFloat("_RimGlow", .14f); }
                // Indexes 6 and 7 are the only ones with a pulse weight of 1, combining metal with
                // emission; 7 is the brighter of the two.
                if (i == 6 || i == 7) { material.SetFloat("_Metallic", i == 6 ? .76f : .62f); material.SetFloat("_Glossiness", .59f); material.SetFloat("_Relief", .06f); material.SetFloat("_RimGlow", i == 7 ? 1.1f : .3f); material.SetColor("_EmissionColor", i == 7 ? new Color(1f, .69f, .34f) : new Color(1f, .58f, .22f)); material.SetFloat("_Radiance", i == 7 ? 3.3f : 2.0f); material.SetFloat("_PulseWeight", 1f); }
                // Index 8 ignores its swatch and uses white as the base colour.
                if (i == 8) { material.color = Color.white; material.SetFloat("_Glossiness", .72f); material.SetFloat("_Relief", .025f); material.SetFloat("_RimGlow", .15f); material.SetColor("_RimColor", new Color(.39f, .90f, .79f)); material.SetColor("_EmissionColor", new Color(.70f, .95f, .85f)); material.SetFloat("_Radiance", 1.1f); material.SetFloat("_PulseWeight", .8f); }
                // Index 9 replaces the cell vector with a tiny .01 extent and a near-black colour,
                // again ignoring its swatch.
                if (i == 9) { material.SetVector("_Cell", new Vector4(.745f, .245f, .01f, .01f)); material.color = new Color(.004f, .005f, .007f); material.SetFloat("_Glossiness", .65f); material.SetFloat("_Relief", 0); }
                if (i == 10) { material.SetColor("_EmissionColor", new Color(.40f, 1f, .83f)); material.SetFloat("_Radiance", 1.25f); material.SetFloat("_RimGlow", .5f); material.SetFloat("_PulseWeight", .65f); }
                materials[i] = material;
                owned.Add(material);
            }
            return materials;
        }

        internal static Texture2D CloudPanorama()
        {
            return art.LoadAsset<Texture2D>("Assets/CloudPanoramaStorm.png");
        }

        internal static Material WindMaterial(List<UnityEngine.Object> owned)
        {
            var material = new Material(ArtShader("Assets/SeraphMote.shader"));
            owned.Add(material);
            return material;
        }
    }

    /// <summary>
    /// Content pack provider: the static-load step fills a private pack, the generate step copies
    /// it to the output, and finalize only reports completion.
    /// </summary>
    internal sealed class StageContent : IContentPackProvider
    {
        private readonly ContentPack pack = new ContentPack();
        public string identifier => "local.seraphicascent.authored-content";

        internal static void Register(ContentManager.AddContentPackProviderDelegate add)
        {
            add(new StageContent());
        }

        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.sceneDefs.Add(new[] { Plugin.Definition });
            pack.unlockableDefs.Add(new[] { Plugin.EnvironmentLog, Plugin.NewtLog });
            args.ReportProgress(1f);
            yield break;
        }

        public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies whatever LoadStaticContentAsync placed in pack, so that method has to have
            // run first.
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }

    /// <summary>
    /// Storm effects parented under this object. Initialize builds everything and must run before
    /// the first Update, which reads the flash light and canopy material it sets. Strikes run on
    /// unscaled time, ignoring the time scale.
    /// </summary>
    internal sealed class SeraphStormFront : MonoBehaviour
    {
        /// <summary>
        /// Fixed seed, so strike offsets, branches and intervals follow the same sequence on every
        /// instance.
        /// </summary>
        private readonly System.Random random = new System.Random(17062026);
        private UnityEngine.ParticleSystem rain;
        private readonly LineRenderer[] boltLines = new LineRenderer[6];
        private readonly Vector3[][] boltPoints = new Vector3[6][];
        private Light flashLight;
        private readonly MaterialPropertyBlock boltProperties = new MaterialPropertyBlock();
        private Material canopyMaterial;
        private static readonly Color cloudRest = new Color(.115f, .155f, .235f);
        /// <summary>
        /// flashStarted at -100 makes the first computed age large, so strength is 0 until a
        /// strike; lastStrength at -1 forces the first ShowFlash to apply.
        /// </summary>
        private float nextStrike, flashStarted = -100f, lastStrength = -1f;
        private int strikeNumber;
        private bool captureFlash;
        private static readonly int TintId = Shader.PropertyToID("_Tint");

        internal void Initialize(Material rainMaterial, Material lightningMaterial, Material hazeMaterial, Material cloud)
        {
            canopyMaterial = cloud;
            rain = Particles("Storm | silver diagonal rain", new Vector3(28, 218, 18), rainMaterial);
            var main = rain.main;
            main.duration = 7f; main.loop = true; main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4.6f, 5.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(.055f, .095f);
            main.startColor = new Color(.48f, .64f, .84f, .34f);
            main.maxParticles = 6500;
            var shape = rain.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(300f, 85f, 290f);
            var emit = rain.emission;
            emit.rateOverTime = 1550f;
            var velocity = rain.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = -14f; velocity.y = -35f; velocity.z = -4f;
            var noise = rain.noise;
            noise.enabled = true; noise.strength = new ParticleSystem.MinMaxCurve(.35f, 1.2f);
            noise.frequency = .075f; noise.scrollSpeed = .5f; noise.octaveCount = 1;
            var renderer = rain.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.2f;
            renderer.velocityScale = .045f;
            renderer.cameraVelocityScale = 0f;
            renderer.maxParticleSize = .04f;
            rain.useAutoRandomSeed = false;
            rain.randomSeed = 271828;
            rain.Play();
            // Fast-forwards five seconds so rain already fills the box on the first frame;
            // Simulate leaves the system paused, which is why Play is called again after it.
            rain.Simulate(5f, true, false, true);
            rain.Play();

            var clouds = Particles("Storm | wind-torn cloud fragments below the terraces", new Vector3(0, 102, 0), hazeMaterial);
            main = clouds.main;
            main.duration = 12f; main.loop = true; main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(8f, 11f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(14f, 29f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(.26f, .32f, .43f, .12f);
            main.maxParticles = 130;
            shape = clouds.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(270f, 9f, 250f);
            emit = clouds.emission;
            emit.rateOverTime = 11f;
            velocity = clouds.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = -8f; velocity.y = .25f; velocity.z = -2f;
            var color = clouds.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha rises from 0 to .75 by 22% of a fragment's life, eases to .5 at 72% and fades
            // to 0 at death, so fragments neither pop in nor out.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.75f, .22f), new GradientAlphaKey(.5f, .72f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            clouds.useAutoRandomSeed = false;
            clouds.randomSeed = 314159;
            clouds.Play();
            clouds.Simulate(10f, true, false, true);
            clouds.Play();

            for (int i = 0; i < boltLines.Length; i++)
            {
                var bolt = new GameObject(i == 0 ? "Storm | main lightning fracture" : "Storm | branching lightning " + i);
                bolt.transform.SetParent(transform, false);
                var line = bolt.AddComponent<LineRenderer>();
                boltLines[i] = line;
                // Bolt 0 is the main fracture with 32 points; branches have 12. MakeStrike
                // attaches branches to main points 8, 12, 16, 20 and 24, so the main count must
                // stay above the highest such index.
                boltPoints[i] = new Vector3[i == 0 ? 32 : 12];
                line.sharedMaterial = lightningMaterial;
                line.useWorldSpace = true;
                line.loop = false;
                line.positionCount = boltPoints[i].Length;
                line.widthMultiplier = i == 0 ? .48f : .18f;
                line.numCapVertices = 0;
                line.numCornerVertices = 0;
                line.textureMode = LineTextureMode.Stretch;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.enabled = false;
            }
            var lightObject = new GameObject("Storm | brief lightning illumination");
            lightObject.transform.SetParent(transform, false);
            flashLight = lightObject.AddComponent<Light>();
            flashLight.type = LightType.Directional;
            flashLight.transform.rotation = Quaternion.Euler(46f, 125f, 0f);
            flashLight.color = new Color(.59f, .72f, 1f);
            flashLight.intensity = 0f;
            flashLight.shadows = LightShadows.None;
            nextStrike = Time.unscaledTime + 6.3f;
        }

        private ParticleSystem Particles(string name, Vector3 position, Material material)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(transform, false);
            gameObject.transform.position = position;
            var result = gameObject.AddComponent<ParticleSystem>();
            result.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = result.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.playOnAwake = false;
            var pr = result.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = material;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.sortingFudge = 1f;
            return result;
        }

        private float Range(float lo, float hi) { return lo + (float)random.NextDouble() * (hi - lo); }

        private void MakeStrike(bool fixedCapture = false)
        {
            var targets = new[] { new Vector3(-122, 95, 48), new Vector3(119, 105, 60), new Vector3(-70, 90, 137), new Vector3(94, 105, -98), new Vector3(18, 82, 153) };
            // Normal strikes cycle through the five targets in order; a capture strike always uses
            // the first and leaves the counter untouched.
            int index = fixedCapture ? 0 : strikeNumber++ % targets.Length;
            var hit = targets[index];
            // The source is 220 units above the target, which keeps hit - source off the forward
            // axis, so the cross product below never collapses to zero.
            var source = hit + new Vector3(Range(-24, 24), 220, Range(-23, 23));
            var main = boltPoints[0];
            var lateral = Vector3.Cross(hit - source, Vector3.forward).normalized;
            for (int i = 0; i < main.Length; i++)
            {
                float t = i / (float)(main.Length - 1);
                // The sine weight is 0 at both ends and 1 at the middle, so the bolt starts at
                // source and ends at hit while its midpoint swings up to 7 units sideways and 4
                // forward.
                float jagged = Mathf.Sin(t * Mathf.PI);
                main[i] = Vector3.Lerp(source, hit, t) + lateral * Range(-7, 7) * jagged + Vector3.forward * Range(-4, 4) * jagged;
            }
            boltLines[0].SetPositions(main);
            for (int branch = 1; branch < boltLines.Length; branch++)
            {
                // Branch 1 starts at main point 8 and branch 5 at point 24; each ends 20 to 44
                // units below its start.
                int origin = 4 + branch * 4;
                var start = main[origin];
                var end = start + new Vector3(Range(-26f, 26f), Range(-44f, -20f), Range(-15f, 15f));
                var points = boltPoints[branch];
                for (int i = 0; i < points.Length; i++)
                {
                    float t = i / (float)(points.Length - 1);
                    points[i] = Vector3.Lerp(start, end, t) + new Vector3(Range(-3f, 3f), Range(-2f, 2f), Range(-2f, 2f)) * Mathf.Sin(t * Mathf.PI);
                }
                boltLines[branch].SetPositions(points);
            }
            flashLight.transform.rotation = Quaternion.LookRotation((new Vector3(0, 140, 10) - source).normalized);
            flashStarted = Time.unscaledTime;
        }

        /// <summary>
        /// Enabling fires one strike at the first target and holds the flash at .85, since Update
        /// stops while the flag is set. Disabling clears the flash, pushes the next strike 7
        /// seconds out and resets flashStarted so the decay curve reads 0.
        /// </summary>
        internal void SetCaptureFlash(bool enabled)
        {
            captureFlash = enabled;
            if (enabled) { MakeStrike(true); ShowFlash(.85f); }
            else { ShowFlash(0f); nextStrike = Time.unscaledTime + 7f; flashStarted = -100f; }
        }

        private void Update()
        {
            if (captureFlash) return;
            float now = Time.unscaledTime;
            if (now >= nextStrike)
            {
                MakeStrike();
                nextStrike = now + Range(9f, 18f);
            }
            float age = now - flashStarted;
            // Flash curve by age in seconds: 1 at 0 falling to about .92 at .09, a dim .12 until
            // .18, a second flash of .7 falling to .43 at .27, then a tail from about .17 to 0 at
            // .58.
            float strength = age < 0 ? 0 : age < .09f ? 1 - age * .9f : age < .18f ? .12f : age < .27f ? .7f - (age - .18f) * 3f : age < .58f ? (.58f - age) * .55f : 0;
            ShowFlash(strength);
        }

        private void ShowFlash(float strength)
        {
            // Skips work when strength has not changed, so an idle storm does not reset the light,
            // lines and canopy colour every frame.
            if (Mathf.Abs(lastStrength - strength) < 0.0001f) return;
            lastStrength = strength;
            flashLight.intensity = strength * 2.2f;
            for (int i = 0; i < boltLines.Length; i++)
            {
                boltLines[i].enabled = strength > .025f;
                if (strength > .025f)
                {
                    // Tint channels above 1 give an over-bright colour; branches get 65% of the
                    // main bolt's alpha.
                    boltProperties.SetColor(TintId, new Color(2.2f, 2.7f, 3.8f, strength * (i == 0 ? 1 : .65f)));
                    boltLines[i].SetPropertyBlock(boltProperties);
                }
            }
            // At full strength the mist colour rises by (.22, .26, .35) over the resting colour;
            // at 0 it returns to cloudRest exactly.
            canopyMaterial.SetColor("_MistColor", cloudRest + new Color(.22f, .26f, .35f, 0) * strength);
        }
    }

    /// <summary>
    /// Very late execution order, so its LateUpdate and FixedUpdate run after default-order scripts
    /// and its input values are the ones left in place.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class SeraphValidationInput : MonoBehaviour
    {
        /// <summary>
        /// Filled in by other code; the move is clamped to length 1, so (3, 0, 4) becomes (.6, 0,
        /// .8).
        /// </summary>
        internal Vector3 ScriptedMove;
        internal bool ScriptedJump;

        private void LateUpdate()
        {
            Clear();
        }

        private void FixedUpdate()
        {
            Clear();
        }

        /// <summary>
        /// Does nothing unless Plugin.Testing is set and the object has a body with an input bank.
        /// Otherwise it replaces movement, holds every skill, interact and sprint released, and
        /// sets jump from ScriptedJump.
        /// </summary>
        private void Clear()
        {
            if (!Plugin.Testing) return;
            var body = GetComponent<CharacterBody>();
            if (!body || !body.inputBank) return;
            var input = body.inputBank;
            input.moveVector = Vector3.ClampMagnitude(ScriptedMove, 1);
            input.skill1.PushState(false);
            input.skill2.PushState(false);
            input.skill3.PushState(false);
            input.skill4.PushState(false);
            input.jump.PushState(ScriptedJump);
            input.interact.PushState(false);
            input.sprint.PushState(false);
        }
    }
}
