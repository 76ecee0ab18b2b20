/*
 * Holds a server URL that is shared across threads; volatile makes each read see the most recent
 * write.
 */
namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration
{
    public class ClientPublicApiServerUrlCache
    {
        private volatile string _serverUrl;

        public string ServerUrl
        {
            get => _serverUrl;
            set => _serverUrl = value;
        }
    }
}
