/*
 * Keeps the current terms-and-conditions revision and content in memory and checks users against
 * it. One static ReaderWriterLock, shared by every instance, guards the field:
 * UpdateTermsAndConditions replaces the whole record under the writer lock, and readers copy from
 * it under the reader lock. HasUserAcceptedTermsAndConditions takes a revision snapshot, lets
 * every user pass while it is blank, and otherwise sends a VerifyTermsAndConditionsQuery through a
 * scoped mediator.
 */
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using IxdeTec.Ship.Application.Domain.Account.Queries;

namespace IxdeTec.Ship.Application.Services.TermsAndConditions;

public class TermsAndConditionsService : ITermsAndConditionsService
{
    private static readonly ReaderWriterLock rwl =  new ReaderWriterLock();
    private IServiceProvider _serviceProvider;
    /// <summary>
    /// Wait limit for both kinds of lock; if it runs out before the lock is granted,
    /// ReaderWriterLock throws instead of going on.
    /// </summary>
    private const int _lockTimeoutMsec = 1000;
    private TermsAndConditionsRevision _termsAndConditions;
 
    public TermsAndConditionsService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // Starts blank, so HasUserAcceptedTermsAndConditions returns true for everyone until the
        // first update.
        _termsAndConditions = new TermsAndConditionsRevision(string.Empty, string.Empty);
    }
 
    public async Task<bool> HasUserAcceptedTermsAndConditions(long userId, CancellationToken cancellationToken = default)
    {
        rwl.AcquireReaderLock(_lockTimeoutMsec);
        string revision;
        try
        {
            // Copied under the lock so the query below works on one fixed value after the lock is
            // released.
            revision = _termsAndConditions.Revision;
        }
        finally
        {
            rwl.ReleaseReaderLock();
        }

        // If no terms and conditions is set, Always return true
        if (string.IsNullOrWhiteSpace(revision))
        {
            return true;
        }
        
        // Otherwise continue and compare the current accepted revision in the DB
        using var scope = _serviceProvider.CreateScope();
        return await scope.ServiceProvider.GetService<IMediator>()
            .Send(new VerifyTermsAndConditionsQuery(userId, revision), cancellationToken);
    }

    public Task<(string Revision, string Content)> GetTermsAndConditions(CancellationToken cancellationToken)
    {
        rwl.AcquireReaderLock(_lockTimeoutMsec);
        try
        {
            return Task.FromResult((_termsAndConditions.Revision, _termsAndConditions.Content));    
        }
        finally
        {
            rwl.ReleaseReaderLock();
        }
        
    }

    public Task<bool> UpdateTermsAndConditions(string revision, string content, CancellationToken cancellationToken = default)
    {
        rwl.AcquireWriterLock(_lockTimeoutMsec);
        try
        {
            // Swapping in a whole new record keeps revision and content paired for readers.
            _termsAndConditions = new TermsAndConditionsRevision(revision, content);
        }
        finally
        {
            rwl.ReleaseWriterLock();
        }

        return Task.FromResult(true);
    }
    
    private record TermsAndConditionsRevision(string Revision, string Content);
}
