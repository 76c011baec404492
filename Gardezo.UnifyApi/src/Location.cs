/*
 * Holds a mutable latitude and longitude pair of doubles, with no range checks.
 */
namespace Gardezo.UnifyApi
{
    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
