/*
 * Replicates local-player effects between multiplayer peers: item-poof VFX events, jetpack visuals
 * and life-orb burst hits. It also hooks trail and chain-lightning meshes and provides byte and
 * triangle helpers for mesh packets. TickPlayerItemPoof drains playerItemPoofQueue in batches,
 * maps item ids to wire ids and sends them; receivers drop stale sequences per slot and spawn the
 * VFX. Jetpack state is sampled by a Harmony postfix and an end-of-frame coroutine, sent as
 * frames, stored per slot in jetpackViews and drawn onto ghost bodies by TickPlayerJetpack. A
 * transpiler reroutes LifeOrbGunModifier's enemy search and damage calls through static wrappers,
 * so a client's own burst reaches networked enemy replicas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Sends at most 24 records per call and leaves the rest queued; for example, 30 queued
        /// records send 24 now and 6 on the next call. If the session or the client's slot and peer
        /// are not ready, the whole queue is discarded and counted as not connected, so records
        /// cannot pile up while offline.
        /// </summary>
        private void TickPlayerItemPoof() {
            if (playerItemPoofQueue.Count == 0) return;
            if (!sessionStarted || sessionEpoch == 0u || wireSessionId == Guid.Empty
                    || (IsClient && (mySlot <= 0 || !HasManualPeer))) {
                playerItemPoofSendNotConnected += playerItemPoofQueue.Count;
                playerItemPoofQueue.Clear();
                return;
            }
            int count = playerItemPoofQueue.Count < 24 ? playerItemPoofQueue.Count : 24;
            PlayerItemPoofWire.Record[] records = new PlayerItemPoofWire.Record[count];
            int identified = 0;
            for (int i = 0; i < count; i++) {
                PlayerItemPoofWire.Record record = playerItemPoofQueue.Dequeue();
                // With no pickupWireMap, or no wire id for the item, the id is -1 or 0, and the
                // record is counted as unidentified and dropped.
                int wireId = pickupWireMap != null ? pickupWireMap.ToWirePickupId((int)record.itemId, false) : -1;
                if (wireId <= 0) {
                    playerItemPoofUnidentified++;
                    continue;
                }
                // Kept records are packed at the front of the array with the wire id in place of
                // the local one. Receivers convert it back with FromWirePickupId.
                record.itemId = (uint)wireId;
                records[identified++] = record;
            }
            // From here on count is the number of kept records. For example, if 3 of 24 fail
            // mapping, 21 are sent.
            count = identified;
            if (count == 0) return;
            // Only the first count entries go to Build, so unused slots at the end of the array
            // are never sent.
            byte[] packet = PlayerItemPoofWire.Build((byte)LocalPlayerItemPoofSlot(), records, 0, count, WireRevision);
            if (packet == null) {
                playerItemPoofSendFailed += count;
                return;
            }
            if (IsClient) {
                SendResult result = TrySendWorldPacketToPeer(packet, manualPeer);
                // BufferConsumed counts as a successful send, the same as Sent.
                if (result != SendResult.Sent && result != SendResult.BufferConsumed) {
                    playerItemPoofSendFailed += count;
                    return;
                }
            } else if (!BroadcastWorldPacket(packet)) {
                playerItemPoofSendNotConnected += count;
                return;
            }
            playerItemPoofSent += count;
        }

        /// <summary>
        /// Handles host broadcasts, so only a client acts on it. Records for this client's own slot
        /// are echoes of its own poofs, such as a rebroadcast uplink, so they are counted but not
        /// replayed.
        /// </summary>
        private void HandlePlayerItemPoof(byte[] data) {
            if (!IsClient) return;
            byte ownerSlot;
            PlayerItemPoofWire.Record[] records;
            if (!PlayerItemPoofWire.TryRead(data, WireRevision, out ownerSlot, out records)) {
                playerItemPoofRejected++;
                return;
            }
            if (ownerSlot == mySlot) {
                playerItemPoofOwnSlot += records.Length;
                return;
            }
            PlayerItemPoofReplay(records, ownerSlot);
        }

        /// <summary>
        /// Runs on the host for a client uplink. A packet that claims any slot other than the
        /// sender's assigned slot is rejected whole. Accepted packets are replayed locally, then
        /// the original bytes are rebroadcast unchanged.
        /// </summary>
        private void HandlePlayerItemPoofUplink(byte[] data, Peer connection) {
            if (!hosting || IsClient || connection == null) return;
            byte ownerSlot;
            PlayerItemPoofWire.Record[] records;
            if (!PlayerItemPoofWire.TryRead(data, WireRevision, out ownerSlot, out records)) {
                playerItemPoofRejected++;
                return;
            }
            if (ownerSlot != connection.assignedSlot) {
                playerItemPoofRejected++;
                return;
            }
            PlayerItemPoofReplay(records, ownerSlot);
            if (!BroadcastWorldPacket(data)) playerItemPoofSendNotConnected += records.Length;
        }

        /// <summary>
        /// Every record counts as received before the duplicate check. A record is replayed only if
        /// it is newer than the last sequence seen for its owner slot.
        /// </summary>
        private void PlayerItemPoofReplay(PlayerItemPoofWire.Record[] records, byte ownerSlot) {
            if (records == null) return;
            for (int i = 0; i < records.Length; i++) {
                PlayerItemPoofWire.Record record = records[i];
                playerItemPoofReceived++;
                uint lastSequence;
                // The signed difference survives wraparound. With last 0xFFFFFFFF and new 0 the
                // difference is 1, so the record is accepted; an equal or older sequence gives 0
                // or less and is dropped.
                if (playerItemPoofSeen.TryGetValue(ownerSlot, out lastSequence)
                        && (int)(record.eventSeq - lastSequence) <= 0) {
                    playerItemPoofDuplicate++;
                    continue;
                }
                // The sequence is stored before the prefab lookup, so a record that fails below
                // still counts as seen and is not retried.
                playerItemPoofSeen[ownerSlot] = record.eventSeq;
                int itemId = pickupWireMap != null ? pickupWireMap.FromWirePickupId((int)record.itemId, false) : -1;
                GameObject prefab = itemId > 0 ? PlayerItemPoofPrefab(itemId, record.field) : null;
                if (prefab == null) {
                    playerItemPoofPrefabMissing++;
                    string reason;
                    // The log shows the wire item id, but the failure reason is looked up by the
                    // local id and field.
                    PlayerItemPoofLog("prefab missing item=" + record.itemId + " field=" + record.field + " reason="
                        + (playerItemPoofLookupFailure.TryGetValue(new KeyValuePair<int, string>(itemId, record.field), out reason)
                            ? reason : "unknown"));
                    continue;
                }
                // The try wraps each record separately, so one failed spawn does not stop the rest
                // of the batch.
                try {
                    GameObject poof = SpawnManager.SpawnVFX(prefab, false);
                    poof.transform.position = new Vector3(record.x, record.y, record.z);
                    playerItemPoofReplayed++;
                    PlayerItemPoofLog("replay item=" + record.itemId + " field=" + record.field + " seq=" + record.eventSeq
                        + " at=" + record.x.ToString("0.000") + "," + record.y.ToString("0.000"));
                } catch (Exception e) {
                    playerItemPoofReplayFailures++;
                    PlayerItemPoofLog("replay failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Caps this channel's log at 40 lines; nothing in this code resets the counter.
        /// </summary>
        private void PlayerItemPoofLog(string line) {
            if (playerItemPoofLogLines >= 40) return;
            playerItemPoofLogLines++;
            LogBoth("[item-poof] " + line);
        }

        /// <summary>
        /// Both the postfix and the coroutine feed SamplePlayerJetpack, which does its own rate
        /// limiting.
        /// </summary>
        private void InstallPlayerJetpackHooks(Harmony harmony) {
            harmony.Patch(AccessTools.Method(typeof(JetpackItem), "DoActiveEffect"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerJetpackStoppedPostfix"));
            StartCoroutine(CapturePlayerJetpackFrames());
        }

        /// <summary>
        /// Waits for the end of each frame so the sample reflects that frame's final sprite and
        /// animator state. The loop runs for as long as the coroutine does.
        /// </summary>
        private IEnumerator CapturePlayerJetpackFrames() {
            WaitForEndOfFrame waitForFrame = new WaitForEndOfFrame();
            while (true) {
                yield return waitForFrame;
                if (sessionStarted && LocalVitalsReady())
                    SamplePlayerJetpack(GameManager.Instance.PrimaryPlayer);
            }
        }

        /// <summary>
        /// Samples right after DoActiveEffect, only for pickup id 106 used by the primary player.
        /// If the visual instance has changed, for example to 0 when it is removed,
        /// SamplePlayerJetpack sends at once instead of waiting for the throttle.
        /// </summary>
        public static void PlayerJetpackStoppedPostfix(JetpackItem __instance, PlayerController user) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && __instance.PickupObjectId == 106
                    && user == GameManager.Instance.PrimaryPlayer && plugin.LocalVitalsReady()) {
                plugin.SamplePlayerJetpack(user);
            }
        }

        /// <summary>
        /// Nothing is sent while no jetpack is active and nothing has been sent yet. A new
        /// instance, including a change to 0, is sent at once. The same instance resends every 0.05
        /// s while active, and the empty frame repeats every 1 s. The host always stamps slot 0,
        /// and the pre-increment makes the first sequence 1.
        /// </summary>
        private void SamplePlayerJetpack(PlayerController owner) {
            if (owner == null) return;
            PlayerJetpackWire.Frame captured = CapturePlayerJetpack(owner);
            if (captured.Instance == 0 && !jetpackSent) return;
            if (captured.Instance == jetpackLastInstance && Time.unscaledTime < jetpackNextSample) return;
            jetpackLastInstance = captured.Instance;
            jetpackSent = true;
            jetpackNextSample = Time.unscaledTime + (captured.Instance != 0 ? 0.05f : 1f);
            captured.Slot = IsClient ? mySlot : (byte)0;
            captured.Sequence = ++jetpackSequence;
            captured.SourceTick = (uint)Environment.TickCount;
            byte[] packet = PlayerJetpackWire.Encode(captured, WireRevision);
            if (IsClient) SendWorldPacket(packet, manualPeer);
            else BroadcastWorldPacket(packet);
        }

        /// <summary>
        /// Searches the active items for an active item with id 106 and reads its attached visual
        /// through jetpackInstanceField. The three sprites and their animators are looked up again
        /// only when the visual object changes. With no visual, the caches are cleared and a
        /// default frame is returned, with Instance 0 and Flags 0.
        /// </summary>
        private PlayerJetpackWire.Frame CapturePlayerJetpack(PlayerController owner) {
            GameObject visual = null;
            foreach (PlayerItem item in owner.activeItems) {
                JetpackItem jetpack = item as JetpackItem;
                if (jetpack != null && jetpack.PickupObjectId == 106 && item.IsCurrentlyActive) {
                    visual = (GameObject)jetpackInstanceField.GetValue(jetpack);
                    if (visual != null) break;
                }
            }
            if (visual == null) {
                jetpackSourceRoot = null;
                jetpackSourceSprites = null;
                jetpackSourceAnimators = null;
                return new PlayerJetpackWire.Frame();
            }
            if ((UnityEngine.Object)jetpackSourceRoot != (UnityEngine.Object)visual) {
                jetpackSourceRoot = visual;
                jetpackSourceSprites = new tk2dSprite[] {
                    visual.GetComponent<tk2dSprite>(),
                    visual.transform.Find("exhaust").GetComponent<tk2dSprite>(),
                    visual.transform.Find("floor").GetComponent<tk2dSprite>()
                };
                jetpackSourceAnimators = new tk2dSpriteAnimator[3];
                for (int i = 0; i < 3; i++) jetpackSourceAnimators[i]
                    = jetpackSourceSprites[i].GetComponent<tk2dSpriteAnimator>();
            }
            return new PlayerJetpackWire.Frame {
                Instance = (uint)visual.GetInstanceID(),
                Flags = (byte)(1 | (visual.transform.parent != null ? 2 : 0)),
                Root = CaptureJetpackPart(jetpackSourceSprites[0], jetpackSourceAnimators[0], owner.sprite,
                    visual.transform.parent),
                Exhaust = CaptureJetpackPart(jetpackSourceSprites[1], jetpackSourceAnimators[1], owner.sprite,
                    visual.transform),
                Floor = CaptureJetpackPart(jetpackSourceSprites[2], jetpackSourceAnimators[2], owner.sprite,
                    visual.transform)
            };
        }

        /// <summary>
        /// Position and rotation are taken relative to reference, or in world space when reference
        /// is null. Clip is the index in the animator's library, and Clip and Frame are -1 with no
        /// current clip. Flag bits: 1 visible (active in hierarchy with renderer enabled), 2 FlipX,
        /// 4 FlipY, 8 perpendicular.
        /// </summary>
        private static PlayerJetpackWire.Part CaptureJetpackPart(tk2dSprite sprite, tk2dSpriteAnimator animator,
                                                                tk2dBaseSprite body, Transform reference) {
            Vector3 offset = sprite.transform.position - body.transform.position;
            tk2dSpriteAnimationClip clip = animator.CurrentClip;
            Vector3 localPosition = reference == null ? sprite.transform.position : reference.InverseTransformPoint(sprite.transform.position);
            Vector3 localEuler = (reference == null ? sprite.transform.rotation : Quaternion.Inverse(reference.rotation) * sprite.transform.rotation).eulerAngles;
            return new PlayerJetpackWire.Part {
                Sprite = (ushort)sprite.spriteId,
                Clip = clip == null ? (short)-1 : (short)Array.IndexOf(animator.Library.clips, clip),
                Frame = clip == null ? (short)-1 : (short)animator.CurrentFrame,
                Layer = (byte)sprite.gameObject.layer,
                Flags = (byte)((sprite.gameObject.activeInHierarchy && sprite.renderer.enabled ? 1 : 0)
                    | (sprite.FlipX ? 2 : 0) | (sprite.FlipY ? 4 : 0) | (sprite.IsPerpendicular ? 8 : 0)),
                SortingLayer = sprite.renderer.sortingLayerID,
                SortingOrder = sprite.renderer.sortingOrder,
                Position = localPosition,
                Euler = localEuler,
                Scale = sprite.transform.localScale,
                SpriteScale = sprite.scale,
                Height = sprite.HeightOffGround,
                Color = sprite.color,
                Depth = offset.z + (body.IsPerpendicular ? offset.y : -offset.y)
            };
        }

        /// <summary>
        /// Host relay. The byte at offset 5 must equal the sender's assigned slot, and the current
        /// envelope binding must match the sender's origin. The frame is relayed only if
        /// ReceivePlayerJetpack accepts it as newer. The wrapped copy goes to every other peer with
        /// a slot above 0, never back to the sender.
        /// </summary>
        private void HandlePlayerJetpackUplink(byte[] packet, Peer connection) {
            if (packet[5] != connection.assignedSlot ||
                currentEnvelopeBinding != connection.originBinding || !ReceivePlayerJetpack(packet)) return;
            byte[] relay = WrapPoseForOrigin(packet, (ushort)hostFloorCounter, connection.originBinding);
            foreach (Peer peer in peers.Values)
                if (!ReferenceEquals(peer, connection) && peer.assignedSlot > 0) SendTo(relay, peer.handle);
        }

        /// <summary>
        /// Rejects frames for this side's own slot, frames from an unknown peer and frames from a
        /// peer bound to a different envelope.
        /// </summary>
        private bool ReceivePlayerJetpack(byte[] packet) {
            PlayerJetpackWire.Frame frame = PlayerJetpackWire.ReadValidated(packet);
            Peer peer = PlayerShotPeer(frame.Slot);
            if (frame.Slot == (IsClient ? mySlot : 0) || peer == null
                || peer.originBinding != currentEnvelopeBinding) return false;
            JetpackView state = jetpackViews[frame.Slot];
            // A missing view, or one built under another binding, is cleared and replaced, so the
            // first frame after a rebinding is always accepted whatever its sequence.
            if (state == null || state.Binding != currentEnvelopeBinding) {
                ClearPlayerJetpackSlot(frame.Slot);
                state = jetpackViews[frame.Slot] = new JetpackView { Binding = currentEnvelopeBinding };
            } else if ((int)(frame.Sequence - state.Frame.Sequence) <= 0) {
                return false;
            }
            state.Frame = frame;
            // A frame without bit 1 means the jetpack is gone, so the drawn visual is removed at
            // once rather than on the next tick.
            if ((frame.Flags & 1) == 0) state.Visual.Clear();
            return true;
        }

        /// <summary>
        /// Clears all slots while no session is running, client recovery is blocked or a level is
        /// loading. A slot's view is dropped when its peer is gone, has rebound or is on a
        /// different floor than the local one (myFloor on a client, hostFloorCounter on the host).
        /// </summary>
        private void TickPlayerJetpack() {
            if (!sessionStarted || ClientRecoveryBlocked || GameManager.Instance.IsLoadingLevel) {
                ClearPlayerJetpack();
                return;
            }
            for (int slot = 0; slot < jetpackViews.Length; slot++) {
                JetpackView state = jetpackViews[slot];
                if (state == null) continue;
                Peer peer = PlayerShotPeer(slot);
                if (peer == null || peer.originBinding != state.Binding ||
                        peer.floor != (IsClient ? myFloor : hostFloorCounter)) {
                    ClearPlayerJetpackSlot(slot);
                    continue;
                }
                GameObject ghost;
                // With no ghost or body sprite, only the drawn visual is cleared; the stored frame
                // is kept, so the jetpack can reappear once the ghost exists.
                if (!ghosts.TryGetValue(slot, out ghost) || ghost == null) { state.Visual.Clear(); continue; }
                tk2dBaseSprite body = BodySpriteFor(slot, ghost);
                if (body == null) { state.Visual.Clear(); continue; }
                if ((state.Frame.Flags & 1) == 0) continue;
                // The template is loaded once from pickup 106's attach prefab, the first time a
                // live frame needs drawing.
                if (jetpackTemplate == null)
                    jetpackTemplate = ((JetpackItem)PickupObjectDatabase.GetById(106)).prefabToAttachToPlayer;
                state.Visual.Apply(state.Frame, body, jetpackTemplate);
            }
        }

        private void ClearPlayerJetpackSlot(int slot) {
            JetpackView state = jetpackViews[slot];
            if (state != null) state.Visual.Clear();
            jetpackViews[slot] = null;
        }

        /// <summary>
        /// Also resets the sender's sampling state. After this, a newly active jetpack is sent at
        /// once, and no empty frame is sent until one has been.
        /// </summary>
        private void ClearPlayerJetpack() {
            for (int slot = 0; slot < jetpackViews.Length; slot++) ClearPlayerJetpackSlot(slot);
            jetpackSourceRoot = null;
            jetpackSourceSprites = null;
            jetpackSourceAnimators = null;
            jetpackNextSample = 0f;
            jetpackLastInstance = 0u;
            jetpackSent = false;
        }

        /// <summary>
        /// One transpiler serves both methods and picks its rewrite from the patched method's name.
        /// </summary>
        private void InstallPlayerLifeOrbBurstHooks(Harmony harmony) {
            HarmonyMethod transpiler = new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerLifeOrbBurstTranspiler");
            harmony.Patch(AccessTools.Method(typeof(LifeOrbGunModifier), "HandleReloadPressed"),
                transpiler: transpiler);
            harmony.Patch(AccessTools.Method(typeof(LifeOrbGunModifier), "ProcessEnemy"),
                transpiler: transpiler);
        }

        /// <summary>
        /// Each call to the target method is replaced by pushing the owner and calling a static
        /// wrapper. The original receiver and arguments stay on the stack, so the wrapper takes
        /// them in the same order with the owner added last. In HandleReloadPressed the owner is
        /// argument 1, the first parameter after this. In ProcessEnemy it is read from
        /// this.m_lastOwner.
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayerLifeOrbBurstTranspiler(
                IEnumerable<CodeInstruction> original, System.Reflection.MethodBase __originalMethod) {
            bool reload = __originalMethod.Name == "HandleReloadPressed";
            System.Reflection.MethodInfo target = reload
                ? AccessTools.Method(typeof(RoomHandler), "ApplyActionToNearbyEnemies",
                    new Type[] { typeof(Vector2), typeof(float), typeof(Action<AIActor, float>) })
                : AccessTools.Method(typeof(HealthHaver), "ApplyDamage",
                    new Type[] { typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes),
                        typeof(DamageCategory), typeof(bool), typeof(PixelCollider), typeof(bool) });
            System.Reflection.MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                reload ? "PlayerLifeOrbBurstEnemyAction" : "ApplyPlayerLifeOrbBurstDamage");
            System.Reflection.FieldInfo lastOwner = AccessTools.Field(typeof(LifeOrbGunModifier), "m_lastOwner");
            foreach (CodeInstruction instruction in original) {
                if (!instruction.Calls(target)) { yield return instruction; continue; }
                CodeInstruction owner = new CodeInstruction(reload ? System.Reflection.Emit.OpCodes.Ldarg_1
                    : System.Reflection.Emit.OpCodes.Ldarg_0);
                // Labels and exception blocks move from the removed call to the first inserted
                // instruction, so branches that targeted the call still land correctly.
                owner.labels.AddRange(instruction.labels);
                owner.blocks.AddRange(instruction.blocks);
                yield return owner;
                if (!reload) yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, lastOwner);
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
            }
        }

        /// <summary>
        /// Anything other than a running client session with the primary player as owner falls back
        /// to the original call. Otherwise the action runs only on networked enemy replicas on this
        /// floor whose centre cell lies in the given room.
        /// </summary>
        public static void PlayerLifeOrbBurstEnemyAction(RoomHandler room, Vector2 position, float radius,
                                                         Action<AIActor, float> action,
                                                         PlayerController owner) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient || owner == null
                    || owner != GameManager.Instance.PrimaryPlayer) {
                room.ApplyActionToNearbyEnemies(position, radius, action);
                return;
            }
            DungeonData data = GameManager.Instance.Dungeon.data;
            float limit = radius * radius;
            foreach (EnemyState state in plugin.enemyStates.Values) {
                AIActor actor = state.actor;
                if (state.floor != plugin.myFloor || actor == null || !IsNetworkEnemyReplica(actor)) continue;
                Vector2 actorPosition = actor.CenterPosition;
                IntVector2 cell = new IntVector2(Mathf.FloorToInt(actorPosition.x), Mathf.FloorToInt(actorPosition.y));
                if (!data.CheckInBoundsAndValid(cell) || data.GetAbsoluteRoomFromPosition(cell) != room) continue;
                Vector2 delta = actorPosition - position;
                // A negative radius matches every replica in the room. With radius 3 the limit is
                // 9, so an offset of (2, 2) with squared distance 8 passes and the action receives
                // distance 2.83.
                if (radius < 0f || delta.sqrMagnitude < limit) action(actor, delta.magnitude);
            }
        }

        /// <summary>
        /// For the local client's own primary player, BeforeEnemyDamage sees the hit first and can
        /// cancel it by returning false. Every other case goes straight to the original ApplyDamage
        /// with unchanged arguments.
        /// </summary>
        public static void ApplyPlayerLifeOrbBurstDamage(HealthHaver health, float damage,
                                                         Vector2 direction,
                                                         string sourceName,
                                                         CoreDamageTypes damageTypes,
                                                         DamageCategory damageCategory,
                                                         bool ignoreInvulnerabilityFrames,
                                                         PixelCollider hitPixelCollider,
                                                         bool ignoreDamageCaps,
                                                         PlayerController owner) {
            EtgMultiplayerPlugin plugin = Instance;
            object graft = null;
            if (plugin != null && plugin.IsClient && plugin.sessionStarted && owner != null
                    && owner == GameManager.Instance.PrimaryPlayer) {
                if (!plugin.BeforeEnemyDamage(health, damage, direction, sourceName, damageTypes,
                        damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps,
                        (byte)16, ref graft, 0f, null, false)) return;
            }
            health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory,
                ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps);
        }

        /// <summary>
        /// Installs the trail and chain-lightning mesh hooks, then the hooks from InstallPerfP2.
        /// </summary>
        private void InstallPlayerMeshHooks(Harmony harmony) {
            harmony.Patch(AccessTools.Method(typeof(TrailController), "Start"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerTrailStarted")));
            harmony.Patch(AccessTools.Method(typeof(ChainLightningModifier), "UpdateLinkToProjectile"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerChainLightningLinkUpdated")));
            harmony.Patch(AccessTools.Method(typeof(ChainLightningModifier), "ClearLink"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerChainLightningLinkClearing")));
            InstallPerfP2(harmony);
        }

        /// <summary>
        /// Tracks a trail only for a primary-player projectile with a sprite collection that
        /// ShadowDrawsPlayerShot does not report, and only when DescribePlayerShot returns a
        /// description. The entry is keyed by the trail controller.
        /// </summary>
        public static void PlayerTrailStarted(TrailController __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.LocalVitalsReady() || __instance == null
                    || __instance.specRigidbody == null) return;
            Projectile projectile = __instance.specRigidbody.projectile;
            tk2dBaseSprite sprite = PlayerShotSprite(projectile);
            if (projectile == null || projectile.Owner != GameManager.Instance.PrimaryPlayer
                    || sprite == null || sprite.Collection == null
                    || plugin.ShadowDrawsPlayerShot(GameManager.Instance.PrimaryPlayer, projectile)) return;
            NetworkProjectile primary = plugin.DescribePlayerShot(projectile);
            if (primary != null) plugin.localPlayerTrails[__instance] = new PlayerTrailSource {
                projectile = projectile, description = primary
            };
        }

        public static void PlayerChainLightningLinkUpdated(ChainLightningModifier __instance,
                                                          tk2dTiledSprite ___m_extantLink) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.LocalVitalsReady() || __instance == null) return;
            Projectile projectile = __instance.projectile;
            if (projectile == null || projectile.Owner != GameManager.Instance.PrimaryPlayer
                    || plugin.ShadowDrawsPlayerShot(GameManager.Instance.PrimaryPlayer, projectile)) return;
            NetworkProjectile ignored = null;
            // Part 33 tags the capture as the chain-lightning link mesh; the description passed
            // back by reference is not used here.
            plugin.CaptureLocalPlayerMesh(projectile, ___m_extantLink, ref ignored, 33);
        }

        /// <summary>
        /// Runs as a prefix so the link sprite still exists and its MeshFilter can be found before
        /// ClearLink runs.
        /// </summary>
        public static void PlayerChainLightningLinkClearing(tk2dTiledSprite ___m_extantLink) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || ___m_extantLink == null) return;
            MeshFilter filter = ___m_extantLink.GetComponent<MeshFilter>();
            if (filter != null) plugin.ForgetLocalPlayerMesh(filter);
        }

        /// <summary>
        /// Little-endian. Only the low 16 bits of value are written.
        /// </summary>
        private static void WriteMeshShort(byte[] packet, int offset, int value) {
            packet[offset] = (byte)value;
            packet[offset + 1] = (byte)(value >> 8);
        }

        private static void WriteMeshUInt32(byte[] packet, int offset, uint value) {
            packet[offset] = (byte)value;
            packet[offset + 1] = (byte)(value >> 8);
            packet[offset + 2] = (byte)(value >> 16);
            packet[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Writes the float's bit pattern from MeshFloatBits in the same little-endian order as
        /// WriteMeshUInt32.
        /// </summary>
        private static void WriteMeshSingle(byte[] packet, int offset, float value) {
            MeshFloatBits bits = default(MeshFloatBits); bits.Value = value;
            WriteMeshUInt32(packet, offset, bits.Bits);
        }

        private static bool IsCompletePlayerMesh(byte[] packet) {
            return IsCompletePlayerMeshSlice(new PacketSlice(packet));
        }

        /// <summary>
        /// Checks a header of at least 64 bytes with the revision at byte 7, then a count at byte 6
        /// and two 16-bit values at offsets 26 and 28. Each record is 14 bytes. For example,
        /// liveVisual 100 and height 72 require count 28 and length 456; height 0 requires count 72
        /// and length 1072.
        /// </summary>
        private static bool IsCompletePlayerMeshSlice(PacketSlice packet) {
            if (packet.Length < 64 || packet[7] != WireRevision) return false;
            int count = packet[6], liveVisual = packet.ReadUInt16(26), height = packet.ReadUInt16(28);
            return count > 0 && count <= 72 && count % 4 == 0 && liveVisual > 0
                && liveVisual <= 2048 && liveVisual % 4 == 0 && height < liveVisual
                && height % 72 == 0 && count == Math.Min(72, liveVisual - height)
                && packet.Length == 64 + count * 14;
        }

        private tk2dBaseSprite ResolvePlayerMeshSprite(PlayerMeshFrame frame) {
            Projectile projectile = ResolveProjectilePrefab(frame.shot, null);
            if (projectile == null) return null;
            // Part 0 is the projectile's main sprite, and 33 is the
            // chain-lightning link. Other parts are 1-based indices into the child sprites,
            // inactive ones included.
            if (frame.part == 0) return PlayerShotSprite(projectile);
            if (frame.part == 33) {
                ChainLightningModifier link = projectile.GetComponent<ChainLightningModifier>();
                return link != null && link.LinkVFXPrefab != null ? link.LinkVFXPrefab.GetComponent<tk2dTiledSprite>() : null;
            }
            // Here part is 1 or more and is used as a 1-based index. A part past the number of
            // child sprites resolves to null.
            tk2dBaseSprite[] rendered = projectile.GetComponentsInChildren<tk2dBaseSprite>(true);
            return frame.part > rendered.Length ? null : rendered[frame.part - 1];
        }

        /// <summary>
        /// Twelve bits hold two triangles of three 2-bit corner slots each. Each triangle needs
        /// three distinct corners, and together they must use all four. For example, (0,1,2) and
        /// (2,3,0) give the pattern 932.
        /// </summary>
        private static bool ValidQuadPattern(int pattern) {
            if (pattern < 0 || pattern >= 1 << 12) return false;
            int seen = 0;
            for (int quad = 0; quad < 2; quad++) {
                int a = (pattern >> (quad * 6)) & 3;
                int b = (pattern >> (quad * 6 + 2)) & 3;
                int c = (pattern >> (quad * 6 + 4)) & 3;
                if (a == b || b == c || a == c) return false;
                seen |= (1 << a) | (1 << b) | (1 << c);
            }
            return seen == 15;
        }

        /// <summary>
        /// Reads submesh 0 into the shared playerMeshIndices list. Trailing groups of six indices
        /// that are all zero count as unused and are trimmed, and each remaining group is one quad
        /// of 4 vertices. For example, 18 indices whose last six are zero leave 12 in use and 8
        /// active vertices.
        /// </summary>
        private static bool ReadQuadPattern(Mesh mesh, out ushort pattern, out int activeVertices) {
            pattern = 0; activeVertices = 0;
            List<int> indices = playerMeshIndices;
            mesh.GetTriangles(indices, 0);
            if (indices.Count < 6 || indices.Count % 6 != 0) return false;
            int end = indices.Count;
            while (end >= 6) {
                bool unused = true;
                for (int i = end - 6; i < end; i++) if (indices[i] != 0) unused = false;
                if (!unused) break;
                end -= 6;
            }
            if (end == 0) return false;
            activeVertices = (end / 6) * 4;
            if (activeVertices > mesh.vertexCount) return false;
            for (int i = 0; i < end; i++) {
                // Subtracting the quad's base vertex (4 per quad) must leave a corner slot from 0
                // to 3. The first quad defines the pattern and every later quad must repeat it
                // exactly.
                int slot = indices[i] - (i / 6) * 4;
                if (slot < 0 || slot > 3) return false;
                if (i < 6) pattern |= (ushort)(slot << (i * 2));
                else if (slot != ((pattern >> ((i % 6) * 2)) & 3)) return false;
            }
            return ValidQuadPattern(pattern);
        }
    }

}
