/*
 * Response pairing a service version order id with its installers.
 */
namespace LanvoTec.Client.API.Model.Dto
{
    public class ServiceVersionOrderResponse
    {
        public Guid ServiceVersionOrderId { get; set; }
        public IEnumerable<InstallerDto> Installers { get; set; }
    }
}
