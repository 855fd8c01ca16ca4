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

    private List<string> Reported(string route, string unitId) =>
        _fixture.Server.Reports.ToList().Where(r => r.Route == route && r.Body.ToString().Contains(unitId)).Select(r => r.Body.ToString()).ToList();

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
            Assert.True(await Wait.Until(() => Reported("push/close", unitId).Count > 0), "the close was not reported");
        }
        finally
        {
            AdvertisingManager.OpenAdEvent -= onOpen;
            AdvertisingManager.CloseAdEvent -= onClose;
        }
    });
}
