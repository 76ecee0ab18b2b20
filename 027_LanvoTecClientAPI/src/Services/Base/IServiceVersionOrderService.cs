/*
 * Contract for service version orders: one call fetches new orders for a request and returns a
 * response, and the other updates one order's status by its Guid id; both are cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Model.Dto;

namespace LanvoTec.Client.API.Services.Base
{
    public interface IServiceVersionOrderService
    {
        Task<ServiceVersionOrderResponse> GetNewServiceVersionOrders(ServiceVersionOrderRequest serviceVersionOrderRequest, CancellationToken cancellationToken);
        Task UpdateServiceVersionOrderStatus(System.Guid serviceVersionOrderId, UpdateServiceVersionOrder updateServiceVersionOrder, CancellationToken cancellationToken);
    }
}
