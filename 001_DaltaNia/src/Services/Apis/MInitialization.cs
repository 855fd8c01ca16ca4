/*
 * The ad server's session calls: sign in with the app id and the URI of the app's push channel
 * (whose toast pushes lead to ToastAd), refresh the token, and report the user's consent choices.
 * Each returns the server's answer as an ApiResult; the token calls carry the new AccessToken in
 * Tag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities;

namespace DaltaNia.Services.Apis
{
    class MInitialization
    {
        public async Task<ApiResult> InitializeAsync(string appId)
        {
            return await new MTransport("init").PostAsync<AccessToken>(new Dictionary<string, object>
            {
                { "appId", appId },
                { "deviceId", DeviceInfo.Info.DeviceId },
                { "region", DeviceInfo.Info.Region },
                { "pushUri", await PushNotificationHelper.GetPushUriAsync() },
            }).ConfigureAwait(false);
        }

        public Task<ApiResult> RefreshTokenAsync(string refreshToken, string sessionId)
        {
            return new MTransport("token/refresh").PostAsync<AccessToken>(new Dictionary<string, object>
            {
                { "refreshToken", refreshToken },
                { "sessionId", sessionId },
            });
        }

        public Task<ApiResult> ReportCmpConsentDeclineAsync(CMPConsentDecline payload)
        {
            return new MTransport("cmp/decline").PostAsync<object>(payload);
        }

        public Task<ApiResult> ReportCmpConsentAcceptAsync(CMPConsentAccept payload)
        {
            return new MTransport("cmp/accept").PostAsync<object>(payload);
        }
    }
}
