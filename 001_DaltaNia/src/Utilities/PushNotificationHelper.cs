/*
 * Creates the app's push notification channel, returns its URI and shows each incoming toast push
 * through the toast notifier; any failure while creating the channel returns an empty string
 * instead.
 */
using System.Threading.Tasks;
using Windows.Networking.PushNotifications;
using Windows.UI.Notifications;

namespace DaltaNia.Utilities
{
    internal class PushNotificationHelper
    {
        public static async Task<string> GetPushUriAsync()
        {
            try
            {
                var channel = await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync();
                // The handler is attached before the URI is returned so toasts arriving on this
                // channel are displayed; raw, tile and badge pushes pass through it without
                // effect.
                channel.PushNotificationReceived += PushChannel_PushNotificationReceived;
                return channel.Uri;
            }
            catch
            {
                return string.Empty;
            }
        }
        private static void PushChannel_PushNotificationReceived(Windows.Networking.PushNotifications.PushNotificationChannel sender, Windows.Networking.PushNotifications.PushNotificationReceivedEventArgs args)
        {
            if (args.NotificationType == PushNotificationType.Toast)
            {
                ToastNotifier poster = ToastNotificationManager.CreateToastNotifier();
                poster.Show(args.ToastNotification);
            }
        }
    }
}
