/*
 * Mirrors the Meduzi boss's look from host to clients. On the host, BroadcastMeduziVisual reads
 * the live underwater behaviours, crawl sprite, shadow, gun, shader and outline, and packs them
 * into a 32-byte type-202 packet. CaptureMeduziDistortion, reached from a Harmony postfix on the
 * stone-eye "fire" frame, sends a 40-byte type-203 event. Both packet kinds take numbers from the
 * same meduziSequence counter. On clients, HandleMeduziVisual and HandleMeduziEvent drop stale
 * packets and park the ones whose actor cannot be resolved yet. TickMeduziVisuals retries parked
 * packets for up to 5 seconds and reapplies the outline and shadow state every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shader name that ApplyMeduziTransparency gets from ShaderCache and puts on the body
        /// material when flag bit 2 is set.
        /// </summary>
        private const string KeybulletBlendShader = "Brave/LitBlendUber";
        /// <summary>
        /// When false, TraceMeduziVisualBody returns at once, so no per-frame body tracing happens.
        /// </summary>
        private static readonly bool MeduziAnimationTraceEnabled;

        /// <summary>
        /// Reflection handle to the behaviour's state value, read by MeduziState. A null handle
        /// makes every state read 0.
        /// </summary>
        private static readonly FieldInfo MeduziStateField;
        /// <summary>
        /// Reflection handle read from the chosen underwater behaviour as a Shader. The host
        /// compares that shader with the body material's shader to set the transparency flag.
        /// </summary>
        private static readonly FieldInfo MeduziTransparencyField;

        /// <summary>
        /// Host side, called per enemy id. Only actors with the Meduzi GUID produce a packet. Probe
        /// logs are written once per id, keyed into meduziProbeLogged with negative offsets so they
        /// stay apart from the plain id key used at the end.
        /// </summary>
        private void BroadcastMeduziVisual(int id, AIActor actor)
        {
            if (actor.EnemyGuid != MeduziMuzzleGuid) return;
            CaptureMeduziBodyAnimatorState(id, actor);
            List<MeduziUnderwaterBehavior> behaviors = FindMeduziUnderwaters(actor);
            // One-time dump of every attack behaviour's type, interfaces and any nested
            // "AttackBehaviors" list size. The -3000000 offset makes this run once per id.
            if (meduziProbeLogged.Add(-3000000 - id) && actor.behaviorSpeculator != null && actor.behaviorSpeculator.AttackBehaviors != null)
            {
                for (int b = 0; b < actor.behaviorSpeculator.AttackBehaviors.Count; b++)
                {
                    AttackBehaviorBase behavior = actor.behaviorSpeculator.AttackBehaviors[b];
                    if (behavior == null) continue;
                    Type type = behavior.GetType();
                    string ifaces = "";
                    foreach (Type iface in type.GetInterfaces()) ifaces += iface.FullName + ";";
                    // Reflection trace: find children in any container field.
                    FieldInfo tf = AccessTools.Field(type, "AttackBehaviors");
                    object tv = tf == null ? null : tf.GetValue(behavior);
                    System.Collections.IList tl = tv as System.Collections.IList;
                    LogBoth("meduzi visual binding type=" + type.AssemblyQualifiedName +
                        " interfaces=" + ifaces + " isGroup=" + (behavior is IAttackBehaviorGroup) +
                        " isUnderwater=" + (behavior is MeduziUnderwaterBehavior) + " field=" + (tf != null ? 1 : 0) +
                        " list=" + (tl != null ? tl.Count : -1));
                }
            }

            // The chosen behaviour is the last one whose crawl sprite is active in the hierarchy,
            // because the loop keeps overwriting `active` and never breaks.
            tk2dBaseSprite crawl = FindMeduziCrawl(behaviors);
            MeduziUnderwaterBehavior active = null;
            bool activeSeen = false;
            for (int i = 0; i < behaviors.Count; i++)
            {
                MeduziUnderwaterBehavior candidate = behaviors[i];
                bool activeCandidate = candidate.crawlSprite != null && candidate.crawlSprite.activeInHierarchy;
                if (activeCandidate) { active = candidate; activeSeen = true; }
                // Per-instance log keyed by id*16+i, written once and only when there are at most
                // 8 behaviours.
                if (meduziProbeLogged.Add(-1000000 - id * 16 - i) && behaviors.Count <= 8)
                    LogBoth("meduzi visual instance id=" + id + " index=" + i + " active=" + (activeCandidate?1:0) + " state=" + MeduziState(candidate) + " speed=" + candidate.crawlSpeed + " crawl=" + (candidate.crawlSprite != null ? candidate.crawlSprite.name : "-") + " sprite=" + (candidate.crawlAnimator != null && candidate.crawlAnimator.sprite != null ? candidate.crawlAnimator.sprite.spriteId : -1));
            }
            // Fallback when no crawl sprite is active. It picks the first behaviour that drives
            // the shared crawl sprite and has a nonzero state.
            if (active == null)
            {
                for (int i = 0; i < behaviors.Count; i++)
                {
                    MeduziUnderwaterBehavior candidate = behaviors[i];
                    // A dormant clone shares the live crawl anchor.  Its
                    // behaviour state is authoritative; the displayed sprite
                    // cannot distinguish inactive from burial-queued in that
                    // shared-anchor case.
                    if (candidate.crawlAnimator != null && candidate.crawlAnimator.sprite == crawl && MeduziState(candidate) != 0) { active = candidate; break; }
                }
            }
            // Last resort is the first behaviour, so `active` is null only when the list is empty,
            // and then the state is 0.
            if (active == null && behaviors.Count > 0) active = behaviors[0];
            byte state = active == null ? (byte)0 : MeduziState(active);
            tk2dSprite shadow = actor.ShadowObject != null ? actor.ShadowObject.GetComponent<tk2dSprite>() : null;
            float shadowAlpha = shadow != null ? Mathf.Clamp01(shadow.color.a) : 0f;
            // crawlActive only needs the GameObject to be active. crawlVisible also needs an
            // enabled renderer, and only a visible crawl sends a real sprite id.
            bool crawlActive = crawl != null && crawl.gameObject.activeInHierarchy;
            bool crawlVisible = crawlActive && crawl.renderer != null && crawl.renderer.enabled;
            Gun host = actor.aiShooter != null ? actor.aiShooter.CurrentGun : null;
            bool gun = host != null && host.sprite != null && host.sprite.renderer != null && host.sprite.renderer.enabled;
            if (meduziProbeLogged.Add(-2000000 - id))
            {
                LogBoth("meduzi shooter host id=" + id + " aiShooter=" + (actor.aiShooter != null ? 1:0) + " equipped=" + (actor.aiShooter == null ? -2 : actor.aiShooter.equippedGunId) + " current=" + (host == null ? "-" : host.name) + " gunRenderer=" + (gun ? 1:0) + " hand=" + (actor.aiShooter == null || actor.aiShooter.handObject == null ? "-" : actor.aiShooter.handObject.name));
            }

            if (meduziProbeLogged.Add(-4000000 - id) && actor.bulletBank != null) { for (int bi = 0; bi < actor.bulletBank.Bullets.Count; bi++) { AIBulletBank.Entry entry = actor.bulletBank.Bullets[bi]; if (entry.PlayAudio || !string.IsNullOrEmpty(entry.AudioEvent)) LogBoth("meduzi bank resource id=" + id + " index=" + bi + " name=" + entry.Name + " playAudio=" + (actor.bulletBank.PlayAudio ? 1 : 0) + " enabled=" + (entry.PlayAudio ? 1 : 0) + " event=" + entry.AudioEvent + " switch=" + entry.AudioSwitch); } }

            bool transparency = false;
            try
            {
                Shader mirrored = MeduziTransparencyField != null && active != null ? MeduziTransparencyField.GetValue(active) as Shader : null;
                Material material = actor.sprite != null && actor.sprite.renderer != null ? actor.sprite.renderer.material : null;
                // The flag is set when the behaviour's stored shader exists and differs from the
                // body's current shader. Reflection failures leave it false.
                transparency = mirrored != null && material != null && material.shader != mirrored;
            } catch (Exception) { }
            bool outline = false;
            tk2dSprite[] outlineSprites = SpriteOutlineManager.GetOutlineSprites(actor.sprite);
            // The outline flag is true if any outline sprite renderer is enabled.
            if (outlineSprites != null)
                for (int i = 0; i < outlineSprites.Length; i++)
                    if (outlineSprites[i] != null && outlineSprites[i].renderer != null) outline |= outlineSprites[i].renderer.enabled;

            // Bit layout: 1 gun, 2 transparency, 4 outline, 8 shadow present with an active
            // behaviour, 16 crawl active, 32 crawl visible. For example, gun plus outline plus
            // active crawl gives 1|4|16 = 21.
            byte flags = (byte)((gun ? 1 : 0) | (transparency ? 2 : 0) | (outline ? 4 : 0) | (active != null && shadow != null ? 8 : 0) | (crawlActive ? 16 : 0) | (crawlVisible ? 32 : 0));
            // Layout: 0–3 magic, 4 packet type 202, 7 wire revision, 8–11 sequence, 12–13 id, 14
            // flags, 15 state, 16–19 shadow alpha, 20–23 crawl sprite id or -1, 24–27 crawl z
            // rotation. Bytes 5–6 and 28–31 stay zero.
            byte[] buffer = new byte[32];
            Array.Copy(BitConverter.GetBytes(Magic), 0, buffer, 0, 4);
            buffer[4] = 202; buffer[7] = WireRevision;
            // The sequence counter wraps with unchecked arithmetic. It is shared with the type-203
            // distortion events.
            Array.Copy(BitConverter.GetBytes(meduziSequence = unchecked(meduziSequence + 1U)), 0, buffer, 8, 4);
            // The id is truncated to 16 bits, so ids above 65535 alias on the wire.
            Array.Copy(BitConverter.GetBytes((ushort)id), 0, buffer, 12, 2);
            buffer[14] = flags; buffer[15] = state;
            Array.Copy(BitConverter.GetBytes(shadowAlpha), 0, buffer, 16, 4);
            Array.Copy(BitConverter.GetBytes(crawlVisible ? crawl.spriteId : -1), 0, buffer, 20, 4);
            Array.Copy(BitConverter.GetBytes(crawl != null ? crawl.transform.eulerAngles.z : 0f), 0, buffer, 24, 4);
            TraceMeduziVisualBody(id, actor);
            BroadcastWorldPacket(buffer);
            byte previous;
            // Logs the first capture for an id, then only when the state byte changes.
            // meduziLastCapturedFlags stores the state, not the flags byte.
            if (meduziProbeLogged.Add(id) || (meduziLastCapturedFlags.TryGetValue(id, out previous) && previous != state))
            {
                string key = flags + ":" + state + ":" + (crawlVisible ? crawl.spriteId : -1) + ":" + shadowAlpha.ToString("F2");
                meduziLastCapturedFlags[id] = state;
                LogBoth("meduzi visual host id=" + id + " underwater=" + behaviors.Count + " active=" + (activeSeen ? 1 : 0) + " state=" + state + " crawlActive=" + (crawlActive ? 1 : 0) + " crawlVisible=" + (crawlVisible ? 1 : 0) + " sprite=" + (crawlVisible ? crawl.spriteId : -1) + " rot=" + (crawl != null ? crawl.transform.eulerAngles.z : 0f).ToString("F1") + " shadow=" + shadowAlpha.ToString("F2") + " gun=" + (gun ? 1:0) + " transparency=" + (transparency ? 1:0) + " outline=" + (outline ? 1:0) + " key=" + key);
            }
        }

        /// <summary>
        /// Reads the reflected state field and narrows it to a byte via int. A missing field, a
        /// null behaviour or any reflection exception gives 0.
        /// </summary>
        private static byte MeduziState(MeduziUnderwaterBehavior behavior)
        {
            try { return MeduziStateField == null || behavior == null ? (byte)0 : (byte)(int)MeduziStateField.GetValue(behavior); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Client side. The sequence is recorded before apply is attempted, so a newer packet
        /// replaces a parked one and an older duplicate is ignored even while parked.
        /// </summary>
        private void HandleMeduziVisual(byte[] packet)
        {
            if (!MeduziPresentationWire.ValidState(packet, WireRevision)) return;
            int id = BitConverter.ToUInt16(packet, 12); uint sequence = BitConverter.ToUInt32(packet, 8); uint previous;
            // Tombstoned enemies are ignored. Ordering uses BossChildrenWire.IsNewer against the
            // last sequence seen for this id.
            if (IsEnemyTombstoned(id) || meduziVisualSequences.TryGetValue(id, out previous) && !BossChildrenWire.IsNewer(sequence, previous)) return;
            meduziVisualSequences[id] = sequence;
            // If the actor is not resolvable yet, the packet is parked with its arrival time,
            // replacing any earlier parked packet for that id.
            if (!TryApplyMeduziVisual(id, packet)) { meduziPendingVisuals[id] = new MeduziPendingVisual { packet = packet, receivedAt = Time.unscaledTime }; return; }
            meduziPendingVisuals.Remove(id);
            TraceMeduziVisualBody(id, actorForTrace(id));
        }

        /// <summary>
        /// Last accepted type-202 sequence per enemy id.
        /// </summary>
        private readonly Dictionary<int, uint> meduziVisualSequences = new Dictionary<int, uint>();
        /// <summary>
        /// Last gun/hand visibility applied per id, so ToggleGunAndHandRenderers runs only on
        /// change.
        /// </summary>
        private readonly Dictionary<int, bool> meduziGunApplied = new Dictionary<int, bool>();
        private readonly Dictionary<int, byte> meduziLastCapturedFlags = new Dictionary<int, byte>();
        /// <summary>
        /// Shared once-only key set for probe logs and shooter-init failure logs.
        /// </summary>
        private readonly HashSet<int> meduziProbeLogged = new HashSet<int>();
        /// <summary>
        /// Copy of each sprite's material taken before the blend shader is swapped in, used to
        /// restore the shader.
        /// </summary>
        private readonly Dictionary<tk2dBaseSprite, Material> meduziNormalMaterials = new Dictionary<tk2dBaseSprite, Material>();
        private readonly HashSet<tk2dBaseSprite> meduziTransparentApplied = new HashSet<tk2dBaseSprite>();
        /// <summary>
        /// Visual packets waiting for their actor to resolve, retried each tick for up to 5
        /// seconds.
        /// </summary>
        private readonly Dictionary<int, MeduziPendingVisual> meduziPendingVisuals = new Dictionary<int, MeduziPendingVisual>();
        /// <summary>
        /// Scratch list of keys to remove after iterating meduziPendingVisuals, because the
        /// dictionary cannot be changed during the foreach.
        /// </summary>
        private readonly List<int> meduziPendingExpired = new List<int>();
        /// <summary>
        /// Last applied flags byte per id, reused every tick for outline and shadow.
        /// </summary>
        private readonly Dictionary<int, byte> meduziVisualFrames = new Dictionary<int, byte>();
        private readonly Dictionary<int, float> meduziShadowFrames = new Dictionary<int, float>();
        private readonly Dictionary<int, float> meduziBodyTraceAt = new Dictionary<int, float>();
        private readonly List<ClientMeduziStoneWave> clientMeduziStoneWaves = new List<ClientMeduziStoneWave>();
        /// <summary>
        /// Last applied distortion event sequence per id.
        /// </summary>
        private readonly Dictionary<int, uint> meduziEventSeen = new Dictionary<int, uint>();
        private readonly Dictionary<int, MeduziPendingEvent> meduziPendingEvents = new Dictionary<int, MeduziPendingEvent>();
        /// <summary>
        /// Initializes the AI shooter if it has an equipped gun but no inventory, then disables the
        /// component so only its renderers are driven. A failure is logged once per actor instance.
        /// </summary>
        private void EnsureMeduziShooterVisual(AIActor actor)
        {
            if (actor == null || actor.aiShooter == null) return;
            try
            {
                if (actor.aiShooter.Inventory == null && actor.aiShooter.EquippedGun != null) actor.aiShooter.Initialize();
                actor.aiShooter.enabled = false;
            }
            catch (Exception ex) { if (meduziProbeLogged.Add(idForLog(actor))) LogBoth("meduzi shooter visual init failed: " + ex.Message); }
        }

        /// <summary>
        /// Log key from the Unity instance id. A null actor gives 0.
        /// </summary>
        private static int idForLog(AIActor actor) { return actor == null ? 0 : actor.GetInstanceID(); }

        /// <summary>
        /// Traces at most once per 0.05 seconds of unscaled time per id, which is about 20 samples
        /// a second.
        /// </summary>
        private void TraceMeduziVisualBody(int id, AIActor actor)
        {
            if (!MeduziAnimationTraceEnabled) return;
            // Trace only meduzi, throttled.
            if (actor == null) return;
            float previous;
            if (meduziBodyTraceAt.TryGetValue(id, out previous) && Time.unscaledTime - previous < 0.05f) return;
            meduziBodyTraceAt[id] = Time.unscaledTime;
            LogMeduziBodyFrame(id, actor, new MeduziAnimationSample { kind = 0, name = "body" });
        }

        private AIActor actorForTrace(int id) { AIActor actor; return TryGetBossChildrenActor(id, out actor) ? actor : null; }
        /// <summary>
        /// Returns false, which keeps the packet parked, until the id maps to an actor with the
        /// Meduzi GUID. Only the flags and shadow alpha are read here.
        /// </summary>
        private bool TryApplyMeduziVisual(int id, byte[] packet)
        {
            AIActor actor;
            if (!TryGetBossChildrenActor(id, out actor) || actor == null || actor.EnemyGuid != MeduziMuzzleGuid) return false;
            byte flags = packet[14];
            ApplyMeduziVisual(id, actor, flags, (flags & 1) != 0, BitConverter.ToSingle(packet, 16));
            MeduziPendingEvent e;
            // A distortion event parked for this id is replayed only if it arrived within the last
            // 5 seconds. Otherwise it is dropped.
            if (meduziPendingEvents.TryGetValue(id, out e)) { meduziPendingEvents.Remove(id); if (Time.unscaledTime - e.receivedAt <= 5f) HandleMeduziEvent(e.packet); }
            return true;
        }
        /// <summary>
        /// Per-frame client work: stone waves, animations, parked-packet retries, then reapplying
        /// the outline and shadow alpha from the stored frames.
        /// </summary>
        private void TickMeduziVisuals()
        {
            TickClientMeduziStoneWaves(); TickMeduziAnimations();
            // A parked packet is removed once it applies or once it is older than 5 seconds,
            // whichever comes first.
            foreach (var pending in meduziPendingVisuals) if (TryApplyMeduziVisual(pending.Key, pending.Value.packet) || Time.unscaledTime - pending.Value.receivedAt > 5f) meduziPendingExpired.Add(pending.Key);
            for (int i = 0; i < meduziPendingExpired.Count; i++) meduziPendingVisuals.Remove(meduziPendingExpired[i]); meduziPendingExpired.Clear();
            // The outline is re-toggled every frame and only shows while the body renderer is
            // enabled, so a hidden body never shows a bare outline.
            AIActor actor; foreach (var visual in meduziVisualFrames) if (TryGetBossChildrenActor(visual.Key, out actor) && actor != null)
                { bool visible = actor.sprite != null && actor.sprite.renderer != null && actor.sprite.renderer.enabled; SpriteOutlineManager.ToggleOutlineRenderers(actor.sprite, visible && (visual.Value & 4) != 0);
                TraceMeduziVisualBody(visual.Key, actor);
                // The host's shadow alpha is forced each frame only when bit 8 was set and an
                // alpha has been stored.
                tk2dSprite shadow = actor.ShadowObject != null ? actor.ShadowObject.GetComponent<tk2dSprite>() : null; if ((visual.Value & 8) != 0 && shadow != null && meduziShadowFrames.TryGetValue(visual.Key, out float a)) { Color c = shadow.color; c.a = a; shadow.color = c; } }
        }

        /// <summary>
        /// Re-applies the stored frame for an id. If no shadow alpha was stored, 1 is used.
        /// </summary>
        private void ApplyMeduziVisual(int id, AIActor actor)
        {
            byte flags; if (!meduziVisualFrames.TryGetValue(id, out flags)) return; float shadowAlpha; if (!meduziShadowFrames.TryGetValue(id, out shadowAlpha)) shadowAlpha = 1f;
            ApplyMeduziVisual(id, actor, flags, (flags & 1) != 0, shadowAlpha);
        }
        /// <summary>
        /// The gun/hand toggle has its own change check. The outline and transparency only change
        /// when the flags byte differs from the stored one, and TickMeduziVisuals keeps the outline
        /// in step after that.
        /// </summary>
        private void ApplyMeduziVisual(int id, AIActor actor, byte flags, bool gunHand, float shadowAlpha)
        {
            EnsureMeduziShooterVisual(actor);
            bool previousGun; if (!meduziGunApplied.TryGetValue(id, out previousGun) || previousGun != gunHand) { if (actor.aiShooter != null) actor.aiShooter.ToggleGunAndHandRenderers(gunHand, "EtgmMeduziVisual"); meduziGunApplied[id]=gunHand; }
            bool changed = !meduziVisualFrames.ContainsKey(id) || meduziVisualFrames[id] != flags;
            meduziVisualFrames[id]=flags;
            meduziShadowFrames[id]=shadowAlpha;
            if (changed) { bool enabled = actor.sprite != null && actor.sprite.renderer != null && actor.sprite.renderer.enabled; SpriteOutlineManager.ToggleOutlineRenderers(actor.sprite, enabled && (flags & 4) != 0); ApplyMeduziTransparency(actor, (flags & 2) != 0); }
            // Shows or hides the mirrored crawl child sprite by bit 16, but only when the
            // boss-children group is still bound to this same actor.
            BossChildren group; if (bossChildren != null && bossChildren.TryGetValue(id,out group) && group.actor==actor) foreach(var entry in group.parts) { BossChildView child=entry.Value; if (child.path=="$etgm-meduzi/crawl/" && child.sprite!=null) child.sprite.gameObject.SetActive((flags & 16) != 0); }
            if (changed) LogBoth("meduzi visual client id=" + id + " flags=" + flags + " crawl=" + ((flags & 16) != 0 ? 1:0) + " shadow=" + shadowAlpha.ToString("F2") + " gun=" + (gunHand?1:0) + " transparent=" + ((flags & 2) != 0 ? 1:0) + " outline=" + ((flags & 4) != 0 ? 1:0));
        }

        /// <summary>
        /// Switching on copies the current material once per sprite before swapping in the blend
        /// shader. Switching off restores that copy's shader and forgets the copy. Switching off
        /// does nothing unless the sprite was switched on through this method.
        /// </summary>
        private void ApplyMeduziTransparency(AIActor actor, bool enabled)
        {
            if (actor == null || actor.sprite == null || actor.sprite.renderer == null) return;
            tk2dBaseSprite sprite = actor.sprite;
            if (enabled)
            {
                // HashSet.Add returns false on repeat calls, so the saved copy always holds the
                // pre-transparency material.
                if (meduziTransparentApplied.Add(sprite)) meduziNormalMaterials[sprite] = new Material(sprite.renderer.material);
                Material material = sprite.renderer.material;
                Shader shader = ShaderCache.Acquire(KeybulletBlendShader);
                if (shader != null && material.shader != shader) { sprite.usesOverrideMaterial = true; material.shader = shader; }
            }
            else
            {
                Material original;
                if (!meduziTransparentApplied.Remove(sprite) || !meduziNormalMaterials.TryGetValue(sprite, out original)) return;
                Material current = sprite.renderer.material;
                if (original != null && original.shader != null && current != null) current.shader = original.shader;
                sprite.usesOverrideMaterial = false;
                meduziNormalMaterials.Remove(sprite);
            }
        }
        /// <summary>
        /// Installs postfixes on MeduziStoneEyesBehavior.AnimationEventTriggered and on the
        /// five-argument Exploder.DoDistortionWave, alongside the corpse, animation and bank-audio
        /// hooks.
        /// </summary>
        private void InstallMeduziPresentationHooks(Harmony harmony)
        {
            InstallMeduziCorpseHooks(harmony);
            harmony.Patch(AccessTools.Method(typeof(MeduziStoneEyesBehavior), "AnimationEventTriggered", new Type[] { typeof(tk2dSpriteAnimator), typeof(tk2dSpriteAnimationClip), typeof(int) }), null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MeduziStoneEyeEventPostfix"));
            InstallMeduziAnimationHooks(harmony);
InstallMeduziBankAudio(harmony);
                harmony.Patch(AccessTools.Method(typeof(Exploder), "DoDistortionWave", new Type[] { typeof(Vector2), typeof(float), typeof(float), typeof(float), typeof(float) }), null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MeduziDistortionExecutionPostfix"));
        }

        /// <summary>
        /// Host only. It acts on the clip frame whose event name is "fire", checking the frame
        /// index against the clip length first. The private m_timer must be positive, and then the
        /// behaviour's distortion settings are broadcast.
        /// </summary>
        private static void MeduziStoneEyeEventPostfix(MeduziStoneEyesBehavior __instance, tk2dSpriteAnimationClip clip, int frame)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting) return;
            if (clip == null || frame < 0 || frame >= clip.frames.Length || clip.GetFrame(frame).eventInfo != "fire") return;
            FieldInfo timerField = AccessTools.Field(typeof(MeduziStoneEyesBehavior), "m_timer");
            if (__instance.shootPoint == null || timerField == null || (float)timerField.GetValue(__instance) <= 0f) return;
            plugin.CaptureMeduziDistortion(__instance, __instance.shootPoint.transform.position.XY(), __instance.distortionIntensity, __instance.distortionThickness, __instance.distortionMaxRadius, __instance.distortionDuration);
        }

        /// <summary>
        /// Confirms in verbose logs that the client's replayed DoDistortionWave ran. The host is
        /// excluded because it calls the method natively.
        /// </summary>
        private static void MeduziDistortionExecutionPostfix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && !plugin.hosting && plugin.verboseLogs) plugin.LogBoth("meduzi distortion execution: native visual coroutine entered");
        }

        /// <summary>
        /// The id must fit in 16 bits because it is written as a ushort. Layout: 4 type 203, 7
        /// revision, 8 sequence, 12 id, 14 kind 1, 16 duration, 20/24 center, 28 intensity, 32
        /// thickness, 36 radius.
        /// </summary>
        private void CaptureMeduziDistortion(MeduziStoneEyesBehavior behavior, Vector2 center, float intensity, float thickness, float radius, float duration)
        {
            if (!hosting || behavior == null || behavior.shootPoint == null) return;
            AIActor actor = behavior.shootPoint.GetComponentInParent<AIActor>(); int id;
            if (actor == null || !TryFindEnemyActor(actor, out id) || id < 0 || id > 65535) return;
            byte[] packet = new byte[40];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4); packet[4] = 203;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(meduziSequence = unchecked(meduziSequence + 1U)), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes((ushort)id), 0, packet, 12, 2); packet[14] = 1;
            Array.Copy(BitConverter.GetBytes(duration), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(center.x), 0, packet, 20, 4); Array.Copy(BitConverter.GetBytes(center.y), 0, packet, 24, 4);
            float[] values = { intensity, thickness, radius }; for (int i=0;i<values.Length;i++) Array.Copy(BitConverter.GetBytes(values[i]), 0, packet, 28+i*4, 4);
            BroadcastWorldPacket(packet);
            LogBoth("meduzi event host id=" + id + " kind=stone seq=" + meduziSequence);
        }

        /// <summary>
        /// A 24-byte packet goes to the animation handler, so length alone tells the two payloads
        /// apart. Dedup here uses a plain less-or-equal compare.
        /// </summary>
        private void HandleMeduziEvent(byte[] packet)
        {
            if (packet != null && packet.Length == 24) { HandleMeduziAnimation(packet); return; }
            if (!MeduziPresentationWire.ValidEvent(packet, EtgMultiplayerPlugin.WireRevision)) return;
            int id = BitConverter.ToUInt16(packet, 12); uint sequence = BitConverter.ToUInt32(packet, 8); uint previous;
            if (IsEnemyTombstoned(id) || meduziEventSeen.TryGetValue(id, out previous) && sequence <= previous) return;
            AIActor actor;
            // An event whose actor is unresolved is parked without marking its sequence seen.
            // TryApplyMeduziVisual replays it later.
            if (!TryGetBossChildrenActor(id, out actor) || actor == null) { meduziPendingEvents[id] = new MeduziPendingEvent { packet = packet, receivedAt = Time.unscaledTime }; return; }
            meduziEventSeen[id] = sequence;
            Vector2 center = new Vector2(BitConverter.ToSingle(packet, 20), BitConverter.ToSingle(packet, 24));
            float duration = BitConverter.ToSingle(packet, 16), radius = BitConverter.ToSingle(packet, 36);
            Exploder.DoDistortionWave(center, BitConverter.ToSingle(packet, 28), BitConverter.ToSingle(packet, 32), radius, duration);
            // A stone-petrify wave is tracked only for positive duration and radius, and at most 8
            // at a time, each with a 3-second stone duration.
            if (duration > 0f && radius > 0f && clientMeduziStoneWaves.Count < 8) clientMeduziStoneWaves.Add(new ClientMeduziStoneWave { center = center, maxRadius = radius, duration = duration, remaining = duration, prevWaveDist = 0f, stoneDuration = 3f });
            LogBoth("meduzi event client id=" + id + " kind=stone seq=" + sequence);
        }

        /// <summary>
        /// Resets all Meduzi client and host state, including probe logs, parked packets, sequence
        /// history and saved materials, along with corpse, projectile and animation state.
        /// </summary>
        private void ClearMeduziVisuals()
        {
            ClearMeduziCorpses();
            clientMeduziStoneWaves.Clear();
            meduziVisualSequences.Clear(); meduziVisualFrames.Clear(); meduziShadowFrames.Clear(); meduziGunApplied.Clear(); meduziLastCapturedFlags.Clear(); meduziProbeLogged.Clear();
            meduziNormalMaterials.Clear(); meduziTransparentApplied.Clear(); meduziPendingVisuals.Clear(); meduziPendingExpired.Clear(); meduziEventSeen.Clear(); meduziPendingEvents.Clear(); meduziBodyTraceAt.Clear();
            ClearMeduziProjectileVisuals();
            ClearMeduziAnimations();
        }
    }
}
