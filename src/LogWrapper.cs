/*
 * Front object for one category. Each instance keeps its own category name, but every instance
 * shares one static WriterList, built by the first constructor call from the console, file and
 * RabbitMQ settings. Level calls and logger calls go through Write, which hands each message to
 * every writer in the list. The two short constructors fill the remaining settings from the static
 * Log properties.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Lib.Log
{
    public class LogWrapper
    {
        private readonly string _categoryName;
        /// <summary>
        /// Static, built by the first constructor call and never rebuilt. Later instances' path,
        /// broker and level arguments are ignored. Built under WriterLock, so only one list is made.
        /// </summary>
        private static WriterList _writer;
        private static readonly object WriterLock = new object();

        /// <summary>
        /// Writers are added in the order console, file, RabbitMQ, which is also the order in which
        /// each message reaches them. If a writer constructor throws, for example when the broker
        /// cannot be reached, _writer stays null and the next construction tries again.
        /// </summary>
        public LogWrapper(string categoryName,
            bool isConsoleWrite, string nLogSavePath, string brokerList, string topicName, string clientTag,
            string project, string environment,
            LogLevel minLevel, LogLevel maxLevel, LogLevel consoleMinLevel, LogLevel consoleMaxLevel, string processId, string userName, string password, string virtualHost, int port)
        {
            lock (WriterLock)
            {
                if (_writer == null)
                {
                    var writers = new List<IWriter>();

                    //添加控制台输出
                    if (isConsoleWrite)
                        writers.Add(new ConsoleWriter(consoleMinLevel.Convert(), consoleMaxLevel.Convert()));

                    //添加本地输出
                    if (!string.IsNullOrEmpty(nLogSavePath))
                        writers.Add(new NLogWriter(nLogSavePath, minLevel.Convert(), maxLevel.Convert()));

                    //添加rabbit输出
                    if (!string.IsNullOrEmpty(brokerList))
                        writers.Add(new RabbitWriter(project, environment, brokerList, topicName, clientTag, processId, userName, password, virtualHost, port));

                    _writer = new WriterList(writers);
                }
            }

            // May be null with the category-taking constructors; Write then falls back to
            // Log.CategoryName at each call.
            _categoryName = categoryName;
        }

        /// <summary>
        /// Category, path, broker and identity come from the static Log properties. Only the
        /// console and level choices are arguments, and they count only for the first wrapper
        /// built.
        /// </summary>
        public LogWrapper(bool isConsoleWrite = false,
            LogLevel minLevel = LogLevel.Trace, LogLevel maxLevel = LogLevel.Critical, LogLevel consoleMinLevel = LogLevel.Trace, LogLevel consoleMaxLevel = LogLevel.Critical)
            : this(Log.CategoryName, isConsoleWrite, Log.NLogSavePath, Log.MqBrokerList, Log.MqTopicName, Log.ClientTag,
                Log.Project, Log.Environment, minLevel, maxLevel, consoleMinLevel, consoleMaxLevel, Log.ProcessId, Log.MqUserName, Log.MqPassword, Log.MqVirtualHost, Log.MqPort)
        {
        }

        public LogWrapper(string categoryName, bool isConsoleWrite = false,
            LogLevel minLevel = LogLevel.Trace, LogLevel maxLevel = LogLevel.Critical, LogLevel consoleMinLevel = LogLevel.Trace, LogLevel consoleMaxLevel = LogLevel.Critical)
            : this(categoryName, isConsoleWrite, Log.NLogSavePath, Log.MqBrokerList, Log.MqTopicName,
                Log.ClientTag,
                Log.Project, Log.Environment, minLevel, maxLevel, consoleMinLevel, consoleMaxLevel, Log.ProcessId, Log.MqUserName, Log.MqPassword, Log.MqVirtualHost, Log.MqPort)
        {
        }

        /// <summary>
        /// The returned logger is bound to this wrapper and to the given trace context.
        /// </summary>
        public ILogger CreateLogger(ITraceContext context)
        {
            return new LoggingServices.MixLogger(this, context);
        }

        /// <summary>
        /// A null category resolves to Log.CategoryName as read at this call, so a later change to
        /// that property affects existing wrappers whose own name is null.
        /// </summary>
        internal void Write(string traceId, string categoryName, NLog.LogLevel logLevel, string msg, Exception ex = null)
        {
            _writer.Write(traceId, categoryName ?? Log.CategoryName, logLevel, msg, ex);
        }

        /// <summary>
        /// Used by callers that carry a trace id; the message goes under this wrapper's own
        /// category.
        /// </summary>
        internal void Write(string traceId, NLog.LogLevel logLevel, string msg, Exception ex = null)
        {
            Write(traceId, _categoryName, logLevel, msg, ex);
        }

        #region 对象方法

        /// <summary>
        /// The instance level methods send no trace id; the Exception-only overloads log a null
        /// message with the exception.
        /// </summary>
        public void Trace(string msg, Exception ex = null)
        {
            Write(null, _categoryName, NLog.LogLevel.Trace, msg, ex);
        }

        public void Trace(Exception ex = null)
        {
            Trace(null, ex);
        }

        public void Debug(string msg, Exception ex = null)
        {
            Write(null, _categoryName, NLog.LogLevel.Debug, msg, ex);
        }

        public void Debug(Exception ex = null)
        {
            Debug(null, ex);
        }

        public void Info(string msg, Exception ex = null)
        {
            Write(null, _categoryName, NLog.LogLevel.Info, msg, ex);
        }

        public void Info(Exception ex = null)
        {
            Info(null, ex);
        }

        public void Warn(string msg, Exception ex = null)
        {
            Write(null, _categoryName, NLog.LogLevel.Warn, msg, ex);
        }

        public void Warn(Exception ex = null)
        {
            Warn(null, ex);
        }

        public void Error(string msg, Exception ex = null)
        {
            Write(null, _categoryName, NLog.LogLevel.Error, msg, ex);
        }

        public void Error(Exception ex = null)
        {
            Error(null, ex);
        }

        public void Fatal(string msg, Exception ex = null)
        {
            Write(null, _categoryName, NLog.LogLevel.Fatal, msg, ex);
        }

        public void Fatal(Exception ex = null)
        {
            Fatal(null, ex);
        }

        #endregion

        /// <summary>
        /// Asks each writer to flush in list order; the console, file and RabbitMQ writers all have
        /// empty FlushLogs bodies.
        /// </summary>
        public void FlushLogs()
        {
            _writer.FlushLogs();
        }
    }
}
