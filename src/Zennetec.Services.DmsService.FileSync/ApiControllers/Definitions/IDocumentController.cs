using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions
{
    /// <summary>
    /// Contract for reading, downloading and uploading DMS documents; a failed call returns null or false.
    /// </summary>
    public interface IDocumentController
    {
        Task<IEnumerable<DocumentDto>> GetDocumentsInFolder(Guid folderId, CancellationToken token = default);

        Task<DocumentDto> GetDocument(Guid documentId, CancellationToken token = default);

        /// <summary>
        /// Writes the content of a document version to the given path
        /// </summary>
        Task<bool> DownloadDocument(Guid documentId, Guid versionId, string path, CancellationToken token = default);

        Task<bool> CreateDocument(Guid documentId, Guid folderId, string name, Guid? projectId, CancellationToken token = default);

        /// <summary>
        /// Uploads the file at filePath as the newest version of the document
        /// </summary>
        Task<bool> CreateVersion(Guid documentId, Guid versionId, string filePath, CancellationToken token = default);

        Task<bool> DeleteDocument(Guid documentId);
    }
}
