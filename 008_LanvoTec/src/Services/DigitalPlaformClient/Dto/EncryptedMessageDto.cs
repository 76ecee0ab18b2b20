/*
 * Request body for Cryptography/Decrypt and response body from Cryptography/Encrypt.
 */
namespace LanvoTec.Services.DigitalPlaformClient.Dto;

public record EncryptedMessageDto(string EncryptedMessage);
