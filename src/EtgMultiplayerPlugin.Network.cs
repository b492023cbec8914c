/*
 * Reads, checks and merges per-slot player vitals records from the network, keeps per-slot curse
 * values, and builds and applies vitals snapshot packets. It also maps gun IDs to and from their
 * wire form and samples the local player's primary and secondary weapons into a packet footer.
 * Incoming vitals arrive one at a time through ReadVitalsCore and AcceptPlayerVitals.
 * AcceptPlayerVitals folds newer records into run stats by deltas, and BroadcastPlayerVitals sends
 * the merged table. HandleVitalsSnapshot applies a received table as a whole or not at all. Gun
 * sampling keeps shared per-sample state (last IDs, operation counters, equipment revision) that
 * feeds descriptor resends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Parses one fixed-layout record starting at offset: flags, curse and status bytes at
        /// +1..+3, sequence at +4, three floats, two doubles, the death count, then hitbox offset
        /// and size, ending at +55. The byte at offset itself is not read here. When reuse is
        /// given, its fields are overwritten before validation, so after a null return the caller
        /// must not treat reuse as unchanged.
        /// </summary>
        private static PlayerVitals ReadVitalsCore(byte[] packet, int offset, string equipText, PlayerVitals reuse = null)
        {
            PlayerVitals vitals = reuse ?? new PlayerVitals();
            vitals.equipText = equipText;
            vitals.flags = packet[offset + 1];
            vitals.curse = packet[offset + 2];
            vitals.statusBits = MeterWire.Read(packet[offset + 3]);
            vitals.sequence = BitConverter.ToUInt32(packet, offset + 4);
            vitals.health = BitConverter.ToSingle(packet, offset + 8);
            vitals.maximum = BitConverter.ToSingle(packet, offset + 12);
            vitals.armor = BitConverter.ToSingle(packet, offset + 16);
            vitals.damageTaken = BitConverter.ToDouble(packet, offset + 20);
            vitals.armorLost = BitConverter.ToDouble(packet, offset + 28);
            vitals.deaths = BitConverter.ToInt32(packet, offset + 36);
            vitals.hitboxOffset = new Vector2(BitConverter.ToSingle(packet, offset + 40),
                BitConverter.ToSingle(packet, offset + 44));
            vitals.hitboxSize = new Vector2(BitConverter.ToSingle(packet, offset + 48),
                BitConverter.ToSingle(packet, offset + 52));
            // Masking with ~34 drops bits 2 and 32 before the state check. For example, flags 35
            // (32|2|1) gives state 1 and passes, while flags 4 gives state 4 and fails. In the
            // allowed set, bits 4, 8 and 16 only appear together with bit 1, and 8 and 16 never
            // appear together (25 = 1|8|16 is rejected).
            int state = vitals.flags & ~34;
            int flags = vitals.flags;
            bool stateValid = state == 0 ||
                state == 1 ||
                state == 5 ||
                state == 9 ||
                state == 13 ||
                state == 17 ||
                state == 21;
            // Sequence 0 is rejected outright. Bit 32 is only allowed when bit 1 is set. Maximum
            // must be at least health and at most 1000. The hitbox offset must lie within radius
            // 10 (squared length up to 100), and each hitbox side must be in (0, 10]. The doubles
            // are only NaN-checked, but the 0 and 1e9 bounds also exclude both infinities.
            bool valid = vitals.sequence != 0 &&
                stateValid &&
                ((flags & 32) == 0 || (flags & 1) != 0) &&
                IsFinite(vitals.health) && vitals.health >= 0f &&
                IsFinite(vitals.maximum) && vitals.maximum >= vitals.health && vitals.maximum <= 1000f &&
                IsFinite(vitals.armor) && vitals.armor >= 0f && vitals.armor <= 1000f &&
                !double.IsNaN(vitals.damageTaken) && vitals.damageTaken >= 0d && vitals.damageTaken <= 1e9d &&
                !double.IsNaN(vitals.armorLost) && vitals.armorLost >= 0d && vitals.armorLost <= 1e9d &&
                vitals.deaths >= 0 &&
                IsFinite(vitals.hitboxOffset.x) && IsFinite(vitals.hitboxOffset.y) &&
                vitals.hitboxOffset.sqrMagnitude <= 100f &&
                IsFinite(vitals.hitboxSize.x) && IsFinite(vitals.hitboxSize.y) &&
                vitals.hitboxSize.x > 0f && vitals.hitboxSize.y > 0f &&
                vitals.hitboxSize.x <= 10f && vitals.hitboxSize.y <= 10f;
            if (!valid) return null;
            // Only accepted records get a receive timestamp; AcceptPlayerVitals later compares it
            // against the stored record's timestamp.
            vitals.lastPacket = Time.unscaledTime;
            return vitals;
        }

        /// <summary>
        /// Slots outside 0..3 are ignored. curseRevision only moves when the stored value actually
        /// changes, so repeated identical curse bytes do not churn the revision.
        /// </summary>
        private void NotePlayerCurse(int slot, byte curse)
        {
            if (slot < 0 || slot > 3) return;
            byte previous;
            if (curseBySlot.TryGetValue(slot, out previous) && previous == curse) return;
            curseBySlot[slot] = curse;
            curseRevision++;
        }
        /// <summary>
        /// Rounds the mean of connected slots with Mathf.RoundToInt, which sends halves to the even
        /// integer. For example, connected curses 3 and 4 give 3.5, which becomes 4, while 2 and 3
        /// give 2.5, which becomes 2. As a side effect, curseSlotsScratch is refilled with exactly
        /// the slots counted.
        /// </summary>
        private int AverageCurse()
        {
            int sum = 0;
            int count = 0;
            curseSlotsScratch.Clear();
            // Only currently connected slots count towards the average.
            foreach (KeyValuePair<int, byte> item in curseBySlot)
                if (CoopSlotConnected(item.Key))
                {
                    curseSlotsScratch.Add(item.Key);
                    sum += item.Value;
                    count++;
                }
            // With no connected slot holding a value, the average is 0 rather than a division by
            // zero.
            if (count == 0) return 0;
            return Mathf.RoundToInt((float)sum / count);
        }
        /// <summary>
        /// Produces a trace such as "c=[3,5*,-,-]:avg3:rev7". "*" marks a stored value for a
        /// disconnected slot, which the average ignores, and "-" marks a slot with no value.
        /// Calling it also refreshes curseSlotsScratch through AverageCurse.
        /// </summary>
        private string DescribeCurseAuthority()
        {
            StringBuilder trace = new StringBuilder();
            trace.Append("c=[");
            for (int absoluteSlot = 0; absoluteSlot < 4; absoluteSlot++)
            {
                if (absoluteSlot > 0) trace.Append(',');
                byte curse;
                trace.Append(curseBySlot.TryGetValue(absoluteSlot, out curse) ?
                    (CoopSlotConnected(absoluteSlot) ? curse.ToString() : curse + "*") : "-");
            }
            trace.Append("]:avg").Append(AverageCurse()).Append(":rev").Append(curseRevision);
            return trace.ToString();
        }

        private void AcceptPlayerVitals(int slot, PlayerVitals incoming,
            Vector2? downAnchor = null, float ghostSpeed = 0f)
        {
            // Nothing is merged once settlement is finalized, and slots are limited to 0..3 like
            // the curse table.
            if (incoming == null || slot < 0 || slot > 3 || settlementFinalized) return;
            PlayerVitals previous;
            if (playerVitals.TryGetValue(slot, out previous))
            {
                // An equal sequence is treated as a repeat of the stored record. It is only used
                // to refresh curse, meters, timestamp and equipment when every numeric field
                // matches and its timestamp is neither older than the stored one nor in the
                // future. Any other record with the same sequence is dropped.
                if (incoming.sequence == previous.sequence)
                {
                    if (incoming.flags == previous.flags && incoming.health == previous.health &&
                        incoming.maximum == previous.maximum && incoming.armor == previous.armor &&
                        incoming.damageTaken == previous.damageTaken && incoming.armorLost == previous.armorLost &&
                        incoming.deaths == previous.deaths && incoming.hitboxOffset.Equals(previous.hitboxOffset) &&
                        incoming.hitboxSize.Equals(previous.hitboxSize) &&
                        incoming.lastPacket >= previous.lastPacket && incoming.lastPacket <= Time.unscaledTime)
                    {
                        NotePlayerCurse(slot, incoming.curse);
                        NotePlayerMeters(slot, incoming.statusBits);
                        previous.lastPacket = incoming.lastPacket;
                        // Equipment text is taken when the record says it is complete or carries
                        // non-empty text, so an incomplete empty page never wipes known equipment.
                        if (incoming.equipmentComplete || !string.IsNullOrEmpty(incoming.equipText))
                        {
                            previous.equipText = incoming.equipText;
                            previous.equipmentRevision = incoming.equipmentRevision;
                            if (!string.IsNullOrEmpty(incoming.equipText)) RecordPersonalSlotEquipmentText(slot, incoming.equipText);
                            PlayerRunStats statsForEquipment = GetRunStats(slot);
                            // Stats and broadcast revisions are bumped only when the card text
                            // really differs, which keeps repeated identical pages from forcing
                            // rebroadcasts.
                            if (statsForEquipment.cardItemsText != incoming.equipText)
                            {
                                ApplyCardItemsText(statsForEquipment, incoming.equipText);
                                statsForEquipment.revision++;
                                statsRevision++;
                                MarkStatsBroadcastDirty();
                                vitalsRevision++;
                                vitalsBroadcastTimer = 0f;
                            }
                        }
                        // On this repeat path coop state is observed only when a down anchor was
                        // supplied, whereas the new-sequence path below always observes it outside
                        // a past duel.
                        if (downAnchor.HasValue && !CoopPastDuelActive())
                            ObserveCoopVitals(slot, incoming.deaths,
                                (incoming.flags & 1) != 0, downAnchor, ghostSpeed);
                        ObserveBossFlawlessVitals(slot, previous, incoming);
                    }
                    return;
                }
                // Wraparound-tolerant ordering: the unsigned difference is read as signed. For
                // example, a stored 0xFFFFFFFF followed by incoming 1 gives +2 and is accepted,
                // while any older sequence gives a negative value and is dropped.
                if (unchecked((int)(incoming.sequence - previous.sequence)) <= 0) return;
                // A newer sequence can never reduce cumulative damage, armour loss or deaths.
                if (incoming.damageTaken < previous.damageTaken || incoming.armorLost < previous.armorLost ||
                    incoming.deaths < previous.deaths)
                {
                    return;
                }
            }
            // Reached for the first record in a slot (previous is null) or for a strictly newer
            // sequence that passed the monotonic checks.
            NotePlayerCurse(slot, incoming.curse);
            NotePlayerMeters(slot, incoming.statusBits);
            // Cumulative fields go through deltas, so only previously unseen increments are added.
            PlayerRunStats stats = GetRunStats(slot);
            // With previous damage 12.5 and incoming 20, the stats gain 7.5; a slot's first record
            // adds its full value.
            stats.damageTaken += incoming.damageTaken - (previous != null ? previous.damageTaken : 0d);
            if (incoming.equipmentComplete || !string.IsNullOrEmpty(incoming.equipText))
            {
                if (stats.cardItemsText != incoming.equipText) ApplyCardItemsText(stats, incoming.equipText);
            }
            if (!string.IsNullOrEmpty(incoming.equipText)) RecordPersonalSlotEquipmentText(slot, incoming.equipText);
            stats.revision++;
            stats.deaths += incoming.deaths - (previous != null ? previous.deaths : 0);
            // The incoming object replaces the stored one, so the next comparison uses this
            // record's sequence and totals.
            playerVitals[slot] = incoming;
            if (!CoopPastDuelActive())
                ObserveCoopVitals(slot, incoming.deaths, (incoming.flags & 1) != 0,
                    downAnchor, ghostSpeed);
            ObserveBossFlawlessVitals(slot, previous, incoming);
            // The hero-sacrifice revival fires only for the designated slot, when the reported
            // death count still equals the coop life's recorded deaths and bit 16 is set. The
            // knockback is skipped if no position is known, but the revival, pause and life
            // broadcast still run.
            CoopLife revocationLife = GetCoopLife(slot);
            if (slot == heroSacrificeSlot && incoming.deaths == revocationLife.deaths &&
                (incoming.flags & 16) != 0)
            {
                Vector2 position;
                if (TryCoopPosition(slot, out position))
                    Exploder.DoRadialKnockback(position, 50f, 5f);
                CommitCoopRevival(slot, incoming.deaths, -1, hostFloorCounter,
                    CoopRevivalKind.HeroSacrifice);
                ApplyHeroSacrificePause();
                BroadcastCoopLife();
            }
            // When bit 1 is clear and the life carries one of the four special revival kinds, it
            // falls back to Ordinary. The phase is reset through SetLifePhase only if the life is
            // not down, and coopLifeSendTimer is reset.
            if ((incoming.flags & 1) == 0 &&
                (revocationLife.revival == CoopRevivalKind.HeroSacrifice ||
                revocationLife.revival == CoopRevivalKind.Chest ||
                revocationLife.revival == CoopRevivalKind.ChestImmediate ||
                revocationLife.revival == CoopRevivalKind.Boss))
            {
                revocationLife.revival = CoopRevivalKind.Ordinary;
                if (!LifeIsDown(revocationLife.phase)) SetLifePhase(revocationLife, 0, 7);
                coopLifeSendTimer = 0f;
            }
            // Every accepted new-sequence record bumps both revisions and resets the vitals
            // broadcast timer.
            statsRevision++;
            MarkStatsBroadcastDirty();
            vitalsRevision++;
            vitalsBroadcastTimer = 0f;
        }

        /// <summary>
        /// Each call sends at most two packets, each carrying one equipment page index that rotates
        /// through vitalsSnapshotPage. For example, with 3 pages and the cursor at 2, it sends page
        /// 2 then page 0 and leaves the cursor at 1. A slot with fewer pages repeats its last page.
        /// </summary>
        private void BroadcastPlayerVitals()
        {
            // Starting at 1 keeps the modulo below from dividing by zero, and with no slots one
            // packet with count 0 is still sent.
            int maxPages = 1;
            foreach (KeyValuePair<int, PlayerVitals> pair in playerVitals)
                maxPages = Math.Max(maxPages, VitalsEquipmentWire.PageCount(
                    vitalsSendEquipment[pair.Key].Get(pickupWireMap, pair.Value.equipText), 48));
            int packetCount = Math.Min(2, maxPages);
            for (int i = 0; i < packetCount; i++)
            {
                int pageIndex = vitalsSnapshotPage % maxPages;
                vitalsSnapshotPage = (pageIndex + 1) % maxPages;
                // The header takes 12 bytes (magic at 0, type at 4, record count at 6, revision at
                // 8), followed by 104 bytes per slot. For example, three slots give 12 + 312 = 324
                // bytes.
                byte[] packet = new byte[12 + playerVitals.Count * 104];
                ProjectileWire.WriteUInt32(packet, 0, Magic);
                packet[4] = 53;
                packet[6] = (byte)playerVitals.Count;
                ProjectileWire.WriteUInt32(packet, 8, vitalsRevision);
                int offset = 0;
                foreach (KeyValuePair<int, PlayerVitals> pair in playerVitals)
                {
                    PlayerVitals vitals = pair.Value;
                    int pageCount = VitalsEquipmentWire.PageCount(
                        vitalsSendEquipment[pair.Key].Get(pickupWireMap, vitals.equipText), 48);
                    WriteVitalsNetworkRecord(packet, 12 + offset++ * 104, pair.Key, vitals,
                        Math.Min(pageIndex, pageCount - 1));
                }
                BroadcastWorldPacket(packet);
            }
        }

        /// <summary>
        /// Applies a whole snapshot in two passes. The first parses every record into
        /// vitalsSnapshotIncoming and abandons the packet on any bad record. The second copies into
        /// playerVitals. A revision equal to the last one is still accepted, and only older
        /// revisions (by wraparound-tolerant comparison) are ignored.
        /// </summary>
        private void HandleVitalsSnapshot(byte[] packet)
        {
            uint revision = BitConverter.ToUInt32(packet, 8);
            if (hasReceivedVitals && unchecked((int)(revision - receivedVitalsRevision)) < 0)
                return;
            Dictionary<int, PlayerVitals> incoming = vitalsSnapshotIncoming;
            int present = 0;
            for (int index = 0; index < packet[6]; index++)
            {
                int offset = 12 + index * 104;
                int slot = packet[offset];
                // present is a bitmask of slots already seen in this packet, for example 0b101
                // after slots 0 and 2, so a repeated slot or a slot above 3 aborts the packet.
                if (slot > 3 || ((present & (1 << slot)) != 0)) return;
                PlayerVitals previous;
                incoming.TryGetValue(slot, out previous);
                // The previous scratch object for the slot is passed along so
                // ReadVitalsNetworkRecord can reuse it.
                PlayerVitals vitals = ReadVitalsNetworkRecord(packet, offset, previous);
                if (vitals == null) return; // transactional packet: authority remains unchanged
                present |= 1 << slot;
                incoming[slot] = vitals;
            }
            // The revision is recorded only after every record parsed, so a rejected packet does
            // not advance it.
            hasReceivedVitals = true;
            receivedVitalsRevision = revision;
            // Unlike AcceptPlayerVitals, this pass updates existing playerVitals objects in place,
            // field by field. It applies the authority's values directly with no stats deltas, and
            // the curse is copied but not passed to NotePlayerCurse.
            for (int index = 0; index < packet[6]; index++)
            {
                int slot = packet[12 + index * 104];
                PlayerVitals source = incoming[slot];
                AssembleVitalsEquipment(slot, source);
                RecordPersonalSlotEquipmentText(slot, source.equipText);
                PlayerVitals vitals;
                if (!playerVitals.TryGetValue(slot, out vitals)) playerVitals[slot] = vitals = new PlayerVitals();
                vitals.sequence = source.sequence;
                vitals.flags = source.flags;
                vitals.health = source.health;
                vitals.maximum = source.maximum;
                vitals.armor = source.armor;
                vitals.damageTaken = source.damageTaken;
                vitals.armorLost = source.armorLost;
                vitals.deaths = source.deaths;
                vitals.hitboxOffset = source.hitboxOffset;
                vitals.hitboxSize = source.hitboxSize;
                vitals.equipText = source.equipText;
                vitals.equipmentRevision = source.equipmentRevision;
                vitals.equipmentPage = source.equipmentPage;
                vitals.equipmentComplete = source.equipmentComplete;
                vitals.curse = source.curse;
                vitals.statusBits = source.statusBits;
                vitals.lastPacket = source.lastPacket;
                NotePlayerMeters(slot, vitals.statusBits);
            }
        }

        /// <summary>
        /// Clearing the revision and hasReceivedVitals lets the first snapshot of a new session
        /// pass the revision check whatever its number. Player stats and meters are reset together
        /// with the vitals tables.
        /// </summary>
        private void ResetVitalsSession()
        {
            playerVitals.Clear();
            vitalsSnapshotIncoming.Clear();
            vitalsEquipment.Clear();
            localVitals = new PlayerVitals();
            selfEquipScratch.Clear();
            selfEquipIds.Clear();
            selfEquipCachedText = "";
            vitalsRevision = 0u;
            vitalsReportPage = vitalsSnapshotPage = 0;
            hasReceivedVitals = false;
            hasPlayerArmorDropSequence = false;
            vitalsSendTimer = vitalsBroadcastTimer = 0f;
            pendingProjectileContacts.Clear();
            localProjectileContacts.Clear();
            ResetPlayerStatsSession();
            ResetMeterSession();
        }

        /// <summary>
        /// The uint cast sends negative IDs into the rejected range as well, so negative, too-large
        /// or unmapped IDs all yield the TrapOwnerFamily sentinel.
        /// </summary>
        private ushort ToWireGunId(int localId)
        {
            if (pickupWireMap != null && (uint)localId < ushort.MaxValue)
                return (ushort)pickupWireMap.ToWirePickupId(localId, true);
            return TrapOwnerFamily;
        }
        private ushort FromWireGunId(int wireId)
        {
            // Without a map, -1 is used, and its uint cast fails the range test, so it comes back
            // as the sentinel.
            int nativeId = pickupWireMap != null ? pickupWireMap.FromWirePickupId(wireId, true) : -1;
            return (uint)nativeId >= ushort.MaxValue ? TrapOwnerFamily : (ushort)nativeId;
        }

        /// <summary>
        /// Returns null for the sentinel, and also when the database entry is not a Gun.
        /// </summary>
        private Gun ResolveWireGun(int wireId)
        {
            if (FromWireGunId(wireId) == TrapOwnerFamily) return null;
            return PickupObjectDatabase.GetById(FromWireGunId(wireId)) as Gun;
        }

        private void LogRemoteGun(int slot, Peer peer, string reason)
        {
            // Runs only with verbose logs and at most once every 5 seconds of unscaled time per
            // slot.
            if (!verboseLogs) return;
            float previous;
            if (remoteGunLogAt.TryGetValue(slot, out previous) && Time.unscaledTime - previous < 5.0f) return;
            remoteGunLogAt[slot] = Time.unscaledTime;
            string collection = "";
            string sprite = "";
            bool visible = false;
            bool bound = false;
            // Sprite inspection errors are swallowed so logging cannot throw; fields that were not
            // read stay empty or false.
            try
            {
                RemoteGunVisual visual;
                if (remoteGunVisuals.TryGetValue(slot, out visual) && visual.go != null && visual.sprite != null)
                {
                    tk2dBaseSprite localSprite = visual.sprite;
                    tk2dSpriteCollectionData data = localSprite.Collection;
                    if (data != null)
                    {
                        collection = data.spriteCollectionName != null ? data.spriteCollectionName : "";
                        int id = localSprite.spriteId;
                        if (data.spriteDefinitions != null && id >= 0 && id < data.spriteDefinitions.Length &&
                            data.spriteDefinitions[id] != null)
                            sprite = data.spriteDefinitions[id].name != null ? data.spriteDefinitions[id].name : "";
                    }
                    visible = localSprite.renderer != null && localSprite.renderer.enabled;
                    // bound is true only when a collection exists and a non-empty sprite
                    // definition name was found for the current sprite ID.
                    bound = data != null && sprite.Length > 0;
                }
            }
            catch (Exception) { }
            LogBoth("REMOTE-GUN slot=" + slot +
                " gunId=" + (peer != null ? peer.remoteGunId : TrapOwnerFamily) +
                " spriteId=" + (peer != null ? peer.remoteGunSprite : TrapOwnerFamily) +
                " collection=" + collection + " sprite=" + sprite + " visible=" + (visible ? "true" : "false") +
                " bound=" + (bound ? "true" : "false") + " reason=" + reason);
        }

        /// <summary>
        /// Returns transparent black when the sprite, renderer or material is missing, or when the
        /// material has no _FlatColor property.
        /// </summary>
        private static Color LocalFlatColor(tk2dBaseSprite sprite)
        {
            if (sprite == null || sprite.renderer == null) return new Color(0, 0, 0, 0);
            Material material = sprite.renderer.material;
            if (material == null || !material.HasProperty("_FlatColor")) return new Color(0, 0, 0, 0);
            return material.GetColor("_FlatColor");
        }
        /// <summary>
        /// Writes the weapon footer: revision at 32, gun ID at 33, sprite ID at 35, aim at 37,
        /// flags at 39, offset at 40, phase at 44, operation ID at 45, events at 47, override and
        /// flat colours at 48..55, and the secondary extension at 56..69. Sampling failures leave
        /// neutral values, and change tracking only advances when both the primary and secondary
        /// samples succeeded.
        /// </summary>
        private void WriteWeaponFooter(byte[] pkt)
        {
            pkt[32] = WireRevision;
            WriteDeathPresentation(pkt, GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null);
            ushort gunId = TrapOwnerFamily;
            ushort aim = 0;
            byte flags = 0;
            Color color = new Color(1, 1, 1, 0);
            Color flat = new Color(0, 0, 0, 0);
            Vector2 offset = Vector2.zero;
            tk2dSpriteCollectionData spriteCollection = null;
            int spriteId = -1;
            byte phase = 0;
            byte events = 0;
            Gun gunForVfx = null;
            Gun secondaryGunForVfx = null;
            // Operation IDs are captured before sampling and later passed to the shot samplers
            // alongside the live counters.
            ushort operation = localOperationId;
            ushort secondaryOperation = localSecondaryOperationId;
            bool secondaryPresent = false;
            ushort secondaryGunId = TrapOwnerFamily;
            ushort secondaryAim = 0;
            ushort secondarySprite = 0;
            ushort secondaryCollection = 0;
            byte secondaryFlags = 0;
            ushort secondaryContent = 0;
            ushort secondarySpriteId = 0;
            byte secondaryClips = 0;
            Vector2 secondaryOffset = Vector2.zero;
            byte secondaryPhase = 0;
            byte secondaryEvents = 0;
            GameManager manager = GameManager.Instance;
            PlayerController player = manager != null ? manager.PrimaryPlayer : null;
            bool primarySampled = false;
            bool secondarySampled = false;
            // If primary sampling throws, its fields return to neutral values and primarySampled
            // stays false. The colours already read are kept.
            try
            {
            if (player != null)
            {
                try { color = player.CurrentOverrideColor; }
                catch (Exception ex) { LogWeaponFailure("override color", ex); }
                try { flat = LocalFlatColor(player.sprite); }
                catch (Exception ex) { LogWeaponFailure("flat color", ex); }
            }
            Gun localGun = player != null ? player.CurrentGun : null;
            if (localGun != null) gunId = ToWireGunId(EffectiveGunPickupId(localGun));
            // Aim maps 0..360 degrees onto the ushort range. For example, 90 degrees gives
            // 16383.75, which rounds to 16384, and -90 degrees is first wrapped to 270, giving
            // 49151.
            if (gunId != TrapOwnerFamily)
            {
                gunForVfx = localGun;
                Vector3 center = player.CenterPosition;
                Vector2 aimPoint = player.unadjustedAimPoint;
                Vector2 delta = aimPoint - new Vector2(center.x, center.y);
                float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
                if (angle < 0) angle += 360f;
                // 0…65535 maps over 0…360 degrees.
                aim = (ushort)Mathf.Clamp(Mathf.RoundToInt(angle * 65535f / 360f), 0, TrapOwnerFamily);
                flags = GunStateFlags(localGun, player);
                Vector3 gunPosition = localGun.transform.position;
                Vector3 playerPosition = player.transform.position;
                offset = new Vector2(gunPosition.x - playerPosition.x, gunPosition.y - playerPosition.y);
                tk2dBaseSprite sprite = localGun.sprite;
                if (sprite != null) { spriteCollection = sprite.Collection; spriteId = sprite.spriteId; }
                phase = GunPhase(localGun, player);
                // SlashPhase may replace the phase from GunPhase before it drives UpdateOperation.
                phase = SlashPhase(phase, localGun);
                events = UpdateOperation(phase, localGun, ref localOperationId, ref lastLocalPhase, ref localPhaseStartedAt);
            }
            else
            {
                // Without a mapped primary gun, SlashPhase still runs with phase 0 and no gun, and
                // its result is discarded. Aim then comes from the spaceship field through
                // reflection, if the player is a ship.
                SlashPhase(0, null);
                PlayerSpaceshipController ship = player as PlayerSpaceshipController;
                if (ship != null && ShipAimAngleField != null)
                {
                    float angle = (float)ShipAimAngleField.GetValue(ship) % 360.0f;
                    if (angle < 0) angle += 360.0f;
                    aim = (ushort)Mathf.Clamp(Mathf.RoundToInt(angle * 65535f / 360f), 0, TrapOwnerFamily);
                }
            }
            primarySampled = true;
            }
            catch (Exception ex)
            {
                gunId = TrapOwnerFamily;
                gunForVfx = null;
                spriteId = -1;
                aim = 0;
                flags = 0;
                offset = Vector2.zero;
                phase = 0;
                events = 0;
                LogWeaponFailure("primary sample", ex);
            }
            try
            {
            Gun local = player != null ? player.CurrentSecondaryGun : null;
            // The secondary ID is only read when the primary sample failed or produced a real gun,
            // so a successful sample with no primary gun leaves the secondary absent.
            if (!primarySampled || gunId != TrapOwnerFamily)
            {
                if (local != null) secondaryGunId = ToWireGunId(EffectiveGunPickupId(local));
            }
            if (secondaryGunId != TrapOwnerFamily)
            {
                secondaryGunForVfx = local;
                secondaryPresent = true;
                Vector3 center = player.CenterPosition;
                Vector2 aimPoint = player.unadjustedAimPoint;
                Vector2 delta = aimPoint - new Vector2(center.x, center.y);
                float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
                if (angle < 0) angle += 360.0f;
                secondaryAim = (ushort)Mathf.Clamp(Mathf.RoundToInt(angle * 65535f / 360f), 0, TrapOwnerFamily);
                secondaryFlags = GunStateFlags(local, player, true);
                Vector3 gunPosition = local.transform.position, playerPosition = player.transform.position;
                secondaryOffset = new Vector2(gunPosition.x - playerPosition.x, gunPosition.y - playerPosition.y);
                tk2dBaseSprite secondarySpriteObject = local.sprite;
                if (secondarySpriteObject != null)
                {
                    secondarySpriteId = (ushort)Mathf.Clamp(secondarySpriteObject.spriteId, 0, TrapOwnerFamily);
                    secondarySprite = secondarySpriteId;
                    secondaryCollection = CollectionHash(secondarySpriteObject.Collection);
                    // The clip count is the number of sprite definitions, clamped to 255 to fit
                    // one byte.
                    secondaryClips = (byte)Mathf.Clamp(secondarySpriteObject.Collection != null &&
                        secondarySpriteObject.Collection.spriteDefinitions != null ?
                        secondarySpriteObject.Collection.spriteDefinitions.Length : 0, 0, 255);
                }
                secondaryContent = GunContentHash(local, secondaryGunId);
                secondaryPhase = GunPhase(local, player, true);
                secondaryEvents = UpdateOperation(secondaryPhase, local, ref localSecondaryOperationId,
                    ref lastSecondaryPhase, ref secondaryPhaseStartedAt);
            }
            secondarySampled = true;
            }
            catch (Exception ex)
            {
                secondaryPresent = false;
                secondaryGunForVfx = null;
                secondaryFlags = 0;
                secondaryPhase = 0;
                LogWeaponFailure("secondary sample", ex);
            }
            // When the primary sample failed, a secondary sample is only kept if it matches both
            // the last tracked secondary and the cached built descriptor's bytes and fields.
            if (!primarySampled && secondaryPresent)
            {
                bool completeSecondary = lastLocalSecondaryPresent && secondaryGunId == lastLocalSecondaryGunId &&
                    secondaryCollection == lastLocalSecondaryCollectionHash &&
                    secondaryContent == lastLocalSecondaryContentHash &&
                    secondaryClips == lastLocalSecondaryClipCount &&
                    lastBuiltWeaponDescriptor != null &&
                    lastBuiltWeaponDescriptor.Length == WeaponDescriptorSize &&
                    lastBuiltWeaponDescriptor[7] == 0 &&
                    lastBuiltWeaponDescriptor[57] == 1 &&
                    BitConverter.ToUInt16(lastBuiltWeaponDescriptor, 40) == secondaryGunId &&
                    BitConverter.ToUInt16(lastBuiltWeaponDescriptor, 44) == secondaryCollection &&
                    BitConverter.ToUInt16(lastBuiltWeaponDescriptor, 46) == secondaryContent &&
                    lastBuiltWeaponDescriptor[56] == secondaryClips;
                if (!completeSecondary)
                {
                    // Without a valid primary sample, only a secondary sample matching the last
                    // built descriptor is kept; anything else is suppressed.
                    secondaryPresent = false;
                    secondaryGunForVfx = null;
                    secondaryFlags = 0;
                    secondaryPhase = 0;
                    secondaryEvents = 0;
                }
            }
            gunSwitchedThisSample = false;
            bool primaryDescriptorChanged = false;
            // Gun switches are only counted when both samples succeeded, so a failed sample cannot
            // register a spurious switch. localEquipmentRevision is never left at 0 after it
            // wraps.
            if (primarySampled && secondarySampled && (gunId != lastLocalGunId ||
                spriteCollection != lastLocalGunCollection))
            {
                lastLocalGunId = gunId;
                lastLocalGunCollection = spriteCollection;
                localGunSwitches++;
                localEquipmentRevision++;
                if (localEquipmentRevision == 0) localEquipmentRevision = 1;
                gunSwitchedThisSample = true;
            }
            // Pending VFX events are OR-ed into the phase events, and the shot samplers may set
            // extra flag bits and advance the operation IDs by reference.
            events |= DrainGunVfxEvents(gunForVfx, phase);
            flags |= primaryShot.Sample(gunForVfx, phase, ref localOperationId, operation);
            secondaryFlags |= secondaryShot.Sample(secondaryGunForVfx, secondaryPhase, ref localSecondaryOperationId, secondaryOperation);
            ProjectileWire.WriteUInt32(pkt, WeaponMuzzleOverrideOffset, gunVfxOverrideAddress);
            // A secondary change bumps the equipment revision only if the primary did not already
            // do so in this sample, so one sample raises it at most once.
            if (primarySampled && secondarySampled && (secondaryPresent != lastLocalSecondaryPresent ||
                secondaryGunId != lastLocalSecondaryGunId ||
                secondaryCollection != lastLocalSecondaryCollectionHash ||
                secondaryContent != lastLocalSecondaryContentHash ||
                secondaryClips != lastLocalSecondaryClipCount))
            {
                lastLocalSecondaryPresent = secondaryPresent;
                lastLocalSecondaryGunId = secondaryGunId;
                lastLocalSecondaryBaseSprite = secondarySprite;
                lastLocalSecondaryCollectionHash = secondaryCollection;
                lastLocalSecondaryContentHash = secondaryContent;
                lastLocalSecondaryClipCount = secondaryClips;
                localSecondarySwitches++;
                if (!gunSwitchedThisSample)
                {
                    localEquipmentRevision++;
                    if (localEquipmentRevision == 0) localEquipmentRevision = 1;
                }
                primaryDescriptorChanged = true;
            }
            if (secondaryPresent) secondaryPresenceSamples++;

            ProjectileWire.WriteUInt16(pkt, 33, gunId);
            ProjectileWire.WriteUInt16(pkt, 35, (ushort)Mathf.Clamp(spriteId, 0, TrapOwnerFamily));
            ProjectileWire.WriteUInt16(pkt, 37, aim);
            pkt[39] = (byte)(flags | lifeOrbStateBits);
            pkt[48] = (byte)Mathf.Clamp(Mathf.RoundToInt(color.r * 255f), 0, 255);
            pkt[49] = (byte)Mathf.Clamp(Mathf.RoundToInt(color.g * 255f), 0, 255);
            pkt[50] = (byte)Mathf.Clamp(Mathf.RoundToInt(color.b * 255f), 0, 255);
            pkt[51] = (byte)Mathf.Clamp(Mathf.RoundToInt(color.a * 255f), 0, 255);
            pkt[52] = (byte)Mathf.Clamp(Mathf.RoundToInt(flat.r * 255f), 0, 255);
            pkt[53] = (byte)Mathf.Clamp(Mathf.RoundToInt(flat.g * 255f), 0, 255);
            pkt[54] = (byte)Mathf.Clamp(Mathf.RoundToInt(flat.b * 255f), 0, 255);
            pkt[55] = (byte)Mathf.Clamp(Mathf.RoundToInt(flat.a * 255f), 0, 255);
            WriteQuantised(pkt, 40, offset.x);
            WriteQuantised(pkt, 42, offset.y);
            pkt[44] = phase;
            // The operation ID is written after the shot samplers ran, so any advance they made is
            // included.
            ProjectileWire.WriteUInt16(pkt, 45, localOperationId);
            pkt[47] = events;
            // Bytes 56..69 are zeroed first, so an absent secondary leaves byte 56 as 0 and no
            // extension fields.
            System.Array.Clear(pkt, 56, 14);
            if (secondaryPresent)
            {
                pkt[56] = 1; // secondary extension version
                ProjectileWire.WriteUInt16(pkt, 57, secondarySpriteId);
                ProjectileWire.WriteUInt16(pkt, 59, secondaryAim);
                pkt[61] = secondaryFlags;
                WriteQuantised(pkt, 62, secondaryOffset.x);
                WriteQuantised(pkt, 64, secondaryOffset.y);
                pkt[66] = secondaryPhase;
                ProjectileWire.WriteUInt16(pkt, 67, localSecondaryOperationId);
                pkt[69] = secondaryEvents;
            }
            // The descriptor is resent when its timer expires or a switch or secondary change was
            // detected, but only after both samples succeeded.
            if (primarySampled && secondarySampled &&
                (Time.unscaledTime >= descriptorResendAt || gunSwitchedThisSample || primaryDescriptorChanged)) SendWeaponDescriptor();
        }

        private void LogWeaponFailure(string operation, Exception error)
        {
            // A single 2-second limit is shared by all operations. A null error is logged as "send
            // rejected".
            if (Time.unscaledTime < weaponFailureLogAt) return;
            weaponFailureLogAt = Time.unscaledTime + 2f;
            LogBoth("WEAPON: " + operation + " failed: " + (error == null ? "send rejected" : error.Message));
        }

        private static byte GunPhase(Gun gun, PlayerController player)
        {
            return GunPhase(gun, player, false);
        }

        /// <summary>
        /// Phase codes are checked in priority order: 5 when the gun is not in hand or not the
        /// current gun in that role, 4 when prepped for throw, 3 when charging, 2 when reloading, 1
        /// when firing, 6 when transformed this frame, and 0 otherwise or on any exception.
        /// Charging while firing therefore reports 3, and a prepped gun with no owner reports 5.
        /// </summary>
        private static byte GunPhase(Gun gun, PlayerController player, bool secondary)
        {
            try
            {
                if (!GunInHand(gun, player) || (secondary ? player.CurrentSecondaryGun != gun : player.CurrentGun != gun))
                    return 5; // stale / no owner
                if (gun.CurrentOwner == null && gun.IsPreppedForThrow) return 5;
                if (gun.IsPreppedForThrow) return 4;
                if (gun.IsCharging) return 3;
                if (gun.IsReloading || (gun.IsHeroSword && gun.spriteAnimator != null &&
                    !string.IsNullOrEmpty(gun.reloadAnimation) && gun.spriteAnimator.IsPlaying(gun.reloadAnimation)))
                    return 2;
                if (gun.IsFiring) return 1;
                if (gun.DidTransformGunThisFrame) return 6;
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Entering a different non-zero phase starts a new operation, whose ID skips 0 on wrap,
        /// and sets event bit 1. Leaving a non-zero phase sets bit 2. For example, going 0 to 1
        /// gives events 1, then 1 to 2 gives 3 with another new ID, and 2 to 0 gives 2 with no new
        /// ID.
        /// </summary>
        private byte UpdateOperation(byte phase, Gun gun, ref ushort operationId, ref byte lastPhase, ref float phaseStartedAt)
        {
            byte events = 0;
            bool actionable = phase != 0 && (phase != lastPhase || (phase == 1 && !gun.IsFiring));
            if (actionable && phase != lastPhase)
            {
                operationId++;
                if (operationId == 0) operationId = 1;
                events |= 1;
                phaseStartedAt = Time.unscaledTime;
            }
            if (lastPhase != 0 && phase != lastPhase) events |= 2;
            // Phase 6 seen twice in a row is stored as 0, so while it persists a new operation
            // starts every other sample: 6, 6, 6 increments the ID on the first and third samples.
            // Only the local copy of phase changes, not the caller's value.
            if (phase == 6 && lastPhase == 6) phase = 0;
            lastPhase = phase;
            return events;
        }
    }
}
