/*
 * Declares nested state types that the plugin uses for pickups, captured scene sources and player
 * effects, and most of them are plain records with no behaviour. The logic here sits in a few
 * places. There is a per-thread packet copy buffer, and a publish throttle for scene sources that
 * puts a cheap control-bit gate in front of an FNV-1a hash of the whole frame. A ring window
 * returns stored results for repeated drop operations, and small structs give exponential retry
 * backoff. Two Harmony prefix/finalizer pairs set the plugin's static playerBurnBurstScope and
 * pendingPlayerExplosionSource fields for the length of a patched call and then restore them. A
 * render sink rebuilds a Unity mesh from compact beam frames and reuses its buffers until Destroy
 * releases them.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private sealed partial class NpcWinchesterGame
        {
            /// <summary>
            /// Both start at -1, which is outside the range of any array index, so an unset value
            /// cannot be mistaken for slot 0 or for zero ammo.
            /// </summary>
            public int gunIndex = -1;
            public int ammo = -1;
            public string mode = "modeBegin";
            public string victoryText = "";
            public string victoryText2 = "";
            public string victoryAnim = "";
            public List<NpcWinchesterShot> shotsInFlight =
                new List<NpcWinchesterShot>();
        }

        /// <summary>
        /// One entry of NpcWinchesterGame.shotsInFlight with only fields and no logic, so keeping
        /// position, direction, speed and distance consistent is left to whoever updates them.
        /// </summary>
        private sealed class NpcWinchesterShot
        {
            public int gunIndex;
            public int bounces;
            public bool last;
            public Vector3 position;
            public Vector2 direction;
            public float speed;
            public float distance;
            public float range;
            public float rotation;
            public Projectile projectile;
        }

        /// <summary>
        /// Cache CompletePacket's copy buffer, one reusable buffer per packet length and thread.
        /// </summary>
        private static class CompletePacketScratch
        {
            /// <summary>
            /// ThreadStatic gives each thread its own array, but a field initializer would run only
            /// for the first thread, which is why Copy creates the table lazily on null.
            /// </summary>
            [ThreadStatic]
            private static byte[][] buffers;

            /// <summary>
            /// Returns an array of exactly length bytes holding data[offset..offset+length). The
            /// same array is handed out again on the next call with that length on this thread, so
            /// callers must finish with the result first. Example: two calls with length 40 return
            /// one array, and the second call overwrites the first call's bytes. Lengths must be
            /// 0..1200; a larger length indexes past the table and throws.
            /// </summary>
            internal static byte[] Copy(byte[] data, int offset, int length)
            {
                if (buffers == null)
                    buffers = new byte[1201][];
                // The table has one slot per length, and each slot's buffer is created on its
                // first use.
                var copy = buffers[length];
                if (copy == null)
                    copy = buffers[length] = new byte[length];
                Buffer.BlockCopy(data, offset, copy, 0, length);
                return copy;
            }
        }

        private sealed class RemoteOutline
        {
            public tk2dBaseSprite body;
            public tk2dBaseSprite sprite;
            public Material material;
            public Color color;
            public long created;
            public bool visible = true;
        }

        /// <summary>
        /// Source identity and publish state for one captured scene source.
        /// </summary>
        internal sealed class PastSceneSource
        {
            /// <summary>
            /// A damaging-state flip on a rogue beam publishes once at once and then forces this
            /// many more publishes, one on each later ShouldPublishFrame call, before normal
            /// throttling resumes.
            /// </summary>
            internal const int HazardTransitionRetransmits = 3;
            /// <summary>
            /// This is the minimum gap between publishes of a changed frame whose visibility did
            /// not flip, and also the window during which ShouldPublishSample skips hashing.
            /// </summary>
            internal const float MinChangeIntervalSeconds = 0.1f;
            /// <summary>
            /// These cadences set NextRefreshAt after each publish: 0.25 s for a damaging rogue
            /// beam, 2 s for a cached mesh source and 1 s for anything else.
            /// </summary>
            internal const float StaticRefreshSeconds = 1f;
            internal const float DamagingRefreshSeconds = 0.25f;
            internal const float MeshRefreshSeconds = 2f;
            internal const float MeshKeyframeSeconds = 8f;
            /// <summary>
            /// Compared ordinally with frame.Text; only a visible rogue beam whose text matches
            /// exactly counts as damaging.
            /// </summary>
            internal const string RogueBeamFiringText = "rogue-beam-firing";
            public Renderer Renderer;
            public uint Id;
            public string Identity;
            public bool IsRogueBeam;
            public bool HasSent;
            public bool LastVisible;
            public bool LastDamaging;
            /// <summary>
            /// The FNV-1a hash from ComputeFrameHash of the last frame that was actually published;
            /// unpublished samples never overwrite it.
            /// </summary>
            public ulong LastHash;
            public float LastPublishAt;
            public float NextRefreshAt;
            public int HazardRetransmitRemaining;
            public float NextSampleAt;
            internal bool CacheMeshSnapshots;
            internal bool LastPublishWasRefresh;
            internal byte[][] CachedPackets;
            internal float NextMeshKeyframeAt;
            internal PastSceneWire.Frame LastMeshFrame;
            /// <summary>
            /// Holds the packed control bits of the last frame that ShouldPublishSample let
            /// through. It changes only on publish, so a bit change that fails to publish keeps
            /// getting past the sample gate.
            /// </summary>
            private int lastControlBits;

            /// <summary>
            /// A cheap pre-gate in front of hashing that packs chosen Values entries into a bit
            /// mask. After the first send it skips the full ShouldPublishFrame check until
            /// NextSampleAt, unless visibility or the mask changes or the frame is kind 12, which
            /// is never gated here. Every frame that passes the gate must still pass
            /// ShouldPublishFrame.
            /// </summary>
            internal bool ShouldPublishSample(PastSceneWire.Frame frame, float now)
            {
                int controlBits = 0;
                // Kind 14 maps nonzero Values[3..5] to bits 0-2, so Values must hold at least six
                // entries.
                if (frame.Kind == 14)
                {
                    for (int i = 3; i <= 5; i++)
                        if (frame.Values[i] != 0f) controlBits |= 1 << (i - 3);
                }
                else if (frame.Kind == 1)
                {
                    // Kind 1 maps nonzero Values[10..16] to bits 0-6, Values[18] to bit 7 and
                    // Values[22..24] to bits 8-10, so Values needs at least 26 entries. Example:
                    // Values[10]=1 and Values[23]=0.5 give 1 | 512.
                    for (int i = 10; i <= 16; i++)
                        if (frame.Values[i] != 0f) controlBits |= 1 << (i - 10);
                    if (frame.Values[18] != 0f) controlBits |= 1 << 7;
                    for (int i = 22; i <= 24; i++)
                        if (frame.Values[i] != 0f) controlBits |= 1 << (i - 14);
                    // The integer part of Values[25] goes in from bit 11 upward, and the cast
                    // truncates a fraction. Example: 2.9 packs as 2, adding 4096, so with the bits
                    // above the mask becomes 4609.
                    controlBits |= (int)frame.Values[25] << 11;
                }
                // Skips only while nothing cheap has changed and the 0.1 s window is open. The
                // first frame, kind 12, a visibility flip or a control-bit change all go on to the
                // hash check.
                if (HasSent && frame.Kind != 12
                    && frame.Visible == LastVisible
                    && controlBits == lastControlBits
                    && now < NextSampleAt) return false;
                // When the full check declines, lastControlBits and NextSampleAt keep their old
                // values, so the next call is checked again on the same terms.
                if (!ShouldPublishFrame(frame, now)) return false;
                lastControlBits = controlBits;
                // This spacing also paces hazard retransmits: with unchanged bits and visibility
                // they reach ShouldPublishFrame at most once per 0.1 s.
                NextSampleAt = now + MinChangeIntervalSeconds;
                return true;
            }

            /// <summary>
            /// One FNV-1a step XORs the value in and then multiplies by the 64-bit FNV prime. The
            /// uint cast keeps a negative int as its 32-bit pattern, so -1 goes in as 0xFFFFFFFF
            /// without sign extension.
            /// </summary>
            private static void MixInt(ref ulong hash, int value)
            {
                hash = (hash ^ (uint)value) * 1099511628211ul;
            }

            private static void MixString(ref ulong hash, string value)
            {
                // Null mixes -1 while an empty string mixes length 0, so the two hash differently.
                // The length prefix also keeps neighbouring strings apart, so Source "ab" with
                // Text "c" differs from "a" with "bc".
                if (value == null) { MixInt(ref hash, -1); return; }
                MixInt(ref hash, value.Length);
                for (int i = 0; i < value.Length; i++) MixInt(ref hash, value[i]);
            }

            /// <summary>
            /// Hash complete wire state. Distinct same-pose material, shader, tint and UV-offset
            /// frames produce distinct snapshots; source identity alone never masks a visual
            /// change.
            /// </summary>
            public static ulong ComputeFrameHash(PastSceneWire.Frame frame)
            {
                // The standard FNV-1a 64-bit offset basis.
                ulong hash = 14695981039346656037ul;
                MixInt(ref hash, frame.Kind);
                MixInt(ref hash, frame.Visible ? 1 : 0);
                MixInt(ref hash, frame.Layer);
                MixInt(ref hash, frame.SortingLayer);
                MixInt(ref hash, frame.SortingOrder);
                MixString(ref hash, frame.Source);
                MixString(ref hash, frame.Text);
                // A null array adds nothing, while an empty array adds its length of 0. Each
                // present array is length-prefixed, so moving a boundary between neighbouring
                // arrays changes the input stream.
                if (frame.Values != null)
                {
                    MixInt(ref hash, frame.Values.Length);
                    for (int i = 0; i < frame.Values.Length; i++)
                        MixInt(ref hash, frame.Values[i].GetHashCode());
                }
                if (frame.Vertices != null)
                {
                    MixInt(ref hash, frame.Vertices.Length);
                    for (int i = 0; i < frame.Vertices.Length; i++)
                        MixInt(ref hash, frame.Vertices[i].GetHashCode());
                }
                if (frame.Uv != null)
                {
                    MixInt(ref hash, frame.Uv.Length);
                    for (int i = 0; i < frame.Uv.Length; i++)
                        MixInt(ref hash, frame.Uv[i].GetHashCode());
                }
                if (frame.Uv2 != null)
                {
                    MixInt(ref hash, frame.Uv2.Length);
                    for (int i = 0; i < frame.Uv2.Length; i++)
                        MixInt(ref hash, frame.Uv2[i].GetHashCode());
                }
                if (frame.Normals != null)
                {
                    MixInt(ref hash, frame.Normals.Length);
                    for (int i = 0; i < frame.Normals.Length; i++)
                        MixInt(ref hash, frame.Normals[i].GetHashCode());
                }
                if (frame.Colors != null)
                {
                    MixInt(ref hash, frame.Colors.Length);
                    // Colors entries are mixed directly as integers, not through GetHashCode as
                    // the float and vector arrays are.
                    for (int i = 0; i < frame.Colors.Length; i++)
                        MixInt(ref hash, frame.Colors[i]);
                }
                if (frame.Triangles != null)
                {
                    MixInt(ref hash, frame.Triangles.Length);
                    for (int i = 0; i < frame.Triangles.Length; i++)
                    {
                        var submesh = frame.Triangles[i];
                        // A null submesh, material or property mixes -1 as a placeholder, so later
                        // entries keep their positions in the hash input.
                        if (submesh == null) { MixInt(ref hash, -1); continue; }
                        MixInt(ref hash, submesh.Length);
                        for (int j = 0; j < submesh.Length; j++)
                            MixInt(ref hash, submesh[j]);
                    }
                }
                if (frame.Materials != null)
                {
                    MixInt(ref hash, frame.Materials.Length);
                    for (int i = 0; i < frame.Materials.Length; i++)
                    {
                        var m = frame.Materials[i];
                        if (m == null) { MixInt(ref hash, -1); continue; }
                        MixString(ref hash, m.Shader);
                        MixString(ref hash, m.Texture);
                        if (m.Keywords != null)
                        {
                            MixInt(ref hash, m.Keywords.Length);
                            for (int k = 0; k < m.Keywords.Length; k++)
                                MixString(ref hash, m.Keywords[k]);
                        }
                        if (m.Properties != null)
                        {
                            MixInt(ref hash, m.Properties.Length);
                            for (int k = 0; k < m.Properties.Length; k++)
                            {
                                PastSceneWire.Property p = m.Properties[k];
                                if (p == null) { MixInt(ref hash, -1); continue; }
                                MixInt(ref hash, p.Type);
                                MixString(ref hash, p.Name);
                                MixString(ref hash, p.Texture);
                                if (p.Values != null)
                                {
                                    MixInt(ref hash, p.Values.Length);
                                    for (int q = 0; q < p.Values.Length; q++)
                                        MixInt(ref hash, p.Values[q].GetHashCode());
                                }
                            }
                        }
                    }
                }
                return hash;
            }

            /// <summary>
            /// While the source is already absent, scans before the next timed refresh are
            /// unnecessary. A pending hazard retransmit is never skipped.
            /// </summary>
            internal bool CanFastSkipInvisible(bool visibleNow, float now)
            {
                // Example with a 1 s cadence: a source last published invisible at t=10 has
                // NextRefreshAt=11. Scans at t=10.3 and t=10.9 that still see it invisible may
                // skip, but the scan at t=11 must run so the refresh goes out.
                return HasSent && !LastVisible && !visibleNow && !LastDamaging
                    && HazardRetransmitRemaining <= 0 && now < NextRefreshAt;
            }

            /// <summary>
            /// First sample and visibility changes publish immediately. Other changes wait the
            /// minimum change interval; unchanged state refreshes at its cadence. Changed-but-
            /// unpublished samples remain eligible rather than being marked sent.
            /// </summary>
            internal bool ShouldPublishFrame(PastSceneWire.Frame frame, float now)
            {
                // The hash is computed on every call, even when the publish is then declined, but
                // it is stored only on publish.
                ulong hash = ComputeFrameHash(frame);
                // Damaging needs all three conditions: a rogue beam, visible, and the exact firing
                // text. For any other source it stays false, so no transition ever fires.
                bool damaging = IsRogueBeam && frame.Visible
                    && string.Equals(frame.Text, RogueBeamFiringText, StringComparison.Ordinal);
                bool transition = IsRogueBeam && HasSent && LastDamaging != damaging;
                // Example: a beam starts firing at t=3 and this call publishes as a transition
                // with the counter set to 3. The next three calls each publish as retransmits and
                // count it down to 0, which makes four publishes in all.
                if (transition) HazardRetransmitRemaining = HazardTransitionRetransmits;
                bool retransmit = !transition && HazardRetransmitRemaining > 0;
                // Visibility counts as changed only after a first send; the first send itself is
                // covered by !HasSent below.
                bool visibilityChanged = HasSent && LastVisible != frame.Visible;
                bool changed = !HasSent || LastHash != hash;
                // Example with a 1 s cadence: after a publish at t=5.00, a changed frame at t=5.05
                // is not yet due and returns false with LastHash untouched. At t=5.10 it still
                // differs and goes out. An unchanged frame waits until t=6.00.
                bool changeDue = changed && (!HasSent || visibilityChanged
                    || now >= LastPublishAt + MinChangeIntervalSeconds);
                if (!HasSent || transition || retransmit || changeDue
                    || now >= NextRefreshAt)
                {
                    // Only kind 2 frames from sources with CacheMeshSnapshots set, and not rogue
                    // beams, use the slower mesh cadence.
                    bool mesh = CacheMeshSnapshots && frame.Kind == 2
                        && !IsRogueBeam;
                    // This is read before HasSent and LastHash are overwritten below. It is true
                    // only when a mesh source republishes an identical frame because its refresh
                    // came due, never for a first send or a content change.
                    LastPublishWasRefresh = mesh && HasSent && LastHash == hash;
                    // The transition publish itself is not counted; only the follow-up retransmits
                    // count the value down.
                    if (retransmit) HazardRetransmitRemaining--;
                    HasSent = true;
                    LastVisible = frame.Visible;
                    LastDamaging = damaging;
                    LastHash = hash;
                    LastPublishAt = now;
                    // Damaging needs IsRogueBeam and mesh excludes it, so the damaging and mesh
                    // cadences can never both apply.
                    NextRefreshAt = now + (damaging
                        ? DamagingRefreshSeconds
                        : (mesh ? MeshRefreshSeconds : StaticRefreshSeconds));
                    return true;
                }
                return false;
            }
        }

        private sealed class PastSceneBody
        {
            public AIActor Actor;
            public GameObject Root;
            public int Token;
        }

        private sealed class PastSceneSend
        {
            public byte[][] Packets;
            public int Next;
        }

        private sealed class SeededDedupState
        {
            public List<GameObject> original;
        }

        /// <summary>
        /// A mutable record for one pickup acquisition. Its outcomes are held as separate booleans
        /// (consumed, inserted, completed, rejected) rather than as one status value, so nothing
        /// here stops several of them from being set together.
        /// </summary>
        private sealed class PickupAcquisition
        {
            public EtgMultiplayerPlugin plugin;
            public PickupState state;
            public PlayerController player;
            public GunInventory inventory;
            public PickupObject source;
            public PickupObject acquired;
            public Gun randomInput;
            public object dungeon;
            public uint epoch;
            public uint generation;
            public int floor;
            public bool attempted;
            public bool busy;
            public bool consumed;
            public bool inserted;
            public bool random;
            public bool completed;
            public bool rejected;
            public bool allowRandom;
            public bool masteryAttempted;
        }

        private sealed class PickupHighlightBinding
        {
            public PickupObject pickup;
            public tk2dBaseSprite sprite;
            public IPlayerInteractable native;
            public int candidateId;
            public Material material;
            public bool owned;
            public float savedCutoff;
            public int pickupId;
        }

        /// <summary>
        /// A plain record in which each pending flag has a matching timestamp: pendingClaim goes
        /// with claimSentAt and pendingShare with shareSentAt.
        /// </summary>
        private sealed class NetPickup
        {
            public int netId;
            public int pickupObjectId;
            public PickupObject pickup;
            public DebrisObject debris;
            public PickupState state;
            public Vector2 position;
            public bool claimed;
            public bool pendingClaim;
            public float claimSentAt;
            public bool claimLogged;
            public bool rejectLogged;
            public Guid owner;
            public bool pendingShare;
            public float shareSentAt;
            public int groundObjectId;
            public byte pedestalVariant;
            public RewardPedestal pedestal;
            public RainbowLootGroup rainbowGroup;
            public bool pendingGroundAlignment;
            public List<Renderer> hiddenDropRenderers;
        }

        private sealed class LocalDrop
        {
            public PickupObject pickup;
            public DebrisObject debris;
            public uint epoch;
            public int floor;
            public uint heartStorageTransaction;
        }

        private sealed class PendingDrop
        {
            public byte[] packet;
            public float sentAt;
            public float retryAt;
            public float retryUntil;
            public float retryDelay;
            public LocalDrop escrow;
            public PickupState state;
            public bool rejected;
            public bool durable;
            public int retractNetId;
            public int retractAttempts;
            public float retractAt;
        }

        /// <summary>
        /// Both sets are readonly and created with the outcome, so they can be filled or cleared
        /// but never replaced. Adding the same Guid twice has no effect.
        /// </summary>
        private sealed class PickupOutcome
        {
            public byte[] packet;
            public byte[] removalPacket;
            public PickupState state;
            public Guid winner;
            public byte slot;
            public PickupObject localPickup;
            public float nextSend;
            public float retryAt;
            public float retryUntil;
            public float retryDelay;
            public readonly HashSet<Guid> beneficiaries = new HashSet<Guid>();
            public readonly HashSet<Guid> acknowledged = new HashSet<Guid>();
        }

        /// <summary>
        /// Remembers results for up to 512 recent operation numbers in a ring indexed by operation
        /// % 512, so a repeated operation can be answered from its stored result.
        /// </summary>
        private sealed class DropReceiptWindow
        {
            public int highest;
            private readonly int[] operations = new int[512];
            private readonly int[] results = new int[512];

            /// <summary>
            /// A hit requires the slot to still hold this exact operation and the operation to lie
            /// within 512 of the highest one recorded. Example: with highest=1000, operation 489
            /// can hit (489 &gt; 488), but 488 cannot, and its slot is the one 1000 now occupies.
            /// Operation numbers must be non-negative, because C# % keeps the sign and a negative
            /// index throws.
            /// </summary>
            public bool TryGet(int operation, out int result)
            {
                int index = operation % 512;
                result = results[index];
                return operation > highest - 512 && operations[index] == operation;
            }

            public void Record(int operation, int result)
            {
                int index = operation % 512;
                // Overwrites whatever operation shared the slot. highest only grows, so recording
                // an older operation never pulls the window back.
                operations[index] = operation;
                results[index] = result;
                highest = Math.Max(highest, operation);
            }
        }

        private struct PickupWait
        {
            public float due;
            public float until;
            private float delay;

            /// <summary>
            /// Exponential backoff in which the delay doubles from a 0.35 s floor up to limit, and
            /// due is set that far ahead. Example with limit 2: successive calls wait 0.35, 0.7,
            /// 1.4, 2 and 2 s. A limit below 0.35 wins outright. As a struct, Retry changes only
            /// the copy it is called on, so a caller must store that copy back.
            /// </summary>
            public void Retry(float now, float limit)
            {
                delay = Math.Min(limit, Math.Max(0.35f, delay * 2f));
                due = now + delay;
            }
        }

        private sealed class PickupState
        {
            /// <summary>
            /// Static, so a single Type-to-bool map is shared by every PickupState instance.
            /// </summary>
            internal static readonly Dictionary<Type, bool> NativeMetronomeSubclasses =
                new Dictionary<Type, bool>();
            public int pickupId;
            public byte kind;
            public byte flags;
            public int ammo;
            public int clip;
            public float timeCooldown;
            public float damageCooldown;
            public int roomCooldown;
            public int uses;
            public List<int> mergedGunIds = new List<int>();
            public List<object> extra = new List<object>();

            /// <summary>
            /// MemberwiseClone copies every scalar field, and both lists then get new List
            /// instances, so adding or removing items on the copy leaves the original's lists
            /// intact. The objects inside extra are still shared between the two.
            /// </summary>
            public PickupState CopyForAcquisition()
            {
                var copy = (PickupState)MemberwiseClone();
                copy.mergedGunIds = new List<int>(mergedGunIds);
                copy.extra = new List<object>(extra);
                return copy;
            }
        }

        private sealed class BattleStandardView
        {
            internal uint Binding;
            internal PlayerBattleStandardWire.Frame Frame;
            internal readonly PlayerBattleStandardVisual Visual = new PlayerBattleStandardVisual();
        }

        private sealed class PlayerBurnBurstPending
        {
            public byte ownerSlot;
            public uint binding;
            public byte[] packet;
            public float expiresAt;
            public readonly List<PlayerBurnBurstTarget> targets = new List<PlayerBurnBurstTarget>();
        }

        private struct PlayerBurnBurstTarget
        {
            public PeerHandle Key;
            public Peer Value;
            public float retryAt;
            private float delay;

            /// <summary>
            /// Per-peer resend backoff in which the delay doubles from 0.05 s and is capped at 0.4
            /// s, giving 0.05, 0.1, 0.2, 0.4 and 0.4 s. Stored in a List, list[i].Retry(now) would
            /// change a temporary copy, so the element must be copied out, updated and assigned
            /// back for retryAt to stick.
            /// </summary>
            public void Retry(float now)
            {
                delay = Math.Min(0.4f, Math.Max(0.05f, delay * 2f));
                retryAt = now + delay;
            }
        }

        /// <summary>
        /// A Harmony prefix/finalizer pair that points the shared playerBurnBurstScope field at the
        /// patched PlayerController while the patched call runs, then puts the earlier value back.
        /// </summary>
        private static class PlayerBurnBurstScope
        {
            public struct State
            {
                internal bool entered;
                internal PlayerController previous;
            }

            public static void Prefix(PlayerController __instance, out State __state)
            {
                // The outer value is saved before it is overwritten, so nested patched calls
                // unwind to the enclosing player rather than to null.
                __state = new State { entered = true, previous = playerBurnBurstScope };
                playerBurnBurstScope = __instance;
            }

            /// <summary>
            /// Harmony runs a finalizer whether or not the original threw, and returning
            /// __exception unchanged rethrows it, so the scope is restored without swallowing
            /// errors. A default State has entered false, and in that case the field is left alone.
            /// </summary>
            public static Exception Finalizer(State __state, Exception __exception)
            {
                if (__state.entered) playerBurnBurstScope = __state.previous;
                return __exception;
            }
        }

        private sealed class CardboardSource
        {
            internal uint Instance;
            internal PlayerController Owner;
            internal GameObject Object;
            internal tk2dSprite Sprite;
            internal tk2dSpriteAnimator Animator;
        }

        private sealed class CardboardView
        {
            internal Peer Owner;
            internal uint Binding;
            internal uint Epoch;
            internal Guid Session;
            internal int Floor;
            internal float At;
            internal PlayerCardboardWire.Frame Frame;
            internal GameObject Ghost;
            internal readonly Dictionary<uint, tk2dSprite> Sprites = new Dictionary<uint, tk2dSprite>();
        }

        /// <summary>
        /// Carries the same owner, binding, epoch, session, floor and time fields as CardboardView,
        /// but holds one sprite instead of a uint-keyed sprite map.
        /// </summary>
        private sealed class CheeseView
        {
            internal Peer Owner;
            internal uint Binding;
            internal uint Epoch;
            internal Guid Session;
            internal int Floor;
            internal float At;
            internal PlayerCheeseWire.Frame Frame;
            internal tk2dSprite Sprite;
            internal GameObject Ghost;
        }

        internal sealed class CigaretteSource
        {
            internal uint Instance;
            internal GameObject Root;
            internal ParticleSystem Smoke;
            internal ushort Previous;
            internal bool Sent;
            internal bool HadParticles;
        }

        private sealed class CigaretteView
        {
            internal PlayerCigaretteVisual Visual;
            internal uint Binding;
            internal uint Applied;
            /// <summary>
            /// State and Events are two separate assemblies, both created with the view and never
            /// replaced.
            /// </summary>
            internal readonly PlayerCigaretteWire.Assembly State = new PlayerCigaretteWire.Assembly();
            internal readonly PlayerCigaretteWire.Assembly Events = new PlayerCigaretteWire.Assembly();
        }

        private sealed class PlayerCosmicView
        {
            internal Peer Owner;
            internal uint Binding;
            internal PlayerCosmicWire.Frame Frame;
            internal readonly PlayerCosmicVisual Visual = new PlayerCosmicVisual();
        }

        private sealed class DownwellSource
        {
            internal uint Instance;
            internal PlayerController Owner;
            internal AfterImageTrailController Controller;
            internal bool Ended;
            internal float Lifetime;
            /// <summary>
            /// Keyed by object, so lookups use the key's own Equals and GetHashCode, which means
            /// reference identity unless the key's type overrides them.
            /// </summary>
            internal readonly Dictionary<object, DownwellShadow> Shadows = new Dictionary<object, DownwellShadow>();
        }

        private sealed class DownwellShadow
        {
            internal uint Instance;
            internal uint Generation;
            internal uint SentGeneration;
            internal ushort SentFlags;
            internal byte Character;
            internal byte Ship;
            internal bool Active;
            internal bool Sent;
            internal object Native;
            internal tk2dSprite Sprite;
            internal PlayerDownwellAfterImageWire.Frame Last;
            internal float NextRestatement;
        }

        private sealed class DownwellView
        {
            internal Peer Owner;
            internal uint Binding;
            internal uint Applied;
            internal readonly PlayerDownwellAfterImageVisual Visual = new PlayerDownwellAfterImageVisual();
        }

        private sealed class PlayerDustCapture
        {
            internal GameActor Owner;
            internal tk2dBaseSprite Sprite;
            internal PlayerDustKind Kind;
            internal bool IgnorePools;
        }

        private sealed class PlayerExplosionSource
        {
            public PlayerController player;
            public Guid session;
            public uint epoch;
            public int floor;
            public bool capturesFreeze;
            public List<DevolverHit> hits;
        }

        /// <summary>
        /// Follows the same save-and-restore pattern as PlayerBurnBurstScope, applied to
        /// pendingPlayerExplosionSource.
        /// </summary>
        private static class MatterAntimatterScope
        {
            public struct State
            {
                internal bool entered;
                internal PlayerExplosionSource previous;
            }

            public static void Prefix(MatterAntimatterProjectileModifier __instance, out State __state)
            {
                __state = new State { entered = true, previous = pendingPlayerExplosionSource };
                // A null modifier is not dereferenced; null is passed to
                // CapturePlayerExplosionSource instead of a projectile.
                pendingPlayerExplosionSource = CapturePlayerExplosionSource(
                    __instance != null ? __instance.projectile : null);
            }

            public static Exception Finalizer(State __state, Exception __exception)
            {
                // Restores the outer source even when the patched call throws, then rethrows by
                // returning __exception.
                if (__state.entered) pendingPlayerExplosionSource = __state.previous;
                return __exception;
            }
        }

        private sealed class JetpackView
        {
            internal uint Binding;
            internal PlayerJetpackWire.Frame Frame;
            internal readonly PlayerJetpackVisual Visual = new PlayerJetpackVisual();
        }

        private sealed class PlayerMeshFrame
        {
            public byte part;
            public byte flags;
            public byte shader;
            public byte layer;
            public ushort pattern;
            public int order;
            public float emission;
            public float blackBullet;
            public float emissiveColorPower;
            public Color32 tint;
            public Vector3[] vertices;
            public Vector2[] uv;
            public Color32[] colors;
            public bool[] received;
            public int chunks;
            public int pendingBytes;
            public float pendingSince;
            /// <summary>
            /// Each frame builds its own NetworkProjectile when it is constructed, so two frames
            /// never share one.
            /// </summary>
            public NetworkProjectile shot = new NetworkProjectile();
        }

        private sealed class LocalPlayerMesh
        {
            public Projectile projectile;
            public tk2dBaseSprite sprite;
            public tk2dSpriteCollectionData collection;
            public PlayerMeshFrame frame;
            public long signature;
            public bool hasSignature;
            public int sentChunks;
            public int queuedBytes;
            public float queuedAt;
            public float lastFullSendAttemptAt;
            public float dirtySince;
            public bool dirty;
            public readonly List<byte[]> sendQueue = new List<byte[]>();
        }

        private sealed class RemotePlayerMesh
        {
            public PlayerMeshFrame frame;
            public Mesh mesh;
            public MeshRenderer renderer;
            public Material material;
            public Material sourceMaterial;
            public int[] indices;
            public Vector3[] normals;
            /// <summary>
            /// Starts at -1, which is outside the ushort range of PlayerMeshFrame.pattern, so the
            /// first frame can never match the cached value.
            /// </summary>
            public int cachedPattern = -1;
        }

        private sealed class PlayerTrailSource
        {
            public Projectile projectile;
            public NetworkProjectile description;
            public tk2dBaseSprite trailSprite;
        }

        private sealed class GenericBeamVisualHandle
        {
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public Material Material;
            public Vector3[] Vertices;
            public Vector2[] Uv;
            public Color32[] Colors;
            public Vector3[] Normals;
            public int[] Indices;
        }

        /// <summary>
        /// Turns CompatBeamMeshFrame data into a Unity mesh object. The handle it returns is opaque
        /// to callers, who pass it back to later Apply calls and finally to Destroy.
        /// </summary>
        private sealed class UnityGenericBeamRenderSink : ICompatBeamRenderSink
        {
            private readonly EtgMultiplayerPlugin plugin;

            public UnityGenericBeamRenderSink(EtgMultiplayerPlugin owner)
            {
                plugin = owner;
            }

            /// <summary>
            /// Returns the handle to keep. It is existingHandle unchanged when the frame cannot be
            /// drawn, and otherwise a GenericBeamVisualHandle that is created on first use or after
            /// its renderer is gone, then updated in place.
            /// </summary>
            public object Apply(object existingHandle, CompatBeamMeshFrame frame)
            {
                // Nothing is created or changed when dummies are disallowed, the frame is null or
                // it has no vertices, so an existing visual keeps its last state.
                if (!plugin.CanCreateEnemyDummies() || frame == null || frame.VertexCount <= 0)
                    return existingHandle;
                var handle = existingHandle as GenericBeamVisualHandle;
                // Unity's overloaded == makes a destroyed renderer compare equal to null, so a
                // handle whose object was destroyed elsewhere gets a new GameObject.
                if (handle == null || handle.Renderer == null)
                {
                    var root = new GameObject("EtgmGenericBeamMesh_" + frame.Header.Slot + "_"
                        + frame.Header.Id);
                    handle = new GenericBeamVisualHandle();
                    handle.Mesh = new Mesh();
                    handle.Mesh.name = root.name;
                    // MarkDynamic tells Unity the buffers are rewritten often, which happens on
                    // every Apply.
                    handle.Mesh.MarkDynamic();
                    root.AddComponent<MeshFilter>().sharedMesh = handle.Mesh;
                    handle.Renderer = root.AddComponent<MeshRenderer>();
                    // If Sprites/Default cannot be found, the handle has no material and every
                    // material step below is skipped, while the mesh still updates.
                    Shader defaultShader = Shader.Find("Sprites/Default");
                    if (defaultShader != null)
                    {
                        handle.Material = new Material(defaultShader);
                        handle.Renderer.sharedMaterial = handle.Material;
                    }
                }
                if (handle.Material != null)
                {
                    // Header.Shader 1 and 2 choose the two game shaders through ShaderCache, and
                    // any other value uses Sprites/Default.
                    Shader shader = frame.Header.Shader == 1
                        ? ShaderCache.Acquire("tk2d/CutoutVertexColorTintableTilted")
                        : frame.Header.Shader == 2
                            ? ShaderCache.Acquire("Brave/LitTk2dCustomFalloffTintableTiltedCutoutEmissive")
                            : Shader.Find("Sprites/Default");
                    // The shader is reassigned only when it differs from the current one, and a
                    // null lookup leaves the previous shader in place.
                    if (shader != null && handle.Material.shader != shader)
                        handle.Material.shader = shader;
                    // Each property is written only when the current shader declares it, so the
                    // same code works with all three choices.
                    if (handle.Material.HasProperty("_EmissivePower"))
                        handle.Material.SetFloat("_EmissivePower", frame.Header.Emission);
                    var tint = new Color32(frame.Header.TintR, frame.Header.TintG,
                        frame.Header.TintB, frame.Header.TintA);
                    // Flag 4 uses the tint as the override colour; without it the override is
                    // transparent black.
                    if (handle.Material.HasProperty("_OverrideColor"))
                        handle.Material.SetColor("_OverrideColor", (frame.Header.Flags & 4) != 0
                            ? tint : new Color32(0, 0, 0, 0));
                    // Flag 8 applies the tint. Without it every channel takes
                    // 255.
                    if (handle.Material.HasProperty("_TintColor"))
                        handle.Material.SetColor("_TintColor", (frame.Header.Flags & 8) != 0
                            ? tint
                            : new Color32((byte)255, (byte)255,
                                (byte)255, (byte)255));
                }
                int vertexCount = frame.VertexCount;
                // Vertices form quads of four with six indices each. Example: 10 vertices give
                // 10/4*6 = 12 indices, and the last two vertices are never drawn.
                int indexCount = vertexCount / 4 * 6;
                // Buffers are reallocated only when the vertex count changes. Normals are all
                // Vector3.back and are filled only at that point, since nothing later writes them.
                if (handle.Vertices == null || handle.Vertices.Length != vertexCount)
                {
                    handle.Vertices = new Vector3[vertexCount];
                    handle.Uv = new Vector2[vertexCount];
                    handle.Colors = new Color32[vertexCount];
                    handle.Normals = new Vector3[vertexCount];
                    handle.Indices = new int[indexCount];
                    for (int i = 0; i < vertexCount; i++) handle.Normals[i] = Vector3.back;
                }
                // frame.Vertices must hold at least VertexCount entries.
                for (int i = 0; i < vertexCount; i++)
                {
                    CompatBeamVertex vertex = frame.Vertices[i];
                    handle.Vertices[i] = new Vector3(vertex.X, vertex.Y, vertex.Z);
                    handle.Uv[i] = new Vector2(vertex.U, vertex.V);
                    handle.Colors[i] = new Color32(vertex.R, vertex.G, vertex.B, vertex.A);
                }
                ushort pattern = frame.Header.Pattern;
                // Header.Pattern packs six 2-bit corner picks, one for each index of a quad, and
                // applies them to every quad. Example: pattern 3492 decodes to 0,1,2,2,1,3, so
                // quad 0 gets indices 0,1,2,2,1,3 and quad 1 gets 4,5,6,6,5,7.
                for (int i = 0; i < indexCount; i++)
                    handle.Indices[i] = i / 6 * 4 + ((pattern >> (i % 6 * 2)) & 3);
                // Clear drops the old triangle list first; otherwise Unity rejects a smaller
                // vertex array while existing triangles still point past its end.
                handle.Mesh.Clear();
                handle.Mesh.vertices = handle.Vertices;
                handle.Mesh.uv = handle.Uv;
                handle.Mesh.colors32 = handle.Colors;
                handle.Mesh.normals = handle.Normals;
                handle.Mesh.triangles = handle.Indices;
                handle.Mesh.RecalculateBounds();
                // Mesh vertices are local to this transform, so the header position offsets the
                // whole beam.
                handle.Renderer.transform.position = new Vector3(frame.Header.PosX,
                    frame.Header.PosY, frame.Header.PosZ);
                handle.Renderer.gameObject.layer = (int)frame.Header.Layer;
                // Flag 2 selects the Player sorting layer, otherwise Default. Flag 1 (below) shows
                // or hides the renderer, so a hidden beam keeps its object and mesh.
                handle.Renderer.sortingLayerName = (frame.Header.Flags & 2) != 0 ? "Player" : "Default";
                handle.Renderer.sortingOrder = (int)frame.Header.SortingOrder;
                handle.Renderer.enabled = (frame.Header.Flags & 1) != 0;
                return handle;
            }

            /// <summary>
            /// Destroys the GameObject, the Mesh and the Material separately, because destroying a
            /// GameObject does not destroy a mesh or material created with new. A null or
            /// non-handle argument is ignored.
            /// </summary>
            public void Destroy(object existingHandle)
            {
                var handle = existingHandle as GenericBeamVisualHandle;
                if (handle == null) return;
                if (handle.Renderer != null) UnityEngine.Object.Destroy(handle.Renderer.gameObject);
                if (handle.Mesh != null) UnityEngine.Object.Destroy(handle.Mesh);
                if (handle.Material != null) UnityEngine.Object.Destroy(handle.Material);
            }
        }

        private sealed class RemotePresentation
        {
            public int reasons;
            public float flashUntil;
            public float hurtFlashUntil;
            public float hurtBlinkUntil;
            public long flashes;
            public long applied;
            public Material ghostMaterial;
            public float ghostShaderFlag;
            public Material hollowMaterial;
            public float hollowShaderFlag;
            public PlayerShotAfterImage hollowTrail;
            /// <summary>
            /// Has six fixed slots, so valid indices are 0 to 5.
            /// </summary>
            public readonly uint[] reasonRevision = new uint[6];
            public bool visible = true;
            public float hurtTriggeredAt = -10f;
        }

        private sealed class GhostBody
        {
            public GameObject ghost;
            public tk2dBaseSprite sprite;
            public tk2dBaseSprite animatorSprite;
            public tk2dSpriteAnimator animator;
        }

        internal sealed class RageFaceSource
        {
            internal EtgMultiplayerPlugin Plugin;
            internal PlayerController Owner;
            internal tk2dSpriteAnimator Animator;
            internal PlayerRageFacePoolReference Reference;
            internal uint Instance;
            internal bool Ended;
            internal bool Sent;
            internal byte Flags;
            internal ushort Clip;
            internal float NextSample;
        }

        private sealed class RageFaceView
        {
            internal uint Binding;
            internal uint Applied;
            internal PlayerRageFaceWire.Frame Frame;
            internal readonly PlayerRageFaceVisual Visual = new PlayerRageFaceVisual();
        }

        private sealed class RageFaceSendTarget
        {
            internal Peer Peer;
            internal int Slot;
            internal uint Binding;
            internal PeerHandle Handle;
            internal bool Accepted;
        }
    }
}
