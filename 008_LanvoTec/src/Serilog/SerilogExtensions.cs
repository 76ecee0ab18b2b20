using System;
using System.IO;
using System.Reflection;

using LanvoTec.Serilog.Enrichers;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Exceptions;
using Serilog.Formatting.Json;

using LoggerConfiguration = Serilog.LoggerConfiguration;

namespace LanvoTec.Serilog
{
    /*
     * 本组件在 Serilog.Writeto 的基础上，做了一些能力扩展，但仍然保留了 Serilog 本身的所有功能信息。
     */
    public static class SerilogExtensions
    {
        public static IHostBuilder UseLanvoTecLogging(this IHostBuilder hostBuilder,
            Action<LanvoTecLoggingConfiguration> configuration)
        {
            // The caller's action fills a fresh instance; a second call builds an unrelated
            // configuration.
            var config = new LanvoTecLoggingConfiguration();
            configuration(config);

            var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);

            hostBuilder.ConfigureAppConfiguration((hc, cfg) =>
            {
                // Builds the configuration seen so far only to read the default level; a missing
                // key keeps the switch's current level.
                var configuration = cfg.Build();
                levelSwitch.MinimumLevel = configuration.GetValue("Serilog:MinimumLevel:Default", levelSwitch.MinimumLevel);
            });

#pragma warning disable 618
            // The private overload is marked obsolete, so the warning is suppressed for this
            // internal call.
            return UseLanvoTecLogging(hostBuilder, config, levelSwitch);
#pragma warning restore 618
        }

        public static IHostBuilder UseLanvoTecLogging(this IHostBuilder hostBuilder,
    LoggingLevelSwitch levelSwitch,
    Action<LanvoTecLoggingConfiguration> configuration)
        {
            var config = new LanvoTecLoggingConfiguration();
            configuration(config);

#pragma warning disable 618
            // Here the caller owns the switch, so nothing reads the level from configuration.
            return UseLanvoTecLogging(hostBuilder, config, levelSwitch);
#pragma warning restore 618
        }

        // 根据指定的步骤进行日志的配置
        [Obsolete("特殊情况下可以进行直接式配置，不过，还是建议重载后的配置方式")]
        private static IHostBuilder UseLanvoTecLogging(this IHostBuilder hostBuilder,
            LanvoTecLoggingConfiguration? config,
            LoggingLevelSwitch? levelSwitch)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // Published before the host is built, so other code can change the level at run time
            // through this switch.
            LanvoTecLoggingConfiguration.LogLevelSwitch = levelSwitch;

            //  初始化 SeriLog
            hostBuilder.UseSerilog((hc, cfg) =>
            {
                // Filled in lazily inside the callback because the entry assembly is only
                // meaningful once the host is built.
                if (string.IsNullOrWhiteSpace(config.ApplicationName))
                    config.ApplicationName = Assembly.GetEntryAssembly().GetName().Name;

                // Settings from configuration are read first, so the sinks and overrides added
                // below are added to them rather than replaced.
                cfg.ReadFrom.Configuration(hc.Configuration)
                .Enrich.FromLogContext()
                .Enrich
                .WithExceptionDetails()
                .Enrich
                .With(new RemovePropertiesEnricher(config.PropertiesToRemove));

                foreach (var enricher in config.Enrichers)
                    cfg.Enrich.With(enricher);

                // Overrides any MinimumLevel from configuration with the shared switch; a null
                // switch here is passed straight to Serilog.
                cfg.MinimumLevel.ControlledBy(levelSwitch);

                // 输出到服务器控制台
                if (config.ConsoleLogEnabled)
                {
                    cfg.WriteTo.Console(
                        LogEventLevel.Verbose,
                        config.ConsoleTemplate, theme: global::Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Code);
                }
                // 输出到本地文件，按天滚动，文件名中拼接年月日

                if (config.FileLoggingEnabled)
                {
                    // Checked inside the callback, so a missing path fails when the logger is
                    // built, not when UseLanvoTecLogging is called.
                    if (string.IsNullOrWhiteSpace(config.FileLoggingFormat))
                        throw new ArgumentException(
                            "A value for FileLoggingFormat must be provided.",
                            nameof(config.FileLoggingFormat));
                    cfg.WriteTo.File(
                        config.FileLoggingFormat,
                        LogEventLevel.Verbose,
                        config.FileTemplate,
                        fileSizeLimitBytes: config.FileLoggingMaxSizeByte,
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: config.FileLoggingRetainDays);
                }

                if (config.JsonFileLoggingEnabled)
                    //第一个参数就是json格式化
                    cfg.WriteTo.File(new JsonFormatter(), config.JsonFileLoggingFormat, LogEventLevel.Verbose,
                        fileSizeLimitBytes: config.FileLoggingMaxSizeByte,
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: config.FileLoggingRetainDays);

                // Each key is a source-context prefix; e.g. "Microsoft" at Warning drops
                // Information events from Microsoft.AspNetCore too.
                foreach (var nfKvPair in config.NamespaceFilters)
                {
#if NETFRAMEWORK
                    var ns = nfKvPair.Key;
                    var namespacelevel = nfKvPair.Value;
#else
                    var (ns, namespacelevel) = nfKvPair;
#endif
                    cfg.MinimumLevel.Override(ns, namespacelevel);
                }
            },
            writeToProviders: false,
            preserveStaticLogger: false);

            return hostBuilder;
        }
    }
}
