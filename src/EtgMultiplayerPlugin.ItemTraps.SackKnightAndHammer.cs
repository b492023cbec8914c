/*
 * Keeps item effects that a co-op client runs locally in step with the host. Harmony hooks on the
 * client catch the local player's ghost blank, hungry-bullet eats, reload auras, sack knight
 * attacks, hammer strikes and trailed spawns. Each one becomes a queued enemy hit or a custom
 * environment trap request tagged with a direction byte. On the host, matching prefixes on the
 * trap-apply method recognise their byte, check the sending slot, its floor and its distance,
 * apply the effect, and answer with an environment ack. Continuous damage is buffered per enemy in
 * caller-owned dictionaries, and goop and poison definitions are cached in static fields.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Configuration;
using Dungeonator;
using FullSerializer;
using HutongGames.PlayMaker;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Emits a local micro-blank of radius 3 at the player's centre after the patched player
        /// method runs. Network ghosts and players with IsGhost are skipped first. The final
        /// decision is left to ShouldEmitLocalMicroBlank, which receives the session flag, the
        /// blank-replay flag, whether this instance is the primary player and the radius.
        /// </summary>
        private static void PlayerGhostBlankPostfix(PlayerController __instance)
        {
            var mod = Instance;
            if (mod == null || __instance == null) return;
            if (IsNetworkGhost(__instance) || __instance.IsGhost) return;
            // A downed co-op player must not emit the micro-blank.
            if (mod.localDowned) return;
            PlayerController lp = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool isLocal = lp != null && __instance == lp;
            if (!MasteryHiddenFloorRules.ShouldEmitLocalMicroBlank(
                    mod.sessionStarted, mod.replayingBlank, isLocal, true, 3f))
                return;
            // The 3f radius here matches the one passed to the rules check above, so change both
            // together.
            mod.EmitLocalBlank(__instance.CenterPosition, 3f, 0.25f, false, false, false, "GhostBlank");
        }
        /// <summary>
        /// Runs before the hungry modifier handles bullet __0, so values read here describe the
        /// state before this eat. When the gate agrees, the host is asked to remove the eaten enemy
        /// bullet by its network projectile id.
        /// </summary>
        private static void ClientHungryEatBulletPrefix(HungryProjectileModifier __instance, Projectile __0)
        {
            var mod = Instance;
            if (mod == null || __instance == null || __0 == null) return;
            // Read in the prefix so the original method cannot have already changed it; the gate
            // receives its negation. A missing reflection field counts as not sated.
            bool satedBefore = HungrySatedField != null && (bool)HungrySatedField.GetValue(__instance);
            Projectile owner = HungryProjectileField != null ? HungryProjectileField.GetValue(__instance) as Projectile : null;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // Only the local player's own hungry projectile may forward eats.
            bool isLocalCompanion = owner != null && local != null && owner.Owner == local;
            uint pid = 0;
            // TryGetValue leaves pid at 0 when the bullet has no network id, and the gate receives
            // that 0.
            mod.remoteProjectileIds.TryGetValue(__0, out pid);
            if (!MasteryHiddenFloorRules.ShouldSendClientHungryEatBulletRequest(
                    mod.IsClient, mod.sessionStarted, !satedBefore, isLocalCompanion,
                    __0.Owner is AIActor, pid))
                return;

            // The network projectile id travels as the request id, together with the bullet's
            // position and direction byte 208.
            mod.SendCustomEnvironmentTrapRequest((int)pid, __0.transform.position.XY(), 208, 0);
        }

        /// <summary>
        /// Host handler for 208 requests. It returns true, letting the original trap-apply method
        /// run, for anything it does not recognise or when not hosting. Otherwise it always returns
        /// false after sending exactly one ack.
        /// </summary>
        private static bool ApplyHungryEatBulletTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id, int slot, uint txn, PeerHandle source,
            UnityEngine.Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsHungryEatBulletTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 208, id))
                return true;

            // The request is rejected with ack 3 if the slot is down, the peer is unknown or has
            // no position, the peer is on another floor, or the peer is farther than 64 units from
            // the reported point (4096 is 64 squared). Example: a peer at (0,0) and a request at
            // (50,40) gives 2500+1600=4100, which is rejected.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out Peer p) ||
                p == null || !p.hasPos || p.floor != __instance.hostFloorCounter ||
                ((Vector2)p.netPos - position).sqrMagnitude > 4096f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0);
                return false;
            }

            // Only a non-player-owned host projectile within 8 units (64 is 8 squared) of the
            // reported point is destroyed, so a stale id cannot remove a bullet elsewhere or a
            // player's shot.
            if (__instance.hostProjectiles.TryGetValue((uint)id, out NetworkProjectile np) && np != null &&
                np.projectile != null && !(np.projectile.Owner is PlayerController) &&
                (position - np.projectile.transform.position.XY()).sqrMagnitude <= 64f)
            {
                np.projectile.DieInAir(false, true, true, false);
            }

            // Ack 1 is sent even when no matching projectile was found, for example when it had
            // already died.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0);
            return false;
        }

        /// <summary>
        /// Spreads per-frame aura damage over time. For each live replica target strictly inside
        /// the radius, frameDamage is added to that enemy's pending total. The total is sent
        /// through QueueEnemyHit only when ShouldFlushAuraAccumulatedDamage agrees, given the
        /// total, the time since that enemy's last flush and the limits 1, 0.2 and 0.05. Callers
        /// own trackedFloor and both dictionaries, so each aura keeps its own buffer. The return
        /// value tells whether any target was in range.
        /// </summary>
        private bool AccumulateAndFlushReplicaAuraDamage(
            RoomHandler room,
            Vector2 center,
            float radius,
            float frameDamage,
            CoreDamageTypes damageTypes,
            ref int trackedFloor,
            Dictionary<int, float> pendingDamage,
            Dictionary<int, float> lastFlushAt)
        {
            if (room == null || radius <= 0f) return false;
            // Enemy ids belong to a floor, so entering a new floor drops all pending damage and
            // flush times from the old one.
            if (trackedFloor != myFloor)
            {
                trackedFloor = myFloor;
                pendingDamage.Clear();
                lastFlushAt.Clear();
            }

            List<AIActor> targets = PlayerReplicaRoomTargets(room, clientItemReplicaTargets);
            float r2 = radius * radius;
            float now = Time.unscaledTime;
            bool any = false;
            for (int i = 0; i < targets.Count; i++)
            {
                AIActor enemy = targets[i];
                if (enemy == null || enemy.healthHaver == null || enemy.healthHaver.IsDead) continue;
                // The check uses a strict less-than, so an enemy exactly on the radius is outside.
                if ((enemy.CenterPosition - center).sqrMagnitude >= r2) continue;
                // This is set before the damage check, so an aura with zero damage still reports
                // enemies in range; callers use that for ignites and stealth.
                any = true;
                if (frameDamage <= 0f) continue;
                if (!TryFindEnemy(enemy.healthHaver, out int enemyId, out EnemyState st) || st.floor != myFloor)
                    continue;

                // Example: 10 damage per second at 60 frames per second adds about 0.167 per
                // frame, so six frames reach 1.0.
                if (!pendingDamage.TryGetValue(enemyId, out float accumulated)) accumulated = 0f;
                accumulated += frameDamage;
                // With no earlier flush, the default of -999 makes the elapsed time very large for
                // the first check.
                if (!lastFlushAt.TryGetValue(enemyId, out float lastFlush)) lastFlush = -999f;
                if (MasteryHiddenFloorRules.ShouldFlushAuraAccumulatedDamage(
                        accumulated, now - lastFlush, 1f, 0.2f, 0.05f))
                {
                    pendingDamage[enemyId] = 0f;
                    lastFlushAt[enemyId] = now;
                    // The whole accumulated amount goes out as one hit with no knockback
                    // direction, after the pending total has been reset above.
                    QueueEnemyHit(enemyId, st, accumulated, Vector2.zero, damageTypes, DamageCategory.Normal, false, null, false, 32, 0f);
                }
                else
                {
                    // An unflushed remainder stays here even if the enemy leaves the radius. It is
                    // cleared only by a later flush or a floor change.
                    pendingDamage[enemyId] = accumulated;
                }
            }
            return any;
        }

        /// <summary>
        /// Takes over the reload aura's per-frame work on a client in a session, returning false to
        /// skip the original. It updates the indicator radius, feeds damage into the client reload
        /// buffers and throttles ignite requests. Outside a client session, or when the gun cannot
        /// be read, it returns true and the original runs.
        /// </summary>
        private static bool ClientAuraOnReloadPrefix(AuraOnReloadModifier __instance)
        {
            var mod = Instance;
            if (mod == null || !mod.IsClient || !mod.sessionStarted || __instance == null)
                return true;

            Gun gun = AuraOnReloadGunField != null ? AuraOnReloadGunField.GetValue(__instance) as Gun : null;
            if (gun == null) return true;
            PlayerController owner = gun.CurrentOwner as PlayerController;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // When the gun belongs to someone other than the local player, or the owner has no
            // room, the original is still skipped and nothing is done.
            if (owner == null || owner != local || owner.CurrentRoom == null) return false;

            bool useRadius = __instance.HasRadiusSynergy && owner.HasActiveBonusSynergy(__instance.RadiusSynergy, false);
            float radius = useRadius ? __instance.RadiusSynergyRadius : __instance.AuraRadius;
            HeatIndicatorController indicator = AuraOnReloadIndicatorField != null
                ? AuraOnReloadIndicatorField.GetValue(__instance) as HeatIndicatorController : null;
            if (indicator != null)
                indicator.CurrentRadius = radius;

            // Example: 20 damage per second with a 0.016 s frame gives 0.32 damage for this frame.
            float frameDamage = __instance.DamagePerSecond * BraveTime.DeltaTime;
            bool any = mod.AccumulateAndFlushReplicaAuraDamage(
                owner.CurrentRoom,
                owner.CenterPosition,
                radius,
                frameDamage,
                __instance.damageTypes,
                ref mod.clientReloadAuraFloor,
                mod.clientReloadAuraPendingDamage,
                mod.clientReloadAuraLastFlushAt);
            if (any)
            {
                // The owner loses stealth only when an enemy was in range and the aura either
                // ignites or deals damage.
                if (__instance.IgnitesEnemies || frameDamage > 0f)
                    owner.DidUnstealthyAction();
            }

            // Igniting auras ask the host to ignite, at most 2.5 times per second.
            float now = Time.unscaledTime;
            // Time.unscaledTime ignores time scale, so the throttle is counted in real seconds.
            float sinceIg = now - mod.clientReloadAuraIgniteLastSentAt;
            if (MasteryHiddenFloorRules.ShouldSendClientAuraOnReloadIgniteRequest(
                    mod.IsClient, mod.sessionStarted, true,
                    __instance.IgnitesEnemies && __instance.IgniteEffect != null, any,
                    gun.PickupObjectId, sinceIg, 0.4f))
            {
                mod.clientReloadAuraIgniteLastSentAt = now;
                // Byte 206 marks the synergy radius and 207 the base radius. The host passes both
                // bytes to IsAuraOnReloadIgniteTrapRequest, which gives back useRadius.
                byte dir = useRadius ? (byte)206 : (byte)207;
                // The gun's pickup id is the request id; the host looks up the aura settings from
                // that prefab.
                mod.SendCustomEnvironmentTrapRequest(gun.PickupObjectId, owner.CenterPosition, dir, 0);
            }
            return false;
        }

        /// <summary>
        /// Host handler for ignite requests. It applies the prefab aura's ignite effect to normal,
        /// living, present enemies in the room that are strictly inside the radius around the
        /// reported point. The radius comes from the host's prefab; the client only chooses the
        /// synergy flag, and that flag counts only when the prefab has the synergy.
        /// </summary>
        private static bool ApplyAuraOnReloadIgniteTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id, int slot, uint txn, PeerHandle source,
            UnityEngine.Vector2 position, byte direction)
        {
            bool useRadius;
            if (__instance == null || !MasteryHiddenFloorRules.IsAuraOnReloadIgniteTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 207, 206, id, out useRadius))
                return true;

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out Peer p) ||
                p == null || !p.hasPos || p.floor != __instance.hostFloorCounter ||
                ((UnityEngine.Vector2)p.netPos - position).sqrMagnitude > 4096f ||
                gm == null || gm.Dungeon == null ||
                !PickupObjectDatabase.HasInstance)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0);
                return false;
            }

            PickupObject pickup = __instance.EnvironmentPickupPrefab(id);
            AuraOnReloadModifier aura = pickup != null ? pickup.GetComponent<AuraOnReloadModifier>() : null;
            // If the position lies in no room, the room is taken from the peer through
            // RemoteRoomAt.
            RoomHandler room = gm.Dungeon.data != null
                ? (gm.Dungeon.data.GetAbsoluteRoomFromPosition(position.ToIntVector2(VectorConversions.Round))
                   ?? RemoteRoomAt(p, gm.Dungeon))
                : null;
            if (aura != null && aura.IgnitesEnemies && aura.IgniteEffect != null && room != null)
            {
                float radius = useRadius && aura.HasRadiusSynergy ? aura.RadiusSynergyRadius : aura.AuraRadius;
                float r2 = radius * radius;
                List<AIActor> enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (enemies != null)
                {
                    for (int i = 0; i < enemies.Count; i++)
                    {
                        AIActor enemy = enemies[i];
                        if (enemy == null || !enemy.IsNormalEnemy || enemy.healthHaver == null ||
                            enemy.healthHaver.IsDead || enemy.IsGone) continue;
                        if ((enemy.CenterPosition - position).sqrMagnitude >= r2) continue;
                        enemy.ApplyEffect(aura.IgniteEffect);
                    }
                }
            }

            // Ack 1 is sent even when the prefab has no aura or nothing was ignited.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0);
            return false;
        }

        /// <summary>
        /// Picks the attack damage for the knight's current form. PEASANT shares the squire value,
        /// and every form without its own case falls to the squire value. The commander and holy
        /// forms divide their value by 3; for example, 30 becomes 10. The Battle Standard
        /// multiplier is applied last when the owner has that item flag.
        /// </summary>
        private static float ComputeSackKnightAttackDamage(
            SackKnightAttackBehavior behavior,
            SackKnightController knight,
            PlayerController companionOwner)
        {
            float dmg;
            switch (knight.CurrentForm)
            {
                case SackKnightController.SackKnightPhase.PEASANT:
                case SackKnightController.SackKnightPhase.SQUIRE:
                    dmg = behavior.SquireAttackDamage;
                    break;
                case SackKnightController.SackKnightPhase.HEDGE_KNIGHT:
                    dmg = behavior.HedgeKnightAttackDamage;
                    break;
                case SackKnightController.SackKnightPhase.KNIGHT:
                    dmg = behavior.KnightAttackDamage;
                    break;
                case SackKnightController.SackKnightPhase.KNIGHT_LIEUTENANT:
                    dmg = behavior.KnightLieutenantAttackDamage;
                    break;
                case SackKnightController.SackKnightPhase.KNIGHT_COMMANDER:
                    dmg = behavior.KnightCommanderAttackDamage / 3f;
                    break;
                case SackKnightController.SackKnightPhase.HOLY_KNIGHT:
                    dmg = behavior.HolyKnightAttackDamage / 3f;
                    break;
                case SackKnightController.SackKnightPhase.MECHAJUNKAN:
                    dmg = behavior.MechAttackDamage;
                    break;
                default:
                    dmg = behavior.SquireAttackDamage;
                    break;
            }

            if (companionOwner != null && PassiveItem.IsFlagSetForCharacter(companionOwner, typeof(BattleStandardItem)))
                dmg *= BattleStandardItem.BattleStandardCompanionDamageMultiplier;
            return dmg;
        }

        /// <summary>
        /// Forwards a sack knight attack made on the client. The private actor and controller are
        /// read through reflection. After the gate agrees, the commander, holy and angelic forms
        /// deal area damage of radius 2.5 around the knight. Other forms deal one hit to the
        /// current target, with the knight's velocity as direction.
        /// </summary>
        private static void ClientSackKnightDoAttackPostfix(SackKnightAttackBehavior __instance)
        {
            var mod = Instance;
            if (mod == null || !mod.IsClient || !mod.sessionStarted || __instance == null) return;

            AIActor actor = BehaviorBaseAiActorField != null
                ? BehaviorBaseAiActorField.GetValue(__instance) as AIActor : null;
            SackKnightController knight = SackKnightControllerField != null
                ? SackKnightControllerField.GetValue(__instance) as SackKnightController : null;
            if (actor == null || knight == null || actor.specRigidbody == null) return;

            PlayerController owner = actor.CompanionOwner;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool isLocal = owner != null && owner == local;

            SpeculativeRigidbody tgt = actor.TargetRigidbody;
            // A target must be enabled, collide with others and have health, and, if it is an AI
            // actor, must not be gone.
            bool hasEnemyTarget = tgt != null && tgt.enabled && tgt.CollideWithOthers &&
                                  tgt.healthHaver != null &&
                                  (tgt.aiActor == null || !tgt.aiActor.IsGone);

            float dmg = ComputeSackKnightAttackDamage(__instance, knight, owner);
            if (!MasteryHiddenFloorRules.ShouldForwardClientSackKnightAttack(
                    mod.IsClient, mod.sessionStarted, isLocal, hasEnemyTarget, dmg))
                return;

            // Caches the poison effect on the client too, so ResolveSackKnightPoisonEffect can
            // skip its database search.
            if (__instance.PoisonEffectForTrashSynergy != null && cachedSackKnightPoisonEffect == null)
                cachedSackKnightPoisonEffect = __instance.PoisonEffectForTrashSynergy;

            if (knight.CurrentForm == SackKnightController.SackKnightPhase.KNIGHT_COMMANDER ||
                knight.CurrentForm == SackKnightController.SackKnightPhase.HOLY_KNIGHT ||
                knight.CurrentForm == SackKnightController.SackKnightPhase.ANGELIC_KNIGHT)
            {
                if (owner.CurrentRoom != null)
                    mod.QueueClientRoomReplicaDamage(owner.CurrentRoom, actor.specRigidbody.UnitCenter,
                        2.5f, dmg, CoreDamageTypes.None, false, null);
                return;
            }

            // Only enemies in the enemy-state table for the current floor receive the forwarded
            // hit.
            if (mod.TryFindEnemy(tgt.healthHaver, out int id, out EnemyState st) && st.floor == mod.myFloor)
            {
                Vector2 toward = actor.specRigidbody.Velocity;
                mod.QueueEnemyHit(id, st, dmg, toward, CoreDamageTypes.None, DamageCategory.Normal, false, null, false, 32, 0f);
                // With synergy 73, a poison request with byte 205 follows, carrying the enemy id;
                // the id must be positive.
                if (owner.HasActiveBonusSynergy((CustomSynergyType)73, false) && id > 0)
                    mod.SendCustomEnvironmentTrapRequest(id, tgt.UnitCenter, 205, 0);
            }
        }

        /// <summary>
        /// Returns the cached poison effect if there is one. Otherwise it takes the first
        /// BulletStatusEffectItem in the pickup database that applies damage over time, and caches
        /// it. A null result is not cached, so the search runs again on each call until something
        /// is found.
        /// </summary>
        private static GameActorHealthEffect ResolveSackKnightPoisonEffect()
        {
            if (cachedSackKnightPoisonEffect != null)
                return cachedSackKnightPoisonEffect;

            if (PickupObjectDatabase.HasInstance && PickupObjectDatabase.Instance != null &&
                PickupObjectDatabase.Instance.Objects != null)
            {
                for (int i = 0; i < PickupObjectDatabase.Instance.Objects.Count; i++)
                {
                    BulletStatusEffectItem bse = PickupObjectDatabase.Instance.Objects[i] as BulletStatusEffectItem;
                    if (bse != null && bse.AppliesDamageOverTime && bse.HealthModifierEffect != null)
                    {
                        cachedSackKnightPoisonEffect = bse.HealthModifierEffect;
                        return cachedSackKnightPoisonEffect;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Host handler for 205. Unlike the other handlers, it checks that the target enemy exists
        /// on the host floor and is alive, and it does no distance check. When no poison effect can
        /// be resolved, it still sends ack 1.
        /// </summary>
        private static bool ApplySackKnightPoisonTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id, int slot, uint txn, PeerHandle source,
            UnityEngine.Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsSackKnightPoisonTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 205, id))
                return true;

            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out Peer p) ||
                p == null || !p.hasPos || p.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(id, out EnemyState st) ||
                st == null || st.floor != __instance.hostFloorCounter ||
                st.actor == null || st.actor.healthHaver == null || st.actor.healthHaver.IsDead)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0);
                return false;
            }

            GameActorHealthEffect poison = ResolveSackKnightPoisonEffect();
            if (poison != null)
                st.actor.ApplyEffect(poison);

            __instance.SendEnvironmentAck(source, 1, txn, id, 0);
            return false;
        }

        /// <summary>
        /// Runs once when a hammer strike starts. It caches the fire goop and forwards
        /// InitialDamage one time as fire area damage in the room. The radius is DamageRadius times
        /// the private input scale, which is 1 when that field cannot be read. Example: a radius of
        /// 3 with a scale of 1.5 gives 4.5.
        /// </summary>
        private static void ClientHammerOfDawnStartPostfix(HammerOfDawnController __instance)
        {
            var mod = Instance;
            if (mod == null || __instance == null) return;

            if (__instance.FireGoop != null && cachedHammerFireGoop == null)
                cachedHammerFireGoop = __instance.FireGoop;

            PlayerController owner = HammerOwnerField != null ? HammerOwnerField.GetValue(__instance) as PlayerController : null;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool isLocal = owner != null && owner == local;
            bool disposed = HammerHasDisposedField != null && (bool)HammerHasDisposedField.GetValue(__instance);
            float inputScale = HammerInputScaleField != null ? (float)HammerInputScaleField.GetValue(__instance) : 1f;
            float radius = __instance.DamageRadius * inputScale;
            if (!MasteryHiddenFloorRules.ShouldForwardClientHammerOfDawnDamage(
                    mod.IsClient, mod.sessionStarted, isLocal, disposed,
                    __instance.InitialDamage, radius))
                return;

            Vector2 center = __instance.transform.position.XY();
            // When the centre lies in no room, the owner's current room is used.
            RoomHandler room = center.GetAbsoluteRoom() ?? owner.CurrentRoom;
            if (room != null)
                mod.QueueClientRoomReplicaDamage(room, center, radius,
                    __instance.InitialDamage, CoreDamageTypes.Fire, false, null);
        }

        /// <summary>
        /// Runs each frame while the hammer is active. Damage per second times the frame time goes
        /// into the hammer's own accumulation buffers. Separately, fire goop at the scaled goop
        /// radius is requested from the host under a time throttle. Here isLocal also requires the
        /// private projectile field to be set.
        /// </summary>
        private static void ClientHammerOfDawnUpdatePostfix(HammerOfDawnController __instance)
        {
            var mod = Instance;
            if (mod == null || __instance == null) return;

            if (__instance.FireGoop != null && cachedHammerFireGoop == null)
                cachedHammerFireGoop = __instance.FireGoop;

            PlayerController owner = HammerOwnerField != null ? HammerOwnerField.GetValue(__instance) as PlayerController : null;
            Projectile proj = HammerProjectileField != null ? HammerProjectileField.GetValue(__instance) as Projectile : null;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool isLocal = owner != null && owner == local && proj != null;
            bool disposed = HammerHasDisposedField != null && (bool)HammerHasDisposedField.GetValue(__instance);
            float inputScale = HammerInputScaleField != null ? (float)HammerInputScaleField.GetValue(__instance) : 1f;
            float radius = __instance.DamageRadius * inputScale;

            Vector2 center = __instance.transform.position.XY();
            if (MasteryHiddenFloorRules.ShouldForwardClientHammerOfDawnDamage(
                    mod.IsClient, mod.sessionStarted, isLocal, disposed,
                    __instance.DamagePerSecond, radius))
            {
                RoomHandler room = center.GetAbsoluteRoom() ?? owner.CurrentRoom;
                mod.AccumulateAndFlushReplicaAuraDamage(
                    room,
                    center,
                    radius,
                    __instance.DamagePerSecond * BraveTime.DeltaTime,
                    CoreDamageTypes.Fire,
                    ref mod.clientHammerAuraFloor,
                    mod.clientHammerPendingDamage,
                    mod.clientHammerLastFlushAt);
            }

            // Fire goop is requested from the host at most every 150 ms.
            float goopRadius = __instance.FireGoopRadius * inputScale;
            float now = Time.unscaledTime;
            float sinceGoop = now - mod.clientHammerGoopLastSentAt;
            if (MasteryHiddenFloorRules.ShouldSendClientHammerOfDawnGoopRequest(
                    mod.IsClient, mod.sessionStarted, isLocal, disposed,
                    __instance.FireGoop != null, goopRadius, sinceGoop,
                    0.15f))
            {
                mod.clientHammerGoopLastSentAt = now;
                // The goop radius travels in the request's id argument. The host turns it back
                // into a clamped radius with DecodeClampedCompanionIgniteRadius.
                int encR = MasteryHiddenFloorRules.EncodeCompanionIgniteRadius(goopRadius);
                mod.SendCustomEnvironmentTrapRequest(encR, center, 204, 0);
            }
        }

        /// <summary>
        /// Finds a fire goop to use on the host, where no hammer may have started. It tries, in
        /// order: the cache, then any loaded HammerOfDawnController (FindObjectsOfTypeAll also
        /// returns inactive objects), then the first goop-dropping DirectionalAttackActiveItem
        /// whose goop can be ignited. The first hit is cached; null is not.
        /// </summary>
        private static GoopDefinition ResolveHammerFireGoopDefinition()
        {
            if (cachedHammerFireGoop != null)
                return cachedHammerFireGoop;

            HammerOfDawnController[] live = Resources.FindObjectsOfTypeAll<HammerOfDawnController>();
            for (int i = 0; i < live.Length; i++)
            {
                if (live[i] != null && live[i].FireGoop != null)
                {
                    cachedHammerFireGoop = live[i].FireGoop;
                    return cachedHammerFireGoop;
                }
            }

            if (PickupObjectDatabase.HasInstance && PickupObjectDatabase.Instance != null &&
                PickupObjectDatabase.Instance.Objects != null)
            {
                for (int i = 0; i < PickupObjectDatabase.Instance.Objects.Count; i++)
                {
                    DirectionalAttackActiveItem d = PickupObjectDatabase.Instance.Objects[i] as DirectionalAttackActiveItem;
                    if (d != null && d.doesGoop && d.goopDefinition != null && d.goopDefinition.CanBeIgnited)
                    {
                        cachedHammerFireGoop = d.goopDefinition;
                        return cachedHammerFireGoop;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Host handler for 204. After the peer checks, it draws a goop circle at the reported
        /// point with the decoded, clamped radius. Ack 1 is sent even when no goop definition was
        /// found.
        /// </summary>
        private static bool ApplyHammerOfDawnGoopTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id, int slot, uint txn, PeerHandle source,
            UnityEngine.Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsHammerOfDawnGoopTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                    direction, 204, id))
                return true;

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out Peer p) ||
                p == null || !p.hasPos || p.floor != __instance.hostFloorCounter ||
                ((Vector2)p.netPos - position).sqrMagnitude > 4096f ||
                gm == null || gm.Dungeon == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0);
                return false;
            }

            GoopDefinition goop = ResolveHammerFireGoopDefinition();
            if (goop != null)
            {
                float r = MasteryHiddenFloorRules.DecodeClampedCompanionIgniteRadius(id);
                DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(goop).AddGoopCircle(
                    position, r, -1, true, -1);
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0);
            return false;
        }

        /// <summary>
        /// Saves the incoming by-reference position before the original method moves it. Harmony
        /// hands __state to the matching postfix.
        /// </summary>
        private static void ClientComplexTrailedSpawnsPrefix(ref Vector2 __1, out Vector2 __state)
        {
            __state = __1;
        }

        /// <summary>
        /// Compares the saved position with the one the original left in __1 to find the distance
        /// stepped. Along that step, it queues replica damage of 5 in radius 0.75 at each spawn
        /// point. Points are spaced TrailedObjectSpawnDistance apart and shifted by (-0.5,-1).
        /// </summary>
        private static void ClientComplexTrailedSpawnsPostfix(ComplexProjectileModifier __instance, Projectile __0, ref Vector2 __1, Vector2 __state)
        {
            var mod = Instance;
            if (mod == null || __instance == null || __0 == null) return;

            PlayerController owner = ComplexProjPlayerField != null ? ComplexProjPlayerField.GetValue(__instance) as PlayerController : null;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool isLocalShot = owner != null && owner == local && __0.Owner == local;
            float stepDist = Vector2.Distance(__state, __1);
            if (!MasteryHiddenFloorRules.ShouldForwardClientComplexTrailDamage(
                    mod.IsClient, mod.sessionStarted, isLocalShot,
                    __instance.TrailedObjectSpawnDistance, stepDist))
                return;

            RoomHandler room = owner.CurrentRoom ?? __1.GetAbsoluteRoom();
            if (room == null) return;

            Vector2 delta = __1 - __state;
            float spacing = __instance.TrailedObjectSpawnDistance;
            // The count is rounded and held between 1 and 16. Example: a 3.2 step with spacing 1
            // gives 3 points, at 1, 2 and 3 units from the saved position.
            int n = Mathf.Min(16, Mathf.Max(1, Mathf.RoundToInt(stepDist / spacing)));
            // A zero-length step falls back to pointing right, so normalizing never divides by
            // zero.
            Vector2 dir = delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector2.right;
            for (int i = 1; i <= n; i++)
            {
                Vector2 spawn = __state + dir * (spacing * i);
                mod.QueueClientRoomReplicaDamage(room, spawn + new Vector2(-0.5f, -1f), 0.75f,
                    5f, CoreDamageTypes.None, false, null);
            }
        }

        /// <summary>
        /// Credits a kill to the local Bloodthirst item when the enemy was hit recently on this
        /// floor. The private kill counter and requirement are read and written through reflection.
        /// When the count reaches the requirement it resets to 0. Only if the player is below full
        /// health does it heal half a heart, raise the requirement by the per-heal amount up to the
        /// cap, and play effects. At full health the counter still resets, but the requirement
        /// stays the same.
        /// </summary>
        private void TryCreditClientBloodthirstKill(PlayerController local, int enemyId)
        {
            if (local == null || enemyId <= 0 || clientBloodthirstFloor != myFloor)
                return;
            Bloodthirst b = local.GetComponent<Bloodthirst>();
            if (b == null || !clientBloodthirstHitAt.TryGetValue(enemyId, out float hitAt))
                return;
            // The hit record is removed before the time window is checked, so each hit can credit
            // at most one kill.
            clientBloodthirstHitAt.Remove(enemyId);
            if (!MasteryHiddenFloorRules.ShouldCreditClientBloodthirstKill(
                    true, true, Time.unscaledTime - hitAt, 2f))
                return;
            if (BloodthirstKillsField == null || BloodthirstRequiredField == null)
                return;

            int kills = (int)BloodthirstKillsField.GetValue(b) + 1;
            int required = (int)BloodthirstRequiredField.GetValue(b);
            // Example: 4 kills with 5 required becomes 5 of 5, so kills resets to 0. If the player
            // is hurt, the requirement becomes min(cap, 5 + the added amount).
            if (kills >= required)
            {
                kills = 0;
                if (local.healthHaver != null && local.healthHaver.GetCurrentHealthPercentage() < 1f)
                {
                    local.healthHaver.ApplyHealing(0.5f);
                    if (GameManager.HasInstance && GameManager.Instance.BloodthirstOptions != null)
                    {
                        BloodthirstSettings opts = GameManager.Instance.BloodthirstOptions;
                        required = Mathf.Min(opts.NumKillsRequiredCap,
                            required + opts.NumKillsAddedPerHealthGained);
                    }
                    GameObject fab = BraveResources.Load<GameObject>(
                        "Global VFX/VFX_Healing_Sparkles_001", ".prefab");
                    if (fab != null)
                        local.PlayEffectOnActor(fab, Vector3.zero, true, false, false);
                    AkSoundEngine.PostEvent("Play_OBJ_med_kit_01", b.gameObject);
                }
            }
            // Both fields are written back on every path that gets here, including when the count
            // only went up.
            BloodthirstKillsField.SetValue(b, kills);
            BloodthirstRequiredField.SetValue(b, required);
        }
    }
}
