/*
 * Data contracts for the JSON messages exchanged with the consent dialog page: its size changes,
 * its accept and decline results, its requests to open another window and its readiness. Each
 * DataMember name is the JSON key a property binds to, so a changed key on either side leaves the
 * property unbound.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    class CMPWindowResize
    {
        [DataMember(Name = "width")]
        public double Width { get; set; }

        [DataMember(Name = "height")]
        public double Height { get; set; }
    }

    [DataContract]
    class CMPConsentDecline
    {
        [DataMember(Name = "consentStatus")]
        public string ConsentStatus { get; set; }
    }

    /// <summary>
    /// Decline carries only a status string, while accept also carries the per-category permission
    /// flags as a nested object.
    /// </summary>
    [DataContract]
    class CMPConsentAccept
    {
        [DataMember(Name = "consentStatus")]
        public string ConsentStatus { get; set; }

        [DataMember(Name = "consentPermissions")]
        public ConsentPermissions ConsentPermissions { get; set; }
    }

    [DataContract]
    class ConsentPermissions
    {
        [DataMember(Name = "necessary")]
        public bool Necessary { get; set; }

        [DataMember(Name = "preferences")]
        public bool Preferences { get; set; }

        [DataMember(Name = "statistics")]
        public bool Statistics { get; set; }

        [DataMember(Name = "marketing")]
        public bool Marketing { get; set; }
    }

    [DataContract]
    class CMPOpenNewWindow
    {
        [DataMember(Name = "width")]
        public double Width { get; set; }

        [DataMember(Name = "height")]
        public double Height { get; set; }

        [DataMember(Name = "actionType")]
        public string ActionType { get; set; }
    }

    [DataContract]
    class CMPReadyStatus
    {
        [DataMember(Name = "status")]
        public bool Status { get; set; }
    }
}
