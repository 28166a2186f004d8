using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeskBridge.Network;

/// <summary>
/// Writes packets to one TCP stream, one whole frame at a time. A frame is a 4-byte big-endian
/// length and a UTF-8 JSON body; with a key the body is sealed with AES-GCM and sent as nonce, tag
/// and cipher text.
/// </summary>
public sealed class PacketSender
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
    };

    private readonly Stream _stream;
    private readonly byte[]? _key;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public PacketSender(Stream stream, byte[]? key = null)
    {
        _stream = stream;
        _key = key;
    }

    /// <summary>
    /// Set when a write failed after it started, which may leave part of a frame on the stream, so
    /// nothing more can be sent on it. A send cancelled while waiting for its turn leaves it clear.
    /// </summary>
    public bool IsStreamPoisoned { get; private set; }

    public async Task SendAsync(InputPacket packet, CancellationToken cancellationToken = default)
    {
        var frame = EncodeFrame(packet, _key);
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (IsStreamPoisoned)
            {
                throw new IOException("The packet stream was broken by an earlier failed send.");
            }

            try
            {
                await _stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                IsStreamPoisoned = true;
                throw;
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Writes one frame without a key, for the Ping and Pong of the handshake.
    /// </summary>
    internal static async Task WriteHandshakeAsync(Stream stream, InputPacket packet, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(EncodeFrame(packet, null), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The end of the stream throws EndOfStreamException; a body that the key does not open throws
    /// CryptographicException.
    /// </summary>
    internal static async Task<InputPacket> ReadAsync(Stream stream, byte[]? key, CancellationToken cancellationToken)
    {
        var header = new byte[sizeof(int)];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);

        if (key is not null)
        {
            var plain = new byte[body.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(body.AsSpan(0, NonceSize), body.AsSpan(NonceSize + TagSize), body.AsSpan(NonceSize, TagSize), plain);
            body = plain;
        }

        return JsonSerializer.Deserialize<InputPacket>(body, JsonOptions)
            ?? throw new InvalidDataException("The packet is empty.");
    }

    private static byte[] EncodeFrame(InputPacket packet, byte[]? key)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(packet, JsonOptions);
        var bodyLength = key is null ? json.Length : NonceSize + TagSize + json.Length;
        var frame = new byte[sizeof(int) + bodyLength];
        BinaryPrimitives.WriteInt32BigEndian(frame, bodyLength);
        var body = frame.AsSpan(sizeof(int));

        if (key is null)
        {
            json.CopyTo(body);
            return frame;
        }

        var nonce = body[..NonceSize];
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, json, body[(NonceSize + TagSize)..], body.Slice(NonceSize, TagSize));
        return frame;
    }
}
