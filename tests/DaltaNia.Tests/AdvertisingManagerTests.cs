using DaltaNia.Controls.Advertising;
using DaltaNia.Models;
using DaltaNia.Utilities;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DaltaNia.Tests;

[Collection("server")]
public sealed class AdvertisingManagerTests : IAsyncLifetime
{
    private readonly ServerFixture _fixture;

    public AdvertisingManagerTests(ServerFixture fixture) => _fixture = fixture;

    public Task InitializeAsync() => _fixture.InitializeAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>The display items the control's view model has loaded.</summary>
    private static List<AdvertisementDisplayItem> Items(string unitId, AdType adType)
    {
        UserControl control = AdControlFactory.CreateAdControl(unitId, (AdFormat)adType, null, null, null, null, null);
        IEnumerable<AdvertisementDisplayItem> items = control switch
        {
            FullScreenAdControl c => c.Vm.AdList,
            InterstitialAdControl c => c.Vm.AdList,
            BannerAdControl c => c.Vm.BannerAdList,
            CoupletAdControl c => c.Vm.LeftAdList.Concat(c.Vm.RightAdList),
            RewardAdControl c => c.Vm.AdList,
            CustomAdControl c => c.Vm.AdList,
            _ => Enumerable.Empty<AdvertisementDisplayItem>(),
        };
        return items.ToList();
    }

    [Theory]
    [InlineData("fullscreen-unit", AdType.FullScreen)]
    [InlineData("interstitial-unit", AdType.Interstitial)]
    [InlineData("banner-unit", AdType.Banner)]
    [InlineData("couplet-unit", AdType.Couplet)]
    [InlineData("reward-unit", AdType.Reward)]
    [InlineData("custom-unit", AdType.Custom)]
    public void ShowAd_BuildsTheFormatsControlAndLoadsTheAd_CloseAdEndsIt(string unitId, AdType adType) => UiThread.Run(async () =>
    {
        var opened = 0;
        AdCloseEventArgs closed = null;
        EventHandler<AdOpenEventArgs> onOpen = (s, e) => opened++;
        EventHandler<AdCloseEventArgs> onClose = (s, e) => closed = e;
        AdvertisingManager.OpenAdEvent += onOpen;
        AdvertisingManager.CloseAdEvent += onClose;
        try
        {
            // A custom ad is placed in the calling app's own container.
            var options = adType == AdType.Custom ? new CustomAdSettings { MediaType = "Custom", Container = new Grid() } : null;
            var show = AdvertisingManager.ShowAd(unitId, adType, options).AsTask();
            Assert.True(await Wait.Until(() => opened == 1));
            Assert.True(await Wait.Until(() => Items(unitId, adType).Any(i => i.Ad?.ResourceId != null)), "the view model loaded no ad");

            AdvertisingManager.CloseAd(unitId);
            var result = await show.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.NotNull(result);
            Assert.Equal(unitId, closed?.UnitId);
            Assert.True(await Wait.Until(() => _fixture.Reported("push/close", unitId).Count > 0), "the close was not reported");
        }
        finally
        {
            AdvertisingManager.OpenAdEvent -= onOpen;
            AdvertisingManager.CloseAdEvent -= onClose;
        }
    });

    [Fact]
    public void ShowPreloadAd_FailsWithoutPreload_ShowsTheAdPreloadAdFetched() => UiThread.Run(async () =>
    {
        const string unitId = "interstitial-unit";
        AdPreloader.ClearPreloadContexts(unitId);
        var missing = await AdvertisingManager.ShowPreloadAd(unitId, AdType.Interstitial).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(missing.ReturnValue);

        var preload = await AdvertisingManager.PreloadAd(unitId, AdType.Interstitial);
        Assert.True(preload.ReturnValue, preload.Message);
        var show = AdvertisingManager.ShowPreloadAd(unitId, AdType.Interstitial).AsTask();
        Assert.True(await Wait.Until(() => Items(unitId, AdType.Interstitial).Any(i => i.Ad?.ResourceId == "r-inter-1")));
        Assert.False(AdPreloader.TryConsumeContext(unitId, out _));
        // A second show of the unit whose ad is still open completes with the error result.
        var again = await AdvertisingManager.ShowPreloadAd(unitId, AdType.Interstitial).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(again.ReturnValue);
        AdvertisingManager.CloseAd(unitId);
        await show.WaitAsync(TimeSpan.FromSeconds(5));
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
            Assert.True(await Wait.Until(() => Items(unitId, AdType.FullScreen).Any(i => i.Ad != null)));
            await Items(unitId, AdType.FullScreen).First(i => i.Ad != null).ClickAdAsync();

            Assert.Equal(unitId, clicked?.UnitId);
            Assert.Equal("r-full-1", clicked.ResourceId);
            Assert.Contains(new Uri("https://example.com/?cid=ad-fullscreen-unit:r-full-1"), Windows.System.Launcher.LaunchedUris);
            Assert.True(await Wait.Until(() => _fixture.Reported("events", unitId).Any(b => b.Contains("clicked"))));
            AdvertisingManager.CloseAd(unitId);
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
            AdvertisingManager.ToastAd(new Windows.ApplicationModel.Activation.ToastNotificationActivatedEventArgs { Argument = "campaign=x&adUnitId=toast-unit" });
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
        AdvertisingManager.SetupExitunitId("exit-unit");
        var result = await AdvertisingManager.ReportAdRewardFulfillment("reward-unit", "r-reward-1", "m-reward-1", "w-reward-1");
        Assert.True(result.ReturnValue, result.Message);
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
        var preload = await AdvertisingManager.PreloadAd("no-such-unit", AdType.Banner);
        Assert.False(preload.ReturnValue);
        var show = await AdvertisingManager.ShowAd("no-such-unit", AdType.Interstitial).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(show.ReturnValue);
    });
}
