/*
 * Builds an in-memory configuration, prints it, registers a trace context and the mixed logging
 * provider, then writes entries that show how trace ids behave. The queue output is set up only
 * when two arguments are given. With one argument or none, the broker and exchange settings stay
 * empty and the queue options are null. The last entry goes through the static Log API rather than
 * the factory logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lib.Log;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// Usage: dotnet run --project example [brokerHost exchange]
var settings = new Dictionary<string, string>
{
    ["Log:SavePath"] = Path.Combine(AppContext.BaseDirectory, "logs"),
    ["Log:Broker"] = args.Length > 1 ? args[0] : "",
    ["Log:Exchange"] = args.Length > 1 ? args[1] : ""
};
var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
configuration.PrintConfigure();

var mqOptions = args.Length > 1
    ? new MqOptions
    {
        BrokerList = args[0], TopicName = args[1], Project = "example", Environment = "dev", ClientTag = "cli",
        UserName = "guest", Password = "guest", VirtualHost = "/", Port = 5672
    }
    : null;
var context = new TraceContext(Guid.NewGuid().ToString("N"));
var services = new ServiceCollection();
services.AddSingleton<ITraceContext>(context);
services.AddLogging(b => b.AddMix(mqOptions, new NLogOptions { NLogSavePath = configuration["Log:SavePath"] },
    new ConsoleOptions { IsConsoleWrite = true }));

using var provider = services.BuildServiceProvider();
var logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger("example");
logger.LogInformation("started with trace id {TraceId}", context.TraceId);
// The scoped logger keeps the trace id that is current now, so the line it writes below still
// carries the first id.
var scoped = logger.ToScopedLogger();
context.TraceId = Guid.NewGuid().ToString("N");
logger.LogWarning("the trace id moved on to {TraceId}", context.TraceId);
scoped.LogInformation("a scoped logger keeps the first trace id");
Log.Error("example", "a static error", new InvalidOperationException("something went wrong"));
