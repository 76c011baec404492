/*
 * Decodes six 32-bit configuration words into typed bit fields, and also supplies generic array
 * helpers, an old/new value event payload, and complex-number math with table interpolation. The
 * ADF4350 constructor requires exactly six words and passes word i to PopulateRegisters as
 * register i. PopulateRegisters masks and shifts each field out of the word and stores the
 * untouched word in Raw. The decoded set is then read through RegisterValues. ComplexMath builds
 * on the ComplexNumber value type and its arithmetic operators; its Interpolate overloads share
 * one scheme of clamping, linear and three-point quadratic fitting over ascending x tables.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Mirotix.Platform
{
    public class ADF4350
    {
        /// <summary>
        /// Filled once by the constructor and handed out by RegisterValues as the same instance, so
        /// edits made through that property land here. Raw is never recomputed from the decoded
        /// fields.
        /// </summary>
        private Registers m_registerValues;

        /// <summary>
        /// Two-bit code decoded from bits 3-4 (main output) and bits 6-7 (auxiliary output) of
        /// register 4. All four codes have a named member.
        /// </summary>
        public enum OutputPower
        {
            neg_4 = 0b00,
            neg_1 = 0b01,
            pos_2 = 0b10,
            pos_5 = 0b11
        }

        public enum PDPolarity
        {
            pd_negative = 0,
            pd_positive = 1
        }

        public enum Prescaler
        {
            prescaler_4_5 = 0,
            prescaler_8_9 = 1
        }

        /// <summary>
        /// Four-bit code from bits 9-12 of register 2. All sixteen codes are named, so every
        /// decoded value maps to a member.
        /// </summary>
        public enum CpCurrent
        {
            cp_0_31_mA = 0b0000,
            cp_0_63_mA = 0b0001,
            cp_0_94_mA = 0b0010,
            cp_1_25_mA = 0b0011,
            cp_1_56_mA = 0b0100,
            cp_1_88_mA = 0b0101,
            cp_2_19_mA = 0b0110,
            cp_2_50_mA = 0b0111,
            cp_2_81_mA = 0b1000,
            cp_3_13_mA = 0b1001,
            cp_3_44_mA = 0b1010,
            cp_3_75_mA = 0b1011,
            cp_4_06_mA = 0b1100,
            cp_4_38_mA = 0b1101,
            cp_4_69_mA = 0b1110,
            cp_5_00_mA = 0b1111,
        }

        public enum LDP
        {
            ldp_10ns = 0,
            ldp_6ns = 1
        }

        public enum LDF
        {
            ldf_frac_n = 0,
            ldf_int_n = 1
        }

        /// <summary>
        /// Three-bit field from bits 26-28 of register 2. Code 7 has no member, so decoding it
        /// gives an unnamed enum value rather than an error.
        /// </summary>
        public enum MuxOut
        {
            mux_three_state = 0,
            mux_digital_vdd = 1,
            mux_digital_gnd = 2,
            mux_r_divider = 3,
            mux_n_divider = 4,
            mux_analog_lock_det = 5,
            mux_digital_lock_det = 6,
        }

        /// <summary>
        /// Two-bit field from bits 29-30 of register 2. Only codes 0 and 3 are named; 1 and 2
        /// decode to unnamed values.
        /// </summary>
        public enum NoiseMode
        {
            low_noise = 0,
            low_spur = 3,
        }

        /// <summary>
        /// Two-bit field from bits 15-16 of register 3. Code 3 has no member.
        /// </summary>
        public enum ClkDivMode
        {
            cdm_off = 0,
            cdm_fast_lock = 1,
            cdm_resync = 2,
        }

        /// <summary>
        /// Three-bit field from bits 20-22 of register 4. Codes 5 to 7 decode to unnamed values.
        /// </summary>
        public enum DividerSelect
        {
            divSel_1 = 0,
            divSel_2 = 1,
            divSel_4 = 2,
            divSel_8 = 3,
            divSel_16 = 4,
        }

        public enum OutputSelect
        {
            out_divided = 0,
            out_fundamental = 1
        }

        public enum VcoPowerDown
        {
            vco_powered_up = 0,
            vco_powered_down = 1
        }

        /// <summary>
        /// Two-bit field from bits 22-23 of register 5. All four codes are named.
        /// </summary>
        public enum LDPinMode
        {
            ld_low = 0b00,
            ld_digital = 0b01,
            ld_low2 = 0b10,
            ld_high = 0b11,
        }

        /// <summary>
        /// Base for the six decoded registers. It holds the whole word, and each subclass adds the
        /// fields that PopulateRegisters extracts from that word.
        /// </summary>
        public abstract class Register
        {
            public uint Raw { get; set; }

            /// <summary>
            /// Gives exactly 32 binary digits for any word. For example, Raw = 5 gives 29 zeros
            /// followed by "101". The cast to long keeps words with bit 31 set non-negative, so the
            /// output never exceeds 32 digits.
            /// </summary>
            public override string ToString()
            {
                return PadWithZeros(32, Convert.ToString((long)this.Raw, 2));
            }

            /// <summary>
            /// Zero-pads to eight hex digits, and Convert emits lowercase letters. For example, Raw
            /// = 0x1A gives "0x0000001a".
            /// </summary>
            public string ToHex()
            {
                return "0x" + PadWithZeros(8, Convert.ToString((long)this.Raw, 16));
            }
        }

        /// <summary>
        /// Field layout: control in bits 0-2, fractional in bits 3-14, integer in bits 15-30 and
        /// reserved in bit 31.
        /// </summary>
        public class Register0 : Register
        {
            public byte control;
            public uint integer;
            public uint fractional;
            public uint reserved;
        }

        /// <summary>
        /// Field layout: control in bits 0-2, modulus in bits 3-14, phase in bits 15-26, prescaler
        /// in bit 27 and reserved in bits 28-31.
        /// </summary>
        public class Register1 : Register
        {
            public byte control;
            public ushort modulus;
            public ushort phase;
            public Prescaler prescaler;
            public byte reserved;
        }

        public class Register2 : Register
        {
            public byte control;
            public bool counterReset;
            public bool cpThreeState;
            public bool powerDown;
            public PDPolarity pdPolarity;
            public LDP ldp;
            public LDF ldf;
            public CpCurrent cpCurrent;
            public bool doubleBuff;
            public ushort rDivider;
            public bool refDivBy2;
            public bool refDoubler;
            public MuxOut muxOut;
            public NoiseMode noiseMode;
            public byte reserved;
        }

        public class Register3 : Register
        {
            public byte control;
            public ushort clkDiv;
            public ClkDivMode clkDivMode;
            public byte reserved0;
            public bool cycleSlipReduction;
            public ushort reserved1;
        }

        public class Register4 : Register
        {
            public byte control;
            public OutputPower outPower;
            public bool outEnable;
            public OutputPower auxOutPower;
            public bool auxOutEnable;
            public OutputSelect auxOutSelect;
            public bool mute;
            public VcoPowerDown vcoPowerDown;
            public byte bandSelClkDiv;
            public DividerSelect divSel;
            public OutputSelect fbOutSelect;
            public byte reserved;
        }

        public class Register5 : Register
        {
            public byte control;
            public uint reserved0;
            public LDPinMode ldPinMode;
            public byte reserved1;
        }

        /// <summary>
        /// One instance of each register type, created up front so PopulateRegisters can assign
        /// fields without null checks.
        /// </summary>
        public class Registers
        {
            public Register0 Reg0 = new Register0();
            public Register1 Reg1 = new Register1();
            public Register2 Reg2 = new Register2();
            public Register3 Reg3 = new Register3();
            public Register4 Reg4 = new Register4();
            public Register5 Reg5 = new Register5();
        }

        /// <summary>
        /// Throws InvalidOperationException unless exactly six words are supplied. Word i is
        /// decoded as register i, so the array order decides which layout is applied to each word.
        /// </summary>
        public ADF4350(uint[] registerValues)
        {
            m_registerValues = new Registers();
            if (registerValues.Length != 6)
            {
                throw new InvalidOperationException();
            }

            // The byte counter doubles as the register number handed to PopulateRegisters, and it
            // never goes past 5 here.
            for (byte i = 0; i < registerValues.Length; i++)
            {
                PopulateRegisters(i, registerValues[i]);
            }
        }

        /// <summary>
        /// Left-pads with '0' up to length. A string already at or beyond length comes back
        /// unchanged, because the loop count is then zero or negative.
        /// </summary>
        private static string PadWithZeros(int length, string binaryString)
        {
            string str = "";
            for (int i = 0; i < (length - binaryString.Length); i++)
            {
                str += "0";
            }

            str += binaryString;

            return str;
        }

        /// <summary>
        /// Selects the bit layout by register number. For each field it ANDs the word with a mask
        /// over that field's bits and shifts right by the field's lowest bit. Raw is stored after
        /// the fields in every case.
        /// </summary>
        private void PopulateRegisters(byte reg, uint val)
        {
            // A register number outside 0-5 matches no case and leaves every register untouched.
            switch (reg)
            {
                case 0:
                    m_registerValues.Reg0.control = (byte)(val & 0b111);                                         // 2, 1, 0
                    m_registerValues.Reg0.fractional = (ushort)((val & 0b111111111111000) >> 3);                   // 14 -> 3

                    // Worked example: val = (100 << 15) | (5 << 3) = 3276840 decodes to control 0,
                    // fractional 5 and integer 100.
                    m_registerValues.Reg0.integer = (ushort)((val & 0b1111111111111111000000000000000) >> 15);   // 31 -> 15
                    // The ulong mask covers bit 31 and above, but val has only 32 bits, so the
                    // result is just bit 31: 0 or 1.
                    m_registerValues.Reg0.reserved = (ushort)((val & 0b1111111111111111111111111111111110000000000000000000000000000000ul) >> 31);    // 2^16 - 1 -> 31
                    m_registerValues.Reg0.Raw = val;
                    break;
                case 1:
                    m_registerValues.Reg1.control = (byte)(val & 0b111);                                         // 2, 1, 0
                    m_registerValues.Reg1.modulus = (ushort)((val & 0b111111111111000) >> 3);                      // 14 -> 3
                    m_registerValues.Reg1.phase = (ushort)((val & 0b111111111111000000000000000) >> 15);          // 26 -> 15
                    // Single bit 27. A 1 selects prescaler_8_9.
                    m_registerValues.Reg1.prescaler = (Prescaler)((val & 0b1000000000000000000000000000) >> 27);     // 27
                    // Keeps bits 28-31, giving 0 to 15.
                    m_registerValues.Reg1.reserved = (byte)((val & 0b1111111111111111111111111111111111110000000000000000000000000000ul) >> 28); //2^5 - 1 -> 28
                    m_registerValues.Reg1.Raw = val;
                    break;
                case 2:
                    m_registerValues.Reg2.control = (byte)(val & 0b111);                                         // 2, 1, 0
                    // Each single-bit flag becomes true when its bit is set, regardless of the
                    // other bits.
                    m_registerValues.Reg2.counterReset = ((val & 0b1000) >> 3) == 0 ? false : true;             // 3
                    m_registerValues.Reg2.cpThreeState = ((val & 0b10000) >> 4) == 0 ? false : true;            // 4
                    m_registerValues.Reg2.powerDown = ((val & 0b100000) >> 5) == 0 ? false : true;              // 5
                    m_registerValues.Reg2.pdPolarity = (PDPolarity)((val & 0b1000000) >> 6);                     // 6
                    m_registerValues.Reg2.ldp = (LDP)((val & 0b10000000) >> 7);                                  // 7
                    m_registerValues.Reg2.ldf = (LDF)((val & 0b100000000) >> 8);                                 // 8
                    // Example: bits 9-12 holding 0b0111 give cp_2_50_mA.
                    m_registerValues.Reg2.cpCurrent = (CpCurrent)((val & 0b1111000000000) >> 9);                 // 12 -> 9
                    m_registerValues.Reg2.doubleBuff = ((val & 0b10000000000000) >> 13) == 0 ? false : true;    // 13
                    // Ten bits (14-23), so rDivider ranges from 0 to 1023.
                    m_registerValues.Reg2.rDivider = (ushort)((val & 0b111111111100000000000000) >> 14);      // 23 -> 14
                    m_registerValues.Reg2.refDivBy2 = ((val & 0b1000000000000000000000000) >> 24) == 0 ? false : true;   // 24
                    m_registerValues.Reg2.refDoubler = ((val & 0b10000000000000000000000000) >> 25) == 0 ? false : true; // 25
                    m_registerValues.Reg2.muxOut = (MuxOut)((val & 0b11100000000000000000000000000) >> 26);       // 28 -> 26
                    // Bits 29-30. A stored 3 gives low_spur, and 0 gives low_noise.
                    m_registerValues.Reg2.noiseMode = (NoiseMode)((val & 0b1100000000000000000000000000000) >> 29);      // 30 -> 29
                    // Only bit 31 survives the wide mask, so reserved is 0 or 1.
                    m_registerValues.Reg2.reserved = (byte)((val & 0b1111111111111111111111111111111110000000000000000000000000000000ul) >> 31); // 2^1 - 1 -> 31
                    m_registerValues.Reg2.Raw = val;
                    break;
                case 3:
                    m_registerValues.Reg3.control = (byte)(val & 0b111);                                         // 2, 1, 0
                    m_registerValues.Reg3.clkDiv = (ushort)((val & 0b111111111111000) >> 3);                       // 14 -> 3
                    // Bits 15-16 shifted down to 0-3.
                    m_registerValues.Reg3.clkDivMode = (ClkDivMode)((val & 0b11000000000000000) >> 15);         // 16 -> 15
                    m_registerValues.Reg3.reserved0 = (byte)((val & 0b100000000000000000) >> 17);                 // 2^1 - 1 -> 17
                    m_registerValues.Reg3.cycleSlipReduction = ((val & 0b1000000000000000000) >> 18) == 0 ? false : true;       // 18
                    // Keeps bits 19-31, a 13-bit value from 0 to 8191 that fits in the ushort.
                    m_registerValues.Reg3.reserved1 = (ushort)((val & 0b1111111111111111111111110000000000000000000ul) >> 19); // 2^13 - 1 -> 31
                    m_registerValues.Reg3.Raw = val;
                    break;
                case 4:
                    m_registerValues.Reg4.control = (byte)(val & 0b111);                                         // 2, 1, 0
                    // Bits 3-4 select the main output level, and bit 5 below enables that output.
                    m_registerValues.Reg4.outPower = (OutputPower)((val & 0b11000) >> 3);                        // 4 -> 3
                    m_registerValues.Reg4.outEnable = ((val & 0b100000) >> 5) == 0 ? false : true;               // 5
                    m_registerValues.Reg4.auxOutPower = (OutputPower)((val & 0b11000000) >> 6);                  // 7 -> 6
                    m_registerValues.Reg4.auxOutEnable = ((val & 0b100000000) >> 8) == 0 ? false : true;               // 8
                    m_registerValues.Reg4.auxOutSelect = (OutputSelect)((val & 0b1000000000) >> 9);              // 9
                    m_registerValues.Reg4.mute = ((val & 0b10000000000) >> 10) == 0 ? false : true;              // 10
                    m_registerValues.Reg4.vcoPowerDown = (VcoPowerDown)((val & 0b100000000000) >> 11);           // 11
                    // Eight bits (12-19), so bandSelClkDiv ranges from 0 to 255.
                    m_registerValues.Reg4.bandSelClkDiv = (byte)((val & 0b11111111000000000000) >> 12);           // 19 -> 12
                    // Bits 20-22 select the divider code. For example, 0b011 gives divSel_8.
                    m_registerValues.Reg4.divSel = (DividerSelect)((val & 0b11100000000000000000000) >> 20);    // 22 -> 20
                    m_registerValues.Reg4.fbOutSelect = (OutputSelect)((val & 0b100000000000000000000000) >> 23);        // 23
                    // Only bits 24-31 of the 32-bit word survive, which fits the byte field.
                    m_registerValues.Reg4.reserved = (byte)((val & 0b1111111111111111111111111111111111111111000000000000000000000000ul) >> 24); // 2^8 - 1 -> 31
                    m_registerValues.Reg4.Raw = val;
                    break;
                case 5:
                    m_registerValues.Reg5.control = (byte)(val & 0b111);                                         // 2, 1, 0
                    // Bits 3-21 (19 bits), kept as uint because the value can exceed 65535.
                    m_registerValues.Reg5.reserved0 = (val & 0b1111111111111111111000) >> 3;                  // 2^21 - 1 -> 22
                    m_registerValues.Reg5.ldPinMode = (LDPinMode)((val & 0b110000000000000000000000) >> 22);    // 23 -> 22
                    // Bits 24-31 of the word, from 0 to 255.
                    m_registerValues.Reg5.reserved1 = (byte)((val & 0b1111111111111111111111111111111111111111000000000000000000000000ul) >> 24); // 2^8 - 1 -> 31
                    m_registerValues.Reg5.Raw = val;
                    break;
            }
        }

        /// <summary>
        /// Returns the live decoded set, not a copy.
        /// </summary>
        public Registers RegisterValues { get { return this.m_registerValues; } }


    }

    /// <summary>
    /// Static helpers that turn arrays or collections of T into new typed, string or object arrays.
    /// The source is never modified.
    /// </summary>
    public static class ArrayUtil<T>
    {
        /// <summary>
        /// Every slot receives the same initialValue. For a reference type T, that means every slot
        /// points to one shared object.
        /// </summary>
        public static T[] Create(int size, T initialValue)
        {
            T[] array = (T[])Array.CreateInstance(typeof(T), size);
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = initialValue;
            }

            return array;
        }

        /// <summary>
        /// Copies the collection's elements into a new array in enumeration order, by way of a
        /// temporary List.
        /// </summary>
        public static T[] Create(ICollection<T> source)
        {
            List<T> arr = new List<T>(source);
            return arr.ToArray();
        }

        /// <summary>
        /// Calls ToString on each element. A null element in a reference-type array throws
        /// NullReferenceException.
        /// </summary>
        public static string[] ToStringArray(T[] source)
        {
            string[] returnVal = new string[source.Length];
            for (int i = 0; i < returnVal.Length; i++)
            {
                returnVal[i] = source[i].ToString();
            }

            return returnVal;
        }

        /// <summary>
        /// Copies the collection to an array first, then converts it element by element.
        /// </summary>
        public static string[] ToStringArray(ICollection<T> source)
        {
            return ToStringArray(Create(source));
        }

        /// <summary>
        /// Value-type elements are boxed as they are stored into the object array.
        /// </summary>
        public static object[] ToObjectArray(T[] source)
        {
            object[] returnVal = new object[source.Length];
            for (int i = 0; i < returnVal.Length; i++)
            {
                returnVal[i] = source[i];
            }

            return returnVal;
        }

        public static object[] ToObjectArray(ICollection<T> source)
        {
            return ToObjectArray(Create(source));
        }
    }

    /// <summary>
    /// Carries the value before and after a change. Both properties can only be set through the
    /// constructor.
    /// </summary>
    public class ChangeEventArgs<TValue> : EventArgs
    {
        public ChangeEventArgs(TValue from, TValue to)
        {
            this.From = from;
            this.To = to;
        }

        public TValue From { get; private set; }
        public TValue To { get; private set; }
    }

    /// <summary>
    /// Complex helpers built on ComplexNumber, whose fields are assigned directly and whose +, -, *
    /// and / operators are used with both complex and double operands.
    /// </summary>
    public static class ComplexMath
    {
        /// <summary>
        /// ComplexNumber is a struct, so fields can be assigned on an unassigned local before it is
        /// returned.
        /// </summary>
        public static ComplexNumber GetNumber(double real, double imag)
        {
            ComplexNumber res;
            res.Real = real;
            res.Imag = imag;

            return res;
        }

        /// <summary>
        /// Euclidean length. For example, (3, 4) gives 5.
        /// </summary>
        public static double Mag(ComplexNumber x)
        {
            return Math.Sqrt(x.Real * x.Real + x.Imag * x.Imag);
        }

        /// <summary>
        /// Squared magnitude with no square root. For example, (3, 4) gives 25.
        /// </summary>
        public static double Norm(ComplexNumber x)
        {
            return (x.Real * x.Real + x.Imag * x.Imag);
        }

        public static ComplexNumber Conj(ComplexNumber x)
        {
            ComplexNumber res;
            res.Real = x.Real;
            res.Imag = -x.Imag;

            return res;
        }

        /// <summary>
        /// Atan2 returns an angle in (-π, π]. For example, (0, 1) gives π/2 and (-1, 0) gives π.
        /// </summary>
        public static double Phase(ComplexNumber x)
        {
            return Math.Atan2(x.Imag, x.Real);
        }

        /// <summary>
        /// Unsigned angle between two vectors, in the range 0 to π, taken from the dot product over
        /// the product of magnitudes. Both (1,0) against (0,1) and (1,0) against (0,-1) give π/2. A
        /// zero-magnitude input makes the ratio 0/0, so the result is NaN.
        /// </summary>
        public static double PhaseDiff(ComplexNumber x, ComplexNumber y)
        {
            return Math.Acos((x.Real * y.Real + x.Imag * y.Imag) / (ComplexMath.Mag(x) * ComplexMath.Mag(y)));
        }

        /// <summary>
        /// Direct inverse DFT with optional zero padding. The input is extended to size points, and
        /// the output is rho[l] = (1/size) Σ data[k]·e^{+j2πkl/size}. The cost is size² terms.
        /// </summary>
        public static ComplexNumber[] IDFT(ComplexNumber[] rhovect, double zeropad)
        {
            // The product is truncated to an int. With 4 samples and zeropad 2.0, size is 8. A
            // zeropad below 1 shortens the transform, and only the first size samples are used.
            int size = (int)(rhovect.Length * zeropad);
            ComplexNumber[] rho = new ComplexNumber[size];
            ComplexNumber[] data = new ComplexNumber[size];
            // Copies the input into the front of data and zero-fills the rest. With 4 samples and
            // size 8, slots 4-7 become 0.
            for (int i = 0; i < size; i++)
            {
                if (i > rhovect.Length - 1)
                {
                    data[i] = ComplexMath.GetNumber(0, 0);
                }
                else
                {
                    data[i] = rhovect[i];
                }
            }

            for (int l = 0; l < size; l++)
            {
                rho[l] = ComplexMath.GetNumber(0, 0);
                for (int k = 0; k < size; k++)
                {
                    // Adds data[k] times cos + j·sin of 2πkl/size, which is e^{+jθ}, the
                    // inverse-transform kernel.
                    rho[l] += data[k] * (Math.Cos((2 * Math.PI * k * l) / (size)) + ComplexMath.GetNumber(0, 1) * Math.Sin((2 * Math.PI * k * l) / (size)));
                }
                // The 1/size scaling means a lone data[0] = 1 with size 8 gives every rho[l] =
                // 0.125.
                rho[l] = rho[l] / (double)size;
            }

            return rho;
        }

        /// <summary>
        /// Polar form: |x|^n · e^{j·n·phase}. Using the principal phase from Atan2, x = j with n =
        /// 2 gives cos π + j sin π, which is about -1.
        /// </summary>
        public static ComplexNumber Pow(ComplexNumber x, double n)
        {
            ComplexNumber result;
            double re = ComplexMath.Mag(x);
            double im = ComplexMath.Phase(x);
            result.Real = Math.Pow(re, n) * Math.Cos(n * im);
            result.Imag = Math.Pow(re, n) * Math.Sin(n * im);
            return result;
        }

        /// <summary>
        /// Unit complex number at angle theta_rad. For example, π/2 gives approximately (0, 1).
        /// </summary>
        public static ComplexNumber ExpJ(double theta_rad)
        {
            return GetNumber(Math.Cos(theta_rad), Math.Sin(theta_rad));
        }

        /// <summary>
        /// Natural-log form of inverse hyperbolic cosine. Inputs below 1 throw ArgumentException,
        /// and x = 1 gives 0.
        /// </summary>
        public static double ArcCosh(double x)
        {
            if (x < 1)
            {
                throw new ArgumentException("ArcCosh argument must be greater than or equal to one.", "x");
            }
            return Math.Log(x + Math.Sqrt(x * x - 1));
        }

        /// <summary>
        /// Uses sin(a + jb) = sin a·cosh b + j·cos a·sinh b.
        /// </summary>
        public static ComplexNumber Sin(ComplexNumber x)
        {
            double I1 = x.Real;
            double I2 = x.Imag;
            ComplexNumber result;
            result.Real = Math.Sin(I1) * Math.Cosh(I2);
            result.Imag = Math.Cos(I1) * Math.Sinh(I2);
            return result;
        }

        /// <summary>
        /// Uses cos(a + jb) = cos a·cosh b − j·sin a·sinh b.
        /// </summary>
        public static ComplexNumber Cos(ComplexNumber x)
        {
            double I1 = x.Real;
            double I2 = x.Imag;
            ComplexNumber result;
            result.Real = Math.Cos(I1) * Math.Cosh(I2);
            result.Imag = -Math.Sin(I1) * Math.Sinh(I2);
            return result;
        }

        public static ComplexNumber ArcSin(ComplexNumber x)
        {
            double t1, t2;
            double I1 = x.Real;
            double I2 = x.Imag;
            ComplexNumber result;

            // t1 and t2 are half the difference and half the sum of |1 + z| and |1 − z|. For z =
            // 0.5, these are 1.5 and 0.5, so t1 = 0.5 and t2 = 1.
            t1 = (Math.Sqrt((1 + I1) * (1 + I1) + I2 * I2) - Math.Sqrt((1 - I1) * (1 - I1) + I2 * I2)) / 2;
            t2 = (Math.Sqrt((1 + I1) * (1 + I1) + I2 * I2) + Math.Sqrt((1 - I1) * (1 - I1) + I2 * I2)) / 2;

            result.Real = Math.Asin(t1);
            // The imaginary part is arccosh(t2) with the sign of the input's imaginary part, where
            // zero counts as positive. For z = 0.5, t2 = 1 gives 0, and the real part is asin(0.5)
            // = π/6.
            result.Imag = (I2 < 0 ? -1 : 1) * Math.Log(t2 + Math.Sqrt(t2 * t2 - 1));

            return result;
        }

        public static ComplexNumber ArcCos(ComplexNumber x)
        {
            double t1, t2;
            double I1 = x.Real;
            double I2 = x.Imag;
            ComplexNumber result;

            t1 = (Math.Sqrt((1 + I1) * (1 + I1) + I2 * I2) - Math.Sqrt((1 - I1) * (1 - I1) + I2 * I2)) / 2;
            t2 = (Math.Sqrt((1 + I1) * (1 + I1) + I2 * I2) + Math.Sqrt((1 - I1) * (1 - I1) + I2 * I2)) / 2;

            // Same t1 and t2 as ArcSin. For z = 0.5, the real part is acos(0.5) = π/3.
            result.Real = Math.Acos(t1);
            // The sign is opposite to ArcSin's: negative imaginary input gives a positive result,
            // and otherwise the result is negated.
            result.Imag = (I2 < 0 ? 1 : -1) * Math.Log(t2 + Math.Sqrt(t2 * t2 - 1));

            return result;
        }

        /// <summary>
        /// Looks up y at xpt from a table sorted by ascending x. Values outside the table are
        /// clamped to the end values. Two points use a straight line. Otherwise a quadratic is
        /// fitted through three neighbouring points, unless their spacing is too uneven. yv must
        /// have at least as many entries as xv, and an empty xv fails at xv[0].
        /// </summary>
        public static double Interpolate(double xpt, IList<double> xv, IList<double> yv)
        {
            int n;
            int intType = 2;
            double p;
            double[] xa = new double[3], ya = new double[3];
            double yfit;

            n = xv.Count;

            yfit = 0.0;

            // Clamping: any xpt at or before the first x returns the first y, so a single-point
            // table always gives yv[0].
            if (xpt <= xv[0])
            {
                yfit = yv[0];
            }

            else
            {
                if (xpt >= xv[n - 1])
                {
                    yfit = yv[n - 1];
                }

                else
                {
                    // With only two points, this is a straight line. For example, x {0, 2} and y
                    // {0, 4} at xpt = 1 give 2.
                    if (n == 2)
                    {
                        yfit = ((xpt - xv[0]) / (xv[1] - xv[0])) * (yv[1] - yv[0]) + yv[0];
                    }

                    else
                    {
                        // Finds the interval with xv[i] ≤ xpt < xv[i+1]. Only the matching
                        // interval assigns yfit.
                        for (int i = 0; i < n - 1; i++)
                        {
                            if (xpt >= xv[i] && xpt < xv[i + 1])
                            {
                                // The fit window normally starts at the interval's left point. For
                                // the last interval there is no i + 2, so it shifts back one
                                // point. With n = 4 and i = 2, points 1, 2 and 3 are used.
                                if (i < n - 2)
                                {
                                    xa[0] = xv[i];
                                    xa[1] = xv[i + 1];
                                    xa[2] = xv[i + 2];
                                    ya[0] = yv[i];
                                    ya[1] = yv[i + 1];
                                    ya[2] = yv[i + 2];
                                }

                                else
                                {
                                    xa[0] = xv[i - 1];
                                    xa[1] = xv[i];
                                    xa[2] = xv[i + 1];
                                    ya[0] = yv[i - 1];
                                    ya[1] = yv[i];
                                    ya[2] = yv[i + 1];
                                }

                                // Ratio of the right spacing to the left spacing in the window.
                                // Equal spacing gives 1, and x {0, 1, 10} gives 9.
                                double xratio = (xa[2] - xa[1]) / (xa[1] - xa[0]);

                                // A negative ratio means one spacing went downwards, so an
                                // unsorted window throws ArgumentException.
                                if (xratio < 0)
                                {
                                    throw new ArgumentException("X values must be sorted in ascencing order", "xv");
                                }
                                // Spacing more uneven than 5:1 falls back to linear interpolation
                                // on the matching interval only. With x {0, 1, 10}, the ratio 9
                                // takes this branch.
                                if (xratio < 0.2 || xratio > 5)
                                {
                                    yfit = ((xpt - xv[i]) / (xv[i + 1] - xv[i])) * (yv[i + 1] - yv[i]) + yv[i];
                                }
                                else
                                {
                                    // Three-point Lagrange sum: each ya[j] is weighted by the
                                    // product of (xpt − xa[m]) / (xa[j] − xa[m]) over m ≠ j. For x
                                    // {0, 1, 2}, y {0, 1, 4} and xpt = 0.5, the weights are 0.375,
                                    // 0.75 and −0.125, giving 0.25.
                                    for (int j = 0; j <= intType; j++)
                                    {
                                        p = 1.0;
                                        for (int k = 0; k < j; k++)
                                        {
                                            p = p * ((xpt - xa[k]) / (xa[j] - xa[k]));
                                        }
                                        for (int l = j + 1; l <= intType; l++)
                                        {
                                            p = p * ((xpt - xa[l]) / (xa[j] - xa[l]));
                                        }
                                        yfit = yfit + p * ya[j];
                                    }
                                }

                            }

                        }
                    }
                }
            }

            // When no interval matches, as with a NaN xpt and more than two points, the initial
            // 0.0 is returned.
            return yfit;
        }

        /// <summary>
        /// Same scheme as the double overload, but yv is untyped and each element is turned into a
        /// double by d at the moment it is used. d may therefore run several times on the same
        /// element, for example three times on yv[0] in the two-point branch.
        /// </summary>
        public static double Interpolate(double xpt, IList<double> xv, IList yv, Func<dynamic, double> d)
        {
            int n;
            int intType = 2;
            double p;
            double[] xa = new double[3], ya = new double[3];
            double yfit;

            n = xv.Count;

            yfit = 0.0;

            if (xpt <= xv[0])
            {
                yfit = d(yv[0]);
            }

            else
            {
                if (xpt >= xv[n - 1])
                {
                    yfit = d(yv[n - 1]);
                }

                else
                {
                    if (n == 2)
                    {
                        yfit = ((xpt - xv[0]) / (xv[1] - xv[0])) * (d(yv[1]) - d(yv[0])) + d(yv[0]);
                    }

                    else
                    {
                        for (int i = 0; i < n - 1; i++)
                        {
                            if (xpt >= xv[i] && xpt < xv[i + 1])
                            {
                                if (i < n - 2)
                                {
                                    xa[0] = xv[i];
                                    xa[1] = xv[i + 1];
                                    xa[2] = xv[i + 2];
                                    ya[0] = d(yv[i]);
                                    ya[1] = d(yv[i + 1]);
                                    ya[2] = d(yv[i + 2]);
                                }

                                else
                                {
                                    xa[0] = xv[i - 1];
                                    xa[1] = xv[i];
                                    xa[2] = xv[i + 1];
                                    ya[0] = d(yv[i - 1]);
                                    ya[1] = d(yv[i]);
                                    ya[2] = d(yv[i + 1]);
                                }

                                double xratio = (xa[2] - xa[1]) / (xa[1] - xa[0]);

                                if (xratio < 0)
                                {
                                    throw new ArgumentException("X values must be sorted in ascencing order", "xv");
                                }
                                else if (xratio < 0.2 || xratio > 5)
                                {
                                    // Linear fallback for uneven spacing. d is applied to both
                                    // interval ends again here instead of reusing ya.
                                    yfit = ((xpt - xv[i]) / (xv[i + 1] - xv[i])) * (d(yv[i + 1]) - d(yv[i])) + d(yv[i]);
                                }
                                else
                                {
                                    for (int j = 0; j <= intType; j++)
                                    {
                                        p = 1.0;
                                        for (int k = 0; k < j; k++)
                                        {
                                            p = p * ((xpt - xa[k]) / (xa[j] - xa[k]));
                                        }
                                        for (int l = j + 1; l <= intType; l++)
                                        {
                                            p = p * ((xpt - xa[l]) / (xa[j] - xa[l]));
                                        }
                                        yfit = yfit + p * ya[j];
                                    }
                                }

                            }

                        }
                    }
                }
            }

            return yfit;
        }

        /// <summary>
        /// Complex-valued version of the same clamping, linear and quadratic scheme. The x values
        /// and weights stay real.
        /// </summary>
        public static ComplexNumber Interpolate(double xpt, IList<double> xv, IList<ComplexNumber> yv)
        {
            int n;
            int intType = 2;
            double p;
            double[] xa = new double[3];
            ComplexNumber[] ya = new ComplexNumber[3];
            ComplexNumber yfit;

            n = xv.Count;

            yfit = GetNumber(0.0, 0.0);

            if (xpt <= xv[0])
            {
                yfit = yv[0];
            }

            else
            {
                if (xpt >= xv[n - 1])
                {
                    yfit = yv[n - 1];
                }

                else
                {
                    if (n == 2)
                    {
                        // Relies on ComplexNumber operators to scale the complex difference by a
                        // double and add the base value.
                        yfit = ((xpt - xv[0]) / (xv[1] - xv[0])) * (yv[1] - yv[0]) + yv[0];
                    }

                    else
                    {
                        for (int i = 0; i < n - 1; i++)
                        {
                            if (xpt >= xv[i] && xpt < xv[i + 1])
                            {
                                if (i < n - 2)
                                {
                                    xa[0] = xv[i];
                                    xa[1] = xv[i + 1];
                                    xa[2] = xv[i + 2];
                                    ya[0] = yv[i];
                                    ya[1] = yv[i + 1];
                                    ya[2] = yv[i + 2];
                                }

                                else
                                {
                                    xa[0] = xv[i - 1];
                                    xa[1] = xv[i];
                                    xa[2] = xv[i + 1];
                                    ya[0] = yv[i - 1];
                                    ya[1] = yv[i];
                                    ya[2] = yv[i + 1];
                                }

                                double xratio = (xa[2] - xa[1]) / (xa[1] - xa[0]);

                                if (xratio < 0)
                                {
                                    throw new ArgumentException("X values must be sorted in ascencing order", "xv");
                                }
                                if (xratio < 0.2 || xratio > 5)
                                {
                                    yfit = ((xpt - xv[i]) / (xv[i + 1] - xv[i])) * (yv[i + 1] - yv[i]) + yv[i];
                                }
                                else
                                {
                                    for (int j = 0; j <= intType; j++)
                                    {
                                        p = 1.0;
                                        for (int k = 0; k < j; k++)
                                        {
                                            p = p * ((xpt - xa[k]) / (xa[j] - xa[k]));
                                        }
                                        for (int l = j + 1; l <= intType; l++)
                                        {
                                            p = p * ((xpt - xa[l]) / (xa[j] - xa[l]));
                                        }

                                        // Each real Lagrange weight is wrapped as a complex number
                                        // with zero imaginary part, so the complex product scales
                                        // both parts of ya[j] equally.
                                        yfit = yfit + GetNumber(p, 0) * ya[j];
                                    }
                                }

                            }

                        }
                    }
                }
            }

            return yfit;
        }

        /// <summary>
        /// Evaluates the single-point complex overload at each x in turn, so the output list
        /// matches xpts in order and length.
        /// </summary>
        public static List<ComplexNumber> Interpolate(IList<double> xpts, IList<double> xv, IList<ComplexNumber> yv)
        {
            List<ComplexNumber> t = new List<ComplexNumber>();
            foreach (double c in xpts)
            {
                t.Add(Interpolate(c, xv, yv));
            }

            return t;
        }

        /// <summary>
        /// Complex result from untyped y values converted through cn. Unlike the other overloads, a
        /// single point always returns its one value.
        /// </summary>
        public static ComplexNumber Interpolate(double xpt, IList<double> xv, IList yv, Func<dynamic, ComplexNumber> cn)
        {
            int n;
            int intType = 2;
            double p;
            double[] xa = new double[3];
            ComplexNumber[] ya = new ComplexNumber[3];
            ComplexNumber yfit;

            n = xv.Count;

            yfit = GetNumber(0.0, 0.0);

            // With a single entry, cn(yv[0]) is returned before any comparison with xpt.
            if (n == 1)
            {
                yfit = cn(yv[0]);
            }
            else if (xpt < xv[0])
            {
                // The test is strict, so an xpt exactly equal to xv[0] falls through to the later
                // branches. Their linear or quadratic formulas evaluate to cn(yv[0]) at that node.
                yfit = cn(yv[0]);
            }
            else if (xpt >= xv[n - 1])
            {
                yfit = cn(yv[n - 1]);
            }
            else if (n == 2)
            {
                yfit = ((xpt - xv[0]) / (xv[1] - xv[0])) * (cn(yv[1]) - cn(yv[0])) + cn(yv[0]);
            }
            else
            {
                // Interval search as in the other overloads. cn converts the window's three
                // untyped values into complex numbers before fitting.
                for (int i = 0; i < n - 1; i++)
                {
                    if (xpt >= xv[i] && xpt < xv[i + 1])
                    {
                        if (i < n - 2)
                        {
                            xa[0] = xv[i];
                            xa[1] = xv[i + 1];
                            xa[2] = xv[i + 2];
                            ya[0] = cn(yv[i]);
                            ya[1] = cn(yv[i + 1]);
                            ya[2] = cn(yv[i + 2]);
                        }

                        else
                        {
                            xa[0] = xv[i - 1];
                            xa[1] = xv[i];
                            xa[2] = xv[i + 1];
                            ya[0] = cn(yv[i - 1]);
                            ya[1] = cn(yv[i]);
                            ya[2] = cn(yv[i + 1]);
                        }

                        // A negative ratio throws. A ratio outside 0.2 to 5 falls back to linear
                        // interpolation, with cn reapplied to both interval ends.
                        double xratio = (xa[2] - xa[1]) / (xa[1] - xa[0]);

                        if (xratio < 0)
                        {
                            throw new ArgumentException("X values must be sorted in ascencing order", "xv");
                        }
                        else if (xratio < 0.2 || xratio > 5)
                        {
                            yfit = ((xpt - xv[i]) / (xv[i + 1] - xv[i])) * (cn(yv[i + 1]) - cn(yv[i])) + cn(yv[i]);
                        }
                        else
                        {
                            for (int j = 0; j <= intType; j++)
                            {
                                p = 1.0;
                                for (int k = 0; k < j; k++)
                                {
                                    p = p * ((xpt - xa[k]) / (xa[j] - xa[k]));
                                }
                                for (int l = j + 1; l <= intType; l++)
                                {
                                    p = p * ((xpt - xa[l]) / (xa[j] - xa[l]));
                                }

                                // Accumulates the complex quadratic fit, with each real weight
                                // wrapped by GetNumber(p, 0).
                                yfit = yfit + GetNumber(p, 0) * ya[j];
                            }
                        }

                    }
                }
            }

            return yfit;
        }
    }
}
