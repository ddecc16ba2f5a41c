namespace FenraLix.VoiceFx
{
    // A rendered effect: the samples, and how many of them come before the voice starts.
    public sealed class VoiceFxResult
    {
        public float[] Samples;
        public int PreRollSamples;
    }
}
