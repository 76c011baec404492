// Stand-in for National Instruments' NI-DAQmx .NET library (NationalInstruments.DAQmx.dll over the
// native NI-DAQmx driver). The driver and its devices can't be had here: the local system lists no
// device, and loading a device, creating a channel or reading/writing a line fails with a
// DaqException, as the driver does for a device name it doesn't know. Only the members the project
// calls are here.
namespace NationalInstruments.DAQmx
{
    public class DaqException : Exception
    {
        public DaqException(string message) : base(message)
        {
        }
    }

    public enum ChannelLineGrouping
    {
        OneChannelForEachLine,
        OneChannelForAllLines,
    }

    /// <summary>The DAQ devices of this machine: none.</summary>
    public sealed class DaqSystem
    {
        public static DaqSystem Local { get; } = new DaqSystem();

        private DaqSystem()
        {
        }

        public string[] Devices => new string[0];

        public Device LoadDevice(string deviceName)
        {
            throw NoDevice(deviceName);
        }

        internal static DaqException NoDevice(string name)
        {
            return new DaqException($"Device identifier is invalid: no NI-DAQmx device '{name}' is present.");
        }
    }

    public sealed class Device
    {
        private Device()
        {
        }

        public long SerialNumber { get; }
    }

    public class Task : IDisposable
    {
        public Task()
        {
            DIChannels = new DIChannelCollection();
            DOChannels = new DOChannelCollection();
            Stream = new DaqStream();
        }

        public DIChannelCollection DIChannels { get; }

        public DOChannelCollection DOChannels { get; }

        public DaqStream Stream { get; }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }

    public class DaqStream
    {
        internal DaqStream()
        {
        }
    }

    public class DIChannelCollection
    {
        internal DIChannelCollection()
        {
        }

        /// <summary>lines is "Device/portN[/lineM]": the device isn't there.</summary>
        public void CreateChannel(string lines, string nameToAssignChannel, ChannelLineGrouping grouping)
        {
            throw DaqSystem.NoDevice(lines.Split('/')[0]);
        }
    }

    public class DOChannelCollection
    {
        internal DOChannelCollection()
        {
        }

        public void CreateChannel(string lines, string nameToAssignChannel, ChannelLineGrouping grouping)
        {
            throw DaqSystem.NoDevice(lines.Split('/')[0]);
        }
    }

    public class DigitalSingleChannelReader
    {
        public DigitalSingleChannelReader(DaqStream stream)
        {
        }

        public byte ReadSingleSamplePortByte()
        {
            throw new DaqException("The task has no channel to read.");
        }

        public bool ReadSingleSampleSingleLine()
        {
            throw new DaqException("The task has no channel to read.");
        }
    }

    public class DigitalSingleChannelWriter
    {
        public DigitalSingleChannelWriter(DaqStream stream)
        {
        }

        public void WriteSingleSampleSingleLine(bool autoStart, bool data)
        {
            throw new DaqException("The task has no channel to write.");
        }
    }
}
