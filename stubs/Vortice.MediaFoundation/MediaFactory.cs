// Stand-in for the Media Foundation functions of Vortice.MediaFoundation, for machines where that
// package is not served. It acts as a machine that has Media Foundation and no H.264 transform:
// startup and shutdown succeed, MFTEnumEx finds nothing, and the calls that only follow a found
// transform throw NotSupportedException.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false)
    {
        return Result.Ok;
    }

    public static Result MFShutdown()
    {
        return Result.Ok;
    }

    public static Result MFTEnumEx(
        Guid guidCategory,
        uint flags,
        RegisterTypeInfo? inputType,
        RegisterTypeInfo? outputType,
        out IntPtr activates,
        out uint activateCount)
    {
        activates = IntPtr.Zero;
        activateCount = 0;
        return Result.Ok;
    }

    public static IMFMediaType MFCreateMediaType() => throw NoTransform();

    public static IMFSample MFCreateSample() => throw NoTransform();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw NoTransform();

    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height) => throw NoTransform();

    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator) => throw NoTransform();

    internal static NotSupportedException NoTransform()
    {
        return new NotSupportedException("This Media Foundation stand-in has no transforms.");
    }
}
