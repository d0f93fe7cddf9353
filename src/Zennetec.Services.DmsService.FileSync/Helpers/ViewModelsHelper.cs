using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Zennetec.Services.DmsService.FileSync.Helpers
{
    public static class ViewModelsHelper
    {
        /// <summary>
        /// Returns a list of selected folders from the given tree
        /// </summary>
        /// <param name="tree"></param>
        /// <returns></returns>
        public static IEnumerable<FolderDto> GetSelectedFoldersFromTree(IEnumerable<FolderDto> tree)
        {
            var selectedFolders = new List<FolderDto>();

            foreach (var folder in tree)
            {
                selectedFolders.AddRange(GetSelectedFolders(folder));
            }
            return selectedFolders;
        }

        /// <summary>
        /// Returns a list of selected folders from the given folder
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static IEnumerable<FolderDto> GetSelectedFolders(FolderDto folder)
        {
            var selectedFolders = new List<FolderDto>();

            // A checked folder is returned alone and its subfolders are not searched, so a checked
            // parent stands for its whole subtree.
            if (folder.IsChecked)
            {
                selectedFolders.Add(folder); //Marked Folders are selected
            }
            else if (folder.HasSubfolders && (folder.Subfolders?.Count() > 0))
            {
                selectedFolders.AddRange(GetSelectedFoldersFromTree(folder.Subfolders)); //Unmarked folders with subfolders are checked for selections
                return selectedFolders;
            }

            return selectedFolders;
        }

        /// <summary>
        /// Returns project clusters with sub folders from the api
        /// </summary>
        /// <param name="projects"></param>
        /// <returns></returns>
        public static async Task<IEnumerable<FolderDto>> ConvertFromProjectToFolder(IFolderController folderController, IEnumerable<ProjectDto> projects)
        {
            var projectFolders = new List<FolderDto>();

            foreach (var project in projects)
            {
                //Convert Projects to folders
                var subfolders = await folderController.GetSubfolders(null, project.ProjectId);

                // The project's own id is used as FolderId so the project node can be found by
                // FindFolder like any folder.
                var p = new FolderDto()
                {
                    Name = project.Name,
                    ProjectId = project.ProjectId,
                    FolderId = project.ProjectId,
                    IsProjectFolder = false,
                    IsChecked = false,
                    IsEnabled = true,
                    HasSubfolders = subfolders?.Any() ?? false,
                    Subfolders = subfolders
                };

                projectFolders.Add(p);
            }

            return projectFolders;
        }

        /// <summary>
        /// Find an folder
        /// </summary>
        /// <param name="folders"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public static Task<FolderDto> FindFolder(ObservableCollection<FolderDto> folders, Guid folderId)
        {
            // Returns a Task holding null when folders is null or no id matches.
            if (folders == null)
                return Task.FromResult<FolderDto>(null);

            // Breadth-first search: shallower folders are found before deeper ones with the same
            // id.
            var queue = new Queue<FolderDto>(folders);

            while (queue.Count() > 0)
            {
                FolderDto p = queue.Dequeue();

                if (p.FolderId.Equals(folderId))
                    return Task.FromResult(p);
                else if (p.HasSubfolders && p.Subfolders != null)
                {
                    foreach (var sub in p.Subfolders)
                        queue.Enqueue(sub);
                }
            }

            return Task.FromResult<FolderDto>(null);
        }

        /// <summary>
        /// Converts the tree structure in a flat list
        /// </summary>
        /// <param name="allFolders">Tree structure</param>
        /// <returns>Listed structure</returns>
        public static List<FolderDto> ConvertTreeToList(IEnumerable<FolderDto> allFolders)
        {
            var list = new List<FolderDto>();

            foreach (var folder in allFolders)
            {
                list.Add(folder);
                // Depth-first order: each folder is followed directly by all of its descendants.
                if (folder.HasSubfolders && folder.Subfolders != null)
                    list.AddRange(ConvertTreeToList(folder.Subfolders));
            }

            return list;
        }

        /// <summary>
        /// Serializes a tree of folders
        /// </summary>
        /// <param name="tree"></param>
        /// <returns></returns>
        public static string SerializeTreeState(Dictionary<Guid, FolderTreeItem> tree)
        {
            return JsonConvert.SerializeObject(tree);
        }

        /// <summary>
        /// Loads a folder tree from serialized data
        /// </summary>
        /// <param name="tree"></param>
        /// <returns></returns>
        public static Dictionary<Guid, FolderTreeItem> DeserializeTreeState(string tree)
        {
            // Returns null for a null-literal input; throws on malformed JSON, so callers loading
            // saved state should handle both.
            return JsonConvert.DeserializeObject<Dictionary<Guid, FolderTreeItem>>(tree);
        }
    }
}
