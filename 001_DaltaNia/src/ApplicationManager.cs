/*
 * Static entry point for app setup that passes its calls on to the services. The access token and
 * Cid can be read and written, and each one goes straight to AccessTokenService or DeviceService.
 * AppId, SecretKey and SetupCompletedSuccessfully are read-only views of SetupService state.
 * Initialize and OpenCmp wrap service tasks as IAsyncOperation results, and
 * SetupWebView2FixedRuntime only records a folder name for WebView2Service.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;

using DaltaNia.Services.Core.Common;
using DaltaNia.Models;
using DaltaNia.Services;
using Windows.Foundation.Collections;

namespace DaltaNia
{
    public sealed class ApplicationManager
    {
        public static event EventHandler<OpenCloseArgs> UnitySetInputEvent
        {
            add => UnitySetInput.UnitySetInputEvent += value;
            remove => UnitySetInput.UnitySetInputEvent -= value;
        }

        public static AccessToken AccessToken
        {
            get => AccessTokenService.AccessToken;
            set => AccessTokenService.AccessToken = value;
        }

        public static string Cid
        {
            get => DeviceService.Cid;

            set => DeviceService.Cid = value;
        }
        
        public static string AppId => SetupService.AppId;

        public static string SecretKey => SetupService.SecretKey;

        public static bool SetupCompletedSuccessfully => SetupService.SetupCompletedSuccessfully;

        public static IAsyncOperation<AsyncProcessResult> Initialize(string appId, string secretKey)
        {
            // The lambda returns the service's task directly without awaiting it, and it does not
            // use requestToken.
            return AsyncInfo.Run((requestToken) =>
            {
                return SetupService.Init(appId, secretKey);
            });
        }

        public static IAsyncOperation<AsyncProcessResult> OpenCmp(string appId, string secretKey)
        {
            // Passing default means the options are null.
            return OpenCmp(appId, secretKey, default);
        }

        public static IAsyncOperation<AsyncProcessResult> OpenCmp(string appId, string secretKey, ICmpSettingOptions options)
        {
            return AsyncInfo.Run((requestToken) =>
            {
                return CmpService.Open(appId, secretKey, options);
            });
        }

        /// <summary>
        /// WebView2 için FixedRuntime dağıyılarak sistemde "Could not find WebView2 Runtime" hatasını ortadan kaldıran metotdur.
        /// https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/distribution?tabs=dotnetcsharp
        /// </summary>
        /// <param name="runtimeName">Yüklenmiş olan runtime sürümü buraya yazılacak.</param>
        public static void SetupWebView2FixedRuntime(string runtimeName)
        {
            // Only the folder name is stored here; no runtime is loaded or checked.
            WebView2Service.FixedRuntimeFolderName = runtimeName;
        }
    }
}
