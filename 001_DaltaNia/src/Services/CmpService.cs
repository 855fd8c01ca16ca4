using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;

namespace DaltaNia.Services
{
    static class CmpService
    {
        /// <summary>
        /// Null options open the consent page with the default options.
        /// </summary>
        public static async Task<AsyncProcessResult> Open(string appId, string secretKey, ICmpSettingOptions options)
        {
            return options == null
                ? await ApplicationManager2.OpenCmp(appId, secretKey)
                : await ApplicationManager2.OpenCmp(appId, secretKey, options);
        }
    }
}
