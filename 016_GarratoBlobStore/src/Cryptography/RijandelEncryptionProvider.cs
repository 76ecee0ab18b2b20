/*
 * Encrypts and decrypts chunks with AES, using a key and IV derived once in the constructor
 * through PBKDF2. Encrypt puts two header bytes, a compression flag and then an encryption flag,
 * in front of the ciphertext, and Decrypt reads them to decide whether any work is needed. Both
 * methods return rented memory wrapped with its real length, because pooled memory may be longer
 * than requested.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Garrato.BlobStore.Cryptography;

public class RijandelEncryptionProvider : IEncryptionProvider
{
    private const string _neverChangeGuid = "<ENCRYPTION-PASSWORD>";

    private static readonly byte[] _salt =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    private readonly Aes _aes;

    public RijandelEncryptionProvider()
    {
        var pdb = new Rfc2898DeriveBytes(_neverChangeGuid, _salt);    
        _aes = Aes.Create();
        // A 32-byte key selects AES-256, and the IV is the next 16 bytes of the same derivation.
        _aes.Key = pdb.GetBytes(32);
        _aes.IV = pdb.GetBytes(16);       
    }

    public MemoryBuffer Encrypt(ReadOnlyMemory<byte> data)
    {
        using var encryptor = _aes.CreateEncryptor();        
        if (!MemoryMarshal.TryGetArray(data, out var segment))
        {
            throw new Exception("Failed to get array from memory");
        }
        
        var outputBuffer = encryptor.TransformFinalBlock(segment.Array!, segment.Offset, data.Length);
        var finalOutput = MemoryPool<byte>.Shared.Rent(outputBuffer.Length + 2);
        // Byte 0 set to 0 marks the data as not compressed, and byte 1 set to 1 marks it as
        // encrypted.
        finalOutput.Memory.Span[0] = 0;
        finalOutput.Memory.Span[1] = 1;
        outputBuffer.CopyTo(finalOutput.Memory[2..].Span);
        return new MemoryBuffer(finalOutput, outputBuffer.Length + 2);
    }

    public bool Decrypt(ReadOnlyMemory<byte> chunk, out MemoryBuffer buffer)
    {
        var isCompressed = chunk.Span[0] == 1;
        var isEncrypted = chunk.Span[1] == 1;
        // Each flag byte must be exactly 0 or 1; any other value throws.
        if ((!isCompressed && chunk.Span[0] != 0) || (!isEncrypted && chunk.Span[1] != 0))
        {
            throw new Exception("Unknown compression or encryption status");
        }
        
        // A chunk that is not encrypted returns false with a default buffer.
        if (!isEncrypted)
        {
            buffer = default;
            return false;
        }
        
        if (!MemoryMarshal.TryGetArray(chunk, out var segment))
        {
            throw new InvalidOperationException("Unable to get the underlying array");
        }


        const int notUsed = 2;
        var outputBuffer = ArrayPool<byte>.Shared.Rent(chunk.Length * 2 );
        
        var transformer = _aes.CreateDecryptor();
        var finalSize = 0;
        var readPos = segment.Offset + 2;
        // Decrypts one block per pass, starting after the header, and stops before the last block,
        // which goes to TransformFinalBlock for padding removal. With 48 ciphertext bytes after
        // the header and 16-byte blocks, readPos moves 2, 18, 34. Since 34 is not below
        // 50-2-16=32, the loop ends and the block at 34 is the final one.
        do
        {
            var outputSize =
                transformer.TransformBlock(segment.Array, readPos, transformer.InputBlockSize, outputBuffer,
                    finalSize);
            finalSize += outputSize;
            readPos += transformer.InputBlockSize;
        } while (readPos < segment.Offset + segment.Count - notUsed - transformer.InputBlockSize);
        
        var finalBlockBuffer = transformer.TransformFinalBlock(segment.Array!, readPos, segment.Offset + segment.Count - readPos);
        finalBlockBuffer.CopyTo(outputBuffer, finalSize);
        finalSize += finalBlockBuffer.Length;

        var buf = MemoryPool<byte>.Shared.Rent(finalSize);
        outputBuffer.AsMemory()[..finalSize].CopyTo(buf.Memory);
        
        ArrayPool<byte>.Shared.Return(outputBuffer);

        buffer = new MemoryBuffer(buf, finalSize);
        return true;
    }
}
