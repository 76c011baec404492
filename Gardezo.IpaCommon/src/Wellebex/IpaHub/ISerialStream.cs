/*
 * Declares a byte stream with explicit Open and Close, offset-and-count Read and Write, and a
 * DataReceived event.
 */
using System;

namespace Wellebex.IpaHub
{
    public interface ISerialStream
    {
        event EventHandler DataReceived;

        void Open();

        void Close();

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);
    }
}
