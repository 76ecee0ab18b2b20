/*
 * Plain settings holder for a service name, a content-root string and an Assembly.
 */
using System.Reflection;

namespace LanvoTec.Options
{
    public class ServiceOptions
    {
        public string ServiceName { get; set; }

        public string ContentRoot { get; set; }

        public Assembly Assembly { get; set; }
    }
}
