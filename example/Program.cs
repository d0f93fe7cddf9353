/*
 * Runs the library's setup and one sync from the command line with five arguments: server address,
 * user, password, the name of a project or organization folder, and a local folder. SaveChoice
 * loads both folder trees through DataService, restores the saved checked state, checks the named
 * top-level node and saves its sync settings with the local folder. Only when that succeeds does
 * Main run one SyncService pass and then ask IClientController for a newer release. Exit code 2
 * means wrong arguments, 1 a failed choice and 0 a finished run.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Models;
using Zennetec.Services.DmsService.FileSync.Application;
using Zennetec.Services.DmsService.FileSync.Helpers;
using Zennetec.Services.DmsService.FileSync.Services;
using Zennetec.Services.DmsService.FileSync.Workers;

namespace Zennetec.Services.DmsService.FileSync.Example
{
    /// <summary>
    /// Does the Windows app's part from the console: picks a project or organization folder with a
    /// local folder, saves the sync settings, runs one sync pass and checks for an update.
    /// </summary>
    internal static class Program
    {
        internal static async Task<int> Main(string[] args)
        {
            // Any count other than exactly five prints the usage and returns 2, before the logger
            // is set up.
            if (args.Length != 5)
            {
                Console.WriteLine("Usage: <server address> <user> <password> <project or organization folder> <local folder>");
                return 2;
            }

            // The static Serilog logger is assigned before anything else runs, so every later Log
            // call in the library writes to the console.
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            LoggingHelper.AddUnhandledExceptionLogging();
            try
            {
                // One server address serves as the DMS, project and sign-in base. The using
                // declaration disposes the provider, and with it the singletons, when the try
                // block ends, before the finally flushes the log.
                using var provider = ComposeServices(new AuthSettings { DmsBaseUri = args[0], ProjectBaseUri = args[0], AuthorityUri = args[0], UserName = args[1], Password = args[2] });
                // A relative local folder is made absolute against the current directory, so the
                // stored path does not depend on where the tool is started. For example, docs run
                // from C:\work becomes C:\work\docs.
                var choice = await SaveChoice(provider, args[3], Path.GetFullPath(args[4]));
                // A non-null result is the reason nothing was saved, so the sync is skipped and 1
                // is returned.
                if (choice != null)
                {
                    Console.WriteLine(choice);
                    return 1;
                }

                var syncService = provider.GetRequiredService<SyncService>();
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling the event keeps the process alive, so the running pass can stop
                    // and return the settings already synced instead of the process ending at
                    // once.
                    e.Cancel = true;
                    syncService.Stop();
                };
                foreach (var setting in await syncService.PerformSync())
                {
                    Console.WriteLine($"Synced {setting.RemoteFolderName} to {setting.LocalRepoPath}");
                }

                // Only Windows and macOS are tested; every other system is reported as linux.
                var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
                // The current version is that of the library assembly holding SyncService, in
                // four-part form such as 1.2.0.0.
                var update = await provider.GetRequiredService<IClientController>().GetUpdate(typeof(SyncService).Assembly.GetName().Version.ToString(), platform);
                Console.WriteLine(update == null ? "The client is up to date." : $"Version {update.Version} is available at {update.DownloadUrl}");
                return 0;
            }
            finally
            {
                // Flushing in finally writes buffered log events on every return path and on an
                // exception.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// The library's services and workers, composed as the app composes them.
        /// </summary>
        internal static ServiceProvider ComposeServices(AuthSettings authSettings)
        {
            var services = new ServiceCollection();
            // The HTTP clients get the command-line settings. Every other service is a singleton,
            // so SyncService and SaveChoice share one ConfigurationService and one set of workers.
            services.RegisterHttpClients(authSettings);
            services.AddSingleton<ApplicationSettings>();
            services.AddSingleton<DataService>();
            services.AddSingleton<ConfigurationService>();
            services.AddSingleton<FolderSyncWorker>();
            services.AddSingleton<DocumentSyncWorker>();
            services.AddSingleton<SyncService>();
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Restores both trees, checks the named project or organization folder and saves the sync
        /// settings with the local folder, as the settings dialog does. Returns what went wrong, or
        /// null when the settings were saved.
        /// </summary>
        internal static async Task<string> SaveChoice(IServiceProvider provider, string name, string localFolder)
        {
            var dataService = provider.GetRequiredService<DataService>();
            var projects = await dataService.GetProjects();
            var organizationFolders = await dataService.GetFolders();
            // Either list being null stops here, before any setting or tree state is saved.
            if (projects == null || organizationFolders == null)
            {
                return "The DMS could not be read: check the server address, the user name and the password. Nothing was saved.";
            }

            var projectTree = new ObservableCollection<FolderDto>(projects);
            var organizationTree = new ObservableCollection<FolderDto>(organizationFolders);
            var configurationService = provider.GetRequiredService<ConfigurationService>();
            // Each tree gets its saved state back. The two results are added and printed as the
            // number of restored checked folders.
            var restored = await configurationService.SetInitialState(projectTree) + await configurationService.SetInitialState(organizationTree);
            Console.WriteLine($"Restored {restored} checked folder(s) from the saved tree state.");

            // Only top-level nodes are matched, by exact case-sensitive name. Projects are
            // searched first, so a project and an organization folder with the same name resolve
            // to the project.
            var node = projectTree.FirstOrDefault(f => f.Name == name) ?? organizationTree.FirstOrDefault(f => f.Name == name);
            if (node == null)
            {
                return $"No project or organization folder is named \"{name}\". Nothing was saved.";
            }

            node.IsChecked = true;
            // The tree that holds the node decides both which tree is read for selected folders
            // and the project flag passed to GetSyncSettings.
            var isProject = projectTree.Contains(node);
            var selected = ViewModelsHelper.GetSelectedFoldersFromTree(isProject ? projectTree : organizationTree);
            var settings = configurationService.GetSyncSettings(selected, isProject);
            // Only the setting whose remote folder is the chosen node gets the new local folder;
            // every other selected setting keeps its stored path.
            var submitted = settings.Select(s => new SyncSettingDto
            {
                Settings = s,
                RemoteFolderId = s.RemoteFolderId,
                RemoteFolderName = s.RemoteFolderName,
                LocalRepoPath = s.RemoteFolderId == node.FolderId ? localFolder : s.LocalRepoPath
            }).ToList();
            await configurationService.SaveSyncSettings(settings, submitted, false);
            await configurationService.SaveTreeViewState(organizationTree, projectTree);
            return null;
        }
    }
}
