/*
 * Reads the projects the signed-in user can see with one GET to api/projects/. Through
 * ControllerBase any failure comes back as null, which callers must check.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Application;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers
{
    /// <summary>
    /// Requests to the project endpoints.
    /// </summary>
    public class ProjectController : ControllerBase, IProjectController
    {
        private const string ProjectApiPrefix = "api/projects/";

        public ProjectController(AuthenticationService authService, HttpClient httpClient) : base(authService, httpClient) { }

        public Task<IEnumerable<ProjectDto>> GetProjects()
        {
            // The prefix alone is the URL, so the list is requested from the collection root.
            return GetRequest<IEnumerable<ProjectDto>>(ProjectApiPrefix);
        }
    }
}
