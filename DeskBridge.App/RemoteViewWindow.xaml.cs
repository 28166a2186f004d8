/*
 * Shows frames streamed from a remote device and sends local keyboard and mouse input back as
 * InputPacket events. UpdateFrame can be called from any thread: it keeps only the newest frame,
 * and one background worker decodes it (JPEG/PNG through WPF imaging, or H.264) and passes the
 * bitmap to the dispatcher, which stores the remote screen geometry and turns on input forwarding.
 * Normal mouse input is mapped through the letterboxed image to absolute remote coordinates. Aim
 * mode (F8 or the button) instead sends relative deltas, taken from raw input messages when the
 * hook was installed. Forwarded key and button presses are tracked so that deactivating or closing
 * the window sends matching releases, and the cursor is kept inside the window while it is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DeskBridge.Input;
using DeskBridge.Network;

namespace DeskBridge.App;

public sealed partial class RemoteViewWindow : Window
{
    /// <summary>
    /// Stream settings sent to the host in the start packet on load; StreamTargetFps is also passed
    /// when an H.264 decoder is created.
    /// </summary>
    private const int StreamTargetFps = 15;
    private const int StreamMaxEncodedWidth = 1920;
    private const int StreamJpegQuality = 85;
    /// <summary>
    /// Because this is false, the start packet reports no H.264 support, but frames tagged h264
    /// still take the H.264 decode path.
    /// </summary>
    private const bool RemoteScreenH264StreamingEnabled = false;
    private const string StreamPreferredCodecs = "jpeg,png";

    /// <summary>
    /// Guards _pendingFrame and _frameDecodeWorkerRunning, which are shared by the thread calling
    /// UpdateFrame and the decode worker.
    /// </summary>
    private readonly object _frameDecodeSync = new();
    /// <summary>
    /// Maps each forwarded KeyDown's virtual key to its extended flag, so releases can send KeyUp
    /// packets with the same flag.
    /// </summary>
    private readonly Dictionary<int, bool> _forwardedDownKeys = [];
    /// <summary>
    /// Buttons whose down packet was forwarded and whose up has not yet been sent; mouse capture is
    /// released only when this set is empty.
    /// </summary>
    private readonly HashSet<string> _forwardedDownMouseButtons = new(StringComparer.Ordinal);
    private readonly string _retryLabel;
    private readonly bool _autoStartStream;
    /// <summary>
    /// Newest undecoded frame. A newer frame overwrites it, so stale frames are dropped rather than
    /// queued.
    /// </summary>
    private RemoteFramePayload? _pendingFrame;
    /// <summary>
    /// Remote size and origin of the last applied frame; while the size is zero, TryMapImagePoint
    /// fails and no pointer moves are sent.
    /// </summary>
    private int _screenWidth;
    private int _screenHeight;
    private int _screenLeft;
    private int _screenTop;
    private int _framesThisSecond;
    private DateTime _fpsWindowStartedAt = DateTime.Now;
    private DateTime _lastStatusUpdatedAt = DateTime.MinValue;
    private Point _lastMousePoint;
    private bool _hasLastMousePoint;
    /// <summary>
    /// Stays false until the first frame is applied; until then RaiseRemoteInput drops every
    /// packet.
    /// </summary>
    private bool _inputForwardingEnabled;
    private bool _frameDecodeWorkerRunning;
    private bool _isAimModeActive;
    /// <summary>
    /// Set when Escape leaves aim mode, so its KeyUp is not forwarded without a matching KeyDown.
    /// </summary>
    private bool _suppressNextEscapeKeyUp;
    private bool _useRawAimInput;
    /// <summary>
    /// These two flags record which clip is in place, so CursorClipper.Release is only called for a
    /// clip this window made.
    /// </summary>
    private bool _cursorClippedForAimMode;
    private bool _cursorClippedForRemoteView;
    private MediaFoundationH264Decoder? _h264Decoder;
    private string? _h264DecoderKey;
    private HwndSource? _windowSource;
    private RawMouseInput? _rawMouseInput;

    public RemoteViewWindow(string deviceId, string displayName, string refreshLabel, string loadingLabel, string retryLabel, bool autoStartStream = true)
    {
        InitializeComponent();
        LocationChanged += Window_LocationChanged;
        DeviceId = deviceId;
        Title = $"{displayName} - リモート画面";
        _retryLabel = retryLabel;
        _autoStartStream = autoStartStream;
        StatusText.Text = loadingLabel;
        EmptyText.Text = loadingLabel;
    }

    public string DeviceId { get; }

    public event EventHandler? FrameRequested;
    public event EventHandler<InputPacket>? StreamStarted;
    public event EventHandler? StreamStopped;
    public event EventHandler<InputPacket>? RemoteInputRequested;

    public void UpdateFrame(byte[] imageBytes, string codec, int screenWidth, int screenHeight, int left = 0, int top = 0, int encodedWidth = 0, int encodedHeight = 0)
    {
        // A non-positive encoded size falls back to the screen size, e.g. encodedWidth 0 with
        // screenWidth 2560 gives 2560.
        encodedWidth = encodedWidth > 0 ? encodedWidth : screenWidth;
        encodedHeight = encodedHeight > 0 ? encodedHeight : screenHeight;
        lock (_frameDecodeSync)
        {
            _pendingFrame = new RemoteFramePayload(imageBytes, NormalizeCodec(codec), screenWidth, screenHeight, encodedWidth, encodedHeight, left, top);
            // A running worker takes this frame on its next loop, so no second worker is started.
            if (_frameDecodeWorkerRunning)
            {
                return;
            }

            _frameDecodeWorkerRunning = true;
        }

        // The worker starts outside the lock; the flag set above keeps it to a single worker.
        _ = Task.Run(ProcessFrameDecodeQueueAsync);
    }

    public void SetStatus(string message)
    {
        StatusText.Text = message;
        EmptyText.Text = message;
        EmptyText.Visibility = Visibility.Visible;
    }

    public void SetRemoteHostInputStatus(bool? runningAsAdministrator, bool? secureDesktopEnabled)
    {
        // A null value means the status is unknown and does not trigger the warning on its own.
        var warningNeeded = runningAsAdministrator is false || secureDesktopEnabled is true;
        UacWarningPanel.Visibility = warningNeeded ? Visibility.Visible : Visibility.Collapsed;
        // The combined case is checked first because each single check below would also match it.
        if (runningAsAdministrator is false && secureDesktopEnabled is true)
        {
            UacWarningText.Text = "相手PCのDeskBridgeが通常権限で、UACも暗転表示です。管理者アプリやUAC確認画面を操作するには、相手側で「UAC/ゲーム操作を準備」を実行してください。";
            return;
        }

        if (runningAsAdministrator is false)
        {
            UacWarningText.Text = "相手PCのDeskBridgeが通常権限です。管理者アプリや一部ゲームを操作するには、相手側で管理者として起動してください。";
            return;
        }

        if (secureDesktopEnabled is true)
        {
            UacWarningText.Text = "相手PCのUACが暗転表示です。管理者確認画面で止まる場合は、相手側DeskBridgeの診断からUAC暗転を止めてください。";
        }
    }

    /// <summary>
    /// Focus comes first so keys reach this window. Clipping, the raw input hook and the start
    /// packet need the loaded window and its handle, and are skipped when auto start is off.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Focus();
        if (!_autoStartStream)
        {
            return;
        }

        ClipCursorToRemoteViewBounds();
        StartRawAimInput();
        StreamStarted?.Invoke(this, new InputPacket
        {
            Type = PacketType.RemoteScreenStreamStart,
            RemoteScreenTargetFps = StreamTargetFps,
            RemoteScreenMaxEncodedWidth = StreamMaxEncodedWidth,
            RemoteScreenJpegQuality = StreamJpegQuality,
            RemoteScreenPreferredCodecs = StreamPreferredCodecs,
            RemoteScreenH264Supported = RemoteScreenH264StreamingEnabled
        });
    }

    /// <summary>
    /// Held input is released while the event handlers are still attached. Aim mode is left without
    /// re-clipping, the decoder is disposed, and StreamStopped is raised last.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        ReleaseForwardedInput();
        ReleaseAimMode(reclipRemoteView: false);
        ReleaseRemoteViewCursorClip();
        _h264Decoder?.Dispose();
        _h264Decoder = null;
        StopRawAimInput();
        StreamStopped?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        FrameRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        ReleaseAimMode(reclipRemoteView: false);
        ReleaseRemoteViewCursorClip();
        Close();
    }

    private void AimModeButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleAimMode();
    }

    private void Window_Activated(object? sender, EventArgs e)
    {
        ClipCursorToRemoteViewBounds();
    }

    /// <summary>
    /// Losing focus releases held keys and buttons so they do not stay down on the host, and frees
    /// the cursor for other windows.
    /// </summary>
    private void Window_Deactivated(object? sender, EventArgs e)
    {
        ReleaseForwardedInput();
        ReleaseAimMode(reclipRemoteView: false);
        ReleaseRemoteViewCursorClip();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ClipCursorToRemoteViewBounds();
    }

    private void Window_LocationChanged(object? sender, EventArgs e)
    {
        ClipCursorToRemoteViewBounds();
    }

    /// <summary>
    /// Counts frames in windows of at least one second. If the 15th call comes 1.05 s after the
    /// window started, 15 FPS is shown and counting restarts. Text updates are limited to one every
    /// 900 ms.
    /// </summary>
    private void UpdateFpsStatus(int width, int height)
    {
        var now = DateTime.Now;
        _framesThisSecond++;
        if ((now - _fpsWindowStartedAt).TotalSeconds < 1)
        {
            return;
        }

        var fps = _framesThisSecond;
        _framesThisSecond = 0;
        _fpsWindowStartedAt = now;
        if ((now - _lastStatusUpdatedAt).TotalMilliseconds >= 900)
        {
            StatusText.Text = $"{width} x {height} / {fps} FPS / {now:HH:mm:ss}";
            _lastStatusUpdatedAt = now;
        }
    }

    /// <summary>
    /// Each pass takes and clears the pending frame under the lock. On exit the running flag is
    /// cleared inside the same lock, so UpdateFrame either sees a running worker that will take its
    /// frame or starts a new one.
    /// </summary>
    private async Task ProcessFrameDecodeQueueAsync()
    {
        while (true)
        {
            RemoteFramePayload? frame;
            lock (_frameDecodeSync)
            {
                frame = _pendingFrame;
                _pendingFrame = null;
                if (frame is null)
                {
                    _frameDecodeWorkerRunning = false;
                    return;
                }
            }

            try
            {
                var bitmap = DecodeFrame(frame);
                _ = Dispatcher.BeginInvoke(() => ApplyDecodedFrame(frame, bitmap));
            }
            catch (Exception ex)
            {
                // A decode failure shows the retry label with the exception message; the 250 ms
                // pause stops a run of bad frames from looping at full speed.
                _ = Dispatcher.BeginInvoke(() => SetStatus($"{_retryLabel}: {ex.Message}"));
                await Task.Delay(250);
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread. Geometry is updated together with the image, so pointer mapping
    /// always matches the frame on screen.
    /// </summary>
    private void ApplyDecodedFrame(RemoteFramePayload frame, BitmapSource bitmap)
    {
        _inputForwardingEnabled = true;
        _screenWidth = frame.ScreenWidth;
        _screenHeight = frame.ScreenHeight;
        _screenLeft = frame.Left;
        _screenTop = frame.Top;
        RemoteImage.Source = bitmap;
        EmptyText.Visibility = Visibility.Collapsed;
        // The status shows the encoded size, which can be smaller than the remote screen size.
        UpdateFpsStatus(frame.EncodedWidth, frame.EncodedHeight);
    }

    private BitmapSource DecodeFrame(RemoteFramePayload frame)
    {
        if (string.Equals(frame.Codec, "h264", StringComparison.OrdinalIgnoreCase))
        {
            return DecodeH264Frame(frame);
        }

        return DecodeImageFrame(frame.ImageBytes);
    }

    private BitmapSource DecodeH264Frame(RemoteFramePayload frame)
    {
        // The decoder is keyed by encoded size, so a change such as 1920x1080 to 1280x720 disposes
        // it and creates a new one.
        var key = $"{frame.EncodedWidth}x{frame.EncodedHeight}";
        if (_h264Decoder is null || !string.Equals(_h264DecoderKey, key, StringComparison.Ordinal))
        {
            _h264Decoder?.Dispose();
            _h264Decoder = MediaFoundationH264Decoder.Create(frame.EncodedWidth, frame.EncodedHeight, StreamTargetFps);
            _h264DecoderKey = key;
        }

        // A null result becomes an exception, which the worker loop reports as a retry status.
        return _h264Decoder.Decode(frame.ImageBytes)
            ?? throw new NotSupportedException("H.264 frame did not produce a decoded image.");
    }

    private static BitmapImage DecodeImageFrame(byte[] imageBytes)
    {
        // With OnLoad caching the bytes are read during EndInit, so disposing the stream
        // afterwards is fine. Freeze lets the worker hand the image to the UI thread.
        using var stream = new MemoryStream(imageBytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static string NormalizeCodec(string? codec)
    {
        // Null or blank becomes "jpeg"; " H264 " becomes "h264".
        return string.IsNullOrWhiteSpace(codec) ? "jpeg" : codec.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// In aim mode with raw input, deltas come from WndProc, so this event is only marked handled.
    /// </summary>
    private void RemoteImage_MouseMove(object sender, MouseEventArgs e)
    {
        if (_isAimModeActive)
        {
            if (!_useRawAimInput)
            {
                SendAimMouseMove(e);
            }
            e.Handled = true;
            return;
        }

        SendPointerMove(e);
        e.Handled = true;
    }

    private void RemoteImage_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_isAimModeActive)
        {
            return;
        }

        // Outside aim mode this drops the stored point; in aim mode it is kept because the mouse
        // is captured.
        _hasLastMousePoint = false;
    }

    /// <summary>
    /// The pointer move is sent first so the remote press lands where the user clicked. Capture
    /// keeps moves and the release coming while dragging outside the image.
    /// </summary>
    private void RemoteImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        _lastMousePoint = e.GetPosition(RemoteImage);
        _hasLastMousePoint = true;
        if (!_isAimModeActive)
        {
            SendPointerMove(e);
            RemoteImage.CaptureMouse();
        }
        SendMouseButton(e.ChangedButton, isDown: true);
        e.Handled = true;
    }

    private void RemoteImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        SendMouseButton(e.ChangedButton, isDown: false);
        // Capture is released only once no forwarded buttons remain down.
        if (!_isAimModeActive && _forwardedDownMouseButtons.Count == 0 && RemoteImage.IsMouseCaptured)
        {
            RemoteImage.ReleaseMouseCapture();
        }
        e.Handled = true;
    }

    private void RemoteImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        SendMouseWheel(e);
    }

    private void RemoteView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        SendMouseWheel(e);
    }

    private void SendMouseWheel(MouseWheelEventArgs e)
    {
        if (!_isAimModeActive)
        {
            SendPointerMove(e);
        }
        // Sends the wheel delta unchanged, after a pointer move outside aim mode so the remote
        // wheel acts at the pointer position.
        RaiseRemoteInput(new InputPacket { Type = PacketType.MouseWheel, WheelDelta = e.Delta });
        e.Handled = true;
    }

    /// <summary>
    /// F8 is kept local to toggle aim mode and is never forwarded. Escape only leaves aim mode when
    /// it is active; otherwise it is forwarded like any other key.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F8)
        {
            ToggleAimMode();
            e.Handled = true;
            return;
        }

        if (_isAimModeActive && e.Key == Key.Escape)
        {
            ReleaseAimMode(reclipRemoteView: true);
            _suppressNextEscapeKeyUp = true;
            e.Handled = true;
            return;
        }

        SendKey(e, PacketType.KeyDown);
    }

    private void Window_KeyUp(object sender, KeyEventArgs e)
    {
        if (_suppressNextEscapeKeyUp && e.Key == Key.Escape)
        {
            _suppressNextEscapeKeyUp = false;
            e.Handled = true;
            return;
        }

        // F8's KeyUp is swallowed to match its KeyDown, which was never forwarded.
        if (e.Key == Key.F8)
        {
            e.Handled = true;
            return;
        }

        SendKey(e, PacketType.KeyUp);
    }

    private void SendPointerMove(MouseEventArgs e)
    {
        // Nothing is sent when no frame has arrived yet or the point lies in the letterbox bars.
        if (!TryMapImagePoint(e.GetPosition(RemoteImage), out var x, out var y))
        {
            return;
        }

        RaiseRemoteInput(new InputPacket { Type = PacketType.MouseMove, X = x, Y = y });
    }

    /// <summary>
    /// Used in aim mode when raw input is off. The first move only seeds the point. Going from
    /// (100.4, 50) to (103.2, 48.7) rounds to dx 3, dy -1.
    /// </summary>
    private void SendAimMouseMove(MouseEventArgs e)
    {
        var position = e.GetPosition(RemoteImage);
        if (!_hasLastMousePoint)
        {
            _lastMousePoint = position;
            _hasLastMousePoint = true;
            return;
        }

        var dx = (int)Math.Round(position.X - _lastMousePoint.X);
        var dy = (int)Math.Round(position.Y - _lastMousePoint.Y);
        _lastMousePoint = position;
        if (dx == 0 && dy == 0)
        {
            return;
        }

        RaiseRemoteInput(new InputPacket { Type = PacketType.MouseRelativeMove, Dx = dx, Dy = dy });
        e.Handled = true;
    }

    private void ToggleAimMode()
    {
        if (_isAimModeActive)
        {
            ReleaseAimMode(reclipRemoteView: true);
            return;
        }

        ActivateAimMode();
    }

    /// <summary>
    /// Captures the mouse and hides the cursor. With raw input the cursor is clipped to its current
    /// spot; on success the remote-view flag is cleared so ReleaseRemoteViewCursorClip does not
    /// release the aim-mode clip.
    /// </summary>
    private void ActivateAimMode()
    {
        if (_isAimModeActive)
        {
            return;
        }

        Focus();
        _isAimModeActive = true;
        _hasLastMousePoint = false;
        RemoteImage.CaptureMouse();
        Cursor = Cursors.None;
        if (_useRawAimInput)
        {
            var result = CursorClipper.ClipToCurrentPosition(1);
            _cursorClippedForAimMode = result.Success;
            if (result.Success)
            {
                _cursorClippedForRemoteView = false;
            }
        }
        else
        {
            _cursorClippedForAimMode = false;
        }
        AimModeButton.FontWeight = FontWeights.Black;
        AimModeButton.Opacity = 1;
    }

    /// <summary>
    /// Undoes ActivateAimMode. Callers pass false when the window is closing or losing focus, where
    /// re-clipping would be pointless.
    /// </summary>
    private void ReleaseAimMode(bool reclipRemoteView = true)
    {
        if (!_isAimModeActive)
        {
            return;
        }

        _isAimModeActive = false;
        _hasLastMousePoint = false;
        if (RemoteImage.IsMouseCaptured)
        {
            RemoteImage.ReleaseMouseCapture();
        }
        if (_cursorClippedForAimMode)
        {
            _cursorClippedForAimMode = false;
            CursorClipper.Release();
        }
        Cursor = null;
        AimModeButton.FontWeight = FontWeights.SemiBold;
        AimModeButton.Opacity = 0.86;
        if (reclipRemoteView)
        {
            ClipCursorToRemoteViewBounds();
        }
    }

    /// <summary>
    /// The window corners are converted to screen pixels, with Min/Max keeping the order and
    /// Floor/Ceiling covering fractional edges. Corners (100.5, 200.25) and (900.75, 800.5) give
    /// (100, 200, 901, 801). Any exception is treated as no clip.
    /// </summary>
    private void ClipCursorToRemoteViewBounds()
    {
        if (!IsLoaded || !IsVisible || !IsActive || _isAimModeActive || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        try
        {
            var topLeft = PointToScreen(new Point(0, 0));
            var bottomRight = PointToScreen(new Point(ActualWidth, ActualHeight));
            var result = CursorClipper.ClipToRect(
                (int)Math.Floor(Math.Min(topLeft.X, bottomRight.X)),
                (int)Math.Floor(Math.Min(topLeft.Y, bottomRight.Y)),
                (int)Math.Ceiling(Math.Max(topLeft.X, bottomRight.X)),
                (int)Math.Ceiling(Math.Max(topLeft.Y, bottomRight.Y)));
            _cursorClippedForRemoteView = result.Success;
        }
        catch
        {
            _cursorClippedForRemoteView = false;
        }
    }

    private void ReleaseRemoteViewCursorClip()
    {
        if (!_cursorClippedForRemoteView)
        {
            return;
        }

        _cursorClippedForRemoteView = false;
        CursorClipper.Release();
    }

    private void SendMouseButton(MouseButton button, bool isDown)
    {
        // Only these five buttons are forwarded; any other button is ignored.
        var buttonName = button switch
        {
            MouseButton.Left => "Left",
            MouseButton.Right => "Right",
            MouseButton.Middle => "Middle",
            MouseButton.XButton1 => "XButton1",
            MouseButton.XButton2 => "XButton2",
            _ => null
        };
        if (string.IsNullOrWhiteSpace(buttonName))
        {
            return;
        }

        // Tracking changes only when the packet was actually raised, so releases are never sent
        // for presses the host did not get.
        if (!RaiseRemoteInput(new InputPacket { Type = isDown ? PacketType.MouseButtonDown : PacketType.MouseButtonUp, MouseButton = buttonName }))
        {
            return;
        }

        if (isDown)
        {
            _ = _forwardedDownMouseButtons.Add(buttonName);
        }
        else
        {
            _ = _forwardedDownMouseButtons.Remove(buttonName);
        }
    }

    /// <summary>
    /// Returns whether the packet was raised, which callers use to decide whether to update their
    /// down-state tracking.
    /// </summary>
    private bool RaiseRemoteInput(InputPacket packet)
    {
        if (!_inputForwardingEnabled)
        {
            return false;
        }

        RemoteInputRequested?.Invoke(this, packet);
        return true;
    }

    /// <summary>
    /// Raises the event directly, without the forwarding gate, for every tracked key and button.
    /// Iterating ToArray snapshots guards the loops against the collections changing during a
    /// handler call.
    /// </summary>
    private void ReleaseForwardedInput()
    {
        foreach (var (virtualKey, isExtendedKey) in _forwardedDownKeys.ToArray())
        {
            RemoteInputRequested?.Invoke(this, new InputPacket
            {
                Type = PacketType.KeyUp,
                VirtualKey = virtualKey,
                ScanCode = 0,
                IsExtendedKey = isExtendedKey
            });
        }
        _forwardedDownKeys.Clear();

        foreach (var buttonName in _forwardedDownMouseButtons.ToArray())
        {
            RemoteInputRequested?.Invoke(this, new InputPacket
            {
                Type = PacketType.MouseButtonUp,
                MouseButton = buttonName
            });
        }
        _forwardedDownMouseButtons.Clear();

        if (!_isAimModeActive && RemoteImage.IsMouseCaptured)
        {
            RemoteImage.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Does nothing if already started. It needs a window handle, so a zero handle leaves raw mode
    /// off. Any failure falls back to the mouse-move aim path.
    /// </summary>
    private void StartRawAimInput()
    {
        if (_rawMouseInput is not null)
        {
            return;
        }

        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == 0)
            {
                return;
            }

            _windowSource = HwndSource.FromHwnd(handle);
            _windowSource?.AddHook(WndProc);
            _rawMouseInput = new RawMouseInput(handle);
            _useRawAimInput = true;
        }
        catch
        {
            _useRawAimInput = false;
        }
    }

    /// <summary>
    /// Clears the flag first so aim mode stops waiting for raw deltas, then disposes the reader and
    /// removes the hook.
    /// </summary>
    private void StopRawAimInput()
    {
        _useRawAimInput = false;
        _rawMouseInput?.Dispose();
        _rawMouseInput = null;
        _windowSource?.RemoveHook(WndProc);
        _windowSource = null;
    }

    /// <summary>
    /// Never sets handled and always returns zero, so every message continues to normal processing.
    /// Deltas are read only in aim mode.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (_isAimModeActive && (_rawMouseInput?.TryReadMouseMove(msg, lParam, out var dx, out var dy) ?? false))
        {
            SendAimMouseDelta(dx, dy);
        }

        return IntPtr.Zero;
    }

    private void SendAimMouseDelta(int dx, int dy)
    {
        if (dx == 0 && dy == 0)
        {
            return;
        }

        RaiseRemoteInput(new InputPacket { Type = PacketType.MouseRelativeMove, Dx = dx, Dy = dy });
    }

    /// <summary>
    /// Alt combinations arrive as Key.System, with the real key in SystemKey. ScanCode is sent as
    /// 0, and the event is marked handled only when the packet was forwarded.
    /// </summary>
    private void SendKey(KeyEventArgs e, PacketType type)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.None)
        {
            return;
        }

        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        var isExtendedKey = IsExtendedKey(key);
        if (!RaiseRemoteInput(new InputPacket
        {
            Type = type,
            VirtualKey = virtualKey,
            ScanCode = 0,
            IsExtendedKey = isExtendedKey
        }))
        {
            return;
        }

        if (type == PacketType.KeyDown)
        {
            // The indexer overwrites entries, so auto-repeat KeyDown events do not throw.
            _forwardedDownKeys[virtualKey] = isExtendedKey;
        }
        else
        {
            _forwardedDownKeys.Remove(virtualKey);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Undoes a uniform fit centred in the element. For a 1000x600 element and a 1920x1080 screen,
    /// scale is 0.5208, the image is 562.5 high and offsetY is 18.75, so the point (500, 300) maps
    /// to (960, 540).
    /// </summary>
    private bool TryMapImagePoint(Point point, out int x, out int y)
    {
        x = 0;
        y = 0;
        if (_screenWidth <= 0 || _screenHeight <= 0 || RemoteImage.ActualWidth <= 0 || RemoteImage.ActualHeight <= 0)
        {
            return false;
        }

        var scale = Math.Min(RemoteImage.ActualWidth / _screenWidth, RemoteImage.ActualHeight / _screenHeight);
        var imageWidth = _screenWidth * scale;
        var imageHeight = _screenHeight * scale;
        var offsetX = (RemoteImage.ActualWidth - imageWidth) / 2;
        var offsetY = (RemoteImage.ActualHeight - imageHeight) / 2;
        var localX = (point.X - offsetX) / scale;
        var localY = (point.Y - offsetY) / scale;
        // Points in the bars are rejected. A value equal to the width passes this check and is
        // clamped to width - 1 below.
        if (localX < 0 || localY < 0 || localX > _screenWidth || localY > _screenHeight)
        {
            return false;
        }

        // Adding the frame's left and top places the point in the remote desktop's coordinates,
        // which may start away from zero.
        x = _screenLeft + Math.Clamp((int)Math.Round(localX), 0, _screenWidth - 1);
        y = _screenTop + Math.Clamp((int)Math.Round(localY), 0, _screenHeight - 1);
        return true;
    }

    private static bool IsExtendedKey(Key key)
    {
        // These keys are sent with the extended flag, so the host can tell, for example, the arrow
        // keys from the numeric keypad keys.
        return key is Key.Right or Key.Left or Key.Up or Key.Down
            or Key.Insert or Key.Delete or Key.Home or Key.End
            or Key.PageUp or Key.PageDown or Key.Divide or Key.RightAlt or Key.RightCtrl or Key.NumLock;
    }

    /// <summary>
    /// One received frame as passed from UpdateFrame to the decode worker and then on to
    /// ApplyDecodedFrame.
    /// </summary>
    private sealed record RemoteFramePayload(byte[] ImageBytes, string Codec, int ScreenWidth, int ScreenHeight, int EncodedWidth, int EncodedHeight, int Left, int Top);
}
