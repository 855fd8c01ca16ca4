/*
 * The interfaces behind the option, result and command classes in ServerParams.cs.
 */
namespace DaltaNia.Models
{
    public interface IAdSettingOptions
    {
        /// <summary>
        /// The ad's media type; when ShowAd gets no options it uses plain AdSettings whose media
        /// type is the format's name.
        /// </summary>
        string MediaType { get; }
    }

    interface IAdPreloadCleanupOptions
    {
        bool ClearPreloadOnClose { get; }
    }

    public interface ICmpSettingOptions
    {
        bool IgnoreExpiredCheck { get; set; }

        /// <summary>
        /// Being internal, this member can be implemented and read only inside this assembly.
        /// </summary>
        internal CmpPresentationMode DisplayMode { get; }
    }

    interface ICmpResultClass
    {
    }

    interface IPopupCmpSettingOptionsClass
    {
    }

    interface ICommandObjectClass
    {
    }

    interface IUniversalGoogleAdEventArgsClass
    {
    }

    interface IGoogleAdSettingOptions
    {
        double Width { get; set; }

        double Height { get; set; }
    }

    interface IGoogleContentAdSettingOptionsClass
    {
    }
}
