using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using SelnoTia.Core.Models;
using SelnoTia.Windows.Settings;

namespace SelnoTia.Windows.Controls;

/// <summary>
/// Blokada kiosku przy włączonym zabezpieczeniu: zamknięcie tylko z PIN-em, a klawisze Windows,
/// Alt+Tab, Alt+Esc i Ctrl+Esc nie wyprowadzają gościa z budki.
/// </summary>
/// <remarks>The window is not made topmost: sign-in and payment pages open in the browser above it.</remarks>
public static class BoothKioskLock
{
    private const int WhKeyboardLl = 13;
    private const int VkTab = 0x09, VkEscape = 0x1B, VkLWin = 0x5B, VkRWin = 0x5C, VkControl = 0x11;
    private const int LlkhfAltDown = 0x20;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint hMod, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? name);

    // Held in a field so the GC never collects the delegate Windows calls back.
    private static readonly HookProc Proc = OnKey;
    private static nint _hook;
    private static Window? _window;
    private static BoothSecuritySettings? _security;

    public static void Apply(BoothSecuritySettings security, Window window)
    {
        Uninstall();
        if (!security.IsEnabled) return;
        _security = security;
        _window = window;
        window.Closing += OnClosing;
        _hook = SetWindowsHookEx(WhKeyboardLl, Proc, GetModuleHandle(null), 0);
    }

    public static void Uninstall()
    {
        if (_hook != 0) UnhookWindowsHookEx(_hook);
        _hook = 0;
        if (_window is not null) _window.Closing -= OnClosing;
        _window = null;
        _security = null;
    }

    private static void OnClosing(object? sender, CancelEventArgs e)
    {
        // Without a PIN set there is nothing to ask for, so the lock does not keep the operator out.
        if (_security is not { HasPin: true } security) return;
        var dialog = new PinDialog("Podaj PIN, aby zamknąć fotobudkę") { Owner = _window };
        e.Cancel = dialog.ShowDialog() != true || !security.Matches(dialog.EnteredPin);
    }

    private static nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            // KBDLLHOOKSTRUCT: vkCode at offset 0, flags at offset 8.
            var vk = Marshal.ReadInt32(lParam);
            var alt = (Marshal.ReadInt32(lParam, 8) & LlkhfAltDown) != 0;
            var ctrl = GetAsyncKeyState(VkControl) < 0;
            if (vk is VkLWin or VkRWin || (alt && vk is VkTab or VkEscape) || (ctrl && vk == VkEscape))
                return 1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }
}
