/*
 * Decides each tick how remote players' ghost bodies are drawn, and makes the local player's
 * projectiles and melee on a client aim at replicated network enemies. TickPresentation gathers
 * per-slot hide reasons into a RemotePresentation bit mask, with revision ordering and a short
 * grace delay, and starts a hurt flash when a peer's reported damage rises. ApplyPresentation then
 * writes the body renderer, tint, shader, outline, scarf and gun through a cached GhostBody
 * lookup. ReleasePresentation tears down one slot's state. Harmony transpilers swap room-enemy
 * queries in several game methods for static replacements, which fall back to the native query
 * outside a client session or for other owners.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Starts the hurt blink, the red flash window and the hurt sound for one remote slot;
        /// TickPresentation calls it when that slot's reported damage total goes up.
        /// </summary>
        private void TriggerRemoteHurtPresentation(int slot)
        {
            // Only slots 0 to 3 get a presentation; any other value is ignored.
            if (slot < 0 || slot > 3) return;

            RemotePresentation state = PresentationFor(slot);
            float now = Time.unscaledTime;
            // A second trigger within 0.18 s of the last is dropped, so damage reported on
            // back-to-back ticks neither restarts the blink nor counts twice.
            if (now - state.hurtTriggeredAt < 0.18f) return;
            state.hurtTriggeredAt = now;
            state.hurtFlashUntil = now + HurtFlashSeconds;
            state.hurtBlinkUntil = now + HurtBlinkSeconds;
            state.flashUntil = now + flashSeconds;
            state.flashes++;
            presentationFlashes++;

            GameObject ghost;
            if (ghosts.TryGetValue(slot, out ghost) && ghost != null)
            {
                // The sound plays at the ghost's position; any exception from the sound engine is
                // swallowed so the presentation tick keeps going.
                try { AkSoundEngine.PostEvent("Play_CHR_general_hurt_01", ghost); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns the slot's presentation state, creating and storing an empty one on first use,
        /// so callers never get null.
        /// </summary>
        private RemotePresentation PresentationFor(int slot)
        {
            RemotePresentation state;
            if (remotePresentations.TryGetValue(slot, out state)) return state;
            state = new RemotePresentation();
            remotePresentations[slot] = state;
            return state;
        }

        /// <summary>
        /// Sets or clears one reason bit in the state's mask. A nonzero revision is compared with
        /// the last revision stored for that bit, and an older update is counted as stale and
        /// dropped.
        /// </summary>
        private void SetPresentationReason(RemotePresentation state, int reason, bool on, uint revision)
        {
            if (state == null) return;
            int index = ReasonIndex(reason);
            // The signed cast of the unsigned difference tolerates wraparound: with 5 stored,
            // revision 3 gives -2 and is dropped; with 0xFFFFFFFE stored, revision 1 gives +3 and
            // is accepted.
            if (revision != 0 && state.reasonRevision[index] != 0
                && (int)(revision - state.reasonRevision[index]) < 0)
            {
                presentationStaleIgnored++;
                return;
            }
            // Revision 0 means unordered: it always applies and never replaces the stored
            // revision.
            if (revision != 0) state.reasonRevision[index] = revision;
            if (on) state.reasons |= reason;
            else state.reasons &= ~reason;
        }

        /// <summary>
        /// Maps each single-bit reason 1, 2, 4, 8 and 16 to slots 0 to 4 of the revision array;
        /// every other value, including reason 32, shares slot 5.
        /// </summary>
        private static int ReasonIndex(int reason)
        {
            switch (reason)
            {
                case 1: return 0;
                case 2: return 1;
                case 4: return 2;
                case 8: return 3;
                case 16: return 4;
                default: return 5;
            }
        }

        // One pass over all remote bodies; GC growth is sampled every 16th tick.
        private int TickPresentation(float dt)
        {
            long phaseStart = Stopwatch.GetTimestamp();
            // Checked before the counter is bumped, so memory is sampled on ticks 0, 16, 32 and so
            // on.
            bool measureGc = (presentationTicks & 15L) == 0L;
            long gcStart = measureGc ? GC.GetTotalMemory(false) : 0L;
            int applied = 0;
            presentationTicks++;
            foreach (KeyValuePair<int, Peer> pair in remotePlayers)
            {
                Peer peer = pair.Value;
                GameObject ghost;
                if (!ghosts.TryGetValue(pair.Key, out ghost) || ghost == null)
                    continue;

                // Presentation state is keyed by the peer's assigned slot, while ghosts and cached
                // bodies are keyed by the remotePlayers key.
                RemotePresentation state = PresentationFor(peer.assignedSlot);
                // Without a pose sequence the revision is 0, so the pose-driven reasons below
                // apply with no stale check.
                uint poseRevision = (uint)(peer.hasPoseSeq ? peer.poseSeq : 0);
                // Hide a body whose pose is missing or stale, or whose floor
                // has differed from ours for 0.4 s or more.
                bool floorAligned = peer.floor == (IsClient ? myFloor : hostFloorCounter);
                float mismatch = PeerFloorMismatchSeconds(peer, floorAligned);
                bool lacksTrustedPose = !peer.hasPos || !peer.hasIdentity
                    || !RemotePoseFresh(peer)
                    || (!floorAligned && mismatch >= 0.4f);
                SetPresentationReason(state, 1,
                    lacksTrustedPose, poseRevision);
                // The missing-sprite reason is local, so it passes revision 0 and always applies.
                SetPresentationReason(state, 2,
                    BodySpriteFor(pair.Key, ghost) == null, 0);
                SetPresentationReason(state, 4,
                    peer.remoteBodyHidden, poseRevision);
                SetPresentationReason(state, 16,
                    peer.remoteStealthed, poseRevision);
                bool presentationLevelReady = false;
                try
                {
                    GameManager presentationManager = GameManager.Instance;
                    presentationLevelReady = presentationManager != null
                        && !presentationManager.IsLoadingLevel;
                }
                catch (Exception) { }
                // Bit 32 marks "not ready": no session yet, no GameManager, or a level still
                // loading.
                SetPresentationReason(state, 32,
                    !sessionStarted || !presentationLevelReady, 0);
                bool downed = false;
                CoopLife life;
                if (coopLives.TryGetValue(peer.assignedSlot, out life))
                {
                    downed = life.downed;
                    // Bit 8 is updated only when a coop life entry exists for the slot; otherwise
                    // it keeps its last value.
                    SetPresentationReason(state, 8,
                        downed, receivedCoopLifeRevision);
                    if (downed) presentationDownedFrames++;
                }
                if (peer.remoteStealthed) presentationStealthFrames++;
                // Only bits 1, 2 and 4 (no trusted pose, no body sprite, body hidden by the peer)
                // hide the body; downed, stealth and not-ready only change counters or how it is
                // drawn.
                bool hasHideReason = (state.reasons & 7) != 0;
                if (hasHideReason)
                {
                    // Records the moment a hide reason first appeared and keeps that time while
                    // any reason persists.
                    if (!hideSince.TryGetValue(peer.assignedSlot, out hideSinceAt))
                        hideSince[peer.assignedSlot] = Time.unscaledTime;
                }
                else
                {
                    hideSince.Remove(peer.assignedSlot);
                }
                float hiddenFor = 0f;
                if (hideSince.TryGetValue(peer.assignedSlot, out hideSinceAt))
                    hiddenFor = Time.unscaledTime - hideSinceAt;
                // Grace delay: if a hide reason began at 10.0 s, at 10.2 s hiddenFor is 0.2 and
                // the body stays visible; at 10.4 s it hides. Brief gaps therefore do not flicker
                // the body.
                bool desired = !hasHideReason || hiddenFor < 0.35f;
                // In an Ark past scene, the scene's view flags can hide every remote body, or only
                // the slot 0 body, regardless of reasons.
                if ((pastSceneViewFlags & PastSceneWire.ViewFlags.Ark) != 0)
                {
                    bool observerHidden = (pastSceneViewFlags
                        & PastSceneWire.ViewFlags.AllPlayersHidden) != 0;
                    bool chosenBodyHidden = peer.assignedSlot == 0
                        && (pastSceneViewFlags
                            & PastSceneWire.ViewFlags.HostBodyHidden) != 0;
                    if (observerHidden || chosenBodyHidden) desired = false;
                }
                if (!desired)
                {
                    // Counts hidden frames per reason bit index, limited to the three bits that
                    // can hide a body.
                    int reasons = state.reasons & 7;
                    for (int reason = 0; reason < 6; reason++)
                        if ((reasons & (1 << reason)) != 0)
                            presentationHiddenByReason[reason]++;
                }
                bool transition = desired != state.visible;

                PlayerVitals snapshotVitals;
                if (playerVitals.TryGetValue(peer.assignedSlot, out snapshotVitals)
                    && snapshotVitals != null)
                {
                    // The first damage sample for a slot only sets the baseline; a later rise of
                    // more than 0.001 triggers the hurt presentation.
                    if (lastFlashDamage.TryGetValue(peer.assignedSlot, out double previousDamage)
                        && snapshotVitals.damageTaken > previousDamage + 0.001)
                    {
                        TriggerRemoteHurtPresentation(peer.assignedSlot);
                    }
                    lastFlashDamage[peer.assignedSlot] = snapshotVitals.damageTaken;
                }
                bool flashing = Time.unscaledTime < state.flashUntil;

                bool before = state.visible;
                // Called before state.visible is updated, so "before" and "transition" both
                // describe the previous frame.
                ApplyPresentation(pair.Key, ghost, peer, state, desired, flashing, downed, transition);
                if (desired != before) presentationFlips++;
                state.visible = desired;
                state.applied++;
                applied++;
                if (!desired) presentationHiddenFrames++;
            }
            // Elapsed Stopwatch ticks are turned into milliseconds: 20,000 ticks at a 10,000,000
            // Hz frequency is 2 ms.
            RecordOutlineCpu((float)((Stopwatch.GetTimestamp() - phaseStart) * 1000.0
                / Stopwatch.Frequency), !outlineCreatedThisFrame);
            // The flag is cleared after it is reported so the next tick starts from false.
            outlineCreatedThisFrame = false;
            TickMeterPresentation(dt);
            if (measureGc)
            {
                // The delta can be negative when a collection ran between the two samples.
                presentationAllocDeltaBytes += GC.GetTotalMemory(false) - gcStart;
                presentationAllocSamples++;
            }
            // Returns how many remote bodies with a live ghost were processed this tick.
            return applied;
        }

        // Apply presentation on one cached ghost body; renderer state and tint
        // are written only when they change.
        private void ApplyPresentation(int key, GameObject ghost, Peer peer,
            RemotePresentation state, bool visible, bool flash, bool downed, bool changed)
        {
            // Any exception inside silently skips the remaining steps for this body only.
            try
            {
                // During the blink window the body alternates every 0.1 s: 0.15 s after the hit
                // gives interval 1 (odd, hidden), 0.25 s gives interval 2 (even, shown). Downed
                // bodies never blink.
                bool hurt = !downed && visible
                    && Time.unscaledTime < state.hurtBlinkUntil
                    && (Mathf.FloorToInt((Time.unscaledTime - state.hurtTriggeredAt)
                        / 0.1f) & 1) == 1;
                bool bodyVisible = visible && !hurt;

                tk2dBaseSprite body = BodySpriteFor(key, ghost);
                if (body != null)
                {
                    // Toggle the sprite RENDERER, never the ghost GameObject:
                    // a disabled root deactivates the whole remote body.
                    Renderer bodyRenderer = body.renderer;
                    if (bodyRenderer != null && bodyRenderer.enabled != bodyVisible)
                        bodyRenderer.enabled = bodyVisible;

                    // The red tint is shown only during the flash window and never on a downed
                    // body.
                    Color tint = !downed && flash
                        ? new Color(1f, 0.55f, 0.55f, 1f)
                        : Color.white;
                    if (body.color != tint) body.color = tint;
                    if (downed && visible) presentationDownedGreyFrames++;

                    // Calls the shader swap only when the metal-skin flag differs from the last
                    // value recorded, or when nothing is recorded yet and metal skin is on.
                    if (metalSkinLast.TryGetValue(key, out bool previousMetalSkin)
                        ? previousMetalSkin != peer.remoteMetalSkin
                        : peer.remoteMetalSkin)
                        ApplyRemoteMetalSkin(key, body, peer.remoteMetalSkin);

                    ApplyRemoteHollowPresentation(state, body,
                        peer.remoteHollow, bodyVisible);
                }

                // Outline and scarf follow bodyVisible, so they blink and hide together with the
                // body.
                SetRemoteOutlineVisible(peer.assignedSlot, bodyVisible);
                ApplyScarfVisibility(peer.assignedSlot, bodyVisible);

                // The gun is also hidden while downed; the counter rises only when the setter
                // reports true for a downed body.
                if (SetRemoteGunVisible(peer, ghost, bodyVisible && !downed))
                {
                    if (downed) presentationDownedGunHidden++;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Swaps the body material's shader to the metal-skin shader and back, remembering the
        /// shader it replaced so it can be restored.
        /// </summary>
        private void ApplyRemoteMetalSkin(int slot, tk2dBaseSprite body, bool active)
        {
            if (body == null || body.renderer == null) return;
            Material material = body.renderer.material;
            if (material == null || material.shader == null) return;

            Shader original;
            bool hasOriginal = metalSkinOriginalShader.TryGetValue(slot, out original);
            if (active)
            {
                // When the shader is already the metal one, it returns without updating
                // metalSkinLast.
                if (material.shader.name == MetalSkinShaderName) return;
                Shader metal = ShaderCache.Acquire(MetalSkinShaderName);
                // When the shader can't be acquired, nothing is recorded, so later calls retry the
                // swap and add to the missing count each time.
                if (metal == null)
                {
                    metalSkinMissing++;
                    return;
                }
                // The original is stored only once, so a repeated swap can never record the metal
                // shader as the original.
                if (!hasOriginal) metalSkinOriginalShader[slot] = material.shader;
                material.shader = metal;
                metalSkinLast[slot] = true;
                metalSkinApplied++;
            }
            else
            {
                metalSkinLast[slot] = false;
                // Restores only when an original is known and the metal shader is still on; either
                // way the slot is recorded as not metal.
                if (!hasOriginal || material.shader.name != MetalSkinShaderName) return;
                material.shader = original;
                metalSkinOriginalShader.Remove(slot);
                metalSkinRestored++;
            }
        }

        /// <summary>
        /// Returns the cached animator and sprite for a ghost. The cache entry is reused only while
        /// it points to the same ghost object, so a replaced ghost is looked up again.
        /// </summary>
        private GhostBody GhostBodyFor(int key, GameObject ghost)
        {
            GhostBody cached;
            if (ghostBodies.TryGetValue(key, out cached) && cached.ghost == ghost) return cached;

            GhostBody body = new GhostBody();
            body.ghost = ghost;
            body.animator = FindBodyAnimator(ghost);
            body.animatorSprite = body.animator != null ? body.animator.GetComponent<tk2dBaseSprite>() : null;
            // Prefers the sprite on the body animator's object, falling back to the first sprite
            // anywhere under the ghost, inactive children included.
            body.sprite = body.animatorSprite != null
                ? body.animatorSprite
                : ghost.GetComponentInChildren<tk2dBaseSprite>(true);
            ghostBodies[key] = body;
            return body;
        }

        /// <summary>
        /// Picks the animator that drives the player body among all animators under the ghost,
        /// inactive ones included.
        /// </summary>
        private static tk2dSpriteAnimator FindBodyAnimator(GameObject ghost)
        {
            if (ghost == null) return null;

            tk2dSpriteAnimator[] animators = ghost.GetComponentsInChildren<tk2dSpriteAnimator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                // A child named "PlayerSprite" wins outright.
                if (animators[i].gameObject.name == "PlayerSprite")
                    return animators[i];
            }

            // Fallback: the animator with the most clips; ties keep the earliest one, and when
            // none has any clips the result is null.
            int best = 0;
            tk2dSpriteAnimator bestAnimator = null;
            for (int i = 0; i < animators.Length; i++)
            {
                int clips = animators[i].Library != null && animators[i].Library.clips != null
                    ? animators[i].Library.clips.Length
                    : 0;
                if (clips > best)
                {
                    best = clips;
                    bestAnimator = animators[i];
                }
            }
            return bestAnimator;
        }

        /// <summary>
        /// Uncached lookup with the same preference order as GhostBodyFor: the animator's sprite
        /// first, then any sprite under the ghost.
        /// </summary>
        private static tk2dBaseSprite FindBodySprite(GameObject ghost)
        {
            tk2dSpriteAnimator animator = FindBodyAnimator(ghost);
            if (animator != null)
            {
                tk2dBaseSprite animatorSprite = animator.GetComponent<tk2dBaseSprite>();
                if (animatorSprite != null) return animatorSprite;
            }
            if (ghost == null) return null;
            return ghost.GetComponentInChildren<tk2dBaseSprite>(true);
        }

        /// <summary>
        /// Cached body sprite for a ghost; null when the ghost is gone.
        /// </summary>
        private tk2dBaseSprite BodySpriteFor(int key, GameObject ghost)
        {
            if (ghost == null) return null;
            return GhostBodyFor(key, ghost).sprite;
        }

        /// <summary>
        /// Ark scenes with guns hidden and a peer who is petting both force the gun off; returns
        /// whatever the visuals setter returns.
        /// </summary>
        private bool SetRemoteGunVisible(Peer peer, GameObject ghost, bool visible)
        {
            if ((pastSceneViewFlags & PastSceneWire.ViewFlags.Ark) != 0
                && (pastSceneViewFlags & PastSceneWire.ViewFlags.GunsHidden) != 0)
                visible = false;
            return SetRemoteGunVisualsVisible(peer, ghost,
                visible && !peer.remotePetting);
        }

        /// <summary>
        /// Drops everything held for a slot when its peer leaves; negative slots are ignored.
        /// </summary>
        private void ReleasePresentation(int slot)
        {
            if (slot < 0)
                return;

            // Return a lent body before dropping the slot's state.
            ReleasePlayerCosmicBody(slot);

            RemotePresentation state;
            if (remotePresentations.TryGetValue(slot, out state))
            {
                // Hand the body's own material back before the state goes.
                if (state.ghostMaterial != null) RestoreRemoteGhostFormMaterial(state);
                // The hollow presentation is released while the state object still exists, before
                // it is removed from the map.
                ReleaseRemoteHollowPresentation(state);
            }
            // Removes every per-slot map entry so a peer later taking this slot starts from
            // defaults, including a fresh damage baseline and shader record.
            remotePresentations.Remove(slot);
            lastFlashDamage.Remove(slot);
            metalSkinOriginalShader.Remove(slot);
            metalSkinLast.Remove(slot);
            hideSince.Remove(slot);
            ReleaseScarfMesh(slot);
            // Finally releases the outline, tagged with the reason "peer-gone".
            ReleaseRemoteOutline(slot, "peer-gone", true);
        }

        /// <summary>
        /// Builds a one-line diagnostic string such as "pres=vis1/2:hiddenFrames…" from the
        /// presentation counters, with hidden-frame counts for reason indices 0, 1, 2 and 5,
        /// followed by the outline summary.
        /// </summary>
        private string DescribePresentation()
        {
            int visible = 0;
            int total = 0;
            foreach (KeyValuePair<int, RemotePresentation> pair in remotePresentations)
            {
                total++;
                if (pair.Value.visible) visible++;
            }

            return "pres=vis" + visible + "/" + total
                + ":hiddenFrames" + presentationHiddenFrames
                + ":hiddenBy[link" + presentationHiddenByReason[0]
                + " body" + presentationHiddenByReason[1]
                + " shooter" + presentationHiddenByReason[2]
                + " ready" + presentationHiddenByReason[5]
                + "]"
                + ":stealthFrames" + presentationStealthFrames
                + ":downedFrames" + presentationDownedFrames
                + ":downedGrey" + presentationDownedGreyFrames
                + ":downedGunHidden" + presentationDownedGunHidden
                + ":flash" + presentationFlashes
                + ":flips" + presentationFlips
                + ":nudges" + ghostFrameNudges
                + ":wouldRestart" + ghostFrameWouldRestart
                + ":stale" + presentationStaleIgnored
                + ":ticks" + presentationTicks
                + ":alloc" + presentationAllocDeltaBytes + "/" + presentationAllocSamples
                + " bodyOverride=" + remoteOverrideColorApplied
                + "/" + remoteOverrideColorMissing
                + "/" + remoteOverrideColorChanges
                + " bodyFlat=" + remoteFlatColorApplied
                + "/" + remoteFlatColorMissing
                + "/" + remoteFlatColorChanges
                + " " + DescribeOutlines();
        }
        /// <summary>
        /// Transpiles six target-finding methods so the local player's projectiles and melee query
        /// replica enemies, and sends the companion target behaviour through its own transpiler.
        /// </summary>
        private void InstallPlayerProjectileTargetHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(HomingModifier), "ModifyVelocity"),
                null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "PlayerProjectileTargetsTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(CerebralBoreProjectile), "AcquireTarget"),
                null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "PlayerProjectileTargetsTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(SpawnProjModifier), "Update"),
                null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "PlayerProjectileTargetsTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(ChainBulletsModifier), "DoChain"),
                null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "PlayerProjectileTargetsTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(InstantlyDamageAllProjectile), "Move"),
                null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "PlayerProjectileTargetsTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(Gun), "DealDamageToEnemiesInArc"),
                null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "PlayerProjectileTargetsTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(TargetPlayerBehavior), "Update"),
                null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "CompanionTargetsTranspiler"));
        }

        /// <summary>
        /// Rewrites the room-enemy query inside each patched method as a call to a static
        /// replacement that takes the same arguments plus the owning projectile, hit body or gun.
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayerProjectileTargetsTranspiler(IEnumerable<CodeInstruction> original, MethodBase __originalMethod)
        {
            bool randomTarget = __originalMethod.DeclaringType == typeof(SpawnProjModifier);
            bool chainTarget = __originalMethod.DeclaringType == typeof(ChainBulletsModifier);
            bool nearbyAction = __originalMethod.DeclaringType == typeof(InstantlyDamageAllProjectile);
            bool meleeTarget = __originalMethod.DeclaringType == typeof(Gun);
            // The query is chosen by the patched type: a nearby-action call, a random-enemy call,
            // or otherwise the active-enemies list.
            MethodInfo query = nearbyAction
                ? AccessTools.Method(typeof(RoomHandler), "ApplyActionToNearbyEnemies", new[]
                {
                    typeof(Vector2), typeof(float), typeof(Action<AIActor, float>)
                })
                : randomTarget
                ? AccessTools.Method(typeof(RoomHandler), "GetRandomActiveEnemy", new[] { typeof(bool) })
                : AccessTools.Method(typeof(RoomHandler), "GetActiveEnemies", new[] { typeof(RoomHandler.ActiveEnemyType) });
            // The projectile field comes from SpawnProjModifier or HomingModifier;
            // CerebralBoreProjectile and the others pass their own instance or arguments instead.
            FieldInfo projectile = randomTarget
                ? AccessTools.Field(typeof(SpawnProjModifier), "p")
                : AccessTools.Field(typeof(HomingModifier), "m_projectile");
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                nearbyAction ? "PlayerProjectileNearbyEnemyAction"
                : meleeTarget ? "PlayerMeleeRoomTargets"
                : chainTarget ? "PlayerProjectileChainRoomTargets"
                : randomTarget ? "PlayerProjectileRandomRoomTarget"
                : "PlayerProjectileRoomTargets");
            foreach (CodeInstruction instruction in original)
            {
                // Instructions that don't call the query pass through unchanged; a method with no
                // such call is left as it was.
                if (!instruction.Calls(query))
                {
                    yield return instruction;
                    continue;
                }
                // The chain method passes its first argument, and every other method passes
                // "this".
                CodeInstruction owner = new CodeInstruction(chainTarget
                    ? OpCodes.Ldarg_1 : OpCodes.Ldarg_0);
                // Labels and exception blocks move from the dropped call to the first new
                // instruction, so branches that targeted the call still land at the start of the
                // replacement sequence.
                owner.labels.AddRange(instruction.labels);
                owner.blocks.AddRange(instruction.blocks);
                yield return owner;
                // Stack after this step: the query's own arguments, then the projectile (field or
                // "this"), or for chains the first and second arguments as projectile and hit
                // body.
                if (chainTarget) yield return new CodeInstruction(OpCodes.Ldarg_2);
                else if (randomTarget || __originalMethod.DeclaringType == typeof(HomingModifier)) yield return new CodeInstruction(OpCodes.Ldfld, projectile);
                // This call takes the place of the original query call, which is not emitted.
                yield return new CodeInstruction(OpCodes.Call, replacement);
            }
        }
        /// <summary>
        /// Replacement for ApplyActionToNearbyEnemies: for the local primary player on a client it
        /// runs the action on replica enemies in the room instead of native ones.
        /// </summary>
        public static void PlayerProjectileNearbyEnemyAction(RoomHandler room, Vector2 position, float radius, Action<AIActor, float> action, Projectile projectile)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient
                || !(projectile.Owner is PlayerController)
                || projectile.Owner != GameManager.Instance.PrimaryPlayer)
            {
                room.ApplyActionToNearbyEnemies(position, radius, action);
                return;
            }
            List<AIActor> targets = PlayerProjectileRoomTargets(room,
                RoomHandler.ActiveEnemyType.All, projectile);
            // Distances are compared squared to avoid a square root per target; the action still
            // receives the real distance.
            float radiusSqr = radius * radius;
            for (int i = 0; i < targets.Count; i++)
            {
                AIActor target = targets[i];
                if (!target) continue;
                Vector2 offset = target.CenterPosition - position;
                // A negative radius applies the action to every replica target in the room.
                if (radius < 0f || offset.sqrMagnitude < radiusSqr)
                    action(target, offset.magnitude);
            }
        }

        /// <summary>
        /// Replacement for the chain query: for the local player the room is the one containing the
        /// hit body's centre, not the room passed in.
        /// </summary>
        public static List<AIActor> PlayerProjectileChainRoomTargets(RoomHandler nativeRoom,
            RoomHandler.ActiveEnemyType type, Projectile projectile, SpeculativeRigidbody hit)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient
                || !(projectile.Owner is PlayerController)
                || projectile.Owner != GameManager.Instance.PrimaryPlayer)
            {
                return nativeRoom.GetActiveEnemies(type);
            }
            RoomHandler room = hit.UnitCenter.GetAbsoluteRoom();
            return PlayerProjectileRoomTargets(room, type, projectile);
        }

        /// <summary>
        /// Replacement for GetRandomActiveEnemy: asking to include harmless enemies always takes
        /// the native path.
        /// </summary>
        public static AIActor PlayerProjectileRandomRoomTarget(RoomHandler room,
            bool includeHarmlessEnemies, Projectile projectile)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (includeHarmlessEnemies || plugin == null || !plugin.sessionStarted
                || !plugin.IsClient || !(projectile.Owner is PlayerController)
                || projectile.Owner != GameManager.Instance.PrimaryPlayer)
            {
                return room.GetRandomActiveEnemy(includeHarmlessEnemies);
            }

            List<AIActor> targets = PlayerProjectileRoomTargets(room,
                RoomHandler.ActiveEnemyType.All, projectile);
            // Two passes pick uniformly among live, harmful targets without building a second
            // list; none eligible returns null.
            int count = 0;
            foreach (AIActor target in targets)
                if (target && !target.IsHarmlessEnemy) count++;
            if (count == 0) return null;

            // With targets [harmless A, B, C], count is 2; if 1 is drawn, A is skipped, B moves
            // selected to 0, and C is returned.
            int selected = UnityEngine.Random.Range(0, count);
            foreach (AIActor target in targets)
            {
                if (!target || target.IsHarmlessEnemy) continue;
                if (selected-- == 0) return target;
            }
            return null;
        }

        /// <summary>
        /// Shared gate for projectile targets: outside a client session, or when the owner isn't
        /// the local primary player, the native list is returned.
        /// </summary>
        public static List<AIActor> PlayerProjectileRoomTargets(RoomHandler room, RoomHandler.ActiveEnemyType type, Projectile projectile)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient
                || !(projectile.Owner is PlayerController)
                || projectile.Owner != GameManager.Instance.PrimaryPlayer)
            {
                return room.GetActiveEnemies(type);
            }
            return plugin.PlayerReplicaRoomTargets(room, plugin.playerProjectileTargets);
        }

        // Melee arcs resolve against the same replicated enemies, collected
        // into their own list.
        public static List<AIActor> PlayerMeleeRoomTargets(RoomHandler room,
            RoomHandler.ActiveEnemyType type, Gun gun)
        {
            // The gate here checks the gun's current owner rather than a projectile owner.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient
                || !(gun.CurrentOwner is PlayerController)
                || gun.CurrentOwner != GameManager.Instance.PrimaryPlayer)
            {
                return room.GetActiveEnemies(type);
            }
            return plugin.PlayerReplicaRoomTargets(room, plugin.playerMeleeTargets);
        }

        /// <summary>
        /// Refills the given list with replicated enemies on this client's floor whose centre cell
        /// lies in the room. The same list object is returned on every call, so its contents change
        /// on the next query.
        /// </summary>
        private List<AIActor> PlayerReplicaRoomTargets(RoomHandler room, List<AIActor> targets)
        {
            targets.Clear();
            DungeonData data = GameManager.Instance.Dungeon.data;
            foreach (EnemyState state in enemyStates.Values)
            {
                AIActor actor = state.actor;
                if (state.floor != myFloor || actor == null
                    || !IsNetworkEnemyReplica(actor)) continue;
                Vector2 position = actor.CenterPosition;
                // The centre is floored to a cell: (12.7, -0.2) becomes (12, -1).
                IntVector2 cell = new IntVector2(
                    Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));
                // Out-of-bounds cells are skipped before the room lookup runs.
                if (!data.CheckInBoundsAndValid(cell)) continue;
                if (data.GetAbsoluteRoomFromPosition(cell) == room)
                    targets.Add(actor);
            }
            return targets;
        }

        /// <summary>
        /// Adds postfixes to the rage item's coroutine and damage handler and to every sprite
        /// animator's LateUpdate.
        /// </summary>
        private void InstallPlayerRageFaceHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(RagePassiveItem),
                "HandleRage"), null, new HarmonyMethod(
                typeof(EtgMultiplayerPlugin),
                "PlayerRageFaceCoroutinePostfix"));
            harmony.Patch(AccessTools.Method(
                typeof(RagePassiveItem), "HandleReceivedDamage"), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PlayerRageFaceDamagePostfix"));
            harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator),
                "LateUpdate"), null, new HarmonyMethod(
                typeof(EtgMultiplayerPlugin),
                "PlayerRageFaceAnimatorPostfix"));
        }

        /// <summary>
        /// HandleRage returns a coroutine, so the postfix replaces the returned enumerator with a
        /// wrapper around it.
        /// </summary>
        public static void PlayerRageFaceCoroutinePostfix(
            RagePassiveItem __instance, ref IEnumerator __result)
        {
            __result = ObservePlayerRageFace(__instance, __result);
        }

        /// <summary>
        /// Steps the native coroutine and yields its values unchanged, so callers see the same
        /// sequence of waits.
        /// </summary>
        private static IEnumerator ObservePlayerRageFace(
            RagePassiveItem item, IEnumerator native)
        {
            while (native.MoveNext())
            {
                // Report the rage state again on every step of the native coroutine.
                PlayerRageFaceDamagePostfix(item);
                yield return native.Current;
            }
        }
    }
}
