/*
 * Splits six raw 32-bit ADF4350 register words into typed fields. The constructor checks that
 * exactly six words arrive. It then passes each word and its array position to PopulateRegisters.
 * That method masks and shifts bit ranges into the matching Register0 to Register5 object, all
 * held in one shared Registers instance, and also stores the untouched word in Raw. Decoding
 * happens only once, during construction. RegisterValues then exposes that same Registers
 * instance, so a change made through it is seen by every holder.
 */
using System;

namespace Gardezo.Platform
{
    /// <summary>
    /// Decodes the ADF4350 register values into their individual fields.
    /// </summary>
    public class Adf4350 : Adf435x
    {
        /// <summary>
        /// The constructor must receive exactly this many words, one for each register from 0 to 5.
        /// </summary>
        private const int REGISTER_COUNT = 6;

        /// <summary>
        /// Holds one key per decoded field. The last member is not a field; it takes the value 32,
        /// which is the number of keys before it.
        /// </summary>
        public enum RegisterKey
        {
            adf4350fractional,
            adf4350integer,
            adf4350modulus,
            adf4350phase,
            adf4350prescaler,
            adf4350counterReset,
            adf4350cpThreeState,
            adf4350powerDown,
            adf4350pdPolarity,
            adf4350ldp,
            adf4350ldf,
            adf4350cpCurrent,
            adf4350doubleBuff,
            adf4350rDivider,
            adf4350refDivBy2,
            adf4350refDoubler,
            adf4350muxOut,
            adf4350noiseMode,
            adf4350clkDiv,
            adf4350clkDivMode,
            adf4350cycleSlipReduction,
            adf4350outPower,
            adf4350outEnable,
            adf4350auxOutPower,
            adf4350auxOutEnable,
            adf4350auxOutSelect,
            adf4350mute,
            adf4350vcoPowerDown,
            adf4350bandSelClkDiv,
            adf4350divSel,
            adf4350fbOutSelect,
            adf4350ldPinMode,
            adf4350registerKeyCount
        };

        public enum PDPolarity
        {
            pd_negative,
            pd_positive
        };

        public enum LDP
        {
            ldp_10ns,
            ldp_6ns
        };

        public enum LDF
        {
            ldf_frac_n,
            ldf_int_n
        };

        /// <summary>
        /// Decoded from a three-bit field. Raw value 7 has no named member and is kept as a plain
        /// number in the enum.
        /// </summary>
        public enum MuxOut
        {
            mux_three_state,
            mux_digital_vdd,
            mux_digital_gnd,
            mux_r_divider,
            mux_n_divider,
            mux_analog_lock_det,
            mux_digital_lock_det
        };

        /// <summary>
        /// Decoded from a two-bit field. Raw values 1 and 2 have no named member, but the cast
        /// still stores them as their numbers.
        /// </summary>
        public enum NoiseMode
        {
            low_noise,
            low_spur = 3
        };

        /// <summary>
        /// The four raw bits map in order onto these sixteen members. For example, raw value 7
        /// gives cp_2_50_mA.
        /// </summary>
        public enum CpCurrent
        {
            cp_0_31_mA,
            cp_0_63_mA,
            cp_0_94_mA,
            cp_1_25_mA,
            cp_1_56_mA,
            cp_1_88_mA,
            cp_2_19_mA,
            cp_2_50_mA,
            cp_2_81_mA,
            cp_3_13_mA,
            cp_3_44_mA,
            cp_3_75_mA,
            cp_4_06_mA,
            cp_4_38_mA,
            cp_4_69_mA,
            cp_5_00_mA
        };

        /// <summary>
        /// Filled from two bits, so raw value 3 is kept as an unnamed number.
        /// </summary>
        public enum ClkDivMode
        {
            cdm_off,
            cdm_fast_lock,
            cdm_resync
        };

        public enum Prescaler
        {
            prescaler_4_5,
            prescaler_8_9
        };
        public enum VcoPowerDown
        {
            vco_powered_up,
            vco_powered_down
        };

        /// <summary>
        /// Each raw three-bit code is the power of two of the divide ratio, so code 3 means divide
        /// by 8. Code 7 has no member.
        /// </summary>
        public enum DividerSelect
        {
            divSel_1,
            divSel_2,
            divSel_4,
            divSel_8,
            divSel_16,
            divSel_32,
            divSel_64
        };

        public enum OutputSelect
        {
            out_divided,
            out_fundamental
        };

        public enum LDPinMode
        {
            ld_low,
            ld_digital,
            ld_low2,
            ld_high
        };

        /// <summary>
        /// Creates one decoded object per register up front, so PopulateRegisters can write fields
        /// without first checking for null.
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
        /// Holds the fields of register word 0. In every register word, control is the low three
        /// bits.
        /// </summary>
        public class Register0 : Register
        {
            public byte control;
            public uint fractional;
            public uint integer;
            public uint reserved;
        }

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
        /// Created in the constructor and written only by PopulateRegisters.
        /// </summary>
        private Registers m_registerValues;

        /// <summary>
        /// Decodes the given register values.
        /// </summary>
        /// <param name="registerValues">Register values.</param>
        public Adf4350(UInt32[] registerValues)
        {
            m_registerValues = new Adf4350.Registers();

            // A null array fails here when Length is read, before any decoding. Any length other
            // than six throws, so a partly decoded object is never handed back.
            if (registerValues.Length != REGISTER_COUNT)
            {
                throw new InvalidOperationException();
            }

            // Interpret register values.
            for (byte i = 0; i < registerValues.Length; i++)
            {
                // The array position, not the word's own control bits, chooses the register
                // layout. Control is stored but never compared with i.
                PopulateRegisters(i, registerValues[i]);
            }
        }

        /// <summary>
        /// Populates registers based on a register value.
        /// </summary>
        /// <param name="reg">Register index.</param>
        /// <param name="val">Register value.</param>
        private void PopulateRegisters(byte reg, UInt32 val)
        {
            // An index above 5 matches no case and is ignored. The constructor's length check
            // keeps the index between 0 and 5.
            switch (reg)
            {
                case 0x00:
                    // Each case masks a bit range and then shifts it down to bit 0. Example for
                    // register 0: the word 0x00640010 gives control 0, fractional (0x10 >> 3) = 2
                    // and integer (0x640000 >> 15) = 200.
                    m_registerValues.Reg0.control = (byte)(val & 0x0007);
                    m_registerValues.Reg0.fractional = (ushort)((val & 0x7FF8) >> 3);
                    m_registerValues.Reg0.integer = (ushort)((val & 0x7FFF8000) >> 15);
                    m_registerValues.Reg0.reserved = (ushort)((val & 0x80000000) >> 31);
                    // Raw keeps the whole word, so the exact input can be read back next to the
                    // decoded fields.
                    m_registerValues.Reg0.Raw = val;
                    break;

                case 1:
                    m_registerValues.Reg1.control = (byte)(val & 0x0007);
                    // Modulus and phase are both twelve-bit fields, at bits 3 to 14 and bits 15 to
                    // 26. Bit 27 selects the prescaler, and bits 28 to 31 are kept as reserved.
                    m_registerValues.Reg1.modulus = (ushort)((val & 0x7FF8) >> 3);
                    m_registerValues.Reg1.phase = (ushort)((val & 0x7FF8000) >> 15);
                    m_registerValues.Reg1.prescaler = (Prescaler)((val & 0x08000000) >> 27);
                    m_registerValues.Reg1.reserved = (byte)((val & 0xF0000000) >> 28);
                    m_registerValues.Reg1.Raw = val;
                    break;

                case 2:
                    m_registerValues.Reg2.control = (byte)(val & 0x0007);
                    // Each single-bit flag is true when the shifted value is nonzero, so a set bit
                    // gives true.
                    m_registerValues.Reg2.counterReset = (val & 0x0008) >> 3 != 0;
                    m_registerValues.Reg2.cpThreeState = (val & 0x0010) >> 4 != 0;
                    m_registerValues.Reg2.powerDown = (val & 0x0020) >> 5 != 0;

                    m_registerValues.Reg2.pdPolarity = (PDPolarity)((val & 0x0040) >> 6);
                    m_registerValues.Reg2.ldp = (LDP)((val & 0x0080) >> 7);
                    m_registerValues.Reg2.ldf = (LDF)((val & 0x0100) >> 8);
                    // Reads bits 9 to 12. For example, 0x0E00 shifts down to 7, which is
                    // cp_2_50_mA.
                    m_registerValues.Reg2.cpCurrent = (CpCurrent)((val & 0x1E00) >> 9);

                    m_registerValues.Reg2.doubleBuff = (val & 0x2000) >> 13 != 0;
                    // Bits 14 to 23 hold a ten-bit R divider with a range of 0 to 1023.
                    m_registerValues.Reg2.rDivider = (ushort)((val & 0xFFC000) >> 14);
                    m_registerValues.Reg2.refDivBy2 = (val & 0x1000000) >> 24 != 0;
                    m_registerValues.Reg2.refDoubler = (val & 0x2000000) >> 25 != 0;

                    // Bits 26 to 28 choose the MUXOUT source. Bits 29 and 30 then give the noise
                    // mode, and bit 31 is reserved.
                    m_registerValues.Reg2.muxOut = (MuxOut)((val & 0x1C000000) >> 26);
                    m_registerValues.Reg2.noiseMode = (NoiseMode)((val & 0x60000000) >> 29);
                    m_registerValues.Reg2.reserved = (byte)((val & 0x80000000) >> 31);
                    m_registerValues.Reg2.Raw = val;

                    break;

                case 3:
                    m_registerValues.Reg3.control = (byte)(val & 0x0007);
                    m_registerValues.Reg3.clkDiv = (ushort)((val & 0x7FF8) >> 3);

                    // Bits 15 and 16 select the clock divider mode. Bit 17 is reserved, and bit 18
                    // is the cycle slip reduction flag.
                    m_registerValues.Reg3.clkDivMode = (ClkDivMode)((val & 0x18000) >> 15);
                    m_registerValues.Reg3.reserved0 = (byte)((val & 0x20000) >> 17);
                    m_registerValues.Reg3.cycleSlipReduction = (val & 0x40000) >> 18 != 0;
                    m_registerValues.Reg3.reserved1 = (ushort)(((val & 0xFFFFFFFF) >> 19) >> 32);
                    m_registerValues.Reg3.Raw = val;

                    break;

                case 4:
                    m_registerValues.Reg4.control = (byte)(val & 0x0007);
                    // The main output power comes from bits 3 and 4. The auxiliary output power
                    // uses the same two-bit encoding at bits 6 and 7.
                    m_registerValues.Reg4.outPower = (OutputPower)((val & 0x0018) >> 3);
                    m_registerValues.Reg4.outEnable = (val & 0x0020) >> 5 != 0;

                    m_registerValues.Reg4.auxOutPower = (OutputPower)((val & 0x00C0) >> 6) ;
                    m_registerValues.Reg4.auxOutEnable = (val & 0x0100) >> 8 !=0 ;
                    m_registerValues.Reg4.auxOutSelect = (OutputSelect)((val & 0x0200) >> 9) ;
                    m_registerValues.Reg4.mute = (val & 0x0400) >> 10 != 0;

                    m_registerValues.Reg4.vcoPowerDown = (VcoPowerDown)((val & 0x0800) >> 11);
                    // Bits 12 to 19 hold an eight-bit band select clock divider. Bits 20 to 22
                    // then choose the divider; for example, 0x300000 shifts down to 3, which is
                    // divSel_8.
                    m_registerValues.Reg4.bandSelClkDiv = (byte)((val & 0xFF000) >> 12);
                    m_registerValues.Reg4.divSel = (DividerSelect)((val & 0x700000) >> 20) ;
                    m_registerValues.Reg4.fbOutSelect = (OutputSelect)((val & 0x800000) >> 23) ;
                    m_registerValues.Reg4.reserved = (byte)(((val & 0xFFFFFFFF) >> 24) >> 32);
                    m_registerValues.Reg4.Raw = val;

                    break;

                case 5 :
                    m_registerValues.Reg5.control = (byte)(val & 0x0007);
                    // Bits 3 to 21 are kept together as reserved0. Bits 22 and 23 give the lock
                    // detect pin mode.
                    m_registerValues.Reg5.reserved0 = (val & 0x3FFFF8) >> 3;
                    m_registerValues.Reg5.ldPinMode = (LDPinMode)((val & 0xC00000) >> 22);
                    m_registerValues.Reg5.reserved1 = (byte)(((val & 0xFFFFFFFF) >> 24) >> 32);
                    m_registerValues.Reg5.Raw = val;

                    break;
            }
        }

        /// <summary>
        /// Returns the instance filled by the constructor, not a copy. Any field a caller writes
        /// changes what later callers read.
        /// </summary>
        public Registers RegisterValues => m_registerValues;
    }
}
