/*
 * The arguments that pass between the ad screens, their view models and the services.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    /// <summary>
    /// The ids of one shown ad and the reward it gave, as a reward report sends them.
    /// </summary>
    [DataContract]
    class IAdArgs
    {
        [DataMember(Name = "unitId")]
        public string UnitId { get; set; }

        [DataMember(Name = "resourceId")]
        public string ResourceId { get; set; }

        [DataMember(Name = "materialId")]
        public string MaterialId { get; set; }

        [DataMember(Name = "rewardId")]
        public string RewardId { get; set; }
    }

    /// <summary>
    /// A page an ad asks to open inside the app.
    /// </summary>
    class AdWebArgs
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// A consent page an ad asks to open, with the size the page wants.
    /// </summary>
    class CmpWebArgs
    {
        public string Url { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }

    /// <summary>
    /// What a closed reward ad hands back in ApiResult.Tag.
    /// </summary>
    public sealed class RewardAdCompleteState
    {
        public bool IsCompleted { get; set; }

        public string RewardId { get; set; }

        public string Comment { get; set; }
    }
}
