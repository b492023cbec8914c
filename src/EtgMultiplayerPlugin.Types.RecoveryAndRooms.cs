/*
 * Shows the pause-for-reconnect banner and holds the plain data types used by client recovery,
 * room sync, rockets, settlement screens and sell-pit replay. ReconnectWait works from one number,
 * the active floor from ActiveFloor, where zero means no pause may apply. Set freezes time and
 * locks local input for a chosen seat. Tick and Accept end or adopt that pause when the floor or
 * the peer's state changes, and Draw offers the host buttons that start or end it.
 * RecoveryPickupRefs turns pickup ids and equipment text into their stored form for recovery data
 * and back, guarded by an optional catalog-stamp header.
 */
#pragma warning disable CS8625
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8604
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private sealed partial class ReconnectWait
        {
            /// <summary>
            /// Returns zero whenever the session is not in steady play: not started, left,
            /// restarting, breach return, game over, any settlement phase, loading, the foyer, no
            /// primary player, or a lobby load that has not begun gameplay. Otherwise the host
            /// reports hostFloorCounter and a client reports myFloor. A pause is tied to this
            /// value, so any floor change or loss of play makes it stale.
            /// </summary>
            private static int ActiveFloor(EtgMultiplayerPlugin p)
            {
                if (!p.sessionStarted || p.localSessionLeftNatively || p.pendingFoyerRestart ||
                    NativeBreachReturnSignal() != null || p.gameOverRequested || p.settlementPending ||
                    p.settlementFinalized || p.settlementVisible || p.IsHostOrClientLoading() ||
                    GameManager.Instance.IsFoyer || GameManager.Instance.PrimaryPlayer == null ||
                    (p.lobbyLoadMembers != 0 && !p.lobbyGameplayBegun)) return 0;
                // A non-client that is not hosting also has no active floor.
                if (!p.IsClient) return p.hosting ? p.hostFloorCounter : 0;
                // A client counts only once it has a seat, is not recovering or waiting for a host
                // resume, and has established its floor.
                return p.mySlot != 0 && !p.clientRecoveryRequired && !p.clientHostResumeRequired &&
                    p.ClientFloorEstablished() ? p.myFloor : 0;
            }
            /// <summary>
            /// Slot 0 releases the pause and any nonzero slot starts one tied to the given floor
            /// generation. On the host, each real change bumps rosterRevision so the next roster
            /// broadcast carries it.
            /// </summary>
            private void Set(EtgMultiplayerPlugin p, byte slot, int generation)
            {
                // No-op when nothing changes, so repeated calls neither stack input overrides nor
                // bump the roster. For example, with Slot 2 and floor 5, Set(p, 2, 5) returns at
                // once, and Set(p, 0, x) returns for any x while already cleared.
                if (Slot == slot && (slot == 0 || floor == generation)) return;
                Slot = slot; floor = generation;
                if (slot == 0)
                {
                    target = null;
                    // The clock object is the key for the time-scale multiplier, so clearing must
                    // pass the same object that SetTimeScaleMultiplier used.
                    BraveTime.ClearMultiplier(clock);
                    // The override comes off the player that was locked, not the current primary
                    // player, which may have changed since.
                    if (LockedPlayer != null) LockedPlayer.ClearInputOverride(InputKey);
                    LockedPlayer = null;
                }
                else
                {
                    // The clock is created once, parented under the plugin, and reused for every
                    // later pause.
                    if (clock == null)
                    {
                        clock = new GameObject("EtgmReconnectWaitClock");
                        clock.transform.SetParent(p.transform, false);
                    }
                    LockedPlayer = GameManager.Instance.PrimaryPlayer;
                    LockedPlayer.SetInputOverride(InputKey);
                    // A multiplier of zero stops scaled time while waiting. This is why Draw's
                    // timing uses Time.unscaledTime.
                    BraveTime.SetTimeScaleMultiplier(0f, clock);
                }
                if (!p.IsClient) p.rosterRevision++;
            }
            public void Clear(EtgMultiplayerPlugin p) { Set(p, 0, 0); }
            /// <summary>
            /// Called while a pause is active to decide whether it should end.
            /// </summary>
            public void Tick(EtgMultiplayerPlugin p)
            {
                if (Slot == 0) return;
                // Any change of active floor, including a drop to zero, ends the pause because it
                // was set for one floor only.
                bool clear = ActiveFloor(p) != floor;
                // On the host, the pause also ends when the target's participant entry is gone or
                // has been replaced by another Peer object. It also ends when the target is back
                // under its handle as the same object, with every recovery flag cleared and
                // loadedFloor equal to the paused floor. For example, a pause set on floor 3 ends
                // once that peer reconnects and reports loadedFloor 3 with no recovery pending.
                if (!clear && !p.IsClient && (!p.participants.TryGetValue(target.participantId, out Peer current) ||
                    !ReferenceEquals(current, target) || (p.peers.TryGetValue(target.handle, out Peer reconnected) &&
                    ReferenceEquals(reconnected, target) && !reconnected.recoveryRequired &&
                    !reconnected.hostResumeRequired && !reconnected.transportRecoveryPending &&
                    reconnected.loadedFloor == floor))) clear = true;
                if (!clear) return;
                Clear(p);
                // Only the host broadcasts, so clients learn of the clear from the roster.
                if (!p.IsClient) p.BroadcastRoster();
            }
            /// <summary>
            /// Applies a pause state received in a packet, with the floor as a 16-bit value at
            /// offset 22 and the slot byte at offset 16.
            /// </summary>
            public void Accept(EtgMultiplayerPlugin p, byte[] packet)
            {
                int received = BitConverter.ToUInt16(packet, 22);
                // A floor of zero, or one that differs from the local active floor, is ignored as
                // stale. A matching floor with slot 0 clears the local pause through Set.
                if (received != 0 && received == ActiveFloor(p)) Set(p, packet[16], received);
            }
            /// <summary>
            /// Returns true when the banner was drawn this frame. With no pause active, only a
            /// hosting, started session shows it, and only if some seat is vacant.
            /// </summary>
            public bool Draw(EtgMultiplayerPlugin p)
            {
                int missing = 0;
                if (Slot == 0)
                {
                    if (p.IsClient || !p.hosting || !p.sessionStarted) return false;
                    foreach (Peer seat in p.participants.Values)
                        if (seat.assignedSlot > 0 && !p.peers.ContainsKey(seat.handle)) missing |= 1 << seat.assignedSlot;
                    if (missing == 0) return false;
                }
                int active = ActiveFloor(p);
                // The banner hides with no active floor, under blocking overlays, during the
                // post-click block window, and, when no pause is active yet, until the native
                // floor is ready.
                if (active == 0 || p.IsBlockingOverlayUiOpen() || Time.unscaledTime < p.noticeClickBlockUntil ||
                    (Slot == 0 && !NativeFloorReady(p.currentFloorDescriptor))) return false;
                float scale = p.HudScale();
                // Caps the width at 460 scaled units but leaves a 20-unit scaled margin on each
                // side on narrow screens.
                float width = Mathf.Min(460f * scale, Screen.width - 40f * scale);
                Rect rect = UiSkin.BannerRect(Screen.width * .5f, Screen.height * .28f, width, 72f * scale);
                // The font never drops below 13, even at small HUD scales.
                int size = Mathf.Max(13, Mathf.RoundToInt(14f * scale));
                string text = Slot == 0 ? MenuText("World running · disconnected seats reserved", "世界继续运行 · 已为掉线队友保座") :
                    MenuText("World paused · waiting for ", "世界已暂停 · 等待回归：") + p.DisplayName(Slot);
                UiSkin.DrawBanner(rect, text, size);
                float y = rect.yMax;
                if (Slot == 0)
                {
                    // Seats 1 to 3 are checked against the mask, and each missing seat gets its
                    // own button, stacked 30 scaled units apart (28 tall plus a 2-unit gap).
                    for (int seat = 1; seat <= 3; seat++)
                        if ((missing & 1 << seat) != 0)
                        {
                            string label = MenuText("Pause for ", "暂停等待 ") + slotLabels[seat] + " · " + p.DisplayName(seat);
                            if (UiSkin.DrawButton(new Rect(rect.x, y, width, 28f * scale), label, size))
                            {
                                // target is stored before Set so that Tick can later compare it
                                // with the participant and peer tables. The pause is bound to the
                                // floor active right now.
                                target = p.participants[p.ParticipantForSlot(seat)];
                                Set(p, (byte)seat, active);
                                p.BroadcastRoster();
                                // Returns right after a state change so the rest of the banner is
                                // not drawn against the old state this frame.
                                return true;
                            }
                            y += 30f * scale;
                        }
                }
                else if (!p.IsClient && UiSkin.DrawButton(new Rect(rect.x, y, width, 28f * scale), MenuText("Continue now", "立即继续"), size))
                {
                    // Only the host can end a pause early. The roster broadcast tells clients,
                    // whose Tick does not compare peers.
                    Clear(p); p.BroadcastRoster(); return true;
                }
                else if (!p.IsClient)
                {
                    // Leaves room for the Continue row on frames where it was not clicked, so the
                    // Leave button stays in place. Clients get no Continue row, so their Leave
                    // button sits directly under the banner.
                    y += 30f * scale;
                }
                if (UiSkin.DrawButton(new Rect(rect.x + width * .25f, y, width * .5f, 28f * scale), MenuText("Leave Session", "退出联机"), size))
                {
                    // Blocks notice clicks for one second of real time. Unscaled time is needed
                    // because scaled time may be frozen by the pause.
                    p.noticeClickBlockUntil = Time.unscaledTime + 1f;
                    p.LeaveMultiplayerToMainMenu();
                }
                return true;
            }
        }
        /// <summary>
        /// Field bag for one client journal restore, with no logic of its own. Current and earlier
        /// values sit side by side, such as drops/oldDrops, wallet/walletBefore/walletAfter and
        /// vitals/vitalsBefore. The readonly collections are created with the object, so callers
        /// fill and clear them but never replace them.
        /// </summary>
        private sealed class ClientJournalRestore
        {
            public PlayerController player;
            public GameManager manager;
            public object inventory;
            public object consumables;
            public object health;
            public object dungeon;
            public object data;
            public object descriptor;
            public object loading;
            public ClientRecoveryJournal journal;
            public ClientRecoveryJournal pending;
            public ClientRecoveryJournal snapshot;
            public byte[] bytes;
            public Guid wire, run, participant, host, transportParticipant;
            public uint epoch, binding;
            public uint transportBinding, transportGeneration;
            public uint identityBinding, identityGeneration;
            public uint hitSequence;
            public byte slot;
            public int floor, followedFloor;
            public int npcGeneration, tradeGeneration;
            public int nextDrop;
            public PeerHandle connection;
            public Peer transport, identity;
            public bool started, completed, failed;
            public bool hostResume, recoveryRequired;
            public bool incomeInstalled, incomeRestored;
            public Guid incomeId, incomeBranch;
            public bool positionPending;
            public Vector2 positionBeforeRoomReplay;
            public WalletApplication wallet, walletBefore, walletAfter;
            /// <summary>
            /// Keyed by int operation ids, so each id holds at most one pending drop.
            /// </summary>
            public readonly Dictionary<int, PendingDrop> drops = new Dictionary<int, PendingDrop>();
            public readonly Dictionary<int, PendingDrop> oldDrops = new Dictionary<int, PendingDrop>();
            public readonly Dictionary<int, RecoveryEscrowSnapshot> oldEscrows =
                new Dictionary<int, RecoveryEscrowSnapshot>();
            public readonly Dictionary<int, RecoveryEscrowSnapshot> stagedEscrows =
                new Dictionary<int, RecoveryEscrowSnapshot>();
            public readonly HashSet<int> oldGrants = new HashSet<int>();
            public List<NpcContribution> contributions;
            public PreparedNpcTradeRestore trades;
            public PlayerVitals vitals, vitalsOwner, vitalsBefore;
            public readonly List<GameObject> created = new List<GameObject>();
        }
        /// <summary>
        /// Field bag for one escrowed drop captured during recovery, holding its scene objects,
        /// wire packets and retract-retry bookkeeping.
        /// </summary>
        private sealed class RecoveryEscrowSnapshot
        {
            public LocalDrop escrow;
            public PickupObject pickup;
            public DebrisObject debris;
            public GameObject root, pickupObject;
            public PickupState state;
            public byte[] packet, stateBytes;
            public bool rejected, durable, active;
            public uint epoch;
            public int floor, retractNetId, retractAttempts;
            public float sentAt, retractAt;
        }
        /// <summary>
        /// Field bag for completing a client recovery. Many values come in current and next pairs
        /// (hit/nextHit, downed/nextDowned, coopColor/nextCoopColor) alongside before and after
        /// vitals, so both states are held at once.
        /// </summary>
        private sealed class ClientRecoveryCompletion
        {
            public ClientRecoveryHandshake handshake;
            public Guid nonce;
            public PlayerController player, recoveryOwner, coopOwner;
            public HealthHaver health;
            public UnityEngine.Object body, gun, secondGun, knockback, sprite, animator, firstHand, secondHand;
            public ClientJournalRestore journalReceipt;
            public ClientInventoryPreparation preparation;
            public PlayerVitals vitals, before, after;
            public CoopLife life, lifeBefore;
            public uint hit, rescue, shot, mesh;
            public uint completedEpoch, hostCompletedEpoch;
            public uint nextHit, nextRescue, nextShot, nextMesh;
            public int drop, nextDrop;
            public int deaths;
            public int coopOwnerId, playerId;
            public bool prepared, downed, recoveryDamage, coopDamage, coopCollisions, debug;
            public bool godMode, godMember, suppressAnimation, forceZero;
            public bool started, completed, failed;
            public bool nextDowned, nextCoopDamage, nextCoopCollisions, restoredAlive;
            public Color coopColor, nextCoopColor;
            public byte phase;
            public float recoveryStart, sendTimer;
            public float nativeHealth, nativeArmor, nativeMaximum;
            public float completedAt;
            public bool nativeDamage;
        }
        /// <summary>
        /// One journaled drop, pairing an operation id with its packet and whether it was rejected.
        /// </summary>
        private sealed class RecoveryDrop
        {
            public int operation;
            public byte[] packet;
            public bool rejected;
        }
        /// <summary>
        /// Persisted recovery record for a client. Its collections start empty rather than null,
        /// and npcTransactions starts as a zero-length array.
        /// </summary>
        private sealed class ClientRecoveryJournal
        {
            public Guid identity, host;
            public byte slot;
            public SaveManager.SaveSlot nativeSaveSlot;
            public bool ended;
            public uint epoch, hitSequence, activeItemUseOrdinal;
            public uint? gunSoulWorldSequence;
            public int floor, nextDrop;
            public readonly List<RecoveryDrop> drops = new List<RecoveryDrop>();
            public readonly HashSet<int> grants = new HashSet<int>();
            public readonly List<NpcContribution> npcContributions = new List<NpcContribution>();
            public byte[] npcTransactions = new byte[0];
            /// <summary>
            /// Unlike the readonly lists above, these two can be replaced wholesale.
            /// </summary>
            public List<NpcGunslingTask> gunslingTasks = new List<NpcGunslingTask>();
            public List<NpcWinchesterGame> npcWinchesterGames = new List<NpcWinchesterGame>();
            public Guid incomeBranch;
            public ulong incomeCommit;
            public long incomeCumulative;
            public NpcJailRecovery jail;
            public NpcOxProgress ox;
            public GunSoulRecovery gunSoul;
            public NpcShopRecovery shop;
            public string address;
            public Vector2 position;
            public RecoveryInventory inventory;
            public CrestRecoverySnapshot crest;
            public PlayerVitals vitals;
        }
        /// <summary>
        /// Converts pickup ids, card ids and equipment text between local form and the form stored
        /// in recovery data, using the plugin's pickup wire map. A stamped instance, one whose
        /// header carried the catalog stamp, accepts any id the map can translate. An unstamped one
        /// accepts only ids below 824 that translate to themselves.
        /// </summary>
        internal sealed class RecoveryPickupRefs
        {
            private readonly CompatPickupWireMap map;
            private readonly bool stable;
            /// <summary>
            /// Bound to WriteId and WriteCardId in the constructor, so writers can pass them as
            /// delegates. Through the Func, the kind argument must always be supplied.
            /// </summary>
            internal readonly Func<int, byte, int> StoreId;
            internal readonly Func<int, int> StoreCardId;
            internal byte[] localTrades, storedTrades;
            internal bool Stamped { get { return stable; } }
            private RecoveryPickupRefs(CompatPickupWireMap map, bool stable)
            {
                this.map = map;
                this.stable = stable;
                StoreId = WriteId;
                StoreCardId = WriteCardId;
            }
            /// <summary>
            /// Fails unless the map exists and has no unnamed external pickups or wide local ids.
            /// With external pickups, it writes two zero ulongs and then the catalog stamp.
            /// Otherwise it writes no header at all. The writer instance is cached on the map and
            /// reused.
            /// </summary>
            internal static RecoveryPickupRefs WriteHeader(BinaryWriter writer)
            {
                CompatPickupWireMap map = Instance == null ? null : Instance.pickupWireMap;
                RequireRecovery(map != null && !map.HasUnnamedExternal && !map.HasWideLocalIds, "Pickup directory is not ready for recovery.");
                if (map.HasExternal) { writer.Write(0UL); writer.Write(0UL); writer.Write(map.CatalogStamp); }
                return map.RecoveryWriter ?? (map.RecoveryWriter = new RecoveryPickupRefs(map, map.HasExternal));
            }
            /// <summary>
            /// Reads 16 bytes. If both ulongs are zero, the data is stamped and the following stamp
            /// must equal this installation's CatalogStamp. Otherwise the stream is rewound to
            /// start, so those bytes are read again as payload. At least 16 bytes must remain, or
            /// BinaryReader throws EndOfStreamException.
            /// </summary>
            internal static RecoveryPickupRefs ReadHeader(BinaryReader reader)
            {
                long start = reader.BaseStream.Position;
                ulong first = reader.ReadUInt64(); ulong second = reader.ReadUInt64();
                bool stable = first == 0UL && second == 0UL;
                CompatPickupWireMap map = Instance == null ? null : Instance.pickupWireMap;
                RequireRecovery(map != null && !map.HasUnnamedExternal && !map.HasWideLocalIds, "Pickup directory is not ready for recovery.");
                if (stable) RequireRecovery(reader.ReadUInt64() == map.CatalogStamp, "Saved pickup directory does not match this installation.");
                else reader.BaseStream.Position = start;
                return new RecoveryPickupRefs(map, stable);
            }
            internal int WriteId(int localId, byte kind = 0) { return MapId(localId, kind, true); }
            internal int ReadId(int storedId, byte kind = 0) { return MapId(storedId, kind, false); }
            /// <summary>
            /// Translates through the wire map and rejects negative results. It then looks the
            /// pickup up by its local id (the input when writing, the result when reading) and
            /// checks its equipment kind when kind is nonzero. For example, unstamped data accepts
            /// id 100 only if it maps to 100, and rejects id 900 outright.
            /// </summary>
            private int MapId(int id, byte kind, bool writing)
            {
                int stored = writing ? map.ToWirePickupId(id, false) : map.FromWirePickupId(id, false);
                RequireRecovery(stored >= 0 && (stable || id < 824 && stored == id), "Unknown or unmarked external pickup in recovery.");
                PickupObject pickup = PickupObjectDatabase.GetById(writing ? id : stored);
                RequireRecovery(pickup != null && (kind == 0 || EquipmentKind(pickup) == kind), "Wrong pickup kind in recovery.");
                return stored;
            }
            internal int WriteCardId(int id) { return CardId(id, true); }
            internal int ReadCardId(int id) { return CardId(id, false); }
            /// <summary>
            /// Applies the same acceptance rule as MapId to card ids, but without the database or
            /// kind checks.
            /// </summary>
            private int CardId(int id, bool writing)
            {
                int stored = CompatEquipmentRefs.MapId(map, id, writing);
                RequireRecovery(stored >= 0 && (stable || id < 824 && stored == id), "Invalid or unmarked equipment in recovery card.");
                return stored;
            }
            internal string WriteText(string local) { return EquipmentText(local, true); }
            internal string ReadText(string stored) { return EquipmentText(stored, false); }
            /// <summary>
            /// Null or empty text becomes "" without touching the map. Otherwise, unstamped data is
            /// mapped in the lenient mode (!stable), and a null result fails recovery.
            /// </summary>
            private string EquipmentText(string text, bool writing)
            {
                if (string.IsNullOrEmpty(text)) return "";
                string stored = CompatEquipmentRefs.MapText(map, text, writing, !stable);
                RequireRecovery(stored != null, "Invalid equipment list in recovery.");
                return stored;
            }
        }
        /// <summary>
        /// One received recovery packet queued with its source, peer and the wire, epoch, binding
        /// and floor it was tagged with.
        /// </summary>
        private sealed class RecoveryReceiveWork
        {
            public byte[] packet;
            public PeerHandle source;
            public Peer peer;
            public Guid wire;
            public uint epoch, binding;
            public int floor;
            public bool client;
        }
        private sealed class RecoveryEquipment
        {
            public PickupState state;
            public readonly List<int> mergedGuns = new List<int>();
        }
        /// <summary>
        /// Recovery snapshot of a player's inventory. The value -1 in selectedGun or selectedItem
        /// means nothing is selected.
        /// </summary>
        private sealed class RecoveryInventory
        {
            public byte character, flags;
            public int mastery, challenge, keys, currency, blanks, selectedGun = -1, selectedItem = -1;
            public float health, armor;
            public readonly List<RecoveryEquipment> guns = new List<RecoveryEquipment>();
            public readonly List<RecoveryEquipment> passives = new List<RecoveryEquipment>();
            public readonly List<RecoveryEquipment> actives = new List<RecoveryEquipment>();
            public readonly List<StatModifier> modifiers = new List<StatModifier>();
        }
        private sealed class ReinforcementVfxSource
        {
            public tk2dBaseSprite sprite;
            public tk2dSpriteAnimator animator;
            public ReinforcementVfxWire.Record record;
        }
        private sealed class ReinforcementVfxView
        {
            public tk2dSpriteAnimator animator;
            public bool created;
        }
        private sealed class ReplicaBodyPart
        {
            public tk2dSprite sprite;
            public SpeculativeRigidbody body;
            public byte prefab;
            public Shader phantomRestore;
            public Material ownedMaterial;
            public bool posePrimed;
            public Vector2 offset;
            public float angle;
            public bool collisionPrimed;
            public Vector2 bodyPosition;
            public ReplaySpriteMesh mesh = new ReplaySpriteMesh();
        }
        private sealed class ReplicaBodyFrame
        {
            public byte[] packet;
            public uint sequence;
            public float receivedAt;
            public AIActor actor;
            public bool resetPose;
            public Vector3 renderedHead;
            public float renderedAt = -1f;
            public readonly List<ReplicaBodyPart> parts = new List<ReplicaBodyPart>();
        }
        private sealed class RocketFrame
        {
            public int id;
            public uint sequence;
            public byte phase, flags;
            public Vector3 position;
            /// <summary>
            /// Defaults to unit scale, so a frame with no explicit scale draws at natural size.
            /// </summary>
            public Vector2 scale = Vector2.one;
            public float rotation;
            public int sprite;
            public Vector2 target;
            public int markerSprite;
            public float radius, damage, delay, height, markerHeight;
            public string template;
            public string ownerGuid;
        }
        private sealed class HostRocket
        {
            public SkyRocket rocket;
            public SkyRocket template;
            public RocketFrame frame;
        }
        private sealed class RocketVisual
        {
            public RocketFrame frame;
            public SkyRocket template;
            public tk2dSprite body;
            public tk2dSprite marker;
            public float receivedAt;
        }
        /// <summary>
        /// A rocket end packet kept for resending until peers acknowledge it. acknowledged holds
        /// each acknowledging Guid once.
        /// </summary>
        private sealed class RocketEnd
        {
            public RocketFrame frame;
            public byte[] packet;
            public float nextSend;
            public readonly HashSet<Guid> acknowledged = new HashSet<Guid>();
        }
        /// <summary>
        /// Dictionary key made of owner and template names. Equality compares both strings, and the
        /// hash mixes them with a factor of 397, treating null as 0 so that keys with a null owner
        /// or template still hash.
        /// </summary>
        private struct RocketTemplateKey : IEquatable<RocketTemplateKey>
        {
            public string Owner;
            public string Template;
            public bool Equals(RocketTemplateKey other) { return Owner == other.Owner && Template == other.Template; }
            public override bool Equals(object value) { return value is RocketTemplateKey && Equals((RocketTemplateKey)value); }
            public override int GetHashCode() { return ((Owner == null ? 0 : Owner.GetHashCode()) * 397) ^ (Template == null ? 0 : Template.GetHashCode()); }
        }
        private sealed class RemoteRoomEntryToken
        {
            public RoomHandler room;
            public PlayerController player;
        }
        private sealed class NativeRoomEntryScope
        {
            public EtgMultiplayerPlugin owner;
            public NativeRoomEntryScope previous;
            public RoomHandler room;
            public PlayerController player;
            public bool remote;
        }
        private sealed class RoomLightingObservation
        {
            public byte[] Packet;
            public int TerminalRepeats;
        }
        private sealed class RoomWater
        {
            public RoomHandler room;
            public Component helper;
            public AIActor owner;
            public bool applied, appliedRefl, scanned;
            public float nextScanAt;
            public string found = "none", roomFrom = "none";
        }
        private sealed class OccDiagRoomStat
        {
            public RoomHandler room;
            public int black, mapped;
        }
        private sealed class ClientRoomClearWitness
        {
            public bool seenEnemyCount, sawTerminal;
            public int live;
            public uint birthAfterSequence, cycle, lastClearSequence;
        }
        /// <summary>
        /// Equality always compares guid, hostRealBody, cycle, roomBirthSeq and hasRoom. It then
        /// compares roomKey when hasRoom is true, or position x and y (never z) when it is false.
        /// For example, two terminals in the same room at different positions are equal.
        /// </summary>
        private struct PendingClientRoomClearTerminal : IEquatable<PendingClientRoomClearTerminal>
        {
            public ClientRoomClearBirthStamp stamp;
            public string guid;
            public Vector3 position;
            public bool hostRealBody;
            public bool Equals(PendingClientRoomClearTerminal other)
            {
                return guid == other.guid && hostRealBody == other.hostRealBody &&
                    stamp.cycle == other.stamp.cycle && stamp.roomBirthSeq == other.stamp.roomBirthSeq &&
                    stamp.hasRoom == other.stamp.hasRoom &&
                    (!stamp.hasRoom || stamp.roomKey == other.stamp.roomKey) &&
                    (stamp.hasRoom || position.x == other.position.x && position.y == other.position.y);
            }
            public override int GetHashCode()
            {
                // Hashes on the same spatial choice that Equals uses, so equal values always hash
                // alike. Leaving cycle and hostRealBody out only widens buckets.
                int spatial = stamp.hasRoom ? stamp.roomKey : position.x.GetHashCode() ^ position.y.GetHashCode();
                return spatial ^ (int)stamp.roomBirthSeq ^ (guid == null ? 0 : guid.GetHashCode());
            }
        }
        private sealed class NetworkRoom
        {
            public IntVector2 origin;
            public byte flags, remoteDoorRevision;
            public int enemies;
            public uint sequence;
        }
        /// <summary>
        /// Tracks nesting through the shared static scopeDepth. Creating a scope increments it and
        /// records the new depth.
        /// </summary>
        internal sealed class RoomProcessingScope
        {
            private int closed;
            public int Depth;
            public RoomProcessingScope() { Depth = System.Threading.Interlocked.Increment(ref scopeDepth); }
            public bool Close()
            {
                // Exchange makes closing idempotent. Only the first Close decrements the depth and
                // returns true, and later calls return false, even across threads.
                if (System.Threading.Interlocked.Exchange(ref closed, 1) != 0) return false;
                System.Threading.Interlocked.Decrement(ref scopeDepth);
                return true;
            }
        }
        private sealed class ScarfMeshView
        {
            public GameObject root;
            public MeshFilter filter;
            public MeshRenderer renderer;
            public Mesh mesh;
            public bool sourceVisible;
        }
        private sealed class SettlementViewRow
        {
            public int slot;
            public bool present, known;
            /// <summary>
            /// Cells default to "-" so unknown stats render as a dash rather than blank.
            /// </summary>
            public string label = "-", tooltip = "", damage = "-", share = "-", kills = "-", deaths = "-";
            public string revives = "-", taken = "-", participation = "-", state = "", badge = "";
            public string bossDamage = "-", bossKills = "-";
            public readonly List<string> statLabels = new List<string>();
            public readonly List<string> statValues = new List<string>();
            /// <summary>
            /// statNumbers appears to run parallel to statLabels and statValues for numeric
            /// sorting; callers keep the three lists in step.
            /// </summary>
            public readonly List<double> statNumbers = new List<double>();
            public readonly List<int> items = new List<int>();
            public double damageValue;
            public bool hasResources;
            public string healthLine = "", armorLine = "", keysLine = "", currencyLine = "", blanksLine = "";
        }
        private sealed class SettlementViewModel
        {
            public SettlementViewKeyCache.Key inputs;
            public int tab, sort;
            /// <summary>
            /// Sorting starts descending by default.
            /// </summary>
            public bool twoRow, descending = true;
            /// <summary>
            /// -1 means no row is selected.
            /// </summary>
            public int selectedSlot = -1;
            public string titleLine = "", scopeLine = "", detailLine = "";
            public string summaryDamage = "-", summaryDuration = "-", summaryBosses = "-";
            public readonly List<SettlementViewRow> rows = new List<SettlementViewRow>();
            public readonly List<string> networkLines = new List<string>();
            public string bossLine = "";
            public readonly List<string> bossLines = new List<string>();
            public readonly List<SettlementViewRoom> rooms = new List<SettlementViewRoom>();
        }
        private sealed class SettlementViewRoom
        {
            public string room = "";
            public double damage;
            public string damageText = "-";
            public int kills, bosses;
            public bool frozen;
        }
        private sealed class SettlementPortrait
        {
            public Texture texture;
            public Rect uv;
        }
        private sealed class SellPitDelivery
        {
            public float nextSend;
            public readonly List<byte[]> stages = new List<byte[]>();
            /// <summary>
            /// Keyed by uint, so each key keeps one acknowledged value, and a later acknowledgement
            /// overwrites the earlier one.
            /// </summary>
            public readonly Dictionary<uint, uint> acknowledged = new Dictionary<uint, uint>();
        }
        private sealed class SellPitReplay
        {
            public uint revision;
            public float hold;
            public bool awaitingAck;
            /// <summary>
            /// SortedDictionary iterates in ascending key order, so pending stages replay in
            /// revision order whatever order they arrived in.
            /// </summary>
            public readonly SortedDictionary<uint, byte[]> pending = new SortedDictionary<uint, byte[]>();
            /// <summary>
            /// -1 marks that no frame has been recorded yet.
            /// </summary>
            public int frame = -1;
        }
        private sealed class SellPickupPresentation
        {
            public int id;
            public uint revision;
            public PickupState state;
            public Guid owner;
            public Vector2 position;
            public float scale, nextSend;
            public NetPickup entry;
            public byte[] packet;
            public byte[] firstPacket;
            public float nextBeginRetry;
            public bool firstSeen, beginAcknowledged;
            public Vector2 firstPosition, displayPosition;
            public float firstScale, displayScale;
            public readonly HashSet<uint> recipients = new HashSet<uint>();
            public readonly HashSet<uint> acknowledged = new HashSet<uint>();
            /// <summary>
            /// -1 means the begin or display step has not happened on any frame yet.
            /// </summary>
            public int beginFrame = -1, displayFrame = -1;
        }
    }
}
#pragma warning restore CS8625
#pragma warning restore CS8602
#pragma warning restore CS8603
#pragma warning restore CS8604
