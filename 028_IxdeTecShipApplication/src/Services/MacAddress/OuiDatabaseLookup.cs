/*
 * Maps MAC addresses to vendor names using an oui.csv file embedded in the assembly. The
 * constructor reads it once into a case-insensitive dictionary keyed by the Assignment column.
 * LookupVendor reduces an address to its first six characters with NormalizeOui and looks that
 * prefix up. It returns null when the address is too short or the prefix is unknown.
 */
using System.Globalization;
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Services.MacAddress;

/// <summary>
/// Offline MAC vendor lookup backed by the IEEE OUI.csv data, loaded once at construction.
/// </summary>
public class OuiDatabaseLookup : IMacAddressLookupService
{
    private const string OuiResourceName = "IxdeTec.Ship.Application.Resources.oui.csv";
    private readonly Dictionary<string, string> _ouiMap;

    public OuiDatabaseLookup(ILogger<OuiDatabaseLookup> logger)
    {
        // The map is loaded eagerly here, so a missing resource surfaces as
        // InvalidOperationException when the service is constructed rather than on the first
        // lookup.
        _ouiMap = LoadOuiMap();
        logger.LogInformation("[{Service}] Loaded {Count} OUI entries", nameof(OuiDatabaseLookup), _ouiMap.Count);
    }

    public string? LookupVendor(string macAddress)
    {
        var oui = NormalizeOui(macAddress);
        if (oui == null)
        {
            return null;
        }

        _ouiMap.TryGetValue(oui, out var vendor);
        return vendor;
    }

    public static string? NormalizeOui(string macAddress)
    {
        // Separators are stripped and letters are uppercased, so "00:1a:2b:3c:4d:5e" becomes
        // "001A2B3C4D5E" and yields "001A2B". The remaining characters are not checked to be hex.
        var normalized = macAddress.Replace(":", "").Replace("-", "").Replace(".", "").ToUpperInvariant();
        return normalized.Length < 6 ? null : normalized[..6];
    }

    private static Dictionary<string, string> LoadOuiMap()
    {
        using var stream = typeof(OuiDatabaseLookup).Assembly.GetManifestResourceStream(OuiResourceName)
                           ?? throw new InvalidOperationException("OUI CSV resource not found.");
        using var reader = new StreamReader(stream);
        using var csv = new CsvReader(reader, CultureInfo.InvariantCulture);

        var ouiMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in csv.GetRecords<OuiRecord>())
        {
            // Rows with no organization name are skipped, and when an assignment appears twice,
            // the later row wins.
            if (!string.IsNullOrEmpty(record.OrganizationName))
            {
                ouiMap[record.Assignment.ToUpperInvariant()] = record.OrganizationName.Trim();
            }
        }

        return ouiMap;
    }

    private record OuiRecord
    {
        [Name("Assignment")]
        public string Assignment { get; init; } = string.Empty;

        [Name("Organization Name")]
        public string OrganizationName { get; init; } = string.Empty;
    }
}
