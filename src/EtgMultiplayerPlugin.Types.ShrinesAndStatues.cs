/*
 * Declares the plugin's nested state types: snapshots of a past entry and a pre-Ark loadout, a
 * memo key for the settlement view, per-peer shadow rig firing state, and shrine interaction,
 * lease, replay and delivery records. It also holds replication records for spectre, statue eye,
 * statue trail and status crystal visuals, a pool of Steam lobby call results, and a Steam P2P
 * transport. Most shrine records are plain field bags that other plugin code fills, while
 * `CopyForSettlement` and `CopyForReplay` make shallow clones bound to a newer lease.
 * `ShrineConversationIterator` wraps a shrine coroutine so every step runs with a fresh
 * `ShrineConversationStep` installed on the plugin. In the transport, `Receive` calls
 * `TryReadSteamPacket`, which rotates over four channels, drains and closes senders of packets the
 * size policy refuses, and marks itself Failed when a packet cannot be read at all.
 */
using System;
using BepInEx;
using HarmonyLib;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using Steamworks;
using UnityEngine;
using PK = PickupObject.ItemQuality;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plain record of one past entry: the player slot, character, scene name, two past-type
        /// flags and a display name, with no behavior.
        /// </summary>
        private sealed class SequentialPastEntry
        {
            public int slot;
            public PlayableCharacters character;
            public string scene;
            public bool isCoopPast;
            public bool isGunslingerPast;
            public string displayName;
        }

        /// <summary>
        /// One saved gun, stored as its pickup id with the ammo it held.
        /// </summary>
        private sealed class SavedGunEntry
        {
            public int pickupId;
            public int ammo;
        }

        /// <summary>
        /// Field bag for a player's resources, health values, guns with ammo, and passive and
        /// active item ids; it captures nothing by itself.
        /// </summary>
        private sealed class PreArkLoadoutSnapshot
        {
            public int keys;
            public int currency;
            public int blanks;
            public float armor, maxHealth, currentHealth;
            public readonly List<SavedGunEntry> guns = new List<SavedGunEntry>();
            public readonly List<int> passiveIds = new List<int>();
            public readonly List<int> activeIds = new List<int>();
            /// <summary>
            /// Starts at -1 rather than 0, so it stays distinct from pickup id 0 until a current
            /// gun is recorded.
            /// </summary>
            public int currentGunPickupId=-1;
        }

        // One-entry memo: Key holds every input that changes what the settlement view draws;
        // the damage text is reformatted only when the damage value changes.
        private sealed class SettlementViewKeyCache
        {
            /// <summary>
            /// Raw bit pattern of the last formatted damage; comparing bits instead of doubles lets
            /// a NaN value match itself, so it is not reformatted on every call.
            /// </summary>
            private long damageBits;
            private string damageF1;
            public Key Capture(EtgMultiplayerPlugin game)
            {
                long bits=BitConverter.DoubleToInt64Bits(game.worldUnknownDamage);
                // The null check forces formatting on the first call even when the damage bits are
                // zero; for example 12.345 becomes "12.3", with a '.' separator in every locale
                // because of the invariant culture.
                if(damageF1==null || damageBits!=bits){damageBits=bits;damageF1=game.worldUnknownDamage.ToString("F1",CultureInfo.InvariantCulture);}
                // A fresh key is built on every call; once the settlement is finalized the boss
                // count comes from the settlement copy, otherwise from the live count, and names
                // are read for slots 0 to 3.
                Key key=new Key{finalized=game.settlementFinalized,revision=game.settlementRevision,checksum=game.settlementChecksum,tab=game.settlementTab,sort=game.settlementSort,descending=game.settlementSortDescending,selectedSlot=game.settlementSelectedSlot,widthBucket=game.SettlementWidthBucket(),integrity=game.settlementIntegrity,backlog=game.settlementIncompleteBacklog,participants=game.participantHistory.Count,damageF1=damageF1,roomEvents=game.roomLedgerEvents,bosses=game.settlementFinalized?game.settlementBossesKilled:game.bossesKilled,cardUpdates=game.statsCardRefreshUpdates,name0=game.DisplayName(0),name1=game.DisplayName(1),name2=game.DisplayName(2),name3=game.DisplayName(3)};
                return key;
            }
            /// <summary>
            /// Value snapshot of every input the settlement view depends on; two keys are compared
            /// with `Equals(Key)`, so an unchanged key means nothing visible changed.
            /// </summary>
            public struct Key
            {
                public bool finalized,descending;
                public uint revision,checksum;
                public int tab,sort,selectedSlot,widthBucket,participants;
                public byte integrity;
                public long backlog,roomEvents,bosses,cardUpdates;
                public string damageF1,name0,name1,name2,name3;
                /// <summary>
                /// Compares every field, and string `==` compares text by value, so two keys built
                /// from the same data match even when their strings are different instances.
                /// </summary>
                public bool Equals(Key other)
                {
                    return finalized==other.finalized && revision==other.revision && checksum==other.checksum && tab==other.tab && sort==other.sort && descending==other.descending &&
                           selectedSlot==other.selectedSlot && widthBucket==other.widthBucket && integrity==other.integrity && backlog==other.backlog &&
                           participants==other.participants && roomEvents==other.roomEvents && bosses==other.bosses && cardUpdates==other.cardUpdates && damageF1==other.damageF1 &&
                           name0==other.name0 && name1==other.name1 && name2==other.name2 && name3==other.name3;
                }
            }
        }

        /// <summary>
        /// Per-peer state for driving a local `PlayerController` from a remote peer, with separate
        /// fire, semi-auto timer, relay, beam restart and trick-alternate state for the primary and
        /// secondary guns.
        /// </summary>
        private sealed class ShadowPeerRig {
            public PlayerController pc;
            public GameObject root;
            /// <summary>
            /// Starts at `ushort.MaxValue` rather than 0, so it does not equal gun id 0 before a
            /// gun is assigned.
            /// </summary>
            public ushort activeGunId=ushort.MaxValue;
            public byte charIdentity;
            public Gun activeGun;
            public bool wasFiring;
            public ushort lastPrimaryShot,lastSecondaryShot;
            public bool primaryFireHeld;
            public float semiAutoTimer,activeDynamicRelayUntil;
            public float primaryBeamRestartNextAt;
            public bool primaryTrickAlternate;
            public Gun secondaryGun;
            public bool secondaryWasFiring, secondaryFireHeld;
            public float secondarySemiAutoTimer;
            public float secondaryDynamicRelayUntil;
            public float secondaryBeamRestartNextAt;
            public bool secondaryTrickAlternate;
            public ushort secondaryGunId=ushort.MaxValue;
            public IntVector2 lastRoomCell;
            public bool hasRoomCell;
        }

        /// <summary>
        /// Tracks one shrine use from request to completion: identifiers, payment and donation
        /// choice, the outcome with its cell, the packet with its retry timing and attempt count,
        /// progress flags, held use counts and the lease it was taken under.
        /// </summary>
        private sealed class PendingShrineInteraction
        {
            public int shrineId; public uint txn; public Component shrine; public PlayerController player; public Gun paymentGun;
            public bool requiresPaymentGun; public byte donationSlot, donationMask; public ShrineKind kind; public ShrineOutcome outcome;
            public IntVector2 outcomeCell; public byte[] packet; public float firstSentAt, nextRetryAt; public int attempts;
            public bool granted, expectRelay, effectQueued, effectDone, failed, cancelled, committed, relayReceived, lockReleased, conversationHeld, admitting, hostRoll,
                settlementOnly, stateApplied;
            public int heldUses,heldTotal;
            public bool heldReusable;
            public byte stateFlags;
            public float grantedAt;
            public ShrineLease lease;
            public bool effectStarted;
            public ShrineConversationStep conversation;
            /// <summary>
            /// `MemberwiseClone` is shallow, so the copy shares `packet`, `shrine`, `player` and
            /// `paymentGun` with the original; the copy is rebound to the current lease, marked
            /// settlement-only, has its queued and admitting flags cleared, and drops its
            /// conversation step.
            /// </summary>
            public PendingShrineInteraction CopyForSettlement(ShrineLease current)
            {
                PendingShrineInteraction copy=(PendingShrineInteraction)MemberwiseClone();
                copy.lease=current; copy.settlementOnly=true; copy.effectQueued=false; copy.admitting=false; copy.conversation=null;
                return copy;
            }
        }
        /// <summary>
        /// Queued replay of one shrine transaction: its state flags, outcome, cell, chest result
        /// and delivery targets, with queue and retry timing and progress flags.
        /// </summary>
        private sealed class ShrineReplayEntry
        {
            public int shrineId; public byte stateFlags; public uint txn; public ShrineOutcome outcome; public IntVector2 cell;
            public ShrineChestResult chestResult;
            public bool spawn;
            public readonly List<ShrineDeliveryTarget> chestTargets=new List<ShrineDeliveryTarget>();
            public float queuedAt, nextAttemptAt, retryDelay;
            public ShrineLease lease;
            public ShrineTransactionKey key;
            public ShrineAcceptedState accepted;
            public bool attempted, done, failed, queued;
            /// <summary>
            /// The clone is shallow, so `chestTargets` is the same list object in both copies and a
            /// target added through one shows in the other; only the lease and the queued flag
            /// differ.
            /// </summary>
            public ShrineReplayEntry CopyForReplay(ShrineLease current)
            {
                ShrineReplayEntry copy=(ShrineReplayEntry)MemberwiseClone();
                copy.lease=current; copy.queued=false;
                return copy;
            }
        }
        /// <summary>
        /// A host-side shrine use request kept with its raw packet, slot, floor, epoch, connection
        /// generation, source handle, receive time and lease.
        /// </summary>
        private sealed class PendingHostShrineUse { public byte[] packet; public int slot,floor;
            public uint epoch,connectionGeneration; public PeerHandle source;
            public float receivedAt; public ShrineLease lease; }
        /// <summary>
        /// Bundles the identities, bindings, generations, peers and handles for local, owner and
        /// host, plus floor, slots, dungeon and checkpoint context, so shrine work can be tied to
        /// the conditions it started under.
        /// </summary>
        private sealed class ShrineLease
        {
            public object lifetime; public bool client,started,enabled,hosting,transportReady,recoveryBlocked;
            public uint epoch,localBinding,ownerBinding,ownerGeneration,hostGeneration,hostBinding,hostTransportBinding,hostIdentityGeneration,ownerIdentityGeneration;
            public Guid wire;
            public Guid localParticipant,ownerParticipant,hostParticipant,hostTransportParticipant;
            public Peer owner,ownerIdentity,hostPeer,hostIdentity;
            public PlayerController localPlayer;
            public PeerHandle host,ownerHandle,ownerIdentityHandle;
            public int floor,localSlot,ownerSlot;
            public UnityEngine.Object dungeon;
            public CheckpointNativeContext checkpoint;
        }

        /// <summary>
        /// Per-transaction accepted state: key, lease, flags, verdict, donation data, bound shrine,
        /// a set of attempt and result flags, and links to the state and outcome replay entries.
        /// </summary>
        private sealed class ShrineAcceptedState
        {
            public ShrineTransactionKey key;
            public ShrineLease lease;
            public byte flags;
            public ShrineVerdict verdict;
            public bool donationEvent;
            public uint donationRevision;
            public Component shrine;
            public bool targetBound;
            public bool stateAttempted,stateDone,stateFailed,stateFeedbackAttempted,ammoAcceptAttempted,reusableShrineAcceptAttempted,standardShrineAcceptAttempted;
            public ShrineReplayEntry stateReplay,outcomeReplay;
        }
        /// <summary>
        /// One delivery recipient: peer and identity handles, slot, binding and generation numbers,
        /// participant id, and sent and retired flags with due and last-attempt times.
        /// </summary>
        private sealed class ShrineDeliveryTarget
        {
            public Peer peer,identity;
            public PeerHandle handle,identityHandle;
            public int slot;
            public uint binding,generation,identityGeneration;
            public Guid participant;
            public bool stateSent,retired;
            public float due,lastAttempt;
        }
        /// <summary>
        /// Outgoing state and outcome payloads for one transaction, with its target list and a
        /// cursor into it.
        /// </summary>
        private sealed class ShrineDelivery
        {
            public ShrineTransactionKey key;
            public ShrineLease lease;
            public byte[] state,outcome;
            public List<ShrineDeliveryTarget> targets;
            public int cursor;
            public bool repeat;
        }
        /// <summary>
        /// Authority-side record of one shrine request with its lease, shrine, player, native
        /// attempt and success flags, and the resulting outcome and cell.
        /// </summary>
        private sealed class ShrineAuthorityTransaction
        {
            public ShrineUseRequest request;
            public ShrineLease lease;
            public Component shrine;
            public PlayerController player;
            public bool nativeAttempted,nativeSucceeded,failed;
            public ShrineOutcome outcome;
            public IntVector2 cell;
        }
        /// <summary>
        /// Context for one native shrine call: the plugin, lease, shrine, player and owning
        /// transaction, flags for entry, finish, failure and cost rejection, the use count at entry
        /// and the donation mask.
        /// </summary>
        private sealed class ShrineNativeInvocation
        {
            public EtgMultiplayerPlugin plugin;
            public ShrineLease lease;
            public Component shrine;
            public PlayerController player;
            public ShrineAuthorityTransaction transaction;
            public bool allowEntry,finished,failed;
            public bool costRejected;
            public int usesAtEntry;
            public byte donationMask;
        }
        /// <summary>
        /// State for one step of a shrine conversation, created by `ShrineConversationIterator` and
        /// filled while that step runs.
        /// </summary>
        private sealed class ShrineConversationStep
        {
            public Component shrine;
            public ShrineLease lease;
            public bool suppressed,reusable,releaseExtra;
            public int uses,total;
            public PendingShrineInteraction pending;
        }
        /// <summary>
        /// Wraps a shrine conversation enumerator so each `MoveNext` runs inside its own step: a
        /// new `ShrineConversationStep` with a lease from `CaptureShrineLease(null)` is installed
        /// as the plugin's current step, and afterwards it is handed to
        /// `FinishShrineConversationStep`.
        /// </summary>
        private sealed class ShrineConversationIterator : IEnumerator,IDisposable
        {
            private readonly EtgMultiplayerPlugin plugin;
            private readonly Component shrine;
            private readonly IEnumerator original;
            public ShrineConversationIterator(EtgMultiplayerPlugin plugin,Component shrine,IEnumerator original)
            { this.plugin=plugin; this.shrine=shrine; this.original=original; }
            public object Current{get{return original.Current;}}
            public bool MoveNext()
            {
                ShrineConversationStep previous=plugin.shrineConversationStep;
                ShrineConversationStep step=new ShrineConversationStep{shrine=shrine,lease=plugin.CaptureShrineLease(null)};
                plugin.shrineConversationStep=step;
                // The finally block puts back the previous step before finishing this one, so
                // nested wrappers unwind in order and the step is finished even when the wrapped
                // `MoveNext` throws.
                try{return original.MoveNext();}
                finally{plugin.shrineConversationStep=previous;plugin.FinishShrineConversationStep(step);}
            }
            public void Reset(){original.Reset();}
            /// <summary>
            /// Only forwards `Dispose` when the wrapped enumerator implements `IDisposable`;
            /// iterator-method enumerators do, so their finally blocks run.
            /// </summary>
            public void Dispose(){IDisposable disposable=original as IDisposable; if(disposable!=null) disposable.Dispose();}
        }

        /// <summary>
        /// Sender-side spectre phase state: phase, copy count, angle, revision, and the time the
        /// phase was entered.
        /// </summary>
        private sealed class SpectrePhaseBroadcast
        {
            public byte phase,count;
            public float angle;
            public uint revision;
            /// <summary>
            /// `lastSent` starts at -99 so the first comparison against the current time sees a
            /// long gap.
            /// </summary>
            public float enteredAt,lastSent=-99f;
        }
        private sealed class ClientSpectreView
        {
            public byte phase;
            /// <summary>
            /// Starts at 255 instead of matching `phase`'s default of 0, so a received phase 0
            /// still differs from the applied value.
            /// </summary>
            public byte appliedPhase=255;
            public SpectreTeleportBehavior behavior;
            public AIShooter shooter;
            public tk2dBaseSprite mainShadow;
            public tk2dBaseSprite[] copyShadows;
            /// <summary>
            /// Starts as an empty array so length checks and loops work before any copies are
            /// assigned.
            /// </summary>
            public AIAnimator[] copies=new AIAnimator[0];
            public byte count;
            public float angle;
            public uint revision;
            public bool resolved;
        }

        /// <summary>
        /// Receives equipment text for one identity and settlement at a given revision, with its
        /// assembly buffer and the live and history rows it was last applied to.
        /// </summary>
        private sealed class StatsEquipmentTransfer
        {
            public Guid identity,settlement;
            public uint revision;
            public string text;
            public readonly VitalsEquipmentWire.Assembly assembly=new VitalsEquipmentWire.Assembly();
            public PlayerRunStats appliedLiveRow, appliedHistoryRow;
        }

        /// <summary>
        /// Host-side statue eye state; `sources` maps each sprite to a numeric id and `nextId` is
        /// the counter for new ids.
        /// </summary>
        private sealed class StatueEyeOwner
        {
            public AIActor actor;
            public BossStatueController statue;
            public uint nextId;
            public float visibleAt=-1000f;
            public readonly Dictionary<tk2dSprite,uint> sources=new Dictionary<tk2dSprite,uint>();
        }
        /// <summary>
        /// Client-side statue eye state, keyed by the same numeric ids, holding a replayed mesh and
        /// a sprite for each.
        /// </summary>
        private sealed class StatueEyeView
        {
            public AIActor actor;
            public uint sequence;
            public readonly Dictionary<uint,ReplaySpriteMesh> meshes=new Dictionary<uint,ReplaySpriteMesh>();
            public readonly Dictionary<uint,tk2dSprite> sprites=new Dictionary<uint,tk2dSprite>();
            public ChargeTemplate template;
        }
        /// <summary>
        /// Host-side trail record for one statue actor: its trail level and when it became visible.
        /// </summary>
        private sealed class StatueTrailOwner
        {
            public AIActor actor;
            public BossStatueController statue;
            public byte level;
            public float visibleAt;
        }
        /// <summary>
        /// Client-side trail state, with staging and resource objects and one `LineRenderer` per
        /// trail id.
        /// </summary>
        private sealed class StatueTrailView
        {
            public AIActor actor;
            public uint sequence;
            public byte level;
            public GameObject staging;
            public GameObject resource;
            public readonly Dictionary<uint,LineRenderer> trails=new Dictionary<uint,LineRenderer>();
        }
        /// <summary>
        /// Collects a chunked trail message for one sequence; `expected` sets how many chunk slots
        /// must be filled.
        /// </summary>
        private sealed class StatueTrailAssembler
        {
            public uint sequence;
            public int expected,total;
            public byte level;
            public bool visible;
            public float startedAt;
            public byte[][] chunks;
            /// <summary>
            /// True only when the chunk array exists, has exactly `expected` slots and none is
            /// null; with expected 3 and chunks [a, null, c] it is false, and with expected 0 and
            /// an empty array it is true.
            /// </summary>
            public bool Complete
            {
                get{
                    if(chunks==null || chunks.Length!=expected) return false;
                    for(int i=0;i<chunks.Length;i++) if(chunks[i]==null) return false;
                    return true;
                }
            }
        }
        /// <summary>
        /// Host-side status crystal: the spawned object, its actor, effect data, the wire record
        /// and a captured flag.
        /// </summary>
        private sealed class StatusCrystalHost
        {
            public GameObject instance;
            public AIActor actor;
            public RuntimeGameActorEffectData effectData;
            public StatusCrystalsWire.Record record;
            public bool captured;
        }
        /// <summary>
        /// Client-side status crystal: the spawned object and sprite, the record it shows, and a
        /// detached flag.
        /// </summary>
        private sealed class StatusCrystalClient
        {
            public GameObject instance;
            public tk2dSprite sprite;
            public StatusCrystalsWire.Record record;
            public bool detached;
        }
        /// <summary>
        /// Pool of reusable Steam call-result slots; `Reserve` reuses the first idle slot or
        /// appends a new one, and `Count` counts the slots still waiting on a result.
        /// </summary>
        private sealed class SteamLobbyCalls<T>
        {
            private readonly List<Slot> slots=new List<Slot>(4);
            public int Count{get{int count=0;foreach(Slot slot in slots) if(slot.Pending) count++;return count;}}
            public Slot Reserve(Action<T,bool> handler)
            {
                // A slot is idle only when it has no handler and is not running one, so a handler
                // that reserves a new call from inside its own completion cannot be given its own
                // slot back.
                foreach(Slot slot in slots) if(slot.Idle) return slot.Reserve(handler);
                Slot fresh=new Slot(); slots.Add(fresh); return fresh.Reserve(handler);
            }
            public void CancelAll()
            {
                foreach(Slot slot in slots) if(slot.Pending) slot.Cancel();
            }
            public sealed class Slot
            {
                private readonly CallResult<T> result;
                private Action<T,bool> completion;
                private bool dispatching;
                /// <summary>
                /// Each slot builds one `CallResult&lt;T&gt;` with `Complete` as its callback and
                /// reuses it for every call.
                /// </summary>
                public Slot(){result=CallResult<T>.Create(Complete);}
                public bool Pending{get{return completion!=null;}}
                public bool Idle{get{return !Pending && !dispatching;}}
                public Slot Reserve(Action<T,bool> handler){completion=handler;return this;}
                public void Set(SteamAPICall_t call)
                {
                    // Throwing on an invalid call handle leaves the handler from `Reserve` in
                    // place, so the slot still counts as pending until `Cancel`.
                    if(call==SteamAPICall_t.Invalid) throw new InvalidOperationException("Steam did not start the lobby request.");
                    result.Set(call);
                }
                /// <summary>
                /// Clearing the handler first means nothing is dispatched for this slot even if
                /// Steam still delivers the cancelled result.
                /// </summary>
                public void Cancel(){completion=null;result.Cancel();}
                private void Complete(T value,bool io)
                {
                    // The handler is read and cleared before it runs, so one result fires it at
                    // most once; `dispatching` keeps the slot from being reused during the call,
                    // and the finally block resets it even if the handler throws.
                    Action<T,bool> handler=completion; completion=null; if(handler==null) return;
                    dispatching=true; try{handler(value,io);}finally{dispatching=false;}
                }
            }
        }

        // Steam P2P transport polling four receive channels in turn.
        private sealed partial class SteamP2PTransport : ITransport, IDisposable, IReceiveBacklogProbe
        {
            /// <summary>
            /// Called with the sender's text Steam id; returning false makes `Receive` reject the
            /// packet and close that sender's session.
            /// </summary>
            public Func<string,bool> Authorize;
            public int MaxDatagramBytes{get{return 1200;}}
            public const int ProbeBufferBytes=1024*1024; // larger than every legal inbound datagram (<= MaxDatagramBytes)
            private TransportState state;
            /// <summary>
            /// Index of the channel to poll first on the next read, cycling 0 to 3; after a read on
            /// channel 2 the next poll starts at channel 3, so a busy channel cannot starve the
            /// others.
            /// </summary>
            private int nextReceiveChannel;
            public long PhysicalReceives,SendsAttempted,SendsSent,SendsFailed;
            public long SendsRefusedOversize,SendsNotConnected,SendsInvalidPackets;
            public long OversizeDrained,OversizeUnreadable,ReceiveErrors;
            public TransportState State{get{return state;}}
            /// <summary>
            /// Returns 0 when the transport is closed or failed, or if Steam throws; otherwise it
            /// checks channels 0 to 3 in fixed order and returns the first waiting size, clamped to
            /// at least 1 so a reported 0-byte packet still counts as pending, and at most
            /// `int.MaxValue`.
            /// </summary>
            public int PendingBytes
            {
                get
                {
                    if(state==TransportState.Closed || state==TransportState.Failed) return 0;
                    for(int channel=0;channel<4;channel++)
                    {
                        uint size;
                        try{if(SteamNetworking.IsP2PPacketAvailable(out size,channel)) return Math.Max(1,(int)Math.Min(size,int.MaxValue));}
                        catch(Exception){return 0;}
                    }
                    return 0;
                }
            }
            public bool HasPendingReceive{get{return PendingBytes>0;}}
            public int PeerCount{get{return peersById.Count;}}
            /// <summary>
            /// A zero Steam id, a refusal from Steam or an exception each return false with an
            /// error code; on success any failure mark for the peer is removed, `LastError` is
            /// cleared only if there was one, a handle is registered and the transport is
            /// Connected.
            /// </summary>
            public bool Accept(CSteamID peer,out string error)
            {
                error="";
                if(peer.m_SteamID==0ul){error="empty-peer";return false;}
                try
                {
                    if(!SteamNetworking.AcceptP2PSessionWithUser(peer))
                    {
                        error="accept-refused";
                        return false;
                    }
                }
                catch(Exception e)
                {
                    error="accept-exception:"+e.Message;
                    return false;
                }
                if(failedPeers.Remove(peer.m_SteamID)) LastError="";
                HandleFor(peer);state=TransportState.Connected;
                return true;
            }
            /// <summary>
            /// Only closes the Steam session; the peer's handle mapping stays in place.
            /// </summary>
            public bool Reject(CSteamID peer,out string error)
            {
                error="";
                try{SteamNetworking.CloseP2PSessionWithUser(peer);return true;}
                catch(Exception e){error="close-exception:"+e.Message;return false;}
            }
            /// <summary>
            /// Calling it again while Connected or Listening is a no-op, Failed stays failed, and
            /// any other state moves to Listening.
            /// </summary>
            public bool Listen()
            {
                if(state==TransportState.Connected || state==TransportState.Listening) return true;
                if(state==TransportState.Failed) return false;
                state=TransportState.Listening;
                return true;
            }
            /// <summary>
            /// Gives each Steam id one stable handle: a known id returns its existing handle, a
            /// zero id returns a default handle, and once 8 ids are registered a ninth new id also
            /// gets a default handle; the stored text defaults to the id in invariant decimal.
            /// </summary>
            public PeerHandle HandleFor(CSteamID peer,string steamIdText=null)
            {
                PeerHandle invalid=new PeerHandle(); if(peer.m_SteamID==0ul) return invalid;
                int id;
                if(!handleIds.TryGetValue(peer.m_SteamID,out id))
                {
                    if(handleIds.Count>=8) return invalid;
                    id=PeerHandleAllocator.Next();
                    handleIds[peer.m_SteamID]=id;peersById[id]=new PeerRecord{SteamId=peer,Text=steamIdText ?? peer.m_SteamID.ToString(CultureInfo.InvariantCulture)};
                }
                return new PeerHandle{id=id};
            }
            /// <summary>
            /// When the handle is unknown, `peer` is the default `CSteamID` and the result is
            /// false.
            /// </summary>
            public bool TryPeerId(PeerHandle handle,out CSteamID peer)
            {
                PeerRecord found;
                bool present=peersById.TryGetValue(handle.id,out found);
                peer=present?found.SteamId:default(CSteamID);
                return present;
            }
            public string SteamIdOf(PeerHandle handle)
            {
                PeerRecord found;
                return peersById.TryGetValue(handle.id,out found)?found.Text:"";
            }
            /// <summary>
            /// Text that does not parse as an unsigned decimal id is ignored.
            /// </summary>
            public void NotePeerFailed(string steamId)
            {
                ulong id;
                if(!ulong.TryParse(steamId,NumberStyles.Integer,CultureInfo.InvariantCulture,out id)) return;
                failedPeers[id]="p2p-connect-fail";
            }
            /// <summary>
            /// Clears any failure mark and, if the id has a handle, closes it with `LocalClose`; an
            /// unparsable id does nothing.
            /// </summary>
            public void ForgetPeer(string steamId)
            {
                ulong id;
                if(!ulong.TryParse(steamId,NumberStyles.Integer,CultureInfo.InvariantCulture,out id)) return;
                failedPeers.Remove(id);
                int handle;
                if(handleIds.TryGetValue(id,out handle)) Close(new PeerHandle{id=handle},DisconnectReason.LocalClose);
            }
            public bool PeerFailed(string steamId)
            {
                ulong id;
                return ulong.TryParse(steamId,NumberStyles.Integer,CultureInfo.InvariantCulture,out id) && failedPeers.ContainsKey(id);
            }
            /// <summary>
            /// Builds a one-line diagnostic of Steam's session state for the peer; a bad id, a
            /// missing session and an exception each return their own short text instead of
            /// throwing.
            /// </summary>
            public string SessionReadings(string steamId)
            {
                ulong id;
                if(!ulong.TryParse(steamId,NumberStyles.Integer,CultureInfo.InvariantCulture,out id)) return "peer=bad-id";
                P2PSessionState_t session=new P2PSessionState_t();
                try
                {
                    if(!SteamNetworking.GetP2PSessionState(new CSteamID(id),out session)) return "peer=no-session";
                    return "peer="+steamId+" active="+session.m_bConnectionActive+" connecting="+session.m_bConnecting+" relay="+session.m_bUsingRelay+
                        " queuedBytes="+session.m_nBytesQueuedForSend+" queuedPackets="+session.m_nPacketsQueuedForSend+" error="+session.m_eP2PSessionError+
                        " remote="+session.m_nRemoteIP+":"+session.m_nRemotePort;
                }
                catch(Exception e){return "peer="+steamId+" state-exception="+e.Message;}
            }
            /// <summary>
            /// `drainedBefore` lets the method tell an empty queue from one where oversize packets
            /// were drained during this call: the first returns Empty, the second Rejected.
            /// </summary>
            public ReceiveResult Receive(out ReceivedPacket packet)
            {
                packet=null;long drainedBefore=OversizeDrained;
                SteamPacket packetData;CSteamID sender;
                if(!TryReadSteamPacket(out packetData,out sender))
                {
                    // Also reached when the read itself just failed the transport on an unreadable
                    // packet, which then reports Fatal.
                    if(state==TransportState.Closed || state==TransportState.Failed) return ReceiveResult.Fatal;
                    return OversizeDrained!=drainedBefore?ReceiveResult.Rejected:ReceiveResult.Empty;
                }
                packet=new ReceivedPacket();packet.sender=null;
                // A zero sender id cannot be mapped to a handle, so the packet is counted as an
                // error and rejected.
                if(sender.m_SteamID==0ul) {ReceiveErrors++;LastReceiveError="bad-sender-id";packet=null;return ReceiveResult.Rejected;}
                if(Authorize!=null && !Authorize(packetData.senderSteamId))
                {
                    string denied;Reject(sender,out denied);packet=null;return ReceiveResult.Rejected;
                }
                // The sender is registered under the text id the read already resolved, so it
                // matches any record that already exists.
                packet.peer=HandleFor(sender,packetData.senderSteamId);packet.synthetic=false;
                packet.receivedAt=packetData.receivedAt;packet.buffer=packetData.buffer;packet.offset=packetData.offset;
                packet.count=packetData.count;return ReceiveResult.Packet;
            }
            public bool TryReceiveSteam(out SteamPacket packet)
            {
                CSteamID sender;
                return TryReadSteamPacket(out packet,out sender);
            }
            /// <summary>
            /// Makes at most four polls, one per channel starting at the rotation point, and
            /// returns the first packet that passes the size policy.
            /// </summary>
            private bool TryReadSteamPacket(out SteamPacket packet,out CSteamID sender)
            {
                packet=new SteamPacket();sender=new CSteamID();
                if(state==TransportState.Closed || state==TransportState.Failed) {ReceiveErrors++;LastReceiveError="transport-closed";return false;}
                for(int pollAttempt=0;pollAttempt<4;pollAttempt++)
                {
                    int channel=nextReceiveChannel;nextReceiveChannel=(channel+1)%4;
                    uint available;
                    try{if(!SteamNetworking.IsP2PPacketAvailable(out available,channel)) continue;}
                    catch(Exception e){ReceiveErrors++;LastReceiveError="available-exception:"+e.Message;return false;}
                    string sizeError;
                    // When the size policy refuses a packet, its sender's session is closed and
                    // the scan moves on to the next channel, unless the packet is too large to
                    // read at all.
                    if(!SteamTransportPolicy.AcceptIncomingSize((int)Math.Min(available,int.MaxValue),out sizeError))
                    {
                        if(available>ProbeBufferBytes)
                        {
                            // Too large even for the probe buffer: the queue cannot be drained, so the transport fails.
                            OversizeUnreadable++;
                            LastReceiveError=sizeError+":unreadable:"+available;
                            CloseAll(DisconnectReason.LocalClose);
                            state=TransportState.Failed;
                            return false;
                        }
                        uint drained;
                        CSteamID drainedSender;
                        try
                        {
                            // The refused packet is read into the probe buffer only to remove it
                            // from the queue, since otherwise it would block that channel.
                            if(!SteamNetworking.ReadP2PPacket(probe,ProbeBufferBytes,out drained,out drainedSender,channel))
                            {
                                ReceiveErrors++;LastReceiveError="drain-refused";continue;
                            }
                            // Teardown handshake: the drained peer learns at once instead of holding a dead
                            // session until Steam's idle timeout.
                            SteamNetworking.CloseP2PSessionWithUser(drainedSender);
                        }
                        catch(Exception e){ReceiveErrors++;LastReceiveError="drain-exception:"+e.Message;return false;}
                        OversizeDrained++;
                        LastReceiveError=sizeError+":"+available;
                        continue;
                    }
                    uint packetSize;
                    // Reads with a capacity of `MaxDatagramBytes` (1200), the largest size the
                    // method accepts.
                    try{if(!SteamNetworking.ReadP2PPacket(probe,(uint)MaxDatagramBytes,out packetSize,out sender,channel)) {ReceiveErrors++;LastReceiveError="read-refused";return false;}}
                    catch(Exception e){ReceiveErrors++;LastReceiveError="read-exception:"+e.Message;return false;}
                    // A zero-length read or one larger than 1200 bytes is recorded as an error and
                    // yields no packet.
                    if(packetSize==0u || packetSize>(uint)MaxDatagramBytes){ReceiveErrors++;LastReceiveError="read-size:"+packetSize;return false;}
                    // The bytes are copied out because the probe buffer is reused by the next
                    // read, which would overwrite a packet that still pointed into it.
                    byte[] data=new byte[(int)packetSize];Array.Copy(probe,data,(int)packetSize);
                    PhysicalReceives++;LastReceiveError="";
                    string steamId;
                    int privateHandle;
                    // Uses the registered text id when the sender has a handle, so ids match what
                    // `HandleFor` stored; otherwise it formats the numeric id in invariant
                    // decimal.
                    steamId=handleIds.TryGetValue(sender.m_SteamID,out privateHandle)
                        ?peersById[privateHandle].Text:sender.m_SteamID.ToString(CultureInfo.InvariantCulture);
                    packet.senderSteamId=steamId;packet.channel=(ChannelId)channel;packet.buffer=data;
                    // When no `Clock` is set the receive time is 0.
                    packet.offset=0;packet.count=(int)packetSize;packet.receivedAt=Clock==null?0d:Clock();
                    packet.synthetic=false;
                    return true;
                }
                return false;
            }
            private static Func<double> fallbackClock;
        }
    }
}
