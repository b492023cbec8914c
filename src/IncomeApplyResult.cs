/*
 * Holds the outcome code, signed long delta, persist flag and reason of one income application.
 */
namespace EtgMultiplayer
{
    public struct IncomeApplyResult
    {
        public byte Outcome;
        public long Delta;
        public bool NeedsPersist;
        public string Reason;
    }
}
