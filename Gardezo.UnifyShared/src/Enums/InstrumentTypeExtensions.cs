/*
 * Maps each supported InstrumentType to a display name, either a long descriptive name or a short
 * model label. Both methods handle only IPA and IVA and throw NotImplementedException for any
 * other value, so a new enum member needs a case in each method.
 */
namespace Gardezo.UnifyShared.Enums {

	public static class InstrumentTypeExtensions {

		public static string LongName(this InstrumentType instrumentType) {
			switch(instrumentType) {
				case InstrumentType.IPA:
					return "PIM Analyzer";
				case InstrumentType.IVA:
					return "Cable & Antenna Analyzer";
				default:
					throw new System.NotImplementedException($"Unsupported instrument type {instrumentType}.");
			}
		}

		public static string ShortName(this InstrumentType instrumentType) {
			switch(instrumentType) {
				case InstrumentType.IPA:
					return "iPA/iTA";
				case InstrumentType.IVA:
					return "iVA/iWA";
				default:
					throw new System.NotImplementedException($"Unsupported instrument type {instrumentType}.");
			}
		}
	}
}
