/*
 * Produces Base64 SHA-256 digests of byte data, and derives a hash-of-hash by appending a fixed
 * constant to a hash string and hashing its UTF-8 bytes.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Garrato.BlobStore;

public static class HashingTools
{
    /// <summary>
    /// Changing this value changes every derived hash-of-hash.
    /// </summary>
    private static readonly string _neverChangeGuid = "908CA05EB153AB4F9C734F3091407BB6987EB53CF3A5B44BACF57B93C167A9CC";

    public static string ComputeHashStr(this ReadOnlySpan<byte> blob)
    {
        // SHA-256 output is always 32 bytes, so a stack buffer suffices; its Base64 form is 44
        // characters.
        Span<byte> hashedInput = stackalloc byte[32];
        SHA256.HashData(blob, hashedInput);
        return Convert.ToBase64String(hashedInput);
    }

    public static string ComputeHashStr(this ReadOnlyMemory<byte> blob)
    {
        Span<byte> hashedInput = stackalloc byte[32];
        SHA256.HashData(blob.Span, hashedInput);
        return Convert.ToBase64String(hashedInput);
    }

    public static string ComputeHashStr(this byte[] blob)
    {
        Span<byte> hashedInput = stackalloc byte[32];
        SHA256.HashData(blob, hashedInput);
        return Convert.ToBase64String(hashedInput);
    }

    public static string CreateHashOfHash(string hash)
    {
        var full =  hash + _neverChangeGuid;
        // Sized by character count, which equals the UTF-8 byte count only for ASCII input such as
        // Base64 hashes.
        var bytes = new byte[full.Length];
        var span = new Span<byte>(bytes);
        Encoding.UTF8.GetBytes(full, span);
        return ComputeHashStr(span);
    }

    public static IEnumerable<string> CreateHashOfHash(this IEnumerable<string> hashes)
    {
        // Lazy: each hash-of-hash is computed only as the sequence is enumerated.
        return hashes.Select(hash => CreateHashOfHash(hash));
    }
}
