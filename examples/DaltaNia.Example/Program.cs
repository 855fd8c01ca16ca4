// The calling app's part: starts the stand-in ad server, points the library at it and calls the
// library's public surface from the UI thread of the Windows host stand-in, printing each result.
using DaltaNia;
using DaltaNia.Bridge;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Stubs.AdServer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

// Disposed only when the top-level code returns, so the server keeps answering for the whole run,
// including the exit code line.
using var server = StandInAdServer.Start();
Environment.SetEnvironmentVariable("DALTANIA_API_BASE", server.BaseAddress);
Console.WriteLine($"stand-in ad server at {server.BaseAddress}");

var root = new Grid();
Window.Current.Content = new Frame { Content = root };
var failed = false;

// Run executes inside the Application.Start callback. Any exception it throws is printed and turns
// the exit code into 1. The finally block calls Exit on success and failure alike.
Application.Start(async _ =>
{
    try
    {
        await Run();
    }
    catch (Exception e)
    {
        Console.WriteLine($"failed: {e}");
        failed = true;
    }
    finally
    {
        Application.Current.Exit();
    }
});
return failed ? 1 : 0;

static string Show(AsyncProcessResult r) => $"ReturnValue={r.ReturnValue} Code={r.Code} Message={r.Message}";

async Task Run()
{
    // The first call uses a secret that does not match, so its printed result shows the failure.
    // Only the second call's outcome is reported as token set.
    Console.WriteLine($"Initialize (wrong secret): {Show(await ApplicationManager.Initialize("demo-app", "wrong-secret"))}");
    Console.WriteLine($"Initialize: {Show(await ApplicationManager.Initialize("demo-app", "demo-secret"))}");
    Console.WriteLine($"  token set: {ApplicationManager.SetupCompletedSuccessfully}, session {ApplicationManager.AccessToken?.SessionId}");

    AdvertisingManager.OpenAdEvent += (s, e) => Console.WriteLine("  OpenAdEvent");
    AdvertisingManager.CloseAdEvent += (s, e) => Console.WriteLine($"  CloseAdEvent unit={e.UnitId}");

    Console.WriteLine($"PreloadAd interstitial-unit: {Show(await AdvertisingManager.PreloadAd("interstitial-unit", AdType.Interstitial))}");
    // Shows the ad that was preloaded for the same unit and type on the line above.
    await ShowAndClose("ShowPreloadAd interstitial-unit", "interstitial-unit", AdvertisingManager.ShowPreloadAd("interstitial-unit", AdType.Interstitial).AsTask());

    foreach (var (unit, type) in new[] { ("fullscreen-unit", AdType.FullScreen), ("interstitial-unit", AdType.Interstitial), ("banner-unit", AdType.Banner), ("couplet-unit", AdType.Couplet), ("reward-unit", AdType.Reward) })
    {
        await ShowAndClose($"ShowAd {type} {unit}", unit, AdvertisingManager.ShowAd(unit, type).AsTask());
    }
    // A custom ad is placed in the calling app's own container.
    var container = new Grid();
    root.Children.Add(container);
    // The task is kept but not awaited, so the container can be checked while the ad is still
    // open; it counts as shown only if it holds exactly one child.
    var custom = AdvertisingManager.ShowAd("custom-unit", AdType.Custom, new CustomAdSettings { MediaType = "Custom", Container = container }).AsTask();
    await Task.Delay(300);
    Console.WriteLine($"ShowAd Custom custom-unit: shown in its own grid: {container.Children.Count == 1}");
    await ShowAndClose("  CloseAd custom-unit", "custom-unit", custom);
    // The container must leave root here, because the check after H5GameManager.Start expects root
    // to hold just the loader.
    root.Children.Remove(container);
    await ShowAndClose("ShowAd unknown unit", "no-such-unit", AdvertisingManager.ShowAd("no-such-unit", AdType.Banner).AsTask());

    AdvertisingManager.SetupExitunitId("fullscreen-unit");
    Console.WriteLine($"ReportAdRewardFulfillment: {Show(await AdvertisingManager.ReportAdRewardFulfillment("reward-unit", "r-reward-1", "m-reward-1", "w-reward-1"))}");

    // Deliberately not awaited: after 300 ms the task is expected to be still pending, and it is
    // never awaited afterwards.
    var cmp = ApplicationManager.OpenCmp("demo-app", "demo-secret").AsTask();
    await Task.Delay(300);
    Console.WriteLine($"OpenCmp: consent popup open, waiting for the user: {!cmp.IsCompleted}");

    H5GameManager.NavigationCompletedEvent += (s, e) => Console.WriteLine($"  NavigationCompletedEvent {e}");
    H5GameManager.Start("https://game.example/play");
    Console.WriteLine($"H5GameManager.Start: loader added to the root: {root.Children.Count == 1}");

    var bridge = new AdHostBridge();
    bridge.MessageExchange += (s, e) => { e.Result = $"echo {e.Method}({e.Param})"; e.Deferral.Complete(); };
    Console.WriteLine($"AdHostBridge.MgExchange: {bridge.MgExchange("hello", "world")}");

    // Reports is a copy taken when it is read, so waiting first lets later requests appear in it.
    await Task.Delay(500);
    Console.WriteLine($"server recorded: {string.Join(", ", server.Reports.Select(r => r.Route))}");
}

// Allows one second for the ad task to end. If it is still running, the ad is closed and up to one
// more second is allowed. Result is read only when IsCompleted is true, but a faulted task throws
// from Result, which fails the whole run.
async Task ShowAndClose(string label, string unitId, Task<AsyncProcessResult> show)
{
    await Task.WhenAny(show, Task.Delay(1000));
    if (!show.IsCompleted)
    {
        AdvertisingManager.CloseAd(unitId);
    }
    await Task.WhenAny(show, Task.Delay(1000));
    Console.WriteLine($"{label}: {(show.IsCompleted ? Show(show.Result) : "still open")}");
}
