/*
 * Static front end for logging. Callers set the public static properties, optionally call Init or
 * InitMq, and then call the level methods, all of which go through one lazily built LogWrapper.
 * The wrapper is created from the properties at the first log call, so later changes reach it only
 * through ReConfig, and writer settings take effect only while LogWrapper has not yet built its
 * shared writer list. The options classes carry the same settings for the AddMix path, where null
 * level options leave the static defaults in place.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Lib.Log
{
    public class MqOptions
    {
        public string TopicName { get; set; }
        public string ClientTag { get; set; }
        public string Project { get; set; }
        public string Environment { get; set; }
        public string BrokerList { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string VirtualHost { get; set; }
        public int Port { get; set; }
    }

    public class NLogOptions
    {
        public string NLogSavePath { get; set; }
        public LogLevel? MinLevel { get; set; }
        public LogLevel? MaxLevel { get; set; }
    }

    public class ConsoleOptions
    {
        public bool IsConsoleWrite { get; set; }
        public LogLevel? MinLevel { get; set; }
        public LogLevel? MaxLevel { get; set; }
    }

    /// <summary>
    /// 静态Log生成器。
    /// 需要提前调用 Init 方法
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Guards creation and replacement of the shared wrapper; because it is public, outside
        /// code can lock on it too.
        /// </summary>
        public static readonly object LogWLock = new object();

        private static LogWrapper _logW;

        public static bool IsConsoleWrite { get; set; } = false;
        /// <summary>
        /// Inclusive level range passed to the file writer; the console writer uses ConsoleMinLevel
        /// and ConsoleMaxLevel instead.
        /// </summary>
        public static LogLevel MinLevel { get; set; } = LogLevel.Trace;
        public static LogLevel MaxLevel { get; set; } = LogLevel.Critical;

        public static LogLevel ConsoleMinLevel { get; set; } = LogLevel.Trace;
        public static LogLevel ConsoleMaxLevel { get; set; } = LogLevel.Critical;

        public static string MqBrokerList { get; set; }
        public static string MqTopicName { get; set; }

        public static string CategoryName { get; set; } = Helper.DefaultCategoryName;

        public static string ClientTag { get; set; }

        public static string MsgPrefix { get; set; }

        public static string NLogSavePath { get; set; } = Helper.DefaultSavePath;

        public static string Project { get; set; }
        public static string Environment { get; set; }

        /// <summary>
        /// The last four characters of a new GUID string, so each process run gets a short random
        /// tag that is sent with every MQ message.
        /// </summary>
        public static string ProcessId { get; set; } = Guid.NewGuid().ToString().Substring(32);

        public static string MqUserName { get; set; }
        public static string MqPassword { get; set; }
        public static string MqVirtualHost { get; set; }
        public static int MqPort { get; set; }

        /// <summary>
        /// Double-checked lazy creation: the unlocked null test skips the lock once the wrapper
        /// exists, and the second test inside the lock stops two racing threads from both calling
        /// Create.
        /// </summary>
        private static LogWrapper LogW
        {
            get
            {
                if (_logW == null)
                {
                    lock (LogWLock)
                    {
                        if (_logW == null)
                        {
                            _logW = Create();
                        }
                    }
                }

                return _logW;
            }
            set
            {
                lock (LogWLock)
                {
                    _logW = value;
                }
            }
        }

        /// <summary>
        /// Builds a new wrapper from the current properties. Because LogWrapper keeps the writer
        /// list from its first construction, only the category name taken from CategoryName changes
        /// here.
        /// </summary>
        public static void ReConfig()
        {
            LogW = Create();
        }

        /// <summary>
        /// Marks the calling thread as the main thread, whose id then carries an asterisk in log
        /// lines; call it from that thread.
        /// </summary>
        public static void Init()
        {
            Helper.InitByMainThread();
        }

        /// <summary>
        /// Stores the RabbitMQ settings that Create passes on and marks the caller as the main
        /// thread. It must run before the first wrapper is built to affect the writers.
        /// </summary>
        public static void InitMq(string host, string topicName, string project, string environment,
            string clientTag, string userName, string password, string virtualHost, int port)
        {
            MqBrokerList = host;
            MqTopicName = topicName;
            Project = project;
            Environment = environment;
            ClientTag = clientTag;
            MqUserName = userName;
            MqPassword = password;
            MqVirtualHost = virtualHost;
            MqPort = port;
            Helper.InitByMainThread();
        }

        internal static LogWrapper Create()
        {
            return new LogWrapper(CategoryName, IsConsoleWrite, NLogSavePath, MqBrokerList, MqTopicName, ClientTag,
                Project, Environment,
                MinLevel, MaxLevel, ConsoleMinLevel, ConsoleMaxLevel, ProcessId, MqUserName, MqPassword, MqVirtualHost,
                MqPort);
        }

        /// <summary>
        /// A null category falls back to CategoryName as read at this call.
        /// </summary>
        internal static LogWrapper Create(string categoryName)
        {
            return new LogWrapper(categoryName ?? CategoryName, IsConsoleWrite, NLogSavePath, MqBrokerList, MqTopicName, ClientTag,
                Project, Environment, MinLevel,
                MaxLevel, ConsoleMinLevel, ConsoleMaxLevel, ProcessId, MqUserName, MqPassword, MqVirtualHost, MqPort);
        }

        /// <summary>
        /// Passes no broker or topic, so the RabbitMQ writer is left out only if this is the first
        /// wrapper built; otherwise the shared writer list is used as is.
        /// </summary>
        internal static LogWrapper CreateLocal(string categoryName)
        {
            return new LogWrapper(categoryName, IsConsoleWrite, NLogSavePath, null, null, ClientTag,
                Project, Environment, MinLevel, MaxLevel, ConsoleMinLevel, ConsoleMaxLevel, ProcessId, MqUserName,
                MqPassword, MqVirtualHost, MqPort);
        }

        #region 静态方法

        /// <summary>
        /// Passes no trace id; LogWrapper.Write replaces a null category with Log.CategoryName.
        /// </summary>
        public static void Trace(string categoryName, string msg, Exception ex = null)
        {
            LogW.Write(null, categoryName, NLog.LogLevel.Trace, msg, ex);
        }

        public static void Trace(string msg, Exception ex = null)
        {
            Trace(null, msg, ex);
        }

        /// <summary>
        /// Logs a null message with only the exception; each level below follows the same pattern.
        /// </summary>
        public static void Trace(Exception ex)
        {
            Trace(null, ex);
        }

        public static void Debug(string categoryName, string msg, Exception ex = null)
        {
            LogW.Write(null, categoryName, NLog.LogLevel.Debug, msg, ex);
        }

        public static void Debug(string msg, Exception ex = null)
        {
            Debug(null, msg, ex);
        }

        public static void Debug(Exception ex = null)
        {
            Debug(null, ex);
        }

        public static void Info(string categoryName, string msg, Exception ex = null)
        {
            LogW.Write(null, categoryName, NLog.LogLevel.Info, msg, ex);
        }

        public static void Info(string msg, Exception ex = null)
        {
            Info(null, msg, ex);
        }

        public static void Info(Exception ex = null)
        {
            Info(null, ex);
        }

        public static void Warn(string categoryName, string msg, Exception ex = null)
        {
            LogW.Write(null, categoryName, NLog.LogLevel.Warn, msg, ex);
        }

        public static void Warn(string msg, Exception ex = null)
        {
            Warn(null, msg, ex);
        }

        public static void Warn(Exception ex = null)
        {
            Warn(null, ex);
        }

        public static void Error(string categoryName, string msg, Exception ex = null)
        {
            LogW.Write(null, categoryName, NLog.LogLevel.Error, msg, ex);
        }

        public static void Error(string msg, Exception ex = null)
        {
            Error(null, msg, ex);
        }

        public static void Error(Exception ex = null)
        {
            Error(null, ex);
        }

        public static void Fatal(string categoryName, string msg, Exception ex = null)
        {
            LogW.Write(null, categoryName, NLog.LogLevel.Fatal, msg, ex);
        }

        public static void Fatal(string msg, Exception ex = null)
        {
            Fatal(null, msg, ex);
        }

        public static void Fatal(Exception ex = null)
        {
            Fatal(null, ex);
        }
        #endregion
    }
}
