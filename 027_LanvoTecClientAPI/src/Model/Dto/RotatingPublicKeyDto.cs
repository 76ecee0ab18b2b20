/*
 * Carries one rotating public key, its identifier and its key type as a string.
 */
using System;

namespace LanvoTec.Client.API.Model.Dto
{
    public class RotatingPublicKeyDto
    {
        public Guid RotatingKeyId { get; set; }
        public string RotatingKeyType { get; set; }
        public string RotatingPublicKey { get; set; }
    }
}
