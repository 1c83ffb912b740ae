// Stand-in for the framework's sign-in service and policy evaluation: API keys, users, policies
// and workspaces come from a settings file of this stand-in (ApiKeys.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using MongoDB.Driver;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    public class Workspace
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Allows the actions on the resources in the workspace; each may hold the wildcard '*'.
    /// </summary>
    public class Statement
    {
        public List<string> Actions { get; set; } = new List<string>();

        public List<string> Resources { get; set; } = new List<string>();

        public string Workspace { get; set; }
    }

    public class Policy
    {
        public List<Statement> Statements { get; set; } = new List<Statement>();
    }

    /// <summary>
    /// Who the caller is and what the caller may do.
    /// </summary>
    public class AuthResult
    {
        public string UserId { get; set; }

        public string UserName { get; set; }

        public List<Policy> Policies { get; set; } = new List<Policy>();

        public List<Workspace> Workspaces { get; set; } = new List<Workspace>();

        public Workspace DefaultWorkspace { get; set; }

        public Workspace GetWorkspace(string workspaceId)
        {
            return Workspaces?.FirstOrDefault(workspace => workspace.Id == workspaceId);
        }
    }

    /// <summary>
    /// The users and workspaces the sign-in stand-in knows, read from the file named by the setting
    /// SKYLINE_API_KEYS_FILE (default: ApiKeys.json beside this assembly).
    /// </summary>
    internal class ApiKeyStore
    {
        public const string FileSetting = "SKYLINE_API_KEYS_FILE";

        public string GlobalDefaultWorkspace { get; set; }

        public List<Workspace> Workspaces { get; set; } = new List<Workspace>();

        public List<User> Users { get; set; } = new List<User>();

        private static readonly Lazy<ApiKeyStore> Loaded = new Lazy<ApiKeyStore>(Read);

        /// <summary>
        /// The users and workspaces, read once per process.
        /// </summary>
        public static ApiKeyStore Load()
        {
            return Loaded.Value;
        }

        private static ApiKeyStore Read()
        {
            var path = Environment.GetEnvironmentVariable(FileSetting);
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, "ApiKeys.json");
            }

            return JsonConvert.DeserializeObject<ApiKeyStore>(File.ReadAllText(path));
        }

        /// <summary>
        /// The auth result of the key's user; null for no or an unknown key.
        /// </summary>
        public AuthResult Authenticate(string apiKey)
        {
            var user = Users.FirstOrDefault(u => !string.IsNullOrEmpty(apiKey) && u.ApiKey == apiKey);
            if (user == null)
            {
                return null;
            }

            var workspaces = Workspaces.Where(w => user.Workspaces.Contains(w.Id)).ToList();
            return new AuthResult
            {
                UserId = user.UserId,
                UserName = user.UserName,
                Policies = user.Policies,
                Workspaces = workspaces,
                DefaultWorkspace = workspaces.FirstOrDefault(w => w.Id == user.DefaultWorkspace)
            };
        }

        internal class User
        {
            public string ApiKey { get; set; }

            public string UserId { get; set; }

            public string UserName { get; set; }

            public List<string> Workspaces { get; set; } = new List<string>();

            public string DefaultWorkspace { get; set; }

            public List<Policy> Policies { get; set; } = new List<Policy>();
        }
    }

    public interface IAuthHandler
    {
        /// <summary>
        /// The caller's auth result; null refuses the message as Unauthorized.
        /// </summary>
        AuthResult Authenticate(string apiKey);
    }

    /// <summary>
    /// Authenticates bus messages and HTTP requests by their API key.
    /// </summary>
    public class ApiKeyAuthHandler : IAuthHandler
    {
        private readonly ITraceLogger _traceLogger;

        public ApiKeyAuthHandler(ITraceLogger traceLoggerProvider)
        {
            _traceLogger = traceLoggerProvider;
        }

        public AuthResult Authenticate(string apiKey)
        {
            var authResult = ApiKeyStore.Load().Authenticate(apiKey);
            if (authResult == null)
            {
                _traceLogger?.Error("Refused a caller with no or an unknown API key.");
            }

            return authResult;
        }
    }

    public interface IUserServicesFacade
    {
        Workspace GetGlobalDefaultWorkspace(string apiKey);
    }

    public interface IUserServicesFacadeFactory
    {
        IUserServicesFacade CreateWithLongWaitAndRetryPolicy();
    }

    public class UserServicesFacadeFactory : IUserServicesFacadeFactory
    {
        private readonly ITraceLogger _traceLogger;

        public UserServicesFacadeFactory(ITraceLogger traceLogger)
        {
            _traceLogger = traceLogger;
        }

        public IUserServicesFacade CreateWithLongWaitAndRetryPolicy()
        {
            return new UserServicesFacade(_traceLogger);
        }

        private class UserServicesFacade : IUserServicesFacade
        {
            private readonly ITraceLogger _traceLogger;

            public UserServicesFacade(ITraceLogger traceLogger)
            {
                _traceLogger = traceLogger;
            }

            /// <summary>
            /// The global default workspace, asked for with the given key; null when the key is refused.
            /// </summary>
            public Workspace GetGlobalDefaultWorkspace(string apiKey)
            {
                var store = ApiKeyStore.Load();
                if (store.Authenticate(apiKey) == null)
                {
                    _traceLogger?.Error("The user services refused the API key.");
                    return null;
                }

                return store.Workspaces.FirstOrDefault(w => w.Id == store.GlobalDefaultWorkspace);
            }
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Auth
{
    /// <summary>
    /// A resource by name and workspace; either may be the wildcard '*'.
    /// </summary>
    public class ResourceId
    {
        public ResourceId(string name, string workspace)
        {
            Name = name;
            Workspace = workspace;
        }

        public string Name { get; }

        public string Workspace { get; }
    }

    /// <summary>
    /// Evaluates policies: an action is allowed on a resource when one statement names the action,
    /// a resource pattern matching the resource's name, and its workspace.
    /// </summary>
    public static class PolicyEvaluator
    {
        public static bool HasAction(string action, IEnumerable<Policy> policies)
        {
            return Statements(policies).Any(statement => MatchesAction(statement, action));
        }

        public static bool IsAllowed(IEnumerable<ResourceId> resourceIds, string action, IEnumerable<Policy> policies)
        {
            if (policies == null)
            {
                return false;
            }

            var statements = Statements(policies).Where(statement => MatchesAction(statement, action)).ToList();
            return resourceIds.All(resourceId => statements.Any(statement =>
                WildcardMatch(statement.Workspace, resourceId.Workspace) &&
                statement.Resources.Any(resource => WildcardMatch(resource, resourceId.Name))));
        }

        /// <summary>
        /// The resource patterns, with their workspaces, on which the action is allowed.
        /// </summary>
        public static IEnumerable<ResourceId> GetResourcePattern(string action, IEnumerable<Policy> policies)
        {
            return Statements(policies)
                .Where(statement => MatchesAction(statement, action))
                .SelectMany(statement => statement.Resources.Select(resource => new ResourceId(resource, statement.Workspace)))
                .ToList();
        }

        /// <summary>
        /// Whether the pattern, in which '*' stands for any run of characters, matches the value.
        /// </summary>
        internal static bool WildcardMatch(string pattern, string value, bool ignoreCase = false)
        {
            if (pattern == null || value == null)
            {
                return false;
            }

            return Regex.IsMatch(value, WildcardRegex(pattern), ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        internal static string WildcardRegex(string pattern)
        {
            return "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$";
        }

        private static IEnumerable<Statement> Statements(IEnumerable<Policy> policies)
        {
            return (policies ?? Enumerable.Empty<Policy>()).SelectMany(policy => policy.Statements ?? new List<Statement>());
        }

        private static bool MatchesAction(Statement statement, string action)
        {
            return statement.Actions != null && statement.Actions.Any(pattern => WildcardMatch(pattern, action, ignoreCase: true));
        }
    }

    public static class FilterDefinitionBuilderExtensions
    {
        /// <summary>
        /// Matches documents allowed by any of the resource ids: name pattern and workspace, '*' matching all.
        /// </summary>
        public static FilterDefinition<T> AuthQuery<T>(this FilterDefinitionBuilder<T> filter, IEnumerable<ResourceId> resourceIds,
            Expression<Func<T, string>> nameField, Expression<Func<T, string>> workspaceField)
        {
            var alternatives = resourceIds.Select(resourceId =>
            {
                var conditions = new List<FilterDefinition<T>>();
                if (resourceId.Name != "*")
                {
                    var namePattern = PolicyEvaluator.WildcardRegex(resourceId.Name ?? string.Empty);
                    conditions.Add(filter.Regex(new ExpressionFieldDefinition<T>(nameField), new MongoDB.Bson.BsonRegularExpression(namePattern)));
                }

                if (resourceId.Workspace != "*")
                {
                    conditions.Add(filter.Eq(workspaceField, resourceId.Workspace));
                }

                return conditions.Count == 0 ? filter.Empty : filter.And(conditions);
            });
            return filter.Or(alternatives);
        }
    }
}
