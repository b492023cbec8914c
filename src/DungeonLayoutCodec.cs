/*
 * Turns an already generated dungeon into a bounded binary snapshot and rebuilds a DungeonData
 * from one. Encode writes, in a fixed order, a header, a bitmap of occupied grid cells, a catalog
 * of the room prototypes in use, the rooms with their reflected fields, the distinct runtime
 * exits, the links between rooms, and the entrance and exit. Every object reference is written as
 * an index into one of these lists, with -1 for null. HasHeader and ValidatePayload walk a payload
 * without creating game objects. Decode runs ValidatePayload first and only then DecodeCore, which
 * reads the same order back and finds each prototype by its key among loaded assets. Writer and
 * readers share the reflected field arrays, so their order is the wire order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    // Persistent codec for an already generated dungeon. Random generation is
    // never rerun.
    public static class DungeonLayoutCodec
    {
        /// <summary>
        /// These limits bound both the writer and the readers. For example, a 2048 by 2048 grid is
        /// exactly the MaxCells limit of 4194304. Version is the first int of every payload, and
        /// HasHeader compares it.
        /// </summary>
        private const int Version = 1, MaxRooms = 4096, MaxExits = 32768, MaxCells = 4194304;
        /// <summary>
        /// Encode refuses to return more than this many bytes, and HasHeader and ValidatePayload
        /// reject longer input.
        /// </summary>
        public const int MaxBytes = 700000;
        /// <summary>
        /// Includes non-public instance fields, so members such as m_roomVisualType can be found by
        /// name.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Caps the number of set bits in the grid bitmap and the length of each room's procedural
        /// cell list. Only ValidatePayload checks this cap.
        /// </summary>
        private const int MaxAllocatedCells = 262144;
        /// <summary>
        /// Each name list is split on single spaces, so every literal in it ends with a space
        /// before the next begins. The array order is the byte order used by Scalars and
        /// ValidatePayload, so changing a list changes the format. A name that does not resolve
        /// throws from SelectFields during static initialization, which fails the first use of the
        /// class.
        /// </summary>
        private static readonly FieldInfo[] AreaFields = SelectFields(typeof(CellArea),
            "basePosition dimensions weightedOverlapMovementVector variableBorderSizeX variableBorderSizeY " +
            "IsProceduralRoom PrototypeRoomName PrototypeRoomCategory PrototypeRoomNormalSubcategory " +
            "PrototypeRoomSpecialSubcategory PrototypeRoomBossSubcategory PrototypeLostWoodsRoom borderDistance");
        /// <summary>
        /// Written right after AreaFields for each room, and read back onto the new RoomHandler.
        /// </summary>
        private static readonly FieldInfo[] RoomFields = SelectFields(typeof(RoomHandler),
            "distanceFromEntrance IsLoopMember LoopIsUnidirectional LoopGuid opulence roomType " +
            "CanReceiveCaps ProceduralLockingType ShouldAttemptProceduralLock AttemptProceduralLockChance " +
            "IsOnCriticalPath DungeonWingID PrecludeTilemapDrawing DrawPrecludedCeilingTiles " +
            "ForcePreventChannels PreventMinimapUpdates OverrideVisibility PreventRevealEver " +
            "forceTeleportersActive CompletelyPreventLeaving PreventStandardRoomReward " +
            "m_roomVisualType ForcePitfallForFliers AdditionalRoomState");
        /// <summary>
        /// Written for each distinct runtime exit, after its prototype and exit indices.
        /// </summary>
        private static readonly FieldInfo[] ExitFields = SelectFields(typeof(RuntimeRoomExitData),
            "additionalExitLength jointedExit oneWayDoor isLockedDoor isCriticalPath isWarpWingStart forcedDoorType");
        /// <summary>
        /// Resolves each space-separated name to an instance field of the given type, keeping the
        /// input order. A doubled space would produce an empty name, which fails the lookup and
        /// throws.
        /// </summary>
        private static FieldInfo[] SelectFields(Type type, string names)
        {
            string[] wanted = names.Split(' ');
            FieldInfo[] result = new FieldInfo[wanted.Length];
            for (int i = 0; i < wanted.Length; i++) {
                result[i] = type.GetField(wanted[i], Fields);
                if (result[i] == null) throw new MissingFieldException(type.FullName, wanted[i]);
            }
            return result;
        }

        /// <summary>
        /// Null on either side gives false, so two null arrays are not equal. Otherwise the arrays
        /// must have the same length and identical bytes.
        /// </summary>
        public static bool EqualBytes(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++) {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Every format or content failure becomes an InvalidDataException with a common prefix.
        /// ValidatePayload catches it and returns its message as the failure text.
        /// </summary>
        static void Require(bool condition, string reason)
        {
            if (!condition) throw new InvalidDataException("Dungeon layout: " + reason);
        }
        /// <summary>
        /// Reads a non-nullable length that must lie in 0..max. A -1 is rejected here, unlike in
        /// Refs and Ref, where -1 means null.
        /// </summary>
        static int Count(BinaryReader r, int max)
        {
            int c = r.ReadInt32();
            Require(c >= 0 && c <= max, "invalid count " + c);
            return c;
        }
        /// <summary>
        /// The byte length is capped at MaxRooms, that is 4096 bytes. ReadBytes returns fewer bytes
        /// at the end of the stream, hence the explicit truncation check. The decoder is created to
        /// throw on invalid UTF-8 rather than replace the bad bytes.
        /// </summary>
        static string Text(BinaryReader r)
        {
            int n = Count(r, MaxRooms);
            byte[] bytes = r.ReadBytes(n);
            Require(bytes.Length == n, "truncated string");
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        /// <summary>
        /// Null is written as an empty string, so both decode as "". A value longer than 4096 UTF-8
        /// bytes aborts encoding, which keeps the writer within the limit the reader enforces.
        /// </summary>
        static void Text(BinaryWriter w, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            Require(bytes.Length <= MaxRooms, "long string");
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        /// <summary>
        /// Rejects NaN and both infinities, so any float taken from a payload is finite.
        /// </summary>
        static float Number(BinaryReader r)
        {
            float n = r.ReadSingle();
            Require(!float.IsNaN(n) && !float.IsInfinity(n), "nonfinite number");
            return n;
        }
        /// <summary>
        /// Each supported type has a fixed size: bool is 1 byte, enum or int is 4 bytes through
        /// Convert.ToInt32, float is 4, string is length-prefixed, Guid is 16, and IntVector2 and
        /// Vector2 are two 4-byte values. This must stay the mirror of ReadScalar. Any other field
        /// type stops encoding.
        /// </summary>
        static void Scalars(BinaryWriter w, object value, FieldInfo[] fields)
        {
            foreach (FieldInfo f in fields) {
                object o = f.GetValue(value);
                Type t = f.FieldType;
                if (t == typeof(bool)) w.Write((bool)o);
                else if (t.IsEnum || t == typeof(int)) w.Write(Convert.ToInt32(o));
                else if (t == typeof(float)) w.Write((float)o);
                else if (t == typeof(string)) Text(w, (string)o);
                else if (t == typeof(Guid)) w.Write(((Guid)o).ToByteArray());
                else if (t == typeof(IntVector2)) { var v = (IntVector2)o; w.Write(v.x); w.Write(v.y); }
                else if (t == typeof(Vector2)) { var v = (Vector2)o; w.Write(v.x); w.Write(v.y); }
                else throw new InvalidDataException("Unsupported layout scalar: " + f);
            }
        }
        /// <summary>
        /// Reads each field with ReadScalar in array order and stores the result by reflection onto
        /// the given object.
        /// </summary>
        static void Scalars(BinaryReader r, object value, FieldInfo[] fields)
        {
            foreach (FieldInfo f in fields) f.SetValue(value, ReadScalar(r, f.FieldType));
        }

        // Assets and runtime exits cannot be serialized. List identity is the
        // explicit, version-free catalog key.
        static int Ref<T>(List<T> list, T value) where T : class
        {
            // Null is encoded as -1. Any other value is its position in the list.
            if (value == null) return -1;
            int result = list.IndexOf(value);
            // A referenced object missing from the snapshot's own lists aborts encoding, so every
            // index written can be resolved on decode.
            Require(result >= 0, "reference outside snapshot: " + typeof(T).Name);
            return result;
        }
        /// <summary>
        /// Accepts -1 through Count-1. For example, with three rooms an index of 3 is rejected and
        /// -1 yields null.
        /// </summary>
        static T Ref<T>(BinaryReader r, List<T> list) where T : class
        {
            int i = r.ReadInt32();
            Require(i >= -1 && i < list.Count, "reference out of bounds");
            return i < 0 ? null : list[i];
        }
        /// <summary>
        /// A null list is written as a count of -1. Otherwise the count comes first, followed by
        /// one Ref index per element.
        /// </summary>
        static void Refs(BinaryWriter w, List<RoomHandler> all, List<RoomHandler> values)
        {
            w.Write(values == null ? -1 : values.Count);
            if (values != null) foreach (var v in values) w.Write(Ref(all, v));
        }
        /// <summary>
        /// Keeps null apart from empty: a count of -1 returns null, while 0 returns an empty list.
        /// Each element is a bounds-checked index, and the index -1 inserts a null element.
        /// </summary>
        static List<RoomHandler> Refs(BinaryReader r, List<RoomHandler> all)
        {
            int c = r.ReadInt32();
            Require(c >= -1 && c <= MaxRooms, "room reference count");
            if (c < 0) return null;
            var list = new List<RoomHandler>(c);
            for (int i = 0; i < c; i++) list.Add(Ref(r, all));
            return list;
        }

        /// <summary>
        /// The identity that links a snapshot to an asset across processes is the GUID, the name
        /// and the size, joined by newlines, for example "guid\nname\n12x8". DecodeCore splits it
        /// into three parts and uses the middle one to load from bundles. A null prototype gives
        /// "".
        /// </summary>
        static string PrototypeKey(PrototypeDungeonRoom room)
        {
            return room == null ? "" : room.GUID + "\n" + room.name + "\n" + room.Width + "x" + room.Height;
        }
        /// <summary>
        /// Collects the distinct prototypes in order of first appearance across the rooms. An
        /// entry's position is the catalog index written for each room and exit. Rooms without a
        /// prototype add nothing.
        /// </summary>
        static List<PrototypeDungeonRoom> Prototypes(DungeonData data)
        {
            var result = new List<PrototypeDungeonRoom>();
            foreach (var room in data.rooms)
                if (room.area.prototypeRoom != null && !result.Contains(room.area.prototypeRoom))
                    result.Add(room.area.prototypeRoom);
            return result;
        }

        /// <summary>
        /// The snapshot must be taken before scene assembly, which the per-room check enforces.
        /// epoch, floor, seed and scene form the header that HasHeader and ValidatePayload later
        /// compare against the caller's values.
        /// </summary>
        public static byte[] Encode(DungeonData data, uint epoch, int floor,
                                    int seed, string scene, string flow)
        {
            Require(data != null && data.rooms != null, "no generated data");
            Require(data.rooms.Count > 0 && data.rooms.Count <= MaxRooms, "room count");
            Require(data.Width > 0 && data.Height > 0 &&
                (long)data.Width * data.Height <= MaxCells, "grid size");
            var prototypes = Prototypes(data);
            // An exit-data object reached from more than one room is stored only once. This lets
            // linkedExit and each room's used exits become indices into this single list.
            var grouped = new List<RuntimeRoomExitData>();
            foreach (var room in data.rooms)
                foreach (var exit in room.area.instanceUsedExits) {
                    var value = room.area.exitToLocalDataMap[exit];
                    if (!grouped.Contains(value)) grouped.Add(value);
                }
            Require(grouped.Count <= MaxExits, "too many exits");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms)) {
                // HasHeader reads exactly these five values, through scene. The flow name follows
                // but is not part of the check.
                w.Write(Version);
                w.Write(epoch);
                w.Write(floor);
                w.Write(seed);
                Text(w, scene);
                Text(w, flow);
                w.Write(data.Width);
                w.Write(data.Height);
                // The bitmap is written column by column, one byte per 8 rows, with bit b meaning
                // row y+b. For example, a height of 10 gives two bytes per column, the second
                // using only bits 0 and 1; the unused bits stay zero, as ValidatePayload requires.
                // Only whether a cell exists is stored, and DecodeCore recreates every present
                // cell as a WALL.
                for (int x = 0; x < data.Width; x++)
                    for (int y = 0; y < data.Height; y += 8) {
                        byte bits = 0;
                        for (int b = 0; b < 8 && y + b < data.Height; b++)
                            if (data.cellData[x][y + b] != null) bits |= (byte)(1 << b);
                        w.Write(bits);
                    }
                // For each prototype: its key, then each exit's direction, type, group, door flag,
                // length, door name and cell positions. DecodeCore compares all of these against
                // the loaded asset except the length, which it assigns.
                w.Write(prototypes.Count);
                foreach (var p in prototypes) {
                    // Mirrored prototypes are refused here, and DecodeCore skips them when
                    // indexing loaded assets, so keys only ever name unmirrored assets.
                    Require(p.MirrorSource == null, "mirrored prototype requires explicit support");
                    Text(w, PrototypeKey(p));
                    w.Write(p.exitData.exits.Count);
                    foreach (var exit in p.exitData.exits) {
                        w.Write((int)exit.exitDirection);
                        w.Write((int)exit.exitType);
                        w.Write((int)exit.exitGroup);
                        w.Write(exit.containsDoor);
                        w.Write(exit.exitLength);
                        Text(w, exit.specifiedDoor == null ? "" : exit.specifiedDoor.name);
                        w.Write(exit.containedCells.Count);
                        foreach (var c in exit.containedCells) { w.Write(c.x); w.Write(c.y); }
                    }
                }
                w.Write(data.rooms.Count);
                foreach (var room in data.rooms) {
                    // These members must still be null, which ties the snapshot to the point
                    // before scene assembly fills them in.
                    Require(room.area.runtimePrototypeData == null &&
                        room.exitDefinitionsByExit == null && room.hierarchyParent == null,
                        "capture is after scene assembly");
                    // The catalog index of the room's prototype, or -1 when the room has none.
                    w.Write(Ref(prototypes, room.area.prototypeRoom));
                    Scalars(w, room.area, AreaFields);
                    Scalars(w, room, RoomFields);
                    // Uses -1 for a null list so that decode can restore null rather than an empty
                    // list.
                    w.Write(room.area.proceduralCells == null ? -1 : room.area.proceduralCells.Count);
                    if (room.area.proceduralCells != null)
                        foreach (var c in room.area.proceduralCells) { w.Write(c.x); w.Write(c.y); }
                    // A presence flag followed by the two endpoints as four floats, point1 then
                    // point2.
                    w.Write(room.flowActionLine != null);
                    if (room.flowActionLine != null) {
                        w.Write(room.flowActionLine.point1.x); w.Write(room.flowActionLine.point1.y);
                        w.Write(room.flowActionLine.point2.x); w.Write(room.flowActionLine.point2.y);
                    }
                    // Only a flag is stored for the door decoration. It is valid only when the
                    // decoration is the prototype's own doorTopDecorable, which decode attaches
                    // again.
                    Require(room.OptionalDoorTopDecorable == null ||
                        (room.area.prototypeRoom != null &&
                         room.OptionalDoorTopDecorable == room.area.prototypeRoom.doorTopDecorable),
                        "unknown door decoration");
                    w.Write(room.OptionalDoorTopDecorable != null);
                }
                // For each distinct exit: the index of its prototype, the exit's index within that
                // prototype, the ExitFields, and the index of its linked exit.
                w.Write(grouped.Count);
                foreach (var e in grouped) {
                    int portype = -1, porexit = -1;
                    // Takes the first prototype whose exit list contains the referenced exit. The
                    // pair of indices identifies the exit without storing the exit itself.
                    for (int i = 0; i < prototypes.Count; i++) {
                        int j = prototypes[i].exitData.exits.IndexOf(e.referencedExit);
                        if (j >= 0) { portype = i; porexit = j; break; }
                    }
                    // Fails when no catalog prototype owns the exit or when a warp-wing portal is
                    // already attached.
                    Require(portype >= 0 && e.warpWingPortal == null, "unknown or instantiated exit");
                    w.Write(portype);
                    w.Write(porexit);
                    Scalars(w, e, ExitFields);
                    w.Write(Ref(grouped, e.linkedExit));
                }
                // Links between rooms come in a second pass, so the reader has built every room
                // before it resolves room indices.
                foreach (var room in data.rooms) {
                    w.Write(Ref(data.rooms, room.parentRoom));
                    w.Write(Ref(data.rooms, room.injectionTarget));
                    w.Write(Ref(data.rooms, room.TargetPitfallRoom));
                    Refs(w, data.rooms, room.childRooms);
                    Refs(w, data.rooms, room.connectedRooms);
                    Refs(w, data.rooms, room.injectionFrameData);
                    Refs(w, data.rooms, room.DarkSoulsRoomResetDependencies);
                    // Each used exit is stored as its index into the grouped list plus the
                    // connected room's index. The prototype exit itself is rebuilt from the
                    // grouped entry's referencedExit.
                    w.Write(room.area.instanceUsedExits.Count);
                    foreach (var exit in room.area.instanceUsedExits) {
                        w.Write(Ref(grouped, room.area.exitToLocalDataMap[exit]));
                        w.Write(Ref(data.rooms, room.connectedRoomsByExit[exit]));
                    }
                }
                // Entrance and exit are the final two ints. The readers require both to be
                // non-null and nothing to follow.
                w.Write(Ref(data.rooms, data.Entrance));
                w.Write(Ref(data.rooms, data.Exit));
                w.Flush();
                // The size is known only after the whole snapshot is written, so an oversized
                // dungeon fails at the end.
                Require(ms.Length <= MaxBytes, "snapshot too large");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the version, epoch, floor, seed and scene, and stops at the first mismatch. A null
        /// or oversized array, a truncated stream or an invalid string all give false instead of
        /// throwing.
        /// </summary>
        public static bool HasHeader(byte[] bytes, uint epoch, int floor, int seed, string scene)
        {
            try {
                Require(bytes != null && bytes.Length <= MaxBytes, "payload size");
                using (var r = new BinaryReader(new MemoryStream(bytes, false))) {
                    return r.ReadInt32() == Version && r.ReadUInt32() == epoch &&
                           r.ReadInt32() == floor && r.ReadInt32() == seed && Text(r) == scene;
                }
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// The full payload is validated before any object is built. A failure throws
        /// InvalidDataException carrying ValidatePayload's reason, which is assigned through the
        /// out argument before Require reads it.
        /// </summary>
        public static DungeonData Decode(byte[] bytes, uint epoch, int floor,
                                         int seed, string scene, bool loadFlow)
        {
            string reason;
            Require(ValidatePayload(bytes, epoch, floor, seed, scene, out reason), reason);
            // Unity's global random state is restored in finally, so the random sequence after
            // this call matches the one before it, even when decoding throws.
            var random = UnityEngine.Random.state;
            try {
                return DecodeCore(bytes, loadFlow);
            } finally {
                UnityEngine.Random.state = random;
            }
        }

        static DungeonData DecodeCore(byte[] bytes, bool loadFlow)
        {
            // Reads in Encode's order. The header values were already compared during validation
            // and are skipped here.
            using (var r = new BinaryReader(new MemoryStream(bytes, false))) {
                r.ReadInt32(); r.ReadUInt32(); r.ReadInt32(); r.ReadInt32(); Text(r);
                string flow = Text(r);
                // The flow is loaded by name only when the caller asks for it and a name was
                // stored.
                if (loadFlow && !string.IsNullOrEmpty(flow)) FlowDatabase.GetOrLoadByName(flow);
                var bossManager = GameManager.Instance.BossManager;
                int width = Count(r, MaxCells), height = Count(r, MaxCells);
                Require(width > 0 && height > 0 && (long)width * height <= MaxCells, "grid size");
                var cells = new CellData[width][];
                for (int x = 0; x < width; x++) {
                    cells[x] = new CellData[height];
                    // Mirrors the bitmap writer: each set bit creates a WALL cell at (x, y+b), and
                    // every other entry stays null.
                    for (int y = 0; y < height;) {
                        byte bits = r.ReadByte();
                        for (int b = 0; b < 8 && y + b < height; b++) {
                            if ((bits & (1 << b)) == 0) continue;
                            cells[x][y + b] = new CellData(x, y + b, CellType.WALL);
                        }
                        y += 8;
                    }
                }
                // Indexes every loaded, unmirrored prototype by its key. When two assets share a
                // key, the first one found wins.
                var resources = new Dictionary<string, PrototypeDungeonRoom>();
                foreach (UnityEngine.Object o in UnityEngine.Resources.FindObjectsOfTypeAll(typeof(PrototypeDungeonRoom))) {
                    var p = (PrototypeDungeonRoom)o;
                    if (p.MirrorSource != null) continue;
                    string key = PrototypeKey(p);
                    if (!resources.ContainsKey(key)) resources.Add(key, p);
                }
                int prototypeCount = Count(r, MaxRooms);
                var all = new List<PrototypeDungeonRoom>();
                for (int i = 0; i < prototypeCount; i++) {
                    string key = Text(r);
                    PrototypeDungeonRoom p;
                    // When no loaded object matches, reads the private static LoadedBundles
                    // dictionary of ResourceManager and tries each non-scene bundle. It loads by
                    // the name part of the key and accepts a candidate only if its full key
                    // matches.
                    if (!resources.TryGetValue(key, out p)) {
                        string[] parts = key.Split('\n');
                        if (parts.Length == 3) {
                            var cached = (System.Collections.Generic.Dictionary<string, UnityEngine.AssetBundle>)
                                typeof(ResourceManager).GetField("LoadedBundles",
                                    BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                            foreach (var bundle in cached.Values) {
                                if (bundle == null || bundle.isStreamedSceneAssetBundle)
                                    continue;
                                var candidate = bundle.LoadAsset<PrototypeDungeonRoom>(parts[1]);
                                if (candidate != null && PrototypeKey(candidate) == key) { p = candidate; break; }
                            }
                        }
                    }
                    Require(p != null, "missing prototype " + key);
                    int exitCount = Count(r, MaxExits);
                    // The exit count must match, and each exit's direction, type, group, door
                    // flag, door name and cell positions must equal the asset's, or decoding
                    // aborts.
                    Require(p.exitData != null && p.exitData.exits.Count == exitCount, "prototype exits differ");
                    for (int e = 0; e < exitCount; e++) {
                        var source = p.exitData.exits[e];
                        Require(r.ReadInt32() == (int)source.exitDirection &&
                                r.ReadInt32() == (int)source.exitType &&
                                r.ReadInt32() == (int)source.exitGroup &&
                                r.ReadBoolean() == source.containsDoor, "prototype exit definition differs");
                        int exitLength = r.ReadInt32();
                        const int maxExitLength = 8192;
                        Require(exitLength >= 0 && exitLength <= maxExitLength, "exit length");
                        Require(Text(r) == (source.specifiedDoor == null ? "" : source.specifiedDoor.name), "exit door differs");
                        int cellCount = Count(r, MaxRooms);
                        Require(cellCount == source.containedCells.Count, "exit cells differ");
                        foreach (var c in source.containedCells)
                            Require(Number(r) == c.x && Number(r) == c.y, "exit position differs");
                        // exitLength is the one exit property not compared. It is written into the
                        // loaded prototype's exit object.
                        source.exitLength = exitLength;
                    }
                    all.Add(p);
                }
                int roomCount = Count(r, MaxRooms);
                Require(roomCount > 0, "empty room list");
                var rooms = new List<RoomHandler>(roomCount);
                for (int i = 0; i < roomCount; i++) {
                    // A null prototype is allowed for rooms that had none when encoded.
                    var prototype = Ref(r, all);
                    // Starts from a 1 by 1 area at the origin. The AreaFields read next overwrite
                    // basePosition, dimensions and the other listed fields.
                    var data = new CellArea(IntVector2.Zero, IntVector2.One, 0) { prototypeRoom = prototype };
                    Scalars(r, data, AreaFields);
                    // The check is strict. For example, with width 100, a base of 90 and a width
                    // of 10 sum to 100, which is not below 100, so the room is rejected.
                    Require(data.basePosition.x >= 0 && data.basePosition.y >= 0 &&
                            data.dimensions.x > 0 && data.dimensions.y > 0 &&
                            (long)data.basePosition.x + data.dimensions.x < width &&
                            (long)data.basePosition.y + data.dimensions.y < height, "room outside grid");
                    var room = new RoomHandler(data);
                    Scalars(r, room, RoomFields);
                    // Cells are relative to the room and may range from 0 to the room's dimensions
                    // inclusive. A count of -1 leaves the list unset.
                    int cellCount = r.ReadInt32();
                    Require(cellCount >= -1 && cellCount <= MaxCells, "procedural cells");
                    if (cellCount >= 0) {
                        data.proceduralCells = new List<IntVector2>(cellCount);
                        for (int c = 0; c < cellCount; c++) {
                            var cell = new IntVector2(r.ReadInt32(), r.ReadInt32());
                            Require(cell.x >= 0 && cell.y >= 0 && cell.x <= data.dimensions.x &&
                                    cell.y <= data.dimensions.y, "procedural cell outside room");
                            data.proceduralCells.Add(cell);
                        }
                    }
                    if (r.ReadBoolean())
                        room.flowActionLine = new FlowActionLine(new Vector2(Number(r), Number(r)), new Vector2(Number(r), Number(r)));
                    if (r.ReadBoolean()) {
                        Require(prototype != null && prototype.doorTopDecorable != null, "missing door decoration");
                        room.OptionalDoorTopDecorable = prototype.doorTopDecorable;
                    }
                    rooms.Add(room);
                }
                // Each exit is rebuilt from its prototype exit. Link targets are kept as ints
                // first because a link can point to an exit later in the list, and the next loop
                // resolves them once all exits exist.
                int exitTotal = Count(r, MaxExits);
                var grouped = new List<RuntimeRoomExitData>(exitTotal);
                var exitGroups = new int[exitTotal];
                for (int i = 0; i < exitTotal; i++) {
                    var proto = Ref(r, all);
                    Require(proto != null, "missing exit prototype");
                    var porExit = Ref(r, proto.exitData.exits);
                    Require(porExit != null, "missing exit");
                    var runtimeExit = new RuntimeRoomExitData(porExit);
                    Scalars(r, runtimeExit, ExitFields);
                    exitGroups[i] = r.ReadInt32();
                    Require(exitGroups[i] >= -1 && exitGroups[i] < exitTotal, "exit link");
                    grouped.Add(runtimeExit);
                }
                for (int i = 0; i < exitTotal; i++)
                    grouped[i].linkedExit = exitGroups[i] < 0 ? null : grouped[exitGroups[i]];
                // Reads the room links in the same order as Encode's second pass over the rooms.
                foreach (var room in rooms) {
                    room.parentRoom = Ref(r, rooms);
                    room.injectionTarget = Ref(r, rooms);
                    room.TargetPitfallRoom = Ref(r, rooms);
                    room.childRooms = Refs(r, rooms);
                    room.connectedRooms = Refs(r, rooms);
                    room.injectionFrameData = Refs(r, rooms);
                    room.DarkSoulsRoomResetDependencies = Refs(r, rooms);
                    Require(room.childRooms != null && room.connectedRooms != null, "null connectivity");
                    int usedCount = Count(r, MaxExits);
                    // Each used exit must belong to the room's own prototype and lead to a room
                    // already in connectedRooms. It is then registered in the room's three
                    // per-exit collections under the prototype exit.
                    for (int i = 0; i < usedCount; i++) {
                        var e = Ref(r, grouped);
                        var connected = Ref(r, rooms);
                        Require(e != null && connected != null && room.area.prototypeRoom != null &&
                                room.area.prototypeRoom.exitData.exits.Contains(e.referencedExit) &&
                                room.connectedRooms.Contains(connected), "invalid connection");
                        room.area.instanceUsedExits.Add(e.referencedExit);
                        room.area.exitToLocalDataMap.Add(e.referencedExit, e);
                        room.connectedRoomsByExit.Add(e.referencedExit, connected);
                    }
                }
                // The grid comes first, then the rooms go to InitializeCoreData, and only then are
                // the entrance and exit assigned.
                var result = new DungeonData(cells);
                result.InitializeCoreData(rooms);
                result.Entrance = Ref(r, rooms);
                result.Exit = Ref(r, rooms);
                Require(result.Entrance != null && result.Exit != null, "missing entrance/exit");
                // The whole stream must be consumed, so no bytes may follow the exit index.
                Require(r.BaseStream.Position == r.BaseStream.Length, "trailing data");
                // BossManager is intentionally touched above after flow loading.
                System.GC.KeepAlive(bossManager);
                return result;
            }
        }
        /// <summary>
        /// Accepts only 0 or 1, which is stricter than BinaryReader.ReadBoolean.
        /// </summary>
        static bool Boolean(BinaryReader r)
        {
            byte value = r.ReadByte();
            Require(value <= 1, "boolean");
            return value != 0;
        }
        /// <summary>
        /// Checks that at least count times size bytes remain before a loop or allocation. For
        /// example, 1000 cells of 8 bytes need 8000 bytes. This is a lower bound, since strings may
        /// be longer than their length prefix alone.
        /// </summary>
        static void Remaining(BinaryReader r, long count, int size)
        {
            Require(count >= 0 && count * size <= r.BaseStream.Length - r.BaseStream.Position,
                    "truncated collection");
        }
        /// <summary>
        /// The index must be below count. -1 is also accepted unless nullable is false.
        /// </summary>
        static int Index(BinaryReader r, int count, bool nullable = true)
        {
            int value = r.ReadInt32();
            Require(value >= (nullable ? -1 : 0) && value < count, "reference out of bounds");
            return value;
        }
        /// <summary>
        /// The reader side of Scalars, with the same sizes per type. An enum value must be a
        /// defined member unless the enum has the Flags attribute.
        /// </summary>
        static object ReadScalar(BinaryReader r, Type t)
        {
            if (t == typeof(bool)) return Boolean(r);
            if (t.IsEnum) {
                int v = r.ReadInt32();
                Require(t.IsDefined(typeof(FlagsAttribute), false) || Enum.IsDefined(t, v), "unknown enum");
                return Enum.ToObject(t, v);
            }
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(float)) return Number(r);
            if (t == typeof(string)) return Text(r);
            if (t == typeof(Guid)) { Remaining(r, 16, 1); return new Guid(r.ReadBytes(16)); }
            if (t == typeof(IntVector2)) return new IntVector2(r.ReadInt32(), r.ReadInt32());
            if (t == typeof(Vector2)) return new Vector2(Number(r), Number(r));
            throw new InvalidDataException("Unsupported layout scalar: " + t);
        }
        /// <summary>
        /// Walks the whole payload in Encode's order and checks counts, ranges, indices, padding
        /// and minimum sizes, without creating game objects or touching assets. Comparing
        /// prototypes against assets and checking that a connection is in connectedRooms are left
        /// to DecodeCore. Any exception becomes false, with its message in failure.
        /// </summary>
        public static bool ValidatePayload(byte[] bytes, uint epoch, int floor, int seed,
                                           string scene, out string failure)
        {
            failure = null;
            try {
                Require(HasHeader(bytes, epoch, floor, seed, scene), "wrong version, session, floor, seed or scene");
                using (var r = new BinaryReader(new MemoryStream(bytes, false))) {
                    r.ReadInt32(); r.ReadUInt32(); r.ReadInt32(); r.ReadInt32(); Text(r); Text(r);
                    int width = Count(r, MaxCells), height = Count(r, MaxCells);
                    Require(width > 0 && height > 0 && (long)width * height <= MaxCells, "grid size");
                    // The bitmap takes width times ceil(height/8) bytes. For example, width 3 and
                    // height 10 need 3 times 2, that is 6 bytes.
                    Remaining(r, (long)width * ((height + 7) / 8), 1);
                    int allocated = 0;
                    for (int x = 0; x < width; x++)
                        for (int y = 0; y < height; y += 8) {
                            int bits = r.ReadByte(), count8 = Math.Min(8, height - y);
                            // Bits above the column's remaining rows must be zero. With height 10,
                            // the second byte covers 2 rows, so bits shifted right by 2 must equal
                            // 0.
                            Require((bits >> count8) == 0, "nonzero bitmap padding");
                            for (int b = 0; b < count8; b++)
                                allocated += (bits >> b) & 1;
                        }
                    // At least one cell must exist, and no more than MaxAllocatedCells may be set.
                    Require(allocated > 0 && allocated <= MaxAllocatedCells,
                            "allocated cell budget");
                    int prototypeCount = Count(r, MaxRooms);
                    // Each prototype needs at least 8 bytes: a string length prefix and an exit
                    // count.
                    Remaining(r, prototypeCount, 4 + 4);
                    var exitCounts = new int[prototypeCount];
                    int exitTotal = 0;
                    var protoKeys = new HashSet<string>(StringComparer.Ordinal);
                    for (int p = 0; p < prototypeCount; p++) {
                        string key = Text(r);
                        // Keys must be non-empty and unique under ordinal comparison, so each
                        // catalog entry resolves to exactly one asset.
                        Require(!string.IsNullOrEmpty(key) && protoKeys.Add(key), "ambiguous prototype identity");
                        int count = exitCounts[p] = Count(r, MaxExits);
                        exitTotal += count;
                        // The running total of exits across all prototypes is capped, not just
                        // each prototype's own count.
                        Require(exitTotal <= MaxExits, "prototype exit budget");
                        // The minimum per exit is 25 bytes: three ints, one bool, the length, the
                        // door-name prefix and the cell count.
                        Remaining(r, count, 4 * 3 + 1 + 4 + 4 + 4);
                        for (int e = 0; e < count; e++) {
                            r.ReadInt32(); r.ReadInt32(); r.ReadInt32(); Boolean(r);
                            int specifiedLength = r.ReadInt32();
                            const int maxExitLength = 8192;
                            Require(specifiedLength >= 0 && specifiedLength <= maxExitLength,
                                    "exit length");
                            Text(r);
                            int cells = Count(r, MaxRooms);
                            Remaining(r, cells, 8);
                            for (int c = 0; c < cells; c++) { Number(r); Number(r); }
                        }
                    }
                    int roomCount = Count(r, MaxRooms);
                    Require(roomCount > 0, "empty room list");
                    // 32 bytes is the lower bound per room that this check assumes before the
                    // per-room loop.
                    Remaining(r, roomCount, 32);
                    for (int i = 0; i < roomCount; i++) {
                        Index(r, prototypeCount);
                        IntVector2 roomBase = IntVector2.Zero, roomDimensions = IntVector2.Zero;
                        // The area fields are read generically, but basePosition and dimensions
                        // are kept so the room can be checked against the grid as DecodeCore does.
                        foreach (FieldInfo field in AreaFields) {
                            object value = ReadScalar(r, field.FieldType);
                            if (field.Name == "basePosition") roomBase = (IntVector2)value;
                            if (field.Name == "dimensions") roomDimensions = (IntVector2)value;
                        }
                        Require(roomBase.x >= 0 && roomBase.y >= 0 &&
                                roomDimensions.x > 0 && roomDimensions.y > 0 &&
                                (long)roomBase.x + roomDimensions.x < width &&
                                (long)roomBase.y + roomDimensions.y < height, "room outside grid");
                        foreach (FieldInfo field in RoomFields) ReadScalar(r, field.FieldType);
                        int cellCount = r.ReadInt32();
                        // The validator caps procedural cells at MaxAllocatedCells, which is
                        // tighter than DecodeCore's MaxCells.
                        Require(cellCount >= -1 && cellCount <= MaxAllocatedCells, "procedural cell budget");
                        Remaining(r, Math.Max(0, cellCount), 8);
                        for (int c = 0; c < cellCount; c++) {
                            int cellX = r.ReadInt32(), cellY = r.ReadInt32();
                            Require(cellX >= 0 && cellY >= 0 && cellX <= roomDimensions.x && cellY <= roomDimensions.y,
                                    "procedural cell outside room");
                        }
                        // An optional flow line of four floats, then the door-decoration flag.
                        if (Boolean(r)) { Number(r); Number(r); Number(r); Number(r); }
                        Boolean(r);
                    }
                    int exitCount = Count(r, MaxExits);
                    Remaining(r, exitCount, 4 + 4 + 4);
                    for (int i = 0; i < exitCount; i++) {
                        // The prototype index may not be -1, and the exit index must fall within
                        // that prototype's recorded exit count.
                        int type = Index(r, prototypeCount, false), exit = Index(r, exitCounts[type], false);
                        foreach (FieldInfo field in ExitFields) ReadScalar(r, field.FieldType);
                        // The linked-exit index, where -1 means unlinked.
                        Index(r, exitCount);
                    }
                    const int exitBytes = 4 + 4;
                    // Three single room references, then four lists. The first two lists,
                    // childRooms and connectedRooms, may not be null.
                    for (int i = 0; i < roomCount; i++) {
                        Index(r, roomCount); Index(r, roomCount); Index(r, roomCount);
                        for (int f = 0; f < 4; f++) {
                            int count = r.ReadInt32();
                            Require(count >= (f < 2 ? 0 : -1) && count <= MaxRooms, "room reference count");
                            Remaining(r, Math.Max(0, count), 4);
                            for (int j = 0; j < count; j++) Index(r, roomCount);
                        }
                        int usedCount = Count(r, MaxExits);
                        Remaining(r, usedCount, exitBytes);
                        var used = new HashSet<int>();
                        for (int j = 0; j < usedCount; j++) {
                            // Each exit index must be non-null and appear only once per room. The
                            // connected room must also be non-null.
                            Require(used.Add(Index(r, exitCount, false)), "duplicate room exit");
                            Index(r, roomCount, false);
                        }
                    }
                    // Entrance and exit must both name a room.
                    Index(r, roomCount, false); Index(r, roomCount, false);
                    Require(r.BaseStream.Position == r.BaseStream.Length, "trailing data");
                }
                return true;
            } catch (Exception e) { failure = e.Message; return false; }
        }
    }
}
