/*
 * Keeps pressure-plate doors consistent between a host and its clients, and records frame timing
 * and performance statistics. On the host, Harmony hooks on the door's plate handler and seal
 * methods remember the first opening of each door. The host broadcasts that opening with the
 * connected rooms' state and a wrapping sequence number, publishes it again when the door reseals,
 * and re-sends recorded doors on a 0.75 s timer. Clients store these packets as terminals and, in
 * the tick, replay the native plate handler once both rooms are clear locally and by the host's
 * room records. A client-side prefix also captures door contacts made by the local player. The
 * rest keeps a frame-time ring and a tag ring, dumps both to CSV, and keeps histograms, per-class
 * item counters and run-frame percentiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // Finds an enabled plate collider whose trigger contacts include an enabled, overlapping
        // collider of the given player body, where at least one of the two is a trigger.
        private static bool FindDeferredPressurePair(SpeculativeRigidbody plateBody,
            SpeculativeRigidbody playerBody, out PixelCollider platePixels,
            out PixelCollider playerPixels)
        {
            // Both outputs are nulled first, so a false return leaves them null. The first pair
            // found wins, in plate-collider order and then trigger-contact order.
            platePixels = playerPixels = null;
            for (int i = 0; i < plateBody.PixelColliders.Count; i++)
            {
                PixelCollider plate = plateBody.PixelColliders[i];
                if (plate == null || !plate.Enabled) continue;
                for (int j = 0; j < plate.TriggerCollisions.Count; j++)
                {
                    TriggerCollisionData collision = plate.TriggerCollisions[j];
                    PixelCollider player = collision.PixelCollider;
                    // Since && binds tighter than ||, the trigger clause rejects a contact only
                    // when neither collider is a trigger. The player collider must also be enabled
                    // and belong to playerBody's own collider list.
                    if (collision.SpecRigidbody != playerBody ||
                        player == null || !player.Enabled ||
                        !playerBody.PixelColliders.Contains(player) ||
                        !plate.IsTrigger && !player.IsTrigger ||
                        !plate.Overlaps(player)) continue;
                    platePixels = plate;
                    playerPixels = player;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Snapshots a collider's bounds, layer, trigger flag and solid pixels. It returns null for
        /// an empty collider or one wider or taller than 64 pixels. The mask needs one bit per
        /// pixel rounded up to whole bytes; a 10x3 collider has 30 bits and gets 4 bytes.
        /// </summary>
        private static PressurePixels CopyPressurePixels(PixelCollider collider)
        {
            int width = collider.Width;
            int height = collider.Height;
            if (width <= 0 || height <= 0 || width > 64 || height > 64) return null;
            PressurePixels value = new PressurePixels
            {
                x = collider.MinX,
                y = collider.MinY,
                width = width,
                height = height,
                layer = (int)collider.CollisionLayer,
                trigger = collider.IsTrigger,
                mask = new byte[(width * height + 7) / 8]
            };
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    if (!collider[x, y]) continue;
                    // Bits run row by row, least significant bit first within each byte. Pixel
                    // (3,1) on a width of 10 is bit 13, which is byte 1, bit 5.
                    int bit = y * width + x;
                    value.mask[bit >> 3] |= (byte)(1 << (bit & 7));
                }
            return value;
        }

        /// <summary>
        /// Prefix on the door's plate handler; __0 is the plate argument. Any exception is turned
        /// into a throttled log entry, so a failure here never stops the native handler from
        /// running.
        /// </summary>
        public static void PressureDoorContactPrefix(DungeonDoorController __instance,
            PressurePlate __0)
        {
            EtgMultiplayerPlugin owner = Instance;
            if (owner == null) return;
            try { owner.RememberPressureDoorContact(__instance, __0); }
            catch (Exception error)
            {
                owner.ReportPressureContactFailure(
                    "pressure-contact-door",
                    "Pressure door contact failed: " + error.Message);
            }
        }

        private void ReportPressureContactFailure(string key, string message)
        {
            // A failure inside logging is also swallowed, so the prefix path can never throw into
            // the patched call.
            try { EnvironmentLogThrottled(key, message); } catch (Exception) { }
        }

        private void RememberPressureDoorContact(DungeonDoorController door, PressurePlate plate)
        {
            PressureContactScope contact = activePressureContact;
            // The contact scope must still be the active one from the current generation, because
            // ClearPressureDoorContacts bumps the generation. Its plate must be this plate, and
            // the contact list is capped at 256 entries.
            if (!IsClient || !sessionStarted || !EnvironmentSceneReady() || contact == null ||
                contact.generation != pressureContactGeneration || contact.contact == null ||
                contact.plate != plate || door == null || pressureDoorContacts.Count >= 256) return;
            GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
            // Only the local primary player counts, and only while they are not downed, not a
            // ghost and not dead.
            if (localDowned || game == null || contact.player == null ||
                game.PrimaryPlayer != contact.player || contact.player.IsGhost ||
                contact.player.healthHaver == null || contact.player.healthHaver.IsDead) return;
            // The plate's depressor set is read by reflection. The player's own GameObject must be
            // in it, so a contact only counts while this player holds the plate down.
            HashSet<GameObject> depressors =
                PressureDepressors.GetValue(plate) as HashSet<GameObject>;
            if (depressors == null || !depressors.Contains(contact.player.gameObject)) return;
            Vector3 doorPosition = door.transform.position, platePosition = plate.transform.position;
            PressureDoorEvent value = new PressureDoorEvent
            {
                DoorId = EnvironmentId(8, door),
                DoorX = doorPosition.x, DoorY = doorPosition.y,
                PlateX = platePosition.x, PlateY = platePosition.y
            };
            DungeonDoorController candidateDoor; PressurePlate candidatePlate;
            // The built event must resolve back to exactly this door and plate. A contact the host
            // could not match to the same pair would otherwise be recorded.
            if (!TryFindPressureDoorBinding(value, out candidateDoor, out candidatePlate) ||
                candidateDoor != door || candidatePlate != plate) return;
            // Only one contact is kept per DoorId; later contacts for the same door are ignored.
            for (int i = 0; i < pressureDoorContacts.Count; i++)
                if (pressureDoorContacts[i].door.DoorId == value.DoorId) return;
            pressureDoorContacts.Add(new PressureDoorContact
            { door = value, contact = contact.contact });
        }

        // Restores the previous contact scope after the patched call, also when it throws.
        public static Exception PressureContactFinalizer(Exception __exception, object __state)
        {
            // The exception is returned unchanged, so Harmony still rethrows it. The previous
            // scope is restored only if this scope is still active. If the generation moved on
            // during the call, the slot is cleared instead, so a stale scope from before a reset
            // never comes back.
            PressureContactScope scope = __state as PressureContactScope;
            if (scope != null && scope.owner.activePressureContact == scope)
                scope.owner.activePressureContact = scope.generation == scope.owner.pressureContactGeneration
                    ? scope.previous : null;
            return __exception;
        }

        private void ClearPressureDoorContacts()
        {
            // Incrementing the generation last makes any scope still on the call stack fail the
            // generation checks in RememberPressureDoorContact and PressureContactFinalizer.
            ClearPressureCollisionOrigins();
            pressureDoorContacts.Clear();
            activePressureContact = null;
            pressureContactGeneration++;
        }

        private void InstallPressureDoorStateHooks(Harmony harmony)
        {
            // The door's plate handler gets both the client contact prefix and the host open
            // postfix. Both door seal paths and the subsidiary blocker's Seal feed the same seal
            // observer.
            InstallPressureDoorContactHooks(harmony);
            harmony.Patch(
                AccessTools.Method(typeof(DungeonDoorController), "OnPressurePlateTriggered"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PressureDoorContactPrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PressureDoorTriggeredPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(DungeonDoorController), "SealInternal"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PressureDoorSealedPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(DungeonDoorController), "SetSealedSilently"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PressureDoorSealedPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(DungeonDoorSubsidiaryBlocker), "Seal"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PressureDoorBlockerSealedPostfix"));
        }

        // A door only counts as open when neither the door nor its subsidiary door or blocker
        // is sealed.
        private static bool PressureDoorNativeOpen(DungeonDoorController door)
        {
            return door != null && !door.IsSealed &&
                (door.subsidiaryDoor == null || !door.subsidiaryDoor.IsSealed) &&
                (door.subsidiaryBlocker == null || !door.subsidiaryBlocker.isSealed);
        }

        /// <summary>
        /// Runs after the native handler, on the host only, and only when the door ended up fully
        /// open. Sequence here is a placeholder; PublishPressureDoorTerminal assigns the real one.
        /// </summary>
        public static void PressureDoorTriggeredPostfix(DungeonDoorController __instance,
            PressurePlate __0)
        {
            EtgMultiplayerPlugin owner = Instance;
            if (owner == null || !owner.sessionStarted || owner.IsClient || !owner.hosting ||
                __0 == null || !PressureDoorNativeOpen(__instance) ||
                !owner.EnvironmentSceneReady()) return;
            Vector3 doorPosition = __instance.transform.position;
            Vector3 platePosition = __0.transform.position;
            PressureDoorEvent value = new PressureDoorEvent
            {
                DoorId = EnvironmentId(8, __instance),
                Sequence = 1, Slot = 0,
                DoorX = doorPosition.x, DoorY = doorPosition.y,
                PlateX = platePosition.x, PlateY = platePosition.y
            };
            DungeonDoorController boundDoor; PressurePlate boundPlate;
            // Doors whose event does not resolve back to this exact door and plate are not
            // recorded, because a client could not bind them either.
            if (!owner.TryFindPressureDoorBinding(value, out boundDoor, out boundPlate) ||
                boundDoor != __instance || boundPlate != __0) return;
            // Only the first opening of a door is remembered and published.
            if (owner.RememberPressureDoorTerminal(value))
                owner.PublishPressureDoorTerminal(__instance, owner.pressureDoorTerminals[
                    owner.pressureDoorTerminals.Count - 1]);
        }

        private void PublishPressureDoorTerminal(DungeonDoorController door,
            PressureDoorTerminal terminal)
        {
            // Held records whether the door is currently not open. The shared room-state counter
            // supplies the sequence; if it wraps to 0 it is incremented again, so a published
            // sequence is never 0.
            terminal.value.Held = !PressureDoorNativeOpen(door);
            terminal.value.Sequence = ++roomStateSequence;
            if (terminal.value.Sequence == 0) terminal.value.Sequence = ++roomStateSequence;
            // Both adjoining rooms go in once each, so a door with the same room on both sides
            // sends a single entry. The room-state packet goes out first with the same sequence,
            // which lets a client's authority check require room state at least as new as the door
            // event.
            List<Dungeonator.RoomHandler> rooms = new List<Dungeonator.RoomHandler>();
            if (door.upstreamRoom != null) rooms.Add(door.upstreamRoom);
            if (door.downstreamRoom != null && !rooms.Contains(door.downstreamRoom))
                rooms.Add(door.downstreamRoom);
            BroadcastWorldPacket(BuildRoomStatePacket(
                rooms, 0, rooms.Count, terminal.value.Sequence, false));
            BroadcastWorldPacket(PressureDoorWire.Build(
                Magic, WireRevision, false, terminal.value));
        }

        public static void PressureDoorSealedPostfix(DungeonDoorController __instance)
        {
            if (Instance != null) Instance.ObservePressureDoorSeal(__instance);
        }

        public static void PressureDoorBlockerSealedPostfix(DungeonDoorSubsidiaryBlocker __instance)
        {
            if (Instance != null) Instance.ObservePressureDoorSeal(__instance);
        }

        private void ObservePressureDoorSeal(Component source)
        {
            // Host only. The source can be the door itself, its subsidiary door or its subsidiary
            // blocker, matching the three seal hooks.
            if (source == null || !sessionStarted || IsClient || !hosting ||
                !EnvironmentSceneReady()) return;
            // A reseal of a published open door, or of its subsidiary door or blocker, is
            // published again with the held state.
            for (int i = 0; i < pressureDoorTerminals.Count; i++)
            {
                PressureDoorTerminal terminal = pressureDoorTerminals[i];
                DungeonDoorController door; PressurePlate plate;
                // Terminals already Held are skipped here, so each reseal is published once from
                // this path; the tick's periodic republish still re-sends them.
                if (!terminal.value.Held && TryFindPressureDoorBinding(terminal.value, out door, out plate) &&
                    (source == door || source == door.subsidiaryDoor || source == door.subsidiaryBlocker) &&
                    !PressureDoorNativeOpen(door))
                    PublishPressureDoorTerminal(door, terminal);
            }
        }

        private bool RememberPressureDoorTerminal(PressureDoorEvent value)
        {
            // Deduplicated by DoorId and capped at 256. Returns true only when a new entry was
            // appended at the end, which the host postfix relies on to publish the last list
            // element.
            for (int i = 0; i < pressureDoorTerminals.Count; i++)
                if (pressureDoorTerminals[i].value.DoorId == value.DoorId) return false;
            if (pressureDoorTerminals.Count >= 256) return false;
            pressureDoorTerminals.Add(new PressureDoorTerminal { value = value });
            return true;
        }

        private void HandlePressureDoorState(byte[] packet)
        {
            PressureDoorEvent value;
            // Client only. Packets that fail to parse for this Magic and revision are dropped.
            if (!IsClient || !sessionStarted || !PressureDoorWire.TryRead(
                packet, Magic, WireRevision, false, out value)) return;
            for (int i = 0; i < pressureDoorTerminals.Count; i++)
            {
                PressureDoorTerminal terminal = pressureDoorTerminals[i];
                PressureDoorEvent old = terminal.value;
                if (old.DoorId == value.DoorId)
                {
                    // An existing terminal is updated only while not yet applied, with the same
                    // door and plate positions and a newer sequence. The comparison allows for
                    // wraparound: old 4294967295 and new 2 differ by 3, which is greater than 0.
                    // Once applied, later packets for that door, including Held ones, are ignored.
                    if (!terminal.applied && old.DoorX == value.DoorX && old.DoorY == value.DoorY &&
                        old.PlateX == value.PlateX && old.PlateY == value.PlateY &&
                        unchecked((int)(value.Sequence - old.Sequence)) > 0)
                        terminal.value = value;
                    return;
                }
            }
            // An unknown door is added, subject to the same 256-entry cap.
            RememberPressureDoorTerminal(value);
        }

        /// <summary>
        /// A missing room counts as clear. Otherwise the host's record for the room must exist,
        /// report zero enemies, have flag bit 0 clear, and carry a sequence no older than the door
        /// event's, compared with the same wraparound rule. With no record yet, the replay waits.
        /// </summary>
        private bool PressureDoorAuthorityClear(Dungeonator.RoomHandler room, uint minimumSequence)
        {
            if (room == null) return true;
            NetworkRoom authority;
            return networkRooms.TryGetValue(NetworkRoomKey(room.area.basePosition), out authority) &&
                authority.enemies == 0 && (authority.flags & 1) == 0 &&
                unchecked((int)(authority.sequence - minimumSequence)) >= 0;
        }

        private void TickPressureDoorTerminals(float dt)
        {
            // Runs on clients every frame and on the host only while hosting. The replay clock
            // only moves forward, because negative dt is ignored.
            if (!sessionStarted || !EnvironmentSceneReady() || !IsClient && !hosting) return;
            pressureDoorReplayClock += Math.Max(0f, dt);
            if (!IsClient)
            {
                pressureDoorTerminalTimer -= dt;
                if (pressureDoorTerminalTimer > 0f) return;
                // Reconciliation is a backstop after packet loss, not a local render heartbeat.
                pressureDoorTerminalTimer = 0.75f;
            }
            // At most 8 terminals are handled per tick. The cursor persists between ticks, so long
            // lists are walked round-robin, and the visit counter stops after one full pass. On
            // the host every visit costs budget and republishes the terminal if it still binds.
            int budget = 8;
            for (int visit = pressureDoorTerminals.Count;
                visit-- > 0 && budget > 0;)
            {
            if (pressureDoorTerminalCursor >= pressureDoorTerminals.Count) pressureDoorTerminalCursor = 0;
            PressureDoorTerminal terminal = pressureDoorTerminals[pressureDoorTerminalCursor++];
            if (!IsClient)
            {
                budget--;
                DungeonDoorController hostDoor; PressurePlate hostPlate;
                if (TryFindPressureDoorBinding(terminal.value, out hostDoor, out hostPlate)) PublishPressureDoorTerminal(hostDoor, terminal);
                continue;
            }
            // Applied, held or still-waiting terminals are skipped without spending budget, so the
            // budget goes to terminals that can actually be attempted.
            if (terminal.applied || terminal.value.Held || terminal.retryAt > pressureDoorReplayClock) continue;
        budget--;
        // The next retry is set before the attempt, so a binding failure, an unmet room condition
        // or an exception all wait another 0.75 s.
        terminal.retryAt = pressureDoorReplayClock + 0.75f;
        DungeonDoorController door; PressurePlate plate;
        if (!TryFindPressureDoorBinding(terminal.value, out door, out plate)) continue;
        try
        {
            // Both adjoining rooms must meet their own local unseal conditions before the native
            // handler is replayed.
            if ((door.upstreamRoom != null && !door.upstreamRoom.UnsealConditionsMet()) ||
                (door.downstreamRoom != null && !door.downstreamRoom.UnsealConditionsMet()))
                continue;
            if (!PressureDoorAuthorityClear(door.upstreamRoom, terminal.value.Sequence) ||
                !PressureDoorAuthorityClear(door.downstreamRoom, terminal.value.Sequence)) continue;
            // The native handler is replayed only once every connected room is clear.
            AccessTools.Method(typeof(DungeonDoorController), "OnPressurePlateTriggered").Invoke(
                door, new object[] { plate });
            // A terminal counts as applied only if the replayed handler actually left the door
            // fully open; otherwise it is retried later.
            terminal.applied = PressureDoorNativeOpen(door);
            // For a COMPLEX door whose plate cannot be released, the plate is kept. If nothing is
            // standing on it, the sprite is set to the last frame of the depress animation, so the
            // plate looks pressed like on the host.
            if (terminal.applied && !plate.CanUnpress && door.Mode == DungeonDoorController.DungeonDoorMode.COMPLEX)
            {
                terminal.plate = plate;
                if (((HashSet<GameObject>)PressureDepressors.GetValue(plate)).Count == 0)
                {
                    tk2dSpriteAnimationClip depress = plate.spriteAnimator.GetClipByName(plate.depressAnimationName);
                    tk2dSpriteAnimationFrame frame = depress.frames[depress.frames.Length - 1];
                    plate.sprite.SetSprite(frame.spriteCollection, frame.spriteId);
                }
            }
        }
        catch (Exception error)
        {
            EnvironmentLogThrottled("pressure-door-replay", "Pressure door native replay failed: " + error.Message);
        }
            }
        }

        private void ClearPressureDoorTerminals()
        {
            // Contacts are cleared too, which also advances the contact generation.
            ClearPressureDoorContacts();
            pressureDoorTerminals.Clear();
            pressureDoorTerminalCursor = 0;
            pressureDoorTerminalTimer = 0f;
            pressureDoorReplayClock = 0f;
        }
        public bool FrameSeriesEnabled
        {
            get { return frameSeriesEnabled; }
            // The series buffer is allocated on the first enable and kept when disabled, so
            // recorded frames survive a toggle.
            set
            {
                frameSeriesEnabled = value;
                if (value && frameSeries == null)
                    frameSeries = new float[FrameSeriesCapacity];
            }
        }

        public long FrameSeriesFrames { get { return frameSeriesTotal; } }
        public long FrameEventCount { get { return frameEventTotal; } }

        // Records a tag against the current frame in a 2048-entry ring. A tag already seen among
        // the last 60 events within the last 60 frames is dropped.
        private void MarkFrameEvent(string tag)
        {
            if (!frameSeriesEnabled) return;
            if (frameEventTags == null || frameEventFrames == null)
            {
                frameEventTags = new string[2048];
                frameEventFrames = new int[2048];
            }
            // Looks back over at most the previous 60 entries; with 100 events recorded, entries
            // 99 down to 40 are checked. Frame numbers are capped at int.MaxValue to fit the int
            // ring.
            long i, look = Math.Min(frameEventTotal, 60L);
            for (i = 1; i <= look; i++)
            {
                long j = frameEventTotal - i;
                int k = (int)(j % 2048L);
                if (frameEventTags[k] == tag &&
                    Math.Min(frameSeriesTotal, (long)int.MaxValue) - frameEventFrames[k] < 60L) return;
            }
            // A new event overwrites the oldest slot once 2048 events have been recorded.
            int slot = (int)(frameEventTotal % 2048L);
            frameEventFrames[slot] = (int)Math.Min(frameSeriesTotal, (long)int.MaxValue);
            frameEventTags[slot] = tag;
            frameEventTotal++;
        }
        private void ProfileCombatHit(double applyMs, double indexMs)
        {
            if (!profileEnabled) return;
            perfCombatHitSamples++;
            // Negative timings are counted as 0 for both the sums and the maxima, but the sample
            // is still counted.
            if (applyMs < 0) applyMs = 0;
            if (indexMs < 0) indexMs = 0;
            perfCombatHitApplyMs += applyMs;
            perfCombatHitIndexMs += indexMs;
            if (applyMs > perfCombatHitApplyMaxMs) perfCombatHitApplyMaxMs = applyMs;
            if (indexMs > perfCombatHitIndexMaxMs) perfCombatHitIndexMaxMs = indexMs;
        }

        private PerfItemClass PerfItemClassFor(string phase)
        {
            // A null or empty phase is filed under "unknown".
            string name = string.IsNullOrEmpty(phase) ? "unknown" : phase;
            PerfItemClass entry;
            if (perfItemClasses.TryGetValue(name, out entry)) return entry;
            // Identifiers are static strings, but the bound keeps a pathological caller from
            // turning attribution into an unbounded allocation path.
            if (perfItemClasses.Count >= 32)
            {
                // Once 32 classes exist, each new name is counted and filed under "overflow". That
                // class is itself created as an extra entry the first time, so the table can hold
                // 33 entries.
                perfItemClassOverflow++;
                name = "overflow";
                if (perfItemClasses.TryGetValue(name, out entry)) return entry;
            }
            entry = new PerfItemClass();
            entry.name = name;
            perfItemClasses.Add(name, entry);
            return entry;
        }

        internal int PerfItemClassCount { get { return perfItemClasses.Count; } }
        internal long PerfItemClassSamples(string name)
        {
            PerfItemClass entry;
            // A null name is looked up as ""; unknown names report 0.
            return perfItemClasses.TryGetValue(name ?? "", out entry) ? entry.samples : 0;
        }
        internal double PerfItemClassMaxMs(string name)
        {
            PerfItemClass entry;
            return perfItemClasses.TryGetValue(name ?? "", out entry) ? entry.maxMs : 0;
        }
        internal long PerfItemClassOverBudget(string name)
        {
            PerfItemClass entry;
            return perfItemClasses.TryGetValue(name ?? "", out entry) ? entry.overBudget : 0;
        }

        internal string PerfItemWorstClassName()
        {
            // Uses strict >, so ties keep the first class in enumeration order. If no class has a
            // positive maximum, it returns "".
            string worst = "";
            double worstMax = 0;
            foreach (KeyValuePair<string, PerfItemClass> pair in perfItemClasses)
                if (pair.Value.maxMs > worstMax) { worstMax = pair.Value.maxMs; worst = pair.Key; }
            return worst;
        }

        internal long PerfItemClassOverBudgetTotal()
        {
            long total = 0;
            foreach (KeyValuePair<string, PerfItemClass> pair in perfItemClasses)
                total += pair.Value.overBudget;
            return total;
        }

        // Sum of samples over all item classes.
        internal long PerfItemClassSamplesTotal()
        {
            long total = 0;
            foreach (KeyValuePair<string, PerfItemClass> pair in perfItemClasses)
                total += pair.Value.samples;
            return total;
        }

        internal long PerfItemClassOverflow { get { return perfItemClassOverflow; } }

        /// <summary>
        /// Buckets are bucketMs wide, and there are 96 of them, with everything beyond the last
        /// folded into bucket 95. With bucketMs 2, a value of 7.3 falls in bucket 3; zero or
        /// negative values fall in bucket 0.
        /// </summary>
        private static int PerfBucket(double value, double bucketMs)
        {
            if (value <= 0) return 0;
            int bucket = (int)(value / bucketMs);
            return bucket >= 96 ? 95 : bucket;
        }

        private static double PerfQuantile(long[] histogram, double bucketMs, long total,
            double quantile)
        {
            if (total <= 0) return 0;
            // Returns the lower edge of the first bucket where the running count reaches
            // ceil(total*quantile). With total 10 and quantile 0.95, that is the bucket holding
            // the tenth sample. If the buckets sum to less than total, the last bucket's edge is
            // returned.
            long wanted = (long)Math.Ceiling(total * quantile), seen = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                seen += histogram[i];
                if (seen >= wanted) return i * bucketMs;
            }
            return (histogram.Length - 1) * bucketMs;
        }

        private void DumpFrameSeries()
        {
            if (!frameSeriesEnabled || frameSeries == null || frameSeriesTotal <= 0) return;
            // At most 32768 rows are written. After the ring has wrapped, writing starts at
            // frameSeriesWrite, so rows run oldest first.
            int count = (int)Math.Min(frameSeriesTotal, 32768L);
            int start = frameSeriesTotal <= 32768L ? 0 : frameSeriesWrite;
            try
            {
                string directory = Path.Combine(BepInEx.Paths.PluginPath, "etgm_logs");
                Directory.CreateDirectory(directory);
                // The file name takes the instance tag, or the process id when there is none, plus
                // the dump counter, so repeated dumps and concurrent instances write separate
                // files.
                string label = Instance != null && !String.IsNullOrEmpty(Instance.tag)
                    ? Instance.tag
                    : "";
                string instanceTag;
                if (label.Length > 0)
                    instanceTag = label + "-";
                else
                    using (Process process = Process.GetCurrentProcess())
                        instanceTag = process.Id + "-";
                string path = Path.Combine(directory, "frame-series-" + instanceTag + frameSeriesDumps + ".csv");
                using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
                {
                    writer.WriteLine("frame,ms");
                    for (int index = 0; index < count; index++)
                    {
                        // The frame column is the row index within this dump, not the absolute
                        // frame number. The ring index wraps at FrameSeriesCapacity.
                        int ring = start + index;
                        if (ring >= FrameSeriesCapacity) ring -= FrameSeriesCapacity;
                        writer.WriteLine(index.ToString(CultureInfo.InvariantCulture) + ","
                            + frameSeries[ring].ToString("0.###", CultureInfo.InvariantCulture));
                    }
                }
                frameSeriesDumps++;
                LogBoth("FRAMESERIES dumped frames=" + count + " path=" + path);
                // Events are written only after the series file succeeded, to a path derived from
                // it.
                DumpFrameEvents(path, count);
            }
            catch (Exception error)
            {
                LogBoth("FRAMESERIES dump failed: " + error.GetType().Name + " " + error.Message);
            }
        }

        private void DumpFrameEvents(string seriesPath, int seriesCount)
        {
            if (frameEventTags == null || frameEventTotal <= 0) return;
            try
            {
                // Converts absolute event frames into row indices of the series file. With 40000
                // frames recorded and 32768 written, the series starts at 7232, so an event at
                // frame 7300 is written as 68 and earlier events are skipped.
                long seriesStart = frameSeriesTotal - seriesCount;
                // Strips the four-character ".csv" suffix from the series path before appending
                // "-events.csv".
                string path = seriesPath.Substring(0, seriesPath.Length - 4) + "-events.csv";
                long written = 0;
                using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
                {
                    writer.WriteLine("frame,event");
                    // Only the newest 2048 events can still be in the ring.
                    long first = Math.Max(0, frameEventTotal - 2048L);
                    for (long i = first; i < frameEventTotal; i++)
                    {
                        int slot = (int)(i % 2048L);
                        string tag = frameEventTags[slot];
                        if (tag == null) continue;
                        long frame = frameEventFrames[slot] - seriesStart;
                        if (frame < 0) continue;
                        writer.WriteLine(frame.ToString(CultureInfo.InvariantCulture) + "," + tag);
                        written++;
                    }
                }
                LogBoth("FRAMEEVENTS dumped events=" + written + " path=" + path);
            }
            catch (Exception error)
            {
                LogBoth("FRAMEEVENTS dump failed: " + error.GetType().Name + " " + error.Message);
            }
        }

        private void PerfReset()
        {
            ResetPerfCpuSample();
            profileFramePending = false;
            for (int i = 0; i < 96; i++)
            {
                perfFrameHistogram[i] = 0;
                perfReceiveHistogram[i] = 0;
                perfDelayHistogram[i] = 0;
            }
            perfFrameSamples = perfFrameOver50 = perfFrameOver100 = 0;
            perfFrameMaxMs = 0;
            perfReceiveSamples = 0;
            perfReceiveMaxMs = perfReceiveTotalMs = 0;
            perfSlowReceiveFrames = 0;
            perfWorstHandlerMs = 0;
            perfWorstHandlerType = 0;
            slowHandlerSamples.Clear();
            perfDelaySamples = 0;
            perfDelayMaxMs = 0;
            perfPluginSamples = 0;
            perfPluginMaxMs = 0;
            perfStallsAttributed = 0;
            perfCpuSamples = 0;
            perfCpuMaxMs = 0;
            perfGcStalls = 0;
            perfStallsOther = 0;
            perfGc0Total = 0;
            // The gen-0 baseline is set to the current collection count, so the next window counts
            // only collections that happen after the reset.
            perfLastGc0 = GC.CollectionCount(0);
            perfDescheduledStalls = 0;
            perfFrameWorkSamples = 0;
            perfFrameWorkMaxMs = 0;
            perfFrameWorkMs = 0;
            perfFrameWorstItemMs = 0;
            perfFrameItemsMs = 0;
            perfFrameItems = 0;
            perfFrameItemsPeak = 0;
            perfFrameOverBudgetFrames = 0;
            perfFrameGcOver = 0;
            perfFrameOverBudgetMaxMs = 0;
            perfFrameExplainedOver = 0;
            perfSingleItemMaxMs = 0;
            // Clearing the item classes also removes the "overflow" class, so 32 new names can be
            // added again.
            perfItemClasses.Clear();
            perfItemClassOverflow = 0;
            for (int i = 0; i < 96; i++) perfFrameWorkHistogram[i] = 0;
            for (int i = 0; i < 96; i++) perfCpuHistogram[i] = 0;
            perfFramePluginMs = 0;
            for (int i = 0; i < 96; i++) perfPluginHistogram[i] = 0;
            perfWindowStart = -1;
        }

        private void LogRunFrameStats()
        {
            // Copies the ring oldest first, then sorts the copy so percentiles can be read by
            // index. With 200 frames, p95 is element 190 and p99 is element 198.
            int count = (int)Math.Min(runFrameTotal, (long)runFrameRing.Length);
            if (count <= 0) return;
            float[] snap = new float[count];
            int start = runFrameTotal <= runFrameRing.Length ? 0 : runFrameWrite;
            for (int i = 0; i < count; i++)
            {
                int index = start + i;
                if (index >= runFrameRing.Length) index -= runFrameRing.Length;
                snap[i] = runFrameRing[index];
            }
            Array.Sort(snap);
            float sum = 0f;
            for (int i = 0; i < snap.Length; i++) sum += snap[i];
            float avg = sum / snap.Length;
            float p95 = snap[Math.Min(snap.Length - 1, (int)(snap.Length * 0.95f))];
            float p99 = snap[Math.Min(snap.Length - 1, (int)(snap.Length * 0.99f))];
            // over50 and over100 count only frames in this window, while over100Total is the
            // running counter.
            int over50 = 0, over100 = 0;
            for (int i = 0; i < snap.Length; i++)
            {
                if (snap[i] > 50f) over50++;
                if (snap[i] > 100f) over100++;
            }
            float max = snap[snap.Length - 1];
            string label = Instance != null && !string.IsNullOrEmpty(Instance.tag)
                ? Instance.tag : "-";
            LogBoth("FRAME-STATS tag=" + label
                + " t=" + Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture)
                + " frames=" + runFrameTotal + " window=" + snap.Length
                + " over100Total=" + runFramesOver100.ToString(CultureInfo.InvariantCulture)
                + " avgMs=" + avg.ToString("0.##", CultureInfo.InvariantCulture)
                + " p95Ms=" + p95.ToString("0.##", CultureInfo.InvariantCulture)
                + " p99Ms=" + p99.ToString("0.##", CultureInfo.InvariantCulture)
                + " over50=" + over50.ToString(CultureInfo.InvariantCulture)
                + " over100=" + over100.ToString(CultureInfo.InvariantCulture)
                + " maxMs=" + max.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}
