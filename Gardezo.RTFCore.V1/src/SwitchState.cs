/*
 * Holds ten on/off switch flags and copies them field by field to and from the
 * ProtoMan.RTF.SwitchState type. Equality compares all ten flags by value, and the == operator
 * routes through Equals, so two distinct instances with the same flags compare equal. ToString
 * packs the flags into a ten-character string of 0s and 1s, which is also the hash input, so equal
 * instances hash alike.
 */
using System;
using ProtoMan.RTF;

namespace Gardezo.RTFCore
{
    public class SwitchState
    {
        public bool Switch1;
        public bool Switch2;
        public bool Switch3a;
        public bool Switch3b;
        public bool Switch4;
        public bool Switch5;
        public bool Switch6;
        public bool Switch7;
        public bool SwitchRL;
        public bool SwitchRLBias;

        public SwitchState(
            bool sw1,
            bool sw2,
            bool sw3a,
            bool sw3b,
            bool sw4,
            bool sw5,
            bool sw6,
            bool sw7,
            bool swRL,
            bool swRLBias)
        {
            Switch1 = sw1;
            Switch2 = sw2;
            Switch3a = sw3a;
            Switch3b = sw3b;
            Switch4 = sw4;
            Switch5 = sw5;
            Switch6 = sw6;
            Switch7 = sw7;
            SwitchRL = swRL;
            SwitchRLBias = swRLBias;
        }

        /// <summary>
        /// Copies each of the ten flags from the ProtoMan counterpart; a new flag must also be
        /// added to ToProtoman, ToString and Equals to keep conversion, equality and hashing in
        /// step.
        /// </summary>
        internal SwitchState(ProtoMan.RTF.SwitchState info)
        {
            Switch1 = info.Switch1;
            Switch2 = info.Switch2;
            Switch3a = info.Switch3a;
            Switch3b = info.Switch3b;
            Switch4 = info.Switch4;
            Switch5 = info.Switch5;
            Switch6 = info.Switch6;
            Switch7 = info.Switch7;
            SwitchRL = info.SwitchRL;
            SwitchRLBias = info.SwitchRLBias;
        }

        internal ProtoMan.RTF.SwitchState ToProtoman()
        {
            return new ProtoMan.RTF.SwitchState()
            {
                Switch1 = Switch1,
                Switch2 = Switch2,
                Switch3a = Switch3a,
                Switch3b = Switch3b,
                Switch4 = Switch4,
                Switch5 = Switch5,
                Switch6 = Switch6,
                Switch7 = Switch7,
                SwitchRL = SwitchRL,
                SwitchRLBias = SwitchRLBias
            };
        }

        public override string ToString()
        {
            // Characters follow field order, so only Switch1 and SwitchRL set gives "1000000010".
            string s = "";
            s += Switch1 ? "1" : "0";
            s += Switch2 ? "1" : "0";
            s += Switch3a ? "1" : "0";
            s += Switch3b ? "1" : "0";
            s += Switch4 ? "1" : "0";
            s += Switch5 ? "1" : "0";
            s += Switch6 ? "1" : "0";
            s += Switch7 ? "1" : "0";
            s += SwitchRL ? "1" : "0";
            s += SwitchRLBias ? "1" : "0";
            return s;
        }

        public static bool operator ==(SwitchState ss1, SwitchState ss2)
        {
            // A null left side equals only null; otherwise Equals decides, and it returns false
            // for a null right side because null is not a SwitchState.
            if (ReferenceEquals(ss1, null))
                return ReferenceEquals(ss2, null);
            return ss1.Equals(ss2);
        }

        public static bool operator !=(SwitchState ss1, SwitchState ss2)
        {
            return !(ss1 == ss2);
        }

        public override bool Equals(object obj)
        {
            if (obj is SwitchState)
            {
                SwitchState ss = (SwitchState)obj;

                return Switch1 == ss.Switch1 &&
                       Switch2 == ss.Switch2 &&
                       Switch3a == ss.Switch3a &&
                       Switch3b == ss.Switch3b &&
                       Switch4 == ss.Switch4 &&
                       Switch5 == ss.Switch5 &&
                       Switch6 == ss.Switch6 &&
                       Switch7 == ss.Switch7 &&
                       SwitchRL == ss.SwitchRL &&
                       SwitchRLBias == ss.SwitchRLBias;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the ten flags, so two equal instances give the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            // One character per flag in a fixed order means distinct flag sets give distinct
            // strings before hashing.
            return ToString().GetHashCode();
        }
    }
}
