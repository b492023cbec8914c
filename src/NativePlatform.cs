/*
 * Provides Windows helpers for working with native modules: kernel32 imports for loading, locating
 * and freeing modules and resolving exports, and a reader that takes the machine type from a
 * file's PE header. It also checks the running process's own machine type and decodes
 * NUL-terminated UTF-8 text held in fixed byte arrays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EtgMultiplayer
{
    internal static class SteamSocketsPlatform
    {
        /// <summary>
        /// Flag values for LoadLibraryEx that limit the search to the loaded DLL's own directory
        /// and System32. The two GetModuleHandle constants are flags for GetModuleHandleEx.
        /// </summary>
        internal const int LoadLibrarySearchDllLoadDir = 256;
        internal const int LoadLibrarySearchSystem32 = 2048;
        internal const uint GetModuleHandlePin = 1u;
        internal const uint GetModuleHandleFromAddress = 4u;
        private const ushort MachineI386 = 332;
        internal const ushort MachineAmd64 = 34404;
        private const ushort MachineArm64 = 43620;

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, int flags);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint GetModuleFileName(IntPtr module, StringBuilder fileName, uint size);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr GetModuleHandleW(string fileName);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleExW", SetLastError = true, ExactSpelling = true)]
        internal static extern bool GetModuleHandleEx(uint flags, IntPtr address, out IntPtr module);

        /// <summary>
        /// Export names are passed as ANSI because GetProcAddress has no wide-character form.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// Returns the Machine field of a PE file, or 0 when the first 1024 bytes are too short or
        /// lack the MZ or PE signatures. The header offset at 0x3C must point inside what was read,
        /// with room for the four-byte signature and the two-byte field. For example, an offset of
        /// 0x80 reads the machine from bytes 0x84 and 0x85. A missing file throws from FileStream.
        /// </summary>
        internal static ushort ReadFileMachine(string path)
        {
            byte[] buffer = new byte[1024];
            int count;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                count = stream.Read(buffer, 0, buffer.Length);
            }

            if (count < 64) return 0;
            if (buffer[0] != 0x4D || buffer[1] != 0x5A) return 0;
            int offset = BitConverter.ToInt32(buffer, 0x3C);
            if (offset <= 0 || offset + 6 > count) return 0;
            if (buffer[offset] != 0x50 || buffer[offset + 1] != 0x45 || buffer[offset + 2] != 0 || buffer[offset + 3] != 0) return 0;
            return BitConverter.ToUInt16(buffer, offset + 4);
        }

        /// <summary>
        /// Reads the machine type of the running executable. If an exception occurs or the header
        /// gives 0, it falls back to pointer size: 8 bytes gives the x64 code and anything else
        /// gives x86.
        /// </summary>
        internal static ushort ReadProcessMachine()
        {
            try
            {
                Process process = Process.GetCurrentProcess();
                if (process != null)
                {
                    ProcessModule mainModule = process.MainModule;
                    if (mainModule != null && !string.IsNullOrEmpty(mainModule.FileName))
                    {
                        ushort machine = ReadFileMachine(mainModule.FileName);
                        if (machine != 0) return machine;
                    }
                }
            }
            catch (Exception)
            {
            }

            return IntPtr.Size == 8 ? MachineAmd64 : MachineI386;
        }

        internal static string DescribeMachine(ushort machine)
        {
            if (machine == MachineI386) return "x86";
            if (machine == MachineAmd64) return "x64";
            if (machine == MachineArm64) return "arm64";
            return "unknown(0x" + machine.ToString("x4") + ")";
        }

        /// <summary>
        /// True when path lies under directory, compared case-insensitively after both are made
        /// absolute. The added trailing separator keeps a sibling such as C:\Game2 from matching
        /// C:\Game, and the first test also accepts files in subfolders.
        /// </summary>
        internal static bool SameDirectory(string path, string directory)
        {
            string full = Path.GetFullPath(path);
            string dir = Path.GetFullPath(directory);
            if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                dir += Path.DirectorySeparatorChar;
            return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetDirectoryName(full) + Path.DirectorySeparatorChar, dir, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class SteamSocketsNativeText
    {
        /// <summary>
        /// Decodes bytes up to the first zero, or the whole array if there is none. Null, an empty
        /// array or a leading zero all give an empty string. Example: bytes 0x68 0x69 0x00 0x7A
        /// decode to "hi".
        /// </summary>
        internal static string Read(byte[] fixedText)
        {
            if (fixedText == null || fixedText.Length == 0) return string.Empty;
            int count = 0;
            while (count < fixedText.Length && fixedText[count] != 0) count++;
            if (count == 0) return string.Empty;
            return Encoding.UTF8.GetString(fixedText, 0, count);
        }
    }
}
