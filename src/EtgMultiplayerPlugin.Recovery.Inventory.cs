using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        private const uint RecoveryMagic = 1380406341u;
        /// <summary>
        /// May be null if the field is not found; the restore checks this before use.
        /// </summary>
        private static readonly FieldInfo RecoverySelectedItem;
        private static readonly RecoveryFileWriter recoveryFileWriter;
        /// <summary>
        /// Players whose restore did not complete. The list is capped so it cannot grow without
        /// bound.
        /// </summary>
        private readonly List<PlayerController> recoveryInventoryQuarantine = new List<PlayerController>();

        private static RecoveryEquipment CaptureRecoveryEquipment(PickupObject pickup) {
            // Throws rather than skipping, so a checkpoint is never taken with part of the
            // inventory missing.
            if (pickup == null || pickup.PreventSaveSerialization) throw new InvalidDataException("A temporary item cannot be checkpointed yet.");
            RecoveryEquipment equipment = new RecoveryEquipment();
            equipment.state = CapturePickupStateCore(pickup);
            Gun gun = pickup as Gun;
            if (gun != null && gun.DuctTapeMergedGunIDs != null) equipment.mergedGuns.AddRange(gun.DuctTapeMergedGunIDs);
            return equipment;
        }
        private static RecoveryInventory CaptureRecoveryInventory(PlayerController player) {
            if (Instance != null) Instance.AssertNpcTradeInventoryCapture();
            if (player == null || player.inventory == null || player.healthHaver == null) throw new InvalidDataException("The native player is not ready for a checkpoint.");
            RecoveryInventory inventory = new RecoveryInventory();
            inventory.character = (byte)player.characterIdentity;
            // Bit layout: 1 alternate costume, 2 random guns, 4 damage taken, 8 non-starting gun
            // fired, 16 Bloodthirst present, 32 temporary Eevee. ApplyRecoveryInventory reads back
            // these same bits.
            inventory.flags = (byte)((player.IsUsingAlternateCostume ? 1 : 0) | (player.CharacterUsesRandomGuns ? 2 : 0) | (player.HasTakenDamageThisRun ? 4 : 0) | (player.HasFiredNonStartingGun ? 8 : 0) | (player.GetComponent<Bloodthirst>() != null ? 16 : 0) | (player.IsTemporaryEeveeForUnlock ? 32 : 0));
            // Bits from CaptureNpcOxItems are ORed into the same byte.
            inventory.flags |= CaptureNpcOxItems(player);
            inventory.mastery = player.MasteryTokensCollectedThisRun;
            inventory.challenge = CaptureRecoveryChallengeMode();
            inventory.health = player.healthHaver.GetCurrentHealth();
            inventory.armor = player.healthHaver.Armor;
            inventory.keys = player.carriedConsumables.KeyBullets;
            inventory.currency = player.carriedConsumables.Currency;
            inventory.blanks = player.Blanks;
            // IndexOf gives -1 when there is no current gun or item. Validation accepts -1 as
            // "none".
            inventory.selectedGun = player.inventory.AllGuns.IndexOf(player.CurrentGun);
            inventory.selectedItem = player.activeItems.IndexOf(player.CurrentItem);
            foreach (Gun gun in player.inventory.AllGuns) inventory.guns.Add(CaptureRecoveryEquipment(gun));
            foreach (PassiveItem passive in player.passiveItems) inventory.passives.Add(CaptureRecoveryEquipment(passive));
            foreach (PlayerItem active in player.activeItems) inventory.actives.Add(CaptureRecoveryEquipment(active));
            if (player.ownerlessStatModifiers != null) {
                foreach (StatModifier modifier in player.ownerlessStatModifiers) {
                    // Modifiers marked ignoredForSaveData are left out, and each saved modifier is
                    // a new copy of the four saved fields.
                    if (!modifier.ignoredForSaveData) inventory.modifiers.Add(new StatModifier { statToBoost = modifier.statToBoost, modifyType = modifier.modifyType, amount = modifier.amount, isMeatBunBuff = modifier.isMeatBunBuff });
                }
            }
            // Encoding here runs the same validation and 1 MiB limit that saving uses, so a
            // checkpoint that could not be written fails at capture. The bytes are discarded.
            EncodeRecoveryInventory(inventory, null);
            return inventory;
        }
        private static void RequireRecovery(bool valid, string message) {
            if (!valid) throw new InvalidDataException(message);
        }
        private static void ValidateRecoveryInventory(RecoveryInventory inventory) {
            RequireRecovery(inventory != null, "Missing recovery inventory.");
            // character is a byte and is widened to int before Enum.IsDefined, which rejects a
            // value whose type differs from the enum's underlying type.
            RequireRecovery(Enum.IsDefined(typeof(PlayableCharacters), (int)inventory.character) && Enum.IsDefined(typeof(ChallengeModeType), inventory.challenge), "Invalid recovery character.");
            RequireRecovery(IsFinite(inventory.health) && inventory.health >= 0f && inventory.health <= 1000f && IsFinite(inventory.armor) && inventory.armor >= 0f && inventory.armor <= 1000f, "Invalid recovery health.");
            RequireRecovery(inventory.mastery >= 0 && inventory.mastery <= 1000 && inventory.keys >= 0 && inventory.keys <= 1000000 && inventory.currency >= 0 && inventory.currency <= 1000000 && inventory.blanks >= 0 && inventory.blanks <= 1000000, "Invalid recovery resources.");
            // These caps also keep every count within the ushort that is written for it.
            RequireRecovery(inventory.guns.Count <= 128 && inventory.passives.Count <= 256 && inventory.actives.Count <= 32 && inventory.modifiers.Count <= 256, "Recovery inventory exceeds its bounded capacity.");
            RequireRecovery(inventory.selectedGun >= -1 && inventory.selectedGun < inventory.guns.Count && inventory.selectedItem >= -1 && inventory.selectedItem < inventory.actives.Count, "Invalid selected recovery equipment.");
            foreach (StatModifier modifier in inventory.modifiers) {
                RequireRecovery(modifier != null && Enum.IsDefined(typeof(PlayerStats.StatType), modifier.statToBoost) && Enum.IsDefined(typeof(StatModifier.ModifyMethod), modifier.modifyType) && IsFinite(modifier.amount) && Mathf.Abs(modifier.amount) <= 1e+06f, "Invalid recovery stat modifier.");
            }
        }
        private static void WriteRecoveryEquipment(BinaryWriter writer, List<RecoveryEquipment> items, byte kind, RecoveryPickupRefs refs = null) {
            writer.Write((ushort)items.Count);
            foreach (RecoveryEquipment item in items) {
                // Only guns (kind 1) may carry merged guns, at most 32, so the count fits the byte
                // written below.
                RequireRecovery(item != null && item.state != null && item.state.kind == kind && item.mergedGuns.Count <= 32 && (kind == 1 || item.mergedGuns.Count == 0), "Invalid recovery equipment.");
                byte[] state = EncodeRecoveryPickupState(item.state, refs);
                writer.Write((ushort)state.Length);
                writer.Write(state);
                writer.Write((byte)item.mergedGuns.Count);
                foreach (int mergedId in item.mergedGuns) {
                    // Without refs the raw id must fit a ushort. With refs the id written is
                    // whatever WriteId returns.
                    if (refs == null) RequireRecovery((uint)mergedId <= 65535u, "Invalid merged gun id.");
                    writer.Write((ushort)(refs == null ? mergedId : refs.WriteId(mergedId, 1)));
                }
            }
        }
        private static void ReadRecoveryEquipment(BinaryReader reader, List<RecoveryEquipment> items, byte kind, int maximum, RecoveryPickupRefs refs = null) {
            int count = reader.ReadUInt16();
            RequireRecovery(count <= maximum, "Too many recovery items.");
            for (int i = 0; i < count; i++) {
                int length = reader.ReadUInt16();
                // The length is bounded to 31..MaxPickupStateBytes before reading, so a corrupt
                // length cannot request a large buffer.
                RequireRecovery(length >= 31 && length <= MaxPickupStateBytes, "Invalid recovery item length.");
                byte[] state = reader.ReadBytes(length);
                // ReadBytes returns fewer bytes at the end of the stream rather than throwing.
                RequireRecovery(state.Length == length, "Truncated recovery item.");
                RecoveryEquipment item = new RecoveryEquipment();
                item.state = DecodeRecoveryPickupState(state, refs);
                RequireRecovery(item.state != null && item.state.kind == kind, "Malformed recovery item.");
                int mergedCount = reader.ReadByte();
                RequireRecovery(mergedCount <= 32 && (kind == 1 || mergedCount == 0), "Malformed merged gun list.");
                for (int j = 0; j < mergedCount; j++) {
                    int mergedId = reader.ReadUInt16();
                    item.mergedGuns.Add(refs == null ? mergedId : refs.ReadId(mergedId, 1));
                }
                items.Add(item);
            }
        }
        private static byte[] EncodeRecoveryInventory(RecoveryInventory inventory, RecoveryPickupRefs refs = null) {
            // Validation comes first so every count below fits its ushort or byte field.
            ValidateRecoveryInventory(inventory);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
                writer.Write(inventory.character);
                writer.Write(inventory.flags);
                writer.Write(inventory.mastery);
                writer.Write(inventory.challenge);
                writer.Write(inventory.health);
                writer.Write(inventory.armor);
                writer.Write(inventory.keys);
                writer.Write(inventory.currency);
                writer.Write(inventory.blanks);
                writer.Write(inventory.selectedGun);
                writer.Write(inventory.selectedItem);
                WriteRecoveryEquipment(writer, inventory.guns, 1, refs);
                WriteRecoveryEquipment(writer, inventory.passives, 2, refs);
                WriteRecoveryEquipment(writer, inventory.actives, 3, refs);
                writer.Write((ushort)inventory.modifiers.Count);
                foreach (StatModifier modifier in inventory.modifiers) {
                    writer.Write((int)modifier.statToBoost);
                    writer.Write((byte)modifier.modifyType);
                    writer.Write(modifier.amount);
                }
                if (inventory.modifiers.Exists(modifier => modifier.isMeatBunBuff)) {
                    // This sentinel starts an optional trailing block of one bool per modifier. It
                    // is written only when some modifier has isMeatBunBuff set, so other
                    // inventories keep the shorter layout.
                    writer.Write(826688077u);
                    foreach (StatModifier modifier in inventory.modifiers) writer.Write(modifier.isMeatBunBuff);
                }
                // The 1 MiB limit matches DecodeRecoveryInventory and PackRecoveryFile.
                RequireRecovery(stream.Length <= 1048576L, "Recovery inventory is too large.");
                return stream.ToArray();
            }
        }
        private static RecoveryInventory DecodeRecoveryInventory(byte[] encoded, RecoveryPickupRefs refs = null) {
            // Oversized or null input returns null, like every other decode failure.
            if (encoded == null || encoded.Length > 1048576) return null;
            try {
                using (MemoryStream stream = new MemoryStream(encoded, false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
                    RecoveryInventory inventory = new RecoveryInventory();
                    inventory.character = reader.ReadByte();
                    inventory.flags = reader.ReadByte();
                    inventory.mastery = reader.ReadInt32();
                    inventory.challenge = reader.ReadInt32();
                    inventory.health = reader.ReadSingle();
                    inventory.armor = reader.ReadSingle();
                    inventory.keys = reader.ReadInt32();
                    inventory.currency = reader.ReadInt32();
                    inventory.blanks = reader.ReadInt32();
                    inventory.selectedGun = reader.ReadInt32();
                    inventory.selectedItem = reader.ReadInt32();
                    ReadRecoveryEquipment(reader, inventory.guns, 1, 128, refs);
                    ReadRecoveryEquipment(reader, inventory.passives, 2, 256, refs);
                    ReadRecoveryEquipment(reader, inventory.actives, 3, 32, refs);
                    int modifierCount = reader.ReadUInt16();
                    RequireRecovery(modifierCount <= 256, "Too many recovery modifiers.");
                    for (int i = 0; i < modifierCount; i++) {
                        inventory.modifiers.Add(new StatModifier { statToBoost = (PlayerStats.StatType)reader.ReadInt32(), modifyType = (StatModifier.ModifyMethod)reader.ReadByte(), amount = reader.ReadSingle() });
                    }
                    // Any bytes after the modifiers must be the sentinel followed by exactly one
                    // bool per modifier. The check after this block rejects anything else left
                    // over.
                    if (stream.Position < stream.Length) {
                        RequireRecovery(reader.ReadUInt32() == 826688077u, "Invalid recovery modifier flags.");
                        foreach (StatModifier modifier in inventory.modifiers) modifier.isMeatBunBuff = reader.ReadBoolean();
                    }
                    // Trailing bytes are rejected, so a payload decodes only if it was produced in
                    // exactly this layout.
                    RequireRecovery(stream.Position == stream.Length, "Unexpected recovery inventory suffix.");
                    ValidateRecoveryInventory(inventory);
                    return inventory;
                }
            } catch (InvalidDataException) {
                return null;
            } catch (IOException) {
                return null;
            } catch (ArgumentException) {
                return null;
            }
        }
        /// <summary>
        /// Checks every saved id against the pickup database, with the right kind, before any
        /// native change is made.
        /// </summary>
        private static void ValidateRecoveryAssets(RecoveryInventory inventory) {
            ValidateRecoveryInventory(inventory);
            foreach (List<RecoveryEquipment> list in new[] { inventory.guns, inventory.passives, inventory.actives }) {
                foreach (RecoveryEquipment item in list) {
                    PickupObject asset = PickupObjectDatabase.GetById(item.state.pickupId);
                    RequireRecovery(asset != null && EquipmentKind(asset) == item.state.kind, "A saved equipment asset is unavailable.");
                    foreach (int mergedId in item.mergedGuns) RequireRecovery(PickupObjectDatabase.GetById(mergedId) is Gun, "A saved merged gun is unavailable.");
                }
            }
        }
        /// <summary>
        /// The clone is positioned at the player and destroyed if it is the wrong kind or if
        /// applying state fails. Actives are marked ForceAsExtant before mounting.
        /// </summary>
        private PickupObject CreateRecoveryItem(RecoveryEquipment item, PlayerController player) {
            PickupObject asset = PickupObjectDatabase.GetById(item.state.pickupId);
            RequireRecovery(asset != null && EquipmentKind(asset) == item.state.kind, "A saved equipment asset is unavailable (id=" + item.state.pickupId + ").");
            GameObject clone = UnityEngine.Object.Instantiate<GameObject>(asset.gameObject, (Vector3)player.CenterPosition, Quaternion.identity);
            PickupObject pickup = clone != null ? clone.GetComponent<PickupObject>() : null;
            if (pickup == null || EquipmentKind(pickup) != item.state.kind) {
                if (clone != null) UnityEngine.Object.Destroy(clone);
                throw new InvalidDataException("A saved equipment asset could not be instantiated (id=" + item.state.pickupId + ").");
            }
            try {
                ApplyPickupState(pickup, item.state, false, false);
                PlayerItem active = pickup as PlayerItem;
                if (active != null) active.ForceAsExtant = true;
                return pickup;
            } catch {
                UnityEngine.Object.Destroy(clone);
                throw;
            }
        }
        private static bool RecoveryItemMounted(PickupObject pickup, PlayerController player) {
            if (pickup is PassiveItem) return player.passiveItems.Contains((PassiveItem)pickup);
            return pickup is PlayerItem && player.activeItems.Contains((PlayerItem)pickup);
        }
        /// <summary>
        /// Either returns true or throws. After a failed pickup, the clone is destroyed only if the
        /// player does not hold it.
        /// </summary>
        private bool MountRecoveryItem(PickupObject prepared, RecoveryEquipment item, PlayerController player) {
            try {
                prepared.Pickup(player);
                RequireRecovery(RecoveryItemMounted(prepared, player), "The native inventory rejected a saved item.");
                ApplyPickupState(prepared, item.state, true, false);
                return true;
            } catch (Exception ex) {
                bool mounted = RecoveryItemMounted(prepared, player);
                LogBoth("Recovery: saved " + (item.state.kind == 2 ? "passive" : "active") + " id=" + item.state.pickupId + (mounted ? " mounted only partially" : " skipped") + " after a mounting failure: " + ex.Message);
                if (!mounted) UnityEngine.Object.Destroy(prepared.gameObject);
                throw new InvalidDataException("A saved item was not fully restored.", ex);
            }
        }
        /// <summary>
        /// Guns are added from the database template, not from a prepared clone. Merged guns are
        /// taped on before state is applied, and MidGameDeserialize runs last.
        /// </summary>
        private Gun MountRecoveryGun(RecoveryEquipment item, PlayerController player) {
            Gun gun = null;
            try {
                Gun template = PickupObjectDatabase.GetById(item.state.pickupId) as Gun;
                RequireRecovery(template != null, "A saved gun is unavailable (id=" + item.state.pickupId + ").");
                gun = player.inventory.AddGunToInventory(template, false);
                RequireRecovery(gun != null, "The native inventory rejected a saved gun.");
                // ValidateRecoveryAssets has already checked that every merged id resolves to a
                // Gun.
                foreach (int mergedId in item.mergedGuns) DuctTapeItem.DuctTapeGuns(PickupObjectDatabase.GetById(mergedId) as Gun, gun);
                ApplyPickupState(gun, item.state, true, false);
                // A fresh list is passed, so changes to the list itself do not reach
                // item.state.extra.
                gun.MidGameDeserialize(new List<object>(item.state.extra));
                return gun;
            } catch (Exception ex) {
                bool mounted = gun != null && player.inventory.AllGuns.Contains(gun);
                LogBoth("Recovery: saved gun id=" + item.state.pickupId + (mounted ? " mounted only partially" : " skipped") + " after a mounting failure: " + ex.Message);
                throw new InvalidDataException("A saved gun was not fully restored.", ex);
            }
        }
        /// <summary>
        /// Runs only after every gun, passive and active is mounted.
        /// </summary>
        private void DeserializeRecoveryItem(PickupObject pickup, RecoveryEquipment item) {
            RequireRecovery(pickup != null, "A saved item is missing before deserialization.");
            try {
                pickup.MidGameDeserialize(new List<object>(item.state.extra));
            } catch (Exception ex) {
                LogBoth("Recovery: saved " + (item.state.kind == 2 ? "passive" : "active") + " id=" + item.state.pickupId + " failed deserialization: " + ex.Message);
                throw new InvalidDataException("A saved item could not be deserialized.", ex);
            }
        }
        /// <summary>
        /// Restores a checkpoint in a fixed order. It validates every asset and clones every
        /// passive and active before anything is removed, so a missing asset fails with the old
        /// inventory intact. Only then does it wipe the inventory and mount the clones, then the
        /// guns, then deserialize. Any failure throws and leaves the player quarantined.
        /// </summary>
        private void ApplyRecoveryInventory(PlayerController player, RecoveryInventory inventory, GunSoulRecovery gunSoul = null) {
            // Nested restores are refused, since the flag snapshots below assume a single level.
            RequireRecovery(!applyingRecovery, "Recovery inventory restore is already active.");
            ValidateRecoveryAssets(inventory);
            RequireRecovery(player != null && (byte)player.characterIdentity == inventory.character, "The saved character must be instantiated before restoring inventory: saved=" + (PlayableCharacters)inventory.character + " actual=" + (player != null ? player.characterIdentity.ToString() : "none") + ".");
            for (int i = recoveryInventoryQuarantine.Count - 1; i >= 0; i--) {
                // A destroyed Unity object compares equal to null, so entries for players that no
                // longer exist are pruned before the quarantine checks.
                if (recoveryInventoryQuarantine[i] == null) recoveryInventoryQuarantine.RemoveAt(i);
            }
            RequireRecovery(!recoveryInventoryQuarantine.Contains(player) && recoveryInventoryQuarantine.Count < 8, "An uncertain native inventory restore requires a fresh player instance.");
            bool previousGrant = applyingPickupGrant;
            bool previousState = applyingPickupState;
            bool previousSpawning = spawningSharedPickup;
            bool previousInitializing = MidGameSaveData.IsInitializingPlayerData;
            bool previousSuppress = EncounterTrackable.SuppressNextNotification;
            bool previousRecovery = applyingRecovery;
            Guid sessionBefore = wireSessionId;
            Guid runBefore = runId;
            Guid participantBefore = participantId;
            uint epochBefore = sessionEpoch;
            byte slotBefore = mySlot;
            bool clientBefore = IsClient;
            int floorBefore = IsClient ? myFloor : hostFloorCounter;
            PickupObject[] passives = new PickupObject[inventory.passives.Count];
            PickupObject[] actives = new PickupObject[inventory.actives.Count];
            bool completed = false;
            // The player enters quarantine before any change and leaves it only on full success. A
            // player whose restore failed partway can never be restored again, and at most 8 such
            // players may be held at once.
            recoveryInventoryQuarantine.Add(player);
            applyingRecovery = applyingPickupGrant = applyingPickupState = spawningSharedPickup = true;
            EncounterTrackable.SuppressNextNotification = true;
            MidGameSaveData.IsInitializingPlayerData = true;
            try {
                RestoreGunSoulRecoveryPlayer(player, gunSoul);
                // Clones are made while the old inventory still exists, so a clone that cannot be
                // created aborts before anything is destroyed.
                for (int i = 0; i < inventory.passives.Count; i++) passives[i] = CreateRecoveryItem(inventory.passives[i], player);
                for (int i = 0; i < inventory.actives.Count; i++) actives[i] = CreateRecoveryItem(inventory.actives[i], player);
                // The current gun stops firing before all guns are destroyed.
                if (player.CurrentGun != null) player.CurrentGun.CeaseAttack(false, null);
                player.inventory.DestroyAllGuns();
                player.RemoveAllPassiveItems();
                player.RemoveAllActiveItems();
                player.ownerlessStatModifiers = new List<StatModifier>();
                // These private fields are reset to null along with the ownerless modifiers.
                foreach (string fieldName in new[] { "m_turboSpeedModifier", "m_turboRollSpeedModifier", "m_turboEnemyBulletModifier" }) {
                    typeof(PlayerController).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, null);
                }
                foreach (StatModifier modifier in inventory.modifiers) {
                    player.ownerlessStatModifiers.Add(new StatModifier { statToBoost = modifier.statToBoost, modifyType = modifier.modifyType, amount = modifier.amount, isMeatBunBuff = modifier.isMeatBunBuff });
                }
                player.CharacterUsesRandomGuns = (inventory.flags & 2) != 0;
                player.IsTemporaryEeveeForUnlock = (inventory.flags & 32) != 0;
                // Sets the game-wide challenge mode, not a per-player value.
                ChallengeManager.ChallengeModeType = (ChallengeModeType)inventory.challenge;
                for (int i = 0; i < inventory.passives.Count; i++) {
                    if (!MountRecoveryItem(passives[i], inventory.passives[i], player)) passives[i] = null;
                }
                for (int i = 0; i < inventory.actives.Count; i++) {
                    if (!MountRecoveryItem(actives[i], inventory.actives[i], player)) actives[i] = null;
                }
                Gun[] guns = new Gun[inventory.guns.Count];
                for (int i = 0; i < inventory.guns.Count; i++) guns[i] = MountRecoveryGun(inventory.guns[i], player);
                for (int i = 0; i < inventory.passives.Count; i++) DeserializeRecoveryItem(passives[i], inventory.passives[i]);
                for (int i = 0; i < inventory.actives.Count; i++) DeserializeRecoveryItem(actives[i], inventory.actives[i]);
                // The native inventory must hold exactly the saved counts before stats are
                // recalculated.
                RequireRecovery(player.inventory.AllGuns.Count == inventory.guns.Count && player.passiveItems.Count == inventory.passives.Count && player.activeItems.Count == inventory.actives.Count, "The native inventory does not match the saved counts.");
                // Gun state is applied again after stats are recalculated, so the saved values are
                // what remains after the recalculation.
                player.stats.RecalculateStats(player, false, false);
                for (int i = 0; i < inventory.guns.Count; i++) {
                    Gun gun = guns[i];
                    RequireRecovery(gun != null && player.inventory.AllGuns.Contains(gun), "A restored gun left the native inventory.");
                    ApplyPickupState(gun, inventory.guns[i].state, true, false);
                    // Bit 8 of the saved gun state flags holds HasEverBeenAcquiredByPlayer.
                    gun.HasEverBeenAcquiredByPlayer = (inventory.guns[i].state.flags & 8) != 0;
                }
                player.carriedConsumables.KeyBullets = inventory.keys;
                player.carriedConsumables.Currency = inventory.currency;
                player.Blanks = inventory.blanks;
                player.MasteryTokensCollectedThisRun = inventory.mastery;
                player.HasTakenDamageThisRun = (inventory.flags & 4) != 0;
                player.HasFiredNonStartingGun = (inventory.flags & 8) != 0;
                player.healthHaver.ForceSetCurrentHealth(inventory.health);
                player.healthHaver.Armor = inventory.armor;
                // The saved index is mapped through the mounted guns, because their positions in
                // AllGuns may differ. ChangeGun takes a relative step: with the current gun at 1
                // and the target at 3, it is called with 2.
                int selectedIndex = inventory.selectedGun >= 0 && inventory.selectedGun < guns.Length ? player.inventory.AllGuns.IndexOf(guns[inventory.selectedGun]) : -1;
                Gun currentGun = player.inventory.GetTargetGunWithChange(0);
                if (selectedIndex >= 0 && currentGun != null) player.inventory.ChangeGun(selectedIndex - player.inventory.AllGuns.IndexOf(currentGun), true, true);
                // A saved -1 (no active item) is stored as 0.
                if (RecoverySelectedItem != null) RecoverySelectedItem.SetValue(player, Math.Max(0, inventory.selectedItem));
                // SwapToAlternateCostume toggles, so it is called only when the current costume
                // differs from the saved bit.
                if (player.IsUsingAlternateCostume != ((inventory.flags & 1) != 0)) player.SwapToAlternateCostume(null);
                if ((inventory.flags & 16) != 0 && player.GetComponent<Bloodthirst>() == null) {
                    player.gameObject.AddComponent<Bloodthirst>();
                } else if ((inventory.flags & 16) == 0 && player.GetComponent<Bloodthirst>() != null) {
                    UnityEngine.Object.Destroy(player.GetComponent<Bloodthirst>());
                }
                // The session, run, participant, epoch, slot, role, floor and primary player were
                // snapshotted before the native calls. If any of them changed during the restore,
                // the result is rejected and the player stays quarantined.
                RequireRecovery(Instance == this && GameManager.HasInstance && ReferenceEquals(GameManager.Instance.PrimaryPlayer, player) && wireSessionId == sessionBefore && runId == runBefore && participantId == participantBefore && sessionEpoch == epochBefore && mySlot == slotBefore && IsClient == clientBefore && (IsClient ? myFloor : hostFloorCounter) == floorBefore, "Recovery inventory ownership changed during native restoration.");
                // Recheck the counts and every mounted instance after finalization, since the
                // native calls above may replace items.
                RequireRecovery(player.inventory.AllGuns.Count == guns.Length && player.passiveItems.Count == passives.Length && player.activeItems.Count == actives.Length, "The restored inventory changed during native finalization.");
                foreach (Gun gun in guns) RequireRecovery(gun != null && player.inventory.AllGuns.Contains(gun), "A restored gun was replaced during native finalization.");
                foreach (PickupObject passive in passives) RequireRecovery(RecoveryItemMounted(passive, player), "A restored passive was replaced during native finalization.");
                foreach (PickupObject active in actives) RequireRecovery(RecoveryItemMounted(active, player), "A restored active was replaced during native finalization.");
                completed = true;
                recoveryInventoryQuarantine.Remove(player);
            } finally {
                try {
                    // Only clones that never reached the player are destroyed. Mounted ones stay
                    // with the quarantined player.
                    if (!completed) {
                        foreach (PickupObject[] group in new[] { passives, actives }) {
                            foreach (PickupObject clone in group) {
                                if (clone != null && !RecoveryItemMounted(clone, player)) {
                                    try {
                                        UnityEngine.Object.Destroy(clone.gameObject);
                                    } catch (Exception ex) {
                                        LogBoth("Recovery clone cleanup failed: " + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                } finally {
                    // This is an inner finally, so the flags are reset even if clone cleanup
                    // throws. Restoring the snapshots rather than writing false keeps any outer
                    // values.
                    applyingRecovery = previousRecovery;
                    applyingPickupGrant = previousGrant;
                    applyingPickupState = previousState;
                    spawningSharedPickup = previousSpawning;
                    MidGameSaveData.IsInitializingPlayerData = previousInitializing;
                    EncounterTrackable.SuppressNextNotification = previousSuppress;
                }
            }
        }
        /// <summary>
        /// Kind 4 maps to 2, kind 2 to 18, kind 1 to 17, and every other kind to 10.
        /// </summary>
        private static ushort RecoveryBodyFormat(byte kind, byte[] bytes, int offset) {
            ushort format = kind == 4 ? (ushort)2 : kind == 2 ? (ushort)18 : kind == 1 ? (ushort)17 : (ushort)10;
            // For kinds 1, 2 and 4, the format is one higher when the payload has at least 16
            // bytes and they are all zero. For example, kind 1 gives 17 normally and 18 in that
            // case. Pack and unpack both call this, so the rule must stay identical on both sides.
            if ((kind == 1 || kind == 2 || kind == 4) && bytes.Length - offset >= 16 && BitConverter.ToUInt64(bytes, offset) == 0ul && BitConverter.ToUInt64(bytes, offset + 8) == 0ul) return (ushort)(format + 1);
            return format;
        }
        private static byte[] PackRecoveryFile(byte kind, byte[] payload) {
            RequireRecovery(payload != null && payload.Length <= 1048576, "Recovery file is too large.");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            using (SHA256 sha = SHA256.Create()) {
                writer.Write(RecoveryMagic);
                writer.Write(RecoveryBodyFormat(kind, payload, 0));
                writer.Write(kind);
                // Reserved byte; UnpackRecoveryFile requires it to be zero.
                writer.Write((byte)0);
                writer.Write(payload.Length);
                writer.Write(sha.ComputeHash(payload));
                writer.Write(payload);
                return stream.ToArray();
            }
        }
        private static byte[] UnpackRecoveryFile(byte kind, byte[] encoded) {
            // Header layout is 4 bytes magic, 2 format, 1 kind, 1 zero byte, 4 payload length and
            // 32 SHA-256 bytes, so the payload starts at 44. The largest accepted file is 1048576
            // + 44 = 1048620. Any header mismatch returns null instead of throwing.
            if (encoded == null || encoded.Length < 44 || encoded.Length > 1048620 || BitConverter.ToUInt32(encoded, 0) != RecoveryMagic || encoded[6] != kind || encoded[7] != 0 || BitConverter.ToInt32(encoded, 8) != encoded.Length - 44) return null;
            ushort stored = BitConverter.ToUInt16(encoded, 4);
            ushort expected = RecoveryBodyFormat(kind, encoded, 44);
            // A stored format that differs from the computed one is accepted only in these listed
            // pairs, and only when the first 16 payload bytes are not all zero. Kind 1 also
            // accepts 16 in place of 17. Kind 2 also accepts 12, 13, 14, 16 or 17 in place of 18.
            if (stored != expected
                && !(kind == 1 && expected == 17 && stored == 16)
                && !(kind == 2 && expected == 18 && (stored == 12 || stored == 13 || stored == 14 || stored == 16 || stored == 17))) return null;
            byte[] payload = new byte[encoded.Length - 44];
            Array.Copy(encoded, 44, payload, 0, payload.Length);
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(payload);
                // The stored hash sits at offsets 12 to 43.
                for (int i = 0; i < hash.Length; i++) {
                    if (hash[i] != encoded[12 + i]) return null;
                }
            }
            return payload;
        }
        private static void WriteRecoveryFile(string path, byte kind, byte[] payload) {
            recoveryFileWriter.RequireSuccess(recoveryFileWriter.Enqueue(path, kind, payload));
        }
    }
}
