/*
 * Carries two host-to-client visual paths for enemies: replaying host explosion frames on the
 * client, and a periodic enemy form stream. For explosions, PresentNativeExplosionVisual finds the
 * prefab among the enemy's own components and spawns it inert under a holder. It registers an
 * ExplosionView keyed by frame sequence, which DestroyExplosionView and ClearEnemyExplosionVisuals
 * later tear down. For forms, the host's TickEnemyForm reads each tracked enemy through
 * ReadEnemyForm, or ReadDisplacerVisual for one guid, into a small adapter/state/flags record,
 * keeps the last record per id, and FlushEnemyForm packs changed or refreshed records into
 * packets. On the client, HandleEnemyForm filters records by known state, known enemy id and
 * sequence order, and ApplyEnemyForm writes them back onto the local actor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using FullSerializer;
using UnityGameManager = GameManager;
using UnityDebug = UnityEngine.Debug;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Presentation for a host explosion (client side). Spawns the reviewed prefab with its colliders
        /// disabled, then plays DefaultClip from the host's phase with the host's HeightOffGround.
        /// </summary>
        private void PresentNativeExplosionVisual(EnemyExplosionWire.Frame frame, float age)
        {
            // The enemy is looked up by its guid in 32-digit "N" form, and a missing enemy aborts
            // the whole presentation with an exception rather than drawing nothing.
            AIActor actor = ResolveEnemyResourcePrefab(frame.Enemy.ToString("N"));
            if (actor == null)
                throw new InvalidOperationException("missing enemy " + frame.Enemy);
            ExplosionData data = null;
            GameObject prefab;
            // Kind 5 takes its prefab from the enemy's MetalGearRatDeathController list, indexed
            // by frame.Component. Every other kind indexes the enemy's ExplodeOnDeath components,
            // inactive children included.
            if (frame.Kind == 5)
            {
                var mech = actor.GetComponent<MetalGearRatDeathController>();
                if (mech == null || frame.Component >= mech.explosionVfx.Count)
                    throw new InvalidOperationException("missing mech death effect " + frame.Enemy);
                prefab = mech.explosionVfx[(int)frame.Component];
            }
            else
            {
                var explosions = actor.GetComponentsInChildren<ExplodeOnDeath>(true);
                if (frame.Component >= explosions.Length)
                    throw new InvalidOperationException("missing explosion component " + frame.Enemy);
                var component = explosions[frame.Component];
                // Kind 2 uses the linear chain data and other kinds the regular explosion data.
                // DefaultEffect then replaces either with the dungeon's shared default, which also
                // decides data.effect for kinds other than 3.
                data = frame.Kind == 2 ? component.LinearChainExplosionData : component.explosionData;
                if (frame.DefaultEffect)
                    data = UnityGameManager.Instance.Dungeon.sharedSettingsPrefab.DefaultExplosionData;
                // Kind 3 shows the component's chain target sprite and does not take its prefab
                // from data. For other kinds a null data gives a null prefab, which still goes to
                // the rejection check.
                prefab = frame.Kind == 3 ? component.ChainTargetSprite : (data == null ? null : data.effect);
            }
            // Any non-null reason string from the prefab check stops the spawn, so only prefabs
            // that pass that check are instantiated here.
            var reason = ExplosionVisualPrefabRejection(prefab);
            if (reason != null)
                throw new InvalidOperationException("unreviewed explosion resource " + frame.Enemy + " kind=" + frame.Kind + " prefab=" + reason);
            // The holder starts inactive, so the clone created under it does not run Awake or
            // OnEnable until it is scaled and its colliders are off. The view is registered before
            // instantiation, so a later throw still leaves the holder reachable through
            // DestroyExplosionView. The default lifetime is 6 s.
            var holder = new GameObject("EtgmExplosion_" + frame.Sequence);
            holder.SetActive(false);
            var view = new ExplosionView { go = holder, roomX = frame.RoomX, roomY = frame.RoomY, expires = BraveTime.ScaledTimeSinceStartup + 6f };
            explosionViews[frame.Sequence] = view;
            var clone = UnityEngine.Object.Instantiate(prefab,
                new Vector3(frame.X, frame.Y, frame.Z),
                Quaternion.Euler(0f, 0f, frame.Angle), holder.transform);
            if (clone == null)
                throw new InvalidOperationException("explosion VFX spawn returned null");
            // Every GameObject in the clone hierarchy is recorded, so DestroyExplosionView can
            // deactivate and destroy each one even if it is no longer under the holder by then.
            var owned = clone.GetComponentsInChildren<Transform>(true);
            view.owned = new GameObject[owned.Length];
            for (int i = 0; i < owned.Length; i++)
                view.owned[i] = owned[i].gameObject;
            clone.transform.localScale = new Vector3(frame.ScaleX, frame.ScaleY, frame.ScaleZ);
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var collider in clone.GetComponentsInChildren<Collider2D>(true))
                collider.enabled = false;
            // Activation comes only after both collider kinds are disabled, so the clone's
            // colliders are already off when its components first become active.
            holder.SetActive(true);
            var sprite = clone.GetComponentInChildren<tk2dBaseSprite>();
            if (sprite != null)
            {
                // Height comes from the host. Kind 5 then pins the sprite's world z to the host's
                // z with automatic depth management off, while other kinds let UpdateZDepth
                // recompute depth from the new height.
                sprite.HeightOffGround = frame.Height;
                if (frame.Kind == 5)
                {
                    sprite.automaticallyManagesDepth = false;
                    var position = sprite.transform.position;
                    position.z = frame.Z;
                    sprite.transform.position = position;
                }
                else
                    sprite.UpdateZDepth();
            }
            var animator = clone.GetComponentInChildren<tk2dSpriteAnimator>();
            if (animator != null && animator.DefaultClip != null)
            {
                // A host fps above zero overrides the clip's own rate, and playback starts at the
                // host's phase so both sides show the same frame.
                float fps = frame.Fps > 0f ? frame.Fps : animator.DefaultClip.fps;
                animator.Play(animator.DefaultClip, frame.PhaseSeconds, fps, true);
                // Remaining time is frame count over fps, minus the phase already played, and
                // Mathf.Max keeps the divisor from reaching zero. Example: 12 frames at 24 fps
                // with phase 0.1 s gives 0.4 s, so kind 3 expires after 0.55 s, clamped into 0.05
                // to 6 s; other kinds keep the 6 s default.
                float duration = animator.DefaultClip.frames.Length / Mathf.Max(0.01f, fps) - frame.PhaseSeconds;
                if (frame.Kind == 3)
                    view.expires = BraveTime.ScaledTimeSinceStartup + Mathf.Clamp(duration + 0.15f, 0.05f, 6f);
            }
            // Only kinds other than 3 and 5 launch debris, move the scorch child to the
            // BG_Critical layer and queue a sound. A zero normal launches debris without a
            // direction.
            if (frame.Kind != 3 && frame.Kind != 5)
            {
                var normal = new Vector2(frame.NormalX, frame.NormalY);
                foreach (var launcher in clone.GetComponentsInChildren<ExplosionDebrisLauncher>())
                    if (normal == Vector2.zero) launcher.Launch();
                    else launcher.Launch(normal);
                var scorch = clone.transform.Find("scorch");
                if (scorch != null)
                    scorch.gameObject.SetLayerRecursively(LayerMask.NameToLayer("BG_Critical"));
                // Sound details are stored on the view with soundPending set for later playback.
                // Age in seconds becomes whole milliseconds and anything not positive becomes 0,
                // so 0.25 s becomes 250.
                view.data = data;
                view.soundKind = frame.Kind;
                view.soundDefault = frame.DefaultEffect;
                view.soundX = frame.X; view.soundY = frame.Y;
                view.soundSequence = frame.Sequence;
                view.soundCreatedMs = frame.CreatedMs; view.soundSentMs = frame.SentMs;
                view.soundAgeMs = (uint)(age > 0f ? age * 1000f : 0f);
                view.soundPending = true;
            }
            explosionRendered++;
        }
        /// <summary>
        /// Removes the entry first, then deactivates each object before Destroy, because Unity's
        /// Destroy only takes effect at the end of the frame and deactivation hides the object at
        /// once. An unknown id does nothing.
        /// </summary>
        private void DestroyExplosionView(uint id)
        {
            ExplosionView view;
            if (!explosionViews.TryGetValue(id, out view)) return;
            explosionViews.Remove(id);
            if (view.owned != null)
                foreach (var owned in view.owned)
                    if (owned != null) { owned.SetActive(false); UnityEngine.Object.Destroy(owned); }
            if (view.go == null) return;
            view.go.SetActive(false);
            UnityEngine.Object.Destroy(view.go);
        }
        private void ClearEnemyExplosionVisuals()
        {
            explosionGeneration++;
            // Keys are copied to a list because DestroyExplosionView removes entries from
            // explosionViews while this loop runs.
            foreach (uint id in new List<uint>(explosionViews.Keys)) DestroyExplosionView(id);
            pendingExplosionVisuals.Clear();
            explosionPrefabSafety.Clear();
            explosionReplay.Clear();
            explosionSends.Clear();
            nativeExplosionWarnings.Clear();
            nativeMechDeathEffects.Clear();
            explosionPulseAt = 0f;
        }
        /// <summary>
        /// Reads ETGM_ENEMY_FORM_TRACE once and caches the result in enemyFormTraceMode, where a
        /// negative value means not yet read. Only the exact value "1" turns tracing on, and a
        /// failed read counts as off.
        /// </summary>
        private static bool EnemyFormTraceAll()
        {
            if (enemyFormTraceMode < 0)
            {
                string v = null;
                try { v = Environment.GetEnvironmentVariable("ETGM_ENEMY_FORM_TRACE"); }
                catch (Exception) { v = null; }
                enemyFormTraceMode = v == "1" ? 1 : 0;
            }
            return enemyFormTraceMode == 1;
        }
        private void EnemyFormTrace(string line)
        {
            // Every trace line is counted, skip lines included. When only verboseLogs is on,
            // TickEnemyForm and ApplyEnemyForm stop tracing once this count reaches 512.
            enemyFormTraceLines++;
            LogBoth("[enemy-form] " + line);
        }
        /// <summary>
        /// Returns null instead of throwing when the owner type is null or the lookup fails, so
        /// callers get a null FieldInfo rather than an exception.
        /// </summary>
        private static FieldInfo FieldOf(Type owner, string name)
        {
            try { return owner == null ? null : AccessTools.Field(owner, name); }
            catch (Exception) { return null; }
        }
        // Cold-path-only diagnostic: why does resolution return nothing for this actor?
        private static string EnemyFormSkipReason(AIActor actor)
        {
            // The four controller families are reported first because ResolveEnemyForm returns
            // them whenever their reflected field is non-null. A skipped actor that still carries
            // one of them therefore lacks that field.
            if (actor == null || actor.gameObject == null) return "no-gameobject";
            var go = actor.gameObject;
            if (go.GetComponent<BloodbulonController>() != null || go.GetComponent<TBulonController>() != null
                || go.GetComponent<ShelletonRespawnController>() != null || go.GetComponent<GripMasterController>() != null)
                return "controller-without-state-field";
            BehaviorSpeculator spec = null;
            try { spec = actor.behaviorSpeculator; }
            catch (Exception) { spec = null; }
            if (spec == null) return "no-behavior-speculator";
            // Each list count is read on its own, with -1 for a null list or a failed read, so the
            // result shows which behavior lists exist even when one of them throws.
            int o = -1, t = -1, m = -1, a = -1, x = -1;
            try { o = spec.OverrideBehaviors == null ? -1 : spec.OverrideBehaviors.Count; } catch (Exception) { }
            try { t = spec.TargetBehaviors == null ? -1 : spec.TargetBehaviors.Count; } catch (Exception) { }
            try { m = spec.MovementBehaviors == null ? -1 : spec.MovementBehaviors.Count; } catch (Exception) { }
            try { a = spec.AttackBehaviors == null ? -1 : spec.AttackBehaviors.Count; } catch (Exception) { }
            try { x = spec.OtherBehaviors == null ? -1 : spec.OtherBehaviors.Count; } catch (Exception) { }
            return "no-adapter override=" + o + " target=" + t + " movement=" + m + " attack=" + a + " other=" + x;
        }
        /// <summary>
        /// Tests candidates in a fixed order and returns the first whose behavior or component
        /// exists and whose reflected field is non-null: wizard spin (8), the four controllers (1
        /// to 4), Blobulon transform (5), then Keybullet flee (6). The adapter number becomes the
        /// wire tag, and 7 is used only by the displacer record built in TickEnemyForm. A null
        /// return leaves adapter at 0.
        /// </summary>
        private static object ResolveEnemyForm(AIActor actor, out byte adapter)
        {
            adapter = 0;
            BehaviorSpeculator spec = null;
            try { spec = actor.behaviorSpeculator; }
            catch (Exception) { spec = null; }
            WizardSpinShootBehavior wizard = FindBehavior<WizardSpinShootBehavior>(spec);
            // Wizard spin is tested first, so an actor that also carries one of the controllers
            // below is still sent as adapter 8.
            if (wizard != null && WizardSpinState != null) { adapter = 8; return wizard; }
            var go = actor.gameObject;
            // Controller families whose visible state is an enumerated component field.
            BloodbulonController bloodbulon = go.GetComponent<BloodbulonController>();
            if (bloodbulon != null && BloodbulonState != null) { adapter = 1; return bloodbulon; }
            TBulonController tbulon = go.GetComponent<TBulonController>();
            if (tbulon != null && TBulonState != null) { adapter = 2; return tbulon; }
            ShelletonRespawnController shelleton = go.GetComponent<ShelletonRespawnController>();
            if (shelleton != null && ShelletonState != null) { adapter = 3; return shelleton; }
            GripMasterController gripMaster = go.GetComponent<GripMasterController>();
            if (gripMaster != null && GripMasterIsEnemy != null) { adapter = 4; return gripMaster; }
            TransformBehavior blobulon = FindBehavior<TransformBehavior>(spec);
            if (blobulon != null && TransformStateField != null) { adapter = 5; return blobulon; }
            KeybulletFleeBehavior fleeing = FindBehavior<KeybulletFleeBehavior>(spec);
            if (fleeing != null && KeybulletState != null) { adapter = 6; return fleeing; }
            return null; // no adapter, silent skip
        }
        private static bool ReadEnemyForm(EnemyState enemy, out byte adapter, out byte state, out byte flags)
        {
            adapter = 0; state = 0; flags = 0;
            var actor = enemy.actor;
            if (actor == null) return false;
            // Resolution is cached on the EnemyState and redone only when the actor reference
            // changes. An actor that resolved to adapter 0 therefore stays skipped without
            // repeating the search each tick.
            if (!ReferenceEquals(enemy.formActor, actor))
            {
                if (actor.gameObject == null) return false;
                enemy.formSource = ResolveEnemyForm(actor, out enemy.formAdapter);
                enemy.formActor = actor;
            }
            adapter = enemy.formAdapter;
            if (adapter == 0) return false;
            // Bit 2 marks IsGone and bit 4 marks a rigidbody that does not collide. A throwing
            // IsGone read leaves bit 2 clear, while a throwing collision read sets bit 4.
            if (go_IsGone(actor)) flags |= 2;
            if (!go_Collides(actor)) flags |= 4;
            object source = enemy.formSource;
            // For each adapter, state is the field's integer value cast to a byte, and bit 1 marks
            // a transition: the Bloodbulon flag field, TBulon states 1 and 2, Blobulon states 1
            // and 3, or Keybullet state 3. Wizard spin uses bit 8 for charmed.
            switch (adapter)
            {
                case 8: // wizard spin
                    state = (byte)IntOf(WizardSpinState, source, 0);
                    if (BoolOf(WizardSpinCharmed, source)) flags |= 8;
                    break;
                case 1: // Bloodbulon
                    state = (byte)IntOf(BloodbulonState, source, 0);
                    if (BoolOf(BloodbulonTransitioning, source)) flags |= 1;
                    break;
                case 2: // TBulon
                    state = (byte)IntOf(TBulonState, source, 0);
                    if (state == 1 || state == 2) flags |= 1;
                    break;
                case 3: // Shelleton
                    state = (byte)IntOf(ShelletonState, source, 0);
                    // Bits 16 and 32 mirror the enabled state of pixel colliders 1 and 2. Indexing
                    // them needs at least three colliders on the rigidbody, and a shortfall throws
                    // out of this method.
                    var shelletonColliders = actor.specRigidbody.PixelColliders;
                    flags |= 0x08; // collider enable bits follow
                    if (shelletonColliders[1].Enabled) flags |= 0x10;
                    if (shelletonColliders[2].Enabled) flags |= 0x20;
                    break;
                case 4: // Grip Master
                    state = BoolOf(GripMasterIsEnemy, source) ? (byte)1 : (byte)0;
                    break;
                case 5: // Blobulon
                    state = (byte)IntOf(TransformStateField, source, 0);
                    if (state == 1 || state == 3) flags |= 1;
                    break;
                case 6: // Keybullet
                    state = (byte)IntOf(KeybulletState, source, 0);
                    if (state == 3) flags |= 1;
                    break;
            }
            return true;
        }
        /// <summary>
        /// Searches the lists in the order override, target, movement, attack, other and returns
        /// the first instance of T, so a behavior present in two lists is found in the earlier one.
        /// A null speculator gives null.
        /// </summary>
        private static T FindBehavior<T>(BehaviorSpeculator speculator) where T : class
        {
            if (speculator == null) return null;
            T found = Scan<T>(speculator.OverrideBehaviors);
            if (found != null) return found;
            found = Scan<T>(speculator.TargetBehaviors);
            if (found != null) return found;
            found = Scan<T>(speculator.MovementBehaviors);
            if (found != null) return found;
            found = Scan<T>(speculator.AttackBehaviors);
            if (found != null) return found;
            return Scan<T>(speculator.OtherBehaviors);
        }
        /// <summary>
        /// Each entry is first matched directly. Entries that are AttackBehaviorGroups are then
        /// searched inside, so a T nested in a group is still found.
        /// </summary>
        private static T Scan<T>(IList list) where T : class
        {
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                var direct = list[i] as T;
                if (direct != null) return direct;
                var group = list[i] as AttackBehaviorGroup;
                if (group != null) { var hit = ScanGroup<T>(group); if (hit != null) return hit; }
            }
            return null;
        }
        private static T ScanGroup<T>(AttackBehaviorGroup group) where T : class
        {
            return ScanGroup<T>(group, 0);
        }
        private static T ScanGroup<T>(AttackBehaviorGroup group, int depth) where T : class
        {
            // Recursion stops past depth 4, so groups at depths 0 to 4 are searched and deeper
            // ones are ignored. A throwing AttackBehaviors read counts as an empty group.
            if (group == null || depth > 4) return null;
            IList inner = null;
            try { inner = group.AttackBehaviors; }
            catch (Exception) { inner = null; }
            if (inner == null) return null;
            for (int i = 0; i < inner.Count; i++)
            {
                var item = inner[i] as AttackBehaviorGroup.AttackGroupItem;
                if (item == null) continue;
                var hit = item.Behavior as T;
                if (hit != null) return hit;
                var nested = item.Behavior as AttackBehaviorGroup;
                if (nested != null) { var deeper = ScanGroup<T>(nested, depth + 1); if (deeper != null) return deeper; }
            }
            return null;
        }
        /// <summary>
        /// Enum values convert to their integer and boxed ints unbox. Any other type, a null field
        /// or owner, or a failed read yields the fallback.
        /// </summary>
        private static int IntOf(FieldInfo field, object owner, int fallback)
        {
            if (field == null || owner == null) return fallback;
            try
            {
                object value = field.GetValue(owner);
                return value is Enum ? Convert.ToInt32(value) : value is int ? (int)value : fallback;
            }
            catch (Exception) { return fallback; }
        }
        /// <summary>
        /// Only a boxed true gives true; any other value or a failed read gives false.
        /// </summary>
        private static bool BoolOf(FieldInfo field, object owner)
        {
            if (field == null || owner == null) return false;
            try { object value = field.GetValue(owner); return value is bool && (bool)value; }
            catch (Exception) { return false; }
        }
        private static bool go_IsGone(AIActor actor)
        {
            try { return actor != null && actor.IsGone; } catch (Exception) { return false; }
        }
        private static bool go_Collides(AIActor actor)
        {
            try { return actor != null && actor.specRigidbody != null && actor.specRigidbody.CollideWithOthers; }
            catch (Exception) { return false; }
        }
        private void TickEnemyForm()
        {
            // Runs only while hosting a started session, at most once every 0.1 s of unscaled
            // time. Once per second refresh is set, so records that have not changed are sent
            // again.
            if (!hosting || !sessionStarted) return;
            float now = Time.unscaledTime;
            if (now < enemyFormNextAt) return;
            enemyFormNextAt = now + 0.1f;
            bool refresh = now >= enemyFormRefreshAt;
            if (refresh) enemyFormRefreshAt = now + 1f;
            enemyFormBatch.Clear();
            enemyFormScratchIds.Clear();
            // Ids are copied into a scratch list first, so no enumeration of enemyStates stays
            // open while records are read, traced and flushed mid-loop. Entries that vanish
            // meanwhile fall to the TryGetValue check.
            foreach (var entry in enemyStates) enemyFormScratchIds.Add(entry.Key);
            for (int index = 0; index < enemyFormScratchIds.Count; index++)
            {
                int id = enemyFormScratchIds[index];
                EnemyState enemy;
                if (!enemyStates.TryGetValue(id, out enemy) || enemy == null || enemy.actor == null) continue;
                // DisplacerBeast has no form adapter; its fade, override-material, outline
                // and shadow alpha travel as a displacer record instead.
                byte adapter, state, flags;
                byte displacerShadowAlpha = 0;
                if (enemy.guid == "45192ff6d6cb43ed8f1a874ab6bef316")
                {
                    // Adapter 7 is forced here, and flags bit 32, which marks a
                    // DisplacedImageController, is also kept on the host's own EnemyState.
                    adapter = 7;
                    ReadDisplacerVisual(enemy.actor, out state, out flags, out displacerShadowAlpha);
                    enemy.displacerImage = (flags & 32) != 0;
                }
                else if (!ReadEnemyForm(enemy, out adapter, out state, out flags))
                {
                    // Skip lines are written only when the id is newly added to enemyFormSkipped,
                    // so each id is traced once for skipping.
                    if (EnemyFormTraceAll() && enemyFormSkipped.Add(id))
                        EnemyFormTrace("skip id=" + id + " guid=" + EnemyFormGuid(enemy.actor) + " reason=" + EnemyFormSkipReason(enemy.actor) + " tc=" + EnemyFormClock());
                    continue;
                }
                // Records whose adapter and state EnemyFormWire does not recognise are never sent;
                // the receiver applies the same check.
                if (!EnemyFormWire.StateKnown(adapter, state))
                {
                    if (EnemyFormTraceAll() && enemyFormSkipped.Add(id))
                        EnemyFormTrace("skip id=" + id + " guid=" + EnemyFormGuid(enemy.actor) + " reason=state-unknown adapter=" + adapter + " state=" + state + " tc=" + EnemyFormClock());
                    continue;
                }
                EnemyFormWire.Record prior;
                // With no previous record, prior is all zero and the entry counts as changed, so
                // an enemy's first send uses seq 1.
                bool changed = !enemyFormLastSent.TryGetValue(id, out prior)
                    || prior.adapter != adapter || prior.state != state || prior.flags != flags
                    || prior.shadowAlpha != displacerShadowAlpha;
                if (!changed && !refresh) continue;
                byte seq = prior.seq;
                // The sequence advances only when something changed, so a 1 s refresh resends the
                // same seq. After reaching 255 it wraps to 1, not 0.
                if (changed) seq = seq == 255 ? (byte)1 : (byte)(seq + 1);
                var record = new EnemyFormWire.Record
                {
                    id = (ushort)id, adapter = adapter, state = state, flags = flags, seq = seq,
                    shadowAlpha = displacerShadowAlpha
                };
                // The last-sent record is stored before the packet goes out. A record lost to a
                // failed broadcast is therefore only resent on the next change or the next
                // one-second refresh.
                enemyFormLastSent[id] = record;
                if (EnemyFormTraceAll() || (verboseLogs && enemyFormTraceLines < 512))
                    EnemyFormTrace("tx id=" + id + " guid=" + EnemyFormGuid(enemy.actor) + " adapter=" + EnemyFormWire.AdapterName(adapter) + "(" + adapter + ") state=" + state + " flags=" + flags + " seq=" + seq + " tc=" + EnemyFormClock());
                enemyFormBatch.Add(record);
                // The batch is flushed every 64 records, and once more after the loop for whatever
                // is left.
                if (enemyFormBatch.Count >= 64) FlushEnemyForm();
            }
            FlushEnemyForm();
        }
        /// <summary>
        /// Divides the material's fade value by 1.5 and scales it to 0..255, so 0.75 gives 128. Bit
        /// 32 marks a DisplacedImageController, bit 16 an override material and bit 8 an existing
        /// outline material.
        /// </summary>
        private static void ReadDisplacerVisual(AIActor actor, out byte fade, out byte flags, out byte shadowAlpha)
        {
            var sprite = actor.sprite;
            var material = sprite.renderer.material;
            float scale = material.GetFloat(DisplacerFadeProperty) / 1.5f;
            fade = (byte)Mathf.RoundToInt(Mathf.Clamp01(scale) * 255f);
            flags = actor.GetComponent<DisplacedImageController>() == null ? (byte)0 : (byte)32;
            var shadow = actor.ShadowObject == null ? null : actor.ShadowObject.GetComponent<tk2dSprite>();
            // With no shadow sprite the alpha is sent as 255. The receiver only
            // writes alpha where a shadow sprite exists.
            shadowAlpha = shadow == null ? (byte)255
                : (byte)Mathf.RoundToInt(Mathf.Clamp01(shadow.color.a) * 255f);
            if (sprite.usesOverrideMaterial) flags |= 16;
            var outline = SpriteOutlineManager.GetOutlineMaterial(sprite);
            if (outline == null) return;
            flags |= 8;
        }
        /// <summary>
        /// Sends the batch in packets of at most 144 records. A null packet moves the window start
        /// forward by one record and retries, and a failed broadcast ends the loop. The batch is
        /// cleared either way, so unsent records wait for the next change or refresh.
        /// </summary>
        private void FlushEnemyForm()
        {
            if (enemyFormBatch.Count == 0) return;
            int total = enemyFormBatch.Count;
            IList<EnemyFormWire.Record> source = enemyFormBatch;
            if (total > 144) source = enemyFormBatch.ToArray();
            for (int offset = 0; offset < total;)
            {
                int count = Math.Min(144, total - offset);
                var packet = EnemyFormWire.BuildBatch(WireRevision, source, offset, count);
                if (packet == null) { offset++; continue; }
                if (!BroadcastWorldPacket(packet)) break;
                enemyFormSent += count;
                offset += count;
            }
            enemyFormBatch.Clear();
        }
        private void HandleEnemyForm(byte[] data)
        {
            // Only clients apply forms. Once the packet passes Valid, byte 5 gives the record
            // count, and each record must carry a known adapter and state and match a live local
            // enemy before its sequence is compared.
            if (!IsClient) return;
            if (!EnemyFormWire.Valid(data, WireRevision)) { enemyFormInvalid++; return; }
            int count = data[5];
            for (int i = 0; i < count; i++)
            {
                EnemyFormWire.Record record;
                if (!EnemyFormWire.TryRead(data, i, out record)) { enemyFormInvalid++; continue; }
                enemyFormReceived++;
                if (!EnemyFormWire.StateKnown(record.adapter, record.state)) { enemyFormUnknown++; continue; }
                EnemyState enemy;
                if (!enemyStates.TryGetValue(record.id, out enemy) || enemy == null || enemy.actor == null)
                { enemyFormUnknown++; continue; }
                byte lastSeq;
                if (enemyFormSeqSeen.TryGetValue(record.id, out lastSeq))
                {
                    // Sequences run from 1 to 255, so a negative difference wraps by adding 255,
                    // and a record more than 127 ahead counts as older and is dropped. Example:
                    // last 250 and new 3 gives 8 and applies; last 5 and new 4 gives 254 and is
                    // dropped; an equal seq from a refresh gives 0 and applies again.
                    int diff = record.seq - lastSeq;
                    if (diff < 0) diff += 255;
                    if (diff > 127) continue;
                }
                ApplyEnemyForm(enemy, record);
            }
        }
        /// <summary>
        /// The seq is stored only after the record is applied without error. Any exception counts
        /// as invalid, and only the first 8 failures are logged.
        /// </summary>
        private void ApplyEnemyForm(EnemyState enemy, EnemyFormWire.Record record)
        {
            var actor = enemy.actor;
            if (actor == null || actor.gameObject == null) return;
            try
            {
                if (record.adapter == 7)
                {
                    ApplyDisplacerVisual(actor, record);
                    EnemyState stateForImage;
                    if (enemyStates.TryGetValue(record.id, out stateForImage) && stateForImage != null)
                        stateForImage.displacerImage = (record.flags & 32) != 0;
                }
                else
                {
                    // Gone and collision states are written only when they differ from the actor's
                    // current values.
                    bool gone = (record.flags & 2) != 0;
                    bool collide = (record.flags & 4) == 0;
                    if (actor.IsGone != gone) actor.IsGone = gone;
                    if (actor.specRigidbody != null && actor.specRigidbody.CollideWithOthers != collide)
                        actor.specRigidbody.CollideWithOthers = collide;
                    ApplyKeybulletFade(actor, record.adapter, record.state);
                    // Shelleton colliders are touched only when bit 8 says the collider bits are
                    // present.
                    if (record.adapter == 3 && (record.flags & 8) != 0)
                    {
                        var colliders = actor.specRigidbody.PixelColliders;
                        colliders[1].Enabled = (record.flags & 16) != 0;
                        colliders[2].Enabled = (record.flags & 32) != 0;
                    }
                    else if (record.adapter == 8)
                    {
                        // Wizard phase and charm go onto the EnemyState and to
                        // TrackClientGunjurerSpin rather than onto the actor directly.
                        enemy.wizardSpinPhase = record.state;
                        enemy.wizardSpinCharmed = (record.flags & 8) != 0;
                        TrackClientGunjurerSpin(record.id, enemy);
                    }
                }
                enemyFormApplied++;
                enemyFormSeqSeen[record.id] = record.seq;
                if (EnemyFormTraceAll() || (verboseLogs && enemyFormTraceLines < 512))
                    EnemyFormTrace("rx id=" + record.id + " guid=" + EnemyFormGuid(actor) + " adapter=" + EnemyFormWire.AdapterName(record.adapter) + "(" + record.adapter + ") state=" + record.state + " flags=" + record.flags + " seq=" + record.seq + " gone=" + (actor.IsGone ? 1 : 0) + " collides=" + (actor.specRigidbody != null && actor.specRigidbody.CollideWithOthers ? 1 : 0) + " tc=" + EnemyFormClock());
            }
            catch (Exception exception)
            {
                enemyFormInvalid++;
                if (enemyFormLogLines < 8)
                {
                    enemyFormLogLines++;
                    LogBoth("enemy form apply failed id=" + record.id + " " + exception.Message);
                }
            }
        }
        private void ApplyDisplacerVisual(AIActor actor, EnemyFormWire.Record record)
        {
            var sprite = actor.sprite;
            var material = sprite.renderer.material;
            // 0.005882353 is 1.5/255, which undoes the sender's scaling: state 128 gives about
            // 0.753 and 255 gives 1.5. The material is written only when the value differs.
            float additionalFade = record.state * 0.005882353f;
            if (material.GetFloat(DisplacerFadeProperty) != additionalFade)
                material.SetFloat(DisplacerFadeProperty, additionalFade);
            sprite.usesOverrideMaterial = (record.flags & 16) != 0;
            var shadow = actor.ShadowObject == null ? null : actor.ShadowObject.GetComponent<tk2dSprite>();
            if (shadow != null)
            {
                var color = shadow.color;
                color.a = record.shadowAlpha / 255f;
                shadow.color = color;
            }
            bool hasOutline = (record.flags & 8) != 0;
            var currentOutline = SpriteOutlineManager.GetOutlineMaterial(sprite);
            // SetOutlines runs only when the wanted outline presence differs from the current one,
            // and the material is fetched again after enabling.
            if (hasOutline != (currentOutline != null))
            {
                actor.SetOutlines(hasOutline);
                if (hasOutline) currentOutline = SpriteOutlineManager.GetOutlineMaterial(sprite);
            }
            // The per-actor cache holds the outline material that has already had its color and
            // keywords set. Losing the outline drops the entry, and a cached match skips the setup
            // below.
            if (!hasOutline) { enemyFormDisplacerOutlineMaterials.Remove(actor.GetInstanceID()); return; }
            int actorId = actor.GetInstanceID();
            Material existing;
            if (currentOutline == null || (enemyFormDisplacerOutlineMaterials.TryGetValue(actorId, out existing) && ReferenceEquals(existing, currentOutline)))
                return;
            // SetOutlines(true) can recreate the outline material; set its color and keywords once per material.
            currentOutline.SetColor("_OverrideColor", new Color(0f, 11f, 33f, 1f));
            currentOutline.EnableKeyword(DisplacerOutlineKeyword);
            currentOutline.DisableKeyword("INCLUDE_INTERIOR");
            enemyFormDisplacerOutlineMaterials[actorId] = currentOutline;
        }
        /// <summary>
        /// The unchecked cast keeps TickCount's raw 32-bit pattern, so a negative count after its
        /// wrap becomes a large unsigned value.
        /// </summary>
        private static uint EnemyFormClock() { return unchecked((uint)Environment.TickCount); }
        /// <summary>
        /// Returns "-" for a null actor, a null guid or a throwing read, so building a trace line
        /// does not throw here.
        /// </summary>
        private static string EnemyFormGuid(AIActor actor)
        {
            try { return actor == null || actor.EnemyGuid == null ? "-" : actor.EnemyGuid; }
            catch (Exception) { return "-"; }
        }
    }
}
