/*
 * Concrete option, result and command types behind the kit's interfaces. The two consent option
 * classes differ only in their fixed DisplayMode, default or popup. The ad settings classes start
 * with NaN sizes.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    class CmpResult : ICmpResultClass
    {
        public CmpResult() { }
    }

    class DefaultCmpSettingOptions : ICmpSettingOptions
    {
        public CmpPresentationMode DisplayMode => CmpPresentationMode.Default;

        public bool IgnoreExpiredCheck { get; set; }

        public DefaultCmpSettingOptions() { }
    }

    class PopupCmpSettingOptions : ICmpSettingOptions, IPopupCmpSettingOptionsClass
    {
        public CmpPresentationMode DisplayMode => CmpPresentationMode.Popup;

        public bool IgnoreExpiredCheck { get; set; }
    }

    [DataContract]
    class CommandObject : ICommandObjectClass
    {
        public CommandObject() { }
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
}
