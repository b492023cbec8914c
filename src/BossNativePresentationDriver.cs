/*
 * Drives a boss-defeat IEnumerator through the scheduler one tick at a time and ends it with an
 * Exit reason. Reasons include completion, exception, a destroyed source, non-monotonic or
 * non-finite time, no progress for stallSeconds, or more than maximumSeconds overall. Time is
 * counted only between ticks, using the unscaled clock supplied by the caller.
 */
using System.Collections;
using UnityEngine;

namespace EtgMultiplayer {
 // Pure deferred-wait state machine for boss-defeat presentation.  A MoveNext
 // can arm exactly one future Unity suspension. The driver then waits for the
 // resumed predicate to report that suspension has resumed before calling
 // MoveNext again. The separate wall-clock budget still recovers a lost Unity
 // awaiter.
 public sealed class BossNativePresentationDriver {
  public enum Exit { Running, Completed, Stalled, TimedOut, SourceDestroyed, Failed, Aborted }
  readonly BossNativePresentationScheduler scheduler;
  readonly System.Func<bool> sourceAlive;
  readonly System.Func<float> unscaledNow, timeScale;
  readonly System.Func<object, bool> UnityOwnedWait;
  readonly float stallSeconds, maximumSeconds;
  float startedAt = -1, lastTickAt = -1, lastProgressAt;
  float elapsed, lastProgressElapsed;
  int steps;
  bool finished;
  object current;
  public const float DefaultStallSeconds = 30f;
  public const float DefaultMaximumSeconds = 180f;
  public BossNativePresentationDriver(IEnumerator routine, System.Func<bool> sourceAlive,
   System.Func<float> unscaledNow, System.Func<float> timeScale,
   float stallSeconds = DefaultStallSeconds, float maximumSeconds = DefaultMaximumSeconds)
   : this(routine, sourceAlive, unscaledNow, timeScale, (System.Func<object, bool>)null, stallSeconds, maximumSeconds) {}
  public BossNativePresentationDriver(IEnumerator routine, System.Func<bool> sourceAlive,
   System.Func<float> unscaledNow, System.Func<float> timeScale,
   System.Func<object, bool> resumed, float stallSeconds, float maximumSeconds,
   System.Func<object, bool> unityOwnedWait)
   : this(routine, sourceAlive, unscaledNow, timeScale, resumed, stallSeconds, maximumSeconds) {
   this.UnityOwnedWait = unityOwnedWait;
  }
  public BossNativePresentationDriver(IEnumerator routine, System.Func<bool> sourceAlive,
   System.Func<float> unscaledNow, System.Func<float> timeScale,
   System.Func<object, bool> resumed, float stallSeconds = DefaultStallSeconds,
   float maximumSeconds = DefaultMaximumSeconds) {
   if (routine == null) throw new System.ArgumentNullException("routine");
   if (sourceAlive == null) throw new System.ArgumentNullException("sourceAlive");
   if (unscaledNow == null) throw new System.ArgumentNullException("unscaledNow");
   if (timeScale == null) throw new System.ArgumentNullException("timeScale");
   // Both limits must be finite and positive, and the total budget may not be shorter than the
   // stall budget.
   if (!FinitePositive(stallSeconds) || !FinitePositive(maximumSeconds) || maximumSeconds < stallSeconds)
    throw new System.ArgumentOutOfRangeException("maximumSeconds");
   // With no resumed predicate, every armed wait counts as resumed, so the routine advances on
   // every tick.
   scheduler = new BossNativePresentationScheduler(routine, resumed ?? delegate (object value) { return true; });
   this.sourceAlive = sourceAlive;
   this.unscaledNow = unscaledNow;
   this.timeScale = timeScale;
   this.stallSeconds = stallSeconds;
   this.maximumSeconds = maximumSeconds;
  }
  public int Steps { get { return steps; } }
  public float StartedAt { get { return startedAt; } }
  public float LastProgressAt { get { return lastProgressAt; } }
  public float Elapsed { get { return elapsed; } }
  public float LastProgressElapsed { get { return lastProgressElapsed; } }
  public bool Finished { get { return finished; } }
  public Exit Result { get; private set; }
  public object Current { get { return current; } }
  public System.Exception Error { get; private set; }
  public bool Tick() { return Tick(true); }
  public bool Tick(bool allowAdvance) {
   if (finished) return false;
   float now = unscaledNow();
   if (!FiniteNonnegative(now)) return Finish(Exit.Failed);
   if (startedAt < 0) startedAt = lastProgressAt = now;
   else if (now < lastProgressAt) return Finish(Exit.Failed);
   if (lastTickAt >= 0) {
    if (now < lastTickAt) return Finish(Exit.Failed);
    // Unity-owned waits grow only the total budget, so they can time out but never stall. A
    // WaitForSeconds while time scale is 0 grows neither budget. For example, with a 30-second
    // stall limit, ticks one second apart on a wait that does not resume reach Stalled at the
    // thirtieth second.
    bool unityOwned = UnityOwnedWait != null && current != null && UnityOwnedWait(current);
    if (unityOwned) {
     elapsed += now - lastTickAt;
    } else if (!(current is WaitForSeconds) || !ScaledWaitSuspended()) {
     float wallElapsed = now - lastTickAt;
     elapsed += wallElapsed;
     lastProgressElapsed += wallElapsed;
    }
   }
   lastTickAt = now;
   // ScaledWaitSuspended may already have called Finish on a bad time scale.
   if (finished) return false;
   if (elapsed >= maximumSeconds) return Finish(Exit.TimedOut);
   if (lastProgressElapsed >= stallSeconds) return Finish(Exit.Stalled);
   bool sourceValid;
   try { sourceValid = sourceAlive(); }
   catch (System.Exception exception) {
    Error = exception;
    return Finish(Exit.Failed);
   }
   if (!sourceValid) return Finish(Exit.SourceDestroyed);
   // With allowAdvance false, the timers and source still get checked but the routine stays where
   // it is.
   if (!allowAdvance) return true;
   try {
    int previousCalls = scheduler.AdvanceCalls;
    bool advanced;
    if (!scheduler.Tick(true, out advanced)) {
     current = null;
     return Finish(Exit.Failed);
    }
    if (!advanced) return Finish(Exit.Completed);
    // If the scheduler held back because the prior wait had not resumed, no step is counted and
    // the stall budget keeps running.
    if (scheduler.AdvanceCalls == previousCalls) return true;
    current = scheduler.Current;
    ++steps;
    lastProgressAt = now;
    lastProgressElapsed = 0;
    return true;
   } catch (System.Exception exception) {
    Error = exception;
    return Finish(Exit.Failed);
   }
  }
  public void Abort() {
   if (!finished) Finish(Exit.Aborted);
  }
  /// <summary>
  /// Always returns false so callers can write return Finish(...), matching Tick's meaning of false
  /// as no longer running.
  /// </summary>
  bool Finish(Exit result) {
   Result = result;
   finished = true;
   current = null;
   return false;
  }
  bool ScaledWaitSuspended() {
   try {
    float value = timeScale();
    // A NaN, infinite or negative scale ends the run as Failed. The method still returns true so
    // that no time is counted for this tick.
    if (float.IsNaN(value) || float.IsInfinity(value) || value < 0) {
     Error = new System.InvalidOperationException("Invalid Unity time scale");
     Finish(Exit.Failed);
     return true;
    }
    return value == 0;
   } catch (System.Exception exception) {
    Error = exception;
    Finish(Exit.Failed);
    return true;
   }
  }
  static bool FinitePositive(float value) {
   return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0;
  }
  static bool FiniteNonnegative(float value) {
   return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0;
  }
 }
}
