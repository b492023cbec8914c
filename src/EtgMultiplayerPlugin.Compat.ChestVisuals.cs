/*
 * Adds compatibility features to the multiplayer plugin. A Harmony postfix on
 * GameActor.PlayEffectOnActor captures attached effects that the local player's external items
 * spawn and hands them to compatAttachedVfxRelay. TickCompatAttachedVfx then sends one packet per
 * call: clients send to the host, and the host broadcasts. The host's uplink handler replays and
 * forwards these packets, and clients replay downlinks onto the owner's ghost. Chests keep
 * host-side records keyed by environment ID, each with a revision and a prebuilt packet; reconnect
 * snapshots are resent to a joining peer, while custom chest visuals are broadcast and
 * republished, and clients apply only newer revisions. Smaller pieces cover throttled companion
 * diagnostics, a transpiler that reroutes companion enemy queries, and exploder VFX ownership
 * gates.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reports only when verboseLogs is set. The timer counts down by dt and a report fires
        /// once it reaches zero, then the timer resets to 2 seconds. For example, with dt = 0.5 per
        /// call the timer goes 1.5, 1.0, 0.5, 0.0, so the fourth call logs. A dt of zero or less
        /// skips the countdown check and forces an immediate report.
        /// </summary>
        private void ReportCompanionDiagnostics(float dt, bool localReady)
        {
            if (!verboseLogs) { return; }
            companionDiagnosticTimer -= dt;
            if (dt > 0f && companionDiagnosticTimer > 0f) { return; }
            companionDiagnosticTimer = 2f;
            // Stays quiet when there is nothing to report: no live local companions or proxies,
            // spawns and destroys balanced, no unresolved or rejected variants, and no hover
            // activity.
            if (companionLocalLive.Count == 0 && companionProxiesLive == 0 && companionSpawned == companionDestroyed
                && companionPrefabUnresolved == 0L && companionVariantRejected == 0L
                && companionVariantUnpublishable == 0L
                && companionHovers.Count == 0 && companionHoverProxyCreated == 0L) { return; }
            // Everything goes on one line so it can be grepped. The "a/b" pairs print two related
            // counters side by side, and the ready flag prints as 1 or 0.
            LogBoth("COMPANION: local=" + companionLocalLive.Count + " proxies=" + companionProxiesLive
                + " sent=" + companionStatesSent + "/" + companionEntriesSent + " received=" + companionStateReceived
                + " ends=" + companionEndsSent + "/" + companionEndsReceived + " relayed=" + companionRelayed
                + " spawned=" + companionSpawned + " destroyed=" + companionDestroyed + " blocked=0"
                + " skippedKind=" + companionSkippedKind + " skippedId=" + companionSkippedUnidentified
                + " sourceLess=" + companionSourceLessOwned
                + " variantRejected=" + companionVariantRejected
                + " unpublishable=" + companionVariantUnpublishable
                + " unresolved=" + companionPrefabUnresolved
                + " rejected=" + companionStateRejected + " pendingDef=" + companionDefinitionPending
                + " overflow=" + companionEntryOverflow
                + " hover=" + companionHovers.Count + "/" + companionHoverRegistered
                + " hoverProxies=" + companionHoverProxyCreated
                + " hoverFallback=" + companionHoverFallbackRegistered
                + " hoverAwaitAnchor=" + companionHoverProxyAwaitingAnchor
                + " hoverMissing=" + companionHoverResourceMissing
                + " ready=" + (localReady ? 1 : 0) + " floor=" + companionFloor + " last=" + companionLastEvent);
        }

        /// <summary>The wire slot that owns a companion: the client's own slot, and
        /// 0 for the host's own companions.</summary>
        private int CompanionOwnerSlot() { return IsClient ? mySlot : 0; }

        /// <summary>Diagnostic label for a companion record's kind byte.</summary>
        private static string CompanionKindName(byte kind)
        {
            // Kind 4 is labelled hover and kind 2 orbital; every other kind byte falls through to
            // "actor".
            if (kind == 4) { return "hover"; }
            return kind == 2 ? "orbital" : "actor";
        }

        /// <summary>The identity quoted in companion diagnostics; for hovers, the attached gun ID.</summary>
        private static string CompanionIdentity(LocalCompanion entry)
        {
            // Hovers are identified by the gun they attach to, orbitals by their item ID, and all
            // other kinds by their guid string.
            if (entry.kind == 4)
            {
                return "gun:" + entry.hoverTargetGunId;
            }
            return entry.kind == 2 ? entry.itemId.ToString() : entry.guid;
        }

        /// <summary>ASCII view over a range of the datagram; empty when the range is out of bounds.</summary>
        private static string ReadAscii(byte[] data, int offset, int length)
        {
            // Returns an empty string when the length is not positive or the range runs past the
            // array. Each byte is widened straight to a char with no encoding step, so byte 0x41
            // becomes 'A'.
            if (length <= 0 || offset < 0 || offset + length > data.Length) { return ""; }
            char[] chars = new char[length];
            for (int i = 0; i < length; i++) { chars[i] = (char)data[offset + i]; }
            return new string(chars);
        }

        /// <summary>
        /// Harmony transpiler that replaces every call to
        /// RoomHandler.GetActiveEnemies(ActiveEnemyType) with CompanionRoomTargets. The room and
        /// enemy-type arguments are already on the stack, so it only pushes this.m_aiActor as the
        /// third argument. The ldarg_0 therefore assumes the patched method is an instance method
        /// of a BehaviorBase subclass. All other instructions pass through unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> CompanionTargetsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Resolved once per transpile. Instructions are matched against this exact overload by
            // Calls.
            MethodInfo query = AccessTools.Method(typeof(RoomHandler), "GetActiveEnemies", new Type[] { typeof(RoomHandler.ActiveEnemyType) });
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(query)) { yield return instruction; continue; }
                CodeInstruction pushCompanion = new CodeInstruction(OpCodes.Ldarg_0);
                // The original call instruction is dropped. Its labels and exception blocks move
                // to the first inserted instruction, so branches that targeted the call still land
                // at the start of the replacement sequence.
                pushCompanion.labels.AddRange(instruction.labels);
                pushCompanion.blocks.AddRange(instruction.blocks);
                yield return pushCompanion;
                yield return new CodeInstruction(OpCodes.Ldfld,
                    AccessTools.Field(typeof(BehaviorBase), "m_aiActor"));
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(EtgMultiplayerPlugin), "CompanionRoomTargets"));
            }
        }

        /// <summary>
        /// Falls back to the vanilla room query unless a session has started, this instance is a
        /// client, and the companion's owner is the local primary player. Only that case is
        /// answered from companionTargets via PlayerReplicaRoomTargets, so host behaviour and other
        /// players' companions are unchanged.
        /// </summary>
        private static List<AIActor> CompanionRoomTargets(RoomHandler room, RoomHandler.ActiveEnemyType type, AIActor companion)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient ||
                companion == null || companion.CompanionOwner == null || companion.CompanionOwner != GameManager.Instance.PrimaryPlayer)
            { return room.GetActiveEnemies(type); }
            return plugin.PlayerReplicaRoomTargets(room, plugin.companionTargets);
        }

        /// <summary>
        /// Order matters here. The ready flag is dropped first so the postfix ignores effects
        /// during setup, then the per-type field cache and relay session are reset and the
        /// delegates are created. The ready flag is set only after the patch succeeds. If the
        /// overload is missing, the method throws and the flag stays false.
        /// </summary>
        private void InstallCompatAttachedVfxHooks(Harmony harmony)
        {
            compatAttachedVfxHooksReady = false;
            compatAttachedVfxFields.Clear();
            CompatApi.BindDefaultAttachedVfxVisualAssetFallback();
            compatAttachedVfxRelay.ResetSession();
            // The replay and forward delegates are created once and reused on later installs, so
            // every packet handler receives the same instances.
            if (compatAttachedVfxReplayAction == null)
            {
                compatAttachedVfxReplayAction = new Action<CompatAttachedVfxPlaybackRequest>(ReplayCompatAttachedVfxVisual);
            }
            if (compatAttachedVfxForwardAction == null)
            {
                compatAttachedVfxForwardAction = new Action<byte[]>(ForwardCompatAttachedVfxPacket);
            }
            MethodInfo original = AccessTools.Method(typeof(GameActor), "PlayEffectOnActor",
                new Type[] { typeof(GameObject), typeof(Vector3), typeof(bool), typeof(bool), typeof(bool) });
            if (original == null)
            {
                throw new MissingMemberException("GameActor.PlayEffectOnActor(GameObject,Vector3,bool,bool,bool)");
            }
            harmony.Patch(original, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CompatAttachedVfxPostfix"));
            compatAttachedVfxHooksReady = true;
        }

        private void ClearCompatAttachedVfx()
        {
            compatAttachedVfxRelay.ResetSession();
        }

        /// <summary>
        /// Postfix that decides whether an attached effect on the local player should be relayed.
        /// Detached or null effects and anything before the session starts are ignored. Also
        /// ignored are effects raised during shadow actions or effects, on shadow players, or on
        /// actors other than the primary player. On clients, an effect is also ignored until a slot
        /// above 0 is assigned.
        /// </summary>
        public static void CompatAttachedVfxPostfix(GameActor __instance, GameObject effect,
            Vector3 offset, bool attached, bool alreadyMiddleCenter, bool useHitbox, GameObject __result)
        {
            if (!attached || effect == null) { return; }
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !compatAttachedVfxHooksReady || !plugin.sessionStarted) { return; }
            // While the relay reports that it is replaying, capture is skipped so a replayed
            // effect is not captured and sent again.
            if (plugin.compatAttachedVfxRelay.IsReplaying) { return; }
            if (shadowActionDepth > 0 || shadowEffectDepth > 0 || IsShadowPlayer(__instance)) { return; }
            if (!plugin.hosting && !plugin.IsClient) { return; }
            if (plugin.IsClient && plugin.mySlot <= 0) { return; }
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.PrimaryPlayer == null || !object.ReferenceEquals(gm.PrimaryPlayer, __instance)) { return; }
            string effectKey;
            ICompatAttachedVfxResolver resolver = plugin.compatAttachedVfxRelay.Resolver;
            // The effect is relayed only if the resolver can name the prefab. The lookup uses the
            // effect argument (the prefab) rather than the spawned clone in __result.
            if (resolver == null || !resolver.TryResolveEffectKey(effect, out effectKey)) { return; }
            PlayerController player = __instance as PlayerController;
            if (player == null) { return; }
            int sourceWireId = plugin.ResolveExternalAttachedVfxSourceWireId(player, effect);
            // The effect must also be found on one of the player's external items with a valid
            // source wire ID. Otherwise the source is unknown and nothing is captured.
            if (!CompatAttachedVfxWire.IsValidSourceWireItemId(sourceWireId)) { return; }
            // Flag bits: 1 means already middle-centre, 2 means use hitbox, 4 means flip X, and 8
            // means flip Y. For example, alreadyMiddleCenter with a FlipX sprite gives 1 | 4 = 5.
            byte flags = 0;
            if (alreadyMiddleCenter) { flags |= 1; }
            if (useHitbox) { flags |= 2; }
            float rotationZ = 0f;
            if (__result != null)
            {
                tk2dBaseSprite spawned = __result.GetComponent<tk2dBaseSprite>();
                if (spawned != null)
                {
                    if (spawned.FlipX) { flags |= 4; }
                    if (spawned.FlipY) { flags |= 8; }
                }
                rotationZ = __result.transform.localEulerAngles.z;
                // Keeps the rotation within ±360. For example, 370 becomes 10 and -450 becomes
                // -90, while exactly 360 is left as is.
                if (rotationZ > 360f || rotationZ < -360f) { rotationZ %= 360f; }
            }
            // The host's own effects are owned by slot 0, and a client uses its assigned slot.
            byte owner = plugin.IsClient ? plugin.mySlot : (byte)0;
            plugin.compatAttachedVfxRelay.TryCapture(owner, sourceWireId, effect,
                offset.x, offset.y, offset.z, rotationZ, flags, true);
        }

        /// <summary>
        /// Searches passive items first, then active items, and the first item whose fields hold
        /// the effect wins. So when both an active and a passive item hold the same effect, the
        /// passive item supplies the ID. Guns are not searched. Returns -1 when there is no wire
        /// map or no match.
        /// </summary>
        private int ResolveExternalAttachedVfxSourceWireId(PlayerController player, GameObject effect)
        {
            CompatPickupWireMap map = pickupWireMap;
            if (map == null || player == null || effect == null) { return -1; }
            if (player.passiveItems != null)
            {
                for (int i = 0; i < player.passiveItems.Count; i++)
                {
                    PassiveItem item = player.passiveItems[i];
                    int wireId = MatchExternalItemEffect(map, item, effect);
                    // MatchExternalItemEffect returns either an accepted wire ID or -1, so any
                    // value of 824 or more is taken as a match.
                    if (wireId >= 824) { return wireId; }
                }
            }
            if (player.activeItems != null)
            {
                for (int i = 0; i < player.activeItems.Count; i++)
                {
                    PlayerItem item = player.activeItems[i];
                    int wireId = MatchExternalItemEffect(map, item, effect);
                    if (wireId >= 824) { return wireId; }
                }
            }
            return -1;
        }

        /// <summary>
        /// Maps the item's game pickup ID to a wire ID and rejects items whose ID is not a valid
        /// source. It then compares the effect against every GameObject-typed instance field of the
        /// item's runtime type. A match requires the exact same object reference, so a clone with
        /// equal content does not count.
        /// </summary>
        private static int MatchExternalItemEffect(CompatPickupWireMap map, PickupObject item, GameObject effect)
        {
            if (item == null || item.PickupObjectId <= 0) { return -1; }
            int wireId = map.ToWirePickupId(item.PickupObjectId, false);
            if (!CompatAttachedVfxWire.IsValidSourceWireItemId(wireId)) { return -1; }
            Type type = item.GetType();
            FieldInfo[] fields;
            // Field lists are cached per runtime type in a shared dictionary, which is cleared
            // whenever the hooks are installed. The first pass counts the GameObject fields and
            // the second fills an array of exactly that size.
            if (!compatAttachedVfxFields.TryGetValue(type, out fields))
            {
                FieldInfo[] allFields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                int gameObjectCount = 0;
                for (int i = 0; i < allFields.Length; i++)
                {
                    if (allFields[i].FieldType == typeof(GameObject)) { gameObjectCount++; }
                }
                fields = new FieldInfo[gameObjectCount];
                int write = 0;
                for (int i = 0; i < allFields.Length; i++)
                {
                    if (allFields[i].FieldType == typeof(GameObject)) { fields[write++] = allFields[i]; }
                }
                compatAttachedVfxFields[type] = fields;
            }
            for (int i = 0; i < fields.Length; i++)
            {
                // Fields that hold null or a different object are skipped.
                GameObject candidate = fields[i].GetValue(item) as GameObject;
                if (candidate != null && object.ReferenceEquals(candidate, effect)) { return wireId; }
            }
            return -1;
        }

        /// <summary>
        /// Drains at most one packet per call.
        /// </summary>
        private void TickCompatAttachedVfx()
        {
            if (compatAttachedVfxRelay.QueuedCount == 0) { return; }
            // If the session is not usable, the queue is discarded instead of kept, so stale
            // effects are never sent late. That covers a missing epoch or session ID, and a client
            // without a slot or manual peer.
            if (!sessionStarted || sessionEpoch == 0U || wireSessionId == Guid.Empty
                || (IsClient && (mySlot <= 0 || !HasManualPeer)))
            {
                compatAttachedVfxRelay.ResetSession();
                return;
            }
            byte source = IsClient ? mySlot : (byte)0;
            byte[] packet;
            int compatBytes;
            // When the relay has nothing it can build, nothing is sent this call.
            if (!compatAttachedVfxRelay.TryBuildNextPacket(source, WireRevision, out packet, out compatBytes))
            {
                return;
            }
            // Clients send only to their manual peer, and the host broadcasts to everyone.
            if (IsClient) { TrySendWorldPacketToPeer(packet, manualPeer); }
            else { BroadcastWorldPacket(packet); }
        }

        /// <summary>
        /// Only clients with a slot in 0..3 accept downlinks. The relay decodes the packet against
        /// the wire revision and local slot, and hands any playback to
        /// ReplayCompatAttachedVfxVisual.
        /// </summary>
        private void HandleCompatAttachedVfx(byte[] data)
        {
            if (!IsClient || mySlot < 0 || mySlot > 3) { return; }
            compatAttachedVfxRelay.HandleDownlink(data, WireRevision, (byte)mySlot,
                compatAttachedVfxReplayAction);
        }

        /// <summary>
        /// Host-only handler that accepts packets only from connections with an assigned slot in
        /// 0..3. That connection's slot is passed to the relay along with both the replay action
        /// and the broadcast forward action, so the host can show the effect and pass it on.
        /// </summary>
        private void HandleCompatAttachedVfxUplink(byte[] data, Peer connection)
        {
            if (!hosting || IsClient || connection == null
                || connection.assignedSlot < 0 || connection.assignedSlot > 3) { return; }
            compatAttachedVfxRelay.HandleUplink(data, WireRevision, (byte)connection.assignedSlot,
                compatAttachedVfxReplayAction, compatAttachedVfxForwardAction);
        }

        private void ForwardCompatAttachedVfxPacket(byte[] data) { BroadcastWorldPacket(data); }

        /// <summary>
        /// Draws a relayed effect on the owner's ghost. It takes the first remote player whose
        /// assigned slot equals the owner slot and stops there, even if that player has no ghost.
        /// Without a ghost, body sprite, prefab or spawned instance, nothing is shown.
        /// </summary>
        private void ReplayCompatAttachedVfxVisual(CompatAttachedVfxPlaybackRequest request)
        {
            GameObject prefab = request.Prefab as GameObject;
            if (prefab == null) { return; }
            GameObject ghost = null;
            int remoteId = 0;
            foreach (KeyValuePair<int, Peer> entry in remotePlayers)
            {
                if (entry.Value.assignedSlot != request.OwnerSlot) { continue; }
                remoteId = entry.Key;
                ghosts.TryGetValue(remoteId, out ghost);
                break;
            }
            if (ghost == null) { return; }
            tk2dBaseSprite source = BodySpriteFor(remoteId, ghost);
            if (source == null) { return; }
            GameObject visual = SpawnManager.SpawnVFX(prefab, true);
            if (visual == null) { return; }
            // The body sprite's world centre is the anchor, and the relayed offset is added to it.
            Vector3 anchor = source.WorldCenter.ToVector3ZUp(0f);
            Vector3 position = anchor + new Vector3(request.OffsetX, request.OffsetY, request.OffsetZ);
            tk2dBaseSprite visualSprite = visual.GetComponent<tk2dBaseSprite>();
            // Unless the sender flagged the sprite as already middle-centred, it is placed by its
            // middle-centre anchor at that point. Non-sprite effects get a plain transform
            // position.
            if (visualSprite != null && !request.AlreadyMiddleCenter) { visualSprite.PlaceAtPositionByAnchor(position, tk2dBaseSprite.Anchor.MiddleCenter); }
            else { visual.transform.position = position; }
            // Parenting comes after world placement. Setting transform.parent keeps the world
            // position, so the effect stays where it was placed and then follows the ghost.
            visual.transform.parent = ghost.transform;
            // A zero rotation is not written, which leaves the prefab's own rotation in place.
            if (request.RotationZ != 0f)
            {
                visual.transform.localEulerAngles = new Vector3(0f, 0f, request.RotationZ);
            }
            if (visualSprite != null)
            {
                visualSprite.FlipX = request.FlipX;
                visualSprite.FlipY = request.FlipY;
                visualSprite.HeightOffGround = 0.2f;
                // Attaching the renderer to the body sprite ties the effect's sprite to the
                // ghost's sprite.
                source.AttachRenderer(visualSprite);
            }
            // Snaps the local position to a 0.0625 step with QuantizeFloor. This is done after
            // parenting, so the snap applies in the ghost's local space.
            visual.transform.localPosition = visual.transform.localPosition.QuantizeFloor(0.0625f);
        }

        /// <summary>
        /// Host-side record that lets a reconnecting client restore a compat chest's final state.
        /// It requires a live epoch and floor, a valid visual key, a room with a non-zero network
        /// key, a positive environment ID and a finite position. The record is updated in place per
        /// chest ID. Its revision is bumped and its packet rebuilt, so replaying the record is just
        /// a resend.
        /// </summary>
        internal bool TrackHostCompatChestForReconnect(Chest chest, string key)
        {
            if (chest == null || IsClient || sessionEpoch == 0U || hostFloorCounter <= 0) { return false; }
            if (!CompatChestReconnectVisualRegistry.IsValidKey(key)) { return false; }
            RoomHandler room = chest.transform != null ? chest.transform.position.GetAbsoluteRoom() : null;
            if (room == null || room.area == null) { return false; }
            int roomKey = NetworkRoomKey(room.area.basePosition);
            if (roomKey == 0) { return false; }
            // Freezes the chest's environment ID under kind 5 and then reads it. The same ID keys
            // both the record dictionary and the instance map.
            FreezeEnvironmentId(5, chest);
            int chestId = EnvironmentId(5, chest);
            if (chestId <= 0) { return false; }
            Vector3 position = chest.transform.position;
            if (!IsFinite(position.x) || !IsFinite(position.y)) { return false; }
            HostChestReconnectRecord record;
            if (!hostChestReconnectRecords.TryGetValue(chestId, out record))
            {
                record = new HostChestReconnectRecord();
                record.ChestId = chestId;
                hostChestReconnectRecords[chestId] = record;
            }
            record.SessionEpoch = sessionEpoch;
            record.FloorGeneration = hostFloorCounter;
            record.RoomKey = roomKey;
            record.Chest = chest;
            record.Key = key;
            record.X = position.x;
            record.Y = position.y;
            record.IsOpen = chest.IsOpen;
            ++record.Revision;
            // Revision 0 is skipped when the counter wraps. For example, uint.MaxValue + 1 gives
            // 0, which becomes 1, so a record never carries revision 0.
            if (record.Revision == 0U) { record.Revision = 1U; }
            record.CachedPacket = CompatChestReconnectWire.Build(record.SessionEpoch,
                record.FloorGeneration, record.RoomKey, record.ChestId, record.Revision,
                record.X, record.Y, record.IsOpen, record.Key, WireRevision);
            if (record.CachedPacket == null) { return false; }
            hostChestReconnectIdByInstance[chest] = chestId;
            return true;
        }

        /// <summary>
        /// Only updates the cached packet; nothing is sent here. If the open state is unchanged and
        /// a packet exists, it returns true without a new revision. Records from an earlier epoch
        /// or floor are left untouched and return false.
        /// </summary>
        internal bool NotifyCompatChestReconnectOpenChanged(int chestId, bool isOpen)
        {
            if (IsClient || hostChestReconnectRecords.Count == 0 || chestId <= 0) { return false; }
            HostChestReconnectRecord record;
            if (!hostChestReconnectRecords.TryGetValue(chestId, out record)) { return false; }
            if (record.SessionEpoch != sessionEpoch || record.FloorGeneration != hostFloorCounter)
            {
                return false;
            }
            if (record.IsOpen == isOpen && record.CachedPacket != null) { return true; }
            record.IsOpen = isOpen;
            ++record.Revision;
            if (record.Revision == 0U) { record.Revision = 1U; }
            record.CachedPacket = CompatChestReconnectWire.Build(record.SessionEpoch,
                record.FloorGeneration, record.RoomKey, record.ChestId, record.Revision,
                record.X, record.Y, record.IsOpen, record.Key, WireRevision);
            return record.CachedPacket != null;
        }

        /// <summary>
        /// Sends one peer the cached packet of each record from the current epoch and floor. Stale
        /// records are skipped but not removed.
        /// </summary>
        private void ReplayCompatChestReconnectSnapshotsTo(PeerHandle target)
        {
            if (IsClient || !hosting || !sessionStarted || hostChestReconnectRecords.Count == 0) { return; }
            foreach (KeyValuePair<int, HostChestReconnectRecord> entry in hostChestReconnectRecords)
            {
                HostChestReconnectRecord record = entry.Value;
                if (record.SessionEpoch != sessionEpoch || record.FloorGeneration != hostFloorCounter
                    || record.CachedPacket == null) { continue; }
                SendWorldPacket(record.CachedPacket, target);
            }
        }

        /// <summary>
        /// Client handler for chest reconnect snapshots. The header must decode, and the snapshot
        /// must belong to the client's current epoch and floor. A floor of 0 or less rejects it.
        /// </summary>
        internal bool HandleCompatChestReconnectSnapshot(byte[] packet)
        {
            if (!IsClient) { return false; }
            CompatChestReconnectSnapshot snapshot;
            if (!CompatChestReconnectWire.TryDecodeHeader(packet, WireRevision, out snapshot))
            {
                return false;
            }
            if (sessionEpoch == 0U || myFloor <= 0 || snapshot.SessionEpoch != sessionEpoch
                || snapshot.FloorGeneration != myFloor) { return false; }
            ClientChestReconnectState state;
            if (clientChestReconnectStates.TryGetValue(snapshot.ChestId, out state))
            {
                if (state.SessionEpoch == snapshot.SessionEpoch
                    && state.FloorGeneration == snapshot.FloorGeneration
                    && unchecked((int)(snapshot.Revision - state.Revision)) <= 0)
                {
                    if (!state.Applied) { TryApplyClientChestReconnectState(state); }
                    return true;
                }
            }
            else
            {
                state = new ClientChestReconnectState();
                state.ChestId = snapshot.ChestId;
                clientChestReconnectStates[snapshot.ChestId] = state;
            }
            // A new snapshot, or one stored under a different epoch or floor, replaces every field
            // regardless of revision. Applied is reset so the apply below runs again.
            state.SessionEpoch = snapshot.SessionEpoch;
            state.FloorGeneration = snapshot.FloorGeneration;
            state.RoomKey = snapshot.RoomKey;
            state.Revision = snapshot.Revision;
            state.X = snapshot.X;
            state.Y = snapshot.Y;
            state.IsOpen = snapshot.IsOpen;
            state.Key = CompatChestReconnectWire.DecodeKey(packet, snapshot);
            state.Applied = false;
            state.UsedCustomShell = false;
            return TryApplyClientChestReconnectState(state);
        }

        /// <summary>
        /// Finds the chest by truth ID, or else as the carry source near the recorded position. It
        /// refuses chests whose environment ID or room key differs from the snapshot, so a wrong
        /// chest is never altered. Chests marked coopChest in the environment state are also
        /// skipped.
        /// </summary>
        private bool TryApplyClientChestReconnectState(ClientChestReconnectState state)
        {
            if (state == null) { return false; }
            Chest chest = FindTruthChest(state.ChestId)
                ?? FindChestCarrySource(state.ChestId, new Vector2(state.X, state.Y));
            if (chest == null || chest.transform == null) { return false; }
            if (EnvironmentId(5, chest) != state.ChestId) { return false; }
            RoomHandler room = chest.transform.position.GetAbsoluteRoom();
            if (room == null || room.area == null || NetworkRoomKey(room.area.basePosition) != state.RoomKey)
            {
                return false;
            }
            EnvironmentState env;
            if (environmentStates.TryGetValue(state.ChestId, out env) && env.coopChest) { return false; }
            CompatChestReconnectShellDef shell;
            // The lookup result is ignored, so an unknown key still applies, with whatever shell
            // value TryResolve leaves.
            CompatApi.ChestReconnectVisuals.TryResolve(state.Key, out shell);
            bool usedCustomShell;
            if (!CompatChestReconnectApplier.ApplySilentTerminalState(chest, room, shell,
                state.IsOpen, out usedCustomShell)) { return false; }
            state.Applied = true;
            state.UsedCustomShell = usedCustomShell;
            return true;
        }

        /// <summary>
        /// Clears the host records, the instance map and the client states together, so neither
        /// side keeps entries from an earlier session.
        /// </summary>
        internal void ClearCompatChestReconnectState()
        {
            hostChestReconnectRecords.Clear();
            hostChestReconnectIdByInstance.Clear();
            clientChestReconnectStates.Clear();
        }

        /// <summary>
        /// Host-only binding of a chest to a registered custom visual. It stores the definition's
        /// key rather than the caller's string. Unlike reconnect records, it does not check epoch,
        /// floor or room. If the session or transport is not ready, the packet waits for
        /// RepublishCustomChestVisuals.
        /// </summary>
        internal bool BindHostCustomChestVisual(Chest chest, string key)
        {
            if (chest == null || IsClient) { return false; }
            CompatCustomChestVisualDef definition;
            if (!CompatApi.CustomChestVisuals.TryResolve(key, out definition)) { return false; }
            FreezeEnvironmentId(5, chest);
            int chestId = EnvironmentId(5, chest);
            if (chestId <= 0) { return false; }
            Vector3 position = chest.transform.position;
            if (!IsFinite(position.x) || !IsFinite(position.y)) { return false; }
            HostCustomChestBinding binding;
            if (!hostCustomChestBindings.TryGetValue(chestId, out binding))
            {
                binding = new HostCustomChestBinding();
                binding.ChestId = chestId;
                hostCustomChestBindings[chestId] = binding;
            }
            binding.Chest = chest;
            binding.Key = definition.Key;
            binding.X = position.x;
            binding.Y = position.y;
            binding.IsOpen = chest.IsOpen;
            ++binding.Revision;
            if (binding.Revision == 0U) { binding.Revision = 1U; }
            // Same wraparound rule as above: the revision is bumped, 0 is skipped, and the packet
            // is rebuilt before any send.
            binding.CachedPacket = CompatCustomChestWire.Build(binding.ChestId, binding.Revision,
                binding.X, binding.Y, binding.IsOpen, binding.Key, WireRevision);
            if (binding.CachedPacket == null) { return false; }
            hostCustomChestIdByInstance[chest] = chestId;
            if (sessionStarted && TransportReady)
            {
                BroadcastWorldPacket(binding.CachedPacket);
                binding.LastPublished = Time.unscaledTime;
            }
            return true;
        }

        /// <summary>
        /// Looks the chest up in the instance map first. If it is not there, it reads the
        /// environment ID without freezing it.
        /// </summary>
        internal bool SetHostCustomChestOpenState(Chest chest, bool isOpen)
        {
            if (chest == null || IsClient || hostCustomChestBindings.Count == 0) { return false; }
            int chestId;
            if (!hostCustomChestIdByInstance.TryGetValue(chest, out chestId))
            {
                chestId = EnvironmentId(5, chest);
            }
            return chestId > 0 && NotifyCustomChestOpenChanged(chestId, isOpen);
        }

        /// <summary>
        /// An unchanged open state returns true without a new revision or broadcast. A change bumps
        /// the revision, rebuilds the packet and broadcasts it when the transport is ready.
        /// </summary>
        internal bool NotifyCustomChestOpenChanged(int chestId, bool isOpen)
        {
            if (IsClient || hostCustomChestBindings.Count == 0 || chestId <= 0) { return false; }
            HostCustomChestBinding binding;
            if (!hostCustomChestBindings.TryGetValue(chestId, out binding)) { return false; }
            if (binding.IsOpen == isOpen && binding.CachedPacket != null) { return true; }
            binding.IsOpen = isOpen;
            ++binding.Revision;
            if (binding.Revision == 0U) { binding.Revision = 1U; }
            binding.CachedPacket = CompatCustomChestWire.Build(binding.ChestId, binding.Revision,
                binding.X, binding.Y, binding.IsOpen, binding.Key, WireRevision);
            if (binding.CachedPacket == null) { return false; }
            if (sessionStarted && TransportReady)
            {
                BroadcastWorldPacket(binding.CachedPacket);
                binding.LastPublished = Time.unscaledTime;
            }
            return true;
        }

        /// <summary>
        /// Reads only host bindings, so on a client it finds nothing unless the client has bound
        /// chests itself.
        /// </summary>
        internal bool TryGetBoundCustomChestVisualKey(Chest chest, out string key)
        {
            key = null;
            if (chest == null) { return false; }
            int chestId;
            HostCustomChestBinding binding;
            if (hostCustomChestIdByInstance.TryGetValue(chest, out chestId)
                && hostCustomChestBindings.TryGetValue(chestId, out binding))
            {
                key = binding.Key;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Re-sends each cached packet once more than 0.75 seconds have passed since its last
        /// publish. For example, with LastPublished at 10.0, a call at 10.75 skips the packet and a
        /// call at 10.8 sends it.
        /// </summary>
        private void RepublishCustomChestVisuals()
        {
            if (hostCustomChestBindings.Count == 0 || IsClient || !sessionStarted || !TransportReady)
            {
                return;
            }
            float now = Time.unscaledTime;
            foreach (KeyValuePair<int, HostCustomChestBinding> entry in hostCustomChestBindings)
            {
                HostCustomChestBinding binding = entry.Value;
                if (binding.CachedPacket == null
                    || now - binding.LastPublished <= 0.75f) { continue; }
                BroadcastWorldPacket(binding.CachedPacket);
                binding.LastPublished = now;
            }
        }

        /// <summary>
        /// Client handler for custom chest visual packets, using the same wraparound revision rule.
        /// It returns true for any packet that decodes, even if the visual cannot be applied yet,
        /// so the packet counts as handled.
        /// </summary>
        internal bool HandleCustomChestVisualState(byte[] packet)
        {
            if (!IsClient) { return false; }
            CompatCustomChestMessage message;
            if (!CompatCustomChestWire.TryDecodeHeader(packet, WireRevision, out message)) { return false; }
            ClientCustomChestState state;
            if (clientCustomChestStates.TryGetValue(message.ChestId, out state))
            {
                if (unchecked((int)(message.Revision - state.Revision)) <= 0)
                {
                    // An old or repeated packet only retries the apply when a definition was
                    // resolved but the shell is still missing.
                    if (!state.ShellApplied && state.Resolved != null) { TryApplyClientCustomChestState(state); }
                    return true;
                }
            }
            else
            {
                state = new ClientCustomChestState();
                state.ChestId = message.ChestId;
                clientCustomChestStates[message.ChestId] = state;
            }
            state.Revision = message.Revision;
            state.X = message.X;
            state.Y = message.Y;
            state.IsOpen = message.IsOpen;
            state.Key = CompatCustomChestWire.DecodeKey(packet, message);
            CompatCustomChestVisualDef definition;
            // The resolve result is ignored here. Resolved stays null for unknown keys, and the
            // next apply resolves the key again.
            CompatApi.CustomChestVisuals.TryResolve(state.Key, out definition);
            state.Resolved = definition;
            state.ShellApplied = false;
            TryApplyClientCustomChestState(state);
            return true;
        }

        /// <summary>
        /// Resolves the key on every attempt, so a definition registered after the packet arrived
        /// can still be applied on a later retry. An unknown key clears Resolved and ShellApplied.
        /// The same chest lookup and coopChest exclusion apply as for reconnect states.
        /// </summary>
        private bool TryApplyClientCustomChestState(ClientCustomChestState state)
        {
            if (state == null) { return false; }
            CompatCustomChestVisualDef definition;
            if (!CompatApi.CustomChestVisuals.TryResolve(state.Key, out definition))
            {
                state.Resolved = null;
                state.ShellApplied = false;
                return false;
            }
            state.Resolved = definition;
            Chest chest = FindTruthChest(state.ChestId)
                ?? FindChestCarrySource(state.ChestId, new Vector2(state.X, state.Y));
            if (chest == null) { return false; }
            EnvironmentState env;
            if (environmentStates.TryGetValue(state.ChestId, out env) && env.coopChest) { return false; }
            string unusedOpenAnimation;
            // Applies the shell in the state's current open state, and any open animation name
            // returned is ignored.
            if (!CompatCustomChestVisualApplier.ApplyShellVisual(chest, definition, state.IsOpen, true,
                out unusedOpenAnimation)) { return false; }
            state.ShellApplied = true;
            state.LastAppliedOpen = state.IsOpen;
            return true;
        }

        /// <summary>
        /// Applies the open shell (fourth argument false) to a chest that has a known client state.
        /// It marks the state open even when the animation name is empty. It returns true only if
        /// the applier gave a non-empty open animation name, which is passed back to the caller.
        /// </summary>
        internal bool TryApplyCustomChestOpenVisual(int chestId, Chest chest, out string openAnimName)
        {
            openAnimName = null;
            if (clientCustomChestStates.Count == 0 || chest == null || chestId <= 0) { return false; }
            ClientCustomChestState state;
            if (!clientCustomChestStates.TryGetValue(chestId, out state)) { return false; }
            CompatCustomChestVisualDef definition;
            if (!CompatApi.CustomChestVisuals.TryResolve(state.Key, out definition))
            {
                state.Resolved = null;
                state.ShellApplied = false;
                return false;
            }
            state.Resolved = definition;
            string appliedOpenAnimation;
            if (!CompatCustomChestVisualApplier.ApplyShellVisual(chest, definition, true, false,
                out appliedOpenAnimation)) { return false; }
            state.IsOpen = true;
            state.ShellApplied = true;
            state.LastAppliedOpen = true;
            openAnimName = appliedOpenAnimation;
            return !string.IsNullOrEmpty(openAnimName);
        }

        /// <summary>
        /// Clears the host bindings, the instance map and the client states together.
        /// </summary>
        internal void ClearCustomChestVisuals()
        {
            hostCustomChestBindings.Clear();
            hostCustomChestIdByInstance.Clear();
            clientCustomChestStates.Clear();
        }

        /// <summary>
        /// Unlike the attached VFX hooks, a missing Explode overload is silently skipped and leaves
        /// the patch uninstalled.
        /// </summary>
        private void InstallCompatExploderVfxHooks(Harmony harmony)
        {
            MethodInfo exploderVfxMethod = AccessTools.Method(typeof(Exploder), "Explode",
                new Type[] { typeof(Vector3), typeof(ExplosionData), typeof(Vector2), typeof(Action), typeof(bool),
                    typeof(CoreDamageTypes), typeof(bool) });
            if (exploderVfxMethod == null) { return; }
            harmony.Patch(exploderVfxMethod,
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CompatExploderVfxPostfix"));
        }

        /// <summary>
        /// Claims the source key for projectile hit or death effects. Environment.TickCount goes
        /// negative after it wraps, and the unchecked cast keeps it usable as a uint timestamp; for
        /// example, -1 becomes 4294967295.
        /// </summary>
        internal bool TryClaimHitOrDeathSource(int sourceKey)
        {
            return compatExploderVfxGate.TryClaimSourceOwner(sourceKey, CompatVfxEventOwner.ProjectileHitOrDeath,
                unchecked((uint)Environment.TickCount));
        }

        /// <summary>
        /// Asks the same gate whether an exploder blast currently owns the source key, using the
        /// same tick-based timestamp.
        /// </summary>
        internal bool IsCompatExploderOwned(int sourceKey)
        {
            return compatExploderVfxGate.IsSourceOwnedBy(sourceKey, CompatVfxEventOwner.ExploderBlast,
                unchecked((uint)Environment.TickCount));
        }
    }
}
