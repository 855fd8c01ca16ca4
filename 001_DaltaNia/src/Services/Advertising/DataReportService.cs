using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Apis;
using DaltaNia.Services.Core.Common;

namespace DaltaNia.Services.Advertising
{
    static class DataReportService
    {
        /// <summary>
        /// The unit the app shows when the user leaves; each reward report carries it.
        /// </summary>
        public static string ExitunitId { get; set; }

        public static async Task<AsyncProcessResult> Report(IAdArgs args)
        {
            return await new AdApi().ReportRewardAsync(args, ExitunitId);
        }
    }
}
