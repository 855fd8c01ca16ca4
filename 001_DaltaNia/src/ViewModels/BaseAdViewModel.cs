/*
 * Holds the shared state of an ad unit screen. Init records the unit id, the completion source
 * that carries the ad result, a cache path built from the format and unit, and whether the
 * signed-in region is CN, then calls PrepareOptions. PrepareOptions reads IsCn, so it has to run
 * after that flag is set. Subclasses call ClearPreloadContextsIfRequired on close to drop
 * preloaded content when the options asked for it.
 */
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.ViewModels.Core;
using System.IO;
using DaltaNia.Services.Core.Common;
using Windows.UI.Xaml;
using DaltaNia.Utilities;

namespace DaltaNia.ViewModels
{
    internal abstract class BaseAdViewModel : BaseViewModel
    {
        public virtual void Init(
            string adUnit,
            AdFormat adType,
            TaskCompletionSource<ApiResult> tcs,
            IAdSettingOptions options)
        {
            // False when there is no access token, since the null-conditional yields null and null
            // never equals "CN".
            IsCn = ApplicationManager2.AccessToken?.Region == "CN";
            AdUnitId = adUnit;
            Tcs = tcs;
            CachePath = Path.Combine(adType.ToString(), adUnit);
            PrepareOptions(options);
        }

        protected virtual void PrepareOptions(IAdSettingOptions options)
        {
            // The close button shows when there is no token, when the region is CN, or when the
            // token marks the ad closable; only a non-CN token with AdClosable false hides it.
            DisplayCloseButton = ApplicationManager2.AccessToken == null
                                 ||
                                 IsCn ||
                                 ApplicationManager2.AccessToken.AdClosable;
            MediaType = options.MediaType;
            // Options that do not implement the cleanup interface leave ClearPreloadOnClose as it
            // was, which is false on a fresh instance.
            if (options is IAdPreloadCleanupOptions cleanupOptions)
            {
                ClearPreloadOnClose = cleanupOptions.ClearPreloadOnClose;
            }
        }

        public void SetPreloadRequired(bool enable)
        {
            PreloadRequired = enable;
        }

        /// <summary>
        /// Clears the preload contexts kept for this AdUnitId only when the options turned cleanup
        /// on.
        /// </summary>
        protected void ClearPreloadContextsIfRequired()
        {
            if (ClearPreloadOnClose)
            {
                AdPreloader.ClearPreloadContexts(AdUnitId);
            }
        }

        public TaskCompletionSource<ApiResult> Tcs { get; protected set; }

        public string AdUnitId { get; protected set; }

        public string CachePath { get; protected set; }

        public string MediaType { get; set; }

        /// <summary>
        /// 是否需要预加载
        /// </summary>
        public bool PreloadRequired { get; private set; }

        /// <summary>
        /// 关闭时清空预加载池
        /// </summary>
        protected bool ClearPreloadOnClose { get; private set; }

        #region Fields

        private bool _isCn;
        private bool _displayCloseButton;
        private bool _adUnitEnable;
        private HorizontalAlignment _controlHorizontalAlignment;
        private VerticalAlignment _controlVerticalAlignment;

        #endregion

        #region Properties

        public bool IsCn
        {
            get => _isCn;
            set => SetProperty(ref _isCn, value);
        }

        public bool DisplayCloseButton
        {
            get => _displayCloseButton;
            set => SetProperty(ref _displayCloseButton, value);
        }

        public bool AdUnitEnable
        {
            get => _adUnitEnable;
            set => SetProperty(ref _adUnitEnable, value);
        }

        public HorizontalAlignment ControlHorizontalAlignment
        {
            get => _controlHorizontalAlignment;
            set => SetProperty(ref _controlHorizontalAlignment, value);
        }

        public VerticalAlignment ControlVerticalAlignment
        {
            get => _controlVerticalAlignment;
            set => SetProperty(ref _controlVerticalAlignment, value);
        }

        #endregion
    }
}
