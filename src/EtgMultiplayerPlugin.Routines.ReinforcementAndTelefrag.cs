/*
 * Adds Harmony transpilers and host- or client-side coroutines to the plugin.
 * ObserveReinforcementVfxTranspiler inserts an observer call after each sprite z-depth update in a
 * reinforcement routine. SpiceCountTranspiler swaps spiceCount field reads for SpiceLootCount
 * calls. The coroutines advance the host to the next queued past scene after a two-second overlay,
 * run the teleporter's native telefrag under temporarily swapped effect-attribution fields, and
 * replay a remote player's reload casings and clips while that reload stays current.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Passes each instruction through unchanged. After a GetComponent&lt;tk2dBaseSprite&gt;
        /// call it reads the following store to learn which local holds the sprite, and builds a
        /// matching load. After each UpdateZDepth call it emits: load this, load the declaring
        /// type's "$this" field, load that sprite local, push a site index, then call
        /// ObserveNativeReinforcementVfx.
        /// </summary>
        public static IEnumerable<CodeInstruction> ObserveReinforcementVfxTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo aiActor = __originalMethod.DeclaringType.GetField(
                "$this", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo update = AccessTools.Method(typeof(tk2dBaseSprite), "UpdateZDepth",
                Type.EmptyTypes);
            MethodInfo observe = AccessTools.Method(
                typeof(EtgMultiplayerPlugin), "ObserveNativeReinforcementVfx");
            CodeInstruction sprite = null;
            int updates = 0;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction current = code[i];
                yield return current;

                MethodInfo callee = current.operand as MethodInfo;
                if (callee != null &&
                    callee.Name == "GetComponent" &&
                    callee.IsGenericMethod &&
                    callee.GetGenericArguments()[0] == typeof(tk2dBaseSprite))
                {
                    // Only the store opcodes listed here are recognised; any other form of store
                    // aborts patching with an exception.
                    CodeInstruction store = code[i + 1];
                    if (store.opcode == OpCodes.Stloc_1)
                        sprite = new CodeInstruction(OpCodes.Ldloc_1);
                    else if (store.opcode == OpCodes.Stloc_S)
                        sprite = new CodeInstruction(OpCodes.Ldloc_S, store.operand);
                    else if (store.opcode == OpCodes.Stloc)
                        sprite = new CodeInstruction(OpCodes.Ldloc, store.operand);
                    else throw new MissingMemberException(
                        "AIActor reinforcement sprite local");
                }
                if (!current.Calls(update)) continue;

                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, aiActor);
                yield return new CodeInstruction(sprite.opcode, sprite.operand);
                // The first observed site is tagged 0 and the second 1.
                yield return new CodeInstruction(OpCodes.Ldc_I4, updates++);
                yield return new CodeInstruction(OpCodes.Call, observe);
            }

            // Exactly two sites are required. Because this is an iterator, the check runs only
            // after every instruction has been yielded, when Harmony finishes enumerating.
            if (updates != 2) throw new MissingMemberException(
                "AIActor reinforcement VFX observation sites");
        }

        /// <summary>
        /// Host coroutine that shows the transition overlay and mirrors it to clients, then waits
        /// two seconds before loading the next past. Whether it loads or bails out early, the
        /// finally block clears hostSequentialPastTransitioning on exit.
        /// </summary>
        private IEnumerator AdvanceToNextQueuedPastCR(SequentialPastEntry next)
        {
            try
            {
                // Make the clean loader frame visible before destroying/loading.
                TimeTubeCreditsController.IsTimeTubing = false;
                Shader.SetGlobalFloat("_Tubiness", 0.0f);
                if (Pixelator.HasInstance && Pixelator.Instance != null)
                {
                    Pixelator.Instance.ClearFreezeFrame();
                    Pixelator.Instance.AdditionalCoreStackRenderPass = null;
                    Pixelator.Instance.DoFinalNonFadedLayer = false;
                }
                ShowSequentialPastTransitionOverlay(next.slot, next.character,
                    next.displayName, next.scene,
                    hostSequentialPastQueue.Count, CoinRemoveResendSeconds);
                // Kind 20 carries the same slot, character, queue count and resend seconds passed
                // to the local overlay, so clients can draw the same screen.
                PublishPastScene(new PastSceneWire.Frame
                {
                    Kind = 20, Id = 20u, Visible = true,
                    Source = next.scene ?? "", Text = next.displayName ?? "",
                    Values = new[] { next.slot, (float)next.character,
                        hostSequentialPastQueue.Count, CoinRemoveResendSeconds }
                }, true);
                // Defer the destructive scene load to a later frame.
                float releaseTime = Time.unscaledTime + 2f;
                // Uses unscaled time so time scale cannot stretch the wait. The wait ends early if
                // the session stops or this instance becomes a client.
                while (Time.unscaledTime < releaseTime && sessionStarted && !IsClient)
                    yield return null;
                GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
                // Rechecks after the wait, because the session or role may have changed while
                // waiting.
                if (manager == null || !sessionStarted || IsClient) yield break;
                ClearPastScene();
                ClearBossDeathView(); ClearCoopPastDuel();
                // Clears the settlement flags so settlement state from the previous past does not
                // carry into the next one.
                victorySettlementRequested = settlementPending = settlementFinalized = false;
                if (GameUIRoot.HasInstance) GameUIRoot.Instance.ToggleUICamera(true);
                GameManager.IsCoopPast = next.isCoopPast;
                GameManager.IsGunslingerPast = next.isGunslingerPast;
                // Reset mode 2 is used for a gunslinger past and 1 otherwise. It is stored in
                // pendingArkReset and also applied at once to the primary player.
                pendingArkReset = next.isGunslingerPast ? (byte)2 : (byte)1;
                if (manager.PrimaryPlayer != null)
                    ResetArkPlayer(manager.PrimaryPlayer, pendingArkReset);
                manager.LoadCustomLevel(next.scene);
            }
            finally
            {
                hostSequentialPastTransitioning = false;
            }
        }

        // Each spiceCount read becomes a SpiceLootCount call, tagged 0 for the
        // first read and 1 for every later one.
        public static IEnumerable<CodeInstruction> SpiceCountTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            // Each ldfld of this field is replaced. The PlayerController reference that ldfld
            // would have consumed stays on the stack, so the call receives that player followed by
            // the tag.
            FieldInfo spiceCount = AccessTools.Field(typeof(PlayerController), "spiceCount");
            MethodInfo lootCount = AccessTools.Method(
                typeof(EtgMultiplayerPlugin), "SpiceLootCount");
            int reads = 0;
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.opcode == OpCodes.Ldfld &&
                    Equals(instruction.operand, spiceCount))
                {
                    // Copying the instruction keeps its labels and blocks, so branches that
                    // targeted the field read still land on the replacement.
                    CodeInstruction replacement = new CodeInstruction(instruction);
                    // For example, three reads in one method become tag 0, tag 1 and tag 1, each
                    // followed by a SpiceLootCount call.
                    replacement.opcode = reads++ == 0 ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1;
                    replacement.operand = null;
                    yield return replacement;
                    yield return new CodeInstruction(OpCodes.Call, lootCount);
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// The body contains no yield return, so it finishes on the first MoveNext. Targets are
        /// limited to NORMAL rooms with the COMBAT subcategory, or to procedural rooms, that still
        /// have active enemies.
        /// </summary>
        private IEnumerator TeleporterRemoteTelefrag(
            TeleporterPrototypeItem item, RoomHandler target,
            int slot, uint ordinal, bool allEnemies)
        {
            if (!(target.area.PrototypeRoomCategory ==
                    PrototypeDungeonRoom.RoomCategory.NORMAL &&
                  target.area.PrototypeRoomNormalSubcategory ==
                    PrototypeDungeonRoom.RoomNormalSubCategory.COMBAT) &&
                !target.area.IsProceduralRoom)
                yield break;
            if (!target.HasActiveEnemies(RoomHandler.ActiveEnemyType.All))
                yield break;

            // Saves the current attribution fields so they can be restored afterwards; a nested
            // call therefore restores the outer values.
            int previousSlot = applyingEffectSlot;
            string previousCause = applyingEffectCause;
            uint previousOrdinal = teleporterTelefragOrdinal;
            applyingEffectSlot = slot;
            // The cause string reads like "profile=7 item=<pickup id> ordinal=<ordinal>".
            applyingEffectCause = "profile=7 item=" +
                item.PickupObjectId + " ordinal=" + ordinal;
            teleporterTelefragOrdinal = ordinal;
            try
            {
                (allEnemies ? TeleporterNativeRoom : TeleporterNativeSingle)
                    .Invoke(item, new object[] { target });
            }
            finally
            {
                applyingEffectSlot = previousSlot;
                applyingEffectCause = previousCause;
                teleporterTelefragOrdinal = previousOrdinal;
            }
        }

        // A remote player's reload casings and clips, replayed here after
        // their delays from the current casing/clip mount of the gun. The
        // routine stops as soon as the remote reload is no longer current.
        private IEnumerator RemoteReloadCasingRoutine(
            int slot, Peer peer, ushort gunId, ushort operation,
            GameObject shellPrefab, int shellCount, int shellFrame, float shellDelay,
            GameObject clipPrefab, int clipCount, int clipFrame, float clipDelay,
            bool secondary = false)
        {
            // A part with no prefab or a non-positive count counts as done from the start. If both
            // parts are done, the loop is skipped and only the summary log is written.
            bool shellsDone = shellPrefab == null || shellCount <= 0;
            bool clipDone = clipPrefab == null || clipCount <= 0;
            string context = " slot=" + slot + " op=" + operation + " gun=" + gunId +
                " nS=" + shellCount + " frameS=" + shellFrame +
                " nC=" + clipCount + " frameC=" + clipFrame;
            // Non-empty sentinel, never null.
            string mountS = "none", mountC = "none";
            bool fallbackS = false, fallbackC = false;
            float elapsed = 0f;
            while (!shellsDone || !clipDone)
            {
                // Yields before adding time, so nothing spawns on the starting frame even when a
                // delay is zero.
                yield return null;
                elapsed += BraveTime.DeltaTime;
                RemoteSecondarySample rsample = new RemoteSecondarySample();
                // If no sample exists for the slot, rsample stays at its default value.
                if (secondary)
                    remoteSecondarySamples.TryGetValue(slot, out rsample);
                // Checked every frame before spawning, so a superseded or finished reload spawns
                // nothing further.
                if (!RemoteReloadRoutineCurrent(slot, peer, gunId, operation,
                        secondary))
                {
                    remoteReloadCancelSkips++;
                    RemoteReloadLog("reload cancel" + context +
                        " cancel=" + remoteReloadCancelSkips + " phase=" +
                        (secondary ? rsample.phase : peer.remotePhase));
                    yield break;
                }
                // Maps the 0–65535 wire angle to degrees; for example 16384 gives about 90.0.
                float gunAngle = (secondary ? rsample.angle
                    : peer.remoteGunAngle) * 360f / 65535f;
                // Shells and clip are timed independently, and both can spawn in the same frame
                // once both delays have passed.
                if (!shellsDone && elapsed >= shellDelay)
                {
                    Vector3 origin;
                    // If no mount position can be found, the routine is cancelled instead of
                    // spawning at an unknown point.
                    if (!RemoteCasingWorldPosition(slot, gunId, "Casing",
                            gunAngle, out origin, out mountS, out fallbackS))
                    { remoteReloadCancelSkips++; RemoteReloadLog("reload cancel" + context + " cancel=" + remoteReloadCancelSkips + " cause=no-mount"); yield break; }
                    for (int i = 0; i < shellCount; i++)
                        SpawnRemoteShellCasing(shellPrefab, origin, gunAngle);
                    // These totals are fields shared by all such routines, so the summary log
                    // reports cumulative counts rather than per-reload counts.
                    remoteReloadShells += shellCount;
                    shellsDone = true;
                }
                if (!clipDone && elapsed >= clipDelay)
                {
                    Vector3 origin;
                    if (!RemoteCasingWorldPosition(slot, gunId, "Clip",
                            gunAngle, out origin, out mountC, out fallbackC))
                    { remoteReloadCancelSkips++; RemoteReloadLog("reload cancel" + context + " cancel=" + remoteReloadCancelSkips + " cause=no-mount"); yield break; }
                    for (int i = 0; i < clipCount; i++)
                        SpawnRemoteReloadClip(clipPrefab, origin, gunAngle);
                    remoteReloadClips += clipCount;
                    clipDone = true;
                }
            }
            RemoteReloadLog("reload spawn" + context + " shells=" + remoteReloadShells +
                " clips=" + remoteReloadClips + " mountS=" + mountS + " fallbackS=" +
                (fallbackS ? "true" : "false") + " mountC=" + mountC + " fallbackC=" + (fallbackC ? "true" : "false"));
        }
    }
}
