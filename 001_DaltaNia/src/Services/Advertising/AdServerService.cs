using System.Collections.Generic;
using DaltaNia.Services.Apis;

namespace DaltaNia.Services.Advertising
{
    static class AdServerService
    {
        /// <summary>
        /// The report is sent in the background; its result is not waited for.
        /// </summary>
        public static void PushCloseAdInfo(IDictionary<string, object> info)
        {
            _ = new AdApi().PushAdInfoAsync("close", info);
        }

        public static void PushToastAdInfo(IDictionary<string, object> info)
        {
            _ = new AdApi().PushAdInfoAsync("toast", info);
        }
    }
}
