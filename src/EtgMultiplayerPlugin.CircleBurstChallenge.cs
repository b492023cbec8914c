/*
 * Keeps the circle-burst room challenge in step between host and clients, and takes over several
 * other room-challenge modifiers when their room belongs to a multiplayer challenge group. The
 * host caches one link packet per burst wave and rebroadcasts it; clients turn tell and link
 * packets into per-room wave records. Each frame, the client tick turns those records into a
 * spawned tell effect and a ring of chain-lightning links between proxy projectiles. The Harmony
 * prefixes replace single-player logic so traps, rockets, poison goop and boo cones act on every
 * participant, and mostly run only on the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Called by the poison-trail prefix once per participant per frame to lay goop at that
        /// participant's smoothed trail point.
        /// </summary>
        private static readonly Action<PoisonTrailChallengeModifier, Vector2> RoomChallengeDoPoisonGoop;
        /// <summary>
        /// Zeroed by the full reset together with every wave table.
        /// </summary>
        private uint circleBurstWaveSequence;

        /// <summary>
        /// Host-side waves, one per circle-burst modifier instance, removed by reference to their
        /// owning group.
        /// </summary>
        private readonly Dictionary<CircleBurstChallengeModifier, CircleBurstHostWave> circleBurstHostWaves = new Dictionary<CircleBurstChallengeModifier, CircleBurstHostWave>();
        /// <summary>
        /// Client waves keyed by network room key, so each room holds at most one wave at a time; a
        /// newer wave number replaces the older one.
        /// </summary>
        private readonly Dictionary<int, CircleBurstClientWave> circleBurstClientWaves = new Dictionary<int, CircleBurstClientWave>();
        /// <summary>
        /// Reverse map from a proxy projectile to the link component added to it, so the link can
        /// be torn down from the projectile alone.
        /// </summary>
        private readonly Dictionary<Projectile, ChainLightningModifier> circleBurstClientLinks = new Dictionary<Projectile, ChainLightningModifier>();
        private readonly HashSet<GameObject> circleBurstTellPrefabs = new HashSet<GameObject>();
        /// <summary>
        /// Reusable scratch buffers that collect keys during enumeration, because removing from a
        /// dictionary inside its own foreach throws InvalidOperationException.
        /// </summary>
        private readonly List<CircleBurstChallengeModifier> scratchCircleBurstHostDrops = new List<CircleBurstChallengeModifier>();
        private readonly List<int> scratchCircleBurstClientDrops = new List<int>();
        private readonly Dictionary<int, ChallengeRoomGroup> challengeRoomGroups = new Dictionary<int, ChallengeRoomGroup>();
        private readonly Dictionary<uint, NetworkProjectile> remoteProjectiles = new Dictionary<uint, NetworkProjectile>();

        private void TryPublishCircleBurstLinks(CircleBurstHostWave wave)
        {
            // Nothing is sent until the wave has projectile ids, and resends are throttled on
            // unscaled time so pausing or slow motion does not stall them.
            if (wave.ProjectileIds.Count == 0 || Time.unscaledTime < wave.NextLinksSendAt) return;
            // The packet is serialized once and cached; later resends reuse the same bytes, so ids
            // added after the first send are not included.
            if (wave.LinkPacket == null)
            {
                var scan = new ChallengeCircleWire.LinkWave
                {
                    Room = NetworkRoomKey(wave.Group.Room.area.basePosition),
                    Generation = wave.Group.Generation,
                    Wave = wave.Wave,
                    CatalogId = wave.CatalogId,
                    ProjectileIds = wave.ProjectileIds.ToArray()
                };
                wave.LinkPacket = ChallengeCircleWire.WriteLinks(WireRevision, scan);
            }
            // On a failed broadcast NextLinksSendAt is left unchanged, so the next call retries at
            // once; on success the next resend comes 0.5 s later, e.g. sent at 10.0 means again at
            // 10.5.
            if (wave.LinkPacket == null || !BroadcastWorldPacket(wave.LinkPacket)) return;
            wave.NextLinksSendAt = Time.unscaledTime + 0.5f;
        }

        private void TickCircleBurstClientWaves()
        {
            scratchCircleBurstClientDrops.Clear();
            foreach (var entry in circleBurstClientWaves)
            {
                var wave = entry.Value;
                // A wave is dropped when its room group is gone, has moved to another generation,
                // or was force-stopped.
                if (!challengeRoomGroups.TryGetValue(wave.Room, out var group) ||
                    group.Generation != wave.Generation || group.ForceStopped)
                {
                    scratchCircleBurstClientDrops.Add(entry.Key);
                    continue;
                }
                // A tell that was applied but never spawned (no VFX or failed spawn) counts as
                // ended, which stops ApplyCircleBurstTell from being retried every frame.
                if (wave.TellApplied && wave.Tell == null) wave.TellEnded = true;
                else if (wave.Tell != null && !wave.Tell.activeSelf)
                {
                    ReleaseCircleBurstTell(wave);
                    wave.TellEnded = true;
                }
                // Covers a tell packet that arrived before the tell could be applied; the apply is
                // retried here each frame until it succeeds or the tell ends.
                if (wave.TellReceived && !wave.TellApplied && !wave.TellEnded) ApplyCircleBurstTell(wave, group);
                if (wave.Tell != null) UpdateCircleBurstTellPose(wave);
                // Rebinding every frame picks up proxy projectiles that spawn after the link
                // packet and drops entries whose projectiles are gone.
                if (wave.LinksComplete) BindCircleBurstLinks(wave, group);
            }
            // Deferred removal, done after enumeration ends; cleanup destroys the tell and link
            // components before the record is removed.
            for (int i = 0; i < scratchCircleBurstClientDrops.Count; i++)
            {
                int room = scratchCircleBurstClientDrops[i];
                if (!circleBurstClientWaves.TryGetValue(room, out var wave)) continue;
                CleanupCircleBurstClientWave(wave);
                circleBurstClientWaves.Remove(room);
            }
            scratchCircleBurstClientDrops.Clear();
        }
        private void HandleCircleBurstChallengePacket(byte[] packet)
        {
            // Only clients consume these packets; anything that fails to parse under the current
            // wire revision is ignored.
            if (!IsClient || !ChallengeCircleWire.TryRead(packet, WireRevision, out var record)) return;
            // Packets for an unknown room, an old generation, a stopped group, or a catalog id
            // with no circle-burst binding are discarded.
            if (!challengeRoomGroups.TryGetValue(record.Room, out var group) ||
                group.Generation != record.Generation || group.ForceStopped ||
                CircleBurstBinding(group, record.CatalogId) == null)
                return;
            var wave = CircleBurstClientWaveFor(record);
            if (wave == null) return;
            // Kind 1 carries the tell pose; every other kind is treated as the link list.
            if (record.Kind == 1) AcceptCircleBurstTell(wave, group, record);
            else
            {
                // Any link packet ends the tell phase, and only the first one is stored, so the
                // host's repeated resends change nothing once the links are complete.
                wave.TellEnded = true;
                if (wave.LinksComplete) return;
                wave.ProjectileIds = record.ProjectileIds;
                wave.LinksComplete = true;
                BindCircleBurstLinks(wave, group);
            }
        }
        private CircleBurstClientWave CircleBurstClientWaveFor(ChallengeCircleWire.Packet record)
        {
            if (circleBurstClientWaves.TryGetValue(record.Room, out var wave)) {
                // Wave numbers are compared through an unchecked signed difference so ordering
                // survives uint wraparound, e.g. stored 0xFFFFFFFF and incoming 0 give delta 1,
                // which counts as newer.
                int delta = unchecked((int)(record.Wave - wave.Wave));
                if (delta < 0) return null;
                // A packet for the current wave is accepted only if generation and catalog id also
                // match; otherwise it returns null and the packet is dropped.
                if (delta == 0) return wave.Generation == record.Generation && wave.CatalogId == record.CatalogId ? wave : null;
                // A newer wave replaces the old one; the old one's tell and links are destroyed
                // first, and the assignment below overwrites its dictionary slot.
                CleanupCircleBurstClientWave(wave);
            }
            wave = new CircleBurstClientWave
            {
                Room = record.Room,
                Generation = record.Generation,
                Wave = record.Wave,
                CatalogId = record.CatalogId
            };
            circleBurstClientWaves[record.Room] = wave;
            return wave;
        }
        private void AcceptCircleBurstTell(CircleBurstClientWave wave, ChallengeRoomGroup group, ChallengeCircleWire.Packet record)
        {
            wave.TellReceived = true;
            // An inactive tell means the host has ended it, so any local effect is released and
            // the wave is marked so no later frame respawns it.
            if (!record.TellActive)
            {
                wave.TellEnded = true;
                ReleaseCircleBurstTell(wave);
                return;
            }
            wave.TellPosition = new Vector3(record.X, record.Y, record.Z);
            wave.TellRotation = new Quaternion(record.RotationX, record.RotationY, record.RotationZ, record.RotationW);
            if (!wave.TellApplied)
            {
                // Once a tell has ended, a late pose packet does not spawn it again.
                if (wave.TellEnded) return;
                ApplyCircleBurstTell(wave, group);
            }
            else if (wave.Tell != null) UpdateCircleBurstTellPose(wave);
        }
        private void ApplyCircleBurstTell(CircleBurstClientWave wave, ChallengeRoomGroup group)
        {
            var binding = CircleBurstBinding(group, wave.CatalogId);
            // The binding may be gone once its room is torn down, in which case TellApplied stays
            // false and the tick retries.
            if (binding == null || binding.Modifier == null) return;
            var modifier = (CircleBurstChallengeModifier)binding.Modifier;
            // Set before the VFX checks so a modifier without a tell effect, or a failed spawn, is
            // still counted as applied and is not retried.
            wave.TellApplied = true;
            if (modifier.tellVFX == null) return;
            var tell = SpawnManager.SpawnVFX(modifier.tellVFX, wave.TellPosition, wave.TellRotation);
            if (tell == null) return;
            // The transform is set again after spawning so a pooled object takes the host's exact
            // pose.
            tell.transform.position = wave.TellPosition;
            tell.transform.rotation = wave.TellRotation;
            wave.Tell = tell;
        }
        /// <summary>
        /// Callers check that Tell is non-null before calling.
        /// </summary>
        private void UpdateCircleBurstTellPose(CircleBurstClientWave wave)
        {
            wave.Tell.transform.position = wave.TellPosition;
            wave.Tell.transform.rotation = wave.TellRotation;
            var sprite = wave.Tell.GetComponent<tk2dBaseSprite>();
            // For sprite-based tells the sprite's middle-centre anchor is placed on the position,
            // overriding the sprite's own pivot offset.
            if (sprite != null) sprite.PlaceAtPositionByAnchor(wave.TellPosition, tk2dBaseSprite.Anchor.MiddleCenter);
        }
        private void BindCircleBurstLinks(CircleBurstClientWave wave, ChallengeRoomGroup group)
        {
            var binding = CircleBurstBinding(group, wave.CatalogId);
            if (binding == null || binding.Modifier == null) return;
            var modifier = (CircleBurstChallengeModifier)binding.Modifier;
            var ids = wave.ProjectileIds;
            for (int i = 0; i < ids.Length; i++)
            {
                // Indices that already have a link only get a liveness check; if the proxy
                // projectile has vanished the entry is dropped and can be linked again when a
                // proxy shows up.
                if (wave.Links.TryGetValue(i, out var existing))
                {
                    if (CircleBurstRemoteProjectile(ids[i]) == null) wave.Links.Remove(i);
                    continue;
                }
                var projectile = CircleBurstRemoteProjectile(ids[i]);
                if (projectile == null) continue;
                // Reuses a ChainLightningModifier if the projectile already has one and
                // reconfigures it to hit players only with electric damage, 0.5 per hit at most
                // once per second.
                var link = projectile.gameObject.GetOrAddComponent<ChainLightningModifier>();
                link.enabled = true;
                link.DamagesPlayers = true;
                link.DamagesEnemies = false;
                link.RequiresSameProjectileClass = true;
                link.LinkVFXPrefab = modifier.ChainLightningVFX;
                link.damageTypes = CoreDamageTypes.Electric;
                link.maximumLinkDistance = 100f;
                link.damagePerHit = 0.5f;
                link.damageCooldown = 1f;
                link.UsesDispersalParticles = false;
                link.UseForcedLinkProjectile = true;
                wave.Links[i] = link;
                circleBurstClientLinks[projectile] = link;
            }
            // The links form a closed ring in wave order, each linking forward to the previous id
            // and back to the next; with 8 ids, index 0 links to ids[7] and back to ids[1].
            // Missing neighbours leave null ends.
            foreach (var entry in wave.Links)
            {
                var link = entry.Value;
                if (link == null) continue;
                link.ForcedLinkProjectile = CircleBurstRemoteProjectile(ids[(entry.Key + ids.Length - 1) % ids.Length]);
                link.BackLinkProjectile = CircleBurstRemoteProjectile(ids[(entry.Key + 1) % ids.Length]);
            }
        }
        private Projectile CircleBurstRemoteProjectile(uint id)
        {
            // Ids already marked as removed count as missing even if a proxy object still lingers.
            if (removedProjectileIds.Contains(id)) return null;
            // A proxy whose projectile Unity has destroyed compares equal to null and is reported
            // as missing.
            return remoteProjectiles.TryGetValue(id, out var proxy) && proxy.projectile != null ? proxy.projectile : null;
        }
        private void ReleaseCircleBurstProjectile(Projectile projectile)
        {
            // Removing the map entry first keeps the map consistent even when the link component
            // has already been destroyed.
            if (projectile == null || !circleBurstClientLinks.TryGetValue(projectile, out var link)) return;
            circleBurstClientLinks.Remove(projectile);
            if (link == null) return;
            link.enabled = false;
            UnityEngine.Object.Destroy(link);
        }
        /// <summary>
        /// Releases the tell and destroys every link component, but leaves the wave in
        /// circleBurstClientWaves; callers remove or overwrite it.
        /// </summary>
        private void CleanupCircleBurstClientWave(CircleBurstClientWave wave)
        {
            if (wave == null) return;
            ReleaseCircleBurstTell(wave);
            foreach (var link in wave.Links.Values)
            {
                if (link == null) continue;
                var projectile = link.projectile;
                // The reverse-map entry is located through the link's own projectile reference,
                // not through the wave's id list.
                if (projectile != null) circleBurstClientLinks.Remove(projectile);
                link.enabled = false;
                UnityEngine.Object.Destroy(link);
            }
            wave.Links.Clear();
        }
        private void ReleaseCircleBurstTell(CircleBurstClientWave wave)
        {
            if (wave == null || wave.Tell == null) return;
            // A pooled tell goes back to the pool; if Despawn reports it was not pooled, the
            // object is destroyed outright.
            if (!SpawnManager.Despawn(wave.Tell)) UnityEngine.Object.Destroy(wave.Tell);
            wave.Tell = null;
        }
        private void ClearCircleBurstChallenge(ChallengeRoomGroup group)
        {
            if (group == null) return;
            scratchCircleBurstHostDrops.Clear();
            // Host waves are matched to the group by reference, so waves of another group for the
            // same room stay.
            foreach (var entry in circleBurstHostWaves) if (ReferenceEquals(entry.Value.Group, group)) scratchCircleBurstHostDrops.Add(entry.Key);
            for (int i = 0; i < scratchCircleBurstHostDrops.Count; i++) circleBurstHostWaves.Remove(scratchCircleBurstHostDrops[i]);
            scratchCircleBurstHostDrops.Clear();
            int room = NetworkRoomKey(group.Room.area.basePosition);
            // The client wave is removed only when it belongs to this group's generation, so a
            // wave already started by a newer generation in the same room survives.
            if (circleBurstClientWaves.TryGetValue(room, out var wave) && wave.Generation == group.Generation) {
                CleanupCircleBurstClientWave(wave);
                circleBurstClientWaves.Remove(room);
            }
        }
        private void ClearAllCircleBurstChallenge()
        {
            // Tears down client tells and links before clearing the tables so no spawned effects
            // or components are left behind.
            foreach (var wave in circleBurstClientWaves.Values) CleanupCircleBurstClientWave(wave);
            circleBurstClientWaves.Clear();
            circleBurstHostWaves.Clear();
            circleBurstClientLinks.Clear();
            circleBurstTellPrefabs.Clear();
            scratchCircleBurstHostDrops.Clear();
            scratchCircleBurstClientDrops.Clear();
            circleBurstWaveSequence = 0;
        }
        private void InstallRoomChallengeConsumerHooks(Harmony harmony)
        {
            var owner = typeof(EtgMultiplayerPlugin);
            // Priority 0 makes these prefixes run after other prefixes, and __runOriginal then
            // shows whether an earlier prefix has already cancelled the original method.
            harmony.Patch(AccessTools.Method(typeof(PoisonTrailChallengeModifier), "Update"), prefix: new HarmonyMethod(owner, nameof(RoomChallengePoisonTrailUpdatePrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(FlameTrapChallengeModifier), "Start"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeFlameTrapStartPrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(FlameTrapChallengeModifier), "OnDestroy"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeFlameTrapDestroyPrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(SkyRocketChallengeModifier), "FireRocket"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeSkyRocketFirePrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(SkyRocketChallengeModifier), "Cleanup"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeSkyRocketCleanupPrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(BooRoomChallengeModifier), "Update"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeBooUpdatePrefix)) { priority = 0 });
            // Zone control also gets a postfix that records, after the original Start has run on
            // the host, the boxes it created.
            harmony.Patch(AccessTools.Method(typeof(ZoneControlChallengeModifier), "Start"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeZoneStartPrefix)) { priority = 0 }, postfix: new HarmonyMethod(owner, nameof(RoomChallengeZoneStartPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZoneControlChallengeModifier), "Update"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeZoneUpdatePrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(ZoneControlChallengeModifier), "OnDestroy"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeZoneDestroyPrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(CursePotChallengeModifier), "Start"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeCursePotStartPrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(BreakableProjectileChallengeModifier), "Start"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeBreakableStartPrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(BreakableProjectileChallengeModifier), "HandleBroken"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeBreakableBrokenPrefix)) { priority = 0 });
            harmony.Patch(AccessTools.Method(typeof(BreakableProjectileChallengeModifier), "OnDestroy"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeBreakableDestroyPrefix)) { priority = 0 });
        }
        public static bool RoomChallengePoisonTrailUpdatePrefix(PoisonTrailChallengeModifier __instance, float ___MaxSmoothSpeed, bool __runOriginal)
        {
            var group = ChallengeGroupFor(__instance);
            // Rooms outside a challenge group keep the game's own behaviour; inside a group the
            // original never runs, and clients do nothing.
            if (group == null) return true;
            // A zero or negative frame delta, as when paused, skips goop for that frame.
            if (!__runOriginal || Instance.IsClient || BraveTime.DeltaTime <= 0f) return false;
            foreach (var participant in group.Participants)
            {
                // A participant seen for the first time starts its trail at its current position,
                // so the smoothing does not sweep in from the origin.
                if (!group.PoisonPoints.TryGetValue(participant.Body, out var trail)) { trail = new ChallengePoisonPoint { Point = participant.Position }; group.PoisonPoints.Add(participant.Body, trail); }
                trail.Point = Vector2.SmoothDamp(trail.Point, participant.Body.UnitCenter, ref trail.Velocity, __instance.DampSmoothTime, ___MaxSmoothSpeed, Time.deltaTime);
                RoomChallengeDoPoisonGoop(__instance, trail.Point);
            }
            return false;
        }
        public static bool RoomChallengeFlameTrapStartPrefix(FlameTrapChallengeModifier __instance, bool __runOriginal)
        {
            var group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal || Instance.IsClient) return false;
            var dungeon = GameManager.Instance.Dungeon;
            // The per-floor decrement scales with tileset: 1x in the Gungeon, 2x mines, 3x
            // catacombs, 4x forge and hell, none elsewhere; e.g. ChanceToTrap 0.3 with a 0.05 step
            // gives 0.2 in the mines.
            float decrement = dungeon.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.GUNGEON ? __instance.TrapChanceDecrementPerFloor :
                dungeon.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.MINEGEON ? __instance.TrapChanceDecrementPerFloor * 2f :
                dungeon.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.CATACOMBGEON ? __instance.TrapChanceDecrementPerFloor * 3f :
                (dungeon.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.FORGEGEON || dungeon.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.HELLGEON) ? __instance.TrapChanceDecrementPerFloor * 4f : 0f;
            for (int x = 0; x < group.Room.area.dimensions.x; x++) for (int y = 0; y < group.Room.area.dimensions.y; y++)
            {
                IntVector2 position = group.Room.area.basePosition + new IntVector2(x, y);
                if (!dungeon.data.CheckInBoundsAndValid(position)) continue;
                var data = dungeon.data[position];
                // Only free, unoccupied, visible floor cells of this room that allow reward spawns
                // and hold no trap yet can receive a trap.
                if (data.parentRoom != group.Room || data.type != Dungeonator.CellType.FLOOR || data.containsTrap || data.isOccupied || data.isOccludedByTopWall || data.PreventRewardSpawn) continue;
                bool nearPlayer = false;
                // Cells within 5 units of any participant are skipped so no trap spawns beneath a
                // player.
                foreach (var participant in group.Participants) if (Vector2.Distance(data.position.ToCenterVector2(), participant.Position) < 5f) { nearPlayer = true; break; }
                if (nearPlayer || UnityEngine.Random.value >= __instance.ChanceToTrap - decrement) continue;
                // The spawn helper takes a room-relative cell, hence the subtraction of the room's
                // base position.
                var trap = Instance.SpawnRoomChallengePlaceable(__instance, __instance.FlameTrap, data.position - group.Room.area.basePosition, 1);
                group.FlameTraps.Add(trap.GetComponent<BasicTrapController>());
                Exploder.DoRadialMinorBreakableBreak(data.position.ToCenterVector3(data.position.y), 1f);
                // Marking the cell keeps later placements from stacking a second trap on it.
                data.containsTrap = true;
            }
            return false;
        }
        public static bool RoomChallengeFlameTrapDestroyPrefix(FlameTrapChallengeModifier __instance, bool __runOriginal)
        {
            var group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal) return false;
            // This runs on clients as well; every surviving trap is switched to script triggering
            // before the list is cleared.
            foreach (var trap in group.FlameTraps) if (trap != null) trap.triggerMethod = BasicTrapController.TriggerMethod.Script;
            group.FlameTraps.Clear();
            return false;
        }
        public static bool RoomChallengeSkyRocketFirePrefix(SkyRocketChallengeModifier __instance, ref int ___m_spawnedRockets, bool __runOriginal)
        {
            var group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            // Rockets are not fired during the boss death camera, while pausing is blocked, or
            // when the group has no participants.
            if (!__runOriginal || Instance.IsClient || BossKillCam.BossDeathCamRunning || GameManager.Instance.PreventPausing || group.Participants.Count == 0) return false;
            // Random.Range with integer bounds excludes the upper bound, so every participant can
            // be chosen with equal chance.
            var target = group.Participants[UnityEngine.Random.Range(0, group.Participants.Count)];
            // The rocket spawns at the origin and is then shifted down by its sprite's local Y
            // offset.
            var rocket = SpawnManager.SpawnProjectile(__instance.Rocket, Vector3.zero, Quaternion.identity, true).GetComponent<SkyRocket>();
            rocket.Target = target.Body;
            var sprite = rocket.GetComponentInChildren<tk2dSprite>();
            rocket.transform.position = rocket.transform.position.WithY(rocket.transform.position.y - sprite.transform.localPosition.y);
            group.SkyRockets.Add(rocket);
            // The modifier's own counter is kept in step because the original method no longer
            // runs.
            ___m_spawnedRockets++;
            return false;
        }
        public static bool RoomChallengeSkyRocketCleanupPrefix(SkyRocketChallengeModifier __instance, ref int ___m_spawnedRockets, bool __runOriginal)
        {
            var group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            // The counter is reset and every tracked rocket is destroyed in flight, not left to
            // land.
            if (!__runOriginal) return false;
            ___m_spawnedRockets = 0;
            foreach (var rocket in group.SkyRockets) if (rocket != null) rocket.DieInAir();
            group.SkyRockets.Clear();
            return false;
        }
        public static bool RoomChallengeBooUpdatePrefix(BooRoomChallengeModifier __instance, bool __runOriginal)
        {
            var group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            // The original always stays suppressed for grouped rooms; clients skip the cone check
            // entirely.
            if (__runOriginal && !Instance.IsClient) UpdateRoomChallengeBooCone(group, __instance);
            return false;
        }
        private static void UpdateRoomChallengeBooCone(ChallengeRoomGroup group, BooRoomChallengeModifier modifier)
        {
            foreach (var enemy in group.Room.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All))
            {
                // Only living, normal, non-boss enemies are affected.
                if (enemy == null || enemy.healthHaver == null || !enemy.IsNormalEnemy || enemy.healthHaver.IsBoss || enemy.healthHaver.IsDead) continue;
                bool inCone = false;
                // An enemy is in view if the angle from any participant's aim to that enemy is
                // below the cone angle.
                foreach (var participant in group.Participants) if (BraveMathCollege.AbsAngleBetween(participant.Aim, BraveMathCollege.Atan2Degrees(enemy.CenterPosition - participant.Position)) < modifier.ConeAngle) { inCone = true; break; }
                // Seen enemies are stunned for 0.25 s and lose black-phantom form; unseen ones
                // gain it, so the state is refreshed every frame.
                if (inCone) { if (enemy.behaviorSpeculator != null) enemy.behaviorSpeculator.Stun(0.25f, true); if (enemy.IsBlackPhantom) enemy.UnbecomeBlackPhantom(); }
                else if (!enemy.IsBlackPhantom) enemy.BecomeBlackPhantom();
            }
        }
        public static bool RoomChallengeZoneStartPrefix(ZoneControlChallengeModifier __instance, ref FlippableCover[] ___m_instanceBox, ref float ___m_timeElapsed, bool __runOriginal)
        {
            var group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal) return false;
            group.ZoneModifier = __instance;
            // On the host the original Start runs and the postfix records its results; clients get
            // an empty box array and zero progress instead.
            if (!Instance.IsClient) return true;
            ___m_instanceBox = new FlippableCover[0];
            ___m_timeElapsed = 0f;
            group.ZoneBoxes = ___m_instanceBox;
            return false;
        }
        public static void RoomChallengeZoneStartPostfix(ZoneControlChallengeModifier __instance, FlippableCover[] ___m_instanceBox, float ___m_timeElapsed, bool __runOriginal)
        {
            var group = ChallengeGroupFor(__instance);
            // Host only; the client prefix already filled ZoneBoxes itself.
            if (group == null || !__runOriginal || Instance.IsClient) return;
            group.ZoneBoxes = ___m_instanceBox;
            group.ZoneProgress = ___m_timeElapsed;
            var positions = new List<Vector2>();
            var occupied = new List<bool>();
            // Null covers are skipped, so ZonePositions and ZoneOccupied line up with each other
            // but not always with ZoneBoxes.
            foreach (var cover in ___m_instanceBox)
            {
                if (cover == null) continue;
                positions.Add(cover.transform.position.XY());
                bool nearPlayer = false;
                // A cover counts as occupied when any participant is within the aura radius of its
                // rigidbody centre, while the stored position comes from its transform.
                foreach (var participant in group.Participants) if (Vector2.Distance(cover.specRigidbody.UnitCenter, participant.Position) < __instance.AuraRadius) { nearPlayer = true; break; }
                occupied.Add(nearPlayer);
            }
            group.ZonePositions = positions.ToArray();
            group.ZoneOccupied = occupied.ToArray();
        }
    }
}
