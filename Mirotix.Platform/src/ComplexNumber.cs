/*
 * Mutable complex value type with public Real and Imag parts, arithmetic operators that mix
 * complex and double operands, exact value equality, a text form that Parse reads back, and binary
 * serialization through the Serializer. Division relies on ComplexMath for the conjugate and the
 * norm of the divisor. The text format and the serialized field order each have a writer and a
 * reader, and each pair must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Serializer = Gardezo.Platform.Serializer;

namespace Mirotix.Platform {
    [Gardezo.Platform.Preserve(AllMembers = true)]
    public struct ComplexNumber : Serializer.ISerializable, IEquatable<ComplexNumber> {
        /// <summary>
        /// Public mutable fields: the division operators and Deserialize assign them in place, and
        /// every copy of the struct changes independently.
        /// </summary>
        public double Real, Imag;

        public ComplexNumber(double real, double imag) {
            Real = real;
            Imag = imag;
        }

        public static ComplexNumber operator +(ComplexNumber x, ComplexNumber y) {
            return new ComplexNumber(x.Real + y.Real, x.Imag + y.Imag);
        }
        public static ComplexNumber operator +(double x, ComplexNumber y) {
            return new ComplexNumber(x + y.Real, y.Imag);
        }
        public static ComplexNumber operator +(ComplexNumber x, double y) {
            return new ComplexNumber(x.Real + y, x.Imag);
        }

        public static ComplexNumber operator -(ComplexNumber x, ComplexNumber y) {
            return new ComplexNumber(x.Real - y.Real, x.Imag - y.Imag);
        }
        public static ComplexNumber operator -(double x, ComplexNumber y) {
            return new ComplexNumber(x - y.Real, -y.Imag);
        }
        public static ComplexNumber operator -(ComplexNumber x, double y) {
            return new ComplexNumber(x.Real - y, x.Imag);
        }
        public static ComplexNumber operator -(ComplexNumber x) {
            return -1.0 * x;
        }

        public static ComplexNumber operator *(ComplexNumber x, ComplexNumber y) {
            return new ComplexNumber(x.Real * y.Real - x.Imag * y.Imag, x.Real * y.Imag + x.Imag * y.Real);
        }
        public static ComplexNumber operator *(double x, ComplexNumber y) {
            return new ComplexNumber(x * y.Real, x * y.Imag);
        }
        public static ComplexNumber operator *(ComplexNumber x, double y) {
            return new ComplexNumber(x.Real * y, x.Imag * y);
        }

        /// <summary>
        /// Multiplies x by the conjugate from ComplexMath.Conj, then divides both parts of that
        /// product, a local copy, by ComplexMath.Norm(y); x itself is left unchanged.
        /// </summary>
        public static ComplexNumber operator /(ComplexNumber x, ComplexNumber y) {
            ComplexNumber z = x * ComplexMath.Conj(y);
            double norm = ComplexMath.Norm(y);
            z.Real /= norm;
            z.Imag /= norm;
            return z;
        }
        /// <summary>
        /// Divides each part by the real divisor; under double rules a zero divisor gives
        /// infinities or NaN rather than an exception.
        /// </summary>
        public static ComplexNumber operator /(ComplexNumber x, double y) {
            return new ComplexNumber(x.Real / y, x.Imag / y);
        }

        public static bool operator ==(ComplexNumber x, ComplexNumber y) {
            return x.Equals(y);
        }
        public static bool operator !=(ComplexNumber x, ComplexNumber y) {
            return !(x == y);
        }

        /// <summary>
        /// Same steps as complex division, with the real x first built into a complex value by
        /// ComplexMath.GetNumber(x, 0).
        /// </summary>
        public static ComplexNumber operator /(double x, ComplexNumber y) {
            ComplexNumber z = ComplexMath.GetNumber(x, 0) * ComplexMath.Conj(y);
            double norm = ComplexMath.Norm(y);
            z.Real /= norm;
            z.Imag /= norm;
            return z;
        }

        /// <summary>
        /// Scientific notation with six decimals: Real 1.5 and Imag -2 print as 1.500000E+000 - j
        /// 2.000000E+000.
        /// </summary>
        public override string ToString() {
            return ToString("E6");
        }

        /// <summary>
        /// The sign of Imag becomes the separator and its magnitude follows j, in invariant
        /// culture, so the four space-separated tokens match what Parse expects; a zero imaginary
        /// part prints with +.
        /// </summary>
        public string ToString(string decpl) {
            if (Imag >= 0)
                return Real.ToString(decpl, CultureInfo.InvariantCulture) + " + j " + Imag.ToString(decpl, CultureInfo.InvariantCulture);
            else
                return Real.ToString(decpl, CultureInfo.InvariantCulture) + " - j " + (-Imag).ToString(decpl, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the four space-separated tokens that ToString writes: real part, sign, j,
        /// magnitude. Token 2 is not checked, any sign token other than + negates, and text with
        /// fewer tokens throws IndexOutOfRangeException.
        /// </summary>
        public static ComplexNumber Parse(string s) {
            var parts = s.Split(' ');
            if (parts[1] == "+")
                return new ComplexNumber(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[3], CultureInfo.InvariantCulture));
            else
                return new ComplexNumber(double.Parse(parts[0], CultureInfo.InvariantCulture), -double.Parse(parts[3], CultureInfo.InvariantCulture));
        }


        #region ISerializable Members

        /// <summary>
        /// Writes Real, then Imag, passing the same precisions queue to both calls; Deserialize
        /// reads in that same order, so the two must stay matched.
        /// </summary>
        public byte[] Serialize(Queue<Serializer.Precision> precisions) {
            var s = new List<byte>();
            s.AddRange(Serializer.Serialize(Real, precisions));
            s.AddRange(Serializer.Serialize(Imag, precisions));
            return s.ToArray();
        }

        /// <summary>
        /// Fills this instance in place and advances index past both values, in the order Serialize
        /// wrote them.
        /// </summary>
        public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version) {
            Real = Serializer.Deserialize<double>(bytes, ref index, precisions, 0);
            Imag = Serializer.Deserialize<double>(bytes, ref index, precisions, 0);
        }
        
        #endregion

        #region IEquatable<ComplexNumber> Members

        /// <summary>
        /// Exact double comparison of both parts: 0.0 and -0.0 match, while a NaN part matches
        /// nothing, not even itself.
        /// </summary>
        public bool Equals(ComplexNumber other) {
            return Real == other.Real && Imag == other.Imag;
        }

        #endregion

        public override bool Equals(object obj) {
            return obj is ComplexNumber && Equals((ComplexNumber)obj);
        }

        /// <summary>
        /// Each part is truncated toward zero before the XOR, so 1.2 + j 3.9 and 1.9 + j 3.1 both
        /// hash to 1 ^ 3 = 2; equal values always hash alike.
        /// </summary>
        public override int GetHashCode() {
            return (int)Imag ^ (int)Real;
        }
    }
}
