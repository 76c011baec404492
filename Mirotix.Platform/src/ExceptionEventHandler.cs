/*
 * Callback signature for reporting an exception, whether execution may continue, and details.
 */
namespace Mirotix.Platform
{
  public delegate void ExceptionEventHandler(ExceptionInfo exceptionInfo, bool canContinue, string details);
}
