using System;

namespace Zennetec.Services.DmsService.FileSync.Repository
{
    /// <summary>
    /// A synced remote folder and its local path. The root row of a project uses the project id as FolderId.
    /// </summary>
    public class Folder
    {
        public Guid FolderId { get; set; }

        public Guid? ParentFolderId { get; set; }

        public Guid? ProjectId { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public Guid? SettingId { get; set; }
    }
}
