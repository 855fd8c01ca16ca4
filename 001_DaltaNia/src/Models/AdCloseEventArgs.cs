/*
 * Carries the same identifiers as the click arguments, plus a free-text comment and a completion
 * status for an ad close. Every property is a DataMember, so each is serialized under its property
 * name.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class AdCloseEventArgs
    {
        public AdCloseEventArgs()
        {
        }

        [DataMember]
        public string UnitId { get; set; }

        [DataMember]
        public string ResourceId { get; set; }

        [DataMember]
        public string MaterialId { get; set; }

        [DataMember]
        public string RewardId { get; set; }

        [DataMember]
        public string Comment { get; set; }

        /// <summary>
        /// 1 when a reward ad ran to its end, otherwise 0.
        /// </summary>
        [DataMember]
        public int CompleteStatus { get; set; }
    }
}
