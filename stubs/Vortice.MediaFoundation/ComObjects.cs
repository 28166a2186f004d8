// Stand-in for the COM wrappers of Vortice.MediaFoundation (see MediaFactory.cs). None of them is
// ever created here, since the stand-in finds no transform; their members throw.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public class IMFAttributes(IntPtr nativePointer) : ComObject(nativePointer)
{
    public string GetAllocatedString(Guid guidKey) => throw MediaFactory.NoTransform();

    public uint GetUInt32(Guid guidKey) => throw MediaFactory.NoTransform();

    public Guid GetGUID(Guid guidKey) => throw MediaFactory.NoTransform();

    public Result Set(Guid guidKey, uint value) => throw MediaFactory.NoTransform();

    public Result Set(Guid guidKey, Guid value) => throw MediaFactory.NoTransform();
}

public class IMFActivate(IntPtr nativePointer) : IMFAttributes(nativePointer)
{
    /// <summary>
    /// Throws here. In Vortice.MediaFoundation, ActivateObject creates the object the activation
    /// describes.
    /// </summary>
    public T ActivateObject<T>() where T : ComObject => throw MediaFactory.NoTransform();
}

public class IMFMediaType(IntPtr nativePointer) : IMFAttributes(nativePointer);

public class IMFSample(IntPtr nativePointer) : IMFAttributes(nativePointer)
{
    public long SampleTime
    {
        get => throw MediaFactory.NoTransform();
        set => throw MediaFactory.NoTransform();
    }

    public long SampleDuration
    {
        get => throw MediaFactory.NoTransform();
        set => throw MediaFactory.NoTransform();
    }

    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.NoTransform();

    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.NoTransform();
}

public class IMFMediaBuffer(IntPtr nativePointer) : ComObject(nativePointer)
{
    public int CurrentLength
    {
        get => throw MediaFactory.NoTransform();
        set => throw MediaFactory.NoTransform();
    }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw MediaFactory.NoTransform();

    public void Unlock() => throw MediaFactory.NoTransform();
}

public class IMFTransform(IntPtr nativePointer) : ComObject(nativePointer)
{
    public IMFAttributes Attributes => throw MediaFactory.NoTransform();

    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw MediaFactory.NoTransform();

    public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw MediaFactory.NoTransform();

    public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw MediaFactory.NoTransform();

    public void SetInputType(int inputStreamID, IMFMediaType type, int flags) => throw MediaFactory.NoTransform();

    public void SetOutputType(int outputStreamID, IMFMediaType type, int flags) => throw MediaFactory.NoTransform();

    public void ProcessMessage(TMessageType message, UIntPtr param) => throw MediaFactory.NoTransform();

    public Result ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw MediaFactory.NoTransform();

    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) => throw MediaFactory.NoTransform();
}
