using System;
using System.Threading.Tasks;
using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Services.Cryptography;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.AspNetCore.Mvc;

namespace LanvoTec.Client.API.Controllers
{
    /// <summary>
    /// The CryptographyController.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class CryptographyController : ControllerBase
    {
        private ICryptographyService _cryptographyService;

        /// <summary>
        /// Initializes a new instance of the <see cref="CryptographyController"/> class.
        /// </summary>
        /// <param name="cryptographyService">The cryptography service.</param>
        public CryptographyController(ICryptographyService cryptographyService)
        {
            this._cryptographyService = cryptographyService;
        }

        /// <summary>
        /// Encrypts the specified message dto.
        /// </summary>
        /// <param name="messageDto">The message dto.</param>
        /// <returns>Encrypted message</returns>
        [HttpPost]
        [Route("Encrypt")]
        [ProducesResponseType(typeof(EncryptedMessageDto), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> Encrypt([FromBody] MessageDto messageDto)
        {
            (bool success, EncryptedMessageDto data) reply =
                await this._cryptographyService.EncryptMessage(messageDto);

            // Every service failure becomes 400 with a fixed text, and no detail from the service
            // reaches the caller. A 500 comes only from an exception, handled by the global filter
            // registered in AddCustomControllers.
            if (!reply.success)
            {
                return BadRequest(new Message<string>("Encryption failed."));
            }

            return Ok(reply.data);
        }

        /// <summary>
        /// Decrypts the specified encrypted message dto.
        /// </summary>
        /// <param name="encryptedMessageDto">The encrypted message dto.</param>
        /// <returns>Unencrypted message</returns>
        [HttpPost]
        [Route("Decrypt")]
        [ProducesResponseType(typeof(MessageDto), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> Decrypt([FromBody] EncryptedMessageDto encryptedMessageDto)
        {
            (bool success, MessageDto data) reply =
                await this._cryptographyService.DecryptMessage(encryptedMessageDto);

            // Same mapping as Encrypt: a failed reply gives 400 with a fixed text and no service
            // detail.
            if (!reply.success)
            {
                return BadRequest(new Message<string>("Decryption failed."));
            }

            return Ok(reply.data);
        }
    }
}
