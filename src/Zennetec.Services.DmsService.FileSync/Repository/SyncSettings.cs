using System;
using System.ComponentModel.DataAnnotations;

namespace Zennetec.Services.DmsService.FileSync.Repository
{
    /// <summary>
    /// A remote project or folder that syncs to a local git repository. A new one has an empty
    /// SettingsId until it is saved.
    /// </summary>
    public class SyncSettings
    {
        [Key]
        public Guid SettingsId { get; set; }

        public Guid? ProjectId { get; set; }

        public Guid RemoteFolderId { get; set; }

        public string RemoteFolderName { get; set; }

        public string LocalRepoPath { get; set; }

        public bool IsProjectScoped { get; set; }

        public bool ShouldAddRootFolder { get; set; }

        /// <summary>
        /// True until the first sync pass of this setting has run
        /// </summary>
        public bool IsNewSync { get; set; }
    }
}
