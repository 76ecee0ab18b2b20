/*
 * Filters and orders mail files for transfer over the current carrier using recipients' carrier
 * levels, per-account permission carriers and size limits that depend on mail priority.
 * FilterMails joins three sets: mails marked SKIP_WORKFLOW, carrier-level-passing mails flagged
 * IgnoreUsgLimit, and carrier-level-passing mails that also pass the permission and size checks.
 * Duplicates are removed by FileStorageId. PassesFilter runs only the permission and size checks
 * on a single mail. Results are lazy LINQ queries, so filtering and its debug logging run again
 * each time a result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using IxdeTec.Transmission.Client.DomainEntities.Mail;
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using Serilog;
using Transmission.Shared.Enums.Mail;

namespace IxdeTec.Transmission.Client.Services.MailSieve;

public static class MailSieve
{
    /// <summary>
    /// Words placed into the debug messages that PassesPriority writes.
    /// </summary>
    private const string _passed = "passed";
    private const string _didNotPass = "did not pass";
    private const string _high = "high";
    private const string _normal = "normal";
    private const string _low = "low";

    /// <summary>
    /// Sorts by each mail's highest recipient CarrierLevel, largest first; for example, a mail with
    /// levels {1, 3} has key 3 and comes before a mail with {2}.
    /// </summary>
    public static IEnumerable<MailFile> Prioritize(this IEnumerable<MailFile> mails)
        => mails.OrderByDescending(mail => mail.Recipients.Max(recipient => recipient.CarrierLevel));

    /// <summary>
    /// Skips the carrier-level check and the IgnoreUsgLimit and SKIP_WORKFLOW shortcuts that
    /// FilterMails applies.
    /// </summary>
    public static bool PassesFilter(
        this MailFile mail,
        bool isUpload,
        Carrier currentCarrier,
        IEnumerable<PermissionCarrier> permissionCarriers)
        => CalculateMailsPassingUsgFilters(isUpload, currentCarrier, permissionCarriers, [mail]).Any();

    public static IEnumerable<MailFile> FilterMails(
        this IEnumerable<MailFile> mails,
        bool isUpload,
        Carrier currentCarrier,
        IEnumerable<PermissionCarrier> permissionCarriers)
    {
        // SKIP_WORKFLOW mails are included no matter their carrier level, permissions or size.
        var mailsToSkip = mails
            .Where(mail => mail.SendStatus is MailSendStatus.SKIP_WORKFLOW);

        // A mail passes when any one recipient reaches the carrier's priority; for example, levels
        // 1 and 3 against CarrierPriority 2 give max 3, which passes.
        var passesCarrierLevel = mails
            .Where(mail => mail.Recipients.Max(recipient => recipient.CarrierLevel) >= currentCarrier.CarrierPriority);

        // These mails still need the carrier level but bypass the permission and size checks.
        var filteredByIgnoreUsgLimit = passesCarrierLevel
            .Where(mail => mail.IgnoreUsgLimit);

        var passesUsgLimit = CalculateMailsPassingUsgFilters(
            isUpload,
            currentCarrier,
            permissionCarriers,
            passesCarrierLevel);

        // DistinctBy keeps the first occurrence, so a mail found in several sets appears once,
        // ordered as ignore-limit mails, then size-passing mails, then skip mails.
        var distinctMails = filteredByIgnoreUsgLimit
            .Concat(passesUsgLimit)
            .Concat(mailsToSkip)
            .DistinctBy(mail => mail.FileStorageId);

        return distinctMails;
    }

    private static IEnumerable<MailFile> CalculateMailsPassingUsgFilters(
        bool isUpload,
        Carrier currentCarrier,
        IEnumerable<PermissionCarrier> permissionCarriers,
        IEnumerable<MailFile> passesCarrierLevel)
    {
        // Only permission carriers configured for the current carrier's Id are considered.
        var currentPermissionCarriers = permissionCarriers.Where(x => x.CarrierId == currentCarrier.Id);
        // For upload, permission carriers must belong to the sender's account; otherwise, any
        // recipient's account matches. Mails with no match are dropped here, which also ensures
        // the later Max calls never see an empty sequence.
        var passesPermissionCarriers = isUpload
            ? passesCarrierLevel
                .Select(mail => new
                {
                    mail,
                    permissionCarriersForMail = currentPermissionCarriers
                        .Where(cpc => cpc.AccountId == mail.SenderAccountId)
                })
                .Where(a => MailHasPermissionCarrier(a.mail, a.permissionCarriersForMail))
                .Select(a => new
                {
                    Mail = a.mail,
                    PermissionCarriers = a.permissionCarriersForMail
                })
            : passesCarrierLevel
                .Select(mail => new
                {
                    mail,
                    permissionCarriersForMail = currentPermissionCarriers
                        .Where(cpc => mail.Recipients.Select(recipient => recipient.AccountId).Contains(cpc.AccountId))
                })
                .Where(a => MailHasPermissionCarrier(a.mail, a.permissionCarriersForMail))
                .Select(a => new
                {
                    Mail = a.mail,
                    PermissionCarriers = a.permissionCarriersForMail
                });

        var result = passesPermissionCarriers
            .Where(mailsWithPermissionCarrier =>
                PassesPriorityCheck(mailsWithPermissionCarrier.Mail, mailsWithPermissionCarrier.PermissionCarriers))
            .Select(mailsWithPermissionCarrier => mailsWithPermissionCarrier.Mail);

        return result;
    }

    private static bool MailHasPermissionCarrier(MailFile mailFile, IEnumerable<PermissionCarrier> permissionCarriers)
    {
        var anyPermissionCarrier = permissionCarriers.Any();

        if (!anyPermissionCarrier)
            Log.Logger.Debug("[{ClassName}] Mail with file storage id: {MailId} does not have any permission carriers configured",
                nameof(MailSieve), mailFile.FileStorageId);

        return anyPermissionCarrier;
    }

    private static bool PassesPriorityCheck(MailFile mailFile, IEnumerable<PermissionCarrier> permissionCarriersDto)
    {
        // Each pair of priority values shares one size tier; any other priority throws
        // NotImplementedException when the query is enumerated.
        var passesCheck = mailFile.Priority switch
        {
            MailPriority.VERYNORMAL or MailPriority.LEVEL_3 => PassesNormalPriority(mailFile, permissionCarriersDto),
            MailPriority.URGENT or MailPriority.CRITICAL => PassesHighPriority(mailFile, permissionCarriersDto),
            MailPriority.NONURGENT or MailPriority.LEVEL_5 => PassesLowPriority(mailFile, permissionCarriersDto),
            _ => throw new NotImplementedException()
        };

        return passesCheck;
    }

    /// <summary>
    /// Max picks the largest limit among the matched permission carriers, so the most generous one
    /// decides. Download mails use the ToShip limits and all others use the plain ones.
    /// </summary>
    private static bool PassesLowPriority(MailFile mailFile, IEnumerable<PermissionCarrier> permissionCarriersDto)
        => PassesPriority(
            mailFile,
            permissionCarriersDto.Max(x =>
                mailFile.FileDestiny == FileDestiny.Download ? x.LowSizeToShip : x.LowSize),
            _low);

    private static bool PassesNormalPriority(MailFile mailFile, IEnumerable<PermissionCarrier> permissionCarriersDto)
        => PassesPriority(
            mailFile,
            permissionCarriersDto.Max(x =>
                mailFile.FileDestiny == FileDestiny.Download ? x.NormalSizeToShip : x.NormalSize),
            _normal);

    private static bool PassesHighPriority(MailFile mailFile, IEnumerable<PermissionCarrier> permissionCarriersDto)
        => PassesPriority(
            mailFile,
            permissionCarriersDto.Max(x => mailFile.FileDestiny == FileDestiny.Download ? x.HighSizeToShip : x.HighSize),
            _high);

    private static bool PassesPriority(MailFile mailFile, int maxPermissionCarrierPriority, string priorityLevel)
    {
        var mailSize = GetMailSize(mailFile);
        var passes = mailSize <= (ulong)maxPermissionCarrierPriority;
        Log.Logger.Debug("[{ClassName}] Mail with file storage id: {MailId} {Passed} {PriorityLevel} priority user group limit filter",
            nameof(MailSieve), mailFile.FileStorageId, passes ? _passed : _didNotPass, priorityLevel);
        return passes;
    }

    private static ulong GetMailSize(MailFile mailFile)
    {
        // Uses the smaller of the compressed and original sizes; if that is 0, falls back to the
        // other one. For example, CompSize 0 and FileSize 500 gives 500, while CompSize 200 and
        // FileSize 500 gives 200.
        var compSize = System.Math.Min(mailFile.CompSize, mailFile.FileSize);

        if (compSize is 0)
            return mailFile.FileSize is not 0 ? mailFile.FileSize : mailFile.CompSize;

        return compSize;
    }
}
