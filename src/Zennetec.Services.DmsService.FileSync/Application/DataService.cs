/*
 * Loads folder data for the tree by delegating the remote calls to the project and folder
 * controllers. GetProjects converts projects into folder DTOs and passes the folder controller to
 * the conversion helper. GetFolders returns the subfolders of a folder or project.
 */
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Helpers;
using Zennetec.Services.DmsService.FileSync.Repository;
using Zennetec.Services.DmsService.FileSync.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zennetec.Services.DmsService.FileSync.Application
{
    public class DataService
    {
        private readonly IProjectController _projectController;
        private readonly IFolderController _folderController;

        public DataService(IProjectController projectController, IFolderController folderController)
        {
            _projectController = projectController;
            _folderController = folderController;
        }

        public async Task<IEnumerable<FolderDto>> GetProjects()
        {
            var projects = await _projectController.GetProjects();

            // When no project list comes back, the result is null rather than an empty sequence,
            // and no conversion runs.
            return projects == null ? null : await ViewModelsHelper.ConvertFromProjectToFolder(_folderController, projects);
        }

        public Task<IEnumerable<FolderDto>> GetFolders(Guid? folderId = null, Guid? projectId = null)
        {
            // Both ids are optional and are passed on unchanged to the folder controller.
            return _folderController.GetSubfolders(folderId, projectId);
        }
    }
}
