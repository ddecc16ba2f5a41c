/*
 * Checks the truck evidence stamp added to telemetry: a known make, a make naming two brands, and
 * a make taken from the truck id.
 */
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using TalvaFen;

namespace Tests
{
    public class TruckEvidenceTests
    {
        /// <summary>
        /// Builds connected-game telemetry holding a truck make and an optional id.
        /// </summary>
        static JObject Sample(string make, string id = null) =>
            JObject.FromObject(new { game = new { connected = true }, truck = new { make, model = "R", id } });

        [Test]
        public void StampIdentifiesAKnownMakeAndNotAnAmbiguousOne()
        {
            var raw = Sample("Mercedes-Benz");
            TruckModelEvidence.Stamp(raw);
            Assert.That((string)raw["gat_truck_evidence"]["signature"], Is.EqualTo("brand|mercedes"));
            Assert.That((bool)raw["gat_truck_evidence"]["identified"], Is.True);

            // A make naming two brands leaves the signature empty.
            raw = Sample("Volvo / Renault");
            TruckModelEvidence.Stamp(raw);
            Assert.That((string)raw["gat_truck_evidence"]["signature"], Is.EqualTo(""));

            // With no make, the brand comes from the truck id.
            raw = Sample(null, "vehicle.scania.s_2016");
            TruckModelEvidence.Stamp(raw);
            Assert.That((string)raw["gat_truck_evidence"]["signature"], Is.EqualTo("brand|scania"));
        }
    }
}
