using System;
using System.Collections.Generic;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Models
{
    /// <summary>
    /// A DMS folder as the server returns it, with the state of its node in the folder tree.
    /// Real folders come with IsProjectFolder true; a project node built by the client has it false.
    /// </summary>
    public class FolderDto
    {
        public Guid FolderId { get; set; }

        public Guid? ParentFolderId { get; set; }

        public Guid? ProjectId { get; set; }

        public string Name { get; set; }

        public bool IsProjectFolder { get; set; }

        public bool HasSubfolders { get; set; }

        public IEnumerable<FolderDto> Subfolders { get; set; }

        public DateTime? DeletedAt { get; set; }

        public bool IsChecked { get; set; }

        public bool IsOpen { get; set; }

        public bool IsEnabled { get; set; }
    }
}
