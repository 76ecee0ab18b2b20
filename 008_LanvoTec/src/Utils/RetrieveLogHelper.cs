/*
 * Collects JSON log lines for a time window. GetFiles picks files under logs/json in the working
 * directory whose creation date falls in the window, ordered oldest first. GetLogs reads those
 * files in that order. It keeps lines stamped at or after the start and stops after the first line
 * at or past the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanvoTec.Utils;

/// <summary>
/// Request for a log window. The end time is Start plus Length.
/// </summary>
public class RetrieveLogs
{
	public string? ServiceName { get; set; }
	public DateTimeOffset Start { get; set; }
	public TimeSpan Length { get; set; }
}

public static class RetrieveLogHelper
{
	public static IReadOnlyCollection<string> GetLogs(RetrieveLogs notification, IEnumerable<string> files)
	{
		DateTimeOffset from = notification.Start;
		DateTimeOffset to = notification.Start + notification.Length;
		bool exit = false;
		List<string> logs = new List<string>();
		foreach (string file in files)
		{
			using StreamReader sr = new StreamReader(File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			string log;
			// ReadWrite sharing lets files the logger is still writing be read.
			while ((log = sr.ReadLine()) != null)
			{
				try
				{
					// Lines that are not JSON or have no Timestamp are skipped by the empty catch
					// below.
					JsonNode? node = JsonNode.Parse(log);
					DateTimeOffset timestamp = node["Timestamp"].GetValue<DateTimeOffset>();
					if (timestamp >= from)
					{
						logs.Add(log);
					}
					// The line that reaches the end time is kept, because it already passed the
					// first check. For example, with window 10:00–10:05 and lines at 09:59, 10:02
					// and 10:07, the result is 10:02 and 10:07.
					if (timestamp >= to)
					{
						exit = true;
						break;
					}
				}
				catch (Exception)
				{
				}
			}
			// Stops reading the remaining files once the end time is reached.
			if (exit)
			{
				break;
			}
		}
		return logs;
	}

	public static IEnumerable<string> GetFiles(RetrieveLogs notification)
	{
		DateTimeOffset start = notification.Start;
		DateTimeOffset end = notification.Start + notification.Length;
		string currentDirectory = Directory.GetCurrentDirectory();
		string logsDirectory = Path.Combine(currentDirectory, "logs");
		string path = Path.Combine(logsDirectory, "json");
		// File dates are compared by calendar day only. For example, a window from 23:00 to 01:00
		// includes files created on both days.
		return from i in Directory.GetFiles(path).Select(delegate (string fileName)
				{
					FileInfo item = new FileInfo(fileName);
					return (fileName: fileName, fi: item);
				}).OrderBy<(string fileName, FileInfo fi), DateTime>(((string fileName, FileInfo fi) c) => c.fi.CreationTime)
			where i.fi.CreationTime.Date >= start.Date && i.fi.CreationTime.Date <= end.Date
			select i.fileName;
	}
}
