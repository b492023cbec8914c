/*
 * Coordinates local NPC interactions with shrines and doctor smash tents during a co-op session.
 * Harmony patches wrap the native shrine and doctor coroutines for the primary player. Open
 * interactions are held as leases in localShrineLeases and localDoctorLeases.
 * TickNpcCoopInteractionLeases and the pit-warp prefix close leases that the co-op rules no longer
 * allow, undoing input overrides, text boxes, conversation bars, shrine use counts and doctor
 * animation state. A second path records the doctor tents once per dungeon, mirrors the local
 * smash as a published show with its bottle and fairy sprites, and hides outline renderers while a
 * tent is masked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using HutongGames.PlayMaker.Actions;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shrine lease for the conversation running on this thread. The bar observers below attach
        /// the UI, bar generation and options routine to it, and ignore it once it is closed.
        /// </summary>
        [ThreadStatic] private static LocalShrineConversationLease activeLocalShrineLease;
        /// <summary>
        /// Reflected bool, read as the state meaning the tent has already smashed. Every read
        /// checks it for null first; when it is null, doctor leases count as having no native smash
        /// under way.
        /// </summary>
        private static readonly FieldInfo NpcSmashTentHasSmashedField;
        /// <summary>
        /// Reflected animation-event handler of the tent. CleanupAbortedDoctorSmash binds it to a
        /// tent so it can unsubscribe it, and skips that step when it is null.
        /// </summary>
        private static readonly MethodInfo NpcSmashTentHandleEventMethod;
        /// <summary>
        /// Use-count and parent-room fields for each shrine type, handed to WrapShrineConversation.
        /// A null field skips the matching restore step in CloseLocalShrineLease. The advanced and
        /// beholster shrines pass no parent-room field.
        /// </summary>
        private static readonly FieldInfo NpcShrineUseCountField;
        private static readonly FieldInfo NpcShrineParentRoomField;
        private static readonly FieldInfo NpcChallengeShrineUseCountField;
        private static readonly FieldInfo NpcChallengeShrineParentRoomField;
        private static readonly FieldInfo NpcAdvancedShrineUseCountField;
        private static readonly FieldInfo NpcBeholsterShrineUseCountField;

        /// <summary>
        /// Show for the tent where the primary player is smashing. The bottle and fairy spawn hooks
        /// fill in its sprites only when their tent matches this show's tent.
        /// </summary>
        private DoctorLocalShow doctorLocalShow;
        /// <summary>
        /// Dungeon that doctorTents was last bound for. BindDoctorTents returns early while it is
        /// unchanged.
        /// </summary>
        private Dungeon doctorDungeon;
        /// <summary>
        /// Closing a lease removes it from its list, so every loop over these lists iterates a
        /// copy.
        /// </summary>
        private readonly List<LocalShrineConversationLease> localShrineLeases = new List<LocalShrineConversationLease>();
        private readonly List<LocalDoctorActionLease> localDoctorLeases = new List<LocalDoctorActionLease>();
        /// <summary>
        /// One entry per bound tent, holding its sprite templates and the renderers whose enabled
        /// state it tracks.
        /// </summary>
        private readonly List<DoctorTent> doctorTents = new List<DoctorTent>();
        private readonly List<DoctorRemoteShow> doctorRemoteShows = new List<DoctorRemoteShow>();

        // A pit warp replaces the room/floor before the native departure closers can
        // execute.  This is transition cleanup only: the native body still runs afterwards.
        public static void NpcBeforeLocalWarpPrefix(PlayerController __instance, Vector2 __0)
        {
            EtgMultiplayerPlugin p = Instance;
            if(p == null || !p.sessionStarted || __instance == null)
                return;
            // Only the primary player's warp can trigger cleanup. ReferenceEquals compares
            // identity without going through Unity's overloaded equality.
            bool isPrimary = GameManager.HasInstance && GameManager.Instance != null
                && object.ReferenceEquals(__instance, GameManager.Instance.PrimaryPlayer);
            // While boss boarding is being applied or has a key, roomChange stays false and the
            // rules receive bossBridge instead.
            bool bossBridge = p.applyingBossBoarding || p.localBossBoardingKey != 0;
            bool roomChange = false;
            if(isPrimary && !bossBridge && GameManager.Instance.Dungeon != null
                && GameManager.Instance.Dungeon.data != null)
            {
                DungeonData data = GameManager.Instance.Dungeon.data;
                // The warp target becomes a cell. A cell outside the valid dungeon area leaves
                // roomChange false, and so does a target inside the player's current room.
                IntVector2 cell = __0.ToIntVector2();
                if(data.CheckInBoundsAndValid(cell))
                    roomChange = !object.ReferenceEquals(
                        data.GetAbsoluteRoomFromPosition(cell), __instance.CurrentRoom);
            }
            if(!NpcCoopRules.ShouldCleanupBeforeLocalWarp(
                p.sessionStarted, isPrimary, bossBridge, roomChange))
                return;

            // Close every open shrine/doctor lease before the warp is allowed to run.
            p.AbortNpcCoopLeasesForWarp();

            TalkDoerLite talkPartner = __instance.TalkPartner;
            // This checks for a true C# null. The Unity bool check below also catches a destroyed
            // partner that is not null in C#.
            if(object.ReferenceEquals(talkPartner, null))
                return;
            if(!talkPartner)
            {
                // The partner was destroyed; clear the stale talk state on the player.
                __instance.TalkPartner = null;
                __instance.IsTalking = false;
                return;
            }
            // Only a partner talking to this warping player is ended; a partner bound to another
            // player is left alone.
            if(!object.ReferenceEquals(talkPartner.TalkingPlayer, __instance))
                return;

            // End the conversation, then release any partner still bound to this player.
            try
            {
                // A failure is reported rather than thrown, so the native warp body still runs.
                EndConversation.ForceEndConversation(talkPartner);
            }
            catch(Exception ex)
            {
                p.ReportNpcInteractionError(ex);
            }
            // The forced end may leave the partner attached to the player. It is released only if
            // it has not locked the player and still points to this player.
            TalkDoerLite remainingPartner = __instance.TalkPartner;
            if(!object.ReferenceEquals(remainingPartner, null) && remainingPartner && !remainingPartner.HasPlayerLocked
                && object.ReferenceEquals(remainingPartner.TalkingPlayer, __instance))
                remainingPartner.TalkingPlayer = null;
        }

        /// <summary>
        /// Called when a conversation bar opens. A generation of 0 means there is no owned bar, so
        /// the lease keeps capturedBarGen 0 and CloseLocalShrineLease will not try to close a bar
        /// for it.
        /// </summary>
        private void ObserveNpcCoopBarOpening(GameUIRoot ui, long generation)
        {
            LocalShrineConversationLease lease = activeLocalShrineLease;
            if(lease != null && !lease.closed && generation != 0)
            {
                lease.ui = ui;
                lease.capturedBarGen = generation;
            }
        }
        /// <summary>
        /// Records the options routine only while the bar is still the one the lease captured: the
        /// same UI, and the lease's generation equal to the current conversationBarGeneration. If a
        /// newer bar has opened, optionsRoutine is left unchanged.
        /// </summary>
        private void ObserveNpcCoopBarRoutine(GameUIRoot ui, ref IEnumerator routine)
        {
            LocalShrineConversationLease lease = activeLocalShrineLease;
            if(lease != null && !lease.closed && lease.ui == ui
                && lease.capturedBarGen == conversationBarGeneration)
                lease.optionsRoutine = routine;
        }
        /// <summary>
        /// Checks each open lease once per call. A true reset closes all of them without asking the
        /// rules.
        /// </summary>
        private void TickNpcCoopInteractionLeases(bool reset)
        {
            if(localShrineLeases.Count > 0)
            {
                List<LocalShrineConversationLease> snapshot =
                    new List<LocalShrineConversationLease>(localShrineLeases);
                for(int i = 0; i < snapshot.Count; i++)
                {
                    LocalShrineConversationLease lease = snapshot[i];
                    bool valid = lease.shrine != null && lease.shrine.gameObject.activeInHierarchy;
                    bool eligible = CanUseLocalNpc(lease.interactor);
                    bool blockingBoss = localBossBoardingKey != 0 || applyingBossBoarding;
                    if(reset || NpcCoopRules.ShouldAbortShrineConversation(
                        sessionStarted, eligible, blockingBoss, valid))
                        CloseLocalShrineLease(lease, reset ? false : valid);
                }
            }
            if(localDoctorLeases.Count > 0)
            {
                List<LocalDoctorActionLease> snapshot =
                    new List<LocalDoctorActionLease>(localDoctorLeases);
                for(int i = 0; i < snapshot.Count; i++)
                {
                    LocalDoctorActionLease lease = snapshot[i];
                    bool valid = lease.tent != null && lease.tent.gameObject.activeInHierarchy;
                    bool eligible = CanUseLocalNpc(lease.player);
                    bool blockingBoss = localBossBoardingKey != 0 || applyingBossBoarding;
                    // A smash that has already started natively is passed to the rules as an
                    // in-flight transaction, which they may use to keep the lease open.
                    bool hasNativeSmashTransaction = lease.isSmash && lease.tent != null
                        && NpcSmashTentHasSmashedField != null
                        && (bool)NpcSmashTentHasSmashedField.GetValue(lease.tent);
                    if(reset || NpcCoopRules.ShouldAbortDoctorSmash(
                        sessionStarted, eligible, blockingBoss, valid, hasNativeSmashTransaction))
                        CloseLocalDoctorLease(lease);
                }
            }
        }
        /// <summary>
        /// Closes leases before a warp without consulting the tick's rules. Shrine leases are
        /// always closed; some doctor leases are kept.
        /// </summary>
        private void AbortNpcCoopLeasesForWarp()
        {
            if(localShrineLeases.Count > 0)
            {
                List<LocalShrineConversationLease> snapshot =
                    new List<LocalShrineConversationLease>(localShrineLeases);
                for(int i=0;i<snapshot.Count;i++)
                {
                    LocalShrineConversationLease lease = snapshot[i];
                    // A shrine still active in the hierarchy gets its use count and room
                    // registration restored; an inactive one does not.
                    bool currentRoom = lease.shrine != null
                        && lease.shrine.gameObject.activeInHierarchy;
                    CloseLocalShrineLease(lease, currentRoom);
                }
            }

            if(localDoctorLeases.Count > 0)
            {
                List<LocalDoctorActionLease> snapshot =
                    new List<LocalDoctorActionLease>(localDoctorLeases);
                for(int i=0;i<snapshot.Count;i++)
                {
                    LocalDoctorActionLease lease = snapshot[i];
                    bool currentRoom = lease.tent != null
                        && lease.tent.gameObject.activeInHierarchy;
                    bool beforeWarpSmash = lease.isSmash && lease.tent != null
                        && NpcSmashTentHasSmashedField != null
                        && (bool)NpcSmashTentHasSmashedField.GetValue(lease.tent);
                    // A smash that has already happened natively at a tent that is still active is
                    // kept open; every other doctor lease is closed.
                    if(beforeWarpSmash && currentRoom)
                        continue;
                    CloseLocalDoctorLease(lease);
                }
            }
        }
        /// <summary>
        /// Closing is idempotent: closed is set first, so later calls return at once. A completed
        /// lease is only removed from the list, and the undo steps run only for abandoned
        /// conversations.
        /// </summary>
        private void CloseLocalShrineLease(LocalShrineConversationLease lease,
            bool restoreIfEligible)
        {
            if(lease == null || lease.closed)
                return;
            lease.closed = true;
            localShrineLeases.Remove(lease);
            if(lease.completed)
                return;

            // Each undo step has its own try block, so a failure in one step still lets the next
            // one run.
            try
            {
                if(lease.interactor != null)
                    lease.interactor.ClearInputOverride("shrineConversation");
            }
            catch(Exception ex) { ReportNpcInteractionError(ex); }
            try
            {
                if(lease.talkPoint != null)
                    TextBoxManager.ClearTextBox(lease.talkPoint);
            }
            catch(Exception ex) { ReportNpcInteractionError(ex); }
            // Falls back to the global UI root when the lease never captured a UI.
            GameUIRoot ui = lease.ui != null ? lease.ui
                : (GameUIRoot.HasInstance ? GameUIRoot.Instance : null);
            if(lease.capturedBarGen != 0 && ui != null)
                CloseOwnedConversationBar(ui, lease.capturedBarGen, lease.optionsRoutine);
            // Restoring requires three things: the caller asks for it, the shrine type allows it,
            // and the shrine still exists.
            if(restoreIfEligible && lease.restoreOnAbort && lease.shrine != null)
            {
                try
                {
                    if(lease.useCountField != null)
                    {
                        // The count is decremented but never below zero. For example, 1 becomes 0,
                        // while 0 stays 0.
                        int count = (int)lease.useCountField.GetValue(lease.shrine);
                        if(count > 0)
                            lease.useCountField.SetValue(lease.shrine, count - 1);
                    }
                    if(lease.parentRoomField != null)
                    {
                        // The shrine is registered in its parent room again only if it is missing,
                        // so it is never registered twice.
                        RoomHandler room = lease.parentRoomField.GetValue(lease.shrine) as RoomHandler;
                        IPlayerInteractable item = lease.shrine as IPlayerInteractable;
                        if(room != null && item != null && !room.IsRegistered(item))
                            room.RegisterInteractable(item);
                    }
                }
                catch(Exception ex) { ReportNpcInteractionError(ex); }
            }
        }

        private void CloseLocalDoctorLease(LocalDoctorActionLease lease)
        {
            if(lease == null || lease.closed)
                return;
            lease.closed = true;
            localDoctorLeases.Remove(lease);
            // Completed doctor actions only leave the list. An abandoned smash gets the full tent
            // cleanup; any other action just releases the player's forced input.
            if(lease.completed)
                return;
            try
            {
                if(lease.isSmash)
                {
                    CleanupAbortedDoctorSmash(lease.tent, lease.player);
                }
                else if(lease.player != null)
                    lease.player.usingForcedInput = false;
            }
            catch(Exception ex) { ReportNpcInteractionError(ex); }
        }

        /// <summary>
        /// Postfix that replaces a smash coroutine with an observing wrapper. For other players, a
        /// null coroutine or a session that has not started, the native coroutine is kept.
        /// </summary>
        public static void NpcDoctorSmashSafetyPostfix(SmashTentController __instance,
            PlayerController targetPlayer, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin p = Instance;
            if(p == null || !p.sessionStarted || __result == null || !GameManager.HasInstance
                || GameManager.Instance == null || targetPlayer != GameManager.Instance.PrimaryPlayer)
                return;
            __result = ObserveDoctorSmashSafety(p, __result, __instance, targetPlayer);
        }

        /// <summary>
        /// Undoes the player and tent state left by an interrupted smash. This covers the input
        /// override, the forced input, the processing flag, the animation-event subscription and
        /// the suppressed global FSM transitions.
        /// </summary>
        private static void CleanupAbortedDoctorSmash(SmashTentController tent,
            PlayerController player)
        {
            if(player != null)
            {
                player.ClearInputOverride("smash test");
                player.usingForcedInput = false;
            }
            if(tent == null)
                return;
            tent.IsProcessing = false;
            if(tent.DrSmash != null && tent.DrSmash.spriteAnimator != null
                && NpcSmashTentHandleEventMethod != null)
            {
                // A delegate for the same method bound to the same tent compares equal to the one
                // subscribed, so -= removes it. With throwOnBindFailure set to false, a failed
                // bind yields null instead of throwing, and the unsubscribe is skipped.
                Action<tk2dSpriteAnimator,tk2dSpriteAnimationClip,int> handler =
                    Delegate.CreateDelegate(typeof(Action<tk2dSpriteAnimator,tk2dSpriteAnimationClip,int>),
                        tent, NpcSmashTentHandleEventMethod, false)
                    as Action<tk2dSpriteAnimator,tk2dSpriteAnimationClip,int>;
                if(handler != null)
                    tent.DrSmash.spriteAnimator.AnimationEventTriggered -= handler;
            }
            // Both doctors are reset, since either one's FSM may have had global transitions
            // suppressed.
            ResetTalkDoerGlobalTransitions(tent.DrGreet);
            ResetTalkDoerGlobalTransitions(tent.DrSmash);
        }

        /// <summary>
        /// Re-enables global transitions on the NPC's dungeon FSM. A null NPC, FSM or inner Fsm is
        /// skipped.
        /// </summary>
        private static void ResetTalkDoerGlobalTransitions(TalkDoerLite npc)
        {
            if(npc == null)
                return;
            PlayMakerFSM fsm = npc.GetDungeonFSM();
            if(fsm != null && fsm.Fsm != null)
                fsm.Fsm.SuppressGlobalTransitions = false;
        }
        // Wraps the doctor's wait-position coroutine for the primary player only.
        public static void NpcDoctorWaitPositionPostfix(SmashTentController __instance,
            PlayerController targetPlayer, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin p = Instance;
            if(p == null || !p.sessionStarted || __result == null || !GameManager.HasInstance
                || GameManager.Instance == null || targetPlayer != GameManager.Instance.PrimaryPlayer)
                return;
            __result = ObserveDoctorWaitPosition(p, __result, __instance, targetPlayer);
        }

        // Lets the co-op rules decide whether this player may start an NPC interaction.
        public static bool NpcLocalInteractGatePrefix(PlayerController __0)
        {
            EtgMultiplayerPlugin p = Instance;
            // Without a plugin instance, the native interaction proceeds. Otherwise a false result
            // makes Harmony skip the native Interact.
            if(p == null) return true;
            return NpcCoopRules.ShouldAllowLocalNpcInteract(p.sessionStarted,
                p.CanUseLocalNpc(__0));
        }

        // The shrine interaction coroutines are wrapped non-invasively, and only for
        // the primary player.
        public static void NpcSimpleShrineConversationPostfix(ShrineController __instance,
            PlayerController interactor, ref IEnumerator __result)
        {
            // Simple and challenge shrines pass both fields, so an aborted conversation decrements
            // the use count and re-registers the shrine in its room.
            WrapShrineConversation(__instance, interactor,
                __instance == null ? null : __instance.talkPoint, NpcShrineUseCountField,
                NpcShrineParentRoomField, true, ref __result);
        }

        public static void NpcChallengeShrineConversationPostfix(
            ChallengeShrineController __instance, PlayerController interactor, ref IEnumerator __result)
        {
            WrapShrineConversation(__instance, interactor,
                __instance == null ? null : __instance.talkPoint, NpcChallengeShrineUseCountField,
                NpcChallengeShrineParentRoomField, true, ref __result);
        }

        public static void NpcAdvancedShrineConversationPostfix(
            AdvancedShrineController __instance, PlayerController interactor, ref IEnumerator __result)
        {
            // Advanced shrines pass only a use-count field, so an abort decrements the count but
            // never re-registers the shrine.
            WrapShrineConversation(__instance, interactor,
                __instance == null ? null : __instance.talkPoint, NpcAdvancedShrineUseCountField,
                null, true, ref __result);
        }

        public static void NpcAdvancedShrineSpentPostfix(AdvancedShrineController __instance,
            PlayerController interactor, ref IEnumerator __result)
        {
            // Spent variants pass restoreOnAbort false and no fields, so an abort only clears the
            // input override, text box and bar.
            WrapShrineConversation(__instance, interactor,
                __instance == null ? null : __instance.talkPoint, null, null, false, ref __result);
        }

        public static void NpcBeholsterShrineConversationPostfix(
            BeholsterShrineController __instance, PlayerController interactor,
            ref IEnumerator __result)
        {
            WrapShrineConversation(__instance, interactor,
                __instance == null ? null : __instance.talkPoint,
                NpcBeholsterShrineUseCountField, null, true, ref __result);
        }

        public static void NpcBeholsterShrineSpentPostfix(BeholsterShrineController __instance,
            PlayerController interactor, ref IEnumerator __result)
        {
            WrapShrineConversation(__instance, interactor,
                __instance == null ? null : __instance.talkPoint, null, null, false, ref __result);
        }

        /// <summary>
        /// Shared by all shrine postfixes. It replaces the routine only for the primary player in a
        /// started session; otherwise the native coroutine runs unwrapped.
        /// </summary>
        private static void WrapShrineConversation(MonoBehaviour shrine,
            PlayerController interactor, Transform talkPoint, FieldInfo useCountField,
            FieldInfo parentRoomField, bool restoreOnAbort, ref IEnumerator routine)
        {
            EtgMultiplayerPlugin p = Instance;
            if(p == null || !p.sessionStarted || routine == null || !GameManager.HasInstance
                || GameManager.Instance == null || interactor != GameManager.Instance.PrimaryPlayer)
                return;
            routine = ObserveLocalShrineConversation(p, routine, shrine, interactor, talkPoint,
                useCountField, parentRoomField, restoreOnAbort);
        }

        private void InstallNpcDoctorPresentationHooks(Harmony harmony)
        {
            Type type = typeof(EtgMultiplayerPlugin);
            // HandleSmash gets the show postfix. HandleSmashEvent is rewritten by the transpiler,
            // which Patch takes as its third HarmonyMethod, after prefix and postfix.
            harmony.Patch(AccessTools.Method(typeof(SmashTentController), "HandleSmash"), null,
                new HarmonyMethod(type, "NpcDoctorSmashPostfix"));
            harmony.Patch(AccessTools.Method(typeof(SmashTentController), "HandleSmashEvent"),
                null, null, new HarmonyMethod(type, "NpcDoctorEffectsTranspiler"));
            // Interacting with a doctor releases its mask and hides mirrored remote
            // sprites; outline updates keep the outline renderers hidden while masked.
            harmony.Patch(AccessTools.Method(typeof(TalkDoerLite), "Interact",
                new Type[] {typeof(PlayerController)}),
                new HarmonyMethod(type, "NpcDoctorInteractPrefix"), null);
            harmony.Patch(AccessTools.Method(typeof(TalkDoerLite), "UpdateOutlines"), null,
                new HarmonyMethod(type, "NpcDoctorOutlinesPostfix"));
        }

        private void BindDoctorTents()
        {
            // Binds once per dungeon instance. FindObjectsOfTypeAll also returns inactive objects,
            // so only tents whose objects View contains are kept.
            Dungeon dungeon=GameManager.Instance.Dungeon;
            if(doctorDungeon==dungeon)return;
            doctorDungeon=dungeon;
            FloorScenes View=CurrentRecoveryScenes();
            foreach(SmashTentController tent in Resources.FindObjectsOfTypeAll<SmashTentController>())
            {
                if(!View.Contains(tent.gameObject))continue;
                tk2dBaseSprite smoke=(ResourceCache.Acquire(
                    "Global VFX/VFX_Fairy_Fly") as GameObject).GetComponent<tk2dBaseSprite>();
                List<Renderer> renderers=new List<Renderer>();
                renderers.AddRange(tent.DrGreet.GetComponentsInChildren<Renderer>(true));
                renderers.AddRange(tent.DrSmash.GetComponentsInChildren<Renderer>(true));
                renderers.AddRange(tent.TableBottleSprite.GetComponentsInChildren<Renderer>(true));
                // Templates are ordered greeting doctor, smashing doctor, table bottle, smash VFX,
                // smoke. Enabled starts with one false per renderer, so the two lists stay aligned
                // by index.
                doctorTents.Add(new DoctorTent{Source=tent,Position=(Vector2)tent.PlayerStandPoint.position,
                    Templates=new tk2dBaseSprite[]{tent.DrGreet.sprite,tent.DrSmash.sprite,
                        tent.TableBottleSprite,tent.BottleSmashVFX.GetComponent<tk2dBaseSprite>(),smoke},
                    Renderers=renderers,Enabled=new List<bool>(new bool[renderers.Count])});
            }
        }

        // Observes the native smash for the primary player and publishes the local show.
        public static void NpcDoctorSmashPostfix(SmashTentController __instance,
            PlayerController targetPlayer, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin p=Instance;
            if(p==null || !p.sessionStarted || targetPlayer != GameManager.Instance.PrimaryPlayer)
                return;
            // The tents are bound before the lookup, so tents of a newly entered dungeon can be
            // matched.
            p.BindDoctorTents();
            foreach(DoctorTent tent in p.doctorTents)
            {
                if(tent.Source!=__instance)continue;
                // The tent is marked as used locally. The show is published once at the start and
                // again when the bottle spawns.
                ReleaseDoctorMask(tent);tent.LocalUsed=true;
                DoctorLocalShow show=new DoctorLocalShow{Tent=tent,Player=targetPlayer};
                p.doctorLocalShow=show;p.PublishDoctorShow(true);
                __result=ObserveDoctorSmash(__result,show);
                break;
            }
        }
        /// <summary>
        /// Forwards every step of the native coroutine. Completed is set only when the coroutine
        /// runs to its end. Ended is set in finally, so it is also set when the wrapper is disposed
        /// early or the native code throws.
        /// </summary>
        private static IEnumerator ObserveDoctorSmash(IEnumerator native,DoctorLocalShow show)
        {
            try{while(native.MoveNext())yield return native.Current;show.Completed=true;}
            finally{(native as IDisposable)?.Dispose();show.Ended=true;}
        }

        // Redirects the bottle instantiation and the fairy effect to hooks that also
        // receive the tent, so the spawned sprites can be recorded.
        public static IEnumerable<CodeInstruction> NpcDoctorEffectsTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach(CodeInstruction original in instructions)
            {
                // Work on a copy so the original instruction keeps its labels.
                CodeInstruction instruction=new CodeInstruction(original);
                MethodInfo method=instruction.operand as MethodInfo;
                // Only calls to a method named Instantiate declared on UnityEngine.Object, or to
                // PlayFairyEffectOnActor declared on GameActor, are redirected. Every other
                // instruction passes through unchanged.
                string replacement=method!=null && method.DeclaringType==typeof(UnityEngine.Object)
                    && method.Name=="Instantiate" ? "NpcDoctorBottleSpawn"
                    : method!=null && method.DeclaringType==typeof(GameActor)
                    && method.Name=="PlayFairyEffectOnActor" ? "NpcDoctorFairySpawn" : null;
                if(replacement!=null)
                {
                    // The call's arguments are already on the stack, so loading argument 0 (the
                    // patched instance's tent) appends the tent as the hook's last parameter. The
                    // labels move to this load, so branches that targeted the call now run the
                    // load first.
                    CodeInstruction load=new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(instruction.labels);instruction.labels.Clear();
                    yield return load;
                    // Call also replaces callvirt here. The hooks are static, and the fairy hook
                    // takes the actor, which was the instance, as its first parameter.
                    instruction.opcode=OpCodes.Call;
                    instruction.operand=AccessTools.Method(typeof(EtgMultiplayerPlugin),replacement);
                }
                yield return instruction;
            }
        }
        public static GameObject NpcDoctorBottleSpawn(GameObject prefab, Vector3 position,
            Quaternion rotation, SmashTentController source)
        {
            // Spawns exactly as the native call did. It records the bottle sprite and republishes
            // the show only when the current show belongs to this tent.
            GameObject bottle=UnityEngine.Object.Instantiate(prefab,position,rotation);
            EtgMultiplayerPlugin p=Instance;
            if(p!=null && p.doctorLocalShow!=null && p.doctorLocalShow.Tent.Source==source)
            {p.doctorLocalShow.Bottle=bottle.GetComponent<tk2dBaseSprite>();p.PublishDoctorShow(true);}
            return bottle;
        }
        public static GameObject NpcDoctorFairySpawn(GameActor actor, GameObject prefab, Vector3 offset,
            float duration, bool alreadyMiddleCenter, SmashTentController source)
        {
            // The fairy sprite is recorded on the matching show without publishing it again.
            GameObject fairy=actor.PlayFairyEffectOnActor(prefab,offset,duration,alreadyMiddleCenter);
            EtgMultiplayerPlugin p=Instance;
            if(p!=null && p.doctorLocalShow!=null && p.doctorLocalShow.Tent.Source==source)
                p.doctorLocalShow.Fairy=fairy.GetComponent<tk2dBaseSprite>();
            return fairy;
        }

        // When the primary player talks to a doctor, release the tent's mask and hide
        // the sprites of any remote show at that tent.
        public static void NpcDoctorInteractPrefix(TalkDoerLite __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin p=Instance;
            // Runs only for the primary player in a started session. Each tent whose greeting or
            // smashing doctor is the interacted NPC is handled.
            if(p==null || !p.sessionStarted || __0!=GameManager.Instance.PrimaryPlayer)return;
            foreach(DoctorTent tent in p.doctorTents)
            {
                if(tent.Source==null || (tent.Source.DrGreet!=__instance && tent.Source.DrSmash!=__instance))
                    continue;
                ReleaseDoctorMask(tent);
                foreach(DoctorRemoteShow show in p.doctorRemoteShows)
                    if(show.Tent==tent && show.Sprites!=null)
                        for(int i=0;i<4;i++)
                            show.Sprites[i].renderer.enabled=false;
            }
        }

        // While a tent is masked, hide the outline renderers of its doctors and
        // remember their previous state.
        public static void NpcDoctorOutlinesPostfix(TalkDoerLite __instance)
        {
            EtgMultiplayerPlugin p=Instance;
            if(p==null)return;
            foreach(DoctorTent tent in p.doctorTents)
            {
                // Only masked tents whose doctor is the NPC being updated are processed. This runs
                // after the native outline update, so it overrides the native renderer state.
                if(!tent.Masked || tent.Source==null || (tent.Source.DrGreet!=__instance
                    && tent.Source.DrSmash!=__instance))
                    continue;
                foreach(tk2dSprite outline in SpriteOutlineManager.GetOutlineSprites(__instance.sprite))
                {
                    Renderer r=outline.renderer;
                    // Each outline renderer is appended once, together with its enabled state
                    // before hiding, which keeps Renderers and Enabled aligned by index.
                    if(!tent.Renderers.Contains(r)){tent.Renderers.Add(r);tent.Enabled.Add(r.enabled);}
                    r.enabled=false;
                }
            }
        }

        /// <summary>
        /// A null sprite yields the default visual. The position is stored relative to the given
        /// origin. In Flags, bit 1 means visible (active and renderer enabled), 2 means FlipX and 4
        /// means FlipY, so a visible sprite flipped vertically gives 1|4 = 5.
        /// </summary>
        private static NpcDoctorVisual CaptureDoctorVisual(tk2dBaseSprite sprite, Vector3 relative)
        {
            if(sprite==null)return default(NpcDoctorVisual);
            Vector3 p=sprite.transform.position-relative;
            return new NpcDoctorVisual{Sprite=sprite.spriteId,
                Flags=(byte)(((sprite.gameObject.activeInHierarchy && sprite.renderer.enabled)?1:0)
                    | (sprite.FlipX?2:0) | (sprite.FlipY?4:0)),
                X=p.x,Y=p.y,Z=p.z,Height=sprite.HeightOffGround,
                ScaleX=sprite.scale.x,ScaleY=sprite.scale.y};
        }
    }
}
