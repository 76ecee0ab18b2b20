/*
 * Persists update orders and their per-service Update rows through ConfigContext.
 * AddServiceVersionOrder turns a server response into a new unfinished ServiceVersionOrder with
 * one Update per installer and saves it through AddUpdates. GetUnfinishedServiceVersionOrder
 * reloads such an order with its Updates, and RemoveServiceVersionOrder deletes the order together
 * with them. Entities returned by GetUpdate stay tracked, so edits to them are written by
 * SaveChanges.
 */
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Model.Dto;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Repositories
{
    public class UpdateRepository
    {
        private readonly ConfigContext _context;

        public UpdateRepository(ConfigContext context)
        {
            _context = context;
        }

        public async Task AddUpdate(Update update)
        {
            await _context.AddAsync(update);
            await _context.SaveChangesAsync();
        }

        public async Task<Update?> GetUpdate(string serviceName, string version)
        {
            var result = await _context.Updates.Where(entity => entity.ServiceName == serviceName && entity.Version == version).ToListAsync();
            // The query has no OrderBy, so which duplicate comes last follows the order the
            // database returns; the result is null when nothing matches.
            return result.LastOrDefault();
        }

        public async Task SaveChanges()
        {
            await _context.SaveChangesAsync();
        }

        public async Task<ServiceVersionOrder> AddUpdates(ServiceVersionOrder serviceVersionOrder)
        {
            await _context.ServiceVersionOrders.AddAsync(serviceVersionOrder);
            await _context.SaveChangesAsync();
            return serviceVersionOrder;
        }

        public async Task<ServiceVersionOrder?> GetUnfinishedServiceVersionOrder()
        {
            // Returns the first unfinished order with its Updates loaded, or null when no
            // unfinished order exists.
            var result = await _context.ServiceVersionOrders.Where(serviceVersionOrders => serviceVersionOrders.Finished == false)
                .Include(x => x.Updates).FirstOrDefaultAsync();

            return result;
        }

        public async Task RemoveServiceVersionOrder(ServiceVersionOrder serviceVersionOrder)
        {
            // Deletes the Update rows held in the order's Updates collection, so it expects that
            // collection loaded, as GetUnfinishedServiceVersionOrder loads it.
            _context.Updates.RemoveRange(serviceVersionOrder.Updates);
            _context.ServiceVersionOrders.Remove(serviceVersionOrder);

            await _context.SaveChangesAsync();
        }

        public async Task<ServiceVersionOrder> AddServiceVersionOrder(ServiceVersionOrderResponse serviceVersionOrderResponse, CancellationToken stoppingToken)
        {
            // Each installer becomes an unfinished Update with an empty Error string; ToArray
            // materialises them before the order is added and saved.
            var serviceOrder = new ServiceVersionOrder
            {
                Finished = false,
                ServiceVersionOrderId = serviceVersionOrderResponse.ServiceVersionOrderId,
                Updates = serviceVersionOrderResponse.Installers.Select(x => new Update
                {
                    ServiceName = x.ServiceName,
                    Version = x.Version,
                    SetUpLink = x.SetupLink,
                    Type = x.Type,
                    Error = "",
                    Finished = false,
                }).ToArray()
            };
            return await AddUpdates(serviceOrder);
        }
    }
}
