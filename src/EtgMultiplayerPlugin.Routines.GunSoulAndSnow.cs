/*
 * Harmony transpilers route the game's Gun Soul reset IL through this plugin's static hooks, and
 * three coroutines support it: one replays a received world reset, one marks heart storage spawns
 * while forwarding another enumerator, and one links a helicopter snow helper to a matching enemy
 * actor. The transpilers rewrite member references, so each hook must take the same stack values
 * the replaced member consumed and push the same result, or the patched method's IL is invalid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Copies each instruction and turns any load or call of a listed member into a static call
        /// to the named plugin method. For example, a load of DungeonData.Entrance becomes a call
        /// to GunSoulResetTarget, which takes the DungeonData instance that was already on the
        /// stack.
        /// </summary>
        public static IEnumerable<CodeInstruction> GunSoulWorldTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            Dictionary<MemberInfo, string> replacements = new Dictionary<MemberInfo, string>
            {
                { AccessTools.Field(typeof(Dungeonator.DungeonData), "Entrance"), "GunSoulResetTarget" },
                { AccessTools.Field(typeof(ExtraLifeItem), "LastActivatedBonfire"), "GunSoulOriginalBonfire" },
                { AccessTools.Method(typeof(Dungeonator.RoomHandler), "GetCenteredVisibleClearSpot", new Type[] { typeof(int), typeof(int) }), "GunSoulResetCell" },
                { AccessTools.Method(typeof(Dungeonator.RoomHandler), "ResetPredefinedRoomLikeDarkSouls"), "GunSoulResetRooms" },
                { AccessTools.Method(typeof(HealthHaver), "set_Armor"), "GunSoulResetArmor" },
                { AccessTools.Method(typeof(GameManager), "ForceUnpause"), "GunSoulResetUnpause" },
                { AccessTools.Method(typeof(PlayerController), "set_CurrentInputState"), "GunSoulResetInput" },
                { AccessTools.Method(typeof(PlayerController), "DoInitialFallSpawn"), "GunSoulResetFallSpawn" },
                { AccessTools.Method(typeof(Pixelator), "FadeToBlack"), "GunSoulResetFade" },
            };
            foreach (CodeInstruction instruction in instructions)
            {
                // Editing a copy rather than the incoming instruction object leaves the input
                // sequence unchanged; the copy keeps its labels, so branches into it still land.
                CodeInstruction copy = new CodeInstruction(instruction);
                MemberInfo member = copy.operand as MemberInfo;
                string route;
                // Operands that are not members, such as constants, strings and labels, leave
                // member null and pass through unchanged.
                if (member != null && replacements.TryGetValue(member, out route))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), route);
                }
                yield return copy;
            }
        }

        /// <summary>
        /// Drops every instruction before the branch that precedes the first load of
        /// DarkSoulsRoomResetDependencies and emits a gate in their place. The gate calls
        /// GunSoulRoomShouldReset(this) and jumps to that branch's target when it returns true;
        /// otherwise it falls through to the instruction just before the field load.
        /// </summary>
        public static IEnumerable<CodeInstruction> GunSoulRoomTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> body = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions) body.Add(new CodeInstruction(instruction));
            FieldInfo dependencies = AccessTools.Field(typeof(RoomHandler), "DarkSoulsRoomResetDependencies");
            int originalBranch = body.FindIndex(instruction => instruction.LoadsField(dependencies)) - 1;
            Label fresh = (Label)body[originalBranch - 1].operand;
            CodeInstruction gate = new CodeInstruction(OpCodes.Ldarg_0);
            // The gate takes over the first instruction's labels so that any jump to the method
            // start reaches the gate.
            gate.labels.AddRange(body[0].labels);
            yield return gate;
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "GunSoulRoomShouldReset"));
            yield return new CodeInstruction(OpCodes.Brtrue, fresh);
            // The anchors come from the IL shape: two instructions before the first
            // IsProceduralRoom access, and the nearest Pixelator.Instance call found by walking
            // back from five instructions before ProcessOcclusionChange.
            int recreate = body.FindIndex(instruction => instruction.operand is FieldInfo && ((FieldInfo)instruction.operand).Name == "IsProceduralRoom") - 2;
            int occlusion = body.FindIndex(instruction => instruction.operand is MethodInfo && ((MethodInfo)instruction.operand).Name == "ProcessOcclusionChange") - 5;
            MethodInfo pixelator = AccessTools.PropertyGetter(typeof(Pixelator), "Instance");
            while (!body[occlusion].Calls(pixelator)) occlusion--;
            // The first unconditional branch from recreate onward that targets the Pixelator
            // anchor supplies the exit label used when placement is replayed.
            int resume = body.FindIndex(recreate, instruction => instruction.opcode == OpCodes.Br && body[occlusion].labels.Contains((Label)instruction.operand));
            Label genuineExit = (Label)body[resume].operand;
            MethodInfo placeable = AccessTools.Method(typeof(DungeonPlaceable), "InstantiateObject",
                new Type[] { typeof(RoomHandler), typeof(IntVector2), typeof(bool), typeof(bool) });
            MethodInfo actors = AccessTools.Method(typeof(DungeonPlaceableBehaviour), "InstantiateObjectOnlyActors");
            MethodInfo objects = AccessTools.Method(typeof(DungeonPlaceableBehaviour), "InstantiateObject");
            MethodInfo fields = AccessTools.Method(typeof(RoomHandler), "HandleFields");
            for (int i = originalBranch; i < body.Count; i++)
            {
                CodeInstruction instruction = body[i];
                // The inserted check takes the labels of the instruction at recreate, so jumps
                // into it also pass through GunSoulReplayPlacement. A true result skips straight
                // to that exit.
                if (i == recreate)
                {
                    CodeInstruction skip = new CodeInstruction(OpCodes.Ldarg_0);
                    skip.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return skip;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "GunSoulReplayPlacement"));
                    yield return new CodeInstruction(OpCodes.Brtrue, genuineExit);
                }
                // GunSoulActiveEnemies loads and the placement, actor, object and field
                // instantiation calls are swapped for plugin hooks, but only from the kept branch
                // onward.
                string route = instruction.LoadsField(GunSoulActiveEnemies) ? "GunSoulRoomEnemies"
                    : instruction.Calls(placeable) ? "GunSoulResetPlaceable"
                    : instruction.Calls(actors) ? "GunSoulResetActors"
                    : instruction.Calls(objects) ? "GunSoulResetObjects"
                    : instruction.Calls(fields) ? "GunSoulResetFields" : null;
                if (route != null) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), route); }
                yield return instruction;
            }
        }

        // Replays one ordered world-reset from its own self-contained transfer.
        IEnumerator ReplayGunSoulWorldHistory(GunSoulWorldTransfer transfer, bool history)
        {
            // Retirement frames are applied on every replay. Other frames run once per sequence,
            // tracked in gunSoulWorldAppliedPlans.
            GunSoulResetWire.Frame frame = transfer.frame;
            List<GunSoulResetWire.Step> steps = transfer.Steps();
            if (frame.mode == GunSoulResetWire.Mode.Retirement)
            {
                foreach (GunSoulResetWire.Step step in steps) ApplyGunSoulWorldRetirement(step);
            }
            else if (!gunSoulWorldAppliedPlans.Contains(frame.sequence))
            {
                // The plan is installed only for the duration of GunSoulResetRooms. The finally
                // block restores the previous plan even if the reset throws, and because the
                // sequence is added only afterwards, a failed sequence is not marked as applied.
                GunSoulResetPlan previous = gunSoulReset;
                GunSoulResetPlan plan = new GunSoulResetPlan { frame = frame, running = true };
                plan.steps.AddRange(steps);
                gunSoulReset = plan;
                try { GunSoulResetRooms(null); }
                finally { gunSoulReset = previous; }
                gunSoulWorldAppliedPlans.Add(frame.sequence);
            }
            // Bookkeeping waits one frame after the reset.
            yield return null;
            {
                if (history)
                {
                    gunSoulWorldHistoryApplied = frame.history;
                    gunSoulWorldPending.Remove(frame.history);
                    if (frame.mode == GunSoulResetWire.Mode.Execution)
                    {
                        gunSoulRecoveryResults.Add(frame);
                        // Max keeps the completed sequence monotonic; with 7 already completed, a
                        // frame with sequence 5 leaves it at 7.
                        gunSoulCompletedSequence = Math.Max(gunSoulCompletedSequence, frame.sequence);
                    }
                }
                // Clearing the routine and request time allows the next recovery request.
                gunSoulWorldRecoveryRoutine = null;
                gunSoulWorldRequestAt = 0f;
            }
        }

        // Forwards the original enumerator item-for-item. Each step runs with the
        // spawn origin marked, and forwarding stops once the session or floor no
        // longer matches.
        IEnumerator TrackHeartStorageSpawn(IEnumerator original, HeartStorageDropOrigin origin)
        {
            try
            {
                while (true)
                {
                    // Checked before each step. Clients compare against myFloor and the host
                    // against hostFloorCounter, so a floor change or new session epoch stops
                    // forwarding.
                    if (!sessionStarted || sessionEpoch != origin.epoch ||
                        origin.floor != (IsClient ? myFloor : hostFloorCounter))
                    {
                        break;
                    }
                    // Saving and restoring around MoveNext restores any outer origin once this
                    // step ends.
                    HeartStorageDropOrigin previous = heartStorageSpawning;
                    heartStorageSpawning = origin;
                    bool hasNext;
                    try { hasNext = original.MoveNext(); }
                    finally { heartStorageSpawning = previous; }
                    if (!hasNext)
                    {
                        break;
                    }
                    yield return original.Current;
                }
            }
            finally
            {
                // Runs when forwarding ends or the wrapper is disposed, so the origin never
                // remains pending.
                this.pendingHeartStorageDropSpawns.Remove(origin);
            }
        }

        /// <summary>
        /// Polls every 0.1 seconds of real time while the helper is active, this side is a client
        /// on the same floor, and the room exists. The first enemy state whose guid matches and
        /// whose actor stands in the room is stored into the helper through HelicopterSnowBoss.
        /// </summary>
        IEnumerator BindHelicopterSnow(HelicopterSnowController helper, RoomHandler room, int floor)
        {
            while (helper != null && helper.isActiveAndEnabled && IsClient &&
                floor == myFloor && room != null)
            {
                foreach (EnemyState state in enemyStates.Values)
                {
                    AIActor candidate = state.actor;
                    if (state.floor == floor && state.guid == "41ee1c8538e8474a82a74c4aff99c712" &&
                        candidate != null && candidate.transform.position.GetAbsoluteRoom() == room)
                    {
                        HelicopterSnowBoss.SetValue(helper, candidate);
                        this.helicopterSnowWaits.Remove(helper);
                        yield break;
                    }
                }
                yield return new WaitForSecondsRealtime(0.1f);
            }
            // Both the binding exit and the stop exit remove the helper from helicopterSnowWaits.
            this.helicopterSnowWaits.Remove(helper);
        }
    }
}
