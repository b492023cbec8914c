namespace EtgMultiplayer {
 // Deliberately Unity-free lifetime state for a frame-by-frame boss copy. The
 // coordinator supplies both real and Unity time; game pause must not end a
 // life measured in unscaled time, while unscaled expiry still ends the visual.
 public sealed class BossPresentationLifetime {
  public const float MaximumSeconds = 45, StaleSeconds = 3;
  public const float EndRepeatSeconds = 2;
  public readonly bool IsReplica;
  public bool Ended { get; private set; }
  readonly float startedGameTime; float lastFrameAt; float endedAt;
  public BossPresentationLifetime(bool isReplica, float now, float gameTime) { IsReplica = isReplica; startedGameTime = gameTime; lastFrameAt = now; }
  /// <summary>
  /// A source ends when it is gone or after 45 game seconds. This has no effect on a replica.
  /// </summary>
  public void ObserveSource(float now, float gameTime, bool sourceExists) { if (IsReplica || Ended) return; if (!sourceExists || gameTime - startedGameTime >= MaximumSeconds) { Ended = true; endedAt = now; } }
  public bool AcceptFrame(float now, float gameTime, bool hasParts) { if (!IsReplica || Finished(now, gameTime)) return false; lastFrameAt = now; if (!hasParts) Ended = true; return true; }
  /// <summary>
  /// A replica finishes once ended, after 45 game seconds, or after 3 unscaled seconds without a
  /// frame. A source reports finished only 2 unscaled seconds after ending, so end frames can
  /// repeat in the meantime.
  /// </summary>
  public bool Finished(float now, float gameTime) { return IsReplica ? Ended || gameTime - startedGameTime >= MaximumSeconds || now - lastFrameAt >= StaleSeconds : Ended && now - endedAt >= EndRepeatSeconds; }
 }
}
