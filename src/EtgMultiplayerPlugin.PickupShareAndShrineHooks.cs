/*
 * Reveals shared pickups, shows a hit cue for local shots on replicated enemies, and makes
 * shrine-spawned chests reproducible on other machines. For pickup sharing, the host validates a
 * share request in HandlePickupShare, commits and publishes it, and always replies with a type-89
 * control packet; the requester's HandlePickupShareResult reveals the pickup only when that packet
 * carries 1. For shrine chests, AuthorShrineChestResult spawns a chest while authoringShrineChest
 * is set, so ShrineChestSpawnPrefix can record which prefab kind was used. It then packs the
 * chest's state into a ShrineChestResult. SpawnShrineChestResult replays that record with
 * initializingShrineChest set, so the transpiled Chest.Initialize applies the recorded flags
 * instead of rolling its own. RefreshShrineChestDeliveries resends the built chest packets to
 * current peers under a shared send budget.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Counts pickups committed with an explicit owner in CommitPickupSharing; nothing in this
        /// code decrements it.
        /// </summary>
        private long pickupSharesCommitted;

        /// <summary>
        /// True only while AuthorShrineChestResult's spawn call runs, so chest spawns made at any
        /// other time leave authoredShrineChestPrefab alone.
        /// </summary>
        private bool authoringShrineChest;
        /// <summary>
        /// Prefab kind in the 1..7 numbering of ShrineChestPrefab; 0 means no Chest.Spawn during
        /// authoring matched a known prefab.
        /// </summary>
        private byte authoredShrineChestPrefab;
        /// <summary>
        /// Non-null only inside SpawnShrineChestResult's Chest.Spawn call;
        /// ApplyShrineChestInitialization reads it to decide whether Initialize replays or rolls.
        /// </summary>
        private ShrineChestResult initializingShrineChest;
        /// <summary>
        /// Reflection handles that ApplyShrineChestInitialization uses to write the chest's mimic
        /// flag and start its idle coroutine.
        /// </summary>
        private static readonly FieldInfo ShrineChestMimicField;
        private static readonly MethodInfo ShrineChestMimicIdle;
        /// <summary>
        /// Static switch that ShrineAuthorityOn combines with sessionStarted; InstallShrineHooks
        /// also writes it into its log line.
        /// </summary>
        public static bool ShrineAuthorityEnabled;
        /// <summary>
        /// Starts at 0, so NextShrineTxn hands out 1 first.
        /// </summary>
        private uint shrineRequestCounter;
        private long shrineRelaysSent;
        /// <summary>
        /// Each send attempt in RefreshShrineChestDeliveries spends one unit, and that method stops
        /// entirely once the budget is 0.
        /// </summary>
        private int shrineDeliveryBudget;

        /// <summary>
        /// HashSet, so revealing the same pickup twice records its netId once.
        /// </summary>
        private readonly HashSet<int> publishedPickupIds = new HashSet<int>();
        private readonly ShooterContactCue shooterContactCue = new ShooterContactCue();
        /// <summary>
        /// Only entries that are done and carry a chestResult are considered for chest-packet
        /// delivery.
        /// </summary>
        private readonly Dictionary<ShrineTransactionKey, ShrineReplayEntry> replayedShrineOutcomes = new Dictionary<ShrineTransactionKey, ShrineReplayEntry>();
        /// <summary>
        /// Holds the built chest packet, its lease and the original targets for one shrine
        /// transaction.
        /// </summary>
        private readonly Dictionary<ShrineTransactionKey, ShrineDelivery> shrineDeliveries = new Dictionary<ShrineTransactionKey, ShrineDelivery>();

        /// <summary>
        /// Clears ownership and the pending-share mark, then makes the pickup visible and
        /// interactable; pedestal variants are handed to EnsurePedestalView instead.
        /// </summary>
        private void ShowPublishedPickup(NetPickup entry)
        {
            entry.owner = System.Guid.Empty;
            entry.pendingShare = false;
            publishedPickupIds.Add(entry.netId);

            if (entry.pedestalVariant != 0)
            {
                EnsurePedestalView(entry);
                return;
            }

            if (entry.pickup == null)
            {
                return;
            }

            // A non-null list means the drop's renderers were hidden; they are re-enabled and the
            // list is nulled, so a repeat call skips this block. The position is then resynced
            // from the transform.
            if (entry.hiddenDropRenderers != null)
            {
                entry.pickup.enabled = true;
                Gun activeGun = entry.pickup as Gun;
                if (activeGun != null)
                {
                    activeGun.RegisterMinimapIcon();
                }

                foreach (Renderer renderer in entry.hiddenDropRenderers)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                }
                entry.hiddenDropRenderers = null;
                entry.position = entry.pickup.transform.position;
            }

            // Activates the debris object when one exists, otherwise the pickup's own object.
            GameObject visibleObject = entry.debris != null ? entry.debris.gameObject : entry.pickup.gameObject;
            visibleObject.SetActive(true);
            AlignSharedPickup(entry);

            IPlayerInteractable interactable = entry.pickup as IPlayerInteractable;
            // Interactables still in the unassigned list are left alone; others are registered
            // with the room that contains entry.position.
            if (interactable != null && !RoomHandler.unassignedInteractableObjects.Contains(interactable))
            {
                RoomHandler room = entry.position.GetAbsoluteRoom();
                if (room != null && !room.IsRegistered(interactable))
                {
                    room.RegisterInteractable(interactable);
                }

                if (room != null && room.connectedRooms != null)
                {
                    for (int i = 0; i < room.connectedRooms.Count; i++)
                    {
                        RoomHandler connected = room.connectedRooms[i];
                        // Also registers the pickup with a connected room when either room is an
                        // opened secret room. The IsRegistered checks keep repeated calls from
                        // registering it twice.
                        if ((IsOpenedSecretRoom(connected) || IsOpenedSecretRoom(room)) && !connected.IsRegistered(interactable))
                        {
                            connected.RegisterInteractable(interactable);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns early for a claimed pickup or one that already has an outcome. Only an owned
        /// entry gets the rainbow choice, the reveal and the counter. Because ShowPublishedPickup
        /// clears owner first, PublishPickupDefinition always runs with an empty owner.
        /// </summary>
        private void CommitPickupSharing(NetPickup entry)
        {
            if (entry.claimed || pickupOutcomes.ContainsKey(entry.netId))
            {
                return;
            }
            if (entry.owner != System.Guid.Empty)
            {
                CommitRainbowChoice(entry);
                ShowPublishedPickup(entry);
                pickupSharesCommitted++;
                LogBoth("Pickup shared explicitly: netId=" + entry.netId + " id=" + entry.pickupObjectId);
            }
            PublishPickupDefinition(entry);
        }

        /// <summary>
        /// Only a hosting, non-client process answers, and only for a known peer holding a slot
        /// above 0. Past that check, a reply is always sent, even for an unknown netId, with
        /// accepted then 0.
        /// </summary>
        private void HandlePickupShare(byte[] packet, PeerHandle source)
        {
            Peer sender;
            if (hosting && !IsClient && peers.TryGetValue(source, out sender) && sender.assignedSlot > 0)
            {
                int netId = BitConverter.ToInt32(packet, 8);
                NetPickup entry;
                bool accepted = false;
                if (netPickupsById.TryGetValue(netId, out entry) && !entry.claimed)
                {
                    // Unowned pickups are accepted from any slotted peer. An owned one is accepted
                    // only from its owner, only while no settlement is pending or finalized, and
                    // only if the pickup is within that slot's reach.
                    if (entry.owner == System.Guid.Empty || (entry.owner == sender.participantId && !settlementPending && !settlementFinalized && PickupShareInReach(sender.assignedSlot, entry)))
                    {
                        CommitPickupSharing(entry);
                        accepted = true;
                    }
                }
                byte[] result = BuildPickupControl(89, netId);
                // Byte 12 carries the verdict: 1 accepted, 0 refused.
                result[12] = accepted ? (byte)1 : (byte)0;
                SendWorldPacket(result, source);
            }
        }

        private void HandlePickupShareResult(byte[] packet)
        {
            int netId = BitConverter.ToInt32(packet, 8);
            NetPickup entry;
            // A verdict byte above 1 is treated as malformed and ignored without clearing
            // pendingShare.
            if (packet[12] > 1 || !netPickupsById.TryGetValue(netId, out entry))
            {
                return;
            }
            // The pending mark is cleared on either verdict; only an acceptance (1) reveals the
            // pickup.
            entry.pendingShare = false;
            if (packet[12] == 1)
            {
                ShowPublishedPickup(entry);
            }
        }

        private void InstallShooterContactHook(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Projectile), "OnRigidbodyCollision"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ShooterContactTranspiler"));
        }

        /// <summary>
        /// Emits ObserveShooterContact(this, collision) ahead of every HandleDamage call in
        /// OnRigidbodyCollision.
        /// </summary>
        public static IEnumerable<CodeInstruction> ShooterContactTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo damage = AccessTools.Method(typeof(Projectile), "HandleDamage");
            MethodInfo observe = AccessTools.Method(typeof(EtgMultiplayerPlugin), "ObserveShooterContact");
            foreach (CodeInstruction instruction in instructions)
            {
                // Insert before the damage call rather than after it.
                if (instruction.Calls(damage))
                {
                    // Labels and exception blocks move onto the first inserted instruction, so any
                    // branch that targeted the damage call now runs the observer first.
                    yield return new CodeInstruction(OpCodes.Ldarg_0)
                        .MoveLabelsFrom(instruction)
                        .MoveBlocksFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, observe);
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Runs only on a started, non-hosting client with a slot, and only for the primary
        /// player's own shots that the world does not already track.
        /// </summary>
        public static void ObserveShooterContact(Projectile projectile, CollisionData collision)
        {
            EtgMultiplayerPlugin session = Instance;
            if (session == null || !session.IsClient || session.hosting || !session.sessionStarted || session.mySlot <= 0)
            {
                return;
            }
            GameManager game = GameManager.Instance;
            if (game == null || game.IsLoadingLevel || game.PrimaryPlayer == null || projectile.Owner != game.PrimaryPlayer)
            {
                return;
            }
            if (session.PlayerShotTrackedByWorld(projectile))
            {
                return;
            }

            SpeculativeRigidbody body = collision.OtherRigidbody;
            AIActor actor = body.aiActor;
            Component component = actor != null ? (Component)actor : body;
            // The replica is looked up from the enemy actor when there is one, else from the
            // struck body. It must match the stored state for its wireId and be on this floor, so
            // stale or foreign replicas are ignored.
            NetworkEnemyReplica replica = component.GetComponentInParent<NetworkEnemyReplica>();
            EnemyState state;
            if (replica == null || !session.enemyStates.TryGetValue(replica.wireId, out state)
                || state.replica != replica || state.floor != session.myFloor)
            {
                return;
            }

            session.shooterContactCue.Show(collision.Contact, Time.unscaledTime);

            // -1 is passed when the struck collider is unknown or not in the body's list, since
            // IndexOf also yields -1.
            int pieceIndex = -1;
            if (collision.OtherPixelCollider != null && body != null && body.PixelColliders != null)
            {
                pieceIndex = body.PixelColliders.IndexOf(collision.OtherPixelCollider);
            }
            session.TriggerLocalPredictedEnemyFlash(replica.wireId, pieceIndex);
        }

        /// <summary>
        /// Draws a small brass square at the most recent contact point for as long as the cue
        /// reports one.
        /// </summary>
        private void DrawShooterContactCue()
        {
            // Drawing is limited to Repaint events, so layout and input passes of the same frame
            // draw nothing.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            Vector2 contactWorld;
            if (!shooterContactCue.TryGetPoint(Time.unscaledTime, out contactWorld))
            {
                return;
            }
            if (mySlot <= 0 || !SessionOverlayAllowed())
            {
                return;
            }

            Vector2 screen;
            CameraController cameraController = GameManager.Instance.MainCameraController;
            Camera worldCamera = cameraController != null ? cameraController.Camera : null;
            // Screen y from WorldToHud is flipped with Screen.height before testing against the
            // camera's pixelRect, which counts y from the bottom.
            if (!WorldToHud(worldCamera, new Vector3(contactWorld.x, contactWorld.y, 0f), out screen)
                || !worldCamera.pixelRect.Contains(new Vector2(screen.x, Screen.height - screen.y)))
            {
                return;
            }

            // Scale is rounded to keep the frame pixel-aligned. For example, a HUD scale of 2.4
            // gives 2, so inner is 8 and size is 16, and the square spans from x-8 to x+8, centred
            // on the contact point.
            float scale = Mathf.Round(HudScale());
            float x = Mathf.Round(screen.x);
            float y = Mathf.Round(screen.y);
            float inner = 4f * scale;
            float size = 8f * scale;
            UiTheme.Frame(new Rect(x - inner, y - inner, size, size), UiTheme.BrassBright, scale);
        }

        private void InstallShrineChestHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Chest), "Spawn", new Type[] { typeof(Chest), typeof(Vector3), typeof(RoomHandler), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ShrineChestSpawnPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(Chest), "Initialize"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ShrineChestInitializeTranspiler"));
        }

        /// <summary>
        /// Maps the wire kind to a reward-manager prefab; 0 and any value above 7 give null. The
        /// spawn prefix uses this to encode a prefab, and SpawnShrineChestResult uses it to decode
        /// one.
        /// </summary>
        private static Chest ShrineChestPrefab(RewardManager rewards, byte kind)
        {
            switch (kind)
            {
                case 1: return rewards.D_Chest;
                case 2: return rewards.C_Chest;
                case 3: return rewards.B_Chest;
                case 4: return rewards.A_Chest;
                case 5: return rewards.S_Chest;
                case 6: return rewards.Rainbow_Chest;
                case 7: return rewards.Synergy_Chest;
                default: return null;
            }
        }

        /// <summary>
        /// While authoring, records the first kind whose prefab equals the spawned one; if none
        /// match, authoredShrineChestPrefab stays 0.
        /// </summary>
        public static void ShrineChestSpawnPrefix(Chest chestPrefab)
        {
            EtgMultiplayerPlugin session = Instance;
            if (session == null || !session.authoringShrineChest)
            {
                return;
            }
            RewardManager rewards = GameManager.Instance.RewardManager;
            for (byte kind = 1; kind <= 7; kind++)
            {
                if (chestPrefab == ShrineChestPrefab(rewards, kind))
                {
                    session.authoredShrineChestPrefab = kind;
                    break;
                }
            }
        }

        /// <summary>
        /// Spawns the chest for a chest-type shrine outcome and stores its packed state in
        /// entry.chestResult. Other outcomes leave chest null, return null and leave chestResult
        /// unchanged.
        /// </summary>
        private Chest AuthorShrineChestResult(ShrineReplayEntry entry)
        {
            RewardManager rewards = GameManager.Instance.RewardManager;
            Chest chest = null;
            // The prefab kind is reset to 0 before the spawn, so a value left over from an earlier
            // spawn cannot leak in; the finally clears the flag even if a spawn throws.
            authoringShrineChest = true;
            authoredShrineChestPrefab = 0;
            try
            {
                switch (entry.outcome)
                {
                    case ShrineOutcome.RngChest:
                        chest = rewards.SpawnTotallyRandomChest(entry.cell);
                        break;
                    case ShrineOutcome.RewardChest:
                        chest = rewards.SpawnRewardChestAt(entry.cell);
                        break;
                    case ShrineOutcome.RoomClearChest:
                        chest = rewards.SpawnRoomClearChestAt(entry.cell);
                        break;
                }
            }
            finally
            {
                authoringShrineChest = false;
            }
            if (chest == null)
            {
                return null;
            }

            Vector3 position = chest.transform.position;
            entry.chestResult = new ShrineChestResult
            {
                prefab = authoredShrineChestPrefab,
                lootKind = (chest.lootTable.lootTable == rewards.GunsLootTable) ? (byte)1 : (byte)2,
                chestType = (byte)chest.ChestType,
                identifier = (byte)chest.ChestIdentifier,
                flags = (ushort)((chest.IsRainbowChest ? 0x0001 : 0) | (chest.IsGlitched ? 0x0002 : 0)
                    | (chest.IsMimic ? 0x0004 : 0) | (chest.IsLocked ? 0x0008 : 0)
                    | (chest.IsLockBroken ? 0x0010 : 0) | (chest.IsSealed ? 0x0020 : 0)
                    | (chest.PreventFuse ? 0x0040 : 0)),
                x = position.x,
                y = position.y,
                z = position.z,
                stateFlags = entry.stateFlags,
            };
            return chest;
        }

        /// <summary>
        /// Rebuilds a recorded chest at its stored position; initializingShrineChest is set only
        /// for the Spawn call and is cleared in the finally, even on failure.
        /// </summary>
        private Chest SpawnShrineChestResult(ShrineChestResult result, RoomHandler room)
        {
            RewardManager rewards = GameManager.Instance.RewardManager;
            initializingShrineChest = result;
            Chest chest;
            try
            {
                chest = Chest.Spawn(ShrineChestPrefab(rewards, result.prefab), new Vector3(result.x, result.y, result.z), room, false);
            }
            finally
            {
                initializingShrineChest = null;
            }
            if (chest == null)
            {
                return null;
            }
            // Type and loot table are reapplied after spawning; for multi-drop chests, the first
            // override item table is replaced with the same table.
            chest.ChestType = (Chest.GeneralChestType)result.chestType;
            GenericLootTable loot = result.lootKind == 1 ? rewards.GunsLootTable : rewards.ItemsLootTable;
            chest.lootTable.lootTable = loot;
            if (chest.lootTable.canDropMultipleItems && chest.lootTable.overrideItemLootTables != null
                && chest.lootTable.overrideItemLootTables.Count > 0)
            {
                chest.lootTable.overrideItemLootTables[0] = loot;
            }
            return chest;
        }

        /// <summary>
        /// Returns false outside a replay, so the transpiled Initialize runs its own random branch;
        /// returning true makes it jump straight to its final return.
        /// </summary>
        public static bool ApplyShrineChestInitialization(Chest chest)
        {
            EtgMultiplayerPlugin session = Instance;
            ShrineChestResult r = session == null ? null : session.initializingShrineChest;
            if (r == null)
            {
                return false;
            }

            chest.ChestIdentifier = (Chest.SpecialChestIdentifier)r.identifier;
            chest.IsRainbowChest = (r.flags & 0x0001) != 0;
            if (chest.IsRainbowChest)
            {
                chest.BecomeRainbowChest();
            }
            if ((r.flags & 0x0002) != 0)
            {
                chest.BecomeGlitchChest();
            }
            bool mimic = (r.flags & 0x0004) != 0;
            // Mimic state is written through reflection, and the idle coroutine is started only
            // when the recorded flag is set.
            ShrineChestMimicField.SetValue(chest, mimic);
            if (mimic)
            {
                chest.StartCoroutine((System.Collections.IEnumerator)ShrineChestMimicIdle.Invoke(chest, null));
            }
            chest.IsLocked = (r.flags & 0x0008) != 0;
            chest.IsLockBroken = (r.flags & 0x0010) != 0;
            chest.IsSealed = (r.flags & 0x0020) != 0;
            chest.PreventFuse = (r.flags & 0x0040) != 0;
            if (chest.LockAnimator != null)
            {
                // The lock sprite is shown only when the replayed chest is locked.
                chest.LockAnimator.renderer.enabled = chest.IsLocked;
            }
            return true;
        }

        /// <summary>
        /// Finds the first Random.value read and the last ret, then inserts "if
        /// (ApplyShrineChestInitialization(this)) goto lastRet" before that read. Everything from
        /// the first random read to the end is then skipped during a replay.
        /// </summary>
        public static IEnumerable<CodeInstruction> ShrineChestInitializeTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo randomValue = AccessTools.PropertyGetter(typeof(UnityEngine.Random), "value");
            int start = code.FindIndex((CodeInstruction instruction) => instruction.Calls(randomValue));
            int end = code.FindLastIndex((CodeInstruction instruction) => instruction.opcode == OpCodes.Ret);
            if (start < 0 || end < start)
            {
                // Throwing makes the patch fail outright if the expected random branch is absent.
                throw new InvalidOperationException("Chest.Initialize random branch not found");
            }
            Label skip = generator.DefineLabel();
            code[end].labels.Add(skip);
            CodeInstruction argument = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels move from the random read onto the inserted load, so jumps into the branch
            // also pass through the check.
            argument.labels.AddRange(code[start].labels);
            code[start].labels.Clear();
            code.InsertRange(start, new[]
            {
                argument,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "ApplyShrineChestInitialization")),
                new CodeInstruction(OpCodes.Brtrue, skip),
            });
            return code;
        }

        /// <summary>
        /// Returns when the transport is not ready or nothing has been replayed. The audience is
        /// captured once per call.
        /// </summary>
        private void RefreshShrineChestDeliveries()
        {
            if (!TransportReady || replayedShrineOutcomes.Count == 0)
            {
                return;
            }
            List<ShrineDeliveryTarget> audience = CaptureShrineAudience();
            foreach (KeyValuePair<ShrineTransactionKey, ShrineReplayEntry> replay in replayedShrineOutcomes)
            {
                ShrineReplayEntry entry = replay.Value;
                ShrineDelivery chest;
                if (!entry.done || entry.chestResult == null || !shrineDeliveries.TryGetValue(replay.Key, out chest))
                {
                    continue;
                }
                // The 51-byte packet is built lazily the first time a finished chest result is
                // seen. Building it also takes a lease and makes every original target due
                // immediately.
                if (chest.outcome == null || chest.outcome.Length != 51)
                {
                    chest.outcome = ShrineRules.BuildChestResult(
                        WireRevision, (byte)entry.key.slot, entry.shrineId, entry.txn,
                        entry.cell.x, entry.cell.y, entry.outcome, entry.key.binding, entry.chestResult);
                    chest.lease = CaptureShrineLease(null);
                    foreach (ShrineDeliveryTarget target in chest.targets)
                    {
                        target.due = Time.unscaledTime;
                    }
                }
                foreach (ShrineDeliveryTarget current in audience)
                {
                    // An audience member is added only when the delivery has no current target for
                    // its slot and the entry has no current target with the same slot, binding and
                    // generation. It is added as a copy.
                    if (!chest.targets.Exists((ShrineDeliveryTarget old) => old.slot == current.slot && ShrineDeliveryTargetCurrent(old)))
                    {
                        if (!entry.chestTargets.Exists((ShrineDeliveryTarget old) => old.slot == current.slot
                            && old.binding == current.binding && old.generation == current.generation && ShrineDeliveryTargetCurrent(old)))
                        {
                            entry.chestTargets.Add(new ShrineDeliveryTarget
                            {
                                peer = current.peer, identity = current.identity, handle = current.handle,
                                identityHandle = current.identityHandle, slot = current.slot, binding = current.binding,
                                generation = current.generation, identityGeneration = current.identityGeneration,
                                participant = current.participant, due = current.due, lastAttempt = current.lastAttempt,
                            });
                        }
                    }
                }
                // Targets that are no longer current are dropped before sending.
                entry.chestTargets.RemoveAll((ShrineDeliveryTarget target) => !ShrineDeliveryTargetCurrent(target));
                foreach (ShrineDeliveryTarget target in entry.chestTargets)
                {
                    if (shrineDeliveryBudget <= 0)
                    {
                        return;
                    }
                    // Peers awaiting recovery are skipped without spending budget.
                    if (target.peer.recoveryRequired || target.peer.transportRecoveryPending)
                    {
                        continue;
                    }
                    float now = Time.unscaledTime;
                    // If the clock reads earlier than the last attempt, the target is made due now
                    // rather than waiting.
                    if (now < target.lastAttempt)
                    {
                        target.due = now;
                    }
                    if (now < target.due)
                    {
                        continue;
                    }
                    --shrineDeliveryBudget;
                    target.lastAttempt = now;
                    // A send that does not go direct is retried after 0.35 s; a direct send pushes
                    // the next attempt to 3 s and is counted. For example, an attempt at t=10 sets
                    // due to 10.35, or to 13 if it went direct.
                    target.due = now + 0.35f;
                    if (TrySendWorldPacketToPeer(chest.outcome, target.handle) == EndpointSendRoute.Direct)
                    {
                        target.due = now + 3f;
                        ++shrineRelaysSent;
                    }
                }
            }
        }

        private bool ShrineAuthorityOn()
        {
            return ShrineAuthorityEnabled && sessionStarted;
        }

        /// <summary>
        /// Returns 1, 2, … up to uint.MaxValue - 1, i.e. 4294967294. After that it returns 0 on
        /// every call without incrementing.
        /// </summary>
        private uint NextShrineTxn()
        {
            if (shrineRequestCounter >= uint.MaxValue - 1u)
            {
                return 0u;
            }
            return ++shrineRequestCounter;
        }

        /// <summary>
        /// Installs the chest hooks unconditionally, then patches each shrine family's effect.
        /// Methods that may be absent (OnBlank, CheckAndApplyCosts and the three RewardManager
        /// spawns) are patched only if found.
        /// </summary>
        private void InstallShrineHooks(Harmony harmony)
        {
            Type me = typeof(EtgMultiplayerPlugin);
            InstallShrineChestHooks(harmony);
            PatchShrineEffect(harmony, me, typeof(ShrineController), "ShrineSimpleEffectPrefix", "ShrineEffectPostfix");
            PatchShrineEffect(harmony, me, typeof(AdvancedShrineController), "ShrineAdvancedEffectPrefix", "ShrineEffectPostfix");
            PatchShrineEffect(harmony, me, typeof(BeholsterShrineController), "ShrineBeholsterEffectPrefix", "ShrineEffectPostfix");
            PatchShrineEffect(harmony, me, typeof(ChallengeShrineController), "ShrineChallengeEffectPrefix", "ShrineEffectPostfix");
            // The Beholster flag transpiler is applied to these three methods and also to the
            // completion coroutine's MoveNext.
            foreach (string flag in new string[] { "NeedsGun", "DoShrineEffect", "UpdateSpriteVisibility" })
            {
                harmony.Patch(AccessTools.Method(typeof(BeholsterShrineController), flag),
                    transpiler: new HarmonyMethod(me.GetMethod("BeholsterFlagTranspiler")));
            }
            harmony.Patch(AccessTools.Method(typeof(BeholsterShrineController), "CheckCanBeUsed"),
                prefix: new HarmonyMethod(me.GetMethod("BeholsterRecipeReadyPrefix")));
            var completion = AccessTools.Method(typeof(BeholsterShrineController), "HandleShrineCompletionVisuals");
            harmony.Patch(completion, postfix: new HarmonyMethod(me.GetMethod("BeholsterCompletionPostfix")));
            harmony.Patch(AccessTools.EnumeratorMoveNext(completion),
                transpiler: new HarmonyMethod(me.GetMethod("BeholsterFlagTranspiler")));

            MethodInfo advancedBlank = AccessTools.Method(typeof(AdvancedShrineController), "OnBlank", Type.EmptyTypes);
            if (advancedBlank != null)
            {
                harmony.Patch(advancedBlank,
                    prefix: new HarmonyMethod(me.GetMethod("BlankShrinePrefix")),
                    postfix: new HarmonyMethod(me.GetMethod("ShrineEffectPostfix")),
                    finalizer: new HarmonyMethod(me.GetMethod("ShrineEffectFinalizer")));
            }
            MethodInfo advancedCosts = AccessTools.Method(typeof(AdvancedShrineController), "CheckAndApplyCosts", new Type[] { typeof(PlayerController) });
            if (advancedCosts != null)
            {
                harmony.Patch(advancedCosts, postfix: new HarmonyMethod(me.GetMethod("ShrineCostsPostfix")));
            }
            MethodInfo rngChest = AccessTools.Method(typeof(RewardManager), "SpawnTotallyRandomChest", new Type[] { typeof(IntVector2) });
            if (rngChest != null)
            {
                harmony.Patch(rngChest, prefix: new HarmonyMethod(me.GetMethod("ShrineRngChestPrefix")));
            }
            MethodInfo rewardChest = AccessTools.Method(typeof(RewardManager), "SpawnRewardChestAt");
            if (rewardChest != null)
            {
                harmony.Patch(rewardChest, prefix: new HarmonyMethod(me.GetMethod("ShrineRewardChestPrefix")));
            }
            MethodInfo roomClearChest = AccessTools.Method(typeof(RewardManager), "SpawnRoomClearChestAt", new Type[] { typeof(IntVector2) });
            if (roomClearChest != null)
            {
                harmony.Patch(roomClearChest, prefix: new HarmonyMethod(me.GetMethod("ShrineRoomClearChestPrefix")));
            }
            LogBoth("Shrine hooks applied (authority=" + (ShrineAuthorityEnabled ? 1 : 0) + "): consumption is host-authoritative; benefits stay on the interacting player's own process.");
        }

        /// <summary>
        /// Skips a family without DoShrineEffect(PlayerController). Otherwise it attaches the gate
        /// prefix, the postfix and the shared finalizer, plus a conversation postfix when
        /// HandleShrineConversation exists.
        /// </summary>
        private static void PatchShrineEffect(Harmony harmony, Type hooks, Type family, string prefixName, string postfixName)
        {
            MethodInfo effect = AccessTools.Method(family, "DoShrineEffect", new Type[] { typeof(PlayerController) });
            if (effect == null)
            {
                return;
            }
            harmony.Patch(effect,
                prefix: new HarmonyMethod(hooks.GetMethod(prefixName)),
                postfix: new HarmonyMethod(hooks.GetMethod(postfixName)),
                finalizer: new HarmonyMethod(hooks.GetMethod("ShrineEffectFinalizer")));
            MethodInfo conversation = AccessTools.Method(family, "HandleShrineConversation", new Type[] { typeof(PlayerController) });
            if (conversation != null)
            {
                harmony.Patch(conversation, postfix: new HarmonyMethod(hooks.GetMethod("ShrineConversationPostfix")));
            }
        }

        /// <summary>
        /// Harmony binds __0 to the first argument by position, and __state carries the gate's
        /// result to the postfix and finalizer.
        /// </summary>
        public static bool ShrineSimpleEffectPrefix(ShrineController __instance, PlayerController __0, out object __state)
        {
            return GateShrineEffect(__instance, __0, out __state);
        }

        public static bool ShrineAdvancedEffectPrefix(AdvancedShrineController __instance, PlayerController __0, out object __state)
        {
            return GateShrineEffect(__instance, __0, out __state);
        }

        public static bool ShrineBeholsterEffectPrefix(BeholsterShrineController __instance, PlayerController __0, out object __state)
        {
            return GateShrineEffect(__instance, __0, out __state);
        }

        public static bool ShrineChallengeEffectPrefix(ChallengeShrineController __instance, PlayerController __0, out object __state)
        {
            return GateShrineEffect(__instance, __0, out __state);
        }

        /// <summary>
        /// Without a session or shrine, it returns true, so the original effect runs. Any exception
        /// from the gate is logged, holds the conversation and returns false, so the effect is
        /// skipped.
        /// </summary>
        private static bool GateShrineEffect(Component shrine, PlayerController player, out object state)
        {
            state = null;
            EtgMultiplayerPlugin session = Instance;
            if (session == null || shrine == null)
            {
                return true;
            }
            try
            {
                return session.GateShrineTransaction(shrine, player, false, out state);
            }
            catch (Exception e)
            {
                session.LogBoth("Shrine effect gate failed closed: " + e.Message);
                session.HoldShrineConversation(shrine, null);
                return false;
            }
        }

        /// <summary>
        /// Acts only when the gate left a ShrineNativeInvocation in the state, finishing it with no
        /// exception.
        /// </summary>
        public static void ShrineEffectPostfix(object __state)
        {
            ShrineNativeInvocation invocation = __state as ShrineNativeInvocation;
            if (invocation != null)
            {
                invocation.plugin.FinishShrineNative(invocation, null);
            }
        }
    }
}
