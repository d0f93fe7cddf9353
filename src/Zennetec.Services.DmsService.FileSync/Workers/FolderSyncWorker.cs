/*
 * Mirrors a remote folder tree onto a local directory and the rows of a SyncContext, and pushes
 * folders found locally back to the server. PerformSync picks a root, either a project-level
 * FolderDto or a remote folder fetched by id, and hands it to SyncFolder. SyncFolder records each
 * folder as a row, creates missing directories, recurses into children and prunes rows and
 * directories the server no longer lists. Rows link by ParentFolderId, and a project's top-level
 * folders point to a root row whose FolderId equals its ProjectId. ValidateFolder turns an unknown
 * local path into rows and remote folders, while UpdateFoldersToSync and DeleteFolder drop rows.
 */
using LibGit2Sharp;
using Microsoft.EntityFrameworkCore;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Application;
using Zennetec.Services.DmsService.FileSync.Repository;
using Zennetec.Services.DmsService.FileSync.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zennetec.Services.DmsService.FileSync.Workers
{
    public class FolderSyncWorker : BaseSyncWorker
    {
        /// <summary>
        /// Every server read, create and delete in this class goes through this controller.
        /// </summary>
        private readonly IFolderController _folderController;

        public FolderSyncWorker(ApplicationSettings settings, IFolderController folderController) : base(settings)
        {
            _folderController = folderController;
        }
        /// <summary>
        /// Runs one sync of a setting into repoPath, with one SyncContext shared by the whole
        /// recursion below it.
        /// </summary>
        public async Task PerformSync(SyncSettings syncSetting, string repoPath, bool firstSync = false)
        {
            DirectoryInfo directory = new DirectoryInfo(repoPath);
            using (var context = new SyncContext())
            {
                FolderDto topFolder;
                if (syncSetting.IsProjectScoped)
                {
                    // A project-scoped setting has no remote root folder, so the root is built
                    // from the project; IsProjectFolder false sends SyncFolder down its
                    // project-level branch.
                    topFolder = new FolderDto { ProjectId = syncSetting.ProjectId, Name = syncSetting.RemoteFolderName, IsProjectFolder = false };
                }
                else
                {
                    topFolder = await _folderController.GetFolder(syncSetting.RemoteFolderId);
                }
                // Only the fetched folder can be null here; returning leaves disk and rows
                // untouched until a later run.
                if (topFolder == null)
                {
                    Log.Warning("FolderSyncWorker.PerformSync: Nothing was returned when trying to get the root folder. Connection to the server could be down.");
                    return;
                }
                await SyncFolder(topFolder, syncSetting.SettingsId, directory, context, firstSync);
                // SyncFolder already saves at each level; this final save writes anything still
                // pending on the shared context.
                await context.SaveChangesAsync();
            }
        }

        // GO THROUGH FOLDERS
        // IF FOLDER CANNOT BE FOUND REMOTELY, REMOVE THE FOLDER AND ITS CONTENTS LOCALLY
        // IF FOLDER CAN BE FOUND REMOTELY, CHECK IF SOMETHING HAS CHANGED ON THE REMOTE FOLDER
        private async Task SyncFolder(FolderDto folder, Guid settingId, DirectoryInfo directory, SyncContext context, bool firstSync = false)
        {
            // Errors are caught per folder, so a failing child logs and returns, and its parent
            // goes on with the remaining siblings and its own pruning.
            try
            {
                Folder folderEntity;
                IEnumerable<FolderDto> folders;
                if (!folder.IsProjectFolder)
                {
                    // At the project level the row's FolderId is the ProjectId and children are
                    // listed by project. Each child's ParentFolderId is rewritten to that id so
                    // the child rows link to this root row and the prune query below finds them.
                    folderEntity = new Folder { FolderId = folder.ProjectId.Value, ProjectId = folder.ProjectId, Name = folder.Name, SettingId = settingId };
                    folders = await _folderController.GetSubfolders(null, folder.ProjectId, _tokenSource.Token);
                    foreach (var f in folders)
                    {
                        f.ParentFolderId = folderEntity.ProjectId;
                    }
                }
                else
                {
                    // A regular folder row copies the remote ids, and its children are listed by
                    // folder id.
                    folderEntity = new Folder { FolderId = folder.FolderId, ParentFolderId = folder.ParentFolderId, ProjectId = folder.ProjectId, Name = folder.Name, SettingId = settingId };
                    folders = await _folderController.GetSubfolders(folder.FolderId, null, _tokenSource.Token);
                }
                var directoryInfo = new DirectoryInfo(directory.FullName);
                // Check if current folder exists locally in Sqlite table
                var entity = await context.Folders.FirstOrDefaultAsync(f => f.FolderId.Equals(folderEntity.FolderId));
                // A new row takes the directory path. An existing row keeps its stored Path, and
                // only ProjectId and Name are refreshed.
                if (entity == null)
                {
                    folderEntity.Path = directoryInfo.FullName;
                    await context.AddAsync(folderEntity);
                }
                else
                {
                    entity.ProjectId = folderEntity.ProjectId;
                    entity.Name = folderEntity.Name;
                }
                // Go through all subfolders
                foreach (FolderDto subfolder in folders)
                {
                    // A name such as ".." or an absolute path resolves outside directoryInfo and
                    // is skipped before any directory is created or recursed into.
                    var childDirInfo = new DirectoryInfo(Path.Combine(directoryInfo.FullName, subfolder.Name));
                    if (!IsWithinDirectory(directoryInfo, childDirInfo))
                    {
                        Log.Warning("Folder {FolderId} has a name that does not resolve below {DirectoryName}. Skipping it.", subfolder.FolderId, directoryInfo.FullName);
                        continue;
                    }

                    // Create if it doesn't Exist
                    if (!childDirInfo.Exists)
                        childDirInfo = directory.CreateSubdirectory(subfolder.Name);

                    // Recursive
                    await SyncFolder(subfolder, settingId, childDirInfo, context);
                }

                // The recursive call passes no firstSync, so it is false below the top call; on a
                // first sync only the root level keeps local rows missing from the remote listing.
                if (!firstSync)
                {
                    // Any local row whose parent is this folder (for the project level, the
                    // project root row) but which is missing from the remote listing is deleted
                    // from disk with all its contents, then dropped from the database.
                    var syncedFolders = new HashSet<Guid>(folders.Select(f => f.FolderId));
                    //Remove non synced folders
                    foreach (var nonSyncedFolder in context.Folders.Where(f => !syncedFolders.Contains(f.FolderId) && f.ParentFolderId == folderEntity.FolderId))
                    {
                        // The directory is deleted only if present, but the row is removed either
                        // way. Only rows directly under this folder are removed at this level.
                        if (Directory.Exists(nonSyncedFolder.Path))
                        {
                            Directory.Delete(nonSyncedFolder.Path, true);
                        }
                        context.Folders.Remove(nonSyncedFolder);
                    }
                }                

                // Saving here persists this level's row and prunes even if a later sibling fails,
                // since that failure is caught in its own call.
                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to sync folder {FolderId} to parent {DirectoryName}. Waiting for next sync run", folder.FolderId, directory.Name);
            }
        }

        /// <summary>
        /// True only when child lies strictly below parent, comparing full paths
        /// case-insensitively. With parent C:\r the base is C:\r\, so C:\r\a passes, while C:\r
        /// itself, C:\rx and C:\ fail.
        /// </summary>
        private static bool IsWithinDirectory(DirectoryInfo parent, DirectoryInfo child)
        {
            // Trimming and then appending one separator makes the base end in exactly one
            // separator, so a sibling like C:\rx cannot match by prefix.
            var basePath = parent.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var childPath = child.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return childPath.Length > basePath.Length && childPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops rows, not directories, for folders whose setting is no longer listed or is marked
        /// IsNewSync, so a new sync starts with no stored folders. With settings A and B, where B
        /// is new, rows of B and of any setting other than A and B go. A null list changes nothing.
        /// </summary>
        internal async Task UpdateFoldersToSync(IEnumerable<SyncSettings> settings, SyncContext context)
        {
            if (settings == null) return;
            List<Guid> currentSettings = settings.Select(x => x.SettingsId).ToList();
            List<Guid> newSettings = settings.Where(x => x.IsNewSync).Select(x => x.SettingsId).ToList();
            var foldersToRemove = await context.Folders.Where(x => !currentSettings.Contains(x.SettingId.Value) || newSettings.Contains(x.SettingId.Value)).ToListAsync();
            foreach (var folder in foldersToRemove)
            {
                await RemoveFolderFromContext(folder, context);
            }
            // Saving is skipped when no row was removed.
            if(foldersToRemove.Count > 0) await context.SaveChangesAsync();
        }

        /// <summary>
        /// Queues removal of the folder row, its document rows and, for each document, the first
        /// matching conflict row; the caller saves. Nothing on disk is touched.
        /// </summary>
        private async Task RemoveFolderFromContext(Folder folder, SyncContext context)
        {
            List<Document> documentsToDelete = await context.Documents.Where(d => d.FolderId == folder.FolderId).ToListAsync();

            if(documentsToDelete != null)
            {
                foreach (var item in documentsToDelete)
                {
                    ConflictedDocument conflict = await context.Conflicts.FirstOrDefaultAsync(x => x.DocumentId == item.DocumentId);
                    if(conflict != null)
                    {
                        context.Conflicts.Remove(conflict);
                    }
                }
            }
           
            context.Documents.RemoveRange(documentsToDelete);
            context.Folders.Remove(folder);
        }

        /// <summary>
        /// Runs on its own SyncContext; EF Core's Remove attaches a passed row it isn't tracking in
        /// the Deleted state, so SaveChangesAsync deletes it by key.
        /// </summary>
        public async Task<SyncResult> DeleteFolder(Folder folder)
        {
            Console.WriteLine($"Deleting folder {folder.FolderId}");
            // The local row is removed only after the remote delete reports success. Otherwise it
            // stays and RemoteError is returned.
            if (await _folderController.DeleteFolder(folder.FolderId))
            {
                using (var context = new SyncContext())
                {
                    context.Folders.Remove(folder);
                    await context.SaveChangesAsync();
                }
                return SyncResult.Ok;
            }
            return SyncResult.RemoteError;
        }

        /// <summary>
        /// Returns the row for absolutePath, creating rows and remote folders for any unknown part
        /// of the path, or re-creating remote folders the server lacks. Paths are matched after
        /// lowercasing both sides. If absolutePath is the repo root and no row matches it, the walk
        /// never runs and null is returned.
        /// </summary>
        public async Task<Folder> ValidateFolder(string absolutePath, SyncSettings settings)
        {
            using (var context = new SyncContext())
            {
                var projectId = settings.ProjectId;
                var existingFolder = context.Folders.FirstOrDefault(f => f.Path.ToLower().Equals(absolutePath.ToLower()));
                if (existingFolder == null)
                {
                    var folderNames = new List<string>();
                    var target = settings.LocalRepoPath;
                    var current = absolutePath;

                    // This walks up from the path until it reaches a known folder or the repo
                    // root, collecting the unknown names leaf first. For repo "C:\r" and path
                    // "C:\r\a\b" with nothing known, it collects ["b","a"]. The root is matched
                    // without a trailing separator and case-insensitively, like the stored rows.
                    while (existingFolder == null && !Path.TrimEndingDirectorySeparator(current).Equals(Path.TrimEndingDirectorySeparator(target), StringComparison.OrdinalIgnoreCase))
                    {
                        // Get the directory name
                        var directory = new DirectoryInfo(current);
                        folderNames.Add(directory.Name);

                        // Get the parent directory
                        var parent = Directory.GetParent(current);

                        existingFolder = context.Folders.FirstOrDefault(f => f.Path.ToLower().Equals(parent.FullName.ToLower()));
                        current = parent.FullName;
                    }
                    folderNames.Reverse();

                    // Creation starts from the nearest known row, or from the repo root with
                    // settings.RemoteFolderId as parent when none was found. A project root row
                    // gives a null remote parent, since top-level folders have none on the server.
                    var currentPath = existingFolder?.Path ?? target;
                    Guid? parentFolderId = settings.RemoteFolderId;

                    if (existingFolder != null)
                    {
                        if (existingFolder.FolderId == existingFolder.ProjectId) parentFolderId = null;
                        else parentFolderId = existingFolder.FolderId;
                    }

                    // With repo C:\r, a project root row at C:\r and path C:\r\a\b, the names are
                    // [a, b]. Folder a is created remotely with a null parent and stored with
                    // ParentFolderId equal to the project id, then b is created under a's new id,
                    // and b's row is returned.
                    foreach (var folderName in folderNames)
                    {
                        var folderPath = Path.Combine(currentPath, folderName);
                        Console.WriteLine("Creating folder at path " + folderPath);

                        //Create folder remotely
                        Guid folderId = Guid.NewGuid();
                        // The remote folder is created before its row is added, and the result of
                        // the call is not checked; all new rows are saved together at the end.
                        await _folderController.CreateFolder(folderId, folderName, parentFolderId, projectId, _tokenSource.Token);

                        //Create folder to SQLite
                        var folder = new Folder { FolderId = folderId, Name = folderName, Path = folderPath, ParentFolderId = parentFolderId ?? projectId, ProjectId = projectId, SettingId = settings.SettingsId };

                        await context.AddAsync(folder);

                        currentPath = folderPath;
                        // Each new folder becomes the parent and the returned row for the next,
                        // deeper name.
                        parentFolderId = folderId;
                        existingFolder = folder;
                    }
                }
                else
                {
                    // The project root row stands for the project itself, not for a remote folder.
                    if (existingFolder.FolderId != existingFolder.ProjectId)
                    {
                        // Only non-root rows reach this check; a null answer means the server has
                        // no such folder.
                        var remoteFolder = await _folderController.GetFolder(existingFolder.FolderId, true);
                        if (remoteFolder == null)
                        {
                            Log.Debug($"Folder {existingFolder.FolderId} exists locally, but doesn't exist remotely so we will create it now.");
                            List<Folder> foldersToCreate = new List<Folder>() { existingFolder };
                            Folder current = context.Folders.FirstOrDefault(x => x.FolderId == existingFolder.ParentFolderId);
                            // This follows ParentFolderId links up from the folder's parent until no
                            // parent row is found or the project root row is reached, collecting
                            // each ancestor that the server doesn't know.
                            while (current != null && current.FolderId != current.ProjectId)
                            {
                                // Ancestors that exist remotely are not added, but the walk goes
                                // on past them, so a missing folder above an existing one is still
                                // collected.
                                var potentialParentFolder = context.Folders.FirstOrDefault(x => x.FolderId == current.ParentFolderId);
                                var existsRemotely = await _folderController.GetFolder(current.FolderId, true);
                                if (existsRemotely == null) foldersToCreate.Add(current);
                                current = potentialParentFolder;
                            }

                            Log.Debug($"Found {foldersToCreate.Count} folders to create remotely ONLY.");
                            // Reversing puts the highest ancestor first, so each parent exists
                            // remotely before its child is created.
                            foldersToCreate.Reverse();

                            foreach (var folder in foldersToCreate)
                            {
                                Log.Debug($"Creating folder {folder.FolderId} remotely.");
                                // A project's top-level folder is recorded under the project id but has no remote parent.
                                await _folderController.CreateFolder(folder.FolderId, folder.Name, folder.ParentFolderId == projectId ? null : folder.ParentFolderId, projectId, _tokenSource.Token);
                            }
                        }
                        else if (remoteFolder != null && remoteFolder.DeletedAt != null)
                        {
                            // A folder deleted remotely is only logged; its row is returned
                            // unchanged.
                            Log.Debug($"Folder {existingFolder.FolderId} exists locally, but has been deleted remotely.");
                        }
                    }
                }
                // This writes the rows added while creating missing path parts; the re-create
                // branch adds none.
                await context.SaveChangesAsync();
                return existingFolder;
            }
        }
    }
}
