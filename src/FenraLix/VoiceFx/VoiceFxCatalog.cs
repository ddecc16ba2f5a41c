/*
 * Defines the voice effects as data: each VoiceFxEffect holds its knobs as VoiceFxParam entries
 * and lists the radio sound names it may play, and VoiceFxCatalog builds the fixed set when the
 * type initializes. A caller finds an effect by id with Find, then reads a stored knob map through
 * Value, Unit or Choice. Those three clamp out-of-range numbers and use the default for a missing
 * key. Every effect ends with the same shared In and Out pickers, whose stored index selects an
 * entry of RadioIn or RadioOut.
 */
namespace FenraLix.VoiceFx
{
    /// <summary>
    /// One adjustable knob of an effect. Continuous knobs run 0 to 100; toggles and choices use
    /// plain integer steps, 0 and 1 or 0 to Options.Length - 1.
    /// </summary>
    public sealed class VoiceFxParam
    {
        public readonly string Id;
        public readonly int Min;
        public readonly int Max;
        /// <summary>
        /// Returned unclamped when the map lacks the key, so it has to lie between Min and Max
        /// already.
        /// </summary>
        public readonly int Default;
        /// <summary>Null on a continuous knob, the option names on a discrete one.</summary>
        public readonly string[] Options;

        public VoiceFxParam(string id, int min, int max, int defaultValue) {
            Id = id; Min = min; Max = max; Default = defaultValue;
        }
        /// <summary>
        /// A choice spans indexes 0 through Options.Length - 1, so a stored value is an index into
        /// Options; on the In picker, 3 selects radio_in_handheld.
        /// </summary>
        public VoiceFxParam(string id, string[] options, int defaultValue)
            : this(id, 0, options.Length - 1, defaultValue) { Options = options; }

        /// <summary>
        /// A choice with exactly two options also spans 0..1 but is not a toggle, because Options
        /// is set.
        /// </summary>
        public bool IsToggle { get { return Options == null && Min == 0 && Max == 1; } }
        public bool IsChoice { get { return Options != null; } }
        /// <summary>
        /// Pins values to the nearest end: 140 on a 0..100 knob becomes 100.
        /// </summary>
        public int Clamp(int value) { return value < Min ? Min : value > Max ? Max : value; }
    }

    public sealed class VoiceFxEffect
    {
        public readonly string Id;
        /// <summary>Every radio sound this effect can play.</summary>
        public readonly string[] Sounds;
        public readonly VoiceFxParam[] Params;

        public VoiceFxEffect(string id, string[] sounds, params VoiceFxParam[] parameters) {
            Id = id; Sounds = sounds; Params = parameters;
        }

        /// <summary>
        /// A null map, or a known knob missing from it, yields Default; a present value is clamped.
        /// An id the effect does not declare throws instead.
        /// </summary>
        public int Value(System.Collections.Generic.IDictionary<string, int> values, string paramId) {
            foreach (var p in Params)
                if (p.Id == paramId)
                    return values != null && values.TryGetValue(paramId, out var v) ? p.Clamp(v) : p.Default;
            throw new System.ArgumentException("Effect " + Id + " has no parameter " + paramId);
        }

        /// <summary>Reads a knob and converts its range to 0..1.</summary>
        public double Unit(System.Collections.Generic.IDictionary<string, int> values, string paramId) {
            // Example: reception at its default of 85 on 0..100 gives 0.85; an In choice of 5
            // gives 5 / 10 = 0.5.
            foreach (var p in Params)
                if (p.Id == paramId)
                    return (Value(values, paramId) - p.Min) / (double)(p.Max - p.Min);
            throw new System.ArgumentException("Effect " + Id + " has no parameter " + paramId);
        }

        /// <summary>
        /// Matches only choice knobs, so a continuous knob's id throws here; the clamped index
        /// keeps the Options lookup in range.
        /// </summary>
        public string Choice(System.Collections.Generic.IDictionary<string, int> values, string paramId) {
            foreach (var p in Params)
                if (p.Id == paramId && p.IsChoice)
                    return p.Options[Value(values, paramId)];
            throw new System.ArgumentException("Effect " + Id + " has no choice " + paramId);
        }
    }

    /// <summary>
    /// The effects and their radio sounds.
    ///
    /// Every effect carries two independent sound pickers, In and Out, and either may be none.
    /// </summary>
    public static class VoiceFxCatalog
    {
        public const int Version = 1;

        public const string Clean = "clean";
        public const string Radio = "radio";
        public const string Custom = "custom";
        public const string Arena = "arena";
        public const string Megaphone = "megaphone";
        public const string Robot = "robot";
        public const string Chipmunk = "chipmunk";

        /// <summary>A continuous hiss under the radio effect; only the radio effect lists it among
        /// its sounds.</summary>
        public const string SoundStatic = "static_bed";

        /// <summary>
        /// Index 0 is the default of the In picker, so a fresh effect plays no incoming sound.
        /// </summary>
        public static readonly string[] RadioIn = {
            "none",
            "radio_in_walkie",
            "radio_in_cb",
            "radio_in_handheld",
            "radio_in_tones",
            "radio_in_dispatch",
            "radio_in_police",
            "radio_in_repeater",
            "radio_in_megaphone",
            "radio_in_apollo",
            "radio_in_permit",
        };

        /// <summary>
        /// Indexes are independent of RadioIn: 9 is radio_in_apollo there but radio_out_courtesy
        /// here.
        /// </summary>
        public static readonly string[] RadioOut = {
            "none",
            "radio_out_walkie",
            "radio_out_cb",
            "radio_out_handheld",
            "radio_out_tones",
            "radio_out_dispatch",
            "radio_out_police",
            "radio_out_repeater",
            "radio_out_megaphone",
            "radio_out_courtesy",
            "radio_out_talkabout",
        };

        public const string RadioNone = "none";

        /// <summary>
        /// One instance sits in every effect's Params, so both pickers have the same id, range and
        /// default in each effect.
        /// </summary>
        static readonly VoiceFxParam In = new VoiceFxParam("in", RadioIn, 0);
        static readonly VoiceFxParam Out = new VoiceFxParam("out", RadioOut, 0);

        /// <summary>
        /// Holds 20 names, ten per direction. Static fields initialize in textual order, so this,
        /// Sounds and All have to stay below RadioIn, RadioOut, In and Out, or Effect would read
        /// nulls.
        /// </summary>
        static readonly string[] RadioSounds = Concat(RadioIn, RadioOut);

        /// <summary>Both directions and the bed, skipping the none entries — nothing to download.</summary>
        public static readonly string[] Sounds = Concat(RadioSounds, new[] { SoundStatic });

        /// <summary>
        /// Own knobs keep their order ahead of In and Out; only a staticBed effect gets the 21-name
        /// list with static_bed.
        /// </summary>
        static VoiceFxEffect Effect(string id, bool staticBed, params VoiceFxParam[] own) {
            var list = new System.Collections.Generic.List<VoiceFxParam>(own);
            list.Add(In);
            list.Add(Out);
            return new VoiceFxEffect(id, staticBed ? Sounds : RadioSounds, list.ToArray());
        }

        static VoiceFxParam P(string id, int defaultValue) { return new VoiceFxParam(id, 0, 100, defaultValue); }

        /// <summary>
        /// Keeps order and drops only none entries; the two direction lists share no names, so the
        /// result has no repeats.
        /// </summary>
        static string[] Concat(string[] a, string[] b) {
            var list = new System.Collections.Generic.List<string>();
            foreach (var s in a) if (s != RadioNone) list.Add(s);
            foreach (var s in b) if (s != RadioNone) list.Add(s);
            return list.ToArray();
        }

        /// <summary>The static_bed lives on the radio effect, not in its own part picker.</summary>
        public static readonly VoiceFxEffect[] All = {
            Effect(Clean, false),
            Effect(Radio, true,
                P("tone", 50), P("grit", 50), P("static", 50), P("reception", 85)),
            Effect(Custom, false,
                P("pitch", 20), P("size", 80), P("tone", 50), P("growl", 100), P("rasp", 40), P("speed", 50)),
            Effect(Arena, false, P("depth", 50), P("echo", 50)),
            Effect(Megaphone, false, P("distortion", 50), P("echo", 50)),
            Effect(Robot, false, P("buzz", 50), P("grit", 50)),
            Effect(Chipmunk, false, P("pitch", 50)),
        };

        /// <summary>
        /// Linear scan; an unknown id returns null rather than throwing.
        /// </summary>
        public static VoiceFxEffect Find(string id) {
            foreach (var e in All)
                if (e.Id == id)
                    return e;
            return null;
        }
    }
}
