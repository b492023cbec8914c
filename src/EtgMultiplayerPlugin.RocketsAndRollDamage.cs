/*
 * Synchronises sky rockets between host and clients, and also handles dodge-roll damage against
 * replica enemies, pooled teammate shot sprites and per-player room footprints. On the host,
 * TickActiveRocketSync broadcasts a validated state frame for each live rocket every 0.05 seconds.
 * When a rocket disappears, it queues an end frame and resends it every 0.25 seconds until each
 * live peer has acknowledged it through HandleRocketAck. On a client, HandleRocketState keeps one
 * interpolated visual per rocket id, and HandleRocketEnd queues the landing. The client tick
 * applies each landing once, records the id in completedRocketIds and answers with a control
 * packet. Harmony hooks toggle collision with replica enemies while the local player rolls, and
 * apply roll damage on contact.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Dungeonator;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using tk2dRuntime.TileMap;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns null rather than throwing on any bad input. The phase must be 0 to 2, and the
        /// flags may use only bits 1, 2, 4, 8 and 16. Every float field must be finite before it is
        /// read into the frame. The int fields at 40 and 52 and the length fields at 68 and 70 are
        /// not float-checked.
        /// </summary>
        private static RocketFrame ReadRocketPacket(byte[] packet)
        {
            if (!IsCompleteRocketPacket(packet) || packet[5] > 2 || (packet[6] & ~0x1f) != 0)
                return null;

            var frame = new RocketFrame();
            frame.phase = packet[5];
            frame.flags = packet[6];
            frame.id = BitConverter.ToInt32(packet, 8);
            frame.sequence = BitConverter.ToUInt32(packet, 12);
            for (var offset = 16; offset <= 36; offset += 4)
                if (!IsFinite(BitConverter.ToSingle(packet, offset)))
                    return null;
            foreach (var offset in new int[] { 44, 48, 56, 60, 64, 72, 76 })
                if (!IsFinite(BitConverter.ToSingle(packet, offset)))
                    return null;
            frame.position = new Vector3(BitConverter.ToSingle(packet, 16),
                BitConverter.ToSingle(packet, 20), BitConverter.ToSingle(packet, 24));
            frame.rotation = BitConverter.ToSingle(packet, 28);
            frame.scale = new Vector2(BitConverter.ToSingle(packet, 32),
                BitConverter.ToSingle(packet, 36));
            frame.sprite = BitConverter.ToInt32(packet, 40);
            frame.target = new Vector2(BitConverter.ToSingle(packet, 44),
                BitConverter.ToSingle(packet, 48));
            frame.markerSprite = BitConverter.ToInt32(packet, 52);
            frame.radius = BitConverter.ToSingle(packet, 56);
            frame.damage = BitConverter.ToSingle(packet, 60);
            frame.delay = BitConverter.ToSingle(packet, 64);
            frame.height = BitConverter.ToSingle(packet, 72);
            frame.markerHeight = BitConverter.ToSingle(packet, 76);
            // Ids and sequences must be positive. Damage and delay must be within 0 to 10. Radius
            // and both scale axes are bounded by 100.
            if (frame.id <= 0 || frame.sequence == 0 || frame.sprite < 0 ||
                frame.markerSprite < 0 || frame.radius < 0f ||
                frame.radius > 100f || frame.damage < 0f ||
                frame.damage > 10f || frame.delay < 0f || frame.delay > 10f ||
                Mathf.Abs(frame.scale.x) > 100f ||
                Mathf.Abs(frame.scale.y) > 100f)
                return null;
            // The template and owner strings follow the fixed header, using the lengths stored at
            // 68 and 70. Lengths that run past the packet raise ArgumentOutOfRangeException.
            // Invalid UTF-8 in the template raises DecoderFallbackException because the decoder is
            // built to throw. Both derive from ArgumentException, so the single catch turns either
            // into a rejected packet.
            try
            {
                var templateLength = BitConverter.ToUInt16(packet, 68);
                var ownerLength = BitConverter.ToUInt16(packet, 70);
                frame.template = new UTF8Encoding(false, true).GetString(
                    packet, RocketHeaderSize, templateLength);
                frame.ownerGuid = Encoding.ASCII.GetString(
                    packet, RocketHeaderSize + templateLength, ownerLength);
                return frame;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up the SkyRocket prefab a frame names, keyed by owner and template name. Misses
        /// are recorded as null as well as hits, so the cache can answer both. The owner's enemy
        /// prefab is resolved before the scan of loaded SkyRocket objects.
        /// </summary>
        private SkyRocket ResolveRocketTemplate(RocketFrame frame)
        {
            var key = new RocketTemplateKey { Owner = frame.ownerGuid, Template = frame.template };
            var now = Time.unscaledTime;
            SkyRocket cached;
            if (rocketTemplates.TryGet(key, now, out cached))
                return cached;
            if (!string.IsNullOrEmpty(frame.ownerGuid))
                ResolveEnemyResourcePrefab(frame.ownerGuid);
            foreach (var candidate in Resources.FindObjectsOfTypeAll<SkyRocket>())
            {
                // Only objects outside any scene are accepted, which in Unity means prefab assets
                // rather than live rockets. A rocket currently flying in the world can never
                // become the template.
                if (candidate == null || candidate.gameObject.scene.IsValid() ||
                    candidate.name != frame.template)
                    continue;
                rocketTemplates.Record(key, candidate, now);
                return candidate;
            }
            rocketTemplates.Record(key, null, now);
            return null;
        }

        /// <summary>
        /// Client side: ignores frames for rockets that already landed or have a pending end, so a
        /// late state packet cannot revive a finished rocket.
        /// </summary>
        private void HandleRocketState(byte[] packet)
        {
            var frame = ReadRocketPacket(packet);
            if (frame == null || completedRocketIds.Contains(frame.id) ||
                rocketEnds.ContainsKey(frame.id))
                return;
            RocketVisual current;
            if (rocketVisuals.TryGetValue(frame.id, out current))
            {
                // The sequence test uses wrapping subtraction. With a current sequence of
                // 0xFFFFFFFF and an incoming 1, the difference is 2 and the frame is accepted,
                // while equal or older sequences are dropped. A frame that changes template or
                // owner for an existing id is also dropped.
                if (unchecked((int)(frame.sequence - current.frame.sequence)) <= 0 ||
                    frame.template != current.frame.template ||
                    frame.ownerGuid != current.frame.ownerGuid)
                    return;
            }
            else
            {
                // New visuals are capped at 256 concurrent rocket ids; extra rockets are simply
                // not shown.
                if (rocketVisuals.Count >= 256)
                    return;
                current = new RocketVisual();
                rocketVisuals[frame.id] = current;
            }
            current.frame = frame;
            current.receivedAt = Time.unscaledTime;
        }

        /// <summary>
        /// An end for an already completed id is answered again with the same control packet sent
        /// at completion, so a repeated end still gets a reply. Otherwise the visual is torn down
        /// before the landing is queued, and pending ends are capped at 1024.
        /// </summary>
        private void HandleRocketEnd(byte[] packet)
        {
            var frame = ReadRocketPacket(packet);
            if (frame == null)
                return;
            if (completedRocketIds.Contains(frame.id))
            {
                SendWorldPacket(BuildPickupControl(EnemySnapshotChunkSize, frame.id), manualPeer);
                return;
            }
            if (rocketEnds.ContainsKey(frame.id) || rocketEnds.Count >= 1024)
                return;
            DestroyRocketVisual(frame.id);
            rocketEnds[frame.id] = new RocketEnd { frame = frame };
        }

        /// <summary>
        /// The acknowledged rocket id is read from offset 8, as in the rocket packet. Acks from
        /// unknown handles or for ids with no pending end are ignored.
        /// </summary>
        private void HandleRocketAck(byte[] packet, PeerHandle source)
        {
            Peer player;
            RocketEnd end;
            if (peers.TryGetValue(source, out player) &&
                rocketEnds.TryGetValue(BitConverter.ToInt32(packet, 8), out end))
                end.acknowledged.Add(player.participantId);
        }

        /// <summary>
        /// The three tick lists are snapshots that let the loops remove entries from the
        /// dictionaries they mirror. They are cleared in finally so an exception cannot leave stale
        /// entries for the next tick.
        /// </summary>
        private void TickRocketSync(float dt)
        {
            if (!sessionStarted || !CanCreateEnemyDummies())
                return;
            try
            {
                TickActiveRocketSync(dt);
            }
            finally
            {
                hostRocketTick.Clear();
                rocketVisualTick.Clear();
                rocketEndTick.Clear();
            }
        }

        private void TickActiveRocketSync(float dt)
        {
            // The host part sends rocket state at 20 Hz. Each rocket is handled from a snapshot
            // because a destroyed rocket is removed from hostRockets inside the loop.
            rocketSendTimer -= dt;
            if (!IsClient)
            {
                if (rocketSendTimer <= 0f)
                {
                    rocketSendTimer = 0.05f;
                    foreach (var item in hostRockets)
                        hostRocketTick.Add(item);
                    foreach (var item in hostRocketTick)
                    {
                        var rocket = item.Value;
                        // A destroyed rocket gets its sequence bumped before its end is queued, so
                        // the end frame is newer than the last state frame sent for it.
                        if (rocket.rocket == null)
                        {
                            ++rocket.frame.sequence;
                            QueueRocketEnd(rocket.frame);
                            hostRockets.Remove(item.Key);
                        }
                        else if (rocket.rocket.sprite != null)
                        {
                            ObserveRocketFrame(rocket);
                            BroadcastWorldPacket(BuildRocketPacket(113, rocket.frame));
                        }
                    }
                }
                // Pending ends are resent every 0.25 seconds to each peer that has an assigned
                // slot, a lastRx below 8 and no ack on record. An end is dropped once a pass finds
                // no such peer, including the first pass when no peer qualifies.
                if (rocketEnds.Count == 0)
                    return;
                foreach (var item in rocketEnds)
                    rocketEndTick.Add(item);
                foreach (var item in rocketEndTick)
                {
                    var end = item.Value;
                    if (Time.unscaledTime < end.nextSend)
                        continue;
                    end.nextSend = Time.unscaledTime + 0.25f;
                    var confirmed = true;
                    foreach (var player in peers.Values)
                    {
                        if (player.assignedSlot <= 0 ||
                            player.lastRx >= 8f ||
                            end.acknowledged.Contains(player.participantId))
                            continue;
                        SendWorldPacket(end.packet, player.handle);
                        confirmed = false;
                    }
                    if (confirmed)
                        rocketEnds.Remove(item.Key);
                }
                return;
            }

            // Client part: a visual with no new state for over 2 seconds is destroyed. The
            // template is resolved lazily, and drawing waits until it is found.
            foreach (var item in rocketVisuals)
                rocketVisualTick.Add(item);
            foreach (var item in rocketVisualTick)
            {
                var visual = item.Value;
                if (Time.unscaledTime - visual.receivedAt > 2f)
                {
                    DestroyRocketVisual(item.Key);
                    continue;
                }
                if (visual.template == null)
                    visual.template = ResolveRocketTemplate(visual.frame);
                if (visual.template != null)
                    DrawRocketVisual(visual, dt);
            }
            if (rocketEnds.Count == 0)
                return;
            foreach (var item in rocketEnds)
                rocketEndTick.Add(item);
            foreach (var item in rocketEndTick)
            {
                var end = item.Value;
                if (Time.unscaledTime < end.nextSend)
                    continue;
                end.nextSend = Time.unscaledTime + 0.25f;
                // Flag 2 marks an end that needs the template to land. If the template is not yet
                // available, the end stays queued and is retried 0.25 seconds later instead of
                // completing without its effects.
                var template = (end.frame.flags & 2) != 0
                    ? ResolveRocketTemplate(end.frame) : null;
                if ((end.frame.flags & 2) != 0 && template == null)
                    continue;
                // The id goes into completedRocketIds before the landing is applied, so later
                // state or end packets for it are ignored and the landing cannot run twice. Ends
                // without flag 2 complete with no landing effects.
                completedRocketIds.Add(item.Key);
                rocketEnds.Remove(item.Key);
                if (template != null)
                    ApplyRocketLanding(end.frame, template);
                SendWorldPacket(BuildPickupControl(EnemySnapshotChunkSize, item.Key), manualPeer);
            }
        }

        /// <summary>
        /// Copies depth, orientation, colour and sorting settings from the template sprite so the
        /// copy layers like the original. The shared material is taken only when the source uses an
        /// override material.
        /// </summary>
        private static void ConfigureRocketSprite(tk2dSprite sprite, tk2dBaseSprite source)
        {
            sprite.IsPerpendicular = source.IsPerpendicular;
            sprite.independentOrientation = source.independentOrientation;
            sprite.ignoresTiltworldDepth = source.ignoresTiltworldDepth;
            sprite.depthUsesTrimmedBounds = source.depthUsesTrimmedBounds;
            sprite.AdditionalFlatForwardPercentage = source.AdditionalFlatForwardPercentage;
            sprite.AdditionalPerpForwardPercentage = source.AdditionalPerpForwardPercentage;
            sprite.HeightOffGround = source.HeightOffGround;
            sprite.color = source.color;
            sprite.renderer.sortingLayerID = source.renderer.sortingLayerID;
            sprite.renderer.sortingOrder = source.renderer.sortingOrder;
            if (source.usesOverrideMaterial)
            {
                sprite.usesOverrideMaterial = true;
                sprite.renderer.sharedMaterial = source.renderer.sharedMaterial;
            }
        }

        /// <summary>
        /// Builds a standalone sprite object on the source's layer, using the source's collection
        /// and current sprite id. It returns null for a null source.
        /// </summary>
        private static tk2dSprite CreateRocketSprite(tk2dBaseSprite source, string name)
        {
            if (source == null)
                return null;
            var gameObject = new GameObject(name);
            gameObject.layer = source.gameObject.layer;
            var sprite = tk2dSprite.AddComponent(gameObject, source.Collection, source.spriteId);
            ConfigureRocketSprite(sprite, source);
            return sprite;
        }

        /// <summary>
        /// Reuses a pooled sprite when one is available, skipping entries whose objects Unity has
        /// already destroyed. The flip, scale and override-material state a previous use may have
        /// left is reset before the source's settings are copied. A new sprite is created only when
        /// the pool runs dry.
        /// </summary>
        private tk2dSprite AcquireTeammateShotVisual(tk2dBaseSprite source, string name)
        {
            if (source == null)
                return null;
            while (teammateShotVisualPool.Count > 0)
            {
                var visual = teammateShotVisualPool.Pop();
                if (visual == null || visual.gameObject == null)
                    continue;
                var gameObject = visual.gameObject;
                gameObject.name = name;
                gameObject.layer = source.gameObject.layer;
                visual.usesOverrideMaterial = false;
                visual.FlipX = false;
                visual.FlipY = false;
                visual.scale = Vector3.one;
                gameObject.transform.localScale = Vector3.one;
                visual.SetSprite(source.Collection, source.spriteId);
                ConfigureRocketSprite(visual, source);
                gameObject.SetActive(true);
                return visual;
            }
            return CreateRocketSprite(source, name);
        }

        /// <summary>
        /// Detaches the after-image and visual from the shot first, so the shot no longer refers to
        /// a sprite that may be pooled or destroyed. Neutral visuals, and any beyond a pool size of
        /// 256, are destroyed instead of pooled.
        /// </summary>
        private void ReleaseTeammateShotVisual(PlayerShot shot)
        {
            if (shot == null)
                return;
            if (shot.afterImage != null)
                shot.afterImage.Stop();
            shot.afterImage = null;
            var visual = shot.visual;
            shot.visual = null;
            if (visual == null)
                return;
            if (!shot.neutralVisual && visual.gameObject != null &&
                teammateShotVisualPool.Count < 256)
            {
                if (visual.renderer != null)
                    visual.renderer.enabled = false;
                visual.gameObject.SetActive(false);
                teammateShotVisualPool.Push(visual);
                return;
            }
            if (visual.gameObject != null)
                UnityEngine.Object.Destroy(visual.gameObject);
        }

        private void ClearTeammateShotVisualPool()
        {
            while (teammateShotVisualPool.Count > 0)
            {
                var visual = teammateShotVisualPool.Pop();
                if (visual != null && visual.gameObject != null)
                    UnityEngine.Object.Destroy(visual.gameObject);
            }
        }

        private static void DrawRocketVisual(RocketVisual visual, float dt)
        {
            var frame = visual.frame;
            // The body is created on the first draw and placed directly at the frame position, so
            // the interpolation below does not start from the origin.
            if (visual.body == null)
            {
                visual.body = CreateRocketSprite(
                    visual.template.GetComponentInChildren<tk2dSprite>(),
                    "EtgmRocket_" + frame.id);
                if (visual.body != null)
                    visual.body.transform.position = frame.position;
            }
            if (visual.body != null)
            {
                // Sprite ids beyond the collection keep the previous sprite; negative ids were
                // already rejected when the packet was read.
                if (frame.sprite < visual.body.Collection.spriteDefinitions.Length)
                    visual.body.SetSprite(frame.sprite);
                // The blend factor 1 - exp(-30·dt) makes smoothing independent of frame rate. At
                // 60 fps, dt ≈ 0.0167 gives about 0.39 of the remaining distance per frame, and
                // two half-length frames cover the same total as one full frame.
                visual.body.transform.position = Vector3.Lerp(
                    visual.body.transform.position, frame.position,
                    1f - Mathf.Exp(-30f * dt));
                visual.body.transform.rotation = Quaternion.Euler(0f, 0f, frame.rotation);
                visual.body.transform.localScale = new Vector3(frame.scale.x, frame.scale.y, 1f);
                // Flag 8 flips the sprite horizontally and flag 16 vertically.
                visual.body.FlipX = (frame.flags & 8) != 0;
                visual.body.FlipY = (frame.flags & 16) != 0;
                visual.body.HeightOffGround = frame.height;
                visual.body.UpdateZDepth();
            }
            // The landing marker is created only while flag 1 is set and the template has a
            // landing target. Once created, it is kept and shown or hidden as flag 1 changes.
            if ((frame.flags & 1) != 0 && visual.marker == null &&
                visual.template.LandingTargetSprite != null)
            {
                visual.marker = CreateRocketSprite(
                    visual.template.LandingTargetSprite.GetComponentInChildren<tk2dSprite>(),
                    "EtgmRocketTarget_" + frame.id);
            }
            if (visual.marker != null)
            {
                visual.marker.gameObject.SetActive((frame.flags & 1) != 0);
                if (frame.markerSprite < visual.marker.Collection.spriteDefinitions.Length)
                    visual.marker.SetSprite(frame.markerSprite);
                var sprite = visual.template.LandingTargetSprite.GetComponentInChildren<tk2dSprite>();
                // The marker is placed at the target plus the offset of the template's marker
                // sprite from its LandingTargetSprite root, so it lines up as it does on the
                // template.
                visual.marker.transform.position = (Vector3)frame.target +
                    sprite.transform.position - visual.template.LandingTargetSprite.transform.position;
                visual.marker.HeightOffGround = frame.markerHeight;
                visual.marker.UpdateZDepth();
            }
        }

        /// <summary>
        /// Applies a finished rocket's effects at its target. The explosion runs only with flag 4
        /// and template explosion data; the spawn VFX and spawn object run whenever the template
        /// has them.
        /// </summary>
        private void ApplyRocketLanding(RocketFrame frame, SkyRocket template)
        {
            ++rocketLandingsApplied;
            if ((frame.flags & 4) != 0 && template.ExplosionData != null)
            {
                var source = template.ExplosionData.useDefaultExplosion
                    ? GameManager.Instance.Dungeon.sharedSettingsPrefab.DefaultExplosionData
                    : template.ExplosionData;
                // The explosion settings are copied into a new object so the template's shared
                // data is not changed. Enemy damage is zeroed and only players take the frame's
                // damage. Force, secret-wall breaking and projectile destruction are turned off,
                // and doDamage is set only when the damage is above zero.
                var data = new ExplosionData { };
                data.CopyFrom(source);
                data.damage = 0f;
                data.damageToPlayer = frame.damage;
                data.damageRadius = frame.radius;
                data.forceUseThisRadius = true;
                data.explosionDelay = frame.delay;
                data.doDamage = frame.damage > 0f;
                data.doForce = false;
                data.breakSecretWalls = false;
                data.forcePreventSecretWallDamage = true;
                data.doDestroyProjectiles = false;
                data.isFreezeExplosion = false;
                Exploder.Explode(frame.target, data, Vector2.zero, null, template.IgnoreExplosionQueues);
            }
            if (template.SpawnVfx != null)
                template.SpawnVfx.SpawnAtPosition(frame.target);
            if (template.SpawnObject != null)
                UnityEngine.Object.Instantiate(template.SpawnObject, frame.target, Quaternion.identity);
        }

        /// <summary>
        /// Destroys both the body and the marker objects, then forgets the id. An unknown id is a
        /// no-op.
        /// </summary>
        private void DestroyRocketVisual(int id)
        {
            RocketVisual visual;
            if (!rocketVisuals.TryGetValue(id, out visual))
                return;
            if (visual.body != null)
                UnityEngine.Object.Destroy(visual.body.gameObject);
            if (visual.marker != null)
                UnityEngine.Object.Destroy(visual.marker.gameObject);
            rocketVisuals.Remove(id);
        }

        private void ClearRocketState()
        {
            // The keys are copied because DestroyRocketVisual removes entries from rocketVisuals
            // during the loop.
            foreach (var id in new List<int>(rocketVisuals.Keys))
                DestroyRocketVisual(id);
            hostRockets.Clear();
            rocketEnds.Clear();
            completedRocketIds.Clear();
            rocketTemplates.Clear();
            rocketSendTimer = 0f;
            // Rocket ids restart at 1 because packets with ids of 0 or below are rejected when
            // read.
            nextRocketId = 1;
        }

        /// <summary>
        /// Adds a postfix to PlayerController.Update, and a prefix and postfix to
        /// OnPreRigidbodyCollision; Harmony binds the hook parameters by name.
        /// </summary>
        private void InstallRollDamageHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "Update"), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "RollDamagePlayerUpdatePostfix"), null);
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "OnPreRigidbodyCollision"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "RollDamageCollisionPrefix"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "RollDamageCollisionPostfix"), null);
        }

        /// <summary>
        /// True only on a client in a running session, outside settlement and checkpoint blocks,
        /// while the living, non-ghost, non-falling local player performs a non-blink dodge roll.
        /// </summary>
        private bool LocalRollDamageActive(PlayerController player)
        {
            return IsClient && sessionStarted && !settlementPending && !settlementFinalized &&
                !CheckpointLocalBlocked && !localDowned && player != null &&
                player.IsDodgeRolling && !player.DodgeRollIsBlink && !player.IsGhost &&
                !player.IsFalling && player.healthHaver != null && !player.healthHaver.IsDead;
        }

        /// <summary>
        /// While the local roll is active, the ignore override is removed so the player's body
        /// collides with the replica enemy. Otherwise it is restored.
        /// </summary>
        private void UpdateReplicaRollCollision(SpeculativeRigidbody body)
        {
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (LocalRollDamageActive(player))
                body.RemoveCollisionLayerIgnoreOverride(ReplicaPlayerBodyIgnoreMask);
            else
                body.AddCollisionLayerIgnoreOverride(ReplicaPlayerBodyIgnoreMask);
        }

        /// <summary>
        /// Acts only when the roll-active state of the primary player changes, updating replica
        /// enemy bodies on the local floor. This avoids touching every body each frame.
        /// </summary>
        public static void RollDamagePlayerUpdatePostfix(PlayerController __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted ||
                __instance != GameManager.Instance.PrimaryPlayer)
                return;
            var active = plugin.LocalRollDamageActive(__instance);
            if (active == plugin.replicaRollCollisionActive)
                return;
            plugin.replicaRollCollisionActive = active;
            foreach (var state in plugin.enemyStates.Values)
                if (state.floor == plugin.myFloor && state.actor != null &&
                    state.actor.specRigidbody != null)
                    plugin.UpdateReplicaRollCollision(state.actor.specRigidbody);
        }

        /// <summary>
        /// Lets the original collision handler always run; Harmony binds __2 to the handler's third
        /// argument.
        /// </summary>
        public static bool RollDamageCollisionPrefix(PlayerController __instance,
            SpeculativeRigidbody __2)
        {
            return true;
        }

        /// <summary>
        /// __0 is the player's own rigidbody and __2 the other body in the collision. Damage
        /// applies only to a living, targetable replica enemy found by TryFindEnemy that is not
        /// frozen, handling its own knockback or death-frozen, and only when the table raycast
        /// check passes.
        /// </summary>
        public static void RollDamageCollisionPostfix(PlayerController __instance,
            SpeculativeRigidbody __0, SpeculativeRigidbody __2)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.LocalRollDamageActive(__instance) ||
                __instance != GameManager.Instance.PrimaryPlayer ||
                __2 == null)
                return;
            var actor = __2.aiActor;
            if (actor == null || actor.healthHaver == null || actor.healthHaver.IsDead ||
                actor.IsFrozen || actor.ManualKnockbackHandling || !actor.CanTargetPlayers)
                return;
            int actorId;
            EnemyState state;
            if (!plugin.TryFindEnemy(actor.healthHaver, out actorId, out state))
                return;
            var freeze = actor.GetComponent<FreezeOnDeath>();
            if (freeze != null && freeze.IsDeathFrozen)
                return;
            if (RollCheckTableRaycast(actor, __2, __0))
                __instance.ApplyRollDamage(actor);
        }

        /// <summary>
        /// The low two bits of flags are masked off to pick a damage-source name. For example,
        /// flags 13 gives variant 12 and "DODGEROLL", 38 gives 36 and "DODGEROLL OF AWESOME", and
        /// 48 gives "Wolf". Any other variant keeps the given source string.
        /// </summary>
        private static void ApplyRemoteEnemyDamage(HealthHaver health, float damage,
            Vector2 direction, string source, CoreDamageTypes damageTypes,
            DamageCategory category, bool ignoreFrames, PixelCollider collider,
            bool ignoreCaps, byte flags)
        {
            var variant = (byte)(flags & 0xfc);
            var actor = health.aiActor;
            var useRollDeath = variant == 12 && actor.HasOverrideDodgeRollDeath &&
                string.IsNullOrEmpty(health.overrideDeathAnimation);
            // For a roll kill, the actor's roll death animation is set only if no override is
            // already present. The finally block clears it again even if ApplyDamage throws, so it
            // affects only this hit.
            if (useRollDeath)
                health.overrideDeathAnimation = actor.OverrideDodgeRollDeath;
            try
            {
                health.ApplyDamage(damage, direction,
                    variant == 12 ? "DODGEROLL" :
                    variant == 36 ? "DODGEROLL OF AWESOME" :
                    variant == 48 ? "Wolf" : source,
                    damageTypes, category, ignoreFrames, collider, ignoreCaps);
            }
            finally
            {
                if (useRollDeath)
                    health.overrideDeathAnimation = string.Empty;
            }
        }

        /// <summary>
        /// Forgets a peer's footprint and occupied room, and frees the room activation held by its
        /// slot.
        /// </summary>
        private void ResetRemoteRoomState(Peer player)
        {
            player.roomFootprint = default(RoomFootprint);
            player.remoteOccupiedRoom = null;
            player.remoteOccupiedFloor = -1;
            activatedPlayerRooms.Remove(player.assignedSlot);
        }

        /// <summary>
        /// Returns the corners of the player's primary pixel collider in pixel coordinates. A
        /// default, not-present footprint is returned when the player or collider is missing.
        /// </summary>
        private static RoomFootprint SampleRoomFootprint(PlayerController player)
        {
            if (player == null || player.specRigidbody == null ||
                player.specRigidbody.PrimaryPixelCollider == null)
                return default(RoomFootprint);
            var collider = player.specRigidbody.PrimaryPixelCollider;
            var lower = collider.LowerLeft;
            var upper = collider.UpperRight;
            return new RoomFootprint
            {
                Present = true,
                MinX = lower.x,
                MinY = lower.y,
                MaxX = upper.x,
                MaxY = upper.y
            };
        }

        private void WriteRoomFootprint(byte[] packet)
        {
            var manager = GameManager.Instance;
            RoomFootprintWire.Write(packet,
                SampleRoomFootprint(manager == null ? null : manager.PrimaryPlayer));
        }

        /// <summary>
        /// Converts pixel coordinates to units and then to an integer cell; positions off the grid
        /// yield null.
        /// </summary>
        private static CellData FootprintCell(DungeonData data, int x, int y)
        {
            return data.GetCellSafe(PhysicsEngine.PixelToUnit(new IntVector2(x, y)).ToIntVector2());
        }

        /// <summary>
        /// Exit and door-frame cells count as belonging to no room.
        /// </summary>
        private static RoomHandler InteriorRoom(CellData cell)
        {
            return cell != null && !cell.isExitCell && !cell.isDoorFrameCell
                ? cell.parentRoom : null;
        }

        /// <summary>
        /// Returns a room only when all four footprint corners lie on interior cells of that same
        /// room. While straddling a doorway, the previous room is kept as long as any corner still
        /// touches it. A corner off the grid, an invalid footprint or a missing dungeon gives null.
        /// </summary>
        private RoomHandler ResolveFootprintRoom(RoomFootprint footprint, RoomHandler previous)
        {
            var manager = GameManager.Instance;
            if (!RoomFootprintWire.Valid(footprint) || manager == null ||
                manager.Dungeon == null || manager.Dungeon.data == null)
                return null;
            var data = manager.Dungeon.data;
            var lower = FootprintCell(data, footprint.MinX, footprint.MinY);
            var lowRight = FootprintCell(data, footprint.MaxX, footprint.MinY);
            var upperLeft = FootprintCell(data, footprint.MinX, footprint.MaxY);
            var upper = FootprintCell(data, footprint.MaxX, footprint.MaxY);
            if (lower == null || lowRight == null || upperLeft == null || upper == null)
                return null;
            var current = InteriorRoom(lower);
            if (current != null && InteriorRoom(lowRight) == current &&
                InteriorRoom(upperLeft) == current && InteriorRoom(upper) == current)
                return current;
            if (previous != null && (TouchesRoom(lower, previous) ||
                    TouchesRoom(lowRight, previous) ||
                    TouchesRoom(upperLeft, previous) ||
                    TouchesRoom(upper, previous)))
                return previous;
            return null;
        }

        /// <summary>
        /// A cell touches a room if that room is its parent, or if it is an exit cell connecting to
        /// that room on either side.
        /// </summary>
        private static bool TouchesRoom(CellData cell, RoomHandler room)
        {
            return cell.parentRoom == room ||
                (cell.isExitCell && (cell.connectedRoom1 == room || cell.connectedRoom2 == room));
        }

        private bool IsLivingLocalRoomOccupant(PlayerController player)
        {
            return !localDowned && player != null && !player.IsGhost &&
                player.healthHaver != null && !player.healthHaver.IsDead;
        }
    }
}
