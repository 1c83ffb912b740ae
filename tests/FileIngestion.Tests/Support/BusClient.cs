using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace NationalInstruments.Skyline.FileIngestion.Tests.Support
{
    /// <summary>
    /// A bus client for the tests: sends messages as a client would and collects what comes back
    /// to its reply queue, the broadcasts and the audit trail's queue.
    /// </summary>
    internal sealed class BusClient : IDisposable
    {
        public const string FullAccessKey = "full-access-key";
        public const string RestrictedKey = "restricted-key";

        private readonly IConnection _connection;
        private readonly IModel _channel;
        private readonly List<Received> _received = new List<Received>();
        private bool _consumingAuditTrail;

        public BusClient()
        {
            _connection = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@localhost:5672/") }.CreateConnection();
            _channel = _connection.CreateModel();
            ReplyQueue = _channel.QueueDeclare().QueueName;
            Consume(ReplyQueue, "reply");
            var broadcasts = _channel.QueueDeclare().QueueName;
            _channel.ExchangeDeclare("Skyline.Broadcast", ExchangeType.Topic, durable: false, autoDelete: false);
            _channel.QueueBind(broadcasts, "Skyline.Broadcast", "#");
            Consume(broadcasts, "broadcast");
        }

        /// <summary>
        /// Collects what is sent to the audit trail service's queue from now on.
        /// </summary>
        public void ConsumeAuditTrail()
        {
            if (_consumingAuditTrail)
            {
                return;
            }

            _consumingAuditTrail = true;
            _channel.QueueDeclare("AuditTrail", durable: false, exclusive: false, autoDelete: false);
            _channel.QueuePurge("AuditTrail");
            Consume("AuditTrail", "audit");
        }

        public string ReplyQueue { get; }

        /// <summary>
        /// Publishes the message to the queue as the type name says, with the API key; returns its correlation id.
        /// </summary>
        public string Send(string queue, string type, object message, string apiKey = FullAccessKey)
        {
            var correlationId = Guid.NewGuid().ToString();
            lock (_channel)
            {
                var properties = _channel.CreateBasicProperties();
                properties.Type = type;
                properties.CorrelationId = correlationId;
                properties.ReplyTo = ReplyQueue;
                if (apiKey != null)
                {
                    properties.Headers = new Dictionary<string, object> { ["x-ni-api-key"] = Encoding.UTF8.GetBytes(apiKey) };
                }

                _channel.BasicPublish(string.Empty, queue, false, properties, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
            }

            return correlationId;
        }

        /// <summary>
        /// Sends the message and waits for the reply that carries its correlation id.
        /// </summary>
        public Received Request(string queue, object message, string apiKey = FullAccessKey)
        {
            var correlationId = Send(queue, message.GetType().Name, message, apiKey);
            return WaitFor(r => r.Source == "reply" && r.CorrelationId == correlationId);
        }

        public Received WaitFor(Func<Received, bool> predicate, int timeoutMs = 20000)
        {
            return WaitForAll(predicate, 1, timeoutMs).Single();
        }

        public List<Received> WaitForAll(Func<Received, bool> predicate, int count, int timeoutMs = 20000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_received)
            {
                while (true)
                {
                    var found = _received.Where(predicate).ToList();
                    if (found.Count >= count)
                    {
                        return found;
                    }

                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException($"Received {found.Count} of {count} awaited messages; all received: " +
                                                   string.Join(", ", _received.Select(r => r.Source + ":" + r.Type)));
                    }

                    Monitor.Wait(_received, left);
                }
            }
        }

        /// <summary>
        /// What has arrived so far that matches.
        /// </summary>
        public List<Received> ReceivedSoFar(Func<Received, bool> predicate)
        {
            lock (_received)
            {
                return _received.Where(predicate).ToList();
            }
        }

        private void Consume(string queue, string source)
        {
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += (sender, delivery) =>
            {
                var received = new Received(source, delivery.BasicProperties.Type, delivery.BasicProperties.CorrelationId,
                    delivery.BasicProperties.ReplyTo, JObject.Parse(Encoding.UTF8.GetString(delivery.Body.Span)));
                lock (_received)
                {
                    _received.Add(received);
                    Monitor.PulseAll(_received);
                }
            };
            _channel.BasicConsume(queue, true, consumer);
        }

        public void Dispose()
        {
            _channel.Close();
            _connection.Close();
        }
    }

    internal sealed class Received
    {
        public Received(string source, string type, string correlationId, string replyTo, JObject body)
        {
            Source = source;
            Type = type;
            CorrelationId = correlationId;
            ReplyTo = replyTo;
            Body = body;
        }

        /// <summary>
        /// "reply", "broadcast" or "audit".
        /// </summary>
        public string Source { get; }

        public string Type { get; }

        public string CorrelationId { get; }

        public string ReplyTo { get; }

        public JObject Body { get; }

        /// <summary>
        /// The error's name, e.g. "FileIngestion.IdNotFound"; null on success.
        /// </summary>
        public string ErrorName => Body["Error"]?.Type == JTokenType.Object ? (string)Body["Error"]["name"] : null;
    }
}
