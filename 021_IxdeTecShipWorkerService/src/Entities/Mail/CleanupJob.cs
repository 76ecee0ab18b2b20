using MediatR;

namespace IxdeTec.Ship.Worker.Service.Entities.Mail;

/// <summary>
/// Result carrier for CleanupJob, which will process potential extra copies and keep them in sync.
/// </summary>
public class CleanupJob
{
	/// <summary>
	/// Are we done cleaning out the duplicate mails?
	/// </summary>
	public bool CleanupDone { get; set; }

	/// <summary>
	/// How many rows did we process in total?
	/// </summary>
	public long RowsProcessed { get; set; }
}
