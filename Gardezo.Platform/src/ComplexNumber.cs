/*
 * A complex number as a value type with public mutable fields, arithmetic operators that mix
 * complex and double operands, exact equality, a text form and a binary form. Each operator builds
 * a new value and leaves its operands unchanged, and complex division goes through
 * ComplexMath.Conj and Norm. ToString produces the "real ± j imag" text that Parse reads back.
 * Serialize and Deserialize pass the same precisions queue to Serializer, handling Real before
 * Imag.
 */
namespace Gardezo.Platform;

public struct ComplexNumber : Serializer.ISerializable, IEquatable<ComplexNumber>
{
    public double Real;
    public double Imag;

    public ComplexNumber(double real, double imag)
    {
        Real = real;
        Imag = imag;
    }

    public static ComplexNumber operator +(ComplexNumber x, ComplexNumber y)
    {
        ComplexNumber res;

        res.Real = x.Real + y.Real;
        res.Imag = x.Imag + y.Imag;

        return res;
    }

    public static ComplexNumber operator +(double x, ComplexNumber y)
    {
        ComplexNumber res;

        res.Real = x + y.Real;
        res.Imag = y.Imag;

        return res;
    }

    public static ComplexNumber operator +(ComplexNumber x, double y)
    {
        ComplexNumber res;

        res.Real = x.Real + y;
        res.Imag = x.Imag;

        return res;
    }

    public static ComplexNumber operator -(ComplexNumber x, ComplexNumber y)
    {
        ComplexNumber res;

        res.Real = x.Real - y.Real;
        res.Imag = x.Imag - y.Imag;

        return res;
    }

    public static ComplexNumber operator -(double x, ComplexNumber y)
    {
        ComplexNumber res;

        res.Real = x - y.Real;
        res.Imag = 0 - y.Imag;

        return res;
    }

    public static ComplexNumber operator -(ComplexNumber x, double y)
    {
        ComplexNumber res;

        res.Real = x.Real - y;
        res.Imag = x.Imag;

        return res;
    }

    /// <summary>
    /// Negation reuses the double-times-complex operator with -1.
    /// </summary>
    public static ComplexNumber operator -(ComplexNumber x)
    {
        return -1 * x;
    }

    public static ComplexNumber operator *(ComplexNumber x, ComplexNumber y)
    {
        ComplexNumber res;

        res.Real = x.Real * y.Real - x.Imag * y.Imag;
        res.Imag = x.Real * y.Imag + x.Imag * y.Real;

        return res;
    }

    public static ComplexNumber operator *(double x, ComplexNumber y)
    {
        ComplexNumber res;
        res.Real = x * y.Real;
        res.Imag = x * y.Imag;
        return res;
    }

    public static ComplexNumber operator *(ComplexNumber x, double y)
    {
        ComplexNumber res;
        res.Real = x.Real * y;
        res.Imag = x.Imag * y;
        return res;
    }

    /// <summary>
    /// Multiplies by the conjugate and divides both parts by |y|²: (1 + j1)/(1 - j1) gives (0 +
    /// j2)/2 = 0 + j1. A zero divisor makes denom 0, so the parts become NaN or ±∞ by IEEE rules
    /// and no exception is thrown.
    /// </summary>
    public static ComplexNumber operator /(ComplexNumber x, ComplexNumber y)
    {
        ComplexNumber res = x * ComplexMath.Conj(y);
        double denom = ComplexMath.Norm(y);

        res.Real = res.Real / denom;
        res.Imag = res.Imag / denom;

        return res;
    }

    public static ComplexNumber operator /(ComplexNumber x, double y)
    {
        ComplexNumber res;

        res.Real = x.Real / y;
        res.Imag = x.Imag / y;

        return res;
    }

    /// <summary>
    /// Both doubles are compared exactly, so values that differ only by rounding are unequal, and a
    /// NaN component makes a value unequal to itself.
    /// </summary>
    public static bool operator ==(ComplexNumber x, ComplexNumber y)
    {
        return x.Equals(y);
    }

    public static bool operator !=(ComplexNumber x, ComplexNumber y)
    {
        return !(x == y);
    }

    /// <summary>
    /// x is promoted to x + j0 first, so 1/(0 + j1) gives 0 - j1.
    /// </summary>
    public static ComplexNumber operator /(double x, ComplexNumber y)
    {
        ComplexNumber res = ComplexMath.GetNumber(x, 0) * ComplexMath.Conj(y);
        double denom = ComplexMath.Norm(y);

        res.Real = res.Real / denom;
        res.Imag = res.Imag / denom;

        return res;
    }

    public override string ToString()
    {
        return ToString("E6");
    }

    /// <summary>
    /// decpl is a numeric format string applied to both parts with the invariant culture; a
    /// negative Imag is printed as " - j " plus its absolute value, and the tokens are separated by
    /// single spaces.
    /// </summary>
    public string ToString(string decpl)
    {
        if (Imag >= 0)
        {
            return Real.ToString(decpl, System.Globalization.CultureInfo.InvariantCulture) + " + j " + Imag.ToString(decpl, System.Globalization.CultureInfo.InvariantCulture);
        }

        return Real.ToString(decpl, System.Globalization.CultureInfo.InvariantCulture) + " - j " + (0 - Imag).ToString(decpl, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Splits on single spaces and expects four tokens: real part, sign, the literal j (which is
    /// not checked), and imaginary magnitude. Any sign token other than "+" is read as minus, and
    /// fewer than four tokens throw IndexOutOfRangeException. Example: "1.5 - j 2" parses to 1.5 -
    /// j2.
    /// </summary>
    public static ComplexNumber Parse(string s)
    {
        string[] split;

        split = s.Split(' ');
        if (split[1] == "+")
        {
            return new ComplexNumber(double.Parse(split[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(split[3], System.Globalization.CultureInfo.InvariantCulture));
        }

        return new ComplexNumber(double.Parse(split[0], System.Globalization.CultureInfo.InvariantCulture), -double.Parse(split[3], System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Real is written before Imag, and Deserialize reads them back in the same order from the same
    /// precisions queue; changing either order makes stored bytes read into the wrong fields.
    /// </summary>
    public byte[] Serialize(Queue<Serializer.Precision> precisions)
    {
        List<byte> result = new();
        result.AddRange(Serializer.Serialize(this.Real, precisions));
        result.AddRange(Serializer.Serialize(this.Imag, precisions));
        return result.ToArray();
    }

    public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
    {
        this.Real = Serializer.Deserialize<double>(bytes, ref index, precisions);
        this.Imag = Serializer.Deserialize<double>(bytes, ref index, precisions);
    }

    public bool Equals(ComplexNumber other) => (Real == other.Real) && (Imag == other.Imag);
    public override bool Equals(object obj) => (obj is ComplexNumber other) && Equals(other);
    public override int GetHashCode() => (Real, Imag).GetHashCode();
}
