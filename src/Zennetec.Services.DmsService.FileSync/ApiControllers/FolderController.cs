/*
 * Maps each IFolderController method onto a relative URL under api/folders/ through the
 * ControllerBase helpers, which turn every failed call into null or false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Application;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers
{
    /// <summary>
    /// Requests to the folder endpoints.
    /// </summary>
    public class FolderController : ControllerBase, IFolderController
    {
        private const string FolderApiPrefix = "api/folders/";

        public FolderController(AuthenticationService authService, HttpClient httpClient) : base(authService, httpClient) { }

        public Task<IEnumerable<FolderDto>> GetSubfolders(Guid? folderId = null, Guid? projectId = null, CancellationToken token = default)
        {
            // A null id is interpolated as empty text, so with no ids the URL is
            // subfolders?folderId=&projectId=. That is the form the interface describes as asking
            // for the organization folders.
            return GetRequest<IEnumerable<FolderDto>>(FolderApiPrefix + $"subfolders?folderId={folderId}&projectId={projectId}", token);
        }

        public Task<FolderDto> GetFolder(Guid folderId, bool includeDeleted = false)
        {
            // The flag is written as True or False. This call takes no cancellation token.
            return GetRequest<FolderDto>(FolderApiPrefix + $"{folderId}?includeDeleted={includeDeleted}");
        }

        public Task<bool> CreateFolder(Guid folderId, string name, Guid? parentFolderId, Guid? projectId, CancellationToken token = default)
        {
            // The new folder's id is chosen by the caller and sent with the name, parent and
            // project as JSON.
            return PostRequest(FolderApiPrefix, new { FolderId = folderId, Name = name, ParentFolderId = parentFolderId, ProjectId = projectId }, token);
        }

        public Task<bool> DeleteFolder(Guid folderId)
        {
            return DeleteRequest(FolderApiPrefix + folderId);
        }
    }
}
