/*
 * Holds a replaceable signal that other code completes through SetUpdatesAvailable to end
 * UpdateService's wait between cycles early.
 */
using System.Threading.Tasks;

namespace LanvoTec.Client.API.HostedServices.UpdateServices
{
    public class UpdateSynchronizer
    {
        private  TaskCompletionSource<bool> UpdatesAvailable { get; set; }
        

        public UpdateSynchronizer()
        {
            UpdatesAvailable = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Hands out the pending task, swapping in a fresh one once the old task has completed, so
        /// each wait can be ended again.
        /// </summary>
        public Task GetNewTask()
        {
            if (UpdatesAvailable.Task.IsCompleted)
            {
                // Create new task for synchronization
                UpdatesAvailable = new TaskCompletionSource<bool>();
                return UpdatesAvailable.Task;
            }
            // Return task that will cut the update interval short
            return UpdatesAvailable.Task;
        }

        public void SetUpdatesAvailable()
        {
            UpdatesAvailable.TrySetResult(true);
        }
    }
}
