/*
 * Runs an installer silently as a child process and records its outcome in an existing JSON status
 * file. Main reads three positional arguments and stores the log path in a static field that
 * StartInstaller reads, so it must be set before the installer starts. The installer's exit code,
 * or 1 with the exception message if launching fails, goes to UpdateStatusFile.
 */
using LanvoTec.Data.Common;
using LanvoTec.Data.Common.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace LanvoTec.Updater
{
  public class Program
  {
    public static string _updateLogFileLocation;

    public static async Task Main(string[] args)
    {

      var updateStatusFileLocation = args[0];
      var installerLocation = args[1];
      _updateLogFileLocation = args[2];

      var error = "";
      int exitCode;
      // Only launching and waiting are guarded here; an exception while updating the status file
      // is not caught.
      try
      {
        exitCode = StartInstaller(installerLocation);
      }
      catch (Exception ex)
      {
        exitCode = 1;
        error = ex.Message;
      }

      await UpdateStatusFile(exitCode, updateStatusFileLocation, error);
    }

    public static int StartInstaller(string installerLocation)
    {
      // The installer runs with the parent of the current directory as its working directory.
      var process = new Process()
      {
        StartInfo = new ProcessStartInfo
        {
          FileName = installerLocation,
          WorkingDirectory = Directory.GetParent(Directory.GetCurrentDirectory()).FullName,
        }
      };
      process.StartInfo.ArgumentList.Add("/verysilent");
      process.StartInfo.ArgumentList.Add("/suppressmsgboxes");
      process.StartInfo.ArgumentList.Add("/norestart");
      process.StartInfo.ArgumentList.Add("/LOG=" + _updateLogFileLocation);

      process.Start();
      // Blocks until the installer ends, so ExitCode is read only after it has finished.
      process.WaitForExit();
      return process.ExitCode;
    }

    public static async Task UpdateStatusFile(int statusCode, string updateStatusFileLocation, string error)
    {
      var statusFileText = await File.ReadAllTextAsync(updateStatusFileLocation);
      var jsonSerializer = new JsonSerializer();
      var statusFileObject = jsonSerializer.Deserialize<UpdateState>(statusFileText);
      statusFileObject.ExitCode = statusCode;

      // Any non-zero code, such as 1 from a caught exception, marks the update Failed; Error keeps
      // its previous value when there is no message.
      if (statusCode != 0)
      {
        statusFileObject.UpdateStatus = UpdateStateEnum.Failed;
        if (!String.IsNullOrEmpty(error))
        {
          statusFileObject.Error = error;
        }
      }
      else
      {
        statusFileObject.UpdateStatus = UpdateStateEnum.Complete;
      }

      var updatedStatusFileText = jsonSerializer.Serialize(statusFileObject);
      await File.WriteAllTextAsync(updateStatusFileLocation, updatedStatusFileText);
    }
  }
}
