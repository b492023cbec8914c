/*
 * Reads and writes Unicode text on the system clipboard, trying direct Win32 calls first and
 * falling back to Unity's GUIUtility.systemCopyBuffer when they fail, throw or yield nothing.
 * GetText and SetText wrap each route in its own try, so an exception only moves on to the next
 * route. Both Win32 paths open the clipboard with a short bounded retry, because another process
 * may hold it. They close it again through finally blocks before returning.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace EtgMultiplayer
{
    // Clipboard access through Win32 first, with Unity's GUIUtility as a fallback.
    public static class ClipboardBridge
    {
        /// <summary>
        /// Five attempts 10 ms apart, so a clipboard that stays locked blocks the calling thread
        /// for about 50 ms before the Win32 route gives up.
        /// </summary>
        const int LockRetryCount = 5;
        const int LockRetryMilliseconds = 10;
        const uint CF_UNICODETEXT = 13;
        const uint GMEM_MOVEABLE = 2;

        [DllImport("user32.dll")] static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll")] static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] static extern bool CloseClipboard();
        [DllImport("user32.dll")] static extern bool EmptyClipboard();
        [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint uFormat);
        [DllImport("user32.dll")] static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
        [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Never returns null: an empty Win32 result counts as a miss, and when both routes give
        /// nothing the result is an empty string.
        /// </summary>
        public static string GetText()
        {
            string text = null;
            try { text = GetClipboardWin32(); }
            catch (Exception) { }
            if (!string.IsNullOrEmpty(text)) return text;
            try
            {
                text = GUIUtility.systemCopyBuffer;
                if (!string.IsNullOrEmpty(text)) return text;
            }
            catch (Exception) { }
            return "";
        }

        public static bool SetText(string text)
        {
            // Null or empty text is refused outright, so the clipboard is never cleared through
            // this call.
            if (string.IsNullOrEmpty(text)) return false;
            try { if (SetClipboardWin32(text)) return true; }
            catch (Exception) { }
            try
            {
                GUIUtility.systemCopyBuffer = text;
                // Reading the buffer back is the only confirmation the fallback gives that the
                // write took effect.
                if (GUIUtility.systemCopyBuffer == text) return true;
            }
            catch (Exception) { }
            return false;
        }

        static string GetClipboardWin32()
        {
            // Checked before opening, so a clipboard without Unicode text returns at once without
            // spending retries.
            if (!IsClipboardFormatAvailable(CF_UNICODETEXT)) return null;
            for (int attempt = 0; attempt < LockRetryCount; attempt++)
            {
                if (OpenClipboard(IntPtr.Zero))
                {
                    try
                    {
                        IntPtr handle = GetClipboardData(CF_UNICODETEXT);
                        // A missing handle or a failed lock ends the call at once; only a failure
                        // to open the clipboard is retried.
                        if (handle == IntPtr.Zero) return null;
                        IntPtr ptr = GlobalLock(handle);
                        if (ptr == IntPtr.Zero) return null;
                        // The nested finally blocks unlock the block and then close the clipboard
                        // on every path, including the early null returns. PtrToStringUni stops at
                        // the first null character.
                        try { return Marshal.PtrToStringUni(ptr); }
                        finally { GlobalUnlock(handle); }
                    }
                    finally { CloseClipboard(); }
                }
                Thread.Sleep(LockRetryMilliseconds);
            }
            Debug.Log("[EtgmClipboard] win32 get: clipboard stayed locked");
            return null;
        }

        static bool SetClipboardWin32(string text)
        {
            // Writing is tied to the active window as owner; with none, this returns false and
            // SetText falls back to Unity.
            IntPtr window = GetActiveWindow();
            if (window == IntPtr.Zero) return false;
            for (int attempt = 0; attempt < LockRetryCount; attempt++)
            {
                if (OpenClipboard(window))
                {
                    try
                    {
                        // Room for every UTF-16 character plus a two-byte terminator: "abc" needs
                        // (3 + 1) * 2 = 8 bytes, and the terminator is written at byte offset 6.
                        int byteCount = (text.Length + 1) * 2;
                        IntPtr handle = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)(ulong)byteCount);
                        if (handle == IntPtr.Zero) return false;
                        // Once SetClipboardData accepts the handle the system owns it, so stored
                        // keeps the finally block from freeing it; on every earlier exit the block
                        // is freed there.
                        bool stored = false;
                        try
                        {
                            IntPtr ptr = GlobalLock(handle);
                            if (ptr == IntPtr.Zero) return false;
                            try
                            {
                                Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
                                Marshal.WriteInt16(ptr, text.Length * 2, 0);
                            }
                            finally { GlobalUnlock(handle); }
                            // The block is unlocked before it is handed over. If EmptyClipboard
                            // fails, the short-circuit skips SetClipboardData and the handle is
                            // freed.
                            stored = EmptyClipboard() && SetClipboardData(CF_UNICODETEXT, handle) != IntPtr.Zero;
                            return stored;
                        }
                        finally { if (!stored) GlobalFree(handle); }
                    }
                    finally { CloseClipboard(); }
                }
                Thread.Sleep(LockRetryMilliseconds);
            }
            Debug.Log("[EtgmClipboard] win32 set: clipboard stayed locked");
            return false;
        }
    }
}
