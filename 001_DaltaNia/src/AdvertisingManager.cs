/*
 * Static entry point for ads that passes each call on to the ad services. The three events only
 * forward handlers to AdWidgetService, so this class holds no handler list. Each async method
 * wraps a service call in AsyncInfo.Run so it can return an IAsyncOperation. Preloading and
 * ShowPreloadAd go through AdService, while ShowAd goes through AdWidgetService. CloseAd and
 * ToastAd carry out their action first and then send the ad unit id to AdServerService under the
 * key "adUnitId".
 */
using DaltaNia.Models;
using DaltaNia.Services.Advertising;
using DaltaNia.Services.Core.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;

namespace DaltaNia
{
    public sealed class AdvertisingManager
    {

        /// <summary>
        /// Handlers are stored on AdWidgetService, so removing one needs the same delegate instance
        /// that was added.
        /// </summary>
        public static event EventHandler<AdClickEventArgs> ClickAdEvent
        {
            add => AdWidgetService.ClickAdEvent += value;
            remove => AdWidgetService.ClickAdEvent -= value;
        }

        public static event EventHandler<AdCloseEventArgs> CloseAdEvent
        {
            add => AdWidgetService.CloseAdEvent += value;
            remove => AdWidgetService.CloseAdEvent -= value;
        }

        public static event EventHandler<AdOpenEventArgs> OpenAdEvent
        {
            add => AdWidgetService.OpenAdEvent += value;
            remove => AdWidgetService.OpenAdEvent -= value;
        }

        /// <summary>
        /// The ad is closed locally before the close report goes to the server.
        /// </summary>
        public static void CloseAd(string unitId)
        {
            AdService.CloseAd(unitId);
            //push info
            AdServerService.PushCloseAdInfo(new Dictionary<string, object>()
            {
                {"adUnitId", unitId },
            });
        }

        //Overload 1
        public static IAsyncOperation<AsyncProcessResult> PreloadAd(string adUnitId, AdType adType)
        {
            // The media type is the name of the adType member as returned by ToString.
            return GetPreloadAd(adUnitId, adType, adType.ToString(), false);
        }

        //Overload 2
        public static IAsyncOperation<AsyncProcessResult> PreloadAd(string adUnitId, AdType adType, string mediaType)
        {
            return GetPreloadAd(adUnitId, adType, mediaType, false);
        }

        //Overload 3
        public static IAsyncOperation<AsyncProcessResult> PreloadAd(string adUnitId, AdType adType, string mediaType, bool forceReady)
        {
            return GetPreloadAd(adUnitId, adType, mediaType, forceReady);
        }

        /// <summary>
        /// The default for mediaType is never used, because all three public overloads pass a
        /// value.
        /// </summary>
        private static IAsyncOperation<AsyncProcessResult> GetPreloadAd(string adUnitId, AdType adType, string mediaType = default
            , bool forceReady = false)
        {
            // requestToken is not passed on, so cancelling the returned operation does not reach
            // AdService.PreloadAd.
            return AsyncInfo.Run(async (requestToken) =>
            {
                return await AdService.PreloadAd(adUnitId, adType, mediaType, forceReady);
            });
        }

        /// <summary>
        /// Raporlama işlemini yapar.
        /// </summary>
        public static IAsyncOperation<AsyncProcessResult> ReportAdRewardFulfillment(string unitId, string resourceId, string materialId, string rewardId)
        {
            return AsyncInfo.Run(async (requestToken) =>
            {
                // The four ids are bundled into one IAdArgs, which DataReportService.Report
                // receives as its only argument.
                var args = new IAdArgs()
                {
                    UnitId = unitId,
                    ResourceId = resourceId,
                    MaterialId = materialId,
                    RewardId = rewardId
                };

                return await DataReportService.Report(args);
            });
        }

        /// <summary>
        /// The value is set on DataReportService's static property, so it holds for the whole
        /// process until it is set again.
        /// </summary>
        public static void SetupExitunitId(string exitunitId)
        {
            DataReportService.ExitunitId = exitunitId;
        }

        /// <summary>
        /// This goes through AdWidgetService, unlike ShowPreloadAd, which uses AdService.
        /// </summary>
        public static IAsyncOperation<AsyncProcessResult> ShowAd(string unitId, AdType adType)
        {
            return AsyncInfo.Run(async (requestToken) =>
            {
                return await AdWidgetService.ShowAd(unitId, adType);
            });
        }

        public static IAsyncOperation<AsyncProcessResult> ShowAd(string unitId, AdType adType, IAdSettingOptions options)
        {
            return AsyncInfo.Run(async (requestToken) =>
            {
                return await AdWidgetService.ShowAd(unitId, adType, options);
            });
        }

        public static IAsyncOperation<AsyncProcessResult> ShowPreloadAd(string unitId, AdType adType)
        {
            // Passing default means the options are null.
            return ShowPreloadAd(unitId, adType, default);
        }

        public static IAsyncOperation<AsyncProcessResult> ShowPreloadAd(string unitId, AdType adType, IAdSettingOptions options)
        {
            return AsyncInfo.Run(async (requestToken) =>
            {
                return await AdService.ShowAd(unitId, adType, options);
            });
        }

        /// <summary>
        /// The unit id that is reported is read from the activation's launch arguments using the
        /// key "adUnitId".
        /// </summary>
        public static void ToastAd(IActivatedEventArgs args)
        {
            AdWidgetService.ToastAd(args);

            //push info
            AdServerService.PushToastAdInfo(new Dictionary<string, object>()
            {
                {"adUnitId", ToastNotificationManagerService.GetLaunchArg(args, "adUnitId") },
            });
        }
    }
}
