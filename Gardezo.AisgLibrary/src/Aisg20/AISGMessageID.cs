namespace Gardezo.AisgLibrary.Aisg20
{
    /// <summary>
    /// Message ids of the AISG 2.0 single-antenna RET procedures. A response carries the id of the
    /// procedure it answers, so each command and its response share one value.
    /// </summary>
    public enum AISGMessageID : byte
    {
        SelfTestCommand = AISG20Command.RETSelfTest,
        SelfTestResponse = AISG20Command.RETSelfTest,
        ControlDeviceDataCommand = AISG20Command.RETSetDeviceData,
        ControlDeviceDataResponse = AISG20Command.RETSetDeviceData,
        ControlDeviceDataQuery = AISG20Command.RETGetDeviceData,
        ControlDeviceDataQueryResponse = AISG20Command.RETGetDeviceData,
        CalibrationCommand = AISG20Command.RETCalibrate,
        CalibrationResponse = AISG20Command.RETCalibrate,
        TiltCommand = AISG20Command.RETSetTilt,
        TiltResponse = AISG20Command.RETSetTilt,
        TiltQuery = AISG20Command.RETGetTilt,
        TiltQueryResponse = AISG20Command.RETGetTilt
    }

    /// <summary>
    /// Message ids of the AISG 2.0 multi-antenna RET procedures (first argument: antenna number).
    /// </summary>
    public enum AISGMessageID_MA : byte
    {
        MATiltCommand = AISG20Command.MultiAntennaRETSetTilt,
        MATiltResponse = AISG20Command.MultiAntennaRETSetTilt,
        MATiltQuery = AISG20Command.MultiAntennaRETGetTilt,
        MATiltQueryResponse = AISG20Command.MultiAntennaRETGetTilt,
        MAControlDeviceDataCommand = AISG20Command.MultiAntennaRETSetDeviceData,
        MAControlDeviceDataResponse = AISG20Command.MultiAntennaRETSetDeviceData,
        MAControlDeviceDataQuery = AISG20Command.MultiAntennaRETGetDeviceData,
        MAControlDeviceDataQueryResponse = AISG20Command.MultiAntennaRETGetDeviceData,
        MANumberOfAntennasQuery = AISG20Command.MultiAntennaRETGetNumAntennas,
        MANumberOfAntennasQueryResponse = AISG20Command.MultiAntennaRETGetNumAntennas
    }
}
