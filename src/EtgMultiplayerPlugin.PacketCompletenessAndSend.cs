/*
 * Checks inbound packets for completeness and drives the periodic send of the local player's state
 * to peers. IsCompletePacket rejects anything without the magic header, then switches on the kind
 * byte at offset 4 to exact-length, count-driven or delegated wire checks, most of them pinned to
 * WireRevision. TickSend runs with each frame's elapsed time and stops early when the session was
 * left, the transport is not ready, the uplink is muted, or there is no peer. At the configured
 * rate it fills the reused sendTargets list and samples the primary player's sprite and animator
 * into flag and pose bytes. It then sends a pose packet or a heartbeat batch, plus an identity
 * packet when the identity changes or once a second has passed. The peers dictionary is shared by
 * the target selection and the slot helpers, and the localPose* fields cache animator lookups
 * between calls.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Incremented just before each pose packet is built, so the first pose sent carries 1.
    /// </summary>
    private uint playerStateSendSeq;
    /// <summary>
    /// Stamped on each pose send with unscaled time in milliseconds, cast to uint.
    /// </summary>
    private uint playerStateSourceTick;
    /// <summary>
    /// Counts pose sends. It is incremented after the pose, and any heartbeat batch, have gone out.
    /// </summary>
    private long envelopedPosePacketsOut;
    /// <summary>
    /// Also counts pose sends, but is incremented before the packet is built.
    /// </summary>
    private long poseTx;
    private const int TickSlotSettlement = 33;
    private const int TickSlotFlipMonitor = 34;
    private const int TickSlotProcessTransportRecovery = 35;
    /// <summary>
    /// Caps the [beamhold] log lines; one truncation marker follows the last.
    /// </summary>
    private const int EnemyBeamHoldLogLineCap = 240;
    /// <summary>
    /// Read on every send tick. Values below 1 are treated as 1 Hz, so the send interval is never
    /// longer than one second.
    /// </summary>
    private BepInEx.Configuration.ConfigEntry<float> cfgSendRateHz;
    /// <summary>
    /// Exact length of kind 13 (recovery handshake) packets.
    /// </summary>
    private const int RecoveryHandshakeSize = 124;
    /// <summary>
    /// When set, TickSend returns before doing anything, including the downlink silence step.
    /// </summary>
    private bool localSessionLeftNatively;
    internal const int WeaponDescriptorSize = 58;
    /// <summary>
    /// Seconds since the last send. After a send, the leftover is capped at one interval.
    /// </summary>
    private float sendAccumulator;
    private const int RocketHeaderSize = 80;
    /// <summary>
    /// Samples in which the body renderer was disabled. The next field counts the subset in which
    /// the player was also not vulnerable.
    /// </summary>
    private long bodyHiddenSamples;
    private long bodyHiddenInvulnSamples;
    /// <summary>
    /// True after a tick whose position lookup succeeded, and false after one that failed.
    /// </summary>
    private bool lastLocalValid;
    /// <summary>
    /// Sprite whose animator is cached in localPoseAnimator. A different sprite forces a new
    /// GetComponent lookup.
    /// </summary>
    tk2dBaseSprite localPoseSprite;
    tk2dSpriteAnimator localPoseAnimator;
    /// <summary>
    /// Clip, clip array and shadow-form flag for which localPoseClipIndex was last computed. The
    /// index is recomputed only when one of these changes.
    /// </summary>
    tk2dSpriteAnimationClip localPoseClip;
    tk2dSpriteAnimationClip[] localPoseClips;
    bool localPosePilot;
    /// <summary>
    /// Cached index of the current clip. It is -1 when there is no clip array or the clip is not
    /// found in it.
    /// </summary>
    int localPoseClipIndex;
    /// <summary>
    /// Advances with every tick that passes the mute check. A pose send adds a neutral heartbeat
    /// batch once it reaches one second.
    /// </summary>
    float gameplayHeartbeatTimer;

    /// <summary>
    /// Reset to zero only when an identity packet is sent, so a repeat goes out at least a second
    /// after the last one.
    /// </summary>
    float identityAnnounceTimer;
    /// <summary>
    /// Peers by handle. An assignedSlot above zero marks a peer that holds a client slot.
    /// </summary>
    readonly Dictionary<PeerHandle, Peer> peers = new Dictionary<PeerHandle, Peer>();
    /// <summary>
    /// Reused on every send tick and cleared first, so building the target list allocates nothing.
    /// </summary>
    readonly List<PeerHandle> sendTargets = new List<PeerHandle>();

    /// <summary>
    /// Starts at 255, the same value TickSend uses for an unknown identity. The first known
    /// identity therefore compares as a change and gets announced.
    /// </summary>
    byte lastSentIdentity = 255;
    Vector3 lastLocalPos = Vector3.zero;
    /// <summary>
    /// Buffer handed to BuildPlayerStatePacket on each pose send. It has 96 bytes, the exact length
    /// the kind 1 check demands.
    /// </summary>
    readonly byte[] localPoseScratch = new byte[96];


    /// <summary>
    /// Returns false for null input, input shorter than 8 bytes, a wrong magic, or a kind byte with
    /// no case. Many cases also require byte 7 to equal WireRevision, and some check fixed lengths
    /// only. Kind 130 is the one case that needs the running plugin instance.
    /// </summary>
    static bool IsCompletePacket(byte[] data)
    {
        // The magic is the first four bytes, read by BitConverter in host byte order. The 8-byte
        // minimum guarantees that header offsets 4 to 7 can be read.
        if (data == null || data.Length < 8 || BitConverter.ToUInt32(data, 0) != Magic)
        {
            return false;
        }

        // Byte 4 is the packet kind. Every case that reads an offset beyond 7 checks the length
        // first, or hands the whole array to a wire helper.
        switch (data[4])
        {
            case 44:
                return StateFrameCoalesceWire.IsValidPacket(data, 0, data.Length);
            case 55:
                return CoopSignalWire.ValidPayload(data);
            case 103:
                return ProjectileDestroyAudioWire.Valid(data, WireRevision);
            case 106:
                return NpcOxSourceWire.IsValid(data, WireRevision);
            case 217:
            case 254:
                // Kinds 217 and 254 must be exactly 24 bytes, with byte 6 equal to 0 or 1.
                if (data.Length != 24 || data[7] != WireRevision || data[6] > 1)
                {
                    return false;
                }
                float stoneState = BitConverter.ToSingle(data, 12);
                // The uint at 8 must be nonzero and the float at 12 finite and within 0 to 1. Only
                // kind 254 also needs a non-negative int at 16.
                return BitConverter.ToUInt32(data, 8) != 0 && IsFinite(stoneState) && stoneState >= 0f
                       && stoneState <= 1f && (data[4] != 254 || BitConverter.ToInt32(data, 16) >= 0);
            case 229:
            case 230:
                return HuntProgressPacketValid(data);
            case 231:
            case 232:
                return EnemyKillProgressPacketValid(data);
            case 233:
            case 234:
                return BossFlagProgressPacketValid(data);
            case 16:
                return EnemySnapWire.IsCompletePacket(data, WireRevision);
            case 17:
                return CompanionAdmission.IsRemovalPacket(data);
            case 20:
                // Byte 6 counts two-byte entries after the 8-byte header, and this is a minimum.
                // For example, a count of 3 needs at least 14 bytes, and trailing bytes are
                // accepted.
                return data.Length >= 8 + 2 * data[6];
            case 26:
                return DeathStreamWire.IsDeathPacket(data);
            case 164:
                return DeathStreamWire.IsAck(data, WireRevision);
            case 19:
                return IsCompleteEnemySpawn(data, 0, data.Length);
            case 21:
                return ProjectileDescriptorWire.ValidateShape(data, WireRevision);
            case 22:
                ushort catalogLimit;
                uint catalogMask;
                ProjectileDescriptorCatalog.CatalogError catalogProblem;
                return ProjectileDescriptorCatalog.ValidateCatalogRequest(
                    data, WireRevision, out catalogLimit, out catalogMask, out catalogProblem);
            case 23:
                return ProjectileDescriptorCatalog.ValidateCatalogShape(data, 0, data.Length, WireRevision);
            case 1:
                // The pose layout: exactly 96 bytes, with both the weapon footer and the room
                // footprint valid.
                return data.Length == 96 && WeaponFooterValid(data) && RoomFootprintWire.ValidPacket(data);
            case 6:
                return IsCompleteIdentityPacket(data);
            case 2:
            case 4:
            case 5:
            case 12:
            case 18:
            case 33:
            case 50:
            case 51:
                // These kinds need only the 24-byte minimum, so longer packets pass.
                return data.Length >= 24;
            case 8:
                // Byte 6 selects the layout. Any value other than 5 means a plain 24-byte packet.
                if (data[6] != 5)
                {
                    return data.Length == 24;
                }

                // Subtype 5 extends the packet to 40 bytes, with byte 5 zero and a participant id
                // at offset 24 that must not be empty.
                return data.Length == 40
                    && data[7] == WireRevision
                    && data[5] == 0
                    && ReadParticipantId(data, 24) != Guid.Empty;
            case 3:
                return TeamEntryWire.Valid(data, WireRevision);
            case 7:
                // Kind 7 needs byte 6's low bit set and its top four bits clear, and byte 16 no
                // higher than 3.
                return data.Length == 40
                    && data[5] == 0
                    && data[7] == WireRevision
                    && (data[6] & 1) != 0
                    && (data[6] & 0xF0) == 0
                    && data[16] <= 3
                    && ReadParticipantId(data, 24) != Guid.Empty;
            case 165:
            case 166:
            case 167:
            case 168:
            case 169:
            case 170:
            case 171:
                return FoyerLobbyRules.ValidateShape(data, WireRevision);
            case 52:
                // Same length as RecoveryHandshakeSize, but no other field is checked for this
                // kind.
                return data.Length == 124;
            case 235:
                // Byte 5 at most 3, byte 6 at most 4, and a nonzero uint at offset 8.
                return data.Length == 12 && data[5] <= 3 && data[6] <= 4 && data[7] == WireRevision
                       && BitConverter.ToUInt32(data, 8) != 0u;
            case 92:
                // Bounded passive-sweep commands: masks outside the low three bits are wrong.
                return data.Length == 12
                       && data[5] > 0 && data[5] <= 3
                       && (data[6] & ~7) == 0
                       && data[7] == WireRevision
                       && BitConverter.ToUInt32(data, 8) != 0u;
            case 53:
                // Up to 4 entries of 104 bytes after a 12-byte header, as a minimum only. Two
                // entries, for example, need at least 220 bytes.
                return data.Length >= 12
                    && data[6] <= 4
                    && data.Length >= (12 + data[6] * 104);
            case 32:
                // The top six bits of byte 6 (mask 0xFC) pick the layout, and the low two bits are
                // ignored here. The mask values 60, 56, 52, 48, 4, 44 and 40 each match exactly
                // one branch, so the order of the branches does not change the result.
                if (data.Length >= 32 && (data[6] & 0xFC) == (4 | 8 | 16 | 32))
                {
                    // Mask 60 must be exactly 36 bytes, with a finite float at offset 32.
                    return data.Length == 36 && IsFinite(BitConverter.ToSingle(data, 32));
                }

                if (data.Length >= 32 && (data[6] & 0xFC) == (8 | 16 | 32))
                {
                    return data.Length == 32;
                }

                if (data.Length >= 32 && (data[6] & 0xFC) == (4 | 16 | 32))
                {
                    return data.Length == 32;
                }

                if (data.Length >= 32 && (data[6] & 0xFC) == (16 | 32))
                {
                    // Mask 48 is either the bare 32 bytes or 52 bytes whose bytes 32 to 35 are 8,
                    // 0, 0, 0.
                    return data.Length == 32
                        || (data.Length == 52
                            && data[32] == 8
                            && data[33] == 0
                            && data[34] == 0
                            && data[35] == 0);
                }

                if (data.Length >= 32 && (data[6] & 0xFC) == 4)
                {
                    // Mask 4 is either 32 bytes or 52 bytes with byte 32 equal to 1 that also
                    // passes the freeze-hit check.
                    return data.Length == 32 || (data.Length == 52 && data[32] == 1 && FreezeHitPacketValid(data, 0, -1));
                }

                if (data.Length >= 32 && (data[6] & 0xFC) == (4 | 8 | 32))
                {
                    return FreezeHitPacketValid(data, 0, -1);
                }

                if (data.Length >= 32 && (data[6] & 0xFC) == (8 | 32))
                {
                    return DevolverHitPacketValid(data);
                }

                // Any other mask needs 32 bytes, or 36 when bit 0x80 of byte 6 is set. Bit 0x80
                // lies inside the mask, so no exact match above has it.
                return data.Length >= 32 && ((data[6] & 0x80) == 0 || data.Length >= 36);
            case 34:
                // Exact length, up to 4 entries of 268 bytes. Two entries give 12 + 536 = 548.
                return data.Length >= 12
                    && data[6] <= 4
                    && data[7] == WireRevision
                    && data.Length == 12 + data[6] * 268;
            case 48:
                // Up to 24 entries of 52 bytes, checked as a minimum, so trailing bytes pass.
                return data.Length >= 12
                    && data[6] <= 24
                    && data.Length >= 12 + data[6] * 52;
            case 49:
                return IsCompleteProjectileRemoveRange(data, 0, data.Length);
            case 119:
                return IsCompletePlayerShotPacket(data, false, 0, -1);
            case 120:
                return IsCompletePlayerShotPacket(data, true, 0, -1);
            case 110:
                return BigShotgunWire.Valid(data, WireRevision);
            case 35:
                return InstantSlowWire.Valid(data, WireRevision);
            case 251:
                return CoopPastDuelWire.IsComplete(data, WireRevision);
            case 122:
                // Between 1 and 240 four-byte entries, with an exact length. Ten entries give 48
                // bytes.
                return data.Length >= 8
                    && data[6] > 0 && data[6] <= 240
                    && data[7] == WireRevision
                    && data.Length == 8 + data[6] * 4;
            case 121:
                return IsCompletePlayerMesh(data);
            case 123:
                return IsCompletePlayerViewport(data);
            case 112:
                // Up to 12 entries of 104 bytes after a 12-byte header, with an exact length.
                return data.Length >= 12
                    && data[6] <= 12
                    && data[7] == WireRevision
                    && data.Length == 12 + data[6] * 104;
            case 214:
                return BossDialogueWire.Valid(data, WireRevision);
            case 172:
                return BossPartsWire.Valid(data, WireRevision);
            case 173:
                return BossChildrenWire.Valid(data, WireRevision);
            case 249:
                return MinigameAuthorityWire.Valid(data, WireRevision);
            case 202:
                return MeduziPresentationWire.ValidState(data, WireRevision);
            case 204:
                return MeduziPresentationWire.ValidProjectile(data, WireRevision);
            case 205:
                return MeduziPresentationWire.ValidAnimation(data, WireRevision);
            case 203:
                return MeduziPresentationWire.ValidEvent(data, WireRevision);
            case 175:
                return BossDeathViewWire.Valid(data, WireRevision);
            case 245:
            case 250:
                return PastSceneWire.ValidPacket(data, WireRevision);
            case 207:
                return BossMusicWire.Valid(data, WireRevision);
            case 208:
                return BossActorVisualWire.Valid(data, WireRevision);
            case 252:
                return LichCosmicWire.Valid(data, WireRevision);
            case 209:
                return EnemyVfxWire.Valid(data, WireRevision);
            case 243:
                return FuselierTrapWire.Valid(data, WireRevision);
            case 253:
                return ReinforcementVfxWire.Valid(data, WireRevision);
            case 210:
                return EnemyChildAnimatorWire.Valid(data, WireRevision);
            case 176:
                return EnemyLaserWire.Valid(data, WireRevision);
            case 177:
                return DaggerReticleWire.Valid(data, WireRevision);
            case 182:
                return StatueEyeWire.Valid(data, WireRevision);
            case 183:
                return GullOutroWire.Valid(data, WireRevision);
            case 184:
                return RoomLightingWire.Valid(data, WireRevision);
            case 185:
                return BashelliskDeathWire.Valid(data, WireRevision);
            case 186:
                return MimicBeamWire.Valid(data, WireRevision);
            case 187:
                return DragunIntroWire.Valid(data, WireRevision);
            case 188:
                return MineFlayerTrailWire.Validate(data, WireRevision);
            case 189:
                return CannonbalrogSmokeWire.Validate(data, WireRevision);
            case 190:
                return DemonWallDeathWire.Validate(data, WireRevision);
            case 247:
                return HelicopterDeathWire.Valid(data, WireRevision);
            case 181:
                return EnemyExplosionWire.Valid(data, WireRevision);
            case 61:
                return CompatExploderVfxWire.Valid(data, WireRevision);
            case 191:
            case 192:
                return AuthoredAudioDeliveryWire.Validate(data, WireRevision);
            case 201:
                return PlayerImpactAudioWire.Validate(data, WireRevision);
            case 30:
                return ConsumablePickupVfxWire.Valid(data, WireRevision);
            case 215:
                return PlayerBurnBurstWire.Validate(data, WireRevision);
            case 216:
                return PlayerItemPoofWire.Validate(data, WireRevision);
            case 59:
                return CompatAttachedVfxWire.Validate(data, WireRevision);
            case 63:
                return CompatWorldPointVfxWire.Validate(data, WireRevision);
            case 127:
                return MovingHazardWire.Valid(data, WireRevision);
            case 220:
                return PlayerDustWire.Valid(data, WireRevision);
            case 218:
                return KickableKickAudioWire.Validate(data, WireRevision);
            case 219:
                return ScarfMeshWire.Validate(data, WireRevision);
            case 101:
                return PlayerCheeseWire.Valid(data, WireRevision);
            case 102:
                return PlayerCardboardWire.Valid(data, WireRevision);
            case 104:
            case 105:
                return PlayerCigaretteWire.Valid(data, WireRevision);
            case 36:
            case 200:
                return PlayerDownwellAfterImageWire.Valid(data, WireRevision);
            case 39:
                return PlayerCosmicWire.Valid(data, WireRevision);
            case 62:
                return CompatPersistentVisualWire.Valid(data, WireRevision);
            case 38:
                return PlayerBattleStandardWire.Valid(data, WireRevision);
            case 40:
            case 41:
                return PlayerRageFaceWire.Valid(data, WireRevision);
            case 42:
                return PlayerJetpackWire.Valid(data, WireRevision);
            case 43:
                return GunLightWire.Valid(data, WireRevision);
            case 45:
                return TalkingGunWire.Valid(data, WireRevision);
            case 46:
            case 47:
                return BlackHolePresentationWire.Valid(data, WireRevision);
            case 54:
                return InstantSingleVisualWire.Valid(data, WireRevision);
            case 60:
                return CompatProjectileImpactVfxWire.Valid(data, WireRevision);
            case 199:
                return MeduziCorpseWire.Valid(data, WireRevision);
            case 225:
                return PlayerArmorDropWire.Valid(data, WireRevision);
            case 193:
                return ProjectileReflectionTransportWire.Validate(data);
            case 213:
                return TreadnaughtPresentationWire.Valid(data, WireRevision);
            case 178:
                return BeholsterChargeWire.Valid(data, WireRevision);
            case 111:
            case 244:
                return BabyDragunWire.Valid(data, WireRevision);
            case 113:
            case 114:
                return IsCompleteRocketPacket(data);
            case 115:
                return data.Length == 24;
            case 116:
                // Up to 128 eight-byte entries, with an exact length. A count of 0 means a bare
                // 12-byte packet.
                return data.Length >= 12
                    && data[6] <= 128
                    && data[7] == WireRevision
                    && data.Length == 12 + data[6] * 8;
            case 248:
                return DrillRoomWire.Valid(data, (byte)WireRevision);
            case 64:
                // Each coin kind has a fixed size passed to the shared check. Several kinds share
                // the same size.
                return IsCompleteCoinPacket(data, 38);
            case 65:
                return IsCompleteCoinPacket(data, 22);
            case 66:
                return IsCompleteCoinPacket(data, 65);
            case 67:
                return IsCompleteCoinPacket(data, 15);
            case 68:
                return IsCompleteCoinPacket(data, CoinGrantAckPacketSize);
            case 69:
                return IsCompleteCoinPacket(data, 65);
            case 70:
                return IsCompleteCoinPacket(data, 38);
            case 71:
                return IsCompleteCoinPacket(data, 22);
            case 74:
                return IsCompleteCoinPacket(data, 37);
            case 75:
                return CoinBaselineWire.Validate(data);
            case 28:
                return PersonalCoinRules.IsValidSlice(data, 0, data.Length, WireRevision);
            case 72:
            case 73:
            case 76:
            case 77:
            case 78:
            case 79:
            case 134:
                return GoopWire.ValidateShape(data, WireRevision);
            case 136:
                // Up to 120 two-byte entries after an 8-byte header, with an exact length.
                return data.Length >= 8
                    && data[6] <= 120
                    && data[7] == WireRevision
                    && data.Length == 8 + data[6] * 2;
            case 135:
                // Up to 60 six-byte entries after an 8-byte header. Kind 137 below uses the same
                // layout capped at 30.
                return data.Length >= 8
                    && data[6] <= 60
                    && data[7] == WireRevision
                    && data.Length == 8 + data[6] * 6;
            case 137:
                return data.Length >= 8
                    && data[6] <= 30
                    && data[7] == WireRevision
                    && data.Length == 8 + data[6] * 6;
            case 139:
                return ValidEnemyStatusPacket(data);
            case 194:
                return EnemyHealthWire.Validate(data, WireRevision);
            case 196:
                return EnemyChildAnimWire.Validate(data, WireRevision);
            case 195:
                return EnemySubPartsWire.Validate(data, WireRevision);
            case 206:
                return BulletKingToadieWire.Valid(data, (byte)WireRevision);
            case 198:
                return EnemyChildPoseWire.Validate(data, WireRevision);
            case 29:
                return EnemyChildAnimationWire.Validate(data, WireRevision);
            case 27:
                return ValidateEnemyShardBurst(data, WireRevision, 0, -1);
            case 31:
                return EnemyTransmogrifyWire.Validate(data, WireRevision);
            case 211:
                return EnemyDeathDropWire.Valid(data, WireRevision);
            case 212:
                return EnemyFormWire.Valid(data, WireRevision);
            case 222:
                return StatusCrystalsWire.Validate(data, WireRevision);
            case 236:
                // Byte 5 decides which helper checks kind 236. The value 5 goes to the placeable
                // check and any other value to the room check.
                if (data[5] != 5)
                {
                    return ChallengeRoomWire.IsValid(data);
                }

                return ChallengePlaceableWire.Valid(data, WireRevision);
            case 237:
                return AdrenalineWire.Valid(data, WireRevision);
            case 238:
                return ChallengeCircleWire.IsShapeValid(data, WireRevision);
            case 239:
                return ChallengeFriendlyFireWire.IsComplete(data, Magic, WireRevision);
            case 221:
                // Byte 37 counts four-byte entries after a 108-byte fixed part, up to 64. The
                // maximum length is therefore 364.
                return data.Length >= 108
                    && data[37] <= 64
                    && data.Length == 108 + data[37] * 4;
            case 224:
                return data.Length == 32;
            case 223:
                // Only a length range is checked, from 20 to 764 bytes inclusive.
                return data.Length >= 20 && data.Length <= 764;
            case 107:
                return NpcDoctorWire.Valid(data, WireRevision);
            case 109:
                NpcTutorialKill tutorialKill;
                return NpcTutorialWire.TryRead(data, WireRevision, out tutorialKill);
            case 226:
            case 227:
            case 228:
                return GhostShotWire.ValidateShape(data, WireRevision);
            case 142:
                // Both kinds need a nonzero byte 5 and differ only in fixed length.
                return data.Length == 44 && data[7] == WireRevision && data[5] != 0;
            case 143:
                return data.Length == 24 && data[7] == WireRevision && data[5] != 0;
            case 144:
                return JammedRules.IsAssignShape(data, WireRevision);
            case 145:
                return JammedRules.IsStateShape(data, WireRevision);
            case 147:
                return LordOfTheJammedRules.IsStateShape(data, WireRevision);
            case 146:
                return LordOfTheJammedRules.IsPulseShape(data, WireRevision);
            case 148:
                return PlayerStatsWire.Validate(data, WireRevision);
            case 149:
                return PlayerStatsWire.ValidateSnapshot(data, WireRevision);
            case 155:
                return ChestCarryWire.ValidateCarry(data);
            case 156:
                return ChestCarryWire.ValidateCarryAck(data);
            case 157:
                return ChestCarryWire.ValidateCarryRemove(data);
            case 162:
                return MapTeleportWire.IsRequest(data, WireRevision);
            case 163:
                return MapTeleportWire.IsVerdict(data, WireRevision);
            case 158:
                return CompanionsWire.IsStateShape(data, WireRevision);
            case 159:
                return CompanionsWire.IsEndsShape(data, WireRevision);
            case 37:
                return CompanionPetWire.Valid(data, WireRevision);
            case 160:
                return DoorLockWire.ValidateRequest(data);
            case 161:
                return DoorLockWire.ValidateState(data);
            case 150:
                return ShrineRules.IsUseShape(data, WireRevision);
            case 151:
                return ShrineRules.IsStateShape(data, WireRevision);
            case 152: case 153: case 154:
                return EtgMultiplayerHeartStorageWire.IsCompletePacket(data, WireRevision);
            case 138:
                // Up to 60 entries of 12 bytes after a 12-byte header, with an exact length.
                return data.Length >= 12
                    && data[6] <= 60
                    && data[7] == WireRevision
                    && data.Length == 12 + data[6] * 12;
            case 124:
                return IsCompleteTableFlipSlice(new PacketSlice(data));
            case 125:
                return IsCompleteEnvironmentStateSlice(new PacketSlice(data));
            case 108:
                // Any length from 81 to 209 bytes inclusive.
                return data.Length >= 86 - 5 && data.Length <= 86 + 123;
            case 174:
                return IsCompleteGenAuthorityPacket(data);
            case 126:
                return data.Length >= 24;
            case 131:
                return data.Length >= 24;
            case 128:
                // Byte 32 counts four-byte entries from offset 36, but the length never drops
                // below 52. Counts 0 to 4 all need exactly 52, while a count of 10 needs 76.
                return data.Length >= 52
                    && data[7] == WireRevision
                    && data.Length == Math.Max(52, 36 + data[32] * 4);
            case 132:
                return data.Length == 16
                    && data[7] == WireRevision
                    && data[6] <= 2;
            case 133:
                return data.Length == 40
                    && data[7] == WireRevision
                    && data[6] <= 4;
            case 140:
                return data.Length == 40
                    && data[7] == WireRevision
                    && data[6] >= 1 && data[6] <= 3;
            case 141:
                // Byte 6 must be 4, byte 20 at most 4, and byte 21 either 255 or at most 3.
                return data.Length == 40
                    && data[7] == WireRevision
                    && data[6] == 4
                    && data[20] <= 4
                    && (data[21] == 255 || data[21] <= 3);
            case 129:
                return data.Length == 24 && data[7] == WireRevision;
            case 130:
                // Returns false while no plugin instance exists, because the name check is an
                // instance method.
                return Instance != null && Instance.IsCompletePlayerNamePacket(data);
            case 117:
                return data.Length == 128 && data[7] == WireRevision;
            case 88:
            case 89:
            case 118:
                return data.Length == 24;
            case 246:
                DoorLordSceneWire.Frame doorLordScene;
                return DoorLordSceneWire.TryRead(
                    data, WireRevision, out doorLordScene);
            case 15:
                return IsCompleteWorldEnvelope(data);
            case 11:
                return IsFloorDescriptorPacket(data);
            case 80:
            case 81:
            case 83:
                return IsCompletePickupStatePacket(data);
            case 93:
                return IsCompleteSellPickupPacket(data);
            case 100:
                return IsCompleteSellControlPacket(data);
            case 84:
                // Revision is read at byte 13 for this kind, not at byte 7.
                return data[6] == 4 && data.Length == 1160 && data[13] == WireRevision;
            case 96:
                return data[6] == 4 && data.Length == 256;
            case 240:
                return GunSoulResetWire.IsCompletePacket(data, WireRevision);
            case 241:
                return data.Length == 12 && data[7] == WireRevision && data[5] >= 1 && data[5] <= 4;
            case 242:
                return data.Length == 16 && data[7] == WireRevision;
            case 97:
            case 99:
                return data.Length == 24;
            case 98:
                return data.Length == 60 && data[7] == WireRevision;
            case 179:
            case 180:
                return NpcTradeWire.Complete(data);
            case 82:
            case 85:
            case 86:
            case 87:
            case 90:
                return data.Length == 24;
            case 91:
            case 94:
            case 95:
                return data.Length == 28 && data[7] == WireRevision;
            case 9:
                // Only these five fixed lengths are accepted.
                return data.Length == 40 || data.Length == 44 || data.Length == 60 || data.Length == 64
                    || data.Length == 80;
            case 24:
                // The weapon descriptor keeps the revision in byte 6, and byte 7 is 0 or 1. Kind
                // 25 below requires byte 7 to be 1.
                return data.Length == WeaponDescriptorSize
                    && data[6] == WireRevision
                    && (data[7] == 0 || data[7] == 1);
            case 25:
                return data.Length == 12 && data[6] == WireRevision && data[7] == 1;
            case 13:
                // Byte 6 must be 1 or 2.
                return data.Length == RecoveryHandshakeSize
                       && data[7] == WireRevision && (data[6] == 1 || data[6] == 2);
            case 14:
                return IsCompleteCheckpointPacket(data);
            case 197:
                return IsCompleteFoyerShortcutPacket(data, 0, data.Length);
            default:
                // Unknown kinds are rejected rather than passed through.
                return false;
        }
    }
    /// <summary>
    /// Counts peers holding a client slot. The host, at slot 0, is not counted.
    /// </summary>
    private int CountAssigned() { int count = 0; foreach (KeyValuePair<PeerHandle, Peer> kv in peers) if (kv.Value.assignedSlot > 0) count++; return count; }
    /// <summary>
    /// Returns the lowest slot from 1 to 3 that no peer holds and that is neither reserved for a
    /// participant nor held by a lobby seat. It returns 0 when none is free, which callers must
    /// read as no slot because 0 is the host's. For example, if peers hold 1 and 3 and slot 2 is
    /// reserved, the result is 0.
    /// </summary>
    private int NextFreeSlot()
    {
        // Slot 0 is reserved for the host.
        const int maxClientSlots = 3;
        for (int slot = 1; slot <= maxClientSlots; slot++)
        {
            bool used = false;
            foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
                if (kv.Value.assignedSlot == slot) { used = true; break; }
            if (!used && !ParticipantSlotReserved(slot) && !LobbySeatHeld(slot)) return slot;
        }
        return 0;
    }

    /// <summary>
    /// Called with the frame's elapsed seconds. The guards run in a fixed order, and at most one
    /// pose or heartbeat batch plus one identity packet go out per call. A sample that throws
    /// midway still sends whatever bytes were filled before the exception.
    /// </summary>
    void TickSend(float dt)
    {
        // Once the local session has been left, no gameplay transmission goes out.
        if (localSessionLeftNatively)
        {
            return;
        }

        if (!TransportReady)
        {
            return;
        }

        // Runs before the mute check, so a muted client keeps its silence state moving.
        AdvanceDownlinkSilence(dt);
        // A silenced client still advances the downlink silence but sends nothing.
        if (ClientUplinkMuted)
        {
            return;
        }

        // Timers advance even with no peer. The accumulator can grow large while disconnected, and
        // the trim after the interval check bounds what carries over.
        sendAccumulator += dt;
        identityAnnounceTimer += dt;
        gameplayHeartbeatTimer += dt;
        if (!hosting && !HasManualPeer)
        {
            return;
        }

        // A rate of 20 gives 0.05 s, and a rate of 0 or below gives 1 s.
        float sendInterval = 1f / Mathf.Max(cfgSendRateHz.Value, 1f);
        if (sendAccumulator < sendInterval) { return; }
        // Keep any late fraction bounded without accumulating a backlog.
        sendAccumulator = Mathf.Min(sendAccumulator - sendInterval, sendInterval);

        sendTargets.Clear();
        if (IsClient)
        {
            // A client sends only to its host.
            sendTargets.Add(manualPeer);
        }
        else
        {
            foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
            {
                Peer peer = kv.Value;
                // Peers with no slot, or whose lastRx is 8 or more, are skipped.
                if (peer.assignedSlot <= 0 || peer.lastRx >= 8f) { continue; }
                sendTargets.Add(kv.Key);
            }
        }

        // With no target, nothing is sent, not even the identity, but the timers have already
        // advanced.
        if (sendTargets.Count == 0) { return; }

        Vector3 localPos = Vector3.zero;

        // valid is 1 when the position lookup succeeds and 2 when it fails. identity 255 stands
        // for unknown, and lean 128 is the centre of the quantised range.
        byte valid = 0;
        byte flags = 0;
        byte identity = 255;
        byte clipIndex = 0;
        byte frame = 0;
        byte lean = 128;
        if (TryGetLocalPlayerPosition(out localPos))
        {
            valid = 1;
            try
            {
                PlayerController player = GameManager.Instance.PrimaryPlayer;
                int characterIdentity = (int)player.characterIdentity;
                // Identities outside 0 to 254 leave the byte at 255, which stops the identity
                // announcement below.
                if (characterIdentity >= 0 && characterIdentity <= 254)
                {
                    identity = (byte)characterIdentity;
                }
                // Custom shadow characters carry the form flag; their clip index is
                // resolved against the Pilot library below.
                bool shadowForm = CompatShadowCharacter.IsCustomIdentity(characterIdentity)
                                  && !GhostWantsShip();
                // Shadow form starts the clip index at 255. An index that cannot be resolved later
                // stays at that value.
                if (shadowForm)
                {
                    flags |= 64;
                    clipIndex = 255;
                }
                tk2dBaseSprite sprite = player.sprite;
                // Flag bits: 1 flipped, 2 body hidden, 4 stealthed, 8 alternate costume, 16 metal
                // skin, 32 petting, 64 shadow form.
                if (sprite != null && sprite.FlipX) flags |= 1;
                // Report a hidden body renderer and count samples where it is also invulnerable.
                if (sprite != null && sprite.renderer != null && !sprite.renderer.enabled)
                {
                    flags |= 2;
                    bodyHiddenSamples++;
                    if (player.healthHaver != null && !player.healthHaver.IsVulnerable) { bodyHiddenInvulnSamples++; }
                }
                if (player.IsStealthed) flags |= 4;
                if (player.IsUsingAlternateCostume) flags |= 8;
                if (LocalMetalSkinActive(player)) flags |= 16;
                if (player.IsPetting) flags |= 32;
                // Cache the animator per sprite instead of looking it up on every send.
                if (sprite != null && (localPoseSprite != sprite || localPoseAnimator == null))
                {
                    localPoseSprite = sprite;
                    localPoseAnimator = sprite.GetComponent<tk2dSpriteAnimator>();
                }

                tk2dSpriteAnimator poseAnimator = sprite != null ? localPoseAnimator : null;
                // Every step needs an animator, a current clip and a library with clips; otherwise
                // clipIndex keeps its starting value.
                if (poseAnimator != null && poseAnimator.CurrentClip != null && poseAnimator.Library != null && poseAnimator.Library.clips != null)
                {
                    // A shadow form reports its clip by name within the Pilot library; any other
                    // body reports the clip's position in its own library.
                    tk2dSpriteAnimation poseLibrary = shadowForm ? PilotPoseLibrary : poseAnimator.Library;
                    tk2dSpriteAnimationClip[] poseClips = poseLibrary != null ? poseLibrary.clips : null;
                    // The index is recomputed only when the clip, the clip array or the
                    // shadow-form flag changes. Array.IndexOf returns -1 for a clip that is not
                    // present.
                    if (localPoseClip != poseAnimator.CurrentClip || localPosePilot != shadowForm
                            || localPoseClips != poseClips)
                    {
                        localPoseClip = poseAnimator.CurrentClip;
                        localPoseClips = poseClips;
                        localPosePilot = shadowForm;
                        localPoseClipIndex = poseClips == null ? -1
                            : shadowForm ? poseLibrary.GetClipIdByName(localPoseClip.name)
                            : Array.IndexOf(poseClips, localPoseClip);
                    }
                    int reportedClipIndex = localPoseClipIndex;
                    // Shadow form caps at 254 because 255 is its unresolved marker. Other bodies
                    // can report up to 255, while -1 leaves clipIndex at 0.
                    if (reportedClipIndex >= 0 && reportedClipIndex <= (shadowForm ? 254 : 255))
                    {
                        clipIndex = (byte)reportedClipIndex;
                    }
                }
                // A shadow form without a current clip keeps frame 0.
                if (!shadowForm || (poseAnimator != null && poseAnimator.CurrentClip != null))
                {
                    frame = (byte)Mathf.Clamp(poseAnimator != null ? poseAnimator.CurrentFrame : 0, 0, 255);
                }
                if (sprite != null)
                {
                    // Quantise the sprite's horizontal offset, clamped to +/-15, around 128.
                    lean = (byte)Mathf.Round(Mathf.Clamp(sprite.transform.localPosition.x, -15f, 15f) * (128f / 16f) + 128f);
                }
            }
            catch { }
            lastLocalPos = localPos;
            lastLocalValid = true;
        }
        else
        {
            // On a failed lookup, the flag, clip, frame and lean bytes keep their defaults.
            valid = 2;
            lastLocalValid = false;
        }
        if (valid == 1)
        {
            playerStateSendSeq++;
            playerStateSourceTick = (uint)(Time.unscaledTime * 1000f);
            // A client reports myFloor and a host reports hostFloorCounter, each truncated to 16
            // bits.
            ushort room = (ushort)(IsClient ? myFloor : hostFloorCounter);
            poseTx++;
            byte[] pose = BuildPlayerStatePacket(
                mySlot, localPos, flags, clipIndex, frame, lean, room,
                playerStateSendSeq, playerStateSourceTick, localPoseScratch);
            // The footer and the room footprint are written into the built packet in place before
            // it goes out.
            WriteWeaponFooter(pose);
            WriteRoomFootprint(pose);
            SendLocalPose(pose, room);
            // Once a second or more of heartbeat time has built up, a neutral batch with zero
            // position and centred lean goes out with the pose.
            if (gameplayHeartbeatTimer >= 1f)
            {
                SendHeartbeatBatch(Vector3.zero, 0, 0, 0, 128);
            }
            envelopedPosePacketsOut++;
        }
        else
        {
            // Without a valid position, a heartbeat batch replaces the pose and carries whatever
            // position the lookup returned.
            SendHeartbeatBatch(localPos, flags, clipIndex, frame, lean);
        }

        // Identity is sent only with a valid sample and a known identity.
        if (valid == 1 && identity != 255)
        {
            // Broadcast the character identity on change and as an occasional
            // heartbeat so late joins pick it up.
            if (identity != lastSentIdentity || identityAnnounceTimer >= 1f)
            {
                identityAnnounceTimer = 0f;
                // The change is detected before lastSentIdentity is updated, so only real changes
                // are logged and periodic repeats stay silent.
                bool announced = identity != lastSentIdentity;
                lastSentIdentity = identity;
                byte[] idp = BuildIdentityPacket(mySlot, identity, participantId);
                // The identity packet goes to the same targets as the pose.
                for (int idx = 0; idx < sendTargets.Count; idx++) { SendTo(idp, sendTargets[idx]); }
                if (announced) { LogBoth("Announced identity " + identity); }
            }
        }
    }
}
}
