/*
 * Fixed table of cellular and unlicensed frequency bands, each with a number, a name, downlink and
 * uplink ranges in kHz, and the regions it applies to. The constructor is private, so the entries
 * in All are the only Band instances; their band edges are given in MHz and scaled to kHz on
 * creation.
 */
using System.Collections.Generic;

namespace Gardezo.Platform.Pim
{
	public class Band
	{
		/// <summary>
		/// Entries run in number order up to 255 and then list the TD bands 33 to 48, so All is not
		/// sorted by Number and a position in it is not a band number.
		/// </summary>
		public static readonly List<Band> All = new List<Band>
		{
				new Band(1, "2100", 2110, 2170, 1920, 1980, Region.All),
				new Band(2, "1900 PCS", 1930, 1990, 1850, 1910, Region.NAR),
				new Band(3, "1800+", 1805, 1880, 1710, 1785, Region.All),
				new Band(4, "AWS-1", 2110, 2155, 1710, 1755, Region.NAR),
				new Band(5, "850", 869, 894, 824, 849, Region.NAR),
				new Band(6, "UMTS only", 875, 885, 830, 840, Region.APAC),
				new Band(7, "2600", 2620, 2690, 2500, 2570, Region.EMEA),
				new Band(8, "900 GSM", 925, 960, 880, 915, Region.All),
				new Band(9, "1800", 1844.9, 1879.9, 1749.9, 1784.9, Region.APAC),
				new Band(10, "AWS-1+", 2110, 2170, 1710, 1770, Region.NAR),
				new Band(11, "1500 Lower", 1475.9, 1495.9, 1427.9, 1447.9, Region.Japan),
				new Band(12, "700 a", 729, 746, 699, 716, Region.NAR),
				new Band(13, "700 c", 746, 756, 777, 787, Region.NAR),
				new Band(14, "700 PS", 758, 768, 788, 798, Region.NAR),
				new Band(17, "700 b", 734, 746, 704, 716, Region.NAR),
				new Band(18, "800 Lower", 860, 875, 815, 830, Region.Japan),
				new Band(19, "800 Upper", 875, 890, 830, 845, Region.Japan),
				new Band(20, "800 DD", 791, 821, 832, 862, Region.EMEA),
				new Band(21, "1500 Upper", 1495.9, 1510.9, 1447.9, 1462.9, Region.Japan),
				new Band(22, "3500", 3510, 3590, 3410, 3490, Region.EMEA),
				new Band(23, "2000 S-band", 2180, 2200, 2000, 2020, Region.NAR),
				new Band(24, "1600 L-band", 1525, 1559, 1626.5, 1660.5, Region.NAR),
				new Band(25, "1900+", 1930, 1995, 1850, 1915, Region.NAR),
				new Band(26, "850+", 859, 894, 814, 849, Region.NAR),
				new Band(27, "800 SMR", 852, 869, 807, 824, Region.NAR),
				new Band(28, "700 APT", 758, 803, 703, 748, Region.APAC, Region.EU),
				new Band(29, "700 d", 717, 728, 0, 0, Region.NAR),
				new Band(30, "2300 WCS", 2350, 2360, 2305, 2315, Region.NAR),
				new Band(31, "450", 462.5, 467.5, 452.5, 457.5, Region.EALA),
				new Band(32, "1500 L-band", 1452, 1496, 0, 0, Region.EMEA),
				new Band(65, "2100+", 2110, 2200, 1920, 2010, Region.All),
				new Band(66, "AWS-3", 2110, 2200, 1710, 1780, Region.NAR),
				new Band(67, "700 EU", 738, 758, 0, 0, Region.EMEA),
				new Band(68, "700 ME", 753, 783, 698, 728, Region.EMEA),
				new Band(69, "2500", 2570, 2620, 0, 0),
				new Band(70, "AWS-4", 1995, 2020, 1695, 1710, Region.NAR),
				new Band(252, "Unlicensed NII-1", 5150, 5250, 0, 0, Region.All),
				new Band(255, "Unlicensed NII-3", 5725, 5850, 0, 0, Region.All),

				new Band(33, "TD 1900", 1900, 1920, 0, 0, Region.EMEA),
				new Band(34, "TD 2000", 2010, 2025, 0, 0, Region.EMEA),
				new Band(35, "TD PCS Lower", 1850, 1910, 0, 0, Region.NAR),
				new Band(36, "TD PCS Upper", 1930, 1990, 0, 0, Region.NAR),
				new Band(37, "TD PCS Center gap", 1910, 1930, 0, 0, Region.NAR),
				new Band(38, "TD 2600", 2570, 2620, 0, 0, Region.EMEA),
				new Band(39, "TD 1900+", 1880, 1920, 0, 0, Region.China),
				new Band(40, "TD 2300", 2300, 2400, 0, 0, Region.China),
				new Band(41, "TD 2500", 2496, 2690, 0, 0, Region.All),
				new Band(42, "TD 3500", 3400, 3600, 0, 0),
				new Band(43, "TD 3700", 3600, 3800, 0, 0),
				new Band(44, "TD 700", 703, 803, 0, 0, Region.APAC),
				new Band(45, "TD 1500", 1447, 1467, 0, 0, Region.China),
				new Band(46, "TD Unlicensed", 5150, 5925, 0, 0, Region.All),
				new Band(47, "TD V2X", 5855, 5925, 0, 0, Region.All),
				new Band(48, "TD 3600", 3550, 3700, 0, 0, Region.All)
		};

		public readonly int Number;

		public readonly string Name;

		/// <summary>
		/// Example: band 1 passes 2110 to 2170 MHz, which is stored as 2,110,000 to 2,170,000 kHz.
		/// </summary>
		public readonly Range Downlink_kHz;

		/// <summary>
		/// Entries given 0 and 0 for the uplink, such as the TD bands, get a range from 0 to 0 kHz.
		/// In a few entries, such as 13, 14, 20 and 24, the uplink lies above the downlink.
		/// </summary>
		public readonly Range Uplink_kHz;

		/// <summary>
		/// Comes from the params argument, so entries that list no region, such as 42, 43 and 69,
		/// get an empty array, while 28 lists two.
		/// </summary>
		public readonly Region[] Regions;

		private Band(int number, string name, double downlinkStart_MHz, double downlinkEnd_MHz, double uplinkStart_MHz, double uplinkEnd_MHz, params Region[] regions)
		{
			Number = number;
			Name = name;
			// Multiplying by 1000 converts the table's MHz to kHz, and start and end keep the
			// order in which the table gives them.
			Downlink_kHz = new Range(downlinkStart_MHz * 1000, downlinkEnd_MHz * 1000);
			Uplink_kHz = new Range(uplinkStart_MHz * 1000, uplinkEnd_MHz * 1000);
			Regions = regions;
		}
	}
}
