/*
 * Implements file operations on an SMB2 share through SMBLibrary, reusing one client connection
 * and one tree connection that are opened lazily. Each public method first calls TreeConnect.
 * TreeConnect calls Open, which connects and logs in if no client exists yet, and then connects to
 * the configured share once and caches the file store. Paths go through FixPath, which turns full
 * UNC paths naming this server and share into share-relative ones. Most server calls run under a
 * retry policy filtered by IsTransientException, and every handle opened for a short query is
 * closed in a finally block. Close or DisposeAsync tears both connections down, so a later call
 * opens them afresh.
 */
using Microsoft.Extensions.Logging;
using LanvoTec.Utils;
using SMBLibrary;
using SMBLibrary.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using FileAttributes = System.IO.FileAttributes;

namespace LanvoTec.IO.FileSystem.Samba
{
    /// <summary>
    /// The only instance state is the cached client and file store, so every operation goes through
    /// TreeConnect to make sure both exist before it touches the share.
    /// </summary>
    public sealed class Smb2FileSystemHelper : IFileSystemHelper, IAsyncDisposable
    {
        /// <summary>
        /// Counts connections opened minus connections closed, across all instances; it is read
        /// only by the trace messages in InternalOpen and Close.
        /// </summary>
        private static int _connections = 0;

        private readonly ILogger _logger;
        private readonly NetworkConfiguration _config;
        /// <summary>
        /// Built with IsTransientException as its filter for Samba2Exception failures, so that
        /// method decides which failing statuses get another attempt.
        /// </summary>
        private readonly RetryPolicy<Samba2Exception> _retryPolicy;

        /// <summary>
        /// Assigned by InternalOpen only after a successful login. Null means there is no usable
        /// connection, which makes the next Open connect again.
        /// </summary>
        private SMB2Client _client = null;
        /// <summary>
        /// Tree connection to the configured share. TreeConnect creates it on top of _client, and
        /// Close drops it.
        /// </summary>
        private ISMBFileStore _fileShare = null;

        /// <summary>
        /// Only stores the configuration and logger and builds the retry policy; no network traffic
        /// happens until the first file operation.
        /// </summary>
        public Smb2FileSystemHelper(NetworkConfiguration config, ILogger logger)
        {
            _logger = logger;
            _config = config;

            _retryPolicy = new RetryPolicy<Samba2Exception>(
                $"samba share '{config.ShareName}'",
                logger,
                IsTransientException,
                5,
                1);
        }

        /// <summary>
        /// Invalid SMB, access denied and I/O timeout count as transient. Invalid SMB is also what
        /// InternalOpen throws when the TCP connect fails. Every other status fails at once, such
        /// as the bad network name thrown when a host lookup finds no IPv4 address.
        /// </summary>
        private static bool IsTransientException(Samba2Exception exception)
        {
            switch (exception.Status)
            {
                case NTStatus.STATUS_INVALID_SMB:
                case NTStatus.STATUS_ACCESS_DENIED:
                case NTStatus.STATUS_IO_TIMEOUT:

                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs InternalOpen under the retry policy, so a failed connect, or a login refused with a
        /// transient status, is attempted again from scratch.
        /// </summary>
        private ValueTask Open(CancellationToken cancellationToken)
        {
            return _retryPolicy.ExecuteAsync(InternalOpen, cancellationToken);
        }

        /// <summary>
        /// Connects and logs in. When _client is already set it returns immediately, which keeps
        /// the Open call at the start of every TreeConnect cheap.
        /// </summary>
        private async ValueTask InternalOpen(CancellationToken cancellationToken)
        {
            if (_client != null)
                return;

            // A fresh client is built for each attempt and assigned to _client only at the end, so
            // a failure part way leaves _client null and the next attempt starts over.
            var client = new SMB2Client();
            // ServerAddress may be a literal IP address; otherwise it is treated as a host name
            // and resolved through DNS.
            if (!IPAddress.TryParse(_config.ServerAddress, out var ip))
            {
                var hostEntry = await Dns.GetHostEntryAsync(_config.ServerAddress, cancellationToken);

                // Only IPv4 addresses are considered. For a host that resolves only to IPv6, ip
                // stays null and the lookup fails below.
                ip = hostEntry
                    .AddressList
                    .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);

                // STATUS_BAD_NETWORK_NAME is not among the transient statuses, so an unresolvable
                // host is not retried.
                if (ip == null)
                    throw new Samba2Exception(
                        NTStatus.STATUS_BAD_NETWORK_NAME,
                        "Unable to resolve address for host");
            }

            // Direct TCP transport speaks SMB straight over TCP rather than through NetBIOS
            // session service.
            var (success, reason) = await client.ConnectAsync(ip, SMBTransportType.DirectTCPTransport, cancellationToken);
            // A failed connect is reported as STATUS_INVALID_SMB, a transient status, so the retry
            // policy repeats the whole open.
            if (!success)
                throw new Samba2Exception(
                    NTStatus.STATUS_INVALID_SMB,
                    $"Unable to connect to samba server: {reason}");

            // Placeholder credentials are used when SpecifyCredentials is false; otherwise the
            // configured domain, user name and password replace them.
            var domain = "AnonymousDomain";
            var user = "AnonymousUsername";
            var pass = "AnonymousPassword";
            if (_config.SpecifyCredentials)
            {
                domain = _config.Domain;
                user = _config.Username;
                pass = _config.Password;
            }
            var loginResult = await client.LoginAsync(domain, user, pass, cancellationToken);
            // Any status other than success aborts the open. STATUS_ACCESS_DENIED is transient, so
            // a refused login is retried like a network failure.
            switch (loginResult)
            {
                case NTStatus.STATUS_SUCCESS:
                    // The counter is raised only on a successful login, which matches the single
                    // decrement in Close.
                    _logger.LogTrace("Connection opened; total connections: {Connections}", ++_connections);
                    break;

                default:
                    throw new Samba2Exception(
                        loginResult,
                        $"An error occurred while logging in to the samba share.");
            }

            // Assigning the client last keeps _client null unless both connect and login
            // succeeded.
            _client = client;
        }

        /// <summary>
        /// Drops the tree connection before the client, because the file store depends on the
        /// client's session. Both fields are reset, so the next operation reconnects through
        /// TreeConnect.
        /// </summary>
        public async Task Close()
        {
            if (_fileShare != null)
            {
                await _fileShare?.DisconnectAsync();
                _fileShare = null;
            }
            if (_client != null)
            {
                // The counter is decremented in finally even if Disconnect throws, but _client is
                // cleared only when Disconnect returns normally.
                try
                {
                    _client?.Disconnect();
                    _client = null;
                }
                finally
                {
                    _logger.LogTrace("Connection closed; total connections: {Connections}", --_connections);
                }
            }
        }

        /// <summary>
        /// Checks for the folder first. If it is missing, the share-relative path is split on
        /// backslashes and CreateFolders creates whichever prefixes do not exist yet, so an
        /// existing folder is left untouched.
        /// </summary>
        public async Task CreateFolder(string fsPath, CancellationToken cancellationToken)
        {
            _logger.LogTrace("Creating folder {Folder} with SMB.", fsPath);
            // DirectoryExists applies FixPath itself, so the raw path is passed here and fixed
            // separately below for the split.
            var folderExists = await DirectoryExists(fsPath, cancellationToken);

            fsPath = FixPath(fsPath);
            // Only the backslash separates parts, so a path written with forward slashes stays a
            // single part.
            string[] pathParts = fsPath.Split('\\');
            if (folderExists == false)
                await CreateFolders(pathParts, cancellationToken);
        }

        /// <summary>
        /// Fixes the path and delegates to InternalDeleteFile, which treats a file the server
        /// reports as missing as nothing to do.
        /// </summary>
        public async Task DeleteFile(string fsPath, CancellationToken cancellationToken)
        {
            _logger.LogTrace("Deleting file {File} with SMB.", fsPath);

            string path = FixPath(fsPath);
            var fs = await TreeConnect(cancellationToken);
            await InternalDeleteFile(fs, path, cancellationToken);
        }

        /// <summary>
        /// Without recursive, the folder is removed directly, and the server refuses that for a
        /// non-empty folder. With recursive, RecursiveDelete first empties it depth first, hidden
        /// entries included.
        /// </summary>
        public async Task DeleteFolder(string fsPath, bool recursive = false, CancellationToken cancellationToken = default)
        {
            _logger.LogTrace("Deleting folder {Folder} with SMB.", fsPath);

            string path = FixPath(fsPath);
            var fs = await TreeConnect(cancellationToken);
            if (recursive == false)
                await InternalDeleteDirectory(fs, path, cancellationToken);
            else
                await RecursiveDelete(fs, path, cancellationToken);
        }

        /// <summary>
        /// Returns false for the two not-found statuses and throws for other failures; see
        /// InternalDirectoryExists.
        /// </summary>
        public async Task<bool> DirectoryExists(string path, CancellationToken cancellationToken = default)
        {
            _logger.LogTrace("Checking folder existence for {Folder} with SMB.", path);

            path = FixPath(path);
            var fs = await TreeConnect(cancellationToken);
            var exists = await InternalDirectoryExists(fs, path, cancellationToken);
            return exists;
        }

        /// <summary>
        /// Returns the names of direct subfolders only. Hidden ones are excluded, and the '.' and
        /// '..' entries are removed.
        /// </summary>
        public async Task<IEnumerable<string>> EnumerateDirectories(string path, CancellationToken cancellationToken)
        {
            _logger.LogTrace("Enumerating folders in folder {Folder} with SMB.", path);

            path = FixPath(path);
            var fs = await TreeConnect(cancellationToken);
            var result = await InternalEnumerateDirectories(fs, path, false, cancellationToken);
            return result;
        }

        /// <summary>
        /// Opens the path as a non-directory file with read-data access and closes the handle
        /// straight away; the open result decides the answer.
        /// </summary>
        public async Task<bool> FileExists(string fullPath, CancellationToken cancellationToken)
        {
            // TreeConnect runs outside the retry lambda, so each attempt reuses the same file
            // store.
            var fs = await TreeConnect(cancellationToken);
            bool exists = await _retryPolicy.ExecuteAsync(async token =>
            {
                _logger.LogTrace("Checking file existence for {File} with SMB.", fullPath);
                string path = FixPath(fullPath);

                object handle = null;
                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(
                        path,
                        AccessMask.SYNCHRONIZE | (AccessMask)FileAccessMask.FILE_READ_DATA,
                        0,
                        ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                        CreateDisposition.FILE_OPEN,
                        CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_NON_DIRECTORY_FILE,
                        null,
                        token);
                    // Returns false only when the status is not success and the file status is
                    // also not FILE_OPENED; any other combination counts as existing.
                    if (status != NTStatus.STATUS_SUCCESS && fileStatus != FileStatus.FILE_OPENED)
                        return false;

                    return true;
                }
                finally
                {
                    // The handle is closed even after an early return. A failed close throws from
                    // the finally block and replaces the result.
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                "An error occurred while checking file existense",
                                path);
                    }
                }
            }, cancellationToken);

            return exists;
        }

        /// <summary>
        /// Lists the non-hidden files directly in the folder, each with name, size and last write
        /// time, without descending into subfolders.
        /// </summary>
        public async Task<FileDescription[]> EnumerateFiles(string path, CancellationToken cancellationToken)
        {
            _logger.LogTrace("Enumerating files in folder {Folder} with SMB.", path);

            path = FixPath(path);
            var fs = await TreeConnect(cancellationToken);
            var result = await InternalEnumerateFiles(fs, path, false, cancellationToken);
            return result;
        }

        /// <summary>
        /// Plain read: read access, and other clients may read the file at the same time.
        /// </summary>
        public Task<Stream> ReadFromFile(string path, CancellationToken cancellationToken)
        {
            _logger.LogTrace("Reading file {File} with SMB.", path);
            return ReadFromFile(path, FileAccess.Read, FileShare.Read, cancellationToken);
        }

        /// <summary>
        /// Maps the access to a sharing mode. Reads let others read; Write and ReadWrite allow no
        /// sharing; unknown values fall back to read sharing.
        /// </summary>
        public Task<Stream> ReadFromFile(string path, FileAccess access, CancellationToken cancellationToken)
        {
            FileShare fileShare = access switch
            {
                FileAccess.Read => FileShare.Read,
                FileAccess.Write => FileShare.None,
                FileAccess.ReadWrite => FileShare.None,
                _ => FileShare.Read
            };
            return ReadFromFile(path, FileAccess.Read, fileShare, cancellationToken);
        }

        /// <summary>
        /// Opens an existing file and wraps the handle in a read-mode Samba2Stream, sized by the
        /// end of file the server reports.
        /// </summary>
        public async Task<Stream> ReadFromFile(string path, FileAccess access, FileShare fileShare, CancellationToken cancellationToken)
        {
            var fs = await TreeConnect(cancellationToken);

            var streamResult = await _retryPolicy.ExecuteAsync(async token =>
            {
                _logger.LogTrace("Reading file {File} with SMB and access {access}.", path, Enum.GetName(typeof(FileAccess), access));

                // FileShare is matched by exact value, so combinations not listed, such as Read |
                // Delete, fall back to read sharing.
                ShareAccess shareAccess = fileShare switch
                {
                    FileShare.Read => ShareAccess.Read,
                    FileShare.Write => ShareAccess.Write,
                    FileShare.ReadWrite => ShareAccess.Write,
                    FileShare.Delete => ShareAccess.Delete,
                    FileShare.None => 0,
                    _ => ShareAccess.Read
                };

                // Write and ReadWrite request the same rights: read, write and delete.
                AccessMask accessMask = access switch
                {
                    FileAccess.Read => AccessMask.GENERIC_READ,
                    FileAccess.Write => AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.DELETE,
                    FileAccess.ReadWrite => AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.DELETE,
                    _ => AccessMask.GENERIC_READ
                };

                var pathString = FixPath(path);
                // FILE_OPEN fails when the file is missing instead of creating it.
                // FILE_SEQUENTIAL_ONLY tells the server the file will be accessed front to back.
                var (openStatus, handle, fileStatus) = await fs.CreateFile(
                    pathString,
                    accessMask,
                    0,
                    shareAccess,
                    CreateDisposition.FILE_OPEN,
                    CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SEQUENTIAL_ONLY,
                    null,
                    token);

                // A failed open throws with both the status and the file status; if the status is
                // transient, the policy repeats the open.
                if (openStatus != NTStatus.STATUS_SUCCESS)
                    throw new Samba2Exception(
                        openStatus,
                        fileStatus,
                        "An error occurred while opening a file on the samba share while trying to open file for reading.",
                        pathString);

                // The length comes from a separate query on the open handle, made before the
                // stream is built.
                var fileLength = await GetFileInfo(fs, fileStatus, handle, pathString, token);

                // The handle is not closed here; it is handed to the stream together with the file
                // store it belongs to.
                var result = new Samba2Stream(fs, Samba2StreamMode.Read, handle, fileLength);

                return result;

            }, cancellationToken);

            return streamResult;
        }

        /// <summary>
        /// Opens the file, reads its basic information and converts the SMB attribute bits into
        /// System.IO.FileAttributes.
        /// </summary>
        public async Task<FileAttributes> GetFileAttributes(string path, CancellationToken cancellationToken)
        {
            var fs = await TreeConnect(cancellationToken);
            FileAttributes result = await _retryPolicy.ExecuteAsync(async token =>
            {
                _logger.LogTrace("Getting last write time for file {File} with SMB.", path);

                var filePath = FixPath(path);
                object handle = null;
                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(filePath, AccessMask.SYNCHRONIZE | AccessMask.GENERIC_READ, 0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_NON_DIRECTORY_FILE, null, token);
                    // As in FileExists, an error is raised only when the status is not success and
                    // the file status is not FILE_OPENED.
                    if (status != NTStatus.STATUS_SUCCESS && fileStatus != FileStatus.FILE_OPENED)
                        throw new Samba2Exception(
                            status,
                            fileStatus,
                            "An error occurred while getting last write time on a file on the samba share: Could not access the file.",
                            filePath);

                    (status, var information) = await fs.GetFileInformationAsync(handle, FileInformationClass.FileBasicInformation, token);
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            status,
                            "An error occurred while getting last write time on a file on the samba share: Could not get file information.",
                            filePath);

                    FileBasicInformation basicInfo = information as FileBasicInformation;

                    // The cast keeps the raw bits, since both enums use the Windows file attribute
                    // bit values. The checks below then copy the tested flags one at a time, so
                    // any bit not tested is dropped from the result.
                    var fileAttributes = (FileAttributes)basicInfo.FileAttributes;
                    FileAttributes returnValue = FileAttributes.None;
                    if (fileAttributes.HasFlag(FileAttributes.Archive))
                        returnValue |= FileAttributes.Archive;
                    if (fileAttributes.HasFlag(FileAttributes.Compressed))
                        returnValue |= FileAttributes.Compressed;
                    if (fileAttributes.HasFlag(FileAttributes.Device))
                        returnValue |= FileAttributes.Device;
                    if (fileAttributes.HasFlag(FileAttributes.Directory))
                        returnValue |= FileAttributes.Directory;
                    if (fileAttributes.HasFlag(FileAttributes.Encrypted))
                        returnValue |= FileAttributes.Encrypted;
                    if (fileAttributes.HasFlag(FileAttributes.Hidden))
                        returnValue |= FileAttributes.Hidden;
                    if (fileAttributes.HasFlag(FileAttributes.IntegrityStream))
                        returnValue |= FileAttributes.IntegrityStream;
                    if (fileAttributes.HasFlag(FileAttributes.NotContentIndexed))
                        returnValue |= FileAttributes.NotContentIndexed;
                    if (fileAttributes.HasFlag(FileAttributes.None))
                        returnValue |= FileAttributes.None;
                    if (fileAttributes.HasFlag(FileAttributes.Normal))
                        returnValue |= FileAttributes.Normal;
                    if (fileAttributes.HasFlag(FileAttributes.NoScrubData))
                        returnValue |= FileAttributes.NoScrubData;
                    if (fileAttributes.HasFlag(FileAttributes.Offline))
                        returnValue |= FileAttributes.Offline;
                    if (fileAttributes.HasFlag(FileAttributes.ReadOnly))
                        returnValue |= FileAttributes.ReadOnly;
                    if (fileAttributes.HasFlag(FileAttributes.ReparsePoint))
                        returnValue |= FileAttributes.ReparsePoint;
                    if (fileAttributes.HasFlag(FileAttributes.SparseFile))
                        returnValue |= FileAttributes.SparseFile;
                    if (fileAttributes.HasFlag(FileAttributes.System))
                        returnValue |= FileAttributes.System;
                    if (fileAttributes.HasFlag(FileAttributes.Temporary))
                        returnValue |= FileAttributes.Temporary;

                    return returnValue;
                }
                finally
                {
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                "An error occurred while getting last write time on a file on the samba share: Could not close file.",
                                filePath);
                    }
                }
            }, cancellationToken);

            return result;
        }

        /// <summary>
        /// Makes sure the file exists, then reopens it with FILE_OVERWRITE_IF, which truncates any
        /// existing content, and returns a write-mode Samba2Stream on that handle.
        /// </summary>
        public async Task<Stream> WriteToFile(string filename, CancellationToken cancellationToken)
        {
            var fs = await TreeConnect(cancellationToken);

            var streamResult = await _retryPolicy.ExecuteAsync(async token =>
            {
                _logger.LogTrace("Writing file {File} with SMB.", filename);

                string path = FixPath(filename);

                // FileExists has its own retry and runs inside this one, so one attempt here can
                // perform several existence checks. It receives the unfixed name, as does
                // CreateFile, because both apply FixPath themselves.
                var fileExists = await FileExists(filename, token);
                if (fileExists == false)
                    await CreateFile(filename, token);

                // ShareAccess.Read lets other clients read the file while this handle is open;
                // other writers and deleters are refused.
                var (status, handle, fileStatus) = await fs.CreateFile(
                    path,
                    AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE,
                    0,
                    ShareAccess.Read,
                    CreateDisposition.FILE_OVERWRITE_IF,
                    CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SEQUENTIAL_ONLY,
                    null,
                    token);

                if (status != NTStatus.STATUS_SUCCESS)
                    throw new Samba2Exception(
                        status,
                        fileStatus,
                        "An error occurred while opening a file on the samba share while trying to open file for writing.",
                        filename);

                // No length is passed, unlike for the read stream. From here on the handle is
                // handed to the stream and not closed in this method.
                var result = new Samba2Stream(fs, Samba2StreamMode.Write, handle);
                return result;
            }, cancellationToken);

            return streamResult;
        }

        /// <summary>
        /// Queries FileAllInformation on an open handle and returns its EndOfFile, the file size in
        /// bytes; fileStatus is used only in the exception.
        /// </summary>
        private async Task<long> GetFileInfo(ISMBFileStore fileStore, FileStatus fileStatus, object handle, string path, CancellationToken cancellationToken)
        {
            (var status, var information) = await fileStore.GetFileInformationAsync(handle, FileInformationClass.FileAllInformation, cancellationToken);
            if (status != NTStatus.STATUS_SUCCESS)
                throw new Samba2Exception(
                    status,
                    fileStatus,
                    "An error occurred while opening a file on the samba share while getting file information.",
                    path);

            // If the server answers with success but with another information type, a warning is
            // logged and 0 is returned as the length.
            if (information is FileAllInformation fileInformation)
                return fileInformation.StandardInformation.EndOfFile;

            _logger.LogWarning("Failed to get file information for file {path}", path);
            return 0;
        }

        /// <summary>
        /// Read-modify-write: the current basic information is fetched, only LastWriteTime is
        /// replaced, and the whole record is sent back, so the other fields go back as they were
        /// read.
        /// </summary>
        public async Task SetLastWriteTimeUtc(string path, System.DateTime lastModificationTimeUtc, CancellationToken cancellationToken)
        {
            var fs = await TreeConnect(cancellationToken);

            await _retryPolicy.ExecuteAsync(async token =>
            {
                _logger.LogTrace("Setting last write time for file {File} with SMB.", path);

                string filePath = FixPath(path);
                object handle = null;
                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(filePath, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE, 0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_NON_DIRECTORY_FILE, null, token);
                    // The file must already exist because of FILE_OPEN; the same status and
                    // file-status test as in FileExists decides failure.
                    if (status != NTStatus.STATUS_SUCCESS && fileStatus != FileStatus.FILE_OPENED)
                        throw new Samba2Exception(
                            status,
                            fileStatus,
                            "An error occurred while updating write time on a file on the samba share: Could not access file for writing.",
                            filePath);

                    (status, var information) = await fs.GetFileInformationAsync(handle, FileInformationClass.FileBasicInformation, token);
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            status,
                            "An error occurred while updating write time on a file on the samba share: Could not get file information",
                            filePath);

                    var basicInfo = information as FileBasicInformation;
                    // The DateTime is wrapped as given; no conversion to UTC happens here.
                    basicInfo.LastWriteTime = new SetFileTime(lastModificationTimeUtc);

                    status = await fs.SetFileInformationAsync(handle, basicInfo, token);
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            status,
                            "An error occurred while updating write time on a file on the samba share: Could not set file information",
                            filePath);
                }
                finally
                {
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                "An error occurred while updating write time on a file on the samba share: ",
                                filePath);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Creates an empty file with FILE_CREATE and closes it at once. FILE_CREATE fails when the
        /// file already exists, which is why WriteToFile calls this only after FileExists returned
        /// false.
        /// </summary>
        private async Task CreateFile(string path, CancellationToken cancellationToken)
        {
            _logger.LogTrace("Creating empty file {File} with SMB.", path);

            path = FixPath(path);

            var fs = await TreeConnect(cancellationToken);
            object handle = null;
            try
            {
                (var status, handle, var fileStatus) = await fs.CreateFile(path, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE, 0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_CREATE, CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_NON_DIRECTORY_FILE, null, cancellationToken);
                if (status != NTStatus.STATUS_SUCCESS && fileStatus != FileStatus.FILE_OPENED)
                    throw new Samba2Exception(
                        status,
                        fileStatus,
                        "An error occurred while creating file on the samba share: Could not access the file.",
                        path);

            }
            finally
            {
                if (handle != null)
                {
                    var closeStatus = await fs.CloseFileAsync(handle, cancellationToken);
                    if (closeStatus != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            closeStatus,
                            "An error occurred while creating file on the samba share: Could not close the file.",
                            path);
                }
            }
        }

        /// <summary>
        /// Reads the basic information and converts LastWriteTime through a Windows file time, the
        /// count of 100-nanosecond ticks since 1601, so the returned DateTime has Kind Utc.
        /// </summary>
        public async Task<System.DateTime> GetLastWriteTimeUtc(string path, CancellationToken cancellationToken)
        {
            var fs = await TreeConnect(cancellationToken);
            System.DateTime result = await _retryPolicy.ExecuteAsync(async token =>
            {
                _logger.LogTrace("Getting last write time for file {File} with SMB.", path);

                var filePath = FixPath(path);
                object handle = null;
                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(filePath, AccessMask.SYNCHRONIZE | AccessMask.GENERIC_READ, 0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_NON_DIRECTORY_FILE, null, token);
                    if (status != NTStatus.STATUS_SUCCESS && fileStatus != FileStatus.FILE_OPENED)
                        throw new Samba2Exception(
                            status,
                            fileStatus,
                            "An error occurred while getting last write time on a file on the samba share: Could not access the file.",
                            filePath);

                    (status, var information) = await fs.GetFileInformationAsync(handle, FileInformationClass.FileBasicInformation, token);
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            status,
                            "An error occurred while getting last write time on a file on the samba share: Could not get file information.",
                            filePath);

                    var basicInfo = information as FileBasicInformation;

                    var returnValue = System.DateTime.FromFileTimeUtc(basicInfo.LastWriteTime.ToFileTimeUtc());
                    return returnValue;
                }
                finally
                {
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                "An error occurred while getting last write time on a file on the samba share: Could not close file.",
                                filePath);
                    }
                }
            }, cancellationToken);

            return result;
        }

        /// <summary>
        /// Disposal only closes the connections. Because Close resets both fields, a later call on
        /// this instance opens them again.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Close();
        }

        /// <summary>
        /// Deletes by opening the file with DELETE access and no sharing, marking it
        /// delete-pending, and closing the handle. The server removes the file when the last handle
        /// closes, so the close in finally completes the delete.
        /// </summary>
        private async Task InternalDeleteFile(ISMBFileStore fs, string path, CancellationToken cancellationToken)
        {
            await _retryPolicy.ExecuteAsync(async token =>
            {
                object handle = null;
                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(path, AccessMask.DELETE | AccessMask.SYNCHRONIZE, 0, ShareAccess.None, CreateDisposition.FILE_OPEN, CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_NON_DIRECTORY_FILE, null, token);
                    // When the server reports FILE_DOES_NOT_EXIST the body is skipped, so deleting
                    // a missing file succeeds without error.
                    if (fileStatus != FileStatus.FILE_DOES_NOT_EXIST)
                    {
                        if (status != NTStatus.STATUS_SUCCESS && fileStatus != FileStatus.FILE_OPENED)
                            throw new Samba2Exception(
                                status,
                                fileStatus,
                                "An error occurred while deleting a file on the samba share: Could not access the file to delete it.",
                                path);

                        // Setting DeletePending to true is what requests the removal; nothing is
                        // deleted until the handle is closed.
                        var information = new FileDispositionInformation();
                        information.DeletePending = true;

                        status = await fs.SetFileInformationAsync(handle, information, token);
                        if (status != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                status,
                                "An error occurred while deleting a file on the samba share: Could not set file disposition information pending delete.",
                                path);
                    }
                }
                finally
                {
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                "An error occurred while deleting a file on the samba share: Could not close file access.",
                                path);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Uses the same delete-on-close pattern for a directory. FILE_OPEN_REPARSE_POINT opens a
        /// link itself rather than its target, so a linked folder is removed without following the
        /// link. Unlike InternalDeleteFile, a missing directory throws.
        /// </summary>
        private async Task InternalDeleteDirectory(ISMBFileStore fs, string path, CancellationToken cancellationToken)
        {
            await _retryPolicy.ExecuteAsync(async token =>
            {
                object handle = null;
                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(path, AccessMask.DELETE | AccessMask.SYNCHRONIZE | (AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES, 0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_DIRECTORY_FILE | CreateOptions.FILE_OPEN_REPARSE_POINT, null, token);
                    if (status != NTStatus.STATUS_SUCCESS && fileStatus != FileStatus.FILE_OPENED)
                        throw new Samba2Exception(
                            status,
                            fileStatus,
                            "An error occurred while deleting a directory on the samba share: Could not access the directory.",
                            path);

                    var information = new FileDispositionInformation();
                    information.DeletePending = true;

                    status = await fs.SetFileInformationAsync(handle, information, token);
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            status,
                            "An error occurred while deleting a directory on the samba share: Could not set file information.",
                            path);
                }
                finally
                {
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                "An error occurred while deleting a directory on the samba share: Could not close directory handle.",
                                path);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Walks from the full path toward the root and collects each prefix until one exists. It
        /// then creates the collected prefixes from shortest to longest, so each parent exists
        /// before its child. Example: for parts a, b and c with only a present, a\b\c and a\b are
        /// collected, then created as a\b followed by a\b\c. If no prefix exists, a itself is
        /// created first.
        /// </summary>
        private async Task CreateFolders(string[] path, CancellationToken cancellationToken = default)
        {
            var fs = await TreeConnect(cancellationToken);

            List<string[]> directoriesToCreate = new List<string[]>();
            for (int i = 0; i < path.Length; i++)
            {
                // Take(path.Length - i) drops the last i parts; for three parts, i = 0, 1 and 2
                // give prefixes of length 3, 2 and 1.
                var pathParts = path.Take(path.Length - i).ToArray();
                // string.Join uses the backslash separator, matching the split in
                // CreateFolder.
                var pathString = string.Join("\\", pathParts);
                bool exists = await InternalDirectoryExists(fs, pathString, cancellationToken);
                if (exists)
                    break;

                directoriesToCreate.Add(pathParts);
            }

            // Reversing turns the longest-first list into parent-first order.
            directoriesToCreate.Reverse();
            foreach (var p in directoriesToCreate)
            {
                var pathString = string.Join("\\", p);
                await InternalCreateFolder(fs, pathString, cancellationToken);
            }
        }

        /// <summary>
        /// Opens the path as a directory with list rights. The two not-found statuses mean false,
        /// success means true, and anything else throws, with access denied retried as transient.
        /// </summary>
        private async Task<bool> InternalDirectoryExists(ISMBFileStore fs, string path, CancellationToken cancellationToken)
        {
            var result = await _retryPolicy.ExecuteAsync(async token =>
            {
                object handle = null;
                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(path, AccessMask.SYNCHRONIZE | (AccessMask)DirectoryAccessMask.FILE_LIST_DIRECTORY, 0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_DIRECTORY_FILE, null, token);
                    switch (status)
                    {
                        case NTStatus.STATUS_OBJECT_PATH_NOT_FOUND:
                        case NTStatus.STATUS_OBJECT_NAME_NOT_FOUND:
                            return false;

                        default:
                            if (status != NTStatus.STATUS_SUCCESS)
                                throw new Samba2Exception(
                                    status,
                                    fileStatus,
                                    "An error occurred while checking if a folder exists on the samba share: Could not access the directory.",
                                    path);
                            return true;
                    }
                }
                finally
                {
                    // A handle exists only after a successful open, and a failed close turns a
                    // valid answer into an exception.
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                "An error occurred while checking if a folder exists on the samba share: Could not close file handle.",
                                path);
                    }
                }
            }, cancellationToken);

            return result;
        }

        /// <summary>
        /// Creates a single directory level with FILE_CREATE. The parent must already exist, and an
        /// existing directory makes the create fail, which is why CreateFolders passes only missing
        /// prefixes, parent first.
        /// </summary>
        private async Task InternalCreateFolder(ISMBFileStore fs, string pathString, CancellationToken cancellationToken)
        {
            await _retryPolicy.ExecuteAsync(async token =>
            {
                object handle = null;
                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(pathString, AccessMask.SYNCHRONIZE | (AccessMask)DirectoryAccessMask.FILE_ADD_SUBDIRECTORY, 0, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_CREATE, CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT | CreateOptions.FILE_DIRECTORY_FILE, null, token);
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            status,
                            fileStatus,
                            "An error occurred while creating a folder on the samba share: Could not access the directory.",
                            pathString);
                }
                finally
                {
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                "An error occurred while creating a folder on the samba share: Could not close directory handle.",
                                pathString);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Works depth first: every subfolder is emptied and removed, then this folder's files are
        /// deleted, and the folder itself goes last. Hidden entries are included in both listings
        /// so none is left behind. Children are addressed by joining with a backslash, for example
        /// path a and child b give a\b.
        /// </summary>
        private async Task RecursiveDelete(ISMBFileStore fs, string path, CancellationToken cancellationToken)
        {
            var directories = await InternalEnumerateDirectories(fs, path, true, cancellationToken);
            foreach (var d in directories)
                await RecursiveDelete(fs, path + "\\" + d, cancellationToken);

            var files = await InternalEnumerateFiles(fs, path, true, cancellationToken);
            foreach (var f in files)
                await InternalDeleteFile(fs, path + "\\" + f.Name, cancellationToken);

            await InternalDeleteDirectory(fs, path, cancellationToken);
        }

        /// <summary>
        /// Opens the directory, queries it with the * pattern, and keeps the entries that are not
        /// directories, are not '.' or '..', and pass the hidden filter.
        /// </summary>
        private async Task<FileDescription[]> InternalEnumerateFiles(ISMBFileStore fs, string path, bool includeHidden, CancellationToken cancellationToken)
        {
            object handle = null;

            try
            {
                (var status, handle, var fileStatus) = await fs.CreateFile(
                    path,
                    AccessMask.GENERIC_READ,
                    0,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                    CreateDisposition.FILE_OPEN,
                    CreateOptions.FILE_DIRECTORY_FILE,
                    null,
                    cancellationToken);
                if (status != NTStatus.STATUS_SUCCESS)
                    throw new Samba2Exception(
                        status,
                        fileStatus,
                        $"An error occurred while enumerating files on the samba share: Could not access the directory.",
                        path);

                (status, var directoryList) = await fs.QueryDirectory(
                    handle,
                    "*",
                    FileInformationClass.FileDirectoryInformation,
                    cancellationToken);
                // STATUS_NO_MORE_FILES is accepted alongside success, so an empty folder gives an
                // empty array rather than an error.
                if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_NO_MORE_FILES)
                    throw new Samba2Exception(
                        status,
                        $"An error occurred while enumerating files on the samba share: Could not query the directory.",
                        path);

                var result = directoryList
                    .Cast<FileDirectoryInformation>()
                    .Where(e => !e.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory)
                        && EvaluateHidden(e, includeHidden)
                        && e.FileName != "."
                        && e.FileName != "..")
                    .Select(e => new FileDescription(e.FileName, e.EndOfFile, e.LastWriteTime));

                // ToArray builds the result before the finally block closes the directory handle.
                return result.ToArray();
            }
            finally
            {
                if (handle != null)
                {
                    var closeStatus = await fs.CloseFileAsync(handle, cancellationToken);
                    if (closeStatus != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            closeStatus,
                            $"An error occurred while enumerating files on the samba share: Could not close directory handle.",
                            path);
                }
            }
        }

        /// <summary>
        /// Mirrors InternalEnumerateFiles but keeps only directory entries, returns their names,
        /// and runs under the retry policy.
        /// </summary>
        private async Task<IEnumerable<string>> InternalEnumerateDirectories(ISMBFileStore fs, string path, bool includeHidden, CancellationToken cancellationToken)
        {
            var result = await _retryPolicy.ExecuteAsync(async token =>
            {
                object handle = null;

                try
                {
                    (var status, handle, var fileStatus) = await fs.CreateFile(
                        path,
                        AccessMask.GENERIC_READ,
                        0,
                        ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                        CreateDisposition.FILE_OPEN,
                        CreateOptions.FILE_DIRECTORY_FILE,
                        null,
                        token);
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new Samba2Exception(
                            status,
                            fileStatus,
                            $"An error occurred while enumerating directories on the samba share: Could not access the directory.",
                            path);

                    (status, var directoryList) = await fs.QueryDirectory(
                        handle,
                        "*",
                        FileInformationClass.FileDirectoryInformation,
                        token);
                    if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_NO_MORE_FILES)
                        throw new Samba2Exception(
                            status,
                            $"An error occurred while enumerating directories on the samba share: Could not query the directory.",
                            path);

                    var result = directoryList
                        .Cast<FileDirectoryInformation>()
                        .Where(e => e.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory)
                            && EvaluateHidden(e, includeHidden)
                            && e.FileName != "."
                            && e.FileName != "..")
                        .Select(e => e.FileName);
                    // The query is returned unevaluated, but it reads only directoryList, which is
                    // already in memory, so enumerating it after the handle is closed makes no
                    // further server call.
                    return result;
                }
                finally
                {
                    if (handle != null)
                    {
                        var closeStatus = await fs.CloseFileAsync(handle, token);
                        if (closeStatus != NTStatus.STATUS_SUCCESS)
                            throw new Samba2Exception(
                                closeStatus,
                                $"An error occurred while enumerating directories on the samba share: Could not close directory handle.",
                                path);
                    }
                }
            }, cancellationToken);

            return result;
        }

        /// <summary>
        /// Keeps an entry when hidden entries are wanted or its Hidden bit is clear. Public
        /// listings pass false and RecursiveDelete passes true.
        /// </summary>
        private bool EvaluateHidden(FileDirectoryInformation fileDirectoryInformation, bool includeHidden)
        {
            return includeHidden || fileDirectoryInformation.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Hidden) == false;
        }

        /// <summary>
        /// Open must run first, because the tree connect goes through _client. The file store is
        /// then created once and returned to every later call until Close clears it.
        /// </summary>
        private async Task<ISMBFileStore> TreeConnect(CancellationToken cancellationToken)
        {
            await Open(cancellationToken);

            if (_fileShare == null)
            {
                var (status, fileStore) = await _client.TreeConnectAsync(_config.ShareName, cancellationToken);
                // This step has no retry of its own; a failed tree connect throws at once and
                // leaves _fileShare null, so the next call tries again.
                if (status != NTStatus.STATUS_SUCCESS)
                    throw new Samba2Exception(status, "An error occurred while connecting to the samba share");

                _fileShare = fileStore;
            }

            return _fileShare;
        }

        /// <summary>
        /// Fixes the path by either appending the samba share information
        /// or by removing it if it was set in the full path.
        /// </summary>
        /// <param name="fullPath">The full path, including the samba share</param>
        /// <returns>A fixed path for samba2</returns>
        private string FixPath(string fullPath)
        {
            // The prefix is \\server\share built from the configuration. The comparison is
            // case-sensitive, and a path without this exact prefix is returned unchanged, trailing
            // backslash included. Example: for server srv and share data, \\srv\data\dir\ becomes
            // dir, because the +1 skips the separator after the share and one trailing backslash
            // is cut.
            var neededStart = $"\\\\{_config.ServerAddress}\\{_config.ShareName}";
            if (!fullPath.StartsWith(neededStart))
                return fullPath;

            // Math.Min keeps the start inside the string, so the bare share path \\srv\data yields
            // an empty path, which is the share root.
            var path = fullPath.Substring(Math.Min(neededStart.Length + 1, fullPath.Length));
            if (path.EndsWith("\\"))
                path = path.Substring(0, path.Length - 1);

            return path;
        }
    }
}
