/*
 * Holds the relay's reply to a join, mapped by data contract to the names ok, peerPresent and
 * reason.
 */
using System.Runtime.Serialization;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    /// <summary>
    /// The relay's answer to a tunnel joining with its ticket.
    /// </summary>
    [DataContract]
    public sealed class JoinResult
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "peerPresent")] public bool PeerPresent { get; set; }
        [DataMember(Name = "reason")] public string Reason { get; set; }
    }
}
