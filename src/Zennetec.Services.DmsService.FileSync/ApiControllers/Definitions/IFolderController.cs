using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions
{
    /// <summary>
    /// Contract for reading and changing DMS folders; a failed call returns null or false.
    /// </summary>
    public interface IFolderController
    {
        /// <summary>
        /// Subfolders of a folder, the top-level folders of a project, or with no ids the organization folders
        /// </summary>
        Task<IEnumerable<FolderDto>> GetSubfolders(Guid? folderId = null, Guid? projectId = null, CancellationToken token = default);

        /// <summary>
        /// One folder; a deleted one only when includeDeleted is set
        /// </summary>
        Task<FolderDto> GetFolder(Guid folderId, bool includeDeleted = false);

        Task<bool> CreateFolder(Guid folderId, string name, Guid? parentFolderId, Guid? projectId, CancellationToken token = default);

        Task<bool> DeleteFolder(Guid folderId);
    }
}
