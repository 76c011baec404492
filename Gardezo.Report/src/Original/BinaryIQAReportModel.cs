using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Gardezo.Report.Original
{
	/// <summary>
	/// A report as the older iQA program stored it, in binary form. Read only to be converted.
	/// </summary>
	[Serializable]
	public class BinaryIQAReportModel
	{
		public string SerialNumber;
		public string InstrumentName;
		public string CalibrationDueDate;
		public string FirmwareVersion;
		public string SoftwareVersion;
		public string Company;
		public string Operator;
		public string Site;
		public string Sector;
		public string Feeder;
		public string Remarks;
		public int ReportNumber;
		public List<Test> Tests;

		/// <summary>
		/// The result is marked version 1, so ReportModel.Read brings it up to date.
		/// </summary>
		public ReportModel ToReportModel()
		{
			return new ReportModel
			{
				Version = 1,
				SerialNumber = SerialNumber,
				InstrumentName = InstrumentName,
				CalibrationDueDate = CalibrationDueDate,
				FirmwareVersion = FirmwareVersion,
				SoftwareVersion = SoftwareVersion,
				Company = Company,
				Operator = Operator,
				Site = Site,
				Sector = Sector,
				Feeder = Feeder,
				Remarks = Remarks,
				ReportNumber = ReportNumber,
				Tests = Tests ?? new List<Test>()
			};
		}
	}

	/// <summary>
	/// Resolves the types named in a binary report file: the report itself becomes
	/// BinaryIQAReportModel, and the others are looked up in this assembly by their short name.
	/// </summary>
	public class BinarySerializationBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			string shortName = typeName.Substring(typeName.LastIndexOf('.') + 1);
			if (shortName == "ReportModel" || shortName == nameof(BinaryIQAReportModel))
				return typeof(BinaryIQAReportModel);
			return typeof(BinaryIQAReportModel).Assembly.GetType(typeof(BinaryIQAReportModel).Namespace + "." + shortName)
				?? Type.GetType(typeName + ", " + assemblyName);
		}
	}
}
