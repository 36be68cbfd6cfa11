/*
 * Registers an extra stage built from a scene asset bundle: Awake clones an existing SceneDef,
 * points it at the bundled scene, adds language tokens and, if the config allows it, adds the
 * stage to every stage-1 exit pool once the game finishes loading. Each time the scene named
 * "seraphicascent" loads, it is passed to StageWorld.Create. The flag -seraph-test turns on a
 * self-running validation harness. On its own it loads the scene in isolation and writes geometry
 * validation. With -seraph-gameplay as well, it hosts a run, travels to the stage, tests standing
 * points, the updraft, teleporter charging, native wisp behaviour and the stage exit, logs "SERAPH
 * TEST" lines and PNG captures, then quits the application.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.WwiseUtils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace SeraphicAscent
{
    /// <summary>
    /// Both R2API submodules are hard dependencies because Awake calls StageRegistration and
    /// LanguageAPI directly; without them the plugin would fail to load rather than run partly.
    /// </summary>
    [BepInPlugin("local.seraphicascent", "Seraphic Ascent", "1.6.0")]
    [BepInDependency("com.bepis.r2api.stages", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that static helpers such as WispCheck and the console command can log without
        /// a plugin instance; it is assigned first in Awake, before anything else can log.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Directory that contains the plugin assembly. The scene bundle, preview.png and
        /// layout.json are read from here, and validation captures are written back into it.
        /// </summary>
        internal static string Folder;
        /// <summary>
        /// The one cloned SceneDef that Awake fills in. Progression patching, the seraph_go command
        /// and both test paths all refer to this object, so they must run after Awake.
        /// </summary>
        internal static SceneDef Definition;
        /// <summary>
        /// Unlockables are created in Awake. Their unlock strings are lambdas, so the text is
        /// produced when requested rather than stored.
        /// </summary>
        internal static UnlockableDef EnvironmentLog;
        internal static UnlockableDef NewtLog;
        AssetBundle bundle;
        /// <summary>
        /// True only when the exact argument "-seraph-test" is on the command line. It gates every
        /// harness step in Awake, Update and OnGameLoaded.
        /// </summary>
        internal static bool Testing;
        /// <summary>
        /// Chooses TestGameplay over TestLoad in OnGameLoaded. It has no effect unless Testing is
        /// also set.
        /// </summary>
        internal static bool GameplayTest;
        /// <summary>
        /// Set by whichever test coroutine starts first. TestFallback reads it to decide whether to
        /// quit, and OnGameLoaded reads it so that a second onLoad cannot start another run of the
        /// harness.
        /// </summary>
        bool testStarted;
        /// <summary>
        /// Cached config value, so OnGameLoaded can decide later whether to patch the stage-1 exit
        /// pools without reading the config again.
        /// </summary>
        bool naturalSelection;
        /// <summary>
        /// Realtime threshold for the next heartbeat. It starts at zero, so the first Update under
        /// test logs at once; after that it is pushed 15 seconds ahead each time.
        /// </summary>
        float nextDiagnostic;

        void Awake()
        {
            Log = Logger;
            Folder = Path.GetDirectoryName(Info.Location);
            // Matches whole arguments only, so a variant such as "-seraph-test=1" does not enable
            // the harness.
            Testing = Array.IndexOf(Environment.GetCommandLineArgs(), "-seraph-test") >= 0;
            GameplayTest = Array.IndexOf(Environment.GetCommandLineArgs(), "-seraph-gameplay") >= 0;
            // runInBackground keeps a headless or unfocused test ticking. The cached end-of-frame
            // wait is also cleared here, and Update clears it again every frame while testing.
            if (Testing) { Application.runInBackground = true; RoR2Application.CachedCoroutineWaitForEndOfFrame = null; }
            bundle = AssetBundle.LoadFromFile(Path.Combine(Folder, "seraphicascent.scene"));
            // Throwing ends Awake before any content provider, config binding or scene hook is
            // registered, so a missing bundle leaves the plugin inert rather than half registered.
            if (!bundle) throw new Exception("Seraphic Ascent scene bundle failed to load.");
            Logger.LogInfo("Scene bundle loaded: " + string.Join(", ", bundle.GetAllScenePaths()));

            // The new definition starts as a copy of an existing stage's SceneDef, so every field
            // not overwritten below keeps the source stage's value. Instantiate makes a separate
            // object, so the source asset itself is not changed.
            var source = Assets.Load<SceneDef>("RoR2/Base/foggyswamp/foggyswamp.asset");
            Definition = Instantiate(source);
            // cachedName and baseSceneNameOverride match the scene name that OnSceneLoaded and
            // TestLoad use, so the game loads the bundled scene and the construction hook
            // recognises it.
            Definition.cachedName = "seraphicascent";
            Definition.baseSceneNameOverride = "seraphicascent";
            // Cleared so that the definition does not resolve the cloned stage's addressable
            // scene; the scene comes from the bundle loaded above.
            Definition.sceneAddress = null;
            Definition.nameToken = "SERAPH_TITLE";
            Definition.subtitleToken = "SERAPH_SUBTITLE";
            Definition.loreToken = "SERAPH_LORE";
            // Stage order 2 pairs with IntegrateProgression, which adds this definition only to
            // the exit pools of scenes whose stageOrder is 1.
            Definition.stageOrder = 2;
            Definition.sceneType = SceneType.Stage;
            // A null required expansion lets the stage appear without an expansion being enabled.
            Definition.requiredExpansion = null;
            Definition.isOfflineScene = false;
            Definition.suppressPlayerEntry = false;
            Definition.suppressNpcEntry = false;
            Definition.blockOrbitalSkills = false;
            Definition.environmentColor = new Color(.83f, .68f, .63f);
            Definition.portalSelectionMessageString = "SERAPH_SEER";
            Definition.shouldIncludeInLogbook = true;
            Definition.hasSafeStart = true;
            // A 2x2 texture is only a starting size: LoadImage replaces its size and contents with
            // those of the PNG. File.ReadAllBytes throws if preview.png is missing, which ends
            // Awake after the bundle has already loaded.
            var preview = new Texture2D(2, 2);
            ImageConversion.LoadImage(preview, File.ReadAllBytes(Path.Combine(Folder, "preview.png")));
            Definition.previewTexture = preview;
            // The addressable references inherited from the clone are set to null so that the
            // directly assigned preview texture, seer material and runtime diorama are used
            // instead of the source stage's assets.
            Definition.previewTextureReference = null;
            Definition.portalMaterial = StageRegistration.MakeBazaarSeerMaterial(preview);
            Definition.portalMaterialReference = null;
            Definition.dioramaPrefabAddress = null;
            // The logbook diorama is built at runtime by MakeDiorama instead of being loaded from
            // an address.
            Definition.dioramaPrefab = MakeDiorama();

            EnvironmentLog = ScriptableObject.CreateInstance<UnlockableDef>();
            EnvironmentLog.cachedName = "Logs.Stages.seraphicascent";
            EnvironmentLog.nameToken = "SERAPH_TITLE";
            EnvironmentLog.getHowToUnlockString = () => "Find the Environment Log in Seraphic Ascent.";
            EnvironmentLog.getUnlockedString = () => "Recovered from the unblinking choir.";
            NewtLog = ScriptableObject.CreateInstance<UnlockableDef>();
            NewtLog.cachedName = "NewtStatue.seraphicascent.0";
            // The newt statue unlockable is hidden, so it gets no name or unlock strings, unlike
            // the environment log above.
            NewtLog.hidden = true;
            LanguageAPI.Add("SERAPH_TITLE", "Seraphic Ascent");
            LanguageAPI.Add("SERAPH_SUBTITLE", "The Unblinking Choir");
            LanguageAPI.Add("SERAPH_SEER", "You dream of an eye that never closes.");
            // Registers the text for the tokens assigned to Definition and EnvironmentLog above.
            // Any token without an entry here would appear as its raw key.
            LanguageAPI.Add("SERAPH_LORE", "We mistook the white shapes for cliffs. Then a feather moved. The sky was looking back.");

            // Subscribes before the game gathers content pack providers, so that
            // StageContent.Register is called during that collection.
            ContentManager.collectContentPackProviders += StageContent.Register;
            // Defaults to true. When it is false, the stage is neither registered for normal
            // progression nor added to exit pools, and can still be reached with seraph_go.
            naturalSelection = Config.Bind("Stage", "NaturalStageSelection", true,
                "Appear as an alternate second stage, including later loops.").Value;
            // Weight 1 is the same weight used for the exit-pool entries that IntegrateProgression
            // adds later.
            if (naturalSelection) StageRegistration.RegisterSceneDefToNormalProgression(Definition, 1f);
            // Both this hook and the onLoad hook below are removed in OnDestroy.
            SceneManager.sceneLoaded += OnSceneLoaded;
            RoR2Application.onLoad += OnGameLoaded;
            // Starts a realtime watchdog at once, so a test launch that never reaches OnGameLoaded
            // still quits after 150 seconds instead of hanging.
            if (Testing) StartCoroutine(TestFallback());
            Logger.LogInfo("Seraphic Ascent registered as an alternate second stage.");
        }

        /// <summary>
        /// Builds an inactive root that survives scene loads and carries a DioramaView plus
        /// ModelPanelParameters. The logbook camera orbits the "Focus" child, 0.2 units above the
        /// root, starting from the "Camera" child at (-5, 4, -6). Zoom is limited to between 3 and
        /// 12 units, and an empty logbook trigger event is created so the field is not left unset.
        /// </summary>
        GameObject MakeDiorama()
        {
            var root = new GameObject("Seraphic Ascent logbook diorama");
            // Deactivated before components are added, so the template itself never runs as a live
            // object; it only serves as the prefab stored in Definition.dioramaPrefab.
            root.SetActive(false);
            DontDestroyOnLoad(root);
            root.AddComponent<DioramaView>();
            var focus = new GameObject("Focus");
            focus.transform.SetParent(root.transform, false);
            focus.transform.localPosition = new Vector3(0f, .2f, 0f);
            var camera = new GameObject("Camera");
            camera.transform.SetParent(root.transform, false);
            camera.transform.localPosition = new Vector3(-5f, 4f, -6f);
            var view = root.AddComponent<ModelPanelParameters>();
            view.focusPointTransform = focus.transform;
            view.cameraPositionTransform = camera.transform;
            view.minDistance = 3f;
            view.maxDistance = 12f;
            view.triggerOnLogbook = new UnityEngine.Events.UnityEvent();
            return root;
        }

        /// <summary>
        /// Per-frame work that happens only in test mode. It keeps the end-of-frame wait cleared,
        /// unpauses gameplay tests, keeps the soundbank loader from waiting on an uninitialised
        /// sound engine, and writes a heartbeat every 15 realtime seconds.
        /// </summary>
        void Update()
        {
            if (Testing)
            {
                RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
                // During a gameplay test, a time scale of exactly 0 inside a run is set back to 1.
                // Other time scales, such as the 4x used while charging, are left alone.
                if (GameplayTest && Run.instance && Time.timeScale == 0f) Time.timeScale = 1f;
                // While the sound engine is not initialised, the private static pendingLoads
                // counter of SoundbankLoader is forced to 0 through reflection, every frame. If
                // the field cannot be found, GetField returns null and SetValue throws.
                if (!AkSoundEngine.IsInitialized()) typeof(SoundbankLoader).GetField("pendingLoads",
                    BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
                if (Time.realtimeSinceStartup > nextDiagnostic)
                {
                    // Realtime is used so the heartbeat keeps its interval when the time scale is
                    // 0 or 4.
                    nextDiagnostic = Time.realtimeSinceStartup + 15f;
                    Log.LogInfo("SERAPH TEST heartbeat time=" + Time.realtimeSinceStartup +
                        " scene=" + SceneManager.GetActiveScene().name + " catalog=" + RoR2Application.loadFinished +
                        " loaded=" + RoR2Application.loadFinished);
                }
            }
        }

        /// <summary>
        /// Runs once the game's load completes. It logs whether the boss body and master names are
        /// missing from the catalogs, starts pool integration if enabled, and starts the chosen
        /// test coroutine unless one has already begun.
        /// </summary>
        void OnGameLoaded()
        {
            if (Testing) Log.LogInfo("SERAPH WISP TEST custom boss unregistered=" +
                (BodyCatalog.FindBodyIndex("SeraphOphanimBody") == BodyIndex.None && MasterCatalog.FindMasterIndex("SeraphOphanimMaster") == MasterCatalog.MasterIndex.none));
            if (naturalSelection) StartCoroutine(IntegrateProgression());
            if (Testing && !testStarted) StartCoroutine(GameplayTest ? TestGameplay() : TestLoad());
        }

        /// <summary>
        /// Waits two frames after onLoad and then walks all stage SceneDefs. It appends Definition
        /// once to each distinct exit pool owned by a stage-1 scene, and finally lets the stage
        /// appear in the bazaar seer selection.
        /// </summary>
        IEnumerator IntegrateProgression()
        {
            yield return null;
            yield return null;
            var updatedGroups = new HashSet<SceneCollection>();
            int groupsChanged = 0;
            // Example: with two stage-1 scenes sharing one pool and a third scene with its own
            // pool, two pools are patched and groupsChanged ends at 2, provided Definition was
            // absent from both.
            foreach (var destinationScene in SceneCatalog.allStageSceneDefs)
            {
                // Scenes that are not stage 1 or have no destinations group are skipped.
                // HashSet.Add returns false for a group already handled, so a pool shared by
                // several stage-1 scenes is patched only once.
                if (destinationScene.stageOrder != 1 || !destinationScene.destinationsGroup ||
                    !updatedGroups.Add(destinationScene.destinationsGroup)) continue;
                // Works on a copy of the entries so the duplicate check and the append do not
                // touch the live array until the single write below.
                var entries = new List<SceneCollection.SceneEntry>(destinationScene.destinationsGroup.sceneEntries);
                bool alreadyPresent = false;
                // A pool that already lists Definition, for example from
                // RegisterSceneDefToNormalProgression, is left unchanged, so the stage never gains
                // a second entry and extra weight.
                foreach (var existing in entries) if (existing.sceneDef == Definition) alreadyPresent = true;
                if (!alreadyPresent)
                {
                    // Weight 1: in a pool holding two entries of weight 1, the added entry carries
                    // one third of the total weight.
                    entries.Add(new SceneCollection.SceneEntry { sceneDef = Definition, weight = 1f });
                    // The extended array replaces the pool's private _sceneEntries field through
                    // Assets.Set; the public sceneEntries used above is only read.
                    Assets.Set(destinationScene.destinationsGroup, "_sceneEntries", entries.ToArray());
                    groupsChanged++;
                }
            }
            // Set only after the pools have been patched, so the bazaar seer can offer the stage.
            Definition.filterOutOfBazaar = false;
            Log.LogInfo("SERAPH progression: alternate second stage ready; updated exit pools=" + groupsChanged);
        }

        /// <summary>
        /// Watchdog for test launches. After 150 realtime seconds it quits the application if
        /// neither TestLoad nor TestGameplay has set testStarted.
        /// </summary>
        IEnumerator TestFallback()
        {
            yield return new WaitForSecondsRealtime(150f);
            if (!testStarted)
            {
                Log.LogError("SERAPH TEST initialization timeout, catalog count=" + RoR2Application.loadFinished);
                Application.Quit();
            }
        }

        /// <summary>
        /// Full gameplay validation. It hosts a local game and starts a run. It ejects the player
        /// from any vehicle seat, advances to Definition, then exercises fall recovery, landmark
        /// footing, the updraft, native wisps and teleporter charging. Finally it uses the exit and
        /// checks wisps on the next stage. All waits are realtime so that time-scale changes do not
        /// stretch them. Every exit path ends in Application.Quit.
        /// </summary>
        IEnumerator TestGameplay()
        {
            testStarted = true;
            Log.LogInfo("SERAPH TEST native initialization finished; catalog=" + SceneCatalog.allSceneDefs.Length +
                " custom=" + SceneCatalog.FindSceneDef("seraphicascent"));
            yield return new WaitForSecondsRealtime(2f);
            // Console commands are submitted with a null user, the same way local server commands
            // are run. The realtime pauses around them give hosting and run creation time to
            // finish.
            RoR2.Console.instance.SubmitCmd(null, "host 0");
            yield return new WaitForSecondsRealtime(8f);
            Log.LogInfo("SERAPH TEST server=" + NetworkServer.active + " pregame=" + PreGameController.instance);
            RoR2.Console.instance.SubmitCmd(null, "pregame_start_run");
            yield return new WaitForSecondsRealtime(15f);
            Log.LogInfo("SERAPH TEST run=" + Run.instance);
            // Any passenger in a vehicle seat is ejected before advancing the stage. The same
            // ejection is repeated after the stage loads, and again after the possible respawn
            // below.
            foreach (var seat in UnityEngine.Object.FindObjectsOfType<VehicleSeat>()) if (seat.hasPassenger) seat.EjectPassenger();
            if (Run.instance) Run.instance.AdvanceStage(Definition);
            yield return new WaitForSecondsRealtime(14f);

            // layout.json supplies the spawn position, the landmark probe points and the updraft
            // start and end. Each is a three-element array read as x, y, z.
            var layout = Newtonsoft.Json.JsonConvert.DeserializeObject<Layout>(
                File.ReadAllText(Path.Combine(Folder, "layout.json")));
            CharacterBody player = null;
            // Takes the first player-controlled body. If none exists, the loop below picks the
            // first network user's master and either uses its body or respawns it 1 unit above the
            // layout spawn.
            foreach (var body in CharacterBody.readOnlyInstancesList) if (body.isPlayerControlled) { player = body; break; }
            foreach (var seat in UnityEngine.Object.FindObjectsOfType<VehicleSeat>()) if (seat.hasPassenger) seat.EjectPassenger();
            if (!player) foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user.master)
                {
                    player = user.master.GetBody();
                    if (!player) player = user.master.Respawn(new Vector3(layout.spawn[0], layout.spawn[1] + 1f, layout.spawn[2]), Quaternion.identity);
                    break;
                }
            yield return new WaitForSecondsRealtime(3f);
            foreach (var seat in UnityEngine.Object.FindObjectsOfType<VehicleSeat>()) if (seat.hasPassenger) seat.EjectPassenger();
            yield return new WaitForSecondsRealtime(1f);
            // The player is looked up again after the extra ejection and wait, because the body
            // found or respawned above may have been replaced in the meantime.
            player = null;
            foreach (var body in CharacterBody.readOnlyInstancesList) if (body.isPlayerControlled) { player = body; break; }
            // SeraphValidationInput is attached only when a controlled body exists. All
            // player-specific tests below also require player.
            if (player) player.gameObject.AddComponent<SeraphValidationInput>();
            foreach (var body in CharacterBody.readOnlyInstancesList)
                Log.LogInfo("SERAPH TEST body=" + body.name + " team=" + body.teamComponent.teamIndex +
                    " controlled=" + body.isPlayerControlled + " authority=" + body.hasEffectiveAuthority +
                    " motor=" + (body.characterMotor ? body.characterMotor.enabled : false) + " vehicle=" + body.currentVehicle + " timeScale=" + Time.timeScale);
            var tp = TeleporterInteraction.instance;
            Log.LogInfo("SERAPH TEST systems stage=" + Stage.instance + " definition=" + (Stage.instance ? Stage.instance.sceneDef : null) +
                " sceneInfo=" + SceneInfo.instance + " purchases=" + UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>().Length + " bodies=" + CharacterBody.readOnlyInstancesList.Count);
            // StageWorld hooks run only if the stage object exists; the later standing probes fall
            // back to raw landmark points when it does not.
            var stageWorld = UnityEngine.Object.FindObjectOfType<StageWorld>();
            if (stageWorld)
            {
                stageWorld.LightingSnapshot("host-ready");
                stageWorld.SetStormCaptureFlash(false);
                stageWorld.CaptureLightingComparison(player);
            }
            // Validation-only hidden invincibility.
            Time.timeScale = 1f;
            if (player)
            {
                // The player gets 400 seconds of hidden invincibility, so falls and the encounter
                // cannot end the test by killing the player.
                player.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 400f);
                // Drops the player at y = 70 above the layout spawn. After 3 seconds the check
                // passes only if the feet are above y = 100, meaning the stage moved the body
                // upward instead of letting it keep falling.
                TeleportHelper.TeleportBody(player, new Vector3(layout.spawn[0], 70f, layout.spawn[2]));
                yield return new WaitForSecondsRealtime(3f);
                Log.LogInfo("SERAPH TEST fall recovery=" + (player.footPosition.y > 100f) + " position=" + player.footPosition);

                // Exercise actual body collision/grounding, not just placement, at each terrace and checkpoint.
                foreach (Landmark point in layout.landmarks)
                {
                    bool supported = false; Vector3 tested = Vector3.zero;
                    for (int attempt = 0; attempt < 2 && !supported; attempt++)
                    {
                        var probe = new Vector3(point.p[0]+attempt*2,point.p[1],point.p[2]);
                        // ClearStandingPoint may adjust the raw probe. The adjusted point is both
                        // the teleport target, 1 unit above, and the height the feet are compared
                        // against.
                        tested = stageWorld ? stageWorld.ClearStandingPoint(probe,player) : probe;
                        TeleportHelper.TeleportBody(player,tested+Vector3.up);
                        // Velocity is cleared after teleporting, so leftover motion from the
                        // previous probe does not carry the body off the new point.
                        if(player.characterMotor) player.characterMotor.velocity=Vector3.zero;
                        for(int frame=0;frame<12&&!supported;frame++)
                        { yield return new WaitForSecondsRealtime(.25f);
                          supported=Mathf.Abs(player.footPosition.y-tested.y)<1.5f&&player.characterMotor&&player.characterMotor.isGrounded; }
                        Log.LogInfo("SERAPH TEST standing probe "+point.name+" attempt="+attempt+" supported="+supported+" foot="+player.footPosition+" velocity="+(player.characterMotor?player.characterMotor.velocity.ToString():"missing")+" surface="+(stageWorld?stageWorld.StandingSurface(player):"missing"));
                    }
                    Log.LogInfo("SERAPH TEST terrace " + point.name + " supported=" + supported + " position=" + player.footPosition);
                }
                // The player starts 0.4 units above the updraft start and has 9 seconds. The check
                // passes if the feet end within 4 units of the updraft end lowered by 1 unit.
                var windStart = new Vector3(layout.windStart[0], layout.windStart[1], layout.windStart[2]);
                TeleportHelper.TeleportBody(player, windStart + Vector3.up * .4f);
                yield return new WaitForSecondsRealtime(9f);
                var windEnd = new Vector3(layout.windEnd[0], layout.windEnd[1] - 1f, layout.windEnd[2]);
                Log.LogInfo("SERAPH TEST updraft landing=" + (Vector3.Distance(player.footPosition, windEnd) < 4f) + " position=" + player.footPosition);
            }

            // The boss director having no custom placement base is logged as the default boss deck
            // being in use. A missing teleporter or director logs false.
            Log.LogInfo("SERAPH WISP TEST default boss deck=" + (tp && tp.bossDirector ? tp.bossDirector.customPlacementBase == null : false));
            if (player && tp)
            {
                // Invincibility is renewed before starting the teleporter, because the earlier
                // 400-second buff may be running low after the probes.
                player.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 400f);
                TeleportHelper.TeleportBody(player, tp.transform.position + Vector3.up * 2f);
                tp.OnInteractionBegin(player.GetComponent<Interactor>());
            }
            yield return new WaitForSecondsRealtime(12f);
            Log.LogInfo("SERAPH TEST encounter state=" + (tp ? tp.activationState.ToString() : "missing") +
                " charge=" + (tp ? tp.chargeFraction : 0f) + " bodies=" + CharacterBody.readOnlyInstancesList.Count);
            // Stage validation and scale capture are written only once StageWorld reports Ready;
            // the wisp tests below run either way.
            var world = UnityEngine.Object.FindObjectOfType<StageWorld>();
            if (world && world.Ready)
            {
                world.WriteValidation();
                world.CaptureScale(player);
            }
            // The nested coroutine finishes completely, including its cleanup, before the charge
            // loop starts.
            yield return StartCoroutine(TestNativeWisps(player, tp));

            Log.LogInfo("SERAPH TEST gameplay scene=" + SceneManager.GetActiveScene().name +
                " teleporter=" + TeleporterInteraction.instance + " bodies=" + CharacterBody.readOnlyInstancesList.Count);
            // The charge loop runs at 4x time scale for at most 90 realtime ticks of 1 second.
            // Each tick it holds the player within 4 units of the teleporter and kills every
            // Monster, Lunar and Void body. It logs on ticks 10, 20 and so on. The post-increment
            // in the condition checks ticks before adding, so the loop body runs at most 90 times.
            if (tp && player)
            {
                Time.timeScale = 4f;
                int ticks = 0;
                int defeated = 0;
                while (tp && !tp.isCharged && ticks++ < 90)
                {
                    // Time scale is set again on every tick, so any change made elsewhere during
                    // the wait does not slow the charge.
                    Time.timeScale = 4f;
                    if (player)
                    {
                        if (player.inputBank) player.inputBank.moveVector = Vector3.zero;
                        if (Vector3.Distance(player.footPosition, tp.transform.position) > 4f) TeleportHelper.TeleportBody(player, tp.transform.position + Vector3.up * 2f);
                    }
                    // Works on a copy of the body list because Suicide can remove bodies from the
                    // live list while the loop walks it. The defeated count rises once per Suicide
                    // call, so a body still listed on a later tick is counted again.
                    var bodiesThisTick = new List<CharacterBody>(CharacterBody.readOnlyInstancesList);
                    foreach (var body in bodiesThisTick)
                        if (body && body.teamComponent && (body.teamComponent.teamIndex == TeamIndex.Monster ||
                            body.teamComponent.teamIndex == TeamIndex.Lunar || body.teamComponent.teamIndex == TeamIndex.Void) &&
                            body.healthComponent) { defeated++; body.healthComponent.Suicide(); }
                    if (ticks % 10 == 0) Log.LogInfo("SERAPH TEST charging tick=" + ticks + " fraction=" +
                        tp.chargeFraction + " player=" + (player ? player.footPosition.ToString() : "missing") + " scale=" + Time.timeScale);
                    yield return new WaitForSecondsRealtime(1f);
                }
                Time.timeScale = 1f;
                Log.LogInfo("SERAPH TEST encounter complete charged=" + (tp ? tp.isCharged : false) + " defeated=" + defeated);
                // Once charged, a second interaction on the teleporter starts the exit. The scene
                // is logged 15 seconds later, and the wisp checks are repeated on whatever stage
                // follows.
                if (tp && tp.isCharged)
                {
                    tp.OnInteractionBegin(player.GetComponent<Interactor>());
                    yield return new WaitForSecondsRealtime(15f);
                    Log.LogInfo("SERAPH TEST exit destination=" + SceneManager.GetActiveScene().name);
                    yield return StartCoroutine(TestNativeWispOutsideStage());
                }
            }
            Application.Quit();
        }

        /// <summary>
        /// Isolated check that loads the bundled scene directly, with no run. The load goes through
        /// OnSceneLoaded, which builds the stage. Four seconds later the coroutine writes
        /// validation if the stage is Ready; otherwise it logs a failure and captures an image only
        /// if a real graphics device exists. It then quits.
        /// </summary>
        IEnumerator TestLoad()
        {
            testStarted = true;
            yield return new WaitForSecondsRealtime(2f);
            Log.LogInfo("SERAPH TEST loading isolated stage geometry");
            yield return SceneManager.LoadSceneAsync("seraphicascent");
            yield return new WaitForSecondsRealtime(4f);
            var world = UnityEngine.Object.FindObjectOfType<StageWorld>();
            if (world && world.Ready) world.WriteValidation();
            else
            {
                Log.LogError("SERAPH TEST FAILED: stage not ready");
                // Capture needs a rendering device, so batch runs with the Null graphics device
                // log the failure without attempting an image.
                if (world && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) world.Capture();
            }
            Log.LogInfo("SERAPH TEST completed geometry load");
            Application.Quit();
        }

        /// <summary>
        /// seraph_go is accepted only from the server. Without an active run it throws a
        /// ConCommandException carrying the usage message; otherwise it advances straight to
        /// Definition.
        /// </summary>
        [RoR2.ConCommand(commandName = "seraph_go", flags = RoR2.ConVarFlags.SenderMustBeServer,
            helpText = "Travel to Seraphic Ascent during the current run.")]
        static void GoToSeraphicAscent(RoR2.ConCommandArgs args)
        {
            if (!Run.instance) throw new RoR2.ConCommandException("Start a run first, then use seraph_go.");
            Run.instance.AdvanceStage(Definition);
        }

        /// <summary>
        /// Scenes other than "seraphicascent" are ignored. Construction errors are caught and
        /// logged, so a failure in StageWorld.Create does not escape into the scene-loaded
        /// callback.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "seraphicascent") return;
            try { StageWorld.Create(scene); }
            catch (Exception error) { Logger.LogError("Seraphic Ascent construction failed: " + error); }
        }
        void OnDestroy() { SceneManager.sceneLoaded -= OnSceneLoaded; RoR2Application.onLoad -= OnGameLoaded; }
        /// <summary>
        /// References and values captured when a test wisp's body starts. VerifyNativeWisp later
        /// compares the body against them. The name, state, skill, collider-shape and child arrays
        /// are parallel to the arrays they were read from and share their indices.
        /// </summary>
        sealed class NativeWispSnapshot
        {
            internal CharacterBody body; internal CharacterMaster master; internal ModelLocator locator;
            internal Transform model, modelBase, aim; internal Vector3 bodyScale, modelScale;
            internal EntityStateMachine[] machines; internal string[] machineNames, initialStates, mainStates;
            internal GenericSkill[] skills; internal RoR2.Skills.SkillDef[] skillDefs;
            internal HurtBoxGroup hurtboxGroup; internal HurtBox[] hurtboxes; internal HurtBox mainHurtbox;
            internal Collider[] colliders; internal Vector3[] colliderShapes;
            internal ChildLocator children; internal string[] childNames; internal Transform[] childTransforms, childParents;
        }
        /// <summary>
        /// Every check is logged as "SERAPH WISP TEST &lt;name&gt;=&lt;True|False&gt;
        /// &lt;evidence&gt;", so results can be collected by matching the name and the boolean.
        /// </summary>
        static void WispCheck(string name, bool passed, string evidence) { Log.LogInfo("SERAPH WISP TEST " + name + "=" + passed + " " + evidence); }

        /// <summary>
        /// Runs on the server only. It records the teleporter boss squad and checks that it is
        /// native, then confirms that no custom boss, skin or music is present. It pauses the
        /// combat directors and clears non-boss monsters, then spawns one lesser and one greater
        /// wisp beside the player. Each wisp is checked against its spawn card and its body-start
        /// snapshot, watched for charge and fire states, and shot with test bullets. The finally
        /// block removes the test wisps and restores the directors and time scale on every exit,
        /// including yield break.
        /// </summary>
        public IEnumerator TestNativeWisps(CharacterBody player, TeleporterInteraction tp)
        {
            if (!player || !tp || !NetworkServer.active) { WispCheck("encounter prerequisites", false, "player=" + player + " tp=" + tp + " server=" + NetworkServer.active); yield break; }
            var combatDirectors = UnityEngine.Object.FindObjectsOfType<CombatDirector>();
            var combatDirectorEnabled = new bool[combatDirectors.Length];
            var bosses = new HashSet<CharacterMaster>();
            var bossDiagnostics = new List<string>();
            // Starts true only for a non-empty squad, and each member's result is combined with
            // AND, so one non-native member fails the whole check and an empty squad fails it as
            // well.
            bool bossesNative = tp && tp.bossGroup && tp.bossGroup.combatSquad && tp.bossGroup.combatSquad.memberCount > 0;
            if (tp && tp.bossGroup && tp.bossGroup.combatSquad) foreach (var member in tp.bossGroup.combatSquad.readOnlyMembersList)
            {
                bosses.Add(member); bossesNative &= NativeTeleporterBossMember(tp, member, out string memberEvidence); bossDiagnostics.Add(memberEvidence);
            }
            WispCheck("native teleporter bosses", bossesNative, "squad=" +
                bosses.Count + " name=" + (tp && tp.bossGroup ? tp.bossGroup.bestObservedName : "missing") +
                " members=" + string.Join(";", bossDiagnostics));
            WispCheck("native boss placement", tp && tp.bossDirector && tp.bossDirector.customPlacementBase == null,
                "director=" + (tp ? tp.bossDirector : null));
            WispCheck("custom boss absent", BodyCatalog.FindBodyIndex("SeraphOphanimBody") == BodyIndex.None &&
                MasterCatalog.FindMasterIndex("SeraphOphanimMaster") == MasterCatalog.MasterIndex.none, "native catalogs");
            WispCheck("custom boss runtime absent", GetType().Assembly.GetType("SeraphicAscent.OphanimBossController") == null &&
                GetType().Assembly.GetType("SeraphicAscent.OphanimCatalog") == null, "no compiled custom boss types");
            WispCheck("custom wisp skin absent", WispSkinAbsent(), "no custom skin types, components, body-start hooks or visual objects");
            WispCheck("custom music absent", WispMusicAbsent(), "no compiled wave voice, music callback or named music object");
            var ownedWisps = new List<CharacterMaster>();
            var bodyStartSnapshots = new Dictionary<CharacterBody, NativeWispSnapshot>();
            // Snapshots only bodies whose master is already in ownedWisps, and only the first
            // start of each body. An exception thrown while taking the snapshot is logged instead
            // of breaking the body-start event.
            System.Action<CharacterBody> captureBodySnapshot = body =>
            {
                if (!body || !body.master || !ownedWisps.Contains(body.master) ||
                    bodyStartSnapshots.ContainsKey(body)) return;
                try { bodyStartSnapshots.Add(body, SnapshotNativeWisp(body)); }
                catch (Exception error) { Log.LogError("SERAPH WISP TEST snapshot=False " + error); }
            };
            // Subscribed before any test wisp is spawned, so each wisp's body start is seen. The
            // finally block unsubscribes it.
            CharacterBody.onBodyStartGlobal += captureBodySnapshot;
            float initialScale = Time.timeScale;
            try
            {
                Time.timeScale = 1f;
                player.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 100f);
                // Each director's enabled state is recorded before it is disabled, with destroyed
                // directors recorded as false, so the finally block restores exactly the earlier
                // states.
                for (int disableIndex = 0; disableIndex < combatDirectors.Length; disableIndex++)
                {
                    combatDirectorEnabled[disableIndex] = combatDirectors[disableIndex] && combatDirectors[disableIndex].enabled;
                    if (combatDirectors[disableIndex]) combatDirectors[disableIndex].enabled = false;
                }
                // Only Monster-team bodies that are not in the recorded boss squad are killed, so
                // the teleporter bosses remain for the retention check at the end.
                foreach (var npc in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
                    if (npc && npc != player && npc.teamComponent && npc.teamComponent.teamIndex == TeamIndex.Monster &&
                        !bosses.Contains(npc.master) && npc.healthComponent) npc.healthComponent.Suicide();
                var world = UnityEngine.Object.FindObjectOfType<StageWorld>();
                // The test point is 5 units to the side of the teleporter, adjusted by
                // ClearStandingPoint when StageWorld exists. Later loops pull the player back to
                // it whenever the player drifts more than 2 units away.
                Vector3 testPoint = world ? world.ClearStandingPoint(tp.transform.position + Vector3.right * 5f, player) : tp.transform.position;
                TeleportHelper.TeleportBody(player, testPoint + Vector3.up * .15f);
                if (player.characterMotor) player.characterMotor.velocity = Vector3.zero;
                // Poll up to 8s for both native models.
                var lesserCard = Assets.Load<CharacterSpawnCard>("RoR2/Base/Wisp/cscLesserWisp.asset");
                var greaterCard = Assets.Load<CharacterSpawnCard>("RoR2/Base/GreaterWisp/cscGreaterWisp.asset");
                // The lesser wisp is spawned 7 units up and the greater 12 units up, each searched
                // from the player's feet in opposite directions.
                CharacterMaster lesser = SpawnValidationWisp(lesserCard, ClearWispSpawn(player.footPosition, Vector3.right, 7f, player), ownedWisps);
                CharacterMaster greater = SpawnValidationWisp(greaterCard, ClearWispSpawn(player.footPosition, Vector3.left, 12f, player), ownedWisps);
                WispCheck("native spawn cards", lesser && greater, "lesser=" + lesser + " greater=" + greater);
                // Polls every frame for up to 8 realtime seconds until both masters have a living
                // body with valid renderer registration.
                float deadline = Time.realtimeSinceStartup + 8f;
                while (Time.realtimeSinceStartup < deadline && (!WispReady(lesser) || !WispReady(greater))) yield return null;
                CharacterBody lesserBody = lesser ? lesser.GetBody() : null;
                CharacterBody greaterBody = greater ? greater.GetBody() : null;
                WispCheck("lesser native model ready", WispReady(lesser), "body=" + lesserBody);
                WispCheck("greater native model ready", WispReady(greater), "body=" + greaterBody);
                // Without both bodies, the remaining checks are skipped; yield break inside the
                // try still runs the finally cleanup.
                if (!lesserBody || !greaterBody) yield break;
                CaptureNativeWispFrame(lesserBody, "wisp-lesser-front", 0);
                CaptureNativeWispFrame(greaterBody, "wisp-greater-front", 0);
                VerifyNativeWisp("lesser", lesserBody, lesserCard, bodyStartSnapshots);
                VerifyNativeWisp("greater", greaterBody, greaterCard, bodyStartSnapshots);

                // Leave native flight untouched; only the player is held at the test point.
                bool lesserCharge=false, lesserFire=false, greaterCharge=false, greaterFire=false, greaterPoseCaptured=false;
                var lesserStates=new HashSet<string>(); var greaterStates=new HashSet<string>();
                Vector3 lesserStart=lesserBody.corePosition; Vector3 greaterStart=greaterBody.corePosition;
                // Watches for up to 15 seconds. Because the loop may only break once the deadline
                // is less than 5 seconds away, it always observes at least 10 seconds even if all
                // four states appear sooner.
                deadline=Time.realtimeSinceStartup+15f;
                while(Time.realtimeSinceStartup<deadline)
                {
                    ReadWispStates(lesserBody,lesserStates,ref lesserCharge,ref lesserFire,
                        "EntityStates.Wisp1Monster.ChargeEmbers","EntityStates.Wisp1Monster.FireEmbers");
                    ReadWispStates(greaterBody,greaterStates,ref greaterCharge,ref greaterFire,
                        "EntityStates.GreaterWispMonster.ChargeCannons","EntityStates.GreaterWispMonster.FireCannons");
                    if(greaterCharge&&!greaterPoseCaptured)
                    {   // Capture the alert while ChargeCannons is still active, not after it has ended.
                        CaptureNativeWispFrame(greaterBody,"wisp-greater-charge",0); greaterPoseCaptured=true;
                    }
                    if(player.characterMotor) player.characterMotor.velocity=Vector3.zero;
                    if(Vector3.Distance(player.footPosition,testPoint)>2f)
                        TeleportHelper.TeleportBody(player,testPoint+Vector3.up*.15f);
                    // The state flags stay set once seen, so the early exit needs each state to
                    // have appeared at some point, not all of them at the same moment.
                    if(lesserCharge&&lesserFire&&greaterCharge&&greaterFire&&
                        Time.realtimeSinceStartup > deadline - 5f) break;
                    yield return null;
                }
                WispCheck("lesser native charge and fire", lesserCharge && lesserFire, "observed=" + string.Join(",", lesserStates));
                WispCheck("greater native charge and fire", greaterCharge && greaterFire, "observed=" + string.Join(",", greaterStates));
                // Passes if either wisp's core moved more than 0.1 units (squared distance above
                // 0.01) from where it was when watching began.
                WispCheck("native flight remains active", lesserBody && greaterBody && (
                    (lesserBody.corePosition-lesserStart).sqrMagnitude>.01f||
                    (greaterBody.corePosition-greaterStart).sqrMagnitude>.01f),
                    "lesserDelta=" + (lesserBody?Vector3.Distance(lesserStart,lesserBody.corePosition):0f) +
                    " greaterDelta=" + (greaterBody?Vector3.Distance(greaterStart,greaterBody.corePosition):0f));
                CaptureNativeWispFrame(lesserBody, "wisp-lesser-rear", 1);
                VerifyNativeWisp("lesser after attacks", lesserBody, lesserCard, bodyStartSnapshots);
                VerifyNativeWisp("greater after attacks", greaterBody, greaterCard, bodyStartSnapshots);
                // Native non-fatal and fatal damage on the disposable specimens.
                yield return StartCoroutine(ProbeWispBullet(player, greaterBody, "greater", false));
                yield return StartCoroutine(ProbeWispBullet(player, lesserBody, "lesser", true));
                // Preserve native teleporter bosses.
                WispCheck("teleporter bosses retained", BossMembersRemain(tp, bosses), "validation never kills teleporter squad");
            }
            finally
            {
                CharacterBody.onBodyStartGlobal -= captureBodySnapshot;
                // Remove the temporary validation wisps and restore the directors on every exit.
                foreach (var wisp in ownedWisps) if (wisp) wisp.TrueKill();
                for (int index = 0; index < combatDirectors.Length; index++)
                    if (combatDirectors[index]) combatDirectors[index].enabled = combatDirectorEnabled[index];
                Time.timeScale = initialScale;
            }
        }

        /// <summary>
        /// Spawns a card directly at a point on the Monster team, ignoring the team member limit.
        /// The random seed is 24186 plus the number of wisps already owned, so the first spawn uses
        /// 24186 and the second 24187. Spawned masters are added to the owned list for cleanup. Any
        /// exception is logged and returns null, so the caller's readiness check fails instead of
        /// throwing.
        /// </summary>
        static CharacterMaster SpawnValidationWisp(CharacterSpawnCard card, Vector3 position, List<CharacterMaster> owned)
        {
            try
            {
                var request = new DirectorSpawnRequest(card,
                    new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = position },
                    new Xoroshiro128Plus(24186UL + (ulong)owned.Count)) { teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
                GameObject instance = DirectorCore.instance.TrySpawnObject(request);
                CharacterMaster master = instance ? instance.GetComponent<CharacterMaster>() : null;
                if (master) owned.Add(master);
                return master;
            }
            catch (Exception error) { Log.LogError("SERAPH WISP TEST native spawn=False " + error); return null; }
        }

        /// <summary>
        /// Looks for a spawn point 4 units out from the origin. It tries four yaw directions in
        /// order: the given direction, rotated +90, reversed, rotated -90. It does this at the
        /// requested height and then 3 and 6 units higher, 12 candidates in all. A candidate needs
        /// no world geometry within 2.6 units and an unobstructed line from the player's core. If
        /// none qualifies, it logs a failed check and returns the first direction at the base
        /// height anyway.
        /// </summary>
        static Vector3 ClearWispSpawn(Vector3 origin, Vector3 cardinal, float height, CharacterBody player)
        {
            var fallback = origin + cardinal * 4f + Vector3.up * height;
            foreach (float radialOffset in new[] { 0f, 3f, 6f })
            {
                foreach (var direction in new[] { cardinal, Quaternion.Euler(0f, 90f, 0f) * cardinal,
                    -cardinal, Quaternion.Euler(0f, -90f, 0f) * cardinal })
                {
                    var candidate = origin + direction * 4f + Vector3.up * (height + radialOffset);
                    if (!Physics.CheckSphere(candidate, 2.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                        !Physics.Linecast(player.corePosition, candidate, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        return candidate;
                }
            }
            // Still choose a direction and classify the result; never hide a bad specimen.
            WispCheck("clear native spawn", false, "fallback=" + fallback);
            return fallback;
        }

        /// <summary>
        /// A master counts as ready only if it has a living body whose model passes
        /// NativeWispRendererRegistration; a null master or a missing body gives false.
        /// </summary>
        static bool WispReady(CharacterMaster master)
        {
            CharacterBody body = master ? master.GetBody() : null;
            return body && body.healthComponent && body.healthComponent.alive &&
                NativeWispRendererRegistration(body);
        }

        /// <summary>
        /// Captures the body's model, scales, state machine names and types, skill definitions,
        /// hurtboxes, collider shapes and six named child transforms. A missing model or
        /// HurtBoxGroup throws here, and the caller logs that as a failed snapshot.
        /// </summary>
        static NativeWispSnapshot SnapshotNativeWisp(CharacterBody body)
        {
            var snapshot=new NativeWispSnapshot(); snapshot.body=body; snapshot.master=body.master;
            snapshot.locator=body.modelLocator; snapshot.model=body.modelLocator.modelTransform;
            snapshot.modelBase=body.modelLocator.modelBaseTransform; snapshot.aim=body.aimOriginTransform;
            snapshot.bodyScale=body.transform.localScale; snapshot.modelScale=snapshot.model.localScale;
            snapshot.machines = body.GetComponents<EntityStateMachine>(); int count=snapshot.machines.Length;
            snapshot.machineNames=new string[count]; snapshot.initialStates=new string[count]; snapshot.mainStates=new string[count];
            for(int index=0;index<count;index++) { snapshot.machineNames[index]=snapshot.machines[index].customName;
                snapshot.initialStates[index]=snapshot.machines[index].initialStateType.typeName; snapshot.mainStates[index]=snapshot.machines[index].mainStateType.typeName; }
            snapshot.skills=body.GetComponents<GenericSkill>(); snapshot.skillDefs=new RoR2.Skills.SkillDef[snapshot.skills.Length];
            for(int index=0;index<snapshot.skills.Length;index++) snapshot.skillDefs[index]=snapshot.skills[index].skillDef;
            // The hurtbox array is cloned so that a later change to the group's array, or to one
            // of its elements, shows up as a difference.
            snapshot.hurtboxGroup=snapshot.model.GetComponent<HurtBoxGroup>(); snapshot.hurtboxes=(HurtBox[])snapshot.hurtboxGroup.hurtBoxes.Clone();
            snapshot.mainHurtbox=snapshot.hurtboxGroup.mainHurtBox;
            // Colliders on the body root are combined with colliders anywhere under the model,
            // inactive ones included.
            var colliderList=new List<Collider>(body.GetComponents<Collider>()); colliderList.AddRange(snapshot.model.GetComponentsInChildren<Collider>(true));
            snapshot.colliders=colliderList.ToArray(); snapshot.colliderShapes=new Vector3[snapshot.colliders.Length];
            for(int index=0;index<snapshot.colliders.Length;index++) snapshot.colliderShapes[index]=WispColliderShape(snapshot.colliders[index]);
            snapshot.children=snapshot.model.GetComponent<ChildLocator>();
            snapshot.childNames=new []{"Muzzle","MuzzleLeft","MuzzleRight","Mask","MaskBase","Head"};
            snapshot.childTransforms=new Transform[snapshot.childNames.Length]; snapshot.childParents=new Transform[snapshot.childNames.Length];
            for(int index=0;index<snapshot.childNames.Length;index++) { Transform child=snapshot.children ? snapshot.children.FindChild(snapshot.childNames[index]) : null;
                snapshot.childTransforms[index]=child; snapshot.childParents[index]=child?child.parent:null; }
            return snapshot;
        }
        /// <summary>
        /// Packs a collider's shape into one vector for comparison: a sphere as (radius, 0, 0), a
        /// capsule as (radius, height, axis), and a box as its size. Other collider types all map
        /// to zero. Example: a capsule with radius 0.5, height 2 and axis 1 becomes (0.5, 2, 1).
        /// </summary>
        static Vector3 WispColliderShape(Collider collider) {
            if(collider is SphereCollider sphere) return new Vector3(sphere.radius,0f,0f);
            if(collider is CapsuleCollider capsule) return new Vector3(capsule.radius,capsule.height,capsule.direction);
            if(collider is BoxCollider box) return box.size; return Vector3.zero; }
        /// <summary>
        /// Checks a live wisp against its spawn card and its body-start snapshot. It checks
        /// identity, base stats, AI, state machines and skills, model and scale, hurtboxes and
        /// colliders, muzzle children, renderer registration and visible appearance, logging each
        /// group as a separate check. Without a snapshot, only the checks before the snapshot
        /// lookup run.
        /// </summary>
        static void VerifyNativeWisp(string label, CharacterBody body, CharacterSpawnCard card,
            Dictionary<CharacterBody, NativeWispSnapshot> snapshots)
        {
            if (!body || !card || !card.prefab) { WispCheck(label + " native identity", false, "missing native spawn"); return; }
            CharacterMaster canonicalMaster = card.prefab.GetComponent<CharacterMaster>();
            CharacterBody canonicalBody = canonicalMaster.bodyPrefab.GetComponent<CharacterBody>();
            // Identity requires that the body index, the master's body prefab and the master index
            // all match the card prefab's canonical master and body.
            bool identity = body.bodyIndex == canonicalBody.bodyIndex && body.master &&
                body.master.bodyPrefab == canonicalMaster.bodyPrefab && body.master.masterIndex == canonicalMaster.masterIndex;
            WispCheck(label+" native identity", identity, "bodyIndex="+body.bodyIndex+" masterIndex="+
                (body.master?body.master.masterIndex.ToString():"missing"));
            // Approximate float equality, so only real changes to base health, speed or damage
            // fail the check; rounding noise does not.
            WispCheck(label+" native base stats", Mathf.Approximately(body.baseMaxHealth,canonicalBody.baseMaxHealth)&&
                Mathf.Approximately(body.baseMoveSpeed,canonicalBody.baseMoveSpeed)&&
                Mathf.Approximately(body.baseDamage,canonicalBody.baseDamage),
                "hp="+body.baseMaxHealth+" speed="+body.baseMoveSpeed+" damage="+body.baseDamage);
            // Passes if any BaseAI on the master is enabled; a body without a master leaves it
            // false.
            bool aiEnabled=false; if(body.master) foreach(var ai in body.master.GetComponents<RoR2.CharacterAI.BaseAI>()) aiEnabled|=ai&&ai.enabled;
            WispCheck(label+" native AI enabled",aiEnabled,"master="+body.master);
            if (!snapshots.TryGetValue(body, out var snapshot)) { WispCheck(label + " body-start snapshot", false, "native body-start snapshot missing"); return; }
            var currentMachines=body.GetComponents<EntityStateMachine>();
            // The same number of state machines must exist, and each snapshot machine must still
            // be present with its captured custom name and its initial and main state types.
            // Skills are checked the same way against their captured SkillDefs.
            bool machinesNative=currentMachines.Length==snapshot.machines.Length;
            for(int index=0;index<snapshot.machines.Length;index++) machinesNative&=snapshot.machines[index]&&
                System.Array.IndexOf(currentMachines,snapshot.machines[index])>=0&&
                snapshot.machines[index].customName==snapshot.machineNames[index]&&
                snapshot.machines[index].initialStateType.typeName==snapshot.initialStates[index]&&
                snapshot.machines[index].mainStateType.typeName==snapshot.mainStates[index];
            var currentSkills=body.GetComponents<GenericSkill>();
            bool skillsNative=currentSkills.Length==snapshot.skills.Length;
            for(int index=0;index<snapshot.skills.Length;index++) skillsNative&=snapshot.skills[index]&&
                System.Array.IndexOf(currentSkills,snapshot.skills[index])>=0&&snapshot.skills[index].skillDef==snapshot.skillDefs[index];
            WispCheck(label + " native machines and skilldefs", machinesNative && skillsNative, "machines="+currentMachines.Length+" skills="+currentSkills.Length);
            bool model = body.modelLocator == snapshot.locator && body.modelLocator.modelTransform == snapshot.model &&
                body.modelLocator.modelBaseTransform == snapshot.modelBase && body.aimOriginTransform == snapshot.aim &&
                body.transform.localScale == snapshot.bodyScale && snapshot.model.localScale == snapshot.modelScale;
            WispCheck(label + " native model and scale", model, "model=" + snapshot.model + " scale=" + (snapshot.model ? snapshot.model.localScale.ToString() : "removed"));
            bool hurtboxes=snapshot.hurtboxGroup&&snapshot.hurtboxGroup.mainHurtBox==snapshot.mainHurtbox&&
                snapshot.hurtboxGroup.hurtBoxes.Length==snapshot.hurtboxes.Length;
            // Each hurtbox in the group must be the same object as at body start, and each must
            // still point at this body's health component.
            if(hurtboxes) for(int index=0;index<snapshot.hurtboxes.Length;index++) hurtboxes&=snapshot.hurtboxGroup.hurtBoxes[index]==snapshot.hurtboxes[index]&&
                snapshot.hurtboxes[index]&&snapshot.hurtboxes[index].healthComponent==body.healthComponent;
            bool colliders=true;
            // A collider destroyed since body start fails the check. Surviving colliders must keep
            // the shape vector captured by WispColliderShape.
            foreach(var collider in snapshot.colliders) colliders&=collider;
            for(int index=0;index<snapshot.colliders.Length;index++) if(snapshot.colliders[index])
                colliders&=WispColliderShape(snapshot.colliders[index])==snapshot.colliderShapes[index];
            WispCheck(label+" native hurtboxes and colliders",hurtboxes&&colliders,
                "hurtboxes="+snapshot.hurtboxes.Length+" colliders="+snapshot.colliders.Length);
            bool muzzles=snapshot.children&&snapshot.model.GetComponent<ChildLocator>()==snapshot.children;
            for(int index=0;index<snapshot.childNames.Length;index++)
            {
                Transform child=snapshot.children?snapshot.children.FindChild(snapshot.childNames[index]):null;
                // Each of the six child names must resolve to the same transform as at body start,
                // with the same parent. A name missing at snapshot time must still be missing now.
                muzzles&=child==snapshot.childTransforms[index]&&(!child||child.parent==snapshot.childParents[index]);
            }
            WispCheck(label+" native muzzle references",muzzles,"ChildLocator and animated muzzle transforms retained");
            WispCheck(label+" native renderer registration",NativeWispRendererRegistration(body),
                "native skinned mesh and materials remain registered");
            // Appearance passes only with an enabled, active skinned mesh whose first shared
            // material is set, and an enabled, active particle renderer named "Fire".
            bool renderer=false; bool fire=false; var transform=body.modelLocator.modelTransform;
            foreach(var skinned in transform.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                renderer|=skinned&&skinned.enabled&&skinned.gameObject.activeInHierarchy&&skinned.sharedMaterials.Length>0&&skinned.sharedMaterials[0];
            foreach(var particle in transform.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if(particle.name=="Fire") fire|=particle.enabled&&particle.gameObject.activeInHierarchy;
            WispCheck(label+" native appearance visible",renderer&&fire,"native skinnedMesh="+renderer+" nativeFire="+fire);
        }

        /// <summary>
        /// Passes only if the model's CharacterModel has at least one base renderer entry and every
        /// entry has a renderer and a default material. Each renderer must sit inside the model
        /// hierarchy and have no "Ophanim" in its name, and at least one entry must be a skinned
        /// mesh renderer with a mesh. An empty or missing list gives false.
        /// </summary>
        static bool NativeWispRendererRegistration(CharacterBody body)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return false;
            Transform model = body.modelLocator.modelTransform;
            var characterModel = model.GetComponent<CharacterModel>();
            if (!characterModel || characterModel.baseRendererInfos == null || characterModel.baseRendererInfos.Length == 0) return false;
            bool hasMesh = false;
            foreach (var info in characterModel.baseRendererInfos)
            {
                if (!info.renderer || !info.defaultMaterial || !info.renderer.transform.IsChildOf(model) ||
                    info.renderer.name.IndexOf("Ophanim", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (info.renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh) hasMesh = true;
            }
            return hasMesh;
        }
        /// <summary>
        /// Adds the full type name of every state machine's current state to the observed set. It
        /// sets charge or fire when a name matches exactly, and never clears either flag.
        /// </summary>
        static void ReadWispStates(CharacterBody body,HashSet<string> observed,ref bool charge,ref bool fire,string chargeType,string fireType)
        {
            if(!body) return;
            foreach(var machine in body.GetComponents<EntityStateMachine>())
            {
                if(!machine||machine.state==null) continue; string actual=machine.state.GetType().FullName; observed.Add(actual);
                if(actual==chargeType) charge=true; if(actual==fireType) fire=true;
            }
        }

        /// <summary>
        /// Listens to the server's damage events for hits from the player on this specimen. It
        /// fires a bullet worth 10 percent of current combined health, with a minimum of 1: for
        /// example 300 health gives 30 damage, and 5 health gives 1. After 0.2 seconds it reports
        /// whether the hit was recorded, dealt positive damage, was not rejected and lowered
        /// health. For the killing run, it then checks that a lethal shot removes the model.
        /// </summary>
        IEnumerator ProbeWispBullet(CharacterBody player, CharacterBody body, string label, bool kill)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            { WispCheck(label+" native bullet damages body",false,"specimen unavailable"); yield break; }
            float before=body.healthComponent.combinedHealth; bool reported=false; bool rejected=true;
            bool reducedAtReport=false; float reportedDamage=0f; float reportBefore=before; float reportAfter=before;
            System.Action<DamageReport> captureDamage=report=>{if(report==null||report.victim!=body.healthComponent||report.attackerBody!=player)return;
                // The damage total adds up over every matching report, but the rejected flag and
                // the before and after values keep only the latest report.
                reported=true; reportedDamage+=Mathf.Max(0f,report.damageDealt); rejected=report.damageInfo==null||report.damageInfo.rejected;
                reportBefore=report.combinedHealthBeforeDamage; reportAfter=body.healthComponent?body.healthComponent.combinedHealth:0f;
                reducedAtReport|=!rejected&&report.damageDealt>0f&&reportAfter<reportBefore-.001f; };
            GlobalEventManager.onServerDamageDealt+=captureDamage;
            try {
            FireWispBullet(player,body,Mathf.Max(1f,before*.1f)); float immediateAfter=body.healthComponent?body.healthComponent.combinedHealth:0f;
            yield return new WaitForSecondsRealtime(.2f);
            // A health drop counts if it was seen either inside the report handler or right after
            // firing. Either one passes, provided the report itself showed unrejected positive
            // damage.
            bool delayedBullet=reported&&reportedDamage>0f&&!rejected&&(reducedAtReport||immediateAfter<before-.001f);
            WispCheck(label+" native bullet damages body",delayedBullet,"before=" + before + " immediateAfter=" + immediateAfter +
                " delayedAfter=" + (body.healthComponent ? body.healthComponent.combinedHealth : 0f) + " reportDamage=" + reportedDamage +
                " reportBefore=" + reportBefore + " reportAfter=" + reportAfter + " rejected=" + rejected + " nativeDamageReport=" + reported);
            // A lethal hit; after 3.2s the native death path should have removed the model.
            if(kill && body.healthComponent && body.healthComponent.alive)
            {   Transform deathModelWhileStillAlive=body.modelLocator.modelTransform;
                Transform deathModelBaseWhileStillAlive=body.modelLocator.modelBaseTransform;
                FireWispBullet(player,body,body.healthComponent.fullCombinedHealth*10f); yield return new WaitForSecondsRealtime(3.2f);
                WispCheck(label+" native death cleans model",!deathModelWhileStillAlive&&!deathModelBaseWhileStillAlive&&
                    (!body||!body.healthComponent||!body.healthComponent.alive),"native model="+deathModelWhileStillAlive+
                    " modelBase="+deathModelBaseWhileStillAlive+" body="+body);
            }
            } finally { GlobalEventManager.onServerDamageDealt-=captureDamage; }
        }
        /// <summary>
        /// Fires from 4 units in front of the target along its forward axis, aimed back at the main
        /// hurtbox or, failing that, the core. The 8-unit range reaches the target. Zero force and
        /// zero proc coefficient mean the shot neither moves the body nor triggers item effects; it
        /// can hit precise entity colliders and is stopped by world or entity geometry.
        /// </summary>
        static void FireWispBullet(CharacterBody player, CharacterBody target, float damage)
        {
            var targetPoint = target.mainHurtBox ? target.mainHurtBox.transform.position : target.corePosition;
            Vector3 forward = target.transform.forward, origin = targetPoint + forward * 4f;
            new BulletAttack {
                owner = player.gameObject, weapon = player.gameObject, origin = origin, aimVector = (targetPoint - origin).normalized,
                damage = damage, force = 0f, procCoefficient = 0f, isCrit = false, maxDistance = 8f,
                hitMask = LayerIndex.entityPrecise.mask, stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                falloffModel = BulletAttack.FalloffModel.None }.Fire();
        }
        /// <summary>
        /// Passes only when the recorded set is non-empty and every recorded master still exists
        /// and is still in the teleporter's combat squad.
        /// </summary>
        static bool BossMembersRemain(TeleporterInteraction tp, HashSet<CharacterMaster> bosses)
        {
            if (!tp || !tp.bossGroup || !tp.bossGroup.combatSquad || bosses.Count == 0) return false;
            foreach(var boss in bosses) if(!boss||!tp.bossGroup.combatSquad.ContainsMember(boss)) return false;
            return true;
        }
        /// <summary>
        /// A member counts as native when its live body and master indices resolve to catalog
        /// prefabs that agree with each other. Its body name must not contain "Seraph", and its
        /// master prefab must come from a card in the boss director, the companion boss director,
        /// or the stage's monster selection. Those sources are tried in that order until one
        /// matches.
        /// </summary>
        static bool NativeTeleporterBossMember(TeleporterInteraction tp,CharacterMaster master,out string evidence)
        {
            CharacterBody body=master?master.GetBody():null;
            if(!body||body.bodyIndex == BodyIndex.None||!master.masterIndex.isValid)
            { evidence="missing live catalog body/master"; return false; }
            var bodyPrefab=BodyCatalog.GetBodyPrefab(body.bodyIndex);
            var masterPrefab=MasterCatalog.GetMasterPrefab(master.masterIndex);
            var canonical=masterPrefab?masterPrefab.GetComponent<CharacterMaster>():null;
            bool catalog=bodyPrefab && canonical && master.bodyPrefab==bodyPrefab && canonical.bodyPrefab==bodyPrefab &&
                body.name.IndexOf("Seraph",StringComparison.OrdinalIgnoreCase)<0;
            bool fromNative=NativeMasterInDirector(tp.bossDirector,masterPrefab,out string cardName);
            if(!fromNative && tp.companionBoss) fromNative=NativeMasterInDirector(tp.companionBoss,masterPrefab,out cardName);
            if(!fromNative && ClassicStageInfo.instance) fromNative=NativeMasterInSelection(ClassicStageInfo.instance.monsterSelection,masterPrefab,out cardName);
            evidence=body.name+"[catalog="+catalog+",card="+(cardName??"missing")+",champion="+body.isChampion+"]";
            return catalog && fromNative;
        }
        /// <summary>
        /// Checks the director's last attempted card first. If that card does not match, it
        /// searches the director's final card selection; a null director or prefab gives false.
        /// </summary>
        static bool NativeMasterInDirector(CombatDirector director,GameObject masterPrefab,out string cardName)
        {
            cardName=null;
            if(!director||!masterPrefab) return false;
            var attempted=director.lastAttemptedMonsterCard;
            if (attempted!=null)
            {
                var spawn=attempted.GetSpawnCard();
                if(spawn&&spawn.prefab==masterPrefab) { cardName=spawn.name; return true; }
            }
            return NativeMasterInSelection(director.GetFinalMonsterCardSelection(),masterPrefab,out cardName);
        }
        /// <summary>
        /// Scans every choice in a weighted card selection for a spawn card whose prefab is the
        /// given master prefab, and returns the first matching card's name.
        /// </summary>
        static bool NativeMasterInSelection(WeightedSelection<DirectorCard> selection,GameObject masterPrefab,out string cardName)
        {
            cardName=null;
            if(selection==null||!masterPrefab) return false;
            for(int index=0;index<selection.Count;index++)
            {
                var card=selection.GetChoice(index).value; if(card==null) continue;
                var spawn=card.GetSpawnCard();
                if(spawn&&spawn.prefab==masterPrefab) { cardName=spawn.name; return true; }
            }
            return false;
        }
        /// <summary>
        /// Reports music as absent only if all three hold. No OphanimWaveVoice type exists in this
        /// assembly. MusicController's private pickTrackHook has no handler declared in this
        /// assembly. No loaded GameObject has both "ophanim" and "music" in its name. If the hook
        /// field cannot be found, it is treated as having no handlers.
        /// </summary>
        static bool WispMusicAbsent()
        {   var plugin=typeof(Plugin).Assembly;
            if (plugin.GetType("SeraphicAscent.OphanimWaveVoice") != null) return false;
            // Any injected stage-music callback would retain a declaring type in this plugin.
            // No Ophanim music object is permitted.
            var field=typeof(MusicController).GetField("pickTrackHook",BindingFlags.Static|BindingFlags.NonPublic);
            var hook=field==null?null:field.GetValue(null) as Delegate;
            if(hook!=null) foreach(var invocation in hook.GetInvocationList())
                if(invocation.Method.DeclaringType!=null&&invocation.Method.DeclaringType.Assembly==plugin) return false;
            foreach(var value in Resources.FindObjectsOfTypeAll<GameObject>())
                if(value&&value.name.IndexOf("ophanim",StringComparison.OrdinalIgnoreCase)>=0&&
                    value.name.IndexOf("music",StringComparison.OrdinalIgnoreCase)>=0) return false;
            return true;
        }
        /// <summary>
        /// Reports the skin as absent only if all four hold. The two skin type names are not in
        /// this assembly. No onBodyStartGlobal handler is declared by a type with either name. No
        /// loaded MonoBehaviour has either full type name. No GameObject name starts with "Ophanim
        /// wisp |".
        /// </summary>
        static bool WispSkinAbsent()
        {   var plugin=typeof(Plugin).Assembly;
            if (plugin.GetType("SeraphicAscent.OphanimWispVisual") != null ||
                plugin.GetType("SeraphicAscent.WispReskins") != null) return false;
            var onBodyStart=typeof(CharacterBody).GetField("onBodyStartGlobal",BindingFlags.Static|BindingFlags.NonPublic);
            var hooks=onBodyStart==null?null:onBodyStart.GetValue(null) as Delegate;
            if(hooks!=null) foreach(var invocation in hooks.GetInvocationList())
            {   string declaringType=invocation.Method.DeclaringType==null?"":invocation.Method.DeclaringType.FullName;
                if(declaringType.IndexOf("OphanimWispVisual",StringComparison.Ordinal)>=0||
                    declaringType.IndexOf("WispReskins",StringComparison.Ordinal)>=0) return false;
            }
            foreach(var value in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                if(value){ string name=value.GetType().FullName; if(name=="SeraphicAscent.OphanimWispVisual"||
                    name=="SeraphicAscent.WispReskins") return false; }
            foreach(var value in Resources.FindObjectsOfTypeAll<GameObject>()) if(value && value.name.StartsWith("Ophanim wisp |",StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Takes a 1500x950 PNG of a body by rendering through a temporary camera parented to the
        /// native camera rig, with post-processing added when its resources are loaded. The rig is
        /// moved to view the body and put back afterwards. The check passes when the added
        /// SceneCamera reports the same rig.
        /// </summary>
        void CaptureNativeWispFrame(CharacterBody body, string name, int angle)
        {
            if (!body || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            { WispCheck("capture " + name, false, "missing graphics/body"); return; }
            SceneCamera nativeCamera=null;
            foreach(var candidate in UnityEngine.Object.FindObjectsOfType<SceneCamera>())
                if(candidate.cameraRigController&&candidate.camera) { nativeCamera=candidate; break; }
            if(!nativeCamera) { WispCheck("capture " + name, false, "native gameplay SceneCamera unavailable"); return; }
            CameraRigController rig=nativeCamera.cameraRigController;
            Vector3 originalPosition=rig.transform.position; Quaternion originalRotation=rig.transform.rotation;
            Camera sourceCamera=nativeCamera.camera; RenderTexture previous=RenderTexture.active;
            GameObject temporary=null; Camera capture=null; RenderTexture target=null; Texture2D image=null;
            try
            {
            temporary=new GameObject("Validation only | native wisp scene camera");
            temporary.transform.SetParent(rig.transform,false);
            capture=temporary.AddComponent<Camera>(); capture.CopyFrom(sourceCamera); capture.enabled=false;
            capture.renderingPath=RenderingPath.DeferredShading; capture.allowHDR=true;
            capture.depthTextureMode=DepthTextureMode.Depth; capture.fieldOfView=56f;
            capture.nearClipPlane=.06f; capture.farClipPlane=1800f;
            capture.clearFlags=CameraClearFlags.Skybox;
            var sceneCamera=temporary.AddComponent<SceneCamera>();
            var resources=Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.PostProcessing.PostProcessResources>();
            if(resources.Length>0)
            {   var postLayer=temporary.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>();
                postLayer.volumeLayer=LayerIndex.postProcess.mask;postLayer.volumeTrigger=temporary.transform;
                postLayer.Init(resources[0]);postLayer.OnGlobalVolumesDirty();postLayer.OnVolumeSettingsChanged(); }
            Vector3 center=body.corePosition,forward=body.transform.forward;
            // Forward is flattened onto the horizontal plane. If the body faces almost straight up
            // or down, world forward is used instead, so the side vector below is not zero.
            forward=Vector3.ProjectOnPlane(forward,Vector3.up).normalized;if(forward.sqrMagnitude<.01f)forward=Vector3.forward;
            Vector3 side=Vector3.Cross(Vector3.up,forward);
            // The lesser wisp body is framed from 3.7 units and any other body from 7.5. With 3.7,
            // the first offset is 3.7 forward, 0.52 to the side and 0.44 up; an angle of 1 puts
            // the camera behind instead.
            float distance=body.bodyIndex==BodyCatalog.FindBodyIndex("WispBody")?3.7f:7.5f;
            Vector3 offset=forward*(angle==1?-distance:distance)+side*distance*.14f+Vector3.up*distance*.12f;
            // Four offsets are tried in order, each needing no world geometry within 0.08 units
            // and a clear line to the body's core. If none qualifies, the first offset is kept.
            foreach(Vector3 candidateOffset in new[] { offset, offset + Vector3.up * distance * .5f,
                side * distance + Vector3.up * distance * .2f, -side * distance + Vector3.up * distance * .2f })
            {
                Vector3 candidate=center+candidateOffset;
                if (!Physics.CheckSphere(candidate,.08f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore) &&
                    !Physics.Linecast(candidate,center,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                {
                    offset=candidateOffset; break;
                }
            }
            rig.transform.position=center+offset; rig.transform.LookAt(center);
            temporary.transform.localPosition=Vector3.zero; temporary.transform.localRotation=Quaternion.identity;
            target=new RenderTexture(1500,950,24,RenderTextureFormat.ARGB32);target.Create();
            // Rendered twice into the target, and the pixels are read from the second render.
            capture.targetTexture=target;capture.Render();capture.Render();
            RenderTexture.active=target;
            image=new Texture2D(1500,950,TextureFormat.RGB24,false);
            image.ReadPixels(new Rect(0,0,1500,950),0,0);image.Apply();
            File.WriteAllBytes(Path.Combine(Folder,name+".png"),image.EncodeToPNG());
            WispCheck("capture "+name,sceneCamera.cameraRigController==rig,"path="+Path.Combine(Folder,name+".png")+
                " distance="+offset.magnitude+" native visibility callbacks");
            }
            catch (Exception error) { WispCheck("capture " + name, false, error.ToString()); }
            finally
            {   // Destroy validation-only image objects first; restore SceneCamera._camera last.
                // Cleanup runs on success and on failure. It restores the active render texture
                // and the rig position and rotation, then destroys the image, render texture and
                // temporary camera. SceneCamera._camera is set to the native camera last.
                RenderTexture.active=previous;
                if(capture)capture.targetTexture=null;
                rig.transform.position=originalPosition; rig.transform.rotation=originalRotation;
                if(image)Destroy(image); if(target){target.Release();Destroy(target);}
                if(temporary)Destroy(temporary); SceneCamera._camera=sourceCamera;
            }
        }

        /// <summary>
        /// Runs after the exit to a different scene. It confirms the scene changed and no skin
        /// hooks remain. It then spawns one lesser wisp 5 units above the first player-controlled
        /// body, waits up to 7 seconds for its renderer entries, and checks that the wisp keeps the
        /// native WispBody, registered renderers and unchanged music. The wisp is removed in
        /// finally.
        /// </summary>
        public IEnumerator TestNativeWispOutsideStage()
        {
            bool outside=SceneManager.GetActiveScene().name!="seraphicascent";
            WispCheck("stage exit",outside,"scene="+SceneManager.GetActiveScene().name);
            WispCheck("outside custom wisp skin absent",WispSkinAbsent(),
                "no custom skin types, components or callbacks after scene transition");
            // Spawning needs both a different scene and an active server; otherwise only the two
            // checks above are logged.
            if(!outside || !NetworkServer.active) yield break;
            CharacterBody controlled=null;
            foreach(var candidate in CharacterBody.readOnlyInstancesList) if(candidate && candidate.isPlayerControlled) { controlled=candidate; break; }
            if(!controlled) { WispCheck("outside player",false,"no native survivor"); yield break; }
            var ownedWisps=new List<CharacterMaster>();
            var card=Assets.Load<CharacterSpawnCard>("RoR2/Base/Wisp/cscLesserWisp.asset");
            try
            {
                var wisp=SpawnValidationWisp(card,controlled.footPosition+Vector3.up*5f,ownedWisps);
                float deadline=Time.realtimeSinceStartup+7f; CharacterBody body=null; CharacterModel model=null;
                while(Time.realtimeSinceStartup<deadline)
                {
                    body=wisp?wisp.GetBody():null;
                    model=body && body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                    if(model && model.baseRendererInfos!=null && model.baseRendererInfos.Length>0) break;
                    yield return null;
                }
                // The bodyIndex comparison ties this check to the lesser wisp card spawned here.
                // The body must also exist after the 7-second wait, and the skin checks must still
                // pass.
                WispCheck("other stage keeps native wisp", body && WispSkinAbsent() &&
                    body.bodyIndex==BodyCatalog.FindBodyIndex("WispBody"), "body=" + body);
                bool rendererRegistered=NativeWispRendererRegistration(body);
                WispCheck("other stage native renderer registration", rendererRegistered,
                    "renderers=" + (model && model.baseRendererInfos!=null ? model.baseRendererInfos.Length : 0));
                WispCheck("outside music unchanged", WispMusicAbsent(), "no custom audio runtime");
            }
            finally { foreach (var owned in ownedWisps) if (owned) owned.TrueKill(); }
        }
    }
}
