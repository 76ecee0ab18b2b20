// Client.Common.Async is imported by the transmission client (014) though nothing of it is used
// there; a namespace exists in a referenced assembly only through a type, hence this one.
namespace Client.Common.Async
{
    internal static class AsyncNamespace
    {
    }
}
