/*
 * Teammate shots in a multiplayer session are handled here: cosmetic shell casings for remote
 * fire, host relay of shot packets, ending and destroying teammate shot replicas, per-frame sprite
 * placement and styling, and client-side trail zones. TickPlayerShots drives the frame in a fixed
 * order, and TickTeammateShot works on replicas stored in teammateShots under PlayerShotKey(slot,
 * id). Shot packets carry the owner slot at byte 5, an entry count at byte 6, the floor counter at
 * bytes 12-15, the origin binding at bytes 16-19, and entries from offset 24: 4 bytes each for end
 * packets and 52 for shot packets. Owner leases and render identity are rechecked after each call
 * that could change state. Most outcomes are counted, and logging is capped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        /// <summary>
        /// Spawns the casings for one remote shot. Consecutive shots from a slot are merged into
        /// volleys, and the actual spawn is delayed by the gun's configured frame delay through a
        /// coroutine.
        /// </summary>
        private void SpawnRemoteFireCasing(EtgMultiplayerPlugin.PlayerShot shot)
        {
            int slot = shot.frame.owner;
            // Slots above 3 are dropped before the per-slot casing arrays are indexed.
            if (slot > 3) return;
            Vector3 position = shot.frame.position;
            // A shot less than 0.04 s after the slot's previous shot and inside the volley radius
            // counts as the same volley. For example, pellets fired on one frame from one spot
            // eject casings only for the first pellet.
            bool sameVolley = Time.unscaledTime - lastCasingTime[slot] < 0.04f && ((Vector2)position - lastCasingPosition[slot]).sqrMagnitude < RemoteCasingVolleyRadiusSqr;
            // Time and position are stored even for skipped shots. A steady stream of shots, each
            // within 0.04 s of the previous one, therefore keeps counting as a single volley.
            lastCasingTime[slot] = Time.unscaledTime;
            lastCasingPosition[slot] = (Vector2)position;
            if (sameVolley) { remoteCasingRetiredSkips++; return; }
            ushort gunId = FromWireGunId(shot.frame.template);
            Gun gun = pickupWireMap != null ? pickupWireMap.ShadowGun(gunId) : null;
            GameObject casing = gun != null ? gun.shellCasing : null;
            int count = gun != null ? gun.shellsToLaunchOnFire : 0;
            int frameDelay = gun != null ? gun.shellCasingOnFireFrameDelay : 0;
            bool fpsFallback;
            // The fps is resolved before the config check so that the no-config log line can also
            // report it.
            float fps = RemoteGunClipFps(gun, gun != null ? gun.shootAnimation : null, out fpsFallback);
            if (gun == null || casing == null || count <= 0)
            {
                remoteCasingNoConfig++;
                RemoteCasingLog("fire slot=" + slot + " gun=" + gunId + " n=" + count + " frames=" + frameDelay + " fps=" + fps + " mount=none fallback=false volley=0 fpsFallback=" + (fpsFallback ? "true" : "false") + " cause=no-config");
                return;
            }
            remoteCasingVolleys++;
            // Converts the frame delay to seconds. For example, 3 frames at the 15 fps fallback
            // gives a 0.2 s delay. A zero frame delay spawns immediately.
            float delay = frameDelay > 0 ? frameDelay / fps : 0f;
            StartCoroutine(RemoteCasingRoutine(slot, gunId, casing, count, frameDelay, fps, fpsFallback, delay, position, shot.frame.angle));
        }

        /// <summary>
        /// Logs at most 60 messages in total and at most one per second. A message arriving within
        /// a second of the last logged one is dropped, not queued.
        /// </summary>
        private void RemoteCasingLog(string message)
        {
            if (remoteCasingLogs >= 60) return;
            float now = Time.unscaledTime;
            if (now - remoteCasingLogAt < 1f) return;
            remoteCasingLogAt = now;
            remoteCasingLogs++;
            LogBoth("[casing] " + message);
        }

        /// <summary>
        /// Returns the fps of the gun's named tk2d clip. A missing gun, clip name, animator or
        /// clip, a non-positive fps, or any exception all give 15 with fallback set.
        /// </summary>
        private static float RemoteGunClipFps(Gun gun, string clipName, out bool fallback)
        {
            fallback = false;
            try
            {
                if (gun != null && !string.IsNullOrEmpty(clipName))
                {
                    var animator = gun.GetComponent<tk2dSpriteAnimator>();
                    if (animator != null)
                    {
                        tk2dSpriteAnimationClip clip = animator.GetClipByName(clipName);
                        if (clip != null && clip.fps > 0f) return clip.fps;
                    }
                }
            }
            catch (Exception) { }
            fallback = true;
            return 15f;
        }

        /// <summary>
        /// Finds the world point of a gun child for a slot. The child's offset is measured on the
        /// database gun's own transform and then re-applied to the mount: the primary visual, then
        /// the secondary visual, then the ghost's hand. Returns false only when none of these
        /// exists, leaving position at zero.
        /// </summary>
        private bool RemoteCasingWorldPosition(int slot, ushort gunId, string childName, float aimAngle, out Vector3 position, out string source, out bool fallback)
        {
            position = Vector3.zero;
            source = "none";
            fallback = false;
            Vector3 localOffset = Vector3.zero;
            // The TrapOwnerFamily id skips the database lookup, so the offset stays zero and the
            // mount origin itself is used.
            Gun gun = gunId != TrapOwnerFamily ? PickupObjectDatabase.GetById(gunId) as Gun : null;
            if (gun != null)
            {
                try
                {
                    Transform child = gun.transform.Find(childName);
                    if (child != null)
                    {
                        // InverseTransformPoint expresses the child in the gun's local space, so
                        // the same offset can be re-applied on a different transform.
                        localOffset = gun.transform.InverseTransformPoint(child.position);
                        source = childName;
                    }
                    else if (childName == "Casing" && gun.barrelOffset != null)
                    {
                        localOffset = gun.transform.InverseTransformPoint(gun.barrelOffset.position);
                        source = "Barrel";
                    }
                }
                catch (Exception)
                {
                    localOffset = Vector3.zero;
                    source = "none";
                }
            }
            EtgMultiplayerPlugin.RemoteGunVisual visual;
            // A visual counts only when its gunId matches the shot's gun, so a slot that has since
            // switched weapons falls through to the next candidate.
            if (remoteGunVisuals.TryGetValue(slot, out visual) && visual.go != null && visual.gunId == gunId)
            {
                Transform mount = visual.go.transform;
                // The offset is rotated by the mount's rotation only; the mount's scale is not
                // applied.
                position = mount.position + mount.rotation * localOffset;
                return true;
            }
            if (remoteSecondaryGunVisuals.TryGetValue(slot, out visual) && visual.go != null && visual.gunId == gunId)
            {
                Transform mount = visual.go.transform;
                position = mount.position + mount.rotation * localOffset;
                return true;
            }
            GameObject ghost;
            // Ghost fallback: the hand is the ghost position plus the peer's remoteGunOffset, and
            // the offset is rotated by the aim angle about Z. This still returns true but is
            // flagged and counted as a fallback.
            if (ghosts.TryGetValue(slot, out ghost) && ghost != null)
            {
                EtgMultiplayerPlugin.Peer peer = PeerForSlot(slot);
                Vector2 gunOffset = peer != null ? peer.remoteGunOffset : Vector2.zero;
                Vector3 hand = ghost.transform.position + new Vector3(gunOffset.x, gunOffset.y, 0f);
                position = hand + Quaternion.Euler(0f, 0f, aimAngle) * localOffset;
                fallback = true;
                remoteCasingMountFallbacks++;
                return true;
            }
            fallback = true;
            remoteCasingMountFallbacks++;
            return false;
        }

        /// <summary>
        /// Spawns one casing as debris and gives it a random ejection push. Only spawns that carry
        /// a DebrisObject are counted.
        /// </summary>
        private void SpawnRemoteShellCasing(GameObject prefab, Vector3 position, float angle)
        {
            if (prefab == null) return;
            GameObject instance = SpawnManager.SpawnDebris(prefab, position, Quaternion.Euler(0f, 0f, angle));
            if (instance == null) return;
            var shell = instance.GetComponent<ShellCasing>();
            if (shell != null)
            {
                // The ShellCasing is told to use the spawn y as its target height before Trigger
                // is called.
                shell.usesCustomTargetHeight = true;
                shell.customTargetHeight = position.y;
                shell.Trigger();
            }
            var debris = instance.GetComponent<DebrisObject>();
            if (debris == null) return;
            // side is +1 when the debris faces right along world X, and -1 otherwise.
            int side = debris.transform.right.x > 0f ? 1 : -1;
            // The upward part is 1 to 2.5. The horizontal part is -1.5 * side * (1.5 to 2.5),
            // which is -2.25 to -3.75 when facing right, so the casing is thrown away from the
            // facing direction.
            Vector3 force = Vector3.up * (UnityEngine.Random.value * 1.5f + 1f) - 1.5f * Vector3.right * side * (UnityEngine.Random.value + 1.5f);
            // The force's y value is moved into the third component of the vector passed to
            // Trigger, and its second component is zero.
            debris.Trigger(new Vector3(force.x, 0f, force.y), 0.05f, 1f);
            remoteCasingsSpawned++;
        }

        /// <summary>
        /// On the host, applies a client's shot or shot-end packet locally and then queues it for
        /// relay. This happens only while the sending peer, its binding, the floor, the session and
        /// the owner lease all still match.
        /// </summary>
        private void RelayPlayerShotPacket(byte[] packet, PeerHandle source, bool ending)
        {
            EtgMultiplayerPlugin.Peer peer;
            // The packet's binding at bytes 16-19 must equal both the current envelope binding and
            // the peer's, and its floor at bytes 12-15 must equal the host floor. Recovering peers
            // and peers without a slot above 0 are ignored.
            if (!hosting || IsClient || !peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0 || peer.recoveryRequired || peer.transportRecoveryPending || !IsCompletePlayerShotPacket(packet, ending, 0, -1) || currentEnvelopeBinding != peer.originBinding || BitConverter.ToUInt32(packet, 16) != peer.originBinding || BitConverter.ToInt32(packet, 12) != hostFloorCounter)
                return;
            // Session, epoch, binding and floor are captured here so they can be compared again
            // after the local handlers have run.
            Guid session = wireSessionId;
            uint epoch = sessionEpoch;
            uint binding = peer.originBinding;
            int floor = hostFloorCounter;
            // The packet is cloned so that stamping the peer's assigned slot into byte 5 leaves
            // the caller's buffer unchanged. Whatever slot the client wrote there is replaced.
            var relayed = (byte[])packet.Clone();
            relayed[5] = (byte)peer.assignedSlot;
            EtgMultiplayerPlugin.PlayerShotProductionTarget target = CapturePlayerShotTarget(peer);
            EtgMultiplayerPlugin.PlayerShotOwnerLease lease;
            if (!TryPlayerShotOwner(relayed, out lease) || !PlayerShotTargetIdentityCurrent(target)) return;
            // This must run before HandlePlayerShotEnds, because that call adds every key to
            // endedTeammateShots. Only ids that were not already ended go into newlyEnded.
            HashSet<uint> newlyEnded = null;
            if (ending)
            {
                newlyEnded = new HashSet<uint>();
                for (int i = 0; i < relayed[6]; i++)
                {
                    uint id = BitConverter.ToUInt32(relayed, 24 + i * 4);
                    if (!endedTeammateShots.Contains(PlayerShotKey(peer.assignedSlot, id))) newlyEnded.Add(id);
                }
            }
            // The relay happens only if the host's own handling of the packet succeeds.
            if (ending ? !HandlePlayerShotEnds(relayed) : !HandlePlayerShots(relayed)) return;
            EtgMultiplayerPlugin.Peer current;
            EtgMultiplayerPlugin.PlayerShotOwnerLease currentLease;
            // Everything is revalidated after the handlers. If any captured value, the peer object
            // or the lease has changed, nothing is relayed.
            if (!sessionStarted || session != wireSessionId || epoch != sessionEpoch || floor != hostFloorCounter || !peers.TryGetValue(source, out current) || !ReferenceEquals(peer, current) || peer.originBinding != binding || !PlayerShotTargetIdentityCurrent(target) || !playerShotOwners.TryGetValue(peer.assignedSlot, out currentLease) || !ReferenceEquals(lease, currentLease) || !PlayerShotOwnerCurrent(currentLease))
                return;
            // Raises the peer's highest seen shot id, reading each entry's id with a stride of 4
            // for end packets and 52 for shot packets.
            for (int i = 0; i < relayed[6]; i++)
                peer.highestPlayerShotId = Math.Max(peer.highestPlayerShotId, BitConverter.ToUInt32(relayed, 24 + i * (ending ? 4 : 52)));
            EnqueuePlayerShotRelay(relayed, currentLease, peer, ending, newlyEnded);
        }

        /// <summary>
        /// Ends a local shot only when its lease is the current local owner lease. If the lease is
        /// stale, the projectile stays in localPlayerShots.
        /// </summary>
        private void ForgetLocalPlayerShot(Projectile projectile, bool captureFinalPosition = true)
        {
            EtgMultiplayerPlugin.PlayerShot shot;
            if (!localPlayerShots.TryGetValue(projectile, out shot)) return;
            if (!PrepareLocalPlayerShotOwner() || !ReferenceEquals(shot.ownerLease, localPlayerShotOwner)) return;
            EndPlayerShotProduction(shot, captureFinalPosition);
            localPlayerShots.Remove(projectile);
            ChallengeFriendlyFireVisualEnded(PlayerShotKey(shot.ownerLease.slot, shot.frame.id));
            playerShotTimer = 0f;
        }

        /// <summary>
        /// Applies an end packet: each listed id is marked ended and its replica destroyed. Returns
        /// false on a bad packet, a local slot, or a lease that stops being current.
        /// </summary>
        private bool HandlePlayerShotEnds(byte[] packet)
        {
            if (!IsCompletePlayerShotPacket(packet, true, 0, -1)) return false;
            int slot = packet[5];
            // Ignores shots from the local player's own slot: mySlot on a client, and slot 0 on
            // the host.
            if (slot > 3 || slot == (IsClient ? mySlot : 0)) return false;
            EtgMultiplayerPlugin.PlayerShotOwnerLease lease;
            if (!TryPlayerShotOwner(packet, out lease)) return false;
            for (int i = 0; i < packet[6]; i++)
            {
                // The lease is checked before each id, so processing stops partway through with
                // false once the owner is no longer current.
                if (!PlayerShotOwnerCurrent(lease)) return false;
                uint id = BitConverter.ToUInt32(packet, 24 + i * 4);
                // Id 0 entries are skipped.
                if (id == 0u) continue;
                ulong key = PlayerShotKey(slot, id);
                if (verboseLogs || EtgMultiplayerPlugin.PlayerShotModel.Trace)
                {
                    EtgMultiplayerPlugin.PlayerShot ended;
                    if (teammateShots.TryGetValue(key, out ended) && shotEndArrivalLogs < 30)
                    {
                        shotEndArrivalLogs++;
                        // livedMs is -1 when the replica never recorded a firstSeen time.
                        float livedMs = ended.firstSeen > 0f ? (Time.unscaledTime - ended.firstSeen) * 1000f : -1f;
                        LogBoth("[shots-end] slot=" + slot + " id=" + id + " livedMs=" + Mathf.RoundToInt(livedMs) + " visual=" + (ended.visual != null ? 1 : 0) + " lastSeq=" + (uint)(ended.frame != null ? (int)ended.frame.sequence : 0));
                    }
                }
                // The key is recorded as ended even when no replica exists for it.
                // RelayPlayerShotPacket uses this set to work out which ids are newly ended.
                endedTeammateShots.Add(key);
                DestroyTeammateShot(key, null);
            }
            return PlayerShotOwnerCurrent(lease);
        }

        /// <summary>
        /// The expected argument stops a caller from removing a different replica that has since
        /// been stored under the same key.
        /// </summary>
        private void DestroyTeammateShot(ulong key, EtgMultiplayerPlugin.PlayerShot expected = null)
        {
            EtgMultiplayerPlugin.PlayerShot shot;
            if (!teammateShots.TryGetValue(key, out shot) || (expected != null && !ReferenceEquals(expected, shot))) return;
            teammateShots.Remove(key);
            ChallengeFriendlyFireVisualEnded(key);
            teammateShotsEnded++;
            ReleaseTeammateShotToPool(shot);
        }

        private void TickPlayerShots(float dt)
        {
            // Once a game over is requested or settlement is finalized, no shot work runs at all.
            if (gameOverRequested || settlementFinalized) return;
            if (!sessionStarted || !CanCreateEnemyDummies()) return;
            // Order per frame: local production, then teammate replicas, then friendly fire, then
            // diagnostics.
            TickPlayerShotProduction(dt);
            TickTeammateShots(dt);
            TickChallengeFriendlyFire(dt);
            PlayerShotModelDiagLog();
        }

        /// <summary>
        /// The shared scratch lists are reused unless a tick is already using them, in which case a
        /// nested call allocates its own lists.
        /// </summary>
        private void TickTeammateShots(float dt)
        {
            bool useScratch = !teammateShotScratchInUse;
            var snapshot = useScratch ? scratchTeammateShotSnapshot : new List<KeyValuePair<ulong, EtgMultiplayerPlugin.PlayerShot>>();
            var colliders = useScratch ? scratchTeammateShotColliders : new List<Collider>();
            if (useScratch) teammateShotScratchInUse = true;
            try
            {
                // teammateShots is copied first so that TickTeammateShot can remove entries while
                // the copy is iterated.
                foreach (var pair in teammateShots) snapshot.Add(pair);
                foreach (var pair in snapshot) TickTeammateShot(pair.Key, pair.Value, dt, colliders);
            }
            finally
            {
                // Clearing in finally leaves the scratch lists empty and released even if a shot
                // tick throws.
                snapshot.Clear();
                colliders.Clear();
                if (useScratch) teammateShotScratchInUse = false;
            }
        }

        /// <summary>
        /// Updates one replica for this frame: it retires stale owners, expires silent shots,
        /// creates the visual lazily, picks a display position, and writes sprite state only when
        /// it has changed since the last applied value.
        /// </summary>
        private void TickTeammateShot(ulong key, EtgMultiplayerPlugin.PlayerShot shot, float dt, List<Collider> colliders)
        {
            EtgMultiplayerPlugin.PlayerShot current;
            // Skips keys that were removed or replaced after the snapshot was taken.
            if (!teammateShots.TryGetValue(key, out current) || !ReferenceEquals(current, shot)) return;
            if (!PlayerShotOwnerCurrent(shot.ownerLease))
            {
                RetirePlayerShotOwner(shot.frame.owner, shot.ownerLease);
                DestroyTeammateShot(key, shot);
                return;
            }
            // A shot with no update for over 0.75 s is destroyed without an end packet.
            if (shot.frame.AdvanceSilence(BraveTime.DeltaTime, Time.frameCount) > 0.75f)
            {
                DestroyTeammateShot(key, shot);
                return;
            }
            bool refreshed = false;
            tk2dBaseSprite afterImageSource = null;
            if (shot.visual == null)
            {
                Projectile prefab = ResolvePlayerShotPrefab(shot.frame);
                // Resolving the prefab can change state, so the replica is checked again before it
                // is used.
                if (!PlayerShotRenderCurrent(key, shot)) return;
                tk2dBaseSprite prefabSprite = PlayerShotSprite(prefab);
                if (prefabSprite == null || prefabSprite.Collection == null)
                {
                    // Non-shell shots with no usable sprite are reported once and then retried on
                    // every tick. Shell shots fall back to a neutral visual instead.
                    if (!shot.shell)
                    {
                        if (!shot.countedMissing)
                        {
                            shot.countedMissing = true;
                            NotePlayerShotVisualMissing(shot.frame, prefab == null ? "prefab" : "sprite");
                        }
                        return;
                    }
                    shot.neutralVisual = true;
                }
                string name = verboseLogs ? "EtgmTeammateShot_" + shot.frame.owner.ToString() + "_" + shot.frame.id.ToString() : "EtgmTeammateShot";
                tk2dSprite created = shot.neutralVisual ? CompatShotShell.CreateNeutral(name) : AcquireTeammateShotVisual(prefabSprite, name);
                // If the replica went stale while the visual was being created, the new object is
                // destroyed rather than leaked.
                if (!PlayerShotRenderCurrent(key, shot))
                {
                    if (created != null) UnityEngine.Object.Destroy(created.gameObject);
                    return;
                }
                if (created == null) return;
                shot.visual = created;
                // Clearing visualPrimed forces every applied-state branch below to write its value
                // on this tick.
                shot.visualPrimed = false;
                if (shot.mesh != null) shot.mesh.Reset();
                shot.visual.transform.position = shot.frame.position;
                afterImageSource = shot.neutralVisual ? null : prefabSprite;
                refreshed = true;
                teammateShotsCreated++;
            }
            tk2dSprite sprite = shot.visual;
            float x, y, z;
            Vector3 displayed;
            // While game time is paused, the sprite keeps its current position.
            if (!SourceClock.Legacy && BraveTime.DeltaTime <= 0f)
            {
                displayed = sprite.transform.position;
            }
            else if (!SourceClock.Legacy && shot.motion.Count > 0)
            {
                // The display clock runs 55 ms behind unscaled time, and it only advances by
                // unscaled delta while game delta is positive.
                shot.clock.Advance(Time.unscaledTime - 0.055f, BraveTime.DeltaTime > 0f ? Time.unscaledDeltaTime : 0f);
                byte mode;
                // When display time is past the newest sample, the model extrapolates forward,
                // capped at 0.35 s. For example, 0.2 s ahead extrapolates 0.2 s (mode 1), while
                // 0.5 s ahead evaluates at 0.35 s and holds there (mode 2).
                if (shot.modelLinear && !EtgMultiplayerPlugin.PlayerShotModel.Legacy && shot.clock.DisplayTime > shot.motion.NewestTime)
                {
                    float ahead = shot.clock.DisplayTime - shot.motion.NewestTime;
                    shot.model.EvalForward(ahead < 0.35f ? ahead : 0.35f, out x, out y, out z);
                    if (ahead < 0.35f) { mode = 1; playerShotModelExtrapFrames++; }
                    else { mode = 2; playerShotModelHoldFrames++; }
                }
                else
                {
                    mode = shot.clock.SampleTarget(shot.motion, CompanionStateInterval, shot.frame.velocity.x, shot.frame.velocity.y, out x, out y, out z);
                }
                SourceClockCountMode(mode);
                SourceClockTraceRecord(1, shot.frame.owner, shot.frame.id, shot.frame.sourceMillis, shot.frame.lastPacket, shot.clock.DisplayTime, mode, shot.frame.flags);
                // The optional jump cap limits how far x and y may move from the sprite's current
                // position in one step.
                if (replicaJumpCap)
                    shot.clock.ClampCorrection(ref x, ref y, sprite.transform.position.x, sprite.transform.position.y, shot.motion.RecentSpeed(), BraveTime.DeltaTime > 0f ? Time.unscaledDeltaTime : 0f, shot.frame.velocity.magnitude);
                displayed = new Vector3(x, y, z);
            }
            else
            {
                // This path samples the motion buffer at the same 55 ms delay and falls back to
                // the last frame position when sampling fails.
                displayed = shot.motion.TrySample(Time.unscaledTime - 0.055f, out x, out y, out z) ? new Vector3(x, y, z) : shot.frame.position;
            }
            sprite.transform.position = displayed;
            sprite.transform.rotation = Quaternion.Euler(0f, 0f, shot.frame.angle);
            try
            {
                // A sprite id outside the collection's definitions is ignored, as is any sprite id
                // on a neutral visual.
                if (!shot.neutralVisual && shot.frame.spriteId < sprite.Collection.spriteDefinitions.Length && sprite.spriteId != shot.frame.spriteId)
                {
                    refreshed = true;
                    sprite.SetSprite((int)shot.frame.spriteId);
                    shot.visualPrimed = false;
                }
            }
            finally
            {
                // Runs in finally so that every created or re-sprited visual has its colliders
                // disabled, even if SetSprite throws.
                if (refreshed && PlayerShotRenderCurrent(key, shot) && ReferenceEquals(shot.visual, sprite))
                {
                    colliders.Clear();
                    sprite.GetComponents(colliders);
                    foreach (Collider collider in colliders)
                    {
                        // Stops early if the replica was destroyed or replaced while its colliders
                        // were being walked.
                        if (!PlayerShotRenderCurrent(key, shot) || !ReferenceEquals(shot.visual, sprite)) break;
                        if (collider != null) collider.enabled = false;
                    }
                }
            }
            if (!PlayerShotRenderCurrent(key, shot) || !ReferenceEquals(shot.visual, sprite)) return;
            float scaleX = shot.frame.scale.x;
            float scaleY = shot.frame.scale.y;
            if (!shot.visualPrimed || shot.appliedScaleX != scaleX || shot.appliedScaleY != scaleY)
            {
                sprite.scale = new Vector3(scaleX, scaleY, 1f);
                shot.appliedScaleX = scaleX;
                shot.appliedScaleY = scaleY;
            }
            // Flag bits: 1 makes the sprite visible, 2 flips X, 4 flips Y, and 8 is passed to the
            // mesh Apply call.
            bool flipX = (shot.frame.flags & 2) != 0;
            bool flipY = (shot.frame.flags & 4) != 0;
            if (!shot.visualPrimed || shot.appliedFlipX != flipX)
            {
                sprite.FlipX = flipX;
                shot.appliedFlipX = flipX;
            }
            if (!shot.visualPrimed || shot.appliedFlipY != flipY)
            {
                sprite.FlipY = flipY;
                shot.appliedFlipY = flipY;
            }
            if (shot.mesh == null) shot.mesh = new ReplaySpriteMesh();
            shot.mesh.Apply(sprite, (shot.frame.flags & 8) != 0);
            // appliedHeight is not updated until the z-depth block below, so both checks compare
            // against the same previous height.
            if (!shot.visualPrimed || shot.appliedHeight != shot.height) sprite.HeightOffGround = shot.height;
            // The packed key allows one integer comparison; for example, opaque red (255,0,0,255)
            // packs to 0xFF0000FF.
            int colorKey = PlayerShotModelColorKey(shot.color);
            if (!shot.visualPrimed || shot.appliedColorKey != colorKey)
            {
                sprite.color = (Color)shot.color;
                shot.appliedColorKey = colorKey;
            }
            bool visible = (shot.frame.flags & 1) != 0;
            if (!shot.visualPrimed || shot.appliedVisible != visible)
            {
                sprite.renderer.enabled = visible;
                shot.appliedVisible = visible;
            }
            // Z depth is recomputed only when the height changes or the displayed y moves by more
            // than 0.0001.
            if (!shot.visualPrimed || shot.appliedHeight != shot.height || Math.Abs(displayed.y - shot.appliedPosY) > 0.0001f)
            {
                sprite.UpdateZDepth();
                shot.appliedHeight = shot.height;
                shot.appliedPosY = displayed.y;
            }
            shot.visualPrimed = true;
            // afterImageSource is set only on the tick the visual was created from a prefab, so
            // the after-image is built once.
            if (afterImageSource != null) shot.afterImage = PlayerShotAfterImage.Create(afterImageSource, sprite);
            TickTeammateTrailZone(shot, displayed);
        }

        /// <summary>
        /// On clients, spawns cosmetic trail zones behind a replica at the prefab's spawn period,
        /// at most once per frame.
        /// </summary>
        private void TickTeammateTrailZone(EtgMultiplayerPlugin.PlayerShot shot, Vector3 displayed)
        {
            if (TeammateTrailZoneDisabled) return;
            if (!IsClient || shot == null || shot.frame == null) return;
            if (!shot.trailResolved) ResolveTeammateTrailZone(shot);
            if (shot.trailZonePrefab == null || !(shot.trailSpawnPeriod > 0f)) return;
            if (shot.trailFrame == Time.frameCount) return;
            shot.trailFrame = Time.frameCount;
            shot.trailSpawnElapsed += BraveTime.DeltaTime;
            // Leftover time carries over: with a period of 0.1 and 0.13 elapsed, one zone spawns
            // and 0.03 remains. Even if several periods have passed, only one zone spawns per
            // frame.
            if (!(shot.trailSpawnElapsed > shot.trailSpawnPeriod)) return;
            shot.trailSpawnElapsed -= shot.trailSpawnPeriod;
            // The z value is set to the displayed y before the modifier's offset is added.
            Vector3 spawnAt = new Vector3(displayed.x, displayed.y, displayed.y) + shot.trailSpawnOffset;
            SpawnTeammateTrailZone(shot, spawnAt);
        }

        /// <summary>
        /// Runs once per shot, because trailResolved is set first; a failed or skipped resolve
        /// leaves trailZonePrefab null for good.
        /// </summary>
        private void ResolveTeammateTrailZone(EtgMultiplayerPlugin.PlayerShot shot)
        {
            shot.trailResolved = true;
            try
            {
                if (shot.frame == null || pickupWireMap == null || pickupWireMap.ShadowGun(pickupWireMap.FromWirePickupId(shot.frame.template, true)) == null) return;
                Projectile prefab = ResolvePlayerShotPrefab(shot.frame);
                var modifier = prefab == null ? null : prefab.GetComponent<ProjectileSpawnedTrailModifier>();
                if (modifier == null) { TeammateTrailZoneSkip(shot, "no-modifier", ""); return; }
                // Modifiers with an in-flight spawn transform are skipped.
                if (modifier.InFlightSpawnTransform != null) { TeammateTrailZoneSkip(shot, "no-modifier", "in-flight"); return; }
                if (!(modifier.SpawnPeriod > 0f)) { TeammateTrailZoneSkip(shot, "no-modifier", "period-le"); return; }
                GameObject trailPrefab = modifier.TrailPrefab;
                if (trailPrefab == null) { TeammateTrailZoneSkip(shot, "no-prefab", ""); return; }
                var zone = trailPrefab.GetComponent<ProjectileTrailDamageZone>();
                if (zone == null) { TeammateTrailZoneSkip(shot, "no-zone", ""); return; }
                // Only zone prefabs with a positive delayTime are used.
                if (!(zone.delayTime > 0f)) { TeammateTrailZoneSkip(shot, "delay-le", ""); return; }
                shot.trailZonePrefab = trailPrefab;
                shot.trailSpawnPeriod = modifier.SpawnPeriod;
                shot.trailSpawnOffset = modifier.WorldSpaceSpawnOffset;
            }
            catch (Exception e)
            {
                shot.trailZonePrefab = null;
                teammateTrailZonesFailed++;
                TeammateTrailZoneLog("[trailzone] resolve-fail id=" + (shot.frame == null ? 0u : shot.frame.id) + " cause=" + e.GetType().Name + " failed=" + teammateTrailZonesFailed);
            }
        }

        private void SpawnTeammateTrailZone(EtgMultiplayerPlugin.PlayerShot shot, Vector3 position)
        {
            try
            {
                GameObject instance = SpawnManager.SpawnVFX(shot.trailZonePrefab, position, Quaternion.identity, true);
                if (instance == null)
                {
                    teammateTrailZonesFailed++;
                    TeammateTrailZoneSkip(shot, "spawn-null", "instance");
                    return;
                }
                var zone = instance.GetComponent<ProjectileTrailDamageZone>();
                if (zone == null)
                {
                    teammateTrailZonesFailed++;
                    SpawnManager.Despawn(instance);
                    TeammateTrailZoneSkip(shot, "no-zone", "instance");
                    return;
                }
                // The spawned zone deals no damage and applies no fire.
                zone.damageToDeal = 0f;
                zone.AppliesFire = false;
                teammateTrailZonesSpawned++;
                shot.trailZoneSpawns++;
                TeammateTrailZoneLog("[trailzone] spawn slot=" + shot.frame.owner + " id=" + shot.frame.id + " n=" + shot.trailZoneSpawns + " prefab=" + shot.trailZonePrefab.name + " pos=" + position.x.ToString("F1") + "," + position.y.ToString("F1") + " frame=" + Time.frameCount + " dmg=0 fire=0");
            }
            catch (Exception e)
            {
                teammateTrailZonesFailed++;
                TeammateTrailZoneLog("[trailzone] spawn-fail id=" + (shot.frame == null ? 0u : shot.frame.id) + " cause=" + e.GetType().Name + " failed=" + teammateTrailZonesFailed);
            }
        }

        private void TeammateTrailZoneSkip(EtgMultiplayerPlugin.PlayerShot shot, string cause, string detail)
        {
            teammateTrailZonesSkipped++;
            // Skips are always counted, but only the first one and every tenth one are logged.
            if (teammateTrailZonesSkipped != 1L && teammateTrailZonesSkipped % 10L != 0L) return;
            TeammateTrailZoneLog("[trailzone] skip id=" + (shot == null || shot.frame == null ? 0u : shot.frame.id) + " cause=" + cause + (string.IsNullOrEmpty(detail) ? "" : " detail=" + detail) + " skipped=" + teammateTrailZonesSkipped + " failed=" + teammateTrailZonesFailed);
        }

        /// <summary>
        /// After 60 messages, a single summary line is logged and everything after it is dropped.
        /// </summary>
        private void TeammateTrailZoneLog(string message)
        {
            if (teammateTrailZoneLogs >= 60)
            {
                if (!teammateTrailZoneLogTruncated)
                {
                    teammateTrailZoneLogTruncated = true;
                    LogBoth("[trailzone] truncated=1 total=" + teammateTrailZonesSpawned + " skipped=" + teammateTrailZonesSkipped + " failed=" + teammateTrailZonesFailed);
                }
                return;
            }
            teammateTrailZoneLogs++;
            LogBoth(message);
        }

        /// <summary>
        /// Decisions are checked in priority order: Full for an ended shot, a non-live model or a
        /// velocity change; then Warmup if no birth was sent; then Correction; then a pending
        /// Warmup; then Keepalive; otherwise None.
        /// </summary>
        private static EtgMultiplayerPlugin.PlayerShotSendDecision DecidePlayerShotSend(EtgMultiplayerPlugin.PlayerShotSendState state)
        {
            if (state.ended || !state.modelLive || state.velocityChanged) return EtgMultiplayerPlugin.PlayerShotSendDecision.Full;
            if (!state.birthSent) return EtgMultiplayerPlugin.PlayerShotSendDecision.Warmup;
            if (state.appearanceChanged || state.angleChanged || state.deviationOverThreshold) return EtgMultiplayerPlugin.PlayerShotSendDecision.Correction;
            if (state.warmupPending) return EtgMultiplayerPlugin.PlayerShotSendDecision.Warmup;
            if (state.keepaliveDue) return EtgMultiplayerPlugin.PlayerShotSendDecision.Keepalive;
            return EtgMultiplayerPlugin.PlayerShotSendDecision.None;
        }

        private static float PlayerShotCorrectionThreshold(float speed)
        {
            // The threshold is speed/120 + 0.05, with a floor of 0.5. For example, a speed of 60
            // gives 0.55, and a speed of 20 gives 0.217, which is raised to 0.5.
            float threshold = speed * 0.008333334f + 0.05f;
            return threshold > 0.5f ? threshold : 0.5f;
        }

        private static bool PlayerShotVelocityChanged(float vx, float vy, float anchorVx, float anchorVy)
        {
            float dx = vx - anchorVx;
            float dy = vy - anchorVy;
            float delta = (float)Math.Sqrt(dx * dx + dy * dy);
            float anchorSpeed = (float)Math.Sqrt(anchorVx * anchorVx + anchorVy * anchorVy);
            // Tolerance is 1% of the anchor speed, with a minimum of 1; an anchor speed of 200
            // allows a change of 2.
            float tolerance = anchorSpeed * 0.01f;
            if (tolerance < 1f) tolerance = 1f;
            return delta > tolerance;
        }

        private static float PlayerShotAngleDelta(float left, float right)
        {
            // The difference is wrapped into [-180, 180] and its absolute value returned. For
            // example, 350 and 10 give 340, which wraps to -20 and returns 20.
            float delta = left - right;
            while (delta > 180f) delta -= 360f;
            while (delta < -180f) delta += 360f;
            return delta < 0f ? -delta : delta;
        }

        private static bool PlayerShotAppearanceChanged(ushort spriteId, byte flags, float scaleX, float scaleY, float height, int color, ushort sentSpriteId, byte sentFlags, float sentScaleX, float sentScaleY, float sentHeight, int sentColor)
        {
            // Uses exact float equality, so any change at all in scale or height counts as an
            // appearance change.
            return spriteId != sentSpriteId || flags != sentFlags || scaleX != sentScaleX || scaleY != sentScaleY || height != sentHeight || color != sentColor;
        }

        private static int PlayerShotModelColorKey(Color32 color)
        {
            return color.r | color.g << 8 | color.b << 16 | color.a << 24;
        }
    }
}
