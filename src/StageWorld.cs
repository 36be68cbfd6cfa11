/*
 * Builds a playable stage at runtime inside a given scene, from a JSON layout and a binary mesh
 * file in the plugin folder. Create adds this component to a new root object and calls Build.
 * Build loads the layout, then makes materials, meshes, collision, lighting and weather, builds
 * the ground and air route graphs, and wires up scene info, spawn points and directors. Meshes,
 * materials, render textures and post-process assets it creates go into the owned list, and the
 * global shadow, camera and antialiasing values it changes are recorded first, so OnDestroy can
 * restore and free them. The remaining internal methods serve test runs, writing screenshots,
 * lighting dumps and physical validation reports to the plugin folder.
 */
using BepInEx;
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SeraphicAscent {
public sealed class StageWorld : MonoBehaviour {
    /// <summary>
    /// Assets created here that are not child GameObjects and so would outlive this object: meshes,
    /// materials, the reflection cube map, the post-process profile and its settings, and the route
    /// graphs. OnDestroy destroys each entry that is still alive.
    /// </summary>
    readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// Set only at the end of Build, after the graphs, updraft and directors exist; LateUpdate
    /// returns early until then, so cameras are not changed while the stage is half built.
    /// </summary>
    internal bool Ready;
    /// <summary>
    /// Deserialized from layout.json by Build or BuildDiorama. Almost every other method reads
    /// positions, quads and capture views from it, so it must be loaded before anything else runs.
    /// </summary>
    internal Layout layout;
    /// <summary>
    /// Indexed by the material number stored with each mesh part in the geometry file. Without a
    /// graphics device it stays an array of nulls as long as the palette, which is why WindShortcut
    /// tests materials[5] before building any visuals.
    /// </summary>
    Material[] materials;
    /// <summary>
    /// True only once Atmosphere has saved the three shadow settings; OnDestroy restores them only
    /// then, so a run that never calls Atmosphere, such as one without a graphics device, leaves
    /// them untouched.
    /// </summary>
    bool qualityConfigured;
    float previousShadowDistance;
    int previousCascades;
    ShadowResolution previousShadowResolution;
    /// <summary>
    /// Each camera changed by LateUpdate, with its original far plane. A camera is added at most
    /// once, so its first recorded value is the one OnDestroy restores.
    /// </summary>
    readonly Dictionary<Camera,float> previousFarPlanes = new Dictionary<Camera,float>();
    readonly Dictionary<Camera,DepthTextureMode> previousDepthModes = new Dictionary<Camera,DepthTextureMode>();
    /// <summary>
    /// Original antialiasing mode of every post-process layer that PrepareAntialiasing has seen,
    /// whether or not it was changed.
    /// </summary>
    readonly Dictionary<UnityEngine.Rendering.PostProcessing.PostProcessLayer,UnityEngine.Rendering.PostProcessing.PostProcessLayer.Antialiasing> previousAntialiasing = new Dictionary<UnityEngine.Rendering.PostProcessing.PostProcessLayer,UnityEngine.Rendering.PostProcessing.PostProcessLayer.Antialiasing>();
    /// <summary>
    /// Holds a layer's original SMAA quality only when PrepareAntialiasing switched that layer from
    /// no antialiasing to SMAA; layers that already had a mode are left as they were and never
    /// appear here.
    /// </summary>
    readonly Dictionary<UnityEngine.Rendering.PostProcessing.PostProcessLayer,UnityEngine.Rendering.PostProcessing.SubpixelMorphologicalAntialiasing.Quality> previousSmaaQuality = new Dictionary<UnityEngine.Rendering.PostProcessing.PostProcessLayer,UnityEngine.Rendering.PostProcessing.SubpixelMorphologicalAntialiasing.Quality>();
    /// <summary>
    /// Instance IDs of cameras whose post-process layer has already been prepared, so the scan
    /// LateUpdate runs every frame refreshes each layer just once.
    /// </summary>
    readonly HashSet<int> preparedCameras = new HashSet<int>();
    /// <summary>
    /// The collider built from layout.floorQuads. ClearStandingPoint does not count it as an
    /// obstruction, and WriteValidation raycasts against it alone.
    /// </summary>
    MeshCollider authoredFloor;
    NodeGraph ground, air;
    /// <summary>
    /// Filled by the ground graph build; standing-point search and the landmark and teleporter
    /// checks in WriteValidation all scan these positions.
    /// </summary>
    internal List<Vector3> groundPositions;
    /// <summary>
    /// Both come back from the ground graph build; Build logs a warning whenever components is not
    /// exactly 1.
    /// </summary>
    internal int links, components;
    SeraphStormFront stormFront;
    SeraphRadiancePulse celestialRadiance;

    void Atmosphere(){
        // The previous shadow values are read before the first write, and the flag below marks
        // them as valid for OnDestroy.
        previousShadowDistance = QualitySettings.shadowDistance;
        previousCascades = QualitySettings.shadowCascades;
        previousShadowResolution = QualitySettings.shadowResolution;
        qualityConfigured = true;
        QualitySettings.shadowDistance = 300;
        QualitySettings.shadowCascades = 4;
        QualitySettings.shadowResolution = ShadowResolution.High;

        // RenderSettings only references the skybox material, so it is added to owned and freed by
        // OnDestroy.
        Material sky = new Material(StageArt.ArtShader("Assets/SeraphSky.shader"));
        sky.SetTexture("_Panorama",StageArt.CloudPanorama());
        owned.Add(sky);
        RenderSettings.skybox = sky;
        // Trilight ambient blends the three colours below. An explicit spherical-harmonics probe
        // is also assigned, built from a flat ambient term plus an upward directional term at 0.4
        // strength.
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(.50f,.53f,.65f);
        RenderSettings.ambientEquatorColor = new Color(.40f,.41f,.47f);
        RenderSettings.ambientGroundColor = new Color(.30f,.28f,.34f);
        RenderSettings.ambientIntensity = 1.0f;
        SphericalHarmonicsL2 ambient = new SphericalHarmonicsL2();
        ambient.AddAmbientLight(new Color(.40f,.41f,.48f));
        ambient.AddDirectionalLight(Vector3.up,new Color(.47f,.49f,.63f),.4f);
        RenderSettings.ambientProbe = ambient;
        // Linear fog rises from nothing at 135 m to the full fog colour at 500 m, so a surface
        // 317.5 m away is half fogged.
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogStartDistance = 135;
        RenderSettings.fogEndDistance = 500;
        RenderSettings.fogColor = new Color(.20f,.24f,.34f);

        // The warm key is the only light set as RenderSettings.sun and the only one here given
        // soft shadows with tuned bias; ForcePixel on all three directional lights keeps them from
        // being rendered as vertex lights.
        Light key = Child("Heaven breached | warm sculpting key").AddComponent<Light>();
        key.type = LightType.Directional;
        key.transform.rotation = Quaternion.Euler(42,-36,0);
        key.color = new Color(1.00f,.87f,.73f);
        key.intensity = 1.20f;
        key.renderMode = LightRenderMode.ForcePixel;
        key.shadows = LightShadows.Soft;
        key.shadowStrength = .7f;
        key.shadowBias = .08f;
        key.shadowNormalBias = .45f;
        RenderSettings.sun = key;

        Light aqua = Child("Storm | cool upper feather rim").AddComponent<Light>();
        aqua.type = LightType.Directional;
        aqua.transform.rotation = Quaternion.Euler(16,145,0);
        aqua.color = new Color(.62f,.73f,1.00f);
        aqua.intensity = .4f;
        aqua.renderMode = LightRenderMode.ForcePixel;

        Light choir = Child("Choir | soft frontal bounce").AddComponent<Light>();
        choir.type = LightType.Directional;
        choir.transform.rotation = Quaternion.Euler(22,12,0);
        choir.color = new Color(.86f,.87f,1.00f);
        choir.intensity = .32f;
        choir.renderMode = LightRenderMode.ForcePixel;
        choir.shadows = LightShadows.None;

        // One point light per district entry. Colour code 8 takes its own range and intensity with
        // a teal tint; any other code gets a fixed 26 m range, 1.8 intensity and a warm tint. A
        // light of range 40 is therefore 40 m with code 8 and 26 m with code 3.
        foreach(DistrictLight district in layout.districtLights){
            Light shrine = Child("Choir | local living light").AddComponent<Light>();
            shrine.type = LightType.Point;
            shrine.transform.position = V(district.p);
            shrine.range = district.colour == 8 ? district.range : 26;
            shrine.intensity = district.colour == 8 ? district.intensity : 1.8f;
            shrine.color = district.colour == 8 ? new Color(.20f,.85f,.80f) : new Color(1.0f,.8f,.59f);
            shrine.renderMode = LightRenderMode.ForcePixel;
        }

        // The volume object stays inactive while its profile is built and is activated at the end,
        // so the volume enables with the finished profile. It sits on the post-process layer,
        // which camera post layers filter volumes by.
        GameObject post = Child("Choir | selective luminous photographic response");
        post.SetActive(false);
        post.layer = LayerIndex.postProcess.intVal;
        UnityEngine.Rendering.PostProcessing.PostProcessVolume volume = post.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessVolume>();
        volume.isGlobal = true;
        // Global, and at priority 20 it takes precedence over global volumes of lower priority
        // where they blend.
        volume.priority = 20;
        UnityEngine.Rendering.PostProcessing.PostProcessProfile profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.PostProcessProfile>();
        owned.Add(profile);
        volume.sharedProfile = profile;
        var grading = profile.AddSettings<UnityEngine.Rendering.PostProcessing.ColorGrading>();
        // SetAllOverridesTo(true,true) marks every parameter as overridden except enabled, which
        // the second argument leaves out, so enabled is switched on by hand; parameters not set
        // below then override at their default values.
        grading.SetAllOverridesTo(true,true);
        grading.enabled.value = true;
        grading.tonemapper.value = UnityEngine.Rendering.PostProcessing.Tonemapper.ACES;
        grading.postExposure.value = .05f;
        grading.contrast.value = 6;
        grading.saturation.value = -3;
        // Each settings object is a separate ScriptableObject, so it is owned alongside the
        // profile.
        owned.Add(grading);
        var bloom = profile.AddSettings<UnityEngine.Rendering.PostProcessing.Bloom>();
        bloom.SetAllOverridesTo(true,true);
        bloom.enabled.value = true;
        bloom.intensity.value = .8f;
        bloom.threshold.value = 1.15f;
        bloom.softKnee.value = .65f;
        bloom.diffusion.value = 6.5f;
        bloom.clamp.value = 10;
        owned.Add(bloom);
        var occlusion = profile.AddSettings<UnityEngine.Rendering.PostProcessing.AmbientOcclusion>();
        occlusion.SetAllOverridesTo(true,true);
        occlusion.enabled.value = true;
        occlusion.mode.value = UnityEngine.Rendering.PostProcessing.AmbientOcclusionMode.ScalableAmbientObscurance;
        occlusion.intensity.value = .85f;
        occlusion.radius.value = .85f;
        occlusion.quality.value = UnityEngine.Rendering.PostProcessing.AmbientOcclusionQuality.Ultra;
        owned.Add(occlusion);
        post.SetActive(true);

        // Centred at y -120 with a height of 440, the cube spans y -340 to 100, matching the
        // _Bottom and _Top passed to its material.
        GameObject clouds = GameObject.CreatePrimitive(PrimitiveType.Cube);
        clouds.name = "Cloud ocean | bounded raymarched volume";
        clouds.transform.SetParent(transform,false);
        clouds.transform.position = new Vector3(0,-120,0);
        clouds.transform.localScale = new Vector3(5000,440,5000);
        // The primitive's collider is removed, so the cloud volume is purely visual and blocks
        // neither characters nor raycasts.
        UnityEngine.Object.Destroy(clouds.GetComponent<Collider>());
        Material radiance = new Material(StageArt.ArtShader("Assets/SeraphClouds.shader"));
        owned.Add(radiance);
        radiance.SetFloat("_Top",100);
        radiance.SetFloat("_Bottom",-340);
        radiance.SetFloat("_Density",.065f);
        radiance.SetColor("_MistColor",new Color(.16f,.20f,.29f));
        MeshRenderer cloudRenderer = clouds.GetComponent<MeshRenderer>();
        cloudRenderer.sharedMaterial = radiance;
        cloudRenderer.shadowCastingMode = ShadowCastingMode.Off;
        cloudRenderer.receiveShadows = false;

        // Starts in Realtime mode and covers a 360 by 330 by 360 box around (0,157,-5);
        // CaptureReflection later replaces realtime updates with a single custom cube map.
        ReflectionProbe probe = Child("Choir | single local environment reflection").AddComponent<ReflectionProbe>();
        probe.transform.position = new Vector3(0,157,-5);
        probe.size = new Vector3(360,330,360);
        probe.mode = ReflectionProbeMode.Realtime;
        probe.resolution = 128;
        probe.hdr = true;
        probe.intensity = .8f;
        probe.farClipPlane = 650;
        // Layer mask 1 is the default layer, and the world layer is added to it.
        probe.cullingMask = 1 | LayerIndex.world.mask;
        // Runs as a coroutine because the capture waits two frames before rendering.
        StartCoroutine(CaptureReflection(probe));

        // Weather and radiance are built last, after the main lights, post volume and cloud ocean.
        StormWeather();
        CelestialRadiance();
    }

    void CelestialRadiance(){
        Shader celestial = StageArt.ArtShader("Assets/SeraphRadiance.shader");
        // The cube centred at (0,219,30) and scaled (250,222,230) spans x -125 to 125, y 108 to
        // 330 and z -85 to 145, exactly the _VolumeMin and _VolumeMax passed to the shader.
        GameObject volume = GameObject.CreatePrimitive(PrimitiveType.Cube);
        volume.name = "Heaven breached | pearl-gold light in the storm";
        volume.transform.SetParent(transform,false);
        volume.transform.position = new Vector3(0,219,30);
        volume.transform.localScale = new Vector3(250,222,230);
        UnityEngine.Object.Destroy(volume.GetComponent<Collider>());
        Material material = new Material(celestial);
        material.name = "Heaven breached | bounded depth-stopped light";
        owned.Add(material);
        // One radiance shader serves both materials made here; _Mode 0 is used for this volume and
        // _Mode 1 for the fragment particles below.
        material.SetFloat("_Mode",0);
        material.SetFloat("_Cull",1);
        material.SetFloat("_RadiancePhase",-1);
        material.SetVector("_VolumeMin",new Vector4(-125,108,-85,0));
        material.SetVector("_VolumeMax",new Vector4(125,330,145,0));
        Vector3 source = new Vector3(0,278,72);
        material.SetVector("_Source",new Vector4(source.x,source.y,source.z,1));
        // Each entry holds a shaft end in xyz and a value in w that is passed to the shader
        // unchanged.
        Vector4[] ends = {
            new Vector4(-61,119,-26,8), new Vector4(44,146,-6,7), new Vector4(8,167,63,6),
            new Vector4(-17,132,5,7.5f), new Vector4(63,149,44,6), new Vector4(-41,151,63,6.5f)
        };
        // Each shaft starts near the source, fanned along x by (i-2.5)*1.8 and nudged along z by
        // sin(i*2.1)*3. Its axis is the unit direction to its end, with 1/length stored in w. For
        // i=0 the start is (-4.5,278,72) and the difference to (-61,119,-26) is (-56.5,-159,-98),
        // about 195.1 long, so w is about 0.00513.
        Vector4[] axes = new Vector4[ends.Length];
        for(int i=0;i<ends.Length;i++){
            Vector3 start = source + new Vector3((i-2.5f)*1.8f,0,Mathf.Sin(i*2.1f)*3);
            Vector3 axis = new Vector3(ends[i].x,ends[i].y,ends[i].z) - start;
            float length = axis.magnitude;
            axis /= length;
            axes[i] = new Vector4(axis.x,axis.y,axis.z,1/length);
        }
        material.SetVectorArray("_ShaftEnd",ends);
        material.SetVectorArray("_ShaftAxis",axes);
        material.SetColor("_Tint",new Color(1.0f,.83f,.54f,1));
        material.SetFloat("_Strength",.6f);
        MeshRenderer renderer = volume.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // A real point light with a 96 m range and no shadows; it is handed to SeraphRadiancePulse
        // with the material and the particles.
        GameObject lightObject = Child("Heaven breached | living pearl light");
        lightObject.transform.position = new Vector3(0,225,45);
        Light pulse = lightObject.AddComponent<Light>();
        pulse.type = LightType.Point;
        pulse.range = 96;
        pulse.color = new Color(1.0f,.82f,.62f);
        pulse.intensity = 2.15f;
        pulse.shadows = LightShadows.None;

        // Front and back faces are handled by _Cull, set to 0 here and to 1 on the volume
        // material.
        Material fragmentMaterial = new Material(celestial);
        fragmentMaterial.name = "Heaven breached | ascending feather-light";
        fragmentMaterial.SetFloat("_Mode",1);
        fragmentMaterial.SetFloat("_Cull",0);
        owned.Add(fragmentMaterial);
        GameObject fragmentObject = Child("Heaven breached | sparse ascending light fragments");
        fragmentObject.transform.position = new Vector3(0,147,18);
        ParticleSystem fragments = fragmentObject.AddComponent<ParticleSystem>();
        // A freshly added ParticleSystem may already be playing, and main-module values such as
        // duration cannot be set while it plays, so it is stopped and cleared first and
        // playOnAwake is turned off.
        fragments.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = fragments.main;
        main.duration = 14;
        main.loop = true;
        main.prewarm = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        // Lifetimes of 10 to 14 s at 10 per second give at most about 140 live fragments, below
        // the 160 cap.
        main.startLifetime = new ParticleSystem.MinMaxCurve(10,14);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0);
        main.startSize = new ParticleSystem.MinMaxCurve(.55f,1.35f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-.45f,.45f);
        main.startColor = new Color(1.0f,.86f,.58f,.32f);
        main.maxParticles = 160;
        ParticleSystem.EmissionModule emission = fragments.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(10);
        // A 190 by 65 by 165 box around (0,147,18), so fragments are born between y 114.5 and
        // 179.5 and then drift upward at 0.7 to 1.6 m/s.
        ParticleSystem.ShapeModule shape = fragments.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(190,65,165);
        ParticleSystem.VelocityOverLifetimeModule velocity = fragments.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(-.5f,.1f);
        velocity.y = new ParticleSystem.MinMaxCurve(.7f,1.6f);
        velocity.z = new ParticleSystem.MinMaxCurve(-.2f,.3f);
        ParticleSystem.ColorOverLifetimeModule life = fragments.colorOverLifetime;
        life.enabled = true;
        Gradient fade = new Gradient();
        // Alpha rises from 0 to full at 16% of a fragment's life, eases to 0.7 at 68% and returns
        // to 0, so fragments fade in and out rather than popping.
        fade.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.16f),new GradientAlphaKey(.7f,.68f),new GradientAlphaKey(0,1)});
        life.color = fade;
        ParticleSystemRenderer lightRenderer = fragments.GetComponent<ParticleSystemRenderer>();
        lightRenderer.sharedMaterial = fragmentMaterial;
        lightRenderer.shadowCastingMode = ShadowCastingMode.Off;
        lightRenderer.receiveShadows = false;
        // maxParticleSize is a fraction of the screen, so a fragment close to the camera never
        // covers more than 2% of the view.
        lightRenderer.maxParticleSize = .02f;
        // Automatic seeding is off and the seed is fixed, so the same fragment pattern appears on
        // every run.
        fragments.useAutoRandomSeed = false;
        fragments.randomSeed = 161803;
        // Play, then Simulate 12 s with restart off and fixed time steps, then Play again: the
        // system starts populated as if it had already run 12 seconds, and the second Play resumes
        // it because Simulate leaves it paused.
        fragments.Play();
        fragments.Simulate(12,true,false,true);
        fragments.Play();

        // The pulse component lives on the volume object; keeping a reference lets the capture
        // code pin its phase.
        celestialRadiance = volume.AddComponent<SeraphRadiancePulse>();
        celestialRadiance.Initialize(material,pulse,fragments);
        Plugin.Log.LogInfo("SERAPH RADIANCE ready: six depth-stopped soft shafts, pearl-gold corona, one slow-pulsing physical light and 160 ascending light fragments max");
    }

    /// <summary>
    /// Passes a fixed phase in seconds to the radiance pulse, or null to release it, as Capture
    /// does after its last frame. It does nothing before CelestialRadiance has run, which never
    /// happens without a graphics device.
    /// </summary>
    internal void SetRadianceCapturePhase(float? seconds){ if(celestialRadiance) celestialRadiance.SetCapturePhase(seconds); }

    /// <summary>
    /// In test runs, writes the current lighting state to lighting-&lt;phase&gt;.txt: ambient
    /// colours, the probe's three-by-nine harmonic coefficients, every light and camera, any
    /// behaviour whose type name contains RenderSettings, a set of global shader properties, and
    /// the materials of renderers named like Commando or Chest. Build calls it before and after
    /// building, so the two files can be compared.
    /// </summary>
    internal void LightingSnapshot(string phase){
        if(!Plugin.Testing) return;
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        text.AppendLine("phase="+phase+" rootScene="+gameObject.scene.name+" active="+SceneManager.GetActiveScene().name+" frame="+Time.frameCount);
        text.AppendLine("ambientMode="+RenderSettings.ambientMode+" intensity="+RenderSettings.ambientIntensity+" sky="+RenderSettings.ambientSkyColor+" equator="+RenderSettings.ambientEquatorColor+" ground="+RenderSettings.ambientGroundColor+" flat="+RenderSettings.ambientLight);
        var ambient = RenderSettings.ambientProbe;
        // The ambient probe is read as three colour channels of nine coefficients each.
        for(int channel=0;channel<3;channel++){
            text.Append("SH"+channel+":");
            for(int coefficient=0;coefficient<9;coefficient++) text.Append(" "+ambient[channel,coefficient]);
            text.AppendLine();
        }
        text.AppendLine("skybox="+RenderSettings.skybox+" sun="+RenderSettings.sun+" shadows="+QualitySettings.shadows+" pixelLights="+QualitySettings.pixelLightCount);
        foreach(Light light in FindObjectsOfType<Light>()) text.AppendLine("light="+light.name+" scene="+light.gameObject.scene.name+" enabled="+light.enabled+" active="+light.gameObject.activeInHierarchy+" type="+light.type+" color="+light.color+" intensity="+light.intensity+" mode="+light.renderMode+" mask="+light.cullingMask+" shadows="+light.shadows);
        foreach(Camera camera in Camera.allCameras) text.AppendLine("camera="+camera.name+" type="+camera.cameraType+" path="+camera.renderingPath+" actual="+camera.actualRenderingPath+" mask="+camera.cullingMask+" depth="+camera.depthTextureMode+" active="+camera.isActiveAndEnabled);
        foreach(MonoBehaviour behaviour in FindObjectsOfType<MonoBehaviour>()){
            // JsonUtility writes the behaviour's serialized fields, so the configured values of
            // each such controller appear in the dump.
            if(behaviour.GetType().Name.Contains("RenderSettings")) text.AppendLine("renderController="+behaviour.GetType()+" scene="+behaviour.gameObject.scene.name+" enabled="+behaviour.enabled+" data="+JsonUtility.ToJson(behaviour));
        }
        string[] textures = {"_GlobalWarpRamp","_GlobalEliteRamp","_LightRamp","_LightRamps","_RampTexture","_GlobalLightRamp","_DecalAtlas","_AmbientColor"};
        foreach(string texture in textures) text.AppendLine("global "+texture+" tex="+Shader.GetGlobalTexture(texture)+" vector="+Shader.GetGlobalVector(texture));
        // Instance IDs of materials already written, so a material shared by several matching
        // renderers appears once.
        HashSet<int> seenMaterials = new HashSet<int>();
        foreach(Renderer renderer in FindObjectsOfType<Renderer>()){
            // Renderers whose names contain neither word, ignoring case, are skipped.
            if(renderer.name.IndexOf("Commando",StringComparison.OrdinalIgnoreCase)<0 && renderer.name.IndexOf("Chest",StringComparison.OrdinalIgnoreCase)<0) continue;
            text.AppendLine("renderer="+renderer.name+" layer="+renderer.gameObject.layer+" enabled="+renderer.enabled+" probes="+renderer.lightProbeUsage);
            foreach(Material material in renderer.sharedMaterials){
                if(!material) continue;
                if(seenMaterials.Add(material.GetInstanceID())) text.AppendLine(" material="+material.name+" shader="+material.shader.name+" supported="+material.shader.isSupported+" passCount="+material.passCount);
            }
        }
        // One file per phase name; a later call with the same phase overwrites the earlier file.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"lighting-"+phase+".txt"),text.ToString());
        Plugin.Log.LogInfo("SERAPH LIGHTING "+phase+" active="+SceneManager.GetActiveScene().name+" ambient="+RenderSettings.ambientSkyColor+" SH0="+ambient[0,0]);
    }

    /// <summary>
    /// Test-only, and skipped without a graphics device. It first renders a stock chest near the
    /// spawn chamber through two temporary cameras, forward and deferred, writing one PNG per path;
    /// then, when a player is given, it renders through the game's own camera rig and logs the
    /// character model's state around each render.
    /// </summary>
    internal void CaptureLightingComparison(CharacterBody player){
        if(!Plugin.Testing || SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        GameObject holder = Child("Validation only | native chest material comparison");
        // Placed at (0,110,-76) and parented to holder, so destroying holder at the end also
        // removes the chest.
        GameObject chest = UnityEngine.Object.Instantiate(Assets.Load<GameObject>("RoR2/Base/Chest1/Chest1.prefab"),new Vector3(0,110,-76),Quaternion.Euler(0,180,0));
        chest.transform.SetParent(holder.transform,true);
        // Each pass renders into a 1200 by 800 target, reads it back, writes the PNG, then
        // releases the target and destroys the camera object.
        foreach(RenderingPath path in new[]{RenderingPath.Forward,RenderingPath.DeferredShading}){
            GameObject cameraObject = Child("Validation | native materials "+path);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.renderingPath = path;
            camera.allowHDR = true;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 1800;
            camera.fieldOfView = 60;
            camera.depthTextureMode = DepthTextureMode.Depth;
            cameraObject.transform.position = new Vector3(5,113,-84);
            cameraObject.transform.LookAt(new Vector3(1.5f,111,-75));
            RenderTexture target = new RenderTexture(1200,800,24,RenderTextureFormat.ARGB32);
            target.Create();
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels copies from RenderTexture.active, so the target is made active before the
            // copy and cleared after it.
            RenderTexture.active = target;
            Texture2D snapshot = new Texture2D(1200,800,TextureFormat.RGB24,false);
            snapshot.ReadPixels(new Rect(0,0,1200,800),0,0);
            snapshot.Apply();
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(Plugin.Folder,"native-materials-"+path+".png"),snapshot.EncodeToPNG());
            RenderTexture.active = null;
            camera.targetTexture = null;
            target.Release();
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(snapshot);
            UnityEngine.Object.Destroy(cameraObject);
        }
        if(player){
            // Measure the game's real rig rather than a custom camera: real model
            // objects, first-person visibility and vanilla render settings.
            foreach(SceneCamera sceneCamera in UnityEngine.Object.FindObjectsOfType<SceneCamera>()){
                // Scene cameras without a rig or a camera are skipped; the break at the end of the
                // body means only the first usable rig is measured.
                if(!sceneCamera.cameraRigController || !sceneCamera.camera) continue;
                Camera sourceCamera = sceneCamera.camera;
                CameraRigController rig = sceneCamera.cameraRigController;
                // The rig pose and the player's foot position are saved before anything moves, so
                // the finally block can put them back whatever happens in between.
                Vector3 oldPosition=rig.transform.position;
                Quaternion oldRotation=rig.transform.rotation;
                Vector3 oldPlayerFoot=player.footPosition;
                GameObject rigObject = new GameObject("Validation only | native-rig material witness");
                rigObject.transform.SetParent(rig.transform,false);
                Camera rigCamera = rigObject.AddComponent<Camera>();
                // Disabled, so it renders only on the explicit Render calls below; its culling
                // mask is copied from the game camera so both see the same layers.
                rigCamera.enabled = false;
                rigCamera.renderingPath = RenderingPath.DeferredShading;
                rigCamera.allowHDR = true;
                rigCamera.nearClipPlane = .1f;
                rigCamera.farClipPlane = 1800;
                rigCamera.fieldOfView = 60;
                rigCamera.cullingMask = sourceCamera.cullingMask;
                rigCamera.depthTextureMode = DepthTextureMode.Depth;
                rigCamera.clearFlags = CameraClearFlags.Skybox;
                rigObject.AddComponent<SceneCamera>();
                RenderTexture target=new RenderTexture(1500,950,24,RenderTextureFormat.ARGB32);
                target.Create();
                System.Text.StringBuilder evidence=new System.Text.StringBuilder();
                // Appends one block per phase: the body and camera positions, the model's
                // visibility and invisibility count, its three private fade fields read by
                // reflection, and, for each base renderer, its state, bounds, the viewport
                // position of its centre and its materials.
                Action<string> write=delegate(string phase){
                    ModelLocator locator=player.modelLocator;
                    CharacterModel model=locator && locator.modelTransform ? locator.modelTransform.GetComponent<CharacterModel>() : null;
                    evidence.AppendLine(phase+" body="+player.name+" foot="+player.footPosition+" core="+player.corePosition+" camera="+rigCamera.transform.position+" actualPath="+rigCamera.actualRenderingPath+" firstPersonTarget="+rig.firstPersonTarget);
                    evidence.AppendLine(" model="+(locator?locator.modelTransform:null)+" position="+(locator && locator.modelTransform?locator.modelTransform.position:Vector3.zero)+" visibility="+(model?model.visibility.ToString():"missing")+" invisibilityCount="+(model?model.invisibilityCount:-1));
                    if(model){
                        foreach(string fade in new[]{"fade","distanceFade","firstPersonFade"}) evidence.AppendLine(" "+fade+"="+typeof(CharacterModel).GetField(fade,System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).GetValue(model));
                        foreach(CharacterModel.RendererInfo info in model.baseRendererInfos){
                            Renderer renderer=info.renderer;
                            if(!renderer) continue;
                            Bounds bounds=renderer.bounds;
                            evidence.AppendLine(" renderer="+renderer.name+" enabled="+renderer.enabled+" active="+renderer.gameObject.activeInHierarchy+" visible="+renderer.isVisible+" layer="+renderer.gameObject.layer+" bounds="+bounds+" viewportCenter="+rigCamera.WorldToViewportPoint(bounds.center));
                            foreach(Material material in renderer.sharedMaterials) if(material) evidence.AppendLine("  material="+material.name+" shader="+material.shader.name);
                        }
                    }
                };
                // Everything that moves the player or the rig is inside the try, so the finally
                // block restores it even if a render or a file write throws.
                try{
                    write("before teleport");
                    // After the teleport the model locator is updated and transforms are synced,
                    // so the model and colliders are at the new position before the render in the
                    // same frame.
                    TeleportHelper.TeleportBody(player,new Vector3(3,111,-76));
                    if(player.modelLocator) player.modelLocator.LateUpdate();
                    Physics.SyncTransforms();
                    // The witness camera is zeroed onto the rig, so it views from (-6,113,-85)
                    // toward (1,111,-75), close to the chest placed earlier.
                    rig.transform.position=new Vector3(-6,113,-85);
                    rig.transform.LookAt(new Vector3(1,111,-75));
                    rigObject.transform.localPosition=Vector3.zero;
                    rigObject.transform.localRotation=Quaternion.identity;
                    rigCamera.targetTexture=target;
                    write("before warmup");
                    // Only the second render is read back; the evidence written around both
                    // renders shows whether model visibility changed between them.
                    rigCamera.Render();
                    write("after warmup");
                    rigCamera.Render();
                    write("after saved render");
                    RenderTexture.active=target;
                    Texture2D snapshot=new Texture2D(1500,950,TextureFormat.RGB24,false);
                    snapshot.ReadPixels(new Rect(0,0,1500,950),0,0);
                    snapshot.Apply();
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(Plugin.Folder,"native-character-and-chest.png"),snapshot.EncodeToPNG());
                    UnityEngine.Object.Destroy(snapshot);
                } finally {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"native-character-and-chest.txt"),evidence.ToString());
                    RenderTexture.active=null;
                    rigCamera.targetTexture=null;
                    rig.transform.position=oldPosition;
                    rig.transform.rotation=oldRotation;
                    TeleportHelper.TeleportBody(player,oldPlayerFoot);
                    if(player.modelLocator) player.modelLocator.LateUpdate();
                    Physics.SyncTransforms();
                    target.Release();
                    UnityEngine.Object.Destroy(target);
                    UnityEngine.Object.Destroy(rigObject);
                    // Puts the rig's original camera back into SceneCamera._camera once the
                    // witness object, which carried its own SceneCamera, has been destroyed.
                    SceneCamera._camera=sourceCamera;
                }
                break;
            }
        }
        UnityEngine.Object.Destroy(holder);
    }

    /// <summary>
    /// Scans every ground node for the one nearest the target within 8 m (64 is a squared distance)
    /// whose human-sized capsule touches nothing but the authored floor or the player's own parts.
    /// A node 5 m away (25) replaces a farther best; a node 9 m away (81) is never considered.
    /// Throws when no node qualifies.
    /// </summary>
    internal Vector3 ClearStandingPoint(Vector3 target,CharacterBody player){
        Vector3 result = target;
        float bestDistance = 64;
        bool found = false;
        HullDef hull = HullDef.Find(HullClassification.Human);
        Vector3 updraft=V(layout.windStart);
        foreach(Vector3 candidate in groundPositions){
            float distance=(candidate-target).sqrMagnitude;
            if(distance>=bestDistance) continue;
            // A node is skipped as the updraft pad when it lies within 3 m vertically and within 5
            // m horizontally (squared 25) of windStart; a difference of (4,1,2) gives 16+4=20, so
            // that node is skipped.
            Vector3 difference=candidate-updraft;
            // The updraft pad is reserved; any other clear terrace nearby may be used.
            if(Mathf.Abs(difference.y)<3 && new Vector2(difference.x,difference.z).sqrMagnitude<25) continue;
            bool clear=true;
            // The capsule is a human hull lifted 0.1 m above the node, and trigger colliders are
            // ignored.
            foreach(Collider hit in Physics.OverlapCapsule(candidate+Vector3.up*(hull.radius+.1f),candidate+Vector3.up*(hull.height-hull.radius+.1f),hull.radius,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))
                if(hit!=authoredFloor && (!player || !hit.transform.IsChildOf(player.transform))) { clear=false; break; }
            // The chosen point is 0.13 m below its node; bestDistance shrinks so that only closer
            // nodes can replace it.
            if(clear){ result=candidate-Vector3.up*.13f; bestDistance=distance; found=true; }
        }
        // An empty groundPositions list, or a search that finds no clear node, ends in this
        // exception rather than falling back to the target.
        if(!found) throw new Exception("No clear survivor standing point near "+target);
        return result;
    }

    /// <summary>
    /// Casts 4 m down from 0.3 m above the feet and names the nearest collider that is not part of
    /// the player, with its distance, or returns "none".
    /// </summary>
    internal string StandingSurface(CharacterBody player){
        RaycastHit[] hits=Physics.RaycastAll(player.footPosition+Vector3.up*.3f,Vector3.down,4,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted by distance before the first
        // non-player hit is taken.
        Array.Sort(hits,delegate(RaycastHit a,RaycastHit b){return a.distance.CompareTo(b.distance);});
        foreach(RaycastHit hit in hits)
            if(!hit.collider.transform.IsChildOf(player.transform)) return hit.collider.name+" distance="+hit.distance;
        return "none";
    }

    internal void CaptureMaterialDiagnostics(){
        // This report isolates unsupported, null or magenta/error materials and those in the spawn chamber.
        if(!Plugin.Testing) return;
        System.Text.StringBuilder report=new System.Text.StringBuilder();
        foreach(Renderer renderer in FindObjectsOfType<Renderer>()){
            foreach(Material material in renderer.sharedMaterials){
                if(!material) continue;
                // A material is flagged when its shader is missing, unsupported, or has
                // InternalError in its name.
                bool risky=!material.shader || !material.shader.isSupported || material.shader.name.Contains("InternalError");
                // A material is also listed when its renderer's bounds centre lies within 40 m of
                // (0,110,-76); the report has one line per renderer and material pair, so a shared
                // material can appear several times.
                bool nearSpawn=(renderer.bounds.center-new Vector3(0,110,-76)).sqrMagnitude<40*40;
                if(!risky && !nearSpawn) continue;
                report.AppendLine("object="+renderer.name+" parent="+(renderer.transform.parent?renderer.transform.parent.name:"")+" bounds="+renderer.bounds+" material="+material.name+" shader="+(material.shader?material.shader.name:"NULL")+" unsupported="+risky+" color="+(material.HasProperty("_Color")?material.color.ToString():"none"));
            }
        }
        System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"capture-material-diagnostics.txt"),report.ToString());
    }

    /// <summary>
    /// Reads the first three floats of a layout array as a vector; any further values, such as a
    /// tree radius or lean, are ignored, and an array shorter than three throws.
    /// </summary>
    static Vector3 V(float[] p){ return new Vector3(p[0],p[1],p[2]); }

    // Horizontal coordinates are expanded about the origin and heights about the
    // base altitude, so spacing between tiers grows without moving the base level.
    internal Vector3 DesignPoint(Vector3 p){
        // With horizontal expansion 2, vertical expansion 1.5 and a base altitude of 100,
        // (10,120,5) becomes (20,130,10), because 100+(120-100)*1.5 = 130.
        return new Vector3(p.x*layout.horizontalExpansion,
            layout.baseAltitude+(p.y-layout.baseAltitude)*layout.verticalExpansion,
            p.z*layout.horizontalExpansion);
    }

    /// <summary>
    /// The root is moved into the given scene before building, so everything parented beneath it
    /// belongs to that scene and not to whichever scene is active; Build then runs to completion
    /// within this call.
    /// </summary>
    public static void Create(Scene scene){
        GameObject root = new GameObject("Seraphic Ascent | district");
        SceneManager.MoveGameObjectToScene(root,scene);
        StageWorld world = root.AddComponent<StageWorld>();
        world.Build();
    }

    /// <summary>
    /// With worldPositionStays false the child starts at its parent's pose with an identity local
    /// transform; the world positions set on children afterwards are independent of that.
    /// </summary>
    GameObject Child(string name){ GameObject g = new GameObject(name); g.transform.SetParent(transform,false); return g; }

    void Build(){
        LightingSnapshot("before-build");
        // The layout is read first, because every step after it depends on it.
        layout = Newtonsoft.Json.JsonConvert.DeserializeObject<Layout>(System.IO.File.ReadAllText(System.IO.Path.Combine(Plugin.Folder,"layout.json")));
        // Without a graphics device the materials stay null, but the array still matches the
        // palette's length, so Geometry's lookups by material index stay in range.
        if(SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null) Materials();
        else materials=new Material[layout.palette.Length];
        // Geometry comes before Collision and Atmosphere; Collision sets authoredFloor, which the
        // later standing-point search and validation rely on.
        Geometry();
        Collision();
        if(SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null) {
            Atmosphere();
        }
        // Pushes pending transform changes of all the new colliders into the physics scene before
        // the route graphs are built.
        Physics.SyncTransforms();
        ground = Navigation.BuildGround(layout,out groundPositions,out links,out components);
        // Both graphs are owned, so OnDestroy frees them with the stage.
        owned.Add(ground);
        air = Navigation.BuildAir();
        owned.Add(air);
        if(components!=1) Plugin.Log.LogWarning("Ground route graph has "+components+" connected components; inspect validation report.");
        // The updraft and the gameplay systems are set up before Ready, so LateUpdate starts
        // changing cameras only once the stage is complete.
        WindShortcut();
        Systems();
        Ready=true;
        Plugin.Log.LogInfo("Built Seraphic Ascent: "+groundPositions.Count+" ground nodes, "+links+" links, "+components+" components.");
        LightingSnapshot("after-build");
    }

    // A scaled-down copy of the district without skyline masses, lights,
    // collision or directors.
    internal void BuildDiorama(){
        layout = Newtonsoft.Json.JsonConvert.DeserializeObject<Layout>(System.IO.File.ReadAllText(System.IO.Path.Combine(Plugin.Folder,"layout.json")));
        // Unlike Build, this makes the materials without checking for a graphics device.
        Materials();
        Geometry(true);
        // Scale and position are local, so they apply relative to whatever parent this object has.
        transform.localScale = Vector3.one*.024f;
        transform.localPosition = new Vector3(0,-3.3f,-.9f);
        // Destroy is deferred to the end of the frame, so these lights still exist until then.
        foreach(Light light in GetComponentsInChildren<Light>()) Destroy(light);
    }

    /// <summary>
    /// StageArt receives owned so the materials it creates are freed with the stage.
    /// </summary>
    void Materials(){ materials=StageArt.CreateMaterials(layout.palette,owned); }

    void Geometry(bool diorama=false){
        using(var r=new System.IO.BinaryReader(System.IO.File.OpenRead(System.IO.Path.Combine(Plugin.Folder,"seraph.meshbin")))){
            // The file starts with the four ASCII bytes WRT1 and a part count. Each part then
            // holds its material index, name length, vertex count, UTF-8 name, index count, eight
            // floats per vertex (position, normal, uv) and its indices as 32-bit ints.
            if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(4))!="WRT1") throw new Exception("Invalid city geometry");
            int count=r.ReadInt32();
            for(int part=0;part<count;part++){
                int material=r.ReadInt32(), nameLength=r.ReadInt32(), vertexCount=r.ReadInt32();
                string name=System.Text.Encoding.UTF8.GetString(r.ReadBytes(nameLength));
                int indexCount=r.ReadInt32();
                Vector3[] vertices=new Vector3[vertexCount], normals=new Vector3[vertexCount];
                Vector2[] uv=new Vector2[vertexCount];
                for(int i=0;i<vertexCount;i++){
                    vertices[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                    normals[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                    uv[i]=new Vector2(r.ReadSingle(),r.ReadSingle());
                }
                int[] triangles=new int[indexCount];
                for(int i=0;i<indexCount;i++) triangles[i]=r.ReadInt32();
                // Skipped skyline parts are read in full first, so the reader stays aligned on the
                // next part.
                if(diorama && name.StartsWith("Skyline |")) continue;
                Mesh mesh=new Mesh();
                mesh.name=name;
                // 16-bit indices cannot address more than 65535 vertices, so 32-bit indices are
                // chosen before the triangles are assigned.
                if(vertexCount>65535) mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices=vertices;
                mesh.normals=normals;
                mesh.uv=uv;
                mesh.triangles=triangles;
                // Tangents are computed from the normals and uvs assigned above, so those must be
                // set first.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                owned.Add(mesh);
                GameObject go=Child(name);
                go.AddComponent<MeshFilter>().sharedMesh=mesh;
                MeshRenderer renderer=go.AddComponent<MeshRenderer>();
                // The material index comes straight from the file and must be within the palette
                // length.
                renderer.sharedMaterial=materials[material];
                // External skyline masses are context and cast no shadows.
                renderer.shadowCastingMode=name.StartsWith("Skyline |") ? ShadowCastingMode.Off : ShadowCastingMode.On;
                // Named structural parts are collidable; decorative quills remain visual.
                if(!diorama && (name.StartsWith("The Unblinking") || (name.StartsWith("Seraph |") && !name.Contains("quills")) || name.StartsWith("Court details | curled") || name.StartsWith("Cloister |") || name.StartsWith("Western ascent |"))){
                    // Collidable parts share the world layer with the floor meshes and structural
                    // boxes built in Collision.
                    go.layer=LayerIndex.world.intVal;
                    go.AddComponent<MeshCollider>().sharedMesh=mesh;
                }
            }
        }
    }

    /// <summary>
    /// Each quad holds twelve floats, four corners in order, and is split into two triangles
    /// sharing the first and third corners. For quad 2 the vertices are 8 to 11 and the triangles
    /// (8,9,10) and (8,10,11). A null or empty array builds nothing.
    /// </summary>
    void FloorCollision(Point[] quads,string name){
        if(quads==null || quads.Length==0) return;
        Vector3[] vertices=new Vector3[quads.Length*4];
        int[] triangles=new int[quads.Length*6];
        for(int i=0;i<quads.Length;i++){
            float[] p=quads[i].p;
            int v=i*4, t=i*6;
            for(int c=0;c<4;c++) vertices[v+c]=new Vector3(p[c*3],p[c*3+1],p[c*3+2]);
            triangles[t]=v; triangles[t+1]=v+1; triangles[t+2]=v+2;
            triangles[t+3]=v; triangles[t+4]=v+2; triangles[t+5]=v+3;
        }
        Mesh mesh=new Mesh();
        mesh.name=name;
        // 32-bit indices are always used, since a layer of more than 16384 quads exceeds 65535
        // vertices.
        mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices=vertices;
        mesh.triangles=triangles;
        mesh.RecalculateBounds();
        owned.Add(mesh);
        // One unified world surface prevents floating-point seams at every tile.
        GameObject go=Child(name);
        go.layer=LayerIndex.world.intVal;
        MeshCollider primary=go.AddComponent<MeshCollider>();
        primary.sharedMesh=mesh;
        // This is a reference comparison: only the array object held in layout.floorQuads becomes
        // authoredFloor, and a later call for the same array replaces it.
        if(quads==layout.floorQuads) authoredFloor=primary;
    }

    void Collision(){
        FloorCollision(layout.floorQuads,"Solid | connected feather terraces");
        FloorCollision(layout.ceilingQuads,"Solid | constructed gallery roofs");
        FloorCollision(layout.bridgeFloorQuads,"Solid | auxiliary deck surfaces");
        FloorCollision(layout.isletFloorQuads,"Solid | detached tree islands, excluded from directors");
        FloorCollision(layout.steppingFloorQuads,"Solid | optional jumpable rocks, excluded from directors");
        foreach(var solid in layout.colliders){
            GameObject piece=Child("Solid | structural collision");
            piece.layer=LayerIndex.world.intVal;
            piece.transform.position=V(solid.p);
            Quaternion orientation=Quaternion.Euler(solid.pitch,solid.yaw,0);
            // Pitch and yaw form the base rotation; an optional four-value tilt gives an axis in
            // its first three values and an angle in its fourth, applied on top in world space.
            // Box size comes from s.
            if(solid.tilt!=null && solid.tilt.Length==4) orientation=Quaternion.AngleAxis(solid.tilt[3],V(solid.tilt))*orientation;
            piece.transform.rotation=orientation;
            piece.AddComponent<BoxCollider>().size=V(solid.s);
        }
        foreach(Point tree in layout.trees){
            GameObject trunk=Child("Load-bearing tree collision");
            trunk.layer=LayerIndex.world.intVal;
            // Tree values are base position in p[0..2], trunk radius in p[3], and, when eight or
            // more values exist, a lean axis in p[4..6] with its angle in p[7].
            Quaternion lean=tree.p.Length>=8?Quaternion.AngleAxis(tree.p[7],new Vector3(tree.p[4],tree.p[5],tree.p[6])):Quaternion.identity;
            trunk.transform.position=V(tree.p)+lean*Vector3.up*7;
            trunk.transform.rotation=lean;
            CapsuleCollider solid=trunk.AddComponent<CapsuleCollider>();
            // The capsule is centred 7 m along the leaned up direction and is 100 m tall, so it
            // reaches 43 m below the base and 57 m above it, with 85% of the trunk radius.
            solid.radius=tree.p[3]*.85f;
            solid.height=100;
        }
        // A trigger on the hull-only layer centred at y 30 and 100 m high spans y -20 to 80 over
        // an 850 by 850 area; entering it counts as leaving the map.
        GameObject recovery=Child("Choir fall recovery");
        recovery.layer=LayerIndex.collideWithCharacterHullOnly.intVal;
        recovery.transform.position=new Vector3(0,30,10);
        BoxCollider volume=recovery.AddComponent<BoxCollider>();
        volume.size=new Vector3(850,100,850);
        volume.isTrigger=true;
        MapZone zone=recovery.AddComponent<MapZone>();
        zone.triggerType=MapZone.TriggerType.TriggerEnter;
        zone.zoneType=MapZone.ZoneType.OutOfBounds;
        // This volume works the other way: it spans x -346.5 to 346.5, y 5 to 335 and z -297 to
        // 330, and exiting it counts as out of bounds.
        GameObject outerBounds=Child("Choir outer bounds");
        outerBounds.layer=LayerIndex.collideWithCharacterHullOnly.intVal;
        outerBounds.transform.position=new Vector3(0,170,16.5f);
        BoxCollider outerVolume=outerBounds.AddComponent<BoxCollider>();
        outerVolume.size=new Vector3(693,330,627);
        outerVolume.isTrigger=true;
        MapZone outerZone=outerBounds.AddComponent<MapZone>();
        outerZone.triggerType=MapZone.TriggerType.TriggerExit;
        outerZone.zoneType=MapZone.ZoneType.OutOfBounds;
    }

    void WindShortcut(){
        // With no windStart there is no updraft, and windEnd is never read.
        if(layout.windStart==null) return;
        Vector3 start=V(layout.windStart), end=V(layout.windEnd);
        GameObject obj=Child("Choir updraft | optional express route");
        obj.layer=LayerIndex.world.intVal;
        obj.transform.position=start;
        BoxCollider trigger=obj.AddComponent<BoxCollider>();
        trigger.isTrigger=true;
        trigger.center=Vector3.up*.4f;
        trigger.size=new Vector3(3f,.9f,3f);
        JumpVolume volume=obj.AddComponent<JumpVolume>();
        volume.acceptTeam=TeamIndex.Player;
        volume.time=5.1f;
        // Solves start + v·t + g·t²/2 = end for v, so a launched body lands on windEnd after 5.1
        // s. With Unity's default gravity (0,-9.81,0) and a 51 m climb straight up: 51/5.1 = 10,
        // plus 9.81·2.55 ≈ 25.02, so v ≈ (0,35.02,0).
        volume.jumpVelocity=(end-start)/volume.time-Physics.gravity*(volume.time*.5f);
        volume.AllowAirControl=false;
        volume.disableFallDamage=true;
        volume.jumpSoundString="Play_env_geyser_launch";
        // The volume is given an empty event, with no listeners added here.
        volume.onJump=new UnityEngine.Events.UnityEvent<CharacterBody>();
        // The ring and rising-air column are built only when palette material 5 exists, which is
        // never the case without a graphics device.
        if(materials[5]){
            LineRenderer ring=obj.AddComponent<LineRenderer>();
            ring.sharedMaterial=materials[5];
            ring.useWorldSpace=false;
            ring.loop=true;
            ring.positionCount=32;
            ring.widthMultiplier=.09f;
            // 32 points at angles i·π/16 make one full turn of radius 1.5 m, 0.12 m above the pad
            // in local space.
            for(int i=0;i<32;i++){ float angle=i*Mathf.PI/16; ring.SetPosition(i,new Vector3(Mathf.Cos(angle)*1.5f,.12f,Mathf.Sin(angle)*1.5f)); }
            GameObject column=Child("Choir updraft | visible rising air");
            column.transform.position=start;
            ParticleSystem particles=column.AddComponent<ParticleSystem>();
            var m=particles.main;
            m.startLifetime=2.6f;
            m.startSpeed=3.0f;
            m.startSize=new ParticleSystem.MinMaxCurve(.24f,.6f);
            m.startColor=new Color(.75f,.96f,.83f,.65f);
            m.maxParticles=45;
            var em=particles.emission;
            em.rateOverTime=new ParticleSystem.MinMaxCurve(12);
            var sh=particles.shape;
            sh.shapeType=ParticleSystemShapeType.Cone;
            sh.radius=1.2f;
            sh.angle=4;
            // A cone emits along its local +z, and rotating -90° about x points that direction
            // straight up.
            column.transform.rotation=Quaternion.Euler(-90,0,0);
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial=StageArt.WindMaterial(owned);
        }
    }

    IEnumerator CaptureReflection(ReflectionProbe probe){
        yield return null;
        yield return null;
        // Two frames pass first so the scene has rendered; if the probe was destroyed meanwhile,
        // nothing is captured.
        if(!probe) yield break;
        // A disposable camera renders the sky and the world layer once into a
        // cube map, so reflections never show a survivor or enemy.
        GameObject captureObject=Child("Validation-independent | one-time environment capture");
        Camera capture=captureObject.AddComponent<Camera>();
        capture.enabled=false;
        capture.depthTextureMode=DepthTextureMode.Depth;
        captureObject.transform.position=probe.transform.position;
        capture.clearFlags=CameraClearFlags.Skybox;
        capture.nearClipPlane=.3f;
        capture.farClipPlane=650;
        capture.allowHDR=true;
        capture.renderingPath=RenderingPath.Forward;
        capture.cullingMask=1|LayerIndex.world.mask;
        RenderTexture cube=new RenderTexture(128,128,16,RenderTextureFormat.ARGBHalf);
        cube.name="Choir | captured reflection";
        cube.dimension=UnityEngine.Rendering.TextureDimension.Cube;
        cube.useMipMap=true;
        cube.autoGenerateMips=true;
        cube.Create();
        owned.Add(cube);
        // Face mask 63 selects all six cube faces. On success the probe stops rendering in
        // realtime and uses this owned cube map; on failure it stays in Realtime mode.
        bool done=capture.RenderToCubemap(cube,63);
        if(done){ probe.mode=ReflectionProbeMode.Custom; probe.customBakedTexture=cube; }
        // The capture camera is destroyed whether or not the render succeeded.
        Destroy(captureObject);
        Plugin.Log.LogInfo("SERAPH ART reflection ready="+done);
    }

    void Systems(){
        // In test runs without gameplay, no scene info, spawn points or directors are made.
        if(Plugin.Testing && !Plugin.GameplayTest) return;
        GameObject si=Child("StageInfo");
        // The object stays inactive while its fields are set, and Unity runs Awake and OnEnable
        // only on activation, so SceneInfo and ClassicStageInfo start with the graphs and pools
        // already in place.
        si.SetActive(false);
        SceneInfo info=si.AddComponent<SceneInfo>();
        Assets.Set(info,"groundNodesAsset",ground);
        Assets.Set(info,"airNodesAsset",air);
        ClassicStageInfo classic=si.AddComponent<ClassicStageInfo>();
        // Monster and interactable pools are loaded from stock assets; the credit values below are
        // set for this stage.
        classic.SetMonsterDCCSP(Assets.Load<DccsPool>("RoR2/Base/foggyswamp/dpFoggySwampMonsters.asset"));
        classic.SetInteractableDCCSP(Assets.Load<DccsPool>("RoR2/Base/foggyswamp/dpFoggySwampInteractables.asset"));
        classic.sceneDirectorInteractibleCredits=230;
        classic.sceneDirectorMonsterCredits=20;
        classic.bonusInteractibleCreditObjects=new ClassicStageInfo.BonusInteractibleCreditObject[0];
        si.SetActive(true);

        if(Plugin.Testing && !Plugin.GameplayTest) return;
        if(!GlobalEventManager.instance) Child("Global gameplay events").AddComponent<GlobalEventManager>();
        // Eight arrival points in a four by two grid 2.2 m apart from the layout spawn; i=5 sits
        // at spawn+(2.2,0,2.2).
        for(int i=0;i<8;i++){
            GameObject spawn=Child("Arrival "+i);
            spawn.transform.position=V(layout.spawn)+new Vector3((i%4)*2.2f,0,(i/4)*2.2f);
            spawn.transform.rotation=Quaternion.Euler(0,35,0);
            spawn.AddComponent<SpawnPoint>();
        }
        Child("Spawn director core").AddComponent<DirectorCore>();

        var directorObject=Child("Directors");
        // The directors stay inactive until EnableDirectors finds a running stage with a scene
        // definition.
        directorObject.SetActive(false);
        SceneDirector director=directorObject.AddComponent<SceneDirector>();
        director.usePlacedSpawnPoints=true;
        director.teleporterSpawnCard=Assets.Load<SpawnCard>("RoR2/Base/Teleporters/iscTeleporter.asset");
        director.lumerianEgg=new DirectorCard{spawnCard=Assets.Load<InteractableSpawnCard>("RoR2/CU8/LemurianEgg/iscLemurianEgg.asset"),selectionWeight=1};
        director.expRewardCoefficient=.2f;
        director.eliteBias=1;
        director.spawnDistanceMultiplier=1;
        // The two combat directors share a credit multiplier but differ in wave and reroll
        // intervals: the slow one waits 22 to 30 s between rerolls and skips spawns that are too
        // cheap, the fast one 2 to 4 s.
        CombatDirector slow=directorObject.AddComponent<CombatDirector>();
        slow.customName="Choir slow waves";
        slow.creditMultiplier=.75f;
        slow.moneyWaveIntervals=new[]{new RangeFloat{min=4,max=6}};
        slow.minSeriesSpawnInterval=.5f;
        slow.maxSeriesSpawnInterval=2;
        slow.minRerollSpawnInterval=22;
        slow.maxRerollSpawnInterval=30;
        slow.skipSpawnIfTooCheap=true;
        CombatDirector fast=directorObject.AddComponent<CombatDirector>();
        fast.customName="Choir fast waves";
        fast.creditMultiplier=.75f;
        fast.moneyWaveIntervals=new[]{new RangeFloat{min=2,max=4}};
        fast.minSeriesSpawnInterval=.1f;
        fast.maxSeriesSpawnInterval=1;
        fast.minRerollSpawnInterval=2;
        fast.maxRerollSpawnInterval=4;
        StartCoroutine(EnableDirectors(directorObject));
    }

    IEnumerator EnableDirectors(GameObject go){
        while(!Stage.instance || !Stage.instance.sceneDef) yield return null;
        // After Stage.instance and its sceneDef exist, one more frame passes before the directors
        // are activated.
        yield return null;
        go.SetActive(true);
        // Only the server creates the statue, sets its unlockable and spawns it on the network.
        if(NetworkServer.active){
            GameObject shrine=UnityEngine.Object.Instantiate(Assets.Load<GameObject>("RoR2/Base/NewtStatue/NewtStatue.prefab"),V(layout.shrine),Quaternion.Euler(0,125,0));
            UnlockableGranter granter=shrine.GetComponent<UnlockableGranter>();
            granter.unlockableDef=Plugin.NewtLog;
            granter.unlockableString=Plugin.NewtLog.cachedName;
            NetworkServer.Spawn(shrine);
        }
    }

    /// <summary>
    /// The first call for a layer records its mode; only a layer with no antialiasing is switched
    /// to high-quality SMAA, with its old SMAA quality saved. Later calls for the same layer change
    /// nothing, so the true original is kept.
    /// </summary>
    void PrepareAntialiasing(UnityEngine.Rendering.PostProcessing.PostProcessLayer layer){
        if(!previousAntialiasing.ContainsKey(layer)){
            previousAntialiasing.Add(layer,layer.antialiasingMode);
            if(layer.antialiasingMode==UnityEngine.Rendering.PostProcessing.PostProcessLayer.Antialiasing.None){
                previousSmaaQuality.Add(layer,layer.subpixelMorphologicalAntialiasing.quality);
                layer.antialiasingMode=UnityEngine.Rendering.PostProcessing.PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
                layer.subpixelMorphologicalAntialiasing.quality=UnityEngine.Rendering.PostProcessing.SubpixelMorphologicalAntialiasing.Quality.High;
            }
        }
    }

    void LateUpdate(){
        if(!Ready) return;
        foreach(Camera camera in Camera.allCameras){
            // Only cameras that render the world layer get their far plane raised to at least 1800
            // m and a depth texture added: a 1000 m far plane becomes 1800, while 2500 stays 2500.
            // Each camera is changed once, so later changes made to it elsewhere are not
            // overwritten.
            if((camera.cullingMask & LayerIndex.world.mask)!=0){
                if(!previousFarPlanes.ContainsKey(camera)){
                    previousFarPlanes.Add(camera,camera.farClipPlane);
                    camera.farClipPlane=Mathf.Max(1800,camera.farClipPlane);
                }
                if(!previousDepthModes.ContainsKey(camera)){
                    previousDepthModes.Add(camera,camera.depthTextureMode);
                    camera.depthTextureMode |= DepthTextureMode.Depth;
                }
            }
            // Post-layer setup does not depend on the world mask. Cameras without a layer are
            // checked again every frame, so a layer added later is still picked up.
            if(preparedCameras.Contains(camera.GetInstanceID())) continue;
            UnityEngine.Rendering.PostProcessing.PostProcessLayer layer=camera.GetComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>();
            if(layer){
                PrepareAntialiasing(layer);
                // The volume lists are refreshed so the layer notices the stage's global volume.
                layer.OnGlobalVolumesDirty();
                layer.OnVolumeSettingsChanged();
                preparedCameras.Add(camera.GetInstanceID());
            }
        }
    }

    internal void WriteValidation(){
        var rows=new List<object>();
        bool success=true;
        foreach(Point p in layout.nodes){
            Vector3 v=V(p.p);
            // For a node at y 100, the ray below starts at 100.6 and runs 1.6 m down to 99.0, and
            // passes only if it meets the terrace between 99.77 and 99.87.
            RaycastHit hit;
            // Each node must sit 18 cm above the authored terrace collider.
            bool floor=authoredFloor.Raycast(new Ray(v+Vector3.up*.6f,Vector3.down),out hit,1.6f) && Mathf.Abs(hit.point.y-(v.y-.18f))<.05f;
            success&=floor;
            rows.Add(new {p.p,floor});
        }
        foreach(Landmark l in layout.landmarks){
            float best=float.PositiveInfinity;
            foreach(Vector3 p in groundPositions) best=Mathf.Min(best,Vector3.Distance(p,V(l.p)));
            // A landmark passes when some ground node lies within 7 m; with no ground nodes, best
            // stays infinite and the check fails.
            bool reachable=best<7;
            success&=reachable;
            rows.Add(new{l.name,best,reachable});
        }
        foreach(Point p in layout.teleporters){
            int nearby=0;
            Vector3 center=V(p.p);
            // A teleporter passes when at least one ground node lies within 4.5 m, which is what
            // the groundNodesWithin45 field counts.
            foreach(Vector3 g in groundPositions) if(Vector3.Distance(g,center)<4.5f) nearby++;
            success&=nearby>0;
            rows.Add(new{p.p,groundNodesWithin45=nearby});
        }
        // success is the AND of every node, landmark and teleporter check above.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"physical-validation.json"),Newtonsoft.Json.JsonConvert.SerializeObject(new{success,groundNodes=groundPositions.Count,rows},Newtonsoft.Json.Formatting.Indented));
        Plugin.Log.LogInfo("SERAPH TEST physical surfaces and destinations="+success);
        // The image captures need a graphics device; the text summary below is written either way.
        if(SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null){
            Capture();
            CaptureScale(null);
        }
        System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"runtime-validation.txt"),"Scene loaded in Unity\nGround nodes: "+groundPositions.Count+"\nLinks: "+links+"\nConnected components: "+components+"\nRenderers: "+GetComponentsInChildren<Renderer>().Length+"\nColliders: "+GetComponentsInChildren<Collider>().Length+"\n");
    }

    /// <summary>
    /// Renders every layout capture view, then two extra frames from the first view, to PNG files,
    /// with the storm flash held off and the radiance pinned so the frames are comparable.
    /// </summary>
    internal void Capture(){
        CaptureMaterialDiagnostics();
        // The storm flash is held off and the radiance fixed to one phase while
        // the views are captured.
        SetStormCaptureFlash(false);
        SetRadianceCapturePhase(4);
        GameObject camObject=Child("Validation camera");
        Camera cam=camObject.AddComponent<Camera>();
        cam.depthTextureMode=DepthTextureMode.Depth;
        cam.fieldOfView=65;
        cam.nearClipPlane=.15f;
        cam.farClipPlane=1800;
        cam.allowHDR=true;
        cam.renderingPath=RenderingPath.DeferredShading;
        cam.clearFlags=CameraClearFlags.Skybox;
        // A post-process layer is added only when PostProcessResources are loaded; otherwise the
        // frames are rendered without post-processing.
        UnityEngine.Rendering.PostProcessing.PostProcessResources[] resources=Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.PostProcessResources>();
        if(resources.Length>0){
            // Post uses the stage's global volume, and the test camera gets the
            // same antialiasing as the player cameras.
            UnityEngine.Rendering.PostProcessing.PostProcessLayer layer=camObject.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>();
            layer.volumeLayer=LayerIndex.postProcess.mask;
            layer.volumeTrigger=camObject.transform;
            layer.Init(resources[0]);
            layer.OnGlobalVolumesDirty();
            layer.OnVolumeSettingsChanged();
        }
        RenderTexture rt=new RenderTexture(1500,950,24,RenderTextureFormat.ARGB32);
        rt.Create();
        cam.targetTexture=rt;
        // Views and targets are paired by index, so captureTargets needs at least as many entries
        // as captureViews.
        for(int i=0;i<layout.captureViews.Length;i++){
            camObject.transform.position=V(layout.captureViews[i]);
            camObject.transform.LookAt(V(layout.captureTargets[i]));
            // The layer is refreshed before each render so the volume settings are current for
            // that view.
            UnityEngine.Rendering.PostProcessing.PostProcessLayer layer=cam.GetComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>();
            if(layer){
                PrepareAntialiasing(layer);
                layer.OnGlobalVolumesDirty();
                layer.OnVolumeSettingsChanged();
            }
            cam.Render();
            RenderTexture.active=rt;
            Texture2D shot=new Texture2D(1500,950,TextureFormat.RGB24,false);
            shot.ReadPixels(new Rect(0,0,1500,950),0,0);shot.Apply();
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(Plugin.Folder,"unity-view-"+i+".png"),shot.EncodeToPNG());
            UnityEngine.Object.Destroy(shot);
        }
        // The camera returns to view 0, so the trough and flash frames can be compared with
        // unity-view-0.png.
        camObject.transform.position=V(layout.captureViews[0]);
        camObject.transform.LookAt(V(layout.captureTargets[0]));
        // Record the radiance trough, then a lightning flash.
        SetRadianceCapturePhase(12);
        cam.Render();
        RenderTexture.active=rt;
        Texture2D radianceFrame=new Texture2D(1500,950,TextureFormat.RGB24,false);
        radianceFrame.ReadPixels(new Rect(0,0,1500,950),0,0);
        radianceFrame.Apply();
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(Plugin.Folder,"radiance-trough.png"),radianceFrame.EncodeToPNG());
        UnityEngine.Object.Destroy(radianceFrame);
        // The phase goes back to 4 before the flash frame, so lightning is the only change from
        // the first view's image.
        SetRadianceCapturePhase(4);
        SetStormCaptureFlash(true);
        cam.Render();
        RenderTexture.active=rt;
        Texture2D flashFrame=new Texture2D(1500,950,TextureFormat.RGB24,false);
        flashFrame.ReadPixels(new Rect(0,0,1500,950),0,0);
        flashFrame.Apply();
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(Plugin.Folder,"storm-lightning.png"),flashFrame.EncodeToPNG());
        UnityEngine.Object.Destroy(flashFrame);
        SetStormCaptureFlash(false);
        // Flash and phase are released before the texture and camera are freed.
        SetRadianceCapturePhase(null);
        RenderTexture.active=null;
        cam.targetTexture=null;
        rt.Release();
        UnityEngine.Object.Destroy(rt);UnityEngine.Object.Destroy(camObject);
    }

    /// <summary>
    /// Renders one frame near a survivor's feet, or near the layout's scale reference with a hull
    /// capsule standing in for a survivor, to survivor-scale.png; nothing happens without a
    /// graphics device.
    /// </summary>
    internal void CaptureScale(CharacterBody player){
        if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        GameObject camObject=Child("Validation camera | actual survivor scale");
        Camera cam=camObject.AddComponent<Camera>();
        cam.depthTextureMode=DepthTextureMode.Depth;
        cam.fieldOfView=60;
        cam.nearClipPlane=.1f;
        cam.farClipPlane=3500;
        cam.allowHDR=true;
        cam.renderingPath=RenderingPath.DeferredShading;
        cam.clearFlags=CameraClearFlags.Skybox;
        UnityEngine.Rendering.PostProcessing.PostProcessResources[] resources=Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.PostProcessResources>();
        if(resources.Length>0){
            UnityEngine.Rendering.PostProcessing.PostProcessLayer layer=camObject.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>();
            layer.volumeLayer=LayerIndex.postProcess.mask;
            layer.volumeTrigger=camObject.transform;
            layer.Init(resources[0]);
            layer.OnGlobalVolumesDirty();
            layer.OnVolumeSettingsChanged();
        }
        // Use the survivor's feet when one is given; otherwise stand a capsule
        // of the native human hull at the layout's scale reference.
        Vector3 reference=player?player.footPosition:V(layout.scaleReference);
        HullDef hull=HullDef.Find(HullClassification.Human);
        GameObject human=null;
        if(!player){
            // A capsule primitive is 2 m tall and 1 m wide, so scaling y by half the hull height
            // and x and z by the hull diameter matches the hull; it is centred half a hull height
            // above the reference and uses palette material 13.
            human=GameObject.CreatePrimitive(PrimitiveType.Capsule);
            human.name="Validation only | native human hull";
            human.transform.position=reference+Vector3.up*(hull.height*.5f);
            human.transform.localScale=new Vector3(hull.radius*2,hull.height*.5f,hull.radius*2);
            human.GetComponent<Renderer>().sharedMaterial=materials[13];
            human.GetComponent<Collider>().enabled=false;
        }
        Plugin.Log.LogInfo("SERAPH TEST native human reference height="+hull.height+" radius="+hull.radius);
        // With a player beyond z 30 the camera sits at (6,4,9) from the feet, otherwise at
        // (-5,3.2,-8); either way it looks at a point 4 m above the reference.
        camObject.transform.position=reference+((player && reference.z>30)?new Vector3(6,4,9):new Vector3(-5,3.2f,-8));
        camObject.transform.LookAt(reference+Vector3.up*4);
        RenderTexture rt=new RenderTexture(1500,950,24,RenderTextureFormat.ARGB32);
        rt.Create();
        cam.targetTexture=rt;
        cam.Render();
        RenderTexture.active=rt;
        Texture2D shot=new Texture2D(1500,950,TextureFormat.RGB24,false);
        shot.ReadPixels(new Rect(0,0,1500,950),0,0);shot.Apply();
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(Plugin.Folder,"survivor-scale.png"),shot.EncodeToPNG());
        RenderTexture.active=null;
        cam.targetTexture=null;
        rt.Release();UnityEngine.Object.Destroy(rt);UnityEngine.Object.Destroy(shot);
        UnityEngine.Object.Destroy(camObject);
        if(human) UnityEngine.Object.Destroy(human);
    }

    /// <summary>
    /// Settings are restored before assets are freed. SMAA quality is restored before the mode, and
    /// each camera or layer is checked first because it may already be destroyed when the stage
    /// goes away.
    /// </summary>
    void OnDestroy(){
        foreach(var pair in previousFarPlanes) if(pair.Key) pair.Key.farClipPlane=pair.Value;
        foreach(var entry in previousSmaaQuality) if(entry.Key) entry.Key.subpixelMorphologicalAntialiasing.quality=entry.Value;
        foreach(var entry in previousAntialiasing) if(entry.Key) entry.Key.antialiasingMode=entry.Value;
        foreach(var mode in previousDepthModes) if(mode.Key) mode.Key.depthTextureMode=mode.Value;
        // Shadow settings are written back only when Atmosphere saved them.
        if(qualityConfigured){ QualitySettings.shadowDistance=previousShadowDistance; QualitySettings.shadowCascades=previousCascades; QualitySettings.shadowResolution=previousShadowResolution; }
        // Owned assets are destroyed last; entries already destroyed are skipped by the Unity null
        // check.
        foreach(UnityEngine.Object asset in owned) if(asset) UnityEngine.Object.Destroy(asset);
    }

    // No cloud or weather asset is loaded: rain, lightning and wisps each get a
    // material of the weather shader, and a bounded cloud canopy forms the sky.
    void StormWeather(){
        // All three weather materials use one shader, distinguished by _Mode values 0, 1 and 2.
        GameObject storm=Child("Realm in distress | original wind, rain and lightning");
        stormFront=storm.AddComponent<SeraphStormFront>();
        Material rain=new Material(StageArt.ArtShader("Assets/SeraphWeather.shader"));
        rain.name="Storm | wind-driven rain";rain.SetFloat("_Mode",0);owned.Add(rain);
        Material lightning=new Material(StageArt.ArtShader("Assets/SeraphWeather.shader"));
        lightning.name="Storm | fractured celestial lightning";lightning.SetFloat("_Mode",1);owned.Add(lightning);
        Material wisps=new Material(StageArt.ArtShader("Assets/SeraphWeather.shader"));
        wisps.name="Storm | torn low cloud wisps";wisps.SetFloat("_Mode",2);owned.Add(wisps);
        // The canopy cube is centred at y 295 and 150 m high, spanning y 220 to 370; its material
        // fades in from _Bottom at 240 to _Top at 370.
        GameObject canopy=GameObject.CreatePrimitive(PrimitiveType.Cube);
        canopy.name="Storm | low moving cloud canopy";
        canopy.transform.SetParent(storm.transform,false);
        canopy.transform.position=new Vector3(0,295,0);
        canopy.transform.localScale=new Vector3(4200,150,4200);
        UnityEngine.Object.Destroy(canopy.GetComponent<Collider>());
        Material mist=new Material(StageArt.ArtShader("Assets/SeraphClouds.shader"));
        owned.Add(mist);
        // Density here is far lower than the cloud ocean's 0.065.
        mist.SetFloat("_Top",370);mist.SetFloat("_Bottom",240);mist.SetFloat("_Upper",1);mist.SetFloat("_Density",.0018f);
        mist.SetColor("_MistColor",new Color(.115f,.155f,.235f));
        MeshRenderer surface=canopy.GetComponent<MeshRenderer>();
        surface.sharedMaterial=mist;
        surface.shadowCastingMode=ShadowCastingMode.Off;surface.receiveShadows=false;
        // The storm component receives every material it drives, including the canopy mist.
        stormFront.Initialize(rain,lightning,wisps,mist);
        Plugin.Log.LogInfo("SERAPH STORM ready: original rain 6500 max, 130 cloud wisps max, six pooled lightning channels; canopy begins at 240m");
    }

    /// <summary>
    /// Holds the lightning flash on or off for captures; it does nothing before StormWeather has
    /// run, which never happens without a graphics device.
    /// </summary>
    internal void SetStormCaptureFlash(bool enabled){ if(stormFront) stormFront.SetCaptureFlash(enabled); }
}

}
