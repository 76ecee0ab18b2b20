/*
 * Serves a MediatR query for the current terms and conditions. The handler asks
 * ITermsAndConditionsService for a revision id and content, wraps them in a TermsAndConditionsDto
 * and pairs it with an ErrorResult, so callers check the result instead of catching exceptions.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System.Net;
using IxdeTec.Ship.Application.Services.TermsAndConditions;

namespace IxdeTec.Ship.Application.Domain.Internet.TermsAndConditions.Queries;

public record GetTermsAndConditionsQuery : IRequest<(TermsAndConditionsDto?, ErrorResult)>
{
}

public class GetTermsAndConditionsQueryHandler : IRequestHandler<GetTermsAndConditionsQuery, (TermsAndConditionsDto?, ErrorResult)>
{
    private readonly ITermsAndConditionsService _termsAndConditionsService;

    public GetTermsAndConditionsQueryHandler(ITermsAndConditionsService termsAndConditionsService)
    {
        _termsAndConditionsService = termsAndConditionsService;
    }

    public async Task<(TermsAndConditionsDto?, ErrorResult)> Handle(GetTermsAndConditionsQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var (revisionId, content) = await _termsAndConditionsService.GetTermsAndConditions(cancellationToken);

            // An empty revision id means there are no terms on record. The DTO is returned as
            // constructed, with no fields set here, and the result still reports success.
            if (revisionId == string.Empty)
            {
                return (new TermsAndConditionsDto(), ErrorResult.Success());
            }

            return (new TermsAndConditionsDto
            {
                HasTermsAndConditions = true,
                RevisionId = revisionId,
                Content = content,
            }, ErrorResult.Success());
        }
        catch (Exception ex)
        {
            // Any exception from the service is caught here and not rethrown. It becomes a null
            // DTO with a 500 failure that carries the exception message.
            return (null, ErrorResult.Failure(HttpStatusCode.InternalServerError, ex.Message));
        }
    }
}
