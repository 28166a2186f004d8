using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace DeskBridge.App;

/// <summary>
/// Wraps a synchronous H.264 decoder MFT that outputs NV12 and converts it to a BitmapSource; owns
/// its own session.
/// </summary>
internal sealed class MediaFoundationH264Decoder : IDisposable
{
    private static readonly Guid CodecApiAvLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    private readonly MediaFoundationSession _session;
    private readonly IMFTransform _transform;
    private readonly int _width;
    private readonly int _height;
    private readonly long _frameDuration;
    private long _frameIndex;
    private bool _disposed;

    private MediaFoundationH264Decoder(MediaFoundationSession session, IMFTransform transform, int width, int height, int fps)
    {
        _session = session;
        _transform = transform;
        _width = width;
        _height = height;
        _frameDuration = TimeSpan.TicksPerSecond / Math.Max(1, fps);
    }

    public static bool IsSupported()
    {
        try
        {
            using var _ = MediaFoundationSession.Start();
            using var activate = FindH264Decoder();
            return activate is not null;
        }
        catch (Exception exception) when (MediaFoundationH264CodecHelpers.IsRecoverableMediaFoundationException(exception))
        {
            return false;
        }
    }

    public static MediaFoundationH264Decoder Create(int width, int height, int fps)
    {
        // Sizes are rounded as in the encoder so both ends agree on the frame size.
        width = Math.Max(2, width & ~1);
        height = Math.Max(2, height & ~1);
        fps = Math.Clamp(fps, 15, 60);

        var session = MediaFoundationSession.Start();
        IMFTransform? transform = null;
        try
        {
            // Unlike the encoder, any synchronous decoder is accepted, the first in sorted order.
            using var activate = FindH264Decoder()
                ?? throw new NotSupportedException("No H.264 decoder MFT was found.");
            transform = activate.ActivateObject<IMFTransform>();

            ConfigureDecoder(transform, width, height);
            transform.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
            transform.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);

            return new MediaFoundationH264Decoder(session, transform, width, height, fps);
        }
        catch
        {
            transform?.Dispose();
            session.Dispose();
            throw;
        }
    }

    public BitmapSource? Decode(byte[] bytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        using var sample = MediaFoundationH264CodecHelpers.CreateH264Sample(bytes, _frameIndex++, _frameDuration);
        _transform.ProcessInput(0, sample, 0);

        // If no frame comes out, a drain forces buffered output; this trades pipeline depth for
        // one picture per input. Every drained frame is read so the decoder takes input again, and
        // the newest is shown.
        var output = MediaFoundationH264CodecHelpers.TryProcessOutput(_transform, _width, _height);
        if (output is null)
        {
            _transform.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
            while (MediaFoundationH264CodecHelpers.TryProcessOutput(_transform, _width, _height) is { } drained)
            {
                output = drained;
            }
        }

        // Returns null when even the drain produced no frame.
        return output is null ? null : MediaFoundationH264CodecHelpers.ConvertNv12ToBitmapSource(output, _width, _height, GetOutputStride());
    }

    /// <summary>
    /// Uses the negotiated row stride when it is at least the width; otherwise, or if the query
    /// fails, assumes tightly packed rows.
    /// </summary>
    private int GetOutputStride()
    {
        try
        {
            using var outputType = _transform.GetOutputCurrentType(0);
            var stride = (int)outputType.GetUInt32(MediaTypeAttributeKeys.DefaultStride);
            if (stride >= _width)
            {
                return stride;
            }
        }
        catch (Exception exception) when (MediaFoundationH264CodecHelpers.IsRecoverableMediaFoundationException(exception))
        {
        }

        return _width;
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
            _transform.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
            _transform.ProcessMessage(TMessageType.CommandDrain, UIntPtr.Zero);
        }
        catch (SharpGenException)
        {
        }

        _transform.Dispose();
        _session.Dispose();
    }

    private static IMFActivate? FindH264Decoder()
    {
        const uint flags = (uint)(TEnumFlags.SyncMft | TEnumFlags.SortAndFilter);
        var inputType = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264
        };
        var outputType = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.NV12
        };

        MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoDecoder, flags, inputType, outputType, out var activatesPointer, out var count);
        if (activatesPointer == IntPtr.Zero || count == 0)
        {
            return null;
        }

        try
        {
            // Only the first entry is wrapped; the references of any further entries are released.
            for (var index = 1; index < count; index++)
            {
                Marshal.Release(Marshal.ReadIntPtr(activatesPointer, index * IntPtr.Size));
            }

            var activatePointer = Marshal.ReadIntPtr(activatesPointer);
            return activatePointer == IntPtr.Zero ? null : new IMFActivate(activatePointer);
        }
        finally
        {
            Marshal.FreeCoTaskMem(activatesPointer);
        }
    }

    private static void ConfigureDecoder(IMFTransform transform, int width, int height)
    {
        try
        {
            transform.Attributes.Set(CodecApiAvLowLatencyMode, 1u).CheckError();
        }
        catch (Exception exception) when (MediaFoundationH264CodecHelpers.IsRecoverableMediaFoundationException(exception))
        {
        }

        var codecApi = MediaFoundationH264CodecHelpers.QueryCodecApi(transform);
        if (codecApi is not null)
        {
            MediaFoundationH264CodecHelpers.TrySetCodecValue(codecApi, CodecApiAvLowLatencyMode, true);
        }

        // For decoders the input type is set first, then the NV12 output type, the reverse of the
        // encoder.
        using var inputType = MediaFactory.MFCreateMediaType();
        inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        inputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264).CheckError();
        MediaFactory.MFSetAttributeSize(inputType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height).CheckError();
        transform.SetInputType(0, inputType, 0);

        using var outputType = MediaFactory.MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12).CheckError();
        outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
        MediaFactory.MFSetAttributeSize(outputType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height).CheckError();
        transform.SetOutputType(0, outputType, 0);
    }
}
