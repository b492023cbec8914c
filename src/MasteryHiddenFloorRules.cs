/*
 * A stateless set of pure decision and encoding helpers for a co-op multiplayer session. Each
 * method takes plain values (flags, numbers, action bytes, and in a few cases a string or byte
 * array) and returns a verdict, a classification code or a packed integer. It reads no game
 * objects and keeps no shared state, so call order never matters. Most gameplay rules come in
 * pairs: a client-side "ShouldSendClient…" predicate decides whether a local event is forwarded. A
 * host-side "Is…TrapRequest" predicate then accepts the incoming action byte only with authority,
 * an active session and a matching code. Pack and TryUnpack pairs fit several parameters into one
 * positive int, and each unpacker rejects layouts its packer cannot produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public static class MasteryHiddenFloorRules
    {
        /// <summary>
        /// Mode codes for PackGoopLineParams, stored in its two lowest bits; the packer refuses
        /// anything outside 0..2, and the unpacker rejects the spare value 3.
        /// </summary>
        public const int GoopLineModeIgnite = 0;
        public const int GoopLineModeFreeze = 1;
        public const int GoopLineModeElectrify = 2;

        /// <summary>
        /// Compares each live counter with the snapshot taken when the boss encounter began. Only a
        /// strict increase counts, so equal values or a counter that went down never report damage.
        /// Being down right now counts on its own. Example: damage 4 vs baseline 4, armor 1 vs 1,
        /// deaths 0 vs 0, not down, remote slot → false.
        /// </summary>
        public static bool HasSlotTakenBossDamage(
            double currentDamageTaken,
            double baselineDamageTaken,
            double currentArmorLost,
            double baselineArmorLost,
            int currentDeaths,
            int baselineDeaths,
            bool isDownNow,
            bool isHostSlot,
            bool roomHostDamaged)
        {
            if (currentDamageTaken > baselineDamageTaken) return true;
            if (currentArmorLost > baselineArmorLost) return true;
            if (currentDeaths > baselineDeaths) return true;
            if (isDownNow) return true;
            // The room-level host damage flag applies only to the host's own slot; a remote slot
            // with roomHostDamaged set still returns false here.
            if (isHostSlot && roomHostDamaged) return true;
            return false;
        }

        /// <summary>
        /// A slot that never took part is never flawless, even with clean counters. A non-positive
        /// deathDelta is ignored, so only an actual death disqualifies. As in
        /// HasSlotTakenBossDamage, the room host-damage flag only affects the host slot.
        /// </summary>
        public static bool IsSlotFlawlessForMastery(
            bool participated,
            bool tookDamage,
            bool lostArmor,
            int deathDelta,
            bool isDownNow,
            bool roomHostDamaged,
            bool isHostSlot)
        {
            if (!participated) return false;
            if (tookDamage || lostArmor || deathDelta > 0 || isDownNow) return false;
            if (isHostSlot && roomHostDamaged) return false;
            return true;
        }

        /// <summary>
        /// The answer is simply the session flag: while any session is active, the broadcast
        /// mastery stat is always suppressed, and outside a session it never is.
        /// </summary>
        public static bool ShouldSuppressBroadcastMasteryStat(bool sessionActive)
        {
            return sessionActive;
        }

        public static bool ShouldGrantPersonalMasteryCopy(
            bool isMasteryTemplate,
            bool sessionActive,
            bool participated,
            bool slotFlawless)
        {
            // Non-mastery rewards stay untouched. During a session, a personal copy
            // is only granted to the slot that earned the mastery.
            if (!isMasteryTemplate || !sessionActive) return true;
            // Inside a session, a mastery template grants a copy only when both conditions hold.
            // Example: participated but took damage → slotFlawless false → no personal copy.
            return participated && slotFlawless;
        }

        /// <summary>
        /// Covers the case where the host itself did not earn mastery. Such a template appears only
        /// if at least one remote client did and the host does not already hold the mastery flag.
        /// If the host was flawless, this returns false and the ordinary path applies.
        /// </summary>
        public static bool ShouldSpawnRemoteOnlyMasteryTemplate(
            bool sessionActive,
            bool hostFlawless,
            bool hasAnyFlawlessRemoteClient,
            bool hostAlreadyHasMasteryFlag)
        {
            return sessionActive && !hostFlawless && hasAnyFlawlessRemoteClient && !hostAlreadyHasMasteryFlag;
        }

        /// <summary>
        /// Three independent range tests, any one of which is enough. The first two compare squared
        /// distances: 16 means within 4 units of the door and 25 within 5 units of the altar. A
        /// negative input fails its own test, so an unknown distance can be passed as a negative
        /// number without widening the range. Example: door 20, altar 9, native -1 → accepted via
        /// the altar test.
        /// </summary>
        public static bool ShouldAcceptCrestOfferingRange(
            float doorSqrDistance,
            float altarSqrDistance,
            float nativeInteractDistance)
        {
            if (doorSqrDistance >= 0f && doorSqrDistance <= 16f) return true;
            if (altarSqrDistance >= 0f && altarSqrDistance <= 25f) return true;
            if (nativeInteractDistance >= 0f && nativeInteractDistance <= 4f) return true;
            return false;
        }

        /// <summary>
        /// Every blocker is a separate flag. The transition is allowed only for the host in an
        /// active session while no cryo lock, load or earlier pending transition exists, which
        /// prevents a second trigger stacking on one already in flight.
        /// </summary>
        public static bool CanHostTriggerHiddenFloorTransition(
            bool isHost,
            bool hasActiveSession,
            bool cryoLocked,
            bool alreadyLoading,
            bool transitionPending)
        {
            return isHost && hasActiveSession && !cryoLocked && !alreadyLoading && !transitionPending;
        }

        /// <summary>
        /// The stairs must be usable, already opened and not loading. The squared distance must lie
        /// in [0, maxSqrDistance] inclusive, and a negative distance is rejected rather than
        /// treated as close.
        /// </summary>
        public static bool ShouldTriggerRemoteStairsEntry(
            bool canTrigger,
            bool targetValidForUse,
            bool hasOpened,
            bool targetLoading,
            float sqrDistance,
            float maxSqrDistance)
        {
            return canTrigger && targetValidForUse && hasOpened && !targetLoading &&
                sqrDistance >= 0f && sqrDistance <= maxSqrDistance;
        }

        /// <summary>
        /// The pit must have exploded and the remote player must be alive, on the same floor and
        /// not already falling. The falling check stops a second trigger during one fall. Position
        /// is tested against an inclusive axis-aligned box, so a point exactly on an edge counts as
        /// inside.
        /// </summary>
        public static bool ShouldTriggerRemotePitEntry(
            bool canTrigger,
            bool pitExploded,
            bool sameFloor,
            bool remoteAlive,
            bool remoteFalling,
            float playerX,
            float playerY,
            float pitMinX,
            float pitMaxX,
            float pitMinY,
            float pitMaxY)
        {
            return canTrigger && pitExploded && sameFloor && remoteAlive && !remoteFalling &&
                playerX >= pitMinX && playerX <= pitMaxX &&
                playerY >= pitMinY && playerY <= pitMaxY;
        }

        /// <summary>
        /// The hole condition is an OR: an active hole, or a player who has never visited hell,
        /// both pass. The squared distance still has to be non-negative and within the inclusive
        /// maximum.
        /// </summary>
        public static bool ShouldTriggerRemoteHellEntry(
            bool canTrigger,
            bool holeActive,
            bool hasVisitedHellBefore,
            float sqrDistance,
            float maxSqrDistance)
        {
            return canTrigger && (holeActive || !hasVisitedHellBefore) &&
                sqrDistance >= 0f && sqrDistance <= maxSqrDistance;
        }

        /// <summary>
        /// Host-only and only for a target that has not been resolved yet, so a repeated wake
        /// signal for the same target returns false once it is resolved.
        /// </summary>
        public static bool ShouldWakeSleepingTargetOnHost(
            bool isHost,
            bool sessionActive,
            bool targetAlreadyResolved)
        {
            return isHost && sessionActive && !targetAlreadyResolved;
        }

        /// <summary>
        /// Secret walls are woken on the host only for a blank flagged as wall-breaking; clients
        /// and non-breaking blanks return false.
        /// </summary>
        public static bool ShouldWakeSecretWallsForHostBlank(
            bool isHost,
            bool sessionActive,
            bool breaksWalls)
        {
            return isHost && sessionActive && breaksWalls;
        }

        /// <summary>
        /// Grants the starting-gun credit on a client for the Dragun kill flag, but only if no
        /// other gun was fired. The per-floor credited flag keeps it to one award per floor.
        /// </summary>
        public static bool ShouldAwardClientStartingGunFlag(
            bool isClient,
            bool sessionActive,
            bool isDragunKillFlag,
            bool hasFiredNonStartingGun,
            bool alreadyCreditedOnFloor)
        {
            return isClient && sessionActive && isDragunKillFlag &&
                !hasFiredNonStartingGun && !alreadyCreditedOnFloor;
        }

        /// <summary>
        /// Same gate as the starting-gun rule, except that it requires a character that uses random
        /// guns instead of a no-other-gun history.
        /// </summary>
        public static bool ShouldAwardClientEnchantedGunAchievement(
            bool isClient,
            bool sessionActive,
            bool isDragunKillFlag,
            bool characterUsesRandomGuns,
            bool alreadyCreditedOnFloor)
        {
            return isClient && sessionActive && isDragunKillFlag &&
                characterUsesRandomGuns && !alreadyCreditedOnFloor;
        }

        /// <summary>
        /// Same Dragun-kill gate, requiring challenge mode to be active; the per-floor credited
        /// flag blocks a second award on that floor.
        /// </summary>
        public static bool ShouldAwardClientChallengeModeAchievement(
            bool isClient,
            bool sessionActive,
            bool isDragunKillFlag,
            bool challengeModeActive,
            bool alreadyCreditedOnFloor)
        {
            return isClient && sessionActive && isDragunKillFlag &&
                challengeModeActive && !alreadyCreditedOnFloor;
        }

        /// <summary>
        /// The shared hash is used only when a session is running and a wire session id exists;
        /// without an id the caller stays on its local path.
        /// </summary>
        public static bool ShouldUseSharedRatSolutionHash(bool sessionActive, bool hasWireSessionId)
        {
            return sessionActive && hasWireSessionId;
        }

        // Must stay byte-for-byte compatible with the Phase 1 host implementation
        // in EnsureRatActiveForFloor. This hash is part of the guest's guide path,
        // so moving it without an exact storage/lookup mirror silently breaks it.
        public static int ComputeSharedRatSolutionHash(byte[] wireSessionBytes)
        {
            // Null and empty input both return 0, so 0 also stands for "no session bytes" and
            // callers cannot tell it apart from a hash that happens to be 0.
            if (wireSessionBytes == null || wireSessionBytes.Length == 0)
                return 0;

            // unchecked lets the multiply wrap modulo 2^32 instead of throwing when overflow
            // checking is enabled for the build.
            unchecked
            {
                // These are the standard 32-bit FNV-1a offset basis and prime. XOR-then-multiply
                // per byte is the FNV-1a order, and swapping the two steps would give FNV-1 and a
                // different value.
                uint hash = 2166136261u;
                for (int i = 0; i < wireSessionBytes.Length; i++)
                {
                    hash ^= wireSessionBytes[i];
                    hash *= 16777619u;
                }
                // The cast keeps the 32 bits unchanged, so any hash with the top bit set comes
                // back as a negative int.
                return (int)hash;
            }
        }

        /// <summary>
        /// A teammate can activate the teleporter only when a living teammate is in the room. The
        /// room also has to be unsealed, free of active enemies and visible, and an already
        /// activated teleporter returns false.
        /// </summary>
        public static bool ShouldActivateTeleporterForTeammate(
            bool sessionActive,
            bool alreadyActivated,
            bool hasLivingTeammateInRoom,
            bool roomSealed,
            bool roomHasActiveEnemies,
            bool roomVisible)
        {
            return sessionActive && !alreadyActivated && hasLivingTeammateInRoom &&
                !roomSealed && !roomHasActiveEnemies && roomVisible;
        }

        /// <summary>
        /// Intercepts the water beam only on a client in a session and only when the beam carries
        /// the water damage type.
        /// </summary>
        public static bool ShouldInterceptClientDemonFaceWaterBeam(
            bool isClient,
            bool sessionActive,
            bool hasWaterDamageType)
        {
            return isClient && sessionActive && hasWaterDamageType;
        }

        /// <summary>
        /// Dragun-kill credit for a client that has an active companion. It uses the same per-floor
        /// credited flag as the other client Dragun awards.
        /// </summary>
        public static bool ShouldAwardClientCompanionSunlightSpearFlag(
            bool isClient,
            bool sessionActive,
            bool isDragunKillFlag,
            bool hasActiveCompanion,
            bool alreadyCreditedOnFloor)
        {
            return isClient && sessionActive && isDragunKillFlag &&
                hasActiveCompanion && !alreadyCreditedOnFloor;
        }

        /// <summary>
        /// Dragun-kill credit for a client holding the turtle item, again limited to once per floor
        /// by the credited flag.
        /// </summary>
        public static bool ShouldAwardClientDragunWithTurtleFlag(
            bool isClient,
            bool sessionActive,
            bool isDragunKillFlag,
            bool hasSuperSpaceTurtle,
            bool alreadyCreditedOnFloor)
        {
            return isClient && sessionActive && isDragunKillFlag &&
                hasSuperSpaceTurtle && !alreadyCreditedOnFloor;
        }

        /// <summary>
        /// Inclusive range of exactly five flag values, 5001 through 5005.
        /// </summary>
        public static bool IsSecretBulletManFlag(int flagValue)
        {
            return flagValue >= 5001 && flagValue <= 5005;
        }

        /// <summary>
        /// Returns the new count as a one-based index only when the count grew and now lies in
        /// 1..5, and 0 otherwise. Examples: 2 → 3 gives 3; 3 → 3 gives 0; 4 → 6 gives 0. If several
        /// unlocks arrive at once (1 → 3), only the latest index, 3, is reported.
        /// </summary>
        public static int SelectNewlyUnlockedSecretBulletManFlagIndex(
            int countBefore,
            int countAfter)
        {
            if (countAfter > countBefore && countAfter >= 1 && countAfter <= 5)
                return countAfter;
            return 0;
        }

        /// <summary>
        /// Accepts only the 1..5 range that SelectNewlyUnlockedSecretBulletManFlagIndex can return,
        /// so its "nothing new" result of 0 never publishes.
        /// </summary>
        public static bool ShouldPublishSparedSecretBulletMan(
            bool isHost,
            bool sessionActive,
            int newlyUnlockedIndex)
        {
            return isHost && sessionActive &&
                newlyUnlockedIndex >= 1 && newlyUnlockedIndex <= 5;
        }

        /// <summary>
        /// Redirects only while a session is active and a projectile is present; outside a session
        /// the collision is left alone.
        /// </summary>
        public static bool ShouldRedirectTorchBeamCollision(
            bool sessionActive,
            bool hasProjectile)
        {
            return sessionActive && hasProjectile;
        }

        /// <summary>
        /// Only projectiles mirrored from a remote peer are suppressed, and only during a session.
        /// </summary>
        public static bool ShouldSuppressRemoteMirrorCollision(
            bool sessionActive,
            bool isRemoteProjectile)
        {
            return sessionActive && isRemoteProjectile;
        }

        /// <summary>
        /// Having a chest sprite alone decides the skip; session state is not consulted.
        /// </summary>
        public static bool ShouldSkipMirrorStart(bool hasChestSprite)
        {
            return hasChestSprite;
        }

        /// <summary>
        /// The expected chest spot is 2 units below the mirror, and a request within 4 units of
        /// that spot (inclusive) passes. Example: mirror (10, 10), request (11, 7) → dx 1, dy 7 − 8
        /// = −1, squared sum 2 ≤ 16 → true.
        /// </summary>
        public static bool IsNearExpectedMirrorChestPosition(
            float mirrorX,
            float mirrorY,
            float requestX,
            float requestY)
        {
            const float MaxOffset = 4f;
            float dx = requestX - mirrorX;
            float dy = requestY - (mirrorY - 2f);
            return (dx * dx) + (dy * dy) <= MaxOffset * MaxOffset;
        }

        /// <summary>
        /// The retry runs only when a target key exists and no challenge mode is active, inside a
        /// session.
        /// </summary>
        public static bool ShouldRetrySleepingGunslingTarget(
            bool sessionActive,
            bool hasTargetKey,
            bool challengeModeIsNone)
        {
            return sessionActive && hasTargetKey && challengeModeIsNone;
        }

        /// <summary>
        /// Publishes only on a false-to-true transition of the flag measured around the event, so a
        /// flag that was already set is never republished.
        /// </summary>
        public static bool ShouldPublishBarrelFireplaceFlag(
            bool isHost,
            bool sessionActive,
            bool hadFlagBefore,
            bool hasFlagAfter)
        {
            return isHost && sessionActive && !hadFlagBefore && hasFlagAfter;
        }

        /// <summary>
        /// A request is sent only while the fire is still lit. The replay check stops the client
        /// from echoing a fireplace state that it is itself applying from the host.
        /// </summary>
        public static bool ShouldSendClientFireplaceExtinguishRequest(
            bool isClient,
            bool sessionActive,
            bool replayingFireplace,
            bool fireStillLit)
        {
            return isClient && sessionActive && !replayingFireplace && fireStillLit;
        }

        /// <summary>
        /// Host-side check: the direction byte must equal the expected code; any other byte is not
        /// this trap.
        /// </summary>
        public static bool IsFireplaceExtinguishTrapRequest(
            bool isHost,
            bool sessionActive,
            byte direction,
            byte expectedDirection)
        {
            return isHost && sessionActive && direction == expectedDirection;
        }

        /// <summary>
        /// The shop id must be positive and the shop not yet loaded, so Bello is woken at most once
        /// per load and never for an id of 0.
        /// </summary>
        public static bool ShouldWakeBelloForRemoteFiring(
            bool isHost,
            bool sessionActive,
            bool isFiring,
            int shopId,
            bool shopAlreadyLoaded)
        {
            return isHost && sessionActive && isFiring && shopId > 0 && !shopAlreadyLoaded;
        }

        /// <summary>
        /// Sends the fuse request only for an intact, closed chest whose fuse is live and not
        /// suppressed. A fuse that already timed out locally is not forwarded.
        /// </summary>
        public static bool ShouldSendClientChestFuseExtinguishRequest(
            bool isClient,
            bool sessionActive,
            bool chestBroken,
            bool chestOpen,
            bool preventFuse,
            bool hasExtantFuse,
            bool timedOutLocally)
        {
            return isClient && sessionActive && !chestBroken && !chestOpen &&
                !preventFuse && hasExtantFuse && !timedOutLocally;
        }

        /// <summary>
        /// Same exact-match rule as the fireplace request: host, session and direction equal to the
        /// expected code.
        /// </summary>
        public static bool IsChestFuseExtinguishTrapRequest(
            bool isHost,
            bool sessionActive,
            byte direction,
            byte expectedDirection)
        {
            return isHost && sessionActive && direction == expectedDirection;
        }

        /// <summary>
        /// A client kill is credited only for a newly applied enemy-kill stat while the player is
        /// alive. The player must also be riding a cart, either the native cart or one tracked by a
        /// positive local cart key.
        /// </summary>
        public static bool ShouldCreditClientMineCartKill(
            bool isClient,
            bool sessionActive,
            bool isEnemyKillStat,
            bool newlyApplied,
            bool playerAlive,
            bool inNativeCart,
            int localCartKey)
        {
            return isClient && sessionActive && isEnemyKillStat && newlyApplied &&
                playerAlive && (inNativeCart || localCartKey > 0);
        }

        /// <summary>
        /// The host counterpart covers only the passenger case. The host must not be in the native
        /// cart and must hold a positive local cart key, so a host in its own native cart is
        /// handled elsewhere.
        /// </summary>
        public static bool ShouldCreditHostPassengerMineCartKill(
            bool isHost,
            bool sessionActive,
            bool isEnemyKillStat,
            bool playerAlive,
            bool inNativeCart,
            int localCartKey)
        {
            return isHost && sessionActive && isEnemyKillStat && playerAlive &&
                !inNativeCart && localCartKey > 0;
        }

        /// <summary>
        /// Forwards the pose only for a flipped table that fell into a pit. It is skipped while a
        /// table-flip replay is running, to avoid re-forwarding what was just received.
        /// </summary>
        public static bool ShouldForwardTablePitFallPose(
            bool sessionActive,
            bool fellInPit,
            bool tableFlipped,
            bool replayingTableFlip)
        {
            return sessionActive && fellInPit && tableFlipped && !replayingTableFlip;
        }

        /// <summary>
        /// Broken or picked-up eggs never send, and neither does an egg whose state is currently
        /// being replayed.
        /// </summary>
        public static bool ShouldSendClientGungeonEggHatchRequest(
            bool isClient,
            bool sessionActive,
            bool replayingTrap,
            bool isBroken,
            bool isPickedUp)
        {
            return isClient && sessionActive && !replayingTrap && !isBroken && !isPickedUp;
        }

        /// <summary>
        /// Returns one of the two caller-supplied action bytes, or 0 for no trigger. Any gate
        /// failure returns 0 first. Fire on the egg's point takes precedence over a local player
        /// projectile, so an event that is both yields hatchAction.
        /// </summary>
        public static byte ClassifyClientGungeonEggTrigger(
            bool isClient,
            bool sessionActive,
            bool replayingTrap,
            bool enabled,
            bool isBroken,
            bool isPickedUp,
            bool pointOnFire,
            bool isLocalPlayerProjectile,
            byte hatchAction,
            byte shootAction)
        {
            if (!isClient || !sessionActive || replayingTrap || !enabled ||
                isBroken || isPickedUp)
                return 0;
            if (pointOnFire)
                return hatchAction;
            if (isLocalPlayerProjectile)
                return shootAction;
            return 0;
        }

        /// <summary>
        /// Maps a received direction byte to 1 for hatch, 2 for shoot and 0 for anything else.
        /// Hatch is checked first, so if both codes were equal the result would always be 1.
        /// </summary>
        public static int ClassifyHostGungeonEggTrapAction(
            bool isHost,
            bool sessionActive,
            byte direction,
            byte hatchAction,
            byte shootAction)
        {
            if (!isHost || !sessionActive)
                return 0;
            if (direction == hatchAction)
                return 1;
            if (direction == shootAction)
                return 2;
            return 0;
        }

        // The Mimic prefire achievement uses the same metadata path as the
        // observed boss kills. Only the Throne-ID reward is promoted here; the
        // original ID 50 must keep using the existing Cardboard-page path.
        public static bool IsAdditionalSharedBossAchievement(
            int rawAchievementId,
            int prefireOnMimicId)
        {
            // Plain equality against the caller-supplied id; every other raw id, including the one
            // named above, returns false here.
            return rawAchievementId == prefireOnMimicId;
        }

        /// <summary>
        /// Needs a before-and-after pair: the mimic had to be eligible before the event and
        /// transformed after it. A mimic already transformed beforehand therefore does not publish.
        /// </summary>
        public static bool ShouldPublishMimicPrefireAchievement(
            bool isHost,
            bool sessionActive,
            bool eligibleBefore,
            bool transformedAfter)
        {
            return isHost && sessionActive && eligibleBefore && transformedAfter;
        }

        public static bool ShouldPublishPedestalMimicUnlockFlag(
            bool isHost,
            bool sessionActive,
            bool hasFlagAfter)
        {
            // Clients do not choose Mimic transformation state; a non-host Mimic
            // trap can never make the host eligible. The host's ordinary PlayerStats
            // delta remains the sole writer.
            return isHost && sessionActive && hasFlagAfter;
        }

        /// <summary>
        /// Syncs only when the chest was eligible before and changed after. It is skipped during
        /// both trap replays and environment replays, so replayed state is not sent back out.
        /// </summary>
        public static bool ShouldSyncChestStateTrap(
            bool sessionActive,
            bool replayingTrap,
            bool replayingEnvironment,
            bool eligibleBefore,
            bool changedAfter)
        {
            return sessionActive && !replayingTrap && !replayingEnvironment &&
                eligibleBefore && changedAfter;
        }

        /// <summary>
        /// Classifies a received direction as 1 unlock, 2 break lock, 3 reveal rainbow, or 0. The
        /// checks run in that order, so colliding codes resolve to the earliest match. The role and
        /// session gate returns 0 before any comparison.
        /// </summary>
        public static int ClassifyChestStateTrapAction(
            bool activeRole,
            bool sessionActive,
            byte direction,
            byte unlockAction,
            byte breakLockAction,
            byte revealRainbowAction)
        {
            if (!activeRole || !sessionActive)
                return 0;
            if (direction == unlockAction)
                return 1;
            if (direction == breakLockAction)
                return 2;
            if (direction == revealRainbowAction)
                return 3;
            return 0;
        }

        /// <summary>
        /// The host rejects a remote open request for a chest whose lock is broken; clients never
        /// reject through this rule.
        /// </summary>
        public static bool ShouldRejectRemoteLockBrokenChestOpen(
            bool isHost,
            bool sessionActive,
            bool chestLockBroken)
        {
            return isHost && sessionActive && chestLockBroken;
        }

        /// <summary>
        /// Needs a locked-to-unlocked transition caused by a key bullet. When the key projectile
        /// modifier is present it returns false, and changes made while door state is being applied
        /// are not re-synced.
        /// </summary>
        public static bool ShouldSyncKeyBulletDoorUnlock(
            bool sessionActive,
            bool applyingDoorState,
            bool wasLockedBefore,
            bool unlockedAfter,
            bool hasKeyBullet,
            bool hasKeyProjModifier)
        {
            return sessionActive && !applyingDoorState && wasLockedBefore &&
                unlockedAfter && hasKeyBullet && !hasKeyProjModifier;
        }

        // Door-relative Wall Mimic wake volumes. Attempt 7 proved that plain
        // distance triggers on natural/replayed opens, not the two open methods,
        // and that every task in one LateUpdate frame therefore shares one door
        // snapshot. Centres and AABBs are copied from Verified 14's approved
        // natural L/R/U/D style forecasts. The local host's exact CardinalDir is
        // authoritative; these relative boxes merely mirror that enum.
        public static bool TryGetWallMimicWakeBounds(
            float originX,
            float originY,
            int cardinalDirection,
            out float minX,
            out float minY,
            out float maxX,
            out float maxY)
        {
            // All four outputs start at the origin, giving a zero-size box. Each branch moves only
            // the edges that differ from the origin. An unknown direction returns false with that
            // zero-size box still in the outputs.
            minX = originX;
            minY = originY;
            maxX = originX;
            maxY = originY;

            // CardinalDir order is North=0, East=1, South=2, West=3. Each
            // extent is axis-tight around its door-relative centre; no separate
            // opposite-side allowance exists to create arm's-length wakes.
            if (cardinalDirection == 0) // North, relative centre (0,2)
            {
                // North box: x from origin to origin+2, y from origin+1 to origin+3.
                minY = originY + 1f;
                maxX = originX + 2f;
                maxY = originY + 3f;
                return true;
            }
            if (cardinalDirection == 1) // East, relative centre (1,1.75)
            {
                // East box: x from origin+1 to origin+2.5, y from origin to origin+2.
                minX = originX + 1f;
                maxX = originX + 2.5f;
                maxY = originY + 2f;
                return true;
            }
            if (cardinalDirection == 2) // South, relative centre (0,-0.75)
            {
                // South box: x from origin to origin+2, y from origin−1.5 to origin.
                minY = originY + -1.5f;
                maxX = originX + 2f;
                return true;
            }
            if (cardinalDirection == 3) // West, relative centre (-1,1.75)
            {
                // West box: x from origin−1.5 to origin, y from origin to origin+2.
                minX = originX + -1.5f;
                maxY = originY + 2f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inclusive on all four edges, so a point exactly on the boundary is inside.
        /// </summary>
        public static bool IsPointInsideWallMimicWakeBox(
            float x,
            float y,
            float minX,
            float minY,
            float maxX,
            float maxY)
        {
            return x >= minX && x <= maxX &&
                y >= minY && y <= maxY;
        }

        /// <summary>
        /// Host-only wake for a hidden wall mimic when no mimic ring is active. The peer must be
        /// alive on the floor and inside the box from TryGetWallMimicWakeBounds. The box test is
        /// evaluated last, so it only runs once every flag passes.
        /// </summary>
        public static bool ShouldWakeWallMimicForRemotePeer(
            bool isHost,
            bool sessionActive,
            bool isHidden,
            bool mimicRingActive,
            bool peerAliveOnFloor,
            float peerX,
            float peerY,
            float minX,
            float minY,
            float maxX,
            float maxY)
        {
            return isHost && sessionActive && isHidden && !mimicRingActive &&
                peerAliveOnFloor && IsPointInsideWallMimicWakeBox(
                    peerX, peerY, minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Exact, case-sensitive comparison against six type names. Null, a namespace-qualified
        /// name or any other spelling returns false.
        /// </summary>
        public static bool IsSharedTeamPassiveFlagTypeName(string typeName)
        {
            return typeName == "MimicRingItem" ||
                typeName == "MimicToothNecklaceItem" ||
                typeName == "ChestBrokenImprovementItem" ||
                typeName == "BattleStandardItem" ||
                typeName == "CorpseExplodeActiveItem" ||
                typeName == "RingOfResourcefulRatItem";
        }

        public static bool EquipTextContainsPickupId(string equipText, int pickupId)
        {
            // A null or empty list and a non-positive id both return false before any parsing.
            if (string.IsNullOrEmpty(equipText) || pickupId <= 0)
                return false;

            // Splits the text on commas. Each segment may have whitespace around one unsigned
            // decimal number. Example: "12, 34 ,x5,56" with id 56 reads 12, then 34, rejects "x5"
            // and matches 56.
            int length = equipText.Length;
            int cursor = 0;
            while (cursor < length)
            {
                // Skips commas and whitespace between segments, so empty or blank segments such as
                // ",,  ," are ignored rather than read as 0.
                while (cursor < length &&
                       (equipText[cursor] == ',' || char.IsWhiteSpace(equipText[cursor])))
                    cursor++;
                if (cursor >= length)
                    break;

                int parsed = 0;
                bool hadDigit = false;
                bool overflow = false;
                // Reads one segment up to the next comma. Digits accumulate into parsed, and the
                // first whitespace or other character ends the digit run.
                while (cursor < length && equipText[cursor] != ',')
                {
                    char ch = equipText[cursor++];
                    if (ch >= '0' && ch <= '9')
                    {
                        hadDigit = true;
                        if (!overflow)
                        {
                            int digit = ch - '0';
                            // Tests whether parsed * 10 + digit would exceed int.MaxValue before
                            // doing it. Example: parsed 214748364 with digit 8 gives (2147483647 −
                            // 8) / 10 = 214748363, which is smaller, so overflow is set. With
                            // digit 7 the limit is 214748364, giving 2147483647.
                            if (parsed > (int.MaxValue - digit) / 10)
                                overflow = true;
                            else
                                parsed = (parsed * 10) + digit;
                        }
                    }
                    else if (char.IsWhiteSpace(ch))
                    {
                        // Only whitespace may follow the number inside a segment.
                        while (cursor < length && equipText[cursor] != ',')
                        {
                            // After the number, any non-whitespace before the next comma
                            // invalidates the whole segment. For example "12 3" matches neither 12
                            // nor 3.
                            if (!char.IsWhiteSpace(equipText[cursor]))
                                hadDigit = false;
                            cursor++;
                        }
                        break;
                    }
                    else
                    {
                        // Preserve the original parser's rule: one malformed
                        // segment cannot corrupt the rest of an otherwise valid
                        // equipment list.
                        hadDigit = false;
                        // A sign, letter or other symbol marks the segment invalid by clearing
                        // hadDigit and setting overflow. Parsing then resumes at the next comma,
                        // so "-5" or "5a" never matches.
                        overflow = true;
                        while (cursor < length && equipText[cursor] != ',')
                            cursor++;
                        break;
                    }
                }

                // A segment counts only if it held at least one digit, did not overflow and was
                // not invalidated. The first matching segment ends the search.
                if (hadDigit && !overflow && parsed == pickupId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Can only raise the flag. It applies when the local check said false, the passive is one
        /// of the shared kinds and some connected remote holds it. A local true is never
        /// overridden, and nothing changes while the dungeon is generating.
        /// </summary>
        public static bool ShouldOverrideTeamPassiveFlag(
            bool sessionActive,
            bool isGenerating,
            bool localResult,
            bool isSupportedSharedPassive,
            bool anyConnectedRemoteHolds)
        {
            return sessionActive && !isGenerating && !localResult &&
                isSupportedSharedPassive && anyConnectedRemoteHolds;
        }

        /// <summary>
        /// Re-evaluates chests on the host only when a remote first gains the passive (false
        /// before, true now). It is skipped during generation.
        /// </summary>
        public static bool ShouldReevaluateChestsForRemoteMimicPassive(
            bool isHost,
            bool sessionActive,
            bool isGenerating,
            bool heldBefore,
            bool heldNow)
        {
            return isHost && sessionActive && !isGenerating &&
                !heldBefore && heldNow;
        }

        /// <summary>
        /// Applies only when vanilla logic would already steal and the peer is alive on this floor.
        /// Being within 10 units (squared distance under 100) or in the same room blocks outright.
        /// Otherwise a connected room blocks only after an earlier theft attempt and never for the
        /// television. Example: squared distance 144, connected room, 0 prior attempts → false.
        /// </summary>
        public static bool ShouldBlockRatTheftForRemotePeer(
            bool sessionActive,
            bool vanillaWouldSteal,
            bool peerAliveOnFloor,
            float sqrDistanceToPeer,
            bool peerInSameRoom,
            bool peerInConnectedRoom,
            int priorTheftAttempts,
            bool isTelevision)
        {
            if (!sessionActive || !vanillaWouldSteal || !peerAliveOnFloor)
                return false;
            if (sqrDistanceToPeer < 100f || peerInSameRoom)
                return true;
            return !isTelevision && priorTheftAttempts > 0 && peerInConnectedRoom;
        }

        public static bool ShouldKeepHostileOrRefusingBelloInRoom(
            bool isHost,
            bool sessionActive,
            int belloStateValue,
            bool hostAliveInRoom,
            bool anyRemoteAliveInRoom)
        {
            // Merchant.ShopState.Angry = 2, Refusing = 6. These retain the
            // native room reference only while the host has left and a remote
            // player is still alive in the room.
            return isHost && sessionActive &&
                (belloStateValue == 2 || belloStateValue == 6) &&
                !hostAliveInRoom && anyRemoteAliveInRoom;
        }

        /// <summary>
        /// Prevents the fairy's lonely self-removal on the host once the pot check has run and the
        /// body is enabled. This happens only while some remote player is alive in the fairy room.
        /// </summary>
        public static bool ShouldPreventPotFairyLonelySuicide(
            bool isHost,
            bool sessionActive,
            bool hasDonePotCheck,
            bool bodyEnabled,
            bool anyRemoteAliveInFairyRoom)
        {
            return isHost && sessionActive && hasDonePotCheck &&
                bodyEnabled && anyRemoteAliveInFairyRoom;
        }

        /// <summary>
        /// Entry needs a session and a local player who has not already qualified. The team's
        /// summed curse must reach the requirement, or a teammate must be in the black market.
        /// Example: required 10, team total 7, teammate in black market → true.
        /// </summary>
        public static bool ShouldAllowCoopDemonFaceEntry(
            bool sessionActive,
            bool localAlreadyQualified,
            float teamTotalCurse,
            float requiredCurse,
            bool teammateInBlackMarket)
        {
            return sessionActive && !localAlreadyQualified &&
                (teamTotalCurse >= requiredCurse || teammateInBlackMarket);
        }

        /// <summary>
        /// Fires the chest-broken mimic trigger on a client at most once. The enemy must be a
        /// mimic, a primary player must exist and a listener must be attached.
        /// </summary>
        public static bool ShouldTriggerClientMimicOnChestBroken(
            bool isClient,
            bool sessionActive,
            bool isMimicEnemy,
            bool hasPrimaryPlayer,
            bool hasOnChestBrokenListener,
            bool alreadyTriggered)
        {
            return isClient && sessionActive && isMimicEnemy && hasPrimaryPlayer &&
                hasOnChestBrokenListener && !alreadyTriggered;
        }

        // Keep the sleeping padlock as a distinct object-state fact family:
        // the generic SpeculativeRigidbody snapshot remains movement-only,
        // while every client already applies a synchronised boolean before
        // testing the lock instance. A direct ETG.Chest may receive the same
        // relation from the completed-environment fallback; the GUID prevents
        // the host from serialising the same opening twice.
        public static bool ShouldIncludeSleepingDoorInSnapshot(
            bool isHost,
            bool sessionActive,
            bool isSceneObject,
            bool isLocked,
            bool lockIsBusted,
            bool alreadyIncluded)
        {
            // A locked or busted-lock scene object qualifies. The alreadyIncluded flag prevents
            // serialising the same door twice in one snapshot.
            return isHost && sessionActive && isSceneObject &&
                (isLocked || lockIsBusted) && !alreadyIncluded;
        }

        /// <summary>
        /// Callbacks fire only for a pending request whose applied damage is positive and whose
        /// reported values are finite. The dispatched flag stops a second dispatch for the same
        /// confirmation.
        /// </summary>
        public static bool ShouldDispatchClientConfirmedHitCallbacks(
            bool isClient,
            bool sessionActive,
            bool hasPendingRequest,
            float appliedDamage,
            bool appliedFinite,
            bool remainingFinite,
            bool alreadyDispatched)
        {
            return isClient && sessionActive && hasPendingRequest &&
                appliedDamage > 0f && appliedFinite && remainingFinite && !alreadyDispatched;
        }

        /// <summary>
        /// Session and role are not checked here; a target health component and a listener are all
        /// that is needed.
        /// </summary>
        public static bool ShouldInvokeClientAnyEnemyDamagedCallback(
            bool hasTargetHealthHaver,
            bool hasListener)
        {
            return hasTargetHealthHaver && hasListener;
        }

        /// <summary>
        /// Returns how many gun swaps one damage event causes and updates the running damage
        /// threshold. A fatal hit restarts the threshold at 200. Characters without random guns get
        /// 0 swaps, but the threshold is still written.
        /// </summary>
        public static int CountClientBlessedRunGunSwaps(
            bool characterUsesRandomGuns,
            bool fatal,
            int enemiesKilledAfter,
            float thresholdBefore,
            float appliedDamage,
            out float thresholdAfter)
        {
            thresholdAfter = fatal ? 200f : thresholdBefore;
            if (!characterUsesRandomGuns)
                return 0;

            const float DamagePerKill = 3f;
            // A kill on a kill count divisible by 5 adds one swap. This includes a count of 0,
            // since 0 % 5 == 0.
            int swaps = fatal && enemiesKilledAfter % 5 == 0 ? 1 : 0;
            // Each hit spends at least 3 points of threshold even for tiny damage. Example:
            // non-fatal hit of 1 on threshold 2 → 2 − 3 = −1, reset to 200, 1 swap. A fatal hit of
            // over 200 damage on a fifth kill yields 2 swaps, the maximum per call.
            thresholdAfter -= Math.Max(appliedDamage, DamagePerKill);
            if (thresholdAfter < 0f)
            {
                thresholdAfter = 200f;
                swaps++;
            }
            return swaps;
        }

        // A client that accidentally signals an unsynchronised timeslow must
        // not create a purely local projectile-only bullet-time effect.
        public static bool ShouldSuppressUnsyncedItemTimeSlow(bool sessionActive)
        {
            return sessionActive;
        }

        /// <summary>
        /// Syncs a rack use only when a rack object exists and the use is not itself a replay.
        /// </summary>
        public static bool ShouldSyncMagazineRackUse(
            bool sessionActive,
            bool replayingTrap,
            bool hasRackObject)
        {
            return sessionActive && !replayingTrap && hasRackObject;
        }

        /// <summary>
        /// Unlike the host-only checks, this takes a generic active-role flag, so the caller
        /// decides which side is allowed to accept the action.
        /// </summary>
        public static bool IsMagazineRackTrapAction(
            bool activeRole,
            bool sessionActive,
            byte direction,
            byte expectedAction)
        {
            return activeRole && sessionActive && direction == expectedAction;
        }

        /// <summary>
        /// The client replays a rack action once. It ignores its own echoed message and any action
        /// already replayed.
        /// </summary>
        public static bool ShouldReplayMagazineRackTrap(
            bool isClient,
            bool sessionActive,
            byte direction,
            byte expectedAction,
            bool isLocalEcho,
            bool alreadyReplayed)
        {
            return isClient && sessionActive && direction == expectedAction &&
                !isLocalEcho && !alreadyReplayed;
        }

        /// <summary>
        /// Forwards the bomb companion app use only when a user is attached.
        /// </summary>
        public static bool ShouldSendClientBombCompanionAppRequest(
            bool isClient,
            bool sessionActive,
            bool hasUser)
        {
            return isClient && sessionActive && hasUser;
        }

        /// <summary>
        /// Host-side exact-code check for the bomb companion app request.
        /// </summary>
        public static bool IsBombCompanionAppTrapRequest(
            bool isHost,
            bool sessionActive,
            byte direction,
            byte expectedAction)
        {
            return isHost && sessionActive && direction == expectedAction;
        }

        /// <summary>
        /// Forwards an iron coin use only when a user is attached.
        /// </summary>
        public static bool ShouldSendClientIronCoinRequest(
            bool isClient,
            bool sessionActive,
            bool hasUser)
        {
            return isClient && sessionActive && hasUser;
        }

        /// <summary>
        /// Host-side exact-code check for the iron coin request.
        /// </summary>
        public static bool IsIronCoinTrapRequest(
            bool isHost,
            bool sessionActive,
            byte direction,
            byte expectedAction)
        {
            return isHost && sessionActive && direction == expectedAction;
        }

        /// <summary>
        /// The client rolls locally and sends only on a hit: a positive chance and a roll strictly
        /// below it. Example: chance 0.1, roll 0.05 → send; roll 0.1 → no send.
        /// </summary>
        public static bool ShouldSendClientYellowChamberRequest(
            bool isClient,
            bool sessionActive,
            bool hasValidRoom,
            float rollValue,
            float chanceToHappen)
        {
            return isClient && sessionActive && hasValidRoom &&
                chanceToHappen > 0f && rollValue < chanceToHappen;
        }

        /// <summary>
        /// Accepts the yellow chamber action only on the authoritative host with a matching code.
        /// </summary>
        public static bool IsYellowChamberTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction;
        }

        /// <summary>
        /// A living enemy is eaten when it has no parent room or its room has no room-clear enemies
        /// left (count ≤ 0). Dead enemies never qualify.
        /// </summary>
        public static bool ShouldEatRemoteYellowChamberEnemy(
            bool enemyAlive,
            bool hasParentRoom,
            int remainingRoomClearEnemies)
        {
            return enemyAlive && (!hasParentRoom || remainingRoomClearEnemies <= 0);
        }

        /// <summary>
        /// Needs a client with positive room damage and a local room. While the result is below its
        /// maximum, it always sends. At the maximum it sends only if the item also reacts to armor
        /// loss.
        /// </summary>
        public static bool ShouldSendClientOnDamagedRoomDamage(
            bool isClient,
            bool sessionActive,
            bool doesDamageToEnemiesInRoom,
            float damageToEnemiesInRoom,
            float resultValue,
            float maxValue,
            bool doesEffectOnArmorLoss,
            bool hasLocalRoom)
        {
            if (!isClient || !sessionActive || !doesDamageToEnemiesInRoom ||
                damageToEnemiesInRoom <= 0f || !hasLocalRoom)
                return false;
            if (resultValue < maxValue)
                return true;
            return doesEffectOnArmorLoss;
        }

        /// <summary>
        /// Every numeric input must be strictly positive. A zero radius, zero DPS or a paused frame
        /// (deltaTime 0) disables the proxy for that frame.
        /// </summary>
        public static bool ShouldRunClientAuraProxy(
            bool isClient,
            bool sessionActive,
            bool hasLocalRoom,
            float auraRadius,
            float damagePerSecond,
            float deltaTime)
        {
            return isClient && sessionActive && hasLocalRoom &&
                auraRadius > 0f && damagePerSecond > 0f && deltaTime > 0f;
        }

        /// <summary>
        /// Damage for one frame at a given distance. Invalid inputs and targets at or beyond the
        /// radius give 0. With falloff, damage scales linearly from full at the centre to 0 at the
        /// edge. Example: DPS 10, dt 0.02, distance 1, radius 4 → 0.2 × 0.75 = 0.15.
        /// </summary>
        public static float ComputeAuraFrameDamage(
            float damagePerSecond,
            float deltaTime,
            float distance,
            float radius,
            bool fallsOffInRadius)
        {
            if (damagePerSecond <= 0f || deltaTime <= 0f || radius <= 0f ||
                distance < 0f || distance >= radius)
                return 0f;

            float damage = damagePerSecond * deltaTime;
            return fallsOffInRadius ? damage * (1f - (distance / radius)) : damage;
        }

        /// <summary>
        /// Flushes immediately once the accumulated damage reaches instantThreshold. Otherwise it
        /// flushes after intervalSeconds, provided at least minIntervalDamage has built up.
        /// Example: threshold 5, interval 0.5, minimum 1; accumulated 1.2 after 0.6 s → flush; 0.8
        /// after 0.6 s → hold.
        /// </summary>
        public static bool ShouldFlushAuraAccumulatedDamage(
            float accumulatedDamage,
            float elapsedSinceFlush,
            float instantThreshold,
            float intervalSeconds,
            float minIntervalDamage)
        {
            return accumulatedDamage >= instantThreshold ||
                (elapsedSinceFlush >= intervalSeconds &&
                accumulatedDamage >= minIntervalDamage);
        }

        /// <summary>
        /// Sends the stun request only when the table actually stuns enemies and a local room
        /// exists.
        /// </summary>
        public static bool ShouldSendClientTableTechStunRequest(
            bool isClient,
            bool sessionActive,
            bool tableStunsEnemies,
            bool hasLocalRoom)
        {
            return isClient && sessionActive && tableStunsEnemies && hasLocalRoom;
        }

        /// <summary>
        /// Host-side exact-code check for the table stun.
        /// </summary>
        public static bool IsTableTechStunTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction;
        }

        public static bool ShouldSendClientTableTechHeatRequest(
            bool isClient,
            bool sessionActive,
            bool tableHeat,
            bool hasTable,
            bool isLocalOwner)
        {
            // Table Tech is client-owned. The host never flips the table
            // through this path; it only replays the owner's deterministic
            // burn phase, which the tabled enemy can apply locally too.
            return isClient && sessionActive && tableHeat && hasTable && isLocalOwner;
        }

        /// <summary>
        /// hasSynergy is written even when the request is rejected, so callers must check the
        /// return value before using it. Both the base and synergy codes are accepted.
        /// </summary>
        public static bool IsTableTechHeatTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte baseAction,
            byte synergyAction,
            out bool hasSynergy)
        {
            hasSynergy = action == synergyAction;
            return isAuthoritativeHost && sessionActive &&
                (action == baseAction || action == synergyAction);
        }

        /// <summary>
        /// Sends the chaff request only when a transform exists to read a position from.
        /// </summary>
        public static bool ShouldSendClientChaffGrenadeRequest(
            bool isClient,
            bool sessionActive,
            bool hasTransform)
        {
            return isClient && sessionActive && hasTransform;
        }

        /// <summary>
        /// Host-side exact-code check for the chaff grenade.
        /// </summary>
        public static bool IsChaffGrenadeTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction;
        }

        /// <summary>
        /// Lets a client use the bottle on an enemy soul only when a replica enemy is in the room
        /// to act on.
        /// </summary>
        public static bool ShouldAllowClientEmptyBottleSoulUse(
            bool isClient,
            bool sessionActive,
            bool isEnemySoulContent,
            bool hasReplicaEnemyInRoom)
        {
            return isClient && sessionActive && isEnemySoulContent && hasReplicaEnemyInRoom;
        }

        /// <summary>
        /// Sends soul damage only for enemy-soul content with positive damage and a local room.
        /// </summary>
        public static bool ShouldSendClientEmptyBottleSoulDamage(
            bool isClient,
            bool sessionActive,
            bool isEnemySoulContent,
            float soulDamage,
            bool hasLocalRoom)
        {
            return isClient && sessionActive && isEnemySoulContent && soulDamage > 0f && hasLocalRoom;
        }

        /// <summary>
        /// Falls back to the boss room only when there is no exit room and no Lich enemy, and a
        /// boss room exists.
        /// </summary>
        public static bool ShouldUseSenseOfDirectionBossFallback(
            bool isClient,
            bool sessionActive,
            bool hasExitRoom,
            bool hasLichEnemy,
            bool hasBossRoom)
        {
            return isClient && sessionActive && !hasExitRoom && !hasLichEnemy && hasBossRoom;
        }

        /// <summary>
        /// Sends the key request only when the client has a local room to apply it to.
        /// </summary>
        public static bool ShouldSendClientBracketKeyRequest(
            bool isClient,
            bool sessionActive,
            bool hasLocalRoom)
        {
            return isClient && sessionActive && hasLocalRoom;
        }

        /// <summary>
        /// Host-side exact-code check for the bracket key.
        /// </summary>
        public static bool IsBracketKeyTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction;
        }

        /// <summary>
        /// Reinforcements are cleared only when the item prevents them and the room is not a boss
        /// room; boss rooms keep theirs.
        /// </summary>
        public static bool ShouldClearReinforcementsForBracketKey(
            bool preventsReinforcements,
            bool isBossRoom)
        {
            return preventsReinforcements && !isBossRoom;
        }

        /// <summary>
        /// Sends a charm request only when the item charms and a local room exists.
        /// </summary>
        public static bool ShouldSendClientRadialCharmRequest(
            bool isClient,
            bool sessionActive,
            bool doCharm,
            bool hasLocalRoom)
        {
            return isClient && sessionActive && doCharm && hasLocalRoom;
        }

        /// <summary>
        /// Host-side exact-code check for the radial charm.
        /// </summary>
        public static bool IsRadialCharmTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction;
        }

        /// <summary>
        /// Sends the shrink request only when a local room exists.
        /// </summary>
        public static bool ShouldSendClientShrinkEnemiesRequest(
            bool isClient,
            bool sessionActive,
            bool hasLocalRoom)
        {
            return isClient && sessionActive && hasLocalRoom;
        }

        /// <summary>
        /// Host-side exact-code check for the shrink request.
        /// </summary>
        public static bool IsShrinkEnemiesTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction;
        }

        /// <summary>
        /// Allows the use only for items that require enemies in the room, and only when a replica
        /// enemy is present. It also returns false when the invulnerable-cigarettes block applies.
        /// </summary>
        public static bool ShouldAllowClientSpawnObjectWithEnemiesUse(
            bool isClient,
            bool sessionActive,
            bool requireEnemiesInRoom,
            bool blockedByInvulnerableCigarettes,
            bool hasReplicaEnemyInRoom)
        {
            return isClient && sessionActive && requireEnemiesInRoom &&
                !blockedByInvulnerableCigarettes && hasReplicaEnemyInRoom;
        }

        /// <summary>
        /// A client may use a summon only when a room-clear replica is in its room.
        /// </summary>
        public static bool ShouldAllowClientActiveSummonUse(
            bool isClient,
            bool sessionActive,
            bool hasRoomClearReplicaInRoom)
        {
            return isClient && sessionActive && hasRoomClearReplicaInRoom;
        }

        /// <summary>
        /// The summon keeps running while the owner has a room, a room-clear replica remains and
        /// elapsed time is strictly less than the lifespan.
        /// </summary>
        public static bool ShouldContinueClientActiveSummonLifespan(
            bool hasOwnerRoom,
            bool hasRoomClearReplicaInRoom,
            float elapsed,
            float lifespan)
        {
            return hasOwnerRoom && hasRoomClearReplicaInRoom && elapsed < lifespan;
        }

        /// <summary>
        /// Overrides boss sight only for a client not yet seen that currently has line of sight.
        /// </summary>
        public static bool ShouldOverrideClientCardboardBossSight(
            bool isClient,
            bool sessionActive,
            bool alreadySeenByBoss,
            bool hasBossLineOfSight)
        {
            return isClient && sessionActive && !alreadySeenByBoss && hasBossLineOfSight;
        }

        /// <summary>
        /// Returns the ratio to multiply into the currently applied factor so that the result
        /// becomes the desired factor. It also outputs the new applied value. Any factor outside
        /// (0.05, 1] is treated as 1. That keeps the divisor at least 0.05 and lets an invalid
        /// desired value undo a previous reduction.
        /// </summary>
        public static float ComputeRemoteMultiplierDelta(
            float desiredRemoteFactor,
            float appliedRemoteFactor,
            out float nextAppliedFactor)
        {
            const float KeepFactor = 0.05f;
            float desired = desiredRemoteFactor > KeepFactor && desiredRemoteFactor <= 1f
                ? desiredRemoteFactor
                : 1f;
            float applied = appliedRemoteFactor > KeepFactor && appliedRemoteFactor <= 1f
                ? appliedRemoteFactor
                : 1f;
            // A difference under 0.0001 counts as no change, giving ratio 1. Otherwise, example:
            // applied 0.5, desired 0.25 → returns 0.5, next 0.25. Applied 0.5, desired 0 → desired
            // treated as 1 → returns 2, next 1.
            if (Math.Abs(desired - applied) < 0.0001f)
            {
                nextAppliedFactor = applied;
                return 1f;
            }

            nextAppliedFactor = desired;
            return desired / applied;
        }

        // Correct final magnitude for former multipliers that were exchanged as
        // a count but multiplied successive enemies in vanilla. Four is the
        // practical cap in a four-player slot set.
        public static float ComputeStackedReductionFactor(int remoteCount, float percentageReduction)
        {
            const int MaximumPlayers = 4;
            // No remotes or a non-positive reduction means no change, giving 1.
            if (remoteCount <= 0 || percentageReduction <= 0f)
                return 1f;

            float reductionFactor = 1f - percentageReduction;
            // The per-remote factor is kept in [0.1, 1], so a reduction of 95% still leaves 10%
            // per step.
            if (reductionFactor < 0.1f) reductionFactor = 0.1f;
            if (reductionFactor > 1f) reductionFactor = 1f;

            // Multiplies the factor once per remote, capped at four. Example: 2 remotes at 0.25 →
            // 0.75 × 0.75 = 0.5625. 6 remotes at 0.5 → 0.5⁴ = 0.0625.
            int boundedCount = remoteCount > MaximumPlayers ? MaximumPlayers : remoteCount;
            float result = 1f;
            for (int i = 0; i < boundedCount; i++)
                result *= reductionFactor;
            return result;
        }

        /// <summary>
        /// Also rate-limited: the time since the last send must be at least minIntervalSeconds. A
        /// matching uncharmed replica must exist so the host has something to charm.
        /// </summary>
        public static bool ShouldSendClientCatThroneCharmRequest(
            bool isClient,
            bool sessionActive,
            bool isCatThrone,
            bool hasTrueCatKingSynergy,
            bool hasMatchingUncharmedReplica,
            float elapsedSinceLastSend,
            float minIntervalSeconds)
        {
            return isClient && sessionActive && isCatThrone && hasTrueCatKingSynergy &&
                hasMatchingUncharmedReplica && elapsedSinceLastSend >= minIntervalSeconds;
        }

        /// <summary>
        /// Host-side exact-code check for the cat throne charm.
        /// </summary>
        public static bool IsCatThroneCharmTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction;
        }

        /// <summary>
        /// Sends only reload-triggered aura uses by the local owner with the synergy and a positive
        /// gun pickup id.
        /// </summary>
        public static bool ShouldSendClientAuraSynergyRequest(
            bool isClient,
            bool sessionActive,
            bool triggeredOnReload,
            bool hasRequiredSynergy,
            bool isLocalOwner,
            int gunPickupId)
        {
            return isClient && sessionActive && triggeredOnReload && hasRequiredSynergy &&
                isLocalOwner && gunPickupId > 0;
        }

        /// <summary>
        /// Host acceptance also requires a positive gun pickup id, matching the sender's own
        /// requirement.
        /// </summary>
        public static bool IsAuraSynergyTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int gunPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && gunPickupId > 0;
        }

        /// <summary>
        /// Sends the barrage only when a replica enemy is in the room and the gun id is positive.
        /// </summary>
        public static bool ShouldSendClientBarrageSynergyRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasReplicaEnemyInRoom,
            int gunPickupId)
        {
            return isClient && sessionActive && isLocalOwner && hasReplicaEnemyInRoom &&
                gunPickupId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive gun id.
        /// </summary>
        public static bool IsBarrageSynergyTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int gunPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && gunPickupId > 0;
        }

        /// <summary>
        /// The cooldown must have run out (≤ 0) unless the Downerwell synergy is present, which
        /// bypasses it. The item id must be positive.
        /// </summary>
        public static bool ShouldSendClientBlastBootsRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasBlastBootsSynergy,
            float cooldown,
            bool hasDownerwellSynergy,
            int itemPickupId)
        {
            return isClient && sessionActive && isLocalOwner && hasBlastBootsSynergy &&
                (cooldown <= 0f || hasDownerwellSynergy) && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side exact-code check for blast boots; unlike its sender, no pickup id is checked
        /// here.
        /// </summary>
        public static bool IsBlastBootsTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction;
        }

        /// <summary>
        /// The enemy id must be positive, the synergy active and the owner local.
        /// </summary>
        public static bool ShouldSendClientSingleEnemyStatusRequest(
            bool isClient,
            bool sessionActive,
            bool synergyActive,
            bool isLocalOwner,
            int enemyId)
        {
            return isClient && sessionActive && synergyActive && isLocalOwner && enemyId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive enemy id.
        /// </summary>
        public static bool IsSingleEnemyStatusTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && enemyId > 0;
        }

        /// <summary>
        /// Sends thrown goop only when there is goop and a positive spawn pickup id.
        /// </summary>
        public static bool ShouldSendClientThrownGoopRequest(
            bool isClient,
            bool sessionActive,
            bool hasGoop,
            int spawnPickupId)
        {
            return isClient && sessionActive && hasGoop && spawnPickupId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive spawn pickup id.
        /// </summary>
        public static bool IsThrownGoopTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int spawnPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && spawnPickupId > 0;
        }

        /// <summary>
        /// A damage-triggered condition sends at once. Other conditions wait until
        /// minIntervalSeconds has passed since the last send.
        /// </summary>
        public static bool ShouldSendClientPassiveGooperRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            int itemPickupId,
            bool isOnDamagedCondition,
            float elapsedSinceLastSend,
            float minIntervalSeconds)
        {
            return isClient && sessionActive && isLocalOwner && itemPickupId > 0 &&
                (isOnDamagedCondition || elapsedSinceLastSend >= minIntervalSeconds);
        }

        public static bool IsPassiveGooperTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte baseAction,
            byte synergyAction,
            int itemPickupId,
            out bool useSynergyGoop)
        {
            // useSynergyGoop is written even for rejected requests, so read it only after a true
            // result. Both the base and the synergy code are accepted.
            useSynergyGoop = action == synergyAction;
            return isAuthoritativeHost && sessionActive && itemPickupId > 0 &&
                (action == baseAction || action == synergyAction);
        }

        /// <summary>
        /// Roll goop is throttled: a send needs at least minIntervalSeconds since the previous one.
        /// </summary>
        public static bool ShouldSendClientWingsRollGoopRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasRollGoop,
            int itemPickupId,
            float elapsedSinceLastSend,
            float minIntervalSeconds)
        {
            return isClient && sessionActive && isLocalOwner && hasRollGoop && itemPickupId > 0 &&
                elapsedSinceLastSend >= minIntervalSeconds;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsWingsRollGoopTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// Sends an ignite request only when a position exists and the caller's own throttle check
        /// passed.
        /// </summary>
        public static bool ShouldSendClientGoopIgniteRequest(
            bool isClient,
            bool sessionActive,
            bool hasPosition,
            bool throttledCheckPassed)
        {
            return isClient && sessionActive && hasPosition && throttledCheckPassed;
        }

        /// <summary>
        /// Host-side check; the encoded radius must be positive before
        /// DecodeClampedGoopIgniteRadius is applied.
        /// </summary>
        public static bool IsGoopIgniteTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int encodedRadiusCm)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && encodedRadiusCm > 0;
        }

        /// <summary>
        /// Converts hundredths to units and clamps to [0.25, 3]. Examples: 150 → 1.5, 10 → 0.25,
        /// 500 → 3.
        /// </summary>
        public static float DecodeClampedGoopIgniteRadius(int encodedRadiusCm)
        {
            const float MinimumRadius = 0.25f;
            const float MaximumRadius = 3f;
            float value = encodedRadiusCm / 100f;
            if (value < MinimumRadius) return MinimumRadius;
            if (value > MaximumRadius) return MaximumRadius;
            return value;
        }

        public static bool ShouldSendClientProximityMineSpawnRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasProximityMine,
            int itemPickupId)
        {
            // Forward before the native object-live short-circuit so a valid
            // desynchronised cooldown does not hide the authority request.
            return isClient && sessionActive && isLocalOwner && hasProximityMine && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsProximityMineSpawnTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// A detonate request needs a mine that still exists locally.
        /// </summary>
        public static bool ShouldSendClientRemoteMineDetonateRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasExtantMine,
            int itemPickupId)
        {
            return isClient && sessionActive && isLocalOwner && hasExtantMine && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsRemoteMineDetonateTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// Sends a decoy spawn only when the local owner has the decoy item and a positive item id.
        /// </summary>
        public static bool ShouldSendClientDecoySpawnRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasDecoy,
            int itemPickupId)
        {
            return isClient && sessionActive && isLocalOwner && hasDecoy && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsDecoySpawnTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// The grapple must belong to the local user and hit an enemy with a positive id.
        /// </summary>
        public static bool ShouldSendClientGrappleHitEnemyRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalUser,
            int enemyId)
        {
            return isClient && sessionActive && isLocalUser && enemyId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive enemy id.
        /// </summary>
        public static bool IsGrappleHitEnemyTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && enemyId > 0;
        }

        /// <summary>
        /// Every listed condition must hold, including a target GUID and a reticle, so a use
        /// without a chosen target is never forwarded.
        /// </summary>
        public static bool ShouldSendClientTargetedTransmogrifyRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalUser,
            bool transmogrifySurvivors,
            bool hasTargetGuid,
            bool hasReticle,
            int itemPickupId)
        {
            return isClient && sessionActive && isLocalUser && transmogrifySurvivors &&
                hasTargetGuid && hasReticle && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsTargetedTransmogrifyTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// The box must either open or be set to act on every use. The client's roll must fall
        /// strictly below a positive ritual chance. Example: chance 0.25, roll 0.3 → no send.
        /// </summary>
        public static bool ShouldSendClientPuzzleBoxRitualRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalUser,
            bool hasLocalRoom,
            bool shouldOpen,
            bool shouldUseEveryUse,
            float rollValue,
            float ritualChance,
            int itemPickupId)
        {
            return isClient && sessionActive && isLocalUser && hasLocalRoom &&
                (shouldOpen || shouldUseEveryUse) && ritualChance > 0f &&
                rollValue < ritualChance && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsPuzzleBoxRitualTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// Rounds a float into an inclusive int range. NaN and anything at or below min give min,
        /// and anything at or above max gives max. That keeps infinities and huge values away from
        /// the int cast.
        /// </summary>
        private static int ClampRoundToRange(float value, int min, int max)
        {
            if (float.IsNaN(value) || value <= min) return min;
            if (value >= max) return max;
            // Math.Round rounds halves to even, so 2.5 → 2 and 3.5 → 4. The re-clamp after
            // rounding guards the final result.
            int rounded = (int)Math.Round((double)value);
            if (rounded < min) return min;
            if (rounded > max) return max;
            return rounded;
        }

        // Bits 0-4: inTime * 10              (0..31; source domain 0..3 s)
        // Bits 5-10: holdTime * 4            (0..63; source domain 0..15 s)
        // Bits 11-15: outTime * 10           (0..31; source domain 0..3 s)
        // Bits 16-21: timeModifier * 63      (0..63; source domain 0..1 clamped)
        // Bits 22-27: effectRadius * 0.5     (0..63; source domain 0..127 units)
        // Bit 28: updatesForNewEnemies
        public static int PackRadialSlowParams(
            float inTime,
            float holdTime,
            float outTime,
            float timeModifier,
            float effectRadius,
            bool updatesForNewEnemies)
        {
            // Example: in 0.5, hold 2, out 0.3, modifier 0.5, radius 10, flag true. That packs to
            // 5 | 8<<5 | 3<<11 | 32<<16 | 5<<22 | 1<<28 = 291510533, with 31.5 rounding to even
            // 32.
            int packedInTime = ClampRoundToRange(inTime * 10f, 0, 31);
            int packedHold = ClampRoundToRange(holdTime * 4f, 0, 63);
            int packedOut = ClampRoundToRange(outTime * 10f, 0, 31);
            int packedModifier = ClampRoundToRange(timeModifier * 63f, 0, 63);
            // The radius field is clamped to at least 1, so a packed value is never 0. Its radius
            // field always passes the unpacker's non-zero check. Radii under 3 still come back as
            // 2.
            int packedRadius = ClampRoundToRange(effectRadius * 0.5f, 1, 63);
            int updateFlag = updatesForNewEnemies ? 1 : 0;
            uint result = (uint)packedInTime;
            result |= (uint)packedHold << 5;
            result |= (uint)packedOut << 11;
            result |= (uint)packedModifier << 16;
            result |= (uint)packedRadius << 22;
            result |= (uint)updateFlag << 28;
            return (int)result;
        }

        public static bool TryUnpackRadialSlowParams(
            int packed,
            out float inTime,
            out float holdTime,
            out float outTime,
            out float timeModifier,
            out float effectRadius,
            out bool updatesForNewEnemies)
        {
            // The mask covers bits 0–28. Zero, negatives and any higher bit are rejected, and the
            // outputs stay zero on failure.
            const uint DeclarationMask = 0x1FFFFFFFu;
            inTime = 0f;
            holdTime = 0f;
            outTime = 0f;
            timeModifier = 0f;
            effectRadius = 0f;
            updatesForNewEnemies = false;
            if (packed <= 0 || ((uint)packed & ~DeclarationMask) != 0u)
                return false;

            int packedRadius = (packed >> 22) & 63;
            // A zero radius field cannot come from PackRadialSlowParams, so it marks the value as
            // malformed.
            if (packedRadius <= 0)
                return false;

            // Each field is scaled back by the inverse of its pack factor. The 0.5 s in-time
            // becomes 0.5, the hold becomes quarters, a modifier of 32 becomes about 0.508, and a
            // radius field of 5 becomes 10.
            inTime = (packed & 31) * 0.1f;
            holdTime = ((packed >> 5) & 63) * 0.25f;
            outTime = ((packed >> 11) & 31) * 0.1f;
            timeModifier = ((packed >> 16) & 63) / 63f;
            effectRadius = packedRadius * 2f;
            updatesForNewEnemies = (((uint)packed >> 28) & 1u) != 0u;
            return true;
        }

        public static bool ShouldSendClientRadialSlowRequest(
            bool isClient,
            bool sessionActive,
            bool replayingTrap,
            bool hasTargetRoom,
            bool withinOwnerRange)
        {
            return isClient && sessionActive && !replayingTrap &&
                hasTargetRoom && withinOwnerRange;
        }

        public static bool IsRadialSlowInterfaceTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int packedId)
        {
            // The decoded values are discarded; the request is accepted only if the payload is
            // well formed.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                TryUnpackRadialSlowParams(
                    packedId, out _, out _, out _, out _, out _, out _);
        }

        /// <summary>
        /// Start requests are not sent in End Times, and need a local player and a positive item
        /// id.
        /// </summary>
        public static bool ShouldSendClientRelodestoneStartRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalPlayer,
            bool isEndTimes,
            int itemPickupId)
        {
            return isClient && sessionActive && isLocalPlayer &&
                !isEndTimes && itemPickupId > 0;
        }

        public static bool ShouldSendClientRelodestoneStopRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalPlayer,
            bool isCurrentlyActive,
            int itemPickupId)
        {
            // Disable is the converse safety event: it cannot open a window but
            // may close a desynchronised timeslow and delayed-effect owner.
            return isClient && sessionActive && isLocalPlayer &&
                isCurrentlyActive && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side check for the start action: matching code and positive item id.
        /// </summary>
        public static bool IsRelodestoneStartTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side check for the stop action, identical in shape to the start check but with its
        /// own expected code.
        /// </summary>
        public static bool IsRelodestoneStopTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// Sends only for the local player with a positive item id.
        /// </summary>
        public static bool ShouldSendClientFortuneFavorRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalPlayer,
            int itemPickupId)
        {
            return isClient && sessionActive && isLocalPlayer && itemPickupId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsFortuneFavorTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        /// <summary>
        /// The remote projectile id must be in 1..int.MaxValue so that it stays positive as the int
        /// the host-side check takes.
        /// </summary>
        public static bool ShouldSendClientRatPackEatBulletRequest(
            bool isClient,
            bool sessionActive,
            bool isEnemyProjectile,
            uint remoteProjectileId)
        {
            return isClient && sessionActive && isEnemyProjectile &&
                remoteProjectileId > 0u && remoteProjectileId <= int.MaxValue;
        }

        // Redirect and transmog react to player bullets, not remote mirrors.
        // Keeping this scope separate prevents remote source facts from
        // replaying one firing event's downstream system more than once on the host.
        public static bool IsRatPackEatBulletTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int projectileId)
        {
            // Host-side check requiring a matching code and a positive projectile id.
            return isAuthoritativeHost && sessionActive && action == expectedAction && projectileId > 0;
        }

        public static bool ShouldHandleClientGunDepletionChest(
            bool isClient,
            bool sessionActive,
            bool componentEnabled,
            bool usesSpecificItem,
            bool gunDepleted,
            bool isLocalPlayer,
            bool synergySatisfied,
            bool hasRoom)
        {
            // Only non-specific-item variants are covered by this fact. A
            // required-item variant must forward the host's exact drop/no-drop
            // outcome instead of approximating a deterministic-looking island.
            return isClient && sessionActive && componentEnabled &&
                !usesSpecificItem && gunDepleted && isLocalPlayer &&
                synergySatisfied && hasRoom;
        }

        public static bool ShouldBypassHostChestOpenForClientLocalChest(
            bool isClient,
            bool sessionActive,
            bool alreadyReplayingEnvironment,
            bool isTrackedLocalChest)
        {
            // Apply the host's smaller broken->opened ETG.Chest overlay, but
            // retain intercepted local mimics and unrelated synchronised locks.
            return isClient && sessionActive && !alreadyReplayingEnvironment &&
                isTrackedLocalChest;
        }

        public static bool ShouldEmitOrbitalFollowerMicroBlank(
            bool sessionActive,
            bool replayingBlank,
            bool isLocalPrimaryOwner,
            bool hasSpecRigidbody,
            float blankRadius)
        {
            // The companion remains local to its primary owner. Only this
            // body-contact blank is shared, and its Expire prevents effect decay
            // from becoming a damage +1 -> loss endpoint-count oscillation.
            return sessionActive && !replayingBlank && isLocalPrimaryOwner &&
                hasSpecRigidbody && blankRadius > 0f;
        }

        /// <summary>
        /// Layout: pickup id in bits 0–15, angle 0..359 in bits 16–24, columns 1..7 in bits 25–27.
        /// Bit 31 stays clear, so the value is positive. An id outside 1..65534 returns 0, meaning
        /// nothing to send.
        /// </summary>
        public static int PackDirectionalBarrageParams(
            int itemPickupId,
            float angleDegrees,
            int barrageColumns)
        {
            const int MaximumPickupId = 65534; // 65535 wire value is reserved as absence.
            const int MaximumColumns = 7;
            if (itemPickupId <= 0 || itemPickupId > MaximumPickupId)
                return 0;

            int normalizedAngle = 0;
            if (!float.IsNaN(angleDegrees) && !float.IsInfinity(angleDegrees))
            {
                // Rounds to whole degrees and wraps negatives into 0..359; NaN or infinity becomes
                // 0. Example: −90 → −90 % 360 = −90, plus 360 → 270.
                normalizedAngle = ((int)Math.Round((double)angleDegrees) % 360 + 360) % 360;
            }

            int columns = barrageColumns;
            if (columns < 1) columns = 1;
            if (columns > MaximumColumns) columns = MaximumColumns;

            // Example: pickup 100, angle −90, 3 columns → 100 | 270<<16 | 3<<25 = 118358116.
            return itemPickupId | (normalizedAngle << 16) | (columns << 25);
        }

        public static bool TryUnpackDirectionalBarrageParams(
            int packed,
            out int itemPickupId,
            out float angleDegrees,
            out int barrageColumns)
        {
            itemPickupId = 0;
            angleDegrees = 0f;
            barrageColumns = 0;
            // Zero, negatives and anything with bit 28 or above set are rejected.
            if (packed <= 0 || (packed >> 28) != 0)
                return false;

            int packedPickupId = packed & 0xFFFF;
            int packedAngle = (packed >> 16) & 511;
            int packedColumns = (packed >> 25) & 7;
            // The 9-bit angle field can hold up to 511, so values 360 and above are rejected. The
            // reserved id 65535 and a zero column count, which the packer never emits, are
            // rejected too.
            if (packedPickupId <= 0 || packedPickupId == 65535 ||
                packedAngle >= 360 || packedColumns < 1)
                return false;

            itemPickupId = packedPickupId;
            angleDegrees = packedAngle;
            barrageColumns = packedColumns;
            return true;
        }

        public static bool ShouldSendClientDirectionalBarrageRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalUser,
            bool doesBarrage,
            bool isAlreadyDoingBarrage,
            int itemPickupId)
        {
            // A new successful shot requests a fresh replicated continuation
            // even if a desynchronised old continuation is still local.
            return isClient && sessionActive && isLocalUser && doesBarrage &&
                !isAlreadyDoingBarrage && itemPickupId > 0;
        }

        public static bool IsDirectionalBarrageTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int packedId)
        {
            // Only checks that the payload unpacks; the decoded id, angle and columns are
            // discarded.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                TryUnpackDirectionalBarrageParams(
                    packedId, out _, out _, out _);
        }

        /// <summary>
        /// Throttled roll goop: a send needs at least throttleInterval since the previous one.
        /// </summary>
        public static bool ShouldSendClientSynergyRollGoopRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasGoop,
            int itemPickupId,
            float elapsedSinceLastSend,
            float throttleInterval)
        {
            return isClient && sessionActive && isLocalOwner && hasGoop &&
                itemPickupId > 0 && elapsedSinceLastSend >= throttleInterval;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsSynergyRollGoopTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        public static bool ShouldSendClientPlayerOrbitalExplosionRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool explodesOnTrigger,
            bool hitEnemyActor,
            float elapsedSinceLastExplosion,
            int sourceItemId)
        {
            // >5 mirrors the existing anti-bounce guard for explosive orbitals.
            return isClient && sessionActive && isLocalOwner && explodesOnTrigger &&
                hitEnemyActor && elapsedSinceLastExplosion > 5f && sourceItemId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive item id.
        /// </summary>
        public static bool IsPlayerOrbitalExplosionTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int itemPickupId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && itemPickupId > 0;
        }

        public static bool ShouldSendClientNonBlueOrbitalBulletDamage(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool damagesEnemiesOnShot,
            bool hitProjectile,
            float cooldownRemaining,
            float damage,
            int sourceItemId)
        {
            // A source item equal to this named constant never sends through this path. A positive
            // damage value and an elapsed cooldown are also required.
            const int RobotechEyeColor = 270;
            return isClient && sessionActive && isLocalOwner && damagesEnemiesOnShot &&
                hitProjectile && cooldownRemaining <= 0f && damage > 0f &&
                sourceItemId != RobotechEyeColor;
        }

        public static bool ShouldSendClientTempOrbitalEnemyDamage(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hitEnemyActor,
            float collisionDamage)
        {
            // Server collision delivery still performs its positive-damage check;
            // zero spawn damage keeps the original knockback/life behaviour.
            return isClient && sessionActive && isLocalOwner && hitEnemyActor && collisionDamage > 0f;
        }

        public static bool ShouldSendClientTempOrbitalDestroyBulletRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool isEnemyProjectile,
            uint remoteProjectileId)
        {
            // Dispose/add is host authority. A local bullet value here implies a
            // replica incorrectly created while the host still owned that mirror.
            return isClient && sessionActive && isLocalOwner && isEnemyProjectile &&
                remoteProjectileId > 0u && remoteProjectileId <= int.MaxValue;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive projectile id.
        /// </summary>
        public static bool IsOrbitalDestroyBulletTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int projectileId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && projectileId > 0;
        }

        public static int EncodeCompanionIgniteRadius(float radius)
        {
            // Protocol v13 bounds clients to 0.1 m .. 50 m. This also keeps the
            // encoded radius exactly representable as a Unity float.
            return ClampRoundToRange(radius * 10f, 10, 500);
        }

        public static float DecodeClampedCompanionIgniteRadius(int encoded)
        {
            // Values at or below 10 decode to 1 and at or above 500 to 50; otherwise tenths are
            // scaled back, so 23 → 2.3.
            if (encoded <= 10) return 1f;
            if (encoded >= 500) return 50f;
            return encoded * 0.1f;
        }

        /// <summary>
        /// Also skipped while replaying, and the radius must be positive.
        /// </summary>
        public static bool ShouldSendClientCompanionRadialIgniteRequest(
            bool isClient,
            bool sessionActive,
            bool replayingTrap,
            bool hasFireEffect,
            bool withinOwnerRange,
            float radius)
        {
            return isClient && sessionActive && !replayingTrap &&
                hasFireEffect && withinOwnerRange && radius > 0f;
        }

        public static bool IsCompanionRadialIgniteTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int encodedRadius)
        {
            // Require at least the one-metre authoritative lower bound. A value
            // below that cannot be produced by a valid vanilla effect chunk.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                encodedRadius >= 10 && encodedRadius <= 500;
        }

        /// <summary>
        /// A local micro blank is emitted only by the primary owner, outside a blank replay, with a
        /// position and a positive radius.
        /// </summary>
        public static bool ShouldEmitLocalMicroBlank(
            bool sessionActive,
            bool replayingBlank,
            bool isLocalPrimaryOwner,
            bool hasPosition,
            float blankRadius)
        {
            return sessionActive && !replayingBlank && isLocalPrimaryOwner &&
                hasPosition && blankRadius > 0f;
        }

        /// <summary>
        /// Requires an unsated item, a local player projectile and an enemy projectile with an id
        /// in 1..int.MaxValue.
        /// </summary>
        public static bool ShouldSendClientHungryEatBulletRequest(
            bool isClient,
            bool sessionActive,
            bool notSated,
            bool isLocalPlayerProjectile,
            bool isEnemyProjectile,
            uint remoteProjectileId)
        {
            return isClient && sessionActive && notSated && isLocalPlayerProjectile &&
                isEnemyProjectile && remoteProjectileId > 0u && remoteProjectileId <= int.MaxValue;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive projectile id.
        /// </summary>
        public static bool IsHungryEatBulletTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int projectileId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && projectileId > 0;
        }

        /// <summary>
        /// Throttled: at least throttleInterval since the last send, and only after hitting an
        /// enemy with an igniting aura.
        /// </summary>
        public static bool ShouldSendClientAuraOnReloadIgniteRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool ignitesEnemies,
            bool hasHitEnemy,
            int gunPickupId,
            float elapsedSinceLastSend,
            float throttleInterval)
        {
            return isClient && sessionActive && isLocalOwner && ignitesEnemies &&
                hasHitEnemy && gunPickupId > 0 && elapsedSinceLastSend >= throttleInterval;
        }

        public static bool IsAuraOnReloadIgniteTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte normalAction,
            byte synergyAction,
            int gunPickupId,
            out bool useSynergyRadius)
        {
            // Keep the normal and Highlander actions distinct. Decoding one as
            // the other would deterministically mismatch one of the two radii.
            useSynergyRadius = action == synergyAction;
            return isAuthoritativeHost && sessionActive && (action == normalAction || action == synergyAction) && gunPickupId > 0;
        }

        // --- Stage B melee-companion forwarding rules (protocol v16) ---------

        public static bool ShouldForwardClientSackKnightAttack(
            bool isClient,
            bool sessionActive,
            bool isLocalCompanionOwner,
            bool hasValidTarget,
            float damage)
        {
            // SackKnightController is authoritative on every player's client.
            // The real native StartAttack/OnTriggerCollision/DoDamage body still
            // runs locally against the owner's Gungeon.Game target reference.
            return isClient && sessionActive && isLocalCompanionOwner && hasValidTarget && damage > 0f;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive enemy id.
        /// </summary>
        public static bool IsSackKnightPoisonTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && enemyId > 0;
        }

        public static bool ShouldForwardClientHammerOfDawnDamage(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool disposed,
            float damage,
            float radius)
        {
            // Mirrors the native Radius/Damage reads gated by the owner's
            // PlayerStats.HasMarineSoldierHammerSynergy flag. Every other
            // HammerOfDawnController.UpdateAoE branch stays client-local.
            return isClient && sessionActive && isLocalOwner && !disposed &&
                damage > 0f && radius > 0f;
        }

        /// <summary>
        /// Throttled fire goop from a live, non-disposed hammer with a positive radius.
        /// </summary>
        public static bool ShouldSendClientHammerOfDawnGoopRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool disposed,
            bool hasFireGoop,
            float radius,
            float elapsedSinceLastSend,
            float throttleInterval)
        {
            return isClient && sessionActive && isLocalOwner && !disposed &&
                hasFireGoop && radius > 0f && elapsedSinceLastSend >= throttleInterval;
        }

        /// <summary>
        /// Accepts the same 10..500 encoded range that EncodeCompanionIgniteRadius produces.
        /// </summary>
        public static bool IsHammerOfDawnGoopTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int encodedRadius)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                encodedRadius >= 10 && encodedRadius <= 500;
        }

        public static bool ShouldForwardClientComplexTrailDamage(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            float spawnDistance,
            float movedDistance)
        {
            // Mirrors the p_sb check in ComplexTrailController's damage chunk;
            // the native Vector2.Distance(previous, trailPos) test between them
            // re-runs unchanged on each client.
            return isClient && sessionActive && isLocalOwner &&
                spawnDistance > 0f && movedDistance >= spawnDistance * 0.5f;
        }

        public static bool ShouldForwardClientBloodthirstAura(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool isGhost,
            bool isStealthed,
            bool dungeonGenerating,
            float deltaTime,
            float radius,
            float dps)
        {
            // Mirrors the native ReturnImprovedSynergies(decrease-half-heart)
            // predicate, HealthHaverWouldDie (HealthHaver.IsVulnerable
            // involves no positions/randomness), and the anti-farm
            // magnitude cap through the canonical context tuple.
            return isClient && sessionActive && isLocalOwner &&
                !isGhost && !isStealthed && !dungeonGenerating &&
                deltaTime > 0f && radius > 0f && dps > 0f;
        }

        public static bool ShouldCreditClientBloodthirstKill(
            bool hasBloodthirst,
            bool fatal,
            float elapsedSinceBloodthirstHit,
            float maxWindowSeconds)
        {
            // Mirrors TrackKills; timestamps are per client, so the window
            // predicate is evaluated locally against the sender's tuple only.
            return hasBloodthirst && fatal &&
                elapsedSinceBloodthirstHit >= 0f &&
                elapsedSinceBloodthirstHit <= maxWindowSeconds;
        }

        public static bool ShouldSyncClientTrailZone(
            bool isClient,
            bool sessionActive,
            float damageToDeal,
            bool appliesFire)
        {
            // Mirrors ManualLocalReplica's four inner ifs; guard only, the
            // native damage/OnPlayerUsedTrail/ApplyEffect run unchanged on
            // each client.
            return isClient && sessionActive && (damageToDeal > 0f || appliesFire);
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive enemy id.
        /// </summary>
        public static bool IsTrailZoneFireTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && enemyId > 0;
        }

        // --- Shared-effect follow-ups: Boomerang / HeatRing / GoopLine /
        //     GoopDealer / BlackRevolver (protocol v17-v21) -------------------

        // GameActorStunEffect duration and the shared-effect sender guard,
        // packed into one int4 (enemyId low 20 bits, duration tenths 1..150
        // = 0.1..15.0 s bits 20..27).
        public static int PackEnemyIdAndDurationTenths(int enemyId, float durationSeconds)
        {
            const int MaximumEnemyId = 1048575; // 2^20 - 1
            // Rejects ids outside 1..1048575 and non-positive durations, returning 0.
            if (enemyId <= 0 || enemyId > MaximumEnemyId || durationSeconds <= 0f)
                return 0;

            // Rounds to tenths (half to even) and clamps to 1..150. Example: id 1234, 2.34 s → 23
            // tenths → 23<<20 | 1234 = 24118482. The top four bits stay clear, keeping the value
            // positive.
            int tenths = (int)Math.Round(durationSeconds * 10.0);
            if (tenths < 1) tenths = 1;
            if (tenths > 150) tenths = 150;
            return (tenths << 20) | (enemyId & MaximumEnemyId);
        }

        public static bool TryUnpackEnemyIdAndDurationTenths(
            int packed, out int enemyId, out float durationSeconds)
        {
            enemyId = 0;
            durationSeconds = 0f;
            // Any bit in the top nibble, or a non-positive value, is rejected.
            if (packed <= 0 || (packed & unchecked((int)0xF0000000)) != 0)
                return false;

            int packedEnemyId = packed & 1048575;
            int tenths = (packed >> 20) & 255;
            // The duration field is 8 bits wide, so it must be re-checked against 1..150; a zero
            // id is also rejected.
            if (packedEnemyId <= 0 || tenths < 1 || tenths > 150)
                return false;

            enemyId = packedEnemyId;
            durationSeconds = tenths / 10f;
            return true;
        }

        public static bool ShouldSendClientBoomerangStunRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            int enemyId,
            float stunDuration)
        {
            // Mirrors ShootEnemy's localBullet == null && _STUNS guard.
            return isClient && sessionActive && isLocalOwner && enemyId > 0 && stunDuration > 0f;
        }

        public static bool IsBoomerangStunTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int packed)
        {
            // The decoded id and duration are discarded; acceptance depends on a well-formed
            // payload.
            int enemyId;
            float duration;
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                TryUnpackEnemyIdAndDurationTenths(packed, out enemyId, out duration);
        }

        // HeatRing remote radius (cm precision) + DelayedEffectResolver
        // duration (tenths), packed into one positive int4.
        public static int PackRadiusAndDurationTenths(float radius, float durationSeconds)
        {
            if (radius <= 0f || durationSeconds <= 0f)
                return 0;

            // The radius is stored ×10 and clamped to 5..250 in bits 0–11. The duration is stored
            // in tenths, clamped to 1..300, in bits 12–20. Example: radius 3.2, 4 s → 40<<12 | 32
            // = 163872.
            int radiusCm = (int)Math.Round(radius * 10.0);
            if (radiusCm < 5) radiusCm = 5;
            if (radiusCm > 250) radiusCm = 250;
            int tenths = (int)Math.Round(durationSeconds * 10.0);
            if (tenths < 1) tenths = 1;
            if (tenths > 300) tenths = 300;
            return (tenths << 12) | (radiusCm & 4095);
        }

        public static bool TryUnpackRadiusAndDurationTenths(
            int packed, out float radius, out float durationSeconds)
        {
            radius = 0f;
            durationSeconds = 0f;
            // Bits 21 and up must be clear; zero and negatives are rejected.
            if (packed <= 0 || (packed & unchecked((int)0xFFE00000)) != 0)
                return false;

            int radiusCm = packed & 4095;
            int tenths = (packed >> 12) & 511;
            // Rejects fields outside the packer's clamps, including the unused values the 12- and
            // 9-bit fields could otherwise carry.
            if (radiusCm < 5 || radiusCm > 250 || tenths < 1 || tenths > 300)
                return false;

            radius = radiusCm / 10f;
            durationSeconds = tenths / 10f;
            return true;
        }

        public static bool ShouldSendClientHeatRingRequest(
            bool isClient,
            bool sessionActive,
            bool hasEffect,
            float radius,
            float durationSeconds)
        {
            // Mirrors ShootEnemy's sb.OverrideRadius guard.
            return isClient && sessionActive && hasEffect &&
                radius > 0f && durationSeconds > 0f;
        }

        public static bool IsHeatRingIgniteTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int packed)
        {
            // Only validates the payload; the decoded radius and duration are not used here.
            float radius, duration;
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                TryUnpackRadiusAndDurationTenths(packed, out radius, out duration);
        }

        // GoopLine mode/angle/length/radius. Three preset modes so the host
        // replays the native static prefab instance of each (angle/length
        // buffs + radius multiplier included).
        public static int PackGoopLineParams(int mode, float angleDeg, float length, float radius)
        {
            // An unknown mode or a non-positive length or radius gives 0, meaning nothing to send.
            if (mode < GoopLineModeIgnite || mode > GoopLineModeElectrify ||
                length <= 0f || radius <= 0f)
                return 0;

            // Whole degrees wrapped into 0..359; for example −30 becomes 330.
            int angle = (int)Math.Round(angleDeg) % 360;
            if (angle < 0) angle += 360;
            int lengthTenths = (int)Math.Round(length * 10.0);
            if (lengthTenths < 1) lengthTenths = 1;
            if (lengthTenths > 600) lengthTenths = 600;
            int radiusTenths = (int)Math.Round(radius * 10.0);
            if (radiusTenths < 1) radiusTenths = 1;
            if (radiusTenths > 60) radiusTenths = 60;
            // Layout: mode bits 0–1, angle bits 2–10, length tenths bits 11–20 (1..600), radius
            // tenths bits 21–26 (1..60). Example: mode 1, angle 450 → 90, length 5 → 50, radius
            // 1.5 → 15 → 31560041.
            return (radiusTenths << 21) | (lengthTenths << 11) | (angle << 2) | mode;
        }

        public static bool TryUnpackGoopLineParams(
            int packed, out int mode, out float angleDeg, out float length, out float radius)
        {
            mode = 0;
            angleDeg = 0f;
            length = 0f;
            radius = 0f;
            // Bits 27 and up must be clear; zero and negatives are rejected.
            if (packed <= 0 || (packed & unchecked((int)0xF8000000)) != 0)
                return false;

            int packedMode = packed & 3;
            int angle = (packed >> 2) & 511;
            int lengthTenths = (packed >> 11) & 1023;
            int radiusTenths = (packed >> 21) & 63;
            // Mode 3 and any field outside the packer's ranges are rejected, even when they fit in
            // their bit widths.
            if (packedMode > GoopLineModeElectrify || angle >= 360 ||
                lengthTenths < 1 || lengthTenths > 600 ||
                radiusTenths < 1 || radiusTenths > 60)
                return false;

            mode = packedMode;
            angleDeg = angle;
            length = lengthTenths / 10f;
            radius = radiusTenths / 10f;
            return true;
        }

        /// <summary>
        /// Throttled and requires positive length and radius from the local owner.
        /// </summary>
        public static bool ShouldSendClientGoopLineRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            float length,
            float radius,
            float elapsedSinceLastSend,
            float throttleInterval)
        {
            return isClient && sessionActive && isLocalOwner &&
                length > 0f && radius > 0f && elapsedSinceLastSend >= throttleInterval;
        }

        public static bool IsGoopLineInteractTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int packed)
        {
            int mode;
            float angle, length, radius;
            // Only checks that the payload is well formed; the decoded values are discarded.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                TryUnpackGoopLineParams(packed, out mode, out angle, out length, out radius);
        }

        /// <summary>
        /// Sends only when reloads are free through goop, goop is present and no reload is
        /// underway. The reload time must be non-negative, and the hero-sword blank case is
        /// excluded.
        /// </summary>
        public static bool ShouldSendClientGoopReloadClearRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool goopReloadsFree,
            bool hasCurrentGoop,
            bool isReloading,
            float reloadTime,
            bool isHeroSwordBlank)
        {
            return isClient && sessionActive && isLocalOwner &&
                goopReloadsFree && hasCurrentGoop && !isReloading &&
                reloadTime >= 0f && !isHeroSwordBlank;
        }

        public static bool IsClearGoopCircleTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int encodedRadiusTenths)
        {
            // Accepts an encoded radius from 5 to 80 inclusive; anything else is rejected.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                encodedRadiusTenths >= 5 && encodedRadiusTenths <= 80;
        }

        /// <summary>
        /// Forwards only the local owner's collisions with an enemy that has a positive id.
        /// </summary>
        public static bool ShouldForwardClientCheeseWheelCollision(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            int enemyId)
        {
            return isClient && sessionActive && isLocalOwner && enemyId > 0;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive enemy id.
        /// </summary>
        public static bool IsCheeseWheelEatEnemyTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && enemyId > 0;
        }

        // KthuliberSoulOrbiter damages enemies that are simultaneously near
        // the orbiter, target (radius 5) and GameActorCharmEffect. All charm
        // sources are scope-plumbed for that exact player, including their
        // native null-source "Charm" timeout (an interactable charm shrine /
        // fanta effect), so the remote target is present on that collector's
        // client. < 4 m mirrors the native local/other distance branch.
        public static bool ShouldForwardClientKthuliberSoulDamage(
            bool isClient,
            bool sessionActive,
            bool isLocalCollector,
            bool hasSoulEnemy)
        {
            // Forwards only for the local collector when a soul enemy exists.
            return isClient && sessionActive && isLocalCollector && hasSoulEnemy;
        }

        // MicroCuccoCucco.Explode's single-target damage chunk re-verbatim:
        // GetAbsoluteRoom identity + IsHostile mirror the native List
        // traversal, distance is computed sender-side because the hit is by
        // component GUID. Radius cap = the native xbox-MET 0.5 m override.
        public static bool ShouldForwardClientMicroCuccoDamage(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            int enemyId,
            float distance,
            float damage)
        {
            // The distance bound is strict, so exactly 0.5 is rejected; damage must be positive.
            return isClient && sessionActive && isLocalOwner &&
                enemyId > 0 && distance < 0.5f && damage > 0f;
        }

        // GlobalItemController bonus-vs-specific-enemy-type contribution,
        // mirroring the native finite checks and existing contribution callbacks.
        public static bool ShouldForwardClientBonusSpecificDamage(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool killedEnemy,
            bool guidMatched,
            int enemyId,
            float bonusDamage)
        {
            // Skipped when the hit already killed the enemy; the GUID must match and the bonus
            // must be positive.
            return isClient && sessionActive && isLocalOwner && !killedEnemy &&
                guidMatched && enemyId > 0 && bonusDamage > 0f;
        }

        public static bool ShouldSendClientAppliesGoopDoerRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasGoop,
            bool synergySatisfied,
            int enemyId)
        {
            // Enemy ids are limited to 1..131071 (17 bits), the same range the host-side check
            // enforces.
            return isClient && sessionActive && isLocalOwner && hasGoop && synergySatisfied &&
                enemyId > 0 && enemyId <= 131071;
        }

        public static bool IsAppliesGoopDoerTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            // Host-side check using the same 17-bit enemy id range as the sender.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                enemyId > 0 && enemyId <= 131071;
        }

        public static bool ShouldSendClientBlackRevolverRedirectRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool isEnemyBullet,
            uint projectileId,
            float dirSqrMagnitude)
        {
            // The direction's squared length must exceed 0.0001, so it must be longer than 0.01. A
            // zero direction is never sent. The id must fit a positive int.
            return isClient && sessionActive && isLocalOwner && isEnemyBullet &&
                projectileId > 0u && projectileId <= int.MaxValue &&
                dirSqrMagnitude > 0.0001f;
        }

        public static bool IsBlackRevolverRedirectTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int projectileId,
            float dirSqrMagnitude)
        {
            // Applies the same non-zero direction test to the received request.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                projectileId > 0 && dirSqrMagnitude > 0.0001f;
        }

        // The owner client reflects its own live mirrors FIRST, so when this
        // trap lands its pulse (if any) has already activated — except on a
        // cooldown that spans the trigger frame (the host's 5 s cooldown
        // overlapping Bridge Chamber's 4 s in-air window), which the client
        // cannot observe. That residual predicate is the exact generic
        // serialized shape; dedicated Ki-only items would be needless wire
        // bytes for an edge case this rare.
        public static bool ShouldCheckClientOwnerlessKiPulse(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool isOnCooldown,
            int activatedCount,
            bool isInAirRoll,
            float detectionRadius)
        {
            // Checks only while not on cooldown and during an in-air roll. It applies only if
            // nothing has activated yet (count ≤ 0) and the detection radius is positive.
            return isClient && sessionActive && isLocalOwner && !isOnCooldown &&
                activatedCount <= 0 && isInAirRoll && detectionRadius > 0f;
        }

        // StatusEffectHelper.HandleStatus is one entry for charm, confusion,
        // damage-over-time and crowd control, and its existing shape raises
        // no reactive callback. The frequent forwarding decision only admits
        // the configured player's currently charmed live targets; the host's
        // exact-intent branch then gates the remaining unusual charm kinds.
        public static bool ShouldSendClientCharmStatusRequest(
            bool isClient,
            bool sessionActive,
            bool isCharmedBowDirect,
            int enemyId,
            float elapsedSinceLastSend,
            float throttleInterval)
        {
            return isClient && sessionActive && !isCharmedBowDirect &&
                enemyId > 0 && elapsedSinceLastSend >= throttleInterval;
        }

        /// <summary>
        /// Host-side check requiring a matching code and a positive enemy id.
        /// </summary>
        public static bool IsClientCharmStatusTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            return isAuthoritativeHost && sessionActive && action == expectedAction && enemyId > 0;
        }

        // Existing 7-bit percentage, 5-bit whole-second duration and 17-bit
        // stable enemy ID in an int4 payload. Returning zero lets callers
        // reject every out-of-wire range before a state machine or network
        // queue can observe it.
        public static int PackEnemySlowParams(
            int enemyId,
            float speedMultiplier,
            float durationSeconds)
        {
            // Only a true slow, a multiplier strictly between 0 and 1, is packable. Out-of-range
            // ids and non-positive durations give 0.
            if (enemyId <= 0 || enemyId > 131071 ||
                speedMultiplier <= 0f || speedMultiplier >= 1f ||
                durationSeconds <= 0f)
                return 0;

            // The percentage is clamped to 10..95 and the duration to 1..20 whole seconds, with
            // halves rounding to even. Example: id 500, 0.5, 3 s → 3<<24 | 50<<17 | 500 =
            // 56885748.
            int speedPercent = (int)Math.Round(speedMultiplier * 100.0);
            if (speedPercent < 10) speedPercent = 10;
            if (speedPercent > 95) speedPercent = 95;
            int seconds = (int)Math.Round(durationSeconds);
            if (seconds < 1) seconds = 1;
            if (seconds > 20) seconds = 20;
            return (seconds << 24) | (speedPercent << 17) | (enemyId & 131071);
        }

        public static bool TryUnpackEnemySlowParams(
            int packed,
            out int enemyId,
            out float speedMultiplier,
            out float durationSeconds)
        {
            enemyId = 0;
            speedMultiplier = 0f;
            durationSeconds = 0f;
            // The top three bits must be clear; zero and negatives are rejected.
            if (packed <= 0 || (packed & unchecked((int)0xE0000000)) != 0)
                return false;

            int packedEnemyId = packed & 131071;
            int speedPercent = (packed >> 17) & 127;
            int seconds = (packed >> 24) & 31;
            // The 7-bit percentage and 5-bit seconds fields are re-checked against the packer's
            // clamps.
            if (packedEnemyId <= 0 || speedPercent < 10 || speedPercent > 95 ||
                seconds < 1 || seconds > 20)
                return false;

            enemyId = packedEnemyId;
            speedMultiplier = speedPercent / 100f;
            durationSeconds = seconds;
            return true;
        }

        // These source conditions intentionally match
        // GameActorSpeedEffect.ApplySpeedModifier (0.95f * 0.5f, with at
        // least one second), while the sender-side GUID and per-enemy/effect
        // cadence are the additional protocol boundaries.
        public static bool ShouldSendClientSlowStatusRequest(
            bool isClient,
            bool sessionActive,
            int enemyId,
            float speedMultiplier,
            float durationSeconds,
            float elapsedSinceLastSend,
            float throttleInterval)
        {
            // The multiplier must be strictly between 0 and 1 and the duration positive. Sends are
            // throttled per caller-measured interval.
            return isClient && sessionActive && enemyId > 0 &&
                speedMultiplier > 0f && speedMultiplier < 1f &&
                durationSeconds > 0f && elapsedSinceLastSend >= throttleInterval;
        }

        public static bool IsClientSlowStatusTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int packed)
        {
            int enemyId;
            float speedMultiplier, durationSeconds;
            // Only a payload that unpacks cleanly is accepted; the decoded values are discarded.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                TryUnpackEnemySlowParams(
                    packed, out enemyId, out speedMultiplier, out durationSeconds);
        }

        public static bool ShouldSendClientBeamTransmogRequest(
            bool isClient,
            bool sessionActive,
            int itemPickupId,
            int enemyId,
            bool isBoss,
            bool alreadyTransmogrified)
        {
            // Bosses and enemies already transmogrified are excluded. The enemy id must be in the
            // 17-bit range 1..131071.
            return isClient && sessionActive && itemPickupId > 0 &&
                enemyId > 0 && enemyId <= 131071 && !isBoss && !alreadyTransmogrified;
        }

        public static bool IsClientBeamTransmogTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            // Host-side check using the same 17-bit enemy id range.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                enemyId > 0 && enemyId <= 131071;
        }

        public static bool ShouldSendClientDejamEnemyRequest(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool dejams,
            bool isBlackPhantom,
            int enemyId)
        {
            // Only a black phantom (jammed) enemy can be dejammed, and only by a dejamming owner.
            return isClient && sessionActive && isLocalOwner && dejams &&
                isBlackPhantom && enemyId > 0;
        }

        public static bool IsDejamEnemyTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            // Host-side check requiring a matching code and a positive enemy id.
            return isAuthoritativeHost && sessionActive && action == expectedAction && enemyId > 0;
        }

        public static int PackPickupIdAndAngleDeg(int pickupId, float angleDeg)
        {
            // Pickup ids must be in 1..65534; otherwise 0 is returned.
            if (pickupId <= 0 || pickupId >= 65535)
                return 0;

            int angle = (int)Math.Round(angleDeg) % 360;
            if (angle < 0) angle += 360;
            // The wrapped angle goes above bit 16. Example: pickup 42, angle −45 → 315<<16 | 42 =
            // 20643882.
            return (angle << 16) | pickupId;
        }

        public static bool TryUnpackPickupIdAndAngleDeg(int packed, out int pickupId, out float angleDeg)
        {
            pickupId = 0;
            angleDeg = 0f;
            // The shift keeps the sign, so a negative packed value yields a negative angle and is
            // rejected. A zero payload fails the id test.
            int packedPickupId = packed & 0xFFFF;
            int packedAngle = packed >> 16;
            if (packedPickupId <= 0 || packedPickupId == 65535 ||
                packedAngle < 0 || packedAngle > 359)
                return false;

            pickupId = packedPickupId;
            angleDeg = packedAngle;
            return true;
        }

        public static bool ShouldSendClientKatanaChainRequest(
            bool isClient,
            bool sessionActive,
            bool fatal,
            int pickupId)
        {
            // Only fatal hits with a positive pickup id trigger the chain request.
            return isClient && sessionActive && fatal && pickupId > 0;
        }

        public static bool IsKatanaChainExplosionTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int packed)
        {
            int pickupId;
            float angle;
            // Only payloads that unpack cleanly are accepted; the decoded pickup and angle are
            // discarded.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                TryUnpackPickupIdAndAngleDeg(packed, out pickupId, out angle);
        }

        // OnKilledSynergyProcessor is not an OnSynergyActivated callback and
        // is consumed by every Projectile.Update(). An sb.OnHitEnemy tuple can
        // invoke the window predicate but never PerformSynergy, so no call-wide
        // cooldown marker can mask a local replay.
        public static bool ShouldRecordClientOnKilledSynergyHit(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool killed,
            bool triggersOnDamagedOnly,
            bool hasSynergy,
            int enemyId,
            int gunPickupId)
        {
            // Records only non-fatal hits, since a kill is handled by the trigger rule.
            // Damage-only processors are excluded.
            return isClient && sessionActive && isLocalOwner && !killed &&
                !triggersOnDamagedOnly && hasSynergy && enemyId > 0 && gunPickupId > 0;
        }

        public static bool ShouldTriggerClientOnKilledSynergy(
            bool fatal,
            float elapsedSinceHit,
            float maxWindowSeconds,
            bool usesCooldown,
            float elapsedSinceLastActive,
            float cooldown)
        {
            // The hit window is inclusive. The cooldown must be strictly exceeded when used.
            // Example: window 1 s, hit 0.4 s ago, cooldown 2 s, last active 2 s ago → false; 2.1 s
            // ago → true.
            return fatal && elapsedSinceHit >= 0f && elapsedSinceHit <= maxWindowSeconds &&
                (!usesCooldown || elapsedSinceLastActive > cooldown);
        }

        // The host Projectile component is live on clients, but its private
        // BulletScriptSettings instance was never assigned and so is null.
        // Because this predicate is scoped to the replica, every null-shadowed
        // BeamController clone is identical to the single host authority, while
        // ValueBeamWithBlank settings remain shared/read-only in this mode.
        public static bool ShouldScopeClientReloadBlankUpdate(
            bool isClient,
            bool sessionActive,
            bool isReloading,
            bool blankDuringReload,
            bool reflectDuringReload,
            bool isLocalOwner)
        {
            // Scoped only during a reload that blanks without reflecting, and only for the local
            // owner.
            return isClient && sessionActive && isReloading && blankDuringReload &&
                !reflectDuringReload && isLocalOwner;
        }

        // BlinkBulletsItem calls GlobalSparksDoer plus every projectile's
        // BlankCreator.ClearBlanks on each Update while CountBullets() is
        // exactly one. Run that existing per-player blink block only on its
        // owner's client, preserving the sparks durations and enemy-side blanks.
        public static bool ShouldScopeClientBlinkBulletClear(
            bool isClient,
            bool sessionActive,
            bool isLocalPlayer)
        {
            return isClient && sessionActive && isLocalPlayer;
        }

        // ExplosionBulletsItem has no
        // TryDeleteExplosiveProjectiles gate around its vanilla bullet-bank
        // DeleteExplosives call, so the owner replays its native VFX and
        // disposes its True Bullet Belt's faithful
        // VanillaFields->explosionBullets mirrors. The non-BulletBank
        // disposal loop's actual IsExploding gate stays predicated on it.
        public static bool ShouldScopeClientExplosionBulletDeletion(
            bool isClient,
            bool sessionActive)
        {
            return isClient && sessionActive;
        }

        // The host's shadow bullet bank has
        // exactly one volatile true-bullet belt while Sticky Friction is absent.
        // Vendetta/Synergy replays remote beam sources one at a time through
        // that same clear, and ordinary player beams remain untouched.
        public static bool ShouldScopeClientBeamBulletClear(
            bool isClient,
            bool sessionActive,
            bool isRemoteProjectile,
            bool isLocalBeamOwner)
        {
            // Needs both a remote projectile and a locally owned beam.
            return isClient && sessionActive && isRemoteProjectile && isLocalBeamOwner;
        }

        // BlackHoleItem's collider enabled-count must remain every client's
        // full remote-player+one-clone geometry. Only its native once-per-
        // second bullet-deletion pass is exclusive to owner clients.
        public static bool ShouldScopeClientInstantAllBulletClear(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner)
        {
            return isClient && sessionActive && isLocalOwner;
        }

        // Point 33g (final): remote enemy projectiles are destroyed by host
        // ground truth. The ONLY client-local destruction that survives is
        // the owner's own BulletProofItem shield physics: a CURRENTLY FIRED
        // break-shield projectile is, to its firer's client, indistinguishable
        // from the remote player's own bullet firing offline (point 31-35
        // falsification), so its contact breaks the OWNER's local mirror and
        // the host destroys that enemy projectile for everyone. The shield
        // must observably be in the fired (breaking) state; the native break
        // and the resulting destruction are then bit-for-bit native.
        public static bool ShouldForwardClientBlockerBulletContact(
            bool isClient,
            bool sessionActive,
            bool hasRemoteProjectileId,
            bool isLocalPlayerOrbital,
            bool isLocalBreakableShield)
        {
            // A remote projectile id is required, plus either a local orbital or a local breakable
            // shield.
            return isClient && sessionActive && hasRemoteProjectileId &&
                (isLocalPlayerOrbital || isLocalBreakableShield);
        }

        // Protocol v12.7.13: Bullet Kin, Sniper and every other ordinary
        // shootable enemy are actual Projectile hitboxes. Their local spawn
        // manager can update with a raw nonzero timeslow duration while its
        // paired local EnemyBulletManager remains disabled, strobing the
        // prefab's _OLD_Collider and causing BulletCollisionCheck() to discard
        // otherwise native player bullets. Restore its modifier-normalized
        // enable/disable target immediately after each local grid update;
        // native owner and non-owner Projectile.Update flags still decide hits.
        public static bool ShouldRestoreClientShootableEnemyProjectileCollision(
            bool isClient,
            bool sessionActive,
            bool prefabCollidesWithProjectiles,
            bool prefabCollidesOnlyWithPlayerProjectiles,
            bool isRobotechProjectile,
            int prefabProjectileHitHealth)
        {
            // The prefab must collide with projectiles. It must also be player-only, Robotech, or
            // carry positive projectile hit health.
            return isClient && sessionActive && prefabCollidesWithProjectiles &&
                (prefabCollidesOnlyWithPlayerProjectiles ||
                    isRobotechProjectile ||
                    prefabProjectileHitHealth > 0);
        }

        // Protocol v12.7.14: ProjectileTrapToggler and the true Robot body
        // shield are ephemeral enemy Projectile actors with ordinary
        // BulletCollisionCheck()/OnPreCollision contracts. They are therefore
        // not hard terrain or a blanket prefab whitelist; the authority need
        // only identify an actual remote player's already-normalized bullet.
        // Replica-local projectiles and unowned debris remain local.
        public static bool ShouldForwardClientShootableProjectileHit(
            bool isClient,
            bool sessionActive,
            bool hasRemoteProjectileId,
            bool targetCollidesWithProjectiles,
            bool isLocalPlayerBullet)
        {
            // Forwards only a local player bullet that hits a target with a remote projectile id
            // which collides with projectiles.
            return isClient && sessionActive && hasRemoteProjectileId &&
                targetCollidesWithProjectiles && isLocalPlayerBullet;
        }

        public static bool IsClientShootableProjectileHitTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int rawProjectileId,
            int damageSteps)
        {
            // Any non-zero id is accepted, including negatives. Damage steps must be 1..4.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                rawProjectileId != 0 && damageSteps >= 1 && damageSteps <= 4;
        }

        // A client's origin-room GetAbsoluteParentRoom() can be null in a
        // real hidden-floor spawn path, and GetAbsoluteParentRoomIfAccessible
        // therefore returns null. Only non-null rooms participate. The host's
        // authoritative spawn remains anchored at its own real origin room;
        // Vulcan's remote mirror therefore appears for the owner's client
        // only. A connected origin room still falls back to the value-tuple
        // safety bubble around an unconnectable/null room-object trick.
        public static bool ShouldScopeClientProjectileRoomTargets(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner)
        {
            return isClient && sessionActive && isLocalOwner;
        }

        public static bool ShouldScopeClientBeamRoomTargets(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hitsEnemies)
        {
            // Beam scoping also requires a beam that hits enemies.
            return isClient && sessionActive && isLocalOwner && hitsEnemies;
        }

        // ExplosiveSharksItem must replay a host-created explosive bullet only
        // through its owner client's local inventory/synergy context.
        public static bool ShouldCaptureClientSharkExplosion(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasExplosiveSharksSynergy)
        {
            // Captures only for the local owner when the synergy is present.
            return isClient && sessionActive && isLocalOwner && hasExplosiveSharksSynergy;
        }

        public static bool ShouldOverrideClientProjectileImpactSeek(
            bool isClient,
            bool sessionActive,
            bool applyRandomBounce,
            bool isLocalOwner,
            bool hasNullParentRoom)
        {
            // Overrides only for a random-bounce projectile of the local owner whose parent room
            // is null.
            return isClient && sessionActive && applyRandomBounce && isLocalOwner && hasNullParentRoom;
        }

        public static bool ShouldOverrideClientOrbitalAcquireTarget(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner,
            bool hasRoom)
        {
            // Overrides target acquisition only for the local owner with a room.
            return isClient && sessionActive && isLocalOwner && hasRoom;
        }

        // StunGlandItem, IgniteRotationItem, Rampaging Solider and other
        // nearest-enemy synergies share
        // RoomHandler.GetNearestEnemy, whose native candidates are
        // HealthHaver.AllHealthHavers filtered by room == this. Ownership is
        // intentionally restricted to enemy GameActor producers: slimes, bosses,
        // traps, generic projectiles and generic beams describe a host-owned
        // world object as would be owned by the local client, whereas their own
        // PeriodicEffectResolver / Skullexe Rampaging+synergy owners still run
        // inside this scoped context.
        public static bool ShouldScopeClientNearestEnemyLookup(
            bool isClient,
            bool sessionActive,
            bool isOwnerEligible)
        {
            return isClient && sessionActive && isOwnerEligible;
        }

        // Several persistent synergy drivers are player-general: HallOfAmmoniomTiles,
        // IgniteRotationItem.Update and LateUpdate fire each frame, while
        // Rampaging Solider and TrapPlusItem collect a single nearest enemy.
        // Their side effects
        // are spawned/force-applied in the driving player's current native
        // room, so owner-only activation removes both cosmic duplicates and a
        // remote peer's collected target from the local older/newer dungeon path.
        public static bool ShouldScopeClientAmbientSynergyTargets(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner)
        {
            return isClient && sessionActive && isLocalOwner;
        }

        // Temporary synergy projectiles/beams additionally inherit the Ignite
        // source's CurseOnHit BadHits curse. Only a nonzero actual Projectile
        // owner field proves that exact temporary PlayerController. Guns do not
        // assign owners; remote coop beams have no real BeamController owner.
        // Therefore an owner assigned to the primary player comes only from
        // Rampaging Solider or Blank Giant's null-gun
        // updatePosition -> UpdateProjectile -> SpawnTemporaryProjectile chain.
        // These call the actual planner for ProjectileAngle(0), LibraryAngle(0)
        // and one(1); the duplicate SawnOff child's slightly different native
        // spread planner remains ordinary local trigger feedback.
        public static bool ShouldAttributeCompanionProjectileToPrimaryPlayer(
            bool sessionActive,
            bool ownedByPrimaryPlayer,
            bool hasProjectile)
        {
            return sessionActive && ownedByPrimaryPlayer && hasProjectile;
        }

        // A client that owns no temporary projectile still must not spawn its
        // local source Ignite projectile. That could prechamber local gun ammo;
        // and for Rampaging Solider it could become the driving
        // player's replacement room nearest enemy and target every colocated
        // member's automatic companion trigger. Guns/items may own projectiles
        // directly and are intentionally outside this rule.
        public static bool ShouldScopeClientCompanionRoomTargets(
            bool isClient,
            bool sessionActive,
            bool ownedByPrimaryPlayer)
        {
            return isClient && sessionActive && ownedByPrimaryPlayer;
        }

        // On one client, multiple clone-derived local primary GameActors exist,
        // but a root MonsterBallItem's clone/destroy callbacks are not owner
        // scoped. Rampaging Solider or Blank Giant can therefore
        // update two GUN-less companion trackers in the same tick. Intercept
        // only the concrete player's clone family, never generic loot clones.
        // If that exact player's own MonsterBallTimeoutController already
        // captured one, its converted projectile is the stronger authority.
        public static bool ShouldInterceptClientMonsterBallCapture(
            bool isClient,
            bool sessionActive,
            bool ownedByPrimaryPlayer,
            bool hasDebris)
        {
            return isClient && sessionActive && ownedByPrimaryPlayer && hasDebris;
        }

        public static bool IsMonsterBallCaptureTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyId)
        {
            // Host-side check requiring a matching code and a positive enemy id.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                enemyId > 0;
        }

        // Release converts through the victim's durable component GUID and, at
        // worst, a single 5 s clip identified by that same GUID. Entry order
        // and collection order therefore do not name the wrong victim.
        public static bool ShouldInterceptClientMonsterBallRelease(
            bool isClient,
            bool sessionActive,
            bool ownedByPrimaryPlayer,
            bool hasDebris,
            bool hasStoredGuid)
        {
            return isClient && sessionActive && ownedByPrimaryPlayer && hasDebris && hasStoredGuid;
        }

        public static bool IsMonsterBallReleaseTrapRequest(
            bool isAuthoritativeHost,
            bool sessionActive,
            byte action,
            byte expectedAction,
            int enemyEntryIndex,
            float posX,
            float posY)
        {
            // The entry index must be non-negative and both coordinates finite. NaN or infinite
            // positions are rejected before the host places the released enemy.
            return isAuthoritativeHost && sessionActive && action == expectedAction &&
                enemyEntryIndex >= 0 && !float.IsNaN(posX) && !float.IsInfinity(posX) &&
                !float.IsNaN(posY) && !float.IsInfinity(posY);
        }

        // Dealt-damage senders may respond. This predicate is only the native
        // local participant set; it is not a request to send another wire
        // message or to make the local sender a damage authority.
        public static bool ShouldInvokeClientDealtDamageContextCallback(
            bool hasTarget,
            bool hasDelegate)
        {
            // Role and session are not checked; a target and a delegate are sufficient.
            return hasTarget && hasDelegate;
        }

        public static bool ShouldScopeClientReplicaEnemyCheck(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner)
        {
            return isClient && sessionActive && isLocalOwner;
        }

        public static bool ShouldScopeClientSpawnObjectEnemyCheck(
            bool isClient,
            bool sessionActive,
            bool requireEnemiesInRoom,
            bool isLocalOwner)
        {
            // Scoped only for items that require enemies in the room, used by the local owner.
            return isClient && sessionActive && requireEnemiesInRoom && isLocalOwner;
        }

        // BlankTicketItem is charmed by every ordinary generic Stun variant.
        // Limit the existing player.specRigidbody/room predicate to the user's
        // own frame so six peers do not each discover the same target.
        public static bool ShouldScopeClientDirectStunForward(
            bool isClient,
            bool sessionActive,
            bool isLocalOwner)
        {
            return isClient && sessionActive && isLocalOwner;
        }

        // StunStatusEffectController and the shadow-snare timer expire through
        // Unity Update on every actor, not only the active player. The
        // receiver's ownership relation breaks RPC cycles, while this predicate
        // makes ordinary generic follow-up stuns happen once to the required
        // timer's source player.
        public static bool ShouldSendClientScopedStunRequest(
            bool isClient,
            bool sessionActive,
            bool scopeActive,
            int enemyId,
            bool isBoss,
            float durationSeconds,
            float elapsedSinceLastSend,
            float throttleInterval)
        {
            // Bosses are excluded and the duration must be positive. Sends are throttled per
            // caller-measured interval.
            return isClient && sessionActive && scopeActive && enemyId > 0 && !isBoss &&
                durationSeconds > 0f && elapsedSinceLastSend >= throttleInterval;
        }
    }
}
