using System;
using Gardezo.AisgLibrary.Internal.Scheduler;
using Gardezo.AisgModem;
using System.IO.Ports;

namespace Gardezo.AisgLibrary
{
	internal class AISGController
	{
		/// <summary>	Gets the log object. </summary>
		/// <value>	The log. </value>
		public AISGLog Log { get { return _theLog; } }

		/// <summary>	Starts the given serial port name. </summary>
		/// <param name="serialPortName">	Name of the serial port. </param>
		/// <param name="baudRate">				The baud rate. </param>
		public void Start(string serialPortName, int baudRate)
		{
			Start(new SerialModem(serialPortName, baudRate));
		}

		/// <summary>	Starts the given modem. </summary>
		/// <param name="modem">	The modem. </param>
		public void Start(AISGModem modem)
		{
			// Each Start builds a new Scheduler without stopping the previous one, so Stop should
			// be called before starting again or the old scheduler keeps running unreferenced.
			_Scheduler = new Scheduler(modem, _theLog);
			_Scheduler.Start();

			// Opened is set only after the scheduler has started, so if Start throws it stays
			// false.
			m_opened = true;
		}

		private Scheduler _Scheduler;

		private bool m_opened = false;
		public bool Opened
		{
			get { return m_opened; }
		}

		/// <summary>	Adds a communication consumer. </summary>
		/// <param name="consumer">	The consumer. </param>
		public void AddCommunicationConsumer(IScheduledCommunicationConsumer consumer)
		{
			// Consumers can only be added while started; before Start or after Stop _Scheduler is
			// null.
			_Scheduler.AddComsumer(consumer);
		}

		/// <summary>	Removes the communication consumer described by consumer. </summary>
		/// <param name="consumer">	The consumer. </param>
		public void RemoveCommunicationConsumer(IScheduledCommunicationConsumer consumer)
		{
			// Same precondition as adding: the controller must be started.
			_Scheduler.RemoveConsumer(consumer);
		}

		/// <summary>	Gets the sorted names of the serial ports. </summary>
		/// <returns>	An array of string. </returns>
		public static string[] GetSerialPortNames()
		{
			string[] vResult = SerialPort.GetPortNames();
			// GetPortNames returns names in no fixed order; sorting gives callers a stable list,
			// ordered by string comparison, so "COM10" sorts before "COM2".
			Array.Sort(vResult);
			return vResult;
		}

		#region Private Member Variables

		/// <summary>
		/// One log instance lives for the controller's whole life and is shared by every scheduler
		/// it creates.
		/// </summary>
		private AISGLog _theLog = new AISGLog();
		#endregion
		#region Constructors

		/// <summary>	Constructor. </summary>
		public AISGController() { }
		#endregion
		#region Public Functions

		/// <summary>	Stop controller. </summary>
		public void Stop()
		{
			// Stop assumes a prior Start; _Scheduler is null before Start and after Stop, so
			// calling Stop twice, or before Start, dereferences null.
			_Scheduler.Stop();
			// Dropping the reference lets a later Start create a fresh scheduler; consumers
			// registered on the old one are not carried over.
			_Scheduler = null;

			m_opened = false;
		}
		#endregion
	}
	#region Various classes
	/// <summary>	Exception for signalling AISG errors. </summary>
	public class AISGException : Exception
	{
		/// <summary>	Initializes a new instance of the <see cref="Gardezo.AisgLibrary.AISGException"/> class. </summary>
		/// <param name="message">	The message. </param>
		public AISGException(string message) : base(message) { }
	}

	/// <summary>	Holds information about a AISG Device. </summary>
	public class AISGInfo
	{
		private string m_productNumber;
		private string m_serialNumber;
		private string m_hardwareVersion;
		private string m_softwareVersion;

		/// <summary>	Constructor. </summary>
		/// <param name="productNumber">	The product number. </param>
		/// <param name="serialNumber">	  	The serial number. </param>
		/// <param name="hardwareVersion">	The hardware version. </param>
		/// <param name="softwareVersion">	The software version. </param>
		public AISGInfo(string productNumber, string serialNumber, string hardwareVersion, string softwareVersion)
		{
			m_productNumber = productNumber;
			m_serialNumber = serialNumber;
			m_hardwareVersion = hardwareVersion;
			m_softwareVersion = softwareVersion;
		}

		/// <summary>	Gets the product number. </summary>
		/// <value>	The product number. </value>
		public string ProductNumber { get { return m_productNumber; } }

		/// <summary>	Gets the serial number. </summary>
		/// <value>	The serial number. </value>
		public string SerialNumber { get { return m_serialNumber; } }

		/// <summary>	Gets the hardware version. </summary>
		/// <value>	The hardware version. </value>
		public string HardwareVersion { get { return m_hardwareVersion; } }

		/// <summary>	Gets the software version. </summary>
		/// <value>	The software version. </value>
		public string SoftwareVersion { get { return m_softwareVersion; } }

		/// <summary>	Returns a string that represents the current object. </summary>
		/// <returns>	A string that represents the current object. </returns>
		public override string ToString()
		{
			// Null fields format as empty text between the quotes.
			return string.Format("AISGInfo[ProductNumber='{0}', SerialNumber='{1}', HardwareVersion='{2}', SoftwareVersion='{3}']", ProductNumber, SerialNumber, HardwareVersion, SoftwareVersion);
		}
	}
	#endregion
}
