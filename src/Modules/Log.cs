/*
 * A lazily created singleton holds two Serilog loggers: a core one writing to the console and a
 * daily rolling file, and a web one writing only to its own file. The static helpers use the core
 * logger; Error and Warn also report to Sentry, while Info stays local.
 */
using Sentry;
using Sentry.Protocol;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.IO;

namespace Agent.Modules
{
    public class Log
    {
        
        private static Log _instance;

        /// <summary>
        /// Creation is not locked. Init replaces the instance, so calling it before the first log
        /// call sets the folder; until then "./" is used.
        /// </summary>
        public static Log Instance
        {
            get
            {
                if (_instance == null) { _instance = new Log(); }
                return _instance;
            }
        }

        private Log(string path = "./")
        {
            // 1_073_741_824 bytes is 1 GiB per file; Serilog's daily rolling adds the date before
            // the extension and keeps the newest 31 files.
            log = new LoggerConfiguration().WriteTo.Console(theme: AnsiConsoleTheme.Code).WriteTo.File(Path.Combine(path, "lcs-core-log-.txt"), LogEventLevel.Verbose,
                                  "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                  fileSizeLimitBytes: 1_073_741_824,
                                  rollingInterval: RollingInterval.Day,
                                  retainedFileCountLimit: 31).CreateLogger();

            web = new LoggerConfiguration().WriteTo.File(Path.Combine(path, "lcs-web-log-.txt"), LogEventLevel.Verbose,
                                  "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                  fileSizeLimitBytes: 1_073_741_824,
                                  rollingInterval: RollingInterval.Day,
                                  retainedFileCountLimit: 31).CreateLogger();
        }

        public static void Init(string logDir)
        {
            _instance = new Log(logDir);
        }

        public static void Info(string msg)
        {
            Instance.log.Information(msg);
        }

        public static void Error(Exception ex, string msg)
        {
            SentrySdk.CaptureException(ex);
            Instance.log.Error(ex, msg);
        }

        public static void Error(Exception ex)
        {
            Error(ex, ex.Message);
        }

        public static void Warn(string msg)
        {
            SentrySdk.CaptureMessage(msg, SentryLevel.Warning);
            Instance.log.Warning(msg);
        }

        public readonly Logger log;
        public readonly Logger web;
    }
}
