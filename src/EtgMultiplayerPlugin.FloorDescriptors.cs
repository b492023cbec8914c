/*
 * Moves the session between floors. On the host, methods shaped as Harmony hooks turn native level
 * loads into numbered floor descriptors, which are broadcast early where allowed or else at
 * BeginHostFloor. Clients defer their own native floor requests unless they are following a host
 * load. They validate each incoming descriptor packet and queue the newest one, applying it once
 * recovery writes flush. Ark resets record a reset code that travels in the next descriptor.
 * Shared timing fields collect timestamps that are logged at load end and readiness.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Copied into the descriptor's lobbyMembers only when BeginHostFloor starts generation 1.
        /// </summary>
        private byte lobbyLoadMembers = 0;
        /// <summary>
        /// Ark reset code for the next descriptor: 0 none, 1 coop past, 2 gunslinger past.
        /// DescribeNativeDestination copies it into arkReset and BeginHostFloor clears it, so each
        /// code rides on a single floor.
        /// </summary>
        private byte pendingArkReset = 0;
        /// <summary>
        /// Raised by LoadCustomLevelHook when it starts a host floor and lowered by
        /// NativeFloorLoadFinalizer. While it is above zero, nested custom level loads pass
        /// straight through and no early descriptors are sent.
        /// </summary>
        private int nativeFloorLoadDepth = 0;
        /// <summary>
        /// Together with earlyDescriptorFloor this records the last early send, so repeated guard
        /// calls for the same epoch and generation send only once.
        /// </summary>
        private uint earlyDescriptorEpoch = 0;
        /// <summary>
        /// Running totals that appear only in log lines.
        /// </summary>
        private long earlyDescriptorSends = 0;
        private long earlyDescriptorSkips = 0;
        private uint floorTimingHostEpoch = 0;
        private long floorTimingHostBroadcastWall = 0;
        private bool floorTimingHostLogged = false;
        private uint floorTimingClientEpoch = 0;
        private long floorTimingClientDescriptorWall = 0;
        private bool floorTimingClientLogged = false;
        /// <summary>
        /// Count of past scenes entered as host floors, used in the PAST-ENTER log.
        /// </summary>
        private long pastDestinations = 0;
        /// <summary>
        /// Newest accepted client descriptor waiting for recovery writes to flush. The wire session
        /// and peer are stamped with it so TickRecoveryFloor can drop it if either changes.
        /// </summary>
        private FloorDescriptor pendingRecoveryFloor;
        private Guid pendingRecoveryFloorWire;
        private PeerHandle pendingRecoveryFloorPeer;
        byte lobbyMembers = 0;
        /// <summary>
        /// Its floor replaces a freshly described destination when a host continuation is pending
        /// and the rat scene loads.
        /// </summary>
        private HostCheckpoint continuingHostCheckpoint;
        /// <summary>
        /// TickRecoveryFloor compares this with myFloor to decide whether the active load has
        /// finished.
        /// </summary>
        private int lastFollowedFloor;
        /// <summary>
        /// Fallback source for CaptureParadoxInfiniteStarterGun when the live inventory has no
        /// matching gun.
        /// </summary>
        private PreArkLoadoutSnapshot preArkLoadoutSnapshot;
        private bool preArkLoadoutClearedByPriorPast;
        private int earlyDescriptorFloor = 0;
        private float earlyDescriptorAt = 0f;
        private int earlyDescriptorSkipFloor = 0;
        private int floorTimingHostFloor = 0;
        private float floorTimingHostBroadcastAt = 0f;
        private float floorTimingHostEarlyAt = 0f;
        private float floorTimingHostPeerReadyAt = 0f;
        private int floorTimingClientFloor = 0;
        private float floorTimingClientDescriptorAt = 0f;
        private float floorTimingClientTimerAt = 0f;
        private float floorTimingClientSnapshotAt = 0f;
        private float floorTimingClientLoadStartAt = 0f;
        private float floorTimingClientLoadEndAt = 0f;
        private float floorTimingClientReadyAt = 0f;
        /// <summary>
        /// -1 means nothing is captured yet. The first id found stays for the rest of the run
        /// because capture returns early once this is set.
        /// </summary>
        private int cachedParadoxInfiniteStarterGunId = -1;
        /// <summary>
        /// Only Eevee players are scanned. The live inventory is searched first, then the pre-Ark
        /// snapshot by pickup id, and the first infinite-ammo gun that the owner cannot drop is
        /// taken.
        /// </summary>
        private void CaptureParadoxInfiniteStarterGun(PlayerController player)
        {
            if ((UnityEngine.Object)player == (UnityEngine.Object)null || player.characterIdentity != PlayableCharacters.Eevee)
            {
                return;
            }
            if (cachedParadoxInfiniteStarterGunId >= 0)
            {
                return;
            }
            if (player.inventory != null && player.inventory.AllGuns != null)
            {
                for (int i = 0; i < player.inventory.AllGuns.Count; i++)
                {
                    Gun gun = player.inventory.AllGuns[i];
                    if ((UnityEngine.Object)gun != (UnityEngine.Object)null && gun.InfiniteAmmo)
                    {
                        // A gun counts as the starter when it is marked undroppable for its
                        // starting owner or cannot be dropped at all.
                        bool locked = gun.PreventStartingOwnerFromDropping || !gun.CanBeDropped;
                        if (locked)
                        {
                            cachedParadoxInfiniteStarterGunId = gun.PickupObjectId;
                            return;
                        }
                    }
                }
            }
            if (preArkLoadoutSnapshot != null && preArkLoadoutSnapshot.guns != null)
            {
                for (int j = 0; j < preArkLoadoutSnapshot.guns.Count; j++)
                {
                    Gun snapshotGun = PickupObjectDatabase.GetById(preArkLoadoutSnapshot.guns[j].pickupId) as Gun;
                    if ((UnityEngine.Object)snapshotGun != (UnityEngine.Object)null && snapshotGun.InfiniteAmmo)
                    {
                        bool snapshotLocked = snapshotGun.PreventStartingOwnerFromDropping || !snapshotGun.CanBeDropped;
                        if (snapshotLocked)
                        {
                            cachedParadoxInfiniteStarterGunId = snapshotGun.PickupObjectId;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only runs in a coop past, whether detected from the game flag or the scene. It repairs a
        /// hollowed or health-capped player and leaves a healthy one alone.
        /// </summary>
        private void ApplyCoopPastLoadoutAndCleanup(PlayerController player)
        {
            bool isCoopPast = GameManager.IsCoopPast || IsCoopPastScene();
            if ((UnityEngine.Object)player == (UnityEngine.Object)null || !isCoopPast)
            {
                return;
            }
            if ((UnityEngine.Object)player.healthHaver != (UnityEngine.Object)null)
            {
                // CursedMaximum below float.MaxValue means some health cap is in force, which also
                // calls for the repair.
                bool needsHeal = player.IsDarkSoulsHollow || player.healthHaver.CursedMaximum < float.MaxValue;
                if (needsHeal)
                {
                    player.HandleDarkSoulsHollowTransition(false);
                    // The cap is lifted before stats are recalculated, so the recalculation no
                    // longer applies the old limit.
                    player.healthHaver.CursedMaximum = float.MaxValue;
                    if ((UnityEngine.Object)player.stats != (UnityEngine.Object)null)
                    {
                        player.stats.RecalculateStats(player, true, false);
                    }
                    // Robot is given armor instead of a heal: armor 2 becomes 6, and armor 8 stays
                    // 8.
                    if (player.characterIdentity == PlayableCharacters.Robot)
                    {
                        player.healthHaver.Armor = Mathf.Max(player.healthHaver.Armor, 6f);
                    }
                    else
                    {
                        player.healthHaver.FullHeal();
                    }
                }
            }
        }

        /// <summary>
        /// Captures the starter gun before the native reset can change the inventory. Only a
        /// hosting, non-client session records the reset code, so clients learn it from the next
        /// descriptor rather than acting on their own.
        /// </summary>
        public static void ArkResetPlayersPrefix(bool isGunslingerPast)
        {
            EtgMultiplayerPlugin mod = Instance;
            if ((UnityEngine.Object)mod != (UnityEngine.Object)null && GameManager.HasInstance && (UnityEngine.Object)GameManager.Instance != (UnityEngine.Object)null)
            {
                mod.CaptureParadoxInfiniteStarterGun(GameManager.Instance.PrimaryPlayer);
            }
            if ((UnityEngine.Object)mod != (UnityEngine.Object)null &&
                mod.sessionStarted &&
                mod.hosting &&
                !mod.IsClient)
            {
                mod.pendingArkReset = isGunslingerPast ? (byte)2 : (byte)1;
                if (!isGunslingerPast)
                {
                    // A coop past reset marks the pre-Ark loadout as already cleared.
                    mod.preArkLoadoutClearedByPriorPast = true;
                }
            }
        }

        /// <summary>
        /// After a coop past reset, the primary player's health is repaired. A gunslinger past is
        /// skipped here.
        /// </summary>
        public static void ArkResetPlayersPostfix(bool isGunslingerPast)
        {
            EtgMultiplayerPlugin mod = Instance;
            if ((UnityEngine.Object)mod == (UnityEngine.Object)null || !mod.sessionStarted)
            {
                return;
            }
            if (!isGunslingerPast &&
                GameManager.HasInstance &&
                (UnityEngine.Object)GameManager.Instance != (UnityEngine.Object)null &&
                (UnityEngine.Object)GameManager.Instance.PrimaryPlayer != (UnityEngine.Object)null)
            {
                mod.ApplyCoopPastLoadoutAndCleanup(GameManager.Instance.PrimaryPlayer);
            }
        }

        /// <summary>
        /// Applies a reset code received with a floor: 1 resets the player to defaults and repairs
        /// them for a coop past, and 2 restores the pre-Ark loadout snapshot. Any other value only
        /// restores visibility and input.
        /// </summary>
        private static void ResetArkPlayer(PlayerController player, byte reset)
        {
            EtgMultiplayerPlugin mod = Instance;
            if ((UnityEngine.Object)mod != (UnityEngine.Object)null)
            {
                mod.CaptureParadoxInfiniteStarterGun(player);
            }
            // The flag is raised for the whole reset and lowered in finally, so a throw inside the
            // reset cannot leave it set.
            ArkController.IsResettingPlayers = true;
            try
            {
                if (reset == 1)
                {
                    player.ResetToFactorySettings(true, true, false);
                    player.CharacterUsesRandomGuns = false;
                    if ((UnityEngine.Object)mod != (UnityEngine.Object)null)
                    {
                        mod.preArkLoadoutClearedByPriorPast = true;
                        mod.ApplyCoopPastLoadoutAndCleanup(player);
                    }
                }
                else if (reset == 2 &&
                    (UnityEngine.Object)mod != (UnityEngine.Object)null)
                {
                    mod.RestorePreArkLoadoutSnapshot(player);
                }
                player.IsVisible = true;
                player.ClearInputOverride("ark");
                player.ClearAllInputOverrides();
            }
            finally
            {
                ArkController.IsResettingPlayers = false;
            }
        }
        /// <summary>
        /// True lets the native delayed load run. It is false only for a client in a started
        /// session that is not following a host load.
        /// </summary>
        public static bool ClientDelayedFloorGuard()
        {
            EtgMultiplayerPlugin mod = Instance;
            return mod == null || !mod.sessionStarted || !mod.IsClient || mod.followingHostLoad;
        }
        /// <summary>
        /// For a client that is not following the host, the next-floor request is deferred as kind
        /// 0 with its delay and the native call is blocked. The host instead tries to send the
        /// descriptor before its own load begins.
        /// </summary>
        public static bool ClientDelayedFloorNextGuard(float delay)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted) return true;
            if (mod.IsClient && !mod.followingHostLoad)
            {
                mod.DeferNativeFloorRequest(0, delay, null);
                return false;
            }
            if (!mod.IsClient) mod.TryEarlyFloorDescriptor(true, null);
            return true;
        }
        /// <summary>
        /// Same as the next-floor guard, but for a custom level: the deferral is kind 1 and carries
        /// the level name.
        /// </summary>
        public static bool ClientDelayedFloorCustomGuard(float delay, string customLevel)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted) return true;
            if (mod.IsClient && !mod.followingHostLoad)
            {
                mod.DeferNativeFloorRequest(1, delay, customLevel);
                return false;
            }
            if (!mod.IsClient) mod.TryEarlyFloorDescriptor(false, customLevel);
            return true;
        }
        /// <summary>
        /// The return value decides whether the native load runs. __state is set only when this
        /// hook starts a host floor, which tells the postfix and finalizer to act.
        /// </summary>
        public static bool LoadCustomLevelHook(string custom, ref bool __state)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted) return true;
            // Deferred as kind 2 with no delay.
            if (mod.IsClient && !mod.followingHostLoad) mod.DeferNativeFloorRequest(2, 0f, custom);
            // A client runs the native load only while following the host, so its own requests
            // never load by themselves.
            if (mod.IsClient) return mod.followingHostLoad;
            mod.NotifyHostCustomLevelLoadedForSequentialPast(custom);
            // Nested loads inside a host floor, and non-host sessions, fall through to the native
            // code.
            if (!mod.hosting || mod.nativeFloorLoadDepth > 0) return true;
            // A host floor already in progress blocks a second load.
            if (mod.hostFloorLoading) return false;
            // When a host continuation is pending and the rat scene loads, the checkpoint's floor
            // is reused, so the generation and seed are not newly derived.
            FloorDescriptor floor = mod.hostContinuationPending && custom == ResourcefulRatScene ? mod.continuingHostCheckpoint.floor : mod.DescribeNativeDestination(custom, false);
            // With no describable destination, the native load runs untracked and __state stays
            // false.
            if (floor == null) return true;
            // If a checkpoint begins, it takes over this load, so the native call is blocked.
            if (mod.TryBeginHostCheckpoint(floor, false, custom)) return false;
            mod.BeginHostFloor(floor);
            mod.nativeFloorLoadDepth++;
            __state = true;
            return true;
        }
        /// <summary>
        /// Post-load handling runs for loads this hook started and for loads a client makes while
        /// following the host.
        /// </summary>
        public static void LoadCustomLevelPostfix(bool __state)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null) return;
            if (__state || mod.followingHostLoad) mod.OnAfterLoadNextLevel();
        }
        /// <summary>
        /// The exception is returned unchanged, so any failure still propagates. The depth is
        /// lowered even when the load threw, which keeps a failed load from leaving nested loads
        /// passing through.
        /// </summary>
        public static Exception NativeFloorLoadFinalizer(bool __state, Exception __exception)
        {
            if (__state && Instance != null && Instance.nativeFloorLoadDepth > 0) Instance.nativeFloorLoadDepth--;
            return __exception;
        }
        /// <summary>
        /// Builds the host descriptor for a destination. With next set, it uses the injected level
        /// name or the native next index, clamped. Otherwise it uses the given custom scene.
        /// Returns null when the game manager, floor list, index reader or level prefab is missing.
        /// </summary>
        private FloorDescriptor DescribeNativeDestination(string custom, bool next)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.dungeonFloors == null || gm.dungeonFloors.Count == 0 || NativeNextFloor == null) return null;
            int native = (int)NativeNextFloor.GetValue(gm);
            string scene = custom;
            if (next)
            {
                if (!string.IsNullOrEmpty(gm.InjectedLevelName)) scene = gm.InjectedLevelName;
                else
                {
                    // With the foyer skipped, index 0 moves to 1. Any index outside the list falls
                    // back to 0.
                    if (GameManager.SKIP_FOYER && native == 0) native = 1;
                    if (native < 0 || native >= gm.dungeonFloors.Count) native = 0;
                    scene = gm.dungeonFloors[native].dungeonSceneName;
                }
            }
            GameLevelDefinition definition = gm.GetLevelDefinitionFromName(scene);
            if (definition == null || string.IsNullOrEmpty(definition.dungeonPrefabPath)) return null;
            // The sequence is the 1-based position of the definition in the floor list: a
            // definition at index 2 gives 3. If it is not listed, the raw native index is used.
            int sequence = native;
            for (int i = 0; i < gm.dungeonFloors.Count; i++)
                if (gm.dungeonFloors[i] == definition) { sequence = i + 1; break; }
            if (string.Equals(scene, "tt_tutorial", StringComparison.Ordinal))
            {
                sequence = 0;
            }
            else if (IsPastScene(scene))
            {
                // Past scenes are capped at the floor count.
                sequence = Math.Min(sequence, gm.dungeonFloors.Count);
            }
            FloorDescriptor d = new FloorDescriptor();
            d.epoch = sessionEpoch;
            // The next generation follows the host's counter, and the seed is derived from the
            // host seed and that generation, so each floor gets a distinct seed.
            d.generation = hostFloorCounter + 1;
            d.seed = DerivedSeed(hostSeed, d.generation);
            d.nextIndex = sequence;
            d.scene = scene;
            string destinationKey;
            if (CompatApi.CustomFloors.TryGetKey(scene, out destinationKey))
            {
                d.customFloorKey = destinationKey;
                // Registered custom floors clamp the index into 0 to the floor count: -1 becomes
                // 0.
                d.nextIndex = Math.Min(Math.Max(0, sequence), gm.dungeonFloors.Count);
            }
            // The wire values are 4 for boss rush, 5 for super boss rush and 0 otherwise.
            d.bossRushMode = gm.CurrentGameMode == GameManager.GameMode.BOSSRUSH ? (byte)4 : gm.CurrentGameMode == GameManager.GameMode.SUPERBOSSRUSH ? (byte)5 : (byte)0;
            d.restart = nextFloorRestartsRun;
            d.cloneSlot = teamCloneSlot;
            // Bit 0 marks a coop past and bit 1 a gunslinger past, so both together give 3.
            // BuildFloorDescriptor packs this into the low two bits of byte 7.
            byte wirePastMode = (byte)((GameManager.IsCoopPast ? 1 : 0) | (GameManager.IsGunslingerPast ? 2 : 0));
            d.pastMode = wirePastMode;
            d.arkReset = pendingArkReset;
            if (gm.CurrentGameMode == GameManager.GameMode.SHORTCUT)
            {
                d.shortcutFloor = (byte)gm.LastShortcutFloorLoaded;
                d.firstShortcutFloor = gm.IsLoadingFirstShortcutFloor;
            }
            // Only the rat scene carries a rat solution.
            if (d.scene == ResourcefulRatScene) d.ratSolution = CaptureRatSolution();
            return d;
        }
        /// <summary>
        /// With recovery enabled, an early send is allowed only for checkpoint bypass, restarts,
        /// pending continuations or past scenes. Any other descriptor waits for BeginHostFloor.
        /// </summary>
        private bool HostEarlyFloorDescriptorAllowed(FloorDescriptor floor)
        {
            if (floor == null) return false;
            if (!recoveryRuntimeEnabled) return true;
            if (checkpointLoadBypass) return true;
            if (floor.restart) return true;
            if (hostContinuationPending) return true;
            if (IsPastScene(floor.scene)) return true;
            return false;
        }
        private void TryEarlyFloorDescriptor(bool next, string custom)
        {
            // Host only, and only after a nonzero epoch exists.
            if (!hosting || IsClient || !sessionStarted || sessionEpoch == 0) return;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsLoadingLevel || gm.IsFoyer || hostFloorLoading || nativeFloorLoadDepth > 0) return;
            byte mode = (byte)gm.CurrentGameMode;
            // Boss rush modes never get early descriptors.
            if (mode == (byte)GameManager.GameMode.BOSSRUSH || mode == (byte)GameManager.GameMode.SUPERBOSSRUSH) return;
            FloorDescriptor d = DescribeNativeDestination(next ? null : custom, next);
            // Generation 1 is never sent early, so the first floor always goes out through
            // BeginHostFloor.
            if (d == null || d.generation < 2) return;
            if (d.epoch == earlyDescriptorEpoch && d.generation == earlyDescriptorFloor) return;
            if (!HostEarlyFloorDescriptorAllowed(d))
            {
                earlyDescriptorSkips++;
                // Skips are counted every time, but each generation is logged only once.
                if (earlyDescriptorSkipFloor == d.generation) return;
                earlyDescriptorSkipFloor = d.generation;
                LogBoth("FLOOR-DESCRIPTOR-EARLY-SKIP gen=" + d.generation + " scene=" + d.scene +
                    " reason=checkpoint-barrier-pending (descriptor stays at BeginHostFloor; moving it earlier would cancel the client's checkpoint upload) skips=" + earlyDescriptorSkips);
                return;
            }
            earlyDescriptorEpoch = d.epoch;
            earlyDescriptorFloor = d.generation;
            int peers = SendEarlyFloorDescriptor(d);
            earlyDescriptorSends++;
            earlyDescriptorAt = Time.unscaledTime;
            LogBoth("FLOOR-DESCRIPTOR-EARLY gen=" + d.generation + " epoch=" + d.epoch + " scene=" + d.scene + " seed=" + d.seed +
                " nativeNext=" + d.nextIndex + " peers=" + peers + " sends=" + earlyDescriptorSends + " (destination fixed, host native load not started)");
        }
        /// <summary>
        /// Sends to peers that have an assigned slot and a lastRx below 8, and returns how many
        /// were sent.
        /// </summary>
        private int SendEarlyFloorDescriptor(FloorDescriptor floor)
        {
            int sent = 0;
            if (!hosting || IsClient || floor == null) return 0;
            floor.rainbow = GameStatsManager.Instance.rainbowRunToggled;
            foreach (Peer peer in peers.Values)
            {
                if (peer.assignedSlot <= 0 || peer.lastRx >= 8f) continue;
                // A fresh packet is built per peer because byte 25, the resume flag, is
                // overwritten with that peer's own hostResumeRequired.
                byte[] packet = BuildFloorDescriptor(floor);
                packet[25] = peer.hostResumeRequired ? (byte)1 : (byte)0;
                SendTo(packet, peer.handle);
                sent++;
            }
            return sent;
        }

        /// <summary>
        /// Milliseconds since local midnight, so it wraps daily. It is only written to logs.
        /// </summary>
        private static long FloorTimingWallMs()
        {
            return (long)DateTime.Now.TimeOfDay.TotalMilliseconds;
        }
        /// <summary>
        /// A negative input is the unset marker and yields "none". For example, later 2.5 and
        /// earlier 2.0 give "500".
        /// </summary>
        private static string FloorTimingDeltaMs(float later, float earlier)
        {
            if (later < 0f || earlier < 0f) return "none";
            float delta = (later - earlier) * 1000f;
            if (float.IsNaN(delta) || float.IsInfinity(delta)) return "none";
            return Mathf.RoundToInt(delta).ToString();
        }
        private void BeginHostFloorTiming(FloorDescriptor floor)
        {
            floorTimingHostFloor = floor.generation;
            floorTimingHostEpoch = floor.epoch;
            floorTimingHostBroadcastAt = Time.unscaledTime;
            floorTimingHostBroadcastWall = FloorTimingWallMs();
            // The early lead is kept only when the early send matched this exact epoch and
            // generation.
            floorTimingHostEarlyAt = earlyDescriptorEpoch == floor.epoch && earlyDescriptorFloor == floor.generation ? earlyDescriptorAt : -1f;
            floorTimingHostLogged = false;
            floorTimingHostPeerReadyAt = -1f;
        }
        private void LogHostFloorTiming()
        {
            // Logs once per floor, and only after BeginHostFloorTiming has run.
            if (floorTimingHostLogged || floorTimingHostBroadcastAt < 0f) return;
            floorTimingHostLogged = true;
            bool early = floorTimingHostEarlyAt >= 0f;
            LogBoth("FLOOR-TIMING role=host event=load-end gen=" + floorTimingHostFloor + " epoch=" + floorTimingHostEpoch +
                " scene=" + (currentFloorDescriptor == null ? "?" : currentFloorDescriptor.scene) +
                " early=" + (early ? 1 : 0) + " earlyLeadMs=" + (early ? FloorTimingDeltaMs(floorTimingHostBroadcastAt, floorTimingHostEarlyAt) : "none") +
                " descriptorWallMs=" + floorTimingHostBroadcastWall +
                " loadMs=" + FloorTimingDeltaMs(Time.unscaledTime, floorTimingHostBroadcastAt) +
                " earlySendsTotal=" + earlyDescriptorSends + " earlySkipsTotal=" + earlyDescriptorSkips +
                " peerReady=" + (floorTimingHostPeerReadyAt >= 0f ? FloorTimingDeltaMs(floorTimingHostPeerReadyAt, floorTimingHostBroadcastAt) : "none") +
                " wallMs=" + FloorTimingWallMs());
        }
        /// <summary>
        /// Every later stage is reset to -1, so stages never stamped for this floor appear as
        /// "none" in the load-end log.
        /// </summary>
        private void BeginClientFloorTiming(FloorDescriptor floor)
        {
            floorTimingClientFloor = floor.generation;
            floorTimingClientEpoch = floor.epoch;
            floorTimingClientDescriptorAt = Time.unscaledTime;
            floorTimingClientDescriptorWall = FloorTimingWallMs();
            floorTimingClientTimerAt = -1f;
            floorTimingClientSnapshotAt = -1f;
            floorTimingClientLoadStartAt = -1f;
            floorTimingClientLoadEndAt = -1f;
            floorTimingClientReadyAt = -1f;
            floorTimingClientLogged = false;
        }
        private void LogClientFloorTimingLoadEnd()
        {
            if (floorTimingClientLogged || floorTimingClientDescriptorAt < 0f) return;
            floorTimingClientLogged = true;
            LogBoth("FLOOR-TIMING role=client event=load-end gen=" + floorTimingClientFloor + " epoch=" + floorTimingClientEpoch +
                " scene=" + (currentFloorDescriptor == null ? "?" : currentFloorDescriptor.scene) +
                " descriptorWallMs=" + floorTimingClientDescriptorWall +
                " descriptorToLoadStartMs=" + FloorTimingDeltaMs(floorTimingClientLoadStartAt, floorTimingClientDescriptorAt) +
                " startup=[timerMs=" + FloorTimingDeltaMs(floorTimingClientTimerAt, floorTimingClientDescriptorAt) +
                ",snapshotWaitMs=" + FloorTimingDeltaMs(floorTimingClientSnapshotAt, floorTimingClientTimerAt) +
                ",prepareMs=" + FloorTimingDeltaMs(floorTimingClientLoadStartAt, floorTimingClientSnapshotAt) +
                "] loadMs=" + FloorTimingDeltaMs(floorTimingClientLoadEndAt, floorTimingClientLoadStartAt) +
                " wallMs=" + FloorTimingWallMs());
        }
        private void LogClientFloorTimingReadySent()
        {
            // This log has no once flag, so each call while a descriptor timestamp exists writes a
            // line.
            if (floorTimingClientReadyAt < 0f || floorTimingClientDescriptorAt < 0f) return;
            LogBoth("FLOOR-TIMING role=client event=ready-sent gen=" + floorTimingClientFloor + " epoch=" + floorTimingClientEpoch +
                " slot=" + mySlot + " loadEndToReadyMs=" + FloorTimingDeltaMs(floorTimingClientReadyAt, floorTimingClientLoadEndAt) +
                " descriptorToReadyMs=" + FloorTimingDeltaMs(floorTimingClientReadyAt, floorTimingClientDescriptorAt) +
                " wallMs=" + FloorTimingWallMs());
        }
        /// <summary>
        /// Only the first peer-ready after a broadcast is recorded. Gen and epoch come from
        /// hostFloorCounter and sessionEpoch.
        /// </summary>
        private void LogHostPeerFloorTiming(int slot, float now)
        {
            if (floorTimingHostPeerReadyAt >= 0f || floorTimingHostBroadcastAt < 0f) return;
            floorTimingHostPeerReadyAt = now;
            LogBoth("FLOOR-TIMING role=host event=peer-ready gen=" + hostFloorCounter + " epoch=" + sessionEpoch + " slot=" + slot +
                " descriptorToPeerReadyMs=" + FloorTimingDeltaMs(now, floorTimingHostBroadcastAt) +
                " wallMs=" + FloorTimingWallMs());
        }
        /// <summary>
        /// Starts a host floor. Recovery writes must flush first, and the descriptor becomes
        /// current before the counter, seed and broadcast, so the session state that goes out
        /// carries the new floor. Timing starts just before the broadcast, so loadMs is measured
        /// from it.
        /// </summary>
        private void BeginHostFloor(FloorDescriptor floor)
        {
            RequireRecovery(FlushRecoveryWrites(true, false), "Cannot begin host floor before recovery writes complete.");
            floor.rainbow = GameStatsManager.Instance.rainbowRunToggled;
            RequireRatSolution(floor);
            // The reset code is already in this descriptor, so clearing it keeps it off later
            // floors.
            pendingArkReset = 0;
            PrepareCoopFloorLoad(floor.generation);
            ResetLayoutForHostFloor();
            nextFloorRestartsRun = false;
            ClearEnemies();
            currentFloorDescriptor = floor;
            teamCloneSlot = 0;
            if (floor.generation == 1) floor.lobbyMembers = lobbyLoadMembers;
            hostFloorCounter = floor.generation;
            ResetHeartStorageFloor();
            hostFloorLoading = true;
            HoldLobbyLoadInput();
            InitializeSeed(floor.seed);
            BeginHostFloorTiming(floor);
            BroadcastSessionState();
            LogBoth("World " + floor.generation + " destination=" + floor.scene + " seed=" + floor.seed + " nativeNext=" + floor.nextIndex + " bossRushMode=" + floor.bossRushMode);
            if (IsPastScene(floor.scene))
            {
                pastDestinations++;
                PlayerController primary = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
                // Participants counts assigned peers plus the host.
                LogBoth("PAST-ENTER scene=" + floor.scene + " gen=" + floor.generation + " star=self char=" + (primary == null ? "unknown" : primary.characterIdentity.ToString()) + " participants=" + (CountAssigned() + 1) + " following=0 destinations=" + pastDestinations);
            }
        }

        /// <summary>
        /// Layout: 0–3 Magic, 4 type 11, 5 clone slot, 6 scene length, 7 past, ark, shortcut and
        /// first-shortcut bits, 8 epoch, 12 generation, 16 seed, 20 next index, 24
        /// restart/rainbow/route-index flags, 25 resume, 26 lobby members, 27 boss rush, then the
        /// ASCII scene. A 10-character rat scene without route indexing adds a 6-byte solution,
        /// giving 44 bytes.
        /// </summary>
        private static byte[] BuildFloorDescriptor(FloorDescriptor floor)
        {
            RequireRatSolution(floor);
            string wireScene;
            bool transportSupportsRouteIndex;
            // A destination the wire layer cannot encode throws rather than sending a packet.
            if (!CompatCustomFloorWire.TrySelectHostWireDestination(floor.scene, floor.customFloorKey, floor.bossRushMode, floor.pastMode, floor.arkReset, floor.shortcutFloor, out wireScene, out transportSupportsRouteIndex))
                throw new InvalidOperationException("Invalid custom floor destination: " + floor.scene);
            byte[] sceneBytes = Encoding.ASCII.GetBytes(wireScene);
            byte[] packet = new byte[28 + sceneBytes.Length + (!transportSupportsRouteIndex && floor.scene == ResourcefulRatScene ? 6 : 0)];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 11; packet[5] = floor.cloneSlot; packet[6] = (byte)sceneBytes.Length;
            // Bits 0–1 hold pastMode, 2–3 arkReset, 4–6 shortcutFloor and 7 the first-shortcut
            // flag. AcceptFloorDescriptor unpacks them with the same masks.
            packet[7] = (byte)(floor.pastMode | (floor.arkReset << 2)
                | (floor.shortcutFloor << 4)
                | (floor.firstShortcutFloor ? 128 : 0));
            Array.Copy(BitConverter.GetBytes(floor.epoch), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(floor.generation), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(floor.seed), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(floor.nextIndex), 0, packet, 20, 4);
            packet[24] = (byte)((floor.restart ? 1 : 0) | (floor.rainbow ? 2 : 0)
                | (transportSupportsRouteIndex ? 4 : 0));
            // Lobby members are sent as 0 on a resume, which matches the receiver's rule that
            // members never accompany a resume.
            packet[25] = floor.resume ? (byte)1 : (byte)0; packet[26] = floor.resume ? (byte)0 : floor.lobbyMembers;
            packet[27] = floor.bossRushMode;
            Array.Copy(sceneBytes, 0, packet, 28, sceneBytes.Length);
            if (!transportSupportsRouteIndex && floor.scene == ResourcefulRatScene) Array.Copy(floor.ratSolution, 0, packet, 28 + sceneBytes.Length, 6);
            return packet;
        }
        private static bool IsFloorDescriptorPacket(byte[] data)
        {
            return CompatCustomFloorWire.IsCompletePacket(data);
        }
        /// <summary>
        /// Decodes the layout that BuildFloorDescriptor writes and drops the packet on any failed
        /// check. Only an unregistered custom destination leaves a trace, through linkError and a
        /// log line. Valid packets go to QueueRecoveryFloor.
        /// </summary>
        private void AcceptFloorDescriptor(byte[] packet)
        {
            if (!CompatCustomFloorWire.IsCompletePacket(packet))
                return;
            string scene;
            string customKey;
            bool routeIndexed;
            CompatCustomFloorRejectReason rejectReason;
            if (!CompatCustomFloorWire.TryResolveClientWireDestination(
                packet,
                CompatApi.CustomFloors,
                out scene,
                out customKey,
                out routeIndexed,
                out rejectReason))
            {
                if (rejectReason == CompatCustomFloorRejectReason.UnregisteredDestination)
                {
                    linkError = "Missing local custom floor destination: " + customKey;
                    LogBoth("CUSTOM-FLOOR-REFUSED key=" + customKey + " gen=" + BitConverter.ToInt32(packet, 12) +
                        " epoch=" + BitConverter.ToUInt32(packet, 8) +
                        " reason=unregistered-local-destination (no fallback; readiness remains false)");
                }
                return;
            }

            FloorDescriptor floor = new FloorDescriptor();
            floor.epoch = BitConverter.ToUInt32(packet, 8);
            floor.generation = BitConverter.ToInt32(packet, 12);
            floor.seed = BitConverter.ToInt32(packet, 16);
            floor.nextIndex = BitConverter.ToInt32(packet, 20);
            floor.scene = scene;
            floor.customFloorKey = customKey;
            floor.restart = (packet[24] & 1) != 0;
            floor.rainbow = (packet[24] & 2) != 0;
            floor.resume = packet[25] == 1;
            floor.lobbyMembers = packet[26];
            floor.bossRushMode = packet[27];
            floor.cloneSlot = packet[5];
            floor.pastMode = (byte)(packet[7] & 3);
            floor.arkReset = (byte)((packet[7] >> 2) & 3);
            floor.shortcutFloor = (byte)((packet[7] >> 4) & 7);
            floor.firstShortcutFloor = (packet[7] & 128) != 0;
            bool resourcefulInPacket = floor.scene == ResourcefulRatScene;
            if (!routeIndexed && resourcefulInPacket)
            {
                // The packet length must be exact, so a missing or extra solution byte rejects it.
                if (packet.Length != 28 + scene.Length + 6) return;
                floor.ratSolution = new byte[6];
                Array.Copy(packet, 28 + scene.Length, floor.ratSolution, 0, 6);
                if (!ValidRatSolution(floor.ratSolution)) return;
            }
            // Bounds: generation from 1 to TrapOwnerFamily, next index from 0 to 100, flag byte up
            // to 7 when route indexed and otherwise 3. Restart is allowed only on generation 1
            // without resume. Lobby members are allowed only on generation 1 without resume, with
            // bit 0 set and the high nibble clear: 0x02 and 0x12 both fail.
            if (floor.epoch == 0 || floor.generation < 1 || floor.generation > TrapOwnerFamily || floor.seed < 0 ||
                floor.nextIndex < 0 || floor.nextIndex > 100 || (routeIndexed ? packet[24] > 7 : packet[24] > 3) ||
                packet[25] > 1 || floor.cloneSlot > 4 || !BossRushRoutes.ValidDestination(floor.bossRushMode, floor.nextIndex, floor.scene) ||
                !ValidPastRoute(floor) || !ValidShortcutRoute(floor) || (floor.restart && floor.generation != 1 || floor.restart && floor.resume ||
                floor.lobbyMembers != 0 && (floor.generation != 1 || floor.resume || (floor.lobbyMembers & 1) == 0 ||
                (floor.lobbyMembers & 0xF0) != 0 || FoyerLobbyRules.Count(floor.lobbyMembers) < 2)))
                return;
            // Raw scene names may contain only letters, digits and underscores.
            if (!routeIndexed)
                for (int i = 0; i < floor.scene.Length; i++) { char c = floor.scene[i]; if (!char.IsLetterOrDigit(c) && c != '_') return; }
            GameManager gm = GameManager.Instance;
            // Destination availability is checked only when the floor list is loaded.
            if (gm != null && gm.dungeonFloors != null && gm.dungeonFloors.Count > 0 && !FloorDestinationAvailable(floor, gm)) return;
            QueueRecoveryFloor(floor);
        }
        /// <summary>
        /// Keeps only descriptors newer than the current state and than any already queued. Epochs
        /// are compared by wrapped subtraction: epoch 1 against 0xFFFFFFFF gives +2 and counts as
        /// newer.
        /// </summary>
        private void QueueRecoveryFloor(FloorDescriptor floor)
        {
            // Before the session starts, every epoch counts as different, so the same-epoch
            // generation checks are skipped.
            bool differentEpoch = !sessionStarted || floor.epoch != sessionEpoch;
            if (sessionStarted && differentEpoch && unchecked((int)(floor.epoch - sessionEpoch)) < 0)
            {
                return; // Ignore descriptors from an earlier epoch.
            }
            // Within the same epoch, the generation must be above the current descriptor and no
            // lower than myFloor.
            if (!differentEpoch && currentFloorDescriptor != null && floor.generation <= currentFloorDescriptor.generation)
            {
                return;
            }
            if (!differentEpoch && floor.generation < myFloor)
            {
                return;
            }
            if (pendingRecoveryFloor != null)
            {
                int compare = unchecked((int)(floor.epoch - pendingRecoveryFloor.epoch));
                if (compare < 0 ||
                    (floor.epoch == pendingRecoveryFloor.epoch &&
                     floor.generation <= pendingRecoveryFloor.generation))
                {
                    return; // Preserve the newest queued descriptor.
                }
            }
            pendingRecoveryFloor = floor;
            // The wire session and peer are recorded at queue time so a later session or peer
            // change can invalidate the entry.
            pendingRecoveryFloorWire = wireSessionId;
            pendingRecoveryFloorPeer = manualPeer;
        }
        /// <summary>
        /// Called repeatedly. It drops the queued descriptor if the client role, wire session or
        /// peer changed, and applies it only once FlushRecoveryWrites reports success.
        /// </summary>
        private void TickRecoveryFloor()
        {
            FloorDescriptor queued = pendingRecoveryFloor;
            if (queued == null)
            {
                return;
            }
            if (!IsClient || pendingRecoveryFloorWire != wireSessionId ||
                !pendingRecoveryFloorPeer.Equals(manualPeer))
            {
                pendingRecoveryFloor = null;
                return;
            }
            // The active load counts as finished when the followed floor equals myFloor and no
            // recovery or host resume is outstanding. This is passed to the flush.
            bool activeLoadFinished = sessionStarted && currentFloorDescriptor != null && myFloor > 0 &&
                lastFollowedFloor == myFloor && !clientRecoveryRequired && !clientHostResumeRequired;

            if (!FlushRecoveryWrites(activeLoadFinished, false)) return;
            // The entry is cleared before it is applied, so even if ApplyRecoveryFloor throws, the
            // same descriptor is not applied again.
            pendingRecoveryFloor = null;
            ApplyRecoveryFloor(queued);
        }
    }
}
