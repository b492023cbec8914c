using System.Collections;

namespace EtgMultiplayer {
 // Pure scheduling half of the boss-defeat driver. Its resumed predicate
 // observes only whether the prior wait has resumed before the routine is
 // advanced again.
 public sealed class BossNativePresentationScheduler {
  readonly IEnumerator routine;
  readonly System.Func<object, bool> resumed;
  bool pending;
  public BossNativePresentationScheduler(IEnumerator routine, System.Func<object, bool> resumed) {
   if (routine == null) throw new System.ArgumentNullException("routine");
   if (resumed == null) throw new System.ArgumentNullException("resumed");
   this.routine = routine;
   this.resumed = resumed;
  }
  public object Current { get; private set; }
  public int AdvanceCalls { get; private set; }
  public bool Tick(bool allowAdvance, out bool running) {
   running = true;
   if (!allowAdvance) return true;
   // Holds the routine at its current yield until resumed reports that the wait is over.
   if (pending && !resumed(Current)) return true;
   pending = false;
   // AdvanceCalls counts MoveNext calls, so callers can tell a real step from a held one.
   ++AdvanceCalls;
   running = routine.MoveNext();
   Current = running ? routine.Current : null;
   // Once the routine ends, Current is null and nothing is pending.
   pending = running;
   return true;
  }
 }
}
