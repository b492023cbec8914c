/*
 * Mirrors a doctor-tent show between peers and gates two PlayMaker gun actions. Each tick, the
 * local show is snapshotted into an NpcDoctorFrame and sent: a client sends it to manualPeer,
 * otherwise it is broadcast. Incoming frames are ordered per slot and tent position, bound to a
 * nearby local tent, validated, then drawn with spawned sprites while the tent's own renderers are
 * masked. For the gun actions, Harmony patches make OnEnter record an NpcGunAction entry tied to
 * the current dungeon, epoch, floor and FSM state. A transpiler reroutes the controller's
 * TossPlayerEquippedGun call through InvokeNpcGunAction, and npcGunActionCall marks the in-flight
 * call so ObserveNpcActionPayment can attach its payment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using HarmonyLab = HarmonyLib.Harmony;
using HutongGames.PlayMaker;
using UnityEngine;
namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Counter stamped on each outgoing doctor frame. Receivers compare values by signed
        /// difference, so wraparound past uint.MaxValue still orders correctly.
        /// ClearDoctorPresentation resets it to zero.
        /// </summary>
        uint doctorSequence;
        /// <summary>
        /// Set only after every patch is installed. While a session runs and this is false, the
        /// enter prefix blocks both actions.
        /// </summary>
        bool npcGunActionsReady;
        /// <summary>
        /// One tracking entry per live action instance. The enter prefix refuses a new instance
        /// once 256 entries exist.
        /// </summary>
        readonly Dictionary<FsmStateAction, NpcGunAction> npcGunActions =
            new Dictionary<FsmStateAction, NpcGunAction>();

    /// <summary>
    /// Throttled to one frame per 0.05 s of unscaled time unless immediate is set. Phase is
    /// Interrupted when the tent source, player or tent object is gone, or the show ended without
    /// completing. It is Complete only when the show completed and the fairy is gone or inactive,
    /// and Active otherwise.
    /// </summary>
    void PublishDoctorShow(bool immediate = false) {
        DoctorLocalShow show = doctorLocalShow;
        // && binds tighter than ||, so the time throttle applies only when immediate is false.
        if (show == null || !immediate && Time.unscaledTime < show.SendAt) return;
        bool interrupted = show.Tent.Source == null || show.Player == null ||
            !show.Tent.Source.gameObject.activeInHierarchy ||
            show.Ended && !show.Completed;
        bool complete = !interrupted && show.Completed && (show.Fairy == null ||
            !show.Fairy.gameObject.activeInHierarchy);
        // Clients stamp their own slot; the other side stamps slot 0.
        NpcDoctorFrame frame = new NpcDoctorFrame{ Slot = IsClient ? mySlot : (byte)0,
            Sequence = ++doctorSequence, Phase = interrupted ? NpcDoctorPhase.Interrupted :
            complete ? NpcDoctorPhase.Complete : NpcDoctorPhase.Active,
            X = show.Tent.Position.x, Y = show.Tent.Position.y };
        // Live capture needs an active tent. Otherwise the first four visuals and idle ids are
        // copied from the last frame, so a closing frame still shows the last pose while the fairy
        // slot stays blank.
        if (show.Tent.Source != null && show.Tent.Source.gameObject.activeInHierarchy) {
            for (int i = 0; i < 3; i++) frame.Visuals[i] = CaptureDoctorVisual(
                show.Tent.Templates[i], Vector3.zero);
            frame.Visuals[3] = CaptureDoctorVisual(show.Bottle, Vector3.zero);
            // The fairy is captured against the player's position, and receivers add the owner
            // ghost's position back in slot 4. An interrupted frame leaves this slot blank.
            if (!interrupted) frame.Visuals[4] = CaptureDoctorVisual(show.Fairy,
                show.Player.transform.position);
            tk2dSpriteAnimator greet = show.Tent.Source.DrGreet.spriteAnimator;
            tk2dSpriteAnimator smash = show.Tent.Source.DrSmash.spriteAnimator;
            // Clip ids are sent plus one and decoded minus one, so an unset field of 0 becomes id
            // -1 on the receiving side.
            frame.GreetIdle = (ushort)(greet.GetClipIdByName(
                show.Tent.Source.DrGreet.aiAnimator.IdleAnimation.GetInfo(
                show.Tent.Source.DrGreet.aiAnimator.FacingDirection, false).name) + 1);
            frame.SmashIdle = (ushort)(smash.GetClipIdByName(
                show.Tent.Source.DrSmash.aiAnimator.IdleAnimation.GetInfo(
                show.Tent.Source.DrSmash.aiAnimator.FacingDirection, false).name) + 1);
        } else if (show.Tent.LocalFrame != null) {
            Array.Copy(show.Tent.LocalFrame.Visuals, frame.Visuals, 4);
            frame.GreetIdle = show.Tent.LocalFrame.GreetIdle;
            frame.SmashIdle = show.Tent.LocalFrame.SmashIdle;
        }
        // Kept on the tent for replay to joining peers and as the fallback source once the tent
        // goes inactive.
        show.Tent.LocalFrame = frame;
        byte[] payload = NpcDoctorWire.Write(frame, WireRevision, false);
        if (IsClient) SendWorldPacket(payload, manualPeer);
        else BroadcastWorldPacket(payload);
        show.SendAt = Time.unscaledTime + .05f;
        // After a terminal phase is sent, the local show is dropped, so that frame goes out only
        // once.
        if (frame.Phase != NpcDoctorPhase.Active) doctorLocalShow = null;
    }

    /// <summary>
    /// Runs on the relaying side. A frame is dropped when its slot differs from the sender's
    /// assigned slot or when the current envelope binding is not the sender's. Accepted packets are
    /// rebroadcast byte for byte.
    /// </summary>
    void HandleDoctorUplink(byte[] packet, Peer connection) {
        NpcDoctorFrame frame = NpcDoctorWire.Read(packet);
        if (frame.Slot != connection.assignedSlot || currentEnvelopeBinding != connection.originBinding)
            return;
        if (!AcceptDoctorFrame(frame)) return;
        BroadcastWorldPacket(packet);
    }

    void HandleDoctorFrame(byte[] packet) {
        NpcDoctorFrame frame = NpcDoctorWire.Read(packet);
        // Frames in this peer's own slot are echoes of its own show and are ignored.
        if (frame.Slot != mySlot) AcceptDoctorFrame(frame);
    }

    /// <summary>
    /// Shows are keyed by slot plus exact X and Y. A frame is rejected unless its sequence is newer
    /// by signed difference. For example, stored 4294967295 and incoming 1 give a difference of 2,
    /// so the frame is accepted. A stored sequence of 0 means the show was reset, and any frame is
    /// accepted.
    /// </summary>
    bool AcceptDoctorFrame(NpcDoctorFrame frame) {
        DoctorRemoteShow show = doctorRemoteShows.Find(value =>
            value.Frame.Slot == frame.Slot && value.Frame.X == frame.X &&
            value.Frame.Y == frame.Y);
        if (show != null && show.Sequence != 0 && (int)(frame.Sequence - show.Sequence) <= 0) return false;
        if (show == null) {
            show = new DoctorRemoteShow();
            doctorRemoteShows.Add(show);
        } else if (show.Sequence == 0 && frame.Phase == NpcDoctorPhase.Active) {
            show.BottleObserved = false;
            show.BottleSoundPending = false;
        }
        // Flag bit 0 marks a non-blank visual, and slot 3 is the bottle. The sound is queued only
        // on the bottle's first appearance, in a live (non-replay) active frame, when the current
        // floor check passes.
        bool currentBottle = (frame.Visuals[3].Flags & 1) != 0;
        if (currentBottle && !show.BottleObserved)
            show.BottleSoundPending = !frame.Replay &&
                frame.Phase == NpcDoctorPhase.Active &&
                FloorAlreadyStandsHere(currentFloorDescriptor);
        show.BottleObserved |= currentBottle;
        show.Frame = frame;
        show.Sequence = frame.Sequence;
        // The owner is the remote player in the frame's slot, and its latest frame marks this
        // show as its current one. The show is visible while a visual is non-blank.
        Peer owner;
        remotePlayers.TryGetValue(frame.Slot, out owner);
        show.Player = owner;
        if (owner != null) owner.spawnEpoch = frame.Sequence;
        show.Visible = Array.Exists(frame.Visuals, visual => (visual.Flags & 1) != 0);
        // Forces the next tick to recheck sprite ids and idle clips against the bound tent.
        show.Validated = false;
        return true;
    }

    /// <summary>
    /// Brings one peer up to date. It sends every local tent frame plus every remote show except
    /// the peer's own, all marked as replay so no bottle sound is queued.
    /// </summary>
    void ReplayDoctorPresentation(Peer peer) {
      foreach (DoctorTent tent in doctorTents)
        if (tent.LocalFrame != null) SendWorldPacket(NpcDoctorWire.Write(tent.LocalFrame,
            WireRevision, true), peer.handle);
      foreach (DoctorRemoteShow show in doctorRemoteShows)
        if (show.Frame.Slot != peer.assignedSlot) SendWorldPacket(NpcDoctorWire.Write(show.Frame,
            WireRevision, true), peer.handle);
    }

    /// <summary>
    /// Restamps local frames with the current slot and fresh sequences, so the receiver's ordering
    /// check accepts them, then sends them to manualPeer.
    /// </summary>
    void RepublishLocalDoctorPresentation() {
      foreach (DoctorTent tent in doctorTents) if (tent.LocalFrame != null) {
        tent.LocalFrame.Slot = mySlot; tent.LocalFrame.Sequence = ++doctorSequence;
        SendWorldPacket(NpcDoctorWire.Write(tent.LocalFrame, WireRevision, true),
            manualPeer); }
    }

    /// <summary>
    /// Restores each renderer's enabled state saved when masking began. DisplaySlot -1 means no
    /// remote show is displayed on the tent.
    /// </summary>
    static void ReleaseDoctorMask(DoctorTent tent) {
        if (!tent.Masked) return;
        for (int i = 0; i < tent.Renderers.Count; i++) if (tent.Renderers[i] != null)
            tent.Renderers[i].enabled = tent.Enabled[i];
        tent.Masked = false; tent.DisplaySlot = -1;
    }

    /// <summary>
    /// Order matters: tents are bound before publishing, because publishing reads tent data, and
    /// remote shows are validated before any tent decides what to display.
    /// </summary>
    void TickDoctorPresentation() {
        if (!sessionStarted) { ClearDoctorPresentation(); return; }
        if (!FloorAlreadyStandsHere(currentFloorDescriptor)) return;
        if (doctorLocalShow == null && doctorRemoteShows.Count == 0) return;
        BindDoctorTents();
        PublishDoctorShow();
        // Iterates a copy because RemoveDoctorShow removes from the live list.
        foreach (DoctorRemoteShow show in new List<DoctorRemoteShow>(doctorRemoteShows)) {
            // Binds to a tent within 0.1 units, since sqrMagnitude < 0.01.
            if (show.Tent == null) show.Tent = doctorTents.Find(value =>
                (value.Position - new Vector2(show.Frame.X, show.Frame.Y)).sqrMagnitude < .01f);
            if (show.Tent == null || show.Tent.Source == null) RemoveDoctorShow(show);
            else if (!show.Validated) {
                bool validVisuals = true;
                // Every sent sprite id must be in range of the matching template collection, and
                // both idle ids must resolve to one of the listed idle clips. Any failure drops
                // the show.
                for (int slot = 0; slot < 5; slot++) validVisuals &= show.Frame.Visuals[slot].Sprite <
                    show.Tent.Templates[slot].Collection.spriteDefinitions.Length;
                tk2dSpriteAnimationClip greetIdle = show.Tent.Source.DrGreet.spriteAnimator.GetClipById(
                    show.Frame.GreetIdle - 1);
                tk2dSpriteAnimationClip smashIdle = show.Tent.Source.DrSmash.spriteAnimator.GetClipById(
                    show.Frame.SmashIdle - 1);
                validVisuals &= greetIdle != null && smashIdle != null &&
                    (greetIdle.name == "drgreet_idle_left" || greetIdle.name == "drgreet_idle_right") &&
                    (smashIdle.name == "drsmash_idle_left" || smashIdle.name == "drsmash_idle_right");
                if (!validVisuals) RemoveDoctorShow(show);
                else show.Validated = true;
            }
        }
        foreach (DoctorTent tent in doctorTents) {
            if (tent.Source == null) continue;
            // A tent counts as locally closed while this player uses, talks to or runs a show on
            // it. A closed tent is never masked for a remote show.
            bool localClosed = tent.LocalUsed || tent.Source.IsProcessing ||
                tent.Source.DrGreet.IsTalking || tent.Source.DrSmash.IsTalking ||
                tent.Source.DrGreet.TalkingPlayer == GameManager.Instance.PrimaryPlayer ||
                tent.Source.DrSmash.TalkingPlayer == GameManager.Instance.PrimaryPlayer ||
                doctorLocalShow != null && doctorLocalShow.Tent == tent;
            bool inRoom = GameManager.Instance.PrimaryPlayer != null &&
                GameManager.Instance.PrimaryPlayer.CurrentRoom ==
                    tent.Position.GetAbsoluteRoom();
            // Without a claim, slots 0 to 3 are scanned in order. The first show whose owner is a
            // known remote player with a ghost, and whose frame is that owner's latest, takes the
            // tent, so the lowest slot wins.
            DoctorRemoteShow claim = doctorRemoteShows.Find(tent.Claims);
            if (localClosed || !inRoom) ReleaseDoctorMask(tent);
            else if (claim == null) {
                ReleaseDoctorMask(tent);
                for (int slot = 0; slot <= 3; slot++) {
                    int candidate = slot;
                    claim = doctorRemoteShows.Find(value => value.Frame.Slot == candidate &&
                        remotePlayers.ContainsValue(value.Player) &&
                        ghosts.ContainsKey(value.Player.assignedSlot) &&
                        value.Player.spawnEpoch == value.Frame.Sequence);
                    if (claim != null) { tent.DisplaySlot = candidate; break; }
                }
                // Fallback for an unused tent: a visible show in this peer's own slot, owned by
                // the peer reached through manualPeer, and passing EnsureGhostPairing.
                if (claim == null && !tent.LocalUsed) {
                    claim = doctorRemoteShows.Find(value =>
                        value.Frame.Slot == mySlot && value.Visible &&
                        manualPeer.IsValid && value.Player != null && value.Player.handle.Equals(manualPeer) &&
                        EnsureGhostPairing(value.Player));
                    if (claim != null) tent.DisplaySlot = claim.Frame.Slot;
                }
            }
            if (!localClosed) {
                if (inRoom && tent.DisplaySlot >= 0) {
                    for (int i = 0; i < tent.Renderers.Count; i++) {
                        Renderer renderer = tent.Renderers[i];
                        if (renderer == null) continue;
                        // Saves the original states only on the first masking tick; later ticks
                        // would otherwise record the false they set.
                        if (!tent.Masked) tent.Enabled[i] = renderer.enabled;
                        renderer.enabled = false;
                    }
                    tent.Masked = true;
                }
            }
            foreach (DoctorRemoteShow show in doctorRemoteShows) if (show.Tent == tent) {
                // Leaving the room cancels a queued bottle sound rather than delaying it.
                if (!inRoom) show.BottleSoundPending = false;
                if (show.Sprites == null && !inRoom) continue;
                // Sprites are created lazily, and only while in the room. There are five per show,
                // parented under doctorDungeon. The first two also get a disabled animator using
                // the greet and smash libraries for idle playback.
                if (show.Sprites == null) {
                    show.Sprites = new tk2dSprite[5];
                    show.IdleAnimators = new tk2dSpriteAnimator[2];
                    for (int slot = 0; slot < show.Sprites.Length; slot++) {
                        tk2dBaseSprite template = tent.Templates[slot];
                        GameObject sprite = new GameObject("etgm-doctor-visual");
                        sprite.layer = template.gameObject.layer;
                        sprite.transform.parent = doctorDungeon.transform;
                        tk2dSprite visual = tk2dBaseSprite.AddComponent<NpcDoctorSprite>(sprite,
                            template.Collection, template.spriteId);
                        visual.automaticallyManagesDepth = false;
                        visual.IsPerpendicular = template.IsPerpendicular;
                        visual.color = template.color;
                        show.Sprites[slot] = visual;
                        if (slot < 2) {
                            tk2dSpriteAnimator animator = sprite.AddComponent<tk2dSpriteAnimator>();
                            animator.Library = (slot == 0 ? tent.Source.DrGreet :
                                tent.Source.DrSmash).spriteAnimator.Library;
                            animator.enabled = false;
                            show.IdleAnimators[slot] = animator;
                        }
                    }
                }
                // The fairy follows the owner's ghost. Without a ghost, slot 4 stays hidden
                // whichever show holds the tent.
                Vector3 fairyOffset = Vector3.zero; bool hasOwner = false;
                foreach (KeyValuePair<int, Peer> owned in remotePlayers)
                    if (owned.Value.assignedSlot == show.Frame.Slot &&
                        ghosts.TryGetValue(owned.Key, out GameObject ghost) && ghost != null) {
                        fairyOffset = ghost.transform.position; hasOwner = true; break;
                    }
                for (int slot = 0; slot < show.Sprites.Length; slot++) {
                    tk2dSprite sprite = show.Sprites[slot];
                    NpcDoctorVisual visual = show.Frame.Visuals[slot];
                    bool nonBlankVisual = (visual.Flags & 1) != 0;
                    // Slots 0 to 3 show only on an open tent currently displaying this show's
                    // slot. The fairy ignores that claim.
                    bool visible = inRoom && nonBlankVisual && (slot == 4 ? hasOwner :
                        !localClosed && tent.DisplaySlot == show.Frame.Slot);
                    sprite.renderer.enabled = visible;
                    if (slot < 2) {
                        tk2dSpriteAnimator idle = show.IdleAnimators[slot];
                        // Idle animation runs only after the Active phase. During Active, each
                        // frame sets sprite ids directly; afterwards slots 0 and 1 are left to
                        // their animators.
                        bool animate = visible && show.Frame.Phase != NpcDoctorPhase.Active;
                        idle.enabled = animate;
                        if (animate) {
                            tk2dSpriteAnimationClip clip = idle.GetClipById(
                                (slot == 0 ? show.Frame.GreetIdle : show.Frame.SmashIdle) - 1);
                            if (!idle.IsPlaying(clip)) idle.Play(clip);
                        }
                    }
                    if (!visible) continue;
                    if (slot >= 2 || show.Frame.Phase == NpcDoctorPhase.Active)
                        sprite.SetSprite(tent.Templates[slot].Collection, visual.Sprite);
                    sprite.FlipX = (visual.Flags & 2) != 0;
                    sprite.FlipY = (visual.Flags & 4) != 0;
                    sprite.scale = new Vector3(visual.ScaleX, visual.ScaleY, 1.0f);
                    sprite.HeightOffGround = visual.Height;
                    sprite.transform.position = new Vector3(visual.X, visual.Y, visual.Z) +
                        (slot == 4 ? fairyOffset : Vector3.zero);
                }
                // The queued sound plays once, and only if the frame is still active and the
                // bottle sprite is visible. It uses the audio event on the first frame of the
                // tent's bottle-smash clip, positioned on the bottle sprite.
                if (show.BottleSoundPending) {
                    show.BottleSoundPending = false;
                    if (show.Frame.Phase == NpcDoctorPhase.Active && show.Sprites[3].renderer.enabled)
                        AkSoundEngine.PostEvent(
                            tent.Source.BottleSmashVFX.GetComponent<tk2dSpriteAnimator>().DefaultClip.frames[0].eventAudio,
                            show.Sprites[3].gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Destroys the spawned sprite objects and unmasks the tent only when it was displaying this
    /// show's slot.
    /// </summary>
    void RemoveDoctorShow(DoctorRemoteShow show) {
        if (show.Sprites != null) foreach (tk2dSprite sprite in show.Sprites)
            if (sprite != null) UnityEngine.Object.Destroy(sprite.gameObject);
        if (show.Tent != null && show.Tent.DisplaySlot == show.Frame.Slot)
            ReleaseDoctorMask(show.Tent);
        doctorRemoteShows.Remove(show);
    }

    /// <summary>
    /// Keeps the slot's shows but closes them: active ones become interrupted with a blank fairy.
    /// Sequence 0 lets the slot's next frame be accepted whatever its number.
    /// </summary>
    void RemoveDoctorParticipant(int slot) {
        foreach (DoctorRemoteShow show in doctorRemoteShows) if (show.Frame.Slot == slot) {
            if (show.Frame.Phase == NpcDoctorPhase.Active) {
                show.Frame.Phase = NpcDoctorPhase.Interrupted;
                show.Frame.Visuals[4] = new NpcDoctorVisual();
            }
            show.BottleSoundPending = false;
            show.Sequence = 0;
        }
    }

    void ClearDoctorPresentation() {
        // Removing from the end avoids shifting the list on each removal.
        while (doctorRemoteShows.Count > 0) RemoveDoctorShow(
            doctorRemoteShows[doctorRemoteShows.Count - 1]);
        foreach (DoctorTent tent in doctorTents) ReleaseDoctorMask(tent);
        doctorTents.Clear(); doctorLocalShow = null; doctorDungeon = null; doctorSequence = 0;
    }

    /// <summary>
    /// OnEnter of both actions gets a prefix and the payment transpiler, and each OnUpdate gets its
    /// own prefix. The OnExit prefix is on the FsmStateAction base method, so it is reached for
    /// every action type. The ready flag is set last.
    /// </summary>
    void InstallNpcGunActionHooks(HarmonyLab harmony) {
        Type[] actions = {
            typeof(HutongGames.PlayMaker.Actions.MunchCurrentGun),
            typeof(HutongGames.PlayMaker.Actions.TossCurrentGunInPot)
        };
        foreach (Type action in actions) harmony.Patch(
            AccessTools.DeclaredMethod(action, "OnEnter"),
            prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcGunActionEnterPrefix)),
            transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcGunActionDebitTranspiler)));
        harmony.Patch(AccessTools.DeclaredMethod(
            typeof(HutongGames.PlayMaker.Actions.MunchCurrentGun), "OnUpdate"),
            prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcMuncherActionUpdatePrefix)));
        harmony.Patch(AccessTools.DeclaredMethod(
            typeof(HutongGames.PlayMaker.Actions.TossCurrentGunInPot), "OnUpdate"),
            prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcWitchActionUpdatePrefix)));
        harmony.Patch(AccessTools.DeclaredMethod(
            typeof(FsmStateAction), "OnExit"),
            prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcGunActionExitPrefix)));
        npcGunActionsReady = true;
    }

    /// <summary>
    /// Returning false skips the native OnEnter. Without a plugin, or before a session starts, the
    /// action runs natively, and its entry is dropped in the second case. During an in-flight
    /// debit, or before the hooks are ready, it is blocked. Otherwise any older entry for the
    /// instance is closed, or the 256 cap is enforced. A new entry snapshots dungeon, epoch, floor,
    /// FSM and active state, and the action runs only if that entry is current and admitted.
    /// </summary>
    public static bool NpcGunActionEnterPrefix(FsmStateAction __instance) {
        if (npcGunActionCall != null) return false;
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null) return true;
        plugin.PruneNpcGunActions();
        plugin.NpcGunActionRetired(__instance, true);
        if (!plugin.sessionStarted) { plugin.npcGunActions.Remove(__instance); return true; }
        if (!plugin.npcGunActionsReady || !GameManager.HasInstance) return false;
        bool resumed = false, completed = false;
        plugin.ResumeAuthorizedNpcAction(__instance, ref resumed, ref completed);
        if (resumed) return completed;
        NpcGunAction existing;
        if (plugin.npcGunActions.TryGetValue(__instance, out existing))
            CloseNpcGunAction(existing);
        else if (plugin.npcGunActions.Count >= 256) {
            plugin.ReportNpcInteractionError(new InvalidOperationException(
                "NPC action capacity reached."));
            return false;
        }
        Fsm fsm = __instance.Fsm;
        NpcGunAction entry = new NpcGunAction { plugin = plugin, action = __instance,
            fsm = fsm, state = fsm == null ? null : fsm.ActiveState,
            dungeon = GameManager.Instance.Dungeon, epoch = plugin.sessionEpoch,
            floor = plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter };
        plugin.npcGunActions[__instance] = entry;
        bool run = NpcGunActionCurrent(entry);
        if (run) plugin.AdmitAuthorizedNpcAction(entry, ref run);
        return run;
    }

    /// <summary>
    /// An entry stays current only while it is open and this plugin, session, dungeon, epoch,
    /// floor, FSM and active state all match its snapshot, and the dictionary still maps the action
    /// to this very entry.
    /// </summary>
    static bool NpcGunActionCurrent(NpcGunAction entry) {
        EtgMultiplayerPlugin plugin = entry.plugin;
        NpcGunAction owned;
        return !entry.closed && Instance == plugin && plugin.sessionStarted &&
            GameManager.HasInstance && entry.dungeon != null &&
            ReferenceEquals(entry.dungeon, GameManager.Instance.Dungeon) &&
            entry.epoch == plugin.sessionEpoch &&
            entry.floor == (plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter) &&
            entry.fsm != null && entry.fsm.Active && entry.state != null &&
            ReferenceEquals(entry.action.Fsm, entry.fsm) &&
            ReferenceEquals(entry.fsm.ActiveState, entry.state) &&
            plugin.npcGunActions.TryGetValue(entry.action, out owned) &&
            ReferenceEquals(owned, entry);
    }

    /// <summary>
    /// Clones the body and replaces its single TossPlayerEquippedGun(PlayerController) call with
    /// the static debit method. An inserted ldarg_0 pushes the action as a third argument after
    /// owner and player. Labels and opening exception markers move to the inserted load, so jumps
    /// and try starts land before the extra push; end-of-block markers stay on the call. The loop
    /// runs backwards with inserts at index 0, which keeps marker order. Any count other than one
    /// throws, failing the patch.
    /// </summary>
    public static IEnumerable<CodeInstruction> NpcGunActionDebitTranspiler(
            IEnumerable<CodeInstruction> original, MethodBase __originalMethod) {
        bool witch = __originalMethod.DeclaringType == typeof(
            HutongGames.PlayMaker.Actions.TossCurrentGunInPot);
        if (!witch && __originalMethod.DeclaringType != typeof(
                HutongGames.PlayMaker.Actions.MunchCurrentGun))
            throw new InvalidOperationException("Unexpected NPC action.");
        MethodInfo native = AccessTools.Method(witch ? typeof(WitchCauldronController) :
            typeof(GunberMuncherController), "TossPlayerEquippedGun",
            new Type[]{ typeof(PlayerController) });
        MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
            witch ? "NpcWitchActionDebit" : "NpcMuncherActionDebit");
        List<CodeInstruction> instructions = new List<CodeInstruction>();
        int calls = 0;
        foreach (CodeInstruction original_instruction in original) {
            CodeInstruction instruction = new CodeInstruction(original_instruction);
            if ((instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt) &&
                    Equals(instruction.operand, native)) {
                CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                load.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                for (int i = instruction.blocks.Count - 1; i >= 0; i--) if (
                        instruction.blocks[i].blockType !=
                        ExceptionBlockType.EndExceptionBlock) {
                    load.blocks.Insert(0, instruction.blocks[i]);
                    instruction.blocks.RemoveAt(i);
                }
                instructions.Add(load);
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                calls++;
            }
            instructions.Add(instruction);
        }
        if (calls != 1)
            throw new InvalidOperationException("NPC action requires one native payment call.");
        return instructions;
    }

    /// <summary>
    /// Falls back to the native toss with no plugin, or with no session for an action that is
    /// neither tracked nor retired. Otherwise the toss is routed, and its bool result is discarded.
    /// </summary>
    public static void NpcMuncherActionDebit(GunberMuncherController owner,
            PlayerController player, FsmStateAction action) {
        if (Instance == null || (!Instance.sessionStarted &&
                !Instance.npcGunActions.ContainsKey(action) &&
                !Instance.NpcGunActionRetired(action, false)))
            owner.TossPlayerEquippedGun(player);
        else Instance.InvokeNpcGunAction(owner, player, action);
    }

    public static bool NpcWitchActionDebit(WitchCauldronController owner,
            PlayerController player, FsmStateAction action) {
        if (Instance == null || (!Instance.sessionStarted &&
                !Instance.npcGunActions.ContainsKey(action) &&
                !Instance.NpcGunActionRetired(action, false)))
            return owner.TossPlayerEquippedGun(player);
        return Instance.InvokeNpcGunAction(owner, player, action);
    }

    /// <summary>
    /// Refuses a debit while another is in flight, for an untracked, stale or already-invoked
    /// entry, or when the player cannot use the local NPC, so each entry debits at most once.
    /// During the native call npcGunActionCall points at the entry, so payment observations bind to
    /// it. Success needs the native result, exactly one confirmed payment and a current entry and
    /// payment.
    /// </summary>
    bool InvokeNpcGunAction(UnityEngine.Object owner, PlayerController player,
            FsmStateAction action) {
        NpcGunAction entry;
        if (npcGunActionCall != null || !npcGunActions.TryGetValue(action, out entry) ||
                entry.invoked || !NpcGunActionCurrent(entry) || !CanUseLocalNpc(player))
            return false;
        entry.invoked = true;
        entry.owner = owner;
        entry.player = player;
        bool admitted = true;
        AuthorizeNpcActionDebit(entry, ref admitted);
        if (!admitted) return false;
        npcGunActionCall = entry;
        try {
            WitchCauldronController witch = owner as WitchCauldronController;
            bool native = true;
            if (witch != null) native = witch.TossPlayerEquippedGun(player);
            else ((GunberMuncherController)owner).TossPlayerEquippedGun(player);
            entry.completed = native && entry.confirmed && entry.payment != null &&
                NpcGunActionCurrent(entry) && NpcGunPaymentCurrent(entry.payment);
            return entry.completed;
        } finally {
            // Clears the marker only if it still belongs to this entry.
            if (ReferenceEquals(npcGunActionCall, entry)) npcGunActionCall = null;
        }
    }

    /// <summary>
    /// Only a payment whose owner and player match the in-flight call is recorded. The first one
    /// sets confirmed; any later one forces it false. For example, two payments in one call leave
    /// confirmed false, so the call does not complete.
    /// </summary>
    void ObserveNpcActionPayment(NpcGunPayment payment, bool confirmed) {
        NpcGunAction entry = npcGunActionCall;
        if (entry == null || !ReferenceEquals(entry.plugin, this) ||
                !ReferenceEquals(entry.owner, payment.owner) ||
                !ReferenceEquals(entry.player, payment.player)) return;
        bool fresh= entry.payment == null; entry.payment = payment;
        entry.confirmed = fresh ? confirmed : false;
    }
    }
}
