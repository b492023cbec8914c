/*
 * Holds the nested state types of the multiplayer plugin; most are plain field groups that other
 * parts of the partial class fill and read. A few carry their own logic. LayoutRoomText builds
 * comparable character buffers out of strings and comma-terminated integers. LobbyNavigation keeps
 * directional links and focus consistent as lobby controls appear, hide or become disabled.
 * MeduziBodyReplay mutes one sprite animator at a time and can put its audio setting back.
 * OrbitalCollisionHooks is a Harmony prefix and postfix pair that passes a
 * ClientBulletContactState from before a projectile collision to after it.
 */
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Events = HutongGames.PlayMaker.Events;
using FsmEvent = HutongGames.PlayMaker.FsmEvent;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    private sealed class HelicopterDeathLease
    {
        public AIActor Actor;
        public Component Controller;
        public int Token;
        public uint LastSequence;
        public float LastFrameAt;
        public bool Started, Retired, Ended;
        /// <summary>
        /// Readonly, so the list instance is fixed for the lease's life while its contents can
        /// still be added to and cleared.
        /// </summary>
        public readonly List<HelicopterDeathEffect> Effects = new List<HelicopterDeathEffect>();
    }

    // ===================== LOCAL PIT PARTICIPANT =====================

    private sealed class ClientSpecialPit
    {
        public PlayerController player;
        public DungeonData data;
    }

    // ===================== NATIVE CHECKPOINT COMMIT AND RESTORE =====================

    private sealed class CheckpointPlayer
    {
        public Guid identity;
        public byte slot;
        public SaveManager.SaveSlot nativeSaveSlot;
        public RecoveryInventory inventory;
        public CrestRecoverySnapshot crest;
        public GunSoulRecovery gunSoul;
        public PlayerVitals vitals;
        public GameStats sessionStats, savedStats;
        public NpcShopPersonal shop;
        /// <summary>
        /// Readonly collections: the set and list instances live as long as the snapshot, and only
        /// their contents change.
        /// </summary>
        public readonly HashSet<int> synergies = new HashSet<int>();
        public readonly List<NpcContribution> npcContributions = new List<NpcContribution>();
        /// <summary>
        /// Starts as a zero-length array rather than null, so a player with nothing recorded still
        /// has a usable Length of 0.
        /// </summary>
        public byte[] npcTransactions = new byte[0];
    }

    private sealed class CheckpointNativeContext
    {
        public int mode, shortcut;
        public bool turbo;
        public bool rainbow;
        public RunData run;
        public MidGameStaticShopData shop;
        public GameStats generationStats;
        public ShrineMeta shrine;
        /// <summary>
        /// Readonly, so the set instance is never swapped; a restore works with its contents only.
        /// </summary>
        public readonly HashSet<GungeonFlags> flags = new HashSet<GungeonFlags>();
        /// <summary>
        /// Defaults to an empty string rather than null, so string operations on it work before
        /// anything is assigned.
        /// </summary>
        public string injectedFlow = "";
    }

    private sealed class HostCheckpoint
    {
        public Guid id, host;
        public long created;
        public uint epoch, layout;
        public int hostSeed;
        public bool ended;
        public FloorDescriptor floor;
        public CheckpointNativeContext native;
        public Guid incomeBranch;
        public ulong incomeCommit;
        public long incomeCumulative;
        public byte[] restoreRaw;
        public byte[] restorePreferred;
        public byte[] restoreDigest;
        /// <summary>
        /// Like the per-player copy, this starts as an empty array instead of null.
        /// </summary>
        public byte[] npcTransactions = new byte[0];
        /// <summary>
        /// All three maps are readonly, so their instances stay with the checkpoint; entries are
        /// added or replaced per key.
        /// </summary>
        public readonly Dictionary<int, CheckpointPlayer> players = new Dictionary<int, CheckpointPlayer>();
        public readonly Dictionary<int, PlayerRunStats> stats = new Dictionary<int, PlayerRunStats>();
        public readonly Dictionary<int, CoopLife> lives = new Dictionary<int, CoopLife>();
    }

    // ===================== LAYOUT STABILITY SIGNATURE =====================

    private sealed class LayoutRoomText : IComparable<LayoutRoomText>, IComparable
    {
        /// <summary>
        /// Fixed-size buffer that is never grown here; only the first length characters are
        /// meaningful, and the caller must size it for everything that will be appended.
        /// </summary>
        public char[] chars;
        /// <summary>
        /// Logical end of the text inside chars; each append writes at this index and then advances
        /// it.
        /// </summary>
        public int length;

        /// <summary>
        /// Ordinal comparison: walks the shared prefix character by character and returns the first
        /// difference, otherwise the shorter text sorts first. Example: "ab," against "ab,c"
        /// matches for 3 characters, then 3 is compared with 4, giving a negative result.
        /// </summary>
        public int CompareTo(LayoutRoomText other)
        {
            int count = Math.Min(length, other.length);
            for (int i = 0; i < count; i++)
                if (chars[i] != other.chars[i])
                    return chars[i] - other.chars[i];
            return length.CompareTo(other.length);
        }

        /// <summary>
        /// Non-generic form for sorting code that needs IComparable; the cast throws
        /// InvalidCastException when other is not a LayoutRoomText.
        /// </summary>
        int IComparable.CompareTo(object other)
        {
            return CompareTo((LayoutRoomText)other);
        }

        public void Append(string value)
        {
            // String.CopyTo throws ArgumentOutOfRangeException when chars has no room for value at
            // the current length; nothing is written in that case.
            value.CopyTo(0, chars, length, value.Length);
            length += value.Length;
        }

        /// <summary>
        /// Writes the decimal form of value followed by a comma. Digits are produced least
        /// significant first and then reversed in place. Example: -305 with "-" appends "-", writes
        /// '5','0','3', reverses them to "305", then adds ',' for "-305,".
        /// </summary>
        public void AppendNumber(int value, string negativeSign)
        {
            if (value < 0) Append(negativeSign);
            // Widens to long before negating: int.MinValue (-2147483648) has no positive int
            // counterpart, but its magnitude 2147483648 fits in uint.
            uint magnitude = value < 0 ? unchecked((uint)-(long)value) : unchecked((uint)value);
            int start = length;
            // A do-while ensures that zero still writes one digit, "0".
            do
            {
                chars[length++] = (char)('0' + magnitude % 10);
                magnitude /= 10;
            } while (magnitude != 0);
            // Reverses only the digits just written, from start to the new end, leaving any sign
            // and earlier text in place.
            for (int head = start, tail = length - 1; head < tail; head++, tail--)
            {
                char copy = chars[head];
                chars[head] = chars[tail];
                chars[tail] = copy;
            }
            // The trailing comma keeps numbers written back to back apart: 1 then 23 gives "1,23,"
            // and 12 then 3 gives "12,3,", so the two sort differently.
            chars[length++] = ',';
        }
    }

    // ===================== NATIVE CHECKPOINT RESTORE OPERATION =====================

    private sealed class CheckpointNativeRestore
    {
        public GameManager manager;
        public PlayerController player;
        public object inventory, consumables, dungeon, data, descriptor, loading;
        public HealthHaver health;
        public HostCheckpoint checkpoint;
        public CheckpointPlayer saved;
        public Guid wire, run, participant, host, checkpointId, transportParticipant;
        public uint epoch, binding, transportBinding, transportGeneration;
        public uint identityBinding, identityGeneration;
        public int floor, hostFloor, followedFloor;
        public byte slot;
        /// <summary>
        /// Progress flags for one restore operation; each starts false and is set by the code
        /// driving the restore.
        /// </summary>
        public bool client, started, completed, failed, floorLoadStarted;
        public byte[] bytes;
        public PeerHandle connection;
        public Peer transport, identity;
    }

    private sealed class HuntProgressRecipient
    {
        public uint binding;
        public byte[] packet;
        public float nextSend;
    }
    private sealed class IdentityAnnouncementCursor
    {
        public Guid wire, participant;
        public PeerHandle host;
        public Peer source, player;
        public uint epoch, binding, sequence, roster, localBinding;
        public int slot;
        public byte character, localSlot;
        public bool client;
    }

    private sealed class InstantSingleVisualCapture
    {
        internal EtgMultiplayerPlugin Plugin;
        internal GameObject Prefab;
        internal int GunId;
        internal readonly List<InstantSingleVisualWire.Call> Calls = new List<InstantSingleVisualWire.Call>();
        internal readonly List<KeyValuePair<GameObject, bool>> Spawned = new List<KeyValuePair<GameObject, bool>>();
    }

    private sealed class InstantSlowPending
    {
        internal byte[] packet;
        internal uint epoch, binding;
        internal int floor, enemyId;
        internal float nextSend, expires;
    }

    private sealed class InstantSlowDelivery
    {
        internal byte[] packet;
        internal Peer target;
        internal Guid wire;
        internal uint epoch, binding, sequence, targetBinding, generation;
        internal int floor;
        internal byte slot;
        internal float nextSend, expires;
    }

    private sealed class InstantSlowDeferred
    {
        internal InstantSlowFrame frame;
        internal Peer host;
        internal Guid wire;
        internal uint epoch, binding, localBinding, hostBinding, generation;
        internal byte localSlot;
        internal float expires;
    }

    private sealed class InteractableInfoEntry
    {
        public string key;
        public string title, titleEn;
        public string category, categoryEn;
        public string summary, summaryEn;
    }

    private sealed class JammedMirror
    {
        public bool jammed;
        public bool applied;
        public bool appliedJammed;
        public int appliedInstance;
        public uint revision;
        public bool boss;
        public bool forced;
        public float healthBefore, healthAfter, storedAt;
        /// <summary>
        /// Starts at -1 rather than the float default 0, so a real zero can be told apart from a
        /// value never stored; roll below uses the same convention.
        /// </summary>
        public float curseMean = -1f;
        public float roll = -1f;
        public bool shaderCaptured;
        public Shader originalShader;
        public int shaderInstance;
        public tk2dBaseSprite shaderSprite;
        public Material appliedMaterial;
        public Shader appliedShader;
        public float nextVisualCheck;
    }

    private sealed class JammedDecisionContext
    {
        public float curseMean, roll, healthBefore, at;
        public bool forced;
    }

    private sealed class KickableBinding
    {
        public KickableObject item;
        public MinorBreakable minor;
        public Dungeon dungeon;
        public int id;
        public string breakAnimName;
        public bool destroyOnBreak;
        public bool makeParallelOnBreak;
        public bool explodesOnBreak;
        public Vector3 initialPosition;
    }

    private sealed class KickableSnapshot
    {
        public KickableEvent value;
        public float publishAt, retryAt, resendAt;
        public int repeats;
        public uint applied;
    }

    private sealed class KickableKickAudioPending
    {
        public readonly List<PeerHandle> targets = new List<PeerHandle>();
        public KickableKickAudioWire.Record[] records;
        public int start, count;
        public byte[] packet;
    }

    // ===================== LICH COSMIC VISUALS =====================

private sealed class LichCosmicState
{
    public uint sequence, appliedSequence;
    public bool active, ownsMaterial, brightnessClampOff, ownedActive, originalUsesOverrideMaterial;
    public float nextSendAt, pendingUntil;
    public string shader, texture;
    public byte keywords;
    public Material originalMaterial, originalSharedMaterial, cosmicMaterial;
    public Shader originalShader, originalOverrideShader;
    public tk2dBaseSprite sprite;
    public AIActor actor;
}
    // ===================== HERO DEATH AND REVIVE =====================

    private sealed class CoopLife
    {
        public Guid identity;
        public int deaths, revivedDeaths, reviveFloor;
        public CoopRevivalKind revival;
        public bool downed;
        public float progress;
        public byte phase, reason, profile;
        public uint lifeRevision;
        public Vector2 anchor;
        public int anchorFloor;
        public float ghostSpeed, episodeStart, episodeTicks, recoveryStart;
        public bool committedPublished;
        /// <summary>
        /// -1 rather than the int default 0, so an unset value differs from a real 0.
        /// </summary>
        public int rescuer = -1;
    }
    private sealed class RescueChannel
    {
        public int target;
        public int death;
        public Vector2 anchor;
        public double damageAtStart;
        public float lastPulse, progress;
    }
    private sealed class LobbyNavigation
    {
        /// <summary>
        /// Last candidate seen holding focus. It may point at a control that has since dropped out
        /// of active, and that case is what triggers focus recovery in Refresh.
        /// </summary>
        private dfControl lastFocus;
        /// <summary>
        /// Not readonly: Reset replaces it with the caller's own list, which is kept by reference
        /// rather than copied.
        /// </summary>
        private List<dfControl> candidates = new List<dfControl>();
        /// <summary>
        /// Controls currently given navigation links, in the same order as candidates.
        /// </summary>
        private readonly List<dfControl> active = new List<dfControl>();
        /// <summary>
        /// Scratch list rebuilt on every Refresh and compared against active, reused so each frame
        /// does not allocate a new list.
        /// </summary>
        private readonly List<dfControl> next = new List<dfControl>();
        /// <summary>
        /// Unlinks every control from the previous set before switching, so no old control keeps
        /// links into the new layout. Clearing active means the next Refresh treats any non-empty
        /// eligible set as a change and rebuilds the links.
        /// </summary>
        public void Reset(List<dfControl> controls)
        {
            foreach (var candidate in candidates) ClearLink(candidate);
            candidates = controls;
            active.Clear();
            lastFocus = null;
        }
        /// <summary>
        /// Ignores null entries; otherwise clears all four directional neighbours and sets TabIndex
        /// to -1.
        /// </summary>
        static void ClearLink(dfControl control)
        {
            if (control == null) return;
            UIKeyControls keys = control.GetComponent<UIKeyControls>();
            if (keys != null) keys.right = keys.up = keys.down = keys.left = null;
            control.TabIndex = -1;
        }
        /// <summary>
        /// Does nothing for a missing or hidden panel. Otherwise it recomputes which candidates can
        /// take focus, rebuilds links only when that ordered set changed, and moves focus to the
        /// first eligible control if the remembered one dropped out. Example: buttons A, B, C with
        /// focus on C; C becomes disabled, so next is [A, B], C is unlinked, and focus moves to A.
        /// </summary>
        public void Refresh(dfPanel panel)
        {
            if (panel == null || !panel.IsVisible) return;
            dfControl current = dfGUIManager.ActiveControl;
            // Focus is only remembered when it sits on one of this navigator's candidates; focus
            // elsewhere leaves lastFocus as it was.
            if (current != null && candidates.Contains(current)) lastFocus = current;
            next.Clear();
            foreach (dfControl candidate in candidates)
                if (candidate != null && candidate.IsVisible && candidate.IsEnabled && candidate.CanFocus && candidate.IsInteractive && !next.Contains(candidate)) next.Add(candidate);
            bool changed = next.Count != active.Count;
            // Compares in order, so the same controls in a new order also count as a change.
            for (int index = 0; !changed && index < next.Count; index++) changed = next[index] != active[index];
            if (changed)
            {
                // Only candidates that dropped out are unlinked; the ones still eligible are
                // relinked through SetMenuNavigation.
                foreach (var candidate in candidates) if (!next.Contains(candidate)) ClearLink(candidate);
                active.Clear();
                active.AddRange(next);
                SetMenuNavigation(active);
            }
            dfControl modal = dfGUIManager.GetModalControl();
            // Moves focus only when the remembered control is no longer active, focus has not gone
            // to another control, and no other panel holds modal focus, so a deliberate focus
            // change by the user is left alone.
            if (active.Count > 0 && lastFocus != null && !active.Contains(lastFocus) && (current == null || current == lastFocus) && (modal == null || modal == panel))
            {
                active[0].Focus(true);
                lastFocus = active[0];
            }
        }
    }
    private sealed class LobbyFrame
    {
        public dfTextureSprite Edge;
        public dfTextureSprite Fill;
        public dfTextureSprite[] Rivets;
    }

    private sealed class PendingLobbyRemoval
    {
        public PeerHandle handle;
        public Guid attempt;
        public string steamId;
        public byte[] packet;
        public float nextSendAt;
        public float expiresAt;
    }
    private sealed class ClientBulletContactState
    {
        public uint id;
        public bool isBlocker;
        public bool isPlayerBullet;
        public int preHitHealth;
    }

private sealed class ClientExplosionCaptureState
{
    public bool active;
    public PlayerExplosionSource previous;
}

    private sealed class BossFlawlessRoomState
    {
        public RoomHandler room;
        public bool cleared;
        /// <summary>
        /// Each of these arrays has a fixed length of 4, so only indices 0 to 3 are valid.
        /// </summary>
        public readonly bool[] baselineRecorded = new bool[4];
        public readonly bool[] participated = new bool[4];
        public readonly bool[] damaged = new bool[4];
        public readonly double[] baseDamage = new double[4];
        public readonly double[] baseArmor = new double[4];
        public readonly int[] baseDeaths = new int[4];
    }

/// <summary>
/// Harmony prefix and postfix pair: the value the prefix assigns to __state is passed to the
/// postfix for the same call. A null state makes the postfix do nothing.
/// </summary>
private static class OrbitalCollisionHooks
{
    /// <summary>
    /// Sets __state only for a remote projectile (a nonzero id in remoteProjectileIds) touching
    /// something on a client with a started session. The blocker check comes first and returns, so
    /// a contact never counts as both a blocker and a shootable hit.
    /// </summary>
    private static void ClientOrbitalShieldOrShootableContactPrefix(Projectile __instance,
        CollisionData rigidbodyCollision, ref ClientBulletContactState __state)
    {
        // Cleared first, so every early return leaves the postfix with nothing to act on.
        __state = null;
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null || rigidbodyCollision == null || rigidbodyCollision.OtherRigidbody == null) return;
        uint id;
        if (!plugin.remoteProjectileIds.TryGetValue(__instance, out id) || id == 0) return;
        SpeculativeRigidbody other = rigidbodyCollision.OtherRigidbody;
        // The local primary player is the owner that orbitals, shields and source projectiles are
        // matched against; without one, nothing is recorded.
        PlayerController owner = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (owner == null) return;
        PlayerOrbital orbital = other.GetComponent<PlayerOrbital>();
        bool ownerOrbital = orbital != null && orbital.Owner == owner;
        BreakableShieldController shield = other.GetComponent<BreakableShieldController>();
        // The shield's owner is read through a reflected field; if the field or the value is
        // missing, shieldOwner is null and the shield does not count as the player's.
        PlayerController shieldOwner = shield != null && BreakableShieldOwnerField != null ? BreakableShieldOwnerField.GetValue(shield) as PlayerController : null;
        bool ownerShield = shieldOwner != null && shieldOwner == owner;
        if (MasteryHiddenFloorRules.ShouldForwardClientBlockerBulletContact(
                plugin.IsClient, plugin.sessionStarted, true, ownerOrbital, ownerShield))
        {
            __state = new ClientBulletContactState { id = id, isBlocker = true };
            return;
        }

        Projectile sourceProjectile = other.projectile;
        if (MasteryHiddenFloorRules.ShouldForwardClientShootableProjectileHit(
                plugin.IsClient, plugin.sessionStarted, true, __instance.collidesWithProjectiles,
                sourceProjectile != null && sourceProjectile.Owner == owner))
            __state = new ClientBulletContactState { id = id, isPlayerBullet = true, preHitHealth = __instance.projectileHitHealth };
    }

    /// <summary>
    /// Runs after the original collision handling and compares the projectile's state with what the
    /// prefix recorded.
    /// </summary>
    private static void ClientOrbitalShieldOrShootableContactPostfix(Projectile __instance,
        ClientBulletContactState __state)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.IsClient || __state == null || __state.id == 0)
            return;

        // True when the original call removed the projectile from remoteProjectileIds or the
        // instance is gone; in that case the contact is queued under the stored id.
        bool ordinary = __instance == null || !plugin.remoteProjectileIds.ContainsKey(__instance);
        if (__state.isBlocker)
        {
            if (ordinary) plugin.QueueProjectileContact(__state.id, false);
        }
        else if (__state.isPlayerBullet)
        {
            if (ordinary) plugin.QueueProjectileContact(__state.id, true);
            else
            {
                // Measures the hit-health drop this contact caused. Example: 5 before and 2 after
                // gives 3, sent as (3, 0); a drop of 7 is capped and sent as 4. A drop of zero or
                // less sends nothing.
                int damage = __state.preHitHealth - __instance.projectileHitHealth;
                if (damage > 0)
                    plugin.SendCustomEnvironmentTrapRequest((int)__state.id,
                        new Vector2(Mathf.Min(4, damage), 0f), EnvironmentRemoteActor.ObstacleShootable,
                        EnvironmentRemoteOperation.ObstacleShootable);
            }
        }
    }
}

private sealed class MeduziAnimationSample
{
    public int kind, direction;
    public float time;
    /// <summary>
    /// Starts at -100 instead of 0, far below any game time, so an elapsed-time check against it
    /// sees a long gap from the start.
    /// </summary>
    public float receivedAt, lastTraceAt = -100f;
    public string name;
    public bool applied, completed, observedClip;
}

private sealed class MeduziUnityPoseState
{
    public Transform[] transforms;
    public Vector3[] positions, scales;
    public Quaternion[] rotations;

}
    private sealed class MeduziBodyReplay
    {
        public AIActor actor;
        public AIAnimator animator;
        public string name;
        /// <summary>
        /// Same -100 starting point as the sample trace time.
        /// </summary>
        public float facing, tracedAt = -100f;
        public bool facingKnown, lockFacing, introIgnoreTimeScale;
        /// <summary>
        /// The one animator currently muted by this replay, with its own MuteAudio value from
        /// before the mute in originalMute.
        /// </summary>
        private tk2dSpriteAnimator mutedRoot;
        private bool originalMute;
        /// <summary>
        /// Calling again with the same animator does nothing. Switching to another one first
        /// restores the previous animator, so at most one animator is muted at a time and each gets
        /// back its own earlier setting.
        /// </summary>
        public void MuteRoot(tk2dSpriteAnimator root)
        {
            if (mutedRoot == root) return;
            RestoreRootAudio();
            mutedRoot = root;
            // Captured before forcing the mute, so RestoreRootAudio writes back the animator's
            // earlier value and not a fixed false.
            originalMute = root.MuteAudio;
            root.MuteAudio = true;
        }
        /// <summary>
        /// After the first call clears mutedRoot, further calls do nothing until MuteRoot is called
        /// again.
        /// </summary>
        public void RestoreRootAudio()
        {
            if (mutedRoot != null) mutedRoot.MuteAudio = originalMute;
            mutedRoot = null;
        }
    }

    private sealed class MeduziBodyCommand
    {
        public int kind, flags;
        public float value, expires;
        public uint key;
    }

    private sealed class MeduziBodyFacing
    {
        public bool locked;
        /// <summary>
        /// -1000 lies outside any degree range an angle would normally take, so it cannot be
        /// confused with a real facing.
        /// </summary>
        public float angle = -1000f;
    }

    public sealed class MeduziBodyBehaviorScope
    {
        public EtgMultiplayerPlugin plugin;
        public int id;
        public string behavior;
    }

    private sealed class MeduziPendingVisual
    {
        public byte[] packet;
        public float receivedAt;
    }
    private sealed class MeduziPendingEvent
    {
        public byte[] packet;
        public float receivedAt;
    }
    private sealed class ClientMeduziStoneWave
    {
        public Vector2 center;
        public float maxRadius, duration, remaining, prevWaveDist, stoneDuration;
    }

    private sealed class MeterSparkState
    {
        public float embers;
        public float flames;
        public float rage;
    }

    private sealed class HostMimicBeam
    {
        public AIActor actor;
        public AIBeamShooter shooter;
        public int floor;
        public bool visible;
        public uint sequence;
        public float lastSampleAt;
        public float lastSentAt;
        public bool hasSignature;
        public int sigVertexCount, sigLayer;
        public bool sigDamaging;
        public float sigX, sigY, sigZ;
        public string captureStatus;
        public int observedVertices;
    }

    private sealed class MimicBeamPending
    {
        public MimicBeamWire.Frame frame;
        public uint sequence;
        public bool[] received;
        public int receivedChunks, bytes;
        public float startedAt;
    }

    private sealed class MimicBeamSource
    {
        public tk2dSpriteCollectionData collection;
    }

    private sealed class MimicBeamView
    {
        public ushort enemyId;
        public GameObject gameObject;
        public MeshFilter filter;
        public MeshRenderer renderer;
        public Mesh mesh;
        public Material material;
        public Material authoredMaterial;
        public uint sequence;
        public int lastVertexCount;
        public float usedAt;
        public bool damaging;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] uv;
        public Color32[] colors;
        public int[] triangles;

        /// <summary>
        /// Forwards to the view's GameObject, so it needs gameObject to be assigned.
        /// </summary>
        public Transform transform { get { return gameObject.transform; } }
    }

    private sealed class MimicBeamTemplate
    {
        public bool valid, resolved;
        public int layer;
        public string sortingLayerName;
        public int sortingOrder;
        public readonly Dictionary<string, MimicBeamSource> collections = new Dictionary<string, MimicBeamSource>();
        public readonly Dictionary<string, tk2dSpriteCollectionData> ambiguous = new Dictionary<string, tk2dSpriteCollectionData>();
        public readonly Dictionary<uint, string> collectionNames = new Dictionary<uint, string>();
    }

    private sealed class MineCartHandle
    {
        public int key;
        public MineCartController cart;
        public PathMover mover;
        public Transform seat;
        public bool verified;
    }

    private sealed class MineFlayerTrailOwner
    {
        public AIActor actor;
        public MineFlayerTrailResources resources;
    }

    private sealed class MineFlayerTrailCapture
    {
        public uint id, sequence;
        public int owner, floor;
        public ushort template;
        public float sampledAt;
        public NetworkProjectile state;
        public Projectile projectile;
        public AIActor actor;
        public MineFlayerTrailSampler sampler;
        public MineFlayerTrailSampler.Snapshot frame;
        public bool ended;
    }

    // ===================== MINE FLAYER BEAM TRAIL =====================

    private sealed class MineFlayerTrailStream
    {
        public NetworkProjectile State;
        public Projectile Projectile;
        public MineFlayerTrailVisual View;
        public uint Drawn;
    }

    private sealed class PunchoutPart
    {
        public GameObject root;
        public tk2dSprite sprite;
        public tk2dSpriteAnimator spriteAnimator;
    }

    private sealed class PunchoutView
    {
        public GameObject arena;
        public bool hasAnchor;
        public Vector3 arenaAnchor, cameraCenter;
        public bool cameraOwned, uiHidden;

        public dfPanel hud;
        public dfSprite playerHealth, ratHealth, playerPortrait, ratPortrait;
        public dfLabel timer, phase, stars, role;

        /// <summary>
        /// Both parts are created with the view, so player and opponent are never null even before
        /// any sprites are attached.
        /// </summary>
        public PunchoutPart player = new PunchoutPart();
        public PunchoutPart opponent = new PunchoutPart();
    }

    private sealed partial class Peer
    {
        // ===================== CLEANUP AND PEER TRANSPORT =====================

        public uint playerDustSequence;
        /// <summary>
        /// Each has-flag in this class marks whether the value beside it has been set, so 0 remains
        /// a usable real value instead of meaning "none".
        /// </summary>
        public bool hasPlayerDustSequence;
        public uint consumablePickupVfxSequence;
        public bool hasConsumablePickupVfxSequence;
        public PeerHandle handle;
        public Guid participantId, processIdentity, admissionAttempt;
        public Guid incarnationId;
        public uint originBinding;
        public byte spiceStage;
        public uint spiceSequence;
        public bool hasClover, hasChestFriendship, hasBankBag, recoveryRequired, hostResumeRequired, checkpointDeflate, playerShotShell, stablePoof;
        public uint cloverSequence;
        public CheckpointSender hostResumeSender;
        public int lastDropOperation;
        public uint highestPlayerShotId, highestPlayerMeshId;
        public bool hasArmorDropSequence;
        public uint armorDropSequence;
        public PlayerViewport viewport;
        public byte claimedSlot;
        public int assignedSlot;
        public bool contentVerified;
        public float lastRx;
        public int traceWrites;
        public uint peerDatagramsSent;
        public uint peerDatagramsDecoded;
        public uint lastPeerStamp;
        public uint lastSentStamp;
        public float nextPingAt;
        public float lastRttSampleAt;
        public uint datagramsSentTo;
        public byte[] heartbeatPacket;
        public uint datagramSentBase;
        public uint datagramDecodedBase;
        /// <summary>
        /// The base counters below only have meaning while this flag is true; the epoch and binding
        /// record what the baseline was taken under.
        /// </summary>
        public bool hasDatagramBaseline;
        public uint datagramBaselineEpoch, datagramBaselineBinding;
        public uint untoleratedDrops;
        public bool transportRecoveryPending;

        public Vector3 lastPos;
        public bool hasPos;
        public RoomFootprint roomFootprint;
        public RoomHandler remoteOccupiedRoom;
        public int rttEchoMisses;
        public Vector2 velocity;
        public byte charIdentity;
        public bool hasIdentity;
        public byte clipIndex;
        public byte clipFrame;
        public bool flipX;
        public float sprLocalX;

        public ushort floor;
        public int loadedFloor, layoutFloor;
        public uint layoutHash;
        public int layoutJudgedFloor;

        public uint poseSeq;
        public bool hasPoseSeq;
        public int environmentInFlight;
        public Vector3 prevNetPos, netPos;
        public Vector2 smoothVel;
        public byte clipFlags, presClipFlags, presClip;
        public byte presFrame;
        public bool presFlip;
        public float presSprX;
        public bool presGunPlayed;
        public ushort presGunId, presGunAngle;
        public Vector2 presGunOffset;
        public bool hasLifeOrbReleasePose;
        /// <summary>
        /// Read together with hasLifeOrbReleasePose, which says whether this holds a value yet.
        /// </summary>
        public uint lastLifeOrbReleasePose;

        public ushort remoteGunSprite, remoteGunAngle;
        public byte remoteGunState;
        public Vector2 remoteGunOffset;
        public bool hasRemoteOverrideColor;
        public bool remoteOverrideColorShown;
        public bool hasRemoteFlatColor;
        public bool remoteFlatColorShown;
        public byte remotePhase;
        public ushort remoteOperationId;
        public byte remoteOperationFlags;
        public uint remoteMuzzleOverrideAddress;
        public bool remoteGunGated;
        public float lastDescriptorRequestAt;
        public ulong goopBandFirst;
        public uint poseSourceTick;
        public bool hasPoseSourceTick;
        public bool remoteBodyHidden;

        public byte remoteCorpseFlags;
        public bool remoteStealthed, remoteAltCostume, remoteMetalSkin, remotePetting;
        public bool remoteHollow;
        public SuperhotSample superhot;
        public uint superhotSequence;
        public int superhotFloor;
        public GenAuthoritySendState genAuthoritySend;
        public int drillRoomReplayCursor;
        public int drillRoomAcknowledgedCursor;
        public float drillRoomRetryAt;
        public uint drillRoomReplayCut;
        public bool drillRoomReplayStarted;
        public Guid drillRoomRecoveryAttempt;
    }

}
}
