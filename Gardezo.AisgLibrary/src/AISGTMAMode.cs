/*
 * Byte-valued TMA modes: Normal is 0x00 and Bypass is 0x01.
 */
namespace Gardezo.AisgLibrary
{
    public enum AISGTMAMode : byte
    {
        Normal = 0x00,

        Bypass = 0x01
    }

}
