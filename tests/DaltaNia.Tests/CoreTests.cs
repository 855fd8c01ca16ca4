/*
 * Tests the library's core pieces against the shared StandInAdServer of the "server" collection:
 * request signing, the JSON mapping of Advertisement, transport failure results, the file cache,
 * and AdPreloader's per-unit context list. The preload tests first call the fixture's
 * InitializeAsync, and most of them clear the unit's contexts so that earlier tests leave nothing
 * behind. AdPreloader and FileCache.Instance are static and shared, so these tests rely on running
 * one at a time, which the assembly's CollectionBehavior setting arranges.
 */
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Stubs.AdServer;
using DaltaNia.Utilities;
using DaltaNia.Utilities.Cache;
using Xunit;

namespace DaltaNia.Tests;

[Collection("server")]
public sealed class CoreTests
{
    private readonly ServerFixture _fixture;

    public CoreTests(ServerFixture fixture) => _fixture = fixture;

    [Fact]
    public void Sign_IsLowerCaseHexHmacSha256()
    {
        // The expected value is the HMAC-SHA256 of the message under the key, written as
        // lower-case hex, so any change of letter case or text encoding in Sign breaks this
        // equality.
        Assert.Equal("f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8",
            MTransport.Sign("key", "The quick brown fox jumps over the lazy dog"));
    }

    [Fact]
    public void Json_RoundTripsThroughTheDataMemberNames_AndRejectsMalformedText()
    {
        // The keys are the camel-case data member names, not the C# property names, and
        // media.image.url checks that nested objects map too.
        const string json = "{\"resourceId\":\"r1\",\"materialId\":\"m1\",\"rewardId\":\"w1\",\"media\":{\"image\":{\"url\":\"http://x/a.png\"}}}";
        Assert.True(JsonParseHelper.Deserialize(json, out Advertisement ad));
        Assert.Equal("r1", ad.ResourceId);
        Assert.Equal("http://x/a.png", ad.Media.Image.Url);

        // Serializing writes the data member names back, so the text holds "materialId" and parses
        // again into an equal RewardId.
        Assert.True(JsonParseHelper.Serialize(ad, out var text));
        Assert.Contains("\"materialId\":\"m1\"", text);
        Assert.True(JsonParseHelper.Deserialize(text, out Advertisement again));
        Assert.Equal("w1", again.RewardId);

        // Malformed text gives false instead of throwing.
        Assert.False(JsonParseHelper.Deserialize("{not json", out Advertisement _));
    }

    [Fact]
    public async Task FailedRequest_GivesAnErrorResult()
    {
        // The old value is restored in finally so later tests in the shared collection still reach
        // the fixture's server.
        var previous = Environment.GetEnvironmentVariable("DALTANIA_API_BASE");
        // A port that was free a moment ago: nothing answers there.
        var unused = StandInAdServer.Start();
        var address = unused.BaseAddress;
        // Disposing frees the port, so the request fails to connect at all rather than getting an
        // HTTP error status.
        unused.Dispose();
        Environment.SetEnvironmentVariable("DALTANIA_API_BASE", address);
        try
        {
            ApiResult result = await new MTransport("events").PostAsync<object>(new Dictionary<string, object>());
            // A connection failure comes back as ReturnValue false with Code -1, not as an
            // exception.
            Assert.False(result.ReturnValue);
            Assert.Equal(-1, result.Code);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALTANIA_API_BASE", previous);
        }
    }

    [Fact]
    public async Task Cache_DownloadsOnce_ThenHandsBackTheLocalFile()
    {
        // A server of its own: its address, and so the cache key, is new.
        var server = StandInAdServer.Start();
        var uri = new Uri(server.BaseAddress + "/media/reward.mp4");
        var first = await FileCache.Instance.GetFromCacheAsync(uri, "CoreTests");
        // Media that the server does not list is not found.
        var missing = await FileCache.Instance.GetFromCacheAsync(new Uri(server.BaseAddress + "/media/other.mp4"), "CoreTests");
        // With the server gone before the second lookup, a non-null second result can only come
        // from the stored file.
        server.Dispose();

        // The server is gone, so only the stored copy can answer.
        var second = await FileCache.Instance.GetFromCacheAsync(uri, "CoreTests");
        Assert.NotNull(first);
        // The same path on both calls shows the second one reused the first download.
        Assert.Equal(first.Path, second?.Path);
        Assert.StartsWith("stand-in video bytes", File.ReadAllText(second.Path));
        Assert.Null(missing);
    }

    [Fact]
    public async Task Preload_KeepsFiveContexts_EvictingTheOldestFirst()
    {
        await _fixture.InitializeAsync();
        const string unitId = "banner-unit";
        // Clearing first leaves only this test's six loads in the unit's list.
        AdPreloader.ClearPreloadContexts(unitId);
        var sources = new List<TaskCompletionSource<ApiResult>>();
        for (var i = 0; i < 6; i++)
        {
            var tcs = new TaskCompletionSource<ApiResult>();
            sources.Add(tcs);
            AdPreloader.Preload(unitId, AdFormat.Banner, "image", tcs, false);
            // Each load is awaited before the next starts, so the insertion order is fixed; with a
            // limit of five, the sixth load evicts the first.
            Assert.True((await tcs.Task).ReturnValue);
        }

        var kept = new List<TaskCompletionSource<ApiResult>>();
        // Consuming removes contexts oldest first until the list is empty, so kept comes out in
        // insertion order.
        while (AdPreloader.TryConsumeContext(unitId, out var context))
        {
            kept.Add(context.Tcs);
        }
        // Loads two to six are expected, in order; the first was evicted.
        Assert.Equal(sources.Skip(1), kept);
    }

    [Fact]
    public async Task Preload_ClearedDuringTheFetch_FailsAndKeepsNoContext()
    {
        await _fixture.InitializeAsync();
        const string unitId = "fullscreen-unit";
        var tcs = new TaskCompletionSource<ApiResult>();
        AdPreloader.Preload(unitId, AdFormat.FullScreen, "image", tcs, false);
        // The clear comes while the fetch is still running, so when it finishes its task fails and
        // nothing is stored.
        AdPreloader.ClearPreloadContexts(unitId);

        Assert.False((await tcs.Task).ReturnValue);
        Assert.False(AdPreloader.TryConsumeContext(unitId, out _));
    }

    [Fact]
    public void Preload_WebSlotThatFailsToRender_IsReloadedTwiceThenDropped_AnEvictedOrClearedOneFails() => UiThread.Run(async () =>
    {
        await _fixture.InitializeAsync();
        const string unitId = "web-unit";
        AdPreloader.ClearPreloadContexts(unitId);
        var tcs = new TaskCompletionSource<ApiResult>();
        AdPreloader.Preload(unitId, AdFormat.Interstitial, "web", tcs, false);

        // The private static context map is read by reflection because the test needs the web
        // slot's WebView to reach its host bridge.
        var contexts = (Dictionary<string, AdContextList>)typeof(AdPreloader)
            .GetField("_adContexts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        AdSubContext slot = null;
        // The slot's key is the unit id plus "_0", and it appears only some time after Preload
        // returns, hence the polling.
        Assert.True(await Wait.Until(() => contexts.TryGetValue(unitId, out var list) && list[0].SubContexts.TryGetValue(unitId + "_0", out slot)));
        // The page's script calls the bridge it was given as MGADSDK.
        var bridge = (DaltaNia.Bridge.AdHostBridge)slot.WebView.CoreWebView2.HostObjects["MGADSDK"];
        const string notRendered = "{\"type\":\"googleAdSlot\",\"payload\":\"false\"}";

        bridge.MgExchange("googleAdSlot", notRendered);
        bridge.MgExchange("googleAdSlot", notRendered);
        // Two not-rendered reports count two retries while the preload's task stays pending.
        Assert.Equal(2, slot.RetryTimes);
        Assert.False(tcs.Task.IsCompleted);

        // The third report is past the two allowed reloads, so the slot is dropped and the task
        // fails.
        bridge.MgExchange("googleAdSlot", notRendered);
        Assert.False((await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5))).ReturnValue);
        Assert.False(AdPreloader.TryConsumeContext(unitId, out _));

        // Six preloads whose pages have not rendered yet: the sixth evicts the first, then a clear drops the rest.
        var sources = new List<TaskCompletionSource<ApiResult>>();
        for (var i = 0; i < 6; i++)
        {
            var source = new TaskCompletionSource<ApiResult>();
            sources.Add(source);
            AdPreloader.Preload(unitId, AdFormat.Interstitial, "web", source, false);
            // Waiting until each source is in the list keeps the eviction order equal to the loop
            // order.
            Assert.True(await Wait.Until(() => contexts.TryGetValue(unitId, out var list) && list.Any(c => c.Tcs == source)));
        }
        // The sixth preload evicted the first, whose task fails; the other five stay pending until
        // the clear fails them all.
        Assert.False((await sources[0].Task.WaitAsync(TimeSpan.FromSeconds(5))).ReturnValue);
        Assert.DoesNotContain(sources.Skip(1), s => s.Task.IsCompleted);
        AdPreloader.ClearPreloadContexts(unitId);
        foreach (var source in sources.Skip(1))
        {
            Assert.False((await source.Task.WaitAsync(TimeSpan.FromSeconds(5))).ReturnValue);
        }
    });
}
