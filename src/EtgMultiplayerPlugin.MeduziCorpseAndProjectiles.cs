/*
 * Mirrors two parts of the Meduzi boss presentation from the host to other peers: corpse shatters,
 * and projectile visuals (UV scroll animation and lightning arcs). On the host, Harmony hooks on
 * MeduziDeathController record the dying enemy's index at death and queue it when the corpse
 * shatters. FlushMeduziCorpseTerminals broadcasts that queue, and the terminal set is kept so it
 * can be replayed to a single peer. Projectile hooks encode UV scroll state or arc geometry into
 * fixed 56-byte packets keyed by the host projectile id. The receiving side holds the newest
 * packet per id as pending until the matching remote projectile exists, then applies it. Arcs are
 * then advanced each tick by TickMeduziProjectileVisuals with the arc component itself disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Above zero while ApplyMeduziProjectileVisual calls arc.Initialize, so
        /// MeduziArcInitializePostfix ignores that call instead of capturing it as host state.
        /// </summary>
        private int meduziArcReplayDepth;
        /// <summary>
        /// Shared counter for every outgoing projectile visual packet. It is pre-incremented, so
        /// the first packet carries 1.
        /// </summary>
        private uint meduziSequence;
        /// <summary>
        /// Host-only link from a dying controller to the index found at OnBossDeath. The entry is
        /// removed when that controller shatters.
        /// </summary>
        private readonly Dictionary<MeduziDeathController, ushort> meduziCorpseOwners = new Dictionary<MeduziDeathController, ushort>();
        private readonly Queue<ushort> meduziCorpseOutbound = new Queue<ushort>();
        /// <summary>
        /// Every shattered corpse index, whether sent by this host or received; kept until
        /// ClearMeduziCorpses so it can be replayed.
        /// </summary>
        private readonly HashSet<ushort> meduziCorpseTerminals = new HashSet<ushort>();
        /// <summary>
        /// Last sequence accepted per projectile id on the receiving side; older or equal packets
        /// are dropped.
        /// </summary>
        private readonly Dictionary<uint, uint> meduziProjectileSequences = new Dictionary<uint, uint>();
        /// <summary>
        /// Packets received but not yet applied, at most 512 ids. An entry stays here while its
        /// projectile or required component is missing.
        /// </summary>
        private readonly Dictionary<uint, byte[]> meduziProjectilePending = new Dictionary<uint, byte[]>();
        /// <summary>
        /// Host copy of the last packet sent per id, used only to suppress near-duplicate arc
        /// updates.
        /// </summary>
        private readonly Dictionary<uint, byte[]> meduziProjectileLatest = new Dictionary<uint, byte[]>();
        /// <summary>
        /// Locally advanced arc radius per id; a key here marks the arc as one that
        /// TickMeduziProjectileVisuals drives.
        /// </summary>
        private readonly Dictionary<uint, float> meduziArcRadius = new Dictionary<uint, float>();
        private readonly Dictionary<uint, float> meduziArcAge = new Dictionary<uint, float>();
        private readonly Dictionary<uint, Projectile> meduziArcProjectiles = new Dictionary<uint, Projectile>();
        /// <summary>
        /// Ids whose replay or render has already been logged, so each id logs at most once until
        /// forgotten.
        /// </summary>
        private readonly HashSet<uint> meduziArcLogs = new HashSet<uint>();
        private readonly HashSet<string> meduziProjectileLogs = new HashSet<string>();
        /// <summary>
        /// Reused key buffer so arc state can be removed while iterating without allocating each
        /// tick.
        /// </summary>
        private readonly List<uint> meduziArcScratch = new List<uint>();

        private void InstallMeduziCorpseHooks(Harmony harmony) {
            // Death is hooked with a prefix so the owner index is stored before the controller
            // goes on to Shatter.
            harmony.Patch(AccessTools.Method(typeof(MeduziDeathController), "OnBossDeath"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MeduziCorpseDeathPrefix"));
            harmony.Patch(AccessTools.Method(typeof(MeduziDeathController), "Shatter"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MeduziCorpseShatterPostfix"));
        }

        public static void MeduziCorpseDeathPrefix(MeduziDeathController __instance) {
            var plugin = Instance;
            // Only an active hosting session records owners; clients learn of shatters from
            // packets instead.
            if (plugin == null || !plugin.hosting || !plugin.sessionStarted || plugin.IsClient) return;
            int playerIndex;
            // If the actor is not found, nothing is stored and the later shatter sends no packet.
            if (plugin.TryFindEnemyActor(__instance.aiActor, out playerIndex))
                plugin.meduziCorpseOwners[__instance] = (ushort)playerIndex;
        }

        public static void MeduziCorpseShatterPostfix(MeduziDeathController __instance) {
            var plugin = Instance;
            if (plugin == null || !plugin.hosting || !plugin.sessionStarted || plugin.IsClient) return;
            ushort id;
            // A shatter with no recorded death owner is ignored, so each death produces at most
            // one queued id.
            if (!plugin.meduziCorpseOwners.TryGetValue(__instance, out id)) return;
            plugin.meduziCorpseOwners.Remove(__instance);
            plugin.meduziCorpseTerminals.Add(id);
            plugin.meduziCorpseOutbound.Enqueue(id);
        }

        private void FlushMeduziCorpseTerminals() {
            // Drains the whole queue, sending one packet per id in shatter order. Ids stay in
            // meduziCorpseTerminals afterwards.
            while (meduziCorpseOutbound.Count != 0)
                BroadcastWorldPacket(MeduziCorpseWire.Build(WireRevision, meduziCorpseOutbound.Dequeue()));
        }

        private void HandleMeduziCorpseTerminal(ushort id) {
            // Received ids only join the set; nothing is rebroadcast from here.
            meduziCorpseTerminals.Add(id);
        }

        private void ReplayMeduziCorpseTerminals(PeerHandle target) {
            // Resends every known shatter to one peer, one packet per id, with no ordering
            // guarantee from the HashSet.
            foreach (var id in meduziCorpseTerminals)
                SendWorldPacket(MeduziCorpseWire.Build(WireRevision, id), target);
        }

        private void ClearMeduziCorpses() {
            meduziCorpseOwners.Clear(); meduziCorpseOutbound.Clear(); meduziCorpseTerminals.Clear();
        }

        // Gives the crawl part its own copy of the source material with the
        // reflection pushed out of view; collider and logic stay untouched.
        private static void ApplyMeduziCrawlMaterial(BossChildView part) {
            if (part.path != "$etgm-meduzi/crawl/" || part.sprite == null ||
                part.source == null || part.source.renderer == null) return;
            // The copy is made once and kept on the part, so later calls only reassign it. If the
            // source material lacks the property, no copy is made and the sprite stays unchanged.
            if (part.material == null) {
                var source = part.source.renderer.sharedMaterial;
                if (source == null || !source.HasProperty("_ReflectionYOffset")) return;
                part.material = new Material(source);
                part.material.SetFloat("_ReflectionYOffset", 1000f);
            }
            part.sprite.OverrideMaterialMode = tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_SIMPLE;
            part.sprite.renderer.sharedMaterial = part.material;
        }

        private void InstallMeduziProjectileHooks(Harmony harmony) {
            // Both UV methods share one postfix, which tells them apart by the patched method's
            // name. Each patch is skipped if its method is not found.
            var uv = AccessTools.Method(typeof(UVScrollTriggerableInitializer), "TriggerAnimation");
            var reset = AccessTools.Method(typeof(UVScrollTriggerableInitializer), "ResetAnimation");
            if (uv != null) harmony.Patch(uv, postfix: new HarmonyMethod(GetType(), "MeduziUvPostfix"));
            if (reset != null) harmony.Patch(reset, postfix: new HarmonyMethod(GetType(), "MeduziUvPostfix"));
            var arc = AccessTools.Method(typeof(BulletArcLightningController), "Initialize");
            if (arc != null) harmony.Patch(arc, postfix: new HarmonyMethod(GetType(), "MeduziArcInitializePostfix"));
        }

        public static void MeduziUvPostfix(UVScrollTriggerableInitializer __instance, MethodBase __originalMethod) {
            var plugin = Instance;
            if (plugin == null || !plugin.hosting || plugin.IsClient || __instance == null) return;
            // Any patched method other than ResetAnimation, that is TriggerAnimation, is sent as a
            // non-reset update.
            plugin.SendMeduziUv(__instance, __originalMethod.Name == "ResetAnimation");
        }

        private void SendMeduziUv(UVScrollTriggerableInitializer scroll, bool reset) {
            var projectile = scroll.GetComponentInParent<Projectile>();
            if (projectile == null) return;
            uint id;
            // Projectiles without a host id cannot be matched on the other side; they are logged
            // once per instance and skipped.
            if (!hostProjectileIds.TryGetValue(projectile, out id)) {
                if (meduziProjectileLogs.Add("uv-unregistered:" + projectile.GetInstanceID()))
                    LogBoth("meduzi uv host unregistered projectile=" + projectile.name + " owner=" + (projectile.Owner == null ? "-" : projectile.Owner.name));
                return;
            }
            float offset = 0f;
            // The offset starts as the current real time folded into one animation cycle. For
            // example, 8 frames at 0.05 s give a 0.4 s cycle, so time 10.3 gives 0.3. If a
            // MeshRenderer is found, its material's _TimeOffset replaces that value.
            if (!reset && scroll.NumberFrames > 0 && scroll.TimePerFrame > 0f) {
                offset = Time.realtimeSinceStartup % (scroll.NumberFrames * scroll.TimePerFrame);
                var renderer = scroll.GetComponent<MeshRenderer>();
                if (renderer == null && projectile.sprite != null) renderer = projectile.sprite.GetComponent<MeshRenderer>();
                if (renderer != null) offset = renderer.material.GetFloat("_TimeOffset");
                if (meduziProjectileLogs.Add("uv-host:" + id))
                    LogBoth("meduzi uv host id=" + id + " reset=" + (reset ? 1 : 0) + " offset=" + offset.ToString("F4") + " sprite=" + (projectile.sprite != null ? 1 : 0));
            }
            // Kind 1 carries only the reset flag and the offset in the first float slot; the other
            // six floats are zero.
            SendMeduziProjectileVisual(id, 1,
                reset ? (byte)1 : (byte)0, offset, 0f, 0f, 0f, 0f, 0f, 0f);
        }

        public static void MeduziArcInitializePostfix(BulletArcLightningController __instance) {
            var plugin = Instance;
            // Skips arcs that are being rebuilt by replay (depth above zero), so replayed arcs are
            // never captured as host state.
            if (plugin == null || !plugin.hosting || plugin.meduziArcReplayDepth > 0 || __instance == null) return;
            var projectile = __instance.GetComponent<Projectile>();
            if (projectile == null) return;
            uint id;
            if (plugin.hostProjectileIds.TryGetValue(projectile, out id)) {
                plugin.CaptureMeduziProjectileVisual(id, projectile);
            } else if (plugin.meduziProjectileLogs.Add("arc-unregistered:" + projectile.GetInstanceID())) {
                plugin.LogBoth("meduzi arc host unregistered projectile=" + projectile.name + " owner=" + (projectile.Owner == null ? "-" : projectile.Owner.name));
            }
        }

        private void CaptureMeduziProjectileVisual(uint id, Projectile projectile) {
            if (!hosting || projectile == null) return;
            var arc = projectile.GetComponent<BulletArcLightningController>();
            if (arc == null) return;
            byte[] old;
            float radius = arc.m_currentRadius;
            // Skips the send when the last packet for this id was an arc whose radius is within
            // 0.125 of the current one. For example, 4.0 then 4.1 is skipped, but 4.2 is sent.
            if (meduziProjectileLatest.TryGetValue(id, out old) && old[16] == 2 &&
                Mathf.Abs(BitConverter.ToSingle(old, 32) - radius) < 0.125f) return;
            // Age is estimated as radius / velocity, with velocity floored at 0.01 and the result
            // clamped to at least zero. For example, radius 6 at velocity 3 gives 2.
            SendMeduziProjectileVisual(id, 2, 0,
                arc.m_center.x, arc.m_center.y, arc.m_velocity, radius, arc.m_startAngle,
                arc.m_endAngle, Mathf.Max(0f, radius / Mathf.Max(0.01f, arc.m_velocity)));
        }

        private void SendMeduziProjectileVisual(uint id, byte kind, byte reset, float a, float b,
            float velocity, float radius, float start, float end, float age) {
            // Layout: magic at 0, 204 at byte 4, revision at 7, sequence at 8, id at 12, kind at
            // 16, reset at 17, then seven floats from byte 20 to 47. Bytes 48–55 stay zero.
            var packet = new byte[56];
            Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 204; packet[7] = WireRevision;
            Buffer.BlockCopy(BitConverter.GetBytes(meduziSequence = meduziSequence + 1U), 0, packet, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(id), 0, packet, 12, 4);
            packet[16] = kind; packet[17] = reset;
            // The float order fixes the read offsets used on replay: a=20, b=24, velocity=28,
            // radius=32, start=36, end=40, age=44.
            float[] values = { a, b, velocity, radius, start, end, age };
            for (int i = 0; i < values.Length; i++)
                Buffer.BlockCopy(BitConverter.GetBytes(values[i]), 0, packet,
                    20 + i * 4, 4);
            meduziProjectileLatest[id] = packet;
            BroadcastWorldPacket(packet);
            LogBoth("meduzi projectile host id=" + id + " kind=" + kind + " reset=" + reset);
        }

        private void HandleMeduziProjectileVisual(byte[] packet) {
            if (!MeduziPresentationWire.ValidProjectile(packet, WireRevision)) return;
            var id = BitConverter.ToUInt32(packet, 12);
            var seq = BitConverter.ToUInt32(packet, 8);
            uint prior;
            // IsNewer decides ordering, so a repeated or older sequence for the same id is dropped
            // before it can replace pending state.
            if (meduziProjectileSequences.TryGetValue(id, out prior) && !BossChildrenWire.IsNewer(seq, prior)) return;
            meduziProjectileSequences[id] = seq;
            // Once 512 ids are pending, packets for new ids are dropped, while ids already pending
            // can still be updated.
            if (meduziProjectilePending.Count >= 512 && !meduziProjectilePending.ContainsKey(id)) return;
            meduziProjectilePending[id] = packet;
            NetworkProjectile remote;
            // If the remote projectile already exists, the packet is applied now. Otherwise it
            // waits in pending for a later ApplyMeduziProjectileVisual call with that projectile.
            if (remoteProjectiles.TryGetValue(id, out remote)) ApplyMeduziProjectileVisual(id, remote.projectile);
        }

        private void ApplyMeduziProjectileVisual(uint id, Projectile projectile) {
            if (meduziProjectilePending.Count == 0 || projectile == null) return;
            byte[] packet;
            if (!meduziProjectilePending.TryGetValue(id, out packet)) return;
            // Kind 1 is a UV update; any other kind is handled as an arc.
            if (packet[16] == 1) {
                var scroll = projectile.GetComponent<UVScrollTriggerableInitializer>();
                if (scroll == null && projectile.sprite != null) scroll = projectile.sprite.GetComponent<UVScrollTriggerableInitializer>();
                // With no scroll component, the packet stays pending so a later call can retry.
                if (scroll == null) {
                    if (meduziProjectileLogs.Add("missing-uv:" + id))
                        LogBoth("meduzi uv replay missing id=" + id + " sprite=" + (projectile.sprite != null ? 1 : 0));
                    return;
                }
                meduziProjectilePending.Remove(id);
                // A nonzero reset byte replays ResetAnimation and ignores the offset.
                if (packet[17] != 0) scroll.ResetAnimation();
                else {
                    var renderer = scroll.GetComponent<MeshRenderer>();
                    if (renderer == null && projectile.sprite != null)
                        renderer = projectile.sprite.GetComponent<MeshRenderer>();
                    // The packet is put back so a missing renderer delays the update rather than
                    // losing it.
                    if (renderer == null) { meduziProjectilePending[id] = packet; return; }
                    renderer.material.SetFloat("_TimeOffset", BitConverter.ToSingle(packet, 20));
                    // _ForcedFrame is set to -1 along with the offset, so the material uses the
                    // replayed _TimeOffset.
                    renderer.material.SetFloat("_ForcedFrame", -1f);
                    if (meduziProjectileLogs.Add("uv-replay:" + id))
                        LogBoth("meduzi uv replay id=" + id + " offset=" + renderer.material.GetFloat("_TimeOffset").ToString("F4") + " forcedFrame=" + renderer.material.GetFloat("_ForcedFrame").ToString("F0") + " sprite=" + (projectile.sprite != null ? 1 : 0));
                }
                LogBoth("meduzi projectile client id=" + id + " kind=uv reset=" + packet[17]);
                return;
            }
            var arc = projectile.GetComponent<BulletArcLightningController>();
            // An existing arc component is reused and only updated; Initialize runs only on a
            // component added here.
            bool created = arc == null;
            if (created) arc = projectile.gameObject.AddComponent<BulletArcLightningController>();
            meduziProjectilePending.Remove(id);
            meduziArcProjectiles[id] = projectile;
            // The depth guard stays raised across Initialize; the finally clause lowers it even
            // when an exception is thrown.
            meduziArcReplayDepth++;
            try {
                if (created)
                    arc.Initialize(new Vector2(BitConverter.ToSingle(packet, 20), BitConverter.ToSingle(packet, 24)),
                        BitConverter.ToSingle(packet, 28), "Meduzi", BitConverter.ToSingle(packet, 36),
                        BitConverter.ToSingle(packet, 40), BitConverter.ToSingle(packet, 32));
                arc.m_center = new Vector2(BitConverter.ToSingle(packet, 20), BitConverter.ToSingle(packet, 24));
                arc.m_velocity = BitConverter.ToSingle(packet, 28);
                float start = BitConverter.ToSingle(packet, 36); arc.m_startAngle = start;
                float end = BitConverter.ToSingle(packet, 40);
                while (end < start) end += 360f;
                arc.m_endAngle = end;
                meduziArcAge[id] = BitConverter.ToSingle(packet, 44);
            } catch (Exception e) {
                // A failed replay drops all local arc state for this id, and the packet has
                // already been removed from pending.
                RetireMeduziArc(id, projectile);
                if (meduziArcLogs.Add(id)) LogBoth("meduzi arc replay failed id=" + id + ": " + e.Message);
                return;
            } finally { meduziArcReplayDepth--; }
            // Disabling the component leaves radius growth to TickMeduziProjectileVisuals, which
            // sets m_currentRadius and calls UpdateRendering itself.
            arc.enabled = false;
            meduziArcRadius[id] = BitConverter.ToSingle(packet, 32);
            DrawMeduziArc(id, arc);
            if (meduziArcLogs.Add(id)) {
                var line = arc.GetComponent<LineRenderer>();
                LogBoth("meduzi arc replay id=" + id + " line=" + (line != null ? 1 : 0) + " vertices=" + (line != null ? line.positionCount : 0) + " enabled=" + (arc.enabled ? 1 : 0) + " radius=" + meduziArcRadius[id].ToString("F4"));
            }
        }

        private void TickMeduziProjectileVisuals() {
            if (meduziArcRadius.Count == 0) return;
            var expired = meduziArcScratch; expired.Clear();
            // Keys are copied first because RetireMeduziArc removes entries from these
            // dictionaries during the loop.
            foreach (var id in meduziArcRadius.Keys) expired.Add(id);
            for (int i = 0; i < expired.Count; i++) {
                var id = expired[i];
                NetworkProjectile np;
                // An arc is retired when its remote projectile is gone or destroyed, using the
                // stored projectile reference so the component can still be despawned.
                if (!remoteProjectiles.TryGetValue(id, out np) || np.projectile == null || !meduziArcRadius.TryGetValue(id, out var radius)) {
                    Projectile owner;
                    meduziArcProjectiles.TryGetValue(id, out owner);
                    RetireMeduziArc(id, owner); continue;
                }
                var arc = np.projectile.GetComponent<BulletArcLightningController>();
                // If the component is missing, the entry is kept but neither aged nor drawn this
                // tick.
                if (arc == null) continue;
                float delta = BraveTime.DeltaTime;
                if (meduziArcAge.TryGetValue(id, out var age)) meduziArcAge[id] = age + delta;
                // The radius grows linearly with game delta time. For example, 2.0 at velocity 5
                // over 0.02 s becomes 2.1.
                meduziArcRadius[id] = radius + delta * arc.m_velocity;
                DrawMeduziArc(id, arc);
            }
        }

        private void DrawMeduziArc(uint id, BulletArcLightningController arc) {
            if (arc == null) return;
            // Rendering reads the radius from the dictionary, so an id without an entry throws
            // here and is logged once.
            try { arc.m_currentRadius = meduziArcRadius[id]; arc.UpdateRendering(); }
            catch (Exception e) { if (meduziArcLogs.Add(id)) LogBoth("meduzi arc render failed: " + e); }
        }

        private void RetireMeduziArc(uint id, Projectile projectile) {
            // Without a projectile there is no component to despawn, so only the state is dropped.
            if (projectile == null) {
                meduziArcRadius.Remove(id); meduziArcAge.Remove(id); meduziArcProjectiles.Remove(id);
                return;
            }
            // Ids that are not tracked are left alone, so a non-Meduzi projectile's arc component
            // is not despawned.
            if (!meduziArcProjectiles.ContainsKey(id) && !meduziArcRadius.ContainsKey(id)) return;
            var arc = projectile.GetComponent<BulletArcLightningController>();
            meduziArcRadius.Remove(id); meduziArcAge.Remove(id); meduziArcProjectiles.Remove(id);
            if (arc == null) return;
            // The component is disabled before OnDespawned, and any exception from despawning is
            // only logged.
            arc.enabled = false;
            try { arc.OnDespawned(); } catch (Exception e) {
                LogBoth("meduzi arc retire failed id=" + id + ": " + e.Message);
            }
        }

        private void ForgetMeduziProjectileVisual(uint id) {
            NetworkProjectile np;
            // The arc is retired through the live remote projectile when one exists, otherwise
            // through the stored reference.
            if (remoteProjectiles.TryGetValue(id, out np)) RetireMeduziArc(id, np.projectile);
            else { Projectile owner; if (meduziArcProjectiles.TryGetValue(id, out owner)) RetireMeduziArc(id, owner); }
            // Clears every per-id entry, including the sequence, so a later packet for a reused id
            // is accepted from any sequence.
            meduziProjectileSequences.Remove(id); meduziProjectilePending.Remove(id);
            meduziProjectileLatest.Remove(id); meduziArcRadius.Remove(id); meduziArcAge.Remove(id); meduziArcLogs.Remove(id);
        }

        private void ClearMeduziProjectileVisuals() {
            // Keys are copied because RetireMeduziArc removes each entry as it goes.
            var ids = new List<uint>(meduziArcProjectiles.Keys);
            for (int i = 0; i < ids.Count; i++) { Projectile p = meduziArcProjectiles[ids[i]]; RetireMeduziArc(ids[i], p); }
            meduziProjectileSequences.Clear(); meduziProjectilePending.Clear(); meduziProjectileLatest.Clear();
            meduziArcRadius.Clear(); meduziArcAge.Clear(); meduziArcProjectiles.Clear();
            meduziArcLogs.Clear(); meduziProjectileLogs.Clear();
        }

        private static void PushMeduziAttacks(AttackBehaviorBase behavior, Stack<AttackBehaviorBase> pending) {
            if (behavior == null) return;
            // The group's child list is read by reflection to reach each child behavior.
            if (behavior.GetType().Name == "AttackBehaviorGroup") {
                var field = AccessTools.Field(behavior.GetType(), "AttackBehaviors");
                var list = field == null ? null : field.GetValue(behavior) as System.Collections.IList;
                // Lists longer than 256 are skipped entirely; each entry's Behavior field is
                // pushed, so null behaviors can be pushed and are filtered by the caller.
                if (list != null && list.Count <= 256)
                    for (int i = 0; i < list.Count; i++) {
                        var entry = list[i]; if (entry == null) continue;
                        var item = AccessTools.Field(entry.GetType(), "Behavior");
                        if (item != null) pending.Push(item.GetValue(entry) as AttackBehaviorBase);
                    }
                return;
            }
            // AttackBehaviorGroup is excluded here so it is only ever walked by the reflection
            // branch above.
            var group = behavior is AttackBehaviorGroup ? null : behavior as IAttackBehaviorGroup;
            if (group != null) {
                int count = group.Count;
                // A count outside 0–256 pushes nothing.
                if (count < 0 || count > 256) return;
                for (int i = 0; i < count; i++) pending.Push(group.GetAttackBehavior(i));
                return;
            }
            var sequential = behavior as SequentialAttackBehaviorGroup;
            if (sequential != null && sequential.AttackBehaviors != null)
                for (int i = 0; i < sequential.AttackBehaviors.Count; i++) pending.Push(sequential.AttackBehaviors[i]);
        }

        private static List<MeduziUnderwaterBehavior> FindMeduziUnderwaters(AIActor actor) {
            var result = new List<MeduziUnderwaterBehavior>();
            if (actor == null || actor.behaviorSpeculator == null || actor.behaviorSpeculator.AttackBehaviors == null) return result;
            // Depth-first walk: each popped behavior is checked for MeduziUnderwaterBehavior and
            // then has its children pushed.
            var pending = new Stack<AttackBehaviorBase>(actor.behaviorSpeculator.AttackBehaviors);
            var seen = new HashSet<AttackBehaviorBase>();
            while (pending.Count > 0) {
                var behavior = pending.Pop();
                // The seen set stops cycles and repeated behaviors from being visited twice.
                if (behavior == null || !seen.Add(behavior)) continue;
                // Once more than 256 distinct behaviors are seen, the walk stops, and the 257th is
                // not examined.
                if (seen.Count > 256) break;
                var underwater = behavior as MeduziUnderwaterBehavior;
                if (underwater != null) result.Add(underwater);
                PushMeduziAttacks(behavior, pending);
            }
            return result;
        }

        private static tk2dBaseSprite FindMeduziCrawl(AIActor actor) {
            // Only the actor whose EnemyGuid equals MeduziMuzzleGuid is searched; any other actor
            // yields null.
            if (actor == null || actor.EnemyGuid != MeduziMuzzleGuid) return null;
            return FindMeduziCrawl(FindMeduziUnderwaters(actor));
        }

        private static tk2dBaseSprite FindMeduziCrawl(List<MeduziUnderwaterBehavior> behaviors) {
            tk2dBaseSprite found = null;
            for (int i = 0; i < behaviors.Count; i++) {
                var underwater = behaviors[i];
                if (underwater.crawlAnimator == null || underwater.crawlAnimator.sprite == null) continue;
                var sprite = underwater.crawlAnimator.sprite;
                // An active crawl wins at once; two different inactive ones are ambiguous.
                if (sprite.gameObject.activeInHierarchy) return sprite;
                // With no active crawl, the result is the single inactive sprite if all candidates
                // agree, or null if they differ.
                if (found != null && found != sprite) return null;
                found = sprite;
            }
            return found;
        }

        private static int MeduziVfxLiveCount(VFXPool pool) {
            int count = 0;
            // Counts each GameObject the pool's ForEach visits; a null pool gives 0.
            if (pool != null) pool.ForEach(delegate(GameObject go) { count++; });
            return count;
        }
    }
}
