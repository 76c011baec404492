/*
 * Computes a 64-bit CRC incrementally, feeding each byte through a 16-entry table as two 4-bit
 * nibbles, low nibble first; the running value stays in the public CRC field, so repeated Update
 * calls extend one checksum.
 */
namespace Gardezo.CaaCore;

public class CRC64
{
    public ulong CRC;

    private static readonly ulong[] TABLE =
    {
        0x0000000000000000UL, 0x7ad870c830358979UL,
        0xf5b0e190606b12f2UL, 0x8f689158505e9b8bUL,
        0xc038e5739841b68fUL, 0xbae095bba8743ff6UL,
        0x358804e3f82aa47dUL, 0x4f50742bc81f2d04UL,
        0xab28ecb46814fe75UL, 0xd1f09c7c5821770cUL,
        0x5e980d24087fec87UL, 0x24407dec384a65feUL,
        0x6b1009c7f05548faUL, 0x11c8790fc060c183UL,
        0x9ea0e857903e5a08UL, 0xe478989fa00bd371UL,
    };

    public ulong Update(byte c)
    {
        return Update(new byte[] { c }, 1);
    }

    public ulong Update(byte[] p, ulong length)
    {
        // Precondition: length must not exceed p.Length.
        for (ulong i = 0; i < length; ++i)
        {
            for (byte j = 0; j < 2; ++j)
            {
                // j=0 takes the low nibble and j=1 the high nibble.
                byte b = (byte)(p[i] >> (4 * j));
                // The low four bits of CRC, XORed with the nibble, index the table.
                CRC = TABLE[(((byte)CRC) ^ b) & 0x0F] ^ (CRC >> 4);
            }
        }
        return CRC;
    }
}
