/*
 * Keeps voice-effect sound arrays by id at one stated sample rate, which Render checks against the
 * voice. Sounds come either from a copied dictionary, where a missing id throws
 * KeyNotFoundException, or from a loader called on first request. Each loaded result is stored and
 * reused. Get holds a lock through lookup and loading, so concurrent callers load an id once.
 */
using System;
using System.Collections.Generic;

namespace FenraLix.VoiceFx
{
    public sealed class VoiceFxSounds
    {
        private readonly Dictionary<string, float[]> _sounds;
        private readonly Func<string, float[]> _load;
        public readonly int SampleRate;

        public VoiceFxSounds(int sampleRate, IDictionary<string, float[]> sounds)
        {
            SampleRate = sampleRate;
            // The caller's dictionary is copied, so later changes to it are not seen.
            _sounds = new Dictionary<string, float[]>(sounds);
        }

        // sounds are loaded on first use and kept
        public VoiceFxSounds(int sampleRate, Func<string, float[]> load)
        {
            SampleRate = sampleRate;
            _sounds = new Dictionary<string, float[]>();
            _load = load;
        }

        public float[] Get(string id)
        {
            lock (_sounds)
            {
                float[] sound;
                if (_sounds.TryGetValue(id, out sound)) return sound;
                if (_load == null) throw new KeyNotFoundException("Voice effect sound missing: " + id);
                // The loader runs while the lock is held, so other lookups wait on it.
                sound = _load(id);
                _sounds[id] = sound;
                return sound;
            }
        }
    }
}
