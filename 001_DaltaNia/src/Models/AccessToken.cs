/*
 * Carries a token, refresh token, session id, region and two ad settings as a serializable data
 * contract. Each property maps to the key named in its DataMember attribute, so renaming a
 * property leaves the serialized key unchanged.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class AccessToken
    {
        public AccessToken()
        {
        }

        [DataMember(Name = "token")]
        public string Token { get; set; }

        [DataMember(Name = "refreshToken")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "sessionId")]
        public string SessionId { get; set; }

        [DataMember(Name = "region")]
        public string Region { get; set; }

        [DataMember(Name = "adClosable")]
        public bool AdClosable { get; set; }

        /// <summary>
        /// Seconds between two ads of a rotating unit.
        /// </summary>
        [DataMember(Name = "adRotationInterval")]
        public int AdRotationInterval { get; set; }
    }
}
