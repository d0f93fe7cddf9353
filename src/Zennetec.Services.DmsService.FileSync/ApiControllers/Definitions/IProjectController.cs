/*
 * Defines an asynchronous contract that returns a sequence of ProjectDto items.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions
{
    /// <summary>
    /// Implementations return a task, so callers await it before enumerating the projects.
    /// </summary>
    public interface IProjectController
    {
        /// <summary>
        /// Get all user's projects
        /// </summary>
        Task<IEnumerable<ProjectDto>> GetProjects();
    }
}
