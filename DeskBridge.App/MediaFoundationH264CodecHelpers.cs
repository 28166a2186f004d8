using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace DeskBridge.App;

/// <summary>
/// The steps MediaFoundationH264Encoder and MediaFoundationH264Decoder share: samples in, frames
/// out, codec options, and NV12 conversion with BT.601 limited-range coefficients.
/// </summary>
internal static class MediaFoundationH264CodecHelpers
{
    private const int TransformNeedMoreInput = unchecked((int)0xC00D6D72);
    private const int TransformStreamChange = unchecked((int)0xC00D6D61);

    public static bool IsRecoverableMediaFoundationException(Exception exception)
    {
        return exception is SharpGenException or COMException or InvalidOperationException or NotSupportedException;
    }

    /// <summary>
    /// Null when the transform does not offer ICodecAPI.
    /// </summary>
    public static ICodecApi? QueryCodecApi(IMFTransform transform)
    {
        try
        {
            return Marshal.GetObjectForIUnknown(transform.NativePointer) as ICodecApi;
        }
        catch (Exception exception) when (IsRecoverableMediaFoundationException(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// False when the codec refuses the value; options are hints, so the caller goes on either way.
    /// </summary>
    public static bool TrySetCodecValue(ICodecApi codecApi, Guid api, object value)
    {
        try
        {
            return codecApi.SetValue(api, ref value) >= 0;
        }
        catch (Exception exception) when (IsRecoverableMediaFoundationException(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps the bytes in one memory buffer; frame index times duration gives the sample time.
    /// </summary>
    public static IMFSample CreateH264Sample(byte[] bytes, long frameIndex, long frameDuration)
    {
        using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes.Length);
        buffer.Lock(out var pointer, out _, out _);
        try
        {
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
        }
        finally
        {
            buffer.Unlock();
        }

        buffer.CurrentLength = bytes.Length;
        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = frameIndex * frameDuration;
        sample.SampleDuration = frameDuration;
        return sample;
    }

    /// <summary>
    /// Scales the bitmap to width x height and converts it to NV12: a full-size Y plane followed by
    /// interleaved U and V taken from the top-left pixel of each 2x2 block.
    /// </summary>
    public static IMFSample CreateNv12SampleFromBitmap(Bitmap source, int width, int height, long frameIndex, long frameDuration)
    {
        using var scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(scaled))
        {
            graphics.DrawImage(source, 0, 0, width, height);
        }

        var data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var bgra = new byte[data.Stride * height];
        Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
        scaled.UnlockBits(data);

        var nv12 = new byte[width * height * 3 / 2];
        var chromaOffset = width * height;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var pixel = y * data.Stride + x * 4;
                int b = bgra[pixel], g = bgra[pixel + 1], r = bgra[pixel + 2];
                nv12[y * width + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                if ((x & 1) == 0 && (y & 1) == 0)
                {
                    var chroma = chromaOffset + y / 2 * width + x;
                    nv12[chroma] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    nv12[chroma + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            }
        }

        // The sample only wraps bytes, whatever format they are in.
        return CreateH264Sample(nv12, frameIndex, frameDuration);
    }

    /// <summary>
    /// Returns the bytes of one output frame, or null when the transform needs more input. A format
    /// change, which decoders announce before their first frame, selects NV12 output again and asks
    /// once more.
    /// </summary>
    public static byte[]? TryProcessOutput(IMFTransform transform, int width, int height)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var info = transform.GetOutputStreamInfo(0);
            var transformProvidesSamples = ((OutputStreamInfoFlags)info.Flags &
                (OutputStreamInfoFlags.OutputStreamProvidesSamples | OutputStreamInfoFlags.OutputStreamCanProvideSamples)) != 0;
            IMFSample? allocated = null;
            if (!transformProvidesSamples)
            {
                allocated = MediaFactory.MFCreateSample();
                using var buffer = MediaFactory.MFCreateMemoryBuffer(Math.Max((int)info.Size, width * height * 3 / 2));
                allocated.AddBuffer(buffer);
            }

            var output = new OutputDataBuffer { StreamID = 0, Sample = allocated! };
            try
            {
                var result = transform.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
                if (result.Code == TransformNeedMoreInput)
                {
                    return null;
                }

                if (result.Code == TransformStreamChange)
                {
                    for (var typeIndex = 0; ; typeIndex++)
                    {
                        using var type = transform.GetOutputAvailableType(0, typeIndex);
                        if (type.GetGUID(MediaTypeAttributeKeys.Subtype) == VideoFormatGuids.NV12)
                        {
                            transform.SetOutputType(0, type, 0);
                            break;
                        }
                    }

                    continue;
                }

                result.CheckError();
                using var frame = output.Sample.ConvertToContiguousBuffer();
                frame.Lock(out var pointer, out _, out var length);
                try
                {
                    var bytes = new byte[length];
                    Marshal.Copy(pointer, bytes, 0, length);
                    return bytes;
                }
                finally
                {
                    frame.Unlock();
                }
            }
            finally
            {
                if (!ReferenceEquals(output.Sample, allocated))
                {
                    output.Sample?.Dispose();
                }

                allocated?.Dispose();
            }
        }

        return null;
    }

    /// <summary>
    /// Converts NV12 rows of the given stride to a frozen BGR bitmap, which may cross threads.
    /// </summary>
    public static BitmapSource ConvertNv12ToBitmapSource(byte[] nv12, int width, int height, int stride)
    {
        var bgr = new byte[width * height * 3];
        var chromaOffset = stride * height;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var luma = 298 * (nv12[y * stride + x] - 16);
                var chroma = chromaOffset + y / 2 * stride + (x & ~1);
                var u = nv12[chroma] - 128;
                var v = nv12[chroma + 1] - 128;
                var pixel = (y * width + x) * 3;
                bgr[pixel] = (byte)Math.Clamp((luma + 516 * u + 128) >> 8, 0, 255);
                bgr[pixel + 1] = (byte)Math.Clamp((luma - 100 * u - 208 * v + 128) >> 8, 0, 255);
                bgr[pixel + 2] = (byte)Math.Clamp((luma + 409 * v + 128) >> 8, 0, 255);
            }
        }

        var bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, bgr, width * 3);
        bitmap.Freeze();
        return bitmap;
    }

    public static string? TryGetString(IMFAttributes attributes, Guid key)
    {
        return MediaFoundationH264Diagnostics.TryGetString(attributes, key);
    }
}

/// <summary>
/// The codec options interface of an encoder or decoder transform. Only SetValue is called; the
/// slots before it are declared to keep the interface's method order.
/// </summary>
[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecApi
{
    void IsSupported();

    void IsModifiable();

    void GetParameterRange();

    void GetParameterValues();

    void GetDefaultValue();

    void GetValue();

    [PreserveSig]
    int SetValue(in Guid api, [MarshalAs(UnmanagedType.Struct)] ref object value);
}
