/*
 * A device kept in the settings: paired ones carry their DPAPI-protected key, merely seen ones
 * carry none. RemovedDevice keeps a deliberately removed id until Until.
 */
using System;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    public class LinkedDevice
    {
        public string DeviceId { get; set; }
        public string DeviceKey { get; set; }
        public string Name { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime LastSeenAt { get; set; }
        public string LastMethod { get; set; }
    }

    public class RemovedDevice
    {
        public string DeviceId { get; set; }
        public DateTime Until { get; set; }
    }

    public enum PairingState { Idle, Generating, Active, Expired, Error, Done }

    // Where the main window is: in front, open behind other windows, or closed to the tray.
    public enum WindowPresence { Front, Background, Absent }
}
