using System.Text;

namespace LanvoTec.Utils;

/// <summary>
/// AES-GCM for stored credentials. Values carrying the "enc:v1:" prefix are encrypted; anything
/// else counts as plain text.
/// </summary>
public static class CredentialEncryption
{
    public const string Prefix = "enc:v1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // 32-byte AES-256 key (base64).
    private static readonly byte[] Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    public static string Encrypt(string plainText)
    {
        var plaintext = Encoding.UTF8.GetBytes(plainText);
        // Layout before base64 is a 12-byte nonce, then a 16-byte tag, then ciphertext as long as
        // the UTF-8 text, e.g. 5 bytes of text give 33 bytes.
        var buffer = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = buffer.AsSpan(0, NonceSize);
        var tag = buffer.AsSpan(NonceSize, TagSize);
        var ciphertext = buffer.AsSpan(NonceSize + TagSize);

        // A fresh random nonce on each call, so the same text encrypts to a different value every
        // time.
#if NETFRAMEWORK
        using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            random.GetBytes(buffer, 0, NonceSize);
#else
        System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
#endif
        using var aes = new System.Security.Cryptography.AesGcm(Key, TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);

        return Prefix + Convert.ToBase64String(buffer);
    }

    public static string Decrypt(string storedValue)
    {
        // Values without the prefix pass through unchanged, so plain and encrypted values can be
        // stored side by side.
        if (!IsEncrypted(storedValue))
        {
            return storedValue;
        }

        var buffer = Convert.FromBase64String(storedValue[Prefix.Length..]);
        var nonce = buffer.AsSpan(0, NonceSize);
        var tag = buffer.AsSpan(NonceSize, TagSize);
        var ciphertext = buffer.AsSpan(NonceSize + TagSize);
        var plaintext = new byte[ciphertext.Length];

        using var aes = new System.Security.Cryptography.AesGcm(Key, TagSize);
        // Throws when the tag does not match, e.g. for a value altered after encryption.
        aes.Decrypt(nonce, ciphertext, tag, plaintext);

        return Encoding.UTF8.GetString(plaintext);
    }

    public static bool IsEncrypted(string storedValue) =>
        storedValue.StartsWith(Prefix, StringComparison.Ordinal);
}
