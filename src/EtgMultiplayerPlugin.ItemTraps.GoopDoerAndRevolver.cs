/*
 * Harmony hooks that carry item effects across a host/client session. On the client, hooks fire
 * when the local primary player's item hurts or affects a synced enemy or projectile, and they
 * either queue an enemy hit or send a custom environment trap request tagged with a request code.
 * On the host, prefixes on the trap-apply path check the requesting peer's slot, floor and
 * distance, apply the effect to the authoritative enemy or projectile, and acknowledge the
 * request. Per-floor sets keep each client request to one per enemy or projectile per floor, and
 * are cleared when the floor changes. Reflected members and lazily cached status effects are
 * shared by all patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflected private members read by the patches; every use is null-checked, so a missing
        /// member makes the related hook fall through to the game's own behaviour.
        /// </summary>
        private static readonly FieldInfo KthuliberSoulEnemyField;
        private static readonly FieldInfo MicroCuccoOwnerField;
        private static readonly FieldInfo MicroCuccoTargetField;
        private static readonly FieldInfo KiPulseActivatedField;
        private static readonly MethodInfo KiPulseActivateMethod;
        /// <summary>
        /// Filled by ResolveStandardCharmEffect on its first successful lookup; while it stays
        /// null, each call rescans the pickup database.
        /// </summary>
        private static GameActorCharmEffect cachedStandardCharmEffect;
        private static GameActorSpeedEffect cachedStandardSlowEffect;

        /// <summary>
        /// Buffer handed to PlayerReplicaRoomTargets when Kthuliber room damage is forwarded; the
        /// list that call returns is what gets iterated.
        /// </summary>
        private readonly List<AIActor> clientItemReplicaTargets = new List<AIActor>();
        /// <summary>
        /// Floor that clientGoopDoerSentEnemies belongs to. Starting at -1 makes the first request
        /// on a new floor clear the set.
        /// </summary>
        private int clientGoopDoerFloor = -1;
        /// <summary>
        /// Enemy ids that already got a goop request on clientGoopDoerFloor. A false result from
        /// Add suppresses any repeat.
        /// </summary>
        private readonly HashSet<int> clientGoopDoerSentEnemies = new HashSet<int>();
        /// <summary>
        /// Floor that clientBlackRevolverRedirectedIds belongs to, reset the same way as
        /// clientGoopDoerFloor.
        /// </summary>
        private int clientBlackRevolverFloor = -1;
        private readonly HashSet<uint> clientBlackRevolverRedirectedIds = new HashSet<uint>();

        /// <summary>
        /// Host-side handler for request code 198. It returns true, so the original handler runs,
        /// for anything that isn't such a request on a hosting session. Otherwise it consumes the
        /// request and instantly kills the enemy with rewards, but only if the peer is up, on the
        /// host's floor and within 64 units (4096 is 64 squared). The enemy must also be alive,
        /// vulnerable and a normal non-boss enemy that isn't Dragun.
        /// </summary>
        private static bool ApplyCheeseWheelEatEnemyTrapPrefix(EtgMultiplayerPlugin __instance,int id,int slot,uint txn,PeerHandle source,Vector2 position,byte direction)
        {
            if(__instance==null||!MasteryHiddenFloorRules.IsCheeseWheelEatEnemyTrapRequest(!__instance.IsClient&&__instance.hosting,__instance.sessionStarted,direction,198,id))return true;
            Peer actor;EnemyState state;
            if(__instance.IsCoopDown(slot)||!__instance.remotePlayers.TryGetValue(slot,out actor)||actor==null||!actor.hasPos||actor.floor!=__instance.hostFloorCounter||
               !__instance.enemyStates.TryGetValue(id,out state)||state==null||state.floor!=__instance.hostFloorCounter||state.actor==null||!state.actor.IsNormalEnemy||
               state.actor.healthHaver==null||state.actor.healthHaver.IsDead||!state.actor.healthHaver.IsVulnerable||state.actor.healthHaver.IsBoss||
               state.actor.FlagToSetOnDeath==GungeonFlags.BOSS_DRAGUN||((Vector2)actor.netPos-state.actor.CenterPosition).sqrMagnitude>4096f)
            {
                // Every failed check sends the same ack code 3 and returns false, so the original
                // handler never sees a rejected request.
                __instance.SendEnvironmentAck(source,3,txn,id,0);
                return false;
            }

            // EraseFromExistenceWithRewards is the game's normal instant death plus
            // loot/reward path.
            int previousSlot=__instance.applyingEffectAttributionSlot;
            // Effects raised during the erase are credited to the requesting slot. The finally
            // restores the previous slot even if the erase throws, so later attribution isn't left
            // on this peer.
            __instance.applyingEffectAttributionSlot=slot;
            try
            {
                // Enemies with this controller have ForceHandleRewards called before the erase.
                KeyBulletManController rewards=state.actor.GetComponent<KeyBulletManController>();
                if(rewards!=null)rewards.ForceHandleRewards();
                state.actor.EraseFromExistenceWithRewards(false);
            }
            finally{__instance.applyingEffectAttributionSlot=previousSlot;}
            // Ack code 1 is sent only after the erase has run.
            __instance.SendEnvironmentAck(source,1,txn,id,0);
            return false;
        }

        /// <summary>
        /// Client prefix on a Kthuliber soul hitting a rigidbody (__2). It reads the soul's target
        /// enemy by reflection and lets the rule helper decide whether to forward, based on whether
        /// the collider is the local primary player and a target exists. It always returns true, so
        /// the local game still runs its own collision logic.
        /// </summary>
        private static bool ClientKthuliberSoulCollisionPrefix(KthuliberProjectileController __instance, SpeculativeRigidbody __2)
        {
            EtgMultiplayerPlugin plugin=Instance;
            if(plugin==null||__instance==null||__2==null)return true;
            PlayerController collider=__2.GetComponent<PlayerController>();
            PlayerController primary=GameManager.HasInstance?GameManager.Instance.PrimaryPlayer:null;
            SpeculativeRigidbody enemy=KthuliberSoulEnemyField!=null?KthuliberSoulEnemyField.GetValue(__instance) as SpeculativeRigidbody:null;
            if(!MasteryHiddenFloorRules.ShouldForwardClientKthuliberSoulDamage(plugin.IsClient,plugin.sessionStarted,
                primary!=null&&collider==primary,enemy!=null))return true;

            // Hits are queued only for enemies found in the sync table and on the client's current
            // floor. Others are ignored here.
            HealthHaver hit=enemy.GetComponent<HealthHaver>();int id;EnemyState state;
            if(hit!=null&&plugin.TryFindEnemy(hit,out id,out state)&&state.floor==plugin.myFloor)
            {
                // A non-boss enemy takes its full health; a boss takes the
                // projectile's boss damage.
                if(!hit.IsBoss)
                    plugin.QueueEnemyHit(id,state,hit.GetMaxHealth(),Vector2.zero,CoreDamageTypes.Void,
                        DamageCategory.Environment,true,null,false,32,0f);
                else
                    plugin.QueueEnemyHit(id,state,__instance.BossDamage,Vector2.zero,CoreDamageTypes.Void,
                        DamageCategory.Environment,false,null,true,32,0f);
            }
            // Room damage goes to every replica target in the player's current room, once per
            // target.
            if(__instance.DamageToRoom>0f&&collider.CurrentRoom!=null)
            {
                List<AIActor> targets=plugin.PlayerReplicaRoomTargets(collider.CurrentRoom,plugin.clientItemReplicaTargets);
                for(int i=0;i<targets.Count;i++)
                {
                    AIActor act=targets[i];
                    int nid;EnemyState ns;
                    // Targets that are dead, untracked or on another floor are skipped, so only
                    // replicas the host can resolve get a queued hit.
                    if(act==null||act.healthHaver==null||act.healthHaver.IsDead||
                       !plugin.TryFindEnemy(act.healthHaver,out nid,out ns)||ns.floor!=plugin.myFloor)continue;
                    plugin.QueueEnemyHit(nid,ns,__instance.DamageToRoom,Vector2.zero,CoreDamageTypes.Void,
                        DamageCategory.Environment,false,null,false,32,0f);
                }
            }
            return true;
        }

        /// <summary>
        /// Client prefix on the micro cucco update. Owner and target come from reflected fields,
        /// and the damage is the cucco's Damage times the battle standard multiplier when that
        /// item's flag is set and the owner holds a lute-buffed gun, otherwise times 1. For
        /// example, Damage 4 without the buff forwards 4. It always returns true, so the local
        /// update still runs.
        /// </summary>
        private static bool ClientMicroCuccoUpdatePrefix(MicroCuccoController __instance)
        {
            EtgMultiplayerPlugin plugin=Instance;
            if(plugin==null||__instance==null||!plugin.IsClient||!plugin.sessionStarted)return true;
            PlayerController owner=MicroCuccoOwnerField!=null?MicroCuccoOwnerField.GetValue(__instance) as PlayerController:null;
            AIActor target=MicroCuccoTargetField!=null?MicroCuccoTargetField.GetValue(__instance) as AIActor:null;
            if(target==null||target.healthHaver==null||target.healthHaver.IsDead||__instance.sprite==null)return true;
            PlayerController primary=GameManager.HasInstance?GameManager.Instance.PrimaryPlayer:null;
            float distance=(target.CenterPosition-__instance.sprite.WorldCenter).magnitude;
            float battleStandard=PassiveItem.IsFlagSetAtAll(typeof(BattleStandardItem))&&owner!=null&&owner.CurrentGun!=null&&owner.CurrentGun.IsLuteCompanionBuff
                ? BattleStandardItem.BattleStandardCompanionDamageMultiplier : 1f;
            float damage=battleStandard*__instance.Damage;
            int id=0;EnemyState state;
            // An enemy tracked on another floor is reported to the rule helper as id 0.
            if(plugin.TryFindEnemy(target.healthHaver,out id,out state)&&state.floor!=plugin.myFloor)id=0;
            if(MasteryHiddenFloorRules.ShouldForwardClientMicroCuccoDamage(plugin.IsClient,plugin.sessionStarted,
                owner!=null&&owner==primary,id,distance,damage))
                plugin.QueueEnemyHit(id,state,damage,Vector2.zero,CoreDamageTypes.None,DamageCategory.Normal,false,null,false,32,0f);
            return true;
        }

        /// <summary>
        /// Client postfix after BonusDamageToSpecificEnemies handles a projectile (__0) hitting a
        /// rigidbody (__1). The forwarded bonus is the projectile's ModifiedDamage times
        /// damageFraction, so 10 damage with a fraction of 0.5 forwards 5. The rule helper also
        /// gets whether the owner is the local primary, the __2 flag, and whether the enemy's GUID
        /// is in enemyGuids.
        /// </summary>
        private static void ClientBonusSpecificDamagePostfix(BonusDamageToSpecificEnemies __instance,Projectile __0,
            SpeculativeRigidbody __1,bool __2)
        {
            EtgMultiplayerPlugin plugin=Instance;
            if(plugin==null||__instance==null||__0==null||__1==null||__1.aiActor==null||__1.aiActor.healthHaver==null)return;
            PlayerController primary=GameManager.HasInstance?GameManager.Instance.PrimaryPlayer:null;
            bool player=primary!=null&&__0.Owner==primary;
            // Array.IndexOf returns -1 when the GUID is absent; a null enemyGuids counts as not
            // specific.
            bool specific=__instance.enemyGuids!=null&&Array.IndexOf(__instance.enemyGuids,__1.aiActor.EnemyGuid)!=-1;
            float bonus=__0.ModifiedDamage*__instance.damageFraction;
            int id=0;EnemyState state;
            if(plugin.TryFindEnemy(__1.aiActor.healthHaver,out id,out state)&&state.floor!=plugin.myFloor)id=0;
            if(MasteryHiddenFloorRules.ShouldForwardClientBonusSpecificDamage(plugin.IsClient,plugin.sessionStarted,
                player,__2,specific,id,bonus))
                plugin.QueueEnemyHit(id,state,bonus,Vector2.zero,CoreDamageTypes.None,DamageCategory.Normal,false,null,false,32,0f);
        }

        /// <summary>
        /// Client postfix for a goop-applying projectile hitting an enemy. Instead of the goop
        /// being applied locally, it sends the host one request per enemy per floor, carrying the
        /// enemy's centre and the source gun's wire id.
        /// </summary>
        private static void ClientAppliesGoopDoerPostfix(AppliesGoopDoerModifier __instance,Projectile __0,
            SpeculativeRigidbody __1)
        {
            EtgMultiplayerPlugin plugin=Instance;
            if(plugin==null||__instance==null||__0==null||__1==null)return;
            // Fall back to the component when the rigidbody has no cached actor.
            AIActor actor=__1.aiActor??__1.GetComponent<AIActor>();
            if(actor==null||actor.healthHaver==null)return;
            PlayerController primary=GameManager.HasInstance?GameManager.Instance.PrimaryPlayer:null;
            bool player=primary!=null&&__0.Owner==primary;
            // Modifiers that don't depend on a synergy always qualify. Synergy modifiers qualify
            // only when the local primary owns the source gun and that synergy is active.
            bool synergyContinues=!__instance.IsSynergyContingent ||
                (__0.PossibleSourceGun!=null&&__0.PossibleSourceGun.CurrentOwner==primary&&primary!=null&&
                    primary.HasActiveBonusSynergy(__instance.SynergyToCheck,false));
            int id=0;EnemyState state;
            if(plugin.TryFindEnemy(actor.healthHaver,out id,out state)&&state.floor!=plugin.myFloor)id=0;
            if(!MasteryHiddenFloorRules.ShouldSendClientAppliesGoopDoerRequest(plugin.IsClient,plugin.sessionStarted,
                player,__instance.goopDefinitionToUse!=null,synergyContinues,id))return;
            // A floor change clears the sent set, so the same id can be requested again on the
            // next floor.
            if(plugin.clientGoopDoerFloor!=plugin.myFloor)
            {
                plugin.clientGoopDoerFloor=plugin.myFloor;
                plugin.clientGoopDoerSentEnemies.Clear();
            }
            // One bounded request per enemy per floor.
            Gun sourceGun=__0.PossibleSourceGun;
            // A gun without a wire id (negative) sends nothing, since the host could not resolve
            // it. With no source gun at all, -1 is sent and the host falls back to its catalog
            // scan.
            int sourceWire=sourceGun!=null?plugin.EnvironmentWirePickupId(sourceGun.PickupObjectId):-1;
            if(sourceGun!=null&&sourceWire<0)return;
            // The wire-id check comes before Add, so a failed mapping does not use up the enemy's
            // one request for the floor.
            if(!plugin.clientGoopDoerSentEnemies.Add(id))return;
            plugin.SendCustomEnvironmentTrapRequest(id,actor.CenterPosition,197,sourceWire);
        }

        /// <summary>
        /// Returns the first projectile prefab's modifier that has a goop definition, in list
        /// order. It returns null for a null module, a null list or no match.
        /// </summary>
        private static AppliesGoopDoerModifier FindGoopDoerInModule(ProjectileModule mod)
        {
            if(mod==null||mod.projectiles==null)return null;
            for(int i=0;i<mod.projectiles.Count;i++)
            {
                Projectile prefab=mod.projectiles[i];
                if(prefab==null)continue;
                AppliesGoopDoerModifier applier=prefab.GetComponent<AppliesGoopDoerModifier>();
                if(applier!=null&&applier.goopDefinitionToUse!=null)return applier;
            }
            return null;
        }

        /// <summary>
        /// Finds the modifier the host should apply. When a wire id is given, it checks the gun's
        /// default module and then each volley module, and the first match wins. When the id is -1,
        /// it scans the loaded goop catalog and returns a modifier only if every non-synergy entry
        /// agrees on goop definition and radius. For example, two entries with the same goop and
        /// radius 1.5 return the first; one with radius 2 returns null.
        /// </summary>
        private AppliesGoopDoerModifier ResolveAppliesGoopDoerModifier(int sourceWire)
        {
            if(sourceWire!=-1)
            {
                // The client sends the source pickup, not a cached prefab.
                Gun gun=EnvironmentPickupPrefab(sourceWire) as Gun;
                if(gun==null)return null;
                AppliesGoopDoerModifier own=FindGoopDoerInModule(gun.DefaultModule);
                if(own!=null)return own;
                if(gun.Volley!=null&&gun.Volley.projectiles!=null)
                    for(int i=0;i<gun.Volley.projectiles.Count;i++)
                    {
                        AppliesGoopDoerModifier volley=FindGoopDoerInModule(gun.Volley.projectiles[i]);
                        if(volley!=null)return volley;
                    }
                return null;
            }

            // Fallback when no source pickup was sent: accept only an unambiguous
            // non-synergy modifier from the loaded catalog.
            AppliesGoopDoerModifier scanned=null;
            Dungeonator.Dungeon dungeon=GameManager.HasInstance?GameManager.Instance.Dungeon:null;
            foreach(AppliesGoopDoerModifier applier in HiddenFloorSceneCache.Shared.LoadedGoopCatalog(dungeon,hostFloorCounter,Time.unscaledTime))
            {
                if(applier==null||applier.IsSynergyContingent||applier.goopDefinitionToUse==null)continue;
                if(scanned==null){scanned=applier;continue;}
                if(applier.goopDefinitionToUse!=scanned.goopDefinitionToUse||
                   applier.goopRadius!=scanned.goopRadius)return null;
            }
            return scanned;
        }

        /// <summary>
        /// Host handler for request code 197. The reported position must be within 64 units of the
        /// peer's last network position. The source wire id is read as a 32-bit integer at byte
        /// offset 32 of the raw packet, and a modifier that can't be resolved is rejected with ack
        /// 3.
        /// </summary>
        private static bool ApplyAppliesGoopDoerTrapPrefix(EtgMultiplayerPlugin __instance,int id,int slot,uint txn,
            PeerHandle source,Vector2 position,byte direction,byte[] packet)
        {
            if(__instance==null||!MasteryHiddenFloorRules.IsAppliesGoopDoerTrapRequest(!__instance.IsClient&&__instance.hosting,
                __instance.sessionStarted,direction,197,id))return true;
            Peer actor;
            if(__instance.IsCoopDown(slot)||!__instance.remotePlayers.TryGetValue(slot,out actor)||actor==null||
               !actor.hasPos||actor.floor!=__instance.hostFloorCounter||((Vector2)actor.netPos-position).sqrMagnitude>4096f)
            {
                __instance.SendEnvironmentAck(source,3,txn,id,0f);
                return false;
            }
            AppliesGoopDoerModifier applier=__instance.ResolveAppliesGoopDoerModifier(BitConverter.ToInt32(packet,32));
            if(applier==null)
            {
                __instance.SendEnvironmentAck(source,3,txn,id,0f);
                return false;
            }

            EnemyState state;
            if(__instance.enemyStates.TryGetValue(id,out state)&&state!=null&&state.floor==__instance.hostFloorCounter&&
               state.actor!=null&&state.actor.healthHaver!=null&&!state.actor.healthHaver.IsDead)
            {
                // Attach a death-time goop doer once per goop type.
                GoopDoer[] existing=state.actor.gameObject.GetComponents<GoopDoer>();
                bool already=false;
                for(int i=0;i<existing.Length;i++)
                    if(existing[i]!=null&&existing[i].updateOnPreDeath&&existing[i].goopDefinition==applier.goopDefinitionToUse)
                    {already=true; break;}
                if(!already)
                {
                    GoopDoer doer=state.actor.gameObject.AddComponent<GoopDoer>();
                    // DEATH timing plus updateOnPreDeath puts the goop down when the enemy dies,
                    // using the modifier's radius.
                    doer.updateTiming=GoopDoer.UpdateTiming.DEATH;
                    doer.updateOnPreDeath=true;
                    doer.goopDefinition=applier.goopDefinitionToUse;
                    doer.defaultGoopRadius=applier.goopRadius;
                    doer.isTimed=true;
                }
            }
            else
            {
                // The enemy is already gone: place the goop at the reported position.
                DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(applier.goopDefinitionToUse)
                    .TimedAddGoopCircle(position,applier.goopRadius,1f,false);
            }
            __instance.SendEnvironmentAck(source,1,txn,id,0f);
            return false;
        }

        /// <summary>
        /// Client prefix for a Black Revolver-style redirect of projectile __0 by actor __1 in
        /// direction __2. The projectile's host id comes from remoteProjectileIds and stays 0 when
        /// no mapping is found. The rule helper also checks that the actor is the local primary
        /// player, that the projectile has no player owner, and the length of __2.
        /// </summary>
        private static void ClientBlackRevolverRedirectPrefix(Projectile __0,GameActor __1,Vector2 __2)
        {
            EtgMultiplayerPlugin plugin=Instance;
            if(plugin==null||__0==null)return;
            PlayerController primary=GameManager.HasInstance?GameManager.Instance.PrimaryPlayer:null;
            uint projectileId=0U;
            plugin.remoteProjectileIds.TryGetValue(__0,out projectileId);
            if(!MasteryHiddenFloorRules.ShouldSendClientBlackRevolverRedirectRequest(plugin.IsClient,plugin.sessionStarted,
                primary!=null&&__1==primary,!(__0.Owner is PlayerController),projectileId,__2.sqrMagnitude))return;
            if(plugin.clientBlackRevolverFloor!=plugin.myFloor)
            {
                plugin.clientBlackRevolverFloor=plugin.myFloor;
                plugin.clientBlackRevolverRedirectedIds.Clear();
            }
            // One request per authoritative projectile id per floor.
            if(!plugin.clientBlackRevolverRedirectedIds.Add(projectileId))return;
            // The id is the projectile id cast to int, and the normalized direction travels in the
            // request's position field. The host reads it back as the new direction.
            plugin.SendCustomEnvironmentTrapRequest((int)projectileId,__2.normalized,196,0);
        }

        /// <summary>
        /// Host handler for request code 196. After the peer checks, it redirects the host's
        /// projectile with that id if the projectile has no player owner and is within 64 units of
        /// the peer. If the projectile is missing, player-owned or too far away, nothing changes,
        /// but the request is still acknowledged with 1.
        /// </summary>
        private static bool ApplyBlackRevolverRedirectTrapPrefix(EtgMultiplayerPlugin __instance,int id,int slot,
            uint txn,PeerHandle source,Vector2 position,byte direction)
        {
            if(__instance==null||!MasteryHiddenFloorRules.IsBlackRevolverRedirectTrapRequest(!__instance.IsClient&&__instance.hosting,
                __instance.sessionStarted,direction,196,id,position.sqrMagnitude))return true;
            Peer actor;
            if(__instance.IsCoopDown(slot)||!__instance.remotePlayers.TryGetValue(slot,out actor)||actor==null||
               !actor.hasPos||actor.floor!=__instance.hostFloorCounter)
            {
                __instance.SendEnvironmentAck(source,3,txn,id,0f);
                return false;
            }
            NetworkProjectile network;
            if(__instance.hostProjectiles.TryGetValue((uint)id,out network)&&network!=null&&network.projectile!=null&&
               !(network.projectile.Owner is PlayerController)&&((Vector2)actor.netPos-network.projectile.transform.position.XY()).sqrMagnitude<=4096f)
            {
                // Reflect the projectile toward enemies without giving it a player
                // owner. Bullet-script movement is removed.
                Projectile projectile=network.projectile;
                // Bullet-script control is removed first so the script does not steer the
                // projectile back after the new direction is set.
                projectile.RemoveBulletScriptControl();
                projectile.Direction=position.normalized;
                if(projectile.Owner!=null&&projectile.Owner.specRigidbody!=null)
                    projectile.specRigidbody.DeregisterSpecificCollisionException(projectile.Owner.specRigidbody);
                projectile.allowSelfShooting=false;
                projectile.collidesWithPlayer=false;
                projectile.collidesWithEnemies=true;
                // Speed and damage get floors so a redirected bullet can reach and hurt enemies.
                // For example, speed 6 becomes 10 while 14 is kept, and damage below
                // FixedFallbackDamageToEnemies is raised to it.
                if(projectile.Speed<10f)projectile.Speed=10f;
                if(projectile.baseData.damage<ProjectileData.FixedFallbackDamageToEnemies)
                    projectile.baseData.damage=ProjectileData.FixedFallbackDamageToEnemies;
                // The collision flags changed above only take effect once the mask is rebuilt.
                // Resetting distance and calling Reflected then treat the projectile as freshly
                // reflected.
                projectile.UpdateCollisionMask();
                projectile.ResetDistance();
                projectile.Reflected();
            }
            __instance.SendEnvironmentAck(source,1,txn,id,0f);
            return false;
        }

        /// <summary>
        /// Client postfix run each roll frame. When the rule helper allows a check (local primary,
        /// mid-air roll, off cooldown), it looks for an ownerless replica bullet that can hit
        /// players and lies inside DetectionRadius. At most one activation coroutine is started per
        /// call. A missing reflected field reads as activated = 1.
        /// </summary>
        private static void ClientKiPulseRollFramePostfix(KiPulseItem __instance,PlayerController __0)
        {
            EtgMultiplayerPlugin plugin=Instance;
            if(plugin==null||__instance==null||__0==null)return;
            PlayerController primary=GameManager.HasInstance?GameManager.Instance.PrimaryPlayer:null;
            int activated=KiPulseActivatedField!=null?(int)KiPulseActivatedField.GetValue(__instance):1;
            if(!MasteryHiddenFloorRules.ShouldCheckClientOwnerlessKiPulse(plugin.IsClient,plugin.sessionStarted,
                primary!=null&&__0==primary,__instance.IsOnCooldown,activated,
                __0.CurrentRollState==PlayerController.DodgeRollState.InAir,__instance.DetectionRadius))return;
            if(KiPulseActivateMethod==null)return;

            Vector2 center=__0.CenterPosition;
            float radius=__instance.DetectionRadius;
            for(int i=0;i<StaticReferenceManager.AllProjectiles.Count;i++)
            {
                Projectile bullet=StaticReferenceManager.AllProjectiles[i];
                // Only bullets mirrored from the host (present in remoteProjectileIds) count, so
                // the client's own bullets never trigger the pulse.
                if(bullet==null||bullet.Owner!=null||!bullet.collidesWithPlayer||!plugin.remoteProjectileIds.ContainsKey(bullet))continue;
                float sqr=(bullet.transform.position.XY()-center).sqrMagnitude;
                // Squared distances are compared. With radius 3 the threshold is 9, so a bullet
                // 2.5 away (6.25) triggers.
                if(sqr<radius*radius)
                {
                    IEnumerator activation=KiPulseActivateMethod.Invoke(__instance,null) as IEnumerator;
                    // If the reflected call doesn't return an enumerator, the scan stops without
                    // starting anything.
                    if(activation==null)break;
                    __instance.StartCoroutine(activation);
                    return;
                }
            }
        }

        /// <summary>
        /// Scans the pickup database in index order. For each entry it tries a
        /// BulletStatusEffectItem that applies charm, then a ChaosBulletsItem with a charm effect,
        /// and caches the first effect found. It returns null when the database isn't loaded or has
        /// no match.
        /// </summary>
        private static GameActorCharmEffect ResolveStandardCharmEffect()
        {
            if(cachedStandardCharmEffect!=null)return cachedStandardCharmEffect;
            if(PickupObjectDatabase.HasInstance&&PickupObjectDatabase.Instance!=null&&PickupObjectDatabase.Instance.Objects!=null)
                for(int i=0;i<PickupObjectDatabase.Instance.Objects.Count;i++)
                {
                    BulletStatusEffectItem behavior=PickupObjectDatabase.Instance.Objects[i] as BulletStatusEffectItem;
                    if(behavior!=null&&behavior.AppliesCharm&&behavior.CharmModifierEffect!=null)
                    {
                        cachedStandardCharmEffect=behavior.CharmModifierEffect;
                        return cachedStandardCharmEffect;
                    }
                    ChaosBulletsItem chaos=PickupObjectDatabase.Instance.Objects[i] as ChaosBulletsItem;
                    if(chaos!=null&&chaos.CharmModifierEffect!=null)
                    {
                        cachedStandardCharmEffect=chaos.CharmModifierEffect;
                        return cachedStandardCharmEffect;
                    }
                }
            return null;
        }

        /// <summary>
        /// Same scan as the charm lookup, but for speed-modifier effects: a BulletStatusEffectItem
        /// with AppliesSpeedModifier, then a ChaosBulletsItem's SpeedModifierEffect.
        /// </summary>
        private static GameActorSpeedEffect ResolveStandardSlowEffect()
        {
            if(cachedStandardSlowEffect!=null)return cachedStandardSlowEffect;
            if(PickupObjectDatabase.HasInstance&&PickupObjectDatabase.Instance!=null&&PickupObjectDatabase.Instance.Objects!=null)
                for(int i=0;i<PickupObjectDatabase.Instance.Objects.Count;i++)
                {
                    BulletStatusEffectItem behavior=PickupObjectDatabase.Instance.Objects[i] as BulletStatusEffectItem;
                    if(behavior!=null&&behavior.AppliesSpeedModifier&&behavior.SpeedModifierEffect!=null)
                    {
                        cachedStandardSlowEffect=behavior.SpeedModifierEffect;
                        return cachedStandardSlowEffect;
                    }
                    ChaosBulletsItem chaos=PickupObjectDatabase.Instance.Objects[i] as ChaosBulletsItem;
                    if(chaos!=null&&chaos.SpeedModifierEffect!=null)
                    {
                        cachedStandardSlowEffect=chaos.SpeedModifierEffect;
                        return cachedStandardSlowEffect;
                    }
                }
            return null;
        }

        /// <summary>
        /// Last priority makes this run after other prefixes on the same method. On a client, a
        /// status effect on a non-companion enemy tracked on the current floor is handed to
        /// ClientEnemyStatusEffectPostfix, and false skips the local apply. Every other case
        /// returns true and applies normally.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool ClientEnemyStatusEffectPrefix(GameActor __instance,GameActorEffect __0,Projectile __2)
        {
            EtgMultiplayerPlugin plugin=Instance;
            AIActor actor=__instance as AIActor;
            if(plugin==null||!plugin.IsClient||!plugin.sessionStarted||actor==null||actor.CompanionOwner!=null)return true;
            int id;EnemyState state;
            if(!plugin.TryFindEnemy(actor.healthHaver,out id,out state)||state.floor!=plugin.myFloor)return true;
            ClientEnemyStatusEffectPostfix(__instance,__0,__2);
            return false;
        }
    }
}
