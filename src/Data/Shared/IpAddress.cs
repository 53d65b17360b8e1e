namespace Elrelio.Client.Data.Shared 
{
    /// <summary>
    /// Represents an external IP address
    /// </summary>
 
    public class IpAddress
    {
        public readonly string IpAddressV4;
        public readonly int IpSource;
        public readonly string Latitude = "";
        public readonly string Longitude = "";

        public IpAddress(string ipAddressV4)
        {
            IpAddressV4 = ipAddressV4;
            // IpSource is 2 for an address alone and 3 when coordinates are given.
            IpSource = 2;
        }

        public IpAddress(string ipAddressV4, double latitude, double longitude) : this(ipAddressV4)
        {
            // Invariant, so the decimal separator is always a point.
            Latitude = latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Longitude = longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
            IpSource = 3;
        }
    }
}
