using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;

namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions
{
    /// <summary>
    /// Contract for the sync-client endpoints.
    /// </summary>
    public interface IClientController
    {
        /// <summary>
        /// Returns the newest release for the platform when it is newer than currentVersion, else null
        /// </summary>
        Task<ClientVersion> GetUpdate(string currentVersion, string platform);
    }
}
