/*
 * Decodes fourteen 32-bit register words into typed fields, with two possible bit layouts for
 * register 6. The constructor checks the word count and passes each word with its array index to
 * PopulateRegisters. PopulateRegisters splits the word by mask and shift into the matching
 * RegisterN object inside one Registers instance, then stores the untouched word in Raw. For every
 * register the masks together cover all 32 bits, so each bit lands in exactly one field. Decoding
 * happens only in the constructor; the fields are public, and editing them does not update Raw.
 */
using System;

namespace Gardezo.Platform
{
    public class Adf4356 : Adf435x
    {
        /// <summary>
        /// Selects which of the two register 6 bit layouts PopulateRegisters applies.
        /// </summary>
        private bool m_adf5356;

        /// <summary>
        /// Expected number of words; the array index of each word is taken as its register number,
        /// 0 through 13.
        /// </summary>
        private const int REGISTER_COUNT = 14;
        /// <summary>
        /// Created once and handed out by reference through RegisterValues, so every caller sees
        /// and shares the same register objects.
        /// </summary>
        private Registers m_registerValues;
        public Adf4356(uint[] registerValues, bool adf5356)
        {
            m_registerValues = new Registers();
            // Assigned before the decode loop because case 6 of PopulateRegisters reads this flag;
            // if it were set after the loop, register 6 would be decoded with the layout for
            // false, the bool default.
            m_adf5356 = adf5356;

            // Any length other than 14 is rejected before any word is decoded; a null array fails
            // earlier, on Length, with a NullReferenceException.
            if (registerValues.Length != REGISTER_COUNT)
            {
                throw new InvalidOperationException();
            }

            // A byte counter is enough because the length is fixed at 14; element i is decoded as
            // register i.
            for (byte i = 0; i < registerValues.Length; ++i)
            {
                PopulateRegisters(i, registerValues[i]);
            }
        }

        /// <summary>
        /// Each case masks one field's bit range, shifts it down to bit 0 and casts it to the
        /// field's type. The low four bits always go to control and are not compared with reg. An
        /// index outside 0 to 13 matches no case and is ignored; the constructor never passes one.
        /// </summary>
        private void PopulateRegisters(byte reg, uint val)
        {
            switch (reg)
            {
                case 0:
                    // For example, val = 0x00300C80 decodes as control 0 and integer 0xC8 = 200
                    // (0xC80 shifted right by 4). Bit 20 is 1, giving prescaler_8_9, and bit 21 is
                    // 1, making autocal true. Reserved is 0.
                    m_registerValues.Reg0.control = (byte)(val & 0xFu);
                    // Bits 4 to 19, a 16-bit value that fits ushort exactly.
                    m_registerValues.Reg0.integer = (ushort)((val & 0xFFFF0u) >> 4);
                    // Enum members are numbered from 0, so bit value 0 gives prescaler_4_5 and 1
                    // gives prescaler_8_9.
                    m_registerValues.Reg0.prescaler = (Prescaler)((val & 0x100000u) >> 20);
                    m_registerValues.Reg0.autocal = ((val & 0x200000u) >> 21) != 0;
                    m_registerValues.Reg0.reserved = (ushort)((val & 0xFFC00000u) >> 22);
                    // Raw keeps the whole word so the base Register can print it with ToString or
                    // ToHex.
                    m_registerValues.Reg0.Raw = val;

                    break;
                case 1:
                    m_registerValues.Reg1.control = (byte)(val & 0xFu);
                    // Bits 4 to 27, 24 bits, so a uint is needed.
                    m_registerValues.Reg1.fracMain = (val & 0xFFFFFF0u) >> 4;
                    m_registerValues.Reg1.reserved = (byte)((val & 0xF0000000u) >> 28);
                    m_registerValues.Reg1.Raw = val;
                    break;
                case 2:
                    m_registerValues.Reg2.control = (byte)(val & 0xFu);
                    // Bits 4 to 17 and 18 to 31 form two 14-bit fields; they are stored
                    // separately, and nothing in this class joins them with the Reg13 fields.
                    m_registerValues.Reg2.modulusAuxLsb = (ushort)((val & 0x3FFF0u) >> 4);
                    m_registerValues.Reg2.fracAuxLsb = (ushort)((val & 0xFFFC0000u) >> 18);
                    m_registerValues.Reg2.Raw = val;
                    break;
                case 3:
                    m_registerValues.Reg3.control = (byte)(val & 0xFu);
                    // Bits 4 to 27, a 24-bit value.
                    m_registerValues.Reg3.phase = (val & 0xFFFFFF0u) >> 4;
                    m_registerValues.Reg3.phaseAdjEn = ((val & 0x10000000u) >> 28) != 0;
                    m_registerValues.Reg3.phaseResyncEn = ((val & 0x20000000u) >> 29) != 0;
                    // Bit 30; 0 gives sdLoadReset_reg0Update and 1 gives sdLoadReset_disabled.
                    m_registerValues.Reg3.sdLoadReset = (SdLoadReset)((val & 0x40000000u) >> 30);
                    m_registerValues.Reg3.reserved = (byte)((val & 0x80000000u) >> 31);
                    m_registerValues.Reg3.Raw = val;
                    break;
                case 4:
                    m_registerValues.Reg4.control = (byte)(val & 0xFu);
                    // Each single-bit flag becomes a bool by testing the shifted bit against zero.
                    m_registerValues.Reg4.counterResetEn = ((val & 0x10u) >> 4) != 0;
                    m_registerValues.Reg4.cpThreeStateEn = ((val & 0x20u) >> 5) != 0;
                    m_registerValues.Reg4.powerDownEn = ((val & 0x40u) >> 6) != 0;
                    m_registerValues.Reg4.pdPolarity = (PdPolarity)((val & 0x80u) >> 7);
                    m_registerValues.Reg4.muxLogic = (MuxLogic)((val & 0x100u) >> 8);
                    m_registerValues.Reg4.refMode = (RefMode)((val & 0x200u) >> 9);
                    // Bits 10 to 13 give 0 to 15, one CpCurrent member for each value; for
                    // example, val & 0x3C00 = 0x800 gives 2, cpCurrent_0_90_mA.
                    m_registerValues.Reg4.cpCurrent = (CpCurrent)((val & 0x3C00u) >> 10);
                    m_registerValues.Reg4.doubleBuffEn = ((val & 0x4000u) >> 14) != 0;
                    // Bits 15 to 24, a 10-bit count from 0 to 1023; for example, a word with only
                    // 0x8000 set above the control bits gives 1.
                    m_registerValues.Reg4.rCounter = (ushort)((val & 0x1FF8000u) >> 15);
                    m_registerValues.Reg4.rDivBy2En = ((val & 0x2000000u) >> 25) != 0;
                    m_registerValues.Reg4.refDoublerEn = ((val & 0x4000000u) >> 26) != 0;
                    // Bits 27 to 29; a raw value n is cast to the MuxOut member numbered n
                    // counting from 0.
                    m_registerValues.Reg4.muxOut = (MuxOut)((val & 0x38000000u) >> 27);
                    m_registerValues.Reg4.reserved = (byte)((val & 0xC0000000u) >> 30);
                    m_registerValues.Reg4.Raw = val;
                    break;
                case 5:
                    m_registerValues.Reg5.control = (byte)(val & 0xFu);
                    // Every bit above control is kept as one reserved value.
                    m_registerValues.Reg5.reserved = (val & 0xFFFFFFF0u) >> 4;
                    m_registerValues.Reg5.Raw = val;
                    break;
                case 6:
                    // Both layouts share bits 0 to 6, 11 to 24 and 29 to 31; they differ only in
                    // bits 7 to 10 and 25 to 28.
                    if (m_adf5356)
                    {
                        // This layout never assigns rfOutBPower or rfOutBSel, so those keep their
                        // initial enum value 0, which is neg_4 and rfOutBSel_mirrorRfOutA.
                        m_registerValues.Reg6.control = (byte)(val & 0xFu);// 0:3
                        m_registerValues.Reg6.rfOutAPower = (OutputPower)((val & 0x30u) >> 4);// 4:5
                        m_registerValues.Reg6.rfOutAEn = ((val & 0x40u) >> 6) != 0;// 6
                        m_registerValues.Reg6.reserved1 = (byte)((val & 0x380u) >> 7);//7:9
                        m_registerValues.Reg6.rfOutBEn = ((val & 0x400u) >> 10) == 0;// 10
                        m_registerValues.Reg6.mtldEn = ((val & 0x800u) >> 11) != 0;// 11
                        m_registerValues.Reg6.reserved2 = (byte)((val & 0x1000u) >> 12);// 12
                        m_registerValues.Reg6.cpBleedCurrent = (byte)((val & 0x1FE000u) >> 13);// 13:20
                        m_registerValues.Reg6.rfDivSelect = (RfDivSelect)((val & 0xE00000u) >> 21);// 21:23
                        m_registerValues.Reg6.feedbackSelect = (FeedbackSel)((val & 0x1000000u) >> 24);// 24
                        m_registerValues.Reg6.reserved3 = (byte)((val & 0x1E000000u) >> 25);// 25:28
                        m_registerValues.Reg6.negativeBleedEn = ((val & 0x20000000u) >> 29) != 0;// 29
                        m_registerValues.Reg6.gatedBleedEn = ((val & 0x40000000u) >> 30) != 0;// 30
                        m_registerValues.Reg6.bleedPolarity = (BleedPolarity)((val & 0x80000000u) >> 31);// 31
                        m_registerValues.Reg6.Raw = val;
                    }
                    else
                    {
                        m_registerValues.Reg6.control = (byte)(val & 0xFu);// 0:3
                        m_registerValues.Reg6.rfOutAPower = (OutputPower)((val & 0x30u) >> 4);// 4:5
                        m_registerValues.Reg6.rfOutAEn = ((val & 0x40u) >> 6) != 0;// 6
                        // Two bits give 0 to 3, which match the four OutputPower members declared
                        // in the base class.
                        m_registerValues.Reg6.rfOutBPower = (OutputPower)((val & 0x180u) >> 7);// 7:8
                        m_registerValues.Reg6.rfOutBEn = ((val & 0x200u) >> 9) != 0;// 9
                        m_registerValues.Reg6.reserved1 = (byte)((val & 0x400u) >> 10);//10
                        m_registerValues.Reg6.mtldEn = ((val & 0x800u) >> 11) != 0;// 11
                        m_registerValues.Reg6.reserved2 = (byte)((val & 0x1000u) >> 12);// 12
                        m_registerValues.Reg6.cpBleedCurrent = (byte)((val & 0x1FE000u) >> 13);// 13:20
                        m_registerValues.Reg6.rfDivSelect = (RfDivSelect)((val & 0xE00000u) >> 21);// 21:23
                        m_registerValues.Reg6.feedbackSelect = (FeedbackSel)((val & 0x1000000u) >> 24);// 24
                        // Bit 25 holds a selector here, which leaves only bits 26 to 28 for
                        // reserved3.
                        m_registerValues.Reg6.rfOutBSel = (RfOutBSel)((val & 0x2000000u) >> 25);// 25
                        m_registerValues.Reg6.reserved3 = (byte)((val & 0x1C000000u) >> 26);// 26:28
                        m_registerValues.Reg6.negativeBleedEn = ((val & 0x20000000u) >> 29) != 0;// 29
                        m_registerValues.Reg6.gatedBleedEn = ((val & 0x40000000u) >> 30) != 0;// 30
                        m_registerValues.Reg6.bleedPolarity = (BleedPolarity)((val & 0x80000000u) >> 31);// 31
                        m_registerValues.Reg6.Raw = val;

                    }

                    break;
                case 7:
                    m_registerValues.Reg7.control = (byte)(val & 0xFu);
                    m_registerValues.Reg7.ldMode = (LdMode)((val & 0x10u) >> 4);
                    // fracNLdPrec and ldCycleCount each take two bits, and each of their enums has
                    // four members, so every raw value maps to a named member.
                    m_registerValues.Reg7.fracNLdPrec = (FracNLdPrec)((val & 0x60u) >> 5);
                    m_registerValues.Reg7.lolModeEn = ((val & 0x80u) >> 7) != 0;
                    m_registerValues.Reg7.ldCycleCount = (LdCycleCount)((val & 0x300u) >> 8);
                    // Bits 10 to 24, 15 bits, which fit in a ushort.
                    m_registerValues.Reg7.reserved1 = (ushort)((val & 0x1FFFC00u) >> 10);
                    m_registerValues.Reg7.leSyncEn = ((val & 0x2000000u) >> 25) != 0;
                    m_registerValues.Reg7.reserved2 = (byte)((val & 0x4000000u) >> 26);
                    m_registerValues.Reg7.leSelSyncEdge = (LeSelSyncEdge)((val & 0x8000000u) >> 27);
                    m_registerValues.Reg7.reserved3 = (byte)((val & 0xF0000000u) >> 28);
                    m_registerValues.Reg7.Raw = val;

                    break;
                case 8:
                    m_registerValues.Reg8.control = (byte)(val & 0xFu);
                    m_registerValues.Reg8.reserved = (val & 0xFFFFFFF0u) >> 4;
                    m_registerValues.Reg8.Raw = val;
                    break;
                case 9:
                    m_registerValues.Reg9.control = (byte)(val & 0xFu);
                    // Two 5-bit fields (0 to 31) at bits 4 to 8 and 9 to 13 come first. A 10-bit
                    // timeout at bits 14 to 23 and an 8-bit value at bits 24 to 31 follow.
                    m_registerValues.Reg9.synthlockTimeout = (byte)((val & 0x1F0u) >> 4);
                    m_registerValues.Reg9.autoLevelCalTimeout = (byte)((val & 0x3E00u) >> 9);
                    m_registerValues.Reg9.timeout = (ushort)((val & 0xFFC000u) >> 14);
                    m_registerValues.Reg9.vcoBandDivision = (byte)((val & 0xFF000000u) >> 24);
                    m_registerValues.Reg9.Raw = val;
                    break;
                case 10:
                    m_registerValues.Reg10.control = (byte)(val & 0xFu);
                    m_registerValues.Reg10.adcEnable = ((val & 0x10u) >> 4) != 0;
                    m_registerValues.Reg10.adcConversionEn = ((val & 0x20u) >> 5) != 0;
                    // Bits 6 to 13, eight bits, which fit a byte exactly.
                    m_registerValues.Reg10.adcClockDiv = (byte)((val & 0x3FC0u) >> 6);
                    m_registerValues.Reg10.reserved = (val & 0xFFFFC000u) >> 14;
                    m_registerValues.Reg10.Raw = val;
                    break;
                case 11:
                    m_registerValues.Reg11.control = (byte)(val & 0xFu);
                    // Bits 4 to 23 are reserved, which leaves bit 24 as the only flag in this
                    // register.
                    m_registerValues.Reg11.reserved1 = (val & 0xFFFFF0u) >> 4;
                    m_registerValues.Reg11.vcoBandHoldEn = ((val & 0x1000000u) >> 24) != 0;
                    m_registerValues.Reg11.reserved2 = (byte)((val & 0xFE000000u) >> 25);
                    m_registerValues.Reg11.Raw = val;
                    break;
                case 12:
                    m_registerValues.Reg12.control = (byte)(val & 0xFu);
                    m_registerValues.Reg12.reserved = (byte)((val & 0xFF0u) >> 4);
                    // Bits 12 to 31, 20 bits; shifting right by 12 gives the count directly, so
                    // 0x00001000 gives 1.
                    m_registerValues.Reg12.phaseResyncClock = (val & 0xFFFFF000u) >> 12;
                    m_registerValues.Reg12.Raw = val;
                    break;
                case 13:
                    m_registerValues.Reg13.control = (byte)(val & 0xFu);
                    // Same 14/14 split of bits 4 to 31 as register 2.
                    m_registerValues.Reg13.auxModulusMsb = (ushort)((val & 0x3FFF0u) >> 4);
                    m_registerValues.Reg13.auxFracMsb = (ushort)((val & 0xFFFC0000u) >> 18);
                    m_registerValues.Reg13.Raw = val;
                    break;
            }
        }

        /// <summary>
        /// Fully populated by the time the constructor returns, because the length check forces all
        /// 14 words through PopulateRegisters.
        /// </summary>
        public Registers RegisterValues
        {
            get { return m_registerValues; }
        }

        /// <summary>
        /// In every RegisterN class, each field uses the smallest unsigned type or enum that holds
        /// its bit width: byte up to 8 bits, ushort up to 16 and uint above that.
        /// </summary>
        public class Register0 : Register
        {
            public byte control;
            public ushort integer;
            public Prescaler prescaler;
            public bool autocal;
            public ushort reserved;
        }
        public class Register1 : Register
        {
            public byte control;
            public uint fracMain;
            public byte reserved;
        }
        public class Register2 : Register
        {
            public byte control;
            public ushort modulusAuxLsb;
            public ushort fracAuxLsb;
        }
        public class Register3 : Register
        {
            public byte control;
            public uint phase;
            public bool phaseAdjEn;
            public bool phaseResyncEn;
            public SdLoadReset sdLoadReset;
            public byte reserved;
        }
        public class Register4 : Register
        {
            public byte control;
            public bool counterResetEn;
            public bool cpThreeStateEn;
            public bool powerDownEn;
            public PdPolarity pdPolarity;
            public MuxLogic muxLogic;
            public RefMode refMode;
            public CpCurrent cpCurrent;
            public bool doubleBuffEn;
            public ushort rCounter;
            public bool rDivBy2En;
            public bool refDoublerEn;
            public MuxOut muxOut;
            public byte reserved;
        }
        public class Register5 : Register
        {
            public byte control;
            public uint reserved;
        }
        /// <summary>
        /// One class serves both register 6 layouts; a field missing from the chosen layout is
        /// simply left unassigned.
        /// </summary>
        public class Register6 : Register
        {
            public byte control;
            public OutputPower rfOutAPower;
            public bool rfOutAEn;
            public OutputPower rfOutBPower;
            public bool rfOutBEn;
            public byte reserved1;
            public bool mtldEn;
            public byte reserved2;
            public byte cpBleedCurrent;
            public RfDivSelect rfDivSelect;
            public FeedbackSel feedbackSelect;
            public RfOutBSel rfOutBSel;
            public byte reserved3;
            public bool negativeBleedEn;
            public bool gatedBleedEn;
            public BleedPolarity bleedPolarity;
        }
        public class Register7 : Register
        {
            public byte control;
            public LdMode ldMode;
            public FracNLdPrec fracNLdPrec;
            public bool lolModeEn;
            public LdCycleCount ldCycleCount;
            public ushort reserved1;
            public bool leSyncEn;
            public byte reserved2;
            public LeSelSyncEdge leSelSyncEdge;
            public byte reserved3;
        }
        public class Register8 : Register
        {
            public byte control;
            public uint reserved;
        }
        public class Register9 : Register
        {
            public byte control;
            public byte synthlockTimeout;
            public byte autoLevelCalTimeout;
            public ushort timeout;
            public byte vcoBandDivision;
        }
        public class Register10 : Register
        {
            public byte control;
            public bool adcEnable;
            public bool adcConversionEn;
            public byte adcClockDiv;
            public uint reserved;
        }
        public class Register11 : Register
        {
            public byte control;
            public uint reserved1;
            public bool vcoBandHoldEn;
            public byte reserved2;
        }
        public class Register12 : Register
        {
            public byte control;
            public byte reserved;
            public uint phaseResyncClock;
        }
        public class Register13 : Register
        {
            public byte control;
            public ushort auxModulusMsb;
            public ushort auxFracMsb;
        }
        /// <summary>
        /// All fourteen register objects are created up front, so PopulateRegisters can assign
        /// fields without checking for null.
        /// </summary>
        public class Registers
        {
            public Register0 Reg0 = new Register0();
            public Register1 Reg1 = new Register1();
            public Register2 Reg2 = new Register2();
            public Register3 Reg3 = new Register3();
            public Register4 Reg4 = new Register4();
            public Register5 Reg5 = new Register5();
            public Register6 Reg6 = new Register6();
            public Register7 Reg7 = new Register7();
            public Register8 Reg8 = new Register8();
            public Register9 Reg9 = new Register9();
            public Register10 Reg10 = new Register10();
            public Register11 Reg11 = new Register11();
            public Register12 Reg12 = new Register12();
            public Register13 Reg13 = new Register13();
        }


        /// <summary>
        /// Enum members take values from 0 in declaration order, and PopulateRegisters relies on
        /// this when it casts raw bits to an enum; this one is read from bit 31 of register 6.
        /// </summary>
        public enum BleedPolarity
        {
            bleedPolarity_negative,
            bleedPolarity_positive,
        }
        /// <summary>
        /// Sixteen members cover every value of the 4-bit field at bits 10 to 13 of register 4.
        /// </summary>
        public enum CpCurrent
        {
            cpCurrent_0_30_mA,
            cpCurrent_0_66_mA,
            cpCurrent_0_90_mA,
            cpCurrent_1_20_mA,
            cpCurrent_1_50_mA,
            cpCurrent_1_80_mA,
            cpCurrent_2_10_mA,
            cpCurrent_2_40_mA,
            cpCurrent_2_70_mA,
            cpCurrent_3_00_mA,
            cpCurrent_3_30_mA,
            cpCurrent_3_60_mA,
            cpCurrent_3_90_mA,
            cpCurrent_4_20_mA,
            cpCurrent_4_50_mA,
            cpCurrent_4_80_mA,
        }
        /// <summary>
        /// Read from bit 24 of register 6 in both layouts.
        /// </summary>
        public enum FeedbackSel
        {
            feedbackSel_divided,
            feedbackSel_fundamental,
        }
        public enum FracNLdPrec
        {
            fracNLdPrec_5ns,
            fracNLdPrec_6ns,
            fracNLdPrec_8ns,
            fracNLdPrec_12ns,
        }
        /// <summary>
        /// Read from bits 8 and 9 of register 7.
        /// </summary>
        public enum LdCycleCount
        {
            ldCycleCount_1024,
            ldCycleCount_2048,
            ldCycleCount_4096,
            ldCycleCount_8192,
        }
        /// <summary>
        /// Read from bit 4 of register 7.
        /// </summary>
        public enum LdMode
        {
            ldMode_fractional_n,
            ldMode_integer_n,
        }
        /// <summary>
        /// Read from bit 27 of register 7.
        /// </summary>
        public enum LeSelSyncEdge
        {
            leSelSyncEdgeFalling,
            leSelSyncEdgeRising,
        }
        /// <summary>
        /// Read from bit 8 of register 4.
        /// </summary>
        public enum MuxLogic
        {
            muxLogic_1v8,
            muxLogic_3v3,
        }
        /// <summary>
        /// Read from bits 27 to 29 of register 4.
        /// </summary>
        public enum MuxOut
        {
            muxOut_threeState,
            muxOut_dvdd,
            muxOut_dgnd,
            muxOut_rDivider,
            muxOut_nDivider,
            muxOut_analogLd,
            muxOut_digitalLd,
        }
        /// <summary>
        /// Read from bit 7 of register 4.
        /// </summary>
        public enum PdPolarity
        {
            pdPolarity_negative,
            pdPolarity_positive,
        }
        /// <summary>
        /// Read from bit 20 of register 0.
        /// </summary>
        public enum Prescaler
        {
            prescaler_4_5,
            prescaler_8_9,
        }
        /// <summary>
        /// Read from bit 9 of register 4.
        /// </summary>
        public enum RefMode
        {
            refMode_single,
            refMode_diff,
        }
        /// <summary>
        /// Names each decoded field except control and the reserved ones, in register order, with a
        /// common prefix on every member.
        /// </summary>
        public enum RegisterKey
        {
            adf4356integer,
            adf4356prescaler,
            adf4356autocal,
            adf4356fracMain,
            adf4356modulusAuxLsb,
            adf4356fracAuxLsb,
            adf4356phase,
            adf4356phaseAdjEn,
            adf4356phaseResyncEn,
            adf4356sdLoadReset,
            adf4356counterResetEn,
            adf4356cpThreeStateEn,
            adf4356powerDownEn,
            adf4356pdPolarity,
            adf4356muxLogic,
            adf4356refMode,
            adf4356cpCurrent,
            adf4356doubleBuffEn,
            adf4356rCounter,
            adf4356rDivBy2En,
            adf4356refDoublerEn,
            adf4356muxOut,
            adf4356rfOutAPower,
            adf4356rfOutAEn,
            adf4356rfOutBPower,
            adf4356rfOutBEn,
            adf4356mtldEn,
            adf4356cpBleedCurrent,
            adf4356rfDivSelect,
            adf4356feedbackSelect,
            adf4356rfOutBSel,
            adf4356negativeBleedEn,
            adf4356gatedBleedEn,
            adf4356bleedPolarity,
            adf4356ldMode,
            adf4356fracNLdPrec,
            adf4356lolModeEn,
            adf4356ldCycleCount,
            adf4356leSyncEn,
            adf4356leSelSyncEdge,
            adf4356synthlockTimeout,
            adf4356autoLevelCalTimeout,
            adf4356timeout,
            adf4356vcoBandDivision,
            adf4356adcEnable,
            adf4356adcConversionEn,
            adf4356adcClockDiv,
            adf4356vcoBandHoldEn,
            adf4356phaseResyncClock,
            adf4356auxModulusMsb,
            adf4356auxFracMsb
        }

        /// <summary>
        /// Read from bits 21 to 23 of register 6.
        /// </summary>
        public enum RfDivSelect
        {
            rfDivSelect_1,
            rfDivSelect_2,
            rfDivSelect_4,
            rfDivSelect_8,
            rfDivSelect_16,
            rfDivSelect_32,
            rfDivSelect_64,
        }

        /// <summary>
        /// Read from bit 25 of register 6, only in the layout used when the adf5356 flag is false.
        /// </summary>
        public enum RfOutBSel
        {
            rfOutBSel_mirrorRfOutA,
            rfOutBSel_fundamental,
        }

        /// <summary>
        /// Read from bit 30 of register 3.
        /// </summary>
        public enum SdLoadReset
        {
            sdLoadReset_reg0Update,
            sdLoadReset_disabled,
        }
    }
}
