using Example;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tvdb.Tests;

// Starts the TVDB stand-in on a free loopback port from its own data file and points the plugin at it.
public class TvdbApiFixture : IAsyncLifetime
{
    private readonly string _cacheRoot = Directory.CreateTempSubdirectory("tvdb-tests").FullName;
    private WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; Urls gives the real address only after StartAsync,
        // hence the order.
        _app = TvdbApiServer.Create("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "tvdb-data.json"));
        await _app.StartAsync();
        // Environment variables are process-wide, which is why test parallelization is disabled.
        Environment.SetEnvironmentVariable("TVDB_API_URL", _app.Urls.First());
        Environment.SetEnvironmentVariable("TVDB_API_KEY", "test-key");
    }

    /// <summary>
    /// Each call gives a new unique path under the root; the folder is not created here.
    /// </summary>
    public string NewCacheFolder() => Path.Combine(_cacheRoot, Guid.NewGuid().ToString("N"));

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        // Recursive, removing every test's cache folder along with the root.
        Directory.Delete(_cacheRoot, true);
    }
}

[CollectionDefinition("TVDB")]
public class TvdbCollection : ICollectionFixture<TvdbApiFixture>
{
}

// Each test gets the plugin as the example creates it, with a cache folder of its own.
[Collection("TVDB")]
public abstract class PluginTest
{
    protected PluginTest(TvdbApiFixture api)
    {
        Api = api;
        CacheFolder = api.NewCacheFolder();
        Host = new Host(CacheFolder);
    }

    protected string CacheFolder { get; }

    protected TvdbApiFixture Api { get; }

    protected Host Host { get; }

    protected async Task<T> Run<T>(string job, params string[] lookup)
    {
        return (T)(await Jobs.Run(Host, job, Jobs.ParseLookup(lookup)))!;
    }
}
