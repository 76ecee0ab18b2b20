/*
 * Contract for encrypting data into a buffer and decrypting flagged chunks, with Decrypt reporting
 * through its result whether it decrypted anything.
 */
using System;

namespace Garrato.BlobStore.Cryptography;

public interface IEncryptionProvider
{
    MemoryBuffer Encrypt(ReadOnlyMemory<byte> data);
    bool Decrypt(ReadOnlyMemory<byte> chunk, out MemoryBuffer buffer);
}
