using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace ScreenRecorder.App.Helpers;

/// <summary>
/// Win32 access to other programs' top-level windows: listing them, bringing one to the front and
/// reading its rectangle in physical screen pixels.
/// </summary>
public static class WindowHelper
{
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    public sealed record WindowInfo(string Title, IntPtr Handle, string ProcessName);

    [StructLayout(LayoutKind.Sequential)]
    public struct RectStruct
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    /// <summary>
    /// Once the window has its native handle, lets mouse input fall through it to the windows
    /// below and keeps it out of the Alt+Tab list.
    /// </summary>
    public static void MakeClickThrough(Window window)
    {
        window.SourceInitialized += (s, e) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_TOOLWINDOW);
        };
    }

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    /// <summary>
    /// Windows may refuse the switch when this process is not the foreground one; the target's
    /// taskbar button then flashes instead.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hwnd);

    /// <summary>
    /// Returns an HRESULT, 0 on success. With DWMWA_EXTENDED_FRAME_BOUNDS the rectangle is the
    /// visible frame, without the invisible resize border GetWindowRect includes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RectStruct rect, int size);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hwnd, out RectStruct rect);

    /// <summary>
    /// Visible top-level windows with a title, in z-order from the top, leaving out this app's own
    /// windows and those whose process has already exited.
    /// </summary>
    public static IReadOnlyList<WindowInfo> GetOpenWindows()
    {
        var windows = new List<WindowInfo>();
        var ownProcessId = Environment.ProcessId;

        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd)) return true;

            var length = GetWindowTextLength(hwnd);
            if (length == 0) return true;
            var text = new StringBuilder(length + 1);
            GetWindowText(hwnd, text, text.Capacity);
            var title = text.ToString();
            if (string.IsNullOrWhiteSpace(title)) return true;

            GetWindowThreadProcessId(hwnd, out var processId);
            if (processId == ownProcessId) return true;

            try
            {
                using var process = Process.GetProcessById((int)processId);
                windows.Add(new WindowInfo(title, hwnd, process.ProcessName));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // The process ended between listing its window and this look-up.
            }
            return true;
        }, IntPtr.Zero);

        return windows;
    }
}
