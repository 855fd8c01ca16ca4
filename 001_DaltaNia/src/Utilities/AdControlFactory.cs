/*
 * Keeps at most one ad control per unit id in a static dictionary. CreateAdControl returns the
 * cached control when the id is present. Otherwise it builds the control for the format, attaches
 * the caller's show, close, click and in-app web view callbacks, stores it and returns it. Each
 * close callback removes the entry and then runs the caller's handler, so a create from that
 * handler or later builds a fresh control. ForceCloseAdControl looks the entry up and calls Close
 * on the typed control. RemoveAdControlItem drops an entry without closing it.
 */
namespace DaltaNia.Utilities
{
    using System;
    using System.Collections.Generic;
    using DaltaNia.Controls.Advertising;
    using DaltaNia.Models;
    using Windows.UI.Xaml.Controls;

    /// <summary>
    /// Cache entry per unit id. The stored format lets ForceCloseAdControl cast AdControl back to
    /// its concrete type.
    /// </summary>
    internal class AdControltem
    {
        public string UnitId { get; set; }

        public AdFormat AdType { get; set; }

        public UserControl AdControl { get; set; }
    }

    internal static class AdControlFactory
    {
        /// <summary>
        /// Keyed by unit id and shared by all callers. Entries are added only in CreateAdControl
        /// and leave only through RemoveAdControlItem.
        /// </summary>
        private static Dictionary<string, AdControltem> adControls = new Dictionary<string, AdControltem>();

        public static UserControl CreateAdControl(
            string unitId,
            AdFormat adType,
            Action onShowHandler,
            Action<AdCloseEventArgs2> onCloseHandler,
            Action<AdClickArgs> onClickHandler,
            Action<AdWebArgs> onInAppWebViewHandler,
            Action<CmpWebArgs> onCmpWebViewHandler)
        {
            AdControltem adControl;
            // On a cache hit the control comes back as it is. The adType and handlers of this call
            // are ignored, and the callbacks from the first creation stay attached.
            if (adControls.TryGetValue(unitId, out adControl))
            {
                return adControl.AdControl;
            }

            UserControl ucontrol;

            switch (adType)
            {
                case AdFormat.FullScreen:
                    var fullScreenAdControl = new FullScreenAdControl();
                    fullScreenAdControl.SetOnClickEvent(onClickHandler);
                    fullScreenAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                    fullScreenAdControl.SetOnShowEvent(onShowHandler);
                    // The entry is removed first, so a caller's handler that calls CreateAdControl
                    // for the same id gets a new control; a null handler is skipped.
                    fullScreenAdControl.SetOnCloseEvent((AdCloseEventArgs2 e) =>
                    {
                        RemoveAdControlItem(unitId);
                        onCloseHandler?.Invoke(e);
                    });
                    ucontrol = fullScreenAdControl;
                    break;
                case AdFormat.Interstitial:
                    var interstitialAdControl = new InterstitialAdControl();
                    interstitialAdControl.SetOnClickEvent(onClickHandler);
                    interstitialAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                    interstitialAdControl.SetOnShowEvent(onShowHandler);
                    interstitialAdControl.SetOnCloseEvent((AdCloseEventArgs2 e) =>
                    {
                        RemoveAdControlItem(unitId);
                        onCloseHandler?.Invoke(e);
                    });
                    ucontrol = interstitialAdControl;
                    break;
                case AdFormat.Banner:
                    var bannerAdControl = new BannerAdControl();
                    bannerAdControl.SetOnClickEvent(onClickHandler);
                    bannerAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                    // Only the Banner and Custom formats receive onCmpWebViewHandler. The other
                    // formats ignore it.
                    bannerAdControl.SetOnCmpWebViewHandler(onCmpWebViewHandler);
                    bannerAdControl.SetOnShowEvent(onShowHandler);
                    bannerAdControl.SetOnCloseEvent((AdCloseEventArgs2 e) =>
                    {
                        RemoveAdControlItem(unitId);
                        onCloseHandler?.Invoke(e);
                    });
                    ucontrol = bannerAdControl;
                    break;
                case AdFormat.Couplet:
                    var coupletAdControl = new CoupletAdControl();
                    coupletAdControl.SetOnClickEvent(onClickHandler);
                    coupletAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                    coupletAdControl.SetOnShowEvent(onShowHandler);
                    coupletAdControl.SetOnCloseEvent((AdCloseEventArgs2 e) =>
                    {
                        RemoveAdControlItem(unitId);
                        onCloseHandler?.Invoke(e);
                    });
                    ucontrol = coupletAdControl;
                    break;
                case AdFormat.Reward:
                    var rewardAdControl = new RewardAdControl();
                    rewardAdControl.SetOnClickEvent(onClickHandler);
                    rewardAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                    rewardAdControl.SetOnShowEvent(onShowHandler);
                    rewardAdControl.SetOnCloseEvent((AdCloseEventArgs2 e) =>
                    {
                        RemoveAdControlItem(unitId);
                        onCloseHandler?.Invoke(e);
                    });
                    ucontrol = rewardAdControl;
                    break;
                case AdFormat.Custom:
                    var customAdControl = new CustomAdControl();
                    customAdControl.SetOnClickEvent(onClickHandler);
                    customAdControl.SetOnInAppWebViewHandler(onInAppWebViewHandler);
                    customAdControl.SetOnCmpWebViewHandler(onCmpWebViewHandler);
                    customAdControl.SetOnShowEvent(onShowHandler);
                    customAdControl.SetOnCloseEvent((AdCloseEventArgs2 e) =>
                    {
                        RemoveAdControlItem(unitId);
                        onCloseHandler?.Invoke(e);
                    });
                    ucontrol = customAdControl;
                    break;
                default:
                    // An unknown format throws before anything is cached, so the dictionary is
                    // left unchanged.
                    throw new NotSupportedException($"Ad type {adType} is not supported.");
            }

            // The entry is registered after all callbacks are wired, so a later call with this
            // unitId returns at the TryGetValue check above.
            adControls.Add(unitId, new AdControltem()
            {
                UnitId = unitId,
                AdType = adType,
                AdControl = ucontrol
            });

            return ucontrol;
        }

        /// <summary>
        /// Returns false when no control is cached for unitId. Otherwise it calls Close and returns
        /// true. The entry itself is not removed here.
        /// </summary>
        public static bool ForceCloseAdControl(string unitId)
        {
            AdControltem adControl;
            if (!adControls.TryGetValue(unitId, out adControl))
            {
                return false;
            }

            switch (adControl.AdType)
            {
                case AdFormat.FullScreen:
                    {
                        // Because of as and ?., a control whose type does not match AdType gets no
                        // Close call, but true is still returned.
                        var fullScreenAdControl = adControl.AdControl as FullScreenAdControl;
                        fullScreenAdControl?.Close();
                    }
                    break;
                case AdFormat.Interstitial:
                    {
                        var interstitialAdControl = adControl.AdControl as InterstitialAdControl;
                        interstitialAdControl?.Close();
                    }
                    break;
                case AdFormat.Banner:
                    {
                        var bannerAdControl = adControl.AdControl as BannerAdControl;
                        bannerAdControl?.Close();
                    }
                    break;
                case AdFormat.Couplet:
                    {
                        var coupletAdControl = adControl.AdControl as CoupletAdControl;
                        coupletAdControl?.Close();
                    }
                    break;
                case AdFormat.Reward:
                    {
                        var rewardAdControl = adControl.AdControl as RewardAdControl;
                        rewardAdControl?.Close();
                    }
                    break;
                case AdFormat.Custom:
                    {
                        var customAdControl = adControl.AdControl as CustomAdControl;
                        customAdControl?.Close();
                    }
                    break;
                default:
                    // Reachable only for an entry whose format is outside the six handled.
                    // CreateAdControl never stores such an entry.
                    throw new NotSupportedException($"Ad type {adControl.AdType} is not supported.");
            }

            return true;
        }

        /// <summary>
        /// Drops the entry without closing the control, and a missing id does nothing. Each close
        /// wrapper in CreateAdControl calls this.
        /// </summary>
        public static void RemoveAdControlItem(string unitId)
        {
            if (adControls.ContainsKey(unitId))
            {
                adControls.Remove(unitId);
            }
        }
    }
}
