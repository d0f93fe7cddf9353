/*
 * Asks the server for client update information for a given version and platform. It sends a GET
 * through the request helper of the base controller, which also receives the authentication
 * service and the HTTP client.
 */
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Application;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers
{
    public class ClientController : ControllerBase, IClientController
    {
        private const string ClientApiPrefix = "api/syncclient/";

        public ClientController(AuthenticationService authService, HttpClient httpClient) : base(authService, httpClient) { }

        public Task<ClientVersion> GetUpdate(string currentVersion, string platform)
        {
            // The version and platform are interpolated into the query string as they stand, after
            // the shared "api/syncclient/" prefix.
            return GetRequest<ClientVersion>(ClientApiPrefix + $"version?currentVersion={currentVersion}&platform={platform}");
        }
    }
}
