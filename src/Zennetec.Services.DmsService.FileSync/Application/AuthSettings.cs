namespace Zennetec.Services.DmsService.FileSync.Application
{
    /// <summary>
    /// Where the DMS and the sign-in service are, and the credentials to sign in with.
    /// </summary>
    public class AuthSettings
    {
        public string DmsBaseUri { get; set; }

        public string ProjectBaseUri { get; set; }

        public string AuthorityUri { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
