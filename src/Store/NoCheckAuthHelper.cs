/*
 * Implements IAuthHelper so that every check passes. Each permission method returns true without
 * looking at the files or the AuthResult. A query is allowed with a single resource id, workspace
 * validation succeeds with a null error, every workspace name is "Default", and no workspace
 * counts as archived.
 */
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    internal class NoCheckAuthHelper : IAuthHelper
    {
        public bool IsFileQueryAllowed(AuthResult authResult, out IEnumerable<ResourceId> resourceIds)
        {
            // Returns one ResourceId built from two "*" strings, whatever the caller's policies
            // are.
            resourceIds = new ResourceId[] { new ResourceId("*", "*") };
            return true;
        }

        public bool IsFileDeleteAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            return true;
        }

        public bool IsFileDownloadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            return true;
        }

        public bool IsFileUpdateAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            return true;
        }

        public bool IsFileUploadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            return true;
        }

        public bool IsFilePathsReadAllowed(IEnumerable<FileIngestionMetadataModel> files, AuthResult authResult)
        {
            return true;
        }

        public bool ValidWorkspace(string workspace, AuthResult authResult, out Error error)
        {
            // The out error must be assigned before returning, so it is set to null to go with the
            // true result.
            error = null;
            return true;
        }

        public string GetWorkspaceName(string workspaceId, AuthResult authResult)
        {
            // Returns "Default" for any workspaceId, including null or empty.
            return "Default";
        }

        public bool IsWorkspaceArchived(string workspaceId, AuthResult authResult)
        {
            return false;
        }
    }
}
