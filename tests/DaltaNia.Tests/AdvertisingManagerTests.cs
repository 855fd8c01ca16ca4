/*
 * Drives the advertising API end to end against the shared test server, on the UI thread through
 * UiThread.Run. Each test starts a show or preload, polls the screen until the ad control holds a
 * loaded ad, then closes it, clicks it or lets its countdown end. It then checks the returned
 * result, the raised static events and what the server recorded. Shown and Items find the control
 * and read its view model per control type, and UserClose maps each type to its close call.
 * Handlers added to the static events are removed in finally, since those events outlive each
 * test.
 */
using DaltaNia.Controls.Advertising;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Utilities;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DaltaNia.Tests;

/// <summary>
/// The collection shares one ServerFixture with ApplicationManagerTests and keeps their tests from
/// running in parallel, so the static managers and the server's reports are never used by two tests
/// at once.
/// </summary>
[Collection("server")]
public sealed class AdvertisingManagerTests : IAsyncLifetime
{
    private readonly ServerFixture _fixture;

    public AdvertisingManagerTests(ServerFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Signs in through the fixture before every test, the same call ApplicationManagerTests uses
    /// to reach SetupCompletedSuccessfully, so each test starts from a set-up manager whatever the
    /// previous test did to the session.
    /// </summary>
    public Task InitializeAsync() => _fixture.InitializeAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>The display items the ad control's view model shows; null for any other control.</summary>
    private static List<AdvertisementDisplayItem> Items(UserControl control) => (control switch
    {
        FullScreenAdControl c => c.Vm.AdList,
        InterstitialAdControl c => c.Vm.AdList,
        BannerAdControl c => c.Vm.BannerAdList,
        // A couplet has loaded once both its sides have.
        CoupletAdControl c => c.Vm.LeftAdList.Zip(c.Vm.RightAdList).SelectMany(p => new[] { p.First, p.Second }),
        RewardAdControl c => c.Vm.AdList,
        CustomAdControl c => c.Vm.AdList,
        _ => null,
    })?.ToList();

    /// <summary>The ad control on screen, in an open popup or in the calling app's container, once its ad has loaded.</summary>
    private static async Task<T> Shown<T>(Panel container = null) where T : UserControl
    {
        // Assigned inside the lambda so the control the last poll found is the one returned.
        T control = null;
        // The screen is searched again on every poll because the popup or container child appears
        // some time after ShowAd is called. A control only counts once one of its items has an ad
        // with a ResourceId, so no test acts on an ad that is still loading.
        Assert.True(await Wait.Until(() => (control = Screen.InPopups<T>().Concat(Screen.Below(container).OfType<T>()).FirstOrDefault()) != null
            && Items(control).Any(i => i.Ad?.ResourceId != null)), "no ad on screen");
        return control;
    }

    /// <summary>What the ad's close button calls: both sides' for the couplet; the reward ad asks first and the user confirms.</summary>
    private static void UserClose(UserControl control)
    {
        // For the reward ad, index 1 is set before ManullyClose because that close asks first. The
        // reward test shows that 1 confirms and 0 keeps the ad open.
        switch (control)
        {
            case FullScreenAdControl c: c.Vm.ManuallyClose(); break;
            case InterstitialAdControl c: c.Vm.ManuallyClose(); break;
            case BannerAdControl c: c.Vm.ManuallyClose(); break;
            // Both sides are closed, matching the two lists Items reads for the couplet.
            case CoupletAdControl c: c.Vm.LeftClose(); c.Vm.RightClose(); break;
            case RewardAdControl c: MessageDialog.ChosenCommandIndex = 1; c.Vm.ManullyClose(); break;
            case CustomAdControl c: c.Vm.ManuallyClose(); break;
        }
    }

    /// <summary>
    /// Runs one close path for each ad type. The user's close completes the show with ReturnValue
    /// true and is reported under events. A CloseAd from code completes the second show with false,
    /// raises CloseAdEvent and is reported under push/close.
    /// </summary>
    [Theory]
    [InlineData("fullscreen-unit", AdType.FullScreen)]
    [InlineData("interstitial-unit", AdType.Interstitial)]
    [InlineData("banner-unit", AdType.Banner)]
    [InlineData("couplet-unit", AdType.Couplet)]
    [InlineData("reward-unit", AdType.Reward)]
    [InlineData("custom-unit", AdType.Custom)]
    public void ShowAd_UserCloseSucceeds_CloseAdFails_InputFollowsTheAd(string unitId, AdType adType) => UiThread.Run(async () =>
    {
        // Each UnitySetInputEvent adds its IsOpen in order: two shows that each open and close
        // give true, false, true, false.
        var input = new List<bool>();
        AdCloseEventArgs closed = null;
        EventHandler<OpenCloseArgs> onInput = (s, e) => input.Add(e.IsOpen);
        EventHandler<AdCloseEventArgs> onClose = (s, e) => closed = e;
        ApplicationManager.UnitySetInputEvent += onInput;
        AdvertisingManager.CloseAdEvent += onClose;
        try
        {
            // A custom ad is placed in the calling app's own container; the others open a popup.
            var container = new Grid();
            // The container becomes the window's content so the custom ad placed in it is on
            // screen; finally clears it.
            Window.Current.Content = container;
            // Only the custom ad gets settings, naming the container it is placed in; the other
            // types pass null and open a popup.
            var options = adType == AdType.Custom ? new CustomAdSettings { MediaType = "Custom", Container = container } : null;

            // Kept as a task and awaited only after a close, because the show stays incomplete
            // while its ad is open (the reward test checks this).
            var show = AdvertisingManager.ShowAd(unitId, adType, options).AsTask();
            UserClose(await Shown<UserControl>(container));
            // WaitAsync bounds the wait to five seconds, so a show that never completes fails the
            // test instead of hanging it.
            Assert.True((await show.WaitAsync(TimeSpan.FromSeconds(5))).ReturnValue);
            Assert.True(await Wait.Until(() => _fixture.Reported("events", unitId).Any(b => b.Contains("closed"))), "the user's close was not reported");
            // For the custom ad this shows the user's close also removed it from the calling app's
            // container.
            Assert.Empty(container.Children);

            show = AdvertisingManager.ShowAd(unitId, adType, options).AsTask();
            await Shown<UserControl>(container);
            AdvertisingManager.CloseAd(unitId);
            // A close from code ends the show with ReturnValue false, unlike the user's close
            // above.
            Assert.False((await show.WaitAsync(TimeSpan.FromSeconds(5))).ReturnValue);
            Assert.Equal(unitId, closed?.UnitId);
            Assert.Equal(new[] { true, false, true, false }, input);
            Assert.True(await Wait.Until(() => _fixture.Reported("push/close", unitId).Count > 0), "the close was not reported");
        }
        finally
        {
            // Resets the dialog choice the reward case may have set, so later tests find no preset
            // answer.
            MessageDialog.ChosenCommandIndex = -1;
            Window.Current.Content = null;
            ApplicationManager.UnitySetInputEvent -= onInput;
            AdvertisingManager.CloseAdEvent -= onClose;
        }
    });

    /// <summary>
    /// The first show uses a one-second video, so the countdown ends before the close and the Tag
    /// carries the earned reward. The second uses a 30-second video and is closed early twice, once
    /// refused and once confirmed.
    /// </summary>
    [Fact]
    public void RewardAd_CountdownEndEarnsTheReward_EarlyCloseAsksFirst() => UiThread.Run(async () =>
    {
        const string unitId = "reward-unit";
        var options = new RewardAdSettings { MediaType = "video", Comment = "level-3" };
        // The host's media pipeline opens the video and tells its length.
        static void OpenMedia(RewardAdControl c, double seconds) => c.Vm.AdList.Single().MediaSource.RaiseOpenOperationCompleted(TimeSpan.FromSeconds(seconds));
        try
        {
            var show = AdvertisingManager.ShowAd(unitId, AdType.Reward, options).AsTask();
            var control = await Shown<RewardAdControl>();
            // Telling the control the video is one second long lets the countdown end quickly.
            OpenMedia(control, 1);
            Assert.True(await Wait.Until(() => control.Vm.IsCompleted), "the countdown did not end");
            // The countdown has ended, so this is not the early close that asks first.
            control.Vm.ManullyClose();
            var earned = (RewardAdCompleteState)(await show.WaitAsync(TimeSpan.FromSeconds(5))).Tag;
            Assert.True(earned.IsCompleted);
            // RewardId is the one the server gave, while Comment is passed through from the
            // settings.
            Assert.Equal("w-reward-1", earned.RewardId);
            Assert.Equal("level-3", earned.Comment);
            Assert.True(await Wait.Until(() => _fixture.Reported("events", unitId).Any(b => b.Contains("completed"))), "the reward was not reported");

            show = AdvertisingManager.ShowAd(unitId, AdType.Reward, options).AsTask();
            control = await Shown<RewardAdControl>();
            // Thirty seconds keeps the countdown running while the test closes twice.
            OpenMedia(control, 30);
            // The user closes early, is warned and keeps watching; then closes again and confirms.
            MessageDialog.ChosenCommandIndex = 0;
            control.Vm.ManullyClose();
            // Choosing command 0 keeps the ad open, so the show has not completed.
            Assert.False(show.IsCompleted);
            MessageDialog.ChosenCommandIndex = 1;
            control.Vm.ManullyClose();
            var early = (RewardAdCompleteState)(await show.WaitAsync(TimeSpan.FromSeconds(5))).Tag;
            // The confirmed early close still completes the show, but its state says the reward
            // was not earned.
            Assert.False(early.IsCompleted);
        }
        finally
        {
            MessageDialog.ChosenCommandIndex = -1;
        }
    });

    [Fact]
    public void ShowPreloadAd_FailsWithoutPreload_ShowsTheAdPreloadAdFetched() => UiThread.Run(async () =>
    {
        const string unitId = "interstitial-unit";
        // Cleared first so a context left by another test cannot make the first ShowPreloadAd
        // succeed.
        AdPreloader.ClearPreloadContexts(unitId);
        var missing = await AdvertisingManager.ShowPreloadAd(unitId, AdType.Interstitial).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(missing.ReturnValue);

        // PreloadAd stores a context for the unit that the next ShowPreloadAd uses; the shown
        // ResourceId proves the preloaded ad is the one on screen.
        var preload = await AdvertisingManager.PreloadAd(unitId, AdType.Interstitial);
        Assert.True(preload.ReturnValue, preload.Message);
        var show = AdvertisingManager.ShowPreloadAd(unitId, AdType.Interstitial).AsTask();
        Assert.Equal("r-inter-1", Items(await Shown<InterstitialAdControl>()).Single().Ad.ResourceId);
        // Nothing is left to consume, so showing used up the context and one preload serves one
        // show.
        Assert.False(AdPreloader.TryConsumeContext(unitId, out _));
        // A second show of the unit whose ad is still open completes with the error result.
        var again = await AdvertisingManager.ShowPreloadAd(unitId, AdType.Interstitial).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(again.ReturnValue);
        // Closing ends the first show and frees the unit for later tests.
        AdvertisingManager.CloseAd(unitId);
        await show.WaitAsync(TimeSpan.FromSeconds(5));
    });

    [Fact]
    public void CloseAdEventHandler_ShowingTheUnitAgain_GetsANewAd() => UiThread.Run(async () =>
    {
        const string unitId = "interstitial-unit";
        Task<AsyncProcessResult> again = null;
        // The calling app shows the unit's next ad as soon as the last one closes.
        EventHandler<AdCloseEventArgs> onClose = (s, e) => again ??= AdvertisingManager.ShowAd(unitId, AdType.Interstitial).AsTask();
        AdvertisingManager.CloseAdEvent += onClose;
        try
        {
            var show = AdvertisingManager.ShowAd(unitId, AdType.Interstitial).AsTask();
            var first = await Shown<InterstitialAdControl>();
            AdvertisingManager.CloseAd(unitId);
            await show.WaitAsync(TimeSpan.FromSeconds(5));

            // The re-shown ad is a new control, not the closed one reused.
            Assert.NotSame(first, await Shown<InterstitialAdControl>());
            AdvertisingManager.CloseAd(unitId);
            // The show started from the handler ends with false after CloseAd, like any close from
            // code.
            Assert.False((await again.WaitAsync(TimeSpan.FromSeconds(5))).ReturnValue);
        }
        finally
        {
            AdvertisingManager.CloseAdEvent -= onClose;
        }
    });

    [Fact]
    public void ClickOnAd_RaisesClickAdEvent_LaunchesTargetAndReportsIt() => UiThread.Run(async () =>
    {
        const string unitId = "fullscreen-unit";
        AdClickEventArgs clicked = null;
        EventHandler<AdClickEventArgs> onClick = (s, e) => clicked = e;
        AdvertisingManager.ClickAdEvent += onClick;
        try
        {
            var show = AdvertisingManager.ShowAd(unitId, AdType.FullScreen).AsTask();
            // The user taps the ad.
            await Items(await Shown<FullScreenAdControl>()).First(i => i.Ad != null).ClickAdAsync();

            Assert.Equal(unitId, clicked?.UnitId);
            Assert.Equal("r-full-1", clicked.ResourceId);
            // LaunchedUris records each URI the launcher was asked to open; this one carries the
            // unit and resource ids in its cid parameter.
            Assert.Contains(new Uri("https://example.com/?cid=ad-fullscreen-unit:r-full-1"), Windows.System.Launcher.LaunchedUris);
            Assert.True(await Wait.Until(() => _fixture.Reported("events", unitId).Any(b => b.Contains("clicked"))));
            AdvertisingManager.CloseAd(unitId);
            await show.WaitAsync(TimeSpan.FromSeconds(5));

            // The banner's ad leads nowhere: the tap launches nothing and is still raised.
            var launched = Windows.System.Launcher.LaunchedUris.Count;
            show = AdvertisingManager.ShowAd("banner-unit", AdType.Banner).AsTask();
            await Items(await Shown<BannerAdControl>()).First(i => i.Ad != null).ClickAdAsync();
            Assert.Equal("banner-unit", clicked.UnitId);
            Assert.Equal(launched, Windows.System.Launcher.LaunchedUris.Count);
            AdvertisingManager.CloseAd("banner-unit");
            await show.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            AdvertisingManager.ClickAdEvent -= onClick;
        }
    });

    [Fact]
    public async Task ToastAd_ReadsAdUnitIdFromLaunchArguments_RaisesClickAndReportsIt()
    {
        AdClickEventArgs clicked = null;
        EventHandler<AdClickEventArgs> onClick = (s, e) => clicked = e;
        AdvertisingManager.ClickAdEvent += onClick;
        try
        {
            // The unit comes from the adUnitId key of the toast's query-style argument; campaign
            // is another key beside it.
            AdvertisingManager.ToastAd(new Windows.ApplicationModel.Activation.ToastNotificationActivatedEventArgs { Argument = "campaign=x&adUnitId=toast-unit" });
            // Checked straight after the call, so ClickAdEvent is raised before ToastAd returns.
            Assert.Equal("toast-unit", clicked?.UnitId);
            Assert.True(await Wait.Until(() => _fixture.Reported("push/toast", "toast-unit").Count > 0));
        }
        finally
        {
            AdvertisingManager.ClickAdEvent -= onClick;
        }
    }

    [Fact]
    public async Task ReportAdRewardFulfillment_SendsTheFourIdsAndExitUnit_FailsWhenServerRefuses()
    {
        // Sets the exitUnitId that the reward report below carries next to the four ids.
        AdvertisingManager.SetupExitunitId("exit-unit");
        var result = await AdvertisingManager.ReportAdRewardFulfillment("reward-unit", "r-reward-1", "m-reward-1", "w-reward-1");
        Assert.True(result.ReturnValue, result.Message);
        // The last reward report is the one just sent; earlier tests may have added others.
        var body = _fixture.Server.Reports.Last(r => r.Route == "reward").Body;
        Assert.Equal("reward-unit", body.GetProperty("unitId").GetString());
        Assert.Equal("r-reward-1", body.GetProperty("resourceId").GetString());
        Assert.Equal("m-reward-1", body.GetProperty("materialId").GetString());
        Assert.Equal("w-reward-1", body.GetProperty("rewardId").GetString());
        Assert.Equal("exit-unit", body.GetProperty("exitUnitId").GetString());

        // The server answers an error code when the reward id is missing.
        var refused = await AdvertisingManager.ReportAdRewardFulfillment("reward-unit", "r-reward-1", "m-reward-1", "");
        Assert.False(refused.ReturnValue);
        Assert.Equal(400, refused.Code);
    }

    [Fact]
    public void UnknownUnit_PreloadAndShowAdFail() => UiThread.Run(async () =>
    {
        // A unit the server does not know fails both calls, and the show completes at once instead
        // of waiting for a close.
        var preload = await AdvertisingManager.PreloadAd("no-such-unit", AdType.Banner);
        Assert.False(preload.ReturnValue);
        var show = await AdvertisingManager.ShowAd("no-such-unit", AdType.Interstitial).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(show.ReturnValue);
    });
}
