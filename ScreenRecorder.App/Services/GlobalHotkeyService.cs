using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ScreenRecorder.App.Services;

/// <summary>
/// System-wide hotkeys registered on one WPF window; each fires its action on the window's UI
/// thread when that window receives WM_HOTKEY.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;

    private readonly IntPtr _hwnd;
    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = new();
    private int _lastId;
    private bool _disposed;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    /// <summary>The handle must belong to a WPF window, whose message hook receives WM_HOTKEY.</summary>
    public GlobalHotkeyService(IntPtr hwnd)
    {
        _hwnd = hwnd;
        _source = HwndSource.FromHwnd(hwnd) ?? throw new ArgumentException("Not the handle of a WPF window.", nameof(hwnd));
        _source.AddHook(WndProc);
    }

    /// <summary>
    /// Modifiers are the MOD_ flags, key a virtual-key code. MOD_NOREPEAT is added so holding the
    /// keys fires once. Returns false when the combination could not be registered, usually
    /// because another program holds it; the action is then never run.
    /// </summary>
    public bool Register(uint modifiers, uint key, Action action)
    {
        // Ids never repeat, so a WM_HOTKEY still queued for a cleared id cannot run a newer action.
        var id = ++_lastId;
        if (!RegisterHotKey(_hwnd, id, modifiers | MOD_NOREPEAT, key)) return false;
        _actions[id] = action;
        return true;
    }

    public void Clear()
    {
        foreach (var id in _actions.Keys)
        {
            UnregisterHotKey(_hwnd, id);
        }
        _actions.Clear();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Clear();
        _source.RemoveHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            action();
        }
        return IntPtr.Zero;
    }
}
