/*
 * Runs four plugin coroutines. The first steps a bullet script's enumerator and observes it after
 * every step. The second plays an enemy's death presentation, then may spawn corpse effects and a
 * fading sprite clone before destroying the actor's object; it updates shared death counters and
 * releases the token's entries in activeEnemyDeaths and retiringVisuals on both of its exit paths.
 * DissolveTimeline drives a shader property and reports its result through a callback. The last
 * samples demon wall death captures at the end of each frame while its capture generation stays
 * current.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;

using UnityEngine;
using BepInEx;
using HarmonyLib;
using Dungeonator;
using FullInspector;
using System.Linq;
using System.Collections.ObjectModel;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
/// <summary>
/// Steps the wrapped enumerator by hand so ObserveDaggerScript runs after every MoveNext, including
/// the final one that returns false. The finally block disposes the inner enumerator even when the
/// outer coroutine is stopped early.
/// </summary>
private IEnumerator ObserveDaggerRoutine(Brave.BulletScript.Script script, IEnumerator native)
{
try
{
while (true)
{
bool more = native.MoveNext();
ObserveDaggerScript(script);
if (!more) break;
yield return native.Current;
}
}
finally
{
IDisposable disposable = native as IDisposable;
if (disposable != null) disposable.Dispose();
}
}
private IEnumerator PlayDeathAnimationThenCorpse(AIActor actor, string guid, int token,
EnemyDeathDescriptor? descriptor, ushort entityId, bool displacerImage)
{
tk2dBaseSprite visual = null;
// Each lookup is guarded, so a half-torn-down actor leaves the reference null instead of ending
// the coroutine.
try { visual = actor.sprite; } catch { }
tk2dSpriteAnimator animator = null;
try { animator = actor.GetComponent<tk2dSpriteAnimator>(); } catch { }
if ((UnityEngine.Object)animator == null && (UnityEngine.Object)actor.gameObject != null)
animator = actor.GetComponentInChildren<tk2dSpriteAnimator>();
tk2dSpriteAnimationClip clip = null;
bool played = false;
bool presentationAssociated = false;
bool timelineRan = false;
// Variant 4 takes the dissolve path, and it also suppresses corpse VFX, the phantom death and the
// corpse clone further down.
bool dissolveComplete = descriptor.HasValue && descriptor.Value.variant == 4;
GameObject visualObject = ((Component)actor).gameObject;
float elapsedSeconds = 0f;
tk2dSprite shadowSprite = null;
float shadowStartAlpha = 1f;
// The shadow fade applies only to displacer images. The starting alpha is captured so the fade
// scales down from the shadow's current alpha rather than from 1.
if (displacerImage && (UnityEngine.Object)((GameActor)actor).ShadowObject != null)
shadowSprite = ((GameActor)actor).ShadowObject.GetComponent<tk2dSprite>();
if ((UnityEngine.Object)shadowSprite != null) shadowStartAlpha = shadowSprite.color.a;
if ((UnityEngine.Object)visual != null && (UnityEngine.Object)animator != null) { try { animator.enabled = true; } catch { } }
if (dissolveComplete)
{
bool dissolveRan = false;
float dissolveValue = -1f;
IEnumerator dissolve = DissolveTimeline(actor, delegate(bool ok, float value)
{
dissolveRan = ok;
dissolveValue = value;
});
// DissolveTimeline calls the callback during its final MoveNext, so dissolveRan and dissolveValue
// are already set when this loop exits.
while (dissolve.MoveNext())
{
timelineRan = true;
yield return dissolve.Current;
}
deathDissolveLastValue = dissolveValue;
if (dissolveRan) deathDissolvePlays++; else deathDissolveMissing++;
presentationAssociated = dissolveRan;
}
else if (descriptor.HasValue)
{
HealthHaver ownerHaver = null;
try { ownerHaver = actor.healthHaver; } catch { }
bool fallback;
bool directionalFallback;
string fallbackPath;
// Resolves the clip from the descriptor's angle and flags. The out values record which path
// produced it, and they feed the counters below.
clip = EnemyDeathProfiles.Resolve(actor, ownerHaver, animator, descriptor.Value.angle,
out fallback, out directionalFallback, out fallbackPath, descriptor.Value.flags);
// Visual variants render over the death clip so the normal corpse policy still presents.
if (descriptor.Value.variant != 0)
{
SpawnVariantVfx(actor, descriptor.Value.variant);
tk2dSpriteAnimationClip variantClip = VariantClip(actor, animator, descriptor.Value.variant);
// A variant clip replaces the resolved clip. Variant 1 counts as freeze, 2 as shatter, and any
// other nonzero value as quick shatter.
if ((object)variantClip != null)
{
clip = variantClip;
directionalFallback = false;
fallbackPath = "variant";
if (descriptor.Value.variant == 1) deathVariantFreezePlays++;
else if (descriptor.Value.variant == 2) deathVariantShatterPlays++;
else deathVariantQuickShatterPlays++;
}
}
// A clip with no frames is treated as no clip, so nothing is played and the wait loop is skipped.
if ((object)clip != null && (clip.frames == null || clip.frames.Length == 0)) clip = null;
deathLastClipName = (object)clip != null ? clip.name : "none";
deathLastVariant = descriptor.Value.variant == 0 ? "normal" : DeathVariantOf(actor, clip);
deathVariantWanted = EnemyDeathProfiles.VariantName(descriptor.Value.variant);
if (directionalFallback) deathDirectionalPlays++;
else if (fallbackPath == "by-angle") deathAnglePlays++;
else deathLegacyPlays++;
if ((object)clip != null && !played)
{
try { animator.Play(clip); played = true; }
catch { }
}
}
else
{
// Legacy/plugin-side death with no descriptor: only the animation profile service applies.
byte angle = 255;
try
{
float facing = ((GameActor)actor).FacingDirection;
if (!(float.IsNaN(facing) || float.IsInfinity(facing)))
angle = EnemyDeathProfiles.QuantiseAngle(BraveMathCollege.ClampAngle360(facing + 180f));
} catch { }
HealthHaver lHaver = null;
try { lHaver = actor.healthHaver; } catch { }
bool lFallback;
bool lDirectional;
string lPath;
clip = EnemyDeathProfiles.Resolve(actor, lHaver, animator, angle, out lFallback, out lDirectional, out lPath, 0);
// FindDeathClip is the second source, used only when the profile service returns nothing.
if ((object)clip == null) clip = FindDeathClip(actor, animator);
if ((object)clip != null && (clip.frames == null || clip.frames.Length == 0)) clip = null;
deathLastClipName = (object)clip != null ? clip.name : "none";
deathLastVariant = DeathVariantOf(actor, clip);
if (lPath == "directional" || lPath == "by-angle" || lPath == "override") deathFacingPlays++; else deathLegacyPlays++;
deathLastFallbackPath = lPath;
// When Resolve reported a fallback, the clip is not started here but is still counted as played.
// The wait loop below then watches whatever the animator is doing.
if ((object)clip != null && !lFallback) { try { animator.Play(clip); played = true; } catch { } }
else if ((object)clip != null) played = true;
}
if ((object)clip != null && played) deathFxAnimations++;
if ((object)clip != null && (UnityEngine.Object)animator != null)
{
float clipSeconds = 0f;
try { clipSeconds = clip.BaseClipLength; } catch { }
// The wait is the clip length plus half a second, capped at 6 s. A 1.2 s clip waits up to 1.7 s,
// an 8 s clip waits 6 s, and an unreadable length waits 0.5 s.
float cap = Mathf.Min(clipSeconds + 0.5f, 6f);
bool clipDone = false;
while (elapsedSeconds < cap && (UnityEngine.Object)visualObject != null)
{
elapsedSeconds += BraveTime.DeltaTime;
try
{
if ((UnityEngine.Object)animator == null) break;
if ((UnityEngine.Object)shadowSprite != null && (UnityEngine.Object)actor.aiAnimator != null)
{
Color shadowColor = shadowSprite.color;
shadowColor.a = shadowStartAlpha * (1f - actor.aiAnimator.CurrentClipProgress);
shadowSprite.color = shadowColor;
}
// The clip is finished when the animator stops playing it. A clip whose wrap mode is not Once is
// also finished once it reaches its last frame. Exceptions are swallowed, so the loop keeps
// waiting until the cap.
if (!animator.IsPlaying(clip)
|| (clip.wrapMode != tk2dSpriteAnimationClip.WrapMode.Once && animator.CurrentFrame >= clip.frames.Length - 1))
{ clipDone = true; break; }
}
catch { }
timelineRan = true;
yield return null;
}
presentationAssociated = clipDone;
if (clipDone) deathTimelineClipDone++; else deathTimelineTimeouts++;
// Disabling the animator holds the last frame until the object is destroyed.
try { if ((UnityEngine.Object)animator != null) animator.enabled = false; } catch { }
}
// Guarantees at least one yielded frame before any corpse work, even when no timeline ran.
if (!timelineRan) yield return null;
// If the actor's object vanished during the wait, the corpse work is skipped and the entry is
// disposed as MissingEntry.
if ((UnityEngine.Object)visualObject == null)
{
activeEnemyDeaths.Remove(token);
retiringVisuals.Dispose(token, RetiringVisualReason.MissingEntry, Time.unscaledTime);
yield break;
}
// Corpse VFX spawn only when the presentation finished or there was no clip to wait on, and never
// for stealth deaths.
if (!dissolveComplete && (presentationAssociated || clip == null)
&& (UnityEngine.Object)actor != null && !((GameActor)actor).StealthDeath
&& actor.OnCorpseVFX != null
&& (UnityEngine.Object)actor.specRigidbody != null)
actor.OnCorpseVFX.SpawnAtPosition(actor.specRigidbody.GetUnitCenter(ColliderType.HitBox), 0f, null, Vector2.zero, Vector2.zero);
if (!dissolveComplete && (presentationAssociated || clip == null) && (UnityEngine.Object)actor != null)
PresentBlackPhantomDeath(actor, descriptor);
// Corpse policy 2 first tries a native sculpted corpse. If that build fails, corpseWanted lets it
// fall back to the sprite clone. Policies other than 1 or 2 skip the clone unless there is no
// descriptor.
bool sculptCorpse = descriptor.HasValue && descriptor.Value.corpsePolicy == 2;
bool sculptBuilt = sculptCorpse && BuildNativeCorpse(actor, visual, guid, entityId, descriptor);
// Normal corpse policy fallback.
bool corpseWanted = !dissolveComplete && !sculptBuilt && (!descriptor.HasValue || descriptor.Value.corpsePolicy == 1 || descriptor.Value.corpsePolicy == 2);
// Diagnostic counters record exactly one reason when no clone will be built.
if (!corpseWanted && !sculptBuilt) deathFxCorpseSkips++;
else if (corpseWanted && (visual == null)) deathFxCorpseBodyMissing++;
else if (corpseWanted && (visual.renderer == null)) deathFxCorpseRendererMissing++;
if (corpseWanted && visual != null && visual.renderer != null)
{
GameObject corpse = null;
try
{
// The clone copies the dying sprite's current frame, flip, material and height. It is tracked in
// deathFxCorpses and faded by its own coroutine.
corpse = new GameObject("EtgmDeathFx_" + guid);
corpse.transform.position = actor.transform.position;
tk2dBaseSprite sprite = corpse.AddComponent<tk2dSprite>();
sprite.SetSprite(visual.Collection, visual.spriteId);
sprite.FlipX = visual.FlipX;
if (visual.renderer != null)
{
OwnedPresentationMaterial.Copy(sprite.renderer, visual.renderer.sharedMaterial, false);
sprite.HeightOffGround = visual.HeightOffGround;
sprite.IsPerpendicular = false;
sprite.UpdateZDepth();
}
deathFxCorpses.Add(corpse);
deathFxCorpsesBuilt++;
StartCoroutine(FadeDeathFxCorpse(corpse));
}
catch (Exception ex)
{
LogBoth("death corpse clone failed: " + ex.Message);
// A partially built clone is destroyed on failure rather than left in the scene.
if ((UnityEngine.Object)corpse != null) UnityEngine.Object.Destroy(corpse);
}
}
// Hide/suppress the native actor after the terminal payload and any visible animation timeline have closed.
if ((UnityEngine.Object)visualObject != null)
{
// Destroying happens after the clone because the clone reads its sprite data from this object.
try { UnityEngine.Object.Destroy(visualObject); }
catch { }
}
activeEnemyDeaths.Remove(token);
// Unity defers Destroy to the end of the frame, so visualObject still compares non-null here. The
// reason is MissingVisual if any piece is missing, otherwise Completed or Timeout by
// presentationAssociated.
retiringVisuals.Dispose(token,
(UnityEngine.Object)visualObject == null || (UnityEngine.Object)visual == null
|| (UnityEngine.Object)animator == null || clip == null
? RetiringVisualReason.MissingVisual
: presentationAssociated ? RetiringVisualReason.Completed : RetiringVisualReason.Timeout,
Time.unscaledTime);
}
// Dissolves the actor's live sprite so a death is not one hard vanish frame.
private IEnumerator DissolveTimeline(AIActor actor, Action<bool, float> report)
{
ShaderProjModifier modifier = null;
try
{
if ((UnityEngine.Object)actor != null && (UnityEngine.Object)actor.gameObject != null)
{
// Only the first ShaderProjModifier found, including on inactive children, drives the dissolve.
var mods = actor.gameObject.GetComponentsInChildren<ShaderProjModifier>(true);
if (mods != null && mods.Length > 0) modifier = mods[0];
}
}
catch (Exception) { }
string prop = (UnityEngine.Object)modifier != null ? modifier.ShaderProperty : null;
// Missing modifier, property or processing flag reports (false, -1) and ends at once. The caller
// then counts a missing dissolve.
if ((UnityEngine.Object)modifier == null || string.IsNullOrEmpty(prop) || !modifier.ProcessProperty)
{ if (report != null) report(false, -1f); yield break; }
// Owned-clone provenance; never the shared/canonical material.
tk2dBaseSprite setSprite = null;
try { if ((UnityEngine.Object)actor != null) setSprite = actor.sprite; }
catch (Exception) { }
UnityEngine.Material material = null;
try { material = (UnityEngine.Object)setSprite != null ? OwnedPresentationMaterial.Get(setSprite.renderer, false) : null; }
catch (Exception) { }
if ((UnityEngine.Object)material == null) { if (report != null) report(false, -1f); yield break; }
float startValue = modifier.StartValue;
float endValue = modifier.EndValue;
// With a 0.05 s floor, a zero or negative LerpTime finishes in one step instead of dividing by
// zero.
float lerp = Mathf.Max(0.05f, modifier.LerpTime); // finite, strictly positive, bounded
bool colorAttr = modifier.ColorAttribute;
Color startColor = modifier.StartColor;
Color endColor = modifier.EndColor;
float safeClock = 0f;
float lastVal = startValue;
bool abandon = false;
// If the actor is destroyed mid-dissolve, the loop simply ends without abandoning, so success is
// still reported.
while (safeClock < lerp && (UnityEngine.Object)actor != null)
{
safeClock += BraveTime.DeltaTime;
float t = Mathf.Clamp01(safeClock / lerp); // NaN-safe finite clamp
try
{
// Adopt renderer swaps without touching shared canonical Materials.
var liveRenderer = (UnityEngine.Object)setSprite != null ? setSprite.renderer : null;
// If the renderer's material was swapped, the owned material is re-fetched for the live renderer.
if ((UnityEngine.Object)liveRenderer != null && (UnityEngine.Object)material != liveRenderer.sharedMaterial)
material = OwnedPresentationMaterial.Get(liveRenderer, false);
if ((UnityEngine.Object)liveRenderer == null || (UnityEngine.Object)material == null) { abandon = true; break; }
if (colorAttr)
{
Color c = Color.Lerp(startColor, endColor, t);
material.SetColor(prop, c);
// In colour mode the alpha is what gets reported as the last value.
lastVal = c.a;
}
else
{
float v = Mathf.Lerp(startValue, endValue, t);
material.SetFloat(prop, v);
lastVal = v;
}
}
catch (Exception ex)
{
LogBoth("dissolve timeline failed: " + ex.Message);
abandon = true;
break;
}
yield return null;
}
if (report != null) report(!abandon, lastVal);
}
// Samples bounded death-only frames at end of frame while the capture generation stays current.
private IEnumerator ObserveDemonWallDeathFrames(object generation)
{
// The generation object acts as a token. When a newer capture generation replaces it, this routine
// stops at its next check.
var cadence = new WaitForEndOfFrame();
float nextSample = 0f;
try
{
while (object.ReferenceEquals(generation, demonWallCaptureGeneration))
{
yield return cadence;
// Checked again after the yield because the generation can change while waiting for the end of the
// frame.
if (!object.ReferenceEquals(generation, demonWallCaptureGeneration)) yield break;
var gm = GameManager.Instance;
// When capture is no longer ready or the dungeon scope changed, all captures are cleared and the
// routine slot is released.
if (!DemonWallCaptureReady(gm) || !DemonWallCaptureScopeMatches(gm.Dungeon))
{
demonWallCaptureRoutine = null;
ClearDemonWallDeathCaptures();
yield break;
}
float now = Time.unscaledTime;
// Skips non-finite or negative times, a clock that moved backwards, and times before the next
// slot. Sampling therefore happens at most every 0.05 s: a sample at 10.00 sets the next slot to
// 10.05.
if (float.IsNaN(now) || float.IsInfinity(now) || now < 0f
|| now < demonWallCaptureClock || now < nextSample) continue;
demonWallCaptureClock = now;
nextSample = now + 0.05f;
bool presenting = false;
foreach (var capture in demonWallDeathCaptures.Values)
{
if (capture.closed) continue;
try
{
EnemyState liveState;
// If the capture's id now maps to a different live actor, that capture ends rather than presenting
// frames for the wrong actor.
if (enemyStates.TryGetValue(capture.id, out liveState) && liveState != null && (UnityEngine.Object)liveState.actor != (UnityEngine.Object)null
&& !object.ReferenceEquals(liveState.actor, capture.actorIdentity))
{
EndDemonWallDeathCapture(capture);
continue;
}
capture.sampler.Sample(now);
if (capture.sampler.Current.Ended) EndDemonWallDeathCapture(capture);
else
{
capture.frame = capture.sampler.Current;
capture.updatedAt = now;
NextDemonWallDeathSequence(capture);
presenting = true;
}
}
catch (Exception ex) { EndDemonWallDeathCapture(capture); DemonWallCaptureFailed(ex); }
}
// The routine exits once a sampling pass presents nothing, for example when every capture is
// closed or none exist.
if (!presenting) yield break;
}
}
finally { if (object.ReferenceEquals(generation, demonWallCaptureGeneration)) demonWallCaptureRoutine = null; }
}
}
}
