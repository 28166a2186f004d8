/*
 * Declares the private helper types MainWindow nests: a three-state pairing authorization outcome,
 * an immutable plan for sending clipboard files, mutable progress state for receiving them, and a
 * four-edge rectangle struct.
 */
namespace DeskBridge.App;

using DeskBridge.Core.Configuration;
using DeskBridge.Core.Diagnostics;
using DeskBridge.Input.Clipboard;
using DeskBridge.Network;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;

public partial class MainWindow : Window
{
    private enum PairingAuthorizationResult
    {
        Accepted,
        Rejected,
        Pending
    }

    private sealed record ClipboardFileTransferPlan(
        string Signature,
        string TargetDeviceId,
        InputPacket ManifestPacket,
        IReadOnlyList<ClipboardSourceFile> Files,
        long TotalBytes,
        int TotalItems,
        int PreferredDropEffect);

    /// <summary>
    /// Fixed transfer details come from the primary constructor as get-only properties, while
    /// ReceivedBytes and LastUpdatedAtUtc stay settable for progress; LastUpdatedAtUtc starts at
    /// construction time in UTC.
    /// </summary>
    private sealed class IncomingClipboardFileTransfer(
        string targetDirectory,
        IReadOnlyDictionary<string, ClipboardFilePayload> files,
        IReadOnlyList<string> dropPaths,
        long totalBytes,
        int totalItems,
        int preferredDropEffect)
    {
        public string TargetDirectory { get; } = targetDirectory;
        public IReadOnlyDictionary<string, ClipboardFilePayload> Files { get; } = files;
        public IReadOnlyList<string> DropPaths { get; } = dropPaths;
        public long TotalBytes { get; } = totalBytes;
        public int TotalItems { get; } = totalItems;
        public int PreferredDropEffect { get; } = preferredDropEffect;
        public long ReceivedBytes { get; set; }
        public DateTimeOffset LastUpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// Created with initial and maximum count one, so only one caller holds it at a time.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
    }

    /// <summary>
    /// Fields follow Left, Top, Right, Bottom order, which a struct's default sequential layout
    /// keeps in memory.
    /// </summary>
    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
