/*
 * Exceptions for faults that firmware reports, each tagged with the Component it came from and
 * usable as an IMessage with a settable Handled flag. Three subclasses fix the component to
 * Transmitter, Receiver or Synth, and the transmitter and synth forms also record which unit.
 * Equals treats two firmware exceptions as the same fault when both wrap a ProtomanException of
 * the same Type. Iqa relies on this to mark repeated reports as handled instead of replacing its
 * stored fault.
 */
#nullable enable

using System;

using Gardezo.IqaCore.ProtoMan.Iqa;
using Gardezo.Platform.Pim;

namespace Gardezo.IqaCore
{
    public class FirmwareException : Exception, IMessage
    {
        public Component Component;

        public bool Handled
        {
            get
            {
                return m_handled;
            }
            set
            {
                m_handled = value;
            }
        }

        bool m_handled;

        internal FirmwareException(string m, Exception? e, Component c) : base(m, e)
        {
            Component = c;
        }

        /// <summary>
        /// If either inner exception is missing or is not a ProtomanException, this falls back to
        /// the base comparison, which for Exception is reference equality.
        /// </summary>
        public override bool Equals(object? obj)
        {
            var fe = obj as FirmwareException;
            if(fe != null)
            {
                var protomanEx = fe.InnerException as ProtomanException;
                if(protomanEx != null)
                {
                    var protomanException = InnerException as ProtomanException;
                    if(protomanException != null)
                    {
                        return protomanEx.Type == protomanException.Type;
                    }
                }
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class TxFirmwareException : FirmwareException
    {
        public TransmitterID ID;

        internal TxFirmwareException(string m, Exception? e, TransmitterID id) : base(m, e, Component.Transmitter)
        {
            ID = id;
        }
    }

    public class RxFirmwareException : FirmwareException
    {
        internal RxFirmwareException(string m, Exception? e) : base(m, e, Component.Receiver)
        {
        }
    }

    public class SynthFirmwareException : FirmwareException
    {
        public SynthId ID;

        internal SynthFirmwareException(string m, Exception? e, SynthId id) : base(m, e, Component.Synth)
        {
            ID = id;
        }
    }
}
