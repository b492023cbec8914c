/*
 * Drives one recovery baseline through a staged lifecycle and lets gameplay through only in Ready.
 * Bind fixes the namespace and a fresh identity and enters LoadingFloor. BeginStaging adopts a
 * matching descriptor, BeginInstalling and TryPublish advance to CatchingUp, and Evaluate asks
 * every registered domain provider, moving to Ready once all agree. CancelInstall, Suspend, Fail
 * and Dispose tear an install down, and ReleaseDomains tells the providers once per owned install.
 * The mutation counter and the evaluating and notifyingCancellation flags let these methods notice
 * or refuse calls that providers make back into the object during a probe or a cancellation.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer {
    public static class RecoveryStage {
        public const byte Bound = 0, LoadingFloor = 1, BaselineStaging = 2,
                          BaselineInstalling = 3, CatchingUp = 4, Ready = 5,
                          Suspended = 6, RecoveryError = 7, Disposed = 8;
        // The barrier's names for the same stages: Discovering is the floor being loaded before
        // staging, Verifying the catch-up that Evaluate runs, Locked the final Disposed.
        public const byte Discovering = LoadingFloor, Verifying = CatchingUp, Locked = Disposed;
        /// <summary>
        /// Any value outside 1 to 8, including 0, is named Bound.
        /// </summary>
        public static string Name(byte stage) {
            switch (stage) { case 1: return "LoadingFloor"; case 2: return "BaselineStaging";
                case 3: return "BaselineInstalling"; case 4: return "CatchingUp";
                case 5: return "Ready"; case 6: return "Suspended";
                case 7: return "RecoveryError"; case 8: return "Disposed"; default: return "Bound"; }
        }
        public static bool IsFailure(byte stage) {
            // Only these two stages count as failure. In them Bind issues a new identity even for
            // the same namespace, and BeginStaging refuses to stage until that happens.
            return stage == Suspended || stage == RecoveryError;
        }
    }

    public struct RecoveryBaseline {
        public Guid BaselineId;
        public Guid RunId;
        public Guid BranchId;
        public Guid WireSessionId;
        public uint SessionEpoch;
        public uint OriginBinding;
        public ushort Floor;
        public uint InventoryRevision;
        public uint ContentHash;
        public bool IsValid { get {
            // OriginBinding, InventoryRevision and ContentHash may be zero; only the four GUIDs,
            // the epoch and the floor must be set.
            return BaselineId != Guid.Empty && RunId != Guid.Empty && BranchId != Guid.Empty &&
                WireSessionId != Guid.Empty && SessionEpoch != 0 && Floor != 0;
        } }
        // Identity alone is not authority; TryPublish compares this complete public descriptor.
        public bool SameNamespace(RecoveryBaseline other) {
            // BaselineId, InventoryRevision and ContentHash are ignored, so any two baselines for
            // the same run, branch, wire session, epoch, binding and floor share a namespace.
            return RunId.Equals(other.RunId) && WireSessionId.Equals(other.WireSessionId) &&
                BranchId.Equals(other.BranchId) && SessionEpoch == other.SessionEpoch &&
                OriginBinding == other.OriginBinding && Floor == other.Floor;
        }
        public bool SameDescriptor(RecoveryBaseline other) {
            // Compares every public field: the namespace, the identity and both content
            // descriptors.
            return BaselineId == other.BaselineId && SameNamespace(other) &&
                InventoryRevision == other.InventoryRevision && ContentHash == other.ContentHash;
        }
        public override string ToString() {
            return "baseline=" + WireSessionKey.ShortId(BaselineId) +
                " run=" + WireSessionKey.ShortId(RunId) +
                " branch=" + WireSessionKey.ShortId(BranchId) +
                " wire=" + WireSessionKey.ShortId(WireSessionId) +
                " epoch=" + SessionEpoch + " binding=" + OriginBinding + " floor=" + Floor +
                " inv=" + InventoryRevision + " content=" + ContentHash.ToString("X8");
        }
    }

    // The handshake is one domain; the readiness object below owns none of its protocol rules.
    public sealed class RecoveryHandshakeProvider : IRecoveryDomainProvider {
        public delegate bool ReadyProbe(RecoveryBaseline baseline);
        private readonly ReadyProbe probe;
        public RecoveryHandshakeProvider(ReadyProbe probe) { this.probe = probe; }
        public string Domain { get { return "recovery-handshake"; } }
        /// <summary>
        /// With no probe delegate, the handshake domain never reports ready, so Evaluate keeps
        /// waiting on it. Cancellation needs no work here.
        /// </summary>
        public bool IsReady(RecoveryBaseline baseline) { return probe != null && probe(baseline); }
        public void OnRecoveryCancelled(string reason) { }
    }

    public sealed class RecoveryCancellationException : Exception {
        public readonly Exception[] Errors;
        /// <summary>
        /// The list must hold at least one error. The first becomes the inner exception, and all of
        /// them are kept in Errors.
        /// </summary>
        public RecoveryCancellationException(List<Exception> errors)
            : base("Recovery domain cancellation failed.", errors[0]) { Errors = errors.ToArray(); }
    }

    public sealed class RecoveryProbeException : Exception {
        public readonly RecoveryCancellationException Cancellation;
        public RecoveryProbeException(Exception probe, RecoveryCancellationException cancellation)
            : base("Recovery provider probe and domain cancellation failed.", probe) {
            Cancellation = cancellation;
        }
        /// <summary>
        /// The probe error is the inner exception, and ToString appends the cancellation failure so
        /// that both appear in the text.
        /// </summary>
        public override string ToString() { return base.ToString() + Environment.NewLine + Cancellation; }
    }

    public sealed class RecoveryReadiness {
        private readonly List<IRecoveryDomainProvider> providers = new List<IRecoveryDomainProvider>();
        // Reused by the fixed-step watchdog; missing-name order remains provider-registration order.
        private readonly List<string> missingScratch = new List<string>();
        private byte stage;
        private RecoveryBaseline current;
        /// <summary>
        /// installed is assigned a baseline only when Evaluate reaches Ready, while current is the
        /// baseline still being worked on.
        /// </summary>
        private RecoveryBaseline installed;
        private bool hasInstalled;
        private string lastReason = "";
        private string failureReason = "";
        /// <summary>
        /// Bind and BeginStaging set this when they start an install, and ReleaseDomains clears it,
        /// so providers hear of each install's cancellation at most once.
        /// </summary>
        private bool ownsDomains;
        /// <summary>
        /// True only while ReleaseDomains calls providers. The other mutators return early during
        /// that time. Dispose still marks the stage but leaves clearing the providers to
        /// ReleaseDomains.
        /// </summary>
        private bool notifyingCancellation;
        /// <summary>
        /// Stops a provider's IsReady from re-entering Evaluate.
        /// </summary>
        private bool evaluating;
        /// <summary>
        /// Incremented on every stage or provider change. Evaluate compares it after each probe to
        /// detect changes a provider made meanwhile.
        /// </summary>
        private ulong mutation;
        public long InstallsCompleted;
        public long InstallsCancelled;
        public long Failures;
        public long StaleInstallRejections;
        public long BlockedGameplayRequests;

        public byte Stage { get { return stage; } }
        public string StageName { get { return RecoveryStage.Name(stage); } }
        public RecoveryBaseline Current { get { return current; } }
        public RecoveryBaseline Installed { get { return installed; } }
        public bool HasInstalledBaseline { get { return hasInstalled; } }
        public string LastReason { get { return lastReason; } }
        public string FailureReason { get { return failureReason; } }
        public int ProviderCount { get { return providers.Count; } }
        public bool GameplayAllowed { get { return stage == RecoveryStage.Ready; } }

        public void Register(IRecoveryDomainProvider provider) {
            // Registration while providers are being notified of a cancellation is ignored.
            if (provider == null || stage == RecoveryStage.Disposed || notifyingCancellation) return;
            if (string.IsNullOrEmpty(provider.Domain))
                throw new ArgumentException("Recovery provider requires a domain.");
            for (var i = 0; i < providers.Count; i++) {
                if (providers[i].Domain != provider.Domain) continue;
                if (ReferenceEquals(providers[i], provider)) return;
                // Replacing a domain's provider cancels any install the old provider took part in.
                if (ownsDomains) CancelInstall("provider-replaced");
                // CancelInstall may reach a provider that disposes this object, in which case
                // nothing is stored. If a provider's cancellation throws, the exception propagates
                // and the replacement is not stored either.
                if (stage == RecoveryStage.Disposed) return;
                providers[i] = provider; mutation++; return;
            }
            // A new domain joining an owned install cancels that install and leaves Suspended, so
            // BeginStaging is refused until the next Bind.
            if (ownsDomains) CancelInstall("provider-added");
            if (stage == RecoveryStage.Disposed) return;
            providers.Add(provider); mutation++;
        }

        public void Bind(WireSessionKey session, Guid runId, Guid branchId, ushort floor, uint originBinding = 0) {
            if (stage == RecoveryStage.Disposed || notifyingCancellation) return;
            // Invalid input moves the object to RecoveryError rather than being ignored.
            if (!session.IsValid || runId == Guid.Empty || branchId == Guid.Empty || floor == 0) {
                Fail("invalid-binding"); return;
            }
            var next = new RecoveryBaseline {
                RunId = runId, BranchId = branchId, WireSessionId = session.WireSessionId,
                SessionEpoch = session.SessionEpoch, OriginBinding = originBinding, Floor = floor,
            };
            // Rebinding the same namespace keeps the current baseline.
            if (current.IsValid && current.SameNamespace(next) && !RecoveryStage.IsFailure(stage)) return;
            // Any other binding cancels the previous install before a new identity is generated.
            CancelInstall("namespace-changed-bind");
            if (stage == RecoveryStage.Disposed) return;
            // CancelInstall above left Suspended, and these lines replace it with LoadingFloor.
            // Each accepted Bind gets a fresh BaselineId, so a publish carrying the earlier
            // identity fails TryPublish's SameDescriptor check.
            next.BaselineId = Guid.NewGuid(); current = next; installed = default(RecoveryBaseline);
            hasInstalled = false; ownsDomains = true; failureReason = ""; stage = RecoveryStage.LoadingFloor;
            mutation++; lastReason = "bind";
        }

        public void BeginStaging(RecoveryBaseline baseline) {
            if (stage == RecoveryStage.Disposed || notifyingCancellation) return;
            if (!baseline.IsValid) { Fail("invalid-baseline-descriptor"); return; }
            // A missing Bind is a contract violation, not permission to infer the active run.
            if (!current.IsValid || RecoveryStage.IsFailure(stage)) {
                StaleInstallRejections++; return;
            }
            // A baseline for another run, branch, session, epoch, binding or floor is rejected and
            // counted.
            if (current.IsValid && !baseline.SameNamespace(current)) {
                StaleInstallRejections++; lastReason = "unbound-baseline-staging"; return;
            }
            // Same identity with a different inventory or content descriptor is stale; a changed
            // baseline needs a new identity.
            if (current.IsValid && baseline.BaselineId == current.BaselineId) {
                // Example: Bind creates identity A, and BeginStaging with A and inventory 5 moves
                // to BaselineStaging. Repeating that call later with inventory 5 does nothing,
                // while inventory 6 is rejected as conflicting. Only in LoadingFloor is the bound
                // identity adopted whatever its descriptors.
                var reinstall = stage == RecoveryStage.LoadingFloor && baseline.SameNamespace(current);
                if (!reinstall && !baseline.SameDescriptor(current)) {
                    StaleInstallRejections++; lastReason = "conflicting-baseline-staging"; return;
                }
                if (!reinstall && !RecoveryStage.IsFailure(stage)) return;
            } else if (current.IsValid && ownsDomains && stage != RecoveryStage.LoadingFloor) {
                CancelInstall("new-baseline-staging"); if (stage == RecoveryStage.Disposed) return;
            }
            current = baseline; installed = default(RecoveryBaseline); hasInstalled = false;
            ownsDomains = true; failureReason = ""; stage = RecoveryStage.BaselineStaging;
            mutation++; lastReason = "staging";
        }

        public bool BeginInstalling() {
            // Only BaselineStaging can advance. A second call, or a call in any other stage,
            // returns false and records no reason.
            if (notifyingCancellation || stage != RecoveryStage.BaselineStaging) return false;
            stage = RecoveryStage.BaselineInstalling; mutation++; lastReason = "installing";
            return true;
        }

        public bool TryPublish(RecoveryBaseline baseline) {
            if (stage == RecoveryStage.Disposed || notifyingCancellation) return false;
            // A publish must name exactly the staged descriptor. Any mismatch, even a changed
            // ContentHash alone, counts as stale.
            if (!baseline.IsValid || !baseline.SameDescriptor(current)) {
                StaleInstallRejections++; lastReason = "stale-baseline-publish"; return false;
            }
            // A repeat publish after success returns true and changes nothing. Stages before
            // installing return false and are not counted.
            if (stage == RecoveryStage.CatchingUp || stage == RecoveryStage.Ready) return true;
            if (stage != RecoveryStage.BaselineInstalling) return false;
            // The install is published; Evaluate moves to Ready once every registered domain is ready.
            stage = RecoveryStage.CatchingUp; mutation++; lastReason = "catching-up";
            return true;
        }

        public bool Evaluate() {
            if (stage != RecoveryStage.CatchingUp || evaluating || notifyingCancellation) return false;
            // With no providers registered, nothing can confirm readiness, so the stage stays
            // CatchingUp.
            if (providers.Count == 0) { lastReason = "waiting-domains=unregistered"; return false; }
            // missingScratch is reset before probing. After a pass that aborts midway,
            // MissingDomains therefore reports only the providers probed before the abort.
            var startMutation = mutation; var baseline = current; missingScratch.Clear(); evaluating = true;
            try {
                for (var i = 0; i < providers.Count; i++) {
                    var provider = providers[i]; var ready = provider.IsReady(baseline);
                    // A provider may rebind or cancel while it is probed; never adopt that stale cycle.
                    if (startMutation != mutation || stage != RecoveryStage.CatchingUp) return false;
                    // Domains that are not ready are gathered in registration order, and every
                    // provider is still probed. If only the handshake provider says no, the reason
                    // reads waiting-domains=recovery-handshake.
                    if (!ready) missingScratch.Add(provider.Domain);
                }
            } catch (Exception probeError) {
                // A probe exception fails the install only if nothing changed during the probes.
                // If Fail's cancellation also throws, both errors travel in a
                // RecoveryProbeException; otherwise the original probe exception is rethrown.
                if (startMutation == mutation && stage == RecoveryStage.CatchingUp) {
                    try { Fail("provider-probe-threw"); }
                    catch (RecoveryCancellationException cancelError) {
                        throw new RecoveryProbeException(probeError, cancelError);
                    }
                }
                throw;
            } finally { evaluating = false; }
            if (missingScratch.Count > 0) {
                lastReason = "waiting-domains=" + string.Join(",", missingScratch.ToArray()); return false;
            }
            // installed takes the baseline captured before probing. Only the call that makes this
            // transition returns true; later calls see Ready and return false.
            installed = baseline; hasInstalled = true; stage = RecoveryStage.Ready;
            mutation++; InstallsCompleted++; lastReason = "ready"; return true;
        }

        /// <summary>
        /// Returns a copy, so callers cannot disturb the scratch list that the next Evaluate
        /// reuses.
        /// </summary>
        public List<string> MissingDomains() { return new List<string>(missingScratch); }

        public bool AllowGameplayRequest() {
            if (GameplayAllowed) return true;
            BlockedGameplayRequests++; return false;
        }

        public void CancelInstall(string reason) {
            // Re-entrant cancellation belongs to the transition already notifying providers.
            if (stage == RecoveryStage.Disposed || notifyingCancellation) return;
            // Always moves to Suspended, even when no install is owned. Providers are notified
            // only when one is, and their exceptions surface after the stage has already changed.
            hasInstalled = false; installed = default(RecoveryBaseline); lastReason = "cancelled:" + reason;
            stage = RecoveryStage.Suspended; mutation++; ReleaseDomains(reason);
        }

        public void Fail(string reason) {
            if (stage == RecoveryStage.Disposed || notifyingCancellation) return;
            // failureReason survives later cancellations until Bind or BeginStaging clears it.
            failureReason = reason; Failures++; lastReason = "error:" + reason;
            stage = RecoveryStage.RecoveryError; hasInstalled = false;
            installed = default(RecoveryBaseline); mutation++; ReleaseDomains(reason);
        }

        public void Suspend(string reason) {
            if (stage == RecoveryStage.Disposed || notifyingCancellation) return;
            // If a provider disposes this object during the release, the suspended reason is not
            // written. If the release throws, lastReason keeps the cancelled: form.
            CancelInstall(reason); if (stage == RecoveryStage.Disposed) return;
            lastReason = "suspended:" + reason;
        }

        public void Dispose() {
            if (stage == RecoveryStage.Disposed) return;
            // The stage becomes Disposed before providers are told, so any call they make back
            // into this object returns early.
            stage = RecoveryStage.Disposed; hasInstalled = false;
            installed = default(RecoveryBaseline); mutation++; lastReason = "disposed";
            // Clear providers here so no later reentrant CancelInstall can revive a provider.
            if (notifyingCancellation) return;
            // Providers are cleared even when a cancellation callback throws, and the
            // RecoveryCancellationException still propagates.
            try { ReleaseDomains("disposed"); } finally { providers.Clear(); }
        }

        // Every provider receives the cancellation; collecting all failures keeps one throwing
        // provider from stranding later ones.
        private void ReleaseDomains(string reason) {
            if (!ownsDomains) return;
            // ownsDomains drops before any callback, so a re-entrant release cannot notify twice.
            // InstallsCancelled counts every release, including those from Fail and Dispose.
            ownsDomains = false; InstallsCancelled++; notifyingCancellation = true; List<Exception> errors = null;
            try {
                for (var i = 0; i < providers.Count; i++) {
                    try { providers[i].OnRecoveryCancelled(reason); }
                    catch (Exception e) { if (errors == null) errors = new List<Exception>(); errors.Add(e); }
                }
            } finally {
                notifyingCancellation = false;
                // Handles a Dispose made from inside a callback: that Dispose returned before
                // clearing so this loop could finish.
                if (stage == RecoveryStage.Disposed) providers.Clear();
            }
            // Thrown only after notifyingCancellation is reset, so the object stays usable for the
            // caller that catches it.
            if (errors != null) throw new RecoveryCancellationException(errors);
        }

        public string Describe() {
            return "stage=" + StageName + " providers=" + providers.Count +
                " installed=" + hasInstalled + " completed=" + InstallsCompleted +
                " cancelled=" + InstallsCancelled + " failures=" + Failures +
                " stalePublish=" + StaleInstallRejections + " blockedGameplay=" + BlockedGameplayRequests +
                " baseline=" + (current.IsValid ? WireSessionKey.ShortId(current.BaselineId) : "none") +
                " reason=" + lastReason;
        }
    }
}
