/*
 * Reports status effects, beam transmogrification, dejam hits, chain explosions and on-kill
 * synergy hits from a synced client to the host, and applies them on the host. Each report goes
 * out as a custom environment trap request with its own direction code. Client hooks watch local
 * effects and rate-limit or deduplicate per enemy, with the bookkeeping cleared whenever the floor
 * counter changes. Host prefixes check the sending peer and the target enemy, apply a standard or
 * rebuilt effect, and acknowledge. Effect templates are cached in statics, taken either from
 * effects seen locally or from the pickup database.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Pickup id of the transmog item whose beam tick is running on this thread, or zero
        /// outside any tick. The tick prefixes set it and the finalizer restores the saved value,
        /// so nested ticks unwind correctly.
        /// </summary>
        [ThreadStatic] private static int clientBeamTransmogItemId;
        /// <summary>
        /// Slow effects rebuilt on the host, keyed by the 12-bit slow profile taken from a request
        /// id. The first request for a profile fixes that entry's multiplier and duration.
        /// </summary>
        private static readonly Dictionary<int, GameActorSpeedEffect> cachedDynamicSlowEffects;
        /// <summary>
        /// Bleed template, taken from the first bleed seen locally or found by
        /// ResolveStandardBleedEffect.
        /// </summary>
        private static GameActorBleedEffect cachedStandardBleedEffect;
        private static GameActorCheeseEffect cachedStandardCheeseEffect;

        /// <summary>
        /// Floor the four last-sent maps below belong to; when it differs from myFloor the maps are
        /// cleared before use.
        /// </summary>
        private int clientStatusEffectFloor;
        /// <summary>
        /// Per-enemy Time.unscaledTime of the last charm report, used for the 0.5 second per-enemy
        /// limit.
        /// </summary>
        private readonly Dictionary<int, float> clientCharmStatusLastSentAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> clientSpeedStatusLastSentAt = new Dictionary<int, float>();
        /// <summary>
        /// Bleed and cheese reports use a 0.25 second per-enemy limit instead of the 0.5 used for
        /// charm and slow.
        /// </summary>
        private readonly Dictionary<int, float> clientBleedStatusLastSentAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> clientCheeseStatusLastSentAt = new Dictionary<int, float>();
        /// <summary>
        /// Floor the beam transmog dedupe set belongs to; a floor change clears the set.
        /// </summary>
        private int clientBeamTransmogFloor;
        /// <summary>
        /// Enemy ids already reported as beam-transmogrified on this floor, so each enemy is sent
        /// at most once per floor.
        /// </summary>
        private readonly HashSet<int> clientBeamTransmogSentEnemies = new HashSet<int>();

        /// <summary>
        /// GameActor.ApplyEffect hook. Synced client: after a charm, slow, bleed or cheese effect
        /// lands on a synchronized normal enemy, report it to the host, rate-limited per enemy.
        /// Slow is sent only for a multiplier below one and a positive duration.
        /// </summary>
        private static void ClientEnemyStatusEffectPostfix(GameActor __instance,
                                                           GameActorEffect __0, Projectile __2) {
            EtgMultiplayerPlugin p = Instance;
            // Only a client with a started session reports, so the host and offline play never
            // send.
            if (p == null || !p.IsClient || !p.sessionStarted) return;
            AIActor enemy = __instance as AIActor;
            if (enemy == null || !enemy.IsNormalEnemy || enemy.IsHarmlessEnemy ||
                enemy.healthHaver == null || enemy.healthHaver.IsDead) return;
            // Lazy per-floor reset: the first effect on a new floor clears all four rate-limit
            // maps, so enemy ids reused on another floor start unthrottled.
            if (p.clientStatusEffectFloor != p.myFloor) {
                p.clientStatusEffectFloor = p.myFloor;
                p.clientCharmStatusLastSentAt.Clear();
                p.clientSpeedStatusLastSentAt.Clear();
                p.clientBleedStatusLastSentAt.Clear();
                p.clientCheeseStatusLastSentAt.Clear();
            }
            int enemyId; EnemyState enemyState;
            // The enemy must be in the synchronized table and recorded on the client's current
            // floor; unknown or stale enemies are applied locally but not reported.
            if (!p.TryFindEnemy(enemy.healthHaver, out enemyId, out enemyState) || enemyState.floor != p.myFloor) return;

            float now = Time.unscaledTime;
            GameActorCharmEffect charmEffect = __0 as GameActorCharmEffect;
            if (charmEffect != null) {
                // The first charm effect seen becomes the cached template the host side can later
                // apply.
                if (cachedStandardCharmEffect == null) cachedStandardCharmEffect = charmEffect;
                // True when the hit projectile came from gun 200, or when a non-beam devolverScope
                // projectile came from gun 200; the rules helper weighs it when deciding whether
                // to report.
                bool devolverContext = (__2 != null && __2.PossibleSourceGun != null &&
                                        __2.PossibleSourceGun.PickupObjectId == 200)
                                       || (p.devolverScope != null && !p.devolverScope.beam &&
                                           p.devolverScope.projectile != null &&
                                           p.devolverScope.projectile.PossibleSourceGun != null &&
                                           p.devolverScope.projectile.PossibleSourceGun.PickupObjectId == 200);
                float lastStatusSent;
                // A missing entry counts as sent at -999, so the first check passes: at now = 10
                // the gap is 1009, which exceeds the 0.5 limit.
                if (!p.clientCharmStatusLastSentAt.TryGetValue(enemyId, out lastStatusSent)) lastStatusSent = -999f;
                if (MasteryHiddenFloorRules.ShouldSendClientCharmStatusRequest(
                        p.IsClient, p.sessionStarted, devolverContext, enemyId,
                        now - lastStatusSent, 0.5f)) {
                    // The timestamp is stored only when a report is actually sent, so rejected
                    // attempts do not restart the cooldown.
                    p.clientCharmStatusLastSentAt[enemyId] = now;
                    p.SendCustomEnvironmentTrapRequest(
                        enemyId, enemy.CenterPosition, 195, 0);
                }
                return;
            }
            GameActorSpeedEffect slowEffect = __0 as GameActorSpeedEffect;
            if (slowEffect != null) {
                // Only a real slow, with a multiplier strictly between 0 and 1, is kept as the
                // template; speed-ups and freezes are skipped.
                if (cachedStandardSlowEffect == null && slowEffect.SpeedMultiplier > 0f && slowEffect.SpeedMultiplier < 1f) {
                    cachedStandardSlowEffect = slowEffect;
                }
                float lastSlowSent;
                if (!p.clientSpeedStatusLastSentAt.TryGetValue(enemyId, out lastSlowSent)) lastSlowSent = -999f;
                if (MasteryHiddenFloorRules.ShouldSendClientSlowStatusRequest(
                        p.IsClient, p.sessionStarted, enemyId,
                        slowEffect.SpeedMultiplier, slowEffect.duration,
                        now - lastSlowSent, 0.5f)) {
                    // The enemy id, multiplier and duration are packed into one int, which travels
                    // as the request id. The host reverses this with TryUnpackEnemySlowParams.
                    int packedSlow = MasteryHiddenFloorRules.PackEnemySlowParams(
                        enemyId, slowEffect.SpeedMultiplier, slowEffect.duration);
                    // A non-positive packed value is not sent, and the cooldown is not stamped for
                    // it.
                    if (packedSlow > 0) {
                        p.clientSpeedStatusLastSentAt[enemyId] = now;
                        p.SendCustomEnvironmentTrapRequest(
                            packedSlow, enemy.CenterPosition, 194, 0);
                    }
                }
                return;
            }
            GameActorBleedEffect bleedEffect = __0 as GameActorBleedEffect;
            if (bleedEffect != null) {
                if (cachedStandardBleedEffect == null) cachedStandardBleedEffect = bleedEffect;
                float lastBleedSent;
                if (!p.clientBleedStatusLastSentAt.TryGetValue(enemyId, out lastBleedSent)) lastBleedSent = -999f;
                // Bleed does not go through a rules helper: any bleed on a tracked enemy is sent
                // with the raw enemy id at most every 0.25 seconds.
                if (now - lastBleedSent >= 0.25f) {
                    p.clientBleedStatusLastSentAt[enemyId] = now;
                    p.SendCustomEnvironmentTrapRequest(enemyId, enemy.CenterPosition, 185, 0);
                }
                return;
            }
            GameActorCheeseEffect cheeseEffect = __0 as GameActorCheeseEffect;
            if (cheeseEffect != null) {
                if (cachedStandardCheeseEffect == null) cachedStandardCheeseEffect = cheeseEffect;
                float lastCheeseSent;
                if (!p.clientCheeseStatusLastSentAt.TryGetValue(enemyId, out lastCheeseSent)) lastCheeseSent = -999f;
                if (now - lastCheeseSent >= 0.25f) {
                    p.clientCheeseStatusLastSentAt[enemyId] = now;
                    p.SendCustomEnvironmentTrapRequest(enemyId, enemy.CenterPosition, 184, 0);
                }
            }
        }

        /// <summary>
        /// Returns the cached bleed template if there is one. Otherwise it scans every gun's
        /// default-module projectiles in database order and caches the first bleed effect it finds.
        /// A null result is not cached, so the scan repeats on later calls until a bleed is found.
        /// </summary>
        private static GameActorBleedEffect ResolveStandardBleedEffect() {
            if (cachedStandardBleedEffect != null) return cachedStandardBleedEffect;
            PickupObjectDatabase db = PickupObjectDatabase.Instance;
            if (db == null) return null;
            for (int i = 0; i < db.Objects.Count; i++) {
                Gun g = db.Objects[i] as Gun;
                if (g == null || g.DefaultModule == null || g.DefaultModule.projectiles == null) continue;
                for (int j = 0; j < g.DefaultModule.projectiles.Count; j++) {
                    Projectile proj = g.DefaultModule.projectiles[j];
                    if (proj != null && proj.AppliesBleed && proj.bleedEffect != null) {
                        cachedStandardBleedEffect = proj.bleedEffect;
                        return cachedStandardBleedEffect;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Falls back to the first default projectile of the gun with id 626 and caches its
        /// cheeseEffect. If that gun or projectile is missing it returns null, and later calls look
        /// it up again.
        /// </summary>
        private static GameActorCheeseEffect ResolveStandardCheeseEffect() {
            if (cachedStandardCheeseEffect != null) return cachedStandardCheeseEffect;
            Gun trojanRat = PickupObjectDatabase.GetById(626) as Gun;
            if (trojanRat != null && trojanRat.DefaultModule != null && trojanRat.DefaultModule.projectiles != null &&
                trojanRat.DefaultModule.projectiles.Count > 0 && trojanRat.DefaultModule.projectiles[0] != null) {
                cachedStandardCheeseEffect = trojanRat.DefaultModule.projectiles[0].cheeseEffect;
            }
            return cachedStandardCheeseEffect;
        }

        private static bool ApplyClientBleedCheeseStatusTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot,
                                                                   uint txn, PeerHandle source, Vector2 position,
                                                                   byte direction) {
            // Requests that are not bleed (185) or cheese (184) fall through with true, so the
            // patched method handles them; all other paths return false and skip it.
            if (__instance == null || __instance.IsClient || !__instance.hosting || !__instance.sessionStarted ||
                (direction != 185 && direction != 184) || id <= 0) return true;
            Peer peer; EnemyState enemy;
            // Rejects with ack code 3 unless several checks pass. The sender's slot must not be
            // down and must have a known position on the host floor. The enemy must be a live,
            // synchronized, normal, non-harmless enemy on that floor. The peer must be within 64
            // units of it, since the squared distance limit is 4096.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null ||
                !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(id, out enemy) || enemy == null ||
                enemy.floor != __instance.hostFloorCounter || enemy.actor == null ||
                !enemy.actor.IsNormalEnemy || enemy.actor.IsHarmlessEnemy ||
                enemy.actor.healthHaver == null || enemy.actor.healthHaver.IsDead ||
                ((Vector2)peer.netPos - enemy.actor.CenterPosition).sqrMagnitude > 4096f) {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            // The client's own effect parameters are not sent, so the host applies its standard
            // template scaled by 1.
            GameActorEffect standardEffect = direction == 185
                ? (GameActorEffect)ResolveStandardBleedEffect()
                : ResolveStandardCheeseEffect();
            if (standardEffect != null) enemy.actor.ApplyEffect(standardEffect, 1f, null);
            // The request is acknowledged as handled even when no template could be resolved and
            // nothing was applied.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        private static bool ApplyClientCharmStatusTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot,
                                                             uint txn, PeerHandle source, Vector2 position,
                                                             byte direction) {
            // The rules helper decides ownership from host status, session state, direction 195
            // and the id; anything else is left to the patched method.
            if (__instance == null || !MasteryHiddenFloorRules.IsClientCharmStatusTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 195, id)) return true;
            Peer peer; EnemyState enemy;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null ||
                !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(id, out enemy) || enemy == null ||
                enemy.floor != __instance.hostFloorCounter || enemy.actor == null ||
                !enemy.actor.IsNormalEnemy || enemy.actor.IsHarmlessEnemy ||
                enemy.actor.healthHaver == null || enemy.actor.healthHaver.IsDead ||
                ((Vector2)peer.netPos - enemy.actor.CenterPosition).sqrMagnitude > 4096f) {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            GameActorCharmEffect standardEffect = ResolveStandardCharmEffect();
            // The charm strength is not sent: the host always uses its standard charm template.
            if (standardEffect != null) enemy.actor.ApplyEffect(standardEffect, 1f, null);
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        private static bool ApplyClientSpeedStatusTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot,
                                                             uint txn, PeerHandle source, Vector2 position,
                                                             byte direction) {
            if (__instance == null || !MasteryHiddenFloorRules.IsClientSlowStatusTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 194, id)) return true;
            int enemyId; float multiplier, duration;
            Peer peer; EnemyState enemy;
            // Unpacking must succeed before the usual peer and enemy checks run. The checks use
            // the unpacked enemyId, while the ack echoes the packed id.
            if (!MasteryHiddenFloorRules.TryUnpackEnemySlowParams(id, out enemyId, out multiplier, out duration) ||
                __instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null ||
                !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(enemyId, out enemy) || enemy == null ||
                enemy.floor != __instance.hostFloorCounter || enemy.actor == null ||
                !enemy.actor.IsNormalEnemy || enemy.actor.IsHarmlessEnemy ||
                enemy.actor.healthHaver == null || enemy.actor.healthHaver.IsDead ||
                ((Vector2)peer.netPos - enemy.actor.CenterPosition).sqrMagnitude > 4096f) {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            // Bits 17 to 28 of the packed id select the profile. For example, id 0x00A2002A
            // shifted right by 17 gives 0x51, which is profile 81.
            int slowProfile = (id >> 17) & 0xFFF;
            GameActorSpeedEffect slow;
            if (!cachedDynamicSlowEffects.TryGetValue(slowProfile, out slow) || slow == null) {
                // Builds a new slow for an unseen profile, copying tint and overhead VFX from the
                // standard slow when one resolves. Otherwise it falls back to a pale blue
                // half-transparent tint.
                GameActorSpeedEffect standardEffect = ResolveStandardSlowEffect();
                slow = new GameActorSpeedEffect();
                slow.effectIdentifier = "coop_slow_" + slowProfile;
                slow.SpeedMultiplier = multiplier;
                slow.duration = duration;
                if (standardEffect != null) {
                    slow.AppliesTint = standardEffect.AppliesTint;
                    slow.TintColor = standardEffect.TintColor;
                    slow.OverheadVFX = standardEffect.OverheadVFX;
                } else {
                    slow.AppliesTint = true;
                    slow.TintColor = new Color(0.55f, 0.7f, 1f, 0.5f);
                }
                // Cached for reuse, so a later request with the same profile gets this effect's
                // multiplier and duration, not its own.
                cachedDynamicSlowEffects[slowProfile] = slow;
            }
            enemy.actor.ApplyEffect(slow, 1f, null);
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>Marks the transmog item whose beam tick is running so a synced client may report the hit.</summary>
        private static void ClientBulletStatusBeamTickPrefix(BulletStatusEffectItem __instance, out int __state) {
            // The prior value goes into __state so ClientBeamTransmogScopeFinalizer can restore it
            // after the tick.
            __state = clientBeamTransmogItemId;
            EtgMultiplayerPlugin p = Instance;
            // Only items that actually transmog and name a target guid open the scope; otherwise
            // the inherited value stays.
            if (p != null && p.IsClient && p.sessionStarted && __instance != null && __instance.AppliesTransmog &&
                !string.IsNullOrEmpty(__instance.TransmogTargetGuid)) {
                clientBeamTransmogItemId = __instance.PickupObjectId;
            }
        }

        /// <summary>Marks a Chaos Bullets transmog item whose beam tick is running.</summary>
        private static void ClientChaosBeamTickPrefix(ChaosBulletsItem __instance, out int __state) {
            __state = clientBeamTransmogItemId;
            EtgMultiplayerPlugin p = Instance;
            // For this item, a positive TransmogrifyModifierWeight is what signals that it can
            // transmog.
            if (p != null && p.IsClient && p.sessionStarted && __instance != null &&
                __instance.TransmogrifyModifierWeight > 0f && !string.IsNullOrEmpty(__instance.TransmogTargetGuid)) {
                clientBeamTransmogItemId = __instance.PickupObjectId;
            }
        }

        /// <summary>
        /// Harmony finalizers run even when the tick throws, so the thread-static id never leaks
        /// past its tick.
        /// </summary>
        private static void ClientBeamTransmogScopeFinalizer(int __state) { clientBeamTransmogItemId = __state; }

        /// <summary>
        /// Synced client: reports a beam transmogrification of a synchronized enemy to the host,
        /// once per enemy per floor. The local vanilla path still runs.
        /// </summary>
        private static bool ClientBeamTransmogrifyPrefix(AIActor __instance) {
            // Reports only while a beam tick scope is open, so transmogs from other sources are
            // not sent from here.
            int itemId = clientBeamTransmogItemId;
            EtgMultiplayerPlugin p = Instance;
            if (itemId <= 0 || p == null || !p.IsClient || !p.sessionStarted || __instance == null ||
                __instance.healthHaver == null) return true;
            int enemyId = 0; EnemyState enemy;
            // An enemy found on another floor is reported as id 0, the same as an unknown one, and
            // left for the rules helper to judge.
            if (p.TryFindEnemy(__instance.healthHaver, out enemyId, out enemy) && enemy.floor != p.myFloor) enemyId = 0;
            if (!MasteryHiddenFloorRules.ShouldSendClientBeamTransmogRequest(p.IsClient, p.sessionStarted,
                    itemId, enemyId, __instance.healthHaver.IsBoss, __instance.IsTransmogrified)) return true;
            if (p.clientBeamTransmogFloor != p.myFloor) {
                p.clientBeamTransmogFloor = p.myFloor;
                p.clientBeamTransmogSentEnemies.Clear();
            }
            int wirePickupId = p.EnvironmentWirePickupId(itemId);
            // HashSet.Add returns false for an enemy already sent this floor, which gives the
            // once-per-floor rule. Every path returns true, so the local transmog always still
            // runs.
            if (wirePickupId < 0 || !p.clientBeamTransmogSentEnemies.Add(enemyId)) return true;
            // The request carries the wire pickup id in its extra field, which the host reads back
            // from the packet.
            p.SendCustomEnvironmentTrapRequest(enemyId, __instance.CenterPosition,
                193, wirePickupId);
            return true;
        }

        /// <summary>Host validates a reported beam conversion before applying it.</summary>
        private static bool ApplyClientBeamTransmogTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot,
                                                              uint txn, PeerHandle source, Vector2 position,
                                                              byte direction, byte[] packet) {
            if (__instance == null || !MasteryHiddenFloorRules.IsClientBeamTransmogTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 193, id)) return true;
            Peer peer; EnemyState enemy;
            // Besides the usual checks, bosses and already transmogrified enemies are rejected.
            // The packet must hold at least 36 bytes, because the pickup id is read as an Int32 at
            // offset 32.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null ||
                !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(id, out enemy) || enemy == null ||
                enemy.floor != __instance.hostFloorCounter || enemy.actor == null ||
                !enemy.actor.IsNormalEnemy || enemy.actor.healthHaver == null ||
                enemy.actor.healthHaver.IsDead || enemy.actor.healthHaver.IsBoss ||
                enemy.actor.IsTransmogrified ||
                ((Vector2)peer.netPos - enemy.actor.CenterPosition).sqrMagnitude > 4096f ||
                !PickupObjectDatabase.HasInstance ||
                packet == null || packet.Length < 32 + sizeof(int)) {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // The pickup id is resolved to a prefab, and its transmog target guid is taken from
            // whichever of the two item types it is.
            var item = __instance.EnvironmentPickupPrefab(BitConverter.ToInt32(packet, 32));
            string guid = null;
            BulletStatusEffectItem statusItem = item as BulletStatusEffectItem;
            ChaosBulletsItem chaosItem = item as ChaosBulletsItem;
            if (statusItem != null && statusItem.AppliesTransmog) guid = statusItem.TransmogTargetGuid;
            else if (chaosItem != null && chaosItem.TransmogrifyModifierWeight > 0f) guid = chaosItem.TransmogTargetGuid;
            // A missing guid or an unloadable target still ends in ack code 1, with no conversion
            // done.
            if (!string.IsNullOrEmpty(guid)) {
                AIActor target = EnemyDatabase.GetOrLoadByGuid(guid);
                if (target != null) {
                    var vfx = (GameObject)ResourceCache.Acquire("Global VFX/VFX_Item_Spawn_Poof");
                    // The sender's slot is set as the effect attribution slot only for the
                    // duration of the conversion, and the finally block restores the previous slot
                    // even if Transmogrify throws.
                    int previousSlot = __instance.applyingEffectAttributionSlot;
                    __instance.applyingEffectAttributionSlot = slot;
                    try { enemy.actor.Transmogrify(target, vfx); }
                    finally { __instance.applyingEffectAttributionSlot = previousSlot; }
                }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>Synced client: reports a local dejam hit on a synchronized enemy to the host.</summary>
        private static bool ClientDejamEnemyPrefix(ModifyProjectileSynergyProcessor __instance,
                                                   Projectile __0, SpeculativeRigidbody __1) {
            EtgMultiplayerPlugin p = Instance;
            // Always returns true, so the local dejam processor runs whether or not a report is
            // sent.
            if (p == null || __instance == null || __0 == null || __1 == null || __1.aiActor == null) return true;
            AIActor enemy = __1.aiActor;
            if (enemy.healthHaver == null) return true;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            int enemyId = 0; EnemyState enemyState;
            // The report requires the projectile's Owner to be the local primary player, and
            // enemies on another floor are sent as id 0.
            if (p.TryFindEnemy(enemy.healthHaver, out enemyId, out enemyState) && enemyState.floor != p.myFloor) enemyId = 0;
            if (MasteryHiddenFloorRules.ShouldSendClientDejamEnemyRequest(
                    p.IsClient, p.sessionStarted,
                    local != null && __0.Owner == local, __instance.Dejams, enemy.IsBlackPhantom, enemyId)) {
                // The dejam report uses 192 as its direction code; the host prefix matches the
                // same number.
                p.SendCustomEnvironmentTrapRequest(enemyId, enemy.CenterPosition,
                    192, 0);
            }
            return true;
        }

        private static bool ApplyDejamEnemyTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot,
                                                      uint txn, PeerHandle source, Vector2 position,
                                                      byte direction) {
            if (__instance == null || !MasteryHiddenFloorRules.IsDejamEnemyTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 192, id)) return true;
            Peer peer; EnemyState enemy;
            // Unlike the status handlers, the enemy is not required to be normal or non-harmful,
            // only synchronized, on the host floor, alive and within 64 units of the peer.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null ||
                !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(id, out enemy) || enemy == null ||
                enemy.floor != __instance.hostFloorCounter ||
                enemy.actor == null || enemy.actor.healthHaver == null || enemy.actor.healthHaver.IsDead ||
                ((Vector2)peer.netPos - enemy.actor.CenterPosition).sqrMagnitude > 4096f) {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            // An enemy that is no longer a black phantom is acknowledged as handled without any
            // change.
            if (enemy.actor.IsBlackPhantom) enemy.actor.UnbecomeBlackPhantom();
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>Synced client: when a held passive modifier adds a linear chain explosion on kill, report
        /// the hit position and direction to the host, which runs the explosions.</summary>
        private void TryTriggerClientKatanaChainExplosion(PlayerController local, HealthHaver target) {
            if (local == null || local.passiveItems == null) return;
            ComplexProjectileModifier katana = null;
            // The first passive whose modifier adds a linear chain explosion on kill is used;
            // others are ignored.
            for (int i = 0; i < local.passiveItems.Count; i++) {
                var mod = local.passiveItems[i] as ComplexProjectileModifier;
                if (mod != null && mod.AddsLinearChainExplosionOnKill) { katana = mod; break; }
            }
            if (katana == null || !MasteryHiddenFloorRules.ShouldSendClientKatanaChainRequest(
                    IsClient, sessionStarted, true, katana.PickupObjectId)) return;
            // The origin is the enemy's center, or the target's transform if it has no AIActor, or
            // the player's center if there is no target.
            Vector2 action = target != null && target.aiActor != null ? target.aiActor.CenterPosition :
                (target != null ? target.transform.position.XY() : local.CenterPosition);
            // Uses the last damage direction only when its length exceeds 0.05 (squared 0.0025),
            // since shorter vectors give no reliable angle; otherwise it uses the player's facing.
            Vector2 direction = target != null && target.lastIncurredDamageDirection.sqrMagnitude > 0.0025f
                ? target.lastIncurredDamageDirection.normalized : BraveMathCollege.DegreesToVector(local.FacingDirection);
            // The wire pickup id and angle in degrees are packed into the request id, and a
            // non-positive result is not sent.
            int pickedAngle = MasteryHiddenFloorRules.PackPickupIdAndAngleDeg(
                EnvironmentWirePickupId(katana.PickupObjectId), BraveMathCollege.Atan2Degrees(direction));
            if (pickedAngle > 0) SendCustomEnvironmentTrapRequest(pickedAngle, action, 191, 0);
        }

        private static bool ApplyKatanaChainExplosionTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot,
                                                                uint txn, PeerHandle source, Vector2 position,
                                                                byte direction) {
            if (__instance == null || !MasteryHiddenFloorRules.IsKatanaChainExplosionTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 191, id)) return true;
            int pickupId; float angle;
            Peer peer;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            // Here the 64-unit limit is measured from the peer to the reported position, because
            // no synchronized enemy is involved.
            if (!MasteryHiddenFloorRules.TryUnpackPickupIdAndAngleDeg(id, out pickupId, out angle) ||
                __instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null ||
                !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f || manager == null ||
                manager.Dungeon == null || !PickupObjectDatabase.HasInstance) {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            var katana = __instance.EnvironmentPickupPrefab(pickupId) as ComplexProjectileModifier;
            // The explosions run only if the prefab has chain data, at least one explosion and a
            // positive duration; the ack is 1 either way.
            if (katana != null && katana.AddsLinearChainExplosionOnKill &&
                katana.LinearChainExplosionData != null && katana.LCEChainNumExplosions > 0 &&
                katana.LCEChainDuration > 0f) {
                // The host runs the chain as a coroutine bound to the current floor counter and
                // the sender's slot, starting at the reported position along the unpacked angle.
                __instance.StartCoroutine(__instance.HostKatanaChainExplosionRoutine(
                    __instance.hostFloorCounter, slot, position,
                    BraveMathCollege.DegreesToVector(angle), katana));
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>Synced client: remembers which local gun last hit each synchronized enemy while its
        /// on-kill synergy was active, and when.</summary>
        private static void ClientOnKilledSynergyHitPostfix(OnKilledEnemySynergyProcessor __instance, Projectile __0,
                                                            SpeculativeRigidbody __1, bool __2) {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || __instance == null || __0 == null || __1 == null || __1.aiActor == null ||
                __1.aiActor.healthHaver == null) return;
            Gun possibleGun = __0.PossibleSourceGun;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // A hit counts as local only if the projectile's source gun is owned by the primary
            // player; the synergy check also requires that gun.
            bool localProjectile = local != null && possibleGun != null && possibleGun.CurrentOwner == local;
            bool synergyActive = localProjectile && possibleGun.OwnerHasSynergy(__instance.SynergyToCheck);
            int enemyId = 0; EnemyState enemy;
            if (p.TryFindEnemy(__1.aiActor.healthHaver, out enemyId, out enemy) && enemy.floor != p.myFloor) enemyId = 0;
            int gunId = possibleGun != null ? possibleGun.PickupObjectId : 0;
            if (!MasteryHiddenFloorRules.ShouldRecordClientOnKilledSynergyHit(
                    p.IsClient, p.sessionStarted, localProjectile, __2,
                    __instance.TriggersEvenOnJustDamagedEnemy, synergyActive, enemyId, gunId)) return;
            // A floor change clears both per-enemy maps before recording, so stale hits from the
            // last floor are dropped.
            if (p.clientOnKillSynergyFloor != p.myFloor) {
                p.clientOnKillSynergyFloor = p.myFloor;
                p.clientOnKillSynergyGunByEnemy.Clear();
                p.clientOnKillSynergyAtByEnemy.Clear();
            }
            // Later hits overwrite earlier ones, so each enemy keeps only the latest gun and the
            // time of that hit.
            p.clientOnKillSynergyGunByEnemy[enemyId] = gunId;
            p.clientOnKillSynergyAtByEnemy[enemyId] = Time.unscaledTime;
        }

        /// <summary>
        /// Returns the processor on the first projectile in the module that fires only on kills,
        /// skipping processors that also trigger on mere damage. It returns null for a null module,
        /// a null projectile list, or when no projectile has such a processor.
        /// </summary>
        private static OnKilledEnemySynergyProcessor FindOnKilledSynergyInModule(ProjectileModule mod) {
            if (mod == null || mod.projectiles == null) return null;
            for (int i = 0; i < mod.projectiles.Count; i++) {
                Projectile projectile = mod.projectiles[i];
                if (projectile == null) continue;
                OnKilledEnemySynergyProcessor processor = projectile.GetComponent<OnKilledEnemySynergyProcessor>();
                if (processor != null && !processor.TriggersEvenOnJustDamagedEnemy) return processor;
            }
            return null;
        }
    }
}
