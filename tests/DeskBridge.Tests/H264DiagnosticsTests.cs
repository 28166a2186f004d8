using DeskBridge.App;

namespace DeskBridge.Tests;

public sealed class H264DiagnosticsTests
{
    [Fact]
    public void MachineWithoutH264TransformsReportsNeitherSide()
    {
        // Under the stubbed MediaFactory, which finds no transform, both counts are zero.
        var diagnostics = MediaFoundationH264Diagnostics.GetCurrent();

        Assert.True(diagnostics.MediaFoundationAvailable);
        Assert.Equal("H.264準備不足 (送信0 / 受信0)", diagnostics.StatusText);
        Assert.Equal("このPCではH.264映像ストリームに使える送信/受信MFTを検出できませんでした。", diagnostics.DetailText);
    }

    [Fact]
    public void StatusAndDetailTextsFollowTheTransformsFound()
    {
        H264TransformInfo Transform(string name, bool hardware) => new(name, hardware, Async: false, Clsid: null);
        var hardwareEncoder = Transform("HW Encoder", hardware: true);
        var softwareDecoder = Transform("SW Decoder", hardware: false);

        // The status says hardware only when both sides have a hardware transform. It says not
        // ready when either side has none.
        var oneHardwareSide = new H264EncoderDiagnostics(true, [hardwareEncoder], [softwareDecoder], "");
        Assert.Equal("H.264送受信対応 (送信1 / 受信1)", oneHardwareSide.StatusText);
        Assert.Equal(
            $"- 送信: HW Encoder / Hardware / Sync{Environment.NewLine}- 受信: SW Decoder / Software / Sync",
            oneHardwareSide.DetailText);

        var bothHardware = oneHardwareSide with { Decoders = [Transform("HW Decoder", hardware: true)] };
        Assert.Equal("H.264ハードウェア送受信対応 (送信1 / 受信1)", bothHardware.StatusText);

        var encoderOnly = oneHardwareSide with { Decoders = [] };
        Assert.Equal("H.264準備不足 (送信1 / 受信0)", encoderOnly.StatusText);
        Assert.EndsWith("- 受信: H.264デコーダなし", encoderOnly.DetailText);

        // Once Media Foundation is unavailable, the error wins over any transforms found, and its
        // message becomes the detail text.
        var failed = bothHardware with { MediaFoundationAvailable = false, ErrorMessage = "MFStartup failed" };
        Assert.Equal("Media Foundationを確認できません", failed.StatusText);
        Assert.Equal("MFStartup failed", failed.DetailText);
    }
}
