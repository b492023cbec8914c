/*
 * Wraps a native enumerator and steps it on the caller's behalf. After each step it hands sample a
 * flag that is true on the final step, and it runs optional hooks before and after every step.
 * When the native step throws, the wrapper reports the error, disposes itself and rethrows.
 * Disposal before the natural end runs the interrupted callback once and then disposes the native
 * enumerator.
 */
using System;
using System.Collections;

namespace EtgMultiplayer {
public sealed class LightingEnumerator : IEnumerator, IDisposable
{
  readonly IEnumerator native;
  readonly Action<bool> sample;
  readonly Action<Exception> report;
  readonly Action interrupted;
  readonly Action beforeStep;
  readonly Action afterStep;
  bool ended, disposed, observationFailed;
  public LightingEnumerator(
    IEnumerator native, Action<bool> sample, Action<Exception> report
    , Action interrupted = null, Action beforeStep = null
    , Action afterStep = null)
  {
    if(native == null) throw new ArgumentNullException("native");
    if(sample == null) throw new ArgumentNullException("sample");
    this.native = native;
    this.sample = sample;
    this.report = report;
    this.interrupted = interrupted;
    this.beforeStep = beforeStep;
    this.afterStep = afterStep;
  }
  public object Current { get { return native.Current; } }
  public bool MoveNext()
  {
    if(ended || disposed) return false;
    if(beforeStep != null) beforeStep();
    try {
      bool next;
      try { next = native.MoveNext(); }
      catch(Exception error) { ended = true; Report(error); try { Dispose(); } catch {} throw; }
      ended = !next;
      if(!observationFailed) {
        // After the first sample failure, sampling stops for the rest of the run, but stepping
        // continues.
        try { sample(!next); } catch(Exception error) { observationFailed = true; Report(error); }
      }
      if(!next) Dispose();
      return next;
    } finally {
      if(afterStep != null) afterStep();
    }
  }
  public void Reset() { throw new NotSupportedException(); }
  void Report(Exception error)
  {
    // A throwing report callback is swallowed so it cannot mask the current error.
    try { if(report != null) report(error); } catch {}
  }
  public void Dispose()
  {
    if(disposed) return; disposed = true;
    // Runs only when disposed before the end, and it runs once because disposed guards it.
    if(!ended && interrupted != null) { try { interrupted(); } catch(Exception error) { Report(error); } }
    var disposable = native as IDisposable;
    if(disposable != null) disposable.Dispose();
  }
}
}
