/*
 * Traces which save flags, stats, maximums, encounter and room counts and dungeon prerequisites
 * floor generation reads, and replicates a Lich boss's cosmic shader look from host to clients.
 * OpenGenerationDiag resets the static trace and opens it. Harmony postfixes and one prefix feed
 * GenDiagRecord while the trace is open, and TickGenerationDiag closes it once the floor is ready,
 * changes or times out, then logs a summary with a sequence hash and the local layout hash. For
 * the Lich, the host tick watches boss candidates' materials and broadcasts sequenced packets. The
 * client queues them, retries each within a 15-second window, and restores the captured original
 * material when the look ends or the session stops.
 */
using BepInEx;
using HarmonyLib;
using Dungeonator;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Floor that hostAssemblyReads belongs to; -1 means none, and OpenGenerationDiag resets it
        /// together with the reads.
        /// </summary>
        private int hostAssemblyReadsFloor = -1;
        /// <summary>
        /// Local layout hash and the floor generation it was taken for; floor -1 with hash 0 marks
        /// that no current hash exists.
        /// </summary>
        private uint localLayoutHash;
        private int localLayoutFloor = -1;
        /// <summary>
        /// Banner text that DrawLayoutNotice shows until Time.unscaledTime reaches
        /// layoutNoticeUntil.
        /// </summary>
        private string layoutNoticeText;
        private float layoutNoticeUntil;
        /// <summary>
        /// -1 means unset; ResetLayoutForHostFloor clears this together with layoutMismatchFloor.
        /// </summary>
        private float layoutRestartAt = -1f;
        private int layoutMismatchFloor = -1;
        /// <summary>
        /// Draws a banner centred horizontally at 28% of screen height, 54 px tall and at most 620
        /// px wide, or the screen width less 32 px on narrow screens (a 480 px screen gives 448).
        /// It draws only while text is set and its deadline hasn't passed.
        /// </summary>
        private void DrawLayoutNotice()
        {
            if (string.IsNullOrEmpty(layoutNoticeText) || Time.unscaledTime >= layoutNoticeUntil)
                return;
            UiSkin.DrawBanner(
                UiSkin.BannerRect(Screen.width * 0.5f, Screen.height * 0.28f, Mathf.Min(620f, Screen.width - 32f), 54f),
                layoutNoticeText, 15);
        }
        /// <summary>
        /// Clears the mismatch and restart markers and every layout hash, both local and per peer,
        /// so the next floor starts with nothing to compare against. Peers use 0 as the unset
        /// value, where the local floor uses -1.
        /// </summary>
        private void ResetLayoutForHostFloor()
        {
            layoutRestartAt = -1f;
            layoutMismatchFloor = -1;
            // Stale hashes from the previous floor must never compare against the next one.
            localLayoutFloor = -1;
            localLayoutHash = 0;
            foreach (Peer peer in peers.Values)
            {
                peer.layoutFloor = 0;
                peer.layoutHash = 0;
                peer.layoutJudgedFloor = 0;
            }
        }
        // ---- GEN-DIAG: record which GameStatsManager reads/flags/encounters generation makes
        // while a floor is produced, then log the trace. Presence-based (first value per key)
        // + ordered sequence hash; a recording failure cannot throw into the caller.
        private static bool genDiagOpen;
        /// <summary>
        /// Unscaled time at which the trace opened; TickGenerationDiag closes the trace 180 seconds
        /// later if nothing else closes it first.
        /// </summary>
        private static float genDiagOpenedAt;
        /// <summary>
        /// Distinct keys in first-seen order, plus '(changed)' entries when a key's value later
        /// differs; the list is capped at 600 entries.
        /// </summary>
        private static readonly List<string> genDiagOrder;
        /// <summary>
        /// Running 32-bit FNV-1a hash over every recorded key=value line, duplicates included, so
        /// it reflects both the order and the number of reads.
        /// </summary>
        private static uint genDiagSeqHash;
        /// <summary>
        /// Counts every recorded read, including repeats that add nothing to genDiagOrder.
        /// </summary>
        private static int genDiagCalls;
        /// <summary>
        /// EncounterFlow names seen during the trace, joined with '+'; null until the first one
        /// arrives.
        /// </summary>
        private static string genDiagFlow;
        /// <summary>
        /// Snapshot of DescribeGenerationInputs, taken when the trace opens.
        /// </summary>
        private static string genDiagInputs;
        /// <summary>
        /// Round-robin start index into lichCosmicRetryKeys, used by ApplyPendingLichCosmics.
        /// </summary>
        private int lichCosmicRetryCursor;

        /// <summary>
        /// Counters for packets the host broadcast, packets the client accepted, successful active
        /// applies, and restore passes.
        /// </summary>
        private long lichCosmicSent;
        private long lichCosmicReceived;
        private long lichCosmicApplied;
        private long lichCosmicRestored;

        /// <summary>
        /// Targets are resolved by exact parameter types, so each overload of QueryEncounterable
        /// and QueryRoomEncountered gets its own handler. A missing target is logged and skipped
        /// without stopping the remaining patches.
        /// </summary>
        private void InstallGenerationDiagHooks(Harmony harmony)
        {
            Type gsm = typeof(GameStatsManager);
            Type self = typeof(EtgMultiplayerPlugin);
            PatchDiag(harmony, AccessTools.Method(gsm, "GetFlag", new Type[] { typeof(GungeonFlags) }), self, "GenDiagFlag");
            PatchDiag(harmony, AccessTools.Method(gsm, "GetPlayerStatValue", new Type[] { typeof(TrackedStats) }), self, "GenDiagStat");
            PatchDiag(harmony, AccessTools.Method(gsm, "GetPlayerMaximum", new Type[] { typeof(TrackedMaximums) }), self, "GenDiagMax");
            PatchDiag(harmony, AccessTools.Method(gsm, "QueryEncounterable", new Type[] { typeof(string) }), self, "GenDiagEncounterGuid");
            PatchDiag(harmony, AccessTools.Method(gsm, "QueryEncounterable", new Type[] { typeof(EncounterDatabaseEntry) }), self, "GenDiagEncounterEntry");
            PatchDiag(harmony, AccessTools.Method(gsm, "QueryEncounterable", new Type[] { typeof(EncounterTrackable) }), self, "GenDiagEncounterTrackable");
            PatchDiag(harmony, AccessTools.Method(gsm, "QueryRoomEncountered", new Type[] { typeof(string) }), self, "GenDiagRoomGuid");
            PatchDiag(harmony, AccessTools.Method(gsm, "QueryRoomEncountered", new Type[] { typeof(PrototypeDungeonRoom) }), self, "GenDiagRoomProto");
            PatchDiag(harmony, AccessTools.Method(gsm, "GetNumberPastsBeaten", Type.EmptyTypes), self, "GenDiagPasts");
            // A prefix puts the FLOW entry in the trace ahead of any reads that the flow's own
            // code makes.
            PatchDiag(harmony, AccessTools.Method(gsm, "EncounterFlow", new Type[] { typeof(string) }), self, "GenDiagFlowPrefix", prefix: true);
            PatchDiag(harmony, AccessTools.Method(typeof(DungeonPrerequisite), "CheckConditionsFulfilled", Type.EmptyTypes), self, "GenDiagPrereq");
            LogBoth("Generation diagnostics hooks applied (GEN-READS recorded between seed init and native floor ready).");
        }
        // prefix=true runs before the native method; default is an observing postfix.
        private void PatchDiag(Harmony harmony, MethodInfo target, Type self, string hook, bool prefix = false)
        {
            // The handler is looked up as a public static method by name, so every hook must stay
            // public and static or the lookup finds nothing.
            if (target == null) { LogBoth("GEN-DIAG hook target missing for " + hook); return; }
            HarmonyMethod hm = new HarmonyMethod(self.GetMethod(hook, BindingFlags.Static | BindingFlags.Public));
            if (prefix)
                harmony.Patch(target, prefix: hm);
            else
                harmony.Patch(target, postfix: hm);
        }
        /// <summary>
        /// Harmony binds handler arguments by name: each argument name must match the patched
        /// method's parameter name, and __result receives the return value. Every handler records
        /// only while the trace is open.
        /// </summary>
        public static void GenDiagFlag(GungeonFlags flag, bool __result)
        {
            if (genDiagOpen) GenDiagRecord("F:" + flag, __result ? "1" : "0");
        }
        public static void GenDiagStat(TrackedStats stat, float __result)
        {
            if (genDiagOpen) GenDiagRecord("S:" + stat, GenDiagNum(__result));
        }
        public static void GenDiagMax(TrackedMaximums stat, float __result)
        {
            if (genDiagOpen) GenDiagRecord("M:" + stat, GenDiagNum(__result));
        }
        /// <summary>
        /// The GUID-string and object overloads share E: keys (and the room ones share R: keys), so
        /// the same entry queried through different overloads merges into one key; a null argument
        /// records under 'null'.
        /// </summary>
        public static void GenDiagEncounterGuid(string encounterGuid, int __result)
        {
            if (genDiagOpen) GenDiagRecord("E:" + encounterGuid, __result.ToString());
        }
        public static void GenDiagEncounterEntry(EncounterDatabaseEntry et, int __result)
        {
            if (genDiagOpen) GenDiagRecord("E:" + (et == null ? "null" : et.myGuid), __result.ToString());
        }
        public static void GenDiagEncounterTrackable(EncounterTrackable et, int __result)
        {
            if (genDiagOpen) GenDiagRecord("E:" + (et == null ? "null" : et.EncounterGuid), __result.ToString());
        }
        public static void GenDiagRoomGuid(string GUID, int __result)
        {
            if (genDiagOpen) GenDiagRecord("R:" + GUID, __result.ToString());
        }
        public static void GenDiagRoomProto(PrototypeDungeonRoom prototype, int __result)
        {
            if (genDiagOpen) GenDiagRecord("R:" + (prototype == null ? "null" : prototype.GUID), __result.ToString());
        }
        /// <summary>
        /// Recorded under the single key PB, so repeated calls add an order entry only when the
        /// count changes.
        /// </summary>
        public static void GenDiagPasts(int __result)
        {
            if (genDiagOpen) GenDiagRecord("PB", __result.ToString());
        }
        /// <summary>
        /// As a prefix it has no result, so the entry always records 1. The flow list keeps
        /// repeats: two calls for flow A give 'A+A'.
        /// </summary>
        public static void GenDiagFlowPrefix(string flowName)
        {
            if (!genDiagOpen) return;
            genDiagFlow = genDiagFlow == null ? flowName : genDiagFlow + "+" + flowName;
            GenDiagRecord("FLOW:" + flowName, "1");
        }
        /// <summary>
        /// Builds a key from the prerequisite's own settings, so two prerequisites configured alike
        /// share one key. The check's result, 1 or 0, is the value.
        /// </summary>
        public static void GenDiagPrereq(DungeonPrerequisite __instance, bool __result)
        {
            if (!genDiagOpen || __instance == null) return;
            DungeonPrerequisite p = __instance;
            string what;
            switch (p.prerequisiteType)
            {
                case DungeonPrerequisite.PrerequisiteType.FLAG:
                    what = "P:FLAG:" + p.saveFlagToCheck + "=" + (p.requireFlag ? 1 : 0);
                    break;
                case DungeonPrerequisite.PrerequisiteType.ENCOUNTER:
                case DungeonPrerequisite.PrerequisiteType.ENCOUNTER_OR_FLAG:
                    // The ENCOUNTER forms use the object GUID when set, else the room GUID, else
                    // '-'. ENCOUNTER_OR_FLAG also appends the flag and its required value.
                    what = "P:" + p.prerequisiteType + ":" +
                        (!string.IsNullOrEmpty(p.encounteredObjectGuid) ? p.encounteredObjectGuid :
                         (p.encounteredRoom != null ? "room:" + p.encounteredRoom.GUID : "-")) +
                        ":" + p.prerequisiteOperation + ":" + p.requiredNumberOfEncounters +
                        (p.prerequisiteType == DungeonPrerequisite.PrerequisiteType.ENCOUNTER_OR_FLAG
                            ? ":" + p.saveFlagToCheck + "=" + (p.requireFlag ? 1 : 0) : "");
                    break;
                case DungeonPrerequisite.PrerequisiteType.COMPARISON:
                    what = "P:CMP:" + p.statToCheck + ":" + p.prerequisiteOperation + ":" + GenDiagNum(p.comparisonValue);
                    break;
                case DungeonPrerequisite.PrerequisiteType.MAXIMUM_COMPARISON:
                    what = "P:MAX:" + p.maxToCheck + ":" + p.prerequisiteOperation + ":" + GenDiagNum(p.comparisonValue);
                    break;
                case DungeonPrerequisite.PrerequisiteType.CHARACTER:
                    what = "P:CHAR:" + p.requiredCharacter + "=" + (p.requireCharacter ? 1 : 0);
                    break;
                case DungeonPrerequisite.PrerequisiteType.TILESET:
                    what = "P:TILE:" + p.requiredTileset + "=" + (p.requireTileset ? 1 : 0);
                    break;
                case DungeonPrerequisite.PrerequisiteType.NUMBER_PASTS_COMPLETED:
                    what = "P:PASTS:" + GenDiagNum(p.comparisonValue);
                    break;
                default:
                    what = "P:" + p.prerequisiteType;
                    break;
            }
            GenDiagRecord(what, __result ? "1" : "0");
        }
        /// <summary>
        /// Formatting with the invariant culture keeps the decimal separator the same under every
        /// machine locale, so host and client text compare equal.
        /// </summary>
        private static string GenDiagNum(float v)
        {
            // Round-trip float text: 0.159999993f vs ...92904f only shows with full precision.
            return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The hash is updated before the duplicate check, so repeated identical reads still
        /// advance genDiagSeqHash while leaving genDiagOrder alone. For example, GetFlag(X)
        /// returning true, true, then false gives calls=3, order entries 'F:X=1' and
        /// 'F:X=0(changed)', and three hash steps.
        /// </summary>
        private static void GenDiagRecord(string key, string value)
        {
            try
            {
                genDiagCalls++;
                string line = key + "=" + value;
                uint h = genDiagSeqHash;
                // One FNV-1a step per UTF-16 char, then a '|' separator, so the line pairs
                // 'ab','c' and 'a','bc' hash differently.
                for (int i = 0; i < line.Length; i++) h = (h ^ line[i]) * 16777619u;
                genDiagSeqHash = (h ^ 124u) * 16777619u; // '|'
                string prior;
                // genDiagSeen keeps the latest value per key and has no cap; only genDiagOrder
                // stops growing at 600.
                if (genDiagSeen.TryGetValue(key, out prior))
                {
                    if (prior != value)
                    {
                        genDiagSeen[key] = value;
                        if (genDiagOrder.Count < 600) genDiagOrder.Add(line + "(changed)");
                    }
                    return;
                }
                genDiagSeen[key] = value;
                if (genDiagOrder.Count < 600) genDiagOrder.Add(line);
            }
            catch (Exception) { } // never let tracing kill the caller
        }
        /// <summary>
        /// Returns early, resetting nothing, when there is no session or floor descriptor. On the
        /// host it first captures the spice stage and whether any remote player holds a Seven-Leaf
        /// Clover, both outside the trace.
        /// </summary>
        private void OpenGenerationDiag()
        {
            if (!sessionStarted || currentFloorDescriptor == null) return;
            // Closed first so that any hooked reads made during the setup below are not recorded
            // into the old trace.
            genDiagOpen = false;
            if (!IsClient)
            {
                generationSpiceStage = (byte)SpiceLootCount(GameManager.Instance.PrimaryPlayer, false);
                generationRemoteClover = RemoteTeamHasClover();
                // When a host checkpoint is being continued, saved passives of every player except
                // key 0 also count toward the remote clover.
                if (hostContinuationPending && continuingHostCheckpoint != null)
                {
                    foreach (KeyValuePair<int, CheckpointPlayer> checkpointPlayer in continuingHostCheckpoint.players)
                    {
                        if (checkpointPlayer.Key == 0) continue;
                        foreach (RecoveryEquipment equipment in checkpointPlayer.Value.inventory.passives)
                            if (PickupObjectDatabase.GetById(equipment.state.pickupId) is SevenLeafCloverItem)
                                generationRemoteClover = true;
                    }
                }
            }
            // Native floor generation crosses frames (loading screens); the trace stays open
            // until the floor is ready, the floor changes or the timeout passes.
            generationAssemblyOpen = true;
            generationAssemblyDungeon = null;
            hostAssemblyReads = null;
            hostAssemblyReadsFloor = -1;
            genDiagSeen.Clear();
            genDiagOrder.Clear();
            // This is the FNV-1a offset basis. Every trace starts its sequence hash here, so equal
            // read sequences give equal hashes on host and client.
            genDiagSeqHash = 2166136261u;
            genDiagCalls = 0;
            genDiagFlow = null;
            // The trace is tied to this generation number, which TickGenerationDiag compares with
            // the live descriptor to detect a floor change.
            genDiagFloor = currentFloorDescriptor.generation;
            genDiagOpenedAt = Time.unscaledTime;
            genDiagInputs = DescribeGenerationInputs();
            // A same-floor hash from the previous client floor must not look current mid-generation.
            if (localLayoutFloor == genDiagFloor)
            {
                localLayoutFloor = -1;
                localLayoutHash = 0;
            }
            genDiagOpen = true;
        }
        /// <summary>
        /// Closes the trace at the first call where the floor is ready, the floor generation has
        /// changed, or 180 s have passed. In the closed= label, ready wins over both others, and
        /// floor-changed wins over timeout.
        /// </summary>
        private void TickGenerationDiag()
        {
            if (!genDiagOpen) return;
            FloorDescriptor current = currentFloorDescriptor;
            bool changed = current == null || current.generation != genDiagFloor;
            bool timedOut = Time.unscaledTime - genDiagOpenedAt > 180f;
            // ready requires the same floor, no loading on this side, and NativeFloorReady, so a
            // changed floor is never hashed.
            bool ready = !changed && !IsHostOrClientLoading() && NativeFloorReady(current);
            if (!ready && !changed && !timedOut) return; // generation still pending on this floor
            genDiagOpen = false;
            // A layout of 0 in the log means no hash was taken because the floor was not ready.
            uint layout = ready ? LocalLayoutHash() : 0;
            string who = IsClient ? "client" : "host";
            // The final hash is authoritative in both outcomes. Do not emit thousands of seed-time
            // reads unless it is unavailable (or explicit verbose diagnostics are requested).
            bool detail = verboseLogs || !ready || layout == 0 || genDiagOrder.Count >= 600;
            // Only the host on a ready floor hands over the read map and inputs as its authority
            // snapshot; genDiagSeen is passed here and cleared at the end of this method.
            if (ready && !IsClient)
                CaptureHostGenAuthoritySnapshot(genDiagFloor, genDiagSeen, genDiagInputs);
            LogBoth("GEN-DIAG end=" + who + " floor=" + genDiagFloor +
                " scene=" + (current == null ? "?" : current.scene) +
                " seed=" + (current == null ? 0 : current.seed) +
                " closed=" + (ready ? "ready" : (changed ? "floor-changed" : "timeout")) +
                " flow=" + (genDiagFlow ?? "?") +
                " reads=" + genDiagCalls +
                " distinct=" + genDiagOrder.Count + (genDiagOrder.Count >= 600 ? "(capped)" : "") +
                " seq=" + genDiagSeqHash.ToString("X8") +
                " layout=" + layout.ToString("X8") +
                " inputs=[" + genDiagInputs + "]" + (detail ? "" : " detail=omitted"));
            if (detail)
            {
                // Entries are written 24 per line, each line tagged with its starting index; 50
                // entries log as #0, #24 and #48, holding 24, 24 and 2 entries.
                const int chunk = 24;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < genDiagOrder.Count; i += chunk)
                {
                    sb.Length = 0;
                    sb.Append("GEN-READS end=").Append(who).Append(" floor=").Append(genDiagFloor)
                      .Append(" #").Append(i).Append(' ');
                    int end = Math.Min(genDiagOrder.Count, i + chunk);
                    for (int k = i; k < end; k++)
                    {
                        if (k > i) sb.Append("; ");
                        sb.Append(genDiagOrder[k]);
                    }
                    LogBoth(sb.ToString());
                }
            }
            // Only the read map and order are cleared; genDiagCalls, genDiagSeqHash, genDiagFlow
            // and genDiagInputs keep their values until the next OpenGenerationDiag.
            genDiagSeen.Clear();
            genDiagOrder.Clear();
        }
        // True while this side's floor isn't the live world yet.
        private bool IsHostOrClientLoading()
        {
            // A missing GameManager counts as loading. The host then relies on hostFloorLoading,
            // and the client counts as loading while clientLoadingFloor is set.
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsLoadingLevel) return true;
            if (!IsClient) return hostFloorLoading;
            return clientLoadingFloor != null;
        }
        // Coarse per-run inputs outside the seeded stream: differing values here explain identical reads.
        private static string DescribeGenerationInputs()
        {
            try
            {
                GameStatsManager gsm = GameStatsManager.HasInstance ? GameStatsManager.Instance : null;
                if (gsm == null) return "stats=none";
                GameManager gm = GameManager.Instance;
                PlayerController pc = gm == null ? null : gm.PrimaryPlayer;
                return "ignoreDiff=" + (BraveRandom.IgnoreGenerationDifferentiator ? 1 : 0) +
                    " char=" + (pc == null ? "none" : pc.characterIdentity.ToString()) +
                    " cellNoSpawn=" + gsm.NumberRunsValidCellWithoutSpawn +
                    " beetle=" + GenDiagNum(gsm.AccumulatedBeetleMerchantChance) + "/" + GenDiagNum(gsm.AccumulatedUsedBeetleMerchantChance) +
                    " robotArm=" + gsm.CurrentRobotArmFloor + " chump=" + (gsm.isChump ? 1 : 0) +
                    " rainbow=" + (gsm.rainbowRunToggled ? 1 : 0) + " turbo=" + (gsm.isTurboMode ? 1 : 0) +
                    " anyPast=" + (gsm.AnyPastBeaten() ? 1 : 0) + " cull=" + GenDiagNum(gsm.NewPlayerEnemyCullFactor);
            }
            catch (Exception ex) { return "error:" + ex.GetType().Name; }
        }
        // Shader-keyed Lich visual. The host observes the native renderer; the client owns only
        // its mutable render state.
        private readonly Dictionary<int, LichCosmicState> lichCosmics = new Dictionary<int, LichCosmicState>();
        /// <summary>
        /// Client states received but not yet applied, capped at 32 ids. On the client, lichCosmics
        /// holds every known state keyed by enemy id; on the host it is keyed by boss candidate
        /// key.
        /// </summary>
        private readonly Dictionary<int, LichCosmicState> pendingLichCosmics = new Dictionary<int, LichCosmicState>();
        /// <summary>
        /// Reusable snapshot of pending keys, so entries can be removed from pendingLichCosmics
        /// while the retry loop walks them.
        /// </summary>
        private readonly List<int> lichCosmicRetryKeys = new List<int>();
        /// <summary>
        /// When no session is running, every client-side change is restored and all states are
        /// forgotten. The client only retries pending applies. The host scans boss candidates,
        /// skipping the scan when no bosses are live and nothing is tracked.
        /// </summary>
        private void TickLichCosmic(float deltaTime)
        {
            if (!sessionStarted) { ClearLichCosmic(); return; }
            if (IsClient) { ApplyPendingLichCosmics(); return; }
            if (!HasLiveBosses && lichCosmics.Count == 0) return;
            foreach (KeyValuePair<int, EnemyState> candidate in hostBossCandidates)
            {
                AIActor actor = candidate.Value == null ? null : candidate.Value.actor;
                LichCosmicState state;
                lichCosmics.TryGetValue(candidate.Key, out state);
                bool active = false;
                Material renderer = null;
                Texture texture = null;
                if (actor != null && actor.sprite != null && actor.sprite.renderer != null)
                {
                    // Shader equality alone is not enough; require the native Lich intro owner.
                    LichIntroDoer actOwner = actor.GetComponentInChildren<LichIntroDoer>(true);
                    // Only an actor with a LichIntroDoer child, active or inactive, has its
                    // material inspected at all.
                    if (actOwner != null) renderer = actor.sprite.renderer.sharedMaterial;
                    if (renderer != null && renderer.shader != null &&
                        renderer.shader.name == "Brave/PlayerShaderEevee")
                    {
                        texture = renderer.HasProperty("_EeveeTex") ? renderer.GetTexture("_EeveeTex") : null;
                        // Active requires the Eevee shader plus a named _EeveeTex texture; the
                        // client later matches the Lich's own texture against this name.
                        active = texture != null && !string.IsNullOrEmpty(texture.name);
                    }
                }
                if (active)
                {
                    if (state == null) { state = new LichCosmicState(); lichCosmics[candidate.Key] = state; }
                    // Bit 0 carries whether BRIGHTNESS_CLAMP_OFF is enabled; no other bit is ever
                    // set.
                    byte keywords = renderer.IsKeywordEnabled("BRIGHTNESS_CLAMP_OFF") ? (byte)1 : (byte)0;
                    // A sequence of 0 means the state was never sent, so a newly created state
                    // always counts as changed.
                    bool changed = !state.active || state.shader != renderer.shader.name ||
                        state.texture != texture.name || state.keywords != keywords || state.sequence == 0;
                    if (changed)
                    {
                        state.active = true;
                        state.shader = renderer.shader.name;
                        state.texture = texture.name;
                        state.keywords = keywords;
                        // Never wrap to zero. The client uses zero as the "no replicated state"
                        // sentinel, so wrap-to-zero would silently discard the Lich.
                        if (++state.sequence == 0) state.sequence = 1;
                        // Urgent transition.
                        state.nextSendAt = 0f;
                    }
                }
                else
                {
                    // A candidate never seen active has no state and sends nothing.
                    if (state == null) continue;
                    if (state.active)
                    {
                        state.active = false;
                        state.shader = "";
                        state.texture = "";
                        state.keywords = 0;
                        if (++state.sequence == 0) state.sequence = 1;
                        state.nextSendAt = 0f; // urgent restore relay
                    }
                }
                // Active states resend every 0.5 s and inactive ones every 2 s while they stay
                // tracked, so a later identical packet covers a lost one.
                if (state.sequence == 0 || Time.unscaledTime < state.nextSendAt) continue;
                state.nextSendAt = Time.unscaledTime + (state.active ? .5f : 2f); // refresh; not per-frame
                byte[] packet = LichCosmicWire.Build((ushort)candidate.Key, state.sequence, state.active,
                    state.shader, state.texture, state.keywords, WireRevision);
                // Counted only when the broadcast reports success.
                if (BroadcastWorldPacket(packet)) lichCosmicSent++;
            }
        }
        /// <summary>
        /// Ignored on the host and for packets that fail validation for this wire revision.
        /// </summary>
        private void HandleLichCosmic(byte[] data)
        {
            if (!IsClient || !LichCosmicWire.Valid(data, WireRevision)) return;
            int id = LichCosmicWire.ReadId(data);
            uint sequence = LichCosmicWire.ReadSequence(data);
            LichCosmicState existingState;
            // The signed 32-bit difference keeps ordering across wrap: an existing 0xFFFFFFFF and
            // an incoming 1 differ by 2 and are accepted as newer, because the host skips 0.
            if (lichCosmics.TryGetValue(id, out existingState) && existingState.sequence != 0 &&
                unchecked((int)(sequence - existingState.sequence)) <= 0)
            {
                // An equal sequence that was never applied and is not pending gets a fresh 15 s
                // window and an immediate attempt, within the 32-entry limit.
                if (sequence == existingState.sequence && existingState.appliedSequence != sequence &&
                    !pendingLichCosmics.ContainsKey(id) && pendingLichCosmics.Count < 32)
                {
                    existingState.pendingUntil = Time.unscaledTime + 15f;
                    pendingLichCosmics[id] = existingState;
                    TryApplyPendingLichCosmic(id, existingState);
                }
                return; // equal = duplicate; lower = stale
            }
            // A new id is dropped while 32 ids are pending; ids already pending are still updated.
            if (pendingLichCosmics.Count >= 32 && !pendingLichCosmics.ContainsKey(id)) return;
            // The existing state object is reused, so its captured original material and owned
            // copy carry over to the new sequence.
            LichCosmicState state = existingState ?? new LichCosmicState();
            state.sequence = sequence;
            state.active = LichCosmicWire.IsActive(data);
            state.shader = LichCosmicWire.ReadShader(data);
            state.texture = LichCosmicWire.ReadTexture(data);
            state.keywords = LichCosmicWire.ReadKeywords(data);
            state.pendingUntil = Time.unscaledTime + 15f;
            lichCosmics[id] = state;
            pendingLichCosmics[id] = state;
            lichCosmicReceived++;
            TryApplyPendingLichCosmic(id, state);
        }
        /// <summary>
        /// At most four pending ids are tried per tick, continuing round-robin from the cursor:
        /// with six pending and the cursor at 5, positions 5, 0, 1 and 2 are tried and the cursor
        /// ends at 3.
        /// </summary>
        private void ApplyPendingLichCosmics()
        {
            if (pendingLichCosmics.Count == 0) return;
            lichCosmicRetryKeys.Clear();
            lichCosmicRetryKeys.AddRange(pendingLichCosmics.Keys);
            int count = lichCosmicRetryKeys.Count;
            // count is nonzero here because of the early return, and the modulo also pulls back a
            // cursor left past a list that has since shrunk.
            lichCosmicRetryCursor %= count;
            int attempts = Math.Min(count, 4);
            for (int i = 0; i < attempts; i++)
            {
                int id = lichCosmicRetryKeys[lichCosmicRetryCursor];
                lichCosmicRetryCursor = (lichCosmicRetryCursor + 1) % count;
                LichCosmicState state;
                if (pendingLichCosmics.TryGetValue(id, out state))
                    TryApplyPendingLichCosmic(id, state);
            }
        }
        /// <summary>
        /// The deadline is checked before any attempt. A state past its 15 s window leaves pending;
        /// if it was never applied it is forgotten entirely, otherwise it stays so a later restore
        /// still finds its originals. A failed apply leaves it pending for the next retry.
        /// </summary>
        private void TryApplyPendingLichCosmic(int id, LichCosmicState state)
        {
            if (Time.unscaledTime >= state.pendingUntil)
            {
                pendingLichCosmics.Remove(id);
                if (state.appliedSequence == 0) lichCosmics.Remove(id);
            }
            else if (ApplyLichCosmic(id, state))
            {
                state.appliedSequence = state.sequence;
                pendingLichCosmics.Remove(id);
            }
        }
        /// <summary>
        /// Returns false, keeping the state pending, when the enemy, actor, sprite, renderer,
        /// shader or matching texture is unavailable. An inactive state counts as applied after
        /// restoring whatever this client wrote.
        /// </summary>
        private bool ApplyLichCosmic(int id, LichCosmicState state)
        {
            EnemyState enemy;
            if (state == null || !enemyStates.TryGetValue(id, out enemy) || enemy == null || enemy.actor == null)
                return false;
            AIActor actor = enemy.actor;
            tk2dBaseSprite sprite = actor.sprite;
            if (sprite == null || sprite.renderer == null) return false;
            if (!state.active)
            {
                RestoreActiveLichCosmic(state);
                return true;
            }
            Shader shader = ShaderCache.Acquire(state.shader);
            LichIntroDoer visualOwner = actor.GetComponentInChildren<LichIntroDoer>(true);
            Texture texture = visualOwner != null && visualOwner.CosmicTex != null &&
                visualOwner.CosmicTex.name == state.texture ? visualOwner.CosmicTex : null; // never swap-load
            // Do not instantiate or mutate a material until both shader and texture are present.
            if (shader == null || texture == null) return false;
            // Originals are captured once per state, before the first write, and kept across later
            // sequences, so a restore returns to the native look rather than to a previous cosmic
            // material.
            if (state.originalMaterial == null)
            {
                state.originalMaterial = sprite.renderer.sharedMaterial;
                if (state.originalMaterial == null) return false; // native renderer unavailable
                state.originalShader = state.originalMaterial.shader;
                state.brightnessClampOff = state.originalMaterial.IsKeywordEnabled("BRIGHTNESS_CLAMP_OFF");
                state.sprite = sprite;
                state.actor = actor;
                state.originalUsesOverrideMaterial = sprite.usesOverrideMaterial;
                state.originalSharedMaterial = sprite.renderer.sharedMaterial;
                state.originalOverrideShader = actor.OverrideBlackPhantomShader;
            }
            // The copy is made from the captured original shared material, so shader, texture and
            // keyword writes go to the copy and not to the native material.
            if (!state.ownsMaterial)
            {
                state.cosmicMaterial = new Material(state.originalSharedMaterial);
                state.ownsMaterial = true;
            }
            Material material = state.cosmicMaterial;
            sprite.usesOverrideMaterial = true;
            sprite.renderer.sharedMaterial = material;
            sprite.renderer.material = material;
            material.shader = shader;
            material.SetTexture("_EeveeTex", texture);
            // Bit 0 set means clamp off; the two keywords are toggled as a pair, so exactly one of
            // them is enabled.
            if ((state.keywords & 1) != 0) { material.DisableKeyword("BRIGHTNESS_CLAMP_ON"); material.EnableKeyword("BRIGHTNESS_CLAMP_OFF"); }
            else { material.DisableKeyword("BRIGHTNESS_CLAMP_OFF"); material.EnableKeyword("BRIGHTNESS_CLAMP_ON"); }
            // The black-phantom override shader is pointed at the cosmic shader as well; a restore
            // puts back the captured original.
            actor.OverrideBlackPhantomShader = shader;
            state.ownedActive = true;
            lichCosmicApplied++;
            return true;
        }
        // Restores only state that this client previously wrote.
        private void RestoreActiveLichCosmic(LichCosmicState state)
        {
            if (!state.ownedActive) return;
            RestoreLichCosmicState(state);
            state.ownedActive = false;
        }
        /// <summary>
        /// Renderer state is put back only if the captured sprite still exists, since Unity's null
        /// check treats destroyed objects as null. The method then resets the actor override,
        /// destroys the owned copy and clears ownership. It runs and counts even when nothing was
        /// owned, as with states built by the host tick.
        /// </summary>
        private void RestoreLichCosmicState(LichCosmicState state)
        {
            if (state == null) return;
            if (state.sprite != null && state.sprite.renderer != null)
            {
                tk2dBaseSprite sprite = state.sprite;
                sprite.usesOverrideMaterial = state.originalUsesOverrideMaterial;
                // The captured shared material is preferred; the fallback puts the original shader
                // back onto the original material.
                if (state.originalSharedMaterial != null)
                {
                    sprite.renderer.sharedMaterial = state.originalSharedMaterial;
                    sprite.renderer.material = state.originalSharedMaterial;
                }
                else if (state.originalMaterial != null && state.originalShader != null)
                {
                    state.originalMaterial.shader = state.originalShader;
                    sprite.renderer.material = state.originalMaterial;
                }
                // Clamp keywords on the original shared material are set back to the state
                // captured at the first apply.
                if (state.originalSharedMaterial != null)
                {
                    if (state.brightnessClampOff) { state.originalSharedMaterial.EnableKeyword("BRIGHTNESS_CLAMP_OFF"); state.originalSharedMaterial.DisableKeyword("BRIGHTNESS_CLAMP_ON"); }
                    else { state.originalSharedMaterial.DisableKeyword("BRIGHTNESS_CLAMP_OFF"); state.originalSharedMaterial.EnableKeyword("BRIGHTNESS_CLAMP_ON"); }
                }
            }
            if (state.actor != null) state.actor.OverrideBlackPhantomShader = state.originalOverrideShader;
            if (state.cosmicMaterial != null) UnityEngine.Object.Destroy(state.cosmicMaterial);
            state.cosmicMaterial = null;
            state.ownsMaterial = false;
            state.ownedActive = false;
            lichCosmicRestored++;
        }
        /// <summary>
        /// Restores the state, then drops the id from both maps.
        /// </summary>
        private void RestoreLichCosmic(int id)
        {
            LichCosmicState state;
            if (lichCosmics.TryGetValue(id, out state)) RestoreLichCosmicState(state);
            lichCosmics.Remove(id);
            pendingLichCosmics.Remove(id);
        }
        private void ClearLichCosmic()
        {
            // Keys are copied first because RestoreLichCosmic removes entries from lichCosmics
            // while this loop runs.
            List<int> ids = new List<int>(lichCosmics.Keys);
            for (int i = 0; i < ids.Count; i++) RestoreLichCosmic(ids[i]);
            lichCosmics.Clear();
            pendingLichCosmics.Clear();
            lichCosmicRetryKeys.Clear();
            lichCosmicRetryCursor = 0;
        }
    }
}
