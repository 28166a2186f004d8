using System.Runtime.InteropServices;

namespace DeskBridge.Input;

/// <summary>
/// Confines the mouse cursor to a screen rectangle through user32 ClipCursor. Only one clip is in
/// force at a time for the whole desktop; Release lifts it.
/// </summary>
public static class CursorClipper
{
    /// <summary>
    /// Clips the cursor to a square of the given size at its current position.
    /// </summary>
    public static CursorClipResult ClipToCurrentPosition(int size)
    {
        if (!GetCursorPos(out var position))
        {
            return new CursorClipResult(false);
        }

        return ClipToRect(position.X, position.Y, position.X + size, position.Y + size);
    }

    public static CursorClipResult ClipToRect(int left, int top, int right, int bottom)
    {
        var rect = new NativeRect { Left = left, Top = top, Right = right, Bottom = bottom };
        return new CursorClipResult(ClipCursor(ref rect));
    }

    public static void Release()
    {
        ClipCursor(IntPtr.Zero);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ClipCursor(ref NativeRect rect);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ClipCursor(IntPtr rect);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out NativePoint point);
}

public readonly record struct CursorClipResult(bool Success);
