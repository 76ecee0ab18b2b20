using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Commands;
using IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Queries;
using IxdeTec.Ship.Application.Domain.FileTransfer.Queries;
using IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Commands;
using IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Queries;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.FileTransfer;
using IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
using IxdeTec.Ship.Application.Dtos.FileTransfer.ToShip;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace IxdeTec.Ship.API.Controllers.FileTransfer;

/// <summary>
/// Every endpoint here sends a MediatR request and leaves the work to its handler. Reads need read
/// access to full operations and writes need write access to it. Each change is audited and the
/// audit is saved in the cloud.
/// </summary>
[Authorize]
public class FileTransferController : Base.BaseController
{
    /// <summary>
    /// The logger is typed to the base controller, not to this class, so log entries from every
    /// controller share one category.
    /// </summary>
    public FileTransferController(IMediator mediator, Microsoft.Extensions.Logging.ILogger<Base.BaseController> logger)
        : base(mediator, logger)
    {
    }

    /// <summary>
    /// Gets the File Transfers.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpGet("Transfers")]
    [CanRead(Permission.FullOperations)]
    public Task<ActionResult<FileTransferDto>> GetFileTransfers(
        [FromQuery] int days,
        [FromQuery] FileTransferDirection direction,
        CancellationToken cancellationToken)
    {
        // A days value of 0, which is also what a missing query parameter binds to, becomes a
        // 30-day window. For example, days=0 asks for 30 days while days=7 asks for 7. Negative
        // values are passed on unchanged.
        var query = new GetFileTransferQuery
        {
            FileTransferDays = days == 0 ? 30 : days,
            FileTransferDirection = direction
        };

        // Direction binds from the query string as an enum. If it is left out, it takes the enum's
        // default value.
        return SendQuery<FileTransferDto>(query, cancellationToken);
    }

    /// <summary>
    /// Gets the File Transfer Jobs.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpGet("Jobs")]
    [CanRead(Permission.FullOperations)]
    public Task<ActionResult<IEnumerable<FileTransferJobDto>>> GetFileTransferJobs(CancellationToken cancellationToken)
    {
        // The jobs query takes no filter, so the whole set the handler returns goes back to the
        // caller.
        var query = new GetFileTransferJobsQuery();

        return SendQuery<IEnumerable<FileTransferJobDto>>(query, cancellationToken);
    }

    #region From Ship

    /// <summary>
    /// Gets the configuration of outbound FileTransfers.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpGet("FromShip/Configuration")]
    [CanRead(Permission.FullOperations)]
    public Task<ActionResult<IEnumerable<FromShipFileTransferConfigurationDto>>> GetFromShipFileTransferConfigurations(
        CancellationToken cancellationToken)
    {
        // FromShip and ToShip both declare query and command types with the same names. The full
        // namespace is written out so the right direction is used, because the using directives
        // import both.
        var query = new IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Queries.GetFileTransferConfigurationsQuery();

        return SendQuery<IEnumerable<FromShipFileTransferConfigurationDto>>(query, cancellationToken);
    }

    /// <summary>
    /// Creates the FromShip File Transfer Configuration.
    /// </summary>
    /// <param name="dto">File Transfer configuration to create.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPost("FromShip/Configuration")]
    [CanWrite(Permission.FullOperations)]
    [Audit("Outbound File Transfer configuration created", saveInCloud: true)]
    public Task<ActionResult<long>> CreateFromShipFileTransferConfiguration(
        [FromBody] CreateFromShipFileTransferConfigurationDto dto, CancellationToken cancellationToken)
    {
        // The DTO is handed to the command as received. The value returned is the identifier of
        // the new configuration.
        var command = new IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Commands.CreateFileTransferConfigurationCommand
        {
            FileTransferConfiguration = dto
        };

        return SendCommand<long>(command, cancellationToken);
    }

    /// <summary>
    /// Edits the FromShip File Transfer Configuration.
    /// </summary>
    /// <param name="id">File Transfer configuration identifier.</param>
    /// <param name="dto">File Transfer configuration to edit.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPut("FromShip/Configuration/{id}")]
    [CanWrite(Permission.FullOperations)]
    [IdExistsInTable("id", typeof(FileTransferFromShipTable))]
    [Audit("Outbound File Transfer configuration modified", saveInCloud: true)]
    public Task<IActionResult> EditFromShipFileTransferConfiguration([FromRoute] long id,
        [FromBody] CreateFromShipFileTransferConfigurationDto dto, CancellationToken cancellationToken)
    {
        // Edit reuses the create DTO, so an edit sends the full configuration, not a partial
        // patch. IdExistsInTable checks the route id against FileTransferFromShipTable before this
        // runs.
        var command = new IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Commands.EditFileTransferConfigurationCommand
        {
            Id = id, FileTransferConfiguration = dto
        };

        return SendCommand(command, cancellationToken);
    }

    /// <summary>
    /// Deletes the FromShip File Transfer configuration.
    /// </summary>
    /// <param name="id">File Transfer configuration identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpDelete("FromShip/Configuration/{id}")]
    [CanWrite(Permission.FullOperations)]
    [IdExistsInTable("id", typeof(FileTransferFromShipTable))]
    [Audit("Outbound File Transfer configuration removed", saveInCloud: true)]
    public Task<IActionResult> DeleteFromShipFileTransferConfiguration([FromRoute] long id,
        CancellationToken cancellationToken)
    {
        // Deletion goes through the same id-existence check as edit, so the handler only runs for
        // ids that the attribute accepts.
        var command = new IxdeTec.Ship.Application.Domain.FileTransfer.FromShip.Commands.DeleteFileTransferConfigurationCommand
        {
            Id = id
        };

        return SendCommand(command, cancellationToken);
    }

    #endregion

    #region To Ship

    /// <summary>
    /// Gets the Inbound File Transfer Configuration.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpGet("ToShip/Configuration")]
    [CanRead(Permission.FullOperations)]
    public Task<ActionResult<IEnumerable<ToShipFileTransferConfigurationDto>>> GetToShipFileTransferConfigurations(
        CancellationToken cancellationToken)
    {
        // This is the ToShip query. It has the same name as the FromShip one above, and its
        // namespace is what selects the inbound direction.
        var query = new IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Queries.GetFileTransferConfigurationsQuery();

        return SendQuery<IEnumerable<ToShipFileTransferConfigurationDto>>(query, cancellationToken);
    }

    /// <summary>
    /// Creates the ToShip File Transfer Configuration.
    /// </summary>
    /// <param name="dto">File Transfer configuration to create.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPost("ToShip/Configuration")]
    [CanWrite(Permission.FullOperations)]
    [Audit("Inbound File Transfer configuration created", saveInCloud: true)]
    public Task<ActionResult<long>> CreateToShipFileTransferConfiguration(
        [FromBody] CreateToShipFileTransferConfigurationDto dto, CancellationToken cancellationToken)
    {
        // The identifier of the new inbound configuration is returned. The write and the
        // cloud-saved audit happen per request.
        var command = new IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Commands.CreateFileTransferConfigurationCommand
        {
            FileTransferConfiguration = dto
        };

        return SendCommand<long>(command, cancellationToken);
    }

    /// <summary>
    /// Edits the ToShip File Transfer Configuration.
    /// </summary>
    /// <param name="id">File Transfer configuration identifier.</param>
    /// <param name="dto">File Transfer configuration to edit.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPut("ToShip/Configuration/{id}")]
    [CanWrite(Permission.FullOperations)]
    [IdExistsInTable("id", typeof(FileTransferToShipTable))]
    [Audit("Inbound File Transfer configuration modified", saveInCloud: true)]
    public Task<IActionResult> EditToShipFileTransferConfiguration([FromRoute] long id,
        [FromBody] CreateToShipFileTransferConfigurationDto dto, CancellationToken cancellationToken)
    {
        // As with the outbound edit, the create DTO is reused. The id is checked against
        // FileTransferToShipTable, not the outbound table.
        var command = new IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Commands.EditFileTransferConfigurationCommand
        {
            Id = id, FileTransferConfiguration = dto
        };

        return SendCommand(command, cancellationToken);
    }

    /// <summary>
    /// Deletes the ToShip File Transfer configuration.
    /// </summary>
    /// <param name="id">File Transfer configuration identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpDelete("ToShip/Configuration/{id}")]
    [CanWrite(Permission.FullOperations)]
    [IdExistsInTable("id", typeof(FileTransferToShipTable))]
    [Audit("Inbound File Transfer configuration removed", saveInCloud: true)]
    public Task<IActionResult> DeleteToShipFileTransferConfiguration([FromRoute] long id,
        CancellationToken cancellationToken)
    {
        // This is the inbound delete. Its existence check uses FileTransferToShipTable, so an
        // outbound id cannot delete an inbound rule by mistake.
        var command = new IxdeTec.Ship.Application.Domain.FileTransfer.ToShip.Commands.DeleteFileTransferConfigurationCommand
        {
            Id = id
        };

        return SendCommand(command, cancellationToken);
    }

    #endregion
}
