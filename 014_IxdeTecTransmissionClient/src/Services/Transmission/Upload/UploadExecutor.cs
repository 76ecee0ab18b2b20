/*
 * Uploads one queued outbound file and records the outcome. ExecuteAsync calls PerformUploadAsync,
 * which opens the file once and loops over attempts. Each attempt runs a permission filter check
 * for non-replication files, then a chunked upload through IUploadService, then a client-side MD5
 * handed to the service for comparison. The boolean result is written back to the
 * FileToUploadRecord as Succeeded or Failed through the write repository, and a successful mail
 * upload is also added to the activity log. Any exception that escapes the loop, including the
 * replication max-retries TimeoutException and cancellation, removes the record through the
 * repository instead, so no status is stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.IcmActivity;
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Checksum;
using IxdeTec.Transmission.Client.Services.Icm;
using IxdeTec.Transmission.Client.Services.Transmission.Progress;
using IxdeTec.Transmission.Client.Services.Transmission.Services;
using Client.Common.EntityFramework;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog.Context;

namespace IxdeTec.Transmission.Client.Services.Transmission.Upload
{
    /// <summary>
    /// Executes the upload pipeline for a single outbound file: runs the
    /// permission-carrier filter, streams the file over gRPC together with a
    /// client-side and server-side checksum comparison, and retries until
    /// max retries are reached.
    /// </summary>
    public class UploadExecutor : IUploadExecutor
    {
        /// <summary>
        /// Base delay between attempts, read once from options in seconds; the wait after a failed
        /// attempt is this value times the number of earlier failures.
        /// </summary>
        private readonly TimeSpan _retryIntervalSeconds;
        /// <summary>
        /// Number of failed attempts allowed; the check runs at the top of each pass, so at most
        /// five attempts can throw before the limit applies.
        /// </summary>
        private const int _maxRetriesCount = 5;
        /// <summary>
        /// Deadline passed to both the upload call and the hash verification call.
        /// </summary>
        private readonly TimeSpan _callDeadlineSeconds;
        private readonly IRepositoryWrite<FileToUploadRecord> _repositoryWrite;
        private readonly IUploadService _uploadService;
        private readonly IFilterService _filterService;
        private readonly TransferProgressTracker _transferProgress;
        private readonly IcmActivityLog _activityLog;
        private readonly ILogger<UploadExecutor> _logger;

        public UploadExecutor(IRepositoryWrite<FileToUploadRecord> repositoryWrite, IUploadService uploadService,
            IOptions<TransmissionOptions> options, IFilterService filterService, TransferProgressTracker transferProgress,
            IcmActivityLog activityLog, ILogger<UploadExecutor> logger)
        {
            _transferProgress = transferProgress;
            _activityLog = activityLog;
            _repositoryWrite = repositoryWrite;
            _uploadService = uploadService;
            _filterService = filterService;
            _logger = logger;
            _retryIntervalSeconds = TimeSpan.FromSeconds(options.Value.UploadRetryIntervalSeconds);
            _callDeadlineSeconds = TimeSpan.FromSeconds(options.Value.GrpcCallDeadlineSeconds);
        }

        /// <summary>
        /// Performs the upload, persists the resulting upload status and, on
        /// success, records the sent mail in the activity log.
        /// </summary>
        public async Task ExecuteAsync(FileToUpload fileToUpload, CancellationToken cancellationToken)
        {
            // If this throws, the record has already been removed and the exception leaves
            // ExecuteAsync before any state update or activity entry.
            var uploadResult = await PerformUploadAsync(fileToUpload, cancellationToken);

            await UpdateStateBasedOnUploadResult(fileToUpload, uploadResult);

            // Only a successful upload of a file carrying a MailFile produces a MailSent entry,
            // because ActivityMail returns null for files without one.
            if (uploadResult)
            {
                var mail = ActivityMail(fileToUpload);
                if (mail != null)
                    await _activityLog.AddAsync("MailSent", "Sent 1 mail", null, false, null, [mail]);
            }
        }

        /// <summary>
        /// Builds the activity-log mail entry from the MailFile, or returns null when there is
        /// none; a missing ShipApiFileId is passed as 0.
        /// </summary>
        private static IcmActivityMailRecord? ActivityMail(FileToUpload fileToUpload)
        {
            var mail = fileToUpload.MailFile;
            if (mail == null) return null;

            return IcmActivityLog.Mail(
                fileToUpload.FileToUploadRecord.ShipApiFileId.GetValueOrDefault(),
                mail.Subject,
                mail.Sender,
                mail.Recipients.Select(r => r.Address),
                mail.FileSize);
        }

        /// <summary>
        /// Uploads the file over the chunked session and checks the checksum that
        /// the server computed over the received bytes against a client-side MD5
        /// of the source file. For ReplicationData files the permission filter is
        /// skipped. When an attempt throws, it is retried with a linear back-off
        /// until MaxRetriesCount is reached; then a mail upload is logged as failed
        /// while any other file ends with a TimeoutException. Any escaping exception
        /// removes the record before it is rethrown. Returns whether the upload succeeded.
        /// </summary>
        private async Task<bool> PerformUploadAsync(FileToUpload fileToUpload, CancellationToken cancellationToken)
        {
            try
            {
                var filePath = fileToUpload.FileToUploadRecord.AbsolutePath;
                var uploadId = fileToUpload.FileToUploadRecord.UploadId;

                // One stream serves every attempt. Its Length sizes the progress tracker and
                // detects empty files, and it is closed when the method leaves, by return or by
                // exception.
                await using var fileStream = File.OpenRead(filePath);
                var uploadResult = false;
                bool? hashMatch = null;
                // Counts attempts that threw. It is only incremented in the catch, so a checksum
                // mismatch or a filter rejection does not use up retries.
                var num = 0;
                string? errorMessage = null;
                // Repeats until both the upload and the hash check report success; every other
                // exit is a break, which returns false, or an exception.
                do
                {
                    // This check comes before the hash test. After five thrown attempts, a mail
                    // ends with a break and returns false, while any other type throws
                    // TimeoutException, which the outer catch turns into record removal.
                    if (MaxRetriesCountReached(num))
                    {
                        if (fileToUpload.FileToUploadRecord.FileType == FileType.Mail)
                        {
                            var mail = ActivityMail(fileToUpload);
                            await _activityLog.AddAsync("UploadFailed",
                                $"Sending mail failed after {num} tries",
                                errorMessage,
                                true,
                                null,
                                mail != null ? [mail] : null);

                            _logger.LogInformation("[{ClassName}][{FileType}] Max retries number reached, UploadId: {UploadId}",
                                nameof(UploadExecutor), FileType.Mail.ToString(), fileToUpload.FileToUploadRecord.UploadId);
                            break;
                        }

                        _logger.LogInformation("[{ClassName}][{FileType}] Max retries number reached, UploadId: {UploadId}",
                            nameof(UploadExecutor), FileType.ReplicationData.ToString(), fileToUpload.FileToUploadRecord.UploadId);
                        throw new TimeoutException("Max retries number for replication reached");
                    }

                    // A false hash from the previous pass ends the loop without uploading again;
                    // the method then returns false and the record is stored as Failed.
                    if (hashMatch != null && hashMatch == false)
                    {
                        _logger.LogInformation("[{ClassName}] Checksum does not match, UploadId: {UploadId}",
                            nameof(UploadExecutor), fileToUpload.FileToUploadRecord.UploadId);
                        break;
                    }

                    try
                    {
                        // ReplicationData files skip the filter. Any other file needs a MailFile
                        // that passes PassesFilter, so a non-replication file with no MailFile
                        // goes to the else branch and is treated as a filter rejection. A throw
                        // from PassesFilter is caught below and counts as a failed attempt.
                        if (fileToUpload.FileToUploadRecord.FileType == FileType.ReplicationData || (fileToUpload.MailFile != null &&
                            await _filterService.PassesFilter(fileToUpload.MailFile, cancellationToken)))
                        {
                            // Serilog attaches OutBoundMailId to each log event written until the
                            // end of this block; the catch below runs after the scope is disposed,
                            // so its log does not carry the property.
                            using var contextPropertyContainer = LogContext.PushProperty("OutBoundMailId",
                                fileToUpload.FileToUploadRecord.ShipApiFileId);

                            _logger.LogInformation("[{ClassName}] Starting upload with current metrics: gRPC calls {CurrentGrpcCalls}, current HTTP requests {CurrentHttpRequests}, HTTP/2 requests queue duration {Http20RequestsQueueDuration}, outgoing connections established {OutgoingConnectionsEstablished}, incoming connections established {IncomingConnectionsEstablished}, HTTP/2 connections current total {Http20ConnectionsCurrentTotal}",
                                nameof(UploadExecutor), GrpcEventListener.CurrentGrpcCalls, GrpcEventListener.CurrentHttpRequests,
                                GrpcEventListener.Http20RequestsQueueDuration, GrpcEventListener.OutgoingConnectionsEstablished,
                                GrpcEventListener.IncomingConnectionsEstablished, GrpcEventListener.Http20ConnectionsCurrentTotal);

                            if (fileToUpload.FileToUploadRecord.FileType == FileType.Mail)
                            {
                                _logger.LogInformation(
                                    "[{ClassName}] Upload session for UploadId: {UploadId} starting with sender: {Sender}, recipient(s): {Recipients}, subject: {Subject}, size {Size} and file path {FilePath}",
                                    nameof(UploadExecutor),
                                    uploadId,
                                    fileToUpload.MailFile?.Sender,
                                    string.Join(", ", fileToUpload.MailFile?.Recipients.Select(x => x.Address) ?? Array.Empty<string>()),
                                    fileToUpload.MailFile?.Subject ?? string.Empty,
                                    fileToUpload.MailFile?.FileSize,
                                    fileToUpload.FileToUploadRecord.AbsolutePath);
                            }
                            else if (fileStream.Length == 0)
                            {
                                // A zero-length file whose type is not Mail is never sent. Setting
                                // both flags true makes the method return true, so the record is
                                // stored as Succeeded. Zero-length mail files still go through the
                                // upload.
                                _logger.LogWarning(
                                    "[{ClassName}] ReplicationData file is empty for UploadId: {UploadId} and file path {FilePath}. Marking the file as succeeded and skiping the upload",
                                    nameof(UploadExecutor),
                                    uploadId,
                                    fileToUpload.FileToUploadRecord.AbsolutePath);
                                uploadResult = true;
                                hashMatch = true;
                                break;
                            }
                            else
                            {
                                _logger.LogInformation(
                                    "[{ClassName}] Upload session for ReplicationData for UploadId: {UploadId} and file path {FilePath} starting",
                                    nameof(UploadExecutor),
                                    uploadId,
                                    fileToUpload.FileToUploadRecord.AbsolutePath);
                            }

                            // Registers the transfer with its total byte count. The handle goes
                            // into the request and is disposed when this block ends, including
                            // when the upload throws.
                            using var transfer = _transferProgress.Start(
                                TransferDirection.Upload,
                                fileToUpload.FileToUploadRecord.FileType == FileType.Mail ? TransferKind.Mail : TransferKind.Replication,
                                fileToUpload.FileToUploadRecord.ShipApiFileId.GetValueOrDefault(),
                                (ulong)fileStream.Length);

                            var uploadFileRequest = new UploadFileRequest(uploadId, fileStream, transfer);
                            var result = await _uploadService.UploadFileAsync(uploadFileRequest, cancellationToken, _callDeadlineSeconds);

                            // uploadResult is set before hashing. If ComputeMd5ForFileAsync or
                            // VerifyHashAsync throws, it stays true while hashMatch keeps its old
                            // value; the catch then counts a failure and the next pass uploads
                            // again.
                            if (result.Succeeded)
                            {
                                uploadResult = true;
                                var hash = await ChecksumCalculator.ComputeMd5ForFileAsync(filePath);
                                hashMatch = await _uploadService.VerifyHashAsync(uploadId, hash, _callDeadlineSeconds);
                            }
                            else
                            {
                                // A result that did not succeed is turned into an exception, so it
                                // follows the same retry and back-off path as a call that threw.
                                throw new InvalidOperationException("Upload did not succeed");
                            }
                        }
                        else
                        {
                            _logger.LogInformation(
                                "[{ClassName}] Mail with OutBoundMailId: {OutBoundMailId} does not pass permission carrier filter.",
                                nameof(UploadExecutor),
                                fileToUpload.FileToUploadRecord.UploadId);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        errorMessage = e.Message;
                        _logger.LogError(
                            "[{ClassName}] Exception appeared during uploading file: {FilePath}, file id: {UploadId}, error message: {ExceptionMessage}",
                            nameof(UploadExecutor),
                            filePath,
                            uploadId,
                            e.Message);
                        // Linear back-off: with a 10-second interval, the waits after the first to
                        // fifth failures are 0, 10, 20, 30 and 40 seconds. A cancelled token makes
                        // this await throw outside the inner try, so cancellation reaches the
                        // outer catch and removes the record.
                        await Task.Delay(num++ * _retryIntervalSeconds, cancellationToken);
                    }
                }
                while (!(uploadResult && hashMatch.GetValueOrDefault()));

                // True only when the upload succeeded and the service reported a hash match; a
                // break from filter rejection, mismatch or mail max retries yields false.
                return uploadResult && hashMatch.GetValueOrDefault();
            }
            catch (TimeoutException)
            {
                // The max-retries TimeoutException for non-mail files lands here. The record is
                // removed before rethrow, so ExecuteAsync never persists a status for it.
                await _repositoryWrite.RemoveAsync(fileToUpload.FileToUploadRecord);
                throw;
            }
            catch (Exception)
            {
                // Every other escaping exception also removes the record before rethrowing, such
                // as a failure opening the file, cancellation, or a failing activity-log write.
                await _repositoryWrite.RemoveAsync(fileToUpload.FileToUploadRecord);
                throw;
            }
        }

        /// <summary>
        /// Persists the upload outcome: Succeeded on success, Failed otherwise.
        /// </summary>
        private async Task UpdateStateBasedOnUploadResult(FileToUpload fileToUploadRecord, bool uploadEndedSuccessfully)
        {
            // Any outcome that reaches this point without an exception is stored. A false result,
            // from a checksum mismatch, a filter rejection or a mail that hit max retries, becomes
            // Failed.
            var newState = uploadEndedSuccessfully ? UploadStatus.Succeeded : UploadStatus.Failed;

            // The status is set on the record object that was passed in and then upserted, so the
            // caller's instance also carries the new status.
            fileToUploadRecord.FileToUploadRecord.UploadStatus = newState;

            await _repositoryWrite.UpsertAsync(fileToUploadRecord.FileToUploadRecord);
            
            _logger.LogInformation("[{ClassName}] Upserted record with UploadId: {UploadId}, UploadStatus {UploadStatus}",
                nameof(UploadExecutor), fileToUploadRecord.FileToUploadRecord.UploadId, newState);
        }

        /// <summary>
        /// Example: a num of 4 lets the fifth attempt run, and a num of 5 stops the loop.
        /// </summary>
        private static bool MaxRetriesCountReached(int retriesCount)
        {
            return retriesCount >= _maxRetriesCount;
        }
    }
}
