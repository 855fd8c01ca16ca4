/*
 * Forwards preload, show and close calls to AdvertisingManager2, casting AdType to AdFormat by
 * numeric value. Each ApiResult becomes an AsyncProcessResult through ApiResult's implicit
 * operator.
 */
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;

namespace DaltaNia.Services.Advertising
{
    static class AdService
    {
        public static async Task<AsyncProcessResult> PreloadAd(string adUnitId, AdType adType, string mediaType, bool forceReady)
        {
            return await AdvertisingManager2.PreloadAd(adUnitId, (AdFormat)adType, mediaType, forceReady);
        }

        /// <summary>
        /// Shows only what PreloadAd prepared for the unit.
        /// </summary>
        public static async Task<AsyncProcessResult> ShowAd(string unitId, AdType adType, IAdSettingOptions options)
        {
            return await AdvertisingManager2.ShowAd(unitId, (AdFormat)adType, options, true);
        }

        public static void CloseAd(string unitId)
        {
            // Whether a control was open is discarded; AdvertisingManager2.CloseAd returns false
            // when none was.
            AdvertisingManager2.CloseAd(unitId);
        }
    }
}
