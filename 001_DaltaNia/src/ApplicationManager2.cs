/*
 * Holds the library's static session state: the app credentials, the access token, and the popup
 * and timer handles. Initialize sends the credentials to the server and stores the returned token.
 * Once a token is present, it reports pending installs and starts a periodic refresh; a failed
 * refresh cancels the timer and runs Initialize again. The consent popup opens only after the
 * consent expiry stored in local settings has passed. Accepting or declining writes a new expiry
 * and closes that popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;

namespace DaltaNia;

internal sealed class ApplicationManager2
{
    /// <summary>
    /// Lets CloseCmp reach the popup opened most recently by OpenCmpInternal; it stays null until
    /// the first popup opens, so CloseCmp does nothing before then.
    /// </summary>
    private static DaltaNia.Controls.Cmp.CmpPopupWindow _cmpPopup;
    /// <summary>
    /// Only one periodic timer is held here; StartRefreshTokenTimer cancels the previous one before
    /// replacing it.
    /// </summary>
    private static Windows.System.Threading.ThreadPoolTimer _refreshTokenTimer;
    private static readonly TimeSpan RefreshPeriod = TimeSpan.FromMinutes(3);

    public static string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Runs before the class is first used, so the background color variable is already set when a
    /// WebView2 is created afterwards.
    /// </summary>
    static ApplicationManager2()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FFFFFFFF");
    }

#region Initialize
    public static IAsyncOperation<DaltaNia.Services.Core.Common.ApiResult> Initialize(string appId, string secretKey)
    {
        Windows.UI.Xaml.Application.Current.UnhandledException
            += Current_UnhandledException;

        return Task.Run(async () =>
        {
            AppId = appId;
            SecretKey = secretKey;

            DaltaNia.Services.Core.Transport.MTransport.AppId = appId;
            DaltaNia.Services.Core.Transport.MTransport.SecretKey = secretKey;

            var api = new DaltaNia.Services.Apis.MInitialization();
            var svrRet = await api.InitializeAsync(appId).ConfigureAwait(false);

            // A failed result is returned unchanged, with no token stored and no timer started.
            if (svrRet.ReturnValue)
            {
                if (svrRet.Tag is Models.AccessToken accessToken)
                {
                    AccessToken = accessToken;
                }

                // The token is stored before these two calls because both return at once while
                // SetupCompletedSuccessfully is false.
                CheckInstallTasks();
                StartRefreshTokenTimer();
            }

            return svrRet;

        }).AsAsyncOperation();
    }

    /// <summary>
    /// Points WebView2 at a runtime bundled under Assets\FixedRuntime and picks the folder by
    /// package architecture; for example, runtimeName "Rt" on X64 gives Assets\FixedRuntime\Rt.x64.
    /// Any other architecture leaves the variables unset. Call this before a WebView2 environment
    /// is created, because the variables are read at that point.
    /// </summary>
    public static void SetupWebView2FixedRuntime(string runtimeName)
    {
        var archType = Package.Current.Id.Architecture;
        var folderName = string.Empty;
        switch (archType)
        {
            case ProcessorArchitecture.X86:
                folderName = $"{runtimeName}.x86";
                break;
            case ProcessorArchitecture.X64:
                folderName = $"{runtimeName}.x64";
                break;
            case ProcessorArchitecture.Arm64:
                folderName = $"{runtimeName}.arm64";
                break;
        }

        if (string.IsNullOrEmpty(folderName))
        {
            return;
        }

        var browserExecutableFolderPath = Path.Combine(
            Package.Current.InstalledLocation.Path,
            "Assets",
            "FixedRuntime",
            folderName);

        var userDataFolderPath = Path.Combine(
            Windows.Storage.ApplicationData.Current.LocalFolder.Path,
            "WebView2Data");

        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", browserExecutableFolderPath);
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userDataFolderPath);
    }

    private static void Current_UnhandledException(object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Only a fault thrown through the library's own code is kept from ending the app; the
        // host app's own faults stay unhandled.
        e.Handled = e.Exception != null && System.Linq.Enumerable.Any(new System.Diagnostics.StackTrace(e.Exception).GetFrames(),
            f => f.GetMethod()?.DeclaringType?.Assembly == typeof(ApplicationManager2).Assembly);
    }
#endregion

#region OpenCmp
    public static IAsyncOperation<DaltaNia.Services.Core.Common.ApiResult> OpenCmp(string appId, string secretKey)
    {
        return OpenCmpInternal(appId, secretKey, new Models.DefaultCmpSettingOptions()).AsAsyncOperation();
    }

    public static IAsyncOperation<DaltaNia.Services.Core.Common.ApiResult> OpenCmp(string appId, string secretKey, Models.ICmpSettingOptions options)
    {
        return OpenCmpInternal(appId, secretKey, options).AsAsyncOperation();
    }

    private static async Task<DaltaNia.Services.Core.Common.ApiResult> OpenCmpInternal(string appId, string secretKey, Models.ICmpSettingOptions options)
    {
        // Skips the popup and returns DefaultResult while the stored consent is still valid,
        // unless the options ask to ignore that check; for example, an expiry still ahead of now
        // with IgnoreExpiredCheck false returns at once.
        if ((options.IgnoreExpiredCheck == false) && (IsCmpConstentExpired() == false))
        {
            return DaltaNia.Services.Core.Common.ApiResult.DefaultResult;
        }

        AppId = appId;
        SecretKey = secretKey;

        DaltaNia.Services.Core.Transport.MTransport.AppId = appId;
        DaltaNia.Services.Core.Transport.MTransport.SecretKey = secretKey;

        // The popup receives this source, so the returned task finishes only when a result is set
        // on the popup's Tcs, not when SafeInvoke returns.
        var tcs = new TaskCompletionSource<DaltaNia.Services.Core.Common.ApiResult>();

        Utilities.DispatcherHelper.SafeInvoke(() =>
        {
            _cmpPopup = new()
            {
                Options = options,
                Url = "https://cmp-api.adsdk.example/cookiebot",
                Tcs = tcs,
                IsOpen = true
            };
        });

        return await tcs.Task;
    }
#endregion

    private static void CloseCmp(string payload)
    {
        // Goes through SafeInvoke, like the popup's creation.
        Utilities.DispatcherHelper.SafeInvoke(() =>
        {
            if (_cmpPopup == null)
            {
                return;
            }

            _cmpPopup.ForceClose(payload);
        });
    }

    internal static IAsyncOperation<DaltaNia.Services.Core.Common.ApiResult> RefreshTokenAsync()
    {
        return Task.Run(async () =>
        {
            try
            {
                // Without a token there is nothing to refresh, so an error result built from code
                // 100 is returned.
                if (SetupCompletedSuccessfully == false)
                {
                    return Services.Core.Transport.ErrorHandler.MakeErrorResult(100);
                }

                var api = new DaltaNia.Services.Apis.MInitialization();
                var svrRet = await api.RefreshTokenAsync(
                    AccessToken.RefreshToken,
                    AccessToken.SessionId).ConfigureAwait(false);

                // AccessToken is replaced only on success with an AccessToken tag; otherwise
                // the old token stays.
                if (svrRet.ReturnValue)
                {
                    if (svrRet.Tag is Models.AccessToken accessToken)
                    {
                        AccessToken = accessToken;
                    }
                }

                return svrRet;
            }
            catch
            {
                return new DaltaNia.Services.Core.Common.ApiResult();
            }
        }).AsAsyncOperation();
    }

    /// <summary>
    /// async void, so callers can't await it. Fetches the pending installs for the current session
    /// and, on success, reports that list back under the same session id.
    /// </summary>
    internal static async void CheckInstallTasks()
    {
        if (SetupCompletedSuccessfully == false)
        {
            return;
        }

        try
        {
            var api = new DaltaNia.Services.Apis.AdApi();

            var svrRet = await api.GetPendingInstallAppsAsync(AccessToken.SessionId).ConfigureAwait(false);
            if (svrRet.ReturnValue)
            {
                var tasks = svrRet.Tag as List<Models.PendingInstallApp>;
                await api.ReportInstallAsync(AccessToken.SessionId, tasks).ConfigureAwait(false);
            }
        }
        catch
        {

        }
    }

    internal static void StartRefreshTokenTimer()
    {
        if (SetupCompletedSuccessfully == false)
        {
            return;
        }

        StopRefreshTokenTimer();
        // Fires every RefreshPeriod, which is three minutes. A failed refresh stops the timer and
        // calls Initialize again, which restarts the timer only if it gets a new token.
        _refreshTokenTimer = Windows.System.Threading.ThreadPoolTimer.CreatePeriodicTimer(
            async (timer) =>
        {
            var svrRet = await RefreshTokenAsync();
            if (svrRet.ReturnValue == false)
            {
                StopRefreshTokenTimer();
                await Initialize(AppId, SecretKey);
            }
        }, RefreshPeriod);
    }

    internal static void StopRefreshTokenTimer()
    {
        _refreshTokenTimer?.Cancel();
    }

#region UnitySetInputEvent
    public static event System.EventHandler<Models.OpenCloseArgs> UnitySetInputEvent;

    /// <summary>
    /// Copying the delegate to a local first means a handler removed between the null check and the
    /// call can't cause a null invocation; the sender is always null.
    /// </summary>
    internal static void FireUnitySetInputEvent(bool isOpen)
    {
        var action = UnitySetInputEvent;
        action?.Invoke(null, new() { IsOpen = isOpen });
    }
#endregion

#region CMP
    internal static void UpdateCmpConstentExpiredTime(long ts)
    {
        var localSettings = ApplicationData.Current.LocalSettings;
        // Remove comes before Add because Add throws on an existing key.
        if (localSettings.Values.ContainsKey("CmpExpiredTs"))
        {
            localSettings.Values.Remove("CmpExpiredTs");
        }
        localSettings.Values.Add("CmpExpiredTs", ts);
    }

    internal static bool IsCmpConstentExpired()
    {
        var localSettings = ApplicationData.Current.LocalSettings;
        // A missing value counts as expired, so the popup shows on first run.
        if (localSettings.Values.ContainsKey("CmpExpiredTs") == false)
        {
            return true;
        }

        // A stored value that isn't a long leaves 0, which is in the past, so it counts as
        // expired.
        long expiredTs = 0;
        {
            var value = localSettings.Values["CmpExpiredTs"];
            if (value is long v)
            {
                expiredTs = v;
            }
        }

        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // For example, a stored 1000 with now at 1001 gives true; with now exactly 1000 it gives
        // false, so the expiry second itself is still valid.
        return (ts > expiredTs);
    }

    internal static void AcceptConsent(string payload)
    {
        long expiredTs = 0;
        var region = Utilities.DeviceInfo.Info.Region;
        // Region "DE" keeps an acceptance for 30 days; every other region keeps it for 100 years.
        if (region == "DE")
        {
            expiredTs = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        }
        else
        {
            expiredTs = DateTimeOffset.UtcNow.AddYears(100).ToUnixTimeSeconds();
        }

        UpdateCmpConstentExpiredTime(expiredTs);
        CloseCmp(payload);
    }

    internal static void DeclineConstent(string payload)
    {
        // A decline lasts six months before the popup is due again.
        var expiredTs = DateTimeOffset.UtcNow.AddMonths(6).ToUnixTimeSeconds();
        UpdateCmpConstentExpiredTime(expiredTs);
        CloseCmp(payload);
    }
#endregion

    /// <summary>
    /// True only while a non-empty token is held; RefreshTokenAsync, CheckInstallTasks,
    /// StartRefreshTokenTimer and H5GameManager2.Start all check it first.
    /// </summary>
    public static bool SetupCompletedSuccessfully
        => string.IsNullOrEmpty(AccessToken?.Token) == false;

    public static Models.AccessToken AccessToken { get; set; }

    public static string AppId { get; private set; }

    public static string SecretKey { get; private set; }
}
