/*
 * Classify is the single entry point. It derives roster, platform and radius availability from an
 * Input, then walks the slots once to count connected and blocking players and measure each
 * blocking player's distance from the platform. It then picks one reason by a fixed precedence and
 * formats the measurements into text. Reason and cause strings are checked against closed lists,
 * and any value outside them is written as an unobserved token rather than passed through. The
 * nested Input and Verdict classes carry readings in and results out, and nothing is shared
 * between calls.
 */
using System;
using System.Globalization;

namespace EtgMultiplayer
{
    // Exit-gate receipt: a pure classifier that rebuilds the elevator gate's verdict
    // from captured readings (roster, platform position, radius, per-slot positions)
    // and renders an eval line and, on veto, a blocked line. Any disagreement between
    // the rebuilt probe and the actual gate verdict is reported, never forced into
    // agreement.
    internal static class ExitGateReceipt
    {
        // Closed reason set, most specific cause first.
        internal const string ReasonBlockedPlayers = "blocked-players";
        internal const string ReasonRosterIncomplete = "roster-incomplete";
        internal const string ReasonMissingRoster = "readings-missing:roster";
        internal const string ReasonMissingPlatform = "readings-missing:platform";
        internal const string ReasonMissingRadius = "readings-missing:radius";
        internal const string ReasonMissingPosition = "readings-missing:position";
        /// <summary>
        /// Chosen on the blocked path only when the host's own distance from the platform is known
        /// and exceeds PlatformDistanceThreshold; it is also accepted as an early reason.
        /// </summary>
        internal const string ReasonPlatformDistance = "platform-dist";
        internal const string ReasonElevatorMissing = "gate-unavailable:elevator-missing";
        internal const string ReasonGameMissing = "gate-unavailable:game-missing";
        internal const string ReasonLoading = "gate-unavailable:loading";
        internal const string ReasonFoyer = "gate-unavailable:foyer";
        internal const string ReasonNoPrimaryPlayer = "gate-unavailable:no-primary-player";
        internal const string ReasonSettlementPending = "gate-unavailable:settlement-pending";
        internal const string ReasonSettlementFinalized = "gate-unavailable:settlement-finalized";
        internal const string ReasonHostResumePending = "gate-unavailable:host-resume-pending";
        // Per-slot cause codes for positions that could not be read.
        internal const string CauseNoPlayer = "no-player";
        internal const string CauseNoRigidbody = "no-rigidbody";
        internal const string CauseNoEntry = "no-entry";
        internal const string CauseNoPos = "no-pos";
        internal const string CauseFloorMismatch = "floor-mismatch";
        internal const string CauseStale = "stale";
        // Audit tokens for unknown or missing inputs.
        internal const string UnknownReason = "unobserved(reason:unknown)";
        internal const string MissingInstance = "unobserved(input-missing:instance)";
        internal const string MissingArrived = "unobserved(input-missing:m_isArrived)";
        internal const string MissingRoster = "unobserved(input-missing:roster)";
        internal const string MissingPlatform = "unobserved(input-missing:platform)";
        internal const string MissingPositions = "unobserved(input-missing:positions)";
        internal const string MissingPositionEntry = "unobserved(input-missing:position)";
        internal const string MissingDistances = "unobserved(input-missing:distances)";
        internal const string MissingCause = "unobserved(input-missing:cause)";
        internal const string MissingHostPosition = "unobserved(input-missing:host-position)";
        internal const string MissingSource = "unobserved(input-missing:source)";
        /// <summary>
        /// Zero is the default for an int field, so an Input whose Arrived is never set prints as
        /// unobserved.
        /// </summary>
        internal const int ArrivedUnknown = 0;  // unobserved
        internal const int ArrivedTrue = 1;
        internal const int ArrivedFalse = 2;
        /// <summary>
        /// Classify compares the gate result with GateAllow only, so any value other than 0, such
        /// as 2, is treated as a veto.
        /// </summary>
        internal const int GateAllow = 0;
        internal const int GateVeto = 1;
        /// <summary>
        /// Matches the 15 entries of Reasons.
        /// </summary>
        internal const int ExpectedReasonCount = 15;

        internal static bool IsKnownReason(string reason)
        {
            return IndexOf(Reasons, reason) >= 0;
        }
        internal static bool IsKnownCause(string cause)
        {
            return IndexOf(Causes, cause) >= 0;
        }
        /// <summary>
        /// Unknown or null reasons become UnknownReason, so an arbitrary early reason never reaches
        /// the output lines verbatim.
        /// </summary>
        internal static string NormalizeReason(string reason)
        {
            return IsKnownReason(reason) ? reason : UnknownReason;
        }
        /// <summary>
        /// Null and out-of-list causes both become MissingCause.
        /// </summary>
        internal static string NormalizeCause(string cause)
        {
            return IsKnownCause(cause) ? cause : MissingCause;
        }

        // Pure classifier over the captured inputs; nothing is read from the game.
        internal static ExitGateReceipt.Verdict Classify(ExitGateReceipt.Input input, int gateResult, string source)
        {
            // A null input becomes an empty Input whose RosterKnown is false, so the result is a
            // readings-missing:roster verdict rather than an exception.
            if (input == null)
            {
                input = new ExitGateReceipt.Input();
            }
            ExitGateReceipt.Verdict v = new ExitGateReceipt.Verdict();
            v.GateAllow = gateResult == GateAllow;
            int n = input.SlotCount;
            // A negative count is treated as zero slots. With zero slots, a complete roster, and a
            // known platform and radius, nothing is blocking and the reason becomes
            // roster-incomplete.
            if (n < 0)
            {
                n = 0;
            }
            // The roster is complete only when every parallel array is present and
            // matches the slot count.
            bool rosterComplete = input.RosterKnown
                && input.Connected != null
                && input.Blocking != null
                && input.PositionKnown != null
                && input.PositionX != null
                && input.PositionY != null
                && input.Connected.Length == n
                && input.Blocking.Length == n
                && input.PositionKnown.Length == n;
            bool platformKnown = input.PlatformKnown
                && IsFinite(input.PlatformX)
                && IsFinite(input.PlatformY);
            // A zero or negative radius counts as missing, just as a NaN one does.
            bool radiusKnown = input.RadiusKnown
                && IsFinite(input.Radius)
                && input.Radius > 0.0f;
            // Per-slot scratch arrays indexed like the input arrays; distances stays 0 for any
            // slot that was never measured.
            bool[] blockedBeyond = new bool[n];
            bool[] positionUnknown = new bool[n];
            float[] distances = new float[n];
            bool anyBlocking = false;
            // An unknown position is never undercounted as not blocking.
            int firstCause = 0;
            int i;
            // The walk runs only when there is no early reason and the roster is complete.
            // firstCause keeps whichever cause appears at the lowest slot, so slot 0 beyond the
            // radius with slot 1 unreadable takes the blocked path, while the reverse order gives
            // readings-missing:position.
            if (input.EarlyReason == null && rosterComplete)
            {
                for (i = 0; i < n; i++)
                {
                    if (input.Connected[i])
                    {
                        v.ConnectedCount++;
                    }
                    if (!input.Blocking[i])
                    {
                        continue;
                    }
                    anyBlocking = true;
                    v.BlockingCount++;
                    // Without a platform or radius, the slot still counts as blocking, but no
                    // position or distance check is made.
                    if (!platformKnown || !radiusKnown)
                    {
                        continue;
                    }
                    bool positionOk = input.PositionKnown[i]
                        && IsFinite(input.PositionX[i])
                        && IsFinite(input.PositionY[i]);
                    if (!positionOk)
                    {
                        positionUnknown[i] = true;
                        if (firstCause == 0)
                        {
                            firstCause = CauseUnknown;
                        }
                        continue;
                    }
                    float dx = input.PositionX[i] - input.PlatformX;
                    float dy = input.PositionY[i] - input.PlatformY;
                    // Distance is computed in double and then narrowed; for example, position
                    // (3,4) with the platform at (0,0) gives 5, which blocks only if Radius is
                    // below 5.
                    float dist = (float)Math.Sqrt((double)(dx * dx + dy * dy));
                    distances[i] = dist;
                    // The comparison is strict, so a player exactly on the radius counts as
                    // inside.
                    if (dist > input.Radius)
                    {
                        blockedBeyond[i] = true;
                        if (firstCause == 0)
                        {
                            firstCause = CauseBlocked;
                        }
                    }
                }
            }
            string reason;
            int hostSlot;
            float dxh, dyh;
            // Precedence runs top to bottom: early reason, then missing roster, platform and
            // radius, an unreadable position, a player beyond the radius, no blocking players at
            // all, and otherwise allow.
            if (input.EarlyReason != null)
            {
                reason = NormalizeReason(input.EarlyReason);
            }
            else if (!rosterComplete)
            {
                reason = ReasonMissingRoster;
            }
            else if (!platformKnown)
            {
                reason = ReasonMissingPlatform;
            }
            else if (!radiusKnown)
            {
                reason = ReasonMissingRadius;
            }
            else if (firstCause == CauseUnknown)
            {
                reason = ReasonMissingPosition;
            }
            else if (firstCause == CauseBlocked)
            {
                // Example: a host at (20,0) with the platform at (0,0) is 20 away, which is above
                // 12, so the reason is platform-dist; at exactly 12 it stays blocked-players.
                hostSlot = input.HostSlot;
                // The host reading is taken only when HostSlot lies inside the roster and its
                // position is known and finite; the default of -1 skips it.
                if (hostSlot >= 0 && hostSlot < n && input.PositionKnown[hostSlot] &&
                    IsFinite(input.PositionX[hostSlot]) && IsFinite(input.PositionY[hostSlot]))
                {
                    dxh = input.PositionX[hostSlot] - input.PlatformX;
                    dyh = input.PositionY[hostSlot] - input.PlatformY;
                    v.HostDistance = (float)Math.Sqrt((double)(dxh * dxh + dyh * dyh));
                    v.HostDistanceKnown = true;
                }
                // A host without a usable reading gets no platform-distance blame.
                reason = v.HostDistanceKnown && v.HostDistance > PlatformDistanceThreshold
                    ? ReasonPlatformDistance : ReasonBlockedPlayers;
            }
            else if (!anyBlocking)
            {
                // Reached when the roster is complete but no slot is blocking, which the probe
                // treats as a veto.
                reason = ReasonRosterIncomplete;
            }
            else
            {
                // A null reason means the probe allows: some player is blocking, and every
                // blocking player was measured inside the radius.
                reason = null;
            }
            v.ProbeAllow = reason == null;
            v.Mismatch = v.ProbeAllow != v.GateAllow;
            v.Reason = reason;
            // On allow, Reason keeps the probe's reason, which is non-null whenever the probe
            // would have vetoed. On veto, a null probe reason is replaced by UnknownReason so the
            // veto token always names a reason.
            if (v.GateAllow)
            {
                v.VerdictToken = "allow";
            }
            else
            {
                v.Reason = reason == null ? UnknownReason : reason;
                v.VerdictToken = "veto:" + v.Reason;
            }
            string instanceText = string.IsNullOrEmpty(input.Instance)
                ? MissingInstance : input.Instance;
            // Arrived values other than 1 or 2 print as the missing-input token.
            string arrivedText = input.Arrived == ArrivedTrue
                ? "true"
                : input.Arrived == ArrivedFalse ? "false" : MissingArrived;
            string blockingText = rosterComplete
                ? Count(v.BlockingCount) : MissingRoster;
            string connectedText = rosterComplete
                ? Count(v.ConnectedCount) : MissingRoster;
            string platformText = platformKnown
                ? "(" + FormatFloat(input.PlatformX) + "," + FormatFloat(input.PlatformY) + ")"
                : MissingPlatform;
            // Lists every blocking slot as slot:distance with two decimals, or as the
            // missing-position token for an unreadable one, e.g.
            // [0:3.50,2:unobserved(input-missing:position)]. Without a roster, platform and
            // radius, the whole field is the missing token.
            string positionsText = MissingPositions;
            if (rosterComplete && platformKnown && radiusKnown)
            {
                string[] posParts = new string[n];
                int posCount = 0;
                int p;
                for (p = 0; p < n; p++)
                {
                    if (!input.Blocking[p])
                    {
                        continue;
                    }
                    posParts[posCount] = Count(p) + ":" +
                        (positionUnknown[p] ? MissingPositionEntry : FormatFloat(distances[p]));
                    posCount++;
                }
                positionsText = Bracket(posParts, posCount);
            }
            // Only slots beyond the radius appear here, so this list can be [] while positionsText
            // still has entries.
            string distancesText = MissingDistances;
            if (rosterComplete && platformKnown && radiusKnown)
            {
                string[] distParts = new string[n];
                int distCount = 0;
                int d;
                for (d = 0; d < n; d++)
                {
                    if (!blockedBeyond[d])
                    {
                        continue;
                    }
                    distParts[distCount] = Count(d) + ":" + FormatFloat(distances[d]);
                    distCount++;
                }
                distancesText = Bracket(distParts, distCount);
            }
            // Per-slot causes for unknown positions; null when there are none.
            string missingText = null;
            if (rosterComplete)
            {
                string[] missingParts = new string[n];
                int missingCount = 0;
                int m;
                string entryCause;
                for (m = 0; m < n; m++)
                {
                    if (!positionUnknown[m])
                    {
                        continue;
                    }
                    // A missing or too-short PositionCause array gives MissingCause for that slot,
                    // as does a cause string outside Causes.
                    entryCause = input.PositionCause != null && m < input.PositionCause.Length ? input.PositionCause[m] : null;
                    missingParts[missingCount] = Count(m) + ":" + NormalizeCause(entryCause);
                    missingCount++;
                }
                if (missingCount > 0)
                {
                    missingText = Bracket(missingParts, missingCount);
                }
            }
            string disagreement = " source=" + (source == null ? MissingSource : source);
            // receipt-allow marks a gate veto that the probe would have allowed, and receipt-veto
            // marks the reverse.
            if (v.Mismatch)
            {
                disagreement += " mismatch=" + (v.ProbeAllow ? "receipt-allow" : "receipt-veto");
            }
            // The eval line is built on every call; its missing field appears only when some
            // blocking slot had an unreadable position.
            v.EvalLine = "Exit gate eval: instance=" + instanceText +
                " arrived=" + arrivedText +
                " verdict=" + v.VerdictToken +
                " roster=" + blockingText +
                " connected=" + connectedText +
                " platform=" + platformText +
                " dist=" + positionsText +
                (missingText == null ? "" : " missing=" + missingText) +
                disagreement;
            if (!v.GateAllow)
            {
                string hostText = "";
                // reason can equal platform-dist without a host reading when it arrived as the
                // early reason, so the host field falls back to the missing-host-position token.
                if (reason == ReasonPlatformDistance)
                {
                    hostText = " hostDist=" + (v.HostDistanceKnown
                        ? FormatFloat(v.HostDistance) : MissingHostPosition);
                }
                v.BlockedLine = "Exit gate blocked: reason=" + v.Reason +
                    " roster=" + blockingText +
                    " platform=" + platformText +
                    " blocked=" + distancesText +
                    " connected=" + connectedText +
                    (missingText == null ? "" : " missing=" + missingText) +
                    hostText + disagreement;
            }
            return v;
        }

        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// F2 with the invariant culture gives two decimals and a dot separator in every locale;
        /// for example, 3.14159 becomes 3.14.
        /// </summary>
        internal static string FormatFloat(float value)
        {
            return value.ToString("F2", CultureInfo.InvariantCulture);
        }

        static string Count(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Joins the first count entries with commas; a count of 0 yields [].
        /// </summary>
        static string Bracket(string[] entries, int count)
        {
            string result = "";
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    result += ",";
                }
                result += entries[i];
            }
            return "[" + result + "]";
        }
        /// <summary>
        /// The lookup is ordinal and case-sensitive, and null never matches.
        /// </summary>
        static int IndexOf(string[] values, string value)
        {
            if (value == null)
            {
                return -1;
            }
            for (int i = 0; i < values.Length; i++)
            {
                if (string.Equals(values[i], value, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// IsKnownReason tests membership only, so the order of entries here does not matter.
        /// </summary>
        internal static readonly string[] Reasons = {
            ReasonBlockedPlayers, ReasonRosterIncomplete,
            ReasonMissingRoster, ReasonMissingPlatform, ReasonMissingRadius,
            ReasonMissingPosition, ReasonPlatformDistance, ReasonElevatorMissing, ReasonGameMissing,
            ReasonLoading, ReasonFoyer, ReasonNoPrimaryPlayer,
            ReasonSettlementPending, ReasonSettlementFinalized, ReasonHostResumePending
        };
        internal static readonly string[] Causes = {
            CauseNoPlayer, CauseNoRigidbody, CauseNoEntry, CauseNoPos,
            CauseFloorMismatch, CauseStale
        };

        // Captured gate readings. Per-slot arrays are parallel and share SlotCount;
        // an unreadable position carries its cause in PositionCause[slot].
        internal sealed class Input
        {
            internal string Instance;
            internal int Arrived;        // ArrivedUnknown / ArrivedTrue / ArrivedFalse
            internal string EarlyReason; // set when the gate returned before the roster read
            /// <summary>
            /// RosterKnown alone is not enough: Classify also needs Connected, Blocking and
            /// PositionKnown sized to SlotCount, and non-null PositionX and PositionY.
            /// </summary>
            internal bool RosterKnown;
            internal int SlotCount;
            internal bool[] Connected;
            internal bool[] Blocking;
            internal bool[] PositionKnown;
            internal float[] PositionX;
            internal float[] PositionY;
            /// <summary>
            /// Optional; read only for slots whose position was unusable.
            /// </summary>
            internal string[] PositionCause;
            internal bool PlatformKnown;
            internal float PlatformX;
            internal float PlatformY;
            internal bool RadiusKnown;
            internal float Radius;
            internal int HostSlot = -1;  // slot of the host player, -1 when not in roster
        }

        // The probe's verdict and the rendered eval/blocked lines.
        internal sealed class Verdict
        {
            /// <summary>
            /// ProbeAllow is the rebuilt verdict and GateAllow the real one; Mismatch is true when
            /// the two differ.
            /// </summary>
            internal bool ProbeAllow;
            internal bool GateAllow;
            internal bool Mismatch;
            internal string Reason;
            internal string VerdictToken;
            /// <summary>
            /// EvalLine is always set, while BlockedLine is set only when GateAllow is false and
            /// otherwise stays null.
            /// </summary>
            internal string EvalLine;
            internal string BlockedLine;
            internal int BlockingCount;
            internal int ConnectedCount;
            /// <summary>
            /// HostDistance is meaningful only when HostDistanceKnown is true, which Classify sets
            /// only on the blocked path.
            /// </summary>
            internal bool HostDistanceKnown;
            internal float HostDistance;
        }

        /// <summary>
        /// Applied with a strict greater-than to the host's distance alone, not to the blocking
        /// players' distances.
        /// </summary>
        internal const float PlatformDistanceThreshold = 12.0f;
        // Probe-local cause code for a blocking slot whose position is unknown.
        const int CauseUnknown = 1;
        // Probe-local cause code for a blocking slot beyond the platform radius.
        const int CauseBlocked = 2;
    }
}
