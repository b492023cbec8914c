/*
 * Implements several host/client sync hooks on the plugin: a diagnostic counter string for
 * projectile birth-group batching, Punchout gun stars, rainbow loot, the NPC rainbow flag, and the
 * Resourceful Rat boss rooms. For Punchout, a client-side rewrite of Projectile.HandleDamage
 * records which PunchoutGunController owns each damaging projectile. A prefix on HandleWorldPacket
 * watches type-33 packets for a fatal-hit confirmation of a pending hit, then calls the native
 * HandleEnemyHit to award the star. For the rat rooms, the host turns native events into a flag
 * byte plus a sequence number and publishes it. Clients replace the native LateStart and pitfall
 * logic with versions driven by those flags and link the rat and mech rooms themselves. The shared
 * state is the static Instance together with the plugin's fields, so every hook first checks
 * Instance, sessionStarted and the client/host role.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FullSerializer;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a semicolon-separated key=value string from the birth-group send counters, the
        /// ledger counters and the prepared-projectile count. It returns null when no plugin
        /// instance exists. birthGroupOff is read without the instance, so it reports even when
        /// per-instance counters are absent. commitMaxMs is formatted to two decimals, so 3.14159
        /// becomes "3.14".
        /// </summary>
        internal static string ProjectileBirthGroupCounters()
        {
            var instance = Instance;
            if (instance == null)
            {
                return null;
            }

            return
                "off=" + (birthGroupOff ? 1 : 0) +
                ";batches=" + instance.birthGroupBatchesSent +
                ";members=" + instance.birthGroupMembersSent +
                ";packets=" + instance.birthGroupPacketsSent +
                ";sealsSent=" + instance.birthGroupSealsSent +
                ";bytes=" + instance.birthGroupBytesSent +
                ";maxBatch=" + instance.birthGroupMaxBatch +
                ";fallback=" + instance.birthGroupFallbackFlushes +
                ";lateCaptures=" + instance.birthGroupLateCaptures +
                ";flushFail=" + instance.birthGroupFlushFailures +
                ";abandoned=" + instance.birthGroupFlushAbandoned +
                ";sealsRecv=" + instance.birthGroupSealsReceived +
                ";sealsRej=" + instance.birthGroupSealsRejected +
                ";ledgerSeals=" + instance.birthGroupLedger.SealsAccepted +
                ";groups=" + instance.birthGroupLedger.GroupsOpened +
                ";committedGroups=" + instance.birthGroupLedger.CommittedGroups +
                ";committedMembers=" + instance.birthGroupLedger.CommittedMembers +
                ";overflowGroups=" + instance.birthGroupLedger.OverflowEvictedGroups +
                ";overflowMembers=" + instance.birthGroupLedger.OverflowEvictedMembers +
                ";missing=" + instance.birthGroupLedger.MissingMembers +
                ";unsealed=" + instance.birthGroupLedger.UnsealedGroups +
                ";prepareFail=" + instance.birthGroupPrepareFailures +
                ";tombstone=" + instance.birthGroupCommitTombstoned +
                ";splitMembers=" + instance.birthGroupLedger.SplitMembers +
                ";splitFrames=" + instance.birthGroupLedger.SplitFrames +
                ";prepared=" + instance.preparedProjectiles.Count +
                ";held=" + instance.birthGroupLedger.HeldInPendingCount +
                ";commitMaxMs=" + instance.birthGroupCommitEnableMaxMs.ToString("0.00");
        }

        /// <summary>
        /// Resolves the two methods the star logic depends on before patching anything. If either
        /// is missing, no patch is applied and punchoutHooked stays 0, which makes
        /// PunchoutHitAckPrefix ignore acks. If any step throws, punchoutHooked is also set to 0
        /// and the exception is logged.
        /// </summary>
        private void InstallPunchoutStarHooks(Harmony harmony)
        {
            try
            {
                // The packet handler is looked up by its exact (byte[], PeerHandle) signature, so
                // an overload with other parameters would not match.
                MethodInfo packet = AccessTools.Method(
                    typeof(EtgMultiplayerPlugin),
                    "HandleWorldPacket",
                    new Type[] { typeof(byte[]), typeof(PeerHandle) });
                // Cached in a field because ApplyPunchoutProjectileDamage compares delegate
                // methods against it and ConfirmPunchoutHit invokes it by reflection.
                punchoutHandleEnemyHit = AccessTools.Method(
                    typeof(PunchoutGunController),
                    "HandleEnemyHit",
                    new Type[] { typeof(Projectile), typeof(SpeculativeRigidbody), typeof(bool) });
                if (packet == null || punchoutHandleEnemyHit == null)
                {
                    punchoutHooked = 0;
                    LogBoth(
                        "Punchout star hooks PARTIAL: world-packet=" + (packet != null) +
                        " native-handler=" + (punchoutHandleEnemyHit != null) +
                        "; confirmed fatal hits are not rebuilt on this build.");
                    return;
                }
                // A prefix lets acks be inspected before the normal world-packet handling runs.
                harmony.Patch(
                    packet,
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PunchoutHitAckPrefix")));
                // Replaces the ApplyDamage call inside Projectile.HandleDamage so the projectile
                // is passed along with the damage arguments.
                harmony.Patch(
                    AccessTools.Method(typeof(Projectile), "HandleDamage"),
                    transpiler: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin),
                        "PunchoutDamageTranspiler"));
                // Drops controller references from pending hits once a controller clears its
                // stars.
                harmony.Patch(
                    AccessTools.Method(typeof(PunchoutGunController), "RemoveAllStars"),
                    postfix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin),
                        "PunchoutStarsClearedPostfix"));
                // Set only after all three patches succeed; PunchoutHitAckPrefix treats 0 as
                // "hooks not active".
                punchoutHooked = 1;
                LogBoth("Punchout star hooks installed (0x21 confirmed-hit ack -> native star).");
            }
            catch (Exception exception)
            {
                punchoutHooked = 0;
                LogBoth("Punchout star hooks failed: " + exception);
            }
        }

        /// <summary>
        /// Nulls punchoutController on every pending hit recorded against the controller that just
        /// ran RemoveAllStars. A later ack for those hits then counts as missed in
        /// ConfirmPunchoutHit and does not re-add a star to that controller.
        /// </summary>
        public static void PunchoutStarsClearedPostfix(PunchoutGunController __instance)
        {
            var plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            // Only a field of each record is assigned and the dictionary itself is not changed, so
            // enumerating Values here is allowed.
            foreach (var record in plugin.pendingEnemyHits.Values)
            {
                if (ReferenceEquals(record.punchoutController, __instance))
                {
                    record.punchoutController = null;
                }
            }
        }

        /// <summary>
        /// Each call to the eight-argument HealthHaver.ApplyDamage is swapped for a call to
        /// ApplyPunchoutProjectileDamage. The HealthHaver and the eight arguments are already on
        /// the stack at that point. The rewrite pushes the patched method's first argument and
        /// calls the static helper, whose parameter list is the HealthHaver, the same eight values
        /// and then that extra argument. The original call instruction is not emitted. All other
        /// instructions pass through unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> PunchoutDamageTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo damage = AccessTools.Method(
                typeof(HealthHaver),
                "ApplyDamage",
                new Type[]
                {
                    typeof(float), typeof(Vector2), typeof(string),
                    typeof(CoreDamageTypes), typeof(DamageCategory),
                    typeof(bool), typeof(PixelCollider), typeof(bool)
                });
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(damage))
                {
                    yield return instruction;
                    continue;
                }

                // Pushed after the existing arguments, so it becomes the helper's last parameter
                // (projectile).
                CodeInstruction source = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception-block markers move onto the first new instruction, so
                // branches that targeted the old call land at the start of the replacement
                // sequence.
                source.labels.AddRange(instruction.labels);
                source.blocks.AddRange(instruction.blocks);
                yield return source;
                yield return new CodeInstruction(
                    OpCodes.Call,
                    AccessTools.Method(
                        typeof(EtgMultiplayerPlugin),
                        "ApplyPunchoutProjectileDamage"));
            }
        }

        /// <summary>
        /// Outside a client session it simply forwards to ApplyDamage. On a client it looks for the
        /// PunchoutGunController whose native HandleEnemyHit is subscribed to
        /// projectile.OnHitEnemy. It exposes that controller in punchoutDamageController only while
        /// ApplyDamage runs.
        /// </summary>
        public static void ApplyPunchoutProjectileDamage(
            HealthHaver health,
            float damage,
            Vector2 direction,
            string sourceName,
            CoreDamageTypes damageTypes,
            DamageCategory category,
            bool ignoreFrames,
            PixelCollider collider,
            bool ignoreCaps,
            Projectile projectile)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted)
            {
                health.ApplyDamage(damage, direction, sourceName, damageTypes, category,
                    ignoreFrames, collider, ignoreCaps);
                return;
            }

            // The previous value is saved and restored rather than cleared. If ApplyDamage leads
            // into another projectile's damage, the inner call then hands the outer call its
            // controller back.
            PunchoutGunController oldController = plugin.punchoutDamageController;
            // Cleared first so a projectile with no Punchout handler never inherits a controller
            // from an earlier hit.
            plugin.punchoutDamageController = null;
            if (projectile.OnHitEnemy != null)
            {
                Action<Projectile, SpeculativeRigidbody, bool> hitHandler = projectile.OnHitEnemy;
                // For a multicast delegate, Target is the target of the last subscriber. When that
                // target is a controller, only that entry's method is compared. Otherwise the
                // whole invocation list is scanned and the first matching entry wins.
                if (hitHandler.Target is PunchoutGunController)
                {
                    if (hitHandler.Method == plugin.punchoutHandleEnemyHit)
                    {
                        plugin.punchoutDamageController =
                            (PunchoutGunController)hitHandler.Target;
                    }
                }
                else
                {
                    foreach (Delegate invocation in hitHandler.GetInvocationList())
                    {
                        if (invocation.Target is PunchoutGunController &&
                            invocation.Method == plugin.punchoutHandleEnemyHit)
                        {
                            plugin.punchoutDamageController =
                                (PunchoutGunController)invocation.Target;
                            break;
                        }
                    }
                }
            }

            // The finally block restores the saved controller even when ApplyDamage throws.
            try
            {
                health.ApplyDamage(damage, direction, sourceName, damageTypes, category,
                    ignoreFrames, collider, ignoreCaps);
            }
            finally
            {
                plugin.punchoutDamageController = oldController;
            }
        }

        /// <summary>
        /// Always returns true, so HandleWorldPacket still processes every packet. This prefix only
        /// observes confirmation acks.
        /// </summary>
        public static bool PunchoutHitAckPrefix(byte[] data, PeerHandle from)
        {
            var plugin = Instance;
            try
            {
                // Requires at least 22 bytes because ConfirmPunchoutHit reads up to a ushort at
                // offset 20. Byte 4 is the packet type, and only 33 (0x21) is considered.
                if (plugin == null || !plugin.sessionStarted || !plugin.IsClient ||
                    data == null || data.Length < 22 ||
                    data[4] != 33 || plugin.punchoutHooked == 0)
                {
                    return true;
                }
                // The hit sequence sits at offset 8. Acks for hits this client is not tracking are
                // ignored.
                uint sequence = BitConverter.ToUInt32(data, 8);
                if (!plugin.pendingEnemyHits.ContainsKey(sequence))
                {
                    return true;
                }
                plugin.ConfirmPunchoutHit(data);
            }
            catch (Exception)
            {
                // Any parsing or confirmation error is counted and swallowed so normal packet
                // handling is never skipped.
                if (plugin != null)
                {
                    plugin.punchoutAckErrors++;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the damage applied (offset 12), the remaining health (offset 16) and the enemy's
        /// logical index (offset 20). Only a fatal hit passes the first check: a finite applied
        /// amount above 0 and a finite remaining value at or below 0. For example, applied=12.5
        /// with remaining=0 passes, while remaining=3 or applied=NaN counts as not fatal.
        /// </summary>
        private void ConfirmPunchoutHit(byte[] data)
        {
            float applied = BitConverter.ToSingle(data, 12);
            float remaining = BitConverter.ToSingle(data, 16);
            ushort logicalIndex = BitConverter.ToUInt16(data, 20);
            if (!IsFinite(applied) || !IsFinite(remaining) ||
                applied <= 0.0f || remaining > 0.0f)
            {
                punchoutAckNotFatal++;
                return;
            }
            uint sequence = BitConverter.ToUInt32(data, 8);
            // Deduplication runs before the availability checks. A sequence that then fails on a
            // missing player, record or controller is still remembered, so a repeat of that ack
            // counts as dedup.
            if (PunchoutAckSeen(sequence))
            {
                punchoutAckDedup++;
                return;
            }
            GameManager manager = GameManager.Instance;
            PlayerController player = manager != null ? manager.PrimaryPlayer : null;
            // Needs a primary player with an inventory, the resolved native handler and the game
            // UI before a star can be shown.
            if (player == null || player.inventory == null ||
                punchoutHandleEnemyHit == null || !GameUIRoot.HasInstance)
            {
                punchoutAckUnavailable++;
                return;
            }
            PendingEnemyHit record;
            if (!pendingEnemyHits.TryGetValue(sequence, out record) || record == null)
            {
                punchoutAckMissed++;
                return;
            }
            PunchoutGunController controller = record.punchoutController;
            // Null after PunchoutStarsClearedPostfix cleared it, or when no Punchout controller
            // was found at damage time.
            if (controller == null)
            {
                punchoutAckMissed++;
                return;
            }
            // The target is best effort. A missing or broken enemy lookup leaves it null, and the
            // star is still granted with target logged as "none".
            SpeculativeRigidbody target = null;
            try
            {
                EnemyState state;
                if (enemyStates.TryGetValue(logicalIndex, out state) && state != null &&
                    state.actor != null)
                {
                    target = state.actor.specRigidbody;
                }
            }
            catch (Exception) { }
            try
            {
                // Calls the native handler directly on the recorded controller with a null
                // projectile, the resolved rigidbody (possibly null) and true as the bool
                // argument.
                punchoutHandleEnemyHit.Invoke(controller, new object[] { null, target, true });
                punchoutAckDelivered++;
                PunchoutLog("PUNCHOUT-STAR seq=" + sequence + " applied=" + applied +
                    " remaining=" + remaining + " gun=" + PunchoutGunId +
                    " target=" + (target != null ? logicalIndex.ToString() : "none"));
            }
            catch (Exception exception)
            {
                punchoutAckErrors++;
                PunchoutLog("PUNCHOUT-STAR-INVOKE-FAIL seq=" + sequence + " " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Remembers the last 64 (sequence, session epoch) pairs in a fixed ring and scans all of
        /// them linearly. On a miss, the pair overwrites the slot at the cursor and the cursor
        /// advances modulo 64. Pairing with sessionEpoch keeps a sequence number reused in a new
        /// session from matching an old entry. After 64 newer distinct acks, an old sequence is
        /// forgotten and would be accepted again.
        /// </summary>
        private bool PunchoutAckSeen(uint sequence)
        {
            uint epoch = sessionEpoch;
            for (int i = 0; i < 64; i++)
            {
                if (punchoutAckRingSeq[i] == sequence && punchoutAckRingEpoch[i] == epoch)
                {
                    return true;
                }
            }
            punchoutAckRingSeq[punchoutAckRingCursor] = sequence;
            punchoutAckRingEpoch[punchoutAckRingCursor] = epoch;
            punchoutAckRingCursor = (punchoutAckRingCursor + 1) % 64;
            return false;
        }

        /// <summary>
        /// Rate-limits Punchout logging to at most 40 lines in total, spaced at least one unscaled
        /// second apart. The very first line is exempt from the spacing. The 40th line carries a
        /// note that the cap was reached, and any exception while logging is swallowed.
        /// </summary>
        private void PunchoutLog(string message)
        {
            try
            {
                float now = Time.unscaledTime;
                if (punchoutLogCount >= 40)
                {
                    return;
                }
                // Example: with one line already logged at t=10.2, a message at t=10.9 is dropped
                // and one at t=11.3 is written.
                if (punchoutLogCount > 0 && now - punchoutLogAt < 1.0f)
                {
                    return;
                }
                punchoutLogAt = now;
                punchoutLogCount++;
                LogBoth(message + (punchoutLogCount == 40 ? " (punchout log cap reached)" : string.Empty));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs only on the hosting non-client side of a session. There it wraps the native
        /// radial-slow coroutine for the target in ComposeRadialSlow instead of replacing it, so
        /// the original enumerator is passed in.
        /// </summary>
        public static void NativeRadialSlowPostfix(
            AIActor target,
            ref System.Collections.IEnumerator __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.hosting || plugin.IsClient)
            {
                return;
            }
            __result = plugin.ComposeRadialSlow(target, __result);
        }

        /// <summary>
        /// Keeps the native loot coroutine outside a session, on clients, and for NPC personal
        /// rewards. In every other case the coroutine comes from RegisterRainbowLoot and the native
        /// one is skipped by returning false.
        /// </summary>
        public static bool RainbowLootProcessingPrefix(
            Chest __instance,
            List<DebrisObject> items,
            ref IEnumerator __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient)
            {
                return true;
            }
            if (IsNpcPersonalReward(__instance))
            {
                return true;
            }
            __result = plugin.RegisterRainbowLoot(__instance, items);
            return false;
        }

        /// <summary>
        /// Commits one owner's pick from a rainbow loot group. The chosen pickup's group link is
        /// cleared first, so calling again with the same choice returns immediately. The owner is
        /// added to selectedOwners, and every other pickup in that group owned by the same owner is
        /// committed through CommitHostPickup.
        /// </summary>
        private void CommitRainbowChoice(NetPickup choice)
        {
            RainbowLootGroup group = choice.rainbowGroup;
            if (group == null)
            {
                return;
            }
            choice.rainbowGroup = null;
            group.selectedOwners.Add(choice.owner);
            // Matches are gathered into a separate list so the commits run only after the
            // enumeration of netPickupsById has finished. The chosen pickup no longer matches
            // because its group was cleared above.
            List<NetPickup> owned = new List<NetPickup>();
            foreach (NetPickup pickup in netPickupsById.Values)
            {
                if (ReferenceEquals(pickup.rainbowGroup, group) && pickup.owner == choice.owner)
                {
                    owned.Add(pickup);
                }
            }
            foreach (NetPickup pickup in owned)
            {
                CommitHostPickup(pickup, 255);
            }
            // The post-rainbow bowler note spawns only for the local participant's own choice,
            // offset (1, 1.5) from the chest, and only while the chest still exists.
            if (choice.owner == participantId && group.chest != null)
            {
                LootEngine.SpawnBowlerNote(
                    GameManager.Instance.RewardManager.BowlerNotePostRainbow,
                    group.chest.transform.position.XY() + new Vector2(1f, 1.5f),
                    group.chest.transform.position.GetAbsoluteRoom(),
                    true);
            }
        }

        /// <summary>
        /// After every ldfld of GameStatsManager.rainbowRunToggled, a call to ReadNpcRainbowMode is
        /// inserted. That call takes the loaded bool and returns the value the patched method
        /// actually uses. The original load stays in place with its labels untouched.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcRainbowModeTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo toggle = AccessTools.Field(
                typeof(GameStatsManager),
                "rainbowRunToggled");
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldfld ||
                    !Equals(instruction.operand, toggle))
                {
                    continue;
                }
                yield return new CodeInstruction(
                    OpCodes.Call,
                    AccessTools.Method(
                        typeof(EtgMultiplayerPlugin),
                        "ReadNpcRainbowMode"));
            }
        }

        /// <summary>
        /// Returns the local toggle unchanged except on a client in a session with a known floor
        /// descriptor. There, the descriptor's rainbow value replaces it.
        /// </summary>
        public static bool ReadNpcRainbowMode(bool local)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted ||
                plugin.currentFloorDescriptor == null)
            {
                return local;
            }
            return plugin.currentFloorDescriptor.rainbow;
        }

        /// <summary>
        /// Patches the rat boss room, the mech room, the mech intro camera and trap Awake. Host
        /// postfixes publish state, and client prefixes replace native behaviour. The trap patch is
        /// applied only when a parameterless BasicTrapController.Awake exists.
        /// </summary>
        private void InstallRatBossRoomHooks(Harmony harmony)
        {
            Type plugin = typeof(EtgMultiplayerPlugin);
            harmony.Patch(
                AccessTools.Method(typeof(ResourcefulRatBossRoomController), "LateStart"),
                prefix: new HarmonyMethod(plugin, "ClientRatBossRoomLateStartPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(ResourcefulRatBossRoomController), "OpenGrate"),
                postfix: new HarmonyMethod(plugin, "HostRatBossRoomOpenGratePostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(ResourcefulRatBossRoomController), "EnablePitfalls"),
                postfix: new HarmonyMethod(plugin, "HostRatBossRoomEnablePitfallsPostfix"));
            harmony.Patch(
                RatBossRoomResetMethod,
                postfix: new HarmonyMethod(plugin, "HostRatBossRoomResetPostfix"));
            harmony.Patch(
                RatBossRoomPitfallMethod,
                prefix: new HarmonyMethod(plugin, "ClientRatBossRoomPitfallPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(MetalGearRatRoomController), "EnablePitfalls"),
                prefix: new HarmonyMethod(plugin, "ClientMechRoomEnablePitfallsPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(MetalGearRatRoomController), "TransformToDestroyedRoom"),
                postfix: new HarmonyMethod(plugin, "HostMechRoomDestroyedPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(MetalGearRatIntroDoer), "ModifyCamera"),
                postfix: new HarmonyMethod(plugin, "HostMechModifyCameraPostfix"));
            MethodInfo trapAwake = AccessTools.Method(
                typeof(BasicTrapController), "Awake", Type.EmptyTypes);
            if (trapAwake != null)
            {
                harmony.Patch(
                    trapAwake,
                    postfix: new HarmonyMethod(plugin, "HostRatMouseTrapAwakePostfix"));
            }
        }

        /// <summary>
        /// __0 is the native enable argument. Enabling always runs natively. Disabling runs when a
        /// parallel Punchout pitfall is held, and otherwise only while host flag bit 4 is clear.
        /// For example, flags=4 with __0=false and nothing held returns false: the native call is
        /// skipped and the pitfalls stay on.
        /// </summary>
        public static bool ClientMechRoomEnablePitfallsPrefix(bool __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient)
            {
                return true;
            }
            bool mechPitfallsEnabled = __0 ||
                (plugin.clientRatBossRoomFlags & 4) == 0;
            if (!__0 && plugin.IsParallelPunchoutPitfallHeld())
            {
                return true;
            }
            return mechPitfallsEnabled;
        }

        /// <summary>
        /// On clients the native LateStart coroutine is replaced by ClientRatBossRoomLateStart.
        /// </summary>
        public static bool ClientRatBossRoomLateStartPrefix(
            ResourcefulRatBossRoomController __instance,
            ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient)
            {
                return true;
            }
            __result = plugin.ClientRatBossRoomLateStart(__instance);
            return false;
        }

        /// <summary>
        /// Waits one frame and then until dungeon generation ends before touching rooms. It stores
        /// the controller, finds the related rooms and wires the pitfall links. It then applies
        /// host flag bit 2 as the pitfall state. Bit 1 plays the grate animation, but only if it
        /// has not already been applied.
        /// </summary>
        private IEnumerator ClientRatBossRoomLateStart(ResourcefulRatBossRoomController controller)
        {
            yield return null;
            while (Dungeonator.Dungeon.IsGenerating)
            {
                yield return null;
            }
            if (controller == null || !GameManager.HasInstance ||
                GameManager.Instance.Dungeon == null ||
                GameManager.Instance.Dungeon.data == null)
            {
                yield break;
            }
            clientRatRoomController = controller;
            ResolveClientRatBossRooms();
            EnsureClientRatBossRoomLinks(controller);
            bool pitfalls = (clientRatBossRoomFlags & 2) != 0;
            controller.EnablePitfalls(pitfalls);
            clientRatPitfallsApplied = pitfalls;
            if ((clientRatBossRoomFlags & 1) != 0 &&
                !clientRatGrateOpenedApplied)
            {
                PlayClientRatGrate(controller);
                clientRatGrateOpenedApplied = true;
            }
        }

        /// <summary>
        /// Finds the rat, mech and reward room controllers and their rooms by searching each room's
        /// hierarchy, including inactive children. Each controller type keeps the first match. The
        /// search stops once all three are found and otherwise runs at most every 0.5 unscaled
        /// seconds.
        /// </summary>
        private void ResolveClientRatBossRooms()
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null ||
                manager.Dungeon.data.rooms == null)
            {
                return;
            }
            if (clientRatRoomController != null && clientMechRoomController != null &&
                clientRewardRoomController != null)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Throttle: clientRatRoomLookupAt is pushed 0.5 s ahead before each scan, so repeated
            // calls within that window return early.
            if (now < clientRatRoomLookupAt)
            {
                return;
            }
            clientRatRoomLookupAt = now + 0.5f;
            // A room is reset only when its controller is gone, including Unity objects that were
            // destroyed, so a stale room is never paired with a new controller.
            if (clientRatRoomController == null)
            {
                clientRatRoom = null;
            }
            if (clientMechRoomController == null)
            {
                clientMechRoom = null;
            }
            if (clientRewardRoomController == null)
            {
                clientRewardRoom = null;
            }
            List<Dungeonator.RoomHandler> instances = manager.Dungeon.data.rooms;
            for (int i = 0; i < instances.Count; i++)
            {
                Dungeonator.RoomHandler candidate = instances[i];
                if (candidate == null || candidate.hierarchyParent == null)
                {
                    continue;
                }
                if (clientRatRoomController == null)
                {
                    ResourcefulRatBossRoomController ratController =
                        candidate.hierarchyParent.GetComponentInChildren<
                            ResourcefulRatBossRoomController>(true);
                    if (ratController != null)
                    {
                        clientRatRoomController = ratController;
                        clientRatRoom = candidate;
                    }
                }
                if (clientMechRoomController == null)
                {
                    MetalGearRatRoomController mechController =
                        candidate.hierarchyParent.GetComponentInChildren<
                            MetalGearRatRoomController>(true);
                    if (mechController != null)
                    {
                        clientMechRoomController = mechController;
                        clientMechRoom = candidate;
                    }
                }
                if (clientRewardRoomController == null)
                {
                    ResourcefulRatRewardRoomController rewardController =
                        candidate.hierarchyParent.GetComponentInChildren<
                            ResourcefulRatRewardRoomController>(true);
                    if (rewardController != null)
                    {
                        clientRewardRoomController = rewardController;
                        clientRewardRoom = candidate;
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether the multicast action already contains exactly this target paired with
        /// this method. EnsureClientRatBossRoomLinks uses it to avoid subscribing the same handler
        /// twice.
        /// </summary>
        private static bool HasDelegateTarget(Action action, object target, MethodInfo method)
        {
            if (action == null)
            {
                return false;
            }
            Delegate[] invocations = action.GetInvocationList();
            for (int i = 0; i < invocations.Length; i++)
            {
                if (ReferenceEquals(invocations[i].Target, target) &&
                    invocations[i].Method == method)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the rat room from the controller's room field by reflection, or falls back to the
        /// room at the controller's position. The result is written back into the field and into
        /// clientRatRoom. It returns false when neither source yields a room, and true otherwise,
        /// even if the mech room is still unknown.
        /// </summary>
        private bool EnsureClientRatBossRoomLinks(ResourcefulRatBossRoomController controller)
        {
            if (controller == null)
            {
                return false;
            }
            Dungeonator.RoomHandler ratRoom = RatBossRoomField != null
                ? RatBossRoomField.GetValue(controller) as Dungeonator.RoomHandler
                : null;
            if (ratRoom == null)
            {
                ratRoom = controller.transform.position.GetAbsoluteRoom();
            }
            if (ratRoom == null)
            {
                return false;
            }
            if (RatBossRoomField != null)
            {
                RatBossRoomField.SetValue(controller, ratRoom);
            }
            clientRatRoom = ratRoom;
            // Linking needs the mech room. Until ResolveClientRatBossRooms finds it, only the rat
            // room is recorded.
            if (clientMechRoom != null)
            {
                ratRoom.TargetPitfallRoom = clientMechRoom;
                ratRoom.ForcePitfallForFliers = true;
                // The pitfall and reset handlers are bound to this controller instance and
                // appended only if that exact pair is not already subscribed, so repeated calls do
                // not fire them twice.
                if (RatBossRoomPitfallMethod != null &&
                    !HasDelegateTarget(
                        ratRoom.OnTargetPitfallRoom, controller, RatBossRoomPitfallMethod))
                {
                    Action pitfall = (Action)Delegate.CreateDelegate(
                        typeof(Action), controller, RatBossRoomPitfallMethod);
                    ratRoom.OnTargetPitfallRoom =
                        (Action)Delegate.Combine(ratRoom.OnTargetPitfallRoom, pitfall);
                }
                if (RatBossRoomResetMethod != null &&
                    !HasDelegateTarget(
                        ratRoom.OnDarkSoulsReset, controller, RatBossRoomResetMethod))
                {
                    Action reset = (Action)Delegate.CreateDelegate(
                        typeof(Action), controller, RatBossRoomResetMethod);
                    ratRoom.OnDarkSoulsReset =
                        (Action)Delegate.Combine(ratRoom.OnDarkSoulsReset, reset);
                }
                clientMechRoom.AddDarkSoulsRoomResetDependency(ratRoom);
            }
            return true;
        }

        /// <summary>
        /// Client pitfalls into the mech room run the client-side sequence in place of the native
        /// handler.
        /// </summary>
        public static bool ClientRatBossRoomPitfallPrefix(ResourcefulRatBossRoomController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient)
            {
                return true;
            }
            plugin.ClientPitfallIntoMetalGearRatRoom(__instance);
            return false;
        }

        /// <summary>
        /// Clears fire and poison on every player before the transition. When the room links
        /// succeed, it calls the special-seal method by reflection with false. The
        /// DoClientMetalGearPitfallCR coroutine starts in every case once a GameManager exists.
        /// </summary>
        private void ClientPitfallIntoMetalGearRatRoom(ResourcefulRatBossRoomController controller)
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null)
            {
                return;
            }
            PlayerController[] players = manager.AllPlayers;
            for (int i = 0; players != null && i < players.Length; i++)
            {
                PlayerController player = players[i];
                if (player == null)
                {
                    continue;
                }
                player.IsOnFire = false;
                player.CurrentFireMeterValue = 0.0f;
                player.CurrentPoisonMeterValue = 0.0f;
            }
            if (controller != null && EnsureClientRatBossRoomLinks(controller) &&
                RatBossRoomSpecialSealMethod != null)
            {
                RatBossRoomSpecialSealMethod.Invoke(controller, new object[] { false });
            }
            StartCoroutine(DoClientMetalGearPitfallCR());
        }

        /// <summary>
        /// Host-only, and skipped while a level is loading or the application is quitting. The flag
        /// is set or cleared in ratBossRoomFlags. State is published only when the byte changes, or
        /// for the first publish when the result is nonzero. Example: flags 0, then set 1, gives
        /// next=1, sequence 0 to 1, and a publish. Setting 1 again returns early.
        /// </summary>
        private void SetHostRatBossRoomFlag(byte flag, bool set, UnityEngine.Component context)
        {
            if (!sessionStarted || IsClient || !hosting || applicationQuitting)
            {
                return;
            }
            if (GameManager.HasInstance && GameManager.Instance.IsLoadingLevel)
            {
                return;
            }
            byte next = set
                ? (byte)(ratBossRoomFlags | flag)
                : (byte)(ratBossRoomFlags & ~flag);
            // The room key is resolved once, while it is still 0, from the controller's room field
            // or its position. It uses the room area's base position.
            if (ratBossRoomKey == 0 && context != null)
            {
                Dungeonator.RoomHandler room = context is ResourcefulRatBossRoomController &&
                    RatBossRoomField != null
                    ? RatBossRoomField.GetValue(context) as Dungeonator.RoomHandler
                    : null;
                if (room == null)
                {
                    room = context.transform.position.GetAbsoluteRoom();
                }
                if (room != null && room.area != null)
                {
                    ratBossRoomKey = NetworkRoomKey(room.area.basePosition);
                }
            }
            if (next == ratBossRoomFlags && ratBossRoomSequence != 0)
            {
                return;
            }
            // Clearing a bit before anything was ever published sends nothing.
            if (next == 0 && ratBossRoomSequence == 0)
            {
                return;
            }
            ratBossRoomFlags = next;
            // If the increment wraps to 0 it is bumped again, so 0 keeps meaning "never
            // published".
            if (++ratBossRoomSequence == 0)
            {
                ++ratBossRoomSequence;
            }
            PublishRatBossRoomState();
        }

        /// <summary>
        /// Opening the grate sets flag bit 1, which clients replay through PlayClientRatGrate.
        /// </summary>
        public static void HostRatBossRoomOpenGratePostfix(
            ResourcefulRatBossRoomController __instance)
        {
            var plugin = Instance;
            if (plugin != null)
            {
                plugin.SetHostRatBossRoomFlag(1, true, __instance);
            }
        }

        /// <summary>
        /// Bit 2 mirrors the enable argument, which clients pass to EnablePitfalls on late start.
        /// </summary>
        public static void HostRatBossRoomEnablePitfallsPostfix(
            ResourcefulRatBossRoomController __instance, bool __0)
        {
            var plugin = Instance;
            if (plugin != null)
            {
                plugin.SetHostRatBossRoomFlag(2, __0, __instance);
            }
        }

        /// <summary>
        /// A room reset clears bits 1 and 2 and keeps the others. For example, flags 7 becomes 4
        /// and is published, while flags 4 is unchanged and nothing is sent. Unlike
        /// SetHostRatBossRoomFlag, it does not check for level loading and does not resolve the
        /// room key.
        /// </summary>
        public static void HostRatBossRoomResetPostfix(
            ResourcefulRatBossRoomController __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient || !plugin.hosting)
            {
                return;
            }
            byte next = (byte)(plugin.ratBossRoomFlags & ~3);
            if (next == plugin.ratBossRoomFlags)
            {
                return;
            }
            plugin.ratBossRoomFlags = next;
            if (++plugin.ratBossRoomSequence == 0)
            {
                ++plugin.ratBossRoomSequence;
            }
            plugin.PublishRatBossRoomState();
        }
    }
}
