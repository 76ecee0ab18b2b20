namespace IxdeTec.Ship.API.Services
{
    using System.Threading.Tasks;

    /// <summary>
    /// Uploads logs and Oplog files; honors the given cancellation token.
    /// </summary>
    public interface IUploadExecutor
    {
        /// <summary>
        /// Performs an upload of logs and Oplog files to the lanvotec.
        /// </summary>
        Task ExecuteAsync(System.Threading.CancellationToken cancellationToken);
    }
}
