/*
 * Applies past-scene frames sent by the host to this client's game. Each Apply method reads one
 * PastSceneWire.Frame, and its Values array is read by position, so every index must match the
 * order the sender packs it in; PublishPastSceneTunnel packs the tunnel layout that
 * ApplyPastSceneTunnel reads. The objects these methods create (tunnels, cameras, text anchors,
 * render-pass materials, UI panels) are cached in fields keyed by frame Id or name and reused on
 * later frames. ApplyPastSceneView and ApplyArkSceneFollowers save local state the first time they
 * take something over, before overwriting it. Textures named in material data are looked up
 * through ResolvePastSceneTexture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using FullInspector;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// One key shared by the input override, the lower-panel and core-UI toggles, and the gun
        /// and hand renderer toggles, so every override added here can be removed under the same
        /// key.
        /// </summary>
        private const string PastSceneInput = "etgm-host-past-scene";
        /// <summary>
        /// Set to false when the ending anthem starts in ApplyPastSceneCredits.
        /// </summary>
        private bool clientBossMusicPlaying;
        /// <summary>
        /// Clone of the tunnel prefab. It is created under pastSceneTunnelContainer while that
        /// container is inactive.
        /// </summary>
        private GameObject pastSceneTunnelTemplate;
        private GameObject pastSceneTunnelContainer;
        /// <summary>
        /// Stays null until the first ark-scene view frame. Once set, it marks that the ark values
        /// below have been saved.
        /// </summary>
        private Dungeon arkSceneDungeon;
        private bool arkSceneSavedEndTimes;
        private bool arkSceneSavedMinimap;
        private EndTimesNebulaController arkSceneNebula;
        private bool arkSceneSavedNebulaActive;
        private Camera arkSceneSavedBackgroundCamera;
        /// <summary>
        /// Created and registered as extra Pixelator render passes together with
        /// pastClockDesaturation. Both are destroyed and set to null together when the clockhair is
        /// hidden.
        /// </summary>
        private Material pastClockDistortion;
        private Material pastClockDesaturation;
        /// <summary>
        /// Terminator panel created on the first non-complete label frame and reused after that.
        /// </summary>
        private dfPanel clientPastTerminator;
        /// <summary>
        /// The pastSceneSaved* values are written only while pastSceneViewAcquired is false, so
        /// they hold the local state from before the first view frame was applied.
        /// </summary>
        private bool pastSceneSavedManual;
        private bool pastSceneSavedPause;
        private bool pastSceneSavedVisible;
        private bool pastSceneViewAcquired;
        private Vector3 pastSceneSavedPosition;
        private float pastSceneSavedZoom;
        private float pastSceneSavedCurrentZoom;
        private float pastSceneSavedFade;
        private Color pastSceneSavedFadeColor;
        private Material pastSceneSavedCorePass;
        private Camera pastSceneSavedPreCamera;
        private bool pastSceneSavedGBuffer;
        private bool pastSceneSavedFinalLayer;
        private bool pastSceneSavedOcclusion;
        private bool pastSceneSavedMinimap;
        private bool pastSceneSavedUICamera;
        private bool pastSceneSavedLockToRoom;
        private bool pastSceneSavedTransitioning;
        private float pastSceneSavedTubiness;
        private float pastSceneSavedBloom;
        private float pastSceneSavedSaturation;
        private float pastSceneSavedGamma;
        private SENaturalBloomAndDirtyLens pastSceneBloom;
        private PlayerController pastScenePlayer;
        private CameraController pastSceneCamera;
        /// <summary>
        /// Keeps the ending anthem to one play per stretch of time tubing. It is reset when a
        /// credits frame reports that tubing is off.
        /// </summary>
        private bool clientEndingAnthemPlayed;
        /// <summary>
        /// Each player's visibility when first seen in the ark scene. Later frames compute
        /// visibility from this value, so turning AllPlayersHidden off returns players to how they
        /// were, not how a previous frame left them.
        /// </summary>
        private readonly Dictionary<PlayerController, bool> localArkScenePlayers = new Dictionary<PlayerController, bool>();
        /// <summary>
        /// The three dictionaries below hold original follower state on a first-seen basis and are
        /// emptied when followers are shown again.
        /// </summary>
        private readonly Dictionary<PlayerController, bool> localArkFollowerVisibility = new Dictionary<PlayerController, bool>();
        private readonly Dictionary<Renderer, bool> localArkFollowerRenderers = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Behaviour, bool> localArkFollowerBehaviours = new Dictionary<Behaviour, bool>();
        /// <summary>
        /// Spawned completion panels, keyed by prefab name (PastGameCompletePanel or
        /// StandardGameCompletePanel).
        /// </summary>
        private readonly Dictionary<string, dfPanel> clientPastCompletePanels = new Dictionary<string, dfPanel>();

        /// <summary>
        /// Both found and missing textures are recorded here with Time.unscaledTime, so the
        /// timestamps are unaffected by time scale.
        /// </summary>
        private readonly SceneAssetCache<string, Texture> pastSceneTextures = new SceneAssetCache<string, Texture>();
        /// <summary>
        /// Finds a texture by name in this order: the cache, then the sprite collection loaded
        /// under that name (the first material's main texture, else the first texture entry), then
        /// a scan of every loaded Texture. Failures return null, which ApplyMaterial receives as
        /// the resolver's result.
        /// </summary>
        private Texture ResolvePastSceneTexture(string name)
        {
            // A null or empty name returns at once and is not cached.
            if (string.IsNullOrEmpty(name)) return null;
            float now = Time.unscaledTime;
            Texture cached;
            if (pastSceneTextures.TryGet(name, now, out cached)) return cached;
            // Try the sprite collection's material and texture tables first.
            tk2dSpriteCollectionData collection = LoadPastSceneCollection(name);
            tk2dSpriteCollectionData instance = collection != null ? collection.inst : null;
            if (instance != null)
            {
                // Prefers the main texture of the collection's first material instance and falls
                // back to textures[0]. Empty or null arrays give null.
                Material material = instance.materialInsts != null && instance.materialInsts.Length > 0 ? instance.materialInsts[0] : null;
                Texture texture = material != null && material.mainTexture != null
                    ? material.mainTexture
                    : instance.textures != null && instance.textures.Length > 0 ? instance.textures[0] : null;
                if (texture != null)
                {
                    pastSceneTextures.Record(name, texture, now);
                    LogBoth("PAST-SCENE texture resolved: " + name);
                    return texture;
                }
            }
            // Loading these assets brings their textures into memory, so the
            // Resources.FindObjectsOfTypeAll scan below can find them.
            BraveResources.Load("Clockhair");
            BraveResources.Load("Global VFX/shatter_mask");
            BraveResources.Load("Global Prefabs/ModTunnel_02");
            // Linear scan over every loaded texture. The first exact, case-sensitive name match
            // wins.
            foreach (Texture texture in Resources.FindObjectsOfTypeAll<Texture>())
            {
                if (texture != null && texture.name == name)
                {
                    pastSceneTextures.Record(name, texture, now);
                    return texture;
                }
            }
            // A miss is cached as null under the same timestamp rules as a hit.
            pastSceneTextures.Record(name, (Texture)null, now);
            LogBoth("PAST-SCENE texture unavailable: " + name);
            return null;
        }
        /// <summary>
        /// The five dictionaries below hold per-Id objects. Each frame kind uses its own
        /// dictionary, so Ids do not collide across kinds.
        /// </summary>
        private readonly Dictionary<uint, Transform> pastSceneTextAnchors = new Dictionary<uint, Transform>();
        private readonly Dictionary<uint, string> pastSceneShownTexts = new Dictionary<uint, string>();
        private readonly Dictionary<uint, Camera> pastSceneCameras = new Dictionary<uint, Camera>();
        private readonly Dictionary<uint, Material> pastScenePasses = new Dictionary<uint, Material>();
        private readonly Dictionary<uint, Kvant.Tunnel> pastSceneTunnels = new Dictionary<uint, Kvant.Tunnel>();
        /// <summary>
        /// Packs 23 floats: position 0-2, Euler angles 3-5, lossy scale 6-8, radius 9, height 10,
        /// offset 11, noise settings 12-18, and line colour RGBA 19-22. The one material is
        /// captured for the receiving side to apply.
        /// </summary>
        private void PublishPastSceneTunnel(Kvant.Tunnel tunnel)
        {
            Vector3 p = tunnel.transform.position, r = tunnel.transform.eulerAngles, s = tunnel.transform.lossyScale;
            Color colour = tunnel.lineColor;
            // The Id is always 8, so the receiving side keeps a single tunnel under that key.
            PublishPastSceneSample(new PastSceneWire.Frame { Kind = PastSceneWire.Tunnel, Id = 8, Visible = tunnel.gameObject.activeInHierarchy,
                Values = new[] { p.x,p.y,p.z,r.x,r.y,r.z,s.x,s.y,s.z,tunnel.radius,tunnel.height,tunnel.offset,
                    tunnel.noiseRepeat,tunnel.noiseFrequency,tunnel.noiseDepth,tunnel.noiseClampMin,tunnel.noiseClampMax,
                    tunnel.noiseElevation,tunnel.noiseWarp,colour.r,colour.g,colour.b,colour.a },
                Materials = new[] { PastSceneCapture.ReadMaterial(tunnel.sharedMaterial) } }, false);
        }
        /// <summary>
        /// The first frame for an Id builds a stripped clone of the tunnel prefab. Later frames
        /// only rewrite its transform, parameters, material and enabled state.
        /// </summary>
        private void ApplyPastSceneTunnel(PastSceneWire.Frame frame)
        {
            Kvant.Tunnel tunnel;
            if (!pastSceneTunnels.TryGetValue(frame.Id, out tunnel))
            {
                var prefab = (GameObject)BraveResources.Load("Global Prefabs/ModTunnel_02");
                // The container starts inactive so the instantiated prefab's scripts do not wake
                // up before they are removed below.
                pastSceneTunnelContainer = new GameObject("EtgmPastTunnelContainer");
                pastSceneTunnelContainer.SetActive(false);
                pastSceneTunnelTemplate = UnityEngine.Object.Instantiate(prefab, pastSceneTunnelContainer.transform);
                tunnel = pastSceneTunnelTemplate.GetComponentInChildren<Kvant.Tunnel>(true);
                // Every MonoBehaviour except the Tunnel is destroyed immediately, so none of them
                // is still present when the hierarchy is activated a few lines later.
                foreach (MonoBehaviour behaviour in pastSceneTunnelTemplate.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(behaviour is Kvant.Tunnel)) UnityEngine.Object.DestroyImmediate(behaviour);
                // The prefab's own renderers are switched off. Of the prefab's renderers and
                // scripts, only the Tunnel component is left enabled.
                foreach (Renderer renderer in pastSceneTunnelTemplate.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                pastSceneTunnelTemplate.SetActive(true);
                // Activating the container last wakes the stripped clone in one step.
                pastSceneTunnelContainer.SetActive(true);
                pastSceneTunnels[frame.Id] = tunnel;
            }
            tunnel.transform.position = new Vector3(frame.Values[0], frame.Values[1], frame.Values[2]);
            tunnel.transform.rotation = Quaternion.Euler(frame.Values[3], frame.Values[4], frame.Values[5]);
            tunnel.transform.localScale = new Vector3(frame.Values[6], frame.Values[7], frame.Values[8]);
            tunnel.radius = frame.Values[9];
            tunnel.height = frame.Values[10];
            tunnel.offset = frame.Values[11];
            // The int fields travel as floats and are truncated by the cast, e.g. 4.0f becomes 4.
            // Indices 12 and 14 must hold whole numbers.
            tunnel.noiseRepeat = (int)frame.Values[12];
            tunnel.noiseFrequency = frame.Values[13];
            tunnel.noiseDepth = (int)frame.Values[14];
            tunnel.noiseClampMin = frame.Values[15];
            tunnel.noiseClampMax = frame.Values[16];
            tunnel.noiseElevation = frame.Values[17];
            tunnel.noiseWarp = frame.Values[18];
            tunnel.lineColor = new Color(frame.Values[19], frame.Values[20], frame.Values[21], frame.Values[22]);
            // Textures named in the material data are resolved through ResolvePastSceneTexture.
            if (frame.Materials.Length > 0) PastSceneCapture.ApplyMaterial(tunnel.material, frame.Materials[0], ResolvePastSceneTexture);
            // Visibility turns only the component on or off. The GameObject stays active.
            tunnel.enabled = frame.Visible;
        }
        // Owns the camera while a synced scene is visible, saving the local state on first use.
        private void ApplyPastSceneView()
        {
            // Gives way completely while the co-op past duel owns the camera.
            if (CoopPastDuelOwnsCamera()) return;
            PastSceneWire.Frame frame = pastSceneViewFrame;
            GameManager manager = GameManager.Instance;
            // Needs a stored view frame, a primary player, a camera controller and a Pixelator.
            // Without any of these, nothing is touched.
            if (frame == null || manager.PrimaryPlayer == null || manager.MainCameraController == null || !Pixelator.HasInstance)
                return;
            PlayerController player = manager.PrimaryPlayer;
            CameraController camera = manager.MainCameraController;
            Pixelator pixelator = Pixelator.Instance;
            if (!pastSceneViewAcquired)
            {
                pastScenePlayer = player;
                pastSceneCamera = camera;
                pastSceneSavedManual = camera.ManualControl;
                pastSceneSavedPosition = camera.OverridePosition;
                pastSceneSavedZoom = camera.OverrideZoomScale;
                pastSceneSavedCurrentZoom = camera.CurrentZoomScale;
                pastSceneSavedFade = pixelator.fade;
                pastSceneSavedFadeColor = pixelator.FadeColor;
                pastSceneSavedPause = manager.PreventPausing;
                pastSceneSavedVisible = player.IsVisible;
                pastSceneSavedCorePass = pixelator.AdditionalCoreStackRenderPass;
                pastSceneSavedPreCamera = pixelator.AdditionalPreBGCamera;
                pastSceneSavedGBuffer = pixelator.DoRenderGBuffer;
                pastSceneSavedFinalLayer = pixelator.DoFinalNonFadedLayer;
                pastSceneSavedOcclusion = pixelator.DoOcclusionLayer;
                pastSceneSavedMinimap = pixelator.DoMinimap;
                pastSceneSavedTubiness = Shader.GetGlobalFloat("_Tubiness");
                pastSceneBloom = pixelator.GetComponent<SENaturalBloomAndDirtyLens>();
                if (pastSceneBloom != null) pastSceneSavedBloom = pastSceneBloom.bloomIntensity;
                pastSceneSavedSaturation = pixelator.saturation;
                pastSceneSavedGamma = pixelator.m_gammaAdjustment;
                // Defaults to true when no UI camera can be reached through the first gun-name
                // label.
                pastSceneSavedUICamera = true;
                if (GameUIRoot.HasInstance && GameUIRoot.Instance != null &&
                    GameUIRoot.Instance.gunNameLabels != null && GameUIRoot.Instance.gunNameLabels.Count > 0 &&
                    GameUIRoot.Instance.gunNameLabels[0] != null)
                {
                    dfGUIManager uiManager = GameUIRoot.Instance.gunNameLabels[0].GetManager();
                    if (uiManager != null && uiManager.RenderCamera != null)
                        pastSceneSavedUICamera = uiManager.RenderCamera.enabled;
                }
                pastSceneSavedLockToRoom = camera.LockToRoom;
                pastSceneSavedTransitioning = camera.controllerCamera != null && camera.controllerCamera.isTransitioning;
                pastSceneViewAcquired = true;
            }
            // View layout: 0-2 override position, 3 override zoom, 4 current zoom, 5 fade, 6-9
            // fade colour, 10 manual camera, 11 locked, 12 player visible, 13 prevent pausing,
            // 14-16 Pixelator layers, 17 tubiness, 18 minimap, 19 bloom, 20 saturation, 21 gamma,
            // 22 UI camera, 23 lock to room, 24 transitioning. A flag is true when it is nonzero.
            bool overrideCamera = frame.Values[10] != 0f;
            camera.SetManualControl(overrideCamera, false);
            // The override position is written only while manual control is on. The zoom values
            // are written on every frame.
            if (overrideCamera) camera.OverridePosition = new Vector3(frame.Values[0], frame.Values[1], frame.Values[2]);
            camera.OverrideZoomScale = frame.Values[3];
            camera.CurrentZoomScale = frame.Values[4];
            pixelator.fade = frame.Values[5];
            pixelator.FadeColor = new Color(frame.Values[6], frame.Values[7], frame.Values[8], frame.Values[9]);
            bool locked = frame.Values[11] != 0f;
            bool arkScene = (pastSceneViewFlags & PastSceneWire.ViewFlags.Ark) != 0;
            // Input and UI are toggled only when the lock changes, so a run of locked values
            // 1,1,1,0 adds the override once and clears it once.
            if (pastSceneLocked != locked)
            {
                pastSceneLocked = locked;
                // In the ark scene, input is handled per player in the loop below instead.
                if (!arkScene)
                {
                    if (locked) player.SetInputOverride(PastSceneInput);
                    else
                    {
                        player.ClearInputOverride(PastSceneInput);
                        // An unlocked player is shown again only if alive or if no healthHaver
                        // exists, so a dead player stays hidden.
                        if (player.healthHaver == null || player.healthHaver.IsAlive) player.IsVisible = true;
                    }
                }
                if (GameUIRoot.HasInstance && GameUIRoot.Instance != null)
                {
                    GameUIRoot.Instance.ToggleLowerPanels(!locked, false, PastSceneInput);
                    if (locked) GameUIRoot.Instance.HideCoreUI(PastSceneInput);
                    else GameUIRoot.Instance.ShowCoreUI(PastSceneInput);
                }
            }
            if (arkScene)
            {
                // One-time ark setup. It saves end-times, minimap, background camera and nebula
                // state, then forces end-times on and the minimap off.
                if (arkSceneDungeon == null)
                {
                    arkSceneDungeon = manager.Dungeon;
                    arkSceneSavedEndTimes = arkSceneDungeon.IsEndTimes;
                    arkSceneSavedMinimap = Minimap.Instance.TemporarilyPreventMinimap;
                    arkSceneSavedBackgroundCamera = pixelator.AdditionalBGCamera;
                    arkSceneNebula = UnityEngine.Object.FindObjectOfType<EndTimesNebulaController>();
                    arkSceneSavedNebulaActive = arkSceneNebula != null && arkSceneNebula.m_isActive;
                    arkSceneDungeon.IsEndTimes = true;
                    Minimap.Instance.ToggleMinimap(false, false);
                    Minimap.Instance.TemporarilyPreventMinimap = true;
                    // The nebula activates unless a world frame exists whose Values[0] is zero.
                    if (arkSceneNebula != null && (pastSceneWorldFrame == null || pastSceneWorldFrame.Values[0] != 0f))
                        arkSceneNebula.BecomeActive();
                }
                bool hideAll = (pastSceneViewFlags & PastSceneWire.ViewFlags.AllPlayersHidden) != 0;
                foreach (PlayerController arkPlayer in manager.AllPlayers)
                {
                    bool visible;
                    if (!localArkScenePlayers.TryGetValue(arkPlayer, out visible)) { visible = arkPlayer.IsVisible; localArkScenePlayers[arkPlayer] = visible; }
                    // Unlike the single-player path, every player's input override is set or
                    // cleared on every frame here.
                    if (locked) arkPlayer.SetInputOverride(PastSceneInput); else arkPlayer.ClearInputOverride(PastSceneInput);
                    arkPlayer.IsVisible = visible && !hideAll;
                    arkPlayer.ToggleGunRenderers((pastSceneViewFlags & PastSceneWire.ViewFlags.GunsHidden) == 0, PastSceneInput);
                    arkPlayer.ToggleHandRenderers((pastSceneViewFlags & PastSceneWire.ViewFlags.HandsHidden) == 0, PastSceneInput);
                }
                ApplyArkSceneFollowers((pastSceneViewFlags & PastSceneWire.ViewFlags.FollowersHidden) != 0);
            }
            else if (locked) player.IsVisible = frame.Values[12] != 0f;
            manager.PreventPausing = frame.Values[13] != 0f;
            // These mirror the host's screen post-pass.
            pixelator.DoRenderGBuffer = frame.Values[14] != 0f;
            pixelator.DoFinalNonFadedLayer = frame.Values[15] != 0f;
            pixelator.DoOcclusionLayer = frame.Values[16] != 0f;
            Shader.SetGlobalFloat("_Tubiness", frame.Values[17]);
            pixelator.DoMinimap = frame.Values[18] != 0f;
            SENaturalBloomAndDirtyLens bloom = pixelator.GetComponent<SENaturalBloomAndDirtyLens>();
            if (bloom != null) bloom.bloomIntensity = frame.Values[19];
            pixelator.saturation = frame.Values[20];
            pixelator.m_gammaAdjustment = frame.Values[21];
            if (GameUIRoot.HasInstance && GameUIRoot.Instance != null)
                GameUIRoot.Instance.ToggleUICamera(frame.Values[22] != 0f);
            camera.LockToRoom = frame.Values[23] != 0f;
            if (camera.controllerCamera != null) camera.controllerCamera.isTransitioning = frame.Values[24] != 0f;
            // Materials[0] drives the fade material. Materials[1], if present, becomes an extra
            // core-stack render pass.
            if (frame.Materials.Length > 0)
                PastSceneCapture.ApplyMaterial(pixelator.FadeMaterial, frame.Materials[0], ResolvePastSceneTexture);
            if (frame.Materials.Length > 1)
            {
                Material pass;
                // The pass material is cached under key 1. It is rebuilt if missing or destroyed,
                // because Unity's null check is true for destroyed objects.
                if (!pastScenePasses.TryGetValue(1, out pass) || pass == null)
                {
                    Shader shader = PastSceneVisual.FindLoadedShader(frame.Materials[1].Shader);
                    // If the shader is not loaded, the method returns early. Everything above is
                    // already applied, and the pass is tried again on the next frame.
                    if (shader == null) return;
                    pass = new Material(shader);
                    pastScenePasses[1] = pass;
                }
                PastSceneCapture.ApplyMaterial(pass, frame.Materials[1], ResolvePastSceneTexture);
                pixelator.AdditionalCoreStackRenderPass = pass;
            }
            else if (pastScenePasses.ContainsKey(1)) pixelator.AdditionalCoreStackRenderPass = pastSceneSavedCorePass;
        }
        /// <summary>
        /// A hidden frame removes and destroys both clockhair passes. A visible frame creates them
        /// if needed and repositions them on screen.
        /// </summary>
        private void ApplyPastClockhair(PastSceneWire.Frame frame)
        {
            if (!frame.Visible)
            {
                if (pastClockDistortion != null)
                {
                    Pixelator.Instance.DeregisterAdditionalRenderPass(pastClockDistortion);
                    Pixelator.Instance.DeregisterAdditionalRenderPass(pastClockDesaturation);
                    UnityEngine.Object.Destroy(pastClockDistortion);
                    UnityEngine.Object.Destroy(pastClockDesaturation);
                    pastClockDistortion = null;
                    pastClockDesaturation = null;
                }
                return;
            }
            Vector3 world = new Vector3(frame.Values[0], frame.Values[1], frame.Values[2]);
            // Both shaders must be loaded. If either is missing, nothing is created or registered,
            // and the next visible frame tries again.
            if (pastClockDistortion == null)
            {
                Shader distort = PastSceneVisual.FindLoadedShader("Brave/Internal/DistortionWave");
                Shader desaturate = PastSceneVisual.FindLoadedShader("Brave/Internal/RadialDesaturateAndDarken");
                if (distort == null || desaturate == null) return;
                pastClockDistortion = new Material(distort);
                pastClockDesaturation = new Material(desaturate);
                Pixelator.Instance.RegisterAdditionalRenderPass(pastClockDistortion);
                Pixelator.Instance.RegisterAdditionalRenderPass(pastClockDesaturation);
            }
            // The world point becomes viewport coordinates (0-1 across the screen), which is what
            // _WaveCenter's x and y receive.
            Vector3 view = GameManager.Instance.MainCameraController.Camera.WorldToViewportPoint(world);
            // Values 5 and 6 fill the distortion's w and z, and values 3 and 4 fill the
            // desaturation's w and z. Progress is Values[7]/30 clamped to 0-1, e.g. 15 gives 0.5
            // and 45 gives 1.
            pastClockDistortion.SetVector("_WaveCenter", new Vector4(view.x, view.y, frame.Values[6], frame.Values[5]));
            pastClockDistortion.SetFloat("_DistortProgress", Mathf.Clamp01(frame.Values[7] / 30f));
            pastClockDesaturation.SetVector("_WaveCenter", new Vector4(view.x, view.y, frame.Values[4], frame.Values[3]));
        }
        // Each frame ID owns one anchor; changed text is shown and a hidden frame clears it.
        private void ApplyPastSceneDialogue(PastSceneWire.Frame frame)
        {
            Transform anchor;
            // A missing or destroyed anchor is recreated, and its remembered text is dropped so
            // the current line is shown afresh.
            if (!pastSceneTextAnchors.TryGetValue(frame.Id, out anchor) || anchor == null)
            {
                GameObject owner = new GameObject("EtgmPastDialogue_" + frame.Id);
                anchor = owner.transform;
                pastSceneTextAnchors[frame.Id] = anchor;
                pastSceneShownTexts.Remove(frame.Id);
            }
            // The anchor moves on every frame, even when the text is unchanged, so an open box
            // follows the host's speaker position.
            anchor.position = new Vector3(frame.Values[0], frame.Values[1], frame.Values[2]);
            string previous;
            pastSceneShownTexts.TryGetValue(frame.Id, out previous);
            if (!frame.Visible)
            {
                TextBoxManager.ClearTextBox(anchor);
                pastSceneShownTexts.Remove(frame.Id);
                return;
            }
            // The box is reopened only when the text differs. Repeating the same line on later
            // frames does not restart it.
            if (previous != frame.Text)
            {
                TextBoxManager.ShowTextBox(anchor.position, anchor, frame.Values[3], frame.Text, frame.Source, true, TextBoxManager.BoxSlideOrientation.NO_ADJUSTMENT, true, false);
                pastSceneShownTexts[frame.Id] = frame.Text;
            }
        }
        /// <summary>
        /// Handles two source forms: "complete/&lt;panel&gt;[/&lt;child path&gt;]" for completion
        /// panels, and "terminator/..." for the terminator panel and its labels.
        /// </summary>
        private void ApplyPastSceneLabel(PastSceneWire.Frame frame)
        {
            if (frame.Source.StartsWith("complete/", StringComparison.Ordinal))
            {
                // Splitting into at most three parts keeps the child path whole, e.g.
                // "complete/PastGameCompletePanel/A/B" gives "complete", "PastGameCompletePanel",
                // "A/B".
                string[] source = frame.Source.Split(new[] { '/' }, 3);
                if (source[1] != "PastGameCompletePanel" && source[1] != "StandardGameCompletePanel") return;
                dfPanel panel;
                if (!clientPastCompletePanels.TryGetValue(source[1], out panel))
                {
                    // A hidden frame never spawns a panel that does not exist yet.
                    if (!frame.Visible) return;
                    panel = (dfPanel)GameUIRoot.Instance.Manager.AddPrefab((GameObject)BraveResources.Load("Global Prefabs/" + source[1]));
                    clientPastCompletePanels[source[1]] = panel;
                    panel.BringToFront(); panel.PerformLayout();
                }
                dfControl target = panel;
                // With a child path, only a label whose path under the panel (from BossChildPath)
                // matches exactly is updated. If none matches, the frame is dropped.
                if (source.Length == 3)
                {
                    target = null;
                    foreach (dfLabel label in panel.GetComponentsInChildren<dfLabel>(true))
                        if (BossChildPath(label.transform, panel.transform) == source[2]) { target = label; break; }
                    if (target == null) return;
                }
                // Label layout: 0 width, 1 height, 2-4 relative position, 5 opacity. Text is
                // written only when the target is a dfLabel.
                target.gameObject.SetActive(frame.Visible);
                target.IsVisible = frame.Visible;
                target.Width = frame.Values[0]; target.Height = frame.Values[1];
                target.RelativePosition = new Vector3(frame.Values[2], frame.Values[3], frame.Values[4]);
                target.Opacity = frame.Values[5];
                dfLabel text = target as dfLabel; if (text != null) text.Text = frame.Text;
            }
            else
            {
            if (clientPastTerminator == null)
            {
                dfControl terminator = GameUIRoot.Instance.Manager.AddPrefab((GameObject)BraveResources.Load("Global Prefabs/TerminatorPanel"));
                clientPastTerminator = terminator as dfPanel;
                TerminatorPanelController controller = terminator.GetComponent<TerminatorPanelController>();
                // The prefab's own controller is destroyed.
                if (controller != null) UnityEngine.Object.Destroy(controller);
                clientPastTerminator.BringToFront();
            }
            dfControl control = clientPastTerminator;
            // "terminator/panel" targets the panel itself. Any other suffix picks the first label
            // whose name contains it, ignoring case, e.g. "terminator/title" matches "TitleLabel".
            // With no match, the panel is used.
            if (frame.Source != "terminator/panel")
            {
                string path = frame.Source.Substring("terminator/".Length);
                foreach (dfLabel label in clientPastTerminator.GetComponentsInChildren<dfLabel>(true))
                    if (label.name.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0) { control = label; break; }
            }
            control.gameObject.SetActive(frame.Visible);
            control.IsVisible = frame.Visible;
            control.Width = frame.Values[0]; control.Height = frame.Values[1];
            control.RelativePosition = new Vector3(frame.Values[2], frame.Values[3], frame.Values[4]);
            control.Opacity = frame.Values[5];
            dfLabel text = control as dfLabel; if (text != null) text.Text = frame.Text;
            } // non-panel terminator labels
        }
        /// <summary>
        /// Credits layout: 0-1 scroll position, 2-4 relative position, 5-6 top and bottom scroll
        /// padding, 7 time-tubing flag. Nothing happens if the UI manager or CreditsPanel is
        /// absent.
        /// </summary>
        private void ApplyPastSceneCredits(PastSceneWire.Frame frame)
        {
            if (GameUIRoot.Instance == null || GameUIRoot.Instance.Manager == null) return;
            Transform root = GameUIRoot.Instance.Manager.transform;
            Transform panelTransform = root.Find("CreditsPanel");
            if (panelTransform == null) return;
            dfScrollPanel scroller = panelTransform.GetComponent<dfScrollPanel>();
            // Interaction is turned off.
            scroller.IsVisible = frame.Visible; scroller.IsInteractive = false;
            scroller.RelativePosition = new Vector3(frame.Values[2], frame.Values[3], frame.Values[4]);
            // Padding values are truncated to whole pixels by the int cast.
            scroller.ScrollPadding = new RectOffset(0, 0, (int)frame.Values[5], (int)frame.Values[6]);
            scroller.ScrollPosition = new Vector2(frame.Values[0], frame.Values[1]);
            bool timeTubing = frame.Values[7] != 0f;
            // The anthem plays on the first tubing frame only. Because the flag resets on a
            // non-tubing frame, a later tubing stretch plays it again.
            if (timeTubing && !clientEndingAnthemPlayed)
            {
                clientEndingAnthemPlayed = true;
                // Clear the local boss-fight music phase and play the ending anthem and sound
                // only once for this visible ending presentation.
                clientBossMusicPlaying = false;
                // Audio failures are swallowed so the credits layout below is still applied.
                try
                {
                    if (GameManager.HasInstance)
                    {
                        GameManager.Instance.FlushMusicAudio();
                        AkSoundEngine.PostEvent("Play_MUS_Anthem_Winner_Short_01", GameManager.Instance.gameObject);
                        AkSoundEngine.PostEvent("Play_ENV_time_shatter_01", GameManager.Instance.gameObject);
                    }
                }
                catch { }
            }
            else if (!timeTubing) clientEndingAnthemPlayed = false;
            TimeTubeCreditsController.IsTimeTubing = timeTubing;
            // Each bar that exists is brought to the front, and a visible scroller is sent to the
            // back.
            foreach (string barName in new[] { "CreditsTopBar", "CreditsBottomBar" })
            {
                Transform bar = root.Find(barName);
                if (bar != null)
                {
                    dfControl barControl = bar.GetComponent<dfControl>();
                    barControl.IsVisible = frame.Visible;
                    barControl.BringToFront();
                }
            }
            if (frame.Visible) scroller.SendToBack();
        }
        /// <summary>
        /// One Camera per frame Id, created on first use and updated on every frame after.
        /// </summary>
        private void ApplyPastSceneCamera(PastSceneWire.Frame frame)
        {
            Camera camera;
            if (!pastSceneCameras.TryGetValue(frame.Id, out camera))
            {
                camera = new GameObject("EtgmPastCamera_" + frame.Id).AddComponent<Camera>();
                pastSceneCameras[frame.Id] = camera;
            }
            camera.transform.position = new Vector3(frame.Values[0], frame.Values[1], frame.Values[2]);
            camera.transform.rotation = Quaternion.Euler(frame.Values[3], frame.Values[4], frame.Values[5]);
            // Camera layout: 0-2 position, 3-5 Euler angles, 6 orthographic flag, 7 size, 8 field
            // of view, 9-10 clip planes, 11 culling mask, 12-15 viewport rect, 16 clear flags,
            // 17-20 background colour.
            camera.orthographic = frame.Values[6] != 0f;
            camera.orthographicSize = frame.Values[7]; camera.fieldOfView = frame.Values[8];
            camera.nearClipPlane = frame.Values[9]; camera.farClipPlane = frame.Values[10];
            // The mask and clear flags arrive as floats and are cast through int.
            camera.cullingMask = (int)frame.Values[11];
            camera.rect = new Rect(frame.Values[12], frame.Values[13], frame.Values[14], frame.Values[15]);
            camera.clearFlags = (CameraClearFlags)(int)frame.Values[16];
            camera.backgroundColor = new Color(frame.Values[17], frame.Values[18], frame.Values[19], frame.Values[20]);
            camera.enabled = frame.Visible;
            // A visible camera becomes Pixelator's pre-background camera, and the last one applied
            // wins. A hidden camera clears that slot only if it is the camera currently assigned.
            if (Pixelator.HasInstance)
            {
                if (frame.Visible) Pixelator.Instance.AdditionalPreBGCamera = camera;
                else if (Pixelator.Instance.AdditionalPreBGCamera == camera) Pixelator.Instance.AdditionalPreBGCamera = null;
            }
        }
        /// <summary>
        /// With hidden true, this records each follower's original state the first time it is seen
        /// and hides it. With hidden false, it writes every recorded value back and empties the
        /// records.
        /// </summary>
        private void ApplyArkSceneFollowers(bool hidden)
        {
            if (hidden)
            {
                foreach (PlayerController player in GameManager.Instance.AllPlayers)
                {
                    // The visibility state is saved before ToggleFollowerRenderers(false) changes
                    // it. Because this branch runs on every hidden frame, the first-seen check
                    // keeps the pre-hide value.
                    if (!localArkFollowerVisibility.ContainsKey(player))
                        localArkFollowerVisibility[player] = player.LastFollowerVisibilityState;
                    // Gathers orbitals, trail orbitals and companions so that their renderers and
                    // sprite behaviours can be recorded.
                    List<Transform> transforms = new List<Transform>();
                    foreach (IPlayerOrbital orbital in player.orbitals) transforms.Add(orbital.GetTransform());
                    foreach (PlayerOrbitalFollower follower in player.trailOrbitals)
                        if (follower != null) transforms.Add(follower.transform);
                    foreach (AIActor companion in player.companions)
                        if (companion != null) transforms.Add(companion.transform);
                    foreach (Transform transform in transforms)
                    {
                        foreach (Renderer renderer in transform.GetComponentsInChildren<Renderer>(true))
                            if (!localArkFollowerRenderers.ContainsKey(renderer)) localArkFollowerRenderers[renderer] = renderer.enabled;
                        // Only tk2dBaseSprite and tk2dSpriteAnimator behaviours are recorded. The
                        // restore branch writes these values back.
                        foreach (Behaviour behaviour in transform.GetComponentsInChildren<Behaviour>(true))
                            if (behaviour is tk2dBaseSprite || behaviour is tk2dSpriteAnimator)
                                if (!localArkFollowerBehaviours.ContainsKey(behaviour)) localArkFollowerBehaviours[behaviour] = behaviour.enabled;
                    }
                    player.ToggleFollowerRenderers(false);
                }
                // Synced companion proxies are outside PlayerController's orbital list.
                foreach (Dictionary<uint, CompanionProxy> companions in companionProxies.Values)
                    foreach (CompanionProxy proxy in companions.Values)
                        if (proxy.go != null)
                            foreach (Renderer renderer in proxy.go.GetComponentsInChildren<Renderer>(true))
                            {
                                // Proxy renderers are recorded and then disabled directly. The
                                // restore branch below re-enables them from the same record.
                                if (!localArkFollowerRenderers.ContainsKey(renderer)) localArkFollowerRenderers[renderer] = renderer.enabled;
                                renderer.enabled = false;
                            }
                return;
            }
            // Destroyed objects fail Unity's null check and are skipped during restore.
            foreach (KeyValuePair<PlayerController, bool> saved in localArkFollowerVisibility)
                if (saved.Key != null) saved.Key.LastFollowerVisibilityState = saved.Value;
            foreach (KeyValuePair<Renderer, bool> saved in localArkFollowerRenderers)
                if (saved.Key != null) saved.Key.enabled = saved.Value;
            foreach (KeyValuePair<Behaviour, bool> saved in localArkFollowerBehaviours)
                if (saved.Key != null) saved.Key.enabled = saved.Value;
            // Emptying the records lets the next hide take a fresh snapshot.
            localArkFollowerVisibility.Clear();
            localArkFollowerRenderers.Clear();
            localArkFollowerBehaviours.Clear();
        }
    }
}
