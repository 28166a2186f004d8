using System.Runtime.InteropServices;

namespace DeskBridge.Input;

/// <summary>
/// Registers a window for raw mouse input (WM_INPUT), which reports relative motion even while
/// the cursor is pinned. Disposing removes the registration.
/// </summary>
public sealed class RawMouseInput : IDisposable
{
    private const int WmInput = 0x00FF;
    private const uint RidInput = 0x10000003;
    private const uint RimTypeMouse = 0;
    private const ushort MouseMoveAbsolute = 0x01;
    private const uint RidevRemove = 0x00000001;
    private const ushort GenericDesktopUsagePage = 0x01;
    private const ushort MouseUsage = 0x02;

    private bool _disposed;

    public RawMouseInput(IntPtr windowHandle)
    {
        var device = new RawInputDevice { UsagePage = GenericDesktopUsagePage, Usage = MouseUsage, Target = windowHandle };
        if (!RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RawInputDevice>()))
        {
            throw new InvalidOperationException($"Raw mouse input could not be registered: {Marshal.GetLastPInvokeError()}");
        }
    }

    /// <summary>
    /// True for a WM_INPUT message that carries relative mouse motion, with that motion in dx and
    /// dy. Absolute positions, as from touch or remote desktops, are not motion and give false.
    /// </summary>
    public bool TryReadMouseMove(int msg, IntPtr lParam, out int dx, out int dy)
    {
        dx = 0;
        dy = 0;
        if (msg != WmInput)
        {
            return false;
        }

        var size = (uint)Marshal.SizeOf<RawMouseData>();
        if (GetRawInputData(lParam, RidInput, out var data, ref size, (uint)Marshal.SizeOf<RawInputHeader>()) == uint.MaxValue ||
            data.Header.Type != RimTypeMouse ||
            (data.Mouse.Flags & MouseMoveAbsolute) != 0)
        {
            return false;
        }

        dx = data.Mouse.LastX;
        dy = data.Mouse.LastY;
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var device = new RawInputDevice { UsagePage = GenericDesktopUsagePage, Usage = MouseUsage, Flags = RidevRemove };
        RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RawInputDevice>());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Size;
        public IntPtr Device;
        public IntPtr WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawMouse
    {
        public ushort Flags;
        public uint Buttons;
        public uint RawButtons;
        public int LastX;
        public int LastY;
        public uint ExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawMouseData
    {
        public RawInputHeader Header;
        public RawMouse Mouse;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterRawInputDevices([In] RawInputDevice[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr rawInput, uint command, out RawMouseData data, ref uint size, uint headerSize);
}
