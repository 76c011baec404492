/*
 * Holds ten switch flags, converts them to and from the protocol's SwitchState message, and
 * compares states by value. ToString packs the flags into a ten-character 0/1 string in a fixed
 * order, and GetHashCode hashes that string. Any field added to Equals must also be added to
 * ToString, or equal states could hash differently.
 */
using Gardezo.RtfCore.Protoman.Rtf;

namespace Gardezo.RtfCore
{
    public class SwitchState
    {
        public SwitchState(bool sw1, bool sw2, bool sw3a, bool sw3b, bool sw4, bool sw5, bool sw6, bool sw7, bool swRL, bool swRLBias)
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
        /// Builds a state from a received protocol message; ToProtoman does the reverse, so the two
        /// field lists must stay in step.
        /// </summary>
        internal SwitchState(Protoman.Rtf.SwitchState info)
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
        /// <summary>
        /// Creates a new message on each call, so changing the returned object does not alter this
        /// state.
        /// </summary>
        internal Protoman.Rtf.SwitchState ToProtoman()
        {
            Protoman.Rtf.SwitchState state = new Protoman.Rtf.SwitchState()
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
            return state;
        }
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
        public override string  ToString()
        {
 	        // The order is Switch1, Switch2, Switch3a, Switch3b, Switch4 to Switch7, SwitchRL,
 	        // SwitchRLBias; for example, with only Switch1 and SwitchRL set the result is
 	        // 1000000010.
 	        return
                ((Switch1 ? "1" : "0") +
                (Switch2 ? "1" : "0") +
                (Switch3a ? "1" : "0") +
                (Switch3b ? "1" : "0") +
                (Switch4 ? "1" : "0") +
                (Switch5 ? "1" : "0") +
                (Switch6 ? "1" : "0") +
                (Switch7 ? "1" : "0") +
                (SwitchRL ? "1" : "0") +
                (SwitchRLBias ? "1" : "0"));
        }
        public static bool operator ==(SwitchState ss1, SwitchState ss2)
        {
            // object.Equals returns true for two nulls or the same instance, false when only one
            // side is null, and otherwise calls the Equals override below.
            return object.Equals(ss1, ss2);
        }
        public static bool operator !=(SwitchState ss1, SwitchState ss2)
        {
            return !object.Equals(ss1, ss2);
        }
        public override bool Equals(object obj)
        {
            // A null or an object of any other type fails this test and yields false.
            if (!(obj is SwitchState))
            {
                return false;
            }
            SwitchState target = (SwitchState)obj;
            // Compares all ten flags one by one; the first mismatch ends the check.
            return
                (Switch1 == target.Switch1) && (Switch2 == target.Switch2) && 
                (Switch3a == target.Switch3a) && (Switch3b == target.Switch3b) && 
                (Switch4 == target.Switch4) && (Switch5 == target.Switch5) && 
                (Switch6 == target.Switch6) && (Switch7 == target.Switch7) && 
                (SwitchRL == target.SwitchRL) && (SwitchRLBias == target.SwitchRLBias);
        }
        /// <summary>
        /// Hashes the ten flags, so two equal states give the same hash; keep in mind that the
        /// flags are mutable before using the type as a dictionary key.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}
