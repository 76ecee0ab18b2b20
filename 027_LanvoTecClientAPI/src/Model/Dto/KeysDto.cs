/*
 * Wraps one public key string for transfer.
 */
namespace LanvoTec.Client.API.Model.Dto
{
    public class KeysDto
    {
        public string PublicKey { get; set; }
    }
}
