/*
 * Runs whole sync passes of the client against the stub server. The tests cover downloads and
 * following remote changes, uploads of edits, new items and deletions, edits on both sides, moving
 * the local folder, stopping a pass, and remote names that leave their folder. Each test starts a
 * site, picks Harbour Bridge with Choose and calls Sync. Server-side changes go straight through
 * the document and folder controllers. Results are read back through those controllers, from files
 * on disk, from the local Git repository or from the SyncContext store.
 */
using LibGit2Sharp;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Application;
using Zennetec.Services.DmsService.FileSync.Repository;
using Zennetec.Services.DmsService.FileSync.Services;

namespace Zennetec.Services.DmsService.FileSync.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Downloads the given version into a temp file and returns its text, failing the test if
        /// the download reports false.
        /// </summary>
        private static async Task<string> ReadRemote(TestSite site, Guid documentId, Guid versionId)
        {
            var path = site.TempFile("");
            Assert.True(await site.Get<IDocumentController>().DownloadDocument(documentId, versionId, path));
            return File.ReadAllText(path);
        }

        [Fact]
        public async Task SyncDownBringsFoldersAndDocumentsCommitsThemAndFollowsRemoteChanges()
        {
            await using var site = await TestSite.Start();
            await site.Choose("Harbour Bridge");
            Assert.Single(await site.Sync());

            var local = site.LocalFolder;
            Assert.Equal("Beam schedule, rev A\n", File.ReadAllText(Path.Combine(local, "Drawings", "Structural", "beams.txt")));
            Assert.True(File.Exists(Path.Combine(local, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(local, "Reports", "status.txt")));
            using (var repo = new LibGit2Sharp.Repository(local))
            {
                Assert.Equal(4, repo.Commits.Count());
            }

            var documents = site.Get<IDocumentController>();
            var folders = site.Get<IFolderController>();
            var added = Guid.NewGuid();
            // Deleting a folder on the stub also marks every document and subfolder under it
            // deleted, so the local Reports folder must go with all its files.
            await documents.DeleteDocument(TestSite.Overview);
            await folders.DeleteFolder(TestSite.Structural);
            await folders.DeleteFolder(TestSite.Reports);
            // The stub stores a new document with no versions and reports Guid.Empty as its
            // version id until one is added, so a version is uploaded right after.
            await documents.CreateDocument(added, TestSite.Drawings, "added.txt", TestSite.Project);
            await documents.CreateVersion(added, Guid.NewGuid(), site.TempFile("from the server"));
            await documents.CreateVersion(TestSite.Readme, Guid.NewGuid(), site.TempFile("edited on the server"));
            await site.Sync();

            Assert.False(File.Exists(Path.Combine(local, "Drawings", "overview.txt")));
            Assert.False(Directory.Exists(Path.Combine(local, "Drawings", "Structural")));
            Assert.False(Directory.Exists(Path.Combine(local, "Reports")));
            Assert.Equal("from the server", File.ReadAllText(Path.Combine(local, "Drawings", "added.txt")));
            Assert.Equal("edited on the server", File.ReadAllText(Path.Combine(local, "readme.txt")));
        }

        [Fact]
        public async Task SyncUpSendsChangedNewAndDeletedFilesAndFolders()
        {
            await using var site = await TestSite.Start();
            await site.Choose("Harbour Bridge");
            await site.Sync();
            var local = site.LocalFolder;
            File.WriteAllText(Path.Combine(local, "Drawings", "overview.txt"), "edited locally");
            File.WriteAllText(Path.Combine(local, "Reports", "new1.txt"), "new in an existing folder");
            Directory.CreateDirectory(Path.Combine(local, "NewFolder"));
            File.WriteAllText(Path.Combine(local, "NewFolder", "new2.txt"), "new in a new folder");
            File.WriteAllText(Path.Combine(local, "top.txt"), "new at the top");
            await site.Sync();

            var documents = site.Get<IDocumentController>();
            var folders = site.Get<IFolderController>();
            // A count of 2 shows the local edit went up as a further version of the existing
            // document, not as a new document.
            var overview = await documents.GetDocument(TestSite.Overview);
            Assert.Equal(2, overview.AmountOfVersions);
            Assert.Equal("edited locally", await ReadRemote(site, overview.DocumentId, overview.VersionId));
            Assert.Contains(await documents.GetDocumentsInFolder(TestSite.Reports), d => d.Name == "new1.txt");
            // A file at the top of the project is filed under the project id as its folder, which
            // the stub accepts in place of a folder id.
            Assert.Contains(await documents.GetDocumentsInFolder(TestSite.Project), d => d.Name == "top.txt");
            // Given no folder id and the project id, the stub lists folders with no parent in that
            // project, so NewFolder must have gone up without a parent.
            var topFolders = (await folders.GetSubfolders(null, TestSite.Project)).ToList();
            Assert.Equal(new[] { "Drawings", "NewFolder", "Reports" }, topFolders.Select(f => f.Name).OrderBy(n => n));
            var newFolder = topFolders.Single(f => f.Name == "NewFolder");
            Assert.Equal("new2.txt", (await documents.GetDocumentsInFolder(newFolder.FolderId)).Single().Name);

            File.Delete(Path.Combine(local, "Reports", "status.txt"));
            Directory.Delete(Path.Combine(local, "Drawings", "Structural"), true);
            await site.Sync();

            // The stub answers 404 for a deleted document or folder, and the controllers give
            // null. Asking with includeDeleted still finds the folder, now carrying DeletedAt, so
            // the deletion went up as a mark, not a removal.
            Assert.Null(await documents.GetDocument(TestSite.Status));
            Assert.Null(await folders.GetFolder(TestSite.Structural));
            Assert.NotNull((await folders.GetFolder(TestSite.Structural, true)).DeletedAt);
            Assert.True(File.Exists(Path.Combine(local, "NewFolder", "new2.txt")));
            Assert.Empty(Directory.GetFiles(local, "*-conflict-*", SearchOption.AllDirectories));

            // Folders recorded here that the server never took are created there, parents first,
            // once it can be reached again.
            var lost = new Folder { FolderId = Guid.NewGuid(), Name = "Lost", Path = Path.Combine(local, "Lost"), ParentFolderId = TestSite.Project, ProjectId = TestSite.Project };
            // Locally, lost records the project id as its parent, yet the server copy is expected
            // back with no parent, like the top-level folders listed above.
            var inner = new Folder { FolderId = Guid.NewGuid(), Name = "Inner", Path = Path.Combine(lost.Path, "Inner"), ParentFolderId = lost.FolderId, ProjectId = TestSite.Project };
            using (var context = new SyncContext())
            {
                // The records are tied to the single saved setting and written straight to the
                // SyncContext store, without any call to the server.
                lost.SettingId = inner.SettingId = context.Settings.Single().SettingsId;
                context.Folders.AddRange(lost, inner);
                context.SaveChanges();
            }
            Directory.CreateDirectory(inner.Path);
            File.WriteAllText(Path.Combine(inner.Path, "new3.txt"), "in folders the server lost");
            // Every address points at port 1 on the loopback, so this pass runs with the server
            // out of reach and must leave both records for the next pass.
            using (var offline = Example.Program.ComposeServices(new AuthSettings { DmsBaseUri = "http://127.0.0.1:1/", ProjectBaseUri = "http://127.0.0.1:1/", AuthorityUri = "http://127.0.0.1:1/" }))
            {
                await offline.GetRequiredService<SyncService>().PerformSync();
            }
            await site.Sync();

            Assert.Null((await folders.GetFolder(lost.FolderId)).ParentFolderId);
            Assert.Equal(lost.FolderId, (await folders.GetFolder(inner.FolderId)).ParentFolderId);
            Assert.Equal("new3.txt", (await documents.GetDocumentsInFolder(inner.FolderId)).Single().Name);
        }

        [Fact]
        public async Task AFileChangedOnBothSidesKeepsTheServerCopyAsAConflictAndUploadsTheLocalEdit()
        {
            await using var site = await TestSite.Start();
            await site.Choose("Harbour Bridge");
            await site.Sync();
            var readme = Path.Combine(site.LocalFolder, "readme.txt");
            File.WriteAllText(readme, "local edit");
            await site.Get<IDocumentController>().CreateVersion(TestSite.Readme, Guid.NewGuid(), site.TempFile("server edit"));
            await site.Sync();

            // The server's version is kept beside the file as readme-conflict-*.txt and recorded
            // in Conflicts, while the local edit becomes the newest server version.
            var conflict = Directory.GetFiles(site.LocalFolder, "readme-conflict-*.txt").Single();
            Assert.Equal("server edit", File.ReadAllText(conflict));
            using (var context = new SyncContext())
            {
                Assert.Equal(conflict, context.Conflicts.Single().ConflictPath);
            }
            var remote = await site.Get<IDocumentController>().GetDocument(TestSite.Readme);
            Assert.Equal("local edit", await ReadRemote(site, TestSite.Readme, remote.VersionId));

            // A further pass must not upload the conflict copy as a new document.
            await site.Sync();
            Assert.DoesNotContain(await site.Get<IDocumentController>().GetDocumentsInFolder(TestSite.Project), d => d.Name.Contains("conflict"));
        }

        [Fact]
        public async Task AnotherLocalFolderMovesTheFilesAndTheRecordedPaths()
        {
            await using var site = await TestSite.Start();
            Directory.CreateDirectory(site.LocalFolder);
            // A file already in the local folder before the first pass meets the server's
            // readme.txt and is handled as a conflict, leaving one conflict file.
            File.WriteAllText(Path.Combine(site.LocalFolder, "readme.txt"), "was here first");
            await site.Choose("Harbour Bridge");
            await site.Sync();
            Assert.Single(Directory.GetFiles(site.LocalFolder, "readme-conflict-*.txt"));

            var moved = Path.Combine(site.Home, "moved");
            // Choosing the same project with another folder moves the files, the Git repository
            // and every recorded path, conflict paths included, while keeping the one conflict and
            // all four document records.
            await site.Choose("Harbour Bridge", moved);

            Assert.False(Directory.Exists(site.LocalFolder));
            Assert.True(File.Exists(Path.Combine(moved, "Drawings", "Structural", "beams.txt")));
            Assert.True(LibGit2Sharp.Repository.IsValid(moved));
            using (var context = new SyncContext())
            {
                Assert.All(context.Folders.Select(f => f.Path).AsEnumerable()
                    .Concat(context.Documents.Select(d => d.Path))
                    .Concat(context.Conflicts.Select(c => c.ConflictPath)), p => Assert.StartsWith(moved, p));
                Assert.Equal(moved, context.Settings.Single().LocalRepoPath);
                Assert.Single(context.Conflicts);
                Assert.Equal(4, context.Documents.Count());
            }

            File.WriteAllText(Path.Combine(moved, "Reports", "status.txt"), "edited after the move");
            // An edit after the move is found under the new path and uploaded as a second version.
            Assert.Single(await site.Sync());
            Assert.Equal(2, (await site.Get<IDocumentController>().GetDocument(TestSite.Status)).AmountOfVersions);

            // A trailing separator names the same folder, so nothing moves.
            await site.Choose("Harbour Bridge", moved + Path.DirectorySeparatorChar);
            Assert.Equal("edited after the move", File.ReadAllText(Path.Combine(moved, "Reports", "status.txt")));

            // Deselecting everything removes the saved settings.
            await site.Get<ConfigurationService>().SaveSyncSettings(Array.Empty<SyncSettings>(), Array.Empty<SyncSettingDto>(), false);
            // With no settings left the pass has nothing to sync and gives back no entries.
            Assert.Empty(await site.Sync());
        }

        [Fact]
        public async Task StopCancelsARunningPassAndTheNextPassRunsToTheEnd()
        {
            await using var site = await TestSite.Start();
            await site.Choose("Harbour Bridge");
            var syncService = site.Get<SyncService>();
            // The sink calls Stop as soon as a message starting with "Downloading document" is
            // written. The minimum level is Debug so that messages down to that level reach the
            // sink.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug()
                .WriteTo.Sink(new DelegateSink(e => { if (e.MessageTemplate.Text.StartsWith("Downloading document")) syncService.Stop(); }))
                .CreateLogger();
            try
            {
                // Stopped at its first download, the pass gives back nothing and has written no
                // text file.
                Assert.Empty(await syncService.PerformSync());
                Assert.Empty(Directory.GetFiles(site.LocalFolder, "*.txt", SearchOption.AllDirectories));
            }
            finally
            {
                // The logger is reset before the second pass, so Stop is not called again, and
                // that pass on the same SyncService must run in full and write all four files.
                Log.Logger = Serilog.Core.Logger.None;
            }

            Assert.Single(await syncService.PerformSync());
            Assert.Equal(4, Directory.GetFiles(site.LocalFolder, "*.txt", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public async Task RemoteNamesThatEscapeTheirFolderAreSkipped()
        {
            await using var site = await TestSite.Start();
            var escapingDocument = Guid.NewGuid();
            // Both names use ../ to lead out of their folder: the folder would land beside the
            // local folder in the home, and the document would move from Drawings up into the
            // local folder itself. The stub takes both names as given.
            await site.Get<IFolderController>().CreateFolder(Guid.NewGuid(), "../escaped", null, TestSite.Project);
            await site.Get<IDocumentController>().CreateDocument(escapingDocument, TestSite.Drawings, "../escaped.txt", TestSite.Project);
            await site.Get<IDocumentController>().CreateVersion(escapingDocument, Guid.NewGuid(), site.TempFile("outside"));
            await site.Choose("Harbour Bridge");
            await site.Sync();

            Assert.False(Directory.Exists(Path.Combine(site.Home, "escaped")));
            Assert.False(File.Exists(Path.Combine(site.LocalFolder, "escaped.txt")));
            // The rest of the pass still runs, so the ordinary document in Drawings is downloaded.
            Assert.True(File.Exists(Path.Combine(site.LocalFolder, "Drawings", "overview.txt")));
        }
    }
}
