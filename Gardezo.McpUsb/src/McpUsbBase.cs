/*
 * Shared success checks over native status codes. Ok and Fail re-query GetLastError on each read,
 * so they describe only the latest native call.
 */
namespace Gardezo.McpUsb
{
    public abstract class McpUsbBase
    {
        public abstract int GetLastError();

        protected bool Ok => IsOk(GetLastError());
        protected bool Fail => IsFail(GetLastError());
        protected bool IsOk(int status) => IsOk((McpStatus)status);
        protected bool IsOk(McpStatus status) => status == McpStatus.McpStatusOk;
        protected bool IsFail(int status) => IsFail((McpStatus) status);
        protected bool IsFail(McpStatus status) => status != McpStatus.McpStatusOk;
    }
}
