/*
 * Provides the sample-buffer steps that a voice effect chain strings together. Most steps change a
 * float array in place, while Echo returns a new and possibly longer array and Fades returns a
 * gain envelope for the caller to apply. Biquad keeps its own history, so one instance filters one
 * continuous stream. Fades draws from VoiceFxRandom in a fixed order, so the same seed yields the
 * same dips.
 */
using System;

namespace FenraLix.VoiceFx
{
    /// <summary>
    /// xorshift32 instead of System.Random, so the same seed gives the same sequence on every
    /// install and every runtime version. This is integer arithmetic anywhere.
    /// </summary>
    public sealed class VoiceFxRandom
    {
        /// <summary>
        /// Never zero: these shifts keep a non-zero state non-zero, and a zero state would stay
        /// zero forever, hence the constructor's substitute.
        /// </summary>
        uint _state;

        public VoiceFxRandom(uint seed) { _state = seed == 0 ? 0x9E3779B9 : seed; }

        public uint Next() {
            uint x = _state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            // The returned value is also the new state, so each call advances the sequence by one.
            return _state = x;
        }

        /// <summary>Modulo reduction; the bias is negligible for the small ranges used here.</summary>
        public int Below(int max) { return (int)(Next() % (uint)max); }
    }

    /// <summary>
    /// Direct form I biquad. Coefficients come from the bilinear transform in double.
    /// </summary>
    public sealed class Biquad
    {
        /// <summary>
        /// Already divided by a0, so Process needs no division per sample.
        /// </summary>
        readonly double _b0, _b1, _b2, _a1, _a2;
        /// <summary>
        /// Last two inputs and outputs, kept between Process calls, so consecutive buffers of one
        /// stream join seamlessly.
        /// </summary>
        double _x1, _x2, _y1, _y2;

        Biquad(double b0, double b1, double b2, double a0, double a1, double a2) {
            _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0;
        }

        /// <summary>
        /// w0 is the cutoff in radians per sample, between 0 and pi for hz below sampleRate / 2;
        /// with Q = 1/sqrt(2) the response is -3 dB at hz with no resonant peak.
        /// </summary>
        public static Biquad HighPass(double hz, int sampleRate) {
            var w0 = 2 * Math.PI * hz / sampleRate;
            var cos = Math.Cos(w0);
            var alpha = Math.Sin(w0) / Math.Sqrt(2); // Q = 1/sqrt(2)
            return new Biquad((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        /// <summary>
        /// The mirrored numerator gives gain 1 at DC and 0 at Nyquist.
        /// </summary>
        public static Biquad LowPass(double hz, int sampleRate) {
            var w0 = 2 * Math.PI * hz / sampleRate;
            var cos = Math.Cos(w0);
            var alpha = Math.Sin(w0) / Math.Sqrt(2);
            return new Biquad((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
        }

        /// <summary>
        /// At DC the coefficients work out to (b0 + b1 + b2) / (a0 + a1 + a2) = A², the full
        /// gainDb, with unity at Nyquist; gainDb 6 gives A ≈ 1.413 and a DC gain of about 2.
        /// </summary>
        public static Biquad LowShelf(double hz, double gainDb, int sampleRate) {
            double A = Math.Pow(10, gainDb / 40), w0 = 2 * Math.PI * hz / sampleRate;
            double cos = Math.Cos(w0), beta = Math.Sin(w0) / 2 * Math.Sqrt((A + 1 / A) + 2);
            double two = 2 * Math.Sqrt(A) * beta;
            return new Biquad(
                A * (A + 1 - (A - 1) * cos + two), 2 * A * (A - 1 - (A + 1) * cos),
                A * (A + 1 - (A - 1) * cos - two), A + 1 + (A - 1) * cos + two,
                -2 * (A - 1 + (A + 1) * cos), A + 1 + (A - 1) * cos - two);
        }

        /// <summary>
        /// The same arithmetic mirrored: A² at Nyquist, unity at DC.
        /// </summary>
        public static Biquad HighShelf(double hz, double gainDb, int sampleRate) {
            double A = Math.Pow(10, gainDb / 40), w0 = 2 * Math.PI * hz / sampleRate;
            double cos = Math.Cos(w0), beta = Math.Sin(w0) / 2 * Math.Sqrt((A + 1 / A) + 2);
            double two = 2 * Math.Sqrt(A) * beta;
            return new Biquad(
                A * (A + 1 + (A - 1) * cos + two), -2 * A * (A - 1 + (A + 1) * cos),
                A * (A + 1 + (A - 1) * cos - two), A + 1 - (A - 1) * cos + two,
                2 * (A - 1 - (A + 1) * cos), A + 1 - (A - 1) * cos - two);
        }

        public void Process(float[] x) {
            for (int i = 0; i < x.Length; i++) {
                double input = x[i];
                double y = _b0 * input + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
                // Flush denormal numbers, which are slow on x86.
                if (y < 1e-20 && y > -1e-20) y = 0;
                _x2 = _x1; _x1 = input; _y2 = _y1; _y1 = y;
                x[i] = (float)y;
            }
        }
    }

    /// <summary>
    /// The signal processing building blocks of the voice effects. They work on sample buffers
    /// only — no sound hardware — so the whole chain runs anywhere.
    /// </summary>
    public static class VoiceFxDsp
    {
        const int SineBits = 12; // 4096-point table — plenty for ring modulation on voice audio

        /// <summary>
        /// Math.Round ties go to even; 50 ms at 44100 Hz is 2205 samples, 2 ms is 88.2, so 88.
        /// </summary>
        public static int MsToSamples(double ms, int sampleRate) {
            return (int)Math.Round(ms * sampleRate / 1000);
        }

        /// <summary>
        /// Amplitude decibels: -6 dB gives about 0.501.
        /// </summary>
        public static double DbToGain(double db) { return Math.Pow(10, db / 20); }

        public static void Gain(float[] x, double gain) {
            for (int i = 0; i < x.Length; i++) x[i] = (float)(x[i] * gain);
        }

        /// <summary>
        /// Soft clip with a rational approximation of tanh, x(27 + x²)/(27 + 9x²), held at ±1
        /// beyond ±3.
        /// </summary>
        public static double SoftClip(double x) {
            // At ±3 the curve already equals ±1 (3 × 36 / 108), so the cutoff joins it with no
            // step; at 1 it gives 28 / 36 ≈ 0.778.
            if (x >= 3) return 1;
            if (x <= -3) return -1;
            double xx = x * x;
            return x * (27 + xx) / (27 + 9 * xx);
        }

        /// <summary>Drives a gain ahead of a clip so the same ceiling is reached either way.</summary>
        public static void Drive(float[] x, double gainDb, bool hard) {
            // Example: gainDb 12 gives g ≈ 3.98, so a 0.5 sample becomes 1.99; hard returns 1,
            // soft about 0.984.
            double g = DbToGain(gainDb);
            for (int i = 0; i < x.Length; i++) {
                double v = x[i] * g;
                v = hard ? (v > 1 ? 1 : v < -1 ? -1 : v) : SoftClip(v);
                x[i] = (float)v;
            }
        }

        /// <summary>
        /// Downward compressor with a 6 dB soft knee. The level is the mean square over a 10 ms
        /// window, instead of one sample's magnitude, so a single transient doesn't clamp on its own.
        /// </summary>
        public static void Compress(float[] x, int sampleRate, double thresholdDb, double ratio,
                                    double attackMs, double releaseMs) {
            // Per-sample smoothing factors. An attackMs of 0 makes the exponent negative infinity
            // and the factor 0, so reduction applies at once.
            double window = Math.Exp(-1.0 / (0.010 * sampleRate));
            double attack = Math.Exp(-1.0 / (attackMs / 1000 * sampleRate));
            double release = Math.Exp(-1.0 / (releaseMs / 1000 * sampleRate));
            double sq = 0, lastDb = 0;
            for (int i = 0; i < x.Length; i++) {
                double v = x[i];
                sq = window * sq + (1 - window) * v * v;
                // Mean square is power, hence 10·log10; the 1e-12 floor keeps silence at -120 dB.
                double overDb = 10 * Math.Log10(sq + 1e-12) - thresholdDb;
                double targetDb;
                // The quadratic knee meets both straight parts: 0 at -3 dB and -3·(1 - 1/ratio) at
                // +3. With ratio 4 and 9 dB over, the target is -6.75 dB.
                if (overDb <= -3) targetDb = 0;
                else if (overDb >= 3) targetDb = -overDb * (1 - 1.0 / ratio);
                else targetDb = -(1 - 1.0 / ratio) * (overDb + 3) * (overDb + 3) / 12;
                // A lower target means more reduction and follows attack; easing back toward 0 dB
                // follows release.
                double coef = targetDb < lastDb ? attack : release;
                lastDb = coef * lastDb + (1 - coef) * targetDb;
                x[i] = (float)(v * Math.Pow(10, lastDb / 20));
            }
        }

        /// <summary>
        /// Mu-law companding through the bit depth, blended with the clean signal by mix. The
        /// companding matters more than the depth: a plain uniform reduction wipes out the low
        /// end of the dynamic range first, hard right next to silence, which is the graininess
        /// on breath pauses.
        /// </summary>
        public static void Crush(float[] x, int bits, double mix) {
            if (bits >= 16) return;
            // Steps per polarity: 8 bits gives 127.
            int half = (1 << (bits - 1)) - 1;
            const double mu = 255;
            double toLog = Math.Log(1 + mu), fromLog = Math.Log(1 + mu);
            var c = new double[half + 1];
            var m = new double[half];
            // Levels on the mu-law curve from c[0] = 0 to c[half] = 1; at 8 bits the first step is
            // about 0.000175, against 0.0079 on an even grid.
            for (int i = 0; i <= half; i++) c[i] = (Math.Exp((double)i / half * toLog) - 1) / mu;
            // Decision points between neighbouring levels; at 8 bits a magnitude below about
            // 0.000087 falls to 0.
            for (int i = 0; i < half; i++) m[i] = (Math.Exp((i + 0.5) / half * fromLog) - 1) / mu;
            for (int i = 0; i < x.Length; i++) {
                double v = x[i], a = v < 0 ? -v : v;
                int lo = 0, hi = half;
                // lo ends between 0 and half, so magnitudes above 1 quantize to ±1.
                while (lo < hi) { int mid = (lo + hi) / 2; if (m[mid] <= a) lo = mid + 1; else hi = mid; }
                double q = v < 0 ? -c[lo] : c[lo];
                x[i] = (float)(mix * q + (1 - mix) * v);
            }
        }

        /// <summary>
        /// A 4096-point sine table read with linear interpolation rather than Math.Sin, so
        /// generating the carrier costs a table lookup per sample.
        /// </summary>
        static readonly float[] Sine = BuildSine();

        static float[] BuildSine() {
            // One entry past a full turn lets SineAt read Sine[i + 1] at index 4095 without
            // wrapping.
            var s = new float[(1 << SineBits) + 1];
            for (int i = 0; i < s.Length; i++) s[i] = (float)Math.Sin(2 * Math.PI * i / (1 << SineBits));
            return s;
        }

        /// <summary>Reads the table with the top 12 bits as index and the next 20 as fraction.</summary>
        static double SineAt(uint phase) {
            // Example: phase 0x40000000 is a quarter turn, giving i = 1024, f = 0 and the value 1.
            int i = (int)(phase >> (32 - SineBits));
            double f = (phase & ((1u << (32 - SineBits)) - 1)) / (double)(1u << (32 - SineBits));
            return Sine[i] + (Sine[i + 1] - Sine[i]) * f;
        }

        static uint PhaseStep(double hz, int sampleRate) {
            // 50 Hz at 44100 Hz gives 4869577; the accumulator passes 2^32 once per carrier
            // period.
            return (uint)Math.Round(hz / sampleRate * 4294967296.0);
        }

        /// <summary>
        /// Ring modulator — voice multiplied by a sine carrier. Phase is a 32-bit accumulator, so a
        /// long transmission keeps full precision.
        /// </summary>
        public static void RingModulate(float[] x, double hz, int sampleRate) {
            uint step = PhaseStep(hz, sampleRate);
            // Restarts at 0 each call, so the first output sample is 0 and separate calls do not
            // continue one carrier.
            uint phase = 0;
            for (int i = 0; i < x.Length; i++) {
                x[i] = (float)(x[i] * SineAt(phase));
                // uint addition wraps at 2^32, exactly one cycle, so no explicit wrap is needed.
                phase += step;
            }
        }

        /// <summary>
        /// Adds a delayed, scaled copy of the input for each tap. The result is lengthened by the
        /// longest delay whose decay is not zero.
        /// </summary>
        public static float[] Echo(float[] x, int sampleRate, double[] delaysMs, double[] decays) {
            // delaysMs and decays pair by index. At 44100 Hz, delays 120 and 250 ms with decays
            // 0.4 and 0 give 5292 and 11025 samples, but only the first lengthens the output.
            var delay = new int[delaysMs.Length];
            int longest = 0;
            for (int t = 0; t < delay.Length; t++) {
                delay[t] = MsToSamples(delaysMs[t], sampleRate);
                if (decays[t] != 0 && delay[t] > longest) longest = delay[t];
            }
            var y = new float[x.Length + longest];
            for (int n = 0; n < y.Length; n++) {
                // Dry signal at unity plus taps of the original input; nothing feeds back, so each
                // tap repeats once.
                double sum = n < x.Length ? x[n] : 0f;
                for (int t = 0; t < delay.Length; t++) {
                    int src = n - delay[t];
                    if (src >= 0 && src < x.Length) sum += decays[t] * x[src];
                }
                y[n] = (float)sum;
            }
            return y;
        }

        /// <summary>
        /// Brief level drops scattered through speech, returned as a gain envelope. Each 50 ms
        /// window rolls whether a dip starts there; a dip falls over 25 ms, holds for 40 to 189 ms
        /// at 60% to 100% of depthDb and rises over 35 ms. The rolls come from VoiceFxRandom, so
        /// the same seed gives the same dips on every install.
        /// </summary>
        public static double[] Fades(int length, int sampleRate, double perSecond, double depthDb,
                                     VoiceFxRandom random) {
            var gain = new double[length];
            for (int i = 0; i < length; i++) gain[i] = 1;
            // Returns before drawing from random, leaving its state unchanged.
            if (perSecond <= 0) return gain;

            int window = MsToSamples(50, sampleRate);
            // Dips per second times the 0.05 s window: 2 per second gives 0.1, and 20 or more is
            // capped at 1.
            double firstChance = Math.Min(1.0, perSecond * 0.050);
            // The chance per window becomes a 32-bit threshold compared against one uniform draw.
            uint firstThreshold = (uint)(firstChance * 4294967295.0);
            int riseSamples = MsToSamples(25, sampleRate), fallSamples = MsToSamples(35, sampleRate);

            for (int start = 0; start < length; ) {
                // Draw order is Next, Below(150), Below(1001); changing it changes every dip a
                // seed produces.
                if (random.Next() >= firstThreshold) { start += window; continue; }
                int hold = MsToSamples(40 + random.Below(150), sampleRate);
                // Example: depthDb -12 and a draw of 500 give -9.6 dB, a gain of about 0.331.
                double floor = DbToGain(depthDb * (0.6 + 0.4 * random.Below(1001) / 1000.0));
                Ramp(gain, start, riseSamples, floor, falling: true);
                int holdEnd = start + riseSamples + hold;
                // Writes stop at length, so a dip near the end is cut off.
                for (int i = start + riseSamples; i < holdEnd && i < length; i++) gain[i] = floor;
                Ramp(gain, holdEnd, fallSamples, floor, falling: false);
                // The next roll waits a full window after the dip, so dips never overlap.
                start = holdEnd + fallSamples + window;
            }
            return gain;
        }

        static void Ramp(double[] envelope, int start, int length, double floor, bool falling) {
            for (int i = 0; i < length && start + i < envelope.Length; i++) {
                // Raised cosine rather than a straight line, so the fade has no corner for the
                // ear to hear.
                double phase = Math.PI * i / length;
                double v = 0.5 * (1 + Math.Cos(phase));
                // Falling starts at 1 and approaches floor; rising starts at floor and approaches
                // 1, with the following samples completing the last step.
                envelope[start + i] = floor + (1 - floor) * (falling ? v : 1 - v);
            }
        }

        /// <summary>Level over the speech rather than the whole window, so pauses don't pull it down:
        /// each block's mean square is weighted by how loud the block is.</summary>
        public static double Level(float[] x, int from, int count) {
            double num = 0, den = 0;
            // Fixed in samples, so at other rates a block spans a different duration.
            const int hop = 882; // 20 ms at 44100
            for (int i = from; i < from + count; i += hop) {
                int end = Math.Min(from + count, i + hop);
                double sq = 0;
                for (int j = i; j < end; j++) sq += (double)x[j] * x[j];
                sq /= Math.Max(1, end - i);
                // A block at rms 0.01 (-40 dB) weighs 0.5, at rms 0.1 about 0.99, and silence
                // nothing.
                double g = sq / (sq + 0.0001);
                num += g * sq;
                den += g;
            }
            // Root of the weighted mean power; an empty or silent range gives 0.
            return den <= 0 ? 0 : Math.Sqrt(num / den);
        }

        public static double Rms(float[] x) {
            double sq = 0;
            for (int i = 0; i < x.Length; i++) sq += (double)x[i] * x[i];
            return x.Length == 0 ? 0 : Math.Sqrt(sq / x.Length);
        }

        /// <summary>
        /// Peak limiter over the finished chain.
        /// Look-ahead gain reduction: each sample's gain is the minimum over a 2 ms look-ahead
        /// window, followed by a 50 ms release smoother.
        /// </summary>
        public static void Limit(float[] x, int sampleRate, double ceiling) {
            int look = MsToSamples(2, sampleRate);
            double release = Math.Exp(-1.0 / (0.050 * sampleRate));
            var required = new double[x.Length];
            for (int i = 0; i < x.Length; i++) {
                double a = x[i] < 0 ? -x[i] : x[i];
                // With ceiling 0.9, a sample of 1.2 needs a gain of 0.75.
                required[i] = a > ceiling ? ceiling / a : 1;
            }
            var target = new double[x.Length];
            for (int i = 0; i < x.Length; i++) {
                double lowest = 1;
                int last = Math.Min(x.Length - 1, i + look);
                // The forward minimum starts the gain dropping up to look samples, 88 at 44100 Hz,
                // before a peak.
                for (int j = i; j <= last; j++) if (required[j] < lowest) lowest = required[j];
                target[i] = lowest;
            }
            double gain = 1;
            for (int i = 0; i < x.Length; i++) {
                // Falls to a lower target at once and recovers through release; since gain stays
                // at or below each sample's requirement, every output stays within ceiling.
                gain = target[i] < gain ? target[i] : release * gain + (1 - release) * target[i];
                if (gain > target[i]) gain = target[i];
                x[i] = (float)(x[i] * gain);
            }
        }

        /// <summary>Linear fade in or out across "length" samples of a buffer, starting at "start".</summary>
        public static void Fade(float[] x, int start, int length, bool fadeIn) {
            // Fade-in starts at 0; fade-out ends at 1/length, not 0. Length 0 changes nothing.
            for (int i = 0; i < length && start + i < x.Length; i++) {
                double f = (double)i / length;
                x[start + i] = (float)(x[start + i] * (fadeIn ? f : 1 - f));
            }
        }
    }
}
