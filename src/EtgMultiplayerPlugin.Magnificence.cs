/*
 * Keeps the game's magnificence value consistent across a host and up to three client slots, and
 * gates minimap teleports on clients. Harmony patches count native magnificence adds, forward item
 * pickups, and replace the native current-magnificence result with a shared value. The host (not
 * IsClient) owns that value: its own pickups add to it directly, and clients send a cumulative
 * per-ledger sum that the host turns into increments. The host broadcasts a state packet tagged
 * with a run epoch and revision, clients adopt it, and both sides write the result back into the
 * native player and dungeon fields every tick. Client minimap teleports are never run by the
 * native method; instead a numbered request is sent to the host and retried until a verdict
 * arrives or six requests have gone out.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns 1 minus a clamped exponential fit, with negative m treated as 0. For example, m
        /// = 0 gives a fit of about 0.99985 and a chance near 0.00015, while m = 1 gives
        /// exp(-1.626) ≈ 0.197, a fit of about 0.202 and a chance of about 0.80. In this file it is
        /// only used to log downgrades and to serve the test entry point.
        /// </summary>
        private static float MagnificenceDowngradeChance(float m)
        {
            float fit = 0.006260342f + 0.9935921f * Mathf.Exp(-1.626339f * Mathf.Max(0f, m));
            return Mathf.Clamp01(1f - Mathf.Clamp01(fit));
        }

        /// <summary>
        /// Picks its source in priority order: the dungeon being assembled while generation
        /// assembly is open (0 if there is none), then the host's live dungeon, and otherwise the
        /// cached magnificenceGenerated last set from host state. Live values are clamped to 0..64.
        /// </summary>
        private float MagnificenceGeneratedNow()
        {
            if (generationAssemblyOpen)
            {
                return generationAssemblyDungeon != null
                    ? Mathf.Clamp(generationAssemblyDungeon.GeneratedMagnificence, 0f, 64f)
                    : 0f;
            }
            if (!IsClient)
            {
                GameManager gm = GameManager.Instance;
                if (gm != null && gm.Dungeon != null)
                    return Mathf.Clamp(gm.Dungeon.GeneratedMagnificence, 0f, 64f);
            }
            return magnificenceGenerated;
        }

        /// <summary>
        /// Adds the shared item magnificence to the generated value, doubling the generated part
        /// for floor-generated chests. For example, item 1.5 and generated 2 give 3.5, or 5.5 for a
        /// floor chest.
        /// </summary>
        private float MagnificenceM(bool floorGeneratedChest)
        {
            float generated = MagnificenceGeneratedNow();
            return magnificenceItem + generated * (floorGeneratedChest ? 2f : 1f);
        }

        /// <summary>
        /// Installs three postfixes and one prefix by name through InstallPatch; method names are
        /// passed exactly as the game declares them.
        /// </summary>
        private void InstallMagnificenceHooks(Harmony harmony)
        {
            InstallTrace("---- magnificence install begin pid=" + Process.GetCurrentProcess().Id);
            InstallPatch(harmony, "PickupObject.HandleMagnficence", typeof(PickupObject),
                "HandleMagnficence", null, "MagnificencePickupPostfix");
            InstallPatch(harmony, "FloorRewardData.DetermineCurrentMagnificence", typeof(FloorRewardData),
                "DetermineCurrentMagnificence", null, "MagnificenceCurrentPostfix");
            InstallPatch(harmony, "MagnificenceConstants.ModifyQualityByMagnificence", typeof(MagnificenceConstants),
                "ModifyQualityByMagnificence", null, "MagnificenceQualityPostfix");
            InstallPatch(harmony, "PlayerStats.AddFloorMagnificence", typeof(PlayerStats),
                "AddFloorMagnificence", "MagnificenceNativeAddPrefix", null);
        }

        /// <summary>
        /// Only counts positive native floor adds for diagnostics. It always returns true, so the
        /// native AddFloorMagnificence still runs and its effect is later overwritten by
        /// MirrorMagnificenceToNative.
        /// </summary>
        public static bool MagnificenceNativeAddPrefix(float __0)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || __0 <= 0f) return true;
            p.magnificenceNativeAdds++; p.magnificenceNativeAddTotal += __0; return true;
        }

        /// <summary>
        /// Runs after the native pickup handling and passes the pickup's quality, heart flag, extra
        /// modifier and id along. Exceptions are caught and logged so a failure never propagates
        /// into the game's pickup path.
        /// </summary>
        public static void MagnificencePickupPostfix(PickupObject __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || __instance == null) return;
            try
            {
                p.NoteLocalMagnificencePickup((int)__instance.quality,
                    __instance.ItemRespectsHeartMagnificence, __instance.additionalMagnificenceModifier,
                    __instance.PickupObjectId);
            }
            catch (Exception e) { p.LogBoth("magnificence pickup note failed: " + e.Message); }
        }

        /// <summary>
        /// Outside a started session the native result is left untouched. Inside one, the bool
        /// argument is forwarded as floorGeneratedChest, so the shared M fully replaces whatever
        /// the game computed.
        /// </summary>
        public static void MagnificenceCurrentPostfix(ref float __result, bool __0)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted) return;
            p.magnificenceCurrentReads++; __result = p.MagnificenceM(__0);
        }

        /// <summary>
        /// Observes the quality roll without changing __result; the first two arguments are the
        /// target quality and the M used.
        /// </summary>
        public static void MagnificenceQualityPostfix(PickupObject.ItemQuality __0, float __1,
            ref PickupObject.ItemQuality __result)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted) return;
            p.NoteMagnificenceDowngradeRoll(__0, __1, __result);
        }

        private void NoteMagnificenceDowngradeRoll(PickupObject.ItemQuality target, float m,
            PickupObject.ItemQuality result)
        {
            // Only rolls that target A or S quality are counted; a result equal to the target
            // means no downgrade happened.
            if (target != PickupObject.ItemQuality.A && target != PickupObject.ItemQuality.S) return;
            magnificenceDowngradeChecks++; magnificenceDowngradeLastM = m;
            if (result == target) return;
            magnificenceDowngrades++;
            // magnificenceLogged is a single counter shared by several log sites with caps of 12,
            // 16, 20 and 24. Once earlier messages have pushed it to 12, downgrade lines stop even
            // if no downgrade was ever logged.
            if (magnificenceLogged < 12)
            {
                magnificenceLogged++;
                LogBoth("magnificence downgrade " + target + " -> " + result + " M=" +
                        m.ToString("0.##", CultureInfo.InvariantCulture) + " chance=" +
                        MagnificenceDowngradeChance(m).ToString("0.###", CultureInfo.InvariantCulture));
            }
        }

        private void NoteLocalMagnificencePickup(int quality, bool respectsHeartMagnificence,
            float additionalModifier, int pickupId)
        {
            // Pickups are ignored with no session, after settlement is finalized, and while
            // recovery is being applied.
            if (!sessionStarted || settlementFinalized || applyingRecovery) return;
            float delta = MagnificencePickupAmount(quality, respectsHeartMagnificence, additionalModifier);
            // Zero or negative amounts change nothing and are only counted as ignored.
            if (delta <= 0f) { magnificencePickupsIgnored++; return; }
            magnificenceLocalPickups++; magnificenceLocalLastPickupId = pickupId;
            // The host adds the amount directly, clamped to MagnificenceItemCap, and marks the
            // state dirty so its next tick broadcasts it.
            if (!IsClient)
            {
                magnificenceItem = Mathf.Clamp(magnificenceItem + delta,
                    0f, MagnificenceItemCap);
                magnificencePickupsApplied++; magnificenceRevision++;
                magnificenceStateDirty = true;
            }
            else
            {
                // A client keeps a running total rather than a per-pickup delta. The host adds
                // only the part above its accepted sum for this slot, so sending the same total
                // again cannot double-count.
                magnificenceLocalSum += delta; magnificenceLocalSeq++;
                SendMagnificenceReport();
            }
            // Mirrors at once so native reads in the same frame already see the new value.
            MirrorMagnificenceToNative();
        }

        /// <summary>
        /// Resolves the private PlayerStats fields once. If a field cannot be found it stays null,
        /// and the mirror then skips that write.
        /// </summary>
        private static void ResolveMagnificenceFields()
        {
            if (magnificencePermanentField == null)
                magnificencePermanentField = AccessTools.Field(typeof(PlayerStats), "m_magnificence");
            if (magnificenceFloorField == null)
                magnificenceFloorField = AccessTools.Field(typeof(PlayerStats), "m_floorMagnificence");
        }

        /// <summary>
        /// Puts the shared item value into the primary player's permanent field and zeroes the
        /// floor field, so the native stats hold only the shared value. Reflection failures are
        /// swallowed, which leaves the native values as they were.
        /// </summary>
        private void MirrorMagnificenceToNative()
        {
            if (!sessionStarted) return;
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            ResolveMagnificenceFields();
            PlayerController p = gm.PrimaryPlayer;
            if (p != null && p.stats != null)
            {
                try
                {
                    if (magnificencePermanentField != null) magnificencePermanentField.SetValue(p.stats, magnificenceItem);
                    if (magnificenceFloorField != null) magnificenceFloorField.SetValue(p.stats, 0f);
                }
                catch (Exception) { }
            }
            // Clients copy the host's generated value into their own dungeon, except while a
            // dungeon is being assembled; in that case MagnificenceGeneratedNow reads the
            // assembling dungeon instead.
            if (IsClient && !generationAssemblyOpen)
            {
                Dungeon d = gm.Dungeon;
                if (d != null)
                    try { d.GeneratedMagnificence = magnificenceGenerated; }
                    catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs each frame. It resets when the session ends or the session epoch changes, tracks
        /// floor changes, re-mirrors to native fields, and then runs the host or client branch.
        /// </summary>
        private void TickMagnificence(float dt)
        {
            if (!sessionStarted)
            {
                if (magnificenceRunActive) ResetMagnificenceRun("session ended");
                return;
            }
            if (sessionEpoch != magnificenceSeenEpoch)
            {
                magnificenceSeenEpoch = sessionEpoch;
                ResetMagnificenceRun("session epoch changed");
            }
            // Clients follow their own floor and the host follows its floor counter. On a change,
            // the client zeroes its generated value until host state arrives, while the host reads
            // its own dungeon.
            int floor = IsClient ? myFloor : hostFloorCounter;
            if (floor != magnificenceFloor)
            {
                magnificenceFloor = floor;
                magnificenceGenerated = IsClient ? 0f : MagnificenceGeneratedNow();
                magnificenceRevision++; magnificenceStateDirty = true;
                if (magnificenceLogged < 16)
                {
                    magnificenceLogged++;
                    LogBoth("magnificence floor " + floor + " item=" +
                            magnificenceItem.ToString("0.##", CultureInfo.InvariantCulture) +
                            " generated=" + magnificenceGenerated.ToString("0.##", CultureInfo.InvariantCulture));
                }
            }
            // The first active tick after a reset or start marks the run active and dirty, so the
            // host announces it.
            if (!magnificenceRunActive)
            {
                magnificenceRunActive = true; magnificenceRevision++;
                magnificenceStateDirty = true;
            }
            // Mirroring every tick overwrites any native changes, such as AddFloorMagnificence
            // calls, before the game reads them again.
            MirrorMagnificenceToNative();
            if (IsClient) TickMagnificenceClient(dt); else TickMagnificenceHost(dt);
        }

        /// <summary>
        /// Re-reads generated magnificence and treats changes above 0.001 as real. It broadcasts at
        /// once when dirty, and otherwise sends a heartbeat every 0.5 s; at dt ≈ 0.016 that is
        /// about every 32 frames.
        /// </summary>
        private void TickMagnificenceHost(float dt)
        {
            float g = MagnificenceGeneratedNow();
            if (Mathf.Abs(g - magnificenceGenerated) > 0.001f)
            {
                magnificenceGenerated = g; magnificenceRevision++;
                magnificenceStateDirty = true;
            }
            magnificenceBroadcastTimer += dt;
            if (!magnificenceStateDirty
                && magnificenceBroadcastTimer < 0.5f) return;
            magnificenceBroadcastTimer = 0f; magnificenceStateDirty = false;
            BroadcastMagnificenceState();
        }

        /// <summary>
        /// Every 0.5 s the client resends its report only while the host's acknowledged sum is
        /// behind. This acts as the retry for reports that were lost.
        /// </summary>
        private void TickMagnificenceClient(float dt)
        {
            magnificenceReportTimer += dt;
            if (magnificenceReportTimer < 0.5f) return;
            magnificenceReportTimer = 0f;
            if (!MagnificenceReportOutstanding()) return;
            SendMagnificenceReport();
        }

        private byte[] BuildMagnificenceStatePacket()
        {
            // The layout is: 0 magic, 4 type, 5 run epoch, 6 flags (bit 0 required), 7
            // WireRevision, 8 revision, 12 item, 16 generated, 20 floor, 24..39 four
            // accepted sums, and 40 pickups applied. AcceptMagnificenceState requires exactly 44
            // bytes.
            byte[] p = new byte[44];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            // Type 142 marks a state packet, and bit 0 of the flags byte must be set for
            // AcceptMagnificenceState to take it. All fields use BitConverter, so both ends must
            // share byte order.
            p[4] = 142; p[5] = magnificenceRunEpoch;
            p[6] = 1; p[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(magnificenceRevision), 0, p, 8, 4);
            Array.Copy(BitConverter.GetBytes(magnificenceItem), 0, p, 12, 4);
            Array.Copy(BitConverter.GetBytes(magnificenceGenerated), 0, p, 16, 4);
            // A negative floor is sent as 0.
            Array.Copy(BitConverter.GetBytes((uint)Mathf.Max(0, magnificenceFloor)), 0, p, 20, 4);
            for (int i = 0; i < 4; i++)
                Array.Copy(BitConverter.GetBytes(magnificenceAcceptedSum[i]), 0, p, 24 + i * 4, 4);
            Array.Copy(BitConverter.GetBytes((uint)magnificencePickupsApplied), 0, p, 40, 4);
            return p;
        }

        private void BroadcastMagnificenceState()
        {
            // Only the host sends state packets; sends and failed sends are counted separately.
            if (IsClient) return;
            if (BroadcastWorldPacket(BuildMagnificenceStatePacket())) magnificenceStateSends++;
            else magnificenceBroadcastSkips++;
        }

        private void AcceptMagnificenceState(byte[] data)
        {
            // Drops packets with the wrong length or wire revision, packets without the required
            // flag, packets with epoch 0 (meaning no epoch), and packets whose item or generated
            // value is not finite.
            if (data == null || data.Length != 44) return;
            if (data[7] != WireRevision || (data[6] & 1) == 0) return;
            byte epoch = data[5];
            if (epoch == 0) return;
            float item = BitConverter.ToSingle(data, 12), generated = BitConverter.ToSingle(data, 16);
            if (float.IsNaN(item) || float.IsInfinity(item) ||
                float.IsNaN(generated) || float.IsInfinity(generated)) return;
            magnificenceStateReceives++;
            // Within one adopted epoch, only strictly newer revisions apply once state is held.
            // The signed difference handles wraparound: with current 0xFFFFFFFF and incoming 1,
            // the difference is 2, so the packet counts as newer.
            uint revision = BitConverter.ToUInt32(data, 8);
            bool newEpoch = epoch != magnificenceAdoptedEpoch;
            if (!newEpoch && magnificenceHaveState &&
                (int)(revision - magnificenceRevision) <= 0) return;
            // A new host epoch starts a fresh local ledger (new id, sum 0) and clears the accepted
            // sums before they are overwritten from the packet.
            if (newEpoch)
            {
                magnificenceAdoptedEpoch = epoch; ClearMagnificenceLocalLedger();
                for (int i = 0; i < 4; i++) magnificenceAcceptedSum[i] = 0f;
            }
            magnificenceRevision = revision;
            magnificenceItem = Mathf.Clamp(item, 0f, MagnificenceItemCap);
            magnificenceGenerated = Mathf.Clamp(generated, 0f, 64f);
            for (int i = 0; i < 4; i++)
                magnificenceAcceptedSum[i] = BitConverter.ToSingle(data, 24 + i * 4);
            // Records the host's floor for diagnostics only; magnificenceFloor is still driven by
            // the client's own floor.
            magnificenceReportedFloor = (int)BitConverter.ToUInt32(data, 20);
            magnificencePickupsApplied = BitConverter.ToUInt32(data, 40);
            // Marks the run active and mirrors at once so native reads use the adopted values.
            magnificenceHaveState = true; magnificenceRunActive = true;
            magnificenceStateApplies++; MirrorMagnificenceToNative();
            if (magnificenceLogged < 20)
            {
                magnificenceLogged++;
                LogBoth("magnificence state epoch=" + epoch + " rev=" + revision + " item=" +
                        magnificenceItem.ToString("0.##", CultureInfo.InvariantCulture) +
                        " gen=" + magnificenceGenerated.ToString("0.##", CultureInfo.InvariantCulture) +
                        " accepted=" +
                        magnificenceAcceptedSum[mySlot].ToString("0.##", CultureInfo.InvariantCulture) +
                        " mine=" + magnificenceLocalSum.ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        private byte[] BuildMagnificenceReportPacket()
        {
            // The layout is: 0 magic, 4 type, 5 adopted epoch, 6 local ledger, 7
            // WireRevision, 8 cumulative sum, 12 sequence, 16 floor, and 20 last pickup
            // id. The length is 24 bytes.
            byte[] p = new byte[24];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            // Type 143 marks a report packet. It carries the adopted epoch and the local ledger id
            // so the host can tell a stale epoch from a restarted ledger.
            p[4] = 143; p[5] = magnificenceAdoptedEpoch;
            p[6] = magnificenceLocalLedger; p[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(magnificenceLocalSum), 0, p, 8, 4);
            Array.Copy(BitConverter.GetBytes(magnificenceLocalSeq), 0, p, 12, 4);
            Array.Copy(BitConverter.GetBytes((uint)Mathf.Max(0, myFloor)), 0, p, 16, 4);
            Array.Copy(BitConverter.GetBytes(magnificenceLocalLastPickupId), 0, p, 20, 4);
            return p;
        }

        private bool MagnificenceReportOutstanding()
        {
            // Slot 0's Host authority is applied locally; no self-report has meaning.
            if (!IsClient || mySlot == 0 || mySlot >= 4) return false;
            // Reports are meaningless before any host epoch has been adopted or before any local
            // pickup was counted.
            if (magnificenceAdoptedEpoch == 0 || magnificenceLocalSeq == 0) return false;
            // A report is outstanding only while the local sum exceeds what the host has
            // acknowledged for this slot by more than 0.0001.
            return magnificenceLocalSum >
                magnificenceAcceptedSum[mySlot] + 0.0001f;
        }

        /// <summary>
        /// Sends to manualPeer only for client slots 1 to 3 with an adopted epoch; otherwise the
        /// host could not match the report to a run.
        /// </summary>
        private void SendMagnificenceReport()
        {
            if (!IsClient || mySlot == 0 || mySlot >= 4) return;
            if (!sessionStarted || magnificenceAdoptedEpoch == 0) return;
            SendWorldPacket(BuildMagnificenceReportPacket(), manualPeer);
        }

        /// <summary>
        /// Checks length and wire revision only. The slot comes from the caller, and the remaining
        /// fields are decoded for AcceptMagnificenceReport.
        /// </summary>
        private void HandleMagnificencePickupPacket(int slot, byte[] data)
        {
            if (data == null || data.Length != 24 ||
                data[7] != WireRevision) return;
            AcceptMagnificenceReport(slot, data[5], data[6], BitConverter.ToSingle(data, 8),
                BitConverter.ToUInt32(data, 12), (int)BitConverter.ToUInt32(data, 16),
                BitConverter.ToInt32(data, 20));
        }

        /// <summary>
        /// Returns true when the report was applied or was already covered, and false when it was
        /// refused or caused a ledger reset. Only the host in a started session accepts reports,
        /// only from slots 1 to 3, and only with a finite, non-negative sum.
        /// </summary>
        private bool AcceptMagnificenceReport(int slot, byte epoch, byte ledger,
            float sum, uint seq, int floor, int pickupId)
        {
            if (IsClient || !sessionStarted) return false;
            if (slot <= 0 || slot >= 4) return false;
            if (float.IsNaN(sum) || float.IsInfinity(sum) || sum < 0f) return false;
            magnificencePickupReports++;
            // A report from another epoch is refused. Marking the state dirty makes the next tick
            // rebroadcast the current epoch, which the client adopts before reporting again.
            if (epoch != magnificenceRunEpoch)
                { magnificencePickupReportsRejected++; magnificenceStateDirty = true; return false; }
            if (ledger != magnificenceAcceptedLedger[slot])
            {
                // The monotone per-run sequence is deliberately not a replay detector.  A new
                // local ledger starts at sum 0; Host drops only that one ledger stream and
                // preserves the already accepted shared item.
                magnificenceAcceptedLedger[slot] = ledger;
                magnificenceAcceptedSum[slot] = 0f;
                magnificenceLedgerResets++;
                magnificenceStateDirty = true;
                return false;
            }
            // Sums at or below the accepted value plus 0.0001 are duplicates or already counted,
            // so they are acknowledged without any change.
            float accepted = magnificenceAcceptedSum[slot];
            if (sum <= accepted + 0.0001f) return true;
            // Each report adds at most 16, but the accepted sum jumps to the full reported sum, so
            // any excess is dropped rather than carried over. For example, accepted 2 and reported
            // 20 add 16 and store 20.
            float delta = Mathf.Min(sum - accepted, 16f);
            magnificenceAcceptedSum[slot] = sum;
            magnificenceItem = Mathf.Clamp(magnificenceItem + delta,
                0f, MagnificenceItemCap);
            magnificencePickupsApplied++;
            if (magnificenceLogged < 24)
            {
                magnificenceLogged++;
                LogBoth("magnificence pickup report slot=" + slot + " seq=" + seq +
                        " sum=" + sum.ToString("0.##", CultureInfo.InvariantCulture) +
                        " delta=" + delta.ToString("0.##", CultureInfo.InvariantCulture) +
                        " floor=" + floor + " pickup=" + pickupId +
                        " -> item=" + magnificenceItem.ToString("0.##", CultureInfo.InvariantCulture));
            }
            // Broadcasts immediately instead of waiting for the tick, so the reporting client sees
            // its acknowledgement quickly and stops resending.
            magnificenceRevision++;
            MirrorMagnificenceToNative(); BroadcastMagnificenceState();
            return true;
        }

        private void ResetMagnificenceRun(string reason)
        {
            // Clears shared values and all per-slot accepted sums and ledgers. The floor is
            // aligned to the current one so the next tick does not see a floor change.
            magnificenceResetReason = reason;
            magnificenceItem = 0f; magnificenceGenerated = 0f;
            magnificencePickupsApplied = 0; magnificenceRevision = 0;
            for (int i = 0; i < 4; i++)
            {
                magnificenceAcceptedSum[i] = 0f;
                magnificenceAcceptedLedger[i] = 0;
            }
            magnificenceFloor = IsClient ? myFloor : hostFloorCounter;
            magnificenceRunActive = sessionStarted;
            // Clients drop their adopted epoch so the host's next state applies whatever its
            // revision.
            if (IsClient)
            {
                // Force the next Host state to apply regardless of its monotone revision.
                magnificenceAdoptedEpoch = 0; magnificenceHaveState = false;
                ClearMagnificenceLocalLedger();
            }
            else
            {
                // The host moves to a new nonzero run epoch with revision 1, so clients treat its
                // state as a new run. It broadcasts at once if a session is running.
                magnificenceRunEpoch = NextMagnificenceId(magnificenceRunEpoch);
                magnificenceRevision = 1; magnificenceStateDirty = true;
                if (sessionStarted) BroadcastMagnificenceState();
            }
            magnificenceResets++;
            LogBoth("magnificence run reset (" + reason + ") epoch=" + magnificenceRunEpoch + " item=" +
                    magnificenceItem + " generated=" + magnificenceGenerated);
            MirrorMagnificenceToNative();
        }

        /// <summary>
        /// Resets the client's cumulative sum and sequence. The new ledger id lets the host see a
        /// ledger mismatch and restart that slot's accepted sum at 0.
        /// </summary>
        private void ClearMagnificenceLocalLedger()
        {
            magnificenceLocalSum = 0f; magnificenceLocalSeq = 0;
            magnificenceLocalLastPickupId = 0;
            magnificenceLocalLedger = NextMagnificenceId(magnificenceLocalLedger);
        }

        // Zero is the wire's "no accepted epoch/ledger" value; never publish it.
        private static byte NextMagnificenceId(byte current)
        {
            // For example, 0 becomes 1, and 255 wraps to 1.
            return current >= 255 ? (byte)1 : (byte)(current + 1);
        }

        /// <summary>
        /// Builds a colon-separated diagnostic line with the shared values, the client's ledger and
        /// acknowledgement or the host's four accepted sums, and the counters.
        /// </summary>
        private string DescribeMagnificence()
        {
            StringBuilder b = new StringBuilder();
            b.Append("item=").Append(magnificenceItem.ToString("0.##", CultureInfo.InvariantCulture))
             .Append(":gen=").Append(magnificenceGenerated.ToString("0.##", CultureInfo.InvariantCulture))
             .Append(":M=").Append(MagnificenceM(false).ToString("0.##", CultureInfo.InvariantCulture))
             .Append(":M2=").Append(MagnificenceM(true).ToString("0.##", CultureInfo.InvariantCulture))
             .Append(":rev=").Append(magnificenceRevision)
             .Append(":e=").Append(magnificenceRunEpoch).Append(":fl=").Append(magnificenceFloor);
            // When mySlot is 4 or more, the client view reads slot 0 so the array index stays in
            // range.
            if (IsClient)
                b.Append(":sum=")
                 .Append(magnificenceLocalSum.ToString("0.##", CultureInfo.InvariantCulture))
                 .Append(":led=").Append(magnificenceLocalLedger).Append(":ack=")
                 .Append(magnificenceAcceptedSum[mySlot >= 4 ? 0 : mySlot]
                     .ToString("0.##", CultureInfo.InvariantCulture))
                 .Append(":chk=").Append(magnificenceHaveState ? 1 : 0)
                 .Append(":hfl=").Append(magnificenceReportedFloor);
            else
            {
                b.Append(":ack=[");
                for (int i = 0; i < 4; i++)
                    b.Append(i > 0 ? "," : "")
                     .Append(magnificenceAcceptedSum[i].ToString("0.##",
                        CultureInfo.InvariantCulture));
                b.Append(']');
            }
            b.Append(":pk=").Append(magnificencePickupsApplied)
             .Append(":lop=").Append(magnificenceLocalPickups)
             .Append(":ign=").Append(magnificencePickupsIgnored)
             .Append(":nadd=").Append(magnificenceNativeAdds).Append('/')
             .Append(magnificenceNativeAddTotal.ToString("0.##", CultureInfo.InvariantCulture))
             .Append(":rep=").Append(magnificencePickupReports)
             .Append(":rej=").Append(magnificencePickupReportsRejected)
             .Append(":ledRst=").Append(magnificenceLedgerResets)
             .Append(":tx=").Append(magnificenceStateSends)
             .Append(":rx=").Append(magnificenceStateReceives)
             .Append(":app=").Append(magnificenceStateApplies)
             .Append(":down=").Append(magnificenceDowngrades).Append('/')
             .Append(magnificenceDowngradeChecks)
             .Append(":read=").Append(magnificenceCurrentReads)
             .Append(":rst=").Append(magnificenceResets);
            // The broadcast-skip count, last M and reset reason are appended only when they carry
            // a value.
            if (magnificenceBroadcastSkips > 0) b.Append(":ns").Append(magnificenceBroadcastSkips);
            if (magnificenceDowngradeLastM >= 0f)
                b.Append(":lastM=").Append(magnificenceDowngradeLastM.ToString("0.##",
                    CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(magnificenceResetReason))
                b.Append(":rstWhy=").Append(magnificenceResetReason);
            return b.ToString();
        }

        /// <summary>
        /// These public entry points call the private logic directly and add no behaviour of their
        /// own.
        /// </summary>
        public float MagnificenceDowngradeChanceForTest(float m)
        {
            return MagnificenceDowngradeChance(m);
        }

        public float MagnificenceMForTest(bool floorGeneratedChest)
        {
            return MagnificenceM(floorGeneratedChest);
        }

        public float MagnificencePickupAmountForTest(int quality, bool respectsHeartMagnificence,
            float additionalModifier)
        {
            return MagnificencePickupAmount(quality, respectsHeartMagnificence, additionalModifier);
        }

        public void MagnificenceLocalPickupForTest(int quality, bool respectsHeartMagnificence,
            float additionalModifier)
        {
            // The pickup id is fixed at 0.
            NoteLocalMagnificencePickup(quality, respectsHeartMagnificence, additionalModifier, 0);
        }

        public byte[] MagnificenceStatePacketForTest() { return BuildMagnificenceStatePacket(); }
        public void MagnificenceApplyStateForTest(byte[] packet) { AcceptMagnificenceState(packet); }
        public bool MagnificenceAcceptReportForTest(int slot, byte epoch, byte ledger,
            float sum, uint seq)
        {
            // The floor and pickup id are passed as 0; they are only used in the log line.
            return AcceptMagnificenceReport(slot, epoch, ledger, sum, seq, 0, 0);
        }
        public byte[] MagnificenceReportPacketForTest() { return BuildMagnificenceReportPacket(); }
        public void MagnificenceTickForTest(float dt) { TickMagnificence(dt); }
        public void MagnificenceResetRunForTest(string reason) { ResetMagnificenceRun(reason); }

        /// <summary>
        /// Host only. It writes the clamped value into the live dungeon, then re-reads it through
        /// MagnificenceGeneratedNow so the cached value matches what ticks see, and marks the state
        /// dirty for broadcast.
        /// </summary>
        public void MagnificenceSetGeneratedForTest(float generated)
        {
            if (IsClient) return;
            GameManager gm = GameManager.Instance;
            if (gm != null && gm.Dungeon != null)
                gm.Dungeon.GeneratedMagnificence = Mathf.Clamp(generated, 0f, 64f);
            magnificenceGenerated = MagnificenceGeneratedNow();
            magnificenceRevision++; magnificenceStateDirty = true;
        }

        private void InstallMapTeleportHooks(Harmony harmony)
        {
            // Installs at most once. If AttemptTeleport cannot be found it logs and returns
            // without setting the installed flag.
            if (mapTeleportHooksInstalled) return;
            MethodInfo attempt = AccessTools.Method(typeof(MinimapUIController), "AttemptTeleport");
            if (attempt == null)
            {
                LogBoth("Map teleport hooks skipped: MinimapUIController.AttemptTeleport not found.");
                return;
            }
            harmony.Patch(attempt,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MapTeleportAttemptPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic)));
            // If this field cannot be resolved, CurrentMapTeleportTarget returns null and the
            // prefix refuses every teleport.
            mapTeleportTargetField = AccessTools.Field(typeof(MinimapUIController), "m_currentTeleportTarget");
            mapTeleportHooksInstalled = true;
            InstallMinimapDockDropHooks(harmony);
            InstallMinimapCoopHooks(harmony);
            LogBoth("Map teleport hooks applied (visited-only + host room check, fail closed).");
        }

        /// <summary>
        /// Returning false skips the native AttemptTeleport. Local blockers are checked first: dock
        /// suppression, minimap lockout, an open conversation bar, any player in a room that
        /// prevents leaving, and a missing target.
        /// </summary>
        private static bool MapTeleportAttemptPrefix(MinimapUIController __instance)
        {
            if (ConsumeMinimapDockTeleportSuppression()) return false;
            if (Minimap.Instance != null && Minimap.Instance.PreventAllTeleports) return false;
            if (GameUIRoot.Instance != null && GameUIRoot.Instance.DisplayingConversationBar) return false;
            PlayerController[] all = GameManager.Instance != null ? GameManager.Instance.AllPlayers : null;
            if (all != null)
                for (int i = 0; i < all.Length; i++)
                {
                    PlayerController player = all[i];
                    if (player != null && player.CurrentRoom != null && player.CurrentRoom.CompletelyPreventLeaving)
                        return false;
                }
            RoomHandler target = CurrentMapTeleportTarget(__instance);
            if (target == null) return false;
            EtgMultiplayerPlugin p = Instance;
            // Outside a session, and on the host, the native teleport runs as usual.
            if (p == null || !p.sessionStarted) return true;
            if (!p.IsClient) return true;
            // Clients may only target rooms revealed on the map that have active teleporters,
            // except in the tutorial.
            if (!target.RevealedOnMap)
                   { p.mapTeleportVisitedRefused++; return false; }
            if (!target.TeleportersActive)
            {
                if (!(GameManager.Instance != null && GameManager.Instance.InTutorial))
                { p.LogBoth("Map teleport refused: revealed room has no active teleporter: " +
                            target.GetRoomName()); p.mapTeleportVisitedRefused++; return false; }
            }
            // A client never teleports through the native path; it asks the host and moves only
            // after a granted verdict.
            p.RequestMapTeleport(target);
            return false;
        }

        private static RoomHandler CurrentMapTeleportTarget(MinimapUIController instance)
        {
            if (instance == null || mapTeleportTargetField == null) return null;
            // Reads the private target field; any reflection exception is treated as having no
            // target.
            try { return mapTeleportTargetField.GetValue(instance) as RoomHandler; }
            catch (Exception) { return null; }
        }

        // 0 is never a transaction ID.
        private void RequestMapTeleport(RoomHandler target)
        {
            if (target == null) return;
            // Skips 0 on wraparound. A new request replaces any pending one, so verdicts for the
            // old transaction count as stale.
            uint txn = ++mapTeleportTxnCounter;
            if (txn == 0) txn = ++mapTeleportTxnCounter;
            mapTeleportPendingTxn = txn;
            mapTeleportPendingRoom = target;
            mapTeleportPendingAttempts = 0;
            mapTeleportPendingNextAt = 0f;
            SendMapTeleportRequest();
        }

        private void SendMapTeleportRequest()
        {
            RoomHandler target = mapTeleportPendingRoom;
            // Needs a pending transaction, a target and a manual peer. The room is named by its
            // area's base position.
            if (target == null || mapTeleportPendingTxn == 0 || !HasManualPeer) return;
            IntVector2 p = target.area.basePosition;
            byte[] packet = MapTeleportWire.BuildRequest(mySlot, mapTeleportPendingTxn,
                p.x, p.y);
            SendWorldPacket(packet, manualPeer);
            mapTeleportRequestsSent++;
            // Every send after the first is counted as a retry.
            if (mapTeleportPendingAttempts > 0) mapTeleportRequestRetries++;
            mapTeleportPendingAttempts++;
            // Uses unscaled time so pauses or time-scale changes do not stall retries.
            mapTeleportPendingNextAt = Time.unscaledTime + 0.5f;
        }

        private void TickMapTeleport(float dt)
        {
            if (!IsClient || mapTeleportPendingTxn == 0 || mapTeleportPendingRoom == null) return;
            // Once six requests have been sent, the next tick drops the pending request and counts
            // a timeout.
            if (mapTeleportPendingAttempts >= 6)
            { mapTeleportTimeouts++; ResetMapTeleportPending(); return; }
            if (Time.unscaledTime >= mapTeleportPendingNextAt) SendMapTeleportRequest();
        }

        private void ResetMapTeleportPending()
        {
            mapTeleportPendingTxn = 0; mapTeleportPendingRoom = null;
            mapTeleportPendingAttempts = 0; mapTeleportPendingNextAt = 0f;
        }

        private void HandleMapTeleportVerdict(byte[] data)
        {
            uint txn; byte verdict, reason;
            // Malformed verdicts count as rejections.
            if (!MapTeleportWire.ReadVerdict(data, WireRevision, out txn, out verdict, out reason))
            { mapTeleportRejected++; return; }
            // Verdicts for an older or abandoned transaction are ignored, for example one that
            // arrives after a timeout.
            if (txn != mapTeleportPendingTxn || mapTeleportPendingRoom == null)
                { mapTeleportStaleVerdicts++; return; }
            RoomHandler target = mapTeleportPendingRoom;
            // Pending state is cleared before acting, so retries stop whatever the outcome. Only
            // verdict 1 grants the teleport.
            ResetMapTeleportPending();
            if (verdict != 1)
            {
                mapTeleportRejected++; return;
            }
            mapTeleportGranted++;
            ExecuteMapTeleport(target);
        }
    }
}
