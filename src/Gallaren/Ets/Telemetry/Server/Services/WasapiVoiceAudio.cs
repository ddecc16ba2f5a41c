// Plays voice clips through a dedicated WasapiOut.
//
// Two independent channels, each with its own output: an effect can
// overlap a prompt. On each channel a new clip preempts the last.

using System;
using System.Threading.Tasks;
using log4net;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    public sealed class WasapiVoiceAudio : IVoiceAudio, IDisposable
    {
        // Shared-mode output latency.
        private const int LatencyMs = 100;

        private static readonly ILog Log = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object _lock = new object();
        /// <summary>
        /// Each slot holds the channel now playing, or null; replacing a slot disposes the old
        /// channel first, which cuts it off mid-clip.
        /// </summary>
        private Channel _prompt, _effect;

        public void PlayPrompt(string reqId, short[] pcm, int sampleRate)
        {
            lock (_lock)
            {
                _prompt?.Dispose();
                _prompt = new Channel(reqId, pcm, sampleRate);
            }
        }

        public void StopPrompt(string reqId, int fadeMs)
        {
            lock (_lock)
            {
                // A null reqId stops whatever prompt is playing; otherwise only the prompt started
                // with that id stops, so a late stop for a prompt that was already replaced does
                // nothing.
                if (_prompt == null || (reqId != null && _prompt.ReqId != reqId))
                    return;
                var stopping = _prompt;
                _prompt = null;
                stopping.FadeOutAndDispose(fadeMs);
            }
        }

        public void PlayEffect(short[] pcm, int sampleRate)
        {
            lock (_lock)
            {
                _effect?.Dispose();
                _effect = new Channel(null, pcm, sampleRate);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _prompt?.Dispose();
                _effect?.Dispose();
                _prompt = _effect = null;
            }
        }

        private sealed class Channel : IDisposable
        {
            private readonly MMDevice _device;
            private readonly WasapiOut _out;
            private readonly Pcm16Provider _pcm;
            private bool _disposed;

            public string ReqId { get; }

            public Channel(string reqId, short[] pcm, int sampleRate)
            {
                ReqId = reqId;
                // The provider appends twice the output latency of silence, 200 ms (e.g. 4,410
                // samples at 22,050 Hz), so playback runs that much past the clip before Read
                // returns 0 and output stops.
                _pcm = new Pcm16Provider(pcm, sampleRate, tailMs: LatencyMs * 2);
                using (var enumerator = new MMDeviceEnumerator())
                    _device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
                try
                {
                    _out = new WasapiOut(_device, AudioClientShareMode.Shared, true, LatencyMs);
                    _out.Init(_pcm);
                    // When playback ends, whether drained or failed, the channel disposes itself
                    // on a pool thread, so a finished clip releases its device even if the owner
                    // never stops it.
                    _out.PlaybackStopped += (s, e) =>
                    {
                        if (e.Exception != null)
                            Log.Warn("Voice output stopped", e.Exception);
                        Task.Run(() => { Dispose(); });
                    };
                    _out.Play();
                }
                catch
                {
                    // Releases what was created before rethrowing, since the caller never receives
                    // this channel; the device is always set here because the lookup precedes the
                    // try.
                    _out?.Dispose();
                    _device.Dispose();
                    throw;
                }
            }

            public void FadeOutAndDispose(int fadeMs)
            {
                if (fadeMs <= 0)
                {
                    Dispose();
                    return;
                }
                _pcm.BeginFadeOut(fadeMs);
                // Disposal waits for the fade plus twice the latency, e.g. a 300 ms fade gives 500
                // ms, so the faded tail passes through the output before it is torn down.
                Task.Delay(fadeMs + LatencyMs * 2).ContinueWith(_ => { Dispose(); });
            }

            public void Dispose()
            {
                // The flag is checked and set under a lock, so when the owner, the fade timer and
                // the stop handler all call Dispose, only the first one releases the output and
                // device.
                lock (_out)
                {
                    if (_disposed)
                        return;
                    _disposed = true;
                }
                _out.Dispose();
                _device.Dispose();
            }
        }

        private sealed class Pcm16Provider : IWaveProvider
        {
            private readonly short[] _samples;
            private readonly int _length;
            private readonly object _lock = new object();
            private int _position;
            private int _fadeLeft = -1, _fadeLength;

            public Pcm16Provider(short[] samples, int sampleRate, int tailMs)
            {
                _samples = samples;
                _length = samples.Length + (int)((long)tailMs * sampleRate / 1000);
                WaveFormat = new WaveFormat(sampleRate, 16, 1);
            }

            public WaveFormat WaveFormat { get; }

            public void BeginFadeOut(int fadeMs)
            {
                lock (_lock)
                {
                    // The fade spans at least one sample, e.g. 150 ms at 22,050 Hz is 3,307
                    // samples.
                    _fadeLength = Math.Max(1, (int)((long)fadeMs * WaveFormat.SampleRate / 1000));
                    _fadeLeft = _fadeLength;
                }
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // Read runs on the output's thread while BeginFadeOut comes from another, so both
                // take the same lock.
                lock (_lock)
                {
                    // count / 2 because each mono 16-bit sample takes two bytes; the count is
                    // capped at what remains, so past the end this returns 0.
                    int frames = Math.Min(count / 2, _length - _position);
                    for (int i = 0; i < frames; i++)
                    {
                        int index = _position + i;
                        int sample = index < _samples.Length ? _samples[index] : 0;
                        if (_fadeLeft >= 0)
                        {
                            // Linear ramp: with a fade length of 4, samples are scaled by 4/4,
                            // 3/4, 2/4, 1/4, then 0 for everything after, since _fadeLeft stops at
                            // 0.
                            sample = (int)Math.Round(sample * (double)_fadeLeft / _fadeLength);
                            if (_fadeLeft > 0) _fadeLeft--;
                        }
                        buffer[offset + 2 * i] = (byte)sample;
                        buffer[offset + 2 * i + 1] = (byte)(sample >> 8);
                    }
                    _position += frames;
                    return 2 * frames; // 0 once drained: WasapiOut stops cleanly
                }
            }
        }
    }
}
