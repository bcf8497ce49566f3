/*
 * Hooks the library into Microsoft.Extensions.Logging. AddMix copies the options into the static
 * Log settings and registers the provider, and the helpers unwrap loggers to reach MixLogger.
 * Settings must be applied before any LogWrapper exists, because the shared writer list is built
 * only once. The file also prints configuration trees to the console.
 */
using System;
using Lib.Log;
using Lib.Log.LoggingServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.Logging
{
    public static class MixLoggingServicesExtensions
    {
        public static ILoggingBuilder AddMix(this ILoggingBuilder builder, MqOptions mqOptions = null, NLogOptions nLogOptions = null, ConsoleOptions consoleOptions = null)
        {
            // Runs before registration so that providers created later read the new static
            // settings. TryAddEnumerable stops a second AddMix call from registering the provider
            // twice, though that call still overwrites the settings.
            SetupLog(mqOptions, nLogOptions, consoleOptions);
            builder.Services
                .TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, MixLoggerProvider>());
            return builder;
        }

        public static ILogger ToScopedLogger(this ILogger logger)
        {
            if (logger is MixLogger mixLogger) return new ScopedLogger(mixLogger);
            //尝试获取包装的真实的Logger，如果获取不到，返回原来的Logger
            var logInfo = logger.GetType().GetProperty("Loggers")?.GetValue(logger);
            // Reflection reads a public Loggers array property and then a Logger property from its
            // first element only. If either is absent or is not a MixLogger, the original logger
            // is returned unchanged.
            if (logInfo is Array arr && arr.Length > 0)
            {
                var info = arr.GetValue(0);
                mixLogger = info.GetType().GetProperty("Logger")?.GetValue(info) as MixLogger;
                if (mixLogger != null)
                {
                    return new ScopedLogger(mixLogger);
                }
            }
            return logger;
        }

        private static void SetupLog(MqOptions mqOptions = null, NLogOptions nLogOptions = null, ConsoleOptions consoleOptions = null)
        {
            if (mqOptions != null)
            {
                Log.InitMq(mqOptions.BrokerList, mqOptions.TopicName, mqOptions.Project, mqOptions.Environment,
                    mqOptions.ClientTag, mqOptions.UserName, mqOptions.Password, mqOptions.VirtualHost, mqOptions.Port);
            }

            if (nLogOptions != null)
            {
                Log.NLogSavePath = nLogOptions.NLogSavePath;
                if (nLogOptions.MinLevel != null)
                    Log.MinLevel = nLogOptions.MinLevel.Value;
                if (nLogOptions.MaxLevel != null)
                    Log.MaxLevel = nLogOptions.MaxLevel.Value;
                Log.Init();
            }
            else
            {
                // Without file options the path is set to empty, which LogWrapper treats as no
                // file writer; a null NLogSavePath inside the options has the same effect.
                Log.NLogSavePath = string.Empty;
            }

            // Without console options, IsConsoleWrite keeps its current value, which defaults to
            // false.
            if (consoleOptions != null)
            {
                Log.IsConsoleWrite = consoleOptions.IsConsoleWrite;
                if (consoleOptions.MinLevel != null)
                    Log.ConsoleMinLevel = consoleOptions.MinLevel.Value;
                if (consoleOptions.MaxLevel != null)
                    Log.ConsoleMaxLevel = consoleOptions.MaxLevel.Value;
            }
        }

        public static string GetTraceId(this ILogger logger)
        {
            // Unlike ToScopedLogger, no unwrapping is tried, so a wrapping logger yields null.
            if (logger is MixLogger mixLogger) return mixLogger.TraceId;
            return null;
        }

        /// <summary>
        /// Example: section A with a child B whose value is 1 prints "A:" then "    B:1", with each
        /// level indented four more spaces.
        /// </summary>
        public static void PrintSection(this IConfigurationSection section, string empty = "")
        {
            //叶子节点打印
            if (section.Value != null)
            {
                Console.WriteLine(empty + section.Key + ":" + section.Value);
                return;
            }

            //非叶子先打印当前的节点，然后打印子节点。
            Console.WriteLine(empty + section.Key + ":" + section.Value);
            foreach (var child in section.GetChildren())
            {
                child.PrintSection(empty + "    ");
            }
        }

        public static void PrintConfigure(this IConfiguration configuration)
        {
            foreach (var section in configuration.GetChildren())
            {
                //递归方式打印
                section.PrintSection();
            }
        }
    }
}
