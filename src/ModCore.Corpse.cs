/*
 * Runs the duel in the co-op past scene and also syncs co-op signals and enemy corpses between
 * host and clients. The host holds the duel state: it locks in who takes part, queues client hits
 * and broadcasts sequenced state packets, and clients apply those packets to their own phase,
 * dialogue and damage. Pings and phrases pass through the host, which stores each one and relays
 * it only to peers on its current floor. For corpses, the host records how each native death was
 * handled, binds claimed entity IDs to nearby corpse objects, and streams their positions and
 * removals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Picks the first entry in the returned slot order that is greater than the current
        /// target, or wraps to the first entry, or uses -1 when no slot is left. For example, with
        /// slots [0,2,3] a target of 2 becomes 3, and a target of 3 wraps to 0.
        /// </summary>
        private void PickNextSpectatorTarget() {
            int[] slots=CoopPastDuelRules.ConnectedSlots(coopPastDuelAliveMask);
            if(slots.Length==0){coopPastDuelSpectateTarget=-1;return;}
            for(int i=0;i<slots.Length;i++)if(slots[i]>coopPastDuelSpectateTarget){coopPastDuelSpectateTarget=slots[i];return;}
            coopPastDuelSpectateTarget=slots[0];
        }
        /// <summary>
        /// Runs only when this code holds manual camera control. The flag is cleared before the
        /// camera call, so a repeat call does nothing.
        /// </summary>
        private void ReleaseCoopPastDuelCamera() {
            if(!coopPastDuelCameraManual)return;
            coopPastDuelCameraManual=false;
            GameManager gm=GameManager.HasInstance?GameManager.Instance:null;
            CameraController cam=gm!=null?gm.MainCameraController:null;
            if(cam!=null)cam.SetManualControl(false,true);
        }
        /// <summary>
        /// Runs on the host only, and only while the locked list is empty, so it fills the list
        /// once. It takes slots that are both in the participant mask and connected. Slot 0 is the
        /// local player, checked through PrimaryPlayer's identity. Other slots come from
        /// remotePlayers and must have a non-empty participantId, so a peer without an ID is left
        /// out.
        /// </summary>
        private void LockEligibleParticipantsOnChampion() {
            if(IsClient||duelLockedParticipants.Count>0)return;
            GameManager gm=GameManager.HasInstance?GameManager.Instance:null;
            for(int slot=0;slot<=3;slot++) {
                if(!CoopPastDuelRules.IsSlotInMask(coopPastDuelParticipantMask,slot)||!CoopSlotConnected(slot))continue;
                if(slot==0) {
                    bool cultist=gm!=null&&gm.PrimaryPlayer!=null&&gm.PrimaryPlayer.characterIdentity==PlayableCharacters.CoopCultist;
                    duelLockedParticipants.Add(new DuelLockedParticipant{Slot=0,ParticipantId=participantId,IsCultist=cultist});
                } else {
                    Peer peer;
                    if(remotePlayers.TryGetValue(slot,out peer)&&peer!=null&&peer.participantId!=Guid.Empty)
                        duelLockedParticipants.Add(new DuelLockedParticipant{Slot=slot,ParticipantId=peer.participantId,IsCultist=peer.charIdentity==7});
                }
            }
        }
        /// <summary>
        /// Runs on the host only, at most once, because the flag is set before the loop. It depends
        /// on duelLockedParticipants and coopPastDuelWinner being set already. The winner and
        /// cultist status of each entry decide the grant. Slot 0 is applied and saved locally, and
        /// every other entry is published by participant ID.
        /// </summary>
        private void PublishLockedCoopPastRewards() {
            if(IsClient||coopPastDuelRewardsPublished)return;
            coopPastDuelRewardsPublished=true;
            for(int i=0;i<duelLockedParticipants.Count;i++) {
                DuelLockedParticipant locked=duelLockedParticipants[i];
                bool grant=CoopPastDuelRules.ShouldGrantCultistAltCostume(locked.Slot==coopPastDuelWinner,locked.IsCultist);
                if(locked.Slot==0)ApplyLocalCoopPastCultistRewardAndSave(grant);
                else PublishCoopPastCultistRewardToParticipant(locked.ParticipantId,grant);
            }
        }
        /// <summary>
        /// Runs on the host only, at most once. Phase 4 is broadcast with a new sequence number
        /// because clients drop any non-hit packet whose sequence is not newer than the one they
        /// last saw.
        /// </summary>
        private void TriggerCoopPastFinalSettlement() {
            if(IsClient||coopPastDuelCreditsTriggered)return;
            coopPastDuelCreditsTriggered=true;
            coopPastDuelPhase=4;
            coopPastDuelFlags=6;
            BroadcastHostCoopPastDuelState(true);
            ReleaseCoopPastDuelCamera();
            AlignCoopLivesAfterDuelExit();
            RequestVictorySettlement(3,false);
        }
        // Waits up to 3 s for teammates to confirm their reward save, then leaves to the foyer or main menu.
        private IEnumerator WaitCoopPastRewardsThenExitCR(bool toFoyer) {
            // The deadline uses unscaled time, so a paused or slowed timeScale does not stretch
            // the 3 s wait. The loop checks once per frame, and unconfirmed keeps the count from
            // the last check.
            float deadline=Time.unscaledTime+3f;int unconfirmed=0;
            while(HasPendingCoopPastRewardAcks(out unconfirmed)&&Time.unscaledTime<deadline)yield return null;
            // The routine handle is cleared before leaving the scene, so a new wait can be
            // started.
            coopPastExitWaitRoutine=null;
            // The warning is shown only when some acks are still missing and the notification UI
            // exists. The exit below happens either way.
            if(unconfirmed>0&&GameUIRoot.HasInstance&&GameUIRoot.Instance!=null&&GameUIRoot.Instance.notificationController!=null)
                GameUIRoot.Instance.notificationController.DoCustomNotification(MenuText("Save Confirmation Incomplete","部分队友存档未确认"),MenuText(unconfirmed+" player(s) have not confirmed save write.",unconfirmed+" 位队友尚未确认存档落盘。"),null,-1,UINotificationController.NotificationColor.SILVER,false,false);
            if(toFoyer)RestartToFoyerInternal(true);else LeaveMultiplayerToMainMenuInternal(true);
        }
        /// <summary>
        /// Runs only on the host, during an active duel with a non-zero round. The sequence goes up
        /// when asked to or when it is still 0, so no packet ever carries sequence 0. A rebroadcast
        /// without advancing reuses the current number. The winner field is sent only in phases 3
        /// and 4; otherwise it is 255, which clients treat as "keep the previous winner".
        /// </summary>
        private void BroadcastHostCoopPastDuelState(bool advanceSequence) {
            if(IsClient||!coopPastDuelActive||coopPastDuelRound==0)return;
            if(advanceSequence||coopPastDuelSequence==0u)coopPastDuelSequence++;
            byte[] packet=CoopPastDuelWire.BuildState(coopPastDuelSequence,coopPastDuelRound,coopPastDuelAliveMask,coopPastDuelParticipantMask,coopPastDuelConnectedMask,coopPastDuelPhase,coopPastDuelPhase==3||coopPastDuelPhase==4?coopPastDuelWinner:255,coopPastDuelFlags,coopPastDuelDialogueStep,coopPastDuelDialogueSpeaker,coopPastDuelOvertimeMask,WireRevision);
            if(packet!=null)BroadcastWorldPacket(packet);
        }
        /// <summary>
        /// Handles client packets on the host. Packets from any other round are dropped. For both
        /// kinds, the slot claimed in the packet must equal the sender's assigned slot. Kind 5 asks
        /// to advance the dialogue. Kind 6 is a hit report, queued only during phase 2 (the fight)
        /// for later processing.
        /// </summary>
        private void HandleCoopPastDuelUplink(byte[] data, Peer connection) {
            if(IsClient||!hosting||!coopPastDuelActive||connection==null)return;
            CoopPastDuelWire.Packet packet;
            if(!CoopPastDuelWire.TryRead(data,WireRevision,out packet))return;
            if(packet.Round!=coopPastDuelRound)return;
            int slot=connection.assignedSlot;
            if(packet.Kind==5) {
                if(packet.Attacker!=slot)return;
                TryHostAdvanceDialogue(slot,packet.Phase,packet.DialogueStep);
                return;
            }
            if(packet.Kind==6) {
                if(coopPastDuelPhase!=2||packet.Attacker!=slot)return;
                duelQueuedClientHits.Add(new DuelPendingHit{Attacker=packet.Attacker,Target=packet.Target,ShotId=packet.ShotId,Damage=packet.Damage,DamageTypes=packet.DamageTypes,Direction=new Vector2(packet.DirectionX,packet.DirectionY),HitPoint=new Vector2(packet.HitX,packet.HitY),AttackKind=packet.AttackKind,HitStep=packet.HitStep});
            }
        }
        /// <summary>
        /// Handles host packets on the client. Kind 4 clears the duel even outside the scene.
        /// </summary>
        private void HandleCoopPastDuel(byte[] data) {
            if(!IsClient)return;
            CoopPastDuelWire.Packet packet;
            if(!CoopPastDuelWire.TryRead(data,WireRevision,out packet))return;
            if(packet.Kind==4){ClearCoopPastDuel();return;}
            if(!IsCoopPastScene())return;
            // A packet whose sequence is not newer is dropped, unless it is a hit (kind 2). For
            // example, with a local sequence of 7, a hit stamped 5 still applies its damage but
            // leaves the state below unchanged.
            if(packet.Sequence<=coopPastDuelSequence&&packet.Kind!=2)return;
            bool olderSequence=packet.Sequence<coopPastDuelSequence;
            if(packet.Sequence>coopPastDuelSequence)coopPastDuelSequence=packet.Sequence;
            // The duel starts on the first accepted packet if it is not running yet.
            if(!coopPastDuelActive)BeginCoopPastDuel(UnityEngine.Object.FindObjectOfType<CoopPastController>());
            // The change flags are computed before the state is overwritten, so the phase branches
            // below can tell a new phase, round or dialogue line apart from a repeat.
            bool phaseChanged=packet.Phase!=coopPastDuelPhase;
            bool roundChanged=packet.Round!=coopPastDuelRound;
            bool dialogueChanged=packet.DialogueStep!=coopPastDuelDialogueStep||packet.DialogueSpeaker!=coopPastDuelDialogueSpeaker;
            if(!olderSequence) {
            coopPastDuelRound=packet.Round;
            coopPastDuelAliveMask=packet.AliveMask;
            coopPastDuelParticipantMask=packet.ParticipantMask;
            coopPastDuelConnectedMask=packet.ConnectedMask;
            coopPastDuelSpectatorMask=packet.SpectatorMask;
            coopPastDuelFlags=packet.Flags;
            coopPastDuelOvertimeMask=packet.OvertimeMask;
            if(packet.Winner!=255)coopPastDuelWinner=packet.Winner;
            coopPastDuelDialogueStep=packet.DialogueStep;
            coopPastDuelDialogueSpeaker=packet.DialogueSpeaker;
            }
            // A hit hurts the local player only when it targets this slot; for any other slot it
            // only plays the hurt effect. Either way it returns before phase handling.
            if(packet.Kind==2) {
                if(packet.Target==mySlot){ApplyLocalDuelDamage(packet.Damage,new Vector2(packet.DirectionX,packet.DirectionY),(CoreDamageTypes)packet.DamageTypes);return;}
                TriggerRemoteHurtPresentation(packet.Target);
                return;
            }
            // Only the move into round 1 places the local player at a spawn.
            if(roundChanged&&packet.Round==1)PlaceLocalPlayerAtSafeDuelSpawn(packet.ParticipantMask);
            if(packet.Phase==1) {
                coopPastDuelPhase=1;
                GameManager gm=GameManager.HasInstance?GameManager.Instance:null;
                if(gm!=null&&gm.PrimaryPlayer!=null)SetCoopPastDuelInputLock(gm.PrimaryPlayer,true);
                if(phaseChanged||dialogueChanged)ShowDuelDialogueLine(true,packet.DialogueStep,packet.DialogueSpeaker);
            } else if(packet.Phase==2) {
                if(phaseChanged||roundChanged) {
                    bool overtime=(packet.Flags&1)!=0;
                    EnterDuelPhaseFight(overtime,packet.OvertimeMask);
                }
            } else if(packet.Phase==3) {
                coopPastDuelPhase=3;
                GameManager gm=GameManager.HasInstance?GameManager.Instance:null;
                if(gm!=null&&gm.PrimaryPlayer!=null)SetCoopPastDuelInputLock(gm.PrimaryPlayer,true);
                if(phaseChanged||dialogueChanged)ShowDuelDialogueLine(false,packet.DialogueStep,packet.DialogueSpeaker);
            } else if(packet.Phase==4) {
                ClearDuelDialogueBox();
                coopPastDuelPhase=4;
                coopPastDuelCreditsTriggered=true;
                ReleaseCoopPastDuelCamera();
                AlignCoopLivesAfterDuelExit();
            }
        }
        /// <summary>
        /// The local slot reads the live player position. Other slots use TryCoopPosition. A slot
        /// outside 0–3, or a missing local player, returns false with the arena center as the
        /// position.
        /// </summary>
        private bool TryGetDuelSlotPosition(int slot, out Vector2 position) {
            position=coopPastDuelArenaCenter;
            if(slot<0||slot>3)return false;
            int localSlot=CoopPastLocalSlot();
            if(slot==localSlot) {
                GameManager gm=GameManager.HasInstance?GameManager.Instance:null;
                if(gm==null||gm.PrimaryPlayer==null)return false;
                position=gm.PrimaryPlayer.CenterPosition;
                return true;
            }
            return TryCoopPosition(slot,out position);
        }
        /// <summary>
        /// Packs the key as attacker (2 bits) in bits 62–63, target (2 bits) in bits 60–61, the low
        /// 28 bits of hitStep in bits 32–59, and shotId in bits 0–31. For example, attacker 1,
        /// target 2, hitStep 3 and shotId 5 give 0x6000000300000005. Higher bits of a slot or
        /// hitStep are dropped.
        /// </summary>
        private static ulong DuelHitDedupeKey(int attacker, int target, uint shotId, uint hitStep) {
            ulong key=((ulong)(attacker&3)<<62)|((ulong)(target&3)<<60)|((ulong)(hitStep&0x0FFFFFFFu)<<32);
            return key|shotId;
        }

        /// <summary>
        /// A ping is sent only when both coordinates pass CoopSignalWire.Finite.
        /// </summary>
        internal void SendCoopPing(float x, float y) {
            if(CoopSignalWire.Finite(x)&&CoopSignalWire.Finite(y))SendCoopSignal(new CoopSignal{Kind=CoopSignalKind.Ping,X=x,Y=y});
        }
        /// <summary>
        /// Only phrase IDs 0 to 5 are sent.
        /// </summary>
        internal void SendCoopPhrase(byte id) {
            if(id<6)SendCoopSignal(new CoopSignal{Kind=CoopSignalKind.Phrase,PhraseId=id});
        }
        // Floor on which signals are valid for this endpoint, or -1 when no floor is established.
        private int CoopSignalFloor {
            get {
                // Returns -1 before the session starts or after the local side has left. The host
                // uses its floor counter. A client needs a positive slot and a connected link
                // before its own floor counts.
                if(!sessionStarted||localSessionLeftNatively)return -1;
                if(!IsClient)return hosting?hostFloorCounter:-1;
                if(mySlot<=0||link!=LinkState.Connected)return -1;
                return myFloor;
            }
        }
        /// <summary>
        /// Lookups pass the current floor and unscaled time, so how long a signal stays valid is
        /// decided inside coopSignals.
        /// </summary>
        internal bool TryGetCoopPing(int slot, out float x, out float y) {
            return coopSignals.TryGetPing(slot,CoopSignalFloor,Time.unscaledTime,out x,out y);
        }
        internal bool TryGetCoopPhrase(int slot, out byte id) {
            return coopSignals.TryGetPhrase(slot,CoopSignalFloor,Time.unscaledTime,out id);
        }
        /// <summary>
        /// A floor of 0 or below, an unset epoch or an empty session ID blocks sending. Clients
        /// also need an origin binding and an established floor. The host needs a loaded floor that
        /// matches the current descriptor. The signal is stamped with the sender's slot (0 on the
        /// host) and a new sequence. If the local store rejects it, nothing is sent. A client sends
        /// only to manualPeer, while the host relays directly.
        /// </summary>
        private void SendCoopSignal(CoopSignal signal) {
            int floor=CoopSignalFloor;
            if(floor<=0||sessionEpoch==0u||wireSessionId==Guid.Empty)return;
            if(IsClient?(localOriginBinding==0u||ClientRecoveryBlocked||!ClientFloorEstablished()):(hostFloorLoading||!FloorAlreadyStandsHere(currentFloorDescriptor)))return;
            signal.Slot=IsClient?mySlot:(byte)0;
            signal.Sequence=coopSignals.NextSequence();
            if(!coopSignals.Store(signal,floor,Time.unscaledTime,true))return;
            byte[] packet=CoopSignalWire.Build(signal);
            if(IsClient){SendWorldPacket(packet,manualPeer);return;}
            RelayCoopSignal(packet,LocalOriginBinding());
        }
        private void HandleCoopSignal(byte[] packet) {
            Peer peer;
            // Byte 5 of the packet is the author slot, the same offset the uplink and relay paths
            // check.
            byte slot=packet[5];
            // Drops echoes of this client's own signals, signals from unknown slots and signals
            // from unadmitted identities. Accepted signals are stored against this client's floor.
            if(slot==mySlot||ClientRecoveryBlocked||!ClientFloorEstablished()||!remotePlayers.TryGetValue((int)slot,out peer)||!RemoteIdentityAdmitted(slot,currentEnvelopeBinding,peer))return;
            coopSignals.Store(CoopSignalWire.ReadValidated(packet),myFloor,Time.unscaledTime,false);
        }
        private bool CoopSignalPeerOnFloor(Peer peer) {
            Peer remote;
            // A peer counts as on the floor only with a positive slot, lastRx below 8, an admitted
            // identity, a known position and the same floor as the host.
            return peer.assignedSlot>0&&peer.lastRx<8f&&remotePlayers.TryGetValue(peer.assignedSlot,out remote)&&RemoteIdentityAdmitted(peer.assignedSlot,peer.originBinding,remote)&&remote.hasPos&&remote.floor==hostFloorCounter;
        }
        private void HandleCoopSignalUplink(byte[] packet, Peer connection) {
            // The slot byte must match the sender's assigned slot and the envelope binding must
            // match the sender's origin. The host floor must also be loaded.
            if(packet[5]!=connection.assignedSlot||currentEnvelopeBinding!=connection.originBinding||hostFloorLoading||!CoopSignalPeerOnFloor(connection))return;
            // A signal is relayed only when the host's store accepts it, so a rejected signal goes
            // no further.
            if(coopSignals.Store(CoopSignalWire.ReadValidated(packet),hostFloorCounter,Time.unscaledTime,true))RelayCoopSignal(packet,connection.originBinding);
        }
        private void RelayCoopSignal(byte[] packet, uint authorBinding) {
            // The floor counter is cut to 16 bits for the wrapper. The author slot is skipped, so
            // the author gets no echo.
            byte[] wrapped=WrapPoseForOrigin(packet,(ushort)hostFloorCounter,authorBinding);
            foreach(Peer peer in peers.Values)
                if(peer.assignedSlot!=packet[5]&&CoopSignalPeerOnFloor(peer))SendTo(wrapped,peer.handle);
        }

        /// <summary>
        /// Wraps the (Vector2, bool) overload of ForceDeath with the prefix and postfix below.
        /// </summary>
        private void InstallCorpsePresentationHooks(Harmony harmony) {
            harmony.Patch(AccessTools.Method(typeof(AIActor),"ForceDeath",new Type[]{typeof(Vector2),typeof(bool)}),new HarmonyMethod(typeof(EtgMultiplayerPlugin),"NativeCorpsePolicyPrefix"),new HarmonyMethod(typeof(EtgMultiplayerPlugin),"NativeCorpsePolicyPostfix"));
        }
        /// <summary>
        /// On the host only, records allowCorpse and the final damage direction on a
        /// NativeCorpsePolicy component, reusing one if it is already there.
        /// CaptureCorpsePresentation reads them later.
        /// </summary>
        public static void NativeCorpsePolicyPrefix(AIActor __instance, Vector2 finalDamageDirection, bool allowCorpse) {
            EtgMultiplayerPlugin core=Instance;if(core==null||!core.hosting||core.IsClient||__instance==null)return;NativeCorpsePolicy p=__instance.GetComponent<NativeCorpsePolicy>();if(p==null)p=__instance.gameObject.AddComponent<NativeCorpsePolicy>();p.allowCorpse=allowCorpse;p.direction=finalDamageDirection;
        }
        public static void NativeCorpsePolicyPostfix(AIActor __instance, bool allowCorpse) {
            // Only deaths that refused a corpse are captured here, through the actor's
            // healthHaver.
            EtgMultiplayerPlugin core=Instance;if(allowCorpse||core==null||!core.hosting||core.IsClient||__instance==null)return;
            core.CaptureFinalizedDeath(((BraveBehaviour)__instance).healthHaver);
        }

        private static void CaptureCorpsePresentation(AIActor actor, ref EnemyDeathDescriptor death) {
            // Absence of this component means the native path allowed its corpse.
            NativeCorpsePolicy native = actor.GetComponent<NativeCorpsePolicy>();
            // Flag 8 marks a Black Phantom corpse death; PresentBlackPhantomDeath reacts to it. It
            // is not set for variant 4 or when the native path refused the corpse.
            if (actor.IsBlackPhantom && actor.CorpseObject != null &&
                !actor.IsFalling && !actor.StealthDeath) {
                if (native == null || native.allowCorpse) { if (death.variant != 4) death.flags|=8; }
            }
            // The direction recorded by the prefix is preferred over the health holder's last
            // damage direction. A zero direction sets flag 32.
            Vector2 death_direction=native!=null?native.direction:actor.healthHaver.lastIncurredDamageDirection;
            if(death_direction==Vector2.zero) death.flags|=32;
            // Active effects are checked only when bit 1 of tintFlags is set. The first effect
            // with a death tint sets flag 16.
            if((death.tintFlags&1)==0) return;
            List<GameActorEffect> effects=(List<GameActorEffect>)CorpseActiveEffects.GetValue(actor);
            foreach(GameActorEffect effect in effects) if(effect.AppliesDeathTint) { death.flags|=16; break; }
        }
        private void PresentBlackPhantomDeath(AIActor actor,EnemyDeathDescriptor? descriptor) {
            // Does nothing unless the descriptor exists and carries flag 8.
            if(descriptor==null||(descriptor.Value.flags&8)==0)return;
            if(GameManager.Options.ShaderQuality!=GameOptions.GenericHighMedLowOption.LOW&&GameManager.Options.ShaderQuality!=GameOptions.GenericHighMedLowOption.VERY_LOW&&actor.sprite!=null) {
                // Smoke is spawned only above LOW and VERY_LOW shader quality. Each side of the
                // sprite box is inset by 15%, and the count is ceil(40 × area). For example, a 2 ×
                // 1.5 box becomes 1.4 × 1.05, which gives 59 particles.
                Vector3 min=actor.sprite.WorldBottomLeft.ToVector3ZisY(0f),max=actor.sprite.WorldTopRight.ToVector3ZisY(0f);Vector3 inset=(max-min)*0.15f;min+=inset;max-=inset;int count=Mathf.CeilToInt(40f*(max.x-min.x)*(max.y-min.y));
                GlobalSparksDoer.DoRandomParticleBurst(count,min,max,Vector3.up/2f,120f,0.2f,default(float?),UnityEngine.Random.Range(1f,1.65f),default(Color?),GlobalSparksDoer.SparksType.BLACK_PHANTOM_SMOKE);
            }
            // The death VFX plays at every shader quality.
            actor.PlayEffectOnActor(ResourceCache.Acquire("Global VFX/VFX_BlackPhantomDeath") as GameObject,Vector3.zero,false,false,false);
        }

        private void NoteCorpseClaim(ushort entityId, Vector2 at) {
            // Skips entities that already have a bound corpse. Any older claim for the same entity
            // is replaced, so each entity has at most one claim, which expires 8 s later in
            // unscaled time.
            if(corpseObjectByEntity.ContainsKey(entityId))return;RememberNativeCorpseOwner(entityId);
            for(int i=corpseClaims.Count-1;i>=0;i--)if(corpseClaims[i].entityId==entityId)corpseClaims.RemoveAt(i);
            CorpseClaim c=new CorpseClaim();c.entityId=entityId;c.at=at;c.expireAt=Time.unscaledTime+8f;corpseClaims.Add(c);
        }
        private void RegisterCorpseFollower(int entityId, GameObject corpse) {
            // IDs outside 0..TrapOwnerFamily are ignored. A new registration replaces any earlier
            // follower for the same ID and resets its aligned position and time.
            if(corpse==null||entityId<0||entityId>TrapOwnerFamily)return;
            corpseFollowers[entityId]=new CorpseFollower{body=corpse,debris=corpse.GetComponent<DebrisObject>()};
            corpseFollowerAligned[entityId]=corpse.transform.position;corpseFollowerAlignedAt[entityId]=Time.unscaledTime;
            RegisterGullOutroReplica(entityId,corpse);
        }
        /// <summary>
        /// Clears only the follower and kick tables; corpse bindings stay.
        /// </summary>
        private void ReleaseCorpseFollowers() { corpseFollowers.Clear();corpseLastSample.Clear();corpseFollowerAligned.Clear();corpseFollowerAlignedAt.Clear();corpseFollowerReportedAt.Clear();corpseFollowerLastPos.Clear();corpseKickPeak.Clear();corpseKickPeakUntil.Clear(); }
        /// <summary>
        /// Clears claims, bindings, removal queues and the journal, and logs the reason.
        /// </summary>
        private void ResetCorpseState(string reason) {
            ResetNativeCorpseCapture(); ClearGullOutro();
            corpseClaims.Clear();corpseEntityByInstance.Clear();corpseBoundObjects.Clear();corpseObjectByEntity.Clear();corpseKickLastApplied.Clear();corpseKickLastAppliedAt.Clear();
            corpseRemovals.Clear();corpseRemovalJournal.Clear();corpseRemovalResendTimer=0f;
            corpseScan.Clear();corpseScanInstances.Clear();
            corpseDyingLastSample.Clear();
            ReleaseCorpseFollowers();LogBoth("corpse sync state reset ("+reason+")");
        }
        private void TickCorpseSync(float dt) {
            PruneNativeCorpseOwners();
            // With no session, state is reset only if some is left, so the reset and its log run
            // once rather than every frame.
            if (!sessionStarted) { if(corpseClaims.Count>0||corpseEntityByInstance.Count>0||corpseBoundObjects.Count>0||corpseFollowers.Count>0||corpseRemovals.Count>0||corpseRemovalJournal.Count>0) ResetCorpseState("session not started"); return; }
            if (!hosting) {TickCorpseKickReports(dt);return;} // guest only reports kicks; corpses follow the host
            // The host runs a full pass every 0.1 s or more. Frames in between send only
            // dying-body positions.
            corpseSendTimer += dt;
            if (corpseSendTimer < 0.1f) { SendDyingBodyPositions(); return; }
            corpseSendTimer = 0f;
            // The scan is refreshed only when claims or bindings need it.
            if (corpseClaims.Count > 0 || corpseBoundObjects.Count > 0) FillCorpseScan();
            // First match each pending ID to a nearby true corpse...
            for (int i = corpseClaims.Count - 1; i >= 0; i--) {
                CorpseClaim cl = corpseClaims[i];
                if (Time.unscaledTime > cl.expireAt) { corpseClaims.RemoveAt(i); continue; }
                // Entities whose corpse is owned natively are not rebound here.
                if (nativeCorpseOwners.ContainsKey(cl.entityId)) continue;
                for (int s = 0; s < corpseScan.Count; s++) {
                    GameObject go = corpseScan[s]; int id = go.GetInstanceID(); if (corpseEntityByInstance.ContainsKey(id)) continue;
                    DebrisObject d = go.GetComponent<DebrisObject>(); if (d == null || !d.IsCorpse) continue;
                    // A claim binds to the first unbound corpse debris within 1 unit, because a
                    // squared distance above 1 is rejected. The binding is stored by instance and
                    // by entity.
                    Vector2 dv = (Vector2)go.transform.position - cl.at; if (dv.sqrMagnitude > 1f) continue;
                    corpseEntityByInstance[id] = cl.entityId; corpseBoundObjects[id] = go; corpseObjectByEntity[cl.entityId] = go; RegisterGullOutroSource(cl.entityId,go);
                    corpseClaims.RemoveAt(i); corpseClaimsBound++; break;
                }
            }
            // ...then reap this host's dematerialised persistent corpses.
            if (corpseBoundObjects.Count > 0) {
                // Removals go through a scratch list so the dictionary is not changed while it is
                // being enumerated. A bound corpse is reaped once it is destroyed or missing from
                // this pass's scan.
                corpseRemoveScratch.Clear();
                foreach (KeyValuePair<int, GameObject> kv in corpseBoundObjects)
                    if (kv.Value == null || !corpseScanInstances.Contains(kv.Key)) corpseRemoveScratch.Add(kv.Key);
                for (int i = 0; i < corpseRemoveScratch.Count; i++) {
                    int inst = corpseRemoveScratch[i];
                    ushort entityId;
                    if (corpseEntityByInstance.TryGetValue(inst, out entityId)) {
                        // The removal is queued for immediate sending and written to the journal
                        // once per entity for later resends.
                        corpseRemovals.Add(entityId);
                        corpseObjectByEntity.Remove(entityId);
                        bool journaled=false;
                        for(int ji=0;ji<corpseRemovalJournal.Count;ji++)if(corpseRemovalJournal[ji].entityId==entityId){journaled=true;break;}
                        if(!journaled){ CorpseRemoval tomb=new CorpseRemoval();tomb.entityId=entityId;tomb.firstSentAt=Time.unscaledTime;corpseRemovalJournal.Add(tomb); }
                        corpseEntityByInstance.Remove(inst);
                    }
                    // The binding and the last sample are dropped even when no entity ID maps to
                    // the instance.
                    corpseBoundObjects.Remove(inst); corpseLastSample.Remove(inst);
                }
            }
            SendDyingBodyPositions();
            // The resend timer adds a fixed 0.1 per pass, so resends happen every 20 full passes
            // however long the frames take.
            SendCorpseRemovals(); corpseRemovalResendTimer += 0.1f;
            if (corpseRemovalResendTimer >= 2f) { corpseRemovalResendTimer = 0f; ResendCorpseRemovals(); }
            // Entries start at byte 8, 6 bytes each: entity ID, quantised x and quantised y as
            // 16-bit values.
            byte[] packet=corpseStateScratch; int cs = 0;
            try {
        // Tracked finished corpses.
        List<GameObject> corpses=StaticReferenceManager.AllCorpses;
        // Only corpses bound to an entity are sent.
        for (int i=0;i<corpses.Count;i++){ GameObject go=corpses[i]; if (go==null) continue; int instanceId=go.GetInstanceID(); ushort entityId; if(!corpseEntityByInstance.TryGetValue(instanceId,out entityId)) continue;
          Vector2 pos=go.transform.position; Vector2 prev; bool changed=!corpseLastSample.TryGetValue(instanceId,out prev)||(pos-prev).sqrMagnitude>0.0004f;
          // A move of 0.02 units or less (0.0004 squared) is skipped. At the send limit the full
          // packet is flushed and the loop stops, so the rest wait for the next pass. The corpse
          // that hit the limit keeps its old sample and counts as changed next time.
          if(!changed){corpseSamplesSkipped++;continue;} if (cs>=CorpseStateSendLimit){SendCorpseStatePacket(cs);cs=0;break;}
          int o=8+cs*6;ProjectileWire.WriteUInt16(packet,o,entityId);ProjectileWire.WriteUInt16(packet,o+2,(ushort)QuantiseCorpsePosition(pos.x));ProjectileWire.WriteUInt16(packet,o+4,(ushort)QuantiseCorpsePosition(pos.y));
          corpseLastSample[instanceId]=pos;cs++;corpseSamplesSent++;
        }
            } catch(Exception) {} if(cs>0)SendCorpseStatePacket(cs);
        }

        // Sends the changed positions of host actors that are still dying, as entity-tagged quantised triples.
        private void SendDyingBodyPositions() {
            // Shares corpseStateScratch with the corpse loop. Unlike that loop, it flushes at the
            // limit and carries on, so every changed dying body is sent in this call. Entities
            // with a bound corpse are skipped.
            byte[] packet=corpseStateScratch; int cs=0;
            foreach(KeyValuePair<ushort,EnemyVfxDyingBody> kv in enemyVfxDying) {
                // Once a corpse is bound to this entity, the corpse snapshot carries it.
                AIActor actor=kv.Value!=null?kv.Value.actor:null;
                if(actor==null||actor.transform==null||corpseObjectByEntity.ContainsKey(kv.Key)) continue;
                ushort entityId=kv.Key;Vector2 pos=actor.transform.position;Vector2 prev;
                bool changed=!corpseDyingLastSample.TryGetValue(entityId,out prev)||(pos-prev).sqrMagnitude>0.0004f;if(!changed)continue;
                if(cs>=CorpseStateSendLimit){SendCorpseStatePacket(cs);cs=0;}
                int o=8+cs*6;ProjectileWire.WriteUInt16(packet,o,entityId);ProjectileWire.WriteUInt16(packet,o+2,(ushort)QuantiseCorpsePosition(pos.x));ProjectileWire.WriteUInt16(packet,o+4,(ushort)QuantiseCorpsePosition(pos.y));
                corpseDyingLastSample[entityId]=pos;cs++;corpseDyingSamplesSent++;
            }
            if(cs>0)SendCorpseStatePacket(cs);
        }

        private void FillCorpseScan() {
            // Both scan collections are rebuilt together. An exception leaves them partly filled.
            corpseScan.Clear();corpseScanInstances.Clear();
            try{ List<GameObject> corpses=StaticReferenceManager.AllCorpses;for(int i=0;i<corpses.Count;i++)if(corpses[i]!=null){corpseScan.Add(corpses[i]);corpseScanInstances.Add(corpses[i].GetInstanceID());} } catch(Exception) { }
        }
        private void SendCorpseRemovals() {
            if(corpseRemovals.Count==0)return;
            // Each queued ID is sent once, and the queue is cleared afterwards.
            corpseRemovalsSent+=SendCorpseRemovalIds(corpseRemovals);corpseRemovals.Clear();
        }
        private void ResendCorpseRemovals() {
            if(corpseRemovalJournal.Count==0)return;float now=Time.unscaledTime;corpseRemoveIdScratch.Clear();
            // Walks backward so it can remove journal entries older than
            // CorpseRemovalTombstoneSeconds. Every younger entry is sent again, so a removal
            // repeats about every 2 s until its tombstone ages out.
            for(int i=corpseRemovalJournal.Count-1;i>=0;i--) {
                if(now-corpseRemovalJournal[i].firstSentAt>CorpseRemovalTombstoneSeconds){corpseRemovalJournal.RemoveAt(i);continue;}
                corpseRemoveIdScratch.Add(corpseRemovalJournal[i].entityId);
            }
            if(corpseRemoveIdScratch.Count==0)return;corpseRemovalsResent+=SendCorpseRemovalIds(corpseRemoveIdScratch);
        }
    }
}
