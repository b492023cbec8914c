/*
 * Binds a fixed set of named native functions from an already loaded module to managed delegates
 * held in one object. TryResolve first looks up every name in AllNames with GetProcAddress and
 * stops at the first one missing. In that case it returns false with an error naming that export
 * and no exports object, so a caller never receives a half-filled instance. Only after every name
 * is found does it look each one up again and wrap the pointer with
 * Marshal.GetDelegateForFunctionPointer into the matching field. The module handle comes from the
 * caller and is neither loaded nor freed here.
 */
using System;
using System.Runtime.InteropServices;

namespace EtgMultiplayer
{
    /// <summary>
    /// Holds one delegate field per native entry point. An instance leaves TryResolve only after
    /// every field has been assigned, so callers can invoke any field without a null check.
    /// </summary>
    internal sealed class EgmNetExports
    {
        /// <summary>
        /// Each delegate type fixes the managed signature used for that native call.
        /// GetDelegateForFunctionPointer does not check it against the real function, so a
        /// mismatched parameter list or return type shows up only as wrong arguments or a corrupted
        /// stack when the call is made.
        /// </summary>
        internal EgmNet_GetAbiLayoutDelegate EgmNet_GetAbiLayout;
        internal EgmNet_ProbeCapabilitiesDelegate EgmNet_ProbeCapabilities;
        internal EgmNet_GetDtoLayoutDelegate EgmNet_GetDtoLayout;
        internal EgmNet_OpenContextDelegate EgmNet_OpenContext;
        internal EgmNet_CloseContextDelegate EgmNet_CloseContext;
        internal EgmNet_DrainEventsDelegate EgmNet_DrainEvents;
        internal EgmNet_GetContextStatusDelegate EgmNet_GetContextStatus;
        internal EgmNet_InitRelayDelegate EgmNet_InitRelay;
        internal EgmNet_CreateSocketPairDelegate EgmNet_CreateSocketPair;
        internal EgmNet_GetConnectionStateDelegate EgmNet_GetConnectionState;
        internal EgmNet_CloseConnectionDelegate EgmNet_CloseConnection;
        internal EgmNet_SendMessagesDelegate EgmNet_SendMessages;
        internal EgmNet_ReceiveMessagesDelegate EgmNet_ReceiveMessages;
        internal EgmNet_CreatePollGroupDelegate EgmNet_CreatePollGroup;
        internal EgmNet_DestroyPollGroupDelegate EgmNet_DestroyPollGroup;
        internal EgmNet_SetConnectionPollGroupDelegate EgmNet_SetConnectionPollGroup;
        internal EgmNet_GetConnectionStatsDelegate EgmNet_GetConnectionStats;
        internal EgmNet_GetMessageCountersDelegate EgmNet_GetMessageCounters;
        internal EgmNet_CreateListenSocketP2PDelegate EgmNet_CreateListenSocketP2P;
        internal EgmNet_CloseListenSocketDelegate EgmNet_CloseListenSocket;
        internal EgmNet_ConnectP2PDelegate EgmNet_ConnectP2P;
        internal EgmNet_AcceptConnectionDelegate EgmNet_AcceptConnection;
        internal EgmNet_GetConnectionInfoDelegate EgmNet_GetConnectionInfo;
        internal EgmNet_AllocateConnectionTokenDelegate EgmNet_AllocateConnectionToken;
        internal EgmNet_ClaimIncomingConnectionDelegate EgmNet_ClaimIncomingConnection;
        internal EgmNet_CloseConnectionCheckedDelegate EgmNet_CloseConnectionChecked;
        internal EgmNet_GetLocalTimestampDelegate EgmNet_GetLocalTimestamp;
        internal EgmNet_FlushMessagesOnConnectionDelegate EgmNet_FlushMessagesOnConnection;

        /// <summary>
        /// Names checked before any binding, in the same order as the fields. GetProcAddress
        /// matches names exactly, so spelling and case must equal the module's export table. The
        /// check loop covers only these names, so a new export needs an entry here as well as a
        /// field and a binding line. Otherwise a missing function surfaces later as an exception
        /// instead of a false return.
        /// </summary>
        internal static readonly string[] AllNames = new string[]
        {
            "EgmNet_GetAbiLayout",
            "EgmNet_ProbeCapabilities",
            "EgmNet_GetDtoLayout",
            "EgmNet_OpenContext",
            "EgmNet_CloseContext",
            "EgmNet_DrainEvents",
            "EgmNet_GetContextStatus",
            "EgmNet_InitRelay",
            "EgmNet_CreateSocketPair",
            "EgmNet_GetConnectionState",
            "EgmNet_CloseConnection",
            "EgmNet_SendMessages",
            "EgmNet_ReceiveMessages",
            "EgmNet_CreatePollGroup",
            "EgmNet_DestroyPollGroup",
            "EgmNet_SetConnectionPollGroup",
            "EgmNet_GetConnectionStats",
            "EgmNet_GetMessageCounters",
            "EgmNet_CreateListenSocketP2P",
            "EgmNet_CloseListenSocket",
            "EgmNet_ConnectP2P",
            "EgmNet_AcceptConnection",
            "EgmNet_GetConnectionInfo",
            "EgmNet_AllocateConnectionToken",
            "EgmNet_ClaimIncomingConnection",
            "EgmNet_CloseConnectionChecked",
            "EgmNet_GetLocalTimestamp",
            "EgmNet_FlushMessagesOnConnection"
        };

        /// <summary>
        /// Returns true with every field bound. Otherwise it returns false with exports set to null
        /// and error set to a message naming the first absent export in AllNames order. Example: if
        /// only EgmNet_FlushMessagesOnConnection is missing, the loop passes the first 27 names,
        /// fails on the last, and nothing is bound.
        /// </summary>
        internal static bool TryResolve(IntPtr module, out EgmNetExports exports, out string error)
        {
            // Created up front because out parameters must be assigned on every path; it is
            // replaced with null on failure.
            exports = new EgmNetExports();
            error = null;

            // IntPtr.Zero from GetProcAddress means the name was not found. The loop returns at
            // the first such name, so at most one missing export is reported per call.
            for (int i = 0; i < AllNames.Length; i++)
            {
                if (SteamSocketsPlatform.GetProcAddress(module, AllNames[i]) == IntPtr.Zero)
                {
                    // The message carries the export's name, so a gap between this list and the
                    // loaded module can be identified from the error alone.
                    error = "bridge export missing: " + AllNames[i];
                    // Nulled so that callers who test the out value rather than the return value
                    // still see the failure.
                    exports = null;
                    return false;
                }
            }

            // Each binding repeats the lookup with the name written out again, so the string here
            // must equal the one in AllNames. GetDelegateForFunctionPointer throws on a zero
            // pointer, and the check loop above is what keeps that from happening.
            exports.EgmNet_GetAbiLayout = (EgmNet_GetAbiLayoutDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_GetAbiLayout"), typeof(EgmNet_GetAbiLayoutDelegate));
            exports.EgmNet_ProbeCapabilities = (EgmNet_ProbeCapabilitiesDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_ProbeCapabilities"), typeof(EgmNet_ProbeCapabilitiesDelegate));
            exports.EgmNet_GetDtoLayout = (EgmNet_GetDtoLayoutDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_GetDtoLayout"), typeof(EgmNet_GetDtoLayoutDelegate));
            exports.EgmNet_OpenContext = (EgmNet_OpenContextDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_OpenContext"), typeof(EgmNet_OpenContextDelegate));
            exports.EgmNet_CloseContext = (EgmNet_CloseContextDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_CloseContext"), typeof(EgmNet_CloseContextDelegate));
            exports.EgmNet_DrainEvents = (EgmNet_DrainEventsDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_DrainEvents"), typeof(EgmNet_DrainEventsDelegate));
            exports.EgmNet_GetContextStatus = (EgmNet_GetContextStatusDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_GetContextStatus"), typeof(EgmNet_GetContextStatusDelegate));
            exports.EgmNet_InitRelay = (EgmNet_InitRelayDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_InitRelay"), typeof(EgmNet_InitRelayDelegate));
            exports.EgmNet_CreateSocketPair = (EgmNet_CreateSocketPairDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_CreateSocketPair"), typeof(EgmNet_CreateSocketPairDelegate));
            exports.EgmNet_GetConnectionState = (EgmNet_GetConnectionStateDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_GetConnectionState"), typeof(EgmNet_GetConnectionStateDelegate));
            exports.EgmNet_CloseConnection = (EgmNet_CloseConnectionDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_CloseConnection"), typeof(EgmNet_CloseConnectionDelegate));
            exports.EgmNet_SendMessages = (EgmNet_SendMessagesDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_SendMessages"), typeof(EgmNet_SendMessagesDelegate));
            exports.EgmNet_ReceiveMessages = (EgmNet_ReceiveMessagesDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_ReceiveMessages"), typeof(EgmNet_ReceiveMessagesDelegate));
            exports.EgmNet_CreatePollGroup = (EgmNet_CreatePollGroupDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_CreatePollGroup"), typeof(EgmNet_CreatePollGroupDelegate));
            exports.EgmNet_DestroyPollGroup = (EgmNet_DestroyPollGroupDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_DestroyPollGroup"), typeof(EgmNet_DestroyPollGroupDelegate));
            exports.EgmNet_SetConnectionPollGroup = (EgmNet_SetConnectionPollGroupDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_SetConnectionPollGroup"), typeof(EgmNet_SetConnectionPollGroupDelegate));
            exports.EgmNet_GetConnectionStats = (EgmNet_GetConnectionStatsDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_GetConnectionStats"), typeof(EgmNet_GetConnectionStatsDelegate));
            exports.EgmNet_GetMessageCounters = (EgmNet_GetMessageCountersDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_GetMessageCounters"), typeof(EgmNet_GetMessageCountersDelegate));
            exports.EgmNet_CreateListenSocketP2P = (EgmNet_CreateListenSocketP2PDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_CreateListenSocketP2P"), typeof(EgmNet_CreateListenSocketP2PDelegate));
            exports.EgmNet_CloseListenSocket = (EgmNet_CloseListenSocketDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_CloseListenSocket"), typeof(EgmNet_CloseListenSocketDelegate));
            exports.EgmNet_ConnectP2P = (EgmNet_ConnectP2PDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_ConnectP2P"), typeof(EgmNet_ConnectP2PDelegate));
            exports.EgmNet_AcceptConnection = (EgmNet_AcceptConnectionDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_AcceptConnection"), typeof(EgmNet_AcceptConnectionDelegate));
            exports.EgmNet_GetConnectionInfo = (EgmNet_GetConnectionInfoDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_GetConnectionInfo"), typeof(EgmNet_GetConnectionInfoDelegate));
            exports.EgmNet_AllocateConnectionToken = (EgmNet_AllocateConnectionTokenDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_AllocateConnectionToken"), typeof(EgmNet_AllocateConnectionTokenDelegate));
            exports.EgmNet_ClaimIncomingConnection = (EgmNet_ClaimIncomingConnectionDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_ClaimIncomingConnection"), typeof(EgmNet_ClaimIncomingConnectionDelegate));
            exports.EgmNet_CloseConnectionChecked = (EgmNet_CloseConnectionCheckedDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_CloseConnectionChecked"), typeof(EgmNet_CloseConnectionCheckedDelegate));
            exports.EgmNet_GetLocalTimestamp = (EgmNet_GetLocalTimestampDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_GetLocalTimestamp"), typeof(EgmNet_GetLocalTimestampDelegate));
            exports.EgmNet_FlushMessagesOnConnection = (EgmNet_FlushMessagesOnConnectionDelegate)Marshal.GetDelegateForFunctionPointer(SteamSocketsPlatform.GetProcAddress(module, "EgmNet_FlushMessagesOnConnection"), typeof(EgmNet_FlushMessagesOnConnectionDelegate));

            // Reached only after all 28 fields have been assigned.
            return true;
        }
    }
}
