/*
 * Reads a JSON telemetry sample and records the game's connection and pause flags. It also takes
 * the truck's make, model and id from the first usable value among several alternative JSON paths.
 * Make, model, id and a vehicle type are passed to VehicleEconomyKey.Resolve to get an economy
 * key. The truck counts as identified only when the game is connected and that key is non-empty,
 * and the signature is built from the key. Stamp runs Read and writes the result back into the
 * same sample under one property. TruckBrandResolver folds a make name into a lowercase key for
 * the brands it recognises and falls back to the cleaned text otherwise.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TalvaFen
{
    static class TruckBrandResolver
    {
        /// <summary>
        /// The make is folded the same way as Normalize, then matched against each brand's prefix
        /// forms. A known brand key is returned only when no other brand's word appears anywhere in
        /// the name. A null or empty make yields "".
        /// </summary>
        public static string Resolve(string make)
        {
            var folded = new StringBuilder();
            // FormD splits accented letters into a base letter plus combining marks, so the loop
            // can drop the marks; "Renault Trücks" ends up as "renault trucks".
            string normalized = (make ?? "").Normalize(NormalizationForm.FormD);
            for (int i = 0; i < normalized.Length; i++)
            {
                char ch = normalized[i];
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    folded.Append(char.ToLowerInvariant(ch));
            }
            // Each run of characters outside a-z0-9 becomes one space, so "Mercedes-Benz" becomes
            // "mercedes benz" and can match the space-separated patterns below.
            string normal = Regex.Replace(folded.ToString(), @"[^a-z0-9]+", " ").Trim();

            // Holds the brand whose prefix form matched; if a different brand also matches later,
            // the cleaned text is returned instead of either key.
            string match = null;
            if (normal == "scania" || normal.StartsWith("scania ", StringComparison.Ordinal) || normal == "scania vabis" || normal.StartsWith("scania vabis ", StringComparison.Ordinal))
            { if (match != null && match != "scania") return normal; match = "scania"; }
            if (normal == "volvo" || normal.StartsWith("volvo ", StringComparison.Ordinal) || normal == "volvo trucks" || normal.StartsWith("volvo trucks ", StringComparison.Ordinal))
            { if (match != null && match != "volvo") return normal; match = "volvo"; }
            if (normal == "daf" || normal.StartsWith("daf ", StringComparison.Ordinal) || normal == "daf trucks" || normal.StartsWith("daf trucks ", StringComparison.Ordinal))
            { if (match != null && match != "daf") return normal; match = "daf"; }
            if (normal == "iveco" || normal.StartsWith("iveco ", StringComparison.Ordinal))
            { if (match != null && match != "iveco") return normal; match = "iveco"; }
            if (normal == "man" || normal.StartsWith("man ", StringComparison.Ordinal))
            { if (match != null && match != "man") return normal; match = "man"; }
            if (normal == "mercedes benz" || normal.StartsWith("mercedes benz ", StringComparison.Ordinal) ||
                normal == "mercedesbenz" || normal.StartsWith("mercedesbenz ", StringComparison.Ordinal) ||
                normal == "mercedes" || normal.StartsWith("mercedes ", StringComparison.Ordinal) ||
                normal == "mb" || normal.StartsWith("mb ", StringComparison.Ordinal))
            { if (match != null && match != "mercedes") return normal; match = "mercedes"; }
            if (normal == "renault trucks" || normal.StartsWith("renault trucks ", StringComparison.Ordinal) ||
                normal == "renault" || normal.StartsWith("renault ", StringComparison.Ordinal))
            { if (match != null && match != "renault") return normal; match = "renault"; }
            // Unrecognised makes are returned in their cleaned form, not as null.
            if (match == null)
                return normal;
            // Padding with spaces turns Contains into a whole-word test, so "manual" does not
            // count as "man". "Volvo / Renault" cleans to "volvo renault", matches volvo by
            // prefix, then hits " renault " and returns "volvo renault". "Mercedes-Benz Actros"
            // returns "mercedes".
            if (match != "scania" && ((" " + normal + " ").Contains(" scania ") || (" " + normal + " ").Contains(" scania vabis ")))
                return normal;
            if (match != "volvo" && ((" " + normal + " ").Contains(" volvo ") || (" " + normal + " ").Contains(" volvo trucks ")))
                return normal;
            if (match != "daf" && ((" " + normal + " ").Contains(" daf ") || (" " + normal + " ").Contains(" daf trucks ")))
                return normal;
            if (match != "iveco" && (" " + normal + " ").Contains(" iveco "))
                return normal;
            if (match != "man" && (" " + normal + " ").Contains(" man "))
                return normal;
            if (match != "mercedes" && ((" " + normal + " ").Contains(" mercedes benz ") || (" " + normal + " ").Contains(" mercedesbenz ") || (" " + normal + " ").Contains(" mercedes ") || (" " + normal + " ").Contains(" mb ")))
                return normal;
            if (match != "renault" && ((" " + normal + " ").Contains(" renault trucks ") || (" " + normal + " ").Contains(" renault ")))
                return normal;
            return match;
        }
    }

    internal sealed class TruckModelEvidence
    {
        public bool Connected, Paused, Identified;
        /// <summary>
        /// String fields start as "" rather than null.
        /// </summary>
        public string Make = "", Model = "", RawId = "", Signature = "", EconomyKey = "";
        /// <summary>
        /// Paths are tried in order, and the first token that is a non-blank string wins; numbers
        /// and booleans are skipped. The result is trimmed and cut to at most 160 characters. A
        /// null sample or no usable path gives "".
        /// </summary>
        public static string Text(JObject raw, params string[] paths)
        {
            foreach (string path in paths)
            {
                JToken token = raw?.SelectToken(path, false);
                if (token != null && token.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)token))
                    return ((string)token).Trim().Substring(0, Math.Min(160, ((string)token).Trim().Length));
            }
            return "";
        }

        /// <summary>
        /// Uses the same accent, case and punctuation folding as TruckBrandResolver.Resolve,
        /// without any brand mapping.
        /// </summary>
        public static string Normalize(string text)
        {
            var folded = new StringBuilder();
            string normalized = (text ?? "").Normalize(NormalizationForm.FormD);
            for (int i = 0; i < normalized.Length; i++)
            {
                char ch = normalized[i];
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    folded.Append(char.ToLowerInvariant(ch));
            }
            return Regex.Replace(folded.ToString(), @"[^a-z0-9]+", " ").Trim();
        }

        public static string BrandKey(string make)
        {
            return TruckBrandResolver.Resolve(make);
        }

        public static TruckModelEvidence Read(JObject raw)
        {
            // A missing or null game flag defaults to false.
            var evidence = new TruckModelEvidence
            {
                Connected = raw?.SelectToken("game.connected")?.Value<bool?>() ?? false,
                Paused = raw?.SelectToken("game.paused")?.Value<bool?>() ?? false,
                Make = Text(raw, "truck.make", "truck.manufacturer", "truck.brand", "truck.makeName", "truck.manufacturerName"),
                Model = Text(raw, "truck.model", "truck.modelName", "truck.model_name"),
                RawId = Text(raw, "truck.id", "truck.unitId", "truck.unit_id", "truck.vehicleId"),
            };
            // The vehicle type is also searched at top-level paths outside the truck object.
            evidence.EconomyKey = VehicleEconomyKey.Resolve(
                evidence.Make,
                evidence.Model,
                evidence.RawId,
                Text(raw, "truck.vehicle_type", "truck.vehicleType", "truck.type", "vehicle_type", "vehicle.type"));
            // Paused plays no part here, so a connected but paused game can still be identified.
            evidence.Identified = evidence.Connected && evidence.EconomyKey.Length > 0;
            // An unidentified truck gets an empty signature, not a partial one.
            evidence.Signature = evidence.Identified ? "brand|" + evidence.EconomyKey : "";
            return evidence;
        }

        public static void Stamp(JObject raw)
        {
            // A null sample is left alone and nothing is written.
            if (raw == null)
                return;
            TruckModelEvidence evidence = Read(raw);
            // The indexer replaces any evidence stamped earlier. The economy key appears only
            // inside the signature, and the connected and paused flags are not written.
            // observed_at is the current UTC time in round-trip ISO 8601 form.
            raw["gat_truck_evidence"] = new JObject
            {
                ["schema"] = 1,
                ["make"] = evidence.Make,
                ["model"] = evidence.Model,
                ["raw_id"] = evidence.RawId,
                ["signature"] = evidence.Signature,
                ["identified"] = evidence.Identified,
                ["source"] = "trucksim_gps_current_sample",
                ["observed_at"] = DateTime.UtcNow.ToString("o"),
            };
        }
    }}
