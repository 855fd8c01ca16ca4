using System.Threading.Tasks;
using DaltaNia.Services.Core.Common;

namespace DaltaNia.Services
{
    /// <summary>
    /// The app's setup as ApplicationManager shows it; the session state lives in
    /// ApplicationManager2.
    /// </summary>
    static class SetupService
    {
        public static string AppId => ApplicationManager2.AppId;

        public static string SecretKey => ApplicationManager2.SecretKey;

        public static bool SetupCompletedSuccessfully => ApplicationManager2.SetupCompletedSuccessfully;

        public static async Task<AsyncProcessResult> Init(string appId, string secretKey)
        {
            return await ApplicationManager2.Initialize(appId, secretKey);
        }
    }
}
