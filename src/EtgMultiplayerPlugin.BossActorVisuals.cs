/*
 * Handles three things on the multiplayer plugin: client replay of host blanks through a shared
 * blank routine, Harmony hooks that adjust the Blobulord boss intro on clients, and host-to-client
 * mirroring of a boss's enrage visuals. A replayed blank runs ExecuteBlankEffect as a
 * non-authoritative effect while replayingBlank is set, then commits its sequence to the per-floor
 * receiver in blankStreams. The Blobulord hooks fade the boss shadow in during the intro, restore
 * it when the intro ends, and stop clients from spawning the crawler locally. For enrage visuals,
 * the host samples each BroController candidate and broadcasts sequenced packets;
 * HandleBossActorVisual accepts only newer packets, and TickClientBossActorVisuals spawns,
 * advances and drops the matching VFX.
 */
namespace EtgMultiplayer
{
    using System;
    using System.Collections.Generic;
    using BepInEx;
    using BepInEx.Logging;
    using HarmonyLib;
    using UnityEngine;

    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony instance id used only for the Blobulord patches, so UnpatchSelf on that instance
        /// removes just these hooks.
        /// </summary>
        private const string BlobulordPresentationHarmonyId = "etgm.blobulord.presentation";
        /// <summary>
        /// Compared case-insensitively against the prefab's EnemyGuid in
        /// BlobulordCrawlerSpawnPrefix.
        /// </summary>
        private const string BlobulordCrawlerGuid = "d1c9781fdac54d9e8498ed89210a0238";
        /// <summary>
        /// The shadow stays transparent for the hold time, then ramps to opaque over the fade time.
        /// Together they total 0.99 s, the same value as the hard cutoff in
        /// ApplyBlobulordIntroShadow.
        /// </summary>
        private const float BlobulordShadowHoldSeconds = 0.33f;
        private const float BlobulordShadowFadeSeconds = 0.66f;

        /// <summary>
        /// Invoked once per BlankModificationItem of an authoritative blank's capability, always
        /// with a null PlayerController.
        /// </summary>
        private static Action<SilencerInstance, BlankModificationItem, Vector2, PlayerController> blankAdditionalEffects;
        /// <summary>
        /// These hold the silencer and capability of the blank whose TriggerSilencer call is
        /// running. ExecuteBlankEffect restores the previous values afterwards, so nested blanks
        /// unwind correctly.
        /// </summary>
        private static SilencerInstance blankDamageSilencer;
        private static EtgMultiplayerPlugin.BlankEffectSpec blankDamageCapability;
        private long blankReplays;
        /// <summary>
        /// True while a client replay is executing a blank. ExecuteClientBlankReplay saves and
        /// restores it, so a nested replay leaves the outer value intact.
        /// </summary>
        private bool replayingBlank;
        private long blankRelayOwnEchoes;
        private uint blankTransactionCounter;
        private uint blankLastExecutedTxn;
        private long blankLastTxnExecutions;
        /// <summary>
        /// These track how often the same sequence was replayed in a row. For example, replaying
        /// seq 7 twice gives 2, and then seq 8 resets the count to 1.
        /// </summary>
        private uint blankLastReplayedSeq;
        private long blankLastSeqReplays;
        private long blankFloorNamespacesDropped;
        private long blankCausalOrderDeferrals;
        private long blankRelayGapsAbandoned;

        private static HarmonyLib.Harmony blobulordPresentationHarmony;

        private bool clientBossIntro;

        private static Func<ClientSpecialPit> rx;

        /// <summary>
        /// A value of -1 means no environment actor. Otherwise the slot is reported only until
        /// environmentActorExpiresAt.
        /// </summary>
        private int environmentActorSlot = -1;
        private float environmentActorExpiresAt;
        private float remoteTableFlipUntil;

        private readonly Dictionary<uint, long> blankExecutionCounts = new Dictionary<uint, long>();
        private readonly List<uint> blankExecutionOrder = new List<uint>();
        private readonly float[] blankServiceAt = new float[4];
        private readonly Dictionary<uint, PendingBlankRequest> blankPendingRequests = new Dictionary<uint, PendingBlankRequest>();
        private readonly List<PendingBlankReplay> pendingBlankReplays = new List<PendingBlankReplay>();
        private readonly ReliableStreamRegistry blankStreams = new ReliableStreamRegistry();
        /// <summary>
        /// ClearBlankTransactions resets this to -1.
        /// </summary>
        private float blankRelayGapSince;
        private readonly List<BlankRelay> blankRelays = new List<BlankRelay>();
        /// <summary>
        /// Text samples that FlushSlowHandlerSamples logs once and then discards.
        /// </summary>
        private readonly List<string> slowHandlerSamples = new List<string>();

        /// <summary>
        /// Replays a host-sent blank on the client. It passes authoritative false, so the effect is
        /// forced to no damage and breaks no walls or objects, and then it commits the sequence to
        /// the floor's stream receiver.
        /// </summary>
        private void ExecuteClientBlankReplay(PendingBlankReplay pending)
        {
            blankReplays++;
            if (pending.txn == blankLastReplayedSeq) blankLastSeqReplays++;
            else { blankLastReplayedSeq = pending.txn; blankLastSeqReplays = 1; }
            LogBoth("Client replaying slot " + pending.slot + " blank seq=" + pending.txn + " at " + pending.center
                + " (" + DescribeBlank(pending.silent, pending.breaksWalls, pending.breaksObjects) + ")");
            // The previous flag value is restored in finally, so an exception inside the effect
            // cannot leave replay mode stuck on.
            bool wasReplaying = replayingBlank;
            replayingBlank = true;
            try
            {
                ExecuteBlankEffect(pending.center, pending.radius, pending.timeAtMaxRadius, pending.silent,
                    pending.breaksWalls, pending.breaksObjects, false, null, pending.slot);
            }
            finally
            {
                replayingBlank = wasReplaying;
            }
            // ExecuteBlankEffect catches its own exceptions, so this commit is reached even when
            // the effect itself failed.
            var receiver = blankStreams.ReceiverFor(BlankNamespace(0u, pending.namespaceFloor));
            // Without a raw packet the commit uses the value 1 in place of a payload hash.
            receiver.Commit(pending.txn, pending.rawPacket != null ? BlankPayloadHash(pending.rawPacket) : 1u);
        }

        /// <summary>
        /// Builds a new silencer GameObject and triggers it at center. Authoritative calls may
        /// break objects and walls and apply capability modifiers. Non-authoritative calls set
        /// ForceNoDamage and pass true as the last TriggerSilencer argument. Silent calls skip the
        /// VFX and sounds and zero the timing and force values. Every exception is caught and
        /// logged, and the object is destroyed on that path.
        /// </summary>
        internal static void ExecuteBlankEffect(Vector2 center, float radius, float timeAtMaxRadius, bool silent,
            bool breaksWalls, bool breaksObjects, bool authoritative, BlankEffectSpec capability = null, int blankerSlot = -1)
        {
            GameObject silencerObject = null;
            try
            {
                silencerObject = new GameObject("silencer");
                var silencer = silencerObject.AddComponent<SilencerInstance>();
                var plugin = Instance;
                // Runs only when a plugin instance exists and a real slot was given; the default
                // of -1 skips it.
                if (plugin != null && blankerSlot >= 0) plugin.RegisterCoopPastDuelBlanker(silencer, blankerSlot);
                GameObject vfx = null;
                if (!silent)
                {
                    // Loaded only for audible blanks; silent blanks pass a null VFX to
                    // TriggerSilencer.
                    vfx = BraveResources.Load("Global VFX/BlankVFX", ".prefab") as GameObject;
                    try
                    {
                        // Sound errors are swallowed, so a failure to post audio does not abort
                        // the blank itself.
                        AkSoundEngine.PostEvent("Play_OBJ_silenceblank_use_01", silencerObject);
                        AkSoundEngine.PostEvent("Stop_ENM_attack_cancel_01", silencerObject);
                    }
                    catch (Exception) { }
                }
                // Non-authoritative blanks never break objects or walls, whatever flags were
                // requested.
                bool breakObjects = authoritative && breaksObjects;
                bool breakWalls = authoritative && breaksWalls;
                if (!authoritative) silencer.ForceNoDamage = true;
                // Modifiers run only for authoritative blanks with a capability, and only when the
                // center, rounded up to a grid cell, lies inside a room of the current dungeon.
                if (authoritative && capability != null && GameManager.HasInstance
                    && GameManager.Instance.Dungeon != null && GameManager.Instance.Dungeon.data != null
                    && GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(center.ToIntVector2(VectorConversions.Ceil)) != null)
                {
                    foreach (BlankModificationItem item in capability.items)
                    {
                        // Each modifier is isolated, so one failing item is logged and the
                        // remaining items still run.
                        try
                        {
                            blankAdditionalEffects(silencer, item, center, null);
                        }
                        catch (Exception e)
                        {
                            var owner = Instance;
                            if (owner != null) owner.LogBoth("Blank modifier failed: " + e.Message);
                        }
                    }
                }
                // The previous values are restored in finally, so they come back even if
                // TriggerSilencer throws.
                var previousSilencer = blankDamageSilencer;
                var previousCapability = blankDamageCapability;
                blankDamageSilencer = silencer;
                // Non-authoritative blanks expose no capability while the trigger runs.
                blankDamageCapability = authoritative ? capability : null;
                try
                {
                    // Silent blanks zero the four timing values and the force value. Audible
                    // blanks use 140 times the capability's forceMultiplier (a multiplier of 1.5
                    // gives 210, no capability gives 140). The object-break value is 15, or 5 when
                    // silent, and 0 whenever objects are not broken.
                    silencer.TriggerSilencer(center, 50f, radius, vfx,
                        silent ? 0f : 0.15f,
                        silent ? 0f : 0.2f,
                        silent ? 0f : 50f,
                        silent ? 0f : 10f,
                        silent ? 0f : 140f * (capability != null ? capability.forceMultiplier : 1f),
                        breakObjects ? (silent ? 5f : 15f) : 0f,
                        timeAtMaxRadius, null, breakWalls, !authoritative);
                }
                finally
                {
                    blankDamageSilencer = previousSilencer;
                    blankDamageCapability = previousCapability;
                }
            }
            catch (Exception e)
            {
                // The silencer object is destroyed here only on the failure path.
                if (silencerObject != null) UnityEngine.Object.Destroy(silencerObject);
                var owner = Instance;
                if (owner != null) owner.LogBoth("Blank effect failed: " + e.Message);
            }
        }

        /// <summary>
        /// Logs each buffered sample once and empties the buffer; it returns at once when the
        /// buffer is empty.
        /// </summary>
        private void FlushSlowHandlerSamples()
        {
            if (slowHandlerSamples.Count == 0) return;
            for (int i = 0; i < slowHandlerSamples.Count; i++) LogBoth("RECV-SLOW handler ms@type " + slowHandlerSamples[i]);
            slowHandlerSamples.Clear();
        }

        /// <summary>
        /// Resets every per-instance blank transaction list, stream, counter and service timer,
        /// plus replayingBlank and the remote table-flip timer. The static blankDamage fields are
        /// not touched.
        /// </summary>
        private void ClearBlankTransactions()
        {
            blankPendingRequests.Clear();
            pendingBlankReplays.Clear();
            blankStreams.Clear();
            blankRelays.Clear();
            blankExecutionCounts.Clear();
            blankExecutionOrder.Clear();
            blankLastExecutedTxn = 0; blankFloorNamespacesDropped = 0; blankCausalOrderDeferrals = 0; blankRelayGapsAbandoned = 0; blankRelayOwnEchoes = 0; blankRelayGapSince = -1f;
            blankLastTxnExecutions = 0;
            blankTransactionCounter = 0;
            for (int i = 0; i < blankServiceAt.Length; i++) blankServiceAt[i] = 0f;
            remoteTableFlipUntil = -1f;
            replayingBlank = false;
        }

        /// <summary>
        /// Uses unscaled time, so pause or slow motion do not stretch the window. The check is
        /// inclusive: with an expiry of 10.0, a query at exactly 10.0 still returns the slot.
        /// </summary>
        private int EnvironmentAttributionSlot()
        {
            return environmentActorSlot >= 0
                && Time.unscaledTime <= environmentActorExpiresAt ? environmentActorSlot : -1;
        }

        /// <summary>
        /// Unity runs this once after the first scene loads. An install failure is logged here
        /// instead of propagating into Unity.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void BlobulordPresentationBootstrap()
        {
            try
            {
                InstallBlobulordPresentationHooks();
            }
            catch (Exception e)
            {
                BlobulordPresentationLog("BLOBULORD-PRESENTATION installed=0 " + e.Message);
            }
        }

        /// <summary>
        /// Falls back to Debug.Log when no plugin instance exists yet. Logging errors are
        /// swallowed.
        /// </summary>
        private static void BlobulordPresentationLog(string message)
        {
            try
            {
                var plugin = Instance;
                if (plugin != null) plugin.LogBoth(message);
                else Debug.Log(message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Once either flag is set, Install returns at once without retrying. Only Uninstall clears
        /// them.
        /// </summary>
        private static bool blobulordPresentationInstalled, blobulordPresentationFailed;

        /// <summary>
        /// All six methods are resolved before any patch is applied, so a missing target throws
        /// before anything is patched. A failure during patching unpatches whatever this instance
        /// already applied and marks the install as failed.
        /// </summary>
        private static bool InstallBlobulordPresentationHooks()
        {
            if (blobulordPresentationInstalled) return true;
            if (blobulordPresentationFailed) return false;
            Harmony harmony = null;
            try
            {
                var type = typeof(EtgMultiplayerPlugin);
                var draw = AccessTools.Method(type, "DrawBossIntroActors");
                var end = AccessTools.Method(type, "EndClientBossIntro");
                // Targets the exact six-parameter Spawn overload; BlobulordCrawlerSpawnPrefix
                // binds to its prefab and room parameters by name.
                var spawn = AccessTools.Method(typeof(AIActor), "Spawn", new[] {
                    typeof(AIActor), typeof(IntVector2), typeof(Dungeonator.RoomHandler), typeof(bool),
                    typeof(AIActor.AwakenAnimationType), typeof(bool) });
                var post = AccessTools.Method(type, "BlobulordDrawBossIntroPostfix");
                var endPost = AccessTools.Method(type, "BlobulordEndClientIntroPostfix");
                var pre = AccessTools.Method(type, "BlobulordCrawlerSpawnPrefix");
                if (draw == null || end == null || spawn == null || post == null || endPost == null || pre == null)
                    throw new MissingMethodException("blobulord presentation hook target missing");
                harmony = new Harmony(BlobulordPresentationHarmonyId);
                // The DrawBossIntroActors postfix drives the shadow fade, the EndClientBossIntro
                // postfix restores the shadow, and the Spawn prefix blocks the crawler.
                harmony.Patch(draw, postfix: new HarmonyMethod(post));
                harmony.Patch(end, postfix: new HarmonyMethod(endPost));
                harmony.Patch(spawn, prefix: new HarmonyMethod(pre));
                blobulordPresentationHarmony = harmony;
                blobulordPresentationInstalled = true;
                BlobulordPresentationLog("BLOBULORD-PRESENTATION installed=1 guid=1b5810fafbec445d89921a4efb4e42b7");
                return true;
            }
            catch (Exception e)
            {
                blobulordPresentationFailed = true;
                if (harmony != null) try { harmony.UnpatchSelf(); } catch (Exception) { }
                BlobulordPresentationLog("BLOBULORD-PRESENTATION installed=0 " + e.Message);
                return false;
            }
        }

        private static void UninstallBlobulordPresentationHooks()
        {
            try { if (blobulordPresentationHarmony != null) blobulordPresentationHarmony.UnpatchSelf(); }
            catch (Exception) { }
            blobulordPresentationHarmony = null;
            blobulordPresentationInstalled = false;
            blobulordPresentationFailed = false;
        }

        /// <summary>
        /// Harmony supplies the patched plugin instance as __instance.
        /// </summary>
        private static void BlobulordEndClientIntroPostfix(EtgMultiplayerPlugin __instance)
        {
            if (__instance != null) __instance.FinishBlobulordShadowReplay();
        }

        private static void BlobulordDrawBossIntroPostfix(EtgMultiplayerPlugin __instance,
            EtgMultiplayerPlugin.BossFrame frame, AIActor actor)
        {
            if (__instance == null || frame == null || actor == null) return;
            __instance.ApplyBlobulordIntroShadow(frame, actor);
        }

        /// <summary>
        /// Skips the spawn only when the room argument is null, the plugin is a client, and the
        /// GUID matches. Returning false skips the original Spawn, and the null __result becomes
        /// its return value. In every other case the original Spawn runs.
        /// </summary>
        private static bool BlobulordCrawlerSpawnPrefix(AIActor prefabActor, Dungeonator.RoomHandler source,
            ref AIActor __result)
        {
            if (source != null || prefabActor == null) return true;
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient) return true;
            if (!string.Equals(prefabActor.EnemyGuid, BlobulordCrawlerGuid,
                StringComparison.OrdinalIgnoreCase)) return true;
            __result = null;
            plugin.blobulordCrawlerSpawnsSkipped++;
            plugin.LogBoth("BLOBULORD-CRAWLER local-spawn skipped=" +
                plugin.blobulordCrawlerSpawnsSkipped + " (host replica owns crawler)");
            return false;
        }

        private bool blobulordShadowIntroSeen, blobulordShadowStarted;
        private float blobulordShadowStartedAt;
        private Color blobulordShadowBaseColor;
        private AIActor blobulordShadowActor;
        private AIActor blobulordCachedActor;
        private BlobulordIntroDoer blobulordCachedIntroDoer;
        private GameObject blobulordCachedShadowObject;
        private tk2dSprite blobulordCachedShadowSprite;
        private long blobulordShadowStarts, blobulordShadowFailures, blobulordCrawlerSpawnsSkipped;

        /// <summary>
        /// Drops only the cached component lookups. The fade progress fields are left as they are.
        /// </summary>
        private void ClearBlobulordShadowCache()
        {
            blobulordCachedActor = null;
            blobulordCachedIntroDoer = null;
            blobulordCachedShadowObject = null;
            blobulordCachedShadowSprite = null;
        }

        /// <summary>
        /// Runs for each drawn intro frame. Outside a client intro it clears the seen flag, so the
        /// next intro starts fresh. On the first frame of an intro it resets the fade. It waits for
        /// the alive bit and phase 2 before starting, then sets the shadow alpha from elapsed
        /// unscaled time on the captured base color.
        /// </summary>
        private void ApplyBlobulordIntroShadow(BossFrame frame, AIActor actor)
        {
            if (actor == null) return;
            if (!clientBossIntro)
            {
                if (blobulordShadowIntroSeen)
                {
                    blobulordShadowIntroSeen = false;
                    ClearBlobulordShadowCache();
                }
                return;
            }
            if (!blobulordShadowIntroSeen)
            {
                blobulordShadowIntroSeen = true;
                blobulordShadowStarted = false;
                blobulordShadowStartedAt = 0f;
                blobulordShadowActor = null;
                ClearBlobulordShadowCache();
            }
            // Bit 0 of the frame flags marks the actor as alive.
            bool alive = (frame.flags & 1) != 0;
            if (!alive) return;
            // Once the fade has started it continues in any phase; only its start is gated on
            // phase 2.
            if (!blobulordShadowStarted && frame.phase != 2) return;
            try
            {
                // The intro-doer and sprite lookups are cached and redone only when the actor or
                // shadow reference changes.
                if (!object.ReferenceEquals(blobulordCachedActor, actor))
                {
                    blobulordCachedActor = actor;
                    blobulordCachedIntroDoer = actor.GetComponent<BlobulordIntroDoer>();
                    blobulordCachedShadowObject = null;
                    blobulordCachedShadowSprite = null;
                }
                if (blobulordCachedIntroDoer == null) return;
                var shadow = actor.ShadowObject;
                if (!object.ReferenceEquals(blobulordCachedShadowObject, shadow))
                {
                    blobulordCachedShadowObject = shadow;
                    blobulordCachedShadowSprite = shadow != null ? shadow.GetComponent<tk2dSprite>() : null;
                }
                var sprite = blobulordCachedShadowSprite;
                if (sprite == null) return;
                if (!blobulordShadowStarted)
                {
                    blobulordShadowStarted = true;
                    blobulordShadowStartedAt = Time.unscaledTime;
                    blobulordShadowBaseColor = sprite.color;
                    blobulordShadowActor = actor;
                    blobulordShadowStarts++;
                    LogBoth("BLOBULORD-SHADOW start actor=" + actor.GetInstanceID() + " starts=" + blobulordShadowStarts);
                }
                float elapsed = Time.unscaledTime - blobulordShadowStartedAt;
                // With a hold of 0.33 and a fade of 0.66: at 0.2 s alpha is 0, at 0.66 s it is
                // (0.66-0.33)/0.66 = 0.5, and from 0.99 s on it is 1.
                float alpha = elapsed < BlobulordShadowHoldSeconds ? 0f : elapsed < 0.99f ? Mathf.Clamp01((elapsed - BlobulordShadowHoldSeconds) / BlobulordShadowFadeSeconds) : 1f;
                var color = blobulordShadowBaseColor;
                color.a = alpha;
                sprite.color = color;
            }
            catch (Exception e)
            {
                blobulordShadowFailures++;
                LogBoth("BLOBULORD-SHADOW failed=" + blobulordShadowFailures + ": " + e.Message);
            }
        }

        /// <summary>
        /// If a fade started, this sets the shadow alpha back to 1. It prefers the cached sprite
        /// when that sprite belongs to the faded actor. The caches are cleared in every case.
        /// </summary>
        private void FinishBlobulordShadowReplay()
        {
            if (!blobulordShadowStarted)
            {
                ClearBlobulordShadowCache();
                return;
            }
            // Cleared before the try block, so a failure while restoring cannot leave the fade
            // marked as running.
            blobulordShadowStarted = false;
            try
            {
                var actor = blobulordShadowActor;
                tk2dSprite sprite = object.ReferenceEquals(blobulordCachedActor, actor) && blobulordCachedShadowSprite != null
                    ? blobulordCachedShadowSprite
                    : actor != null && actor.ShadowObject != null ? actor.ShadowObject.GetComponent<tk2dSprite>() : null;
                if (sprite != null)
                {
                    var color = sprite.color;
                    color.a = 1f;
                    sprite.color = color;
                }
                LogBoth("BLOBULORD-SHADOW end actor=" + (actor != null ? actor.GetInstanceID() : 0));
            }
            catch (Exception e)
            {
                LogBoth("BLOBULORD-SHADOW end-failed: " + e.Message);
            }
            blobulordShadowActor = null;
            ClearBlobulordShadowCache();
        }

        /// <summary>
        /// Keyed by enemy id. The host uses each entry for send throttling and sequencing; clients
        /// use it for the spawned VFX.
        /// </summary>
        private readonly Dictionary<int, BossActorVisualState> bossActorVisuals = new Dictionary<int, BossActorVisualState>();
        private readonly Dictionary<int, EnemyState> hostBossCandidates = new Dictionary<int, EnemyState>();
        private long bossActorVisualSent, bossActorVisualReceived;
        internal long bossActorVisualBodySpawned, bossActorVisualOverheadSpawned, bossActorVisualDropped;

        /// <summary>
        /// On clients this only applies received state. On the host it samples each candidate's
        /// BroController and bumps the sequence when something changed. It broadcasts on a change,
        /// or when the throttle expires: every 0.5 s while enraged and every 2 s otherwise.
        /// </summary>
        private void TickBossActorVisuals(float dt)
        {
            if (IsClient) { TickClientBossActorVisuals(); return; }
            if (!HasLiveBosses) return;
            foreach (var kvp in hostBossCandidates)
            {
                var actor = kvp.Value == null ? null : kvp.Value.actor;
                if (actor == null) continue;
                BossActorVisualState state;
                if (!bossActorVisuals.TryGetValue(kvp.Key, out state))
                {
                    state = new BossActorVisualState();
                    bossActorVisuals[kvp.Key] = state;
                    state.nextSendAt = 0f;
                }
                // The BroController lookup is cached per actor reference.
                if (object.ReferenceEquals(state.broActor, actor)) { } else { state.bro = actor.GetComponent<BroController>(); state.broActor = actor; }
                var bro = state.bro;
                if (bro == null) continue;
                bool active = false;
                GameObject sampledOverhead = null;
                float overheadElapsed = 0f;
                // If reading these fields throws, the defaults (inactive, no face) are used.
                try
                {
                    active = bro.m_isEnraged;
                    sampledOverhead = bro.m_overheadVfxInstance;
                    overheadElapsed = bro.m_overheadVfxTimer;
                }
                catch (Exception) { }
                // m_overheadVfxInstance may be null on the very first enraged
                // frame. Retain and later clear only the actual sampled object.
                if (sampledOverhead != null) state.sampledOverhead = sampledOverhead;
                if (!active) state.sampledOverhead = null;
                // Face phase 0 means no face, 1 means the rage_face_vfx clip is playing, and 2
                // means rage_face_vfx_out is playing. Clip time is read only for a nonzero phase.
                byte overheadPhase = 0; float overheadClipTime = 0f;
                if (state.sampledOverhead != null && state.sampledOverhead.activeInHierarchy)
                {
                    var anim = state.sampledOverhead.GetComponent<tk2dSpriteAnimator>();
                    if (anim != null && anim.Playing && anim.CurrentClip != null)
                    {
                        if (anim.CurrentClip.name == "rage_face_vfx_out") overheadPhase = 2;
                        else if (sampledOverhead != null && anim.CurrentClip.name == "rage_face_vfx") overheadPhase = 1;
                        if (overheadPhase != 0) overheadClipTime = anim.ClipTimeSeconds;
                    }
                }
                // When no face is visible, elapsed is reset to 0 and the sampled object is
                // forgotten.
                if (overheadPhase == 0) { overheadElapsed = 0; state.sampledOverhead = null; }
                bool stateChanged = state.active != active || state.overheadPhase != overheadPhase;
                // Unchanged state is sent only after the throttle time passes.
                if (!stateChanged && Time.unscaledTime < state.nextSendAt) continue;
                if (stateChanged || state.overheadElapsed != overheadElapsed || state.overheadClipTime != overheadClipTime)
                {
                    state.active = active; state.overheadPhase = overheadPhase;
                    state.overheadElapsed = overheadElapsed; state.overheadClipTime = overheadClipTime;
                    // The sequence skips 0 on wraparound, because 0 means that nothing has been
                    // sent or received yet.
                    if (++state.sequence == 0) state.sequence++;
                }
                // A boss that was never enraged keeps sequence 0 and sends nothing.
                if (state.sequence == 0) continue;
                state.nextSendAt = Time.unscaledTime + (active ? 0.5f : 2f);
                var packet = BossActorVisualWire.Build(1, active, (ushort)kvp.Key, state.sequence,
                    WireRevision, overheadPhase, overheadElapsed, overheadClipTime);
                if (BroadcastWorldPacket(packet)) bossActorVisualSent++;
                if (active) LogBoth("BOSS-ACTOR-VISUAL tx id=" + kvp.Key + " seq=" + state.sequence + " sent=" + bossActorVisualSent);
            }
        }

        /// <summary>
        /// Client only. Packets for tombstoned ids are ignored. A packet is accepted only if its
        /// sequence is newer by wrap-aware signed difference: with 0xFFFFFFFE stored, an incoming 1
        /// gives a difference of 3 and is accepted, while an equal or older sequence is rejected.
        /// </summary>
        private void HandleBossActorVisual(byte[] data)
        {
            if (!IsClient || !BossActorVisualWire.Valid(data, WireRevision)) return;
            int id = BossActorVisualWire.ReadId(data);
            if (IsEnemyTombstoned(id)) return;
            uint sequence = BossActorVisualWire.ReadSequence(data);
            BossActorVisualState state;
            if (!bossActorVisuals.TryGetValue(id, out state)) { state = new BossActorVisualState(); bossActorVisuals[id] = state; }
            if (state.sequence != 0U && unchecked((int)(sequence - state.sequence)) <= 0) return;
            state.sequence = sequence;
            state.active = BossActorVisualWire.IsActive(data);
            byte overheadPhase = BossActorVisualWire.ReadFacePhase(data);
            // A new face with no overhead object present resets the played and out flags, so the
            // face can spawn again.
            if (state.overhead == null && overheadPhase != 0) { state.overheadPlayed = false; state.overheadOut = false; }
            state.overheadPhase = overheadPhase;
            state.overheadElapsed = BossActorVisualWire.ReadFaceElapsed(data);
            state.overheadClipTime = BossActorVisualWire.ReadFaceClipTime(data);
            // Tells the next client tick to apply these network values as they are, rather than
            // advancing them by frame time.
            state.overheadDirty = true;
            bossActorVisualReceived++;
            if (state.active) LogBoth("BOSS-ACTOR-VISUAL rx id=" + id + " seq=" + sequence + " received=" + bossActorVisualReceived);
            if (!state.active) DropBossActorVisualObjects(state);
        }

        /// <summary>
        /// Works on a snapshot of the map. Between packets it advances face timing locally. It
        /// binds each entry to its enemy's actor, spawns the body VFX once, spawns and resyncs the
        /// overhead face, and removes entries whose enemy is no longer tracked.
        /// </summary>
        private void TickClientBossActorVisuals()
        {
            List<int> pruneIds = null;
            foreach (var kvp in new List<KeyValuePair<int, BossActorVisualState>>(bossActorVisuals))
            {
                int id = kvp.Key; var state = kvp.Value;
                bool freshFaceState = state.overheadDirty; state.overheadDirty = false;
                if (state.active && state.overheadPhase != 0 && !freshFaceState)
                {
                    // Local extrapolation: after 1.5 s in phase 1 the face switches to phase 2,
                    // with clip time restarting at 0.
                    state.overheadElapsed += BraveTime.DeltaTime;
                    state.overheadClipTime += BraveTime.DeltaTime;
                    if (state.overheadPhase == 1 && state.overheadElapsed > 1.5f)
                    { state.overheadPhase = 2; state.overheadClipTime = 0f; freshFaceState = true; }
                }
                EnemyState enemy;
                if (!state.active || !enemyStates.TryGetValue(id, out enemy) || enemy == null || enemy.actor == null)
                {
                    // Drop only a mirror that was bound to a live actor, not one
                    // merely waiting for its first packet.
                    if (state.actorBound || !state.active)
                    {
                        // Entries whose enemy is gone are removed after the loop, and only when
                        // enemyStates no longer holds the id.
                        if (state.body != null || state.overhead != null || state.active) DropBossActorVisualObjects(state);
                        if (!enemyStates.ContainsKey(id))
                        { if (pruneIds == null) pruneIds = new List<int>(); pruneIds.Add(id); }
                    }
                    continue;
                }
                var actor = enemy.actor; state.actorBound = true;
                var bro = actor.GetComponent<BroController>();
                if (bro == null) continue;
                try
                {
                    // The body VFX is spawned once per state, parented to the enrage transform and
                    // attached to the actor's sprite. A spawned object that has no sprite is
                    // destroyed.
                    if (state.body == null && bro.enrageVfx != null && bro.enrageVfxTransform != null)
                    {
                        GameObject body = SpawnManager.SpawnVFX(bro.enrageVfx, bro.enrageVfxTransform.position, Quaternion.identity);
                        var bodySprite = body == null ? null : body.GetComponent<tk2dBaseSprite>();
                        if (bodySprite != null)
                        {
                            bodySprite.transform.parent = bro.enrageVfxTransform;
                            bodySprite.HeightOffGround = 0.5f;
                            actor.sprite.AttachRenderer(bodySprite);
                            state.body = body; bossActorVisualBodySpawned++;
                            LogBoth("BOSS-ACTOR-VISUAL body id=" + id + " instance=" + body.GetInstanceID() + " name=" + body.name);
                        }
                        else if (body != null) UnityEngine.Object.Destroy(body);
                    }
                    // If the out clip has already run past its length, the face is finished. For
                    // example, a clip time of 0.8 s against a 0.5 s clip sets phase 0.
                    if (state.overheadPhase == 2 && !state.overheadPlayed && bro.overheadVfx != null)
                    {
                        var outAnim = bro.overheadVfx.GetComponent<tk2dSpriteAnimator>();
                        var outClip = outAnim.GetClipByName("rage_face_vfx_out");
                        if (state.overheadClipTime >= outClip.BaseClipLength) state.overheadPhase = 0;
                    }
                    // The overhead is destroyed when phase is 0, or when an out animation started
                    // but the phase has left 2. Resetting the flags allows a new face to spawn
                    // later.
                    if (state.overheadPhase == 0 || (state.overheadOut && state.overheadPhase != 2))
                    {
                        if (state.overhead != null) UnityEngine.Object.Destroy(state.overhead);
                        state.overhead = null; state.overheadOut = false; state.overheadPlayed = false;
                    }
                    // overheadPlayed blocks spawning the face again until a reset clears it.
                    if (state.overheadPhase != 0 && state.overhead == null && !state.overheadPlayed && bro.overheadVfx != null)
                    {
                        state.overhead = actor.PlayEffectOnActor(bro.overheadVfx, new Vector3(0f, 1.375f, 0f), true, true, false);
                        state.overheadPlayed = true; freshFaceState = true; bossActorVisualOverheadSpawned++;
                        LogBoth("BOSS-ACTOR-VISUAL overhead id=" + id + " instance=" + (state.overhead == null ? 0 : state.overhead.GetInstanceID()));
                    }
                    if (state.overhead != null)
                    {
                        // The animator is resynced only on fresh state: a new packet, a local
                        // phase switch, or a fresh spawn.
                        if (freshFaceState)
                        {
                            var animator = state.overhead.GetComponent<tk2dSpriteAnimator>();
                            if (animator != null)
                            {
                                string phaseClip = state.overheadPhase == 2 ? "rage_face_vfx_out" : "rage_face_vfx";
                                if (state.overheadPhase == 2 && !state.overheadOut)
                                {
                                    // The out clip is started once, with self-destruction; the
                                    // callback clears the reference so the state does not keep a
                                    // destroyed object.
                                    animator.PlayAndDestroyObject(phaseClip, delegate { state.overhead = null; state.overheadOut = false; });
                                    state.overheadOut = true;
                                }
                                var phaseClip2 = animator.GetClipByName(phaseClip);
                                // The clip is played from the host's position. clipTime is in
                                // frames, seconds times fps, so 0.25 s at 12 fps gives frame 3.
                                animator.deferNextStartClip = true;
                                animator.Play(phaseClip2, 0f, phaseClip2.fps, true);
                                animator.clipTime = state.overheadClipTime * phaseClip2.fps;
                                animator.SetFrame(animator.CurrentFrame, false);
                            }
                            else UnityEngine.Object.Destroy(state.overhead);
                        }
                    }
                }
                catch (Exception e)
                { DropBossActorVisualObjects(state); LogBoth("BOSS-ACTOR-VISUAL apply failed id=" + id + " error=" + e.GetType().Name); }
            }
            if (pruneIds != null) for (int i = 0; i < pruneIds.Count; i++) bossActorVisuals.Remove(pruneIds[i]);
        }

        /// <summary>
        /// The body goes through SpawnManager.Despawn, falling back to Destroy. The flags are reset
        /// and the state is marked inactive. The sequence is kept, so older packets are still
        /// rejected.
        /// </summary>
        private static void DropBossActorVisualObjects(BossActorVisualState state)
        {
            if (state == null) return;
            if (state.body != null) { try { SpawnManager.Despawn(state.body); } catch (Exception) { UnityEngine.Object.Destroy(state.body); } }
            if (state.overhead != null) { try { UnityEngine.Object.Destroy(state.overhead); } catch (Exception) { } }
            state.body = null; state.overhead = null; state.overheadPlayed = false; state.overheadOut = false; state.overheadPhase = 0; state.active = false;
        }

        /// <summary>
        /// Counts a drop only if objects existed. Removing the entry means a later packet for this
        /// id starts again at sequence 0 and is accepted.
        /// </summary>
        private void DropBossActorVisual(int id)
        {
            BossActorVisualState state;
            if (!bossActorVisuals.TryGetValue(id, out state)) return;
            if (state.body != null || state.overhead != null) bossActorVisualDropped++;
            DropBossActorVisualObjects(state);
            bossActorVisuals.Remove(id);
        }

        /// <summary>
        /// Drops the objects of every entry, then empties the map.
        /// </summary>
        private void ClearBossActorVisuals()
        {
            foreach (var kvp in bossActorVisuals) DropBossActorVisualObjects(kvp.Value);
            bossActorVisuals.Clear();
        }
    }
}
