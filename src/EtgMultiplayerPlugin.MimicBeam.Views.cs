/*
 * Mirrors enemy laser beams between host and clients. On the host, TickMimicBeams samples
 * candidate enemies about every 0.05 seconds and hands each beam component to CaptureMimicBeam. It
 * drops captured beams once their enemy has no state entry. On the client, received frames sit in
 * mimicBeamReplay; each tick either draws a frame as a standalone Unity mesh object or hides it,
 * and destroys views that have not been drawn for two seconds. Beam ids pack the enemy id into the
 * low 16 bits and the emitter slot above them. Sprite collections come from per-enemy-type
 * templates, and ClearMimicBeams resets every cache, map and counter together.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using HutongGames.PlayMaker;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Compared against an actor's EnemyGuid in DrawMimicBeam to choose the template from
        /// GetMimicBeamTemplate.
        /// </summary>
        public const string MimicBeamGuid="9189f46c47564ed588b9108965f975c9";
        /// <summary>
        /// Mask that takes the enemy id out of a packed beam id; the emitter slot is read back with
        /// a shift of 16.
        /// </summary>
        private const ushort TrapOwnerFamily=0xffff;
        private const int TickSlotGoopBaselineInstall=29;
        /// <summary>
        /// Templates are built on first use and kept until ClearMimicBeams sets them back to null.
        /// </summary>
        private MimicBeamTemplate mimicBeamTemplate;
        private MimicBeamTemplate beholsterBeamTemplate;
        private MimicBeamTemplate metalGearRatBeamTemplate;
        /// <summary>
        /// The sample timer builds up frame time on the host and is reset to zero each time it
        /// passes 0.05 seconds, so any extra time is thrown away.
        /// </summary>
        private uint mimicBeamSequence; private float mimicBeamSampleTimer;
        /// <summary>
        /// Diagnostic counters that are only read by the periodic status line and reset in
        /// ClearMimicBeams.
        /// </summary>
        private int mimicBeamSent,mimicBeamReceived,mimicBeamRejected,mimicBeamDropped;
        private int mimicBeamCreated,mimicBeamResourceMisses,mimicBeamAmbiguous,
            mimicBeamBegins,mimicBeamCeases,mimicBeamPendingBytes,
            mimicBeamTxVisible,mimicBeamTxCease,mimicBeamRxVisible,mimicBeamRxCease,
            mimicBeamGeometryRejected;
        /// <summary>
        /// Time of the last diagnostic dump; TickMimicBeams logs again only after more than 10
        /// seconds have passed.
        /// </summary>
        private float mimicBeamDiagAt;
        /// <summary>
        /// Passed by reference to LogStatusSample together with each status line.
        /// </summary>
        private StatusLogSample mimicBeamStatusLog;                 /// Host beams and client views are keyed by the packed beam id; candidates are keyed by
        /// enemy id only.
        /// </summary>
        private readonly HashSet<int> hostMimicBeamCandidates=new HashSet<int>();
        /// <summary>
        /// Example of a packed key: enemy 5 on emitter slot 2 is (2&lt;&lt;16)|5 = 131077, and
        /// 131077&amp;0xffff gives 5 back.
        /// </summary>
        private readonly Dictionary<int,HostMimicBeam> hostMimicBeams=new Dictionary<int,HostMimicBeam>();
        /// <summary>
        /// Kept in step with hostMimicBeams: DropMimicBeam removes a beam's shooter entry whenever
        /// it removes the beam.
        /// </summary>
        private readonly Dictionary<AIBeamShooter,int> hostMimicBeamShooters=new Dictionary<AIBeamShooter,int>();
        /// <summary>
        /// Client-side partial assemblies; TickMimicBeams expires any entry whose startedAt is more
        /// than 0.25 seconds old.
        /// </summary>
        private readonly Dictionary<ulong,MimicBeamPending> mimicBeamPending=new Dictionary<ulong,MimicBeamPending>();
        /// <summary>
        /// Scratch lists filled first and worked through afterwards, so dictionaries are never
        /// changed while they are being enumerated.
        /// </summary>
        private readonly List<ulong> mimicBeamPendingExpired=new List<ulong>();
        private readonly List<ulong> mimicBeamPendingRemoved=new List<ulong>();
        /// <summary>
        /// One render object per packed beam id; entries stay while hidden and are destroyed only
        /// after two seconds without use, on owner drop, or on clear.
        /// </summary>
        private readonly Dictionary<int,MimicBeamView> mimicBeamViews=new Dictionary<int,MimicBeamView>();
        /// <summary>
        /// Shared scratch list: the host pass fills it with candidate ids and then owner ids, and
        /// the client pass fills it with stale view ids.
        /// </summary>
        private readonly List<int> mimicBeamExpired=new List<int>();
        private readonly List<int> mimicBeamOwnerRemoved=new List<int>();
        /// <summary>
        /// Latest received frame for each packed beam id; the client tick walks these entries to
        /// decide what to draw.
        /// </summary>
        private MimicBeamWire.Replay mimicBeamReplay=new MimicBeamWire.Replay();
        /// <summary>
        /// Cache keyed by enemy guid and emitter slot, for example "guid:1"; only valid templates
        /// are stored.
        /// </summary>
        private readonly Dictionary<string,MimicBeamTemplate> genericBeamTemplates=new Dictionary<string,MimicBeamTemplate>();
        /// <summary>
        /// Loads the enemy by its fixed guid, collects the sprite collections of every
        /// BeholsterController beam projectile, and caches the result. An invalid template is
        /// cached too, so the lookup is never retried until ClearMimicBeams.
        /// </summary>
        private MimicBeamTemplate GetBeholsterBeamTemplate()
        {
            if(beholsterBeamTemplate!=null)return beholsterBeamTemplate;
            MimicBeamTemplate template=new MimicBeamTemplate();
            AIActor actor=EnemyDatabase.GetOrLoadByGuid("4b992de5b4274168a8878ef9bf7ea36b");
            BeholsterController controller=actor!=null?actor.GetComponent<BeholsterController>():null;
            if(controller!=null&&controller.beamModule!=null&&controller.beamModule.projectiles!=null)
            {
                foreach(Projectile projectile in controller.beamModule.projectiles)
                {
                    tk2dBaseSprite sprite=projectile!=null?
                        projectile.GetComponent<tk2dBaseSprite>():null;
                    if(sprite!=null)AddMimicBeamCollection(template,sprite.Collection);
                }
            }
            // Valid only when at least one collection was found.
            template.valid=template.collections.Count>0;
            template.resolved=true;
            beholsterBeamTemplate=template;
            return template;
        }
        /// <summary>
        /// Gathers collections from the first AIBeamShooter's beamProjectile and from its
        /// beamModule projectiles. The result is cached whether it is valid or not.
        /// </summary>
        private MimicBeamTemplate GetMetalGearRatBeamTemplate()
        {
            if(metalGearRatBeamTemplate!=null)return metalGearRatBeamTemplate;
            MimicBeamTemplate template=new MimicBeamTemplate();
            AIActor actor=EnemyDatabase.GetOrLoadByGuid("4d164ba3f62648809a4a82c90fc22cae");
            AIBeamShooter shooter=actor!=null?actor.GetComponent<AIBeamShooter>():null;
            if(shooter!=null)
            {
                if(shooter.beamProjectile!=null)
                {
                    tk2dBaseSprite sprite=shooter.beamProjectile.GetComponent<tk2dBaseSprite>();
                    if(sprite!=null)AddMimicBeamCollection(template,sprite.Collection);
                }
                if(shooter.beamModule!=null&&shooter.beamModule.projectiles!=null)
                    foreach(Projectile projectile in shooter.beamModule.projectiles)
                    {
                        tk2dBaseSprite sprite=projectile!=null?
                            projectile.GetComponent<tk2dBaseSprite>():null;
                        if(sprite!=null)AddMimicBeamCollection(template,sprite.Collection);
                    }
            }
            template.valid=template.collections.Count>0;
            template.resolved=true;
            metalGearRatBeamTemplate=template;
            return template;
        }
        /// <summary>
        /// Builds a template for any other enemy from the AIBeamShooter at the given emitter index.
        /// If nothing is found it returns the mimic template instead, and that fallback is not
        /// cached under this key.
        /// </summary>
        private MimicBeamTemplate GetActorBeamTemplate(AIActor actor,byte emitterSlot)
        {
            // When the actor or its guid is missing, the key stays empty and the result is never
            // looked up in or stored in the cache.
            string key=actor!=null&&!String.IsNullOrEmpty(actor.EnemyGuid)?
                actor.EnemyGuid+":"+emitterSlot:"";
            MimicBeamTemplate cached;
            // A cached entry is used only if it is valid; otherwise the template is rebuilt.
            if(!String.IsNullOrEmpty(key)&&genericBeamTemplates.TryGetValue(key,out cached)&&cached.valid)
                return cached;
            MimicBeamTemplate template=new MimicBeamTemplate();
            if(actor!=null)
            {
                AIBeamShooter[] shooters=actor.GetComponents<AIBeamShooter>();
                // An emitter slot past the number of shooters leaves the template empty, which
                // leads to the mimic fallback.
                if(emitterSlot<shooters.Length)
                {
                    AIBeamShooter shooter=shooters[emitterSlot];
                    if(shooter!=null)
                    {
                        if(shooter.beamProjectile!=null)
                        {
                            tk2dBaseSprite sprite=shooter.beamProjectile.GetComponent<tk2dBaseSprite>();
                            if(sprite!=null)AddMimicBeamCollection(template,sprite.Collection);
                        }
                        if(shooter.beamModule!=null&&shooter.beamModule.projectiles!=null)
                            foreach(Projectile projectile in shooter.beamModule.projectiles)
                            {
                                tk2dBaseSprite sprite=projectile!=null?
                                    projectile.GetComponent<tk2dBaseSprite>():null;
                                if(sprite!=null)AddMimicBeamCollection(template,sprite.Collection);
                            }
                    }
                }
            }
            if(template.collections.Count==0)return GetMimicBeamTemplate();
            // Always true here, because the empty case has already returned.
            template.valid=template.collections.Count>0;
            template.resolved=true;
            if(!String.IsNullOrEmpty(key)&&template.valid)genericBeamTemplates[key]=template;
            return template;
        }
        /// <summary>
        /// Turns the collection id sent on the wire into a local collection. First it checks the
        /// id-to-name cache, then it scans the template's collections for a name whose
        /// BossChildrenWire.Key matches. An id that matches nothing is not cached, so it is scanned
        /// again on every call. A name marked ambiguous yields null and increments the ambiguity
        /// counter.
        /// </summary>
        private void ResolveMimicBeamCollection(MimicBeamTemplate template,uint id,
            out tk2dSpriteCollectionData collection)
        {
            collection=null;
            string name;
            if(!template.collectionNames.TryGetValue(id,out name))
            {
                name=null;
                foreach(KeyValuePair<string,MimicBeamSource> pair in template.collections)
                    if(BossChildrenWire.Key(pair.Key)==id){name=pair.Key;break;}
                if(name==null)return;
                template.collectionNames[id]=name;
            }
            if(template.ambiguous.ContainsKey(name))
            { mimicBeamAmbiguous++; return; }
            MimicBeamSource source;
            if(template.collections.TryGetValue(name,out source))collection=source.collection;
        }
        /// <summary>
        /// Runs every frame. The host samples and captures beams; the client expires pending
        /// assemblies, draws or hides each replay entry, and destroys views that have gone unused.
        /// Both roles then share the periodic diagnostic log.
        /// </summary>
        private void TickMimicBeams(float dt)
        {
            float now=Time.unscaledTime;
            // Outside a session, or when enemy dummies cannot be created, views are only hidden,
            // not destroyed, so they can be shown again later.
            if(!sessionStarted||!CanCreateEnemyDummies())
            { foreach(int id in mimicBeamViews.Keys)HideMimicBeam(id); return; }
            if(!IsClient)
            {
                if(!hosting)return;
                mimicBeamSampleTimer+=dt;
                // Throttles host sampling to about 20 times a second.
                if(mimicBeamSampleTimer<0.05f)return;
                mimicBeamSampleTimer=0f;
                mimicBeamExpired.Clear();
                foreach(int id in hostMimicBeamCandidates)
                {
                    EnemyState state;
                    // Candidates whose enemy state has gone are collected here and removed after
                    // the loop.
                    if(!enemyStates.TryGetValue(id,out state))
                    { mimicBeamExpired.Add(id); continue; }
                    AIActor actor=state.actor;
                    if(actor==null||!state.hasCapturedBeam)continue;
                    // The Beholster's beam lives on its controller's LaserBeam and has no
                    // AIBeamShooter, so it is captured with a null shooter.
                    if(actor.EnemyGuid=="4b992de5b4274168a8878ef9bf7ea36b")
                    {
                        BeholsterController beholster=actor.GetComponent<BeholsterController>();
                        if(beholster!=null)
                            CaptureMimicBeam(id,actor,null,beholster.LaserBeam);
                    }
                    else
                    {
                        AIBeamShooter[] shooters=actor.GetComponents<AIBeamShooter>();
                        for(int emitter=0;emitter<shooters.Length;emitter++)
                        {
                            // For this guid only the first shooter is captured, which matches the
                            // Metal Gear Rat template using only shooter 0.
                            if(actor.EnemyGuid=="4d164ba3f62648809a4a82c90fc22cae"&&emitter>0)break;
                            AIBeamShooter shooter=shooters[emitter];
                            Component beam=MimicBeamBeam(shooter);
                            CaptureMimicBeam(id,actor,shooter,beam);
                        }
                    }
                }
                foreach(int id in mimicBeamExpired)hostMimicBeamCandidates.Remove(id);
                mimicBeamExpired.Clear();
                // An enemy with several slots can be added more than once; the second
                // DropMimicBeam call finds no keys left and does nothing.
                foreach(int beamId in hostMimicBeams.Keys)
                    if(!enemyStates.ContainsKey(beamId&TrapOwnerFamily))
                        mimicBeamExpired.Add(beamId&TrapOwnerFamily);
                foreach(int id in mimicBeamExpired)DropMimicBeam(id);
            }
            else
            {
                mimicBeamPendingExpired.Clear();
                foreach(KeyValuePair<ulong,MimicBeamPending> pending in mimicBeamPending)
                    if(now-pending.Value.startedAt>0.25f)mimicBeamPendingExpired.Add(pending.Key);
                foreach(ulong key in mimicBeamPendingExpired)ExpireMimicBeamPending(key);
                foreach(KeyValuePair<int,MimicBeamWire.Replay.Entry> pair in
                    mimicBeamReplay.Entries)
                {
                    int enemyId=pair.Key&TrapOwnerFamily;
                    EnemyState state;
                    // The owner counts as present only if it has a captured beam, is on the local
                    // floor, is active in the hierarchy, and is alive and not gone.
                    bool present=enemyStates.TryGetValue(enemyId,out state)&&
                        state.actor!=null&&HasCapturedEnemyBeam(state.actor)&&
                        state.floor==myFloor&&
                        state.actor.gameObject.activeInHierarchy&&
                        state.actor.healthHaver!=null&&
                        !state.actor.healthHaver.IsDead&&!state.actor.IsGone;
                    MimicBeamWire.Replay.Entry entry=pair.Value;
                    // MimicBeamWire.CanDraw weighs frame age, presence, tombstone state and body
                    // visibility, where a hidden gun counts as not visible. Any entry it rejects
                    // is hidden.
                    if(MimicBeamWire.CanDraw(entry.Frame,entry.ReceivedAt,now,
                        present,IsEnemyTombstoned(enemyId),
                        present&&state.visible&&!state.gunHidden))
                        DrawMimicBeam(entry.Frame);
                    else HideMimicBeam(pair.Key);
                }
                mimicBeamExpired.Clear();
                foreach(KeyValuePair<int,MimicBeamView> pair in mimicBeamViews)
                    if(now-pair.Value.usedAt>2f)mimicBeamExpired.Add(pair.Key);
                foreach(int beamId in mimicBeamExpired)DestroyMimicBeamView(beamId);
            }
            // Logs only every 10 seconds and only once any beam traffic has been sent or received.
            if(now-mimicBeamDiagAt>10f&&(mimicBeamSent!=0||mimicBeamReceived!=0))
            {
                mimicBeamDiagAt=now;
                string line="Mimic beam sync tx="+mimicBeamSent+" rx="+mimicBeamReceived+
                    " rejected="+mimicBeamRejected+" created="+mimicBeamCreated+
                    " views="+mimicBeamViews.Count+" resources="+mimicBeamResourceMisses+
                    " ambiguous="+mimicBeamAmbiguous+" pending="+mimicBeamPending.Count+
                    " txVisible="+mimicBeamTxVisible+" txCease="+mimicBeamTxCease+
                    " rxVisible="+mimicBeamRxVisible+" rxCease="+mimicBeamRxCease+
                    " geometryRejected="+mimicBeamGeometryRejected+
                    " assemblyExpired="+mimicBeamDropped;
                // The final argument is true only when there are no views, no pending assemblies,
                // and all rejection, miss, ambiguity, geometry and drop counters are zero.
                LogStatusSample(ref mimicBeamStatusLog,line,now,mimicBeamViews.Count==0&&mimicBeamPending.Count==0&&mimicBeamRejected==0&&mimicBeamResourceMisses==0&&mimicBeamAmbiguous==0&&mimicBeamGeometryRejected==0&&mimicBeamDropped==0);
                LogMimicBeamDetails(now);
            }
        }
        /// <summary>
        /// Writes up to eight per-beam detail lines: host beams on the host, replay entries with
        /// their presence checks on the client. The check remaining--==0 passes for the values 8
        /// down to 1, so exactly eight entries are logged before the break.
        /// </summary>
        private void LogMimicBeamDetails(float now)
        {
            int remaining=8;
            if(!IsClient)
            {
                foreach(KeyValuePair<int,HostMimicBeam> pair in hostMimicBeams)
                {
                    if(remaining--==0)break;
                    HostMimicBeam beam=pair.Value;
                    LogBoth("Mimic beam host id="+(pair.Key&TrapOwnerFamily)+" slot="+
                        (pair.Key>>16)+" floor="+beam.floor+" seq="+beam.sequence+
                        " status="+beam.captureStatus+" vertices="+beam.observedVertices+
                        " visible="+beam.visible);
                }
                return;
            }
            foreach(KeyValuePair<int,MimicBeamWire.Replay.Entry> pair in mimicBeamReplay.Entries)
            {
                if(remaining--==0)break;
                MimicBeamWire.Replay.Entry entry=pair.Value;
                EnemyState state;
                // TryGetValue leaves state null on a miss, and every later use guards against
                // that.
                enemyStates.TryGetValue(pair.Key&TrapOwnerFamily,out state);
                AIActor actor=state!=null?state.actor:null;
                MimicBeamView view;
                mimicBeamViews.TryGetValue(pair.Key,out view);
                LogBoth("Mimic beam client id="+(pair.Key&TrapOwnerFamily)+" slot="+
                    (pair.Key>>16)+" seq="+entry.Sequence+" frameSeq="+
                    (entry.Frame==null?0u:entry.Frame.Sequence)+" age="+
                    (now-entry.ReceivedAt)+" flags="+
                    (entry.Frame!=null?entry.Frame.Flags:0)+" present="+
                    (actor!=null)+" owner="+HasCapturedEnemyBeam(actor)+
                    " floor="+(state==null?-1:state.floor)+" localFloor="+myFloor+
                    " active="+(actor!=null&&actor.gameObject.activeInHierarchy)+
                    " alive="+(actor!=null&&actor.healthHaver!=null&&
                    !actor.healthHaver.IsDead)+" gone="+(actor!=null&&actor.IsGone)+
                    " bodyVisible="+(state!=null&&state.visible)+
                    " gunHidden="+(state!=null&&state.gunHidden)+
                    " tombstone="+IsEnemyTombstoned(pair.Key&TrapOwnerFamily)+
                    " drawn="+(view!=null&&view.renderer!=null&&view.renderer.enabled));
            }
        }
        /// <summary>
        /// Turns one frame into a visible mesh. It picks the template for the owner's enemy type,
        /// checks that the collection and sprite exist, reuses or rebuilds the view, and uploads
        /// geometry only when the sequence changes. It returns false when the owner is unknown,
        /// when a resource is missing (after hiding the view), or when the view cannot be built.
        /// </summary>
        private bool DrawMimicBeam(MimicBeamWire.Frame frame)
        {
            EnemyState state;
            if(!enemyStates.TryGetValue((int)frame.EnemyId,out state)||state.actor==null)
                return false;
            MimicBeamTemplate template=state.actor.EnemyGuid=="4d164ba3f62648809a4a82c90fc22cae"?
                GetMetalGearRatBeamTemplate():
                state.actor.EnemyGuid=="4b992de5b4274168a8878ef9bf7ea36b"?
                GetBeholsterBeamTemplate():
                state.actor.EnemyGuid==MimicBeamGuid?GetMimicBeamTemplate():
                GetActorBeamTemplate(state.actor,frame.EmitterSlot);
            if(!template.valid)
            { MimicBeamResourceMiss(frame); HideMimicBeam(frame.BeamId); return false; }
            tk2dSpriteCollectionData collection;
            ResolveMimicBeamCollection(template,frame.Collection,out collection);
            // The sprite id must index a non-null definition; otherwise the miss is counted and
            // the view is hidden.
            if(collection==null||collection.spriteDefinitions==null||
                frame.SpriteId>=collection.spriteDefinitions.Length||
                collection.spriteDefinitions[(int)frame.SpriteId]==null)
            { MimicBeamResourceMiss(frame); HideMimicBeam(frame.BeamId); return false; }
            int id=frame.BeamId;
            MimicBeamView view;
            // A view whose mesh was destroyed compares equal to null under Unity rules; it is
            // treated as missing so a fresh view is built.
            if(mimicBeamViews.TryGetValue(id,out view)&&view.mesh==null)
                view=null;
            tk2dSpriteDefinition sprite=collection.spriteDefinitions[(int)frame.SpriteId];
            // The sprite's material takes priority; materialInst is used only when material is
            // null.
            Material authored=sprite.material!=null?sprite.material:sprite.materialInst;
            // A view holds a copy of one authored material, so a frame that uses a different
            // material needs a new view.
            if(view!=null&&view.authoredMaterial!=authored)
            { DestroyMimicBeamView(id); view=null; }
            if(view==null)
            {
                // Removes any leftover entry, such as one whose mesh was destroyed, before a new
                // view replaces it under the same id.
                if(view==null)DestroyMimicBeamView(id);
                view=CreateMimicBeamView(id,template,collection,frame);
                if(view==null)return false;
            }
            // Geometry is uploaded again only when the sequence differs; layer and sorting below
            // are applied on every draw.
            if(view.sequence!=frame.Sequence)UploadMimicBeamMesh(view,frame);
            view.gameObject.layer=(int)frame.Layer;
            view.renderer.sortingLayerName=frame.SortingLayerName!=null?
                frame.SortingLayerName:template.sortingLayerName;
            view.renderer.sortingOrder=MimicBeamWire.RoundToInt(frame.SortingOrder);
            view.sequence=frame.Sequence; view.lastVertexCount=frame.Vertices.Length;
            view.usedAt=Time.unscaledTime;
            // Bit value 16 of the frame flags marks the beam as damaging; HideMimicBeam clears
            // this mark.
            view.damaging=(frame.Flags&16)!=0;
            view.renderer.enabled=true;
            return true;
        }
        /// <summary>
        /// Builds a GameObject with a dynamic mesh and a MeshRenderer that uses a copy of the
        /// sprite's authored material. The view is registered under the beam id. If any step
        /// throws, the partly built objects are destroyed, the rejection counter goes up, and null
        /// is returned.
        /// </summary>
        private MimicBeamView CreateMimicBeamView(int id,MimicBeamTemplate template,
            tk2dSpriteCollectionData collection,MimicBeamWire.Frame frame)
        {
            GameObject root=null; Mesh mesh=null; Material material=null;
            try
            {
                root=new GameObject("EtgmMimicBeam_"+id);
                tk2dSpriteDefinition sprite=collection.spriteDefinitions[(int)frame.SpriteId];
                Material authored=sprite.material!=null?sprite.material:sprite.materialInst;
                // With no authored material there is nothing to copy, so construction fails
                // through the catch below.
                if(authored==null)throw new InvalidOperationException("beam sprite has no authored material");
                // new Material(authored) makes a separate instance, so per-view changes do not
                // touch the shared asset; DestroyMimicBeamView destroys this copy.
                material=new Material(authored);
                mesh=new Mesh(); mesh.MarkDynamic();
                MeshFilter filter=root.AddComponent<MeshFilter>(); filter.sharedMesh=mesh;
                MeshRenderer renderer=root.AddComponent<MeshRenderer>();
                renderer.sharedMaterial=material;
                root.layer=(int)frame.Layer;
                renderer.sortingLayerName=frame.SortingLayerName!=null?
                    frame.SortingLayerName:template.sortingLayerName;
                renderer.sortingOrder=MimicBeamWire.RoundToInt(frame.SortingOrder);
            }
            catch(Exception ex)
            {
                if(material!=null)UnityEngine.Object.Destroy(material);
                if(mesh!=null)UnityEngine.Object.Destroy(mesh);
                if(root!=null)UnityEngine.Object.Destroy(root);
                LogBoth("Mimic beam view construction failed id="+id+": "+ex.Message);
                mimicBeamRejected++; return null;
            }
            MimicBeamView view=new MimicBeamView{enemyId=frame.EnemyId,gameObject=root,
                filter=root.GetComponent<MeshFilter>(),
                renderer=root.GetComponent<MeshRenderer>(),mesh=mesh,material=material,
                authoredMaterial=collection.spriteDefinitions[(int)frame.SpriteId].material!=null?
                    collection.spriteDefinitions[(int)frame.SpriteId].material:
                    collection.spriteDefinitions[(int)frame.SpriteId].materialInst};
            mimicBeamViews[id]=view; mimicBeamCreated++;
            return view;
        }
        /// <summary>
        /// Copies the frame's vertices and indices into the view's mesh. The arrays are reused when
        /// their lengths still match, to avoid allocating every frame. The transform is then set to
        /// the frame's origin and scale with no rotation, so vertex positions are relative to that
        /// origin.
        /// </summary>
        private void UploadMimicBeamMesh(MimicBeamView view,MimicBeamWire.Frame frame)
        {
            int count=frame.Vertices.Length;
            if(view.vertices==null||view.vertices.Length!=count)
            {
                view.vertices=new Vector3[count]; view.uv=new Vector2[count];
                view.colors=new Color32[count]; view.normals=new Vector3[count];
            }
            Vector3[] vertices=view.vertices; Vector2[] uv=view.uv;
            Color32[] colors=view.colors; Vector3[] normals=view.normals;
            for(int i=0;i<count;i++)
            {
                MimicBeamVertex value=frame.Vertices[i];
                vertices[i]=new Vector3(value.X,value.Y,value.Z);
                uv[i]=new Vector2(value.U,value.V);
                colors[i]=new Color32(value.R,value.G,value.B,value.A);
                normals[i]=new Vector3(value.NX,value.NY,value.NZ);
            }
            if(view.triangles==null||view.triangles.Length!=frame.Indices.Length)
                view.triangles=new int[frame.Indices.Length];
            int[] triangles=view.triangles;
            for(int i=0;i<triangles.Length;i++)triangles[i]=frame.Indices[i];
            Mesh mesh=view.mesh;
            // Clear comes first so the old triangles never point past the end of a shorter new
            // vertex array while the fields are being assigned.
            mesh.Clear(); mesh.vertices=vertices; mesh.uv=uv;
            mesh.colors32=colors; mesh.normals=normals;
            mesh.triangles=triangles; mesh.RecalculateBounds();
            Transform transform=view.transform;
            transform.position=new Vector3(frame.X,frame.Y,frame.Z);
            transform.rotation=Quaternion.identity;
            transform.localScale=new Vector3(frame.ScaleX,frame.ScaleY,frame.ScaleZ);
        }
        /// <summary>
        /// Logs only the first eight resource misses; the counter keeps counting after that for the
        /// status line.
        /// </summary>
        private void MimicBeamResourceMiss(MimicBeamWire.Frame frame)
        {
            if(++mimicBeamResourceMisses<=8)
                LogBoth("Mimic beam resource rejected id="+frame.EnemyId+" slot="+
                    frame.EmitterSlot+" collection="+frame.Collection+" sprite="+frame.SpriteId);
        }
        /// <summary>
        /// Disables rendering and clears the damaging mark but keeps the objects, so a later frame
        /// can show them again without rebuilding.
        /// </summary>
        private void HideMimicBeam(int id)
        {
            MimicBeamView view;
            if(mimicBeamViews.TryGetValue(id,out view))
            { view.damaging=false; if(view.renderer!=null)view.renderer.enabled=false; }
        }
        /// <summary>
        /// The mesh and material are separate Unity objects from the GameObject, so each is
        /// destroyed explicitly before the entry is removed.
        /// </summary>
        private void DestroyMimicBeamView(int id)
        {
            MimicBeamView view;
            if(mimicBeamViews.TryGetValue(id,out view))
            {
                if(view.renderer!=null)view.renderer.enabled=false;
                if(view.gameObject!=null)UnityEngine.Object.Destroy(view.gameObject);
                if(view.mesh!=null)UnityEngine.Object.Destroy(view.mesh);
                if(view.material!=null)UnityEngine.Object.Destroy(view.material);
                mimicBeamViews.Remove(id);
            }
        }
        /// <summary>
        /// Removes everything owned by one enemy id: host beams and their shooter mappings, replay
        /// entries, pending assemblies, and views. Matching keys are collected first because the
        /// dictionaries cannot be changed while being enumerated.
        /// </summary>
        private void DropMimicBeam(int id)
        {
            mimicBeamOwnerRemoved.Clear();
            foreach(int beamId in hostMimicBeams.Keys)
                if((beamId&TrapOwnerFamily)==id)mimicBeamOwnerRemoved.Add(beamId);
            foreach(int beamId in mimicBeamOwnerRemoved)
            {
                HostMimicBeam beam=hostMimicBeams[beamId];
                // ReferenceEquals checks for a real null rather than Unity's destroyed-object
                // equality, so a shooter that has been destroyed still has its map entry removed.
                if(!ReferenceEquals(beam.shooter,null))hostMimicBeamShooters.Remove(beam.shooter);
                hostMimicBeams.Remove(beamId);
            }
            // Replay entries and pending assemblies are cleared only for ids that fit in 16 bits,
            // since DropMimicBeamPending takes a ushort.
            if(id>=0&&id<=0xffff)
            {
                mimicBeamOwnerRemoved.Clear();
                foreach(KeyValuePair<int,MimicBeamWire.Replay.Entry> pair in
                    mimicBeamReplay.Entries)
                    if((pair.Key&TrapOwnerFamily)==id)mimicBeamOwnerRemoved.Add(pair.Key);
                foreach(int beamId in mimicBeamOwnerRemoved)mimicBeamReplay.Remove(beamId);
                DropMimicBeamPending((ushort)id);
            }
            mimicBeamOwnerRemoved.Clear();
            foreach(int key in mimicBeamViews.Keys)if((key&TrapOwnerFamily)==id)mimicBeamOwnerRemoved.Add(key);
            foreach(int beamId in mimicBeamOwnerRemoved)DestroyMimicBeamView(beamId);
        }
        /// <summary>
        /// Resets every piece of beam state on both roles: destroys all view objects, empties all
        /// maps and scratch lists, drops all cached templates so they are loaded again, and zeroes
        /// the sequence, timers and counters.
        /// </summary>
        private void ClearMimicBeams()
        {
            foreach(MimicBeamView view in mimicBeamViews.Values)
            {
                if(view.renderer!=null)view.renderer.enabled=false;
                if(view.gameObject!=null)UnityEngine.Object.Destroy(view.gameObject);
                if(view.mesh!=null)UnityEngine.Object.Destroy(view.mesh);
                if(view.material!=null)UnityEngine.Object.Destroy(view.material);
            }
            mimicBeamViews.Clear(); mimicBeamReplay.Clear();
            mimicBeamPending.Clear(); mimicBeamPendingExpired.Clear();
            mimicBeamPendingRemoved.Clear(); hostMimicBeamCandidates.Clear(); hostMimicBeams.Clear(); hostMimicBeamShooters.Clear();
            mimicBeamTemplate=null; beholsterBeamTemplate=null;
            metalGearRatBeamTemplate=null;
            genericBeamTemplates.Clear(); mimicBeamExpired.Clear(); mimicBeamSequence=0; mimicBeamSampleTimer=0f;
            mimicBeamOwnerRemoved.Clear();
            mimicBeamSent=mimicBeamReceived=mimicBeamRejected=0;
            mimicBeamCreated=mimicBeamResourceMisses=mimicBeamAmbiguous=0;
            mimicBeamBegins=mimicBeamCeases=0;mimicBeamPendingBytes=0;
            mimicBeamDropped=0;mimicBeamDiagAt=0f;mimicBeamStatusLog=new StatusLogSample();
            mimicBeamTxVisible=mimicBeamTxCease=mimicBeamRxVisible=
                mimicBeamRxCease=mimicBeamGeometryRejected=0;
        }
        /// <summary>
        /// True only for actors whose guid is one of three fixed values.
        /// </summary>
        private static bool HasMimicIntro(AIActor actor)
        {
            return actor!=null&&
                (actor.EnemyGuid=="d8d651e3484f471ba8a2daa4bf535ce6"||
                 actor.EnemyGuid=="abfb454340294a0992f4173d6e5898a8"||
                 actor.EnemyGuid=="2ebf8ef6728648089babb507dec4edb7");
        }
        /// <summary>
        /// Returns the actor's "intro_shoot" VFX pool only if exactly one pool has that name, its
        /// single-charge prefab has the expected muzzle-flash name, and that prefab holds exactly
        /// one tk2dBaseSprite, including inactive children, which must be a tk2dSprite. Any other
        /// shape returns null.
        /// </summary>
        private static VFXPool MimicIntroPool(AIActor actor)
        {
            if(!HasMimicIntro(actor)||actor.aiAnimator==null||
               actor.aiAnimator.OtherVFX==null)return null;
            VFXPool pool=null;bool found=false;
            foreach(AIAnimator.NamedVFXPool named in actor.aiAnimator.OtherVFX)
            {
                if(named==null||named.name!="intro_shoot")continue;
                // A second pool with the same name makes the choice ambiguous, so null is
                // returned.
                if(found)return null;
                found=true;pool=named.vfxPool;
            }
            GameObject prefab=SingleChargePrefab(pool);
            if(prefab==null||prefab.name!="VFX_Mimic_Intro_Muzzleflash")return null;
            tk2dBaseSprite[] sprites=
                prefab.GetComponentsInChildren<tk2dBaseSprite>(true);
            return sprites.Length==1 && sprites[0] is tk2dSprite ? pool : null;
        }
    }
}
