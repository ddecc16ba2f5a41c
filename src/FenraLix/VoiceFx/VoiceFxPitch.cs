/*
 * Changes pitch while keeping duration. Shift stretches the buffer in time by the pitch ratio
 * through Stretch, low-passes it on upward shifts, then Resample reads it back at that ratio to
 * the input length. Stretch overlap-adds windowed grains and uses BestStart and Distance on a
 * 16-bit copy to line each grain up with the previous one. The ratio travels as a 16.16
 * fixed-point long, so positions come from integer arithmetic.
 */
using System;

namespace FenraLix.VoiceFx
{
    /// <summary>
    /// A two-stage pitch shifter: overlap-add time stretching, with a waveform-similarity search
    /// for each grain's start, followed by a cubic-Hermite resample back to the original length.
    /// </summary>
    public static class VoiceFxPitch
    {
        public static float[] Shift(float[] x, int sampleRate, double semitones) {
            // Returns a copy even when unchanged, so the caller may alter the result.
            if (semitones == 0 || x.Length == 0) return (float[])x.Clone();
            // +12 semitones gives 131072, -12 gives 32768.
            long ratio = (long)Math.Round(Math.Pow(2, semitones / 12) * 65536);
            float[] s = Stretch(x, sampleRate, ratio);
            // Reading faster raises every frequency by the ratio; what would land above the
            // output's Nyquist is removed first so it doesn't fold back down.
            if (ratio > 65536) {
                // Example: +12 semitones at 44100 Hz cuts at 9922.5 Hz; two biquads in series are
                // about -6 dB there and roll off twice as steeply.
                var cut = 0.45 * sampleRate * 65536.0 / ratio;
                Biquad.LowPass(cut, sampleRate).Process(s);
                Biquad.LowPass(cut, sampleRate).Process(s);
            }
            return Resample(s, ratio, x.Length);
        }

        /// <summary>Stretches to ratioQ16/65536 times the input length with 40 ms Hann-windowed
        /// grains at half overlap, each grain's start searched within 12 ms of its nominal position.</summary>
        public static float[] Stretch(float[] x, int sampleRate, long ratioQ16) {
            // At 44100 Hz a grain is 1764 samples, hop 882, tolerance 529.
            int seq = VoiceFxDsp.MsToSamples(40, sampleRate) & ~1; // even, so the half overlaps
            int hop = seq / 2;
            int window = VoiceFxDsp.MsToSamples(12, sampleRate);
            var taper = new double[seq];
            // The output is later divided by the summed taper, so overlaps need not sum to 1.
            for (int i = 0; i < seq; i++) taper[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / seq);

            // Padding keeps search reads, which reach up to x.Length + 2·hop, in bounds.
            var q = new short[x.Length + seq + hop];
            for (int i = 0; i < x.Length; i++) {
                // Used only for matching; grains are taken from the float input.
                double r = Math.Round(x[i] * 32767.0);
                q[i] = (short)(r > 32767 ? 32767 : r < -32767 ? -32767 : r);
            }

            // Each frame's nominal source position advances by hop / ratio in 16.16 fixed point,
            // so it doesn't drift over a long buffer.
            int produced = x.Length + hop;
            int count = (int)(x.Length * ratioQ16 >> 16);
            // Source advance per output hop: ratio 131072 with hop 882 gives 441 source samples
            // per 882 output samples, doubling the length.
            long sourcePerHop = hop * 65536L * 65536L / ratioQ16;
            var acc = new double[count + seq];
            var weight = new double[count + seq];
            int prevStart = 0;
            int frames = (count + hop - 1) / hop;
            for (int frame = 0; frame < frames; frame++) {
                int nominal = (int)(frame * sourcePerHop >> 16);
                if (nominal > produced) nominal = produced;
                // Matches the source just after the previous grain's midpoint, which is what the
                // new grain overlaps in the output.
                int exact = frame == 0 ? 0 : BestStart(q, prevStart + hop, nominal, window, hop, produced);
                int outStart = frame * hop;
                for (int i = 0; i < seq; i++) {
                    int j = exact + i;
                    // Grain samples past the input end read as 0.
                    float v = j < x.Length ? x[j] : 0;
                    acc[outStart + i] += v * taper[i];
                    weight[outStart + i] += taper[i];
                }
                prevStart = exact;
            }

            var y = new float[count];
            // Near-zero weight, as at sample 0 where the taper is 0, gives 0.
            for (int n = 0; n < count; n++) y[n] = weight[n] > 1e-3 ? (float)(acc[n] / weight[n]) : 0f;
            return y;
        }

        /// <summary>
        /// Finds the start within "tolerance" of "nominal" whose first "compare" samples best match
        /// those at "natural", the continuation of the previous grain: a coarse pass over every 4th
        /// position comparing every 4th sample, then a fine pass around the coarse best. Ties go to
        /// the first candidate.
        /// </summary>
        static int BestStart(short[] q, int natural, int nominal, int tolerance, int compare, int lastStart) {
            // Nothing to match, so the nominal start is used unsearched.
            if (natural + compare > lastStart) return nominal;
            int lo = Math.Max(0, nominal - tolerance), hi = Math.Min(lastStart, nominal + tolerance);
            int bestA = nominal;
            long bestD = long.MaxValue;
            for (int a = lo; a <= hi; a += 4) {
                long d = Distance(q, natural, a, compare, 4, bestD);
                if (d < bestD) { bestD = d; bestA = a; }
            }
            int best = bestA;
            // Coarse sums used every 4th sample and are not comparable with full sums.
            bestD = long.MaxValue;
            // Covers the ±4 gap between coarse candidates, clipped to the search range.
            for (int a = Math.Max(lo, best - 4); a <= Math.Min(hi, best + 4); a++) {
                long d = Distance(q, natural, a, compare, 1, bestD);
                if (d < bestD) { bestD = d; bestA = a; }
            }
            return bestA;
        }

        /// <summary>
        /// Sum of absolute differences over "length" samples at stride, abandoned as soon as it
        /// reaches stopAbove.
        /// </summary>
        static long Distance(short[] q, int a, int b, int length, int step, long stopAbove) {
            long d = 0;
            for (int i = 0; i < length; i += step) {
                int diff = q[a + i] - q[b + i];
                d += diff < 0 ? -diff : diff;
                if (d >= stopAbove) return d; // past the best seen — this grid cannot win
            }
            return d;
        }

        /// <summary>
        /// Catmull-Rom cubic Hermite resampling, reading ratioQ16/65536 source samples per output
        /// sample.
        /// </summary>
        static float[] Resample(float[] s, long ratioQ16, int length) {
            var y = new float[length];
            for (int n = 0; n < length; n++) {
                // With ratio 131072 each output lands on s[2n] with frac 0, a plain decimation
                // relying on the earlier low-pass.
                long pos = n * ratioQ16;
                int i = (int)(pos >> 16);
                double frac = (pos & 0xFFFF) / 65536.0;
                double t0 = At(s, i - 1), t1 = At(s, i), t2 = At(s, i + 1), t3 = At(s, i + 2);
                double a0 = 0.5 * (t2 - t0), a1 = t0 - 2.5 * t1 + 2 * t2 - 0.5 * t3, a2 = 0.5 * (t3 - t0) + 1.5 * (t1 - t2);
                // Passes through t1 at frac 0 and t2 at frac 1; At returns 0 beyond either end.
                y[n] = (float)((((a2 * frac + a1) * frac + a0) * frac + t1));
            }
            return y;
        }

        static double At(float[] s, int i) { return i < 0 || i >= s.Length ? 0 : s[i]; }
    }
}
