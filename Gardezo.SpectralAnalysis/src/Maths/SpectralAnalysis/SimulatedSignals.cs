using System;
using Gardezo.Platform;
using Gardezo.Lapack;
using System.Numerics;


namespace Gardezo.Maths.SpectralAnalysis
{
  /// <summary>Provides methods for simulating PIM and Return Loss fault responses on a cable model.</summary>
  public static class SimulatedSignals
  {
   
    #region Public Methods

    /// <summary>Gets the frequency response of the injected PIM produced by PIM faults of given locations and 
    /// amplitudes at a set of specified frequencies.</summary>
    /// <param name="PIMFreq_MHz">Frequency (MHz)</param>
    /// <param name="PIMLocation_metres">Fault locations (metres)</param>
    /// <param name="PIMLevel_dBm">Fault levels (dBm)</param>
    /// <param name="Zo">System impedance (ohms)</param>
    /// <param name="vf">Velocity factor</param>
    /// <returns>Frequency response of the PIM at the specified frequencies</returns>
    public static ComplexNumber[] PIMVsFreq(double[] PIMFreq_MHz, double[] PIMLocation_metres, double[] PIMLevel_dBm, double Zo, double vf)
    {
      ComplexNumber[] PIMProfile_dBm;
      double[] omegaVec;

      // Locations and levels are paired by index, so PIMLevel_dBm must have at least as many
      // entries as there are locations.
      int nf = PIMLocation_metres.Length;
      int Freqs = PIMFreq_MHz.Length;

      omegaVec = new double[Freqs];
      for (int i = 0; i < Freqs; ++i)
        omegaVec[i] = 2.0 * System.Math.PI * Math.Pow(10.0, 6.0) * PIMFreq_MHz[i];

      double[] PIMLevels_W = new double[nf];
      double[] A = new double[nf];
      for (int i = 0; i < nf; ++i)
      {
        // This array holds watts. For example, 10 dBm gives 10^(10/10)/1000 = 0.01 W.
        PIMLevels_W[i] = System.Math.Pow(10.0, (PIMLevel_dBm[i] / 10.0)) / 1000.0;
        // Peak voltage from power, V = sqrt(2·Zo·P). This is the inverse of the estimator's
        // |h|²·1000/(2·Zo). For example, 0.01 W at 50 Ω gives 1 V.
        A[i] = System.Math.Sqrt(2.0 * Zo * PIMLevels_W[i]);
      }

      double[] delta = new double[nf];
      // Round-trip delay at the cable's propagation speed. For example, 30 m at vf 1 gives 60/3e8
      // = 0.2 µs.
      for (int i = 0; i < nf; ++i)
        delta[i] = 2.0 * PIMLocation_metres[i] / (300000000.0 * vf);

      PIMProfile_dBm = new ComplexNumber[Freqs];

      for (int i = 0; i < Freqs; ++i)
      {
        PIMProfile_dBm[i] = ComplexMath.GetNumber(0.0, 0.0);
        for (int m = 0; m < nf; ++m)
        {
          // Each fault adds a lossless phasor with a linear phase lag in frequency, which is the
          // model Prony's poles fit.
          double value = -omegaVec[i] * delta[m];
          PIMProfile_dBm[i] += A[m] * ComplexMath.ExpJ(value);
        }
      }
      return PIMProfile_dBm;
    }

    /// <summary>Gets the frequency response of the reflection coefficient produced by the RL faults of given locations and
    /// amplitudes at a set of specified frequencies.</summary>
    /// <param name="Freq_MHz">Frequency (MHz)</param>
    /// <param name="FaultLocation_metres">Fault locations (metres)</param>
    /// <param name="ReturnLoss_dB">Fault return losses (dB)</param>
    /// <param name="vf">Velocity factor</param>
    /// <returns>Frequency response of the reflection coefficient at the specified frequencies</returns>
    public static ComplexNumber[] ReflectionCoefficientVsFreq(double[] Freq_MHz, double[] FaultLocation_metres, 
                                                              double[] ReturnLoss_dB, double vf)
    {
      ComplexNumber[] rho;
      double[] omegaVec;

      int nf = FaultLocation_metres.Length;     //number of faults
      int Freqs = Freq_MHz.Length;          //number of points

      omegaVec = new double[Freqs];
      for (int i = 0; i < Freqs; ++i)
        omegaVec[i] = 2.0 * Math.PI * Math.Pow(10.0, 6.0) * Freq_MHz[i];

      double[] gamma = new double[nf];
      for (int i = 0; i < nf; ++i)
        gamma[i] = Math.Pow(10.0, (ReturnLoss_dB[i] / 20.0));

      double[] delta = new double[nf];
      for (int i = 0; i < nf; ++i)
        delta[i] = 2.0 * FaultLocation_metres[i] / (300000000.0 * vf);

      rho = new ComplexNumber[Freqs];
      for (int i = 0; i < Freqs; ++i)
      {
        rho[i] = ComplexMath.GetNumber(0.0, 0.0);
        for (int m = 0; m < nf; ++m)
        {
          double value = -omegaVec[i] * delta[m];
          rho[i] += gamma[m] * ComplexMath.ExpJ(value);
        }
      }
      return rho;
    }

    /// <summary>Gets a real-valued vector of zero-mean AWGN of a given power level in an unnormalised 50 ohm system with variance = NoisePower / Zo</summary>
    /// <param name="NoisePower_dBm">AWGN noise power level in dBm for a system with Zo = 50 ohms</param>
    /// <param name="Zo">System impedance (ohms).</param>
    /// <param name="Npts">Number of points in random vector</param>
    /// <param name="Seed">Seed for the random noise generator</param>
    /// <returns>Real-valued vector with the specified zero-mean AWGN power level in 50 ohm unnormalised system</returns>
    public static double[] AWGNReal(double NoisePower_dBm, double Zo, int Npts, int Seed)
    {
      // Converts dBm to watts. For example, -100 dBm gives 1e-13 W.
      double noise = Math.Pow(10.0, NoisePower_dBm / 10.0) / 1000.0;
      // For real noise, sigma = sqrt(2·Zo·P). For example, 1e-13 W at 50 Ω gives sqrt(1e-11) ≈
      // 3.16e-6.
      double sigma1 = Math.Sqrt(2.0 * Zo * noise);           //converts voltage in normalised system, to 50-ohm unnormalised system (2707-13-SPEC-002-F_SD_Gardezo Processing Algorithms_v1.5.pdf section 6.4)
                                                                        //for real-valued noise, this factor should be 2.0

      return RandomNormalReal(0.0, sigma1, Npts, Seed);
    }



    /// <summary>Variant of overloaded method AWGNReal with a default Seed</summary>
    /// <param name="NoisePower_dBm">AWGN noise power level in dBm for a system with Zo = 50 ohms</param>
    /// <param name="Zo">System impedance (ohms).</param>
    /// <param name="Npts">Number of points in random vector</param>
    public static double[] AWGNReal(double NoisePower_dBm, double Zo, int Npts)
    {
      // A seed taken from a fresh time-seeded Random makes the output unrepeatable. Pass a seed
      // when you need repeatable runs.
      return AWGNReal(NoisePower_dBm, Zo, Npts, new System.Random().Next());
    }

    /// <summary>Gets a complex-valued vector of zero-mean AWGN of a given power level in an unnormalised 50 ohm system.</summary>
    /// <param name="NoisePower_dBm">AWGN power level in dBm for a system with Zo = 50 ohms</param>
    /// <param name="Zo">System impedance (ohms).</param>
    /// <param name="Npts">Number of points in random vector</param>
    /// <param name="Seed">Seed for the random noise generator</param>
    /// <returns>Complex-valued vector with the specified zero-mean AWGN power level in 50 ohm unnormalised system</returns>
    public static ComplexNumber[] AWGNComplex(double NoisePower_dBm, double Zo, int Npts, int Seed)
    {
      double noise = Math.Pow(10.0, NoisePower_dBm / 10.0) / 1000.0;
      double sigma1 = Math.Sqrt(Zo * noise);           //converts voltage in normalised system, to 50-ohm unnormalised system (2707-13-SPEC-002-F_SD_Gardezo Processing Algorithms_v1.5.pdf section 6.4)
                                                                      // for complex-valued noise, this factor should be 1.0
      return RandomNormalComplex(0.0, sigma1, Npts, Seed);
    }

    /// <summary>Variant of overloaded method AWGNComplex with a default Seed</summary>
    /// <param name="NoisePower_dBm">AWGN noise power level in dBm for a system with Zo = 50 ohms</param>
    /// <param name="Zo">System impedance (ohms).</param>
    /// <param name="Npts">Number of points in random vector</param>
    public static ComplexNumber[] AWGNComplex(double NoisePower_dBm, double Zo, int Npts)
    {
      return AWGNComplex(NoisePower_dBm, Zo, Npts, new System.Random().Next());
    }

    /// <summary>Builds a real-valued vector of Ns real random variables drawn from a zero mean 
    /// Gaussian distribution of Ns(0,Sigma^2) where Sigma is the STD.</summary>
    /// <param name="Mean">Mean of the Ns(0,Sigma^2) distribution</param>
    /// <param name="StdDev">STD of the Ns(0,Sigma^2) distribution</param>
    /// <param name="Npts">Number of random variables to generate in output vector</param>
    /// <param name="Seed">Seed for random number generator</param>
    /// <returns>Real-valued vector containing zero-mean Gaussian distribution N(0,Sigma^2)</returns>
    public static double[] RandomNormalReal(double Mean, double StdDev, int Npts, int Seed)
    {
      double[] u = new double[Npts];
      double[] v = new double[Npts];

      // Both outputs are generated but only u is used, so the real variant draws twice as many
      // normals as it returns.
      Gardezo.Maths.SpectralAnalysis.SimulatedSignals.GetBoxMullerPairs(u, v, Seed);

      for (int i = 0; i < Npts; ++i)
      {
          u[i] = u[i] * StdDev + Mean;
      }

      return u;
    }


    /// <summary>Variant of overloaded method RandomNormalReal with default seed</summary>
    /// <param name="Mean">Mean of the Ns(0,Sigma^2) distribution</param>
    /// <param name="StdDev">STD of the Ns(0,Sigma^2) distribution</param>
    /// <param name="Npts">Number of random variables to generate in output vector</param>
    public static double[] RandomNormalReal(double Mean, double StdDev, int Npts)
    {
      return RandomNormalReal(Mean, StdDev, Npts, new System.Random().Next());
    }

    /// <summary>Builds a complex-valued vector of Ns complex random variables drawn from a zero mean 
    /// Gaussian distribution of Ns(0,Sigma^2) where Sigma is the STD.</summary>
    /// <param name="Mean">Mean of the Ns(0,Sigma^2) distribution</param>
    /// <param name="StdDev">STD of the Ns(0,Sigma^2) distribution</param>
    /// <param name="Npts">Number of random variables to generate in output vector</param>
    /// <param name="Seed">Seed for random number generator</param>
    public static ComplexNumber[] RandomNormalComplex(double Mean, double StdDev, int Npts, int Seed)
    {
      double[] u = new double[Npts];
      double[] v = new double[Npts];
      ComplexNumber[] x = new ComplexNumber[Npts];

      Gardezo.Maths.SpectralAnalysis.SimulatedSignals.GetBoxMullerPairs(u, v, Seed);

      x = new ComplexNumber[Npts];
      for (int i = 0; i < Npts; ++i)
      {
        // The mean is added to both the real and imaginary parts, so a nonzero mean shifts the
        // value along the diagonal.
        x[i] = ComplexMath.GetNumber(u[i] * StdDev + Mean, v[i] * StdDev + Mean);
      }
      return x;
    }

    /// <summary>Variant of overloaded method RandomNormalComplex with default seed</summary>
    /// <param name="Mean">Mean of the Ns(0,Sigma^2) distribution</param>
    /// <param name="StdDev">STD of the Ns(0,Sigma^2) distribution</param>
    /// <param name="Npts">Number of random variables to generate in output vector</param>
    public static ComplexNumber[] RandomNormalComplex(double Mean, double StdDev, int Npts)
    {
      return RandomNormalComplex(Mean, StdDev, Npts, new System.Random().Next());
    }

    /// <summary>Converts a array samples from the uniform distribution [0,1] to samples from a normalised standard normal distribution N(0,1)=N(0,S^2) (i.e., sigma=1).
    /// *NOTE*: To obtain a random vector from N(Mu,Sigma^2): n = mu + sigma*GetBoxMullerPairs
    /// </summary>
    /// <param name="u">Sequence of Ns[0,1] random variables</param>
    /// <param name="v">Sequence of Ns[0,1] random variables</param>
    /// <param name="Seed">Seed for random number generator</param>
    public static void GetBoxMullerPairs(double[] u, double[] v, int Seed)
    {
      //  [u,v] = BoxMullerPair(): 
      //  Method takes two uniformly distributed random variables and converts them to two normally distributed random variables.
      //  Method ensures that normally distributed vector u and v are transformed outputs of Gaussian distribution N(0,1)
      //  When noise variance parameter included, and mean parameter not included, output of this method is identical
      //  to build-in mathematical function "randn" in Matlab.
      //  To inject variance: sigma^2 = sigma,sigma <- @(sigma) sigma*[BoxMullerPair(): BoxMullerPair();]

      double x, y;
      int count;
      System.Random RandomNumberGenerator = new Random(Seed);

      // If the lengths differ, the method returns silently and leaves both arrays unchanged, all
      // zero if they were newly allocated.
      if (u.Length != v.Length) return;
      count = u.Length;

      // Box-Muller transform: each pair of uniform draws gives two independent N(0,1) samples, one
      // from cosine and one from sine.
      for (int i = 0; i < count; ++i)
      {
        //Generate values for Box-Muller transformation:
        do
        {
          // Zero is rejected because Log(0) is negative infinity. NextDouble never returns 1, so x
          // lies in (0, 1).
          x = RandomNumberGenerator.NextDouble();
          y = RandomNumberGenerator.NextDouble();
        } while (x == 0 || y == 0);

        //Apply Box-Muller transformation to convert uniform distributions to zero-mean Gaussian distributions:
        u[i] = Math.Sqrt(-2 * Math.Log(x)) * Math.Cos(2 * Math.PI * y);
        v[i] = Math.Sqrt(-2 * Math.Log(x)) * Math.Sin(2 * Math.PI * y);
      }
    }



    #endregion Public Methods

  }
}
