/*
 * Gathers internal types shared across the library: enums that mirror the public AdType,
 * CmpDisplayMode and CoupletDisplayMode with matching numeric values, host name constants for the
 * API services, a delegate that turns a transport and target into an ApiResult, state enums for
 * async work and transports, and a page navigation callback contract.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    internal enum AdFormat
    {
        [IgnoreDataMember] None,
        [IgnoreDataMember] FullScreen,
        [IgnoreDataMember] ExistScreen,
        [IgnoreDataMember] Banner,
        [IgnoreDataMember] Interstitial,
        [IgnoreDataMember] Couplet,
        [IgnoreDataMember] Reward,
        [IgnoreDataMember] Custom,
    }

    internal enum CmpPresentationMode
    {
        Default = 0,
        Popup = 1,
        /// <summary>
        /// This member has no public CmpDisplayMode counterpart, so casting 2 to that enum yields
        /// an unnamed value.
        /// </summary>
        Native = 2
    }

    internal enum CoupletSide
    {
        Both = 0,
        LeftOnly = 1,
        RightOnly = 2
    }
}

namespace DaltaNia.Services.Apis
{
    using System;

    internal static class ApiConstSettings
    {
        /// <summary>
        /// The host strings carry no scheme, only a host and, for two of them, a path.
        /// </summary>
        public const string MgHost = "ad-api.example/ad";
        public const string CmpHost = "cmp-api.example/cookiebot";
        public const string FeedbackHost = "feedback.ad.example";
    }
}

namespace DaltaNia.Services.Core
{
    using Transport;

    internal delegate Common.ApiResult ParseRequestResultCommand(MTransport transport, object target);
}

namespace DaltaNia.Services.Core.Common
{
    internal enum AsyncProcessState
    {
        Start,
        Processing,
        Success,
        Failed
    }
}

namespace DaltaNia.Services.Core.Transport
{
    internal enum MTransportType
    {
        Normal,
        Stream,
        Multipart,
    }
}

namespace DaltaNia.ViewModels.Core
{
    using System;
    using Windows.UI.Xaml.Navigation;

    internal interface INavigationAware
    {
        void OnNavigatedTo(NavigationMode e, object param, Type sourcePageType);
        void OnNavigatedFrom(NavigationMode e, object param, Type sourcePageType);
        void OnLoaded();
        void OnUnloaded();
        void OnCleanUp();
    }
}
