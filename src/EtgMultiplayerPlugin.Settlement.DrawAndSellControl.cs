/*
 * Builds the settlement screen's item icons and draws its panel, and carries the host/client
 * traffic that plays out selling pickups and sell-pit stages. Icons come first from guns in local
 * player inventories, then from weapons replicated by peers in slots 0 to 3; other item ids fall
 * back to the pickup database, and every result is cached by pickup id. Panel GUI styles are built
 * lazily and rebuilt when the screen-height scale changes. For selling, the host publishes pickup
 * presentations and queues numbered sell-pit stage packets; clients acknowledge them. Clients
 * buffer stages by revision and replay them in order, pausing for an acknowledgement after each
 * terminal stage.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
        {
        /// <summary>
        /// Clears the runtime icon cache and refills it in two passes, both keyed by pickup id. The
        /// local-inventory pass runs first and the peer-weapon pass second, so a peer weapon with
        /// the same id replaces the local icon. Any exception stops the capture and is logged, and
        /// icons stored before the failure stay in the cache.
        /// </summary>
        private void CaptureRuntimeWeaponIcons()
        {
        ClearSettlementIconCache();
        try
        {
        GameManager gm = GameManager.Instance;
        if (gm == null || gm.AllPlayers == null)
            return;
        for (int p = 0; p < gm.AllPlayers.Length; p++)
            {
            PlayerController player = gm.AllPlayers[p];
            if (player == null || player.inventory == null)
                continue;
            for (int i = 0; i < player.inventory.AllGuns.Count; i++)
            {
            Gun gun = player.inventory.AllGuns[i];
            // Ids of zero or below are skipped, so they never become cache keys.
            if (gun == null || gun.PickupObjectId <= 0)
                continue;
            SettlementIcon icon = ResolveRuntimeGunIcon(gun);
            if (icon != null)
                {
                SettlementIcon old;
                // An icon already stored under this id has its texture released before the entry
                // is overwritten, so the old texture is not left orphaned.
                if (settlementRuntimeWeaponIcons.TryGetValue(gun.PickupObjectId, out old))
                    DestroySettlementTexture(old);
                settlementRuntimeWeaponIcons[gun.PickupObjectId] = icon;
                }
            }
            }
        for (int slot = 0; slot < 4; slot++)
            {
            Peer peer = PeerForSlot(slot);
            // Slots whose replicated gun id equals TrapOwnerFamily are left out.
            if (peer != null && peer.remoteGunId != TrapOwnerFamily)
                {
                GunVisualResource visual = ResolveGunVisual(peer.remoteGunId);
                RemoteWeaponDescriptor d = DescriptorFor(slot);
                // The id lookup is replaced by a lookup on the descriptor's collection hash and
                // base sprite when it found no collection or when its collection hash differs from
                // the descriptor. With no descriptor, the id-based result is kept even if it is
                // null.
                if (visual == null || visual.collection == null ||
                    d == null || d.collectionHash != CollectionHash(visual.collection))
                    {
                    if (d != null)
                        visual = ResolveGunVisualByHash(d.collectionHash, d.baseSpriteId);
                    }
                if (visual != null && visual.collection != null)
                    {
                    int replicatedSprite = peer.remoteGunSprite;
                    // Out-of-range sprite indexes fall back to the descriptor's base sprite, or
                    // else the visual's own sprite. Example: with 40 definitions, a replicated
                    // sprite of 45 or -1 is replaced; 39 is kept.
                    if (replicatedSprite < 0 ||
                        replicatedSprite >= visual.collection.spriteDefinitions.Length)
                        replicatedSprite = d != null ? d.baseSpriteId : visual.spriteId;
                    SettlementIcon icon = ResolveCollectionIcon(
                        visual.collection,
                        replicatedSprite);
                    if (icon != null)
                        {
                        SettlementIcon old;
                        if (settlementRuntimeWeaponIcons.TryGetValue(
                            (int)peer.remoteGunId, out old))
                            DestroySettlementTexture(old);
                        settlementRuntimeWeaponIcons[(int)peer.remoteGunId] = icon;
                        }
                    }
                }
            }
        LogBoth("Settlement runtime weapon icons captured: " +
            settlementRuntimeWeaponIcons.Count);
        }
        catch (Exception ex)
        {
        LogBoth("Settlement runtime weapon capture failed: " +
            ex.GetType().Name + " " + ex.Message);
        }
        }

        /// <summary>
        /// Looks up one pickup id with the same search order as the capture: local inventories
        /// first, then peer slots. It returns the first non-null icon and does not touch the cache.
        /// Exceptions are swallowed, and null means nothing was found.
        /// </summary>
        private SettlementIcon ResolveLiveGunIcon(int pickupId)
        {
        try
        {
        GameManager gm = GameManager.Instance;
        if (gm != null && gm.AllPlayers != null)
            for (int p = 0; p < gm.AllPlayers.Length; p++)
            {
            PlayerController player = gm.AllPlayers[p];
            if (player == null || player.inventory == null)
                continue;
            for (int i = 0; i < player.inventory.AllGuns.Count; i++)
            {
            Gun gun = player.inventory.AllGuns[i];
            if (gun != null && gun.PickupObjectId == pickupId)
                {
                SettlementIcon icon = ResolveRuntimeGunIcon(gun);
                if (icon != null)
                    return icon;
                }
            }
            }
        for (int slot = 0; slot < 4; slot++)
            {
            Peer peer = PeerForSlot(slot);
            if (peer == null || peer.remoteGunId != pickupId)
                continue;
            RemoteWeaponDescriptor d = DescriptorFor(slot);
            // The descriptor hash check is the same as in the capture pass, but here the fallback
            // only runs when a descriptor exists.
            GunVisualResource visual = ResolveGunVisual((ushort)pickupId);
            if (d != null && (visual == null || visual.collection == null ||
                d.collectionHash != CollectionHash(visual.collection)))
                visual = ResolveGunVisualByHash(d.collectionHash, d.baseSpriteId);
            if (visual == null || visual.collection == null)
                continue;
            int replicatedSprite = peer.remoteGunSprite;
            if (replicatedSprite < 0 ||
                replicatedSprite >= visual.collection.spriteDefinitions.Length)
                replicatedSprite = d != null ? d.baseSpriteId : visual.spriteId;
            SettlementIcon icon = ResolveCollectionIcon(
                visual.collection,
                replicatedSprite);
            if (icon != null)
                return icon;
            }
        }
        catch (Exception) {}
        return null;
        }
        /// <summary>
        /// Gets an icon for a database pickup. Guns first try a live icon from someone's inventory.
        /// Otherwise the icon comes from the pickup's sprite collection after the sprite
        /// definition, its UVs and its texture are checked, and null is returned at the first
        /// failed check.
        /// </summary>
        private SettlementIcon ResolvePickupIcon(int pickupId)
        {
        PickupObject pickup = PickupObjectDatabase.GetById(pickupId);
        if (pickup == null)
            return null;
        Gun instantGun = pickup as Gun;
        if (instantGun != null)
            {
            SettlementIcon live = ResolveLiveGunIcon(pickupId);
            if (live != null)
                return live;
            }
        tk2dBaseSprite sprite = pickup.sprite;
        int spriteId = sprite == null ? -1 : sprite.spriteId;
        // For guns, the gun's own sprite and DefaultSpriteID replace the pickup sprite chosen just
        // above.
        Gun gun = pickup as Gun;
        if (gun != null)
            {
            sprite = gun.GetSprite();
            spriteId = gun.DefaultSpriteID;
            }
        if (sprite == null || sprite.Collection == null ||
            sprite.Collection.spriteDefinitions == null ||
            spriteId < 0 || spriteId >= sprite.Collection.spriteDefinitions.Length)
            return null;
        tk2dSpriteDefinition def = sprite.Collection.spriteDefinitions[spriteId];
        // At least four UVs are required because the diagnostic below reads indexes 0 to 3.
        if (def == null || def.uvs == null || def.uvs.Length < 4)
            return null;
        Material mat = def.materialInst != null ? def.materialInst : def.material;
        if (mat == null || mat.mainTexture == null)
            return null;
        // The diagnostic is written once per pickup id, as long as settlementIconDiagLogged keeps
        // its entries.
        if (!settlementIconDiagLogged.Contains(pickupId))
            {
            settlementIconDiagLogged.Add(pickupId);
            StringBuilder uvs = new StringBuilder();
            for (int i = 0; i < 4; i++)
                {
                if (i > 0)
                    uvs.Append(";");
                // Invariant culture with four decimals keeps the log the same in every locale;
                // 0.125 prints as 0.1250.
                uvs.Append(def.uvs[i].x.ToString(
                    "0.0000",
                    System.Globalization.CultureInfo.InvariantCulture));
                uvs.Append(",");
                uvs.Append(def.uvs[i].y.ToString(
                    "0.0000",
                    System.Globalization.CultureInfo.InvariantCulture));
                }
            LogBoth("Settlement pickup sprite id=" + pickupId +
                " name=" + pickup.name +
                " gun=" + (gun != null ? 1 : 0) +
                " spriteId=" + spriteId +
                " def=" + def.name +
                " flip=" + def.flipped +
                " extract=" + (def.extractRegion ? 1 : 0) +
                " region=" + def.regionX + "," + def.regionY + "," +
                def.regionW + "x" + def.regionH +
                " tex=" + mat.mainTexture.width + "x" +
                mat.mainTexture.height + " uvs=" + uvs);
            }
        return ResolveCollectionIcon(sprite.Collection, spriteId);
        }

        /// <summary>
        /// Fills settlementIcons for every item id in the settlement rows. Ids that already have a
        /// runtime icon with a texture, or that were resolved or marked missing before, are
        /// skipped. Each remaining id is resolved at most once per cache lifetime.
        /// </summary>
        private void PrepareSettlementItemIcons()
        {
        if (settlementView == null)
            return;
        for (int r = 0; r < settlementView.rows.Count; r++)
            {
            List<int> items = settlementView.rows[r].items;
            for (int i = 0; i < items.Count; i++)
                {
                int id = items[i];
                SettlementIcon cached;
                if (settlementRuntimeWeaponIcons.TryGetValue(id, out cached) &&
                    cached != null && cached.texture != null)
                    continue;
                if (settlementIcons.ContainsKey(id) ||
                    settlementIconMissing.Contains(id))
                    continue;
                SettlementIcon icon = ResolvePickupIcon(id);
                // A null result is stored too, and the id is recorded as missing, so later passes
                // skip it instead of retrying the lookup.
                settlementIcons[id] = icon;
                if (icon == null)
                    settlementIconMissing.Add(id);
                }
            }
        }

        private float SettlementPanelScale()
        {
        // The scale is the screen height over 1080, clamped between 1 and
        // PlayerBurnBurstBaseMagnitude. For example, 1440 rows give 1.333 if the upper bound
        // allows it, and 720 rows give 0.667, which is raised to 1.
        float scale = Mathf.Clamp(Screen.height / 1080f, 1f, PlayerBurnBurstBaseMagnitude);
        // A change over 0.001 nulls the five cached panel styles so their font sizes are rebuilt
        // from the new scale on next use.
        if (Mathf.Abs(scale - settlementPanelScale) > 0.001f)
            {
            settlementPanelScale = scale;
            settlementTitleStyle = null;
            settlementHeadStyle = null;
            settlementCellStyle = null;
            settlementNameStyle = null;
            settlementPickupNameStyle = null;
            }
        return Mathf.Clamp(settlementPanelScale, 1f, PlayerBurnBurstBaseMagnitude);
        }

        /// <summary>
        /// Returns a shared label style from a cache keyed by zoom, clamped to 0.5–1.5 and rounded
        /// to hundredths. For example, zoom 1.0 gives key 100 and font size 14, and zoom 0.5 gives
        /// key 50 with its font of 7 raised to the minimum of 11.
        /// </summary>
        private GUIStyle CardCellStyle(float zoom, Color color)
        {
        if (settlementCardCellStyles == null)
            settlementCardCellStyles = new Dictionary<int, GUIStyle>();
        int key = Mathf.RoundToInt(Mathf.Clamp(zoom, 0.5f, 1.5f) * 100f);
        GUIStyle style;
        if (!settlementCardCellStyles.TryGetValue(key, out style) ||
            style == null)
            {
            style = new GUIStyle(GUI.skin.label);
            style.fontSize = Mathf.Max(
                11,
                Mathf.RoundToInt(14f * zoom));
            style.alignment = TextAnchor.UpperLeft;
            style.clipping = TextClipping.Clip;
            style.wordWrap = false;
            settlementCardCellStyles[key] = style;
            }
        // Color is set on every call because callers with the same zoom share one style object; it
        // has to be used before the next call changes it.
        style.normal.textColor = color;
        return style;
        }

        /// <summary>
        /// The style is created on first use and again after SettlementPanelScale clears it, with
        /// font size 9 times the scale and at least 1. Its text color is reset on every call.
        /// </summary>
        private GUIStyle PickupNameStyle()
        {
        float scale = SettlementPanelScale();
        if (settlementPickupNameStyle == null)
            {
            settlementPickupNameStyle = new GUIStyle(GUI.skin.label);
            settlementPickupNameStyle.fontSize = Mathf.Max(
                1,
                Mathf.RoundToInt(9f * scale));
            settlementPickupNameStyle.alignment = TextAnchor.LowerCenter;
            settlementPickupNameStyle.clipping = TextClipping.Clip;
            settlementPickupNameStyle.wordWrap = false;
            }
        settlementPickupNameStyle.normal.textColor = new Color(
            1f,
            0.86f,
            0.58f);
        return settlementPickupNameStyle;
        }

        private PlayerRunStats RowStatsOf(SettlementViewRow row)
        {
        // Once the settlement is finalized, rows read from the settlementStats snapshot; before
        // that they read the live runStats. The result is null when the row's slot has no entry.
        Dictionary<int, PlayerRunStats> source = settlementFinalized
            ? settlementStats
            : runStats;
        PlayerRunStats stats;
        if (!source.TryGetValue(row.slot, out stats))
            return null;
        return stats;
        }

        private void DrawSettlement()
        {
        // Drawing needs the panel to be visible and the settlement to be either pending or
        // finalized. An open death summary page suppresses it.
        if (!settlementVisible || (!settlementPending && !settlementFinalized))
            return;
        if (deathSummaryPage != null)
            return;
        float s = SettlementPanelScale();
        // Only the title style is tested because SettlementPanelScale clears all of these styles
        // together, so a null title means the whole set has to be rebuilt.
        if (settlementTitleStyle == null)
            {
            ResolveNativeSkin();
            settlementTitleStyle = new GUIStyle(GUI.skin.label);
            // The title uses the native font size plus 4 when one was resolved; otherwise it uses
            // 20 times the scale.
            settlementTitleStyle.fontSize = nativeFontSize > 0
                ? nativeFontSize + 4
                : Mathf.RoundToInt(20f * s);
            settlementTitleStyle.alignment = TextAnchor.MiddleLeft;
            settlementHeadStyle = new GUIStyle(GUI.skin.label);
            settlementHeadStyle.fontSize = Mathf.RoundToInt(13f * s);
            settlementHeadStyle.alignment = TextAnchor.MiddleCenter;
            settlementHeadStyle.normal.textColor = new Color(
                0.78f,
                0.80f,
                0.83f);
            settlementHeadStyle.wordWrap = false;
            settlementHeadStyle.clipping = TextClipping.Clip;
            // This flag is computed from the settings just set above, so here it comes out true.
            settlementPanelTextWrapFree =
                !settlementHeadStyle.wordWrap &&
                settlementHeadStyle.clipping == TextClipping.Clip;
            // The cell style copies the header style and the name style copies the cell style, so
            // the no-wrap and clip settings carry through the chain.
            settlementCellStyle = new GUIStyle(settlementHeadStyle);
            settlementCellStyle.fontSize = Mathf.RoundToInt(14f * s);
            settlementCellStyle.normal.textColor = Color.white;
            settlementNameStyle = new GUIStyle(settlementCellStyle);
            settlementNameStyle.alignment = TextAnchor.MiddleLeft;
            }
        SettlementEnsureView();
        SettlementViewModel view = settlementView;
        settlementViewModelDraws++;
        DrawTeamSettlement(view);
        }

        /// <summary>
        /// Checks a sell-control packet before it is handled. Every kind needs at least 24 bytes,
        /// the current wire revision at byte 6's neighbour at index 7, and a positive id at offset
        /// 8. Kind 1 must be exactly 24 bytes with revision 1, and kind 3 must be 24 bytes with
        /// revision 1–3. Kind 2 must be the 40-byte layout written by QueueSellPitStage: revision
        /// 1–3, finite floats at offsets 16 and 20, and a stage value of 1, 2 or 3 at offset 28.
        /// </summary>
        private static bool IsCompleteSellControlPacket(byte[] packet)
        {
        if (packet.Length < 24 || packet[7] != WireRevision ||
            BitConverter.ToInt32(packet, 8) <= 0)
            return false;
        uint revision = BitConverter.ToUInt32(packet, 12);
        if (packet[6] == 1)
            return packet.Length == 24 && revision == 1u;
        if (packet[6] == 3)
            return packet.Length == 24 && revision >= 1u && revision <= 3u;
        if (packet[6] != 2 || packet.Length != 40 ||
            revision < 1u || revision > 3u ||
            packet[24] != 5 || packet[25] != 16)
            return false;
        float stage = BitConverter.ToSingle(packet, 28);
        return IsFinite(BitConverter.ToSingle(packet, 16)) &&
            IsFinite(BitConverter.ToSingle(packet, 20)) &&
            (stage == 1f || stage == 2f || stage == 3f);
        }

        /// <summary>
        /// Reuses the pickup-control builder and then overwrites the kind, the wire revision and
        /// the revision at offset 12 before sending the packet to manualPeer.
        /// </summary>
        private void SendSellControlAck(byte kind, int id, uint revision)
        {
        byte[] packet = BuildPickupControl(100, id);
        packet[6] = kind;
        packet[7] = WireRevision;
        Array.Copy(BitConverter.GetBytes(revision), 0, packet, 12, 4);
        SendWorldPacket(packet, manualPeer);
        }

        /// <summary>
        /// On a client, only stage packets (kind 2) are handled. They are buffered by revision, and
        /// TickSellPitDelivery applies them in order. On the host, acknowledgements are accepted
        /// only from known peers with an assigned slot.
        /// </summary>
        private void HandleSellControl(byte[] packet, PeerHandle source)
        {
        int id = BitConverter.ToInt32(packet, 8);
        uint revision = BitConverter.ToUInt32(packet, 12);
        if (IsClient)
            {
            if (packet[6] != 2)
                return;
            SellPitReplay replay;
            if (!sellPitReplays.TryGetValue(id, out replay))
                {
                replay = new SellPitReplay();
                sellPitReplays.Add(id, replay);
                }
            // An old or repeated revision is answered with the current revision so the host can
            // move on. No answer is sent while an acknowledgement is still being held back.
            // Example: the replay is at 2 and a packet for revision 1 arrives, so an ack for 2 is
            // sent.
            if (revision <= replay.revision)
                {
                if (!replay.awaitingAck)
                    SendSellControlAck(3, id, replay.revision);
                return;
                }
            replay.pending[revision] = packet;
            return;
            }
        Peer peer;
        if (!hosting || !peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0)
            return;
        // A kind 1 ack counts only if the peer was recorded as a recipient when the sale was first
        // published.
        if (packet[6] == 1)
            {
            SellPickupPresentation sale;
            if (sellPickupPresentations.TryGetValue(id, out sale) &&
                sale.recipients.Contains(peer.originBinding))
                {
                sale.acknowledged.Add(peer.originBinding);
                return;
                }
            }
        else
            {
            SellPitDelivery delivery;
            uint acknowledged;
            // A stage ack can only move forward and cannot go past the number of queued stages.
            // Example: 2 stages and a stored ack of 1 means revision 2 is stored, while revision 3
            // or 1 is ignored.
            if (packet[6] == 3 &&
                sellPitDeliveries.TryGetValue(id, out delivery) &&
                delivery.acknowledged.TryGetValue(peer.originBinding, out acknowledged) &&
                revision > acknowledged && revision <= delivery.stages.Count)
                delivery.acknowledged[peer.originBinding] = revision;
            }
        }

        /// <summary>
        /// Decides whether a pickup removal has to wait for the sell presentation. This only
        /// applies to packets flagged at byte 23 for this client's floor. It returns false when
        /// removal can go ahead now. Otherwise it stores the packet, cancels any pending spawn of
        /// the pickup and makes the pickup non-interactive.
        /// </summary>
        private bool DeferSellPickupRemoval(int id, byte[] packet)
        {
        if (packet[23] != 1 || BitConverter.ToUInt16(packet, 5) != myFloor)
            return false;
        SellPickupPresentation sale;
        // The presentation is finished once its begin was acknowledged and its displayed scale has
        // shrunk to 0.01 or less. The stored removal is then dropped, and the local owner's sell
        // cell gets the "sold" event.
        if (sellPickupPresentations.TryGetValue(id, out sale) &&
            sale.beginAcknowledged && sale.displayScale <= 0.01f)
            {
            sellPickupRemovals.Remove(id);
            if (sale.owner == participantId)
                {
                GameObject cellObject = GameObject.FindGameObjectWithTag("SellCellController");
                SellCellController cell = cellObject != null
                    ? cellObject.GetComponent<SellCellController>()
                    : null;
                if (cell != null)
                    cell.SellPitDweller.SendPlaymakerEvent("playerSoldSomething");
                }
            return false;
            }
        sellPickupRemovals[id] = packet;
        pendingPickupSpawns.Remove(id);
        pickupSpawnRetryAt.Remove(id);
        NetPickup entry;
        if (netPickupsById.TryGetValue(id, out entry) && entry.pickup != null)
            {
            entry.pickup.IsBeingSold = true;
            DetachPickupInteraction(entry.pickup);
            }
        return true;
        }

        /// <summary>
        /// Sends a pickup outcome to one peer. The lookup expects pickupOutcomes to already hold
        /// this id. Peers who are not beneficiaries get a cached copy with byte 22 set to 255 and
        /// bytes 24–39 cleared.
        /// </summary>
        private void SendPickupOutcomePacket(byte[] packet, Peer peer)
        {
        int id = BitConverter.ToInt32(packet, 8);
        PickupOutcome outcome = pickupOutcomes[id];
        if (!outcome.beneficiaries.Contains(peer.participantId))
            {
            if (outcome.removalPacket == null)
                {
                outcome.removalPacket = (byte[])outcome.packet.Clone();
                outcome.removalPacket[22] = 255;
                Array.Clear(outcome.removalPacket, 24, 16);
                }
            packet = outcome.removalPacket;
            }
        SellPickupPresentation sale;
        if (sellPickupPresentations.TryGetValue(id, out sale) &&
            sale.recipients.Contains(peer.originBinding))
            {
            // Sale recipients get a further copy flagged at byte 23 and stamped with the host
            // floor counter. These are the fields DeferSellPickupRemoval checks, and copying keeps
            // the cached packets unchanged.
            packet = (byte[])packet.Clone();
            packet[23] = 1;
            Array.Copy(BitConverter.GetBytes((ushort)hostFloorCounter), 0, packet, 5, 2);
            }
        SendRunPacket(packet, peer.handle);
        }

        private void QueueSellPitStage(EnvironmentState state)
        {
        SellPitDelivery delivery;
        // The first stage for a pit records an acknowledged count of 0 for each peer active at
        // that moment, meaning it has an assigned slot and was heard from in under 8 seconds.
        // Peers that join later are not tracked for this pit.
        if (!sellPitDeliveries.TryGetValue(state.id, out delivery))
            {
            delivery = new SellPitDelivery();
            foreach (Peer peer in peers.Values)
                {
                if (peer.assignedSlot > 0 && peer.lastRx < 8f)
                    delivery.acknowledged[peer.originBinding] = 0u;
                }
            sellPitDeliveries.Add(state.id, delivery);
            }
        // The 40-byte layout matches what IsCompleteSellControlPacket accepts for kind 2. The
        // stage's index in the list is its delivery order.
        byte[] stage = new byte[40];
        Array.Copy(BitConverter.GetBytes(Magic), 0, stage, 0, 4);
        stage[4] = 100;
        stage[6] = 2;
        stage[7] = WireRevision;
        Array.Copy(BitConverter.GetBytes(state.id), 0, stage, 8, 4);
        Array.Copy(BitConverter.GetBytes(state.revision), 0, stage, 12, 4);
        Array.Copy(BitConverter.GetBytes(state.position.x), 0, stage, 16, 4);
        Array.Copy(BitConverter.GetBytes(state.position.y), 0, stage, 20, 4);
        stage[24] = 5;
        stage[25] = 16;
        Array.Copy(BitConverter.GetBytes(state.hitPoints), 0, stage, 28, 4);
        delivery.stages.Add(stage);
        // Resetting nextSend makes the next host tick send the new stage without waiting for the
        // 0.35 second interval.
        delivery.nextSend = 0f;
        }

        /// <summary>
        /// Sends the whole snapshot only when the stage value is 3. It goes to active peers that
        /// are not tracked by this pit's staged delivery, or to every active peer if no delivery
        /// exists.
        /// </summary>
        private void SendSellPitSnapshot(EnvironmentState state, byte[] packet)
        {
        if (state.hitPoints != 3f)
            return;
        SellPitDelivery delivery;
        sellPitDeliveries.TryGetValue(state.id, out delivery);
        foreach (Peer peer in peers.Values)
            {
            if (peer.assignedSlot > 0 && peer.lastRx < 8f &&
                (delivery == null || !delivery.acknowledged.ContainsKey(peer.originBinding)))
                SendWorldPacket(packet, peer.handle);
            }
        }

        private void TickSellPitDelivery()
        {
        if (!IsClient)
            {
            // Every 0.35 seconds per pit, each tracked active peer is sent the stage at the index
            // equal to its acknowledged count. Example: an ack of 1 resends stages[1], and an ack
            // equal to the stage count sends nothing.
            foreach (SellPitDelivery delivery in sellPitDeliveries.Values)
                {
                if (Time.unscaledTime < delivery.nextSend)
                    continue;
                delivery.nextSend = Time.unscaledTime + 0.35f;
                foreach (Peer peer in peers.Values)
                    {
                    uint acknowledged;
                    if (peer.assignedSlot > 0 && peer.lastRx < 8f &&
                        delivery.acknowledged.TryGetValue(peer.originBinding, out acknowledged) &&
                        acknowledged < delivery.stages.Count)
                        SendWorldPacket(delivery.stages[(int)acknowledged], peer.handle);
                    }
                }
            return;
            }
        foreach (KeyValuePair<int, SellPitReplay> pair in sellPitReplays)
            {
            SellPitReplay replay = pair.Value;
            // The frame check means several calls in the same frame still advance each replay only
            // once.
            if (replay.frame == Time.frameCount)
                continue;
            replay.frame = Time.frameCount;
            // After a terminal stage, the client waits for the hold time, measured in game delta
            // time, before acknowledging. Only after that ack does it look at the next buffered
            // revision.
            if (replay.awaitingAck)
                {
                replay.hold -= BraveTime.DeltaTime;
                if (replay.hold > 0f)
                    continue;
                SendSellControlAck(3, pair.Key, replay.revision);
                replay.awaitingAck = false;
                }
            byte[] next;
            // Only the next revision in sequence is applied, so stages that arrive out of order
            // wait in pending. A non-terminal result leaves the revision unchanged, and the same
            // buffered packet is handled again next frame.
            if (replay.pending.TryGetValue(replay.revision + 1u, out next))
                {
                HandleSellPitState(next);
                // The indexer expects HandleSellPitState to have stored a state for this id.
                EnvironmentState state = environmentStates[pair.Key];
                if (!state.terminalTrigger)
                    ApplySellPitState(state);
                if (state.terminalTrigger)
                    {
                    replay.revision++;
                    replay.pending.Remove(replay.revision);
                    // A terminal stage value of 2 holds the ack back for 0.25 seconds; any other
                    // value acks on the next tick.
                    replay.hold = state.hitPoints == 2f ? 0.25f : 0f;
                    replay.awaitingAck = true;
                    }
                }
            }
        }

        /// <summary>
        /// Patches three SellCellController methods, which are looked up by name: postfixes on
        /// AttemptSellItem and HandleSellPitOpening, and a prefix plus a postfix on OnDisable.
        /// </summary>
        private void InstallSellPresentationHooks(Harmony harmony)
        {
        harmony.Patch(
            AccessTools.Method(typeof(SellCellController), "AttemptSellItem"),
            postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "SellPickupStartedPostfix"));
        harmony.Patch(
            AccessTools.Method(typeof(SellCellController), "HandleSellPitOpening"),
            postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "SellPitOpeningPostfix"));
        harmony.Patch(
            AccessTools.Method(typeof(SellCellController), "OnDisable"),
            prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "SellPitDisablePrefix"),
            postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "SellPitDisablePostfix"));
        }

        /// <summary>
        /// The host runs this after a sell attempt when the item is marked as being sold and
        /// belongs to a networked pickup that has no presentation yet. Harmony binds targetItem to
        /// the patched method's parameter of the same name.
        /// </summary>
        public static void SellPickupStartedPostfix(PickupObject targetItem)
        {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted || plugin.IsClient ||
            targetItem == null || !targetItem.IsBeingSold)
            return;
        NetPickup entry;
        if (!plugin.netPickupsByObject.TryGetValue(targetItem.GetInstanceID(), out entry) ||
            plugin.sellPickupPresentations.ContainsKey(entry.netId))
            return;
        SellPickupPresentation sale = new SellPickupPresentation
            {
            id = entry.netId,
            entry = entry,
            state = entry.state,
            owner = entry.owner
            };
        // The presentation is recorded only if publishing worked. A failed publish leaves no
        // entry, so a later attempt can try again.
        if (!plugin.PublishSellPickup(sale))
            return;
        plugin.sellPickupPresentations.Add(sale.id, sale);
        DetachPickupInteraction(targetItem);
        // Hidden drop renderers are turned back on, and the debris or pickup object is activated,
        // so the sale stays visible while the host plays it out.
        if (entry.hiddenDropRenderers != null)
            {
            foreach (Renderer renderer in entry.hiddenDropRenderers)
                {
                if (renderer != null)
                    renderer.enabled = true;
                }
            entry.hiddenDropRenderers = null;
            }
        (entry.debris != null
            ? entry.debris.gameObject
            : targetItem.gameObject).SetActive(true);
        }

        /// <summary>
        /// Appends an 8-byte trailer to the pickup message: the revision, then the x scale. The
        /// revision goes up on each successful publish, so the first packet carries 1. Recipients
        /// are fixed at the first publish from the peers active at that moment.
        /// </summary>
        private bool PublishSellPickup(SellPickupPresentation sale)
        {
        Vector2 position = sale.entry.pickup.transform.position;
        byte[] message = BuildPickupMessage(93, sale.id, sale.state, position, sale.owner, 0);
        // When the message cannot be built, false is returned before any field of the sale
        // changes.
        if (message == null)
            return false;
        sale.position = position;
        sale.scale = sale.entry.pickup.transform.localScale.x;
        sale.revision++;
        sale.packet = new byte[message.Length + 8];
        Array.Copy(message, sale.packet, message.Length);
        Array.Copy(BitConverter.GetBytes(sale.revision), 0, sale.packet, message.Length, 4);
        Array.Copy(BitConverter.GetBytes(sale.scale), 0, sale.packet, message.Length + 4, 4);
        if (sale.firstPacket == null)
            {
            sale.firstPacket = sale.packet;
            foreach (Peer peer in peers.Values)
                {
                if (peer.assignedSlot > 0 && peer.lastRx < 8f)
                    sale.recipients.Add(peer.originBinding);
                }
            }
        BroadcastWorldPacket(sale.packet);
        sale.nextSend = Time.unscaledTime + 0.1f;
        return true;
        }

        private static bool IsCompleteSellPickupPacket(byte[] packet)
        {
        // The minimum of 79 bytes is the 40-byte header plus the 31-byte minimum state plus the
        // 8-byte trailer. Bytes 22 and 23 must both be zero, and those are exactly the bytes the
        // outcome variants set.
        if (packet.Length < 79 || packet[7] != WireRevision ||
            packet[22] != 0 || packet[23] != 0)
            return false;
        int stateLength = BitConverter.ToUInt16(packet, 20);
        // The state length at offset 20 fixes where the trailer sits. Example: a state length of
        // 50 needs a packet of exactly 98 bytes, with the revision at 90 and the scale at 94. A
        // revision of zero is rejected.
        if (stateLength < 31 || stateLength > MaxPickupStateBytes ||
            packet.Length != 40 + stateLength + 8 ||
            BitConverter.ToUInt32(packet, 40 + stateLength) == 0u)
            return false;
        float scale = BitConverter.ToSingle(packet, 40 + stateLength + 4);
        return IsFinite(scale) && scale >= 0f && scale <= 1f;
        }

        /// <summary>
        /// Clients apply a sell presentation update here. Pickups whose outcome or grant has
        /// already arrived are not shown again, but a first-revision packet for them is still
        /// acknowledged so the host stops waiting.
        /// </summary>
        private void HandleSellPickup(byte[] packet)
        {
        if (!IsClient)
            return;
        int id;
        Vector2 position;
        PickupState state = ReadPickupMessage(packet, out id, out position);
        if (state == null)
            return;
        int trailer = 40 + BitConverter.ToUInt16(packet, 20);
        uint revision = BitConverter.ToUInt32(packet, trailer);
        if (pickupOutcomes.ContainsKey(id) || completedPickupGrants.Contains(id))
            {
            if (revision == 1u)
                SendSellControlAck(1, id, 1u);
            return;
            }
        SellPickupPresentation sale;
        if (!sellPickupPresentations.TryGetValue(id, out sale))
            {
            sale = new SellPickupPresentation
                {
                id = id,
                state = state,
                owner = ReadParticipantId(packet, 24)
                };
            sellPickupPresentations.Add(id, sale);
            }
        float scale = BitConverter.ToSingle(packet, trailer + 4);
        // The first position and scale are recorded only once, from the first revision-1 packet
        // seen. The begin ack is sent only after beginAcknowledged is set.
        if (revision == 1u)
            {
            if (!sale.firstSeen)
                {
                sale.firstSeen = true;
                sale.firstPosition = sale.displayPosition = position;
                sale.firstScale = sale.displayScale = scale;
                }
            if (sale.beginAcknowledged)
                SendSellControlAck(1, id, 1u);
            }
        // The signed difference keeps ordering correct across wraparound. Example: 5 against a
        // stored 3 gives 2 and is accepted, while 3 against 5 gives -2 and is ignored.
        if ((int)(revision - sale.revision) > 0)
            {
            sale.revision = revision;
            sale.position = position;
            sale.scale = scale;
            }
        // ApplySellPickup runs on every accepted packet, including repeats, so the displayed
        // presentation keeps catching up to the latest stored target.
        ApplySellPickup(sale);
        }
    }
}
