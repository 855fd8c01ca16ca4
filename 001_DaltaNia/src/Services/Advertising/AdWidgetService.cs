/*
 * Exposes AdvertisingManager2's static click, close and open events and its ShowAd to the widget
 * layer. Unlike AdService.ShowAd, it passes false, so the ad need not be preloaded, and null
 * options fall back to AdSettings named after the format. ToastAd turns an app activation into a
 * click event that carries the activation's adUnitId argument.
 */
using System;
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using Windows.ApplicationModel.Activation;

namespace DaltaNia.Services.Advertising
{
    static class AdWidgetService
    {
        /// <summary>
        /// Handlers are stored on AdvertisingManager2's static event, so they stay attached until
        /// removed.
        /// </summary>
        public static event EventHandler<AdClickEventArgs> ClickAdEvent
        {
            add => AdvertisingManager2.ClickAdEvent += value;
            remove => AdvertisingManager2.ClickAdEvent -= value;
        }

        public static event EventHandler<AdCloseEventArgs> CloseAdEvent
        {
            add => AdvertisingManager2.CloseAdEvent += value;
            remove => AdvertisingManager2.CloseAdEvent -= value;
        }

        public static event EventHandler<AdOpenEventArgs> OpenAdEvent
        {
            add => AdvertisingManager2.OpenAdEvent += value;
            remove => AdvertisingManager2.OpenAdEvent -= value;
        }

        public static async Task<AsyncProcessResult> ShowAd(string unitId, AdType adType, IAdSettingOptions options = null)
        {
            return await AdvertisingManager2.ShowAd(unitId, (AdFormat)adType, options, false);
        }

        /// <summary>
        /// The app was started from an ad's toast, which counts as a click on that ad.
        /// </summary>
        public static void ToastAd(IActivatedEventArgs args)
        {
            AdvertisingManager2.FireClickAdEvent(new AdClickEventArgs
            {
                UnitId = ToastNotificationManagerService.GetLaunchArg(args, "adUnitId")
            });
        }
    }
}
