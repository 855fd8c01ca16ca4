using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class AccessToken
    {
        public AccessToken()
        {
        }
    }
}
