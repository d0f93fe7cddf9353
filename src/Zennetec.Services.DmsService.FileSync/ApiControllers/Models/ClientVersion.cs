namespace Zennetec.Services.DmsService.FileSync.ApiControllers.Models
{
    /// <summary>
    /// A newer release of the sync client and where to get it.
    /// </summary>
    public class ClientVersion
    {
        public string Version { get; set; }

        public string DownloadUrl { get; set; }
    }
}
