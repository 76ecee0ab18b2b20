/*
 * Exposes the mail endpoints for outbound ("FromShip") and inbound ("ToShip") mail, where each
 * action builds a query or command object and hands it to the inherited _mediator, to _dispatcher,
 * or to the base helpers SendQuery and SendQueryCheckNull. Routes under "Me" take the user id from
 * GetAuthenticatedUser instead of from the request, so a caller cannot ask for another user's mail
 * through them. The approve and reject actions first pass the requested ids through
 * GetExistingMailIds, and only the ids that survive reach the command. When none survive, no
 * command is sent and the action returns Ok with 0.
 */
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.Application.Domain.Email.FromShip.Commands;
using IxdeTec.Ship.Application.Domain.Mail.FromShip.Commands;
using IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries;
using IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries.User;
using IxdeTec.Ship.Application.Domain.Mail.Queries;
using IxdeTec.Ship.Application.Domain.Mail.ToShip.Queries;
using IxdeTec.Ship.Application.Domain.Ship.Queries;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Dtos.Mail;
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;
using IxdeTec.Ship.Application.Dtos.Mail.ToShip;
using IxdeTec.Ship.Application.Dtos.Ship;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Common.Mediation;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace IxdeTec.Ship.API.Controllers.Mail
{
    /// <summary>
    /// Applies to every action in the controller, so each one requires an authenticated caller
    /// before any CanRead or CanWrite check on the action itself.
    /// </summary>
    [Authorize]
    public class MailController : BaseController
    {
        private readonly ILogger<MailController> _logger;
        /// <summary>
        /// A second sending path beside the inherited _mediator. ListMail, MailSummary and Mail
        /// await its result directly and wrap it in Ok themselves instead of going through
        /// SendQuery.
        /// </summary>
        private readonly IDispatcher _dispatcher;

        /// <summary>
        /// The same logger goes to the base class and is also kept in _logger, which
        /// GetExistingMailIds uses.
        /// </summary>
        public MailController(IMediator mediator, IDispatcher dispatcher, ILogger<MailController> logger) : base(mediator, logger)
        {
            _logger = logger;
            _dispatcher = dispatcher;
        }

        [HttpGet("NeedsApproval")]
        public Task<ActionResult<bool>> GetNeedsApproval(CancellationToken cancellationToken)
        {
            var query = new GetNeedsApprovalQuery();

            return SendQuery<bool>(query, cancellationToken);
        }

        #region MailFromShipController

        /// <summary>
        /// Checks the ids one at a time with a sequential await, so a request with n ids makes n
        /// existence lookups before any command runs. Order is kept, and a duplicate id is checked
        /// and added each time it appears, so [5, 9, 5] with 9 missing from OutboundMailTable
        /// returns [5, 5]. An empty input returns an empty array without any lookup.
        /// </summary>
        private async Task<long[]> GetExistingMailIds(long[] mailIds, CancellationToken cancellationToken)
        {
            var mailIdsList = new List<long>();

            foreach (var mailId in mailIds)
            {
                // A null response means the id passed the check. Any other response carries
                // Errors, and nameof(mailId) supplies "mailId" as the field name for them.
                var idExistsResponse = await SharedValidatorFuncs.IdExistsInTable<OutboundMailTable>(mailId, nameof(mailId), _mediator, cancellationToken);

                if (idExistsResponse != null)
                {
                    // A failed id is only logged as JSON and dropped, so the caller gets no error
                    // for it beyond a smaller affected count.
                    _logger.LogError(JsonSerializer.Serialize(idExistsResponse.Errors));
                }
                else
                {
                    mailIdsList.Add(mailId);
                }
            }

            return mailIdsList.ToArray();
        }
        #region User

        /// <summary>
        /// days is unsigned, so a negative value cannot bind into it.
        /// </summary>
        [HttpGet("FromShip/Me/Mail")]
        public Task<ActionResult<IEnumerable<MailDto>>> MailFromShipUser([FromQuery] uint days, CancellationToken cancellationToken)
        {
            var listMessagesQuery = new ListMailQuery
            {
                UserId = GetAuthenticatedUser().Id,
                Days = days
            };

            return SendQuery<IEnumerable<MailDto>>(listMessagesQuery, cancellationToken);
        }

        [HttpGet("FromShip/Me/Summary")]
        public Task<ActionResult<IEnumerable<MailSummaryDto>>> MailSummaryUser([FromQuery] uint days, CancellationToken cancellationToken)
        {
            var listMessagesQuery = new SummaryMailQuery
            {
                UserId = GetAuthenticatedUser().Id,
                Days = days
            };

            return SendQuery<IEnumerable<MailSummaryDto>>(listMessagesQuery, cancellationToken);
        }

        [HttpGet("FromShip/Me/Pending")]
        public Task<ActionResult<IEnumerable<PendingMailDto>>> PendingMailQuery(CancellationToken cancellationToken)
        {
            var listMessagesQuery = new PendingMailUserQuery
            {
                UserId = GetAuthenticatedUser().Id
            };

            return SendQuery<IEnumerable<PendingMailDto>>(listMessagesQuery, cancellationToken);
        }
        #endregion

        /// <summary>
        /// Carries no CanRead attribute, so only the class-level authentication guards it.
        /// </summary>
        [HttpGet("FromShip/CountPending")]
        public Task<ActionResult<int>> CountPending(CancellationToken cancellationToken)
        {
            var query = new CountPendingQuery();

            return SendQuery<int>(query, cancellationToken);
        }

        [HttpGet("FromShip/Pending")]
        [CanRead(Permission.ViewInboundMail, Permission.ViewOutboundMail)]
        public Task<ActionResult<IEnumerable<PendingMailDto>>> ListPending(CancellationToken cancellationToken)
        {
            var query = new ListPendingQuery();

            return SendQuery<IEnumerable<PendingMailDto>>(query, cancellationToken);
        }

        /// <summary>
        /// The colon outside braces is a literal part of the path, not a route parameter, so the
        /// URL ends in "FromShip/:RejectMail".
        /// </summary>
        [HttpPut("FromShip/:RejectMail")]
        [CanWrite(Permission.ApproveOutboundMail)]
        [Audit("Outbound pending mails rejected", true)]
        public async Task<ActionResult<int>> RejectMail([FromQuery] long[] mailIds, CancellationToken cancellationToken)
        {
            // mailIds is overwritten with the filtered array, so the command below never sees the
            // rejected ids.
            mailIds = await GetExistingMailIds(mailIds, cancellationToken);

            int affectedMails;

            // Skipping the send when nothing survived keeps the handler from receiving an empty id
            // list. The response is then Ok(0) and not an error.
            if (mailIds.Length > 0)
            {
                var command = new RejectPending
                {
                    MailIds = mailIds
                };

                affectedMails = await _mediator.Send(command, cancellationToken);
            }
            else
            {
                affectedMails = 0;
            }      

            return Ok(affectedMails);
        }

        [HttpGet("FromShip/Mail")]
        [CanRead(Permission.ViewInboundMail, Permission.ViewOutboundMail)]
        public async Task<ActionResult<IEnumerable<MailDto>>> ListMail([FromQuery] MailListFilterDto filter, CancellationToken cancellationToken)
        {
            IEnumerable<MailDto> response;

            // Written out in full because both the FromShip and ToShip query namespaces are
            // imported and each declares a ListMailsQuery. Here days is fixed at 0 and the
            // filter's From and To bound the range, while MailSummary does the reverse.
            var listMessagesQuery = new IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries.ListMailsQuery(0, filter.From, filter.To);

            response = await _dispatcher.Send(listMessagesQuery, cancellationToken);

            return (ActionResult<IEnumerable<MailDto>>)Ok(response);
        }

        [HttpGet("FromShip/NeedsApproval")]
        [CanRead(Permission.ApproveOutboundMail)]
        public Task<ActionResult<IEnumerable<PendingMailDto>>> NeedsApproval(CancellationToken cancellationToken)
        {
            var query = new NeedsApprovalQuery();

            return SendQuery<IEnumerable<PendingMailDto>>(query, cancellationToken);
        }

        [HttpGet("FromShip/Summary")]
        [CanRead(Permission.ApproveOutboundMail)]
        public async Task<ActionResult<IEnumerable<MailDto>>> MailSummary([FromQuery] uint days, CancellationToken cancellationToken)
        {
            IEnumerable<MailDto> response;

            // Passes days with null From and To.
            var listMessagesQuery = new IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries.ListMailsQuery(days, null, null);

            response = await _dispatcher.Send(listMessagesQuery, cancellationToken);

            return (ActionResult<IEnumerable<MailDto>>)Ok(response);
        }

        [HttpPut("FromShip/:RejectApproval")]
        [CanWrite(Permission.ApproveOutboundMail)]
        [Audit("Outbound approval mails rejected", true)]
        public async Task<ActionResult<int>> RejectApproval([FromQuery] long[] mailIds, CancellationToken cancellationToken)
        {
            // Ship info is fetched before the ids are filtered, so it is requested even when every
            // id is dropped. Its Id and the rejecting user's Email are both carried in the
            // command.
            var shipInfo = await _mediator.Send(new GetShipInfoQuery(), cancellationToken);

            var user = GetAuthenticatedUser();

            mailIds = await GetExistingMailIds(mailIds, cancellationToken);

            int affectedMails;

            if (mailIds.Length > 0)
            {
                // Although the type is named as a query, it is sent through _mediator like the
                // reject and approve commands, and its integer result is returned as the affected
                // count.
                var command = new RejectApprovalQuery
                {
                    MailIds = mailIds,
                    RejectorMail = user.Email,
                    ShipId = shipInfo.Id
                };

                affectedMails = await _mediator.Send(command, cancellationToken);
            }
            else
            {
                affectedMails = 0;
            }

            return Ok(affectedMails);
        }

        [HttpPut("FromShip/:Approve")]
        [CanWrite(Permission.ApproveOutboundMail)]
        [Audit("Outbound pending mails approved", true)]
        public async Task<ActionResult<int>> ApproveMail([FromQuery] long[] mailIds, CancellationToken cancellationToken)
        {
            // Same filter-then-send pattern as RejectMail, with only the surviving ids placed in
            // ApproveQuery.
            mailIds = await GetExistingMailIds(mailIds, cancellationToken);

            int affectedMails;

            if (mailIds.Length > 0)
            {
                var command = new ApproveQuery()
                {
                    MailIds = mailIds,
                };

                affectedMails = await _mediator.Send(command, cancellationToken);
            }
            else
            {
                affectedMails = 0;
            }

            return Ok(affectedMails);
        }

        [HttpGet("FromShip/ViewMailForApproval")]
        [CanRead(Permission.ManageOutboundMail)]
        public Task<ActionResult<OpenMailDto>> OpenMail([FromQuery] long mailId, CancellationToken cancellationToken)
        {
            var viewMailForApprovalQuery = new ViewMailForApprovalQuery()
            {
                MailId = mailId
            };

            // Uses SendQueryCheckNull, whereas the other query actions use SendQuery.
            return SendQueryCheckNull<OpenMailDto>(viewMailForApprovalQuery, cancellationToken);
        }

        [HttpGet("FromShip/Attachment")]
        [CanRead(Permission.ManageOutboundMail)]
        public async Task<IActionResult> GetAttachements([FromQuery] long mailId, [FromQuery] string attachmentName, CancellationToken cancellationToken)
        {
            var loadAttachment = new LoadAttachmentQuery()
            {
                MailId = mailId,
                AttachmentName = attachmentName
            };

            // The handler returns a stream, or null when it has nothing for this mail id and
            // attachment name, which becomes a 404.
            var stream = await _mediator.Send(loadAttachment, cancellationToken);

            if (stream == null)
                return NotFound();

            // attachmentName from the query string is placed inside the quoted filename as
            // supplied. The "attachment" disposition makes browsers download the file under that
            // name instead of displaying it.
            Response.Headers.Add("Content-Disposition", "attachment; filename=\"" + attachmentName + "\"");
            Response.Headers.Add("Content-Transfer-Encoding", "binary");

            // The content type is fixed to a generic binary type whatever the attachment is, and
            // the returned file result disposes the stream after writing it.
            return File(stream, "application/octet-stream");
        }

        #endregion

        #region MailToShipController

        /// <summary>
        /// Inbound routes need only ViewInboundMail, while the outbound list routes also accept
        /// ViewOutboundMail.
        /// </summary>
        [HttpGet("ToShip/Summary")]
        [CanRead(Permission.ViewInboundMail)]
        public Task<ActionResult<IEnumerable<MailSummaryDto>>> GetMailSummary([FromQuery] uint days, CancellationToken cancellationToken)
        {
            var query = new GetMailSummaryQuery
            {
                Days = days
            };

            return SendQuery<IEnumerable<MailSummaryDto>>(query, cancellationToken);
        }

        [HttpGet("ToShip/Mail")]
        [CanRead(Permission.ViewInboundMail)]
        public async Task<ActionResult<IEnumerable<MailDto>>> Mail([FromQuery] MailListFilterDto filter, CancellationToken cancellationToken)
        {
            // The inbound ListMailsQuery takes only the From and To bounds, with no days argument.
            var query = new IxdeTec.Ship.Application.Domain.Mail.ToShip.Queries.ListMailsQuery(filter.From, filter.To);

            var response = await _dispatcher.Send(query, cancellationToken);

            return (ActionResult<IEnumerable<MailDto>>)Ok(response);
        }

        [HttpGet("ToShip/Me/Summary")]
        public Task<ActionResult<IEnumerable<MailSummaryDto>>> GetUserMailSummary([FromQuery] uint days, CancellationToken cancellationToken)
        {
            // Scoped to the caller through the authenticated user's id, so no permission attribute
            // is attached.
            var query = new GetUserMailSummaryQuery
            {
                UserId = GetAuthenticatedUser().Id,
                Days = days
            };

            return SendQuery<IEnumerable<MailSummaryDto>>(query, cancellationToken);
        }

        [HttpGet("ToShip/Me/Mail")]
        public Task<ActionResult<IEnumerable<MailDto>>> UserMail([FromQuery] uint days, CancellationToken cancellationToken)
        {
            // Same user scoping as GetUserMailSummary, selecting the caller's inbound mail over
            // the given number of days.
            var getPagedToShipMailQuery = new ListUserMailQuery
            {
                UserId = GetAuthenticatedUser().Id,
                Days = days
            };

            return SendQuery<IEnumerable<MailDto>>(getPagedToShipMailQuery, cancellationToken);
        }
        #endregion
    }
}
