using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    /// <summary>
    /// Interface for an Auth Helper responsible for determining whether an action should be allowed 
    /// given an auth result.
    /// </summary>
    public interface IAuthHelper
    {
        /// <summary>
        /// Checks if the given <see cref="AuthResult"/> allows querying files. The list
        /// of resource IDs will be populated for as many resources that are allowed.
        /// This works by checking if the workspace view permission is listed as highest
        /// permission; all access rights are by default filter by workspaces. If the
        /// highest is global, all workspaces are allowed, but if not it is not so files
        /// within that workspace might be allowed.
        /// </summary>
        /// <param name="authResult">The <see cref="AuthResult"/> which has the user/entity and service ID for a Query operation</param>
        /// <param name="resourceIds">The list of resource IDs that this user/entity is allowed to access file from</param>
        /// <returns>True if any resources within any workspace can be accessed, false otherwise</returns>
        bool IsFileQueryAllowed(AuthResult authResult, out IEnumerable<ResourceId> resourceIds);

        /// <summary>
        /// From a list of files, gets the distinct list of workspaces within in and
        /// checks if user/entity from auth (if any) has permissions to delete the file(s)
        /// in those workspace(s).
        /// </summary>
        /// <param name="files">Collection of file Ids that need to be validated</param>
        /// <param name="authResult">Authorization information for the user/entity if any.</param>
        /// <returns>Returns true if the files can be deleted (as far as auth permissions are concerned), otherwise false.</returns>
        bool IsFileDeleteAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult);

        /// <summary>
        /// From a list of files, gets the distinct list of workspaces within in and
        /// checks if user/entity from auth (if any) has permissions to update the metadata of the file(s)
        /// in those workspace(s).
        /// </summary>
        /// <param name="files">Collection of files that need to be validated</param>
        /// <param name="authResult">Authorization information for the user/entity if any.</param>
        /// <returns>
        /// Returns true if the files can be have their metadata updated (as far as auth permissions are concerned), otherwise false.
        /// </returns>
        bool IsFileUpdateAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult);

        /// <summary>
        /// From a list of files, gets the distinct list of workspaces within in and checks if user/entity
        /// from auth (if any) has permissions to upload to those workspace(s).
        /// </summary>
        /// <param name="files">Collection of files that need to be validated</param>
        /// <param name="authResult">Authorization information for the user/entity if any.</param>
        /// <returns>Returns true if the files can be uploaded (as far as auth permissions are concerned), otherwise false.</returns>
        bool IsFileUploadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult);

        /// <summary>
        /// From a list of files, gets the distinct list of workspaces within in and
        /// checks if user/entity from auth (if any) has permissions to download
        /// the file(s) in those workspace(s).
        /// </summary>
        /// <param name="files">Collection of file Ids that need to be validated</param>
        /// <param name="authResult">Authorization information for the user/entity if any.</param>
        /// <returns>Returns true if the files can be downloaded (as far as auth permissions are concerned), otherwise false.</returns>
        bool IsFileDownloadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult);

        /// <summary>
        /// From a list of files, checks if user/entity from auth (if any) has permissions to download
        /// the file.
        /// </summary>
        /// <param name="files">Collection of file Ids that need to be validated</param>
        /// <param name="authResult">Authorization information for the user/entity if any.</param>
        /// <returns>Returns true if the file paths can be obtained (as far as auth permissions are concerned), otherwise false.</returns>
        bool IsFilePathsReadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult);

        /// <summary>
        /// Using the authResult determine if the files can be uploaded to the provided workspace
        /// </summary>
        /// <param name="workspace">The workspace we are uploading a file to.</param>
        /// <param name="authResult">The auth result for this service client.</param>
        /// <param name="error">The error to be returned in the response for the request.</param>
        /// <returns>True if files can be uploaded to the given workspace, false otherwise.</returns>
        [SuppressMessage("Naming", 
            "CA1716:Identifiers should not match keywords",
            Justification="Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        bool ValidWorkspace(string workspace, AuthResult authResult, out Error error);

        /// <summary>
        /// Given a workspace ID returns workspace name if possible
        /// </summary>
        /// <param name="workspaceId">Workspace Id to get name of.</param>
        /// <param name="authResult">The auth result for this service client.</param>
        /// <returns>The name of the workspace or the id if the workspace is not found.</returns>
        string GetWorkspaceName(string workspaceId, AuthResult authResult);

        /// <summary>
        /// Checks if the given workspace ID points to an archived workspace
        /// </summary>
        /// <param name="workspaceId">Workspace Id to check if archived.</param>
        /// <param name="authResult">The auth result for this service client.</param>
        /// <returns>True if the workspace is archived, false if it is not or we failed to retrieve any information.</returns>
        bool IsWorkspaceArchived(string workspaceId, AuthResult authResult);
    }
}
