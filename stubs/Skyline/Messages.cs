// Stand-in for the framework's message bus message types: the bases of requests, responses,
// routed messages and broadcasts, and the raw message handed to callbacks.
using System;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    /// <summary>
    /// Where the answer to a message goes: the queue in ReplyTo, tagged with CorrelationId.
    /// </summary>
    public interface IRoutingSource
    {
        string CorrelationId { get; }

        string ReplyTo { get; }
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Common part of every message: its route and, for received messages, the caller's auth result.
    /// The route travels in the AMQP properties, not in the JSON body.
    /// </summary>
    public abstract class Message : IRoutingSource
    {
        [JsonIgnore]
        public string CorrelationId { get; set; }

        [JsonIgnore]
        public string ReplyTo { get; set; }

        [JsonIgnore]
        public AuthResult AuthResult { get; set; }

        /// <summary>
        /// Takes the route of the message or requester that this message answers.
        /// </summary>
        protected void RouteTo(IRoutingSource routingSource)
        {
            CorrelationId = routingSource?.CorrelationId;
            ReplyTo = routingSource?.ReplyTo;
        }
    }

    /// <summary>
    /// A request answered by one response.
    /// </summary>
    public abstract class RequestMessage : Message
    {
    }

    /// <summary>
    /// The response to a request, sent to the request's ReplyTo.
    /// </summary>
    public abstract class ResponseMessage : Message
    {
        protected ResponseMessage()
        {
        }

        protected ResponseMessage(IRoutingSource routingSource, Error error = null)
        {
            RouteTo(routingSource);
            Error = error;
        }

        public Error Error { get; set; }
    }

    /// <summary>
    /// A message sent to one receiver: the routing source's ReplyTo, or, with no routing source,
    /// the queue of the service in DestinationService.
    /// </summary>
    public abstract class RoutedMessage : Message
    {
        protected RoutedMessage()
        {
        }

        protected RoutedMessage(IRoutingSource routingSource)
        {
            RouteTo(routingSource);
        }

        [JsonIgnore]
        public virtual string DestinationService => null;
    }

    /// <summary>
    /// An event published to every subscriber of its type.
    /// </summary>
    public abstract class BroadcastMessage : Message
    {
    }

    /// <summary>
    /// The reply to a routed message: empty on success, else the error.
    /// </summary>
    public class GenericResponse : ResponseMessage
    {
        public GenericResponse()
        {
        }

        public GenericResponse(IRoutingSource routingSource, Error error)
            : base(routingSource, error)
        {
        }
    }

    /// <summary>
    /// A message as it arrives: its type name, JSON body, route and the caller's API key and auth result.
    /// </summary>
    public class GenericMessage : IRoutingSource
    {
        public GenericMessage(string type, string body, string correlationId, string replyTo, string apiKey)
        {
            Type = type;
            Body = body;
            CorrelationId = correlationId;
            ReplyTo = replyTo;
            ApiKey = apiKey;
        }

        public string Type { get; }

        public string Body { get; }

        public string CorrelationId { get; }

        public string ReplyTo { get; }

        public string ApiKey { get; }

        public AuthResult AuthResult { get; set; }

        /// <summary>
        /// The typed message, with the route and auth result of this one.
        /// </summary>
        public T ToMessage<T>()
            where T : Message
        {
            var message = JsonConvert.DeserializeObject<T>(Body ?? "{}");
            message.CorrelationId = CorrelationId;
            message.ReplyTo = ReplyTo;
            message.AuthResult = AuthResult;
            return message;
        }
    }
}
