/*
 * Runs the client's data service and controllers against the stub server that TestSite.Start
 * brings up, covering project and folder browsing, the update check and a failed sign-in. It also
 * checks, with no server running, what RegisterHttpClients puts in the service container.
 */
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Registry;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using Zennetec.Services.DmsService.FileSync.ApiControllers;
using Zennetec.Services.DmsService.FileSync.ApiControllers.Definitions;
using Zennetec.Services.DmsService.FileSync.Application;

namespace Zennetec.Services.DmsService.FileSync.Tests
{
    public class DmsTests
    {
        [Fact]
        public async Task DataServiceBrowsesProjectsFoldersAndOrganizationFolders()
        {
            await using var site = await TestSite.Start();
            var dataService = site.Get<DataService>();

            var projects = (await dataService.GetProjects()).ToList();
            var harbour = projects.Single(p => p.Name == "Harbour Bridge");
            Assert.Equal(2, projects.Count);
            // A project comes back as a folder whose FolderId is the project id, with the
            // project's top-level folders as its subfolders.
            Assert.Equal(TestSite.Project, harbour.FolderId);
            Assert.True(harbour.HasSubfolders);
            Assert.Equal(new[] { "Drawings", "Reports" }, harbour.Subfolders.Select(f => f.Name).OrderBy(n => n));
            Assert.All(harbour.Subfolders, f => Assert.True(f.IsProjectFolder));

            Assert.Equal("Structural", (await dataService.GetFolders(TestSite.Drawings)).Single().Name);
            // With a folder id the result is that folder's children; with none it is the top level
            // outside any project, which holds only Templates.
            Assert.Equal("Templates", (await dataService.GetFolders()).Single().Name);
        }

        [Fact]
        public async Task GetUpdateReturnsANewerReleaseOnly()
        {
            await using var site = await TestSite.Start();
            var client = site.Get<IClientController>();

            var update = await client.GetUpdate("1.0.0.0", "linux");
            Assert.Equal("1.2.0", update.Version);
            Assert.Contains("linux", update.DownloadUrl);
            Assert.Null(await client.GetUpdate("1.2.0", "linux"));
        }

        [Fact]
        public async Task AWrongPasswordGivesNothingAndNoException()
        {
            await using var site = await TestSite.Start(password: "wrong");

            // The stub's token route answers 401 to the wrong password. GetProjects gives null
            // instead of throwing, so the test passes only if nothing escapes.
            Assert.Null(await site.Get<DataService>().GetProjects());
        }

        [Fact]
        public void RegisterHttpClientsGivesEachControllerItsAddressAndTheDocumentsTheirRetryPolicy()
        {
            var settings = new AuthSettings { DmsBaseUri = "http://127.0.0.1:5081/", ProjectBaseUri = "http://127.0.0.1:5082/", AuthorityUri = "http://127.0.0.1:5083/" };
            using var provider = new ServiceCollection().RegisterHttpClients(settings).BuildServiceProvider();
            var factory = provider.GetRequiredService<IHttpClientFactory>();

            Assert.IsType<ClientController>(provider.GetRequiredService<IClientController>());
            Assert.IsType<FolderController>(provider.GetRequiredService<IFolderController>());
            Assert.IsType<ProjectController>(provider.GetRequiredService<IProjectController>());
            Assert.IsType<DocumentController>(provider.GetRequiredService<IDocumentController>());
            // No server is called; each named client is looked up by its interface name. Only the
            // project controller uses ProjectBaseUri, and every client sends the version of
            // HttpClientHelper's assembly as its User-Agent product version.
            foreach (var (name, uri) in new[] { ("IClientController", settings.DmsBaseUri), ("IFolderController", settings.DmsBaseUri), ("IProjectController", settings.ProjectBaseUri), ("IDocumentController", settings.DmsBaseUri) })
            {
                var client = factory.CreateClient(name);
                Assert.Equal(new Uri(uri), client.BaseAddress);
                Assert.Equal(typeof(HttpClientHelper).Assembly.GetName().Version.ToString(), client.DefaultRequestHeaders.UserAgent.Single().Product.Version);
            }

            var registry = provider.GetRequiredService<IReadOnlyPolicyRegistry<string>>();
            // The document controller's policy is chosen by method: GET gets objectDisposedPolicy
            // and POST gets noOpPolicy.
            Assert.Same(registry["objectDisposedPolicy"], PollyHelper.DocumentControllerPolicySelector(registry, new HttpRequestMessage(HttpMethod.Get, "x")));
            Assert.Same(registry["noOpPolicy"], PollyHelper.DocumentControllerPolicySelector(registry, new HttpRequestMessage(HttpMethod.Post, "x")));
        }
    }
}
