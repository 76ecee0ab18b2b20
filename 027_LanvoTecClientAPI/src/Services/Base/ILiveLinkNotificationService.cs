/*
 * Contract for posting a message under a topic and looking one up by topic as a Maybe;
 * callerFilePath is filled automatically with the calling source file's path unless passed.
 */
using System.Runtime.CompilerServices;
using CSharpFunctionalExtensions;

namespace LanvoTec.Client.API.Services.Base;

public interface ILiveLinkNotificationService
{
    void Notify(string topic, string message);
    Maybe<LiveLinkNotification> GetLiveLinkNotification(string topic, [CallerFilePath] string callerFilePath = "");
}
