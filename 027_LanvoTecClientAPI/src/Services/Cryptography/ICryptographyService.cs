/*
 * Declares the algorithm enum, pinned to 1 and 2 so 0 names none, and a contract that encrypts or
 * decrypts message DTOs, returning a success flag with a nullable result.
 */
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient.Dto;

namespace LanvoTec.Client.API.Services.Cryptography;

public enum CryptographyAlgorithmEnum
{
    RSA = 1,
    MLKEM768_AES256 = 2
}

public interface ICryptographyService
{
    Task<(bool success, EncryptedMessageDto? message)> EncryptMessage(MessageDto messageDto);


    Task<(bool success, MessageDto? message)> DecryptMessage(EncryptedMessageDto encryptedMessageDto);
}
