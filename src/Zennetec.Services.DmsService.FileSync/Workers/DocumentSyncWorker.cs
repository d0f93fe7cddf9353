/*
 * Keeps documents in a git-tracked local folder in step with a remote document service.
 * PerformSync pulls remote documents down, while CreateDocument, CreateVersion and DeleteDocument
 * push local changes up. Each synced file becomes a Document row in a SyncContext and is committed
 * to the repository at the setting's LocalRepoPath, so a file's git status shows whether it was
 * edited after its last sync. When remote and local copies clash, the remote copy is saved beside
 * the local file under a "-conflict-" name and recorded as a ConflictedDocument.
 */
using LibGit2Sharp;
using Microsoft.EntityFrameworkCore;
using Zennetec.Services.DmsService.FileSync.Application;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Repository;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zennetec.Services.DmsService.FileSync.Workers
{
    public class DocumentSyncWorker : BaseSyncWorker
    {
        private readonly IDocumentController _documentController;
        /// <summary>
        /// Built anew on each access, so each commit is stamped with the current time.
        /// </summary>
        private Signature _author => new Signature("File Sync", "filesync@mail.example", DateTimeOffset.Now);

        public DocumentSyncWorker(ApplicationSettings settings, IDocumentController documentController) : base(settings)
        {
            _documentController = documentController;
        }

        /// <summary>
        /// Context changes are saved once, after every folder of the setting is processed. Conflict
        /// records are saved separately and at once.
        /// </summary>
        public async Task PerformSync(SyncSettings setting)
        {
            using (var context = new SyncContext())
            {
                Log.Debug("Syncing documents in local repo: " + setting.LocalRepoPath);
                foreach (var folder in context.Folders.Where(x => x.SettingId == setting.SettingsId).ToList())
                {
                    Log.Debug("Getting documents for folder " + folder.Path);
                    // A null result is treated as an unreachable server and the folder is skipped,
                    // including the deletion pass below, so a failed call never removes local
                    // files.
                    var documents = await _documentController.GetDocumentsInFolder(folder.FolderId, _tokenSource.Token);
                    if (documents == null)
                    {
                        Log.Warning("DocumentSyncWorker.PerformSync: Nothing was returned when trying to get documents in folder. Connection to the server could be down.");

                        continue;
                    }

                    Log.Debug($"Found {documents.Count()} documents in folder: ${folder.Name}");
                    foreach (DocumentDto document in documents)
                    {
                        var existingDoc = await context.Documents.FirstOrDefaultAsync(d => d.DocumentId.Equals(document.DocumentId));
                        // A document whose recorded version matches the remote version is skipped
                        // entirely.
                        if (existingDoc == null || existingDoc.LastVersionId != document.VersionId)
                        {
                            // A remote document with an empty version id is neither downloaded nor
                            // registered.
                            if (document.VersionId == Guid.Empty) continue;

                            var documentPath = Path.Combine(folder.Path, document.Name);
                            try
                            {
                                // Rejects a remote name such as "..\x.txt" that Path.Combine would
                                // place outside the folder.
                                if (!IsInsideFolder(folder.Path, documentPath))
                                {
                                    Log.Warning($"Document name for version {document.VersionId} resolves outside folder {folder.Path}. Skipping document");
                                    continue;
                                }
                                //Skip downloading if the file already exists, unless it still holds a known document's synced version
                                if (!File.Exists(documentPath) || (existingDoc != null && IsUnaltered(setting, documentPath)))
                                {
                                    // Reached when there is no local file, or when the document is
                                    // known and its file matches the last commit, so overwriting
                                    // the file loses no local edits.
                                    Log.Debug($"Downloading document for version {document.VersionId} to {documentPath}");
                                    var downloaded = await _documentController.DownloadDocument(document.DocumentId, document.VersionId, documentPath, _tokenSource.Token);
                                    // Both the return value and the file's presence must hold
                                    // before anything is recorded.
                                    if (downloaded && File.Exists(documentPath))
                                    {
                                        if (existingDoc == null)
                                        {
                                            await RegisterDocument(context, setting, documentPath, document.DocumentId, document.VersionId, document.FolderId, document.LastUpdated);
                                        } else
                                        {
                                            existingDoc.LastVersionId = document.VersionId;
                                            existingDoc.LastUpdated = DateTime.Now;
                                            await UpdateDocument(context, setting, existingDoc, documentPath, existingDoc.LastVersionId);
                                        }
                                    }
                                    else
                                    {
                                        Log.Warning($"Document with versionId {document.VersionId} not present after downloading. Skipping registration");
                                    }
                                }
                                else
                                {
                                    // The file exists locally but this document id has no row. The
                                    // local file is registered as this remote version, and the
                                    // remote content is kept as a conflict copy, for example
                                    // Plan-conflict-yyyyMMdd-HHmm.docx for Plan.docx. A known
                                    // document whose file was edited locally is left untouched.
                                    if (existingDoc == null)
                                    {
                                        await RegisterDocument(context, setting, documentPath, document.DocumentId, document.VersionId, document.FolderId, document.LastUpdated);
                                        //Conflicting document with same name, need to store for later registration
                                        String conflictDocName = $"{Path.GetFileNameWithoutExtension(document.Name)}-conflict-{DateTime.Now:yyyyMMdd-HHmm}{Path.GetExtension(document.Name)}";
                                        var conflictPath = Path.Combine(folder.Path, conflictDocName);
                                        await _documentController.DownloadDocument(document.DocumentId, document.VersionId, conflictPath, _tokenSource.Token);
                                        await RegisterConflict(document.DocumentId, document.VersionId, conflictPath);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure affects only this document, and the loop goes on with
                                // the next one.
                                Log.Error(ex, $"Unable to download and save document for version {document.VersionId} to {documentPath}");
                            }
                        }
                    }
                    
                    // Any stored Document of this folder whose id is missing from the remote list
                    // counts as deleted remotely, so its local file and its row are removed.
                    var syncedDocuments = new HashSet<Guid>(documents.Select(d => d.DocumentId));
                    var deletedDocuments = context.Documents.Where(d => d.FolderId.Equals(folder.FolderId) && !syncedDocuments.Contains(d.DocumentId));
                    foreach (var deletedDocument in deletedDocuments)
                    {
                        if (File.Exists(deletedDocument.Path))
                        {
                            File.Delete(deletedDocument.Path);
                        }

                        context.Documents.Remove(deletedDocument);
                    }
                }

                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Uploads a local file as a new remote document. A same-named remote document with no
        /// versions and no deletion date is reused under its id; otherwise a document is created
        /// under a fresh id, and a failed lookup counts as not found. A version is then uploaded
        /// from relativePath and, on success, registered locally. The method returns RemoteError if
        /// either remote step fails.
        /// </summary>
        public async Task<SyncResult> CreateDocument(string fileName, Guid folderId, string relativePath, SyncContext context, SyncSettings settings)
        {
            Guid documentId = Guid.NewGuid();
            Guid versionId = Guid.NewGuid();
            Console.WriteLine($"Uploading document for file {relativePath} in folder {folderId}");

            var isSuccess = false;

            var document = (await _documentController.GetDocumentsInFolder(folderId, _tokenSource.Token))?.FirstOrDefault(x => x.Name == fileName && x.AmountOfVersions == 0 && !x.DeletedAt.HasValue);
            if (document != null)
            {
                // Document restored
                isSuccess = true;
                documentId = document.DocumentId;
            }
            else
            {
                // New document
                isSuccess = await _documentController.CreateDocument(documentId, folderId, fileName, settings.ProjectId, _tokenSource.Token);
            }

            if (isSuccess)
            {
                isSuccess = await _documentController.CreateVersion(documentId, versionId, relativePath, _tokenSource.Token);
                if (isSuccess)
                {
                    await RegisterDocument(context, settings, relativePath, documentId, versionId, folderId, DateTime.Now);
                }
            }

            return isSuccess ? SyncResult.Ok : SyncResult.RemoteError;
        }

        /// <summary>
        /// Returns ClientError when no row has a Path equal to the absolute form of filePath. A
        /// remote version that differs from the stored one is saved as a conflict copy next to the
        /// file, and the result becomes Conflict. The upload runs in every case, and a failed
        /// upload turns the result into RemoteError.
        /// </summary>
        public async Task<SyncResult> CreateVersion(string filePath, SyncContext context, SyncSettings syncSetting)
        {
            Guid versionId = Guid.NewGuid();
            Console.WriteLine("Uploading new version for file " + filePath);
            filePath = Path.GetFullPath(filePath);
            var document = await context.Documents.FirstOrDefaultAsync(d => d.Path.Equals(filePath));
            if (document != null)
            {
                SyncResult result = SyncResult.Ok;
       
                //Check for conflict before creating a new version
                var remoteDocument = await _documentController.GetDocument(document.DocumentId,_tokenSource.Token);
                if (remoteDocument == null)
                {
                    Log.Warning("DocumentSyncWorker.CreateVersion: Nothing was returned when trying to get the remote document. Connection to the server could be down.");
                    result = SyncResult.RemoteError;
                }
                else if (!remoteDocument.VersionId.Equals(document.LastVersionId))
                {
                    //Conflict detected
                    String conflictDocName = $"{Path.GetFileNameWithoutExtension(remoteDocument.Name)}-conflict-{DateTime.Now:yyyyMMdd-HHmm}{Path.GetExtension(remoteDocument.Name)}";
                    var conflictPath = Path.Combine(Path.GetDirectoryName(filePath), conflictDocName);
                    await _documentController.DownloadDocument(remoteDocument.DocumentId, remoteDocument.VersionId, conflictPath, _tokenSource.Token);
                    await RegisterConflict(document.DocumentId, remoteDocument.VersionId, conflictPath);
                    result = SyncResult.Conflict;
                }
                
                if (await _documentController.CreateVersion(document.DocumentId, versionId, filePath, _tokenSource.Token))
                {
                    // On success the row moves to the new version and the file is committed.
                    await UpdateDocument(context, syncSetting, document, filePath, versionId);
                }
                else
                {
                    result = SyncResult.RemoteError;
                }

                return result;
            }

            return SyncResult.ClientError;
        }

        /// <summary>
        /// Only the remote delete runs here. The row is removed in a fresh context only if that
        /// delete succeeds, and the file on disk is left as it is.
        /// </summary>
        public async Task<SyncResult> DeleteDocument(Document document)
        {
            Console.WriteLine($"Deleting document {document.DocumentId}");
            bool deleted = await _documentController.DeleteDocument(document.DocumentId);
            if (deleted)
            {
                using(var context = new SyncContext())
                {
                    context.Documents.Remove(document);
                    await context.SaveChangesAsync();
                }
            }

            return deleted ? SyncResult.Ok : SyncResult.RemoteError; 
        }

        /// <summary>
        /// Both paths are made absolute and the folder gets a trailing separator, so with folder
        /// /data/docs the file /data/docs2/a.txt fails and /data/docs/a.txt passes. An empty folder
        /// means the current directory, and the ordinal comparison is case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folderPath, string filePath)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(filePath).StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Opens the repository on every call. Unaltered means the file is tracked and equal to its
        /// last committed content.
        /// </summary>
        private static bool IsUnaltered(SyncSettings syncSettings, string documentPath)
        {
            using (var repo = new LibGit2Sharp.Repository(syncSettings.LocalRepoPath))
            {
                return repo.RetrieveStatus(documentPath) == FileStatus.Unaltered;
            }
        }

        /// <summary>
        /// Uses its own context and saves at once, so the conflict is stored even if the caller's
        /// context is never saved.
        /// </summary>
        private async Task RegisterConflict(Guid documentId, Guid versionId, string conflictPath)
        {
            using(var context = new SyncContext())
            {
                await context.AddAsync(new ConflictedDocument
                {
                    ConflictPath = conflictPath,
                    DocumentId = documentId,
                    VersionId = versionId
                });
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Adds a row to the caller's context and commits the file when its git status is anything
        /// but Unaltered. The context is saved only in that branch; otherwise the row stays pending
        /// until the caller saves. A null lastUpdated becomes the current time.
        /// </summary>
        private async Task RegisterDocument(SyncContext context, SyncSettings syncSettings, String documentPath, Guid documentId, Guid versionId, Guid folderId, DateTime? lastUpdated)
        {
            using (var repo = new LibGit2Sharp.Repository(syncSettings.LocalRepoPath))
            {
                var documentName = Path.GetFileName(documentPath);
                await context.AddAsync(new Document
                {
                    DocumentId = documentId,
                    LastVersionId = versionId,
                    FolderId = folderId,
                    Name = documentName,
                    Path = documentPath,
                    LastUpdated = lastUpdated ?? DateTime.Now
                });

                if (repo.RetrieveStatus(documentPath) != FileStatus.Unaltered)
                {
                    Commands.Stage(repo, documentPath);
                    repo.Commit("Commit for file " + documentName, _author, _author);
                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Moves the row to the given version and path, and commits the file when git reports a
        /// change. It always saves the caller's context, which also writes any other pending
        /// changes.
        /// </summary>
        private async Task UpdateDocument(SyncContext context, SyncSettings syncSettings, Document document, String documentPath, Guid versionId)
        {
            using (var repo = new LibGit2Sharp.Repository(syncSettings.LocalRepoPath))
            {
                document.LastVersionId = versionId;
                document.Path = documentPath;
                document.LastUpdated = DateTime.Now;
                context.Update(document);

                if (repo.RetrieveStatus(documentPath) != FileStatus.Unaltered)
                {
                    Commands.Stage(repo, documentPath);
                    repo.Commit("Commit for file " + document.Name, _author, _author);
                }

                await context.SaveChangesAsync();
            }
        }
    }
}
