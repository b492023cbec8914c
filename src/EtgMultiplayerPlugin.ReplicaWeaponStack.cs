/*
 * Keeps client-side copies of networked enemies showing the right weapon, hand, shadow and
 * silhouette state, with one ReplicaStackView per wire id in replicaStackViews. Each view caches
 * the renderers it controls. The AIShooter gun and hands come through CacheGunRenderers and
 * BuildReplicaHands. Separate gun-and-hand objects are built for GunHandController children by
 * PrepareReplicaGunHands, and ApplyReplicaGunHandControllers poses them from packed slot bits.
 * Boss frames that arrived within the last 3 seconds override the derived shadow flag and report
 * running intros, while the clip lists from ResolveHeldWeaponClips are matched against the current
 * clip name. TickReplicaRenderReassert hides renderers again when they should be off, and
 * PruneReplicaStackViews drops views whose enemy state is gone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Clip name added to the held-weapon clip list for views flagged as Bullet Bros, together
        /// with its directional variants.
        /// </summary>
        private const string BulletBrosIntroClip = "intro";

        /// <summary>
        /// Cap on verbose silhouette log lines. Views flagged bulletBro keep logging past it, but
        /// their lines still add to the same counter.
        /// </summary>
        private const long ReplicaStackChangeLogCap = 64;

        /// <summary>
        /// Reflection handle for the AIShooter field that holds its attached hands. While it is
        /// null, AttachedReplicaHands returns null and ApplyReplicaWeaponStack keeps the hands it
        /// already has.
        /// </summary>
        private static readonly FieldInfo AiShooterHandsField;

        /// <summary>
        /// Returned instead of null when an actor yields no clips, because ReplicaClipHoldsWeapons
        /// reads the array's Length without a null check.
        /// </summary>
        private static readonly string[] NoHeldWeaponClips;

        /// <summary>
        /// Returned instead of null when no hand could be wrapped, because ApplyReplicaWeaponStack
        /// and ReassertHiddenWeaponRenderers loop over view.hands.Length directly.
        /// </summary>
        private static readonly ReplicaHand[] NoHands;

        /// <summary>
        /// Assigned instead of null wherever outline lookup fails or finds nothing, so the loops
        /// over gunOutlines and hand.outlines need no null checks.
        /// </summary>
        private static readonly tk2dSprite[] NoOutlineSprites;

        /// <summary>
        /// Seconds left until the next prune pass. PruneReplicaStackViews subtracts frame time from
        /// it and resets it to 2 after each pass.
        /// </summary>
        private float replicaStackPruneTimer;
        private long replicaBrosUnregistered;
        /// <summary>
        /// Counts silhouette log lines and gates them against ReplicaStackChangeLogCap. The
        /// neighbouring counters are running totals for diagnostics only.
        /// </summary>
        private long replicaStackLogged;
        private long replicaHandOutlinesCreated;
        /// <summary>
        /// Number of hands whose outline log slot has been used. BuildReplicaHands stops at 8,
        /// whether or not the line was actually written.
        /// </summary>
        private long replicaHandOutlineLogged;
        private long replicaSilhouetteApplied;
        private long replicaRenderReasserted;
        private long replicaShadowSidApplied;
        private long replicaShadowSidFailed;

        /// <summary>
        /// Assigned to view.gunHands before any lookup, so a view whose actor has no
        /// GunHandController never keeps a stale array.
        /// </summary>
        private static readonly GunHandController[] NoGunHands;

        /// <summary>
        /// Gun-hand stack log lines written so far. PrepareReplicaGunHands stops logging after 12.
        /// </summary>
        private int replicaGunHandLogs;
        private long replicaGunHandFailures;

        /// <summary>
        /// Latest boss frame per enemy id. Readers treat the whole map as stale once more than 3
        /// seconds of unscaled time have passed since bossReceivedAt, so one timestamp covers every
        /// entry.
        /// </summary>
        private readonly Dictionary<int, BossFrame> bossFrames = new Dictionary<int, BossFrame>();
        private float bossReceivedAt;
        /// <summary>
        /// One view per replicated enemy id, holding cached renderers and the last applied
        /// visibility. Entries leave only through PruneReplicaStackViews, once their id is missing
        /// from enemyStates.
        /// </summary>
        private readonly Dictionary<int, ReplicaStackView> replicaStackViews = new Dictionary<int, ReplicaStackView>();
        /// <summary>
        /// Reused buffer of ids to remove, because removing from replicaStackViews while
        /// enumerating it would throw.
        /// </summary>
        private readonly List<int> scratchReplicaStackIds = new List<int>();

        /// <summary>
        /// Sets the shadow sprite id sent in the enemy state. It skips sprites listed in
        /// enemyChildPresentedSprites, the value 255, and an id equal to the cached view.shadowSid,
        /// so SetSprite runs only when the id changes.
        /// </summary>
        private void ApplyReplicaShadowSprite(ReplicaStackView view, EnemyState st)
        {
            if (view.shadowSprite == null)
            {
                return;
            }
            if (enemyChildPresentedSprites.Contains(view.shadowSprite))
            {
                return;
            }
            int wanted = st.shadowSprite;
            if (wanted == 255 || wanted == view.shadowSid)
            {
                return;
            }
            try
            {
                // An id past the end of the collection's definitions counts as a failure and
                // leaves shadowSid unchanged, so the same id is tried again on the next call.
                if (wanted < view.shadowSprite.Collection.spriteDefinitions.Length)
                {
                    view.shadowSprite.SetSprite(wanted);
                    view.shadowSid = wanted;
                    replicaShadowSidApplied++;
                }
                else
                {
                    replicaShadowSidFailed++;
                }
            }
            catch (Exception ex)
            {
                replicaShadowSidFailed++;
                // Only the first three exceptions are logged; later failures are only counted.
                if (replicaShadowSidFailed <= 3L)
                {
                    LogBoth("replica shadow sprite apply failed id=" + st.wireId + " want=" + wanted + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the shadow and intro-dummy renderer flags only when they differ from the last
        /// applied pair. silhouettePrimed forces the first call through even if the cached bools
        /// already match the requested values.
        /// </summary>
        private void ApplyReplicaSilhouette(ReplicaStackView view, bool shadowOn, bool dummyOn, string clipName)
        {
            if (view.silhouettePrimed && view.shadowShown == shadowOn && view.dummyShown == dummyOn)
            {
                return;
            }
            // The pair is cached before the renderers are touched. If the try block throws, the
            // same pair is not retried on later calls until the inputs change.
            view.silhouettePrimed = true;
            view.shadowShown = shadowOn;
            view.dummyShown = dummyOn;
            try
            {
                if (view.shadow != null)
                {
                    view.shadow.enabled = shadowOn;
                }
                if (view.introShadowDummy != null)
                {
                    view.introShadowDummy.enabled = dummyOn;
                }
                replicaSilhouetteApplied++;
                if (verboseLogs)
                {
                    // When verbose, bullet-bro views always log. Others stop after 64 lines, and
                    // bro lines count toward that cap too.
                    if (view.bulletBro || replicaStackLogged < ReplicaStackChangeLogCap)
                    {
                        replicaStackLogged++;
                        LogBoth("replica silhouette id=" + view.id
                            + " guid=" + view.actorGuid
                            + " bros=" + (view.bulletBro ? 1 : 0)
                            + " shadow=" + (view.shadow == null ? "n" : shadowOn ? "1" : "0")
                            + " dummy=" + (view.introShadowDummy == null ? "n" : dummyOn ? "1" : "0")
                            + " intro=" + (dummyOn ? 1 : 0)
                            + " clip=" + (clipName ?? "-"));
                    }
                }
            }
            catch (Exception ex)
            {
                LogBoth("replica silhouette failed id=" + view.id + ": " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Uses bit 64 of this id's boss frame when frames are fresh, and falls back to the derived
        /// value otherwise. For example, flags 65 gives true and flags 1 gives false even if
        /// derived is true; after 3 seconds without a frame, derived is returned.
        /// </summary>
        private bool SilhouetteShadowEnabled(int id, bool derived)
        {
            BossFrame frame;
            if (Time.unscaledTime - bossReceivedAt <= 3f && bossFrames.TryGetValue(id, out frame))
            {
                return (frame.flags & 64) != 0;
            }
            return derived;
        }

        /// <summary>
        /// Caches the gun sprite and its outlines for ReassertHiddenWeaponRenderers. It returns
        /// early when the gun is unchanged and either there is no gun or its sprite is already
        /// cached. The same non-null gun whose sprite lookup failed is looked up again on every
        /// call.
        /// </summary>
        private static void CacheGunRenderers(ReplicaStackView view, Gun gun)
        {
            if (view == null)
            {
                return;
            }
            if (view.gun == gun)
            {
                if (gun == null || view.gunSprite != null)
                {
                    return;
                }
            }
            // The cache is reset before the lookup, so a throw or a null sprite never leaves the
            // previous gun's renderers in the view.
            view.gun = gun;
            view.gunSprite = null;
            view.gunOutlines = NoOutlineSprites;
            if (gun == null)
            {
                return;
            }
            try
            {
                view.gunSprite = gun.GetSprite();
                if (view.gunSprite != null)
                {
                    view.gunOutlines = SpriteOutlineManager.GetOutlineSprites(view.gunSprite);
                }
                if (view.gunOutlines == null)
                {
                    view.gunOutlines = NoOutlineSprites;
                }
            }
            catch (Exception)
            {
                view.gunSprite = null;
                view.gunOutlines = NoOutlineSprites;
            }
        }

        /// <summary>
        /// Client-only pass over primed views whose gun or hands are meant to be hidden. It turns
        /// those renderers off again in case other code re-enabled them since the last apply.
        /// </summary>
        private void TickReplicaRenderReassert()
        {
            if (!IsClient || replicaStackViews.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<int, ReplicaStackView> entry in replicaStackViews)
            {
                ReplicaStackView view = entry.Value;
                if (view != null && view.primed)
                {
                    if (!view.gunShown || !view.handShown)
                    {
                        ReassertHiddenWeaponRenderers(view);
                    }
                }
            }
        }

        /// <summary>
        /// Disables only renderers that are currently enabled and adds each one to
        /// replicaRenderReasserted. It relies on gunOutlines, hands and every hand's outlines being
        /// non-null; CacheGunRenderers and BuildReplicaHands keep them so by using the shared
        /// sentinels instead of null.
        /// </summary>
        private void ReassertHiddenWeaponRenderers(ReplicaStackView view)
        {
            try
            {
                int hidden = 0;
                if (!view.gunShown)
                {
                    if (view.gunSprite != null && view.gunSprite.renderer != null && view.gunSprite.renderer.enabled)
                    {
                        view.gunSprite.renderer.enabled = false;
                        hidden++;
                    }
                    for (int i = 0; i < view.gunOutlines.Length; i++)
                    {
                        tk2dSprite outline = view.gunOutlines[i];
                        if (outline != null && outline.renderer != null && outline.renderer.enabled)
                        {
                            outline.renderer.enabled = false;
                            hidden++;
                        }
                    }
                }
                if (!view.handShown)
                {
                    for (int i = 0; i < view.hands.Length; i++)
                    {
                        ReplicaHand hand = view.hands[i];
                        if (hand == null)
                        {
                            continue;
                        }
                        if (hand.renderer != null && hand.renderer.enabled)
                        {
                            hand.renderer.enabled = false;
                            hidden++;
                        }
                        for (int j = 0; j < hand.outlines.Length; j++)
                        {
                            tk2dSprite outline = hand.outlines[j];
                            if (outline != null && outline.renderer != null && outline.renderer.enabled)
                            {
                                outline.renderer.enabled = false;
                                hidden++;
                            }
                        }
                    }
                }
                if (hidden > 0)
                {
                    replicaRenderReasserted += hidden;
                }
            }
            catch (Exception ex)
            {
                LogBoth("replica render reassert failed id=" + view.id + ": " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Builds gun and hand objects for every GunHandController under the actor, inactive ones
        /// included. For each built stack it records the renderers to toggle, the sprite renderer
        /// plus its outline renderers, in gunDrawn and handDrawn. If an exception interrupts the
        /// loop, gunHandStacks is not assigned and the failure is counted and logged.
        /// </summary>
        private void PrepareReplicaGunHands(ReplicaStackView view)
        {
            view.gunHands = NoGunHands;
            AIActor actor = view.actor;
            if (actor == null || actor.gameObject == null)
            {
                return;
            }
            GunHandController[] controllers = null;
            try
            {
                controllers = actor.GetComponentsInChildren<GunHandController>(true);
            }
            catch (Exception)
            {
                controllers = null;
            }
            if (controllers == null || controllers.Length == 0)
            {
                return;
            }
            view.gunHands = controllers;
            // One list is reused for both renderer sets. ToArray copies it before each Clear, so
            // the stored arrays stay independent.
            List<Renderer> drawn = new List<Renderer>();
            List<ReplicaGunHandStack> stacks = new List<ReplicaGunHandStack>();
            int built = 0;
            try
            {
                for (int i = 0; i < controllers.Length; i++)
                {
                    if (controllers[i] == null)
                    {
                        continue;
                    }
                    // Returns null for controllers already holding a populated "gun" child, so a
                    // second call on the same actor builds nothing new for them.
                    ReplicaGunHandStack stack = BuildReplicaGunHandStack(controllers[i], actor);
                    if (stack == null)
                    {
                        continue;
                    }
                    built++;
                    stacks.Add(stack);
                    stack.controller = controllers[i];
                    if (stack.sprite != null)
                    {
                        drawn.Clear();
                        if (stack.sprite.renderer != null)
                        {
                            drawn.Add(stack.sprite.renderer);
                        }
                        tk2dSprite[] outlines = SpriteOutlineManager.GetOutlineSprites(stack.sprite);
                        for (int j = 0; j < outlines.Length; j++)
                        {
                            if (outlines[j] != null && outlines[j].renderer != null)
                            {
                                drawn.Add(outlines[j].renderer);
                            }
                        }
                        stack.gunDrawn = drawn.ToArray();
                    }
                    if (stack.hand != null)
                    {
                        drawn.Clear();
                        if (stack.hand.renderer != null)
                        {
                            drawn.Add(stack.hand.renderer);
                        }
                        tk2dSprite[] outlines = SpriteOutlineManager.GetOutlineSprites(stack.hand);
                        for (int j = 0; j < outlines.Length; j++)
                        {
                            if (outlines[j] != null && outlines[j].renderer != null)
                            {
                                drawn.Add(outlines[j].renderer);
                            }
                        }
                        stack.handDrawn = drawn.ToArray();
                    }
                    // Ends up as the first non-null stack sprite, because a stack without a sprite
                    // leaves the field null for the next one.
                    if (view.gunHandsGunSprite == null)
                    {
                        view.gunHandsGunSprite = stack.sprite;
                    }
                }
                view.gunHandStacks = stacks.ToArray();
                if (replicaGunHandLogs < 12)
                {
                    replicaGunHandLogs++;
                    LogBoth("replica gun-hand stack id=" + view.id
                        + " guid=" + view.actorGuid
                        + " controllers=" + controllers.Length
                        + " built=" + built
                        + " gun=" + (view.gunHandsGunSprite != null ? ReplicaNodePath(actor, view.gunHandsGunSprite.transform) : "-"));
                }
            }
            catch (Exception ex)
            {
                replicaGunHandFailures++;
                LogBoth("replica gun-hand stack failed id=" + view.id + ": " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Instantiates the gun prefab found by controller.GunId under a new "gun" child at the
        /// controller's origin. If the controller has a hand prefab, it also creates a hand placed
        /// at the gun's primary attach point. A null controller or actor, a missing prefab, or an
        /// existing "gun" child with children yields null.
        /// </summary>
        private ReplicaGunHandStack BuildReplicaGunHandStack(GunHandController controller, AIActor actor)
        {
            if (controller == null || actor == null)
            {
                return null;
            }
            Transform existing = controller.transform.Find("gun");
            if (existing != null && existing.childCount > 0)
            {
                return null;
            }
            Gun prefab = null;
            try
            {
                prefab = PickupObjectDatabase.GetById(controller.GunId) as Gun;
            }
            catch (Exception)
            {
                prefab = null;
            }
            if (prefab == null)
            {
                return null;
            }
            Transform gunRoot = new GameObject("gun").transform;
            gunRoot.parent = controller.transform;
            gunRoot.localPosition = Vector3.zero;
            Gun gun = UnityEngine.Object.Instantiate<Gun>(prefab);
            gun.transform.parent = gunRoot;
            gun.NoOwnerOverride = true;
            // Initialize errors are swallowed, so a gun that failed to initialise still gets a
            // stack.
            try
            {
                gun.Initialize(actor);
            }
            catch (Exception)
            {
            }
            gun.gameObject.SetActive(true);
            ReplicaGunHandStack stack = new ReplicaGunHandStack();
            stack.gun = gun;
            try
            {
                stack.sprite = gun.GetSprite();
                if (stack.sprite != null)
                {
                    // The gun sprite is attached to the actor's sprite renderer with a 0.05 height
                    // offset and a 0.35 black outline. If this throws, stack.sprite is null but
                    // the stack is still returned.
                    stack.sprite.HeightOffGround = 0.05f;
                    if (actor.sprite != null)
                    {
                        actor.sprite.AttachRenderer(stack.sprite);
                    }
                    SpriteOutlineManager.AddOutlineToSprite(stack.sprite, Color.black, 0.35f, 0f, SpriteOutlineManager.OutlineType.NORMAL);
                }
            }
            catch (Exception)
            {
                stack.sprite = null;
            }
            try
            {
                PlayerHandController handPrefab = controller.handObject;
                if (handPrefab != null)
                {
                    GameObject handObject = UnityEngine.Object.Instantiate<GameObject>(handPrefab.gameObject);
                    handObject.transform.parent = controller.transform;
                    stack.handTransform = handObject.transform;
                    stack.handRestPosition = handObject.transform.localPosition;
                    stack.handAnchor = gun.PrimaryHandAttachPoint;
                    PlayerHandController handController = handObject.GetComponent<PlayerHandController>();
                    if (handController != null)
                    {
                        // Disabling the PlayerHandController component stops its own per-frame
                        // logic from moving the copy. ApplyReplicaGunHandControllers positions it
                        // instead.
                        handController.enabled = false;
                    }
                    Transform attachPoint = gun.PrimaryHandAttachPoint;
                    if (attachPoint != null)
                    {
                        handObject.transform.position = attachPoint.position;
                    }
                    // Uses the same QuantizeVector call with 16 that
                    // ApplyReplicaGunHandControllers applies every frame, so the first placement
                    // matches later ones.
                    handObject.transform.position = BraveUtility.QuantizeVector(handObject.transform.position, 16f);
                    tk2dSprite handSprite = handObject.GetComponent<tk2dSprite>();
                    if (handSprite != null)
                    {
                        handSprite.HeightOffGround = 0.05f;
                        DepthLookupManager.ProcessRenderer(handSprite.renderer);
                        if (stack.sprite != null)
                        {
                            stack.sprite.AttachRenderer(handSprite);
                        }
                        SpriteOutlineManager.AddOutlineToSprite(handSprite, Color.black, 0.1f, 0f, SpriteOutlineManager.OutlineType.NORMAL);
                        stack.hand = handSprite;
                        // The hand sprite is registered as a body sprite on the actor's
                        // healthHaver, then SyncRegisteredEnemyStatusBodies runs for the actor.
                        actor.healthHaver.RegisterBodySprite(handSprite, false, 0);
                        SyncRegisteredEnemyStatusBodies(actor);
                    }
                }
            }
            catch (Exception)
            {
                stack.hand = null;
            }
            try
            {
                // The Gun component is disabled only after Initialize and sprite setup, and any
                // error from doing so is ignored.
                gun.enabled = false;
            }
            catch (Exception)
            {
            }
            return stack;
        }

        /// <summary>
        /// Drives every gun-hand stack. Unless pose.flags is exactly 128, each stack is active when
        /// gun or hand is visible, and the visible argument is unused. With 128, each stack reads a
        /// packed slot: pose.left for controllers that have a GunFlipMaster, pose.right otherwise.
        /// </summary>
        private void ApplyReplicaGunHandControllers(ReplicaStackView view, EnemyGunPose pose, bool visible, bool gunVisible, bool handVisible)
        {
            if (view.gunHandStacks == null)
            {
                return;
            }
            for (int i = 0; i < view.gunHandStacks.Length; i++)
            {
                ReplicaGunHandStack stack = view.gunHandStacks[i];
                bool active = gunVisible || handVisible;
                bool gunOn = gunVisible;
                bool handOn = handVisible;
                if (pose.flags == 128)
                {
                    int slot = stack.controller.GunFlipMaster != null ? pose.left : pose.right;
                    // Bit 2048 marks the stack active, ANDed with visible; bits 4096 and 8192 can
                    // only narrow the caller's gun and hand flags. Example: slot 6189 is 2048 +
                    // 4096 + 45, so with all inputs true the stack is active, the gun shown, the
                    // hand hidden and the rotation 90 degrees.
                    active = visible && (slot & 2048) != 0;
                    gunOn &= (slot & 4096) != 0;
                    handOn &= (slot & 8192) != 0;
                    if (stack.sprite != null && stack.lastSlot != slot)
                    {
                        // Bits 0-7 of the slot hold the gun's rotation in 2-degree steps, so 45
                        // gives 90 degrees and 255 gives 510. The 255 below is that
                        // 0xFF mask. The rotation and its rebuild happen only when those low bits
                        // differ from the last applied slot.
                        if (((stack.lastSlot ^ slot) & 255) != 0)
                        {
                            stack.gun.transform.parent.localRotation = Quaternion.Euler(0f, 0f, (slot & 255) * 2f);
                            stack.sprite.ForceRotationRebuild();
                        }
                        // Bit 256 turns flip handling on, and bit 16384 gives the flip direction.
                        // 16640 is both bits together, so HandleSpriteFlip reruns only when either
                        // changes or when lastSlot is negative, meaning no slot has been applied
                        // yet.
                        if ((slot & 256) != 0)
                        {
                            if (stack.lastSlot < 0 || ((stack.lastSlot ^ slot) & 16640) != 0)
                            {
                                stack.gun.HandleSpriteFlip((slot & 16384) != 0);
                            }
                        }
                        // Bit 1024 wins over 512: it gives -0.2, 512 alone gives 0.1, and neither
                        // restores the 0.05 set at build time.
                        stack.sprite.HeightOffGround = (slot & 1024) != 0 ? -0.2f : (slot & 512) != 0 ? 0.1f : 0.05f;
                        stack.sprite.UpdateZDepth();
                        // Stored so that an unchanged slot skips the rotation, flip and depth work
                        // on later calls.
                        stack.lastSlot = slot;
                    }
                }
                // Active state and renderer flags are written on every call, not only when the
                // slot changes.
                stack.controller.gameObject.SetActive(active);
                foreach (Renderer renderer in stack.gunDrawn)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = gunOn;
                    }
                }
                foreach (Renderer renderer in stack.handDrawn)
                {
                    if (renderer != null)
                    {
                        renderer.enabled = handOn;
                    }
                }
                if (stack.handTransform != null)
                {
                    // The hand follows its anchor only while the anchor object is active.
                    // Otherwise it returns to its rest position and its renderers are forced off,
                    // even when handOn is true.
                    if (stack.handAnchor != null && stack.handAnchor.gameObject.activeSelf)
                    {
                        stack.handTransform.position = BraveUtility.QuantizeVector(stack.handAnchor.position, 16f);
                    }
                    else
                    {
                        stack.handTransform.localPosition = stack.handRestPosition;
                        for (int j = 0; j < stack.handDrawn.Length; j++)
                        {
                            if (stack.handDrawn[j] != null)
                            {
                                stack.handDrawn[j].enabled = false;
                            }
                        }
                    }
                    if (stack.hand != null)
                    {
                        stack.hand.UpdateZDepth();
                    }
                }
            }
        }

        /// <summary>
        /// Handles the AIShooter path: it toggles the current gun's renderers, caches them for the
        /// reassert pass, then sets every hand renderer and outline to handVisible. A null shooter
        /// returns without changing anything.
        /// </summary>
        private void ApplyReplicaWeaponStack(ReplicaStackView view, bool gunVisible, bool handVisible)
        {
            AIShooter shooter = view.shooter;
            if (shooter == null)
            {
                return;
            }
            Gun gun = shooter.CurrentGun;
            if (gun != null)
            {
                gun.ToggleRenderers(gunVisible);
            }
            CacheGunRenderers(view, gun);
            List<PlayerHandController> attached = AttachedReplicaHands(shooter);
            // Hands are rebuilt only when the attached count differs from handCount, so a swap
            // that keeps the same count reuses the old wrappers. A null list from
            // AttachedReplicaHands keeps the existing hands.
            if (attached != null && attached.Count != view.handCount)
            {
                view.hands = BuildReplicaHands(attached, view);
                view.handCount = attached.Count;
            }
            for (int i = 0; i < view.hands.Length; i++)
            {
                ReplicaHand hand = view.hands[i];
                if (hand.renderer != null)
                {
                    hand.renderer.enabled = handVisible;
                }
                for (int j = 0; j < hand.outlines.Length; j++)
                {
                    if (hand.outlines[j] != null && hand.outlines[j].renderer != null)
                    {
                        hand.outlines[j].renderer.enabled = handVisible;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the shooter or field is missing, when the reflective read throws, or
        /// when the value is not a List&lt;PlayerHandController&gt;.
        /// </summary>
        private static List<PlayerHandController> AttachedReplicaHands(AIShooter shooter)
        {
            if (shooter == null || AiShooterHandsField == null)
            {
                return null;
            }
            try
            {
                return AiShooterHandsField.GetValue(shooter) as List<PlayerHandController>;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps each non-null hand controller with its rest position, renderer and outline
        /// sprites. A black 0.1 outline is added where the sprite has a collection and a
        /// non-negative id but no outline yet. Null controllers are skipped, so the array can be
        /// shorter than attached, while the caller stores attached.Count in handCount.
        /// </summary>
        private ReplicaHand[] BuildReplicaHands(List<PlayerHandController> attached, ReplicaStackView view)
        {
            List<ReplicaHand> hands = new List<ReplicaHand>(attached.Count);
            for (int i = 0; i < attached.Count; i++)
            {
                PlayerHandController controller = attached[i];
                if (controller == null)
                {
                    continue;
                }
                ReplicaHand hand = new ReplicaHand();
                hand.controller = controller;
                hand.restPosition = controller.transform.localPosition;
                hand.renderer = controller.renderer;
                try
                {
                    bool created = false;
                    bool hasSprite = controller.sprite != null && controller.sprite.Collection != null && controller.sprite.spriteId >= 0;
                    if (hasSprite && !SpriteOutlineManager.HasOutline(controller.sprite))
                    {
                        SpriteOutlineManager.AddOutlineToSprite(controller.sprite, Color.black, 0.1f, 0f, SpriteOutlineManager.OutlineType.NORMAL);
                        replicaHandOutlinesCreated++;
                        created = true;
                    }
                    hand.outlines = hasSprite ? SpriteOutlineManager.GetOutlineSprites(controller.sprite) : NoOutlineSprites;
                    if (hand.outlines == null)
                    {
                        hand.outlines = NoOutlineSprites;
                    }
                    // The first 8 hands consume log slots, but a line is written only when verbose
                    // or when the outline already existed.
                    if (replicaHandOutlineLogged < 8L)
                    {
                        replicaHandOutlineLogged++;
                        if (verboseLogs || !created)
                        {
                            LogBoth("replica hand outline id=" + view.id
                                + " hand=" + ReplicaNodePath(view.actor, controller.transform)
                                + " child=" + ReplicaOutlinePath(view.actor, hand.outlines)
                                + " created=" + (created ? 1 : 0)
                                + " sprites=" + CountOutlineSprites(hand.outlines));
                        }
                    }
                }
                catch (Exception ex)
                {
                    hand.outlines = NoOutlineSprites;
                    LogBoth("replica hand outline failed id=" + view.id + ": " + ex.GetType().Name + " " + ex.Message);
                }
                hands.Add(hand);
            }
            if (hands.Count != 0)
            {
                return hands.ToArray();
            }
            return NoHands;
        }

        /// <summary>
        /// Counts non-null entries, and returns 0 for a null array.
        /// </summary>
        private static int CountOutlineSprites(tk2dSprite[] sprites)
        {
            if (sprites == null)
            {
                return 0;
            }
            int count = 0;
            for (int i = 0; i < sprites.Length; i++)
            {
                if (sprites[i] != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Builds the path from just below the actor root down to node. For example, HandL under
        /// Hands under the actor gives "/Hands/HandL". A null node gives "?", and a missing actor
        /// or the root itself gives "/".
        /// </summary>
        private static string ReplicaNodePath(AIActor actor, Transform node)
        {
            if (node == null)
            {
                return "?";
            }
            Transform root = actor != null ? actor.transform : null;
            if (root == null || node == root)
            {
                return "/";
            }
            StringBuilder path = new StringBuilder();
            Transform current = node;
            // The walk stops after 32 levels and keeps the 32 names nearest the node. A node
            // outside the actor's hierarchy yields its path up to the scene root.
            int depth = 32;
            for (; current != null && current != root && depth-- > 0; current = current.parent)
            {
                path.Insert(0, "/" + current.name);
            }
            if (path.Length != 0)
            {
                return path.ToString();
            }
            return "/";
        }

        /// <summary>
        /// Returns the path of the first non-null outline, or "-" for a null or all-null array.
        /// </summary>
        private static string ReplicaOutlinePath(AIActor actor, tk2dSprite[] outlines)
        {
            if (outlines == null)
            {
                return "-";
            }
            for (int i = 0; i < outlines.Length; i++)
            {
                if (outlines[i] != null)
                {
                    return ReplicaNodePath(actor, outlines[i].transform);
                }
            }
            return "-";
        }

        /// <summary>
        /// Reports whether the shooter's weapons are drawn. The gun sprite's renderer decides when
        /// present, otherwise the first attached hand's renderer does. No shooter, neither
        /// renderer, or an exception gives false.
        /// </summary>
        private static bool ReplicaWeaponsRendered(ReplicaStackView view)
        {
            try
            {
                AIShooter shooter = view.shooter;
                if (shooter == null)
                {
                    return false;
                }
                Gun gun = shooter.CurrentGun;
                tk2dBaseSprite gunSprite = gun != null ? gun.GetSprite() : null;
                if (gunSprite != null && gunSprite.renderer != null)
                {
                    return gunSprite.renderer.enabled;
                }
                List<PlayerHandController> hands = AttachedReplicaHands(shooter);
                if (hands != null && hands.Count > 0 && hands[0] != null && hands[0].renderer != null)
                {
                    return hands[0].renderer.enabled;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Collects clip names from the BroController enrage animation, the Bullet Bros intro when
        /// bulletBro is set, each with its directional variants, and every clip named by attack
        /// behaviours that set HideGun, nested groups included. Names are kept once, in the order
        /// found, and the sentinel is returned when nothing was found.
        /// </summary>
        private static string[] ResolveHeldWeaponClips(AIActor actor, bool bulletBro)
        {
            List<string> clips = null;
            BroController bro = actor.GetComponent<BroController>();
            if (bro != null)
            {
                AddHeldWeaponClip(ref clips, bro.enrageAnim);
                AddDirectionalHeldWeaponClips(ref clips, actor.aiAnimator, bro.enrageAnim);
            }
            if (bulletBro)
            {
                AddHeldWeaponClip(ref clips, BulletBrosIntroClip);
                AddDirectionalHeldWeaponClips(ref clips, actor.aiAnimator, BulletBrosIntroClip);
            }
            BehaviorSpeculator speculator = actor.behaviorSpeculator;
            if (speculator != null && speculator.AttackBehaviors != null)
            {
                for (int i = 0; i < speculator.AttackBehaviors.Count; i++)
                {
                    CollectHeldWeaponClips(speculator.AttackBehaviors[i], ref clips);
                }
            }
            if (clips != null)
            {
                return clips.ToArray();
            }
            return NoHeldWeaponClips;
        }

        /// <summary>
        /// Only BulletBroRepositionBehavior, SpawnReinforcementsBehavior and behaviour groups add
        /// names, and groups are walked recursively. A reposition or reinforcements behaviour
        /// without HideGun adds nothing and is not searched further.
        /// </summary>
        private static void CollectHeldWeaponClips(AttackBehaviorBase attack, ref List<string> clips)
        {
            if (attack == null)
            {
                return;
            }
            BulletBroRepositionBehavior reposition = attack as BulletBroRepositionBehavior;
            if (reposition != null)
            {
                if (reposition.HideGun)
                {
                    AddHeldWeaponClip(ref clips, reposition.primeAnim);
                    AddHeldWeaponClip(ref clips, reposition.chargeAnim);
                    AddHeldWeaponClip(ref clips, reposition.hitAnim);
                }
                return;
            }
            SpawnReinforcementsBehavior reinforcements = attack as SpawnReinforcementsBehavior;
            if (reinforcements != null)
            {
                if (reinforcements.HideGun)
                {
                    AddHeldWeaponClip(ref clips, reinforcements.DirectionalAnimation);
                }
                return;
            }
            IAttackBehaviorGroup group = attack as IAttackBehaviorGroup;
            if (group != null)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    CollectHeldWeaponClips(group.GetAttackBehavior(i), ref clips);
                }
            }
        }

        /// <summary>
        /// Creates the list on first use and skips null or empty names. Contains uses default
        /// string equality, so duplicates are dropped case-sensitively.
        /// </summary>
        private static void AddHeldWeaponClip(ref List<string> clips, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (clips == null)
            {
                clips = new List<string>(4);
            }
            if (!clips.Contains(name))
            {
                clips.Add(name);
            }
        }

        /// <summary>
        /// Finds the first OtherAnimations entry whose name matches authored ignoring case and
        /// whose direction type is not None. It samples that entry every 15 degrees from -180 to
        /// 180 inclusive (25 angles), adding each resolved clip name; repeats from neighbouring
        /// angles collapse. An exception ends the scan but keeps names already added.
        /// </summary>
        private static void AddDirectionalHeldWeaponClips(ref List<string> clips, AIAnimator animator, string authored)
        {
            if (animator == null || string.IsNullOrEmpty(authored))
            {
                return;
            }
            try
            {
                List<AIAnimator.NamedDirectionalAnimation> others = animator.OtherAnimations;
                if (others == null)
                {
                    return;
                }
                for (int i = 0; i < others.Count; i++)
                {
                    AIAnimator.NamedDirectionalAnimation named = others[i];
                    if (named != null && named.anim != null && named.anim.Type != DirectionalAnimation.DirectionType.None
                        && string.Equals(named.name, authored, StringComparison.OrdinalIgnoreCase))
                    {
                        for (int angle = -180; angle <= 180; angle += 15)
                        {
                            DirectionalAnimation.Info info = named.anim.GetInfo(angle, false);
                            if (info != null)
                            {
                                AddHeldWeaponClip(ref clips, info.name);
                            }
                        }
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Exact, case-sensitive membership test of the current clip in view.heldWeaponClips, which
        /// must be non-null. A null or empty clip name, or an empty list, gives false.
        /// </summary>
        private static bool ReplicaClipHoldsWeapons(ReplicaStackView view, string clipName)
        {
            string[] clips = view.heldWeaponClips;
            if (clips.Length == 0 || string.IsNullOrEmpty(clipName))
            {
                return false;
            }
            for (int i = 0; i < clips.Length; i++)
            {
                if (string.Equals(clips[i], clipName, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the state's animator over the view's and maps st.clipIndex to a clip name. A
        /// missing library or an out-of-range index gives null; for example, index 5 in a library
        /// of 5 clips.
        /// </summary>
        private static string ReplicaClipName(ReplicaStackView view, EnemyState st)
        {
            tk2dSpriteAnimator animator = st.animator != null ? st.animator : view.animator;
            if (animator == null || animator.Library == null || animator.Library.clips == null)
            {
                return null;
            }
            if (st.clipIndex < 0 || st.clipIndex >= animator.Library.clips.Length)
            {
                return null;
            }
            tk2dSpriteAnimationClip clip = animator.Library.clips[st.clipIndex];
            if (clip == null)
            {
                return null;
            }
            return clip.name;
        }

        /// <summary>
        /// True only when frames arrived within 3 seconds and this id's frame has bit 1 set; for
        /// example, flags 65 gives true.
        /// </summary>
        private bool ReplicaBossIntroRunning(int id)
        {
            if (Time.unscaledTime - bossReceivedAt > 3f)
            {
                return false;
            }
            BossFrame frame;
            return bossFrames.TryGetValue(id, out frame) && (frame.flags & 1) != 0;
        }

        /// <summary>
        /// Runs at most once per 2 seconds of accumulated dt. It drops views whose id is no longer
        /// in enemyStates, then adds any positive count from UnregisterReplicaBros to the running
        /// total.
        /// </summary>
        private void PruneReplicaStackViews(float dt)
        {
            replicaStackPruneTimer -= dt;
            if (replicaStackPruneTimer > 0f)
            {
                return;
            }
            replicaStackPruneTimer = 2f;
            scratchReplicaStackIds.Clear();
            foreach (KeyValuePair<int, ReplicaStackView> entry in replicaStackViews)
            {
                if (!enemyStates.ContainsKey(entry.Key))
                {
                    scratchReplicaStackIds.Add(entry.Key);
                }
            }
            // Removal happens only after enumeration has finished, using the scratch list, because
            // changing the dictionary inside the foreach would throw.
            for (int i = 0; i < scratchReplicaStackIds.Count; i++)
            {
                replicaStackViews.Remove(scratchReplicaStackIds[i]);
            }
            int unregistered = UnregisterReplicaBros();
            if (unregistered > 0)
            {
                replicaBrosUnregistered += unregistered;
            }
        }
    }
}
