/*
 * Loads a native bridge DLL and binds its exports, refusing the load unless a sidecar stamp file
 * matches the DLL's size, SHA-256 and build id. TryLoad runs the checks in a fixed order: path and
 * directory, stamp, file hash, PE machine type, LoadLibraryEx, loaded-path identity, export
 * resolution, ABI layout, then every catalogued DTO layout. Only after all of these pass does a
 * game load pin the module. The resulting instance owns the library handle and wraps the probe,
 * context and relay exports. SteamSocketsBuildStamp parses the key=value stamp file that drives
 * the early checks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>
    /// Loads the native protocol sidecar only after its build stamp checks out against the bytes and
    /// file shape the runtime actually found. The bridge's ABI layout and DTO layouts are then read
    /// back and cross-checked against the managed declarations. Any single mismatch is a hard failure.
    /// </summary>
    internal sealed class SteamSocketsNative : IDisposable
    {
        /// <summary>
        /// Module file name, exposed internally so callers can build the bridge path.
        /// </summary>
        internal const string ModuleFileName = "etgm_steamnet_bridge.dll";

        /// <summary>
        /// The stamp is looked up by appending this to the full bridge path, e.g.
        /// "...\etgm_steamnet_bridge.dll.build.txt".
        /// </summary>
        private const string StampSuffix = ".build.txt";

        /// <summary>
        /// Character capacity of the buffer that ModulePathOf hands to GetModuleFileName.
        /// </summary>
        private const int ModulePathCapacity = 512;

        /// <summary>
        /// ABI version this managed build speaks. The bridge's reported layout, the stamp, and
        /// every probe and context config sent to the bridge must all carry this value.
        /// </summary>
        private const uint AbiVersion = 5;

        /// <summary>
        /// Library handle owned by this instance. Dispose zeroes it, and IsLoaded reads it.
        /// </summary>
        private IntPtr module;
        private bool disposed;

        /// <summary>
        /// Private so that the only way to obtain an instance is through TryLoad, after its checks
        /// have passed.
        /// </summary>
        private SteamSocketsNative(IntPtr module, string modulePath, uint buildId, string sdkHeaderId, EgmNetExports exports)
        {
            this.module = module;
            ModulePath = modulePath;
            BuildId = buildId;
            SdkHeaderId = sdkHeaderId;
            Exports = exports;
        }

        internal string ModulePath { get; private set; }
        internal uint BuildId { get; private set; }
        internal string SdkHeaderId { get; private set; }
        internal EgmNetExports Exports { get; private set; }
        internal bool IsLoaded { get { return module != IntPtr.Zero; } }

        /// <summary>
        /// Returns true only with a fully verified instance. On false, value is null, failure names
        /// the failed step and error holds a readable reason. A gameBuild of 0 skips the
        /// expected-build comparison, the x64 requirement and pinning.
        /// </summary>
        internal static bool TryLoad(string bridgePath, string trustedRoot, out SteamSocketsNative value, out SteamSocketsNativeFailure failure, out string error, uint gameBuild = 0)
        {
            value = null;
            failure = SteamSocketsNativeFailure.None;
            error = null;

            if (string.IsNullOrEmpty(bridgePath) || string.IsNullOrEmpty(trustedRoot))
            {
                failure = SteamSocketsNativeFailure.PathEmpty;
                error = "bridge path and trusted root are both required";
                return false;
            }

            string fullBridgePath;
            try
            {
                // GetFullPath turns a relative path into an absolute one so that later checks, the
                // stamp path and the identity comparison all use the same form. A malformed path
                // throws here and is reported under PathEmpty.
                fullBridgePath = Path.GetFullPath(bridgePath);
            }
            catch (Exception pathException)
            {
                failure = SteamSocketsNativeFailure.PathEmpty;
                error = "bridge path is not a valid path: " + pathException.Message;
                return false;
            }

            // Runs before any file access, so a bridge that fails this check is never even hashed.
            if (!SteamSocketsPlatform.SameDirectory(fullBridgePath, trustedRoot))
            {
                failure = SteamSocketsNativeFailure.ModuleUntrusted;
                error = "bridge is outside the trusted root: " + fullBridgePath;
                return false;
            }

            if (!File.Exists(fullBridgePath))
            {
                failure = SteamSocketsNativeFailure.ModuleMissing;
                error = "bridge module not found: " + fullBridgePath;
                return false;
            }

            // The stamp must sit beside the DLL under the same name plus ".build.txt". A missing
            // stamp is a hard failure, not a skipped check.
            string stampPath = fullBridgePath + StampSuffix;
            if (!File.Exists(stampPath))
            {
                failure = SteamSocketsNativeFailure.StampMissing;
                error = "build stamp not found (refusing to load an unverifiable bridge): " + stampPath;
                return false;
            }

            SteamSocketsBuildStamp stamp;
            // TryRead sets error itself on failure, so only the failure kind is set here.
            if (!SteamSocketsBuildStamp.TryRead(stampPath, out stamp, out error))
            {
                failure = SteamSocketsNativeFailure.StampInvalid;
                return false;
            }

            // Compares the caller's expected build with the stamp's claim. The bridge's own
            // reported id is checked against the stamp later, once the module is loaded.
            if (gameBuild != 0 && stamp.buildId != gameBuild)
            {
                failure = SteamSocketsNativeFailure.BuildIdMismatch;
                error = string.Format("this plugin requires bridge build {0}, found {1}", gameBuild, stamp.buildId);
                return false;
            }

            // Authenticate the on-disk contents before loading them for the real runtime.
            long onDiskBytes;
            string onDiskSha256;
            FileInfo moduleInfo;
            try
            {
                // The size and the hash are both read from the same path that LoadLibraryEx
                // receives below. A read failure is reported as StampMismatch because the file
                // cannot be proven to match.
                moduleInfo = new FileInfo(fullBridgePath);
                onDiskBytes = moduleInfo.Length;
                onDiskSha256 = ComputeSha256(fullBridgePath);
            }
            catch (Exception readException)
            {
                failure = SteamSocketsNativeFailure.StampMismatch;
                error = "bridge file could not be read: " + readException.Message;
                return false;
            }

            // ComputeSha256 produces lowercase hex, so the comparison ignores case and the stamp
            // may store the hash in either case. A size mismatch fails even when the hash strings
            // match.
            if (stamp.moduleBytes != onDiskBytes
                || !string.Equals(stamp.moduleSha256, onDiskSha256, StringComparison.OrdinalIgnoreCase))
            {
                failure = SteamSocketsNativeFailure.StampMismatch;
                error = string.Format(
                    "bridge does not match its stamp: file {0} bytes sha256 {1}, stamp {2} bytes sha256 {3}",
                    onDiskBytes, onDiskSha256, stamp.moduleBytes, stamp.moduleSha256);
                return false;
            }

            // A return of 0 from ReadFileMachine is treated as "not a PE image" before any
            // architecture comparison is made.
            ushort fileMachine = SteamSocketsPlatform.ReadFileMachine(fullBridgePath);
            ushort processMachine = SteamSocketsPlatform.ReadProcessMachine();
            if (fileMachine == 0)
            {
                // Reported as ModuleLoadFailed even though nothing has been loaded yet.
                failure = SteamSocketsNativeFailure.ModuleLoadFailed;
                error = "bridge is not a readable PE image: " + fullBridgePath;
                return false;
            }

            // 0x8664 is IMAGE_FILE_MACHINE_AMD64.
            if (fileMachine != processMachine || (gameBuild != 0 && fileMachine != 0x8664))
            {
                // Any game load must be x64 as well as match the process. A tool load (gameBuild
                // 0) only needs the DLL to match the process.
                failure = SteamSocketsNativeFailure.ArchitectureMismatch;
                error = string.Format(
                    "bridge is {0}, this process is {1}{2}",
                    SteamSocketsPlatform.DescribeMachine(fileMachine),
                    SteamSocketsPlatform.DescribeMachine(processMachine),
                    gameBuild != 0 ? "; game Sockets requires x64" : "");
                return false;
            }

            // LOAD_LIBRARY_SEARCH_SYSTEM32 | LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR.
            // Resolving imports from the bridge's own directory and the system
            // directory removes the loader's legacy working-directory search
            // step, so a stray Steamworks API DLL in the game working directory
            // cannot shadow the one beside the bridge.
            IntPtr loaded = SteamSocketsPlatform.LoadLibraryEx(fullBridgePath, IntPtr.Zero, 0x00000800 | 0x00000100);
            // GetLastWin32Error is read right after the failed call so the error code still
            // belongs to LoadLibraryEx.
            if (loaded == IntPtr.Zero)
            {
                failure = SteamSocketsNativeFailure.ModuleLoadFailed;
                error = "LoadLibraryEx failed with win32 error " + Marshal.GetLastWin32Error();
                return false;
            }

            // From here on, the finally block frees the handle on every path that does not hand it
            // to a returned instance.
            try
            {
                // Confirms that the handle belongs to the exact file that was hashed. A
                // GetModuleFileName failure yields null, and a path longer than the buffer comes
                // back shortened, so both cases fail this comparison.
                string loadedPath = ModulePathOf(loaded);
                if (loadedPath == null || !string.Equals(loadedPath, fullBridgePath, StringComparison.OrdinalIgnoreCase))
                {
                    failure = SteamSocketsNativeFailure.ModuleIdentityMismatch;
                    error = "loaded module path differs from the requested path: " + (loadedPath == null ? "<unreadable>" : loadedPath);
                    return false;
                }

                // TryResolve sets error on failure, and the finally block releases the module.
                if (!EgmNetExports.TryResolve(loaded, out EgmNetExports exports, out error))
                {
                    failure = SteamSocketsNativeFailure.ExportMissing;
                    return false;
                }

                // Bind ABI identity before the first allocation/marshal of a managed structure.
                EgmNetAbiLayout layoutBeforeBind = new EgmNetAbiLayout
                {
                    structSize = (uint)Marshal.SizeOf(typeof(EgmNetAbiLayout))
                };
                // structSize carries the managed size of the layout struct into the call. Any
                // result other than OK stops the load before the layout's fields are trusted.
                int pinningBeforeBind = exports.EgmNet_GetAbiLayout(ref layoutBeforeBind);
                if (pinningBeforeBind != (int)EgmNetResult.OK)
                {
                    failure = SteamSocketsNativeFailure.NativeFailure;
                    error = "EgmNet_GetAbiLayout returned " + DescribeResult(pinningBeforeBind);
                    return false;
                }

                // Runs before the build-id comparison, so a layout whose ABI version or sizes
                // disagree is reported as AbiMismatch even if its build id would also differ.
                string bindMismatch = DescribeAbiMismatch(ref layoutBeforeBind, stamp);
                if (bindMismatch != null)
                {
                    failure = SteamSocketsNativeFailure.AbiMismatch;
                    error = bindMismatch;
                    return false;
                }

                // Ties the running binary to the stamp: the stamp already matched the file bytes,
                // and now the bridge's self-reported id must match the stamp.
                if (layoutBeforeBind.buildId != stamp.buildId)
                {
                    failure = SteamSocketsNativeFailure.BuildIdMismatch;
                    error = string.Format("bridge reports build id {0} but the stamp says {1}", layoutBeforeBind.buildId, stamp.buildId);
                    return false;
                }

                // Built before DTO verification because VerifyDtoLayouts calls the exports through
                // the instance. If verification fails, the instance is dropped and its handle is
                // freed by the finally block, not by Dispose.
                SteamSocketsNative candidate = new SteamSocketsNative(
                    loaded, fullBridgePath, layoutBeforeBind.buildId, stamp.sdkHeaderId, exports);

                if (!candidate.VerifyDtoLayouts(out error))
                {
                    failure = SteamSocketsNativeFailure.DtoMismatch;
                    return false;
                }

                // Only a real game load pins the module permanently: there is
                // no managed wrapper around the export delegates to clear on
                // unload, so the underlying module must be prevented from ever
                // leaving memory (GET_MODULE_HANDLE_EX_FLAG_PIN |
                // GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS). A parameterless
                // TryLoad (tools, tests) keeps an ordinary refcounted handle so
                // nothing is left loaded behind the caller's back. Pin failure
                // is a hard stop: without it the module could be unloaded out
                // from under the new delegates.
                if (gameBuild != 0)
                {
                    // pinnedHandle is not kept. The pin keeps the module resident even after
                    // Dispose later calls FreeLibrary on the original handle.
                    if (!SteamSocketsPlatform.GetModuleHandleEx(
                            0x00000001u | 0x00000004u, loaded, out IntPtr pinnedHandle))
                    {
                        failure = SteamSocketsNativeFailure.ModuleLoadFailed;
                        error = "GetModuleHandleExW(PIN) failed with win32 error " + Marshal.GetLastWin32Error();
                        return false;
                    }
                }

                // Setting value with failure still None is the one state the finally block treats
                // as success, so it leaves the handle open.
                value = candidate;
                return true;
            }
            catch (Exception exception)
            {
                // Catches exceptions from the export calls and marshalling. Because failure is set
                // here, the finally block frees the module.
                failure = SteamSocketsNativeFailure.NativeFailure;
                error = "unexpected failure while binding the bridge: " + exception.GetType().Name + ": " + exception.Message;
                return false;
            }
            finally
            {
                // Also covers the early returns inside the try block, since each of them sets
                // failure first.
                if (failure != SteamSocketsNativeFailure.None || value == null)
                {
                    SteamSocketsPlatform.FreeLibrary(loaded);
                }
            }
        }

        /// <summary>
        /// Returns null when everything agrees, or a message for the first difference in this
        /// order: bridge ABI version, pointer size, probe input size, probe result size, stamp ABI
        /// version. For example, a 32-bit bridge in a 64-bit process reports pointerSize 4 against
        /// IntPtr.Size 8.
        /// </summary>
        private static string DescribeAbiMismatch(ref EgmNetAbiLayout layout, SteamSocketsBuildStamp stamp)
        {
            if (layout.abiVersion != AbiVersion)
            {
                return string.Format("bridge ABI version is {0}, this build expects {1}", layout.abiVersion, AbiVersion);
            }

            if (layout.pointerSize != IntPtr.Size)
            {
                return string.Format("bridge pointer size is {0}, this process uses {1}", layout.pointerSize, IntPtr.Size);
            }

            // Marshal.SizeOf gives the unmanaged size implied by the struct's layout attributes,
            // which is the size the bridge sees across the call.
            int managedProbeInputSize = Marshal.SizeOf(typeof(EgmNetProbeInput));
            if (layout.probeInputSize != managedProbeInputSize)
            {
                return string.Format("bridge reports EgmNetProbeInput size {0}, managed declaration is {1}", layout.probeInputSize, managedProbeInputSize);
            }

            int managedProbeResultSize = Marshal.SizeOf(typeof(EgmNetProbeResult));
            if (layout.probeResultSize != managedProbeResultSize)
            {
                return string.Format("bridge reports EgmNetProbeResult size {0}, managed declaration is {1}", layout.probeResultSize, managedProbeResultSize);
            }

            // Checked last, so a bridge-side mismatch is reported ahead of a stamp-side one when
            // both are present.
            if (stamp.abiVersion != AbiVersion)
            {
                return string.Format("stamp ABI version is {0}, this build expects {1}", stamp.abiVersion, AbiVersion);
            }

            return null;
        }

        /// <summary>
        /// Cross-checks every DTO the bridge declares against the managed layout
        /// derived from this plugin's own [StructLayout] declarations. The bridge
        /// declares ids; the managed side declares shapes; this is where the one
        /// pairing could silently drift, so it is checked on every load. Runtime
        /// reads stop at the first mismatch and name the DTO and field involved.
        /// </summary>
        internal bool VerifyDtoLayouts(out string detail)
        {
            // Stops at the first failing entry and returns that entry's detail. An empty catalog
            // passes.
            detail = null;
            for (int index = 0; index < EgmNetDtoCatalog.Entries.Length; index++)
            {
                EgmNetDtoCatalog.Entry entry = EgmNetDtoCatalog.Entries[index];
                if (!VerifyDtoLayout(entry.id, entry.type, out detail))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the bridge for one DTO's layout by id, then compares the total size, the field
        /// count, and each field's name, size and offset. Fields are paired by position in the
        /// order GetFields returns them.
        /// </summary>
        internal bool VerifyDtoLayout(uint dtoId, Type type, out string detail)
        {
            detail = null;
            // dtoId selects which layout the bridge fills in; structSize carries the size of the
            // managed request struct.
            EgmNetDtoLayout bridge = new EgmNetDtoLayout
            {
                structSize = (uint)Marshal.SizeOf(typeof(EgmNetDtoLayout)),
                dtoId = dtoId
            };

            int pinning = Exports.EgmNet_GetDtoLayout(ref bridge);
            if (pinning != (int)EgmNetResult.OK)
            {
                detail = string.Format("dto {0} ({1}): EgmNet_GetDtoLayout returned {2}", dtoId, type.Name, DescribeResult(pinning));
                return false;
            }

            int managedSize = Marshal.SizeOf(type);
            if (bridge.dtoSize != managedSize)
            {
                detail = string.Format("dto {0} ({1}): bridge size {2}, managed size {3}", dtoId, type.Name, bridge.dtoSize, managedSize);
                return false;
            }

            // Public instance fields only: a DTO is always a flat sequential struct.
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            // A count mismatch is caught before the loop, so the loop never pairs a managed field
            // with a bridge field that does not exist.
            if (bridge.fieldCount != fields.Length)
            {
                detail = string.Format("dto {0} ({1}): bridge has {2} fields, managed declaration has {3}", dtoId, type.Name, bridge.fieldCount, fields.Length);
                return false;
            }

            for (int index = 0; index < fields.Length; index++)
            {
                EgmNetAbiField bridgeField = bridge.fields[index];
                // The bridge's field name arrives as a native buffer, and
                // SteamSocketsNativeText.Read converts it for an ordinal, case-sensitive
                // comparison.
                string bridgeName = SteamSocketsNativeText.Read(bridgeField.name);
                if (!string.Equals(bridgeName, fields[index].Name, StringComparison.Ordinal))
                {
                    detail = string.Format("dto {0} ({1}): field {2} is named '{3}' in the bridge and '{4}' in managed code", dtoId, type.Name, index, bridgeName, fields[index].Name);
                    return false;
                }

                // Arrays are sized through MarshalAs SizeConst rather than Marshal.SizeOf, so
                // inline buffers compare correctly.
                int managedFieldSize = ManagedFieldSize(fields[index]);
                if (bridgeField.size != managedFieldSize)
                {
                    detail = string.Format("dto {0} ({1}): field {2} '.{3}' is {4} bytes in the bridge and {5} in managed code", dtoId, type.Name, index, bridgeName, bridgeField.size, managedFieldSize);
                    return false;
                }

                // Offsets are checked last, so two fields that have merely been swapped fail on
                // their names first.
                int managedOffset = (int)Marshal.OffsetOf(type, fields[index].Name);
                if (bridgeField.offset != managedOffset)
                {
                    detail = string.Format("dto {0} ({1}): field {2} '.{3}' sits at offset {4} in the bridge and {5} in managed code", dtoId, type.Name, index, bridgeName, bridgeField.offset, managedOffset);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Size of a declared field. For an inline array the element count comes
        /// from MarshalAs SizeConst, times the element size.
        /// </summary>
        private static int ManagedFieldSize(FieldInfo field)
        {
            // Non-array fields use the marshalled size directly. For example, a uint field gives 4
            // and a ulong field gives 8.
            Type fieldType = field.FieldType;
            if (!fieldType.IsArray)
            {
                return Marshal.SizeOf(fieldType);
            }

            // Without a MarshalAs attribute the count stays 1. For an int[] field with SizeConst 4
            // the result is 4 × 4 = 16, and for a byte[] field with SizeConst 32 it is 32 × 1 =
            // 32.
            int elementCount = 1;
            object[] attributes = field.GetCustomAttributes(typeof(MarshalAsAttribute), false);
            if (attributes.Length > 0)
            {
                elementCount = ((MarshalAsAttribute)attributes[0]).SizeConst;
            }

            return elementCount * Marshal.SizeOf(fieldType.GetElementType());
        }

        /// <summary>
        /// The bridge's return code is passed through unchanged. result is always assigned, with
        /// its structSize set, even if the call fails.
        /// </summary>
        internal int ProbeCapabilities(ulong gameSteamId, out EgmNetProbeResult result)
        {
            // Sends the managed struct size and AbiVersion with the request, matching what the ABI
            // layout check already confirmed.
            EgmNetProbeInput input = new EgmNetProbeInput
            {
                structSize = (uint)Marshal.SizeOf(typeof(EgmNetProbeInput)),
                abiVersion = AbiVersion,
                gameSteamId = gameSteamId
            };

            result = new EgmNetProbeResult
            {
                structSize = (uint)Marshal.SizeOf(typeof(EgmNetProbeResult))
            };

            return Exports.EgmNet_ProbeCapabilities(ref input, ref result);
        }

        /// <summary>
        /// As with probing, info is pre-sized before the call and the raw result code is returned
        /// for the caller to interpret, for example through DescribeResult.
        /// </summary>
        internal int OpenContext(ulong expectedSteamId, out EgmNetContextInfo info)
        {
            EgmNetContextConfig config = new EgmNetContextConfig
            {
                structSize = (uint)Marshal.SizeOf(typeof(EgmNetContextConfig)),
                abiVersion = AbiVersion,
                expectedSteamId = expectedSteamId
            };

            info = new EgmNetContextInfo
            {
                structSize = (uint)Marshal.SizeOf(typeof(EgmNetContextInfo))
            };

            return Exports.EgmNet_OpenContext(ref config, ref info);
        }

        /// <summary>
        /// contextToken is passed straight to the bridge; no local record of open contexts is kept.
        /// </summary>
        internal int CloseContext(ulong contextToken)
        {
            return Exports.EgmNet_CloseContext(contextToken);
        }

        /// <summary>
        /// Binds one export that newer bridge builds may add. A null result means
        /// this build simply does not have it; the caller must take its
        /// compatibility path rather than treat this as a failure.
        /// </summary>
        internal T OptionalExport<T>(string name) where T : class
        {
            // The symbol is looked up in the instance's own module on every call, with no caching.
            // After Dispose, module is zero and the lookup is made with a zero handle.
            IntPtr procedure = SteamSocketsPlatform.GetProcAddress(module, name);
            if (procedure == IntPtr.Zero)
            {
                return null;
            }

            return (T)(object)Marshal.GetDelegateForFunctionPointer(procedure, typeof(T));
        }

        /// <summary>
        /// Best-effort relay-bind acceleration for bridge builds that ship the optional
        /// EgmNet_WarmRelayAccess export. On a build without the export this reports
        /// EGMT_ERR_NATIVE_FAILURE (-5).
        /// </summary>
        internal int WarmRelayAccess()
        {
            // Looked up again on each call. The delegate type is declared Cdecl, which fixes the
            // calling convention assumed for the export.
            WarmRelayAccessDelegate warm = OptionalExport<WarmRelayAccessDelegate>("EgmNet_WarmRelayAccess");
            if (warm != null)
            {
                return warm();
            }

            // The same code the summary names for builds without the export, so callers get a
            // single failure value either way.
            return -5;
        }

        internal int InitRelay(ulong contextToken, out int relayAvailability, out int authenticationAvailability)
        {
            // Locals start at 0 and are passed by ref. Both out values are assigned whatever the
            // result code is, so callers must check the result before trusting them.
            int relay = 0;
            int auth = 0;
            int result = Exports.EgmNet_InitRelay(contextToken, ref relay, ref auth);
            relayAvailability = relay;
            authenticationAvailability = auth;
            return result;
        }

        internal static string DescribeResult(int result)
        {
            // Values not defined in EgmNetResult are labelled EGMT_ERR_UNKNOWN but keep their
            // number, e.g. 42 becomes "EGMT_ERR_UNKNOWN(42)".
            bool known = Enum.IsDefined(typeof(EgmNetResult), result);
            string name = known ? ((EgmNetResult)result).ToString() : "EGMT_ERR_UNKNOWN";
            return name + "(" + result + ")";
        }

        private static string ModulePathOf(IntPtr handle)
        {
            // The buffer's capacity is passed as the character limit, so GetModuleFileName cannot
            // write past it.
            StringBuilder path = new StringBuilder(ModulePathCapacity);
            uint copied = SteamSocketsPlatform.GetModuleFileName(handle, path, (uint)path.Capacity);
            // A return of 0 means the call failed, and is reported as null instead of an empty
            // string.
            return copied == 0 ? null : path.ToString();
        }

        private static string ComputeSha256(string path)
        {
            // FileShare.ReadWrite lets the hash be taken while other handles to the file are open.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                // The whole stream is hashed, and each of the 32 hash bytes becomes two lowercase
                // hex digits, giving 64 characters.
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                for (int index = 0; index < hash.Length; index++)
                {
                    hex.Append(hash[index].ToString("x2"));
                }
                return hex.ToString();
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing, so FreeLibrary runs at most once per instance.
            if (disposed)
            {
                return;
            }

            disposed = true;
            IntPtr handle = module;
            // The field is cleared before the handle is freed, so IsLoaded turns false and
            // OptionalExport gets a zero handle afterwards. Exports is left as it is.
            module = IntPtr.Zero;
            if (handle != IntPtr.Zero)
            {
                SteamSocketsPlatform.FreeLibrary(handle);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int WarmRelayAccessDelegate();
    }

    /// <summary>
    /// Values parsed from the stamp file. TryRead requires buildId, abiVersion, moduleBytes and
    /// moduleSha256; sdkHeaderId may stay null.
    /// </summary>
    internal struct SteamSocketsBuildStamp
    {
        internal uint buildId;
        internal uint abiVersion;
        internal long moduleBytes;
        internal string moduleSha256;
        internal string sdkHeaderId;

        /// <summary>
        /// Reads "key = value" lines. Blank lines, lines starting with '#', and lines with no '='
        /// or a leading '=' are skipped. Unknown keys are ignored, and a repeated key overwrites
        /// the earlier value.
        /// </summary>
        internal static bool TryRead(string path, out SteamSocketsBuildStamp stamp, out string error)
        {
            stamp = default(SteamSocketsBuildStamp);
            error = null;

            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception readException)
            {
                error = "build stamp could not be read: " + readException.Message;
                return false;
            }

            for (int index = 0; index < lines.Length; index++)
            {
                // Trimming first means an indented "#" line still counts as a comment.
                string line = lines[index].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                // Splits at the first '=', so the value may itself contain '='. For example,
                // "buildId = 17" gives key "buildId" and value "17".
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();

                if (string.Equals(key, "buildId", StringComparison.Ordinal))
                {
                    // A value that does not parse, such as "-1" or "abc", fails the whole read
                    // rather than leaving the field at 0.
                    if (!uint.TryParse(value, out stamp.buildId))
                    {
                        error = "stamp buildId is not a number: " + value;
                        return false;
                    }
                }
                else if (string.Equals(key, "abiVersion", StringComparison.Ordinal))
                {
                    if (!uint.TryParse(value, out stamp.abiVersion))
                    {
                        error = "stamp abiVersion is not a number: " + value;
                        return false;
                    }
                }
                else if (string.Equals(key, "moduleBytes", StringComparison.Ordinal))
                {
                    if (!long.TryParse(value, out stamp.moduleBytes))
                    {
                        error = "stamp moduleBytes is not a number: " + value;
                        return false;
                    }
                }
                else if (string.Equals(key, "moduleSha256", StringComparison.Ordinal))
                {
                    // Stored without any format check. Size and content are only compared later,
                    // in TryLoad.
                    stamp.moduleSha256 = value;
                }
                else if (string.Equals(key, "sdkHeaderId", StringComparison.Ordinal))
                {
                    stamp.sdkHeaderId = value;
                }
            }

            // Zero and empty values count as missing, so a stamp lacking any one of these four
            // keys is rejected even if every line it does have parsed.
            if (stamp.buildId == 0 || stamp.abiVersion == 0 || stamp.moduleBytes <= 0 || string.IsNullOrEmpty(stamp.moduleSha256))
            {
                error = "build stamp is incomplete: " + path;
                return false;
            }

            return true;
        }
    }
}
