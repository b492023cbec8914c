/*
 * Keeps locked dungeon doors and interactable locks in step across a host and its clients by
 * patching the game's door and lock methods with Harmony. On a client, a key-holding local
 * player's interaction is swallowed: a key is taken out of their stock at once and a numbered
 * request goes to the host, which is resent with backoff and expires after five seconds. When a
 * reserved key's request expires, SettleDoorKey gets the request back. The host admits each
 * request through the connection's transaction ledger and queues it. A tick resolves at most two
 * queued requests per call, checks the door still exists and the requester is within six units,
 * then unlocks or busts it. The result goes out as a revisioned state broadcast. The host tracks
 * state, unlocker and revision per door id, and sets applyingDoorState around its own unlock and
 * bust calls so the postfixes those calls trigger do not publish a second time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using Dungeonator;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// While non-null, newly started door controllers and awakened locks are indexed by id;
        /// while null, the Start and Awake postfixes skip indexing.
        /// </summary>
        private Dungeon doorIndexDungeon;
        /// <summary>
        /// Position in pendingDoorApplies where the next apply is taken; reset to 0 whenever it
        /// runs past the end.
        /// </summary>
        private int doorApplyCursor;
        /// <summary>
        /// True only while the host runs its own UnlockDoor or BreakDoorLock. Every publishing and
        /// intercepting hook checks it, so the postfixes fired by those calls return instead of
        /// publishing a second state.
        /// </summary>
        private bool applyingDoorState;
        /// <summary>
        /// Diagnostic counters, incremented along the request, retry, apply and publish paths
        /// below.
        /// </summary>
        private long doorLockRequests;
        private long doorLockRequestRetries;
        private long doorLockRequestExpired;
        private long doorLockRejects;
        private long doorLockUnlocksApplied;
        private long doorLockBustedApplied;
        private long doorLockStatesSent;
        private long doorLockStateDuplicates;
        private long doorLockLookupMisses;
        private long doorLockDuplicates;
        private long doorLockQueueDrops;
        /// <summary>
        /// When false, the interaction, unlock and bust hooks do no sync work and native behaviour
        /// runs unchanged; the Start, Destroy and Awake postfixes still register doors.
        /// </summary>
        private static bool doorLockSyncEnabled;
        /// <summary>
        /// Filled by NativeLockInteractPrefix with the PickupObjectId of the opener's rat lair key,
        /// read before the native unlock consumes the item.
        /// </summary>
        private int ratLairSpecialKeyItemId;
        /// <summary>
        /// Client-side outstanding requests. The same objects also sit in pendingDoorRequestsByTxn,
        /// so any removal has to update both collections.
        /// </summary>
        private readonly List<PendingDoorLockRequest> pendingDoorRequests = new List<PendingDoorLockRequest>();
        private readonly Dictionary<uint, PendingDoorLockRequest> pendingDoorRequestsByTxn = new Dictionary<uint, PendingDoorLockRequest>();
        /// <summary>
        /// Host view of each door id: 0 locked or unknown, 1 unlocked, 2 busted. A missing entry is
        /// read as 0 by SendDoorStateTo.
        /// </summary>
        private readonly Dictionary<int, byte> doorStateById = new Dictionary<int, byte>();
        /// <summary>
        /// Slot credited with each unlock, or 255 when the change is not attributed to a player
        /// slot (busts and state-only requests).
        /// </summary>
        private readonly Dictionary<int, byte> doorUnlockerById = new Dictionary<int, byte>();
        /// <summary>
        /// Per-id revision byte. PublishDoorState advances it and skips 0 on wrap; direct replies
        /// only read it.
        /// </summary>
        private readonly Dictionary<int, byte> doorRevisionById = new Dictionary<int, byte>();
        /// <summary>
        /// While a state request's door id is present here, TickDoorLockRequests neither retries
        /// nor expires that request; key requests ignore this map.
        /// </summary>
        private readonly Dictionary<int, PendingDoorLockState> pendingDoorStates = new Dictionary<int, PendingDoorLockState>();
        /// <summary>
        /// Live door controllers: added in the Start postfix and removed in the OnDestroy postfix.
        /// </summary>
        private readonly HashSet<DungeonDoorController> doorControllers = new HashSet<DungeonDoorController>();
        /// <summary>
        /// Resolved door objects keyed by the same id that DoorIdFor produces. Doors are entered
        /// with class 0 and lock mode 0 so they match DescribeDoor.
        /// </summary>
        private readonly Dictionary<int, object> doorObjectById = new Dictionary<int, object>();
        /// <summary>
        /// Host queue of admitted requests, capped at 64 by HandleDoorLockRequest and drained two
        /// per tick.
        /// </summary>
        private readonly List<PendingDoorLockApply> pendingDoorApplies = new List<PendingDoorLockApply>();
        /// <summary>
        /// When false, state broadcasts and replies are logged only if they carry a transaction
        /// number or a non-zero state.
        /// </summary>
        private bool verboseLogs;
        /// <summary>
        /// Start and OnDestroy are patched directly; every other target is looked up first and
        /// patched only if the game has it. Unlock on doors and ForceUnlock on locks share one
        /// postfix, and both BreakLock methods share the bust postfix.
        /// </summary>
        private void InstallDoorLockHooks(Harmony harmony) {
            InstallPressureDoorBindingHooks(harmony);
            InstallPressureDoorStateHooks(harmony);
            Type type = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(DungeonDoorController), "Start"), null,
                new HarmonyMethod(type.GetMethod("DoorControllerStartPostfix")), null, null);
            harmony.Patch(AccessTools.Method(typeof(DungeonDoorController), "OnDestroy"), null,
                new HarmonyMethod(type.GetMethod("DoorControllerDestroyPostfix")), null, null);
            MethodInfo lockAwake = AccessTools.Method(typeof(InteractableLock), "Awake",
                Type.EmptyTypes);
            if (lockAwake != null) {
                harmony.Patch(lockAwake, null,
                    new HarmonyMethod(type.GetMethod("DoorLockAwakePostfix")), null, null);
            }
            // Counts the six interaction, unlock and bust patches that found their target; the
            // Start, OnDestroy and Awake patches are not counted.
            int hooked = 0;
            MethodInfo doorInteract = AccessTools.Method(typeof(DungeonDoorController),
                "Interact", new Type[] { typeof(PlayerController) });
            if (doorInteract != null) {
                // A Harmony prefix that returns false skips the original Interact; this is how a
                // client's key use is held back until the host answers.
                harmony.Patch(doorInteract,
                    new HarmonyMethod(type.GetMethod("DoorLockInteractPrefix")), null, null, null);
                hooked++;
            }
            MethodInfo doorUnlock = AccessTools.Method(typeof(DungeonDoorController), "Unlock",
                Type.EmptyTypes);
            if (doorUnlock != null) {
                harmony.Patch(doorUnlock, null,
                    new HarmonyMethod(type.GetMethod("DoorLockUnlockedPostfix")), null, null);
                hooked++;
            }
            MethodInfo doorBust = AccessTools.Method(typeof(DungeonDoorController), "BreakLock",
                Type.EmptyTypes);
            if (doorBust != null) {
                harmony.Patch(doorBust, null,
                    new HarmonyMethod(type.GetMethod("DoorLockBustedPostfix")), null, null);
                hooked++;
            }
            MethodInfo lockInteract = AccessTools.Method(typeof(InteractableLock), "Interact",
                new Type[] { typeof(PlayerController) });
            if (lockInteract != null) {
                // Prefix and postfix are both attached; Harmony passes the prefix's out __state to
                // the postfix, so the postfix publishes only when the prefix judged the
                // interaction eligible.
                harmony.Patch(lockInteract,
                    new HarmonyMethod(type.GetMethod("NativeLockInteractPrefix")),
                    new HarmonyMethod(type.GetMethod("NativeLockInteractPostfix")), null, null);
                hooked++;
            }
            MethodInfo lockUnlock = AccessTools.Method(typeof(InteractableLock), "ForceUnlock",
                Type.EmptyTypes);
            if (lockUnlock != null) {
                harmony.Patch(lockUnlock, null,
                    new HarmonyMethod(type.GetMethod("DoorLockUnlockedPostfix")), null, null);
                hooked++;
            }
            MethodInfo lockBust = AccessTools.Method(typeof(InteractableLock), "BreakLock",
                Type.EmptyTypes);
            if (lockBust != null) {
                harmony.Patch(lockBust, null,
                    new HarmonyMethod(type.GetMethod("DoorLockBustedPostfix")), null, null);
                hooked++;
            }
            LogBoth("Door lock hooks applied (" + hooked + "/6): one key opens the door for "
                + "the whole party, the opener pays it.");
        }

        /// <summary>
        /// Registers every started door. When an index dungeon is set and the door belongs to its
        /// scene, the door is also mapped under the id a class 0, mode 0 lookup will compute for
        /// its position.
        /// </summary>
        public static void DoorControllerStartPostfix(DungeonDoorController __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) { return; }
            plugin.doorControllers.Add(__instance);
            if (plugin.doorIndexDungeon != null && plugin.DoorInIndexScene(__instance)) {
                plugin.doorObjectById[plugin.DoorIdFor(0, 0,
                    __instance.transform.position)] = __instance;
            }
        }

        public static void DoorControllerDestroyPostfix(DungeonDoorController __instance) {
            if (Instance != null) { Instance.doorControllers.Remove(__instance); }
        }

        /// <summary>
        /// Indexes locks only while an index dungeon is set; locks that wake earlier are not added
        /// by this hook.
        /// </summary>
        public static void DoorLockAwakePostfix(InteractableLock __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.doorIndexDungeon != null) {
                plugin.IndexDoorLock(__instance);
            }
        }

        /// <summary>
        /// Returns true to let the native Interact run and false to swallow it. Doors qualify only
        /// if locked, unsealed and not busted; locks only if locked, not suppressed, not busted and
        /// in NORMAL mode. Doors are sent as class 0 and locks as class 1, both with lock mode 0.
        /// </summary>
        public static bool DoorLockInteractPrefix(BraveBehaviour __instance,
            PlayerController __0) {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || __0 == null) { return true; }
            Component behaviour = __instance;
            if (behaviour == null) { return true; }
            byte doorClass;
            byte lockMode;
            DungeonDoorController door = __instance as DungeonDoorController;
            if (door != null) {
                if (door.IsSealed || door.lockIsBusted || !door.isLocked) { return true; }
                doorClass = 0;
                lockMode = 0;
            } else {
                InteractableLock interactableLock = __instance as InteractableLock;
                if (interactableLock == null) { return true; }
                if (interactableLock.Suppress || interactableLock.IsBusted
                    || !interactableLock.IsLocked) { return true; }
                if (interactableLock.lockMode != InteractableLock.InteractableLockMode.NORMAL) {
                    return true;
                }
                doorClass = 1;
                lockMode = 0;
            }
            // plugin may still be null here; DoorLockInterceptAllowed returns false for null
            // before plugin is dereferenced below.
            if (!DoorLockInterceptAllowed(plugin, __0)) { return true; }
            return plugin.TryInterceptDoorInteract(doorClass, lockMode,
                behaviour.transform.position, __0);
        }

        /// <summary>
        /// __state is true only for the local primary player's eligible use. The host qualifies for
        /// NORMAL and rat locks, a client only for rat locks. The lock must be locked, not busted,
        /// not suppressed, with sync on and no host apply running. The final decision is then
        /// delegated to DoorLockInteractPrefix. Since that prefix passes any non-NORMAL lock
        /// through, rat locks always run natively and are published from the postfix.
        /// </summary>
        public static bool NativeLockInteractPrefix(InteractableLock __instance,
            PlayerController __0, out bool __state) {
            EtgMultiplayerPlugin plugin = Instance;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            bool ratMode = __instance != null
                && DoorLockWire.IsRatLockMode((byte)__instance.lockMode);
            __state = plugin != null && plugin.sessionStarted && (!plugin.IsClient || ratMode)
                && !plugin.applyingDoorState
                && doorLockSyncEnabled
                && __instance != null && __instance.IsLocked
                && !__instance.IsBusted && !__instance.Suppress
                && (__instance.lockMode == InteractableLock.InteractableLockMode.NORMAL
                    || ratMode)
                && __0 != null && gm != null && __0 == gm.PrimaryPlayer;
            if (__state) {
                if (ratMode) {
                    // Remember the opener's rat key item before the unlock consumes it.
                    if (__instance.lockMode == InteractableLock.InteractableLockMode.RESOURCEFUL_RAT
                        && __0.passiveItems != null) {
                        for (int pi = 0; pi < __0.passiveItems.Count; pi++) {
                            SpecialKeyItem sk = __0.passiveItems[pi] as SpecialKeyItem;
                            if (sk != null
                                && sk.keyType == SpecialKeyItem.SpecialKeyType.RESOURCEFUL_RAT_LAIR) {
                                plugin.ratLairSpecialKeyItemId = sk.PickupObjectId;
                                break;
                            }
                        }
                    }
                    // If this rat lock is already known as open or busted, suppress the
                    // duplicate use.
                    int id = plugin.DoorIdFor(1,
                        (byte)__instance.lockMode, __instance.transform.position);
                    byte knownState;
                    // Ids of 0 or below are treated as unusable throughout this code and never
                    // looked up.
                    if (id > 0 && plugin.doorStateById.TryGetValue(id, out knownState)
                        && knownState != 0) {
                        plugin.doorLockStateDuplicates++;
                        // Clearing __state stops the postfix, and returning false skips the native
                        // Interact, so the rat key is not consumed again.
                        __state = false;
                        return false;
                    }
                }
            }
            return DoorLockInteractPrefix(__instance, __0);
        }

        /// <summary>
        /// Publishes only if the prefix flagged the use and the lock actually ended up open rather
        /// than busted. A host publishes the new state at once, while a client only sends a want 1
        /// request for a rat lock.
        /// </summary>
        public static void NativeLockInteractPostfix(InteractableLock __instance, bool __state) {
            if (!__state || __instance == null || __instance.IsLocked || __instance.IsBusted) {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            bool ratMode = DoorLockWire.IsRatLockMode((byte)__instance.lockMode);
            if (plugin == null || (plugin.IsClient && !ratMode)) {
                return;  // clients publish only rat locks from here
            }
            DoorLockUnlockedPostfix(__instance);
        }

        /// <summary>
        /// Intercepts only on a started client session, for the primary player, with sync on and no
        /// host apply running. The player must hold at least one key or have infinite keys. The
        /// host always gets false, so its own use runs natively and reaches other players through
        /// the Unlock postfix.
        /// </summary>
        private static bool DoorLockInterceptAllowed(EtgMultiplayerPlugin plugin,
            PlayerController interactor) {
            if (plugin == null || !plugin.sessionStarted || plugin.applyingDoorState) {
                return false;
            }
            if (!doorLockSyncEnabled) { return false; }
            if (!plugin.IsClient) { return false; }
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || interactor != gm.PrimaryPlayer) { return false; }
            // Only an interactor holding a key is intercepted; everyone else keeps the
            // native flow.
            if (interactor.carriedConsumables == null) { return false; }
            if (interactor.carriedConsumables.KeyBullets <= 0
                && !interactor.carriedConsumables.InfiniteKeys) { return false; }
            return true;
        }

        /// <summary>
        /// The returned value is fed back as the prefix result. An unusable id lets the native
        /// Interact run. A door the host already reported open or busted swallows the use without
        /// spending a key. Otherwise a key request (want 0) is sent and false keeps the local
        /// unlock from running.
        /// </summary>
        bool TryInterceptDoorInteract(byte doorClass, byte lockMode, Vector2 position,
            PlayerController interactor) {
            int id = DoorIdFor(doorClass, lockMode, position);
            if (id <= 0) { return true; }
            byte known;
            if (doorStateById.TryGetValue(id, out known) && known != 0) {
                doorLockStateDuplicates++;
                return false;
            }
            SendDoorLockRequest(doorClass, lockMode, 0, id, position,
                interactor.carriedConsumables);
            return false;
        }

        /// <summary>
        /// Fires after Unlock or ForceUnlock and reports state 1; it returns early during host
        /// applies so a change the host is applying is not reported twice.
        /// </summary>
        public static void DoorLockUnlockedPostfix(BraveBehaviour __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.applyingDoorState) { return; }
            if (!doorLockSyncEnabled || __instance == null) { return; }
            plugin.PublishLocalDoorChange(__instance, 1);
        }

        public static void DoorLockBustedPostfix(BraveBehaviour __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.applyingDoorState) { return; }
            if (!doorLockSyncEnabled || __instance == null) { return; }
            plugin.PublishLocalDoorChange(__instance, 2);
        }

        /// <summary>
        /// A client cannot set door state itself, so it turns the change into a want 1 or 2 request
        /// with no payer and no key reserved. The host publishes directly with txn 0 and actor slot
        /// 0, crediting LocalDoorSlot for an unlock and 255 for a bust. For example, a host-side
        /// bust publishes state 2 with unlocker 255.
        /// </summary>
        void PublishLocalDoorChange(object target, byte state) {
            byte doorClass, lockMode;
            Vector2 position;
            if (!DescribeDoor(target, out doorClass, out lockMode, out position)) { return; }
            int id = DoorIdFor(doorClass, lockMode, position);
            if (id <= 0) { return; }
            if (state == 2) { doorLockBustedApplied++; }
            else { doorLockUnlocksApplied++; }
            if (IsClient) {
                SendDoorLockRequest(doorClass, lockMode,
                    state == 2 ? (byte)2 : (byte)1, id, position);
                return;
            }
            byte actor = state == 1 ? (byte)LocalDoorSlot
                : (byte)255;
            PublishDoorState(doorClass, lockMode, state, id, position, actor, 0u, 0);
        }

        /// <summary>
        /// Doors always report lock mode 0 while locks report their own mode; any other object
        /// yields false and callers drop it.
        /// </summary>
        bool DescribeDoor(object target, out byte doorClass, out byte lockMode, out Vector2 position) {
            doorClass = 0;
            lockMode = 0;
            position = Vector2.zero;
            DungeonDoorController door = target as DungeonDoorController;
            if (door != null) {
                doorClass = 0;
                position = door.transform.position;
                return true;
            }
            InteractableLock interactableLock = target as InteractableLock;
            if (interactableLock != null) {
                doorClass = 1;
                lockMode = (byte)interactableLock.lockMode;
                position = interactableLock.transform.position;
                return true;
            }
            return false;
        }

        // Identity: room origin + half-unit position + class + lock mode.
        int DoorIdFor(byte doorClass, byte lockMode, Vector2 position) {
            RoomHandler room = position.GetAbsoluteRoom();
            IntVector2 basePosition = room != null ? room.area.basePosition : IntVector2.Zero;
            return DoorLockWire.ComputeDoorId(doorClass, lockMode, basePosition.x, basePosition.y,
                Mathf.RoundToInt(position.x * 2f), Mathf.RoundToInt(position.y * 2f));
        }

        /// <summary>
        /// Client-only; needs a manual peer and a usable id. The transaction number is drawn before
        /// the duplicate check, so even a refreshed or refused call advances the counter. Zero is
        /// skipped on wrap because txn 0 marks host-local publishes. A matching pending request
        /// younger than five seconds is resent under its own txn: a second press at t=12 for a
        /// request first sent at t=10 (age 2) retries it and schedules the next try at 12.35.
        /// </summary>
        void SendDoorLockRequest(byte doorClass, byte lockMode, byte want, int id,
            Vector2 position, PlayerConsumables payer = null) {
            if (!IsClient || HasManualPeer == false || id <= 0) { return; }
            // environmentRequestCounter is shared with other environment requests, so door txn
            // values need not be consecutive.
            uint txn = ++environmentRequestCounter;
            if (txn == 0u) { txn = ++environmentRequestCounter; }
            for (int i = 0; i < pendingDoorRequests.Count; i++) {
                PendingDoorLockRequest pending = pendingDoorRequests[i];
                if (pending.id == id && pending.want == want) {
                    float age = Time.unscaledTime - pending.firstSentAt;
                    // A pending key reservation is never created a second time once its
                    // window has elapsed.
                    if (want == 0 && age >= 5f) { return; }
                    if (age < 5f) {
                        // refresh the original transaction instead of forging a second one
                        pending.nextRetryAt = Time.unscaledTime + 0.35f;
                        doorLockRequestRetries++;
                        SendWorldPacket(BuildDoorRequest(pending.txn, pending.id,
                            pending.doorClass, pending.lockMode, pending.want,
                            pending.position), manualPeer);
                        return;
                    }
                }
            }
            PendingDoorLockRequest request = new PendingDoorLockRequest {
                txn = txn, id = id, doorClass = doorClass, lockMode = lockMode, want = want,
                position = position, firstSentAt = Time.unscaledTime,
                nextRetryAt = Time.unscaledTime + 0.35f, attempts = 1
            };
            // Key requests need a payer with a key; without one nothing is queued or sent. A
            // finite key is taken out of the player's stock right away and the payer is recorded,
            // so an expired request can give it back through SettleDoorKey.
            if (want == 0) {
                if (payer == null || (!payer.InfiniteKeys && payer.KeyBullets <= 0)) { return; }
                // the key is reserved the instant the attempt goes to the host
                if (!payer.InfiniteKeys) {
                    payer.KeyBullets--;
                    request.reservedKey = payer;
                }
            }
            pendingDoorRequests.Add(request);
            pendingDoorRequestsByTxn[txn] = request;
            doorLockRequests++;
            SendWorldPacket(BuildDoorRequest(txn, id, doorClass, lockMode, want, position), manualPeer);
            DoorLog("request", "DOOR: request sent key=" + id + " want=" + want
                + " class=" + doorClass + " txn=" + txn + " at " + position);
        }

        /// <summary>
        /// The host reads want from byte 25 of the same packet, so this offset and the one in
        /// HandleDoorLockRequest must stay in step. The slot written here is ignored by the host,
        /// which uses the connection's assigned slot instead.
        /// </summary>
        byte[] BuildDoorRequest(uint txn, int id, byte doorClass, byte lockMode, byte want,
            Vector2 position) {
            byte[] packet = DoorLockWire.BuildRequest(txn, mySlot, doorClass, id,
                position.x, position.y, lockMode);
            packet[25] = want;
            return packet;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry. Expiry is measured from
        /// firstSentAt, so retries never extend the five-second window.
        /// </summary>
        void TickDoorLockRequests() {
            if (pendingDoorRequests.Count == 0) { return; }
            float now = Time.unscaledTime;
            for (int i = pendingDoorRequests.Count - 1; i >= 0; i--) {
                PendingDoorLockRequest pending = pendingDoorRequests[i];
                // State requests (want 1 or 2) for a door with a pending state are left alone this
                // tick, neither retried nor expired.
                if (pending.want == 0 || pendingDoorStates.ContainsKey(pending.id) == false) {
                    if (now - pending.firstSentAt >= 5f) {
                        // the whole transaction window elapsed with no host answer
                        pendingDoorRequests.RemoveAt(i);
                        pendingDoorRequestsByTxn.Remove(pending.txn);
                        doorLockRequestExpired++;
                        if (pending.want == 0) {
                            // the reserved key goes back
                            DoorLog("expired", "DOOR: request expired key=" + pending.id
                                + " txn=" + pending.txn + " -> releasing the reserved key");
                            // The key taken from the player's stock when the request was sent is
                            // handed to SettleDoorKey with false.
                            SettleDoorKey(pending, false);
                        } else if (pending.want == 1
                            && pending.doorClass == 1
                            && DoorLockWire.IsRatLockMode(pending.lockMode)) {
                            DoorLog("expired", "DOOR: rat lock request expired key=" + pending.id
                                + " txn=" + pending.txn + " -> relocking locally");
                            // A rat lock the client already opened natively is relocked locally
                            // once its publish request goes unanswered.
                            TryRelockRatDoor(pending.id, pending.doorClass, pending.lockMode,
                                pending.position, pending.txn, 0);
                        } else {
                            DoorLog("expired", "DOOR: state request expired key=" + pending.id
                                + " want=" + pending.want + " txn=" + pending.txn);
                        }
                        continue;
                    }
                    if (now < pending.nextRetryAt) { continue; }
                    // back off between resends, capped at the companion grace period
                    float backoff = Mathf.Min(CompanionProxyGraceSeconds,
                        0.35f * Mathf.Pow(CompanionProxyGraceSeconds, pending.attempts - 1));
                    pending.nextRetryAt = now + backoff;
                    pending.attempts++;
                    doorLockRequestRetries++;
                    SendWorldPacket(BuildDoorRequest(pending.txn, pending.id, pending.doorClass,
                        pending.lockMode, pending.want, pending.position), manualPeer);
                }
            }
        }

        /// <summary>
        /// Host-only. Requests from slots outside 1–3 and want values above 2 are dropped without
        /// reply, and the sender slot field inside the packet is ignored. With no ledger on the
        /// connection, every packet is treated as new.
        /// </summary>
        void HandleDoorLockRequest(byte[] packet, Peer connection) {
            if (IsClient || hosting == false || connection == null) { return; }
            int slot = connection.assignedSlot;
            if (slot <= 0 || slot > 3) { return; }
            uint txn;
            byte doorClass, lockMode, want;
            int id;
            float x, y;
            byte _unused;
            if (DoorLockWire.ReadRequest(packet, out txn, out _unused, out doorClass,
                out id, out x, out y, out lockMode) == false) {
                return;
            }
            want = packet[25];
            if (want > 2) { return; }
            doorLockRequests++;
            Vector2 requestPosition = new Vector2(x, y);
            EnvironmentTransactionLedger ledger = connection.environmentLedger;
            // A txn the ledger has already seen is answered from current state instead of being
            // applied again.
            if (ledger != null && ledger.IsNew(txn) == false) {
                byte known = ledger.StatusOf(txn);
                if (known != TransactionLedger.Unknown) {
                    doorLockDuplicates++;
                    // A key request still waiting in the queue gets no reply here; its apply will
                    // answer with the same txn.
                    if (want == 0) {
                        for (int q = 0; q < pendingDoorApplies.Count; q++) {
                            if (pendingDoorApplies[q].ledger == ledger
                                && pendingDoorApplies[q].txn == txn) {
                                return; // still queued
                            }
                        }
                    }
                    byte duplicateState;
                    bool duplicateStateKnown = doorStateById.TryGetValue(id, out duplicateState);
                    // && binds tighter than ||, so this is true for a rat unlock request when
                    // either the ledger holds 3 and the door is recorded open, or the ledger holds
                    // 4 and the door is unrecorded or 0. Status 3 is written by
                    // ApplyDoorLockRequest when a rat unlock loses to an already-open lock.
                    bool duplicateRelock = want == 1
                        && doorClass == 1
                        && DoorLockWire.IsRatLockMode(lockMode)
                        && (known == 3
                            && duplicateStateKnown && duplicateState == 1
                            || known == 4
                            && (!duplicateStateKnown
                                || duplicateState == 0));
                    byte duplicateFlags = duplicateRelock
                        ? (byte)1 : (byte)0;
                    SendDoorStateTo(connection.handle, doorClass, lockMode, id,
                        requestPosition, txn, duplicateFlags);
                    return;
                }
            }
            // A fresh transaction is admitted and queued; the tick resolves at most two
            // per frame.
            if (ledger != null) { ledger.Admit(txn, TransactionLedger.Accepted); }
            if (pendingDoorApplies.Count >= 64) {
                // the queue is bounded: a full queue refuses now
                doorLockQueueDrops++;
                byte droppedFlags = RatRejectRefundFlags(
                    want, doorClass, lockMode, id, txn, ledger);
                SendDoorStateTo(connection.handle, doorClass, lockMode, id, requestPosition,
                    txn, droppedFlags);
                return;
            }
            // Epoch and floor are stored so ApplyDoorLockRequest can void the entry if the session
            // or floor changes before it is applied. The connection handle is kept as the reply
            // target.
            PendingDoorLockApply pending = new PendingDoorLockApply {
                txn = txn, id = id, doorClass = doorClass, lockMode = lockMode, want = want,
                slot = slot, position = requestPosition, source = connection.handle,
                ledger = ledger, epoch = sessionEpoch, floor = hostFloorCounter,
                receivedAt = Time.unscaledTime
            };
            pendingDoorApplies.Add(pending);
        }

        /// <summary>
        /// The entry at the cursor is removed, not advanced past, so the next entry shifts into
        /// place. With a queue of A, B, C and cursor 0, one tick applies A then B and leaves C at
        /// index 0.
        /// </summary>
        void TickDoorLockApplies() {
            for (int applied = 0; applied < 2; applied++) {
                if (pendingDoorApplies.Count == 0) { return; }
                if (doorApplyCursor >= pendingDoorApplies.Count) { doorApplyCursor = 0; }
                PendingDoorLockApply pending = pendingDoorApplies[doorApplyCursor];
                pendingDoorApplies.RemoveAt(doorApplyCursor);
                if (doorApplyCursor >= pendingDoorApplies.Count) { doorApplyCursor = 0; }
                ApplyDoorLockRequest(pending);
            }
        }

        /// <summary>
        /// Checks run in a fixed order, each rejection answering the requester with the txn echoed:
        /// session or floor change, door not found, requester with no position, requester out of
        /// range. Stale entries get no reply and are left to the client's expiry. Each unlock or
        /// bust runs with applyingDoorState set so the patched postfixes stay silent. Only a
        /// successful change is broadcast through PublishDoorState.
        /// </summary>
        void ApplyDoorLockRequest(PendingDoorLockApply pending) {
            // a session change or floor reload voids this queued attempt
            if (pending.epoch != sessionEpoch || pending.floor != hostFloorCounter) {
                doorLockRejects++;
                return;
            }
            object target;
            if (!TryResolveDoorObject(pending.doorClass, pending.lockMode, pending.id,
                pending.position, out target)) {
                // nothing found: answer with the current state and this transaction echoed
                doorLockLookupMisses++;
                byte missFlags = RatRejectRefundFlags(
                    pending.want, pending.doorClass, pending.lockMode, pending.id,
                    pending.txn, pending.ledger);
                SendDoorStateTo(pending.source, pending.doorClass, pending.lockMode, pending.id,
                    pending.position, pending.txn, missFlags);
                return;
            }
            Vector2 hostPosition;
            if (!TryCoopPosition(pending.slot, out hostPosition)) {
                // requester has no position: leave it locked
                doorLockRejects++;
                DoorLog("range", "DOOR: request refused, requester slot=" + pending.slot
                    + " has no position key=" + pending.id);
                byte strayFlags = RatRejectRefundFlags(
                    pending.want, pending.doorClass, pending.lockMode, pending.id,
                    pending.txn, pending.ledger);
                SendDoorStateTo(pending.source, pending.doorClass, pending.lockMode, pending.id,
                    pending.position, pending.txn, strayFlags);
                return;
            }
            Vector2 doorCenter = DoorCentre(target, pending.position);
            // Squared distance is compared with 36, a six-unit radius: a requester 5 units away
            // (25) is served, one 7 units away (49) is refused.
            if ((hostPosition - doorCenter).sqrMagnitude > 36f) {  // 6 unit grab range
                doorLockRejects++;
                DoorLog("range", "DOOR: request refused, requester out of range key=" + pending.id
                    + " slot=" + pending.slot + " d2=" + (hostPosition - doorCenter).sqrMagnitude);
                byte rangeFlags = RatRejectRefundFlags(
                    pending.want, pending.doorClass, pending.lockMode, pending.id,
                    pending.txn, pending.ledger);
                SendDoorStateTo(pending.source, pending.doorClass, pending.lockMode, pending.id,
                    pending.position, pending.txn, rangeFlags);
                return;
            }
            bool isLocked = DoorIsLocked(target);
            bool isBusted = DoorIsBusted(target);
            // Bust request on an open door: refused, with the door recorded as at least 1 so an
            // existing 2 is never lowered, and the requester gets the current state.
            if (pending.want == 2) {
                if (isLocked == false && isBusted == false) {
                    doorLockRejects++;
                    byte known;
                    if (doorStateById.TryGetValue(pending.id, out known) == false
                        || known == 0) {
                        doorStateById[pending.id] = 1;
                    }
                    SendDoorStateTo(pending.source, pending.doorClass, pending.lockMode,
                        pending.id, doorCenter, pending.txn);
                    return;
                }
                if (isBusted == false) {
                    applyingDoorState = true;
                    try {
                        // An exception from the game call is logged and not rethrown, and the flow
                        // continues to the counter and publish.
                        try {
                            BreakDoorLock(target);
                        } catch (Exception error) {
                            LogBoth("Door lock bust apply failed: " + error.Message);
                        }
                    } finally {
                        applyingDoorState = false;
                    }
                    doorLockBustedApplied++;
                }
                // A lock already busted skips BreakDoorLock but is still published as state 2,
                // which advances its revision.
                PublishDoorState(pending.doorClass, pending.lockMode, 2,
                    pending.id, doorCenter, (byte)255, pending.txn,
                    pending.slot);
                return;
            }
            // Unlock or key request on a door that is already open or busted: nothing is applied.
            // A busted door is recorded as 2; an open one is counted as a duplicate.
            if (isLocked == false || isBusted) {
                // Already open (or busted) when this request arrived: this transaction loses.
                if (isBusted) {
                    doorLockRejects++;
                    doorStateById[pending.id] = 2;
                } else {
                    doorLockStateDuplicates++;
                }
                // Flag 1 is set only for a client's rat unlock request, and the ledger status 3
                // written with it lets later duplicates of this txn take the duplicateRelock
                // reply.
                byte denyFlags = pending.want == 1
                    && pending.slot != 0
                    && pending.doorClass == 1
                    && DoorLockWire.IsRatLockMode(pending.lockMode)
                    ? (byte)1 : (byte)0;
                if (denyFlags != 0 && pending.ledger != null) {
                    pending.ledger.Update(pending.txn, 3);
                }
                if (isBusted == false) {
                    byte known;
                    if (doorStateById.TryGetValue(pending.id, out known) == false
                        || known == 0) {
                        doorStateById[pending.id] = 1;
                    }
                }
                SendDoorStateTo(pending.source, pending.doorClass, pending.lockMode, pending.id,
                    doorCenter, pending.txn, denyFlags);
                return;
            }
            applyingDoorState = true;
            try {
                try {
                    UnlockDoor(target);
                } catch (Exception error) {
                    LogBoth("Door lock apply failed: " + error.Message);
                }
            } finally {
                applyingDoorState = false;
            }
            // Only key requests are checked for a lock that stayed shut; the requester then gets
            // the current state without any broadcast.
            if (pending.want == 0 && DoorIsLocked(target)) {
                // the unlock did not take: answer the requester without publishing an open
                doorLockRejects++;
                SendDoorStateTo(pending.source, pending.doorClass, pending.lockMode, pending.id,
                    doorCenter, pending.txn);
                return;
            }
            doorLockUnlocksApplied++;
            // A key request credits the requesting slot as unlocker; a state-only request records
            // 255.
            byte actor = pending.want == 0 ? (byte)pending.slot
                : (byte)255;
            PublishDoorState(pending.doorClass, pending.lockMode, 1,
                pending.id, doorCenter, actor, pending.txn, pending.slot);
        }

        // Every host-authoritative door state broadcast goes through this single packet
        // constructor so ids, revisions and unlocker stay consistent.
        void PublishDoorState(byte doorClass, byte lockMode, byte state, int id,
            Vector2 position, byte unlockedBy, uint txn, int actorSlot) {
            // Revision starts at 1 and wraps from 255 to 0, which is replaced by 1, so 0 is never
            // sent. State and unlocker are cached here so SendDoorStateTo can repeat them later.
            byte oldRevision;
            byte revision = doorRevisionById.TryGetValue(id, out oldRevision) ? (byte)(oldRevision + 1) : (byte)1;
            if (revision == 0) { revision = 1; }
            doorRevisionById[id] = revision;
            doorStateById[id] = state;
            doorUnlockerById[id] = unlockedBy;
            byte[] packet = DoorLockWire.BuildState(doorClass, state, id, txn, position.x,
                position.y, unlockedBy, lockMode, revision);
            doorLockStatesSent++;
            if (verboseLogs || txn != 0u || state != 0) {
                // The player count passed to Describe is the host plus every connected peer.
                LogBoth(DoorLockWire.Describe(id, state, unlockedBy, 1 + (peers == null ? 0 : peers.Count),
                    doorClass, lockMode, "txn=" + txn + " by=" + actorSlot + " rev=" + revision + " pos=" + position));
            }
            BroadcastWorldPacket(packet);
        }

        // A direct reply to one peer, carrying the request's transaction number.
        void SendDoorStateTo(PeerHandle target, byte doorClass, byte lockMode, int id,
            Vector2 position, uint txn, byte flags = 0) {
            byte state;
            if (doorStateById.TryGetValue(id, out state) == false) { state = 0; }
            byte unlockedBy;
            if (doorUnlockerById.TryGetValue(id, out unlockedBy) == false) { unlockedBy = (byte)255; }
            byte revision;
            if (doorRevisionById.TryGetValue(id, out revision) == false) { revision = 1; }
            if (revision == 0) { revision = 1; }
            byte[] packet = DoorLockWire.BuildState(doorClass, state, id, txn, position.x, position.y, unlockedBy, lockMode, revision, flags);
            doorLockStatesSent++;
            if (verboseLogs || txn != 0u || state != 0) {
                LogBoth(DoorLockWire.Describe(id, state, unlockedBy, 2, doorClass, lockMode, "txn=" + txn + " direct=1 rev=" + revision + (flags != 0 ? " flags=" + flags : "")));
            }
            SendWorldPacket(packet, target);
        }
    }
}
