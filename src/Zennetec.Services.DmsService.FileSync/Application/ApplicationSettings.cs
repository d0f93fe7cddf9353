namespace Zennetec.Services.DmsService.FileSync.Application
{
    /// <summary>
    /// Application-wide settings handed to the sync workers.
    /// </summary>
    public class ApplicationSettings
    {
    }
}
