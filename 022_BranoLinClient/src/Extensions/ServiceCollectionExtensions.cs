using BranoLin.Client.Configuration;
using BranoLin.Client.Services;
using IxdeTec.Client.Shared.Extensions;

namespace BranoLin.Client.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The user activity store and its sender: a typed HttpClient on Link Transfer that carries the
    /// headers Link Transfer asks of every transfer task.
    /// </summary>
    public static IServiceCollection AddActivityAuditService(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<UserActivityOptions>(configuration.GetSection(nameof(UserActivityOptions)));
        services.ConfigureHttpClient<IUserActivityService, UserActivityService>("LinkTransferAddress");
        services.AddHttpClient<IUserActivityService, UserActivityService>(client =>
        {
            client.DefaultRequestHeaders.Add(ServiceConstants.LinkTransferVersionName, ServiceConstants.LinkTransferVersionValue);
            client.DefaultRequestHeaders.Add(ServiceConstants.LinkTransferTopicName, ServiceConstants.LinkTransferTopicValue);
            client.DefaultRequestHeaders.Add(ServiceConstants.LinkTransferMimeName, ServiceConstants.LinkTransferMimeValue);
        });
        return services;
    }
}
