/*
 * The commands a web page sends through MgExchanger, parsed from their JSON text.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    class ShowAdCommand
    {
    }

    [DataContract]
    class ReportAdRewardFulfillmentCommand
    {
    }
}
