/*
 * Holds one measured point of a test: setpoints, measured tone powers, optional return losses, PIM
 * values, a pass flag, tags, an optional location and which tones were on. Time is converted to
 * UTC on assignment, and Description is built from tags and location unless only an explicit text
 * is present. The XmlElement attributes give serialized names without unit suffixes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Gardezo.Platform;

namespace Gardezo.Report.Original
{
	public class Result
	{
		private string m_description;
		private DateTime m_time;

		/// <summary>
		/// Objects built with no arguments, as by a deserializer, start with both tones enabled.
		/// </summary>
		public Result()
		{
			Tx1Enabled = true;
			Tx2Enabled = true;
		}

		public Result(List<string> tags, DateTime time, double p1Setpoint_dBm, double p2Setpoint_dBm, double p1_dBm, double p2_dBm, double? rl1_dB, double? rl2_dB, double pim_dBm, double pimPeak_dBm, bool pass, Location location, bool tx1Enabled, bool tx2Enabled)
			: this()
		{
			// Null tags are replaced by an empty list.
			Tags = (tags != null) ? tags : new List<string>();
			Time = time;
			P1Setpoint_dBm = p1Setpoint_dBm;
			P2Setpoint_dBm = p2Setpoint_dBm;
			P1_dBm = p1_dBm;
			P2_dBm = p2_dBm;
			RL1_dB = rl1_dB;
			RL2_dB = rl2_dB;
			PIM_dBm = pim_dBm;
			PIMPeak_dBm = pimPeak_dBm;
			Pass = pass;
			Location = location;
			Tx1Enabled = tx1Enabled;
			Tx2Enabled = tx2Enabled;
		}

		public string Description
		{
			get
			{
				// A stored text wins only when it is non-empty and there are no tags. For example,
				// tags ["A","B"] with location (1.5, 2.5) give "A B (1.5, 2.5)" even if a
				// description was set.
				if (!string.IsNullOrEmpty(m_description) && (Tags == null || Tags.Count == 0))
				{
					return m_description;
				}
				System.Text.StringBuilder description = new System.Text.StringBuilder();
				description.Append(string.Join(" ", Tags ?? new List<string>()));
				if (Location != null)
				{
					if (description.Length > 0)
					{
						description.Append(" ");
					}
					description.Append(string.Format("({0}, {1})", Location.Latitude, Location.Longitude));
				}
				return description.ToString();
			}
			set
			{
				m_description = value;
			}
		}

		public DateTime Time
		{
			get { return m_time; }
			set 
			{
				// Unspecified kind is rejected. Local values are converted to UTC and Utc values
				// are kept, which lets the report read them with FromDateTimeUtc.
				if (value.Kind == DateTimeKind.Unspecified)
				{
					throw new ArgumentException("DateTime kind must be specified.", "value");
				}
				m_time = value.ToUniversalTime();
			}
		}

		public int ID { get; set; }
		public List<string> Tags { get; set; }
		[XmlElement("P1Setpoint")]
		public double P1Setpoint_dBm { get; set; }
		[XmlElement("P2Setpoint")]
		public double P2Setpoint_dBm { get; set; }
		[XmlElement("P1")]
		public double P1_dBm { get; set; }
		[XmlElement("P2")]
		public double P2_dBm { get; set; }
		[XmlElement("RL1")]
		public double? RL1_dB { get; set; }
		[XmlElement("RL2")]
		public double? RL2_dB { get; set; }
		[XmlElement("PIM")]
		public double PIM_dBm { get; set; }
		[XmlElement("PIMPeak")]
		public double PIMPeak_dBm { get; set; }
		public bool Pass { get; set; }

		public Location Location { get; set; }

		public bool Tx1Enabled { get; set; }
		public bool Tx2Enabled { get; set; }
	}
}
