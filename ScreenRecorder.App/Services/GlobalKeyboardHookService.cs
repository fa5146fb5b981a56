using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace ScreenRecorder.App.Services;

/// <summary>
/// A low-level keyboard hook that reports every key press system-wide as text such as
/// "Ctrl + Shift + R". Keys are only observed, never swallowed.
/// </summary>
public sealed class GlobalKeyboardHookService
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;

    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

    // Held in a field: the native hook keeps only a pointer, so a delegate the GC collected would
    // crash the next key press.
    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hookHandle = IntPtr.Zero;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    public GlobalKeyboardHookService()
    {
        _proc = HookCallback;
    }

    /// <summary>
    /// Raised on the thread that called Start, for each press of a key other than Ctrl, Alt,
    /// Shift or Win; a held key raises it again with every auto-repeat.
    /// </summary>
    public event EventHandler<string>? KeyPressed;

    /// <summary>
    /// Must be called on a thread with a message loop (the UI thread): Windows calls the hook
    /// through that thread's messages.
    /// </summary>
    public void Start()
    {
        if (_hookHandle != IntPtr.Zero) return;

        using var process = Process.GetCurrentProcess();
        using var module = process.MainModule;
        _hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
        if (_hookHandle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public void Stop()
    {
        if (_hookHandle == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hookHandle);
        _hookHandle = IntPtr.Zero;
    }

    private IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
    {
        // A negative code means the hook must pass the message on without looking at it.
        if (code >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            // vkCode is the first field of KBDLLHOOKSTRUCT.
            var vk = Marshal.ReadInt32(lParam);
            if (!IsModifier(vk))
            {
                KeyPressed?.Invoke(this, Describe(vk));
            }
        }
        return CallNextHookEx(_hookHandle, code, wParam, lParam);
    }

    private static bool IsModifier(int vk) =>
        vk is VK_SHIFT or VK_CONTROL or VK_MENU or VK_LWIN or VK_RWIN
            or >= 0xA0 and <= 0xA5; // VK_LSHIFT, VK_RSHIFT, VK_LCONTROL, VK_RCONTROL, VK_LMENU, VK_RMENU

    private static string Describe(int vk)
    {
        var parts = new List<string>();
        if (IsDown(VK_CONTROL)) parts.Add("Ctrl");
        if (IsDown(VK_MENU)) parts.Add("Alt");
        if (IsDown(VK_SHIFT)) parts.Add("Shift");
        if (IsDown(VK_LWIN) || IsDown(VK_RWIN)) parts.Add("Win");
        parts.Add(KeyInterop.KeyFromVirtualKey(vk).ToString());
        return string.Join(" + ", parts);
    }

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
}
