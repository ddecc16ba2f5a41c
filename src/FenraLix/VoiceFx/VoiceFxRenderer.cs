/*
 * Turns a dry voice buffer into a finished announcement. Build derives a plan from the effect id
 * and its values. Process runs that effect's filter chain on a copy, and Render checks the length
 * against the plan, matches the dry level and applies patchy-reception fades. Assemble then lays
 * out the radio sounds, gaps, voice and static, and limits the result. AddedSamples, SoundsUsed
 * and LengthQ16 call the same Build on the same inputs, reporting output sizes and needed sounds
 * without processing audio.
 */
using System;
using System.Collections.Generic;

namespace FenraLix.VoiceFx
{
    public static class VoiceFxRenderer
    {
        /// <summary>
        /// Passed to VoiceFxDsp.Limit as the output ceiling.
        /// </summary>
        public const double Ceiling = 0.84;

        /// <summary>
        /// Silence between the last before-sound and the voice, added only when there is a
        /// before-sound.
        /// </summary>
        private const double PreGapMs = 70;
        /// <summary>
        /// Silence between the voice and the first after-sound, added only when there is an
        /// after-sound.
        /// </summary>
        private const double PostGapMs = 220;

        /// <summary>
        /// RelativeDb sets the sound's RMS relative to the dry voice level.
        /// </summary>
        private struct Insert
        {
            public string Sound;
            public double RelativeDb;
            public Insert(string sound, double relativeDb) { Sound = sound; RelativeDb = relativeDb; }
        }

        /// <summary>
        /// StaticDb stays NaN when there is no static bed. Reception 1 means no fades.
        /// </summary>
        private sealed class Plan
        {
            public readonly List<Insert> Before = new List<Insert>();
            public readonly List<Insert> After = new List<Insert>();
            public double StaticDb = double.NaN;
            public double Reception = 1.0;
            // time stretch of the voice in Q16; 65536 leaves its length unchanged
            public long LengthQ16 = 1 << 16;
            // samples the effect's own tail adds after the voice
            public int TailSamples;
        }

        /// <summary>
        /// Echo delays in milliseconds. The last entry of each array is the longest and sets the
        /// planned tail.
        /// </summary>
        private static readonly double[] SlapMs = { 25 };
        private static readonly double[] MetalMs = { 8, 12 };
        private static readonly double[] ArenaMs = { 80, 160, 240 };

        // level of each radio sound relative to the voice, in dB
        private static readonly Dictionary<string, double> RadioSoundLevels = new Dictionary<string, double>
        {
            { "radio_in_cb", 9.5 }, { "radio_in_walkie", 15.3 }, { "radio_in_repeater", 11.0 },
            { "radio_in_handheld", -5.0 }, { "radio_in_tones", 12.0 }, { "radio_in_dispatch", 10.0 },
            { "radio_in_apollo", 10.3 }, { "radio_in_police", 12.0 }, { "radio_in_megaphone", 0.5 },
            { "radio_in_permit", 12.7 }, { "radio_out_cb", 5.5 }, { "radio_out_handheld", 11.0 },
            { "radio_out_tones", 7.5 }, { "radio_out_dispatch", 12.0 }, { "radio_out_walkie", 10.3 },
            { "radio_out_police", 10.2 }, { "radio_out_repeater", 9.9 }, { "radio_out_courtesy", 12.0 },
            { "radio_out_megaphone", 4.9 }, { "radio_out_talkabout", 12.7 }
        };

        /// <summary>
        /// The voice array is not modified. The seed initialises the VoiceFxRandom that drives the
        /// fades and the static start offset.
        /// </summary>
        public static VoiceFxResult Render(float[] voice, int sampleRate, string effectId, IDictionary<string, int> values, uint seed, VoiceFxSounds sounds)
        {
            var effect = Find(effectId);
            if (sounds.SampleRate != sampleRate) throw new ArgumentException("Voice effect sounds are not at " + sampleRate + " Hz");
            var plan = Build(effect, values, sampleRate);
            var random = new VoiceFxRandom(seed);
            // The dry level is the reference for level matching, insert levels and the static bed.
            double level = VoiceFxDsp.Level(voice, 0, voice.Length);

            // Filters run in place, so the clone keeps the caller's buffer intact.
            var y = Process(effect, values, (float[])voice.Clone(), sampleRate, plan);
            // the processed voice must have exactly the planned length
            int expected = (int)((long)voice.Length * plan.LengthQ16 >> 16) + plan.TailSamples;
            if (y.Length != expected)
                throw new InvalidOperationException("Voice effect " + effect.Id + " made " + y.Length + " samples, planned " + expected);
            // match the processed voice's level to the dry voice, within 0.05x to 20x
            double voicedLevel = VoiceFxDsp.Level(y, 0, y.Length);
            if (voicedLevel > 0 && level > 0)
            {
                double boost = level / voicedLevel;
                // Example: dry level 0.1 and processed 0.001 would need 100x, which is clamped to
                // 20x.
                VoiceFxDsp.Gain(y, boost < 0.05 ? 0.05 : boost > 20.0 ? 20.0 : boost);
            }

            // a patchy radio: the voice fades out and back in
            double[] gain = null;
            if (plan.Reception < 1)
            {
                // At reception 0.5 the arguments are 1.25 and -13 dB. The gain curve is kept so
                // AddStatic can raise the bed where the voice dips.
                gain = VoiceFxDsp.Fades(y.Length, sampleRate, 2.5 * (1.0 - plan.Reception),
                    -6.0 - 14.0 * (1.0 - plan.Reception), random);
                for (int i = 0; i < y.Length; i++) y[i] = (float)(y[i] * gain[i]);
            }
            return Assemble(y, sampleRate, level, plan, gain, random, sounds);
        }

        // how many samples the effect's inserts, gaps and tail add to a render
        public static int AddedSamples(string effectId, IDictionary<string, int> values, int sampleRate, VoiceFxSounds sounds, out int preRoll)
        {
            var plan = Build(Find(effectId), values, sampleRate);
            preRoll = 0;
            foreach (var insert in plan.Before) preRoll += sounds.Get(insert.Sound).Length;
            if (plan.Before.Count > 0) preRoll += VoiceFxDsp.MsToSamples(PreGapMs, sampleRate);
            int after = 0;
            foreach (var insert in plan.After) after += sounds.Get(insert.Sound).Length;
            if (plan.After.Count > 0) after += VoiceFxDsp.MsToSamples(PostGapMs, sampleRate);
            return preRoll + after + plan.TailSamples;
        }

        public static string[] SoundsUsed(string effectId, IDictionary<string, int> values)
        {
            // Sample rate 1 is passed because only the sound names are read from this plan.
            var plan = Build(Find(effectId), values, 1);
            var names = new List<string>();
            foreach (var insert in plan.Before) names.Add(insert.Sound);
            foreach (var insert in plan.After) names.Add(insert.Sound);
            if (!double.IsNaN(plan.StaticDb)) names.Add(VoiceFxCatalog.SoundStatic);
            return names.ToArray();
        }

        public static long LengthQ16(string effectId, IDictionary<string, int> values, int sampleRate)
        {
            return Build(Find(effectId), values, sampleRate).LengthQ16;
        }

        private static VoiceFxEffect Find(string effectId)
        {
            var effect = VoiceFxCatalog.Find(effectId);
            if (effect == null) throw new ArgumentException("Unknown voice effect " + effectId);
            return effect;
        }

        /// <summary>
        /// Unit values are read through the effect. Effects with no case below keep the default
        /// plan apart from the radio sounds.
        /// </summary>
        private static Plan Build(VoiceFxEffect effect, IDictionary<string, int> values, int sampleRate)
        {
            var plan = new Plan();
            switch (effect.Id)
            {
                case "radio":
                    if (effect.Unit(values, "static") > 0)
                        plan.StaticDb = Line(effect.Unit(values, "static"), -48, -27, -12);
                    plan.Reception = effect.Unit(values, "reception");
                    break;
                case "custom":
                    double speed = Line(effect.Unit(values, "speed"), 0.7, 1.0, 1.4);
                    // Example: speed 0.7 gives round(65536/0.7) = 93623, a longer voice. Speed 1.0
                    // gives exactly 65536, which skips stretching.
                    plan.LengthQ16 = (long)Math.Round((1 << 16) / speed);
                    break;
                case "megaphone":
                    if (effect.Unit(values, "echo") > 0) plan.TailSamples = VoiceFxDsp.MsToSamples(SlapMs[SlapMs.Length - 1], sampleRate);
                    break;
                case "robot":
                    plan.TailSamples = VoiceFxDsp.MsToSamples(MetalMs[MetalMs.Length - 1], sampleRate);
                    break;
                case "arena":
                    if (effect.Unit(values, "echo") > 0) plan.TailSamples = VoiceFxDsp.MsToSamples(ArenaMs[ArenaMs.Length - 1], sampleRate);
                    break;
            }
            // a radio's press-to-talk sounds go before and after the voice
            var tune = effect.Choice(values, "in");
            if (tune != VoiceFxCatalog.RadioNone) plan.Before.Add(new Insert(tune, RadioSoundDb(tune)));
            var sign = effect.Choice(values, "out");
            if (sign != VoiceFxCatalog.RadioNone) plan.After.Add(new Insert(sign, RadioSoundDb(sign)));
            return plan;
        }

        private static double RadioSoundDb(string sound)
        {
            double db;
            if (!RadioSoundLevels.TryGetValue(sound, out db))
                throw new ArgumentException("Radio sound " + sound + " has no level");
            return db;
        }

        /// <summary>
        /// Most steps filter x in place. The array returned by Echo must end up longer by the
        /// planned tail, which Render checks.
        /// </summary>
        private static float[] Process(VoiceFxEffect effect, IDictionary<string, int> values, float[] x, int sampleRate, Plan plan)
        {
            switch (effect.Id)
            {
                case "clean":
                    return x;
                case "radio":
                    // Tone moves the band geometrically. At 0.5 it passes about 500 to 1900 Hz,
                    // and at 1 about 820 to 1190 Hz.
                    Biquad.HighPass(Curve(effect.Unit(values, "tone"), 200, 500, 820), sampleRate).Process(x);
                    Biquad.LowPass(Curve(effect.Unit(values, "tone"), 4500, 1900, 1190), sampleRate).Process(x);
                    VoiceFxDsp.Compress(x, sampleRate, -24, 6.0, 5, 60);
                    VoiceFxDsp.Drive(x, Line(effect.Unit(values, "grit"), 0, 16, 26), false);
                    return x;
                case "custom":
                    return Custom(effect, values, x, sampleRate, plan);
                case "megaphone":
                    Biquad.HighPass(700, sampleRate).Process(x);
                    Biquad.LowPass(3300, sampleRate).Process(x);
                    VoiceFxDsp.Drive(x, 6 + 24 * effect.Unit(values, "distortion"), true);
                    VoiceFxDsp.Crush(x, 10, 0.5);
                    return VoiceFxDsp.Echo(x, sampleRate, SlapMs, new[] { 0.75 * effect.Unit(values, "echo") });
                case "robot":
                    // The ring frequency is 25 Hz at buzz 0, about 71 Hz at 0.5 and 200 Hz at 1.
                    VoiceFxDsp.RingModulate(x, 25 * Math.Pow(8, effect.Unit(values, "buzz")), sampleRate);
                    Biquad.HighPass(120, sampleRate).Process(x);
                    x = VoiceFxDsp.Echo(x, sampleRate, MetalMs, new[] { 0.625, 0.5 });
                    VoiceFxDsp.Compress(x, sampleRate, -22, 6.0, 20, 250);
                    VoiceFxDsp.Drive(x, 20 * effect.Unit(values, "grit"), false);
                    return x;
                case "arena":
                    // Lowers the pitch by 1.5 to 7 semitones as depth goes from 0 to 1.
                    x = VoiceFxPitch.Shift(x, sampleRate, -(1.5 + 5.5 * effect.Unit(values, "depth")));
                    Biquad.LowShelf(110, 8, sampleRate).Process(x);
                    VoiceFxDsp.Compress(x, sampleRate, -20, 5.0, 20, 250);
                    VoiceFxDsp.Drive(x, 6, false);
                    double arenaTime = 2 * effect.Unit(values, "echo");
                    // At echo 1 the three reflections have gains 1.125, 0.75 and 0.5.
                    return VoiceFxDsp.Echo(x, sampleRate, ArenaMs, new[] { 0.5625 * arenaTime, 0.375 * arenaTime, 0.25 * arenaTime });
                case "chipmunk":
                    // Raises the pitch by 3 to 10 semitones.
                    return VoiceFxPitch.Shift(x, sampleRate, 3 + 7 * effect.Unit(values, "pitch"));
                default:
                    throw new ArgumentException("Voice effect " + effect.Id + " has no processing");
            }
        }

        private static float[] Custom(VoiceFxEffect effect, IDictionary<string, int> values, float[] x, int sampleRate, Plan plan)
        {
            // Pitch runs from -6 to +4 semitones, and size moves the formants from +4 to -4, so a
            // larger size darkens the voice. Both are 0 at unit 0.5, which skips PSOLA.
            double pitch = Line(effect.Unit(values, "pitch"), -6, 0, 4);
            double size = Line(effect.Unit(values, "size"), 4, 0, -4);
            if (pitch != 0 || size != 0) x = VoiceFxPsola.Shift(x, sampleRate, pitch, size);
            double growl = effect.Unit(values, "growl");
            if (growl > 0) x = VoiceFxPsola.Subharmonic(x, sampleRate, growl);
            // Example: tone 0 gives +6 dB below 250 Hz and -6 dB above 2500 Hz.
            double tone = Line(effect.Unit(values, "tone"), 6, 0, -6);
            if (tone != 0)
            {
                Biquad.LowShelf(250, tone, sampleRate).Process(x);
                Biquad.HighShelf(2500, -tone, sampleRate).Process(x);
            }
            // rasp mixes in a high-passed, overdriven copy of the voice
            double rasp = effect.Unit(values, "rasp");
            if (rasp > 0)
            {
                var grit = (float[])x.Clone();
                Biquad.HighPass(300, sampleRate).Process(grit);
                VoiceFxDsp.Drive(grit, 6 + 20 * rasp, false);
                // Example: rasp 1 mixes 40% dry with 60% overdriven copy.
                for (int i = 0; i < x.Length; i++) x[i] = (float)((1 - 0.6 * rasp) * x[i] + 0.6 * rasp * grit[i]);
            }
            return plan.LengthQ16 == (1 << 16) ? x : VoiceFxPitch.Stretch(x, sampleRate, plan.LengthQ16);
        }

        // piecewise linear: 0 gives low, 0.5 middle, 1 high
        private static double Line(double unit, double low, double middle, double high)
        {
            return unit <= 0.5 ? low + (middle - low) * unit * 2 : middle + (high - middle) * (unit * 2 - 1);
        }

        // as Line, but geometric between the points
        private static double Curve(double unit, double low, double middle, double high)
        {
            return unit <= 0.5 ? low * Math.Pow(middle / low, unit * 2) : middle * Math.Pow(high / middle, unit * 2 - 1);
        }

        /// <summary>
        /// The layout is before-sounds, pre-gap, voice (including its tail), post-gap,
        /// after-sounds. Static covers the stretch from the end of the before-sounds to the end of
        /// the post-gap.
        /// </summary>
        private static VoiceFxResult Assemble(float[] voice, int sampleRate, double level, Plan plan, double[] fades, VoiceFxRandom random, VoiceFxSounds sounds)
        {
            int beforeAdded = 0;
            foreach (var insert in plan.Before) beforeAdded += sounds.Get(insert.Sound).Length;
            int afterLength = 0;
            foreach (var insert in plan.After) afterLength += sounds.Get(insert.Sound).Length;
            int preGap = plan.Before.Count > 0 ? VoiceFxDsp.MsToSamples(PreGapMs, sampleRate) : 0;
            int postGap = plan.After.Count > 0 ? VoiceFxDsp.MsToSamples(PostGapMs, sampleRate) : 0;
            int voiceAt = beforeAdded + preGap;
            int contentEnd = voiceAt + voice.Length + postGap;
            var output = new float[contentEnd + afterLength];
            int at = 0;
            foreach (var insert in plan.Before) at = Place(output, at, sounds.Get(insert.Sound), level, insert.RelativeDb);
            Array.Copy(voice, 0, output, voiceAt, voice.Length);
            at = contentEnd;
            foreach (var insert in plan.After) at = Place(output, at, sounds.Get(insert.Sound), level, insert.RelativeDb);

            if (!double.IsNaN(plan.StaticDb) && level > 0)
                AddStatic(output, beforeAdded, contentEnd, voiceAt - beforeAdded, fades, sampleRate, level, plan.StaticDb, random, sounds.Get(VoiceFxCatalog.SoundStatic));

            // keep the voice region no louder than the dry voice; the whole signal
            // gives way together
            double voiced = VoiceFxDsp.Level(output, voiceAt, voice.Length);
            // Static can push the voice region above the dry level. The whole output is then
            // scaled down together.
            if (voiced > level && level > 0) VoiceFxDsp.Gain(output, level / voiced);

            VoiceFxDsp.Limit(output, sampleRate, Ceiling);
            return new VoiceFxResult { Samples = output, PreRollSamples = voiceAt };
        }

        private static int Place(float[] y, int at, float[] sound, double level, double relativeDb)
        {
            double rms = VoiceFxDsp.Rms(sound);
            // The sound is scaled so its RMS equals the dry level times the dB gain. Example:
            // level 0.1 at +12 dB gives about 0.4. A silent sound writes zeros. Samples overwrite
            // the output rather than mixing into it.
            double scale = rms > 0 ? level * VoiceFxDsp.DbToGain(relativeDb) / rms : 0;
            for (int i = 0; i < sound.Length; i++) y[at + i] = (float)(sound[i] * scale);
            return at + sound.Length;
        }

        private static void AddStatic(float[] y, int start, int end, int fadesAt, double[] fades, int sampleRate, double level, double staticDb, VoiceFxRandom random, float[] loop)
        {
            int window = end - start;
            if (window <= 0 || loop.Length == 0) return;
            var bed = new float[window];
            // Starts at a random point in the loop and wraps around it.
            int offset = random.Below(loop.Length);
            for (int i = 0; i < window; i++) bed[i] = loop[(offset + i) % loop.Length];
            // band-limit the bed to 500-4000 Hz
            Biquad.HighPass(500, sampleRate).Process(bed);
            Biquad.LowPass(4000, sampleRate).Process(bed);
            double rms = VoiceFxDsp.Rms(bed);
            if (rms <= 0) return;
            double gain = level * VoiceFxDsp.DbToGain(staticDb) / rms;
            VoiceFxDsp.Gain(bed, gain);

            // where the voice fades down, the bed is raised, capped at 4x
            if (fades != null)
            {
                int span = fades.Length;
                for (int i = 0; i < span && fadesAt + i < window; i++)
                {
                    // Example: a fade gain of 0.25 doubles the bed. Gains of 1/16 or less,
                    // including 0 where the square root goes infinite, are capped at 4.
                    double boost = 1 / Math.Sqrt(fades[i]);
                    bed[fadesAt + i] = (float)(bed[fadesAt + i] * (boost > 4 ? 4 : boost));
                }
            }

            // Ramps of 10 ms, or half the window if shorter, fade the bed in and out. The bed is
            // then added onto the output.
            int ramp = Math.Min(window / 2, VoiceFxDsp.MsToSamples(10, sampleRate));
            VoiceFxDsp.Fade(bed, 0, ramp, true);
            VoiceFxDsp.Fade(bed, window - ramp, ramp, false);
            for (int i = 0; i < window; i++) y[start + i] += bed[i];
        }
    }
}
