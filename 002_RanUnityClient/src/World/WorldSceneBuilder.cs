/*
 * Builds the playable world for the session's current map under a single "World" root, and
 * rebuilds it when a gate reports a map change. Enter opens the loading screen and runs Build,
 * which goes through numbered stages (environment, character, camera, network listeners, combat,
 * skill effects, HUD, gates) while reporting progress. Most stages are wrapped so that one
 * exception is logged and building continues. Static fields carry state between calls: the current
 * root for Teardown, the environment parent and terrain flags for the later terrain upgrade, the
 * measured character height for the camera and combat, and cached character light vectors for
 * republishing. Rebuild loads the new map's bundles, then runs Teardown followed by Build.
 * Teardown destroys the root and asks a persistent helper object to sweep unused assets two frames
 * later.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.Assets;
using RanUnityClient.World.CharEffects;
using CP = RanUnityClient.UI.CharacterPreview3D;

namespace RanUnityClient.World
{
    /// <summary>
    /// Builds the in-world scene for the session's map: the terrain (or a
    /// fallback ground plane), placed pieces, water and effects, the player
    /// character, camera, lighting and HUD - and rebuilds it when the
    /// character changes map.
    /// </summary>
    public static class WorldSceneBuilder
    {
        /// <summary>
        /// Fallback only.
        /// Used when the server's map id is not catalogued locally.
        /// </summary>
        const string FallbackMapName = "w_school_01";

        /// <summary>
        /// Side scale of the fallback plane, and also the camera's far clip distance. Unity's Plane
        /// primitive is 10 units across at scale 1, so this scale gives a ground 60000 units wide.
        /// </summary>
        const float GroundSize = 6000f;
        /// <summary>
        /// Terrain, map pieces, placed effects and the fallback plane all go on this layer.
        /// BuildPlayer gives the movement a ground mask of 1 &lt;&lt; 8 = 256, which matches only
        /// this layer.
        /// </summary>
        const int GroundLayer = 8;
        /// <summary>
        /// Denominator for the progress fraction. Stage reports stagesDone / 8 before incrementing,
        /// so the first stage reports 0 and the eighth reports 0.875. When the gates step runs as
        /// the ninth call, it reports 8/8 = 1.
        /// </summary>
        const int TotalStages = 8;
        /// <summary>
        /// Shadow strength given to the directional sun that BuildLighting creates.
        /// </summary>
        const float ShadowStrength = 0.55f;
        /// <summary>
        /// Grey level used for both the flat scene ambient and the "_RanCharAmbient" shader global,
        /// whatever the current sun colour is.
        /// </summary>
        internal const float CharAmbient = 0.7058824f;

        /// <summary>
        /// Root of the world that is built now. Build sets it only at the end of a successful run,
        /// Teardown clears it, and the diagnostics read it.
        /// </summary>
        static GameObject current;
        /// <summary>
        /// Static, so OnFirstLoadingScreenDropped fires only on the first ShowUi of the process and
        /// not on later warps.
        /// </summary>
        static bool firstLoadingDropNoted;
        /// <summary>
        /// Running count of builds, used only in the log line.
        /// </summary>
        static int buildCount;
        /// <summary>
        /// Progress counter for Stage. Build resets it to zero.
        /// </summary>
        static int stagesDone;

        /// <summary>
        /// Remembered by BuildEnvironment so that UpgradeEnvironmentWhenReady can later put real
        /// terrain under the same root and remove the fallback ground from it.
        /// </summary>
        static Transform envParent;
        static Vector3 envSpawn;
        /// <summary>
        /// envHasTerrain is true once real terrain exists. NoBundleForThisMap is true once a map is
        /// settled as having none. Either one makes EnvironmentReady true.
        /// </summary>
        static bool envHasTerrain;
        static bool NoBundleForThisMap;

        /// <summary>
        /// Cached copies of the four character shader globals, so that RepublishCharacterLight can
        /// push them again without recomputing them. charLightSet records that they were filled at
        /// least once.
        /// </summary>
        static Vector4 charAmbient;
        static Vector4 charDiffuse;
        static Vector4 charAltAmb;
        static Vector4 charAltDif;
        static bool charLightSet;

        /// <summary>
        /// Character height measured by BuildPlayer. Camera framing, WorldNet, combat and skill
        /// effects all read it later in the same Build.
        /// </summary>
        static float MeasuredHeight;

        /// <summary>
        /// Both markers start far before the first frame and first second, so that they are never
        /// mistaken for a recent teardown or build.
        /// </summary>
        public static int LastTeardownFrame { get; private set; } = -1000;
        public static float LastBuiltRealtime = -100f;

        /// <summary>
        /// Property ids are resolved once and reused on every effect-light publish.
        /// </summary>
        static readonly int FxLightDirId = Shader.PropertyToID("_RanFxLightDir");
        static readonly int FxDiffuseId = Shader.PropertyToID("_RanFxDiffuse");
        static readonly int FxAmbientId = Shader.PropertyToID("_RanFxAmbient");

        /// <summary>
        /// HashSet.Add returns false for a key it already holds, which lets each missing rig
        /// warning log only once per key for the whole process.
        /// </summary>
        static readonly HashSet<int> boardRigWarned = new HashSet<int>();
        static readonly HashSet<int> riderRigWarned = new HashSet<int>();

        /// <summary>
        /// Spawn position: the session's carried position first, then the
        /// gate table, then the origin.
        /// </summary>
        static Vector3 ResolveSpawn()
        {
            // Spawn priority: a position carried by the session wins over the gate table, and the
            // gate table wins over the origin.
            if (GameSession.HasSpawnPosition)
            {
                Debug.Log($"[World] Spawn from the session's carried position: {GameSession.SpawnPosition} " +
                          $"(map {GameSession.MapId}, gate {GameSession.GateId}).");
                return GameSession.SpawnPosition;
            }

            // Looks up the map and gate pair. It only succeeds when the table has that gate for
            // that map.
            if (RanGateTable.TrySpawn(GameSession.MapId, GameSession.GateId, out Vector3 v))
            {
                Debug.Log($"[World] Spawn from gate {GameSession.GateId} of map {GameSession.MapId}: {v}.");
                return v;
            }

            // The world still builds at (0,0,0). With no terrain there, the player lands wherever
            // the fallback plane or navmesh puts them.
            Debug.LogError($"[World] No gate {GameSession.GateId} on map {GameSession.MapId} in the gate " +
                           "table - run 'RAN Mobile/Import Map Gates'. Falling back to the origin.");
            return Vector3.zero;
        }

        /// <summary>
        /// Both values are resolved again on every access from GameSession.MapId, so they follow
        /// the session's map once it changes. An uncatalogued id maps to the fallback name.
        /// </summary>
        static string MapName => RanMapCatalog.Resolve(GameSession.MapId) ?? FallbackMapName;
        static string MapAsset => RanMapCatalog.AssetName(GameSession.MapId) ?? FallbackMapName;

        /// <summary>
        /// Always true, so BuildTouchControls takes the mobile HUD branch.
        /// </summary>
        static bool UseMobileHud => true;

        /// <summary>
        /// Handler for WorldGate.MapChanged. It uses mapId only for logging, the page mark and the
        /// loading title. EnsureBundlesForMap and Build read GameSession.MapId, so the session must
        /// already hold the new map when this runs. The loading screen runs the bundle coroutine,
        /// then RebuildNow, waits on WorldPopulated, then calls ShowUi.
        /// </summary>
        static void Rebuild(int mapId)
        {
            string asset = RanMapCatalog.Resolve(mapId) ?? FallbackMapName;
            Debug.Log($"[World] rebuilding for map {mapId} ({asset}).");
            RanPage.Mark("warp:" + (RanMapCatalog.AssetName(mapId) ?? FallbackMapName));
            RanLoadingScreen.RunAfter(EnsureBundlesForMap(), RanMapNames.Resolve(mapId),
                RebuildNow, WorldPopulated, ShowUi);
        }

        /// <summary>
        /// Enter the game, covered by the loading screen until the opening
        /// world is in, and upgrade the terrain afterwards if it was not
        /// available at build time.
        /// </summary>
        public static void Enter()
        {
            // The loading screen stays up until mobs have arrived, the environment has settled
            // and, when lazy content is on, nothing is still pending for the "self" scope. Build
            // runs synchronously right after the screen is opened. The terrain upgrade coroutine
            // runs alongside as extra work.
            RanPage.Mark("stage:world");
            RanLoadingScreen.Run(RanMapNames.Resolve(GameSession.MapId), null,
                () => WorldPopulated() && EnvironmentReady
                    && (!RanLazyContent.Enabled || !RanLazyContent.HasPending("self")),
                ShowUi);
            Build();
            RanLoadingScreen.StartExtra(UpgradeEnvironmentWhenReady());
        }

        /// <summary>The opening world is in: mobs have arrived and the
        /// spawn queue has drained.</summary>
        static bool WorldPopulated()
        {
            // Needs at least one mob and a drained spawn queue. On a map where no mob arrives this
            // stays false.
            WorldNet w = WorldNet.Instance;
            return w != null && w.MobCount > 0 && w.SpawnQueueDrained;
        }

        static void ShowUi()
        {
            RanPage.Mark("stage:play");
            // Lazy content is told only once that the first loading screen has dropped, because
            // the flag is static and never reset.
            if (RanLazyContent.Enabled && !firstLoadingDropNoted)
            {
                firstLoadingDropNoted = true;
                RanLazyContent.OnFirstLoadingScreenDropped();
            }
            // The HUD canvas may come out of the load hidden, so it is forced visible each time
            // the loading screen hands over to play.
            ReviveHudCanvases();
        }

        /// <summary>
        /// Re-show every 'WorldCanvas' that is inactive or has its Canvas
        /// component disabled after the load.
        /// </summary>
        static void ReviveHudCanvases()
        {
            // Scans every GameObject, inactive ones included, and matches by exact name. Its cost
            // grows with the size of the scene.
            GameObject[] all = Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            int found = 0;
            int revealed = 0;
            foreach (GameObject go in all)
            {
                // Objects named "WorldCanvas" without a Canvas component are not counted.
                if (go == null || go.name != "WorldCanvas") { continue; }
                Canvas c = go.GetComponent<Canvas>();
                if (c == null) { continue; }
                found++;
                // Two separate ways a canvas can be hidden are checked: its own object inactive,
                // or its Canvas component disabled. Only the canvas's own object is activated, so
                // an inactive ancestor stays inactive.
                bool wasHidden = !c.gameObject.activeSelf;
                bool wasOff = !c.enabled;
                if (wasHidden) { c.gameObject.SetActive(true); }
                if (wasOff) { c.enabled = true; }
                if (wasHidden || wasOff) { revealed++; }
            }

            // The warning is logged only when no canvas was found. Nothing is logged when every
            // canvas was already visible.
            if (found == 0)
            {
                Debug.LogWarning("[World] no 'WorldCanvas' anywhere in the scene to re-show.");
                return;
            }
            // Something had to be revealed, so the current root's children are logged to help
            // trace what hid it.
            if (revealed > 0)
            {
                Debug.LogWarning("[World] interface was hidden after the load; " +
                                 $"restored {revealed} of {found} 'WorldCanvas'. " +
                                 $"currentRoot='{(current != null ? current.name : "<null>")}' " +
                                 $"currentChildren={DescribeChildren(current)}");
            }
        }

        /// <summary>
        /// Lists the root's direct children only, for example "[Sun, Player, MainCamera]". It
        /// returns "&lt;null&gt;" for a missing or destroyed root.
        /// </summary>
        static string DescribeChildren(GameObject root)
        {
            if (root == null) return "<null>";
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < root.transform.childCount; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(root.transform.GetChild(i).name);
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Report one build stage up to the loading screen's percentage.
        /// </summary>
        static void Stage(string name)
        {
            // Reports the fraction before counting this stage, so each stage shows the share
            // completed before it started.
            RanLoadingScreen.Report(stagesDone / (float)TotalStages, name);
            stagesDone++;
        }

        /// <summary>
        /// Destroy whatever world is currently built, so a warp can rebuild
        /// one for the map the character landed on, then release the old
        /// map's unused assets a couple of frames later.
        /// </summary>
        public static void Teardown()
        {
            // Recorded first, so anything reading it sees the frame of this teardown even if a
            // later step throws.
            LastTeardownFrame = UnityEngine.Time.frameCount;
            // Per-world state outside the root (summon placeholder, death overlay, buffered
            // packets) is reset before the root is destroyed.
            RanSummonPlaceholder.ResetState();
            RanDeathOverlay.Hide();
            RanUnityClient.Network.PacketHandler.Instance?.ClearBuffer();
            Debug.LogWarning($"[World] Teardown: destroying '{(current != null ? current.name : "<null>")}'.");
            if (current != null)
            {
                // Destroy is deferred to the end of the frame. Deactivating first hides the old
                // world at once and stops its scripts from updating in the meantime.
                current.SetActive(false);
                Object.Destroy(current);
            }
            // Cleared even when there was no root, so a following Build starts from a known state.
            current = null;
            // Caches that hold the old map's animations, effect prefabs and audio clips are
            // flushed, so the asset sweep can release them.
            RanSkillAnimation.FlushCache();
            RanSkillEffects.FlushPrefabCache();
            if (RanAudioManager.HasInstance) { RanAudioManager.Instance.FlushClipCaches(); }
            // Lite pages also trim lazy content, effect textures and gesture animations.
            if (RanPage.IsLite)
            {
                if (RanLazyContent.Enabled) { RanLazyContent.OnTeardown(); }
                RanCharEffectManifest.TrimTextureCache();
                RanGestureAnimation.FlushForTeardown();
            }
            // Asset unloading must wait until the destroyed objects are really gone, so it is
            // scheduled rather than done here.
            UnloadNextFrame();
        }

        /// <summary>
        /// Lives outside the world root: the sweep must outlive Teardown.
        /// </summary>
        static AssetUnloader unloadHost;

        /// <summary>
        /// The host is created lazily on first use. DontDestroyOnLoad keeps it alive across scene
        /// loads and outside the world root that Teardown destroys.
        /// </summary>
        static void UnloadNextFrame()
        {
            if (unloadHost == null)
            {
                var host = new GameObject("[RanAssetUnloader]");
                Object.DontDestroyOnLoad(host);
                unloadHost = host.AddComponent<AssetUnloader>();
            }
            unloadHost.Schedule();
        }

        /// <summary>
        /// Coroutine host for the deferred unused-asset sweep.
        /// </summary>
        sealed class AssetUnloader : MonoBehaviour
        {
            /// <summary>
            /// Collapses repeated Schedule calls into one sweep. Two teardowns before a sweep
            /// finishes produce a single sweep.
            /// </summary>
            bool queued;

            /// <summary>
            /// Returns at once if a sweep is already queued or running. A call made during a sweep
            /// is absorbed by that sweep.
            /// </summary>
            public void Schedule()
            {
                if (queued) { return; }
                queued = true;
                StartCoroutine(Sweep());
            }

            /// <summary>
            /// Waits two frames so the objects destroyed at teardown are gone before
            /// Resources.UnloadUnusedAssets scans for unreferenced assets. A garbage collection
            /// follows, and the elapsed real time is logged in milliseconds.
            /// </summary>
            IEnumerator Sweep()
            {
                yield return null;
                yield return null;
                float started = Time.realtimeSinceStartup;
                yield return Resources.UnloadUnusedAssets();
                System.GC.Collect();
                Debug.Log($"[World] Unloaded unused assets in "
                          + $"{(Time.realtimeSinceStartup - started) * 1000f:N0} ms.");
                // Reset only after the unload and collection have both finished.
                queued = false;
            }
        }

        /// <summary>
        /// Teardown followed by Build, run by the loading screen once the
        /// new map's bundles are in.
        /// </summary>
        static void RebuildNow()
        {
            // Teardown has to come first: it clears current and the caches before Build makes the
            // new root.
            Teardown();
            Build();
        }

        public static GameObject Build()
        {
            // Timestamp and counters are set before any stage, so a build that fails partway is
            // still recorded.
            LastBuiltRealtime = UnityEngine.Time.realtimeSinceStartup;
            buildCount++;
            stagesDone = 0;
            Debug.LogWarning($"[World] Build #{buildCount} starting for map {GameSession.MapId}.");
            // UI input needs an EventSystem. One is created only if none exists.
            EnsureEventSystem();
            // Must run before BuildCamera, because it disables every camera that renders to the
            // screen and would otherwise also disable the new MainCamera.
            ClearLobbyLeftovers();

            // One root per map, so a warp can tear the world down and build
            // another.
            var root = new GameObject("World");

            // Every stage is its own try-block, so one failure cannot leave
            // the rest of the world unbuilt.
            Vector3 spawn = ResolveSpawn();

            // Terrain or fallback plane, lighting and gate markers. The spawn point places the
            // fallback plane 5 units below the player.
            Step("environment", () => { BuildEnvironment(root.transform, spawn); BuildGateVisualizers(root.transform); });
            Stage("character");
            // Not wrapped in Step, so an exception here stops Build. A null player makes Build
            // report 100% and return before current is set and before MapChanged is subscribed.
            GameObject player = BuildPlayer(root.transform, spawn);
            if (player == null)
            {
                Debug.LogWarning("[World] Could not build the player character; world is empty.");
                RanLoadingScreen.Report(1f, "world");
                return root;
            }

            // The camera stages need the player, so they come after the null check.
            Stage("camera");
            ThirdPersonCamera camera = BuildCamera(root.transform);
            RanSoftLook.Apply();
            // Framing uses MeasuredHeight, which BuildPlayer has just set for this character.
            camera.FrameFor(MeasuredHeight);
            camera.SetTarget(player.transform);

            // The sky dome is built after the camera because it takes that Camera.
            RanSkyDome.Build(root.transform, camera.GetComponent<Camera>(), MapAsset);

            // Movement steers relative to the camera's transform.
            PlayerMovement movement = player.GetComponent<PlayerMovement>();
            movement.SetCamera(camera.transform);

            root.AddComponent<RemotePlayerManager>();

            RanGroundDrops.Attach(root.transform, player.transform);

            // The mob listener gets the camera and character height, which it uses for its spawned
            // mobs and the player reference.
            Step("mob listener", () => WorldNet.Attach(root.transform, camera.GetComponent<Camera>(), MeasuredHeight, player.transform));

            // Stays null if the combat step throws. Auto bot and touch controls then receive null,
            // and BuildTouchControls skips binding the attack button.
            CombatController combat = null;
            Step("combat", () => combat = CombatController.Attach(root.transform, player.transform,
                                           camera.GetComponent<Camera>(), MeasuredHeight));
            Step("auto bot", () => RanAutoBot.Attach(root.transform, player.transform, combat, WorldNet.Instance));

            // Stays null if its step fails. The skill cast handler checks it before starting a
            // cast.
            RanSkillEffects skillEffects = null;
            Step("skill effects", () => skillEffects = RanSkillEffects.Attach(root.transform,
                                           player.transform, MeasuredHeight));

            // Without a canvas the gates step is skipped, so a failed HUD also means no gate UI.
            Canvas worldCanvas = null;
            Step("touch controls", () => worldCanvas = BuildTouchControls(root.transform, movement,
                                           combat, skillEffects));
            if (worldCanvas != null)
                Step("gates", () => WorldGate.Attach(root.transform, worldCanvas));
            // current is set only here, after every stage has run.
            current = root;
            // Removing before adding keeps exactly one subscription across repeated builds.
            // Removing a handler that is not subscribed does nothing.
            WorldGate.MapChanged -= Rebuild;
            WorldGate.MapChanged += Rebuild;

            // Counts every transform under the canvas, inactive ones included, as a rough size of
            // the HUD for the log.
            int uiObjects = worldCanvas != null ? worldCanvas.GetComponentsInChildren<Transform>(true).Length : 0;
            Debug.LogWarning($"[World] Ready(diag4). '{GameSession.Name}' at map {GameSession.MapId} " +
                             $"({MapName}) gate {GameSession.GateId}, " +
                             $"canvasName='{(worldCanvas != null ? worldCanvas.name : "<null>")}' " +
                             $"canvasParent='{(worldCanvas != null && worldCanvas.transform.parent != null ? worldCanvas.transform.parent.name : "<none>")}' " +
                             $"canvas={worldCanvas != null} " +
                             $"canvasActive={worldCanvas != null && worldCanvas.isActiveAndEnabled} " +
                             $"sorting={(worldCanvas != null ? worldCanvas.sortingOrder : -1)} " +
                             $"uiObjects={uiObjects} " +
                             $"hud={RanHudMobile.Instance != null} " +
                             $"| {DescribeInactive(worldCanvas)}");
            // Reports full progress. The loading screen still waits on its own readiness check
            // before it drops.
            RanLoadingScreen.Report(1f, "waiting for the world");
            // Lobby ambience stops and the map's background music starts. 1.5 is passed as the
            // second argument.
            RanAudioManager.Instance.StopAmbience();
            RanAudioManager.Instance.PlayMapBGM(GameSession.MapId, 1.5f);
            return root;
        }

        /// <summary>
        /// Gives the first reason a canvas is not live: no canvas, component disabled, or the
        /// nearest inactive object walking up from the canvas itself.
        /// </summary>
        static string DescribeInactive(Canvas canvas)
        {
            if (canvas == null) { return "no canvas"; }
            if (canvas.isActiveAndEnabled) { return "canvas is live"; }
            if (!canvas.enabled) { return "the Canvas COMPONENT is disabled"; }
            for (Transform t = canvas.transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return $"first inactive object up the chain: '{t.name}' " +
                           $"(parent '{(t.parent != null ? t.parent.name : "<scene root>")}')";
                }
            }
            return "component enabled and every ancestor active, yet not live";
        }

        /// <summary>
        /// Reports the stage and then runs its body. An exception is only logged, so later stages
        /// still run and any value the body was meant to assign keeps its previous value.
        /// </summary>
        static void Step(string name, System.Action body)
        {
            Stage(name);
            try { body(); }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[World] stage '{name}' FAILED - the rest of the world is " +
                                 $"still being built.\n{e}");
            }
        }

        /// <summary>
        /// Remove what the character lobby left behind: its preview
        /// instances, its named stage objects, and cameras that render to
        /// the screen.
        /// </summary>
        static void ClearLobbyLeftovers()
        {
            // DestroyImmediate is used so the preview objects are gone before the name search
            // below and before the world is built in this same frame.
            foreach (CP lingering in Object.FindObjectsByType<CP>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Object.DestroyImmediate(lingering.gameObject);
            }

            // Lobby objects are matched by exact name. An object with any other name survives.
            string[] leftoverNames =
            {
                "CharacterPreviewScene",
                "CharacterPreviewCamera",
                "CharacterPreviewKeyLight",
                "CharacterPreviewFillLight",
            };
            foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (leftoverNames.Contains(go.name)) { Object.DestroyImmediate(go); }
            }

            // Camera.allCameras lists enabled cameras only. Cameras with a render texture are
            // kept, and every camera drawing to the screen is disabled.
            foreach (Camera cam in Camera.allCameras)
            {
                if (cam.targetTexture == null) { cam.gameObject.SetActive(false); }
            }
        }

        /// <summary>
        /// Place the gate prefab at every gate trigger on this map.
        /// </summary>
        static void BuildGateVisualizers(Transform parent)
        {
            // A map with no gate entries gets no visualiser container at all.
            IReadOnlyList<RanGateTable.Gate> gates = RanGateTable.ForMap(GameSession.MapId);
            if (gates == null || gates.Count == 0) { return; }

            var vizRoot = new GameObject("GateVisualizers");
            vizRoot.transform.SetParent(parent, false);

            // Loaded once for all gates. If it is missing, the container is still created but
            // stays empty.
            GameObject gatePrefab = RanMapBundles.Load<GameObject>("Effects/world_gate");

            foreach (RanGateTable.Gate g in gates)
            {
                if (gatePrefab != null) {
                    GameObject gateInst = Object.Instantiate(gatePrefab);
                    gateInst.name = $"Gate {g.GateId} Area";
                    gateInst.transform.SetParent(vizRoot.transform, false);
                    // Placed at the trigger's centre, raised 0.05 in Y.
                    gateInst.transform.position = new Vector3(g.Trigger.center.x, g.Trigger.center.y + 0.05f, g.Trigger.center.z);
                }
            }
        }

        /// <summary>
        /// Either the real terrain path (terrain, pieces, water, grass, effects, lighting) or a
        /// flat fallback with a reference grid and lighting. Only the terrain path sets
        /// envHasTerrain.
        /// </summary>
        static void BuildEnvironment(Transform parent, Vector3 spawn)
        {
            // Reset on every build, so state from the previous map cannot make EnvironmentReady
            // true early.
            envParent = parent;
            envSpawn = spawn;
            envHasTerrain = false;
            NoBundleForThisMap = false;
            if (TryBuildTerrain(parent))
            {
                envHasTerrain = true;
                BuildMapPieces(parent);
                BuildMapWater(parent);
                RanGrassField.Build(parent, MapAsset);
                BuildPlacedEffects(parent);
                BuildLighting(parent);
                return;
            }

            Debug.LogWarning($"[World] No terrain prefab for '{MapName}'; standing on the fallback plane. " +
                             "Run RAN Mobile > World > Build Terrain Prefab (All Maps).");

            // Fallback ground: a plane 5 units below spawn on the ground layer. The Plane
            // primitive carries its own collider.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            ground.layer = GroundLayer;
            ground.transform.SetParent(parent, false);
            ground.transform.position = new Vector3(spawn.x, spawn.y - 5f, spawn.z);
            ground.transform.localScale = new Vector3(GroundSize, 10f, GroundSize);
            // Uses the URP Lit shader, or Standard when URP Lit is not found.
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"))
            { color = new Color(0.26f, 0.29f, 0.24f) };
            ground.GetComponent<MeshRenderer>().sharedMaterial = m;

            // The grid sits under its own container so the upgrade path can remove it by name.
            var gridRoot = new GameObject("GridOverlay");
            gridRoot.transform.SetParent(parent, false);
            DrawReferenceGrid(gridRoot.transform, spawn);

            // Lighting is built here too, so the fallback world is lit. The later terrain upgrade
            // does not build lighting again.
            BuildLighting(parent);
        }

        /// <summary>
        /// True once the scene has what it is going to have - a real terrain
        /// built, or a settled decision that this map has none.
        /// </summary>
        public static bool EnvironmentReady => envHasTerrain || NoBundleForThisMap;

        /// <summary>
        /// Make sure the shared stage bundles and this map's bundles are
        /// loaded before a warp rebuilds the world.
        /// </summary>
        static IEnumerator EnsureBundlesForMap()
        {
            // Shared stage bundles load first. Under lazy content, mob pins and pre-warp content
            // are released before the new map's bundles are requested.
            yield return RanMapBundles.EnsureStage(false);
            if (RanLazyContent.Enabled)
            {
                WorldNet.ReleaseMobPinsForWarp();
                RanLazyContent.PreWarpRelease();
            }
            yield return RanMapBundles.Ensure(MapAsset);
        }

        /// <summary>
        /// Replace the fallback plane with the map's own terrain once its
        /// bundle turns out to hold it. Marks the map as having no terrain
        /// when the bundle or the terrain prefab is missing.
        /// </summary>
        public static IEnumerator UpgradeEnvironmentWhenReady()
        {
            // Clears the "no terrain" verdict and exits at once when terrain already exists, so
            // EnvironmentReady then rests on envHasTerrain.
            NoBundleForThisMap = false;
            if (envHasTerrain) { yield break; }

            yield return RanMapBundles.EnsureStage(false);
            yield return RanMapBundles.Ensure(MapAsset);

            // Checked again after the waits, because state can change while bundles load. A build
            // may have produced terrain, or the root may be gone; Unity's null check is also true
            // for destroyed objects.
            if (envHasTerrain) { yield break; }
            if (envParent == null) { yield break; }
            // A bundle that is still not ready settles the map as terrainless. That makes
            // EnvironmentReady true, and the player keeps the fallback ground.
            if (!RanMapBundles.Ready(MapAsset))
            {
                Debug.LogWarning($"[World] ไม่มีก้อนฉากของ '{MapAsset}' ยืนบนพื้นเปล่าต่อ");
                NoBundleForThisMap = true;
                yield break;
            }
            // Same verdict when the bundle is ready but contains no terrain prefab.
            if (!TryBuildTerrain(envParent))
            {
                Debug.LogWarning($"[World] ยังหาพื้นของ '{MapAsset}' ไม่เจอ ยืนบนพื้นเปล่าต่อ");
                NoBundleForThisMap = true;
                yield break;
            }

            // The navigation mesh is loaded late here too, so the already
            // spawned player is snapped onto it.
            var late = RanNavMesh.Load(MapAsset);
            var player = PlayerMovement.LocalPlayer;
            if (late != null && player != null)
                player.SetNavMesh(late, player.transform.position);
            else if (late == null)
                RanPage.Mark("navmesh-late-null:" + MapAsset);

            // Only the fallback "Ground" and "GridOverlay" children are removed. Iterating
            // backwards by index keeps the indices valid if children are detached.
            for (int i = envParent.childCount - 1; i >= 0; i--)
            {
                Transform child = envParent.GetChild(i);
                if (child.name == "Ground" || child.name == "GridOverlay")
                    Object.Destroy(child.gameObject);
            }

            // The flag is set before the extras are built, so EnvironmentReady turns true even if
            // a later call throws.
            envHasTerrain = true;
            BuildMapPieces(envParent);
            BuildMapWater(envParent);
            RanGrassField.Build(envParent, MapAsset);
            BuildPlacedEffects(envParent);
            Debug.Log($"[World] สลับพื้นเปล่าเป็นฉากจริงของ '{MapAsset}' แล้ว");
        }

        internal static GameObject ProbeBuildEnvironment(string mapAsset)
        {
            return null;
        }

        static bool TryBuildTerrain(Transform parent)
        {
            // Prefabs are looked up by name: "World/<asset>_Terrain". A missing prefab returns
            // false with nothing added.
            GameObject prefab = RanMapBundles.LoadPrefab("World/" + MapAsset + "_Terrain");
            if (prefab == null) { return false; }
            var terrain = Object.Instantiate(prefab, parent);
            terrain.name = MapAsset + "_Terrain";
            terrain.transform.localPosition = Vector3.zero;
            terrain.transform.localRotation = Quaternion.identity;
            // The terrain is mirrored along X. Pieces and water are instantiated with scale one.
            terrain.transform.localScale = new Vector3(-1f, 1f, 1f);
            // Moves the terrain onto the ground layer and adds a MeshCollider to every mesh that
            // has no collider, so the character can stand on it.
            EnsureGroundLayer(terrain, GroundLayer);
            // Hands the new terrain and the map asset name to RanLandLight.ConvertTerrain.
            RanLandLight.ConvertTerrain(terrain, MapAsset);
            Debug.Log($"[World] Loaded terrain '{MapName}' from prefab.");
            return true;
        }

        /// <summary>
        /// The map's placed static objects, exported as one prefab and
        /// imported as one bundle like the terrain. Absent for maps that
        /// have no props.
        /// </summary>
        static void BuildMapPieces(Transform parent)
        {
            // Pieces come from "World/<asset>_Pieces". A missing prefab is logged as a map without
            // props and is not an error.
            GameObject prefab = RanMapBundles.LoadPrefab("World/" + MapAsset + "_Pieces");
            if (prefab == null)
            {
                Debug.Log($"[World] No map pieces for '{MapName}'; the map has no props. " +
                          "Run pis_export.py, then RAN Mobile > Build Map Pieces.");
                return;
            }

            var pieces = Object.Instantiate(prefab, parent);
            pieces.name = MapAsset + "_Pieces";
            pieces.transform.localPosition = Vector3.zero;
            pieces.transform.localRotation = Quaternion.identity;
            pieces.transform.localScale = Vector3.one;
            // Only the layer is set here. Unlike the terrain, pieces get no collider added.
            SetLayerRecursive(pieces, GroundLayer);

            // Every piece renderer, inactive ones included, has shadow casting turned off.
            foreach (Renderer r in pieces.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            RanLandLight.ConvertPieces(pieces, MapAsset);

            int meshes = pieces.GetComponentsInChildren<MeshFilter>(true).Length;
            Debug.Log($"[World] Loaded {meshes} placed object(s) for '{MapName}'.");
        }

        /// <summary>
        /// The map's water surface meshes, parented under the map root.
        /// </summary>
        static void BuildMapWater(Transform parent)
        {
            // Water is optional and stays on its prefab's own layer, without added colliders.
            GameObject prefab = RanMapBundles.LoadPrefab("World/" + MapAsset + "_Water");
            if (prefab == null) { return; }

            var water = Object.Instantiate(prefab, parent);
            water.name = MapAsset + "_Water";
            water.transform.localPosition = Vector3.zero;
            water.transform.localRotation = Quaternion.identity;
            water.transform.localScale = Vector3.one;

            int surfaces = water.GetComponentsInChildren<MeshFilter>(true).Length;
            Debug.Log($"[World] Loaded {surfaces} water surface(s) for '{MapName}'.");
        }

        /// <summary>
        /// Instantiate every effect placed on the map, each a child of a
        /// dedicated container. Effects without a prefab are skipped and
        /// listed, not treated as an error.
        /// </summary>
        static void BuildPlacedEffects(Transform parent)
        {
            // Reads the map from the session. The overload takes an explicit map id.
            BuildPlacedEffects(parent, GameSession.MapId);
        }

        static void BuildPlacedEffects(Transform parent, int mapId)
        {
            IReadOnlyList<RanEffectTable.Placement> effects = RanEffectTable.For(mapId);
            // An empty placement list creates no container.
            if (effects.Count == 0) { return; }

            var geff = new GameObject("Effects");
            geff.transform.SetParent(parent, false);

            int placed = 0;
            // A set, so an effect name missing from many placements is listed once.
            var missing = new HashSet<string>();
            foreach (RanEffectTable.Placement p in effects)
            {
                GameObject prefab = RanMapBundles.Load<GameObject>("Effects/" + p.EffectName);
                // A placement with no prefab is skipped and counted as missing. The rest are still
                // placed.
                if (prefab == null) { missing.Add(p.EffectName); continue; }
                GameObject fx = Object.Instantiate(prefab, geff.transform);
                fx.name = p.EffectName + " " + p.Name;
                fx.transform.localPosition = p.Position;
                fx.transform.localRotation = p.Rotation;
                fx.transform.localScale = p.Scale;
                placed++;
            }

            // Effects also go on the ground layer, and their mesh objects get MeshColliders like
            // the terrain.
            EnsureGroundLayer(geff, GroundLayer);
            Debug.Log($"[World] Placed {placed} effect(s) on map {mapId}.");
            if (missing.Count > 0)
            {
                Debug.Log($"[World] No prefab yet for: {string.Join(", ", missing)}. " +
                          "Run 'RAN Mobile/Build Placed Effects'.");
            }
        }

        /// <summary>
        /// Recursive over the whole hierarchy. A MeshCollider is added only to objects with a
        /// MeshFilter and no collider, so calling it twice does not add a second one.
        /// </summary>
        static void EnsureGroundLayer(GameObject go, int layer)
        {
            go.layer = layer;
            if (go.GetComponent<MeshFilter>() != null && go.GetComponent<Collider>() == null)
            {
                go.AddComponent<MeshCollider>();
            }
            foreach (Transform child in go.transform)
            {
                EnsureGroundLayer(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Layer only. No colliders are added.
        /// </summary>
        static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayerRecursive(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Creates the directional sun and sets flat ambient mode. The sun's colour and direction
        /// come from the map's noon and night entries in the sun table.
        /// </summary>
        static void BuildLighting(Transform parent)
        {
            int mapId = GameSession.MapId;
            RanSunTable.Sun noon = RanSunTable.Noon(mapId);
            RanSunTable.Sun night = RanSunTable.Night(mapId);

            var sun = new GameObject("Sun");
            sun.transform.SetParent(parent, false);
            var light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            light.shadows = RanSoftLook.SunShadows;
            light.shadowStrength = ShadowStrength;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;

            bool cycles = RanSunTable.Cycles(mapId);
            // Maps that cycle start at the current day factor. Fixed maps use 1, the full noon
            // value.
            float baseFact = cycles ? RanDayNight.BaseFactNow : 1f;
            // Whatever sky dome exists at this moment. On a fresh build the environment stage runs
            // before Build creates the sky dome.
            RanSkyDome sky = Object.FindAnyObjectByType<RanSkyDome>();
            ApplyWorldLight(light, noon, night, sky, baseFact);
            if (cycles)
            {
                // Cycling maps get a driver component on the sun, which receives the light, both
                // suns and the sky. Fixed maps keep the single application above.
                sun.AddComponent<RanDayNightDriver>().Init(light, noon, night, sky);
                Debug.Log($"[World] map {mapId} runs the day/night cycle (Thai clock, " +
                          $"now baseFact {baseFact:F2} at {RanDayNight.ThaiHour:F1}h).");
                return;
            }
            Debug.Log($"[World] map {mapId} keeps a fixed daytime (no day/night cycle).");
        }

        /// <summary>
        /// Apply the sun blended between noon and night by
        /// <paramref name="baseFact"/> to the light, ambient, sky and the
        /// character/effect shader globals.
        /// </summary>
        internal static void ApplyWorldLight(Light light, RanSunTable.Sun noon, RanSunTable.Sun night,
            RanSkyDome sky, float baseFact)
        {
            // baseFact is clamped to 0..1, where 0 is night and 1 is noon in BlendSun. On maps
            // without a cycle the blend always uses 1.
            baseFact = Mathf.Clamp01(baseFact);
            bool cycles = RanSunTable.Cycles(GameSession.MapId);
            float fact = cycles ? baseFact : 1f;
            RanSunTable.Sun cur = BlendSun(noon, night, fact);
            // Neither sun is valid, so a default warm sun is used. It is also copied into noon and
            // night, so Publish and the globals all see the same values.
            if (!cur.Valid)
            {
                cur = new RanSunTable.Sun
                {
                    Direction = new Vector3(-1f, -2f, 2f).normalized,
                    Diffuse = new Color(0.935f, 0.885f, 0.809f),
                    Ambient = new Color(0.358f, 0.329f, 0.296f),
                    Valid = true,
                };
                noon = night = cur;
            }

            RanLandLight.MapLights mapLights = RanLandLight.For(MapAsset);
            // Night is passed only for cycling maps; fixed maps publish noon twice. The last flag
            // comes from the map's land lights and is false when it has none.
            RanLandLight.Publish(noon, cycles ? night : noon, fact, mapLights != null && mapLights.WhenDayPointOff);

            // The light points along the sun direction. Its colour is the diffuse at full alpha
            // and intensity 1.
            light.transform.rotation = Quaternion.LookRotation(cur.Direction.normalized);
            light.color = new Color(cur.Diffuse.r, cur.Diffuse.g, cur.Diffuse.b, 1f);
            light.intensity = 1f;
            // Scene ambient is the fixed character grey, not the sun's ambient colour.
            SetAmbient(new Color(CharAmbient, CharAmbient, CharAmbient, 1f));
            // The sky gets the day factor of the current clock, not the blend used above.
            RanSkyDome.ApplyDayFactor(RanDayNight.BaseFactNow);
            PublishCharacterLight(cur);
            PublishEffectLight(cur);
            RanSequenceEffect.NightAndDay = cycles;
            // True when the factor is past halfway toward noon: 0.7 gives true, 0.3 gives false.
            RanSequenceEffect.LightsOff = baseFact > 0.5f;
        }

        static void SetAmbient(Color ambient)
        {
            RenderSettings.ambientLight = ambient;
        }

        static void PublishEffectLight(RanSunTable.Sun cur)
        {
            // Uses the default direction when the sun is invalid or its direction is almost zero
            // (squared length up to 0.0001), because normalising a zero vector gives nothing
            // usable. The direction is published negated.
            Vector3 dir = cur.Valid && cur.Direction.sqrMagnitude > 0.0001f
                ? cur.Direction.normalized
                : new Vector3(-1f, -2f, 2f).normalized;
            Color diffuse = cur.Valid ? cur.Diffuse : new Color(1f, 0.97f, 0.92f);
            Color ambient = cur.Valid ? cur.Ambient : new Color(0.34f, 0.33f, 0.31f);
            Shader.SetGlobalVector(FxLightDirId, -dir);
            Shader.SetGlobalColor(FxDiffuseId, diffuse);
            Shader.SetGlobalColor(FxAmbientId, ambient);
        }

        /// <summary>
        /// Colours are interpolated from night to noon by the factor, and the direction is always
        /// noon's. Example: night diffuse 0.2 and noon 1.0 at factor 0.25 give 0.2 + 0.8 × 0.25 =
        /// 0.4. When either sun is invalid, the other is returned unchanged.
        /// </summary>
        static RanSunTable.Sun BlendSun(RanSunTable.Sun noon, RanSunTable.Sun night, float baseFact)
        {
            if (!night.Valid) { return noon; }
            if (!noon.Valid) { return night; }
            return new RanSunTable.Sun
            {
                Direction = noon.Direction,
                Diffuse = Color.Lerp(night.Diffuse, noon.Diffuse, baseFact),
                Ambient = Color.Lerp(night.Ambient, noon.Ambient, baseFact),
                Valid = true,
            };
        }

        /// <summary>
        /// Derives the alternate set from the sun. With ambient 0.358 and diffuse 0.935 on red,
        /// AltAmb is 0.358 × 1.2 + 0.935 × 0.2 ≈ 0.617 and AltDif is 0.935 × 0.6 = 0.561.
        /// </summary>
        static void PublishCharacterLight(RanSunTable.Sun cur)
        {
            Color diffuse = cur.Diffuse;
            Color ambient = cur.Ambient;
            charAmbient = new Vector4(CharAmbient, CharAmbient, CharAmbient, 1f);
            charDiffuse = new Vector4(diffuse.r, diffuse.g, diffuse.b, 1f);
            charAltAmb = new Vector4(ambient.r * 1.2f + diffuse.r * 0.2f,
                                     ambient.g * 1.2f + diffuse.g * 0.2f,
                                     ambient.b * 1.2f + diffuse.b * 0.2f, 1f);
            charAltDif = new Vector4(diffuse.r * 0.6f, diffuse.g * 0.6f, diffuse.b * 0.6f, 1f);
            charLightSet = true;
            SetCharGlobals();
        }

        /// <summary>
        /// Sets the global character shader vectors, by property name, to the cached values.
        /// </summary>
        static void SetCharGlobals()
        {
            Shader.SetGlobalVector("_RanCharAmbient", charAmbient);
            Shader.SetGlobalVector("_RanCharDiffuse", charDiffuse);
            Shader.SetGlobalVector("_RanCharAltAmb", charAltAmb);
            Shader.SetGlobalVector("_RanCharAltDif", charAltDif);
        }

        /// <summary>
        /// Does nothing when no world network exists, or when no light has been computed yet.
        /// </summary>
        public static void RepublishCharacterLight()
        {
            if (WorldNet.Instance == null) { return; }
            if (charLightSet) { SetCharGlobals(); }
        }

        /// <summary>
        /// Zeroes ambient and diffuse only. The Alt vectors and the cached values are left as they
        /// are, and the scene ambient gets a fixed grey.
        /// </summary>
        public static void ClearCharacterLight()
        {
            Shader.SetGlobalVector("_RanCharAmbient", Vector4.zero);
            Shader.SetGlobalVector("_RanCharDiffuse", Vector4.zero);
            SetAmbient(new Color(0.578f, 0.561f, 0.527f));
        }

        /// <summary>
        /// With half = 2000 and step 100, i runs 0..40, which gives 41 lines per axis (82
        /// LineRenderers). They cover 4000 × 4000 around the spawn, 0.4 above it, and all share one
        /// material.
        /// </summary>
        static void DrawReferenceGrid(Transform parent, Vector3 spawn)
        {
            float half = 2000f;
            var material = new Material(Shader.Find("Sprites/Default"));
            for (int i = 0; i <= 40; i++)
            {
                float offset = -half + i * 100f;
                CreateLine(parent, material,
                    new Vector3(spawn.x + offset, spawn.y + 0.4f, spawn.z - half),
                    new Vector3(spawn.x + offset, spawn.y + 0.4f, spawn.z + half));
                CreateLine(parent, material,
                    new Vector3(spawn.x - half, spawn.y + 0.4f, spawn.z + offset),
                    new Vector3(spawn.x + half, spawn.y + 0.4f, spawn.z + offset));
            }
        }

        /// <summary>
        /// Each line is a two-point world-space LineRenderer, white at 10% alpha, with shadows off.
        /// </summary>
        static void CreateLine(Transform parent, Material material, Vector3 a, Vector3 b)
        {
            var go = new GameObject("GridLine");
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.widthMultiplier = 1.2f;
            line.positionCount = 2;
            line.SetPosition(0, a);
            line.SetPosition(1, b);
            var color = new Color(1f, 1f, 1f, 0.1f);
            line.startColor = color;
            line.endColor = color;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.useWorldSpace = true;
        }

        static GameObject BuildPlayer(Transform parent, Vector3 spawn)
        {
            // Without a session character, appearance falls back to index 0 for sex, class, face
            // and hair.
            int sex = GameSession.HasCharacter ? GameSession.Sex : 0;
            int classIndex = GameSession.HasCharacter ? GameSession.ClassIndex : 0;
            int face = GameSession.HasCharacter ? GameSession.Face : 0;
            int hair = GameSession.HasCharacter ? GameSession.Hair : 0;

            GameObject model;
            List<RanLazyContent.MissKey> misses = null;
            // The scope collects assets that lazy content could not supply while assembling. The
            // list is copied inside the using block, before the scope is disposed.
            using (RanLazyContent.MissScope scope = RanLazyContent.BeginScope("self", 0))
            {
                model = CharacterAssembler.Assemble(sex, classIndex, face, hair,
                    GameSession.WeaponMid, GameSession.UpperMid, GameSession.LowerMid, GameSession.FootMid,
                    GameSession.HairColor, GameSession.UpperSid, GameSession.LowerSid, GameSession.FootSid,
                    GameSession.WeaponSid, RanVehicleClient.VehMid, RanVehicleClient.VehSid, RanVehicleClient.IsRiding,
                    GameSession.HeadMid, GameSession.HeadSid,
                    GameSession.LookAt(3).Item1, GameSession.LookAt(3).Item2,
                    GameSession.HeldAt(6).AppearanceId.Item1, GameSession.HeldAt(6).AppearanceId.Item2,
                    GameSession.WornAt(19).AppearanceId.Item1, GameSession.WornAt(19).AppearanceId.Item2,
                    null);
                if (RanLazyContent.Enabled && scope.Count > 0)
                {
                    misses = new List<RanLazyContent.MissKey>(scope.Misses);
                }
            }
            // Nothing is created when assembly fails, so Build gets null and returns early.
            if (model == null) { return null; }

            var player = new GameObject("Player");
            player.tag = "Player";
            player.transform.SetParent(parent, false);
            player.transform.position = spawn;
            // The model is zeroed under the Player object, so the Player's position is the
            // character's position.
            model.transform.SetParent(player.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.name = "Model";
            RanAirborneLift.Attach(player, GameSession.ChaNum);
            RanGradeGlow.Attach(player, RanGradeGlow.GradePack.FromGameSession());
            RanEffSkin.AttachSelf(player);

            // A height of 0.01 or less (no usable renderers) falls back to 170.
            float height = MeasureHeight(model);
            if (height <= 0.01f)
            {
                height = 170f;
                Debug.LogWarning("[World] Could not measure the character; using a default capsule height.");
            }

            // Capsule sizes scale with the height. At 170 the radius is 27.2, the step offset
            // 37.4, the skin width 1.7 and the centre 85. The minimums of 1, 0.3 and 0.01 apply to
            // very small models.
            var controller = player.AddComponent<CharacterController>();
            controller.height = height;
            controller.radius = Mathf.Max(1f, height * 0.16f);
            controller.center = new Vector3(0f, height * 0.5f, 0f);
            controller.slopeLimit = 50f;
            controller.stepOffset = Mathf.Max(0.3f, height * 0.22f);
            controller.skinWidth = Mathf.Max(0.01f, height * 0.01f);

            Animator animator = model.GetComponent<Animator>();
            if (animator == null) animator = model.AddComponent<Animator>();
            GameSession.OwnedItem held = GameSession.HeldAt(6);
            // The left-hand argument comes from the item held in slot 6. The remaining arguments
            // are the riding flag, class -1 and vehicle 0/0.
            RuntimeAnimatorController locomotion = LoadLocomotionController(sex, GameSession.WeaponMid,
                GameSession.WeaponSid, held.MainId, held.SubId, RanVehicleClient.IsRiding, -1, 0, 0);
            if (locomotion != null)
            {
                animator.runtimeAnimatorController = locomotion;
            }
            else
            {
                Debug.LogWarning("[World] No locomotion controller found; run RAN Mobile > Build Locomotion Clips.");
            }
            // Root motion is off, so only PlayerMovement moves the character.
            animator.applyRootMotion = false;

            var movement = player.AddComponent<PlayerMovement>();
            movement.SetAnimator(animator);
            movement.ScaleTo(height);
            // The player collides and grounds only against GroundLayer.
            movement.SetGroundMask(1 << GroundLayer);

            // With a navmesh, movement stays on its cells. Without one, the player walks on
            // terrain colliders only.
            RanNavMesh navMesh = RanNavMesh.Load(MapAsset);
            if (navMesh != null)
            {
                movement.SetNavMesh(navMesh, player.transform.position);
                Debug.Log($"[World] Navigation mesh for '{MapName}': {navMesh.CellCount} cells; " +
                          "walking is bounded by the level's own walkable surface.");
            }
            else
            {
                Debug.Log($"[World] No navigation mesh exported for '{MapName}'; standing on terrain colliders. " +
                          "Run navmesh_export.py to add one.");
            }

            player.AddComponent<PlayerStateReporter>();
            PlayerNameplate nameplate = PlayerNameplate.Attach(player, height, GameSession.Name,
                GameSession.School, true, RanOuterState.IsGm);
            nameplate.SetRidingBoard(RanVehicleClient.IsRiding && RanVehicleClient.IsBoard);
            nameplate.SetTitle(RanTitleClient.MyTitleText());
            // Set only once the player is fully built. Build reads it straight after this returns.
            MeasuredHeight = height;

            // Lazy assets that missed during assembly trigger a redress of the player once they
            // arrive.
            if (misses != null)
            {
                RanLazyContent.WhenReady("self", misses, player, WorldNet.ForceRedressSelf, 0);
            }
            return player;
        }

        /// <summary>
        /// Height of the character's bounds, ignoring the weapon, vehicle
        /// and headgear.
        /// </summary>
        internal static float MeasureHeight(GameObject model)
        {
            // Renderers under any node named Weapon, Vehicle or Headgear are excluded, so held
            // items and mounts do not stretch the height. Inactive renderers are included. The
            // result is the world-space Y size of the union of their bounds.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true)
                .Where(r => !IsUnderNamed(r.transform, model.transform, "Weapon")
                         && !IsUnderNamed(r.transform, model.transform, "Vehicle")
                         && !IsUnderNamed(r.transform, model.transform, "Headgear"))
                .ToArray();
            // No renderers gives 0, which callers treat as unmeasurable.
            if (renderers.Length == 0) { return 0f; }
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds.size.y;
        }

        /// <summary>
        /// Checks the node itself and each ancestor, stopping before root. A root named "Weapon"
        /// therefore does not exclude everything.
        /// </summary>
        static bool IsUnderNamed(Transform node, Transform root, string name)
        {
            for (Transform t = node; t != null && t != root; t = t.parent)
            {
                if (t.name == name) { return true; }
            }
            return false;
        }

        /// <summary>
        /// When riding, the vehicle's own rider controller is tried first unless the vehicle is a
        /// hoverboard. Then the board controller "sub17" is tried. Last comes the weapon rig, then
        /// "sub0". Names have the form "&lt;m|w&gt;-sub&lt;rig&gt;-Locomotion", where sex 0 gives
        /// "m".
        /// </summary>
        internal static RuntimeAnimatorController LoadLocomotionController(int sex, int weaponMid, int weaponSid,
            int leftMid = 0, int leftSid = 0, bool riding = false, int classIndex = -1, int vehMid = 0, int vehSid = 0)
        {
            if (riding)
            {
                RanAniSubType vehicleRig = RanRiderRig.ForVehicle(vehMid, vehSid);
                if (vehicleRig != RanAniSubType.HoverBoard)
                {
                    string riderName = $"{(sex == 0 ? "m" : "w")}-sub{(int)vehicleRig}";
                    var rider = RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + riderName + "-Locomotion");
                    if (rider != null)
                    {
                        Debug.Log("[World] Loaded locomotion controller " + riderName + "-Locomotion " +
                                  $"(riding vehicle {vehMid}/{vehSid}, anim set a_?_{RanWeaponSubtype.AnimCode(vehicleRig)}_*).");
                        return rider;
                    }
                    // Warned once per rig and sex pair. The key packs the rig above one bit of
                    // sex: rig 5 with sex 1 gives 11.
                    if (riderRigWarned.Add((int)vehicleRig << 1 | sex))
                    {
                        Debug.LogWarning("[World] ไม่มี rig " + riderName + "-Locomotion (ชุด a_?_" +
                                         RanWeaponSubtype.AnimCode(vehicleRig) +
                                         "_*) - คนขี่ใช้ท่าบอร์ดไปก่อน รัน RAN Mobile > Build Vehicle Rider Rigs");
                    }
                }

                // Only sexes that have a hoverboard rig try the board controller. Otherwise one
                // warning per sex is logged and the weapon rig is used.
                if (RanWeaponSubtype.HasRig(sex, RanAniSubType.HoverBoard))
                {
                    string boardName = $"{(sex == 0 ? "m" : "w")}-sub17";
                    var board = RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + boardName + "-Locomotion");
                    if (board != null)
                    {
                        Debug.Log("[World] Loaded locomotion controller " + boardName +
                                  "-Locomotion (riding, anim set a_?_board_*).");
                        return board;
                    }
                }
                else if (boardRigWarned.Add(sex))
                {
                    Debug.LogWarning("[World] No board locomotion rig " + (sex == 0 ? "m" : "w") +
                                     "-sub17-Locomotion (a_?_board_stay/walk/run/die); the rider keeps the weapon rig. " +
                                     "Run RAN Mobile > Build Locomotion Clips after adding RanAniSubType.HoverBoard.");
                }
            }

            // The weapon pair resolves to a subtype, which is then mapped to a rig for this sex.
            // For example, sex 1 with rig 3 loads "w-sub3-Locomotion".
            RanAniSubType resolved = RanWeaponSubtype.Resolve(weaponMid, weaponSid, leftMid, leftSid, classIndex);
            RanAniSubType rig = RanWeaponSubtype.ForRig(sex, resolved);
            string prefix = sex == 0 ? "m" : "w";
            string name = $"{prefix}-sub{(int)rig}";
            var controller = RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + name + "-Locomotion");
            if (controller != null)
            {
                Debug.Log("[World] Loaded locomotion controller " + name + "-Locomotion " +
                          $"(weapon {weaponMid}/{weaponSid} -> {resolved}" +
                          (resolved != rig ? $", rig {rig}" : "") +
                          ", anim set a_" + prefix + "_" + RanWeaponSubtype.AnimCode(rig) + "_*).");
                return controller;
            }

            // Last resort, the plain "sub0" controller. It can still be null, which BuildPlayer
            // logs as no locomotion.
            string fallback = $"{prefix}-sub0";
            Debug.LogWarning("[World] No locomotion controller " + name + "-Locomotion for weapon " +
                             $"{weaponMid}/{weaponSid} ({rig}); falling back to {fallback}. " +
                             "Run RAN Mobile > Build Locomotion Clips.");
            return RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + fallback + "-Locomotion");
        }

        static ThirdPersonCamera BuildCamera(Transform parent)
        {
            // The camera is created with an AudioListener and tagged MainCamera. It is not
            // disabled by the lobby cleanup, because that ran earlier.
            var go = new GameObject("MainCamera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            go.transform.SetParent(parent, false);
            Camera cam = go.GetComponent<Camera>();
            cam.clearFlags = CameraClearFlags.Skybox;
            cam.backgroundColor = new Color(0.16f, 0.2f, 0.28f);
            // Near clip 5 and far clip equal to the ground size, sized for this world's unit
            // scale.
            cam.nearClipPlane = 5f;
            cam.farClipPlane = GroundSize;
            cam.fieldOfView = 55f;
            return go.AddComponent<ThirdPersonCamera>();
        }

        static Canvas BuildTouchControls(Transform parent, PlayerMovement movement, CombatController combat,
            RanSkillEffects skillEffects)
        {
            // The HUD canvas name must be "WorldCanvas", because ReviveHudCanvases finds it by
            // that name.
            var canvasGo = new GameObject("WorldCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(parent, false);
            Canvas canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Screen-space overlay at sorting order 100, drawn above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 100;
            CanvasScaler scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 845f);
            // Match 1 scales by height only. A screen 1080 tall scales the UI by 1080 / 845 ≈
            // 1.28, whatever its width.
            scaler.matchWidthOrHeight = 1f;
            Ep1ReadableText.Ensure();

            if (UseMobileHud)
            {
                // The mobile HUD carries the joystick, the attack and pickup buttons, the windows,
                // chat, menu, skill bars and hotkeys, all bound to this canvas.
                RanHudMobile hud = RanHudMobile.Create(canvasGo.transform);
                var relay = canvasGo.AddComponent<JoystickRelay>();
                relay.Joystick = hud.Joystick;
                relay.Movement = movement;
                // The attack button is bound only when combat was built.
                if (combat != null)
                {
                    hud.AttackButton.Pressed += combat.OnAttackButton;
                }
                hud.PickupPressed += () => RanPickup.PickUpNearest();
                RanHudWindows windows = RanHudWindows.Attach(hud, canvasGo.transform);
                RanInventoryBinder.Attach(windows);
                RanConsumables.Attach(hud);
                RanCardSlots.Attach(hud);
                canvasGo.AddComponent<RanChatManager>();
                RanEscMenu.Attach(canvasGo.transform);
                RanSkillBar skillBar = RanSkillBar.Attach(hud);
                RanPcSkillBar.Attach(hud, skillBar);
                RanHotkeys.Attach(hud, windows);
                // A cast from the skill bar notes player activity for the auto bot, looks up the
                // skill, and starts its effect. It does nothing when skill effects failed to
                // build.
                skillBar.SkillCast += (mainId, subId, level, target, targetIsPlayer) =>
                {
                    if (skillEffects != null)
                    {
                        RanAutoBot.NotePlayerAction();
                        skillEffects.BeginCast(RanSkillTable.Get(mainId, subId), level, target, targetIsPlayer);
                    }
                };
                RanHudBinder.Attach(hud);
                return canvas;
            }

            // Simpler HUD: a virtual joystick, a plain attack button and the basic HUD.
            VirtualJoystick joystick = VirtualJoystick.Create(canvasGo.transform, new Vector2(260f, 260f), 110f);
            var joystickRelay = canvasGo.AddComponent<JoystickRelay>();
            joystickRelay.Joystick = joystick;
            joystickRelay.Movement = movement;
            if (combat != null)
            {
                BuildAttackButton(canvasGo.transform, combat);
            }
            RanHud.Create(canvasGo.transform);
            return canvas;
        }

        /// <summary>
        /// Red semi-transparent disc anchored at the bottom-right corner, 190 across, labelled
        /// "ATK", calling the same combat handler as the mobile button.
        /// </summary>
        static void BuildAttackButton(Transform canvas, CombatController combat)
        {
            var buttonGo = new GameObject("AttackButton", typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image), typeof(Button));
            buttonGo.transform.SetParent(canvas, false);
            var rect = buttonGo.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-120f, 150f);
            rect.sizeDelta = new Vector2(190f, 190f);

            Image image = buttonGo.GetComponent<Image>();
            image.sprite = UiCircle.Disc();
            image.type = Image.Type.Simple;
            image.color = new Color(0.85f, 0.22f, 0.2f, 0.55f);

            Button button = buttonGo.GetComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(combat.OnAttackButton);

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            labelGo.transform.SetParent(buttonGo.transform, false);
            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;

            Text label = labelGo.GetComponent<Text>();
            label.text = "ATK";
            label.alignment = TextAnchor.MiddleCenter;
            label.fontSize = 48;
            label.color = Color.white;
            // The game's main font, or an OS Arial when that is null.
            label.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
        }

        /// <summary>
        /// Only one EventSystem is kept. A new one uses the Input System UI module.
        /// </summary>
        static void EnsureEventSystem()
        {
            if (Object.FindAnyObjectByType<EventSystem>() != null) { return; }
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<InputSystemUIInputModule>();
        }

        /// <summary>
        /// Copies the joystick value into movement every frame. While the player's market stall is
        /// open, input is forced to zero so the character stays still. It does nothing if either
        /// reference is missing.
        /// </summary>
        sealed class JoystickRelay : MonoBehaviour
        {
            public VirtualJoystick Joystick;
            public PlayerMovement Movement;

            void Update()
            {
                if (Joystick == null || Movement == null) { return; }
                Movement.JoystickInput = RanMarketClient.MyStallOpen ? Vector2.zero : Joystick.Value;
            }
        }
    }
}
