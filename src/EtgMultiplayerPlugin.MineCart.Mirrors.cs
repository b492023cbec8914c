/*
 * Keeps mine carts consistent across peers in a multiplayer session. The host re-sends the state
 * of each ridden cart. Clients parse those packets into per-key tables (riders, driver,
 * authoritative pose, arrival time) and prune tables that stop being refreshed. Each frame, carts
 * driven by another peer are eased toward their pose, and an update hook restates sprite depth and
 * wheel animation for carts that look empty locally but are ridden remotely. The local body either
 * drives natively or is pinned to a seat, and the pose step recorded by SetCartAuthoritativePose
 * drives the appearance and wheel speed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // The rider's position: the local player's center, or a remote player's last network position.
        private bool TryRiderPosition(int slot, out Vector2 position)
        {
            position = Vector2.zero;
            // The local slot reads the live player body; every other slot reads the last network
            // position kept for that peer.
            if (slot == LocalCartSlot)
            {
                var gm = GameManager.HasInstance ? GameManager.Instance : null;
                var local = gm != null ? gm.PrimaryPlayer : null;
                // No primary player, a ghost, or a body without a rigid body means there is
                // nothing to ride, so no position is reported.
                if (local == null || local.IsGhost || local.specRigidbody == null)
                {
                    return false;
                }
                position = local.CenterPosition;
            }
            else
            {
                Peer remote;
                // An unknown slot, or a peer that has never sent a position, gives no rider
                // position.
                if (!remotePlayers.TryGetValue(slot, out remote) || !remote.hasPos)
                {
                    return false;
                }
                // A remote body whose packets stopped arriving is not used as a rider position.
                if (Time.unscaledTime - remote.lastPacketTime > 3.0f)
                {
                    return false;
                }
                position = remote.netPos;
            }
            // The out value is already written when this returns false for a NaN or infinite
            // coordinate, so callers must check the result before using it.
            return IsFinite(position.x) && IsFinite(position.y);
        }

        // ----- Periodic authority refresh (Host-only) -------------------------------------------

        // The host re-sends the state of every ridden cart, so the clients' stale-table timeout
        // never fires while a cart is still in use.
        private void TickHostMineCartAuthority()
        {
            if (cartRiders.Count == 0) return;
            // Keys are copied into the shared scratch list first, so the loop body can change
            // cartRiders without breaking an enumerator; the re-checks below skip keys that
            // disappear meanwhile.
            cartKeyScratch.Clear();
            foreach (var entry in cartRiders)
            {
                cartKeyScratch.Add(entry.Key);
            }
            for (int i = 0; i < cartKeyScratch.Count; i++)
            {
                int key = cartKeyScratch[i];
                List<int> riders;
                if (!cartRiders.TryGetValue(key, out riders) || riders.Count == 0) continue;
                Vector2 recordedPose;
                // With no recorded pose, recordedPose stays at zero and is still passed to the
                // handle lookup.
                cartAuthoritativePose.TryGetValue(key, out recordedPose);
                var handle = FindMineCartHandle(key, recordedPose);
                // Seed the pose from the cart itself when none was recorded yet.
                if (handle != null && !cartAuthoritativePose.ContainsKey(key))
                {
                    // Passing false resets the step history, so a freshly seeded pose never
                    // produces a step against a stale earlier pose.
                    SetCartAuthoritativePose(key, handle.cart.transform.position, false);
                }
                if (handle != null)
                {
                    ValidateCartRiders(key, handle.cart);
                }
                // Validation can leave the key absent, in which case no state is sent for it.
                if (cartRiders.ContainsKey(key)) SendCartState(key, false);
            }
        }

        // ----- Received authoritative state (Client-side) ---------------------------------------

        // Strict, all-or-nothing parse of one CARTSTATE packet into a scratch rider list. Range-checks
        // every field, bounds the rider count at four, rejects a driver that is not in the rider
        // list, and applies the table only after the whole packet validates.
        private void HandleMineCartState(byte[] packet)
        {
            // Only clients accept this packet, and only at exactly 40 bytes: key at offset 8, pose
            // x and y at 12 and 16, rider count at 20, driver at 21 and rider slots from 22.
            if (!IsClient || packet.Length != 40) return;
            // Byte 7 must equal WireRevision and byte 6 must equal 4, otherwise the packet is
            // ignored without counting a reject.
            if (packet[7] != WireRevision || packet[6] != 4) return;
            int key = BitConverter.ToInt32(packet, 8);
            // Zero and negative keys are never valid cart keys here.
            if (key <= 0) return;
            byte count = packet[20];
            byte driver = packet[21];
            // Slots run 0 to 3, and 255 stands for "no driver"; any other driver
            // byte rejects the packet.
            if (count > 4 ||
                driver != 255 && driver > 3)
            {
                cartStateRejects++;
                return;
            }
            // A count of zero is a valid packet, and it removes the cart's mirror entry instead of
            // storing an empty table.
            if (count == 0)
            {
                cartStatesReceived++;
                ForgetCart(key);
                return;
            }
            // Example: count 2 with rider bytes 0 and 2 and driver 2 passes; a repeated slot, a
            // slot of 4, or driver 1 rejects the whole packet and leaves the existing table
            // untouched.
            cartRidersScratch.Clear();
            for (int i = 0; i < count; i++)
            {
                byte rider = packet[22 + i];
                if (rider > 3 || cartRidersScratch.Contains(rider))
                {
                    cartStateRejects++;
                    return;
                }
                cartRidersScratch.Add(rider);
            }
            if (driver != 255 && !cartRidersScratch.Contains(driver))
            {
                cartStateRejects++;
                return;
            }
            // The pose is read only after the rider checks pass, and a non-finite coordinate
            // rejects the packet the same way a bad slot does.
            Vector2 pose = new Vector2(BitConverter.ToSingle(packet, 12), BitConverter.ToSingle(packet, 16));
            if (!IsFinite(pose.x) || !IsFinite(pose.y))
            {
                cartStateRejects++;
                return;
            }
            cartStatesReceived++;
            // The scratch list is passed in, and ApplyCartTable copies its contents, so the
            // scratch list can be reused by the next packet.
            ApplyCartTable(key, cartRidersScratch, driver, pose);
        }

        // Assign-not-merge the mirror tables for one key: clear then refill the rider list contents
        // (an existing List instance is reused), adopt the driver, and seed the pose target.
        private void ApplyCartTable(int key, List<int> riders, int driver, Vector2 pose)
        {
            // An empty rider list is handled by forgetting the key, the same as a zero count on
            // the wire.
            if (riders.Count == 0)
            {
                ForgetCart(key);
                return;
            }
            List<int> mirror;
            if (cartRiders.TryGetValue(key, out mirror))
            {
                // Refilling the existing list keeps the same instance, so any holder of that list
                // sees the new riders.
                mirror.Clear();
                mirror.AddRange(riders);
            }
            else
            {
                // A new key goes through EnsureCartKeyCapacity before it is added, and
                // cartKeyOrder records the order in which keys first appeared.
                EnsureCartKeyCapacity();
                cartRiders[key] = new List<int>(riders);
                cartKeyOrder.Add(key);
            }
            cartDrivers[key] = driver;
            // The pose is stored as a sample, so consecutive packets build the step that drives
            // the passenger appearance.
            SetCartAuthoritativePose(key, pose, true);
            // This arrival time is what PruneStaleCartTables measures against.
            cartStateAt[key] = Time.unscaledTime;
        }

        // A connection that stops sending CARTSTATE must not strand a cart table forever:
        // entries older than three seconds are dropped on their own.
        private void PruneStaleCartTables()
        {
            if (!IsClient || cartStateAt.Count == 0) return;
            float now = Time.unscaledTime;
            // Stale keys are collected first and forgotten afterwards, so no entry is removed
            // while cartStateAt is being enumerated.
            cartKeyScratch.Clear();
            foreach (var entry in cartStateAt)
            {
                // Example: a table stamped at 10.0 s is still kept at 13.0 s and dropped at 13.5
                // s, because the gap has to exceed 3 seconds.
                if (now - entry.Value > 3.0f) cartKeyScratch.Add(entry.Key);
            }
            for (int i = 0; i < cartKeyScratch.Count; i++)
            {
                ForgetCart(cartKeyScratch[i]);
                cartStaleTables++;
                LogBoth("Mine cart: state for key=" + cartKeyScratch[i] + " went stale, dropping the mirror entry");
            }
        }

        // ----- Passenger appearance -------------------------------------------------------------

        public static bool MineCartLateUpdatePrefix(MineCartController __instance)
        {
            var plugin = Instance;
            // Without a plugin instance or before a session starts, true is returned, so the
            // cart's stock update runs.
            if (plugin == null || !plugin.sessionStarted) return true;
            return plugin.RestateMirroredCartAppearance(__instance);
        }

        /// <summary>
        /// Formats the per-cart bail counts as reason:count pairs, sorted ordinally so the same
        /// counts always print in the same order; "none" when nothing was recorded.
        /// </summary>
        private string CartRestateBailHistogramText(int objectId)
        {
            Dictionary<string, int> histogram;
            if (!cartRestateBails.TryGetValue(objectId, out histogram) || histogram.Count == 0) return "none";
            var parts = new List<string>();
            foreach (var entry in histogram)
            {
                parts.Add(entry.Key + ":" + entry.Value);
            }
            parts.Sort(StringComparer.Ordinal);
            return string.Join(",", parts.ToArray());
        }

        // Why the appearance restate does not run for this cart; empty when it does.
        private string CartRestateBailReason(MineCartController cart, out int key)
        {
            // The key is written only after the occupation check passes, so every earlier bail
            // reason reports key 0.
            key = 0;
            if (!sessionStarted) return "no-session";
            if (cartRiders.Count == 0) return "no-table";
            if (cart == null) return "no-cart";
            // Only carts the local game sees as empty are restated; a cart occupied locally is
            // left to its own update.
            if (cart.occupation != MineCartController.CartOccupationState.EMPTY) return "occupied";
            key = MineCartKey(cart);
            if (key <= 0) return "no-key";
            if (!HasCartRiders(key)) return "key-not-in-table";
            return string.Empty;
        }

        // Mirrors only the appearance of a cart ridden on another peer — body sprite height, the
        // wheel child's height and perpendicular flag, wheel clip and speed — and never writes physics.
        // Returns true when the stock update should run instead.
        private bool RestateMirroredCartAppearance(MineCartController cart)
        {
            int bailKey;
            string bail = CartRestateBailReason(cart, out bailKey);
            // Call counts, last frame and bail histogram are keyed by the Unity instance ID, not
            // the cart key, so they stay separate for a rebuilt cart that reuses a key.
            if (cart != null)
            {
                int bailId = cart.GetInstanceID();
                int callCount;
                cartRestateCalls.TryGetValue(bailId, out callCount);
                cartRestateCalls[bailId] = callCount + 1;
                cartRestateLastFrame[bailId] = Time.frameCount;
                // count every call and its bail reason before any early return
                Dictionary<string, int> histogram;
                if (!cartRestateBails.TryGetValue(bailId, out histogram))
                {
                    histogram = new Dictionary<string, int>();
                    cartRestateBails[bailId] = histogram;
                }
                string bailClass = bail == string.Empty ? "restating" : bail;
                int classCount;
                histogram.TryGetValue(bailClass, out classCount);
                histogram[bailClass] = classCount + 1;
            }
            if (bail != string.Empty) return true;
            Vector2 step;
            // A missing or non-finite step becomes zero, which treats the cart as standing still
            // and horizontal.
            if (!cartPoseStep.TryGetValue(bailKey, out step) || !IsFinite(step.x) || !IsFinite(step.y))
            {
                step = Vector2.zero;
            }
            // Ties count as horizontal. Example: step (0.05, 0.1) is vertical and gets body height
            // -1.25; step (0.1, 0.1) gets -0.6.
            bool vertical = Mathf.Abs(step.y) > Mathf.Abs(step.x);
            // Body sprite height by motion axis
            var sprite = cart.sprite;
            if (sprite != null)
            {
                float wanted = vertical ? -1.25f : -0.6f;
                // Height is written and the depth recomputed only when the value differs, so a
                // steady cart causes no depth writes.
                if (sprite.HeightOffGround != wanted)
                {
                    sprite.HeightOffGround = wanted;
                    sprite.UpdateZDepth();
                    cartDepthWrites++;
                }
            }
            // The wheel child lies perpendicular, below the body
            var wheelChild = cart.childAnimator;
            if (wheelChild!=null && wheelChild.sprite != null )
            {
            	var childSprite = wheelChild.sprite;
                if (childSprite.HeightOffGround != -2.5f ||
                    !childSprite.IsPerpendicular)
                {
                    childSprite.IsPerpendicular = true;
                    childSprite.HeightOffGround = -2.5f;
                    childSprite.UpdateZDepth();
                    cartDepthWrites++;
                }
            }
            RestateCartWheelAnimation(cart, bailKey, step, vertical);
            cartAppearanceTicks++;
            // LogCartAppearance treats a restate within the last two frames as active.
            cartRestateFrame[bailKey] = Time.frameCount;
            int count;
            cartRestateCount.TryGetValue(bailKey, out count);
            cartRestateCount[bailKey] = count + 1;
            // False tells the caller to skip the stock update for this cart.
            return false;
        }

        // Play the cart's wheel clip at a rate proportional to the body's step, and stop both
        // animators once the cart stands still. A running turn clip is left alone.
        private void RestateCartWheelAnimation(MineCartController cart, int key, Vector2 step, bool vertical)
        {
            var bodyAnimator = cart.spriteAnimator;
            var child = cart.childAnimator;
            if (bodyAnimator == null || child == null) return;
            // Steps at or below the still threshold count as standing, and the remembered clip and
            // fraction are cleared so the next movement always replays the clip.
            if (step.sqrMagnitude <= CartStillStepSqr)
            {
                // standing still: forget the clip and stop both animators
                cartWheelClip.Remove(key);
                cartWheelFraction.Remove(key);
                if (bodyAnimator.Playing)
                {
                    bodyAnimator.Stop();
                    cartWheelStops++;
                }
                if (child.Playing)
                {
                    child.Stop();
                    cartWheelStops++;
                }
                return;
            }
            var current = bodyAnimator.CurrentClip;
            // Any currently playing clip whose name contains "turn" is never interrupted.
            if (current != null && bodyAnimator.Playing && current.name.Contains("turn")) return;
            string clipName = vertical ? cart.VerticalAnimationName : cart.HorizontalAnimationName;
            if (string.IsNullOrEmpty(clipName)) return;
            // Example: a step of length 0.3 with MaxSpeed 6 gives 0.3 / 0.1 = 3, then 3 / 6 = 0.5;
            // larger steps clamp to 1.
            float fraction = Mathf.Clamp01(step.magnitude / 0.1f / cart.MaxSpeed);
            string lastClip;
            float lastFraction;
            // The clip is not replayed while the clip name is the same and the fraction has moved
            // less than 0.02, so the fps is not rewritten every frame.
            if (cartWheelClip.TryGetValue(key, out lastClip) && lastClip == clipName &&
                cartWheelFraction.TryGetValue(key, out lastFraction) &&
                Mathf.Abs(lastFraction - fraction) < 0.02f) return;
            cartWheelClip[key] = clipName;
            cartWheelFraction[key] = fraction;
            ApplyCartAnimation(bodyAnimator, child, clipName, fraction);
            cartWheelPlays++;
        }

        /// <summary>
        /// The body clip is started only if it is not already playing, and its fps is interpolated
        /// from 4 to the clip's own fps by the fraction and never drops below 4. Example: clip fps
        /// 12 at fraction 0.5 gives 8.
        /// </summary>
        private static void ApplyCartAnimation(tk2dSpriteAnimator animator, tk2dSpriteAnimator child,
            string name, float fraction)
        {
            var clip = animator.GetClipByName(name);
            if (clip != null)
            {
                if (!animator.IsPlaying(clip)) animator.Play(clip);
                animator.ClipFps = Mathf.Max(4f, BraveMathCollege.UnboundedLerp(
                    4f, clip.fps, fraction));
            }
            // The wheel child plays the clip whose name has "_A" replaced by "_B"; either animator
            // is skipped on its own when its clip is missing.
            var otherClip = child.GetClipByName(name.Replace("_A", "_B"));
            if (otherClip != null)
            {
                if (!child.IsPlaying(otherClip)) child.Play(otherClip);
                child.ClipFps = Mathf.Max(4f, BraveMathCollege.UnboundedLerp(
                    4f, otherClip.fps, fraction));
            }
        }

        // Records a cart's authoritative pose. A sampled pose also updates the per-key step once
        // enough time has passed since the last sample; an unsampled pose resets the step history.
        private void SetCartAuthoritativePose(int key, Vector2 pose, bool sample)
        {
            // Non-positive keys are ignored, matching the packet parser, which never accepts them.
            if (key <= 0) return;
            if (!sample)
            {
                cartPoseStep.Remove(key);
                cartPoseSampleAt.Remove(key);
                cartAuthoritativePose[key] = pose;
                return;
            }
            Vector2 previous;
            float lastSample = Time.unscaledTime;
            float previousAt;
            bool hasPrevious = cartPoseSampleAt.TryGetValue(key, out previousAt);
            // Example: the first sample at 1.00 s records only the time. A sample at 1.03 s
            // replaces the pose but is too close to make a step. At 1.06 s the step is the new
            // pose minus the pose stored at 1.03 s, and the sample time moves to 1.06 s.
            if (hasPrevious && lastSample - previousAt >= 0.05f &&
                cartAuthoritativePose.TryGetValue(key, out previous))
            {
                Vector2 delta = pose - previous;
                // A non-finite delta keeps the previous step but still advances the sample time.
                if (IsFinite(delta.x) && IsFinite(delta.y)) cartPoseStep[key] = delta;
                cartPoseSampleAt[key] = lastSample;
            }
            else if (!hasPrevious)
            {
                cartPoseSampleAt[key] = lastSample;
            }
            // The pose is stored on every path, so the next delta is always measured from the most
            // recent pose.
            cartAuthoritativePose[key] = pose;
        }

        // ----- In-game passenger-appearance lines (client) --------------------------------------

        // One appearance line per ridden cart, at most every two seconds per key, followed by a
        // summary line whenever at least one cart line was written.
        private void LogCartAppearance()
        {
            if (cartRiders.Count == 0) return;
            float now = Time.unscaledTime;
            int localSlot = LocalCartSlot;
            int role = cartLocalRole;
            bool wrote = false;
            cartKeyScratch.Clear();
            foreach (var entry in cartRiders)
            {
                cartKeyScratch.Add(entry.Key);
            }
            for (int i = 0; i < cartKeyScratch.Count; i++)
            {
                int key = cartKeyScratch[i];
                float last;
                // Each key is throttled on its own, and every skipped line is counted for the
                // summary.
                if (cartAppearanceLogAt.TryGetValue(key, out last) && now - last < 2f)
                {
                    cartAppearanceLogSuppressed++;
                    continue;
                }
                List<int> riders;
                if (!cartRiders.TryGetValue(key, out riders) || riders.Count == 0) continue;
                Vector2 recordedPose;
                cartAuthoritativePose.TryGetValue(key, out recordedPose);
                var handle = FindMineCartHandle(key, recordedPose);
                if (handle == null) continue;
                var cart = handle.cart;
                if (cart == null) continue;
                // The timestamp is set only once the cart resolves, so an unresolved key is
                // retried on the next call instead of waiting two seconds.
                cartAppearanceLogAt[key] = now;
                int driver;
                cartDrivers.TryGetValue(key, out driver);
                Vector2 step;
                if (!cartPoseStep.TryGetValue(key, out step)) step = Vector2.zero;
                // A restate counts when it happened within the last two frames.
                bool restated = cartRestateFrame.TryGetValue(key, out var restateFrame) &&
                    Time.frameCount - restateFrame <= 2;
                int bailKey;
                string bail = CartRestateBailReason(cart, out bailKey);
                var bodySprite = cart.sprite;
                var wheelChild = cart.childAnimator;
                var childSprite = wheelChild != null ? wheelChild.sprite : null;
                var animator = cart.spriteAnimator;
                // If no pose was recorded, recordedPose is zero and this distance is measured from
                // the origin.
                Vector2 offset = (Vector2)cart.transform.position - recordedPose;
                float mirrorDistance = offset.magnitude;
                // distance of the carried cargo from the attach point, when the cart carries cargo
                float attach = -1f;
                if (cart.carriedCargo != null && cart.attachTransform != null)
                {
                    Vector2 cargoOffset = cart.carriedCargo.transform.position - cart.attachTransform.position;
                    attach = cargoOffset.magnitude;
                }
                int counter;
                LogBoth("[env-vis cart] tag=" + EnvVisTag() +
                    " key=" + key +
                    " riders=" + JoinSlots(riders) +
                    " driver=" + (driver == 255 ? "-" : driver.ToString()) +
                    " local=" + localSlot +
                    " role=" + (role == 1 ? "driver" : role == 2 ? "pax" : "none") +
                    " occ=" + cart.occupation +
                    " vis=" + (riders.Count > 0 ? "occupied" : "empty") +
                    " spriteH=" + (bodySprite != null ? bodySprite.HeightOffGround.ToString("0.###") : "-") +
                    " childH=" + (childSprite != null ? childSprite.HeightOffGround.ToString("0.###") : "-") +
                    " childPerp=" + (childSprite != null && childSprite.IsPerpendicular ? 1 : 0) +
                    " clip=" + (animator != null && animator.CurrentClip != null ?
                        animator.CurrentClip.name : "none") +
                    " fps=" + (animator != null ? animator.ClipFps.ToString("0.0") : "-") +
                    " step=" + step.magnitude.ToString("0.###") +
                    " restate=" + (restated ? 1 : 0) +
                    " mirror=" + mirrorDistance.ToString("0.###") +
                    " lkey=" + bailKey +
                    " rkey=" + (cartRestateCount.TryGetValue(key, out counter) ? counter : 0) +
                    " rcalls=" + (cartRestateCalls.TryGetValue(cart.GetInstanceID(), out counter) ? counter : 0) +
                    " dcalls=" + CartRestateCallDelta(key, cart) +
                    " settled=" + (CartRidersSettled(key, now) ? 1 : 0) +
                    " en=" + (cart.enabled ? 1 : 0) +
                    " act=" + (cart.gameObject != null && cart.gameObject.activeInHierarchy ? 1 : 0) +
                    " frame=" + Time.frameCount +
                    " lf=" + (cartRestateLastFrame.TryGetValue(cart.GetInstanceID(), out counter) ? counter : -1) +
                    " bhist=" + CartRestateBailHistogramText(cart.GetInstanceID()) +
                    " bail=" + (bail == string.Empty ? "restating" : bail) +
                    " cargo=" + (attach >= 0f ? attach.ToString("0.###") : "-"));
                wrote = true;
            }
            // When no cart line was written, the suppressed count is kept and carried into the
            // next summary.
            if (wrote)
            {
                // the suppressed count is reported with the summary line, then reset
                LogBoth("[env-vis] tag=" + EnvVisTag() + " carts=" + cartRiders.Count +
                    " restates=" + cartAppearanceTicks + " depthWrites=" + cartDepthWrites +
                    " wheelPlays=" + cartWheelPlays + " wheelStops=" + cartWheelStops +
                    (cartAppearanceLogSuppressed > 0 ? " (+" + cartAppearanceLogSuppressed + " cart lines suppressed)" : ""));
                cartAppearanceLogSuppressed = 0;
            }
        }

        /// <summary>
        /// Gives "-" for a null or empty list, otherwise comma-separated slots, e.g. [0, 2] becomes
        /// "0,2".
        /// </summary>
        private static string JoinSlots(List<int> riders)
        {
            if (riders == null || riders.Count == 0) return "-";
            var builder = new StringBuilder();
            for (int i = 0; i < riders.Count; i++)
            {
                if (i > 0) builder.Append(',');
                builder.Append(riders[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// A null or empty tag is printed as "-", so the log field is never blank.
        /// </summary>
        private string EnvVisTag()
        {
            string value = tag;
            return value == null || value.Length == 0 ? "-" : value;
        }

        // Per-frame smoothing of carts driven by another peer toward their authoritative pose.
        private void TickMineCartMirrors(float dt)
        {
            if (cartRiders.Count == 0) return;
            int localSlot = LocalCartSlot;
            foreach (var entry in cartRiders)
            {
                int key = entry.Key;
                int driver;
                // Carts driven by the local slot are skipped because the local body moves them
                // natively.
                if (!cartDrivers.TryGetValue(key, out driver) || driver == 255 ||
                    driver == localSlot) continue; // 255 marks a cart without a driver
                Vector2 target;
                if (!cartAuthoritativePose.TryGetValue(key, out target)) continue;
                // The authoritative pose also serves as the position hint for finding the cart.
                var handle = FindMineCartHandle(key, target);
                if (handle == null) continue;
                MirrorCartPose(handle, target, dt);
            }
        }

        private void MirrorCartPose(MineCartHandle handle, Vector2 target, float dt)
        {
            var cart = handle.cart;
            if (cart == null || cart.specRigidbody == null) return;
            // keep the local mover paused so it never moves the mirrored cart on its own
            if (handle.mover != null)
            {
                handle.mover.PathSpeed = 0f;
                handle.mover.Paused = true;
            }
            Vector2 current = cart.transform.position;
            Vector2 next;
            // 64 is the squared distance, so a cart more than 8 units off jumps directly to the
            // target.
            if ((current - target).sqrMagnitude > 64f)
            {
                next = target; // too far away: snap to the target
            }
            else
            {
                // The factor depends on dt, so the easing is frame-rate independent. Example: at
                // dt = 1/60, 1 - e^(-1/3) is about 0.28 of the remaining gap per frame.
                next = Vector2.Lerp(current, target, 1f - Mathf.Exp(-20f * dt));
            }
            // Movements within the still threshold are skipped, which also avoids reinitializing
            // the collider every frame for a resting cart.
            if ((current - next).sqrMagnitude <= CartStillStepSqr) return;
            // Only x and y are replaced; the cart's z is kept.
            cart.transform.position = new Vector3(next.x, next.y, cart.transform.position.z);
            // refresh the collider after moving the cart
            cart.specRigidbody.Reinitialize();
            OnTeleportedObstacleReinitialized(cart.specRigidbody);
        }

        // ----- Local role: driver mirror or passenger pin ---------------------------------------

        private void TickLocalMineCartRole(PlayerController player)
        {
            // The local role is 0 for none, 1 for driver and 2 for passenger, matching the labels
            // in the appearance log.
            int localSlot = LocalCartSlot;
            int key = LocalCartKey();
            // Key 0: there is no cart for the local player to ride.
            if (key == 0)
            {
                ReleaseLocalCartRole(player);
                return;
            }
            int driver;
            if (!cartDrivers.TryGetValue(key, out driver) || driver == 255) // no driver
            {
                ReleaseLocalCartRole(player);
                return;
            }
            Vector2 fallback;
            cartAuthoritativePose.TryGetValue(key, out fallback);
            var handle = FindMineCartHandle(key, fallback);
            if (handle == null)
            {
                cartUnresolved++;
                // An unresolved cart ends the role only when a role is held and its stored cart
                // reference already compares as null.
                if (cartLocalRole != 0 && cartLocalRoleCart == null) ReleaseLocalCartRole(player);
                return;
            }
            // A player without a health component counts as alive; otherwise it must be alive and
            // not downed.
            bool alive = player.healthHaver == null || player.healthHaver.IsAlive && !localDowned;
            int role = driver == localSlot ? 1 : 2;
            // A dead passenger is unpinned, but a dead driver keeps the driver role and passes
            // alive = false to the driver tick.
            if (!alive && role == 2)
            {
                ReleaseLocalCartRole(player);
                return;
            }
            // A role that changes or points at a rebuilt cart releases the old one first.
            if (cartLocalRole != 0 && (cartLocalRole != role || cartLocalRoleCart != handle.cart))
            {
                ReleaseLocalCartRole(player);
            }
            if (role == 2)
            {
                if (cartLocalRole != 2) EnterLocalCartPin(player, handle.cart, localSlot);
                PinLocalPlayerToCart(player, handle, localSlot);
                return;
            }
            // Entering the driver role starts the boarding timer, with native boarding not yet
            // observed.
            if (cartLocalRole != 1)
            {
                cartLocalRole = 1;
                cartLocalRoleCart = handle.cart;
                cartLocalDriverNative = false;
                cartLocalDriverSince = Time.unscaledTime;
            }
            TickLocalCartDriver(player, key, handle.cart, alive);
        }

        private void TickLocalCartDriver(PlayerController player, int key, MineCartController cart, bool alive)
        {
            // While natively aboard, the timer is refreshed and the live cart pose is stored
            // unsampled and reported, so this peer's own cart is the source of truth.
            if (player.currentMineCart == cart)
            {
                cartLocalDriverNative = true;
                cartLocalDriverSince = Time.unscaledTime;
                // the local driver's own cart pose is the authoritative one: record and report it
                SetCartAuthoritativePose(key, cart.transform.position, false);
                ReportCartPose(key, cart);
                return;
            }
            if (!cartLocalDriverNative)
            {
                // Boarding is attempted only for a living player not already in a cart, and never
                // for a cart held by an enemy or by cargo.
                if (alive && player.currentMineCart == null &&
                    cart.occupation != MineCartController.CartOccupationState.ENEMY &&
                    cart.occupation != MineCartController.CartOccupationState.CARGO)
                {
                    try
                    {
                        cart.BecomeOccupied(player); // local only
                    }
                    catch (Exception exception)
                    {
                        // A failed boarding attempt is logged, and the timeout below then hands
                        // the seat back.
                        MineCartLog("board-error", "Mine cart: native board failed: " + exception.Message);
                    }
                }
                if (player.currentMineCart == cart)
                {
                    cartLocalDriverNative = true;
                    cartLocalDriverSince = Time.unscaledTime;
                    LogBoth("Mine cart: this process's body is the driver (native board) key=" + key);
                }
                else if (Time.unscaledTime - cartLocalDriverSince >= 1f)
                {
                    // boarding did not take: hand the driver seat back
                    cartLocalDriverSince = Time.unscaledTime;
                    cartDriverBoardTimeouts++;
                    LogBoth("Mine cart: native board timed out key=" + key +
                        ", handing the driver seat back");
                    SendOrApplyCartLeave(key, cart);
                }
                return;
            }
            // the driver was aboard natively and has left the cart: hand the seat over
            cartLocalDriverNative = false;
            cartDriverNativeLeaves++;
            LogBoth("Mine cart: native evacuation observed key=" + key + ", handing the driver seat over");
            SendOrApplyCartLeave(key, cart);
        }

        // Seat offset of each passenger slot.
        private static Vector2 MineCartPassengerOffset(int slot)
        {
            // Slot 0 and any slot outside 1 to 3 use the default offset. Example: slot 3 sits 0.5
            // units above the seat.
            switch (slot)
            {
                case 1: return new Vector2(0.125f, 0.25f);
                case 2: return new Vector2(-0.125f, 0.25f);
                case 3: return new Vector2(0f, 0.5f);
                default: return new Vector2(0.25f, 0f);
            }
        }

        // Enter the passenger role: the local body and the cart ignore each other's collisions
        // while seated.
        private void EnterLocalCartPin(PlayerController player, MineCartController cart, int slot)
        {
            cartLocalRole = 2;
            cartLocalRoleCart = cart;
            cartLocalDriverNative = false;
            // Collision exceptions are registered in both directions, so neither body pushes the
            // other; a failure is ignored and the role stays entered.
            if (player.specRigidbody != null && cart.specRigidbody != null)
            {
                try
                {
                    player.specRigidbody.RegisterSpecificCollisionException(cart.specRigidbody);
                    cart.specRigidbody.RegisterSpecificCollisionException(player.specRigidbody);
                }
                catch (Exception)
                {
                }
            }
            cartPins++;
            LogBoth("Mine cart: this process's body is pinned to a seat (cart key=" +
                MineCartKey(cart) + " slot=" + slot + ")");
        }

        /// <summary>
        /// Places the body so that its collider's bottom center lands on seat + offset, and freezes
        /// input, velocity and falling; it has to run every tick while seated.
        /// </summary>
        private void PinLocalPlayerToCart(PlayerController player, MineCartHandle handle, int slot)
        {
            var seat = handle.seat;
            if (seat == null || player.specRigidbody == null)
            {
                cartUnresolved++;
                return;
            }
            Vector2 target = (Vector2)seat.position + MineCartPassengerOffset(slot);
            // Example: transform (5, 5) with bottom center (5, 4.5) gives offset (0, 0.5); seat
            // (10, 2) with slot 3 yields (10, 2.5), so the transform goes to (10, 3).
            Vector2 bottomOffset = (Vector2)player.transform.position - player.specRigidbody.UnitBottomCenter;
            Vector2 desired = target + bottomOffset;
            Vector2 current = player.transform.position;
            // 0.00390625 is 0.0625 squared, so the body is moved and its collider refreshed only
            // when it is more than 1/16 unit off the seat.
            if ((current - desired).sqrMagnitude > 0.00390625f)
            {
                player.transform.position = desired;
                player.specRigidbody.Reinitialize();
            }
            player.CurrentInputState = PlayerInputState.NoInput;
            player.ZeroVelocityThisFrame = true;
            player.specRigidbody.Velocity = Vector2.zero;
            player.FallingProhibited = true;
        }
    }
}
