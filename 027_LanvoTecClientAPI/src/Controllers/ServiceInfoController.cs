/*
 * Lets local services write and read the version record kept for each service name. PUT passes the
 * reported name, version and product version to IServiceVersionService and answers 200. GET maps
 * the stored record to ServiceInfoDto, or answers 404 when no record has that name.
 */
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.AspNetCore.Mvc;

namespace LanvoTec.Client.API.Controllers;

/// <summary>
/// Versions that local services report about themselves (008's ReportVersionToLanvoTecClient);
/// a changed version is passed on to the cloud by IServiceVersionService.
/// </summary>
[Route("service/info")]
[ApiController]
public class ServiceInfoController : ControllerBase
{
    private readonly IServiceVersionService _serviceVersionService;

    public ServiceInfoController(IServiceVersionService serviceVersionService)
    {
        _serviceVersionService = serviceVersionService;
    }

    [HttpPut]
    public async Task<IActionResult> Put([FromBody] UpdateServiceInfoDto serviceInfo)
    {
        await _serviceVersionService.UpdateServiceVersion(serviceInfo.ServiceName, serviceInfo.Version, serviceInfo.AssemblyProductVersion);
        return Ok();
    }

    [HttpGet("{serviceName}")]
    [ProducesResponseType(typeof(ServiceInfoDto), 200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Get(string serviceName)
    {
        var service = await _serviceVersionService.GetServiceVersion(serviceName);
        if (service == null)
        {
            return NotFound();
        }

        // LastUpdated comes from the stored record, not from the time of this request.
        return Ok(new ServiceInfoDto
        {
            ServiceName = service.ServiceName,
            Version = service.Version,
            AssemblyProductVersion = service.AssemblyProductVersion,
            LastUpdated = service.LastUpdated
        });
    }
}
