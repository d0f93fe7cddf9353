using System.IO;

namespace Zennetec.Services.DmsService.FileSync.Helpers
{
    public static class DataHelper
    {
        //Folder for the application's files
        public static string GetDataFolder()
        {
            //Folder location
            var dataFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".prostream");

            //Create folder if not exists
            if (!Directory.Exists(dataFolder))
            {
                // CreateDirectory also creates any missing parent folders; the Exists check only
                // skips the call when the folder is already there.
                Directory.CreateDirectory(dataFolder);
            }

            return dataFolder;
        }

        /// <summary>
        /// Removes all files and subfolders of a folder
        /// </summary>
        /// <param name="path">Folder to clean</param>
        /// <param name="keepFolder">The folder that should not be deleted</param>
        public static void RemoveFolder(string path, string? keepFolder = null)
        {
            var files = Directory.GetFiles(path);
            var folders = Directory.GetDirectories(path);

            foreach (var file in files)
            {
                // Clearing attributes first lets read-only files be deleted, since File.Delete
                // throws on a read-only file.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var subfolder in folders)
            {
                // The check is an exact string match, so keepFolder must be given in the same form
                // Directory.GetDirectories returns (full path built from the same base path) or it
                // will not be kept.
                if (keepFolder != subfolder)
                {
                    RemoveFolder(subfolder, keepFolder);
                }
            }

            // Deleting with recursive false only succeeds once the folder is empty, so the path
            // and every folder that holds the kept folder stay.
            if (keepFolder == null || (keepFolder != path && !IsSubfolder(path, keepFolder)))
            {
                Directory.Delete(path, false);
            }
        }

        /// <summary>
        /// File copy with keeping the file attributes
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        public static void DirectoryCopy(string sourceDirName, string destDirName)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = diSource.GetDirectories();

            DirectoryInfo diDest = Directory.CreateDirectory(destDirName);
            diDest.Attributes = diSource.Attributes;

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = diSource.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // A clash is renamed to "name - Copy.ext", then "name - Copy - Copy.ext" and so on,
                // so CopyTo with overwrite false never meets an existing file.
                while(File.Exists(temppath))
                    temppath = Path.Combine(destDirName, Path.GetFileNameWithoutExtension(temppath) + " - Copy" + Path.GetExtension(file.Name));

                file.CopyTo(temppath, false);

                // Attributes are reapplied after the copy so flags such as read-only or hidden
                // match the source file.
                File.SetAttributes(temppath, file.Attributes);
            }

            // Copy subdirectories and their contents to new location.
            foreach (DirectoryInfo subdir in dirs)
            {
                string temppath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, temppath);
            }
        }

        /// <summary>
        /// Check if child path is a subfolder of parent path
        /// </summary>
        /// <param name="parentPath"></param>
        /// <param name="childPath"></param>
        /// <returns></returns>
        public static bool IsSubfolder(string parentPath, string childPath)
        {
            var parent = new System.Uri(Path.TrimEndingDirectorySeparator(parentPath));

            // Starts at the child's parent, so a path is never reported as a subfolder of itself.
            for (var dir = new DirectoryInfo(childPath).Parent; dir != null; dir = dir.Parent)
            {
                // Uri equality compares the normalized paths, so separators and case of the scheme
                // are handled; parentPath's trailing separator was trimmed above.
                if (System.Uri.TryCreate(dir.FullName, System.UriKind.Absolute, out var child)
                   && child == parent)
                    return true;
            }

            return false;
        }
    }
}
