/*
 * Holds the results of a probe for H.264 Media Foundation transforms and turns them into status
 * and detail text. Each H264TransformInfo describes one encoder or decoder. The diagnostics record
 * derives hardware and usability flags from the two lists. StatusText and DetailText pick a
 * message from those flags, and DetailText falls back to one line per transform built by
 * BuildDetailLines and FormatTransformLine.
 */
namespace DeskBridge.App;

internal sealed record H264TransformInfo(
    string Name,
    bool Hardware,
    bool Async,
    Guid? Clsid);

internal sealed record H264EncoderDiagnostics(
    bool MediaFoundationAvailable,
    IReadOnlyList<H264TransformInfo> Encoders,
    IReadOnlyList<H264TransformInfo> Decoders,
    string ErrorMessage)
{
    public bool HasHardwareEncoder => Encoders.Any(encoder => encoder.Hardware);
    public bool HasHardwareDecoder => Decoders.Any(decoder => decoder.Hardware);
    /// <summary>
    /// A usable path needs at least one encoder and one decoder, and hardware is not required.
    /// </summary>
    public bool HasUsableSendReceivePath => Encoders.Count > 0 && Decoders.Count > 0;

    public string StatusText
    {
        get
        {
            if (!MediaFoundationAvailable)
            {
                return "Media Foundationを確認できません";
            }

            if (!HasUsableSendReceivePath)
            {
                return $"H.264準備不足 (送信{Encoders.Count} / 受信{Decoders.Count})";
            }

            // The hardware wording is used only when both sides have a hardware transform, so a
            // hardware encoder with only software decoders gets the plain message.
            return HasHardwareEncoder && HasHardwareDecoder
                ? $"H.264ハードウェア送受信対応 (送信{Encoders.Count} / 受信{Decoders.Count})"
                : $"H.264送受信対応 (送信{Encoders.Count} / 受信{Decoders.Count})";
        }
    }

    public string DetailText
    {
        get
        {
            // A non-blank error message overrides the list contents, even when transforms were
            // found.
            if (!string.IsNullOrWhiteSpace(ErrorMessage))
            {
                return ErrorMessage;
            }

            if (Encoders.Count == 0 && Decoders.Count == 0)
            {
                return "このPCではH.264映像ストリームに使える送信/受信MFTを検出できませんでした。";
            }

            return string.Join(Environment.NewLine, BuildDetailLines());
        }
    }

    /// <summary>
    /// Yields encoder lines and then decoder lines, with a placeholder line for an empty side, so
    /// both roles always appear.
    /// </summary>
    private IEnumerable<string> BuildDetailLines()
    {
        if (Encoders.Count == 0)
        {
            yield return "- 送信: H.264エンコーダなし";
        }
        else
        {
            foreach (var encoder in Encoders)
            {
                yield return FormatTransformLine("送信", encoder);
            }
        }

        if (Decoders.Count == 0)
        {
            yield return "- 受信: H.264デコーダなし";
        }
        else
        {
            foreach (var decoder in Decoders)
            {
                yield return FormatTransformLine("受信", decoder);
            }
        }
    }

    private static string FormatTransformLine(string role, H264TransformInfo transform)
    {
        var hardware = transform.Hardware ? "Hardware" : "Software";
        var async = transform.Async ? "Async" : "Sync";
        // For example, a hardware synchronous encoder named X becomes "- 送信: X / Hardware / Sync".
        return $"- {role}: {transform.Name} / {hardware} / {async}";
    }
}
