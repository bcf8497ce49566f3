/*
 * Tests the logging library against real outputs: files in the fixture's folder, a captured
 * console and a RabbitMQ queue. The static Log settings and writers are shared by the whole
 * process. For that reason every test joins the "outputs" collection and checks only its own
 * category or message text. Tests that change static settings restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lib.Log.Tests
{
    [Collection("outputs")]
    public class LogTests
    {
        private const string Time = @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}";
        private readonly OutputsFixture _f;

        public LogTests(OutputsFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// AddMix is registered twice with the same options, and the test asserts that a single
        /// ILoggerProvider results. Every test that uses this factory therefore also checks that a
        /// repeated AddMix adds no second provider.
        /// </summary>
        private ILoggerFactory MixFactory(ITraceContext context, MqOptions mq = null)
        {
            var services = new ServiceCollection();
            services.AddSingleton(context);
            var nLog = new NLogOptions { NLogSavePath = _f.SavePath };
            var console = new ConsoleOptions { IsConsoleWrite = true };
            services.AddLogging(b => b.AddMix(mq, nLog, console).AddMix(mq, nLog, console));
            var provider = services.BuildServiceProvider();
            Assert.Single(provider.GetServices<ILoggerProvider>());
            return provider.GetRequiredService<ILoggerFactory>();
        }

        [Fact]
        public void StaticLogWritesCategoryFileWithMarkerAndExceptionChain()
        {
            Log.Error("billing", "static error", new Exception("outer", new InvalidOperationException("inner")));
            Log.Info("static without category");

            var file = _f.ReadFile("billing");
            var lines = file.Split('\n');
            // After splitting on '\n', the start-marker line has no trailing '\r', while the
            // message line below ends in one. Both lines carry the level letter E and a
            // five-character thread column.
            Assert.Matches($"^{Time} E .{{5}} ----------- \\[Start\\]-----------$", lines[0]);
            Assert.Matches($"^{Time} E .{{5}} static error\r$", lines[1]);
            // The exception chain follows a blank line. It lists the outer exception first, then
            // the inner one, each as its type name in brackets on its own line followed by its
            // message. An extra '\n' closes the entry.
            Assert.EndsWith("static error\r\n\r\n[Exception]\r\nouter\r\n\r\n[InvalidOperationException]\r\ninner\r\n\n", file);
            Assert.Contains("static without category", _f.ReadFile("log"));
        }

        [Fact]
        public void FileKeepsInclusiveLevelRange()
        {
            Log.Debug("levels", "at debug");
            Log.Trace("levels", "at trace");
            Log.Error("levels", "at error");
            Log.Fatal("levels", "at fatal");

            // The fixture sets the file range to Debug through Error with both ends inclusive, so
            // Trace below the range and Fatal above it are dropped.
            var file = _f.ReadFile("levels");
            Assert.Contains("[Start]", file);
            Assert.Contains(" D ", file);
            Assert.Contains("at debug", file);
            Assert.Contains("at error", file);
            Assert.DoesNotContain("at trace", file);
            Assert.DoesNotContain("at fatal", file);
        }

        [Fact]
        public void FileStarsOnlyTheInitThread()
        {
            // The thread that called Init is written with a trailing '*', and every thread column
            // is padded to five characters. For example, thread 1 becomes "1*" plus three spaces,
            // while other threads show no star.
            Log.Init();
            Log.Info("threads", "on init thread");
            var other = new Thread(() => Log.Info("threads", "on other thread"));
            other.Start();
            other.Join();

            var file = _f.ReadFile("threads");
            var main = (Environment.CurrentManagedThreadId + "*").PadRight(5);
            var plain = other.ManagedThreadId.ToString().PadRight(5);
            Assert.Matches($"{Time} I {Regex.Escape(main)} on init thread", file);
            Assert.Matches($"{Time} I {Regex.Escape(plain)} on other thread", file);
        }

        [Fact]
        public void ConsoleWritesBareMessagesWithinInclusiveBounds()
        {
            Log.Debug("console", "console debug");
            Log.Info("console", "console info", new Exception("console boom"));
            Log.Warn("console", "console warn");
            Log.Error("console", "console error");

            // The fixture limits the console to Information through Warning, and console lines
            // have no time or level prefix. Prepending '\n' makes the first check require the
            // message to start a line. The split check requires a line that is exactly the
            // message.
            var text = _f.Console.ToString();
            Assert.Contains("\nconsole info\r\n\r\n[Exception]\r\nconsole boom\r\n\n", "\n" + text);
            Assert.Contains("console warn", text.Split('\n'));
            Assert.DoesNotContain("console debug", text);
            Assert.DoesNotContain("console error", text);
        }

        [Fact]
        public void QueueGetsOneJsonEntityPerWrite()
        {
            // Each write arrives as one JSON object. Tags holds project, environment, machine
            // name, client tag and category, in that order. A static write without a trace context
            // leaves TraceId null, and ShowMessage appends the exception chain.
            Log.Warn("queue", "queued", new InvalidOperationException("queue boom"));

            var json = _f.Received("queued");
            Assert.Equal("W", (string)json["Level"]);
            Assert.Equal("queued\r\n\r\n[InvalidOperationException]\r\nqueue boom\r\n", (string)json["ShowMessage"]);
            Assert.Equal(new[] { "proj", "env", Environment.MachineName, "client", "queue" },
                json["Tags"].Select(t => (string)t));
            Assert.Equal("queue boom", (string)json["Exception"]["Message"]);
            Assert.InRange((DateTime)json["DateTime"], DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.StartsWith(Environment.CurrentManagedThreadId.ToString(), (string)json["ThreadId"]);
            Assert.Equal(Log.ProcessId, (string)json["ProcessId"]);
            Assert.Null((string)json["TraceId"]);
        }

        [Fact]
        public void WrapperWritesUnderItsCategory()
        {
            var wrapper = new LogWrapper("wrapper");
            wrapper.Info("wrapped");
            wrapper.FlushLogs();

            Assert.Matches($"{Time} I .{{5}} wrapped", _f.ReadFile("wrapper"));
            // Index 4 of Tags is the category, here the wrapper's name.
            Assert.Equal("wrapper", (string)_f.Received("wrapped")["Tags"][4]);
        }

        [Fact]
        public void ReConfigMovesUncategorisedWrites()
        {
            // The finally block restores the default category and reconfigures, so later tests
            // keep writing uncategorised entries to "log".
            Log.CategoryName = "renamed";
            try
            {
                Log.ReConfig();
                Log.Info("after reconfig");
            }
            finally
            {
                Log.CategoryName = "log";
                Log.ReConfig();
            }

            Assert.Contains("after reconfig", _f.ReadFile("renamed"));
            Assert.DoesNotContain("after reconfig", _f.ReadFile("log"));
        }

        [Fact]
        public void AddMixLoggersWriteWithTraceIdReadAtEachCall()
        {
            var context = new TraceContext("trace-1");
            var mq = new MqOptions
            {
                BrokerList = "localhost", TopicName = OutputsFixture.Exchange, Project = "proj", Environment = "env",
                ClientTag = "client", UserName = "guest", Password = "guest", VirtualHost = "/", Port = 5672
            };
            // The factory's loggers read the trace id at each call: the warning written before the
            // change carries trace-1, and the error written after it carries trace-2. With a null
            // formatter, Message is the state's text followed by the exception chain. Building the
            // provider also sets the static broker list and save path.
            var logger = MixFactory(context, mq).CreateLogger("mix");

            logger.LogWarning("mix first");
            context.TraceId = "trace-2";
            logger.Log(LogLevel.Error, default, "raw state", new Exception("raw boom"), null);

            Assert.Equal("trace-1", (string)_f.Received("mix first")["TraceId"]);
            var raw = _f.Received("raw state\r\n\r\n[Exception]\r\nraw boom\r\n");
            Assert.Equal("trace-2", (string)raw["TraceId"]);
            Assert.Matches($"{Time} W .{{5}} mix first", _f.ReadFile("mix"));
            Assert.Equal("localhost", Log.MqBrokerList);
            Assert.Equal(_f.SavePath, Log.NLogSavePath);
        }

        [Fact]
        public void AddMixWithNullOptionsClearsOnlyTheSavePath()
        {
            try
            {
                // AddMix with no options sets the save path to empty and leaves the fixture's
                // console and queue settings unchanged. The finally block puts the fixture folder
                // back.
                new ServiceCollection().AddLogging(b => b.AddMix());
                Assert.Equal("", Log.NLogSavePath);
                Assert.True(Log.IsConsoleWrite);
                Assert.Equal(LogLevel.Information, Log.ConsoleMinLevel);
                Assert.Equal(OutputsFixture.Exchange, Log.MqTopicName);
            }
            finally
            {
                Log.NLogSavePath = _f.SavePath;
            }
        }

        [Fact]
        public void WrapperLoggerCarriesContextTraceId()
        {
            // A wrapper-made logger takes its trace id from the given context, and GetTraceId on
            // NullLogger returns null.
            var logger = new LogWrapper("traced").CreateLogger(new TraceContext("wrapper-trace"));
            logger.LogInformation("traced entry");

            Assert.Equal("wrapper-trace", logger.GetTraceId());
            Assert.Equal("wrapper-trace", (string)_f.Received("traced entry")["TraceId"]);
            Assert.Null(NullLogger.Instance.GetTraceId());
        }

        [Fact]
        public void ScopedLoggerKeepsTraceIdOfItsMaking()
        {
            var context = new TraceContext("scope-1");
            // Both scoped loggers keep scope-1, the id current when they were made, even after the
            // context moves on to scope-2. A NullLogger comes back unchanged.
            var fromFactory = MixFactory(context).CreateLogger("scoped").ToScopedLogger();
            var fromWrapper = new LogWrapper("scoped").CreateLogger(context).ToScopedLogger();
            context.TraceId = "scope-2";
            fromFactory.LogWarning("factory scoped");
            fromWrapper.LogWarning("wrapper scoped");

            Assert.Equal("scope-1", (string)_f.Received("factory scoped")["TraceId"]);
            Assert.Equal("scope-1", (string)_f.Received("wrapper scoped")["TraceId"]);
            Assert.Same(NullLogger.Instance, NullLogger.Instance.ToScopedLogger());
        }

        [Fact]
        public void PrintConfigureIndentsEachLevel()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Print:Inner:Port"] = "1", ["Print:Name"] = "x", ["Printed"] = "y"
            }).Build();
            // Traced through the example, Print prints as "Print:" with its children indented four
            // spaces per level: "Inner:" at four spaces, "Port:1" at eight and "Name:x" at four.
            // Printed is a top-level leaf, so it prints as "Printed:y".
            configuration.PrintConfigure();

            Assert.Contains("Print:\n    Inner:\n        Port:1\n    Name:x\nPrinted:y\n", _f.Console.ToString());
        }

        [Fact]
        public void KeyCheckerAcceptsEachKeyOnce()
        {
            var checker = new KeyChecker<string>();
            var wins = 0;
            // Sixty-four parallel attempts on one key must give exactly one success. A later
            // repeat fails, and a null key throws.
            Parallel.For(0, 64, _ =>
            {
                if (checker.TryAdd("key")) Interlocked.Increment(ref wins);
            });

            Assert.Equal(1, wins);
            Assert.False(checker.TryAdd("key"));
            Assert.Throws<ArgumentNullException>(() => checker.TryAdd(null));
        }
    }
}
