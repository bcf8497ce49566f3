/*
 * Formatting helpers shared by the writers. They build the file-line prefix of time, level letter
 * and thread id, render an exception and its inner chain as text, and map
 * Microsoft.Extensions.Logging levels to NLog levels. They also fix the default log folder next to
 * the entry assembly. InitByMainThread stores the main thread id once, and GetThreadId later reads
 * it to mark that thread with an asterisk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Lib.Log
{
    internal static class Helper
    {
        public const string DefaultCategoryName = "log";
        public const string StartMsg = "----------- [Start]-----------";

        /// <summary>
        /// Example: an Info message "hi" on thread 7 gives the local time as yyyy-MM-dd
        /// HH:mm:ss.fff, then "I", then "7    " padded to five characters, then "hi", then any
        /// exception text.
        /// </summary>
        public static string GetMsg(NLog.LogLevel logLevel, string msg, Exception ex)
        {
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var level = logLevel.Name.Substring(0, 1);
            var threadId = GetThreadId();
            return time + " " + level + " " + threadId + " " + msg + GetException(ex);
        }

        /// <summary>
        /// Stays -1 until InitByMainThread runs, so before that no thread id matches and no thread
        /// gets the asterisk.
        /// </summary>
        private static int _mainThreadId = -1;

        public static void InitByMainThread()
        {
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Computed once at type initialization and placed relative to the assembly's folder, not
        /// the working directory.
        /// </summary>
        public static readonly string DefaultSavePath = Path.Combine(GetAssemblyPath(), "logs");

        /// <summary>
        /// Information maps to Info, Critical to Fatal and None to Off; any value outside the enum
        /// throws.
        /// </summary>
        public static NLog.LogLevel Convert(this LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace:
                    return NLog.LogLevel.Trace;
                case LogLevel.Debug:
                    return NLog.LogLevel.Debug;
                case LogLevel.Information:
                    return NLog.LogLevel.Info;
                case LogLevel.Warning:
                    return NLog.LogLevel.Warn;
                case LogLevel.Error:
                    return NLog.LogLevel.Error;
                case LogLevel.Critical:
                    return NLog.LogLevel.Fatal;
                case LogLevel.None:
                    return NLog.LogLevel.Off;
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }
        }

        /// <summary>
        /// Padded to five characters so the columns line up: main thread 1 gives "1*   " and thread
        /// 12 gives "12   ".
        /// </summary>
        public static string GetThreadId()
        {
            var id = Thread.CurrentThread.ManagedThreadId;
            if (id == _mainThreadId)
            {
                return (id + "*").PadRight(5);
            }
            else
            {
                return id.ToString().PadRight(5);
            }
        }

        /// <summary>
        /// The outer exception starts after two blank lines, and each inner one follows on a new
        /// line. The visited list stops the walk if the inner-exception chain loops back on itself.
        /// </summary>
        public static string GetException(this Exception e)
        {
            if (e == null) return "";
            var builder = new StringBuilder("\r\n\r\n[" + e.GetType().Name + "]\r\n");
            builder.Append(GetMsgContent(e));
            var list = new List<Exception>();
            var exception = e.InnerException;
            list.Add(e);
            while (exception != null && !list.Contains(exception))
            {
                list.Add(exception);
                builder.Append("\r\n[" + exception.GetType().Name + "]\r\n");
                builder.Append(GetMsgContent(exception));
                exception = exception.InnerException;
            }

            return builder.ToString();
        }

        private static string GetMsgContent(Exception ee)
        {
            var msg = ee.Message;
            if (ee.TargetSite != null)
            {
                msg += "\r\nTargetSite:" + ee.TargetSite.DeclaringType?.Name + "." + ee.TargetSite.Name;
            }

            if (!string.IsNullOrEmpty(ee.StackTrace))
            {
                msg += "\r\n" + ee.StackTrace;
            }

            msg += "\r\n";
            return msg;
        }

        private static string GetAssemblyPath()
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                assembly = Assembly.GetExecutingAssembly();
            }

            return Path.GetDirectoryName(assembly.Location);
        }
    }
}
