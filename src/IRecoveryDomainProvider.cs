/*
 * Declares a recovery participant: a domain name, a readiness check against a baseline, and a
 * cancellation callback that takes a reason.
 */
namespace EtgMultiplayer
{
    public interface IRecoveryDomainProvider
    {
        string Domain { get; }

        bool IsReady(RecoveryBaseline baseline);

        void OnRecoveryCancelled(string reason);
    }
}
