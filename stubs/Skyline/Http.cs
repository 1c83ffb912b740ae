// Stand-in for the framework's web-service layer: the request the service reads, the responses it
// gives, the attributes of its generated interface, and the handler that serves it over HTTP
// (HttpHandler<TService>, standing in for the web server in front of the service).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.SkylineUtilities.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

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
    /// Stands in for the web server that forwards HTTP to the service. It listens on the address of
    /// the setting SKYLINE_HTTP_URL (default http://localhost:9090/), routes by the .openapi.yaml
    /// file beside the assembly of TService (literal segments before {templates}; HEAD falls back to
    /// GET), signs callers in by the x-ni-api-key header, binds path and query values and the JSON
    /// body to the operation's parameters and answers with what the operation gives. HTTP does not
    /// travel over the bus here, so the bus objects are not used.
    /// </summary>
    public class HttpHandler<TService> : IDisposable
    {
        public const string UrlSetting = "SKYLINE_HTTP_URL";
        public const string DefaultUrl = "http://localhost:9090/";
        public const string ApiKeyHeader = "x-ni-api-key";

        private static readonly ErrorCode InvalidRequestBody =
            ErrorCode.Register("Skyline", "InvalidRequestBody", "The request body is not valid: {0}", HttpStatusCode.BadRequest, -251047);

        private readonly TService _target;
        private readonly ITraceLogger _traceLogger = new ConsoleTraceLogger("Http");
        private readonly IAuthHandler _authHandler;
        private readonly List<Route> _routes;
        private readonly HttpListener _listener = new HttpListener();

        public HttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, TService target)
        {
            _target = target;
            _authHandler = new ApiKeyAuthHandler(_traceLogger);
            _routes = LoadRoutes();
            var url = Environment.GetEnvironmentVariable(UrlSetting);
            _listener.Prefixes.Add(string.IsNullOrEmpty(url) ? DefaultUrl : url);
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "HttpHandler" }.Start();
        }

        public void Shutdown()
        {
            _listener.Close();
        }

        public void Dispose()
        {
            Shutdown();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(state => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Request request = null;
            try
            {
                request = new Request(context);
                var segments = context.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                var method = context.Request.HttpMethod.ToUpperInvariant();
                var route = Match(method, segments) ?? (method == "HEAD" ? Match("GET", segments) : null);
                if (route == null)
                {
                    request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NotFound)));
                    return;
                }

                var pathValues = route.Segments.Zip(segments).Where(pair => IsTemplate(pair.First)).ToDictionary(pair => pair.First.Trim('{', '}'), pair => pair.Second);

                var apiKey = context.Request.Headers[ApiKeyHeader];
                var needsAuth = route.Operation.GetCustomAttribute<HttpAuthAttribute>() != null;
                request.AuthResult = apiKey != null || needsAuth ? _authHandler.Authenticate(apiKey) : null;
                if (request.AuthResult == null && needsAuth)
                {
                    request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                    return;
                }

                request.Data.Variables["REQUEST_METHOD"] = method;
                if (request.AuthResult != null)
                {
                    request.Data.Variables["USER_NAME"] = request.AuthResult.UserName;
                    request.Data.Variables["REMOTE_USER"] = request.AuthResult.UserId;
                }

                var arguments = Bind(route, request, pathValues, out var bindError);
                if (bindError != null)
                {
                    request.SendResponse(new HttpResponse(bindError));
                    return;
                }

                var result = route.Operation.Invoke(_target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                if (request.Answered)
                {
                    return;
                }

                if (result is HttpResponse response)
                {
                    request.SendResponse(response);
                    return;
                }

                var status = route.Operation.GetCustomAttribute<HttpResponseDataAttribute>()?.Status ?? HttpStatusCode.OK;
                var body = result == null ? null : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                request.SendResponse(new HttpResponse(status, body == null ? null : "application/json", null, body));
            }
            catch (Exception e)
            {
                _traceLogger.Error("HTTP {0} {1} failed: {2}", context.Request.HttpMethod, context.Request.RawUrl, e);
                if (request != null && !request.Answered)
                {
                    var error = (e as SkylineException)?.Error ?? new Error(SkylineErrorCodes.InternalServiceError);
                    request.SendResponse(new HttpResponse(error));
                }
                else
                {
                    context.Response.Abort();
                }
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is IOException)
                {
                }
            }
        }

        private Route Match(string method, string[] segments)
        {
            return _routes.FirstOrDefault(route => route.Method == method && route.Segments.Length == segments.Length
                && route.Segments.Zip(segments).All(pair => IsTemplate(pair.First) || pair.First == pair.Second));
        }

        private static bool IsTemplate(string segment)
        {
            return segment.StartsWith('{') && segment.EndsWith('}');
        }

        /// <summary>
        /// The arguments of the operation: the request, the JSON body for the [HttpRequestData]
        /// parameter, and path or query values by name as the routes file says; absent ones default.
        /// </summary>
        private static object[] Bind(Route route, Request request, Dictionary<string, string> pathValues, out Error error)
        {
            error = null;
            var parameters = route.Operation.GetParameters();
            var arguments = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var type = parameter.ParameterType;
                var defaultValue = parameter.HasDefaultValue ? parameter.DefaultValue : (type.IsValueType ? Activator.CreateInstance(type) : null);
                if (type == typeof(IHttpRequest))
                {
                    arguments[i] = request;
                }
                else if (parameter.GetCustomAttribute<HttpRequestDataAttribute>() != null)
                {
                    try
                    {
                        arguments[i] = request.Body.Length == 0 ? defaultValue : JsonConvert.DeserializeObject(Encoding.UTF8.GetString(request.Body), type);
                    }
                    catch (JsonException e)
                    {
                        error = new Error(InvalidRequestBody, e.Message);
                        return null;
                    }
                }
                else
                {
                    var source = route.Sources.GetValueOrDefault(parameter.Name);
                    var value = source == "path" ? pathValues.GetValueOrDefault(parameter.Name) : source == "query" ? request.Query[parameter.Name] : null;
                    try
                    {
                        arguments[i] = value == null ? defaultValue : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
                    }
                    catch (Exception e) when (e is FormatException || e is ArgumentException || e is NotSupportedException)
                    {
                        error = new Error(WebServicesErrorCodes.InvalidValueForQueryParameter, parameter.Name);
                        return null;
                    }
                }
            }

            return arguments;
        }

        private static List<Route> LoadRoutes()
        {
            var deserializer = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();
            var document = deserializer.Deserialize<OpenApiDocument>(File.ReadAllText(FindRoutesFile()));
            var routes = new List<Route>();
            foreach (var path in document.Paths)
            {
                foreach (var operation in path.Value)
                {
                    var method = typeof(TService).GetMethod(operation.Value.OperationId)
                        ?? throw new InvalidOperationException($"{typeof(TService).Name} has no operation {operation.Value.OperationId}.");
                    var sources = (operation.Value.Parameters ?? new List<OpenApiParameter>()).ToDictionary(p => p.Name, p => p.In);
                    routes.Add(new Route(operation.Key.ToUpperInvariant(), path.Key.Split('/', StringSplitOptions.RemoveEmptyEntries), method, sources));
                }
            }

            // Literal segments win over templates at the first place where two routes differ.
            return routes.OrderBy(r => string.Concat(r.Segments.Select(s => IsTemplate(s) ? '1' : '0')), StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The .openapi.yaml file in the folder of TService's namespace below its assembly, e.g.
        /// Http/V1 for NationalInstruments.Skyline.FileIngestion.Http.V1.
        /// </summary>
        private static string FindRoutesFile()
        {
            var assembly = typeof(TService).Assembly;
            var prefix = assembly.GetName().Name + ".";
            var ns = typeof(TService).Namespace ?? string.Empty;
            var folder = ns.StartsWith(prefix, StringComparison.Ordinal) ? ns.Substring(prefix.Length).Replace('.', Path.DirectorySeparatorChar) : string.Empty;
            var directory = Path.Combine(Path.GetDirectoryName(assembly.Location), folder);
            var files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.openapi.yaml") : Array.Empty<string>();
            if (files.Length != 1)
            {
                throw new FileNotFoundException($"Expected one .openapi.yaml file in {directory}.");
            }

            return files[0];
        }

        /// <summary>
        /// An operation at a method and path; Sources says where each parameter comes from ("path",
        /// "query"), by name.
        /// </summary>
        private sealed record Route(string Method, string[] Segments, MethodInfo Operation, Dictionary<string, string> Sources);

        /// <summary>
        /// A request as the operation sees it; answered once, by SendResponse or StreamResponse.
        /// </summary>
        private sealed class Request : IHttpRequest
        {
            private readonly HttpListenerResponse _response;
            private readonly bool _isHead;

            public Request(HttpListenerContext context)
            {
                _response = context.Response;
                _isHead = context.Request.HttpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
                Query = context.Request.QueryString;
                using (var buffer = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(buffer);
                    Body = buffer.ToArray();
                }

                var contentType = context.Request.ContentType ?? string.Empty;
                if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
                {
                    RequestDataType = RequestDataType.MultiPart;
                    RequestDataParts = ParseMultipart(Body, contentType);
                }
                else
                {
                    RequestDataType = Body.Length > 0 ? RequestDataType.Json : RequestDataType.None;
                    RequestDataParts = new List<HttpRequestPart>();
                }
            }

            public AuthResult AuthResult { get; set; }

            public HttpRequestData Data { get; } = new HttpRequestData();

            public RequestDataType RequestDataType { get; }

            public IEnumerable<HttpRequestPart> RequestDataParts { get; }

            public byte[] Body { get; }

            public NameValueCollection Query { get; }

            public bool Answered { get; private set; }

            public void SendResponse(HttpResponse response)
            {
                using (var output = StreamResponse(response.Status, response.ContentType, response.Headers, response.Body.Length))
                {
                    output.Write(response.Body, 0, response.Body.Length);
                }
            }

            public Stream StreamResponse(HttpStatusCode status, string contentType, Dictionary<string, string> headers)
            {
                return StreamResponse(status, contentType, headers, -1);
            }

            private Stream StreamResponse(HttpStatusCode status, string contentType, Dictionary<string, string> headers, long length)
            {
                if (Answered)
                {
                    throw new InvalidOperationException("The request has already been answered.");
                }

                Answered = true;
                _response.StatusCode = (int)status;
                foreach (var header in headers ?? new Dictionary<string, string>())
                {
                    if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        _response.ContentLength64 = long.Parse(header.Value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        _response.AddHeader(header.Key, header.Value);
                    }
                }

                if (contentType != null)
                {
                    _response.ContentType = contentType;
                }

                // A HEAD answer keeps a Content-Length it is given, though it sends no body.
                var lengthGiven = headers != null && headers.Keys.Any(k => k.Equals("Content-Length", StringComparison.OrdinalIgnoreCase));
                if (length >= 0 && !(lengthGiven && _isHead))
                {
                    _response.ContentLength64 = length;
                }
                else if (length < 0 && !lengthGiven && !_isHead)
                {
                    _response.SendChunked = true;
                }

                return _isHead ? Stream.Null : _response.OutputStream;
            }

            /// <summary>
            /// The parts of a multipart/form-data body: each with its field name, client file name and
            /// content.
            /// </summary>
            private static List<HttpRequestPart> ParseMultipart(byte[] body, string contentType)
            {
                var parts = new List<HttpRequestPart>();
                var boundary = MediaTypeHeaderValue.TryParse(contentType, out var mediaType)
                    ? mediaType.Parameters.FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"')
                    : null;
                if (string.IsNullOrEmpty(boundary))
                {
                    return parts;
                }

                // Every delimiter, the first included, is read as CRLF "--" boundary.
                var data = Encoding.ASCII.GetBytes("\r\n").Concat(body).ToArray();
                var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
                var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
                var position = data.AsSpan().IndexOf(delimiter);
                while (position >= 0)
                {
                    var start = position + delimiter.Length;
                    var next = data.AsSpan(start).IndexOf(delimiter);
                    if (next < 0)
                    {
                        break;
                    }

                    next += start;
                    var headersLength = data.AsSpan(start, next - start).IndexOf(headerEnd);
                    if (headersLength >= 0)
                    {
                        var headerLines = Encoding.UTF8.GetString(data, start, headersLength).Split("\r\n");
                        var disposition = headerLines
                            .Where(line => line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                            .Select(line => ContentDispositionHeaderValue.TryParse(line.Substring(line.IndexOf(':') + 1).Trim(), out var value) ? value : null)
                            .FirstOrDefault();
                        var content = data.AsSpan(start + headersLength + headerEnd.Length, next - start - headersLength - headerEnd.Length).ToArray();
                        var metadata = new HttpRequestPartMetadata
                        {
                            FieldName = disposition?.Name?.Trim('"'),
                            ClientFileName = disposition?.FileNameStar ?? disposition?.FileName?.Trim('"'),
                            Size = content.Length
                        };
                        parts.Add(new HttpRequestPart(metadata, content));
                    }

                    position = next;
                }

                return parts;
            }
        }

        internal class OpenApiDocument
        {
            public Dictionary<string, Dictionary<string, OpenApiOperation>> Paths { get; set; }
        }

        internal class OpenApiOperation
        {
            public string OperationId { get; set; }

            public List<OpenApiParameter> Parameters { get; set; }
        }

        internal class OpenApiParameter
        {
            public string Name { get; set; }

            public string In { get; set; }
        }
    }
}
