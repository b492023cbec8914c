/*
 * Handles the host side of active item use and the client side of its results.
 * ExecuteAuthoritativeActiveProfile is the host entry point. It switches on a profile number, runs
 * that effect in the world and returns the point that was acted on. It uses room and prefab
 * choices that were stored earlier in pending fields, and clears each one once it is taken. Client
 * processes apply escape and escape-rope results to their own player with ApplyEscapeOnThisProcess
 * and ApplyEscapeRopeOnThisProcess, and bounded key lists stop a repeated result from being
 * applied twice. The file also decodes corpse-blast effect packets, builds the 28-byte
 * active-item-used packet and counts damage credit through a static hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using UnityEngine;
using Dungeonator;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plays the visual side of a corpse blast from a packet. Byte 6 holds the record count and
        /// bytes 8 to 11 hold the item id. Records of 12 bytes each start at byte 12, so a count of
        /// 2 needs at least 36 bytes. A bad count, a short packet or an item that is not a
        /// corpse-explode item counts as invalid and plays nothing.
        /// </summary>
        private void HandleCorpseBlastFx(byte[] data)
        {
            int count = data[6];
            if (count <= 0 || data.Length < 12 + count * 12) { corpseBlastFxInvalid++; return; }
            CorpseExplodeActiveItem item = ReadActiveItem(BitConverter.ToInt32(data, 8)) as CorpseExplodeActiveItem;
            ExplosionData explosion = item != null ? item.CorpseExplosionData : null;
            if (explosion == null) { corpseBlastFxInvalid++; return; }
            if (GameManager.HasInstance) { var unused = GameManager.Instance; }
            for (int i = 0; i < count; i++)
            {
                // Each record holds two Int16 values for position scaled by 10, two Int16 values
                // for shard force scaled by 100, and a flags byte at offset 8. For example, a raw
                // x of 125 decodes to 12.5 and a raw force of 250 decodes to 2.5.
                int offset = 12 + i * 12;
                Vector2 point = new Vector2(BitConverter.ToInt16(data, offset) / 10f, BitConverter.ToInt16(data, offset + 2) / 10f);
                // A non-finite position skips only this record, and the loop goes on to the next
                // one.
                if (!IsFinite(point.x) || !IsFinite(point.y)) { corpseBlastFxInvalid++; continue; }
                Vector2 shardForce = new Vector2(BitConverter.ToInt16(data, offset + 4) / 100f, BitConverter.ToInt16(data, offset + 6) / 100f);
                byte flags = data[offset + 8];
                try
                {
                    if (explosion.effect) SpawnManager.SpawnVFX(explosion.effect, point, Quaternion.identity);
                    // Flag bit value 2 asks for the crisis-stone synergy shield. It is created
                    // only when the item has that prefab.
                    if ((flags & 2) != 0 && item != null && item.ShieldForCrisisStoneSynergy)
                    {
                        UnityEngine.Object.Instantiate(item.ShieldForCrisisStoneSynergy, point, Quaternion.identity);
                        corpseBlastSynergyShieldsPresented++;
                    }
                    // The synergy bullet is presented only when flag bit 1 is set and the decoded
                    // force is above the 0.0001 threshold. A near-zero force draws no
                    // bullet.
                    if ((flags & 1) != 0 && item != null && IsFinite(shardForce.x) && IsFinite(shardForce.y) && shardForce.sqrMagnitude > 0.0001f
                        && PresentCorpseSynergyBullet(item, point, shardForce)) corpseBlastSynergyBulletsPresented++;
                    // An exception in any one record is caught below, counted as invalid and
                    // logged, so the records after it still play.
                    corpseBlastFxPlayed++;
                }
                catch (Exception e) { corpseBlastFxInvalid++; LogBoth("Corpse blast presentation failed: " + e.Message); }
            }
        }
        /// <summary>
        /// Runs one active item effect on the host and returns the point that was acted on. Most
        /// profiles return the requested point. A goop line returns its start, escape and rope
        /// return the destination room base, a summon returns where it was placed and a folding
        /// table returns its position. Failure paths return origin with applied set to false. The
        /// exception path returns point with applied set to false.
        /// </summary>
        private Vector2 ExecuteAuthoritativeActiveProfile(int slot, int itemId, PlayerItem item, byte profile,
            Vector2 point, Vector2 origin, uint ordinal, byte requestFlags, out bool applied)
        {
            applied = true;
            // Profile 12 (cookie revival) returns before the effect-cause state below is saved or
            // changed.
            if (profile == 12) { applied = ExecuteCookieRevival(origin, slot); return origin; }

            // The previous slot and cause are saved here and restored in the finally block, so
            // nested applies see the right context. effectCauseSlot and effectCauseUntil are not
            // restored: they stay set for 0.6 seconds of unscaled time.
            int oldSlot = applyingEffectSlot; string oldCause = applyingEffectCause;
            applyingEffectSlot = slot;
            applyingEffectCause = "profile=" + profile + " item=" + itemId + " ordinal=" + ordinal;
            effectCauseSlot = slot;
            effectCauseUntil = Time.unscaledTime + 0.6f;
            try
            {
                // The drill uses the chest stored in pendingDrillRequestChest before this call. A
                // wrong item type throws a cast exception, which the catch block turns into
                // applied = false.
                if (profile == 13) { StartRequestedDrill((PaydayDrillItem)item, pendingDrillRequestChest); return point; }
                var strike = item as TargetedAttackPlayerItem;
                // Profile 1 explodes at the point with the strike item's own explosion data, and
                // profile 2 adds a goop circle of the item's radius there. Both use the same
                // as-cast, so a different item type throws and lands in the catch block.
                if (profile == 1) { Exploder.Explode(point, strike.strikeExplosionData, Vector2.zero, null, false, CoreDamageTypes.None); activeItemStrikeAccepted++; return point; }
                if (profile == 2) { DeadlyDeadlyGoopManager manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(strike.goopDefinition); manager.TimedAddGoopCircle(point, strike.goopRadius, 1f, false); activeItemGoopCircleAccepted++; return point; }
                // Profile 3 aims a goop line from origin toward point. Anything shorter than 0.01
                // units is refused, because normalizing it would give no usable direction. For
                // example, origin (0,0), point (3,4), startDistance 1 and attackLength 5 give a
                // line from (0.6,0.8) to (3.6,4.8).
                if (profile == 3) { var directional = (DirectionalAttackActiveItem)item; Vector2 direction = point - origin; float length = direction.magnitude; if (length < 0.01f) { activeItemUseInvalid++; LogBoth("Authoritative goop line for " + itemId + " on slot " + slot + " had no direction; not applied"); applied = false; return origin; } direction /= length; Vector2 start = origin + direction * directional.startDistance; Vector2 end = start + direction * directional.attackLength; DeadlyDeadlyGoopManager manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(directional.goopDefinition); manager.TimedAddGoopLine(start, end, directional.barrageRadius, 1f); activeItemGoopLineAccepted++; return start; }
                if (profile == 4)
                {
                    var radial = (RadialSlowItem)item;
                    int affected = 0;
                    // The radius is squared so the distance test below needs no square root. For
                    // example, a radius of 5 means an enemy counts when its squared distance is 25
                    // or less.
                    float radiusSqr = ((AffectEnemiesInRadiusItem)radial).EffectRadius * ((AffectEnemiesInRadiusItem)radial).EffectRadius;
                    foreach (var kv in enemyStates)
                    {
                        var actor = kv.Value.actor;
                        // Only living normal enemies whose recorded floor matches the host's
                        // current floor are slowed. Tracked enemies left over from earlier floors
                        // are skipped.
                        if (actor == null || kv.Value.floor != hostFloorCounter || actor.healthHaver == null || actor.healthHaver.IsDead || !actor.IsNormalEnemy) continue;
                        Vector2 center = actor.CenterPosition, movement = center - origin;
                        if (movement.sqrMagnitude > radiusSqr) continue;
                        StartCoroutine(ComposeRadialSlow(actor, RadialSlowProgram(actor, radial.InTime, radial.HoldTime, radial.OutTime, radial.MaxTimeModifier)));
                        affected++;
                    }
                    activeItemRadialControlAccepted++;
                    activeItemRadialControlTargets += affected;
                    LogBoth("Authoritative radial control for " + itemId + " on slot " + slot + " at " + origin + " radius=" + ((AffectEnemiesInRadiusItem)radial).EffectRadius + " affected=" + affected + " hold=" + radial.HoldTime + " max=" + radial.MaxTimeModifier);
                    return point;
                }
                if (profile == 5)
                {
                    var shield = (ActiveShieldItem)item;
                    // The shield window ends at scaled game time plus the item's MaxShieldTime, so
                    // pausing or slow motion stretches it.
                    ApplyActiveItemShieldWindow(slot, ordinal, BraveTime.ScaledTimeSinceStartup + shield.MaxShieldTime);
                    activeItemShieldAccepted++;
                    LogBoth("Authoritative shield window for " + itemId + " on slot " + slot + " until +" + shield.MaxShieldTime + "s at " + origin);
                    return point;
                }
                if (profile == 7)
                {
                    Action after = null;
                    // The rooms chosen before this call are read and then cleared at once, so a
                    // later request cannot reuse a stale pair.
                    Dungeonator.RoomHandler from = pendingEscapeFrom, to = pendingEscapeTo;
                    pendingEscapeFrom = null; pendingEscapeTo = null;
                    // The low three bits of pendingTeleporterResult choose the style. Style 2
                    // replaces the destination with a newly created eye room.
                    byte style = (byte)(pendingTeleporterResult & 7);
                    if (style == 2) to = CreateTeleporterEyeRoom();
                    activeItemEscapeAccepted++;
                    if (to == null) return origin;
                    activeItemEscapeAuthorityRoom = new Vector2(to.area.basePosition.x, to.area.basePosition.y);
                    activeItemEscapeDestination = "slot=" + slot + " from=" + from.area.basePosition + " to=" + to.area.basePosition + " name=" + RoomName(to);
                    LogBoth("Authoritative escape for " + itemId + " on slot " + slot + ": " + activeItemEscapeDestination);
                    // Only style 0 unlocks the way into the destination, breaks open a secret
                    // room's first door and queues the remote telefrag to run after the host's
                    // world half of the escape.
                    if (style == 0)
                    {
                        to.EnsureUpstreamLocksUnlocked();
                        if (to.IsSecretRoom && to.secretRoomManager != null && to.secretRoomManager.doorObjects.Count > 0) to.secretRoomManager.doorObjects[0].BreakOpen();
                        after = () => StartCoroutine(TeleporterRemoteTelefrag((TeleporterPrototypeItem)item, to, slot, ordinal, (requestFlags & 1) != 0));
                    }
                    StartCoroutine(HostEscapeWorldHalf(from, to, slot, ordinal, after));
                    return new Vector2(to.area.basePosition.x, to.area.basePosition.y);
                }
                if (profile == 6)
                {
                    var heal = (HealPlayerItem)item;
                    activeItemHealAccepted++;
                    LogBoth("Authoritative heal for " + itemId + " on slot " + slot + " +" + heal.healingAmount + " (the item's own every-player rule)");
                    ApplyHealOnThisProcess(heal, slot, ordinal);
                    return point;
                }
                if (profile == 8)
                {
                    var summon = (SpawnObjectPlayerItem)item;
                    // The summon prefab and room are consumed and cleared before validation, so a
                    // refused summon also drops them.
                    GameObject prefab = pendingSummonPrefab;
                    Dungeonator.RoomHandler room = pendingSummonRoom;
                    pendingSummonPrefab = null; pendingSummonRoom = null;
                    if (prefab == null || room == null) { LogBoth("Authoritative summon for " + itemId + " on slot " + slot + " has no prefab or room; not applied"); applied = false; return origin; }
                    Vector2 at = origin;
                    GameObject summoned = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    AIActor ai = summoned.GetComponent<AIActor>();
                    if (ai == null) ai = summoned.GetComponentInChildren<AIActor>(true);
                    // Lifetime stays 0 unless the spawned object contains a portable turret, in
                    // which case it takes the turret's maxDuration.
                    float lifetime = 0f;
                    var turret = summoned.GetComponentInChildren<PortableTurretController>(true);
                    if (turret != null) lifetime = turret.maxDuration;
                    var ledgerEntity = new SummonedEntity { entity = summoned, slot = slot, itemId = itemId, ordinal = ordinal,
                        guid = ai != null && !string.IsNullOrEmpty(ai.EnemyGuid) ? ai.EnemyGuid : summon.enemyGuidToSpawn,
                        at = at, floor = hostFloorCounter, lifetime = lifetime };
                    summonedEntities.Add(ledgerEntity);
                    activeItemSummonAccepted++;
                    activeItemSummonSlot = slot; activeItemSummonAt = at;
                    activeItemSummonGuid = string.IsNullOrEmpty(ledgerEntity.guid) ? "none" : ledgerEntity.guid;
                    activeItemSummonLifetime = lifetime;
                    activeItemSummonFacts = "item=" + itemId + " name=" + summon.name + " guid=" + activeItemSummonGuid +
                        " prefab=" + prefab.name + " at=" + at + " room=" + RoomName(room) + " requireEnemies=" + summon.RequireEnemiesInRoom +
                        " toss=" + summon.tossForce + " lifetime=" + lifetime;
                    LogBoth("Authoritative summon for " + itemId + " on slot " + slot + ": " + activeItemSummonFacts);
                    return at;
                }
                if (profile == 9)
                {
                    var folding = (FoldingTableItem)item;
                    // The target cell is consumed and cleared before use. A missing cell, a
                    // missing table prefab or a failed spawn all leave applied false.
                    Vector2? cell = pendingRoomObjectCell;
                    pendingRoomObjectCell = null;
                    if (!cell.HasValue || folding.TableToSpawn == null) { LogBoth("Authoritative room object for " + itemId + " on slot " + slot + " has no cell or prefab; not applied"); applied = false; return origin; }
                    FlippableCover table = SpawnFoldingTableAuthoritative(cell.Value, folding);
                    if (table == null) { activeItemRoomObjectRefused++; LogBoth("Authoritative room object for " + itemId + " on slot " + slot + " could not be created at " + cell.Value); applied = false; return origin; }
                    activeItemRoomObjectAccepted++; activeItemRoomObjectSlot = slot; activeItemRoomObjectAt = table.transform.position;
                    activeItemRoomObjectFacts = "item=" + itemId + " name=" + folding.name + " prefab=" + folding.TableToSpawn.name + " cell=" + cell.Value + " at=" + table.transform.position + " envId=" + TableId(table) + " kind=" + (byte)4;
                    LogBoth("Authoritative room object for " + itemId + " on slot " + slot + ": " + activeItemRoomObjectFacts);
                    return table.transform.position;
                }
                if (profile == 10)
                {
                    // Both rope rooms are consumed and cleared together. activeItemRopeRule,
                    // logged below, holds whichever rule ResolveRopeDestination used last.
                    Dungeonator.RoomHandler from = pendingRopeFrom, to = pendingRopeTo;
                    pendingRopeFrom = null; pendingRopeTo = null;
                    if (from == null || to == null) { LogBoth("Authoritative escape rope for " + itemId + " on slot " + slot + " has no destination room; not applied"); applied = false; return origin; }
                    activeItemRopeAccepted++;
                    activeItemRopeAuthorityRoom = new Vector2(to.area.basePosition.x, to.area.basePosition.y);
                    activeItemRopeDestination = "slot=" + slot + " from=" + from.area.basePosition + " to=" + to.area.basePosition + " name=" + RoomName(to) + " rule=" + activeItemRopeRule;
                    LogBoth("Authoritative escape rope for " + itemId + " on slot " + slot + ": " + activeItemRopeDestination);
                    StartCoroutine(HostRopeWorldHalf(from, to, slot, ordinal));
                    return activeItemRopeAuthorityRoom;
                }
                if (profile == 11)
                {
                    var corpse = (CorpseExplodeActiveItem)item;
                    // Corpses are exploded on the host first, then the effect packet is sent so
                    // other processes can show the blasts through HandleCorpseBlastFx.
                    int exploded = ExplodeCorpsesInRoom(corpse, origin, slot, requestFlags);
                    SendCorpseBlastFx(itemId);
                    activeItemCorpseBlastAccepted++;
                    LogBoth("Authoritative corpse blast for " + itemId + " on slot " + slot + " at " + origin + " exploded=" + exploded + " synergyFlags=" + requestFlags);
                    return origin;
                }
                // A profile number with no branch here counts as invalid and reports applied =
                // false.
                activeItemUseInvalid++;
                LogBoth("Authoritative active profile " + profile + " for " + itemId + " on slot " + slot + " has no implementation");
                applied = false;
                return origin;
            }
            catch (Exception e)
            {
                activeItemUseInvalid++;
                LogBoth("Authoritative active profile " + profile + " for " + itemId + " on slot " + slot + " failed: " + e.Message);
                applied = false;
                return point;
            }
            finally
            {
                applyingEffectSlot = oldSlot;
                applyingEffectCause = oldCause;
            }
        }
        /// <summary>
        /// Gives a log label for a room: "none" when the room or its area is missing, "unnamed"
        /// when the prototype name is null.
        /// </summary>
        private string RoomName(Dungeonator.RoomHandler room)
        {
            if (room == null || room.area == null) return "none";
            return room.area.PrototypeRoomName == null ? "unnamed" : room.area.PrototypeRoomName;
        }
        /// <summary>
        /// Moves this client's own player to match a host escape result. It returns true when
        /// nothing more is needed (already applied, not a client, or not the initiator) and false
        /// when the world or player is not ready or the room is unknown.
        /// </summary>
        private bool ApplyEscapeOnThisProcess(TeleporterPrototypeItem item, Vector2 destinationBase, int initiatorSlot, uint ordinal, byte result)
        {
            // The slot and ordinal pair is the key that stops the same escape from being applied
            // twice on this process.
            ulong key = ActiveItemHealKey(initiatorSlot, ordinal);
            if (activeItemEscapeAppliedKeys.Contains(key)) return true;
            if (!IsClient || mySlot != initiatorSlot) return true;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return false;
            PlayerController player = gm.PrimaryPlayer;
            if (player == null || player.healthHaver == null || !player.healthHaver.IsAlive) return false;
            // The low three bits carry the style. Styles 0 and 2 move the player, and the others
            // only play effects below.
            byte style = (byte)(result & 7);
            if (style == 0 || style == 2)
            {
                // The destination is matched by its rounded base position, because the host sends
                // the room's base corner rather than a reference to the room.
                IntVector2 basePosition = new IntVector2(Mathf.RoundToInt(destinationBase.x), Mathf.RoundToInt(destinationBase.y));
                Dungeonator.RoomHandler destination = null;
                List<Dungeonator.RoomHandler> rooms = gm.Dungeon.data.rooms;
                for (int i = 0; i < rooms.Count; i++)
                {
                    if (rooms[i] != null && rooms[i].area != null && rooms[i].area.basePosition.x == basePosition.x && rooms[i].area.basePosition.y == basePosition.y) { destination = rooms[i]; break; }
                }
                if (destination == null)
                {
                    activeItemUseInvalid++;
                    LogBoth("Escape destination " + basePosition + " from the authority is not a room in this dungeon");
                    return false;
                }
                TeleporterUse useForSound;
                if (style == 2)
                {
                    PlayRemoteTeleporterEffect(item, player);
                    AkSoundEngine.PostEvent("Play_OBJ_teleport_depart_01", player.gameObject);
                    GameStatsManager.Instance.SetFlag(GungeonFlags.ITEMSPECIFIC_ETG_TELEPORTER_VISITED_INTERIOR, true);
                    StartCoroutine(EnterRemoteTeleporterEye(player, destination));
                }
                else
                {
                    if (!teleporterUses.TryGetValue(ordinal, out useForSound))
                    {
                        useForSound = new TeleporterUse();
                        teleporterUses.Add(ordinal, useForSound);
                    }
                    useForSound.Player = player;
                    // teleporterApplyingUse is set only while EscapeRoom runs, and the finally
                    // clears it even when the call throws.
                    teleporterApplyingUse = useForSound;
                    try { player.EscapeRoom(PlayerController.EscapeSealedRoomStyle.GRATE, true, destination); }
                    finally { teleporterApplyingUse = null; }
                    if (destination.IsSecretRoom && destination.secretRoomManager != null && destination.secretRoomManager.doorObjects.Count > 0) destination.secretRoomManager.doorObjects[0].BreakOpen();
                }
                if (teleporterUses.TryGetValue(ordinal, out useForSound))
                {
                    // Result bit value 8 applies the item's DidDamage with half of the recorded
                    // damage cooldown. A style 0 use is kept in teleporterUses after this, while
                    // other styles remove it.
                    if ((result & 8) != 0 && useForSound.Item != null) useForSound.Item.DidDamage(player, useForSound.DamageCooldown * 0.5f);
                    if (style != 0) teleporterUses.Remove(ordinal);
                }
                activeItemEscapeAppliedKeys.Add(key);
                // Only the 64 most recent keys are kept, and the oldest is dropped first. A repeat
                // older than that would no longer be recognized.
                if (activeItemEscapeAppliedKeys.Count > 64) activeItemEscapeAppliedKeys.RemoveAt(0);
                activeItemEscapeAppliedRoom = new Vector2(destination.area.basePosition.x, destination.area.basePosition.y);
                activeItemEscapeApplied++;
                LogBoth("Authoritative escape applied to this process's own body: " + RoomName(destination) + " at " + destinationBase);
                return true;
            }
            // Styles other than 0, 1 and 2 play the remote teleporter effect without moving the
            // player. Style 1 plays nothing here.
            if (style != 1) PlayRemoteTeleporterEffect(item, player);
            TeleporterUse brokenState;
            if (teleporterUses.TryGetValue(ordinal, out brokenState) && (result & 8) != 0 && brokenState.Item != null) brokenState.Item.DidDamage(player, brokenState.DamageCooldown * 0.5f);
            activeItemEscapeAppliedKeys.Add(key);
            if (activeItemEscapeAppliedKeys.Count > 64) activeItemEscapeAppliedKeys.RemoveAt(0);
            teleporterUses.Remove(ordinal);
            return true;
        }
        /// <summary>
        /// Returns a reason the escape rope is refused in this room, or null when it is allowed. A
        /// null room is also allowed. The checks run in this order: prevent-leaving flag, tileset
        /// rules, then wild-west entrance.
        /// </summary>
        private string RopeRefusalReason(Dungeonator.RoomHandler from)
        {
            if (from == null) return null;
            if (from.CompletelyPreventLeaving) return "the room completely prevents leaving";
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeonator.Dungeon dungeon = gm != null ? gm.Dungeon : null;
            if (dungeon != null && dungeon.tileIndices != null)
            {
                // The rat-floor rule compares the tileset id with FrameSeriesCapacity. The
                // hellgeon rule applies only to boss rooms when the tileset id is 128.
                if ((int)dungeon.tileIndices.tilesetId == FrameSeriesCapacity) return "the item's own rule refuses the rat floor";
                if ((int)dungeon.tileIndices.tilesetId == 128 && from.area != null && from.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS) return "the item's own rule refuses a hellgeon boss room";
            }
            if (from.IsWildWestEntrance) return "the item's own rule does not escape from a wild-west entrance";
            return null;
        }
        /// <summary>
        /// Picks where the escape rope leads and records the chosen rule in activeItemRopeRule. It
        /// tries the room holding the first shop controller found under the entrance's grandparent
        /// transform first, then the player's previous room, then the dungeon entrance.
        /// </summary>
        private Dungeonator.RoomHandler ResolveRopeDestination(GameManager gm, Dungeonator.RoomHandler from)
        {
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null || from == null) return null;
            Dungeonator.DungeonData data = gm.Dungeon.data;
            Transform shops = data.Entrance != null && data.Entrance.hierarchyParent != null ? data.Entrance.hierarchyParent.parent : null;
            if (shops != null)
            {
                BaseShopController[] found = shops.GetComponentsInChildren<BaseShopController>(true);
                if (found != null && found.Length > 0 && found[0] != null)
                {
                    Dungeonator.RoomHandler shop = data.GetAbsoluteRoomFromPosition(found[0].transform.position.IntXY(VectorConversions.Floor));
                    if (shop != null) { activeItemRopeRule = "shop"; return shop; }
                }
            }
            // GetPreviousRoom is looked up by name through reflection. If it is missing or throws,
            // the search falls through to the entrance, and the exception is logged.
            System.Reflection.MethodInfo getPrevious = HarmonyLib.AccessTools.Method(typeof(PlayerController), "GetPreviousRoom");
            PlayerController player = gm.PrimaryPlayer;
            if (getPrevious != null && player != null)
            {
                try
                {
                    Dungeonator.RoomHandler previous = getPrevious.Invoke(player, new object[] { from }) as Dungeonator.RoomHandler;
                    if (previous != null) { activeItemRopeRule = "previous"; return previous; }
                }
                catch (Exception e) { LogBoth("Escape-rope previous-room resolution failed: " + e.Message); }
            }
            activeItemRopeRule = "entrance";
            return data.Entrance;
        }
        /// <summary>
        /// Applies a host escape-rope result to this client's own player. It uses the same dedup
        /// key scheme, return rules and base-position room lookup as ApplyEscapeOnThisProcess.
        /// </summary>
        private bool ApplyEscapeRopeOnThisProcess(Vector2 destinationBase, int initiatorSlot, uint ordinal)
        {
            ulong key = ActiveItemHealKey(initiatorSlot, ordinal);
            if (activeItemRopeAppliedKeys.Contains(key)) return true;
            if (!IsClient || mySlot != initiatorSlot) return true;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return false;
            IntVector2 basePosition = new IntVector2(Mathf.RoundToInt(destinationBase.x), Mathf.RoundToInt(destinationBase.y));
            Dungeonator.RoomHandler destination = null;
            List<Dungeonator.RoomHandler> rooms = gm.Dungeon.data.rooms;
            for (int i = 0; i < rooms.Count; i++)
            {
                if (rooms[i] != null && rooms[i].area != null && rooms[i].area.basePosition.x == basePosition.x && rooms[i].area.basePosition.y == basePosition.y) { destination = rooms[i]; break; }
            }
            if (destination == null)
            {
                activeItemUseInvalid++;
                LogBoth("Escape-rope destination " + basePosition + " from the authority is not a room in this dungeon");
                return false;
            }
            PlayerController player = gm.PrimaryPlayer;
            if (player == null || player.healthHaver == null || !player.healthHaver.IsAlive) return false;
            Vector2 landing;
            // The player lands at the center of a visible clear 3 by 3 spot in the destination
            // room, not at the room's base corner.
            IntVector2 clear = destination.GetCenteredVisibleClearSpot(3, 3);
            landing = clear.ToCenterVector2();
            player.TeleportToPoint(landing, true);
            activeItemRopeAppliedKeys.Add(key);
            // The applied-key list is capped at 64 entries, and the oldest key is dropped first.
            if (activeItemRopeAppliedKeys.Count > 64) activeItemRopeAppliedKeys.RemoveAt(0);
            activeItemRopeAppliedRoom = new Vector2(destination.area.basePosition.x, destination.area.basePosition.y);
            activeItemRopeApplied++;
            LogBoth("Authoritative escape rope applied to this process's own body: " + RoomName(destination) + " at " + landing);
            return true;
        }
        /// <summary>
        /// Nothing is broadcast when the packet cannot be built, which happens when the item has no
        /// wire id.
        /// </summary>
        private void SendActiveItemUsed(int slot, int itemId, uint ordinal, byte profile, Vector2 point, byte result, byte reason)
        {
            byte[] packet = BuildActiveItemUsedPacket(slot, itemId, ordinal, profile, point, result, reason);
            if (packet != null) BroadcastWorldPacket(packet);
        }

        /// <summary>
        /// Builds a 28-byte packet. Bytes 0 to 3 hold Magic and byte 4 holds the fixed value 94.
        /// Bytes 5, 6 and 7 hold the result, reason and WireRevision. Bytes 8 to 11 hold the wire
        /// id and bytes 12 to 15 the ordinal. Bytes 16 to 23 hold point x and y as floats, byte 24
        /// the profile and byte 25 the slot. Bytes 26 and 27 stay zero.
        /// </summary>
        private byte[] BuildActiveItemUsedPacket(int slot, int itemId, uint ordinal, byte profile, Vector2 point, byte result, byte reason)
        {
            int wireId = ActiveItemWireId(itemId);
            if (wireId < 0) return null;
            byte[] data = new byte[28];
            Array.Copy(BitConverter.GetBytes(Magic), 0, data, 0, 4); data[4] = 94; data[5] = result; data[6] = reason; data[7] = WireRevision;
            // The slot is truncated to a single byte, so only values from 0 to 255 survive.
            data[25] = (byte)slot;
            Array.Copy(BitConverter.GetBytes(wireId), 0, data, 8, 4); Array.Copy(BitConverter.GetBytes(ordinal), 0, data, 12, 4);
            Array.Copy(BitConverter.GetBytes(point.x), 0, data, 16, 4); Array.Copy(BitConverter.GetBytes(point.y), 0, data, 20, 4); data[24] = profile;
            return data;
        }
        /// <summary>
        /// Static hook that receives the damage arguments and forwards them to the plugin instance.
        /// It records credit only while hosting, only for normal enemy targets that do not block
        /// cooldown gain, and only for positive damage. The negated comparison also rejects NaN.
        /// </summary>
        public static void ActiveItemDamageCreditPrefix(PlayerController __instance, float damageDone, bool fatal, HealthHaver target)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || !target) return;
            AIActor actor = target.aiActor;
            if (actor == null || !actor.IsNormalEnemy || target.PreventCooldownGainFromDamage || !(damageDone > 0f)) return;
            plugin.RecordDamageCredit(damageDone, fatal);
        }
        /// <summary>
        /// Adds to the running damage total and event count, and keeps the latest entry as a
        /// diagnostic.
        /// </summary>
        private void RecordDamageCredit(float amount, bool fatal)
        {
            damageCreditLedgerTotal += amount; damageCreditLedgerEvents++;
            damageCreditDiagnostic = new DamageCreditDiagnostic { stage = 1, events = damageCreditLedgerEvents, total = damageCreditLedgerTotal, delta = amount, fatal = fatal };
            // Logging is throttled to the first 40 events and then every 200th. For example, event
            // 41 is skipped and event 200 is logged. damageCreditLogged counts these events even
            // when verbose logging is off.
            if (damageCreditLedgerEvents <= 40 || damageCreditLedgerEvents % 200 == 0) { damageCreditLogged++; if (verboseLogs) LogBoth("Damage credit recorded: " + ActiveItemDamageCreditLast); }
            activeItemDamageCreditEvents = damageCreditLedgerEvents;
        }
    }
}
