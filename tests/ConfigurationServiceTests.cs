/*
 * Checks that SetInitialState puts the check marks and open state written by SaveTreeViewState
 * back onto a tree of new objects that carry the same ids. It also checks that with nothing saved
 * it restores nothing and returns 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xunit;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Application;

namespace Zennetec.Services.DmsService.FileSync.Tests
{
    public class ConfigurationServiceTests
    {
        private static readonly Guid Parent = Guid.NewGuid(), ChildA = Guid.NewGuid(), ChildB = Guid.NewGuid(), Sibling = Guid.NewGuid();

        /// <summary>
        /// Both trees share the static ids. isChecked sets the parent, its two children and the
        /// parent's IsOpen, while the sibling is never checked.
        /// </summary>
        private static ObservableCollection<FolderDto> Tree(bool isChecked)
        {
            var children = new List<FolderDto> { new FolderDto { FolderId = ChildA, IsChecked = isChecked }, new FolderDto { FolderId = ChildB, IsChecked = isChecked } };
            return new ObservableCollection<FolderDto>
            {
                new FolderDto { FolderId = Parent, HasSubfolders = true, IsOpen = isChecked, IsChecked = isChecked, Subfolders = children },
                new FolderDto { FolderId = Sibling, IsEnabled = true }
            };
        }

        [Fact]
        public async Task TreeStateIsSavedAndRestoredOnAFreshTreeCountingACheckedParentOnce()
        {
            TestSite.UseFreshHome();
            var saved = Tree(isChecked: true);
            await new ConfigurationService(null).SaveTreeViewState(new ObservableCollection<FolderDto>(), saved);

            var fresh = Tree(isChecked: false);
            var count = await new ConfigurationService(null).SetInitialState(fresh);

            // Three folders were checked when saved, yet the count is 1: a checked parent is
            // counted once, and its children still come back checked with it.
            Assert.Equal(1, count);
            Assert.True(fresh[0].IsChecked && fresh[0].IsOpen);
            Assert.All(fresh[0].Subfolders, f => Assert.True(f.IsChecked));
            Assert.False(fresh[1].IsChecked);
            Assert.True(fresh[1].IsEnabled);
        }

        [Fact]
        public async Task NothingSavedRestoresNothing()
        {
            TestSite.UseFreshHome();
            var fresh = Tree(isChecked: false);

            Assert.Equal(0, await new ConfigurationService(null).SetInitialState(fresh));
            Assert.False(fresh[0].IsChecked);
        }
    }
}
