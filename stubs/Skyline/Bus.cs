// Stand-in for the framework's message bus over RabbitMQ: a message travels as the JSON of its
// object, with AMQP Type = its message type name, CorrelationId, ReplyTo and the caller's API key
// in the header x-ni-api-key.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface IAmqpServiceCommunicator
    {
        void PublishRouted(RoutedMessage message);

        void PublishGenericResponse(RoutedMessage message, Error error = null);

        void PublishResponse(ResponseMessage message);

        void PublishBroadcast(BroadcastMessage message);

        void RegisterWorkCallbackForMessage(Type messageType, Action<GenericMessage> callback);

        void RegisterInstanceCallbackForMessage(Type messageType, Action<GenericMessage> callback);
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The connection to RabbitMQ (setting SKYLINE_AMQP_URI) and the publishing side of the bus.
    /// </summary>
    public class MessageService : IDisposable
    {
        public const string AmqpUriSetting = "SKYLINE_AMQP_URI";
        public const string DefaultAmqpUri = "amqp://guest:guest@localhost:5672/";
        public const string ApiKeyHeader = "x-ni-api-key";
        public const string BroadcastExchange = "Skyline.Broadcast";

        private readonly ITraceLogger _traceLogger;
        private readonly IConnection _connection;
        private readonly IModel _channel;

        public MessageService(ITraceLogger traceLogger)
        {
            _traceLogger = traceLogger;
            _connection = CreateConnection();
            _channel = _connection.CreateModel();
            _channel.ExchangeDeclare(BroadcastExchange, ExchangeType.Topic, durable: false, autoDelete: false);
        }

        internal static IConnection CreateConnection()
        {
            var uri = Environment.GetEnvironmentVariable(AmqpUriSetting);
            var factory = new ConnectionFactory { Uri = new Uri(string.IsNullOrEmpty(uri) ? DefaultAmqpUri : uri) };
            return factory.CreateConnection();
        }

        /// <summary>
        /// Sends the message to its routing source's ReplyTo, or with none to the queue of its destination service.
        /// </summary>
        public void PublishRouted(RoutedMessage message, string replyTo, bool persistent = false)
        {
            var queue = message.ReplyTo ?? message.DestinationService;
            Publish(string.Empty, queue, message, message.CorrelationId, replyTo, persistent);
        }

        public void PublishResponse(ResponseMessage message, string replyTo)
        {
            Publish(string.Empty, message.ReplyTo, message, message.CorrelationId, replyTo, false);
        }

        public void PublishBroadcast(BroadcastMessage message, string replyTo)
        {
            Publish(BroadcastExchange, message.GetType().Name, message, null, replyTo, false);
        }

        private void Publish(string exchange, string routingKey, Message message, string correlationId, string replyTo, bool persistent)
        {
            if (string.IsNullOrEmpty(routingKey))
            {
                _traceLogger.Error("A {0} has no receiver and is dropped.", message.GetType().Name);
                return;
            }

            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            lock (_channel)
            {
                var properties = _channel.CreateBasicProperties();
                properties.Type = TypeName(message.GetType());
                properties.CorrelationId = correlationId;
                properties.ReplyTo = replyTo;
                properties.Persistent = persistent;
                _channel.BasicPublish(exchange, routingKey, false, properties, body);
            }
        }

        /// <summary>
        /// The message type a message travels as: its class, or for a class that extends a message
        /// type (such as an error variant of a completion message) the message type it extends.
        /// </summary>
        private static string TypeName(Type type)
        {
            while (!type.BaseType.IsAbstract)
            {
                type = type.BaseType;
            }

            return type.Name;
        }

        public void Dispose()
        {
            lock (_channel)
            {
                _channel.Close();
                _connection.Close();
            }
        }
    }

    public class MessageSubscriberBuilder
    {
        public MessageSubscriberBuilder(string queueName)
        {
            QueueName = queueName;
        }

        public string QueueName { get; }

        public int NumberOfAmqpConsumers { get; set; } = 1;

        public int LocalQueueTaskThreads { get; set; } = 1;

        public Func<ITraceLogger, IAuthHandler> CreateAuthHandler { get; set; }

        internal MessageSubscriber Build(MessageService messageService, ITraceLogger traceLogger)
        {
            return new MessageSubscriber(this, messageService, traceLogger);
        }
    }

    /// <summary>
    /// Consumes one queue and dispatches each message by its type to the registered callback,
    /// after its API key is accepted; a refused message is answered Unauthorized.
    /// </summary>
    public class MessageSubscriber
    {
        private readonly MessageSubscriberBuilder _builder;
        private readonly MessageService _messageService;
        private readonly ITraceLogger _traceLogger;
        private readonly IAuthHandler _authHandler;
        private readonly Dictionary<string, Action<GenericMessage>> _callbacks = new Dictionary<string, Action<GenericMessage>>();
        private readonly List<IConnection> _connections = new List<IConnection>();

        internal MessageSubscriber(MessageSubscriberBuilder builder, MessageService messageService, ITraceLogger traceLogger)
        {
            _builder = builder;
            _messageService = messageService;
            _traceLogger = traceLogger;
            _authHandler = builder.CreateAuthHandler?.Invoke(traceLogger);
        }

        public string QueueName => _builder.QueueName;

        /// <summary>
        /// The queue of this service instance, given as ReplyTo of everything it sends.
        /// </summary>
        internal string InstanceQueue { get; set; }

        public void RegisterCallbackForMessage(Type messageType, Action<GenericMessage> callback)
        {
            lock (_callbacks)
            {
                _callbacks[messageType.Name] = callback;
            }
        }

        public void Start()
        {
            lock (_connections)
            {
                for (var i = 0; i < Math.Max(1, _builder.NumberOfAmqpConsumers); i++)
                {
                    // One connection per consumer: RabbitMQ.Client runs the handlers of one
                    // connection one at a time.
                    var connection = MessageService.CreateConnection();
                    var channel = connection.CreateModel();
                    // An instance's own queue goes away with the instance.
                    channel.QueueDeclare(QueueName, durable: false, exclusive: false, autoDelete: QueueName == InstanceQueue, arguments: null);
                    channel.BasicQos(0, 1, false);
                    var consumer = new EventingBasicConsumer(channel);
                    consumer.Received += (sender, delivery) => Receive(channel, delivery);
                    channel.BasicConsume(QueueName, false, consumer);
                    _connections.Add(connection);
                }
            }
        }

        public void Stop()
        {
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Close();
                }

                _connections.Clear();
            }
        }

        private void Receive(IModel channel, BasicDeliverEventArgs delivery)
        {
            var properties = delivery.BasicProperties;
            string apiKey = null;
            if (properties.Headers != null && properties.Headers.TryGetValue(MessageService.ApiKeyHeader, out var header))
            {
                apiKey = header is byte[] bytes ? Encoding.UTF8.GetString(bytes) : header?.ToString();
            }

            var message = new GenericMessage(properties.Type, Encoding.UTF8.GetString(delivery.Body.Span), properties.CorrelationId, properties.ReplyTo, apiKey);
            try
            {
                Dispatch(message);
            }
            catch (Exception e)
            {
                _traceLogger.Error("Handling a {0} failed: {1}", message.Type, e);
                Reply(message, new Error(SkylineErrorCodes.InternalServiceError));
            }
            finally
            {
                channel.BasicAck(delivery.DeliveryTag, false);
            }
        }

        private void Dispatch(GenericMessage message)
        {
            Action<GenericMessage> callback;
            lock (_callbacks)
            {
                _callbacks.TryGetValue(message.Type ?? string.Empty, out callback);
            }

            if (callback == null)
            {
                _traceLogger.Error("No handler for a {0} on {1}.", message.Type, QueueName);
                return;
            }

            if (_authHandler != null)
            {
                message.AuthResult = _authHandler.Authenticate(message.ApiKey);
                if (message.AuthResult == null)
                {
                    Reply(message, new Error(WebServicesErrorCodes.Unauthorized));
                    return;
                }
            }

            callback(message);
        }

        private void Reply(GenericMessage message, Error error)
        {
            _messageService.PublishResponse(new GenericResponse(message, error), InstanceQueue);
        }
    }

    /// <summary>
    /// Sends and receives a service's messages: work messages on the queue shared by all instances,
    /// instance messages on this instance's own queue.
    /// </summary>
    public class AmqpServiceCommunicator : IAmqpServiceCommunicator
    {
        private readonly MessageSubscriber _workSubscriber;
        private readonly MessageSubscriber _instanceSubscriber;
        private readonly MessageService _messageService;

        public AmqpServiceCommunicator(MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, MessageService messageService)
        {
            _workSubscriber = workSubscriber;
            _instanceSubscriber = instanceSubscriber;
            _messageService = messageService;
        }

        private string InstanceQueue => _instanceSubscriber.QueueName;

        public void PublishRouted(RoutedMessage message)
        {
            _messageService.PublishRouted(message, InstanceQueue);
        }

        /// <summary>
        /// Answers the routed message: an empty reply, or the error.
        /// </summary>
        public void PublishGenericResponse(RoutedMessage message, Error error = null)
        {
            _messageService.PublishResponse(new GenericResponse(message, error), InstanceQueue);
        }

        public void PublishResponse(ResponseMessage message)
        {
            _messageService.PublishResponse(message, InstanceQueue);
        }

        public void PublishBroadcast(BroadcastMessage message)
        {
            if (message != null)
            {
                _messageService.PublishBroadcast(message, InstanceQueue);
            }
        }

        public void RegisterWorkCallbackForMessage(Type messageType, Action<GenericMessage> callback)
        {
            _workSubscriber.RegisterCallbackForMessage(messageType, callback);
        }

        public void RegisterInstanceCallbackForMessage(Type messageType, Action<GenericMessage> callback)
        {
            _instanceSubscriber.RegisterCallbackForMessage(messageType, callback);
        }
    }
}
