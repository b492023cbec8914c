/*
 * Streams a projectile descriptor catalog to peers in 16-entry chunks and reassembles it on the
 * receiving side, rolls per-player replacement rewards from the level's loot tables, and installs
 * the Harmony hooks for world loot. On the sending side, HandleTemplateCatalogRequest sends as
 * many chunks as the frame work governor allows and keeps a per-peer cursor so the next request
 * resumes where the last one stopped. On the receiving side, HandleTemplateCatalogChunk collects
 * parts in catalogAssembly and installs them only when the count and the recomputed fingerprint
 * match; on a mismatch it calls RequestTemplateCatalog, which is throttled by a timer that
 * TickCatalogRequests runs down. RollPersonalRewardState caches one roll per visit token and slot
 * and records each roll in a per-slot history, which RollRewardPickupId later uses to avoid
 * duplicates. InstallWorldLootHooks patches the loot, currency, reward, chest and consumable
 * methods and writes a capped trace file of each patch result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        
        // per peer: the next catalog entry still to be streamed
        private readonly Dictionary<PeerHandle, int> catalogSendCursor = new Dictionary<PeerHandle, int>();
        /// <summary>
        /// The installed catalog, sorted after each install; its Count sets the number of chunks,
        /// and while it is empty the host answers no requests.
        /// </summary>
        private readonly List<ProjectileDescriptorWire2> descriptorCatalog = new List<ProjectileDescriptorWire2>();
        /// <summary>
        /// Sent with each request and each chunk; on the receiving side it changes only when a
        /// full, verified catalog is installed.
        /// </summary>
        private uint descriptorCatalogFingerprint;

        /// <summary>
        /// Cooldown in seconds: each sent request sets it to 0.25, and any request made while it is
        /// above zero is dropped.
        /// </summary>
        private float catalogRequestTimer;
        private string catalogRequestReason = "";
        /// <summary>
        /// Counters that the streaming and install paths below only ever increment.
        /// </summary>
        private long catalogSendDeferred;
        private long catalogStreamsCompleted;
        private long catalogRequestsSent;
        private long catalogChunksReceived;
        private long catalogInstalls;
        private long catalogRejects;
        private long catalogChunksSent;
        private long catalogRequestsReceived;
        /// <summary>
        /// Reassembly state for the catalog being received; it is replaced whenever an arriving
        /// chunk's header differs, and cleared after an install or a fingerprint mismatch.
        /// </summary>
        private CatalogAssembly catalogAssembly;

        // the replayed reward pickup id per floor visit (token) and player slot
        private readonly Dictionary<string, Dictionary<int, int>> personalRewardRolls =
            new Dictionary<string, Dictionary<int, int>>();

        // the pickup ids already rolled for each player slot this session
        private readonly Dictionary<int, System.Collections.Generic.HashSet<int>> personalSlotSeenPickups =
            new Dictionary<int, System.Collections.Generic.HashSet<int>>();

        /// <summary>
        /// The part count rounds up, so 40 entries give (40 + 15) / 16 = 3 parts. The caller always
        /// passes a start that is a multiple of 16, so start 32 becomes part index 2. The floor
        /// counter is cut to 16 bits for the wire.
        /// </summary>
        private byte[] BuildCatalogChunk(int start, int count)
        {
            var partCount = (descriptorCatalog.Count + 16 - 1) / 16;
            return ProjectileDescriptorCatalog.BuildCatalogChunk(Magic, WireRevision, (ushort)hostFloorCounter, start / 16, partCount, descriptorCatalog.Count, descriptorCatalogFingerprint, descriptorCatalog, start, count);
        }

        /// <summary>
        /// Sends one peer's catalog across one or more requests; the cursor stored under the peer's
        /// handle is what lets a later request continue a partly sent stream.
        /// </summary>
        private void HandleTemplateCatalogRequest(byte[] packet, Peer connection)
        {
            if (!ProjectileDescriptorCatalog.ValidateCatalogRequest(packet, WireRevision, out var requestFloor, out var requestFingerprint, out _))
            { return; }
            catalogRequestsReceived++;
            // With nothing to send, the saved cursor and the governor state stay untouched.
            if (descriptorCatalog.Count == 0) { return; }
            var slot = connection.assignedSlot;
            var frameMs = Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency;
            int start = catalogSendCursor.TryGetValue(connection.handle, out var saved) ? saved : 0;
            int sent = 0;
            // note the waiting stream before entering the work gate
            if (start < descriptorCatalog.Count) workGovernor.NoteStreamWaiting(FrameWorkStreamId.TemplateCatalogChunk, slot, frameMs);
            // Times are taken in milliseconds from Stopwatch ticks, so they match the units of the
            // governor's estimates.
            workGovernor.Enter(FrameWorkMessageId.TemplateRequest, Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
            while (start < descriptorCatalog.Count)
            {
                var reservedMs = workGovernor.WorkEstimateMs(FrameWorkStreamId.TemplateCatalogChunk);
                // The first chunk of each request is tried without a reservation, so every request
                // gets at least one attempt. Later chunks need the governor to grant the estimated
                // time; a refusal marks the stream deferred and leaves the cursor at the unsent
                // chunk.
                if (sent > 0 && !workGovernor.TryReserveWorkFor(FrameWorkStreamId.TemplateCatalogChunk, slot, reservedMs,
                    Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency))
                {
                    workGovernor.NoteStreamDeferred(FrameWorkStreamId.TemplateCatalogChunk, slot, Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
                    catalogSendDeferred++;
                    break;
                }
                // Starts true so that a chunk that fails to build (null) skips its 16-entry block
                // instead of stopping the loop.
                bool consumed = true;
                var buildStart = profileClock.ElapsedTicks;
                var chunk = BuildCatalogChunk(start, Math.Min(16, descriptorCatalog.Count - start));
                if (chunk != null)
                {
                    var result = TrySendWorldPacketToPeer(chunk, connection.handle);
                    // Only Sent and BufferConsumed count as delivered; any other result stops the
                    // loop without advancing, so the same chunk is tried again on the next
                    // request.
                    consumed = result == SendResult.Sent || result == SendResult.BufferConsumed;
                    if (consumed) { catalogChunksSent++; sent++; }
                }
                // Reports the measured build and send time against the reservation, which is
                // settled even when nothing was sent.
                workGovernor.SettleWork(FrameWorkStreamId.TemplateCatalogChunk, reservedMs, ProfileSeconds(profileClock.ElapsedTicks - buildStart) * 1000d);
                if (!consumed) { break; }
                // The last chunk may be short: for 40 entries the starts are 0, 16 and 32 with
                // counts 16, 16 and 8, and start then becomes 48, which ends the loop.
                start += 16;
            }
            workGovernor.Exit(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
            // A finished stream drops the cursor and the waiting mark, so a new request starts
            // from entry 0 again; otherwise the cursor is saved for this peer.
            if (start >= descriptorCatalog.Count) { catalogSendCursor.Remove(connection.handle); workGovernor.ClearStreamWaiting(FrameWorkStreamId.TemplateCatalogChunk, slot); catalogStreamsCompleted++; }
            else { catalogSendCursor[connection.handle] = start; }
        }

        /// <summary>
        /// Asks the manual peer for the catalog and sends the current fingerprint and floor with
        /// the request. Calls made during the 0.25 s cooldown are dropped, and so are their
        /// reasons.
        /// </summary>
        private void RequestTemplateCatalog(string reason)
        {
            if (catalogRequestTimer > 0) { return; }
            catalogRequestTimer = 0.25f;
            var request = ProjectileDescriptorCatalog.BuildCatalogRequest(Magic, WireRevision, (ushort)myFloor, descriptorCatalogFingerprint);
            SendWorldPacket(request, manualPeer);
            catalogRequestsSent++;
            catalogRequestReason = reason;
        }

        private void TickCatalogRequests(float dt)
        {
            // Must be given each frame's delta for the cooldown to end; overshooting below zero
            // does no harm because the checks only test > 0.
            if (catalogRequestTimer > 0) { catalogRequestTimer -= dt; }
        }

        private void HandleTemplateCatalogChunk(byte[] packet)
        {
            // Chunks for another floor, chunks that fail validation, and chunks announcing more
            // than 4096 entries are counted as rejects and dropped.
            if (!ProjectileDescriptorCatalog.ValidateCatalogChunk(packet, WireRevision, out var floor, out var part, out var partCount, out var total, out var fingerprint, out var entries, out _) ||
                floor != (ushort)myFloor || total > 4096) { catalogRejects++; return; }
            catalogChunksReceived++;
            // A chunk whose floor, fingerprint, part count or total differs from the current
            // assembly starts a new one, and the parts already collected are discarded.
            if (catalogAssembly == null || catalogAssembly.floor != floor || catalogAssembly.fingerprint != fingerprint || catalogAssembly.parts != partCount || catalogAssembly.totalEntries != total)
            { catalogAssembly = new CatalogAssembly { floor = floor, fingerprint = fingerprint, parts = partCount, totalEntries = total }; }
            // Parts are keyed by index, so a repeated part overwrites the earlier copy and does
            // not raise the count.
            catalogAssembly.chunks[part] = entries;
            // Nothing is built until the number of distinct parts equals the announced part count.
            if (catalogAssembly.chunks.Count != partCount) { return; }

            var installed = new List<ProjectileDescriptorWire2>();
            for (int i = 0; i < partCount; ++i)
            {
                // Every index from 0 to partCount - 1 must be present; if one is missing, the
                // chunk counts as a reject and the assembly is kept as it is.
                if (!catalogAssembly.chunks.TryGetValue(i, out List<ProjectileDescriptorWire2> chunk)) { catalogRejects++; return; }
                installed.AddRange(chunk);
            }
            // The fingerprint is recomputed over the entries in part order, before sorting. A
            // wrong count or fingerprint discards the assembly and asks again, subject to the
            // cooldown.
            if (installed.Count != total || ProjectileDescriptorCatalog.Fingerprint(installed) != fingerprint)
            { catalogRejects++; catalogAssembly = null; RequestTemplateCatalog("fingerprint-mismatch"); return; }

            // The list is refilled in place and then sorted, so readers of descriptorCatalog see
            // only whole, verified catalogs.
            descriptorCatalog.Clear();
            descriptorCatalog.AddRange(installed);
            ProjectileDescriptorCatalog.Sort(descriptorCatalog);
            descriptorCatalogFingerprint = fingerprint;
            catalogInstalls++;
            catalogAssembly = null;
        }

        // One player's reward roll: the pick is made once per visit token and slot and
        // remembered; when it cannot be turned into a pickup of the same kind the
        // original reward is kept.
        private PickupState RollPersonalRewardState(EtgMultiplayerPlugin.PickupState original, int slot, string token)
        {
            // Only slots 1 to 3 get a personal roll; any other slot, or a null state, returns the
            // input unchanged.
            if (original == null || slot < 1 || slot > 3) { return original; }
            // Rewards of kind 4, spice, stackable exact-copy passives, rat-chest exact-copy items
            // and the dungeon's boss mastery token are never rerolled.
            if (original.kind == 4) { return original; }
            if (original.pickupId == GlobalItemIds.Spice) { return original; }
            if (PersonalLootDedupRules.IsStackableExactCopyPassive(original.pickupId)) { return original; }
            if (PersonalLootDedupRules.IsRatChestExactCopyItem(original.pickupId)) { return original; }
            if (GameManager.HasInstance && GameManager.Instance.Dungeon != null &&
                original.pickupId == GameManager.Instance.Dungeon.BossMasteryTokenItemId) { return original; }
            Dictionary<int, int> rolled;
            // The per-token map is created on first use, so each visit token keeps its own set of
            // slot rolls.
            if (!personalRewardRolls.TryGetValue(token, out rolled))
            {
                rolled = new Dictionary<int, int>();
                personalRewardRolls[token] = rolled;
            }
            int replayed;
            // Only the first call for a token and slot rolls; later calls replay the stored id, so
            // asking again for the same visit gives the same pickup.
            if (!rolled.TryGetValue(slot, out replayed))
            {
                // The slots already rolled under this token are passed along so the pick can
                // prefer ids no other player received on this visit.
                replayed = RollRewardPickupId(original, slot, token, rolled);
                rolled[slot] = replayed;
            }

            // every roll is recorded as seen by that slot
            HashSet<int> seenBySlot;
            if (replayed > 0)
            {
                if (!personalSlotSeenPickups.TryGetValue(slot, out seenBySlot))
                {
                    seenBySlot = new System.Collections.Generic.HashSet<int>();
                    personalSlotSeenPickups[slot] = seenBySlot;
                }
                // Ids at or below zero are not recorded, and once a slot's history holds 1024 ids,
                // new ids are no longer added.
                if (seenBySlot.Count < 1024)
                {
                    seenBySlot.Add(replayed);
                }
            }

            // A roll that lands on the original id returns the original state object itself.
            if (replayed == original.pickupId) { return original; }
            var substitute = PickupObjectDatabase.GetById(replayed);
            // The substitute must resolve and must have the same equipment kind as the original;
            // otherwise the original reward stays.
            if (substitute == null || EquipmentKind(substitute) != original.kind) { return original; }
            // A null capture or any exception during capture falls back to the original reward
            // instead of dropping it.
            try { var state = CapturePickupState(substitute); return state != null ? state : original; }
            catch (Exception e) { LogBoth("Personal reward roll fell back to the original: " + e.Message); return original; }
        }

        /// <summary>
        /// Builds a minimal state holding only an id and kind, runs the full roll with the given
        /// slot and token, and returns the resulting id.
        /// </summary>
        public int RollPersonalRewardIdForTest(int templateId, byte kind, int slot, string token)
        {
            var original = new PickupState { pickupId = templateId, kind = kind };
            return RollPersonalRewardState(original, slot, token).pickupId;
        }

        private static bool RolledForAnySlot(Dictionary<int, int> rolled, int pickupId)
        {
            // Linear scan over the ids already rolled for slots under the same token.
            foreach (var value in rolled.Values)
            {
                if (value == pickupId) { return true; }
            }
            return false;
        }

        // A weighted pick from the level's compiled gun or item pool, restricted to the
        // original's kind and quality and seeded from the session, slot and visit token.
        private int RollRewardPickupId(EtgMultiplayerPlugin.PickupState original, int slot, string token, Dictionary<int, int> rolled)
        {
            var template = PickupObjectDatabase.GetById(original.pickupId);
            if (template == null || !PickupObjectDatabase.HasInstance) { return original.pickupId; }
            var quality = template.quality;
            // Special and excluded qualities are never rerolled. The quality is clamped to 0 to 5
            // before pool entries are compared with it.
            if (quality == PickupObject.ItemQuality.SPECIAL || quality == PickupObject.ItemQuality.EXCLUDED) { return original.pickupId; }
            int qualityInt = Mathf.Clamp((int)quality, 0, 5);
            // The seed wraps rather than overflows: epoch times 31, plus slot times
            // 7919, plus the absolute token hash. For example, epoch 2, slot 1 and hash
            // -5 give 62 + 7919 + 5 = 7986. The same epoch, slot and token always give the same
            // pick from the same pool.
            uint visitSeed = unchecked(sessionEpoch * 31u + (uint)(slot * 7919) +
                (uint)Math.Abs(token.GetHashCode()));
            // The seed's top bit is masked off, so the Random seed is never negative.
            var replay = new System.Random((int)(visitSeed & 0x7fffffff));
            // Six lists built from three tests: not yet rolled for any slot under this token
            // (opening), not owned or seen by this slot, and not in this slot's drop history.
            var openingCandidates = new List<int>();
            var storeCopyCandidates = new List<int>();
            var storeCopyOpeningCandidates = new List<int>();
            var unfilteredCandidates = new List<int>();
            var filteredCandidates = new List<int>();
            var filteredUnfilteredCandidates = new List<int>();
            var seenBySlot = new HashSet<int>();
            // The ids the slot already owns feed the slot exclusion test.
            CollectPersonalSlotOwnedIds(slot, seenBySlot);
            HashSet<int> dropHistory;
            // The history is null for a slot that has never been rolled; the drop guard then lets
            // everything through.
            personalSlotSeenPickups.TryGetValue(slot, out dropHistory);
            RewardManager rm = GameManager.Instance.RewardManager;
            // Kind 1 draws from the guns table and every other kind from the items table.
            GenericLootTable table = original.kind == 1 ? rm.GunsLootTable : rm.ItemsLootTable;
            var pool = table.GetCompiledRawItems();
            foreach (WeightedGameObject entry in pool)
            {
                if (entry.weight <= 0f || entry.gameObject == null) { continue; }
                var pickup = entry.gameObject.GetComponent<PickupObject>();
                // Entries with no pickup, an id outside 0 to TrapOwnerFamily, or a content source
                // of 999 are skipped, as are teaser guns and teaser items.
                if (pickup == null || pickup.PickupObjectId < 0 || pickup.PickupObjectId > TrapOwnerFamily ||
                    (int)pickup.contentSource == 999) { continue; }
                if (pickup is ContentTeaserGun || pickup is ContentTeaserItem) { continue; }
                // the unfinished gun is replaced by the finished one once the flag is set
                if (pickup.PickupObjectId == GlobalItemIds.UnfinishedGun && GameStatsManager.HasInstance &&
                    GameStatsManager.Instance != null && GameStatsManager.Instance.GetFlag(GungeonFlags.PLAYER_GUNGEON_COMPLETED))
                {
                    // If the finished gun cannot be found, the entry is skipped rather than
                    // falling back to the unfinished gun.
                    var finished = PickupObjectDatabase.GetById(GlobalItemIds.FinishedGun);
                    if (finished == null) { continue; }
                    pickup = finished;
                }
                // A candidate must match the original's equipment kind and exact quality and must
                // not be spice or special or excluded.
                if (EquipmentKind(pickup) != original.kind || pickup is SpiceItem ||
                    pickup.quality == PickupObject.ItemQuality.SPECIAL ||
                    pickup.quality == PickupObject.ItemQuality.EXCLUDED || (int)pickup.quality != qualityInt) { continue; }
                var encounter = pickup.GetComponent<EncounterTrackable>();
                if (encounter != null && !encounter.PrerequisitesMet()) { continue; }
                bool allPrerequisitesMet = true;
                // Every extra prerequisite on the table entry must hold; one failure drops the
                // entry.
                if (entry.additionalPrerequisites != null)
                {
                    foreach (DungeonPrerequisite requirement in entry.additionalPrerequisites)
                    {
                        if (!requirement.CheckConditionsFulfilled()) { allPrerequisitesMet = false; break; }
                    }
                }
                if (!allPrerequisitesMet) { continue; }
                int templateId = pickup.PickupObjectId;
                // Stackable exact-copy passives skip the slot and drop-history tests but still
                // face the opening test.
                bool stackableExactCopy =
                    PersonalLootDedupRules.IsStackableExactCopyPassive(templateId);
                bool firstOpeningCandidate = !RolledForAnySlot(rolled, templateId);
                bool passesSlotExclusions = stackableExactCopy || !seenBySlot.Contains(templateId);
                bool passesDropDuplicateGuard = stackableExactCopy ||
                    dropHistory == null || !dropHistory.Contains(templateId);
                // Each surviving id goes into the unfiltered list and into each stricter list
                // whose tests it passes, so each list is a subset of the looser ones.
                unfilteredCandidates.Add(templateId);
                if (firstOpeningCandidate) { openingCandidates.Add(templateId); }
                if (passesSlotExclusions)
                {
                    storeCopyCandidates.Add(templateId);
                    if (firstOpeningCandidate) { storeCopyOpeningCandidates.Add(templateId); }
                    if (passesDropDuplicateGuard)
                    {
                        filteredUnfilteredCandidates.Add(templateId);
                        if (firstOpeningCandidate) { filteredCandidates.Add(templateId); }
                    }
                }
            }
            // The lists are passed from the one that meets all three tests down to the one that
            // meets none, leaving the choice of list to SelectCandidatePool.
            var primaryCandidates = PersonalLootDedupRules.SelectCandidatePool(
                filteredCandidates, storeCopyOpeningCandidates, filteredUnfilteredCandidates, storeCopyCandidates,
                openingCandidates, unfilteredCandidates);
            // No usable list means the original id is kept.
            if (primaryCandidates == null || primaryCandidates.Count == 0) { return original.pickupId; }
            // The same seed and the same list always give the same index, which keeps the pick
            // stable for a given session, slot and token.
            return primaryCandidates[replay.Next(primaryCandidates.Count)];
        }

        private static string WorldLootInstallFile()
        {
            // Places the trace next to the game's data folder; any failure to build the path
            // returns null, which turns the trace off.
            try { return Path.Combine(Path.GetDirectoryName(Application.dataPath), "etgm-worldloot-install.tsv"); }
            catch (Exception) { return null; }
        }

        // Best-effort diagnostics only — every disk touch is swallowed and the trace is capped.
        private static int worldLootInstallLines = -1;
        private static void InstallTrace(string line)
        {
            var file = WorldLootInstallFile();
            // The counter starts at -1 and stops writes once it passes 200, so one install run
            // writes at most 202 lines. It rises even when the write fails.
            if (file == null || worldLootInstallLines > 200) { return; }
            worldLootInstallLines++;
            try { File.AppendAllText(file, line + Environment.NewLine); }
            catch (Exception) { }
        }

        /// <summary>
        /// Resolves the named prefix and postfix as static methods on the plugin. A missing target
        /// or missing hook method logs an ERR line and skips the patch, and any exception is caught
        /// so later patches still run.
        /// </summary>
        private static void InstallPatch(Harmony harmony, string what, MethodInfo target, string prefixName, string postfixName)
        {
            try
            {
                if (target == null) { InstallTrace("ERR " + what + ": target method not found"); return; }
                HarmonyMethod prefix = null, postfix = null;
                if (prefixName != null)
                {
                    var m = typeof(EtgMultiplayerPlugin).GetMethod(prefixName,
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (m == null) { InstallTrace("ERR " + what + ": prefix " + prefixName + " missing"); return; }
                    prefix = new HarmonyMethod(m);
                }
                if (postfixName != null)
                {
                    var m = typeof(EtgMultiplayerPlugin).GetMethod(postfixName,
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (m == null) { InstallTrace("ERR " + what + ": postfix " + postfixName + " missing"); return; }
                    postfix = new HarmonyMethod(m);
                }
                harmony.Patch(target, prefix: prefix, postfix: postfix);
                InstallTrace("OK " + what);
            }
            catch (Exception e) { InstallTrace("ERR " + what + ": " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Resolves the target by name with AccessTools; a null owner or name yields a null target,
        /// which the other overload logs as not found.
        /// </summary>
        private static void InstallPatch(Harmony harmony, string what, Type owner,
            string targetName, string prefixName, string postfixName)
        {
            MethodInfo target = null;
            try { target = (owner != null && targetName != null) ? AccessTools.Method(owner, targetName) : null; }
            catch (Exception e) { InstallTrace("ERR " + what + ": target resolve " + e.GetType().Name); return; }
            InstallPatch(harmony, what, target, prefixName, postfixName);
        }

        /// <summary>
        /// Resets the trace counter so each install run gets its own line budget. Only the patches
        /// made through InstallPatch or the currency try block are guarded here; the direct
        /// harmony.Patch calls have no try block in this method.
        /// </summary>
        private void InstallWorldLootHooks(Harmony harmony)
        {
            var self = typeof(EtgMultiplayerPlugin);
            worldLootInstallLines = -1;
            InstallTrace("---- install begin pid=" + Process.GetCurrentProcess().Id);

            // (1) item spawns
            InstallPatch(harmony, "SpawnItem", typeof(LootEngine), "SpawnItem", null, "WorldLootSpawnPostfix");

            // (2) currency spawns taking a Vector2 position
            int currencyHooks = 0;
            // Scans every LootEngine method and patches only SpawnCurrency and SpawnCurrencyManual
            // overloads whose first parameter is a Vector2. The manual overloads get the personal
            // prefix and finalizer.
            foreach (var m in typeof(LootEngine).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "SpawnCurrency" && m.Name != "SpawnCurrencyManual") { continue; }
                var ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(Vector2)) { continue; }
                bool personal = m.Name == "SpawnCurrencyManual";
                // The trace name carries the parameter count and a running index, for example
                // SpawnCurrencyManual/personal/3/1.
                string name = m.Name + (personal ? "/personal/" : "/") + ps.Length + "/" + currencyHooks;
                try
                {
                    harmony.Patch(m,
                        prefix: new HarmonyMethod(self.GetMethod(personal ? "PersonalCurrencySpawnPrefix" : "CurrencySpawnPrefix")),
                        finalizer: new HarmonyMethod(self.GetMethod(personal ? "PersonalCurrencySpawnFinalizer" : "CurrencySpawnFinalizer")));
                    InstallTrace("OK " + name);
                }
                catch (Exception e) { InstallTrace("ERR " + name + ": " + e.GetType().Name + ": " + e.Message); }
                // Counts every matching overload, including those whose patch failed, so the
                // logged number is entry points found rather than patches applied.
                currencyHooks++;
            }

            // (2b) coins entering the world through debris, debris triggers and CurrencyPickup.Start
            var spawnDebrisHook = AccessTools.Method(typeof(SpawnManager), "SpawnDebris",
                new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) });
            InstallPatch(harmony, "SpawnDebris", spawnDebrisHook, null, "CurrencyDebrisPostfix");
            int debrisTriggerHooks = 0;
            // Every declared Trigger overload on DebrisObject is patched, and each is traced by
            // its parameter count.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(DebrisObject)))
            {
                if (m.Name != "Trigger") { continue; }
                InstallPatch(harmony, "DebrisObject.Trigger/" + m.GetParameters().Length, m, null, "DebrisTriggerPostfix");
                debrisTriggerHooks++;
            }
            LogBoth("Coin entry hooks: debrisTrigger=" + debrisTriggerHooks);
            var coinStart = AccessTools.Method(typeof(CurrencyPickup), "Start");
            if (coinStart != null)
            {
                InstallPatch(harmony, "CurrencyPickup.Start", coinStart, null, "CoinStartPostfix");
            }
            else
            {
                LogBoth("WorldLoot: CurrencyPickup.Start not found; coins outside the debris path stay unobserved");
            }

            // (3) death rewards
            var handleLootPinata = AccessTools.Method(typeof(AIActor), "HandleLootPinata");
            // HandleLootPinata is patched only if found. A second Patch call adds another
            // transpiler on top of the first set.
            if (handleLootPinata != null)
            {
                harmony.Patch(handleLootPinata,
                    prefix: new HarmonyMethod(self.GetMethod("DeathRewardPrefix")),
                    transpiler: new HarmonyMethod(self.GetMethod("CoopBossRewardPlayerTranspiler")),
                    finalizer: new HarmonyMethod(self.GetMethod("DeathRewardFinalizer")));
                harmony.Patch(handleLootPinata,
                    transpiler: new HarmonyMethod(self, "WorldRewardPassiveTranspiler"));
            }
            // HandleRewards is given only the boss reward player transpiler.
            harmony.Patch(AccessTools.Method(typeof(AIActor), "HandleRewards"),
                transpiler: new HarmonyMethod(self.GetMethod("CoopBossRewardPlayerTranspiler")));

            // (4) currency pickups
            var coinPickup = AccessTools.Method(typeof(CurrencyPickup), "Pickup");
            if (coinPickup != null)
            {
                InstallPatch(harmony, "CurrencyPickup.Pickup(prefix+postfix)", coinPickup, "CurrencyPickupPrefix", "CurrencyPickupPostfix");
            }
            // Runs before the end marker, so the dedup hook results share this install run's trace
            // budget.
            InstallPersonalLootDedupHooks(harmony);
            InstallTrace("---- install end lines=" + worldLootInstallLines);
            LogBoth("Currency drop hooks applied: " + currencyHooks + " LootEngine entry points, " +
                    "debris=" + (spawnDebrisHook != null) + ", pinata=" + (handleLootPinata != null) +
                    ", pickupPrefix=" + (coinPickup != null) + ".");

            // (5) boss and room clear rewards
            var handleBossClearReward = AccessTools.Method(typeof(RoomHandler), "HandleBossClearReward");
            // Three Patch calls on HandleBossClearReward each add their own transpiler to the same
            // method.
            harmony.Patch(handleBossClearReward,
                prefix: new HarmonyMethod(self.GetMethod("BossRewardPrefix")),
                transpiler: new HarmonyMethod(self.GetMethod("CoopBossRewardPlayerTranspiler")));
            harmony.Patch(handleBossClearReward,
                transpiler: new HarmonyMethod(self, "BossRoomRewardTranspiler"));
            harmony.Patch(handleBossClearReward,
                transpiler: new HarmonyMethod(self, "BossRewardChestTranspiler"));
            // EnumeratorMoveNext targets the compiled body of the SpawnBehavior_CR coroutine
            // rather than the method that creates it.
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(RewardPedestal), "SpawnBehavior_CR")),
                transpiler: new HarmonyMethod(self, "BossPedestalRevivalTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "ResurrectFromBossKill"),
                transpiler: new HarmonyMethod(self, "BossResurrectionTranspiler"));
            // Found with a public-only GetMethod, then found again by AccessTools to add two more
            // transpilers.
            var handleRoomClearReward = typeof(RoomHandler).GetMethod("HandleRoomClearReward");
            harmony.Patch(handleRoomClearReward,
                prefix: new HarmonyMethod(self.GetMethod("ClientWorldRewardGuard")),
                transpiler: new HarmonyMethod(self.GetMethod("RoomRewardCoolnessTranspiler")));
            harmony.Patch(AccessTools.Method(typeof(RoomHandler), "HandleRoomClearReward"),
                transpiler: new HarmonyMethod(self, "WorldRewardPassiveTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(RoomHandler), "HandleRoomClearReward"),
                transpiler: new HarmonyMethod(self, "RoomClearRewardChestTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(RewardPedestal), "DetermineContents"),
                postfix: new HarmonyMethod(self.GetMethod("BossPedestalContentsPostfix")));
            InstallPedestalHooks(harmony);

            // (6) chests, mimics and consumables
            harmony.Patch(AccessTools.Method(typeof(Chest), "HandleRainbowRunLootProcessing"),
                prefix: new HarmonyMethod(self, "RainbowLootProcessingPrefix"));
            // The pedestal mimic guard and the two mimic chance prefixes share this section; each
            // chance prefix is added only if its method exists.
            harmony.Patch(typeof(RewardPedestal).GetMethod("MaybeBecomeMimic"),
                prefix: new HarmonyMethod(self.GetMethod("ConvertedPedestalMimicGuard")));
            var mimicChance = AccessTools.Method(typeof(SharedDungeonSettings), "RandomShouldBecomeMimic");
            if (mimicChance != null)
                harmony.Patch(mimicChance, prefix: new HarmonyMethod(self.GetMethod("MimicChanceAverageCursePrefix")));
            var heroicChance = AccessTools.Method(typeof(SharedDungeonSettings), "RandomShouldBecomePedestalMimic");
            if (heroicChance != null)
                harmony.Patch(heroicChance, prefix: new HarmonyMethod(self.GetMethod("PedestalMimicChanceAverageCursePrefix")));
            harmony.Patch(AccessTools.Method(typeof(HealthPickup), "PrePickupLogic"),
                prefix: new HarmonyMethod(self.GetMethod("WorldConsumableCollisionPrefix")));
            // Key and coin pickups use the same collision prefix as health pickups.
            foreach (var consumableCollision in new[] { typeof(KeyBulletPickup), typeof(CurrencyPickup) })
            {
                harmony.Patch(AccessTools.Method(consumableCollision, "OnPreCollision"),
                    prefix: new HarmonyMethod(self.GetMethod("WorldConsumableCollisionPrefix")));
            }
            harmony.Patch(typeof(HealthPickup).GetMethod("Interact"),
                prefix: new HarmonyMethod(self.GetMethod("WorldHeartStoragePrefix")));
        }

        /// <summary>
        /// As a Harmony bool prefix, returning false skips the original; it returns false only on a
        /// client in a started session, so room-clear rewards still run on the host and outside
        /// sessions.
        /// </summary>
        public static bool ClientWorldRewardGuard()
        {
            var p = EtgMultiplayerPlugin.Instance;
            return p == null || !p.sessionStarted || !p.IsClient;
        }

        // On the host, a passive flag also counts as set when a live, assigned peer reports
        // holding the matching item.
        public static bool WorldRewardPassiveFlag(Type flagType)
        {
            // A flag set locally wins at once; peers are checked only while hosting a started
            // session as a non-client.
            bool flagSet = PassiveItem.IsFlagSetAtAll(flagType);
            var p = EtgMultiplayerPlugin.Instance;
            if (flagSet || p == null || !p.sessionStarted || !p.hosting || p.IsClient) { return flagSet; }
            foreach (var peer in p.peers.Values)
            {
                // A peer counts only when it has an assigned slot, a lastRx below 8, and no
                // recovery or transport recovery pending.
                if (peer.assignedSlot > 0 && peer.lastRx < 8f && !peer.recoveryRequired && !peer.transportRecoveryPending)
                {
                    // Only the chest-friendship and bank-bag flag types map to peer reports; any
                    // other type returns false unless set locally.
                    if ((flagType == typeof(AmazingChestAheadItem) && peer.hasChestFriendship) ||
                        (flagType == typeof(BankBagItem) && peer.hasBankBag))
                    { return true; }
                }
            }
            return false;
        }
    }
}
