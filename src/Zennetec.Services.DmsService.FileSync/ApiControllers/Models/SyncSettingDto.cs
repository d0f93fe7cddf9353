using System;
using Zennetec.Services.DmsService.FileSync.Repository;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Models
{
    /// <summary>
    /// A sync setting as the settings dialog shows it, paired with the local folder the user chose.
    /// </summary>
    public class SyncSettingDto
    {
        public string LocalRepoPath { get; set; }

        public Guid RemoteFolderId { get; set; }

        public string RemoteFolderName { get; set; }

        public bool ShouldAddRootFolder { get; set; }

        public bool IsSubFolder { get; set; }

        public SyncSettings Settings { get; set; }
    }
}
