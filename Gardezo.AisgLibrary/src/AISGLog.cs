using System;

namespace Gardezo.AisgLibrary
{
    /// <summary>
    /// The AISGLog class is responsible for receiving all log messages and dispatching 
    /// them to management software for display and logging.
    /// </summary>
    public class AISGLog
    {
        /// <summary>
        /// Only the library itself creates log instances
        /// </summary>
        internal AISGLog()
        {
        }

        /* *** INTERNAL INTERFACE : Log Controller Message - for diagnostic logging *** */

        /// <summary>
        /// Call to log high level information event the application or user
        /// </summary>
        /// <param name="occured">Timestamp the event occurred</param>
        /// <param name="title">Title of the event that occured</param>
        /// <param name="description">Description of the event that occurred</param>
        internal void LogControllerMessage(DateTime occured, string title, string description)
        {
            // With no subscribers the message is dropped; no delegate is invoked and nothing is
            // queued or stored.
            if (ControllerMessage != null)
                ControllerMessage(occured, title, description, null);
        }

        /* *** INTERNAL INTERFACE : Log Error Condition - for display on log *** */
        /// <summary>
        /// Call this method to log an error message in the log view
        /// </summary>
        /// <param name="occured">Timestamp the message occured</param>
        /// <param name="title">Title of the message to log</param>
        /// <param name="description">Description of the message to log</param>
        /// <param name="data">Data associated with this message, if any</param>
        internal void LogErrorMessage(DateTime occured, string title, string description, byte[] data)
        {
            // Unlike the controller message, the data array is passed through unchanged and may be
            // null.
            if (ErrorMessage != null)
                ErrorMessage(occured, title, description, data);
        }

        /* *** INTERNAL INTERFACE: Log raw, HDLC and AISG frames *** */

        /// <summary>
        /// Call to log raw data as it was received, copying only the valid part of the buffer
        /// </summary>
        /// <param name="occured">Timestamp packet was originally received</param>
        /// <param name="protocol">Protocol version that packet was received in</param>
        /// <param name="title">Title of the received packet (short)</param>
        /// <param name="description">Description of the received packet (longer text is allowed)</param>
        /// <param name="data">Raw array of received data</param>
        /// <param name="dataLength">Number of valid bytes in the data array</param>
        internal void LogRawFrameReceived(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data, int dataLength)
        {
            // The copy is made only when someone subscribes, so an unobserved receive path
            // allocates nothing.
            if (RAWFrameReceived != null)
            {
                // Subscribers get an array exactly dataLength long, never the reusable read
                // buffer. For example, 1024 bytes read with 7 valid gives a 7 byte array.
                byte[] computedData = new byte[dataLength];
                // dataLength must not exceed data.Length, or Array.Copy throws.
                Array.Copy(data, computedData, dataLength);

                // Handlers run synchronously on the caller's thread, so a slow subscriber delays
                // the receive path.
                RAWFrameReceived(occured, protocol, title, description, computedData);
            }
        }

        /// <summary>
        /// Call to log an HDLC frame that has been just been detected as it was recieved by the 
        /// serial port.  This is a raw and incomplete packet and is only given after it 
        /// has passed basic checks (checksum, etc).
        /// </summary>
        /// <param name="occured">Timestamp packet was originally received</param>
        /// <param name="protocol">Protocol version that packet was received in</param>
        /// <param name="title">Title of the transmitted packet (short)</param>
        /// <param name="description">Description of the transmitted packet (longer text is allowed)</param>
        /// <param name="data">Raw array of AISG data</param>
        internal void LogHDLCFrameReceived(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data)
        {
            // The frame array is handed over as is; a subscriber that modifies it changes what
            // later handlers see.
            if (HDLCFrameReceived != null)
                HDLCFrameReceived(occured, protocol, title, description, data);
        }

        /// <summary>
        /// Call to log an HDLC frame that is being transmitted on the serial port.
        /// </summary>
        /// <param name="occured">Timestamp packet was transmitted</param>
        /// <param name="protocol">Protocol version that packet was transmitted in</param>
        /// <param name="title">Title of the transmitted packet (short)</param>
        /// <param name="description">Description of the transmitted packet (longer text is allowed)</param>
        /// <param name="data">Raw array of AISG data</param>
        internal void LogHDLCFrameTransmitted(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data)
        {
            // Invoked synchronously by the scheduler thread just before transmission, so handler
            // time adds to transmit latency.
            if (HDLCFrameTransmitted != null)
                HDLCFrameTransmitted(occured, protocol, title, description, data);
        }

        /// <summary>
        /// Call to log an AISG packet just has been detected and sent to the scheduler (HDLC checks passed).
        /// This is a raw and incomplete packet and is only given after it has passed basic checks (checksum, etc).
        /// </summary>
        /// <param name="occured">Timestamp packet was originally received</param>
        /// <param name="protocol">Protocol version that packet was received in</param>
        /// <param name="title">Title of the transmitted packet (short)</param>
        /// <param name="description">Description of the transmitted packet (longer text is allowed)</param>
        /// <param name="data">Raw array of AISG data</param>
        internal void LogAISGFrameReceived(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data)
        {
            // Same rule as the other log methods: it does nothing when there are no subscribers.
            if (AISGFrameReceived != null)
                AISGFrameReceived(occured, protocol, title, description, data);
        }

        /// <summary>
        /// Call to log an AISG packet that is being transmitted.
        /// </summary>
        /// <param name="occured">Timestamp packet was transmitted</param>
        /// <param name="protocol">Protocol version that packet was transmitted in</param>
        /// <param name="title">Title of the transmitted packet (short)</param>
        /// <param name="description">Description of the transmitted packet (longer text is allowed)</param>
        /// <param name="data">Raw array of AISG data</param>
        internal void LogAISGFrameTransmitted(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data)
        {
            // The array is passed uncopied, so callers must not reuse it after logging.
            if (AISGFrameTransmitted != null)
                AISGFrameTransmitted(occured, protocol, title, description, data);
        }

        /// <summary>
        /// Callback pattern for log controller messages
        /// </summary>
        /// <param name="occured">Timestamp the event occured</param>
        /// <param name="title">Title of the event</param>
        /// <param name="description">Short description of the event</param>
        /// <param name="data">Any data associates with the event, if any</param>
        public delegate void LogInformationEventDelegate(DateTime occured, string title, string description, byte[] data);

        /// <summary>
        /// Callback pattern for log communication event messages
        /// </summary>
        /// <param name="occured">Timestamp the event occured</param>
        /// <param name="protocol">Protocol version of the comms message</param>
        /// <param name="title">Title of the event</param>
        /// <param name="description">Short description of the event</param>
        /// <param name="data">Any data associates with the event, if any</param>
        public delegate void LogCommunicationEventDelegate(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data);

        /// <summary>
        /// Event to trigger logging of controller messages (high level internal operations) in the log view and to file
        /// </summary>
        public event LogInformationEventDelegate ControllerMessage;

        /// <summary>
        /// Event to trigger logging of error messages in the log view and to file
        /// </summary>
        public event LogInformationEventDelegate ErrorMessage;

        /// <summary>
        /// Event to trigger logging of received packets in the log view, hex dump in raw form, and other external trace sinks (for analysis).
        /// </summary>
        public event LogCommunicationEventDelegate RAWFrameReceived;

        /// <summary>
        /// Event to trigger logging of received packets in the log view, hex dump in raw form, and other external trace sinks (for analysis).
        /// </summary>
        public event LogCommunicationEventDelegate HDLCFrameReceived;

        /// <summary>
        /// Event to trigger logging of transmitted packets in the log view, hex dump in raw form, and other external trace sinks (for analysis).
        /// </summary>
        public event LogCommunicationEventDelegate HDLCFrameTransmitted;

        /// <summary>
        /// Event to trigger logging of received packets in the log view, hex dump in raw form, and other external trace sinks (for analysis).
        /// </summary>
        public event LogCommunicationEventDelegate AISGFrameReceived;

        /// <summary>
        /// Event to trigger logging of transmitted packets in the log view, hex dump in raw form, and other external trace sinks (for analysis).
        /// </summary>
        public event LogCommunicationEventDelegate AISGFrameTransmitted;
    }
}
