using System;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Models
{
    /// <summary>
    /// A DMS document with its newest version; VersionId is empty while it has no version.
    /// </summary>
    public class DocumentDto
    {
        public Guid DocumentId { get; set; }

        public Guid VersionId { get; set; }

        public Guid FolderId { get; set; }

        public string Name { get; set; }

        public DateTime? LastUpdated { get; set; }

        public int AmountOfVersions { get; set; }

        public DateTime? DeletedAt { get; set; }
    }
}
