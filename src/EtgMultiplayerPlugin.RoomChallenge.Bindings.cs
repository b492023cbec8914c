/*
 * Gives each room challenge modifier spawned by a ChallengeManager its own per-room group, so
 * challenges follow a room rather than global game state. InstallNetworkChallengeRoomHooks
 * rewrites challenge and lich-death code so that reads of CurrentRoom, AllPlayers and
 * ChallengeManager.Instance go through resolvers. Each resolver finds the calling object's binding
 * and falls back to the global value when there is none. The single-argument GameObject
 * Instantiate in TriggerNewChallenges is redirected, so every new modifier is registered and
 * disabled as soon as it exists. StartBoundRoomChallenge later snapshots what the modifier will
 * change and runs its Start, and StopBoundRoomChallenge runs OnDestroy and restores that snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Modifier types whose declared instance methods, and the MoveNext of any iterator
        /// methods, receive the call prefix and the binding transpiler.
        /// </summary>
        private static readonly Type[] RoomChallengeTypes;
        /// <summary>
        /// Participants per room; a room's list comes from challengeOccupantLists when that pool is
        /// non-empty, so lists are reused rather than allocated.
        /// </summary>
        private readonly Dictionary<RoomHandler, List<ChallengeParticipant>> challengeOccupied = new Dictionary<RoomHandler, List<ChallengeParticipant>>();
        private readonly Stack<List<ChallengeParticipant>> challengeOccupantLists = new Stack<List<ChallengeParticipant>>();
        /// <summary>
        /// Maps each instantiated modifier to its binding; filled by BindRoomChallenge and read by
        /// every resolver that starts from a modifier.
        /// </summary>
        private readonly Dictionary<ChallengeModifier, ChallengeBinding> challengeModifierBindings = new Dictionary<ChallengeModifier, ChallengeBinding>();
        private readonly Dictionary<ChallengeManager, ChallengeRoomGroup> challengeManagerBindings = new Dictionary<ChallengeManager, ChallengeRoomGroup>();
        /// <summary>
        /// Maps an owner object that is neither a bound modifier nor a bound manager to a boss
        /// room, so ManagerForRoomChallenge can reach that room's group by its base position.
        /// </summary>
        private readonly Dictionary<object, RoomHandler> challengeBossRooms = new Dictionary<object, RoomHandler>();
        /// <summary>
        /// Receives the enemyStates keys of DemonWall snipers destroyed in
        /// StopRoomChallengeBossEffects.
        /// </summary>
        private readonly TombstoneLedger silentRetiredEnemyIds = new TombstoneLedger();
        /// <summary>
        /// Runs last among prefixes on HighPriestChallengeModifier.OnDestroy. Unbound modifiers
        /// return true, so the game's own teardown runs. If an earlier prefix already skipped the
        /// original, this one skips it too. Otherwise it undoes the modifier against the group's
        /// room instead of a player's current room, then returns false so the original does not
        /// also run.
        /// </summary>
        public static bool RoomChallengeHighPriestDestroyPrefix(HighPriestChallengeModifier __instance, bool __runOriginal) {
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal) return false;
            // A delegate built from the same target and method compares equal to the subscribed
            // handler, which is what lets -= remove it.
            Action<bool> darkState = (Action<bool>)Delegate.CreateDelegate(typeof(Action<bool>), __instance, AccessTools.Method(typeof(HighPriestChallengeModifier), "HandleDarkStateChange"));
            group.Room.OnChangedTerrifyingDarkState -= darkState;
            foreach (IntVector2 cell in group.Room.Cells) DeadlyDeadlyGoopManager.ForceClearGoopsInCell(cell);
            return false;
        }
        /// <summary>
        /// Target of the call injected after PlayEffectOnActor in KingEnemyChallengeModifier.Start;
        /// it stores the returned effect object on the binding so the stop path can destroy it.
        /// </summary>
        public static void CaptureRoomChallengeKingCrown(GameObject crown, KingEnemyChallengeModifier modifier) { ChallengeBinding binding; if (Instance != null && Instance.challengeModifierBindings.TryGetValue(modifier, out binding)) binding.KingCrown = crown; }
        /// <summary>
        /// Undoes the side effects that boss-related modifiers leave outside themselves, then puts
        /// back the attack weights and cooldowns recorded by StartBoundRoomChallenge. Each branch
        /// checks the concrete modifier type, and private fields and handlers are reached through
        /// AccessTools.
        /// </summary>
        private void StopRoomChallengeBossEffects(ChallengeBinding binding) {
            if (binding.Modifier is KingEnemyChallengeModifier) { HealthHaver king = (HealthHaver)AccessTools.Field(typeof(KingEnemyChallengeModifier), "m_king").GetValue(binding.Modifier); if (king != null) king.OnDeath -= (Action<Vector2>)Delegate.CreateDelegate(typeof(Action<Vector2>), binding.Modifier, AccessTools.Method(typeof(KingEnemyChallengeModifier), "OnKingDeath")); if (binding.KingCrown != null) UnityEngine.Object.Destroy(binding.KingCrown); binding.KingCrown = null; }
            if (binding.Modifier is BestForLastChallengeModifier) { GameObject vfx = (GameObject)AccessTools.Field(typeof(BestForLastChallengeModifier), "m_instanceVFX").GetValue(binding.Modifier); if (vfx != null) UnityEngine.Object.Destroy(vfx); }
            // Restores the boss's LocalTimeScale to the value captured before Start ran.
            if (binding.Modifier is DragunRageChallengeModifier) { AIActor boss = binding.Boss; if (boss != null) { boss.bulletBank.OnBulletSpawned -= (Action<Brave.BulletScript.Bullet, Projectile>)Delegate.CreateDelegate(typeof(Action<Brave.BulletScript.Bullet, Projectile>), binding.Modifier, AccessTools.Method(typeof(DragunRageChallengeModifier), "HandleProjectiles")); boss.LocalTimeScale = binding.BossTimeScale; } }
            // Before each sniper is destroyed, every enemyStates entry whose actor is that sniper
            // has its key added to silentRetiredEnemyIds.
            if (binding.Modifier is DemonWallChallengeModifier) foreach (string field in new[] { "m_sniper1", "m_sniper2" }) { AIActor sniper = (AIActor)AccessTools.Field(typeof(DemonWallChallengeModifier), field).GetValue(binding.Modifier); if (sniper == null) continue; foreach (KeyValuePair<int, EnemyState> item in enemyStates) if (item.Value.actor == sniper) silentRetiredEnemyIds.Add(item.Key); UnityEngine.Object.Destroy(sniper.gameObject); }
            foreach (KeyValuePair<AttackBehaviorGroup.AttackGroupItem, float> weight in binding.AttackWeights) weight.Key.Probability = weight.Value;
            foreach (KeyValuePair<HighPriestMergoBehavior, float> cooldown in binding.AttackCooldowns) cooldown.Key.Cooldown = cooldown.Value;
            // Clearing after restoring means a second stop finds nothing to restore.
            binding.AttackWeights.Clear();
            binding.AttackCooldowns.Clear();
        }
        /// <summary>
        /// Appends the occupant to the room's list, creating or reusing a pooled list the first
        /// time the room appears. Adding the same occupant twice stores it twice.
        /// </summary>
        private void AddChallengeOccupant(RoomHandler room, ChallengeParticipant occupant) {
            List<ChallengeParticipant> occupying;
            if (!challengeOccupied.TryGetValue(room, out occupying)) {
                occupying = challengeOccupantLists.Count == 0 ? new List<ChallengeParticipant>() : challengeOccupantLists.Pop();
                challengeOccupied.Add(room, occupying);
            }
            occupying.Add(occupant);
        }
        /// <summary>
        /// Registers all Harmony patches for bound room challenges. Fixed ChallengeManager
        /// lifecycle methods get prefixes, and TriggerNewChallenges gets the transpiler that hooks
        /// Instantiate. Every declared method of the challenge and lich-death types is transpiled,
        /// and the four Install* calls at the end add further hook groups.
        /// </summary>
        private void InstallNetworkChallengeRoomHooks(Harmony harmony) {
            Type owner = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "Start"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeManagerStartPrefix)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "Update"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeManagerUpdatePrefix)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "EnteredCombat"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeEnteredCombatPrefix)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "CleanupChallenges"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeCleanupPrefix)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "OnDestroy"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeManagerDestroyPrefix)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "ForceStop"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeForceStopPrefix)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "TriggerNewChallenges"), transpiler: new HarmonyMethod(owner, nameof(RoomChallengeBindingsTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "HandleNewChallengeAnnouncements"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeAnnouncementPrefix)));
            foreach (Type type in RoomChallengeTypes)
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    harmony.Patch(method, prefix: new HarmonyMethod(owner, nameof(RoomChallengeModifierCallPrefix)), transpiler: new HarmonyMethod(owner, nameof(RoomChallengeBindingsTranspiler)));
                    // The body of an IEnumerator method runs in its enumerator's MoveNext, so the
                    // transpiler is also applied there to catch the getters used inside
                    // coroutines.
                    if (typeof(IEnumerator).IsAssignableFrom(method.ReturnType)) harmony.Patch(AccessTools.EnumeratorMoveNext(method), transpiler: new HarmonyMethod(owner, nameof(RoomChallengeBindingsTranspiler)));
                }
            // Lich death controllers get the boss scope prefix instead of the modifier call
            // prefix, and the same transpiler.
            foreach (Type type in new[] { typeof(LichDeathController), typeof(MegalichDeathController), typeof(InfinilichDeathController) })
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    harmony.Patch(method, prefix: new HarmonyMethod(owner, nameof(RoomChallengeBossScopePrefix)), transpiler: new HarmonyMethod(owner, nameof(RoomChallengeBindingsTranspiler)));
                    if (typeof(IEnumerator).IsAssignableFrom(method.ReturnType)) harmony.Patch(AccessTools.EnumeratorMoveNext(method), transpiler: new HarmonyMethod(owner, nameof(RoomChallengeBindingsTranspiler)));
                }
            harmony.Patch(AccessTools.Method(typeof(GunQueueChallengeModifier), "IsValid"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeGunQueueValidityPrefix)));
            harmony.Patch(AccessTools.Method(typeof(FloorShockwaveChallengeModifier), "LaunchWave"), postfix: new HarmonyMethod(owner, nameof(RoomChallengeStoneWavePostfix)));
            harmony.Patch(AccessTools.Method(typeof(CircleBurstChallengeModifier), "GetAppropriateSpawnPointForChallengeBurst"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeBurstPointPrefix)));
            foreach (Type type in new[] { typeof(HauntedChallengeModifier), typeof(ExplodingEnemiesChallengeModifier), typeof(EnemyDeathBurstChallengeModifier) })
                harmony.Patch(AccessTools.Method(type, "OnEnemyDamaged"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeEnemyDamagePrefix)));
            harmony.Patch(AccessTools.Method(typeof(GunOverheatChallengeModifier), "HandleGunReloaded"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeOverheatReloadPrefix)));
            harmony.Patch(AccessTools.Method(typeof(GunOverheatChallengeModifier), "ForceGoop"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeForceGoopPrefix)));
            harmony.Patch(AccessTools.Method(typeof(BlobulinAmmoChallengeModifier), "HandleProjectileDeath"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeBlobImpactPrefix)));
            harmony.Patch(AccessTools.Method(typeof(BlobulinAmmoChallengeModifier), "Update"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeBlobUpdatePrefix)));
            // Priority.Last makes this prefix see the __runOriginal result left by the prefix
            // already placed on every declared method of the modifier types.
            harmony.Patch(AccessTools.Method(typeof(HighPriestChallengeModifier), "OnDestroy"), prefix: new HarmonyMethod(owner, nameof(RoomChallengeHighPriestDestroyPrefix)) { priority = Priority.Last }); harmony.Patch(AccessTools.Method(typeof(ChallengeManager), "set_SuppressChallengeStart"), postfix: new HarmonyMethod(owner, nameof(RoomChallengeSuppressionPostfix)));
            InstallRoomChallengeConsumerHooks(harmony);
            InstallRoomChallengePlaceableHooks(harmony);
            InstallCircleBurstChallengeHooks(harmony);
            InstallRoomChallengeFriendlyFireHooks(harmony);
        }
        /// <summary>
        /// Null when the plugin has no instance or the modifier was never bound.
        /// </summary>
        private static ChallengeRoomGroup ChallengeGroupFor(ChallengeModifier modifier) { ChallengeBinding binding; return Instance != null && Instance.challengeModifierBindings.TryGetValue(modifier, out binding) ? binding.Group : null; }
        /// <summary>
        /// Maps the object running a method to the object whose state it reads. A MonoBehaviour is
        /// returned unchanged. Any other object, such as an enumerator, resolves to the value of
        /// its first instance field typed as its declaring type, or to itself when no such field
        /// exists.
        /// </summary>
        private static object ChallengeMethodOwner(object owner) { if (owner is MonoBehaviour) return owner; foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (field.FieldType == owner.GetType().DeclaringType) return field.GetValue(owner); return owner; }
        /// <summary>
        /// Tries the modifier lookup first, then the manager lookup. The != null check uses Unity's
        /// comparison, so a destroyed manager yields null.
        /// </summary>
        private static ChallengeRoomGroup ChallengeOwnerGroup(object owner) { owner = ChallengeMethodOwner(owner); ChallengeModifier modifier = owner as ChallengeModifier; if (modifier != null) return ChallengeGroupFor(modifier); ChallengeRoomGroup group; return Instance != null && owner is ChallengeManager challengeManager && challengeManager != null && Instance.challengeManagerBindings.TryGetValue(challengeManager, out group) ? group : null; }
        /// <summary>
        /// Replaces PlayerController.CurrentRoom: the player comes from the original receiver and
        /// the owner from the injected ldarg_0, so a bound challenge sees its group's room wherever
        /// the player stands.
        /// </summary>
        private static RoomHandler RoomForChallengePlayer(PlayerController player, object owner) { ChallengeRoomGroup group = ChallengeOwnerGroup(owner); return group == null ? player.CurrentRoom : group.Room; }
        /// <summary>
        /// Replaces the static ChallengeManager.Instance getter, resolving in order: the owner's
        /// group manager, the manager of the group keyed by a registered boss room's base position,
        /// then the global instance.
        /// </summary>
        private static ChallengeManager ManagerForRoomChallenge(object owner) { ChallengeRoomGroup group = ChallengeOwnerGroup(owner); if (group != null) return group.Manager; owner = ChallengeMethodOwner(owner); RoomHandler boss; return Instance != null && Instance.challengeBossRooms.TryGetValue(owner, out boss) && Instance.challengeRoomGroups.TryGetValue(NetworkRoomKey(boss.area.basePosition), out group) ? group.Manager : ChallengeManager.Instance; }
        /// <summary>
        /// Replaces GameManager.AllPlayers. FloorShockwave modifiers read the group's subscribers
        /// and other bound modifiers their own binding's subscribers. Unresolved owners keep every
        /// player.
        /// </summary>
        private static PlayerController[] PlayersForRoomChallenge(GameManager manager, object owner) { ChallengeModifier modifier = ChallengeMethodOwner(owner) as ChallengeModifier; ChallengeBinding binding; return modifier == null || Instance == null || !Instance.challengeModifierBindings.TryGetValue(modifier, out binding) ? manager.AllPlayers : modifier is FloorShockwaveChallengeModifier ? binding.Group.Subscribers : binding.Subscribers; }
        /// <summary>
        /// Rewrites each call to the CurrentRoom, AllPlayers or ChallengeManager.Instance getters,
        /// and in TriggerNewChallenges the GameObject Instantiate, into a call to one of this
        /// class's static resolvers. The resolver takes the original stack operand plus argument 0.
        /// </summary>
        public static IEnumerable<CodeInstruction> RoomChallengeBindingsTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            MethodInfo room = AccessTools.PropertyGetter(typeof(PlayerController), "CurrentRoom");
            MethodInfo players = AccessTools.PropertyGetter(typeof(GameManager), "AllPlayers");
            MethodInfo manager = AccessTools.PropertyGetter(typeof(ChallengeManager), "Instance");
            foreach (CodeInstruction instruction in instructions) {
                MethodInfo called = instruction.operand as MethodInfo;
                string replacement = instruction.Calls(room) ? nameof(RoomForChallengePlayer) : instruction.Calls(players) ? nameof(PlayersForRoomChallenge) : instruction.Calls(manager) ? nameof(ManagerForRoomChallenge) : null;
                // Only the single-parameter Instantiate that returns GameObject and is declared on
                // UnityEngine.Object matches, and only inside TriggerNewChallenges.
                bool instantiate = __originalMethod.Name == "TriggerNewChallenges" && called != null && called.DeclaringType == typeof(UnityEngine.Object) && called.Name == "Instantiate" && called.GetParameters().Length == 1 && called.ReturnType == typeof(GameObject);
                if (instantiate) replacement = nameof(InstantiateRoomChallenge);
                if (replacement != null)
                {
                    // The inserted load takes over the call's labels and exception blocks, so
                    // branches and try regions that began at the call now begin with the pushed
                    // argument.
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0) { labels = new List<Label>(instruction.labels), blocks = new List<ExceptionBlock>(instruction.blocks) };
                    instruction.labels.Clear();
                    instruction.blocks.Clear();
                    yield return load;
                    // Callvirt is also rewritten to call, because the resolvers are static
                    // methods.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                }
                yield return instruction;
                // After PlayEffectOnActor returns, the stack holds its result. Dup plus ldarg_0
                // gives [result, result, modifier], and CaptureRoomChallengeKingCrown consumes the
                // top two, leaving the original result where the code expects it.
                if (__originalMethod.DeclaringType == typeof(KingEnemyChallengeModifier) && __originalMethod.Name == "Start" && called != null && called.Name == "PlayEffectOnActor")
                {
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(CaptureRoomChallengeKingCrown)));
                }
            }
        }
        /// <summary>
        /// Replaces Instantiate in TriggerNewChallenges, where argument 0 is the manager. An
        /// unbound manager gets a plain instance, and a bound one has the clone's ChallengeModifier
        /// bound to its group against the prefab's.
        /// </summary>
        private static GameObject InstantiateRoomChallenge(GameObject prefab, ChallengeManager manager) { GameObject instance = UnityEngine.Object.Instantiate(prefab); ChallengeRoomGroup group; if (Instance != null && Instance.challengeManagerBindings.TryGetValue(manager, out group)) Instance.BindRoomChallenge(group, instance.GetComponent<ChallengeModifier>(), prefab.GetComponent<ChallengeModifier>()); return instance; }
        /// <summary>
        /// Builds the deduplicated modifier list whose order defines catalog ids. For example,
        /// possible challenges A, B, A with boss modifiers B, C give A, B, C, so C has id 2.
        /// </summary>
        private List<ChallengeModifier> RoomChallengeCatalog(ChallengeManager manager) {
            List<ChallengeModifier> catalog = new List<ChallengeModifier>();
            foreach (ChallengeDataEntry entry in manager.PossibleChallenges) if (entry.challenge != null && !catalog.Contains(entry.challenge)) catalog.Add(entry.challenge);
            foreach (BossChallengeData entry in manager.BossChallenges) foreach (ChallengeModifier modifier in entry.Modifiers) if (modifier != null && !catalog.Contains(modifier)) catalog.Add(modifier);
            return catalog;
        }
        /// <summary>
        /// A prefab absent from the catalog gets IndexOf -1, which the ushort cast turns into
        /// 65535. Dictionary.Add throws if the modifier is already bound. The modifier is disabled
        /// so its Update waits for StartBoundRoomChallenge.
        /// </summary>
        private void BindRoomChallenge(ChallengeRoomGroup group, ChallengeModifier modifier, ChallengeModifier prefab) { ChallengeBinding binding = new ChallengeBinding { Group = group, Modifier = modifier, Prefab = prefab, CatalogId = (ushort)RoomChallengeCatalog(group.Manager).IndexOf(prefab), Subscribers = new PlayerController[0] }; group.Bindings.Add(binding); challengeModifierBindings.Add(modifier, binding); modifier.enabled = false; }
        /// <summary>
        /// The listed modifiers act only on the group's subscribers; all others act on every
        /// player.
        /// </summary>
        private static bool OwnerRoomChallenge(ChallengeModifier modifier) { return modifier is GunQueueChallengeModifier || modifier is HighStressChallengeModifier || modifier is FriendlyFireChallengeModifier || modifier is DodgeRollGameSpeedChallengeModifier || modifier is DarknessChallengeModifier || modifier is GunOverheatChallengeModifier || modifier is BlobulinAmmoChallengeModifier || modifier is BooRoomChallengeModifier; }
        private void StartBoundRoomChallenge(ChallengeBinding binding) {
            // The subscriber array is captured here, so players added to the group afterwards are
            // not included.
            binding.Subscribers = OwnerRoomChallenge(binding.Modifier) ? binding.Group.Subscribers : GameManager.Instance.AllPlayers;
            // Records each active enemy's current PreventAllDamage so StopBoundRoomChallenge can
            // restore it.
            if (binding.Modifier is KingEnemyChallengeModifier || binding.Modifier is BestForLastChallengeModifier) foreach (AIActor enemy in binding.Group.Room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All)) if (enemy != null && enemy.healthHaver != null) binding.DamageOverrides[enemy.healthHaver] = enemy.healthHaver.PreventAllDamage;
            if (binding.Modifier is HighPriestChallengeModifier || binding.Modifier is DragunRageChallengeModifier) {
                // With several bosses active, the last one enumerated becomes binding.Boss.
                foreach (AIActor enemy in binding.Group.Room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All)) if (enemy != null && enemy.healthHaver != null && enemy.healthHaver.IsBoss) binding.Boss = enemy;
                if (binding.Boss != null) {
                    binding.BossTimeScale = binding.Boss.LocalTimeScale;
                    // Each HighPriestMergoBehavior attack has its probability and cooldown saved,
                    // to be written back in StopRoomChallengeBossEffects.
                    if (binding.Modifier is HighPriestChallengeModifier && binding.Boss.behaviorSpeculator != null) foreach (AttackBehaviorBase item in binding.Boss.behaviorSpeculator.AttackBehaviors) {
                        AttackBehaviorGroup group = item as AttackBehaviorGroup;
                        if (group == null) continue;
                        foreach (AttackBehaviorGroup.AttackGroupItem attack in group.AttackBehaviors) {
                            HighPriestMergoBehavior mergo = attack.Behavior as HighPriestMergoBehavior;
                            if (mergo == null) continue;
                            binding.AttackWeights[attack] = attack.Probability;
                            binding.AttackCooldowns[mergo] = mergo.Cooldown;
                        }
                    }
                }
            }
            // Started is set before Start runs, and InvokingLifecycle is true only for the
            // reflected call.
            binding.Started = true;
            binding.InvokingLifecycle = true;
            MethodInfo start = AccessTools.Method(binding.Modifier.GetType(), "Start");
            // A Start that returns IEnumerator would only have built the iterator, so it is handed
            // to StartCoroutine on the modifier itself.
            if (start != null && start.Invoke(binding.Modifier, null) is IEnumerator routine) binding.Modifier.StartCoroutine(routine);
            binding.InvokingLifecycle = false;
            // Enabled only after Start, so Update never runs before Start.
            binding.Modifier.enabled = true;
            ObserveRoomChallengeBank(binding);
        }
        /// <summary>
        /// Disabling and stopping coroutines happens on every call. OnDestroy and the restore steps
        /// run only for a binding that was started, and Started is cleared, so a repeated call does
        /// only the first two steps.
        /// </summary>
        private void StopBoundRoomChallenge(ChallengeBinding binding) {
            binding.Modifier.enabled = false;
            binding.Modifier.StopAllCoroutines();
            if (!binding.Started) return;
            binding.InvokingLifecycle = true;
            MethodInfo destroyed = AccessTools.Method(binding.Modifier.GetType(), "OnDestroy");
            // A reflected OnDestroy still passes through its Harmony prefixes, so for High Priest
            // the prefix above runs.
            if (destroyed != null) destroyed.Invoke(binding.Modifier, null);
            binding.InvokingLifecycle = false;
            binding.Started = false;
            // Entries whose HealthHaver was destroyed are skipped; the rest get back the value
            // recorded at start.
            foreach (KeyValuePair<HealthHaver, bool> locked in binding.DamageOverrides) if (locked.Key != null) locked.Key.PreventAllDamage = locked.Value;
            binding.DamageOverrides.Clear();
            if (binding.Bank != null && binding.BankObserver != null) binding.Bank.OnProjectileCreated -= binding.BankObserver;
            binding.BankObserver = null;
            // Boss effects are undone after OnDestroy, because they read fields that OnDestroy may
            // still use.
            StopRoomChallengeBossEffects(binding);
        }
    }
}
