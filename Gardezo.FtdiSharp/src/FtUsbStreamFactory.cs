/*
 * Discovers FTDI devices for the platform's stream layer and builds FtUsbStream instances for
 * them. StartDiscovery runs scans on a background task, and each scan compares the current device
 * serial numbers against m_discovered. Serials that have vanished are removed and reported
 * undiscovered, and new ones get a connection string and are reported discovered. The scans and
 * StopDiscovery share m_lock, and a scanning period of zero gives a single scan.
 */
using Gardezo.Platform.Protoman;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.FtdiSharp
{
	public class FtUsbStreamFactory : StreamFactory
	{
		private DeviceType m_deviceType;
		private int m_deviceId;
		private int m_baudRate;
		private bool m_discovering;
		private int m_period_ms;
		/// <summary>
		/// Maps each reported serial number to the connection string handed out for it.
		/// </summary>
		private Dictionary<string, string> m_discovered = new Dictionary<string, string>();
		private readonly object m_lock = new object();

		public FtUsbStreamFactory(
			string name,
			DeviceType deviceType,
			int deviceId = -1,
			int baudRate = -1,
			int scanningPeriod_ms = 0) :
			base(name)
		{
			m_deviceType = deviceType;
			m_deviceId = deviceId;
			m_baudRate = baudRate;

			// Zero is allowed and means scan once; negative values are rejected.
			if (scanningPeriod_ms < 0) 
			{
				throw new ArgumentException("Scanning period must be greater or equal to zero");
			}

			m_period_ms = scanningPeriod_ms;
		}

		/// <summary>
		/// A second call while discovery is active does nothing. An exception in a scan is logged,
		/// and the next scan still runs after the period.
		/// </summary>
		public override void StartDiscovery()
		{
			if (m_discovering)
			{
				return;
			}

			m_discovering = true;

			Task.Run(() => 
			{
				do
				{
					lock (m_lock)
					{
						try
						{
							var serialNumbers = FTDIUtil.GetDeviceList(m_deviceId).Select(device => device.SerialNumber);

							// stop old serial numbers
							List<string> toRemove = null;
							// Vanished serials are collected first and removed afterwards, since
							// removing from a Dictionary while enumerating its keys would throw.
							foreach (string sn in m_discovered.Keys)
							{
								if (!serialNumbers.Contains(sn))
								{
									if (toRemove == null)
									{
										toRemove = new List<string>();
									}
									toRemove.Add(sn);
								}
							}

							// end outside of enumerator loop
							if (toRemove != null) 
							{
								foreach (string sn in toRemove)
								{
									var path = m_discovered[sn];
									m_discovered.Remove(sn);
									FireDeviceUndiscovered(sn, ConnectionType.Unknown);
								}
							}

							// report new serial numbers
							foreach (string sn in serialNumbers)
							{
								if (!m_discovered.ContainsKey(sn))
								{
									// The string is STREAM set to the factory name plus
									// SerialNumber set to the serial. BaudRate is appended only
									// when the constructor got a positive baud rate; otherwise
									// FtUsbStream's 9600 default applies.
									var connectionString = $"{STREAM}={Name};{FtUsbStream.SERIAL_NUMBER}={sn}";
									if (m_baudRate > 0)
									{
										connectionString += $";{FtUsbStream.BAUD_RATE}={m_baudRate}";
									}
									m_discovered[sn] = connectionString;
									FireDeviceDiscovered(sn, m_deviceType, ConnectionType.Unknown, connectionString);
								}
							}
						}
						catch (Exception e)
						{
							Console.WriteLine("[{0}] {1}", GetType().Name, e.ToString());
						}
					}

					// The loop tests m_discovering only after this sleep, so StopDiscovery takes
					// effect at the end of the current sleep and never interrupts a scan that
					// holds the lock.
					Thread.Sleep(m_period_ms);
				}
				while (m_discovering && m_period_ms > 0);
			});
		}

		public override void StopDiscovery()
		{
			lock (m_lock)
			{
				m_discovering = false;
			}
		}

		/// <summary>
		/// Forgets the serial named in the connection string and reports it undiscovered. If the
		/// device is still attached, the next scan sees it as new and reports it again.
		/// </summary>
		public override bool RemoveDiscoveredDevice(string connectionString)
		{
			var sn = connectionString.GetString(FtUsbStream.SERIAL_NUMBER);
			if (m_discovered.Remove(sn))
			{
				FireDeviceUndiscovered(sn, ConnectionType.Unknown);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// The returned stream shares its FTUSB with any other stream for the same serial number.
		/// </summary>
		public override Stream Create(string connectionString)
		{
			return new FtUsbStream(connectionString);
		}
	}
}
