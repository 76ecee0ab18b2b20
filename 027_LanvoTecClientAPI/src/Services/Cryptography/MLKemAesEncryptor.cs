/*
 * Performs hybrid encryption: ML-KEM encapsulation against a public key yields a KEM ciphertext
 * and a shared secret, and the secret's first 32 bytes become the AES key for the string. The AES
 * output starts with a fresh 16-byte random IV followed by the ciphertext. Decryption decapsulates
 * the same secret from the KEM ciphertext with the private key, reads the IV back and decrypts the
 * rest. The Try methods catch every exception and return it in the Error slot instead of throwing.
 */
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.IO;
using System.Security.Cryptography;

namespace LanvoTec.Client.API.Services.Cryptography
{
  public static class MLKemAesEncryptor
  {
    public static (byte[] EncryptedData, byte[] CipherText, Exception? Error) TryEncrypt(byte[] publicKey, string data, MLKemParameters param)
    {
      try
      {
        var (cipherText, sharedSecret) = EncapsulateSharedSecret(param, publicKey);
        var encryptedData = EncryptDataWithAes(data, sharedSecret);
        return (encryptedData, cipherText, null);
      }
      catch (Exception ex)
      {
        return (null, null, ex);
      }
    }

    public static (string? Data, Exception? Error) TryDecrypt(byte[] privateKey, byte[] encryptedPayload, byte[] cipherText, MLKemParameters param)
    {
      try
      {
        var sharedSecret = DecapsulateSharedSecret(privateKey, cipherText, param);
        var decryptedData = DecryptDataWithAes(encryptedPayload, sharedSecret);
        return (decryptedData, null);
      }
      catch (Exception ex)
      {
        return (null, ex);
      }
    }

    /// <summary>
    /// Aes.Create() defaults to CBC with PKCS7 padding, matching EncryptDataWithAes. A secret
    /// shorter than 32 bytes would be zero-padded, while ML-KEM's 32-byte secret fills the key
    /// exactly.
    /// </summary>
    private static string DecryptDataWithAes(byte[] encryptedPayload, byte[] sharedSecret)
    {
      byte[] key = new byte[32];
      Array.Copy(sharedSecret, key, Math.Min(32, sharedSecret.Length));

      using (Aes aes = Aes.Create())
      {
        aes.Key = key;
        using (MemoryStream memoryStream = new MemoryStream(encryptedPayload))
        {
          byte[] iv = new byte[16];
          // The stream is left at position 16, so the CryptoStream below sees only the ciphertext
          // after the IV.
          memoryStream.Read(iv, 0, iv.Length);
          aes.IV = iv;
          using (ICryptoTransform decryptor = aes.CreateDecryptor())
          using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
          using (StreamReader reader = new StreamReader(cryptoStream))
          {
            // StreamReader defaults to UTF-8, matching the StreamWriter used for encryption.
            // Failures here, such as invalid padding, propagate to the catch in TryDecrypt.
            return reader.ReadToEnd();
          }
        }
      }
    }

    private static (byte[] cipherText, byte[] sharedSecret) EncapsulateSharedSecret(MLKemParameters param, byte[] publicKey)
    {
      var kemEncapsulator = new MLKemEncapsulator(param);
      MLKemPublicKeyParameters publicKeyParams = MLKemPublicKeyParameters.FromEncoding(param, publicKey);
      kemEncapsulator.Init(publicKeyParams);
      // Buffer sizes come from the parameter set: for ML-KEM-768 the encapsulation is 1088 bytes
      // and the secret 32 bytes.
      byte[] cipherText = new byte[kemEncapsulator.EncapsulationLength];
      byte[] sharedSecret = new byte[kemEncapsulator.SecretLength];
      kemEncapsulator.Encapsulate(cipherText, 0, cipherText.Length, sharedSecret, 0, sharedSecret.Length);

      return (cipherText, sharedSecret);
    }

    private static byte[] EncryptDataWithAes(string data, byte[] sharedSecret)
    {
      byte[] key = new byte[32];
      Array.Copy(sharedSecret, key, Math.Min(32, sharedSecret.Length));

      Aes aes = Aes.Create();
      aes.Key = key;
      // A new random IV on each call means encrypting the same text twice gives different output.
      aes.GenerateIV();
      byte[] iv = aes.IV;
      using (ICryptoTransform encryptor = aes.CreateEncryptor())
      using (MemoryStream memoryStream = new MemoryStream())
      {
        memoryStream.Write(iv, 0, iv.Length);
        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
        using (StreamWriter writer = new StreamWriter(cryptoStream))
        {
          writer.Write(data);
          writer.Flush();
          // Flushing the writer and then calling FlushFinalBlock writes the padded last block into
          // the MemoryStream before ToArray. Without this, the final block would be missing from
          // the result.
          cryptoStream.FlushFinalBlock();
          return memoryStream.ToArray();
        }
      }
    }

    private static byte[] DecapsulateSharedSecret(byte[] privateKey, byte[] cipherText, MLKemParameters param)
    {
      var kemDecapsulator = new MLKemDecapsulator(param);

      // param must be the same set on both sides; here the caller passes ml_kem_768 for encryption
      // and decryption.
      MLKemPrivateKeyParameters privateKeyParameters = MLKemPrivateKeyParameters.FromEncoding(param, privateKey);
      kemDecapsulator.Init(privateKeyParameters);
      byte[] sharedSecret = new byte[kemDecapsulator.SecretLength];
      kemDecapsulator.Decapsulate(cipherText, 0, cipherText.Length, sharedSecret, 0, sharedSecret.Length);

      return sharedSecret;
    }

  }
}
