using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mirotix.Shared.Report.Original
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
    /// BinaryIQAReportModel, and the others are looked up in this namespace by their short name.
    /// Elsewhere only the system value and collection types of these are resolved; any other type
    /// is refused.
    /// </summary>
    public class BinarySerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            string shortName = typeName.Substring(typeName.LastIndexOf('.') + 1);
            if (shortName == "ReportModel" || shortName == nameof(BinaryIQAReportModel))
                return typeof(BinaryIQAReportModel);
            Type type = typeof(BinaryIQAReportModel).Assembly.GetType(typeof(BinaryIQAReportModel).Namespace + "." + shortName)
                ?? Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !IsReportType(type))
                throw new SerializationException("Unsupported type in report file: " + typeName);
            return type;
        }

        private static bool IsReportType(Type type)
        {
            if (type.IsArray)
                return IsReportType(type.GetElementType());
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                return Array.TrueForAll(type.GetGenericArguments(), IsReportType);
            return (type.Assembly == typeof(BinaryIQAReportModel).Assembly && type.Namespace == typeof(BinaryIQAReportModel).Namespace)
                || type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal);
        }
    }
}
