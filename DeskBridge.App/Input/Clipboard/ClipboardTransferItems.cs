namespace DeskBridge.Input.Clipboard;

/// <summary>
/// A local file or folder offered in an outgoing clipboard transfer.
/// </summary>
public sealed class ClipboardSourceFile;

/// <summary>
/// A file of an incoming clipboard transfer.
/// </summary>
public sealed class ClipboardFilePayload;
