/*
 * Data contract carrying a ticket and a standby token, serialized under the names ticket and
 * standbyToken.
 */
using System.Runtime.Serialization;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    [DataContract]
    public sealed class HandshakeTicket
    {
        [DataMember(Name = "ticket")]
        public string Ticket { get; set; }

        [DataMember(Name = "standbyToken")]
        public string StandbyToken { get; set; }
    }
}
