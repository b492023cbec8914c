/*
 * Handles room-challenge packets and moves checkpoint payloads in chunks.
 * HandleRoomChallengePacket applies snapshots (subtype 0), stone-wave events (4) and placeables
 * (5). HandleClientRoomChallengePacket checks a peer's profile reports (1) and owner events (2,
 * 3), then passes events to ApplyOwnerRoomChallengeEvent. The Harmony prefixes and postfix send
 * grouped modifiers' effects over the network in place of running them locally. For checkpoints,
 * BuildCheckpointPacket writes the 104-byte header, SendCheckpointChunks sends it in throttled
 * bursts, and ReceiveCheckpointChunk reassembles the chunks and checks them with SHA-256;
 * IsCompleteCheckpointPacket checks every packet on receipt. TryBeginHostCheckpoint and the quiet
 * checks gate the host's checkpoint barrier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Payload slice per checkpoint packet; offsets must be multiples of it, so a 2000-byte
        /// payload goes as chunks of 896, 896 and 208 bytes.
        /// </summary>
        private const int CheckpointChunkBytes = 896;
        /// <summary>
        /// Sign bit OR-ed into the total-length field at byte 64 when the sender has a nonzero
        /// rawLength; receivers mask it off with int.MaxValue and then read a raw length at byte
        /// 104.
        /// </summary>
        private const int JammedNoInstanceKey=unchecked((int)0x80000000);
        /// <summary>
        /// Highest challenge snapshot sequence taken so far; snapshots at or below it are dropped.
        /// </summary>
        private uint receivedChallengeSnapshot;
        /// <summary>
        /// Counts completed checkpoint send passes and repeat passes refused by
        /// CheckpointRetryPolicy.
        /// </summary>
        private long checkpointSenderPasses;
        private long checkpointSenderPassSuppressed;

        /// <summary>
        /// Either barrier being non-null, or either pending flag below being set, makes
        /// CheckpointLocalBlocked true while the recovery runtime is on.
        /// </summary>
        private HostCheckpointBarrier hostCheckpointBarrier;
        private ClientCheckpointBarrier clientCheckpointBarrier;
        private bool checkpointLoadBypass;
        private bool clonePreparationPending;
        private bool hostContinuationPending;
        private bool clientHostResumeRequired;
        /// <summary>
        /// These pending maps feed LocalCheckpointQuiet; an entry in any of them keeps a checkpoint
        /// from going quiet.
        /// </summary>
        private readonly Dictionary<uint, PendingEnemyHit> pendingEnemyHits = new Dictionary<uint, PendingEnemyHit>();
        private readonly Dictionary<Guid, Peer> participants = new Dictionary<Guid, Peer>();
        private readonly Dictionary<int, RescueChannel> rescueChannels=new Dictionary<int,RescueChannel>();
        private readonly Dictionary<int, NetPickup> netPickupsById = new Dictionary<int, NetPickup>();
        private readonly Dictionary<int, LocalDrop> pendingLocalDrops = new Dictionary<int, LocalDrop>();
        private readonly Dictionary<int, PendingDrop> pendingDrops=new Dictionary<int,PendingDrop>();
        private readonly Dictionary<int, PickupOutcome> pickupOutcomes = new Dictionary<int, PickupOutcome>();
        /// <summary>
        /// On a client, every key of pickupOutcomes must also be in this set before the local side
        /// counts as quiet.
        /// </summary>
        private readonly HashSet<int> completedPickupGrants = new HashSet<int>();
        private bool recoveryRuntimeEnabled;
        private void HandleRoomChallengePacket(byte[] packet) {
            if(packet[5]==5){HandleRoomChallengePlaceables(packet);return;}
            if(packet[5]==4){
                // Layout: catalog id at 6, room key at 8, generation at 12, sequence at 16, point
                // x/y floats at 20 and 24.
                int room=BitConverter.ToInt32(packet,8);ChallengeRoomGroup group;uint generation=BitConverter.ToUInt32(packet,12),sequence=BitConverter.ToUInt32(packet,16);
                // Drops the event if the room has no group, the group's generation differs, or the
                // sequence is not newer than the last one for that room.
                if(!challengeRoomGroups.TryGetValue(room,out group)||group.Generation!=generation||(challengeWaveSequences.TryGetValue(room,out uint last)&&sequence<=last))return;
                ushort catalogId=BitConverter.ToUInt16(packet,6);var binding=group.Bindings.Find(entry=>entry.CatalogId==catalogId&&entry.Modifier is FloorShockwaveChallengeModifier);if(binding==null)return;
                challengeWaveSequences[room]=sequence;Vector2 point=new Vector2(BitConverter.ToSingle(packet,20),BitConverter.ToSingle(packet,24));
                // LaunchWave is reached by reflection and run as a coroutine on the group's own
                // manager.
                group.Manager.StartCoroutine((IEnumerator)AccessTools.Method(typeof(FloorShockwaveChallengeModifier),"LaunchWave").Invoke(binding.Modifier,new object[]{point}));
                return;
            }
            if(packet[5]!=0||!CanCreateEnemyDummies())return;
            uint sequenceValue=BitConverter.ToUInt32(packet,8);if(sequenceValue<=receivedChallengeSnapshot)return;
            // A mode-0 snapshot records its sequence at once, so older snapshots are refused even
            // when one of the early returns below is taken.
            if(packet[7]==0)receivedChallengeSnapshot=sequenceValue;
            // A mode mismatch only switches the local challenge mode; the rooms are applied from a
            // later snapshot with a higher sequence.
            if(CaptureRecoveryChallengeMode()!=packet[7]){ChallengeManager.ChallengeModeType=(ChallengeModeType)packet[7];return;}
            ChallengeManager manager=packet[7]==0?null:ChallengeManager.Instance;
            // Mode 0 with matching local mode clears the network rooms; a nonzero mode without a
            // manager instance leaves state as it is.
            if(manager==null){if(packet[7]==0)ClearNetworkChallengeRooms();return;}
            // The first loop only validates: each record must match a dungeon room, the manager's
            // mode and catalog indices below promoted.Count, else the whole snapshot is dropped
            // before any state changes.
            List<ChallengeModifier> promoted=RoomChallengeCatalog(manager);var snapshot=ChallengeRoomWire.ReadSnapshot(packet);var targets=new Dictionary<int,RoomHandler>();
            foreach(var record in snapshot){
                var room=GameManager.Instance.Dungeon.data.rooms.Find(candidate=>NetworkRoomKey(candidate.area.basePosition)==record.Room);
                if(room==null||record.Mode!=(byte)manager.ChallengeMode)return;
                foreach(var index in record.Modifiers)if(index>=promoted.Count)return;
                targets.Add(record.Room,room);
            }
            // The sequence is committed only after every record has passed validation.
            receivedChallengeSnapshot=sequenceValue;
            // Stops groups whose room is missing from the snapshot or whose generation changed; it
            // iterates a copy of the values so challengeRoomGroups may change during the loop.
            foreach(var group in new List<ChallengeRoomGroup>(challengeRoomGroups.Values)){var record=snapshot.Find(entry=>entry.Room==NetworkRoomKey(group.Room.area.basePosition));if(record==null||record.Generation!=group.Generation)StopRoomChallengeGroup(group,false);}
            foreach(var record in snapshot){
                // Rooms without a group get one, with each listed modifier cloned from its catalog
                // prototype and bound; zone-control modifiers are started at once. Every record
                // then gets its consumer state applied.
                ChallengeRoomGroup group;if(!challengeRoomGroups.TryGetValue(record.Room,out group)){group=CreateRoomChallengeGroup(targets[record.Room],manager,record.Generation);
                    foreach(var index in record.Modifiers){var modifier=UnityEngine.Object.Instantiate(promoted[index].gameObject).GetComponent<ChallengeModifier>();BindRoomChallenge(group,modifier,promoted[index]);
                        group.Manager.ActiveChallenges.Add(modifier);if(modifier is ZoneControlChallengeModifier)StartBoundRoomChallenge(group.Bindings[group.Bindings.Count-1]);}}
                ApplyRoomChallengeConsumerState(group,record);
            }
        }
        private void HandleClientRoomChallengePacket(byte[] packet, Peer connection) {
            // The sender's slot must belong to a known remote player, and that player's current
            // room key must equal the room key at byte 8.
            Peer connected;if(!remotePlayers.TryGetValue(connection.assignedSlot,out connected))return;RoomHandler connectedRoom=ResolveRemoteRoom(connected);
            if(connectedRoom==null||NetworkRoomKey(connectedRoom.area.basePosition)!=BitConverter.ToInt32(packet,8))return;
            // Subtype 1 is a profile report: gunsling target at 28, gun count at 6, entry age at
            // 20, stamped with local real time.
            if(packet[5]==1){
                AcceptNpcGunslingTarget(BitConverter.ToInt32(packet,28));
                challengeOwnerProfiles[connection.assignedSlot]=new ChallengeParticipant{ReportedGunCount=BitConverter.ToUInt16(packet,6),
                    ReportedEntryAge=BitConverter.ToSingle(packet,20),ReportedAt=UnityEngine.Time.realtimeSinceStartup};
                return;
            }
            if(packet[5]!=2&&packet[5]!=3)return;
            ChallengeRoomGroup group;uint generation=BitConverter.ToUInt32(packet,12),sequence=BitConverter.ToUInt32(packet,16);
            // A per-slot sequence in OwnerEvents stops replays; force-stopped groups and stale
            // generations are refused.
            if(!challengeRoomGroups.TryGetValue(NetworkRoomKey(connectedRoom.area.basePosition),out group)||group.ForceStopped||group.Generation!=generation||
                (group.OwnerEvents.TryGetValue(connection.assignedSlot,out uint last)&&sequence<=last))return;
            ushort modifier=BitConverter.ToUInt16(packet,6);var binding=group.Bindings.Find(entry=>entry.CatalogId==modifier);
            Vector2 point=new Vector2(BitConverter.ToSingle(packet,20),BitConverter.ToSingle(packet,24));
            // The point must lie in the sender's room, and the modifier type must fit the subtype:
            // 2 is overheat goop, 3 is blob spawn.
            if(binding == null || point.GetAbsoluteRoom() != connectedRoom ||
               (packet[5] == 2 && !(binding.Modifier is GunOverheatChallengeModifier)) ||
               (packet[5] == 3 && !(binding.Modifier is BlobulinAmmoChallengeModifier))) return;
            group.OwnerEvents[connection.assignedSlot]=sequence;ApplyOwnerRoomChallengeEvent(binding,packet[5],point);
        }
        /// <summary>
        /// The owner must be a subscriber of an active local group. The host applies the event
        /// directly; a client sends it to manualPeer with its own incremented sequence.
        /// </summary>
        private void SendOwnerRoomChallengeEvent(ChallengeModifier modifier, PlayerController owner, byte kind, Vector2 point){
            var binding=challengeModifierBindings[modifier];
            if(!binding.Group.LocalActive || Array.IndexOf(binding.Subscribers,owner)<0)return;
            if(!IsClient){ApplyOwnerRoomChallengeEvent(binding,kind,point);return;}
            SendWorldPacket(ChallengeRoomWire.WriteEvent(kind,NetworkRoomKey(binding.Group.Room.area.basePosition),binding.Group.Generation,
                ++challengeOwnerSequence,binding.CatalogId,point.x,point.y),manualPeer);
        }
        private void ApplyOwnerRoomChallengeEvent(ChallengeBinding binding, byte kind, Vector2 point){
            if(kind==2){
                var modifier=(GunOverheatChallengeModifier)binding.Modifier;
                // Kind 2 lays a goop circle of the modifier's radius at the point; every other
                // kind is treated as a blob event.
                DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(modifier.Goop).TimedAddGoopCircle(point,modifier.Radius,0.5f,false);
                return;
            }
            var blob=(BlobulinAmmoChallengeModifier)binding.Modifier;
            // No spawn when any participant stands within SafeRadius of the impact.
            foreach(var participant in binding.Group.Participants)
                if(Vector2.Distance(participant.Position,point)<blob.SafeRadius) return;
            // Floors the point to a cell, then shifts it down 2 rows off a higher face wall or 1
            // row off a lower one.
            IntVector2 cell=point.ToIntVector2(VectorConversions.Floor);
            if(GameManager.Instance.Dungeon.data.isFaceWallHigher(cell.x,cell.y))cell+=new IntVector2(0,-2);
            else if(GameManager.Instance.Dungeon.data.isFaceWallLower(cell.x,cell.y))cell+=new IntVector2(0,-1);
            // A candidate must be an in-bounds, passable, non-exit floor cell of this room, and
            // the room must still have room-clear enemies, so spawns stop once the room is
            // cleared.
            Func<IntVector2,bool> valid=candidate=>{
                if(!GameManager.Instance.Dungeon.data.CheckInBoundsAndValid(candidate))return false;
                var data=GameManager.Instance.Dungeon.data[candidate];
                return data!=null&&data.parentRoom==binding.Group.Room&&data.type==CellType.FLOOR&&data.IsPassable&&!data.isExitCell&&
                    binding.Group.Room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
            };
            bool found=valid(cell);
            // Scans the 3x3 block around the cell, x then y from -1, keeping the first valid cell;
            // only then does it fall back to the room's nearest available cell.
            for(int x=-1;!found&&x<2;x++)for(int y=-1;!found&&y<2;y++){IntVector2 candidate=cell+new IntVector2(x,y);if(valid(candidate)){cell=candidate;found=true;}}
            if(!found){var available=binding.Group.Room.GetNearestAvailableCell(point,IntVector2.One,CellTypes.FLOOR,false,null);
                if(available.HasValue&&valid(available.Value)){cell=available.Value;found=true;}}
            // Spawns only while BlobCooldown is at or below zero, then resets it to
            // CooldownBetweenSpawns.
            if(found&&binding.BlobCooldown<=0f){binding.BlobCooldown=blob.CooldownBetweenSpawns;AIActor.Spawn(EnemyDatabase.GetOrLoadByGuid(blob.SpawnTargetGuid),cell,binding.Group.Room,true);}
        }
        public static void RoomChallengeStoneWavePostfix(FloorShockwaveChallengeModifier __instance,Vector2 startPoint) {
            // Only a non-client rebroadcasts the wave start, as event 4 with its world-event
            // sequence.
            ChallengeRoomGroup group=ChallengeGroupFor(__instance);if(group==null||Instance.IsClient)return;
            var binding=Instance.challengeModifierBindings[__instance];
            Instance.BroadcastWorldPacket(ChallengeRoomWire.WriteEvent(4,NetworkRoomKey(group.Room.area.basePosition),group.Generation,
                ++Instance.challengeWorldEventSequence,binding.CatalogId,startPoint.x,startPoint.y));
        }
        /// <summary>
        /// For grouped modifiers, each of these prefixes returns false to skip the original and
        /// send an owner event instead; ungrouped modifiers run unchanged.
        /// </summary>
        public static bool RoomChallengeOverheatReloadPrefix(GunOverheatChallengeModifier __instance,PlayerController player,Gun playerGun) {
            if(ChallengeGroupFor(__instance)==null)return true;
            // Goop is sent only when the reload starts from an empty clip.
            if(playerGun.ClipShotsRemaining==0)Instance.SendOwnerRoomChallengeEvent(__instance,player,2,player.CenterPosition);
            return false;
        }
        public static bool RoomChallengeForceGoopPrefix(GunOverheatChallengeModifier __instance,PlayerController player) {
            if(ChallengeGroupFor(__instance)==null)return true;
            Instance.SendOwnerRoomChallengeEvent(__instance,player,2,player.CenterPosition);
            return false;
        }
        public static bool RoomChallengeBlobImpactPrefix(BlobulinAmmoChallengeModifier __instance,Projectile obj) {
            if(ChallengeGroupFor(__instance)==null)return true;
            // Sent only for player-owned projectiles that neither hit an enemy nor died in the
            // air, at the rigidbody's centre.
            if(obj!=null&&!obj.HasImpactedEnemy&&!obj.HasDiedInAir&&obj.Owner is PlayerController)Instance.SendOwnerRoomChallengeEvent(__instance,(PlayerController)obj.Owner,3,obj.specRigidbody.UnitCenter);
            return false;
        }
        public static bool RoomChallengeBlobUpdatePrefix(BlobulinAmmoChallengeModifier __instance) { return ChallengeGroupFor(__instance)==null; }
        public static bool ChallengeShrineUpdatePrefix(RoomHandler ___m_parentRoom,ref float ___m_noEnemySealTime){
            // With shrine authority on, a client skips the original entirely; the host runs the
            // seal logic below, and only for a sealed room.
            EtgMultiplayerPlugin plugin=Instance;if(plugin==null||!plugin.ShrineAuthorityOn())return true;
            if(plugin.IsClient||!___m_parentRoom.IsSealed)return false;
            // The room counts as occupied if the living local primary player or any remote player
            // resolves to it; an empty room is unsealed at once.
            PlayerController primary=GameManager.Instance.PrimaryPlayer;bool occupied=plugin.IsLivingLocalRoomOccupant(primary)&&primary.CurrentRoom==___m_parentRoom;
            if(!occupied)foreach(Peer connected in plugin.remotePlayers.Values)if(plugin.ResolveRemoteRoom(connected)==___m_parentRoom){occupied=true;break;}
            if(!occupied){___m_parentRoom.npcSealState=RoomHandler.NPCSealState.SealNone;___m_parentRoom.UnsealRoom();}
            else if(!___m_parentRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)){
                // Without room-clear enemies the timer runs: past 3 s the next reinforcement layer
                // is triggered on every update, past 5 s the room unseals; live enemies reset it
                // to 0.
                ___m_noEnemySealTime+=BraveTime.DeltaTime;
                if(___m_noEnemySealTime>3f)___m_parentRoom.TriggerNextReinforcementLayer();
                if(___m_noEnemySealTime>5f){___m_parentRoom.npcSealState=RoomHandler.NPCSealState.SealNone;___m_parentRoom.UnsealRoom();}
            }else ___m_noEnemySealTime=0;return false;
        }
            private bool CheckpointLocalBlocked { get { return recoveryRuntimeEnabled && (hostCheckpointBarrier!=null||clientCheckpointBarrier!=null||hostContinuationPending||clientHostResumeRequired); } }
    private static bool IsCompleteCheckpointPacket(byte[] packet){
        // Every kind needs slot 0 to 3, byte 7 equal to WireRevision, a nonzero epoch, a
        // floor from 1 to 65535 and three non-empty GUIDs.
        if(packet.Length<96+8||packet[7]!=WireRevision||packet[6]>3||packet[5]<1||packet[5]>8||BitConverter.ToUInt32(packet,8)==0||
           BitConverter.ToInt32(packet,12)<1||BitConverter.ToInt32(packet,12)>TrapOwnerFamily||ReadParticipantId(packet,16)==Guid.Empty||
           ReadParticipantId(packet,32)==Guid.Empty||ReadParticipantId(packet,48)==Guid.Empty)return false;
        int totalField=BitConverter.ToInt32(packet,4*16),backlog=BitConverter.ToInt32(packet,68);
        // Kinds other than 4 and 7 carry no payload: exactly 104 bytes, zero total and offset, and
        // for kinds 1 and 3 a clone slot at byte 72 of at most 4.
        if(packet[5]!=4&&packet[5]!=7)return packet.Length==96+8&&totalField==0&&backlog==0&&(packet[5]!=1&&packet[5]!=3||packet[5+67]<=4);
        // Kind 4 is capped at MaxCheckpointPlayerBytes and kind 7 at 1 MiB.
        int limit=packet[5]==4?MaxCheckpointPlayerBytes:1048576,offset=96+8;
        // A flagged total moves the payload to 108 and must pass ValidLengths together with the
        // raw length at byte 104.
        if(totalField<0){totalField&=int.MaxValue;offset=108;if(packet.Length<offset||!CheckpointDeflate.ValidLengths(totalField,BitConverter.ToInt32(packet,96+8),limit))return false;}
        // Example: total 2000 and offset 1792 allow only a 208-byte slice, so the packet must be
        // exactly 104+208 = 312 bytes long.
        return totalField>0&&totalField<=limit&&backlog>=0&&backlog<totalField&&backlog%CheckpointChunkBytes==0&&packet.Length==offset+Math.Min(CheckpointChunkBytes,totalField-backlog);
        }
        private static byte[] BuildCheckpointPacket(byte kind, byte slot, uint epoch, int floor, Guid id, Guid host, Guid process, CheckpointSender sender = null, int offset = 0, byte cloneSlot = 0) {
            // Without a sender only the 104-byte header is built, as the payload-free kinds
            // require.
            int chunk=sender==null?0:Math.Min(CheckpointChunkBytes,sender.bytes.Length-offset);
            bool jammedNoInstance=sender!=null&&sender.rawLength!=0;
            int metadata=jammedNoInstance?108:96+8;
            byte[] packet = new byte[metadata+chunk];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4); packet[4] = 14; packet[5] = kind;
            packet[6] = slot; packet[7] = WireRevision; Array.Copy(BitConverter.GetBytes(epoch), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(floor), 0, packet, 12, 4);
            Array.Copy(id.ToByteArray(), 0, packet, 16, 16);
            Array.Copy(host.ToByteArray(), 0, packet, 32, 16);
            Array.Copy(process.ToByteArray(), 0, packet, 48, 16);
            // The clone slot uses byte 72, which payload kinds use for the digest.
            if(kind==1||kind==3)packet[5+67]=cloneSlot;
            if(sender!=null){
                int encoded=sender.bytes.Length|(jammedNoInstance?JammedNoInstanceKey:0);
                Array.Copy(BitConverter.GetBytes(encoded),0,packet,4*16,4);
                Array.Copy(BitConverter.GetBytes(offset),0,packet,68,4);
                Array.Copy(sender.digest,0,packet,72,32);
                if(jammedNoInstance)Array.Copy(BitConverter.GetBytes(sender.rawLength),0,packet,96+8,4);
                Array.Copy(sender.bytes,offset,packet,metadata,chunk);
            }
            return packet;
        }
        /// <summary>
        /// The first chunk fixes the total, raw length and digest, and later chunks must match
        /// them. A repeated chunk must be byte-identical and returns true only once the transfer is
        /// complete. True is returned only on completion.
        /// </summary>
        private static bool ReceiveCheckpointChunk(ref CheckpointReceiver receiver, byte[] packet){
            if(!IsCompleteCheckpointPacket(packet)||(packet[5]!=4&&packet[5]!=7))return false;
            int packedTotal=BitConverter.ToInt32(packet,4*16),offset=BitConverter.ToInt32(packet,68);
            int total=packedTotal&int.MaxValue,raw=packedTotal<0?BitConverter.ToInt32(packet,96+8):0,payload=packedTotal<0?108:96+8;
            if(receiver==null){receiver=new CheckpointReceiver{stored=new byte[total],digest=new byte[32],rawLength=raw,
                chunks=new bool[(total+CheckpointChunkBytes-1)/CheckpointChunkBytes]};Array.Copy(packet,72,receiver.digest,0,32);}
            if(receiver.stored.Length!=total||receiver.rawLength!=raw)return false;
            for(int index=0;index<32;index++)if(receiver.digest[index]!=packet[72+index])return false;
            // Offset was checked to be a multiple of the chunk size, so the division gives an
            // exact chunk index.
            int chunk=offset/CheckpointChunkBytes;int length=packet.Length-payload;
            if(receiver.chunks[chunk]){
                for(int index=0;index<length;index++)if(receiver.stored[offset+index]!=packet[payload+index])return false;
                return receiver.bytes!=null;
            }
            Array.Copy(packet,payload,receiver.stored,offset,length);
            receiver.chunks[chunk]=true;
            // Only the chunk that fills the last missing slot goes on to expansion and hashing.
            if(++receiver.received!=receiver.chunks.Length)return false;
            byte[] bytes=receiver.stored;
            // Unflagged payloads are hashed as stored; flagged ones are expanded first under the
            // same per-kind cap.
            bool accepted=raw==0||CheckpointDeflate.TryExpand(receiver.stored,raw,packet[5]==4?MaxCheckpointPlayerBytes:1048576,out bytes);
            if(accepted){using(var hash=SHA256.Create()){byte[] actual=hash.ComputeHash(bytes);for(int index=0;index<actual.Length;index++)if(actual[index]!=receiver.digest[index]){accepted=false;break;}}}
            // A failed expansion or hash clears every chunk flag, so the whole payload must arrive
            // again.
            if(accepted)receiver.bytes=bytes;else{Array.Clear(receiver.chunks,0,receiver.chunks.Length);receiver.received=0;}
            return accepted;
        }
        private void SendCheckpointChunks(CheckpointSender sender,byte kind,byte slot,uint epoch,int floor,Guid id,Guid host,Guid process,PeerHandle endpoint){
            // At most one burst per 0.1 s of unscaled time; each burst sends up to 24 chunks from
            // the cursor.
            if(UnityEngine.Time.unscaledTime<sender.nextSend)return;sender.nextSend=UnityEngine.Time.unscaledTime+.1f;
            // Repeat passes, starting again from cursor 0, are allowed only when
            // CheckpointRetryPolicy accepts the transport kind, peer congestion and seconds since
            // the last pass (0 if none).
            if(sender.passes>0&&sender.cursor==0){
                IPeerCongestionProbe probe=activeTransport as IPeerCongestionProbe;
                double quiet=sender.passCompletedAt<0f?0:UnityEngine.Time.unscaledTime-sender.passCompletedAt;
                bool peerIdle=probe==null||!probe.IsPeerCongested(endpoint);
                if(!CheckpointRetryPolicy.AllowRepeatPass(IsSteamPeerHandle(endpoint),peerIdle,quiet)){checkpointSenderPassSuppressed++;return;}
            }
            int count=Math.Min(24,(sender.bytes.Length+CheckpointChunkBytes-1)/CheckpointChunkBytes);
            for(int index=0;index<count;index++){
                // Example: 30000 bytes make 34 chunks. The first burst leaves the cursor at 21504;
                // the second sends 10 more, wraps the cursor to 0 and counts a pass. Any failed
                // send ends the burst with the cursor unchanged, so that chunk is tried again.
                switch(TrySendTo(BuildCheckpointPacket(kind,slot,epoch,floor,id,host,process,sender,sender.cursor),endpoint)){
                    case SendResult.Sent:case SendResult.BufferConsumed:sender.cursor+=CheckpointChunkBytes;
                        if(sender.cursor<sender.bytes.Length)continue;sender.cursor=0;sender.passes++;
                        sender.passCompletedAt=UnityEngine.Time.unscaledTime;checkpointSenderPasses++;return;
                    default:return;
                }
            }
        }
        private bool LocalCheckpointQuiet()
        {
            // Quiet means no clone preparation, a usable primary player not falling, and no
            // pending drops, hits, contacts, pickup claims or shares.
            if(clonePreparationPending)return false;
            if(!GameManager.HasInstance)return false;PlayerController player=GameManager.Instance.PrimaryPlayer;
            if(player==null||player.inventory==null||player.specRigidbody==null||player.healthHaver==null||player.IsFalling||pendingLocalDrops.Count>0||pendingDrops.Count>0||pendingEnemyHits.Count>0||pendingProjectileContacts.Count>0)return false;
            foreach(NetPickup pickup in netPickupsById.Values)if(pickup.pendingClaim||pickup.pendingShare)return false;
            if(IsClient)foreach(int id in pickupOutcomes.Keys)if(!completedPickupGrants.Contains(id))return false;
            return true;
        }
        private bool HostCheckpointQuiet(HostCheckpointBarrier barrier)
        {
            // The host also needs a quiet report from every roster member and an acknowledgement
            // from each of them for every pickup outcome.
            if(!LocalCheckpointQuiet()||barrier.quiet.Count!=barrier.roster.Count)return false;
            foreach(PickupOutcome outcome in pickupOutcomes.Values)foreach(Guid id in barrier.roster.Keys)if(!outcome.acknowledged.Contains(id))return false;
            return true;
        }
        private bool TryBeginHostCheckpoint(FloorDescriptor floor,bool next,string custom){
            // Refuses when recovery is off, loading is bypassed, the floor is missing or
            // restarting, a continuation is pending or the scene is past; an existing barrier
            // returns true without starting a new one.
            if(!recoveryRuntimeEnabled||checkpointLoadBypass||floor==null||floor.restart||hostContinuationPending)return false;
            if(IsPastScene(custom))return false;if(hostCheckpointBarrier!=null)return true;
            var barrier=new HostCheckpointBarrier{id=Guid.NewGuid(),floor=floor,next=next,custom=custom,started=UnityEngine.Time.unscaledTime};
            foreach(var participant in participants.Values){
                // Each participant needs both ids, a valid handle mapped in peers to this same
                // object, lastRx below 8, and no recovery or host-resume flag.
                Peer connected;if(participant.participantId==Guid.Empty||participant.processIdentity==Guid.Empty||!participant.handle.IsValid||
                    !peers.TryGetValue(participant.handle,out connected)||!ReferenceEquals(connected,participant)||
                    participant.lastRx>=8f||participant.recoveryRequired||participant.hostResumeRequired){
                    SetHostCheckpointError("Checkpoint skipped: a previous participant is offline or recovering.");return false;}
                barrier.roster.Add(participant.participantId,participant);
            }
            // Every connected peer with a slot above 0 must already be on the roster.
            foreach(Peer active in peers.Values)if(active.assignedSlot>0&&!barrier.roster.ContainsKey(active.participantId)){
                SetHostCheckpointError("Checkpoint skipped: participant identity is not ready.");return false;}
            // Installing the barrier clears the rescue channels before ProtectForRecovery is
            // called.
            hostCheckpointBarrier=barrier;rescueChannels.Clear();ProtectForRecovery();
            // The logged player count adds one for the host, who is not on the roster.
            LogBoth("Checkpoint barrier started: destination="+floor.scene+" players="+(barrier.roster.Count+1));return true;
        }
    }
}
