namespace IxdeTec.Transmission.Client.Db.IcmActivity;

// One row in the local activity log
public class IcmActivityRecord
{
    /// <summary>
    /// Store-generated and increasing, so it serves as both key and paging cursor.
    /// </summary>
    public long Id { get; set; }
    public DateTime Time { get; set; }
    public string Type { get; set; }
    public bool Basic { get; set; }
    public bool IsProblem { get; set; }
    public string Message { get; set; }
    public string Detail { get; set; }
    public string User { get; set; }
    /// <summary>
    /// JSON array of IcmActivityMailRecord, or null when the event has no mails.
    /// </summary>
    public string Mails { get; set; }
}

// One mail of an activity record, serialised into the record's Mails column
public record IcmActivityMailRecord(long Id, string Subject, string From, string To, ulong SizeBytes);
