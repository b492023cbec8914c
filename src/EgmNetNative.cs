/*
 * Describes the managed side of a native networking bridge: result codes, size limits, request and
 * result structs, and a cdecl delegate type per native export. Most exports take a request struct
 * by ref and fill a result struct by ref, and both open with a uint structSize. After the probe,
 * most calls name their session by a ulong contextToken, and result structs carry that token back.
 * Every struct uses sequential layout with Pack = 8 and fixed inline arrays, so field order, types
 * and size constants must match the native declaration byte for byte.
 */
using System;
using System.Runtime.InteropServices;

namespace EtgMultiplayer
{
    internal enum EgmNetResult
    {
        /// <summary>
        /// Success is zero and every listed failure is negative, so a less-than-zero test catches
        /// all of them.
        /// </summary>
        EGMT_OK = 0,
        EGMT_ERR_INVALID_ARGUMENT = -1,
        EGMT_ERR_ABI_MISMATCH = -2,
        EGMT_ERR_STEAM_RUNTIME_MODULE_MISSING = -3,
        EGMT_ERR_STEAM_RUNTIME_NOT_INITIALIZED = -4,
        EGMT_ERR_STEAM_EXPORT_MISSING = -5,
        EGMT_ERR_INTERFACE_UNAVAILABLE = -6,
        EGMT_ERR_INTERNAL = -7,
        EGMT_ERR_NOT_IMPLEMENTED = -8,
        EGMT_ERR_UNSUPPORTED_ARCHITECTURE = -9,
        EGMT_ERR_BUFFER_TOO_SMALL = -10,
        EGMT_ERR_CONTEXT_ALREADY_OPEN = -11,
        EGMT_ERR_CONTEXT_NOT_OPEN = -12,
        EGMT_ERR_IDENTITY_MISMATCH = -13,
        EGMT_ERR_CONNECTION_MISMATCH = -14,
        EGMT_ERR_TOKEN_EXHAUSTED = -15,
        /// <summary>
        /// OK aliases EGMT_OK. With two names on 0, Enum.ToString may print either one.
        /// </summary>
        OK = EGMT_OK
    }

    internal enum EgmNetLaneSupport
    {
        /// <summary>
        /// Unknown is zero, so a default-initialized value reads as not yet known.
        /// </summary>
        EGMT_LANES_UNKNOWN = 0,
        EGMT_LANES_SUPPORTED = 1,
        EGMT_LANES_UNSUPPORTED = 2
    }

    internal static class EgmtConstants
    {
        internal const uint EGMT_ABI_VERSION = 5;
        /// <summary>
        /// The text and lane limits feed SizeConst on the inline arrays below, so changing one
        /// changes the marshalled size of every struct that embeds it.
        /// </summary>
        internal const int EGMT_MAX_PATH = 260;
        internal const int EGMT_MAX_TEXT = 512;
        internal const int EGMT_MAX_VERSION_TEXT = 24;
        internal const int EGMT_MAX_INTERFACE_TEXT = 32;
        internal const int EGMT_MAX_MODULE_NAME = 32;
        internal const int EGMT_MAX_SDK_ID = 64;
        internal const int EGMT_MAX_ARCH_TEXT = 16;
        internal const int EGMT_MAX_BUILD_STAMP = 24;
        internal const int EGMT_MAX_ABI_FIELDS = 64;
        internal const int EGMT_MAX_ABI_FIELD_NAME = 48;
        internal const int EGMT_MAX_EVENT_TEXT = 128;
        internal const int EGMT_MAX_LANES = 8;
        internal const int EGMT_EVENT_QUEUE_CAPACITY = 256;
        internal const int EGMT_MAX_SEND_ENTRIES = 64;
        internal const int EGMT_MAX_RECEIVE_SLOTS = 64;
    }

    /// <summary>
    /// Sixteen bytes with no padding: two uints, then the ulong game id at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetProbeInput
    {
        public uint structSize;
        public uint abiVersion;
        public ulong gameSteamId;
    }

    /// <summary>
    /// Twenty-two four-byte fields fill 88 bytes, so the ulongs start 8-aligned. With the inline
    /// arrays the struct marshals to 1472 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetProbeResult
    {
        public uint structSize;
        public int nativeResult;
        public uint abiVersion;
        public uint buildId;
        public int bridgeArch;
        public int processArch;
        public int steamRuntimeOwnedByGame;
        public int steamRuntimeModuleLoaded;
        public int steamRuntimeModuleInGameDir;
        public int steamRuntimeInitialized;
        public int callbackDeliveryMode;
        public int lanesSupported;
        public int failureStage;
        public int socketsInterfaceAcquired;
        public int utilsInterfaceAcquired;
        public int localIdentityAvailable;
        public int localIdentityIsSteamId;
        public int localIdentityMatchesGame;
        public int relayStatusQueried;
        public int relayAvailability;
        public int authenticationAvailability;
        /// <summary>
        /// Without reserved0, the 21 ints would end at offset 84 and socketsLocalSteamId would
        /// follow four bytes of implicit padding.
        /// </summary>
        public int reserved0;
        public ulong socketsLocalSteamId;
        public ulong gameLocalSteamId;
        public ulong gameSteamUserId;
        public ulong gameSteamPipeId;
        public ulong runtimeModuleSize;
        public ulong runtimeModuleTimestamp;
        /// <summary>
        /// ByValArray embeds 32 bytes inline rather than a pointer, and the marshaller copies the
        /// managed array in or out.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_INTERFACE_TEXT)]
        public byte[] socketsInterfaceRequested;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_INTERFACE_TEXT)]
        public byte[] socketsInterfaceAcquired_Text;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_INTERFACE_TEXT)]
        public byte[] utilsInterfaceRequested;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_INTERFACE_TEXT)]
        public byte[] utilsInterfaceAcquired_Text;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_SDK_ID)]
        public byte[] sdkHeaderId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_BUILD_STAMP)]
        public byte[] bridgeBuildStamp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_ARCH_TEXT)]
        public byte[] bridgeArchText;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_ARCH_TEXT)]
        public byte[] processArchText;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_MODULE_NAME)]
        public byte[] runtimeModuleName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_VERSION_TEXT)]
        public byte[] runtimeModuleVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_PATH)]
        public byte[] runtimeModulePath;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_PATH)]
        public byte[] gameExecutablePath;
        /// <summary>
        /// At 512 bytes detail is the largest inline array. Every Result struct here, and the
        /// message counters, end with this same field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_TEXT)]
        public byte[] detail;
    }

    /// <summary>
    /// Each delegate fixes one export as cdecl returning a plain int, which must be cast to compare
    /// with EgmNetResult members.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_GetAbiLayoutDelegate(ref EgmNetAbiLayout outLayout);

    /// <summary>
    /// Both structs go by ref, so native code gets pointers. For structs with inline arrays, the
    /// marshaller copies them in and back out around the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_ProbeCapabilitiesDelegate(
        ref EgmNetProbeInput inProbe,
        ref EgmNetProbeResult outResult);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_GetDtoLayoutDelegate(ref EgmNetDtoLayout outLayout);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_OpenContextDelegate(
        ref EgmNetContextConfig config,
        ref EgmNetContextInfo outInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_GetContextStatusDelegate(ref EgmNetContextStatus outStatus);

    /// <summary>
    /// Close calls take the token by value, and nothing is written back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_CloseContextDelegate(ulong contextToken);

    /// <summary>
    /// The event buffer is passed as one ref element with a separate maxEvents capacity, and
    /// outCount is passed by ref for the native side to fill.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_DrainEventsDelegate(
        ulong contextToken,
        ref EgmNetEvent outEvents,
        int maxEvents,
        ref int outCount);

    /// <summary>
    /// Relay and authentication availability come back through two ref ints instead of a result
    /// struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_InitRelayDelegate(
        ulong contextToken,
        ref int outRelayAvailability,
        ref int outAuthenticationAvailability);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_CreateSocketPairDelegate(
        ref EgmNetSocketPairRequest request,
        ref EgmNetSocketPairResult outResult);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_ConnectP2PDelegate(
        ref EgmNetConnectRequest request,
        ref EgmNetConnectResult outResult);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_CreateListenSocketP2PDelegate(
        ref EgmNetListenRequest request,
        ref EgmNetListenResult outResult);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_CloseListenSocketDelegate(
        ulong contextToken,
        uint listener);

    /// <summary>
    /// Poll group handles are uint, the same type as pollGroup in EgmNetReceiveRequest and the
    /// SetConnectionPollGroup argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_CreatePollGroupDelegate(
        ulong contextToken,
        ref uint outPollGroup);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_DestroyPollGroupDelegate(
        ulong contextToken,
        uint pollGroup);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_SetConnectionPollGroupDelegate(
        ulong contextToken,
        uint connection,
        uint pollGroup);

    /// <summary>
    /// enableLinger is an int flag, not a bool.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_CloseConnectionDelegate(
        ulong contextToken,
        uint connection,
        int endReason,
        int enableLinger);

    /// <summary>
    /// The only difference from CloseConnection is the extra expectedToken argument after the
    /// connection.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_CloseConnectionCheckedDelegate(
        ulong contextToken,
        uint connection,
        ulong expectedToken,
        int endReason,
        int enableLinger);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_AcceptConnectionDelegate(
        ref EgmNetAcceptRequest request,
        ref EgmNetAcceptResult outResult);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_AllocateConnectionTokenDelegate(
        ulong contextToken,
        ref ulong outToken);

    /// <summary>
    /// This export reports two results: its int return and outSdkResult by ref.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_FlushMessagesOnConnectionDelegate(
        ulong contextToken,
        uint connection,
        ulong expectedToken,
        ref int outSdkResult);

    /// <summary>
    /// expectedListenerTag is a long, the same type as listenerTag in EgmNetListenRequest.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_ClaimIncomingConnectionDelegate(
        ulong contextToken,
        uint connection,
        uint listener,
        long expectedListenerTag,
        ulong expectedSteamId,
        ref ulong outToken);

    /// <summary>
    /// Connection state, info and stats each fill their own struct by ref for one uint connection
    /// handle.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_GetConnectionStateDelegate(
        ulong contextToken,
        uint connection,
        ref EgmNetConnectionState outState);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_GetConnectionInfoDelegate(
        ulong contextToken,
        uint connection,
        ref EgmNetConnectionInfo outInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_GetConnectionStatsDelegate(
        ulong contextToken,
        uint connection,
        ref EgmNetConnectionStats outStats);

    /// <summary>
    /// outUsec is a long, the same type as timeReceivedUsec on received messages.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_GetLocalTimestampDelegate(
        ulong contextToken,
        ref long outUsec);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_SendMessagesDelegate(
        ref EgmNetSendRequest request,
        ref EgmNetSendResult outResult);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_ReceiveMessagesDelegate(
        ref EgmNetReceiveRequest request,
        ref EgmNetReceiveResult outResult);

    /// <summary>
    /// This export and GetContextStatus take no context token, only the output struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int EgmNet_GetMessageCountersDelegate(
        ref EgmNetMessageCounters outCounters);

    /// <summary>
    /// Marshals to 104 bytes: a 16-byte header, four ints, two longs, eight lane priorities and
    /// eight lane weights inline, then two reserved ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetSocketPairRequest
    {
        public uint structSize;
        public uint abiVersion;
        public ulong contextToken;
        public int useNetworkLoopback;
        public int laneCount;
        public int reserved0;
        public int reserved1;
        public long userData1;
        public long userData2;
        /// <summary>
        /// Both lane arrays are fixed at EGMT_MAX_LANES entries, eight, whatever laneCount holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_LANES)]
        public int[] lanePriorities;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_LANES)]
        public ushort[] laneWeights;
        public int reserved2;
        public int reserved3;
    }

    /// <summary>
    /// Forty-eight bytes of fields, including two connection handles, precede the 512-byte detail
    /// array, for 560 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetSocketPairResult
    {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public uint connection1;
        public uint connection2;
        public int useNetworkLoopback;
        public int lanesConfigured;
        public int lanesRequested;
        public int userDataApplied;
        public int failureStage;
        public int lanesResult;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_TEXT)]
        public byte[] detail;
    }

    /// <summary>
    /// The three ints after the 16-byte header end at offset 28, so listenerTag aligns to 32 behind
    /// four bytes of implicit padding. The struct is 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetListenRequest
    {
        public uint structSize;
        public uint abiVersion;
        public ulong contextToken;
        public int virtualPort;
        public int minBytesPerSecond;
        public int maxBytesPerSecond;
        public long listenerTag;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetListenResult
    {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public uint listener;
        public int virtualPort;
        public int userDataApplied;
        public int failureStage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_TEXT)]
        public byte[] detail;
    }

    /// <summary>
    /// It has no structSize or abiVersion header, unlike the other request structs here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetLaneConfigRequest
    {
        public int laneCount;
        public int pollGroup;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_LANES)]
        public int[] lanePriorities;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_LANES)]
        public ushort[] laneWeights;
    }

    /// <summary>
    /// reserved0 fills offset 12, so the data pointer starts at 16. The entry is 40 bytes whether
    /// IntPtr is four or eight bytes wide.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetSendEntry
    {
        public uint connection;
        public int lane;
        public int flags;
        public int reserved0;
        /// <summary>
        /// The garbage collector does not track an IntPtr, so the buffer behind data must be pinned
        /// or natively allocated while it is in use.
        /// </summary>
        public IntPtr data;
        public int size;
        public int reserved1;
        public long tag;
    }

    /// <summary>
    /// entries is a raw pointer with entryCount beside it, and the marshaller does not copy what it
    /// points to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetSendRequest
    {
        public uint structSize;
        public uint abiVersion;
        public ulong contextToken;
        public IntPtr entries;
        public int entryCount;
        public int deleteFailedMessages;
        public int allocateMode;
        public int reserved0;
    }

    /// <summary>
    /// Eight int counters follow the header. entries and entriesCapacity are a raw pointer and a
    /// count that the marshaller leaves untouched.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetSendResult
    {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public int entriesOffered;
        public int entriesAllocated;
        public int entriesQueued;
        public int entriesFailed;
        public int entriesNotAttempted;
        public int ownedByRuntime;
        public int keptBack;
        public int releasedByBridge;
        public IntPtr entries;
        public int entriesCapacity;
        public int reserved0;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_TEXT)]
        public byte[] detail;
    }

    /// <summary>
    /// tag has the same long type as EgmNetSendEntry.tag. The record is 48 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetSendResultEntry
    {
        public uint structSize;
        public int reserved0;
        public long tag;
        public long messageNumberOrResult;
        public int allocated;
        public int attempted;
        public int queued;
        public int keptBack;
        public int releasedByBridge;
        public int reserved1;
    }

    /// <summary>
    /// Both a connection and a pollGroup are named. messages is a raw pointer with slotCount beside
    /// it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetReceiveRequest
    {
        public uint structSize;
        public uint abiVersion;
        public ulong contextToken;
        public uint connection;
        public uint pollGroup;
        public IntPtr messages;
        public int slotCount;
        public int reserved0;
    }

    /// <summary>
    /// 552 bytes: the 16-byte header, six int counters and the detail array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetReceiveResult
    {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public int slotsOffered;
        public int messagesReceived;
        public int messagesReleased;
        public int bytesCopied;
        public int truncatedCount;
        public int bytesTruncated;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_TEXT)]
        public byte[] detail;
    }

    /// <summary>
    /// 88 bytes with either pointer width, and reserved0 keeps data at offset 72.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetReceivedMessage
    {
        public uint structSize;
        public uint connection;
        public int lane;
        public int flags;
        public long messageNumber;
        public long connectionUserData;
        public long timeReceivedUsec;
        public long size;
        public int capacity;
        public int copied;
        public int truncated;
        public int reserved0;
        public IntPtr data;
        public int reserved1;
        public int reserved2;
    }

    /// <summary>
    /// Sixteen bytes of ints, 25 ulong counters and the detail array make 728 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetMessageCounters
    {
        public uint structSize;
        public int nativeResult;
        public int contextOpen;
        public int reserved0;
        public ulong messagesAllocated;
        public ulong messagesHandedToRuntime;
        public ulong messagesKeptBack;
        public ulong messagesReleasedByBridge;
        public ulong messagesNotAttempted;
        public ulong sendBatches;
        public ulong receiveCalls;
        public ulong messagesReceived;
        public ulong messagesReleasedAfterReceive;
        public ulong bytesReceived;
        public ulong bytesTruncated;
        public ulong freeCallbacksObserved;
        public ulong doubleFreeDetected;
        public ulong foreignFreeCallbacks;
        public ulong liveBuffers;
        public ulong pollGroupsCreated;
        public ulong pollGroupsDestroyed;
        public ulong liveConnections;
        public ulong livePollGroups;
        public ulong connectionsClosedByContext;
        public ulong pollGroupsClosedByContext;
        public ulong listenSocketsCreated;
        public ulong listenSocketsDestroyed;
        public ulong liveListenSockets;
        public ulong listenSocketsClosedByContext;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = EgmtConstants.EGMT_MAX_TEXT)]
        public byte[] detail;
    }
}
