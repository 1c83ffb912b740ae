// Stand-in for the framework's error types (error codes, errors, result tuples, HTTP errors).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// A registered error: category, name, message template, HTTP status and number.
    /// </summary>
    public sealed class ErrorCode
    {
        private static readonly Dictionary<string, ErrorCode> Registry = new Dictionary<string, ErrorCode>();

        private ErrorCode(string category, string name, string messageTemplate, HttpStatusCode httpStatus, int code)
        {
            Category = category;
            Name = name;
            MessageTemplate = messageTemplate;
            HttpStatus = httpStatus;
            Code = code;
        }

        public string Category { get; }

        public string Name { get; }

        /// <summary>
        /// The name errors carry on the wire, e.g. "FileIngestion.IdNotFound".
        /// </summary>
        public string FullName => Category + "." + Name;

        public string MessageTemplate { get; }

        public HttpStatusCode HttpStatus { get; }

        public int Code { get; }

        public static ErrorCode Register(string category, string name, string messageTemplate, HttpStatusCode httpStatus, int code)
        {
            var errorCode = new ErrorCode(category, name, messageTemplate, httpStatus, code);
            lock (Registry)
            {
                Registry[errorCode.FullName] = errorCode;
            }

            return errorCode;
        }

        /// <summary>
        /// Finds a registered code by its full name; null when unknown.
        /// </summary>
        public static ErrorCode Lookup(string name)
        {
            lock (Registry)
            {
                return name != null && Registry.TryGetValue(name, out var errorCode) ? errorCode : null;
            }
        }
    }

    /// <summary>
    /// An error code with the arguments of its message.
    /// </summary>
    public class Error
    {
        public Error(ErrorCode code, params string[] args)
        {
            Code = code;
            Args = args ?? Array.Empty<string>();
        }

        [JsonConstructor]
        private Error(string name, string[] args)
            : this(ErrorCode.Lookup(name), args)
        {
        }

        [JsonIgnore]
        public ErrorCode Code { get; }

        [JsonProperty("name")]
        public string Name => Code?.FullName;

        [JsonProperty("code")]
        public int Number => Code?.Code ?? 0;

        [JsonProperty("message")]
        public string Message => FormatMessage(Code?.MessageTemplate, Args);

        [JsonProperty("args")]
        public string[] Args { get; }

        public override string ToString()
        {
            return $"{Name} ({Number}): {Message}";
        }

        /// <summary>
        /// Fills {n} placeholders with the arguments; a placeholder without an argument stays as it is.
        /// </summary>
        internal static string FormatMessage(string template, IList<string> args)
        {
            if (template == null)
            {
                return null;
            }

            return Regex.Replace(template, @"\{(\d+)\}", match =>
            {
                var index = int.Parse(match.Groups[1].Value);
                return args != null && index < args.Count ? args[index] : match.Value;
            });
        }
    }

    /// <summary>
    /// A result or the error that prevented it.
    /// </summary>
    public class ResultTuple<T>
    {
        public ResultTuple(T result)
        {
            Result = result;
        }

        public ResultTuple(Error error)
        {
            Error = error;
        }

        public T Result { get; }

        public Error Error { get; }

        public bool HasError => Error != null;
    }

    public class SkylineException : Exception
    {
        public SkylineException(string message)
            : base(message)
        {
        }

        public SkylineException(string message, ErrorCode errorCode)
            : base(message)
        {
            Error = new Error(errorCode, message);
        }

        public SkylineException(Error error, Exception innerException = null)
            : base(error.Message, innerException)
        {
            Error = error;
        }

        public Error Error { get; }
    }
}

namespace NationalInstruments.Skyline.MessageBus.Errors
{
    /// <summary>
    /// The framework's own error codes.
    /// </summary>
    public static class SkylineErrorCodes
    {
        public static readonly ErrorCode InternalServiceError =
            ErrorCode.Register("Skyline", "InternalServiceError", "An internal service error occurred.", HttpStatusCode.InternalServerError, -251001);

        public static readonly ErrorCode OneOrMoreErrorsOccurred =
            ErrorCode.Register("Skyline", "OneOrMoreErrorsOccurred", "One or more errors occurred. See the contained list for details of each error.", HttpStatusCode.OK, -251041);

        public static readonly ErrorCode UnknownWorkspace =
            ErrorCode.Register("Skyline", "UnknownWorkspace", "The workspace '{0}' does not exist.", HttpStatusCode.NotFound, -251042);

        public static readonly ErrorCode WorkspaceDisabled =
            ErrorCode.Register("Skyline", "WorkspaceDisabled", "The workspace '{0}' is disabled.", HttpStatusCode.Conflict, -251043);
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// Error codes of the web-service layer.
    /// </summary>
    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode Unauthorized =
            ErrorCode.Register("Skyline", "Unauthorized", "Unauthorized.", HttpStatusCode.Unauthorized, -251040);

        public static readonly ErrorCode NotFound =
            ErrorCode.Register("Skyline", "NotFound", "The requested resource was not found.", HttpStatusCode.NotFound, -251044);

        public static readonly ErrorCode InvalidValueForQueryParameter =
            ErrorCode.Register("Skyline", "InvalidValueForQueryParameter", "Invalid value for the query parameter '{0}'.", HttpStatusCode.BadRequest, -251045);

        public static readonly ErrorCode MustSelectAFileForUpload =
            ErrorCode.Register("Skyline", "MustSelectAFileForUpload", "A file must be selected for upload.", HttpStatusCode.BadRequest, -251046);
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices
{
    /// <summary>
    /// An error as HTTP bodies carry it, with the errors of single resources inside.
    /// </summary>
    public class HttpError
    {
        public HttpError(Error error)
            : this(error, null, null)
        {
        }

        private HttpError(Error error, string resourceType, string resourceId)
        {
            Name = error.Name;
            Code = error.Number;
            Message = error.Message;
            Args = error.Args.ToList();
            ResourceType = resourceType;
            ResourceId = resourceId;
            InnerErrors = new List<HttpError>();
        }

        [JsonConstructor]
        private HttpError()
        {
            InnerErrors = new List<HttpError>();
        }

        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("code")]
        public int Code { get; private set; }

        [JsonProperty("message")]
        public string Message { get; private set; }

        [JsonProperty("args")]
        public IEnumerable<string> Args { get; private set; }

        [JsonProperty("resourceType", NullValueHandling = NullValueHandling.Ignore)]
        public string ResourceType { get; private set; }

        [JsonProperty("resourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string ResourceId { get; private set; }

        [JsonProperty("innerErrors")]
        public List<HttpError> InnerErrors { get; private set; }

        public void AddInnerError(Error error, string resourceType, string resourceId)
        {
            InnerErrors.Add(new HttpError(error, resourceType, resourceId));
        }
    }
}
