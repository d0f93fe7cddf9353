namespace Zennetec.Services.DmsService.FileSync.Workers
{
    /// <summary>
    /// <para>A enum to help the worker process handle the next step once started</para>
    /// <para>Note: this is not http Status code</para>
    /// <para>in httpRequest clinet: connection errors, cancelation and timout(408) errors are concedered as LocalStorageErrors and cause a rescedule </para>
    /// </summary>
    public enum SyncResult
    {
        /// <summary>
        /// No error
        /// </summary>
        Ok,

        /// <summary>
        /// <para>The user will be notified in UI, and pop up a message</para>
        /// <para>To be recieved from Http responses as status code lies between [401, 4xx, 500, 504]</para>
        /// <para>To be thrown within local sync algorithm</para>
        /// </summary>
        RemoteError,

        /// <summary>
        /// The worker will try again and the user will notbe notified, typically due
        /// to filaure with local storage system
        /// </summary>
        ClientError,

        /// <summary>
        /// <para>A file path is to be renamed automatically, due to a coonfiguration"copy" suffex to encounter naming conficts within a project</para>
        /// <para>A merge is required</para>
        /// </summary>
        Conflict
    }
}
