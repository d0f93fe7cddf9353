using System;

namespace Zennetec.Services.DmsService.FileSync.Repository
{
    /// <summary>
    /// A conflict copy written by the sync; a document can have more than one.
    /// </summary>
    public class ConflictedDocument
    {
        public int ConflictedDocumentId { get; set; }

        public Guid DocumentId { get; set; }

        public Guid VersionId { get; set; }

        public string ConflictPath { get; set; }
    }
}
