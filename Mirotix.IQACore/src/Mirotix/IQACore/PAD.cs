namespace Mirotix.IQACore
{
  public class PAD
  {
    /// <summary>
    /// The sum of the parts listed beside it: 14.2 + 4.2 + 2.0 = 20.4 dB.
    /// </summary>
    public const double detectors = 20.4;  //  Insertion loss (14.2) +  Bypass switch (4.2) + Coupler (fwd path 2.0)
    public const double output = 3.15;
 
    public PAD()
    {
    }
  }
}
