/*
 * Builds and runs one or more generic hosts, either under a ServiceBaseLifetime whose service
 * dispatcher runs on its own thread, or under console and Windows-service lifetimes. In the
 * service paths, one lifetime object is registered as both IHostLifetime and IServiceLifetime. Its
 * ApplicationLifetime is taken from each built host before RunAsync, because WaitForStartAsync and
 * ExitHost use it. The multi-host loops run hosts one after another: a host that ended through
 * ExitHost lets the loop reset the flag and move to the next builder, and any other stop ends the
 * sequence. An exception inside the service try blocks calls the lifetime's StopAsync before it is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using LanvoTec.HostedServices;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

using Serilog;

namespace LanvoTec.RunAsService
{
    /// <summary>
    /// 同时运行 .NET Core 主机和 ASP.NET Core 平台主机，且不使用 topshelf
    /// </summary>
    public static class IHostBuilderExtensions
    {
        /// <summary>
        /// This only registers a factory, so the lifetime is created when the host first resolves
        /// IHostLifetime. It has no ServiceInfo and is not registered as IServiceLifetime, so its
        /// log messages carry neither name nor version.
        /// </summary>
        public static IHostBuilder UseServiceBaseLifetime(this IHostBuilder hostBuilder)
        {
            return hostBuilder.ConfigureServices((hostContext, services) =>
            {
                // Built with the host's lifetime and its dispatcher thread started, as RunServiceAsync
                // and ConfigureHostForWindowsService do, because WaitForStartAsync needs both.
                services.AddSingleton<IHostLifetime>(provider =>
                {
                    var serviceBaseLifeTime = new ServiceBaseLifetime { ApplicationLifetime = provider.GetRequiredService<IHostApplicationLifetime>() };
                    new Thread(serviceBaseLifeTime.Run).Start();
                    return serviceBaseLifeTime;
                });
            });
        }

        /// <summary>
        /// The dispatcher thread is started before the host is built, so OnStart can complete the
        /// start signal that WaitForStartAsync later awaits.
        /// </summary>
        public static async Task RunServiceAsync(this IHostBuilder hostBuilder,
            ServiceInfo? serviceInfo = null)
        {
            // The Info given here feeds both the starting message below and the lifetime's stop
            // and error messages.
            var serviceBaseLifeTime = new ServiceBaseLifetime(serviceInfo);
            var t = new Thread(serviceBaseLifeTime.Run);
            t.Start(); // 使用线程是因为 .Net4 ServiceBase.Run 在项目启动过程调试时状态不好，故采取线程方式予以规避。

            try
            {
                // The lifetime must be registered before Build, and ApplicationLifetime can be
                // assigned only after it; the helper keeps that order.
                var host = ConfigureHostForWindowsService(hostBuilder,
                    serviceBaseLifeTime);

                // Logs nothing and returns false when the static Serilog logger has Information
                // disabled; the result is ignored here.
                await ReportServiceStarting(serviceBaseLifeTime.Info);
                await host.RunAsync();
            }
            catch(Exception ex)
            {
                // StopAsync calls Stop only when ExitHost has not marked a controlled stop; the
                // exception then propagates.
                await serviceBaseLifeTime.StopAsync(CancellationToken.None);
                throw ex;
            }
        }

        // 从 IHost 返回 Task 版，无论是否实际运行 Windows 服务，均会采用 ServiceBaseLifetime.cs 生命中周期方式
        public static async Task RunServiceAsync(this IHostBuilder hostBuilder,
            Func<IHost, Task> hostAction,
            ServiceInfo? serviceInfo = null)
        {
            var serviceBaseLifeTime = new ServiceBaseLifetime(serviceInfo);
            var t = new Thread(serviceBaseLifeTime.Run);
            t.Start(); // 使用线程是因为 .Net4 ServiceBase.Run 在项目启动过程调试时状态不好，故采取线程方式予以规避。

            try
            {
                var host = ConfigureHostForWindowsService(hostBuilder,
                    serviceBaseLifeTime);

                // hostAction runs against the built but not yet started host, and an exception
                // from it takes the same catch path that stops the service base.
                await hostAction(host);

                await ReportServiceStarting(serviceBaseLifeTime.Info);
                await host.RunAsync();
            }
            catch(Exception ex)
            {
                await serviceBaseLifeTime.StopAsync(CancellationToken.None);
                throw ex;
            }
        }

        /// <summary>
        /// Build must come between the two steps because IHostApplicationLifetime exists only in
        /// the built host's services. Without the assignment, WaitForStartAsync would throw when it
        /// registers on ApplicationStopping.
        /// </summary>
        private static IHost ConfigureHostForWindowsService(IHostBuilder hostBuilder,
            ServiceBaseLifetime serviceBaseLifeTime)
        {
            hostBuilder.ConfigureServices((hostContext, services) =>
            {
                services.AddSingleton<IHostLifetime>(serviceBaseLifeTime);
                services.AddSingleton<IServiceLifetime>(serviceBaseLifeTime);
            });

            var host = hostBuilder.Build();
            serviceBaseLifeTime.ApplicationLifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            return host;
        }

        // UseWindowsService 版，不兼容 WinXP
        // 2022/6/18 新增 serviceInfo 和 shutdownTimeoutSeconds 参数
        public static async Task RunWindowsServiceAsync(this IHostBuilder hostBuilder,
            Func<IHost, Task> hostAction,
            ServiceInfo? serviceInfo = null,
            int shutdownTimeoutSeconds = 60)
        {
            // Uses the hosting Windows-service lifetime instead of ServiceBaseLifetime, and adds
            // LifeTimeHostedService and a ServiceInfo. The timeout bounds how long hosted services
            // get to stop; for example, the default 60 allows 60 seconds.
            hostBuilder.UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<LifeTimeHostedService>()
                    .Configure<HostOptions>(opts => { opts.ShutdownTimeout = TimeSpan.FromSeconds(shutdownTimeoutSeconds); })
                    ;
                    // A null serviceInfo is registered as an empty one.
                    services.AddSingleton(serviceInfo ?? new ServiceInfo());
                });

            var host = hostBuilder.Build();

            // This runs before the host starts; there is no catch here, so an exception from it
            // propagates.
            await hostAction(host);

            await host.RunAsync();
        }

        // 从 IHost 返回 Task 版 // Console 版
        public static async Task RunConsoleAsync(this IHostBuilder hostBuilder,
            Func<IHost, Task> hostAction)
        {
            // Builds with whatever lifetime the builder already has, and registers no
            // IServiceLifetime.
            var host = hostBuilder.Build();

            await hostAction(host);

            await host.RunAsync();
        }

        /// <summary>
        /// 多主机启动模式，非 Web 程序
        /// </summary>
        /// <param name="hostBuilders">主机初始化工厂</param>
        /// <param name="isService">服务版</param>
        /// <returns></returns>
        public static async Task RunMultipleHosts(this IEnumerable<(IHostBuilder hostBuilder, Func<IHost, Task>? hostAction)> hostBuilders,
            bool isService,
            ServiceInfo? serviceInfo = null)
        {
            // In service mode, one ServiceBaseLifetime and one dispatcher thread are shared by
            // every host in the sequence.
            if (isService == true)
            {
                // The starting message is logged once for the whole sequence; a false result
                // (Information disabled) lets the next host try again.
                bool startingReported = false;
                var serviceBaseLifeTime = new ServiceBaseLifetime(serviceInfo);
                var t = new Thread(serviceBaseLifeTime.Run);
                t.Start();

                try
                {
                    foreach (var (hostBuilder, hostAction) in hostBuilders)
                    {
                        hostBuilder.ConfigureServices((hostContext, services) =>
                        {
                            services.AddSingleton<IHostLifetime>(serviceBaseLifeTime);
                            services.AddSingleton<IServiceLifetime>(serviceBaseLifeTime);
                        });

                        var host = hostBuilder.Build();

                        if (startingReported == false)
                            startingReported = await ReportServiceStarting(serviceBaseLifeTime.Info);

                        // Repointed for each host, so ExitHost and OnStop act on the host that is
                        // currently running.
                        serviceBaseLifeTime.ApplicationLifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();

                        if (hostAction != null)
                            await hostAction(host);

                        // Waits until this host stops; RunAsync also disposes it.
                        await host.RunAsync();

                        // With three builders, if the first host ends through ExitHost the flag is
                        // true, gets reset, and the second runs. If the second then ends any other
                        // way, the loop breaks and the third is never built.
                        if (serviceBaseLifeTime.ControlledHostStop == false)
                            break;

                        // The flag is cleared for the next host. If it stayed true, StopHost would
                        // skip Stop, and any later stop would pass this check as controlled.
                        serviceBaseLifeTime.ControlledHostStop = false;
                    }
                }
                catch (Exception ex)
                {
                    await serviceBaseLifeTime.StopAsync(CancellationToken.None);
                    throw ex;
                }
            }
            else
            {
                // In console mode, each host gets its own ConsoleLifetime from DI, resolved after
                // Build so the loop can read the flag that ExitHost sets.
                foreach (var (hostBuilder, hostAction) in hostBuilders)
                {
                    hostBuilder.ConfigureServices((hostContext, services) =>
                    {
                        services.AddSingleton<IServiceLifetime, ConsoleLifetime>();
                    });

                    var host = hostBuilder.Build();

                    var consoleLifeTime = host.Services.GetRequiredService<IServiceLifetime>();

                    if (hostAction != null)
                        await hostAction(host);

                    await host.RunAsync();

                    if (consoleLifeTime.ControlledHostStop == false)
                        break;

                    consoleLifeTime.ControlledHostStop = false;
                }
            }
        }

        /// <summary>
        /// The main hostBuilder gets the Windows-service setup and ServiceInfo registration in both
        /// modes, but it is built and run only after the additional hosts.
        /// </summary>
        public static async Task RunWindowsServiceWithAdditionalHosts(this IHostBuilder hostBuilder,
            bool isService,
            Func<IHost, Task>? hostAction,
            IEnumerable<(IHostBuilder hostBuilder, Func<IHost, Task>? hostAction)>? hostBuilders,
            ServiceInfo? serviceInfo = null,
            int shutdownTimeoutSeconds = 60)
        {
            hostBuilder.UseWindowsService().ConfigureServices((hostContext, services) =>
            {
                services.AddHostedService<LifeTimeHostedService>()
                .Configure<HostOptions>(opts => { opts.ShutdownTimeout = TimeSpan.FromSeconds(shutdownTimeoutSeconds); })
                ;
                services.AddSingleton(serviceInfo ?? new ServiceInfo());
            });

            ServiceBaseLifetime? serviceBaseLifeTime = null;
            // This lifetime is created without serviceInfo, so its stop and error messages omit
            // name and version.
            if (isService == true)
            {
                // isService 标记为服务模式 // 第二种方式 以服务方式运行时，添加 HostBuilder
                serviceBaseLifeTime = new ServiceBaseLifetime();
                var t = new Thread(serviceBaseLifeTime.Run);
                t.Start(); // 使用线程是因为 .Net4 ServiceBase.Run 在项目启动过程调试时状态不好，故采取线程方式予以规避。

                try
                {
                    foreach (var (hostBuilderTuple, hostActionTuple) in hostBuilders)
                    {
                        hostBuilderTuple.ConfigureServices((hostContext, services) =>
                        {
                            services.AddSingleton<IHostLifetime>(serviceBaseLifeTime);
                            services.AddSingleton<IServiceLifetime>(serviceBaseLifeTime);
                        });

                        var secondaryHost = hostBuilderTuple.Build();

                        serviceBaseLifeTime.ApplicationLifetime = secondaryHost.Services.
                               GetRequiredService<IHostApplicationLifetime>();

                        if (hostActionTuple != null)
                            await hostActionTuple(secondaryHost);

                        await secondaryHost.RunAsync();

                        // An uncontrolled stop here returns from the whole method, so the main
                        // host is never run.
                        if (serviceBaseLifeTime.ControlledHostStop == false)
                            return;

                        serviceBaseLifeTime.ControlledHostStop = false;
                    }
                }
                catch (Exception ex)
                {
                    await serviceBaseLifeTime.StopAsync(CancellationToken.None);
                    throw ex;
                }
            }
            else
            {
                // Each additional host gets its own ConsoleLifetime; the main host built later
                // gets none from this branch.
                foreach (var (hostBuilderTuple, hostActionTuple) in hostBuilders)
                {
                    hostBuilderTuple.ConfigureServices((hostContext, services) =>
                    {
                        services.AddSingleton<IServiceLifetime, ConsoleLifetime>();
                    });

                    var secondaryHost = hostBuilderTuple.Build();

                    var consoleLifeTime = secondaryHost.Services.
                           GetRequiredService<IServiceLifetime>();

                    if (hostActionTuple != null)
                        await hostActionTuple(secondaryHost);

                    await secondaryHost.RunAsync();

                    if (consoleLifeTime.ControlledHostStop == false)
                        return;

                    consoleLifeTime.ControlledHostStop = false;
                }
            }

            // Reached only when every additional host ended with a controlled stop. In service mode
            // the main host keeps the same lifetime, so its stop also ends the dispatcher thread.
            var host = serviceBaseLifeTime != null ? ConfigureHostForWindowsService(hostBuilder, serviceBaseLifeTime) : hostBuilder.Build();

            // A null hostAction is skipped, and the main host runs directly.
            if (hostAction != null)
                await hostAction(host);

            await host.RunAsync();
        }

        /// <summary>
        /// With ServiceName "Gateway" and Version "2.0" the message is "Starting Gateway
        /// application, version 2.0". With both null or empty it is "Starting application". Returns
        /// true only when the message was logged.
        /// </summary>
        static async Task<bool> ReportServiceStarting(ServiceInfo? info)
        {
            if (Log.Logger.IsEnabled(global::Serilog.Events.LogEventLevel.Information) == false)
                return false;

            StringBuilder message = new StringBuilder("Starting ");
            if (!string.IsNullOrEmpty(info?.ServiceName))
            {
                message.Append($"{info.ServiceName} ");
            }
            message.Append("application");
            if (!string.IsNullOrEmpty(info?.Version))
            {
                message.Append($", version {info.Version}");
            }

            Log.Logger.Information(message.ToString());

            return true;
        }


    }
}
