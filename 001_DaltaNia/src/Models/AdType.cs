/*
 * Lists the ad kinds, numbered from None at 0 up to Custom at 7, since no member is given an
 * explicit value.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    public enum AdType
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
}
