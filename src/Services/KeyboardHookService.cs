using System;
using System.Runtime.InteropServices;
using SmartSymbol.Interop;

namespace SmartSymbol.Services;

/// <summary>
/// 全局键盘钩子：检测大写锁定键切换。
/// </summary>
public static class KeyboardHookService
{
    private static nint _hook;
    // Held in a field while the hook is installed, because Windows keeps only a native pointer
    // and a collected delegate would crash the next key press.
    private static NativeMethods.LowLevelKeyboardProc? _proc;
    private static bool _capsDown;

    public static event Action<bool>? CapsLockChanged;

    /// <summary>
    /// Installs the hook on the calling thread, which must pump messages (the UI thread does).
    /// </summary>
    public static void Start()
    {
        if (_hook != 0)
        {
            return;
        }
        _proc = HookProc;
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc,
            NativeMethods.GetModuleHandle(null), 0);
        if (_hook == 0)
        {
            _proc = null;
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public static void Stop()
    {
        if (_hook == 0)
        {
            return;
        }
        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = 0;
        _proc = null;
    }

    private static nint HookProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam).vkCode == NativeMethods.VK_CAPITAL)
        {
            int msg = (int)wParam;
            bool down = msg == NativeMethods.WM_KEYDOWN || msg == NativeMethods.WM_SYSKEYDOWN;
            // A held key repeats its key-down; only the first one toggles Caps Lock.
            if (down && !_capsDown)
            {
                // The hook runs before Windows applies the key, so the state after the toggle
                // is the opposite of the current one.
                bool on = (NativeMethods.GetKeyState(NativeMethods.VK_CAPITAL) & 1) == 0;
                CapsLockChanged?.Invoke(on);
            }
            _capsDown = down;
        }
        // Every key goes on to the next hook; this hook only watches.
        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
