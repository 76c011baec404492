/*
 * Status codes returned or reported by the native MCP2221 library calls, with zero as the only
 * success value. The negative codes are grouped by hundreds: general and argument errors near
 * zero, device and connection errors in the -100s, raw transfer errors in the -300s and I2C errors
 * in the -400s. McpUsbBase treats any value other than McpStatusOk, listed or not, as failure. An
 * unlisted code cast to this enum, for example -8, prints as its number in the Open exception
 * message.
 */
namespace Gardezo.McpUsb
{
    public enum McpStatus
    {
        McpStatusOk                      =    0,
        McpStatusErrUnkownError          =   -1,        
        McpStatusErrCmdFailed            =   -2,
        McpStatusErrInvalidHandle        =   -3,
        McpStatusErrInvalidParameter     =   -4,
        McpStatusErrInvalidPassword      =   -5,
        McpStatusErrPasswordLimitReached =   -6,
        McpStatusErrFlashWriteProtected  =   -7,

        McpStatusErrNull                 =  -10,
        McpStatusErrDestinationTooSmall  =  -11,
        McpStatusErrInputTooLarge        =  -12,
        McpStatusErrFlashWriteFailed     =  -13,
        McpStatusErrMalloc               =  -14,

        McpStatusErrNoSuchIndex          = -101,
        McpStatusErrDeviceNotFound       = -103,
        McpStatusErrInternalBufferTooSmall = -104,
        McpStatusErrOpenDeviceError      = -105,
        McpStatusErrConnectionAlreadyOpened = -106,
        McpStatusErrCloseFailed          = -107,

        McpStatusErrRawTxTooLarge        = -301,
        McpStatusErrRawTxCopyFailed      = -302,
        McpStatusErrRawRxCopyFailed      = -303,

        McpStatusErrInvalidSpeed         = -401,
        McpStatusErrSpeedNotSet          = -402,
        McpStatusErrInvalidByteNumber    = -403,
        McpStatusErrInvalidAddress       = -404,
        McpStatusErrI2cBusy              = -405,
        McpStatusErrI2cReadError         = -406,
        McpStatusErrAddressNack          = -407,
        McpStatusErrTimeout              = -408,
        McpStatusErrTooManyRxBytes       = -409,
        McpStatusErrCopyRxDataFailed     = -410,
        McpStatusErrNoEffect             = -411,
        McpStatusErrCopyTxDataFailed     = -412,
        McpStatusErrInvalidPec           = -413,
        McpStatusErrBlockSizeMismatch    = -414
    }
}
