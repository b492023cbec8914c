/*
 * Runs host-side tracking of who fought a boss flawlessly, gives a personal mastery pedestal to
 * each flawless remote player, credits clients that pick one up, and wakes hidden-floor rooms near
 * living remote players. A per-tick pass records each player's vitals baseline once a live boss
 * room is sealed. Vitals updates and that same tick then mark players who take damage, go down or
 * die. When the boss room clears, the result becomes a per-slot eligibility array keyed by room
 * and by template token. The loot prefixes consult that array before any copy is built.
 * ClearMasteryTemplates drops this shared state whenever world loot is cleared.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        // === Mastery and per-player hidden floors ===
        private readonly Dictionary<RoomHandler, BossFlawlessRoomState> bossFlawlessRooms = new Dictionary<RoomHandler, BossFlawlessRoomState>();
        /// <summary>
        /// Reused buffer filled by RoomHandler.GetActiveEnemies in TickBossFlawlessTracking, which
        /// clears it when the pass ends.
        /// </summary>
        private List<AIActor> bossFlawlessEnemiesScratch = new List<AIActor>();
        /// <summary>
        /// Per boss room, the four-slot flawless array written when the room clears;
        /// CheckMasterySlotEligibility falls back to it for templates it has not seen yet.
        /// </summary>
        private readonly Dictionary<RoomHandler, bool[]> bossFlawlessEligibilityByRoom = new Dictionary<RoomHandler, bool[]>();
        /// <summary>
        /// Eligibility arrays keyed by template token, filled when a template is spawned or first
        /// looked up by room, so later checks skip the room lookup.
        /// </summary>
        private readonly Dictionary<string, bool[]> masteryTemplateEligibility = new Dictionary<string, bool[]>(StringComparer.Ordinal);
        /// <summary>
        /// Tokens already known to belong to mastery templates, so templates whose pickup id no
        /// longer matches are still recognised.
        /// </summary>
        private readonly HashSet<string> masteryTemplateTokens = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Floors on which this client has already credited a mastery token; HashSet.Add returning
        /// false is what blocks a second credit on the same floor.
        /// </summary>
        private readonly HashSet<int> localMasteryCreditedFloors = new HashSet<int>();
        /// <summary>
        /// Compared before and after a pickup by the CountMasteryTokenPickup prefix/postfix pair;
        /// only an increase triggers the client credit.
        /// </summary>
        private long masteryTokensCounted;
        private readonly HiddenFloorSceneCache hiddenFloorCache = new HiddenFloorSceneCache();
        /// <summary>
        /// Per-slot dwell accumulators, indexed 0..3; both are zeroed when templates are cleared
        /// and when the last living remote disappears.
        /// </summary>
        private readonly float[] abbeyRemoteDwell = new float[4];
        private readonly float[] secretStairsRemoteDwell = new float[4];
        /// <summary>
        /// Per-room revision byte; TickBossFlawlessTracking treats a set low bit as an open remote
        /// entry door, so the room is tracked even while unsealed.
        /// </summary>
        private readonly Dictionary<RoomHandler, byte> remoteEntryDoorRevisions = new Dictionary<RoomHandler, byte>();
        /// <summary>
        /// Set while any remote is alive, so the dwell arrays are cleared once, on the tick that
        /// remote is lost, and not on every later tick.
        /// </summary>
        private bool hiddenFloorHadLivingRemote;
        private bool masteryHiddenFloorTransitionTriggered;

        /// <summary>
        /// Patches the named method of the hooks type with a postfix taken from that same type; a
        /// name that does not resolve is skipped silently instead of throwing.
        /// </summary>
        private static void PatchSleepingEnvFinder(Harmony harmony, Type hooks, string targetName, string postfixName)
        {
            MethodInfo target = AccessTools.Method(hooks, targetName);
            if (target != null)
                harmony.Patch(target, postfix: new HarmonyMethod(hooks, postfixName));
        }

        private int personalLootSequence;
        private long personalLootTemplateDrops;
        private readonly List<PersonalLootTemplate> personalLootTemplates = new List<PersonalLootTemplate>();
        /// <summary>
        /// Host-only gate that can veto a personal copy of a mastery reward for one slot. It writes
        /// eligible only for templates it recognises as mastery, by known token or as a boss reward
        /// whose pickup id equals the floor's mastery token id. If no eligibility array exists for
        /// the token or the template's room, eligible is left unchanged. Example: flawless
        /// {true,false,true,false} and slot 2 give geometricEligible true; if the room state
        /// recorded slot 2 as not participating, participated becomes false and the rules decide
        /// from that.
        /// </summary>
        private void CheckMasterySlotEligibility(PersonalLootTemplate template, int slot, ref bool eligible)
        {
            if (template == null || template.state == null || !sessionStarted || IsClient) return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeon dungeon = gm != null ? gm.Dungeon : null;
            bool bossMastery = masteryTemplateTokens.Contains(template.token) ||
                               (dungeon != null && dungeon.BossMasteryTokenItemId >= 0 && template.bossReward
                                && template.state.pickupId == dungeon.BossMasteryTokenItemId);
            if (!bossMastery) return;
            // Remember the token so this template stays recognised even after the dungeon's
            // mastery id check stops matching.
            masteryTemplateTokens.Add(template.token);
            bool[] flawless;
            if (!masteryTemplateEligibility.TryGetValue(template.token, out flawless))
            {
                RoomHandler room = template.position.GetAbsoluteRoom();
                if (room == null || !bossFlawlessEligibilityByRoom.TryGetValue(room, out flawless)) return;
                masteryTemplateEligibility[template.token] = flawless;
            }
            // The bounds check keeps out-of-range slots (negative or past the array) ineligible
            // instead of throwing.
            bool geometricEligible = slot >= 0 && slot < flawless.Length && flawless[slot];
            bool participated = geometricEligible;
            RoomHandler templateRoom = template.position.GetAbsoluteRoom();
            BossFlawlessRoomState state;
            if (templateRoom != null && bossFlawlessRooms.TryGetValue(templateRoom, out state) &&
                slot >= 0 && slot <= 3) participated = state.participated[slot];
            eligible = MasteryHiddenFloorRules.ShouldGrantPersonalMasteryCopy(true, sessionStarted, participated, geometricEligible);
        }
        /// <summary>
        /// Resets every piece of mastery tracking, including the hidden-floor transition latch and
        /// both dwell arrays. The personal loot template list and the client's credited floors are
        /// not touched here.
        /// </summary>
        private void ClearMasteryTemplates()
        {
            bossFlawlessRooms.Clear();
            bossFlawlessEligibilityByRoom.Clear();
            masteryTemplateEligibility.Clear();
            masteryTemplateTokens.Clear();
            masteryHiddenFloorTransitionTriggered = false;
            for (int i = 0; i <= 3; i++) { abbeyRemoteDwell[i] = 0f; secretStairsRemoteDwell[i] = 0f; }
        }
        /// <summary>
        /// Harmony-style prefix: snapshots the token counter into __state so the matching postfix
        /// can tell whether this call raised it.
        /// </summary>
        public static void CountMasteryTokenPickupPrefix(EtgMultiplayerPlugin __instance, ref long __state) { __state = __instance != null ? __instance.masteryTokensCounted : 0L; }
        /// <summary>
        /// Returning true lets the original run; only the mastery-tokens stat can be blocked, and
        /// only when the rules say to suppress it for the current session state.
        /// </summary>
        public static bool SuppressBroadcastMasteryStatPrefix(TrackedStats stat)
        {
            return stat != TrackedStats.MASTERY_TOKENS_RECEIVED
                || !MasteryHiddenFloorRules.ShouldSuppressBroadcastMasteryStat(Instance != null && Instance.sessionStarted);
        }

        // === Per-player personal enemy treasure ===
        public static void CountMasteryTokenPickupPostfix(EtgMultiplayerPlugin __instance, PlayerController player, long __state) { if (__instance == null || __instance.masteryTokensCounted <= __state) return; __instance.OnLocalMasteryTokenPickedUp(player); }
        /// <summary>
        /// Client-side credit for the primary player picking up a mastery token, at most once per
        /// floor. It raises the run's token count, records the stat change and, for the five
        /// tilesets mapped below, sets the matching no-boss-damage achievement flag. The tile
        /// indices check comes first because the tileset id is read from them.
        /// </summary>
        private void OnLocalMasteryTokenPickedUp(PlayerController player)
        {
            if (!sessionStarted || !IsClient || player == null) return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.PrimaryPlayer != player || gm.Dungeon == null || gm.Dungeon.tileIndices == null) return;
            if (!localMasteryCreditedFloors.Add(myFloor)) return;
            player.MasteryTokensCollectedThisRun += 1;
            if (GameStatsManager.HasInstance)
            {
                GameStatsManager.Instance.RegisterStatChange(TrackedStats.MASTERY_TOKENS_RECEIVED, 1f);
                GungeonFlags flag;
                if (TryGetMasteryAchievementFlag(gm.Dungeon.tileIndices.tilesetId, out flag))
                    GameStatsManager.Instance.SetFlag(flag, true);
            }
            LogBoth("MASTERY-CLIENT-CREDIT floor=" + myFloor + " count=" + player.MasteryTokensCollectedThisRun);
        }
        /// <summary>
        /// Maps the five main tilesets to their achievement flags; any other tileset returns false
        /// with a default flag, so no flag is set there.
        /// </summary>
        private static bool TryGetMasteryAchievementFlag(GlobalDungeonData.ValidTilesets tileset, out GungeonFlags flag)
        {
            switch (tileset)
            {
                case GlobalDungeonData.ValidTilesets.CASTLEGEON: flag = GungeonFlags.ACHIEVEMENT_NOBOSSDAMAGE_CASTLE; return true;
                case GlobalDungeonData.ValidTilesets.GUNGEON: flag = GungeonFlags.ACHIEVEMENT_NOBOSSDAMAGE_GUNGEON; return true;
                case GlobalDungeonData.ValidTilesets.MINEGEON: flag = GungeonFlags.ACHIEVEMENT_NOBOSSDAMAGE_MINES; return true;
                case GlobalDungeonData.ValidTilesets.CATACOMBGEON: flag = GungeonFlags.ACHIEVEMENT_NOBOSSDAMAGE_HOLLOW; return true;
                case GlobalDungeonData.ValidTilesets.FORGEGEON: flag = GungeonFlags.ACHIEVEMENT_NOBOSSDAMAGE_FORGE; return true;
                default: flag = default(GungeonFlags); return false;
            }
        }
        /// <summary>
        /// Prefix around materialising a personal loot copy: true lets the original build it, false
        /// skips it. For an ineligible slot it records the slot's owner as already served, so
        /// repeated calls return false straight away. For slot 0 it also deregisters and destroys
        /// any existing pedestal. An empty owner id means no participant is in that slot, and
        /// nothing is recorded.
        /// </summary>
        private static bool MaterializePersonalLootMasteryPrefix(EtgMultiplayerPlugin __instance, PersonalLootTemplate template, int slot)
        {
            if (__instance == null || template == null) return true;
            bool eligible = true;
            __instance.CheckMasterySlotEligibility(template, slot, ref eligible);
            if (eligible) return true;
            Guid owner = __instance.ParticipantForSlot(slot);
            if (owner == Guid.Empty || !template.materializedOwners.Add(owner)) return false;
            if (slot == 0 && template.pedestal != null)
            {
                RoomHandler room = template.position.GetAbsoluteRoom();
                if (room != null)
                {
                    room.DeregisterInteractable(template.pedestal);
                    UnityEngine.Object.Destroy(template.pedestal.gameObject);
                }
            }
            return false;
        }

        // === Fresh load reconciliation ===
        public static void ClearWorldLootMasteryPostfix(EtgMultiplayerPlugin __instance)
        {
            if (__instance == null) return;
            __instance.ClearMasteryTemplates();
            // Outside an active host session the host-side remote stat passives are reset as well,
            // since no remote players are being served.
            if (!__instance.sessionStarted || __instance.IsClient || !__instance.hosting) __instance.ResetRemoteGlobalStatPassivesOnHost();
        }

        // === Host boss-room flawless monitor ===
        private void ObserveBossFlawlessVitals(int slot, PlayerVitals previous, PlayerVitals incoming)
        {
            if (IsClient || !hosting || !sessionStarted) return;
            ReconcileRemoteMimicPassivesOnHost();
            ReconcileRemoteGlobalStatPassivesOnHost();
            if (incoming == null || bossFlawlessRooms.Count == 0) return;
            // The low bit of the incoming flags counts as down, as does the slot's own down/dead
            // state.
            bool downNow = (incoming.flags & 1) != 0 || IsSlotDownOrDeadForMastery(slot);
            foreach (KeyValuePair<RoomHandler, BossFlawlessRoomState> pair in bossFlawlessRooms)
            {
                BossFlawlessRoomState state = pair.Value;
                if (state == null || state.cleared || slot < 0 || slot > 3 || !state.baselineRecorded[slot] || !state.participated[slot] || state.damaged[slot]) continue;
                bool hostDamaged = state.room != null && state.room.PlayerHasTakenDamageInThisRoom;
                if (MasteryHiddenFloorRules.HasSlotTakenBossDamage(incoming.damageTaken, state.baseDamage[slot], incoming.armorLost, state.baseArmor[slot], incoming.deaths, state.baseDeaths[slot], downNow, slot == 0, hostDamaged))
                    state.damaged[slot] = true;
            }
        }
        /// <summary>
        /// Host-only prefix on the boss-room reward path that judges only the host's slot (0). If
        /// the host took damage by the baseline comparison, was down, or never counts as flawless,
        /// the room's damage flag is set before the original runs. With no baseline, participation
        /// falls back to being in the room and not down right now. A room already flagged damaged
        /// is left alone.
        /// </summary>
        public static void BossMasteryPerPlayerPrefix(RoomHandler __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || !plugin.sessionStarted || plugin.IsClient || __instance == null) return;
            if (__instance.PlayerHasTakenDamageInThisRoom) return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeon dungeon = gm != null ? gm.Dungeon : null;
            if (gm == null || dungeon == null || dungeon.data == null || dungeon.BossMasteryTokenItemId < 0) { return; }
            BossFlawlessRoomState state;
            plugin.bossFlawlessRooms.TryGetValue(__instance, out state);
            double cumDmg, cumArm; int cumDeaths;
            // Cumulative vitals are compared with the baseline only when they could be read;
            // otherwise the recorded damaged flag stands.
            bool cumReliable = plugin.TryReadSlotCumulativeVitals(0, out cumDmg, out cumArm, out cumDeaths);
            bool localDownNow = plugin.IsSlotDownOrDeadForMastery(0);
            bool localParticipated;
            bool localDamaged;
            if (state != null && state.baselineRecorded[0])
            {
                localParticipated = state.participated[0];
                localDamaged = state.damaged[0];
                if (localParticipated && !localDamaged)
                {
                    if (cumReliable && MasteryHiddenFloorRules.HasSlotTakenBossDamage(cumDmg, state.baseDamage[0], cumArm, state.baseArmor[0], cumDeaths, state.baseDeaths[0], localDownNow, true, __instance.PlayerHasTakenDamageInThisRoom)) { localDamaged = true; state.damaged[0] = true; }
                }
            }
            else { localParticipated = plugin.IsSlotConnectedInRoom(0, __instance, dungeon) && !localDownNow; localDamaged = false; }
            bool eligible = MasteryHiddenFloorRules.IsSlotFlawlessForMastery(localParticipated, localDamaged, false, 0, localDownNow, __instance.PlayerHasTakenDamageInThisRoom, true);
            if (!eligible) __instance.PlayerHasTakenDamageInThisRoom = true;
        }
        /// <summary>
        /// Host-only postfix that runs the per-player clear handling after the original reward
        /// logic.
        /// </summary>
        public static void BossMasteryPerPlayerPostfix(RoomHandler __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || !plugin.sessionStarted || plugin.IsClient || __instance == null) return;
            plugin.HandleBossMasteryCleared(__instance);
        }
        /// <summary>
        /// Finalises a cleared boss room. It marks its tracking state cleared so the tick and
        /// vitals observer stop updating it, then computes a flawless flag for each of the four
        /// slots. The result is stored per room. A remote-only mastery template is spawned when the
        /// rules allow it, and a personal copy is materialised for each flawless remote slot.
        /// </summary>
        private void HandleBossMasteryCleared(RoomHandler bossRoom)
        {
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeon dungeon = gm != null ? gm.Dungeon : null;
            if (gm == null || dungeon == null || dungeon.data == null || dungeon.BossMasteryTokenItemId < 0) return;
            BossFlawlessRoomState state;
            bossFlawlessRooms.TryGetValue(bossRoom, out state); if (state != null) state.cleared = true;
            bool[] slotFlawless = new bool[4];
            bool anyRemote = false;
            for (int slot = 0; slot <= 3; slot++)
            {
                bool local = slot == 0;
                double cumDmg, cumArm; int cumDeaths;
                bool cumReliable = TryReadSlotCumulativeVitals(slot, out cumDmg, out cumArm, out cumDeaths);
                bool nowDown = IsSlotDownOrDeadForMastery(slot);
                bool participated; bool damaged;
                if (state != null && state.baselineRecorded[slot])
                {
                    participated = state.participated[slot]; damaged = state.damaged[slot];
                    if (participated && !damaged)
                    {
                        if (cumReliable && MasteryHiddenFloorRules.HasSlotTakenBossDamage(cumDmg, state.baseDamage[slot], cumArm, state.baseArmor[slot], cumDeaths, state.baseDeaths[slot], nowDown, local, bossRoom.PlayerHasTakenDamageInThisRoom)) { damaged = true; state.damaged[slot] = true; }
                    }
                }
                else
                {
                    // With no baseline, a slot counts as a participant only if it is in the room
                    // and up right now; only the host's slot can be marked damaged here, from the
                    // room flag.
                    participated = IsSlotConnectedInRoom(slot, bossRoom, dungeon) && !nowDown;
                    damaged = local && bossRoom.PlayerHasTakenDamageInThisRoom;
                }
                slotFlawless[slot] = MasteryHiddenFloorRules.IsSlotFlawlessForMastery(participated, damaged, false, 0, nowDown, bossRoom.PlayerHasTakenDamageInThisRoom, local);
                if (!local && slotFlawless[slot]) anyRemote = true;
            }
            bossFlawlessEligibilityByRoom[bossRoom] = slotFlawless;
            // Bit i set for each flawless slot; e.g. slots 0 and 2 flawless give 1 | 4 = 5.
            int mask = 0; for (int i = 0; i <= 3; i++) if (slotFlawless[i]) mask |= 1 << i;
            LogBoth("MASTERY-PER-PLAYER room=" + (bossRoom.GetRoomName() ?? "boss") + " hostDamaged=" + bossRoom.PlayerHasTakenDamageInThisRoom + " mask=" + mask);
            // The host counts as flawless only if both the room flag and its own slot agree.
            bool localMask = !bossRoom.PlayerHasTakenDamageInThisRoom && slotFlawless[0];
            if (!MasteryHiddenFloorRules.ShouldSpawnRemoteOnlyMasteryTemplate(sessionStarted, localMask, anyRemote, dungeon.HasGivenMasteryToken)) return;
            PickupObject prefab = PickupObjectDatabase.GetById(dungeon.BossMasteryTokenItemId);
            if (prefab == null) return;
            PickupState spec = CapturePickupState(prefab); if (spec == null) return;
            IntVector2 spawn = ResolveMasteryPedestalSpot(bossRoom, dungeon);
            byte pedestalVariant = ResolveBossPedestalVariant(dungeon);
            // The floor is marked as having given its token before any copy is built, so the same
            // floor passes that flag to the spawn rule from then on.
            dungeon.HasGivenMasteryToken = true;
            // Token combines the host floor counter with a running sequence number, so each
            // template gets its own key; the position is the centre of the spawn tile.
            PersonalLootTemplate template = new PersonalLootTemplate { state=spec, token="mastery:"+hostFloorCounter+":"+(++personalLootSequence), position=spawn.ToVector2()+new Vector2(0.5f,0.5f), bossReward=true, pedestal=null, pedestalVariant=pedestalVariant };
            masteryTemplateTokens.Add(template.token);
            masteryTemplateEligibility[template.token] = slotFlawless;
            personalLootTemplates.Add(template);
            // Caps the template list at 256 by dropping the oldest and counting each drop.
            while (personalLootTemplates.Count > 256) { personalLootTemplates.RemoveAt(0); personalLootTemplateDrops++; }
            // Every flawless remote participant receives its own pedestal copy.
            for (int s = 1; s <= 3; s++) if (slotFlawless[s]) MaterializePersonalLoot(template, s);
            LogBoth("MASTERY-REMOTE-ONLY-SPAWN id="+spec.pickupId+" at="+template.position+" mask="+mask);
        }
        /// <summary>
        /// Picks one boss chest by weight and uses its pedestal variant if that is non-zero. Any
        /// exception, missing prefab or zero variant falls back to variant 1. The choice is random,
        /// so repeated calls can differ.
        /// </summary>
        private byte ResolveBossPedestalVariant(Dungeon dungeon)
        {
            try
            {
                if (dungeon != null && dungeon.sharedSettingsPrefab != null &&
                    dungeon.sharedSettingsPrefab.ChestsForBosses != null)
                {
                    GameObject chosen = dungeon.sharedSettingsPrefab.ChestsForBosses.SelectByWeight();
                    RewardPedestal pedestal = chosen != null ? chosen.GetComponent<RewardPedestal>() : null;
                    if (pedestal != null)
                    {
                        byte variant = PedestalVariant(pedestal);
                        if (variant != 0) return variant;
                    }
                }
            }
            catch (System.Exception) { }
            return 1;
        }

        private static IntVector2 ResolveMasteryPedestalSpot(RoomHandler bossRoom, Dungeon dungeon)
        {
            // Prefer the room's explicit reward spot, then the prototype's chest
            // position, then a centered clear spot.
            IntVector2 spot = IntVector2.Zero;
            if (bossRoom.OverrideBossPedestalLocation != null) spot = bossRoom.OverrideBossPedestalLocation.Value;
            else if (!bossRoom.area.IsProceduralRoom && bossRoom.area.runtimePrototypeData != null && bossRoom.area.runtimePrototypeData.rewardChestSpawnPosition != IntVector2.NegOne) spot = bossRoom.area.basePosition + bossRoom.area.runtimePrototypeData.rewardChestSpawnPosition;
            else spot = bossRoom.GetCenteredVisibleClearSpot(2, 2);
            // Outside the forge tileset the spot is moved one tile east, e.g. (10,5) to (11,5),
            // but only if that tile still belongs to the boss room.
            if (dungeon.tileIndices != null && dungeon.tileIndices.tilesetId != GlobalDungeonData.ValidTilesets.FORGEGEON)
            { IntVector2 east = spot + new IntVector2(1,0); if (ReferenceEquals(east.ToVector2().GetAbsoluteRoom(), bossRoom)) return east; }
            // A chosen spot outside the boss room is replaced by a centred clear spot.
            if (!ReferenceEquals(spot.ToVector2().GetAbsoluteRoom(), bossRoom)) return bossRoom.GetCenteredVisibleClearSpot(2,2);
            return spot;
        }
        /// <summary>
        /// Slot 0 is down when the primary player is missing, a ghost, has no health component or
        /// is dead. A remote slot with no peer counts as down, as does one whose co-op life phase
        /// is down or whose vitals have the low flag bit set.
        /// </summary>
        private bool IsSlotDownOrDeadForMastery(int slot) { if (slot == 0) { PlayerController p = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null; return p == null || p.IsGhost || p.healthHaver == null || p.healthHaver.IsDead; } Peer peer; if (!remotePlayers.TryGetValue(slot, out peer) || peer == null) return true; CoopLife life = GetCoopLife(slot); if (LifeIsDown(life.phase)) return true; PlayerVitals v; if (playerVitals.TryGetValue(slot, out v) && v != null && (v.flags & 1) != 0) return true; return false; }
        /// <summary>
        /// Reports false with all-zero outputs when no vitals exist for the slot; callers then skip
        /// the baseline comparison.
        /// </summary>
        private bool TryReadSlotCumulativeVitals(int slot, out double damageTaken, out double armorLost, out int deaths) { PlayerVitals v; if (playerVitals.TryGetValue(slot, out v) && v != null) { damageTaken = v.damageTaken; armorLost = v.armorLost; deaths = v.deaths; return true; } damageTaken = 0; armorLost = 0; deaths = 0; return false; }
        /// <summary>
        /// Slot 0 uses the primary player's current room. A remote must have a position and be on
        /// the host's current floor, and the room at its position must be this same room.
        /// </summary>
        private bool IsSlotConnectedInRoom(int slot, RoomHandler room, Dungeon dungeon) { if (room == null || dungeon == null || dungeon.data == null) return false; if (slot == 0) { PlayerController p = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null; return p != null && ReferenceEquals(p.CurrentRoom, room); } Peer r; if (!remotePlayers.TryGetValue(slot, out r) || r == null || !r.hasPos || r.floor != hostFloorCounter) return false; return ReferenceEquals(RemoteRoomAt(r, dungeon), room); }
        /// <summary>
        /// Floors the network position to a cell, e.g. (12.7, -0.2) becomes (12, -1), and returns
        /// null for cells outside the dungeon grid.
        /// </summary>
        private static RoomHandler RemoteRoomAt(Peer remote, Dungeon dungeon) { if (remote == null || !remote.hasPos || dungeon == null || dungeon.data == null) return null; IntVector2 cell = new IntVector2(Mathf.FloorToInt(remote.netPos.x), Mathf.FloorToInt(remote.netPos.y)); if (!dungeon.data.CheckInBoundsAndValid(cell.x, cell.y)) return null; return dungeon.data.GetAbsoluteRoomFromPosition(cell); }
        // Falls back to the raw cell lookup when the position has no registered room.
        private static RoomHandler ResolveHiddenFloorRoom(Component comp, Dungeon dungeon)
        {
            if (comp == null || dungeon == null || dungeon.data == null) return null;
            RoomHandler room = comp.transform.position.GetAbsoluteRoom();
            if (room != null) return room;
            IntVector2 cell = new IntVector2(Mathf.FloorToInt(comp.transform.position.x), Mathf.FloorToInt(comp.transform.position.y));
            return dungeon.data.CheckInBoundsAndValid(cell.x, cell.y) ? dungeon.data.GetAbsoluteRoomFromPosition(cell) : null;
        }
        /// <summary>
        /// Host-only; runs only while no binding was found. It scans crest door candidates for one
        /// whose environment id matches the frame and that lies within 0.0625 of the frame position
        /// on each axis. On a match it wakes that door's room, registers the door and retries the
        /// lookup, stopping at the first success. If no candidate yields a binding, binding stays
        /// null.
        /// </summary>
        private void TryWakeCrestDoorRoom(CrestOfferingFrame frame, ref CrestDoorBinding binding)
        {
            if (binding != null || IsClient || !hosting || !sessionStarted) return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return;
            foreach (CrestDoorController door in HiddenFloorCandidates<CrestDoorController>())
            {
                if (door == null || !door.gameObject.scene.IsValid()) continue;
                if (EnvironmentId(11, door) != frame.door) continue;
                Vector3 p = door.transform.position;
                if (Math.Abs(p.x - frame.x) > 0.0625f || Math.Abs(p.y - frame.y) > 0.0625f)
                    continue;
                WakeHiddenFloorRoom(ResolveHiddenFloorRoom(door, gm.Dungeon), door.transform);
                RegisterCrestDoor(door, gm.Dungeon);
                CrestDoorBinding woken = FindCrestDoor(new CrestDoorEvent { Id = frame.door, X = frame.x, Y = frame.y });
                if (woken != null) { binding = woken; return; }
            }
        }
        /// <summary>
        /// Collects three distances for the rules: the squared distance to the frame point, the
        /// squared distance to the altar centre, and the door's own distance-to-point. A missing
        /// altar or a throwing distance call is passed on as -1.
        /// </summary>
        private void CheckCrestOfferingRange(CrestDoorBinding binding, CrestOfferingFrame frame, Vector2 remotePos, ref bool rejected)
        {
            if (binding == null || binding.door == null) return;
            float dFrame = (remotePos - new Vector2(frame.x, frame.y)).sqrMagnitude;
            float dAltar = binding.door.AltarRigidbody != null
                ? (remotePos - binding.door.AltarRigidbody.UnitCenter).sqrMagnitude : -1f;
            float dBounds = -1f;
            try { dBounds = binding.door.GetDistanceToPoint(remotePos); }
            catch (Exception) { dBounds = -1f; }
            rejected = !MasteryHiddenFloorRules.ShouldAcceptCrestOfferingRange(dFrame, dAltar, dBounds);
        }
        /// <summary>
        /// Host per-frame driver, skipped in the foyer and while a level loads. Boss tracking runs
        /// before the hidden-floor work, and stat passive reconciliation runs last.
        /// </summary>
        private void TickMasteryAndHiddenFloor()
        {
            if (!hosting || !sessionStarted || IsClient) return;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.IsFoyer || gm.IsLoadingLevel || gm.Dungeon == null || gm.Dungeon.data == null) return;
            TickBossFlawlessTracking(gm.Dungeon);
            TickHiddenFloorForLivingRemotes(gm);
            TickRemoteYellowChamberCharmed();
            ReconcileRemoteGlobalStatPassivesOnHost();
        }
        /// <summary>
        /// Tracks rooms that are sealed or have a remote entry door open and that hold at least one
        /// living boss. A state is created for each such room on first sight. A slot gets its
        /// baseline on the first tick it is in the room and up, which also marks it as a
        /// participant. Slots that never meet that condition stay non-participants. After the
        /// baseline, a participant becomes damaged when the cumulative comparison says so or when
        /// it is down. Slot 0 also becomes damaged when the room's damage flag is set.
        /// </summary>
        private void TickBossFlawlessTracking(Dungeon dungeon)
        {
            if (dungeon == null || dungeon.data == null || dungeon.data.rooms == null) return;
            for (int i = 0; i < dungeon.data.rooms.Count; i++)
            {
                RoomHandler room = dungeon.data.rooms[i];
                if (room == null) continue;
                byte entryRevision;
                bool entryDoorOpen = remoteEntryDoorRevisions.TryGetValue(room, out entryRevision) && (entryRevision & 1) != 0;
                if (!room.IsSealed && !entryDoorOpen) continue;
                room.GetActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear, ref bossFlawlessEnemiesScratch);
                bool hasBoss = false;
                for (int b = 0; b < bossFlawlessEnemiesScratch.Count; b++)
                {
                    AIActor boss = bossFlawlessEnemiesScratch[b];
                    if (boss != null && boss.healthHaver != null && boss.healthHaver.IsBoss && boss.healthHaver.IsAlive) { hasBoss = true; break; }
                }
                if (!hasBoss) continue;
                BossFlawlessRoomState state;
                if (!bossFlawlessRooms.TryGetValue(room, out state))
                {
                    state = new BossFlawlessRoomState { room = room };
                    bossFlawlessRooms[room] = state;
                }
                if (state.cleared) continue;
                for (int slot = 0; slot <= 3; slot++)
                {
                    bool connected = IsSlotConnectedInRoom(slot, room, dungeon);
                    bool downNow = IsSlotDownOrDeadForMastery(slot);
                    double cumDmg, cumArm; int cumDeaths;
                    bool cumReliable = TryReadSlotCumulativeVitals(slot, out cumDmg, out cumArm, out cumDeaths);
                    if (!state.baselineRecorded[slot])
                    {
                        if (connected && !downNow)
                        {
                            state.baselineRecorded[slot] = true;
                            state.participated[slot] = true;
                            // Unreadable vitals give a zero baseline, which is used for later
                            // comparisons.
                            state.baseDamage[slot] = cumReliable ? cumDmg : 0;
                            state.baseArmor[slot] = cumReliable ? cumArm : 0;
                            state.baseDeaths[slot] = cumReliable ? cumDeaths : 0;
                            // The host entering an already-damaged room starts out damaged.
                            if (slot == 0 && room.PlayerHasTakenDamageInThisRoom) state.damaged[slot] = true;
                        }
                        continue;
                    }
                    if (!state.participated[slot] || state.damaged[slot]) continue;
                    if (cumReliable && MasteryHiddenFloorRules.HasSlotTakenBossDamage(
                        cumDmg, state.baseDamage[slot], cumArm, state.baseArmor[slot], cumDeaths, state.baseDeaths[slot],
                        downNow, slot == 0, room.PlayerHasTakenDamageInThisRoom)) state.damaged[slot] = true;
                    else if (downNow || (slot == 0 && room.PlayerHasTakenDamageInThisRoom)) state.damaged[slot] = true;
                }
            }
            // Clearing the buffer stops it holding actor references between ticks.
            bossFlawlessEnemiesScratch.Clear();
        }
        // ===== Helpers + handlers =====
        private void TickHiddenFloorForLivingRemotes(GameManager gm)
        {
            // Only the first living remote slot matters: it triggers one cache refresh, room wake
            // and entry tick for this frame, then the method returns.
            for (int slot = 1; slot <= 3; slot++)
            {
                Peer remote;
                if (!TryLivingRemotePos(slot, out remote)) continue;
                // The refresh is passed the floor counter and unscaled time, so pausing does not
                // hold it back.
                hiddenFloorCache.RefreshIfNeeded(gm.Dungeon, hostFloorCounter, UnityEngine.Time.unscaledTime, false);
                hiddenFloorHadLivingRemote = true;
                WakeOccupiedHiddenFloorRooms(gm.Dungeon);
                TickRemoteHiddenFloorEntries(gm, gm.Dungeon);
                return;
            }
            if (hiddenFloorHadLivingRemote)
            {
                // Losing every living remote cancels accumulation only. No
                // current or cached teleport/spawn occurs.
                hiddenFloorHadLivingRemote = false;
                Array.Clear(abbeyRemoteDwell, 0, abbeyRemoteDwell.Length);
                Array.Clear(secretStairsRemoteDwell, 0, secretStairsRemoteDwell.Length);
            }
        }
    }
}
