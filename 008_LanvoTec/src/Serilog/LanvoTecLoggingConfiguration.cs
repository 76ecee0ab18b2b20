using System;
using System.Collections.Generic;

using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace LanvoTec.Serilog
{
    /// <summary>
    /// Settings read once per host builder by UseLanvoTecLogging; the sinks and overrides below are
    /// applied inside the Serilog setup callback.
    /// </summary>
    public class LanvoTecLoggingConfiguration
    {
        public bool ConsoleLogEnabled { get; set; } = true;
        public String ConsoleTemplate { get; set; }
            = "{Timestamp:u} [{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}";

        public bool FileLoggingEnabled { get; set; }
        public String FileLoggingFormat { get; set; }
        public String FileTemplate { get; set; }
            = "{Timestamp:u} [{Level:u3}] {Message:lj} {Properties:j}{NewLine}{Exception}";
        /// <summary>
        /// Passed as a retained file count, not days, so size rolls within one day also use up this
        /// allowance.
        /// </summary>
        public Int32 FileLoggingRetainDays { get; set; } = 31;
        /// <summary>
        /// 1024 * 1024 * 100 = 104,857,600 bytes; when a file reaches this size a new file is
        /// started within the same day.
        /// </summary>
        public Int32 FileLoggingMaxSizeByte { get; set; } = 1024 * 1024 * 100;   // 100 MB
        public String? ApplicationName { get; set; }

        public bool JsonFileLoggingEnabled { get; set; }
        /// <summary>
        /// Used only when JsonFileLoggingEnabled is true; unlike FileLoggingFormat it is not
        /// checked for empty before use.
        /// </summary>
        public String JsonFileLoggingFormat { get; set; }

        public String LogBufferPath { get; set; } = "./logs/buffer";

        public String RuntimeEnvironment { get; set; } = "Local";

        // 可以删除不需要的日志记录属性
        public String[] PropertiesToRemove { get; set; } = new String[] {
            "SourceContext", "ActionId", "ActionName", "ConnectionId", "CorrelationId"
        };

        // 对本地事件元数据进行扩充类
        public ILogEventEnricher[] Enrichers { get; set; } = new ILogEventEnricher[0];

        // 强制限制命名空间的日志级别 - 当类别检查只能用于类时
        // 需要定义命名空间时，可以指定命名空间开头的字符串
        public Dictionary<string, LogEventLevel> NamespaceFilters { get; } = new Dictionary<string, LogEventLevel>
        {
            {"Microsoft", LogEventLevel.Warning},
            {"System", LogEventLevel.Warning},
            {"App.Metrics", LogEventLevel.Warning},
            {"IdentityModel", LogEventLevel.Warning},
            {"IdentityServer4", LogEventLevel.Warning},
        };

        /// <summary>
        /// Static, so the switch from the most recent UseLanvoTecLogging call is shared by the
        /// whole process.
        /// </summary>
        public static LoggingLevelSwitch? LogLevelSwitch { get; set; }
    }
}
