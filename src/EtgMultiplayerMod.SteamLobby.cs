/*
 * Builds, parses and matches the semicolon-separated `key=value` record a host stores on a Steam
 * lobby, and holds the small helpers around Steam joining. A host fills a `SteamLobbyMetadata` and
 * calls `Serialize`; a browsing client runs `TryParse` on the stored text and then
 * `MatchesCapabilities` against its own protocol, recovery, content hash and transport.
 * `SteamCommandLine` and `SteamTransportPolicy` are stateless checks, except that `ReliableMode`
 * is a mutable static flag read by every reliability lookup. `SteamCommandLine` relies on
 * `SteamJoinTargets.Classify` to decide whether a launch argument is a lobby id. `SteamRoster`
 * turns raw player names into capped display strings and maps members onto fixed UI slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>
    /// Carries one lobby's discovery fields; a parsed instance with MetadataVersion 2 is the only
    /// kind that can pass the transport and capability matches.
    /// </summary>
    public sealed class SteamLobbyMetadata
    {
        /// <summary>Single typed discovery key stored on each lobby.</summary>
        public const string Key = "etgm";
        /// <summary>Displayed location/ping cell; never parsed for capability.</summary>
        internal const string PingLocationKey = "etgm_ping_location";
        /// <summary>
        /// Because this equals int.MaxValue, the upper check in TryParse never fires, so any
        /// positive int is an accepted protocol.
        /// </summary>
        public const int MaxProtocol = int.MaxValue;
        /// <summary>
        /// Counted in UTF-8 bytes, not characters: 512 ASCII characters pass, while 300 characters
        /// that take two bytes each are rejected.
        /// </summary>
        public const int MaxTextBytes = 512;
        /// <summary>
        /// SanitizeLabel stops at this many kept characters, so TryParse rejects any label longer
        /// than 24 because sanitizing shortens it.
        /// </summary>
        public const int MaxLabelLength = 24;
        /// <summary>Identity-free v1 records remain parseable but never match v2.</summary>
        public const int LegacySchemaVersion = 1;
        public const int SchemaVersion = 2;
        /// <summary>
        /// A capability is 1 to 16 characters of lowercase ASCII letters and digits, as checked by
        /// IsCapability.
        /// </summary>
        public const int MaxTransportCharacters = 16;

        public int Protocol;
        public int Recovery;
        /// <summary>
        /// Defaults to version 2, so a fresh instance serializes with the `v` and `t` fields.
        /// </summary>
        public int MetadataVersion = SchemaVersion;
        /// <summary>
        /// With version 2 this must be set before Serialize; an empty value writes `t=` and
        /// TryParse then rejects the record as bad-transport-capability.
        /// </summary>
        public string TransportCapability = "";
        public string ContentHash = "";
        public string HostSteamId = "";
        /// <summary>Bounded `[A-Za-z0-9_-]*`.</summary>
        public string SessionLabel = "";
        public bool Joinable;

        public string Serialize()
        {
            StringBuilder builder = new StringBuilder();
            // A legacy instance writes only six fields and starts with `;p=`; TryParse skips the
            // resulting empty first field.
            if (MetadataVersion >= SchemaVersion)
            {
                // Writes the SchemaVersion constant, not MetadataVersion, so any instance at or
                // above version 2 is written as `v=2`.
                builder.Append("v=").Append(SchemaVersion
                    .ToString(CultureInfo.InvariantCulture));
                builder.Append(";t=").Append(TransportCapability);
            }
            // Values are appended without escaping, e.g.
            // `v=2;t=udp;p=3;r=1;c=ab12cd34;h=7656;s=run_1;j=1`; the parser's character checks
            // keep `;` and `=` out of valid values.
            builder.Append(";p=").Append(Protocol
                .ToString(CultureInfo.InvariantCulture));
            builder.Append(";r=").Append(Recovery
                .ToString(CultureInfo.InvariantCulture));
            builder.Append(";c=").Append(ContentHash);
            builder.Append(";h=").Append(HostSteamId);
            builder.Append(";s=").Append(SessionLabel);
            builder.Append(";j=").Append(Joinable ? "1" : "0");
            return builder.ToString();
        }

        // Delimited `;`-separated `key=value`; no auth, secret, save, wallet
        // content, checkpoint, coin authority, or local path.
        static readonly string[] ForbiddenMarkers = new string[]
        {
            "wallet", "checkpoint", "secret", "token", "password",
            "auth", "coin", "escrow", "save", "path", "\\\\",
            ":/", "\\\\?\\"
        };

        // Fail-closed: a `v` record needs exactly eight fields, and a record
        // that carries only one of `v` and `t` is rejected as half-upgraded.
        public static bool TryParse(string text,
            out SteamLobbyMetadata meta, out string error)
        {
            meta = null;
            error = "";
            if (string.IsNullOrEmpty(text))
            {
                error = "empty-metadata";
                return false;
            }
            if (Encoding.UTF8.GetByteCount(text) > MaxTextBytes)
            {
                error = "oversize-metadata";
                return false;
            }

            // The marker scan runs over the whole lowercased text before splitting, so a marker
            // inside any key or value rejects the record; a session label such as `My_Save` fails
            // here on `save`.
            string lower = text.ToLowerInvariant();
            foreach (string forbidden in ForbiddenMarkers)
                if (lower.IndexOf(forbidden, StringComparison.Ordinal) >= 0)
                {
                    error = "forbidden-metadata-content:" + forbidden;
                    return false;
                }

            SteamLobbyMetadata result = new SteamLobbyMetadata();
            // Detects repeated keys and later supplies the field counts for the completeness and
            // version checks.
            HashSet<string> seen = new HashSet<string>();
            string[] parts = text.Split(new char[] { ';' });
            foreach (string part in parts)
            {
                // Skipped fields are never added to seen, so leading, trailing or doubled `;` do
                // not change the field count.
                if (part.Length == 0)
                    continue; // empty fields are skipped
                int equals = part.IndexOf('=');
                // Rejects a part with no `=` and one with an empty key such as `=5`; a value may
                // itself contain `=`, because only the first one splits.
                if (equals <= 0)
                {
                    error = "malformed-metadata-field";
                    return false;
                }
                string key = part.Substring(0, equals);
                string value = part.Substring(equals + 1);
                if (!seen.Add(key))
                {
                    error = "duplicate-metadata-key:" + key;
                    return false;
                }
                switch (key)
                {
                    case "v":
                        int parsedVersion;
                        // Accepts 1 or 2 here, but a record that carries `v` must be exactly 2 by
                        // the final check, so `v=1` is still rejected; legacy records are the ones
                        // with no `v` at all.
                        if (!int.TryParse(value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out parsedVersion)
                            || parsedVersion < LegacySchemaVersion
                            || parsedVersion > SchemaVersion)
                        {
                            // A v3 (or any unknown) record never matches by
                            // guessing compatibility.
                            error = "bad-metadata-version";
                            return false;
                        }
                        result.MetadataVersion = parsedVersion;
                        break;
                    case "t":
                        if (!IsCapability(value))
                        {
                            error = "bad-transport-capability";
                            return false;
                        }
                        result.TransportCapability = value;
                        break;
                    case "p":
                        int parsedProtocol;
                        // NumberStyles.Integer allows surrounding whitespace and a leading sign,
                        // so ` +3` parses as 3.
                        if (!int.TryParse(value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out parsedProtocol)
                            || parsedProtocol <= 0
                            || parsedProtocol > MaxProtocol)
                        {
                            error = "bad-protocol";
                            return false;
                        }
                        result.Protocol = parsedProtocol;
                        break;
                    case "r":
                        int parsedRecovery;
                        // Recovery only has to be positive; it has no upper bound.
                        if (!int.TryParse(value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out parsedRecovery)
                            || parsedRecovery <= 0)
                        {
                            error = "bad-recovery";
                            return false;
                        }
                        result.Recovery = parsedRecovery;
                        break;
                    case "c":
                        // The content hash is 8 to 64 hex digits in either case; the case is kept
                        // as written and ignored later when matching.
                        if (!IsHex(value, 8, 64))
                        {
                            error = "bad-content-hash";
                            return false;
                        }
                        result.ContentHash = value;
                        break;
                    case "h":
                        // Only the digit count (1 to 20) is checked, not whether the number fits a
                        // 64-bit id.
                        if (!IsDecimal(value, 1, 20))
                        {
                            error = "bad-host-id";
                            return false;
                        }
                        result.HostSteamId = value;
                        break;
                    case "s":
                        // The label must be non-empty and already in sanitized form, e.g. `run 1`
                        // sanitizes to `run1`, which differs, so it is rejected.
                        if (SanitizeLabel(value) != value
                            || value.Length == 0)
                        {
                            error = "bad-session-label";
                            return false;
                        }
                        result.SessionLabel = value;
                        break;
                    case "j":
                        // Only the exact strings `0` and `1` are valid; `true` or ` 1` fail.
                        if (value != "0" && value != "1")
                        {
                            error = "bad-joinable";
                            return false;
                        }
                        result.Joinable = value == "1";
                        break;
                    default:
                        // Unknown metadata is rejected.
                        error = "unknown-metadata-key:" + key;
                        return false;
                }
            }
            bool hasVersion = seen.Contains("v");
            // A record with `v` but no `t`, or `t` but no `v`, fails even when every other field
            // is valid.
            if (hasVersion != seen.Contains("t"))
            {
                error = "half-upgraded-metadata";
                return false;
            }
            // These six fields are required in both schema versions.
            if (!seen.Contains("c") || !seen.Contains("j")
                || !seen.Contains("p") || !seen.Contains("r")
                || !seen.Contains("h") || !seen.Contains("s"))
            {
                error = "incomplete-metadata";
                return false;
            }
            if (hasVersion)
            {
                // A versioned record must hold exactly the eight known keys and declare version 2.
                if (seen.Count != 8 || result.MetadataVersion
                    != SchemaVersion || result.TransportCapability.Length == 0)
                {
                    error = "bad-metadata-version";
                    return false;
                }
            }
            else
            {
                // A legacy record holds exactly the six base keys and is marked version 1, so
                // MatchesTransport never accepts it.
                if (seen.Count != 6)
                {
                    error = "incomplete-metadata";
                    return false;
                }
                result.MetadataVersion = LegacySchemaVersion;
            }
            // meta is assigned only here; every failure path leaves it null with a short error
            // code.
            meta = result;
            return true;
        }

        /// <summary>
        /// Example: `udp2` passes, while `UDP` and a 17-character value fail.
        /// </summary>
        static bool IsCapability(string value)
        {
            if (value.Length < 1 || value.Length > MaxTransportCharacters)
                return false;
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z');
                if (!ok)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares ordinally and so case-sensitively; it is false for legacy records and for a
        /// null or empty expected transport.
        /// </summary>
        public bool MatchesTransport(string expectedTransport)
        {
            if (MetadataVersion != SchemaVersion)
                return false;
            if (string.IsNullOrEmpty(expectedTransport))
                return false;
            return string.Equals(TransportCapability, expectedTransport,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Every part must agree: transport, exact protocol and recovery, and a non-empty content
        /// hash equal up to case, so `ABCD1234` matches `abcd1234`.
        /// </summary>
        public bool MatchesCapabilities(int protocol,
            int recovery, string contentHash, string expectedTransport)
        {
            if (!MatchesTransport(expectedTransport))
                return false;
            if (Protocol != protocol || Recovery != recovery)
                return false;
            // Two empty hashes never match, so a local build with no hash matches no lobby.
            return !string.IsNullOrEmpty(contentHash)
                && !string.IsNullOrEmpty(ContentHash)
                && string.Equals(ContentHash, contentHash,
                    StringComparison.OrdinalIgnoreCase);
        }

        static bool IsHex(string value, int min, int max)
        {
            if (value.Length < min || value.Length > max)
                return false;
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')
                    || (c >= 'A' && c <= 'F');
                if (!ok)
                    return false;
            }
            return true;
        }

        static bool IsDecimal(string value, int min, int max)
        {
            if (value.Length < min || value.Length > max)
                return false;
            for (int index = 0; index < value.Length; index++)
                if (value[index] < '0' || value[index] > '9')
                    return false;
            return true;
        }

        /// <summary>
        /// Keeps ASCII letters, digits, `-` and `_` in order and drops everything else, e.g. `Run
        /// #1!` becomes `Run1`; null or empty gives an empty string.
        /// </summary>
        public static string SanitizeLabel(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            StringBuilder builder = new StringBuilder(value.Length);
            // The loop ends once 24 characters are kept, so later input is never examined.
            for (int index = 0; index < value.Length
                && builder.Length < MaxLabelLength; index++)
            {
                char c = value[index];
                bool keep = (c >= '0' && c <= '9')
                    || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || c == '-' || c == '_';
                if (keep)
                    builder.Append(c);
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// The payload is the slice of buffer from offset that is count bytes long, not the whole
    /// array.
    /// </summary>
    public struct SteamPacket
    {
        public string senderSteamId;
        public ChannelId channel;
        public byte[] buffer;
        public int offset;
        public int count;
        public double receivedAt;
        public bool synthetic;
        /// <summary>
        /// Mirrors count, so it is the payload size, not buffer.Length.
        /// </summary>
        public int Length
        {
            get
            {
                return count;
            }
        }
    }

    // Classifies a peer address or a bare `+connect_lobby` value: only an
    // all-digit value of lobby-id length is a Steam lobby, so "steam:123abc"
    // is not a Steam peer.
    public static class SteamJoinTargets
    {
        public const int MinLobbyDigits = 15;
        public const int MaxLobbyDigits = 20;
        public const string PeerPrefix = "steam:";

        /// <summary>
        /// Needs the `steam:` prefix and a remainder that classifies as a lobby id; since Classify
        /// trims, `steam: 109775240000000000` is accepted.
        /// </summary>
        public static bool IsSteamPeerAddress(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= PeerPrefix.Length)
                return false;
            if (!text.StartsWith(PeerPrefix, StringComparison.Ordinal))
                return false;
            return Classify(text.Substring(PeerPrefix.Length))
                == SteamJoinTarget.SteamLobbyId;
        }

        /// <summary>
        /// Returns Invalid only for null, empty or all-whitespace text; a trimmed value of 15 to 20
        /// digits is a lobby id, and anything else, e.g. `abc` or `12345`, is IpAddress without any
        /// address check.
        /// </summary>
        public static SteamJoinTarget Classify(string text)
        {
            if (string.IsNullOrEmpty(text))
                return SteamJoinTarget.Invalid;
            string value = text.Trim();
            if (value.Length == 0)
                return SteamJoinTarget.Invalid;
            if (value.Length >= MinLobbyDigits
                && value.Length <= MaxLobbyDigits)
            {
                bool digits = true;
                for (int index = 0; index < value.Length; index++)
                {
                    if (value[index] < '0' || value[index] > '9')
                    {
                        digits = false;
                        break;
                    }
                }
                if (digits)
                    return SteamJoinTarget.SteamLobbyId;
            }
            return SteamJoinTarget.IpAddress;
        }
    }

    public static class SteamTransportPolicy
    {
        /// <summary>
        /// One datagram bound shared by send and receive.
        /// </summary>
        public const int StartDatagramBytes = 1200;
        /// <summary>
        /// Valid channel indices are 0 to 3.
        /// </summary>
        public const int ChannelCount = 4;

        public const string OversizeError = "oversize-datagram";
        public const string ChannelError = "bad-channel";

        /// <summary>
        /// Default unreliable; when set, every channel is sent reliably.
        /// </summary>
        public static bool ReliableMode = false;

        public static int ChannelIndex(ChannelId channel)
        {
            return (int)channel;
        }

        public static bool AcceptChannel(ChannelId channel, out string error)
        {
            error = "";
            int index = ChannelIndex(channel);
            // An enum holding any other integer, such as one cast from a larger number, is
            // rejected with bad-channel.
            if (index < 0 || index >= ChannelCount)
            {
                error = SteamTransportPolicy.ChannelError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The channel is not consulted: ReliableMode alone decides for all channels.
        /// </summary>
        public static SteamReliability ReliabilityFor(ChannelId channel)
        {
            if (!ReliableMode)
                return SteamReliability.UnreliableNoDelay;
            return SteamReliability.Reliable;
        }

        /// <summary>Shared send/receive bound.</summary>
        public static bool AcceptSize(int length, out string error)
        {
            error = "";
            if (length < 0)
            {
                error = "bad-length";
                return false;
            }
            // The bound is inclusive: 1200 bytes pass and 1201 bytes are oversize-datagram, while
            // negative lengths give bad-length.
            if (length > StartDatagramBytes)
            {
                error = OversizeError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Incoming and outgoing checks both delegate to AcceptSize, so the two directions cannot
        /// use different limits.
        /// </summary>
        public static bool AcceptIncomingSize(int length, out string error)
        {
            return AcceptSize(length, out error);
        }

        public static bool AcceptSendSize(int length, out string error)
        {
            return AcceptSize(length, out error);
        }
    }

    public static class SteamCommandLine
    {
        public const string ConnectLobbySwitch = "+connect_lobby";

        /// <summary>
        /// Scans left to right and stops at the first switch it finds, returning either the lobby
        /// id or an error; later occurrences are never read; the switch matches case-insensitively.
        /// </summary>
        public static string FindConnectLobby(string[] args, out string error)
        {
            error = "";
            if (args == null)
                return "";
            for (int index = 0; index < args.Length; index++)
            {
                // A null entry is treated as an empty string, so it never matches the switch.
                string arg = args[index] == null ? "" : args[index];
                string raw = null;
                if (string.Equals(arg, ConnectLobbySwitch,
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Bare switch: the value is the next argument; a missing
                    // value is a startup error.
                    if (index + 1 >= args.Length)
                    {
                        error = "empty-lobby-argument";
                        return "";
                    }
                    raw = args[index + 1];
                }
                else if (arg.Length > ConnectLobbySwitch.Length + 1
                    && arg.StartsWith(ConnectLobbySwitch,
                        StringComparison.OrdinalIgnoreCase)
                    && arg[ConnectLobbySwitch.Length] == '=')
                {
                    raw = arg.Substring(ConnectLobbySwitch.Length + 1);
                }
                if (raw == null)
                    continue;
                // Strips whitespace, then surrounding quotes, then whitespace again, so `" 123 "`
                // with quotes becomes `123`.
                string trimmed = raw.Trim().Trim('"').Trim();
                if (trimmed.Length == 0)
                {
                    error = "empty-lobby-argument";
                    return "";
                }
                // Only a 15 to 20 digit value is accepted; anything else returns an empty string
                // with the error set.
                if (SteamJoinTargets.Classify(trimmed)
                    != SteamJoinTarget.SteamLobbyId)
                {
                    // Only the length is reported, never the argument itself.
                    error = "bad-lobby-argument:len="
                        + trimmed.Length.ToString(
                            CultureInfo.InvariantCulture);
                    return "";
                }
                return trimmed;
            }
            // No switch found gives an empty result with an empty error, which lets callers tell
            // an absent argument from a bad one.
            return "";
        }

        /// <summary>
        /// Discards the error, so an absent switch and an invalid value both yield an empty string.
        /// </summary>
        public static string FindConnectLobby(string[] args)
        {
            string ignored;
            return FindConnectLobby(args, out ignored);
        }
    }

    public static class SteamRoster
    {
        /// <summary>Host plus three clients: the 4-player roster.</summary>
        public const int Capacity = 4;
        /// <summary>Displayed-name cap.</summary>
        public const int MaxNameLength = 24;
        public const string UnknownName = "?";

        /// <summary>
        /// A sanitized displayed roster name, capped, and never empty.
        /// </summary>
        public static string CleanName(string raw)
        {
            // Sanitizes first, then caps; an empty result becomes `?`.
            string cleaned = SteamLobbySession.SanitizeDisplayName(raw);
            if (cleaned.Length == 0)
                return SteamRoster.UnknownName;
            if (cleaned.Length > MaxNameLength)
            {
                // Cuts at 24 UTF-16 units, moving back one when unit 24 is a high surrogate so a
                // pair is not split; the result is trimmed, and if trimming leaves nothing it
                // falls back to `?`.
                int end = SteamRoster.MaxNameLength;
                if (char.IsHighSurrogate(cleaned[end - 1]))
                    end--;
                cleaned = cleaned.Substring(0, end).Trim();
            }
            return cleaned.Length == 0 ? SteamRoster.UnknownName : cleaned;
        }

        /// <summary>
        /// Truncates to a UI cell width without splitting a surrogate pair.
        /// Ellipsis marks the cut itself.
        /// </summary>
        public static string FitDisplayWidth(string text, int maxUnits)
        {
            // Null, empty, or a width under 2 returns the text unchanged.
            if (string.IsNullOrEmpty(text) || maxUnits < 2)
                return text;
            if (DisplayWidth(text) <= maxUnits)
                return text;
            // Width adds up per UTF-16 unit; at the unit where it reaches maxUnits, the units
            // before it are kept and the ellipsis takes the last cell, e.g. `abcdef` with 4 units
            // gives `abc…`.
            int width = 0;
            for (int i = 0; i < text.Length; i++)
            {
                width += DisplayWidth(text[i]);
                if (width >= maxUnits)
                {
                    int cut = i;
                    if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
                        cut--;
                    return text.Substring(0, cut) + "…";
                }
            }
            return text;
        }

        public static int DisplayWidth(string text)
        {
            int width = 0;
            if (!string.IsNullOrEmpty(text))
                for (int i = 0; i < text.Length; i++)
                    width += DisplayWidth(text[i]);
            return width;
        }

        public static int DisplayWidth(char c)
        {
            // Units up to U+2E7F count as one cell and higher ones as two; surrogate halves are
            // above this, so a surrogate pair counts as four.
            return c <= 0x2E7F ? 1 : 2;
        }

        /// <summary>
        /// The rendered slot list for `capacity` cells: each present member's
        /// index in order, empties as `-1`, never indexing past the cells.
        /// </summary>
        public static int[] Slots(IList<SteamRosterMember> members, int capacity)
        {
            // A negative capacity becomes zero and yields an empty array.
            if (capacity < 0)
                capacity = 0;
            int[] slots = new int[capacity];
            int count = members == null ? 0 : members.Count;
            // Example: two members and capacity 4 give [0, 1, -1, -1]; members beyond capacity get
            // no slot and are counted by Overflow.
            for (int i = 0; i < capacity; i++)
                slots[i] = i < count ? i : -1;
            return slots;
        }

        /// <summary>How many members exceed the capacity.</summary>
        public static int Overflow(IList<SteamRosterMember> members,
            int capacity)
        {
            int count = members == null ? 0 : members.Count;
            // Example: six members with capacity 4 give 2; a null list gives 0.
            return count > capacity ? count - capacity : 0;
        }
    }
}
