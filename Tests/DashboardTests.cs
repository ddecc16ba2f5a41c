/*
 * Covers three parts of the dashboard code: the trip distance state fed with odometer readings,
 * the canonical JSON encoding used to compare telemetry, and the refusal reasons the save reader
 * gives before it takes a snapshot.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using TalvaFen;

namespace Tests
{
    public class DashboardTests
    {
        [Test]
        public void TripDistanceCountsFromTheBaselineAndRestartsWithANewTrip()
        {
            // Trace for trip t1 with 0 as its second value: the first valid reading, 1204.3,
            // becomes the baseline and 1205.8 gives 1.5 km. The lower 1205.0 leaves 1.5, and 1900
            // passed with false is not taken.
            var state = new DashboardDistanceState();
            state.Observe(new DashboardOdometerTrip("t1", 0, false), 1204.3, true);
            state.Observe(new DashboardOdometerTrip("t1", 0, false), 1205.8, true);
            state.Observe(new DashboardOdometerTrip("t1", 0, false), 1205.0, true);
            state.Observe(new DashboardOdometerTrip("t1", 0, false), 1900, false);
            Assert.That(state.DistanceKm, Is.EqualTo(1.5).Within(1e-9));

            // When the same trip arrives with its third value true, the reading 1300 still leaves
            // 1.5 km.
            state.Observe(new DashboardOdometerTrip("t1", 0, true), 1300, true);
            Assert.That(state.DistanceKm, Is.EqualTo(1.5).Within(1e-9));

            // A new trip, t2, with 1000 as its second value and a reading of 1010 starts over at
            // 10 km; the earlier 1.5 is not carried into it.
            state.Observe(new DashboardOdometerTrip("t2", 1000, false), 1010, true);
            Assert.That(state.DistanceKm, Is.EqualTo(10));
        }

        [Test]
        public void CanonicalFormIgnoresKeyOrderAndNumberForm()
        {
            // The first two objects hold the same values, with keys in a different order and 1
            // written as 1.0. The third differs only in that "1" is a string, and that alone must
            // change the encoding.
            var a = TelemetryCanonical.ParseObject("{\"b\":1,\"a\":{\"y\":\"2026-01-01T00:00:00Z\",\"x\":[true,null]}}");
            var b = TelemetryCanonical.ParseObject("{\"a\":{\"x\":[true,null],\"y\":\"2026-01-01T00:00:00Z\"},\"b\":1.0}");

            Assert.That(TelemetryCanonical.Encode(a), Is.EqualTo(TelemetryCanonical.Encode(b)));
            Assert.That(TelemetryCanonical.Encode(a), Is.Not.EqualTo(TelemetryCanonical.Encode(TelemetryCanonical.ParseObject("{\"b\":\"1\",\"a\":{\"x\":[true,null],\"y\":\"2026-01-01T00:00:00Z\"}}"))));
        }

        [Test]
        public void SaveSnapshotNeedsAConnectedGameAHexProfileAndItsSave()
        {
            var reader = new SaveGameReader();
            // Builds the smallest input the reader checks here: a profile id and the game's
            // connected flag.
            JObject Read(string id, bool connected) =>
                reader.ReadAsync(new JObject { ["lorrivex_profile_id"] = id, ["game"] = new JObject { ["connected"] = connected } }).Result;

            // A hex id is refused while the game is not connected; an id that is not hex, or a
            // three-character hex id, is refused even while it is connected.
            Assert.That((string)Read("4a6f", false)["reason"], Is.EqualTo("active_profile_unavailable"));
            Assert.That((string)Read("not hex", true)["reason"], Is.EqualTo("active_profile_unavailable"));
            Assert.That((string)Read("abc", true)["reason"], Is.EqualTo("active_profile_unavailable"));
            // A longer hex id with a random suffix passes the profile checks, but no save exists
            // under it, so the reason becomes save_not_found.
            Assert.That((string)Read("4e6f6e65" + Guid.NewGuid().ToString("N"), true)["reason"], Is.EqualTo("save_not_found"));
        }
    }
}
