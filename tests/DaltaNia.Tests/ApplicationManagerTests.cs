using System.Reflection;
using DaltaNia.Models;
using Windows.Networking.PushNotifications;
using Windows.Storage;
using Windows.System.Threading;
using Xunit;

namespace DaltaNia.Tests;

[Collection("server")]
public sealed class ApplicationManagerTests
{
    private readonly ServerFixture _fixture;

    public ApplicationManagerTests(ServerFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Initialize_WrongSecretFails_GoodCredentialsGiveToken()
    {
        ApplicationManager.AccessToken = null;
        var bad = await ApplicationManager.Initialize(ServerFixture.AppId, "wrong-secret");
        Assert.False(bad.ReturnValue);
        Assert.Null(ApplicationManager.AccessToken);
        Assert.False(ApplicationManager.SetupCompletedSuccessfully);

        await _fixture.InitializeAsync();
        Assert.True(ApplicationManager.SetupCompletedSuccessfully);
        Assert.Equal(ServerFixture.AppId, ApplicationManager.AppId);
        Assert.False(string.IsNullOrEmpty(ApplicationManager.AccessToken?.Token));
        var session = ApplicationManager.AccessToken.SessionId;
        Assert.True(await Wait.Until(() => _fixture.Reported("installs/report", session).Count > 0));
        // The sign-in hands the server the app's push channel.
        Assert.Equal(PushNotificationChannelManager.Channel.Uri, _fixture.Server.Reports.Last(r => r.Route == "init").Body.GetProperty("pushUri").GetString());
    }

    [Fact]
    public async Task PendingInstalls_AreFetchedAndReportedForTheSession()
    {
        await _fixture.InitializeAsync();
        var session = ApplicationManager.AccessToken.SessionId;
        _fixture.Server.AddPendingInstall(session, "product-9", "banner-unit");
        ApplicationManager2.CheckInstallTasks();
        Assert.True(await Wait.Until(() => _fixture.Reported("installs/report", "product-9").Count > 0));
        // The report names each app by the keys installs/pending gave it.
        var app = _fixture.Server.Reports.Last(r => r.Route == "installs/report" && r.Body.ToString().Contains("product-9")).Body.GetProperty("apps")[0];
        Assert.Equal("product-9", app.GetProperty("productId").GetString());
        Assert.Equal("banner-unit", app.GetProperty("unitId").GetString());
    }

    private static ThreadPoolTimer RefreshTimer() =>
        (ThreadPoolTimer)typeof(ApplicationManager2).GetField("_refreshTokenTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public async Task RefreshTimer_RenewsTheToken_AndAFailedRefreshRunsInitializeAgain()
    {
        await _fixture.InitializeAsync();
        var first = ApplicationManager.AccessToken;

        RefreshTimer().Fire();
        Assert.True(await Wait.Until(() => ApplicationManager.AccessToken.Token != first.Token));
        var refreshed = ApplicationManager.AccessToken;
        Assert.Equal(first.SessionId, refreshed.SessionId);

        // A refresh token the server does not know fails the refresh; a new session follows.
        refreshed.RefreshToken = "unknown";
        RefreshTimer().Fire();
        Assert.True(await Wait.Until(() => ApplicationManager.AccessToken.SessionId != first.SessionId));
        Assert.True(ApplicationManager.SetupCompletedSuccessfully);
    }

    [Fact]
    public void CmpExpiry_MissingOrNotALongIsExpired_FutureIsValid_PastIsExpired()
    {
        var values = ApplicationData.Current.LocalSettings.Values;
        values.Remove("CmpExpiredTs");
        Assert.True(ApplicationManager2.IsCmpConstentExpired());
        values["CmpExpiredTs"] = "tomorrow";
        Assert.True(ApplicationManager2.IsCmpConstentExpired());
        ApplicationManager2.UpdateCmpConstentExpiredTime(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2);
        Assert.False(ApplicationManager2.IsCmpConstentExpired());
        ApplicationManager2.UpdateCmpConstentExpiredTime(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1);
        Assert.True(ApplicationManager2.IsCmpConstentExpired());
    }

    [Fact]
    public void OpenCmp_OpensOnlyAfterExpiry_AcceptAndDeclineWriteTheNewExpiry() => UiThread.Run(async () =>
    {
        long Stored() => (long)ApplicationData.Current.LocalSettings.Values["CmpExpiredTs"];
        var now = DateTimeOffset.UtcNow;

        ApplicationManager2.UpdateCmpConstentExpiredTime(now.AddHours(1).ToUnixTimeSeconds());
        var notDue = await ApplicationManager.OpenCmp(ServerFixture.AppId, ServerFixture.Secret).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(notDue.ReturnValue);

        ApplicationManager2.UpdateCmpConstentExpiredTime(now.AddSeconds(-1).ToUnixTimeSeconds());
        var open = ApplicationManager.OpenCmp(ServerFixture.AppId, ServerFixture.Secret).AsTask();
        await Task.Delay(50);
        Assert.False(open.IsCompleted);
        // The consent page hands the user's choice on, as its bridge handler does.
        ApplicationManager2.AcceptConsent("{\"consentStatus\":\"accepted\"}");
        var accepted = await open.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(accepted.ReturnValue);
        Assert.Equal("{\"consentStatus\":\"accepted\"}", ((CmpResult)accepted.Tag).Payload);
        Assert.True(Stored() >= now.AddDays(30).ToUnixTimeSeconds());

        ApplicationManager2.UpdateCmpConstentExpiredTime(now.AddSeconds(-1).ToUnixTimeSeconds());
        open = ApplicationManager.OpenCmp(ServerFixture.AppId, ServerFixture.Secret).AsTask();
        await Task.Delay(50);
        ApplicationManager2.DeclineConstent("{}");
        await open.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.InRange(Stored(), now.AddMonths(6).ToUnixTimeSeconds(), now.AddMonths(6).AddMinutes(1).ToUnixTimeSeconds());
    });

    [Fact]
    public void UnitySetInputEvent_OpensWithTheAdAndClosesWithIt() => UiThread.Run(async () =>
    {
        await _fixture.InitializeAsync();
        var seen = new List<bool>();
        EventHandler<OpenCloseArgs> onInput = (s, e) => seen.Add(e.IsOpen);
        ApplicationManager.UnitySetInputEvent += onInput;
        try
        {
            var show = AdvertisingManager.ShowAd("couplet-unit", AdType.Couplet).AsTask();
            Assert.True(await Wait.Until(() => seen.Count == 1));
            AdvertisingManager.CloseAd("couplet-unit");
            await show.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { true, false }, seen);
        }
        finally
        {
            ApplicationManager.UnitySetInputEvent -= onInput;
        }
    });
}
