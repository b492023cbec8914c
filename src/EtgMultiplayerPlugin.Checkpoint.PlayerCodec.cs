/*
 * Hooks the game's pitfall and pit-immunity code so a client in a session does not follow a pit to
 * another level, and packs player state for checkpoints. The pitfall transpiler blanks the level a
 * client would load and, for such a fall, wraps the fall coroutine in a thread-static scope. The
 * immunity transpiler routes each pit-immunity read through a check that honours that scope and a
 * boss-room rule on the OFFICEGEON tileset. Other helpers validate packet ranges by opcode, write
 * and read death-presentation bytes, and drive hollow visuals for remote players. The rest is a
 * binary codec for checkpoint players, whose decoder re-runs the encoder so both sides enforce the
 * same limits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Index of the death-presentation flag byte. The four-byte death count follows it at 92 to
        /// 95, and both writer and reader use the same positions.
        /// </summary>
        private const int DeathPresentationOffset = 91;
        /// <summary>
        /// Size cap of 256 KiB on one encoded checkpoint player. The encoder checks it after
        /// writing the whole record, and the decoder checks it before parsing.
        /// </summary>
        private const int MaxCheckpointPlayerBytes = 262144;
        /// <summary>
        /// Byte offset of the 16-byte nonce in recovery handshake packets.
        /// </summary>
        private const int RecoveryHandshakeNonceOffset = 108;

        /// <summary>
        /// Scope of the special pit fall running on this thread. It is set through the iterator
        /// wrappers below and read by the immunity and respawn hooks.
        /// </summary>
        [ThreadStatic]
        private static ClientSpecialPit clientSpecialPitScope;

        private readonly List<NpcContribution> npcContributions = new List<NpcContribution>();

        /// <summary>
        /// Rewrites the pitfall routine. After every load of LevelToLoadOnPitfall, the value is
        /// passed through FilterClientPitfallDestination. If that load feeds the cached destination
        /// field, the raw value is first copied and tested with IsClientSpecialPitDestination, and
        /// the result is kept in a new local. After each call to FallDownCR, the returned iterator
        /// is handed to BindClientSpecialPitFall together with that local and argument 0.
        /// </summary>
        public static IEnumerable<CodeInstruction> ClientPitfallRouteTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            FieldInfo destination = AccessTools.Field(typeof(PlayerController), "LevelToLoadOnPitfall");
            FieldInfo cached = AccessTools.Field(typeof(PlayerController), "m_cachedLevelToLoadOnPitfall");
            MethodInfo filter = AccessTools.Method(typeof(EtgMultiplayerPlugin), "FilterClientPitfallDestination");
            MethodInfo fallDown = AccessTools.Method(typeof(PlayerController), "FallDownCR");
            LocalBuilder special = generator.DeclareLocal(typeof(bool));
            List<CodeInstruction> body = new List<CodeInstruction>(instructions);
            for (int index = 0; index < body.Count; index++)
            {
                CodeInstruction instruction = body[index];
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, destination))
                {
                    // The stack runs value, then value and value, then value and bool, then value.
                    // The special flag is therefore taken from the unfiltered name, while the
                    // cached field receives the filtered one.
                    if (index + 1 < body.Count && body[index + 1].opcode == OpCodes.Stfld && Equals(body[index + 1].operand, cached))
                    {
                        yield return new CodeInstruction(OpCodes.Dup);
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "IsClientSpecialPitDestination"));
                        yield return new CodeInstruction(OpCodes.Stloc, special);
                    }
                    yield return new CodeInstruction(OpCodes.Call, filter);
                }
                if (instruction.Calls(fallDown))
                {
                    // The stack already holds the iterator from FallDownCR. Pushing the flag and
                    // the player matches the (native, special, player) parameter order.
                    yield return new CodeInstruction(OpCodes.Ldloc, special);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "BindClientSpecialPitFall"));
                }
            }
        }

        /// <summary>
        /// True only for a client in a started session whose destination is non-empty and not
        /// "midgamesave". For example, a host with "tt_x" gets false, and a client with "tt_x" gets
        /// true.
        /// </summary>
        public static bool IsClientSpecialPitDestination(string destination)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin != null && plugin.sessionStarted && plugin.IsClient && !string.IsNullOrEmpty(destination) && destination != "midgamesave";
        }

        /// <summary>
        /// Leaves ordinary falls untouched. A special fall gets a scope that records the player and
        /// the dungeon data present when the fall starts. The getter and setter lambdas give the
        /// wrapper access to the thread-static field.
        /// </summary>
        public static IEnumerator BindClientSpecialPitFall(IEnumerator native, bool special, PlayerController player)
        {
            if (!special)
            {
                return native;
            }
            // Capturing Dungeon.data lets ReadClientSpecialPitImmunity stop honouring the scope
            // once the dungeon data object changes.
            ClientSpecialPit scope = new ClientSpecialPit { player = player, data = GameManager.Instance.Dungeon.data };
            return new ScopedNativeIterator<ClientSpecialPit>(native, scope,
                () => clientSpecialPitScope,
                current => clientSpecialPitScope = current,
                null);
        }

        /// <summary>
        /// If a special-fall scope for this same player is active when the respawn routine returns
        /// its iterator, that iterator is wrapped with the same scope, so immunity still holds
        /// while the respawn runs.
        /// </summary>
        public static void ClientSpecialPitRespawnPostfix(PlayerController __instance, ref IEnumerator __result)
        {
            ClientSpecialPit scope = clientSpecialPitScope;
            if (scope != null && scope.player == __instance)
            {
                __result = new ScopedNativeIterator<ClientSpecialPit>(__result, scope,
                    () => clientSpecialPitScope,
                    current => clientSpecialPitScope = current,
                    null);
            }
        }

        /// <summary>
        /// Finds each place where ImmuneToPits is loaded and its OverridableBool.Value getter is
        /// called. It appends a call that can turn the bool to true. The player is obtained by
        /// re-reading, off argument 0, the field named by the instruction two before the getter.
        /// </summary>
        public static IEnumerable<CodeInstruction> ClientSpecialPitImmunityTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo immunity = AccessTools.Field(typeof(PlayerController), "ImmuneToPits");
            MethodInfo value = AccessTools.PropertyGetter(typeof(OverridableBool), "Value");
            CodeInstruction owner = null;
            CodeInstruction previous = null;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                // Only the last two instructions are tracked, so the match needs the ldfld and the
                // getter call to be adjacent.
                if (previous != null && previous.opcode == OpCodes.Ldfld && Equals(previous.operand, immunity) && instruction.Calls(value))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, owner.operand);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "ReadClientSpecialPitImmunity"));
                }
                owner = previous;
                previous = instruction;
            }
        }

        /// <summary>
        /// Returns true if the native flag is already true, or if an active special-fall scope
        /// belongs to this player in the same dungeon data. In a boss room on the OFFICEGEON
        /// tileset, it also returns true once that room is settled. Any other case gives false.
        /// </summary>
        public static bool ReadClientSpecialPitImmunity(bool immune, PlayerController player)
        {
            if (immune)
            {
                return true;
            }
            ClientSpecialPit scope = clientSpecialPitScope;
            if (scope != null && scope.player == player && ReferenceEquals(scope.data, GameManager.Instance.Dungeon.data))
            {
                return true;
            }
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && player != null && GameManager.HasInstance
                && GameManager.Instance.Dungeon != null
                && GameManager.Instance.Dungeon.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.OFFICEGEON
                && player.CurrentRoom != null && player.CurrentRoom.area != null
                && player.CurrentRoom.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS)
            {
                if (!plugin.IsClient)
                {
                    // On the host the room counts as settled when it is unsealed and has no active
                    // room-clear enemies.
                    if (!player.CurrentRoom.IsSealed && !player.CurrentRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear))
                    {
                        return true;
                    }
                }
                else
                {
                    // On the client it relies on replicated room state. A missing room entry, flag
                    // bit 1 clear with zero or fewer enemies, or a defeated boss each count as
                    // settled.
                    NetworkRoom room;
                    int key = NetworkRoomKey(player.CurrentRoom.area.basePosition);
                    if (!plugin.networkRooms.TryGetValue(key, out room)
                        || ((room.flags & 1) == 0 && room.enemies <= 0)
                        || plugin.IsClientOfficegeonBossDefeated(player.CurrentRoom))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// For a client in a started session, every destination except "midgamesave" becomes an
        /// empty string, so the client loads no level from the pit. Hosts and clients outside a
        /// session get the value unchanged.
        /// </summary>
        public static string FilterClientPitfallDestination(string destination)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && plugin.IsClient && destination != "midgamesave")
            {
                return string.Empty;
            }
            return destination;
        }

        /// <summary>
        /// Picks the floor counter that matches the role: myFloor for a client, hostFloorCounter
        /// for the host, and 0 when there is no plugin. The shared cache is refreshed against the
        /// current unscaled time.
        /// </summary>
        private static bool EnsureHiddenFloorSceneCache(Dungeon dungeon)
        {
            EtgMultiplayerPlugin plugin = Instance;
            int floor = plugin == null ? 0 : (plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter);
            return HiddenFloorSceneCache.Shared.RefreshIfNeeded(dungeon, floor, Time.unscaledTime, true);
        }

        /// <summary>
        /// If the cache cannot be refreshed, a shared empty array is returned instead of a new one,
        /// so callers can iterate without a null check.
        /// </summary>
        private static T[] HiddenFloorCandidates<T>() where T : Component
        {
            Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            if (!EnsureHiddenFloorSceneCache(dungeon))
            {
                return HiddenFloorSceneCache.Empty<T>.Items;
            }
            return HiddenFloorSceneCache.Shared.Candidates<T>();
        }

        /// <summary>
        /// The return value tells whether the opcode is handled here, and valid holds the range
        /// check. Unknown opcodes return false with valid false, which lets the caller try other
        /// validators.
        /// </summary>
        private static bool TryValidateHighWorldRange(byte[] data, int offset, int length, byte opcode, out bool valid)
        {
            switch (opcode)
            {
                case 160:
                    valid = DoorLockWire.ValidateRequestRange(data, offset, length);
                    return true;
                case 161:
                    valid = DoorLockWire.ValidateStateRange(data, offset, length);
                    return true;
                case 172:
                    valid = BossPartsWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 173:
                    valid = BossChildrenWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 174:
                    valid = IsCompleteGenAuthorityPacketRange(data, offset, length);
                    return true;
                case 175:
                    valid = BossDeathViewWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 195:
                    valid = EnemySubPartsWire.ValidateRange(data, offset, length, WireRevision);
                    return true;
                case 196:
                    valid = EnemyChildAnimWire.ValidateRange(data, offset, length, WireRevision);
                    return true;
                case 197:
                    valid = IsCompleteFoyerShortcutPacket(data, offset, length);
                    return true;
                case 198:
                    valid = EnemyChildPoseWire.ValidateRange(data, offset, length, WireRevision);
                    return true;
                case 199:
                    valid = MeduziCorpseWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 200:
                    valid = PlayerDownwellAfterImageWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 202:
                    valid = MeduziPresentationWire.ValidStateRange(data, offset, length, WireRevision);
                    return true;
                case 203:
                    valid = MeduziPresentationWire.ValidEventRange(data, offset, length, WireRevision);
                    return true;
                case 204:
                    valid = MeduziPresentationWire.ValidProjectileRange(data, offset, length, WireRevision);
                    return true;
                case 205:
                    valid = MeduziPresentationWire.ValidAnimationRange(data, offset, length, WireRevision);
                    return true;
                case 206:
                    valid = BulletKingToadieWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 207:
                    valid = BossMusicWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 208:
                    valid = BossActorVisualWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 209:
                    valid = EnemyVfxWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 210:
                    valid = EnemyChildAnimatorWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 211:
                    valid = EnemyDeathDropWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 212:
                    valid = EnemyFormWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 213:
                    valid = TreadnaughtPresentationWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 214:
                    valid = BossDialogueWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 215:
                    valid = PlayerBurnBurstWire.ValidateRange(data, offset, length, WireRevision);
                    return true;
                case 216:
                    valid = PlayerItemPoofWire.ValidateRange(data, offset, length, WireRevision);
                    return true;
                case 218:
                    valid = KickableKickAudioWire.ValidateRange(data, offset, length, WireRevision);
                    return true;
                case 219:
                    valid = ScarfMeshWire.ValidateRange(data, offset, length, WireRevision);
                    return true;
                case 220:
                    valid = PlayerDustWire.ValidRange(data, offset, length, WireRevision);
                    return true;
                case 221:
                    {
                        // Fixed part of 108 bytes plus a count at byte 37, capped at 64, of
                        // four-byte entries. For example, a count of 3 requires exactly 120 bytes,
                        // and the largest accepted length is 364.
                        PacketSlice slice = new PacketSlice(data, offset, length);
                        valid = slice.Length >= 108
                            && slice[37] <= 64
                            && slice.Length == 108 + slice[37] * 4;
                        return true;
                    }
                case 222:
                    valid = StatusCrystalsWire.ValidateRange(data, offset, length, WireRevision);
                    return true;
                case 223:
                    // Only the length is checked for this opcode, from 20 to 764 bytes inclusive.
                    valid = length >= 20 && length <= 764;
                    return true;
                default:
                    valid = false;
                    return false;
            }
        }

        /// <summary>
        /// Flag bits: 1 hollow, 2 armorless animation, 4 spaceship, 8 local downed, 16 alternate
        /// costume. A null player writes 0, and the local death count is still written at 92.
        /// </summary>
        private void WriteDeathPresentation(byte[] packet, PlayerController player)
        {
            byte flags = 0;
            if (player != null)
            {
                if (player.IsDarkSoulsHollow)
                {
                    flags |= 1;
                }
                if (player.UseArmorlessAnim)
                {
                    flags |= 2;
                }
                if (player is PlayerSpaceshipController)
                {
                    flags |= 4;
                }
                if (player.IsUsingAlternateCostume)
                {
                    flags |= 16;
                }
                if (localDowned)
                {
                    flags |= 8;
                }
            }
            packet[DeathPresentationOffset] = flags;
            Array.Copy(BitConverter.GetBytes(localVitals.deaths), 0, packet, 92, 4);
        }

        /// <summary>
        /// Reads back the flag byte and the death count written above. It also takes the floor as
        /// an unsigned 16-bit value at byte 22, which this codec does not write.
        /// </summary>
        private static void IngestDeathPresentation(Peer peer, byte[] packet)
        {
            peer.remoteCorpseFlags = packet[DeathPresentationOffset];
            peer.remoteHollow = (peer.remoteCorpseFlags & 1) != 0;
            peer.remoteCorpseDeaths = BitConverter.ToInt32(packet, 92);
            peer.remoteCorpseFloor = BitConverter.ToUInt16(packet, 22);
        }

        /// <summary>
        /// Hollow is shown by setting the z component of the material's _SpecialFlags to 1 and by
        /// running an after-image trail. The original z is saved once, so it can be put back when
        /// hollow turns off or when the sprite's material changes.
        /// </summary>
        private static void ApplyRemoteHollowPresentation(RemotePresentation state, tk2dBaseSprite body, bool hollow, bool visible)
        {
            Material material = body.renderer != null ? body.renderer.material : null;
            // Restores the previously marked material before any new one is marked, so a swapped
            // material never stays tinted.
            if (state.hollowMaterial != null && (!hollow || state.hollowMaterial != material))
            {
                Vector4 restored = state.hollowMaterial.GetVector("_SpecialFlags");
                restored.z = state.hollowShaderFlag;
                state.hollowMaterial.SetVector("_SpecialFlags", restored);
                state.hollowMaterial = null;
            }
            if (hollow && material != null && material.HasProperty("_SpecialFlags"))
            {
                body.usesOverrideMaterial = true;
                Vector4 specialFlags = material.GetVector("_SpecialFlags");
                // The original z is saved only on the first marking. Later frames see z already at
                // 1 and must not overwrite the saved value.
                if (state.hollowMaterial == null)
                {
                    state.hollowMaterial = material;
                    state.hollowShaderFlag = specialFlags.z;
                }
                specialFlags.z = 1f;
                material.SetVector("_SpecialFlags", specialFlags);
            }
            // A trail bound to a different sprite is destroyed, so a new one can be created for
            // the current body.
            if (state.hollowTrail != null && state.hollowTrail.source != body)
            {
                Destroy(state.hollowTrail.gameObject);
                state.hollowTrail = null;
            }
            if (hollow && visible && state.hollowTrail == null)
            {
                state.hollowTrail = PlayerShotAfterImage.CreateHollow(body);
            }
            if (state.hollowTrail != null)
            {
                // The trail is kept but stops emitting while the player is not hollow or not
                // visible. It is only destroyed on a sprite change or on release.
                state.hollowTrail.emitting = hollow && visible;
            }
        }

        /// <summary>
        /// Fully undoes ApplyRemoteHollowPresentation. It restores the saved shader flag and
        /// destroys the trail, so state can be reused or dropped.
        /// </summary>
        private static void ReleaseRemoteHollowPresentation(RemotePresentation state)
        {
            if (state.hollowMaterial != null)
            {
                Vector4 restored = state.hollowMaterial.GetVector("_SpecialFlags");
                restored.z = state.hollowShaderFlag;
                state.hollowMaterial.SetVector("_SpecialFlags", restored);
                state.hollowMaterial = null;
            }
            if (state.hollowTrail != null)
            {
                Destroy(state.hollowTrail.gameObject);
            }
            state.hollowTrail = null;
        }

        /// <summary>
        /// Builds a new GameStats by adding the source into an empty one. A null source gives an
        /// empty stats object rather than null.
        /// </summary>
        private static GameStats CopyNativeStats(GameStats stats)
        {
            GameStats copy = new GameStats();
            if (stats != null)
            {
                copy.AddStats(stats);
            }
            return copy;
        }

        /// <summary>
        /// Layout: a ushort count followed by pairs of int id and float for non-zero stats, then
        /// the same for maxima, then a ushort count followed by int flags. Zero values are omitted,
        /// and flags are sorted so equal stats always give equal bytes.
        /// </summary>
        private static void WriteCheckpointStats(BinaryWriter writer, GameStats stats)
        {
            RequireRecovery(stats != null, "Missing native session statistics.");

            List<TrackedStats> trackedStats = new List<TrackedStats>();
            foreach (TrackedStats stat in Enum.GetValues(typeof(TrackedStats)))
            {
                if (stats.GetStatValue(stat) != 0f)
                {
                    trackedStats.Add(stat);
                }
            }
            writer.Write((ushort)trackedStats.Count);
            foreach (TrackedStats stat in trackedStats)
            {
                float statValue = stats.GetStatValue(stat);
                // Values must be finite with magnitude at most 1e12. The reader applies the same
                // bound.
                RequireRecovery(IsFinite(statValue) && Mathf.Abs(statValue) <= 1e12f, "Invalid native statistic.");
                writer.Write((int)stat);
                writer.Write(statValue);
            }

            List<TrackedMaximums> trackedMaximums = new List<TrackedMaximums>();
            foreach (TrackedMaximums maximum in Enum.GetValues(typeof(TrackedMaximums)))
            {
                if (stats.GetMaximumValue(maximum) != 0f)
                {
                    trackedMaximums.Add(maximum);
                }
            }
            writer.Write((ushort)trackedMaximums.Count);
            foreach (TrackedMaximums maximum in trackedMaximums)
            {
                float maximumValue = stats.GetMaximumValue(maximum);
                RequireRecovery(IsFinite(maximumValue) && Mathf.Abs(maximumValue) <= 1e12f, "Invalid native maximum.");
                writer.Write((int)maximum);
                writer.Write(maximumValue);
            }

            List<CharacterSpecificGungeonFlags> flags = new List<CharacterSpecificGungeonFlags>(stats.m_flags);
            flags.Sort();
            RequireRecovery(flags.Count <= 1024, "Too many character flags.");
            writer.Write((ushort)flags.Count);
            foreach (CharacterSpecificGungeonFlags flag in flags)
            {
                RequireRecovery(flag != CharacterSpecificGungeonFlags.NONE && Enum.IsDefined(typeof(CharacterSpecificGungeonFlags), flag), "Invalid character flag.");
                writer.Write((int)flag);
            }
        }

        /// <summary>
        /// Reads the layout of WriteCheckpointStats. Counts are bounded by the enum sizes, and each
        /// id must be defined and appear only once. Absent entries stay at the new object's
        /// defaults.
        /// </summary>
        private static GameStats ReadCheckpointStats(BinaryReader reader)
        {
            GameStats stats = new GameStats();
            HashSet<int> seen = new HashSet<int>();

            int count = reader.ReadUInt16();
            RequireRecovery(count <= Enum.GetValues(typeof(TrackedStats)).Length, "Too many native statistics.");
            for (int i = 0; i < count; i++)
            {
                int stat = reader.ReadInt32();
                float statValue = reader.ReadSingle();
                RequireRecovery(Enum.IsDefined(typeof(TrackedStats), stat) && seen.Add(stat) && IsFinite(statValue) && Mathf.Abs(statValue) <= 1e12f, "Invalid native statistic.");
                stats.SetStat((TrackedStats)stat, statValue);
            }

            // Stats and maxima are separate enums whose integer ids can overlap, so the duplicate
            // set is reset between the two sections.
            seen.Clear();
            count = reader.ReadUInt16();
            RequireRecovery(count <= Enum.GetValues(typeof(TrackedMaximums)).Length, "Too many native maxima.");
            for (int i = 0; i < count; i++)
            {
                int maximum = reader.ReadInt32();
                float maximumValue = reader.ReadSingle();
                RequireRecovery(Enum.IsDefined(typeof(TrackedMaximums), maximum) && seen.Add(maximum) && IsFinite(maximumValue) && Mathf.Abs(maximumValue) <= 1e12f, "Invalid native maximum.");
                stats.SetMax((TrackedMaximums)maximum, maximumValue);
            }

            count = reader.ReadUInt16();
            RequireRecovery(count <= 1024, "Too many native flags.");
            for (int i = 0; i < count; i++)
            {
                CharacterSpecificGungeonFlags flag = (CharacterSpecificGungeonFlags)reader.ReadInt32();
                // The flag set's Add returning false marks a duplicate, which is rejected like an
                // undefined value or NONE.
                RequireRecovery(flag != CharacterSpecificGungeonFlags.NONE && Enum.IsDefined(typeof(CharacterSpecificGungeonFlags), flag) && stats.m_flags.Add(flag), "Invalid or duplicate native flag.");
            }
            return stats;
        }

        /// <summary>
        /// Accepts only printable ASCII from space to tilde. The character limit therefore equals
        /// the byte limit, and the string is written as a ushort length followed by raw bytes.
        /// </summary>
        private static void WriteCheckpointString(BinaryWriter writer, string value, int maximum)
        {
            RequireRecovery(value != null && value.Length <= maximum, "Invalid checkpoint string.");
            foreach (char character in value)
            {
                RequireRecovery(character >= ' ' && character <= '~', "Checkpoint asset names must be printable ASCII.");
            }
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadCheckpointString(BinaryReader reader, int maximum)
        {
            int length = reader.ReadUInt16();
            // The length is checked against the maximum before reading. ReadBytes can return fewer
            // bytes at the end of the stream, and the next check catches that.
            RequireRecovery(length <= maximum, "Checkpoint string is too long.");
            byte[] bytes = reader.ReadBytes(length);
            RequireRecovery(bytes.Length == length, "Truncated checkpoint string.");
            foreach (byte character in bytes)
            {
                RequireRecovery(character >= 32 && character <= 126, "Invalid checkpoint asset name.");
            }
            return Encoding.ASCII.GetString(bytes);
        }

        private static bool ReadCheckpointBool(BinaryReader reader)
        {
            byte value = reader.ReadByte();
            // Only 0 and 1 are accepted, so each bool has a single valid encoding.
            RequireRecovery(value <= 1, "Invalid checkpoint flag.");
            return value == 1;
        }

        private static byte[] ReadCheckpointBytes(BinaryReader reader, int length)
        {
            // Lengths come from untrusted Int32 fields. Negative values, values over 1 MiB, and
            // values past the bytes left in the stream are all rejected before any buffer is
            // allocated.
            RequireRecovery(length >= 0 && length <= 1048576 && length <= reader.BaseStream.Length - reader.BaseStream.Position, "Invalid checkpoint byte count.");
            byte[] bytes = reader.ReadBytes(length);
            RequireRecovery(bytes.Length == length, "Truncated checkpoint record.");
            return bytes;
        }

        /// <summary>
        /// Validates the participant, then writes identity, slot, save slot, a length-prefixed
        /// inventory blob, a 104-byte vitals record, gun-soul data, session and saved stats, sorted
        /// synergies, NPC records, crest data, and the equipment text. With no shared refs, the ref
        /// header is written at the start so the record can stand alone.
        /// </summary>
        private static byte[] EncodeCheckpointPlayer(CheckpointPlayer player, RecoveryPickupRefs refs = null)
        {
            RequireRecovery(player != null && player.identity != Guid.Empty && player.slot <= 3
                && player.nativeSaveSlot >= SaveManager.SaveSlot.A && player.nativeSaveSlot <= SaveManager.SaveSlot.D
                && player.vitals != null && player.synergies.Count <= 4096, "Invalid checkpoint participant.");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                if (refs == null)
                {
                    refs = RecoveryPickupRefs.WriteHeader(writer);
                }
                byte[] inventory = EncodeRecoveryInventory(player.inventory, refs);
                ValidateNpcContributionInventory(player.npcContributions, player.identity, player.inventory);
                ValidateCrestRecovery(player.crest, player.inventory, player.identity, 0u, 0);
                // The vitals record is encoded and immediately decoded again, so counters the
                // reader would reject stop the encode here.
                byte[] vitals = new byte[104];
                string equipText = refs.WriteText(player.vitals.equipText);
                WriteVitalsRecord(vitals, 0, player.slot, player.vitals, equipText);
                RequireRecovery(ReadRecoveryVitalsRecord(vitals, 0, refs) != null, "Invalid checkpoint life counters.");

                writer.Write(player.identity.ToByteArray());
                writer.Write(player.slot);
                writer.Write((byte)player.nativeSaveSlot);
                writer.Write(inventory.Length);
                writer.Write(inventory);
                writer.Write(vitals);
                WriteGunSoulRecovery(writer, player.gunSoul, refs);
                WriteCheckpointStats(writer, player.sessionStats);
                WriteCheckpointStats(writer, player.savedStats);

                List<int> synergies = new List<int>(player.synergies);
                synergies.Sort();
                writer.Write((ushort)synergies.Count);
                foreach (int synergy in synergies)
                {
                    RequireRecovery(synergy >= 0 && synergy <= 1000000, "Invalid saved synergy.");
                    writer.Write(synergy);
                }

                WriteNpcContributions(writer, player.npcContributions, refs);
                WriteNpcTradeJournal(writer, player.npcTransactions, refs);
                WriteNpcShopPersonal(writer, player.shop);
                WriteCrestRecovery(writer, player.crest);
                writer.Write(equipText);
                // The size is checked only after everything is written, so the cap covers the
                // header and every section.
                RequireRecovery(stream.Length <= MaxCheckpointPlayerBytes, "Checkpoint player is too large.");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reverses EncodeCheckpointPlayer in the same field order. Null or oversized input, and
        /// any InvalidDataException, IOException or ArgumentException raised while parsing, give
        /// null. Other exception types are not caught.
        /// </summary>
        private static CheckpointPlayer DecodeCheckpointPlayer(byte[] payload, RecoveryPickupRefs refs = null)
        {
            if (payload == null || payload.Length > MaxCheckpointPlayerBytes)
            {
                return null;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(payload, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (refs == null)
                    {
                        refs = RecoveryPickupRefs.ReadHeader(reader);
                    }
                    CheckpointPlayer player = new CheckpointPlayer();
                    player.identity = new Guid(ReadCheckpointBytes(reader, 16));
                    player.slot = reader.ReadByte();
                    player.nativeSaveSlot = (SaveManager.SaveSlot)reader.ReadByte();
                    player.inventory = DecodeRecoveryInventory(ReadCheckpointBytes(reader, reader.ReadInt32()), refs);
                    RequireRecovery(player.inventory != null, "Invalid checkpoint player inventory.");
                    byte[] vitals = ReadCheckpointBytes(reader, 104);
                    // The first byte of the vitals record must equal the slot read earlier, tying
                    // the life counters to this participant.
                    RequireRecovery(vitals[0] == player.slot, "Checkpoint life record has the wrong owner.");
                    player.vitals = ReadRecoveryVitalsRecord(vitals, 0, refs);
                    RequireRecovery(player.vitals != null, "Invalid checkpoint life counters.");
                    player.gunSoul = ReadGunSoulRecovery(reader, refs);
                    player.sessionStats = ReadCheckpointStats(reader);
                    player.savedStats = ReadCheckpointStats(reader);

                    int synergyCount = reader.ReadUInt16();
                    RequireRecovery(synergyCount <= 4096, "Too many saved synergies.");
                    for (int i = 0; i < synergyCount; i++)
                    {
                        // The set's Add rejects duplicates here. The range of each synergy is
                        // enforced later by the re-encode.
                        RequireRecovery(player.synergies.Add(reader.ReadInt32()), "Duplicate saved synergy.");
                    }

                    player.npcContributions.AddRange(ReadNpcContributions(reader, refs));
                    player.npcTransactions = ReadNpcTradeJournal(reader, refs);
                    if (stream.Position < stream.Length)
                    {
                        player.shop = ReadNpcShopPersonal(reader);
                    }
                    player.crest = ReadCrestRecovery(reader);
                    player.vitals.equipText = ReadRecoveryEquipmentText(reader, player.inventory, refs);
                    // Every byte must be consumed, so trailing data makes the record invalid.
                    RequireRecovery(stream.Position == stream.Length, "Unexpected checkpoint player suffix.");
                    // Re-encoding applies every encoder check to the decoded values, including a
                    // non-empty identity, slot at most 3, save slot A to D and synergy ranges. A
                    // player the encoder would refuse is therefore never returned.
                    EncodeCheckpointPlayer(player, refs);
                    return player;
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
