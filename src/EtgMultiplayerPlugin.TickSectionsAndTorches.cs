/*
 * Measures per-section tick cost and heap growth for a profiling log, checks a range of world
 * packet opcodes, and syncs torch lit state between host and clients. Profiling code calls
 * TickSectionBegin and TickSectionEnd around each section to fill fixed slot arrays;
 * ReportTickSections turns them into log lines, and ResetTickSectionWindow clears them for the
 * next window. For torches, Harmony hooks record each torch and intercept projectile hits. Clients
 * send hit requests; the host applies them, publishes revisioned TorchEvent states, and resends
 * them on a budgeted round-robin. Clients keep reapplying the last accepted state each tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BepInEx.BaseUnityPlugin {
        static readonly bool tickSectionAllocEnabled;
        static readonly string[] preTickSectionNames;
        static readonly string[] tickSectionNames;
        /// <summary>
        /// One entry per slot for 44 slots: 0-13 are session sections, 14-35 tail sections, 36-42
        /// pre-tick sections and 43 a nested section. The histogram holds 96 buckets of 0.25 ms per
        /// slot, starting at slot*96.
        /// </summary>
        long[] tickSectionSamples=new long[44],tickSectionTicks=new long[44],tickSectionMaxTicks=new long[44],tickSectionHistogram=new long[44*96];
        /// <summary>
        /// Heap deltas per slot: summed positive growth, signed net, and a count of calls whose
        /// heap shrank.
        /// </summary>
        long[] tickSectionHeapPositive=new long[44],tickSectionHeapSigned=new long[44],tickSectionHeapNegativeCalls=new long[44];
        /// <summary>
        /// Time spent reading the heap and the number of reads, so the cost of probing can be
        /// reported apart from section time.
        /// </summary>
        long tickSectionHeapStart,tickSectionHeapProbeTicks,tickSectionHeapReads;
        /// <summary>
        /// Frame counters for dividing heap totals into per-frame figures; -1 means no heap read
        /// yet in this window.
        /// </summary>
        int tickSectionHeapFirstFrame=-1,tickSectionHeapLastFrame=-1;
        long tickSectionHeapFrames;
        /// <summary>
        /// Detail lines are charged against this budget. The running count is not cleared by
        /// ResetTickSectionWindow, so once it is used up, later windows log only their summary
        /// line.
        /// </summary>
        static readonly int tickSectionDetailLineBudget;
        long tickSectionDetailLines;
        /// <summary>
        /// Reused for each log line so a report builds no fresh builder per line.
        /// </summary>
        readonly StringBuilder tickSectionLine=new StringBuilder(192);
        static readonly bool worldTickSectionEnabled;
        /// <summary>
        /// Eighteen world tick slots using the same 96-bucket layout; they are only cleared here.
        /// </summary>
        long[] worldTickSamples=new long[18],worldTickTicks=new long[18],worldTickMaxTicks=new long[18],worldTickHistogram=new long[18*96];
        /// <summary>
        /// Position in torchBindings where ResendTorchStates resumes, so resends rotate across
        /// calls.
        /// </summary>
        int torchResendCursor;
        static readonly FieldInfo torchLitField;
        static readonly MethodInfo torchCollision;
        /// <summary>
        /// Last accepted TorchEvent per torch id. The host derives revisions from it; clients use
        /// it to drop stale packets and to reapply state every tick.
        /// </summary>
        readonly Dictionary<int,TorchEvent> torchStates=new Dictionary<int,TorchEvent>();
        /// <summary>
        /// Returns the start stamp to pass to TickSectionEnd, or 0 when profiling is off. When heap
        /// tracking is on, the stamp is taken after the heap read, so the read itself is not
        /// counted as section time.
        /// </summary>
        long TickSectionBegin(out long heapStart){
            heapStart=0;
            if(profileEnabled&&tickSectionAllocEnabled){
                long beforeHeap=profileClock.ElapsedTicks;
                heapStart=GC.GetTotalMemory(false);
                long afterHeap=profileClock.ElapsedTicks;
                tickSectionHeapProbeTicks+=afterHeap-beforeHeap;
                tickSectionHeapReads++;
                if(tickSectionHeapFirstFrame<0)tickSectionHeapFirstFrame=UnityEngine.Time.frameCount;
                // Counts each distinct Unity frame only once, however many sections begin in it.
                if(tickSectionHeapLastFrame!=UnityEngine.Time.frameCount){
                    tickSectionHeapLastFrame=UnityEngine.Time.frameCount;
                    tickSectionHeapFrames++;
                }
                return afterHeap;
            }
            return profileEnabled?profileClock.ElapsedTicks:0;
        }
        void TickSectionEnd(int slot,long startTicks) {
            TickSectionEnd(slot,startTicks,tickSectionHeapStart);
        }
        /// <summary>
        /// Pre-tick slots (36 and up) are only recorded while heap tracking is on. The stamp is
        /// taken before the closing heap read, which keeps the probe out of the elapsed time.
        /// </summary>
        void TickSectionEnd(int slot,long startTicks,long heapStart) {
            if(!profileEnabled||slot>=36&&!tickSectionAllocEnabled)return;
            long now=profileClock.ElapsedTicks;
            if(slot<0||slot>=44)return;
            if(tickSectionAllocEnabled){
                long heapEnd=GC.GetTotalMemory(false);
                tickSectionHeapProbeTicks+=profileClock.ElapsedTicks-now;
                tickSectionHeapReads++;
                long net=heapEnd-heapStart;
                tickSectionHeapSigned[slot]+=net;
                if(net<0)tickSectionHeapNegativeCalls[slot]++;
                else tickSectionHeapPositive[slot]+=net;
            }
            // A negative span is clamped to 0 before it is summed.
            long elapsed=now-startTicks;
            if(elapsed<0)elapsed=0;
            tickSectionSamples[slot]++; tickSectionTicks[slot]+=elapsed;
            if(elapsed>tickSectionMaxTicks[slot])tickSectionMaxTicks[slot]=elapsed;
            // Buckets are 0.25 ms wide. For example, 1.3 ms gives 5.2 and lands in bucket 5, while
            // 30 ms gives 120 and is clamped into bucket 95, which gathers every time of 23.75 ms
            // or more.
            int bucket=(int)(TickSectionMs(elapsed)/0.25);
            if(bucket<0)bucket=0;if(bucket>=96)bucket=95;
            tickSectionHistogram[(slot*96)+bucket]++;
        }
        double TickSectionMs(long ticks) => ProfileSeconds(ticks)*1000d;
        /// <summary>
        /// Walks the slot's histogram until the running count reaches ceil(n*quantile) and returns
        /// that bucket's lower edge. With n=10 and quantile 0.95 the target is 10, so the result is
        /// the edge of the bucket holding the slowest sample. An empty slot gives 0. If the target
        /// is never reached the result is 23.75, the lower edge of the last bucket.
        /// </summary>
        double TickSectionQuantile(int slot,double quantile) {
            long n=tickSectionSamples[slot]; if(n<=0)return 0;
            long target=(long)Math.Ceiling(n*quantile),seen=0; int o=slot*96;
            for(int i=0;i<96;i++){ seen+=tickSectionHistogram[o+i]; if(seen>=target)return i*0.25; }
            return 24-0.25;
        }
        /// <summary>
        /// Logs one summary line, then per-slot detail lines while the detail budget allows. Totals
        /// cover only slots 0-35; pre-tick and nested slots appear only in the heap figures and
        /// their own lines.
        /// </summary>
        void ReportTickSections(double window) {
            if(!profileEnabled)return;
            long sessionTicks=0,tailTicks=0,sum=0,maximum=0; int active=0,maximumSlot=-1;
            for(int i=0;i<36;i++){
                long value=tickSectionTicks[i];
                if(i<14)sessionTicks+=value;
                else tailTicks+=value;
                if(tickSectionSamples[i]>0)active++;
                // The worst slot is the one with the largest total ticks, not the largest average.
                // The first slot is taken even when it is 0.
                if(maximumSlot<0||value>maximum){maximum=value;maximumSlot=i;}
            }
            // The sum of all session and tail section time; each slot's share is a percentage of
            // this.
            long overlap=sessionTicks+tailTicks;
            double session=TickSectionMs(sessionTicks),tail=TickSectionMs(tailTicks);
            double sessionPhase=TickSectionPhaseMs("session"),tailPhase=TickSectionPhaseMs("tail");
            // A full detail block costs 37 lines, plus 8 (seven pre-tick slots and the nested
            // slot) with heap tracking. The block is skipped whole rather than cut short.
            bool emitDetail=tickSectionDetailLines+37+(tickSectionAllocEnabled?8:0)<=tickSectionDetailLineBudget;
            tickSectionLine.Length=0;
            tickSectionLine.Append("TICKS window=").Append(window.ToString("0.0",CultureInfo.InvariantCulture)).Append('s')
                .Append(" role=").Append(IsClient?"client":"host")
                .Append(" frames=").Append(profileFrames)
                .Append(" detail=").Append(emitDetail?"on":"off")
                .Append(" sessTick=").Append(session.ToString("0.0",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" tailTick=").Append(tail.ToString("0.0",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" sessPhase=").Append(sessionPhase.ToString("0.0",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" tailPhase=").Append(tailPhase.ToString("0.0",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" residual=").Append((sessionPhase+tailPhase-session-tail).ToString("0.0",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" active=").Append(active).Append('/').Append(36);
            if(maximumSlot>=0&&tickSectionSamples[maximumSlot]>0&&tickSectionNames[maximumSlot]!=null) {
                tickSectionLine.Append(" worst=").Append(tickSectionNames[maximumSlot])
                    .Append(" avg=").Append((TickSectionMs(tickSectionTicks[maximumSlot])/tickSectionSamples[maximumSlot]).ToString("0.000",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" share=").Append((overlap>0?tickSectionTicks[maximumSlot]*100d/overlap:0).ToString("0.0",CultureInfo.InvariantCulture)).Append('%');
            }
            if(tickSectionAllocEnabled) {
                long positive=0,net=0,negativeCalls=0,heapCalls=0,preTicks=0;
                int worstHeap=0;
                // Slot 43 is left out of these sums and of netWorst. It is reported only on its
                // own nested line.
                for(int slot=0;slot<43;slot++) {
                    positive+=tickSectionHeapPositive[slot];
                    net+=tickSectionHeapSigned[slot];
                    negativeCalls+=tickSectionHeapNegativeCalls[slot];
                    heapCalls+=tickSectionSamples[slot];
                    // worstHeap starts at slot 0, so slot 0 is named when no slot grew the heap.
                    if(tickSectionHeapPositive[slot]>tickSectionHeapPositive[worstHeap])worstHeap=slot;
                    if(slot>=36)preTicks+=tickSectionTicks[slot];
                }
                // Dividing by 1 when no heap frame was counted avoids a division by zero.
                double divisor=tickSectionHeapFrames>0?tickSectionHeapFrames:1;
                tickSectionLine.Append(" heap=net-used")
                    .Append(" t=").Append(UnityEngine.Time.realtimeSinceStartup.ToString("0.000",CultureInfo.InvariantCulture))
                    .Append(" firstFrame=").Append(tickSectionHeapFirstFrame)
                    .Append(" frame=").Append(UnityEngine.Time.frameCount)
                    .Append(" preTick=").Append(TickSectionMs(preTicks).ToString("0.0",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" netPosKB/f=").Append((positive/1024d/divisor).ToString("0.000",CultureInfo.InvariantCulture))
                    .Append(" netKB/f=").Append((net/1024d/divisor).ToString("0.000",CultureInfo.InvariantCulture))
                    .Append(" negCalls=").Append(negativeCalls)
                    .Append(" heapFrames=").Append(tickSectionHeapFrames)
                    .Append(" heapCalls=").Append(heapCalls)
                    .Append(" nestedCalls=").Append(tickSectionSamples[43])
                    .Append(" heapReads=").Append(tickSectionHeapReads)
                    .Append(" heapProbeMs=").Append(TickSectionMs(tickSectionHeapProbeTicks).ToString("0.000",CultureInfo.InvariantCulture))
                    .Append(" netWorst=").Append(worstHeap<36?tickSectionNames[worstHeap]:preTickSectionNames[worstHeap-36]);
            }
            LogBoth(tickSectionLine.ToString());
            if(!emitDetail)return;
            // The charge is a flat 37 even when some section names are null and their lines are
            // skipped.
            tickSectionDetailLines+=37;
            for(int i=0;i<36;i++) if(tickSectionNames[i]!=null){
                long n=tickSectionSamples[i];
                double avg=n>0?TickSectionMs(tickSectionTicks[i])/n:0,share=overlap>0?tickSectionTicks[i]*100d/overlap:0;
                tickSectionLine.Length=0;
                tickSectionLine.Append("TICKS   ").Append(tickSectionNames[i]).Append(" n=").Append(n)
                    .Append(" p50=").Append(TickSectionQuantile(i,0.5).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" p95=").Append(TickSectionQuantile(i,0.95).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" max=").Append(TickSectionMs(tickSectionMaxTicks[i]).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" avg=").Append(avg.ToString("0.000",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" share=").Append(share.ToString("0.0",CultureInfo.InvariantCulture)).Append('%');
                if(tickSectionAllocEnabled)AppendTickSectionHeap(i);
                LogBoth(tickSectionLine.ToString());
            }
            if(!tickSectionAllocEnabled)return;
            tickSectionDetailLines+=8;
            for(int slot=36;slot<43;slot++) {
                long n=tickSectionSamples[slot];
                tickSectionLine.Length=0;
                tickSectionLine.Append("TICKS   ").Append(preTickSectionNames[slot-36]).Append(" n=").Append(n)
                    .Append(" p50=").Append(TickSectionQuantile(slot,0.5).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" p95=").Append(TickSectionQuantile(slot,0.95).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" max=").Append(TickSectionMs(tickSectionMaxTicks[slot]).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" avg=").Append((n>0?TickSectionMs(tickSectionTicks[slot])/n:0).ToString("0.000",CultureInfo.InvariantCulture)).Append("ms")
                    .Append(" scope=pre");
                AppendTickSectionHeap(slot);
                LogBoth(tickSectionLine.ToString());
            }
            tickSectionLine.Length=0;
            tickSectionLine.Append("TICKS   nested:CheckpointLayoutHash n=").Append(tickSectionSamples[43])
                .Append(" p50=").Append(TickSectionQuantile(43,0.5).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" p95=").Append(TickSectionQuantile(43,0.95).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" max=").Append(TickSectionMs(tickSectionMaxTicks[43]).ToString("0.00",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" avg=").Append((tickSectionSamples[43]>0?TickSectionMs(tickSectionTicks[43])/tickSectionSamples[43]:0).ToString("0.000",CultureInfo.InvariantCulture)).Append("ms")
                .Append(" scope=nested parent=sess:TickSession");
            AppendTickSectionHeap(43);
            LogBoth(tickSectionLine.ToString());
        }
        /// <summary>
        /// Divides by 1 instead of 0 when there are no calls or frames, so empty slots print zeros.
        /// </summary>
        void AppendTickSectionHeap(int slot) {
            double calls=tickSectionSamples[slot]>0?tickSectionSamples[slot]:1;
            double divisor=tickSectionHeapFrames>0?tickSectionHeapFrames:1;
            tickSectionLine.Append(" netPosKB/call=").Append((tickSectionHeapPositive[slot]/1024d/calls).ToString("0.000",CultureInfo.InvariantCulture))
                .Append(" netPosKB/f=").Append((tickSectionHeapPositive[slot]/1024d/divisor).ToString("0.000",CultureInfo.InvariantCulture))
                .Append(" netKB/f=").Append((tickSectionHeapSigned[slot]/1024d/divisor).ToString("0.000",CultureInfo.InvariantCulture))
                .Append(" negCalls=").Append(tickSectionHeapNegativeCalls[slot]);
        }
        /// <summary>
        /// profileTotals holds seconds; a missing phase counts as 0 ms.
        /// </summary>
        double TickSectionPhaseMs(string phase) { double s; return profileTotals.TryGetValue(phase,out s)?s*1000:0; }
        /// <summary>
        /// Clears per-window counters only; tickSectionDetailLines and tickSectionHeapStart carry
        /// over.
        /// </summary>
        void ResetTickSectionWindow() {
            for(int i=0;i<44;i++){tickSectionSamples[i]=0;tickSectionTicks[i]=0;tickSectionMaxTicks[i]=0;tickSectionHeapPositive[i]=0;tickSectionHeapSigned[i]=0;tickSectionHeapNegativeCalls[i]=0;}
            tickSectionHeapProbeTicks=0;tickSectionHeapReads=0;
            tickSectionHeapFirstFrame=-1;tickSectionHeapLastFrame=-1;tickSectionHeapFrames=0;
            Array.Clear(tickSectionHistogram,0,tickSectionHistogram.Length);
            if(worldTickSectionEnabled){
                for(int i=0;i<18;i++){worldTickSamples[i]=0;worldTickTicks[i]=0;worldTickMaxTicks[i]=0;}
                Array.Clear(worldTickHistogram,0,worldTickHistogram.Length);
            }
        }
        /// <summary>
        /// Returns true when the opcode is one of those listed, with valid giving the payload check
        /// result. For any other opcode it returns false and sets valid to false, so callers can
        /// tell an unknown opcode from a bad payload.
        /// </summary>
        static bool TryValidateTopWorldRange(byte[] data,int offset,int length,byte opcode,out bool valid) {
            PacketSlice slice=new PacketSlice(data,offset,length);byte checkedOpcode=opcode;
            switch(checkedOpcode){
                // This opcode is accepted on exact length alone.
                case 224: valid=length==32;return true;
                case 225: valid=PlayerArmorDropWire.ValidSlice(slice,WireRevision);return true;
                case 229: case 230: valid=HuntProgressPacketValidSlice(slice);return true;
                case 231: case 232: valid=EnemyKillProgressPacketValidSlice(slice);return true;
                case 233: case 234: valid=BossFlagProgressPacketValidSlice(slice);return true;
                // The byte at index 5 of the slice picks which of the two wire checks applies.
                case 236: valid=slice[5]==5?ChallengePlaceableWire.ValidSlice(slice,WireRevision):ChallengeRoomWire.IsValidSlice(slice);return true;
                case 237: valid=AdrenalineWire.ValidSlice(slice,WireRevision);return true;
                case 238: valid=ChallengeCircleWire.IsShapeValidSlice(slice);return true;
                case 239: valid=ChallengeFriendlyFireWire.IsCompleteSlice(slice,Magic,WireRevision);return true;
                case 240: valid=GunSoulResetWire.IsCompleteSlice(slice,WireRevision);return true;
                case 243: valid=FuselierTrapWire.ValidSlice(slice,WireRevision);return true;
                case 244: valid=BabyDragunWire.ValidRange(data,offset,length,WireRevision);return true;
                case 245: case 250: valid=PastSceneWire.ValidPacketRange(data,offset,length,WireRevision);return true;
                // Only the read's success matters; the decoded frame is discarded.
                case 246: valid=DoorLordSceneWire.TryReadSlice(slice,WireRevision,out DoorLordSceneWire.Frame torchPointFrame);return true;
                case 247: valid=HelicopterDeathWire.ValidSlice(slice,WireRevision);return true;
                case 249: valid=MinigameAuthorityWire.ValidSlice(slice,WireRevision);return true;
                case 251: valid=CoopPastDuelWire.IsCompleteSlice(slice,WireRevision);return true;
                case 252: valid=LichCosmicWire.ValidSlice(slice,WireRevision);return true;
                case 253: valid=ReinforcementVfxWire.ValidSlice(slice,WireRevision);return true;
                default: valid=false;return false;
            }
        }

        /// <summary>
        /// The prefix runs first; when it returns false the original body is skipped, so the
        /// transpiled rewrite only takes effect on hits the prefix lets through.
        /// </summary>
        void InstallTorchHooks(Harmony harmony) {
            harmony.Patch(AccessTools.Method(typeof(TorchController),"Start"),null,new HarmonyMethod(typeof(EtgMultiplayerPlugin),"TorchStartPostfix"),null,null,null);
            harmony.Patch(AccessTools.Method(typeof(TorchController),"OnEnterTrigger"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),"TorchTriggerPrefix"),null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),"TorchTriggerTranspiler"),null,null);
        }
        /// <summary>
        /// Records each torch once per dungeon, with its environment id and starting lit state, and
        /// sets its first resend 10 seconds out. The same torch seen again in a new dungeon gets a
        /// new binding.
        /// </summary>
        public static void TorchStartPostfix(TorchController __instance) {
            Dungeonator.Dungeon dungeon=GameManager.Instance.Dungeon;
            foreach(TorchBinding binding in torchBindings) if(binding.Torch==__instance&&binding.Dungeon==dungeon) return;
            torchBindings.Add(new TorchBinding{Torch=__instance,Dungeon=dungeon,Id=EnvironmentId(14,__instance),
                InitialLit=(bool)torchLitField.GetValue(__instance),ResendAt=UnityEngine.Time.unscaledTime+10f});
        }
        /// <summary>
        /// __2 is the original's third argument (the collision). The host runs the original for any
        /// projectile except shadow projectiles. A client never runs it: it only plays the spark
        /// for a lit torch and forwards hits made by its own primary player's projectiles to the
        /// host as requests.
        /// </summary>
        public static bool TorchTriggerPrefix(TorchController __instance,CollisionData __2) {
            EtgMultiplayerPlugin plugin=Instance;
            if(plugin==null||!plugin.sessionStarted)return true;
            SpeculativeRigidbody other=__2.OtherRigidbody;
            Projectile projectile=(bool)(UnityEngine.Object)other?other.projectile:null;
            if(!plugin.IsClient)return !IsShadowProjectile(projectile);
            if(!(bool)(UnityEngine.Object)projectile||!(bool)(UnityEngine.Object)__instance.specRigidbody)return false;
            // Preserve the visual/audio half of the native trigger, but suppress the native lighting body.
            if(__instance.m_isLit)__instance.sparkVfx.SpawnAtPosition(__instance.specRigidbody.UnitCenter,0f,null,null,null,null,false,null,null,false);
            if((bool)(UnityEngine.Object)projectile.Owner&&ReferenceEquals(projectile.Owner,GameManager.Instance.PrimaryPlayer))
                SubmitTorchCollision(__instance,projectile,true);
            return false;
        }

        /// <summary>
        /// Swaps each call to the native collision method for ObserveNativeTorchCollision. The
        /// stack already holds the torch and then the projectile, which matches the static method's
        /// parameter order. The opcode becomes Call because the replacement is static.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> TorchTriggerTranspiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions) {
            System.Reflection.MethodInfo replacement=HarmonyLib.AccessTools.Method(
                typeof(EtgMultiplayerPlugin),"ObserveNativeTorchCollision");
            foreach(HarmonyLib.CodeInstruction instruction in instructions) {
                if((instruction.opcode==System.Reflection.Emit.OpCodes.Call
                    ||instruction.opcode==System.Reflection.Emit.OpCodes.Callvirt)
                    &&object.Equals(instruction.operand,torchCollision)) {
                    instruction.opcode=System.Reflection.Emit.OpCodes.Call;
                    instruction.operand=replacement;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Runs the native collision by reflection and compares the lit field before and after.
        /// Only the host with a ready scene publishes, and only when the state actually flipped,
        /// using the projectile's last velocity.
        /// </summary>
        static void ObserveNativeTorchCollision(TorchController torch,Projectile projectile) {
            EtgMultiplayerPlugin plugin=Instance;
            bool before=(bool)torchLitField.GetValue(torch);
            torchCollision.Invoke(torch,new object[]{projectile});
            if(plugin!=null&&plugin.sessionStarted&&plugin.hosting&&plugin.EnvironmentSceneReady()
                &&before!=(bool)torchLitField.GetValue(torch)) plugin.PublishTorch(torch,projectile.LastVelocity,false);
        }
        /// <summary>
        /// Calls that are not trigger hits, made outside a client session, fall back to native
        /// handling. Otherwise the hit becomes a request to the host, sent only when the scene,
        /// transport and manual peer are all ready.
        /// </summary>
        public static void SubmitTorchCollision(TorchController torch,Projectile projectile,bool triggerHit=false) {
            EtgMultiplayerPlugin plugin=Instance;
            if(!triggerHit&&(plugin==null||!plugin.IsClient||!plugin.sessionStarted)) {
                ObserveNativeTorchCollision(torch,projectile);
                return;
            }
            if(plugin==null||!plugin.EnvironmentSceneReady()||!plugin.TransportReady||!plugin.HasManualPeer)return;
            // Hits that cannot change the lit state are dropped. The exception is a trigger hit on
            // a lit torch that deploys or ignites goop: that one is still sent so the host can
            // play those effects.
            if(!TorchCollisionCanChangeState(torch,projectile.damageTypes,triggerHit)
                &&(!triggerHit||!torch.m_isLit||(!torch.deployGoop&&!torch.igniteGoop)))return;
            // The request counter skips 0 when it wraps.
            uint revision=++plugin.environmentRequestCounter; if(revision==0)revision=++plugin.environmentRequestCounter;
            Vector3 position=torch.transform.position;
            TorchEvent value=new TorchEvent{Id=EnvironmentId(14,torch),Revision=revision,X=position.x,Y=position.y,
                DamageTypes=(int)projectile.damageTypes|(triggerHit?0:0x40000000),
                VelocityX=projectile.LastVelocity.x,VelocityY=projectile.LastVelocity.y,
                Slot=plugin.mySlot,Request=true};
            plugin.DispatchEnvironmentRequest(TorchWire.Build(value,WireRevision),value.Id,revision);
        }
        /// <summary>
        /// For trigger hits either outcome counts. Otherwise a lit torch can only be put out and an
        /// unlit one only relit. With anyProjectileBreaks set, any damage puts it out.
        /// </summary>
        static bool TorchCollisionCanChangeState(TorchController torch,CoreDamageTypes damage,bool triggerHit) {
            bool extinguishes=torch.anyProjectileBreaks||((int)damage&(int)CoreDamageTypes.Water)!=0;
            bool relights=torch.canBeRelit&&((int)damage&(int)CoreDamageTypes.Fire)!=0;
            if(triggerHit)return extinguishes||relights;
            if(!torch.m_isLit)return relights;
            return extinguishes;
        }
        /// <summary>
        /// The revision is one past the stored state, so a torch never published before starts at
        /// 1. A wrap to 0 is turned into 1.
        /// </summary>
        void PublishTorch(TorchController torch,Vector2 velocity,bool baseline=false) {
            int id=EnvironmentId(14,torch); TorchEvent previous; torchStates.TryGetValue(id,out previous);
            uint revision=previous.Revision+1; if(revision==0)revision=1;
            Vector3 position=torch.transform.position;
            TorchEvent value=new TorchEvent{Id=id,Revision=revision,X=position.x,Y=position.y,
                VelocityX=velocity.x,VelocityY=velocity.y,Lit=(bool)torchLitField.GetValue(torch)};
            torchStates[id]=value;
            foreach(TorchBinding binding in torchBindings) if(binding.Torch==torch&&binding.Dungeon==GameManager.Instance.Dungeon) {
                // Two extra immediate transports cover prompt loss; the slow cadence repairs later loss/join.
                binding.Repeats=baseline?0:2;binding.ResendAt=UnityEngine.Time.unscaledTime+(baseline?10f:.75f);break;}
            BroadcastWorldPacket(TorchWire.Build(value,WireRevision));
        }
        /// <summary>
        /// Host side of a client request. It returns 1 once a binding with the id is found in the
        /// current dungeon, whether or not the state changed, and returns 3 when none matches.
        /// </summary>
        byte ApplyTorchRequest(TorchEvent value) {
            bool environmentalDamage=(value.DamageTypes&0x40000000)!=0;
            foreach(TorchBinding binding in torchBindings) {
                TorchController torch=binding.Torch;
                if(torch==null||binding.Dungeon!=GameManager.Instance.Dungeon
                    ||binding.Id!=value.Id||!(bool)(UnityEngine.Object)torch.specRigidbody)continue;
                bool wasLit=(bool)torchLitField.GetValue(torch);
                if(wasLit&&!environmentalDamage) {
                    torch.sparkVfx.SpawnAtPosition(torch.specRigidbody.UnitCenter,0f,null,null,null,null,false,null,null,false);
                    if(torch.deployGoop)DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(torch.goopToDeploy)
                        .TimedAddGoopCircle(torch.specRigidbody.UnitBottomCenter,torch.goopRadius,.5f,false);
                    if(torch.igniteGoop){
                        Vector2 point=new Vector2(torch.specRigidbody.UnitCenter.x,torch.transform.position.y);
                        for(int goop=0;goop<StaticReferenceManager.AllGoops.Count;goop++)
                            StaticReferenceManager.AllGoops[goop].IgniteGoopCircle(point,torch.igniteRadius);
                    }
                }
                // The new state is decided from the damage types with the marker bit removed. Only
                // an actual change is applied locally and published to peers.
                CoreDamageTypes damage=(CoreDamageTypes)(value.DamageTypes&~0x40000000);
                bool extinguishes=((int)damage&(int)CoreDamageTypes.Water)!=0;
                bool relights=((int)damage&(int)CoreDamageTypes.Fire)!=0;
                bool nextLit=wasLit;
                if(wasLit&&(extinguishes||torch.anyProjectileBreaks))nextLit=false;
                else if(!wasLit&&torch.canBeRelit&&relights)nextLit=true;
                if(nextLit!=wasLit) {
                    Vector2 velocity=new Vector2(value.VelocityX,value.VelocityY);
                    TorchApply(torch,nextLit,velocity);PublishTorch(torch,velocity);
                }
                return 1;
            }
            return 3;
        }
        /// <summary>
        /// Clients accept only newer revisions. The signed difference handles wraparound: a
        /// previous revision of 4294967295 followed by 1 gives +2 and is accepted, while a repeat
        /// or older revision gives 0 or less and is dropped.
        /// </summary>
        void HandleTorchState(TorchEvent value) {
            if(value.Request)return;
            TorchEvent previous;
            if(torchStates.TryGetValue(value.Id,out previous)&&(int)(value.Revision-previous.Revision)<=0)return;
            torchStates[value.Id]=value;
            foreach(TorchBinding binding in torchBindings) if(binding.Torch!=null&&binding.Dungeon==GameManager.Instance.Dungeon
                &&binding.Id==value.Id) TorchApply(binding.Torch,value.Lit,new Vector2(value.VelocityX,value.VelocityY));
        }
        void TickTorches() {
            // Walks backwards so RemoveAt does not skip entries. Bindings from another dungeon are
            // removed. A destroyed torch is removed on clients, and on the host only if it has no
            // published state; otherwise it is kept so its state keeps being resent.
            for(int i=torchBindings.Count-1;i>=0;i--) {
                TorchBinding binding=torchBindings[i];
                if(binding.Dungeon!=GameManager.Instance.Dungeon||binding.Torch==null&&(IsClient||!torchStates.ContainsKey(binding.Id)))
                    {torchBindings.RemoveAt(i);continue;}
                if(binding.Torch==null)continue;
                TorchEvent saved;bool hasSaved=torchStates.TryGetValue(binding.Id,out saved);
                if(IsClient) {
                    // Clients reapply the saved state every tick, overriding any local change to
                    // the torch.
                    if(hasSaved)TorchApply(binding.Torch,saved.Lit,new Vector2(saved.VelocityX,saved.VelocityY));
                    continue;}
                if(!hosting)continue;
                bool currentLit=(bool)torchLitField.GetValue(binding.Torch);
                // Without a published state, the host compares against the lit state captured at
                // Start. When no start state exists either, it records the current one as the
                // baseline instead of publishing.
                bool changed=hasSaved?saved.Lit!=currentLit:(binding.InitialLit.HasValue&&binding.InitialLit.Value!=currentLit);
                if(changed)PublishTorch(binding.Torch,Vector2.zero);
                else if(!hasSaved&&!binding.InitialLit.HasValue){binding.InitialLit=currentLit;binding.ResendAt=UnityEngine.Time.unscaledTime+10f;}
            }
            if(!IsClient&&hosting)ResendTorchStates();
        }

        /// <summary>
        /// Visits each binding at most once per call and broadcasts at most 8 of them. Bindings
        /// that are not yet due, and destroyed torches without state, do not use up the budget.
        /// </summary>
        void ResendTorchStates() {
            int remaining=0,count=torchBindings.Count,budget=8; float now=UnityEngine.Time.unscaledTime;
            while(remaining++<count&&budget>0) {
                if(torchResendCursor>=torchBindings.Count)torchResendCursor=0;
                TorchBinding binding=torchBindings[torchResendCursor++];
                if(now<binding.ResendAt)continue;
                TorchEvent value;
                if(torchStates.TryGetValue(binding.Id,out value)) {
                    // After a publish sets Repeats to 2, the first resend lowers it to 1 and
                    // schedules the next in 0.75 s. The second lowers it to 0 and schedules the
                    // next in 10 s, giving two quick repeats and then a slow cadence.
                    if(binding.Repeats>0)binding.Repeats--;
                    binding.ResendAt=now+(binding.Repeats>0?.75f:10f);
                    BroadcastWorldPacket(TorchWire.Build(value,WireRevision));
                }
                else if(binding.Torch!=null)PublishTorch(binding.Torch,Vector2.zero,true);
                else continue;
                budget--;
            }
        }
    }
}
