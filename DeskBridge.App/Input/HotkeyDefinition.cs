namespace DeskBridge.Input;

/// <summary>
/// A keyboard shortcut: the modifier keys that must be held and the Win32 virtual-key code.
/// </summary>
public sealed record HotkeyDefinition(bool Ctrl, bool Alt, bool Shift, bool Win, int VirtualKey);
