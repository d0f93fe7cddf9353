namespace Zennetec.Services.DmsService.FileSync.ApiControllers
{
    /// <summary>
    /// How an API call ended, in the terms of <see cref="Workers.SyncResult"/>.
    /// </summary>
    public enum ResponseCategory
    {
        /// <summary>
        /// The server answered with a success status
        /// </summary>
        Success,

        /// <summary>
        /// The server answered with an error status, such as 401, 404 or 500
        /// </summary>
        RemoteError,

        /// <summary>
        /// No answer came: the connection failed, timed out or the call was cancelled
        /// </summary>
        ClientError
    }
}
