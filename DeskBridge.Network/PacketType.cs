namespace DeskBridge.Network;

public enum PacketType
{
    Ping,
    Pong,
    KeepAlive,
    PairingRequest,
    PairingResponse,
    AuthRequest,
    AuthResponse,
    SwitchEnter,
    SwitchLeave,
    MouseMove,
    MouseMoveAbsolute,
    MouseButtonDown,
    MouseButtonUp,
    MouseWheel,
    KeyDown,
    KeyUp,
    ClipboardText,
    ClipboardImage,
    ClipboardFiles,
    ClipboardFileChunk,
    ClipboardFileComplete,
    RemoteScreenRequest,
    RemoteScreenFrame,
    RemoteScreenStreamStart,
    RemoteScreenStreamStop,
    Error,
    MouseRelativeMove
}
