/*
 * Keeps the identity of each remote player slot consistent, and mirrors two kinds of instant-hit
 * projectile effects across the session. AcceptIdentityAnnouncement checks each identity packet
 * against the session and stores a cursor for its slot. IdentityAnnouncementCurrent checks that
 * cursor again after every step that could change state, and RetireRemoteIdentity makes it stale
 * by raising a binding floor for the slot. Harmony patches on InstantDamageOneEnemyProjectile
 * reroute target, damage and knockback calls on clients. A prefix, transpiler and finalizer around
 * Move record screen effects and VFX spawns into a static scope, which is sent as a packet and
 * replayed by receivers. A postfix on radial slows sends them on as sequenced packets: clients
 * queue them for the host, and the host broadcasts them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Dungeonator;
using FullInspector;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A cursor stays current only while all of these hold: it is still the stored announcement
        /// for its slot, its binding is strictly above the slot's retired floor, and the slot's
        /// remote Peer is the same object it was bound to, with the same binding and participant.
        /// Any later replacement, removal or retirement makes it stale, so callers check it again
        /// after each step that could change state.
        /// </summary>
        bool IdentityAnnouncementCurrent(IdentityAnnouncementCursor cursor)
        {
            Peer current;
            return IdentityAnnouncementContextCurrent(cursor) && ReferenceEquals(identityAnnouncements[cursor.slot], cursor)
                && cursor.binding > retiredIdentityBindings[cursor.slot]
                && remotePlayers.TryGetValue(cursor.slot, out current) && ReferenceEquals(current, cursor.player)
                && current.hasIdentity && current.originBinding == cursor.binding && current.participantId == cursor.participant;
        }
        /// <summary>
        /// Admits an identity only for slots 0 to 3, and only when the stored announcement has the
        /// same binding and Peer object and still passes IdentityAnnouncementCurrent.
        /// </summary>
        bool RemoteIdentityAdmitted(int slot, uint binding, Peer player)
        {
            if (slot < 0 || slot > 3) return false;
            IdentityAnnouncementCursor announced = identityAnnouncements[slot];
            return announced != null && announced.binding == binding
                && ReferenceEquals(announced.player, player) && IdentityAnnouncementCurrent(announced);
        }
        /// <summary>
        /// Retires the slot's current announcement by raising retiredIdentityBindings to its
        /// binding. IdentityAnnouncementCurrent needs a binding strictly greater than that floor,
        /// so this cursor and any with an equal or lower binding stop counting. The floor only
        /// rises, so retiring an older announcement changes nothing.
        /// </summary>
        void RetireRemoteIdentity(int slot, Peer expected)
        {
            // Nothing is retired outside a host or client role, for slots outside 0 to 3, or when
            // identityAnnouncementWire differs from the current wireSessionId.
            if ((!hosting && !IsClient) || slot < 0 || slot > 3 || identityAnnouncementWire != wireSessionId) return;
            // On a client, slot 0 is retired only when a specific expected Peer is given.
            if (!hosting && slot == 0 && expected == null) return;
            // A client retires only while its host connection is still in peers.
            if (IsClient && !peers.ContainsKey(manualPeer)) return;
            IdentityAnnouncementCursor announced = identityAnnouncements[slot];
            // When an expected Peer is given, the stored announcement must belong to that exact
            // object, so a stale caller cannot retire a newer player in the same slot.
            if (announced == null || (expected != null && !ReferenceEquals(announced.player, expected))) return;
            if (announced.binding > retiredIdentityBindings[slot]) retiredIdentityBindings[slot] = announced.binding;
        }
        /// <summary>
        /// Checks an identity packet and makes it the slot's authoritative announcement. Returns
        /// the cursor only if it is still current after all updates, otherwise null.
        /// </summary>
        IdentityAnnouncementCursor AcceptIdentityAnnouncement(byte[] packet, PeerHandle from)
        {
            // The packet must be complete and carry this wire session id at offset 28. It must
            // also carry the current session epoch at offset 44, or 0 while the session has not
            // started.
            if (!IsCompleteIdentityPacket(packet)
                || wireSessionId == Guid.Empty || ReadParticipantId(packet, 28) != wireSessionId
                || BitConverter.ToUInt32(packet, 44) != (sessionStarted ? sessionEpoch : 0U)
                || !EnsureIdentityAnnouncementNamespace())
                return null;
            Peer connection;
            if (!peers.TryGetValue(from, out connection) || connection == null) return null;
            // A client takes the slot from byte 5, because the host announces every player. The
            // host uses the slot it assigned to the sending connection, so a client cannot claim
            // another slot.
            int slot = IsClient ? packet[5] : connection.assignedSlot;
            // Announcements for the receiver's own slot are dropped: mySlot on a client, slot 0 on
            // the host.
            if (slot < 0 || slot > 3 || (IsClient ? slot == mySlot : slot == 0)) return null;
            // Packet offsets: participant at 8, binding at 24, epoch at 44, sequence at 48, roster
            // revision at 52, character in byte 6. The cursor also records the local role, host
            // handle, slot and binding, so IdentityAnnouncementContextCurrent can later tell
            // whether they changed.
            IdentityAnnouncementCursor cursor = new IdentityAnnouncementCursor
            {
                wire = wireSessionId, epoch = BitConverter.ToUInt32(packet, 44), slot = slot,
                binding = BitConverter.ToUInt32(packet, 24), sequence = BitConverter.ToUInt32(packet, 48),
                roster = BitConverter.ToUInt32(packet, 52), participant = ReadParticipantId(packet, 8),
                character = packet[6], client = IsClient, host = manualPeer, source = connection,
                localSlot = mySlot, localBinding = localOriginBinding
            };
            // A client also requires the packet's roster revision to match the last one it saw.
            if (!IdentityAnnouncementContextCurrent(cursor)
                || (IsClient && cursor.roster != lastRosterRevision) || !IdentityAnnouncementNewer(cursor)) return null;
            // Read before any removal, so the receipt check below compares against the
            // announcement that was in place when the packet arrived.
            IdentityAnnouncementCursor authority = identityAnnouncements[slot];
            Peer remote;
            // An existing identity is removed first if its binding or participant differs, or if
            // it has no stored announcement, so the slot is rebuilt from this packet.
            if (remotePlayers.TryGetValue(slot, out remote) && remote.hasIdentity &&
                (remote.originBinding != cursor.binding || remote.participantId != cursor.participant ||
                 identityAnnouncements[slot] == null))
            {
                RemoveRemotePlayer(slot);
                // RemoveRemotePlayer can change session state, so the same acceptance checks run
                // again before continuing.
                if (!IdentityAnnouncementContextCurrent(cursor)
                    || (IsClient && cursor.roster != lastRosterRevision) || !IdentityAnnouncementNewer(cursor))
                    return null;
            }
            if (!remotePlayers.TryGetValue(slot, out remote))
            {
                // An empty slot gets a fresh Peer whose assigned and claimed slot are both set to
                // that slot.
                remote = new Peer { assignedSlot = slot, claimedSlot = (byte)slot };
                remotePlayers[slot] = remote;
            }
            // On a client, the slot's active-item receipts are cleared when the previous
            // announcement had a different epoch or participant, so receipts do not carry over to
            // a new player.
            if (IsClient && authority != null && (authority.epoch != cursor.epoch
                || authority.participant != cursor.participant)) ClearActiveItemSlotReceipts(slot);
            // On the host, the slot's active-item answers are retired against the sender's
            // incarnation.
            if (!IsClient) RetireActiveItemAnswersForRebind(slot, connection.incarnationId);
            bool characterChanged = !remote.hasIdentity || remote.charIdentity != cursor.character;
            // rosterChanged is true only when an existing identity switches character. A first
            // identity is not a roster change, so it does not reset lobby readiness.
            bool rosterChanged = remote.hasIdentity && characterChanged;
            remote.handle = from; remote.lastRx = 0f; remote.charIdentity = cursor.character;
            remote.participantId = cursor.participant; remote.originBinding = cursor.binding;
            // The cursor is linked to the Peer and stored as the slot's authority in the same
            // step; IdentityAnnouncementCurrent checks against exactly this pairing.
            remote.hasIdentity = true; cursor.player = remote; identityAnnouncements[slot] = cursor;
            // An accepted identity counts as traffic: idle timers go to zero, and the link is
            // marked connected with its error cleared.
            connection.lastRx = 0f; sinceLastRx = 0f;
            link = LinkState.Connected; linkError = "";
            // On the host, in the lobby before the session starts, a character switch resets
            // readiness.
            if (hosting && !IsClient && !sessionStarted && rosterChanged) ResetLobbyReadiness();
            // The cursor is checked after the calls above and again after logging, so a cursor
            // those calls made stale is never returned.
            if (!IdentityAnnouncementCurrent(cursor)) return null;
            if (characterChanged) LogBoth("Remote slot " + slot + " is character " + cursor.character);
            return IdentityAnnouncementCurrent(cursor) ? cursor : null;
        }
        /// <summary>
        /// On the host, an accepted announcement is rebuilt as an identity packet and relayed to
        /// every other ready client. A client only accepts and does not relay.
        /// </summary>
        void HandleIdentityAnnouncement(byte[] packet, PeerHandle from)
        {
            IdentityAnnouncementCursor cursor = AcceptIdentityAnnouncement(packet, from);
            if (cursor == null || IsClient) return;
            byte[] reliable = BuildIdentityPacket(cursor.slot, cursor.character, cursor.participant);
            if (reliable == null || !IdentityAnnouncementCurrent(cursor)) return;
            // Peers are copied into a list so the sends do not iterate the live dictionary. Each
            // destination is looked up again before sending, so one that was replaced or removed
            // in the meantime is skipped.
            List<Peer> current = new List<Peer>(peers.Values);
            foreach (Peer destination in current)
            {
                // The relay stops as soon as the cursor goes stale, so a superseded identity is
                // not sent any further.
                if (!IdentityAnnouncementCurrent(cursor)) return;
                // Skipped: the sender, entries at slot 0 or lower, peers without verified content,
                // peers in recovery, and peers silent for 8 or more.
                if (destination == null || destination.handle.Equals(from) ||
                    destination.assignedSlot <= 0 || !destination.contentVerified || destination.recoveryRequired ||
                    destination.transportRecoveryPending ||
                    destination.lastRx >= 8f) continue;
                Peer stillConnected;
                if (peers.TryGetValue(destination.handle, out stillConnected) && ReferenceEquals(stillConnected, destination))
                    SendTo(reliable, destination.handle);
            }
        }
        /// <summary>
        /// Runs InstantSingleTranspiler over both Move and ProcessEnemy, so the target, activity,
        /// damage and knockback calls in either method go through the session-aware wrappers.
        /// </summary>
        void InstallInstantSingleHooks(Harmony harmony)
        {
            HarmonyMethod transpiler = new HarmonyMethod(typeof(EtgMultiplayerPlugin), "InstantSingleTranspiler");
            harmony.Patch(AccessTools.Method(typeof(InstantDamageOneEnemyProjectile), "Move"), null, null, transpiler);
            harmony.Patch(AccessTools.Method(typeof(InstantDamageOneEnemyProjectile), "ProcessEnemy"), null, null, transpiler);
        }
        /// <summary>
        /// Rewrites four calls. Knockback is an instance call whose receiver becomes the wrapper's
        /// first argument, so only the opcode and target change. For room targets, the activity
        /// check and ApplyDamage, the original call is dropped and replaced by ldarg_0 plus a
        /// static call. The wrapper therefore receives the same stack arguments, followed by the
        /// projectile itself.
        /// </summary>
        public static IEnumerable<CodeInstruction> InstantSingleTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo targets = AccessTools.Method(typeof(RoomHandler), "GetActiveEnemies",
                new Type[] { typeof(RoomHandler.ActiveEnemyType) });
            MethodInfo active = AccessTools.PropertyGetter(typeof(Behaviour), "isActiveAndEnabled");
            MethodInfo damage = AccessTools.Method(typeof(HealthHaver), "ApplyDamage",
                new Type[] { typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes), typeof(DamageCategory), typeof(bool), typeof(PixelCollider), typeof(bool) });
            MethodInfo knockback = AccessTools.Method(typeof(Projectile), "HandleKnockback");
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(knockback))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "InstantSingleKnockback");
                    yield return instruction;
                    continue;
                }
                string replacement = instruction.Calls(targets) ? "PlayerProjectileRoomTargets"
                    : instruction.Calls(active) ? "InstantSingleTargetActive"
                    : instruction.Calls(damage) ? "InstantSingleDamage" : null;
                if (replacement == null)
                {
                    yield return instruction;
                    continue;
                }
                // Labels and exception blocks move from the removed call to the inserted ldarg_0,
                // so branches that targeted the call still land at the start of the new sequence.
                CodeInstruction owner = new CodeInstruction(OpCodes.Ldarg_0);
                owner.labels.AddRange(instruction.labels);
                owner.blocks.AddRange(instruction.blocks);
                yield return owner;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                    typeof(EtgMultiplayerPlugin), replacement));
            }
        }
        /// <summary>
        /// Replaces isActiveAndEnabled. For a client's own shot against a network enemy replica,
        /// only activeInHierarchy is required, so a replica whose component is disabled can still
        /// be targeted. Every other case keeps the original test.
        /// </summary>
        public static bool InstantSingleTargetActive(Behaviour actor, InstantDamageOneEnemyProjectile source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && plugin.IsClient
                && source.Owner is PlayerController && source.Owner == GameManager.Instance.PrimaryPlayer
                && IsNetworkEnemyReplica(actor)) return actor.gameObject.activeInHierarchy;
            return actor.isActiveAndEnabled;
        }
        /// <summary>
        /// Replaces ApplyDamage. For the client's own shot, the hit first goes to
        /// BeforeEnemyDamage, with a direction and force rebuilt from the projectile; if that
        /// returns false, local damage is skipped. Other cases apply damage unchanged.
        /// </summary>
        public static void InstantSingleDamage(HealthHaver health, float damage, Vector2 direction,
            string sourceName, CoreDamageTypes types, DamageCategory category, bool ignoreFrames,
            PixelCollider collider, bool ignoreCaps, InstantDamageOneEnemyProjectile source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && plugin.IsClient
                && source.Owner is PlayerController && source.Owner == GameManager.Instance.PrimaryPlayer)
            {
                AIActor enemy = health.aiActor;
                // With fixed knockback, the direction comes from the projectile's angle in
                // degrees. Otherwise it points from the owner's center to the enemy's center,
                // normalized.
                Vector2 hitDirection = source.HasFixedKnockbackDirection
                    ? BraveMathCollege.DegreesToVector(source.FixedKnockbackDirection)
                    : (enemy.CenterPosition - source.Owner.CenterPosition).normalized;
                KnockbackDoer knockback = enemy.knockbackDoer;
                // Force is the projectile's base force times the enemy's death multiplier; for
                // example, 20 and 1.5 give 30. It is 0 while player damage is delayed or when the
                // enemy has no KnockbackDoer.
                float force = !Projectile.s_delayPlayerDamage && knockback != null
                    ? source.baseData.force * knockback.deathMultiplier : 0f;
                object event0 = null;
                if (!plugin.BeforeEnemyDamage(health, damage, hitDirection, sourceName, types, category,
                    ignoreFrames, collider, ignoreCaps, 60, ref event0, force, null, false))
                    return;
            }
            // ApplyDamage still receives the original direction argument, not hitDirection.
            health.ApplyDamage(damage, direction, sourceName, types, category, ignoreFrames, collider, ignoreCaps);
        }
        /// <summary>
        /// Replaces HandleKnockback. A client's own shot applies no knockback to a network enemy
        /// replica; everything else keeps the original behaviour.
        /// </summary>
        public static void InstantSingleKnockback(Projectile source, SpeculativeRigidbody body,
            PlayerController player, bool killedTarget, bool alreadyPlayerDelayed)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && plugin.IsClient
                && player == GameManager.Instance.PrimaryPlayer && IsNetworkEnemyReplica(body)) return;
            source.HandleKnockback(body, player, killedTarget, alreadyPlayerDelayed);
        }
        /// <summary>
        /// Wraps Move with a prefix, a transpiler and a finalizer. Also adds postfixes to three
        /// SpawnVFX overloads, which record spawns while a Move capture is open.
        /// </summary>
        void InstallInstantSingleVisualHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(InstantDamageOneEnemyProjectile), "Move"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BeginInstantSingleVisual"), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "InstantSingleVisualTranspiler"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FinishInstantSingleVisual"));
            harmony.Patch(AccessTools.Method(typeof(SpawnManager), "SpawnVFX", new Type[] { typeof(GameObject), typeof(bool) }),
                null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "InstantSingleVisualSpawnTwo"));
            harmony.Patch(AccessTools.Method(typeof(SpawnManager), "SpawnVFX", new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }),
                null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "InstantSingleVisualSpawnThree"));
            harmony.Patch(AccessTools.Method(typeof(SpawnManager), "SpawnVFX", new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) }),
                null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "InstantSingleVisualSpawnFour"));
        }
        /// <summary>
        /// Saves any outer capture in __state and clears it, so each Move call records only its own
        /// effects. A capture opens only for the local primary player's projectile, when vitals are
        /// ready and the projectile has a DamagedEnemyVFX.
        /// </summary>
        public static void BeginInstantSingleVisual(InstantDamageOneEnemyProjectile __instance, out object __state)
        {
            __state = instantSingleVisualScope; instantSingleVisualScope = null;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.LocalVitalsReady() || __instance.Owner != GameManager.Instance.PrimaryPlayer || __instance.DamagedEnemyVFX == null) return;
            // TrapOwnerFamily marks that no gun was found.
            ushort gun = TrapOwnerFamily;
            // The gun is found by scanning all pickups for a critical-fire gun whose replacement
            // projectile uses the same VFX prefab object. The first match wins; with no match, no
            // capture is opened.
            foreach (PickupObject item in PickupObjectDatabase.Instance.Objects)
            {
                Gun candidate = item as Gun;
                if (candidate == null || !candidate.CanCriticalFire || candidate.CriticalReplacementProjectile == null) continue;
                InstantDamageOneEnemyProjectile variant = candidate.CriticalReplacementProjectile.GetComponent<InstantDamageOneEnemyProjectile>();
                if (variant != null && ReferenceEquals(variant.DamagedEnemyVFX, __instance.DamagedEnemyVFX))
                { gun = plugin.ToWireGunId(candidate.PickupObjectId); break; }
            }
            if (gun == TrapOwnerFamily) return;
            instantSingleVisualScope = new InstantSingleVisualCapture { Plugin = plugin, GunId = gun, Prefab = __instance.DamagedEnemyVFX };
        }
        /// <summary>
        /// Redirects calls to Pixelator.FadeToColor, Pixelator.TimedFreezeFrame and
        /// StickyFrictionManager.RegisterCustomStickyFriction to static wrappers. The instance
        /// becomes the wrapper's first argument, so the stack stays as it was.
        /// </summary>
        public static IEnumerable<CodeInstruction> InstantSingleVisualTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                string wrapper = null;
                if (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                {
                    if (method != null && method.DeclaringType == typeof(Pixelator) && method.Name == "FadeToColor")
                        wrapper = "InstantSingleVisualWhite";
                    else if (method != null && method.DeclaringType == typeof(Pixelator) && method.Name == "TimedFreezeFrame")
                        wrapper = "InstantSingleVisualFreeze";
                    else if (method != null && method.DeclaringType == typeof(StickyFrictionManager) && method.Name == "RegisterCustomStickyFriction")
                        wrapper = "InstantSingleVisualFriction";
                }
                if (wrapper != null) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), wrapper); }
                yield return instruction;
            }
        }
        /// <summary>
        /// Each wrapper makes the original call and, while a capture is open, records it. Kind 1 is
        /// a color fade, with option bit 1 for reverse.
        /// </summary>
        public static void InstantSingleVisualWhite(Pixelator pixelator, float duration, Color color, bool reverse, float hold)
        {
            pixelator.FadeToColor(duration, color, reverse, hold);
            if (instantSingleVisualScope != null) instantSingleVisualScope.Calls.Add(new InstantSingleVisualWire.Call { Kind = 1, Duration = duration, Hold = hold, Color = color, Options = (byte)(reverse ? 1 : 0) });
        }
        /// <summary>
        /// Kind 4 records a freeze frame with its duration and hold.
        /// </summary>
        public static void InstantSingleVisualFreeze(Pixelator pixelator, float duration, float hold)
        { pixelator.TimedFreezeFrame(duration, hold); if (instantSingleVisualScope != null) instantSingleVisualScope.Calls.Add(new InstantSingleVisualWire.Call { Kind = 4, Duration = duration, Hold = hold }); }
        /// <summary>
        /// Kind 2 records friction: length goes in Duration and magnitude in Hold. Option bit 1 is
        /// falloff and bit 2 is ignoring friction reduction.
        /// </summary>
        public static void InstantSingleVisualFriction(StickyFrictionManager manager, float length, float magnitude, bool falloff, bool ignoreFrictReduction)
        { manager.RegisterCustomStickyFriction(length, magnitude, falloff, ignoreFrictReduction); if (instantSingleVisualScope != null) instantSingleVisualScope.Calls.Add(new InstantSingleVisualWire.Call { Kind = 2, Duration = length, Hold = magnitude, Options = (byte)((falloff ? 1 : 0) | (ignoreFrictReduction ? 2 : 0)) }); }
        /// <summary>
        /// __1 and __3 are the ignorePools arguments of the two- and four-argument overloads. The
        /// three-argument overload has none, so it records false.
        /// </summary>
        public static void InstantSingleVisualSpawnTwo(GameObject __0, bool __1, GameObject __result)
        { RecordInstantSingleVisualSpawn(__0, __result, __1); }
        public static void InstantSingleVisualSpawnThree(GameObject __0, GameObject __result)
        { RecordInstantSingleVisualSpawn(__0, __result, false); }
        public static void InstantSingleVisualSpawnFour(GameObject __0, bool __3, GameObject __result)
        { RecordInstantSingleVisualSpawn(__0, __result, __3); }
        /// <summary>
        /// Only spawns of the capture's prefab are kept, so other VFX spawned during Move are not
        /// sent.
        /// </summary>
        static void RecordInstantSingleVisualSpawn(GameObject prefab, GameObject spawned, bool ignorePools)
        {
            InstantSingleVisualCapture scope = instantSingleVisualScope;
            if (scope != null && prefab == scope.Prefab && spawned != null) scope.Spawned.Add(new KeyValuePair<GameObject, bool>(spawned, ignorePools));
        }
        /// <summary>
        /// As Move's finalizer, this runs even when Move throws, and restores the outer capture
        /// saved by the prefix. A capture with no calls and no spawns sends nothing.
        /// </summary>
        public static void FinishInstantSingleVisual(object __state)
        {
            InstantSingleVisualCapture scope = instantSingleVisualScope;
            instantSingleVisualScope = (InstantSingleVisualCapture)__state;
            if (scope == null || (scope.Calls.Count == 0 && scope.Spawned.Count == 0)) return;
            EtgMultiplayerPlugin plugin = scope.Plugin;
            // Poses are read after Move returns, so they hold each spawned object's final
            // transform and sprite state. Flag bits: 1 ignorePools, 2 FlipX, 4 FlipY, 8
            // IsPerpendicular.
            InstantSingleVisualWire.Pose[] poses = new InstantSingleVisualWire.Pose[scope.Spawned.Count];
            for (int i = 0; i < poses.Length; i++)
            {
                var pair = scope.Spawned[i];
                GameObject spawned = pair.Key;
                tk2dBaseSprite sprite = spawned.GetComponent<tk2dBaseSprite>();
                poses[i] = new InstantSingleVisualWire.Pose { Position = spawned.transform.position, Rotation = spawned.transform.rotation, Scale = spawned.transform.localScale, SpriteScale = sprite.scale, Height = sprite.HeightOffGround, Flags = (byte)((scope.Spawned[i].Value ? 1 : 0) | (sprite.FlipX ? 2 : 0) | (sprite.FlipY ? 4 : 0) | (sprite.IsPerpendicular ? 8 : 0)) };
            }
            // The sequence skips 0 when it wraps, going from the maximum value straight to 1.
            if (++plugin.instantSingleVisualSequence == 0) plugin.instantSingleVisualSequence++;
            byte[] packet = InstantSingleVisualWire.Build(new InstantSingleVisualWire.Frame { Slot = plugin.IsClient ? plugin.mySlot : (byte)0, Sequence = plugin.instantSingleVisualSequence, GunId = scope.GunId, Calls = scope.Calls.ToArray(), Poses = poses }, WireRevision);
            // A client sends its frame to the host, which relays it. The host broadcasts its own
            // frames as slot 0.
            if (plugin.IsClient) plugin.SendWorldPacket(packet, plugin.manualPeer); else plugin.BroadcastWorldPacket(packet);
        }
        /// <summary>
        /// Host side of a client frame. The slot byte and envelope binding must match the sending
        /// connection, and the frame must replay locally. Only then is it rewrapped with the host
        /// floor counter and sent to every other client.
        /// </summary>
        void HandleInstantSingleVisualUplink(byte[] packet, Peer connection)
        {
            if (packet[5] != connection.assignedSlot || currentEnvelopeBinding != connection.originBinding || !ReceiveInstantSingleVisual(packet)) return;
            byte[] canonical = WrapPoseForOrigin(packet, (ushort)hostFloorCounter, connection.originBinding);
            foreach (Peer peer in peers.Values) if (!ReferenceEquals(peer, connection) && peer.assignedSlot > 0) SendTo(canonical, peer.handle);
        }
        /// <summary>
        /// Replays a remote frame and returns true. Returns false, with no effects, for frames from
        /// the local slot, from an unknown or rebound player, with an old sequence, or naming an
        /// unknown gun.
        /// </summary>
        bool ReceiveInstantSingleVisual(byte[] packet)
        {
            InstantSingleVisualWire.Frame frame = InstantSingleVisualWire.ReadValidated(packet);
            Peer player = PlayerShotPeer(frame.Slot);
            if (frame.Slot == (IsClient ? mySlot : (byte)0) || player == null || player.originBinding != currentEnvelopeBinding) return false;
            KeyValuePair<uint, uint> seen;
            // Per slot, a frame under the same binding must have a newer sequence than the last
            // one. The comparison uses the signed difference so wraparound works: last 4294967295
            // and new 1 give 2, which is accepted. A new binding starts fresh.
            if (instantSingleVisualSeen.TryGetValue(frame.Slot, out seen) && seen.Key == currentEnvelopeBinding
                && unchecked((int)(frame.Sequence - seen.Value)) <= 0) return false;
            // The gun and its critical projectile are resolved locally, and that projectile's VFX
            // prefab is what gets spawned; the packet never names a prefab directly.
            Gun gun = pickupWireMap != null ? pickupWireMap.ShadowGun(FromWireGunId(frame.GunId)) : null;
            InstantDamageOneEnemyProjectile projectile = gun != null && gun.CriticalReplacementProjectile != null
                ? gun.CriticalReplacementProjectile.GetComponent<InstantDamageOneEnemyProjectile>() : null;
            if (gun == null || !gun.CanCriticalFire || projectile == null || (frame.Poses.Length > 0 && projectile.DamagedEnemyVFX == null)) return false;
            // The sequence is recorded before any effects run.
            instantSingleVisualSeen[frame.Slot] = new KeyValuePair<uint, uint>(currentEnvelopeBinding, frame.Sequence);
            // Kind 1 replays a fade, kind 2 replays friction, and any other kind replays a freeze
            // frame.
            foreach (InstantSingleVisualWire.Call call in frame.Calls)
            {
                if (call.Kind == 1) Pixelator.Instance.FadeToColor(call.Duration, call.Color, (call.Options & 1) != 0, call.Hold);
                else if (call.Kind == 2) StickyFrictionManager.Instance.RegisterCustomStickyFriction(call.Duration, call.Hold, (call.Options & 1) != 0, (call.Options & 2) != 0);
                else Pixelator.Instance.TimedFreezeFrame(call.Duration, call.Hold);
            }
            if (frame.Poses.Length > 0)
            {
                GameObject prefab = projectile.DamagedEnemyVFX;
                foreach (InstantSingleVisualWire.Pose pose in frame.Poses)
                {
                    // Each pose spawns the prefab at the sent position and rotation, then restores
                    // scale, sprite scale, height and flip flags.
                    GameObject spawned = SpawnManager.SpawnVFX(prefab, pose.Position, pose.Rotation, (pose.Flags & 1) != 0);
                    spawned.transform.localScale = pose.Scale;
                    tk2dBaseSprite sprite = spawned.GetComponent<tk2dBaseSprite>();
                    sprite.scale = pose.SpriteScale; sprite.HeightOffGround = pose.Height;
                    sprite.FlipX = (pose.Flags & 2) != 0; sprite.FlipY = (pose.Flags & 4) != 0;
                    sprite.IsPerpendicular = (pose.Flags & 8) != 0;
                }
            }
            return true;
        }
        /// <summary>
        /// Forgetting a slot's last sequence lets its next frame be accepted whatever its number.
        /// </summary>
        void ClearInstantSingleVisualSlot(int slot) { instantSingleVisualSeen.Remove(slot); }
        /// <summary>
        /// Also drops any open capture.
        /// </summary>
        void ClearInstantSingleVisual() { instantSingleVisualSeen.Clear(); instantSingleVisualScope = null; }
        void InstallInstantSlowHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(InstantlyDamageAllProjectile), "ApplySlowToEnemy"),
                null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ApplySlowToEnemyPostfix"));
        }
        /// <summary>
        /// Forwards a radial slow only in a started session, only for a living normal enemy, and
        /// only when the in, hold and out times are finite and non-negative and the modifier is
        /// finite and within 0 to 1. Anything else is ignored.
        /// </summary>
        public static void ApplySlowToEnemyPostfix(InstantlyDamageAllProjectile __instance, AIActor target)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || target == null || target.healthHaver == null ||
                !target.healthHaver.IsAlive || !target.IsNormalEnemy || !__instance.DoesRadialSlow ||
                !IsFinite(__instance.RadialSlowInTime) || !IsFinite(__instance.RadialSlowHoldTime) ||
                !IsFinite(__instance.RadialSlowOutTime) || !IsFinite(__instance.RadialSlowTimeModifier) ||
                __instance.RadialSlowInTime < 0f || __instance.RadialSlowHoldTime < 0f ||
                __instance.RadialSlowOutTime < 0f || __instance.RadialSlowTimeModifier < 0f ||
                __instance.RadialSlowTimeModifier > 1f) return;
            plugin.SubmitInstantSlow(target, __instance.RadialSlowInTime, __instance.RadialSlowHoldTime,
                __instance.RadialSlowOutTime, __instance.RadialSlowTimeModifier);
        }
        /// <summary>
        /// Enemies without a network id are skipped. A client sends only slows on network enemy
        /// replicas, and sends them to the host. The host broadcasts as slot 0 with its floor
        /// counter. Any other role sends nothing.
        /// </summary>
        void SubmitInstantSlow(AIActor target, float inTime, float holdTime, float outTime, float modifier)
        {
            int id = EnemyIdForActor(target); if (id < 0) return;
            if (IsClient) { if (IsNetworkEnemyReplica(target)) QueueInstantSlow(mySlot, id, myFloor, inTime, holdTime, outTime, modifier); return; }
            if (!hosting) return;
            uint sequence = NextInstantSlowSequence();
            BroadcastInstantSlow(0, sequence, id, hostFloorCounter, inTime, holdTime, outTime, modifier, 0);
        }
        /// <summary>
        /// Builds and wraps the slow packet, counting a failure at either step in
        /// instantSlowInvalid. It then sends the packet once and keeps it in pendingInstantSlow,
        /// keyed by sequence. The entry holds a resend time 0.15 seconds ahead and an expiry 4
        /// seconds ahead, both on the unscaled clock.
        /// </summary>
        void QueueInstantSlow(byte slot, int id, int floor, float inTime, float holdTime, float outTime, float modifier)
        {
            uint sequence = NextInstantSlowSequence();
            byte[] payload = InstantSlowWire.Build(slot, sequence, id, floor, inTime, holdTime, outTime, modifier, WireRevision);
            if (payload == null) { instantSlowInvalid++; return; }
            byte[] envelope = WrapWorldPacket(payload, false);
            if (envelope == null) { instantSlowInvalid++; return; }
            InstantSlowPending pending = new InstantSlowPending { packet = envelope, epoch = sessionEpoch, binding = LocalOriginBinding(), floor = floor, enemyId = id, nextSend = Time.unscaledTime + 0.15f, expires = Time.unscaledTime + 4f };
            pendingInstantSlow[sequence] = pending;
            SendTo(envelope, manualPeer);
        }

        /// <summary>
        /// Capture for the Move call in progress. It is static because the Harmony hooks are
        /// static; nested calls save and restore it through __state.
        /// </summary>
        static InstantSingleVisualCapture instantSingleVisualScope;
        /// <summary>
        /// Last visual frame sequence sent; 0 is never used.
        /// </summary>
        uint instantSingleVisualSequence;
        /// <summary>
        /// Count of slow packets that failed to build or wrap.
        /// </summary>
        long instantSlowInvalid;


        /// <summary>
        /// Roster revision that identity packets received on a client must match.
        /// </summary>
        uint lastRosterRevision;
        /// <summary>
        /// Authoritative identity announcement for each slot, 0 to 3.
        /// </summary>
        readonly IdentityAnnouncementCursor[] identityAnnouncements = new IdentityAnnouncementCursor[4];
        /// <summary>
        /// Binding floor for each slot; announcements at or below it are no longer current.
        /// </summary>
        readonly uint[] retiredIdentityBindings = new uint[4];
        /// <summary>
        /// Compared with wireSessionId before retiring; a mismatch blocks retirement.
        /// </summary>
        Guid identityAnnouncementWire;
        /// <summary>
        /// Per slot, the binding and last sequence of accepted visual frames.
        /// </summary>
        readonly Dictionary<int, KeyValuePair<uint, uint>> instantSingleVisualSeen = new Dictionary<int, KeyValuePair<uint, uint>>();
        /// <summary>
        /// Sent slow packets awaiting resend or expiry, keyed by sequence.
        /// </summary>
        readonly Dictionary<uint, InstantSlowPending> pendingInstantSlow = new Dictionary<uint, InstantSlowPending>();
        /// <summary>
        /// Idle timer, reset to 0 whenever an identity announcement is accepted.
        /// </summary>
        float sinceLastRx = 0f;
    }
}
