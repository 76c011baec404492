namespace Gardezo.UnifyApi
{
    /// <summary>
    /// A colour as red, green and blue components (0-255).
    /// </summary>
    public class Color
    {
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
}
