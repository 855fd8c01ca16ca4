/*
 * The ad server's ad calls: fetch ads for a unit, report what happened to a shown ad, send
 * feedback and reward reports, pass on close and toast notices, and settle the installs that ads
 * led to. Lists come back in Tag as List<Advertisement> or List<PendingInstallApp>.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;

namespace DaltaNia.Services.Apis
{
    /// <summary>
    /// Each call builds a new MTransport for its path and posts a dictionary body, so the keys
    /// below are the JSON field names. Failures come back as an ApiResult with ReturnValue false,
    /// not as exceptions.
    /// </summary>
    class AdApi
    {
        public async Task<ApiResult> GetAdAsync(string unitId, string mediaType, int count)
        {
            var result = await new MTransport("ads").PostAsync<AdListResponse>(new Dictionary<string, object>
            {
                { "unitId", unitId },
                { "mediaType", mediaType },
                { "count", count },
            }).ConfigureAwait(false);
            if (result.ReturnValue)
            {
                // On success Tag holds the envelope's AdListResponse. It is replaced by its Ads
                // list, and a null response or list becomes an empty list, so callers can cast Tag
                // to List<Advertisement> without a null check.
                result.Tag = (result.Tag as AdListResponse)?.Ads ?? new List<Advertisement>();
            }
            return result;
        }

        public Task<ApiResult> ReportEventAsync(string unitId, AdFormat adType, string eventType, string resourceId, string materialId, string extra)
        {
            // adType is sent by its enum name, not its number, and null ids or extra are written
            // as JSON null.
            return new MTransport("events").PostAsync<object>(new Dictionary<string, object>
            {
                { "unitId", unitId },
                { "adType", adType.ToString() },
                { "eventType", eventType },
                { "resourceId", resourceId },
                { "materialId", materialId },
                { "extra", extra },
            });
        }

        public Task<ApiResult> FeedbackAsync(string unitId, string resourceId, string materialId, string content)
        {
            return new MTransport("feedback").PostAsync<object>(new Dictionary<string, object>
            {
                { "unitId", unitId },
                { "resourceId", resourceId },
                { "materialId", materialId },
                { "content", content },
            });
        }

        public Task<ApiResult> ReportRewardAsync(IAdArgs args, string exitUnitId)
        {
            // exitUnitId goes with each reward report; DataReportService supplies its ExitunitId,
            // which is sent as JSON null when unset.
            return new MTransport("reward").PostAsync<object>(new Dictionary<string, object>
            {
                { "unitId", args.UnitId },
                { "resourceId", args.ResourceId },
                { "materialId", args.MaterialId },
                { "rewardId", args.RewardId },
                { "exitUnitId", exitUnitId },
            });
        }

        /// <summary>
        /// kind is "close" or "toast".
        /// </summary>
        public Task<ApiResult> PushAdInfoAsync(string kind, IDictionary<string, object> info)
        {
            // kind becomes the last path segment, so "close" posts to push/close; info is sent as
            // the body unchanged.
            return new MTransport($"push/{kind}").PostAsync<object>(info);
        }

        public async Task<ApiResult> GetPendingInstallAppsAsync(string sessionId)
        {
            var result = await new MTransport("installs/pending").PostAsync<PendingInstallAppList>(new Dictionary<string, object>
            {
                { "sessionId", sessionId },
            }).ConfigureAwait(false);
            if (result.ReturnValue)
            {
                // Same unwrapping as GetAdAsync: a successful result carries a
                // List<PendingInstallApp>, empty when the server sent none.
                result.Tag = (result.Tag as PendingInstallAppList)?.Apps ?? new List<PendingInstallApp>();
            }
            return result;
        }

        public Task<ApiResult> ReportInstallAsync(string sessionId, List<PendingInstallApp> apps)
        {
            return new MTransport("installs/report").PostAsync<object>(new Dictionary<string, object>
            {
                { "sessionId", sessionId },
                { "apps", apps ?? new List<PendingInstallApp>() },
            });
        }
    }
}
