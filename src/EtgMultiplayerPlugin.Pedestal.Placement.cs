/*
 * Tears down the past-scene and ark-scene state, and supports networked reward pedestals.
 * ClearPastScene puts back dungeon, camera, renderer, UI and player settings that were saved into
 * fields. It then disposes or destroys the objects it made and empties every tracking collection
 * and counter. The pedestal helpers map a one-based variant byte onto the dungeon's boss-chest
 * list and back. They also reserve space and search for a free spot near a template, build a local
 * replica pedestal for an unclaimed entry, and decide whether a co-op slot stands close enough to
 * claim one. Harmony prefixes on RewardPedestal.Interact and DoPickup send both actions through
 * the plugin's network handlers.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Restores saved settings before it nulls the fields that hold the restore targets, so the
        /// order of these blocks matters. The ark-scene fields are nulled even when no dungeon was
        /// recorded, which leaves the method safe to call again.
        /// </summary>
        private void ClearPastScene()
        {
            ClearClientPilotPastPlay();
            ApplyArkSceneFollowers(false);
            // The whole dungeon, minimap, nebula and background-camera restore is skipped unless
            // an ark-scene dungeon was recorded.
            if (arkSceneDungeon != null)
            {
                arkSceneDungeon.IsEndTimes = arkSceneSavedEndTimes;
                if (Minimap.Instance != null)
                    Minimap.Instance.TemporarilyPreventMinimap = arkSceneSavedMinimap;
                // Only runs when the saved state says the nebula was inactive. It is first made
                // inactive, then given a partial render setup if it has no partial render target.
                if (arkSceneNebula != null && !arkSceneSavedNebulaActive)
                {
                    arkSceneNebula.BecomeInactive(false);
                    if (arkSceneNebula.m_partiallyActiveRenderTarget == null)
                    {
                        // At LOW or VERY_LOW shader quality, the partial setup is built by hand
                        // instead of calling BecomePartiallyActive.
                        if (GameManager.Options.ShaderQuality == GameOptions.GenericHighMedLowOption.LOW ||
                            GameManager.Options.ShaderQuality == GameOptions.GenericHighMedLowOption.VERY_LOW)
                        {
                            // A temporary texture sized to the current macro resolution, with no
                            // depth buffer, becomes the nebula camera's target. It is also bound
                            // to the portal material and to the global _EndTimesVortex texture, so
                            // all of them read the same image.
                            RenderTexture target = RenderTexture.GetTemporary(
                                Pixelator.Instance.CurrentMacroResolutionX,
                                Pixelator.Instance.CurrentMacroResolutionY,
                                0, RenderTextureFormat.Default);
                            arkSceneNebula.m_partiallyActiveRenderTarget = target;
                            arkSceneNebula.NebulaCamera.targetTexture = target;
                            arkSceneNebula.NebulaCamera.enabled = true;
                            Material portal = arkSceneNebula.m_portalMaterial;
                            if (portal != null)
                                portal.SetTexture("_PortalTex", target);
                            Shader.SetGlobalTexture("_EndTimesVortex", target);
                        }
                        else
                        {
                            arkSceneNebula.BecomePartiallyActive();
                        }
                    }
                }
                if (Pixelator.HasInstance)
                    Pixelator.Instance.AdditionalBGCamera = arkSceneSavedBackgroundCamera;
            }
            arkSceneDungeon = null;
            arkSceneNebula = null;
            arkSceneSavedBackgroundCamera = null;
            pastSceneWorldFrame = null;
            // Camera, pause, shader, Pixelator and UI values are written back only if the view was
            // acquired. Without that flag the saved fields would hold nothing meaningful to
            // restore.
            if (pastSceneViewAcquired)
            {
                if (pastScenePlayer != null)
                {
                    // The input override is removed under the same PastSceneInput key it was added
                    // with. The key must match or the override stays in place.
                    pastScenePlayer.ClearInputOverride(PastSceneInput);
                    pastScenePlayer.IsVisible = pastSceneSavedVisible;
                }
                if (GameManager.HasInstance)
                    GameManager.Instance.PreventPausing = pastSceneSavedPause;
                if (pastSceneCamera != null)
                {
                    // The manual-control flag is restored first, then position, zoom, room lock
                    // and transition state, all from their saved copies.
                    pastSceneCamera.SetManualControl(pastSceneSavedManual, false);
                    pastSceneCamera.OverridePosition = pastSceneSavedPosition;
                    pastSceneCamera.OverrideZoomScale = pastSceneSavedZoom;
                    pastSceneCamera.CurrentZoomScale = pastSceneSavedCurrentZoom;
                    pastSceneCamera.LockToRoom = pastSceneSavedLockToRoom;
                    if (pastSceneCamera.controllerCamera != null)
                        pastSceneCamera.controllerCamera.isTransitioning = pastSceneSavedTransitioning;
                }
                Shader.SetGlobalFloat("_Tubiness", pastSceneSavedTubiness);
                if (pastSceneBloom != null)
                    pastSceneBloom.bloomIntensity = pastSceneSavedBloom;
                if (Pixelator.HasInstance)
                {
                    Pixelator.Instance.fade = pastSceneSavedFade;
                    Pixelator.Instance.FadeColor = pastSceneSavedFadeColor;
                    Pixelator.Instance.AdditionalCoreStackRenderPass = pastSceneSavedCorePass;
                    Pixelator.Instance.AdditionalPreBGCamera = pastSceneSavedPreCamera;
                    Pixelator.Instance.DoRenderGBuffer = pastSceneSavedGBuffer;
                    Pixelator.Instance.DoFinalNonFadedLayer = pastSceneSavedFinalLayer;
                    Pixelator.Instance.DoOcclusionLayer = pastSceneSavedOcclusion;
                    Pixelator.Instance.DoMinimap = pastSceneSavedMinimap;
                    Pixelator.Instance.saturation = pastSceneSavedSaturation;
                    Pixelator.Instance.m_gammaAdjustment = pastSceneSavedGamma;
                }
                if (GameUIRoot.Instance != null)
                {
                    // The UI show and toggle calls reuse the PastSceneInput key, matching the key
                    // used when the UI was hidden.
                    GameUIRoot.Instance.ShowCoreUI(PastSceneInput);
                    GameUIRoot.Instance.ToggleLowerPanels(true, false, PastSceneInput);
                    GameUIRoot.Instance.ToggleUICamera(pastSceneSavedUICamera);
                }
            }
            pastSceneBloom = null;
            // Visuals are disposed here, and the dictionary itself is cleared further down.
            // Clearing it first would drop the objects without disposing them.
            foreach (PastSceneVisual view in pastSceneViews.Values)
                view.Dispose();
            foreach (Transform anchor in pastSceneTextAnchors.Values)
                if (anchor != null)
                {
                    // The text box tied to each anchor is cleared immediately, before the anchor's
                    // GameObject is destroyed.
                    TextBoxManager.ClearTextBoxImmediate(anchor);
                    UnityEngine.Object.Destroy(anchor.gameObject);
                }
            // Works from a copy of the keys, so the loop does not enumerate pastSceneBodies while
            // bodies are being released.
            List<int> bodyIds = new List<int>(pastSceneBodies.Keys);
            foreach (int entityId in bodyIds)
                ReleasePastSceneBody(entityId, RetiringVisualReason.Reset);
            foreach (Camera camera in pastSceneCameras.Values)
                if (camera != null)
                    UnityEngine.Object.Destroy(camera.gameObject);
            foreach (Material material in pastScenePasses.Values)
                UnityEngine.Object.Destroy(material);
            if (pastSceneTunnelTemplate != null)
                UnityEngine.Object.Destroy(pastSceneTunnelTemplate);
            if (pastSceneTunnelContainer != null)
                UnityEngine.Object.Destroy(pastSceneTunnelContainer);
            // The distortion and desaturation passes are handled as a pair, guarded only by the
            // distortion field. Both are deregistered from Pixelator before they are destroyed.
            if (pastClockDistortion != null)
            {
                if (Pixelator.HasInstance)
                {
                    Pixelator.Instance.DeregisterAdditionalRenderPass(pastClockDistortion);
                    Pixelator.Instance.DeregisterAdditionalRenderPass(pastClockDesaturation);
                }
                UnityEngine.Object.Destroy(pastClockDistortion);
                UnityEngine.Object.Destroy(pastClockDesaturation);
            }
            if (clientPastTerminator != null)
                UnityEngine.Object.Destroy(clientPastTerminator.gameObject);
            foreach (dfPanel panel in clientPastCompletePanels.Values)
                if (panel != null)
                    UnityEngine.Object.Destroy(panel.gameObject);
            clientPastCompletePanels.Clear();
            hostPastCompletePanel = null;
            hostPastCompletePanelSource = null;
            // Each renderer hidden for the ark scene gets back the enabled state stored as its
            // dictionary value. Destroyed renderers are skipped.
            foreach (KeyValuePair<Renderer, bool> hidden in localArkSceneRenderers)
                if (hidden.Key != null)
                    hidden.Key.enabled = hidden.Value;
            // Each hidden local player gets back its saved visibility, loses the PastSceneInput
            // override, and has its gun and hand renderers switched back on.
            foreach (KeyValuePair<PlayerController, bool> hidden in localArkScenePlayers)
                if (hidden.Key != null)
                {
                    hidden.Key.ClearInputOverride(PastSceneInput);
                    hidden.Key.IsVisible = hidden.Value;
                    hidden.Key.ToggleGunRenderers(true, PastSceneInput);
                    hidden.Key.ToggleHandRenderers(true, PastSceneInput);
                }
            pastSceneDiagAt = 0f;
            pastSceneControllerScanAt = 0f;
            pastSceneClientFogAt = 0f;
            localArkScenePlayers.Clear();
            pastSceneViewFlags = PastSceneWire.ViewFlags.None;
            localArkSceneRenderers.Clear();
            pastSceneArk = null;
            pastSceneControllers.Clear();
            hostPastSceneSources.Clear();
            localPastSceneSources.Clear();
            localPastSceneTargets.Clear();
            pastSceneViews.Clear();
            pastSceneIds.Clear();
            pastSceneControls.Clear();
            pastSceneBodies.Clear();
            pastSceneEndedBodies.Clear();
            pastSceneSends.Clear();
            pastSceneLatestStates.Clear();
            pastSceneEndedViews.Clear();
            pastSceneSampleStates.Clear();
            pastSceneVfxPrefabs.Clear();
            pastSceneTextures.Clear();
            pastSceneTextAnchors.Clear();
            hostPastSceneTextIds.Clear();
            pastSceneCollections.Clear();
            PastSceneVisual.ClearShaderCache();
            hostPastSceneTexts.Clear();
            pastSceneShownTexts.Clear();
            pastSceneDeferredTargets.Clear();
            pastSceneCameras.Clear();
            pastScenePasses.Clear();
            pastSceneAssembler.Clear();
            pastSceneTunnels.Clear();
            pastSceneTunnelTemplate = null;
            pastSceneTunnelContainer = null;
            pastSceneActive = false;
            pastSceneIsPilot = false;
            pastSceneApplyingControl = false;
            pastSceneLocked = false;
            pastSceneViewAcquired = false;
            pastSceneViewFrame = null;
            pastSceneLastViewAt = 0f;
            pastScenePlayer = null;
            pastSceneCamera = null;
            hostPastClockhair = null;
            pastScenePlayerFrame = null;
            hostPastTerminator = null;
            clientPastTerminator = null;
            pastClockDistortion = null;
            pastClockDesaturation = null;
            pastSceneRemovedScratch.Clear();
            pastSceneRootScans.Clear();
            pastScenePrunedRoots.Clear();
            pastScenePrunedControllers.Clear();
            pastSceneSendIds.Clear();
            // The id counter restarts at UntoleratedDropLimit rather than at zero, and the
            // sequence number restarts at 0.
            pastSceneNextId = UntoleratedDropLimit;
            pastSceneSequence = 0u;
            pastSceneSampleAt = 0f;
            pastSceneControlAt = 0f;
            pastSceneDiscoverAt = 0f;
            pastSceneHostScanAt = 0f;
            pastSceneQuadLog = new StatusLogSample();
            pastSceneHostScanStage = 0;
            pastSceneDiscoverStage = 0;
            clientEndingAnthemPlayed = false;
            hostEndingWatchdogActive = false;
            pastSceneHostInitialScanComplete = false;
            // The cached component arrays are reset to the shared EmptyPastComponents value rather
            // than to null.
            pastSceneCachedFog = EmptyPastComponents;
            pastSceneCachedDioramas = EmptyPastComponents;
            pastSceneCachedTunnels = EmptyPastComponents;
        }

        /// <summary>
        /// Both patches are prefixes, so the named plugin methods run before the game's
        /// RewardPedestal methods.
        /// </summary>
        private void InstallPedestalHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(RewardPedestal), "Interact"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NetworkPedestalInteract"));
            harmony.Patch(
                AccessTools.Method(typeof(RewardPedestal), "DoPickup"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NetworkPedestalPickup"));
        }

        /// <summary>
        /// A variant of 0 means no pedestal. Variant n reads element n-1 of the shared
        /// ChestsForBosses list, so variant 3 gives elements[2]. A variant larger than the list's
        /// Count, a missing dungeon or settings, or an element without a RewardPedestal component
        /// all return null.
        /// </summary>
        private RewardPedestal PedestalPrefab(byte variant)
        { GameManager manager = GameManager.HasInstance ? GameManager.Instance : null; if (variant == 0 || manager == null || manager.Dungeon == null || manager.Dungeon.sharedSettingsPrefab == null) return null; WeightedGameObjectCollection chests = manager.Dungeon.sharedSettingsPrefab.ChestsForBosses; if (chests == null || chests.elements == null || variant > chests.elements.Count) return null; WeightedGameObject element = chests.elements[variant - 1]; GameObject go = element == null ? null : element.gameObject; return go == null ? null : go.GetComponent<RewardPedestal>(); }
        /// <summary>
        /// Tries variants 1 to 255 and matches by name, either the exact prefab name or that name
        /// plus the "(Clone)" suffix Unity adds to instances. If two variants match different
        /// prefabs, the result is 0. If they resolve to the same prefab, the higher index wins:
        /// matches at 2 and 5 for one prefab return 5. No match also returns 0.
        /// </summary>
        private byte PedestalVariant(RewardPedestal pedestal)
        { byte selected = 0; for (int zeroBased = 0; zeroBased < 255; zeroBased++) { RewardPedestal shape = PedestalPrefab((byte)(zeroBased + 1)); if (shape == null || pedestal.name != shape.name && pedestal.name != shape.name + "(Clone)") continue; if (selected != 0 && PedestalPrefab(selected) != shape) return 0; selected = (byte)(zeroBased + 1); } return selected; }
        /// <summary>
        /// Rejects ids of 0 or below, variant 0, a null state and non-finite coordinates. A reused
        /// id replaces the existing entry in netPickupsById. The entry is indexed by its native
        /// pedestal only when one is given.
        /// </summary>
        private NetPickup CreatePedestalPickup(int id, PickupState state, Vector2 position, Guid owner, byte variant, RewardPedestal native)
        { if (id <= 0 || variant == 0 || state == null || !IsFinite(position.x) || !IsFinite(position.y)) return null; NetPickup entry = new NetPickup { netId = id, pickupObjectId = state.pickupId, state = state, position = position, owner = owner, pedestalVariant = variant, pedestal = native }; netPickupsById[id] = entry; if (native != null) pedestalPickups[native] = entry; return entry; }
        /// <summary>
        /// A pedestal entry counts as presented while its pedestal exists, is not picked up and is
        /// active in the hierarchy. Other entries depend only on their pickup object being active.
        /// </summary>
        private static bool PickupPresentationActive(NetPickup entry)
        { return entry.pedestalVariant != 0 ? entry.pedestal != null && !entry.pedestal.pickedUp && entry.pedestal.gameObject.activeInHierarchy : entry.pickup != null && entry.pickup.gameObject.activeInHierarchy; }
        /// <summary>
        /// The sprite's local bounds must be finite and non-empty, lie within -8..8 on both axes,
        /// and span at most 8 per axis. They are then widened to include the pivot at (0,0) and
        /// moved to position. Local x of 0.2..1.2 becomes 0..1.2, while -0.5..1.5 stays the same.
        /// </summary>
        private static bool PedestalPlacementBounds(RewardPedestal shape, Vector2 position, out Bounds bounds)
        { bounds = new Bounds(); if (shape == null || shape.sprite == null || !IsFinite(position.x) || !IsFinite(position.y)) return false; bounds = shape.sprite.GetBounds(); if (!IsFinite(bounds.min.x) || !IsFinite(bounds.min.y) || !IsFinite(bounds.max.x) || !IsFinite(bounds.max.y) || bounds.max.x <= bounds.min.x || bounds.max.y <= bounds.min.y || bounds.min.x < -8f || bounds.min.y < -8f || bounds.max.x > 8f || bounds.max.y > 8f || bounds.max.x - bounds.min.x > 8f || bounds.max.y - bounds.min.y > 8f) return false; bounds.SetMinMax(new Vector3(Mathf.Min(0f, bounds.min.x), Mathf.Min(0f, bounds.min.y), 0f) + (Vector3)position, new Vector3(Mathf.Max(0f, bounds.max.x), Mathf.Max(0f, bounds.max.y), 0f) + (Vector3)position); return true; }
        /// <summary>
        /// Host only; on any failure it returns false and position keeps the template value. The
        /// template's own footprint is reserved, so the chosen spot never overlaps it. Every
        /// unclaimed pedestal already in the room is reserved too, and one that can't be measured
        /// aborts placement. The search size is the pivot-inclusive extent plus 1.5, rounded up: an
        /// x range of -0.5..1.5 needs ceil(3.5) = 4 cells. Valid cells must lie in the same room,
        /// within squared distance 100 of the template, and at least 0.75
        /// clear of every reserved box. The result is placed 0.75 into the found cell, offset by
        /// the pivot, and is rejected if it lands more than 8 units away (64 squared).
        /// </summary>
        private bool TryPersonalPedestalPosition(PersonalLootTemplate template, out Vector2 position)
        { position = template.position; GameManager manager = GameManager.HasInstance ? GameManager.Instance : null; if (IsClient || manager == null || manager.IsLoadingLevel || manager.Dungeon == null || manager.Dungeon.data == null) return false; RoomHandler room = template.position.GetAbsoluteRoom(); RewardPedestal shape = template.pedestal != null ? template.pedestal : PedestalPrefab(template.pedestalVariant); if (room == null || !PedestalPlacementBounds(shape, template.position, out Bounds footprint)) return false; List<Bounds> reserved = new List<Bounds> { footprint }; foreach (NetPickup other in netPickupsById.Values) { if (other.pedestalVariant == 0 || other.claimed || other.position.GetAbsoluteRoom() != room) continue; if (!PedestalPlacementBounds(other.pedestal != null ? other.pedestal : PedestalPrefab(other.pedestalVariant), other.position, out Bounds placed)) return false; reserved.Add(placed); } Bounds bounds = shape.sprite.GetBounds(); float minX = Mathf.Min(0f, bounds.min.x), minY = Mathf.Min(0f, bounds.min.y); IntVector2 size = new IntVector2(Mathf.CeilToInt(Mathf.Max(0f, bounds.max.x) - minX + 1.5f), Mathf.CeilToInt(Mathf.Max(0f, bounds.max.y) - minY + 1.5f)); DungeonData data = manager.Dungeon.data; CellValidator valid = cell => { if (!data.CheckInBoundsAndValid(cell) || data.GetAbsoluteRoomFromPosition(cell) != room || (new Vector2(cell.x + .5f, cell.y + .5f) - template.position).sqrMagnitude > 100f) return false; foreach (Bounds r in reserved) if (cell.x + 1f > r.min.x - .75f && cell.x < r.max.x + .75f && cell.y + 1f > r.min.y - .75f && cell.y < r.max.y + .75f) return false; return true; }; IntVector2? cell2 = room.GetNearestAvailableCell(template.position, size, CellTypes.FLOOR, false, valid); if (!cell2.HasValue) return false; Vector2 chosen = new Vector2(cell2.Value.x + .75f - minX, cell2.Value.y + .75f - minY); if ((chosen - template.position).sqrMagnitude > 64f) return false; position = chosen; return true;
        }
        /// <summary>
        /// Returns false for claimed entries and for entries owned by another participant; an empty
        /// owner Guid counts as shared. It returns true at once if a view already exists. New views
        /// stop at 512 replicas and need the item's equipment kind to match the state's kind.
        /// </summary>
        private bool EnsurePedestalView(NetPickup entry)
        { if (entry.claimed || entry.owner != Guid.Empty && entry.owner != participantId) return false; if (entry.pedestal != null) return true; if (!CanCreateEnemyDummies() || ClientRecoveryBlocked || replicaPedestals.Count >= 512) return false; RewardPedestal prefab = PedestalPrefab(entry.pedestalVariant); PickupObject item = PickupObjectDatabase.GetById(entry.pickupObjectId); RoomHandler placementRoom = entry.position.GetAbsoluteRoom(); if (prefab == null || item == null || EquipmentKind(item) != entry.state.kind || placementRoom == null) return false; bool oldConfigure = configuringPedestalView; RewardPedestal view = null; configuringPedestalView = true; try { GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject, (Vector3)entry.position, Quaternion.identity); view = go.GetComponent<RewardPedestal>(); view.UsesSpecificItem = false; view.UsesDelayedConfiguration = true; view.SpawnsTertiarySet = false; view.ReturnCoopPlayerOnLand = false; view.MimicGuid = null; view.contents = item; view.pickedUp = false; if (view.spriteAnimator != null) { tk2dSpriteAnimationClip clip = view.spriteAnimator.GetClipByName(view.spawnAnimName); view.spriteAnimator.Stop(); if (clip != null && clip.frames != null && clip.frames.Length > 0) { tk2dSpriteAnimationFrame frame = clip.frames[clip.frames.Length - 1]; view.sprite.SetSprite(frame.spriteCollection, frame.spriteId); } } if (view.VFX_PreSpawn != null) view.VFX_PreSpawn.SetActive(false); view.renderer.enabled = true; view.ConfigureOnPlacement(placementRoom); view.ForceConfiguration(); view.sprite.UpdateZDepth(); if (view.specRigidbody != null) { view.specRigidbody.enabled = true; view.specRigidbody.Reinitialize(); PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(view.specRigidbody); } placementRoom.RegisterInteractable(view); entry.pedestal = view; pedestalPickups[view] = entry; replicaPedestals.Add(view); LogBoth("PEDESTAL-VIEW net=" + entry.netId + " item=" + entry.pickupObjectId); return true; } catch (Exception ex) { if (view != null) { RetirePedestalView(new NetPickup { pedestal = view }); UnityEngine.Object.Destroy(view.gameObject); } LogBoth("PEDESTAL-VIEW-WAIT net=" + entry.netId + " " + ex.GetType().Name); return false; } finally { configuringPedestalView = oldConfigure; } }
        /// <summary>
        /// Rejects the claim when the entry is claimed, settlement is pending or final, the
        /// checkpoint blocks, the slot is down, or its position is unknown or non-finite. The
        /// player's cell and the pedestal's cell must be valid and in the same non-null room. Reach
        /// uses the sprite bounds, without the pivot widening, and clamps the player onto them. The
        /// squared distance to that point must be under 1. With bounds x 10..12, y 5..6, a player
        /// at (12.6, 5.5) clamps to (12, 5.5), giving 0.36 and a pass. A player at (13.1, 5.5)
        /// gives 1.21 and fails.
        /// </summary>
        private bool PedestalClaimInReach(int slot, NetPickup entry)
        { Vector2 player; if (entry.claimed || settlementPending || settlementFinalized || CheckpointLocalBlocked || IsCoopDown(slot) || !TryCoopPosition(slot, out player) || !IsFinite(player.x) || !IsFinite(player.y) || !GameManager.HasInstance) return false; GameManager manager = GameManager.Instance; if (manager.IsLoadingLevel || manager.Dungeon == null || manager.Dungeon.data == null) return false; DungeonData data = manager.Dungeon.data; IntVector2 a = player.ToIntVector2(), b = entry.position.ToIntVector2(); if (!data.CheckInBoundsAndValid(a) || !data.CheckInBoundsAndValid(b) || data.GetAbsoluteRoomFromPosition(a) == null || data.GetAbsoluteRoomFromPosition(a) != data.GetAbsoluteRoomFromPosition(b)) return false; RewardPedestal shape = entry.pedestal != null ? entry.pedestal : PedestalPrefab(entry.pedestalVariant); if (shape == null || shape.sprite == null) return false; Bounds bounds = shape.sprite.GetBounds(); bounds.SetMinMax(bounds.min + (Vector3)entry.position, bounds.max + (Vector3)entry.position); float x = Mathf.Clamp(player.x, bounds.min.x, bounds.max.x), y = Mathf.Clamp(player.y, bounds.min.y, bounds.max.y); return (player - new Vector2(x, y)).sqrMagnitude < 1f; }
    }
}
