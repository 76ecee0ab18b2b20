/*
 * Encrypts a string for the current installation with ML-KEM-768 plus AES-256, and decrypts such
 * messages, both through MLKemAesEncryptor. EncryptMessage picks the newest rotating key and wraps
 * the result into one Base64 payload: a 4-byte metadata length, UTF-8 JSON metadata naming the key
 * id and algorithm, a 4-byte KEM ciphertext length, the KEM ciphertext, and then the AES output
 * filling the rest. DecryptMessage reverses that layout, reads the key id from the metadata and
 * decrypts with the matching private key. Expected failures are logged and returned as (false,
 * null) instead of being thrown.
 */
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.Cryptography
{
  public class CryptographyService : ICryptographyService
  {
    private readonly ILogger<ICryptographyService> _logger;
    private readonly InstallationRepository _installationRepository;

    public CryptographyService(ILogger<ICryptographyService> logger, InstallationRepository installationRepository)
    {
      _logger = logger;
      _installationRepository = installationRepository;

    }

    /// <summary>
    /// Returns (false, null) when the message is null or whitespace, when no rotating key with a
    /// public key exists, or when encryption fails. Otherwise it returns (true, dto) holding the
    /// Base64 payload.
    /// </summary>
    public async Task<(bool success, EncryptedMessageDto? message)> EncryptMessage(MessageDto messageDto)
    {
      if (string.IsNullOrWhiteSpace(messageDto?.Message))
      {
        return LogErrorAndReturn<EncryptedMessageDto?>("Message is missing.");
      }

      Installation? installation = await _installationRepository.GetInstallation();

      // To support older version Cloud, check the most newly created RotatingKey
      RotatingKey? rotatingKeyEntity = installation?.RotatingKeys?
        .OrderBy(x => x.CreatedAt)
        .LastOrDefault();

      // This also covers a missing installation or an empty key collection, because the
      // null-conditional chain then leaves rotatingKeyEntity null.
      if (string.IsNullOrEmpty(rotatingKeyEntity?.PublicKey))
      {
        return LogErrorAndReturn<EncryptedMessageDto?>("Rotating public key doesn't exist for the installation.");
      }

      // This conversion is outside any try, so a stored key that isn't valid Base64 throws
      // FormatException out of EncryptMessage rather than yielding a failed result.
      byte[] rotatingPublicKey = Convert.FromBase64String(rotatingKeyEntity.PublicKey);

      (byte[] encryptedData, byte[] cipherText, var exception) = MLKemAesEncryptor.TryEncrypt(rotatingPublicKey, messageDto.Message, MLKemParameters.ml_kem_768);

      // TryEncrypt reports failure through the exception slot, and its two arrays are null then,
      // so they must not reach BuildEncryptedMessage.
      if (exception is not null)
      {
        return LogErrorAndReturn<EncryptedMessageDto?>("Encryption with rotating public key failed.", exception);
      }

      // Include which rotating key is used in metadata.
      byte[] metadata = SerializeMetadata(rotatingKeyEntity.Id, CryptographyAlgorithmEnum.MLKEM768_AES256);
      // Argument order matters: ParseEncryptedPayload expects the metadata, then the KEM
      // ciphertext, then the AES data with its leading IV.
      byte[] encryptedPayload = BuildEncryptedMessage(metadata, cipherText, encryptedData);
      string encryptedMessage = Convert.ToBase64String(encryptedPayload);
      return (true, new EncryptedMessageDto(encryptedMessage));
    }

    /// <summary>
    /// Any exception while decoding, parsing or decrypting is caught below and reported as (false,
    /// null). This includes bad Base64, malformed JSON, missing metadata fields and impossible
    /// lengths.
    /// </summary>
    public async Task<(bool success, MessageDto? message)> DecryptMessage(EncryptedMessageDto encryptedMessageDto)
    {
      if (string.IsNullOrWhiteSpace(encryptedMessageDto?.EncryptedMessage))
      {
        return LogErrorAndReturn<MessageDto?>("Encrypted message is missing.");
      }

      Installation? installation = await _installationRepository.GetInstallation();

      try
      {
        byte[] encryptedPayload = Convert.FromBase64String(encryptedMessageDto.EncryptedMessage);
        var (encryptionMetadata, cipherText, encryptedData) = ParseEncryptedPayload(encryptedPayload);
        var (rotatingKeyEntityId, algorithm) = ParseMetadata(encryptionMetadata);
        // Only MLKEM768_AES256 is decryptable. Any other enum member named in the metadata is
        // rejected here, and a name that is not a member already throws in ParseMetadata.
        if (algorithm != CryptographyAlgorithmEnum.MLKEM768_AES256)
        {
          return LogErrorAndReturn<MessageDto>("Unsupported encryption algorithm.");
        }

        // The key is looked up by the id stored in the message, not by age. A message made with an
        // older rotating key therefore still decrypts while that key and its private part remain
        // in the installation.
        RotatingKey? rotatingKeyEntity = installation?.RotatingKeys?.FirstOrDefault(x => x.Id == rotatingKeyEntityId);

        if (string.IsNullOrEmpty(rotatingKeyEntity?.PrivateKey))
        {
          return LogErrorAndReturn<MessageDto>("Rotating private key doesn't exist for the installation.");
        }

        byte[] rotatingPrivateKey = Convert.FromBase64String(rotatingKeyEntity.PrivateKey);
        (var message, var exception) = MLKemAesEncryptor.TryDecrypt(rotatingPrivateKey, encryptedData, cipherText, MLKemParameters.ml_kem_768);

        if (exception is not null)
        {
          return LogErrorAndReturn<MessageDto>("Decryption with rotating private key failed.", exception);
        }

        return (true, new MessageDto(message));
      }
      catch (Exception ex)
      {
        return LogErrorAndReturn<MessageDto?>("Decryption with rotating key failed.", ex);
      }
    }

    /// <summary>
    /// Logs the message with the optional exception and returns the shared failure shape.
    /// default(T) is null for the reference DTO types used here.
    /// </summary>
    private (bool, T?) LogErrorAndReturn<T>(string errorMessage, Exception? exception = null)
    {
      _logger.LogError(exception, errorMessage);

      return (false, default);
    }

    // Serializes metadata containing the rotating key id and the cryptography algorithm.
    private static byte[] SerializeMetadata(Guid keyEntityId, CryptographyAlgorithmEnum algorithm)
    {
      var metadata = new
      {
        id = keyEntityId,
        alg = algorithm.ToString(),
      };

      // alg holds the enum member name, which ParseMetadata turns back into the value with
      // Enum.TryParse. The UTF-8 byte count, not the character count, becomes the length prefix.
      return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(metadata));
    }

    /// <summary>
    /// Each length prefix is a 4-byte int in the platform byte order from BitConverter, and
    /// ParseEncryptedPayload reads it back the same way. The final segment has no prefix. Example:
    /// 40 bytes of metadata and a 1088-byte ML-KEM-768 ciphertext give 4 + 40 + 4 + 1088 = 1136
    /// bytes before the AES data.
    /// </summary>
    private static byte[] BuildEncryptedMessage(byte[] metadata, byte[] cipherText, byte[] encryptedPayload)
    {
      using (var memoryStream = new MemoryStream())
      {
        memoryStream.Write(BitConverter.GetBytes(metadata.Length));
        memoryStream.Write(metadata);
        memoryStream.Write(BitConverter.GetBytes(cipherText.Length));
        memoryStream.Write(cipherText);
        memoryStream.Write(encryptedPayload);
        return memoryStream.ToArray();
      }
    }

    /// <summary>
    /// Reads the layout written by BuildEncryptedMessage, taking all bytes after the KEM ciphertext
    /// as the AES data. A negative length prefix makes the array allocation throw, and
    /// DecryptMessage turns that into a failed result.
    /// </summary>
    private static (Dictionary<string, object> encryptionMetadata, byte[] cipherText, byte[] encryptedData) ParseEncryptedPayload(byte[] payload)
    {
      using (var memoryStream = new MemoryStream(payload))
      {
        var buffer = new byte[4];
        memoryStream.Read(buffer, 0, 4);
        int metadataLength = BitConverter.ToInt32(buffer, 0);
        var metadataBytes = new byte[metadataLength];

        memoryStream.Read(metadataBytes, 0, metadataLength);
        // With object as the value type, System.Text.Json yields JsonElement values, which is why
        // ParseMetadata works from ToString().
        var encryptionMetadata = JsonSerializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(metadataBytes));

        memoryStream.Read(buffer, 0, 4);
        int componentsLength = BitConverter.ToInt32(buffer, 0);
        var cipherText = new byte[componentsLength];
        memoryStream.Read(cipherText, 0, componentsLength);

        byte[] encryptedData = new byte[memoryStream.Length - memoryStream.Position];
        memoryStream.Read(encryptedData, 0, encryptedData.Length);
        return (encryptionMetadata, cipherText, encryptedData);
      }
    }

    /// <summary>
    /// Throws InvalidDataException for a missing id or alg, a non-GUID id, or an algorithm name
    /// that isn't an enum member, and DecryptMessage catches these. JsonElement.ToString() returns
    /// a string element's text without quotes, so the GUID parses back unchanged.
    /// </summary>
    private static (Guid Id, CryptographyAlgorithmEnum Algorithm) ParseMetadata(Dictionary<string, object> metadata)
    {
      if (!metadata.TryGetValue("id", out object rotatingKeyEntityId))
      {
        throw new InvalidDataException("Missing encryption keys id in metadata.");
      }
      if (!metadata.TryGetValue("alg", out object algorithmObj))
      {
        throw new InvalidDataException("Missing algorithm in metadata.");
      }
      if (!Guid.TryParse(rotatingKeyEntityId?.ToString(), out var id))
      {
        throw new InvalidDataException("Encryption keys' Id is not GUID.");
      }
      if (!Enum.TryParse<CryptographyAlgorithmEnum>(algorithmObj?.ToString(), out var algorithm))
      {
        throw new InvalidDataException("Unsupported algorithm.");
      }
      return (id, algorithm);
    }
  }
}
