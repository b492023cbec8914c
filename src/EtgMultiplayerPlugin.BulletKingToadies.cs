/*
 * Replays Bullet King toadie events (scepter drops and hat losses) on the client, and takes over
 * the Bullet King's native death show. Incoming records wait while their enemy's spawn is still
 * pending; otherwise they apply at once, and a per-enemy bitmask lets each event kind run only
 * once. The death-show takeover forces the boss's root and child animators and sprites on, and
 * saves their earlier states under the actor's instance id so a failure can put them back. It then
 * drops scepters for crying toadies in the king's room. The file also routes world-event opcodes
 * to their validators, logs a reflection-based count of the plugin's collections, and tracks
 * Cannonbalrog eye VFX pools on the host through a Harmony postfix on AIAnimator.PlayVfx.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Client-only handler for a toadie batch. If the bytes do not parse under the current
        /// WireRevision, the whole batch is dropped without logging. Each parsed record is either
        /// parked behind a pending spawn or replayed immediately.
        /// </summary>
        private void HandleBulletKingToadieEvents(byte[] data)
        {
            if (!IsClient || !sessionStarted) return;
            BulletKingToadieWire.Batch batch;
            if (!BulletKingToadieWire.TryRead(data, WireRevision, out batch))
                return;
            for (int i = 0; i < batch.Records.Length; i++)
            {
                BulletKingToadieWire.Record record = batch.Records[i];
                // Null slots inside a parsed batch are skipped, not treated as errors.
                if (record == null) continue;
                byte[] spawnPacket;
                List<BulletKingToadieWire.Record> pendingRecords;
                // A record is parked only if all three hold: its id still has a pending spawn
                // packet, the id is not tombstoned, and the GUID in that spawn packet is a
                // registered toadie GUID. Any other record goes straight to replay, and
                // ApplyToadieEvent counts it as missed if the actor is not there yet.
                if (pendingEnemySpawns.TryGetValue(record.Id, out spawnPacket)
                    && !IsEnemyTombstoned(record.Id)
                    && BulletKingToadieWire.IsRegisteredGuid(EnemyGuidFromSpawnPacket(spawnPacket)))
                {
                    // The per-id queue is created on first use.
                    if (!pendingToadieEvents.TryGetValue(record.Id, out pendingRecords))
                        pendingToadieEvents[record.Id] = pendingRecords = new List<BulletKingToadieWire.Record>(2);
                    // Only the first record of each Kind is kept for a pending id; later records
                    // of the same kind are dropped here rather than queued.
                    if (!pendingRecords.Exists(delegate(BulletKingToadieWire.Record prior) { return prior.Kind == record.Kind; }))
                        pendingRecords.Add(record);
                    // Parked records are not replayed in this loop.
                    continue;
                }
                ReplayToadieRecord(record);
            }
        }

        private void ReplayToadieRecord(BulletKingToadieWire.Record record)
        {
            // Direction travels as fixed-point thousandths, so DirectionX 707 and DirectionY -707
            // become (0.707, -0.707). Without the direction flag, a zero vector is passed and
            // hasDirection stays false.
            bool hasDirection = BulletKingToadieWire.HasDirection(record.Flags);
            Vector2 direction = hasDirection
                ? new Vector2((float)record.DirectionX / 1000f,
                              (float)record.DirectionY / 1000f)
                : Vector2.zero;
            ApplyToadieEvent(record.Id, record.Kind, direction, hasDirection);
        }

        /// <summary>
        /// Applies one event to the live toadie. Four failures increment toadieEventsMissed and
        /// stop: a missing state, a missing actor, an unregistered GUID, or a missing
        /// BulletKingToadieController. Negative or tombstoned ids return without counting.
        /// </summary>
        private void ApplyToadieEvent(int id, byte kind, Vector2 direction, bool hasDirection)
        {
            if (!IsClient || !sessionStarted || id < 0) return;
            if (IsEnemyTombstoned(id)) return;
            EnemyState state;
            if (!enemyStates.TryGetValue(id, out state) || state == null || state.actor == null)
            {
                toadieEventsMissed++;
                return;
            }
            if (!BulletKingToadieWire.IsRegisteredGuid(state.guid))
            {
                toadieEventsMissed++;
                return;
            }

            BulletKingToadieController controller =
                state.actor.GetComponent<BulletKingToadieController>();
            if (controller == null)
            {
                toadieEventsMissed++;
                return;
            }

            // Each id keeps a mask of kinds already replayed. Kind 1 maps to bit value 2, so a
            // stored mask of 3 means kinds 0 and 1 have both run, and either one returns here
            // untouched.
            int bit = 1 << kind;
            int replayedMask;
            if (toadieEventsReplayed.TryGetValue(id, out replayedMask) && (replayedMask & bit) != 0)
                return;

            bool applied;
            // Kind 1 is the scepter drop. The scepter animator and its renderer are switched on
            // before the native drop method is invoked, so the drop starts from a visible scepter.
            if (kind == 1)
            {
                tk2dSpriteAnimator scepter = controller.scepterAnimator;
                if (scepter != null)
                {
                    scepter.enabled = true;
                    tk2dBaseSprite scepterSprite = scepter.sprite;
                    if (scepterSprite != null && scepterSprite.renderer != null)
                        scepterSprite.renderer.enabled = true;
                }
                applied = InvokeToadieNative(controller, ToadieDropScepterMethod, null);
            }
            else
            {
                // Every other kind is a hat loss. The direction is boxed as the single reflective
                // argument, and null is passed when no direction was sent.
                object[] arguments = new object[] { hasDirection ? (object)direction : null };
                applied = InvokeToadieNative(controller, ToadieLoseHatMethod, arguments);
            }
            // The kind's bit is set only after a successful invoke, so a later record of the same
            // kind can still apply after a failed reflective call. Only the first eight successes
            // are logged.
            if (applied)
            {
                toadieEventsReplayed[id] = replayedMask | bit;
                toadieEventsApplied++;
                if (toadieEventsApplied <= 8)
                    LogBoth("BK-toadie replay id=" + id + " kind=" + kind);
            }
        }

        /// <summary>
        /// Wraps a reflective call. It returns false for a missing controller or method and for any
        /// thrown exception. A TargetInvocationException is unwrapped so the log shows the inner
        /// message, and logging stops after eight errors.
        /// </summary>
        private bool InvokeToadieNative(BulletKingToadieController controller, MethodInfo method, object[] arguments)
        {
            if (controller == null || method == null) return false;
            try
            {
                method.Invoke(controller, arguments);
                return true;
            }
            catch (Exception e)
            {
                Exception actual = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                toadieEventErrors++;
                if (toadieEventErrors <= 8)
                    LogBoth("BK-toadie replay failed " + (method != null ? method.Name : "?") + ": " + actual.Message);
                return false;
            }
        }

        // Indexed state makes this a single dictionary walk, instead of a
        // scene-root FindObjectsOfType crawl on the king's transition frame.
        private void ReplayToadieCryDrops(AIActor king)
        {
            // Only a client in a started session with a non-null king replays cry drops.
            if (!IsClient || !sessionStarted || king == null) return;
            RoomHandler kingRoom = king.ParentRoom;
            // Matching keys are gathered first, so the native calls made during replay run after
            // the enemyStates enumeration has finished.
            List<int> cryKeys = new List<int>();
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
            {
                EnemyState state = pair.Value;
                // A candidate must be a live actor other than the king, sit in the king's
                // ParentRoom, carry a registered toadie GUID, and have a controller whose
                // ShouldCry is true.
                if (state == null || state.actor == null || state.actor == king
                    || state.actor.ParentRoom != kingRoom
                    || !BulletKingToadieWire.IsRegisteredGuid(state.guid))
                    continue;
                BulletKingToadieController toadie =
                    state.actor.GetComponent<BulletKingToadieController>();
                if (toadie == null || !toadie.ShouldCry) continue;
                cryKeys.Add(pair.Key);
            }
            for (int i = 0; i < cryKeys.Count; i++)
                ApplyToadieEvent(cryKeys[i], 1, Vector2.zero, false);
        }

        /// <summary>
        /// Takes over the native death show only when the controller's runtime type name equals
        /// BulletKingDeathControllerName. The GameObject's instance id is the key. An
        /// already-prepared entry returns true at once, so states already forced on are not
        /// recorded again as originals.
        /// </summary>
        private bool PrepareBulletKingNativeDeathShow(AIActor actor, Component controller, EnemyState state)
        {
            if (actor == null || controller == null || actor.gameObject == null) return false;
            if (controller.GetType().Name != BulletKingDeathControllerName) return false;

            int token = actor.gameObject.GetInstanceID();
            // The wire id is used only in log lines, and is -1 when no state is supplied.
            int boss = state == null ? -1 : state.wireId;
            BulletKingNativeShow existing;
            if (bulletKingNativeShows.TryGetValue(token, out existing) && existing != null && existing.prepared)
                return true;

            // Every enabled or active flag is captured into prior before it is changed. That way
            // the catch block can hand prior to RestoreBulletKingNativeShow and undo a takeover
            // that failed partway.
            BulletKingNativeShow prior = new BulletKingNativeShow();
            try
            {
                // Client-drawn boss-child views are torn down and the native child sprites
                // re-enabled before the animators are touched.
                RestoreBulletKingChildForNativeShow(actor, state, prior);

                AIAnimator root = actor.aiAnimator;
                AIAnimator child = root == null ? null : root.ChildAnimator;
                if (child != null)
                {
                    prior.childAnimator = child;
                    prior.childAnimatorEnabled = child.enabled;
                    prior.childActive = child.gameObject != null && child.gameObject.activeSelf;
                    // An inactive child object is activated. childActive remembers the original
                    // state so a restore can deactivate it again.
                    if (child.gameObject != null && !child.gameObject.activeSelf)
                        child.gameObject.SetActive(true);

                    tk2dSpriteAnimator childAnimator = child.spriteAnimator;
                    if (childAnimator != null)
                    {
                        prior.RecordAnimator(childAnimator);
                        childAnimator.enabled = true;
                    }
                    tk2dBaseSprite childSprite = child.sprite;
                    if (childSprite != null)
                    {
                        prior.RecordSprite(childSprite);
                        if (childSprite.renderer != null)
                            childSprite.renderer.enabled = true;
                    }
                    child.enabled = true;
                }
                if (root != null)
                {
                    prior.rootAnimator = root;
                    prior.rootAnimatorEnabled = root.enabled;
                    root.enabled = true;
                }
                tk2dSpriteAnimator rootAnimator = actor.spriteAnimator;
                if (rootAnimator != null)
                {
                    prior.rootSpriteAnimator = rootAnimator;
                    prior.rootSpriteAnimatorEnabled = rootAnimator.enabled;
                    rootAnimator.enabled = true;
                }
                tk2dBaseSprite rootSprite = actor.sprite;
                if (rootSprite != null)
                {
                    prior.RecordSprite(rootSprite);
                    if (rootSprite.renderer != null) rootSprite.renderer.enabled = true;
                }

                // lightsAtStart is the baseline that LogBulletKingNativeShow later subtracts to
                // report lightsAdded.
                prior.lightsAtStart = CountBulletKingLights();
                prior.prepared = true;
                // The entry is stored only after every step succeeds, so an exception leaves no
                // entry and a later call starts over.
                bulletKingNativeShows[token] = prior;
                bulletKingTakeovers++;
                if (bulletKingTakeovers <= 8)
                    LogBoth("BK-takeover id=" + boss + " token=" + token
                        + " root=" + (root != null ? 1 : 0) + " child=" + (child != null ? 1 : 0)
                        + " lights0=" + prior.lightsAtStart);
                // Crying toadies drop their scepters as soon as the king's show is taken over.
                ReplayToadieCryDrops(actor);
                return true;
            }
            catch (Exception e)
            {
                bulletKingShowErrors++;
                if (bulletKingShowErrors <= 8)
                    LogBoth("BK-takeover failed id=" + boss + ": " + e.Message);
                RestoreBulletKingNativeShow(prior);
                return false;
            }
        }

        /// <summary>
        /// Works in two phases. First, if bossChildren holds views for this boss's wireId, each
        /// view's source sprite, outline corners, outline owner and replica outline sprites are
        /// recorded and made visible. The view's own sprite object and material are then destroyed,
        /// and the wireId is removed from bossChildren and bossChildrenFrames. Second, every sprite
        /// and sprite animator under the native child animator is recorded and enabled.
        /// </summary>
        private void RestoreBulletKingChildForNativeShow(AIActor actor, EnemyState state, BulletKingNativeShow prior)
        {
            BossChildren children;
            if (state != null && bossChildren.TryGetValue(state.wireId, out children) && children != null)
            {
                foreach (BossChildView view in children.parts.Values)
                {
                    if (view == null) continue;
                    if (view.source != null)
                    {
                        prior.RecordSprite(view.source);
                        if (view.source.renderer != null) view.source.renderer.enabled = true;
                    }
                    if (view.outlines != null)
                    {
                        for (int cornerIndex = 0; cornerIndex < view.outlines.Length; cornerIndex++)
                        {
                            tk2dSprite corner = view.outlines[cornerIndex];
                            if (corner == null) continue;
                            prior.RecordSprite(corner);
                            if (corner.renderer != null) corner.renderer.enabled = true;
                        }
                    }
                    if (view.outlineOwner != null)
                    {
                        prior.RecordSprite(view.outlineOwner);
                        if (view.outlineOwner.renderer != null) view.outlineOwner.renderer.enabled = true;
                    }
                    if (view.replicaOutlineChildren != null)
                    {
                        for (int replicaIndex = 0; replicaIndex < view.replicaOutlineChildren.Length; replicaIndex++)
                        {
                            tk2dBaseSprite borrowedShape = view.replicaOutlineChildren[replicaIndex];
                            if (borrowedShape == null) continue;
                            prior.RecordSprite(borrowedShape);
                            if (borrowedShape.renderer != null)
                                borrowedShape.renderer.enabled = true;
                        }
                    }
                    // Only the view's own replica sprite object and material are destroyed; the
                    // native sprites recorded above stay.
                    if (view.sprite != null) UnityEngine.Object.Destroy(view.sprite.gameObject);
                    if (view.material != null) UnityEngine.Object.Destroy(view.material);
                }
                children.parts.Clear();
                bossChildren.Remove(state.wireId);
                bossChildrenFrames.Remove(state.wireId);
            }

            AIAnimator root = actor.aiAnimator;
            AIAnimator child = root == null ? null : root.ChildAnimator;
            if (child == null || child.transform == null) return;
            // Passing true includes inactive descendants, which a hidden child hierarchy would
            // otherwise leave out.
            tk2dBaseSprite[] sprites = child.transform.GetComponentsInChildren<tk2dBaseSprite>(true);
            for (int i = 0; i < sprites.Length; i++)
            {
                tk2dBaseSprite sprite = sprites[i];
                if (sprite == null || sprite.renderer == null) continue;
                prior.RecordSprite(sprite);
                sprite.renderer.enabled = true;
            }
            tk2dSpriteAnimator[] animators = child.transform.GetComponentsInChildren<tk2dSpriteAnimator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                tk2dSpriteAnimator animator = animators[i];
                if (animator == null) continue;
                prior.RecordAnimator(animator);
                animator.enabled = true;
            }
        }

        /// <summary>
        /// Undoes a takeover. It reads sprites and spriteRendererStates by the same index, and
        /// animators and animatorStates the same way. The child object is deactivated only if it
        /// was inactive beforehand, and never activated here. Exceptions are swallowed, so a
        /// partial restore ends quietly.
        /// </summary>
        private void RestoreBulletKingNativeShow(BulletKingNativeShow prior)
        {
            if (prior == null) return;
            try
            {
                for (int i = 0; i < prior.sprites.Count; i++)
                {
                    tk2dBaseSprite sprite = prior.sprites[i];
                    if (sprite != null && sprite.renderer != null)
                        sprite.renderer.enabled = prior.spriteRendererStates[i];
                }
                for (int i = 0; i < prior.animators.Count; i++)
                {
                    tk2dSpriteAnimator animator = prior.animators[i];
                    if (animator != null) animator.enabled = prior.animatorStates[i];
                }
                if (prior.childAnimator != null)
                {
                    prior.childAnimator.enabled = prior.childAnimatorEnabled;
                    if (prior.childAnimator.gameObject != null && !prior.childActive)
                        prior.childAnimator.gameObject.SetActive(false);
                }
                if (prior.rootAnimator != null)
                    prior.rootAnimator.enabled = prior.rootAnimatorEnabled;
                if (prior.rootSpriteAnimator != null)
                    prior.rootSpriteAnimator.enabled = prior.rootSpriteAnimatorEnabled;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs when the boss visual retires. It removes the show entry for the token, which stops
        /// later lookups from finding it, but restores no states. It then logs the light delta,
        /// whether an object named BulletKingThroneName exists, and whether the child object ended
        /// up inactive. For example, lights0=1 and lights=3 log lightsAdded=2.
        /// </summary>
        private void LogBulletKingNativeShow(int token, RetiringVisualReason reason)
        {
            BulletKingNativeShow prior;
            if (!bulletKingNativeShows.TryGetValue(token, out prior) || prior == null) return;
            bulletKingNativeShows.Remove(token);
            int lights = CountBulletKingLights();
            int throne = 0;
            try { if (GameObject.Find(BulletKingThroneName) != null) throne = 1; } catch (Exception) { }
            int childHidden = prior.childAnimator != null && prior.childAnimator.gameObject != null && !prior.childAnimator.gameObject.activeSelf ? 1 : 0;
            bulletKingShowResults++;
            if (bulletKingShowResults <= 8)
                LogBoth("BK-show reason=" + reason + " lights0=" + prior.lightsAtStart
                    + " lights=" + lights + " lightsAdded=" + (lights - prior.lightsAtStart)
                    + " throne=" + throne + " childHidden=" + childHidden
                    + BulletKingLightText());
        }

        /// <summary>
        /// Scans the whole scene and returns the first AdditionalBraveLight whose GameObject name
        /// equals BulletKingLightName. It returns null when there is no match or the scan throws.
        /// </summary>
        private static AdditionalBraveLight FindBulletKingLight()
        {
            try
            {
                AdditionalBraveLight[] lights = UnityEngine.Object.FindObjectsOfType<AdditionalBraveLight>();
                if (lights != null)
                {
                    for (int i = 0; i < lights.Length; i++)
                    {
                        if (lights[i] != null && lights[i].gameObject != null && lights[i].gameObject.name == BulletKingLightName)
                            return lights[i];
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Counts the same name match across the scene, returning 0 on an exception.
        /// </summary>
        private static int CountBulletKingLights()
        {
            try
            {
                AdditionalBraveLight[] lights = UnityEngine.Object.FindObjectsOfType<AdditionalBraveLight>();
                int count = 0;
                if (lights != null)
                {
                    for (int i = 0; i < lights.Length; i++)
                        if (lights[i] != null && lights[i].gameObject != null && lights[i].gameObject.name == BulletKingLightName)
                            count++;
                }
                return count;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// The leading space lets the result be appended directly to a log line. " light=-" means
        /// no matching light was found.
        /// </summary>
        private static string BulletKingLightText()
        {
            AdditionalBraveLight light = FindBulletKingLight();
            if (light == null) return " light=-";
            return " lightColor=" + light.LightColor.r + "," + light.LightColor.g + ","
                + light.LightColor.b + "," + light.LightColor.a
                + " lightIntensity=" + light.LightIntensity + " lightRadius=" + light.LightRadius;
        }

        /// <summary>
        /// Maps world opcodes 176 to 190 (179 and 180 are not handled) to their wire validators.
        /// The return value says whether the opcode is known, and valid says whether the byte range
        /// is well formed. An unknown opcode yields false for both.
        /// </summary>
        private static bool TryValidateBWorldRange(byte[] data, int offset, int length, byte opcode, out bool valid)
        {
            switch (opcode)
            {
            case 176:
                valid = EnemyLaserWire.ValidRange(data, offset, length, WireRevision);
                return true;
            case 177:
                valid = DaggerReticleWire.ValidRange(data, offset, length, WireRevision);
                return true;
            case 178:
                valid = BeholsterChargeWire.ValidRange(data, offset, length, WireRevision, opcode, false);
                return true;
            case 181:
                valid = EnemyExplosionWire.ValidRange(data, offset, length, WireRevision);
                return true;
            case 182:
                PacketSlice trail = new PacketSlice(data, offset, length);
                // Opcode 182 carries two formats, and byte 5 of the slice picks one. A 1 means a
                // statue trail chunk; anything else uses the Beholster charge validator with its
                // final flag set to true. A slice of five bytes or fewer is invalid, because byte
                // 5 must exist.
                valid = trail.Length > 5 && (trail[5] == 1 ? StatueTrailWire.ValidChunkRange(data, offset, length, WireRevision) : BeholsterChargeWire.ValidRange(data, offset, length, WireRevision, opcode, true));
                return true;
            case 183:
                valid = GullOutroWire.ValidRange(data, offset, length, WireRevision);
                return true;
            case 184:
                valid = RoomLightingWire.ValidRange(data, offset, length, WireRevision);
                return true;
            case 185:
                valid = BashelliskDeathWire.ValidRange(data, offset, length, WireRevision);
                return true;
            case 186:
                valid = MimicBeamWire.ValidRange(data, offset, length, WireRevision);
                return true;
            case 187:
                valid = DragunIntroWire.ValidRange(data, offset, length, WireRevision);
                return true;
            case 188:
                valid = MineFlayerTrailWire.ValidateRange(data, offset, length, WireRevision);
                return true;
            case 189:
                valid = CannonbalrogSmokeWire.ValidateRange(data, offset, length, WireRevision);
                return true;
            case 190:
                valid = DemonWallDeathWire.ValidateRange(data, offset, length, WireRevision);
                return true;
            default:
                valid = false;
                return false;
            }
        }

        /// <summary>
        /// Runs only when cacheCensusEnabled is set. The first call reflects over every static and
        /// instance field whose type is not string, primitive or enum, and caches the FieldInfo
        /// arrays; later calls reuse them. Fields whose read throws, or whose value
        /// CacheCensusCount rejects, are left out of the totals.
        /// </summary>
        internal void LogCacheCensus()
        {
            if (!cacheCensusEnabled) return;
            if (cacheCensusFields == null)
            {
                FieldInfo[] statics = typeof(EtgMultiplayerPlugin).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                List<FieldInfo> discovered = new List<FieldInfo>(statics.Length);
                for (int i = 0; i < statics.Length; i++)
                {
                    Type ft = statics[i].FieldType;
                    if (ft != typeof(string) && !ft.IsPrimitive && !ft.IsEnum) discovered.Add(statics[i]);
                }
                cacheCensusFields = discovered.ToArray();
                FieldInfo[] instanceFields = typeof(EtgMultiplayerPlugin).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                List<FieldInfo> discoveredInstance = new List<FieldInfo>(instanceFields.Length);
                for (int i = 0; i < instanceFields.Length; i++)
                {
                    Type ft = instanceFields[i].FieldType;
                    if (ft != typeof(string) && !ft.IsPrimitive && !ft.IsEnum) discoveredInstance.Add(instanceFields[i]);
                }
                cacheCensusInstanceFields = discoveredInstance.ToArray();
            }
            List<KeyValuePair<string, int>> rows = new List<KeyValuePair<string, int>>(cacheCensusFields.Length);
            long total = 0;
            for (int i = 0; i < cacheCensusFields.Length; i++)
            {
                object value;
                try { value = cacheCensusFields[i].GetValue(null); } catch (Exception) { continue; }
                int count = CacheCensusCount(value);
                if (count < 0) continue;
                total += count;
                rows.Add(new KeyValuePair<string, int>(cacheCensusFields[i].DeclaringType.Name + "." + cacheCensusFields[i].Name, count));
            }

            // Instance fields are read from the static Instance rather than this, and are labelled
            // with an "instance." prefix.
            EtgMultiplayerPlugin instance = EtgMultiplayerPlugin.Instance;
            if (instance != null && cacheCensusInstanceFields != null)
            {
                for (int i = 0; i < cacheCensusInstanceFields.Length; i++)
                {
                    object value;
                    try { value = cacheCensusInstanceFields[i].GetValue(instance); } catch (Exception) { continue; }
                    int count = CacheCensusCount(value);
                    if (count < 0) continue;
                    total += count;
                    rows.Add(new KeyValuePair<string, int>("instance."
                        + cacheCensusInstanceFields[i].Name, count));
                }
            }

            // Rows sort by count, largest first. collections and entries cover every counted
            // field, zeros included, but at most twelve non-zero rows are printed.
            rows.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value.CompareTo(a.Value); });
            StringBuilder sb = new StringBuilder(320);
            sb.Append("CACHE-CENSUS role=").Append(IsClient ? "client" : "host")
              .Append(" heapMB=").Append((GC.GetTotalMemory(false) / 1048576L).ToString())
              .Append(" collections=").Append(rows.Count).Append(" entries=").Append(total);
            int shown = 0;
            for (int i = 0; i < rows.Count && shown < 12; i++)
            {
                if (rows[i].Value <= 0) continue;
                sb.Append(" ").Append(rows[i].Key).Append('=').Append(rows[i].Value);
                shown++;
            }
            LogBoth(sb.ToString());
        }

        /// <summary>
        /// Returns -1 for null, arrays, and anything that is neither an ICollection nor a generic
        /// type. A non-generic ICollection reports Count directly. A generic type such as
        /// HashSet&lt;T&gt;, which does not implement the non-generic ICollection, is read through
        /// its public Count property, and only if that property yields an int.
        /// </summary>
        private static int CacheCensusCount(object value)
        {
            if (value == null || value is Array) return -1;
            ICollection collection = value as ICollection;
            if (collection != null) return collection.Count;
            Type type = value.GetType();
            if (!type.IsGenericType) return -1;
            try
            {
                PropertyInfo countProperty = type.GetProperty("Count");
                if (countProperty == null) return -1;
                object count = countProperty.GetValue(value, null);
                return count is int ? (int)count : -1;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Kind 4 looks for "eyeflash" and kind 5 for "shoot_vfx"; any other kind, a non-matching
        /// GUID, or missing OtherVFX returns null. A pool is returned only if exactly one entry has
        /// the wanted name, and a second match returns null.
        /// </summary>
        private static VFXPool CannonbalrogEyePool(AIActor actor, byte kind)
        {
            if (actor == null || actor.EnemyGuid != CannonbalrogEyeGuid
                || actor.aiAnimator == null || actor.aiAnimator.OtherVFX == null) return null;
            string wanted = kind == 4 ? "eyeflash" : (kind == 5 ? "shoot_vfx" : null);
            if (wanted == null) return null;
            VFXPool found = null;
            bool duplicate = false;
            foreach (AIAnimator.NamedVFXPool vfx in actor.aiAnimator.OtherVFX)
            {
                if (vfx == null || vfx.name != wanted) continue;
                if (duplicate) return null;
                duplicate = true;
                found = vfx.vfxPool;
            }
            return found;
        }

        /// <summary>
        /// Host-only lookup of the ChargeOwner for a Cannonbalrog eye. The actor must be alive and
        /// not a companion, with an id from 0 to TrapOwnerFamily that is not tombstoned. Its
        /// enemyStates entry must hold this same actor on the current host floor. An existing owner
        /// is returned unchanged when its actor and both pools are the same objects.
        /// </summary>
        private EtgMultiplayerPlugin.ChargeOwner TrackCannonbalrogEyeOwner(int id, AIActor actor)
        {
            if (IsClient || !hosting || !sessionStarted || !CanCreateEnemyDummies() || actor == null
                || actor.EnemyGuid != CannonbalrogEyeGuid || actor.CompanionOwner != null
                || actor.IsGone || actor.healthHaver == null || actor.healthHaver.IsDead
                || id < 0 || id > TrapOwnerFamily || IsEnemyTombstoned(id)) return null;
            EnemyState state;
            if (!enemyStates.TryGetValue(id, out state) || !object.ReferenceEquals(state.actor, actor)
                || state.floor != hostFloorCounter) return null;
            ChargeOwner existing;
            bool found = chargeOwners.TryGetValue(id, out existing);
            VFXPool flashPool = CannonbalrogEyePool(actor, 4);
            VFXPool loopPool = CannonbalrogEyePool(actor, 5);
            if (found && object.ReferenceEquals(existing.actor, actor)
                && object.ReferenceEquals(existing.cannonEyeFlashPool, flashPool)
                && object.ReferenceEquals(existing.cannonEyeLoopPool, loopPool))
                return existing;
            // With no existing owner and neither pool present, there is nothing to track.
            if (!found && flashPool == null && loopPool == null) return null;
            // New ids stop being added once 32 owners exist, but an existing id can still be
            // rebound at the cap.
            if (!chargeOwners.ContainsKey(id) && chargeOwners.Count >= 32)
                return null;
            // Rebinding carries over nextId and visibleAt, so the id sequence continues. A fresh
            // owner starts at 0 and -1000f.
            uint retiredId = found ? existing.nextId : 0;
            float retiredVisibleAt = found ? existing.visibleAt : -1000f;
            ChargeOwner rebound = new ChargeOwner();
            rebound.actor = actor;
            rebound.cannonEyeFlashPool = flashPool;
            rebound.cannonEyeLoopPool = loopPool;
            rebound.nextId = retiredId;
            rebound.visibleAt = retiredVisibleAt;
            chargeOwners[id] = rebound;
            return rebound;
        }

        private void InstallCannonbalrogEyeHooks(Harmony harmony)
        {
            // Targets the PlayVfx overload that takes a name and three nullable Vector2 arguments,
            // and adds only a postfix.
            harmony.Patch(AccessTools.Method(typeof(AIAnimator), "PlayVfx", new Type[] { typeof(string), typeof(Vector2?), typeof(Vector2?), typeof(Vector2?) }),
                null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CannonbalrogEyePostfix"), null, null, null);
        }

        /// <summary>
        /// Harmony binds name to PlayVfx's name parameter. On the host, "intro_shoot" goes to
        /// ObserveMimicIntro, while the two eye names refresh the owner and sample its charge.
        /// Exceptions are sent to ChargeObservationFailed instead of escaping into the game's
        /// PlayVfx.
        /// </summary>
        public static void CannonbalrogEyePostfix(AIAnimator __instance, string name)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted
                || !plugin.CanCreateEnemyDummies() || __instance == null
                || (name != "eyeflash" && name != "shoot_vfx" && name != "intro_shoot")) return;
            try
            {
                AIActor actor = __instance.aiActor;
                int id;
                // Ignores animators that are not the actor's own aiAnimator, and actors without a
                // tracked enemy id.
                if (actor == null || !object.ReferenceEquals(actor.aiAnimator, __instance)
                    || !plugin.TryFindEnemyActor(actor, out id)) return;
                if (name == "intro_shoot")
                {
                    plugin.ObserveMimicIntro(id, actor);
                    return;
                }
                ChargeOwner owner = plugin.TrackCannonbalrogEyeOwner(id, actor);
                if (owner != null) plugin.SampleBeholsterCharge(id, owner, true);
            }
            catch (Exception e) { plugin.ChargeObservationFailed(e); }
        }

        /// <summary>
        /// The same host-session gate used by the eye tracking, exposed for smoke capture.
        /// </summary>
        private bool CanCaptureCannonbalrogSmoke() { return !IsClient && hosting && sessionStarted && CanCreateEnemyDummies(); }
    }
}
