using System;
using System.Threading.Tasks;

namespace Gardezo.CaaCore.Iva
{
    /// <summary>
    /// The iVA protocol reads synthesizer registers (GetSynthRegVal) but has no call that writes
    /// one, so a register write is refused.
    /// </summary>
    public partial class IvaSynth
    {
        public override Task SetRegisterKeyValuePairAsync(byte key, uint val)
            => throw new NotSupportedException("The iVA protocol cannot write synthesizer registers.");
    }
}
