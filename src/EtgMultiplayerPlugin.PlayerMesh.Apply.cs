using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx;
using Dungeonator;
using HarmonyLib;
#if BEPINEX_SIX
using BepInEx.Unity.Mono;
#endif
using UnityEngine;
using UnityEngine.SceneManagement;
using InControl;
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private void ApplyPlayerMeshVisual(RemotePlayerMesh remote)
        {
            if (!CanCreateEnemyDummies()) return;
            PlayerMeshFrame frame = remote.frame;
            tk2dBaseSprite source = ResolvePlayerMeshSprite(frame);
            if (source == null || frame.shot.spriteId >= source.Collection.spriteDefinitions.Length) return;
            Material sourceMaterial = source.Collection.spriteDefinitions[frame.shot.spriteId].material;
            if (sourceMaterial == null) return;
            if (remote.renderer == null)
            {
                GameObject render = new GameObject("EtgmTeammateMesh_" + frame.shot.owner + "_" + frame.shot.id);
                render.layer = source.gameObject.layer;
                remote.mesh = new Mesh();
                remote.mesh.name = render.name;
                remote.mesh.MarkDynamic();
                render.AddComponent<MeshFilter>().sharedMesh = remote.mesh;
                remote.renderer = render.AddComponent<MeshRenderer>();
            }
            if (remote.material == null || remote.sourceMaterial != sourceMaterial)
            {
                if (remote.material != null) UnityEngine.Object.Destroy(remote.material);
                remote.material = new Material(sourceMaterial);
                remote.sourceMaterial = sourceMaterial;
                remote.renderer.sharedMaterial = remote.material;
            }
            remote.material.shader = frame.shader == 1 ? ShaderCache.Acquire("tk2d/CutoutVertexColorTintableTilted") : frame.shader == 2 ? ShaderCache.Acquire("Brave/LitTk2dCustomFalloffTintableTiltedCutoutEmissive") : sourceMaterial.shader;
            if (remote.material.HasProperty("_EmissivePower")) remote.material.SetFloat("_EmissivePower", frame.emission);
            if (remote.material.HasProperty("_BlackBullet")) remote.material.SetFloat("_BlackBullet", frame.part == 33 ? frame.blackBullet : 0f);
            if (remote.material.HasProperty("_EmissiveColorPower")) remote.material.SetFloat("_EmissiveColorPower", frame.part == 33 ? frame.emissiveColorPower : 0f);
            if (remote.material.HasProperty("_OverrideColor"))
                remote.material.SetColor("_OverrideColor", (frame.flags & 4) == 0 ? new Color32(0, 0, 0, 0) : frame.tint);
            if (remote.material.HasProperty("_TintColor"))
                remote.material.SetColor("_TintColor", (frame.flags & 8) == 0 ? new Color32((byte)255, (byte)255, (byte)255, (byte)255) : frame.tint);
            int vertexCount = frame.vertices.Length;
            int pattern = frame.pattern;
            int triangleCount = vertexCount / 4 * 6;
            if (remote.indices == null || remote.indices.Length != triangleCount || remote.cachedPattern != pattern)
            {
                if (remote.indices == null || remote.indices.Length != triangleCount) remote.indices = new int[triangleCount];
                for (int i = 0; i < triangleCount; i++)
                    remote.indices[i] = i / 6 * 4 + (pattern >> i % 6 * 2 & 3);
                remote.cachedPattern = pattern;
            }
            if (remote.normals == null || remote.normals.Length != vertexCount)
            {
                remote.normals = new Vector3[vertexCount];
                for (int i = 0; i < vertexCount; i++) remote.normals[i] = Vector3.back;
            }
            remote.mesh.Clear();
            remote.mesh.vertices = frame.vertices;
            remote.mesh.uv = frame.uv;
            remote.mesh.colors32 = frame.colors;
            remote.mesh.normals = remote.normals;
            remote.mesh.triangles = remote.indices;
            remote.mesh.RecalculateBounds();
            remote.renderer.transform.position = frame.shot.position;
            remote.renderer.gameObject.layer = (int)frame.layer;
            remote.renderer.sortingLayerName = (frame.flags & 2) != 0 ? "Player" : source.renderer.sortingLayerName;
            remote.renderer.sortingOrder = frame.order;
            remote.renderer.enabled = (frame.flags & 1) != 0;
        }
        private void RelayPlayerMeshPacket(byte[] packet,PeerHandle source,bool ending)
        {
            Peer owner; if(!peers.TryGetValue(source,out owner)||owner.assignedSlot<=0)return; byte[] relay=(byte[])packet.Clone(); relay[5]=(byte)owner.assignedSlot;
            PlayerShotOwnerLease frameLease;
            if(ending?!HandlePlayerMeshEnds(relay,out frameLease):!HandlePlayerMesh(relay,out frameLease))return; int count; if(ending)for(count=0;count<relay[6];count++)owner.highestPlayerMeshId=Math.Max(owner.highestPlayerMeshId,BitConverter.ToUInt32(relay,8+count*4)); else owner.highestPlayerMeshId=Math.Max(owner.highestPlayerMeshId,BitConverter.ToUInt32(relay,8));
            byte[] leased=EnvelopeCodec.Write(relay,2,(ushort)frameLease.floor,frameLease.epoch,frameLease.session,frameLease.binding);
            foreach(Peer peer in peers.Values) if(peer!=owner&&peer.assignedSlot>0)SendTo(leased,peer.handle);
        }
        private void ForgetLocalPlayerMesh(MeshFilter filter)
        {
            if(perfP2Patched)PerfP2MeshForgets++;
            LocalPlayerMesh local;
            if(!localPlayerMeshes.TryGetValue(filter,out local))return;
            pendingPlayerMeshEnds[local.frame.shot.id]=Time.unscaledTime+1f;
            localPlayerMeshes.Remove(filter);
        }
        private void ForgetReusedPlayerMeshes(Projectile projectile)
        {
            if(perfP2Patched)PerfP2ForgetTrailSprites(projectile);
            if(localPlayerMeshes.Count==0)return;
            scratchMeshSnapshot.Clear();
            foreach(KeyValuePair<MeshFilter,LocalPlayerMesh> entry in localPlayerMeshes)scratchMeshSnapshot.Add(entry);
            foreach(KeyValuePair<MeshFilter,LocalPlayerMesh> entry in scratchMeshSnapshot)
                if(entry.Value.projectile==projectile) ForgetLocalPlayerMesh(entry.Key);
        }
        private bool HandlePlayerMeshEnds(byte[] packet,out PlayerShotOwnerLease lease)
        {
            lease=null;
            if(packet==null||packet.Length<8||packet.Length<8+packet[6]*4)return false;
            int extra=packet[5];
            if(extra==(IsClient? mySlot :0)||extra<0||extra>3)return false;
            if(!TryPlayerShotOwner(extra,IsClient? myFloor :hostFloorCounter,currentEnvelopeBinding,out lease))return false;
            for(int i=0;i<packet[6];i++)
            {
                uint id=BitConverter.ToUInt32(packet,8+i*4);
                if(id==0)continue;
                ulong key=PlayerShotKey(extra,id);
                endedPlayerMeshes.Add(key);
                PlayerMeshFrame pending;
                if(pendingPlayerMeshes.TryGetValue(key,out pending)){pendingPlayerMeshBytes-=pending.pendingBytes;pendingPlayerMeshes.Remove(key);}
                PlayerMeshFrame superseded;
                if(supersededPlayerMeshes.TryGetValue(key,out superseded)){supersededPlayerMeshBytes-=superseded.pendingBytes;supersededPlayerMeshes.Remove(key);}
                DestroyPlayerMesh(key);
                if(genericBeamReceiver!=null)genericBeamReceiver.EndBeam(extra,id);
            }
            return true;
        }
        private void RetirePlayerMeshes(int slot)
        {
            if(genericBeamReceiver!=null)genericBeamReceiver.RetireSlot(slot);
            foreach(ulong key in new List<ulong>(pendingPlayerMeshes.Keys))if((int)(key>>32)==slot)ReleaseMeshSlot(key,false);
            foreach(ulong key in new List<ulong>(supersededPlayerMeshes.Keys))if((int)(key>>32)==slot)ReleaseMeshSlot(key,true);
            foreach(ulong key in new List<ulong>(rejectedMeshSequences.Keys))if((int)(key>>32)==slot)rejectedMeshSequences.Remove(key);
            endedPlayerMeshes.RemoveWhere(key=>(int)(key>>32)==slot);
            List<KeyValuePair<ulong,RemotePlayerMesh>> owned=new List<KeyValuePair<ulong,RemotePlayerMesh>>(teammateMeshes);
            foreach(KeyValuePair<ulong,RemotePlayerMesh> mesh in owned)if((int)(mesh.Key>>32)==slot)teammateMeshes.Remove(mesh.Key);
            foreach(KeyValuePair<ulong,RemotePlayerMesh> mesh in owned)if((int)(mesh.Key>>32)==slot)DestroyPlayerMeshVisual(mesh.Value);
        }
        private void DestroyPlayerMesh(ulong key)
        {
            RemotePlayerMesh remote;
            if(!teammateMeshes.TryGetValue(key,out remote))return;
            teammateMeshes.Remove(key);DestroyPlayerMeshVisual(remote);
        }
        private static void DestroyPlayerMeshVisual(RemotePlayerMesh remote)
        {
            if(remote.renderer!=null)UnityEngine.Object.Destroy(remote.renderer.gameObject);
            if(remote.mesh!=null)UnityEngine.Object.Destroy(remote.mesh);
            if(remote.material!=null)UnityEngine.Object.Destroy(remote.material);
        }
        private static long MeshWireSignature(PlayerMeshFrame frame)
        {
            long h=1469598103934665603L;
            h=(h^frame.shot.id)*1099511628211L; h=(h^frame.shot.template)*1099511628211L;
            h=(h^frame.shot.module)*1099511628211L; h=(h^frame.shot.variant)*1099511628211L;
            h=(h^frame.shot.kind)*1099511628211L; h=(h^frame.part)*1099511628211L;
            h=(h^frame.flags)*1099511628211L; h=(h^frame.shader)*1099511628211L;
            h=(h^frame.shot.spriteId)*1099511628211L; h=(h^frame.vertices.Length)*1099511628211L;
            h=(h^frame.pattern)*1099511628211L; h=(h^(short)frame.order)*1099511628211L;
            h=(h^frame.layer)*1099511628211L; h=(h^frame.shot.position.x.GetHashCode())*1099511628211L;
            h=(h^frame.shot.position.y.GetHashCode())*1099511628211L; h=(h^frame.shot.position.z.GetHashCode())*1099511628211L;
            h=(h^frame.emission.GetHashCode())*1099511628211L; h=(h^frame.blackBullet.GetHashCode())*1099511628211L;
            h=(h^frame.emissiveColorPower.GetHashCode())*1099511628211L;
            h=(h^frame.tint.r)*1099511628211L; h=(h^frame.tint.g)*1099511628211L;
            h=(h^frame.tint.b)*1099511628211L; h=(h^frame.tint.a)*1099511628211L;
            for(int i=0;i<frame.vertices.Length;i++)
            {
                Vector3 v=frame.vertices[i]; h=(h^(short)(Mathf.RoundToInt(v.x*64f)))*1099511628211L; h=(h^(short)(Mathf.RoundToInt(v.y*64f)))*1099511628211L; h=(h^(short)(Mathf.RoundToInt(v.z*64f)))*1099511628211L;
                Vector2 uv=frame.uv[i]; h=(h^(ushort)(Mathf.RoundToInt(uv.x*65535f)))*1099511628211L; h=(h^(ushort)(Mathf.RoundToInt(uv.y*65535f)))*1099511628211L;
                Color32 c=frame.colors[i]; h=(h^c.r)*1099511628211L; h=(h^c.g)*1099511628211L; h=(h^c.b)*1099511628211L; h=(h^c.a)*1099511628211L;
            }
            return h;
        }
        private void ServiceLocalPlayerMesh(LocalPlayerMesh local,uint sequence,ref int budget)
        {
            PlayerMeshFrame frame=local.frame;
            long signature=MeshWireSignature(frame);
            if(local.sendQueue.Count==0)
            {
                if(local.hasSignature&&local.signature==signature&&Time.unscaledTime-local.lastFullSendAttemptAt<0.35f)
                {
                    meshSkippedUnchanged++;
                    local.dirty=false;
                    return;
                }
                if(!local.dirty){local.dirty=true;local.dirtySince=Time.unscaledTime;}
                if(budget<=0||meshFramesStartedThisTick>=8){meshBudgetDeferrals++;return;}
                int queuedTotal=(frame.vertices.Length+72-1)/72;
                if(meshQueuedSendBytes+queuedTotal*1072>4194304L){meshWindowRejects++;return;}
                frame.shot.sequence=sequence;
                local.sendQueue.Clear();
                local.sentChunks=0;
                local.queuedBytes=0;
                for(int start=0;start<frame.vertices.Length;start+=72)
                {
                    byte[] chunk=BuildPlayerMeshPacket(frame,start,Math.Min(72,frame.vertices.Length-start));
                    if(chunk==null){local.sendQueue.Clear();local.queuedBytes=0;return;}
                    local.sendQueue.Add(chunk);local.queuedBytes+=chunk.Length;
                }
                meshQueuedSendBytes+=local.queuedBytes;
                meshQueuedFrames++;
                if(local.queuedBytes>meshFrameBytesMax)meshFrameBytesMax=local.queuedBytes;
                meshTickBytes+=local.queuedBytes;
                local.queuedAt=Time.unscaledTime;
                budget-=local.queuedBytes;meshFramesStartedThisTick++;
                local.signature=signature;local.hasSignature=true;
            }
            else if(local.hasSignature&&local.signature!=signature)
            {
                meshQueuedSendBytes-=local.queuedBytes;
                local.sendQueue.Clear();local.sentChunks=0;local.queuedBytes=0;
                meshSupersededFrames++;
                ServiceLocalPlayerMesh(local,sequence,ref budget);
                return;
            }
            IReadySendBatch readyBatch = IsClient && local.sendQueue.Count - local.sentChunks > 1 ? activeTransport as IReadySendBatch : null; int readyCount = 0;
            while(local.sentChunks<local.sendQueue.Count)
            {
                byte[] chunk=local.sendQueue[local.sentChunks];
                if(readyBatch!=null){byte[] outer=WrapWorldPacket(chunk,false);TransportSendPolicy policy;if(outer!=null&&!RejectSendTo(outer,manualPeer,out policy).HasValue)meshChunkSends[readyCount++]=new SteamSocketSend{Peer=manualPeer,Policy=policy,Buffer=outer,Count=outer.Length};else if(outer==null)worldPacketsDroppedNoSession++;}
                else if(IsClient) SendWorldPacket(chunk,manualPeer);
                else BroadcastWorldPacket(chunk);
                playerMeshBytesSent+=chunk.Length*(IsClient?1:CountAssigned());
                meshChunksSent++;
                local.sentChunks++;
            }
            if(readyCount>0)SubmitReadySends(readyBatch,meshChunkSends,readyCount,true);
            local.lastFullSendAttemptAt=Time.unscaledTime;
            meshQueuedSendBytes-=local.queuedBytes;
            local.sendQueue.Clear();local.sentChunks=0;local.queuedBytes=0;
            if(local.dirty)
            {
                long latency=(long)((Time.unscaledTime-local.dirtySince)*1000f);if(latency>meshDirtyLatencyMsMax)meshDirtyLatencyMsMax=latency;local.dirty=false;
            }
            float sendMs=(Time.unscaledTime-local.queuedAt)*1000f;
            if(sendMs>meshFrameSendMsMax)meshFrameSendMsMax=(long)sendMs;
            if(Time.unscaledTime-local.queuedAt>0.25f)meshFramesOverWindow++;
        }
        private void TickPlayerMeshes(float dt)
        {
            for(int expiredSlot=0;expiredSlot<=3;expiredSlot++)
                if(playerShotOwners.TryGetValue(expiredSlot,out PlayerShotOwnerLease expiredLease)&&!PlayerShotOwnerCurrent(expiredLease))
                    RetirePlayerShotOwner(expiredSlot,expiredLease);
            if(!sessionStarted||!CanCreateEnemyDummies())return; playerMeshTimer-=dt;if(playerMeshTimer<=0f){playerMeshTimer=localPlayerMeshes.Count>2?CompanionStateInterval:0.08f;if(LocalVitalsReady())DiscoverLocalPlayerMeshes();uint sequence=++playerMeshSequence;if(sequence==0)sequence=++playerMeshSequence;
                scratchMeshSnapshot.Clear();
                foreach(KeyValuePair<MeshFilter,LocalPlayerMesh> entry in localPlayerMeshes)scratchMeshSnapshot.Add(entry);
                int budget=MeshSendBytesPerTick;meshFramesStartedThisTick=0;meshTickBytes=0;int count=scratchMeshSnapshot.Count;
                if(count>0)
                {
                    int sweepStart=meshServiceCursor%count;
                    int sweepLength=0;
                    for(;sweepLength<count&&budget>0&&meshFramesStartedThisTick<8;sweepLength++)
                    {
                        KeyValuePair<MeshFilter,LocalPlayerMesh> entry=scratchMeshSnapshot[(sweepStart+sweepLength)%count];
                        if(!ReadLocalPlayerMesh(entry.Key,entry.Value)){ForgetLocalPlayerMesh(entry.Key);continue;}
                        ServiceLocalPlayerMesh(entry.Value,sequence,ref budget);
                    }
                    meshServiceCursor=sweepStart+sweepLength;
                    if(meshTickBytes>meshTickBytesMax)meshTickBytesMax=meshTickBytes;
                    if(meshFramesStartedThisTick>meshTickFramesMax)meshTickFramesMax=meshFramesStartedThisTick;
                }
                scratchMeshEndIds.Clear();
                List<uint> endIds=scratchMeshEndIds;
                scratchMeshEndSnapshot.Clear();
                foreach(KeyValuePair<uint,float> pending in pendingPlayerMeshEnds)scratchMeshEndSnapshot.Add(pending);
                foreach(KeyValuePair<uint,float> pending in scratchMeshEndSnapshot)
                {
                    if(Time.unscaledTime>pending.Value){pendingPlayerMeshEnds.Remove(pending.Key);continue;}
                    if(endIds.Count<240)endIds.Add(pending.Key);
                }
                if(endIds.Count>0)
                {
                    byte[] ids=new byte[8+endIds.Count*4];
                    WriteMeshUInt32(ids,0,Magic); ids[4]=122;ids[5]=IsClient?mySlot:(byte)0;ids[6]=(byte)endIds.Count;ids[7]=WireRevision;
                    for(int i=0;i<endIds.Count;i++)WriteMeshUInt32(ids,8+i*4,endIds[i]);
                    if(IsClient)SendWorldPacket(ids,manualPeer);else BroadcastWorldPacket(ids);
                }
            }
            scratchPendingMeshSnapshot.Clear();
            foreach(KeyValuePair<ulong,PlayerMeshFrame> pending in pendingPlayerMeshes)scratchPendingMeshSnapshot.Add(pending);
            foreach(KeyValuePair<ulong,PlayerMeshFrame> pending in scratchPendingMeshSnapshot)
                if(Time.unscaledTime-pending.Value.pendingSince>0.25f)
                {pendingPlayerMeshBytes-=pending.Value.pendingBytes;pendingPlayerMeshes.Remove(pending.Key);}
            scratchSupersededMeshSnapshot.Clear();
            foreach(KeyValuePair<ulong,PlayerMeshFrame> pending in supersededPlayerMeshes)scratchSupersededMeshSnapshot.Add(pending);
            foreach(KeyValuePair<ulong,PlayerMeshFrame> pending in scratchSupersededMeshSnapshot)
                if(Time.unscaledTime-pending.Value.pendingSince>0.25f)
                {supersededPlayerMeshBytes-=pending.Value.pendingBytes;supersededPlayerMeshes.Remove(pending.Key);}
            scratchTeammateMeshSnapshot.Clear();
            foreach(KeyValuePair<ulong,RemotePlayerMesh> entry in teammateMeshes)scratchTeammateMeshSnapshot.Add(entry);
            foreach(KeyValuePair<ulong,RemotePlayerMesh> entry in scratchTeammateMeshSnapshot)
            {
                if(Time.unscaledTime-entry.Value.frame.shot.lastPacket>1.25f) DestroyPlayerMesh(entry.Key);
                else if(entry.Value.renderer==null)ApplyPlayerMeshVisual(entry.Value);
            }
            if(genericBeamReceiver!=null)genericBeamReceiver.Tick(Time.unscaledTime);
        }
        private void ClearPlayerMeshState()
        {
            if(genericBeamReceiver!=null)genericBeamReceiver.Clear();
            foreach(ulong key in new List<ulong>(teammateMeshes.Keys)) DestroyPlayerMesh(key);
            foreach(LocalPlayerMesh local in localPlayerMeshes.Values){local.sendQueue.Clear();local.sentChunks=0;local.queuedBytes=0;local.hasSignature=false;}
            localPlayerMeshes.Clear();localPlayerTrails.Clear();firedShotSources.Clear();
            pendingPlayerMeshes.Clear();pendingPlayerMeshBytes=0;supersededPlayerMeshes.Clear();supersededPlayerMeshBytes=0;rejectedMeshSequences.Clear();
            pendingPlayerMeshEnds.Clear();endedPlayerMeshes.Clear();meshQueuedSendBytes=0;meshServiceCursor=0;playerMeshTimer=0f;
        }
        private void InstallBlueGuonOrbitalHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(PlayerOrbital),"HandleRigidbodyCollision"),null,null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),"BlueGuonOrbitalTranspiler"));
        }
        public static IEnumerable<CodeInstruction> BlueGuonOrbitalTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo query=AccessTools.Method(typeof(RoomHandler),"ApplyActionToNearbyEnemies",new Type[]{typeof(Vector2),typeof(float),typeof(Action<AIActor,float>)});
            MethodInfo replacement=AccessTools.Method(typeof(EtgMultiplayerPlugin),"BlueGuonOrbitalRoomAction");
            foreach(CodeInstruction instruction in instructions)
            {
                if(!instruction.Calls(query)){yield return instruction;continue;}
                CodeInstruction orbital=new CodeInstruction(OpCodes.Ldarg_0);
                orbital.labels.AddRange(instruction.labels);orbital.blocks.AddRange(instruction.blocks);
                yield return orbital;
                yield return new CodeInstruction(OpCodes.Call,replacement);
            }
        }
        private static void BlueGuonOrbitalRoomAction(RoomHandler room,Vector2 position,float radius,Action<AIActor,float> action,PlayerOrbital orbital)
        {
            EtgMultiplayerPlugin self=Instance;
            if(self==null||!self.sessionStarted||!(self.hosting||self.IsClient)||orbital.SourceItem==null||orbital.SourceItem.PickupObjectId!=BlueGuonStonePickupId||orbital.Owner!=GameManager.Instance.PrimaryPlayer){room.ApplyActionToNearbyEnemies(position,radius,action);return;}
            if(self.IsClient)
            {
                self.scratchBlueGuonTargets.Clear();
                List<AIActor> bodies=self.PlayerReplicaRoomTargets(room,self.scratchBlueGuonTargets);
                float limit=radius*radius;
                foreach(AIActor actor in bodies)
                {
                    if(!actor||!actor.healthHaver||(actor.CenterPosition-position).sqrMagnitude>=limit)continue;
                    int slot; EnemyState state; if(!self.TryFindEnemy(actor.healthHaver,out slot,out state))continue;
                    self.QueueEnemyHit(slot,state,orbital.DamageToEnemiesOnShot,Vector2.zero,(CoreDamageTypes)0,DamageCategory.Normal,false,null,false,52,0f);
                }
                return;
            }
            int saved=self.applyingHitSlot;
            self.applyingHitSlot=0;
            try{room.ApplyActionToNearbyEnemies(position,radius,action);}finally{self.applyingHitSlot=saved;}
        }
    }
}
