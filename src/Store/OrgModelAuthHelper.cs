using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    /// <summary>
    /// Authorization checks for files and workspaces; each file maps to a resource id of its "Name"
    /// property and workspace.
    /// </summary>
    public class OrgModelAuthHelper : IAuthHelper
    {
        /// <summary>
        /// Returns true if there is just 1 query:file statement that allows all access to all resources, false otherwise
        /// </summary>
        /// <param name="authResult">the current user's authorization policies</param>
        /// <param name="resourceIds">resource ids the current user is allowed access to if not allowed to query all files</param>
        /// <returns>true if user is allowed to access all resources, false if resource ids need to be evaluated</returns>
        public bool IsFileQueryAllowed(AuthResult authResult, out IEnumerable<ResourceId> resourceIds)
        {
            resourceIds = PolicyEvaluator.GetResourcePattern("file:Query", authResult.Policies);
            // Returns true whenever the evaluator yields any resource pattern, and resourceIds
            // always holds that same sequence for the caller to filter on.
            return resourceIds.Any();
        }

        /// <summary>
        /// Returns true if the current user is allowed to delete all files, false otherwise
        /// </summary>
        /// <param name="files">the files the user wants to delete</param>
        /// <param name="authResult">the current user's authorization policies</param>
        /// <returns></returns>
        public bool IsFileDeleteAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            var resourceIds = GetResourceIds(files);
            // A null authResult passes null policies to the evaluator instead of throwing here;
            // the same holds for the other file checks.
            return PolicyEvaluator.IsAllowed(resourceIds, "file:Delete", authResult?.Policies);
        }

        /// <summary>
        /// Returns true if the current user is allowed to download all files, false otherwise
        /// </summary>
        /// <param name="files">the files the user wants to download</param>
        /// <param name="authResult">the current user's authorization policies</param>
        /// <returns></returns>
        public bool IsFileDownloadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            var resourceIds = GetResourceIds(files);
            return PolicyEvaluator.IsAllowed(resourceIds, "file:Download", authResult?.Policies);
        }

        /// <summary>
        /// Returns true if the current user is allowed to update all files, false otherwise
        /// </summary>
        /// <param name="files">the files the user wants to update</param>
        /// <param name="authResult">the current user's authorization policies</param>
        /// <returns></returns>
        public bool IsFileUpdateAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            var resourceIds = GetResourceIds(files);
            return PolicyEvaluator.IsAllowed(resourceIds, "file:Update", authResult?.Policies);
        }

        /// <summary>
        /// Returns true if the current user is allowed to upload all files, false otherwise
        /// </summary>
        /// <param name="files">the files the user wants to upload</param>
        /// <param name="authResult">the current user's authorization policies</param>
        /// <returns></returns>
        public bool IsFileUploadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            var resourceIds = GetResourceIds(files);
            return PolicyEvaluator.IsAllowed(resourceIds, "file:Upload", authResult?.Policies);
        }

        /// <inheritdoc />
        public bool IsFilePathsReadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            var resourceIds = GetResourceIds(files);
            return PolicyEvaluator.IsAllowed(resourceIds, "file-paths:Read", authResult?.Policies);
        }

        /// <summary>
        /// Determine whether the given workspace is valid
        /// </summary>
        /// <param name="workspace">the workspace id to evaluate</param>
        /// <param name="authResult">the auth result</param>
        /// <param name="error">if false (i.e. workspace invalid), gets an error</param>
        /// <returns>true if valid, false otherwise</returns>
        public bool ValidWorkspace(string workspace, AuthResult authResult, out Error error)
        {
            // A null or empty workspace is reported as Unauthorized, not as an unknown workspace,
            // and is rejected before authResult is touched.
            if (string.IsNullOrEmpty(workspace))
            {
                error = new Error(WebServicesErrorCodes.Unauthorized);
                return false;
            }

            // From here on authResult must be non-null; a workspace absent from the user's auth
            // result is treated as unknown.
            if (authResult.GetWorkspace(workspace) == null)
            {
                error = new Error(SkylineErrorCodes.UnknownWorkspace, workspace);
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Gets the name of the workspace from the id
        /// </summary>
        /// <param name="workspaceId">the workspace id</param>
        /// <param name="authResult">the auth result</param>
        /// <returns></returns>
        public string GetWorkspaceName(string workspaceId, AuthResult authResult)
        {
            // Precondition: the workspace must exist in authResult (for example, already passed
            // ValidWorkspace), otherwise GetWorkspace returns null and reading Name throws.
            return authResult.GetWorkspace(workspaceId).Name;
        }

        /// <summary>
        /// Determine whether a workspace is archived based on whether Auth thinks of it as 'disabled'
        /// </summary>
        /// <param name="workspaceId">the workspace id for which to check archived</param>
        /// <param name="authResult">the current user's auth result</param>
        /// <returns></returns>
        public bool IsWorkspaceArchived(string workspaceId, AuthResult authResult)
        {
            var workspace = authResult.GetWorkspace(workspaceId);
            // A workspace missing from the auth result counts as not archived; only a known
            // workspace with Enabled false is archived.
            return (workspace != null && !workspace.Enabled);
        }

        private IEnumerable<ResourceId> GetResourceIds(IEnumerable<FileIngestionMetadataModel> files)
        {
            // Select is deferred, so the ids are built only when PolicyEvaluator enumerates them,
            // and a null files sequence throws at this call.
            return files.Select(GetResourceId);
        }

        private ResourceId GetResourceId(FileIngestionMetadataModel file)
        {
            // A file with no "Name" property still produces a resource id, made of an empty name
            // and the file's workspace, and is checked like any other.
            return new ResourceId(GetFileName(file.Properties), file.Workspace);
        }

        private string GetFileName(Dictionary<string, string> properties)
        {
            var result = string.Empty;
            // When the key is missing, TryGetValue overwrites result with null, so the
            // empty-string default only survives when properties itself is null; the fallback on
            // the next line covers the missing-key case.
            properties?.TryGetValue(FileIngestionService.FileNameProperty, out result);
            // A missing or null name always yields an empty string, never null, so ResourceId is
            // never built with a null name.
            return result ?? string.Empty;
        }
    }
}
