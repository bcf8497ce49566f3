/*
 * Publishes each log call as a JSON LogEntity to a RabbitMQ exchange through one static channel
 * shared by all instances. Project, environment, machine name, client tag and category travel as
 * tags so that consumers can filter by them. This writer applies no level filter, so every call
 * publishes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;

namespace Lib.Log
{
    public class RabbitWriter : IWriter
    {
        /// <summary>
        /// Ignore lets exceptions whose object graph refers back to itself serialize instead of
        /// throwing.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings()
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        private readonly string _computerName = System.Environment.MachineName;

        private readonly string _topicName;
        /// <summary>
        /// Static: opened by the first instance with that instance's host and credentials, then
        /// shared by all later instances. An unreachable broker throws from the constructor.
        /// Opening and publishing are guarded by ChannelLock, as a channel is not thread-safe.
        /// </summary>
        private static IModel _channel;
        private static readonly object ChannelLock = new object();
        private readonly string _project;
        private readonly string _environment;
        private readonly string _clientTag;
        private readonly string _processId;

        public RabbitWriter(string project, string environment, string brokerList, string topicName,
            string clientTag, string processId, string userName, string password, string virtualHost, int port)
        {
            _topicName = topicName;
            lock (ChannelLock)
            {
                if (_channel == null)
                {
                    // brokerList is used as a single host name.
                    var factory = new ConnectionFactory() { HostName = brokerList, UserName = userName, Password = password, VirtualHost = virtualHost, Port = port };
                    var connection = factory.CreateConnection();
                    _channel = connection.CreateModel();
                }
            }

            _project = project;
            _environment = environment;
            _clientTag = clientTag;
            _processId = processId;
        }

        public void Write(string traceId, string categoryName, NLog.LogLevel logLevel, string msg,
            Exception ex = null)
        {
            // Tags keep a fixed order: project, environment, machine, client tag, category. Level
            // is the first letter of the NLog level name, such as W for Warn.
            var entity = new LogEntity()
            {
                Level = logLevel.Name.Substring(0, 1),
                Message = msg,
                ShowMessage = msg + Helper.GetException(ex),
                Tags = new List<string> { _project, _environment, _computerName, _clientTag, categoryName },
                Exception = ex,
                DateTime = DateTime.Now,
                ThreadId = Helper.GetThreadId(),
                ProcessId = _processId,
                TraceId = traceId
            };

            // Serialization runs outside the lock, so only the publish itself is serialized across
            // threads.
            var message = JsonConvert.SerializeObject(entity, JsonSerializerSettings);

            var body = Encoding.UTF8.GetBytes(message);
            lock (ChannelLock)
            {
                // Publishes to the exchange named by _topicName with an empty routing key,
                // mandatory off and no message properties.
                _channel.BasicPublish(_topicName, "", false, null, body);
            }
        }


        public void FlushLogs()
        {
        }
    }
}
