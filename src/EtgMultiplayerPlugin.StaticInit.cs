/*
 * Fills every static member of the plugin once: reflection handles to private game fields,
 * methods, property setters and one nested type, resolved through HarmonyLib's AccessTools or
 * plain Type lookups; open delegates over private methods; switches read from ETGM_ environment
 * variables; fixed tables of names, colours, flags and two-language interactable text; and empty
 * scratch collections and caches that later code fills. Statements run top to bottom, and a few of
 * them read handles assigned above them. Nothing here is reset per session: the values stay for
 * the life of the process unless code replaces them, and every plugin instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once, before the first use of any static member of the plugin. If any statement
        /// here throws, the runtime wraps the error in a TypeInitializationException, and every
        /// later access to the type throws that same error. The whole plugin is lost, not one
        /// feature. The AccessTools.Field, AccessTools.Method and Type.GetField lookups below
        /// return null when a member is missing, so each stored handle may be null and must be
        /// checked where it is used. Only the Delegate.CreateDelegate calls and the Enum.GetValues
        /// call throw instead.
        /// </summary>
        static EtgMultiplayerPlugin()
        {
            // Any helper called from this constructor sees only the fields set above its call.
            // Every field assigned further down still holds its default of 0, false or null at
            // that moment.
            allocReportIntervalSeconds = ReadAllocReportInterval();
            // GetEnvironmentVariable returns null for an unset variable, so ParseValue receives
            // null in the default case.
            allocRecMode = AllocRecorderMode.ParseValue(Environment.GetEnvironmentVariable("ETGM_RECORDER_MODE"));
            // AkSoundEngine declares several PostEvent overloads. The explicit parameter types
            // select the (string, GameObject) one.
            AuthoredAudioNativePost = AccessTools.Method(typeof(AkSoundEngine), "PostEvent", new Type[] { typeof(string), typeof(GameObject) });
            // Called after AuthoredAudioNativePost is assigned. If the builder reads that handle,
            // it sees the lookup's result, which may be null, not the unassigned default.
            AuthoredAudioOpcodes = AuthoredAudioBuildOpcodes();
            // The same starting value of -1 is given below to enemyChildTraceMode,
            // deathDropTraceMode, enemyFormTraceMode, shardTraceMode and enemyVfxTraceMode.
            authoredAudioTraceMode = -1;
            // Type.GetField with Instance | NonPublic sees only non-public instance fields on that
            // exact type. It skips a private field declared on a base class, and it skips static
            // and public fields. AccessTools.Field, used on most other lines, also searches base
            // types. Moving a lookup between the two styles can change whether the field is found.
            babyDragunOrbitalOwnerField = typeof(PlayerOrbital)
                .GetField("m_owner", BindingFlags.Instance | BindingFlags.NonPublic);
            // On by default. An unset variable reads as null, and null != "0" is true, so only the
            // exact string "0" turns the guard off.
            backgroundInputGuard = Environment.GetEnvironmentVariable(
                "ETGM_BACKGROUND_INPUT_GUARD") != "0";
            beholsterChildCurrentId = -1;
            // Static collections: one instance is shared by every plugin object for the life of
            // the process. Entries stay until code removes them or replaces the collection.
            beholsterChildSets = new Dictionary<int, BeholsterChildSet>();
            beholsterClientGuns = new Dictionary<int, List<tk2dSprite>>();
            beholsterChildScratch = new List<int>();
            beholsterChildNoSources = new List<tk2dBaseSprite>();
            // These resolve the same BaseShopController members as the NpcShop lookups further
            // down. A rename in the game nulls both sets of handles together.
            belloRoomField = AccessTools.Field(typeof(BaseShopController), "m_room");
            belloKeeperField = AccessTools.Field(typeof(BaseShopController), "m_shopkeep");
            belloStateField = AccessTools.Field(typeof(BaseShopController), "m_state");
            // FieldInfo.GetValue returns object, so a value-type field comes back boxed. It must
            // be unboxed to its exact declared type, and unboxing to a different numeric type
            // throws InvalidCastException.
            belloHitCountField = AccessTools.Field(typeof(BaseShopController), "m_hitCount");
            belloItemsField = AccessTools.Field(typeof(BaseShopController), "m_itemControllers");
            // Found even though the name marks it static, because AccessTools.Field searches
            // static and instance members alike. A static FieldInfo is read and written with a
            // null target.
            belloEmptyField = AccessTools.Field(typeof(BaseShopController), "s_emptyFutureShops");
            // AccessTools.Field also matches public fields, so this name without the m_ prefix
            // resolves the same way as the private ones.
            belloPreventTeleportField = AccessTools.Field(typeof(BaseShopController), "PreventTeleportingPlayerAway");
            // PropertySetter gives a MethodInfo. Calling it goes through MethodInfo.Invoke with
            // the instance and a one-element argument array, and an exception thrown inside the
            // setter arrives wrapped in TargetInvocationException.
            belloStateSetter = AccessTools.PropertySetter(typeof(BaseShopController), "State");
            // Looked up by name only, with no parameter types, unlike the lookups further down
            // that pin one overload.
            belloPlayerFiredMethod = AccessTools.Method(typeof(BaseShopController), "PlayerFired");
            belloLockItemsMethod = AccessTools.Method(typeof(BaseShopController), "LockItems");
            // A shared List, unlike the zero-length arrays later in this constructor. Anything
            // added to it is seen by every holder of this one instance.
            belloNoItems = new List<ShopItemController>();
            BigShotgunCreateCopy = AccessTools.Method(typeof(BigShotgunController), "CreateEmptySprite");
            BigShotgunSuck = AccessTools.Method(typeof(BigShotgunController), "HandleEnemySuck");
            blackHoleRadiusSquared = AccessTools.Field(typeof(BlackHoleDoer), "m_radiusSquared");
            blackHolePlanetsEaten = AccessTools.Field(typeof(BlackHoleDoer), "m_planetsEaten");
            blackHoleOuterLimits = AccessTools.Field(typeof(BlackHoleDoer), "m_cachedOuterLimitsSynergy");
            // Holds Projectile components. A destroyed projectile stays in the set until it is
            // removed, and Unity's == then reports it as null even though the set still counts it.
            remoteBlankReflections = new HashSet<Projectile>();
            BroEnrageActiveField = AccessTools.Field(typeof(BroController), "m_isEnraged");
            BroOverheadInstanceField = AccessTools.Field(typeof(BroController), "m_overheadVfxInstance");
            BroOverheadTimerField = AccessTools.Field(typeof(BroController), "m_overheadVfxTimer");
            // GenericIntroIsRunningField, near the end of this constructor, resolves this same
            // m_isRunning on GenericIntroDoer, so both handles point at one field.
            BossIntroRunning = AccessTools.Field(typeof(GenericIntroDoer), "m_isRunning");
            BossIntroPhase = AccessTools.Field(typeof(GenericIntroDoer), "m_currentPhase");
            // Looked up again on GatlingGullIntroDoer instead of reusing the GenericIntroDoer
            // handles. FieldInfo.GetValue throws ArgumentException when the target is not an
            // instance of the field's declaring type.
            GullIntroRunning = AccessTools.Field(typeof(GatlingGullIntroDoer), "m_isRunning");
            GullIntroPhase = AccessTools.Field(typeof(GatlingGullIntroDoer), "m_currentPhase");
            GullIntroGun = AccessTools.Field(typeof(GatlingGullIntroDoer), "gunObject");
            BossBarHealthHaversField = AccessTools.Field(typeof(GameUIBossHealthController), "m_healthHavers");
            BossBarActiveField = AccessTools.Field(typeof(GameUIBossHealthController), "m_barsActive");
            // A HashSet, so a repeated value collapses into one entry, and lookups compare the
            // enum's underlying number. Casting an int to GungeonFlags never fails, even when no
            // named member has that value. A mistyped number is accepted silently and simply never
            // matches. PickupGrantJournalCapacity supplies a flag number here, so changing that
            // constant also changes this set.
            sharedBossFlags = new HashSet<GungeonFlags> {
                (GungeonFlags)2002,
                (GungeonFlags)10000,
                (GungeonFlags)10010,
                (GungeonFlags)10100,
                (GungeonFlags)10110,
                (GungeonFlags)10120,
                (GungeonFlags)10130,
                (GungeonFlags)10140,
                (GungeonFlags)10150,
                (GungeonFlags)10160,
                (GungeonFlags)10170,
                (GungeonFlags)10180,
                (GungeonFlags)10190,
                (GungeonFlags)10200,
                (GungeonFlags)10220,
                (GungeonFlags)20121,
                (GungeonFlags)10300,
                (GungeonFlags)10400,
                (GungeonFlags)10500,
                (GungeonFlags)10505,
                (GungeonFlags)10600,
                (GungeonFlags)10601,
                (GungeonFlags)10602,
                (GungeonFlags)19001,
                (GungeonFlags)57503,
                (GungeonFlags)30022,
                (GungeonFlags)19700,
                (GungeonFlags)56515,
                (GungeonFlags)56530,
                (GungeonFlags)56525,
                (GungeonFlags)10503,
                (GungeonFlags)57003,
                (GungeonFlags)300024,
                (GungeonFlags)30023,
                (GungeonFlags)19705,
                (GungeonFlags)18001,
                (GungeonFlags)18002,
                (GungeonFlags)18003,
                (GungeonFlags)18004,
                (GungeonFlags)18005,
                (GungeonFlags)18006,
                (GungeonFlags)PickupGrantJournalCapacity,
                (GungeonFlags)177000,
                (GungeonFlags)52001,
                (GungeonFlags)52000,
            };
            // The five BossLightHelper handles are resolved independently. One missing field
            // leaves only its own handle null, and the rest still work.
            BossLightHealth = AccessTools.Field(typeof(BossLightHelper), "m_bossHealth");
            BossLightLamp = AccessTools.Field(typeof(BossLightHelper), "m_light");
            BossLightSpot = AccessTools.Field(typeof(BossLightHelper), "m_lightHelper");
            BossLightRotation = AccessTools.Field(typeof(BossLightHelper), "m_startRotation");
            BossLightIntensity = AccessTools.Field(typeof(BossLightHelper), "m_startIntensity");
            BossMusicVictoryStateField = AccessTools.Field(typeof(DungeonFloorMusicController), "m_isVictoryState");
            // MethodInfo.Invoke on this handle, as on every method handle here, wraps any
            // exception from the called method in TargetInvocationException, with the original as
            // InnerException.
            NativeBossWallClear = AccessTools.Method(typeof(BulletKingWallOpenDoer), "OnBossKill");
            bossWallBindings = new List<BossWallBinding>();
            ToadieDropScepterMethod = AccessTools.Method(typeof(BulletKingToadieController), "DropScepter");
            // The Vector2? parameter type selects the LoseHat overload that takes a nullable
            // Vector2. An overload taking a plain Vector2 would not match.
            ToadieLoseHatMethod = AccessTools.Method(typeof(BulletKingToadieController), "LoseHat", new Type[] { typeof(Vector2?) });
            // This switch, like its neighbours, uses ordinal string equality with "1", so "true",
            // " 1" or "01" leave it off. Environment variables are read only here, once per
            // process. Changing one after the plugin loads has no effect until a restart.
            cacheCensusEnabled = Environment.GetEnvironmentVariable("ETGM_CACHE_CENSUS") == "1";
            CircleBurstLinkListField = AccessTools.Field(typeof(CircleBurstChallengeModifier), "m_clms");
            // Binds the private DoGoop as an open instance delegate. The first type argument
            // receives the instance, and the remaining ones must match the method's parameters
            // exactly. If the method is renamed, AccessTools.Method returns null and
            // CreateDelegate throws ArgumentNullException. A changed signature throws
            // ArgumentException. Either failure happens inside this static constructor and takes
            // the whole type down. A bound delegate also avoids the argument array and boxing that
            // MethodInfo.Invoke needs on every call.
            RoomChallengeDoPoisonGoop = (Action<PoisonTrailChallengeModifier, Vector2>)Delegate.CreateDelegate(
                typeof(Action<PoisonTrailChallengeModifier, Vector2>),
                AccessTools.Method(typeof(PoisonTrailChallengeModifier), "DoGoop"));
            // Same open-delegate binding. The modifier instance comes first, then the animator and
            // the bool in UpdateAnimation's parameter order.
            RoomChallengeZoneAnimation = (Action<ZoneControlChallengeModifier, tk2dSpriteAnimator, bool>)
                Delegate.CreateDelegate(typeof(Action<ZoneControlChallengeModifier, tk2dSpriteAnimator, bool>),
                AccessTools.Method(typeof(ZoneControlChallengeModifier), "UpdateAnimation"));
            // PopBox must take no parameters besides the instance for this Action to bind.
            RoomChallengePopZoneBoxes = (Action<ZoneControlChallengeModifier>)Delegate.CreateDelegate(
                typeof(Action<ZoneControlChallengeModifier>),
                AccessTools.Method(typeof(ZoneControlChallengeModifier), "PopBox"));
            // The delegate returns HandleBoxPop's IEnumerator. If that method is an iterator, none
            // of its body runs until the enumerator is advanced, for example by StartCoroutine.
            RoomChallengePopZoneBox = (Func<ZoneControlChallengeModifier, FlippableCover, IEnumerator>)
                Delegate.CreateDelegate(typeof(Func<ZoneControlChallengeModifier, FlippableCover, IEnumerator>),
                AccessTools.Method(typeof(ZoneControlChallengeModifier), "HandleBoxPop"));
            RoomChallengeZoneBoxField = AccessTools.Field(typeof(ZoneControlChallengeModifier), "m_instanceBox");
            RoomChallengeZoneTimeField = AccessTools.Field(typeof(ZoneControlChallengeModifier), "m_timeElapsed");
            // Unlike the neighbouring FireBullet and DoGoop bindings, HandleBroken stays a plain
            // MethodInfo. A missing method leaves it null instead of failing type initialisation.
            RoomChallengeBreakableCallback = AccessTools.Method(typeof(BreakableProjectileChallengeModifier), "HandleBroken");
            // FireBullet is bound as (Vector3, Vector2) after the instance. Swapping those two
            // type arguments would make CreateDelegate throw here.
            RoomChallengeFireBreakableBullet = (Action<BreakableProjectileChallengeModifier, Vector3, Vector2>)
                Delegate.CreateDelegate(typeof(Action<BreakableProjectileChallengeModifier, Vector3, Vector2>),
                AccessTools.Method(typeof(BreakableProjectileChallengeModifier), "FireBullet"));
            // These three use the exact-type GetField style. Each field must be declared on
            // Projectile itself, and a declaration on a base class would leave the handle null.
            ChallengeFriendlyFirePiercedField = typeof(Projectile).GetField(
                "m_hasPierced", BindingFlags.Instance | BindingFlags.NonPublic);
            ChallengeFriendlyFireHitCountField = typeof(Projectile).GetField(
                "m_healthHaverHitCount", BindingFlags.Instance | BindingFlags.NonPublic);
            ChallengeFriendlyFireImpactedField = typeof(Projectile).GetField(
                "m_hasImpactedEnemy", BindingFlags.Instance | BindingFlags.NonPublic);
            // Resolved through AccessTools by name only, so it is found even when
            // HandleNormalProjectileDeath is declared on a base type of Projectile.
            ChallengeFriendlyFireDeathMethod = AccessTools.Method(
                typeof(Projectile), "HandleNormalProjectileDeath");
            ChallengeTrapPhase = AccessTools.Field(typeof(BasicTrapController), "m_state");
            ChallengeTrapStateTimer = AccessTools.Field(typeof(BasicTrapController), "m_stateTimer");
            ChallengeTrapTriggerTimer = AccessTools.Field(typeof(BasicTrapController), "m_triggerTimer");
            ChallengeTrapDisabledTimer = AccessTools.Field(typeof(BasicTrapController), "m_disabledTimer");
            // Member names are matched case-sensitively. The property named state here and the
            // State property used on the shop controller and the charge behaviour are separate
            // lookups on separate types.
            ChallengeTrapSetState = AccessTools.PropertySetter(typeof(BasicTrapController), "state");
            ChallengeTrapFootprint = AccessTools.Method(typeof(BasicTrapController), "GetPlayerRigidbodyInFootprint");
            ChallengeTrapDamage = AccessTools.Method(typeof(BasicTrapController), "Damage");
            // Reads ChallengeTrapPhase, so this line must stay after it. If that field was not
            // found, FieldType throws NullReferenceException inside the static constructor. If the
            // field's type is not an enum, Enum.GetValues throws ArgumentException. The array is
            // sorted by the values' unsigned magnitude, not by declaration order. A position in it
            // equals the enum's numeric value only when the values run 0, 1, 2 and so on.
            ChallengeTrapStates = Enum.GetValues(ChallengeTrapPhase.FieldType);
            // Twenty-six challenge modifier types, kept in alphabetical order. Each is a
            // compile-time typeof, so a type missing from the game breaks the build instead of
            // yielding null at run time.
            RoomChallengeTypes = new[] {
                typeof(BestForLastChallengeModifier), typeof(BlobulinAmmoChallengeModifier),
                typeof(BooRoomChallengeModifier), typeof(BossStatuesChallengeModifier),
                typeof(BreakableProjectileChallengeModifier), typeof(CircleBurstChallengeModifier),
                typeof(CursePotChallengeModifier), typeof(DarknessChallengeModifier),
                typeof(DemonWallChallengeModifier), typeof(DodgeRollGameSpeedChallengeModifier),
                typeof(DragunRageChallengeModifier), typeof(EnemyDeathBurstChallengeModifier),
                typeof(ExplodingEnemiesChallengeModifier), typeof(FlameTrapChallengeModifier),
                typeof(FloorShockwaveChallengeModifier), typeof(FriendlyFireChallengeModifier),
                typeof(GunOverheatChallengeModifier), typeof(GunQueueChallengeModifier),
                typeof(HammerTimeChallengeModifier), typeof(HauntedChallengeModifier),
                typeof(HighPriestChallengeModifier), typeof(HighStressChallengeModifier),
                typeof(KingEnemyChallengeModifier), typeof(PoisonTrailChallengeModifier),
                typeof(SkyRocketChallengeModifier), typeof(ZoneControlChallengeModifier),
            };
            // Hard-coded on. Unlike the switches read from environment variables, changing it
            // needs a rebuild.
            chestCarryAuthorityEnabled = true;
            NativeCoopChestMode = AccessTools.Field(typeof(Chest), "m_IsCoopMode");
            NativeChestResurrection = AccessTools.Method(typeof(PlayerController), "ResurrectFromChest");
            NativeChestTransform = AccessTools.Method(typeof(Chest), "HandleCoopChestTransform");
            NativeCloneEffect = AccessTools.Method(typeof(PlayerController), "HandleCloneEffect");
            // Room for exactly three candidates. The array is reused, not reallocated per call.
            coinAttractScratch = new CoinAttractCandidate[3];
            // Array order fixes each name's index, 0 for "core" through 8 for "telegraphs".
            // Inserting a name shifts the index of every name after it.
            CombatProfileNames = new[] {
                "core",
                "consumablesHud",
                "deathSummary",
                "projectiles",
                "playerShots",
                "playerMeshes",
                "rockets",
                "bossPresentation",
                "telegraphs",
            };
            // CompanionPetQueuedAnimation and GhostQueuedAnimationField, further down, both
            // resolve PlayerController.m_handlingQueuedAnimation.
            CompanionPetQueuedAnimation = AccessTools.Field(typeof(PlayerController), "m_handlingQueuedAnimation");
            // Hard-coded true. doorLockSyncEnabled, HeartStorageAuthorityEnabled and
            // ShrineAuthorityEnabled below are set the same way, with no environment switch.
            companionExtendedVariantWireEnabled = true;
            // companionOrbitalInstanceField and companionOrbitalProcessorField both name
            // m_extantOrbital, but on different declaring types. Neither handle can read the other
            // type's instances.
            companionOrbitalInstanceField = typeof(PlayerOrbitalItem)
                .GetField("m_extantOrbital", BindingFlags.Instance | BindingFlags.NonPublic);
            // OrbitalSynergyUpgradeActiveField, further down, resolves this same
            // PlayerOrbitalItem.m_synergyUpgradeActive through AccessTools. A value written
            // through either handle is seen through both.
            companionOrbitalUpgradeField = typeof(PlayerOrbitalItem)
                .GetField("m_synergyUpgradeActive", BindingFlags.Instance | BindingFlags.NonPublic);
            companionOrbitalProcessorField = typeof(OrbitalSynergyProcessor)
                .GetField("m_extantOrbital", BindingFlags.Instance | BindingFlags.NonPublic);
            // m_hovers is looked up twice, on two processor types. Because this style does not
            // search base classes, each type must declare the field itself.
            companionHoverProcessorField = typeof(HoveringGunSynergyProcessor)
                .GetField("m_hovers", BindingFlags.Instance | BindingFlags.NonPublic);
            companionHoverItemProcessorField = typeof(OnActiveItemUsedSynergyProcessor)
                .GetField("m_hovers", BindingFlags.Instance | BindingFlags.NonPublic);
            companionHoverTargetGunField = typeof(HoveringGunController)
                .GetField("m_targetGun", BindingFlags.Instance | BindingFlags.NonPublic);
            companionLuteVfxField = typeof(CompanionController)
                .GetField("m_luteOverheadVfx", BindingFlags.Instance | BindingFlags.NonPublic);
            companionOrbitalLuteVfxField = typeof(PlayerOrbital)
                .GetField("m_luteOverheadVfx", BindingFlags.Instance | BindingFlags.NonPublic);
            // A per-Type cache that starts empty. Type keys compare by the runtime type's
            // identity, so a subclass and its base class get separate entries.
            compatAttachedVfxFields = new Dictionary<Type, FieldInfo[]>();
            // Type.GetMethod with a name and flags throws AmbiguousMatchException when more than
            // one HandleBossKilled overload matches. That exception would escape this constructor
            // and fail the whole type.
            ConvictEndingRoutine = typeof(ConvictPastController).GetMethod(
                "HandleBossKilled", BindingFlags.Instance | BindingFlags.NonPublic);
            // Parallel to CoopPastIntroLineIsCultist: line i is the cultist's when entry i there
            // is true. The COOP keys line up with true and the PLAYER keys with false. Reordering
            // one array without the other gives lines to the wrong speaker.
            CoopPastIntroLines = new[] {
                "#COOPPAST_COOP_01", "#COOPPAST_COOP_02", "#COOPPAST_PLAYER_01",
                "#COOPPAST_COOP_03", "#COOPPAST_PLAYER_02", "#COOPPAST_COOP_04"
            };
            // Six flags for the six intro lines above, so the lengths must match.
            CoopPastIntroLineIsCultist = new[] { true, true, false, true, false, true };
            // Two cultist win lines and two for the other speaker. The second array lists _02
            // before _01, and the written order is the index order.
            CoopPastCultistWinLines = new[] { "#COOPPAST_COOP_WIN_01", "#COOPPAST_COOP_WIN_02" };
            CoopPastOtherWinLines = new[] { "#COOPPAST_PLAYER_WIN_02", "#COOPPAST_PLAYER_WIN_01" };
            // DuelBeamBonesField and BasicBeamBonesField both resolve m_bones.
            // DuelActiveEffectsField and CorpseActiveEffects both resolve m_activeEffects.
            DuelBeamBonesField = AccessTools.Field(typeof(BasicBeamController), "m_bones");
            // DuelBeamGetBonePositionMethod and BasicBeamGetBonePosMethod, further down, both
            // resolve GetBonePosition on BasicBeamController by name.
            DuelBeamGetBonePositionMethod = AccessTools.Method(typeof(BasicBeamController), "GetBonePosition");
            DuelActiveEffectsField = AccessTools.Field(typeof(GameActor), "m_activeEffects");
            CorpseActiveEffects = AccessTools.Field(typeof(GameActor), "m_activeEffects");
            // Clamps the per-frame corpse state budget to 1..60. A constant of 0 or below still
            // sends one, and anything above 60 is cut to 60.
            CorpseStateSendLimit = Math.Min(
                Math.Max(1, 192), 60);
            // Max(1, 578) is 578, and Min(578, 120) is 120, so this limit is 120.
            CorpseRemovalSendLimit = Math.Min(
                Math.Max(1, 578), 120);
            // CrestTextBoxes and talkingGunBoxesField, further down, both resolve
            // TextBoxManager.extantTextBoxMap.
            CrestTextBoxes = AccessTools.Field(typeof(TextBoxManager), "extantTextBoxMap");
            // m_displayingPlayerConversationOptions, hasSelectedOption and selectedResponse are
            // three separate GameUIRoot lookups. A rename nulls only the handle it affects.
            CrestOptionsVisible = AccessTools.Field(typeof(GameUIRoot),
                "m_displayingPlayerConversationOptions");
            CrestOptionSelected = AccessTools.Field(typeof(GameUIRoot), "hasSelectedOption");
            CrestSelectedResponse = AccessTools.Field(typeof(GameUIRoot), "selectedResponse");
            // MasteryCrestOpenField and MasteryCrestCryoField, further down, resolve the same two
            // CrestDoorController fields as CrestIsOpen and CrestCryo.
            CrestIsOpen = AccessTools.Field(typeof(CrestDoorController), "m_isOpen");
            CrestCryo = AccessTools.Field(typeof(CrestDoorController), "m_cryoBool");
            // Looks for a public instance property named Value on the declared type of the cryo
            // field. The null check keeps a missing m_cryoBool from throwing here, which would
            // fail the whole static constructor. With no field, this handle is null too. It must
            // stay below the line that assigns CrestCryo.
            CrestCryoValue = CrestCryo != null ? CrestCryo.FieldType.GetProperty("Value") : null;
            CrestTransitionTime = AccessTools.Field(typeof(CrestDoorController), "m_transitionTime");
            CrestPreviousTransitionTime = AccessTools.Field(typeof(CrestDoorController), "m_previousTransitionTime");
            // Open is looked up by name only. The method of the same name on Chest is resolved
            // separately as NpcPersonalNativeOpen, because a MethodInfo belongs to one declaring
            // type.
            CrestOpen = AccessTools.Method(typeof(CrestDoorController), "Open");
            crestDoorBindings = new List<CrestDoorBinding>();
            // Starts at -100 seconds. A check of time since the last notice against any delay up
            // to 100 seconds already passes at start-up.
            lastSoloCultistArkNoticeAt = -100f;
            CoinPickupLatch = typeof(CurrencyPickup).GetField("m_hasBeenPickedUp",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            CursePotPlayersField = AccessTools.Field(typeof(CursePotController), "m_cursedPlayers");
            // Starts empty, with one FieldInfo stored per Type key. A lookup for a type that has
            // not been added yet finds nothing.
            DaggerLists = new Dictionary<Type, FieldInfo>();
            // Exact-type lookup, so m_secondaryPlayer resolves only if GameManager itself declares
            // it.
            NativeSecondaryPlayer = typeof(GameManager).GetField("m_secondaryPlayer",
                BindingFlags.Instance | BindingFlags.NonPublic);
            demonFaceWaterBindings = new List<DemonFaceWaterBinding>();
            demonFaceWaterHit = AccessTools.Method(typeof(DemonFaceController), "HitWithWater");
            // The long field name must match the game's spelling character for character, because
            // lookups are exact and case-sensitive.
            demonFaceWaterDrunk = AccessTools.Field(typeof(DemonFaceController), "m_hasDrunkDeeplyFromTheSweetSweetWaters");
            PassiveItemPickedUp = typeof(PassiveItem).GetField("m_pickedUp",
                BindingFlags.Instance | BindingFlags.NonPublic);
            doorLockSyncEnabled = true;
            DoorLordBossDoor = AccessTools.Field(typeof(BossDoorMimicIntroDoer), "m_bossDoor");
            // The four parameter types pin one overload of InstantiateInternal. If that parameter
            // list changes, the lookup returns null rather than falling back to another overload.
            DoorLordInstantiateInternal = AccessTools.Method(typeof(DungeonPlaceable), "InstantiateInternal",
                new[] { typeof(DungeonPlaceableVariant), typeof(RoomHandler), typeof(IntVector2), typeof(bool) });
            DragunDeathBridge = AccessTools.Field(typeof(DraGunRoomPlaceable), "m_deathBridge");
            // ShrinkRoom and MoveObjectBetweenRooms are independent lookups on PaydayDrillItem.
            // Either may be null without affecting the other.
            DrillShrinkRoom = AccessTools.Method(typeof(PaydayDrillItem), "ShrinkRoom");
            DrillMoveObject = AccessTools.Method(typeof(PaydayDrillItem), "MoveObjectBetweenRooms");
            // True only for the exact value "1". An unset variable or any other value leaves
            // EnemyBeamHoldDisabled false.
            EnemyBeamHoldDisabled = Environment.GetEnvironmentVariable(
                "ETGM_ENEMY_BEAM_HOLD_OFF") == "1";
            // Shader.PropertyToID turns the name into an integer id that stays fixed for the
            // session. Material calls can then pass the int instead of hashing the string each
            // time.
            EnemyChildEmissivePowerId = Shader.PropertyToID("_EmissivePower");
            // Eight GUIDs written as 32 lower-case hex digits without hyphens. An ordinal
            // comparison against them matches only that exact form and case.
            EnemyChildDedicatedGuids = new[] {
                "9d50684ce2c044e880878e86dbada919",
                "e861e59012954ab2b9b6977da85cb83c",
                "8d441ad4e9924d91b6070d5b3438d066",
                "c0260c286c8d4538a697c5bf24976ccf",
                "5f15093e6f684f4fb09d3e7e697216b4",
                "475c20c1fd474dfbad54954e7cba29c1",
                "b5e699a0abb94666bda567ab23bd91c4",
                "d4dd2b2bbda64cc9bcec534b4e920518",
            };
            enemyChildTraceMode = -1;
            deathDropTraceMode = -1;
            DeathDropStartHeightField = AccessTools.Field(typeof(DebrisObject),
                "m_startingHeightOffGround");
            enemyFormTraceMode = -1;
            // These nine go through FieldOf rather than AccessTools.Field, so FieldOf decides
            // whether a missing field gives null or throws.
            BloodbulonState = FieldOf(typeof(BloodbulonController), "m_state");
            BloodbulonTransitioning = FieldOf(typeof(BloodbulonController), "m_isTransitioning");
            TBulonState = FieldOf(typeof(TBulonController), "m_state");
            ShelletonState = FieldOf(typeof(ShelletonRespawnController), "m_state");
            GripMasterIsEnemy = FieldOf(typeof(GripMasterController), "m_isEnemy");
            TransformStateField = FieldOf(typeof(TransformBehavior), "m_state");
            KeybulletState = FieldOf(typeof(KeybulletFleeBehavior), "m_state");
            WizardSpinState = FieldOf(typeof(WizardSpinShootBehavior), "m_state");
            WizardSpinCharmed = FieldOf(typeof(WizardSpinShootBehavior), "m_isCharmed");
            // Shader property ids are shared across all materials, so this one id serves any
            // material whose shader has _VertexColor.
            KeybulletVertexColor = Shader.PropertyToID("_VertexColor");
            // Keyed by Gun, a Unity component. A destroyed Gun stays a key until its entry is
            // removed, even though Unity's == then reports it as null.
            NativeEnemyGuns = new Dictionary<Gun, NativeEnemyGun>();
            EnemyGunNormalPosition = AccessTools.Field(typeof(AIShooter), "attachPointCachedPosition");
            EnemyGunFlippedPosition = AccessTools.Field(typeof(AIShooter), "attachPointCachedFlippedPosition");
            // Same rule as the boss flag set: each entry is a raw number cast to TrackedStats.
            sharedKillProgressStats = new HashSet<TrackedStats> {
                (TrackedStats)22,
                (TrackedStats)65,
                (TrackedStats)66,
                (TrackedStats)67,
                (TrackedStats)68,
                (TrackedStats)69,
                (TrackedStats)70,
                (TrackedStats)71,
                (TrackedStats)72,
                (TrackedStats)73,
                (TrackedStats)74,
                (TrackedStats)75,
                (TrackedStats)76,
                (TrackedStats)77,
                (TrackedStats)78,
                (TrackedStats)80,
                (TrackedStats)94,
            };
            EnemyProjectileTurboModifier = AccessTools.Field(
                typeof(PlayerController), "m_turboEnemyBulletModifier");
            // Ordinal comparison: GUID keys match character for character and case-sensitively,
            // with no culture rules.
            enemyPrefabsByGuid = new Dictionary<string, AIActor>(StringComparer.Ordinal);
            shardTraceMode = -1;
            // Parallel to StatusBits. The identifier at index i pairs with the bit at the same
            // index, so both arrays must keep the same length and order. Each bit is a distinct
            // power of two, so several states fit in one byte: poison with charm gives 4 | 8 = 12.
            StatusIdentifiers = new[] { "poison", "fire", "freeze", "charm", "etgm-other-tint" };
            // The values are 1, 2, 4, 8 and 16. A new status needs the next unused power of two,
            // 32, and a byte holds at most eight such bits.
            StatusBits = new byte[] { 4, 2, 1, 8, 16 };
            IndependentDamageFlashersField = AccessTools.Field(
                typeof(HealthHaver), "m_independentDamageFlashers");
            // Max(1, 72) is 72, and Min(60, 72) gives 60.
            EnemyStatusSendLimit = Math.Min(60, Math.Max(1, 72));
            enemyVfxTraceMode = -1;
            // NativeBehaviorActor resolves m_aiActor on BasicAttackBehavior, and
            // BehaviorBaseAiActorField resolves the same name on BehaviorBase. If the field is
            // declared on BehaviorBase, both handles name one field.
            NativeBehaviorActor = AccessTools.Field(typeof(BasicAttackBehavior), "m_aiActor");
            AiShooterHandsField = AccessTools.Field(typeof(AIShooter), "m_attachedHands");
            // Shared zero-length arrays. A length-0 array has no element to write, so one instance
            // can go to any caller, and callers can loop over it without a null check.
            NoHeldWeaponClips = new string[0];
            NoHands = new ReplicaHand[0];
            NoOutlineSprites = new tk2dSprite[0];
            NoRenderers = new Renderer[0];
            NoGunHands = new GunHandController[0];
            NativeHangingHasFallen = AccessTools.Field(typeof(HangingObjectController), "m_hasFallen");
            ChestExtantFuseField = AccessTools.Field(typeof(Chest), "extantFuse");
            ChestExplodeInSadnessMethod = AccessTools.Method(typeof(Chest), "ExplodeInSadness");
            GungeonEggBrokenField = AccessTools.Field(typeof(GungeonEggItem), "m_isBroken");
            GungeonEggHatchMethod = AccessTools.Method(typeof(GungeonEggItem), "HatchToDragun");
            // trapIndexRoots and trapIndexScratch start empty. The FloorTrapTargets caches below
            // are each created once, with a fixed pair of bool arguments.
            trapIndexRoots = new List<GameObject>();
            trapIndexScratch = new List<BraveBehaviour>();
            // The constructor flags differ by trap kind. Hanging objects and basic traps pass
            // (false, false), mine-cart switches and alarm mushrooms pass (true, true), and crush
            // doors, flame pipes and braziers pass (true, false).
            cachedHangingTraps = new FloorTrapTargets<HangingObjectController>(false, false);
            cachedBasicTraps = new FloorTrapTargets<BasicTrapController>(false, false);
            cachedCrushDoors = new FloorTrapTargets<ForgeCrushDoorController>(true, false);
            cachedMineCartSwitches = new FloorTrapTargets<MineCartSwitch>(true, true);
            cachedFlamePipes = new FloorTrapTargets<ForgeFlamePipeController>(true, false);
            cachedBraziers = new FloorTrapTargets<BrazierController>(true, false);
            cachedAlarmMushrooms = new FloorTrapTargets<AlarmMushroom>(true, true);
            // A HashSet of FlippableCover components, so each table appears at most once however
            // often it is added.
            tablesBeforeFoldingEffect = new HashSet<FlippableCover>();
            NativeColumnState = AccessTools.Field(typeof(BreakableColumn), "m_state");
            NativeColumnSpawnFlakes = AccessTools.Method(typeof(BreakableColumn), "SpawnFlakes");
            fireplaceBindings = new List<FireplaceBinding>();
            fireplaceFlippedField = AccessTools.Field(typeof(FireplaceController), "m_flipped");
            // OnInteract is looked up as a field. It resolves only if it is a field, such as the
            // backing field of a field-like event; a property or method of that name would leave
            // the handle null.
            fireplaceActionField = AccessTools.Field(typeof(FireplaceController), "OnInteract");
            fireplaceExtinguishMethod = AccessTools.Method(typeof(FireplaceController), "OnFireExtinguished");
            NativeNextFloor = typeof(GameManager).GetField("nextLevelIndex",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Seven scene names in a fixed order. C# string equality is ordinal by default, so a
            // name must match in case as well as spelling.
            PastSceneNames = new[] {
                "fs_convict",
                "fs_pilot",
                "fs_guide",
                "fs_soldier",
                "fs_robot",
                "fs_bullet",
                "fs_coop"
            };
            // GuidePastDogField and GuideDogField, further down, both name m_dog on
            // GuidePastController: one through AccessTools, one through exact-type GetField. They
            // can differ only when the field is declared on a base class.
            GuidePastDogField = AccessTools.Field(typeof(GuidePastController), "m_dog");
            // The three-argument Color constructor sets alpha to 1, so this colour is fully
            // opaque.
            FloorWaitTimeoutColor = new Color(1f, 0.55f, 0.4f);
            // Nine ShortcutElevatorController handles, each resolved on its own. Losing one field
            // to a rename leaves the others usable.
            RushShortcuts = AccessTools.Field(typeof(ShortcutElevatorController), "availableShortcuts");
            RushSelection = AccessTools.Field(typeof(ShortcutElevatorController), "m_selectedShortcutIndex");
            RushPaid = AccessTools.Field(typeof(ShortcutElevatorController), "m_bossRushValid");
            RushRotating = AccessTools.Field(typeof(ShortcutElevatorController), "m_isRotating");
            RushDeparting = AccessTools.Field(typeof(ShortcutElevatorController), "m_isDeparting");
            RushQueuedLeft = AccessTools.Field(typeof(ShortcutElevatorController), "m_queuedRotationLeft");
            RushQueuedRight = AccessTools.Field(typeof(ShortcutElevatorController), "m_queuedRotationRight");
            RushCheckPlayers = AccessTools.Method(typeof(ShortcutElevatorController), "CheckPlayerPositions");
            RushSetSherpaText = AccessTools.Method(typeof(ShortcutElevatorController), "SetSherpaText");
            // RotateLeft and RotateRight are matched only in their PressurePlate-taking form.
            RushRotateLeftMethod = AccessTools.Method(
                typeof(ShortcutElevatorController), "RotateLeft", new[] { typeof(PressurePlate) });
            RushRotateRightMethod = AccessTools.Method(
                typeof(ShortcutElevatorController), "RotateRight", new[] { typeof(PressurePlate) });
            OptionsLastShortcutTargetField = AccessTools.Field(
                typeof(GameOptions), "lastUsedShortcutTarget");
            FuselierTrapList = AccessTools.Field(typeof(TrapSpawnerController), "m_traps");
            // gapMs, gapFrom, gapTo, gapCam and gapGc are parallel arrays of eight entries. One
            // index refers to the same record in all five, so their lengths must change together.
            gapMs = new long[8];
            gapFrom = new int[8];
            gapTo = new int[8];
            gapCam = new int[8];
            gapLastId = -1;
            gapLastCam = -1;
            gapLastGc = -1;
            gapGc = new int[8];
            // Starts empty and grows as names are added, unlike the fixed eight-entry arrays above
            // it.
            gapCamNames = new List<string>();
            // Sixteen mark names indexed by mark number. Entries 6 through 12 carry only their own
            // number as a name. A mark id of 16 or more has no entry here.
            gapMarkNames = new[] { "update-end", "beforeRender-in", "beforeRender-out",
                "preCull", "preRender", "postRender", "6", "7", "8", "9", "10", "11",
                "12", "preCull-out", "preRender-out", "postRender-out" };
            hookTimings = new List<HookTiming>();
            // Same grey as GhostFormColor, but at alpha 0.55, so the corpse marker is partly
            // see-through while the ghost form at alpha 1 is opaque.
            GhostCorpseMarkerColor = new Color(0.65f, 0.65f, 0.65f, 0.55f);
            GhostRoomNativeVisible = AccessTools.Field(typeof(RoomHandler), "m_currentlyVisible");
            GhostFormColor = new Color(0.65f, 0.65f, 0.65f, 1f);
            GhostChargedColorField = AccessTools.Field(typeof(PlayerController), "m_ghostChargedColor");
            GhostUnchargedColorField = AccessTools.Field(typeof(PlayerController), "m_ghostUnchargedColor");
            GhostCommandedDirectionField = AccessTools.Field(typeof(PlayerController), "m_playerCommandedDirection");
            // Resolved on GameActor rather than PlayerController, so the handle reads any instance
            // of GameActor or of a class derived from it.
            GhostMovementModifiersField = AccessTools.Field(typeof(GameActor), "MovementModifiers");
            GhostQueuedAnimationField = AccessTools.Field(typeof(PlayerController), "m_handlingQueuedAnimation");
            GhostShotAimMethod = AccessTools.Method(typeof(PlayerController), "DetermineAimPointInWorld");
            GoopCellSelfTestEnabled = Environment.GetEnvironmentVariable("ETGM_GOOP_CAPTURE_SELFTEST") == "1";
            // Keyed by GoopDefinitionKey, so two keys are equal only as that type's own Equals and
            // GetHashCode define.
            GoopDefinitionCache = new Dictionary<GoopDefinitionKey, GoopDefinition>();
            // Definition names compare ordinally and case-sensitively.
            GoopNamedDefinitionCache = new Dictionary<string, List<GoopDefinition>>(StringComparer.Ordinal);
            // Keys compare through the supplied comparer rather than GoopDefinition's default
            // Equals and GetHashCode.
            GoopVerifiedDefinitions = new Dictionary<GoopDefinition, GoopDefinitionKey>(new ReferenceComparer<GoopDefinition>());
            // Three static scratch lists that start empty. Because they are static, their contents
            // carry over between calls until they are cleared.
            goopBaselineRasterScratch = new List<GoopCellRecord>();
            goopBaselineRasterDefinitions = new List<ushort>();
            goopBaselinePartCellCounts = new List<int>();
            GoopCellComparer = new IntVector2EqualityComparer();
            GripMasterState = AccessTools.Field(typeof(GripMasterBehavior), "m_state");
            GripMasterSentBack = AccessTools.Field(typeof(GripMasterBehavior), "m_sentPlayerBack");
            GripMasterForceAnimation = AccessTools.Method(typeof(GripMasterBehavior), "ForceAnimateCR");
            GripMasterPreviousRoom = AccessTools.Method(typeof(PlayerController), "GetPreviousRoom");
            // Same GetMethod form as ConvictEndingRoutine. An overloaded HandleBossKilled would
            // throw AmbiguousMatchException here and fail the type.
            GuideEndingRoutine = typeof(GuidePastController).GetMethod(
                "HandleBossKilled", BindingFlags.Instance | BindingFlags.NonPublic);
            GuideDogField = typeof(GuidePastController).GetField("m_dog",
                BindingFlags.Instance | BindingFlags.NonPublic);
            GuidePlayerField = typeof(GuidePastController).GetField("m_guide",
                BindingFlags.Instance | BindingFlags.NonPublic);
            GullCrowsField = typeof(GatlingGullOutroDoer).GetField("m_extantCrows",
                BindingFlags.Instance | BindingFlags.NonPublic);
            GunonDeathRoutine = AccessTools.Method(typeof(GunonDeathController), "HandleBossDeath");
            GunonEndingRoutine = AccessTools.Method(typeof(BulletPastRoomController), "TriggerBulletmanEnding_CR");
            GunSoulPilePickedUp = AccessTools.Field(typeof(PileOfDarkSoulsPickup), "m_pickedUp");
            GunSoulBonfiredRooms = AccessTools.Field(typeof(ExtraLifeItem), "s_bonfiredRooms");
            GunSoulRoomReward = AccessTools.Field(typeof(RoomHandler), "m_hasGivenReward");
            GunSoulActiveEnemies = AccessTools.Field(typeof(RoomHandler), "activeEnemies");
            GunSoulReinforcements = AccessTools.Field(typeof(RoomHandler), "remainingReinforcementLayers");
            GunSoulTriggerMap = AccessTools.Field(typeof(RoomHandler), "eventTriggerMap");
            NativeHangingSubsidiary = AccessTools.Field(typeof(HangingObjectController), "m_subsidiary");
            HeartStorageAuthorityEnabled = true;
            HelicopterDeathRoutine = AccessTools.Method(typeof(HelicopterDeathController), "HandleBossDeath");
            HelicopterLittleRoutine = AccessTools.Method(typeof(HelicopterDeathController), "HandleLittleExplosionsCR");
            HelicopterBigRoutine = AccessTools.Method(typeof(HelicopterDeathController), "HandleBigExplosionsCR");
            HelicopterSinkRoutine = AccessTools.Method(typeof(HelicopterDeathController), "SinkCR");
            HelicopterSnowBoss = AccessTools.Field(typeof(HelicopterSnowController), "m_helicopter");
            NativeHeroSacrifice = AccessTools.Method(typeof(PlayerController), "HandleDeath_CR");
            NativeHeroPitRespawn = AccessTools.Method(typeof(PlayerController), "PitRespawn");
            // HellEntryCryo and MasteryHellCryoField, further down, both resolve
            // HellDragZoneController.m_cryoBool.
            HellEntryCryo = AccessTools.Field(typeof(HellDragZoneController), "m_cryoBool");
            NativeSessionStats = typeof(GameStatsManager).GetField("m_sessionStats",
                BindingFlags.Instance | BindingFlags.NonPublic);
            NativeSavedStats = typeof(GameStatsManager).GetField("m_savedSessionStats",
                BindingFlags.Instance | BindingFlags.NonPublic);
            NativeSessionSynergies = typeof(GameStatsManager).GetField("m_sessionSynergies",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Enum.GetNames returns names in the order of their values. Index i is the name of the
            // i-th smallest value, which is the name of value i only when values start at 0 and
            // have no gaps.
            layoutCategoryNames = Enum.GetNames(typeof(PrototypeDungeonRoom.RoomCategory));
            // These start at length 0 rather than null, so reading Length or looping over them
            // before any layout is captured needs no null check.
            layoutRoomBuffers = new LayoutRoomText[0];
            layoutRoomTexts = new LayoutRoomText[0];
            layoutRoomBytes = new byte[0];
            // Each entry holds Chinese and English text for title, category and summary, so fill
            // both languages when adding one. Keys are lower case, and shrines use the "shrine_"
            // prefix. Keep new keys unique and in that form.
            KnownInteractableInfos = new[] {
                new InteractableInfoEntry {
                    // A plain array of entries, so nothing here rejects a repeated key. Any lookup
                    // by key has to compare the strings itself.
                    key = "heartdispenser",
                    title = "存心机（心形分配器）", titleEn = "Heart Dispenser",
                    category = "设施", categoryEn = "Station",
                    summary = "满血时地面红心可按交互键存进这里，受伤后随时回来取出回血（联机各自独立槽位）。",
                    summaryEn = "Stores spare red hearts picked up at full HP for later use (each player has a separate balance in co-op)."
                },
                new InteractableInfoEntry {
                    key = "mirror",
                    title = "魔法镜子", titleEn = "Magic Mirror",
                    category = "设施", categoryEn = "Station",
                    summary = "照镜子可立刻免费生成 1 个黑/红品质隐藏宝箱，但会增加诅咒值且镜子破碎。",
                    summaryEn = "Reflects a hidden Red/Black chest inside; opening it shatters the mirror and adds Curse."
                },
                new InteractableInfoEntry {
                    key = "crestdoor",
                    title = "旧王冠祭坛门", titleEn = "Old Crest Altar",
                    category = "设施", categoryEn = "Station",
                    summary = "在第 2 层将第一隐藏层取得的「古老盾徽」放置于此，可开启通往修道院的隐藏通道。",
                    summaryEn = "Place the Old Crest from the Oubliette here in Chamber 2 to open the Abbey of the True Gun."
                },
                new InteractableInfoEntry {
                    key = "fireplace",
                    title = "壁炉机关", titleEn = "Fireplace Switch",
                    category = "设施", categoryEn = "Station",
                    summary = "推水桶或用液体武器熄灭壁炉火焰后可进入内部按开关，开启第 1.5 隐藏层入口。",
                    summaryEn = "Extinguish the fire with a water barrel or liquid gun, then press the switch inside to reveal the Oubliette."
                },
                new InteractableInfoEntry {
                    key = "babydragunjail",
                    title = "幼龙囚笼", titleEn = "Weird Egg / Baby Dragun Jail",
                    category = "设施", categoryEn = "Station",
                    summary = "在第 4 隐藏层（老鼠关）用老鼠钥匙开门后，喂食 4 件道具可收养幼龙随从。",
                    summaryEn = "Unlock with a Rat Key in the Resourceful Rat's Lair and feed 4 pickups to adopt the Baby Dragun."
                },
                new InteractableInfoEntry {
                    key = "secretfloor",
                    title = "隐藏层入口", titleEn = "Secret Floor Trapdoor",
                    category = "设施", categoryEn = "Station",
                    summary = "通往隐藏楼层的入口机关（需钥匙或特定条件解锁开启）。",
                    summaryEn = "Trapdoor leading to a secret chamber (requires keys or floor-specific activation)."
                },
                new InteractableInfoEntry {
                    key = "shrine_hero",
                    title = "英雄祭坛", titleEn = "Hero Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "祈祷将诅咒值直接提升至 9 点（仅击杀过该角色过去后可用）。",
                    summaryEn = "Sets Curse to 9 immediately (available only if this character has killed their Past)."
                },
                new InteractableInfoEntry {
                    key = "shrine_ammo",
                    title = "弹药祭坛", titleEn = "Ammo Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "回复全部枪械弹药，但会增加 3.5 点诅咒值。",
                    summaryEn = "Refills ammo for all held guns at the cost of +3.5 Curse."
                },
                new InteractableInfoEntry {
                    key = "shrine_angel",
                    title = "天使祭坛", titleEn = "Angel Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "献祭 1 格心之容器（机器人为 2 护甲），换取永久伤害 +25% 并增加诅咒。",
                    summaryEn = "Sacrifice 1 Heart Container (2 Armor as Robot) for +25% permanent damage and +1.5 Curse."
                },
                new InteractableInfoEntry {
                    key = "shrine_blood",
                    title = "鲜血祭坛", titleEn = "Blood Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "献祭 1 颗红心（机器人为 2 护甲），获得周期性吸取周围敌人生命值的光环效果。",
                    summaryEn = "Pay 1 Heart (2 Armor as Robot) to gain an aura that periodically drains HP from nearby enemies."
                },
                new InteractableInfoEntry {
                    key = "shrine_cleanse",
                    title = "净化祭坛", titleEn = "Cleanse Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "按每点诅咒 5 子弹壳清除当前所有诅咒值。",
                    summaryEn = "Removes all Curse for 5 Shells per point of Curse."
                },
                new InteractableInfoEntry {
                    key = "shrine_companion",
                    title = "同伴祭坛", titleEn = "Companion Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "献祭 1 颗红心（机器人为 2 护甲），随机获得 1 名随从伙伴。",
                    summaryEn = "Pay 1 Heart (2 Armor as Robot) to gain a random companion."
                },
                new InteractableInfoEntry {
                    key = "shrine_dice",
                    title = "骰子祭坛", titleEn = "Dice Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "同时触发一个随机正面效果和一个随机负面效果（高风险高回报）。",
                    summaryEn = "Grants one random positive effect and one random negative effect (rare 0.1% explosion)."
                },
                new InteractableInfoEntry {
                    key = "shrine_glass",
                    title = "玻璃祭坛", titleEn = "Glass Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "免费获得 3 个环绕护身的玻璃石。",
                    summaryEn = "Grants 3 orbital Glass Guon Stones for free."
                },
                new InteractableInfoEntry {
                    key = "shrine_peace",
                    title = "和平祭坛", titleEn = "Peace Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "献祭当前手持的非无限弹药枪械，立刻恢复 1 颗红心。",
                    summaryEn = "Sacrifice your held finite-ammo gun to heal 1 full red heart."
                },
                new InteractableInfoEntry {
                    key = "shrine_yv",
                    title = "Y.V. 祭坛", titleEn = "Y.V. Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "花费子弹壳祈祷，获得射击时有概率额外连发 2~4 发的祝福（可叠加）。",
                    summaryEn = "Pay Shells for a stackable chance to fire extra pop-pop bursts."
                },
                new InteractableInfoEntry {
                    key = "shrine_junk",
                    title = "垃圾祭坛", titleEn = "Junk Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "献祭 1 块普通垃圾，换取 1 点护甲。",
                    summaryEn = "Sacrifice 1 piece of Junk to gain +1 Armor."
                },
                new InteractableInfoEntry {
                    key = "shrine_blank", title = "空响弹祭坛", titleEn = "Blank Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "在祭坛附近使用空响弹，有概率直接召唤一个奖励宝箱。",
                    summaryEn = "Trigger a Blank nearby for a chance to spawn a bonus chest."
                },
                new InteractableInfoEntry {
                    key = "shrine_challenge", title = "战斗祭坛（挑战神龛）", titleEn = "Challenge Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "祈祷后会封锁房间并刷新 3 波敌人，全部击败后奖励 1 个宝箱。",
                    summaryEn = "Locks the room for 3 enemy waves; clearing them spawns a reward chest."
                },
                new InteractableInfoEntry {
                    key = "shrine_beholster", title = "眼魔祭坛（Beholster）", titleEn = "Beholster Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "跨局依次上交 6 把特定眼魔枪械，集齐后可一次免费领取全部 6 把并触发强力协同。",
                    summaryEn = "Feed all 6 Beholster guns across runs to summon them all at once with their synergy."
                },
                new InteractableInfoEntry {
                    key = "shrine_altgun", title = "武器外观祭坛", titleEn = "Alternate Gun Shrine",
                    category = "祭坛", categoryEn = "Shrine",
                    summary = "在裂隙切换当前角色初始武器的特殊外观皮肤。",
                    summaryEn = "Switches your character's starter gun alternate skin in the Breach."
                }
            };
            JammedProbeEnabled = Environment.GetEnvironmentVariable("ETGM_JAMMED_PROBE") == "1";
            kickableBindings = new Dictionary<int, KickableBinding>();
            kickablePrune = new List<int>();
            // A Dictionary does not promise any enumeration order. genDiagOrder, the List beside
            // it, is the one that keeps strings in the order they were added.
            genDiagSeen = new Dictionary<string, string>();
            genDiagOrder = new List<string>();
            CoopStrandedGunHideKeys = new[] { "dodgeroll" };
            NativeCoopFinalizeDeath = AccessTools.Method(typeof(HealthHaver), "FinalizeDeath");
            LobbyInk = UiTheme.Ink;
            LobbyMuted = UiTheme.Muted;
            LobbyGreen = UiTheme.BrassBright;
            LobbyCoral = UiTheme.Crimson;
            LobbyMint = UiTheme.Mint;
            LobbySky = UiTheme.Sky;
            LobbyFaint = UiTheme.Faint;
            // Color32 channels are bytes from 0 to 255, and alpha 255 is fully opaque. The (byte)
            // casts leave the values unchanged, because these literals already fit a byte.
            LobbyDangerHover = new Color32(122, 46, 52, (byte)255);
            LobbyDangerPressed = new Color32((byte)70, 26, 31, (byte)255);
            LobbyRule = new Color32(130, 103, 62, (byte)255);
            MasteryCrestOpenField = AccessTools.Field(typeof(CrestDoorController), "m_isOpen");
            MasteryCrestCryoField = AccessTools.Field(typeof(CrestDoorController), "m_cryoBool");
            MasterySecretOpenedField = AccessTools.Field(typeof(SecretFloorInteractableController), "m_hasOpened");
            MasterySecretLoadingField = AccessTools.Field(typeof(SecretFloorInteractableController), "m_isLoading");
            MasterySecretCryoField = AccessTools.Field(typeof(SecretFloorInteractableController), "m_cryoBool");
            MasterySecretValidMethod = AccessTools.Method(typeof(SecretFloorInteractableController), "IsValidForUse");
            MasteryHellHoleActiveField = AccessTools.Field(typeof(HellDragZoneController), "m_holeIsActive");
            MasteryHellCryoField = AccessTools.Field(typeof(HellDragZoneController), "m_cryoBool");
            // MasterySellExplodedField and SellPitExploded, further down, both resolve
            // SellCellController.m_isExploded.
            MasterySellExplodedField = AccessTools.Field(typeof(SellCellController), "m_isExploded");
            MasterySellWidthMethod = AccessTools.Method(typeof(SellCellController), "GetWidth");
            MasterySellHeightMethod = AccessTools.Method(typeof(SellCellController), "GetHeight");
            // TeleporterController.m_room only. The field with the same name on
            // BaseShopController, Chest and BasicInteractItemGiver is resolved separately for each
            // type.
            MasteryTeleporterRoomField = AccessTools.Field(typeof(TeleporterController), "m_room");
            MasteryTeleporterActivatedField = AccessTools.Field(typeof(TeleporterController), "m_activated");
            MasteryTeleporterActivateMethod = AccessTools.Method(typeof(TeleporterController), "Activate");
            MasteryMinimapUpdateTeleporterIconMethod = AccessTools.Method(
                typeof(Minimap), "UpdateTeleporterIconForRoom", new[] { typeof(RoomHandler) });
            MasteryMirrorStartMethod = AccessTools.Method(typeof(MirrorController), "Start");
            MasteryFlippableCheckPitMethod = AccessTools.Method(
                typeof(FlippableCover), "CheckForPitDeath", new[] { typeof(IntVector2) });
            // Looked up on PlayerItem rather than GungeonEggItem. The handle therefore resolves
            // wherever m_pickedUp sits in that hierarchy and works for any PlayerItem subclass.
            MasteryGungeonEggPickedUpField = AccessTools.Field(typeof(PlayerItem), "m_pickedUp");
            MasteryGungeonEggIsPointOnFireMethod = AccessTools.Method(
                typeof(GungeonEggItem), "IsPointOnFire", new[] { typeof(Vector2) });
            // Type.EmptyTypes matches only the parameterless overload of that name.
            MasteryGungeonEggCreateRewardMethod = AccessTools.Method(
                typeof(GungeonEggItem), "CreateRewardItem", Type.EmptyTypes);
            MasteryGungeonEggDelayedShardsMethod = AccessTools.Method(
                typeof(GungeonEggItem), "HandleDelayedShards", Type.EmptyTypes);
            // Chest.m_secretRainbowRevealed is resolved here and again as
            // NpcWinchesterSecretRevealed.
            MasteryChestSecretRainbowRevealedField = AccessTools.Field(typeof(Chest), "m_secretRainbowRevealed");
            WallMimicHiddenField = AccessTools.Field(typeof(WallMimicController), "m_isHidden");
            WallMimicFacingField = AccessTools.Field(typeof(WallMimicController), "m_facingDirection");
            WallMimicGoopDoerField = AccessTools.Field(typeof(WallMimicController), "m_goopDoer");
            WallMimicBecomeMimicMethod = AccessTools.Method(typeof(WallMimicController), "BecomeMimic", Type.EmptyTypes);
            PickupRatTheftAttemptsField = AccessTools.Field(typeof(PickupObject), "m_numberTimesRatTheftAttempted");
            // Compile-time type references. Renaming one in the game fails the build rather than
            // returning null like the string lookups.
            SharedTeamPassiveFlagTypes = new[] {
                typeof(MimicRingItem),
                typeof(MimicToothNecklaceItem),
                typeof(ChestBrokenImprovementItem),
                typeof(BattleStandardItem),
                typeof(CorpseExplodeActiveItem),
                typeof(RingOfResourcefulRatItem),
            };
            // Keyed by Type, with int arrays as values. It starts empty, unlike
            // SharedTeamPassiveFlagTypes above, which lists its six types up front.
            SharedTeamPassiveFlagIds = new Dictionary<Type, int[]>();
            // These three resolve m_timeSinceLastHit, m_preTeleportTimer and
            // m_capableOfBeingStolenFrom. The first two are the same fields as NpcShopHitTimer and
            // NpcShopTeleportTimer further down.
            BelloTimeSinceLastHitField = AccessTools.Field(typeof(BaseShopController), "m_timeSinceLastHit");
            BelloPreTeleportTimerField = AccessTools.Field(typeof(BaseShopController), "m_preTeleportTimer");
            BelloCapableOfBeingStolenField = AccessTools.Field(typeof(BaseShopController), "m_capableOfBeingStolenFrom");
            PotFairyHasDoneCheckField = AccessTools.Field(typeof(PotFairyEngageDoer), "m_hasDonePotCheck");
            DemonFaceContainedPlayersField = AccessTools.Field(typeof(DemonFaceController), "m_containedPlayers");
            DemonFaceHandleEjectionMethod = AccessTools.Method(
                typeof(DemonFaceController), "HandleEjection", new[] { typeof(PlayerController), typeof(bool) });
            // If OnDealtDamage is a field-like event, the compiler-generated backing field has the
            // same name, and that is what this finds. Its value is the delegate holding every
            // subscriber, or null when there are none.
            PlayerOnDealtDamageField = AccessTools.Field(typeof(PlayerController), "OnDealtDamage");
            PlayerOnDealtDamageContextField = AccessTools.Field(typeof(PlayerController), "OnDealtDamageContext");
            PlayerOnKilledEnemyField = AccessTools.Field(typeof(PlayerController), "OnKilledEnemy");
            PlayerOnKilledEnemyContextField = AccessTools.Field(typeof(PlayerController), "OnKilledEnemyContext");
            PlayerEnemiesKilledField = AccessTools.Field(typeof(PlayerController), "m_enemiesKilled");
            PlayerGunGameThresholdField = AccessTools.Field(typeof(PlayerController), "m_gunGameDamageThreshold");
            MagazineRackInstanceField = AccessTools.Field(typeof(MagazineRackItem), "m_instanceRack");
            IronCoinSlaughterRoomMethod = AccessTools.Method(
                typeof(IronCoinItem), "SlaughterRoom", new[] { typeof(Dungeonator.RoomHandler) });
            YellowChamberPlayerField = AccessTools.Field(typeof(YellowChamberItem), "m_player");
            YellowChamberDelayedDestroyMethod = AccessTools.Method(
                typeof(YellowChamberItem), "DelayedDestroyEnemy", new[] { typeof(AIActor), typeof(tk2dSpriteAnimator) });
            AuraGetRangeMultiplierMethod = AccessTools.Method(typeof(AuraItem), "GetRangeMultiplier", Type.EmptyTypes);
            AuraGetDamageMultiplierMethod = AccessTools.Method(typeof(AuraItem), "GetDamageMultiplier", Type.EmptyTypes);
            // Writing this field directly skips anything the IsCurrentlyActive property's
            // accessors do. PlayerItemIsCurrentlyActiveProperty, further down, goes through the
            // property instead.
            PlayerItemIsCurrentlyActiveField = AccessTools.Field(typeof(PlayerItem), "m_isCurrentlyActive");
            PlayerItemActiveDurationField = AccessTools.Field(typeof(PlayerItem), "m_activeDuration");
            PlayerItemActiveElapsedField = AccessTools.Field(typeof(PlayerItem), "m_activeElapsed");
            ActiveSummonExtantCompanionField = AccessTools.Field(typeof(ActiveSummonItem), "m_extantCompanion");
            ActiveSummonDestroyCompanionMethod = AccessTools.Method(typeof(ActiveSummonItem), "DestroyCompanion", Type.EmptyTypes);
            BarrageSynergyGunField = AccessTools.Field(typeof(BarrageSynergyProcessor), "m_gun");
            BarrageModuleAcquireTargetsMethod = AccessTools.Method(
                typeof(BarrageModule), "AcquireBarrageTargets", new[] { typeof(Vector2), typeof(Vector2) });
            DownwellCooldownField = AccessTools.Field(typeof(DownwellBootsItem), "m_cooldown");
            OrbitalSynergyUpgradeActiveField = AccessTools.Field(typeof(PlayerOrbitalItem), "m_synergyUpgradeActive");
            PassiveGooperCachedGoopField = AccessTools.Field(typeof(PassiveGooperItem), "m_cachedGoopType");
            // JetpackSpriteField reads instanceJetpackSprite. jetpackInstanceField, further down,
            // reads instanceJetpack on the same JetpackItem type.
            JetpackSpriteField = AccessTools.Field(typeof(JetpackItem), "instanceJetpackSprite");
            RemoteMineExtantEffectField = AccessTools.Field(typeof(RemoteMineItem), "m_extantEffect");
            GrappleModuleLastUserField = AccessTools.Field(typeof(GrappleModule), "m_lastUser");
            TargetedAttackReticleField = AccessTools.Field(typeof(TargetedAttackPlayerItem), "m_extantReticleQuad");
            GunDepletionGunField = AccessTools.Field(typeof(SpawnItemOnGunDepletion), "m_gun");
            // ChestIsMimicField matches ShrineChestMimicField further down, and
            // ChestIsGlitchChestField matches NpcPersonalNativeGlitch. Each pair is two handles to
            // one Chest field.
            ChestIsMimicField = AccessTools.Field(typeof(Chest), "m_isMimic");
            ChestIsGlitchChestField = AccessTools.Field(typeof(Chest), "m_isGlitchChest");
            // PlayerOrbitalFollower.m_owner has a different declaring type from the
            // PlayerOrbital.m_owner handle at the top of this constructor. Neither handle reads
            // the other type's objects.
            OrbitalFollowerOwnerField = AccessTools.Field(typeof(PlayerOrbitalFollower), "m_owner");
            DirectionalIsDoingBarrageField = AccessTools.Field(typeof(DirectionalAttackActiveItem), "m_isDoingBarrage");
            DodgeRollSynergyItemField = AccessTools.Field(typeof(DodgeRollSynergyProcessor), "m_item");
            DodgeRollSynergyPlayerField = AccessTools.Field(typeof(DodgeRollSynergyProcessor), "m_player");
            GooperSynergyItemField = AccessTools.Field(typeof(GooperSynergyProcessor), "m_item");
            GooperSynergyPlayerField = AccessTools.Field(typeof(GooperSynergyProcessor), "m_player");
            OrbitalLastExplosionTimeField = AccessTools.Field(typeof(PlayerOrbital), "m_lastExplosionTime");
            OrbitalDamageOnShotCooldownField = AccessTools.Field(typeof(PlayerOrbital), "m_damageOnShotCooldown");
            TempOrbitalPlayerField = AccessTools.Field(typeof(MultiTemporaryOrbitalLayer), "m_player");
            ComplexProjPlayerField = AccessTools.Field(typeof(ComplexProjectileModifier), "m_player");
            BehaviorBaseAiActorField = AccessTools.Field(typeof(BehaviorBase), "m_aiActor");
            HungryProjectileField = AccessTools.Field(typeof(HungryProjectileModifier), "m_projectile");
            HungrySatedField = AccessTools.Field(typeof(HungryProjectileModifier), "m_sated");
            AuraOnReloadGunField = AccessTools.Field(typeof(AuraOnReloadModifier), "m_gun");
            AuraOnReloadIndicatorField = AccessTools.Field(typeof(AuraOnReloadModifier), "m_radialIndicator");
            SackKnightControllerField = AccessTools.Field(typeof(SackKnightAttackBehavior), "m_knight");
            HammerOwnerField = AccessTools.Field(typeof(HammerOfDawnController), "m_owner");
            HammerProjectileField = AccessTools.Field(typeof(HammerOfDawnController), "m_projectile");
            HammerInputScaleField = AccessTools.Field(typeof(HammerOfDawnController), "InputScale");
            HammerHasDisposedField = AccessTools.Field(typeof(HammerOfDawnController), "m_hasDisposed");
            BloodthirstPlayerField = AccessTools.Field(typeof(Bloodthirst), "m_player");
            BloodthirstKillsField = AccessTools.Field(typeof(Bloodthirst), "m_currentNumKills");
            BloodthirstRequiredField = AccessTools.Field(typeof(Bloodthirst), "m_currentNumKillsRequired");
            BoomerangThrowerField = AccessTools.Field(typeof(BoomerangProjectile), "throwerPlayer");
            SpawnOnReloadGunField = AccessTools.Field(typeof(SpawnObjectOnReloadPressed), "m_gun");
            BasicBeamBonesField = AccessTools.Field(typeof(BasicBeamController), "m_bones");
            BasicBeamGetBonePosMethod = AccessTools.Method(typeof(BasicBeamController), "GetBonePosition");
            KthuliberSoulEnemyField = AccessTools.Field(typeof(KthuliberProjectileController), "m_soulEnemy");
            MicroCuccoOwnerField = AccessTools.Field(typeof(MicroCuccoController), "m_owner");
            MicroCuccoTargetField = AccessTools.Field(typeof(MicroCuccoController), "m_target");
            KiPulseActivatedField = AccessTools.Field(typeof(KiPulseItem), "m_activated");
            KiPulseActivateMethod = AccessTools.Method(typeof(KiPulseItem), "Activate", Type.EmptyTypes);
            OnKilledSynergyLastActiveTimeField = AccessTools.Field(typeof(OnKilledEnemySynergyProcessor), "m_lastActiveTime");
            BreakableShieldOwnerField = AccessTools.Field(typeof(BreakableShieldController), "ownerPlayer");
            // Starts empty. A Dictionary can hold a null FieldInfo as a value, and that is not the
            // same as a missing key: TryGetValue returns true for the first and false for the
            // second.
            iteratorProjectileOwnerFields = new Dictionary<Type, FieldInfo>();
            OrbitalCurrentTargetField = AccessTools.Field(typeof(PlayerOrbital), "m_currentTarget");
            OrbitalRetargetTimerField = AccessTools.Field(typeof(PlayerOrbital), "m_retargetTimer");
            OrbitalFollowerCurrentTargetField = AccessTools.Field(typeof(PlayerOrbitalFollower), "m_currentTarget");
            OrbitalFollowerRetargetTimerField = AccessTools.Field(typeof(PlayerOrbitalFollower), "m_retargetTimer");
            HoveringGunOwnerField = AccessTools.Field(typeof(HoveringGunController), "m_owner");
            ShootVolleyObjectPlayerField = AccessTools.Field(typeof(ShootVolleyFromObjectSynergyProcessor), "m_player");
            AmbientSynergyGunField = AccessTools.Field(typeof(AmbientProjectileSynergyProcessor), "m_gun");
            CompanionControllerOwnerField = AccessTools.Field(typeof(CompanionController), "m_owner");
            MonsterBallContainsEnemyField = AccessTools.Field(typeof(MonsterBallItem), "m_containsEnemy");
            MonsterBallStoredGuidField = AccessTools.Field(typeof(MonsterBallItem), "m_storedEnemyGuid");
            MonsterBallHandleTossedMethod = AccessTools.Method(
                typeof(MonsterBallItem), "HandleTossedBallGrounded", new[] { typeof(DebrisObject) });
            MonsterBallHandleActiveTossedMethod = AccessTools.Method(
                typeof(MonsterBallItem), "HandleActiveTossedBallGrounded", new[] { typeof(DebrisObject) });
            PlayerItemIsCurrentlyActiveProperty = AccessTools.Property(typeof(PlayerItem), "IsCurrentlyActive");
            PlayerItemApplyCooldownMethod = AccessTools.Method(
                typeof(PlayerItem), "ApplyCooldown", new[] { typeof(PlayerController) });
            TalkingGunOwnerField = AccessTools.Field(typeof(TalkingGunModifier), "m_owner");
            cachedDynamicSlowEffects = new Dictionary<int, GameActorSpeedEffect>();
            // Five consecutive flag numbers, stored as an array in that order.
            SecretBulletManFlags = new[] {
                (GungeonFlags)5001,
                (GungeonFlags)5002,
                (GungeonFlags)5003,
                (GungeonFlags)5004,
                (GungeonFlags)5005,
            };
            MeduziAnimationTraceEnabled = Environment.GetEnvironmentVariable(
                "ETGM_MEDUZI_ANIMATION_TRACE") == "1";
            MeduziStateField = AccessTools.Field(
                typeof(MeduziUnderwaterBehavior), "m_state");
            MeduziTransparencyField = AccessTools.Field(
                typeof(MeduziUnderwaterBehavior), "m_cachedShader");
            allocTimedMethods = new List<MethodBase>();
            // The three arrays start at the same length of 0, unlike the fixed 128-entry stack
            // arrays set just below.
            allocMethodTicks = new long[0];
            allocMethodCalls = new long[0];
            allocMethodNames = new string[0];
            // allocMethodStackIdx and allocMethodStackTick hold one stack of fixed depth 128, with
            // the same index used in both.
            allocMethodStackIdx = new int[128];
            allocMethodStackTick = new long[128];
            PunchoutTeardownMethod = AccessTools.Method(typeof(PunchoutController), "TeardownPunchout");
            // The starting backend choice. It is set here rather than read from an environment
            // variable.
            requestedSteamBackend = SteamBackendKind.Sockets;
            // Shifts by 500 units on x and y and leaves z unchanged.
            NativeEnemyExileOffset = new Vector3(500f, 500f, 0f);
            replicaStrictOff = Environment.GetEnvironmentVariable("ETGM_REPLICA_STRICT_OFF") == "1";
            // Three tint colours, all at alpha 0.8.
            GhostColors = new[] {
                new Color(0.40f, 0.9f, 1.00f, 0.8f),
                new Color(1f, 0.85f, 0.30f, 0.8f),
                new Color(1.00f, 0.45f, 0.7f, 0.8f)
            };
            // In the Win32 SetWindowPos API, HWND_BOTTOM is the handle value 1. Passed as the
            // insert-after handle, it places the window at the bottom of the Z order.
            HWND_BOTTOM = (IntPtr)1;
            // Runs after almost every handle above it has been set. The fields assigned after this
            // line still hold their defaults while it runs.
            GameActorBlobShadowBuilder = ResolveBlobShadowBuilder();
            RemoteOverrideColorId = Shader.PropertyToID("_OverrideColor");
            RemoteFlatColorId = Shader.PropertyToID("_FlatColor");
            RemoteSpecialFlagsId = Shader.PropertyToID("_SpecialFlags");
            PathMoverIndexField = AccessTools.Field(typeof(PathMover), "m_currentIndex");
            PathMoverDeltaField = AccessTools.Field(typeof(PathMover), "m_currentIndexDelta");
            SpinningTrapRotationField = AccessTools.Field(typeof(SpinningTrapController), "m_rotation");
            // Four labels, one per player slot from P1 to P4.
            slotLabels = new[] { "P1", "P2", "P3", "P4" };
            // quarantineBlockerCells reads m_allOccupiedCells on PlacedBlockerConfigurable, and
            // quarantineCellRoom reads m_cachedRoom on OccupiedCells. The second handle applies
            // only to OccupiedCells objects.
            quarantineBlockerCells = AccessTools.Field(typeof(PlacedBlockerConfigurable), "m_allOccupiedCells");
            quarantineCellRoom = AccessTools.Field(typeof(OccupiedCells), "m_cachedRoom");
            quarantineBlockers = new List<PlacedBlockerConfigurable>();
            NpcConversationLowerOverride = AccessTools.Field(typeof(GameUIRoot), "ForceLowerPanelsInvisibleOverride");
            NpcConversationCoreOverride = AccessTools.Field(typeof(GameUIRoot), "CoreUIHidden");
            NpcConversationInputOverride = AccessTools.Field(typeof(PlayerController), "m_disableInput");
            NpcFoyerFlagActiveField = AccessTools.Field(typeof(FoyerCharacterSelectFlag), "m_active");
            NpcFoyerToggleSelfMethod = AccessTools.Method(typeof(FoyerCharacterSelectFlag), "ToggleSelf", new[] { typeof(bool) });
            // A PlayMaker action type, written with its full namespace.
            NpcGunslingCheckTalkDoer = AccessTools.Field(
                typeof(HutongGames.PlayMaker.Actions.CheckTargetRoomComplete), "m_talkDoer");
            NpcWinchesterCameraTriggeredField = AccessTools.Field(
                typeof(ArtfulDodgerCameraManipulator), "m_triggered");
            NpcSmashTentHasSmashedField = AccessTools.Field(typeof(SmashTentController), "HasSmashed");
            NpcSmashTentHandleEventMethod = AccessTools.Method(
                typeof(SmashTentController), "HandleSmashEvent",
                new[] { typeof(tk2dSpriteAnimator), typeof(tk2dSpriteAnimationClip), typeof(int) });
            // These shrine use-count and parent-room handles resolve the same fields as
            // SimpleUseCountField through ChallengeParentRoomField further down. A rename in the
            // game nulls both sets together.
            NpcShrineUseCountField = AccessTools.Field(typeof(ShrineController), "m_useCount");
            NpcShrineParentRoomField = AccessTools.Field(typeof(ShrineController), "m_parentRoom");
            NpcChallengeShrineUseCountField = AccessTools.Field(typeof(ChallengeShrineController), "m_useCount");
            NpcChallengeShrineParentRoomField = AccessTools.Field(typeof(ChallengeShrineController), "m_parentRoom");
            NpcAdvancedShrineUseCountField = AccessTools.Field(typeof(AdvancedShrineController), "m_useCount");
            NpcBeholsterShrineUseCountField = AccessTools.Field(typeof(BeholsterShrineController), "m_useCount");
            NpcGetOwnedGun = AccessTools.Method(typeof(GunInventory), "GetOwnedCopy", new[] { typeof(Gun) });
            NpcGiverPicked = AccessTools.Field(typeof(BasicInteractItemGiver), "m_pickedUp");
            NpcGiverRoom = AccessTools.Field(typeof(BasicInteractItemGiver), "m_room");
            // NPCCellKeyItem, RobotArmItem and RobotArmBalloonsItem each get an exact-type lookup
            // for m_pickedUp. A field declared only on a shared base class would leave these three
            // null, although AccessTools.Field would find it.
            NpcJailKeyPicked = typeof(NPCCellKeyItem).GetField("m_pickedUp",
                BindingFlags.Instance | BindingFlags.NonPublic);
            NpcMuncherFirst = AccessTools.Field(typeof(GunberMuncherController), "m_first");
            NpcMuncherSecond = AccessTools.Field(typeof(GunberMuncherController), "m_second");
            NpcOxArmPicked = typeof(RobotArmItem).GetField("m_pickedUp",
                BindingFlags.Instance | BindingFlags.NonPublic);
            NpcOxBalloonsPicked = typeof(RobotArmBalloonsItem).GetField("m_pickedUp",
                BindingFlags.Instance | BindingFlags.NonPublic);
            NpcPersonalChestLaunch = AccessTools.Method(typeof(ChestTeleporterItem), "LaunchChestSpawns");
            NpcPersonalCarrySpawning = AccessTools.Field(typeof(ChestTeleporterItem), "m_isSpawning");
            NpcPersonalNativeOpen = AccessTools.Method(typeof(Chest), "Open");
            NpcPersonalNativeMimic = AccessTools.Method(typeof(Chest), "DoMimicTransformation");
            NpcPersonalNativeRoom = AccessTools.Field(typeof(Chest), "m_room");
            NpcPersonalNativeGlitch = AccessTools.Field(typeof(Chest), "m_isGlitchChest");
            NpcPersonalUnopenable = AccessTools.Field(typeof(Chest), "m_temporarilyUnopenable");
            NpcResponseTalker = AccessTools.Field(typeof(HutongGames.PlayMaker.Actions.DialogueBox), "m_talkDoer");
            NpcResponseText = AccessTools.Field(typeof(HutongGames.PlayMaker.Actions.DialogueBox), "m_rawResponses");
            NpcMuncherGunsTossed = AccessTools.Field(typeof(GunberMuncherController), "m_gunsTossed");
            NpcRewardSites = new Dictionary<Type, NpcRewardSite>();
            // Pinned to a seven-parameter SpawnItem, while the next lookup pins an eight-parameter
            // SpawnInternal. The types must match the declaration in order, so one bool too many
            // or too few returns null.
            NpcSpawnItemMethod = AccessTools.Method(typeof(LootEngine), "SpawnItem",
                new[] { typeof(GameObject), typeof(Vector3), typeof(Vector2), typeof(float),
                        typeof(bool), typeof(bool), typeof(bool) });
            NpcSpawnInternalMethod = AccessTools.Method(typeof(LootEngine), "SpawnInternal",
                new[] { typeof(GameObject), typeof(Vector3), typeof(Vector2), typeof(float),
                        typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
            // From here to NpcShopPreventTeleport, several lookups repeat the bello fields from
            // the top of this constructor. Each such pair is two FieldInfo handles for one field,
            // so a value written through either is seen through both.
            NpcShopRoom = AccessTools.Field(typeof(BaseShopController), "m_room");
            NpcShopItems = AccessTools.Field(typeof(BaseShopController), "m_itemControllers");
            NpcShopPrefabs = AccessTools.Field(typeof(BaseShopController), "m_shopItems");
            NpcShopKeeper = AccessTools.Field(typeof(BaseShopController), "m_shopkeep");
            NpcShopPurchased = AccessTools.Field(typeof(BaseShopController), "m_numberThingsPurchased");
            NpcShopEntered = AccessTools.Field(typeof(BaseShopController), "m_hasBeenEntered");
            NpcShopFirstTime = AccessTools.Field(typeof(BaseShopController), "firstTime");
            NpcShopFirstTypeCount = AccessTools.Field(typeof(BaseShopController), "m_numberOfFirstTypeItems");
            NpcShopCaught = AccessTools.Field(typeof(BaseShopController), "m_wasCaughtStealing");
            NpcShopStateField = AccessTools.Field(typeof(BaseShopController), "m_state");
            NpcShopStealChance = AccessTools.Field(typeof(BaseShopController), "m_stealChance");
            NpcShopStolen = AccessTools.Field(typeof(BaseShopController), "m_itemsStolen");
            NpcShopHits = AccessTools.Field(typeof(BaseShopController), "m_hitCount");
            NpcShopHitTimer = AccessTools.Field(typeof(BaseShopController), "m_timeSinceLastHit");
            NpcShopTeleportTimer = AccessTools.Field(typeof(BaseShopController), "m_preTeleportTimer");
            NpcShopPreventTeleport = AccessTools.Field(typeof(BaseShopController), "PreventTeleportingPlayerAway");
            // pickedUp has a lower-case p and no m_ prefix. The match is case-sensitive, so both
            // must stay exactly as written.
            NpcShopItemAcquired = AccessTools.Field(typeof(ShopItemController), "pickedUp");
            NpcShopInteractableTimer = AccessTools.Field(typeof(TalkDoerLite), "m_setInteractableTimer");
            BraveRandomGenField = AccessTools.Field(typeof(BraveRandom), "m_generationRandom");
            NpcWinchesterSecretRevealed = AccessTools.Field(typeof(Chest), "m_secretRainbowRevealed");
            NpcWinchesterForceRainbowDrop = AccessTools.Field(typeof(Chest), "m_forceDropOkayForRainbowRun");
            NpcWinchesterRoomFsm = AccessTools.Field(typeof(ArtfulDodgerRoomController), "m_fsm");
            NpcWinchesterRoomTargets = AccessTools.Field(typeof(ArtfulDodgerRoomController), "m_targets");
            NpcWinchesterRoomCameras = AccessTools.Field(typeof(ArtfulDodgerRoomController), "m_cameraZones");
            // WaitForSeconds keeps its duration in the internal m_Seconds field. Reading it from a
            // yielded WaitForSeconds gives that delay in seconds.
            NpcWinchesterRewardWait = AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");
            NpcWinchesterLastProjectile = AccessTools.Field(typeof(ArtfulDodgerGunController), "m_lastProjectile");
            // A static, mutable, empty list. Like belloNoItems, anything added to it is visible to
            // every holder of this instance.
            NoPastDirectorTargets = new List<HealthHaver>();
            // Maps Type to field name to FieldInfo. The outer map starts empty, so an inner
            // dictionary has to be created for a type before a name can be stored under it.
            PastSceneFields = new Dictionary<Type, Dictionary<string, FieldInfo>>();
            PastSceneControllerFields = new Dictionary<Type, FieldInfo[]>();
            PastSceneDeathFields = new Dictionary<Type, FieldInfo[]>();
            pastSceneCollections = new SceneAssetCache<string, tk2dSpriteCollectionData>();
            EmptyPastComponents = new Component[0];
            // Both perf switches go through ReadPerfSwitch rather than a direct comparison with
            // "1".
            PerfP2Requested = ReadPerfSwitch("ETGM_PERF_P2");
            PerfP2EquivRequested = ReadPerfSwitch("ETGM_PERF_P2_EQUIV");
            perfP2LastScanException = "";
            perfP2LastInstallException = "";
            perfP2LastUnpatchException = "";
            PersonalBookOpening = AccessTools.Field(
                typeof(AmmonomiconController), "m_isOpening");
            PersonalBookQueued = AccessTools.Field(
                typeof(AmmonomiconController), "m_transitionIsQueued");
            PersonalBookLeft = AccessTools.Field(
                typeof(AmmonomiconController), "m_ImpendingLeftPageManager");
            PersonalBookRight = AccessTools.Field(
                typeof(AmmonomiconController), "m_ImpendingRightPageManager");
            PersonalBookStopClosing = AccessTools.Method(
                typeof(AmmonomiconController), "ForceTerminateClosing");
            PersonalBookClose = AccessTools.Method(
                typeof(AmmonomiconController), "HandleCloseAmmonomicon");
            ManifestBossGunIndexField = AccessTools.Field(
                typeof(FloorRewardManifest), "m_bossGunIndex");
            ManifestBossIndexField = AccessTools.Field(
                typeof(FloorRewardManifest), "m_bossIndex");
            // Color.white is (1, 1, 1, 1) and Color.black is (0, 0, 0, 1), so both are fully
            // opaque.
            PickupHighlightColor = Color.white;
            PickupHighlightRestColor = Color.black;
            // The method group is converted to a delegate once and stored. Each sort then reuses
            // it instead of allocating a new delegate every time the method group is passed.
            PickupHighlightCandidateOrder = ComparePickupHighlightCandidates;
            // Eight reason names in a fixed order, with "unspecified" at index 0. A reason number
            // below 0 or of 8 or more has no name here and throws if used as an index.
            GroundDestroyReasonNames = new[] {
                "unspecified", "drop-escrow", "unregister-private", "claim-lost",
                "pending-cancel", "world-superseded", "session-teardown",
                "outcome-teardown",
            };
            PedestalDisplaySprite = AccessTools.Field(typeof(RewardPedestal), "m_itemDisplaySprite");
            // m_pickedUpThisRun is looked up separately on PassiveItem and on PlayerItem, each
            // with exact-type GetField, so each type must declare its own field.
            PassivePickedThisRun = typeof(PassiveItem).GetField("m_pickedUpThisRun",
                BindingFlags.Instance | BindingFlags.NonPublic);
            ActivePickedThisRun = typeof(PlayerItem).GetField("m_pickedUpThisRun",
                BindingFlags.Instance | BindingFlags.NonPublic);
            battleStandardRootField = AccessTools.Field(typeof(BattleStandardItem), "m_instanceOverhead");
            battleStandardSpriteField = AccessTools.Field(typeof(BattleStandardItem), "m_instanceOverheadSprite");
            EmptyCigaretteParticles = new PlayerCigaretteWire.Particle[0];
            downwellControllerField = AccessTools.Field(
                typeof(DownwellBootsItem), "downwellAfterimage");
            downwellActiveField = AccessTools.Field(
                typeof(AfterImageTrailController), "m_activeShadows");
            downwellInactiveField = AccessTools.Field(
                typeof(AfterImageTrailController), "m_inactiveShadows");
            // GetNestedType with NonPublic finds the private nested Shadow class and returns null
            // when it is absent or renamed. The two field lookups below take this type, so they
            // must stay after it.
            downwellShadowType = typeof(AfterImageTrailController).GetNestedType(
                "Shadow", BindingFlags.NonPublic);
            downwellSpriteField = AccessTools.Field(downwellShadowType, "sprite");
            downwellTimerField = AccessTools.Field(downwellShadowType, "timer");
            playerDustCaptures = new List<PlayerDustCapture>();
            playerItemPoofFields = new
                Dictionary<int, KeyValuePair<string, FieldInfo>[]>();
            // KeyValuePair does not override Equals or GetHashCode. Lookups fall back to
            // ValueType's field-by-field versions, which compare both the int and the string and
            // box the key on each call.
            playerItemPoofPrefabs = new
                Dictionary<KeyValuePair<int, string>, GameObject>();
            // Uses the same KeyValuePair<int, string> key shape as the prefab cache, with one
            // string stored per key.
            playerItemPoofLookupFailure = new
                Dictionary<KeyValuePair<int, string>, string>();
            // Maps item types to field names read later by reflection. The strings must match the
            // game's field names exactly, including case. MachoBraceItem lists two, so one type
            // can yield more than one prefab.
            playerItemPoofSources = new Dictionary<Type, string[]> {
                { typeof(BlinkPassiveItem), new[] { "BlinkpoofVfx" } },
                { typeof(ConsumableStealthItem), new[] { "poofVfx" } },
                { typeof(MachoBraceItem), new[] { "DustUpVFX", "BurstVFX" } },
                { typeof(TeleporterPrototypeItem), new[] { "TelefragVFXPrefab" } },
            };
            jetpackInstanceField = AccessTools.Field(typeof(JetpackItem), "instanceJetpack");
            // Four static scratch lists for mesh indices, vertices, UVs and colours. List.Clear
            // keeps the capacity, so later fills reuse the same backing arrays.
            playerMeshIndices = new List<int>();
            playerMeshVertices = new List<Vector3>();
            playerMeshUvs = new List<Vector2>();
            playerMeshColors = new List<Color32>();
            rageFaceRootField = AccessTools.Field(typeof(RagePassiveItem), "instanceVFX");
            rageFaceOwnerField = AccessTools.Field(typeof(RagePassiveItem), "m_player");
            TeammateTrailZoneDisabled = Environment.GetEnvironmentVariable(
                "ETGM_TRAIL_ZONE_CLIENT_OFF") == "1";
            playerShotOverrideMotionFields = new Dictionary<Type, FieldInfo>();
            // Preset capacity of 16, so the list does not regrow until it holds more than 16
            // components.
            scratchPlayerShotComponents = new List<Component>(16);
            PressureDepressors = AccessTools.Field(typeof(PressurePlate), "m_currentDepressors");
            // Five names, indexed 0 to 4. The table is separate from CombatProfileNames, so an
            // index means something only within its own array.
            GhostProfileNames = new[] { "players", "companions", "enemies",
                "enemyStatus", "corpseMisc" };
            // The raw value, possibly null, goes to BirthGroupPolicy.IsOff. What counts as off is
            // decided there, not by the "1" rule used by the neighbouring switches.
            birthGroupOff = BirthGroupPolicy.IsOff(
                Environment.GetEnvironmentVariable("ETGM_BIRTH_GROUP_OFF"));
            birthGroupTrace = Environment.GetEnvironmentVariable(
                "ETGM_BIRTH_GROUP_TRACE") == "1";
            birthGroupDiag = Environment.GetEnvironmentVariable("ETGM_BIRTH_GROUP_DIAG") == "1";
            legacyReplicaClock = Environment.GetEnvironmentVariable("ETGM_REPLICA_LEGACY_CLOCK") == "1";
            replicaStarveDiag = Environment.GetEnvironmentVariable("ETGM_REPLICA_STARVE_DIAG") == "1";
            // Inverted switch: the jump cap stays on unless ETGM_REPLICA_NO_JUMP_CAP is exactly
            // "1".
            replicaJumpCap = Environment.GetEnvironmentVariable("ETGM_REPLICA_NO_JUMP_CAP") != "1";
            // Six independent audit switches. Nothing here makes them exclusive, so setting
            // several variables turns on each matching flag.
            auditNoReplicaProjectile = Environment.GetEnvironmentVariable("ETGM_REPLICA_NO_PROJECTILE") == "1";
            auditNoReplicaAnimator = Environment.GetEnvironmentVariable("ETGM_REPLICA_NO_ANIMATOR") == "1";
            auditNoReplicaRender = Environment.GetEnvironmentVariable("ETGM_REPLICA_NO_RENDER") == "1";
            auditNoReplicaRigidbody = Environment.GetEnvironmentVariable("ETGM_REPLICA_NO_RIGIDBODY") == "1";
            auditNoReplicaCreation = Environment.GetEnvironmentVariable("ETGM_REPLICA_OFF") == "1";
            visualOnlyReplicas = Environment.GetEnvironmentVariable("ETGM_REPLICA_VISUAL_ONLY") == "1";
            // Maps Type to bool and starts empty. TryGetValue returns false for an absent type and
            // sets its out bool to false, so absence and a stored false look the same unless the
            // return value is checked.
            customStartTypes = new Dictionary<Type, bool>();
            RatBossRoomField = AccessTools.Field(typeof(ResourcefulRatBossRoomController), "m_ratRoom");
            RatBossRoomPitfallMethod = AccessTools.Method(
                typeof(ResourcefulRatBossRoomController), "PitfallIntoMetalGearRatRoom");
            RatBossRoomResetMethod = AccessTools.Method(typeof(ResourcefulRatBossRoomController), "OnDarkSoulsReset");
            RatBossRoomSpecialSealMethod = AccessTools.Method(typeof(ResourcefulRatBossRoomController), "SpecialSealRoom");
            MechRoomRewardPitfallMethod = AccessTools.Method(typeof(MetalGearRatRoomController), "HandlePitfallIntoReward", Type.EmptyTypes);
            BulletPastGunonPitfallMethod = AccessTools.Method(typeof(BulletPastRoomController), "PitfallIntoGunonRoom", Type.EmptyTypes);
            // Eight ResourcefulRatMazeSystemController handles resolved one at a time. Each can be
            // null on its own without affecting the others.
            RatMazeStep = AccessTools.Field(typeof(ResourcefulRatMazeSystemController), "m_currentTargetDirectionIndex");
            RatMazeLivingRoom = AccessTools.Field(typeof(ResourcefulRatMazeSystemController), "m_currentLivingRoomIndex");
            RatMazeErrors = AccessTools.Field(typeof(ResourcefulRatMazeSystemController), "m_errors");
            RatMazeEntered = AccessTools.Field(typeof(ResourcefulRatMazeSystemController), "m_playerHasLeftEntrance");
            RatMazeActive = AccessTools.Field(typeof(ResourcefulRatMazeSystemController), "m_mazeIsActive");
            RatMazeInitialized = AccessTools.Field(typeof(ResourcefulRatMazeSystemController), "m_isInitialized");
            RatMazeOcclusion = AccessTools.Method(typeof(ResourcefulRatMazeSystemController), "HandleNearestExitOcclusion");
            RatMazeRooms = AccessTools.Field(typeof(ResourcefulRatMazeSystemController), "m_centralRoomSeries");
            RatBlendColors = AccessTools.Field(typeof(ResourcefulRatMinesHiddenTrapdoor), "m_blendTexColors");
            RatBlendTexture = AccessTools.Field(typeof(ResourcefulRatMinesHiddenTrapdoor), "m_blendTex");
            RatBlendDirty = AccessTools.Field(typeof(ResourcefulRatMinesHiddenTrapdoor), "m_blendTexDirty");
            RatCreatedRoom = AccessTools.Field(typeof(ResourcefulRatMinesHiddenTrapdoor), "m_createdRoom");
            RatHasCreatedRoom = AccessTools.Field(typeof(ResourcefulRatMinesHiddenTrapdoor), "m_hasCreatedRoom");
            RatUpdatePositions = AccessTools.Method(typeof(ResourcefulRatMinesHiddenTrapdoor), "UpdatePlayerPositions");
            RatUpdateGoop = AccessTools.Method(typeof(ResourcefulRatMinesHiddenTrapdoor), "UpdateGoopedCells");
            RatUpdateDust = AccessTools.Method(typeof(ResourcefulRatMinesHiddenTrapdoor), "UpdatePlayerDustups");
            RatSoftRadius = AccessTools.Method(typeof(ResourcefulRatMinesHiddenTrapdoor), "SoftUpdateRadius");
            // Exact-type lookup, so m_selectedItemIndex resolves only if PlayerController itself
            // declares it.
            RecoverySelectedItem = typeof(PlayerController).GetField("m_selectedItemIndex",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Because this runs in a static context, WriteRecoveryFileCore must be a static
            // method. The method group becomes a delegate once, and the writer keeps it for the
            // life of the process.
            recoveryFileWriter = new RecoveryFileWriter(WriteRecoveryFileCore);
            RocketNativeState = AccessTools.Field(typeof(SkyRocket), "m_state");
            RocketNativeTimer = AccessTools.Field(typeof(SkyRocket), "m_timer");
            RocketNativeMarker = AccessTools.Field(typeof(SkyRocket), "m_landingTarget");
            // Open delegate over AIActor's private CheckTableRaycast. The actor is the first
            // argument, and the bool is the method's own result. A missing or re-typed method
            // throws during type initialisation, like the challenge delegates.
            RollCheckTableRaycast = (Func<AIActor, SpeculativeRigidbody, SpeculativeRigidbody, bool>)
                Delegate.CreateDelegate(typeof(Func<AIActor, SpeculativeRigidbody, SpeculativeRigidbody, bool>),
                    AccessTools.Method(typeof(AIActor), "CheckTableRaycast"));
            NativeVisibilityRenderers = AccessTools.Field(typeof(ObjectVisibilityManager), "m_renderers");
            roomDiagEnabled = Environment.GetEnvironmentVariable("ETGM_ROOM_DIAG") == "1";
            // Runs before the four field lookups after it. Any of those helpers that reads
            // NativeWaterHelperType therefore sees it already set.
            NativeWaterHelperType = ResolveNativeWaterHelperType();
            NativeWaterToggle = ResolveNativeWaterToggle();
            NativeWaterCachedField = ResolveNativeWaterField("m_cachedReflectionsEnabled");
            NativeWaterQuadField = ResolveNativeWaterField("m_quadInstance");
            NativeWaterMaterialField = ResolveNativeWaterField("floorWaterMaterial");
            NativeWaterRoomField = ResolveNativeWaterField("m_room");
            NativeRoomEntered = AccessTools.Method(typeof(RoomHandler), "OnEntered");
            NativeRoomExited = AccessTools.Method(typeof(RoomHandler), "OnExited");
            NativeTimedWaves = AccessTools.Field(typeof(RoomHandler), "numberOfTimedWavesOnDeck");
            NativeRoomTriggerAreas = AccessTools.Field(typeof(RoomHandler), "eventTriggerAreas");
            // Resolves the same GenericIntroDoer.m_isRunning as BossIntroRunning near the top of
            // this constructor.
            GenericIntroIsRunningField = AccessTools.Field(
                typeof(GenericIntroDoer), "m_isRunning");
            GenericIntroWalkInField = AccessTools.Field(
                typeof(GenericIntroDoer), "m_hasTriggeredWalkIn");
            scarfMeshScarfField = typeof(BlinkPassiveItem).GetField("m_scarf",
                BindingFlags.Instance | BindingFlags.NonPublic);
            scarfMeshMeshField = typeof(ScarfAttachmentDoer).GetField("m_mesh",
                BindingFlags.Instance | BindingFlags.NonPublic);
            scarfMeshRendererField = typeof(ScarfAttachmentDoer).GetField("m_mr",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // The scarf triangle indices are built once here and shared afterwards.
            scarfMeshTriangles = BuildScarfTriangles();
            SellPitExploded = AccessTools.Field(typeof(SellCellController), "m_isExploded");
            cachedPastBulletPickupId = -1;
            // As with remoteBlankReflections, destroyed Unity objects stay in these sets until
            // removed, and == reports them as null while the sets still count them.
            shadowPlayerSet = new HashSet<PlayerController>();
            shadowProjectiles = new HashSet<Projectile>();
            shadowBeams = new HashSet<BeamController>();
            // UnityEngine.Object is written in full because the System namespace, imported at the
            // top, also has an Object type. The short name alone would be ambiguous.
            shadowEffectFrames = new List<UnityEngine.Object>(16);
            // OnDestruction is looked up as a field. It resolves only if it is a plain field or
            // the backing field of a field-like event.
            ShadowProjOnDestructionField = AccessTools.Field(
                typeof(Projectile), "OnDestruction");
            // Each scratch list starts with capacity 8 to avoid regrowth for small batches.
            shadowDiscardTrailsScratch = new List<TrailController>(8);
            shadowDiscardRenderersScratch = new List<Renderer>(8);
            GunCachedHandednessField = AccessTools.Field(typeof(Gun), "m_cachedGunHandedness");
            GunCarryPixelOffsetField = AccessTools.Field(typeof(Gun), "carryPixelOffset");
            GunRawVolleyField = AccessTools.Field(typeof(Gun), "rawVolley");
            GunModuleDataField = AccessTools.Field(typeof(Gun), "m_moduleData");
            GunClearBeamsMethod = AccessTools.Method(typeof(Gun), "ClearBeams");
            ShrineChestMimicField = AccessTools.Field(typeof(Chest), "m_isMimic");
            ShrineChestMimicIdle = AccessTools.Method(typeof(Chest), "MimicIdleAnimCR");
            ShrineAuthorityEnabled = true;
            SimpleUseCountField = AccessTools.Field(typeof(ShrineController), "m_useCount");
            AdvancedUseCountField = AccessTools.Field(typeof(AdvancedShrineController), "m_useCount");
            BeholsterUseCountField = AccessTools.Field(typeof(BeholsterShrineController), "m_useCount");
            ChallengeUseCountField = AccessTools.Field(typeof(ChallengeShrineController), "m_useCount");
            ShrineParentRoomField = AccessTools.Field(typeof(ShrineController), "m_parentRoom");
            AdvancedTotalUseCountField = AccessTools.Field(typeof(AdvancedShrineController), "m_totalUseCount");
            ChallengeParentRoomField = AccessTools.Field(typeof(ChallengeShrineController), "m_parentRoom");
            SpectreStateField = AccessTools.Field(typeof(SpectreTeleportBehavior), "m_state");
            SpectreAngleField = AccessTools.Field(typeof(SpectreTeleportBehavior), "m_hauntAngle");
            SteamProbeArgs = new[] { "-etgm-steam-probe" };
            cachedOwnSteamIdText = "";
            TableNativeFlipper = AccessTools.Field(typeof(FlippableCover), "m_flipperPlayer");
            talkingGunBoxesField = AccessTools.Field(typeof(TextBoxManager), "extantTextBoxMap");
            CubeChargePrimeTime = AccessTools.Field(typeof(ZeldaChargeBehavior), "m_primeAnimTime");
            CubeChargeDirection = AccessTools.Field(typeof(ZeldaChargeBehavior), "m_chargeDir");
            // m_updateEveryFrame is declared on BehaviorBase. Resolving it there gives one handle
            // that works for ZeldaChargeBehavior and every other behaviour.
            CubeChargeEveryFrame = AccessTools.Field(typeof(BehaviorBase), "m_updateEveryFrame");
            // Returns the set accessor of State, including a non-public one. It is null if the
            // property or its setter is missing.
            CubeChargeState = AccessTools.PropertySetter(typeof(ZeldaChargeBehavior), "State");
            // Six flags in a fixed order, indexed 0 to 5. The array carries no names, so the order
            // alone gives each flag its meaning.
            SettlementHighlightStat = new[] {
                true,
                false,
                true,
                true,
                false,
                true
            };
            TeleporterNativeEffect = AccessTools.Method(typeof(TeleporterPrototypeItem), "PlayTeleporterEffect");
            TeleporterNativeSingle = AccessTools.Method(typeof(TeleporterPrototypeItem), "TelefragRandomEnemy");
            TeleporterNativeRoom = AccessTools.Method(typeof(TeleporterPrototypeItem), "TelefragRoom");
            tickSectionAllocEnabled = Environment.GetEnvironmentVariable("ETGM_TICK_ALLOC") == "1";
            // Section labels carry a phase prefix. It is "pre:" here, "sess:" and "tail:" in the
            // next table, and "world:" in worldSlotNames.
            preTickSectionNames = new[] {
                "pre:EnforceWindowArrangement",
                "pre:TickKeyConflictNotice",
                "pre:TickGodMode",
                "pre:TickSteamSocketsFlow",
                "pre:ProcessTransportRecoveryBeforeReceive",
                "pre:PumpReceive",
                "pre:ProcessTransportRecoveryAfterReceive",
            };
            // Fourteen "sess:" names followed by twenty-two "tail:" names, thirty-six in all.
            tickSectionNames = new[] {
                "sess:TickNativeSessionExit",
                "sess:TickNativeSessionExitTeardown",
                "sess:TickPeerMaintenance",
                "sess:TickRecoveryBarrier",
                "sess:TickParticipantHello",
                "sess:TickClientRecovery",
                "sess:TickHostCheckpoints",
                "sess:TickNetworkEmulation",
                "sess:TickSend",
                "sess:TickSession",
                "sess:TickSteamBridge",
                "sess:TickGroundLootSweep",
                "sess:TickFoyerLobby",
                "sess:TickFoyerGate",
                "tail:TickPlayerName",
                "tail:TickPauseMenuLabel",
                "tail:TickReopenNetworkMenu",
                "tail:TickFoyerRestart",
                "tail:TickNativeKeyRebind",
                "tail:TickExitGate",
                "tail:TickMasteryAndHiddenFloor",
                "tail:TickSharedPickups",
                "tail:TickCurrency",
                "tail:TickGoop",
                "tail:TickGoopResend",
                "tail:TickGoopRequest",
                "tail:TickGoopRepair",
                "tail:TickGoopBaselineOutbox",
                "tail:ServiceCatalogBroadcast",
                "tail:TickGoopBaselineInstall",
                "tail:TickPickupSharingInput",
                "tail:TickDropInfoText",
                "tail:TickPickupHighlight",
                "tail:TickSettlement",
                "tail:TickFlipMonitor",
                "tail:ProcessTransportRecovery",
            };
            // Called after both section-name tables are set. worldSlotNames and the fields after
            // it still hold their defaults while the helper runs.
            tickSectionDetailLineBudget = ResolveTickDetailLineBudget();
            worldTickSectionEnabled = Environment.GetEnvironmentVariable("ETGM_TICK_WORLD") == "1";
            // Eighteen world slot names, all with the "world:" prefix.
            worldSlotNames = new[] {
                "world:TickBossAssemblies",
                "world:TickRoomPresentation",
                "world:TickEnvironment",
                "world:TickShrines",
                "world:TickHeartStorage",
                "world:TickMineCart",
                "world:TickDoorLock",
                "world:TickChestCarry",
                "world:TickMapTeleport",
                "world:TickDeferredBlanks",
                "world:TickActiveItemRequests",
                "world:TickActiveItemShieldBlock",
                "world:TickDamageCreditLedger",
                "world:Prune",
                "world:TickSummonedEntities",
                "world:FlushSlowHandlerSamples",
                "world:TickBlankRelay",
                "world:TickSpectrePhase",
            };
            torchBindings = new List<TorchBinding>();
            torchLitField = AccessTools.Field(typeof(TorchController), "m_isLit");
            torchCollision = AccessTools.Method(typeof(TorchController), "AnyCollision");
            TreadnaughtExhaust = AccessTools.Field(
                typeof(TankTreaderController), "m_exhaustParticleSystems");
            // System.Collections.Generic.List<int> is the same type as List<int> elsewhere in this
            // file. The full name changes nothing.
            curseSlotsScratch = new System.Collections.Generic.List<int>();
            ShipAimAngleField = AccessTools.Field(typeof(PlayerSpaceshipController), "m_aimAngle");
            RailgunChildLinesField = AccessTools.Field(
                typeof(RailgunChargeEffectController), "m_childLines");
            HealthPickedUpField = AccessTools.Field(typeof(HealthPickup), "m_pickedUp");
            // The last statement of the constructor. Once it completes, the type counts as
            // initialised, and nothing in this constructor runs again in this process.
            KeyPickedUpField = AccessTools.Field(typeof(KeyBulletPickup), "m_hasBeenPickedUp");
        }
    }
}
