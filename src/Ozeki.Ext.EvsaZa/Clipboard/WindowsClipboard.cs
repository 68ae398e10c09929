/*
 * Wraps the Win32 clipboard through P/Invoke to read Unicode text, read a dropped-file list and
 * write Unicode text, and polls it to report local changes. Every WindowsClipboard call opens the
 * clipboard through the same retry helper, does its work inside try and closes it in finally.
 * Failures become null, an empty array or false with a debug log instead of an exception.
 * ClipboardWatcher samples text and files on a timer, compares them with the last values it saw
 * and raises Changed for new non-empty content. ApplyRemote writes incoming text and records it as
 * seen, so the next poll does not report it back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Clipboard
{
    public static class WindowsClipboard
    {
        [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr GetClipboardData(uint uFormat);
        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalFree(IntPtr hMem);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFile(IntPtr hDrop, uint fileIndex, StringBuilder? fileName, uint cb);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern uint DragQueryFile(IntPtr hDrop, uint fileIndex, IntPtr fileName, uint cb);
        /// <summary>
        /// Standard Win32 format ids: 13 is CF_UNICODETEXT and 15 is CF_HDROP.
        /// </summary>
        private const uint CfUnicodeText = 13;
        private const uint CfHDrop = 15;
        /// <summary>
        /// GHND is GMEM_MOVEABLE | GMEM_ZEROINIT, the moveable memory that SetClipboardData takes.
        /// </summary>
        private const uint Ghnd = 0x0042;

        /// <summary>
        /// Returns null when the clipboard can't be opened, holds no text, the handle can't be
        /// locked or anything throws. The handle is locked only while the string is copied into
        /// managed memory, and the clipboard is closed on every path.
        /// </summary>
        public static string? GetText()
        {
            if (!OpenClipboardWithRetry()) return null;
            try
            {
                var handle = GetClipboardData(CfUnicodeText);
                if (handle == IntPtr.Zero) return null;
                var pointer = GlobalLock(handle);
                if (pointer == IntPtr.Zero) return null;
                try { return Marshal.PtrToStringUni(pointer); }
                finally { GlobalUnlock(handle); }
            }
            catch (Exception ex) { Log.Debug("Clipboard read failed: " + ex.Message); return null; }
            finally { CloseClipboard(); }
        }

        /// <summary>
        /// Returns full paths in clipboard order. Any failure, or no file list on the clipboard,
        /// yields an empty array, never null.
        /// </summary>
        public static string[] GetFiles()
        {
            if (!OpenClipboardWithRetry()) return Array.Empty<string>();
            try
            {
                var handle = GetClipboardData(CfHDrop);
                if (handle == IntPtr.Zero) return Array.Empty<string>();
                // Index uint.MaxValue asks DragQueryFile for the number of files instead of a
                // name.
                uint count = DragQueryFile(handle, uint.MaxValue, null, 0);
                var files = new List<string>((int)count);
                var sb = new StringBuilder(1024);
                for (uint i = 0; i < count; i++)
                {
                    sb.Clear();
                    // The result is the path length in characters without the terminator; zero
                    // means the entry could not be read, and it is skipped.
                    uint length = DragQueryFile(handle, i, sb, (uint)sb.Capacity);
                    if (length > 0)
                    {
                        // A 1024-character path needs 1025 slots, so a length equal to the
                        // capacity also means the path was cut short.
                        if (length >= sb.Capacity)
                        {
                            // Retry once with room for the terminator.
                            sb = new StringBuilder((int)length + 1);
                            DragQueryFile(handle, i, sb, (uint)sb.Capacity);
                        }
                        files.Add(sb.ToString());
                    }
                }
                return files.ToArray();
            }
            catch (Exception ex) { Log.Debug("Clipboard file list read failed: " + ex.Message); return Array.Empty<string>(); }
            finally { CloseClipboard(); }
        }
        /// <summary>
        /// Replaces the clipboard contents and reports success. The text is UTF-16 encoded with an
        /// explicit terminator, so "ab" becomes 6 bytes, which are copied into a GHND block.
        /// </summary>
        public static bool SetText(string text)
        {
            if (!OpenClipboardWithRetry()) return false;
            try
            {
                if (!EmptyClipboard()) return false;
                var bytes = System.Text.Encoding.Unicode.GetBytes(text + '\0');
                var handle = GlobalAlloc(Ghnd, (nuint)bytes.Length);
                if (handle == IntPtr.Zero) return false;
                var pointer = GlobalLock(handle);
                if (pointer == IntPtr.Zero) { GlobalFree(handle); return false; }
                try { Marshal.Copy(bytes, 0, pointer, bytes.Length); }
                finally { GlobalUnlock(handle); }
                // Once SetClipboardData succeeds the system owns the block, so it is freed here
                // only on failure.
                if (SetClipboardData(CfUnicodeText, handle) == IntPtr.Zero)
                {
                    GlobalFree(handle);
                    return false;
                }
                return true;
            }
            catch (Exception ex) { Log.Debug("Clipboard write failed: " + ex.Message); return false; }
            finally { CloseClipboard(); }
        }

        /// <summary>
        /// Returns false off Windows. Otherwise it tries up to 12 times, 10 ms apart (about 120
        /// ms), because another process may hold the clipboard open briefly.
        /// </summary>
        private static bool OpenClipboardWithRetry()
        {
            if (!OperatingSystem.IsWindows()) return false;
            for (int i = 0; i < 12; i++)
            {
                if (OpenClipboard(IntPtr.Zero)) return true;
                Thread.Sleep(10);
            }
            return false;
        }
    }

    /// <summary>
    /// Changed is raised on the timer's thread-pool thread, not on the thread that created the
    /// watcher.
    /// </summary>
    public sealed class ClipboardWatcher : IDisposable
    {
        private readonly System.Threading.Timer _timer;
        private readonly bool _includeFiles;
        private volatile bool _enabled = true;
        private string? _lastText;
        private string[] _lastFiles = Array.Empty<string>();
        /// <summary>
        /// Set to 1 while a Poll runs; Interlocked.Exchange makes an overlapping timer tick return
        /// at once.
        /// </summary>
        private int _polling;

        public event System.Action<ClipboardMessage>? Changed;
        public bool Enabled { get => _enabled; set => _enabled = value; }
        /// <summary>
        /// Snapshots the current clipboard before the timer starts, so content already present is
        /// not reported as a change. The first delay and the period are both intervalMs.
        /// </summary>
        public ClipboardWatcher(bool includeFiles = true, int intervalMs = 400)
        {
            _includeFiles = includeFiles;
            _lastText = WindowsClipboard.GetText();
            if (includeFiles) _lastFiles = WindowsClipboard.GetFiles();
            _timer = new System.Threading.Timer(Poll, null, intervalMs, intervalMs);
        }

        /// <summary>
        /// Disabled ticks return without updating the baseline, so anything copied while disabled
        /// is reported on the first enabled tick.
        /// </summary>
        private void Poll(object? state)
        {
            if (!_enabled || Interlocked.Exchange(ref _polling, 1) != 0) return;
            try
            {
                var text = WindowsClipboard.GetText();
                // Uses ordinal comparison. Clearing the clipboard updates the baseline but raises
                // nothing, since only non-empty text is reported.
                if (!string.Equals(text, _lastText, StringComparison.Ordinal))
                {
                    _lastText = text;
                    if (!string.IsNullOrEmpty(text)) Changed?.Invoke(new ClipboardMessage { Text = text });
                }
                if (_includeFiles)
                {
                    var files = WindowsClipboard.GetFiles();
                    // Compares element by element in order, ignoring case, so the same paths with
                    // different casing are not a change.
                    if (!_lastFiles.AsSpan().SequenceEqual(files, StringComparer.OrdinalIgnoreCase))
                    {
                        _lastFiles = files;
                        // The paths also go into Text, joined by newlines.
                        if (files.Length > 0) Changed?.Invoke(new ClipboardMessage { Files = files, IsFileList = true, Text = string.Join(Environment.NewLine, files) });
                    }
                }
            }
            catch (Exception ex) { Log.Debug("Clipboard poll failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref _polling, 0); }
        }

        /// <summary>
        /// Empty or null text is ignored, and the file-list baseline is left unchanged.
        /// </summary>
        public void ApplyRemote(ClipboardMessage message)
        {
            if (!string.IsNullOrEmpty(message.Text))
            {
                WindowsClipboard.SetText(message.Text);
                _lastText = message.Text;
            }
        }

        public void Dispose() { _timer.Dispose(); }
    }
}
