/*
 * Carries the unit, resource, material and reward identifiers of an ad click as DataMember strings
 * that are serialized under their property names and are null by default.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class AdClickEventArgs
    {
        public AdClickEventArgs()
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
    }
}
