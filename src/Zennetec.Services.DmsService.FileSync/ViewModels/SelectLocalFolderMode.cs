namespace Zennetec.Services.DmsService.FileSync.ViewModels
{
    /// <summary>
    /// Picks which local folders may be offered: organization level allows local or remote project
    /// folders, project level allows only local folders.
    /// </summary>
    public enum SelectLocalFolderMode
    {
        /// <summary>
        /// The current folder is organizationRoot/orgainzation/_local/dms/userName/ con we pick it either local or remote project folders, we will give the user a chose to
        /// </summary>
        Organization,

        /// <summary>
        /// The current folder is must be organizationRoot/orgainzation/myProject/_local/dms/userName/ so we can just pick the localFolders
        /// </summary>
        Project
    }
}
