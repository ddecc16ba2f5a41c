/*
 * Trip distance comes from subtracting a per-trip odometer baseline from each reading and keeping
 * the largest non-negative result. DashboardOdometerTrip carries the trip id, baseline and
 * vehicle-change flag into Observe, the only method that changes DashboardDistanceState. A new
 * trip id replaces the baseline and resets the distance to zero.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace TalvaFen
{
    /// <summary>
    /// Distance shown in F1 is the odometer movement since the active revenue trip
    /// started. It must be recomputed from that immutable trip baseline instead
    /// of being accumulated from renderer frames: the Dashboard can refresh many
    /// times while the Odometer PID remains on the same 100 m display tick, and
    /// tiki start/stop control can arrive in arbitrary sub-second order.
    /// </summary>
    internal sealed class DashboardDistanceState
    {
        private string _tripId;
        private double _startOdometerKm;

        public double DistanceKm { get; private set; }

        public void Observe(
            DashboardOdometerTrip trip,
            double odometerKm,
            bool connected)
        {
            if (trip == null || string.IsNullOrWhiteSpace(trip.TripId) || !connected) return;
            // _tripId starts null, so the first valid trip always takes this branch.
            if (!string.Equals(_tripId, trip.TripId, StringComparison.Ordinal)) {
                _tripId = trip.TripId;
                _startOdometerKm = Positive(trip.StartOdometerKm)
                    ? trip.StartOdometerKm
                    : 0d;
                DistanceKm = 0d;
            }
            if (trip.VehicleChanged || !Positive(odometerKm)) return;
            // With an unknown baseline, a first reading of 1204.3 becomes the baseline, giving 0;
            // a later 1205.1 gives 0.8.
            if (!Positive(_startOdometerKm)) _startOdometerKm = odometerKm;
            double travelled = odometerKm - _startOdometerKm;
            // A reading below the baseline gives negative travel and is ignored, and Math.Max
            // stops the distance from shrinking.
            if (travelled >= 0d && !double.IsInfinity(travelled))
                DistanceKm = Math.Max(DistanceKm, travelled);
        }

        private static bool Positive(double value)
        {
            // Rejects zero, negatives, NaN and infinities.
            return value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// Immutable observation of the revenue trip visible to the Dashboard
    /// renderer. StartOdometerKm is the Odometer baseline captured when the
    /// active trip identifier appeared on this telematic boundary.
    /// </summary>
    internal sealed class DashboardOdometerTrip
    {
        public string TripId { get; }
        public double StartOdometerKm { get; }
        public bool VehicleChanged { get; }

        public DashboardOdometerTrip(
            string tripId,
            double startOdometerKm,
            bool vehicleChanged)
        {
            TripId = tripId;
            StartOdometerKm = startOdometerKm;
            VehicleChanged = vehicleChanged;
        }
    }
}
