using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DrasaVex.Crypto;

/// <summary>
/// 隧道数据面的 ChaCha20-Poly1305 加解密：每个报文带随机 12 字节 nonce 和 16 字节认证标签。
/// 一条连接的两个方向共用一把密钥，可在多个线程上同时使用。
/// </summary>
public sealed class DrasaVexChacha20Crypto : IDisposable
{
    public const int NonceSize = 12;
    public const int TagSize = 16;

    /// <summary>
    /// Bytes a sealed packet adds to its plaintext.
    /// </summary>
    public const int Overhead = NonceSize + TagSize;

    private readonly ChaCha20Poly1305 _aead;
    private readonly object _sync = new();

    public DrasaVexChacha20Crypto(ReadOnlySpan<byte> key)
    {
        _aead = new ChaCha20Poly1305(key);
    }

    /// <summary>
    /// The key is the SHA-256 of the shared cipher string, so both ends derive it from the same secret.
    /// </summary>
    public static DrasaVexChacha20Crypto FromSecret(string cipher)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cipher);
        return new DrasaVexChacha20Crypto(SHA256.HashData(Encoding.UTF8.GetBytes(cipher)));
    }

    /// <summary>
    /// Returns nonce | ciphertext | tag.
    /// </summary>
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        var sealedData = new byte[plaintext.Length + Overhead];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        lock (_sync)
        {
            _aead.Encrypt(nonce, plaintext, sealedData.AsSpan(NonceSize, plaintext.Length), sealedData.AsSpan(NonceSize + plaintext.Length));
        }

        return sealedData;
    }

    /// <summary>
    /// Opens what <see cref="Encrypt"/> sealed. Too short a packet throws <see cref="InvalidDataException"/>; a
    /// wrong key or altered bytes throw <see cref="CryptographicException"/>.
    /// </summary>
    public byte[] Decrypt(ReadOnlySpan<byte> sealedData)
    {
        if (sealedData.Length < Overhead)
        {
            throw new InvalidDataException($"加密报文过短：{sealedData.Length} 字节。");
        }

        var plaintext = new byte[sealedData.Length - Overhead];
        lock (_sync)
        {
            _aead.Decrypt(sealedData[..NonceSize], sealedData.Slice(NonceSize, plaintext.Length), sealedData[^TagSize..], plaintext);
        }

        return plaintext;
    }

    public void Dispose()
    {
        _aead.Dispose();
    }
}
