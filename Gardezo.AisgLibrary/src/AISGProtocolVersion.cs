using System;

namespace Gardezo.AisgLibrary
{
    /// <summary>
    /// Enum that represents valid AISG Protocol versions
    /// </summary>
    public enum AISGProtocolVersion
    {
        RAW,

        HDLC,

        AISG11,

        AISG20,

        NotDefined
    }
}
