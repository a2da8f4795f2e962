using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SelnoTia.Windows.Controls;

/// <summary>
/// Klawiatura ekranowa Windows (osk.exe) dla pól tekstowych, bo budka nie ma fizycznej klawiatury.
/// </summary>
public static class TouchKeyboard
{
    private static bool _enabled;
    private static Process? _keyboard;

    public static void Attach(Window window)
    {
        // Keyboard focus events bubble to the window, so one handler covers every field in it.
        window.AddHandler(Keyboard.GotKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)OnFocusChanged, true);
        window.Closed += (_, _) => Hide();
    }

    public static void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        if (!enabled) Hide();
    }

    private static void OnFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is TextBoxBase or PasswordBox)
            Show();
        else
            Hide();
    }

    private static void Show()
    {
        if (!_enabled || _keyboard is { HasExited: false }) return;
        // A missing osk.exe (e.g. Windows without accessibility tools) just leaves the field without a keyboard.
        try { _keyboard = Process.Start(new ProcessStartInfo("osk.exe") { UseShellExecute = true }); }
        catch (Exception ex) { App.Log("Klawiatura ekranowa: " + ex.Message); }
    }

    private static void Hide()
    {
        try
        {
            if (_keyboard is { HasExited: false }) _keyboard.Kill();
        }
        catch { }
        _keyboard = null;
    }
}
