// Stand-in for the constants, enums and structs of Vortice.MediaFoundation that the App uses (see
// MediaFactory.cs), with Media Foundation's values.
namespace Vortice.MediaFoundation;

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample Sample;
    public int Status;
}

[Flags]
public enum TEnumFlags
{
    SyncMft = 0x1,
    AsyncMft = 0x2,
    Hardware = 0x4,
    SortAndFilter = 0x40
}

public enum TMessageType
{
    CommandFlush = 0x0,
    CommandDrain = 0x1,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndStreaming = 0x10000001,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003
}

/// <summary>
/// Only Progressive is declared. Media Foundation's interlace mode also has unknown, field and
/// mixed values.
/// </summary>
public enum VideoInterlaceMode
{
    Progressive = 2
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0
}

[Flags]
public enum OutputStreamInfoFlags
{
    OutputStreamProvidesSamples = 0x100,
    OutputStreamCanProvideSamples = 0x200
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public static readonly Guid TransformFlagsAttribute = new("9359bb7e-6275-46c4-a025-1c01e45f1a86");
    public static readonly Guid MftTransformClsidAttribute = new("6821c42b-65a4-4e82-99bc-9a88205ecd0c");
    public static readonly Guid MftEnumHardwareUrlAttribute = new("2fb866ac-b078-4942-ab6c-003d05cda674");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}
