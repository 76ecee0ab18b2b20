/*
 * Plaintext sent to Cryptography/Encrypt and returned from Cryptography/Decrypt.
 */
namespace LanvoTec.Services.DigitalPlaformClient.Dto;

public record MessageDto(string Message);
