/*
 * Reads one named value from the argument string of a toast or launch activation, as
 * AdWidgetService.ToastAd does for adUnitId.
 */
using System;
using Windows.ApplicationModel.Activation;

namespace DaltaNia.Services.Advertising
{
    static class ToastNotificationManagerService
    {
        /// <summary>
        /// Reads key from the activation's "k1=v1&amp;k2=v2" arguments; null when it is missing.
        /// </summary>
        public static string GetLaunchArg(IActivatedEventArgs args, string key)
        {
            var arguments = args switch
            {
                ToastNotificationActivatedEventArgs toast => toast.Argument,
                LaunchActivatedEventArgs launch => launch.Arguments,
                _ => null
            };
            foreach (var pair in (arguments ?? string.Empty).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // The split is made at the first '=' only, so later '=' signs stay in the value; a
                // pair with no '=' yields an empty string, not null. For example, "a&adUnitId=x=y"
                // gives "x=y" for adUnitId and "" for a.
                var parts = pair.Split('=', 2);
                if (Uri.UnescapeDataString(parts[0]) == key)
                {
                    return parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
                }
            }
            return null;
        }
    }
}
