/*
 * Replaces the Instantiate call inside the game's companion-creation methods. Enemies enabled
 * while a companion spawns are passed to enemy tracking only if the session, floor and admission
 * generation are unchanged, and the host can silently retire companion enemies. It also runs
 * petting across players: a player near another player's companion proxy sends a Begin frame, the
 * companion's owner checks distance and answers with PetLoop or EndLoop, and either side ends it
 * with EndNotice or EndLoop. Clients send every frame to the host, which checks slot and binding
 * and then forwards or applies it. Frames carry a sequence number and are resent each second while
 * a pet lasts, so TickCompanionPetting must run regularly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Per-thread context of the InstantiateCompanion call in progress. Each call saves the
        /// previous value and restores it in its finally block, so nested companion spawns each use
        /// their own context and the outer one is back afterwards.
        /// </summary>
        [ThreadStatic] static CompanionInstantiation companionInstantiation;
        /// <summary>
        /// Copied into each instantiation context; if it differs when the spawn finishes, actors
        /// enabled during that spawn are not passed to OnEnemyEnabled.
        /// </summary>
        int companionAdmissionGeneration;
        /// <summary>
        /// Counts failures while passing on enabled actors; only the first eight are logged.
        /// </summary>
        long companionAdmissionErrors;
        /// <summary>
        /// Petter-side state for the one remote companion the primary player is petting or asking
        /// to pet, null when none. It is kept after an EndNotice is sent so the notice is resent
        /// until the owner answers with EndLoop.
        /// </summary>
        LocalCompanionPet localCompanionPet;
        /// <summary>
        /// Last sequence number put on a Begin frame; raised once per attempt and moved past 0 when
        /// it wraps.
        /// </summary>
        uint companionPetSequence;
        /// <summary>
        /// Player facing direction, set through reflection to 0 or 180 degrees when a remote pet
        /// starts.
        /// </summary>
        static readonly FieldInfo CompanionPetDirection = typeof(PlayerController).GetField("m_facingDirection", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Read as a bool from the player in ApplyCompanionPet; when true, a remote pet is refused
        /// and the owner is told to end it.
        /// </summary>
        static readonly FieldInfo CompanionPetQueuedAnimation;
        /// <summary>
        /// Read from an orbital's source item in CompanionOrbitalKind; the item decides the kind
        /// only if this value is the orbital's own GameObject.
        /// </summary>
        static readonly FieldInfo companionOrbitalInstanceField;
        /// <summary>
        /// Bool read from the same item; true gives SilenceOrbital, false gives Orbital.
        /// </summary>
        static readonly FieldInfo companionOrbitalUpgradeField;
        /// <summary>
        /// Counts host enemy states newly retired by TryRetireCompanionEnemy.
        /// </summary>
        long companionReplicaRetired;
        /// <summary>
        /// Counts enabled actors skipped because they were the spawned companion object itself.
        /// </summary>
        long companionAdmissionSuppressed;
        /// <summary>
        /// Owner-side pet states keyed by the petter's slot, so each remote player holds at most
        /// one pet on this machine's companions. Ended entries stay with Frame.Kind set to EndLoop
        /// so that repeated frames can still be answered.
        /// </summary>
        readonly Dictionary<int, OwnedCompanionPet> ownedCompanionPets =
            new Dictionary<int, OwnedCompanionPet>();
        /// <summary>
        /// This machine's own live companions, searched by key and kind to find the native
        /// companion a Begin frame names, and by target to classify orbitals.
        /// </summary>
        readonly List<LocalCompanion> companionLocalLive = new List<LocalCompanion>();
        /// <summary>
        /// Proxies of other players' companions, keyed by owner slot and then companion key;
        /// scanned for pet targets within 2.5 units.
        /// </summary>
        readonly Dictionary<int, Dictionary<uint, CompanionProxy>> companionProxies =
            new Dictionary<int, Dictionary<uint, CompanionProxy>>();

        /// <summary>
        /// Stands in for Instantiate(prefab, position, rotation) inside companion creation. Outside
        /// a session it only instantiates. Inside one, the finally block runs even if Instantiate
        /// throws. It restores the outer context and then passes each actor collected in
        /// context.enabled to OnEnemyEnabled, except the new instance itself, which is only
        /// counted. Actors are passed on only when the same plugin instance still runs the session
        /// on the same floor with the same generation, so a spawn that spans a floor change admits
        /// nothing.
        /// </summary>
        internal static GameObject InstantiateCompanion(
            GameObject prefab, Vector3 position, Quaternion rotation)
        {
            EtgMultiplayerPlugin owner = Instance;
            if (owner == null || !owner.sessionStarted)
            {
                return UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            // Saved so that a nested spawn restores the enclosing context instead of clearing it.
            CompanionInstantiation outer = companionInstantiation;
            CompanionInstantiation context = new CompanionInstantiation();
            context.owner = owner;
            // Clients compare their own floor, the host its floor counter; the same expression is
            // checked again in finally.
            context.floor = owner.IsClient ? owner.myFloor
                                           : owner.hostFloorCounter;
            context.generation = owner.companionAdmissionGeneration;
            GameObject instance = null;
            companionInstantiation = context;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                return instance;
            }
            finally
            {
                companionInstantiation = outer;
                if (object.ReferenceEquals(Instance, owner) && owner.sessionStarted
                    && (owner.IsClient ? owner.myFloor : owner.hostFloorCounter)
                        == context.floor
                    && owner.companionAdmissionGeneration == context.generation)
                {
                    // Each actor has its own try block, so one failure does not stop the rest.
                    for (int i = 0; i < context.enabled.Count; i++)
                    {
                        try
                        {
                            AIActor actor = context.enabled[i];
                            if (actor == null) { continue; }
                            if (instance != null && object.ReferenceEquals(
                                actor.gameObject, instance))
                            {
                                owner.companionAdmissionSuppressed++;
                            }
                            else { owner.OnEnemyEnabled(actor); }
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                // Only eight failures are logged; the inner catch keeps a logging
                                // error from escaping the finally block.
                                if (++owner.companionAdmissionErrors <= 8)
                                {
                                    owner.LogBoth(
                                        "Companion admission observation failed: " + e);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites each direct call to the generic Instantiate&lt;GameObject&gt;(GameObject,
        /// Vector3, Quaternion) to call InstantiateCompanion instead. That method takes the same
        /// parameters and returns the same type, so the stack stays the same. There must be exactly
        /// 2 rewrites in ActiveSummonItem and 1 in each other patched method. Any other count, or a
        /// missing replacement, throws so that patching fails rather than leaving a spawn unhooked.
        /// </summary>
        internal static IEnumerable<CodeInstruction> CompanionCreationTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                "InstantiateCompanion");
            int rewrites = 0;
            foreach (CodeInstruction instruction in result)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                // Only the Call opcode is matched, and only the generic form with a single
                // GameObject type argument.
                if (instruction.opcode != OpCodes.Call || method == null
                    || method.DeclaringType != typeof(UnityEngine.Object)
                    || method.Name != "Instantiate" || !method.IsGenericMethod
                    || method.GetGenericArguments().Length != 1
                    || method.GetGenericArguments()[0] != typeof(GameObject))
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                // Other GameObject overloads, such as ones with a parent, are left alone and are
                // not counted.
                if (parameters.Length == 3
                    && parameters[0].ParameterType == typeof(GameObject)
                    && parameters[1].ParameterType == typeof(Vector3)
                    && parameters[2].ParameterType == typeof(Quaternion))
                {
                    instruction.operand = replacement;
                    rewrites++;
                }
            }
            int expected = __originalMethod.DeclaringType == typeof(ActiveSummonItem)
                ? 2 : 1;
            if (replacement == null || rewrites != expected) {
                throw new InvalidOperationException("Companion Instantiate contract changed: "
                    + __originalMethod + " calls=" + rewrites);
            }
            return result;
        }

        /// <summary>
        /// Applies the transpiler to CreateCompanion(PlayerController) on three item types and to
        /// CreateNewCompanion(PlayerController) on MulticompanionItem. A missing target throws
        /// MissingMethodException instead of skipping that site.
        /// </summary>
        void InstallCompanionAdmissionHooks(Harmony h)
        {
            Type[] sites = new Type[]
            {
                typeof(CompanionItem), typeof(ActiveSummonItem),
                typeof(CompanionSynergyProcessor), typeof(MulticompanionItem)
            };
            MethodInfo transpiler = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                "CompanionCreationTranspiler");
            foreach (Type type in sites)
            {
                string name = type == typeof(MulticompanionItem)
                    ? "CreateNewCompanion" : "CreateCompanion";
                MethodInfo target = AccessTools.Method(type, name,
                    new Type[] { typeof(PlayerController) });
                if (target == null) { throw new MissingMethodException(type.FullName, name); }
                h.Patch(target, null, null, new HarmonyMethod(transpiler));
            }
        }

        /// <summary>
        /// Host-side test of whether an enemy state is a companion that should be dropped without
        /// notice. An id already in silentRetiredEnemyIds returns true at once, so repeated calls
        /// count it once. Clients, null states, states from another floor during a session, and
        /// non-companion actors return false and are not recorded.
        /// </summary>
        bool TryRetireCompanionEnemy(int id, EnemyState state)
        {
            if (silentRetiredEnemyIds.Contains(id)) { return true; }
            if (IsClient || state == null
                || (sessionStarted && state.floor != hostFloorCounter)
                || !CompanionAdmission.ActorIsCompanion(state.actor))
            {
                return false;
            }
            silentRetiredEnemyIds.Add(id);
            companionReplicaRetired++;
            return true;
        }

        /// <summary>
        /// Hooks that let the local player pet another player's companion and let remote petters
        /// pet this player's companions. DoPet and StopPet share one prefix, which ends any remote
        /// pet on that companion before native petting changes it.
        /// </summary>
        private void InstallCompanionPetHooks(Harmony harmony) {
            harmony.Patch(AccessTools.Method(typeof(PlayerController), nameof(PlayerController.HandlePlayerInput)),
                null, null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CompanionPetInputTranspiler)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(PlayerController), nameof(PlayerController.IsPetting)),
                null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CompanionPetPlayerStatePostfix)));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), nameof(PlayerController.Update)),
                null, null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CompanionPetPlayerUpdateTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), nameof(PlayerController.DidUnstealthyAction)),
                null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CompanionPetPlayerActionPostfix)));
            harmony.Patch(AccessTools.Method(typeof(CompanionFollowPlayerBehavior), nameof(CompanionFollowPlayerBehavior.Update)),
                null, null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CompanionPetFollowTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(CompanionController), nameof(CompanionController.DoPet)),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CompanionPetNativeStartPrefix)));
            harmony.Patch(AccessTools.Method(typeof(CompanionController), nameof(CompanionController.StopPet)),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CompanionPetNativeStartPrefix)));
        }

        /// <summary>
        /// Each load of StaticReferenceManager.AllEnemies is turned in place into ldarg.0 followed
        /// by a call to CompanionPetNativeCandidates, so the same list is loaded but the player is
        /// passed along. Changing the existing instruction keeps any labels or blocks attached to
        /// it.
        /// </summary>
        public static IEnumerable<CodeInstruction> CompanionPetInputTranspiler(
            IEnumerable<CodeInstruction> original) {
            FieldInfo enemies = AccessTools.Field(typeof(StaticReferenceManager), "AllEnemies");
            foreach (CodeInstruction instruction in original) {
                if (Equals(instruction.operand, enemies)) {
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(CompanionPetNativeCandidates)));
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Returns StaticReferenceManager.AllEnemies unchanged on every path; its work is the side
        /// effect of starting a remote pet. Nothing happens unless companions are ready, the player
        /// is the primary player and no remote pet exists. A native companion that can be pet
        /// within 2.5 units takes priority. Otherwise the first remote proxy of a known player
        /// within 2.5 units gets a Begin frame, which is stored in localCompanionPet and sent at
        /// once, with a resend due one second later.
        /// </summary>
        public static List<AIActor> CompanionPetNativeCandidates(PlayerController player) {
            List<AIActor> native = StaticReferenceManager.AllEnemies;
            EtgMultiplayerPlugin owner = Instance;
            if (owner == null || !owner.CompanionLocalReady()
                || player != GameManager.Instance.PrimaryPlayer
                || owner.localCompanionPet != null)
            {
                return native;
            }
            foreach (AIActor actor in native)
            {
                if (actor == null || actor.IsNormalEnemy || actor.CompanionOwner == null) {
                    continue;
                }
                CompanionController companion = actor.GetComponent<CompanionController>();
                if (companion != null && companion.CanBePet
                    && Vector2.Distance(player.CenterPosition, companion.specRigidbody.GetUnitCenter(ColliderType.HitBox)) <= 2.5f)
                {
                    return native;
                }
            }
            // Proxies are only considered for owners still present in remotePlayers, because the
            // frame carries that owner's binding.
            foreach (KeyValuePair<int, Dictionary<uint, CompanionProxy>> group in owner.companionProxies) {
                Peer owner2;
                if (!owner.remotePlayers.TryGetValue(group.Key, out owner2)) { continue; }
                foreach (CompanionProxy companion in group.Value.Values) {
                    if (companion.go == null || !companion.canBePet
                        || Vector2.Distance(player.CenterPosition, (Vector2)companion.go.transform.position + companion.petHitboxOffset) > 2.5f)
                    {
                        continue;
                    }
                    // Keeps 0 unused: from uint.MaxValue the first increment gives 0 and the
                    // second makes it 1.
                    if ((owner.companionPetSequence += 1) == 0) { owner.companionPetSequence++; }
                    // BodyOffset and HitboxOffset are the player's body and hitbox centres
                    // relative to its transform, so the owner can rebuild both from the petter's
                    // network position.
                    CompanionPetWire.Frame frame = new CompanionPetWire.Frame {
                        Kind = CompanionPetWire.Begin, Owner = (byte)group.Key,
                        Petter = owner.IsClient ? owner.mySlot : NetworkTopology.HostPlayer,
                        OwnerBinding = owner2.originBinding,
                        PetterBinding = owner.LocalOriginBinding(),
                        Companion = companion.key, Sequence = owner.companionPetSequence,
                        BodyOffset = player.specRigidbody.UnitCenter - (Vector2)player.transform.position,
                        HitboxOffset = player.CenterPosition - (Vector2)player.transform.position };
                    owner.localCompanionPet = new LocalCompanionPet {
                        Player = player, Target = companion, Frame = frame };
                    owner.SendCompanionPet(frame);
                    owner.localCompanionPet.NextSend = Time.unscaledTime + 1f;
                    return native;
                }
            }
            return native;
        }

        /// <summary>
        /// Makes IsPetting report true while a remote pet has started for this player, so game code
        /// treats the player as petting.
        /// </summary>
        public static void CompanionPetPlayerStatePostfix(PlayerController __instance,
            ref bool __result) {
            EtgMultiplayerPlugin owner = Instance;
            if (owner != null && owner.localCompanionPet != null
                && owner.localCompanionPet.Started && owner.localCompanionPet.Player == __instance)
            {
                __result = true;
            }
        }

        /// <summary>
        /// Inside PlayerController.Update, calls to the IsPetting getter become calls to
        /// CompanionPetNativePlayerState, so Update sees only native petting and not the postfix
        /// above. The static replacement takes the player, so it consumes the same instance already
        /// on the stack.
        /// </summary>
        public static IEnumerable<CodeInstruction> CompanionPetPlayerUpdateTranspiler(
            IEnumerable<CodeInstruction> original) {
            MethodInfo state = AccessTools.PropertyGetter(typeof(PlayerController), nameof(PlayerController.IsPetting));
            foreach (CodeInstruction instruction in original) {
                if (Equals(instruction.operand, state)) {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(CompanionPetNativePlayerState));
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Native petting only: true when the player has a native petting target.
        /// </summary>
        public static bool CompanionPetNativePlayerState(PlayerController player) {
            return player.m_pettingTarget != null;
        }

        /// <summary>
        /// Any unstealthy action by the petting player ends its remote pet and notifies the owner.
        /// </summary>
        public static void CompanionPetPlayerActionPostfix(PlayerController __instance) {
            EtgMultiplayerPlugin owner = Instance;
            if (owner != null && owner.localCompanionPet != null && owner.localCompanionPet.Player == __instance) {
                owner.StopLocalCompanionPet(notifyOwner: true);
            }
        }

        /// <summary>
        /// In companion following, IsBeingPet calls become CompanionPetFollowState, and each load
        /// of m_pettingDoer becomes a call to CompanionPetFollowCenter. The two instructions after
        /// that field load are not emitted, so the helper's Vector2 takes the place of the whole
        /// three-instruction expression that starts at the field. This depends on that exact shape.
        /// </summary>
        public static IEnumerable<CodeInstruction> CompanionPetFollowTranspiler(
            IEnumerable<CodeInstruction> original) {
            List<CodeInstruction> instructions = new List<CodeInstruction>(original);
            MethodInfo state = AccessTools.PropertyGetter(typeof(CompanionController), "IsBeingPet");
            FieldInfo petter = AccessTools.Field(typeof(CompanionController), "m_pettingDoer");
            for (int i = 0; i < instructions.Count; i++) {
                CodeInstruction instruction = instructions[i];
                if (Equals(instruction.operand, state)) {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(CompanionPetFollowState));
                } else if (Equals(instruction.operand, petter)) {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(CompanionPetFollowCenter));
                    i += 2;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// A companion counts as being pet when pet natively or when a remote petter holds a
        /// looping pet on it.
        /// </summary>
        public static bool CompanionPetFollowState(CompanionController companion) {
            EtgMultiplayerPlugin owner = Instance;
            return companion.IsBeingPet || (owner != null && owner.FindOwnedCompanionPet(companion) != null);
        }

        /// <summary>
        /// Point the companion is measured against while being pet: the remote petter's network
        /// position plus its body offset, or else the native petter's rigidbody centre.
        /// </summary>
        public static Vector2 CompanionPetFollowCenter(CompanionController companion) {
            EtgMultiplayerPlugin owner = Instance;
            OwnedCompanionPet state = owner != null ? owner.FindOwnedCompanionPet(companion) : null;
            return state == null
                ? companion.m_pettingDoer.specRigidbody.UnitCenter
                : (Vector2)state.Petter.netPos + state.Frame.BodyOffset;
        }

        /// <summary>
        /// Linear scan in which only PetLoop states match, so ended states are ignored.
        /// </summary>
        OwnedCompanionPet FindOwnedCompanionPet(CompanionController companion) {
            foreach (OwnedCompanionPet state in ownedCompanionPets.Values) {
                if (state.Frame.Kind == CompanionPetWire.PetLoop && state.Companion == companion) {
                    return state;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs before native DoPet and StopPet; a remote pet on the same companion is ended and
        /// its petter receives EndLoop.
        /// </summary>
        public static void CompanionPetNativeStartPrefix(CompanionController __instance) {
            EtgMultiplayerPlugin owner = Instance;
            OwnedCompanionPet state = owner != null ? owner.FindOwnedCompanionPet(__instance) : null;
            if (state != null)
            {
                owner.EndOwnedCompanionPet(state);
            }
        }

        /// <summary>
        /// Clients always send to the host; the host routes the frame itself and may apply it
        /// locally.
        /// </summary>
        void SendCompanionPet(CompanionPetWire.Frame frame) {
            byte[] packet = CompanionPetWire.Build(frame, WireRevision);
            if (IsClient) { SendWorldPacket(packet, manualPeer); }
            else { RouteCompanionPet(packet, frame); }
        }

        /// <summary>
        /// Host entry point for frames from clients. PetLoop and EndLoop are owner actions, so
        /// their owner fields must match the sending connection's slot and binding. Begin and
        /// EndNotice must match in the petter fields. The envelope binding must also equal the
        /// connection's, or the frame is dropped.
        /// </summary>
        void HandleCompanionPetUplink(byte[] packet, Peer connection) {
            CompanionPetWire.Frame frame = CompanionPetWire.ReadValidated(packet);
            bool ownerAction = frame.Kind == CompanionPetWire.PetLoop || frame.Kind == CompanionPetWire.EndLoop;
            if ((ownerAction ? frame.Owner : frame.Petter) != connection.assignedSlot
                || (ownerAction ? frame.OwnerBinding : frame.PetterBinding) != connection.originBinding
                || currentEnvelopeBinding != connection.originBinding) { return; }
            RouteCompanionPet(packet, frame);
        }

        /// <summary>
        /// Owner actions go to the petter, the other kinds to the owner. For example, a Begin with
        /// Owner 2 goes to the peer in slot 2 only if its binding equals OwnerBinding, and it is
        /// wrapped with the host floor counter and the petter's binding as origin. When the host is
        /// the target, the frame is applied only if the binding matches the host's own.
        /// </summary>
        void RouteCompanionPet(byte[] packet, CompanionPetWire.Frame frame) {
            bool ownerAction = frame.Kind == CompanionPetWire.PetLoop || frame.Kind == CompanionPetWire.EndLoop;
            byte target = ownerAction ? frame.Petter : frame.Owner;
            uint targetBinding = ownerAction ? frame.PetterBinding : frame.OwnerBinding;
            if (target == NetworkTopology.HostPlayer) {
                if (targetBinding == LocalOriginBinding()) { ApplyCompanionPet(frame); }
                return;
            }
            Peer peer = FindPeerBySlot(target);
            if (peer == null || peer.originBinding != targetBinding) { return; }
            SendTo(WrapPoseForOrigin(packet, (ushort)hostFloorCounter,
                ownerAction ? frame.OwnerBinding : frame.PetterBinding), peer.handle);
        }

        /// <summary>
        /// Client entry point for forwarded frames: this client must be the addressed side under
        /// its current binding, and the envelope origin must equal the sender's binding in the
        /// frame.
        /// </summary>
        void HandleCompanionPet(byte[] packet) {
            CompanionPetWire.Frame frame = CompanionPetWire.ReadValidated(packet);
            bool ownerAction = frame.Kind == CompanionPetWire.PetLoop || frame.Kind == CompanionPetWire.EndLoop;
            if ((ownerAction ? frame.Petter : frame.Owner) != mySlot
                || (ownerAction ? frame.PetterBinding : frame.OwnerBinding) != LocalOriginBinding()
                || (ownerAction ? frame.OwnerBinding : frame.PetterBinding) != currentEnvelopeBinding) { return; }
            ApplyCompanionPet(frame);
        }

        /// <summary>
        /// PetLoop and EndLoop arrive at the petter and must match its pending pet. Begin and
        /// EndNotice arrive at the owner, which creates, refreshes or ends its state for that
        /// petter and always answers with the resulting frame.
        /// </summary>
        void ApplyCompanionPet(CompanionPetWire.Frame frame) {
            if (frame.Kind == CompanionPetWire.PetLoop || frame.Kind == CompanionPetWire.EndLoop) {
                LocalCompanionPet local = localCompanionPet;
                // A reply for any other attempt, with a different sequence, owner, binding or
                // companion, is ignored.
                if (local == null || local.Frame.Sequence != frame.Sequence
                    || local.Frame.OwnerBinding != frame.OwnerBinding
                    || local.Frame.Companion != frame.Companion
                    || local.Frame.Owner != frame.Owner) { return; }
                if (frame.Kind == CompanionPetWire.EndLoop) {
                    StopLocalCompanionPet(notifyOwner: false);
                    return;
                }
                // The petter has already given up but the owner still loops, so the EndNotice is
                // resent until an EndLoop arrives.
                if (local.Frame.Kind == CompanionPetWire.EndNotice) {
                    SendCompanionPet(local.Frame);
                    return;
                }
                // Once started, further PetLoop replies to the periodic resend are ignored.
                if (local.Started) { return; }
                // The player must still be free to pet: present, not a ghost, with full or no
                // input, not in combat or dodge rolling, not petting natively, and without the
                // queued-animation flag. Otherwise the owner is told to end the pet.
                if (local.Target.go == null || local.Player == null || local.Player.IsGhost
                    || (local.Player.CurrentInputState != PlayerInputState.AllInput
                        && local.Player.CurrentInputState != PlayerInputState.NoInput)
                    || (local.Player.IsInCombat || local.Player.IsDodgeRolling
                        || local.Player.m_pettingTarget != null
                        || (bool)CompanionPetQueuedAnimation.GetValue(local.Player))) {
                    StopLocalCompanionPet(notifyOwner: true);
                    return;
                }
                local.Started = true;
                local.Player.spriteAnimator.Play("pet");
                local.Player.ToggleGunRenderers(false, "petting");
                local.Player.ToggleHandRenderers(false, "petting");
                // Faces right (0) when the target's body is right of the player's centre,
                // otherwise left (180).
                CompanionPetDirection.SetValue(local.Player,
                    local.Target.go.transform.position.x + local.Target.petBodyOffset.x
                        > local.Player.specRigidbody.UnitCenter.x ? 0f : 180f);
                return;
            }
            // From here the owner side runs, with state keyed by the petter's slot.
            OwnedCompanionPet current;
            if (ownedCompanionPets.TryGetValue(frame.Petter, out current)
                && current.Frame.PetterBinding == frame.PetterBinding)
            {
                // The difference is taken as a signed int so that wrap-around still orders frames.
                // Stored uint.MaxValue against incoming 1 gives age 2, which counts as newer.
                // Stored 5 against incoming 4 gives -1, and the frame is ignored.
                int age = (int)(frame.Sequence - current.Frame.Sequence);
                if (age < 0) { return; }
                // Same attempt: an EndNotice ends it, while a repeated Begin gets the current
                // answer resent, which keeps the petter's state alive.
                if (age == 0) {
                    if (frame.Kind == CompanionPetWire.EndNotice) { EndOwnedCompanionPet(current); return; }
                    SendCompanionPet(current.Frame); return;
                }
            }
            // The earlier state for this petter slot, including one under an older binding, is
            // ended before the new frame is judged.
            if (current != null) { EndOwnedCompanionPet(current); }
            CompanionController native = null;
            // Only a live native AI companion with the frame's key can be pet, and the first
            // matching key ends the search.
            foreach (LocalCompanion local in companionLocalLive) {
                if (local.key != frame.Companion || local.kind != CompanionKind.NativeAi) { continue; }
                AIActor actor = local.target as AIActor;
                if (actor == null) { break; }
                native = actor.GetComponent<CompanionController>(); break;
            }
            Peer petter;
            remotePlayers.TryGetValue(frame.Petter, out petter);
            // Accepts only a Begin for a companion that can be pet, from a known petter with a
            // position and the same binding, whose hitbox centre rebuilt from netPos plus
            // HitboxOffset is within 2.5 units of the companion's hitbox centre. A newer
            // EndNotice, or any failed check, becomes an EndLoop reply.
            bool valid = frame.Kind == CompanionPetWire.Begin && native != null && native.CanBePet
                && petter != null && petter.hasPos && petter.originBinding == frame.PetterBinding
                && Vector2.Distance((Vector2)petter.netPos + frame.HitboxOffset,
                    native.specRigidbody.GetUnitCenter(ColliderType.HitBox)) <= 2.5f;
            frame.Kind = valid ? CompanionPetWire.PetLoop : CompanionPetWire.EndLoop;
            OwnedCompanionPet state = new OwnedCompanionPet {
                Companion = native, Petter = petter, Frame = frame };
            if (valid) {
                // Allows one petter per companion: another petter's loop on it is ended and native
                // petting is stopped.
                OwnedCompanionPet previous = FindOwnedCompanionPet(native);
                if (previous != null) { EndOwnedCompanionPet(previous); }
                native.StopPet();
                native.aiAnimator.LockFacingDirection = true;
                // A companion right of the petter's body faces left (180) and uses the right-side
                // pet offset; otherwise it faces right (0).
                bool toRight = native.specRigidbody.UnitCenter.x > petter.netPos.x + frame.BodyOffset.x;
                native.aiAnimator.FacingDirection = toRight ? 180f : 0f;
                native.m_petOffset = toRight ? new Vector2(0.3125f, -0.625f) : new Vector2(-0.8125f, -0.625f);
                native.aiAnimator.PlayUntilCancelled("pet", false);
            }
            // Stored even when refused, so a repeated frame with the same sequence gets the same
            // EndLoop.
            ownedCompanionPets[frame.Petter] = state;
            SendCompanionPet(frame);
        }

        /// <summary>
        /// A looping companion's pet animation and facing lock are released, then EndLoop is sent
        /// to the petter. The state stays in the map, marked EndLoop.
        /// </summary>
        void EndOwnedCompanionPet(OwnedCompanionPet state) {
            if (state.Frame.Kind == CompanionPetWire.PetLoop && state.Companion != null) {
                state.Companion.aiAnimator.EndAnimationIf("pet");
                state.Companion.aiAnimator.LockFacingDirection = false;
            }
            state.Frame.Kind = CompanionPetWire.EndLoop;
            SendCompanionPet(state.Frame);
        }

        /// <summary>
        /// With notifyOwner false the local state is dropped at once. With notifyOwner true it is
        /// kept, marked EndNotice and sent, so ticks resend it until the owner's EndLoop clears it.
        /// A second notifying call on an already ended state does nothing.
        /// </summary>
        void StopLocalCompanionPet(bool notifyOwner) {
            LocalCompanionPet state = localCompanionPet;
            if (state == null) { return; }
            if (notifyOwner && state.Frame.Kind == CompanionPetWire.EndNotice) { return; }
            state.Started = false;
            if (!notifyOwner) { localCompanionPet = null; }
            // Gun and hand renderers come back only if native petting is not also hiding them.
            if (state.Player != null && state.Player.m_pettingTarget == null) {
                state.Player.ToggleGunRenderers(true, "petting");
                state.Player.ToggleHandRenderers(true, "petting");
            }
            if (notifyOwner) {
                state.Frame.Kind = CompanionPetWire.EndNotice;
                SendCompanionPet(state.Frame);
            }
        }

        /// <summary>
        /// Petter side: drops silently if the primary player changed or the owner left or rebound.
        /// It ends with notice if the target vanished, the player dodges or pets natively, or a
        /// started pet lost its animation or drifted beyond 3 units. Otherwise it resends every
        /// second. Owner side: ends each loop whose companion, petter, binding, position, animation
        /// or 3-unit distance fails. The 3-unit limit is looser than the 2.5-unit start check, so a
        /// pet begun at the edge does not end at once.
        /// </summary>
        void TickCompanionPetting() {
            if (!CompanionLocalReady()) { ClearCompanionPetting(); return; }
            LocalCompanionPet local = localCompanionPet;
            if (local != null) {
                Peer owner;
                if (local.Player != GameManager.Instance.PrimaryPlayer
                    || !remotePlayers.TryGetValue(local.Frame.Owner, out owner)
                    || owner.originBinding != local.Frame.OwnerBinding) {
                    StopLocalCompanionPet(notifyOwner: false);
                } else if (local.Frame.Kind != CompanionPetWire.EndNotice
                    && (local.Target.go == null || local.Player.IsDodgeRolling
                        || local.Player.m_pettingTarget != null
                        || (local.Started && (!local.Player.spriteAnimator.IsPlaying("pet")
                            || Vector2.Distance(local.Player.specRigidbody.UnitCenter,
                                (Vector2)local.Target.go.transform.position + local.Target.petBodyOffset) > 3f))))
                {
                    StopLocalCompanionPet(notifyOwner: true);
                } else if (Time.unscaledTime >= local.NextSend) {
                    SendCompanionPet(local.Frame);
                    local.NextSend = Time.unscaledTime + 1f;
                }
            }
            // EndOwnedCompanionPet changes only the state object, not the dictionary, so ending
            // states during this loop is allowed.
            foreach (OwnedCompanionPet state in ownedCompanionPets.Values) {
                if (state.Frame.Kind != CompanionPetWire.PetLoop) { continue; }
                Peer owner;
                if (state.Companion == null
                    || !remotePlayers.TryGetValue(state.Frame.Petter, out owner) || owner != state.Petter
                    || owner.originBinding != state.Frame.PetterBinding || !owner.hasPos
                    || !state.Companion.aiAnimator.IsPlaying("pet")
                    || Vector2.Distance(state.Companion.specRigidbody.UnitCenter,
                        (Vector2)owner.netPos + state.Frame.BodyOffset) > 3f)
                {
                    EndOwnedCompanionPet(state);
                }
            }
        }

        /// <summary>
        /// Drops the local pet without notice, sends EndLoop for each looping owned pet, then
        /// forgets all owned states.
        /// </summary>
        void ClearCompanionPetting() {
            StopLocalCompanionPet(notifyOwner: false);
            foreach (OwnedCompanionPet state in ownedCompanionPets.Values)
            {
                if (state.Frame.Kind == CompanionPetWire.PetLoop) { EndOwnedCompanionPet(state); }
            }
            ownedCompanionPets.Clear();
        }

        /// <summary>
        /// Cleanup for a departed slot: a local pet on that slot's companion is dropped silently,
        /// and owner-side state for that slot as petter is ended and removed.
        /// </summary>
        void ClearCompanionPetSlot(int slot) {
            if (localCompanionPet != null && localCompanionPet.Frame.Owner == slot)
            {
                StopLocalCompanionPet(notifyOwner: false);
            }
            OwnedCompanionPet state;
            if (ownedCompanionPets.TryGetValue(slot, out state)) {
                EndOwnedCompanionPet(state);
                ownedCompanionPets.Remove(slot);
            }
        }

        /// <summary>
        /// True for both orbital companion kinds.
        /// </summary>
        static bool IsCompanionOrbital(byte kind) {
            return kind == CompanionKind.Orbital || kind == CompanionKind.SilenceOrbital;
        }

        /// <summary>
        /// A live local companion entry with this orbital as target and the same item id gives its
        /// recorded kind. Otherwise, an orbital with no source item or a non-positive item id is a
        /// plain Orbital. It returns 0 when the reflected fields are unavailable or the item's
        /// stored instance is another object. Failing those cases, the item's upgrade flag chooses
        /// SilenceOrbital or Orbital.
        /// </summary>
        byte CompanionOrbitalKind(PlayerOrbital orbital) {
            PlayerOrbitalItem item = orbital.SourceItem;
            int itemId = item != null ? item.PickupObjectId : 0;
            GameObject instance = orbital.gameObject;
            for (int i = 0; i < companionLocalLive.Count; i++) {
                LocalCompanion local = companionLocalLive[i];
                if (!object.ReferenceEquals(local.target, orbital)
                    || local.itemId != itemId || instance == null
                    || !object.ReferenceEquals(local.target, orbital)) { continue; }
                return local.kind;
            }
            if (item == null || itemId <= 0) {
                return CompanionKind.Orbital;
            }
            if (companionOrbitalInstanceField == null
                || companionOrbitalUpgradeField == null) { return 0; }
            GameObject instantiated = companionOrbitalInstanceField.GetValue(item) as GameObject;
            if (instantiated != instance) { return 0; }
            return (bool)companionOrbitalUpgradeField.GetValue(item)
                ? CompanionKind.SilenceOrbital
                : CompanionKind.Orbital;
        }
    }
}
