using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class AdClickEventArgs
    {
        public AdClickEventArgs()
        {
        }
    }
}
