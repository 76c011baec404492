namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// The sweeps of an ACE calibration of an iPA: four standards on each of two ports.
    /// </summary>
    public enum AceIpaCalStep
    {
        Step1,
        Step2,
        Step3,
        Step4,
        Step5,
        Step6,
        Step7,
        Step8
    }
}
