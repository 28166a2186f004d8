using System.Runtime.InteropServices;
using DeskBridge.Network;

namespace DeskBridge.Input;

/// <summary>
/// Replays the mouse and keyboard packets that a RemoteViewWindow sends on this desktop with user32
/// SendInput. Other packet types are ignored.
/// </summary>
public static class InputInjector
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseEventMove = 0x0001;
    private const uint MouseEventWheel = 0x0800;
    private const uint MouseEventVirtualDesk = 0x4000;
    private const uint MouseEventAbsolute = 0x8000;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    public static void Apply(InputPacket packet)
    {
        switch (packet.Type)
        {
            case PacketType.MouseMove:
                // Absolute moves are given on the virtual desktop, which SendInput spans 0 to 65535.
                var left = GetSystemMetrics(SmXVirtualScreen);
                var top = GetSystemMetrics(SmYVirtualScreen);
                var width = Math.Max(2, GetSystemMetrics(SmCxVirtualScreen));
                var height = Math.Max(2, GetSystemMetrics(SmCyVirtualScreen));
                SendMouse(
                    (int)Math.Round((packet.X - left) * 65535.0 / (width - 1)),
                    (int)Math.Round((packet.Y - top) * 65535.0 / (height - 1)),
                    0,
                    MouseEventMove | MouseEventAbsolute | MouseEventVirtualDesk);
                break;
            case PacketType.MouseRelativeMove:
                SendMouse(packet.Dx, packet.Dy, 0, MouseEventMove);
                break;
            case PacketType.MouseButtonDown or PacketType.MouseButtonUp:
                var isDown = packet.Type == PacketType.MouseButtonDown;
                (uint flags, uint data) = packet.MouseButton switch
                {
                    "Left" => (isDown ? 0x0002u : 0x0004u, 0u),
                    "Right" => (isDown ? 0x0008u : 0x0010u, 0u),
                    "Middle" => (isDown ? 0x0020u : 0x0040u, 0u),
                    "XButton1" => (isDown ? 0x0080u : 0x0100u, 1u),
                    "XButton2" => (isDown ? 0x0080u : 0x0100u, 2u),
                    _ => (0u, 0u)
                };
                if (flags != 0)
                {
                    SendMouse(0, 0, data, flags);
                }

                break;
            case PacketType.MouseWheel:
                SendMouse(0, 0, unchecked((uint)packet.WheelDelta), MouseEventWheel);
                break;
            case PacketType.KeyDown or PacketType.KeyUp:
                var keyFlags = (packet.IsExtendedKey ? KeyEventExtendedKey : 0) | (packet.Type == PacketType.KeyUp ? KeyEventKeyUp : 0);
                Send(new NativeInput
                {
                    Type = InputKeyboard,
                    Data = new NativeInputData
                    {
                        Keyboard = new KeyboardInput { VirtualKey = (ushort)packet.VirtualKey, ScanCode = (ushort)packet.ScanCode, Flags = keyFlags }
                    }
                });
                break;
        }
    }

    private static void SendMouse(int dx, int dy, uint data, uint flags)
    {
        Send(new NativeInput
        {
            Type = InputMouse,
            Data = new NativeInputData { Mouse = new MouseInput { Dx = dx, Dy = dy, MouseData = data, Flags = flags } }
        });
    }

    private static void Send(NativeInput input)
    {
        SendInput(1, [input], Marshal.SizeOf<NativeInput>());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeInput
    {
        public uint Type;
        public NativeInputData Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct NativeInputData
    {
        [FieldOffset(0)]
        public MouseInput Mouse;

        [FieldOffset(0)]
        public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, NativeInput[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
