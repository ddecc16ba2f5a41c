// The PC's store of voice clips. Clips are kept encrypted at rest under the
// device's cacheKey and evicted least-recently-used; losing the whole store
// only costs a resync, so there is no migration.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gallaren.Ets.Telemetry.Server.Helpers;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    public sealed class VoiceCache
    {
        // 64 MiB per device.
        public const long DefaultMaxBytesPerDevice = 64L * 1024 * 1024;

        // `key.id` names the key a device's clips were sealed under: a CHANGED
        // id means every stored clip is undecryptable and the directory goes.
        private const string KeyIdFile = "key.id", ClipExtension = ".clip";

        public static readonly string DefaultRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TruckSim GPS", "voice");

        private readonly string _root;
        private readonly long _maxBytesPerDevice;
        /// <summary>
        /// Cache keys per device, set by Hello and removed by Forget; Store and Load throw
        /// InvalidOperationException for a device with no entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _keys =
            new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Serializes every file operation across all devices.
        /// </summary>
        private readonly object _lock = new object();

        public VoiceCache(string root, long maxBytesPerDevice = DefaultMaxBytesPerDevice)
        {
            _root = root;
            _maxBytesPerDevice = maxBytesPerDevice;
        }

        public static bool IsClipId(string id) => Crypto.IsHexId(id, 32);

        public bool HasKey(string deviceId) => _keys.ContainsKey(deviceId);

        // voice.hello: remembers the key, reconciles the per-device store with
        // it, and returns the ids already held.
        public List<string> Hello(string deviceId, byte[] cacheKey)
        {
            lock (_lock)
            {
                _keys[deviceId] = cacheKey;
                string dir = DeviceDir(deviceId);
                // The key id is the first 32 hex characters of an HMAC of a fixed label under
                // cacheKey, so it names the key without storing it and changes whenever the key
                // does.
                string keyId = Crypto.ToHex(Crypto.HmacSha256(
                    cacheKey, Encoding.ASCII.GetBytes("tsgps-voice-cache-id"))).Substring(0, 32);
                string keyIdPath = Path.Combine(dir, KeyIdFile);
                // A directory without key.id, or with an id from another key, is wiped whole,
                // since its clips could not be opened under the current key.
                if (Directory.Exists(dir) && (!File.Exists(keyIdPath) || File.ReadAllText(keyIdPath) != keyId))
                    Directory.Delete(dir, recursive: true);
                Directory.CreateDirectory(dir);
                File.WriteAllText(keyIdPath, keyId);
                // A .tmp is always an interrupted write: remove it.
                foreach (string part in Directory.GetFiles(dir, "*.tmp"))
                    File.Delete(part);
                // Only names of 32 lowercase hex characters are reported as held, so stray files
                // in the directory are left out.
                return Directory.GetFiles(dir, "*" + ClipExtension)
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(IsClipId)
                    .ToList();
            }
        }

        // voice.put: authenticates by opening the clip with the device's key
        // (raising on a tampered or mislabelled blob), then publishes it with a
        // rename. Returns the opened clip.
        public VoiceClip Store(string deviceId, string id, byte[] blob)
        {
            // Opening before any disk write means a blob that fails GCM authentication or the
            // format checks never reaches the store; the blob is then stored still sealed.
            var clip = VoiceClip.Open(Key(deviceId), blob);
            // The id sealed inside must match the requested one, so a file's name always names its
            // contents.
            if (clip.Id != id)
                throw new InvalidDataException("clip id mismatch");
            lock (_lock)
            {
                string path = ClipPath(deviceId, id), temp = path + ".tmp";
                File.WriteAllBytes(temp, blob);
                // File.Move fails when the target exists, so an older copy is removed first; a
                // crash between these steps leaves only the .tmp, which Hello deletes.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                // The new clip is exempt from trimming even if it alone exceeds the cap.
                Trim(DeviceDir(deviceId), id);
            }
            return clip;
        }

        // voice.use: the LRU touch AND the read, in one lock, so the read can
        // never race a Store of the same id that is mid-rename.
        public VoiceClip Load(string deviceId, string id)
        {
            byte[] key = Key(deviceId);
            byte[] blob;
            lock (_lock)
            {
                string path = ClipPath(deviceId, id);
                if (!File.Exists(path)) return null;
                blob = File.ReadAllBytes(path);
                // Bumping the write time is the LRU touch that Trim orders by.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            try
            {
                // Decryption runs outside the lock, on the bytes already read.
                var clip = VoiceClip.Open(key, blob);
                // An id mismatch returns null but keeps the file.
                return clip.Id == id ? clip : null;
            }
            catch (Exception)
            {
                // A corrupt clip: remove it so the next use re-gathers, unless a Store has
                // replaced it meanwhile.
                lock (_lock)
                {
                    string path = ClipPath(deviceId, id);
                    if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(blob)) File.Delete(path);
                }
                return null;
            }
        }

        public void Forget(string deviceId)
        {
            lock (_lock)
            {
                _keys.TryRemove(deviceId, out _);
                string dir = DeviceDir(deviceId);
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
        }

        private byte[] Key(string deviceId)
        {
            if (!_keys.TryGetValue(deviceId, out byte[] key))
                throw new InvalidOperationException("no voice key for " + deviceId);
            return key;
        }

        private void Trim(string dir, string keep)
        {
            // Oldest write time comes first. Example with a 64 MiB cap: clips of 30, 30 and 10 MiB
            // plus a new 10 MiB clip total 80 MiB; deleting the oldest 30 MiB brings the total to
            // 50 MiB and the loop stops.
            var infos = new DirectoryInfo(dir).GetFiles("*" + ClipExtension).OrderBy(f => f.LastWriteTimeUtc).ToList();
            // Only .clip files count toward the cap; key.id and any .tmp are not included.
            long total = infos.Sum(f => f.Length);
            foreach (FileInfo info in infos)
            {
                if (total <= _maxBytesPerDevice) break;
                if (Path.GetFileNameWithoutExtension(info.Name) == keep) continue;
                total -= info.Length;
                info.Delete();
            }
        }

        private string DeviceDir(string deviceId) => Path.Combine(_root, deviceId);
        private string ClipPath(string deviceId, string id) => Path.Combine(DeviceDir(deviceId), id + ClipExtension);
    }
}
