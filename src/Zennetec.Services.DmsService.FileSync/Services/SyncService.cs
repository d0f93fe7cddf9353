/*
 * Runs one sync pass over all saved settings, project settings first. PerformSync first lets
 * FolderSyncWorker update the folders to sync for the whole list. Then, for each setting, it makes
 * sure a git repository exists at the local path, sends local changes unless this is the setting's
 * first pass, runs the folder and document passes, and records that the first pass is done. Stop
 * sets a flag that the loop reads after each setting and stops both workers. SendLocalChanges
 * turns the repository's git status into document creations, versions, deletions and folder
 * deletions.
 */
using LibGit2Sharp;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.Application;
using Zennetec.Services.DmsService.FileSync.Repository;
using Zennetec.Services.DmsService.FileSync.Workers;

namespace Zennetec.Services.DmsService.FileSync.Services
{
    /// <summary>
    /// Runs the folder and document workers over every saved sync setting: local changes go up
    /// first, then remote folders and documents come down.
    /// </summary>
    public class SyncService
    {
        private readonly FolderSyncWorker _folderSyncWorker;
        private readonly DocumentSyncWorker _documentSyncWorker;
        private readonly ConfigurationService _configurationService;
        /// <summary>
        /// The flag is volatile because Stop is called from another thread, such as the console
        /// cancel handler, while the loop reads it.
        /// </summary>
        private volatile bool _stopped;

        public SyncService(FolderSyncWorker folderSyncWorker, DocumentSyncWorker documentSyncWorker, ConfigurationService configurationService)
        {
            _folderSyncWorker = folderSyncWorker;
            _documentSyncWorker = documentSyncWorker;
            _configurationService = configurationService;
        }

        /// <summary>
        /// Runs one pass and returns the settings that were synced to the end.
        /// </summary>
        public async Task<IEnumerable<SyncSettings>> PerformSync()
        {
            // The flag is cleared at the start, so a Stop from an earlier pass does not end this
            // one at once.
            _stopped = false;
            _folderSyncWorker.ResetToken();
            _documentSyncWorker.ResetToken();

            var settings = _configurationService.GetProjectSettings().Concat(_configurationService.GetOrganizationSettings()).Select(s => s.Settings).ToList();
            // This context serves only the folder update and is disposed before the per-setting
            // loop starts.
            using (var context = new SyncContext())
            {
                await _folderSyncWorker.UpdateFoldersToSync(settings, context);
            }

            var synced = new List<SyncSettings>();
            foreach (var setting in settings)
            {
                // A folder that is not yet a git repository is made one, so SendLocalChanges and
                // later passes have a repository to open.
                if (!LibGit2Sharp.Repository.IsValid(setting.LocalRepoPath))
                {
                    LibGit2Sharp.Repository.Init(setting.LocalRepoPath);
                }

                // Local changes go first, since the folder pass recreates missing directories.
                if (!setting.IsNewSync)
                {
                    await SendLocalChanges(setting);
                }

                await _folderSyncWorker.PerformSync(setting, setting.LocalRepoPath, setting.IsNewSync);
                await _documentSyncWorker.PerformSync(setting);
                // The flag is read only after both passes of a setting. A stopped setting is not
                // returned and keeps IsNewSync, so the next pass treats it as new again.
                if (_stopped)
                {
                    break;
                }

                if (setting.IsNewSync)
                {
                    setting.IsNewSync = false;
                    using var context = new SyncContext();
                    // Update marks the whole row modified in a fresh context, since this context
                    // did not load the setting.
                    context.Settings.Update(setting);
                    await context.SaveChangesAsync();
                }
                synced.Add(setting);
            }
            return synced;
        }

        public void Stop()
        {
            _stopped = true;
            _folderSyncWorker.Stop();
            _documentSyncWorker.Stop();
        }

        /// <summary>
        /// Sends what the git status of the local repository shows: new files, changed files and
        /// deleted files, then the recorded folders whose directory is gone. The conflict copies
        /// that the sync wrote are not sent.
        /// </summary>
        private async Task SendLocalChanges(SyncSettings setting)
        {
            List<StatusEntry> changes;
            string workingDirectory;
            // The repository is opened only to read the status and the working directory, and it
            // is disposed before any network call.
            using (var repo = new LibGit2Sharp.Repository(setting.LocalRepoPath))
            {
                changes = repo.RetrieveStatus().ToList();
                workingDirectory = repo.Info.WorkingDirectory;
            }

            using var context = new SyncContext();
            foreach (var change in changes)
            {
                // Git reports paths relative to the working directory. The full path is the form
                // compared with the stored conflict and document paths.
                var filePath = Path.GetFullPath(Path.Combine(workingDirectory, change.FilePath));
                // Each entry is handled by the first of these flags it carries, checked in the
                // order new, modified, deleted.
                if (change.State.HasFlag(FileStatus.NewInWorkdir))
                {
                    // A conflict copy recorded by the sync shows up as new in git, but it is not
                    // uploaded.
                    if (await context.Conflicts.AnyAsync(c => c.ConflictPath == filePath))
                    {
                        continue;
                    }

                    // ValidateFolder is given the file's directory, and the FolderId it returns
                    // becomes the new document's folder.
                    var folder = await _folderSyncWorker.ValidateFolder(Path.GetDirectoryName(filePath), setting);
                    await _documentSyncWorker.CreateDocument(Path.GetFileName(filePath), folder.FolderId, filePath, context, setting);
                }
                else if (change.State.HasFlag(FileStatus.ModifiedInWorkdir))
                {
                    await _documentSyncWorker.CreateVersion(filePath, context, setting);
                }
                else if (change.State.HasFlag(FileStatus.DeletedFromWorkdir))
                {
                    // A deleted file with no document row at exactly that path is ignored.
                    var document = await context.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.Path == filePath);
                    if (document != null)
                    {
                        await _documentSyncWorker.DeleteDocument(document);
                    }
                }
            }
            // Changes made through this context by the worker calls are saved once, after all
            // entries.
            await context.SaveChangesAsync();

            var folders = await context.Folders.AsNoTracking().Where(f => f.SettingId == setting.SettingsId).ToListAsync();
            // Each recorded folder of this setting whose directory no longer exists is deleted
            // through the folder worker.
            foreach (var folder in folders.Where(f => !Directory.Exists(f.Path)))
            {
                await _folderSyncWorker.DeleteFolder(folder);
            }
        }
    }
}
