namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Battery thresholds reported by a device, held as plain integers with no range enforced here.
    /// </summary>
    public class Battery
    {
        public int Level { get; set; }
        public int WarningLevel { get; set; }
        public int RFDisabledLevel { get; set; }
        public int ShutdownLevel { get; set; }
    }
}
