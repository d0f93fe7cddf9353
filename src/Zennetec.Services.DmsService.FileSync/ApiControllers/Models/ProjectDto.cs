using System;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Models
{
    /// <summary>
    /// A DMS project visible to the current user.
    /// </summary>
    public class ProjectDto
    {
        public Guid ProjectId { get; set; }

        public string Name { get; set; }
    }
}
