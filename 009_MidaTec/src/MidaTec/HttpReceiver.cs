/*
 * Exposes an HTTP API for queuing, querying and cancelling transfer tasks held in TaskContainer. A
 * POST reads transfer settings from request headers and works out which carrier ids the task may
 * use. It copies the body into a TransferTask and hands it, with those carriers, to
 * SendTransferTask, returning the generated id. The MediatR handler stores the configured carriers
 * from the latest LanvoTecCarrierChanged notification in a static field, so every controller
 * instance sees the same list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using LanvoTec.Messages;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace MidaTec;

[Route("api")]
[ApiController]
public class HttpReceiver : ControllerBase, INotificationHandler<LanvoTecCarrierChanged>
{
    private readonly ILogger _logger;
    private Guid _carrier = Guid.Empty;
    /// <summary>
    /// Static so the value set by Handle is shared by all instances; empty until the first carrier
    /// notification arrives.
    /// </summary>
    private static Guid[] _configuredCarriers = [];
    private readonly TaskContainer _tasks;

    public HttpReceiver(ILogger<HttpReceiver> logger, TaskContainer container)
    {
        _logger = logger;
        _tasks = container;
    }

    [HttpPost("transfertask")]
    public async Task<IActionResult> NewTransferTask()
    {
        // Logged in the finally block whatever the outcome, so it records how far the request got:
        // only the first note for a rejected request, topic and MIME once validation passed.
        var deferredLog = "";
        try
        {
            deferredLog = "Got send data request";

            var headers = Request.Headers;

            if (!headers.Keys.Contains("Garrato-Transfer-Version")) return BadRequest("No Garrato LinkTransfer version present");
            // int.Parse throws on a non-numeric value, which propagates out of the action after
            // the deferred log is written.
            if (int.Parse(headers["Garrato-Transfer-Version"]) != 1) return BadRequest("Unknown Garrato LinkTransfer version");

            if (!headers.Keys.Contains("Garrato-Transfer-Topic")) return BadRequest("No Garrato LinkTransfer topic present");

            var availableCarriers = _configuredCarriers;

            if (headers.Keys.Contains("Garrato-Transfer-Carrier-Whitelist"))
            {
                var whitelistedCarriers = headers["Garrato-Transfer-Carrier-Whitelist"];
                // A whitelist replaces the configured list outright, even with carriers that are
                // not configured; Guid.Parse throws on a malformed entry.
                availableCarriers = whitelistedCarriers.Select(carrier => Guid.Parse(carrier)).ToArray();
            }

            if (headers.Keys.Contains("Garrato-Transfer-Carrier-Blacklist"))
            {
                var blacklistedCarriers = headers["Garrato-Transfer-Carrier-Blacklist"];
                // Blacklist entries that are not valid GUIDs are ignored rather than rejected.
                availableCarriers = availableCarriers.Where(carrier => !blacklistedCarriers.Any(entry => Guid.TryParse(entry, out var id) && id == carrier)).ToArray();
            }

            if (_configuredCarriers.Length == 0)
            {
                 // With no configured carriers, BlockNoProviders "True" rejects the request, an
                 // absent header or "False" falls back to Guid.Empty alone, and any other value
                 // leaves the list as it stands.
                 if (headers.Keys.Contains("Garrato-Transfer-Carrier-BlockNoProviders") && headers["Garrato-Transfer-Carrier-BlockNoProviders"] == "True")
                {
                    return BadRequest("BlockNoProviders header set and no providers configured");
                }
                else if (!headers.Keys.Contains("Garrato-Transfer-Carrier-BlockNoProviders") || headers["Garrato-Transfer-Carrier-BlockNoProviders"] == "False")
                {
                    // No providers configured, so we must allow the default carrier to be used
                    availableCarriers = [Guid.Empty];
                }
            }

            // Unless BlockUnknown is "True", Guid.Empty is always allowed. Example: configured [A,
            // B] with blacklist A and no block headers gives [B] before this step, then [B,
            // Empty].
            if (!headers.Keys.Contains("Garrato-Transfer-Carrier-BlockUnknown") || headers["Garrato-Transfer-Carrier-BlockUnknown"] != "True")
            {
                if (!availableCarriers.Contains(Guid.Empty))
                {
                    availableCarriers = availableCarriers.Append(Guid.Empty).ToArray();
                }
            }

            if (headers.Keys.Contains("Garrato-Transfer-Carrier-BlockUnknown") && headers["Garrato-Transfer-Carrier-BlockUnknown"] == "True")
            {
                availableCarriers = availableCarriers.Where(carrier => carrier != Guid.Empty).ToArray();
            }

            // Reached for example when the whitelist and blacklist cancel out and BlockUnknown
            // strips Guid.Empty.
            if (availableCarriers.Length == 0)
            {
                return BadRequest("No matching carriers");
            }

            deferredLog += $": Valid request for topic {headers["Garrato-Transfer-Topic"]} with MIME {headers["Garrato-Transfer-MIME"]}";

            var memStream = new MemoryStream();
            await Request.Body.CopyToAsync(memStream);

            var transferTask = new TransferTask
            {
                Topic = headers["Garrato-Transfer-Topic"]!,
                Mime = headers["Garrato-Transfer-MIME"]!,
                Data = memStream.ToArray(),
                Id = Guid.NewGuid()
            };

            await _tasks.SendTransferTask(transferTask, availableCarriers);
            return Ok(transferTask.Id);
        }
        finally
        {
            _logger.LogInformation(deferredLog);
        }
    }

    [HttpGet("transfertask/{id}")]
    public async Task<IActionResult> GetTransferTaskStatus(Guid id)
    {
        _logger.LogInformation("Got status request for {Id}", id);
        try
        {
            var transferTask = await _tasks.RetrieveTransferTask(id);

            // Both a null result and a KeyNotFoundException from the container map to 404.
            if (transferTask is null) return NotFound();

            if (transferTask.Sent) return Ok("Complete");
            else return Ok("In progress");
        }
        catch (KeyNotFoundException)
        {
            return NotFound("");
        }
    }

    [HttpDelete("transfertask/{id}")]
    public async Task<IActionResult> AbortTransferTask(Guid id)
    {
        _logger.LogInformation("Got delete request for {Id}", id);
        try
        {
            var result = await _tasks.CancelTransferTask(id);
            if (result) return Ok("");
            else return NotFound("");
        }
        catch (KeyNotFoundException)
        {
            return NotFound("");
        }
    }

    /// <summary>
    /// NewTransferTask reads only the configured list; the current carrier is used here only in the
    /// log line.
    /// </summary>
    public Task Handle(LanvoTecCarrierChanged notification, CancellationToken cancellationToken)
    {
        _carrier = notification.ProviderId;
        _configuredCarriers = notification.ConfiguredProviders;

        _logger.LogInformation($"Carriers detection event. Available carriers: {String.Join(", ", _configuredCarriers)}, current carrier: {_carrier}");

        return Task.CompletedTask;
    }
}
