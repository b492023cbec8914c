/*
 * Reproduces boss and special-enemy mechanics for the local player on a multiplayer client, using
 * replicated enemy state, boss frames and beam views kept elsewhere in the plugin. Replicas are
 * indexed by wire id into candidate and spin dictionaries that later per-frame ticks read. The
 * ticks cover several effects: Meduzi stone waves and enemy beams damage or petrify the primary
 * player, a Dragun spotlight is built and faded in, and the Demon Wall crushes, knocks back and
 * confines the player. Movement restrictors attached to the player's SpeculativeRigidbody veto
 * pixel moves. The Clear and Release methods undo lights, delegate subscriptions and camera
 * changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Assumes state.actor is non-null, since GetComponent is called on it directly. The four
        /// component references are stored so later ticks can test them without looking them up
        /// again. An actor with none of them has any older entry under the same wire id removed, so
        /// a stale candidate is not kept.
        /// </summary>
        private void TrackClientBossPlayCandidate(EnemyState state)
        {
            AIActor actor = state.actor;
            ClientBossPlayCandidate candidate = new ClientBossPlayCandidate
            {
                state = state,
                wall = actor.GetComponent<DemonWallController>(),
                dragun = actor.GetComponent<DraGunController>(),
                agunim = actor.GetComponent<AgunimIntroDoer>(),
                highPriest = actor.GetComponent<HighPriestIntroDoer>()
            };
            if (candidate.wall != null || candidate.dragun != null || candidate.agunim != null || candidate.highPriest != null)
                clientBossPlayCandidates[state.wireId] = candidate;
            else
                clientBossPlayCandidates.Remove(state.wireId);
            // Spin tracking is refreshed on every call, whether or not the actor is a boss
            // candidate.
            TrackClientGunjurerSpin(state.wireId, state);
        }

        /// <summary>
        /// Removing an id that is absent is a no-op, so this can be called for any dropped replica.
        /// </summary>
        private void DropClientSpecialEnemyReplica(int id)
        {
            clientBossPlayCandidates.Remove(id);
            clientGunjurerSpins.Remove(id);
        }

        /// <summary>
        /// Only uncharmed replicas in spin phase 1 or 2 are kept; any other phase or a charmed
        /// state removes the entry.
        /// </summary>
        private void TrackClientGunjurerSpin(int id, EnemyState state)
        {
            if (!state.wizardSpinCharmed &&
                (state.wizardSpinPhase == 1 || state.wizardSpinPhase == 2))
                clientGunjurerSpins[id] = state;
            else
                clientGunjurerSpins.Remove(id);
        }

        /// <summary>
        /// Two tests decide a hit. First, the player must lie in the band the wave front swept this
        /// frame, from prevWaveDist to currentRadius, with 0.25 units of slack on each side.
        /// Second, the player must not face away from the wave centre. For example, with the wave
        /// at the origin and the player at (3,0), toPlayerDegrees is 0. Facing 0 gives diff 0, so
        /// there is no hit. Facing 180 gives diff -180, and facing 50 gives diff 50; both hit.
        /// </summary>
        internal static bool ShouldMeduziStoneWaveHit(
            Vector2 playerCenter, float facingDegrees,
            Vector2 waveCenter, float prevWaveDist, float currentRadius)
        {
            float distance = Vector2.Distance(playerCenter, waveCenter);
            if (distance < prevWaveDist - 0.25f || distance > currentRadius + 0.25f)
                return false;
            Vector2 delta = playerCenter - waveCenter;
            float toPlayerDegrees = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            // C# % keeps the sign of its left operand, so x % 360 lies in (-360, 360). Adding 540
            // makes it positive, and the second % 360 followed by -180 wraps the difference into
            // [-180, 180).
            float diff = ((facingDegrees - toPlayerDegrees) % 360f + 540f) % 360f - 180f;
            return Mathf.Abs(diff) >= 45f;
        }

        private void TickClientMeduziStoneWaves()
        {
            // Waves are queued elsewhere; with none queued the tick costs nothing.
            if (clientMeduziStoneWaves.Count == 0)
                return;
            // Outside a started client session the queue is emptied, so old waves cannot fire in a
            // later session.
            if (!IsClient || !sessionStarted || !GameManager.HasInstance)
            {
                clientMeduziStoneWaves.Clear();
                return;
            }
            GameManager gm = GameManager.Instance;
            // While loading, paused or waiting on a reconnect, the tick returns without
            // subtracting time, so waves freeze rather than expire.
            if (gm.IsLoadingLevel || gm.IsPaused || reconnectWait.Slot != 0)
                return;
            PlayerController player = gm.PrimaryPlayer;
            float dt = BraveTime.DeltaTime;
            // When the player cannot be hit, waves still advance and expire; only the hit test is
            // skipped.
            bool vulnerable = player != null
                && player.healthHaver != null
                && !player.healthHaver.IsDead
                && player.healthHaver.IsVulnerable
                && !IsNetworkGhost(player)
                && player.spriteAnimator != null
                && !player.spriteAnimator.QueryInvulnerabilityFrame()
                && player.specRigidbody != null;
            Vector2 playerCenter = vulnerable
                ? player.specRigidbody.GetUnitCenter(ColliderType.HitBox)
                : Vector2.zero;
            // The loop runs backwards so RemoveAt(i) does not shift entries that have not been
            // visited yet.
            for (int i = clientMeduziStoneWaves.Count - 1; i >= 0; i--)
            {
                var wave = clientMeduziStoneWaves[i];
                wave.remaining -= dt;
                // t runs from 0 to 1 as remaining drains. For example, with duration 2 and
                // remaining 0.5, t is 0.75, and the radius is smooth-stepped from 0 toward
                // maxRadius at that point.
                float t = 1f - Mathf.Clamp01(wave.remaining / wave.duration);
                float currentRadius = BraveMathCollege.LinearToSmoothStepInterpolate(0f, wave.maxRadius, t);
                if (vulnerable && ShouldMeduziStoneWaveHit(
                        playerCenter, player.FacingDirection, wave.center, wave.prevWaveDist, currentRadius))
                    player.CurrentStoneGunTimer = wave.stoneDuration;
                wave.prevWaveDist = currentRadius;
                if (wave.remaining <= 0f)
                    clientMeduziStoneWaves.RemoveAt(i);
            }
        }

        /// <summary>
        /// Shows a Dragun spotlight on the client only while the host reports one and a boss packet
        /// arrived within the last 3 unscaled seconds. The light follows the first boss frame in
        /// the player's room whose replica has a DraGunController with a spotlight material. When
        /// no such frame exists, the light is hidden rather than destroyed, and the fade timer
        /// resets.
        /// </summary>
        private void TickClientDragunSpotlight(GameManager gm)
        {
            bool eligible = IsClient && sessionStarted
                && bossHostSpotlight
                && Time.unscaledTime - bossReceivedAt <= 3f
                && gm != null && !gm.IsLoadingLevel
                && gm.PrimaryPlayer != null
                && gm.PrimaryPlayer.CurrentRoom != null;
            if (eligible)
            {
                RoomHandler room = gm.PrimaryPlayer.CurrentRoom;
                DraGunController dragun = null;
                BossFrame frame = null;
                foreach (BossFrame candidate in bossFrames.Values)
                {
                    // Boss frames carry their room as a base position, so rooms are matched by
                    // comparing it with the player's room area.
                    if (room.area == null || candidate.room != room.area.basePosition
                        || !enemyStates.TryGetValue(candidate.id, out EnemyState state)
                        || state.actor == null)
                        continue;
                    DraGunController candidateDragun = state.actor.GetComponent<DraGunController>();
                    if (candidateDragun != null && candidateDragun.SpotlightMaterial != null)
                    {
                        dragun = candidateDragun;
                        frame = candidate;
                        break;
                    }
                }
                if (dragun != null && frame != null)
                {
                    if (!gm.IsPaused)
                        clientDragunSpotlightElapsed += BraveTime.DeltaTime;
                    // The light object is made once and then reused. Later eligible frames only
                    // reactivate it.
                    if (clientDragunSpotlight == null)
                    {
                        GameObject go = new GameObject("etgmDragunSpotlight");
                        clientDragunSpotlight = go.AddComponent<AdditionalBraveLight>();
                        clientDragunSpotlight.CustomLightMaterial = dragun.SpotlightMaterial;
                        clientDragunSpotlight.UsesCustomMaterial = true;
                        clientDragunSpotlight.LightColor =
                            new Color(255f / 255f, 73f / 255f, 107f / 255f);
                        if (dragun.SpotlightSprite != null)
                        {
                            // The sprite is parented to the light object, so destroying that
                            // object also removes the sprite.
                            clientDragunSpotlightSprite = UnityEngine.Object.Instantiate(dragun.SpotlightSprite);
                            clientDragunSpotlightSprite.transform.parent = go.transform;
                            clientDragunSpotlightSprite.transform.localPosition = Vector3.zero;
                        }
                    }
                    else if (!clientDragunSpotlight.gameObject.activeSelf)
                    {
                        clientDragunSpotlight.gameObject.SetActive(true);
                    }
                    float maxIntensity = GameManager.Options.LightingQuality != GameOptions.GenericHighMedLowOption.LOW
                        ? 92f : 50f;
                    // Intensity ramps linearly over 5 seconds. For example, after 2.5 seconds on
                    // non-low lighting it is 46 of 92; on low lighting it is 25 of 50.
                    clientDragunSpotlight.LightIntensity = Mathf.Lerp(
                        0f, maxIntensity, Mathf.Clamp01(clientDragunSpotlightElapsed / 5f));
                    clientDragunSpotlight.LightRadius = dragun.SpotlightRadius * 2f + 1.25f;
                    Vector2 sourcePos = dragun.headShootPoint != null
                        ? (Vector2)dragun.headShootPoint.transform.position
                        : (Vector2)dragun.transform.position;
                    // The head shoot point, or the Dragun's own transform if that is missing, is
                    // written to the material's _LightOrigin vector.
                    if (clientDragunSpotlight.CustomLightMaterial != null)
                        clientDragunSpotlight.CustomLightMaterial.SetVector(
                            "_LightOrigin", new Vector4(sourcePos.x, sourcePos.y, 0f, 0f));
                    Vector2 target = new Vector2(frame.introPosition.x, frame.introPosition.y);
                    clientDragunSpotlight.transform.position = target.ToVector3ZisY(0f);
                    if (clientDragunSpotlightSprite != null)
                    {
                        // The z component of introPosition is used as the sprite's scale, clamped
                        // to the range 0 to 2.
                        float scale = Mathf.Clamp(frame.introPosition.z, 0f, 2f);
                        clientDragunSpotlightSprite.transform.localScale = new Vector3(scale, scale, 1f);
                    }
                    return;
                }
            }
            // Reached on every ineligible frame, so the next time the light appears its fade
            // restarts from zero.
            clientDragunSpotlightElapsed = 0f;
            if (clientDragunSpotlight != null && clientDragunSpotlight.gameObject.activeSelf)
                clientDragunSpotlight.gameObject.SetActive(false);
        }

        /// <summary>
        /// Destroys the light object together with its child sprite, so the next eligible tick
        /// rebuilds both from the current Dragun.
        /// </summary>
        private void ClearClientDragunSpotlight()
        {
            clientDragunSpotlightElapsed = 0f;
            if (clientDragunSpotlight != null)
            {
                UnityEngine.Object.Destroy(clientDragunSpotlight.gameObject);
                clientDragunSpotlight = null;
            }
            clientDragunSpotlightSprite = null;
        }

        /// <summary>
        /// Beam contact needs a live, vulnerable, non-ethereal player outside an invulnerability
        /// animation frame.
        /// </summary>
        internal static bool CanClientBeHitByBeam(PlayerController player)
        {
            return player != null
                && player.healthHaver != null
                && player.healthHaver.IsAlive
                && player.healthHaver.IsVulnerable
                && player.spriteAnimator != null
                && !player.spriteAnimator.QueryInvulnerabilityFrame()
                && !player.IsEthereal;
        }

        /// <summary>
        /// Black Phantom attackers deal BlackBullet damage, and all other attackers, including a
        /// null one, deal Normal damage.
        /// </summary>
        internal static DamageCategory ClientBeamDamageCategory(AIActor attacker)
        {
            return attacker != null && attacker.IsBlackPhantom
                ? DamageCategory.BlackBullet
                : DamageCategory.Normal;
        }

        /// <summary>
        /// Each call deals a fixed 0.5 damage. healthHaver is not null-checked here, so callers
        /// must first pass CanClientBeHitByBeam.
        /// </summary>
        internal static void ApplyClientBeamDamage(
            PlayerController player, PixelCollider hitbox, Vector2 direction,
            string sourceName, AIActor attacker)
        {
            player.healthHaver.ApplyDamage(
                0.5f, direction, sourceName, CoreDamageTypes.None,
                ClientBeamDamageCategory(attacker), false, hitbox, false);
        }

        private bool TryDamageClientFromBeamMesh(
            PlayerController player,
            PixelCollider hitbox,
            Vector2 boxCenter,
            Vector3 c0,
            Vector3 c1,
            Vector3 c2,
            Vector3 c3,
            Mesh mesh,
            Transform tf,
            AIActor attacker,
            string sourceName)
        {
            if (!BeamMeshOverlapsWorldBox(mesh, tf, c0, c1, c2, c3))
                return false;
            // Knockback direction runs from the beam transform's origin to the hitbox centre. When
            // the two nearly coincide, the direction falls back to straight down so Normalize
            // never gets a zero vector.
            Vector2 dir = boxCenter - new Vector2(tf.position.x, tf.position.y);
            if (dir.sqrMagnitude < 0.0001f)
                dir = Vector2.down;
            else
                dir.Normalize();
            ApplyClientBeamDamage(
                player, hitbox, dir,
                string.IsNullOrEmpty(sourceName) ? "Enemy Beam" : sourceName,
                attacker);
            return true;
        }

        /// <summary>
        /// Applies at most one beam hit per call. Mimic beam views are checked before the held
        /// beams of enemyBeamHolds, and the first overlapping mesh ends the tick.
        /// </summary>
        private void TickClientEnemyBeamDamage()
        {
            if (!IsClient || !sessionStarted || !GameManager.HasInstance)
                return;
            GameManager gm = GameManager.Instance;
            if (gm.IsLoadingLevel || gm.IsPaused || reconnectWait.Slot != 0)
                return;
            PlayerController player = gm.PrimaryPlayer;
            if (!CanClientBeHitByBeam(player) || IsNetworkGhost(player)
                || player.specRigidbody == null
                || player.specRigidbody.HitboxPixelCollider == null)
                return;
            if (mimicBeamViews.Count == 0 && enemyBeamHolds.Count == 0)
                return;
            PixelCollider hitbox = player.specRigidbody.HitboxPixelCollider;
            // The hitbox corners are built in world units, counter-clockwise from the bottom-left,
            // in the same order BeamMeshOverlapsWorldBox receives them.
            Vector2 blUnit = hitbox.UnitBottomLeft;
            Vector2 trUnit = hitbox.UnitTopRight;
            Vector2 center = (blUnit + trUnit) * 0.5f;
            Vector3 c0 = new Vector3(blUnit.x, blUnit.y, 0f);
            Vector3 c1 = new Vector3(trUnit.x, blUnit.y, 0f);
            Vector3 c2 = new Vector3(trUnit.x, trUnit.y, 0f);
            Vector3 c3 = new Vector3(blUnit.x, trUnit.y, 0f);

            foreach (KeyValuePair<int, MimicBeamView> entry in mimicBeamViews)
            {
                MimicBeamView view = entry.Value;
                // Only views flagged as damaging with a visible renderer are tested.
                if (view == null || !view.damaging || view.renderer == null || !view.renderer.enabled)
                    continue;
                // A view whose owner state is missing still damages, but with a null attacker and
                // the generic name.
                AIActor attacker = enemyStates.TryGetValue(view.enemyId, out EnemyState owner)
                    ? owner.actor
                    : null;
                string name = attacker != null ? attacker.GetActorName() : "Enemy Beam";
                if (TryDamageClientFromBeamMesh(
                        player, hitbox, center,
                        c0, c1, c2, c3,
                        view.mesh, view.transform, attacker, name))
                    return;
            }

            foreach (EnemyBeamHold hold in enemyBeamHolds.Values)
            {
                if (hold == null || hold.slots == null)
                    continue;
                string name = hold.actor != null ? hold.actor.GetActorName() : "Resourceful Rat";
                for (int i = 0; i < hold.slots.Length; i++)
                {
                    EnemyBeamSlot slot = hold.slots[i];
                    // Only active slots whose beam is in the Firing state can hit. Charging and
                    // ending beams are skipped.
                    if (slot == null || slot.beam == null || slot.beam.gameObject == null
                        || !slot.beam.gameObject.activeInHierarchy
                        || slot.beam.State != BasicBeamController.BeamState.Firing)
                        continue;
                    MeshFilter mf = slot.beam.GetComponent<MeshFilter>();
                    MeshRenderer mr = slot.beam.GetComponent<MeshRenderer>();
                    if (mr == null || !mr.enabled || mf == null)
                        continue;
                    if (TryDamageClientFromBeamMesh(
                            player, hitbox, center,
                            c0, c1, c2, c3,
                            mf.sharedMesh, mf.transform, hold.actor, name))
                        return;
                }
            }
        }

        /// <summary>
        /// A hit needs the player's top to reach within 0.05 units of the wall's bottom and the
        /// horizontal spans to overlap, ends included. For example, with wallMinY 10, a top of 9.96
        /// hits and 9.94 does not.
        /// </summary>
        internal static bool ShouldDemonWallCrushHit(
            float playerTopY, float playerMinX, float playerMaxX,
            float wallMinY, float wallMinX, float wallMaxX)
        {
            return playerTopY >= wallMinY - 0.05f
                && playerMaxX >= wallMinX
                && playerMinX <= wallMaxX;
        }

        /// <summary>
        /// Set elsewhere; the Demon Wall restrictor reads it together with bossHostManualCamera to
        /// decide whether the camera floor also limits downward moves.
        /// </summary>
        private bool bossCameraLeaseApplied;
        private bool bossHostManualCamera;
        private bool bossHostSpotlight;
        private AdditionalBraveLight clientDragunSpotlight;
        private GameObject clientDragunSpotlightSprite;
        /// <summary>
        /// Seconds of spotlight fade-in, driven by the unscaled BraveTime delta; reset whenever the
        /// spotlight is ineligible or cleared.
        /// </summary>
        private float clientDragunSpotlightElapsed;
        /// <summary>
        /// The rigidbody whose MovementRestrictor currently holds
        /// ClientDemonWallMovementRestrictor. Keeping it lets the handler be unsubscribed from the
        /// same body it was added to.
        /// </summary>
        private SpeculativeRigidbody clientDemonWallBoundBody;
        private AIActor clientDemonWallActor;
        private RoomHandler clientDemonWallRoom;
        /// <summary>
        /// The gameplay camera's bottom edge in pixels, refreshed each Demon Wall tick.
        /// </summary>
        private int clientDemonWallCachedCameraMinY;
        /// <summary>
        /// Unscaled time before which no further Demon Wall knockback is applied.
        /// </summary>
        private float clientDemonWallNextKnockbackAt;
        private bool clientBossArenaHasMinY;
        private bool clientBossArenaHasMaxY;
        /// <summary>
        /// Pixel limits used by the boss arena restrictor; each is applied only when its Has flag
        /// is set.
        /// </summary>
        private int clientBossArenaMinY;
        private int clientBossArenaMaxY;
        private bool clientAgunimCameraApplied;
        /// <summary>
        /// The camera's PreventAimLook value, saved so that releasing the Agunim focus can restore
        /// it.
        /// </summary>
        private bool clientAgunimSavedPreventAimLook;
        private GameObject clientAgunimFocusPoint;
        private readonly Dictionary<int, ClientBossPlayCandidate> clientBossPlayCandidates
            = new Dictionary<int, ClientBossPlayCandidate>();
        private readonly Dictionary<int, EnemyState> clientGunjurerSpins = new Dictionary<int, EnemyState>();

        /// <summary>
        /// Vetoes player moves that would push into the Demon Wall or leave its room. It only ever
        /// sets validLocation to false, and returns early if the move is already invalid or any
        /// needed object is missing. The local player is left alone while standing in a different
        /// room.
        /// </summary>
        private void ClientDemonWallMovementRestrictor(
            SpeculativeRigidbody playerSpecRigidbody,
            IntVector2 prevPixelOffset,
            IntVector2 pixelOffset,
            ref bool validLocation)
        {
            if (!validLocation
                || clientDemonWallActor == null
                || clientDemonWallActor.specRigidbody == null
                || clientDemonWallRoom == null
                || clientDemonWallRoom.area == null
                || playerSpecRigidbody == null
                || playerSpecRigidbody.PixelColliders == null
                || playerSpecRigidbody.PixelColliders.Count == 0)
                return;
            PlayerController local = GameManager.HasInstance
                ? GameManager.Instance.PrimaryPlayer : null;
            if (local != null
                && playerSpecRigidbody == local.specRigidbody
                && local.CurrentRoom != null
                && local.CurrentRoom != clientDemonWallRoom)
                return;

            // Collider 1 is used when present, otherwise the hitbox. The wall body is read the
            // same way, so both sides compare matching colliders.
            PixelCollider moving = playerSpecRigidbody.PixelColliders.Count > 1
                ? playerSpecRigidbody.PixelColliders[1]
                : playerSpecRigidbody.HitboxPixelCollider;
            PixelCollider wall = clientDemonWallActor.specRigidbody.PixelColliders != null
                && clientDemonWallActor.specRigidbody.PixelColliders.Count > 1
                ? clientDemonWallActor.specRigidbody.PixelColliders[1]
                : clientDemonWallActor.specRigidbody.HitboxPixelCollider;
            // Blocks only moves that rise compared with the previous offset. Moving sideways or
            // down while touching the wall stays allowed.
            if (moving != null && wall != null
                && moving.MaxY + pixelOffset.y >= wall.MinY
                && pixelOffset.y > prevPixelOffset.y)
            {
                validLocation = false;
                return;
            }

            IntVector2 delta = pixelOffset - prevPixelOffset;
            CellArea area = clientDemonWallRoom.area;
            PixelCollider player = playerSpecRigidbody.PixelColliders[0];
            // Horizontal limits are the room's cell edges times 16 pixels per cell. For example,
            // base x 10 and width 20 give 160 to 479.
            if (delta.x < 0)
            {
                int next = player.MinX + pixelOffset.x;
                int limit = area.basePosition.x * 16;
                if (next < limit)
                    validLocation = false;
            }
            else if (delta.x > 0)
            {
                int next = player.MaxX + pixelOffset.x;
                int limit = (area.basePosition.x + area.dimensions.x)
                    * 16 - 1;
                if (next > limit)
                    validLocation = false;
            }

            // Downward moves are capped by the higher of the room bottom and the cached camera
            // bottom. The cap applies only while the host drives the camera and the wall is alive.
            if (delta.y < 0
                && bossCameraLeaseApplied
                && bossHostManualCamera
                && clientDemonWallActor.healthHaver != null
                && !clientDemonWallActor.healthHaver.IsDead)
            {
                int next = player.MinY + pixelOffset.y;
                int roomBottom = area.basePosition.y * 16;
                int limit = Mathf.Max(roomBottom, clientDemonWallCachedCameraMinY);
                // The current-position check lets a player already below the limit move freely
                // instead of being trapped.
                if (player.MinY >= limit && next < limit)
                    validLocation = false;
            }
        }

        /// <summary>
        /// Runs the client side of the Demon Wall each frame. It picks the first live wall replica
        /// on this floor that shares the player's room, or any wall replica while that room has an
        /// active boss frame. It then binds the movement restrictor and applies crush damage and
        /// knockback. Any failed precondition calls ClearClientDemonWallPlay, so the restrictor
        /// never stays attached without a target.
        /// </summary>
        private void TickClientDemonWallPlay(GameManager gm)
        {
            if (clientBossPlayCandidates.Count == 0
                || !IsClient || !sessionStarted
                || gm == null || gm.IsLoadingLevel || gm.IsPaused
                || clientBossIntro)
            { ClearClientDemonWallPlay(); return; }
            PlayerController player = gm.PrimaryPlayer;
            if (player == null || IsNetworkGhost(player)
                || player.healthHaver == null || !player.healthHaver.IsAlive
                || player.specRigidbody == null
                || player.CurrentRoom == null || player.CurrentRoom.area == null)
            { ClearClientDemonWallPlay(); return; }

            AIActor target = null;
            foreach (ClientBossPlayCandidate candidate in clientBossPlayCandidates.Values)
            {
                if (candidate.wall == null)
                    continue;
                EnemyState state = candidate.state;
                if (state.actor == null || state.floor != myFloor
                    || !state.actor.gameObject.activeInHierarchy
                    || state.actor.healthHaver == null
                    || state.actor.healthHaver.IsDead
                    || state.actor.IsGone)
                    continue;
                if (state.actor.ParentRoom != player.CurrentRoom
                    && !HasActiveBossFrameInRoom(player.CurrentRoom))
                    continue;
                target = state.actor;
                break;
            }
            if (target == null || target.specRigidbody == null)
            { ClearClientDemonWallPlay(); return; }
            clientDemonWallActor = target;
            clientDemonWallRoom = target.ParentRoom != null
                ? target.ParentRoom : player.CurrentRoom;
            if (gm.MainCameraController != null && gm.MainCameraController.Camera != null)
            {
                Vector2 camBottom = BraveUtility.ViewportToWorldpoint(
                    new Vector2(0.5f, 0f), ViewportType.Gameplay);
                clientDemonWallCachedCameraMinY = PhysicsEngine.UnitToPixel(camBottom.y);
            }
            // Rebinding happens only when the player's rigidbody changes. The old body is
            // unsubscribed first, so a body never carries the handler twice.
            if (!ReferenceEquals(clientDemonWallBoundBody, player.specRigidbody))
            {
                if (clientDemonWallBoundBody != null)
                    clientDemonWallBoundBody.MovementRestrictor -=
                        ClientDemonWallMovementRestrictor;
                clientDemonWallBoundBody = player.specRigidbody;
                clientDemonWallBoundBody.MovementRestrictor +=
                    ClientDemonWallMovementRestrictor;
            }
            // During a reconnect wait, a dodge roll or while the wall is frozen, the restrictor
            // stays bound but no damage is dealt.
            if (reconnectWait.Slot != 0 || player.IsDodgeRolling || target.IsFrozen)
                return;

            PixelCollider collider = player.specRigidbody.HitboxPixelCollider;
            PixelCollider wall = target.specRigidbody.PixelColliders != null
                && target.specRigidbody.PixelColliders.Count > 1
                ? target.specRigidbody.PixelColliders[1]
                : target.specRigidbody.HitboxPixelCollider;
            if (collider == null
                || wall == null
                || !ShouldDemonWallCrushHit(
                    collider.UnitTop, collider.UnitLeft, collider.UnitRight,
                    wall.UnitBottom, wall.UnitLeft, wall.UnitRight))
                return;

            string enemyName = target.GetActorName();
            if (string.IsNullOrEmpty(enemyName))
                enemyName = "Wallmonger";
            IntVector2 floorCheck = player.specRigidbody.UnitBottomCenter.ToIntVector2(
                VectorConversions.Floor);
            // If the player's floored bottom-centre cell is a top-wall cell, the player is pinned
            // against the wall. In that case 1000 Unstoppable damage is applied without checking
            // IsVulnerable.
            if (gm.Dungeon != null && gm.Dungeon.data != null
                && gm.Dungeon.data.isTopWall(floorCheck.x, floorCheck.y))
            {
                player.healthHaver.ApplyDamage(
                    1000f, -Vector2.up, enemyName,
                    CoreDamageTypes.None, DamageCategory.Unstoppable,
                    true, collider, false);
                return;
            }
            // The wall's own collision damage and knockback strength are used when positive;
            // otherwise the fallbacks are 0.5 damage and strength 50.
            float damage = target.CollisionDamage > 0f ? target.CollisionDamage : 0.5f;
            if (player.healthHaver.IsVulnerable)
                player.healthHaver.ApplyDamage(
                    damage, -Vector2.up, enemyName,
                    CoreDamageTypes.None, DamageCategory.Unstoppable,
                    false, collider, false);
            if (player.knockbackDoer != null
                && Time.unscaledTime >= clientDemonWallNextKnockbackAt)
            {
                float strength = target.CollisionKnockbackStrength > 0f
                    ? target.CollisionKnockbackStrength : 50f;
                player.knockbackDoer.ApplySourcedKnockback(
                    -Vector2.up, strength, target.gameObject, true);
                // Knockback is throttled to once per 0.25 unscaled seconds, while damage is still
                // attempted on every tick that touches.
                clientDemonWallNextKnockbackAt = Time.unscaledTime + 0.25f;
            }
        }

        /// <summary>
        /// Detaches the restrictor and resets all Demon Wall state, so a later tick starts fresh
        /// and rebinds.
        /// </summary>
        private void ClearClientDemonWallPlay()
        {
            if (clientDemonWallBoundBody != null)
            {
                clientDemonWallBoundBody.MovementRestrictor -=
                    ClientDemonWallMovementRestrictor;
                clientDemonWallBoundBody = null;
            }
            clientDemonWallActor = null;
            clientDemonWallRoom = null;
            clientDemonWallCachedCameraMinY = 0;
            clientDemonWallNextKnockbackAt = 0f;
        }

        /// <summary>
        /// Pure pixel test. A move is blocked when it goes down past the minimum, or up to or past
        /// the maximum, compared with the previous offset. For example, with colliderMinY 100 and
        /// minLimitY 96, an offset change from 0 to -5 gives 95 and is blocked, while -4 gives 96
        /// and is allowed.
        /// </summary>
        internal static bool IsBossArenaMoveBlocked(
            int prevOffsetY, int offsetY,
            int colliderMinY, int colliderMaxY,
            bool hasMinY, int minLimitY,
            bool hasMaxY, int maxLimitY)
        {
            if (hasMinY && offsetY < prevOffsetY && colliderMinY + offsetY < minLimitY)
                return true;
            if (hasMaxY && offsetY > prevOffsetY && colliderMaxY + offsetY >= maxLimitY)
                return true;
            return false;
        }

        private void ClientBossArenaMovementRestrictor(
            SpeculativeRigidbody playerSpecRigidbody,
            IntVector2 prevPixelOffset,
            IntVector2 pixelOffset,
            ref bool validLocation)
        {
            if (!validLocation || playerSpecRigidbody == null
                || playerSpecRigidbody.PixelColliders == null
                || playerSpecRigidbody.PixelColliders.Count == 0)
                return;
            PixelCollider collider = playerSpecRigidbody.PixelColliders[0];
            // The minimum limit is applied only while the collider currently sits at or above it,
            // so a player already below the arena floor is not stuck.
            bool isOverMinY = clientBossArenaHasMinY
                && collider.MinY >= clientBossArenaMinY;
            if (IsBossArenaMoveBlocked(
                    prevPixelOffset.y, pixelOffset.y,
                    collider.MinY, collider.MaxY,
                    isOverMinY, clientBossArenaMinY,
                    clientBossArenaHasMaxY, clientBossArenaMaxY))
                validLocation = false;
        }

        /// <summary>
        /// Does nothing unless a focus was applied. The flag is cleared before restoring, so
        /// repeated calls stay harmless, and the focus point reference is dropped even when no
        /// camera exists.
        /// </summary>
        private void ReleaseClientAgunimCameraFocus()
        {
            if (!clientAgunimCameraApplied)
                return;
            clientAgunimCameraApplied = false;
            if (GameManager.HasInstance && GameManager.Instance.MainCameraController != null)
            {
                CameraController cam = GameManager.Instance.MainCameraController;
                cam.PreventAimLook = clientAgunimSavedPreventAimLook;
                if (clientAgunimFocusPoint != null)
                    cam.RemoveFocusPoint(clientAgunimFocusPoint);
            }
            clientAgunimFocusPoint = null;
        }
    }
}
