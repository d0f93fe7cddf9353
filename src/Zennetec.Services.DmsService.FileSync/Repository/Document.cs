using System;

namespace Zennetec.Services.DmsService.FileSync.Repository
{
    /// <summary>
    /// A synced document, its local path and the remote version the local file stands for.
    /// </summary>
    public class Document
    {
        public Guid DocumentId { get; set; }

        public Guid LastVersionId { get; set; }

        public Guid FolderId { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public DateTime LastUpdated { get; set; }
    }
}
