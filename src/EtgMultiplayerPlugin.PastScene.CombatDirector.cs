/*
 * Checks incoming packets' layouts by opcode and patches the game's past-scene controllers so
 * that, in a started session, a client peer does not run the scenes' combat direction.
 * TryValidatePacketShape sends each opcode to a wire helper, to an inline check of length, count
 * and revision, or to a fallback chosen by opcode range. Its return value says whether some
 * validator claimed the opcode, and the out flag carries the verdict. The hook installers register
 * Harmony transpilers, prefixes and postfixes. The rewritten coroutines and the TriggerBoss prefix
 * both ask PastDirectorOwnsCombat, while PastSceneField caches reflected fields in one shared
 * per-type table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Returns true when some check handled the opcode, with valid holding its verdict; false
        /// only comes back from a range fallback that does not recognise the opcode. Every listed
        /// case returns true even when valid ends up false, so callers must read valid rather than
        /// the return value to reject a packet.
        /// </summary>
        private static bool TryValidatePacketShape(byte[] data, int offset, int length, byte opcode, out bool valid)
        {
            valid = false;
            // Byte offset+6 is read as the entry count and offset+7 (so + 1) as the revision byte
            // that several cases compare against WireRevision.
            int so = offset + 6;
            int count = data[so];
            switch (opcode)
            {
                case 191:
                case 192:
                    valid = AuthoredAudioDeliveryWire.Validate(data, offset, length, WireRevision);
                    return true;
                case 44:
                    valid = StateFrameCoalesceWire.IsValidPacket(data, offset, length);
                    return true;
                case 193:
                    valid = ProjectileReflectionTransportWire.Validate(data, offset, length);
                    return true;
                case 1:
                {
                    RoomFootprint footprint;
                    valid = length == 96 && data[offset + 32] == WireRevision
                        && RoomFootprintWire.TryReadAt(data, offset, length, out footprint);
                    return true;
                }
                case 16:
                    valid = EnemySnapWire.IsCompleteRange(data, offset, length, WireRevision);
                    return true;
                case 19:
                    valid = IsCompleteEnemySpawn(data, offset, length);
                    return true;
                case 152:
                case 153:
                case 154:
                    valid = EtgMultiplayerHeartStorageWire.IsCompleteRange(data, offset, length, WireRevision);
                    return true;
                case 23:
                    valid = ProjectileDescriptorCatalog.ValidateCatalogShape(data, offset, length, WireRevision);
                    return true;
                case 201:
                    valid = PlayerImpactAudioWire.Validate(data, offset, length, WireRevision);
                    return true;
                case 78:
                    valid = GoopWire.ValidateChunkShape(data, offset, length, WireRevision);
                    return true;
                case 179:
                case 180:
                    valid = NpcTradeWire.CompleteRange(data, offset, length);
                    return true;
                case 148:
                case 149:
                    valid = PlayerStatsWire.ValidateRange(data, offset, length, opcode, WireRevision);
                    return true;
                // Variable-length list of up to 24 fixed 52-byte entries after a 12-byte header;
                // trailing bytes are allowed here. For example, count 3 needs a length of at least
                // 12 + 3 * 52 = 168.
                case 48:
                {
                    valid = length >= 12 && count <= 24
                        && length >= 12 + count * 52;
                    return true;
                }
                case 49:
                    valid = IsCompleteProjectileRemoveRange(data, offset, length);
                    return true;
                // Unlike 48 and 53, this layout must match exactly: count 2 requires length 12 + 2
                // * 104 = 224 and a matching revision byte.
                case 112:
                    valid = length >= 12 && count <= 12
                        && data[so + 1] == WireRevision
                        && length == 12 + count * 104;
                    return true;
                case 119:
                case 120:
                    valid = IsCompletePlayerShotPacket(data, opcode == 120, offset, length);
                    return true;
                case 52:
                    // A fixed 124-byte layout with no count or revision check.
                    valid = length == 124;
                    return true;
                case 53:
                    valid = length >= 12 && count <= 4
                        && length >= 12 + count * 104;
                    return true;
                case 116:
                    // Up to 128 eight-byte entries with an exact total length; count 10 requires
                    // 92 bytes.
                    valid = length >= 12 && count <= 128
                        && data[so + 1] == WireRevision
                        && length == 12 + count * 8;
                    return true;
                case 129:
                    valid = length == 24 && data[so + 1] == WireRevision;
                    return true;
                case 75:
                    valid = CoinBaselineWire.ValidateSlice(new PacketSlice(data, offset, length));
                    return true;
                case 76:
                    valid = GoopWire.ValidateDefinitionsShape(data, offset, length, WireRevision);
                    return true;
                case 28:
                    valid = PersonalCoinRules.IsValidSlice(data, offset, length, WireRevision);
                    return true;
                // At most four 268-byte records; count 4 requires exactly 1084 bytes.
                case 34:
                    valid = length >= 12 && count <= 4
                        && data[so + 1] == WireRevision
                        && length == 12 + count * 268;
                    return true;
                case 217:
                case 254:
                    // A bad size, a revision mismatch or a count above 1 still returns true,
                    // because the opcode is recognised, but valid stays false.
                    if (length != 24 || data[so + 1] != WireRevision || count > 1) return true;
                    // The payload needs a nonzero id at offset 8 and a finite brightness in 0 to 1
                    // at offset 12. Opcode 254 also needs a non-negative int at offset 16, while
                    // 217 ignores those bytes.
                    float brightness = BitConverter.ToSingle(data, offset + 12);
                    valid = BitConverter.ToUInt32(data, offset + 8) != 0u
                        && IsFinite(brightness) && brightness >= 0f && brightness <= 1f
                        && (opcode != 254 || BitConverter.ToInt32(data, offset + 16) >= 0);
                    return true;
                case 162:
                    valid = MapTeleportWire.IsRequestSlice(
                        new PacketSlice(data, offset, length), (byte)WireRevision);
                    return true;
                case 163:
                    valid = MapTeleportWire.IsVerdictSlice(
                        new PacketSlice(data, offset, length), (byte)WireRevision);
                    return true;
                case 226:
                case 227:
                case 228:
                    valid = GhostShotWire.ValidateShapeSlice(
                        new PacketSlice(data, offset, length), WireRevision);
                    return true;
                case 248:
                    valid = DrillRoomWire.Valid(data, offset, length, WireRevision);
                    return true;
                default:
                    // Opcodes not listed are tried against the simple-range table first, and only
                    // then against a world-range validator picked by numeric band.
                    if (TryValidateSimplePacketRange(data, offset, length, opcode, out valid))
                    {
                        return true;
                    }
                    // Bands: below 112 low, 112 to 159 mid, 176 to 191 B, 224 and up top, and
                    // everything left (160 to 175 and 192 to 223) high.
                    if (opcode < 112)
                    {
                        return TryValidateLowWorldRange(data, offset, length, opcode, out valid);
                    }
                    else if (opcode < 160)
                    {
                        return TryValidateMidWorldRange(data, offset, length, opcode, out valid);
                    }
                    else if (opcode >= 176 && opcode < 192)
                    {
                        return TryValidateBWorldRange(data, offset, length, opcode, out valid);
                    }
                    else if (opcode >= 224)
                    {
                        return TryValidateTopWorldRange(data, offset, length, opcode, out valid);
                    }
                    else
                    {
                        return TryValidateHighWorldRange(data, offset, length, opcode, out valid);
                    }
            }
        }

        /// <summary>
        /// Byte 8 is a payload length that must be at least 1, and the packet must hold that many
        /// bytes after it; a value of 5 needs length 14 or more.
        /// </summary>
        private static bool IsCompleteEnemySpawn(byte[] data, int offset, int length)
        {
            return length >= 9 && data[offset + 8] > 0 && length >= 9 + data[offset + 8];
        }

        /// <summary>
        /// A single-entry packet reads offset+7 as flags. Bit 0 selects the 44-byte form, and any
        /// of bits 3 to 5 (mask 8 + 16 + 32 = 56, since + binds tighter than &amp;) marks the words
        /// from 12 to 27 as present. A multi-entry packet instead needs revision 0.
        /// </summary>
        private static bool IsCompleteProjectileRemoveRange(byte[] data, int offset, int length)
        {
            int count = data[offset + 6];
            byte revision = data[offset + 7];
            if (count == 1)
            {
                // A bare 12-byte removal carries no trailing words and is only accepted with bit 0
                // clear.
                if (length == 12) return (revision & 1) == 0;
                if (length != 28 && length != 44) return false;
                if (length == 44 && (revision & 1) == 0) return false;
                // The 28-byte form must have bit 0 clear and at least one bit of mask 56 set,
                // otherwise its extra words would carry nothing.
                if (length == 28 && ((revision & 1) != 0 || (revision & 8 + 16 + 32) == 0))
                    return false;
                // Walks each 4-byte word from offset 12. When mask 56 is clear, which can only
                // happen in the 44-byte form, words 12 to 27 must be exactly zero and only words
                // 28 to 43 are read as floats. Every word read as a float must be finite.
                for (int o = 12; o < length; o += 4) {
                    if (o < 28 && (revision & 8 + 16 + 32) == 0) {
                        if (BitConverter.ToUInt32(data, offset + o) != 0u)
                            return false;
                        continue;
                    }
                    if (!IsFinite(BitConverter.ToSingle(data, offset + o)))
                        return false;
                }
                return true;
            }
            // For count 3, length must be 8 + 3 * 4 = 20. Count 0 passes only at length 8.
            return revision == 0 && length == 8 + count * 4;
        }

        /// <summary>
        /// Rewrites the coroutine bodies of the Convict and Guide past controllers and guards
        /// GuidePastController.TriggerBoss with a bool prefix, which skips the original whenever
        /// PastDirectorOwnsCombat returns false.
        /// </summary>
        private static void InstallPastCombatDirectorHooks(Harmony harmony)
        {
            MethodInfo originalTranspiler =
                AccessTools.Method(typeof(EtgMultiplayerPlugin), "PastCombatDirectorTranspiler");
            MethodInfo[] sceneCoroutines =
            {
                AccessTools.Method(typeof(ConvictPastController), "Start"),
                AccessTools.Method(typeof(ConvictPastController), "HandleBossStart"),
                AccessTools.Method(typeof(GuidePastController), "Start")
            };
            foreach (MethodInfo method in sceneCoroutines)
            {
                // Coroutines run through their enumerator's MoveNext, so the transpiler has to
                // patch that method and not the method that starts the coroutine.
                MethodInfo next = AccessTools.EnumeratorMoveNext(method);
                harmony.Patch(next, transpiler: new HarmonyMethod(originalTranspiler));
            }
            harmony.Patch(
                AccessTools.Method(typeof(GuidePastController), "TriggerBoss"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PastDirectorOwnsCombat"));
        }

        /// <summary>
        /// True when there is no plugin instance, no session has started, or this peer is not a
        /// client. So outside multiplayer and on the non-client side, the game's own combat logic
        /// runs unchanged.
        /// </summary>
        private static bool PastDirectorOwnsCombat()
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !plugin.IsClient;
        }

        /// <summary>
        /// Handed to the patched coroutines in place of the global health-haver list whenever this
        /// peer does not own combat.
        /// </summary>
        private static readonly List<HealthHaver> NoPastDirectorTargets;

        /// <summary>
        /// Both branches return a List&lt;HealthHaver&gt;, which lets a call to this method replace
        /// the static field load in IL without changing the stack shape.
        /// </summary>
        private static List<HealthHaver> PastDirectorTargets()
        {
            return PastDirectorOwnsCombat()
                ? StaticReferenceManager.AllHealthHavers
                : NoPastDirectorTargets;
        }

        /// <summary>
        /// Replaces every load of StaticReferenceManager.AllHealthHavers with a call to
        /// PastDirectorTargets. In Guide coroutines it also adds an early exit after the past
        /// fade-in call for peers that do not own combat.
        /// </summary>
        private static IEnumerable<CodeInstruction> PastCombatDirectorTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            FieldInfo allHealth = AccessTools.Field(typeof(StaticReferenceManager), "AllHealthHavers");
            // The patched MoveNext belongs to the coroutine's enumerator type, which is nested
            // inside the controller, so the outer declaring type decides whether this is a Guide
            // coroutine.
            MethodInfo guideFade = __originalMethod.DeclaringType.DeclaringType == typeof(GuidePastController)
                ? AccessTools.Method(typeof(Pixelator), "TriggerPastFadeIn")
                : null;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, allHealth))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "PastDirectorTargets");
                }
                yield return instruction;
                // The call is emitted first, so the fade-in still runs on every peer before the
                // guard below is checked.
                if (guideFade != null && instruction.Calls(guideFade))
                {
                    // If PastDirectorOwnsCombat is true, the code branches to the Nop and carries
                    // on with the original tail. Otherwise it pushes 0 and returns, so MoveNext
                    // reports false and the coroutine ends for the client.
                    Label nativeTail = generator.DefineLabel();
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), "PastDirectorOwnsCombat"));
                    yield return new CodeInstruction(OpCodes.Brtrue, nativeTail);
                    yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                    yield return new CodeInstruction(OpCodes.Ret);
                    // The label needs a real instruction to sit on, so a Nop is emitted in front
                    // of whatever instruction comes next in the original body.
                    CodeInstruction resume = new CodeInstruction(OpCodes.Nop);
                    resume.labels.Add(nativeTail);
                    yield return resume;
                }
            }
        }

        /// <summary>
        /// Two-level cache, keyed by declaring type and then by field name, that PastSceneField
        /// fills on demand.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, FieldInfo>>
            PastSceneFields;

        /// <summary>
        /// The inner dictionary for a type is created on its first request.
        /// </summary>
        private static FieldInfo PastSceneField(Type type, string name)
        {
            Dictionary<string, FieldInfo> fields;
            if (!PastSceneFields.TryGetValue(type, out fields))
            {
                PastSceneFields[type] = fields = new Dictionary<string, FieldInfo>();
            }
            FieldInfo field;
            if (!fields.TryGetValue(name, out field))
            {
                // Whatever AccessTools.Field returns, including a null for a name it cannot find,
                // is stored, so each type and name pair is looked up by reflection only once.
                fields[name] = field = AccessTools.Field(type, name);
            }
            return field;
        }

        /// <summary>
        /// Type names resolved at run time with AccessTools.TypeByName; each one must declare an
        /// OnBossDeath method for the death prefix to be attached.
        /// </summary>
        private static readonly string[] PastSceneDeathTypes =
        {
            "PilotPastController", "PastLabMarineController",
            "RobotPastController", "CoopBossDirector", "ConvictPastController",
            "TabletPastController", "GunslingerPastDirector",
            "GuidePastController", "BulletPastRoomController"
        };

        /// <summary>
        /// Installs the combat director hooks first, then attaches the past-scene prefixes and
        /// postfixes to controller, spawning, warp, text box, credits, fog and restart methods.
        /// </summary>
        private void InstallPastSceneHooks(Harmony harmony)
        {
            InstallPastCombatDirectorHooks(harmony);

            // Both helpers bind a named static hook on this class; a prefix goes in Harmony's
            // prefix slot and a postfix is passed by its named argument.
            Action<MethodBase, string> patchPrefix = (target, hook) =>
                harmony.Patch(target, new HarmonyMethod(typeof(EtgMultiplayerPlugin), hook));
            Action<MethodBase, string> patchPostfix = (target, hook) =>
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), hook));

            foreach (string typeName in PastSceneDeathTypes)
            {
                // The same prefix is shared by every controller listed in PastSceneDeathTypes.
                patchPrefix(AccessTools.Method(AccessTools.TypeByName(typeName), "OnBossDeath"), "PastSceneDeathPrefix");
            }
            patchPrefix(AccessTools.Method(typeof(PilotPastController), "Start"), "PastSceneStartPrefix");
            patchPrefix(AccessTools.Method(typeof(PastLabMarineController), "Start"), "PastSceneStartPrefix");
            patchPrefix(AccessTools.Method(typeof(RobotPastController), "Start"), "PastSceneRobotStartPrefix");

            Type[] directors =
            {
                typeof(PilotPastController), typeof(PastLabMarineController), typeof(RobotPastController)
            };
            foreach (Type director in directors)
            {
                // RobotPastController has its per-frame logic gated in LateUpdate, while the other
                // directors use Update.
                string tick = director == typeof(RobotPastController) ? "LateUpdate" : "Update";
                // PilotPastController gets no per-frame prefix, but OnBossKilled is gated for all
                // three directors.
                if (director != typeof(PilotPastController))
                {
                    patchPrefix(AccessTools.Method(director, tick), "PastSceneClientDirectorPrefix");
                }
                patchPrefix(AccessTools.Method(director, "OnBossKilled"), "PastSceneClientDirectorPrefix");
            }

            patchPrefix(AccessTools.Method(typeof(BulletPastRoomController), "Start"), "PastSceneBulletStartPrefix");
            patchPostfix(AccessTools.Method(typeof(BulletPastRoomController), "HandleRoomBCleared"),
                "PastSceneBulletRoomBClearedPostfix");
            patchPrefix(AccessTools.Method(typeof(BulletPastRoomController), "PitfallIntoGunonRoom"),
                "PastSceneBulletGunonPitfallPrefix");
            // These Bullet room steps share the client director prefix used for the other
            // directors' ticks.
            string[] bulletDirectorMethods = { "HandleAgunimDeath", "TriggerBulletmanEnding", "EnteredThroneDoorTrigger" };
            foreach (string methodName in bulletDirectorMethods)
            {
                patchPrefix(AccessTools.Method(typeof(BulletPastRoomController), methodName), "PastSceneClientDirectorPrefix");
            }
            patchPostfix(AccessTools.Method(typeof(BulletPastRoomController), "TriggerAgumimFloorBreak"),
                "PastSceneFloorBreakPostfix");

            patchPostfix(AccessTools.Method(typeof(BossFinalRogueLaserGun), "LateUpdate"), "PastSceneRogueBeamPostfix");
            patchPrefix(AccessTools.Method(typeof(ClockhairController), "Start"), "PastSceneClockStartPrefix");
            patchPostfix(AccessTools.Method(typeof(TerminatorPanelController), "Trigger"), "PastSceneTerminatorPostfix");

            // The SpawnVFX and SpawnDebris overloads are picked by exact parameter lists, so each
            // overload routes to the same postfix.
            patchPostfix(AccessTools.Method(typeof(SpawnManager), "SpawnVFX",
                new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }), "PastSceneSpawnPostfix");
            patchPostfix(AccessTools.Method(typeof(SpawnManager), "SpawnVFX",
                new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) }), "PastSceneSpawnPostfix");
            patchPostfix(AccessTools.Method(typeof(SpawnManager), "SpawnDebris",
                new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }), "PastSceneSpawnPostfix");
            patchPostfix(AccessTools.Method(typeof(GameActor), "PlayEffectOnActor",
                new[] { typeof(GameObject), typeof(Vector3), typeof(bool), typeof(bool), typeof(bool) }),
                "PastSceneActorEffectPostfix");

            // Only the three-argument Vector2 overload of WarpToPoint is patched.
            patchPostfix(AccessTools.Method(typeof(PlayerController), "WarpToPoint",
                new[] { typeof(Vector2), typeof(bool), typeof(bool) }), "PastSceneWarpPostfix");
            patchPostfix(AccessTools.Method(typeof(PlayerController), "DoSpinfallSpawn"), "PastSceneSpinfallPostfix");

            // ShowTextBox gets its own prefix, while both clear methods share
            // PastSceneClearTextPrefix.
            patchPrefix(AccessTools.Method(typeof(TextBoxManager), "ShowTextBox"), "PastSceneTextPrefix");
            patchPrefix(AccessTools.Method(typeof(TextBoxManager), "ClearTextBox"), "PastSceneClearTextPrefix");
            patchPrefix(AccessTools.Method(typeof(TextBoxManager), "ClearTextBoxImmediate"), "PastSceneClearTextPrefix");

            patchPrefix(AccessTools.Method(typeof(TimeTubeCreditsController), "HandleTimeTubeCredits"),
                "PastSceneCreditsPrefix");
            patchPostfix(AccessTools.Method(typeof(EndTimesNebulaController), "BecomeInactive"),
                "ArkSceneNebulaInactivePostfix");
            patchPostfix(AccessTools.Method(typeof(dfGUIManager), "AddPrefab", new[] { typeof(GameObject) }),
                "PastSceneCompletePanelPostfix");
            patchPrefix(AccessTools.Method(typeof(DimensionFogController), "Update"), "PastSceneFogUpdatePrefix");
            patchPostfix(AccessTools.Method(typeof(InfinilichIntroDoer), "ModifyWorld"), "PastSceneWorldPostfix");
            patchPostfix(AccessTools.Method(typeof(MegalichIntroDoer), "BlockPitTiles"), "PastScenePitTilesPostfix");

            // Priority 800 equals Harmony's Priority.First, so this prefix runs ahead of
            // QuickRestart prefixes that use default priority.
            harmony.Patch(
                AccessTools.Method(typeof(GameManager), "QuickRestart", new[] { typeof(QuickRestartOptions) }),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PastSceneRestartPrefix") { priority = 800 });
        }
    }
}
