/*
 * Sets up, once for the "outputs" collection, the static logging targets every test writes to.
 * Console output is redirected into a StringWriter, files go to a new temporary folder, and a
 * queue on the local RabbitMQ broker is bound to a fanout exchange. Tests read back through
 * ReadFile and Received. Dispose closes the connection and deletes the folder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Lib.Log.Tests
{
    /// <summary>
    /// The writer list is static and built once per process, so all three outputs are set up here
    /// before the first write: console captured, files in a fresh folder, queue on the local broker.
    /// </summary>
    public class OutputsFixture : IDisposable
    {
        public const string Exchange = "lib-log-tests";
        public readonly string SavePath = Path.Combine(Path.GetTempPath(), "lib-log-tests-" + Guid.NewGuid());
        public readonly StringWriter Console = new StringWriter();
        private readonly IConnection _connection;
        private readonly IModel _channel;
        private readonly string _queue;

        public OutputsFixture()
        {
            _connection = new ConnectionFactory { HostName = "localhost", UserName = "guest", Password = "guest" }
                .CreateConnection();
            _channel = _connection.CreateModel();
            _channel.ExchangeDeclare(Exchange, ExchangeType.Fanout);
            // QueueDeclare without arguments makes a server-named, exclusive, auto-delete queue
            // that ends with the connection. The fanout exchange ignores the empty routing key.
            _queue = _channel.QueueDeclare().QueueName;
            _channel.QueueBind(_queue, Exchange, "");

            System.Console.SetOut(Console);
            Log.IsConsoleWrite = true;
            Log.ConsoleMinLevel = LogLevel.Information;
            Log.ConsoleMaxLevel = LogLevel.Warning;
            Log.NLogSavePath = SavePath;
            Log.MinLevel = LogLevel.Debug;
            Log.MaxLevel = LogLevel.Error;
            Log.InitMq("localhost", Exchange, "proj", "env", "client", "guest", "guest", "/", 5672);
            Log.ReConfig();
        }

        public string ReadFile(string category)
        {
            var path = Path.Combine(SavePath, category + ".txt");
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite lets the read proceed while the log file is still open for
            // writing. A missing file reads as empty.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Takes queue messages until the one with this Message arrives.
        /// </summary>
        public JObject Received(string message)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                // Auto-acknowledge removes every message that is read, so messages skipped before
                // the match are gone and each can be received only once. An empty queue is polled
                // every 20 ms until the ten-second deadline.
                var result = _channel.BasicGet(_queue, true);
                if (result == null)
                {
                    Thread.Sleep(20);
                    continue;
                }

                var json = JObject.Parse(Encoding.UTF8.GetString(result.Body.ToArray()));
                if ((string)json["Message"] == message) return json;
            }

            throw new TimeoutException("no queue message " + message);
        }

        public void Dispose()
        {
            _connection.Dispose();
            Directory.Delete(SavePath, true);
        }
    }

    [CollectionDefinition("outputs")]
    public class OutputsCollection : ICollectionFixture<OutputsFixture>
    {
    }
}
