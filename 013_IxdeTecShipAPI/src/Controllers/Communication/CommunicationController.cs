using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;
using IxdeTec.Ship.Application.Domain.Communication.Equipment.Queries;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace IxdeTec.Ship.API.Controllers.Communication;

/// <summary>
/// These are equipment endpoints, gated by the CommunicationEquipment permission. ApiController
/// turns on automatic validation of models and binding sources. Writes are audited, and the second
/// argument to Audit is true, as in the file-transfer audits that name it saveInCloud.
/// </summary>
[Authorize]
[ApiController]
public class CommunicationController : Base.BaseController
{
    /// <summary>
    /// The logger is typed to the base controller, the same as in the other controllers.
    /// </summary>
    public CommunicationController(IMediator mediator, Microsoft.Extensions.Logging.ILogger<Base.BaseController> logger)
        : base(mediator, logger)
    {
    }

    /// <summary>
    /// Returns the state of communication equipment.
    /// </summary>
    [HttpGet("Equipment")]
    [CanRead(Permission.CommunicationEquipment)]
    public Task<ActionResult<IEnumerable<EquipmentDto>>> GetEquipment(CancellationToken cancellationToken)
    {
        var query = new GetEquipmentQuery();

        return SendQuery<IEnumerable<EquipmentDto>>(query, cancellationToken);
    }

    /// <summary>
    /// Returns the detailed configuration of the specified equipment.
    /// </summary>
    /// <param name="id">Identifier of the configuration to retrieve.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpGet("Equipment/{id}")]
    [CanRead(Permission.CommunicationEquipment)]
    public Task<ActionResult<EquipmentDetailedDto>> GetEquipmentDetailed(long id, CancellationToken cancellationToken)
    {
        // The route id is sent as the configuration identifier. SendQueryCheckNull is used here,
        // unlike the list queries, so the base controller can handle a null result for an unknown
        // id.
        var query = new GetEquipmentDetailedQuery { ConfigurationId = id };

        return SendQueryCheckNull<EquipmentDetailedDto>(query, cancellationToken);
    }

    /// <summary>
    /// Creates a new communication equipment.
    /// </summary>
    /// <param name="equipmentDto">Creation parameters.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPost("Equipment")]
    [CanWrite(Permission.CommunicationEquipment)]
    [Audit("Communication equipment added", true)]
    public Task<ActionResult<long>> CreateEquipment([FromBody] CreateEquipmentDto equipmentDto,
        CancellationToken cancellationToken)
    {
        // The new equipment's identifier is returned to the caller.
        var command = new CreateEquipmentCommand { EquipmentDto = equipmentDto };

        return SendCommand<long>(command, cancellationToken);
    }

    /// <summary>
    /// Edits the communication equipment.
    /// </summary>
    /// <param name="id">Identifier of the configuration.</param>
    /// <param name="equipmentDto">Edition parameters.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPut("Equipment/{id}")]
    [CanWrite(Permission.CommunicationEquipment)]
    [Audit("Communication equipment modified", true)]
    public Task<IActionResult> EditEquipment(long id, [FromBody] EditEquipmentDto equipmentDto,
        CancellationToken cancellationToken)
    {
        // Unlike the file-transfer edits, this endpoint has no IdExistsInTable attribute, so any
        // check on the id is left to the handler.
        var command = new EditEquipmentCommand { ConfigurationId = id, Equipment = equipmentDto };

        return SendCommand(command, cancellationToken);
    }

    /// <summary>
    /// Deletes the communication equipment.
    /// </summary>
    /// <param name="id">Identifier of the configuration to delete.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpDelete("Equipment/{id}")]
    [CanWrite(Permission.CommunicationEquipment)]
    [Audit("Communication equipment removed", true)]
    public Task<IActionResult> DeleteEquipment(long id, CancellationToken cancellationToken)
    {
        // No existence attribute is applied here either. What happens with an unknown id is
        // decided by the handler.
        var command = new DeleteEquipmentCommand { ConfigurationId = id };

        return SendCommand(command, cancellationToken);
    }

    /// <summary>
    /// Enables the automatic connection to the IxdeTec cloud of the specified protocol.
    /// </summary>
    /// <param name="id">Identifier of the configuration.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPut("Equipment/{id}/AutomaticConnection/:Enable")]
    [CanWrite(Permission.CommunicationEquipment)]
    [Audit("Automatic cloud connection enabled", true)]
    public Task<IActionResult> EnableAutomaticConnection(long id, CancellationToken cancellationToken)
    {
        // Enable and Disable send the same command and differ only in the Enabled flag. Calling
        // either one twice sends the same state both times.
        var command = new EditAutomaticConnectionCommand { ConfigurationId = id, Enabled = true };

        return SendCommand(command, cancellationToken);
    }

    /// <summary>
    /// Disables the automatic connection to the IxdeTec cloud of the specific protocol.
    /// </summary>
    /// <param name="id">Identifier of the configuration.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPut("Equipment/{id}/AutomaticConnection/:Disable")]
    [CanWrite(Permission.CommunicationEquipment)]
    [Audit("Automatic cloud connection disabled", true)]
    public Task<IActionResult> DisableAutomaticConnection(long id, CancellationToken cancellationToken)
    {
        // This is the disable counterpart. It sends the same command with Enabled set to false.
        var command = new EditAutomaticConnectionCommand { ConfigurationId = id, Enabled = false };

        return SendCommand(command, cancellationToken);
    }

    /// <summary>
    /// Increments the specific equipment priority, the connection previous to this one will have its priority
    /// reduced.
    /// </summary>
    /// <param name="id">The equipment identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPut("Equipment/{id}/Priority/:Increment")]
    [CanWrite(Permission.CommunicationEquipment)]
    [Audit("Communication equipment priority increased", true)]
    public Task<IActionResult> IncrementEquipmentPriority(long id, CancellationToken cancellationToken)
    {
        // Increment and Decrement share one command and differ only in the PriorityAction value.
        // Per the summary, the neighbouring equipment's priority moves the opposite way, so the
        // relative order is swapped, not shifted.
        var command = new EditEquipmentPriorityCommand
            { ConfigurationId = id, Action = PriorityAction.Increment };

        return SendCommand(command, cancellationToken);
    }

    /// <summary>
    /// Decrements the specific equipment priority, the connection previous to this one will have its priority
    /// increased.
    /// </summary>
    /// <param name="id">The equipment identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPut("Equipment/{id}/Priority/:Decrement")]
    [CanWrite(Permission.CommunicationEquipment)]
    [Audit("Communication equipment priority decreased", true)]
    public Task<IActionResult> DecrementEquipmentPriority(long id, CancellationToken cancellationToken)
    {
        // A decrement sends the same command with PriorityAction.Decrement.
        var command = new EditEquipmentPriorityCommand
            { ConfigurationId = id, Action = PriorityAction.Decrement };

        return SendCommand(command, cancellationToken);
    }

    /// <summary>
    /// Skips the equipment temporally.
    /// </summary>
    /// <param name="id">Identifier of the equipment.</param>
    /// <param name="skip">Skip or not the equipment.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPut("Equipment/{id}/Skip")]
    [CanWrite(Permission.CommunicationEquipment)]
    [Audit("Communication equipment skip settings updated", true)]
    public Task<IActionResult> SkipEquipment(long id, [FromQuery] int skip, CancellationToken cancellationToken)
    {
        // Skip is an int taken from the query string. A missing parameter binds to 0, and the
        // value goes to the command without any range check here.
        var command = new SkipEquipmentCommand { ConfigurationId = id, Skip = skip };

        return SendCommand(command, cancellationToken);
    }

    #region Carrier restrictions

    /// <summary>
    /// Gets the restrictions of the specific appliance.
    /// </summary>
    /// <param name="id">The appliance.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpGet("CarrierRestriction/{id}")]
    [CanRead(Permission.CommunicationEquipment)]
    public Task<ActionResult<IEnumerable<SizePermissionDto>>> GetCarrierRestriction(long id,
        CancellationToken cancellationToken)
    {
        // The id is sent as CarrierId, and the list of size permissions is returned. An unknown id
        // goes through SendQuery, not SendQueryCheckNull.
        var query = new GetSizePermissionCarrier { CarrierId = id };

        return SendQuery<IEnumerable<SizePermissionDto>>(query, cancellationToken);
    }


    #endregion
}
