/*
 * Resynthesizes a mono voice buffer around detected glottal pulses. Marks quantizes the signal to
 * 16-bit integers and decimates it to about 11025 Hz. It estimates one period per 10 ms hop, pulls
 * octave errors toward the local median, and places one mark per period by peak search and
 * cross-correlation. Shift overlap-adds Hann grains at respaced positions, reading the source at a
 * formant-dependent rate, then divides by the smoothed window overlap. Subharmonic uses the same
 * marks to cancel every other voiced period. Output length always equals input length, and nothing
 * is kept between calls.
 */
using System;
using System.Collections.Generic;

namespace FenraLix.VoiceFx
{
    /// <summary>
    /// PSOLA voice resynthesis: one pitch mark per period, each played as a
    /// Hann-windowed two-period grain, respaced by the pitch factor and resampled
    /// by the formant factor, so pitch and formants move independently.
    /// </summary>
    public static class VoiceFxPsola
    {
        /// <summary>
        /// Search range for the fundamental. At 44100 Hz with decimation 4, lags run from
        /// 44100/(4*400)=27 to 44100/(4*60)=183 coarse samples.
        /// </summary>
        private const int MinHz = 60;
        private const int MaxHz = 400;

        /// <summary>
        /// Both shifts are in semitones. A window cache is created per call and shared by every
        /// grain of that call.
        /// </summary>
        public static float[] Shift(float[] x, int sampleRate, double pitchSemitones, double formantSemitones)
        {
            // Pitch factor in Q16, so +12 semitones gives 131072 and 0 gives 65536.
            long pitch = (long)Math.Round(Math.Pow(2.0, pitchSemitones / 12.0) * 65536.0);
            // Formant factor in Q16. It sets how fast each grain reads the source.
            long size = (long)Math.Round(Math.Pow(2.0, formantSemitones / 12.0) * 65536.0);
            if ((pitch == 65536 && size == 65536) || x.Length == 0) return (float[])x.Clone();

            var marks = Marks(x, sampleRate);
            if (marks.Count == 0) return (float[])x.Clone();

            int n = x.Length;
            var y = new double[n];
            var weight = new double[n];
            var windows = new Dictionary<int, double[]>();
            // nearest pitch mark (absolute distance); marks[] is sorted ascending, so
            // the cursor only moves forward
            int m = 0;
            int pos = marks[0].Position;
            while (pos < n)
            {
                // Advances to the next mark while it is at least as close to pos, so ties go to
                // the later mark.
                while (m + 1 < marks.Count && Math.Abs(marks[m + 1].Position - pos) <= Math.Abs(marks[m].Position - pos))
                    m++;
                var mk = marks[m];
                // grain = 2 source periods centred on pos
                int length = mk.Period;
                // The window has 2*length+2 entries, so the whole+1 lookup below stays in range.
                var win = Hann(windows, length);
                // Grain length is two source periods divided by the formant factor, rounded.
                // Example: length 200 and +4 semitones (size about 82570) give
                // (26214400+41285)/82570 = 317 output samples.
                int grain = (int)((2L * length * 65536L + size / 2) / size);
                int begin = pos - grain / 2;
                for (int k = 0; k < grain; k++)
                {
                    int t = begin + k;
                    if (t < 0 || t >= n) continue;
                    // Source offset in Q16. (grain-1)*size stays below 2*length*65536, so whole is
                    // at most 2*length-1.
                    long offset = (long)k * size;
                    int whole = (int)(offset >> 16);
                    double fraction = (offset & 0xFFFF) / 65536.0;
                    double w = win[whole] + (win[whole + 1] - win[whole]) * fraction;
                    // Reading starts one period before the mark, so the window centre falls on the
                    // mark. Samples outside x read as zero.
                    y[t] += Cubic(x, mk.Position - length + whole, fraction) * w;
                    // Accumulates the window sum at each output sample for the normalization
                    // below.
                    weight[t] += w;
                }
                // Example: a voiced period of 200 at +12 semitones steps by 200*65536/131072 =
                // 100, so grains land twice as often and the pitch rises an octave.
                var step = mk.Voiced ? (int)((long)length * 65536 / pitch) : length;  // unvoiced: pace, not pitch
                // A step of at least 1 guarantees the loop ends.
                pos += step < 1 ? 1 : step;
            }

            // normalize by the running mean of the window overlap over 15 ms
            int width = VoiceFxDsp.MsToSamples(15, sampleRate);
            // Prefix sums, where spread[i] is the total weight of samples 0..i-1.
            var spread = new double[n + 1];
            for (int i = 0; i < n; i++) spread[i + 1] = spread[i] + weight[i];
            var result = new float[n];
            for (int i = 0; i < n; i++)
            {
                // The averaging window is clipped at both buffer ends.
                int lo = Math.Max(0, i - width / 2), hi = Math.Min(n, i + width / 2 + 1);
                double mean = (spread[hi] - spread[lo]) / (hi - lo);
                // Divides by the local mean overlap rather than each sample's own weight. Where
                // that mean falls below 0.05 the output is silent instead of amplified.
                result[i] = mean > 0.05 ? (float)(y[i] / mean) : 0f;
            }
            return result;
        }

        /// <summary>
        /// depth scales how much of each selected period is cancelled. At depth 1 with the ramp
        /// fully open, the pulse equals minus the low-passed voice.
        /// </summary>
        public static float[] Subharmonic(float[] x, int sampleRate, double depth)
        {
            var marks = Marks(x, sampleRate);
            var negative = new double[x.Length];
            int ramp = VoiceFxDsp.MsToSamples(1.5, sampleRate);
            bool invert = false;
            for (int i = 0; i + 1 < marks.Count; i++)
            {
                // A pair with an unvoiced mark resets the alternation, so the first voiced period
                // after it is always inverted.
                if (!marks[i].Voiced || !marks[i + 1].Voiced) { invert = false; continue; }
                // alternating grains => one full wave per two glottal periods
                invert = !invert;
                if (!invert) continue;
                int from = marks[i].Position, to = marks[i + 1].Position;
                for (int t = from; t < to; t++)
                {
                    // Distance to the nearer end of the span. A 1.5 ms raised-cosine ramp at each
                    // end keeps the gain from jumping.
                    int edge = Math.Min(t - from, to - 1 - t);
                    double ease = edge >= ramp ? 1.0 : 0.5 - 0.5 * Math.Cos(Math.PI * edge / ramp);
                    negative[t] = -depth * ease;
                }
            }
            var pulse = new float[x.Length];
            for (int i = 0; i < x.Length; i++) pulse[i] = (float)(x[i] * negative[i]);
            // The inverted copy is low-passed in place, so only content below 1500 Hz is
            // cancelled.
            Biquad.LowPass(1500, sampleRate).Process(pulse);
            var y = new float[x.Length];
            for (int i = 0; i < x.Length; i++) y[i] = x[i] + pulse[i];
            return y;
        }

        /// <summary>
        /// Builds one Hann period over 2*half+1 points, zero at both ends and 1 at index half. The
        /// extra trailing zero serves interpolation. Windows are cached per half-length.
        /// </summary>
        private static double[] Hann(Dictionary<int, double[]> windows, int half)
        {
            double[] window;
            if (windows.TryGetValue(half, out window)) return window;
            window = new double[2 * half + 2];
            for (int i = 0; i <= 2 * half; i++)
                window[i] = 0.5 - 0.5 * Math.Cos(Math.PI * i / half);
            windows[half] = window;
            return window;
        }

        /// <summary>
        /// Catmull-Rom interpolation between x[i] and x[i+1]. At t=0 it returns x[i] exactly.
        /// </summary>
        private static double Cubic(float[] x, int i, double t)
        {
            double p0 = At(x, i - 1), p1 = At(x, i), p2 = At(x, i + 1), p3 = At(x, i + 2);
            return p1 + 0.5 * t * (p2 - p0 + t * (2 * p0 - 5 * p1 + 4 * p2 - p3 + t * (3 * (p1 - p2) + p3 - p0)));
        }

        private static double At(float[] x, int i)
        {
            return i < 0 || i >= x.Length ? 0 : x[i];
        }

        /// <summary>
        /// Period is in full-rate samples. Unvoiced marks carry the hop length instead.
        /// </summary>
        private struct Mark { public int Position; public int Period; public bool Voiced; }

        /// <summary>
        /// Marks come out in ascending position order. Shift's forward-only cursor relies on that.
        /// </summary>
        private static List<Mark> Marks(float[] x, int sampleRate)
        {
            int n = x.Length;
            var q = new int[n];
            // quantize to 16-bit integer counts
            for (int j = 0; j < n; j++)
            {
                double s = Math.Round(x[j] * 32767.0);
                // Clamping to ±32767 keeps the later integer products within long.
                q[j] = (int)(s > 32767 ? 32767.0 : s < -32767 ? -32767.0 : s);
            }
            // pitch tracking runs decimated to roughly 11025 Hz
            int decimate = Math.Max(1, sampleRate / 11025);
            var coarse = new int[n / decimate];
            for (int c = 0; c < coarse.Length; c++)
            {
                int s = 0;
                for (int k = 0; k < decimate; k++) s += q[c * decimate + k];
                // Box average of each group. The last n%decimate samples are dropped.
                coarse[c] = s / decimate;
            }

            // coarse period estimate per 10 ms hop
            int hop = VoiceFxDsp.MsToSamples(10, sampleRate);
            int hops = (n + hop - 1) / hop;
            var p = new int[hops];
            for (int h = 0; h < hops; h++)
                p[h] = Period(coarse, (h * hop + hop / 2) / decimate, sampleRate, decimate);
            // a period far from the local median is moved to the multiple or fraction
            // of it that lies closest to that median
            FixOctaves(p);

            var marks = new List<Mark>();
            int polarity = Polarity(q, p, hop);

            int i = 0, last = -1;
            while (i < n)
            {
                // Period of the hop containing i, clamped to the last hop.
                int period = p[Math.Min(hops - 1, i / hop)];
                if (period == 0)
                {
                    // Unvoiced stretches get one mark per hop. last is reset so the next voiced
                    // mark is found by peak search afresh.
                    marks.Add(new Mark { Position = i, Period = hop, Voiced = false });
                    i += hop;
                    last = -1;
                    continue;
                }
                int position;
                if (last < 0)
                {
                    // first mark: the strongest glottal pulse near the hop
                    int end = Math.Min(n - 1, i + period - 1);
                    position = i;
                    for (int j = i + 1; j <= end; j++)
                        if (polarity * q[j] > polarity * q[position]) position = j;
                }
                else
                {
                    // Looks one period after the last mark, within a quarter period either way,
                    // but never at or before that mark.
                    int guess = last + period;
                    int from = Math.Max(last + 1, guess - period / 4);
                    int to = Math.Min(n - 1, guess + period / 4);
                    // This only happens at the buffer end, and marking stops there.
                    if (from > to) break;
                    // best cross-correlation with the previous mark's neighbourhood
                    position = from;
                    long best = long.MinValue;
                    int half = period / 2;
                    for (int j = from; j <= to; j++)
                    {
                        long sum = 0;
                        for (int k = -half; k <= half; k++)
                        {
                            int a = last + k, b = j + k;
                            if (a < 0 || b >= n) continue;
                            // Each operand is divided by 16 before multiplying. Neighbours past
                            // either end are skipped.
                            sum += (long)(q[a] >> 4) * (q[b] >> 4);
                        }
                        if (sum > best) { best = sum; position = j; }
                    }
                }
                marks.Add(new Mark { Position = position, Period = period, Voiced = true });
                last = position;
                // The next mark is sought one period later.
                i = position + period;
            }
            return marks;
        }

        /// <summary>
        /// True when b is closer to m than a by ratio, with the division avoided by
        /// cross-multiplying. Example: m=100, a=200, b=102 compares 200*100 against 102*100, so the
        /// result is true.
        /// </summary>
        private static bool Further(int a, int b, int m)
        {
            return (long)Math.Max(a, m) * Math.Min(b, m) > (long)Math.Max(b, m) * Math.Min(a, m);
        }

        // the polarity of the stronger peaks across the voiced hops
        private static int Polarity(int[] q, int[] periods, int hop)
        {
            long above = 0, below = 0;
            for (int h = 0; h < periods.Length; h++)
            {
                if (periods[h] == 0) continue;
                int max = int.MinValue, min = int.MaxValue;
                for (int i = h * hop; i < Math.Min(q.Length, (h + 1) * hop); i++)
                {
                    if (q[i] > max) max = q[i];
                    if (q[i] < min) min = q[i];
                }
                above += max;
                below -= min;
            }
            return above >= below ? 1 : -1;
        }

        private static void FixOctaves(int[] periods)
        {
            // Medians are taken from the uncorrected copy, so one correction does not shift its
            // neighbours' medians.
            var reference = (int[])periods.Clone();
            var window = new List<int>();
            for (int h = 0; h < reference.Length; h++)
            {
                if (reference[h] == 0) continue;
                window.Clear();
                for (int k = Math.Max(0, h - 7); k <= Math.Min(reference.Length - 1, h + 7); k++)
                    if (reference[k] != 0) window.Add(reference[k]);
                // Fewer than 5 voiced periods within ±7 hops leaves the value as it is.
                if (window.Count < 5) continue;
                window.Sort();
                // With an even count this is the upper median.
                int median = window[window.Count / 2];
                int value = reference[h];
                // Values from 0.7 to 1.3 times the median are kept.
                if (10L * value <= 13L * median && 10L * value >= 7L * median) continue;
                int best = value;
                // Example: median 100 and value 205 give candidates 410, 102, 615 and 68. Only 102
                // is nearer by ratio, so it replaces 205.
                foreach (int c in new[] { value * 2, value / 2, value * 3, value / 3 })
                    if (c > 0 && Further(best, c, median)) best = c;
                periods[h] = best;
            }
        }

        /// <summary>
        /// Works on decimated data around center and returns a full-rate period, or 0 when silent,
        /// unvoiced or too near an edge.
        /// </summary>
        private static int Period(int[] d, int center, int sampleRate, int decimation)
        {
            int minP = Math.Max(2, sampleRate / (decimation * MaxHz));
            int maxP = sampleRate / (decimation * MinHz);
            int half = VoiceFxDsp.MsToSamples(30, sampleRate) / decimation;
            int start = center - half / 2;
            // The 30 ms window plus the longest lag must fit inside d.
            if (start < 0 || start + half + maxP >= d.Length) return 0;

            long energy = 0;
            for (int i = start; i < start + half; i++) energy += Math.Abs(d[i]);
            // Mean absolute level under 300 counts counts as silence.
            if (energy < 300L * half) return 0;                 // room silence

            long ew = 0, es = 0;                                // window + shifted energies
            for (int i = start; i < start + half; i++)
            {
                // Values are divided by 32 before squaring.
                long a = (long)d[i] >> 5, b = (long)d[i + minP] >> 5;
                ew += a * a;
                es += b * b;
            }

            var diff = new long[maxP + 1];
            long minSq = long.MaxValue;
            bool coherent = false;
            for (int lag = minP; lag <= maxP; lag++)
            {
                long diffSum = 0, cross = 0;
                for (int i = start; i < start + half; i++)
                {
                    diffSum += Math.Abs(d[i] - d[i + lag]);
                    cross += ((long)d[i] >> 5) * ((long)d[i + lag] >> 5);
                }
                diff[lag] = diffSum;
                if (diffSum < minSq) minSq = diffSum;
                // voiced once the normalized correlation reaches 0.5, tested
                // without the square root
                if (cross > 0 && 4 * cross * cross >= ew * es) coherent = true;

                long leave = (long)d[start + lag] >> 5, enter = (long)d[start + lag + half] >> 5;
                es += enter * enter - leave * leave;
            }
            if (!coherent) return 0;

            // Takes the shortest lag that is a local minimum within 10% of the global minimum.
            // Example: minimum 1000 and a first dip of 1080 gives 10800 <= 11000, which is
            // accepted. Lags minP and maxP themselves are never returned.
            for (int lag = minP + 1; lag < maxP; lag++)
            {
                if (diff[lag] > diff[lag - 1]) continue;          // dips and knees only
                if (diff[lag] > diff[lag + 1]) continue;
                if (10L * diff[lag] <= 11L * minSq) return lag * decimation;
            }
            return 0;
        }
    }
}
