/*
 * Encodes JSON values into a canonical text form in which each value gets a one-letter type tag.
 * Containers and strings carry a length prefix, and object properties are sorted ordinally, so the
 * same content in any property order encodes identically. ParseObject turns off date parsing so
 * that date-like strings stay strings before they reach Encode.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalvaFen
{
    static class TelemetryCanonical
    {
        public static JObject ParseObject(string json)
        {
            using (var reader = new StringReader(json))
            using (var tokens = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(tokens);
        }

        public static string Encode(JToken token)
        {
            // Missing, null and undefined all encode as n and cannot be told apart.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return "n";
            if (token is JObject o)
            {
                // For example, {"b":1,"a":true} becomes o2: followed by the encoding of name a,
                // then t, then name b and its number.
                var properties = o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();
                return "o" + properties.Length.ToString(CultureInfo.InvariantCulture) + ":" +
                    string.Concat(properties.Select(p => Encode(new JValue(p.Name)) + Encode(p.Value)));
            }
            if (token is JArray a) return "a" + a.Count.ToString(CultureInfo.InvariantCulture) + ":" + string.Concat(a.Select(Encode));
            if (token.Type == JTokenType.Boolean) return token.Value<bool>() ? "t" : "f";
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                // Integers and floats both pass through double, so 1 and 1.0 encode the same.
                double number = token.Value<double>();
                if (double.IsNaN(number) || double.IsInfinity(number)) throw new InvalidDataException("Non-finite telemetry number");
                // Negative zero compares equal to zero, so this replaces it with positive zero and
                // both encode alike.
                if (number == 0) number = 0D;
                byte[] bits = BitConverter.GetBytes(number);
                // Big-endian byte order makes the hex the same on any machine; for example, 1.0
                // becomes d3ff0000000000000.
                if (BitConverter.IsLittleEndian) Array.Reverse(bits);
                return "d" + BitConverter.ToString(bits).Replace("-", "").ToLowerInvariant();
            }
            if (token.Type == JTokenType.Date)
            {
                // A date token is re-read from its JSON text with date parsing off, so it encodes
                // as the plain string.
                using (var reader = new StringReader(token.ToString(Formatting.None)))
                using (var tokens = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None })
                    return Encode(JToken.ReadFrom(tokens));
            }
            if (token.Type != JTokenType.String) throw new InvalidDataException("Unsupported telemetry token");
            byte[] bytes = Encoding.UTF8.GetBytes(token.Value<string>());
            // The UTF-8 byte count prefix and base64 body keep colons or tag letters inside text
            // from running into the next value.
            return "s" + bytes.Length.ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToBase64String(bytes);
        }
    }
}
