using System;

namespace Gardezo.AisgLibrary.Internal.Scheduler
{
    public interface IScheduledCommunicationConsumer
    {
        /// <summary>
        /// When true, the scheduler is expected to wait out the response timeout before polling
        /// this consumer again.
        /// </summary>
        bool WaitForTimeout { get; }

        uint GetMinimumScheduleDelay();

        /// <summary>
        /// Gets the next frame to send and when to calll this function again, etc
        /// </summary>
        /// <param name="responseTimeout">Output parameter indicating when this node should next get a chance to transmit a response</param>
        /// <returns>Next frame to send, null if this node has nothing to send at the current time</returns>
        byte[] GetNextFrameToSend(out int responseTimeout);

        void OnFrameReceived(DateTime frameReceived, byte[] frame);

        /// <summary>
        /// Called when a sent frame gets no reply within the response timeout.
        /// </summary>
        void OnReceiveTimeout();

        void OnInvalidFrameReceived();

        byte GetAddress();

        AISGProtocolVersion GetProtocolVersion();
    }
}
