/*
 * Turns queued enemy spawn packets into local replica enemies and keeps their presence, visibility
 * and native visuals in step on the receiving side. Packets wait in pendingEnemySpawns with their
 * receive time. DrainPendingEnemySpawns drops tombstoned heads and, when the work governor grants
 * a create, passes one entry to MaterializeEnemySpawn. That method instantiates the prefab,
 * disables its behaviours and colliders, registers an EnemyState in enemyStates, and then replays
 * health, animation, pose, death and toadie data cached before the body existed. Room-clear
 * bookkeeping runs alongside: RegisterRoomEnemyArrival stamps a birth when a spawn arrives, and
 * the drain either clears that stamp or records a terminal. ApplyEnemyVisibility caches renderer
 * sets per state so that renderer flags are written only on edges or on periodic refreshes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using Dungeonator;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Spawn-to-ready latency in milliseconds for the latest materialized enemy, measured from
        /// the packet's receive time to the end of MaterializeEnemySpawn; the Max field keeps the
        /// largest value seen.
        /// </summary>
        float enemySpawnToReadyMs;
        float enemySpawnToReadyMaxMs;
        /// <summary>
        /// Set while a replica is being instantiated or activated here, and reset in a finally
        /// block. ApplyEnemyPresence restores the previous value rather than false, so nested use
        /// keeps it set.
        /// </summary>
        bool spawningDummy;
        // Counters for the native visual setup replayed on enemy replicas.
        long replicaOutlinesRestored, replicaShadowsRestored,
            replicaShadowReflectionOk, replicaShadowReflectionMissing,
            replicaShadowFallbackOk, replicaShadowFallbackFailed,
            replicaShadowSkippedNoHasShadow, replicaShadowHeightMatched,
            replicaShadowInnateFlight, replicaDummyPrefabsResolved,
            replicaBodiesActivated, replicaSpawnDiag,
            replicaOutlineFailures, replicaOutlineExceptions;
        /// <summary>
        /// When set, every behaviour on a new replica is disabled, including the visual types
        /// normally left running, and replicaStrictOffCount counts the replicas affected.
        /// </summary>
        static readonly bool replicaStrictOff;
        int replicaStrictOffCount;
        int replicaSpawnLogs;
        /// <summary>
        /// Bullet King toadie records that arrived for an id whose spawn is still queued. The drain
        /// hands the list to MaterializeEnemySpawn, which replays it after the replica is built.
        /// </summary>
        readonly Dictionary<int,List<BulletKingToadieWire.Record>> pendingToadieEvents=
            new Dictionary<int,List<BulletKingToadieWire.Record>>();
        /// <summary>
        /// Ids flagged as transmogrified before their replica exists; the flag is set on the actor
        /// once and the id is removed.
        /// </summary>
        readonly HashSet<int> pendingTransmogrifiedIds=new HashSet<int>();
        /// <summary>
        /// Guids whose hierarchy LogDummyStructure has already dumped; no more than four are ever
        /// logged.
        /// </summary>
        readonly HashSet<string> loggedDummyTypes=new HashSet<string>();
        /// <summary>
        /// Kept oldest first; DrainDeathDescriptorResends drops entries from the front once they
        /// are more than 15 seconds old.
        /// </summary>
        readonly List<PendingDeathResend> recentDeathDescriptors=new List<PendingDeathResend>();
        /// <summary>
        /// Queued spawn payloads keyed by wire id. Every queued id needs a matching
        /// pendingEnemySpawnAt entry, because the drain reads that dictionary with its indexer.
        /// </summary>
        readonly PendingCreationQueue<int,byte[]> pendingEnemySpawns=
            new PendingCreationQueue<int,byte[]>();
        /// <summary>
        /// Scratch lists that MaterializeEnemySpawn reuses instead of allocating per spawn; each is
        /// cleared after use.
        /// </summary>
        readonly List<MonoBehaviour> enemySpawnBehaviours=new List<MonoBehaviour>();
        readonly List<Collider> enemySpawnColliders=new List<Collider>();
        /// <summary>
        /// Per-frame budget: a spawn is materialized only when TryConsumeCreate succeeds, and each
        /// materialization is timed under STAGE_ENEMIES.
        /// </summary>
        internal readonly FrameWorkGovernor workGovernor=new FrameWorkGovernor();
        readonly Dictionary<int,KeyValuePair<int,uint>> clientRoomClearEnemyRooms=
            new Dictionary<int,KeyValuePair<int,uint>>();
        /// <summary>
        /// Birth stamps taken when a spawn arrives. An entry is removed once the replica exists, or
        /// ends in a terminal note if creation fails.
        /// </summary>
        readonly Dictionary<int,ClientRoomClearBirthStamp> pendingClientRoomClearBirths=
            new Dictionary<int,ClientRoomClearBirthStamp>();
        readonly Queue<PendingClientRoomClearTerminal> pendingClientRoomClearTerminals=
            new Queue<PendingClientRoomClearTerminal>();
        readonly HashSet<int> missingEnemyIds=new HashSet<int>();
        readonly Dictionary<int,float> pendingEnemySpawnAt=new Dictionary<int,float>();

        /// <summary>
        /// Records a room-clear birth as soon as a spawn packet arrives, before any replica exists.
        /// An id already tracked in either room-clear map is ignored, so a duplicate packet cannot
        /// stamp twice. positionOffset points at the three position floats, and the byte right
        /// after them carries the real-body flag in bit 0.
        /// </summary>
        void RegisterRoomEnemyArrival(int id,byte[] data,int positionOffset){
            if(!sessionStarted||clientRoomClearEnemyRooms.ContainsKey(id)||
                pendingClientRoomClearBirths.ContainsKey(id))return;
            Vector3 spawnPosition;
            if(!TryReadRoomClearSpawnPosition(data,positionOffset,out spawnPosition))return;
            // The stamp is stored even when it has no room, which still blocks later duplicates.
            // Only a stamp with a room, while dummies can be created, goes on to note the birth.
            ClientRoomClearBirthStamp stamp=CaptureClientRoomClearBirth(spawnPosition);
            pendingClientRoomClearBirths.Add(id,stamp);
            if(stamp.hasRoom&&CanCreateEnemyDummies()){
                AIActor prefab=FindLoadedEnemyRoomClearPrefab(EnemyGuidFromSpawnPacket(data));
                AIActorDummy dummy=prefab as AIActorDummy;
                // With the real-body flag set, a dummy prefab is replaced by its real body.
                if(dummy!=null&&data.Length>positionOffset+12&&(data[positionOffset+12]&1)!=0){
                    AIActor realBody=FindEnemyDummyRealBody(dummy);
                    if(realBody!=null)prefab=realBody;}
                NoteClientRoomClearBirth(id,prefab,spawnPosition);
            }
        }

        /// <summary>
        /// Materializes at most one queued spawn per call. Terminal room-clear notes are flushed
        /// first, then tombstoned heads of the queue are discarded together with their cached data.
        /// Only the next live head is built, and only if the work governor grants a create for this
        /// frame.
        /// </summary>
        void DrainPendingEnemySpawns()
        {
            if(pendingClientRoomClearTerminals.Count==0&&pendingEnemySpawns.Count==0)return;
            if(!CanCreateEnemyDummies())return;
            if(pendingClientRoomClearTerminals.Count>0)DrainPendingClientRoomClearTerminals();
            KeyValuePair<int,byte[]> ready;
            // Each tombstoned head loses its queue entry, receive time and toadie records, and is
            // counted as a room-clear terminal so its birth stamp does not linger.
            while(pendingEnemySpawns.TryPeek(out ready)&&IsEnemyTombstoned(ready.Key))
            {
                pendingEnemySpawns.Remove(ready.Key);
                pendingEnemySpawnAt.Remove(ready.Key);
                pendingToadieEvents.Remove(ready.Key);
                NoteClientRoomClearTerminal(ready.Key,true);
            }
            if(pendingEnemySpawns.Count==0)return;
            // Out of budget: the head stays queued and the deferral is counted, so a later call
            // retries it.
            if(!workGovernor.TryConsumeCreate())
            {
                workGovernor.NoteCreateDeferred();
                return;
            }
            // Timestamps are converted to milliseconds. Example: with a frequency of 10,000,000
            // ticks per second, a timestamp of 25,000,000 gives 2500.
            workGovernor.Enter(WorkStage.STAGE_ENEMIES,
                Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency);
            bool handled=false;
            try
            {
                // ready still holds the head found by the last TryPeek, which the loop above has
                // shown is not tombstoned.
                int id=ready.Key;
                float spawnReceivedAt=pendingEnemySpawnAt[id];
                List<BulletKingToadieWire.Record> toadieEvents;
                if(pendingToadieEvents.TryGetValue(id,out toadieEvents))pendingToadieEvents.Remove(id);
                // The entry leaves the queue before materializing, so a spawn that fails or throws
                // is not retried; the finally block records it as terminal instead.
                pendingEnemySpawns.Remove(id);
                pendingEnemySpawnAt.Remove(id);
                handled=MaterializeEnemySpawn(id,ready.Value,spawnReceivedAt,toadieEvents);
            }
            finally
            {
                // An id counts as born if it was built now or already had a state; otherwise its
                // room-clear birth ends as a terminal. The governor stage is exited even when an
                // exception escapes.
                if(handled||enemyStates.ContainsKey(ready.Key))
                    pendingClientRoomClearBirths.Remove(ready.Key);
                else NoteClientRoomClearTerminal(ready.Key,true);
                workGovernor.Exit(Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency);
            }
        }

        // Creates the replica for a queued enemy spawn: prefab resolution, transform
        // seed, replica behaviours, colliders, state and visuals. It returns false
        // for an unknown guid or a failed instantiation.
        bool MaterializeEnemySpawn(int id,byte[] data,float spawnReceivedAt,
            List<BulletKingToadieWire.Record> toadieEvents)
        {
            // Packet layout: byte 8 holds the guid length and the ASCII guid starts at byte 9.
            // Three position floats follow at p, and the real-body flag byte sits at p+12.
            // Example: a 32-character guid gives p=41, position bytes 41 to 52 and the flag at
            // byte 53.
            int glen=data[8];
            string guid=Encoding.ASCII.GetString(data,9,glen);
            int p=9+glen;
            // Position is optional. Without its 12 bytes, pos is zero and unused, and the
            // transform keeps the clone's own position.
            bool hasPos=data.Length>=p+12;
            Vector3 pos=hasPos?new Vector3(BitConverter.ToSingle(data,p),
                BitConverter.ToSingle(data,p+4),BitConverter.ToSingle(data,p+8)):Vector3.zero;
            // A sampled spawn seeds positionSeq below; otherwise the sequence starts unset.
            uint sampleSeq;bool _spawnSampled=TryReadEnemyDefinitionSampleSequence(data,p,out sampleSeq);
            AIActor prefab=null;
            // Exceptions during resolution are swallowed and handled like an unknown guid.
            try{prefab=ResolveEnemyResourcePrefab(guid);}
            catch(Exception){}
            if(prefab==null){LogBoth("SPAWN: unknown guid '"+guid+"'");return false;}
            bool realBodyFlag=data.Length>=22+glen&&(data[21+glen]&1)!=0;
            // Only the first six dummy-prefab spawns are logged.
            if(prefab is AIActorDummy&&replicaSpawnDiag<6)
            {
                replicaSpawnDiag++;
                LogBoth("replica spawn diag id="+id+" guid="+guid+" entry="+prefab.name+
                    " realBodyFlag="+(realBodyFlag?1:0)+" len="+data.Length+" resolved="+prefab.name);
            }
            // Same rule as in RegisterRoomEnemyArrival: a set real-body flag swaps a dummy prefab
            // for its real body when one is found; otherwise the dummy itself is instantiated.
            if(realBodyFlag&&prefab is AIActorDummy)
            {
                AIActorDummy dummy=(AIActorDummy)prefab;
                AIActor realPrefab=FindEnemyDummyRealBody(dummy);
                if(realPrefab!=null)
                {
                    prefab=realPrefab;
                    replicaDummyPrefabsResolved++;
                    if(replicaDummyPrefabsResolved<=3)
                        LogBoth("replica dummy resolved guid="+guid+" -> "+
                            dummy.realPrefab.name);
                }
            }
            spawningDummy=true;
            GameObject go=null;
            try
            {
                go=UnityEngine.Object.Instantiate(prefab.gameObject);
                if(go!=null) go.AddComponent<NetworkEnemyReplica>();
                // An inactive clone is switched on here so the replica body exists in the scene;
                // the first three activations are logged.
                if(go!=null&&!go.activeSelf)
                {
                    go.SetActive(true);
                    replicaBodiesActivated++;
                    if(replicaBodiesActivated<=3)LogBoth("replica activated id="+id+
                        " name="+go.name+" guid="+guid);
                }
            }
            finally{spawningDummy=false;}
            // These profiling hooks run before the null check, so failed instantiations are
            // counted too.
            ProfileSpawn();
            PerfEnemyReplicaSpawn();
            if(go==null){LogBoth("SPAWN: instantiate failed for '"+guid+"'");return false;}
            go.name="EtgmEnemy_"+id;
            // Spawn logging covers only ids from 20 upward and stops after 24 entries.
            if(id>=20&&replicaSpawnLogs<24)
            {
                replicaSpawnLogs++;
                LogBoth("replica spawn id="+id+" name="+go.name+" at="+
                    Time.unscaledTime.ToString("F1"));
            }
            if(hasPos)go.transform.position=pos;
            var cs=enemySpawnBehaviours;
            // Every behaviour in the hierarchy, inactive ones included, is disabled except
            // sprites, boss-intro particles, lights, attach points and powder-skull particles. The
            // body keeps its look while its game logic stays off.
            go.GetComponentsInChildren(true,cs);
            for(int i=0;i<cs.Count;i++)
            {
                var c=cs[i];
                if(replicaStrictOff) {c.enabled=false;replicaStrictOffCount++;}
                else if(!(c is tk2dBaseSprite)&&
                    !(c is PlayParticleSystemDuringBossIntro)&&
                    !(c is AdditionalBraveLight)&&
                    !(c is tk2dSpriteAttachPoint)&&
                    !(c is PowderSkullParticleController)) c.enabled=false;
            }
            if(replicaStrictOff&&replicaStrictOffCount>0&&replicaStrictOffCount<=3)
                LogBoth("replica strict-off applied count="+replicaStrictOffCount+
                    " name="+go.name);
            cs.Clear();
            var cols=enemySpawnColliders;
            // All colliders are switched off. A hit collider is configured later by
            // ConfigureEnemyHitCollider unless the state is already terminal.
            go.GetComponentsInChildren(true,cols);
            for(int i=0;i<cols.Count;i++)cols[i].enabled=false;
            cols.Clear();
            EnemyState state=new EnemyState();
            state.replica=go.GetComponent<NetworkEnemyReplica>();
            state.actor=go.GetComponent<AIActor>();
            // The actor may sit on a child rather than on the root, and inactive children are
            // searched too.
            if(state.actor==null)state.actor=go.GetComponentInChildren<AIActor>(true);
            if(state.actor!=null&&state.actor.forceUsesTrimmedBounds&&
                state.actor.sprite!=null)state.actor.sprite.depthUsesTrimmedBounds=true;
            // The body sprite stays hidden until a pose or a later visibility pass shows it.
            if(state.actor!=null&&state.actor.sprite!=null&&state.actor.sprite.renderer!=null)
                state.actor.sprite.renderer.enabled=false;
            state.visible=false;
            state.bodyHeight=state.actor.sprite!=null?state.actor.sprite.HeightOffGround:0f;
            state.guid=guid;state.floor=myFloor;state.wireId=(ushort)id;
            state.lastPoseAt=Time.unscaledTime;state.sampleSeq=0;state.hasSampleSeq=false;
            state.positionSeq=(uint)(_spawnSampled?(int)sampleSeq:0);
            state.hasPositionSeq=_spawnSampled;
            // Replicas are hittable only when created before the session has started.
            state.hittable=!sessionStarted;
            state.prev=state.net=go.transform.position;state.createdAt=Time.unscaledTime;
            if(hasPos)
            {
                state.positionReceivedAt=Time.unscaledTime;
                // The spawn position becomes the first history sample, tagged with the spawn
                // sequence or 0.
                state.history.Add(pos.x,pos.y,state.positionReceivedAt,
                    (uint)(state.hasPositionSeq?(int)state.positionSeq:0));
            }
            // The state is registered before the pending data below is replayed, so those helpers
            // and the drain's finally block can find it by id.
            enemyStates[id]=state;
            // A death that arrived before the body is applied at once, with the replica's wireId
            // set first.
            if(pendingDeathDescriptors.ContainsKey(id))
            {
                state.replica.wireId=state.wireId;
                ApplyEnemyTerminal(state,0L);
            }
            NoteClientRoomClearBirth(id,state.actor,hasPos?pos:go.transform.position);
            if(pendingTransmogrifiedIds.Remove(id)&&state.actor!=null)
                state.actor.IsTransmogrified=true;
            missingEnemyIds.Remove(id);
            ApplyPendingEnemyStatus(id,state.actor);
            // Queued state packets can be processed before this deferred spawn.
            // Apply the newest cached health/animation edges once the actor exists.
            ApplyPendingEnemyHealth(id,state.actor);
            ApplyPendingEnemyChildAnim(id,state.actor);
            ApplyPendingEnemyChildAnimation(id,state.actor);
            ApplyPendingLichCosmics();
            bool materializedTransform=
                ApplyPendingEnemyPoseAfterSpawn(id,state,go);
            // When no cached pose could be applied, a client keeps the replica hidden rather than
            // showing it at the spawn position.
            if(!materializedTransform&&IsClient&&state.actor!=null)
            {
                state.visible=false;ApplyEnemyVisibility(state);
            }
            if(!state.clientTerminal)ConfigureEnemyHitCollider(state);
            RestoreReplicaNativeVisuals(state);
            RestoreReplicaGlitchBeholsterVisuals(state);
            // Visibility is applied again after visuals are restored, because a newly created
            // shadow object counts as a structure change in ApplyEnemyVisibility.
            if(IsClient&&state.actor!=null)
            {
                if(!materializedTransform)state.visible=false;
                ApplyEnemyVisibility(state);
            }
            if(IsClient)ScheduleReplicaBodyParts(state.actor);
            // Toadie records replay last, after the actor and its visuals exist.
            if(toadieEvents!=null)foreach(BulletKingToadieWire.Record r in toadieEvents)
                ReplayToadieRecord(r);
            // Example: received at 10.00 s and ready at 10.25 s gives 250 ms.
            enemySpawnToReadyMs=(Time.unscaledTime-spawnReceivedAt)*1000f;
            if(enemySpawnToReadyMs>enemySpawnToReadyMaxMs)
                enemySpawnToReadyMaxMs=enemySpawnToReadyMs;
            LogDummyStructure(go,id,guid);
            return true;
        }

        // Shadow and outline replay on the replica clone, mirroring AIActor.Start.
        // Every skip is counted; the failure paths log the first three occurrences.
        static readonly MethodInfo GameActorBlobShadowBuilder;
        /// <summary>
        /// Looks up GenerateDefaultBlobShadow(float) three ways: HarmonyLib.AccessTools on
        /// GameActor, plain reflection over public and non-public instance methods, then
        /// AccessTools on AIActor. Any exception yields null, which RestoreReplicaNativeVisuals
        /// counts as a missing method.
        /// </summary>
        static MethodInfo ResolveBlobShadowBuilder()
        {
            try
            {
                MethodInfo m=HarmonyLib.AccessTools.Method(typeof(GameActor),
                    "GenerateDefaultBlobShadow",new[]{typeof(float)});
                if(m!=null)return m;
                m=typeof(GameActor).GetMethod("GenerateDefaultBlobShadow",
                    System.Reflection.BindingFlags.Public|
                    System.Reflection.BindingFlags.NonPublic|
                    System.Reflection.BindingFlags.Instance,null,
                    new[]{typeof(float)},null);
                if(m!=null)return m;
                return HarmonyLib.AccessTools.Method(typeof(AIActor),
                    "GenerateDefaultBlobShadow",new[]{typeof(float)});
            }
            catch(Exception){return null;}
        }
        /// <summary>
        /// Builds a fallback shadow when the reflected call is missing or leaves no shadow. It
        /// returns null and does nothing if the actor already has a shadow or has no ShadowPrefab.
        /// Otherwise it parents a clone of the prefab to the actor and stores it in ShadowObject.
        /// </summary>
        static GameObject BuildReplicaBlobShadow(AIActor actor)
        {
            if(actor==null||actor.ShadowObject!=null||actor.ShadowPrefab==null)return null;
            GameObject shadow=UnityEngine.Object.Instantiate(actor.ShadowPrefab);
            shadow.transform.parent=actor.transform;
            SpeculativeRigidbody specRigidbody=actor.specRigidbody;
            if(specRigidbody!=null)
            {
                // The rigidbody is reinitialized so that UnitCenter reflects the clone. The shadow
                // is placed at that center, measured from the actor's position with z flattened.
                specRigidbody.Reinitialize();
                shadow.transform.localPosition=
                    specRigidbody.UnitCenter.ToVector3ZUp(0f)-
                    actor.transform.position.WithZ(0f);
            }
            else shadow.transform.localPosition=Vector3.zero;
            Renderer renderer=shadow.GetComponent<Renderer>();
            // The shadow renderer is sorted into the background layer.
            if(renderer!=null)DepthLookupManager.ProcessRenderer(renderer,
                DepthLookupManager.GungeonSortingLayer.BACKGROUND);
            tk2dBaseSprite sprite=shadow.GetComponent<tk2dBaseSprite>();
            // A ShadowHeightOffGround of zero keeps the prefab's own height.
            if(sprite!=null&&actor.ShadowHeightOffGround!=0f)
                sprite.HeightOffGround=actor.ShadowHeightOffGround;
            actor.ShadowObject=shadow;
            return shadow;
        }
        /// <summary>
        /// Replays outline and blob shadow setup on a replica. Each part runs in its own try block,
        /// so an outline exception does not stop the shadow. Outlines are added only to
        /// procedurally outlined actors that lack one; failures and exceptions are counted, and
        /// only the first three of each are logged.
        /// </summary>
        void RestoreReplicaNativeVisuals(EnemyState state)
        {
            if(state==null||state.actor==null)return;
            if(IsClient)TrackClientBossPlayCandidate(state);
            AIActor actor=state.actor;
            try
            {
                if(actor.procedurallyOutlined&&actor.sprite!=null&&
                    !SpriteOutlineManager.HasOutline(actor.sprite))
                {
                    actor.SetOutlines(true);
                    if(SpriteOutlineManager.HasOutline(actor.sprite))replicaOutlinesRestored++;
                    else if(replicaOutlineFailures++<3)LogBoth("replica outline not created for "+
                        state.guid+" sprite="+actor.sprite.name);
                }
            }
            catch(Exception e)
            {
                replicaOutlineExceptions++;
                if(replicaOutlineExceptions<=3)LogBoth("replica outline failed for "+
                    state.guid+": "+e.GetType().Name+" "+e.Message);
            }
            try
            {
                // Actors without HasShadow are skipped and counted. For the rest, the reflected
                // builder is tried with shadowHeightOffset, then BuildReplicaBlobShadow if there
                // is still no shadow.
                if(!actor.HasShadow)replicaShadowSkippedNoHasShadow++;
                else
                {
                    if(actor.ShadowObject==null)
                    {
                        if(GameActorBlobShadowBuilder!=null)
                        {
                            GameActorBlobShadowBuilder.Invoke(actor,new object[]{
                                actor.shadowHeightOffset});
                            if(actor.ShadowObject!=null)replicaShadowReflectionOk++;
                        }
                        else replicaShadowReflectionMissing++;
                        if(actor.ShadowObject==null)
                        {
                            if(BuildReplicaBlobShadow(actor)!=null)replicaShadowFallbackOk++;
                            else replicaShadowFallbackFailed++;
                        }
                    }
                    if(actor.ShadowObject!=null)
                    {
                        tk2dSprite shadowSprite=actor.ShadowObject.GetComponent<tk2dSprite>();
                        if(shadowSprite!=null)
                        {
                            // The shadow sprite is attached to the body sprite's renderer and held
                            // just below ground at -0.05. When there is a ShadowParent, it moves
                            // under it at its origin.
                            if(actor.sprite!=null)actor.sprite.AttachRenderer(shadowSprite);
                            shadowSprite.HeightOffGround=-0.05f;
                            if(actor.ShadowParent!=null)
                            {
                                shadowSprite.transform.parent=actor.ShadowParent;
                                shadowSprite.transform.localPosition=Vector3.zero;
                            }
                            replicaShadowHeightMatched++;
                            // For actors that may path over pits, the shadow is lowered by 0.3
                            // units, counted as innate flight.
                            if((actor.PathableTiles&CellTypes.PIT)==CellTypes.PIT)
                            {
                                shadowSprite.transform.position +=
                                    new Vector3(0f,-0.3f,0f);
                                replicaShadowInnateFlight++;
                            }
                        }
                        replicaShadowsRestored++;
                        if(replicaShadowsRestored<=3)
                            LogBoth("replica blob shadow created for "+state.guid+
                                " (total="+replicaShadowsRestored+
                                " reflect="+replicaShadowReflectionOk+
                                " fallback="+replicaShadowFallbackOk+")");
                    }
                    else if(replicaShadowFallbackFailed+replicaShadowReflectionMissing<=3)
                        LogBoth("replica blob shadow unavailable for "+state.guid+
                            " (method="+(GameActorBlobShadowBuilder==null?"missing":"found")+
                            " prefab="+(actor.ShadowPrefab==null?"none":"set")+")");
                }
            }
            catch(Exception e){LogBoth("replica blob shadow failed: "+e.Message);}
        }

        /// <summary>
        /// Client-side sync of a replica's active flag and IsGone from its state. States that are
        /// terminal, have no actor, are on another floor, or have lastPacket below -50 are left
        /// alone. Toggling activity clears collisionPrimed and visibilityPrimed so that both are
        /// reapplied.
        /// </summary>
        void ApplyEnemyPresence(EnemyState state)
        {
            if(!IsClient||state==null||state.clientTerminal||state.actor==null||
                state.floor!=myFloor||state.lastPacket<-50f)
                return;
            GameObject go=state.actor.gameObject;
            // activeSelf equal to state.inactive means the object and the state disagree.
            if(go!=null&&go.activeSelf==state.inactive)
            {
                bool previous=spawningDummy;
                spawningDummy=true;
                try{go.SetActive(!state.inactive);}
                finally{spawningDummy=previous;}
                state.collisionPrimed=false;
                state.visibilityPrimed=false;
            }
            state.actor.IsGone=state.gone;
        }

        /// <summary>
        /// Records the wanted visibility of one child renderer of an enemy and applies it. When the
        /// id's state holds this same actor, the wish is stored in visibilityChildren and ANDed
        /// with the body's visible flag. A first-seen renderer clears the cached renderer array so
        /// ApplyEnemyVisibility rebuilds it, and a changed wish clears visibilityPrimed. Without a
        /// matching state, the wish is applied as given.
        /// </summary>
        void ApplyEnemyChildVisibility(int id,AIActor actor,Renderer renderer,bool visible)
        {
            if(renderer==null)return;
            EnemyState state;
            if(enemyStates.TryGetValue(id,out state)&&state.actor==actor)
            {
                if(state.visibilityChildren==null)
                    state.visibilityChildren=new Dictionary<Renderer,bool>();
                bool old;
                if(!state.visibilityChildren.TryGetValue(renderer,out old))
                {
                    state.visibilityRenderers=null;
                    state.visibilityPrimed=false;
                }
                else if(old!=visible)state.visibilityPrimed=false;
                state.visibilityChildren[renderer]=visible;
                visible&=state.visible;
            }
            if(renderer.enabled!=visible)renderer.enabled=visible;
        }

        /// <summary>
        /// Brings a replica's renderers in line with state.visible, caching the renderer sets it
        /// touches. The cache is rebuilt when the sprite, shadow object, hierarchy count or shooter
        /// presence changes, or when the per-actor refresh time passes. Renderer enable flags are
        /// written only when an edge is seen.
        /// </summary>
        static void ApplyEnemyVisibility(EnemyState state)
        {
            if(state==null||state.actor==null)return;
            tk2dBaseSprite enemySprite=state.actor.sprite;
            if(enemySprite==null||enemySprite.renderer==null)return;
            bool hasShooter=state.actor.aiShooter!=null;
            int hierarchyCount=state.actor.transform.hierarchyCount;
            bool structureChanged=
                state.visibilityRenderers==null||
                state.visibilitySprite!=enemySprite||
                state.visibilityShadowObject!=state.actor.ShadowObject||
                state.visibilityHierarchyCount!=hierarchyCount||
                state.visibilityHasShooter!=hasShooter;
            bool refreshCollections=structureChanged||
                Time.unscaledTime>=state.visibilityRefreshAt;
            if(refreshCollections)
            {
                var children=state.visibilityScratch;children.Clear();
                if(state.visibilityChildren!=null)
                {
                    // Destroyed renderers compare equal to null and are pruned from the per-child
                    // wishes. They are collected first and removed afterwards, so the dictionary
                    // is not changed while it is enumerated.
                    foreach(Renderer key in state.visibilityChildren.Keys)
                        if(key==null)children.Add(key);
                    foreach(Renderer dead in children)
                        state.visibilityChildren.Remove(dead);
                    children.Clear();
                }
                state.actor.GetComponentsInChildren(true,children);
                // On a timed refresh, the full renderer list is compared in order against the
                // cached array to detect a change.
                if(!structureChanged)
                {
                    structureChanged=children.Count!=state.visibilityRenderers.Length;
                    for(int i=0;!structureChanged&&i<children.Count;i++)
                        structureChanged=children[i]!=state.visibilityRenderers[i];
                }
                if(structureChanged)state.visibilityRenderers=children.ToArray();
                // Body renderers leave out particles and, when the actor has a gun
                // hand, everything below a GunHandController.
                state.visibilityHasGunHandController=
                    state.actor.GetComponentInChildren<GunHandController>(true)!=null||
                    state.actor.GetComponentInParent<GunHandController>()!=null;
                    // The list is compacted in place, with body counting the renderers kept. A
                    // renderer is dropped when it or any ancestor carries a GunHandController.
                    int body=0;
                    for(int i=0;i<children.Count;i++)
                    {
                        Renderer renderer=children[i];
                        if(renderer==null||renderer is ParticleSystemRenderer)continue;
                        if(!state.visibilityHasGunHandController){children[body++]=renderer;continue;}
                        Transform parent=renderer.transform;
                        while(parent!=null&&
                            parent.GetComponent<GunHandController>()==null)
                            parent=parent.parent;
                        if(parent==null)children[body++]=renderer;
                    }
                    children.RemoveRange(body,children.Count-body);
                    // A changed body list also counts as a structure change, which refreshes the
                    // outline, the shadow and the cached keys below.
                    bool bodyChanged=
                        state.visibilityBodyRenderers==null||
                        children.Count!=state.visibilityBodyRenderers.Length;
                    for(int i=0;!bodyChanged&&i<children.Count;i++)
                        bodyChanged=children[i]!=state.visibilityBodyRenderers[i];
                    if(bodyChanged)
                    {
                        state.visibilityBodyRenderers=children.ToArray();
                        structureChanged=true;
                    }
                    if(structureChanged)
                    {
                        // The outline renderer is the child named BraveOutlineSprite under the
                        // body sprite, if present.
                        Transform outline=state.actor.sprite.transform.Find(
                            "BraveOutlineSprite");
                        state.visibilityOutline=outline!=null?
                            outline.GetComponent<Renderer>():null;
                        state.visibilityShadowObject=state.actor.ShadowObject;
                        state.visibilityShadow=state.visibilityShadowObject!=null?
                            state.visibilityShadowObject.GetComponent<Renderer>():null;
                        state.visibilitySprite=enemySprite;
                        state.visibilityHierarchyCount=hierarchyCount;
                        state.visibilityHasShooter=hasShooter;
                        state.visibilityPrimed=false;
                    }
                    children.Clear();
                    // Refreshes are spread by instance id: 2.5 s plus 0 to 2.48 s. Example: id
                    // -1234 gives 1234 & 31 = 18, so the next refresh comes 2.5 + 1.44 = 3.94 s
                    // later.
                    int jitter=Math.Abs(state.actor.GetInstanceID())&31;
                    state.visibilityRefreshAt=Time.unscaledTime+2.5f+jitter*0.08f;
            }
            // Touch renderer state only on edges.
            bool touchState=!state.visibilityPrimed||state.visibilityApplied!=state.visible||refreshCollections||
                !enemySprite.enabled||enemySprite.renderer.enabled!=state.visible;
            // The sprite component is forced on every call, after touchState has noted whether it
            // was off.
            if(!enemySprite.enabled)enemySprite.enabled=true;
            // Perpendicular sprites with trimmed-bounds depth use twice their bounds' lowest y as
            // an offset; all others use 0.
            float visibilityDepthOffset=enemySprite.depthUsesTrimmedBounds&&
                enemySprite.IsPerpendicular?2f*enemySprite.GetBounds().min.y:0f;
            // Z depth is recomputed only when unprimed, when the height drifted from bodyHeight,
            // when the offset changed, when the sprite marks it dirty, or when the sprite moved at
            // all.
            if(!state.visibilityPrimed||enemySprite.HeightOffGround!=state.bodyHeight||
                state.visibilityDepthOffset!=visibilityDepthOffset||
                enemySprite.IsZDepthDirty||
                (enemySprite.transform.position-
                state.visibilityDepthPosition).sqrMagnitude>0f)
            {
                enemySprite.HeightOffGround=state.bodyHeight;
                enemySprite.UpdateZDepth();
                state.visibilityDepthPosition=enemySprite.transform.position;
                state.visibilityDepthOffset=visibilityDepthOffset;
            }
            // Outline and shadow renderers are re-enabled on every visible call, even when no edge
            // is seen.
            if(state.visible)
            {
                if(state.visibilityOutline!=null&&!state.visibilityOutline.enabled)
                    state.visibilityOutline.enabled=true;
                if(state.visibilityShadow!=null&&!state.visibilityShadow.enabled)
                    state.visibilityShadow.enabled=true;
            }
            // Without an edge, the remaining renderer flags are left as they are.
            if(!touchState)return;
            state.visibilityPrimed=true;state.visibilityApplied=state.visible;
            if(enemySprite.renderer.enabled!=state.visible)
                enemySprite.renderer.enabled=state.visible;
            if(!state.visible)
            {
                // Hide every child renderer, including attached effects and the outline.
                for(int i=0;i<state.visibilityRenderers.Length;i++)
                {
                    Renderer renderer=state.visibilityRenderers[i];
                    if(renderer!=null&&renderer.enabled)renderer.enabled=false;
                }
                return;
            }
            // Body renderers are enabled only for actors without an aiShooter, and only when their
            // game object is active in the hierarchy.
            if(!hasShooter)
            {
                for(int i=0;i<state.visibilityBodyRenderers.Length;i++)
                {
                    Renderer renderer=state.visibilityBodyRenderers[i];
                    if(renderer!=null&&renderer.gameObject.activeInHierarchy&&
                        !renderer.enabled)renderer.enabled=true;
                }
            }
            // Per-child wishes are applied last, so they override the body pass.
            if(state.visibilityChildren!=null)
                foreach(KeyValuePair<Renderer,bool> child in state.visibilityChildren)
                    if(child.Key!=null&&child.Key.enabled!=child.Value)
                        child.Key.enabled=child.Value;
        }


        /// <summary>
        /// Dumps the transform tree of a new replica for at most four distinct guids, covering the
        /// first 32 transforms. Each entry reads name&lt;-parent, with sprite id and renderer state
        /// or gun id; a trailing "..." marks truncation.
        /// </summary>
        void LogDummyStructure(GameObject go,int id,string guid)
        {
            if(loggedDummyTypes.Count>=4||!loggedDummyTypes.Add(guid))return;
            StringBuilder sb=new StringBuilder("dummy["+id+"] tree guid="+guid+": ");
            var ts=go.GetComponentsInChildren<Transform>(true);
            int n=Math.Min(ts.Length,32);
            for(int i=0;i<n;i++)
            {
                Transform t=ts[i];
                sb.Append(t.name).Append("<-").Append(t.parent!=null?t.parent.name:"root");
                var s=t.GetComponent<tk2dBaseSprite>();
                if(s!=null)sb.Append("[sprite=").Append(s.spriteId).
                    Append(",rendered=").Append(s.renderer!=null&&s.renderer.enabled).Append("]");
                var g=t.GetComponent<Gun>();
                if(g!=null)sb.Append("[gun=").Append(g.PickupObjectId).Append("]");
                sb.Append(" ");
            }
            if(ts.Length>n)sb.Append("...");
            LogBoth(sb.ToString());
        }

        /// <summary>
        /// Drops death descriptors older than 15 seconds from the front, then runs stream
        /// redelivery. Example: at time 100 an entry stamped 84 is dropped, while one stamped 86
        /// stops the loop, which relies on oldest-first order.
        /// </summary>
        void DrainDeathDescriptorResends()
        {
            float now=Time.unscaledTime;
            while(recentDeathDescriptors.Count>0&&now-recentDeathDescriptors[0].at>15f)
                recentDeathDescriptors.RemoveAt(0);
            DrainDeathStreamRedelivery(Time.unscaledTime);
        }
    }
}
