using DmsServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zennetec.Services.DmsService.FileSync.Application;
using Zennetec.Services.DmsService.FileSync.Repository;
using Zennetec.Services.DmsService.FileSync.Services;

// The tests share HOME, the process's one setting for where the SQLite store lives.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zennetec.Services.DmsService.FileSync.Tests
{
    /// <summary>
    /// One test's world: a fresh HOME, a fresh DMS stand-in on a loopback port, and the library
    /// composed by the example's own code.
    /// </summary>
    internal sealed class TestSite : IAsyncDisposable
    {
        public static readonly Guid Project = Guid.Parse("a0000000-0000-0000-0000-000000000001");
        public static readonly Guid Drawings = Guid.Parse("f0000000-0000-0000-0000-000000000011");
        public static readonly Guid Structural = Guid.Parse("f0000000-0000-0000-0000-000000000012");
        public static readonly Guid Reports = Guid.Parse("f0000000-0000-0000-0000-000000000013");
        public static readonly Guid Readme = Guid.Parse("d0000000-0000-0000-0000-000000000001");
        public static readonly Guid Overview = Guid.Parse("d0000000-0000-0000-0000-000000000002");
        public static readonly Guid Status = Guid.Parse("d0000000-0000-0000-0000-000000000004");

        private WebApplication _server;

        public string Home { get; } = UseFreshHome();

        public ServiceProvider Services { get; private set; }

        public string LocalFolder => Path.Combine(Home, "sync");

        public static async Task<TestSite> Start(string password = "demo-password")
        {
            var site = new TestSite();
            site._server = DmsStub.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await site._server.StartAsync();
            var address = site._server.Urls.First();
            site.Services = Example.Program.ComposeServices(new AuthSettings { DmsBaseUri = address, ProjectBaseUri = address, AuthorityUri = address, UserName = "demo", Password = password });
            return site;
        }

        public static string UseFreshHome()
        {
            var home = Path.Combine(Path.GetTempPath(), "filesync-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            return home;
        }

        public T Get<T>() => Services.GetRequiredService<T>();

        /// <summary>
        /// Picks the named project or organization folder for a local folder, as the example does.
        /// </summary>
        public async Task Choose(string name, string localFolder = null)
        {
            Assert.Null(await Example.Program.SaveChoice(Services, name, localFolder ?? LocalFolder));
        }

        public Task<IEnumerable<SyncSettings>> Sync() => Get<SyncService>().PerformSync();

        /// <summary>
        /// A file with the given text, for uploads made as another DMS user would.
        /// </summary>
        public string TempFile(string text)
        {
            var path = Path.Combine(Home, Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, text);
            return path;
        }

        public async ValueTask DisposeAsync()
        {
            await Services.DisposeAsync();
            await _server.DisposeAsync();
        }
    }

    /// <summary>
    /// Hands each Serilog event to the test.
    /// </summary>
    internal sealed class DelegateSink : ILogEventSink
    {
        private readonly Action<LogEvent> _onEvent;

        public DelegateSink(Action<LogEvent> onEvent) => _onEvent = onEvent;

        public void Emit(LogEvent logEvent) => _onEvent(logEvent);
    }
}
