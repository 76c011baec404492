/*
 * Gives the X and Y position found for the marker with MarkerId.
 */
namespace Gardezo.UnifyApi
{
    public class MarkerResult
    {
        public string MarkerId { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }        
    }
}
