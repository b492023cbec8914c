/*
 * Tracks the Winchester shooting-gallery minigame so a client can save it to a recovery journal
 * and rebuild it later. Harmony hooks on the gun, the projectile modifier, the PlayMaker machine
 * and the room's reward routine copy live progress into NpcWinchesterGame records in
 * npcWinchesterGames. The two observer coroutines wrap the native waiting and reward iterators,
 * stop advancing them while ClientRecoveryBlocked is set, and persist each step. Capture and Write
 * produce the journal section, and Read validates it field by field. RestoreNpcWinchesterGames
 * then rebinds gun, targets, room flags and chest, and InstallNpcWinchesterMachine loads the saved
 * variables into the machine once it starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Dungeonator;
using FullSerializer;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// True only while ObserveNpcWinchesterReward is inside the native MoveNext call; the
        /// finally block clears it even if that call throws.
        /// </summary>
        private bool npcWinchesterRewardAdvancing;
        /// <summary>
        /// Reflection handles on private room-controller state. Restore writes the active flag, the
        /// reward-given flag, the machine and the camera list back through them, because the room
        /// exposes no setters for these.
        /// </summary>
        private static readonly FieldInfo NpcWinchesterRoomFsm;
        private static readonly FieldInfo NpcWinchesterRoomActive = AccessTools.Field(typeof(ArtfulDodgerRoomController), "m_isActive");
        private static readonly FieldInfo NpcWinchesterRoomReward = AccessTools.Field(typeof(ArtfulDodgerRoomController), "m_hasGivenReward");
        private static readonly FieldInfo NpcWinchesterRoomCameras;
        /// <summary>
        /// Read from the WaitForSeconds object that the native reward routine yields, so its delay
        /// can be copied into rewardRemaining and counted down here.
        /// </summary>
        private static readonly FieldInfo NpcWinchesterRewardWait;

        /// <summary>
        /// Postfix on the gun's waiting coroutine. It only acts on a tracked game that is still
        /// Playing: it switches the record to Waiting with a 5 second countdown and stores the
        /// current player as waitingOwner. That player is later passed to StopCoroutine, so the
        /// returned iterator is replaced by the observer wrapper.
        /// </summary>
        public static void NpcWinchesterWaiting(ArtfulDodgerGunController __instance,
            ref IEnumerator __result)
        {
            var owner = Instance;
            if (owner == null || !owner.sessionStarted) return;
            var gun = __instance.GetComponent<Gun>();
            var game = owner.npcWinchesterGames.Find(record => record.gun == gun);
            if (game == null || game.phase != NpcWinchesterPhase.Playing) return;
            game.phase = NpcWinchesterPhase.Waiting;
            game.waitingRemaining = 5f;
            game.waitingOwner = game.controller.gamePlayingPlayer;
            // The last projectile sits in a private field of the gun controller, so it is read by
            // name.
            game.lastProjectile = (Projectile)AccessTools.Field(typeof(ArtfulDodgerGunController),
                "m_lastProjectile").GetValue(__instance);
            game.observedWaiting = owner.ObserveNpcWinchesterWaiting(game, __result);
            __result = game.observedWaiting;
            // Persisted right after the phase change, so a journal written from now on records
            // Waiting and not Playing.
            owner.PersistClientRecovery();
        }

        private IEnumerator ObserveNpcWinchesterWaiting(NpcWinchesterGame game, IEnumerator native)
        {
            // The native iterator keeps its elapsed time in this field. Remaining time is 5 minus
            // elapsed, so elapsed 1.5 gives 3.5.
            var remaining = AccessTools.Field(native.GetType(), "<elapsed>__0");
            while (game.phase == NpcWinchesterPhase.Waiting)
            {
                while (ClientRecoveryBlocked) yield return null;
                // The loop ends when the native iterator finishes or when other code moves the
                // phase away from Waiting.
                if (!native.MoveNext()) break;
                game.waitingRemaining = Mathf.Max(0f, 5f - (float)remaining.GetValue(native));
                yield return native.Current;
            }
        }

        /// <summary>
        /// Prefix that returns true on every path, so the native Start still runs. For a tracked
        /// gun it first sets the bounce count to the value stored in the record.
        /// </summary>
        public static bool NpcWinchesterModifierStart(PostShootProjectileModifier __instance)
        {
            var owner = Instance;
            if (owner == null || !owner.sessionStarted) return true;
            var gun = __instance.GetComponent<Gun>();
            foreach (var game in owner.npcWinchesterGames)
            {
                if (game.gun != gun) continue;
                __instance.NumberBouncesToSet = game.bounces;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Runs when a PlayMaker machine starts. It installs saved state only into a recovered
        /// record whose machine this is and that has not been installed yet.
        /// </summary>
        public static void NpcWinchesterFsmStarted(PlayMakerFSM __instance)
        {
            var owner = Instance;
            if (owner == null) return;
            var game = owner.npcWinchesterGames.Find(record =>
                record.recovered && !record.machineInstalled && record.machine == __instance);
            if (game != null) owner.InstallNpcWinchesterMachine(game);
        }

        /// <summary>
        /// Copies the mode chosen by the machine's SetMode action into the record and persists it,
        /// so a later capture has the current mode.
        /// </summary>
        public static void NpcWinchesterModeChanged(SetMode __instance)
        {
            if (!IsNpcWinchesterAction(__instance)) return;
            var game = Instance.FindNpcWinchesterGame(NpcWinchesterRoomKey(__instance));
            if (game == null) return;
            game.mode = __instance.mode.Value;
            Instance.PersistClientRecovery();
        }

        /// <summary>
        /// Postfix on the room's reward routine. When resumeReward is set, it writes the saved step
        /// and score into the fresh iterator so it continues from there. Otherwise it starts a new
        /// reward from the live target state. In both cases the iterator is replaced by the
        /// observer wrapper.
        /// </summary>
        public static void NpcWinchesterRewardRoutine(ArtfulDodgerRoomController __instance,
            ref IEnumerator __result)
        {
            var owner = Instance;
            if (owner == null || !owner.sessionStarted) return;
            var key = NetworkRoomKey(__instance.GetAbsoluteParentRoom().area.basePosition);
            var game = owner.FindNpcWinchesterGame(key);
            if (game == null) return;
            if (game.resumeReward)
            {
                game.resumeReward = false;
                // "$PC" holds the iterator's position. Setting it to rewardStep makes the next
                // MoveNext continue from that step, not from the beginning.
                AccessTools.Field(__result.GetType(), "$PC").SetValue(__result, game.rewardStep);
                AccessTools.Field(__result.GetType(), "<numBroken>__0").SetValue(__result, game.score);
            }
            else
            {
                // A room already marked Completed, with no resume pending, keeps its native
                // routine and record unchanged.
                if (__instance.Completed) return;
                game.targetMask = NpcWinchesterTargetMask(NpcWinchesterTargets(__instance));
                game.hits = NpcWinchesterBitCount(game.targetMask);
                // Score starts equal to the number of broken targets; the observer then follows
                // the native count.
                game.score = game.hits;
                game.rewardStep = 0;
            }
            game.phase = NpcWinchesterPhase.Reward;
            game.nativeReward = __result;
            var native = __result;
            game.observedReward = owner.ObserveNpcWinchesterReward(game, native);
            __result = game.observedReward;
        }

        /// <summary>
        /// Advances the native reward one step at a time and copies its step, score and machine
        /// flags into the record, persisting after each step. A yielded WaitForSeconds is replaced
        /// by a per-frame countdown that pauses while recovery is blocked, so the time left can be
        /// saved. For example, a 1 second wait persisted after 0.4 s records 0.6.
        /// </summary>
        private IEnumerator ObserveNpcWinchesterReward(NpcWinchesterGame game, IEnumerator native)
        {
            var type = native.GetType();
            var stepField = AccessTools.Field(type, "$PC");
            var scoreField = AccessTools.Field(type, "<numBroken>__0");
            while (true)
            {
                while (ClientRecoveryBlocked) yield return null;
                npcWinchesterRewardAdvancing = true;
                bool advanced;
                try { advanced = native.MoveNext(); }
                finally { npcWinchesterRewardAdvancing = false; }
                if (!advanced) break;
                // The step and score are read back after each MoveNext, so the journal matches
                // what the native routine has already done.
                game.rewardStep = (int)stepField.GetValue(native);
                game.score = (int)scoreField.GetValue(native);
                game.phase = NpcWinchesterPhase.Reward;
                game.silent = NpcWinchesterBool(game.machine, "SilentEnd");
                game.shouldSpawnChest = NpcWinchesterBool(game.machine, "ShouldSpawnChest");
                game.rewardRemaining = native.Current is WaitForSeconds
                    ? (float)NpcWinchesterRewardWait.GetValue(native.Current) : 0f;
                PersistClientRecovery();
                if (native.Current is WaitForSeconds)
                {
                    while (game.rewardRemaining > 0f)
                    {
                        yield return null;
                        if (!ClientRecoveryBlocked)
                            game.rewardRemaining = Mathf.Max(0f, game.rewardRemaining - Time.deltaTime);
                    }
                }
                else yield return native.Current;
            }
            // Step -1 marks a finished reward, the same value capture writes for every phase other
            // than Reward.
            game.nativeReward = null;
            game.phase = NpcWinchesterPhase.Finished;
            game.rewardStep = -1;
            game.shouldSpawnChest = NpcWinchesterBool(game.machine, "ShouldSpawnChest");
            PersistClientRecovery();
        }

        /// <summary>
        /// Builds journal copies only for games whose room belongs to the current recovery scenes.
        /// Playing and Waiting games first refresh their mask and hit count from the live targets.
        /// gunIndex is -1 without a gun. ammo is -1 when the gun is missing or not in this player's
        /// inventory.
        /// </summary>
        private List<NpcWinchesterGame> CaptureNpcWinchesterGames(PlayerController player)
        {
            var games = new List<NpcWinchesterGame>();
            var scenes = CurrentRecoveryScenes();
            foreach (var game in npcWinchesterGames)
            {
                if (game.controller == null || !scenes.Contains(game.controller.gameObject)) continue;
                var targets = NpcWinchesterTargets(game.controller);
                bool playing = game.phase == NpcWinchesterPhase.Playing ||
                    game.phase == NpcWinchesterPhase.Waiting;
                if (playing)
                {
                    game.targetMask = NpcWinchesterTargetMask(targets);
                    game.hits = NpcWinchesterBitCount(game.targetMask);
                }
                var modifier = game.gun == null ? null :
                    game.gun.GetComponent<PostShootProjectileModifier>();
                games.Add(new NpcWinchesterGame {
                    source = game.source, phase = game.phase,
                    gunIndex = game.gun == null ? -1 : player.inventory.AllGuns.IndexOf(game.gun),
                    ammo = game.gun == null || !player.inventory.AllGuns.Contains(game.gun) ? -1 :
                        game.gun.CurrentAmmo,
                    bounces = modifier == null ? game.bounces : modifier.NumberBouncesToSet,
                    shots = game.shots, hits = game.hits, score = game.score,
                    targetMask = game.targetMask,
                    mode = playing ? "modeGame" : NpcWinchesterString(game.machine, "currentMode"),
                    silent = NpcWinchesterBool(game.machine, "SilentEnd"),
                    shouldSpawnChest = NpcWinchesterBool(game.machine, "ShouldSpawnChest"),
                    rewardStep = game.phase == NpcWinchesterPhase.Reward ? game.rewardStep : -1,
                    rewardRemaining = game.phase == NpcWinchesterPhase.Reward ? game.rewardRemaining : 0f,
                    waitingRemaining = game.waitingRemaining,
                    shotsInFlight = CaptureNpcWinchesterShots(game),
                    victoryText = game.machine.FsmVariables.GetFsmString("VictoryTextKey").Value ?? "",
                    victoryText2 = game.machine.FsmVariables.GetFsmString("VictoryTextKey2").Value ?? "",
                    victoryAnim = game.machine.FsmVariables.GetFsmString("VictoryAnim").Value ?? "",
                    rewardChest = CaptureNpcWinchesterChest(game.rewardChest)
                });
            }
            return games;
        }

        /// <summary>
        /// Returns false when the machine or the named variable is missing.
        /// </summary>
        private static bool NpcWinchesterBool(PlayMakerFSM machine, string name)
        {
            var value = machine == null ? null : machine.FsmVariables.FindFsmBool(name);
            return value != null && value.Value;
        }

        /// <summary>
        /// A missing machine, a missing variable or an empty value all fall back to modeBegin,
        /// which the reader accepts.
        /// </summary>
        private static string NpcWinchesterString(PlayMakerFSM machine, string name)
        {
            var value = machine == null ? null : machine.FsmVariables.FindFsmString(name);
            return value != null && !string.IsNullOrEmpty(value.Value) ? value.Value : "modeBegin";
        }

        /// <summary>
        /// Bit i is set when target i is broken, and only the first four targets count. If targets
        /// 0 and 2 are broken, the mask is 1 + 4 = 5.
        /// </summary>
        private static int NpcWinchesterTargetMask(List<ArtfulDodgerTargetController> targets)
        {
            int mask = 0;
            for (int i = 0; i < targets.Count && i < 4; i++)
                if (targets[i].IsBroken) mask |= 1 << i;
            return mask;
        }

        /// <summary>
        /// The field order must match ReadNpcWinchesterGames exactly. The two bools are written as
        /// one byte each and read back as raw bytes, so the reader can reject any value other than
        /// 0 or 1.
        /// </summary>
        private static void WriteNpcWinchesterGames(BinaryWriter writer,
            List<NpcWinchesterGame> games, RecoveryPickupRefs refs = null)
        {
            // Section marker; the reader rejects the section if it differs.
            writer.Write(1464746802);
            writer.Write(games.Count);
            foreach (var game in games)
            {
                writer.Write(game.source);
                writer.Write((byte)game.phase);
                writer.Write(game.gunIndex);
                writer.Write(game.ammo);
                writer.Write(game.bounces);
                writer.Write(game.shots);
                writer.Write(game.hits);
                writer.Write(game.score);
                writer.Write(game.targetMask);
                writer.Write(game.rewardStep);
                writer.Write(game.rewardRemaining);
                writer.Write(game.mode);
                writer.Write(game.silent);
                writer.Write(game.shouldSpawnChest);
                writer.Write(game.victoryText);
                writer.Write(game.victoryText2);
                writer.Write(game.victoryAnim);
                WriteNpcWinchesterChest(writer, game.rewardChest, refs);
                writer.Write(game.waitingRemaining);
                WriteNpcWinchesterShots(writer, game.shotsInFlight);
            }
        }

        /// <summary>
        /// A journal that ends before this section gives an empty list, unless refs is stamped; in
        /// that case the section is required. Each record takes at least one byte, so a count
        /// larger than the remaining bytes is rejected before any allocation.
        /// </summary>
        private static List<NpcWinchesterGame> ReadNpcWinchesterGames(BinaryReader reader,
            RecoveryInventory inventory, RecoveryPickupRefs refs = null)
        {
            var games = new List<NpcWinchesterGame>();
            if ((refs == null || !refs.Stamped) && reader.BaseStream.Position == reader.BaseStream.Length)
                return games;
            RequireRecovery(reader.ReadInt32() == 1464746802,
                "Invalid Winchester journal section.");
            int count = reader.ReadInt32();
            RequireRecovery(count >= 0 && count <= reader.BaseStream.Length - reader.BaseStream.Position,
                "Invalid Winchester game count.");
            var seen = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                var game = new NpcWinchesterGame {
                    source = reader.ReadInt32(), phase = (NpcWinchesterPhase)reader.ReadByte(),
                    gunIndex = reader.ReadInt32(), ammo = reader.ReadInt32(),
                    bounces = reader.ReadInt32(), shots = reader.ReadInt32(),
                    hits = reader.ReadInt32(), score = reader.ReadInt32(),
                    targetMask = reader.ReadInt32(), rewardStep = reader.ReadInt32(),
                    rewardRemaining = reader.ReadSingle(), mode = reader.ReadString()
                };
                byte silent = reader.ReadByte();
                byte chest = reader.ReadByte();
                game.victoryText = reader.ReadString();
                game.victoryText2 = reader.ReadString();
                game.victoryAnim = reader.ReadString();
                game.rewardChest = ReadNpcWinchesterChest(reader, refs);
                game.waitingRemaining = reader.ReadSingle();
                game.shotsInFlight = ReadNpcWinchesterShots(reader);
                // Duplicate sources are rejected. Hits and score are capped at 4 and the mask at
                // 15, matching the four targets. waitingRemaining is capped at the 5 second
                // countdown, rewardRemaining at 1, and rewardStep to -1 through 3. Text fields are
                // length-limited.
                RequireRecovery(seen.Add(game.source) && (byte)game.phase >= 1 && (byte)game.phase <= 5 &&
                    game.gunIndex >= -1 && game.gunIndex < inventory.guns.Count &&
                    game.ammo >= -1 && game.ammo <= 251 && game.bounces >= 0 && game.bounces <= 10 &&
                    game.shots >= 0 && game.shots <= 251 && game.hits >= 0 && game.hits <= 4 &&
                    game.score >= 0 && game.score <= 4 && game.targetMask >= 0 && game.targetMask < 16 &&
                    game.rewardStep >= -1 && game.rewardStep <= 3 && IsFinite(game.rewardRemaining) &&
                    game.rewardRemaining >= 0f && game.rewardRemaining <= 1f &&
                    IsFinite(game.waitingRemaining) && game.waitingRemaining >= 0f &&
                    game.waitingRemaining <= 5f && (game.mode == "modeBegin" ||
                    game.mode == "modeGame" || game.mode == "modeComplete") &&
                    silent <= 1 && chest <= 1 && game.victoryText.Length <= 128 &&
                    game.victoryText2.Length <= 128 && game.victoryAnim.Length <= 32,
                    "Invalid Winchester game record.");
                // Hits must equal the set bits, so mask 5 requires hits 2.
                RequireRecovery(game.hits == NpcWinchesterBitCount(game.targetMask),
                    "Winchester hit count does not match the target mask.");
                game.silent = silent != 0;
                game.shouldSpawnChest = chest != 0;
                // A bound gun must point at an inventory entry with the same pickup id that
                // restore later checks on the live gun.
                if (game.gunIndex >= 0) RequireRecovery(inventory.guns[game.gunIndex].state.pickupId ==
                    251, "Invalid Winchester gun binding.");
                games.Add(game);
            }
            return games;
        }

        /// <summary>
        /// Only the low four bits are counted: 15 gives 4, and 16 gives 0.
        /// </summary>
        private static int NpcWinchesterBitCount(int value)
        {
            int count = 0;
            for (int i = 0; i < 4; i++) if ((value & (1 << i)) != 0) count++;
            return count;
        }

        /// <summary>
        /// Ready at once when there are no games or the journal is for another floor. Otherwise it
        /// waits until every saved room's machine and controller are found and the controller lists
        /// exactly four targets.
        /// </summary>
        private bool NpcWinchesterRecoveryReady(ClientRecoveryJournal journal)
        {
            if (journal.npcWinchesterGames.Count == 0 || journal.floor != myFloor) return true;
            foreach (var game in journal.npcWinchesterGames)
            {
                var machine = FindNpcWinchesterMachine(game.source);
                var controller = FindNpcWinchesterController(game.source);
                if (machine == null || controller == null ||
                    ((List<ArtfulDodgerTargetController>)NpcWinchesterRoomTargets.GetValue(controller)).Count != 4)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces each saved game. It first stops the coroutines of any existing record with the
        /// same source, then rebuilds the record and rebinds the gun by index in the player's
        /// AllGuns list. After restoring targets, cameras and room flags, it starts
        /// ResumeNpcWinchesterGame.
        /// </summary>
        private void RestoreNpcWinchesterGames(ClientJournalRestore restore)
        {
            if (restore.snapshot.floor != restore.floor) return;
            foreach (var snapshot in restore.snapshot.npcWinchesterGames)
            {
                var old = FindNpcWinchesterGame(snapshot.source);
                if (old != null)
                {
                    // Old coroutines must stop first, or they would keep writing into a record
                    // that is being replaced.
                    if (old.resumed != null) StopCoroutine(old.resumed);
                    if (old.controller != null && old.observedReward != null)
                        old.controller.StopCoroutine(old.observedReward);
                    if (old.waitingOwner != null && old.observedWaiting != null)
                        old.waitingOwner.StopCoroutine(old.observedWaiting);
                }
                var game = new NpcWinchesterGame {
                    source = snapshot.source, phase = snapshot.phase,
                    gunIndex = snapshot.gunIndex, ammo = snapshot.ammo,
                    bounces = snapshot.bounces, shots = snapshot.shots, hits = snapshot.hits,
                    score = snapshot.score, targetMask = snapshot.targetMask,
                    rewardStep = snapshot.rewardStep, rewardRemaining = snapshot.rewardRemaining,
                    waitingRemaining = snapshot.waitingRemaining,
                    shotsInFlight = snapshot.shotsInFlight, silent = snapshot.silent,
                    shouldSpawnChest = snapshot.shouldSpawnChest, mode = snapshot.mode,
                    victoryText = snapshot.victoryText, victoryText2 = snapshot.victoryText2,
                    victoryAnim = snapshot.victoryAnim,
                    machine = FindNpcWinchesterMachine(snapshot.source),
                    controller = FindNpcWinchesterController(snapshot.source)
                };
                RequireRecovery(game.machine != null && game.controller != null,
                    "Winchester room is unavailable.");
                var targets = NpcWinchesterTargets(game.controller);
                RequireRecovery(targets.Count == 4, "Winchester room targets are unavailable.");
                game.gun = game.gunIndex < 0 ? null : restore.player.inventory.AllGuns[game.gunIndex];
                if (game.gun != null)
                {
                    RequireRecovery(game.gun.PickupObjectId == 251 &&
                        game.gun.GetComponent<ArtfulDodgerGunController>() != null,
                        "Winchester gun is unavailable.");
                    game.gun.CurrentAmmo = game.ammo;
                    game.gun.DoubleWideLaserSight = true;
                    var modifier = game.gun.GetComponent<PostShootProjectileModifier>();
                    if (modifier == null) modifier = game.gun.gameObject.AddComponent<PostShootProjectileModifier>();
                    modifier.NumberBouncesToSet = game.bounces;
                    var controller = game.gun.GetComponent<ArtfulDodgerGunController>();
                    // The gun's start room is set to the minigame room, which is a private field
                    // and is written by reflection.
                    AccessTools.Field(typeof(ArtfulDodgerGunController), "m_startRoom").SetValue(
                        controller, game.controller.GetAbsoluteParentRoom());
                }
                RestoreNpcWinchesterTargets(targets, game.targetMask, game.phase);
                foreach (var camera in (List<ArtfulDodgerCameraManipulator>)NpcWinchesterRoomCameras.GetValue(game.controller))
                    camera.Active = game.phase != NpcWinchesterPhase.Paid;
                NpcWinchesterRoomActive.SetValue(game.controller, game.phase != NpcWinchesterPhase.Paid);
                // && binds tighter than ||, so the room counts as rewarded once the reward is past
                // step 0, or when the game is Finished.
                NpcWinchesterRoomReward.SetValue(game.controller, game.phase == NpcWinchesterPhase.Reward &&
                    game.rewardStep > 0 || game.phase == NpcWinchesterPhase.Finished);
                NpcWinchesterRoomFsm.SetValue(game.controller, game.machine.Fsm);
                game.controller.gamePlayingPlayer = restore.player;
                // RemoveAll followed by Add keeps exactly one record per source.
                npcWinchesterGames.RemoveAll(existing => existing.source == game.source);
                npcWinchesterGames.Add(game);
                RestoreNpcWinchesterShots(game, old, restore);
                var storedChest = old == null ? null : old.rewardChest;
                // A chest from the old record is reused only while it still belongs to the current
                // dungeon object; otherwise the snapshot's chest is restored.
                game.rewardChest = RestoreNpcWinchesterChest(storedChest != null &&
                    storedChest.dungeon == GameManager.Instance.Dungeon.gameObject ?
                    storedChest : snapshot.rewardChest,
                    game.controller.GetAbsoluteParentRoom(), restore);
                game.recovered = true;
                game.resumed = StartCoroutine(ResumeNpcWinchesterGame(game));
            }
        }

        /// <summary>
        /// A target is broken when the game is Finished or its mask bit is set. It is visible only
        /// when it is unbroken and the phase is not Paid. With mask 5 while Playing, targets 1 and
        /// 3 stay visible and movable. In Paid, all four are hidden and paused.
        /// </summary>
        private static void RestoreNpcWinchesterTargets(List<ArtfulDodgerTargetController> targets,
            int mask, NpcWinchesterPhase phase)
        {
            for (int i = 0; i < targets.Count && i < 4; i++)
            {
                var target = targets[i];
                bool broken = phase == NpcWinchesterPhase.Finished || (mask & (1 << i)) != 0;
                bool visible = phase != NpcWinchesterPhase.Paid && !broken;
                target.IsBroken = broken;
                target.specRigidbody.enabled = visible;
                if (visible && PhysicsEngine.Instance != null)
                    PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(
                        target.specRigidbody, new int?(CollisionMask.LayerToMask((CollisionLayer)1)));
                target.sprite.renderer.enabled = visible;
                target.ShadowRenderer.enabled = visible;
                target.Sparkles.SetActive(visible);
                if (!visible) SpriteOutlineManager.RemoveOutlineFromSprite(target.sprite);
                else SpriteOutlineManager.AddOutlineToSprite(target.sprite, Color.white);
                var mover = target.GetComponent<PathMover>();
                if (mover != null) mover.Paused = !visible;
            }
        }

        /// <summary>
        /// Does nothing while recovery is blocked, when the record was already installed, or when
        /// machine or room is missing. The saved variables are written before the machine starts.
        /// When not Paid, the NPC is placed at the last node of its path and hidden in
        /// modeComplete. Then the machine jumps to the state that matches the phase.
        /// </summary>
        private void InstallNpcWinchesterMachine(NpcWinchesterGame game)
        {
            if (ClientRecoveryBlocked || game.machineInstalled || game.machine == null || game.controller == null) return;
            if (!game.machine.Fsm.Initialized) game.machine.Fsm.Init(game.machine);
            // Stops re-enabling the machine from restarting it and discarding the restored state.
            game.machine.Fsm.RestartOnEnable = false;
            game.machine.Fsm.Variables.GetFsmString("currentMode").Value = game.mode;
            game.machine.Fsm.Variables.GetFsmBool("SilentEnd").Value = game.silent;
            game.machine.Fsm.Variables.GetFsmBool("ShouldSpawnChest").Value = game.shouldSpawnChest;
            game.machine.Fsm.Variables.GetFsmString("VictoryTextKey").Value = game.victoryText;
            game.machine.Fsm.Variables.GetFsmString("VictoryTextKey2").Value = game.victoryText2;
            game.machine.Fsm.Variables.GetFsmString("VictoryAnim").Value = game.victoryAnim;
            // Marked before Start, so NpcWinchesterFsmStarted, which skips installed records, does
            // not install the same record a second time.
            game.machineInstalled = true;
            if (!game.machine.Fsm.Started) game.machine.Fsm.Start();
            var talker = game.machine.GetComponent<TalkDoerLite>();
            if (game.phase != NpcWinchesterPhase.Paid)
            {
                EndConversation.ForceEndConversation(talker);
                var mover = talker.GetComponent<PathMover>();
                mover.Paused = true;
                talker.transform.position = mover.GetPositionOfNode(mover.Path.nodes.Count - 1).ToVector3ZUp();
                SetNpcVisibility.SetVisible(talker, game.mode != "modeComplete");
                talker.specRigidbody.Reinitialize();
                PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(
                    talker.specRigidbody, new int?(CollisionMask.LayerToMask((CollisionLayer)1)));
            }
            game.machine.Fsm.SuppressGlobalTransitions = game.phase != NpcWinchesterPhase.Paid &&
                game.mode != "modeComplete";
            // For modeComplete the machine jumps straight to Outro with its Teleport actions
            // disabled, then returns without the state selection below.
            if (game.mode == "modeComplete")
            {
                var outro = Array.Find(game.machine.Fsm.States, state => state.Name == "Outro");
                foreach (var action in outro.Actions)
                    if (action is Teleport) action.Enabled = false;
                game.machine.Fsm.SetState(outro.Name);
                game.machine.Fsm.SuppressGlobalTransitions = true;
                return;
            }
            game.machine.Fsm.SetState(game.phase == NpcWinchesterPhase.Paid ?
                "Idle" : "Game Ongoing");
            // A reward at step 2 with no chest due, or a finished game not in modeComplete, goes
            // on to the hit-success state with the primary player as the talker.
            if ((game.phase == NpcWinchesterPhase.Reward && game.rewardStep == 2 &&
                !game.shouldSpawnChest) || (game.phase == NpcWinchesterPhase.Finished &&
                game.mode != "modeComplete"))
            {
                talker.TalkingPlayer = GameManager.Instance.PrimaryPlayer;
                game.machine.Fsm.SetState("Successfully Hit Target");
            }
        }

        /// <summary>
        /// Waits out any blocked period and exits unless the game is still in Reward. It then
        /// counts down the saved delay and sets resumeReward, so the postfix on HandleReward moves
        /// the new iterator to the saved step and score.
        /// </summary>
        private IEnumerator ResumeNpcWinchesterReward(NpcWinchesterGame game)
        {
            while (ClientRecoveryBlocked) yield return null;
            if (game.phase != NpcWinchesterPhase.Reward) yield break;
            while (game.rewardRemaining > 0f)
            {
                yield return null;
                if (!ClientRecoveryBlocked)
                    game.rewardRemaining = Mathf.Max(0f, game.rewardRemaining - Time.deltaTime);
            }
            game.resumeReward = true;
            yield return game.controller.HandleReward();
        }

        /// <summary>
        /// For recovered Playing games whose room is not Completed, it starts the room's
        /// HandleReward once the mask is 15, meaning all four targets are broken.
        /// </summary>
        private void TickNpcWinchesterGames()
        {
            if (!sessionStarted || ClientRecoveryBlocked) return;
            foreach (var game in npcWinchesterGames)
                if (game.recovered && game.controller != null &&
                    game.phase == NpcWinchesterPhase.Playing && !game.controller.Completed &&
                    NpcWinchesterTargetMask(NpcWinchesterTargets(game.controller)) == 15)
                    game.controller.StartCoroutine(game.controller.HandleReward());
        }

        /// <summary>
        /// Undoes a restore: for each game in the snapshot it stops that record's coroutines and
        /// drops the record.
        /// </summary>
        private void CleanupNpcWinchesterRestore(ClientJournalRestore restore)
        {
            foreach (var snapshot in restore.snapshot.npcWinchesterGames)
            {
                var game = FindNpcWinchesterGame(snapshot.source);
                if (game == null) continue;
                if (game.resumed != null) StopCoroutine(game.resumed);
                if (game.controller != null && game.observedReward != null)
                    game.controller.StopCoroutine(game.observedReward);
                if (game.waitingOwner != null && game.observedWaiting != null)
                    game.waitingOwner.StopCoroutine(game.observedWaiting);
                npcWinchesterGames.Remove(game);
            }
        }

        /// <summary>
        /// Stops the coroutines of every tracked game before clearing the list, so no observer
        /// keeps running for a record that was dropped.
        /// </summary>
        private void ResetNpcWinchesterGames()
        {
            foreach (var game in npcWinchesterGames)
            {
                if (game.resumed != null) StopCoroutine(game.resumed);
                if (game.controller != null && game.observedReward != null)
                    game.controller.StopCoroutine(game.observedReward);
                if (game.waitingOwner != null && game.observedWaiting != null)
                    game.waitingOwner.StopCoroutine(game.observedWaiting);
            }
            npcWinchesterGames.Clear();
        }
    }
}
