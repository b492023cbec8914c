/*
 * Nested helper types for the plugin. NativeGenerationStep wraps a native generation enumerator
 * and forwards each call to an inner enumerator. While it is still bound to the session, floor and
 * trace serial it started under, it records progress and writes rate-limited samples to the
 * plugin's file log. The static scope classes are prefix, postfix and finalizer hooks; they save a
 * plugin depth counter or flag on entry and restore or unwind it on exit, even when the patched
 * method throws. The remaining types are value keys, a fingerprint mixer, budget arithmetic, a
 * revival iterator and plain state holders for ghosts, goop, bosses, guns, Gun Soul recovery and
 * hearts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private sealed partial class NativeGenerationStep : IEnumerator, IDisposable
        {
            /// <summary>
            /// Snapshots the owner's trace serial, session epoch and floor so Active can later tell
            /// whether this wrapper still belongs to the current generation. The instance id is the
            /// serial plus one more than the number of steps already recorded. For example, serial
            /// 3 with two steps already recorded gives "3.3". The id stays unique only if this step
            /// is added to nativeGenerationSteps after it is built.
            /// </summary>
            public NativeGenerationStep(EtgMultiplayerPlugin owner, IEnumerator inner, IEnumerator native, string stage) {
                this.owner = owner;
                this.inner = inner;
                this.native = native;
                serial = owner.nativeGenerationTraceSerial;
                epoch = owner.sessionEpoch;
                floor = owner.NativeGenerationFloor;
                record = new NativeGenerationRecord(native) {
                    stage = stage, epoch = epoch, floor = floor,
                    instance = serial + "." + (owner.nativeGenerationSteps.Count + 1)
                };
                // Real time, not scaled game time, is the baseline for the elapsed figure in each
                // log line. Pausing or slowing the game therefore does not distort it.
                started = Time.realtimeSinceStartup;
            }
            /// <summary>
            /// True only while a session is running and the epoch, floor and trace serial still
            /// match the constructor's snapshot. Once any of them changes, Observe and
            /// ObserveStepTime become no-ops. A leftover step from an earlier floor or session then
            /// cannot overwrite the record or spend the shared log budget.
            /// </summary>
            public bool Active {
                get {
                    return owner.sessionStarted && owner.sessionEpoch == epoch && owner.NativeGenerationFloor == floor &&
                        owner.nativeGenerationTraceSerial == serial;
                }
            }
            /// <summary>
            /// Delegates to the record, which reads the position from the native enumerator rather
            /// than from the inner one.
            /// </summary>
            public string ProgramCounter() { return record.ProgramCounter(native); }
            /// <summary>
            /// Status is written on every active call, but a full sample and log line are taken
            /// only within budget. Errors are capped at 8 and normal lines at 64, counted on the
            /// owner and so shared by every step. Normal lines are also spaced at least 5 seconds
            /// apart unless force is set. Force skips only the time gate, never the 64-line cap.
            /// Any exception while sampling or writing is swallowed, so tracing never alters the
            /// outcome of generation.
            /// </summary>
            public void Observe(string state, Exception error, bool force) {
                if (!Active) return;
                record.status = state;
                try {
                    float now = Time.realtimeSinceStartup;
                    if (error != null) {
                        // Once 8 errors have been logged, later faults still update status but
                        // leave pc, sampleAt and sampleStatus at their last values.
                        if (owner.nativeGenerationTraceErrors >= 8) return;
                        owner.nativeGenerationTraceErrors++;
                    } else {
                        // Example: with nextLog at 12.0, an unforced call at 10.0 returns early,
                        // while a forced call at 10.0 goes ahead unless 64 lines were already
                        // written.
                        if ((!force && now < nextLog) || owner.nativeGenerationTraceLines >= 64) return;
                        owner.nativeGenerationTraceLines++;
                    }
                    // Error entries also push the next unforced sample 5 seconds out. A burst of
                    // faults therefore delays routine progress lines.
                    nextLog = now + 5f;
                    record.pc = ProgramCounter();
                    record.sampleAt = now;
                    record.sampleStatus = state;
                    // The sample fields above are updated even when no file log is open. The
                    // record stays current without logging.
                    if (owner.fileLog == null) return;
                    // The timestamp uses local wall-clock time and the current culture's
                    // formatting. The elapsed value uses the invariant culture so the decimal
                    // separator is always a dot.
                    owner.fileLog.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " FLOOR-NATIVE-STAGE floor=" + floor +
                        " epoch=" + epoch + " stage=" + record.stage + " status=" + record.status + " moves=" + record.moves +
                        " pc=" + record.pc + " instance=" + record.instance +
                        " elapsed=" + (now - started).ToString("0.000", CultureInfo.InvariantCulture) +
                        " iterator=" + native.GetType().FullName);
                    if (error != null) {
                        string text = error.ToString();
                        // Long exception texts are cut to their first 4096 characters to bound
                        // each log entry.
                        owner.fileLog.WriteLine(text.Length <= 4096 ? text : text.Substring(0, 4096));
                    }
                    owner.fileLog.Flush();
                } catch (Exception) {
                }
            }
            /// <summary>
            /// Forwards to the inner enumerator. A throw is logged as a forced current-fault and
            /// then rethrown unchanged, so callers see the original exception and stack.
            /// </summary>
            public object Current {
                get {
                    try {
                        return inner.Current;
                    } catch (Exception e) {
                        Observe("current-fault", e, true);
                        throw;
                    }
                }
            }
            /// <summary>
            /// Stamps the time of the latest step activity. It runs only while Active and swallows
            /// any failure.
            /// </summary>
            private void ObserveStepTime() {
                if (!Active) return;
                try {
                    record.lastStepAt = Time.realtimeSinceStartup;
                } catch (Exception) {
                }
            }
            /// <summary>
            /// Moves are counted only while Active. When the wrapper is stale, the count stays put
            /// and every Observe call returns early. The first counted move forces a "running"
            /// line, and completion forces a "completed" line. Ordinary yields are time-gated, so a
            /// long generation logs roughly every 5 seconds. The finally block stamps lastStepAt
            /// again after the inner step, so it marks the end of the step even when the step
            /// throws.
            /// </summary>
            public bool MoveNext() {
                if (Active) record.moves++;
                ObserveStepTime();
                // Forcing only when moves equals 1 logs the start of generation once, rather than
                // on every step.
                Observe("running", null, record.moves == 1L);
                try {
                    bool moved = inner.MoveNext();
                    Observe(moved ? "yielded" : "completed", null, !moved);
                    return moved;
                } catch (Exception e) {
                    // The fault is logged with its exception text and rethrown, so generation
                    // still fails exactly as it would without the wrapper.
                    Observe("move-fault", e, true);
                    throw;
                } finally {
                    ObserveStepTime();
                }
            }
            /// <summary>
            /// Reset goes to the inner enumerator; a successful reset is logged as forced. A
            /// throwing one is logged as reset-fault and rethrown.
            /// </summary>
            public void Reset() {
                try {
                    inner.Reset();
                    Observe("reset", null, true);
                } catch (Exception e) {
                    Observe("reset-fault", e, true);
                    throw;
                }
            }
            /// <summary>
            /// Disposes the inner enumerator when it supports IDisposable. A "disposed" line is
            /// forced only if the last status was neither "completed" nor a fault. A run abandoned
            /// midway is then visible in the log, while normal ends and faults keep their own final
            /// status. A throw during disposal is logged as dispose-fault and rethrown.
            /// </summary>
            public void Dispose() {
                try {
                    IDisposable disposable = inner as IDisposable;
                    if (disposable != null) disposable.Dispose();
                    if (record.status != "completed" && !record.status.EndsWith("-fault")) Observe("disposed", null, true);
                } catch (Exception e) {
                    Observe("dispose-fault", e, true);
                    throw;
                }
            }
        }

        private sealed class GhostCorpseView
        {
            public Guid identity;
            public int deaths, floor, slot;
            public GameObject corpse, marker;
            public tk2dBaseSprite sprite;
            public Dungeonator.RoomHandler room;
            public Vector2 anchor;
            public bool hasDeathFrame;
        }
        private sealed class GhostShot
        {
            public GhostShotFrame frame;
            public Guid identity;
            public int floor;
            public GameObject view;
            public tk2dBaseSprite sprite;
            public Material material;
            public SpeculativeRigidbody body;
            public Vector2 velocity;
            public uint sampleSequence;
        }
        private sealed class GhostShotEmitter
        {
            public Guid identity;
            public int episode;
            public uint requestSequence;
        }

        private sealed class GoopOp {
            public byte op; public ushort definitionIndex; public ulong opId; public uint tick; public uint sourceCauseId;
            public bool suppressSplashes; public float ax, ay, bx, by, cx, recordedAt, lifespanSeconds;
        }

        /// <summary>
        /// Two keys are equal only when both the name (ordinal string equality) and the content
        /// value match. A null name hashes as 0, so it is a usable key that equals only another
        /// null-named key with the same content.
        /// </summary>
        private struct GoopDefinitionKey : IEquatable<GoopDefinitionKey> {
            public readonly string Name; public readonly ulong Content;
            public GoopDefinitionKey(string name, ulong content) { Name = name; Content = content; }
            public bool Equals(GoopDefinitionKey other) { return string.Equals(Name, other.Name) && Content == other.Content; }
            public override bool Equals(object value) { return value is GoopDefinitionKey && Equals((GoopDefinitionKey)value); }
            /// <summary>
            /// The hash XORs the name and content hashes. Equal keys always hash alike; unequal
            /// keys may still collide.
            /// </summary>
            public override int GetHashCode() { return (Name == null ? 0 : Name.GetHashCode()) ^ Content.GetHashCode(); }
        }

        /// <summary>
        /// Each Add folds one value into Value through MixBits. A bool folds in as 1 or 0. An int
        /// is reinterpreted without overflow checking, so -1 folds in as 0xFFFFFFFF. A float folds
        /// in through the Bits of a GoopFloatBits value rather than by any numeric conversion.
        /// </summary>
        private struct GoopFingerprintMixer {
            public uint Value;
            public GoopFingerprintMixer(uint value) { Value = value; }
            public void Add(float value) { GoopFloatBits bits = default; bits.Value = value; Value = MixBits(Value, bits.Bits); }
            public void Add(bool value) { Value = MixBits(Value, value ? 1U : 0U); }
            public void Add(int value) { Value = MixBits(Value, unchecked((uint)value)); }
        }

        /// <summary>
        /// The prefix records goopPrimitiveDepth before GoopPrimitivePrefix runs. The finalizer
        /// writes that saved value back whether the patched method returned or threw. The counter
        /// therefore returns to its entry value on every exit, and returning __exception leaves any
        /// exception as it was. If no plugin instance existed at entry, the saved state is null and
        /// nothing is restored.
        /// </summary>
        private static class GoopPrimitiveScope {
            public static void Prefix(out int? __state) {
                EtgMultiplayerPlugin plugin = Instance;
                __state = plugin == null ? (int?)null : plugin.goopPrimitiveDepth;
                GoopPrimitivePrefix();
            }
            public static Exception Finalizer(int? __state, Exception __exception) {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null && __state.HasValue) plugin.goopPrimitiveDepth = __state.Value;
                return __exception;
            }
        }

        /// <summary>
        /// CirclePrefix and LinePrefix both save goopTransformDepth before their handlers run, and
        /// share one finalizer that restores it. CirclePrefix also passes the manager, the patched
        /// method's first two arguments and the original method to its handler.
        /// </summary>
        private static class GoopTransformScope {
            public static void CirclePrefix(DeadlyDeadlyGoopManager __instance, Vector2 __0, float __1, MethodBase __originalMethod, out int? __state) {
                EtgMultiplayerPlugin plugin = Instance;
                __state = plugin == null ? (int?)null : plugin.goopTransformDepth;
                GoopTransformCirclePrefix(__instance, __0, __1, __originalMethod);
            }
            public static void LinePrefix(out int? __state) {
                EtgMultiplayerPlugin plugin = Instance;
                __state = plugin == null ? (int?)null : plugin.goopTransformDepth;
                GoopTransformPrefix();
            }
            public static Exception Finalizer(int? __state, Exception __exception) {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null && __state.HasValue) plugin.goopTransformDepth = __state.Value;
                return __exception;
            }
        }

        /// <summary>
        /// The hash combines the three fields as ((managerId * 397) ^ x) * 397 ^ y. Multiplication
        /// binds tighter than XOR, and overflow wraps in the default unchecked context. Example:
        /// manager 1, cell (2, 3) gives 397 ^ 2 = 399, then 399 * 397 = 158403, then 158403 ^ 3 =
        /// 158400.
        /// </summary>
        private struct GoopCellRefreshKey : IEquatable<GoopCellRefreshKey> {
            public int managerId, x, y;
            public bool Equals(GoopCellRefreshKey other) { return managerId == other.managerId && x == other.x && y == other.y; }
            public override int GetHashCode() { return ((managerId * 397) ^ x) * 397 ^ y; }
        }

        /// <summary>
        /// Unlike the other scopes, this one saves no counter value. It relies on the observation's
        /// entered flag to unwind goopAddPositionDepth once.
        /// </summary>
        private static class GoopAddPositionScope {
            public static void Prefix(DeadlyDeadlyGoopManager __instance, out GoopAddObservation __state) {
                GoopAddPositionPrefix(__instance, out __state);
            }
            /// <summary>
            /// The postfix copies the observation for the handler, then clears entered on the
            /// shared state. After a normal return the finalizer sees entered as false and does not
            /// decrement the depth again.
            /// </summary>
            public static void Postfix(DeadlyDeadlyGoopManager __instance, IntVector2 __0, float __1, bool __2, int __3, int __4, ref GoopAddObservation __state) {
                GoopAddObservation observation = __state;
                __state.entered = false;
                GoopAddPositionPostfix(__instance, __0, __1, __2, __3, __4, observation);
            }
            /// <summary>
            /// This branch runs only when the postfix did not, which is the throwing path. It
            /// decrements the depth once, and never below zero. When hosting, it also keeps the
            /// partial observation in goopAddObservation.
            /// </summary>
            public static Exception Finalizer(GoopAddObservation __state, Exception __exception) {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null && __state.entered && plugin.goopAddPositionDepth > 0) {
                    if (plugin.hosting) plugin.goopAddObservation = __state;
                    plugin.goopAddPositionDepth--;
                }
                return __exception;
            }
        }

        /// <summary>
        /// The prefix saves goopForceClearDepth before GoopForceClearPrefix runs, and the postfix
        /// passes the same cell to GoopForceClearPostfix.
        /// </summary>
        private static class GoopForceClearScope {
            public static void Prefix(IntVector2 __0, out int? __state) {
                EtgMultiplayerPlugin plugin = Instance;
                __state = plugin == null ? (int?)null : plugin.goopForceClearDepth;
                GoopForceClearPrefix(__0);
            }
            public static void Postfix(IntVector2 __0) { GoopForceClearPostfix(__0); }
            /// <summary>
            /// Restores the saved depth on every exit. When the saved depth was 0, this was the
            /// outermost force-clear, so goopForceClearPublishable is also reset. That way the flag
            /// never outlives the outermost call, even after an exception.
            /// </summary>
            public static Exception Finalizer(int? __state, Exception __exception) {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null && __state.HasValue) {
                    plugin.goopForceClearDepth = __state.Value;
                    if (__state.Value == 0) plugin.goopForceClearPublishable = false;
                }
                return __exception;
            }
        }

        private sealed class GoopBaselineChunk
        {
            public int chunkX, chunkY, roomId, cellCount; public uint revision;
            public ushort partCount;
            public byte[][] partBytes;
            public List<GoopCellRecord>[] partCells;
            public bool[] received;
            public uint[] partHashes;
            public bool decoded;
            public List<GoopCellRecord> cells;
        }

        /// <summary>
        /// Pure arithmetic for the goop baseline budget and installation checks, with no state.
        /// </summary>
        private static class GoopBaselineBudgetMath
        {
            /// <summary>
            /// The soft limit counts as reached at exactly softMs, while the hard limit needs
            /// elapsed strictly above hardMs. At elapsed equal to both, only the soft check is
            /// true.
            /// </summary>
            internal static bool SoftBudgetReached(float elapsedMs, float softMs) { return elapsedMs >= softMs; }
            internal static bool HardBudgetReached(float elapsedMs, float hardMs) { return elapsedMs > hardMs; }
            /// <summary>
            /// Returns the smaller of the two counts. With 30 cells left and a batch of 64, the
            /// batch is 30.
            /// </summary>
            internal static int BatchCells(int remainingCells, int batchCells) { return remainingCells < batchCells ? remainingCells : batchCells; }
            /// <summary>
            /// float.MaxValue marks no expiry and never expires. Example: expireAt 10 with margin
            /// 0.5 expires once now reaches 10.5.
            /// </summary>
            internal static bool Expired(float now, float expireAt, float marginSeconds) { return expireAt != float.MaxValue && now >= expireAt + marginSeconds; }
            /// <summary>
            /// The cap is 2 percent of wanted, truncated by integer division, with a floor of 8.
            /// Wanted 1000 gives 20; wanted 300 gives 6, raised to 8.
            /// </summary>
            internal static long RemovedCap(long wanted) { long half = wanted * 2 / 100; return half > 8 ? half : 8; }
            /// <summary>
            /// Requires an exact match. Counts that add up to more than wanted fail just like
            /// counts that fall short.
            /// </summary>
            internal static bool CoverageComplete(long covered, long acceptedExpired, long acceptedRemoved, long wanted) {
                return covered + acceptedExpired + acceptedRemoved == wanted;
            }
            /// <summary>
            /// Every condition must hold: same id, no dropped items, at least the expected number
            /// seen, a manager present, removals within RemovedCap, and exact coverage. Example:
            /// wanted 1000 with 970 covered, 12 expired and 18 removed passes, since 18 is at most
            /// 20 and the total is 1000. With 25 removed it fails even if the sum matched.
            /// </summary>
            internal static bool ClaimInstalled(bool sameId, long dropped, long seen, long expected, long covered,
                long acceptedExpired, long acceptedRemoved, long wanted, bool managerMissing) {
                return sameId && dropped == 0 && seen >= expected && !managerMissing && acceptedRemoved <= RemovedCap(wanted) &&
                    CoverageComplete(covered, acceptedExpired, acceptedRemoved, wanted);
            }
            /// <summary>
            /// Ceiling division of cells by the per-tick minimum, plus 3 ticks of slack. Example:
            /// 1000 cells at 64 per tick gives (1000 + 63) / 64 = 16, so 19. Zero or negative
            /// inputs give just the slack of 3.
            /// </summary>
            internal static long MinTicksUpperBound(long cells, int minCellsPerTick) {
                if (cells <= 0 || minCellsPerTick <= 0) return 3L;
                return (cells + minCellsPerTick - 1) / minCellsPerTick + 3L;
            }
            /// <summary>
            /// A step is full once it hits either limit, the removal count or the examined-key
            /// count, whichever comes first.
            /// </summary>
            internal static bool SweepStepFull(int removedThisStep, int removesPerStep, int examinedThisStep, int keysPerStep) {
                return removedThisStep >= removesPerStep || examinedThisStep >= keysPerStep;
            }
        }

        internal struct GoopNativeAddRefresh
        {
            public float remainingLifespan;
            public bool lifespanOverridden, hasPlayedFireOutro;
            public int hasBeenFrozen, sourceId;
            /// <summary>
            /// Compares every field exactly, including the float with ==. A NaN remaining lifespan
            /// never matches, not even a copy of itself.
            /// </summary>
            public bool SameAs(ref GoopNativeAddRefresh other) {
                return remainingLifespan == other.remainingLifespan && lifespanOverridden == other.lifespanOverridden &&
                    hasPlayedFireOutro == other.hasPlayedFireOutro && hasBeenFrozen == other.hasBeenFrozen && sourceId == other.sourceId;
            }
        }

        private sealed class RemoteGripMasterBanish {
            internal GripMasterBanishEvent Message;
            internal GripMasterBehavior Behavior;
            internal AIActor Actor;
            internal PeerHandle Peer;
            internal Dungeonator.RoomHandler Origin;
            internal tk2dSpriteAnimator Shadow;
            internal bool SpriteEnabled;
            internal bool ShadowEnabled;
            internal IEnumerator Animation;
            internal float CapturedAt;
            internal float SentAt;
            internal float Elapsed;
        }

        private sealed class OwnedGripMasterBanish {
            internal GripMasterBanishEvent Message;
            internal GripMasterBanishEvent Reply;
            internal PlayerController Player;
            internal Dungeonator.RoomHandler Origin;
            internal Dungeonator.RoomHandler Destination;
            internal PlayerInputState Input;
            internal CameraController Camera;
            internal bool CameraManual;
            internal bool Started;
            internal bool Finished;
            internal Vector3 CameraPosition;
            internal IEnumerator Routine;
            internal float CapturedAt;
            internal float SentAt;
        }

        private sealed class GuideEndingReplayLease {
            public GuidePastController Controller;
            public BossNativePresentationDriver Driver;
            public Coroutine Coroutine;
            public bool Finished;
            public bool NativeVictoryReached;
            public bool UnityResumed;
            public object ResumedInstruction;
            public bool CameraManual;
            public Vector3 CameraOverride;
            public bool CameraOwned;
            public bool FreezeSeen;
            public bool CreditsSeen;
            public bool PreventPausing;
        }

        private sealed class GullIntroVoice {
            public int id;
            public GameObject go;
            public tk2dSpriteAnimator animator;
            public int clipMisses;
            public bool pumping;
            public float createdAt;
            public float delayedLandAt = -1f;
            public int phase = -1;
        }

        private sealed class GullOutroSource
        {
            public GameObject corpse;
            public GatlingGullOutroDoer outro;
            public List<GatlingGullCrowController> crows;
            public tk2dSprite shadow;
            public BossPresentationLifetime lifetime;
        }
        private sealed class GullOutroReplica
        {
            public GameObject corpse;
            public tk2dSprite body, shadow;
            public ChargeTemplate crow, bodyTemplate, shadowTemplate;
            public readonly Dictionary<byte, ReplaySpriteMesh> meshes = new Dictionary<byte, ReplaySpriteMesh>();
            public readonly Dictionary<byte, tk2dSprite> birds = new Dictionary<byte, tk2dSprite>();
            public BossPresentationLifetime lifetime;
            public uint sequence;
            public float registeredAt;
            public bool audioStarted;
        }
        private sealed class GullOutroPending
        {
            public readonly GullOutroWire.Assembler assembler = new GullOutroWire.Assembler();
            public GullOutroWire.Frame frame;
            public float at;
        }

        private sealed class RemoteGunChildPresentation
        {
            internal int slot;
            internal GameObject anchor;
            internal ushort gunId;
            internal byte kind;
            internal ushort templateGunId;
            internal bool templateKnown, stageActivated;
            internal Gun template;
            internal GameObject root;
            internal int attachFrame, destroyedBehaviours;
            internal tk2dSpriteAnimator idleAnimator;
            internal tk2dBaseSprite idleSprite;
            internal string idleClip = "";
            internal bool tierKnown;
            internal int tier = -1;
            internal Dictionary<int, int> tierSpriteMap;
            internal int tierAmbiguous;
            internal long tierUnknown;
            internal ParticleSystem particles;
            internal ParticleSystemRenderer particleRenderer;
            internal Vector3 particleBaseLocal;
            internal bool fireEnabled;
            internal int fireMin, fireMax;
            internal bool reloadEnabled;
            internal int reloadMin, reloadMax;
            internal ushort lastFireOperationId;
            internal byte lastFireFlags;
            internal uint lastFireOverrideAddress;
            internal ushort lastReloadOperationId;
            internal long ticks, fires, reloads, emits, failures;
            internal float logAt;
        }

        private sealed class GunLightSource
        {
            internal bool Sent;
            internal Light Light;
            internal GunLightWire.Frame Frame;
            internal float NextSample;
        }
        private sealed class GunLightView
        {
            internal uint Binding;
            internal readonly GunLightVisual Visual = new GunLightVisual();
            internal GunLightWire.Frame Frame;
        }

        private sealed class GunonReplayLease
        {
            public AIActor Actor;
            public Component Controller;
            public int Token, Generation;
            public BossNativePresentationDriver Driver;
            public Coroutine Coroutine;
            public bool UnityResumed;
            public object ResumedInstruction;
            public bool Finished, ShakeOwned, ShakeStopped, CameraOwned, CameraLost;
            public bool CameraManual, PrimaryHidden, EndingHandedOff, EndingFailed;
            public Vector3 CameraOverride, GunonCameraOverride;
            public readonly Dictionary<PlayerController, PlayerInputState> PreviousInput = new Dictionary<PlayerController, PlayerInputState>();
            public readonly HashSet<PlayerController> InputOwned = new HashSet<PlayerController>();
            public bool PrimaryWasVisible = true;
        }
        private sealed class RemoteGunPresentation
        {
            internal bool active;
            internal ushort gunId;
            internal ushort operationId;
            internal ushort lastOperation;
            internal ushort lastStartOperation;
            internal bool hasOperation;
            internal VFXPool muzzlePool;
            internal bool sharedVfxDeferred;
            internal long starts, retirements, duplicateStarts, staleOperations, ineligible, failures,
                sharedPoolSkips, sharedPoolLateRetires;
        }
        private sealed class GunSoulRecovery
        {
            public bool waiting, hollow;
            public int lastBonfire = -1;
            public readonly List<GunSoulPileRecovery> piles = new List<GunSoulPileRecovery>();
            public float cursedMaximum;
            public readonly List<IntVector2> bonfiredRooms = new List<IntVector2>();
            public readonly List<GunSoulBonfireRecovery> bonfires = new List<GunSoulBonfireRecovery>();
            public bool bonfirePending;
            public IntVector2 pendingBonfireRoom;
            public int pendingCursedMaximum;
            public uint bonfireSequence, personalSequence;
        }
        private sealed class GunSoulPileRecovery
        {
            public int id, currency;
            public Vector3 position;
            public readonly List<RecoveryEquipment> passives = new List<RecoveryEquipment>();
        }
        private sealed class GunSoulBonfireRecovery
        {
            public int pickupId;
            public IntVector2 room;
            public Vector3 position;
        }
        private sealed class PendingGunSoulRecoveryWorld
        {
            public PlayerController player;
            public Dungeonator.DungeonData data;
            public int floor;
            public uint epoch, bonfireSequence;
            public readonly List<GunSoulPileRecovery> piles = new List<GunSoulPileRecovery>();
            public readonly List<IntVector2> bonfiredRooms = new List<IntVector2>();
            public readonly List<GunSoulBonfireRecovery> bonfires = new List<GunSoulBonfireRecovery>();
            public GunSoulBonfireRecovery lastBonfire;
        }
        private sealed class GunSoulRecoveryRevival
        {
            public PlayerController player;
            public Dungeonator.DungeonData data;
            public GunSoulRecovery saved;
            public int deaths, floor;
            public uint epoch, sequence;
            public Vector3 position;
            public GunSoulRecoveryNativeIterator resurrection, landing;
            public bool resultPrepared;
            public bool completed, failed;
        }

        /// <summary>
        /// Drives a native revival enumerator for one Gun Soul revival. The enumerator is stopped
        /// as soon as the revival fails or is no longer current. Errors end the sequence instead of
        /// propagating.
        /// </summary>
        private sealed class GunSoulRecoveryNativeIterator : IEnumerator, IDisposable
        {
            private readonly EtgMultiplayerPlugin plugin;
            private readonly GunSoulRecoveryRevival revival;
            private readonly IEnumerator native;
            private object current;
            private bool disposed;
            public bool completed;
            /// <summary>
            /// The native enumerator is wrapped in a ScopedNativeIterator. That wrapper is given
            /// the revived player plus a getter and setter for the plugin's cookieRevivingPlayer
            /// field.
            /// </summary>
            public GunSoulRecoveryNativeIterator(EtgMultiplayerPlugin plugin, GunSoulRecoveryRevival revival, IEnumerator native) {
                this.plugin = plugin;
                this.revival = revival;
                this.native = new ScopedNativeIterator<PlayerController>(native, revival.player,
                    delegate { return plugin.cookieRevivingPlayer; },
                    delegate(PlayerController player) { plugin.cookieRevivingPlayer = player; });
            }
            public object Current { get { return current; } }
            /// <summary>
            /// Before each step, the iterator checks that the revival has not failed and is still
            /// current. If either check fails, it disposes and ends. Current changes only when the
            /// native enumerator yields. Any exception is caught, marks the revival failed and
            /// records a recovery error, then ends the sequence by returning false. The surrounding
            /// coroutine therefore stops instead of seeing the exception.
            /// </summary>
            public bool MoveNext() {
                if (disposed) return false;
                try {
                    if (revival.failed || !plugin.GunSoulRecoveryRevivalCurrent(revival)) { Dispose(); return false; }
                    if (native.MoveNext()) {
                        current = native.Current;
                        return true;
                    }
                    // completed is set before Dispose so that disposal after a normal finish does
                    // not mark the revival failed.
                    completed = true;
                    Dispose();
                    return false;
                } catch (Exception e) {
                    revival.failed = true;
                    plugin.SetRecoveryError("Gun Soul native revival failed: " + e.Message);
                    Dispose();
                    return false;
                }
            }
            /// <summary>
            /// Restarting is not supported; a revival runs through once.
            /// </summary>
            public void Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// Disposal happens at most once. Any stop other than running to the end marks the
            /// revival failed, including an early dispose or a failed currency check. The wrapped
            /// enumerator is disposed after that.
            /// </summary>
            public void Dispose() {
                if (disposed) return;
                disposed = true;
                if (!completed) revival.failed = true;
                ((IDisposable)native).Dispose();
            }
        }
        private sealed class GunSoulResetPlan
        {
            public GunSoulResetWire.Frame frame;
            public Dungeonator.RoomHandler target;
            public readonly List<GunSoulResetWire.Step> steps = new List<GunSoulResetWire.Step>();
            public readonly Dictionary<int, byte> receipts = new Dictionary<int, byte>();
            public readonly Dictionary<GameObject, GunSoulResetWire.Step> capturedObjects = new Dictionary<GameObject, GunSoulResetWire.Step>();
            public List<GunSoulResetWire.Step>[] parts;
            public int receivedParts;
            public readonly List<byte[]> worldPackets = new List<byte[]>();
            public bool running, worldStarted, localReady, localDone, roomsApplied, released;
            public float fadeDuration, fadeHold;
            public int stepCursor;
        }
        private sealed class GunSoulWorldObject
        {
            public GameObject value;
            public Dungeonator.RoomHandler room;
            public bool active;
        }
        private sealed class GunSoulWorldTransfer
        {
            public GunSoulResetWire.Frame frame;
            public List<GunSoulResetWire.Step>[] parts;
            public int received;
            /// <summary>
            /// Returns the first part index still null. It also returns 0 when parts is null or
            /// every part has arrived, so a result of 0 does not by itself mean part 0 is missing.
            /// </summary>
            public int MissingPart() {
                if (parts != null) for (int i = 0; i < parts.Length; i++) if (parts[i] == null) return i;
                return 0;
            }
            /// <summary>
            /// Concatenates the parts in index order. It needs parts and every entry to be
            /// non-null, since AddRange throws on a null part, so call it only once all parts are
            /// received.
            /// </summary>
            public List<GunSoulResetWire.Step> Steps() {
                List<GunSoulResetWire.Step> steps = new List<GunSoulResetWire.Step>();
                foreach (List<GunSoulResetWire.Step> part in parts) steps.AddRange(part);
                return steps;
            }
        }
        private sealed class GunSoulWorldReceipt
        {
            public Guid attempt;
            public uint history, sequence, topologyCut;
            public bool completed;
        }

        private sealed class PendingHeartRequest
        {
            public byte slot;
            public byte[] packet;
            public float firstSentAt, nextRetryAt;
            public int attempts, recoveryAttempts;
        }
        /// <summary>
        /// The prefix engages only when heart storage is on. It then remembers the previous
        /// heartWritingNative value and sets it to true for the duration of the patched call.
        /// </summary>
        private static class HeartDispenserClearPatch
        {
            public struct State { public EtgMultiplayerPlugin plugin; public bool wasWriting; }
            public static void Prefix(out State __state) {
                __state = new State();
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null || !plugin.HeartStorageOn()) return;
                __state.plugin = plugin;
                __state.wasWriting = plugin.heartWritingNative;
                plugin.heartWritingNative = true;
            }
            /// <summary>
            /// When the prefix did not engage, the state holds no plugin and nothing happens.
            /// Otherwise the previous writing flag is restored. OnHeartFloorCleared runs only when
            /// the call finished without an exception and was not nested inside another native
            /// write, so nested clears report once.
            /// </summary>
            public static void Finalizer(State __state, Exception __exception) {
                EtgMultiplayerPlugin plugin = __state.plugin;
                if (plugin == null) return;
                plugin.heartWritingNative = __state.wasWriting;
                if (__exception == null && !__state.wasWriting) plugin.OnHeartFloorCleared();
            }
        }
        private sealed class HeartStorageDropOrigin
        {
            public uint transaction;
            public uint epoch;
            public int floor;
        }
        private sealed class HelicopterDeathCapture
        {
            public int Generation;
            public uint Sequence;
            public int Enemy;
            public int Floor;
            public AIActor Actor;
            public HelicopterDeathController Controller;
            public ushort NextEffect;
            public float StartedAt;
            public bool Ended;
            public readonly List<HelicopterDeathEffect> Effects = new List<HelicopterDeathEffect>();
        }
        private sealed class HelicopterDeathEffect
        {
            public GameObject Instance;
            public byte Channel;
            public ushort Source;
        }
    }
}
