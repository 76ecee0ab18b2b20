/*
 * Internal enum limited to Get and Post; Get, as 0, is the default.
 */
using System.Net.Http;

namespace LanvoTec.Client.API.Infrastructure.Utils
{
    internal enum HttpVerb
    {
        Get,
        Post
    }
}
