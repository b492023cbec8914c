using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs each tick on the client only. A frame whose enemy is tombstoned or has no live
        /// actor loses its sprites. The frame itself is dropped when the enemy is tombstoned or
        /// nothing has arrived for 10 seconds. Otherwise the parts list is matched to the part
        /// count in packet[6] and each part is posed from its own 32-byte record.
        /// </summary>
        private void TickReplicaBodyParts()
        {
            if (!IsClient) return;
            // Ids are collected here and removed after the loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            List<int> remove = null;
            foreach (var entry in replicaBodyFrames)
            {
                var frame = entry.Value;
                EnemyState state;
                if (IsEnemyTombstoned(entry.Key)
                    || !enemyStates.TryGetValue(entry.Key, out state)
                    || state.actor == null)
                {
                    // The frame and its packet are kept, so if the actor shows up again within 10
                    // seconds the cleared parts are rebuilt from the stored packet.
                    foreach (var old in frame.parts) DestroyBodySprite(old);
                    frame.parts.Clear();
                    // Example: receivedAt 100 and now 110.5 gives 10.5 > 10, so the entry is
                    // queued for removal.
                    if (IsEnemyTombstoned(entry.Key) || Time.unscaledTime - frame.receivedAt > 10f)
                    {
                        (remove ?? (remove = new List<int>())).Add(entry.Key);
                    }
                    continue;
                }
                AIActor actor = state.actor;
                // ReferenceEquals avoids Unity's overloaded null check, so a bound actor that has
                // since been destroyed still counts as bound. A frame bound to a different actor
                // instance is discarded rather than reused.
                if (!ReferenceEquals(frame.actor, null) && !ReferenceEquals(frame.actor, actor))
                {
                    foreach (var old in frame.parts) DestroyBodySprite(old);
                    (remove ?? (remove = new List<int>())).Add(entry.Key);
                    continue;
                }
                frame.actor = actor;
                var head = actor.GetComponent<BashelliskHeadController>();
                // Only actors with a BashelliskHeadController get parts; its segmentPrefabs list
                // is indexed by each record's prefab byte.
                if (head == null) continue;
                var packet = frame.packet;
                float now = Time.unscaledTime;
                // A negative renderedAt marks the first render, so dt is 0 there.
                float dt = frame.renderedAt < 0f ? 0f : Mathf.Max(0f, now - frame.renderedAt);
                // Snap instead of smoothing when a reset was requested, on the first render, after
                // a gap longer than 0.25 s, or when the head moved more than 8 units (64 = 8²)
                // since the last render.
                bool snap = frame.resetPose || frame.renderedAt < 0f || dt > 0.25f
                    || (actor.transform.position - frame.renderedHead).sqrMagnitude > 64f;
                // Frame-rate-independent smoothing. At dt = 1/60, alpha = 1 - e^(-0.267) ≈ 0.234;
                // at dt = 0, alpha = 0.
                float alpha = 1f - Mathf.Exp(-16f * dt);
                // Trims surplus parts from the end when the packet now carries fewer segments.
                while (frame.parts.Count > packet[6])
                {
                    int last = frame.parts.Count - 1;
                    DestroyBodySprite(frame.parts[last]);
                    frame.parts.RemoveAt(last);
                }
                for (int p = 0; p < packet[6]; ++p)
                {
                    // Records start at byte 16 and are 32 bytes each, so part 2 starts at 80.
                    // Layout: +0 prefab index; +1 flags (bit0 visible, bit1 flipX, bit2 flipY,
                    // bit3 perpendicular); +2 sprite id; +4/+8 offset; +12 angle; +16/+20 scale;
                    // +24 height; +28..31 RGBA.
                    int at = 16 + p * 32;
                    byte prefab = packet[at];
                    // An out-of-range prefab index skips this slot and leaves any existing part
                    // there untouched.
                    if (prefab >= head.segmentPrefabs.Count) continue;
                    while (frame.parts.Count <= p) frame.parts.Add(new ReplicaBodyPart());
                    var part = frame.parts[p];
                    // A part is rebuilt when it has no sprite or the prefab index in the packet
                    // changed.
                    bool recreate = part.sprite == null || part.prefab != prefab;
                    if (recreate)
                    {
                        DestroyBodySprite(part);
                        var prefabSprite = head.segmentPrefabs[prefab].GetComponent<tk2dBaseSprite>();
                        // If the prefab has no sprite, the part stays empty and this is tried
                        // again on the next tick.
                        if (prefabSprite == null) continue;
                        part.sprite = CreateRocketSprite(prefabSprite,
                            "EtgmBossPart_" + entry.Key + "_" + p);
                        part.body = CreateReplicaBodyHitbox(
                            head.segmentPrefabs[prefab].gameObject, part.sprite, actor);
                        part.prefab = prefab;
                    }
                    // Runs every tick so the shader follows changes to the actor's jammed state.
                    ApplyReplicaPartJammed(part, actor);
                    var sprite = part.sprite;
                    int sid = BitConverter.ToUInt16(packet, at + 2);
                    bool fx = (packet[at + 1] & 0x02) != 0,
                        fy = (packet[at + 1] & 0x04) != 0,
                        persp = (packet[at + 1] & 0x08) != 0;
                    // The changed flag gathers every visual difference. It later decides whether
                    // the hitbox must be reinitialized.
                    bool changed = sprite.FlipX != fx || sprite.FlipY != fy
                        || sprite.IsPerpendicular != persp;
                    // A sprite id beyond the collection is ignored and the current sprite is kept.
                    if (sid < sprite.Collection.spriteDefinitions.Length
                        && sprite.spriteId != sid)
                    { sprite.SetSprite(sid); changed = true; }
                    // Scale and angle are captured before posing, so smoothing or snapping can be
                    // detected as a change.
                    var previousScale = sprite.transform.localScale;
                    var previousAngle = part.angle;
                    ApplyReplicaBodyPose(part, actor.transform.position, packet, at, alpha, snap);
                    changed |= previousAngle != part.angle
                        || (previousScale - sprite.transform.localScale).sqrMagnitude > 0f;
                    sprite.FlipX = fx; sprite.FlipY = fy;
                    part.mesh.Apply(sprite, persp);
                    sprite.color = new Color32(packet[at + 28], packet[at + 29],
                        packet[at + 30], packet[at + 31]);
                    // Shown only when the visible flag is set and the actor is active in the
                    // hierarchy.
                    sprite.renderer.enabled = (packet[at + 1] & 0x01) != 0
                        && actor.gameObject.activeInHierarchy;
                    sprite.UpdateZDepth();
                    if (part.body != null)
                    {
                        // Collision is on only while the enemy is hittable, the sprite is visible
                        // and the actor is alive.
                        bool collide = state.hittable && sprite.renderer.enabled
                            && actor.healthHaver != null && !actor.healthHaver.IsDead;
                        bool collisionChanged = part.body.CollideWithOthers != collide;
                        part.body.CollideWithOthers = collide;
                        // Position comes straight from the packet, so any velocity is cleared.
                        part.body.Velocity = Vector2.zero;
                        Vector2 currentBodyPosition = sprite.transform.position;
                        // Reinitialize only when needed: on first use, when collision toggles,
                        // when visuals changed, or after a move of at least 1/32 unit
                        // (0.0009765625 = (1/32)²).
                        if (!part.collisionPrimed || collisionChanged || changed
                            || (currentBodyPosition - part.bodyPosition).sqrMagnitude >= 0.0009765625f)
                        {
                            part.body.Reinitialize();
                            part.bodyPosition = currentBodyPosition;
                            part.collisionPrimed = true;
                        }
                    }
                }
                // The render time and head position stored here feed the next tick's dt and snap
                // test.
                frame.resetPose = false;
                frame.renderedAt = now;
                frame.renderedHead = actor.transform.position;
            }
            if (remove != null)
                foreach (var id in remove) replicaBodyFrames.Remove(id);
        }
        /// <summary>
        /// Reads one part record. It snaps when the part is not yet primed, a reset is asked for,
        /// or the offset jumps more than 8 units; otherwise it blends offset and angle toward the
        /// target. Scale and height are always applied directly. LerpAngle takes the shortest arc:
        /// from 350 toward 10 at blend 0.5 it gives 360 (same as 0), not 180.
        /// </summary>
        private static void ApplyReplicaBodyPose(ReplicaBodyPart part, Vector3 headPosition,
            byte[] packet, int at, float blend, bool reset)
        {
            var target = new Vector2(BitConverter.ToSingle(packet, at + 4), BitConverter.ToSingle(packet, at + 8));
            float targetAngle = BitConverter.ToSingle(packet, at + 12);
            var scale = new Vector3(BitConverter.ToSingle(packet, at + 16), BitConverter.ToSingle(packet, at + 20), 1f);
            float height = BitConverter.ToSingle(packet, at + 24);
            if (!part.posePrimed || reset || (part.offset - target).sqrMagnitude > 64f)
            {
                part.offset = target; part.angle = targetAngle; part.posePrimed = true;
            }
            else
            {
                part.offset = Vector2.Lerp(part.offset, target, blend);
                part.angle = Mathf.LerpAngle(part.angle, targetAngle, blend);
            }
            // The offset is relative to the head, so parts move with the head between packets.
            part.sprite.transform.position = headPosition + (Vector3)part.offset;
            part.sprite.transform.rotation = Quaternion.Euler(0f, 0f, part.angle);
            part.sprite.transform.localScale = scale;
            part.sprite.HeightOffGround = height;
        }
        /// <summary>
        /// On the first call, clones the renderer's shared material into a per-part material and
        /// records the original shader for later restore. Changing the shader on the shared
        /// material would affect every renderer using it. It switches to the phantom shader while
        /// the actor is a black phantom and a shader can be had, and restores the original
        /// otherwise.
        /// </summary>
        private static void ApplyReplicaPartJammed(ReplicaBodyPart part, AIActor actor)
        {
            if (part == null || part.sprite == null || part.sprite.renderer == null) return;
            var sprite = part.sprite;
            bool phantom = actor != null && actor.IsBlackPhantom;
            Material material;
            if (part.ownedMaterial == null)
            {
                var source = sprite.renderer.sharedMaterial;
                // Without a source material or shader it returns before setting
                // usesOverrideMaterial. The next tick tries again.
                if (source == null || source.shader == null) return;
                part.phantomRestore = source.shader;
                part.ownedMaterial = new Material(source);
                sprite.renderer.sharedMaterial = part.ownedMaterial;
            }
            material = part.ownedMaterial;
            Shader desired = null;
            if (phantom)
            {
                desired = actor.OverrideBlackPhantomShader != null
                    ? actor.OverrideBlackPhantomShader
                    : ShaderCache.Acquire("Brave/LitCutoutUberPhantom");
                // Phantom is turned off when no shader is found, or when the cached shader would
                // be used without BlackPhantomProperties to fill its parameters.
                if (desired == null) phantom = false;
                else if (actor.OverrideBlackPhantomShader == null
                    && actor.BlackPhantomProperties == null) phantom = false;
            }
            sprite.usesOverrideMaterial = true;
            if (!phantom)
            {
                if (material.shader != part.phantomRestore) material.shader = part.phantomRestore;
                return;
            }
            if (material.shader != desired) material.shader = desired;
            // An override shader is used as is; only the cached phantom shader gets gradient,
            // contrast and fade values copied in.
            if (actor.OverrideBlackPhantomShader != null) return;
            if (material.HasProperty("_PhantomGradientScale"))
                material.SetFloat("_PhantomGradientScale", actor.BlackPhantomProperties.GradientScale);
            if (material.HasProperty("_PhantomContrastPower"))
                material.SetFloat("_PhantomContrastPower", actor.BlackPhantomProperties.ContrastPower);
            if (material.HasProperty("_ApplyFade")) material.SetFloat("_ApplyFade", 0f);
        }
        /// <summary>
        /// Disables and deregisters the hitbox and destroys the sprite object and the owned
        /// material. It then nulls every reference and clears both primed flags. The same
        /// ReplicaBodyPart can then be reused: a null sprite forces the rebuild path, which
        /// re-primes pose and collision.
        /// </summary>
        private static void DestroyBodySprite(ReplicaBodyPart part)
        {
            if (part.body != null)
            {
                part.body.CollideWithOthers = false;
                part.body.enabled = false;
                if (PhysicsEngine.HasInstance) PhysicsEngine.Instance.Deregister(part.body);
            }
            if (part.sprite != null) UnityEngine.Object.Destroy(part.sprite.gameObject);
            if (part.ownedMaterial != null)
                UnityEngine.Object.Destroy(part.ownedMaterial);
            part.ownedMaterial = null;
            part.body = null;
            part.sprite = null;
            part.phantomRestore = null;
            part.posePrimed = false;
            part.collisionPrimed = false;
        }
        /// <summary>
        /// Linear search of enemyStates for this actor; only the first matching id is dropped.
        /// </summary>
        private void DropReplicaBodyPartsFor(AIActor actor)
        {
            if (actor == null) return;
            foreach (var entry in enemyStates)
                if (entry.Value.actor == actor)
                {
                    DropReplicaBodyParts(entry.Key);
                    break;
                }
        }
        /// <summary>
        /// Drops the frame entry even when it had no parts.
        /// </summary>
        private void DropReplicaBodyParts(int id)
        {
            if (replicaBodyFrames.TryGetValue(id, out var frame))
                foreach (var part in frame.parts) DestroyBodySprite(part);
            replicaBodyFrames.Remove(id);
        }
        /// <summary>
        /// Also resets bossPartsSequence and bossPartsSendTimer along with the frames.
        /// </summary>
        private void DropAllReplicaBodyParts()
        {
            foreach (var f in replicaBodyFrames.Values)
                foreach (var p in f.parts) DestroyBodySprite(p);
            replicaBodyFrames.Clear();
            bossPartsSequence = 0u;
            bossPartsSendTimer = 0f;
        }
        // ===============================================================
        //                         FOYER RESTART
        // ===============================================================

        private void ResetFoyerRestartSession()
        {
            // Returns every relay and pending flag to idle. Sequence 0 means nothing applied, so
            // the host's next nonzero sequence is accepted. A retry time of -1 means no resend is
            // scheduled.
            gunslingerRelayPending = false;
            pendingFoyerRestart = enteringFoyerRestart = recoveringIntoFoyer = false;
            appliedFoyerRestartSequence = foyerRestartSequence = 0;
            foyerRestartPacket = null;
            foyerRestartRemaining = 0;
            foyerRestartRetryAt = -1f;
        }

        /// <summary>
        /// The normal entry waits for pending past-reward acknowledgements before leaving.
        /// </summary>
        private void RestartToFoyer() { RestartToFoyerInternal(false); }

        /// <summary>
        /// Host only: needs a started session and no level loading. While past-reward acks are
        /// pending it starts a single wait coroutine and returns. enteringFoyerRestart blocks
        /// reentry during the broadcast and teardown and is always cleared in finally.
        /// </summary>
        private void RestartToFoyerInternal(bool skipRewardAckWait)
        {
            var gm = GameManager.Instance;
            if (!hosting || IsClient || !sessionStarted || gm == null || gm.IsLoadingLevel) return;
            int rewardOperation;
            if (!skipRewardAckWait && HasPendingCoopPastRewardAcks(out rewardOperation))
            {
                // Wait until clients have acknowledged their pending past rewards.
                if (coopPastExitWaitRoutine == null)
                    coopPastExitWaitRoutine = StartCoroutine(WaitCoopPastRewardsThenExitCR(true));
                return;
            }
            if (enteringFoyerRestart) return;
            enteringFoyerRestart = true;
            try
            {
                LogBoth("Host requested a coordinated return to the foyer.");
                // Packet type 131. The session epoch is written at bytes 8..11 only once the Lich
                // paradox is reached. A client with the same epoch then applies that progress.
                var packet = BuildPacket(131, 0, Vector3.zero, 0, 0, 0);
                if (NormalLichParadoxReached)
                    Array.Copy(BitConverter.GetBytes(sessionEpoch), 0, packet, 8, 4);
                // The sequence wraps as a byte and skips 0, which means none: 255 → 0 → 1.
                packet[6] = foyerRestartSequence = (byte)(foyerRestartSequence + 1);
                if (packet[6] == 0) packet[6] = foyerRestartSequence = (byte)(foyerRestartSequence + 1);
                foyerRestartPacket = packet;
                // After the first broadcast, TickFoyerRestartRelay sends 4 more, 0.5 s apart.
                foyerRestartRemaining = 4;
                foyerRestartRetryAt = Time.unscaledTime + 0.5f;
                BroadcastPacket(packet);
                EnterFoyerRestart();
            }
            finally { enteringFoyerRestart = false; }
        }

        /// <summary>
        /// Resends the last restart packet every 0.5 s. With remaining 4, copies go out at +0.5,
        /// +1.0, +1.5 and +2.0 s, then the next tick clears the packet. While lobbyReturning is set
        /// it keeps resending after the count reaches zero.
        /// </summary>
        private void TickFoyerRestartRelay()
        {
            if (foyerRestartPacket == null) return;
            if (foyerRestartRemaining <= 0 && !lobbyReturning) { foyerRestartPacket = null; return; }
            if (Time.unscaledTime < foyerRestartRetryAt) return;
            BroadcastPacket(foyerRestartPacket);
            if (foyerRestartRemaining > 0) --foyerRestartRemaining;
            foyerRestartRetryAt = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Accepted only by a client with an assigned slot, from its manual peer, for a packet of
        /// at least 24 bytes.
        /// </summary>
        private void HandleRestartFoyerPacket(byte[] packet, PeerHandle from)
        {
            if (!IsClient || packet.Length < 24 || mySlot == 0 || !HasManualPeer || !from.Equals(manualPeer)) return;
            // Wrap-safe newer test using the signed 8-bit difference. Applied 250, incoming 3
            // gives (sbyte)(-247) = 9 > 0, accepted. Incoming 249 gives -1, rejected. A repeat
            // gives 0, rejected.
            byte sequence = packet[6];
            if (sequence == 0 || (appliedFoyerRestartSequence != 0
                && unchecked((sbyte)(sequence - appliedFoyerRestartSequence)) <= 0)) return;
            appliedFoyerRestartSequence = sequence;
            LogBoth("Host requested a coordinated return to the foyer.");
            // A client already in the foyer without a session needs no reload; only the recovery
            // state is retired.
            if (!sessionStarted && GameManager.HasInstance && GameManager.Instance.IsFoyer)
            {
                RetireFoyerRecovery();
                LogBoth("Return acknowledged in the existing foyer; native character entry retained.");
                return;
            }
            if (sessionStarted && BitConverter.ToUInt32(packet, 8) == sessionEpoch)
                ApplyNormalLichParadoxProgress();
            // The restart itself runs in TickFoyerRestart, so it waits until no level is loading.
            pendingFoyerRestart = true;
        }

        /// <summary>
        /// Per-tick driver: relays first, then recovery character selection, then any deferred
        /// restart.
        /// </summary>
        private void TickFoyerRestart()
        {
            TickGunslingerRelay();
            TickFoyerRestartRelay();
            if (recoveringIntoFoyer)
                TickFoyerRecoveryCharacter();
            if (!pendingFoyerRestart || !GameManager.HasInstance) return;
            var gm = GameManager.Instance;
            if (gm.IsLoadingLevel) return;
            pendingFoyerRestart = false;
            EnterFoyerRestart();
        }

        /// <summary>
        /// Waits until in the foyer, not loading, not at the main menu, and, on a client, granted
        /// team entry. A client checks that the saved recovery matches its slot and the current
        /// host and stops with an error if not. With no primary player it selects the saved
        /// character, using Eevee for Gunslinger when that character is locked. A failed selection
        /// leaves recoveringIntoFoyer set, so it retries next tick.
        /// </summary>
        private void TickFoyerRecoveryCharacter()
        {
            if (sessionStarted)
            {
                recoveringIntoFoyer = false;
                return;
            }
            if ((IsClient && !clientTeamEntryGranted) || !GameManager.HasInstance
                || GameManager.Instance.IsLoadingLevel || !GameManager.Instance.IsFoyer || Foyer.DoMainMenu)
                return;
            if (IsClient)
            {
                var host = ParticipantForSlot(0);
                // An empty Guid means the host participant is not known yet, so wait.
                if (host == Guid.Empty) return;
                if (foyerRecoverySlot != mySlot || foyerRecoveryHost != host)
                {
                    recoveringIntoFoyer = false;
                    SetRecoveryError("The recovery character does not belong to this room.");
                    return;
                }
            }
            if (GameManager.Instance.PrimaryPlayer == null)
            {
                byte character = foyerRecoveryCharacter;
                if (character == (byte)PlayableCharacters.Gunslinger
                    && !GameStatsManager.Instance.GetFlag(GungeonFlags.GUNSLINGER_UNLOCKED))
                    character = (byte)PlayableCharacters.Eevee;
                if (!SelectCheckpointCharacter(character)) return;
            }
            recoveringIntoFoyer = false;
        }

        /// <summary>
        /// Reads the recovery character before RetireSessionRecovery nulls continuingHostCheckpoint
        /// and pendingClientJournal, so this order must hold. The checkpoint entry is used only
        /// when its identity matches this participant. A client falls back to its pending journal.
        /// </summary>
        private void RetireFoyerRecovery()
        {
            // Remember the checkpoint character so it can be reselected in the foyer.
            recoveringIntoFoyer = false;
            var gm = GameManager.Instance;
            if (gm != null && gm.IsFoyer && gm.PrimaryPlayer == null)
            {
                var checkpoint = IsClient ? clientHostCheckpoint : continuingHostCheckpoint;
                CheckpointPlayer recovery;
                if (checkpoint != null
                    && checkpoint.players.TryGetValue(IsClient ? mySlot : (byte)0, out recovery)
                    && recovery.identity == participantId)
                {
                    foyerRecoveryCharacter = recovery.inventory.character;
                    foyerRecoveryHost = checkpoint.host;
                    foyerRecoverySlot = IsClient ? mySlot : (byte)0;
                    recoveringIntoFoyer = true;
                }
                else if (IsClient && pendingClientJournal != null)
                {
                    if (pendingClientJournal.identity == participantId
                        && pendingClientJournal.slot == mySlot)
                    {
                        foyerRecoveryCharacter = pendingClientJournal.inventory.character;
                        foyerRecoveryHost = pendingClientJournal.host;
                        foyerRecoverySlot = mySlot;
                        recoveringIntoFoyer = true;
                    }
                    else SetRecoveryError("The recovery character does not belong to this room.");
                }
            }
            RetireSessionRecovery();
        }

        /// <summary>
        /// Clears all checkpoint, journal and continuation state, plus every participant's recovery
        /// and resume flags.
        /// </summary>
        private void RetireSessionRecovery()
        {
            continuingHostCheckpoint = null;
            hostContinuationPending = hostContinuationPrepared = hostSelectingCharacter = false;
            activeCheckpointNativeRestore = hostCheckpointNativeRestore = clientCheckpointNativeRestore = null;
            checkpointNativeRestores.Clear();
            ResetClientHostContinuation();
            pendingClientJournal = null;
            clientRecoveryRequired = clientRecoveryApplied = recoverySelectingCharacter = false;
            clientRecoveryCompletedEpoch = 0; clientJournalRestores.Clear();
            clientRecoveryCompletions.Clear(); ClearClientInventoryPreparation();
            foreach (var peer in participants.Values) { peer.recoveryRequired = false;        peer.hostResumeRequired = false; peer.hostResumeSender = null; }
            ReleaseRecoveryProtection();
        }

        /// <summary>
        /// Notes whether this is already a characterless foyer before teardown changes anything. A
        /// locked Gunslinger as last prefab is swapped for Eevee. Teardown runs inside try/catch;
        /// the session fields below are reset even if it fails. Outside an existing foyer it
        /// triggers QuickRestart to level 0.
        /// </summary>
        private void EnterFoyerRestart()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            // Already in the foyer without a character: no reload is needed.
            bool alreadyInCurrentFoyer = gm.IsFoyer && gm.PrimaryPlayer == null;
            gunslingerRelayPending = false;
            if (GameManager.LastUsedPlayerPrefab != null
                && GameManager.LastUsedPlayerPrefab.GetComponent<PlayerController>().characterIdentity == PlayableCharacters.Gunslinger
                && !GameStatsManager.Instance.GetFlag(GungeonFlags.GUNSLINGER_UNLOCKED))
                GameManager.LastUsedPlayerPrefab = (GameObject)ResourceCache.Acquire("PlayerEevee");
            try
            {
                ReleaseRecoveryProtection();
                ClearHostChestCarries();
                CloseCrestConversation(crestConversation);
                TickNpcResponses(true);
                TickNpcConversationLocks(true);
                ResetNpcContributions();
                ResetNpcGunActions();
                ResetNpcShopRecovery();
                ResetNpcWinchesterGames();
                ResetCombatSession();
                ClearEnemies();
                ResetFloorDescriptors();
                ResetSequentialPastQueue();
            }
            catch (Exception ex) { LogBoth("Foyer restart teardown failed: " + ex); }
            RetireFoyerRecovery();
            RetireFoyerLobby();
            sessionStarted = false;
            sessionEpoch = 0;
            ResetHeartStorageSession();
            hostFloorCounter = myFloor = 0;
            pendingStartSeen = false;
            followLoadTimer = startLoadTimer = -1f; hasPendingRoomSeal = false;
            if (gm.IsPaused) gm.ForceUnpause();
            if (alreadyInCurrentFoyer)
            {
                LogBoth("Returned to the existing foyer; native character entry retained.");
                return;
            }
            // The target level is saved and restored in finally, so QuickRestart's level 0
            // override does not persist, even if it throws.
            int floor = gm.TargetQuickRestartLevel;
            // coordinatedRestart is set only for the QuickRestart call; the result-page rules read
            // it.
            coordinatedRestart = true;
            try
            {
                gm.TargetQuickRestartLevel = 0;
                gm.QuickRestart(default(QuickRestartOptions));
            }
            finally { coordinatedRestart = false; gm.TargetQuickRestartLevel = floor; }
            LogBoth("Returned to the foyer after the run; the session stays connected.");
        }

        /// <summary>
        /// Maps the destination scene name to its index in dungeonFloors and throws before changing
        /// anything when no floor matches. shortcutFloor 0 means NORMAL mode, any other value
        /// SHORTCUT. BossRush is set when bossRushMode is 2. A null destination restarts at the
        /// current target. The prior target is restored afterwards.
        /// </summary>
        private void InvokeNativeCoopRestart(FloorDescriptor destination)
        {
            var gm = GameManager.Instance;
            int targetBefore = gm.TargetQuickRestartLevel;
            if (destination != null)
            {
                int targetLevel = -1;
                for (int index = 0; index < gm.dungeonFloors.Count; index++)
                {
                    if (gm.dungeonFloors[index].dungeonSceneName == destination.scene) { targetLevel = index; break; }
                }
                if (targetLevel < 0) throw new InvalidOperationException("Restart destination is not a native floor.");
                gm.TargetQuickRestartLevel = targetLevel;
                gm.CurrentGameMode = destination.shortcutFloor == 0
                    ? GameManager.GameMode.NORMAL : GameManager.GameMode.SHORTCUT;
                gm.LastShortcutFloorLoaded = destination.shortcutFloor;
                gm.IsLoadingFirstShortcutFloor = destination.firstShortcutFloor;
            }
            coordinatedRestart = true;
            try { gm.QuickRestart(new QuickRestartOptions { BossRush = destination != null && destination.bossRushMode == 2 }); }
            finally { coordinatedRestart = false; gm.TargetQuickRestartLevel = targetBefore; }
        }

        /// <summary>
        /// Hooks the death page's label setup, quick restart and main menu,
        /// GameManager.QuickRestart(QuickRestartOptions), and cursor drawing, all by name.
        /// </summary>
        private void InstallResultExitHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(AmmonomiconDeathPageController), "InitializeLeftPage"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ResultPageExitLabelsPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(AmmonomiconDeathPageController), "DoQuickRestart"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ResultSuperBossRushQuickRestartPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(AmmonomiconDeathPageController), "DoMainMenu"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ResultMainMenuPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(GameManager), "QuickRestart", new[] { typeof(QuickRestartOptions) }),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CoordinatedRestartBookCleanupPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(GameCursorController), "DrawCursor"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "TeamSettlementCursorPrefix"));
        }

        internal bool IsCustomTeamSettlementCursorActive()
        {
            return SettlementFlowRules.ShouldForceCustomSettlementSystemCursor(
                settlementVisible,
                settlementPending,
                settlementFinalized,
                deathSummaryPage != null);
        }

        /// <summary>
        /// Harmony prefix; returning false skips DrawCursor. While the settlement cursor or panel
        /// is active it frees the clip once (the flag stops repeats) and shows an unlocked system
        /// cursor. When that ends it clears the flag once and hides the cursor outside a dungeon.
        /// It clips again only when not paused and in borderless fullscreen. ToggleClip exceptions
        /// are swallowed.
        /// </summary>
        public static bool TeamSettlementCursorPrefix(GameCursorController __instance)
        {
            var plugin = Instance;
            if (plugin == null) return true;

            if (plugin.IsCustomTeamSettlementCursorActive() || plugin.panelOpen)
            {
                if (!plugin.settlementCursorClipReleased)
                {
                    if (__instance != null)
                    {
                        try { __instance.ToggleClip(false); }
                        catch (Exception) { }
                    }
                    plugin.settlementCursorClipReleased = true;
                }
                UnityEngine.Cursor.visible = true;
                UnityEngine.Cursor.lockState = CursorLockMode.None;
                return false;
            }

            if (plugin.settlementCursorClipReleased)
            {
                plugin.settlementCursorClipReleased = false;
                if (GameManager.HasInstance && GameManager.Instance != null
                    && GameManager.Instance.Dungeon == null)
                    UnityEngine.Cursor.visible = false;
                if (__instance != null && GameManager.HasInstance && GameManager.Instance != null
                    && !GameManager.Instance.IsPaused && !plugin.personalPauseActive
                    && GameManager.Options != null
                    && GameManager.Options.CurrentFullscreenStyle == GameOptions.FullscreenStyle.BORDERLESS)
                {
                    try { __instance.ToggleClip(true); }
                    catch (Exception) { }
                }
            }
            return true;
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the page's private button fields.
        /// The main menu button is relabeled when the intercept applies. In super boss rush the
        /// quick restart button is shown, relabeled and focused.
        /// </summary>
        public static void ResultPageExitLabelsPostfix(
            dfButton ___quickRestartButton,
            dfButton ___mainMenuButton)
        {
            var plugin = Instance;
            if (plugin == null) return;

            if (SettlementFlowRules.ShouldInterceptResultMainMenu(
                    plugin.sessionStarted,
                    plugin.HasManualPeer,
                    plugin.hosting)
                    && ___mainMenuButton != null)
            {
                ___mainMenuButton.Text = SettlementFlowRules.ResultMainMenuLabel(
                    plugin.hosting, plugin.IsClient);
            }

            bool superBossRush = GameManager.HasInstance
                && GameManager.Instance != null
                && GameManager.Instance.CurrentGameMode == GameManager.GameMode.SUPERBOSSRUSH;

            if (SettlementFlowRules.ShouldShowSuperBossRushQuickRestartButton(
                    plugin.sessionStarted,
                    plugin.coordinatedRestart,
                    superBossRush)
                    && ___quickRestartButton != null)
            {
                ___quickRestartButton.IsVisible = true;
                ___quickRestartButton.Text = SettlementFlowRules.ResultQuickRestartLabel(
                    plugin.IsClient);
                ___quickRestartButton.Focus(true);
            }
        }


        /// <summary>
        /// When the override rule applies, a foyer restart replaces the native quick restart and
        /// the original is skipped.
        /// </summary>
        public static bool ResultSuperBossRushQuickRestartPrefix()
        {
            var plugin = Instance;
            if (plugin == null) return true;
            bool superBossRush = GameManager.HasInstance
                && GameManager.Instance != null
                && GameManager.Instance.CurrentGameMode == GameManager.GameMode.SUPERBOSSRUSH;
            if (SettlementFlowRules.ShouldOverrideSuperBossRushQuickRestart(
                    plugin.sessionStarted,
                    plugin.coordinatedRestart,
                    plugin.IsClient,
                    superBossRush))
            {
                plugin.RestartToFoyer();
                return false;
            }
            return true;
        }


        /// <summary>
        /// In an intercepted session, closes the Ammonomicon and leaves multiplayer for the main
        /// menu instead of the native handler.
        /// </summary>
        public static bool ResultMainMenuPrefix()
        {
            var plugin = Instance;
            if (plugin == null) return true;
            if (!SettlementFlowRules.ShouldInterceptResultMainMenu(
                    plugin.sessionStarted,
                    plugin.HasManualPeer,
                    plugin.hosting))
                return true;

            plugin.CloseAmmonomiconForFoyerExit();
            plugin.LeaveMultiplayerToMainMenu();
            return false;
        }
    }
}
