/*
 * Keeps one JSON status report per service name in the StatusReports table and exposes it over
 * HTTP. POST service/status/{serviceName} serializes any JSON body, then either inserts a new row
 * or overwrites the existing row's JSON, and stamps the update time in UTC. GET service/status
 * returns every stored row, parsing each stored JSON text back into an object.
 */
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Data.Common.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Controllers
{
    [Route("service/status")]
    [ApiController]
    [Produces("application/json")]
    public class ServiceStatusController : ControllerBase
    {
        private readonly ConfigContext _configContext;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly ILogger<ServiceStatusController> _logger;

        public ServiceStatusController(
            ConfigContext configContext,
            IJsonSerializer jsonSerializer,
            ILogger<ServiceStatusController> logger)
        {
            _configContext = configContext;
            _jsonSerializer = jsonSerializer;
            _logger = logger;
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var statusReports = await _configContext.StatusReports.ToArrayAsync();
            // SpecifyKind only relabels the stored value as UTC and does not shift it, which
            // matches Post writing DateTime.UtcNow. All rows are loaded at once, with no paging.
            return Ok(statusReports.Select(serviceStatusReport => new
            {
                Updated = DateTime.SpecifyKind(serviceStatusReport.Updated, DateTimeKind.Utc),
                Service = serviceStatusReport.ServiceName,
                StatusReport = _jsonSerializer.Deserialize<object>(serviceStatusReport.JsonData)
            }));
        }

        [HttpPost("{serviceName}")]
        public async Task<IActionResult> Post(string serviceName, [FromBody] object serviceStatusReport)
        {
            // A null body yields 400 before any database access.
            if (serviceStatusReport == null)
            {
                return BadRequest("Body cannot be empty");
            }

            _logger.LogInformation("Adding service status report from service: {ServiceName}", serviceName);

            // Upsert by service name: the first matching row is updated, and if none matches, a
            // row with a fresh Guid is added.
            var existingReport = await _configContext.StatusReports.FirstOrDefaultAsync(report => report.ServiceName == serviceName);
            if (existingReport == null)
            {
                existingReport = new StatusReport()
                {
                    Id = Guid.NewGuid(),
                    ServiceName = serviceName,
                    JsonData = _jsonSerializer.Serialize(serviceStatusReport)
                };

                await _configContext.StatusReports.AddAsync(existingReport);
            }
            else
            {
                existingReport.JsonData = _jsonSerializer.Serialize(serviceStatusReport);
            }

            // Set in both the insert and update branches, then persisted with the JSON by the
            // single SaveChangesAsync.
            existingReport.Updated = DateTime.UtcNow;
            await _configContext.SaveChangesAsync();

            return Ok();
        }
    }
}
