/*
 * Keeps the display and system awake in two ways: thread execution-state flags, and a power
 * request carrying a reason string. Enable reapplies the flags on every call but creates the
 * request only once. Disable resets the flags and releases the request and the string. The two
 * static handles are the only shared state.
 */
using System.Runtime.InteropServices;

namespace SelnoTia.Windows.Services;

/// <summary>Zapobiega wygaszeniu ekranu podczas pracy kiosku (Windows).</summary>
public static class ScreenAwakeService
{
    /// <summary>
    /// EXECUTION_STATE flags. With ES_CONTINUOUS, the setting stays until it is replaced.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsDisplayRequired = 0x00000002;
    private const uint EsSystemRequired = 0x00000001;

    /// <summary>
    /// POWER_REQUEST_TYPE values passed to PowerSetRequest and PowerClearRequest.
    /// </summary>
    private const int DisplayRequired = 0;
    private const int SystemRequired = 1;

    /// <summary>
    /// REASON_CONTEXT layout. Flags = 1 selects the simple-string member at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        [FieldOffset(0)]
        public uint Version;
        [FieldOffset(4)]
        public uint Flags;
        [FieldOffset(8)]
        public IntPtr SimpleReasonString;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool PowerSetRequest(IntPtr request, int requestType);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool PowerClearRequest(IntPtr request, int requestType);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool CloseHandle(IntPtr handle);

    private static IntPtr _request = IntPtr.Zero;
    private static IntPtr _reason = IntPtr.Zero;

    public static void Enable()
    {
        // Applies to the calling thread and runs even when a request already exists.
        SetThreadExecutionState(EsDisplayRequired | EsSystemRequired | EsContinuous);

        if (_request != IntPtr.Zero)
        {
            return;
        }

        // Kept in _reason and freed in Disable.
        _reason = Marshal.StringToHGlobalUni("SelnoTia — ekran zostaje włączony");
        var context = new ReasonContext
        {
            Version = 0,
            Flags = 1,
            SimpleReasonString = _reason
        };

        _request = PowerCreateRequest(ref context);
        // PowerCreateRequest reports failure as INVALID_HANDLE_VALUE.
        if (_request == IntPtr.Zero || _request == new IntPtr(-1))
        {
            _request = IntPtr.Zero;
            return;
        }

        // Return values are ignored.
        PowerSetRequest(_request, DisplayRequired);
        PowerSetRequest(_request, SystemRequired);
    }

    public static void Disable()
    {
        // ES_CONTINUOUS alone drops the display and system requirements set by Enable.
        SetThreadExecutionState(EsContinuous);

        if (_request == IntPtr.Zero)
        {
            return;
        }

        PowerClearRequest(_request, DisplayRequired);
        PowerClearRequest(_request, SystemRequired);
        // Zeroing the handle afterwards lets a later Enable create a fresh request.
        CloseHandle(_request);
        _request = IntPtr.Zero;

        if (_reason != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_reason);
            _reason = IntPtr.Zero;
        }
    }
}
