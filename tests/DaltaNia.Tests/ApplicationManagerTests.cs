/*
 * Checks app-level setup against the shared test server: sign-in with wrong and right credentials,
 * pending installs, token refresh, the stored consent expiry and the consent page flow. Private
 * state is reached through reflection for the refresh timer and through local settings for
 * CmpExpiredTs. The consent page is driven through the host object its web view was given, as its
 * script would. Each test signs in through the fixture itself, since this class has no per-test
 * setup and one test replaces the session.
 */
using System.Reflection;
using System.Text.Json;
using DaltaNia.Bridge;
using DaltaNia.Controls.Cmp;
using DaltaNia.Models;
using Microsoft.UI.Xaml.Controls;
using Windows.Networking.PushNotifications;
using Windows.Storage;
using Windows.System.Threading;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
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
        // Cleared first so the Null check proves a failed Initialize sets no token, not that an
        // earlier one was left.
        ApplicationManager.AccessToken = null;
        var bad = await ApplicationManager.Initialize(ServerFixture.AppId, "wrong-secret");
        Assert.False(bad.ReturnValue);
        Assert.Null(ApplicationManager.AccessToken);
        Assert.False(ApplicationManager.SetupCompletedSuccessfully);

        await _fixture.InitializeAsync();
        Assert.True(ApplicationManager.SetupCompletedSuccessfully);
        Assert.Equal(ServerFixture.AppId, ApplicationManager.AppId);
        // A fault of the app's own code on its UI thread is not hidden by the library.
        Assert.Throws<InvalidOperationException>(() => Application.Start(_ =>
        {
            Application.Current.Exit();
            throw new InvalidOperationException("the app's own fault");
        }));
        Assert.False(string.IsNullOrEmpty(ApplicationManager.AccessToken?.Token));
        // The session id is what the install report sent after sign-in is keyed by.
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
        // Queues an install for this session for installs/pending to return; CheckInstallTasks
        // fetches it and reports it back under installs/report.
        _fixture.Server.AddPendingInstall(session, "product-9", "banner-unit");
        ApplicationManager2.CheckInstallTasks();
        Assert.True(await Wait.Until(() => _fixture.Reported("installs/report", "product-9").Count > 0));
        // The report names each app by the keys installs/pending gave it.
        var app = _fixture.Server.Reports.Last(r => r.Route == "installs/report" && r.Body.ToString().Contains("product-9")).Body.GetProperty("apps")[0];
        Assert.Equal("product-9", app.GetProperty("productId").GetString());
        Assert.Equal("banner-unit", app.GetProperty("unitId").GetString());
    }

    /// <summary>
    /// Reads the private static _refreshTokenTimer by reflection so the test can fire it now
    /// instead of waiting for its period.
    /// </summary>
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
        // A good refresh changes the token but keeps the session.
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
        // CmpExpiredTs holds a Unix time in seconds. A missing key or a value that is not a long
        // counts as expired; two seconds ahead is valid and one second back is expired.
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

    /// <summary>The web views of the consent pages in the open popups.</summary>
    private static List<WebView2> OpenCmpPageWebViews() =>
        Screen.InPopups<CmpPage>().SelectMany(Screen.Below).OfType<WebView2>().ToList();

    /// <summary>Sends a consent command as the page's script does, through the MGADSDK object it was given.</summary>
    private static async Task SendFromCmpPage(string type, string payload)
    {
        WebView2 webView = null;
        // Polls until exactly one consent page is open and its CoreWebView2 has the MGADSDK host
        // object; SingleOrDefault throws if two pages are open.
        Assert.True(await Wait.Until(() => (webView = OpenCmpPageWebViews().SingleOrDefault())?.CoreWebView2?.HostObjects.ContainsKey("MGADSDK") == true));
        var bridge = (AdHostBridge)webView.CoreWebView2.HostObjects["MGADSDK"];
        // MgExchange takes the CMP channel and a JSON body of type and payload, the call the
        // page's script makes.
        bridge.MgExchange("CMP", JsonSerializer.Serialize(new { type, payload }));
    }

    [Fact]
    public void OpenCmp_OpensOnlyAfterExpiry_PageAcceptAndDeclineReportAndWriteTheNewExpiry() => UiThread.Run(async () =>
    {
        // Reads back the expiry OpenCmp wrote; the cast expects a long.
        long Stored() => (long)ApplicationData.Current.LocalSettings.Values["CmpExpiredTs"];
        var now = DateTimeOffset.UtcNow;

        // The consent expiry the app's local settings hold from an earlier run.
        ApplicationData.Current.LocalSettings.Values["CmpExpiredTs"] = now.AddHours(1).ToUnixTimeSeconds();
        // With the expiry an hour ahead, OpenCmp returns false without opening the page.
        var notDue = await ApplicationManager.OpenCmp(ServerFixture.AppId, ServerFixture.Secret).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(notDue.ReturnValue);

        ApplicationData.Current.LocalSettings.Values["CmpExpiredTs"] = now.AddSeconds(-1).ToUnixTimeSeconds();
        // Expired one second ago, so the page opens and the task completes only when the page
        // answers.
        var open = ApplicationManager.OpenCmp(ServerFixture.AppId, ServerFixture.Secret).AsTask();
        const string accept = "{\"consentStatus\":\"accepted-by-page\",\"consentPermissions\":{\"necessary\":true,\"marketing\":false}}";
        await SendFromCmpPage("CMPConsentAccept", accept);
        var accepted = await open.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(accepted.ReturnValue);
        Assert.True(((CmpResult)accepted.Tag).Success);
        Assert.Equal(accept, ((CmpResult)accepted.Tag).Payload);
        // Accepting writes an expiry at least 30 days ahead and reports the page's payload under
        // cmp/accept.
        Assert.True(Stored() >= now.AddDays(30).ToUnixTimeSeconds());
        Assert.Single(_fixture.Reported("cmp/accept", "accepted-by-page"));
        // The page closes once answered, so no consent web view is left for the next open.
        Assert.Empty(OpenCmpPageWebViews());

        // The consent is still valid: only the caller's IgnoreExpiredCheck opens the page again.
        open = ApplicationManager.OpenCmp(ServerFixture.AppId, ServerFixture.Secret, new DefaultCmpSettingOptions { IgnoreExpiredCheck = true }).AsTask();
        // Declining reports under cmp/decline and completes the task with the page's payload.
        await SendFromCmpPage("CMPConsentDecline", "{\"consentStatus\":\"declined-by-page\"}");
        var declined = await open.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("{\"consentStatus\":\"declined-by-page\"}", ((CmpResult)declined.Tag).Payload);
        // Declining writes an expiry six months ahead, allowed up to a minute later for the time
        // the test takes.
        Assert.InRange(Stored(), now.AddMonths(6).ToUnixTimeSeconds(), now.AddMonths(6).AddMinutes(1).ToUnixTimeSeconds());
        Assert.Single(_fixture.Reported("cmp/decline", "declined-by-page"));
    });
}
