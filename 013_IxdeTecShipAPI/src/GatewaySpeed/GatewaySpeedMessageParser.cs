/*
 * Turns a UTF-8 byte payload of semicolon-separated records, each holding three comma-separated
 * integers (gateway ID, download speed, upload speed), into a list of speed samples wrapped in a
 * ParseResult. Validation is all-or-nothing: the first malformed record fails the whole message,
 * and every sample from one message shares one UTC timestamp.
 */
using IxdeTec.Ship.Application.Services.GatewaySpeed;
using System.Text;

namespace IxdeTec.Ship.API.GatewaySpeed;

/// <summary>
/// Parser for gateway speed messages using simple string split.
/// Message format: "gatewayId1,downloadSpeed1,uploadSpeed1;gatewayId2,downloadSpeed2,uploadSpeed2;..."
/// </summary>
public class GatewaySpeedMessageParser : IGatewaySpeedMessageParser
{
    public ParseResult Parse(byte[] messageBytes)
    {
        if (messageBytes == null || messageBytes.Length == 0)
            return ParseResult.Fail("Message is null or empty");

        try
        {
            var messageString = Encoding.UTF8.GetString(messageBytes).Trim();
            if (string.IsNullOrWhiteSpace(messageString))
                return ParseResult.Fail("Message is empty or whitespace");

            var speedData = new List<GatewaySpeedData>();
            var timestamp = DateTime.UtcNow;

            // Empty segments from leading, trailing or doubled semicolons are dropped, so
            // "1,2,3;;4,5,6;" yields two records.
            var records = messageString.Split(';', StringSplitOptions.RemoveEmptyEntries);
            
            if (records.Length == 0)
                return ParseResult.Fail("No records found in message");

            foreach (var record in records.Select(r => r.Trim()))
            {
                // A segment of only spaces survives RemoveEmptyEntries but trims to empty here and
                // is skipped.
                if (string.IsNullOrWhiteSpace(record))
                    continue;

                var fields = record.Split(',');
                // Extra or missing commas fail the message; for example "7,100" gives 2 fields and
                // "7,100,20,5" gives 4.
                if (fields.Length != 3)
                    return ParseResult.Fail($"Invalid record format: expected 3 fields, got {fields.Length} in record '{record}'");

                if (!long.TryParse(fields[0].Trim(), out var gatewayId))
                    return ParseResult.Fail($"Invalid gateway ID: '{fields[0].Trim()}'");

                if (!long.TryParse(fields[1].Trim(), out var downloadSpeed))
                    return ParseResult.Fail($"Invalid download speed: '{fields[1].Trim()}'");

                if (!long.TryParse(fields[2].Trim(), out var uploadSpeed))
                    return ParseResult.Fail($"Invalid upload speed: '{fields[2].Trim()}'");

                speedData.Add(new GatewaySpeedData(gatewayId, downloadSpeed, uploadSpeed, timestamp));
            }

            // Reached when every segment is blank, for example the message "; ;".
            if (speedData.Count == 0)
                return ParseResult.Fail("No valid records parsed from message");

            return ParseResult.Ok(speedData);
        }
        catch (Exception ex)
        {
            return ParseResult.Fail($"Exception during parsing: {ex.Message}");
        }
    }
}
