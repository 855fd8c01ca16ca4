/*
 * Concrete option, result and command types behind the kit's interfaces. The two consent option
 * classes differ only in their fixed DisplayMode, default or popup. The ad settings classes start
 * with NaN sizes.
 */
using System.Runtime.Serialization;
using Windows.UI.Xaml;

namespace DaltaNia.Models
{
    class CmpResult : ICmpResultClass
    {
        public CmpResult() { }

        public bool Success { get; set; }

        public string Payload { get; set; }
    }

    public sealed class DefaultCmpSettingOptions : ICmpSettingOptions
    {
        public CmpDisplayMode DisplayMode => CmpDisplayMode.Default;

        CmpPresentationMode ICmpSettingOptions.DisplayMode => (CmpPresentationMode)DisplayMode;

        public bool IgnoreExpiredCheck { get; set; }

        public DefaultCmpSettingOptions() { }
    }

    public sealed class PopupCmpSettingOptions : ICmpSettingOptions, IPopupCmpSettingOptionsClass
    {
        public CmpDisplayMode DisplayMode => CmpDisplayMode.Popup;

        CmpPresentationMode ICmpSettingOptions.DisplayMode => (CmpPresentationMode)DisplayMode;

        public bool IgnoreExpiredCheck { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }

    [DataContract]
    class CommandObject : ICommandObjectClass
    {
        public CommandObject() { }

        [DataMember(Name = "type")]
        public string CommandType { get; set; }

        [DataMember(Name = "payload")]
        public string Payload { get; set; }

        public object Owner { get; set; }
    }

    class GoogleAdEventArgs : IUniversalGoogleAdEventArgsClass
    {
        public GoogleAdEventArgs() { }
    }

    class GoogleAdSettings : IGoogleAdSettingOptions
    {
        /// <summary>
        /// NaN is unequal to every value, itself included, so an unset size must be tested with
        /// double.IsNaN rather than ==.
        /// </summary>
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;

        public GoogleAdSettings( ) { }
    }

    class GoogleContentAdSettings : IGoogleAdSettingOptions , IGoogleContentAdSettingOptionsClass
    {
        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;
        public GoogleContentAdSettings() { }
    }

    /// <summary>
    /// The options every ad format reads: the media type to ask for, and whether preloaded ads
    /// of the unit are dropped when the ad closes.
    /// </summary>
    public class AdSettings : IAdSettingOptions, IAdPreloadCleanupOptions
    {
        public string MediaType { get; set; }

        public bool ClearPreloadOnClose { get; set; }
    }

    public sealed class BannerAdSettings : AdSettings
    {
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;

        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Bottom;
    }

    public sealed class CoupletAdSettings : AdSettings
    {
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;

        public CoupletDisplayMode CoupletDisplayMode { get; set; }
    }

    /// <summary>
    /// Container is the Panel or ContentControl of the host page that receives the ad.
    /// </summary>
    public sealed class CustomAdSettings : AdSettings
    {
        public object Container { get; set; }
    }

    public sealed class RewardAdSettings : AdSettings
    {
        public string Comment { get; set; }
    }
}
