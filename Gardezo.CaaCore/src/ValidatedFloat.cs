/*
 * A float paired with an Updated flag; the internal constructors copy the value and flag from
 * either protocol's ValidatedInt16, converting the value to float.
 */
namespace Gardezo.CaaCore
{
    public class ValidatedFloat
    {
        public float Value;
        public bool Updated;

        /// <summary>
        /// Leaves Value at 0 and Updated false.
        /// </summary>
        public ValidatedFloat(){}

        internal ValidatedFloat(CaaCore.IvaProtoMan.ValidatedInt16 value)
        {
            Value = value.Value;
            Updated = value.Updated;
        }

        internal ValidatedFloat(CaaCore.IwaProtoMan.ValidatedInt16 value)
        {
            Value = value.Value;
            Updated = value.Updated;
        }

        internal ValidatedFloat(float value, bool updated)
        {
            Value = value;
            Updated = updated;
        }
    }
}
