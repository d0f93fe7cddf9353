namespace Zennetec.Services.DmsService.FileSync.ViewModels
{
    /// <summary>
    /// Holds the saved UI state of one folder node, keyed by folder id in the serialized tree.
    /// </summary>
    public class FolderTreeItem
    {
        /// <summary>
        /// Gets or sets if a folder is checked
        /// </summary>
        public bool IsChecked { get; set; }
        /// <summary>
        /// Gets or sets if a folder is opened
        /// </summary>
        public bool IsOpen { get; set; }
        /// <summary>
        /// Gets or sets if a folder is enabled
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Json.NET uses this constructor when deserializing, matching JSON properties to the
        /// parameters by name, since there is no parameterless constructor.
        /// </summary>
        public FolderTreeItem(bool isChecked, bool isOpen, bool isEnabled)
        {
            IsChecked = isChecked;
            IsOpen = isOpen;
            IsEnabled = isEnabled;
        }
    }
}
