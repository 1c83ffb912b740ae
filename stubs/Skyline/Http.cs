// Stand-in for the framework's web-service layer: the request the service reads, the responses it
// gives, the attributes of its generated interface, and the handler that serves it over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    /// <summary>
    /// An operation the API offers, as the root endpoints list it.
    /// </summary>
    public class Operation
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices
{
    public enum RequestDataType
    {
        None,
        Json,
        MultiPart
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpResponseDataAttribute : Attribute
    {
        public HttpResponseDataAttribute(HttpStatusCode status)
        {
            Status = status;
        }

        public HttpStatusCode Status { get; }
    }

    /// <summary>
    /// The operation needs a signed-in caller.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpAuthAttribute : Attribute
    {
    }

    /// <summary>
    /// The parameter is bound from the JSON body of the request.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class HttpRequestDataAttribute : Attribute
    {
    }

    /// <summary>
    /// The CGI-style variables of a request, e.g. REQUEST_METHOD, USER_NAME, REMOTE_USER.
    /// </summary>
    public class HttpRequestData
    {
        public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class HttpRequestPartMetadata
    {
        public string FieldName { get; set; }

        public string ClientFileName { get; set; }

        public long Size { get; set; }
    }

    /// <summary>
    /// One part of a multipart request.
    /// </summary>
    public class HttpRequestPart
    {
        private readonly byte[] _data;

        public HttpRequestPart(HttpRequestPartMetadata metadata, byte[] data)
        {
            Metadata = metadata;
            _data = data;
        }

        public HttpRequestPartMetadata Metadata { get; }

        public string BufferUtf8Data()
        {
            return Encoding.UTF8.GetString(_data);
        }

        public T BufferJsonData<T>()
        {
            return JsonConvert.DeserializeObject<T>(BufferUtf8Data());
        }

        public Stream StreamData()
        {
            return new MemoryStream(_data, false);
        }
    }

    public interface IHttpRequest
    {
        AuthResult AuthResult { get; }

        HttpRequestData Data { get; }

        RequestDataType RequestDataType { get; }

        IEnumerable<HttpRequestPart> RequestDataParts { get; }

        /// <summary>
        /// Answers the request now; what the operation returns afterwards is not sent.
        /// </summary>
        void SendResponse(HttpResponse response);

        /// <summary>
        /// Sends the status and headers now; the body is what the caller writes to the stream.
        /// </summary>
        Stream StreamResponse(HttpStatusCode status, string contentType, Dictionary<string, string> headers);
    }

    public class HttpResponse
    {
        public HttpResponse(Error error)
            : this(error.Code?.HttpStatus ?? HttpStatusCode.InternalServerError, "application/json", null,
                   Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { error = new HttpError(error) })))
        {
        }

        public HttpResponse(HttpStatusCode status, string contentType, Dictionary<string, string> headers, byte[] body)
        {
            Status = status;
            ContentType = contentType;
            Headers = headers ?? new Dictionary<string, string>();
            Body = body ?? Array.Empty<byte>();
        }

        public HttpStatusCode Status { get; }

        public string ContentType { get; }

        public Dictionary<string, string> Headers { get; }

        public byte[] Body { get; }
    }

    /// <summary>
    /// Serves the operations of TService over HTTP.
    /// </summary>
    public class HttpHandler<TService> : IDisposable
    {
        private readonly MessageService _messageService;
        private readonly MessageSubscriber _workSubscriber;
        private readonly MessageSubscriber _instanceSubscriber;
        private readonly TService _target;

        public HttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, TService target)
        {
            _messageService = messageService;
            _workSubscriber = workSubscriber;
            _instanceSubscriber = instanceSubscriber;
            _target = target;
        }

        public void Shutdown()
        {
        }

        public void Dispose()
        {
        }
    }
}
