namespace Gallaren.Ets.Telemetry.Server.Services
{
    // Plays a linked phone's voice prompts and effect sounds, as 16-bit mono PCM.
    public interface IVoiceAudio
    {
        void PlayPrompt(string reqId, short[] pcm, int sampleRate);
        void StopPrompt(string reqId, int fadeMs);
        void PlayEffect(short[] pcm, int sampleRate);
    }
}
