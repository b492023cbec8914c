/*
 * Handles networked reward pedestals in a co-op session and an opt-in, throttled replacement for
 * local player mesh discovery. NetworkPedestalInteract and NetworkPedestalPickup are written as
 * Harmony prefixes. For a tracked pedestal they skip the game's own logic; the client then sends a
 * claim, or the host commits the pickup directly. Untracked boss pedestals are blocked.
 * TickPedestalViews builds missing views a few at a time. RetirePedestalView and
 * ClearPedestalViews undo the room, minimap and display registrations through reflection. The
 * PERF-P2 members install, switch and remove their own prefixes, keep counters that PerfP2Receipt
 * reports, and fail closed whenever patching throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Dungeonator;

// Multiplayer prototype for Enter the Gungeon local mods.
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Unscaled time before which TickPedestalViews does nothing. ClearPedestalViews resets it
        /// to 0 so the next tick runs at once.
        /// </summary>
        private float pedestalViewAt;
        /// <summary>
        /// Position where the next TickPedestalViews pass resumes. It is taken modulo the current
        /// pickup count, so a shrinking dictionary still gives a valid start.
        /// </summary>
        private int pedestalViewCursor;
        /// <summary>
        /// Number of retirements whose parent room could not be found. ClearPedestalViews resets
        /// it, and the diagnostic log line reports it.
        /// </summary>
        private int pedestalRetireRoomMissing;
        /// <summary>
        /// Reused for each projectile's child sprites, so the reuse scan does not allocate a new
        /// list per projectile.
        /// </summary>
        private readonly List<tk2dBaseSprite> perfP2SpriteScratch = new List<tk2dBaseSprite>();
        /// <summary>
        /// Maps each local trail controller to its source entry: the owning projectile, the cached
        /// trail sprite and the captured description. Destroyed controllers are pruned during the
        /// reuse scan.
        /// </summary>
        private readonly Dictionary<TrailController, PlayerTrailSource> localPlayerTrails = new Dictionary<TrailController, PlayerTrailSource>();
        /// <summary>
        /// Copy of localPlayerTrails, so entries can be removed from the dictionary while this copy
        /// is iterated.
        /// </summary>
        private readonly List<KeyValuePair<TrailController, PlayerTrailSource>> scratchTrailSnapshot = new List<KeyValuePair<TrailController, PlayerTrailSource>>();
        /// <summary>
        /// Any pedestal whose parent room is in this set counts as a boss pedestal in
        /// IsNetworkBossPedestal.
        /// </summary>
        private readonly HashSet<RoomHandler> bossRewardRooms = new HashSet<RoomHandler>();

        // One diagnostic line describing whether a pedestal claim could be accepted for a slot.
        private void TracePedestalClaim(int slot, NetPickup entry, string phase) {
            // Pickups that are not pedestals (variant 0) produce no trace.
            if (entry.pedestalVariant == 0) return;
            // Any exception is reduced to a short line naming only the exception type, so a
            // diagnostic never throws into its caller.
            try {
                Vector2 pos;
                bool hasPos = TryCoopPosition(slot, out pos);
                GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
                DungeonData data = game == null || game.Dungeon == null ? null : game.Dungeon.data;
                bool posFinite = hasPos && IsFinite(pos.x) && IsFinite(pos.y);
                // Without a finite position the cell is (-1,-1), and cellValid is false anyway
                // because it also requires posFinite.
                IntVector2 cell = posFinite ? pos.ToIntVector2(VectorConversions.Round) : new IntVector2(-1, -1);
                IntVector2 target = entry.position.ToIntVector2(VectorConversions.Round);
                bool cellValid = posFinite && data != null && data.CheckInBoundsAndValid(cell);
                bool targetValid = data != null && data.CheckInBoundsAndValid(target);
                // The player's room must be non-null as well as equal to the target's room, so two
                // cells outside any room never count as the same room.
                bool sameRoom = cellValid && targetValid && data.GetAbsoluteRoomFromPosition(cell) != null && data.GetAbsoluteRoomFromPosition(cell) == data.GetAbsoluteRoomFromPosition(target);
                // Uses the live view's sprite when a view exists, otherwise the variant's prefab,
                // so bounds can be logged before the view is built.
                RewardPedestal shape = entry.pedestal != null ? entry.pedestal : PedestalPrefab(entry.pedestalVariant);
                bool hasShape = shape != null && shape.sprite != null;
                Bounds bounds = hasShape ? shape.sprite.GetBounds() : default(Bounds);
                // The sprite bounds are treated as offsets from the pedestal origin and moved to
                // entry.position to give a world-space box.
                if (hasShape) bounds.SetMinMax(bounds.min + (Vector3)entry.position, bounds.max + (Vector3)entry.position);
                float distanceSq = float.NaN;
                if (posFinite && hasShape) {
                    // Clamping each axis gives the nearest point of the box. Example: player at
                    // (5,3), box x 1..2 and y 2..4 gives nearest (2,3) and distanceSq 9. A player
                    // inside the box gets 0.
                    Vector2 nearest = new Vector2(Mathf.Clamp(pos.x, bounds.min.x, bounds.max.x), Mathf.Clamp(pos.y, bounds.min.y, bounds.max.y));
                    distanceSq = (pos - nearest).sqrMagnitude;
                }
                Peer remote;
                bool hasRemote = remotePlayers.TryGetValue(slot, out remote);
                PlayerVitals vitals;
                bool hasVitals = playerVitals.TryGetValue(slot, out vitals);
                CultureInfo inv = CultureInfo.InvariantCulture;
                StringBuilder sb = new StringBuilder("PEDESTAL-CLAIM-STATE phase=");
                sb.Append(phase);
                sb.Append(" net=").Append(entry.netId);
                sb.Append(" item=").Append(entry.pickupObjectId);
                sb.Append(" slot=").Append(slot);
                sb.Append(" floor=").Append(myFloor);
                // Reruns the same reach test NetworkPedestalInteract uses, so the log shows what
                // that check returns at this phase.
                sb.Append(" acceptedRecheck=").Append(PedestalClaimInReach(slot, entry));
                sb.Append(" claimed=").Append(entry.claimed);
                sb.Append(" settlementPending=").Append(settlementPending);
                sb.Append(" settlementFinalized=").Append(settlementFinalized);
                sb.Append(" checkpoint=").Append(CheckpointLocalBlocked);
                sb.Append(" down=").Append(IsCoopDown(slot));
                sb.Append(" positionAvailable=").Append(hasPos);
                // The "R" format with the invariant culture writes floats that round-trip exactly,
                // with a dot as decimal separator.
                sb.Append(" x=").Append(hasPos ? pos.x.ToString("R", inv) : "unknown");
                sb.Append(" y=").Append(hasPos ? pos.y.ToString("R", inv) : "unknown");
                sb.Append(" game=").Append(game != null);
                sb.Append(" loading=").Append(game != null && game.IsLoadingLevel);
                sb.Append(" data=").Append(data != null);
                sb.Append(" cellValid=").Append(cellValid);
                sb.Append(" targetValid=").Append(targetValid);
                sb.Append(" sameRoom=").Append(sameRoom);
                sb.Append(" shape=").Append(!hasShape ? "missing" : entry.pedestal != null ? "view" : "prefab");
                sb.Append(" minX=").Append(hasShape ? bounds.min.x.ToString("R", inv) : "unknown");
                sb.Append(" minY=").Append(hasShape ? bounds.min.y.ToString("R", inv) : "unknown");
                sb.Append(" maxX=").Append(hasShape ? bounds.max.x.ToString("R", inv) : "unknown");
                sb.Append(" maxY=").Append(hasShape ? bounds.max.y.ToString("R", inv) : "unknown");
                sb.Append(" distanceSq=").Append(posFinite && hasShape ? distanceSq.ToString("R", inv) : "unknown");
                sb.Append(" remoteHasPos=").Append(hasRemote && remote.hasPos);
                sb.Append(" remoteFloor=").Append(hasRemote ? remote.floor.ToString(inv) : "unknown");
                // Seconds since the last packet from that slot's peer.
                sb.Append(" remoteAge=").Append(hasRemote ? (Time.unscaledTime - remote.lastPacketTime).ToString("R", inv) : "unknown");
                sb.Append(" offsetX=").Append(hasVitals ? vitals.hitboxOffset.x.ToString("R", inv) : "unknown");
                sb.Append(" offsetY=").Append(hasVitals ? vitals.hitboxOffset.y.ToString("R", inv) : "unknown");
                LogBoth(sb.ToString());
            }
            catch (Exception e) {
                LogBoth("PEDESTAL-CLAIM-STATE unavailable phase=" + phase + " net=" + entry.netId + " error=" + e.GetType().Name);
            }
        }

        /// <summary>
        /// Returning true lets the game's interact run, and false skips it. Outside a session the
        /// original always runs. For an untracked pedestal it runs unless the pedestal counts as a
        /// boss pedestal.
        /// </summary>
        public static bool NetworkPedestalInteract(RewardPedestal __instance, PlayerController player) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            NetPickup entry;
            if (!plugin.pedestalPickups.TryGetValue(__instance, out entry)) return !plugin.IsNetworkBossPedestal(__instance);
            // Every condition must hold: the primary player is alive, not a ghost and not
            // input-overridden; nothing is downed, settling or blocked; the owner is unset or this
            // participant; and the player is in reach. Reach is measured from the client's own
            // slot, or slot 0 on the host.
            bool canClaim = !entry.claimed && !__instance.pickedUp && player != null && GameManager.HasInstance
                && player == GameManager.Instance.PrimaryPlayer
                && player.healthHaver != null && !player.healthHaver.IsDead && !player.IsGhost && !player.IsInputOverridden
                && !plugin.localDowned && !plugin.settlementPending && !plugin.settlementFinalized
                && !plugin.ClientRecoveryBlocked && !plugin.CheckpointLocalBlocked
                && (entry.owner == Guid.Empty || entry.owner == plugin.participantId)
                && plugin.PedestalClaimInReach(plugin.IsClient ? plugin.mySlot : 0, entry);
            // A tracked pedestal always skips the original, even when the claim is refused.
            if (!canClaim) return false;
            if (plugin.IsClient) {
                // pendingClaim makes only the first interaction send a claim, so repeated presses
                // while waiting do not send duplicate packets.
                if (!entry.pendingClaim) {
                    entry.pendingClaim = true;
                    plugin.SendPickupClaim(entry);
                }
            } else if (plugin.TryAcquireSharedPickup(entry.state, null, player)) {
                plugin.CommitHostPickup(entry, 0);
            }
            return false;
        }

        private bool IsNetworkBossPedestal(RewardPedestal pedestal) {
            if (pedestal == null) return false;
            int stage;
            RoomHandler room = PedestalViewParentRoom(pedestal, out stage);
            // && binds tighter than ||, so the mastery-token test is one grouped clause. A null
            // room is simply not contained in the set.
            return pedestal.IsBossRewardPedestal || bossRewardRooms.Contains(room)
                || pedestal.contents != null && GameManager.HasInstance && GameManager.Instance.Dungeon != null
                   && pedestal.contents.PickupObjectId == GameManager.Instance.Dungeon.BossMasteryTokenItemId;
        }

        /// <summary>
        /// The original pickup runs only outside a session, or for a pedestal that is neither
        /// tracked nor a boss pedestal.
        /// </summary>
        public static bool NetworkPedestalPickup(RewardPedestal __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !plugin.pedestalPickups.ContainsKey(__instance) && !plugin.IsNetworkBossPedestal(__instance);
        }

        /// <summary>
        /// Setting pickedUp and removing the pedestal from pedestalPickups come first, so interact
        /// and pickup attempts on it stop being treated as a live claim. Clearing entry.pedestal at
        /// the end lets TickPedestalViews rebuild the view later if the entry is still unclaimed.
        /// </summary>
        private void RetirePedestalView(NetPickup entry) {
            RewardPedestal pedestal = entry.pedestal;
            if (pedestal == null) return;
            pedestal.pickedUp = true;
            pedestalPickups.Remove(pedestal);
            int stage;
            RoomHandler room = PedestalViewParentRoom(pedestal, out stage);
            if (room != null) {
                room.DeregisterInteractable(pedestal);
            } else {
                // Without a room the interactable cannot be deregistered from it, so the case is
                // counted and logged with the stage that failed.
                pedestalRetireRoomMissing++;
                LogBoth("[diag] pedestal-retire room=missing stage=" + stage + " count=" + pedestalRetireRoomMissing + " net=" + entry.netId);
            }
            // Also removed from the unassigned interactables list, covering a pedestal that never
            // joined a room.
            RoomHandler.unassignedInteractableObjects.Remove(pedestal);
            // The item display sprite is a private field read through reflection. The sprite
            // object is destroyed and the field nulled.
            FieldInfo displayField = AccessTools.Field(typeof(RewardPedestal), "m_itemDisplaySprite");
            tk2dBaseSprite display = displayField.GetValue(pedestal) as tk2dBaseSprite;
            if (display != null) Destroy(display.gameObject);
            displayField.SetValue(pedestal, null);
            FieldInfo iconRoomField = AccessTools.Field(typeof(RewardPedestal), "m_registeredIconRoom");
            RoomHandler iconRoom = iconRoomField.GetValue(pedestal) as RoomHandler;
            // The minimap icon is deregistered, and its room field cleared, only when a registered
            // room and a minimap both exist.
            if (iconRoom != null && Minimap.HasInstance) {
                GameObject icon = AccessTools.Field(typeof(RewardPedestal), "minimapIconInstance").GetValue(pedestal) as GameObject;
                Minimap.Instance.DeregisterRoomIcon(iconRoom, icon);
                iconRoomField.SetValue(pedestal, null);
            }
            entry.pedestal = null;
        }

        // stage reports the first missing link (0 = room found).
        private static RoomHandler PedestalViewParentRoom(RewardPedestal view, out int stage) {
            // Stages: 1 no view, 2 no GameManager, 3 no dungeon, 4 no dungeon data, 5 no
            // transform, 6 no room at the position.
            stage = 1;
            if (view == null) return null;
            stage = 2;
            GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
            if (game == null) return null;
            stage = 3;
            Dungeon dungeon = game.Dungeon;
            if (dungeon == null) return null;
            stage = 4;
            if (dungeon.data == null) return null;
            stage = 5;
            Transform transform = view.transform;
            if (transform == null) return null;
            stage = 6;
            // The world position is rounded up on each axis to pick the cell that is looked up.
            RoomHandler room = dungeon.data.GetAbsoluteRoomFromPosition(transform.position.IntXY(VectorConversions.Ceil));
            if (room == null) return null;
            stage = 0;
            return room;
        }

        // Builds at most two missing pedestal views per tick, round-robin over the known pickups.
        private void TickPedestalViews() {
            // Throttled to one pass per 0.35 seconds of unscaled time, so a changed time scale
            // does not change the rate.
            if (Time.unscaledTime < pedestalViewAt || !CanCreateEnemyDummies() || ClientRecoveryBlocked) return;
            pedestalViewAt = Time.unscaledTime + 0.35f;
            if (netPickupsById.Count == 0) return;
            // The loop indexes a copy of the values taken at the start of the pass.
            List<NetPickup> pickups = new List<NetPickup>(netPickupsById.Values);
            int budget = 2;
            // Example: with 5 pickups and cursor 7, start is 2 and the pass visits 2, 3, 4, 0, 1.
            int start = pedestalViewCursor % pickups.Count;
            for (int i = 0; i < pickups.Count; i++) {
                int index = (start + i) % pickups.Count;
                NetPickup entry = pickups[index];
                // The cursor moves past every visited entry, skipped ones included. Example: with
                // 5 pickups and builds at indexes 3 and 4, the cursor becomes 0.
                pedestalViewCursor = (index + 1) % pickups.Count;
                if (entry.pedestalVariant == 0 || entry.pedestal != null || entry.claimed) continue;
                if (entry.owner != Guid.Empty && entry.owner != participantId) continue;
                EnsurePedestalView(entry);
                // The budget drops only after a build attempt, so skipped entries cost nothing.
                if (--budget == 0) return;
            }
        }

        /// <summary>
        /// Retires every tracked view, destroys the replica pedestals, and resets throttling and
        /// round-robin state. The next tick then starts fresh.
        /// </summary>
        private void ClearPedestalViews() {
            pedestalRetireRoomMissing = 0;
            // Iterates a copy because RetirePedestalView removes entries from pedestalPickups.
            foreach (NetPickup entry in new List<NetPickup>(pedestalPickups.Values)) {
                RetirePedestalView(entry);
            }
            foreach (RewardPedestal replica in replicaPedestals) {
                if (replica != null) Destroy(replica.gameObject);
            }
            replicaPedestals.Clear();
            pedestalPickups.Clear();
            pedestalViewAt = 0f;
            pedestalViewCursor = 0;
        }

        // PERF-P2 is opt-in: when patched, the per-frame local player mesh discovery is
        // replaced by a scan that runs at most every 0.1 seconds. Rollback =
        // RemovePerfP2Patches(), after which the original per-frame scans run unchanged.
        // SetPerfP2Patched switches it at runtime.
        internal static readonly bool PerfP2Requested;
        /// <summary>
        /// Only reported in the receipt here.
        /// </summary>
        internal static readonly bool PerfP2EquivRequested;
        /// <summary>
        /// Set by InstallPerfP2. Its Id decides which prefixes count as PERF-P2's own.
        /// </summary>
        private static HarmonyLib.Harmony perfP2Harmony;
        /// <summary>
        /// perfP2Patched is the flag both prefixes check. perfP2InstallFailed latches and makes
        /// SetPerfP2Patched refuse later switches. perfP2UnpatchBlocked latches after a failed
        /// removal.
        /// </summary>
        static bool perfP2Patched, perfP2InstallFailed, perfP2UnpatchBlocked;
        static int perfP2InstallAttempts, perfP2InstallFailures;
        internal static long PerfP2Scans, PerfP2SuppressedLegacyScans;
        internal static long PerfP2ReuseInvalidations, PerfP2MeshForgets;
        static long perfP2ScanErrors;
        static string perfP2LastScanException, perfP2LastInstallException, perfP2LastUnpatchException;
        /// <summary>
        /// Only the exact value "1" enables a switch. Failing to read the variable counts as off.
        /// </summary>
        static bool ReadPerfSwitch(string name) {
            try { return Environment.GetEnvironmentVariable(name) == "1"; }
            catch (Exception) { return false; }
        }
        static void LogPerfP2(string text) {
            EtgMultiplayerPlugin p = Instance;
            if (p != null) p.LogBoth("PERF-P2 " + text);
        }
        // Type, message and the first stack-trace line.
        static string PerfP2ExceptionText(Exception e) {
            string st = e.StackTrace;
            string line = "";
            // Keeps the stack trace only up to the first CR or LF.
            if (!string.IsNullOrEmpty(st)) { int nl = st.IndexOfAny(new char[] { '\r', '\n' }); line = nl < 0 ? st : st.Substring(0, nl); }
            return e.GetType().Name + ": " + e.Message + " | " + line;
        }
        static string PerfP2Escape(string value) {
            if (string.IsNullOrEmpty(value)) return "";
            // Escapes backslashes and quotes for the receipt's double-quoted fields, and flattens
            // line breaks to spaces so the receipt stays one line.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }
        static MethodInfo PerfP2TickTarget() { return AccessTools.Method(typeof(EtgMultiplayerPlugin), "TickPlayerMeshes"); }
        static MethodInfo PerfP2DiscoverTarget() { return AccessTools.Method(typeof(EtgMultiplayerPlugin), "DiscoverLocalPlayerMeshes"); }
        /// <summary>
        /// True only when a prefix on the target was registered under the PERF-P2 Harmony Id.
        /// Prefixes from other owners are ignored.
        /// </summary>
        static bool PerfP2PrefixOwned(MethodInfo target) {
            if (perfP2Harmony == null || target == null) return false;
            Patches info = HarmonyLib.Harmony.GetPatchInfo(target);
            if (info == null || info.Prefixes == null) return false;
            foreach (var patch in info.Prefixes) if (patch.owner == perfP2Harmony.Id) return true;
            return false;
        }
        /// <summary>
        /// Finding either owned prefix counts as present.
        /// </summary>
        static bool PerfP2PatchesPresent() { return PerfP2PrefixOwned(PerfP2TickTarget()) || PerfP2PrefixOwned(PerfP2DiscoverTarget()); }
        static void ApplyPerfP2Patches() {
            MethodInfo tickPrefix = typeof(EtgMultiplayerPlugin).GetMethod("PerfP2TickPrefix", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo discoverPrefix = typeof(EtgMultiplayerPlugin).GetMethod("PerfP2DiscoverPrefix", BindingFlags.NonPublic | BindingFlags.Static);
            // Both prefix methods are resolved before anything is patched, so a missing one throws
            // before either target changes.
            if (tickPrefix == null || discoverPrefix == null) throw new MissingMethodException("PerfP2 prefix");
            perfP2Harmony.Patch(PerfP2TickTarget(), prefix: new HarmonyMethod(tickPrefix));
            perfP2Harmony.Patch(PerfP2DiscoverTarget(), prefix: new HarmonyMethod(discoverPrefix));
        }
        // Removal treats its own exception as failed only when patches remain.
        static bool RemovePerfP2Patches() {
            if (perfP2Harmony == null) return true;
            string unpatchException = "";
            MethodInfo tick = PerfP2TickTarget(), discover = PerfP2DiscoverTarget();
            // Each unpatch is tried independently, and only the first exception is kept.
            try { if (tick != null) perfP2Harmony.Unpatch(tick, HarmonyPatchType.Prefix, perfP2Harmony.Id); }
            catch (Exception e) { unpatchException = PerfP2ExceptionText(e); }
            try { if (discover != null) perfP2Harmony.Unpatch(discover, HarmonyPatchType.Prefix, perfP2Harmony.Id); }
            catch (Exception e) { if (unpatchException.Length == 0) unpatchException = PerfP2ExceptionText(e); }
            bool stillPresent;
            try { stillPresent = PerfP2PatchesPresent(); }
            catch (Exception e) { stillPresent = true; if (unpatchException.Length == 0) unpatchException = PerfP2ExceptionText(e); }
            // Success depends on whether owned prefixes remain, not on whether an exception
            // occurred.
            if (stillPresent) { perfP2LastUnpatchException = unpatchException.Length > 0 ? unpatchException : "patches-still-present"; return false; }
            // When removal worked despite an exception, the exception is kept only as a warning.
            if (unpatchException.Length > 0) perfP2LastUnpatchException = "warning: " + unpatchException;
            return true;
        }
        internal static void InstallPerfP2(HarmonyLib.Harmony harmony) {
            // Does nothing unless the environment switch was set.
            if (!PerfP2Requested) return;
            perfP2Harmony = harmony;
            perfP2InstallAttempts++;
            try {
                ApplyPerfP2Patches();
                perfP2Patched = true;
                // The logged 0.1 matches the interval PerfP2TickPrefix sets.
                LogPerfP2("install=patched scanInterval=" + (0.1f).ToString("F2", CultureInfo.InvariantCulture) + " sendIntervalUnchanged=0.05");
            }
            catch (Exception e) {
                perfP2InstallFailures++;
                perfP2InstallFailed = true;
                perfP2Patched = false;
                perfP2LastInstallException = PerfP2ExceptionText(e);
                // Fails closed: any partial patch is removed, errors from that removal are
                // swallowed, and installFailed latches.
                try { RemovePerfP2Patches(); } catch (Exception) { }
                LogPerfP2("installFailed failClosed=true error=" + perfP2LastInstallException);
            }
        }
        /// <summary>
        /// Returns true when the state now matches the request. Returns false when PERF-P2 is not
        /// requested, has failed before, or could not be unpatched.
        /// </summary>
        internal static bool SetPerfP2Patched(bool enabled) {
            if (!PerfP2Requested || perfP2InstallFailed) return false;
            if (enabled == perfP2Patched) return true;
            try {
                if (enabled) {
                    // Prefixes already installed only need the flag brought back in line.
                    if (PerfP2PatchesPresent()) { perfP2Patched = true; return true; }
                    ApplyPerfP2Patches();
                    perfP2Patched = true;
                } else {
                    if (!PerfP2PatchesPresent()) { perfP2Patched = false; return true; }
                    if (!RemovePerfP2Patches()) {
                        // Prefixes are still installed, so the flag stays true to keep their
                        // behaviour consistent with the patches actually present.
                        perfP2UnpatchBlocked = true;
                        perfP2Patched = true;
                        LogPerfP2("BLOCKED(p2-unpatch-failed) " + perfP2LastUnpatchException);
                        return false;
                    }
                    perfP2Patched = false;
                }
                EtgMultiplayerPlugin p = Instance;
                // Zeroing the timer makes the next tick scan at once under the new mode.
                if (p != null) p.playerMeshScanTimer = 0f;
                return true;
            }
            catch (Exception e) {
                // Any exception during switching latches failure and removes PERF-P2's prefixes.
                perfP2InstallFailures++;
                perfP2InstallFailed = true;
                perfP2Patched = false;
                perfP2LastInstallException = PerfP2ExceptionText(e);
                try { RemovePerfP2Patches(); } catch (Exception) { }
                LogPerfP2("switchFailed failClosed=true error=" + perfP2LastInstallException);
                return false;
            }
        }
        internal static string PerfP2Receipt() {
            // Priority order: blocked, then failed, then patched, then requested but not
            // installed, then off.
            string state = perfP2UnpatchBlocked ? "BLOCKED(p2-unpatch-failed)" : perfP2InstallFailed ? "installFailed" : perfP2Patched ? "patched" : PerfP2Requested ? "not-installed" : "off";
            return "PERF-P2 state=" + state + " requested=" + (PerfP2Requested ? "1" : "0") + " equiv=" + (PerfP2EquivRequested ? "1" : "0") + " patched=" + (perfP2Patched ? "1" : "0") + " installFailed=" + (perfP2InstallFailed ? "1" : "0") + " installAttempts=" + perfP2InstallAttempts.ToString(CultureInfo.InvariantCulture) + " installFailures=" + perfP2InstallFailures.ToString(CultureInfo.InvariantCulture) + " scans=" + PerfP2Scans.ToString(CultureInfo.InvariantCulture) + " suppressedLegacyScans=" + PerfP2SuppressedLegacyScans.ToString(CultureInfo.InvariantCulture) + " reuseInvalidations=" + PerfP2ReuseInvalidations.ToString(CultureInfo.InvariantCulture) + " meshForgets=" + PerfP2MeshForgets.ToString(CultureInfo.InvariantCulture) + " scanErrors=" + perfP2ScanErrors.ToString(CultureInfo.InvariantCulture) + " lastScanException=\"" + PerfP2Escape(perfP2LastScanException) + "\" lastInstallException=\"" + PerfP2Escape(perfP2LastInstallException) + "\" lastUnpatchException=\"" + PerfP2Escape(perfP2LastUnpatchException) + "\"";
        }
        private float playerMeshScanTimer;
        /// <summary>
        /// Always returns true so the original tick runs. Only DiscoverLocalPlayerMeshes is
        /// skipped, by PerfP2DiscoverPrefix.
        /// </summary>
        private static bool PerfP2TickPrefix(EtgMultiplayerPlugin __instance, float dt) {
            if (!perfP2Patched || __instance == null) return true;
            try {
                if (!__instance.sessionStarted || !__instance.CanCreateEnemyDummies()) return true;
                // Counts down by dt. Example: with the timer reset to 0.1 and dt 0.016, the timer
                // is still 0.004 after six calls, so the seventh call scans.
                __instance.playerMeshScanTimer -= dt;
                if (__instance.playerMeshScanTimer > 0f) return true;
                __instance.playerMeshScanTimer = 0.1f;
                PerfP2Scans++;
                // The scan is counted even when local vitals are not ready and no discovery runs.
                if (__instance.LocalVitalsReady()) __instance.DiscoverLocalPlayerMeshesListReuse();
            }
            catch (Exception e) { perfP2ScanErrors++; perfP2LastScanException = PerfP2ExceptionText(e); LogPerfP2("scanError keptOriginalPath=true error=" + perfP2LastScanException); }
            // After a scan error the original path still runs, because true is returned.
            return true;
        }
        /// <summary>
        /// While patched, the legacy discovery is always skipped and each skip is counted.
        /// </summary>
        private static bool PerfP2DiscoverPrefix() {
            if (!perfP2Patched) return true;
            PerfP2SuppressedLegacyScans++;
            return false;
        }

        /// <summary>
        /// Captures meshes from active projectiles owned by the primary player that the shadow does
        /// not already draw, then from every registered local trail.
        /// </summary>
        private void DiscoverLocalPlayerMeshesListReuse() {
            PlayerController p = GameManager.Instance.PrimaryPlayer;
            foreach (Projectile projectile in StaticReferenceManager.AllProjectiles) {
                if (projectile == null || !projectile.gameObject.activeInHierarchy) continue;
                if (projectile.Owner != p) continue;
                if (ShadowDrawsPlayerShot(p, projectile)) continue;
                tk2dBaseSprite projSprite = PlayerShotSprite(projectile);
                // A beam or tiled sprite is captured whole, including the projectile's main
                // sprite. Otherwise the main sprite is skipped and only the other child sprites
                // are captured.
                bool projectileWholeBeam = projectile.GetComponent<BeamController>() != null || projSprite is tk2dTiledSprite;
                NetworkProjectile capturedOnProjectile = null;
                perfP2SpriteScratch.Clear();
                projectile.GetComponentsInChildren(true, perfP2SpriteScratch);
                for (int perfIndex = 0; perfIndex < perfP2SpriteScratch.Count; perfIndex++) {
                    tk2dBaseSprite sprite = perfP2SpriteScratch[perfIndex];
                    if (sprite == null) continue;
                    if (!projectileWholeBeam && sprite == projSprite) continue;
                    // If the main sprite or its collection is missing, all children of that
                    // projectile are skipped.
                    if (projSprite == null || projSprite.Collection == null) continue;
                    // capturedOnProjectile starts null for each projectile and is shared by
                    // reference across that projectile's children.
                    CaptureLocalPlayerMesh(projectile, sprite, ref capturedOnProjectile, 0);
                }
            }
            // Snapshot the trails so dead ones can be removed while iterating; each trail's
            // own sprite component is cached on its source entry.
            scratchTrailSnapshot.Clear();
            foreach (KeyValuePair<TrailController, PlayerTrailSource> pair in localPlayerTrails) {
                scratchTrailSnapshot.Add(pair);
            }
            foreach (KeyValuePair<TrailController, PlayerTrailSource> entry in scratchTrailSnapshot) {
                // A destroyed trail controller compares equal to null and is removed from the live
                // dictionary.
                if (entry.Key == null) { localPlayerTrails.Remove(entry.Key); continue;
                }
                tk2dBaseSprite trailSprite = entry.Value.trailSprite;
                // GetComponent runs only when the cached sprite is null. PerfP2ForgetTrailSprites
                // clears the cache to force a rebind.
                if (trailSprite == null) {
                    trailSprite = entry.Key.GetComponent<tk2dBaseSprite>();
                    entry.Value.trailSprite = trailSprite;
                }
                // The description is passed by reference, so the capture can update the copy
                // stored on the source entry.
                CaptureLocalPlayerMesh(entry.Value.projectile, trailSprite, ref entry.Value.description, 0);
            }
        }
        // Reset the cached trail sprites of a projectile whose captured mesh is invalidated,
        // so the next reuse scan rebinds them.
        private void PerfP2ForgetTrailSprites(Projectile projectile) {
            // Counted on every call, even when no trail matches the projectile.
            PerfP2ReuseInvalidations++;
            foreach (KeyValuePair<TrailController, PlayerTrailSource> pair in localPlayerTrails) {
                if (pair.Value.projectile != projectile) continue;
                pair.Value.trailSprite = null;
            }
        }

        /// <summary>
        /// Adds a postfix to GameManager.PauseRaw. It also applies a transpiler to the MoveNext of
        /// the HandleQueuedUnlocks_CR coroutine, because that is where the coroutine's body runs.
        /// </summary>
        private void InstallPersonalBookHooks(HarmonyLib.Harmony harmony) {
            harmony.Patch(AccessTools.Method(typeof(GameManager), "PauseRaw"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PersonalBookPauseRawPostfix"));
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(AmmonomiconController), "HandleQueuedUnlocks_CR")), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PersonalBookUnlockTranspiler"));
        }

        public static void PersonalBookPauseRawPostfix() {
            EtgMultiplayerPlugin plugin = Instance;
            // Does nothing unless a personal pause is active, or a session, hosting or manual peer
            // exists. The personal book is ended before the pause is handed off.
            if (plugin == null || (!plugin.personalPauseActive && !plugin.sessionStarted && !plugin.hosting && !plugin.HasManualPeer)) return;
            plugin.EndPersonalBook();
            plugin.HandoffPersonalPause();
        }

    }
}
