/*
 * Computes a file's MD5 by streaming it in 64 KiB chunks and returns the 16-byte hash as a Base64
 * string of 24 characters.
 */
using System.Security.Cryptography;

namespace IxdeTec.Transmission.Client.Services.Checksum;

public static class ChecksumCalculator
{
    public static async Task<string> ComputeMd5ForFileAsync(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        
        using var md5Algorithm = MD5.Create();

        var buffer = new byte[64 * 1024];
        int bytes;
        while ((bytes = await stream.ReadAsync(buffer)) != 0)
        {
            md5Algorithm.TransformBlock(buffer, 0, bytes, buffer, 0);
        }

        // After the loop, bytes is 0, so this call feeds no data and only finalizes the hash. An
        // empty file yields the MD5 of empty input.
        md5Algorithm.TransformFinalBlock(buffer, 0, bytes);

        return Convert.ToBase64String(md5Algorithm.Hash ?? []);
    }
}
