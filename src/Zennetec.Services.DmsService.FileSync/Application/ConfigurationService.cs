/*
 * Stores the user's folder selection in two forms: the checked, open and enabled flags of each
 * tree folder, and sync settings that map remote folders to local paths. Tree state lives in one
 * serialized configuration row; LoadTreeState reads it into TreeViewState, and SetInitialState
 * copies it onto freshly loaded folders, fetching subfolders of open nodes as it recurses.
 * SaveSyncSettings adds, updates and deletes settings rows. When a local path changes, it copies
 * the folder on disk and rewrites the stored folder, document and conflict paths before a single
 * save. Database work opens a new SyncContext per call, shared only with the MoveSettings and
 * UpdateFolderPath helpers.
 */
using Microsoft.EntityFrameworkCore;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Helpers;
using Zennetec.Services.DmsService.FileSync.Repository;
using Zennetec.Services.DmsService.FileSync.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zennetec.Services.DmsService.FileSync.Application
{
    public class ConfigurationService
    {
        /// <summary>
        /// Key of the configuration row that holds the serialized tree state.
        /// </summary>
        private const string treeStateKey = "folder_tree_state";

        /// <summary>
        /// Saved state per folder id. Only LoadTreeState assigns it, so it stays null until a state
        /// row has been read.
        /// </summary>
        private Dictionary<Guid, FolderTreeItem> TreeViewState { get; set; }

        private readonly IFolderController _folderController;
                
        public ConfigurationService(IFolderController folderController)
        {
            _folderController = folderController;
            // With no saved row yet, TreeViewState remains null here.
            LoadTreeState();
        }

        /// <summary>
        /// Reloads the row first, so state saved since construction is applied. Without a saved
        /// row, no folder is touched and the result is zero.
        /// </summary>
        internal Task<int> SetInitialState(IEnumerable<FolderDto> rootFolders)
        {
            if (!LoadTreeState())
            {
                return Task.FromResult(0);
            }

            return SetInitialState(rootFolders, _folderController);
        }

        /// <summary>
        /// Copies saved flags onto each folder whose id has an entry and returns how many end up
        /// checked. A folder without an entry is skipped together with its subtree. The count of an
        /// open subtree is added only when its parent is unchecked. Example: a checked root with
        /// two checked children gives 1, while an unchecked root with the same children gives 2.
        /// </summary>
        private async Task<int> SetInitialState(IEnumerable<FolderDto> rootFolders, IFolderController  folderController)
        {
            int checkedCount = 0;
            if (rootFolders == null)
            {
                return 0;
            }

            foreach (var folder in rootFolders)
            {
                if (TreeViewState.TryGetValue(folder.FolderId, out var saved))
                {
                    folder.IsChecked = saved.IsChecked;
                    folder.IsOpen = saved.IsOpen;
                    folder.IsEnabled = saved.IsEnabled;

                    if (folder.IsChecked)
                    {
                        checkedCount++;
                    }

                    if(folder.HasSubfolders && folder.IsOpen)
                    {
                        if(folder.Subfolders == null)
                        {
                            var subFolders = await folderController.GetSubfolders(folder.FolderId);
                            // The folder keeps its restored flags and count, but its subtree is
                            // left unrestored.
                            if (subFolders == null)
                            {
                                continue;
                            }

                            folder.Subfolders = subFolders;
                        }

                        var subFoldersCheckedCount = await SetInitialState(folder.Subfolders, folderController);
                        if (!folder.IsChecked)
                        {
                            checkedCount += subFoldersCheckedCount;
                        }
                    }
                }
            }
             
            return checkedCount;
        }

        /// <summary>
        /// settings is the full selected set; submittedSettings carries the chosen local path for
        /// each entry. Submitted entries without a matching SettingsId in settings are ignored. A
        /// remote folder with no stored row is added with a fresh id, while an existing row is
        /// updated and queued for a move if its path changed. Stored rows whose id is not in
        /// settings are deleted, and everything is written by one SaveChangesAsync.
        /// </summary>
        internal async Task SaveSyncSettings(IEnumerable<SyncSettings> settings, IEnumerable<SyncSettingDto> submittedSettings, bool addRootFolder)
        {
            if (settings == null)
            {
                return;
            }

            await using var context = new SyncContext();

            var settingsToMove = new List<(SyncSettings, string oldPath, string newPath)>();

            foreach (var dtoWithLocalPath in submittedSettings)
            {
                var correspondingSetting = settings.FirstOrDefault(x => x.SettingsId == dtoWithLocalPath.Settings.SettingsId);
                if (correspondingSetting == null)
                {
                    continue;
                }

                // A trailing separator names the same folder, so it is dropped before the path is
                // compared or stored.
                var localRepoPath = Path.TrimEndingDirectorySeparator(dtoWithLocalPath.LocalRepoPath);

                // The match is by remote folder rather than SettingsId, so choosing a folder again
                // reuses its stored row.
                var alreadyCreatedSettings = context.Settings.FirstOrDefault(x => x.RemoteFolderId == correspondingSetting.RemoteFolderId);

                if (alreadyCreatedSettings == null)
                {
                    correspondingSetting.ShouldAddRootFolder = addRootFolder;
                    // The new id is written onto the instance taken from settings. As long as
                    // settings yields the same instances again, the id list built after the loop
                    // contains it and the new row is not removed.
                    correspondingSetting.SettingsId = Guid.NewGuid();
                    correspondingSetting.LocalRepoPath = localRepoPath;
                    correspondingSetting.IsNewSync = true;
                    context.Settings.Add(correspondingSetting);
                }
                else
                {
                    // Both sides are trimmed, so "/sync/a" and "/sync/a/" do not count as a move.
                    if (Path.TrimEndingDirectorySeparator(alreadyCreatedSettings.LocalRepoPath) != localRepoPath)
                    {
                        // The old path is captured here because the row's path is overwritten just
                        // below.
                        settingsToMove.Add((alreadyCreatedSettings, alreadyCreatedSettings.LocalRepoPath, localRepoPath));
                    }

                    alreadyCreatedSettings.ShouldAddRootFolder = addRootFolder;
                    alreadyCreatedSettings.LocalRepoPath = localRepoPath;
                    alreadyCreatedSettings.IsNewSync = false;
                    context.Settings.Update(alreadyCreatedSettings);
                }
            }
            // Moves share this context and run before the deletion and the save, so rewritten
            // paths are saved in the same call as the settings.
            await MoveSettings(settingsToMove, context);
            // This query is deferred; it enumerates settings when Any and Where run, after the
            // loop has assigned new ids.
            var selectedSettingIds = settings.Select(s => s.SettingsId);
            if (context.Settings.Any(s => !selectedSettingIds.Contains(s.SettingsId)))
            {
                context.Settings.RemoveRange(context.Settings.Where(s => !selectedSettingIds.Contains(s.SettingsId)));
            }
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Flattens both trees into one id-to-state map and serializes it. The work is synchronous,
        /// and a completed task is returned.
        /// </summary>
        internal Task<string> GetTreeViewState(IEnumerable<FolderDto> organizationFolders, IEnumerable<FolderDto> projectFolders)
        {
            var allFolders = organizationFolders.ToList().Concat(projectFolders.ToList());

            var treeViewState = GetTreeViewItemsState(allFolders);
            return Task.FromResult(ViewModelsHelper.SerializeTreeState(treeViewState));
        }

        internal async Task SaveTreeViewState(ObservableCollection<FolderDto> organizationFolders, ObservableCollection<FolderDto> projectFolders)
        {
            string serializedState = await GetTreeViewState(organizationFolders, projectFolders);
            await SaveTreeViewState(serializedState);
        }

        /// <summary>
        /// Inserts or updates the single row under treeStateKey. TreeViewState in memory is not
        /// changed, but SetInitialState reloads it before use.
        /// </summary>
        internal async Task SaveTreeViewState(string serializedState)
        {
            using var context = new SyncContext();

            var config = context.Configurations.FirstOrDefault(x => x.Key == treeStateKey);
            if (config != null)
            {
                config.Value = serializedState;
            }
            else
            {
                context.Configurations.Add(new Configuration(treeStateKey, serializedState));
            }

            await context.SaveChangesAsync();
        }

        /// <summary>
        /// When the root folder name was appended to the local path, the parent directory is shown
        /// instead. For example, "/sync/Docs" is shown as "/sync". A setting counts as a subfolder
        /// when its remote folder is not the project itself.
        /// </summary>
        internal IEnumerable<SyncSettingDto> GetProjectSettings()
        {
            return GetSettings(s => s.IsProjectScoped, x => new SyncSettingDto
            {
                LocalRepoPath = x.ShouldAddRootFolder ? Directory.GetParent(x.LocalRepoPath).FullName : x.LocalRepoPath,
                RemoteFolderId = x.RemoteFolderId,
                RemoteFolderName = x.RemoteFolderName,
                ShouldAddRootFolder = x.ShouldAddRootFolder,
                Settings = x,
                IsSubFolder = x.RemoteFolderId != x.ProjectId
            });
        }

        /// <summary>
        /// Settings that are not project scoped, each one flagged as a subfolder.
        /// </summary>
        internal IEnumerable<SyncSettingDto> GetOrganizationSettings()
        {
            return GetSettings(s => !s.IsProjectScoped, x => new SyncSettingDto
            {
                LocalRepoPath = x.ShouldAddRootFolder ? Directory.GetParent(x.LocalRepoPath).FullName : x.LocalRepoPath,
                RemoteFolderId = x.RemoteFolderId,
                RemoteFolderName = x.RemoteFolderName,
                ShouldAddRootFolder = x.ShouldAddRootFolder,
                Settings = x,
                IsSubFolder = true
            });
        }

        /// <summary>
        /// Puts moves whose new path lies inside the old path first, then the rest, keeping the
        /// order within each group. Only moves whose disk copy succeeds have their stored folder
        /// and document paths rewritten. The rewrites are tracked on the caller's context and not
        /// saved here.
        /// </summary>
        private async Task MoveSettings(List<(SyncSettings settings, string oldPath, string newPath)> toMove, SyncContext context)
        {          
            if (toMove == null || toMove.Count == 0)
            {
                return;
            }

            var foldersToMove = toMove.Where(f => DataHelper.IsSubfolder(f.oldPath, f.newPath)).ToList();
            // Except uses value equality on the tuples and also drops duplicate entries from the
            // remainder.
            var otherFoldersToMove = toMove.Except(foldersToMove);
            foldersToMove.AddRange(otherFoldersToMove);

            foreach (var element in foldersToMove)
            {
                var (settings, oldPath, newPath) = element;

                if (MoveLocalFolder(oldPath, newPath))
                {

                    // Folders are found through the setting's id, and each one has its documents
                    // rewritten as well.
                    var toUpdate = await context.Folders.Where(x => x.SettingId == settings.SettingsId).ToListAsync();
                    if (toUpdate.Any())
                    {
                        foreach (var folder in toUpdate)
                        {
                            await UpdateFolderPath(folder, context, oldPath, newPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Because filter is a Func rather than an expression, Where runs in memory over every
        /// loaded setting. ToList materializes the result before the context is disposed.
        /// </summary>
        private IEnumerable<SyncSettingDto> GetSettings(Func<SyncSettings, bool> filter, Func<SyncSettings, SyncSettingDto> selector)
        {
            using var context = new SyncContext();

            return context.Settings.Where(filter)?.Select(selector)?.ToList();
        }

        /// <summary>
        /// Copies the tree to the new path and removes the old folder only after the copy succeeds.
        /// It returns false when the source is missing or the copy throws. An exception during
        /// removal is swallowed, and the move still counts as done.
        /// </summary>
        private bool MoveLocalFolder(string oldPath, string newPath)
        {

            if (!Directory.Exists(oldPath))
            {
                return false;
            }

            // The return inside try runs only after finally, which uses this flag to tell a
            // completed copy from a thrown one.
            var success = false;

            try
            {
                DataHelper.DirectoryCopy(oldPath, newPath);
                success = true;
                return true;
            }
            catch(Exception)
            {
                return false;
            }
            finally
            {
                if(success)
                {
                    try
                    {
                        var isSubfolder = DataHelper.IsSubfolder(oldPath, newPath);
                        // When the target lies inside the source, the target is passed along,
                        // so removal does not delete the freshly copied data.
                        DataHelper.RemoveFolder(oldPath, isSubfolder ? newPath : null);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Returns whether a saved row exists. When it returns false, TreeViewState keeps whatever
        /// value it had before.
        /// </summary>
        private bool LoadTreeState()
        {
            using var context = new SyncContext();

            var state = context.Configurations.FirstOrDefault(x => x.Key == treeStateKey);

            if (state != null)
            {
                TreeViewState = ViewModelsHelper.DeserializeTreeState(state.Value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Flattens the nested folders into one list and keeps one entry per id, skipping folders
        /// with an empty id. When an id appears more than once, its last occurrence wins.
        /// </summary>
        private Dictionary<Guid, FolderTreeItem> GetTreeViewItemsState(IEnumerable<FolderDto> allFolders)
        {
            if (allFolders == null)
            {
                return null;
            }

            var allFoldersList = ViewModelsHelper.ConvertTreeToList(allFolders);
            var treeViewState = new Dictionary<Guid, FolderTreeItem>();

            foreach (var folder in allFoldersList)
            {
                if (folder.FolderId == Guid.Empty)
                {
                    continue;
                }

                AddOrUpdate(treeViewState, folder.FolderId, new FolderTreeItem(folder.IsChecked, folder.IsOpen, folder.IsEnabled));
            }

            return treeViewState;
        }

        /// <summary>
        /// Overwrites an existing key where Add would throw.
        /// </summary>
        private void AddOrUpdate(Dictionary<Guid, FolderTreeItem> dict, Guid key, FolderTreeItem newValue)
        {
            if (dict.ContainsKey(key))
            {
                dict[key] = newValue;
            }
            else
            {
                dict.Add(key, newValue);
            }
        }

        /// <summary>
        /// Rewrites stored paths by plain substring replacement in the folder, each of its
        /// documents and the first conflict found for each document. For example, with oldPath "/a"
        /// and newPath "/b", "/a/x.txt" becomes "/b/x.txt". Changes are only tracked; the caller
        /// saves them.
        /// </summary>
        private async Task UpdateFolderPath(Folder folder, SyncContext context, string oldPath, string newPath)
        {
            var documents = await context.Documents.Where(d => d.FolderId == folder.FolderId).ToListAsync();
            if (documents!= null)
            {
                foreach (var doc in documents)
                {
                    var conflict = await context.Conflicts.FirstOrDefaultAsync(x => x.DocumentId == doc.DocumentId);
                    if (conflict != null)
                    {
                        conflict.ConflictPath = conflict.ConflictPath.Replace(oldPath, newPath);
                        context.Conflicts.Update(conflict);
                    }

                    doc.Path = doc.Path.Replace(oldPath, newPath);
                    context.Documents.Update(doc);
                }
            }

            folder.Path = folder.Path.Replace(oldPath, newPath);
            context.Folders.Update(folder);
        }

        /// <summary>
        /// Returns the stored setting matched by remote folder id for each folder, or a new unsaved
        /// setting filled from the folder. ToArray runs every lookup before the context is
        /// disposed, at one query per folder. SaveSyncSettings assigns the id when it stores a new
        /// setting.
        /// </summary>
        internal IEnumerable<SyncSettings> GetSyncSettings(IEnumerable<FolderDto> folders, bool isProject)
        {
            using var context = new SyncContext();

            return folders.Select(f =>
            {
                var settings = context.Settings.FirstOrDefault(s => s.RemoteFolderId.Equals(f.FolderId));
                if (settings == null)
                {
                    settings = new SyncSettings();
                    settings.IsProjectScoped = isProject;
                    settings.ProjectId = f.ProjectId;
                    settings.RemoteFolderId = f.FolderId;
                    settings.RemoteFolderName = f.Name;
                }
                return settings;
            }).ToArray();
        }
    }
}
