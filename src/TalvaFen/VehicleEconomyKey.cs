/*
 * The brand key a truck's economy is kept under: the brand TruckBrandResolver recognises in the
 * make, else in the model or the game's vehicle id ("vehicle.scania.s_2016"). A make naming two
 * brands, an unknown brand or a vehicle type other than a truck gives "".
 */
using System;
using System.Linq;

namespace TalvaFen
{
    static class VehicleEconomyKey
    {
        static readonly string[] Brands = { "scania", "volvo", "daf", "iveco", "man", "mercedes", "renault" };

        public static string Resolve(string make, string model, string rawId, string vehicleType)
        {
            if (!string.IsNullOrWhiteSpace(vehicleType) && !string.Equals(vehicleType.Trim(), "truck", StringComparison.OrdinalIgnoreCase))
                return "";
            if (!string.IsNullOrWhiteSpace(make))
                return Known(make);
            string id = Known(model);
            return id.Length > 0 ? id : Known((rawId ?? "").Replace("vehicle.", "").Split('.')[0]);
        }

        static string Known(string text)
        {
            string brand = TruckBrandResolver.Resolve(text);
            return Brands.Contains(brand) ? brand : "";
        }
    }
}
