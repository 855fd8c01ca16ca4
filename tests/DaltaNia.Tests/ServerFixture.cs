using DaltaNia.Stubs.AdServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaNia.Tests;

/// <summary>
/// One stand-in ad server for the whole run; the library is pointed at it by its setting.
/// The library's managers are static, so every test class shares this collection.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public const string AppId = "demo-app";
    public const string Secret = "demo-secret";

    public StandInAdServer Server { get; }

    public ServerFixture()
    {
        Server = StandInAdServer.Start();
        Environment.SetEnvironmentVariable("DALTANIA_API_BASE", Server.BaseAddress);
    }

    /// <summary>Initializes the library with the good credentials, as the calling app does first.</summary>
    public async Task InitializeAsync()
    {
        var result = await ApplicationManager.Initialize(AppId, Secret);
        Assert.True(result.ReturnValue, result.Message);
    }

    /// <summary>The bodies of the reports the server recorded on the route that mention the text.</summary>
    public List<string> Reported(string route, string text) =>
        Server.Reports.Where(r => r.Route == route && r.Body.ToString().Contains(text)).Select(r => r.Body.ToString()).ToList();

    public void Dispose() => Server.Dispose();
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
