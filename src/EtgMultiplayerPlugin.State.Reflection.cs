// State of static handles (mostly reflection lookups) that the static constructor (EtgMultiplayerPlugin.StaticInit.cs) assigns.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.BabyDragun.cs
        private static FieldInfo babyDragunOrbitalOwnerField;

        // EtgMultiplayerPlugin.BelloReaction.cs
        private static FieldInfo belloEmptyField;
        /// <summary>
        /// Like the other FieldInfo handles here, one static value serves every instance of the
        /// class. Reading through it with GetValue hands back object, so a value-type field arrives
        /// boxed and needs a cast.
        /// </summary>
        private static FieldInfo belloHitCountField;
        private static FieldInfo belloItemsField;
        private static FieldInfo belloKeeperField;
        private static MethodInfo belloLockItemsMethod;
        /// <summary>
        /// As a static list, one List object is shared by every method that touches it. Anything
        /// added or removed is seen by all of them, and the field holds null until something
        /// assigns it.
        /// </summary>
        private static List<ShopItemController> belloNoItems;
        private static MethodInfo belloPlayerFiredMethod;
        private static FieldInfo belloPreventTeleportField;
        private static FieldInfo belloRoomField;
        private static FieldInfo belloStateField;
        /// <summary>
        /// This is held as a MethodInfo rather than a FieldInfo, so using it means calling
        /// MethodInfo.Invoke with the target instance and an object[] of arguments, not writing a
        /// field directly.
        /// </summary>
        private static MethodInfo belloStateSetter;

        // EtgMultiplayerPlugin.BigShotgun.cs
        private static MethodInfo BigShotgunCreateCopy;
        /// <summary>
        /// Invoke wraps any exception thrown by the called method in a TargetInvocationException. A
        /// catch written only for the inner exception type will not see it.
        /// </summary>
        private static MethodInfo BigShotgunSuck;

        // EtgMultiplayerPlugin.Blank.Reflection.cs
        private static HashSet<Projectile> remoteBlankReflections;

        // EtgMultiplayerPlugin.BossState.Host.cs
        private static FieldInfo BossIntroPhase;
        private static FieldInfo GullIntroGun;
        private static FieldInfo GullIntroPhase;
        /// <summary>
        /// Only the FieldInfo is stored, not a value. Each read goes to the live object passed to
        /// GetValue, so one handle serves any number of instances of the declaring type.
        /// </summary>
        private static FieldInfo GullIntroRunning;

        // EtgMultiplayerPlugin.BossBarsAndFlags.cs
        private static FieldInfo BossBarActiveField;
        /// <summary>
        /// The handle holds null until assigned. Calling GetValue or SetValue on a null handle
        /// throws NullReferenceException, so a use that runs before assignment fails instead of
        /// returning a default.
        /// </summary>
        private static FieldInfo BossBarHealthHaversField;

        // EtgMultiplayerPlugin.BossLightAndMusic.cs
        private static FieldInfo BossLightHealth;
        private static FieldInfo BossLightIntensity;
        private static FieldInfo BossLightLamp;
        private static FieldInfo BossLightRotation;
        private static FieldInfo BossLightSpot;
        private static FieldInfo BossMusicVictoryStateField;

        // EtgMultiplayerPlugin.BulletKingToadies.cs
        private static bool cacheCensusEnabled;
        /// <summary>
        /// A MethodInfo resolves to one method definition. The object it runs on is chosen on each
        /// call by the instance passed to Invoke, and a static method takes null there.
        /// </summary>
        private static MethodInfo ToadieDropScepterMethod;
        private static MethodInfo ToadieLoseHatMethod;

        // EtgMultiplayerPlugin.CannonbalrogSmoke.cs
        private static FieldInfo CircleBurstLinkListField;

        // EtgMultiplayerPlugin.TrapAndSwitchState.cs
        private static FloorTrapTargets<AlarmMushroom> cachedAlarmMushrooms;
        /// <summary>
        /// Each closed generic type, such as FloorTrapTargets&lt;AlarmMushroom&gt; or
        /// FloorTrapTargets&lt;BasicTrapController&gt;, is a distinct type. These seven fields
        /// therefore hold separate objects that share only their generic definition.
        /// </summary>
        private static FloorTrapTargets<BasicTrapController> cachedBasicTraps;
        private static FloorTrapTargets<BrazierController> cachedBraziers;
        private static FloorTrapTargets<ForgeCrushDoorController> cachedCrushDoors;
        private static FloorTrapTargets<ForgeFlamePipeController> cachedFlamePipes;
        private static FloorTrapTargets<HangingObjectController> cachedHangingTraps;
        private static FloorTrapTargets<MineCartSwitch> cachedMineCartSwitches;
        private static List<GameObject> trapIndexRoots;
        /// <summary>
        /// A static scratch list is one object for the whole class. If a method that fills it calls
        /// another method that also fills it, the inner call overwrites the outer call's contents,
        /// so its uses must not overlap.
        /// </summary>
        private static List<BraveBehaviour> trapIndexScratch;

        // EtgMultiplayerPlugin.ColumnsAndEscape.cs
        private static MethodInfo NativeColumnSpawnFlakes;
        private static FieldInfo NativeColumnState;

        // EtgMultiplayerPlugin.FoyerShortcutAndRush.cs
        private static FieldInfo OptionsLastShortcutTargetField;
        private static MethodInfo RushCheckPlayers;
        private static FieldInfo RushDeparting;
        private static FieldInfo RushPaid;
        private static FieldInfo RushQueuedLeft;
        private static FieldInfo RushQueuedRight;
        private static FieldInfo RushRotating;
        private static FieldInfo RushSelection;
        private static MethodInfo RushSetSherpaText;

        // EtgMultiplayerPlugin.FuselierTraps.cs
        private static int[] gapCam;
        /// <summary>
        /// This is a List&lt;string&gt;, while the arrays around it have a fixed size. An array's
        /// length is set when it is created and never grows, so a write past the end throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static List<string> gapCamNames;
        private static int[] gapFrom;
        private static int[] gapGc;
        /// <summary>
        /// The int fields default to 0, so a reader that runs before any value is stored sees 0.
        /// </summary>
        private static int gapLastCam;
        private static int gapLastGc;
        private static int gapLastId;
        private static string[] gapMarkNames;
        /// <summary>
        /// These are stored as long rather than int, so they do not wrap past int.MaxValue
        /// (2,147,483,647) as the int arrays beside them would.
        /// </summary>
        private static long[] gapMs;
        private static int[] gapTo;

        // EtgMultiplayerPlugin.Ghost.Rooms.cs
        private static Color GhostCorpseMarkerColor;
        private static FieldInfo GhostRoomNativeVisible;

        // EtgMultiplayerPlugin.Ghost.Shots.cs
        private static FieldInfo GhostCommandedDirectionField;
        private static FieldInfo GhostMovementModifiersField;
        private static MethodInfo GhostShotAimMethod;

        // EtgMultiplayerPlugin.Goop.BaselineCut.cs
        private static List<int> goopBaselinePartCellCounts;

        // EtgMultiplayerPlugin.Goop.BaselineTransfer.cs
        private static List<ushort> goopBaselineRasterDefinitions;
        /// <summary>
        /// A static list keeps every element reachable for the garbage collector until it is
        /// cleared or replaced. Any growth here is held as long as the class is loaded.
        /// </summary>
        private static List<GoopCellRecord> goopBaselineRasterScratch;

        // EtgMultiplayerPlugin.GuideEndingAndGullIntro.cs
        private static FieldInfo BossIntroRunning;
        private static FieldInfo GuideDogField;
        private static MethodInfo GuideEndingRoutine;
        private static FieldInfo GuidePlayerField;

        // EtgMultiplayerPlugin.GunSoul.RoomReset.cs
        private static FieldInfo GunSoulActiveEnemies;
        private static FieldInfo GunSoulReinforcements;
        private static FieldInfo GunSoulRoomReward;
        private static FieldInfo GunSoulTriggerMap;

        // EtgMultiplayerPlugin.HeartStorage.cs
        private static bool HeartStorageAuthorityEnabled;
        private static FieldInfo NativeHangingHasFallen;
        private static FieldInfo NativeHangingSubsidiary;

        // EtgMultiplayerPlugin.TeamVitalsHud.cs
        private static string[] slotLabels;

        // EtgMultiplayerPlugin.Jammed.Decisions.cs
        private static InteractableInfoEntry[] KnownInteractableInfos;

        // EtgMultiplayerPlugin.Jammed.Mirror.cs
        private static bool JammedProbeEnabled;

        // EtgMultiplayerPlugin.CoopLifecycle.Downing.cs
        private static string[] CoopStrandedGunHideKeys;
        private static FieldInfo GhostChargedColorField;
        private static FieldInfo GhostQueuedAnimationField;
        /// <summary>
        /// SetValue checks the supplied value against the field's declared type and throws
        /// ArgumentException on a mismatch. A boxed value of the wrong type cannot be written
        /// through these handles.
        /// </summary>
        private static FieldInfo GhostUnchargedColorField;

        // EtgMultiplayerPlugin.SteamBoard.Layout.cs
        private static Color32 LobbyCoral;

        // EtgMultiplayerPlugin.LobbyRemoval.cs
        private static Color32 LobbyRule;

        // EtgMultiplayerPlugin.MasteryAndHiddenFloor.Install.cs
        private static MethodInfo ChestExplodeInSadnessMethod;
        private static MethodInfo MasteryMirrorStartMethod;
        private static GungeonFlags[] SecretBulletManFlags;
        /// <summary>
        /// A HashSet drops duplicates: adding a flag already present leaves the set unchanged and
        /// Add returns false. Contains is a hash lookup, so on average its cost does not grow with
        /// the set's size.
        /// </summary>
        private static HashSet<GungeonFlags> sharedBossFlags;
        private static HashSet<TrackedStats> sharedKillProgressStats;

        // EtgMultiplayerPlugin.ItemTraps.SharedPassives.cs
        private static FieldInfo BelloCapableOfBeingStolenField;
        private static FieldInfo BelloPreTeleportTimerField;
        private static FieldInfo BelloTimeSinceLastHitField;
        private static FieldInfo DemonFaceContainedPlayersField;
        private static MethodInfo DemonFaceHandleEjectionMethod;
        private static FieldInfo PickupRatTheftAttemptsField;
        private static FieldInfo PotFairyHasDoneCheckField;
        /// <summary>
        /// Keys are runtime Type objects matched exactly. An instance whose GetType() is a subclass
        /// of a stored key does not find that key's entry, and the indexer throws
        /// KeyNotFoundException on a miss where TryGetValue returns false.
        /// </summary>
        private static Dictionary<Type, int[]> SharedTeamPassiveFlagIds;
        private static Type[] SharedTeamPassiveFlagTypes;
        private static MethodInfo WallMimicBecomeMimicMethod;
        private static FieldInfo WallMimicFacingField;
        private static FieldInfo WallMimicGoopDoerField;
        private static FieldInfo WallMimicHiddenField;

        // EtgMultiplayerPlugin.ItemTraps.SackKnightAndHammer.cs
        private static FieldInfo AuraOnReloadGunField;
        private static FieldInfo AuraOnReloadIndicatorField;
        private static FieldInfo BloodthirstKillsField;
        private static FieldInfo BloodthirstRequiredField;
        /// <summary>
        /// One cached GameActorHealthEffect object serves every use of this field. A change to its
        /// fields shows up in every later use of the same reference.
        /// </summary>
        private static GameActorHealthEffect cachedSackKnightPoisonEffect;
        private static FieldInfo HammerHasDisposedField;
        private static FieldInfo HammerInputScaleField;
        private static FieldInfo HammerOwnerField;
        private static FieldInfo HammerProjectileField;
        private static FieldInfo HungryProjectileField;
        private static FieldInfo HungrySatedField;
        private static FieldInfo SackKnightControllerField;

        // EtgMultiplayerPlugin.MeduziAnimation.cs
        private static FieldInfo TalkingGunOwnerField;

        // EtgMultiplayerPlugin.MetersAndAllocTimers.cs
        private static long[] allocMethodCalls;
        private static string[] allocMethodNames;
        private static int[] allocMethodStackIdx;
        private static long[] allocMethodStackTick;
        private static long[] allocMethodTicks;
        /// <summary>
        /// MethodBase is the common base of MethodInfo and ConstructorInfo, so this list can hold
        /// constructors as well as ordinary methods.
        /// </summary>
        private static List<MethodBase> allocTimedMethods;

        // EtgMultiplayerPlugin.EnemyDeathAndFloorHooks.cs
        private static Vector3 NativeEnemyExileOffset;

        // EtgMultiplayerPlugin.Npc.ResponsesAndRewardOrigin.cs
        private static Dictionary<Type, NpcRewardSite> NpcRewardSites;
        /// <summary>
        /// Invoke compares the argument array against the method's parameter list and throws
        /// TargetParameterCountException when the counts differ.
        /// </summary>
        private static MethodInfo NpcSpawnInternalMethod;
        private static MethodInfo NpcSpawnItemMethod;

        // EtgMultiplayerPlugin.PastScene.Hooks.cs
        private static Dictionary<Type, FieldInfo[]> PastSceneControllerFields;
        /// <summary>
        /// This uses the same exact-type keying as the controller dictionary above. A lookup by an
        /// instance's GetType() misses entries stored under its base types.
        /// </summary>
        private static Dictionary<Type, FieldInfo[]> PastSceneDeathFields;

        // EtgMultiplayerPlugin.PastScene.Tick.cs
        private static Component[] EmptyPastComponents;

        // EtgMultiplayerPlugin.PickupHighlightAndDrops.cs
        private static Color PickupHighlightColor;
        /// <summary>
        /// UnityEngine.Color is a struct, so reading this field yields a copy. Changing the copy's
        /// r, g, b or a leaves the stored color as it was.
        /// </summary>
        private static Color PickupHighlightRestColor;

        // EtgMultiplayerPlugin.Pickups.StateEncode.cs
        private static FieldInfo PedestalDisplaySprite;

        // EtgMultiplayerPlugin.PlayerFx.CigaretteAndCosmic.cs
        private static FieldInfo downwellControllerField;
        private static FieldInfo downwellSpriteField;
        private static PlayerCigaretteWire.Particle[] EmptyCigaretteParticles;

        // EtgMultiplayerPlugin.PlayerFx.JetpackAndLifeOrb.cs
        private static FieldInfo jetpackInstanceField;
        private static List<int> playerMeshIndices;

        // EtgMultiplayerPlugin.RageFaceAndShotOwners.cs
        private static FieldInfo rageFaceOwnerField;
        private static FieldInfo rageFaceRootField;

        // EtgMultiplayerPlugin.PlayerShot.TeammateTick.cs
        private static bool TeammateTrailZoneDisabled;

        // EtgMultiplayerPlugin.ShotModelAndPressureOrigin.cs
        private static Dictionary<Type, FieldInfo> playerShotOverrideMotionFields;
        private static List<Component> scratchPlayerShotComponents;

        // EtgMultiplayerPlugin.PressureDoorsAndPerfItems.cs
        private static FieldInfo PressureDepressors;

        // EtgMultiplayerPlugin.Perf.Profiling.cs
        private static string[] GhostProfileNames;

        // EtgMultiplayerPlugin.ProjectileBirthGroups.cs
        private static bool birthGroupDiag;
        /// <summary>
        /// Static bool flags start false and keep their last value across all instances for as long
        /// as the class is loaded.
        /// </summary>
        private static bool birthGroupTrace;

        // EtgMultiplayerPlugin.RatBossRooms.cs
        private static MethodInfo BulletPastGunonPitfallMethod;
        private static MethodInfo MechRoomRewardPitfallMethod;
        private static FieldInfo RatBossRoomField;
        private static MethodInfo RatBossRoomPitfallMethod;
        private static FieldInfo RatMazeInitialized;
        private static MethodInfo RatMazeOcclusion;

        // EtgMultiplayerPlugin.RatMaze.cs
        private static FieldInfo RatBlendColors;
        private static FieldInfo RatBlendDirty;
        private static FieldInfo RatMazeActive;
        private static FieldInfo RatMazeEntered;
        private static FieldInfo RatMazeErrors;
        private static FieldInfo RatMazeLivingRoom;
        private static FieldInfo RatMazeRooms;
        private static FieldInfo RatMazeStep;
        private static MethodInfo RatSoftRadius;
        private static MethodInfo RatUpdateGoop;
        private static MethodInfo RatUpdatePositions;

        // EtgMultiplayerPlugin.RatTrapdoorAndRecoveryInit.cs
        private static FieldInfo RatBlendTexture;
        private static FieldInfo RatCreatedRoom;
        private static FieldInfo RatHasCreatedRoom;
        private static MethodInfo RatUpdateDust;

        // EtgMultiplayerPlugin.NetworkRooms.State.cs
        private static FieldInfo GenericIntroIsRunningField;
        private static FieldInfo GenericIntroWalkInField;
        private static MethodInfo NativeRoomExited;
        private static FieldInfo NativeRoomTriggerAreas;
        private static FieldInfo NativeTimedWaves;

        // EtgMultiplayerPlugin.SellPitAndSequentialPast.cs
        private static int cachedPastBulletPickupId;
        private static FieldInfo SellPitExploded;

        // EtgMultiplayerPlugin.Shrine.Uses.cs
        private static FieldInfo AdvancedUseCountField;
        private static FieldInfo BeholsterUseCountField;
        private static FieldInfo ChallengeUseCountField;
        private static FieldInfo SimpleUseCountField;

        // EtgMultiplayerPlugin.Shrine.Replays.cs
        private static FieldInfo ChallengeParentRoomField;
        private static FieldInfo ShrineParentRoomField;

        // EtgMultiplayerPlugin.Shrine.Leases.cs
        private static FieldInfo AdvancedTotalUseCountField;

        // EtgMultiplayerPlugin.BossArenaAndSpectre.cs
        private static FieldInfo SpectreAngleField;
        private static FieldInfo SpectreStateField;

        // EtgMultiplayerPlugin.SpiceAndPlayerStats.cs
        private static FieldInfo EnemyProjectileTurboModifier;

        // EtgMultiplayerPlugin.SteamLobby.Invites.cs
        private static string[] SteamProbeArgs;

        // EtgMultiplayerPlugin.StunSuperhotAndTableRage.cs
        private static FieldInfo talkingGunBoxesField;

        // EtgMultiplayerPlugin.TeamRoomAndSettlementCards.cs
        private static bool[] SettlementHighlightStat;

        // EtgMultiplayerPlugin.TeleporterAndObstacleGhosts.cs
        private static MethodInfo TeleporterNativeEffect;
        private static string[] worldSlotNames;

        // EtgMultiplayerPlugin.StaticInit.cs
        private static AllocRecorderMode.Parsed allocRecMode;
        /// <summary>
        /// The interval is a float in seconds, so it can hold fractional values such as 0.5.
        /// </summary>
        private static float allocReportIntervalSeconds;
        private static FieldInfo BloodbulonState;
        private static FieldInfo BloodbulonTransitioning;
        private static FieldInfo BroEnrageActiveField;
        private static FieldInfo BroOverheadInstanceField;
        private static FieldInfo BroOverheadTimerField;
        private static FieldInfo CoinPickupLatch;
        private static string[] CombatProfileNames;
        private static bool companionExtendedVariantWireEnabled;
        private static FieldInfo companionHoverItemProcessorField;
        private static FieldInfo companionHoverProcessorField;
        private static FieldInfo companionHoverTargetGunField;
        private static FieldInfo companionLuteVfxField;
        private static FieldInfo companionOrbitalLuteVfxField;
        private static FieldInfo companionOrbitalProcessorField;
        private static Dictionary<Type, FieldInfo[]> compatAttachedVfxFields;
        private static MethodInfo ConvictEndingRoutine;
        private static string[] CoopPastCultistWinLines;
        private static bool[] CoopPastIntroLineIsCultist;
        private static string[] CoopPastIntroLines;
        private static string[] CoopPastOtherWinLines;
        private static FieldInfo CorpseActiveEffects;
        private static List<int> curseSlotsScratch;
        private static FieldInfo DeathDropStartHeightField;
        private static int deathDropTraceMode;
        private static Type downwellShadowType;
        private static FieldInfo DragunDeathBridge;
        private static MethodInfo DrillMoveObject;
        private static FieldInfo DuelActiveEffectsField;
        private static FieldInfo DuelBeamBonesField;
        private static MethodInfo DuelBeamGetBonePositionMethod;
        private static int enemyChildTraceMode;
        private static int enemyFormTraceMode;
        private static FieldInfo EnemyGunFlippedPosition;
        private static FieldInfo EnemyGunNormalPosition;
        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so two keys that differ only
        /// in letter case are separate entries. The indexer throws KeyNotFoundException on a
        /// missing key, while TryGetValue returns false.
        /// </summary>
        private static Dictionary<string, AIActor> enemyPrefabsByGuid;
        private static int EnemyStatusSendLimit;
        private static int enemyVfxTraceMode;
        private static Color FloorWaitTimeoutColor;
        private static Color[] GhostColors;
        private static FieldInfo GooperSynergyPlayerField;
        private static FieldInfo GripMasterIsEnemy;
        private static FieldInfo IndependentDamageFlashersField;
        private static FieldInfo KeybulletState;
        private static int KeybulletVertexColor;
        private static float lastSoloCultistArkNoticeAt;
        /// <summary>
        /// Color32 keeps each channel as a byte from 0 to 255, unlike Color's floats from 0 to 1.
        /// Unity converts between them implicitly, so 255 becomes 1.0f and 128 becomes about
        /// 0.502f.
        /// </summary>
        private static Color32 LobbyMint;
        private static Color32 LobbySky;
        private static Renderer[] NoRenderers;
        private static MethodInfo NpcPersonalChestLaunch;
        private static FieldInfo PassiveItemPickedUp;
        private static FieldInfo PathMoverDeltaField;
        private static FieldInfo PathMoverIndexField;
        private static FieldInfo quarantineBlockerCells;
        private static List<PlacedBlockerConfigurable> quarantineBlockers;
        private static FieldInfo quarantineCellRoom;
        private static MethodInfo RatBossRoomResetMethod;
        private static MethodInfo RatBossRoomSpecialSealMethod;
        private static MethodInfo RoomChallengeBreakableCallback;
        /// <summary>
        /// Typed delegates take their arguments directly, so the Vector3 and Vector2 pass without
        /// the object[] array and boxing that MethodInfo.Invoke needs. Calling the delegate while
        /// it is null throws NullReferenceException.
        /// </summary>
        private static Action<BreakableProjectileChallengeModifier, Vector3, Vector2> RoomChallengeFireBreakableBullet;
        /// <summary>
        /// The Func hands back an IEnumerator. For Unity to run it over frames, something has to
        /// step it, for example by passing it to StartCoroutine.
        /// </summary>
        private static Func<ZoneControlChallengeModifier, FlippableCover, IEnumerator> RoomChallengePopZoneBox;
        private static Action<ZoneControlChallengeModifier> RoomChallengePopZoneBoxes;
        private static Action<ZoneControlChallengeModifier, tk2dSpriteAnimator, bool> RoomChallengeZoneAnimation;
        private static FieldInfo RoomChallengeZoneBoxField;
        private static FieldInfo RoomChallengeZoneTimeField;
        private static FieldInfo scarfMeshMeshField;
        private static FieldInfo scarfMeshRendererField;
        private static FieldInfo scarfMeshScarfField;
        private static int shardTraceMode;
        private static FieldInfo ShelletonState;
        private static FieldInfo ShipAimAngleField;
        private static FieldInfo SpinningTrapRotationField;
        private static byte[] StatusBits;
        private static string[] StatusIdentifiers;
        /// <summary>
        /// Removal from a HashSet happens only through explicit calls, so a cover that Unity
        /// destroys stays in the set until something removes it.
        /// </summary>
        private static HashSet<FlippableCover> tablesBeforeFoldingEffect;
        private static FieldInfo TBulonState;
        private static MethodInfo TeleporterNativeRoom;
        private static MethodInfo TeleporterNativeSingle;
        private static FieldInfo TransformStateField;
        private static FieldInfo WizardSpinCharmed;
        private static FieldInfo WizardSpinState;

        // EtgMultiplayer.Plugin.cs
        private static MethodInfo ChallengeFriendlyFireDeathMethod;
        private static FieldInfo ChallengeFriendlyFireHitCountField;
        private static FieldInfo ChallengeFriendlyFireImpactedField;
        private static FieldInfo ChallengeFriendlyFirePiercedField;
        private static MethodInfo ChallengeTrapDamage;
        private static MethodInfo ChallengeTrapFootprint;
        /// <summary>
        /// The field is declared as System.Array, so element access goes through GetValue and
        /// SetValue, which pass elements as object. Value-type elements come out boxed, and Length
        /// gives the count without knowing the element type.
        /// </summary>
        private static Array ChallengeTrapStates;
        private static FieldInfo ChallengeTrapStateTimer;

        // EtgMultiplayerMod.NestedStateClasses.cs
        private static FieldInfo BreakableShieldOwnerField;
    }
}
