using System;

namespace Mirotix.AISG.Library.Internal.Scheduler
{
    /// <summary>
    /// Defines the interface used by the Scheduler to communicate with the AISG Node.
    /// </summary>
    public interface IScheduledCommunicationConsumer
    {
        /// <summary>
        /// When true, the node asks the scheduler to wait for the full response timeout after
        /// sending, even if a reply arrives.
        /// </summary>
        bool WaitForTimeout { get; }

        /// <summary>
        /// Minimum delay between consecutive frame transmissions by the scheduler.
        /// </summary>
        /// <returns>Schedule delay in millisec.</returns>
        UInt32 GetMinimumScheduleDelay();

        /// <summary>
        /// Called to inform the AISG node that the Scheduler is ready to send a frame. If the node has a
        /// frame available, it must return a valid frame. If no frame is available, return null.
        /// </summary>
        byte[] GetNextFrameToSend(out Int32 responseTimeout);

        /// <summary>
        /// Called to inform the AISG node about a new frame received from the RS485 bus.
        /// </summary>
        /// <param name="frame">The AISG frame received</param>
        /// <param name="frameReceived">The date/time when the frame was received.</param>
        void OnFrameReceived(DateTime frameReceived, byte[] frame);

        /// <summary>
        /// Called by the scheduler to inform the AISG node that no reply to the frame sent
        /// was received from the RS485 bus. The AISG node should take appropriate action.
        /// </summary>
        void OnReceiveTimeout();

        /// <summary>
        /// Called when bytes arrive but do not form a valid frame; this is separate from
        /// OnReceiveTimeout.
        /// </summary>
        void OnInvalidFrameReceived();

        /// <summary>
        /// An AISG device is addressed using a number
        /// </summary>
        /// <returns>The AISG address of the AISG node</returns>
        byte GetAddress();

        /// <summary>
        /// Obtain the AISG protocol version of the AISG node
        /// </summary>
        /// <returns>The AISG protocol version of the AISG node</returns>
        AISGProtocolVersion GetProtocolVersion();
    }
}
