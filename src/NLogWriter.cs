/*
 * Writes formatted lines through NLog loggers created on demand, one text file per category under
 * a save folder. Loggers are cached in a static dictionary keyed by full file path and shared by
 * all instances. The common case looks up the logger and writes inside ReaderLock. A miss retries
 * inside WriterLock, where it adds a file target and rule to the NLog configuration and writes a
 * start marker before the message. The NLog rule, not this class, drops levels outside the
 * writer's range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Lib.Log
{
    internal class NLogWriter : IWriter
    {
        private readonly NLog.LogLevel _minLevel;
        private readonly NLog.LogLevel _maxLevel;

        private readonly string _savePath;

        public NLogWriter(string savePath, NLog.LogLevel minLevel, NLog.LogLevel maxLevel)
        {
            _minLevel = minLevel;
            _maxLevel = maxLevel;
            // Made absolute once, so a relative path is resolved against the current working
            // directory at construction time.
            _savePath = FormatPath(savePath);
        }

        private static readonly ReaderWriterLockWrapper Lock = new ReaderWriterLockWrapper();

        private static readonly Dictionary<string, NLog.Logger> Loggers = new Dictionary<string, NLog.Logger>();

        public void Write(string traceId, string categoryName, NLog.LogLevel logLevel, string msg,
            Exception ex = null)
        {
            NLog.Logger log = null;

            Lock.ReaderLock(() =>
            {
                Loggers.TryGetValue(GetSavePath(categoryName), out log);
                if (log != null)
                {
                    Log(log, logLevel, Helper.GetMsg(logLevel, msg, ex));
                }
            });

            // A hit was already written inside the read block; only a miss falls through to
            // creation.
            if (log != null)
            {
                return;
            }


            //创建logger
            Lock.WriterLock(() =>
            {
                // Checked again because another thread may have created the logger between the two
                // blocks; in that case only the message is written.
                if (!Loggers.TryGetValue(GetSavePath(categoryName), out log))
                {
                    log = AddFileTarget(categoryName);
                    // The start marker is written at the triggering message's level, so it passes
                    // the level rule whenever that message does, and carries no exception.
                    Loggers[GetSavePath(categoryName)] = log;
                    //写入日志第一行
                    Log(log, logLevel, Helper.GetMsg(logLevel, Helper.StartMsg, null));
                }

                Log(log, logLevel, Helper.GetMsg(logLevel, msg, ex));
            });
        }


        public void FlushLogs()
        {
        }

        /// <summary>
        /// 增加文件输出
        /// </summary>
        /// <param name="categoryName"></param>
        /// <returns></returns>
        private NLog.Logger AddFileTarget(string categoryName)
        {
            // Extends any configuration already loaded instead of replacing it, and assigning it
            // back to LogManager applies the new target and rule.
            LoggingConfiguration config = NLog.LogManager.Configuration;
            if (config == null)
            {
                config = new LoggingConfiguration();
            }

            config.AddTarget(CreateFileTarget(categoryName));
            // The target and the logger are named by the file path, so writers with other save
            // paths get their own; the rule matches only that name and uses this writer's level range.
            config.AddRule(_minLevel, _maxLevel, GetSavePath(categoryName), GetSavePath(categoryName));
            NLog.LogManager.Configuration = config;
            return NLog.LogManager.GetLogger(GetSavePath(categoryName));
        }

        private FileTarget CreateFileTarget(string categoryName)
        {
            var fileTarget = new FileTarget();
            fileTarget.Name = GetSavePath(categoryName);
            fileTarget.FileName = GetSavePath(categoryName);
            // Only the message is written, since GetMsg already prefixes the time, level letter
            // and thread id.
            fileTarget.Layout = "${message}";
            fileTarget.ArchiveAboveSize = 1024 * 1024 * 20; // archive files greater than 20 MB
            fileTarget.ArchiveNumbering = ArchiveNumberingMode.DateAndSequence;
            fileTarget.MaxArchiveFiles = 10; // stores at most 10 archived logs, delete old automatically
            return fileTarget;
        }

        /// <summary>
        /// NLog.LogLevel.Off, or any other level not listed, throws ArgumentOutOfRangeException.
        /// </summary>
        private void Log(NLog.ILogger log, NLog.LogLevel logLevel, string msg)
        {
            if (logLevel == NLog.LogLevel.Trace) log.Trace(msg);
            else if (logLevel == NLog.LogLevel.Debug) log.Debug(msg);
            else if (logLevel == NLog.LogLevel.Info) log.Info(msg);
            else if (logLevel == NLog.LogLevel.Error) log.Error(msg);
            else if (logLevel == NLog.LogLevel.Fatal) log.Fatal(msg);
            else if (logLevel == NLog.LogLevel.Warn) log.Warn(msg);
            else throw new ArgumentOutOfRangeException("logLevel");
        }

        /// <summary>
        /// Example: save path /app/logs and category api give /app/logs/api.txt. This string serves
        /// as the file name, the target name and the logger name.
        /// </summary>
        private string GetSavePath(string categoryName)
        {
            return Path.Combine(_savePath, categoryName + ".txt");
        }

        private static string FormatPath(string path)
        {
            return Path.GetFullPath(path);
        }

        private static string TrimEndString(string s, int delLength)
        {
            if (s == null)
                return null;
            if (s.Length <= delLength)
            {
                return "";
            }

            return s.Substring(0, s.Length - delLength);
        }

        private static string TrimEndString(string s, string endStr)
        {
            if (!s.EndsWith(endStr))
            {
                return s;
            }

            return TrimEndString(s, endStr.Length);
        }
    }
}
