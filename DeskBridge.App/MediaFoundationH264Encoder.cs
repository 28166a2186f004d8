using System.Drawing;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace DeskBridge.App;

/// <summary>
/// Wraps a synchronous software H.264 encoder MFT; owns its own Media Foundation session, which is
/// shut down on Dispose.
/// </summary>
internal sealed class MediaFoundationH264Encoder : IDisposable
{
    private static readonly Guid CodecApiAvLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid CodecApiAvEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CodecApiAvEncMpvDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");

    private readonly MediaFoundationSession _session;
    private readonly IMFTransform _transform;
    private readonly int _fps;
    private readonly long _frameDuration;
    private long _frameIndex;
    private bool _disposed;

    private MediaFoundationH264Encoder(MediaFoundationSession session, IMFTransform transform, int width, int height, int fps)
    {
        _session = session;
        _transform = transform;
        Width = width;
        Height = height;
        _fps = fps;
        // Sample duration in 100 ns ticks; at 30 fps that is 10,000,000 / 30 = 333,333.
        _frameDuration = TimeSpan.TicksPerSecond / Math.Max(1, fps);
    }

    public int Width { get; }

    public int Height { get; }

    public static bool IsSupported()
    {
        try
        {
            using var _ = MediaFoundationSession.Start();
            using var activate = FindSoftwareH264Encoder();
            return activate is not null;
        }
        catch (Exception exception) when (MediaFoundationH264CodecHelpers.IsRecoverableMediaFoundationException(exception))
        {
            return false;
        }
    }

    public static MediaFoundationH264Encoder Create(int width, int height, int fps)
    {
        // NV12 needs even dimensions; clearing the low bit rounds down, e.g. 1367x769 becomes
        // 1366x768, with 2 as the floor.
        width = Math.Max(2, width & ~1);
        height = Math.Max(2, height & ~1);
        fps = Math.Clamp(fps, 15, 60);

        var session = MediaFoundationSession.Start();
        IMFTransform? transform = null;
        try
        {
            // Disposing the activate after ActivateObject leaves the transform alive, since the
            // transform holds its own reference.
            using var activate = FindSoftwareH264Encoder()
                ?? throw new NotSupportedException("No synchronous software H.264 encoder MFT was found.");
            transform = activate.ActivateObject<IMFTransform>();

            ConfigureEncoder(transform, width, height, fps);
            // Begin-streaming and start-of-stream must follow type setup and precede the first
            // ProcessInput.
            transform.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
            transform.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);

            return new MediaFoundationH264Encoder(session, transform, width, height, fps);
        }
        catch
        {
            // The transform and session are released on any failure because the caller never
            // receives an object to dispose.
            transform?.Dispose();
            session.Dispose();
            throw;
        }
    }

    public byte[]? Encode(Bitmap source)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        using var sample = MediaFoundationH264CodecHelpers.CreateNv12SampleFromBitmap(
            source,
            Width,
            Height,
            _frameIndex++,
            _frameDuration);
        _transform.ProcessInput(0, sample, 0);

        // May return null when the encoder has buffered the input without emitting a frame yet.
        return MediaFoundationH264CodecHelpers.TryProcessOutput(_transform, Width, Height);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            // End-of-stream and drain are best effort; failures are ignored so the transform and
            // session are still released.
            _transform.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
            _transform.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
        }
        catch (SharpGenException)
        {
        }

        _transform.Dispose();
        _session.Dispose();
    }

    /// <summary>
    /// Returns the first synchronous encoder in sorted order, but prefers one named "H264 Encoder
    /// MFT" when present; the caller owns the returned activate.
    /// </summary>
    private static IMFActivate? FindSoftwareH264Encoder()
    {
        const uint flags = (uint)(TEnumFlags.SyncMft | TEnumFlags.SortAndFilter);
        var outputType = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264
        };

        MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, null, outputType, out var activatesPointer, out var count);
        if (activatesPointer == IntPtr.Zero || count == 0)
        {
            return null;
        }

        IMFActivate? selected = null;
        var selectedIsPreferred = false;

        try
        {
            for (var index = 0; index < count; index++)
            {
                var activatePointer = Marshal.ReadIntPtr(activatesPointer, index * IntPtr.Size);
                if (activatePointer == IntPtr.Zero)
                {
                    continue;
                }

                var candidate = new IMFActivate(activatePointer);
                // Once the preferred encoder is found, every later entry is released without being
                // read.
                if (selectedIsPreferred)
                {
                    candidate.Dispose();
                    continue;
                }

                var isPreferred = string.Equals(
                    MediaFoundationH264CodecHelpers.TryGetString(candidate, TransformAttributeKeys.MftFriendlyNameAttribute),
                    "H264 Encoder MFT",
                    StringComparison.OrdinalIgnoreCase);

                if (selected is null || isPreferred)
                {
                    selected?.Dispose();
                    selected = candidate;
                    selectedIsPreferred = isPreferred;
                    continue;
                }

                candidate.Dispose();
            }

            // Clearing selected before returning keeps the finally block from disposing the object
            // handed to the caller.
            var result = selected;
            selected = null;
            return result;
        }
        finally
        {
            selected?.Dispose();
            Marshal.FreeCoTaskMem(activatesPointer);
        }
    }

    private static void ConfigureEncoder(IMFTransform transform, int width, int height, int fps)
    {
        // Codec options are set before the media types; the output type is set before the input
        // type, as encoder MFTs expect.
        TryConfigureCodecApi(transform, width, height, fps);

        using var outputType = MediaFactory.MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264).CheckError();
        outputType.Set(MediaTypeAttributeKeys.AvgBitrate, CalculateBitrate(width, height, fps)).CheckError();
        outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
        MediaFactory.MFSetAttributeSize(outputType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height).CheckError();
        MediaFactory.MFSetAttributeRatio(outputType, MediaTypeAttributeKeys.FrameRate, (uint)fps, 1).CheckError();
        MediaFactory.MFSetAttributeRatio(outputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1).CheckError();
        transform.SetOutputType(0, outputType, 0);

        using var inputType = MediaFactory.MFCreateMediaType();
        inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12).CheckError();
        inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
        MediaFactory.MFSetAttributeSize(inputType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height).CheckError();
        MediaFactory.MFSetAttributeRatio(inputType, MediaTypeAttributeKeys.FrameRate, (uint)fps, 1).CheckError();
        MediaFactory.MFSetAttributeRatio(inputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1).CheckError();
        transform.SetInputType(0, inputType, 0);
    }

    private static void TryConfigureCodecApi(IMFTransform transform, int width, int height, int fps)
    {
        try
        {
            // Low-latency mode is tried through both the attribute store and the codec API; either
            // path may be unsupported and is skipped.
            transform.Attributes.Set(CodecApiAvLowLatencyMode, 1u).CheckError();
        }
        catch (Exception exception) when (MediaFoundationH264CodecHelpers.IsRecoverableMediaFoundationException(exception))
        {
        }

        var codecApi = MediaFoundationH264CodecHelpers.QueryCodecApi(transform);

        if (codecApi is null)
        {
            return;
        }

        MediaFoundationH264CodecHelpers.TrySetCodecValue(codecApi, CodecApiAvLowLatencyMode, true);
        // Zero B-frames so each input can yield output without waiting on future frames.
        MediaFoundationH264CodecHelpers.TrySetCodecValue(codecApi, CodecApiAvEncMpvDefaultBPictureCount, 0u);
        MediaFoundationH264CodecHelpers.TrySetCodecValue(codecApi, CodecApiAvEncCommonMeanBitRate, CalculateBitrate(width, height, fps));
    }

    private static uint CalculateBitrate(int width, int height, int fps)
    {
        // Quarter of pixels per second, clamped to 4-24 Mbit/s; 1920x1080 at 30 fps gives
        // 15,552,000. The long literal keeps the product from overflowing int.
        return (uint)Math.Clamp(width * height * fps / 4L, 4_000_000L, 24_000_000L);
    }
}
