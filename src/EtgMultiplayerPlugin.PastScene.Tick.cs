/*
 * Runs the per-frame work that mirrors the game's "past" scenes between host and clients.
 * TickPastScene first clears the mirrored view when the session ends, settlement begins or the
 * host's view goes stale. It then finds past-scene controllers, one type per stage, and every five
 * seconds logs counters and rendering diagnostics. On a client it applies the received view and
 * player state and replays deferred frames. On the host it samples registered renderers, text
 * boxes, bodies, doors and rigidbodies and publishes them as frames. The staged discovery and host
 * scans spread the costly FindObjectsOfType calls over several frames.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The order of the early returns matters: teardown checks come first, then settlement,
        /// then staleness, then loading, so no discovery or publishing runs while any of them
        /// applies.
        /// </summary>
        private void TickPastScene()
        {
            // A client view left over after the session ended, or held by a peer that is no longer
            // a client, is cleared before anything else is checked.
            if (pastSceneViewFrame != null && (!sessionStarted || !IsClient))
            {
                ClearPastScene();
                return;
            }
            if (!sessionStarted || !GameManager.HasInstance)
            {
                return;
            }
            GameManager game = GameManager.Instance;
            // While settlement is pending or finalized the past scene is torn down. Run controls
            // are frozen and the game is paused only when the native death page does not own
            // settlement.
            if (settlementPending || settlementFinalized)
            {
                if (pastSceneActive)
                {
                    ClearPastScene();
                    if (!nativeDeathPageOwnsSettlement)
                    {
                        FreezeLocalRunControls();
                        game.PauseRaw(true);
                    }
                }
                return;
            }
            // The view counts as stale after 8 seconds without received traffic, or when no view
            // arrived for over 5 seconds outside a level load. A load alone does not clear it, so
            // a long transition keeps the last view.
            if (pastSceneViewFrame != null && (sinceLastRx >= 8f || (!game.IsLoadingLevel && Time.unscaledTime - pastSceneLastViewAt > 5f)))
            {
                ClearPastScene();
                return;
            }
            // Controllers are not searched for and nothing is sampled while a level is loading.
            if (game.IsLoadingLevel)
            {
                return;
            }
            // The host's view shows the arkship: keep discovery running until
            // this client's Ark controller is registered.
            if (IsClient && pastSceneArk == null &&
                (pastSceneViewFlags & PastSceneWire.ViewFlags.Ark) != 0 && float.IsPositiveInfinity(pastSceneDiscoverAt))
            {
                // Stage 4 is the Ark stage, so discovery starts there instead of at stage 0, and
                // the time is set to now so it runs this tick.
                pastSceneDiscoverStage = 4;
                pastSceneDiscoverAt = Time.unscaledTime;
            }
            // Each due tick handles one stage and moves to the next. From stage 3 the next stage
            // is 4 and runs on the following tick. From stage 4, (4 + 1) % 5 is 0, so the due time
            // becomes infinity and discovery idles until something sets it again.
            if (Time.unscaledTime >= pastSceneDiscoverAt)
            {
                int stage = pastSceneDiscoverStage;
                pastSceneDiscoverStage = (stage + 1) % 5;
                // Once the cycle wraps back to stage 0, idle until the next
                // discovery request.
                pastSceneDiscoverAt = pastSceneDiscoverStage == 0 ? float.PositiveInfinity : Time.unscaledTime;
                // RegisterPastSceneController receives every controller of the stage's type found
                // in the scene; stages 0 to 3 run on both host and client.
                if (stage == 0)
                {
                    foreach (PilotPastController controller in UnityEngine.Object.FindObjectsOfType<PilotPastController>())
                    {
                        RegisterPastSceneController(controller);
                    }
                }
                else if (stage == 1)
                {
                    foreach (PastLabMarineController controller in UnityEngine.Object.FindObjectsOfType<PastLabMarineController>())
                    {
                        RegisterPastSceneController(controller);
                    }
                }
                else if (stage == 2)
                {
                    foreach (RobotPastController controller in UnityEngine.Object.FindObjectsOfType<RobotPastController>())
                    {
                        RegisterPastSceneController(controller);
                    }
                }
                else if (stage == 3)
                {
                    foreach (BulletPastRoomController controller in UnityEngine.Object.FindObjectsOfType<BulletPastRoomController>())
                    {
                        RegisterPastSceneController(controller);
                    }
                }
                else if (IsClient && (pastSceneViewFlags & PastSceneWire.ViewFlags.Ark) != 0)
                {
                    foreach (ArkController controller in UnityEngine.Object.FindObjectsOfType<ArkController>())
                    {
                        RegisterPastSceneController(controller);
                    }
                    // The arkship may not exist on the client yet: retry on a
                    // short cadence until it is found.
                    if (pastSceneArk == null)
                    {
                        // If no Ark was found, stage 4 is queued again 0.5 seconds later. The
                        // stage-0 wrap above never runs, so discovery keeps retrying until
                        // pastSceneArk is set.
                        pastSceneDiscoverStage = 4;
                        pastSceneDiscoverAt = Time.unscaledTime + 0.5f;
                    }
                }
            }
            // Diagnostics, applying and publishing only run while a past scene is active;
            // discovery above runs either way.
            if (!pastSceneActive)
            {
                return;
            }
            RefreshPastSceneRoots(Time.unscaledTime);
            // Diagnostics are rate-limited to once every 5 seconds of unscaled time, so they keep
            // running while the game is paused.
            if (Time.unscaledTime >= pastSceneDiagAt)
            {
                pastSceneDiagAt = Time.unscaledTime + 5.0f;
                LogBoth("PAST-SCENE tx=" + pastSceneSent + " rx=" + pastSceneReceived +
                    " sources=" + hostPastSceneSources.Count +
                    " views=" + pastSceneViews.Count +
                    " controls=" + pastSceneControls.Count + " pending=" + pastSceneSends.Count +
                    " bodyFrames=" + pastBodyFrames + " bodyNull=" + pastBodyNullFrames +
                    " bodyPkts=" + pastBodyPackets + " bodyRx=" + pastBodyFramesClient +
                    " bodyBlocked=" + pastBodyBlocked + " bodyEnds=" + pastBodyEndsClient +
                    " endRenderer=" + pastBodyEndsRenderer + " endSynthetic=" + pastBodyEndsSynthetic +
                    " bodyEndFirst=" + (pastBodyEndFirst ?? "-") + " bodyLast=" + (pastBodyLast ?? "-"));
                // The owners are taken in both branches, so that list is drained in step with the
                // names even when no names are missing.
                string[] missing = PastSceneVisual.TakeMissingShaderNames();
                if (missing.Length > 0)
                {
                    LogBoth("PAST-SHADER-MISSING count=" + missing.Length +
                        " names=" + string.Join(" | ", missing) +
                        " owners=" + string.Join(" | ", PastSceneVisual.TakeMissingShaderOwners()));
                }
                else
                {
                    PastSceneVisual.TakeMissingShaderOwners();
                }
                // Without a Pixelator instance each flag logs as 0 and the fade values log as "?".
                Pixelator pixelator = Pixelator.HasInstance ? Pixelator.Instance : null;
                Camera[] found = UnityEngine.Object.FindObjectsOfType<Camera>();
                int negativeDepthCameras = 0;
                foreach (Camera camera in found)
                {
                    if (camera != null && camera.depth < 0f)
                    {
                        negativeDepthCameras++;
                    }
                }
                LogBoth("PAST-BG-DIAG client=" + (IsClient ? 1 : 0) +
                    " gbuffer=" + ((pixelator != null && pixelator.DoRenderGBuffer) ? 1 : 0) +
                    " finalNonFaded=" + ((pixelator != null && pixelator.DoFinalNonFadedLayer) ? 1 : 0) +
                    " occlusion=" + ((pixelator != null && pixelator.DoOcclusionLayer) ? 1 : 0) +
                    " additionalBG=" + ((pixelator != null && pixelator.AdditionalBGCamera != null) ? 1 : 0) +
                    " cameras=" + found.Length + " negDepthCameras=" + negativeDepthCameras +
                    " fade=" + (pixelator != null ? pixelator.fade.ToString("F2") : "?") +
                    " fadeColor=" + (pixelator != null ? pixelator.FadeColor.ToString() : "?"));
                if (IsClient)
                {
                    // Every tracked local source is listed with its enabled state, but only
                    // identities containing "/Quad" are counted. The final argument to
                    // LogStatusSample is true when every counted quad is disabled, including when
                    // there are none.
                    int localQuads = 0;
                    int localQuadsDisabled = 0;
                    string localQuadNames = "";
                    foreach (KeyValuePair<string, Renderer> pair in localPastSceneSources)
                    {
                        localQuadNames += " [" + pair.Key + "]=" + ((pair.Value != null && pair.Value.enabled) ? 1 : 0);
                        if (pair.Key.IndexOf("/Quad", StringComparison.Ordinal) < 0)
                        {
                            continue;
                        }
                        localQuads++;
                        if (pair.Value != null && !pair.Value.enabled)
                        {
                            localQuadsDisabled++;
                        }
                    }
                    LogStatusSample(ref pastSceneQuadLog, "PAST-QUAD-DIAG local=" + localQuads +
                        " disabled=" + localQuadsDisabled + " tracked=" + localPastSceneSources.Count +
                        " names=" + localQuadNames, Time.unscaledTime, localQuads == localQuadsDisabled);
                }
                else
                {
                    // The host side only counts its quad sources, since its renderers are the
                    // originals being sampled.
                    int hostQuads = 0;
                    foreach (KeyValuePair<Renderer, PastSceneSource> pair in hostPastSceneSources)
                    {
                        if (pair.Value.Identity.IndexOf("/Quad", StringComparison.Ordinal) >= 0)
                        {
                            hostQuads++;
                        }
                    }
                    LogStatusSample(ref pastSceneQuadLog, "PAST-QUAD-DIAG host=" + hostQuads +
                        " tracked=" + hostPastSceneSources.Count, Time.unscaledTime, true);
                }
                if (IsClient)
                {
                    // On a client, rogue beams are found by their source identity in the received
                    // views and described by PastSceneVisual.
                    string rogueBeams = "";
                    foreach (KeyValuePair<uint, PastSceneVisual> pair in pastSceneViews)
                    {
                        if (pair.Value.Source.IndexOf("rogue-", StringComparison.Ordinal) >= 0)
                        {
                            rogueBeams += " [" + pair.Key + "]" + pair.Value.Describe();
                        }
                    }
                    LogBoth("PAST-BEAM-DIAG client views=" + pastSceneViews.Count +
                        " rogue=" + (rogueBeams.Length == 0 ? "none" : rogueBeams));
                }
                else
                {
                    string rogueBeams = "";
                    foreach (KeyValuePair<Renderer, PastSceneSource> pair in hostPastSceneSources)
                    {
                        if (pair.Value.Identity.IndexOf("rogue-", StringComparison.Ordinal) < 0)
                        {
                            continue;
                        }
                        // For each rogue source the host logs: enabled flag, vertex count and
                        // first-submesh triangle index count, mesh bounds, layer, sorting layer
                        // and order, shader, emissive power, override-colour alpha, texture name
                        // and size. Missing parts fall back to placeholders such as "-", "n/a" or
                        // "0x0".
                        MeshFilter mesh = pair.Key != null ? pair.Key.GetComponent<MeshFilter>() : null;
                        Mesh shared = mesh != null ? mesh.sharedMesh : null;
                        int vertices = shared != null ? shared.vertexCount : 0;
                        Material material = pair.Key != null ? pair.Key.sharedMaterial : null;
                        rogueBeams += " " + pair.Value.Identity + "=" + ((pair.Key != null && pair.Key.enabled) ? 1 : 0) +
                            ":g" + (vertices > 0 ? vertices + "/" + (shared.subMeshCount > 0 ? shared.GetTriangles(0).Length : 0) : "0") +
                            ":b" + (shared != null ? shared.bounds.size.x.ToString("F1") + "x" + shared.bounds.size.y.ToString("F1") : "0") +
                            ":L" + (pair.Key != null ? pair.Key.gameObject.layer : -1) +
                            ":" + (pair.Key != null ? pair.Key.sortingLayerID : 0) +
                            ":" + (pair.Key != null ? pair.Key.sortingOrder : 0) +
                            ":s{" + (material != null && material.shader != null ? material.shader.name : "-") + "}" +
                            ":e" + (material != null && material.HasProperty("_EmissivePower") ? material.GetFloat("_EmissivePower").ToString("F1") : "n/a") +
                            ":o" + (material != null && material.HasProperty("_OverrideColor") ? material.GetVector("_OverrideColor").w.ToString("F2") : "n/a") +
                            ":t" + (material != null && material.mainTexture != null ? material.mainTexture.name : "none") +
                            ":ts" + (material != null && material.mainTexture != null ? material.mainTexture.width + "x" + material.mainTexture.height : "0x0");
                    }
                    LogBoth("PAST-BEAM-DIAG host sources=" + hostPastSceneSources.Count + " calls=" + pastBeamCalls +
                        " beamNonNull=" + pastBeamNonNull + " rogue=" + (rogueBeams.Length == 0 ? "none" : rogueBeams));
                }
            }
            if (IsClient)
            {
                // The client applies the host's view and player state, then disables each local
                // renderer that belongs to the Ark or is not a quad. Only non-Ark quads keep
                // whatever enabled state they have locally.
                ApplyPastSceneView();
                ApplyPastScenePlayer();
                foreach (KeyValuePair<string, Renderer> pair in localPastSceneSources)
                {
                    if (pair.Value != null && (pair.Key.StartsWith("ArkController/", StringComparison.Ordinal) ||
                        pair.Key.IndexOf("/Quad", StringComparison.Ordinal) < 0))
                    {
                        pair.Value.enabled = false;
                    }
                }
                // Frames wait in pastSceneDeferredTargets until their source is registered as a
                // local target. The values are copied to a list because matching entries are
                // removed inside the loop.
                foreach (PastSceneWire.Frame frame in new List<PastSceneWire.Frame>(pastSceneDeferredTargets.Values))
                {
                    if (localPastSceneTargets.ContainsKey(frame.Source))
                    {
                        pastSceneDeferredTargets.Remove(frame.Id);
                        ApplyPastSceneFrame(frame);
                    }
                }
                return;
            }
            // A session that is neither client nor hosting publishes nothing.
            if (!hosting)
            {
                return;
            }
            // SendPastSceneStates runs on every host tick; everything below is throttled to one
            // pass per 0.05 seconds.
            SendPastSceneStates();
            if (Time.unscaledTime < pastSceneSampleAt)
            {
                return;
            }
            pastSceneSampleAt = Time.unscaledTime + 0.05f;

            // Which controller types are registered decides whether the fog and time-vault scans
            // below run at all.
            bool pastOverlayRoomActive = false;
            bool timeVaultRoomActive = false;
            foreach (Component controller in pastSceneControllers.Keys)
            {
                if (controller is PastLabMarineController) { pastOverlayRoomActive = true; }
                if (controller is BulletPastRoomController) { timeVaultRoomActive = true; }
            }
            // The host scan cycles through six stages, one per due sample. The first cycle steps
            // every 0.05 seconds, about 0.3 seconds in all. After the wrap to stage 0 sets the
            // completion flag, each step waits 0.25 seconds, so a full cycle takes about 1.5
            // seconds.
            bool scan = Time.unscaledTime >= pastSceneHostScanAt;
            int scanStage = pastSceneHostScanStage;
            if (scan)
            {
                pastSceneHostScanStage = (scanStage + 1) % 6;
                if (pastSceneHostScanStage == 0)
                {
                    pastSceneHostInitialScanComplete = true;
                }
                pastSceneHostScanAt = Time.unscaledTime + (pastSceneHostInitialScanComplete ? 0.25f : 0.05f);
                // Stages 0, 1 and 5 refresh cached arrays that are used on every sample. Stages 2,
                // 3 and 4 search and register directly, only on the tick of their own stage.
                if (scanStage == 0)
                {
                    pastSceneCachedDioramas = UnityEngine.Object.FindObjectsOfType<TitleDioramaController>();
                }
                else if (scanStage == 1)
                {
                    pastSceneCachedTunnels = UnityEngine.Object.FindObjectsOfType<TunnelThatCanKillThePast>();
                }
                else if (scanStage == 5)
                {
                    if (pastOverlayRoomActive)
                    {
                        pastSceneCachedFog = UnityEngine.Object.FindObjectsOfType<DimensionFogController>();
                    }
                }
            }
            // Each fog controller is registered under a path relative to its root and sends a
            // kind-15 sample of radius, target radius and state on every pass.
            if (pastOverlayRoomActive)
            {
                foreach (UnityEngine.Object fogValue in pastSceneCachedFog)
                {
                    DimensionFogController fog = (DimensionFogController)fogValue;
                    if (fog == null) { continue; }
                    string fogIdentity = "marine-fog/" + BossChildPath(fog.transform, fog.transform.root);
                    RegisterPastSceneObject(fog.gameObject, fogIdentity);
                    PastSceneWire.Frame fogState = new PastSceneWire.Frame { Kind = 15, Id = PastSceneId(fogIdentity + "/state"), Source = fogIdentity, Values = new[] { fog.radius, fog.targetRadius, (float)fog.m_state } };
                    PublishPastSceneSample(fogState, false);
                }
            }
            // Only dioramas that have a past island sprite are mirrored, and their fade camera is
            // published when present.
            foreach (UnityEngine.Object dioramaValue in pastSceneCachedDioramas)
            {
                TitleDioramaController diorama = (TitleDioramaController)dioramaValue;
                if (diorama == null || diorama.PastIslandSprite == null) { continue; }
                RegisterPastSceneObject(diorama.gameObject, "past-diorama");
                if (diorama.m_fadeCamera != null)
                {
                    PublishPastSceneCamera(diorama.m_fadeCamera, "past-diorama/camera");
                }
            }
            // Each credits tunnel is registered along with the tunnel it targets and any camera
            // among its children.
            foreach (UnityEngine.Object tunnelValue in pastSceneCachedTunnels)
            {
                TunnelThatCanKillThePast tunnelStart = (TunnelThatCanKillThePast)tunnelValue;
                if (tunnelStart == null) { continue; }
                RegisterPastSceneObject(tunnelStart.gameObject, "credits-tunnel");
                if (tunnelStart.targetTunnel != null)
                {
                    PublishPastSceneTunnel(tunnelStart.targetTunnel);
                }
                Camera dioramaCamera = tunnelStart.GetComponentInChildren<Camera>();
                if (dioramaCamera != null)
                {
                    PublishPastSceneCamera(dioramaCamera, "credits-tunnel/camera");
                }
            }
            // Outside stage 2, or with no time-vault room, the empty array makes the loop do
            // nothing without a search.
            UnityEngine.Object[] bullets = scan && scanStage == 2 && timeVaultRoomActive
                ? (UnityEngine.Object[])UnityEngine.Object.FindObjectsOfType<tk2dSpriteFromTexture>()
                : EmptyPastComponents;
            foreach (UnityEngine.Object bulletValue in bullets)
            {
                tk2dSpriteFromTexture helper = (tk2dSpriteFromTexture)bulletValue;
                // Sprite helpers are matched by the exact object name "ending sprite".
                if (helper != null && helper.name == "ending sprite") { RegisterPastSceneObject(helper.gameObject, "bullet-ending-art"); }
            }
            // Only the first registered MEGA_DEATH_MAN room that has an ending quad is handled,
            // because the loop breaks after it. Its spawned quad is matched by the prefab name
            // plus "(Clone)".
            if (scan && scanStage == 3)
            {
                foreach (Component controller in pastSceneControllers.Keys)
                {
                    BulletPastRoomController room = controller as BulletPastRoomController;
                    if (room == null || room.RoomIdentifier != BulletPastRoomController.BulletRoomCategory.MEGA_DEATH_MAN || room.BulletmanEndingQuad == null) { continue; }
                    foreach (MeshRenderer found in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                    {
                        if (found.name == room.BulletmanEndingQuad.name + "(Clone)") { RegisterPastSceneObject(found.gameObject, "bullet-ending-quad"); }
                    }
                    break;
                }
            }
            UnityEngine.Object[] animators = scan && scanStage == 4 ? (UnityEngine.Object[])UnityEngine.Object.FindObjectsOfType<tk2dSpriteAnimator>() : EmptyPastComponents;
            foreach (UnityEngine.Object animatorValue in animators)
            {
                tk2dSpriteAnimator spriteAnimator = (tk2dSpriteAnimator)animatorValue;
                if (spriteAnimator == null) { continue; }
                if (spriteAnimator.name == "TimefallCorpse(Clone)")
                {
                    // Each timefall corpse gets its own identity built from its instance ID, so
                    // several corpses do not share one source.
                    RegisterPastSceneObject(spriteAnimator.gameObject, "timefall-corpse/" + PastSceneId("timefall-instance/" + spriteAnimator.GetInstanceID()));
                }
                // An animator whose root is named after the Ark's gun prefab plus "(Clone)"
                // registers that root under the Ark controller's registered name with "/gun"
                // appended.
                if (pastSceneArk != null && spriteAnimator.transform.root.name ==
                    pastSceneArk.GunPrefab.name + "(Clone)")
                {
                    RegisterPastSceneObject(spriteAnimator.transform.root.gameObject, pastSceneControllers[pastSceneArk] + "/gun");
                }
            }
            // Sources to remove are collected in a scratch list first, because a dictionary cannot
            // be changed while it is being enumerated.
            pastSceneRemovedScratch.Clear();
            float now = Time.unscaledTime;
            foreach (KeyValuePair<Renderer, PastSceneSource> pair in hostPastSceneSources)
            {
                PastSceneSource source = pair.Value;
                // When a source's renderer has been destroyed, a kind-10 frame carrying the
                // source's ID and identity is published and the entry is queued for removal.
                if (source.Renderer == null)
                {
                    PublishPastScene(new PastSceneWire.Frame
                    {
                        Kind = 10,
                        Id = source.Id,
                        Source = source.Identity
                    }, true);
                    pastSceneRemovedScratch.Add(pair.Key);
                    continue;
                }
                bool visible = source.Renderer.enabled &&
                    source.Renderer.gameObject.activeInHierarchy;
                // The source itself decides whether an invisible renderer can be skipped at this
                // time, before the frame is read.
                if (source.CanFastSkipInvisible(visible, now))
                {
                    continue;
                }
                // Non-beam sources that have sent before are read again only when their visibility
                // changed or their next sample time has come. Rogue beams are read on every pass.
                if (!source.IsRogueBeam && source.HasSent && visible == source.LastVisible && now < source.NextSampleAt)
                {
                    continue;
                }
                PastSceneWire.Frame frame = ReadPastSceneRenderer(source);
                if (frame != null)
                {
                    StampRogueBeamDamageFlag(source.Renderer, source.Identity, frame);
                }
                // Null frames are counted for the diagnostics above; frames for sources under
                // "body/" are counted and the last one is remembered.
                if (frame == null)
                {
                    pastBodyNullFrames++;
                }
                else if (source.Identity.StartsWith("body/", StringComparison.Ordinal))
                {
                    pastBodyFrames++;
                    pastBodyLast = source.Identity + "#" + source.Id;
                }
                if (frame != null)
                {
                    PublishPastSceneRenderer(source, frame, now);
                }
            }
            for (int i = 0; i < pastSceneRemovedScratch.Count; i++)
            {
                // Removal happens here, after the enumeration has finished.
                hostPastSceneSources.Remove(pastSceneRemovedScratch[i]);
            }

            // Hide the remote text once its speaker or text box is gone.
            foreach (Transform body in new List<Transform>(hostPastSceneTexts.Keys))
            {
                // Only entries still marked visible are checked. Once one is hidden and published
                // it is skipped from then on and is not sent again.
                PastSceneWire.Frame spoken = hostPastSceneTexts[body];
                if (!spoken.Visible)
                {
                    continue;
                }
                if (body == null || !TextBoxManager.HasTextBox(body))
                {
                    spoken.Visible = false;
                    PublishPastScene(spoken, true);
                }
            }

            // The keys are copied because finished bodies are removed inside the loop. A body
            // whose root is gone gets a kind-10 frame whose ID is derived from "body-end/" plus
            // its identity.
            foreach (int identity in new List<int>(pastSceneBodies.Keys))
            {
                if (pastSceneBodies[identity].Root == null)
                {
                    PublishPastScene(new PastSceneWire.Frame {
                        Kind = 10,
                        Id = PastSceneId("body-end/" + identity),
                        Source = "body/" + identity
                    }, true);
                    pastSceneBodies.Remove(identity);
                }
            }

            foreach (KeyValuePair<string, Component> pair in localPastSceneTargets)
            {
                // Doors send kind-12 samples of open and sealed flags. Rigidbodies send kind-14
                // samples of position and their enabled and collision flags. Both use an ID
                // derived from the target key plus "/state".
                DungeonDoorController door = pair.Value as DungeonDoorController;
                if (door != null)
                {
                    PastSceneWire.Frame state = new PastSceneWire.Frame { Kind = 12, Id = PastSceneId(pair.Key + "/state"), Source = pair.Key, Values = new[] { door.IsOpen ? 1f : 0f, door.IsSealed ? 1f : 0f } };
                    PublishPastSceneSample(state, false);
                }
                SpeculativeRigidbody body = pair.Value as SpeculativeRigidbody;
                if (body != null)
                {
                    Vector3 p = body.transform.position;
                    PastSceneWire.Frame state = new PastSceneWire.Frame { Kind = 14, Id = PastSceneId(pair.Key + "/state"), Source = pair.Key, Values = new[] { p.x, p.y, p.z, body.enabled ? 1f : 0f, body.CollideWithOthers ? 1f : 0f, body.CollideWithTileMap ? 1f : 0f } };
                    PublishPastSceneSample(state, false);
                }
            }
            // The camera view, player, clockhair and UI are published on every throttled pass.
            PublishPastSceneView(game);
            PublishPastScenePlayer(game);
            PublishPastClockhair();
            PublishPastSceneUi();
            // Stored control payloads are broadcast again every 0.2 seconds, each byte array as a
            // separate world packet.
            if (Time.unscaledTime >= pastSceneControlAt)
            {
                pastSceneControlAt = Time.unscaledTime + 0.2f;
                foreach (byte[][] frames in pastSceneControls.Values)
                {
                    foreach (byte[] payload in frames)
                    {
                        BroadcastWorldPacket(payload);
                    }
                }
            }
        }
    }
}
