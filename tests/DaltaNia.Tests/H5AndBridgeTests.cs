/*
 * Tests H5GameManager.Start and AdHostBridge.MgExchange. Start runs on the UI thread with a Frame
 * in Window.Current: with no access token it adds nothing, and after InitializeAsync it puts an
 * H5Loader holding a WebView2 into the root grid and raises NavigationCompletedEvent with 1.
 * MgExchange must raise MessageExchange, block until the handler's deferral completes, and return
 * the handler's Result, both from a pool thread and from the UI thread.
 */
using DaltaNia.Bridge;
using DaltaNia.Controls.Game;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DaltaNia.Tests;

[Collection("server")]
public sealed class H5AndBridgeTests
{
    private readonly ServerFixture _fixture;

    public H5AndBridgeTests(ServerFixture fixture) => _fixture = fixture;

    [Fact]
    public void H5GameManagerStart_DoesNothingBeforeInitialize_OpensLoaderAndRaisesNavigationCompletedAfter() => UiThread.Run(async () =>
    {
        var root = new Grid();
        Window.Current.Content = new Frame { Content = root };
        var completed = new List<int>();
        EventHandler<int> onCompleted = (s, e) => completed.Add(e);
        H5GameManager.NavigationCompletedEvent += onCompleted;
        try
        {
            // Clearing the token makes the manager uninitialized even when an earlier test in the
            // collection has initialized it.
            ApplicationManager.AccessToken = null;
            H5GameManager.Start("https://game.example/play");
            Assert.Empty(root.Children);

            await _fixture.InitializeAsync();
            H5GameManager.Start("https://game.example/play");
            var loader = Assert.IsType<H5Loader>(Assert.Single(root.Children));
            var webView = Assert.IsType<WebView2>(loader.Content);

            Assert.True(await Wait.Until(() => completed.Count == 1));
            Assert.Equal(1, completed[0]);
            Assert.Equal(new Uri("https://game.example/play"), webView.Source);
        }
        finally
        {
            // The static event would otherwise keep this handler for later tests, and the window
            // content would keep this frame.
            H5GameManager.NavigationCompletedEvent -= onCompleted;
            Window.Current.Content = null;
        }
    });

    [Fact]
    public async Task MgExchange_RaisesMessageExchange_WaitsForDeferralAndReturnsResult()
    {
        var bridge = new AdHostBridge();
        var seen = new List<(string Method, string Param)>();
        bridge.MessageExchange += (sender, e) =>
        {
            seen.Add((e.Method, e.Param));
            // The deferral is taken before the handler returns, so MgExchange waits for the later
            // Complete instead of returning an empty Result.
            var deferral = e.Deferral;
            // The handler answers later, as a page message handler that awaits does.
            _ = Task.Run(async () =>
            {
                await Task.Delay(50);
                e.Result = $"done:{e.Method}:{e.Param}";
                deferral.Complete();
            });
        };

        // The call runs on a pool thread because MgExchange blocks until the deferral completes.
        var result = await Task.Run(() => bridge.MgExchange("method", "param"));
        Assert.Equal("done:method:param", result);

        var oneArgument = await Task.Run(() => bridge.MgExchange("ping"));
        // The one-argument overload passes an empty Param, as the recorded pair ("ping", "")
        // confirms.
        Assert.Equal("done:ping:", oneArgument);
        Assert.Equal(new[] { ("method", "param"), ("ping", "") }, seen);

        // A page's call that arrives on the UI thread returns too.
        string onUiThread = null;
        // Running the UI-thread call inside Task.Run with a five-second Wait turns a deadlock into
        // a failed assertion instead of a hung run.
        var ui = Task.Run(() => UiThread.Run(() => { onUiThread = bridge.MgExchange("ui", "x"); return Task.CompletedTask; }));
        Assert.True(ui.Wait(TimeSpan.FromSeconds(5)), "MgExchange did not return on the UI thread");
        Assert.Equal("done:ui:x", onUiThread);
    }
}
