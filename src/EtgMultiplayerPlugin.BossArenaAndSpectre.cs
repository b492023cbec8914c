/*
 * Keeps client-side boss encounters in step with the host: it bounds the local player's vertical
 * movement in some synced boss arenas, caps the blank radius while a synced boss is active,
 * destroys local bullets caught by a spinning synced Gunjurer, and mirrors Spectre teleport
 * phases. For the Spectre, the host polls each enemy's teleport state by reflection into a ledger
 * and broadcasts changes as 24-byte world packets. The client keeps the newest revision per enemy
 * id in a view and applies it each frame to the gun, shadows and haunting copies. Each per-frame
 * tick that sets shared state (the movement-restrictor subscription, the camera focus, the static
 * blank limiter) has a Clear counterpart that undoes it once its conditions lapse. Harmony hooks
 * on spice-count reads are also installed here, beside SpiceLootCount, which yields the session's
 * shared spice stage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilt every frame from the current candidates. It picks at most one boss whose arena
        /// rule applies, stores the resulting Y bounds in fields, and keeps
        /// ClientBossArenaMovementRestrictor attached to the local player's rigidbody while any
        /// bound exists.
        /// </summary>
        private void TickClientBossArenaPlay(GameManager gm)
        {
            // ready is false when there are no candidates, so play stays null and the restrictor,
            // torch marker and camera focus are all released below.
            bool ready = clientBossPlayCandidates.Count > 0 && IsClient && sessionStarted &&
                gm != null && !gm.IsLoadingLevel && !gm.IsPaused && !clientBossIntro;
            PlayerController play = ready ? gm.PrimaryPlayer : null;
            // A ghost, dead or roomless player gets no arena bounds; clearing here also detaches
            // the restrictor from the previous body.
            if (play == null || IsNetworkGhost(play) || play.healthHaver == null ||
                !play.healthHaver.IsAlive || play.specRigidbody == null ||
                play.CurrentRoom == null || play.CurrentRoom.area == null)
            {
                ClearClientBossArenaPlay();
                return;
            }

            RoomHandler room = play.CurrentRoom;
            // When the host reports an active boss frame in this room, a candidate whose
            // ParentRoom is another room still counts, so an arena can apply before the mirrored
            // actor's room is set.
            bool syncedBossFrame = HasActiveBossFrameInRoom(room);
            bool syncedBossBar = HasActiveBossHealthBarInRoom(room);
            bool hasMin = false, hasMax = false, agunimArena = false;
            int minY = 0, maxY = 0;
            // The loop ends at the first candidate that yields a rule (break); candidates that do
            // not qualify fall through with continue.
            foreach (ClientBossPlayCandidate candidate in clientBossPlayCandidates.Values)
            {
                EnemyState state = candidate.state;
                if (state.actor == null || state.floor != myFloor ||
                    !state.actor.gameObject.activeInHierarchy || state.actor.healthHaver == null ||
                    state.actor.healthHaver.IsDead || state.actor.IsGone) continue;
                AIActor actor = state.actor;
                if (actor.ParentRoom != room && !syncedBossFrame) continue;
                if (candidate.dragun != null)
                {
                    // The Dragun rule also needs a synced health bar; without it this candidate is
                    // skipped and the loop tries the next one.
                    if (!syncedBossBar) continue;
                    hasMin = true;
                    // Tile rows are scaled by 16 into the same pixel units the Agunim branch gets
                    // from UnitToPixel. With basePosition.y 10, the floor bound is (10 +
                    // HallHeight) * 16 + 8.
                    minY = (room.area.basePosition.y + DraGunRoomPlaceable.HallHeight) * 16 + 8;
                    hasMax = true;
                    // The top bound is the room's last tile row: base y 10 and height 40 give (10
                    // + 40 - 1) * 16 = 784.
                    maxY = (room.area.basePosition.y + room.area.dimensions.y - 1) * 16;
                    break;
                }
                AgunimIntroDoer agunim = candidate.agunim;
                if (agunim != null)
                {
                    // An Agunim candidate without a synced boss frame is skipped entirely, so no
                    // camera focus is taken for it.
                    if (syncedBossFrame)
                    {
                        agunimArena = true;
                        if (gm.MainCameraController != null && gm.MainCameraController.Camera != null)
                        {
                            hasMin = true;
                            // The lower bound is the bottom edge of the game viewport at its
                            // horizontal centre, converted to pixels and raised by 20, so it moves
                            // with the camera.
                            minY = PhysicsEngine.UnitToPixel(BraveUtility.ViewportToWorldpoint(
                                new Vector2(0.5f, 0f), ViewportType.Game).y) + 20;
                        }
                        // Torch collision is switched off once per room; the stored room prevents
                        // repeating the component scan every frame.
                        if (!object.ReferenceEquals(clientAgunimTorchesClearedRoom, room))
                        {
                            clientAgunimTorchesClearedRoom = room;
                            List<TorchController> torches = room.GetComponentsInRoom<TorchController>();
                            if (torches != null)
                            {
                                for (int t = 0; t < torches.Count; t++)
                                    if (torches[t] != null && torches[t].specRigidbody != null)
                                        torches[t].specRigidbody.CollideWithOthers = false;
                            }
                        }
                        // The original PreventAimLook is saved before it is overwritten, and the
                        // applied flag keeps the focus point from being added more than once;
                        // ReleaseClientAgunimCameraFocus is the counterpart.
                        if (agunim.cameraPoint != null && gm.MainCameraController != null && !clientAgunimCameraApplied)
                        {
                            clientAgunimSavedPreventAimLook = gm.MainCameraController.PreventAimLook;
                            gm.MainCameraController.PreventAimLook = true;
                            gm.MainCameraController.AddFocusPoint(agunim.cameraPoint);
                            clientAgunimFocusPoint = agunim.cameraPoint;
                            clientAgunimCameraApplied = true;
                        }
                        break;
                    }
                    continue;
                }
                // The High Priest rule sets only a lower bound, at the room's first tile row plus
                // 8 pixels.
                if (candidate.highPriest != null && syncedBossFrame)
                {
                    hasMin = true;
                    minY = room.area.basePosition.y * 16 + 8;
                    break;
                }
            }
            // Any frame that did not reach the Agunim rule gives back the camera focus taken
            // earlier.
            if (!agunimArena) ReleaseClientAgunimCameraFocus();
            // No bound means no restriction, so the restrictor is detached rather than left active
            // with stale limits.
            if (!hasMin && !hasMax) { ClearClientBossArenaPlay(); return; }
            clientBossArenaHasMinY = hasMin; clientBossArenaMinY = minY;
            clientBossArenaHasMaxY = hasMax; clientBossArenaMaxY = maxY;
            // The handler is moved whenever the player's rigidbody changes, so exactly one body
            // carries the subscription and the old body is not left restricted.
            if (!object.ReferenceEquals(clientBossArenaBoundBody, play.specRigidbody))
            {
                if (clientBossArenaBoundBody != null)
                    clientBossArenaBoundBody.MovementRestrictor -= ClientBossArenaMovementRestrictor;
                clientBossArenaBoundBody = play.specRigidbody;
                clientBossArenaBoundBody.MovementRestrictor += ClientBossArenaMovementRestrictor;
            }
        }

        /// <summary>
        /// Undoes everything TickClientBossArenaPlay sets up; it can be called repeatedly, since
        /// each step checks or resets its own state.
        /// </summary>
        private void ClearClientBossArenaPlay()
        {
            if (clientBossArenaBoundBody != null)
            {
                clientBossArenaBoundBody.MovementRestrictor -= ClientBossArenaMovementRestrictor;
                clientBossArenaBoundBody = null;
            }
            clientBossArenaHasMinY = false;
            clientBossArenaHasMaxY = false;
            clientBossArenaMinY = 0;
            clientBossArenaMaxY = 0;
            // Forgetting the room lets torch collision be disabled again the next time an Agunim
            // arena is entered.
            clientAgunimTorchesClearedRoom = null;
            ReleaseClientAgunimCameraFocus();
        }

        // Cap the blank radius only while the host reports a blank limit and a synced boss
        // is active in the local room.
        private void TickClientBossBlankLimiter(GameManager gm)
        {
            // The host's blank-limit flag only counts if a boss packet arrived within the last 3
            // seconds of unscaled time, so a stale flag lapses even while paused time is frozen.
            bool want = IsClient && sessionStarted && gm != null && !gm.IsLoadingLevel && !gm.IsPaused
                && bossHostBlankLimited && (Time.unscaledTime - bossReceivedAt) <= 3f
                && gm.PrimaryPlayer != null && HasActiveBossFrameInRoom(gm.PrimaryPlayer.CurrentRoom);
            if (want)
            {
                // The static limiter is global to the game; the applied flag records that this
                // code set it so that only this code clears it.
                SilencerInstance.s_MaxRadiusLimiter = new float?(8f);
                clientBossBlankLimitApplied = true;
            }
            else if (clientBossBlankLimitApplied)
            {
                ClearClientBossBlankLimiter();
            }
        }

        // Restore the uncapped blank radius once the cap no longer applies.
        private void ClearClientBossBlankLimiter()
        {
            // Nothing is nulled unless this code applied the cap, leaving any limiter set
            // elsewhere untouched.
            if (!clientBossBlankLimitApplied) return;
            clientBossBlankLimitApplied = false;
            SilencerInstance.s_MaxRadiusLimiter = null;
        }

        // Destroy a local player's bullets that come within the bullet circle of one of our
        // synced Gunjurers while it is spinning.
        internal static bool IsWithinGunjurerCatchRadius(Vector2 bulletPos, Vector2 shootPoint, float catchRadius)
        {
            float dx = bulletPos.x - shootPoint.x;
            float dy = bulletPos.y - shootPoint.y;
            // Squared distances avoid a square root. With radius 2.5 the limit is 2.75, squared
            // 7.5625; a bullet offset by (2, 2) gives 8 and is not caught.
            float maxDistance = catchRadius + 0.25f;
            return dx * dx + dy * dy <= maxDistance * maxDistance;
        }

        /// <summary>
        /// Each frame, every catchable bullet fired by a local, non-ghost player is tested against
        /// each living spinning Gunjurer on this floor; the first one that catches it destroys it.
        /// </summary>
        private void TickClientGunjurerBulletAbsorb()
        {
            if (clientGunjurerSpins.Count == 0 || !IsClient || !sessionStarted || !GameManager.HasInstance) return;
            GameManager gm = GameManager.Instance;
            if (gm.IsLoadingLevel || gm.IsPaused) return;
            // Iterate backwards: DieInAir removes the bullet from AllProjectiles mid-loop.
            for (int i = StaticReferenceManager.AllProjectiles.Count - 1; i >= 0; i--)
            {
                Projectile p = StaticReferenceManager.AllProjectiles[i];
                if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy ||
                    !p.CanBeCaught || p.specRigidbody == null) continue;
                PlayerController owner = p.Owner as PlayerController;
                // Only bullets from the locally controlled player are absorbed here; ghost-owned
                // bullets are left to their own handling.
                if (owner == null || IsNetworkGhost(owner)) continue;
                Vector2 bulletPos = p.specRigidbody.UnitCenter;
                foreach (EnemyState state in clientGunjurerSpins.Values)
                {
                    AIActor actor = state.actor;
                    if (actor == null || state.floor != myFloor || !actor.gameObject.activeInHierarchy ||
                        actor.healthHaver == null || actor.healthHaver.IsDead || actor.IsGone) continue;
                    WizardSpinShootBehavior spin = FindBehavior<WizardSpinShootBehavior>(actor.behaviorSpeculator);
                    if (spin == null) continue;
                    // The centre falls back from the behaviour's ShootPoint to the rigidbody
                    // centre, then to the transform position.
                    Vector2 shootPoint = spin.ShootPoint != null
                        ? (Vector2)spin.ShootPoint.position
                        : (actor.specRigidbody != null
                            ? actor.specRigidbody.UnitCenter
                            : (Vector2)actor.transform.position);
                    // A zero or negative BulletCircleRadius falls back to 2.5 units.
                    float catchRadius = spin.BulletCircleRadius > 0f ? spin.BulletCircleRadius : 2.5f;
                    if (IsWithinGunjurerCatchRadius(bulletPos, shootPoint, catchRadius))
                    {
                        p.DieInAir(true, false, true, false);
                        // The bullet is gone, so testing the remaining Gunjurers is pointless.
                        break;
                    }
                    // A bullet deactivated during this pass is not tested against further
                    // Gunjurers.
                    if (!p.gameObject.activeInHierarchy) break;
                }
            }
        }

        /// <summary>
        /// Depth-first search through nested attack groups; the first SpectreTeleportBehavior found
        /// is returned, or null.
        /// </summary>
        private static SpectreTeleportBehavior FindSpectreBehavior(AttackBehaviorBase attack)
        {
            if (attack is SpectreTeleportBehavior) return (SpectreTeleportBehavior)attack;
            IAttackBehaviorGroup group = attack as IAttackBehaviorGroup;
            if (group != null)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    SpectreTeleportBehavior found = FindSpectreBehavior(group.GetAttackBehavior(i));
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the actor's top-level attack behaviours in order and returns the first match from
        /// any of them.
        /// </summary>
        private static SpectreTeleportBehavior FindSpectreBehavior(AIActor actor)
        {
            if (actor == null || actor.behaviorSpeculator == null || actor.behaviorSpeculator.AttackBehaviors == null) return null;
            foreach (AttackBehaviorBase attack in actor.behaviorSpeculator.AttackBehaviors)
            {
                SpectreTeleportBehavior found = FindSpectreBehavior(attack);
                if (found != null) return found;
            }
            return null;
        }

        // The host polls each synced Spectre's teleport phase; the client applies the received phases.
        private void TickSpectrePhase(float dt)
        {
            // Does nothing before the session starts; the host produces phases and the client
            // consumes them, never both.
            if (!sessionStarted) return;
            if (hosting) TickSpectreHost(dt);
            else if (IsClient) TickSpectreClient();
        }

        /// <summary>
        /// Runs at most every 0.1 seconds: it records phase changes in the ledger, then resends
        /// ledger entries under the throttles below. Both passes are skipped on frames between
        /// polls.
        /// </summary>
        private void TickSpectreHost(float dt)
        {
            spectrePollTimer -= dt;
            if (spectrePollTimer > 0f) return;
            spectrePollTimer = 0.1f;
            foreach (KeyValuePair<int, EnemyState> kv in enemyStates)
            {
                AIActor actor = kv.Value.actor;
                if (actor == null) continue;
                SpectreTeleportBehavior behavior;
                // Enemies with no Spectre behaviour are cached as null as well, so each enemy is
                // searched only once until its entry is removed.
                if (!spectreBehaviors.TryGetValue(kv.Key, out behavior))
                {
                    // A failed lookup is cached as null so it is not retried on every poll.
                    try { behavior = FindSpectreBehavior(actor); } catch { behavior = null; }
                    spectreBehaviors[kv.Key] = behavior;
                }
                // Without the reflected state and angle fields nothing can be read, so no entries
                // are made.
                if (behavior == null || SpectreStateField == null || SpectreAngleField == null) continue;
                int phase;
                try { phase = Convert.ToInt32(SpectreStateField.GetValue(behavior)); } catch { continue; }
                // States outside the known range (0..7) are not synced.
                if (phase < 0 || phase > 7) continue;
                float angle;
                try { angle = Convert.ToSingle(SpectreAngleField.GetValue(behavior)); } catch { angle = 0f; }
                // The count is the main body plus its haunt copies, capped at 16 because the
                // client rejects larger counts and it must fit in one byte.
                int count = 1 + (behavior.HauntCopies != null ? behavior.HauntCopies.Count : 0);
                if (count > 16) count = 16;
                SpectrePhaseBroadcast prev;
                spectrePhaseLedger.TryGetValue(kv.Key, out prev);
                // An entry is replaced when the phase differs or the angle moved by 0.01 or more;
                // the negated comparison also treats a NaN difference as a change.
                if (prev == null || prev.phase != (byte)phase || !(Mathf.Abs(prev.angle - angle) < 0.01f))
                {
                    // Each change raises the revision by one, so the client can order packets;
                    // enteredAt restarts the idle timeout below.
                    spectrePhaseLedger[kv.Key] = new SpectrePhaseBroadcast
                    {
                        phase = (byte)phase, angle = angle, count = (byte)count,
                        revision = (uint)((prev != null ? (int)prev.revision : 0) + 1),
                        enteredAt = Time.unscaledTime
                    };
                }
            }
            // Resend each entry at most every 0.5s; an idle entry that was already sent stops
            // resending 2.5s after it was entered. Entries for vanished enemies are dropped.
            List<int> deadEntries = null;
            foreach (KeyValuePair<int, SpectrePhaseBroadcast> kv in spectrePhaseLedger)
            {
                // Vanished ids are collected and removed after the loop, because removing from the
                // dictionary while enumerating it would throw.
                if (!enemyStates.ContainsKey(kv.Key)) { (deadEntries ?? (deadEntries = new List<int>())).Add(kv.Key); continue; }
                SpectrePhaseBroadcast entry = kv.Value;
                // An entry whose lastSent is still below -50 counts as never sent and skips both
                // throttles.
                bool neverSent = entry.lastSent < -50f;
                // Once sent, an idle phase-0 entry stops resending 2.5 seconds after it was
                // entered; other phases keep resending every 0.5 seconds.
                if (entry.phase == 0 && !neverSent && Time.unscaledTime - entry.enteredAt > 2.5f) continue;
                if (!neverSent && Time.unscaledTime - entry.lastSent < 0.5f) continue;
                entry.lastSent = Time.unscaledTime;
                BroadcastSpectrePhase(kv.Key, entry);
            }
            // Clearing the cached behaviour too means a reused id is searched again.
            if (deadEntries != null)
                for (int i = 0; i < deadEntries.Count; i++) { spectrePhaseLedger.Remove(deadEntries[i]); spectreBehaviors.Remove(deadEntries[i]); }
        }

        /// <summary>
        /// Packs one ledger entry into a 24-byte packet and sends it with BroadcastWorldPacket.
        /// BitConverter uses the machine's byte order on both sides.
        /// </summary>
        private void BroadcastSpectrePhase(int id, SpectrePhaseBroadcast entry)
        {
            // Layout is magic in bytes 0-3, type 129 in byte 4, byte 7 WireRevision, id in
            // 8-9, phase in 10, count in 11, angle in 12-15 and revision in 16-19. Bytes 5, 6 and
            // 20-23 stay zero, and HandleSpectrePhase reads these same offsets.
            byte[] data = new byte[24];
            Array.Copy(BitConverter.GetBytes(Magic), 0, data, 0, 4);
            data[4] = 129;
            data[5] = 0; data[6] = 0; data[7] = WireRevision;
            // The id is truncated to 16 bits, so ids above 65535 wrap and share a slot on the
            // wire.
            Array.Copy(BitConverter.GetBytes(unchecked((ushort)id)), 0, data, 8, 2);
            data[10] = entry.phase;
            data[11] = entry.count;
            Array.Copy(BitConverter.GetBytes(entry.angle), 0, data, 12, 4);
            Array.Copy(BitConverter.GetBytes(entry.revision), 0, data, 16, 4);
            BroadcastWorldPacket(data);
        }

        // CLIENT side: newest revision per id wins. A view is created on the first packet,
        // even before the enemy itself is known.
        private void HandleSpectrePhase(byte[] data)
        {
            // Short packets are ignored, and so are packets received while hosting.
            if (!IsClient || data.Length < 24) return;
            int id = BitConverter.ToUInt16(data, 8);
            byte phase = data[10];
            byte count = data[11];
            float angle = BitConverter.ToSingle(data, 12);
            uint revision = BitConverter.ToUInt32(data, 16);
            // The same limits as the host: phase 0..7 and count 1..16. A non-finite angle is
            // rejected so it never reaches positions.
            if (phase > 7 || count == 0 || count > 16 ||
                !IsFinite(angle)) return;
            ClientSpectreView view;
            // A view can exist before its enemy; TickSpectreClient keeps it until the enemy
            // appears or is tombstoned.
            if (!clientSpectreViews.TryGetValue(id, out view))
            {
                view = new ClientSpectreView();
                clientSpectreViews[id] = view;
            }
            // Older revisions are dropped; the same revision with the same phase is a resend.
            if (revision < view.revision) return;
            // With stored revision 5, a packet of revision 4 is dropped, revision 5 with the same
            // phase is ignored, and revision 5 with another phase or revision 6 overwrites the
            // view.
            if (revision == view.revision && phase == view.phase) return;
            view.phase = phase; view.angle = angle; view.count = count; view.revision = revision;
            spectrePhasesReceived++;
            // The counters count accepted updates only; phases 3 to 5 are the haunting phases.
            if (phase >= 3 && phase <= 5)
                spectreHauntPhasesReceived++;
        }

        // CLIENT side: each frame, apply the received phase to every mirrored Spectre:
        // gun and hands, shadows and haunting copies.
        private void TickSpectreClient()
        {
            if (clientSpectreViews.Count == 0) return;
            List<int> removeIds = null;
            // Removals are deferred to after the loop for the same enumeration reason as on the
            // host.
            foreach (KeyValuePair<int, ClientSpectreView> kv in clientSpectreViews)
            {
                EnemyState st;
                // A missing enemy keeps its view so that packets arriving before the spawn are not
                // lost.
                if (!enemyStates.TryGetValue(kv.Key, out st) || st.actor == null)
                {
                    // The view is kept until the enemy is tombstoned.
                    if (IsEnemyTombstoned(kv.Key)) (removeIds ?? (removeIds = new List<int>())).Add(kv.Key);
                    continue;
                }
                // A view whose actor has no Spectre behaviour is dropped; a later packet recreates
                // it and resolving is tried again.
                if (!ResolveSpectreView(kv.Value, st)) { (removeIds ?? (removeIds = new List<int>())).Add(kv.Key); continue; }
                ClientSpectreView view = kv.Value;
                // Phase changes are applied once per change, while the haunt layout and shadow
                // fade below run every frame.
                if (view.appliedPhase != view.phase) ApplySpectrePhase(kv.Key, view, st);
                // Haunting copies are repositioned each frame because the main body moves.
                bool haunting = view.phase >= 3 &&
                                view.phase <= 5;
                if (haunting) DriveSpectreHaunt(view, st);
                // The odd phases are the fade transitions; FadeSpectreShadows maps phases 3 and 7
                // to a fade-in and 1 and 5 to a fade-out.
                if (view.phase == 1 ||
                    view.phase == 3 ||
                    view.phase == 5 ||
                    view.phase == 7) FadeSpectreShadows(view, st);
            }
            if (removeIds != null) { for (int i = 0; i < removeIds.Count; i++) clientSpectreViews.Remove(removeIds[i]); }
        }

        /// <summary>
        /// Resolves a view once: it finds the behaviour, shooter, main shadow and copy array and
        /// caches them. The result is true only when a behaviour was found.
        /// </summary>
        private bool ResolveSpectreView(ClientSpectreView view, EnemyState st)
        {
            // resolved is set before the work, so a failed or throwing resolve is not retried on
            // the same view.
            if (view.resolved) return view.behavior != null;
            view.resolved = true;
            try
            {
                view.behavior = FindSpectreBehavior(st.actor);
                if (view.behavior == null) return false;
                view.shooter = st.actor.aiShooter;
                // Generate the default blob shadow if the actor should have one but has none yet.
                if (st.actor.ShadowObject == null && st.actor.HasShadow)
                {
                    // Looks up the non-public GenerateDefaultBlobShadow(float) by reflection; if
                    // it is not found, no shadow is made and mainShadow stays null.
                    MethodInfo gen = typeof(GameActor).GetMethod("GenerateDefaultBlobShadow",
                        BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(float) }, null);
                    if (gen != null) gen.Invoke(st.actor, new object[] { st.actor.shadowHeightOffset });
                }
                if (st.actor.ShadowObject != null)
                    view.mainShadow = st.actor.ShadowObject.GetComponent<tk2dBaseSprite>();
                // The copies are snapshotted into an array, so later changes to HauntCopies are
                // not seen by this view.
                view.copies = view.behavior.HauntCopies != null ? view.behavior.HauntCopies.ToArray() : new AIAnimator[0];
                return true;
            }
            catch (Exception ex) { LogBoth("spectre view resolve failed: " + ex.Message); return false; }
        }

        // Applies the current phase; called when the phase changes.
        private void ApplySpectrePhase(int id, ClientSpectreView view, EnemyState st)
        {
            byte phase = view.phase;
            // appliedPhase is recorded before the work, so a phase that throws is not retried
            // every frame.
            view.appliedPhase = phase;
            try
            {
                // Gun and hands show only while idle.
                if (view.shooter != null) view.shooter.ToggleGunAndHandRenderers(phase == 0, "");
                bool hauntVisible = phase >= 3 && phase <= 5;
                // Phases 2 and 6 hide every shadow; all other phases show them.
                bool shadowVisible = phase != 2 &&
                                     phase != 6;
                SetSpectreShadowsEnabled(view, shadowVisible);
                SetSpectreCopiesActive(view, hauntVisible);
                if (hauntVisible) { EnsureSpectreCopyShadows(view); DriveSpectreHaunt(view, st); }
                // Only the idle phase resets alpha to full; the transition phases set it through
                // FadeSpectreShadows.
                if (phase == 0)
                    SetSpectreShadowAlpha(view, 1f);
                LogBoth("spectre " + id + " phase -> " + phase + " (copies " + (hauntVisible ? "haunting" : "idle") + ")");
            }
            catch (Exception ex) { LogBoth("spectre phase apply failed: " + ex.Message); }
        }

        // Place the haunting copies evenly on a circle around the main body, offset so the main
        // body sits at the synced angle, and mirror the parent's frame on copies without their own sync.
        private void DriveSpectreHaunt(ClientSpectreView view, EnemyState st)
        {
            // A count below 2 means no copies to place.
            if (view.copies.Length == 0 || view.count < 2) return;
            // A missing, zero, negative or non-finite HauntDistance falls back to 5 units.
            float radius = view.behavior != null ? view.behavior.HauntDistance : 5f;
            if (radius <= 0f || !IsFinite(radius)) radius = 5f;
            Vector3 pos = st.actor.transform.position;
            float step = 360f / view.count;
            // With count 4, angle 0 and radius 5, step is 90 and mainOffset is (5, 0); copy 1 sits
            // at (0, 5) - (5, 0) = (-5, 5) from the main body. This puts the circle's centre at
            // the body's position minus mainOffset.
            Vector2 mainOffset = BraveMathCollege.DegreesToVector(view.angle, radius);
            for (int i = 1; i < view.count && i <= view.copies.Length; i++)
            {
                AIAnimator copy = view.copies[i - 1];
                if (copy == null) continue;
                Vector2 offset = BraveMathCollege.DegreesToVector(view.angle + step * i, radius) - mainOffset;
                // The position's z is set to its y, which keeps copies depth-ordered by height
                // like other sprites.
                copy.transform.position = new Vector3(pos.x + offset.x, pos.y + offset.y, pos.y);
                tk2dBaseSprite sprite = null;
                try { sprite = copy.sprite; } catch { }
                if (sprite == null) continue;
                // Synced child bodies already receive their own frames; only the others follow the parent.
                if (!enemyChildPresentedSprites.Contains(sprite))
                {
                    ApplySpectreClipFrame(sprite, copy.GetComponent<tk2dSpriteAnimator>(), st.clipIndex, st.frameIndex);
                    sprite.FlipX = st.flip;
                }
                // Depth is refreshed after every move, for synced copies too.
                sprite.UpdateZDepth();
            }
        }

        // Show the given clip frame on the sprite and make sure it renders.
        private static void ApplySpectreClipFrame(tk2dBaseSprite sprite, tk2dSpriteAnimator animator, byte clipIndex, byte frameIndex)
        {
            try
            {
                // An unknown clip index leaves the sprite as it is.
                if (animator == null || animator.Library == null || animator.Library.clips == null ||
                    clipIndex >= animator.Library.clips.Length) return;
                tk2dSpriteAnimationClip clip = animator.Library.clips[clipIndex];
                if (clip.frames.Length == 0) return;
                // The frame index is clamped to the clip, so frame 9 on a 6-frame clip shows frame
                // 5.
                int spriteId = clip.frames[Mathf.Clamp((int)frameIndex, 0, clip.frames.Length - 1)].spriteId;
                if (sprite.spriteId != spriteId) sprite.spriteId = spriteId;
                if (sprite.renderer != null) sprite.renderer.enabled = true;
            }
            catch (Exception) { } // a bad clip is cosmetic, never fatal
        }

        // Shadow alpha follows clip progress p: phases 3 and 7 fade in (p), phases 1 and 5 fade out (1 - p).
        private void FadeSpectreShadows(ClientSpectreView view, EnemyState st)
        {
            if (view.behavior == null || view.behavior.shadowSupport != SpectreTeleportBehavior.ShadowSupport.FadeShadow) return;
            // Only behaviours set to FadeShadow change shadow alpha here.
            float p = SpectreClipProgress(st);
            // On frame index 2 of a 6-frame clip, p is 3 / 6 = 0.5, so phase 1 gives alpha 0.5.
            float alpha = (view.phase == 3 || view.phase == 7) ? p : 1f - p;
            SetSpectreShadowAlpha(view, alpha);
        }

        /// <summary>
        /// Progress is (frameIndex + 1) / frames of the host's synced clip, read against the
        /// actor's own animator, or a child's if the actor has none.
        /// </summary>
        private float SpectreClipProgress(EnemyState st)
        {
            try
            {
                tk2dSpriteAnimator animator = st.actor.GetComponent<tk2dSpriteAnimator>();
                if (animator == null) animator = st.actor.GetComponentInChildren<tk2dSpriteAnimator>();
                if (animator != null && animator.Library != null && animator.Library.clips != null && st.clipIndex < animator.Library.clips.Length)
                {
                    tk2dSpriteAnimationClip clip = animator.Library.clips[st.clipIndex];
                    if (clip.frames.Length > 0)
                        return Mathf.Clamp01((st.frameIndex + 1f) / clip.frames.Length);
                }
            }
            catch (Exception) { }
            // Any failure counts as a finished clip, so fade-ins end fully visible and fade-outs
            // fully hidden.
            return 1f;
        }

        /// <summary>
        /// Toggles copies only when their state differs, to avoid needless SetActive calls.
        /// </summary>
        private void SetSpectreCopiesActive(ClientSpectreView view, bool active)
        {
            for (int i = 0; i < view.copies.Length; i++)
            {
                AIAnimator copy = view.copies[i];
                if (copy == null || copy.gameObject == null) continue;
                // Copies whose sprite is a synced child body are shown and hidden by their own
                // sync instead.
                if (enemyChildPresentedSprites.Contains(copy.sprite)) continue;
                if (copy.gameObject.activeSelf != active) copy.gameObject.SetActive(active);
            }
        }

        // Copy shadows are instantiated from the main shadow once, on the first haunting phase.
        private void EnsureSpectreCopyShadows(ClientSpectreView view)
        {
            // Built once per view: even when every slot comes out null, the array is non-null and
            // is not rebuilt.
            if (view.copyShadows != null) return;
            tk2dBaseSprite main = view.mainShadow;
            List<tk2dBaseSprite> built = new List<tk2dBaseSprite>();
            for (int i = 0; i < view.copies.Length; i++)
            {
                AIAnimator copy = view.copies[i];
                tk2dBaseSprite shadow = null;
                if (copy != null && main != null)
                {
                    try
                    {
                        shadow = UnityEngine.Object.Instantiate(main);
                        // Each clone is parented to its copy at the same local offset the main
                        // shadow has from the main body.
                        shadow.transform.parent = copy.transform;
                        shadow.transform.localPosition = main.transform.localPosition;
                        if (copy.sprite != null) copy.sprite.AttachRenderer(shadow);
                        shadow.UpdateZDepth();
                    }
                    catch { shadow = null; }
                }
                // Null slots are kept so copyShadows[i] stays aligned with copies[i].
                built.Add(shadow);
            }
            view.copyShadows = built.ToArray();
        }

        /// <summary>
        /// Turns the renderers of the main shadow and of any copy shadows on or off.
        /// </summary>
        private void SetSpectreShadowsEnabled(ClientSpectreView view, bool enabled)
        {
            SetShadowRenderer(view.mainShadow, enabled);
            if (view.copyShadows == null) return;
            for (int i = 0; i < view.copyShadows.Length; i++) SetShadowRenderer(view.copyShadows[i], enabled);
        }

        /// <summary>
        /// Writes the renderer flag only when it differs from the requested one.
        /// </summary>
        private static void SetShadowRenderer(tk2dBaseSprite shadow, bool enabled)
        {
            if (shadow == null || shadow.renderer == null) return;
            if (shadow.renderer.enabled != enabled) shadow.renderer.enabled = enabled;
        }

        /// <summary>
        /// Sets the same alpha on the main shadow and every copy shadow.
        /// </summary>
        private void SetSpectreShadowAlpha(ClientSpectreView view, float alpha)
        {
            SetShadowAlpha(view.mainShadow, alpha);
            if (view.copyShadows == null) return;
            for (int i = 0; i < view.copyShadows.Length; i++) SetShadowAlpha(view.copyShadows[i], alpha);
        }

        private static void SetShadowAlpha(tk2dBaseSprite shadow, float alpha)
        {
            if (shadow == null) return;
            Color color = shadow.color;
            // The requested alpha is clamped to 0..1, then a change of 0.02 or less is skipped:
            // 0.99 against 1 leaves the colour untouched.
            alpha = Mathf.Clamp01(alpha);
            // Colours within 0.02 are left alone to avoid rewriting the sprite
            // every frame.
            if (Mathf.Abs(color.a - alpha) > 0.02f)
                shadow.color = new Color(color.r, color.g, color.b, alpha);
        }

        /// <summary>
        /// Clears host and client Spectre maps together, since a session end drops both roles'
        /// data.
        /// </summary>
        private void ClearSpectreState()
        {
            spectrePhaseLedger.Clear();
            spectreBehaviors.Clear();
            clientSpectreViews.Clear();
        }

        /// <summary>
        /// Removes one id from all three Spectre maps; ids missing from a map are ignored.
        /// </summary>
        private void RemoveSpectreView(int id)
        {
            spectrePhaseLedger.Remove(id);
            spectreBehaviors.Remove(id);
            clientSpectreViews.Remove(id);
        }

        // Patches the spice-count reads in loot and notification code with a transpiler,
        // and adds a postfix to SpiceItem.DoEffect.
        private void InstallSpiceHooks(Harmony harmony)
        {
            Type[] targets = new[] { typeof(GenericLootTable), typeof(LootData), typeof(RewardManager), typeof(UINotificationController) };
            for (int i = 0; i < targets.Length; i++)
            {
                Type target = targets[i];
                // GenericLootTable patches GetCompiledCollection, UINotificationController patches
                // SetupTexts, and LootData and RewardManager patch GetItemForPlayer.
                string method = target == typeof(GenericLootTable) ? "GetCompiledCollection"
                              : target == typeof(UINotificationController) ? "SetupTexts" : "GetItemForPlayer";
                // In Harmony's Patch(original, prefix, postfix, transpiler) order, this passes
                // only a transpiler.
                harmony.Patch(AccessTools.Method(target, method), null, null,
                    new HarmonyMethod(typeof(EtgMultiplayerPlugin), "SpiceCountTranspiler"));
            }

            // Here only a postfix is passed and there is no transpiler.
            harmony.Patch(AccessTools.Method(typeof(SpiceItem), "DoEffect"), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "SpiceUsedPostfix"));
        }

        // Spice count used for loot during a session; the secondary count is always 0 then.
        public static int SpiceLootCount(PlayerController player, bool secondary)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Outside a session the player's own count is returned unchanged.
            if (plugin == null || !plugin.sessionStarted) return player.spiceCount;
            if (secondary) return 0;
            // While generation is open, the stage fixed for it is used.
            if (plugin.generationAssemblyOpen) return plugin.generationSpiceStage;
            if (plugin.IsClient) return plugin.spiceStage;
            // On the host, the player argument is not used: the primary player's count, capped at
            // 4, is the base.
            int stage = Math.Min(4, GameManager.Instance.PrimaryPlayer.spiceCount);
            // Peers add their stage only when they have a slot above 0, lastRx below 8 and no
            // pending recovery. A host at 2 with peers at 1 and 3 totals 6, which is capped to 4.
            foreach (Peer peer in plugin.peers.Values)
                if (peer.assignedSlot > 0 && peer.lastRx < 8f && !peer.recoveryRequired) stage += peer.spiceStage;
            return Math.Min(4, stage);
        }
    }
}
