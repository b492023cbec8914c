/*
 * Builds, sends, checks and stores weapon descriptors, which are packets of type 24 describing the
 * local player's held gun and optional secondary gun by wire id, sprite data, hashes and hand and
 * muzzle anchors. It also reads per-frame gun footers and tracks remote gun operations.
 * SendWeaponDescriptor broadcasts what BuildWeaponDescriptor produces, and type 25 requests ask
 * one slot to resend. Incoming descriptors reach IngestWeaponDescriptor through
 * AcceptWeaponDescriptorPacket, or through HandleClientWeaponDescriptor on the host, which relays
 * them after they pass. IngestWeaponDescriptor orders them per slot in remoteWeaponDescriptorHeads
 * and publishes them in remoteGunDescriptors once their visuals resolve, where DescriptorFor reads
 * them. IngestWeaponFooter feeds IngestRemoteGunOperation, which opens and closes reload and fire
 * windows per slot.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Cryptography;
using Object = UnityEngine.Object;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns 7 while the hero sword's shoot animation plays, or within 0.25 s of the moment
        /// it started; otherwise it returns the phase passed in. Example: the clip starts at
        /// t=10.0, which latches until 10.25; if it stops at 10.1, phase 7 is still returned until
        /// 10.25. Phases 2, 4 and 5, non-sword guns and guns without an animator or clip pass
        /// through and clear the latch. Any exception also returns the incoming phase.
        /// </summary>
        private byte SlashPhase(byte phase, Gun gun)
        {
            try
            {
                // Switching to another gun object resets the edge and latch state, so a slash seen
                // on the previous weapon can't carry over.
                if (!ReferenceEquals(localSwordGun, gun))
                {
                    localSwordGun = gun;
                    localSwordAnimWasPlaying = false;
                    localSlashLatchUntil = 0f;
                }
                if (gun == null || !gun.IsHeroSword || phase == 2 || phase == 4 || phase == 5)
                {
                    localSwordAnimWasPlaying = false;
                    localSlashLatchUntil = 0f;
                    return phase;
                }
                tk2dSpriteAnimator animator = gun.spriteAnimator;
                string animation = gun.shootAnimation;
                if (animator == null || string.IsNullOrEmpty(animation))
                {
                    // The flag is never cleared here, so this log line appears at most once, not
                    // once per frame.
                    if (!localSlashUnobservableLogged)
                    {
                        localSlashUnobservableLogged = true;
                        LogBoth("hero sword slash witness unavailable: gun=" + gun.PickupObjectId
                            + " anim=" + (animator != null) + " clip=" + (animation ?? "null"));
                    }
                    localSwordAnimWasPlaying = false;
                    localSlashLatchUntil = 0f;
                    return phase;
                }
                bool playing = animator.IsPlaying(animation);
                float timestamp = Time.unscaledTime;
                // The latch is armed only on the rising edge from not playing to playing, so a
                // long animation does not keep extending it.
                if (playing && !localSwordAnimWasPlaying)
                    localSlashLatchUntil = timestamp + 0.25f;
                localSwordAnimWasPlaying = playing;
                if (playing || timestamp < localSlashLatchUntil)
                    return 7;
            }
            catch (Exception) { }
            return phase;
        }
        /// <summary>
        /// Scales by HandOffsetScale, rounds, and clamps to the signed 16-bit range, so large
        /// offsets saturate at 32767 or -32768 instead of wrapping; the bit pattern is stored as a
        /// ushort.
        /// </summary>
        private static void WriteQuantised(byte[] pkt, int offset, float value)
        {
            int v = Mathf.Clamp(Mathf.RoundToInt(value * HandOffsetScale), short.MinValue, short.MaxValue);
            ProjectileWire.WriteUInt16(pkt, offset, (ushort)v);
        }
        /// <summary>
        /// Reverses WriteQuantised by reading the same two bytes as a signed Int16, so negative
        /// offsets come back negative, at the precision of 1/HandOffsetScale.
        /// </summary>
        private static float ReadQuantised(byte[] data, int offset)
        {
            return BitConverter.ToInt16(data, offset) / HandOffsetScale;
        }
        private static byte GunStateFlags(Gun gun, PlayerController player)
        {
            return GunStateFlags(gun, player, false);
        }
        /// <summary>
        /// Bits are 1 firing, 2 reloading, 4 charging, 8 dodge rolling, 16 no current primary gun
        /// (primary only), 32 gun not parented under the player or not the player's current gun in
        /// the requested role, and 64 trick gun in its alternate form. An exception stops
        /// collection, and the bits gathered so far are returned.
        /// </summary>
        private static byte GunStateFlags(Gun gun, PlayerController player, bool secondary)
        {
            byte flags = 0;
            try
            {
                if (gun.IsFiring) flags |= 1;
                if (gun.IsReloading) flags |= 2;
                if (gun.IsCharging) flags |= 4;
                if (player.IsDodgeRolling) flags |= 8;
                if (!secondary && player.CurrentGun == null) flags |= 16;
                if (!GunInHand(gun, player) || (secondary ? player.CurrentSecondaryGun != gun : player.CurrentGun != gun)) flags |= 32;
                EtgMultiplayerPlugin p = Instance;
                if (gun != null && gun.IsTrickGun && p != null && p.IsLocalTrickGunAlternate(gun))
                    flags |= 64;
            }
            catch (Exception) { }
            return flags;
        }
        // Whether the gun is still parented under the player.
        private static bool GunInHand(Gun gun, PlayerController player)
        {
            if (gun == null) return false;
            // A failure while reading transforms counts as in hand, so flag 32 is not raised just
            // because of an exception.
            try
            {
                if (player == null) return false;
                Transform parent = gun.transform.parent;
                // IsChildOf is true for the player's own transform and for any descendant, so guns
                // under nested attach points also count as held.
                return parent != null && parent.IsChildOf(player.transform);
            }
            catch (Exception) { return true; }
        }
        /// <summary>
        /// 32-bit FNV-1a over each UTF-16 character of the collection name, followed by the sprite
        /// definition count, then folded to 16 bits by XORing the high half into the low half.
        /// Example fold: 0x12345678 gives 0x1234 ^ 0x5678 = 0x444C. A null collection yields 0, but
        /// real collections can also fold to 0, so 0 doesn't prove absence.
        /// </summary>
        internal static ushort CollectionHash(tk2dSpriteCollectionData collection)
        {
            if (collection == null) return 0;
            uint hash = 2166136261u;
            string name = collection.spriteCollectionName ?? "";
            for (int i = 0; i < name.Length; i++)
            {
                hash ^= name[i];
                hash *= 16777619u;
            }
            int definitions = collection.spriteDefinitions != null ? collection.spriteDefinitions.Length : 0;
            hash ^= (uint)definitions;
            hash *= 16777619u;
            return (ushort)(hash ^ (hash >> 16));
        }
        /// <summary>
        /// Uses the same FNV-1a and fold as CollectionHash, over the wire id, the volley's
        /// projectile count and the name of the default module's current projectile GameObject. The
        /// hash changes when a gun keeps its id but fires different projectiles.
        /// </summary>
        internal static ushort GunContentHash(Gun gun, ushort wireId)
        {
            if (gun == null) return 0;
            uint hash = 2166136261u;
            hash ^= wireId;
            hash *= 16777619u;
            int projectiles = gun.Volley != null && gun.Volley.projectiles != null ? gun.Volley.projectiles.Count : 0;
            hash ^= (uint)projectiles;
            hash *= 16777619u;
            Projectile projectile = gun.DefaultModule != null ? gun.DefaultModule.GetCurrentProjectile() : null;
            string appearance = projectile != null && projectile.gameObject != null ? projectile.gameObject.name : "";
            for (int i = 0; i < appearance.Length; i++)
            {
                hash ^= appearance[i];
                hash *= 16777619u;
            }
            return (ushort)(hash ^ (hash >> 16));
        }
        private byte[] BuildWeaponDescriptor()
        {
            // Layout: 0 magic, 4 type 24, 5 slot, 6 capability byte, 7 kind (1 = no gun), 8
            // revision, 10 wire id, 12 sprite id, 14 collection hash, 16 content hash, 18 to 25
            // hand and muzzle anchors, 26 clip count, 27 identity byte,
            // 28 tick, 32 floor, 36 origin binding, 40 to 56 the same fields for the secondary, 57
            // secondary present.
            byte[] buf = new byte[WeaponDescriptorSize];
            ProjectileWire.WriteUInt32(buf, 0, Magic);
            buf[4] = 24;
            buf[5] = mySlot;
            buf[6] = WireRevision;
            // TrapOwnerFamily serves as the no-gun wire id and also as the upper bound that sprite
            // ids are clamped to.
            ushort wireId = TrapOwnerFamily, spriteId = 0, hash = 0, contentHash = 0;
            ushort secondaryWireId = TrapOwnerFamily, secondarySpriteId = 0, secondaryHash = 0, secondaryContentHash = 0;
            Vector2 hand = Vector2.zero, muzzle = Vector2.zero, secondaryHand = Vector2.zero, secondaryMuzzle = Vector2.zero;
            bool present = false;
            byte clips = 0, secondaryClips = 0;
            GameManager gm = GameManager.Instance;
            PlayerController player = gm != null ? gm.PrimaryPlayer : null;
            Gun gun = player != null ? player.CurrentGun : null;
            byte identity = player != null ? (byte)player.characterIdentity : (byte)0;
            // If the mapping returns the sentinel, the gun is reported as no gun (kind 1), even
            // though one is held.
            if (gun != null) wireId = ToWireGunId(EffectiveGunPickupId(gun));
            Gun secondaryGun = player != null ? player.CurrentSecondaryGun : null;
            // wireId moves off the sentinel only when gun was non-null, which implies player was
            // non-null, so both are safe to dereference in this block.
            if (wireId != TrapOwnerFamily)
            {
                tk2dBaseSprite s = gun.sprite;
                if (s != null)
                {
                    // Negative sprite ids become 0, and ids above the sentinel value are capped at
                    // it.
                    spriteId = (ushort)Mathf.Clamp(s.spriteId, 0, TrapOwnerFamily);
                    hash = CollectionHash(s.Collection);
                    // The clip count is the collection's definition count, capped at 255 so it
                    // fits in one byte.
                    clips = (byte)Mathf.Clamp((s.Collection != null && s.Collection.spriteDefinitions != null)
                        ? s.Collection.spriteDefinitions.Length : 0, 0, 255);
                }
                contentHash = GunContentHash(gun, wireId);
                // Held-grip and muzzle anchors relative to the player's position.
                Vector3 pp = player.transform.position;
                Vector3 gp = gun.transform.position;
                // Anchors are world-space offsets from the player's position with z dropped, so
                // they stay valid wherever the player stands.
                hand = new Vector2(gp.x - pp.x, gp.y - pp.y);
                if (gun.barrelOffset != null)
                {
                    Vector3 bp = gun.barrelOffset.position; muzzle = new Vector2(bp.x - pp.x, bp.y - pp.y);
                }
            }
            // A secondary gun is read only when the primary resolved. Without a primary the
            // secondary is always absent, which matches the receiver's rule that a present
            // secondary needs kind 0.
            if (wireId != TrapOwnerFamily && secondaryGun != null) secondaryWireId = ToWireGunId(EffectiveGunPickupId(secondaryGun));
            if (secondaryWireId != TrapOwnerFamily)
            {
                present = true;
                tk2dBaseSprite s = secondaryGun.sprite;
                if (s != null)
                {
                    secondarySpriteId = (ushort)Mathf.Clamp(s.spriteId, 0, TrapOwnerFamily);
                    secondaryHash = CollectionHash(s.Collection);
                    secondaryClips = (byte)Mathf.Clamp((s.Collection != null && s.Collection.spriteDefinitions != null)
                        ? s.Collection.spriteDefinitions.Length : 0, 0, 255);
                }
                secondaryContentHash = GunContentHash(secondaryGun, secondaryWireId);
                Vector3 pp = player.transform.position;
                Vector3 gp = secondaryGun.transform.position;
                secondaryHand = new Vector2(gp.x - pp.x, gp.y - pp.y);
                if (secondaryGun.barrelOffset != null)
                {
                    Vector3 bp = secondaryGun.barrelOffset.position;
                    secondaryMuzzle = new Vector2(bp.x - pp.x, bp.y - pp.y);
                }
            }
            // Receivers require kind 1 exactly when the wire id equals the sentinel, so this byte
            // and offset 10 must stay consistent.
            buf[7] = wireId == TrapOwnerFamily ? (byte)1 : (byte)0;
            ProjectileWire.WriteUInt16(buf, 8, localEquipmentRevision);
            ProjectileWire.WriteUInt16(buf, 10, wireId);
            ProjectileWire.WriteUInt16(buf, 12, spriteId);
            ProjectileWire.WriteUInt16(buf, 14, hash);
            ProjectileWire.WriteUInt16(buf, 16, contentHash);
            WriteQuantised(buf, 18, hand.x);
            WriteQuantised(buf, 20, hand.y);
            WriteQuantised(buf, 22, muzzle.x);
            WriteQuantised(buf, 24, muzzle.y);
            buf[26] = clips;
            buf[27] = identity;
            // Unscaled time in milliseconds, truncated to uint. Receivers use it to order samples
            // that share one equipment revision.
            ProjectileWire.WriteUInt32(buf, 28, (uint)(Time.unscaledTime * 1000f));
            // The floor is myFloor on a client and hostFloorCounter on the host. Receivers accept
            // a descriptor only if it matches their own value.
            ProjectileWire.WriteUInt32(buf, 32, (uint)(IsClient ? myFloor : hostFloorCounter));
            ProjectileWire.WriteUInt32(buf, 36, LocalOriginBinding());
            ProjectileWire.WriteUInt16(buf, 40, secondaryWireId);
            ProjectileWire.WriteUInt16(buf, 42, secondarySpriteId);
            ProjectileWire.WriteUInt16(buf, 44, secondaryHash);
            ProjectileWire.WriteUInt16(buf, 46, secondaryContentHash);
            WriteQuantised(buf, 48, secondaryHand.x);
            WriteQuantised(buf, 50, secondaryHand.y);
            WriteQuantised(buf, 52, secondaryMuzzle.x);
            WriteQuantised(buf, 54, secondaryMuzzle.y);
            buf[56] = secondaryClips;
            buf[57] = present ? (byte)1 : (byte)0;
            // Bump the equipment revision when the weapon identity changes; zero is never used.
            if (lastBuiltWeaponDescriptor != null && !SameWeaponIdentity(lastBuiltWeaponDescriptor, buf) &&
                BitConverter.ToUInt16(lastBuiltWeaponDescriptor, 8) == localEquipmentRevision)
            {
                // Example: revision 5, previous sample holding gun A, now gun B, so 6 is written
                // at offset 8. At 65535 the increment wraps to 0, which is skipped to 1 because
                // receivers refuse revision 0. Sprite-frame or anchor changes alone are not
                // identity changes and don't bump it.
                localEquipmentRevision = (ushort)(localEquipmentRevision + 1);
                if (localEquipmentRevision == 0) localEquipmentRevision = 1;
                ProjectileWire.WriteUInt16(buf, 8, localEquipmentRevision);
            }
            // A clone is stored so that changes to the returned buffer cannot alter the baseline
            // for the next comparison.
            lastBuiltWeaponDescriptor = (byte[])buf.Clone();
            return buf;
        }
        /// <summary>
        /// Snapshots the revision and last sample before building. If the broadcast fails or
        /// throws, both are restored, so the next build sees the same identity change again and
        /// reissues the same revision number. A retry is scheduled 0.25 s out, moved to 2 s only on
        /// success.
        /// </summary>
        private void SendWeaponDescriptor()
        {
            ushort retryRevision = localEquipmentRevision;
            byte[] retrySample = lastBuiltWeaponDescriptor;
            descriptorResendAt = Time.unscaledTime + 0.25f;
            try
            {
                if (BroadcastWorldPacket(BuildWeaponDescriptor()))
                {
                    descriptorResendAt = Time.unscaledTime + 2f;
                    return;
                }
                LogWeaponFailure("descriptor", null);
            }
            catch (Exception ex) { LogWeaponFailure("descriptor", ex); }
            localEquipmentRevision = retryRevision;
            lastBuiltWeaponDescriptor = retrySample;
        }
        /// <summary>
        /// Returns a peer only for slots 0 to 3 whose remotePlayers entry exists and still records
        /// that same slot. A peer that has moved slots yields null.
        /// </summary>
        private Peer WeaponOwnerForSlot(int slot)
        {
            if (slot < 0 || slot > 3 || !remotePlayers.TryGetValue(slot, out Peer peer) || peer == null || peer.assignedSlot != slot) return null;
            return peer;
        }
        /// <summary>
        /// A descriptor counts only while the session has started with a non-empty id and nonzero
        /// epoch, the peer still owns its slot, and the descriptor was recorded for that peer under
        /// the same session, epoch and nonzero origin binding. It must also be on the local floor.
        /// A floor or session change hides stored descriptors without deleting them.
        /// </summary>
        private bool WeaponDescriptorOriginCurrent(Peer peer, RemoteWeaponDescriptor descriptor)
        {
            if (peer == null || descriptor == null || !sessionStarted || wireSessionId == Guid.Empty || sessionEpoch == 0u ||
                peer.assignedSlot < 0 || peer.assignedSlot > 3 || !ReferenceEquals(WeaponOwnerForSlot(peer.assignedSlot), peer) ||
                !ReferenceEquals(descriptor.owner, peer) || descriptor.wireSession != wireSessionId ||
                descriptor.epoch != sessionEpoch || descriptor.originBinding == 0u || descriptor.originBinding != peer.originBinding)
                return false;
            return descriptor.floor == (IsClient ? myFloor : hostFloorCounter);
        }
        /// <summary>
        /// Compares kind, wire id, collection and content hashes, clip count and identity byte for
        /// both guns, plus the presence flag. It ignores revision, sprite ids, anchors, tick, floor
        /// and binding, so animation frames and hand movement never count as a new weapon.
        /// </summary>
        private static bool SameWeaponIdentity(byte[] a, byte[] b)
        {
            return a[7] == b[7] && a[10] == b[10] && a[11] == b[11] && a[14] == b[14] && a[15] == b[15] &&
                a[16] == b[16] && a[17] == b[17] && a[26] == b[26] && a[27] == b[27] && a[40] == b[40] && a[41] == b[41] &&
                a[44] == b[44] && a[45] == b[45] && a[46] == b[46] && a[47] == b[47] && a[56] == b[56] && a[57] == b[57];
        }
        /// <summary>
        /// Byte-for-byte comparison over WeaponDescriptorSize; both arrays must be at least that
        /// long.
        /// </summary>
        private static bool SameWeaponSample(byte[] a, byte[] b)
        {
            for (int i = 0; i < WeaponDescriptorSize; i++) if (a[i] != b[i]) return false;
            return true;
        }
        /// <summary>
        /// Returns true when the packet is valid, current and new, even if its visuals then fail to
        /// resolve. It returns false for refusals, stale packets and an identical repeat of a
        /// stored sample. The host relays only on true.
        /// </summary>
        private bool IngestWeaponDescriptor(Peer peer, byte[] data)
        {
            // Requires exact size, magic, type 24, the peer's own slot, this wire revision, kind 0
            // or 1, a nonzero equipment revision, kind 1 exactly when the wire id is the sentinel,
            // and a presence byte of 0 or 1.
            if (peer == null || data == null || data.Length != WeaponDescriptorSize ||
                BitConverter.ToInt32(data, 0) != Magic || data[4] != 24 ||
                data[5] != peer.assignedSlot || data[6] != WireRevision || (data[7] != 0 && data[7] != 1) ||
                BitConverter.ToUInt16(data, 8) == 0 || (data[7] == 1) != (BitConverter.ToUInt16(data, 10) == TrapOwnerFamily) ||
                data[57] > 1)
            { descriptorRefused++; return false; }
            bool secondaryPresent = (data[57] & 1) != 0;
            ushort wireSecondary = BitConverter.ToUInt16(data, 40);
            // A present secondary needs a real primary and a real secondary id. An absent one
            // needs the sentinel id and every byte from 42 to the end zero, which is what
            // BuildWeaponDescriptor writes when there is no secondary.
            if (secondaryPresent)
            {
                if (data[7] != 0 || wireSecondary == TrapOwnerFamily) { descriptorRefused++; return false; }
            }
            else if (wireSecondary != TrapOwnerFamily)
            {
                descriptorRefused++; return false;
            }
            else
            {
                for (int i = 42; i < WeaponDescriptorSize; i++) if (data[i] != 0) { descriptorRefused++; return false; }
            }
            ushort gunId = FromWireGunId(BitConverter.ToUInt16(data, 10));
            ushort secondaryGunId = secondaryPresent ? FromWireGunId(wireSecondary) : TrapOwnerFamily;
            // A wire id that maps back to the sentinel can't stand for a real gun, so such a
            // descriptor is refused.
            if ((data[7] == 0 && gunId == TrapOwnerFamily) || (secondaryPresent && secondaryGunId == TrapOwnerFamily))
            { descriptorRefused++; return false; }
            ushort revision = BitConverter.ToUInt16(data, 8);
            int slot = peer.assignedSlot;
            // Session and epoch come from local state, not the packet, so the origin check below
            // compares the packet's floor and binding against the current session.
            RemoteWeaponDescriptor descriptor = new RemoteWeaponDescriptor
            {
                owner = peer, wireSession = wireSessionId, epoch = sessionEpoch,
                floor = BitConverter.ToInt32(data, 32), originBinding = BitConverter.ToUInt32(data, 36),
                present = true, kind = data[7], equipmentRevision = revision,
                gunId = gunId, baseSpriteId = BitConverter.ToUInt16(data, 12),
                collectionHash = BitConverter.ToUInt16(data, 14), contentHash = BitConverter.ToUInt16(data, 16),
                handAnchor = new Vector2(ReadQuantised(data, 18), ReadQuantised(data, 20)),
                muzzleAnchor = new Vector2(ReadQuantised(data, 22), ReadQuantised(data, 24)),
                clipCount = data[26], variant = data[27],
                sourceTick = BitConverter.ToUInt32(data, 28), receivedAt = (long)(Time.unscaledTime * 1000f),
                secondaryGunId = secondaryGunId, secondaryBaseSpriteId = BitConverter.ToUInt16(data, 42),
                secondaryCollectionHash = BitConverter.ToUInt16(data, 44), secondaryContentHash = BitConverter.ToUInt16(data, 46),
                secondaryHandAnchor = new Vector2(ReadQuantised(data, 48), ReadQuantised(data, 50)),
                secondaryMuzzleAnchor = new Vector2(ReadQuantised(data, 52), ReadQuantised(data, 54)),
                secondaryClipCount = data[56], secondaryFlags = secondaryPresent ? data[57] : (byte)0
            };
            // The origin is checked before the head is touched, so a packet from an old session or
            // floor can't displace a current one.
            if (!WeaponDescriptorOriginCurrent(peer, descriptor)) { descriptorRefused++; return false; }
            bool retainTransportEvidence = true;
            // A stored head is used for ordering only while its own origin is still current; a
            // head from an old origin is simply replaced.
            if (remoteWeaponDescriptorHeads.TryGetValue(slot, out RemoteWeaponDescriptor head) &&
                WeaponDescriptorOriginCurrent(peer, head))
            {
                if (revision != head.equipmentRevision)
                {
                    // Wrap-tolerant order via signed 16-bit difference. Example: head 65535,
                    // incoming 1 gives (short)(-65534) = 2, which is newer. Head 2, incoming 65530
                    // gives -8, which is stale.
                    if ((short)(revision - head.equipmentRevision) <= 0) { descriptorStale++; return false; }
                } else {
                    // One revision must always describe one weapon identity; a different identity
                    // under the same number is refused.
                    if (!SameWeaponIdentity(head.sample, data)) { descriptorRefused++; return false; }
                    // Same tick means the same sample. If it is already published it's a
                    // duplicate. Otherwise the stored head is reused so visual resolution is
                    // retried without replacing the first sample.
                    if (descriptor.sourceTick == head.sourceTick)
                    {
                        if (!SameWeaponSample(head.sample, data)) { descriptorRefused++; return false; }
                        if (remoteGunDescriptors.TryGetValue(slot, out RemoteWeaponDescriptor published) &&
                            ReferenceEquals(published, head))
                        { descriptorStale++; return false; }
                        // An identical repeat keeps the first stored sample.
                        descriptor = head;
                        retainTransportEvidence = false;
                    }
                    else if (unchecked((int)(descriptor.sourceTick - head.sourceTick)) <= 0)
                    { descriptorStale++; return false; }
                }
            }
            // Only new descriptors get a copy of the packet, which later calls compare against.
            if (retainTransportEvidence) descriptor.sample = (byte[])data.Clone();
            // The head is updated before the visual checks, so a descriptor that fails to resolve
            // still becomes the ordering baseline.
            remoteWeaponDescriptorHeads[slot] = descriptor;
            ushort incomingHash = descriptor.collectionHash;
            // Only real guns (kind 0) need visuals. If the local collection hash differs, a form
            // matching the remote hash and sprite is looked up; with no local collection at all,
            // the remote hash and sprite alone must resolve. On failure the previously published
            // descriptor stays in place.
            if (descriptor.kind == 0)
            {
                GunVisualResource resolved = ResolveGunVisual(gunId);
                if (resolved != null && resolved.collection != null)
                {
                    ushort localHash = CollectionHash(resolved.collection);
                    if (localHash != incomingHash)
                    {
                        GunVisualResource projected = ResolveProvenFormGunVisual(
                            gunId, incomingHash, BitConverter.ToUInt16(data, 12));
                        if (projected == null)
                        {
                            descriptorHashMismatch++;
                            descriptorRefused++;
                            descriptorLastRefusal = "gun" + gunId + " remote" + incomingHash + " local" + localHash + " sprite" + BitConverter.ToUInt16(data, 12);
                            return retainTransportEvidence;
                        }
                    }
                }
                else if (ResolveGunVisualByHash(incomingHash, BitConverter.ToUInt16(data, 12)) == null)
                {
                    descriptorCollectionUnresolved++;
                    descriptorRefused++;
                    descriptorLastRefusal = "gun" + gunId + " atlas" + incomingHash + " unresolved";
                    return retainTransportEvidence;
                }
            }
            // Publishing here is what makes DescriptorFor return this descriptor and clears the
            // peer's gun gate.
            remoteGunDescriptors[slot] = descriptor;
            descriptorAccepted++;
            peer.remoteGunGated = false;
            return retainTransportEvidence;
        }
        /// <summary>
        /// Sent at most once per second per peer. The 12-byte type 25 packet names the target slot
        /// and carries the local revision at offset 8, and it is broadcast; only the named slot
        /// answers.
        /// </summary>
        private void RequestWeaponDescriptor(Peer peer)
        {
            if (peer == null || Time.unscaledTime - peer.lastDescriptorRequestAt < 1f) return;
            peer.lastDescriptorRequestAt = Time.unscaledTime;
            byte[] request = new byte[12];
            ProjectileWire.WriteUInt32(request, 0, Magic);
            request[4] = 25;
            request[5] = (byte)peer.assignedSlot;
            request[6] = WireRevision;
            request[7] = 1;
            ProjectileWire.WriteUInt16(request, 8, localEquipmentRevision);
            BroadcastWorldPacket(request);
            descriptorRequestsSent++;
        }
        /// <summary>
        /// Byte 5 chooses the owning peer, and IngestWeaponDescriptor checks again that the
        /// packet's slot equals that peer's slot.
        /// </summary>
        internal void AcceptWeaponDescriptorPacket(byte[] data)
        {
            if (data == null || data.Length != WeaponDescriptorSize) { descriptorRefused++; return; }
            int slot = data[5];
            Peer peer = WeaponOwnerForSlot(slot);
            if (peer == null) { descriptorRefused++; return; }
            IngestWeaponDescriptor(peer, data);
        }
        /// <summary>
        /// Answers only requests that name this slot and use this wire revision.
        /// </summary>
        internal void HandleWeaponDescriptorRequestFromHost(byte[] data)
        {
            if (data == null || data.Length < 12) { descriptorRefused++; return; }
            if (data[5] == mySlot && data[6] == WireRevision) { descriptorRequestsAnswered++; SendWeaponDescriptor(); }
        }
        /// <summary>
        /// Host only. The sender must own the slot named in the packet and still be the peer
        /// registered under its handle, so one connection can't publish another slot's weapon.
        /// Accepted packets are relayed as a copy to every peer with slot above 0 and lastRx below
        /// 8, except the sender.
        /// </summary>
        private void HandleClientWeaponDescriptor(byte[] data, Peer connection)
        {
            if (!hosting || IsClient || data == null || data.Length != WeaponDescriptorSize || connection == null || data[6] != WireRevision) { descriptorRefused++; return; }
            if (data[5] != connection.assignedSlot) { descriptorRefused++; return; }
            Peer sourcePeer = WeaponOwnerForSlot(data[5]);
            if (sourcePeer == null || !peers.TryGetValue(connection.handle, out Peer current) || !ReferenceEquals(current, connection) || !sourcePeer.handle.Equals(connection.handle)) { descriptorRefused++; return; }
            if (!IngestWeaponDescriptor(sourcePeer, data)) return;
            byte[] relay = (byte[])data.Clone();
            foreach (KeyValuePair<PeerHandle, Peer> destination in peers)
                if (destination.Value.assignedSlot > 0 && destination.Value.lastRx < 8f &&
                    !destination.Key.Equals(connection.handle)) SendWorldPacket(relay, destination.Key);
        }
        /// <summary>
        /// The host answers requests for its own slot and forwards the others unchanged to the peer
        /// holding the named slot.
        /// </summary>
        private void HandleClientWeaponDescriptorRequest(byte[] data, Peer connection)
        {
            if (data == null || data.Length < 12 || data[6] != WireRevision) { descriptorRefused++; return; }
            if (data[5] == mySlot) { descriptorRequestsAnswered++; SendWeaponDescriptor(); return; }
            Peer target = PeerForSlot(data[5]);
            if (target == null || !target.handle.IsValid) { descriptorRefused++; return; }
            byte[] forwarded = (byte[])data.Clone();
            SendWorldPacket(forwarded, target.handle);
        }
        /// <summary>
        /// Slot 0 is the host, which resolves only on a client with a manual peer. Other slots are
        /// read from remotePlayers without checking the peer's recorded slot, unlike
        /// WeaponOwnerForSlot.
        /// </summary>
        private Peer PeerForSlot(int slot)
        {
            if (slot == 0) { return IsClient && HasManualPeer && peers.TryGetValue(manualPeer, out Peer host) ? host : null; }
            if (!remotePlayers.TryGetValue(slot, out Peer remote)) return null;
            return remote;
        }
        /// <summary>
        /// Published descriptors are filtered through the origin check on every read, so a floor
        /// change hides them at once.
        /// </summary>
        internal RemoteWeaponDescriptor DescriptorFor(int slot)
        {
            if (!remoteGunDescriptors.TryGetValue(slot, out RemoteWeaponDescriptor descriptor) ||
                !WeaponDescriptorOriginCurrent(WeaponOwnerForSlot(slot), descriptor)) return null;
            return descriptor;
        }
        /// <summary>
        /// A footer needs at least 74 bytes and this wire revision at offset 32.
        /// </summary>
        private static bool WeaponFooterValid(byte[] data)
        {
            return data.Length >= 74 && data[32] == WireRevision;
        }
        /// <summary>
        /// Reads gun fields from offset 32 of a larger packet: wire id at 33, sprite 35, angle 37,
        /// state flags 39, offset 40 to 43, phase 44, operation id 45, operation flags 47, colours
        /// from 48 and 52, and the secondary from 56.
        /// </summary>
        private void IngestWeaponFooter(Peer peer, byte[] data)
        {
            if (peer == null) return;
            // An invalid footer clears the gun id to the sentinel and drops the secondary sample
            // and its visual for that slot.
            if (!WeaponFooterValid(data))
            {
                remoteGunFooterMisses++;
                peer.remoteGunId = TrapOwnerFamily;
                secondaryFooterMisses++;
                remoteSecondarySamples.Remove(peer.assignedSlot);
                DisposeRemoteSecondaryGunVisual(peer.assignedSlot, "footer-invalid");
                return;
            }
            peer.remoteGunId = FromWireGunId(BitConverter.ToUInt16(data, 33));
            IngestDeathPresentation(peer, data);
            peer.remoteGunSprite = BitConverter.ToUInt16(data, 35);
            peer.remoteGunAngle = BitConverter.ToUInt16(data, 37);
            peer.remoteGunState = data[39];
            peer.remoteGunOffset = new Vector2(ReadQuantised(data, 40), ReadQuantised(data, 42));
            if (data.Length >= 52)
            {
                peer.remoteOverrideColor = new Color(data[48] / 255f, data[49] / 255f, data[50] / 255f, data[51] / 255f);
                peer.hasRemoteOverrideColor = true;
            }
            if (data.Length >= 56)
            {
                peer.remoteFlatColor = new Color(data[52] / 255f, data[53] / 255f, data[54] / 255f, data[55] / 255f);
                peer.hasRemoteFlatColor = true;
            }
            int remoteSlot;
            if (data.Length >= 48)
            {
                peer.remotePhase = data[44];
                peer.remoteOperationId = BitConverter.ToUInt16(data, 45);
                peer.remoteOperationFlags = data[47];
                // The muzzle override address is read only when flag bits 4, 8 and 16 are all set
                // (mask 28); otherwise it is 0.
                peer.remoteMuzzleOverrideAddress = (peer.remoteOperationFlags & 28) == 28
                    ? BitConverter.ToUInt32(data, WeaponMuzzleOverrideOffset) : 0u;
                IngestRemoteGunOperation(peer);
                remoteSlot = peer.assignedSlot;
                if (remoteSlot >= 0 && remoteSlot <= 3)
                {
                    // When a different peer takes the slot, the last reload operation is reset, so
                    // the new peer's first reload isn't mistaken for a repeat.
                    if (!ReferenceEquals(remoteReloadPeer[remoteSlot], peer)) { remoteReloadPeer[remoteSlot] = peer; remoteReloadLastOp[remoteSlot] = 0; }
                    // Reload casings start once per operation id while the phase is 2 and the gun
                    // is known, not on every footer of the same reload.
                    if (peer.remotePhase == 2 && peer.remoteGunId != TrapOwnerFamily && peer.remoteOperationId != remoteReloadLastOp[remoteSlot])
                    {
                        remoteReloadLastOp[remoteSlot] = peer.remoteOperationId;
                        try { StartRemoteReloadCasings(remoteSlot, peer, false, TrapOwnerFamily, 0); }
                        catch (Exception ex)
                        { remoteReloadCancelSkips++; RemoteReloadLog("reload cancel slot=" + remoteSlot + " op=" + peer.remoteOperationId + " gun=" + peer.remoteGunId + " cancel=" + remoteReloadCancelSkips + " cause=exception " + ex.Message); }
                    }
                }
            }
            RemoteSecondarySample secondary = new RemoteSecondarySample();
            // Bit 0 of byte 56 marks a secondary. An absent sample is still stored with default
            // values, replacing the previous one.
            secondary.present = (data[56] & 1) != 0;
            if (secondary.present)
            {
                remoteSecondarySamplesReceived++;
                secondary.spriteId = BitConverter.ToUInt16(data, 57);
                secondary.angle = BitConverter.ToUInt16(data, 59);
                secondary.state = data[61];
                secondary.offset = new Vector2(ReadQuantised(data, 62), ReadQuantised(data, 64));
                secondary.phase = data[66];
                secondary.operationId = BitConverter.ToUInt16(data, 67);
                secondary.operationFlags = data[69];
            }
            remoteSecondarySamples[peer.assignedSlot] = secondary;
        }
        /// <summary>
        /// Keeps one operation record per slot, bound to owner, session, epoch and origin binding.
        /// A mismatch starts a fresh record. A newer operation id, by signed 16-bit difference,
        /// opens a new segment, and an older one is dropped. With the same id, a phase change or
        /// flag bit 2 closes the current window.
        /// </summary>
        private void IngestRemoteGunOperation(Peer peer)
        {
            if (peer == null) return;
            int slot = peer.assignedSlot;
            if (slot < 0 || slot > 3) return;
            if (!sessionStarted || wireSessionId == Guid.Empty || sessionEpoch == 0u) return;
            if (peer.originBinding == 0u || !ReferenceEquals(WeaponOwnerForSlot(slot), peer)) return;
            bool compatible = remoteGunOperations.TryGetValue(slot, out RemoteGunOperation operation) && operation != null &&
                ReferenceEquals(operation.owner, peer) && operation.wireSession == wireSessionId &&
                operation.epoch == sessionEpoch && operation.originBinding == peer.originBinding;
            if (!compatible)
            {
                operation = new RemoteGunOperation { owner = peer, wireSession = wireSessionId, epoch = sessionEpoch, originBinding = peer.originBinding, slot = slot };
                remoteGunOperations[slot] = operation;
                remoteGunOperationResets++;
                BeginRemoteGunOperation(peer, operation);
                return;
            }
            if (peer.remoteOperationId != operation.operationId)
            {
                if ((short)(peer.remoteOperationId - operation.operationId) <= 0) { operation.staleDrops++; remoteGunOperationStale++; return; }
                BeginRemoteGunOperation(peer, operation);
                return;
            }
            if (peer.remotePhase != operation.phase || (peer.remoteOperationFlags & 2) != 0)
            {
                // The open reload is closed and any pending fire resolved before the phase is
                // overwritten, because both decisions depend on the old phase.
                CloseRemoteGunReload(operation);
                if (operation.phase == 1) ResolveRemoteGunFire(operation);
                operation.phase = peer.remotePhase;
                operation.flags = peer.remoteOperationFlags;
                operation.ingestedAt = Time.unscaledTime;
            }
        }
        /// <summary>
        /// Ends the previous segment first, then opens a window for the new phase: phase 2 records
        /// a reload start and its expected duration for the gun, and phase 1 arms a fire check due
        /// 0.25 s later.
        /// </summary>
        private void BeginRemoteGunOperation(Peer peer, RemoteGunOperation operation)
        {
            CloseRemoteGunReload(operation);
            if (operation.phase == 1) ResolveRemoteGunFire(operation);
            operation.phase = peer.remotePhase;
            operation.operationId = peer.remoteOperationId;
            operation.flags = peer.remoteOperationFlags;
            operation.ingestedAt = Time.unscaledTime;
            operation.segments++;
            remoteGunOperationSegments++;
            if (operation.phase == 2)
            {
                operation.reloadStartedAt = Time.unscaledTime;
                operation.reloadDuration = RemoteGunReloadDuration(peer.remoteGunId);
                operation.reloadEndedAt = 0f; operation.reloads++; remoteGunReloadWindows++;
            }
            else if (operation.phase == 1)
            {
                operation.fireStartedAt = Time.unscaledTime;
                operation.fireDeadline = Time.unscaledTime + 0.25f;
                operation.firePending = true;
            }
        }
        private void CloseRemoteGunReload(RemoteGunOperation operation)
        {
            // Only an open reload (started and not yet ended) is closed, so repeated calls leave
            // the first end time in place.
            if (operation.reloadStartedAt <= 0f || operation.reloadEndedAt >= operation.reloadStartedAt) return;
            operation.reloadEndedAt = Time.unscaledTime;
        }
        /// <summary>
        /// One-shot per fire window. If no shot for the slot is seen since the window started, the
        /// window is counted as empty-guarded.
        /// </summary>
        private void ResolveRemoteGunFire(RemoteGunOperation operation)
        {
            if (!operation.firePending) return;
            operation.firePending = false;
            if (RemoteGunShotSeen(operation.slot, operation.fireStartedAt)) return;
            operation.emptyGuarded++;
            remoteGunEmptyGuardedSamples++;
        }
    }
}
