/*
 * Tests helper rules that need no server: DataHelper's path checks, copying and removal on real
 * folders under a fresh home, how ViewModelsHelper reads a folder tree, and logging of a task
 * exception nobody observed.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Helpers;

namespace Zennetec.Services.DmsService.FileSync.Tests
{
    public class RuleTests
    {
        [Fact]
        public void DataHelperTellsSubfoldersKeepsAFolderWhileRemovingAndRenamesCopiesThatClash()
        {
            var home = TestSite.UseFreshHome();
            var root = Path.Combine(home, "root");
            var kept = Path.Combine(root, "x", "kept");
            Directory.CreateDirectory(kept);
            Directory.CreateDirectory(Path.Combine(root, "other"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "root file");
            File.WriteAllText(Path.Combine(kept, "b.txt"), "kept file");

            // The deeper folder does not exist, so IsSubfolder needs no existing folder. Root is
            // not its own subfolder, and root + "2" starts with root's text but is a sibling.
            Assert.True(DataHelper.IsSubfolder(root, Path.Combine(kept, "deeper")));
            Assert.False(DataHelper.IsSubfolder(root, root));
            Assert.False(DataHelper.IsSubfolder(root, root + "2"));

            var copy = Path.Combine(home, "copy");
            Directory.CreateDirectory(copy);
            File.WriteAllText(Path.Combine(copy, "a.txt"), "already there");
            // a.txt already exists in copy, so DirectoryCopy leaves it untouched and writes root's
            // a.txt as "a - Copy.txt".
            DataHelper.DirectoryCopy(root, copy);
            Assert.Equal("already there", File.ReadAllText(Path.Combine(copy, "a.txt")));
            Assert.Equal("root file", File.ReadAllText(Path.Combine(copy, "a - Copy.txt")));

            // Removing around a kept folder leaves the folders that hold it in place.
            DataHelper.RemoveFolder(root, kept);
            Assert.True(File.Exists(Path.Combine(kept, "b.txt")));
            Assert.False(File.Exists(Path.Combine(root, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "other")));
        }

        [Fact]
        public async Task ACheckedParentStandsForItsSubtreeAndFindFolderSearchesTheWholeTree()
        {
            var deep = new FolderDto { FolderId = Guid.NewGuid(), IsChecked = true };
            var checkedParent = new FolderDto { FolderId = Guid.NewGuid(), IsChecked = true, HasSubfolders = true, Subfolders = new List<FolderDto> { new FolderDto { IsChecked = true } } };
            var uncheckedParent = new FolderDto { FolderId = Guid.NewGuid(), HasSubfolders = true, Subfolders = new List<FolderDto> { deep, new FolderDto() } };
            var tree = new ObservableCollection<FolderDto> { checkedParent, uncheckedParent, new FolderDto() };

            // checkedParent is returned without its checked child, because a checked parent stands
            // for its subtree. deep is found under an unchecked parent, and results come in tree
            // order.
            Assert.Equal(new[] { checkedParent, deep }, ViewModelsHelper.GetSelectedFoldersFromTree(tree));
            Assert.Same(deep, await ViewModelsHelper.FindFolder(tree, deep.FolderId));
            Assert.Null(await ViewModelsHelper.FindFolder(tree, Guid.NewGuid()));
            // Every node counts: three roots, one child under checkedParent and two under
            // uncheckedParent make 6.
            Assert.Equal(6, ViewModelsHelper.ConvertTreeToList(tree).Count);
        }

        /// <summary>
        /// NoInlining keeps the faulted task out of the test's frame, so nothing holds it after
        /// return and the collector can finalize it, which is when an unobserved exception is
        /// raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoseAFaultedTask() => Task.FromException(new InvalidOperationException("lost"));

        [Fact]
        public void AnUnobservedTaskExceptionIsLogged()
        {
            var logged = false;
            // Log.Logger is global. The sink fires only for an UnobservedTaskException entry whose
            // inner exception is the lost one, since the event wraps the fault in an
            // AggregateException.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(new DelegateSink(e => logged |= e.MessageTemplate.Text == "UnobservedTaskException" && e.Exception?.InnerException?.Message == "lost")).CreateLogger();
            try
            {
                LoggingHelper.AddUnhandledExceptionLogging();
                // Finalization timing is not guaranteed, so a task is lost and collected up to ten
                // times until the entry shows up.
                for (var i = 0; i < 10 && !logged; i++)
                {
                    LoseAFaultedTask();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                Assert.True(logged);
            }
            finally
            {
                // Resetting the global logger keeps this sink from seeing other tests' entries.
                Log.Logger = Serilog.Core.Logger.None;
            }
        }
    }
}
