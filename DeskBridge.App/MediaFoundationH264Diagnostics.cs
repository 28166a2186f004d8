using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace DeskBridge.App;

/// <summary>
/// Probes the installed H.264 encoder and decoder transforms and never throws for the caught Media
/// Foundation failures; they become a result with MediaFoundationAvailable false and the exception
/// message.
/// </summary>
internal static class MediaFoundationH264Diagnostics
{
    /// <summary>
    /// Caps how many enumerated transforms are read, so at most 32 entries are reported even if
    /// more are registered.
    /// </summary>
    private const int MaxTransformCount = 32;

    /// <summary>
    /// ExecutionAndPublication runs the probe once even under concurrent first calls; a failed
    /// probe is cached too, since GetCurrent returns rather than throws for the caught types.
    /// </summary>
    private static readonly Lazy<H264EncoderDiagnostics> Cached =
        new(GetCurrent, LazyThreadSafetyMode.ExecutionAndPublication);

    public static H264EncoderDiagnostics GetCurrentCached()
    {
        return Cached.Value;
    }

    public static H264EncoderDiagnostics GetCurrent()
    {
        var started = false;
        try
        {
            MediaFactory.MFStartup(true).CheckError();
            // Set only after startup succeeds, so the finally block never calls MFShutdown without
            // a matching MFStartup.
            started = true;

            // A null input type matches any input, so this lists every encoder that can produce
            // H.264.
            var encoders = EnumerateTransforms(
                TransformCategoryGuids.VideoEncoder,
                inputType: null,
                outputType: CreateH264TypeInfo()).ToArray();
            var decoders = EnumerateTransforms(
                TransformCategoryGuids.VideoDecoder,
                inputType: CreateH264TypeInfo(),
                outputType: null).ToArray();

            return new H264EncoderDiagnostics(
                MediaFoundationAvailable: true,
                Encoders: encoders,
                Decoders: decoders,
                ErrorMessage: null);
        }
        catch (Exception exception) when (
            exception is SharpGenException or COMException or InvalidOperationException or NotSupportedException)
        {
            return new H264EncoderDiagnostics(
                MediaFoundationAvailable: false,
                Encoders: Array.Empty<H264TransformInfo>(),
                Decoders: Array.Empty<H264TransformInfo>(),
                ErrorMessage: exception.Message);
        }
        finally
        {
            // A shutdown failure is swallowed so it cannot replace the diagnostics result being
            // returned.
            if (started)
            {
                try
                {
                    MediaFactory.MFShutdown().CheckError();
                }
                catch (SharpGenException)
                {
                }
            }
        }
    }

    private static RegisterTypeInfo CreateH264TypeInfo()
    {
        return new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264
        };
    }

    private static IEnumerable<H264TransformInfo> EnumerateTransforms(
        Guid category,
        RegisterTypeInfo? inputType,
        RegisterTypeInfo? outputType)
    {
        // Includes async and hardware transforms because this only reports what exists; the
        // encoder itself enumerates only synchronous ones.
        const uint flags = (uint)(TEnumFlags.SyncMft | TEnumFlags.AsyncMft | TEnumFlags.Hardware | TEnumFlags.SortAndFilter);

        MediaFactory.MFTEnumEx(category, flags, inputType, outputType, out var activatesPointer, out var count);
        if (activatesPointer == IntPtr.Zero || count == 0)
        {
            return Array.Empty<H264TransformInfo>();
        }

        try
        {
            var transforms = new List<H264TransformInfo>();
            // Only the first safeCount pointers are wrapped; the rest are never wrapped or
            // released here, only the array itself is freed below.
            var safeCount = Math.Min((int)count, MaxTransformCount);
            for (var index = 0; index < safeCount; index++)
            {
                var activatePointer = Marshal.ReadIntPtr(activatesPointer, index * IntPtr.Size);
                if (activatePointer == IntPtr.Zero)
                {
                    continue;
                }

                // Disposing the wrapper releases the reference MFTEnumEx handed out for this
                // entry.
                using var activate = new IMFActivate(activatePointer);
                transforms.Add(ReadTransformInfo(activate));
            }

            return transforms;
        }
        finally
        {
            // The pointer array is allocated by MFTEnumEx and must be freed with CoTaskMem even
            // when reading an entry throws.
            Marshal.FreeCoTaskMem(activatesPointer);
        }
    }

    private static H264TransformInfo ReadTransformInfo(IMFActivate activate)
    {
        var name = TryGetString(activate, TransformAttributeKeys.MftFriendlyNameAttribute) ?? "H.264 MFT";
        var flags = TryGetUInt32(activate, TransformAttributeKeys.TransformFlagsAttribute);
        var clsid = TryGetGuid(activate, TransformAttributeKeys.MftTransformClsidAttribute);
        // Counts as hardware when the hardware URL attribute exists or the flags carry the
        // hardware bit; a missing flags attribute leaves both flag checks false.
        var isHardware = TryGetString(activate, TransformAttributeKeys.MftEnumHardwareUrlAttribute) is not null
            || (flags is { } value && (value & (uint)TEnumFlags.Hardware) != 0);
        var isAsync = flags is { } asyncFlags && (asyncFlags & (uint)TEnumFlags.AsyncMft) != 0;

        return new H264TransformInfo(name, isHardware, isAsync, clsid);
    }

    /// <summary>
    /// Missing attributes surface as SharpGenException, mapped to null so one absent attribute does
    /// not fail the whole entry.
    /// </summary>
    internal static string? TryGetString(IMFAttributes attributes, Guid key)
    {
        try
        {
            return attributes.GetAllocatedString(key);
        }
        catch (SharpGenException)
        {
            return null;
        }
    }

    private static uint? TryGetUInt32(IMFAttributes attributes, Guid key)
    {
        try
        {
            return attributes.GetUInt32(key);
        }
        catch (SharpGenException)
        {
            return null;
        }
    }

    private static Guid? TryGetGuid(IMFAttributes attributes, Guid key)
    {
        try
        {
            return attributes.GetGUID(key);
        }
        catch (SharpGenException)
        {
            return null;
        }
    }
}
