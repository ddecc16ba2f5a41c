/*
 * STAND-IN for the sound device (WASAPI, which only Windows has): each prompt and effect it is
 * given is written as a 16-bit mono WAV file to the folder named by the app setting "VoiceOutDir"
 * (default voice-out beside the program): prompt-<reqId>.wav and effect-<n>.wav. StopPrompt cuts
 * the prompt at the time it has played so far and fades the last fadeMs to silence.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    public sealed class WavVoiceAudio : IVoiceAudio
    {
        public static string Folder => Path.GetFullPath(ConfigurationManager.AppSettings["VoiceOutDir"]
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "voice-out"));

        private readonly object _lock = new object();
        private string _reqId;
        private short[] _pcm;
        private int _rate;
        private Stopwatch _playing;
        private int _effects;

        public void PlayPrompt(string reqId, short[] pcm, int sampleRate)
        {
            lock (_lock)
            {
                _reqId = reqId;
                _pcm = pcm;
                _rate = sampleRate;
                _playing = Stopwatch.StartNew();
                Write("prompt-" + reqId, pcm, sampleRate);
            }
        }

        public void StopPrompt(string reqId, int fadeMs)
        {
            lock (_lock)
            {
                if (_pcm == null || (reqId != null && _reqId != reqId))
                    return;
                int played = (int)Math.Min(_pcm.Length, _playing.Elapsed.TotalSeconds * _rate);
                int fade = (int)Math.Min(_pcm.Length - played, (long)fadeMs * _rate / 1000);
                var cut = new short[played + fade];
                Array.Copy(_pcm, cut, cut.Length);
                for (int i = 0; i < fade; i++)
                    cut[played + i] = (short)(cut[played + i] * (fade - i) / fade);
                Write("prompt-" + _reqId, cut, _rate);
                _pcm = null;
            }
        }

        public void PlayEffect(short[] pcm, int sampleRate)
        {
            Write("effect-" + Interlocked.Increment(ref _effects), pcm, sampleRate);
        }

        private static void Write(string name, short[] pcm, int sampleRate)
        {
            Directory.CreateDirectory(Folder);
            using (var writer = new BinaryWriter(File.Create(Path.Combine(Folder, name + ".wav"))))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + pcm.Length * 2);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write(pcm.Length * 2);
                foreach (short sample in pcm) writer.Write(sample);
            }
        }
    }
}
