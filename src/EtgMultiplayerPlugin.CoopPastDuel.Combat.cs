/*
 * Runs a free-for-all duel between co-op slots 0 to 3, tracked as bit masks of alive, connected,
 * participant and spectator slots. Projectile, sword-arc and beam attacks are tested against each
 * living opponent's slot position with segment-versus-box checks, and each hit becomes a
 * DuelPendingHit. A client sends each hit to its peer as an attack uplink. The host queues hits
 * into duelBatchHits or duelQueuedClientHits, and ApplyAuthoritativeDuelHit broadcasts a hit and
 * applies it. Blanks remove opposing shots inside their radius, and on the host they also mark
 * those shots so the remote-shot scan skips them. All-dead ties lead into overtime rounds, and the
 * duel camera follows dialogue speakers or a spectated slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BepInEx;
using Dungeonator;
using FullInspector;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only ever removes slots from coopPastDuelAliveMask and never adds them, then derives the
        /// spectator mask from the result. Slot 0 is the host's own primary player and is judged
        /// from coopPastDuelLocalDead or its health. Slots 1 to 3 are judged from connection state
        /// and then from the vitals their peers reported.
        /// </summary>
        private void RefreshHostAliveMaskFromVitals()
        {
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (CoopPastDuelRules.IsSlotInMask(coopPastDuelAliveMask, 0))
            {
                PlayerController p0 = (gm != null) ? gm.PrimaryPlayer : null;
                // Either signal is enough to remove slot 0: the local dead flag, or the health
                // component already reporting death.
                if (coopPastDuelLocalDead || (p0 != null && p0.healthHaver != null && p0.healthHaver.IsDead))
                    coopPastDuelAliveMask = CoopPastDuelRules.RemoveSlot(coopPastDuelAliveMask, 0);
            }
            for (int slot = 1; slot <= 3; slot++)
            {
                if (!CoopPastDuelRules.IsSlotInMask(coopPastDuelAliveMask, slot))
                    continue;
                // A disconnected slot is removed at once, even if its last reported vitals say it
                // is alive.
                if (!CoopSlotConnected(slot))
                {
                    coopPastDuelAliveMask = CoopPastDuelRules.RemoveSlot(coopPastDuelAliveMask, slot);
                    continue;
                }
                // For about one second after an overtime round starts, revived overtime slots keep
                // their alive bit, so stale vitals still showing them dead cannot knock them out
                // again.
                if (coopPastDuelOvertimeGraceUntil > 0f &&
                    Time.realtimeSinceStartup < coopPastDuelOvertimeGraceUntil &&
                    CoopPastDuelRules.IsSlotInMask(coopPastDuelOvertimeMask, slot))
                    continue;
                PlayerVitals v;
                // A slot with no vitals entry keeps its alive bit until vitals arrive.
                if (!playerVitals.TryGetValue(slot, out v) || v == null)
                    continue;
                // Bit 0 of flags is the Dead flag, and empty health with empty armor also counts
                // as dead. For example, health 0 with armor 0.5 stays alive, while health 0 with
                // armor 0 is removed.
                bool dead = (v.flags & 1) != 0 || (v.health <= 0f && v.armor <= 0f);
                if (dead)
                    coopPastDuelAliveMask = CoopPastDuelRules.RemoveSlot(coopPastDuelAliveMask, slot);
            }
            // Recomputed after every removal pass, so spectators always match the current alive
            // and connected masks.
            coopPastDuelSpectatorMask = CoopPastDuelWire.ComputeSpectatorMask(
                coopPastDuelAliveMask, coopPastDuelConnectedMask);
        }

        // ------------------------------------------------------------------ //
        // Duel hit application (host-authoritative net world model)
        // ------------------------------------------------------------------ //

        private void ApplyAuthoritativeDuelHit(DuelPendingHit hit)
        {
            // The hit is broadcast to all peers before it is applied locally.
            byte[] packet = CoopPastDuelWire.BuildHit(
                ++coopPastDuelSequence, coopPastDuelRound, coopPastDuelAliveMask,
                coopPastDuelParticipantMask, coopPastDuelConnectedMask,
                hit.Attacker, hit.Target, hit.ShotId, hit.Damage, hit.DamageTypes,
                hit.Direction.x, hit.Direction.y, hit.HitPoint.x, hit.HitPoint.y,
                hit.AttackKind, hit.HitStep, WireRevision);
            // A null packet from BuildHit skips only the broadcast, and the hit is still applied
            // locally below.
            if (packet != null)
                BroadcastWorldPacket(packet);

            // Target 0 is the host's own player, so it takes real damage here. For any other slot
            // the host only plays the hurt presentation.
            if (hit.Target == 0)
                ApplyLocalDuelDamage(hit.Damage, hit.Direction, (CoreDamageTypes)hit.DamageTypes);
            else
                TriggerRemoteHurtPresentation(hit.Target);
        }

        /// <summary>
        /// Applies a duel hit to the local primary player, capped at half a heart. It does nothing
        /// if there is no player or health component, or if the local player is already marked
        /// dead.
        /// </summary>
        private void ApplyLocalDuelDamage(float damage, Vector2 direction, CoreDamageTypes damageTypes)
        {
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = (gm != null) ? gm.PrimaryPlayer : null;
            if (player == null || player.healthHaver == null || coopPastDuelLocalDead)
                return;

            // Cap the applied damage to half a heart per hit.
            float appliedDamage = Mathf.Min(damage, 0.5f);
            // For example, a raw damage of 3 becomes 0.5, while 0.25 passes through unchanged. The
            // source name identifies duel damage to the health component.
            player.healthHaver.ApplyDamage(appliedDamage, direction, "CoopPastDuel",
                damageTypes, DamageCategory.Normal, false, null, false);
        }

        /// <summary>All co-op players dead in the same round: a winner-less tie. If at least two
        /// tied players are still connected, a fresh round starts with only them alive. A single
        /// remaining tied player wins by forfeit; with none left the match ends without a winner.</summary>
        private void StartOvertimeRound(byte overtimeResetMask)
        {
            // Tied players who have since disconnected are dropped. For example, a reset mask of
            // 0b1011 with a connected mask of 0b0011 leaves 0b0011, which is two players, so a new
            // round starts.
            byte aliveMask = (byte)(overtimeResetMask & coopPastDuelConnectedMask);
            if (CoopPastDuelRules.BitCount(aliveMask) < 2)
            {
                // Exactly one tied player left means a forfeit win for that lowest, and only, set
                // slot.
                if (CoopPastDuelRules.BitCount(aliveMask) == 1)
                {
                    // One tied-round player is still here and everyone else left: a win
                    // by forfeit, settled through the normal outro.
                    EnterDuelPhaseOutro(CoopPastDuelRules.LowestSlot(aliveMask));
                    return;
                }
                // With no tied player still connected, phase 4 with winner -1 records a match that
                // ends without a winner before settlement runs.
                coopPastDuelPhase = 4;
                coopPastDuelWinner = -1;
                TriggerCoopPastFinalSettlement();
                return;
            }

            // The round counter goes up before the masks are rewritten, so packets sent from here
            // on carry the new round number.
            coopPastDuelRound++;
            coopPastDuelAliveMask = aliveMask;
            coopPastDuelSpectatorMask = CoopPastDuelWire.ComputeSpectatorMask(
                coopPastDuelAliveMask, coopPastDuelConnectedMask);
            // Opens the one-second grace window that RefreshHostAliveMaskFromVitals checks before
            // trusting vitals for overtime slots.
            coopPastDuelOvertimeGraceUntil = Time.realtimeSinceStartup + 1f;
            // A winner-less tie means every tied player died this round, so the
            // overtime round restores all of them - clear each one's Dead bit
            // and top a zero-health player up to 1 HP so they stand up into
            // the fight. Slots not in the tie mask are never resurrected.
            for (int slot = 1; slot <= 3; slot++)
            {
                // The loop covers slots 1 to 3 only, and slots outside the reset mask keep their
                // vitals as they are.
                if (!CoopPastDuelRules.IsSlotInMask(aliveMask, slot)) continue;
                PlayerVitals v;
                if (!playerVitals.TryGetValue(slot, out v) || v == null) continue;
                // Clears only bit 0, the Dead flag, and leaves the other flag bits as they were.
                v.flags = (byte)(v.flags & ~1);
                // A slot with positive armor keeps its health value. Only a fully empty slot is
                // raised to 1 HP.
                if (v.health <= 0f && v.armor <= 0f) v.health = 1f;
            }
            LogBoth("COOP-PAST-FFA: all-dead tie -> overtime round " + coopPastDuelRound
                + " resetMask=0x" + aliveMask.ToString("X"));
            // The true argument and the reset mask mark this fight phase as an overtime round for
            // these slots.
            EnterDuelPhaseFight(true, aliveMask);
        }

        /// <summary>
        /// Puts the local player back into a fresh fighting state for an overtime round. It turns
        /// off active items and clears their cooldowns, clears the fire and poison meters and all
        /// active effects, and recovers from pit falls. It also clears level goop and all
        /// projectiles, restores health or armor and ammo, guarantees two blanks, and moves the
        /// player to a duel spawn point.
        /// </summary>
        private void ResetLocalPlayerForOvertime(PlayerController player)
        {
            if (player == null) return;

            if (player.activeItems != null)
            {
                for (int i = 0; i < player.activeItems.Count; i++)
                {
                    PlayerItem item = player.activeItems[i];
                    if (item == null) continue;
                    // An active item has ForceAsExtant turned off, and any exception from that is
                    // swallowed. Every non-null item has its cooldowns cleared, whether active or
                    // not.
                    if (item.IsCurrentlyActive) { try { item.ForceAsExtant = false; } catch { } }
                    item.ClearCooldowns();
                }
            }
            player.CurrentFireMeterValue = 0f;
            player.CurrentPoisonMeterValue = 0f;
            // The effect list is read through a reflected field. If the field or its value is
            // missing, no effects are removed.
            List<GameActorEffect> effects = DuelActiveEffectsField != null
                ? DuelActiveEffectsField.GetValue(player) as List<GameActorEffect> : null;
            if (effects != null)
            {
                // Walks backwards so the indices still to be visited stay valid if RemoveEffect
                // shrinks this same list.
                for (int i = effects.Count - 1; i >= 0; i--)
                {
                    GameActorEffect e = effects[i];
                    if (e != null) player.RemoveEffect(e);
                }
            }
            RecoverCoopPitFall(player);
            // Goop data for the whole level is cleared, not just the arena, and only when the goop
            // position map exists.
            if (DeadlyDeadlyGoopManager.allGoopPositionMap != null) DeadlyDeadlyGoopManager.ClearPerLevelData();
            ClearAllDuelProjectilesLocally();
            if (player.healthHaver != null)
            {
                // Lifting CursedMaximum first removes any curse cap before healing. The Robot
                // character gets 6 armor instead of a full heal.
                player.healthHaver.CursedMaximum = float.MaxValue;
                if (player.characterIdentity == PlayableCharacters.Robot) player.healthHaver.Armor = 6f;
                else player.healthHaver.FullHeal();
            }
            if (player.inventory != null && player.inventory.AllGuns != null)
            {
                for (int i = 0; i < player.inventory.AllGuns.Count; i++)
                {
                    Gun gun = player.inventory.AllGuns[i];
                    // Guns with infinite ammo are skipped. Every other gun gains its full adjusted
                    // maximum, which refills it.
                    if (gun != null && !gun.InfiniteAmmo) gun.GainAmmo(gun.AdjustedMaxAmmo);
                }
            }
            // A player already holding more than two blanks keeps them all.
            player.Blanks = Mathf.Max(player.Blanks, 2);
            // Uses the participant mask rather than the alive mask to choose the spawn, so all
            // participants' spawn positions are taken into account.
            PlaceLocalPlayerAtSafeDuelSpawn(coopPastDuelParticipantMask);
        }

        /// <summary>
        /// Destroys every projectile in the scene, not just duel shots. It walks backwards in case
        /// DieInAir removes entries from AllProjectiles during the loop.
        /// </summary>
        private static void ClearAllDuelProjectilesLocally()
        {
            if (StaticReferenceManager.AllProjectiles == null) return;
            for (int i = StaticReferenceManager.AllProjectiles.Count - 1; i >= 0; i--)
            {
                Projectile p = StaticReferenceManager.AllProjectiles[i];
                if (p != null) p.DieInAir(true, false, false, true);
            }
        }

        // ------------------------------------------------------------------ //
        // Local shot tracking (authoritative clients / host live players)
        // ------------------------------------------------------------------ //

        private void TrackCoopPastDuelShadowProjectile(Projectile projectile)
        {
            // Registers a local projectile for duel hit tracking, but only while fighting and only
            // once per projectile.
            if (!CoopPastDuelFighting() || projectile == null || duelLocalProjectiles.ContainsKey(projectile))
                return;
            // Beam projectiles are excluded because beams are sampled separately by
            // CoopPastDuelBeamFramePostfix.
            if (projectile.GetComponent<BeamController>() != null)
                return;

            // Synthetic ids come from the same counter used for sword swings, so a sword swing and
            // a projectile never share an id.
            AddLocalDuelProjectile(projectile, ++coopPastDuelLocalSyntheticShotId);
        }

        /// <summary>
        /// Stores tracking state for one projectile: its shot id, its starting position as the
        /// previous sample, how many extra targets it may pierce, and its base damage at the moment
        /// it is registered.
        /// </summary>
        private void AddLocalDuelProjectile(Projectile projectile, uint shotId)
        {
            PierceProjModifier pierce = projectile.GetComponent<PierceProjModifier>();
            // Pierces are unlimited if the projectile survives rigidbody collisions, or if it has
            // a beast-mode-level-one pierce modifier that may penetrate actors. Otherwise a
            // penetrating modifier gives its penetration count, and anything else gives 0. With
            // penetration 2, the scan hits three targets before the shot is consumed.
            int pierces = projectile.BulletScriptSettings.surviveRigidbodyCollisions
                || (pierce != null && !pierce.preventPenetrationOfActors
                    && pierce.BeastModeLevel == PierceProjModifier.BeastModeStatus.BEAST_MODE_LEVEL_ONE)
                ? int.MaxValue
                : (pierce != null && !pierce.preventPenetrationOfActors ? pierce.penetration : 0);
            // Sprite center is preferred over the transform position, matching the position rule
            // used by the scan and by blank clearing.
            Vector2 pos = projectile.sprite != null ? projectile.sprite.WorldCenter
                : projectile.transform.position.XY();
            duelLocalProjectiles[projectile] = new DuelTrackedProjectile
            {
                ShotId = shotId,
                Projectile = projectile,
                PreviousPos = pos,
                HasPrevious = true,
                RemainingPierces = pierces,
                DuelHitsDealt = 0,
                BaseDamage = projectile.ModifiedDamage
            };
        }

        /// <summary>
        /// Sweeps each tracked local projectile from its last sampled position to its current one
        /// and turns box intersections with living opponents into hits. When sendToHost is true the
        /// hits go to the host as uplinks. Otherwise they go into duelBatchHits for the host's own
        /// batch. Nothing happens while the local slot is dead.
        /// </summary>
        private void ScanLocalDuelProjectilesAndReport(bool sendToHost)
        {
            int authoritativeSlot = CoopPastLocalSlot();
            if (!CoopPastDuelRules.IsSlotInMask(coopPastDuelAliveMask, authoritativeSlot))
                return;

            // Shots already known from localPlayerShots are adopted using their frame id as the
            // shot id, instead of a synthetic id.
            foreach (KeyValuePair<Projectile, PlayerShot> kvp in localPlayerShots)
            {
                if (kvp.Key != null && kvp.Value != null && !duelLocalProjectiles.ContainsKey(kvp.Key))
                    AddLocalDuelProjectile(kvp.Key, kvp.Value.frame.id);
            }

            List<Projectile> removeList = null;
            List<DuelTargetCandidate> hitCandidates = new List<DuelTargetCandidate>(4);
            foreach (KeyValuePair<Projectile, DuelTrackedProjectile> kvp in duelLocalProjectiles)
            {
                Projectile projectile = kvp.Key;
                DuelTrackedProjectile tracked = kvp.Value;
                // Destroyed or inactive projectiles are collected and removed after the loop,
                // because the dictionary cannot be changed while it is being enumerated.
                if (projectile == null || !projectile.gameObject.activeInHierarchy)
                {
                    if (removeList == null) removeList = new List<Projectile>();
                    removeList.Add(projectile);
                    continue;
                }

                Vector2 cur = projectile.sprite != null ? projectile.sprite.WorldCenter
                    : projectile.transform.position.XY();
                // A segment from the last scan position to now catches fast shots that cross a
                // hitbox between two scans.
                Vector2 prev = tracked.HasPrevious ? tracked.PreviousPos : cur;
                tracked.PreviousPos = cur;
                tracked.HasPrevious = true;

                hitCandidates.Clear();
                for (int slot = 0; slot <= 3; slot++)
                {
                    if (slot == authoritativeSlot || !CoopPastDuelRules.IsSlotInMask(coopPastDuelAliveMask, slot))
                        continue;
                    if (tracked.HitSlots.Contains(slot)) continue; // one hit per player per projectile
                    Vector2 center;
                    if (!TryGetDuelSlotPosition(slot, out center)) continue;
                    float t;
                    // t gives how far along this segment the box is met. It is used below to order
                    // the targets.
                    if (CoopPastDuelRules.SegmentHitsBoxT(prev.x, prev.y, cur.x, cur.y, center.x, center.y,
                        CoopPastDuelHitboxHalfWidth, CoopPastDuelHitboxHalfHeight, out t))
                        hitCandidates.Add(new DuelTargetCandidate { Slot = slot, T = t, Center = center });
                }
                if (hitCandidates.Count == 0) continue;

                // Targets are processed in the order the shot reaches them along its path, so
                // piercing spends its budget on the nearer targets first.
                hitCandidates.Sort((a, b) => a.T.CompareTo(b.T));
                bool consumed = false;
                for (int k = 0; k < hitCandidates.Count; k++)
                {
                    DuelTargetCandidate candidate = hitCandidates[k];
                    tracked.HitSlots.Add(candidate.Slot);
                    // Damage scales with how many duel hits this projectile has already dealt,
                    // using the game's pierce damage scaling. A scaling table of { 1f } is used
                    // when the game manager is missing.
                    float duelDamage = ChallengeFriendlyFireRules.PlayerHitDamage(tracked.BaseDamage,
                        tracked.DuelHitsDealt > 0, tracked.DuelHitsDealt,
                        GameManager.HasInstance && GameManager.Instance != null
                            ? GameManager.Instance.PierceDamageScaling : new float[] { 1f });
                    // A zero or negative result falls back to half a heart, so a registered hit
                    // always does damage.
                    if (duelDamage <= 0f) duelDamage = 0.5f;
                    tracked.DuelHitsDealt++;

                    // Direction falls back from the movement over this scan, to the projectile's
                    // own direction, to world right, so Normalize never sees a zero vector.
                    Vector2 direction = cur - prev;
                    if (direction.sqrMagnitude < 0.0001f)
                        direction = projectile.Direction;
                    if (direction.sqrMagnitude < 0.0001f)
                        direction = Vector2.right;
                    direction.Normalize();

                    DuelPendingHit hit = new DuelPendingHit
                    {
                        Attacker = authoritativeSlot, Target = candidate.Slot, ShotId = tracked.ShotId,
                        Damage = duelDamage,
                        DamageTypes = (int)projectile.damageTypes,
                        Direction = direction, HitPoint = candidate.Center,
                        AttackKind = 0, HitStep = 0u
                    };
                    // Each hit is sent or queued before the pierce check, so the hit that uses up
                    // the projectile is still reported.
                    if (sendToHost) SendClientDuelAttackUplink(hit); else duelBatchHits.Add(hit);

                    // Trace with RemainingPierces 1: the first hit lowers it to 0, and the second
                    // hit finds 0, marks the shot consumed and stops. An int.MaxValue budget is
                    // never decremented.
                    if (tracked.RemainingPierces == 0) { consumed = true; break; } // exhausted
                    if (tracked.RemainingPierces != int.MaxValue) tracked.RemainingPierces--;
                }
                if (consumed)
                {
                    // The consumed projectile is destroyed in flight, and its entry is dropped
                    // with the others after the loop.
                    projectile.DieInAir(false, true);
                    if (removeList == null) removeList = new List<Projectile>();
                    removeList.Add(projectile);
                }
            }

            if (removeList != null)
                for (int i = 0; i < removeList.Count; i++)
                    duelLocalProjectiles.Remove(removeList[i]);
        }

        /// <summary>
        /// Host-side sweep over teammates' visual shots. The 64-bit key holds the owner slot in its
        /// high half and the shot id in its low half. Shots from dead owners and shots already
        /// ended by a blank are skipped. Each scan produces at most one hit per shot, at the
        /// nearest target along the path, with a fixed half-heart damage and no damage types.
        /// </summary>
        private void ScanHostRemoteTeammateShots()
        {
            List<DuelTargetCandidate> hitCandidates = new List<DuelTargetCandidate>(4);
            foreach (KeyValuePair<ulong, PlayerShot> kvp in teammateShots)
            {
                PlayerShot shot = kvp.Value;
                if (shot == null || shot.visual == null)
                    continue;
                // For example, the key 0x0000000200000007 gives attacker 2 and id 7.
                int attacker = (int)(kvp.Key >> 32);
                uint id = (uint)(kvp.Key & 0xFFFFffffUL);
                if (!CoopPastDuelRules.IsSlotInMask(coopPastDuelAliveMask, attacker))
                    continue;
                if (duelBlankTerminatedShots.Contains(kvp.Key)) continue;

                DuelRemoteShotState state;
                // Per-shot sweep state is created the first time a shot is seen. Entries are
                // removed here only by blank clearing.
                if (!duelRemoteShotStates.TryGetValue(kvp.Key, out state))
                {
                    state = new DuelRemoteShotState();
                    duelRemoteShotStates[kvp.Key] = state;
                }
                Vector2 cur = shot.visual.WorldCenter;
                Vector2 prev = state.HasPrevious ? state.PreviousPos : cur;
                state.PreviousPos = cur;
                state.HasPrevious = true;

                hitCandidates.Clear();
                for (int target = 0; target <= 3; target++)
                {
                    if (target == attacker || !CoopPastDuelRules.IsSlotInMask(coopPastDuelAliveMask, target)) continue;
                    if (state.HitSlots.Contains(target)) continue;
                    Vector2 center;
                    if (!TryGetDuelSlotPosition(target, out center)) continue;
                    float t;
                    if (CoopPastDuelRules.SegmentHitsBoxT(prev.x, prev.y, cur.x, cur.y, center.x, center.y,
                        CoopPastDuelHitboxHalfWidth, CoopPastDuelHitboxHalfHeight, out t))
                        hitCandidates.Add(new DuelTargetCandidate { Slot = target, T = t, Center = center });
                }
                if (hitCandidates.Count == 0)
                    continue;

                hitCandidates.Sort((a, b) => a.T.CompareTo(b.T));
                // Only the earliest target is taken per scan. Targets already hit are excluded, so
                // a later scan can still hit a different target.
                DuelTargetCandidate candidate = hitCandidates[0];
                state.HitSlots.Add(candidate.Slot);
                Vector2 direction = cur - prev;
                // A shot that has not moved gets world right as its direction.
                Vector2 dir = direction.sqrMagnitude > 0.0001f
                    ? (cur - prev).normalized : Vector2.right;
                duelBatchHits.Add(new DuelPendingHit
                {
                    Attacker = attacker, Target = candidate.Slot, ShotId = id,
                    Damage = 0.5f, DamageTypes = 0,
                    Direction = dir, HitPoint = candidate.Center,
                    AttackKind = 0, HitStep = 0u
                });
            }
        }

        /// <summary>
        /// Harmony-style postfix on a gun's melee arc that reports duel hits from the local primary
        /// player's swing. A target counts as hit when it lies within the arc radius plus the
        /// hitbox half-width and within the allowed angle of the gun's current facing. Clients send
        /// each hit to their peer, and the host queues it into duelQueuedClientHits.
        /// </summary>
        public static void CoopPastDuelSwordArcPostfix(Gun __instance, Vector2 arcOrigin, float arcAngle,
            float arcRadius, float overrideDamage, List<SpeculativeRigidbody> alreadyHit)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.CoopPastDuelFighting() || __instance == null)
                return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.PrimaryPlayer == null || __instance.CurrentOwner != gm.PrimaryPlayer)
                return;
            int attackerSlot = plugin.CoopPastLocalSlot();
            if (!CoopPastDuelRules.IsSlotInMask(plugin.coopPastDuelAliveMask, attackerSlot))
                return;

            uint shotId;
            // Repeated calls that pass the same alreadyHit list object share one shot id, so a
            // single swing keeps one id across all its calls.
            if (alreadyHit != null && System.Object.ReferenceEquals(alreadyHit, plugin.duelLastSwordSlashToken)
                && plugin.duelLastSwordSlashShotId != 0u)
            {
                shotId = plugin.duelLastSwordSlashShotId;
            }
            else
            {
                // A new id per swing from the synthetic shot counter.
                shotId = ++plugin.coopPastDuelLocalSyntheticShotId;
                plugin.duelLastSwordSlashToken = alreadyHit;
                plugin.duelLastSwordSlashShotId = shotId;
            }
            // A positive override damage is used as it is. Otherwise a swing does half a heart.
            float damage = overrideDamage > 0f
                ? overrideDamage : 0.5f;
            // Compared as squared distances. For example, an arc radius of 2 with a half-width of
            // 0.5 allows targets up to 2.5 units from the arc origin, a squared distance of 6.25.
            float maxDistanceSqr = (arcRadius + CoopPastDuelHitboxHalfWidth)
                * (arcRadius + CoopPastDuelHitboxHalfWidth);
            // arcAngle is used as the allowed deviation to each side, with at least 65 degrees. An
            // arc of 45 is widened to 65 either way.
            float halfArcAngle = Mathf.Max(arcAngle, 65f);
            float ownerFacingAngle = __instance.CurrentAngle;
            for (int slot = 0; slot <= 3; slot++)
            {
                if (slot == attackerSlot || !CoopPastDuelRules.IsSlotInMask(plugin.coopPastDuelAliveMask, slot))
                    continue;
                Vector2 center;
                if (!plugin.TryGetDuelSlotPosition(slot, out center))
                    continue;
                Vector2 delta = center - arcOrigin;
                if (delta.sqrMagnitude > maxDistanceSqr)
                    continue;
                float actorAngle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
                // DeltaAngle wraps across ±180, so facing 170 and a target at -170 differ by only
                // 20 degrees.
                if (Mathf.Abs(Mathf.DeltaAngle(ownerFacingAngle, actorAngle)) > halfArcAngle)
                    continue;
                DuelPendingHit hit = new DuelPendingHit
                {
                    Attacker = attackerSlot,
                    Target = slot,
                    ShotId = shotId,
                    Damage = damage,
                    DamageTypes = 0,
                    Direction = delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector2.right,
                    HitPoint = center,
                    AttackKind = 1, // melee slash
                    HitStep = 0u
                };
                if (plugin.IsClient)
                    plugin.SendClientDuelAttackUplink(hit);
                else
                    plugin.duelQueuedClientHits.Add(hit);
            }
        }

        /// <summary>
        /// Harmony-style postfix run for each frame of a beam. While the local player's beam is
        /// firing, it samples the beam's bone polyline at most once per 0.1 seconds of unscaled
        /// time per beam instance. It reports one hit for each living opponent whose hitbox crosses
        /// any segment of that polyline.
        /// </summary>
        public static void CoopPastDuelBeamFramePostfix(BasicBeamController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.CoopPastDuelFighting() || __instance == null)
                return;
            if (__instance.State != BasicBeamController.BeamState.Firing)
                return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.PrimaryPlayer == null || __instance.Owner != gm.PrimaryPlayer)
                return;
            int attackerSlot = plugin.CoopPastLocalSlot();
            if (!CoopPastDuelRules.IsSlotInMask(plugin.coopPastDuelAliveMask, attackerSlot))
                return;

            int instKey = __instance.GetInstanceID();
            float now = Time.unscaledTime;
            float previousStepAt;
            if (plugin.duelBeamLastStepAt.TryGetValue(instKey, out previousStepAt) && now - previousStepAt < 0.1f)
                return; // at most one sample per ~100ms of the SAME live beam
            plugin.duelBeamLastStepAt[instKey] = now;

            uint stepIndex;
            // A missing entry leaves stepIndex at 0, so the first sample of a beam is step 1.
            // HitStep carries this number so samples from the same beam stay distinct.
            plugin.duelBeamStepCounter.TryGetValue(instKey, out stepIndex);
            stepIndex++;
            plugin.duelBeamStepCounter[instKey] = stepIndex;

            IList bones = DuelBeamBonesField != null
                ? DuelBeamBonesField.GetValue(__instance) as IList : null;
            // Bones are read through reflection. The step counter has already advanced even when
            // this early return is taken.
            if (bones == null || bones.Count < 2 || DuelBeamGetBonePositionMethod == null)
                return;
            // Keeps the low 31 bits of the instance id and sets bit 30. For example, instance id 5
            // gives 0x40000005.
            uint shotId = (uint)((instKey & 0x7fffffff) | 0x40000000);

            Vector2[] points = new Vector2[bones.Count];
            for (int i = 0; i < bones.Count; i++)
                points[i] = (Vector2)DuelBeamGetBonePositionMethod.Invoke(__instance, new object[] { bones[i] });

            for (int target = 0; target <= 3; target++)
            {
                if (target == attackerSlot || !CoopPastDuelRules.IsSlotInMask(plugin.coopPastDuelAliveMask, target))
                    continue;
                Vector2 center;
                if (!plugin.TryGetDuelSlotPosition(target, out center))
                    continue;
                bool hit = false;
                Vector2 segStart = points[0];
                // Walks consecutive bone pairs, and the first segment that touches the hitbox is
                // enough.
                for (int p = 1; p < points.Length; p++)
                {
                    Vector2 segEnd = points[p];
                    if (CoopPastDuelRules.SegmentHitsBox(segStart.x, segStart.y, segEnd.x, segEnd.y,
                        center.x, center.y,
                        CoopPastDuelHitboxHalfWidth, CoopPastDuelHitboxHalfHeight))
                    {
                        hit = true;
                        break;
                    }
                    segStart = segEnd;
                }
                if (!hit)
                    continue;
                // The hit direction comes from the beam as a whole, not from the segment that
                // touched the target.
                Vector2 dir = __instance.Direction.sqrMagnitude > 0.0001f
                    ? __instance.Direction.normalized : Vector2.right;
                DuelPendingHit packet = new DuelPendingHit
                {
                    Attacker = attackerSlot, Target = target, ShotId = shotId, Damage = 0.5f,
                    DamageTypes = __instance.projectile != null ? (int)__instance.projectile.damageTypes : 0,
                    Direction = dir,
                    HitPoint = center,
                    AttackKind = 2, // beam
                    HitStep = stepIndex
                };
                if (plugin.IsClient)
                    plugin.SendClientDuelAttackUplink(packet);
                else
                    plugin.duelQueuedClientHits.Add(packet);
            }
        }
        /// <summary>
        /// Client-only uplink of one hit to the manual peer. It uses its own attack sequence
        /// counter and the current round number.
        /// </summary>
        private void SendClientDuelAttackUplink(DuelPendingHit hit)
        {
            if (!IsClient || !HasManualPeer)
                return;
            byte[] packet = CoopPastDuelWire.BuildAttack(++coopPastDuelLocalAttackSeq, coopPastDuelRound,
                hit.Attacker, hit.Target, hit.ShotId, hit.Damage, hit.DamageTypes,
                hit.Direction.x, hit.Direction.y, hit.HitPoint.x, hit.HitPoint.y,
                hit.AttackKind, hit.HitStep, WireRevision);
            if (packet != null)
                SendWorldPacket(packet, manualPeer);
        }

        private void RegisterCoopPastDuelBlanker(SilencerInstance silencer, int blankerSlot)
        {
            // Slots outside 0 to 3 are ignored. Registering the same silencer again replaces its
            // slot.
            if (silencer == null || blankerSlot < 0 || blankerSlot > 3)
                return;
            duelBlankerSlots[silencer] = blankerSlot;
        }

        /// <summary>
        /// Postfix for a blank's range effect. The blanker slot is looked up from the registry
        /// using the current silencer instance. If there is no entry, the local slot is used when
        /// the user is the local primary player, and that choice is cached for the silencer. A
        /// blank with no known blanker clears nothing.
        /// </summary>
        public static void CoopPastDuelBlankRangePostfix(Vector2 centerPoint, float radius, PlayerController user)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.CoopPastDuelFighting())
                return;
            SilencerInstance silencer = activeHandleSilenceInstance;
            int blankerSlot = -1;
            if (silencer == null || !plugin.duelBlankerSlots.TryGetValue(silencer, out blankerSlot))
            {
                blankerSlot = -1;
                GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
                if (user != null && gm != null && gm.PrimaryPlayer != null && user == gm.PrimaryPlayer)
                {
                    blankerSlot = plugin.CoopPastLocalSlot();
                    if (silencer != null)
                        plugin.duelBlankerSlots[silencer] = blankerSlot;
                }
            }
            if (blankerSlot < 0)
                return;
            plugin.ClearCoopPastDuelProjectilesInBlank(blankerSlot, centerPoint, radius);
        }

        /// <summary>
        /// Removes opposing shots inside the blank radius. The boundary is included, since only
        /// positions strictly beyond r2 are skipped. Removed shots are erased from the tracking
        /// collections after each loop, and on the host their keys go into duelBlankTerminatedShots
        /// so ScanHostRemoteTeammateShots ignores them.
        /// </summary>
        private void ClearCoopPastDuelProjectilesInBlank(int blankerSlot, Vector2 centerPoint, float radius)
        {
            float r2 = radius * radius;
            int localSlot = CoopPastLocalSlot();
            // The blanker's own local shots survive. Only a blank from another slot clears this
            // peer's tracked projectiles.
            if (localSlot != blankerSlot)
            {
                List<Projectile> kill = null;
                foreach (KeyValuePair<Projectile, DuelTrackedProjectile> kvp in duelLocalProjectiles)
                {
                    Projectile p = kvp.Key;
                    // Projectiles that are immune to blanks are left alone.
                    if (p == null || !p.gameObject.activeInHierarchy || p.ImmuneToBlanks)
                        continue;
                    Vector2 pos = p.sprite != null ? p.sprite.WorldCenter : p.transform.position.XY();
                    if ((pos - centerPoint).sqrMagnitude > r2)
                        continue;
                    if (!IsClient)
                        duelBlankTerminatedShots.Add(PlayerShotKey(localSlot, kvp.Value.ShotId));
                    p.DieInAir(true, false, false, true);
                    if (kill == null) kill = new List<Projectile>();
                    kill.Add(p);
                }
                if (kill != null)
                    for (int i = 0; i < kill.Count; i++)
                        duelLocalProjectiles.Remove(kill[i]);
            }

            List<ulong> removeKeys = null;
            foreach (KeyValuePair<ulong, PlayerShot> kvp in teammateShots)
            {
                int owner = (int)(kvp.Key >> 32);
                // Shots owned by the blanker are kept, whoever owns the peer running this code.
                if (owner == blankerSlot)
                    continue;
                PlayerShot shot = kvp.Value;
                if (shot == null || shot.visual == null)
                    continue;
                Vector2 pos = shot.visual.WorldCenter;
                if ((pos - centerPoint).sqrMagnitude > r2)
                    continue;
                if (!IsClient)
                    duelBlankTerminatedShots.Add(kvp.Key);
                // The visual object is destroyed, and removing the dictionary entries below stops
                // any further sweeps of this shot.
                if (shot.visual.gameObject != null)
                    UnityEngine.Object.Destroy(shot.visual.gameObject);
                if (removeKeys == null) removeKeys = new List<ulong>();
                removeKeys.Add(kvp.Key);
            }
            if (removeKeys != null)
            {
                for (int i = 0; i < removeKeys.Count; i++)
                {
                    teammateShots.Remove(removeKeys[i]);
                    duelRemoteShotStates.Remove(removeKeys[i]);
                }
            }
        }

        /// <summary>
        /// Drives the camera by duel phase. In phases 1 and 3 it locks onto the dialogue speaker's
        /// slot, or the arena center if that slot has no position. In phase 2 a local spectator
        /// follows a spectated slot, while a living fighter gets normal camera control back. Other
        /// phases leave the camera as it is.
        /// </summary>
        private void UpdateDuelCamera()
        {
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            CameraController cam = gm != null ? gm.MainCameraController : null;
            if (cam == null) return;

            if (coopPastDuelPhase == 1 || coopPastDuelPhase == 3)
            {
                Vector2 focus = coopPastDuelArenaCenter;
                Vector2 slotPos;
                if (TryGetDuelSlotPosition(coopPastDuelDialogueSpeaker, out slotPos))
                    focus = slotPos;
                cam.SetManualControl(true, true);
                cam.OverridePosition = new Vector3(focus.x, focus.y, cam.transform.position.z);
                coopPastDuelCameraManual = true;
            }
            else if (coopPastDuelPhase == 2)
            {
                if (!coopPastDuelLocalSpectator)
                {
                    ReleaseCoopPastDuelCamera();
                    return;
                }

                // Tab or the right mouse button switches to the next spectator target, and so does
                // the current target leaving the alive mask.
                if (Input.GetKeyDown(KeyCode.Tab) || Input.GetMouseButtonDown(1)
                    || !CoopPastDuelRules.IsSlotInMask(coopPastDuelAliveMask, coopPastDuelSpectateTarget))
                    PickNextSpectatorTarget();

                Vector2 pos;
                // If the target has no position this frame, the camera keeps its last override.
                if (TryGetDuelSlotPosition(coopPastDuelSpectateTarget, out pos))
                {
                    cam.SetManualControl(true, true);
                    cam.OverridePosition = new Vector3(pos.x, pos.y, cam.transform.position.z);
                    coopPastDuelCameraManual = true;
                }
            }
        }
    }
}
