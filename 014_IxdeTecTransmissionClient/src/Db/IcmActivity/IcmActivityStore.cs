/*
 * Keeps a rolling local activity log and serves it in pages. Each add first deletes records older
 * than the retention window, measured against the injected time provider, then inserts the new
 * record and saves. Reads filter by the problem and basic flags and page backwards by descending
 * Id, with BeforeId as an exclusive cursor. Each page also carries the times of the newest
 * MailSent and MailReceived records. Records become message events with null strings turned into
 * empty ones and the Mails JSON column expanded into mail entries.
 */
using IxdeTec.Client.LiveConnection;
using Google.Protobuf.WellKnownTypes;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace IxdeTec.Transmission.Client.Db.IcmActivity;

// Reads and writes the local activity log
public class IcmActivityStore(
    TransmissionClientContext db,
    TimeProvider timeProvider)
{
    /// <summary>
    /// Records whose Time is more than 30 days before now are purged on every add.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);

    public async Task AddAsync(
        IcmActivityRecord record,
        CancellationToken cancellationToken)
    {
        // Time is compared as UTC, so records must be stored with UTC times for the purge to match
        // the intended window.
        var cutoff = timeProvider.GetUtcNow().UtcDateTime - Retention;

        // ExecuteDeleteAsync runs straight against the database, outside the change tracker, so
        // the purge is committed on its own before the insert is saved.
        await db.IcmActivityRecords
            .Where(r => r.Time < cutoff)
            .ExecuteDeleteAsync(cancellationToken);

        db.IcmActivityRecords.Add(record);

        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IcmActivityPage> GetAsync(
        GetIcmActivity get,
        CancellationToken cancellationToken)
    {
        // Fetches one row more than Limit so HasMore is known without a count: with Limit 20 and
        // 21 rows back, HasMore is true and only 20 become events. BeforeId 0 means start from the
        // newest record.
        var records = await db.IcmActivityRecords
            .AsNoTracking()
            .Where(r => (
                !get.ProblemsOnly || r.IsProblem)
                && (!get.BasicOnly || r.Basic)
                && (get.BeforeId == 0 || r.Id < get.BeforeId))
            .OrderByDescending(r => r.Id)
            .Take(get.Limit + 1)
            .ToListAsync(cancellationToken);

        // The last sent and received times come from the whole log and ignore the page's flag
        // filters.
        var page = new IcmActivityPage
        {
            RequestId = get.RequestId,
            HasMore = records.Count > get.Limit,
            LastMailSentAt = await LastAsync("MailSent", cancellationToken),
            LastMailReceivedAt = await LastAsync("MailReceived", cancellationToken),
        };

        // Drops the extra probe row so a page never holds more than Limit events.
        page.Events.AddRange(records
            .Take(get.Limit)
            .Select(ToEvent));

        return page;
    }

    // The time of the newest record of a type as a UTC timestamp, or null when there is none
    private async Task<Timestamp?> LastAsync(
        string type,
        CancellationToken cancellationToken)
    {
        // Newest is chosen by Id, not Time. The nullable cast makes an empty result null rather
        // than DateTime's default value.
        var time = await db.IcmActivityRecords
            .Where(r => r.Type == type)
            .OrderByDescending(r => r.Id)
            .Select(r => (DateTime?)r.Time)
            .FirstOrDefaultAsync(cancellationToken);

        return time is { } value
            ? Utc(value)
            : null;
    }

    private static IcmActivityEvent ToEvent(
        IcmActivityRecord r)
    {
        var result = new IcmActivityEvent
        {
            Id = r.Id,
            Time = Utc(r.Time),
            Type = r.Type,
            Basic = r.Basic,
            IsProblem = r.IsProblem,
            Message = r.Message,
            Detail = r.Detail ?? "",
            User = r.User ?? "",
        };

        foreach (var mail in Mails(r.Mails))
        {
            result.Mails.Add(new IcmActivityMail
            {
                Id = mail.Id,
                Subject = mail.Subject ?? "",
                From = mail.From ?? "",
                To = mail.To ?? "",
                SizeBytes = mail.SizeBytes,
            });
        }

        return result;
    }

    /// <summary>
    /// A null column yields no mails. Any other value must be a JSON array of mail records, or
    /// deserialising throws.
    /// </summary>
    private static List<IcmActivityMailRecord> Mails(
        string json) => json switch
        {
            null => [],
            _ => JsonSerializer.Deserialize<List<IcmActivityMailRecord>>(json)!,
        };

    /// <summary>
    /// Stored times are forced to UTC kind whatever Kind they are read with, because
    /// Timestamp.FromDateTime rejects values that are not UTC.
    /// </summary>
    private static Timestamp Utc(
        DateTime time) => Timestamp.FromDateTime(DateTime.SpecifyKind(
            time,
            DateTimeKind.Utc));
}
