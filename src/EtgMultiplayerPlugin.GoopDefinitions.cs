/*
 * Manages two parts of multiplayer state: ghost shots, and the goop definition table that host and
 * client share. For ghost shots, it tears down their views and bodies, broadcasts how each one
 * ended when hosting, and counts hits and blocks when acting as a client. It also puts a glitch
 * shader on replica beholsters on the client. The host gives each goop definition a wire index,
 * keyed by name plus a 32-bit FNV-style fingerprint of its gameplay fields, and broadcasts the
 * table. The client checks that table and resolves each entry against a static catalog of loaded
 * definitions, which is rebuilt on a scene change or, no sooner than two seconds after the last
 * rebuild, when a lookup misses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Pre-incremented for each end packet the host broadcasts, so the first packet carries 1;
        /// it wraps silently after uint.MaxValue.
        /// </summary>
        private uint ghostShotSampleSequence;
        private float nextLocalGhostShotAt,ghostShotSendTimer;
        /// <summary>
        /// Client-side tallies of ended shots: outcome 1 counts as a hit and outcome 2 as blocked.
        /// </summary>
        private long ghostShotHits,ghostShotBlocked;
        /// <summary>
        /// glitchBeholsterLogged caps success log lines at eight; glitchBeholsterFailures also
        /// gates skip logging at eight.
        /// </summary>
        private int glitchBeholsterBodies,glitchBeholsterRooms,glitchBeholsterFailures,glitchBeholsterLogged;
        private long goopInvalidDrops,goopDefinitionMismatches,goopDefinitionResolveMisses,goopDefinitionResends;
        /// <summary>
        /// Exact lookup by name plus fingerprint. Only catalog entries with a nonzero fingerprint
        /// land here, and a later entry with the same key overwrites an earlier one.
        /// </summary>
        private static readonly Dictionary<GoopDefinitionKey,GoopDefinition> GoopDefinitionCache;
        /// <summary>
        /// Every indexed definition under each name, including ones whose fingerprint is zero; used
        /// for lookups made without a hash.
        /// </summary>
        private static readonly Dictionary<string,List<GoopDefinition>> GoopNamedDefinitionCache;
        private static bool goopDefinitionCatalogLoaded;
        private static bool goopDefinitionCatalogRefreshPending;
        private static int goopDefinitionCatalogScene;
        /// <summary>
        /// Set to two seconds after each rebuild; a pending refresh waits until then.
        /// </summary>
        private static float goopDefinitionCatalogRetryAt;
        /// <summary>
        /// Per-frame memo of each definition's name and fingerprint; see
        /// VerifyGoopDefinitionForFrame.
        /// </summary>
        private static readonly Dictionary<GoopDefinition,GoopDefinitionKey> GoopVerifiedDefinitions;
        private static int goopDefinitionVerifiedFrame;
        /// <summary>
        /// When null, ActiveCustomGoops falls back to CompatApi.CustomGoops.
        /// </summary>
        private CompatCustomGoopRegistry goopCustomRegistry;
        /// <summary>
        /// Set when the host appends a new index; cleared when table bytes are rebuilt or the
        /// client accepts a table.
        /// </summary>
        private bool goopDefinitionsDirty;
        private long goopDefinitionTablesSent,goopDefinitionTablesReceived;
        /// <summary>
        /// ThreadStatic field initializers run on only one thread, so the list is created lazily
        /// where it is used. Each thread gets its own scratch path for cycle detection.
        /// </summary>
        [ThreadStatic]
        private static List<GoopDefinition> goopDefinitionPath;
        /// <summary>
        /// Serialized table, reused until goopDefinitionsDirty forces a rebuild.
        /// </summary>
        private byte[] goopDefinitionTableBytes;
        private bool goopDefinitionResendPending;
        private long goopDefinitionTablesBuilt;
        private bool goopBaselineRequested,goopDefinitionTableNeed;
        /// <summary>
        /// Zero means no baseline begin has been seen; HandleGoopDefinitions checks this against
        /// parts that arrived early.
        /// </summary>
        private uint clientGoopBaselineId;
        private readonly Dictionary<uint,GhostShot> ghostShots=new Dictionary<uint,GhostShot>();
        private readonly Dictionary<SpeculativeRigidbody,GhostShot> ghostShotBodies=new Dictionary<SpeculativeRigidbody,GhostShot>();
        private readonly Dictionary<int,GhostShotEmitter> ghostShotEmitters=new Dictionary<int,GhostShotEmitter>();
        private readonly List<GhostShot> scratchGhostShotClear=new List<GhostShot>();
        /// <summary>
        /// goopDefinitions, goopRegisteredDefinitionKeys and goopReceivedDefinitionKeys are
        /// parallel by wire index. A nonempty received list means the host's table takes the place
        /// of locally registered keys.
        /// </summary>
        private readonly List<GoopDefinition> goopDefinitions=new List<GoopDefinition>();
        private readonly List<GoopDefinitionKey> goopRegisteredDefinitionKeys=new List<GoopDefinitionKey>();
        private readonly List<GoopDefinitionKey> goopReceivedDefinitionKeys=new List<GoopDefinitionKey>();
        private readonly Dictionary<GoopDefinitionKey,ushort> goopDefinitionIndex=new Dictionary<GoopDefinitionKey,ushort>();
        /// <summary>
        /// Holds the last definition seen for each name.
        /// </summary>
        private readonly Dictionary<string,GoopDefinition> goopDefinitionByName=new Dictionary<string,GoopDefinition>();
        private readonly Dictionary<long,GoopBaselineChunk> clientGoopBaselineParts=new Dictionary<long,GoopBaselineChunk>();
        /// <summary>
        /// Removes the shot from both maps, disables its body and destroys its view and material. A
        /// host with a started session then broadcasts a terminal packet carrying the outcome and
        /// the shot's last slot and position.
        /// </summary>
        void EndGhostShot(GhostShot shot,byte outcome)
        {
            // Unmapping the body first stops collision lookups through ghostShotBodies from
            // finding a shot that is being torn down.
            if(shot.body!=null){ghostShotBodies.Remove(shot.body);shot.body.Velocity=Vector2.zero;((Behaviour)shot.body).enabled=false;}
            if(shot.view!=null){shot.view.SetActive(false);UnityEngine.Object.Destroy(shot.view);}
            UnityEngine.Object.Destroy(shot.material);
            ghostShots.Remove(shot.frame.Id);
            if(hosting&&!IsClient&&sessionStarted)
            {
                BroadcastWorldPacket(GhostShotWire.BuildEnd(WireRevision,new GhostShotTerminal
                {SampleSequence=unchecked(++ghostShotSampleSequence),Id=shot.frame.Id,Outcome=outcome,
                    Slot=shot.frame.Slot,X=shot.frame.X,Y=shot.frame.Y}));
            }
            else if(IsClient)
            {
                if(outcome==1)ghostShotHits++;
                else if(outcome==2)ghostShotBlocked++;
            }
        }

        void ClearGhostShots(int slot=-1)
        {
            // EndGhostShot removes entries from ghostShots, and changing a Dictionary while
            // enumerating it throws, so the shots are copied out first.
            scratchGhostShotClear.Clear();
            foreach(GhostShot shot in ghostShots.Values)scratchGhostShotClear.Add(shot);
            for(int i=0;i<scratchGhostShotClear.Count;i++)
                if(slot<0||scratchGhostShotClear[i].frame.Slot==slot)
                    EndGhostShot(scratchGhostShotClear[i],5);
            scratchGhostShotClear.Clear();
            // A negative slot drops every emitter; otherwise only that slot's emitter is dropped.
            // The send timers reset in both cases.
            if(slot<0)ghostShotEmitters.Clear();else ghostShotEmitters.Remove(slot);
            nextLocalGhostShotAt=0;ghostShotSendTimer=0;
        }
        /// <summary>
        /// Runs only on the client. When GlitchBeholsterRules accepts the room, it swaps the
        /// sprite's material shader to the glitch shader and marks the dungeon as a glitch dungeon.
        /// Each failure, including any exception, is routed to NoteGlitchBeholsterSkipped.
        /// </summary>
        void RestoreReplicaGlitchBeholsterVisuals(EnemyState state)
        {
            if(!IsClient||state==null||state.actor==null)return;
            AIActor actor=state.actor;
            try
            {
                BeholsterController beholster=actor.GetComponent<BeholsterController>();
                // The room is looked up only when a BeholsterController exists; otherwise roomName
                // stays null for the rules check.
                Dungeonator.RoomHandler room=beholster==null?null:ReplicaRoomForGlitch(actor);
                string roomName=room==null||room.area==null?null:room.area.PrototypeRoomName;
                if(!GlitchBeholsterRules.ShouldApply(IsClient,beholster!=null,roomName))return;
                var sprite=((BraveBehaviour)actor).sprite;
                if(sprite==null||((BraveBehaviour)sprite).renderer==null)
                {
                    NoteGlitchBeholsterSkipped(state,"sprite");return;
                }
                var shader=ShaderCache.Acquire("Brave/Internal/Glitch");
                if(shader==null){NoteGlitchBeholsterSkipped(state,"shader");return;}
                sprite.usesOverrideMaterial=true;
                // In Unity, reading renderer.material gives this renderer its own material
                // instance, so the shader swap does not change a shared material.
                var material=((BraveBehaviour)sprite).renderer.material;
                if(material==null){NoteGlitchBeholsterSkipped(state,"material");return;}
                material.shader=shader;
                var gm=GameManager.Instance;
                if(gm!=null&&gm.Dungeon!=null&&!gm.Dungeon.IsGlitchDungeon)
                {
                    // Counts only the calls that flip the dungeon flag from false to true.
                    gm.Dungeon.IsGlitchDungeon=true;glitchBeholsterRooms++;
                }
                glitchBeholsterBodies++;
                if(glitchBeholsterLogged<8)
                {
                    glitchBeholsterLogged++;
                    LogBoth("glitch beholster replica material id="+state.wireId
                        +" guid="+state.guid+" sprite="+((UnityEngine.Object)sprite).name
                        +" shader="+((UnityEngine.Object)shader).name);
                }
            }
            catch(Exception e){NoteGlitchBeholsterSkipped(state,e.GetType().Name+" "+e.Message);}
        }
        /// <summary>
        /// Counts every skip but logs only the first eight. A null state logs id 0 and guid "-".
        /// </summary>
        void NoteGlitchBeholsterSkipped(EnemyState state,string reason)
        {
            glitchBeholsterFailures++;
            if(glitchBeholsterFailures<=8)
                LogBoth("glitch beholster replica visual skipped: "+reason
                    +" id="+(state==null?0:state.wireId)
                    +" guid="+(state==null||state.guid==null?"-":state.guid));
        }
        /// <summary>
        /// Prefers ParentRoom. Otherwise it floors the position to a cell, for example (12.7, -0.2)
        /// becomes (12, -1), and returns null while loading or when the cell is out of bounds.
        /// </summary>
        static Dungeonator.RoomHandler ReplicaRoomForGlitch(AIActor actor)
        {
            var room=actor.ParentRoom;
            if(room!=null)return room;
            var gm=GameManager.Instance;
            if(gm==null||gm.IsLoadingLevel||gm.Dungeon==null||gm.Dungeon.data==null)return null;
            Vector3 p=actor.transform.position;
            IntVector2 cell=new IntVector2(Mathf.FloorToInt(p.x),Mathf.FloorToInt(p.y));
            return gm.Dungeon.data.CheckInBoundsAndValid(cell)
                ?gm.Dungeon.data.GetAbsoluteRoomFromPosition(cell):null;
        }
        /// <summary>
        /// Returns true only when it rebuilt the catalog. It skips the rebuild when it already
        /// loaded for this scene and either no refresh is pending or the retry time has not come.
        /// </summary>
        static bool RefreshGoopDefinitionCatalog()
        {
            int scene=UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetHashCode();
            float now=Time.unscaledTime;
            if(goopDefinitionCatalogLoaded&&scene==goopDefinitionCatalogScene
                &&(!goopDefinitionCatalogRefreshPending||now<goopDefinitionCatalogRetryAt))
                return false;
            goopDefinitionCatalogLoaded=true;goopDefinitionCatalogScene=scene;
            // For example, a rebuild at t=10 followed by a miss at t=10.5 sets the pending flag,
            // and the next rebuild happens at t=12 or later.
            goopDefinitionCatalogRefreshPending=false;goopDefinitionCatalogRetryAt=now+2f;
            GoopDefinitionCache.Clear();GoopNamedDefinitionCache.Clear();
            GoopDefinition[] catalog=Resources.FindObjectsOfTypeAll<GoopDefinition>();
            // seen is seeded with the catalog, so the first loop indexes only AllGoops definitions
            // the catalog lacks. The catalog is indexed after that, so its entries win on a
            // duplicate key.
            HashSet<GoopDefinition> seen=new HashSet<GoopDefinition>(catalog);
            var all=StaticReferenceManager.AllGoops;
            if(all!=null)foreach(var go in all)
                if(go!=null&&seen.Add(go.goopDefinition))IndexGoopCatalogEntry(go.goopDefinition);
            foreach(var gd in catalog)IndexGoopCatalogEntry(gd);
            return true;
        }
        /// <summary>
        /// Skips null definitions, empty names and custom-registry wire keys. A zero fingerprint
        /// still adds the definition to the named list.
        /// </summary>
        static void IndexGoopCatalogEntry(GoopDefinition definition)
        {
            if(definition==null)return;
            string name=definition.name;
            if(string.IsNullOrEmpty(name)||CompatCustomGoopRegistry.IsWireKey(name))return;
            ulong fingerprint=GoopDefinitionFingerprint(definition);
            if(fingerprint!=0)GoopDefinitionCache[new GoopDefinitionKey(name,fingerprint)]=definition;
            List<GoopDefinition> candidates;
            if(!GoopNamedDefinitionCache.TryGetValue(name,out candidates))
                GoopNamedDefinitionCache.Add(name,candidates=new List<GoopDefinition>());
            candidates.Add(definition);
        }
        /// <summary>
        /// With a content hash, it uses only the exact cache, and a miss flags a refresh. Without
        /// one, it matches by name and returns a definition only when every candidate that can be
        /// fingerprinted agrees on one fingerprint; disagreement or no match flags a refresh.
        /// </summary>
        static GoopDefinition ResolveGoopDefinition(string key,ulong contentHash=0)
        {
            if(string.IsNullOrEmpty(key))return null;
            if(contentHash!=0)
            {
                GoopDefinition exact=null;
                if(GoopDefinitionCache.TryGetValue(new GoopDefinitionKey(key,contentHash),out exact)
                    &&exact!=null)return exact;
                goopDefinitionCatalogRefreshPending=true;
                return null;
            }
            if(CompatCustomGoopRegistry.IsWireKey(key))return null;
            List<GoopDefinition> named;
            GoopNamedDefinitionCache.TryGetValue(key,out named);
            // With no cached list, the loop starts at pass 1 and goes straight to a fresh scan of
            // loaded objects.
            for(int pass=named==null?1:0;pass<2;pass++)
            {
                if(pass==1)
                {
                    // named may be the cache's own list, so clearing it empties that cache entry
                    // until the scan refills it.
                    if(named==null)named=new List<GoopDefinition>();else named.Clear();
                    foreach(GoopDefinition go in Resources.FindObjectsOfTypeAll<GoopDefinition>())
                        if(go!=null&&go.name==key)named.Add(go);
                    var all=StaticReferenceManager.AllGoops;
                    if(all!=null)foreach(var go in all)
                        if(go!=null&&go.goopDefinition!=null&&go.goopDefinition.name==key
                            &&!named.Contains(go.goopDefinition))named.Add(go.goopDefinition);
                    if(named.Count!=0)GoopNamedDefinitionCache[key]=named;
                }
                GoopDefinition chosen=null;ulong chosenFingerprint=0;
                foreach(GoopDefinition candidate in named)
                {
                    if(candidate==null)continue;
                    var verified=VerifyGoopDefinitionForFrame(candidate);
                    // Skips candidates whose current name differs from the key, or whose
                    // fingerprint failed as 0.
                    if(verified.Name!=key||verified.Content==0)continue;
                    // Two candidates with different fingerprints make the name ambiguous.
                    // Candidates with the same fingerprint keep the last one seen.
                    if(chosen!=null&&chosenFingerprint!=verified.Content)
                    {
                        goopDefinitionCatalogRefreshPending=true;return null;
                    }
                    chosen=candidate;chosenFingerprint=verified.Content;
                }
                if(chosen!=null)return chosen;
            }
            goopDefinitionCatalogRefreshPending=true;return null;
        }
        /// <summary>
        /// The memo clears on the first call in a new frame. Each definition is therefore
        /// fingerprinted at most once per frame, yet changes to its fields show up the next frame.
        /// </summary>
        static GoopDefinitionKey VerifyGoopDefinitionForFrame(GoopDefinition definition)
        {
            int frame=Time.frameCount;
            if(frame!=goopDefinitionVerifiedFrame)
            {
                goopDefinitionVerifiedFrame=frame;
                GoopVerifiedDefinitions.Clear();
            }
            GoopDefinitionKey key;
            if(!GoopVerifiedDefinitions.TryGetValue(definition,out key))
            {
                key=new GoopDefinitionKey(definition.name,GoopDefinitionFingerprint(definition));
                GoopVerifiedDefinitions.Add(definition,key);
            }
            return key;
        }
        CompatCustomGoopRegistry ActiveCustomGoops()
        {
            return goopCustomRegistry==null?CompatApi.CustomGoops:goopCustomRegistry;
        }
        /// <summary>
        /// FNV-1a style 32-bit hash over each definition's name and fields, following the
        /// CheeseModifierEffect.CheeseGoop chain. A chain longer than 64, an unsupported effect
        /// type or too many interactions yields 0. Any hash that lands on 0 becomes 1, so 0 always
        /// means failure.
        /// </summary>
        static ulong GoopDefinitionFingerprint(GoopDefinition definition)
        {
            if(definition==null)return 0;
            // 2166136261 and 16777619, in MixBits, are the standard FNV-1a 32-bit offset basis and
            // prime.
            uint hash=2166136261u;
            List<GoopDefinition> path=goopDefinitionPath??(goopDefinitionPath=new List<GoopDefinition>());
            while(definition!=null)
            {
                int cycle=path.IndexOf(definition);
                // For example, in the chain A to B to A, the second A is found at index 0, so the
                // hash mixes the MaxValue marker and then 0 and stops.
                if(cycle>=0)
                {
                    hash=MixBits(hash,4294967295u);hash=MixBits(hash,(uint)cycle);break;
                }
                // The path is cleared before every return, so the next call on this thread starts
                // empty.
                if(path.Count>=64){path.Clear();return 0;}
                path.Add(definition);
                hash=MixGoopString(hash,definition.name);
                if(!MixGoopDefinition(ref hash,definition)){path.Clear();return 0;}
                definition=definition.CheeseModifierEffect==null?null:definition.CheeseModifierEffect.CheeseGoop;
            }
            path.Clear();
            // End-of-chain marker, distinct from the cycle marker.
            hash=MixBits(hash,4294967295u-1);
            return hash==0?1UL:hash;
        }
        /// <summary>
        /// The length prefix keeps consecutive strings apart, for example "ab","c" versus "a","bc".
        /// A length never reaches uint.MaxValue, so the null marker cannot clash with a real
        /// length.
        /// </summary>
        static uint MixGoopString(uint hash,string value)
        {
            if(value==null)return MixBits(hash,4294967295u);
            hash=MixBits(hash,(uint)value.Length);
            for(int i=0;i<value.Length;i++)hash=MixBits(hash,value[i]);
            return hash;
        }
        /// <summary>
        /// The fields and their order form the fingerprint itself, so host and client must mix the
        /// same fields in the same order. On failure it returns false and leaves result unchanged.
        /// </summary>
        static bool MixGoopDefinition(ref uint result,GoopDefinition definition)
        {
            var mixer=new GoopFingerprintMixer(result);
            mixer.Add(definition.usesLifespan);mixer.Add(definition.lifespan);
            mixer.Add(definition.fadePeriod);mixer.Add(definition.lifespanRadialReduction);
            mixer.Add(definition.damagesPlayers);mixer.Add(definition.damageToPlayers);
            mixer.Add(definition.delayBeforeDamageToPlayers);mixer.Add((int)definition.damageTypes);
            mixer.Add(definition.damagesEnemies);mixer.Add(definition.damagePerSecondtoEnemies);
            mixer.Add(definition.isOily);mixer.Add(definition.eternal);
            mixer.Add(definition.CanBeIgnited);mixer.Add(definition.igniteSpreadTime);
            mixer.Add(definition.SelfIgnites);mixer.Add(definition.selfIgniteDelay);
            mixer.Add(definition.ignitionChangesLifetime);mixer.Add(definition.ignitedLifetime);
            mixer.Add(definition.playerStepsChangeLifetime);mixer.Add(definition.playerStepsLifetime);
            mixer.Add(definition.fireDamageToPlayer);mixer.Add(definition.fireDamagePerSecondToEnemies);
            mixer.Add(definition.fireBurnsEnemies);mixer.Add(definition.CanBeElectrified);
            mixer.Add(definition.electrifiedDamageToPlayer);
            mixer.Add(definition.electrifiedDamagePerSecondToEnemies);
            mixer.Add(definition.electrifiedTime);mixer.Add(definition.CanBeFrozen);
            mixer.Add(definition.freezeLifespan);mixer.Add(definition.freezeSpreadTime);
            mixer.Add(definition.UsesGreenFire);mixer.Add(definition.AppliesSpeedModifier);
            mixer.Add(definition.AppliesSpeedModifierContinuously);
            mixer.Add(definition.AppliesDamageOverTime);mixer.Add(definition.DrainsAmmo);
            mixer.Add(definition.PercentAmmoDrainPerSecond);mixer.Add(definition.AppliesCharm);
            mixer.Add(definition.AppliesCheese);
            // Each effect mixes into the same running value through the ref; the || chain stops at
            // the first unsupported effect.
            if(!MixGoopEffect(ref mixer.Value,definition.fireEffect)
                ||!MixGoopEffect(ref mixer.Value,definition.SpeedModifierEffect)
                ||!MixGoopEffect(ref mixer.Value,definition.HealthModifierEffect)
                ||!MixGoopEffect(ref mixer.Value,definition.CharmModifierEffect)
                ||!MixGoopEffect(ref mixer.Value,definition.CheeseModifierEffect))return false;
            var interactions=definition.goopDamageTypeInteractions;
            int count=interactions==null?0:interactions.Count;
            if(count>64)return false;
            mixer.Add(count);
            for(int i=0;i<count;i++)
            {
                var interaction=interactions[i];
                // The presence flag makes a null entry hash differently from a list without that
                // entry.
                mixer.Add(interaction!=null);
                if(interaction!=null)
                {
                    mixer.Add((int)interaction.damageType);mixer.Add(interaction.electrifiesGoop);
                    mixer.Add(interaction.freezesGoop);mixer.Add((int)interaction.ignitionMode);
                }
            }
            result=mixer.Value;return true;
        }
        /// <summary>
        /// Mixes a presence bit first. It accepts only the five exact effect types, because it
        /// compares Type values, which turns subclasses away. It then mixes the type name,
        /// identifier and shared fields, then each type's own fields.
        /// </summary>
        static bool MixGoopEffect(ref uint result,GameActorEffect effect)
        {
            var mixer=new GoopFingerprintMixer(MixBits(result,effect==null?0U:1U));
            if(effect==null){result=mixer.Value;return true;}
            Type type=effect.GetType();
            if(type!=typeof(GameActorSpeedEffect)&&type!=typeof(GameActorHealthEffect)
                &&type!=typeof(GameActorFireEffect)&&type!=typeof(GameActorCharmEffect)
                &&type!=typeof(GameActorCheeseEffect))return false;
            mixer.Value=MixGoopString(mixer.Value,type.FullName);
            mixer.Value=MixGoopString(mixer.Value,effect.effectIdentifier);
            mixer.Add(effect.AffectsPlayers);mixer.Add(effect.AffectsEnemies);
            mixer.Add((int)effect.resistanceType);mixer.Add((int)effect.stackMode);
            mixer.Add(effect.duration);mixer.Add(effect.maxStackedDuration);
            GameActorSpeedEffect speed=effect as GameActorSpeedEffect;
            if(speed!=null){mixer.Add(speed.SpeedMultiplier);mixer.Add(speed.CooldownMultiplier);
                mixer.Add(speed.OnlyAffectPlayerWhenGrounded);}
            GameActorHealthEffect health=effect as GameActorHealthEffect;
            if(health!=null){mixer.Add(health.DamagePerSecondToEnemies);mixer.Add(health.ignitesGoops);}
            GameActorFireEffect fire=effect as GameActorFireEffect;if(fire!=null)mixer.Add(fire.IsGreenFire);
            GameActorCheeseEffect cheese=effect as GameActorCheeseEffect;
            if(cheese!=null){mixer.Add(cheese.CheeseAmount);mixer.Add(cheese.CheeseGoopRadius);}
            result=mixer.Value;return true;
        }
        /// <summary>
        /// One FNV-1a step per byte, low byte first; for example, 0x01020304 mixes 0x04, 0x03,
        /// 0x02, then 0x01.
        /// </summary>
        static uint MixBits(uint hash,uint value)
        {
            for(int i=0;i<4;i++){hash^=(byte)(value>>(i*8));hash*=16777619U;}
            return hash;
        }
        /// <summary>
        /// Host-side mapping from a definition to a wire index. Custom registry identities come
        /// first; otherwise it uses name plus fingerprint. It returns TrapOwnerFamily instead of an
        /// index for null, unnamed or wire-key names, a zero fingerprint, a UTF-8 name over 64
        /// bytes, or a full table.
        /// </summary>
        ushort GoopDefinitionIndexFor(GoopDefinition definition)
        {
            if(definition==null)return TrapOwnerFamily;
            string key;ulong fingerprint;
            if(!ActiveCustomGoops().TryGetWireIdentity(definition,out key,out fingerprint))
            {
                key=definition.name;
                if(string.IsNullOrEmpty(key)||CompatCustomGoopRegistry.IsWireKey(key))
                    return TrapOwnerFamily;
                fingerprint=GoopDefinitionFingerprint(definition);
                if(fingerprint==0||Encoding.UTF8.GetByteCount(key)>64)return TrapOwnerFamily;
            }
            GoopDefinitionKey identity=new GoopDefinitionKey(key,fingerprint);
            ushort index;
            if(goopDefinitionIndex.TryGetValue(identity,out index))return index;
            // At most 64 indices, 0 through 63; new identities are appended and mark the table
            // dirty.
            if(goopDefinitions.Count>=64)return TrapOwnerFamily;
            index=(ushort)goopDefinitions.Count;
            goopDefinitions.Add(definition);goopRegisteredDefinitionKeys.Add(identity);
            goopDefinitionIndex[identity]=index;goopDefinitionByName[key]=definition;
            goopDefinitionsDirty=true;
            return index;
        }
        /// <summary>
        /// Uses received keys once a host table has arrived, otherwise registered ones. It
        /// re-verifies the stored definition on every lookup, through the registry for custom keys
        /// or by per-frame fingerprint for native ones.
        /// </summary>
        GoopDefinition GoopDefinitionByIndex(ushort index)
        {
            if(index>=goopDefinitions.Count)return null;
            var identities=goopReceivedDefinitionKeys.Count!=0?goopReceivedDefinitionKeys
                :goopRegisteredDefinitionKeys;
            if(index>=identities.Count)return null;
            var definition=goopDefinitions[index];var identity=identities[index];
            if(definition==null)return null;
            if(CompatCustomGoopRegistry.IsWireKey(identity.Name))
            {
                if(!ActiveCustomGoops().MatchesWireIdentity(definition,identity.Name,identity.Content))
                    return null;
                return definition;
            }
            if(VerifyGoopDefinitionForFrame(definition).Equals(identity))return definition;
            // A mismatch against host keys requests a catalog rebuild on the next tick.
            if(goopReceivedDefinitionKeys.Count!=0)goopDefinitionCatalogRefreshPending=true;
            return null;
        }
        /// <summary>
        /// One wire entry per registered definition, with each entry's index equal to its position.
        /// </summary>
        byte[] BuildGoopDefinitionTable()
        {
            var list=new List<GoopDefinitionWire>();
            for(int i=0;i<goopDefinitions.Count;i++)
            {
                var identity=goopRegisteredDefinitionKeys[i];
                GoopDefinitionWire w=new GoopDefinitionWire();
                w.index=(ushort)i;w.name=identity.Name;
                w.nameBytes=Encoding.UTF8.GetBytes(w.name);
                w.nameHash=GoopWire.StableStringHash(w.name);w.contentHash=identity.Content;
                list.Add(w);
            }
            return GoopWire.BuildDefinitions(list,WireRevision);
        }
        /// <summary>
        /// Client-side handler. It keeps the table append-only and refuses the whole table if a
        /// custom key is invalid or mismatched or a native entry lacks a fingerprint. State is
        /// replaced only after every entry passes.
        /// </summary>
        void HandleGoopDefinitions(byte[] packet)
        {
            List<GoopDefinitionWire> table;GoopWireError err;
            if(!GoopWire.ValidateDefinitions(packet,WireRevision,out table,out err))
            {
                goopInvalidDrops++;NoteGoopDefinitionNeed();return;
            }
            // For example, after five entries have been received, a table of three is dropped.
            if(table.Count<goopReceivedDefinitionKeys.Count){goopInvalidDrops++;return;}
            for(int i=0;i<table.Count;i++)
            {
                GoopDefinitionKey key=new GoopDefinitionKey(table[i].name,table[i].contentHash);
                // Each entry must sit at its own index, and indices already received must keep the
                // same key; new trailing entries are accepted.
                if(table[i].index==i&&(i>=goopReceivedDefinitionKeys.Count
                    ||goopReceivedDefinitionKeys[i].Equals(key)))continue;
                goopInvalidDrops++;return;
            }
            List<GoopDefinition> resolved=new List<GoopDefinition>(table.Count);
            for(int i=0;i<table.Count;i++)
            {
                if(CompatCustomGoopRegistry.IsWireKey(table[i].name))
                {
                    GoopDefinition exact;
                    var result=ActiveCustomGoops().TryResolveWireEntry(
                        table[i].name,table[i].contentHash,out exact);
                    if(result==CompatCustomGoopResolveResult.InvalidKey)
                    {
                        goopInvalidDrops++;NoteGoopDefinitionNeed();return;
                    }
                    if(result==CompatCustomGoopResolveResult.HashMismatch)
                    {
                        goopDefinitionMismatches++;NoteGoopDefinitionNeed();
                        LogBoth("Goop definition table refused: custom key hash mismatch for '"+table[i].name+"'");
                        return;
                    }
                    if(result==CompatCustomGoopResolveResult.Unregistered)
                    {
                        // A null slot keeps the later entries aligned with the host's indices.
                        resolved.Add(null);
                        if(goopDefinitionResolveMisses<8)
                        {
                            goopDefinitionResolveMisses++;
                            LogBoth("Goop definition table entry UNREGISTERED custom key: index="+i
                                +" key='"+table[i].name+"' entries="+table.Count);
                        }
                    }
                    else resolved.Add(exact);
                    continue;
                }
                if(table[i].contentHash==0)
                {
                    goopDefinitionMismatches++;NoteGoopDefinitionNeed();
                    LogBoth("Goop definition table refused: missing fingerprint for '"+table[i].name+"'");
                    return;
                }
                GoopDefinition gd=ResolveGoopDefinition(table[i].name,table[i].contentHash);
                if(gd==null)
                {
                    resolved.Add(null);
                    if(goopDefinitionResolveMisses<8)
                    {
                        goopDefinitionResolveMisses++;
                        LogBoth("Goop definition table entry UNRESOLVED: index="+i
                            +" name='"+table[i].name+"' hash="+table[i].contentHash
                            +" entries="+table.Count);
                    }
                }
                else resolved.Add(gd);
            }
            goopDefinitions.Clear();goopDefinitions.AddRange(resolved);
            goopReceivedDefinitionKeys.Clear();goopDefinitionIndex.Clear();
            goopDefinitionByName.Clear();
            for(int i=0;i<table.Count;i++)
            {
                GoopDefinitionKey identity=new GoopDefinitionKey(table[i].name,table[i].contentHash);
                goopReceivedDefinitionKeys.Add(identity);
                goopDefinitionIndex[identity]=(ushort)i;
                if(resolved[i]!=null)goopDefinitionByName[table[i].name]=resolved[i];
            }
            goopDefinitionsDirty=false;goopDefinitionTablesReceived++;
            goopDefinitionTableNeed=false;
            // Baseline parts that came in before any baseline begin trigger a replay request now
            // that definitions are known.
            if(clientGoopBaselineId==0&&clientGoopBaselineParts.Count>0)
            {
                goopBaselineRequested=true;
                RequestGoopReplay("baseline-begin-missing");
            }
        }
        /// <summary>
        /// Refreshes the catalog on both sides once the session has started; only the host
        /// broadcasts, and only when the table is dirty or a resend is pending.
        /// </summary>
        void TickGoopDefinitions()
        {
            if(!sessionStarted)return;
            TickGoopDefinitionCatalog();
            if(!hosting)return;
            if(!goopDefinitionsDirty&&!goopDefinitionResendPending)return;
            // An empty table is never sent; the resend request is dropped.
            if(goopDefinitions.Count==0){goopDefinitionResendPending=false;return;}
            // Captured before GoopDefinitionTableBytesOrBuild clears the dirty flag, so
            // goopDefinitionTablesSent counts only sends of a changed table.
            bool catalog=goopDefinitionsDirty;
            BroadcastWorldPacket(GoopDefinitionTableBytesOrBuild());
            if(catalog)goopDefinitionTablesSent++;
            if(goopDefinitionResendPending){goopDefinitionResends++;goopDefinitionResendPending=false;}
        }
        /// <summary>
        /// After a rebuild, maps each received native key to the new catalog object, or to null if
        /// it is gone, and leaves custom-key entries as they were.
        /// </summary>
        void TickGoopDefinitionCatalog()
        {
            if(!RefreshGoopDefinitionCatalog()||goopReceivedDefinitionKeys.Count==0)return;
            goopDefinitionByName.Clear();
            for(int i=0;i<goopReceivedDefinitionKeys.Count;i++)
            {
                GoopDefinitionKey key=goopReceivedDefinitionKeys[i];
                GoopDefinition gd=goopDefinitions[i];
                if(!CompatCustomGoopRegistry.IsWireKey(key.Name))
                {
                    GoopDefinitionCache.TryGetValue(key,out gd);
                    goopDefinitions[i]=gd;
                }
                if(gd!=null)goopDefinitionByName[key.Name]=gd;
            }
        }
        /// <summary>
        /// Returns the cached bytes unless the table changed since they were built.
        /// </summary>
        byte[] GoopDefinitionTableBytesOrBuild()
        {
            if(goopDefinitionTableBytes!=null&&!goopDefinitionsDirty)return goopDefinitionTableBytes;
            goopDefinitionTableBytes=BuildGoopDefinitionTable();
            goopDefinitionsDirty=false;goopDefinitionTablesBuilt++;
            return goopDefinitionTableBytes;
        }
    }
}
