/*
 * Mirrors networked room lighting onto the local player's current room, hooks the dungeon music
 * controller so a client hears battle music from networked enemy counts, and every half second
 * re-applies the water reflection setting on a boss room's water helper found by reflection.
 * Lighting keeps a saved/applied snapshot pair so it can restore the game's own values and back
 * off when the game changes them. Music state is shared by the Harmony postfix, the enemy-query
 * replacement and the client tick, and all of it stays inert unless InstallRoomMusicHooks
 * succeeded. Water helpers are cached per room, and an optional diagnostic logs a per-room
 * occlusion census of the whole dungeon grid.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Dungeonator;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Predicted occlusion target at or above which a scanned cell counts as full; cells from
        /// 0.7 up to this value count as dim.
        /// </summary>
        private const float OccDiagFullTarget = 0.99f;
        private Dungeon lightingDungeon;
        private Pixelator lightingPixelator;
        private RoomHandler lightingRoom;
        /// <summary>
        /// Room in which the game changed a mirrored value after it was applied; no lighting is
        /// written there until the player is in another room.
        /// </summary>
        private RoomHandler lightingSuppressedRoom;
        private PlayerController lightingPlayer;
        /// <summary>
        /// Eight slots indexed as written below: 0 ambient intensity, 1 player light radius, 2
        /// player light intensity, 3 point light multiplier, 4-7 player light colour r, g, b, a.
        /// Saved holds the values found before the first apply, Applied the last values written,
        /// and Current is scratch for detecting outside changes.
        /// </summary>
        private float[] lightingCurrent;
        private float[] lightingSaved;
        private float[] lightingApplied;
        /// <summary>
        /// Room dark flag and dungeon player-is-light flag as found before the first apply (Saved)
        /// and as last written (Applied).
        /// </summary>
        private bool lightingSavedDark;
        private bool lightingSavedPlayer;
        private bool lightingAppliedDark;
        private bool lightingAppliedPlayer;
        /// <summary>
        /// True only after both music controller methods were patched; TryGetClientMusicState
        /// refuses everything while it is false.
        /// </summary>
        private bool clientRoomMusicHooksReady;
        /// <summary>
        /// Room and battle state the client last reported to the music controller, set by
        /// TickClientRoomMusic and by the postfix on native notifications.
        /// </summary>
        private RoomHandler clientMusicRoom;
        private bool clientMusicBattle;
        private bool clientMusicErrorLogged;
        private static readonly bool roomDiagEnabled;
        private static readonly FieldInfo NativeWaterRoomField;
        private float occDiagNextAt;
        private int occDiagStable;
        private long occDiagScans;
        /// <summary>
        /// Countdown in seconds until the next room presentation pass.
        /// </summary>
        private float roomPresentationTimer;
        private long roomPresentationScans;
        private long roomPresentationApplies;
        private long roomPresentationFailures;
        private bool roomPresentationMissingLogged;
        private string occDiagLast;
        /// <summary>
        /// Per-room counts rebuilt on every occlusion scan: cells predicted black, and cells with
        /// any predicted target.
        /// </summary>
        private readonly Dictionary<RoomHandler, int> occDiagRoomBlack = new Dictionary<RoomHandler, int>();
        private readonly Dictionary<RoomHandler, int> occDiagRoomMapped = new Dictionary<RoomHandler, int>();
        private readonly List<OccDiagRoomStat> occDiagRooms = new List<OccDiagRoomStat>();
        /// <summary>
        /// Water helper scan results keyed by NetworkRoomKey of the room's base position, including
        /// cached misses.
        /// </summary>
        private readonly Dictionary<int, RoomWater> roomWaterHelpers = new Dictionary<int, RoomWater>();

        /// <summary>
        /// The client takes the packet from the lighting stream of the room's network key at the
        /// current unscaled time, while the host takes its own observation for the room. Every
        /// early return clears first, so applied values never outlive their source.
        /// </summary>
        private void TickRoomLightingVisual()
        {
            GameManager manager = GameManager.Instance;
            PlayerController player = manager == null ? null : manager.PrimaryPlayer;
            RoomHandler room = player == null ? null : player.CurrentRoom;
            // Outside a started session, while loading, or with no room or pixelator, any applied
            // lighting is restored.
            if ((!IsClient && !hosting) || !sessionStarted || manager == null || manager.IsLoadingLevel ||
                manager.Dungeon == null || room == null || room.area == null || !Pixelator.HasInstance)
            {
                ClearRoomLightingVisual();
                return;
            }
            // A change of room, dungeon, pixelator or player restores the old room's saved values
            // before the new room is considered.
            if (lightingRoom != null && (lightingRoom != room || lightingDungeon != manager.Dungeon ||
                lightingPixelator != Pixelator.Instance || lightingPlayer != player))
            {
                ClearRoomLightingVisual();
            }
            // Suppression only lasts while the player stays in the suppressed room; moving
            // anywhere else lifts it.
            if (lightingSuppressedRoom != room)
            {
                lightingSuppressedRoom = null;
            }
            byte[] lightPacket;
            if (IsClient)
            {
                RoomLightingStream lightingStream;
                if (!roomLightingStreams.TryGetValue(NetworkRoomKey(room.area.basePosition), out lightingStream) ||
                    !lightingStream.TryGet(Time.unscaledTime, out lightPacket))
                {
                    ClearRoomLightingVisual();
                    return;
                }
            }
            else
            {
                RoomLightingObservation observed;
                if (!observedRoomLighting.TryGetValue(room, out observed) || observed.Packet == null)
                {
                    ClearRoomLightingVisual();
                    return;
                }
                lightPacket = observed.Packet;
            }
            // Flag byte at offset 5: bit 0 lighting present, bit 1 room dark, bit 2 player is
            // light. For example, flags 5 means present with player light and a room that is not
            // dark.
            bool lightingPresent = (lightPacket[5] & 1) != 0;
            if (!lightingPresent)
            {
                lightingSuppressedRoom = null;
                if (lightingRoom != null) ClearRoomLightingVisual();
                else if (IsClient && room.IsDarkAndTerrifying) room.IsDarkAndTerrifying = false;
                return;
            }
            if (lightingSuppressedRoom == room) return;
            // First apply for this room: snapshot the game's current values so
            // ClearRoomLightingVisual can put them back.
            if (lightingRoom == null)
            {
                if (!lightingPresent) return;
                lightingDungeon = manager.Dungeon;
                lightingPixelator = Pixelator.Instance;
                lightingRoom = room;
                lightingPlayer = player;
                lightingCurrent = new float[8];
                lightingSaved = new float[8];
                lightingApplied = new float[8];
                ReadLighting(lightingDungeon, lightingPixelator, lightingSaved);
                lightingSavedDark = room.IsDarkAndTerrifying;
                lightingSavedPlayer = lightingDungeon.PlayerIsLight;
            }
            else
            {
                ReadLighting(lightingDungeon, lightingPixelator, lightingCurrent);
                // Dark flag differences only count on clients because only clients write that
                // flag; any float slot that differs from what was applied also counts.
                bool lightingChanged = (IsClient && lightingRoom.IsDarkAndTerrifying != lightingAppliedDark) ||
                    lightingDungeon.PlayerIsLight != lightingAppliedPlayer;
                for (int field = 0; field < lightingCurrent.Length; field++)
                    lightingChanged |= lightingCurrent[field] != lightingApplied[field];
                if (lightingChanged)
                {
                    // Game state changed since the values were applied. Restore
                    // the saved values and suppress this room until it is left.
                    ClearRoomLightingVisual();
                    lightingSuppressedRoom = room;
                    return;
                }
            }
            // Eight floats are read from byte offsets 20 through 51, four bytes each; slot 3, for
            // example, comes from bytes 32-35. BitConverter reads them in the machine's byte
            // order.
            for (int field = 0; field < 8; field++)
                lightingApplied[field] = BitConverter.ToSingle(lightPacket, 20 + field * 4);
            lightingAppliedDark = (lightPacket[5] & 2) != 0;
            lightingAppliedPlayer = (lightPacket[5] & 4) != 0;
            RenderSettings.ambientIntensity = lightingApplied[0];
            lightingDungeon.PlayerLightRadius = lightingApplied[1];
            lightingDungeon.PlayerLightIntensity = lightingApplied[2];
            lightingPixelator.pointLightMultiplier = lightingApplied[3];
            lightingDungeon.PlayerLightColor = new Color(
                lightingApplied[4], lightingApplied[5], lightingApplied[6], lightingApplied[7]);
            lightingDungeon.PlayerIsLight = lightingAppliedPlayer;
            // The host never writes the room's dark flag and leaves that to its own game logic.
            if (IsClient) lightingRoom.IsDarkAndTerrifying = lightingAppliedDark;
        }

        /// <summary>
        /// Drops the room, objects and arrays without restoring anything; ClearRoomLightingVisual
        /// restores first and then calls this. The bool flags are left as they are but are only
        /// read while the arrays exist.
        /// </summary>
        private void ForgetRoomLightingVisual()
        {
            lightingRoom = null;
            lightingDungeon = null;
            lightingPixelator = null;
            lightingPlayer = null;
            lightingCurrent = null;
            lightingSaved = null;
            lightingApplied = null;
        }

        private void ClearRoomLightingVisual()
        {
            // Each value is put back only if it still equals what was applied, so a value the game
            // has since set is left alone. Ambient intensity and the point light multiplier are
            // only restored while the same dungeon is still the manager's dungeon.
            if (lightingApplied != null)
            {
                GameManager manager = GameManager.Instance;
                if (manager != null && manager.Dungeon == lightingDungeon &&
                    RenderSettings.ambientIntensity == lightingApplied[0])
                    RenderSettings.ambientIntensity = lightingSaved[0];
                if (lightingDungeon != null)
                {
                    if (lightingDungeon.PlayerLightRadius == lightingApplied[1])
                        lightingDungeon.PlayerLightRadius = lightingSaved[1];
                    if (lightingDungeon.PlayerLightIntensity == lightingApplied[2])
                        lightingDungeon.PlayerLightIntensity = lightingSaved[2];
                    Color current = lightingDungeon.PlayerLightColor;
                    if (current.r == lightingApplied[4] && current.g == lightingApplied[5] &&
                        current.b == lightingApplied[6] && current.a == lightingApplied[7])
                        lightingDungeon.PlayerLightColor =
                            new Color(lightingSaved[4], lightingSaved[5], lightingSaved[6], lightingSaved[7]);
                    if (lightingDungeon.PlayerIsLight == lightingAppliedPlayer)
                        lightingDungeon.PlayerIsLight = lightingSavedPlayer;
                }
                if (manager != null && manager.Dungeon == lightingDungeon && lightingPixelator != null &&
                    lightingPixelator.pointLightMultiplier == lightingApplied[3])
                    lightingPixelator.pointLightMultiplier = lightingSaved[3];
                if (IsClient && lightingRoom != null && lightingRoom.IsDarkAndTerrifying == lightingAppliedDark)
                    lightingRoom.IsDarkAndTerrifying = lightingSavedDark;
            }
            ForgetRoomLightingVisual();
        }

        /// <summary>
        /// Both controller methods get the same postfix and transpiler. Any exception, including
        /// the transpiler throwing, is logged and leaves the ready flag false, so the hooks fall
        /// back to the game's native answers.
        /// </summary>
        private void InstallRoomMusicHooks(Harmony harmony)
        {
            clientRoomMusicHooksReady = false;
            try
            {
                Type type = typeof(EtgMultiplayerPlugin);
                string[] methods = new string[] { "NotifyEnteredNewRoom", "NotifyRoomSuddenlyHasEnemies" };
                foreach (string methodName in methods)
                {
                    harmony.Patch(AccessTools.Method(typeof(DungeonFloorMusicController), methodName),
                        postfix: new HarmonyMethod(type.GetMethod("RoomMusicNotifiedPostfix")),
                        transpiler: new HarmonyMethod(type.GetMethod("RoomMusicEnemiesTranspiler")));
                }
                clientRoomMusicHooksReady = true;
                LogBoth("Client room music native notification hooks installed.");
            }
            catch (Exception exception)
            {
                LogBoth("Client room music hooks unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Swaps the patched method's single call to HasActiveEnemies(ActiveEnemyType) for the
        /// static RoomMusicHasEnemies, so the music controller also sees networked enemies.
        /// </summary>
        public static IEnumerable<CodeInstruction> RoomMusicEnemiesTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo source = AccessTools.Method(typeof(RoomHandler), "HasActiveEnemies",
                new Type[] { typeof(RoomHandler.ActiveEnemyType) });
            MethodInfo replacement = typeof(EtgMultiplayerPlugin).GetMethod("RoomMusicHasEnemies");
            List<CodeInstruction> output = new List<CodeInstruction>();
            int replacements = 0;
            foreach (CodeInstruction sourceInstruction in instructions)
            {
                // Works on copies, so the instructions Harmony passed in are not changed.
                CodeInstruction instruction = new CodeInstruction(sourceInstruction);
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                    source != null && object.Equals(instruction.operand, source))
                {
                    // The static replacement takes the room as its first parameter, so the stack
                    // the instance call expected stays valid; only the opcode and the target
                    // change.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replacements++;
                }
                output.Add(instruction);
            }
            // Throwing here makes harmony.Patch fail, and InstallRoomMusicHooks catches that and
            // logs it.
            if (replacements != 1 || replacement == null)
                throw new InvalidOperationException("Room music patch: expected exactly one native enemy query");
            return output;
        }

        /// <summary>
        /// Yields networked state only on a started client session with hooks ready, for the room
        /// the primary player is currently in, looked up by the room's base position key.
        /// </summary>
        private bool TryGetClientMusicState(RoomHandler room, out NetworkRoom state)
        {
            state = null;
            if (!clientRoomMusicHooksReady || !IsClient || !sessionStarted || room == null || !CanCreateEnemyDummies())
                return false;
            GameManager manager = GameManager.Instance;
            if (manager.PrimaryPlayer.CurrentRoom != room || room.area == null) return false;
            return networkRooms.TryGetValue(NetworkRoomKey(room.area.basePosition), out state);
        }

        /// <summary>
        /// The game's own answer is checked first, so local enemies always count. Only a RoomClear
        /// query is widened to the networked count: zero local enemies with state.enemies 3 returns
        /// true.
        /// </summary>
        public static bool RoomMusicHasEnemies(RoomHandler room, RoomHandler.ActiveEnemyType type)
        {
            if (room.HasActiveEnemies(type)) return true;
            EtgMultiplayerPlugin plugin = Instance;
            NetworkRoom state;
            return type == RoomHandler.ActiveEnemyType.RoomClear && plugin != null &&
                plugin.TryGetClientMusicState(room, out state) && state.enemies > 0;
        }

        /// <summary>
        /// Runs after either patched notification, and __0 is its room argument. Battle latches: a
        /// repeat notification for the same room keeps it true even when the count is now zero,
        /// while a new room takes its battle state from its own count.
        /// </summary>
        public static void RoomMusicNotifiedPostfix(RoomHandler __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            NetworkRoom state;
            if (plugin == null || !plugin.TryGetClientMusicState(__0, out state)) return;
            plugin.clientMusicBattle = state.enemies > 0 ||
                (plugin.clientMusicRoom == __0 && plugin.clientMusicBattle);
            plugin.clientMusicRoom = __0;
        }

        /// <summary>
        /// Acts only when the passed state is the same object currently stored for the room, so a
        /// stale state is ignored. An enter notification is sent on a room change or when a battle
        /// starts. A cleared notification is sent when the count falls to zero and bit 0 of flags
        /// is not set: battle true, enemies 0, flags 0 sends it, while flags 1 waits.
        /// </summary>
        private void TickClientRoomMusic(RoomHandler room, NetworkRoom state)
        {
            NetworkRoom current;
            if (!TryGetClientMusicState(room, out current) || !object.ReferenceEquals(current, state)) return;
            DungeonFloorMusicController controller = GameManager.Instance.DungeonMusicController;
            if (controller == null) return;
            bool battle = state.enemies > 0;
            try
            {
                if (clientMusicRoom != room || (!clientMusicBattle && battle))
                {
                    controller.NotifyEnteredNewRoom(room);
                    clientMusicRoom = room;
                    clientMusicBattle = battle;
                }
                else if (clientMusicBattle && !battle && (state.flags & 1) == 0)
                {
                    controller.NotifyCurrentRoomEnemiesCleared();
                    clientMusicBattle = false;
                }
            }
            catch (Exception exception)
            {
                // Only the first failure is logged; ClearClientRoomMusic re-arms the message.
                if (!clientMusicErrorLogged)
                {
                    clientMusicErrorLogged = true;
                    LogBoth("Client room music notification failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// After this reset, the next client tick sends a fresh enter notification because
        /// clientMusicRoom no longer matches.
        /// </summary>
        private void ClearClientRoomMusic()
        {
            clientMusicRoom = null;
            clientMusicBattle = false;
            clientMusicErrorLogged = false;
        }

        /// <summary>
        /// Null when the game assembly has no such type; ResolveRoomWater then logs once and leaves
        /// room water alone.
        /// </summary>
        private static Type ResolveNativeWaterHelperType()
        {
            try { return typeof(AIActor).Assembly.GetType("MeduziWaterHelper"); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Looks up an instance method, public or not; null if the type or the method is absent.
        /// </summary>
        private static MethodInfo ResolveNativeWaterToggle()
        {
            if (NativeWaterHelperType == null) return null;
            try { return NativeWaterHelperType.GetMethod("ToggleToState",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Looks up an instance field, public or not, by name; null if the type or the field is
        /// absent.
        /// </summary>
        private static FieldInfo ResolveNativeWaterField(string name)
        {
            if (NativeWaterHelperType == null) return null;
            try { return NativeWaterHelperType.GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Work runs at most once per 0.5 seconds of accumulated dt; with dt 0.016 that is once
        /// every 32 ticks. Water is only resolved in boss rooms, and the diagnostics only run when
        /// roomDiagEnabled is set.
        /// </summary>
        private void TickRoomPresentation(float dt)
        {
            if (!sessionStarted) return;
            roomPresentationTimer -= dt;
            if (roomPresentationTimer > 0f) return;
            roomPresentationTimer = 0.5f;
            GameManager manager = GameManager.Instance;
            if (manager == null || manager.PrimaryPlayer == null || GameManager.Options == null) return;
            if (manager.IsLoadingLevel || Dungeon.IsGenerating) return;
            RoomHandler room = manager.PrimaryPlayer.CurrentRoom;
            if (room == null || room.area == null) return;
            bool bossRoom = room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS;
            RoomWater roomWater = bossRoom ? ResolveRoomWater(room) : null;
            bool realtimeReflections = GameManager.Options.RealtimeReflections;
            // Re-assertion is attempted only when a helper was actually found.
            bool waterChanged = roomWater != null && roomWater.helper != null
                ? ReassertRoomWaterPresentation(roomWater, realtimeReflections) : false;
            if (roomDiagEnabled) LogRoomPresentation(
                room, bossRoom, realtimeReflections, roomWater, waterChanged);
            if (roomDiagEnabled) TickOcclusionDiagnostic(room);
        }

        /// <summary>
        /// Throttled to once per 2 seconds of unscaled time. It walks every in-bounds cell, counts
        /// cells with a predicted target and cells predicted black, both overall and per room, and
        /// then logs one line. Any exception silently skips that pass.
        /// </summary>
        private void TickOcclusionDiagnostic(RoomHandler ownRoom)
        {
            try
            {
                float now = Time.unscaledTime;
                if (now < occDiagNextAt) return;
                occDiagNextAt = now + 2f;
                GameManager manager = GameManager.Instance;
                Dungeon dungeon = manager != null ? manager.Dungeon : null;
                DungeonData data = dungeon != null ? dungeon.data : null;
                PlayerController local = manager != null ? manager.PrimaryPlayer : null;
                if (data == null || local == null) return;
                // In the foyer, predicted targets always use the visible value rather than the
                // visited one.
                bool foyer = manager.CurrentLevelOverrideState == GameManager.LevelOverrideState.FOYER;
                occDiagScans++;
                int scanned = 0;
                int mapped = 0;
                int blackCount = 0;
                int full = 0;
                int dim = 0;
                occDiagRoomBlack.Clear();
                occDiagRoomMapped.Clear();
                int width = data.Width;
                int height = data.Height;
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        if (!data.CheckInBounds(x, y)) continue;
                        CellData cell = data[x, y];
                        if (cell == null) continue;
                        scanned++;
                        float target;
                        RoomHandler room;
                        if (!TryOccDiagTarget(data, x, y, cell, foyer, out target, out room)) continue;
                        mapped++;
                        if (room != null)
                        {
                            int mappedForRoom;
                            if (!occDiagRoomMapped.TryGetValue(room, out mappedForRoom)) mappedForRoom = 0;
                            occDiagRoomMapped[room] = mappedForRoom + 1;
                        }
                        // A cell is black at 0.7 or above. A default 0.7 target counts as black
                        // and dim, because it is below 0.99.
                        if (target < 0.7f) continue;
                        blackCount++;
                        if (target >= OccDiagFullTarget) full++;
                        else dim++;
                        if (room != null)
                        {
                            int black;
                            if (!occDiagRoomBlack.TryGetValue(room, out black)) black = 0;
                            occDiagRoomBlack[room] = black + 1;
                        }
                    }
                }
                RoomHandler footRoom = ResolveOccDiagFootRoom(data, local);
                EmitOccDiagLine(ownRoom, footRoom, scanned, mapped, blackCount, full, dim);
            }
            catch (Exception) { }
        }

        // Predicts a cell's occlusion target: a face wall takes the cell two
        // below it, then the parent room / parent exit definition decide
        // between the visited and visible targets. overrideOcclusion forces a
        // zero target.
        private static bool TryOccDiagTarget(DungeonData data, int x, int y, CellData cell, bool isFoyer,
            out float target, out RoomHandler room)
        {
            // The default of 0.7 survives when no branch below matches, so such cells are reported
            // as dim black.
            target = 0.7f;
            room = cell.parentRoom;
            try
            {
                CellData takeEffect = cell;
                // The two-cells-below substitution only happens when that cell is in bounds and
                // valid; otherwise the face wall judges itself.
                if (cell.IsAnyFaceWall() && data.CheckInBoundsAndValid(x, y - 2))
                    takeEffect = data[x, y - 2];
                CellOcclusionData cellOcclusion = cell.occlusionData;
                CellOcclusionData takeOcclusion = takeEffect.occlusionData;
                // Reported room is the cell's own parent room, falling back to the parent room of
                // the cell whose effect is taken.
                if (room == null) room = takeEffect.parentRoom;
                RuntimeExitDefinition parentDefinition = takeOcclusion.occlusionParentDefintion;
                RoomHandler parentRoom = takeEffect.parentRoom;
                if (parentRoom != null && parentDefinition != null)
                {
                    target = parentRoom.visibility != RoomHandler.VisibilityStatus.CURRENT && !isFoyer
                        ? cellOcclusion.cellVisitedTargetOcclusion : cellOcclusion.cellVisibleTargetOcclusion;
                }
                else if (parentDefinition != null)
                {
                    // When either side of the exit is a secret room, the visible target is used
                    // whatever the exit's visibility.
                    bool secretChecked = (parentDefinition.downstreamRoom == null ||
                        !parentDefinition.downstreamRoom.IsSecretRoom) &&
                        (parentDefinition.upstreamRoom == null || !parentDefinition.upstreamRoom.IsSecretRoom);
                    target = secretChecked
                        ? (parentDefinition.Visibility != RoomHandler.VisibilityStatus.CURRENT && !isFoyer
                        ? cellOcclusion.cellVisitedTargetOcclusion : cellOcclusion.cellVisibleTargetOcclusion)
                        : cellOcclusion.cellVisibleTargetOcclusion;
                }
                else if (parentRoom != null || takeEffect.cellVisualData.IsFeatureCell)
                {
                    RoomHandler judgedRoom = takeEffect.cellVisualData.IsFeatureCell
                        ? takeEffect.nearestRoom : parentRoom;
                    // A feature cell with no nearest room is not counted as mapped.
                    if (judgedRoom == null) return false;
                    target = judgedRoom.visibility != RoomHandler.VisibilityStatus.CURRENT && !isFoyer
                        ? cellOcclusion.cellVisitedTargetOcclusion : cellOcclusion.cellVisibleTargetOcclusion;
                }
                else if (cellOcclusion.cellRoomVisiblityCount > 0)
                {
                    target = cellOcclusion.cellVisibleTargetOcclusion;
                }
                else if (cellOcclusion.cellRoomVisitedCount > 0)
                {
                    target = cellOcclusion.cellVisitedTargetOcclusion;
                }
                if (cellOcclusion.overrideOcclusion) target = 0f;
                return true;
            }
            catch (Exception) { return false; }
        }

        // Own footprint center cell's parent room, falling back to the
        // footprint room resolve.
        private RoomHandler ResolveOccDiagFootRoom(DungeonData data, PlayerController local)
        {
            try
            {
                RoomFootprint footprint = SampleRoomFootprint(local);
                if (!footprint.Present) return null;
                int sx = (footprint.MinX + footprint.MaxX) / 2;
                int sy = (footprint.MinY + footprint.MaxY) / 2;
                CellData center = FootprintCell(data, sx, sy);
                if (center != null && center.parentRoom != null) return center.parentRoom;
                return ResolveFootprintRoom(footprint, null);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Builds one stat per room with a predicted target; black rooms are always among them,
        /// because black is only counted after mapped. The six highest-ranked rooms are listed as
        /// name:black/mapped@visibility, and the foot and own rooms are appended when missing.
        /// Worst is named only when the top room has at least one black cell.
        /// </summary>
        private void EmitOccDiagLine(RoomHandler ownRoom, RoomHandler footRoom,
            int scanned, int mapped, int blackCount, int full, int dim)
        {
            occDiagRooms.Clear();
            foreach (KeyValuePair<RoomHandler, int> entry in occDiagRoomMapped)
            {
                OccDiagRoomStat stat = new OccDiagRoomStat();
                stat.room = entry.Key;
                stat.mapped = entry.Value;
                stat.black = OccDiagRoomCount(occDiagRoomBlack, entry.Key);
                occDiagRooms.Add(stat);
            }
            occDiagRooms.Sort(CompareOccDiagRooms);
            StringBuilder top = new StringBuilder();
            bool footPresent = false;
            bool ownPresent = false;
            for (int i = 0; i < occDiagRooms.Count && i < 6; i++)
            {
                OccDiagRoomStat stat = occDiagRooms[i];
                AppendOccDiagRoom(top, stat.room, stat.black, stat.mapped);
                if (stat.room == footRoom) footPresent = true;
                if (stat.room == ownRoom) ownPresent = true;
            }
            if (footRoom != null && !footPresent)
                AppendOccDiagRoom(top, footRoom, OccDiagRoomCount(occDiagRoomBlack, footRoom),
                    OccDiagRoomCount(occDiagRoomMapped, footRoom));
            if (ownRoom != null && ownRoom != footRoom && !ownPresent)
                AppendOccDiagRoom(top, ownRoom, OccDiagRoomCount(occDiagRoomBlack, ownRoom),
                    OccDiagRoomCount(occDiagRoomMapped, ownRoom));
            string worstName = "-";
            int worstBlack = 0;
            if (occDiagRooms.Count > 0 && occDiagRooms[0].black > 0)
            {
                worstName = SafeRoomName(occDiagRooms[0].room);
                worstBlack = occDiagRooms[0].black;
            }
            string line = "tag=-"
                + " src=" + Side()
                + " scans=" + occDiagScans
                + " cells=" + scanned
                + " black=" + blackCount + "/" + mapped
                + " full=" + full + " dim=" + dim
                + " rooms=" + occDiagRooms.Count
                + " worst=" + worstName + "x" + worstBlack
                + " ownRoom=" + SafeRoomName(ownRoom) + " ownVis=" + OccDiagVisibility(ownRoom)
                + " footRoom=" + SafeRoomName(footRoom) + " footVis=" + OccDiagVisibility(footRoom)
                + " top=[" + top + "]";
            if (line == occDiagLast) occDiagStable++;
            else
            {
                occDiagStable = 0;
                occDiagLast = line;
            }
            LogBoth("[occ-diag] " + line + " stable=" + occDiagStable);
        }

        private static void AppendOccDiagRoom(StringBuilder top, RoomHandler room, int black, int mapped)
        {
            if (top.Length > 0) top.Append(',');
            top.Append(SafeRoomName(room)).Append(':').Append(black).Append('/').Append(mapped)
                .Append('@').Append(OccDiagVisibility(room));
        }

        private static int OccDiagRoomCount(Dictionary<RoomHandler, int> counts, RoomHandler room)
        {
            int count;
            return room != null && counts != null && counts.TryGetValue(room, out count) ? count : 0;
        }

        /// <summary>
        /// Orders by black count descending, then mapped count descending, then base position x and
        /// y ascending; a missing room or area sorts as position (0,0).
        /// </summary>
        private static int CompareOccDiagRooms(OccDiagRoomStat a, OccDiagRoomStat b)
        {
            if (a.black != b.black) return b.black.CompareTo(a.black);
            if (a.mapped != b.mapped) return b.mapped.CompareTo(a.mapped);
            IntVector2 ap = a.room != null && a.room.area != null ? a.room.area.basePosition : new IntVector2();
            IntVector2 bp = b.room != null && b.room.area != null ? b.room.area.basePosition : new IntVector2();
            if (ap.x != bp.x) return ap.x.CompareTo(bp.x);
            return ap.y.CompareTo(bp.y);
        }

        /// <summary>
        /// Gives "-" for no room, and "(err)" if reading the visibility throws.
        /// </summary>
        private static string OccDiagVisibility(RoomHandler room)
        {
            if (room == null) return "-";
            try { return room.visibility.ToString(); }
            catch (Exception) { return "(err)"; }
        }

        // The scan result, including a miss, is cached per room; a miss is
        // rescanned after 10s, and the cache is cleared once it holds more
        // than 16 rooms.
        private RoomWater ResolveRoomWater(RoomHandler room)
        {
            if (NativeWaterHelperType == null || NativeWaterToggle == null)
            {
                if (!roomPresentationMissingLogged)
                {
                    roomPresentationMissingLogged = true;
                    LogBoth("[room-pres] this build has no MeduziWaterHelper (type=" +
                        (NativeWaterHelperType == null ? "missing" : "ok") + " toggle=" +
                        (NativeWaterToggle == null ? "missing" : "ok") +
                        "): room water keeps native behaviour.");
                }
                return null;
            }
            // Callers pass rooms with a non-null area, because TickRoomPresentation returns before
            // this when area is null.
            int key = NetworkRoomKey(room.area.basePosition);
            RoomWater cached;
            // A cached entry is used only if it belongs to the same RoomHandler object; a key now
            // mapped to a different RoomHandler is rescanned.
            if (roomWaterHelpers.TryGetValue(key, out cached) && cached != null && cached.room == room)
            {
                if (cached.helper != null) return cached;
                if (cached.scanned && Time.unscaledTime < cached.nextScanAt) return cached;
            }
            // Clears on the 17th entry and beyond, dropping found helpers as well as misses.
            if (roomWaterHelpers.Count > 16) roomWaterHelpers.Clear();
            roomPresentationScans++;
            // An existing entry for this room is reused but fully reset, so apply state from a
            // previous helper does not carry over.
            RoomWater entry = cached != null && cached.room == room ? cached : new RoomWater();
            entry.room = room;
            entry.helper = null;
            entry.owner = null;
            entry.found = "none";
            entry.roomFrom = "none";
            entry.applied = false;
            entry.appliedRefl = false;
            entry.helper = ScanForWaterHelper(room, entry);
            entry.scanned = true;
            entry.nextScanAt = Time.unscaledTime + 10f;
            roomWaterHelpers[key] = entry;
            return entry;
        }

        // Looks in the room's own hierarchy first, then under the room's
        // active enemies.
        private Component ScanForWaterHelper(RoomHandler room, RoomWater entry)
        {
            try
            {
                // Includes inactive children, and the first match wins.
                UnityEngine.Transform roomRoot = room.hierarchyParent;
                Component[] found;
                if (roomRoot != null)
                {
                    found = roomRoot.GetComponentsInChildren(NativeWaterHelperType, true);
                    if (found != null && found.Length > 0)
                    {
                        entry.found = "roomHierarchy";
                        return found[0];
                    }
                }
                List<AIActor> activeEnemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (activeEnemies != null)
                {
                    for (int i = 0; i < activeEnemies.Count; i++)
                    {
                        AIActor enemy = activeEnemies[i];
                        if (enemy == null) continue;
                        found = enemy.GetComponentsInChildren(NativeWaterHelperType, true);
                        if (found != null && found.Length > 0)
                        {
                            entry.owner = enemy;
                            entry.found = "actorChildren";
                            return found[0];
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception is recorded as the entry's source and treated as a miss, so it is
                // retried after the 10 second rescan delay.
                entry.found = "error:" + exception.GetType().Name;
            }
            return null;
        }

        // Applies the reflection setting to the helper only when it was not
        // applied yet, the setting changed, or the helper is no longer alive.
        private bool ReassertRoomWaterPresentation(RoomWater entry, bool reflections)
        {
            Component helper = entry.helper;
            // The room is adopted before the skip check, so a helper lacking a room gets one even
            // when no toggle is needed.
            AdoptRoomForHelper(entry);
            if (entry.applied && entry.appliedRefl == reflections && QuadAlive(helper)) return false;
            try
            {
                // Calls the helper's ToggleToState with the current realtime reflection option.
                NativeWaterToggle.Invoke(helper, new object[] { reflections });
                entry.applied = true;
                entry.appliedRefl = reflections;
                roomPresentationApplies++;
                return true;
            }
            catch (Exception exception)
            {
                // Clearing applied makes the next pass try again instead of treating the failed
                // value as in place.
                entry.applied = false;
                roomPresentationFailures++;
                LogBoth("[room-pres] re-assert failed: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        // When the helper's Start did not run, its m_parentRoom stays null.
        // Adopt the owning actor's room, then the parent actor's room, then
        // the room at the helper's position.
        private void AdoptRoomForHelper(RoomWater entry)
        {
            if (NativeWaterRoomField == null) return;
            // A helper whose room field is already set is left untouched.
            if (ReadWaterField(NativeWaterRoomField, entry.helper) as RoomHandler != null)
            {
                entry.roomFrom = "nativeStart";
                return;
            }
            RoomHandler adopted = null;
            string from = "none";
            try
            {
                if (entry.owner != null && entry.owner.ParentRoom != null)
                {
                    adopted = entry.owner.ParentRoom;
                    from = "ownerActor";
                }
                if (adopted == null)
                {
                    Transform parent = entry.helper.transform.parent;
                    AIActor parentActor = parent != null ? parent.GetComponent<AIActor>() : null;
                    if (parentActor != null && parentActor.ParentRoom != null)
                    {
                        adopted = parentActor.ParentRoom;
                        from = "parentActor";
                    }
                }
                if (adopted == null)
                {
                    RoomHandler posRoom = entry.helper.transform.position.GetAbsoluteRoom();
                    if (posRoom != null)
                    {
                        adopted = posRoom;
                        from = "position";
                    }
                }
                if (adopted != null)
                {
                    NativeWaterRoomField.SetValue(entry.helper, adopted);
                    LogBoth("[room-pres] helper had no room (its Start did not run): adopted " +
                        adopted.GetRoomName() + " via " + from);
                }
            }
            catch (Exception) { }
            // The source is recorded even if an exception cut the adoption short, and stays "none"
            // when nothing was adopted.
            entry.roomFrom = from;
        }
    }
}
