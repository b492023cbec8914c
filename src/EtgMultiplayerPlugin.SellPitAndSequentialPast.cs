/*
 * Mirrors the shop's sell pit between host and clients, and runs several character Past scenes one
 * after another after the Ark. On clients, a sold pickup is shrunk toward its first position frame
 * by frame and removed only after the shrink ends and the begin acknowledgment has gone out. The
 * host republishes changed sales, resends the first packet to peers that have not acknowledged it,
 * and sends sell-pit explosion phases as environment states that clients replay. For the Past
 * sequence, the host saves the primary player's loadout, queues every slot whose character maps to
 * a Past scene, drops entries as their scenes load, and hooks the credits to start the next entry.
 * Meanwhile clients show a transition overlay that locks input.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Works only on a sale's first-seen presentation and only when enemy dummies may be
        /// created. It finds or creates the shared pickup, starts the sale once, then moves the
        /// shown scale and position toward their targets.
        /// </summary>
        void ApplySellPickup(SellPickupPresentation sale)
        {
            if (!sale.firstSeen || !CanCreateEnemyDummies()) return;
            NetPickup entry;
            // A pickup not yet known locally is created from the sale's id, state, position and
            // owner.
            if (!netPickupsById.TryGetValue(sale.id, out entry)) entry = CreateOwnedSharedPickup(sale.id, sale.state, sale.position, sale.owner);
            if (entry == null || entry.pickup == null) return;
            PickupObject obj = entry.pickup;
            // A negative beginFrame marks a sale that has not started, so this setup block runs
            // once per presentation.
            if (sale.beginFrame < 0)
            {
                sale.beginFrame = sale.displayFrame = Time.frameCount;
                obj.IsBeingSold = true;
                DetachPickupInteraction(obj);
                GameManager.Instance.PrimaryPlayer.RemoveBrokenInteractable(obj as IPlayerInteractable);
                // A Gun, PassiveItem and PlayerItem are separate types, so the else-if chain
                // removes at most one minimap icon.
                Gun gun = obj as Gun; PassiveItem passive = obj as PassiveItem; PlayerItem active = obj as PlayerItem;
                if (gun != null) gun.GetRidOfMinimapIcon(); else if (passive != null) passive.GetRidOfMinimapIcon(); else if (active != null) active.GetRidOfMinimapIcon();
                // Disables the debris component, then re-activates whichever object carries the
                // pickup (the debris holder or the pickup itself), so the shrinking sprite stays
                // visible.
                if (entry.debris != null) entry.debris.enabled = false;
                (entry.debris != null ? entry.debris.gameObject : obj.gameObject).SetActive(true);
            }
            // Comparing displayFrame with the current frame makes the shrink step run at most once
            // per frame, even if this method is called more than once in that frame.
            if (sale.displayFrame != Time.frameCount)
            {
                sale.displayFrame = Time.frameCount;
                Vector2 target = sale.position; float scale = sale.scale;
                // Once a removal for this id is waiting, the target scale becomes 0.01 and the
                // target moves right from the first position by half the sprite width times the
                // scale lost over 0.99. Example: extents.x 0.5 and firstScale 1 give 0.5*0.99/0.99
                // = 0.5.
                if (sellPickupRemovals.ContainsKey(sale.id)) { scale = 0.01f; target = sale.firstPosition + new Vector2((obj.sprite.GetBounds().extents.x * (sale.firstScale - scale)) / 0.99f, 0f); }
                // Scale only shrinks, at 1.98 per second of BraveTime. Position lerps by the share
                // of the remaining gap covered this step, so both reach their targets together.
                // Example: 1 toward 0.01 with delta 0.1 gives next 0.802 and a fraction of
                // 0.198/0.99 = 0.2.
                if (scale < sale.displayScale)
                { float next = Mathf.MoveTowards(sale.displayScale, scale, (0.5f * 3.96f) * BraveTime.DeltaTime); sale.displayPosition = Vector2.Lerp(sale.displayPosition, target, (sale.displayScale - next) / (sale.displayScale - scale)); sale.displayScale = next; }
                // The begin acknowledgment is sent once, on the first displayed frame.
                if (!sale.beginAcknowledged) { sale.beginAcknowledged = true; SendSellControlAck(1, sale.id, 1u); }
            }
            // Applies the shown position (z is kept) and a uniform scale on every call.
            // UpdateZDepth refreshes the sprite depth after the move.
            Vector3 pos = obj.transform.position; pos.x = sale.displayPosition.x; pos.y = sale.displayPosition.y; obj.transform.position = pos;
            obj.transform.localScale = new Vector3(sale.displayScale, sale.displayScale, 1f); if (obj.sprite != null) obj.sprite.UpdateZDepth();
        }
        /// <summary>
        /// A client retires sales whose pickup already has an outcome or a completed grant. The
        /// host republishes each unclaimed sale and retries first packets.
        /// </summary>
        void TickSellPresentation()
        {
            sellPickupRetired.Clear();
            foreach (SellPickupPresentation sale in sellPickupPresentations.Values)
            {
                if (IsClient && (pickupOutcomes.ContainsKey(sale.id) || completedPickupGrants.Contains(sale.id))) { sellPickupRetired.Add(sale.id); continue; }
                // A waiting removal runs only after the begin acknowledgment and once the shown
                // scale reaches 0.01, so the shrink finishes before the pickup is removed.
                if (IsClient) { ApplySellPickup(sale); byte[] b; if (sellPickupRemovals.TryGetValue(sale.id, out b) && sale.beginAcknowledged && sale.displayScale <= 0.01f) HandlePickupRemove(b); }
                else if (!sale.entry.claimed)
                {
                    // Each peer with an assigned slot whose lastRx is under 8 is added as a
                    // recipient.
                    foreach (Peer r in peers.Values) if (r.assignedSlot > 0 && r.lastRx < 8f) sale.recipients.Add(r.originBinding);
                    // A missing host pickup is committed with 255. A moved or rescaled pickup is
                    // republished. Otherwise the last packet is rebroadcast every 0.1 unscaled
                    // seconds.
                    if (sale.entry.pickup == null) CommitHostPickup(sale.entry, 255);
                    else if (((Vector2)sale.entry.pickup.transform.position - sale.position).sqrMagnitude > 0f || sale.entry.pickup.transform.localScale.x != sale.scale) PublishSellPickup(sale);
                    else if (Time.unscaledTime >= sale.nextSend) { BroadcastWorldPacket(sale.packet); sale.nextSend = Time.unscaledTime + 0.1f; }
                }
                // Retries the first packet every 0.35 unscaled seconds to live recipients that
                // have not acknowledged it. This runs even after the entry is claimed.
                if (!IsClient && Time.unscaledTime >= sale.nextBeginRetry) { sale.nextBeginRetry = Time.unscaledTime + 0.35f; foreach (Peer r in peers.Values) if (r.assignedSlot > 0 && r.lastRx < 8f && sale.recipients.Contains(r.originBinding) && !sale.acknowledged.Contains(r.originBinding)) SendWorldPacket(sale.firstPacket, r.handle); }
            }
            // Retired ids are removed after the loop, because removing from a dictionary while a
            // foreach runs over it throws.
            foreach (int id in sellPickupRetired) sellPickupPresentations.Remove(id);
            TickSellPitDelivery();
        }
        /// <summary>
        /// Runs on the host only. Wraps the pit-opening coroutine in a LightingEnumerator; the
        /// second delegate logs exceptions.
        /// </summary>
        public static void SellPitOpeningPostfix(SellCellController __instance, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || p.IsClient) return;
            // The original enumerator is captured so the callback can inspect its Current value.
            IEnumerator native = __result;
            __result = new LightingEnumerator(native, delegate(bool completed)
            {
                // Nothing is published until the pit is flagged as exploded.
                if (__instance == null || !(bool)SellPitExploded.GetValue(__instance)) return;
                // Phase 3 when the top sprite already shows the exploded sprite. Phase 2 when the
                // routine has not completed and is not waiting on a WaitForSeconds. Phase 1
                // otherwise.
                byte phase = __instance.CellTopSprite.CurrentSprite.name == __instance.ExplodedSellSpriteName ? (byte)3 : (!completed && !(native.Current is WaitForSeconds) ? (byte)2 : (byte)1);
                p.PublishSellPitState(__instance, phase);
            }, delegate(Exception error) { p.LogBoth("Sell pit observation failed: " + error.Message); });
        }
        /// <summary>
        /// Returns false only for a client in a started session; under Harmony's prefix convention,
        /// that skips the original disable on clients.
        /// </summary>
        public static bool SellPitDisablePrefix() { EtgMultiplayerPlugin p = Instance; return p == null || !p.sessionStarted || !p.IsClient; }
        /// <summary>
        /// After the disable, the host publishes phase 3 if the pit is exploded and shows the
        /// exploded sprite.
        /// </summary>
        public static void SellPitDisablePostfix(SellCellController __instance) { EtgMultiplayerPlugin p = Instance; if (p != null && p.sessionStarted && !p.IsClient && (bool)SellPitExploded.GetValue(__instance) && __instance.CellTopSprite.CurrentSprite.name == __instance.ExplodedSellSpriteName) p.PublishSellPitState(__instance, 3); }
        /// <summary>
        /// The phase is stored in hitPoints and only moves forward. A phase equal to or below the
        /// stored one returns early, so repeated calls send nothing. Each accepted phase bumps the
        /// revision.
        /// </summary>
        void PublishSellPitState(SellCellController seller, byte phase)
        {
            int id = EnvironmentId(16, seller); EnvironmentState state;
            if (environmentStates.TryGetValue(id, out state)) { if (state.hitPoints >= phase) return; }
            else { state = new EnvironmentState { id = id, kind = 16, position = seller.transform.position }; environmentStates.Add(id, state); }
            state.revision++; state.hitPoints = phase; state.terminalTrigger = true; QueueSellPitStage(state); PublishEnvironmentState(state, 5, 0);
        }
        void HandleSellPitState(byte[] packet)
        {
            // The packet is read as: id at byte 8, revision at 12, position at 16 and 20, a status
            // byte at 24 that must equal 5, and the phase as a float at 28.
            int id = BitConverter.ToInt32(packet, 8); uint revision = BitConverter.ToUInt32(packet, 12);
            Vector2 pos = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20)); float phase = BitConverter.ToSingle(packet, 28);
            if (id <= 0 || revision == 0 || packet[24] != 5 || !IsFinite(pos.x) || !IsFinite(pos.y) || (phase != 1f && phase != 2f && phase != 3f)) return;
            // The revision is compared through an unchecked signed difference, so equal or older
            // revisions are dropped even across uint wraparound. Example: stored 4294967295 and
            // incoming 1 give a difference of 2, which is accepted.
            EnvironmentState direct; if (environmentStates.TryGetValue(id, out direct) && unchecked((int)(revision - direct.revision)) <= 0) return;
            // Pre-marking the applied phase as 2 makes ApplySellPitState skip the explosion effect
            // for this packet.
            if (packet[4] != 100 && phase == 3f) sellPitApplied[id] = 2;
            // The incoming state replaces the stored one instead of merging with it.
            EnvironmentState state = new EnvironmentState { id = id, kind = 16, revision = revision, position = pos, hitPoints = phase, lastStatus = 5 };
            environmentStates[id] = state; ApplySellPitState(state);
        }
        /// <summary>
        /// Does nothing when replay is not allowed or when the tagged SellCellController's id does
        /// not match. Otherwise it marks the pit exploded and turns off the dweller's interaction
        /// and approach.
        /// </summary>
        void ApplySellPitState(EnvironmentState state)
        {
            if (!EnvironmentReplayAllowed()) return;
            GameObject go = GameObject.FindGameObjectWithTag("SellCellController"); SellCellController seller = go != null ? go.GetComponent<SellCellController>() : null;
            if (seller == null || EnvironmentId(16, seller) != state.id) return;
            byte old; sellPitApplied.TryGetValue(state.id, out old); byte phase = (byte)state.hitPoints;
            SellPitExploded.SetValue(seller, true); seller.SellPitDweller.PreventInteraction = true; seller.SellPitDweller.PreventCoopInteraction = true; seller.SellPitDweller.playerApproachRadius = -1f;
            // The explosion effect plays only if the last applied phase was below 2, and only for
            // phase 2 or for phase 3 at revision 3. A client whose first packet is phase 3 at
            // revision 3 still sees the blast; at later revisions it does not.
            if (old < 2) { if (phase == 2 || (phase == 3 && state.revision == 3)) Instantiate(seller.SellExplosionVFX, seller.transform.position, Quaternion.identity); }
            if (phase == 3)
            {
                seller.CellTopSprite.SetSprite(seller.ExplodedSellSpriteName); DungeonData data = GameManager.Instance.Dungeon.data;
                // Columns start at 1, so the first column keeps its flag. Every other in-bounds
                // cell of the pit, offset from its floored position, stops preventing falls.
                for (int x = 1; x < seller.GetWidth(); x++) for (int y = 0; y < seller.GetHeight(); y++)
                { IntVector2 cell = seller.transform.position.IntXY(VectorConversions.Floor) + new IntVector2(x, y); if (data.CheckInBoundsAndValid(cell)) data[cell].fallingPrevented = false; }
            }
            // Records the applied phase so later replays can compare against it.
            sellPitApplied[state.id] = phase; state.terminalTrigger = true;
        }
        /// <summary>
        /// Resets all sell-pit and sell-pickup collections together.
        /// </summary>
        void ClearSellPresentation() { sellPickupPresentations.Clear(); sellPickupRetired.Clear(); sellPitApplied.Clear(); sellPickupRemovals.Clear(); sellPitDeliveries.Clear(); sellPitReplays.Clear(); }
        /// <summary>
        /// Returns early if a snapshot already exists, so repeated calls keep the first capture. It
        /// records the primary player's guns with ammo, the current gun, passives, actives, keys,
        /// currency, blanks, armor and health.
        /// </summary>
        void CapturePreArkLoadoutSnapshot()
        {
            if (preArkLoadoutSnapshot != null) return;

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController p = gm != null ? gm.PrimaryPlayer : null;
            if (p == null || p.inventory == null) return;

            PreArkLoadoutSnapshot s = new PreArkLoadoutSnapshot();
            if (p.inventory.AllGuns != null)
            {
                for (int i = 0; i < p.inventory.AllGuns.Count; i++)
                {
                    Gun g = p.inventory.AllGuns[i];
                    if (g == null) continue;
                    s.guns.Add(new SavedGunEntry { pickupId = g.PickupObjectId, ammo = g.ammo });
                }
            }
            if (p.CurrentGun != null) s.currentGunPickupId = p.CurrentGun.PickupObjectId;

            if (p.passiveItems != null)
            {
                for (int i = 0; i < p.passiveItems.Count; i++) if (p.passiveItems[i] != null) s.passiveIds.Add(p.passiveItems[i].PickupObjectId);
            }
            if (p.activeItems != null)
            {
                for (int i = 0; i < p.activeItems.Count; i++) if (p.activeItems[i] != null) s.activeIds.Add(p.activeItems[i].PickupObjectId);
            }
            if (p.carriedConsumables != null)
            {
                s.keys = p.carriedConsumables.KeyBullets;
                s.currency = p.carriedConsumables.Currency;
            }
            s.blanks = p.Blanks;
            if (p.healthHaver != null)
            {
                s.armor = p.healthHaver.Armor;
                s.maxHealth = p.healthHaver.GetMaxHealth();
                s.currentHealth = p.healthHaver.GetCurrentHealth();
            }

            preArkLoadoutSnapshot = s;
            // Capturing resets the cleared flag. Restore runs only once something sets that flag
            // back to true.
            preArkLoadoutClearedByPriorPast = false;
            LogBoth("SEQUENTIAL-PAST: captured pre-Ark loadout snapshot guns=" + s.guns.Count +
                " passives=" + s.passiveIds.Count + " actives=" + s.activeIds.Count +
                " keys=" + s.keys + " shells=" + s.currency);
        }

        /// <summary>
        /// Runs only when the cleared flag is set. ArkController.IsResettingPlayers stays true for
        /// the whole restore, and finally puts back its earlier value even after an exception.
        /// </summary>
        void RestorePreArkLoadoutSnapshot(PlayerController player)
        {
            if (player == null || preArkLoadoutSnapshot == null || !preArkLoadoutClearedByPriorPast) return;
            PreArkLoadoutSnapshot s = preArkLoadoutSnapshot;
            bool oldReset = ArkController.IsResettingPlayers;
            ArkController.IsResettingPlayers = true;
            try
            {
                if (player.inventory != null)
                {
                    // Every gun is destroyed and rebuilt from database templates. True is passed
                    // for the gun whose id matches the saved current gun.
                    player.inventory.DestroyAllGuns();
                    for (int i = 0; i < s.guns.Count; i++)
                    {
                        SavedGunEntry entry = s.guns[i];
                        PickupObject pickup = PickupObjectDatabase.GetById(entry.pickupId);
                        Gun gunTemplate = pickup as Gun;
                        if (gunTemplate == null) continue;
                        Gun gun = player.inventory.AddGunToInventory(gunTemplate, entry.pickupId == s.currentGunPickupId);
                        // Saved ammo is capped at AdjustedMaxAmmo; infinite-ammo guns and negative
                        // saved ammo keep the new gun's ammo.
                        if (gun != null && !gun.InfiniteAmmo && entry.ammo >= 0) gun.ammo = Mathf.Min(entry.ammo, gun.AdjustedMaxAmmo);
                    }
                }
                // Passive and active items are granted only when the player lacks that id, so
                // nothing is duplicated.
                for (int i = 0; i < s.passiveIds.Count; i++)
                {
                    int id = s.passiveIds[i];
                    if (player.HasPickupID(id)) continue;
                    PickupObject pickup = PickupObjectDatabase.GetById(id);
                    if (pickup != null) LootEngine.GivePrefabToPlayer(pickup.gameObject, player);
                }
                for (int i = 0; i < s.activeIds.Count; i++)
                {
                    int id = s.activeIds[i];
                    if (player.HasPickupID(id)) continue;
                    PickupObject pickup = PickupObjectDatabase.GetById(id);
                    if (pickup != null) LootEngine.GivePrefabToPlayer(pickup.gameObject, player);
                }
                if (player.carriedConsumables != null)
                {
                    player.carriedConsumables.KeyBullets = s.keys;
                    player.carriedConsumables.Currency = s.currency;
                }
                player.Blanks = s.blanks;
                if (player.healthHaver != null)
                {
                    // Health is skipped under the forced zero-health state or when the saved max
                    // is zero. Max health is only raised, and current health is clamped to the
                    // max.
                    if (!player.ForceZeroHealthState && s.maxHealth > 0f)
                    {
                        if (player.healthHaver.GetMaxHealth() < s.maxHealth) player.healthHaver.SetHealthMaximum(s.maxHealth);
                        if (s.currentHealth > 0f) player.healthHaver.ForceSetCurrentHealth(Mathf.Min(s.currentHealth, player.healthHaver.GetMaxHealth()));
                    }
                    // Armor is only raised, never lowered.
                    player.healthHaver.Armor = Mathf.Max(player.healthHaver.Armor, s.armor);
                }
                // Clearing the flag keeps the restore from running twice.
                preArkLoadoutClearedByPriorPast = false;
                LogBoth("SEQUENTIAL-PAST: restored pre-Ark loadout snapshot for non-clearing Past.");
            }
            catch (Exception e)
            {
                LogBoth("SEQUENTIAL-PAST: restore pre-Ark loadout error: " + e.Message);
            }
            finally
            {
                ArkController.IsResettingPlayers = oldReset;
            }
        }

        /// <summary>
        /// Scans the pickup database for the first BulletThatCanKillThePast and caches its positive
        /// id. On an exception or no match it returns 303 without caching, so the next call scans
        /// again.
        /// </summary>
        static int GetPastBulletPickupId()
        {
            if (cachedPastBulletPickupId > 0) return cachedPastBulletPickupId;
            try
            {
                if (PickupObjectDatabase.Instance != null && PickupObjectDatabase.Instance.Objects != null)
                {
                    List<PickupObject> all = PickupObjectDatabase.Instance.Objects;
                    for (int i = 0; i < all.Count; i++)
                    {
                        if (all[i] is BulletThatCanKillThePast)
                        {
                            cachedPastBulletPickupId = all[i].PickupObjectId;
                            return cachedPastBulletPickupId;
                        }
                    }
                }
            }
            catch { }
            return 303;
        }

        /// <summary>
        /// For slot 0 the local primary player counts if PastAccessible is set or the id is held.
        /// Every slot, slot 0 included, can also match through the pickup id in its vitals equip
        /// text.
        /// </summary>
        bool SlotHoldsPastBullet(int slot)
        {
            int pastId = GetPastBulletPickupId();
            if (slot == 0)
            {
                GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
                PlayerController me = gm != null ? gm.PrimaryPlayer : null;
                if (me != null && (me.PastAccessible || me.HasPickupID(pastId))) return true;
            }
            PlayerVitals v;
            if (playerVitals.TryGetValue(slot, out v) && v != null && !string.IsNullOrEmpty(v.equipText)
                && MasteryHiddenFloorRules.EquipTextContainsPickupId(v.equipText, pastId))
                return true;
            return false;
        }

        /// <summary>
        /// Cultist sets the co-op flag and Gunslinger sets the Gunslinger flag. Any other character
        /// returns false with empty scene and name.
        /// </summary>
        static bool TryMapCharacterToPastScene(PlayableCharacters character, out string scene, out bool isCoopPast, out bool isGunslingerPast, out string displayName)
        {
            isCoopPast = false;
            isGunslingerPast = false;
            switch (character)
            {
                case PlayableCharacters.Convict:
                    scene = "fs_convict";
                    displayName = MenuText("The Convict", "罪犯");
                    return true;
                case PlayableCharacters.Pilot:
                    scene = "fs_pilot";
                    displayName = MenuText("The Pilot", "飞行员");
                    return true;
                case PlayableCharacters.Guide:
                    scene = "fs_guide";
                    displayName = MenuText("The Hunter", "猎人");
                    return true;
                case PlayableCharacters.Soldier:
                    scene = "fs_soldier";
                    displayName = MenuText("The Marine", "陆战队员");
                    return true;
                case PlayableCharacters.Robot:
                    scene = "fs_robot";
                    displayName = MenuText("The Robot", "机器人");
                    return true;
                case PlayableCharacters.Bullet:
                    scene = "fs_bullet";
                    displayName = MenuText("The Bullet", "子弹人");
                    return true;
                case PlayableCharacters.CoopCultist:
                    scene = "fs_coop";
                    isCoopPast = true;
                    displayName = MenuText("The Cultist", "邪教徒");
                    return true;
                case PlayableCharacters.Gunslinger:
                    scene = "tt_bullethell";
                    isGunslingerPast = true;
                    displayName = MenuText("The Gunslinger", "枪手");
                    return true;
                default:
                    scene = "";
                    displayName = "";
                    return false;
            }
        }

        /// <summary>
        /// Walks slots 0 to 3. A non-cultist needs the past bullet; a cultist needs at least two
        /// connected slots, and only one cultist entry is kept, appended last. Example: Convict
        /// with bullet, Cultist, Pilot with bullet gives Convict, Pilot, Cultist.
        /// </summary>
        List<SequentialPastEntry> BuildPastBulletHoldersSnapshot()
        {
            List<SequentialPastEntry> list = new List<SequentialPastEntry>();
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null) return list;

            int connected = 0;
            for (int slot = 0; slot <= 3; slot++)
                if (CoopSlotConnected(slot)) connected++;

            SequentialPastEntry coopPast = null;
            for (int slot = 0; slot <= 3; slot++)
            {
                if (!CoopSlotConnected(slot)) continue;
                PlayableCharacters ch;
                if (slot == 0)
                {
                    if (gm.PrimaryPlayer == null) continue;
                    ch = gm.PrimaryPlayer.characterIdentity;
                }
                else
                {
                    Peer peer;
                    // Peers without an entry or with charIdentity 255 are skipped.
                    if (!remotePlayers.TryGetValue(slot, out peer) || peer == null || peer.charIdentity == 255) continue;
                    ch = (PlayableCharacters)peer.charIdentity;
                }

                bool coopCultist = ch == PlayableCharacters.CoopCultist;
                if (coopCultist && connected < 2) continue;
                if (coopCultist && coopPast != null) continue;
                if (!coopCultist && !SlotHoldsPastBullet(slot)) continue;

                string scene, display;
                bool mappedCoop, mappedGun;
                if (!TryMapCharacterToPastScene(ch, out scene, out mappedCoop, out mappedGun, out display)) continue;
                SequentialPastEntry e = new SequentialPastEntry
                {
                    slot = slot,
                    character = ch,
                    scene = scene,
                    isCoopPast = mappedCoop,
                    isGunslingerPast = mappedGun,
                    displayName = display,
                };
                if (mappedCoop) coopPast = e; else list.Add(e);
            }
            if (coopPast != null) list.Add(coopPast);
            return list;
        }

        internal bool HasQueuedSequentialPast() { return hostSequentialPastQueue.Count > 0; }
        internal bool FirstQueuedPastIsCoopPast() { return hostSequentialPastQueue.Count > 0 && hostSequentialPastQueue[0].isCoopPast; }

        /// <summary>
        /// Host only. The loadout is captured before the queue is rebuilt, and any pending
        /// transition flag is reset.
        /// </summary>
        void PrepareSequentialPastQueueOnArk()
        {
            if (IsClient || !hosting) return;
            CapturePreArkLoadoutSnapshot();
            hostSequentialPastQueue.Clear();
            hostSequentialPastTransitioning = false;
            List<SequentialPastEntry> snapshot = BuildPastBulletHoldersSnapshot();
            for (int i = 0; i < snapshot.Count; i++) hostSequentialPastQueue.Add(snapshot[i]);
            if (hostSequentialPastQueue.Count > 0)
            {
                string names = "";
                for (int i = 0; i < hostSequentialPastQueue.Count; i++)
                {
                    SequentialPastEntry e = hostSequentialPastQueue[i];
                    if (i > 0) names += ", ";
                    names += "s" + e.slot + ":" + e.character + "->" + e.scene;
                }
                LogBoth("SEQUENTIAL-PAST: queued " + hostSequentialPastQueue.Count + " holder(s): " + names);
            }
        }

        /// <summary>
        /// Entering tt_bullethell outside the Gunslinger past clears the whole queue. Otherwise the
        /// first entry matching the scene and the Gunslinger flag is removed, and only that one.
        /// </summary>
        void NotifyHostCustomLevelLoadedForSequentialPast(string custom)
        {
            if (IsClient || !hosting || hostSequentialPastTransitioning || string.IsNullOrEmpty(custom)) return;
            if (custom == "tt_bullethell" && !GameManager.IsGunslingerPast)
            {
                if (hostSequentialPastQueue.Count > 0)
                {
                    LogBoth("SEQUENTIAL-PAST: party entered normal Bullet Hell; clearing sequential past queue.");
                    hostSequentialPastQueue.Clear();
                }
                return;
            }
            if (hostSequentialPastQueue.Count == 0) return;

            for (int i = 0; i < hostSequentialPastQueue.Count; i++)
            {
                SequentialPastEntry e = hostSequentialPastQueue[i];
                if (!string.Equals(e.scene, custom, StringComparison.Ordinal)) continue;
                if (e.isGunslingerPast != GameManager.IsGunslingerPast) continue;
                hostSequentialPastQueue.RemoveAt(i);
                LogBoth("SEQUENTIAL-PAST: started s" + e.slot + " (" + e.scene + "), remaining=" + hostSequentialPastQueue.Count);
                break;
            }
        }

        /// <summary>
        /// Pops the queue head and sets the transitioning flag before starting the coroutine. While
        /// that flag is set, this and the other queue hooks return early.
        /// </summary>
        bool TryAdvanceToNextQueuedPast()
        {
            if (IsClient || !hosting || hostSequentialPastTransitioning || hostSequentialPastQueue.Count == 0) return false;
            SequentialPastEntry next = hostSequentialPastQueue[0];
            hostSequentialPastQueue.RemoveAt(0);
            hostSequentialPastTransitioning = true;
            LogBoth("SEQUENTIAL-PAST: deferring final victory to run next holder s" + next.slot + " (" + next.character + " -> " + next.scene + "), remaining=" + hostSequentialPastQueue.Count);
            StartCoroutine(AdvanceToNextQueuedPastCR(next));
            return true;
        }

        /// <summary>
        /// Does nothing while still in a past scene. Boss music is stopped first; if no next Past
        /// starts, intercepted stays false and the credits proceed.
        /// </summary>
        void OnSequentialPastCreditsIntercept(ref bool intercepted, ref IEnumerator waitRoutine)
        {
            if (IsClient || !hosting || hostSequentialPastTransitioning || hostSequentialPastQueue.Count == 0) return;
            bool inPastScene = pastSceneArk != null
                || (GameManager.HasInstance && GameManager.Instance != null
                    && GameManager.Instance.CurrentLevelOverrideState == GameManager.LevelOverrideState.CHARACTER_PAST);
            if (inPastScene) return;

            if (bossMusicPlaying)
            {
                bossMusicPlaying = false; bossMusicTrack = "";
                bossMusicVictoryEnding = true; bossMusicStops++; bossMusicNextSendAt = 0f;
            }
            if (!TryAdvanceToNextQueuedPast()) return;

            intercepted = true;
            waitRoutine = WaitSequentialPastTransitionCR();
        }

        /// <summary>
        /// Holds the credits until the transitioning flag clears, the session ends or this side
        /// becomes a client.
        /// </summary>
        IEnumerator WaitSequentialPastTransitionCR()
        {
            while (sessionStarted && !IsClient && hostSequentialPastTransitioning)
                yield return null;
        }

        void OnClientSequentialPastTransitionFrame(PastSceneWire.Frame frame)
        {
            ApplyClientSequentialPastTransition(frame);
        }

        /// <summary>
        /// Values hold slot, character, remaining (floored at 0) and duration (clamped to 1.2–5). A
        /// hidden frame or fewer than four values clears the overlay. Ending replays are aborted
        /// and past-scene views cleared before it is shown.
        /// </summary>
        void ApplyClientSequentialPastTransition(PastSceneWire.Frame frame)
        {
            if (frame == null || !IsClient) return;
            if (!frame.Visible || frame.Values == null || frame.Values.Length < 4)
            {
                ClearSequentialPastTransitionOverlay();
                return;
            }
            if (convictEndingReplay != null) { convictEndingReplay = null; clientEndingReplayAborted = true; }
            if (guideEndingReplay != null) { guideEndingReplay = null; clientEndingReplayAborted = true; }
            ClearPastScene();
            ClearBossDeathView();
            ClearCoopPastDuel();
            TimeTubeCreditsController.IsTimeTubing = false;
            if (Pixelator.HasInstance && Pixelator.Instance != null)
            {
                Pixelator.Instance.ClearFreezeFrame();
                Pixelator.Instance.DoFinalNonFadedLayer = false;
            }
            int nextSlot = Mathf.RoundToInt(frame.Values[0]);
            PlayableCharacters nextChar = (PlayableCharacters)Mathf.RoundToInt(frame.Values[1]);
            int remaining = Mathf.Max(0, Mathf.RoundToInt(frame.Values[2]));
            float dur = Mathf.Clamp(frame.Values[3], 1.2f, 5f);
            string nextName = frame.Text ?? "";
            string nextScene = frame.Source ?? "";
            ShowSequentialPastTransitionOverlay(nextSlot, nextChar, nextName, nextScene, remaining, dur);
        }

        /// <summary>
        /// seqPastInputLocked makes the input override apply once, so repeated frames do not stack
        /// overrides.
        /// </summary>
        void ShowSequentialPastTransitionOverlay(int nextSlot, PlayableCharacters nextChar, string nextName, string nextScene, int remaining, float duration)
        {
            seqPastTransitionVisible = true;
            seqPastTransitionStartAt = Time.unscaledTime;
            seqPastTransitionDuration = duration;
            seqPastTransitionNextSlot = nextSlot;
            seqPastTransitionNextChar = nextChar;
            seqPastTransitionNextName = nextName ?? "";
            seqPastTransitionNextScene = nextScene ?? "";
            seqPastTransitionRemaining = remaining;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm != null && gm.PrimaryPlayer != null && !seqPastInputLocked)
            {
                gm.PrimaryPlayer.SetInputOverride("seq_past_transition");
                seqPastInputLocked = true;
            }
        }

        /// <summary>
        /// The input override is released only if this overlay set it.
        /// </summary>
        void ClearSequentialPastTransitionOverlay()
        {
            seqPastTransitionVisible = false;
            seqPastTransitionNextSlot = -1;
            seqPastTransitionRemaining = 0;
            seqPastTransitionNextName = "";
            seqPastTransitionNextScene = "";
            if (seqPastInputLocked)
            {
                seqPastInputLocked = false;
                GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
                if (gm != null && gm.PrimaryPlayer != null) gm.PrimaryPlayer.ClearInputOverride("seq_past_transition");
            }
        }
    }
}
