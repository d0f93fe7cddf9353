/*
 * Maps each IDocumentController method onto one relative URL under api/documents/ and one
 * ControllerBase helper. Every result therefore follows the base class rules: null or false on any
 * failed call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Application;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers
{
    /// <summary>
    /// Requests to the document endpoints, including the content of document versions.
    /// </summary>
    public class DocumentController : ControllerBase, IDocumentController
    {
        private const string DocumentApiPrefix = "api/documents/";

        public DocumentController(AuthenticationService authService, HttpClient httpClient) : base(authService, httpClient) { }

        public Task<IEnumerable<DocumentDto>> GetDocumentsInFolder(Guid folderId, CancellationToken token = default)
        {
            // The folder id goes into the query string in the default hyphenated Guid form.
            return GetRequest<IEnumerable<DocumentDto>>(DocumentApiPrefix + $"?folderId={folderId}", token);
        }

        public Task<DocumentDto> GetDocument(Guid documentId, CancellationToken token = default)
        {
            return GetRequest<DocumentDto>(DocumentApiPrefix + documentId, token);
        }

        public Task<bool> DownloadDocument(Guid documentId, Guid versionId, string path, CancellationToken token = default)
        {
            // Download and CreateVersion use the same version URL. A GET writes the bytes to path,
            // and a POST sends the file's raw bytes.
            return DownloadRequest(DocumentApiPrefix + $"{documentId}/versions/{versionId}", path, token);
        }

        public Task<bool> CreateDocument(Guid documentId, Guid folderId, string name, Guid? projectId, CancellationToken token = default)
        {
            // The anonymous object's property names become the JSON keys, and a null ProjectId is
            // sent as null.
            return PostRequest(DocumentApiPrefix, new { DocumentId = documentId, FolderId = folderId, Name = name, ProjectId = projectId }, token);
        }

        public Task<bool> CreateVersion(Guid documentId, Guid versionId, string filePath, CancellationToken token = default)
        {
            return UploadRequest(DocumentApiPrefix + $"{documentId}/versions/{versionId}", filePath, token);
        }

        public Task<bool> DeleteDocument(Guid documentId)
        {
            // The delete takes no token, matching DeleteRequest.
            return DeleteRequest(DocumentApiPrefix + documentId);
        }
    }
}
