/*
 * Lets a client reuse the host's dungeon layout, and mirrors one boss's four beam attacks on the
 * client as harmless local beam objects. Two Harmony hooks on layout generation replay the layout
 * on a client and record it on the host, but only when the generator's seed matches the current
 * floor descriptor. Blank-item helpers turn a player's blank-modifying passives into an
 * order-sensitive id list plus hash, and the receiver rebuilds a combined effect spec from those
 * ids. For the beams, TickEnemyBeamHolds runs each client frame: it drops holds whose enemy is
 * gone, advances live ones, and every half second enrolls enemies whose shooters fit the four-beam
 * layout. NoteRemoteProjectile screens incoming projectile states and feeds matching tips into the
 * hold, arming it on the first good tip. Arming opens a time window and creates four beam views,
 * which DriveEnemyBeamHold aims at the tips each frame until the host stops reporting the attack
 * or the window closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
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

        private const float EnemyBeamHoldTipLeadSeconds = 0.41666666f; // 25 frames at 60 Hz
        /// <summary>
        /// The tip lead in .NET ticks (10,000,000 per second), rounded from 0.41666666 s. It keeps
        /// window arithmetic in whole ticks.
        /// </summary>
        private const long EnemyBeamHoldTipLeadTicks = 4166667L;
        private const long EnemyBeamHoldHardCapTicks = 10000000L; // 1 real second
        /// <summary>
        /// Squared step length at or below which a mine cart counts as standing still.
        /// </summary>
        private const float CartStillStepSqr = 0.0001f;
        private static readonly bool EnemyBeamHoldDisabled;
        /// <summary>
        /// Adds up frame time between enrollment scans. It is reset to zero rather than reduced, so
        /// any time past 0.5 s is dropped.
        /// </summary>
        private float enemyBeamHoldEnrollTimer;
        /// <summary>
        /// Counts beam views that could not be created, either because instantiation failed or
        /// because the copy lacked a BasicBeamController.
        /// </summary>
        private int enemyBeamHoldInstantiateFail;

        /// <summary>
        /// Holds keyed by the same enemy id used in enemyStates. At most one hold exists per enemy.
        /// </summary>
        private readonly Dictionary<int, EnemyBeamHold> enemyBeamHolds =
            new Dictionary<int, EnemyBeamHold>();
        /// <summary>
        /// Reused list of ids to end. Entries are removed after the loop that finds them, because a
        /// Dictionary cannot be changed while foreach walks it.
        /// </summary>
        private readonly List<int> enemyBeamHoldExpired = new List<int>();

        /// <summary>
        /// Patches the deferred layout generator with a prefix and a postfix. A missing target
        /// method throws, so installation fails instead of running without layout sync.
        /// </summary>
        private void InstallDungeonLayoutHooks(Harmony harmony)
        {
            MethodInfo generate = AccessTools.Method(
                typeof(LoopDungeonGenerator),
                "GenerateDungeonLayoutDeferred");
            if (generate == null)
            {
                throw new MissingMethodException(
                    "LoopDungeonGenerator.GenerateDungeonLayoutDeferred");
            }

            harmony.Patch(
                generate,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "UseHostDungeonLayout"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CaptureDungeonLayout"));
        }

        /// <summary>
        /// True only during a session that has a floor descriptor, and only for a non-foyer prefab
        /// whose generator seed equals the descriptor seed. Generation for any other seed runs
        /// untouched on both sides.
        /// </summary>
        private bool OwnsDungeonLayout(LoopDungeonGenerator generator)
        {
            if (!sessionStarted || currentFloorDescriptor == null)
            {
                return false;
            }

            Dungeon prefab = GameManager.Instance.BestGenerationDungeonPrefab;
            if (prefab == null ||
                prefab.LevelOverrideType == GameManager.LevelOverrideState.FOYER)
            {
                return false;
            }

            // Reads the generator's private last-assigned seed through reflection. The field is
            // looked up again on every call.
            object assigned = AccessTools.Field(
                    typeof(LoopDungeonGenerator),
                    "m_lastAssignedSeed")
                .GetValue(generator);
            int seed = (int)assigned;
            return seed == currentFloorDescriptor.seed;
        }

        /// <summary>
        /// Harmony prefix: returning false skips the game's generator and hands back the replaying
        /// enumerable. Returning true lets the original run, which is what the host and unrelated
        /// generations get.
        /// </summary>
        public static bool UseHostDungeonLayout(LoopDungeonGenerator __instance,
                                                ref IEnumerable __result)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.IsClient || !p.OwnsDungeonLayout(__instance))
            {
                return true;
            }

            __result = p.ReplayDungeonLayout(__instance);
            return false;
        }

        /// <summary>
        /// Harmony postfix on the host: wraps the original deferred enumerable, so recording
        /// happens as the caller steps through generation.
        /// </summary>
        public static void CaptureDungeonLayout(LoopDungeonGenerator __instance,
                                                ref IEnumerable __result)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || p.IsClient || !p.OwnsDungeonLayout(__instance))
            {
                return;
            }

            __result = p.RecordDungeonLayout(__instance, __result);
        }

        /// <summary>
        /// Rebuilds a blank effect from received item ids. Ids that are zero or negative, unknown,
        /// not blank-modifying, or that throw on lookup add to rejected. Only the first 255 entries
        /// are read, and later ones are neither used nor counted. Returns null when no id yields an
        /// item.
        /// </summary>
        internal static BlankEffectSpec ResolveBlankCapability(uint revision,
            int[] ids, int sourceSlot, out int rejected)
        {
            rejected = 0;
            if (ids == null || ids.Length == 0)
            {
                return null;
            }
            BlankEffectSpec spec = new BlankEffectSpec();
            spec.sourceSlot = sourceSlot;
            spec.capabilityRevision = revision;
            List<string> names = new List<string>();
            float radius = 0f;
            // Effects combine per item: bullet reflection is ORed, damage is summed only over
            // items flagged to deal damage, radius and stun time keep their maxima, and force
            // multipliers multiply.
            for (int i = 0; i < ids.Length && i < 255; i++)
            {
                if (ids[i] <= 0)
                {
                    rejected++;
                    continue;
                }
                BlankModificationItem item = null;
                try
                {
                    item = PickupObjectDatabase.GetById(ids[i])
                        as BlankModificationItem;
                }
                catch (Exception)
                {
                    item = null;
                }
                if (item == null)
                {
                    rejected++;
                    continue;
                }
                spec.itemCount++;
                spec.items.Add(item);
                spec.reflectsEnemyBullets |= item.BlankReflectsEnemyBullets;
                if (item.MakeBlankDealDamage)
                {
                    spec.damage += item.BlankDamage;
                    radius = Mathf.Max(radius, item.BlankDamageRadius);
                }
                spec.forceMultiplier *= item.BlankForceMultiplier;
                if (item.BlankStunTime > spec.stunTime)
                {
                    spec.stunTime = item.BlankStunTime;
                }
                // Each name is "id:objectname". They are comma-joined below into itemNames.
                names.Add(item.PickupObjectId.ToString(
                    CultureInfo.InvariantCulture) + ":" + ((UnityEngine.Object)item).name);
            }
            if (spec.itemCount == 0)
            {
                return null;
            }
            spec.damageRadius = radius;
            spec.itemNames = string.Join(",", names.ToArray());
            return spec;
        }

        /// <summary>
        /// Gathers the ids of up to 255 blank-modifying passives in inventory order, which is the
        /// same limit the resolver reads.
        /// </summary>
        internal static int[] CollectBlankCapabilityIds(PlayerController player, out uint revision)
        {
            revision = 0;
            if (player == null)
            {
                return null;
            }
            List<int> ids = new List<int>();
            if (player.passiveItems != null)
            {
                foreach (PassiveItem item in player.passiveItems)
                {
                    BlankModificationItem bmi = item
                        as BlankModificationItem;
                    if (bmi == null)
                    {
                        continue;
                    }
                    if (ids.Count >= 255)
                    {
                        break;
                    }
                    ids.Add(bmi.PickupObjectId);
                }
            }
            // FNV-style offset basis and prime, applied to each whole id rather than to each byte.
            // The revision depends on order: ids [3,5] and [5,3] hash differently. An empty list
            // leaves the offset basis as the revision.
            uint hash = 2166136261;
            for (int i = 0; i < ids.Count; i++)
            {
                hash = unchecked((hash ^ (uint)ids[i]) * 16777619u);
            }
            revision = hash;
            return ids.ToArray();
        }

        /// <summary>
        /// Returns how far firingTime runs past its last whole 25/60 s cycle. For 1.0 s:
        /// 1.0/0.41667 = 2.4, floor 2, pad 1.0 − 0.8333 = 0.1667 s. NaN, infinity and negative
        /// times give 0.
        /// </summary>
        internal static float EnemyBeamHoldTailPadSeconds(float firingTime)
        {
            if (Single.IsNaN(firingTime) || Single.IsInfinity(firingTime))
            {
                return 0f;
            }

            const double cycle = 25.0 / 60.0;
            // The 0.0001 nudge stops a time that is an exact multiple, such as 0.8333333, from
            // flooring to one cycle fewer and padding by almost a full cycle.
            int cycles = (int)Math.Floor(firingTime / cycle + 0.0001);
            if (cycles < 0)
            {
                cycles = 0;
            }

            double pad = firingTime - cycles * cycle;
            return (float)Math.Max(0.0, pad);
        }

        /// <summary>
        /// Reports whether any of the specific beam shooters of the matched enemy is firing. The
        /// shooter array is cached on the state the first time the behavior is found. If the
        /// behavior is not found, nothing is cached and the lookup repeats on the next call.
        /// </summary>
        private static bool SampleEnemyBeamHoldActive(EnemyState state)
        {
            // Only enemies whose guid equals this fixed string can ever report an active beam
            // hold.
            if (!string.Equals(
                    state.guid,
                    "4d164ba3f62648809a4a82c90fc22cae",
                    StringComparison.Ordinal))
            {
                return false;
            }
            if (state.hostBeamHoldShooters == null)
            {
                MetalGearRatBeamsBehavior mgr = FindEnemyBeamHoldBehavior(state.actor);
                if (mgr == null)
                {
                    return false;
                }
                state.hostBeamHoldShooters = mgr.specificBeamShooters.ToArray();
            }
            AIBeamShooter[] cached = state.hostBeamHoldShooters;
            for (int i = 0; i < cached.Length; i++)
            {
                AIBeamShooter shooter = cached[i];
                if (shooter != null && shooter.IsFiringLaser)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs once per client frame. The order is: remove holds for enemies that are missing from
        /// enemyStates, have no actor or health, or are dead; advance the rest; then scan for new
        /// enemies at most every 0.5 s of accumulated dt.
        /// </summary>
        private void TickEnemyBeamHolds(float dt)
        {
            if (!IsClient)
            {
                return;
            }
            if (EnemyBeamHoldDisabled)
            {
                return;
            }

            if (enemyBeamHolds.Count > 0)
            {
                enemyBeamHoldExpired.Clear();
                foreach (KeyValuePair<int, EnemyBeamHold> kv in enemyBeamHolds)
                {
                    EnemyBeamHold hold = kv.Value;
                    AIActor actor = hold.actor;
                    bool gone = !enemyStates.ContainsKey(kv.Key)
                        || actor == null
                        || actor.healthHaver == null
                        || actor.healthHaver.IsDead;
                    if (gone)
                    {
                        enemyBeamHoldExpired.Add(kv.Key);
                    }
                }
                for (int i = 0; i < enemyBeamHoldExpired.Count; i++)
                {
                    int id = enemyBeamHoldExpired[i];
                    if (enemyBeamHolds.TryGetValue(id, out EnemyBeamHold hold))
                    {
                        // Holds are ended before they are removed, so EndEnemyBeamHold still sees
                        // the hold as it was.
                        EndEnemyBeamHold(hold, "gone", false, 0L);
                        enemyBeamHolds.Remove(id);
                    }
                }

                foreach (KeyValuePair<int, EnemyBeamHold> kv in enemyBeamHolds)
                {
                    AdvanceEnemyBeamHold(kv.Value);
                }
            }

            enemyBeamHoldEnrollTimer += dt;
            if (enemyBeamHoldEnrollTimer < 0.5f)
            {
                return;
            }
            enemyBeamHoldEnrollTimer = 0f;
            TryEnrollEnemyBeamHolds();
        }

        /// <summary>
        /// Screens one received projectile state against the holds. Only a state whose owner has a
        /// hold, whose kind is 0, whose template is accepted and whose motion fits the tip
        /// signature becomes a tip. Every other case is logged as a rejection or skipped.
        /// </summary>
        private void NoteRemoteProjectile(NetworkProjectile state, Projectile prefab)
        {
            if (!IsClient)
            {
                return;
            }
            if (EnemyBeamHoldDisabled)
            {
                return;
            }
            if (enemyBeamHolds.Count == 0)
            {
                return;
            }
            if (prefab == null || state == null)
            {
                return;
            }

            float speed = state.velocity.magnitude;
            float recent = state.motion.RecentSpeed();

            if (!enemyBeamHolds.TryGetValue(state.owner, out EnemyBeamHold hold))
            {
                // A projectile with an unknown owner is still examined when exactly one hold
                // exists. If it is kind 0, uses an accepted template and is nearly still, it is
                // logged as an owner mismatch. It is never assigned.
                if (enemyBeamHolds.Count == 1 &&
                    state.kind == 0)
                {
                    foreach (KeyValuePair<int, EnemyBeamHold> candidate in enemyBeamHolds)
                    {
                        EnemyBeamHold h = candidate.Value;
                        if (h.acceptedTemplates.Contains(state.template) &&
                            speed < 1f &&
                            recent < 2f)
                        {
                            RejectEnemyBeamHold(
                                h,
                                "owner",
                                state,
                                speed,
                                recent,
                                0f);
                        }
                    }
                }
                return;
            }
            if (state.kind != 0)
            {
                RejectEnemyBeamHold(hold, "kind", state, speed, recent, 0f);
                return;
            }
            if (!hold.acceptedTemplates.Contains(state.template))
            {
                RejectEnemyBeamHold(hold, "template", state, speed, recent, 0f);
                return;
            }
            // Distance is measured from the boss centre to the projectile position. The signature
            // needs it to be between 1 and 40 units.
            Vector2 tip = new Vector2(state.position.x, state.position.y);
            Vector2 origin = EnemyBeamHoldBossCenter(hold);
            float distance = (tip - origin).magnitude;
            string rejectReason = EnemyBeamHoldTipSignature(
                speed,
                recent,
                distance,
                state.velocity.x,
                state.velocity.y);
            if (rejectReason != null)
            {
                RejectEnemyBeamHold(hold, rejectReason, state, speed, recent, distance);
                return;
            }

            long now = DateTime.UtcNow.Ticks;
            if (!hold.armed)
            {
                // Refuses to re-arm within one second (10,000,000 ticks) after the previous window
                // ended. Tips arriving just after an end are treated as late, not as a new attack.
                // The now >= lastEndUtc test ignores the gap when the clock reads earlier than the
                // recorded end.
                if (hold.lastEndUtc != 0 &&
                    now >= hold.lastEndUtc &&
                    now - hold.lastEndUtc <= 10000000L)
                {
                    LogEnemyBeamHoldSkip("late", hold.enemyId);
                    return;
                }

                ArmEnemyBeamHold(hold, now);
                // If arming did not leave the hold armed, for example because a beam view could
                // not be created, the tip is dropped.
                if (!hold.armed)
                {
                    return;
                }
            }

            AssignEnemyBeamTip(hold, tip, now, state.id);
        }

        /// <summary>
        /// Returns the later of two deadlines: planned start plus firing time, or the last tip
        /// time, each followed by the tail pad. Example: start 100, firing 50, pad 10, no tip (0)
        /// gives 160. With the last tip at 170 the result is 180. A negative pad counts as 0.
        /// </summary>
        internal static long EnemyBeamHoldWindowEndUtcTicks(
            long startUtcTicks,
            long firingTimeTicks,
            long lastTipUtcTicks,
            long tailPadTicks)
        {
            if (tailPadTicks < 0)
            {
                tailPadTicks = 0;
            }

            long plannedEnd = startUtcTicks + firingTimeTicks;
            long tipBasedEnd =
                lastTipUtcTicks > 0 ? lastTipUtcTicks : plannedEnd;
            long plannedDeadline = plannedEnd + tailPadTicks;
            long tipDeadline = tipBasedEnd + tailPadTicks;
            return plannedDeadline > tipDeadline
                ? plannedDeadline
                : tipDeadline;
        }

        /// <summary>
        /// Returns null when a tip looks like a held beam end, otherwise the reason to reject it.
        /// The tip must be finite, slower than 7.5 with recent speed under 2, and, if moving,
        /// heading toward +x with almost no y component. Its distance from the boss must be within
        /// [1, 40].
        /// </summary>
        internal static string EnemyBeamHoldTipSignature(
            float speed,
            float recent,
            float distance,
            float velocityX,
            float velocityY)
        {
            if (Single.IsNaN(speed) || Single.IsInfinity(speed) ||
                Single.IsNaN(recent) || Single.IsInfinity(recent) ||
                Single.IsNaN(velocityX) || Single.IsInfinity(velocityX) ||
                Single.IsNaN(velocityY) || Single.IsInfinity(velocityY))
            {
                return "velocity";
            }
            if (speed > 7.5f || recent >= 2f)
            {
                return "velocity";
            }

            if (speed > 0f)
            {
                if (velocityX <= 0f)
                {
                    return "velocity";
                }
                // The allowed y drift grows with x speed. For vx 3 the limit is ±0.0003, so vy
                // 0.0002 passes and vy 0.001 is rejected. A speed of 0 skips the direction test
                // entirely.
                float threshold = velocityX * 0.0001f;
                if (velocityY > threshold || velocityY < -threshold)
                {
                    return "velocity";
                }
            }

            if (Single.IsNaN(distance) || Single.IsInfinity(distance))
            {
                return "distance";
            }
            if (distance < 1f || distance > 40f)
            {
                return "distance";
            }
            return null;
        }

        /// <summary>
        /// Ends every hold with reason "clear" and empties the table. Live and forced counts are
        /// totalled first, so the log line reflects the holds as they stood before ending.
        /// Resetting the timer makes the next enrollment scan wait a full 0.5 s.
        /// </summary>
        private void ClearEnemyBeamHolds()
        {
            if (enemyBeamHolds.Count == 0)
            {
                return;
            }

            int liveSlots = 0;
            int forcedWindows = 0;
            foreach (KeyValuePair<int, EnemyBeamHold> kv in enemyBeamHolds)
            {
                liveSlots += CountEnemyBeamHoldLive(kv.Value);
                forcedWindows += kv.Value.forced;
            }

            enemyBeamHoldExpired.Clear();
            foreach (KeyValuePair<int, EnemyBeamHold> kv in enemyBeamHolds)
            {
                enemyBeamHoldExpired.Add(kv.Key);
            }
            for (int i = 0; i < enemyBeamHoldExpired.Count; i++)
            {
                if (enemyBeamHolds.TryGetValue(enemyBeamHoldExpired[i], out EnemyBeamHold hold))
                {
                    EndEnemyBeamHold(hold, "clear", false, 0L);
                }
            }

            enemyBeamHolds.Clear();
            enemyBeamHoldExpired.Clear();
            enemyBeamHoldEnrollTimer = 0f;
            if (liveSlots > 0)
            {
                LogEnemyBeamHold("clear frame=" + Time.frameCount
                    + " utc=" + DateTime.UtcNow.Ticks
                    + " live=" + liveSlots
                    + " forced=" + forcedWindows);
            }
        }

        /// <summary>
        /// Tries enrollment for each tracked enemy that has an actor, matches the fixed guid and
        /// has no hold yet. Enemies that fail are retried on every later scan.
        /// </summary>
        private void TryEnrollEnemyBeamHolds()
        {
            foreach (KeyValuePair<int, EnemyState> kv in enemyStates)
            {
                EnemyState state = kv.Value;
                if (state == null || state.actor == null)
                {
                    continue;
                }
                if (!string.Equals(
                        state.guid,
                        "4d164ba3f62648809a4a82c90fc22cae",
                        StringComparison.Ordinal))
                {
                    continue;
                }
                if (enemyBeamHolds.ContainsKey(kv.Key))
                {
                    continue;
                }
                TryEnrollEnemyBeamHold(kv.Key, state);
            }
        }

        /// <summary>
        /// Enrolls an enemy only if its bullet bank carries at least five AIBeamShooter components.
        /// Exactly four of them must share the most common first beam projectile, and those four
        /// must sit at indices 1 to 4. It also needs a firing time and a "default" bullet entry.
        /// Any failure is logged with a reason and nothing is stored.
        /// </summary>
        private void TryEnrollEnemyBeamHold(int id, EnemyState state)
        {
            AIActor actor = state.actor;
            if (actor == null || actor.bulletBank == null)
            {
                LogEnemyBeamHoldSkip("map", id);
                return;
            }

            AIBeamShooter[] shooters = actor.bulletBank.GetComponents<AIBeamShooter>();
            if (shooters == null || shooters.Length < 5)
            {
                LogEnemyBeamHoldSkip("shape", id);
                return;
            }

            Projectile prefab = null;
            int prefabCount = 0;
            // Finds the most shared prefab by counting matches for each candidate. Because the
            // comparison is strict, the earliest candidate wins a tie.
            for (int i = 0; i < shooters.Length; i++)
            {
                Projectile candidate = EnemyBeamHoldShooterPrefab(shooters[i]);
                if (candidate == null)
                {
                    continue;
                }
                int count = 0;
                for (int j = 0; j < shooters.Length; j++)
                {
                    if (ReferenceEquals(
                            EnemyBeamHoldShooterPrefab(shooters[j]),
                            candidate))
                    {
                        count++;
                    }
                }
                if (count > prefabCount)
                {
                    prefabCount = count;
                    prefab = candidate;
                }
            }

            if (prefab == null || prefabCount != 4)
            {
                LogEnemyBeamHoldSkip("shape", id);
                return;
            }
            const string reason = "shape";

            int[] indices = new int[4];
            int foundIndices = 0;
            for (int i = 0; i < shooters.Length; i++)
            {
                if (ReferenceEquals(EnemyBeamHoldShooterPrefab(shooters[i]), prefab))
                {
                    if (foundIndices < 4)
                    {
                        indices[foundIndices] = i;
                    }
                    foundIndices++;
                }
            }
            // Example: prefabs [A,B,B,B,B] pass with indices 1..4. [B,B,B,B,A] has the same count
            // but fails here, because its indices are 0..3.
            if (foundIndices != 4 ||
                indices[0] != 1 ||
                indices[1] != 2 ||
                indices[2] != 3 ||
                indices[3] != 4)
            {
                LogEnemyBeamHoldSkip(reason, id);
                return;
            }

            // Falls back to the database prefab for the same guid when the live actor's behaviors
            // do not include the beam behavior.
            MetalGearRatBeamsBehavior behavior = FindEnemyBeamHoldBehavior(actor);
            if (behavior == null)
            {
                behavior = FindEnemyBeamHoldBehavior(
                    EnemyDatabase.GetOrLoadByGuid("4d164ba3f62648809a4a82c90fc22cae"));
            }
            // The negated comparison also rejects NaN, which a plain "<= 0" test would let
            // through.
            if (behavior == null ||
                !(behavior.firingTime > 0f) ||
                Single.IsInfinity(behavior.firingTime))
            {
                LogEnemyBeamHoldSkip("prefab", id);
                return;
            }

            int defaultTemplate = EnemyBeamHoldDefaultBulletIndex(actor.bulletBank);
            if (defaultTemplate < 0)
            {
                LogEnemyBeamHoldSkip("prefab", id);
                return;
            }

            List<int> acceptedTemplates = EnemyBeamHoldAcceptedTemplates(
                actor.bulletBank, defaultTemplate);
            if (acceptedTemplates.Count == 0)
            {
                LogEnemyBeamHoldSkip("prefab", id);
                return;
            }

            EnemyBeamHold hold = new EnemyBeamHold();
            hold.enemyId = id;
            hold.actor = actor;
            hold.beamPrefab = prefab;
            hold.firingTime = behavior.firingTime;
            hold.defaultTemplate = defaultTemplate;
            hold.acceptedTemplates = acceptedTemplates;
            // Role r always maps to shooters[r + 1]. The slot for role r is the view drawn for
            // that shooter.
            for (int role = 0; role < 4; role++)
            {
                hold.shooters[role] = shooters[indices[role]];
                hold.slots[role] = new EnemyBeamSlot();
            }

            enemyBeamHolds[id] = hold;
        }

        /// <summary>
        /// Uses the first projectile of the shooter's beam module. A missing shooter, module or
        /// list gives null, and that shooter is left out of the prefab count.
        /// </summary>
        private static Projectile EnemyBeamHoldShooterPrefab(AIBeamShooter shooter)
        {
            if (shooter == null || shooter.beamModule == null)
            {
                return null;
            }
            List<Projectile> list = shooter.beamModule.projectiles;
            if (list == null || list.Count == 0)
            {
                return null;
            }
            return list[0];
        }

        /// <summary>
        /// Index of the first bullet entry named exactly "default", or -1.
        /// </summary>
        private static int EnemyBeamHoldDefaultBulletIndex(AIBulletBank bank)
        {
            if (bank == null || bank.Bullets == null)
            {
                return -1;
            }
            for (int i = 0; i < bank.Bullets.Count; i++)
            {
                AIBulletBank.Entry entry = bank.Bullets[i];
                if (entry != null && string.Equals(entry.Name, "default",
                        StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The accepted list only ever holds the default index. It is empty when that index is out
        /// of range, which stops enrollment.
        /// </summary>
        private static List<int> EnemyBeamHoldAcceptedTemplates(
            AIBulletBank bank,
            int defaultIndex)
        {
            List<int> accepted = new List<int>();
            if (bank == null || bank.Bullets == null)
            {
                return accepted;
            }
            if (defaultIndex < 0 || defaultIndex >= bank.Bullets.Count)
            {
                return accepted;
            }
            accepted.Add(defaultIndex);
            return accepted;
        }

        private static MetalGearRatBeamsBehavior FindEnemyBeamHoldBehavior(AIActor actor)
        {
            if (actor == null || actor.behaviorSpeculator == null)
            {
                return null;
            }
            return FindEnemyBeamHoldBehavior(actor.behaviorSpeculator.AttackBehaviors);
        }

        /// <summary>
        /// Searches top-level attack behaviors, then the items of each AttackBehaviorGroup one
        /// level down. Deeper nesting is not searched, and the first match wins.
        /// </summary>
        private static MetalGearRatBeamsBehavior FindEnemyBeamHoldBehavior(
            List<AttackBehaviorBase> behaviors)
        {
            if (behaviors == null)
            {
                return null;
            }
            for (int i = 0; i < behaviors.Count; i++)
            {
                if (behaviors[i] is MetalGearRatBeamsBehavior direct)
                {
                    return direct;
                }
                if (!(behaviors[i] is AttackBehaviorGroup group) ||
                    group.AttackBehaviors == null)
                {
                    continue;
                }
                for (int j = 0; j < group.AttackBehaviors.Count; j++)
                {
                    AttackBehaviorGroup.AttackGroupItem item = group.AttackBehaviors[j];
                    if (item != null &&
                        item.Behavior is MetalGearRatBeamsBehavior nested)
                    {
                        return nested;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts a new window. The epoch goes up and every per-window counter and slot is reset.
        /// The window is backdated by the tip lead from the first accepted tip. Example for
        /// firingTime 1.0: 10,000,000 firing ticks plus a 1,666,667-tick pad minus the
        /// 4,166,667-tick lead gives an end at arm time + 7,500,000 and a hard end one second
        /// later.
        /// </summary>
        private void ArmEnemyBeamHold(EnemyBeamHold hold, long utcTicks)
        {
            hold.epoch++;
            hold.armed = true;
            hold.authorityObserved = false;
            hold.hasLastTip = false;
            hold.tips = 0;
            hold.assigns = 0;
            hold.created = 0;
            hold.createdSlots = 0;
            hold.ceased = 0;
            hold.forced = 0;
            hold.live = 0;
            hold.maxLive = 0;
            hold.litFrames = 0;
            hold.aimLogs = 0;
            hold.skipLogs = 0;
            hold.rejectLogs = 0;
            hold.rejOwner = 0;
            hold.rejKind = 0;
            hold.rejTemplate = 0;
            hold.rejVelocity = 0;
            hold.rejDistance = 0;
            hold.armUtc = utcTicks;
            hold.scaledAtArm = BraveTime.ScaledTimeSinceStartup;
            hold.realtimeAtArm = Time.realtimeSinceStartup;
            hold.firingTimeTicks =
                (long)Math.Round(
                    hold.firingTime * 1e7,
                    MidpointRounding.AwayFromZero);
            hold.tailPadSeconds =
                EnemyBeamHoldTailPadSeconds(hold.firingTime);
            hold.tailPadTicks =
                (long)Math.Round(
                    hold.tailPadSeconds * 1e7,
                    MidpointRounding.AwayFromZero);
            hold.windowStartUtc = utcTicks - EnemyBeamHoldTipLeadTicks;
            hold.windowEndUtc = hold.windowStartUtc
                + hold.firingTimeTicks
                + hold.tailPadTicks;
            hold.hardEndUtc = hold.windowEndUtc + EnemyBeamHoldHardCapTicks;
            for (int role = 0; role < 4; role++)
            {
                EnemyBeamSlot slot = hold.slots[role];
                slot.hasTip = false;
                slot.tip = Vector2.zero;
                slot.angle = 0f;
                slot.tipId = 0;
                slot.go = null;
                slot.beam = null;
                slot.createdFrame = -1;
            }
            hold.slotCoverage = 0;
            for (int i = 0; i < 4; i++)
            {
                hold.slotEverUsed[i] = false;
            }

            // Views are created in role order, stopping at the first failure. The hold is then
            // ended with the hard flag set, and any views already made go through that end path.
            bool created = true;
            for (int role = 0; role < 4; role++)
            {
                if (!CreateEnemyBeamView(hold, role))
                {
                    created = false;
                    break;
                }
            }
            if (!created)
            {
                EndEnemyBeamHold(hold, "deadline", true, 0L);
                return;
            }

            LogEnemyBeamHold("arm epoch=" + hold.epoch + " enemy=" + hold.enemyId +
                " frame=" + Time.frameCount +
                " utc=" + utcTicks +
                " shooters=4" +
                " created=" + hold.created +
                " slots=0,1,2,3" +
                " renderers=" + CountEnemyBeamHoldRenderers(hold) +
                " firingTime=" + FormatEnemyBeamHoldFloat(hold.firingTime) +
                " lead=" + FormatEnemyBeamHoldFloat(EnemyBeamHoldTipLeadSeconds) +
                " startUtc=" + hold.windowStartUtc +
                " endUtc=" + hold.windowEndUtc +
                " tailPad=" + FormatEnemyBeamHoldFloat(hold.tailPadSeconds));
        }

        /// <summary>
        /// Instantiates a copy of the beam prefab and disables its gameplay. It has no owner, no
        /// hits on players or enemies, zero damage, no audio, no distortion, no goop and a zero
        /// range. It is stored in the slot for that role.
        /// </summary>
        private bool CreateEnemyBeamView(EnemyBeamHold hold, int slotIndex)
        {
            GameObject go = null;
            try
            {
                go = UnityEngine.Object.Instantiate(hold.beamPrefab.gameObject);
            }
            catch (Exception)
            {
                go = null;
            }
            if (go == null)
            {
                enemyBeamHoldInstantiateFail++;
                LogEnemyBeamHoldSkip("instantiate", hold.enemyId);
                return false;
            }

            BasicBeamController beam = go.GetComponent<BasicBeamController>();
            if (beam == null)
            {
                UnityEngine.Object.Destroy(go);
                enemyBeamHoldInstantiateFail++;
                LogEnemyBeamHoldSkip("instantiate", hold.enemyId);
                return false;
            }

            AIBeamShooter shooter = hold.shooters[slotIndex];

            try
            {
                // Any exception while configuring is swallowed. The view is still stored and
                // counted as created, possibly only partly configured.
                beam.Owner = null;
                beam.HitsPlayers = false;
                beam.HitsEnemies = false;
                beam.DamageModifier = 0f;
                beam.HeightOffset = shooter.heightOffset;
                beam.RampHeightOffset = shooter.otherRampHeight;
                beam.ContinueBeamArtToWall = !shooter.PreventBeamContinuation;
                beam.SkipPostProcessing = true;
                beam.doesScreenDistortion = false;
                beam.startAudioEvent = string.Empty;
                beam.endAudioEvent = string.Empty;
                if (beam.projectile != null)
                {
                    beam.projectile.additionalStartEventName = string.Empty;
                    if (beam.projectile.baseData != null)
                    {
                        beam.projectile.baseData.range = 0f;
                    }
                }

                GoopModifier goop = go.GetComponent<GoopModifier>();
                if (goop != null)
                {
                    goop.enabled = false;
                    goop.SpawnGoopInFlight = false;
                    goop.SpawnGoopOnCollision = false;
                    goop.SpawnAtBeamEnd = false;
                }
                beam.ShowImpactOnMaxDistanceEnd = true;
                // With self-update off, the beam moves only when DriveEnemyBeamHold calls
                // LateUpdatePosition.
                beam.SelfUpdate = false;
            }
            catch (Exception)
            {
            }

            EnemyBeamSlot slot = hold.slots[slotIndex];
            slot.go = go;
            slot.beam = beam;
            slot.createdFrame = Time.frameCount;
            slot.hasTip = false;
            slot.tip = Vector2.zero;
            slot.angle = 0f;
            slot.tipId = 0;
            hold.created++;
            hold.createdSlots++;

            return true;
        }

        /// <summary>
        /// While the host's state for this enemy says the beam hold is active, and a packet arrived
        /// within the last 3 unscaled seconds, the deadlines are ignored and the beams keep being
        /// driven. Otherwise the hold ends once the window end passes.
        /// </summary>
        private void AdvanceEnemyBeamHold(EnemyBeamHold hold)
        {
            if (!hold.armed)
            {
                return;
            }

            if (enemyStates.TryGetValue(hold.enemyId, out EnemyState auth) &&
                auth.beamHoldActive &&
                Time.unscaledTime - auth.lastPacket < 3f)
            {
                hold.authorityObserved = true;
                DriveEnemyBeamHold(hold);
                return;
            }

            long now = DateTime.UtcNow.Ticks;
            // The hard flag is set only when the hard end has already passed at the time of the
            // check, for example when host reports kept the hold alive beyond the window plus one
            // second.
            bool hard = now >= hold.hardEndUtc;
            if (now >= hold.windowEndUtc || hard)
            {
                EndEnemyBeamHold(hold, "deadline", hard, now);
                return;
            }
            DriveEnemyBeamHold(hold);
        }

        /// <summary>
        /// Aims each created view at the latest tip for its slot. A slot without a tip keeps its
        /// last angle with a zero range. Slots created during this frame are skipped until the next
        /// frame.
        /// </summary>
        private void DriveEnemyBeamHold(EnemyBeamHold hold)
        {
            int live = 0;
            bool deepLit = false;
            for (int role = 0; role < 4; role++)
            {
                EnemyBeamSlot slot = hold.slots[role];
                if (slot == null || slot.beam == null ||
                    slot.createdFrame == Time.frameCount)
                {
                    continue;
                }

                AIBeamShooter shooter = hold.shooters[role];
                Vector2 firingCenter = shooter.LaserFiringCenter;
                // The angle is measured from the shooter's firing center. The beam origin is then
                // derived from that angle, so the drawn beam starts at the shooter's true laser
                // origin.
                float angle = slot.hasTip
                    ? (slot.tip - firingCenter).ToAngle()
                    : slot.angle;
                Vector3 origin =
                    EnemyBeamHoldTrueLaserOrigin(shooter, angle);
                slot.angle = angle;

                float range = 0f;
                if (slot.hasTip)
                {
                    range = (slot.tip - new Vector2(origin.x, origin.y)).magnitude;
                }

                if (slot.beam.projectile != null && slot.beam.projectile.baseData != null)
                {
                    slot.beam.projectile.baseData.range = range;
                }

                slot.beam.Origin = new Vector2(origin.x, origin.y);
                // The direction is built from the clamped angle with length 10, independent of
                // range. The visible length comes from baseData.range.
                slot.beam.Direction = BraveMathCollege.DegreesToVector(
                    BraveMathCollege.ClampAngle360(angle),
                    10f);
                slot.beam.RampHeightOffset = IsEnemyBeamHoldFacingNorth(
                    angle,
                    shooter.northAngleTolerance)
                    ? shooter.northRampHeight
                    : shooter.otherRampHeight;
                slot.beam.LateUpdatePosition(origin);
                live++;
                // A frame counts as lit only if at least one beam reaches more than one unit.
                // Beams with no tip have range 0 and never count.
                if (range > 1f)
                {
                    deepLit = true;
                }
            }

            hold.live = live;
            if (live > hold.maxLive)
            {
                hold.maxLive = live;
            }
            if (deepLit)
            {
                hold.litFrames++;
            }
        }
    }
}
