/*
 * Saves and restores the client's recovery journal, which holds identity, session, floor,
 * position, wallet watermark, inventory, vitals, pending drops and NPC progress, so a client can
 * take back its slot. CaptureClientJournal builds a journal from live state and rejects it if the
 * wallet or session moved during capture. EncodeClientJournal validates and writes a fixed binary
 * order that DecodeClientJournal reads back in the same order before validating again. The
 * handshake completion, the deferred receive queue and the pickup-ref translators build on the
 * same state. Cached scene and challenge-mode lookups are reset by scene loads and Harmony hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Dungeonator;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Finishes a matching recovery handshake for the requested player, at most once per
        /// player. Any failure is turned into a recovery error rather than thrown. If the failure
        /// comes after the completion has started, the player is left frozen and invulnerable.
        /// </summary>
        private void CompleteClientRecoveryHandshake(byte[] packet, PeerHandle source)
        {
            // The active flag blocks re-entry, so a handshake that arrives while a completion is
            // running is dropped and not nested.
            if (clientRecoveryCompletionActive || !ClientRecoveryHandshakeMatches(packet, source)) return;
            clientRecoveryCompletionActive = true;
            ClientRecoveryCompletion completion = null;
            try
            {
                // Later steps read from this private copy of the packet.
                byte[] body = (byte[])packet.Clone();
                PlayerController requested = clientRecoveryHandshake.player;
                // One completion is allowed per player, so a second acknowledgement for the same
                // player throws here and ends in the catch.
                RequireRecovery(!clientRecoveryCompletions.ContainsKey(requested), "This native recovery completion cannot be replayed.");
                List<PlayerController> released = new List<PlayerController>();
                // Entries for destroyed players compare equal to null under Unity's overloaded
                // operator. They are gathered into a list first, because removing keys while
                // enumerating a Dictionary throws.
                foreach (PlayerController key in clientRecoveryCompletions.Keys)
                    if ((UnityEngine.Object)key == (UnityEngine.Object)null) released.Add(key);
                foreach (PlayerController key in released) clientRecoveryCompletions.Remove(key);
                // With released players purged, at most eight live completions may exist, so a
                // ninth is rejected.
                RequireRecovery(clientRecoveryCompletions.Count < 8, "Recovery completion capacity exhausted.");
                completion = CaptureClientRecoveryCompletion(body);
                RequireClientRecoveryCompletion(completion);
                clientRecoveryCompletions.Add(requested, completion);
                // Started is set only after registration, so the catch knows protection is needed
                // once the player has been touched.
                completion.started = true;
                // The vitals core record is read from offset 40 of the copied packet body.
                ApplyClientRecoveryCompletion(completion, ReadVitalsCoreRecord(body, 40));
                PublishClientRecoveryCompletion(completion);
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                // Only a completion that started but never finished gets protection. Each
                // protective step revalidates the completion first, and the failed flag is set in
                // finally whether or not protection succeeded.
                if (completion != null && completion.started && !completion.completed)
                {
                    try
                    {
                        RequireClientRecoveryCompletion(completion);
                        completion.player.SetInputOverride(RecoveryInput);
                        RequireClientRecoveryCompletion(completion);
                        completion.health.PreventAllDamage = true;
                    }
                    catch (Exception protect) { message += "; recovery protection: " + protect.Message; }
                    finally { completion.failed = true; }
                }
                // Any protection error is appended, so the recovery error carries both messages.
                SetRecoveryError("Recovery acknowledgement remains blocked: " + message);
            }
            finally { clientRecoveryCompletionActive = false; }
            // Persistence and logging happen after the finally has cleared the active flag, and
            // only when the completion reports completed.
            if (completion != null && completion.completed)
            {
                PersistClientRecovery();
                LogBoth("Client recovery acknowledged; original slot " + mySlot + " is playable.");
            }
        }
        /// <summary>
        /// Returns the saved active-item ordinal only when the available journal belongs to this
        /// participant, epoch, slot and current host. Otherwise it returns 0.
        /// </summary>
        private uint DurableActiveItemOrdinal()
        {
            ClientRecoveryJournal journal = availableClientJournal;
            if (journal == null || journal.identity != participantId || journal.epoch != sessionEpoch
                || journal.slot != mySlot || journal.host != ParticipantForSlot(0)) return 0;
            return journal.activeItemUseOrdinal;
        }
        /// <summary>
        /// Picks the ordinal to save in a new journal, so a reloaded client never reuses an ordinal
        /// it may already have sent.
        /// </summary>
        private uint CaptureActiveItemOrdinalReservation()
        {
            uint durable = DurableActiveItemOrdinal();
            // If the saved value is ahead of the live counter by more than UntoleratedDropLimit,
            // the saved reservation is kept.
            if (durable > activeItemUseOrdinal && durable - activeItemUseOrdinal > UntoleratedDropLimit) return durable;
            // Otherwise it reserves 128 past the live counter, computed in ulong and clamped. For
            // example, a counter of 4294967200 would give 4294967328 and is clamped to 4294967295.
            return (uint)Math.Min(4294967295UL, activeItemUseOrdinal + 128UL);
        }

        /// <summary>
        /// Throws through RequireRecovery on the first broken rule. It is called both before
        /// encoding and after decoding, so both directions enforce the same limits.
        /// </summary>
        private static void ValidateClientJournal(ClientRecoveryJournal journal)
        {
            // Client slots run 1 to 3, and the host must be a distinct non-empty id. The
            // squared-magnitude bound keeps the position within 100000 units of the origin.
            RequireRecovery(journal != null && journal.identity != Guid.Empty && journal.host != Guid.Empty
                && journal.identity != journal.host && journal.slot > 0 && journal.slot <= 3
                && (int)journal.nativeSaveSlot >= 0
                && (int)journal.nativeSaveSlot <= 3
                && journal.epoch != 0 && journal.floor > 0 && journal.floor <= TrapOwnerFamily
                && journal.nextDrop > 0 && journal.nextDrop < int.MaxValue
                && IsFinite(journal.position.x) && IsFinite(journal.position.y)
                && journal.position.sqrMagnitude < 10000000000.0f, "Invalid client recovery identity or world.");
            IPEndPoint parsedAddress;
            // The address must fit the 64-byte limit that the one-byte length prefix in the
            // encoding relies on. It must parse as a connect target (default port 7777) or be a
            // Steam peer address.
            RequireRecovery(journal.address != null && journal.address.Length <= 64
                && (ParseConnectTarget(journal.address, 7777, out parsedAddress)
                    || SteamJoinTargets.IsSteamPeerAddress(journal.address)), "Invalid recovery host address.");
            RequireRecovery(journal.grants.Count <= PickupGrantJournalCapacity && journal.drops.Count <= 256
                && journal.vitals != null, "Invalid recovery operation ledger.");
            // The income watermark needs a non-empty branch and a non-negative cumulative total,
            // and the decoder checks the same rule early.
            RequireRecovery(journal.incomeBranch != Guid.Empty && journal.incomeCumulative >= 0,
                "Invalid recovery income watermark.");
            ValidateNpcContributionJournal(journal);
            NpcTradeCodec.ValidateOwner(journal.npcTransactions, journal.identity, journal.epoch, journal.floor);
            ValidateCrestRecovery(journal.crest, journal.inventory, journal.identity, journal.epoch, journal.floor);
            // A crest record is accepted only together with a world sequence value.
            RequireRecovery(journal.crest == null || journal.gunSoulWorldSequence.HasValue,
                "Crest recovery requires the preceding world watermark.");
            RequireRecovery(journal.ox == null || NpcOxSourceWire.Valid(journal.ox), "Invalid Ox progress.");
            // The vitals are written into a 104-byte record and read back, so every range check
            // inside ReadVitalsRecord applies to the journal's vitals too.
            byte[] vitalsBytes = new byte[104];
            WriteVitalsRecord(vitalsBytes, 0, journal.slot, journal.vitals, null);
            RequireRecovery(ReadVitalsRecord(vitalsBytes, 0) != null, "Invalid recovery life counters.");
            // This tracks the drop operation ids already seen, so a repeated id fails validation.
            HashSet<int> seen = new HashSet<int>();
            foreach (int id in journal.grants) RequireRecovery(id > 0, "Invalid completed pickup id.");
            foreach (RecoveryDrop drop in journal.drops)
            {
                // Each pending drop must be a complete packet of at most 1200 bytes with the
                // expected bytes at offsets 4 and 40. It must also carry this epoch at offset 8,
                // zero at offset 6, its own operation at 44 and this identity at 60, with an
                // operation id below nextDrop.
                RequireRecovery(drop.operation > 0 && drop.operation < journal.nextDrop && seen.Add(drop.operation)
                    && drop.packet != null && drop.packet.Length <= 1200 && IsCompletePacket(drop.packet)
                    && drop.packet[4] == 15 && drop.packet[40] == 80
                    && BitConverter.ToUInt32(drop.packet, 8) == journal.epoch && BitConverter.ToUInt16(drop.packet, 6) == 0
                    && BitConverter.ToInt32(drop.packet, 44) == drop.operation
                    && ReadParticipantId(drop.packet, 60) == journal.identity, "Invalid pending recovery drop.");
                // The bytes after the first 36 are parsed as a pickup message, whose kind, flag
                // bit and floor field must be in range.
                byte[] state = new byte[drop.packet.Length - 36];
                Array.Copy(drop.packet, 36, state, 0, state.Length);
                int recordLength;
                Vector2 position;
                PickupState value = ReadPickupMessage(state, out recordLength, out position);
                RequireRecovery(value != null && value.kind <= 3 && (value.flags & 1) != 0
                    && BitConverter.ToUInt16(state, 5) > 0 && BitConverter.ToUInt16(state, 5) <= journal.floor, "Invalid recovery escrow state.");
            }
        }
        /// <summary>
        /// Produces the persisted journal bytes. The write order here is the read order in
        /// DecodeClientJournal, so both must change together.
        /// </summary>
        private static byte[] EncodeClientJournal(ClientRecoveryJournal journal)
        {
            // Validation runs first, so an invalid journal is never encoded, and the single-byte
            // address length and ushort drop count cannot overflow.
            ValidateClientJournal(journal);
            byte[] address = Encoding.ASCII.GetBytes(journal.address);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // The refs header comes first, and the inventory is encoded through the same refs
                // that later translate equipment text and NPC sections.
                RecoveryPickupRefs refs = RecoveryPickupRefs.WriteHeader(writer);
                byte[] inventory = EncodeRecoveryInventory(journal.inventory, refs);
                writer.Write(journal.identity.ToByteArray());
                writer.Write(journal.host.ToByteArray());
                writer.Write(journal.slot);
                writer.Write((byte)journal.nativeSaveSlot);
                writer.Write(journal.ended);
                writer.Write(journal.epoch);
                writer.Write(journal.floor);
                writer.Write(journal.position.x);
                writer.Write(journal.position.y);
                writer.Write(journal.hitSequence);
                writer.Write(journal.nextDrop);
                writer.Write(journal.incomeBranch.ToByteArray());
                writer.Write(journal.incomeCommit);
                writer.Write(journal.incomeCumulative);
                // The address length is written as one byte, which is safe because validation
                // capped it at 64.
                writer.Write((byte)address.Length);
                writer.Write(address);
                writer.Write(inventory.Length);
                writer.Write(inventory);
                // Vitals are a fixed 104-byte record, and their equipment text is written in its
                // refs-translated form.
                byte[] vitals = new byte[104];
                string equipText = refs.WriteText(journal.vitals.equipText);
                WriteVitalsRecord(vitals, 0, journal.slot, journal.vitals, equipText);
                writer.Write(vitals);
                writer.Write(journal.grants.Count);
                // Grants are written in sorted order, so the same set of ids always produces the
                // same bytes.
                List<int> sortedGrants = new List<int>(journal.grants);
                sortedGrants.Sort();
                foreach (int id in sortedGrants) writer.Write(id);
                writer.Write((ushort)journal.drops.Count);
                foreach (RecoveryDrop drop in journal.drops)
                {
                    writer.Write(drop.operation);
                    writer.Write(drop.rejected);
                    writer.Write((ushort)drop.packet.Length);
                    writer.Write(drop.packet);
                }
                WriteNpcContributions(writer, journal.npcContributions, refs);
                WriteNpcTradeJournal(writer, journal.npcTransactions, refs);
                WriteNpcJailRecovery(writer, journal.jail);
                WriteNpcGunslingTasks(writer, journal.gunslingTasks, refs);
                WriteNpcOxProgress(writer, journal.ox);
                WriteGunSoulRecovery(writer, journal.gunSoul, refs);
                WriteNpcShopRecovery(writer, journal.shop, refs);
                WriteNpcWinchesterGames(writer, journal.npcWinchesterGames, refs);
                // A missing world sequence is written as 0, so such a journal decodes with the
                // value 0 rather than null.
                writer.Write(journal.gunSoulWorldSequence ?? 0u);
                WriteCrestRecovery(writer, journal.crest);
                // The translated equipment text is also written as a trailing string, which
                // ReadRecoveryEquipmentText reads back.
                writer.Write(equipText);
                // The active-item suffix is written only for a non-zero ordinal, after a fixed
                // marker. The decoder reads it only when bytes remain.
                if (journal.activeItemUseOrdinal != 0)
                {
                    writer.Write(827279681u);
                    writer.Write(journal.activeItemUseOrdinal);
                }
                // Encoded journals are capped at 1 MiB, the same limit the decoder applies to its
                // input.
                RequireRecovery(stream.Length <= 1048576, "Client recovery journal is too large.");
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Returns null for oversized or malformed payloads instead of throwing. Truncated reads
        /// (EndOfStreamException is an IOException), bad Guid lengths (ArgumentException) and
        /// InvalidDataException all become null.
        /// </summary>
        private static ClientRecoveryJournal DecodeClientJournal(byte[] payload)
        {
            if (payload == null || payload.Length > 1048576) return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(payload, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    RecoveryPickupRefs refs = RecoveryPickupRefs.ReadHeader(reader);
                    ClientRecoveryJournal journal = new ClientRecoveryJournal();
                    // ReadBytes returns fewer bytes at the end of the stream, and the Guid
                    // constructor then throws ArgumentException, which yields null.
                    journal.identity = new Guid(reader.ReadBytes(16));
                    journal.host = new Guid(reader.ReadBytes(16));
                    journal.slot = reader.ReadByte();
                    journal.nativeSaveSlot = (SaveManager.SaveSlot)reader.ReadByte();
                    byte ended = reader.ReadByte();
                    // Flag bytes must be exactly 0 or 1, so stray values are rejected instead of
                    // being read as true.
                    RequireRecovery(ended <= 1, "Invalid ended flag.");
                    journal.ended = ended != 0;
                    journal.epoch = reader.ReadUInt32();
                    journal.floor = reader.ReadInt32();
                    journal.position = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    journal.hitSequence = reader.ReadUInt32();
                    journal.nextDrop = reader.ReadInt32();
                    journal.incomeBranch = new Guid(reader.ReadBytes(16));
                    journal.incomeCommit = reader.ReadUInt64();
                    journal.incomeCumulative = reader.ReadInt64();
                    RequireRecovery(journal.incomeBranch != Guid.Empty && journal.incomeCumulative >= 0,
                        "Invalid recovery income watermark.");
                    int length = reader.ReadByte();
                    RequireRecovery(length > 0 && length <= 64, "Invalid recovery address length.");
                    journal.address = Encoding.ASCII.GetString(reader.ReadBytes(length));
                    length = reader.ReadInt32();
                    // The inventory length is bounded by the bytes left, so a corrupt length
                    // cannot drive a huge or short read.
                    RequireRecovery(length > 0 && length <= 1048576 && length <= stream.Length - stream.Position,
                        "Invalid recovery inventory length.");
                    journal.inventory = DecodeRecoveryInventory(reader.ReadBytes(length), refs);
                    RequireRecovery(journal.inventory != null, "Invalid recovery inventory payload.");
                    byte[] vitals = reader.ReadBytes(104);
                    RequireRecovery(vitals.Length == 104,
                        "Truncated recovery life counters.");
                    journal.vitals = ReadRecoveryVitalsRecord(vitals, 0, refs);
                    RequireRecovery(journal.vitals != null, "Invalid recovery life counters.");
                    int count = reader.ReadInt32();
                    // The grant count must fit the remaining bytes at four per id as well as the
                    // journal capacity.
                    RequireRecovery(count >= 0 && count <= PickupGrantJournalCapacity && count <= (stream.Length - stream.Position) / 4,
                        "Invalid recovery grant count.");
                    // HashSet.Add returns false for an id already present, so duplicate grants
                    // reject the payload.
                    for (int i = 0; i < count; i++) RequireRecovery(journal.grants.Add(reader.ReadInt32()),
                        "Duplicate recovery grant id.");
                    count = reader.ReadUInt16();
                    RequireRecovery(count <= 256, "Too many pending recovery drops.");
                    for (int i = 0; i < count; i++)
                    {
                        RecoveryDrop drop = new RecoveryDrop();
                        drop.operation = reader.ReadInt32();
                        byte rejected = reader.ReadByte();
                        RequireRecovery(rejected <= 1, "Invalid recovery rejection flag.");
                        drop.rejected = rejected == 1;
                        length = reader.ReadUInt16();
                        // Each drop packet must be 107 to 1200 bytes. Its content is checked later
                        // by ValidateClientJournal.
                        RequireRecovery(length >= 107 && length <= 1200,
                            "Invalid recovery drop size.");
                        drop.packet = reader.ReadBytes(length);
                        journal.drops.Add(drop);
                    }
                    journal.npcContributions.AddRange(ReadNpcContributions(reader, refs));
                    journal.npcTransactions = ReadNpcTradeJournal(reader, refs);
                    // Jail, shop and world-sequence sections are read only when bytes remain, so a
                    // payload that stops before them leaves those fields unset.
                    if (stream.Position < stream.Length) journal.jail = ReadNpcJailRecovery(reader);
                    journal.gunslingTasks = ReadNpcGunslingTasks(reader, journal.inventory, refs);
                    journal.ox = ReadNpcOxProgress(reader);
                    journal.gunSoul = ReadGunSoulRecovery(reader, refs);
                    if (stream.Position < stream.Length) journal.shop = ReadNpcShopRecovery(reader, refs);
                    journal.npcWinchesterGames = ReadNpcWinchesterGames(reader, journal.inventory, refs);
                    if (stream.Position < stream.Length) journal.gunSoulWorldSequence = reader.ReadUInt32();
                    journal.crest = ReadCrestRecovery(reader);
                    // Equipment text is read after all other sections, replacing the text that
                    // came inside the vitals record.
                    journal.vitals.equipText = ReadRecoveryEquipmentText(reader, journal.inventory, refs);
                    if (stream.Position < stream.Length)
                    {
                        // Any leftover bytes must begin with the active-item marker, otherwise the
                        // payload is rejected.
                        RequireRecovery(reader.ReadUInt32() == 827279681u,
                            "Invalid active item journal suffix.");
                        journal.activeItemUseOrdinal = reader.ReadUInt32();
                    }
                    // Any bytes after the last section reject the payload.
                    RequireRecovery(stream.Position == stream.Length, "Unexpected recovery journal suffix.");
                    ValidateClientJournal(journal);
                    return journal;
                }
            }
            catch (InvalidDataException) { return null; }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
        }
        /// <summary>
        /// Builds a journal from live client state. It notes the wallet, session and currency
        /// values first and re-checks them all at the end, so a snapshot taken while any of them
        /// changed throws instead of being returned.
        /// </summary>
        private ClientRecoveryJournal CaptureClientJournal()
        {
            // The teleporter position is ticked first, so the pending position read below is
            // current.
            TickTeleporterJournalPosition();
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            RequireRecovery(player != null && player.carriedConsumables != null,
                "Native wallet is not ready to save.");
            PlayerConsumables consumables = player.carriedConsumables;
            int expectedCurrency = consumables.Currency;
            WalletApplication wallet = LocalWallet();
            Guid expectedBranch = wallet.BranchId;
            Guid expectedSession = wireSessionId;
            Guid expectedRun = runId;
            ulong expectedCommit = wallet.InMemoryAppliedCommit;
            long expectedEarned = wallet.InMemoryAppliedEarned;
            uint expectedWalletRevision = wallet.WalletRevision;
            ClientRecoveryJournal journal = new ClientRecoveryJournal();
            journal.identity = participantId;
            journal.host = ParticipantForSlot(0);
            journal.slot = mySlot;
            journal.nativeSaveSlot = SaveManager.CurrentSaveSlot;
            journal.epoch = sessionEpoch;
            journal.floor = myFloor;
            journal.address = ConnectionText(manualPeer);
            journal.position = player.transform.position;
            // A pending teleporter position replaces the transform position.
            if (pendingTeleporterJournalPosition != null) journal.position = pendingTeleporterJournalPosition.snapshot.position;
            // The crest record comes out of the same inventory capture, so the two stay
            // consistent.
            journal.inventory = CaptureCrestRecoveryInventory(player, out journal.crest);
            journal.gunSoul = CaptureGunSoulRecovery(player, CaptureGunSoulPersonalSequence());
            journal.gunSoulWorldSequence = gunSoulCompletedSequence;
            journal.jail = CaptureNpcJailRecovery(player);
            journal.ox = CaptureNpcOxProgress();
            journal.shop = CaptureNpcShopRecovery(player);
            journal.npcContributions.AddRange(CaptureNpcContributions(journal.inventory));
            journal.npcTransactions = CaptureLocalNpcTrades();
            journal.gunslingTasks = CaptureNpcGunslingTasks(player);
            journal.npcWinchesterGames = CaptureNpcWinchesterGames(player);
            journal.ended = settlementFinalized;
            journal.hitSequence = nextHitSequence;
            journal.nextDrop = nextDropId;
            // The active-item ordinal is a reservation ahead of the live counter, not the counter
            // itself.
            journal.activeItemUseOrdinal = CaptureActiveItemOrdinalReservation();
            journal.incomeBranch = expectedBranch;
            journal.incomeCommit = expectedCommit;
            journal.incomeCumulative = expectedEarned;
            // The live vitals go through a write/read round trip to get a validated copy. The
            // sequence in bytes 4 to 7 is forced to at least 1 before reading.
            byte[] vitalsBytes = new byte[104];
            WriteVitalsRecord(vitalsBytes, 0, mySlot, localVitals, null);
            Array.Copy(BitConverter.GetBytes(Math.Max(1u, localVitals.sequence)), 0, vitalsBytes, 4, 4);
            journal.vitals = ReadVitalsRecord(vitalsBytes, 0);
            RequireRecovery(journal.vitals != null, "Native life counters are not ready to save.");
            journal.vitals.equipText = localVitals.equipText;
            // Health, maximum and armor then come from the live health component rather than the
            // cached vitals.
            journal.vitals.health = player.healthHaver.GetCurrentHealth();
            journal.vitals.maximum = player.healthHaver.GetMaxHealth();
            journal.vitals.armor = player.healthHaver.Armor;
            // Bit 1 marks downed or dead, and bit 4 (clone waiting) is set only together with bit
            // 1. Bit 32 marks a waiting gun soul, so a downed player with a waiting clone gets
            // flags 5.
            journal.vitals.flags = (byte)(localDowned || player.healthHaver.IsDead ? 1 : 0);
            if ((journal.vitals.flags & 1) != 0 && localCloneWaiting) journal.vitals.flags |= 4;
            if (journal.gunSoul.waiting) journal.vitals.flags |= 32;
            foreach (int id in completedPickupGrants) journal.grants.Add(id);
            // Heart-storage drops are left out. Packets are cloned, so later changes to pending
            // drops do not alter the saved journal.
            foreach (KeyValuePair<int, PendingDrop> pair in pendingDrops)
                if (!IsHeartStorageDrop(pair.Value.state))
                    journal.drops.Add(new RecoveryDrop { operation = pair.Key, packet = (byte[])pair.Value.packet.Clone(), rejected = pair.Value.rejected });
            // This is the final consistency check against the values noted at the start. Any
            // mismatch discards the snapshot.
            RequireRecovery(object.ReferenceEquals(Instance, this) && IsClient && sessionStarted && GameManager.Instance != null
                && object.ReferenceEquals(GameManager.Instance.PrimaryPlayer, player) && object.ReferenceEquals(player.carriedConsumables, consumables)
                && object.ReferenceEquals(LocalWallet(), wallet) && wireSessionId == expectedSession && runId == expectedRun
                && participantId == journal.identity && ParticipantForSlot(0) == journal.host && mySlot == journal.slot
                && sessionEpoch == journal.epoch && myFloor == journal.floor && wallet.BranchId == expectedBranch
                && wallet.WalletRevision == expectedWalletRevision && wallet.InMemoryAppliedCommit == expectedCommit
                && wallet.InMemoryAppliedEarned == expectedEarned && journal.inventory.currency == expectedCurrency
                && consumables.Currency == expectedCurrency, "Recovery wallet changed during snapshot capture.");
            return journal;
        }
        /// <summary>
        /// Checks that the saved inventory assets and every escrowed drop pickup exist in the
        /// pickup database with the expected equipment kind. The drops are assumed to be already
        /// validated, so their packets are longer than 36 bytes.
        /// </summary>
        private static void ValidateClientRecoveryAssets(ClientRecoveryJournal journal)
        {
            ValidateRecoveryAssets(journal.inventory);
            foreach (RecoveryDrop drop in journal.drops)
            {
                byte[] body = new byte[drop.packet.Length - 36];
                Array.Copy(drop.packet, 36, body, 0, body.Length);
                int length;
                Vector2 pickupPosition;
                PickupState value = ReadPickupMessage(body, out length, out pickupPosition);
                PickupObject pickup = value == null ? null : PickupObjectDatabase.GetById(value.pickupId);
                RequireRecovery(pickup != null && EquipmentKind(pickup) == value.kind, "Missing recovery escrow asset.");
            }
        }
        private void RestoreClientJournal(ClientRecoveryJournal journal)
        {
            RestoreClientJournalTransaction(journal);
        }
        /// <summary>
        /// Without refs this is plain pickup encoding. With refs, pickup and Metronome gun ids are
        /// written in their refs-translated form.
        /// </summary>
        private static byte[] EncodeRecoveryPickupState(PickupState state, RecoveryPickupRefs refs)
        {
            if (refs == null || state == null) return EncodePickupState(state);
            int gunId; Type subclass;
            RequireRecovery(TryMetronomeGun(state, out gunId, out subclass, null), "Invalid saved Metronome gun link.");
            // The gun id is translated with kind 1, and a negative id means there is no linked gun
            // and stays as it is.
            if (gunId >= 0) gunId = refs.WriteId(gunId, 1);
            byte[] bytes = EncodePickupStateCore(state, null, refs.StoreId, gunId);
            // Bit 0x40 of byte 3 records a non-MetronomeItem subclass with a stored gun id of at
            // least 824. The decoder requires the bit to match the same test on the stored id.
            if (subclass != typeof(MetronomeItem) && gunId >= 824) bytes[3] |= 0x40;
            return bytes;
        }
        /// <summary>
        /// Reverses EncodeRecoveryPickupState. Ids are translated back from refs form, and the
        /// Metronome qualifier bit must agree with the decoded link.
        /// </summary>
        private static PickupState DecodeRecoveryPickupState(byte[] bytes, RecoveryPickupRefs refs)
        {
            PickupState state = DecodePickupStateCore(bytes, 0, bytes.Length, null, refs != null);
            if (refs == null || state == null) return state;
            state.pickupId = refs.ReadId(state.pickupId, state.kind);
            for (int i = 0; i < state.mergedGunIds.Count; i++)
                state.mergedGunIds[i] = refs.ReadId(state.mergedGunIds[i], 1);
            int gunId; Type subclass;
            // The link check runs on the id still in stored form, matching the encoder, which
            // tested the already translated id.
            RequireRecovery(TryMetronomeGun(state, out gunId, out subclass, null), "Invalid saved Metronome gun link.");
            bool qualified = (bytes[3] & 0x40) != 0;
            RequireRecovery(qualified == (subclass != typeof(MetronomeItem) && gunId >= 824),
                "Unrecognized saved Metronome subclass gun link.");
            // The linked gun id kept in extra[0] is translated back only after the qualifier
            // check.
            if (gunId >= 0) state.extra[0] = refs.ReadId(gunId, 1);
            return state;
        }
        /// <summary>
        /// Packets from unknown sources are dropped. Each queued item remembers the session, epoch,
        /// binding, floor and role at arrival, so stale work can be recognized later.
        /// </summary>
        private void QueueRecoveryReceive(byte[] packet, PeerHandle source)
        {
            Peer peer;
            if (!peers.TryGetValue(source, out peer)) return;
            recoveryReceiveQueue.Enqueue(new RecoveryReceiveWork { packet = packet, source = source, peer = peer,
                wire = wireSessionId, epoch = sessionEpoch, binding = currentEnvelopeBinding,
                floor = IsClient ? myFloor : hostFloorCounter, client = IsClient });
        }
        /// <summary>
        /// Processes at most the items queued when the tick started, so work added during handling
        /// waits for the next tick.
        /// </summary>
        private void TickRecoveryReceive()
        {
            int budget = recoveryReceiveQueue.Count;
            while (budget-- > 0 && recoveryReceiveQueue.Count > 0)
            {
                RecoveryReceiveWork work = recoveryReceiveQueue.Dequeue();
                Peer current;
                // Work is discarded if the session stopped, the role flipped, the wire session or
                // epoch changed, or the peer entry was replaced.
                if (!sessionStarted || work.client != IsClient || work.wire != wireSessionId || work.epoch != sessionEpoch
                    || !peers.TryGetValue(work.source, out current) || !object.ReferenceEquals(current, work.peer)) continue;
                // On the host the origin binding must still match, and on a client the packet must
                // come from the configured peer.
                if (!IsClient && current.originBinding != work.binding) continue;
                if (IsClient && !manualPeer.Equals(work.source)) continue;
                // Messages with scope 2 are also dropped if the floor changed since they were
                // queued.
                if (WireProtocol.ScopeOf(work.packet[4]) == 2 &&
                    work.floor != (IsClient ? myFloor : hostFloorCounter)) continue;
                uint previous = currentEnvelopeBinding;
                // The binding of arrival is installed while the handler runs and restored in
                // finally, even if the handler throws.
                currentEnvelopeBinding = work.binding;
                try
                {
                    switch (work.packet[4])
                    {
                        case 179: ProcessReceivedNpcTradeRequest(work.packet, work.source); break;
                        case 180: ProcessReceivedNpcTradeReply(work.packet); break;
                        case 108: ProcessReceivedCrestOffering(work.packet, work.source); break;
                        case 106: ProcessReceivedNpcOxSource(work.packet); break;
                        // Type 107 is accepted without action, and unlisted types are ignored.
                        case 107: break;
                    }
                }
                finally { currentEnvelopeBinding = previous; }
            }
        }
        /// <summary>
        /// Reads a vitals record and translates its equipment text back through refs. Callers must
        /// pass non-null refs.
        /// </summary>
        private static PlayerVitals ReadRecoveryVitalsRecord(byte[] bytes, int offset, RecoveryPickupRefs refs)
        {
            PlayerVitals vitals = ReadVitalsRecord(bytes, offset);
            if (vitals != null) vitals.equipText = refs.ReadText(vitals.equipText);
            return vitals;
        }
        private static string ReadRecoveryEquipmentText(BinaryReader reader, RecoveryInventory inventory, RecoveryPickupRefs refs)
        {
            // Text is read from the stream when the refs header is stamped or bytes remain.
            // Otherwise it is rebuilt from the inventory's card items.
            if (refs.Stamped || reader.BaseStream.Position < reader.BaseStream.Length)
                return refs.ReadText(reader.ReadString());
            return CardItemsText(RecoveryInventoryItems(inventory));
        }
        /// <summary>
        /// Writes run stats with card ids and text in refs form, and returns the translated text
        /// for the caller's use.
        /// </summary>
        private string WriteRecoveryStatsRecord(byte[] bytes, int offset, int slot, PlayerRunStats stats, RecoveryPickupRefs refs)
        {
            string text = refs.WriteText(stats.cardItemsText);
            WriteRunStatsRecord(bytes, offset, slot, stats, false, text, refs.StoreCardId);
            return text;
        }
        /// <summary>
        /// Reverses WriteRecoveryStatsRecord by translating each card id and the text back through
        /// refs.
        /// </summary>
        private static PlayerRunStats ReadRecoveryStatsRecord(byte[] bytes, int offset, RecoveryPickupRefs refs)
        {
            PlayerRunStats stats = ReadRunStatsRecord(bytes, offset, false);
            if (stats != null)
            {
                for (int i = 0; i < stats.cardItems.Count; i++) stats.cardItems[i] = refs.ReadCardId(stats.cardItems[i]);
                stats.cardItemsText = refs.ReadText(stats.cardItemsText);
            }
            return stats;
        }
        /// <summary>
        /// Returns floor scenes cached per Dungeon object. The sceneLoaded handler is attached only
        /// once.
        /// </summary>
        private static FloorScenes CurrentRecoveryScenes()
        {
            if (!recoverySceneEventsBound)
            {
                SceneManager.sceneLoaded += RecoveryScenesLoaded;
                recoverySceneEventsBound = true;
            }
            Dungeon dungeon = GameManager.Instance.Dungeon;
            // Any scene load clears the cached dungeon, so the next call rebuilds the scenes even
            // for the same Dungeon object.
            if (recoverySceneDungeon != dungeon)
            {
                recoveryScenes = new FloorScenes(dungeon);
                recoverySceneDungeon = dungeon;
            }
            return recoveryScenes;
        }
        private static void RecoveryScenesLoaded(Scene scene, LoadSceneMode mode)
        {
            recoverySceneDungeon = null;
        }
        /// <summary>
        /// Skips the ChallengeManager lookup when the mode is known to be None and no setter call
        /// is in progress.
        /// </summary>
        private static int CaptureRecoveryChallengeMode()
        {
            if (recoveryChallengeNoneKnown && recoveryChallengeChangeDepth == 0) return 0;
            ChallengeModeType type = ChallengeManager.ChallengeModeType;
            // The None result is cached only while no setter is running, so reads during a change
            // are always fresh.
            recoveryChallengeNoneKnown = recoveryChallengeChangeDepth == 0 && type == ChallengeModeType.None;
            return (int)type;
        }
        private static void InvalidateRecoveryChallengeMode()
        {
            recoveryChallengeNoneKnown = false;
        }
        private static void RecoveryChallengeSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            InvalidateRecoveryChallengeMode();
        }
        /// <summary>
        /// Harmony runs this finalizer whether or not the setter threw. Returning the incoming
        /// exception keeps the original outcome.
        /// </summary>
        private static Exception RecoveryChallengeChangeFinished(Exception __exception)
        {
            recoveryChallengeChangeDepth--;
            InvalidateRecoveryChallengeMode();
            return __exception;
        }
        /// <summary>
        /// The setter prefix raises the depth, which blocks caching until the matching finalizer
        /// lowers it.
        /// </summary>
        private static void RecoveryChallengeChangeBegin()
        {
            recoveryChallengeChangeDepth++;
            InvalidateRecoveryChallengeMode();
        }
        /// <summary>
        /// Resets the cache, then invalidates it around ChallengeModeType setter calls, on
        /// ChallengeManager Start and OnDestroy, and on every scene load.
        /// </summary>
        private static void InstallRecoveryChallengeHooks(Harmony harmony)
        {
            recoveryChallengeNoneKnown = false;
            recoveryChallengeChangeDepth = 0;
            harmony.Patch(AccessTools.PropertySetter(typeof(ChallengeManager), "ChallengeModeType"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(RecoveryChallengeChangeBegin)),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(RecoveryChallengeChangeFinished)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "Start"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(InvalidateRecoveryChallengeMode)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "OnDestroy"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(InvalidateRecoveryChallengeMode)));
            SceneManager.sceneLoaded += RecoveryChallengeSceneLoaded;
        }
    }
}
