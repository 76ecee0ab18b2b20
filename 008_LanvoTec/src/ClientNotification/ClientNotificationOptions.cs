using System.Text;

using Microsoft.Extensions.Options;

namespace LanvoTec.ClientNotification
{
    public class ClientNotificationOptions : IOptions<ClientNotificationOptions>
    {
        public string LanvoTecUrl { get; set; } = $"http://localhost:5000/clientLink";
        public string ClientName { get; set; }
        /// <summary>
        /// A set, so duplicate message types are sent only once in the subscription header.
        /// </summary>
        public ICollection<string> MessageTypes { get; } = new HashSet<string>();

        public ClientNotificationOptions Value => this;

        /// <summary>
        /// Joined with commas, for example "A,B", to form the X-DP-MESSAGES header value.
        /// </summary>
#if NETFRAMEWORK
        public override string ToString() => string.Join(",", MessageTypes);
#else
        public override string ToString() => new StringBuilder().AppendJoin(',', MessageTypes).ToString();
#endif
    }
}
