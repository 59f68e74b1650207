/*
 * AES encryption and decryption of byte arrays with a caller-supplied key, plus SHA-256 digests of
 * streams and buffers as lowercase hex strings. Both AES methods take the IV from the same static
 * Keys array. Data encrypted by AESEncrypt can therefore only be decrypted by AESDecrypt with the
 * same key while that array is unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CoreLib.Utils;

public static class SecurityExtension
{
    /// <summary>
    /// Used as the IV by both AESEncrypt and AESDecrypt; changing it makes previously encrypted
    /// data undecryptable.
    /// </summary>
    private static byte[] Keys = new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    /// <summary>
    /// Uses the Aes.Create defaults, which are CBC mode with PKCS7 padding, so the output is padded
    /// to a multiple of 16 bytes (for example, 20 plain bytes give 32). The key length must be a
    /// valid AES size, or creating the encryptor throws.
    /// </summary>
    public static byte[] AESEncrypt(this byte[] plain, ReadOnlySpan<byte> key)
    {
        var localKey = key.ToArray();
        var localIv = Keys;
        var plainBytes = plain;
        using var aes = Aes.Create();
        using var memoryStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(localKey, localIv), CryptoStreamMode.Write);
        cryptoStream.Write(plainBytes, 0, plainBytes.Length);
        // FlushFinalBlock writes the padded last block. Without it, the final block would be
        // missing from memoryStream when it is read.
        cryptoStream.FlushFinalBlock();
        return memoryStream.ToArray();
    }

    /// <summary>
    /// An empty cipher text throws ArgumentNullException rather than returning an empty array. A
    /// wrong key or IV normally surfaces as a CryptographicException while padding is removed
    /// during reading.
    /// </summary>
    public static byte[] AESDecrypt(byte[] cipherText, ReadOnlySpan<byte> key)
    {
        if (cipherText == null || cipherText.Length == 0)
            throw new ArgumentNullException(nameof(cipherText));
        if (key == null || key.Length <= 0)
            throw new ArgumentNullException(nameof(key));

        using var aesObj = Aes.Create();
        aesObj.Key = key.ToArray();
        aesObj.IV = Keys;
        var decryptor = aesObj.CreateDecryptor(aesObj.Key, aesObj.IV);
        using var memoryStream = new MemoryStream(cipherText);
        using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
        var block = new byte[200];
        using var resultStream = new MemoryStream();
        var n = 0;
        // Decrypted bytes are copied out in chunks of up to 200 bytes until Read returns 0.
        while ((n = cryptoStream.Read(block, 0, block.Length)) > 0)
        {
            resultStream.Write(block, 0, n);
        }

        return resultStream.ToArray();
    }

    public static string Sha256(Stream stream)
    {
        using var sha = SHA256.Create();
        // The whole stream is hashed from offset 0, whatever the current position is. The finally
        // block restores the caller's position even if hashing throws, and a non-seekable stream
        // is rejected with NotSupportedException.
        if (stream.CanSeek)
        {
            var position = stream.Position;
            try
            {
                stream.Seek(0, SeekOrigin.Begin);
                return string.Join("", sha.ComputeHash(stream).Select(i => i.ToString("x2")));
            }
            finally
            {
                stream.Seek(position, SeekOrigin.Begin);
            }
        }

        throw new NotSupportedException();
    }

    public static string Sha256(byte[] buffer)
    {
        using var sha = SHA256.Create();
        // Each hash byte becomes two lowercase hex digits, giving a 64-character string.
        return string.Join("", sha.ComputeHash(buffer).Select(i => i.ToString("x2")));
    }
}
