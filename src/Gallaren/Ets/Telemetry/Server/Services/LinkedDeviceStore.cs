/*
 * Keeps the persisted list of paired and merely seen devices inside the shared Settings object,
 * plus a time-limited list of devices the user removed. Link creates a random 32-byte key, stores
 * it DPAPI-protected for the current Windows user and returns the plaintext once; GetKey and
 * Unlink unprotect it later. Touch records each sighting and creates keyless entries for unknown
 * ids, batching saves unless something visible changed. Remove and a proven Unlink both drop the
 * entry and raise Revoked after the lock is released, while IsRemoved and ClearRemoved decide
 * whether a removed id may reappear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Properties;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    // Central authority on paired devices. It shares the settings lock, and the Revoked
    // callback always runs outside it.
    public class LinkedDeviceStore
    {
        /// <summary>
        /// Cap truncates longer names, so a 70-character name keeps its first 64.
        /// </summary>
        const int MaxNameLength = 64;

        // Unpaired entries are capped, so a rogue client cannot grow this list forever.
        const int MaxUnlinkedDevices = 20;

        /// <summary>
        /// Seen 10 seconds ago a device is connected; seen 20 seconds ago it is not.
        /// </summary>
        public static readonly TimeSpan ConnectedWindow = TimeSpan.FromSeconds(15);
        // How long after a deliberate removal a device is kept on the removed list. Generous on
        // purpose: a device still live on the LAN would otherwise undo a removal the user asked for.
        public static readonly TimeSpan RemovedFor = TimeSpan.FromHours(24);
        static readonly TimeSpan SaveInterval = TimeSpan.FromMinutes(1);

        readonly Settings _settings;
        readonly object _lock;
        /// <summary>
        /// Starts at MinValue, so the first Touch of a known device always saves.
        /// </summary>
        DateTime _lastSave = DateTime.MinValue;

        public event Action<string> Revoked;

        public LinkedDeviceStore(Settings settings)
        {
            _settings = settings;
            // Locking on settings.Sync serializes this store with any other code taking that lock;
            // C# locks are re-entrant, which lets locked methods call Get and GetKey.
            _lock = settings.Sync;
        }

        public string PcId { get { return _settings.PcId; } }

        public LinkedDevice Get(string deviceId)
        {
            lock (_lock) return _settings.LinkedDevices.FirstOrDefault(d => d.DeviceId == deviceId);
        }

        // Plaintext key, or null if unknown/corrupt. Caller holds no lock itself.
        public byte[] GetKey(string deviceId)
        {
            var d = Get(deviceId);
            if (d?.DeviceKey == null) return null;
            // DPAPI CurrentUser data only unprotects for the Windows user that ran Link, so a
            // settings file read under another account yields null.
            try { return ProtectedData.Unprotect(Crypto.FromBase64Url(d.DeviceKey), null, DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { return null; }
        }

        // Completes a confirmed pairing: store the key, upsert the device.
        public byte[] Link(string deviceId, string deviceName, string method)
        {
            var key = Crypto.RandomBytes(32);
            lock (_lock)
            {
                // Re-pairing is the way back from a removal.
                _settings.RemovedDevices.RemoveAll(r => r.DeviceId == deviceId);

                var d = Upsert(deviceId, deviceName, method);
                // Upsert may evict the oldest keyless entries first, because at this point the new
                // entry still has no key.
                d.DeviceKey = Crypto.Base64Url(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
                _settings.Save();
                _lastSave = DateTime.UtcNow;
            }
            return key;
        }

        // Existing device: last-seen/name/method. Unknown id: creates one (stray pushes are contained).
        // Saves only when something changed or SaveInterval has passed — never per packet.
        public LinkedDevice Touch(string deviceId, string deviceName, string method)
        {
            deviceName = Cap(deviceName);
            lock (_lock)
            {
                var existing = Get(deviceId);
                // Example: a known device re-seen with the same method and an empty or unchanged
                // name leaves changed false, so only LastSeenAt moves and saving waits for
                // SaveInterval.
                bool changed = existing == null || existing.LastMethod != method
                    || (!string.IsNullOrEmpty(deviceName) && existing.Name != deviceName);
                var d = Upsert(deviceId, deviceName, method);
                if (changed || DateTime.UtcNow - _lastSave > SaveInterval)
                {
                    _settings.Save();
                    _lastSave = DateTime.UtcNow;
                }
                return d;
            }
        }

        /// <summary>
        /// Caller must hold _lock. It creates the entry when unknown, always updates last-seen time
        /// and method, and never saves.
        /// </summary>
        private LinkedDevice Upsert(string deviceId, string deviceName, string method)
        {
            var now = DateTime.UtcNow;
            var d = Get(deviceId);
            if (d == null)
            {
                // Bound the unlinked entries so a flood of distinct deviceIds cannot grow this
                // list without limit.
                var unlinked = _settings.LinkedDevices
                    .Where(x => x.DeviceKey == null).OrderBy(x => x.LastSeenAt).ToList();

                // Evicts the longest-unseen keyless entries so that, counting the new one, at most
                // 20 remain: with 20 keyless entries, 20 + 1 - 20 = 1 is dropped; with 5, Math.Max
                // turns the negative count into 0. Keyed entries are never evicted here.
                foreach (var old in unlinked.Take(Math.Max(0, unlinked.Count + 1 - MaxUnlinkedDevices)))
                    _settings.LinkedDevices.Remove(old);

                d = new LinkedDevice { DeviceId = deviceId, AddedAt = now };
                _settings.LinkedDevices.Add(d);
            }
            if (!string.IsNullOrEmpty(deviceName)) d.Name = Cap(deviceName);   // empty keeps the old name
            d.LastSeenAt = now;
            d.LastMethod = method;
            return d;
        }

        static string Cap(string name)
        {
            return name == null || name.Length <= MaxNameLength ? name : name.Substring(0, MaxNameLength);
        }

        public void Remove(string deviceId)
        {
            lock (_lock)
            {
                var d = Get(deviceId);
                // For an unknown id, no removed entry is recorded and Revoked is not raised.
                if (d == null) return;

                _settings.LinkedDevices.Remove(d);

                // Safety net for the removal happening on the device side.
                // Expires by time rather than being cleared by the next sighting, because "drop the
                // connection and re-pair" is a perfectly ordinary way for a device to say hello again.
                _settings.RemovedDevices.RemoveAll(r => r.DeviceId == deviceId);
                // Any earlier entry for this id was just dropped, so each id has at most one, and
                // its 24 hours restart from this removal.
                _settings.RemovedDevices.Add(new RemovedDevice { DeviceId = deviceId, Until = DateTime.UtcNow + RemovedFor });

                _settings.Save();
            }
            Revoked?.Invoke(deviceId);
        }

        // True while a deliberately removed device may not show up yet.
        public bool IsRemoved(string deviceId)
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // Expired entries are purged on each query, saving only when something was
                // dropped; an entry whose Until equals now already counts as expired.
                if (_settings.RemovedDevices.RemoveAll(r => r.Until <= now) > 0) _settings.Save();
                return _settings.RemovedDevices.Any(r => r.DeviceId == deviceId);
            }
        }

        // A device that has just been proven paired with again is by definition not removed.
        public void ClearRemoved(string deviceId)
        {
            lock (_lock)
            {
                if (_settings.RemovedDevices.RemoveAll(r => r.DeviceId == deviceId) > 0) _settings.Save();
            }
        }

        // True only if proof === HMAC(key, deviceId ‖ nonce), then the device unlinks itself.
        public bool Unlink(string deviceId, string proof, string nonce)
        {
            byte[] n, p;
            try { n = Crypto.FromBase64Url(nonce); p = Crypto.FromBase64Url(proof); }
            catch (FormatException) { return false; }

            lock (_lock)
            {
                var key = GetKey(deviceId);
                if (key == null) return false;
                // The HMAC input is the UTF-8 bytes of deviceId followed directly by the raw nonce
                // bytes, keyed with the unprotected device key.
                var expected = Crypto.HmacSha256(key, Crypto.Concat(System.Text.Encoding.UTF8.GetBytes(deviceId), n));
                if (!Crypto.ConstantTimeEquals(expected, p)) return false;

                // Unlike Remove, no removed-list entry is added, so the id can be seen again at
                // once.
                _settings.LinkedDevices.RemoveAll(d => d.DeviceId == deviceId);
                _settings.Save();
            }
            Revoked?.Invoke(deviceId);
            return true;
        }

        public void Flush()
        {
            lock (_lock) _settings.Save();
        }

        // "Connected" = seen within the connected window; separate from paired/unpaired.
        public static bool IsConnected(LinkedDevice device) { return DateTime.UtcNow - device.LastSeenAt < ConnectedWindow; }

        // Connected devices first by when they were added, then the rest by most recently seen.
        public List<LinkedDevice> Sorted()
        {
            lock (_lock)
            {
                // IsConnected is evaluated once per device, so a device crossing the 15-second
                // mark mid-call still lands in exactly one group; an absent group is just empty.
                // The ordinal DeviceId tiebreak fixes the order of devices added at the same
                // instant.
                var byState = _settings.LinkedDevices.ToLookup(IsConnected);
                return byState[true].OrderBy(d => d.AddedAt).ThenBy(d => d.DeviceId, StringComparer.Ordinal)
                    .Concat(byState[false].OrderByDescending(d => d.LastSeenAt))
                    .ToList();
            }
        }
    }
}
