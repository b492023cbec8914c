/*
 * Builds, serializes and checks host checkpoints, and guards the start of a native restore from
 * one. CaptureCheckpointPlayer and CaptureCheckpointNativeContext snapshot the local player and
 * game-wide run state. EncodeHostCheckpoint and DecodeHostCheckpoint turn a HostCheckpoint into a
 * bounded binary image and back; decoding re-encodes its result, so the writer's checks also
 * govern what is accepted. BeginCheckpointNativeRestore records every live object and session
 * value a restore depends on. CheckpointNativeRestoreMatches and RequireCheckpointNativeRestore
 * then confirm, before each later step, that none of them has changed. CheckpointLayoutHash
 * reduces the current dungeon's room layout to one nonzero number.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Floor the client is loading. A restore snapshots this reference, and the native-context
        /// check fails if it changes.
        /// </summary>
        private FloorDescriptor clientLoadingFloor;
        /// <summary>
        /// Reflection handles on GameStatsManager for the session stats, saved stats and session
        /// synergy set, used for both capture and restore.
        /// </summary>
        private static readonly FieldInfo NativeSessionStats;
        private static readonly FieldInfo NativeSavedStats;
        private static readonly FieldInfo NativeSessionSynergies;
        /// <summary>
        /// Display names indexed by room category number; a category outside this array is hashed
        /// as its number instead.
        /// </summary>
        private static readonly string[] layoutCategoryNames;
        /// <summary>
        /// Per-room text buffers reused across CheckpointLayoutHash calls; they only ever grow.
        /// </summary>
        private static LayoutRoomText[] layoutRoomBuffers;
        /// <summary>
        /// Sort view over the buffers; only the first rooms.Count entries are meaningful on any
        /// call.
        /// </summary>
        private static LayoutRoomText[] layoutRoomTexts;
        /// <summary>
        /// Shared UTF-8 scratch space for hashing, grown to the largest encoded room text seen.
        /// </summary>
        private static byte[] layoutRoomBytes;

        /// <summary>
        /// Checkpoint the client is resuming from. A client restore stays valid only while this is
        /// the same object.
        /// </summary>
        private HostCheckpoint clientHostCheckpoint;
        /// <summary>
        /// The single restore currently allowed to run; BeginCheckpointNativeRestore refuses to
        /// start while it is set.
        /// </summary>
        private CheckpointNativeRestore activeCheckpointNativeRestore;
        private Guid participantId;
        private uint localOriginBinding;
        private Guid runId;
        /// <summary>
        /// One restore attempt per native player, kept after it finishes so an uncertain attempt on
        /// the same player cannot be repeated.
        /// </summary>
        private readonly Dictionary<PlayerController, CheckpointNativeRestore> checkpointNativeRestores =
            new Dictionary<PlayerController, CheckpointNativeRestore>();

        /// <summary>
        /// Snapshots the primary player into a CheckpointPlayer. With newRun, the shop steal state,
        /// vitals counters and downed flag are reset, and NPC trades are skipped. Without it,
        /// counters carry over from localVitals and crest, NPC contribution and trade data are
        /// included.
        /// </summary>
        private CheckpointPlayer CaptureCheckpointPlayer(bool newRun)
        {
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            CheckpointPlayer captured = new CheckpointPlayer();
            captured.identity = participantId;
            // The host always records slot 0; a client records its assigned slot.
            captured.slot = IsClient ? mySlot : (byte)0;
            captured.nativeSaveSlot = SaveManager.CurrentSaveSlot;
            captured.inventory = newRun ? CaptureRecoveryInventory(player) : CaptureCrestRecoveryInventory(player, out captured.crest);
            captured.shop = CaptureNpcShopPersonal(player);
            // A new run starts from the default shop state: steal chance 1, nothing stolen, flags
            // cleared.
            if (newRun) { captured.shop.stealChance = 1f; captured.shop.stolen = 0; captured.shop.empty = captured.shop.thief = false; }
            if (!newRun)
            {
                captured.npcContributions.AddRange(CaptureNpcContributions(captured.inventory));
                captured.npcTransactions = CaptureLocalNpcTrades();
            }
            captured.gunSoul = CaptureGunSoulRecovery(player, CaptureGunSoulPersonalSequence());

            var body = player.specRigidbody.HitboxPixelCollider;
            captured.vitals = new PlayerVitals {
                sequence = Math.Max(1u, newRun ? 1u : localVitals.sequence + 1u),
                health = player.healthHaver.GetCurrentHealth(), maximum = player.healthHaver.GetMaxHealth(),
                armor = player.healthHaver.Armor, flags = newRun || !localDowned ? (byte)0 : (byte)1,
                damageTaken = newRun ? 0d : localVitals.damageTaken, armorLost = newRun ? 0d : localVitals.armorLost,
                deaths = newRun ? 0 : localVitals.deaths,
                hitboxOffset = body.UnitCenter - (Vector2)player.transform.position,
                hitboxSize = body.UnitDimensions
            };
            // Only a continuing capture advances the local sequence, so a new-run capture does not
            // disturb the live counter.
            if (!newRun) localVitals.sequence = captured.vitals.sequence;
            // Persist the exact native session/saved counters and session synergies.
            var statsManager = GameStatsManager.Instance;
            // Copies are stored so later changes to the live GameStatsManager do not change the
            // checkpoint.
            captured.sessionStats = CopyNativeStats((GameStats)NativeSessionStats.GetValue(statsManager));
            captured.savedStats = CopyNativeStats((GameStats)NativeSavedStats.GetValue(statsManager));
            foreach (int synergy in (HashSet<int>)NativeSessionSynergies.GetValue(statsManager)) captured.synergies.Add(synergy);
            // The encoded bytes are discarded. Encoding here only makes any checks inside the
            // encoder apply at capture time.
            EncodeCheckpointPlayer(captured, null);
            return captured;
        }

        /// <summary>
        /// Puts the checkpoint's native counters and synergies back into GameStatsManager. Copies
        /// are installed, so later play does not change the stored checkpoint.
        /// </summary>
        private static void RestoreCheckpointNativeStats(CheckpointPlayer player)
        {
            var manager = GameStatsManager.Instance;
            NativeSessionStats.SetValue(manager, CopyNativeStats(player.sessionStats));
            NativeSavedStats.SetValue(manager, CopyNativeStats(player.savedStats));
            NativeSessionSynergies.SetValue(manager, new HashSet<int>(player.synergies));
        }

        /// <summary>
        /// Snapshots game-wide run state: game mode, shortcut, turbo and rainbow toggles, injected
        /// flow, static shop data, enemy injection counters, current tracked stat values, flags and
        /// shrine metadata.
        /// </summary>
        private static CheckpointNativeContext CaptureCheckpointNativeContext()
        {
            GameManager manager = GameManager.Instance;
            GameStatsManager stats = GameStatsManager.Instance;
            var captured = new CheckpointNativeContext();
            captured.mode = (int)manager.CurrentGameMode;
            captured.shortcut = manager.LastShortcutFloorLoaded;
            captured.turbo = stats.isTurboMode;
            captured.rainbow = stats.rainbowRunToggled;
            // A null injected flow path is stored as an empty string, so the writer always has a
            // string.
            captured.injectedFlow = manager.InjectedFlowPath ?? "";
            captured.shop = BaseShopController.GetStaticShopDataForMidGameSave();
            // A missing RunData or counter array becomes false and an empty array. The counters
            // are cloned, so later changes do not reach the snapshot.
            captured.run = new RunData {
                SpawnAngryToadie = manager.RunData != null && manager.RunData.SpawnAngryToadie,
                AgdInjectionRunCounts = manager.RunData != null && manager.RunData.AgdInjectionRunCounts != null
                    ? (int[])manager.RunData.AgdInjectionRunCounts.Clone() : new int[0]
            };
            captured.generationStats = new GameStats();
            // Each TrackedStats value is copied from the player stat totals at capture time.
            foreach (TrackedStats stat in Enum.GetValues(typeof(TrackedStats)))
                captured.generationStats.SetStat(stat, stats.GetPlayerStatValue(stat));
            foreach (GungeonFlags flag in stats.m_flags) captured.flags.Add(flag);
            // Without a plugin instance, default shrine metadata is used.
            captured.shrine = Instance != null ? Instance.ShrineMetaForCheckpoint() : new ShrineMeta();
            return captured;
        }

        /// <summary>
        /// Writes the native context in a fixed field order that ReadCheckpointNativeContext
        /// mirrors exactly. It throws through RequireRecovery on any value out of range.
        /// </summary>
        private static void WriteCheckpointNativeContext(BinaryWriter writer, CheckpointNativeContext context)
        {
            // Mode must be a defined GameMode and shortcut must be 0 to 100 inclusive. Run and
            // shop data must both be present.
            RequireRecovery(context != null && Enum.IsDefined(typeof(GameManager.GameMode), context.mode) &&
                context.shortcut >= 0 && context.shortcut <= 100 &&
                context.run != null && context.shop != null, "Invalid native run context.");
            writer.Write(context.mode); writer.Write(context.shortcut); writer.Write(context.turbo);
            writer.Write(context.rainbow); WriteCheckpointString(writer, context.injectedFlow, 256);
            writer.Write(context.run.SpawnAngryToadie);
            int[] injectionCounters = context.run.AgdInjectionRunCounts ?? new int[0];
            // Counts are written as ushort, so capping at 4096 keeps them far below 65535. Each
            // counter must be between 0 and 1,000,000.
            RequireRecovery(injectionCounters.Length <= 4096, "Too many enemy injection counters.");
            writer.Write((ushort)injectionCounters.Length);
            foreach (int counter in injectionCounters)
            {
                RequireRecovery(counter >= 0 && counter <= 1000000, "Invalid enemy injection counter.");
                writer.Write(counter);
            }
            // Steal chance must be a finite number in [0, 1] and the stolen count non-negative.
            // NaN fails the IsFinite test.
            RequireRecovery(IsFinite(context.shop.MainShopkeepStealChance) &&
                context.shop.MainShopkeepStealChance >= 0f && context.shop.MainShopkeepStealChance <= 1f &&
                context.shop.MainShopkeepItemsStolen >= 0, "Invalid shop checkpoint.");
            writer.Write(context.shop.MainShopkeepStealChance);
            writer.Write(context.shop.MainShopkeepItemsStolen);
            writer.Write(context.shop.EmptyFutureShops);
            writer.Write(context.shop.HasDroppedSerJunkan);
            WriteCheckpointStats(writer, context.generationStats);
            // Flags are sorted before writing so the same set always produces the same bytes,
            // whatever order the set holds them in.
            List<GungeonFlags> flags = new List<GungeonFlags>(context.flags);
            flags.Sort();
            RequireRecovery(flags.Count <= 4096, "Too many generation flags.");
            writer.Write((ushort)flags.Count);
            foreach (GungeonFlags flag in flags)
            {
                RequireRecovery(Enum.IsDefined(typeof(GungeonFlags), flag), "Invalid generation flag.");
                writer.Write((int)flag);
            }
            // A null shrine is written as default shrine metadata.
            ShrineMeta.Write(writer, context.shrine ?? new ShrineMeta());
        }

        /// <summary>
        /// Reads the fields in the order the writer emits them. It checks counts and duplicate
        /// flags but not value ranges; those are enforced when DecodeHostCheckpoint re-encodes the
        /// result.
        /// </summary>
        private static CheckpointNativeContext ReadCheckpointNativeContext(BinaryReader reader)
        {
            var context = new CheckpointNativeContext();
            context.mode = reader.ReadInt32(); context.shortcut = reader.ReadInt32();
            context.turbo = ReadCheckpointBool(reader); context.rainbow = ReadCheckpointBool(reader);
            context.injectedFlow = ReadCheckpointString(reader, 256);
            context.run = new RunData { SpawnAngryToadie = ReadCheckpointBool(reader) };
            int counters = reader.ReadUInt16();
            RequireRecovery(counters <= 4096, "Too many enemy injection counters.");
            // The counter array is sized from the stored count, so an empty array reads back as
            // length zero.
            context.run.AgdInjectionRunCounts = new int[counters];
            for (int index = 0; index < counters; index++)
            {
                context.run.AgdInjectionRunCounts[index] = reader.ReadInt32();
            }
            context.shop = new MidGameStaticShopData {
                MainShopkeepStealChance = reader.ReadSingle(), MainShopkeepItemsStolen = reader.ReadInt32(),
                EmptyFutureShops = ReadCheckpointBool(reader), HasDroppedSerJunkan = ReadCheckpointBool(reader)
            };
            context.generationStats = ReadCheckpointStats(reader);
            counters = reader.ReadUInt16();
            RequireRecovery(counters <= 4096, "Too many generation flags.");
            for (int index = 0; index < counters; index++)
                RequireRecovery(context.flags.Add((GungeonFlags)reader.ReadInt32()), "Duplicate generation flag.");
            context.shrine = ShrineMeta.Read(reader);
            return context;
        }

        /// <summary>
        /// Validates a HostCheckpoint and serializes it into an image of at most 1 MiB. When refs
        /// is null, the pickup-reference header is written first. Passing refs from a decode skips
        /// the header and reuses that reference table.
        /// </summary>
        private static byte[] EncodeHostCheckpoint(HostCheckpoint checkpoint,
            RecoveryPickupRefs refs = null)
        {
            // The header rules must all hold. The floor epoch must equal the checkpoint epoch,
            // generation must be positive and within TrapOwnerFamily, and nextIndex must be 0 to
            // 100. There must be 1 to 4 players, and slot 0 must belong to the host identity.
            ValidateNpcTradeCheckpoint(checkpoint);
            RequireRecovery(checkpoint != null && checkpoint.id != Guid.Empty && checkpoint.host != Guid.Empty &&
                checkpoint.epoch != 0 && checkpoint.hostSeed >= 0 && checkpoint.created > 0 &&
                checkpoint.created <= DateTime.MaxValue.Ticks &&
                checkpoint.floor != null && checkpoint.floor.epoch == checkpoint.epoch &&
                checkpoint.floor.generation > 0 && checkpoint.floor.generation <= TrapOwnerFamily &&
                checkpoint.floor.seed >= 0 && checkpoint.floor.nextIndex >= 0 &&
                checkpoint.floor.nextIndex <= 100 && BossRushRoutes.ValidDestination(
                    checkpoint.floor.bossRushMode, checkpoint.floor.nextIndex, checkpoint.floor.scene) &&
                ValidPastRoute(checkpoint.floor) && ValidShortcutRoute(checkpoint.floor) && checkpoint.players.Count >= 1 &&
                checkpoint.players.Count <= 4 && checkpoint.players.ContainsKey(0) &&
                checkpoint.players[0].identity == checkpoint.host,
                "Invalid host checkpoint header.");
            var seenIdentities = new HashSet<Guid>();
            using (var body = new MemoryStream())
            using (var writer = new BinaryWriter(body, Encoding.UTF8))
            {
                if (refs == null) refs = RecoveryPickupRefs.WriteHeader(writer);
                writer.Write(checkpoint.id.ToByteArray()); writer.Write(checkpoint.host.ToByteArray()); writer.Write(checkpoint.created);
                writer.Write(checkpoint.ended);
                writer.Write(checkpoint.epoch); writer.Write(checkpoint.hostSeed); writer.Write(checkpoint.layout);
                writer.Write(checkpoint.incomeBranch.ToByteArray()); writer.Write(checkpoint.incomeCommit); writer.Write(checkpoint.incomeCumulative);
                writer.Write(checkpoint.floor.generation); writer.Write(checkpoint.floor.seed);
                writer.Write(checkpoint.floor.nextIndex); WriteCheckpointString(writer, checkpoint.floor.scene, 96);
                writer.Write(checkpoint.floor.bossRushMode); writer.Write(checkpoint.floor.pastMode);
                writer.Write(checkpoint.floor.arkReset); writer.Write(checkpoint.floor.shortcutFloor);
                writer.Write(checkpoint.floor.firstShortcutFloor);
                // The scene name is checked after it is written. A failure still throws before any
                // bytes are returned, so a partly written image never escapes.
                RequireRecovery(checkpoint.floor.scene.Length > 0, "Missing checkpoint destination.");
                foreach (char c in checkpoint.floor.scene)
                    RequireRecovery(char.IsLetterOrDigit(c) || c == '_', "Invalid checkpoint destination.");
                // The six-byte rat solution is required and written only for the resourceful rat
                // scene, matching the conditional read in DecodeHostCheckpoint.
                RequireRecovery(checkpoint.floor.scene != ResourcefulRatScene || ValidRatSolution(checkpoint.floor.ratSolution),
                    "Missing resourceful rat solution.");
                if (checkpoint.floor.scene == ResourcefulRatScene) writer.Write(checkpoint.floor.ratSolution);
                WriteCheckpointNativeContext(writer, checkpoint.native);
                writer.Write((byte)checkpoint.players.Count);
                // With a stamped reference table, the equipment category text returned by each
                // stats record is collected per slot for the trailing section.
                var categoriesByOwner = refs.Stamped ? new string[4] : null;
                // Slots are visited in order 0 to 3, so player order in the image does not depend
                // on dictionary order. Empty slots are skipped.
                for (int slot = 0; slot <= 3; slot++)
                {
                    CheckpointPlayer player;
                    if (!checkpoint.players.TryGetValue(slot, out player)) continue;
                    // Each player must sit in its own slot, have a unique identity, and have both
                    // stats and life entries.
                    RequireRecovery(player.slot == slot && seenIdentities.Add(player.identity) && checkpoint.stats.ContainsKey(slot) &&
                        checkpoint.stats[slot] != null && checkpoint.lives.ContainsKey(slot) && checkpoint.lives[slot] != null,
                        "Inconsistent checkpoint roster.");
                    ValidateNpcCheckpoint(player, checkpoint.epoch, checkpoint.floor.generation);
                    if (player.crest != null)
                        foreach (CrestOfferingFrame transaction in player.crest.transactions)
                            RequireRecovery(transaction.epoch == checkpoint.epoch && transaction.floor <= checkpoint.floor.generation,
                                "Crest transaction does not belong to the checkpoint world.");
                    byte[] encoded = EncodeCheckpointPlayer(player, refs);
                    // Each player record is length-prefixed so the reader can slice it out before
                    // decoding.
                    writer.Write(encoded.Length); writer.Write(encoded);
                    // Stats records have a fixed size of 268 bytes. Each is written, then read
                    // back, and rejected if it does not parse.
                    byte[] stats = new byte[268];
                    string statsCategories = Instance.WriteRecoveryStatsRecord(stats, 0, slot, checkpoint.stats[slot], refs);
                    if (categoriesByOwner != null) categoriesByOwner[slot] = statsCategories;
                    RequireRecovery(ReadRecoveryStatsRecord(stats, 0, refs) != null, "Invalid cooperative statistics.");
                    writer.Write(stats);
                    CoopLife life = checkpoint.lives[slot];
                    // Revived deaths cannot exceed deaths, and the revive floor cannot pass the
                    // current generation. For example, 3 deaths with 2 revived passes, but 4
                    // revived fails.
                    RequireRecovery(life.identity == player.identity && life.deaths >= 0 &&
                        life.revivedDeaths >= 0 && life.revivedDeaths <= life.deaths &&
                        life.reviveFloor >= 0 && life.reviveFloor <= checkpoint.floor.generation,
                        "Invalid cooperative life checkpoint.");
                    writer.Write(life.deaths); writer.Write(life.revivedDeaths);
                    writer.Write(life.reviveFloor); writer.Write(life.downed);
                }
                WriteNpcTradeJournal(writer, checkpoint.npcTransactions, refs);
                // Trailing equipment section: a count, then one owner byte and one text per stats
                // entry. Stamped images use the collected category text; others use the stored
                // card item text.
                writer.Write((byte)checkpoint.stats.Count);
                foreach (KeyValuePair<int, PlayerRunStats> stats in checkpoint.stats)
                {
                    writer.Write((byte)stats.Key);
                    writer.Write(categoriesByOwner != null ? categoriesByOwner[stats.Key] :
                        (stats.Value.cardItemsText ?? ""));
                }
                // The size is checked only after the whole body is built, on the unprefixed stream
                // length.
                RequireRecovery(body.Length <= 1048576,
                    "Host checkpoint is too large.");
                return body.ToArray();
            }
        }

        /// <summary>
        /// Parses an image made by EncodeHostCheckpoint. It returns null for a null or oversized
        /// payload, or when the input raises any of the caught exceptions. The result is returned
        /// only after it re-encodes successfully.
        /// </summary>
        private static HostCheckpoint DecodeHostCheckpoint(byte[] payload)
        {
            if (payload == null || payload.Length > 1048576) return null;
            try
            {
                using (var source = new MemoryStream(payload, false))
                using (var reader = new BinaryReader(source, Encoding.UTF8))
                {
                    RecoveryPickupRefs refs = RecoveryPickupRefs.ReadHeader(reader);
                    var checkpoint = new HostCheckpoint {
                        id = new Guid(ReadCheckpointBytes(reader, 16)), host = new Guid(ReadCheckpointBytes(reader, 16)),
                        created = reader.ReadInt64(), ended = ReadCheckpointBool(reader),
                        epoch = reader.ReadUInt32(), hostSeed = reader.ReadInt32(),
                        layout = reader.ReadUInt32(), incomeBranch = new Guid(ReadCheckpointBytes(reader, 16)),
                        incomeCommit = reader.ReadUInt64(), incomeCumulative = reader.ReadInt64()
                    };
                    // The income branch must be set and the cumulative income non-negative;
                    // neither is covered by the encoder's header checks.
                    RequireRecovery(checkpoint.incomeBranch != Guid.Empty && checkpoint.incomeCumulative >= 0,
                        "Invalid checkpoint income ledger.");
                    // The floor takes its epoch from the checkpoint header, because the image
                    // stores it only once.
                    checkpoint.floor = new FloorDescriptor {
                        epoch = checkpoint.epoch, generation = reader.ReadInt32(),
                        seed = reader.ReadInt32(), nextIndex = reader.ReadInt32(),
                        scene = ReadCheckpointString(reader, 96), bossRushMode = reader.ReadByte(),
                        pastMode = reader.ReadByte(), arkReset = reader.ReadByte(),
                        shortcutFloor = reader.ReadByte(), firstShortcutFloor = ReadCheckpointBool(reader)
                    };
                    if (checkpoint.floor.scene == ResourcefulRatScene)
                    {
                        // ReadBytes can return fewer than six bytes at the end of the stream, so
                        // the length is checked before the solution is validated.
                        checkpoint.floor.ratSolution = reader.ReadBytes(6);
                        RequireRecovery(checkpoint.floor.ratSolution.Length == 6,
                            "Truncated resourceful rat solution.");
                        RequireRecovery(ValidRatSolution(checkpoint.floor.ratSolution), "Invalid resourceful rat solution.");
                    }
                    checkpoint.native = ReadCheckpointNativeContext(reader);
                    // The floor's rainbow flag is not stored separately; it is taken from the
                    // native context.
                    checkpoint.floor.rainbow = checkpoint.native.rainbow;
                    int count = reader.ReadByte();
                    RequireRecovery(count >= 1 && count <= 4, "Invalid checkpoint roster size.");
                    for (int index = 0; index < count; index++)
                    {
                        // Each player record is read through its length prefix, and a second
                        // record for an already-filled slot is rejected.
                        CheckpointPlayer player = DecodeCheckpointPlayer(ReadCheckpointBytes(reader, reader.ReadInt32()), refs);
                        RequireRecovery(player != null && !checkpoint.players.ContainsKey(player.slot),
                            "Invalid or duplicate checkpoint player.");
                        checkpoint.players.Add(player.slot, player);
                        byte[] stats = ReadCheckpointBytes(reader, 268);
                        // The first byte of a stats record is its slot and must match the player
                        // it follows.
                        RequireRecovery(stats[0] == player.slot, "Statistics belong to a different slot.");
                        checkpoint.stats.Add(player.slot, ReadRecoveryStatsRecord(stats, 0, refs));
                        checkpoint.lives.Add(player.slot, new CoopLife {
                            identity = player.identity, deaths = reader.ReadInt32(),
                            revivedDeaths = reader.ReadInt32(), reviveFloor = reader.ReadInt32(),
                            downed = ReadCheckpointBool(reader)
                        });
                    }
                    checkpoint.npcTransactions = ReadNpcTradeJournal(reader, refs);
                    // The suffixless form remains readable with each player's embedded equipment text.
                    if (refs.Stamped || source.Position < source.Length)
                    {
                        int statsCount = reader.ReadByte();
                        RequireRecovery(statsCount == checkpoint.stats.Count, "Invalid checkpoint equipment count.");
                        var seenOwners = new HashSet<int>();
                        for (int index = 0; index < statsCount; index++)
                        {
                            int slot = reader.ReadByte();
                            RequireRecovery(checkpoint.stats.ContainsKey(slot) && seenOwners.Add(slot), "Invalid checkpoint equipment owner.");
                            ApplyCardItemsText(checkpoint.stats[slot], refs.ReadText(reader.ReadString()));
                        }
                    }
                    else foreach (KeyValuePair<int, PlayerRunStats> stats in checkpoint.stats)
                        ApplyCardItemsText(stats.Value, checkpoint.players[stats.Key].vitals.equipText);
                    // Any leftover byte makes the image invalid.
                    RequireRecovery(source.Position == source.Length, "Unexpected host checkpoint suffix.");
                    // The received image is accepted only if it encodes again as a valid checkpoint.
                    EncodeHostCheckpoint(checkpoint, refs);
                    return checkpoint;
                }
            }
            catch (InvalidDataException) { return null; }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Hashes the current dungeon's room layout with 32-bit FNV-1a. Each room's position, size,
        /// category and name is rendered to text, and the texts are sorted and hashed in sorted
        /// order. A zero result is returned as 1, so the value is never zero.
        /// </summary>
        private static uint CheckpointLayoutHash()
        {
            var rooms = GameManager.Instance.Dungeon.data.rooms;
            // Buffers are reused across calls and grow only when the dungeon has more rooms than
            // any earlier call.
            if (layoutRoomTexts.Length < rooms.Count)
            {
                layoutRoomTexts = new LayoutRoomText[rooms.Count];
                Array.Resize(ref layoutRoomBuffers, rooms.Count);
            }
            // The current culture's negative sign is passed to the number formatting and counted
            // in the buffer size.
            string negativeSign = CultureInfo.CurrentCulture.NumberFormat.NegativeSign;
            int maximumTextCharacters = 0;
            for (int index = 0; index < rooms.Count; index++)
            {
                var room = rooms[index];
                string roomName = room.GetRoomName() ?? "";
                int category = (int)room.area.PrototypeRoomCategory;
                string categoryName = unchecked((uint)category) < (uint)layoutCategoryNames.Length ?
                    layoutCategoryNames[category] : null;
                // Upper bound on characters for four numbers, the category and the name. With a
                // one-character sign, a 6-character category and a 12-character name, it is 45 + 4
                // + 6 + 12 = 67, and a 128-character buffer is allocated.
                int requiredCharacters = 45 + negativeSign.Length * 4 +
                    (categoryName == null ? 10 + negativeSign.Length : categoryName.Length) + roomName.Length;
                LayoutRoomText text = layoutRoomBuffers[index];
                if (text == null) text = layoutRoomBuffers[index] = new LayoutRoomText();
                if (text.chars == null || text.chars.Length < requiredCharacters)
                    text.chars = new char[Math.Max(128, requiredCharacters)];
                text.length = 0;
                text.AppendNumber(room.area.basePosition.x, negativeSign);
                text.AppendNumber(room.area.basePosition.y, negativeSign);
                text.AppendNumber(room.area.dimensions.x, negativeSign);
                text.AppendNumber(room.area.dimensions.y, negativeSign);
                // An unnamed category is written as its number; a named one is followed by a comma
                // before the room name.
                if (categoryName == null)
                {
                    text.AppendNumber(category, negativeSign);
                }
                else
                {
                    text.Append(categoryName);
                    text.chars[text.length++] = ',';
                }
                text.Append(roomName);
                layoutRoomTexts[index] = text;
                maximumTextCharacters = Math.Max(maximumTextCharacters, text.length);
            }
            // Only the entries filled on this call are sorted, so stale entries past rooms.Count
            // are ignored.
            Array.Sort(layoutRoomTexts, 0, rooms.Count);
            // The scratch array is sized for the worst UTF-8 length of the longest text, so every
            // room encodes without reallocating.
            int capacity = Encoding.UTF8.GetMaxByteCount(maximumTextCharacters);
            if (layoutRoomBytes.Length < capacity) layoutRoomBytes = new byte[capacity];
            uint hash = 2166136261;
            for (int index = 0; index < rooms.Count; index++)
            {
                // Before every room after the first, the fixed byte 124 is mixed in, so room
                // boundaries affect the hash.
                if (index > 0) hash = (hash ^ 124u) * 16777619u;
                LayoutRoomText text = layoutRoomTexts[index];
                int byteCount = Encoding.UTF8.GetBytes(text.chars, 0, text.length, layoutRoomBytes, 0);
                for (int b = 0; b < byteCount; b++) hash = (hash ^ layoutRoomBytes[b]) * 16777619u;
            }
            return hash == 0 ? 1u : hash;
        }

        /// <summary>
        /// Starts a native restore of one slot from a checkpoint. It validates the session, player,
        /// assets, NPC state and character. It then records the live objects, session identifiers,
        /// floor counters and, for a client, host connection details that later checks must find
        /// unchanged.
        /// </summary>
        private CheckpointNativeRestore BeginCheckpointNativeRestore(HostCheckpoint checkpoint, byte slot)
        {
            RequireRecovery(activeCheckpointNativeRestore == null && Instance == this && recoveryRuntimeEnabled &&
                sessionStarted && GameManager.HasInstance && checkpoint != null,
                "Checkpoint restore has no current session or is already active.");
            GameManager manager = GameManager.Instance;
            PlayerController player = manager.PrimaryPlayer;
            CheckpointPlayer saved;
            RequireRecovery(player != null && player.inventory != null && player.carriedConsumables != null &&
                player.healthHaver != null && !manager.IsLoadingLevel &&
                checkpoint.players.TryGetValue(slot, out saved),
                "Checkpoint restore has no complete native player.");
            // The slot's record is read again from the dictionary; it is the same entry
            // TryGetValue found.
            saved = checkpoint.players[slot];
            ValidateHostCheckpointAssets(checkpoint);
            ValidateNpcCheckpointRestore(saved);
            // The checkpoint's character must match the native character already in play.
            RequireRecovery((byte)player.characterIdentity == saved.inventory.character,
                "Checkpoint restore has the wrong native character.");
            // The encoded image is kept so later checks can detect any change to the checkpoint's
            // contents by re-encoding and comparing bytes.
            byte[] image = EncodeHostCheckpoint(checkpoint);
            var restore = new CheckpointNativeRestore {
                manager = manager, player = player, inventory = player.inventory,
                consumables = player.carriedConsumables, health = player.healthHaver,
                dungeon = manager.Dungeon, data = manager.Dungeon == null ? null : manager.Dungeon.data,
                descriptor = currentFloorDescriptor, loading = clientLoadingFloor,
                checkpoint = checkpoint, saved = saved, wire = wireSessionId, run = runId,
                participant = participantId, epoch = sessionEpoch, binding = localOriginBinding,
                floor = myFloor, hostFloor = hostFloorCounter, followedFloor = lastFollowedFloor,
                slot = slot, client = IsClient,
                host = IsClient ? ParticipantForSlot(0) : participantId,
                checkpointId = checkpoint.id, bytes = image, connection = manualPeer, started = true
            };
            if (restore.client)
            {
                // A client also needs the host's transport in peers and the host identity in
                // remotePlayers. Their participant, binding and generation are recorded for later
                // comparison.
                RequireRecovery(peers.TryGetValue(manualPeer, out restore.transport) && restore.transport != null &&
                    remotePlayers.TryGetValue(0, out restore.identity) && restore.identity != null,
                    "Checkpoint restore has no admitted host connection.");
                restore.transportParticipant = restore.transport.participantId;
                restore.transportBinding = restore.transport.originBinding;
                restore.transportGeneration = restore.transport.connectionGeneration;
                restore.identityBinding = restore.identity.originBinding;
                restore.identityGeneration = restore.identity.connectionGeneration;
            }
            RequireRecovery(CheckpointNativeRestoreMatches(restore, true), "Checkpoint restore inputs have retired.");
            var retired = new List<PlayerController>();
            // Entries whose player object Unity reports as destroyed compare equal to null and are
            // purged first.
            foreach (PlayerController key in checkpointNativeRestores.Keys)
                if (key == null) retired.Add(key);
            foreach (PlayerController key in retired) checkpointNativeRestores.Remove(key);
            CheckpointNativeRestore previous;
            if (checkpointNativeRestores.TryGetValue(player, out previous))
            {
                // A player that already had a restore may start another only if the earlier one
                // completed without failure and targeted a different checkpoint, epoch,
                // participant or host.
                RequireRecovery(previous.completed && !previous.failed && (previous.checkpointId !=
                    restore.checkpointId || previous.epoch != restore.epoch ||
                    previous.participant != restore.participant || previous.host != restore.host),
                    "Checkpoint restore already touched this native player; an uncertain attempt cannot replay.");
                checkpointNativeRestores.Remove(player);
            }
            // Reject new recovery work rather than growing an unbounded native attempt ledger.
            RequireRecovery(checkpointNativeRestores.Count < 8,
                "Too many incomplete native checkpoint restores.");
            checkpointNativeRestores.Add(player, restore);
            activeCheckpointNativeRestore = restore;
            return restore;
        }

        /// <summary>
        /// Returns true only while everything recorded at the start of the restore still holds. It
        /// compares by reference where objects were captured, and re-encodes the checkpoint to
        /// compare its bytes. nativeContext adds floor, loading and dungeon checks; a client also
        /// rechecks the host connection.
        /// </summary>
        private bool CheckpointNativeRestoreMatches(CheckpointNativeRestore restore, bool nativeContext)
        {
            // The host path requires a pending host continuation and slot 0. The client path
            // requires a required resume and its own unchanged slot.
            if (restore == null || !restore.started || restore.failed || Instance != this || !recoveryRuntimeEnabled || !sessionStarted ||
                !GameManager.HasInstance || IsClient != restore.client || !ReferenceEquals(GameManager.Instance, restore.manager) ||
                restore.player == null || !ReferenceEquals(restore.manager.PrimaryPlayer, restore.player) ||
                !ReferenceEquals(restore.player.inventory, restore.inventory) ||
                !ReferenceEquals(restore.player.carriedConsumables, restore.consumables) ||
                !ReferenceEquals(restore.player.healthHaver, restore.health) ||
                wireSessionId != restore.wire || runId != restore.run || participantId != restore.participant ||
                sessionEpoch != restore.epoch || localOriginBinding != restore.binding ||
                !ReferenceEquals(restore.client ? clientHostCheckpoint : continuingHostCheckpoint, restore.checkpoint) ||
                (restore.client ? !clientHostResumeRequired || mySlot != restore.slot : !hostContinuationPending || restore.slot != 0))
                return false;
            CheckpointPlayer current;
            // Even a same-reference checkpoint fails if it has ended or its encoding no longer
            // matches the stored bytes.
            if (!restore.checkpoint.players.TryGetValue(restore.slot, out current) ||
                !ReferenceEquals(current, restore.saved) || restore.checkpoint.id == Guid.Empty ||
                restore.checkpoint.id != restore.checkpointId || restore.checkpoint.ended ||
                restore.checkpoint.epoch != restore.epoch || restore.checkpoint.host != restore.host ||
                current.identity != restore.participant || current.slot != restore.slot ||
                !RecoveryBytesSame(EncodeHostCheckpoint(restore.checkpoint), restore.bytes))
                return false;
            if (nativeContext && (restore.manager.IsLoadingLevel ||
                myFloor != restore.floor || hostFloorCounter != restore.hostFloor ||
                lastFollowedFloor != restore.followedFloor ||
                !ReferenceEquals(currentFloorDescriptor, restore.descriptor) ||
                !ReferenceEquals(clientLoadingFloor, restore.loading) ||
                !ReferenceEquals(restore.manager.Dungeon, restore.dungeon) ||
                !ReferenceEquals(restore.manager.Dungeon == null ? null : restore.manager.Dungeon.data, restore.data)))
                return false;
            if (!restore.client) return true;
            Peer transport;
            // Both the peer-table entry and the remotePlayers entry for slot 0 must be the same
            // objects as at the start, on the same connection handle. Their generations and
            // bindings must be unchanged and the host identity still admitted.
            return manualPeer.Equals(restore.connection) && ParticipantForSlot(0) == restore.host &&
                peers.TryGetValue(restore.connection, out transport) && ReferenceEquals(transport, restore.transport) &&
                transport != null && transport.handle.Equals(restore.connection) && transport.assignedSlot == 0 &&
                transport.participantId == restore.transportParticipant && transport.originBinding == restore.transportBinding &&
                transport.connectionGeneration == restore.transportGeneration &&
                remotePlayers.TryGetValue(0, out transport) && ReferenceEquals(transport, restore.identity) &&
                transport != null && transport.handle.Equals(restore.connection) && transport.assignedSlot == 0 &&
                transport.participantId == restore.host && transport.originBinding == restore.identityBinding &&
                transport.connectionGeneration == restore.identityGeneration &&
                RemoteIdentityAdmitted(0, restore.identityBinding, transport);
        }

        /// <summary>
        /// Throws unless this restore is the active one and its recorded inputs still match. Each
        /// restore step can call it to stop once the session or native objects move on.
        /// </summary>
        private void RequireCheckpointNativeRestore(CheckpointNativeRestore restore, bool nativeContext)
        {
            RequireRecovery(ReferenceEquals(activeCheckpointNativeRestore, restore) &&
                CheckpointNativeRestoreMatches(restore, nativeContext),
                "Checkpoint native restore owner or inputs retired.");
        }
    }
}
