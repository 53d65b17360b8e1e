using Unity.Mathematics;

namespace Elrelio.Client.Services.Location
{
    /// <summary>
    /// Result from a location request. If the Latitude/Longitude is valid, use them
    /// </summary>
    public class LocationResult
    {
        /// <summary>
        /// Builds a new instance on every access.
        /// </summary>
        public static LocationResult Unknown => new LocationResult { Valid = false };

        public static LocationResult FromCoordinates(double latitude, double longitude)
        {
            return new LocationResult
            {
                Latitude = latitude, Longitude = longitude, Valid = true
            };
        }
        
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public bool Valid { get; private set; }
        
        /// <summary>
        /// Returns -1 when either side is invalid, so callers must check validity as well as
        /// distance.
        /// </summary>
        public double GetDistanceMeters(LocationResult other)
        {
            if (!Valid || !other.Valid)
                return -1d;

            // Haversine formula
            double dLat = math.radians(other.Latitude - Latitude);
            double dLon = math.radians(other.Longitude - Longitude);

            double a = math.square(math.sin(dLat / 2))
                       + math.cos(math.radians(Latitude)) * math.cos(math.radians(other.Latitude))
                       * math.square(math.sin(dLon / 2));

            double c = 2 * math.atan2(math.sqrt(a), math.sqrt(1 - a));

            // For example, points one degree of latitude apart give 6371000 × π/180 ≈ 111,195 m.
            return 6371000 * c; //< Average radius of Earth
        }

        public override string ToString()
        {
            if (!Valid)
            {
                return "(unknown)";
            }
            return $"({this.Latitude}, {this.Longitude})";
        }
    }
}
