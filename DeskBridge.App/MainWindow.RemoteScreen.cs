using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows;
using DeskBridge.Input;
using DeskBridge.Network;
using Microsoft.Win32;

namespace DeskBridge.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The running screen streams of this PC, by the verified device they go to.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _remoteScreenStreams = new(StringComparer.OrdinalIgnoreCase);
    private RemoteViewWindow? _remoteViewWindow;

    private void RemoteScreenButton_Click(object sender, RoutedEventArgs e)
    {
        var client = _connectionManager.PrimaryClient;
        if (!client.IsConnected || client.RemoteDeviceId is not { } deviceId)
        {
            return;
        }

        if (_remoteViewWindow is not null)
        {
            _remoteViewWindow.Activate();
            return;
        }

        var displayName = _discoveredDevices.FirstOrDefault(device => device.DeviceId == deviceId)?.DeviceName ?? deviceId;
        var window = new RemoteViewWindow(
            deviceId,
            displayName,
            Translate("更新"),
            Translate("画面を取得しています..."),
            Translate("画面取得を再試行しています..."));
        window.StreamStarted += (_, packet) => _ = SendToRemotePeerAsync(packet, RemoteControlSendTimeout);
        window.StreamStopped += (_, _) =>
        {
            _remoteViewWindow = null;
            _ = SendToRemotePeerAsync(new InputPacket { Type = PacketType.RemoteScreenStreamStop }, RemoteControlSendTimeout);
        };
        window.RemoteInputRequested += (_, packet) => _ = SendToRemotePeerAsync(packet, RemoteInputSendTimeout);
        _remoteViewWindow = window;
        window.Show();
    }

    private async Task SendToRemotePeerAsync(InputPacket packet, TimeSpan timeout)
    {
        try
        {
            using var timeoutCts = new CancellationTokenSource(timeout);
            await _connectionManager.PrimaryClient.SendAsync(packet, timeoutCts.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidOperationException or OperationCanceledException)
        {
            _logger.Warning($"Remote screen packet was not sent: {packet.Type}: {ex.Message}");
        }
    }

    private void OnPrimaryClientPacketReceived(object? sender, PacketReceivedEventArgs e)
    {
        var packet = e.Packet;
        if (packet.Type != PacketType.RemoteScreenFrame || packet.RemoteScreenImage is not { } image)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            _remoteViewWindow?.UpdateFrame(
                image,
                packet.RemoteScreenCodec ?? "",
                packet.RemoteScreenWidth,
                packet.RemoteScreenHeight,
                packet.RemoteScreenLeft,
                packet.RemoteScreenTop,
                packet.RemoteScreenEncodedWidth,
                packet.RemoteScreenEncodedHeight);
            _remoteViewWindow?.SetRemoteHostInputStatus(packet.RemoteHostRunningAsAdministrator, packet.RemoteHostSecureDesktopEnabled);
        });
    }

    /// <summary>
    /// The viewed PC's side: packets from a verified primary start and stop its screen stream and
    /// move this PC's mouse and keyboard.
    /// </summary>
    private void OnSecondaryServerPacketReceived(object? sender, PacketReceivedEventArgs e)
    {
        if (e.DeviceId is not { } deviceId)
        {
            return;
        }

        switch (e.Packet.Type)
        {
            case PacketType.RemoteScreenStreamStart:
                var streamCts = new CancellationTokenSource();
                lock (_remoteScreenStreams)
                {
                    _remoteScreenStreams.Remove(deviceId, out var previous);
                    previous?.Cancel();
                    _remoteScreenStreams[deviceId] = streamCts;
                }

                _ = Task.Run(() => StreamRemoteScreenAsync(deviceId, e.Packet, streamCts.Token));
                break;
            case PacketType.RemoteScreenStreamStop:
                lock (_remoteScreenStreams)
                {
                    _remoteScreenStreams.Remove(deviceId, out var stream);
                    stream?.Cancel();
                }

                break;
            case PacketType.MouseMove or PacketType.MouseRelativeMove or PacketType.MouseButtonDown or PacketType.MouseButtonUp
                or PacketType.MouseWheel or PacketType.KeyDown or PacketType.KeyUp when RemoteInputSharingEnabled:
                InputInjector.Apply(e.Packet);
                break;
        }
    }

    /// <summary>
    /// Sends frames at the requested rate until cancelled or until the device can no longer be sent
    /// to. A frame that misses its send timeout is dropped, and the connection kept.
    /// </summary>
    private async Task StreamRemoteScreenAsync(string deviceId, InputPacket request, CancellationToken cancellationToken)
    {
        var frameInterval = TimeSpan.FromSeconds(1.0 / Math.Clamp(request.RemoteScreenTargetFps, 1, 60));
        var runningAsAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        var secureDesktopEnabled = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
            "PromptOnSecureDesktop",
            null) is int promptOnSecureDesktop
                ? promptOnSecureDesktop != 0
                : (bool?)null;
        var useH264 = request.RemoteScreenH264Supported && MediaFoundationH264Encoder.IsSupported();
        MediaFoundationH264Encoder? encoder = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var frameStarted = Stopwatch.GetTimestamp();
                var frame = CaptureRemoteScreenFrame(request, useH264, ref encoder);
                if (frame is not null)
                {
                    frame.TargetDeviceId = deviceId;
                    frame.RemoteHostRunningAsAdministrator = runningAsAdministrator;
                    frame.RemoteHostSecureDesktopEnabled = secureDesktopEnabled;
                    using var sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    sendTimeout.CancelAfter(RemoteScreenStreamFrameSendTimeout);
                    try
                    {
                        await _connectionManager.SecondaryServer.SendToConnectedClientAsync(
                            frame,
                            PacketSendFailurePolicy.KeepConnectionOnFailure,
                            sendTimeout.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                    }
                }

                var remaining = frameInterval - Stopwatch.GetElapsedTime(frameStarted);
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Warning($"Remote screen stream to {deviceId} ended: {ex.Message}");
        }
        finally
        {
            encoder?.Dispose();
        }
    }

    /// <summary>
    /// Captures the whole virtual screen, scaled down to the requested maximum width. Null when the
    /// H.264 encoder has taken the picture without giving a frame yet.
    /// </summary>
    private static InputPacket? CaptureRemoteScreenFrame(InputPacket request, bool useH264, ref MediaFoundationH264Encoder? encoder)
    {
        var screen = System.Windows.Forms.SystemInformation.VirtualScreen;
        using var capture = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(capture))
        {
            graphics.CopyFromScreen(screen.Left, screen.Top, 0, 0, screen.Size);
        }

        var encodedWidth = request.RemoteScreenMaxEncodedWidth > 0 ? Math.Min(request.RemoteScreenMaxEncodedWidth, screen.Width) : screen.Width;
        var encodedHeight = Math.Max(1, (int)((long)screen.Height * encodedWidth / screen.Width));
        // The H.264 encoder scales the capture itself while converting it to NV12.
        using var scaled = useH264 || encodedWidth == screen.Width ? null : new Bitmap(capture, encodedWidth, encodedHeight);
        var picture = scaled ?? capture;

        byte[]? imageBytes;
        string codec;
        if (useH264)
        {
            if (encoder is null || encoder.Width != (encodedWidth & ~1) || encoder.Height != (encodedHeight & ~1))
            {
                encoder?.Dispose();
                encoder = MediaFoundationH264Encoder.Create(encodedWidth, encodedHeight, request.RemoteScreenTargetFps);
            }

            imageBytes = encoder.Encode(picture);
            if (imageBytes is null)
            {
                return null;
            }

            (codec, encodedWidth, encodedHeight) = ("h264", encoder.Width, encoder.Height);
        }
        else
        {
            using var stream = new MemoryStream();
            if (RemoteScreenJpegCodec is not null)
            {
                using var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(request.RemoteScreenJpegQuality, 1, 100));
                picture.Save(stream, RemoteScreenJpegCodec, parameters);
                codec = "jpeg";
            }
            else
            {
                picture.Save(stream, ImageFormat.Png);
                codec = "png";
            }

            imageBytes = stream.ToArray();
        }

        return new InputPacket
        {
            Type = PacketType.RemoteScreenFrame,
            RemoteScreenImage = imageBytes,
            RemoteScreenCodec = codec,
            RemoteScreenWidth = screen.Width,
            RemoteScreenHeight = screen.Height,
            RemoteScreenLeft = screen.Left,
            RemoteScreenTop = screen.Top,
            RemoteScreenEncodedWidth = encodedWidth,
            RemoteScreenEncodedHeight = encodedHeight
        };
    }
}
