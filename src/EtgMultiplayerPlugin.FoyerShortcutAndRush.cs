/*
 * Keeps the foyer shortcut elevator (rotation, selected target, boss-rush payment) in step from
 * host to clients over type-197 packets, and decides when the host starts the shared run from
 * where the party stands. On the host, the transpiled coroutine's last-target store is redirected
 * to WriteShortcutLastUsedTarget, which broadcasts an animated state snapshot; the payment postfix
 * broadcasts a non-animated one. Clients send throttled subtype-1 rotate requests, and the host
 * checks them and rotates its own elevator, which again leads to a broadcast. Clients accept
 * subtype-2 state only when its sequence is newer, then either play the turn or snap the visuals
 * to the end pose. TickFoyerGate runs on the host and calls RequestLobbyStart once the party is
 * assembled on the elevator floor or near the main door. ResetFoyerRushEntry clears the state
 * these paths share.
 */
using BepInEx;
using UnityEngine;
using HarmonyLib;
using System;
using System.Text;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using System.Runtime.InteropServices;
using System.Linq;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Rewrites the IL so that every stfld whose operand is OptionsLastShortcutTargetField
        /// becomes a call to WriteShortcutLastUsedTarget. The stack already holds the options
        /// object and then the string, which matches the helper's (GameOptions, string) parameters,
        /// so the call consumes exactly what the store would have. If the field or the helper
        /// lookup is null, every instruction passes through unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> FoyerShortcutRotateMoveNextTranspiler(IEnumerable<CodeInstruction> instructions) {
            MethodInfo helper = AccessTools.Method(typeof(EtgMultiplayerPlugin), "WriteShortcutLastUsedTarget",
                new Type[] { typeof(GameOptions), typeof(string) });
            foreach (CodeInstruction inst in instructions) {
                if (OptionsLastShortcutTargetField != null && helper != null && inst.opcode == OpCodes.Stfld && Equals(inst.operand, OptionsLastShortcutTargetField)) {
                    yield return new CodeInstruction(OpCodes.Call, helper);
                    continue;
                }
                yield return inst;
            }
        }
        /// <summary>
        /// Replaces RotateRight's direct save-slot write so client shortcut requests
        /// do not stain the local player's persisted foyer-shortcut choice.
        /// </summary>
        public static void WriteShortcutLastUsedTarget(GameOptions options, string target) {
            EtgMultiplayerPlugin p = Instance;
            // On a client the value is dropped, so the local options keep whatever they held
            // before.
            if (p != null && p.IsClient) {
                return;
            }
            if (options != null) options.lastUsedShortcutTarget = target;
            // Only a hosting instance in the foyer broadcasts, and it sets animate so receiving
            // clients play the turn instead of snapping to it.
            if (p != null && p.hosting && !p.IsClient && GameManager.HasInstance && GameManager.Instance != null && GameManager.Instance.IsFoyer) {
                p.BroadcastFoyerShortcutStateFromHost(true);
            }
        }
        /// <summary>
        /// Host-only postfix. It caches the elevator it ran on as foyerShortcutController and
        /// pushes a non-animated snapshot, so clients pick up changes such as the paid flag without
        /// replaying a turn.
        /// </summary>
        public static void FoyerShortcutPaymentValidPostfix(ShortcutElevatorController __instance) {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.hosting || p.IsClient || __instance == null) {
                return;
            }
            p.foyerShortcutController = __instance;
            if (GameManager.HasInstance && GameManager.Instance != null && GameManager.Instance.IsFoyer) {
                p.BroadcastFoyerShortcutStateFromHost(false);
            }
        }

        /// <summary>
        /// Host-side rotation for a client request. It returns false once the session has started,
        /// when a reflection handle is missing, when the runtime shortcut list is empty, when the
        /// elevator is departing, or when the player check reports false (the check is skipped if
        /// its handle is null). When idle it starts RotateRight with step +1 or -1 and index -1.
        /// While a rotation is running it only sets the queued-left and queued-right fields,
        /// exactly one of them true.
        /// </summary>
        internal bool TryHostRotateShortcut(ShortcutElevatorController elevator, bool dirRight) {
            if (elevator == null || !hosting || IsClient || sessionStarted) {
                return false;
            }
            if (RushShortcuts == null || RushRotating == null || RushDeparting == null) {
                return false;
            }
            List<ShortcutDefinition> shortcuts = RushShortcuts.GetValue(elevator) as List<ShortcutDefinition>;
            if (shortcuts == null || shortcuts.Count == 0) {
                return false;
            }
            if ((bool)RushDeparting.GetValue(elevator)) {
                return false;
            }
            bool playersOk = RushCheckPlayers == null || (bool)RushCheckPlayers.Invoke(elevator, null);
            if (!playersOk) {
                return false;
            }
            // Stored so the next captured snapshot reports the direction of the latest host
            // rotation.
            lastHostShortcutDirRight = dirRight;
            bool rotating = (bool)RushRotating.GetValue(elevator);
            if (!rotating) {
                string animA = dirRight ? "bullet_elevator_turn" : "bullet_elevator_turn_reverse";
                string animB = dirRight ? "bullet_elevator_bullet_turn" : "bullet_elevator_bullet_turn_reverse";
                elevator.StartCoroutine(elevator.RotateRight(animA, animB, dirRight ? 1 : -1, -1));
            } else {
                if (RushQueuedLeft != null) RushQueuedLeft.SetValue(elevator, !dirRight);
                if (RushQueuedRight != null) RushQueuedRight.SetValue(elevator, dirRight);
            }
            return true;
        }

        /// <summary>
        /// A client without an assigned slot (slot 0) sends nothing, and neither does one without a
        /// manual peer.
        /// </summary>
        private void SendFoyerShortcutRotateRequest(bool dirRight) {
            if (!IsClient || mySlot == 0 || !HasManualPeer || sessionStarted) {
                return;
            }
            // Throttle of one request per 0.35 s of unscaled time. For example, a press at 10.0
            // blocks further requests until 10.35, even while the game is paused or slowed.
            if (Time.unscaledTime < nextClientShortcutRequestAt) {
                return;
            }
            nextClientShortcutRequestAt = Time.unscaledTime + 0.35f;
            byte[] req = BuildFoyerShortcutRequestPacket(mySlot, dirRight);
            SendTo(req, manualPeer);
        }

        /// <summary>
        /// Fixed 24-byte request with subtype 1 in byte 6 and the direction in byte 7: 1 for right,
        /// 2 for left. IsCompleteFoyerShortcutPacket accepts only those two values and this exact
        /// length.
        /// </summary>
        internal static byte[] BuildFoyerShortcutRequestPacket(byte slot, bool dirRight) {
            byte[] pkt = new byte[24];
            WritePacketHeader(pkt, 197, slot, Vector3.zero, 0, 0, 0);
            pkt[6] = 1;
            pkt[7] = dirRight ? (byte)1 : (byte)2;
            return pkt;
        }

        /// <summary>
        /// Body after the header: byte 6 is subtype 2, byte 7 holds flags (1 animate, 2 direction
        /// right, 4 boss rush paid, 8 target present), bytes 8-9 the sequence in little-endian
        /// order, byte 10 the signed defined index, byte 11 the name length, then up to 64 UTF-8
        /// name bytes from byte 12.
        /// </summary>
        internal static byte[] BuildFoyerShortcutStatePacket(ushort seq, bool animate, bool dirRight,
            bool bossRushPaid, int definedIndex, string targetLevelName) {
            byte[] nameBytes = string.IsNullOrEmpty(targetLevelName) ? new byte[0] : Encoding.UTF8.GetBytes(targetLevelName);
            // Names longer than 64 encoded bytes are cut at byte 64.
            int nameLen = nameBytes.Length > 64 ? 64 : nameBytes.Length;
            // The total is 12 plus the name length, but never under 24. A 5-byte name gives 24
            // bytes; a 20-byte name gives 32.
            int ext = 12 + nameLen;
            if (ext < 24) {
                ext = 24;
            }
            byte[] pkt = new byte[ext];
            WritePacketHeader(pkt, 197, 0, Vector3.zero, 0, 0, 0);
            byte flags = 0;
            if (animate) {
                flags |= 1;
            }
            if (dirRight) {
                flags |= 2;
            }
            if (bossRushPaid) {
                flags |= 4;
            }
            // Flag 8 is set when either an index or a name is present. Without it the client
            // applies only the paid flag.
            if (definedIndex >= 0 || nameLen > 0) {
                flags |= 8;
            }
            pkt[6] = 2;
            pkt[7] = flags;
            // Low byte first, so sequence 300 is written as 44 and then 1.
            pkt[8] = (byte)(seq & 0xFF);
            pkt[9] = (byte)((seq >> 8) & 0xFF);
            int idx = definedIndex;
            // Clamped to -1..127 so the value fits a signed byte; -1 is written as 255 and read
            // back as -1.
            if (idx < -1) {
                idx = -1;
            }
            if (idx > 127) {
                idx = 127;
            }
            pkt[10] = unchecked((byte)(sbyte)idx);
            pkt[11] = (byte)nameLen;
            if (nameLen > 0) {
                Buffer.BlockCopy(nameBytes, 0, pkt, 12, nameLen);
            }
            return pkt;
        }

        internal static bool TryParseFoyerShortcutStatePacket(byte[] data, out ushort seq, out byte flags,
            out int definedIndex, out string targetLevelName) {
            seq = 0;
            flags = 0;
            definedIndex = -1;
            targetLevelName = "";
            // On failure every out value keeps its default (index -1, empty name). Byte 4 must
            // carry 197 and byte 6 must be subtype 2.
            if (data == null || data.Length < 12 || data[4] != 197) {
                return false;
            }
            if (data[6] != 2) {
                return false;
            }
            flags = data[7];
            // Rebuilds the little-endian sequence from bytes 8 and 9.
            seq = (ushort)(data[8] | (data[9] << 8));
            // Sign-extends the byte, so 255 becomes -1, meaning no index.
            definedIndex = unchecked((sbyte)data[10]);
            int nameLen = data[11];
            // Rejects a declared name over 64 bytes or one that would run past the buffer. Unlike
            // IsCompleteFoyerShortcutPacket, this does not require the total length to match
            // exactly.
            if (nameLen > 64 || 12 + nameLen > data.Length) {
                return false;
            }
            if (nameLen > 0) {
                targetLevelName = Encoding.UTF8.GetString(data, 12, nameLen);
            }
            return true;
        }

        /// <summary>
        /// Framing check over a slice of a larger buffer. A request must be exactly 24 bytes with a
        /// direction byte of 1 or 2. A state packet must be exactly max(24, 12 + name length)
        /// bytes, with a name length of at most 64. Any other subtype, a slice under 8 bytes, or a
        /// slice past the array end is rejected. Byte 4 is not examined here.
        /// </summary>
        internal static bool IsCompleteFoyerShortcutPacket(byte[] data, int offset, int length) {
            if (data == null || offset < 0 || length < 8 || offset + length > data.Length) {
                return false;
            }
            byte sub = data[offset + 6];
            if (sub == 1) {
                return length == 24 &&
                       (data[offset + 7] == 1 || data[offset + 7] == 2);
            }
            if (sub == 2) {
                if (length < 12) {
                    return false;
                }
                int nameLen = data[offset + 11];
                if (nameLen > 64) {
                    return false;
                }
                int expected = 12 + nameLen;
                if (expected < 24) {
                    expected = 24;
                }
                return length == expected;
            }
            return false;
        }

        /// <summary>
        /// Lookup order is the cached controller, then the elevator recorded from the host's floor
        /// contact, then a scene search whose result is cached. If the search finds nothing, the
        /// cache stays null and the next call searches again.
        /// </summary>
        private ShortcutElevatorController ResolveFoyerShortcutController() {
            if (foyerShortcutController != null) {
                return foyerShortcutController;
            }
            if (foyerRushElevator != null) {
                return foyerRushElevator;
            }
            foyerShortcutController = UnityEngine.Object.FindObjectOfType<ShortcutElevatorController>();
            return foyerShortcutController;
        }

        /// <summary>
        /// Builds a host snapshot, or returns null when no elevator is found. The defined index
        /// comes from matching the target name and both boss-rush flags against definedShortcuts. A
        /// selection not found there still travels by name, with index -1.
        /// </summary>
        private byte[] CaptureHostFoyerShortcutStatePacket(bool animate) {
            ShortcutElevatorController elevator = ResolveFoyerShortcutController();
            if (elevator == null) {
                return null;
            }
            ShortcutDefinition? selection = ReadFoyerRushSelection(elevator);
            int idx = -1;
            string targetName = "";
            if (selection.HasValue) {
                targetName = selection.Value.targetLevelName ?? "";
                if (elevator.definedShortcuts != null) {
                    for (int i = 0; i < elevator.definedShortcuts.Length; i++) {
                        if (elevator.definedShortcuts[i].targetLevelName == selection.Value.targetLevelName &&
                            elevator.definedShortcuts[i].IsBossRush == selection.Value.IsBossRush &&
                            elevator.definedShortcuts[i].IsSuperBossRush == selection.Value.IsSuperBossRush) {
                            idx = i;
                            break;
                        }
                    }
                }
            }
            bool bossPaid = RushPaid != null && (bool)RushPaid.GetValue(elevator);
            // The counter rises once per snapshot and skips 0 on wraparound, because clients treat
            // 0 as nothing received yet.
            hostFoyerShortcutSeq++;
            if (hostFoyerShortcutSeq == 0) {
                hostFoyerShortcutSeq = 1;
            }
            return BuildFoyerShortcutStatePacket(hostFoyerShortcutSeq, animate, lastHostShortcutDirRight,
                bossPaid, idx, targetName);
        }

        /// <summary>
        /// Sends only to peers with an assigned slot above 0 and a lastRx under 8; all other peers
        /// are skipped.
        /// </summary>
        private void BroadcastFoyerShortcutStateFromHost(bool animate) {
            if (!hosting || IsClient || sessionStarted) {
                return;
            }
            byte[] pkt = CaptureHostFoyerShortcutStatePacket(animate);
            if (pkt == null) {
                return;
            }
            foreach (Peer p in peers.Values) {
                if (p.assignedSlot <= 0 || p.lastRx >= 8f) {
                    continue;
                }
                SendTo(pkt, p.handle);
            }
        }

        /// <summary>
        /// Single-peer variant that is always non-animated, so the receiver snaps instead of
        /// playing a turn. It still uses up a sequence number, and later broadcasts remain newer
        /// for every client.
        /// </summary>
        private void SendFoyerShortcutStateToPeer(Peer peer) {
            if (!hosting || IsClient || sessionStarted || peer == null) {
                return;
            }
            byte[] pkt = CaptureHostFoyerShortcutStatePacket(false);
            if (pkt != null) {
                SendTo(pkt, peer.handle);
            }
        }

        /// <summary>
        /// Host handler for subtype-1 requests. It acts only for peers in slots 1 to 3 with a
        /// lastRx under 8, and only while the host is in the foyer.
        /// </summary>
        private void HandleFoyerShortcutSyncHost(byte[] data, PeerHandle from) {
            if (!hosting || IsClient || sessionStarted || data == null || data.Length < 8) {
                return;
            }
            if (data[6] != 1) {
                return;
            }
            Peer p;
            if (!peers.TryGetValue(from, out p) || p.assignedSlot < 1 || p.assignedSlot > 3 || p.lastRx >= 8f) {
                return;
            }
            if (!GameManager.HasInstance || GameManager.Instance == null || !GameManager.Instance.IsFoyer) {
                return;
            }
            // Any direction byte other than 2 is treated as right.
            bool dirRight = data[7] != 2;
            ShortcutElevatorController elevator = ResolveFoyerShortcutController();
            if (elevator != null) {
                TryHostRotateShortcut(elevator, dirRight);
            }
        }

        /// <summary>
        /// Client handler for state packets. Packets that fail parsing or are not newer are ignored
        /// before any state changes.
        /// </summary>
        private void HandleFoyerShortcutSyncClient(byte[] data) {
            if (!IsClient || sessionStarted) {
                return;
            }
            ushort seq;
            byte flags;
            int definedIndex;
            string targetName;
            if (!TryParseFoyerShortcutStatePacket(data, out seq, out flags, out definedIndex, out targetName)) {
                return;
            }
            // Ordering that survives wraparound: the difference is read as a signed 16-bit value,
            // so a packet is accepted when it is 1 to 32767 steps ahead. With 65535 stored, an
            // incoming 2 gives 3 and is accepted, while 65534 gives -1 and is dropped. A stored 0
            // accepts any packet.
            if (clientFoyerShortcutSeq != 0 && unchecked((short)(seq - clientFoyerShortcutSeq)) <= 0) {
                return;
            }
            clientFoyerShortcutSeq = seq;
            // Kept as pending state that ApplyClientFoyerShortcutState reads. Applying it does not
            // clear hasPendingFoyerShortcutState.
            hasPendingFoyerShortcutState = true;
            pendingFoyerShortcutFlags = flags;
            pendingFoyerShortcutDefinedIndex = definedIndex;
            pendingFoyerShortcutTarget = targetName ?? "";
            bool animate = (flags & 1) != 0;
            ApplyClientFoyerShortcutState(animate);
        }

        /// <summary>
        /// The index wins when it is in range. Otherwise the first definedShortcuts entry with the
        /// same target name is used, with the boss-rush flags ignored. Returns false for an empty
        /// array, a null or empty name, or no match.
        /// </summary>
        private static bool TryResolveShortcutDefinition(ShortcutElevatorController elevator, int definedIndex,
            string targetLevelName, out ShortcutDefinition resolved) {
            resolved = default(ShortcutDefinition);
            if (elevator == null || elevator.definedShortcuts == null || elevator.definedShortcuts.Length == 0) {
                return false;
            }
            if (definedIndex >= 0 && definedIndex < elevator.definedShortcuts.Length) {
                resolved = elevator.definedShortcuts[definedIndex];
                return true;
            }
            if (!string.IsNullOrEmpty(targetLevelName)) {
                for (int i = 0; i < elevator.definedShortcuts.Length; i++) {
                    if (elevator.definedShortcuts[i].targetLevelName == targetLevelName) {
                        resolved = elevator.definedShortcuts[i];
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for an entry in the runtime list whose name and both boss-rush flags match. When
        /// none matches, it appends the definition, so the list grows to hold a target the client's
        /// list lacked. Returns that index, or -1 when the list cannot be read.
        /// </summary>
        private static int EnsureClientAvailableShortcutIndex(ShortcutElevatorController elevator, ShortcutDefinition def) {
            if (elevator == null || RushShortcuts == null) {
                return -1;
            }
            List<ShortcutDefinition> shortcuts = RushShortcuts.GetValue(elevator) as List<ShortcutDefinition>;
            if (shortcuts == null) {
                return -1;
            }
            for (int i = 0; i < shortcuts.Count; i++) {
                if (shortcuts[i].targetLevelName == def.targetLevelName &&
                    shortcuts[i].IsBossRush == def.IsBossRush &&
                    shortcuts[i].IsSuperBossRush == def.IsSuperBossRush) {
                    return i;
                }
            }
            shortcuts.Add(def);
            return shortcuts.Count - 1;
        }

        /// <summary>
        /// Plays the clip, jumps to its last frame and stops, leaving the sprite in the clip's
        /// final pose. A null animator, empty name, unknown clip or frameless clip leaves the
        /// animator as it was.
        /// </summary>
        internal static void SnapAnimatorToEndFrame(tk2dSpriteAnimator animator, string clipName) {
            if (animator == null || string.IsNullOrEmpty(clipName)) {
                return;
            }
            tk2dSpriteAnimationClip clip = animator.GetClipByName(clipName);
            if (clip == null || clip.frames == null || clip.frames.Length == 0) {
                return;
            }
            animator.Play(clip);
            animator.SetFrame(clip.frames.Length - 1);
            animator.Stop();
        }

        /// <summary>
        /// Applies the pending host state only in the foyer and only when an elevator resolves.
        /// </summary>
        private void ApplyClientFoyerShortcutState(bool animate) {
            if (!IsClient || !hasPendingFoyerShortcutState) {
                return;
            }
            if (!GameManager.HasInstance || GameManager.Instance == null || !GameManager.Instance.IsFoyer) {
                return;
            }
            ShortcutElevatorController elevator = ResolveFoyerShortcutController();
            if (elevator == null) {
                return;
            }
            // The paid flag is written before the target check, so it applies even when the packet
            // carries no target.
            bool bossPaid = (pendingFoyerShortcutFlags & 4) != 0;
            bool dirRight = (pendingFoyerShortcutFlags & 2) != 0;
            bool hasTarget = (pendingFoyerShortcutFlags & 8) != 0;
            if (RushPaid != null) {
                RushPaid.SetValue(elevator, bossPaid);
            }
            if (!hasTarget) {
                return;
            }
            ShortcutDefinition resolved;
            if (!TryResolveShortcutDefinition(elevator, pendingFoyerShortcutDefinedIndex, pendingFoyerShortcutTarget, out resolved)) {
                return;
            }
            int idx = EnsureClientAvailableShortcutIndex(elevator, resolved);
            if (idx < 0) {
                return;
            }
            bool rotating = RushRotating != null && (bool)RushRotating.GetValue(elevator);
            // Animated path: starts the elevator's own rotation with the resolved index after
            // clearing suppressClientShortcutStartRotate. The selection field is not written here,
            // and the floor text refresh below is skipped.
            if (animate && !rotating) {
                string animA = dirRight ? "bullet_elevator_turn" : "bullet_elevator_turn_reverse";
                string animB = dirRight ? "bullet_elevator_bullet_turn" : "bullet_elevator_bullet_turn_reverse";
                suppressClientShortcutStartRotate = false;
                elevator.StartCoroutine(elevator.RotateRight(animA, animB, dirRight ? 1 : -1, idx));
                return;
            }
            // Reached when no animation was asked for or a rotation is already running; the
            // selection is set directly.
            if (RushSelection != null) {
                RushSelection.SetValue(elevator, idx);
            }
            // No animation: settle the shortcut visuals to the final hosted pose.
            if (!rotating) {
                SnapAnimatorToEndFrame(elevator.RotatorBase, dirRight ? "bullet_elevator_turn" : "bullet_elevator_turn_reverse");
                SnapAnimatorToEndFrame(elevator.RotatorShells, dirRight ? "bullet_elevator_bullet_turn" : "bullet_elevator_bullet_turn_reverse");
                SnapAnimatorToEndFrame(elevator.Elevator, "bullet_elevator_arrive");
                if (elevator.Elevator != null && elevator.Elevator.sprite != null && elevator.Elevator.sprite.renderer != null) {
                    elevator.Elevator.sprite.renderer.enabled = true;
                }
                if (elevator.ElevatorFloor != null) {
                    elevator.ElevatorFloor.enabled = true;
                }
                if (elevator.PlayerBlocker != null) {
                    elevator.PlayerBlocker.enabled = false;
                }
            }
            // Runs whether or not a rotation is in progress. The sherpa text call is skipped when
            // its handle is missing or the key is empty.
            elevator.UpdateFloorSprite(resolved);
            if (RushSetSherpaText != null && !string.IsNullOrEmpty(resolved.sherpaTextKey)) {
                RushSetSherpaText.Invoke(elevator, new object[] { resolved.sherpaTextKey });
            }
        }

        /// <summary>
        /// Client prefix for boss-rush payment. When the selection is an unpaid boss rush, it
        /// returns false, so the original method is skipped, and shows a 5-second info box 2 units
        /// above the elevator. In every other case the original runs.
        /// </summary>
        public static bool FoyerBossRushPaymentPrefix(ShortcutElevatorController __instance) {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.IsClient || !GameManager.Instance.IsFoyer) {
                return true;
            }
            ShortcutDefinition? selection = ReadFoyerRushSelection(__instance);
            if (!selection.HasValue || !selection.Value.IsBossRush || (bool)RushPaid.GetValue(__instance)) {
                return true;
            }
            TextBoxManager.ShowInfoBox(__instance.transform.position + new Vector3(0f, 2f, 0f), __instance.transform, 5f,
                MenuText("Boss Rush is started and paid for by the host; clients do not need to pay.",
                         "Boss Rush由主机发起并支付，客机无需付款"), true, false);
            return false;
        }

        /// <summary>
        /// Returns the runtime list entry at the selection index. Returns null when a handle or the
        /// list is missing or the index is out of range.
        /// </summary>
        private static ShortcutDefinition? ReadFoyerRushSelection(ShortcutElevatorController elevator) {
            if (elevator == null || RushShortcuts == null || RushSelection == null) {
                return null;
            }
            List<ShortcutDefinition> shortcuts = RushShortcuts.GetValue(elevator) as List<ShortcutDefinition>;
            int selection = (int)RushSelection.GetValue(elevator);
            if (shortcuts == null || selection < 0 || selection >= shortcuts.Count) {
                return null;
            }
            return shortcuts[selection];
        }

        /// <summary>
        /// Requires an unpaused, non-loading foyer, a valid selection, and an enabled floor
        /// renderer, with the elevator neither rotating nor departing. Boss or super boss rush also
        /// needs the paid flag. Once frozen, the selection must still equal the one captured at
        /// freeze time.
        /// </summary>
        private bool FoyerRushAvailable() {
            GameManager gm = GameManager.Instance;
            ShortcutDefinition? selection = ReadFoyerRushSelection(foyerRushElevator);
            if (gm == null || !gm.IsFoyer || gm.IsLoadingLevel || gm.IsPaused || selection == null ||
                (foyerRushFrozen && !selection.Equals(foyerRushSelection)) ||
                foyerRushFloor == null || foyerRushFloor.renderer == null || !foyerRushFloor.renderer.enabled) {
                return false;
            }
            bool bossMode = selection.Value.IsBossRush || selection.Value.IsSuperBossRush;
            if (bossMode && (RushPaid == null || !(bool)RushPaid.GetValue(foyerRushElevator))) {
                return false;
            }
            return RushRotating != null && !(bool)RushRotating.GetValue(foyerRushElevator) &&
                   RushDeparting != null && !(bool)RushDeparting.GetValue(foyerRushElevator);
        }

        /// <summary>
        /// Tests one slot against the elevator floor. For the local slot the player's sprite
        /// bottom-centre replaces the transform position; remote slots use their net position.
        /// Callers check FoyerRushAvailable first, which guarantees foyerRushFloor is set.
        /// </summary>
        private bool FoyerRushContains(int slot) {
            Vector2 point; bool present;
            ObserveFoyerSlot(slot, out point, out present);
            // The observed point stays infinite for absent, dead, ghost or stale slots, which
            // rejects them here.
            if (!present || !IsFinite(point.x) || !IsFinite(point.y)) {
                return false;
            }
            if (slot == mySlot) {
                var local = GameManager.Instance.PrimaryPlayer;
                if (local == null) {
                    return false;
                }
                point = local.SpriteBottomCenter.XY();
            }
            return foyerRushFloor.ContainsPoint(point, int.MaxValue, true);
        }

        /// <summary>
        /// Once frozen this always chooses the rush assembly. Otherwise it needs lobby stage 0, an
        /// available rush and the local player on the floor.
        /// </summary>
        private bool UseFoyerRushAssembly() {
            if (foyerRushFrozen) {
                return true;
            }
            return lobbyStage == 0 && FoyerRushAvailable() && FoyerRushContains(mySlot);
        }

        /// <summary>
        /// Bit n stands for slot n, so slots 0 and 2 on the floor give 5. The result keeps only
        /// lobby members that are flagged in the foyer and not holding.
        /// </summary>
        private byte FoyerRushAssemblyMask() {
            if (!FoyerRushAvailable()) {
                return 0;
            }
            byte mask = 0;
            for (int slot = 0; slot <= 3; slot++) {
                if (FoyerRushContains(slot)) {
                    mask |= (byte)(1 << slot);
                }
            }
            return (byte)(mask & lobbyMembers & lobbyFoyerMask & ~lobbyHoldMask);
        }

        /// <summary>
        /// Records the current choice and, when frozen, the selection. A later change of selection
        /// then makes FoyerRushAvailable refuse.
        /// </summary>
        private void FreezeFoyerRushEntry() {
            foyerRushFrozen = UseFoyerRushAssembly();
            foyerRushSelection = foyerRushFrozen ? ReadFoyerRushSelection(foyerRushElevator) : null;
        }

        /// <summary>
        /// Zeroing both sequence counters means the next host snapshot is accepted whatever its
        /// number, and the host restarts numbering from 1.
        /// </summary>
        private void ResetFoyerRushEntry() {
            foyerRushFrozen = false;
            foyerRushSelection = null;
            foyerRushElevator = null;
            foyerRushFloor = null;
            foyerShortcutController = null;
            suppressClientShortcutStartRotate = false;
            hostFoyerShortcutSeq = 0;
            clientFoyerShortcutSeq = 0;
            hasPendingFoyerShortcutState = false;
            pendingFoyerShortcutFlags = 0;
            pendingFoyerShortcutDefinedIndex = -1;
            pendingFoyerShortcutTarget = "";
        }

        /// <summary>
        /// Prefix for the boss-rush floor contact. Outside an online foyer the original runs. On a
        /// client it never runs, and on the host it runs only for the host's primary player.
        /// </summary>
        public static bool FoyerBossRushPrefix(ShortcutElevatorController __instance, SpeculativeRigidbody otherSpecRigidbody,
            SpeculativeRigidbody sourceSpecRigidbody) {
            EtgMultiplayerPlugin p = Instance;
            GameManager gm = GameManager.Instance;
            if (p == null || gm == null || !gm.IsFoyer || (!p.hosting && !p.IsClient)) {
                return true;
            }
            if (p.IsClient) {
                return false;
            }
            if (otherSpecRigidbody == null || otherSpecRigidbody.GetComponent<PlayerController>() != gm.PrimaryPlayer) {
                return false;
            }
            // Before the run starts, the host's floor contact records the elevator and floor
            // that the party assembles on.
            if (!p.sessionStarted && p.lobbyStage == 0) {
                p.foyerRushElevator = __instance;
                p.foyerRushFloor = sourceSpecRigidbody;
            }
            // The original proceeds only after the session starts, for the recorded elevator and
            // floor, with the entry frozen and the floor mask exactly equal to a nonzero
            // lobbyLoadMembers. For example, a value of 3 needs slots 0 and 1 on the floor and no
            // other member.
            return __instance == p.foyerRushElevator && sourceSpecRigidbody == p.foyerRushFloor && p.sessionStarted &&
                   p.foyerRushFrozen && p.lobbyLoadMembers != 0 && p.FoyerRushAssemblyMask() == p.lobbyLoadMembers;
        }

        /// <summary>
        /// Also patches the main door trigger and the character flag hint, both as prefixes.
        /// </summary>
        private void InstallFoyerGateHooks(Harmony harmony) {
            InstallFoyerBossRushHooks(harmony);
            harmony.Patch(AccessTools.Method(typeof(FoyerGungeonDoor), "OnTriggered"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("FoyerPartyDoorPrefix")));
            harmony.Patch(AccessTools.Method(typeof(FoyerCharacterSelectFlag), "ToggleOverheadElementVisibility"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("FoyerCharacterHintPrefix")));
            LogBoth("Foyer front door waits for the full online party before starting the shared run.");
        }

        // Only suppress the vanilla hint while the local hold is truly active;
        // ordinary browsing remains unchanged.
        public static void FoyerCharacterHintPrefix(ref bool value) {
            if (Instance != null && Instance.FoyerLobbyInputHeld()) {
                value = false;
            }
        }

        /// <summary>
        /// The main door loads neither a custom level nor character select, does not return from
        /// the tutorial, and is not the southern door.
        /// </summary>
        private static bool IsMainFoyerDoor(FoyerGungeonDoor door) {
            return door != null && !door.LoadsCustomLevel && !door.LoadsCharacterSelect &&
                   !door.ReturnToFoyerFromTutorial && !door.southernDoor;
        }

        // In an online session the main door's own transition is suppressed; the door is
        // only recorded so the party gate can start the shared run.
        public static bool FoyerPartyDoorPrefix(FoyerGungeonDoor __instance) {
            EtgMultiplayerPlugin p = Instance;
            GameManager gm = GameManager.Instance;
            // The door is also captured while a level is loading, not only in the foyer itself.
            if (p == null || gm == null || (!p.hosting && !p.IsClient) ||
                (!gm.IsFoyer && !gm.IsLoadingLevel) || !IsMainFoyerDoor(__instance)) {
                return true;
            }
            p.foyerPartyDoor = __instance;
            return false;
        }

        /// <summary>
        /// The anchor sits 1.5 units below the rigidbody centre, or below the transform position
        /// when the door has no rigidbody.
        /// </summary>
        private static Vector2 FoyerAssemblyPoint(FoyerGungeonDoor door) {
            Vector2 anchor = (door.specRigidbody != null ? door.specRigidbody.UnitCenter : (Vector2)door.transform.position)
                             + Vector2.down * 1.5f;
            return anchor;
        }

        /// <summary>
        /// The point stays at positive infinity unless a position is known: for the local slot, a
        /// living non-ghost player; for a remote slot, a known position and identity on floor 0
        /// with a packet in the last 1.5 s. A connected but unseen slot is therefore required but
        /// never present.
        /// </summary>
        private void ObserveFoyerSlot(int slot, out Vector2 point, out bool connected) {
            point = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            GameManager gm = GameManager.Instance;
            if (slot == mySlot) {
                // The host is always connected; a client counts only once it has a slot above 0.
                connected = (hosting && !IsClient) || (IsClient && mySlot > 0);
                if (connected && gm != null && gm.PrimaryPlayer != null && !gm.PrimaryPlayer.IsGhost &&
                    gm.PrimaryPlayer.healthHaver != null && !gm.PrimaryPlayer.healthHaver.IsDead) {
                    point = gm.PrimaryPlayer.transform.position;
                }
                return;
            }
            Peer peer;
            connected = remotePlayers.TryGetValue(slot, out peer);
            if (connected && peer.hasPos && peer.hasIdentity && peer.floor == 0 &&
                Time.unscaledTime - peer.lastPacketTime <= 1.5f) {
                point = peer.netPos;
            }
        }

        // Every connected slot must stand within the assembly radius of the main door.
        private bool EvaluateFoyerGate(FoyerGungeonDoor door, out int present, out int required) {
            present = 0;
            required = 0;
            if (!IsMainFoyerDoor(door)) {
                return false;
            }
            Vector2 anchor = FoyerAssemblyPoint(door);
            float maxDistSq = 2.5f * 2.5f;
            bool finite = IsFinite(anchor.x) && IsFinite(anchor.y) && IsFinite(2.5f);
            for (int slot = 0; slot <= 3; slot++) {
                Vector2 point; bool connected;
                ObserveFoyerSlot(slot, out point, out connected);
                if (!connected) {
                    continue;
                }
                required++;
                float distSq = (point - anchor).sqrMagnitude;
                if (distSq <= maxDistSq) {
                    present++;
                }
                // Any connected slot outside the 2.5 radius (6.25 squared), or with an unknown
                // position, fails the gate. The present count still includes those inside, so on
                // failure the counts only feed the diagnostic log.
                if (!IsFinite(point.x) || !IsFinite(point.y) || distSq > maxDistSq) {
                    finite = false;
                }
            }
            return finite && required > 0;
        }

        /// <summary>
        /// Per-frame gate. Clients run only the door scan; the start decision is made on the host.
        /// </summary>
        private void TickFoyerGate(float dt) {
            GameManager gm = GameManager.Instance;
            if (gm == null || !gm.IsFoyer || gm.IsLoadingLevel || gm.PrimaryPlayer == null ||
                (!hosting && !IsClient)) {
                return;
            }
            foyerGateScanTimer -= dt;
            // While no main door is known, the scene is searched at most every 0.5 s.
            if (foyerPartyDoor == null && foyerGateScanTimer <= 0f) {
                foyerGateScanTimer = 0.5f;
                foreach (FoyerGungeonDoor door in UnityEngine.Object.FindObjectsOfType<FoyerGungeonDoor>()) {
                    if (IsMainFoyerDoor(door)) {
                        foyerPartyDoor = door;
                        break;
                    }
                }
            }
            // From here on only the host acts, and only before the session starts, at lobby stage
            // 0 and unpaused.
            if (!hosting || IsClient || sessionStarted || lobbyStage != 0 || gm.IsPaused) {
                return;
            }
            // Rush path: needs at least two lobby members, and the floor mask must equal
            // lobbyMembers exactly. The door gate is never tried while this path is in use.
            if (UseFoyerRushAssembly()) {
                if (CountLobbyMembers(lobbyMembers) >= 2 &&
                    FoyerRushAssemblyMask() == lobbyMembers) {
                    RequestLobbyStart();
                }
                return;
            }
            int present, required;
            // Door path: needs at least two connected slots, all within the radius, plus clear
            // admissions, known characters, every member flagged in the foyer and no exclusive
            // work pending.
            if (EvaluateFoyerGate(foyerPartyDoor, out present, out required) && required >= 2 &&
                LobbyAdmissionsClear() && LobbyCharactersKnown() &&
                (lobbyFoyerMask & lobbyMembers) == lobbyMembers && LobbyExclusiveWorkClear()) {
                RequestLobbyStart();
                return;
            }
            // The refusal log is written at most once per second of unscaled time.
            if (Time.unscaledTime >= foyerGateDiagnosticAt) {
                foyerGateDiagnosticAt = Time.unscaledTime + 1f;
                LogBoth("Foyer gate refused: present=" + present + " required=" + required +
                        " admissions=" + LobbyAdmissionsClear() +
                        " chars=" + LobbyCharactersKnown() + " foyer=" + lobbyFoyerMask +
                        " members=" + lobbyMembers + " epoch=" + lobbyEpoch +
                        " stage=" + lobbyStage + " ready=" + lobbyReady + " work=" +
                        LobbyExclusiveWorkClear());
            }
        }

        /// <summary>
        /// Door-path mask uses the same 2.5 radius squared. Infinite positions give an infinite
        /// distance, so unseen slots never set a bit.
        /// </summary>
        private byte FoyerAssemblyMask() {
            if (UseFoyerRushAssembly()) {
                return FoyerRushAssemblyMask();
            }
            if (!IsMainFoyerDoor(foyerPartyDoor)) {
                return 0;
            }
            byte mask = 0;
            Vector2 anchor = FoyerAssemblyPoint(foyerPartyDoor);
            float maxDistSq = 6.25f;
            for (int slot = 0; slot <= 3; slot++) {
                Vector2 point; bool connected;
                ObserveFoyerSlot(slot, out point, out connected);
                if (connected && (point - anchor).sqrMagnitude <= maxDistSq) {
                    mask |= (byte)(1 << slot);
                }
            }
            return (byte)(mask & lobbyMembers & lobbyFoyerMask & ~lobbyHoldMask);
        }
    }
}
