/*
 * Lets each player in a multiplayer session get their own chests from NPCs, and keeps NPC dialogue
 * choices tied to the player and dialogue that opened them. Clients send the host requests to
 * apply a chest variant, either a glitch open or a mimic. The host checks each request,
 * de-duplicates it and queues it. Later the host retires the matching chest once an outcome is
 * confirmed. Harmony prefixes and IL rewrites send the game's mimic spawn and mimic loot calls
 * through this class, so each item a mimic drops is tagged with the right owner through a
 * thread-static value. A text suffix marks personal chests when chest data is serialized.
 * Chest-teleporter hooks move those chests when inventory is restored or copied. The dialogue
 * hooks wrap the response bar in a scope that is checked again at each step.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Appended to the serialized text of a personal chest's cached data. It is matched as an
        /// ordinal suffix when the text is read back, so the tag must stay the very last
        /// characters.
        /// </summary>
        private const string NpcPersonalChestTag = "|npc-personal";

        /// <summary>
        /// Gates the chest-teleporter carry that starts when inventory is restored. While it is
        /// false, restoring inventory never starts a carry.
        /// </summary>
        private static bool chestCarryAuthorityEnabled;
        /// <summary>
        /// Owner for the item currently being spawned by NpcPersonalMimicDrop. It is per thread,
        /// and the old value is put back in a finally block, so nested or failing spawns never leak
        /// an owner.
        /// </summary>
        [ThreadStatic]
        private static Guid npcPersonalSpawnOwner;
        /// <summary>
        /// Reflection handles for the teleporter's spawning flag, the chest's native open and mimic
        /// methods, and its room and glitch fields. They are read, set or invoked by the code
        /// below.
        /// </summary>
        private static readonly FieldInfo NpcPersonalCarrySpawning;
        private static readonly MethodInfo NpcPersonalNativeOpen;
        private static readonly MethodInfo NpcPersonalNativeMimic;
        private static readonly FieldInfo NpcPersonalNativeRoom;
        private static readonly FieldInfo NpcPersonalNativeGlitch;

        /// <summary>
        /// DialogueBox fields for the talking NPC and the response strings. InstallNpcResponseHooks
        /// throws if either is null.
        /// </summary>
        private static readonly FieldInfo NpcResponseTalker;
        private static readonly FieldInfo NpcResponseText;
        /// <summary>
        /// Set only while DisplayPlayerConversationOptions runs, so ObserveNpcResponseBarOpening
        /// can stamp the bar generation onto the scope being opened.
        /// </summary>
        [ThreadStatic]
        private static NpcResponse openingNpcResponse;
        /// <summary>
        /// Counter for input-override keys. Pre-increment makes the first key end in 1.
        /// </summary>
        private long npcResponseId;
        /// <summary>
        /// One scope per dialogue action. TryShowNpcResponses refuses new scopes once 256 are held.
        /// </summary>
        private readonly Dictionary<DialogueBox, NpcResponse> npcResponses = new Dictionary<DialogueBox, NpcResponse>();

        /// <summary>
        /// Only the first chest whose reward source carries this request id is handled. Its outcome
        /// is always recorded. Outcomes 1 and 2 retire the chest; any other value keeps it and only
        /// logs. The loop walks a snapshot array rather than the shared list.
        /// </summary>
        private void CompleteNpcPersonalVariant(uint request, byte outcome)
        {
            foreach (Chest chest in StaticReferenceManager.AllChests.ToArray())
            {
                NpcPersonalRewardSource source = NpcPersonalSource(chest);
                if (source == null || source.variantRequest != request) continue;
                source.variantOutcome = outcome;
                if (outcome != 1 && outcome != 2)
                {
                    LogBoth("Personal chest handoff outcome is unconfirmed; source retained without a new attempt, request=" + request);
                    break;
                }

                RetireNpcPersonalVariantChest(chest);
                break;
            }
        }

        /// <summary>
        /// Frees every dungeon cell under the chest's floored unit bounds, with both ends included.
        /// For example, bottom-left (10.4, 5.2) and top-right (11.9, 6.0) floor to cells x 10–11
        /// and y 5–6, which is four cells. The chest is then marked picked up, removed from its
        /// room's interactables and the minimap, and destroyed.
        /// </summary>
        private static void RetireNpcPersonalVariantChest(Chest chest)
        {
            IntVector2 bottomLeft = chest.specRigidbody.UnitBottomLeft.ToIntVector2(VectorConversions.Floor);
            IntVector2 topRight = chest.specRigidbody.UnitTopRight.ToIntVector2(VectorConversions.Floor);
            for (int x = bottomLeft.x; x <= topRight.x; x++)
                for (int y = bottomLeft.y; y <= topRight.y; y++)
                    GameManager.Instance.Dungeon.data[new IntVector2(x, y)].isOccupied = false;
            chest.pickedUp = true;
            chest.GetAbsoluteParentRoom().DeregisterInteractable(chest);
            chest.DeregisterChestOnMinimap();
            UnityEngine.Object.Destroy(chest.gameObject);
        }

        /// <summary>
        /// Host side of a variant request. Byte 5 must equal the sender's assigned slot. A request
        /// the ledger does not call new is answered with its stored status, or 3 if unknown, when
        /// it is already recorded or at least 64 behind the highest id. With highest 100, a request
        /// of 30 is 70 behind and is answered without queuing.
        /// </summary>
        private void HandleNpcPersonalVariantRequest(byte[] packet, Peer connection)
        {
            NpcPersonalVariant variant = ReadNpcPersonalVariant(packet);
            if (variant == null || packet[5] != connection.assignedSlot) return;
            EnvironmentTransactionLedger ledger = connection.environmentLedger;
            if (!ledger.IsNew(variant.request) && (ledger.Contains(variant.request) || ledger.Highest - variant.request >= 64))
            {
                byte existing = ledger.StatusOf(variant.request);
                SendEnvironmentAck(connection.handle, existing == EnvironmentTransactionLedger.Unknown ? (byte)3 : existing, variant.request, variant.source, 0f);
                return;
            }
            // Back-pressure check: 1024 queued requests in total, or 256 in flight for this
            // connection, are refused with status 4 and nothing is recorded.
            if (pendingHostEnvironmentCount >= 1024 || connection.environmentInFlight >= 256)
            {
                SendEnvironmentAck(connection.handle, 4, variant.request, variant.source, 0f);
                return;
            }
            // Recorded with status 4 and queued with the floor, epoch and connection generation.
            // The queue keeps its own cloned copy of the packet bytes.
            ledger.Admit(variant.request, 4);
            connection.environmentInFlight++;
            HostEnvironmentQueueFor(connection).requests.Enqueue(new PendingEnvironmentRequest { personalVariant = variant, packet = (byte[])packet.Clone(), slot = connection.assignedSlot, txn = variant.request, floor = hostFloorCounter, epoch = sessionEpoch, connectionGeneration = connection.connectionGeneration, receivedAt = Time.unscaledTime, source = connection.handle });
            pendingHostEnvironmentCount++;
        }

        /// <summary>
        /// Wire layout: at least 54 bytes, then zero or more 2-byte pickup ids, so the length minus
        /// 54 must be even. Source id is at 8, request at 12, position floats at 16 and 20, glitch
        /// flag at 26, template at 27, mimic offset at 28 and 32, and a 16-byte mimic GUID at 36. A
        /// 58-byte packet carries two ids, at 54 and 56.
        /// </summary>
        private NpcPersonalVariant ReadNpcPersonalVariant(byte[] packet)
        {
            if (packet == null || packet.Length < 54 || (packet.Length - 54) % 2 != 0) return null;
            NpcPersonalVariant variant = new NpcPersonalVariant { source = BitConverter.ToInt32(packet, 8), request = BitConverter.ToUInt32(packet, 12), glitch = packet[26] == 1, template = packet[27], position = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20)), offset = new IntVector2(BitConverter.ToInt32(packet, 28), BitConverter.ToInt32(packet, 32)) };
            byte[] guid = new byte[16];
            Array.Copy(packet, 36, guid, 0, guid.Length);
            // Format "N" gives 32 hex digits with no dashes, matching how the template's MimicGuid
            // is compared.
            variant.mimic = new Guid(guid).ToString("N");
            // A non-glitch variant must name exactly its template's mimic, or the whole packet is
            // rejected.
            if (!variant.glitch && variant.mimic != NpcPersonalChestTemplate(variant.template).MimicGuid) return null;
            // Every id must map through the wire map to a real pickup. A missing map or any
            // unknown id rejects the packet rather than dropping that item.
            for (int offset = 54; offset + 1 < packet.Length; offset += 2)
            {
                int id = pickupWireMap == null ? -1 : pickupWireMap.FromWirePickupId(BitConverter.ToUInt16(packet, offset), false);
                PickupObject pickup = id >= 0 ? PickupObjectDatabase.GetById(id) : null;
                if (pickup == null) return null;
                variant.contents.Add(pickup);
            }
            return variant;
        }

        /// <summary>
        /// Returns 3 when there is no owner or the position is outside any room. Otherwise it
        /// builds a temporary copy of the template chest that carries the owner, and runs the
        /// native glitch open or mimic transform on it. An exception escapes after the cleanup, so
        /// 1 is returned only on success.
        /// </summary>
        private byte ApplyNpcPersonalVariant(NpcPersonalVariant variant, Guid owner)
        {
            if (owner == Guid.Empty) return 3;
            RoomHandler room = variant.position.GetAbsoluteRoom();
            if (room == null) return 3;
            Chest chest = UnityEngine.Object.Instantiate(NpcPersonalChestTemplate(variant.template).gameObject, variant.position, Quaternion.identity).GetComponent<Chest>();
            NpcPersonalRewardSource source = chest.gameObject.AddComponent<NpcPersonalRewardSource>();
            source.player = GameManager.Instance.PrimaryPlayer;
            source.owner = owner;
            source.variantApplying = true;
            NpcPersonalNativeRoom.SetValue(chest, room);
            // Marked picked up before any native call runs.
            chest.pickedUp = true;
            Dictionary<IntVector2, bool> occupancy = new Dictionary<IntVector2, bool>();
            try
            {
                if (variant.glitch)
                {
                    NpcPersonalNativeGlitch.SetValue(chest, true);
                    NpcPersonalNativeOpen.Invoke(chest, new object[] { source.player });
                }
                else
                {
                    chest.MimicGuid = variant.mimic;
                    chest.mimicOffset = variant.offset;
                    // The rigidbody is initialized first so the unit bounds read next belong to
                    // this new chest.
                    chest.specRigidbody.Initialize();
                    IntVector2 bottomLeft = chest.specRigidbody.UnitBottomLeft.ToIntVector2(VectorConversions.Floor);
                    IntVector2 topRight = chest.specRigidbody.UnitTopRight.ToIntVector2(VectorConversions.Floor);
                    // Saves the occupancy flag of each covered cell before the mimic transform.
                    // The finally block writes these back, so the temporary chest leaves the grid
                    // as it found it. The glitch branch saves no cells.
                    for (int x = bottomLeft.x; x <= topRight.x; x++)
                        for (int y = bottomLeft.y; y <= topRight.y; y++)
                        {
                            IntVector2 cell = new IntVector2(x, y);
                            occupancy.Add(cell, GameManager.Instance.Dungeon.data[cell].isOccupied);
                        }
                    NpcPersonalNativeMimic.Invoke(chest, new object[] { variant.contents });
                }
            }
            finally
            {
                foreach (KeyValuePair<IntVector2, bool> entry in occupancy) GameManager.Instance.Dungeon.data[entry.Key].isOccupied = entry.Value;
                // The temporary chest is always destroyed, whether the native call succeeded or
                // threw.
                UnityEngine.Object.Destroy(chest.gameObject);
            }
            return 1;
        }

        /// <summary>
        /// Prefix on the chest mimic transform; returning true lets the game's method run. Without
        /// a session, the game runs as normal. A personal chest runs natively on the host, while a
        /// client sends a request and skips it. For other chests, clients always skip and the host
        /// publishes the chest as destroyed, unless it is a terminal carry source.
        /// </summary>
        public static bool NpcPersonalMimicPrefix(Chest __instance, List<PickupObject> __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (IsNpcPersonalReward(__instance))
            {
                if (!plugin.IsClient) return true;
                plugin.RequestNpcPersonalVariant(__instance, __0, false);
                return false;
            }
            if (plugin.IsClient) return false;
            if (__instance != null)
            {
                plugin.FreezeEnvironmentId(5, __instance);
                int id = EnvironmentId(5, __instance);
                if (id > 0 && !plugin.IsChestCarrySourceTerminal(id))
                {
                    EnvironmentState state; if (!plugin.environmentStates.TryGetValue(id, out state)) { state = new EnvironmentState { id = id, kind = 5, position = __instance.transform.position }; plugin.environmentStates[id] = state; }
                    // The revision wraps past the uint maximum to 0, and is then forced to 1, so a
                    // published revision is never 0.
                    state.revision++; if (state.revision == 0u) state.revision = 1u;
                    state.destroyed = true; state.truthChest = false; plugin.PublishEnvironmentState(state, 12, 0);
                }
            }
            return true;
        }

        /// <summary>
        /// Stands in for AIActor.Spawn inside the mimic transform, taking the chest and its
        /// contents as two extra trailing arguments. The spawn result is unchanged. For a personal
        /// chest, the actor records its owner, falling back to the local participant. It also
        /// records a drop range that starts at the current length of AdditionalSafeItemDrops and is
        /// as long as the contents list.
        /// </summary>
        public static AIActor NpcPersonalSpawnMimic(AIActor prefab, IntVector2 position, RoomHandler room, bool correctForWalls, AIActor.AwakenAnimationType awaken, bool engage, Chest chest, List<PickupObject> contents)
        {
            AIActor actor = AIActor.Spawn(prefab, position, room, correctForWalls, awaken, engage);
            NpcPersonalRewardSource source = NpcPersonalSource(chest);
            if (source != null && actor != null)
            {
                NpcPersonalMimicRewards rewards = actor.gameObject.AddComponent<NpcPersonalMimicRewards>();
                rewards.owner = source.owner != Guid.Empty ? source.owner : Instance.participantId;
                rewards.first = actor.AdditionalSafeItemDrops.Count;
                rewards.count = contents == null ? 0 : contents.Count;
            }
            return actor;
        }

        /// <summary>
        /// Before each AIActor call named Spawn, pushes argument 0 and argument 1 so they become
        /// the last two parameters of NpcPersonalSpawnMimic. Labels move to the first pushed load,
        /// so branches into the call still push both values.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcPersonalMimicTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction source in instructions)
            {
                CodeInstruction instruction = new CodeInstruction(source);
                MethodInfo called = instruction.operand as MethodInfo;
                if (called != null && called.DeclaringType == typeof(AIActor) && called.Name == "Spawn")
                {
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return load;
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcPersonalSpawnMimic");
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Stands in for LootEngine.SpawnItem in the mimic loot loop. The owner applies only to
        /// indices in [first, first + count). With first 2 and count 3, indices 2, 3 and 4 are
        /// owned and the rest get Guid.Empty. The previous owner is put back even if the spawn
        /// throws.
        /// </summary>
        public static DebrisObject NpcPersonalMimicDrop(GameObject item, Vector3 position, Vector2 direction, float force, bool invalidUntilGrounded, bool poof, bool disableHeightBoost, AIActor actor, int index)
        {
            NpcPersonalMimicRewards rewards = actor.GetComponent<NpcPersonalMimicRewards>();
            Guid previous = npcPersonalSpawnOwner;
            npcPersonalSpawnOwner = rewards != null && index >= rewards.first && index < rewards.first + rewards.count ? rewards.owner : Guid.Empty;
            try
            {
                DebrisObject debris = LootEngine.SpawnItem(item, position, direction, force, invalidUntilGrounded, poof, disableHeightBoost);
                if (debris != null && EtgMultiplayerPlugin.Instance != null) EtgMultiplayerPlugin.Instance.RegisterNpcPersonalMimicDrop(debris.GetComponent<PickupObject>());
                return debris;
            }
            finally { npcPersonalSpawnOwner = previous; }
        }

        /// <summary>
        /// Scans for a read of AdditionalSafeItemDrops, then takes the instruction just before the
        /// next get_Item as the index load. At the next LootEngine.SpawnItem it pushes argument 0
        /// and a copy of that load, then redirects the call. Each later rewrite needs a fresh field
        /// read first.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcPersonalMimicLootTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            CodeInstruction previous = null, index = null;
            bool safe = false;
            foreach (CodeInstruction source in instructions)
            {
                CodeInstruction instruction = new CodeInstruction(source);
                FieldInfo field = instruction.operand as FieldInfo;
                if (field != null && field.DeclaringType == typeof(AIActor) && field.Name == "AdditionalSafeItemDrops") safe = true;
                MethodInfo called = instruction.operand as MethodInfo;
                if (safe && called != null && called.Name == "get_Item") index = previous;
                if (safe && index != null && called != null && called.DeclaringType == typeof(LootEngine) && called.Name == "SpawnItem") {
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return load;
                    // Only the opcode and operand are copied, so the original index load's labels
                    // are not duplicated.
                    yield return new CodeInstruction(index.opcode, index.operand);
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcPersonalMimicDrop");
                    safe = false;
                    index = null;
                }
                yield return instruction;
                // Holds the unmodified source instruction, which is what a later get_Item treats
                // as the index load.
                previous = source;
            }
        }

        public static void NpcPersonalChestSerializedPostfix(CachedChestData __instance, ref string __result)
        {
            // Only personal chest data gets the tag; plain cached data serializes unchanged.
            if (__instance is NpcPersonalChestData) __result += NpcPersonalChestTag;
        }

        /// <summary>
        /// The full string, tag included, goes to the personal-data constructor; anything without
        /// the exact suffix gets plain data.
        /// </summary>
        public static CachedChestData NpcReadPersonalChestData(string data)
        {
            if (!data.EndsWith(NpcPersonalChestTag, StringComparison.Ordinal)) return new CachedChestData(data);
            return new NpcPersonalChestData(data);
        }

        /// <summary>
        /// Each `new CachedChestData(string)` becomes a static call with the same stack effect,
        /// taking one string and leaving one object. The reader can then choose the subclass
        /// without other IL changes.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcPersonalChestDeserializeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            ConstructorInfo constructor = AccessTools.Constructor(typeof(CachedChestData), new[] { typeof(string) });
            foreach (CodeInstruction source in instructions)
            {
                CodeInstruction instruction = new CodeInstruction(source);
                if (instruction.opcode == OpCodes.Newobj && object.Equals(instruction.operand, constructor))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcReadPersonalChestData");
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Does nothing during client recovery, host resume or host continuation, while the item is
        /// already spawning, or if the resolved owner no longer holds the item. The coroutine gets
        /// a filtered list of only the personal entries.
        /// </summary>
        private void StartNpcPersonalChestCarry(ChestTeleporterItem item)
        {
            if (clientRecoveryRequired || clientHostResumeRequired || hostContinuationPending) return;
            if ((bool)NpcPersonalCarrySpawning.GetValue(item)) return;
            PlayerController owner = NpcPersonalServicePlayer(item.LastOwner);
            if (owner == null || !owner.activeItems.Contains(item)) return;
            List<CachedChestData> chestos = ChestCarryChestos(item);
            if (chestos == null) return;
            List<CachedChestData> pending = chestos.FindAll(delegate(CachedChestData chest) { return chest is NpcPersonalChestData; });
            if (pending.Count == 0) return;
            item.StartCoroutine(RunNpcPersonalChestCarry(item, pending));
        }

        /// <summary>
        /// Runs only for the primary player during a session with carry authority on. It starts a
        /// carry for every chest teleporter among the active items.
        /// </summary>
        public static void NpcPersonalInventoryRestoredPostfix(PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !chestCarryAuthorityEnabled || !GameManager.HasInstance || __0 != GameManager.Instance.PrimaryPlayer) return;
            foreach (PlayerItem item in __0.activeItems)
            {
                ChestTeleporterItem carrier = item as ChestTeleporterItem;
                if (carrier != null) plugin.StartNpcPersonalChestCarry(carrier);
            }
        }

        /// <summary>
        /// Treats the end of recovery as an inventory restore for the primary player.
        /// </summary>
        public static void NpcPersonalRecoveryCompletedPostfix()
        {
            if (GameManager.HasInstance) NpcPersonalInventoryRestoredPostfix(GameManager.Instance.PrimaryPlayer);
        }

        /// <summary>
        /// Saves whether host continuation was pending before the patched call.
        /// </summary>
        public static void NpcPersonalHostContinuationPrefix(EtgMultiplayerPlugin __instance, out bool __state)
        {
            __state = __instance.hostContinuationPending;
        }

        public static void NpcPersonalHostContinuationPostfix(EtgMultiplayerPlugin __instance, bool __state)
        {
            // Fires only on a change from pending to cleared. Pending before and still pending
            // after does nothing.
            if (__state && !__instance.hostContinuationPending) NpcPersonalRecoveryCompletedPostfix();
        }

        /// <summary>
        /// Moves personal entries from the source teleporter to the target: they are appended to
        /// the target first, then removed from the source, so they end up moved rather than copied.
        /// </summary>
        public static void NpcPersonalChestCopyPostfix(PlayerItem __instance, PlayerItem __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            ChestTeleporterItem target = __instance as ChestTeleporterItem;
            ChestTeleporterItem source = __0 as ChestTeleporterItem;
            if (plugin == null || !plugin.sessionStarted || target == null || source == null) return;
            List<CachedChestData> sourceChestos = ChestCarryChestos(source);
            ChestCarryChestos(target).AddRange(sourceChestos.FindAll(delegate(CachedChestData chest) { return chest is NpcPersonalChestData; }));
            sourceChestos.RemoveAll(delegate(CachedChestData chest) { return chest is NpcPersonalChestData; });
        }

        /// <summary>
        /// Fails fast if either reflected field is missing. OnUpdate gets a prefix, a transpiler
        /// and a finalizer; OnEnter gets a prefix; OnExit gets only a finalizer.
        /// </summary>
        private void InstallNpcResponseHooks(Harmony harmony)
        {
            if (NpcResponseTalker == null || NpcResponseText == null)
                throw new MissingMemberException("NPC response fields");
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(DialogueBox), "OnUpdate"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcResponseUpdatePrefix"),
                null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcResponseTranspiler"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcResponseUpdateFinalizer"));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(DialogueBox), "OnEnter"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcResponseEnterPrefix"));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(DialogueBox), "OnExit"),
                null,
                null,
                null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcResponseExitFinalizer"));
        }

        /// <summary>
        /// Refuses methods with exception clauses, because the early returns it inserts would be
        /// invalid inside a protected block. Calls are matched by definition identity. Each
        /// early-return site becomes: call the replacement, branch on true to a new label on a nop,
        /// otherwise return.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcResponseTranspiler(
            IEnumerable<CodeInstruction> original,
            ILGenerator generator,
            MethodBase __originalMethod)
        {
            if (__originalMethod.GetMethodBody().ExceptionHandlingClauses.Count != 0)
                throw new InvalidOperationException("NPC response requires an unprotected native update.");
            MethodInfo show = AccessTools.DeclaredMethod(typeof(DialogueBox), "ShowResponses");
            MethodInfo read = AccessTools.Method(typeof(GameUIRoot), "GetPlayerConversationResponse");
            MethodInfo clear = AccessTools.Method(typeof(PlayerController), "ClearInputOverride");
            MethodInfo send = AccessTools.Method(typeof(Fsm), "Event", new[] { typeof(FsmEvent) });
            MethodInfo finish = AccessTools.Method(typeof(FsmStateAction), "Finish");
            int showCount = 0;
            int readCount = 0;
            int clearCount = 0;
            int sendCount = 0;
            int finishCount = 0;
            List<CodeInstruction> instructions = new List<CodeInstruction>();
            foreach (CodeInstruction source in original)
            {
                CodeInstruction instruction = new CodeInstruction(source);
                MethodBase called = instruction.operand as MethodBase;
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && called != null)
                {
                    string replacement = null;
                    bool addScope = false;
                    bool returnDirectly = false;
                    if (SameNpcResponseMethod(called, show)) { replacement = "TryShowNpcResponses"; showCount++; returnDirectly = true; }
                    // Scoped replacements get argument 0, the dialogue action, pushed right before
                    // the call, so it arrives as their last parameter.
                    if (SameNpcResponseMethod(called, read)) { replacement = "ReadNpcResponse"; readCount++; addScope = true; }
                    if (SameNpcResponseMethod(called, clear)) { replacement = "ClearNpcResponseInput"; clearCount++; addScope = true; returnDirectly = true; }
                    if (SameNpcResponseMethod(called, send)) { replacement = "SendNpcResponse"; sendCount++; addScope = true; }
                    if (SameNpcResponseMethod(called, finish)) { replacement = "FinishNpcResponse"; finishCount++; }
                    if (replacement != null)
                    {
                        if (addScope)
                        {
                            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                            load.labels.AddRange(instruction.labels);
                            instruction.labels.Clear();
                            instructions.Add(load);
                        }
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                        instructions.Add(instruction);
                        if (returnDirectly)
                        {
                            Label execute = generator.DefineLabel();
                            instructions.Add(new CodeInstruction(OpCodes.Brtrue, execute));
                            instructions.Add(new CodeInstruction(OpCodes.Ret));
                            CodeInstruction target = new CodeInstruction(OpCodes.Nop);
                            target.labels.Add(execute);
                            instructions.Add(target);
                        }
                        // The rewritten call is already added, so the default add below is
                        // skipped.
                        continue;
                    }
                }
                instructions.Add(instruction);
            }
            // Exactly one site each for show, read, clear and send, and two for finish, must
            // match. Any other count throws, so a changed game method cannot end up half patched.
            if (showCount != 1 || readCount != 1 || clearCount != 1 || sendCount != 1 || finishCount != 2)
                throw new InvalidOperationException("NPC response call sites: " + showCount + "/" + readCount + "/" + clearCount + "/" + sendCount + "/" + finishCount);
            return instructions;
        }

        /// <summary>
        /// Same module and metadata token means the same method definition, whichever MethodInfo
        /// object was used to reach it. A missing target never matches.
        /// </summary>
        private static bool SameNpcResponseMethod(MethodBase a, MethodBase b)
        {
            return b != null && a.Module == b.Module && a.MetadataToken == b.MetadataToken;
        }

        /// <summary>
        /// A scope is current only if it is open, belongs to the live plugin and a usable player,
        /// and is in the same epoch, floor and dungeon. The NPC and player must still be talking to
        /// each other, and the same FSM state and action must be active and unfinished under the
        /// same UI root. Any single change makes it stale.
        /// </summary>
        private bool NpcResponseCurrent(NpcResponse scope)
        {
            if (scope.closed || !ReferenceEquals(Instance, this) || !CanUseLocalNpc(scope.player) || scope.epoch != sessionEpoch)
                return false;
            int currentFloor = IsClient ? myFloor : hostFloorCounter;
            return scope.floor == currentFloor
                && ReferenceEquals(scope.dungeon, GameManager.Instance.Dungeon)
                && scope.npc != null && scope.npc.gameObject.activeInHierarchy
                && ReferenceEquals(scope.npc.TalkingPlayer, scope.player)
                && ReferenceEquals(scope.player.TalkPartner, scope.npc)
                && scope.player.IsTalking
                && ReferenceEquals(scope.action.Fsm, scope.fsm)
                && ReferenceEquals(scope.action.State, scope.state)
                && ReferenceEquals(scope.fsm.ActiveState, scope.state)
                && scope.fsm.Active
                && scope.action.Active
                && !scope.action.Finished
                && scope.ui != null
                && GameUIRoot.HasInstance
                && ReferenceEquals(GameUIRoot.Instance, scope.ui);
        }

        /// <summary>
        /// Returning true lets OnUpdate go on, and false makes it return at once. Without a
        /// session, the game's ShowResponses runs through reflection.
        /// </summary>
        public static bool TryShowNpcResponses(DialogueBox action)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
            {
                typeof(DialogueBox).GetMethod(
                    "ShowResponses",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.Static | BindingFlags.DeclaredOnly).Invoke(action, null);
                return true;
            }
            NpcResponse scope;
            // A known action goes on only while its scope is open and a bar generation has been
            // seen.
            if (plugin.npcResponses.TryGetValue(action, out scope))
                return !scope.closed && scope.generation != 0;
            // Only one opening at a time, and never over a bar already on screen.
            if (!plugin.crestConversationHooksReady || !GameUIRoot.HasInstance || openingNpcResponse != null)
                return false;
            GameUIRoot root = GameUIRoot.Instance;
            if (root.DisplayingConversationBar)
                return false;
            if (plugin.npcResponses.Count >= 256)
            {
                plugin.ReportNpcInteractionError(new InvalidOperationException("NPC response capacity"));
                return false;
            }
            TalkDoerLite talker = NpcResponseTalker.GetValue(action) as TalkDoerLite;
            string[] texts = NpcResponseText.GetValue(action) as string[];
            // The first key made is "etgm-npc-response-1", and later keys count up. The scope is
            // registered before validation, so later calls find a failed scope closed.
            scope = new NpcResponse {
                action = action,
                npc = talker,
                player = talker != null ? talker.TalkingPlayer : null,
                fsm = action.Fsm,
                state = action.State,
                ui = root,
                epoch = plugin.sessionEpoch,
                floor = plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter,
                dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null,
                key = "etgm-npc-response-" + (++plugin.npcResponseId)
            };
            plugin.npcResponses.Add(action, scope);
            try
            {
                // A null talker fails NpcResponseCurrent here, before the echo fields below are
                // touched. The events must pair one-to-one with the texts.
                if (scope.fsm == null || scope.state == null || !plugin.NpcResponseCurrent(scope)
                    || texts == null || texts.Length == 0
                    || action.events == null || action.events.Length != texts.Length)
                {
                    plugin.CloseNpcResponse(scope);
                    return false;
                }
                scope.events = (FsmEvent[])action.events.Clone();
                if (talker.echo1 != null) talker.echo1.IsDoingForcedSpeech = false;
                if (talker.echo2 != null) talker.echo2.IsDoingForcedSpeech = false;
                scope.input = true;
                scope.player.SetInputOverride(scope.key);
                // Checked again after the input override is set.
                if (!plugin.NpcResponseCurrent(scope))
                {
                    plugin.CloseNpcResponse(scope);
                    return false;
                }
                // Marks this scope as the one being opened, so the bar opened next records its
                // generation here.
                openingNpcResponse = scope;
                bool shown = root.DisplayPlayerConversationOptions(scope.player, (string[])texts.Clone());
                // Generation 0 means no bar opening was seen during the display call.
                if (!shown || scope.generation == 0 || !plugin.NpcResponseCurrent(scope))
                {
                    plugin.CloseNpcResponse(scope);
                    return false;
                }
                return true;
            }
            catch
            {
                plugin.CloseNpcResponse(scope);
                throw;
            }
            finally
            {
                if (ReferenceEquals(openingNpcResponse, scope))
                    openingNpcResponse = null;
            }
        }

        /// <summary>
        /// Only the scope being opened, and only a bar from its own UI root, gets a generation; any
        /// other opening is ignored.
        /// </summary>
        private void ObserveNpcResponseBarOpening(GameUIRoot ui, long generation)
        {
            NpcResponse scope = openingNpcResponse;
            if (scope != null && ReferenceEquals(scope.ui, ui))
                scope.generation = generation;
        }
    }
}
